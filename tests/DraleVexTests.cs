/*
 * Tests DraleVex against a fake SystemRoot in a random temp folder and a uniquely named key under
 * HKLM\SOFTWARE whose subkey name matches the vendor pattern. The constructor lays out one
 * matching driver in a sub-folder and one non-matching driver, and Dispose deletes the registry
 * key tree. One test calls DriverFiles directly, including with cancellation. The others open the
 * window, pump messages until its title ends in " - Done", and then check the lists, the saved
 * report, the copy command and closing mid-scan.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Win32;
using DraleVex;
using Xunit;

namespace Tests
{
    public class DraleVexTests : IDisposable
    {
        /// <summary>
        /// The path mirrors SystemRoot\System32\drivers, so going up two directory levels gives the
        /// SystemRoot value set below.
        /// </summary>
        string drivers = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "System32", "drivers");
        string name = "test" + Guid.NewGuid().ToString("N");

        public DraleVexTests()
        {
            Directory.CreateDirectory(Path.Combine(drivers, "sub"));
            // This file matches by its name alone and sits in a sub-folder, which proves the scan
            // recurses; other.sys matches nothing.
            File.WriteAllText(Path.Combine(drivers, "sub", "Index_Braille.sys"), "driver");
            File.WriteAllText(Path.Combine(drivers, "other.sys"), "driver");
            Environment.SetEnvironmentVariable("SystemRoot", Path.GetDirectoryName(Path.GetDirectoryName(drivers)));
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + name + "\\Index Braille");
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\" + name);
        }

        /// <summary>
        /// RunWorkerAsync is never called, so ReportProgress runs the handler at once on this
        /// thread, and found is complete when DriverFiles.Scan returns.
        /// </summary>
        static List<string> Scan(BackgroundWorker worker, DoWorkEventArgs args)
        {
            List<string> found = new List<string>();
            worker.WorkerReportsProgress = true;
            worker.ProgressChanged += (sender, e) =>
            {
                DriverFilesStatus status = (DriverFilesStatus)e.UserState;
                if (status.match)
                {
                    found.Add(status.name + "|" + status.version + "|" + status.path);
                }
            };
            new DriverFiles().Scan(worker, args);
            return found;
        }

        [Fact]
        public void DriverFilesReportsTheVendorFilesByNameOrCompanyAndStopsWhenCancelled()
        {
            string vendor = Path.Combine(drivers, "vendor.dll");
            new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = vendor },
                "[assembly: System.Reflection.AssemblyCompany(\"Index Braille AB\")] [assembly: System.Reflection.AssemblyFileVersion(\"1.2.3.4\")]");

            // The .sys file has no version resource, so its middle field is empty, as in
            // "Index_Braille.sys||path".
            Assert.Equal(new[] { "Index_Braille.sys||" + Path.Combine(drivers, "sub", "Index_Braille.sys"), "vendor.dll|1.2.3.4|" + vendor },
                Scan(new BackgroundWorker(), new DoWorkEventArgs(null)).OrderBy(line => line));

            BackgroundWorker cancelled = new BackgroundWorker { WorkerSupportsCancellation = true };
            // Cancelling before the scan makes the check before the first file in drivers stop it,
            // so nothing is reported and args.Cancel is set.
            cancelled.CancelAsync();
            DoWorkEventArgs args = new DoWorkEventArgs(null);
            Assert.Empty(Scan(cancelled, args));
            Assert.True(args.Cancel);
        }

        static T Find<T>(Form form, string name)
        {
            // The search covers all nested controls, and Single fails the test if the name is
            // missing or appears twice.
            return (T)(object)form.Controls.Find(name, true).Single();
        }

        static DriverInfoView ShowDone()
        {
            DriverInfoView view = new DriverInfoView();
            view.Show();
            // Messages are pumped for up to 60 seconds; if the title never ends in " - Done", the
            // next assertion on the title fails.
            for (DateTime until = DateTime.Now.AddSeconds(60); !view.Text.EndsWith(" - Done") && DateTime.Now < until; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
            return view;
        }

        [Fact]
        public void TheWindowShowsBothScansAndSavesTheReport()
        {
            DriverInfoView view = ShowDone();
            string file = Path.Combine(drivers, "sub", "Index_Braille.sys");
            // The window lists registry paths in lower case, hence "software" and "index braille".
            string key = "HKEY_LOCAL_MACHINE\\software\\" + name + "\\index braille";

            Assert.Equal("Driver Information - Done", view.Text);
            Assert.True(Find<Button>(view, "buttonSave").Enabled);
            // SubItems[2] holds the path, and only the matching driver is listed.
            Assert.Equal(new[] { file }, Find<ListView>(view, "driverFiles").Items.Cast<ListViewItem>().Select(item => item.SubItems[2].Text));
            Assert.Contains(key, Find<ListView>(view, "registryEntries").Items.Cast<ListViewItem>().Select(item => item.Text));

            // The private dialog's OnFileOk is invoked by reflection, which raises FileOk and
            // writes the report without showing the modal dialog.
            SaveFileDialog dialog = (SaveFileDialog)typeof(DriverInfoView).GetField("saveDriverInformation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
            dialog.FileName = Path.Combine(drivers, "report.txt");
            typeof(FileDialog).GetMethod("OnFileOk", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { new CancelEventArgs() });
            string[] report = File.ReadAllLines(dialog.FileName);
            view.Dispose();

            // The report has section headers, then tab-separated name, version and path with a
            // trailing empty field; registry lines follow the second header.
            Assert.Equal(new[] { "[Driver Files]", "Index_Braille.sys\t\t" + file + "\t", "[Registry Entries]" }, report.Take(3));
            Assert.Contains(key + "\t\t", report.Skip(3));
        }

        [Fact]
        public void CopyPutsTheSelectedRowsOnTheClipboardAndNothingWithoutSelection()
        {
            DriverInfoView view = ShowDone();
            ListView list = Find<ListView>(view, "driverFiles");
            // Copy acts on the active list, and the first click, made with nothing selected, must
            // leave the clipboard unchanged.
            view.ActiveControl = list;
            Clipboard.SetText("before");

            list.ContextMenuStrip.Items["copyToolStripMenuItem"].PerformClick();
            Assert.Equal("before", Clipboard.GetText());

            list.Items[0].Selected = true;
            list.ContextMenuStrip.Items["copyToolStripMenuItem"].PerformClick();
            view.Dispose();
            // A copied row is its tab-separated cells, each followed by a tab, then a newline.
            Assert.Equal("Index_Braille.sys\t\t" + Path.Combine(drivers, "sub", "Index_Braille.sys") + "\t" + Environment.NewLine, Clipboard.GetText());
        }

        [Fact]
        public void ClosingWhileScanningCancelsAndThenCloses()
        {
            DriverInfoView view = new DriverInfoView();
            view.Show();
            // Closing during the scan does not dispose the form at once; the loop below waits for
            // the scan to be cancelled and the form to close.
            view.Close();
            Assert.False(view.IsDisposed);

            for (DateTime until = DateTime.Now.AddSeconds(60); !view.IsDisposed && DateTime.Now < until; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
            Assert.True(view.IsDisposed);
        }
    }
}
