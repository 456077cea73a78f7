/*
 * Tests RegistryLibrary against a uniquely named key under HKLM\SOFTWARE, created per test and
 * removed with its whole tree in Dispose. Run drives a scan synchronously on a worker that is
 * never started, can cancel it first, and returns only the reports flagged as matches. The tests
 * cover opening a key by its full path, pattern-file Scan, ScanAll matching of names and values,
 * and cancellation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using RegistryLibrary;
using Xunit;

namespace Tests
{
    public class RegistryTests : IDisposable
    {
        string name = "test" + Guid.NewGuid().ToString("N");
        RegistryKey root;

        public RegistryTests()
        {
            root = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + name);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\" + name);
        }

        static List<RegistryScannerStatus> Run(Action<BackgroundWorker, DoWorkEventArgs> scan, DoWorkEventArgs args, bool cancel = false)
        {
            List<RegistryScannerStatus> found = new List<RegistryScannerStatus>();
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // Every report is collected, and Run filters the matches afterwards.
            worker.ProgressChanged += (sender, e) => found.Add((RegistryScannerStatus)e.UserState);
            if (cancel)
            {
                worker.CancelAsync();
            }
            scan(worker, args);
            return found.Where(status => status.match).ToList();
        }

        [Fact]
        public void GetRegistryKeyOpensANestedKeyAndReturnsNullForAnUnknownRoot()
        {
            root.CreateSubKey("a\\b").SetValue("v", "x");
            Assert.Equal("x", RegistryRoots.getRegistryKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + name + "\\a\\b").GetValue("v"));

            StringWriter output = new StringWriter();
            TextWriter old = Console.Out;
            // getRegistryKey writes its failure message to the console, so output is captured and
            // restored in finally, even if the assertion throws.
            Console.SetOut(output);
            try
            {
                Assert.Null(RegistryRoots.getRegistryKey("HKEY_NOWHERE\\SOFTWARE"));
            }
            finally
            {
                Console.SetOut(old);
            }
            // The message names the subkey part of the path, not the unknown root.
            Assert.StartsWith("Unable to open registry key 'SOFTWARE'", output.ToString());
        }

        [Fact]
        public void ScanReportsTheMatchingDirectSubkeysOfEachPatternLine()
        {
            foreach (string key in new[] { "a\\alpha1", "a\\alpha2\\alpha3", "a\\beta", "b\\gamma", "b\\alpha4" })
            {
                root.CreateSubKey(key);
            }
            string patterns = Path.GetTempFileName();
            // Each line is a key path, a comma, and a regex tested against that key's subkey
            // names.
            File.WriteAllLines(patterns, new[]
            {
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\" + name + "\\a,^alpha",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\" + name + "\\b,^g",
            });

            List<RegistryScannerStatus> found = Run(new RegistryScanner(patterns).Scan, new DoWorkEventArgs(null));

            // Only direct subkeys count: alpha3 lies one level deeper, and beta and alpha4 fail
            // their own line's regex; status.path here is the bare subkey name.
            Assert.Equal(new[] { "alpha1", "alpha2", "gamma" }, found.Select(status => status.path).OrderBy(path => path));
        }

        [Fact]
        public void ScanAllReportsMatchingKeyNamesValueNamesAndStringValues()
        {
            // Index Braille matches by key name, index-braille by a value name with a non-string
            // value, driver by a string value and list by one multi-string element; Other and
            // other match nothing.
            root.CreateSubKey("Index Braille");
            root.CreateSubKey("Other");
            root.SetValue("index-braille", 1);
            root.SetValue("driver", "Index Braille AB");
            root.SetValue("list", new[] { "a", "Index_Braille" }, RegistryValueKind.MultiString);
            root.SetValue("other", "Nothing");

            // Full paths are lower case and end in a backslash, after which the value name
            // follows.
            string path = "HKEY_LOCAL_MACHINE\\software\\" + name + "\\";
            List<RegistryScannerStatus> found = Run(new RegistryScanner().ScanAll, new DoWorkEventArgs(null));

            // A key match carries an empty value, and a multi-string value is reported with each
            // element followed by the literal characters \r\n.
            Assert.Equal(new[]
            {
                path + "driver=Index Braille AB",
                path + "index braille=",
                path + "index-braille=",
                path + "list=a\\r\\nIndex_Braille\\r\\n",
            }, found.Where(status => status.path.StartsWith(path)).Select(status => status.path + "=" + status.value).OrderBy(line => line));
        }

        [Fact]
        public void ACancelledWorkerStopsTheScanWithCancelSet()
        {
            root.CreateSubKey("Index Braille");
            DoWorkEventArgs args = new DoWorkEventArgs(null);

            // With cancellation requested first, no match is reported, even though a matching key
            // exists.
            Assert.Empty(Run(new RegistryScanner().ScanAll, args, true));
            Assert.True(args.Cancel);
        }
    }
}
