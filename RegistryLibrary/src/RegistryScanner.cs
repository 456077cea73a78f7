/*
 * Searches the registry in two ways and sends results to a BackgroundWorker as
 * RegistryScannerStatus objects through ReportProgress. Scan lists the direct subkeys of each
 * location read from a pattern file and reports those whose names match that location's regex.
 * ScanAll walks HKEY_LOCAL_MACHINE and HKEY_USERS depth-first through ScanAllRecursive. It checks
 * key names, value names and string data against the vendor regex, and it sends a non-match status
 * at most every 250 ms as a progress signal. Both methods poll CancellationPending inside their
 * loops and set args.Cancel before they stop.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.ComponentModel;

namespace RegistryLibrary
{
    /// <summary>
    /// ReportProgress payload: match false is a periodic progress update that carries only the
    /// current path, and match true is a hit. value holds text only for hits on value contents.
    /// </summary>
    public class RegistryScannerStatus
    {
        public string path { get; set; }
        public string value { get; set; }
        public bool match { get; set; }
    }

    public class RegistryScanner
    {
        private class RegistryPattern
        {
            public RegistryPattern(string k, Regex p)
            {
                key = k;
                pattern = p;
            }

            public string key { get; set; }
            public Regex pattern { get; set; }
        }

        #region members

        /// <summary>
        /// Filled only by the file constructor; with the default constructor it stays empty and
        /// Scan reports nothing.
        /// </summary>
        private List<RegistryPattern> configPatterns = new List<RegistryPattern>();

        /// <summary>
        /// Shared by the whole recursive walk, so the 250 ms throttle applies across all depths.
        /// </summary>
        private DateTime lastUpdate = DateTime.Now;

        private const int maxValueSize = 4096;

        /// <summary>
        /// The unescaped dot matches any one character between the two words, so a space, dash or
        /// underscore all match.
        /// </summary>
        private static Regex vendor = new Regex(".*[Ii]ndex.[Bb]raille.*", RegexOptions.Compiled);

        #endregion

        public RegistryScanner()
        {
        }

        /// <summary>
        /// Each line has the form path,regex. Splitting with a limit of 2 keeps any further commas
        /// in the regex: "HKEY_LOCAL_MACHINE\SOFTWARE,^A,B$" gives the key
        /// HKEY_LOCAL_MACHINE\SOFTWARE and the regex ^A,B$. A line with no comma has no parts[1]
        /// and throws IndexOutOfRangeException.
        /// </summary>
        public RegistryScanner(string filename)
        {
            using (StreamReader sr = File.OpenText(filename))
            {
                string line = null;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] parts = line.Split(new char[] { ',' }, 2);
                    configPatterns.Add(new RegistryPattern(parts[0], new Regex(parts[1], RegexOptions.Compiled)));
                }
            }
        }

        /// <summary>
        /// Only one level is listed per location, and the reported path is the bare subkey name.
        /// Locations that getRegistryKey cannot open are skipped.
        /// </summary>
        public void Scan(BackgroundWorker worker, DoWorkEventArgs args)
        {
            foreach (RegistryPattern config in configPatterns)
            {
                using (RegistryKey root = RegistryRoots.getRegistryKey(config.key))
                    if (root != null)
                        foreach (string software in root.GetSubKeyNames())
                        {
                            if (worker.CancellationPending)
                            {
                                args.Cancel = true;
                                return;
                            }

                            if (config.pattern.IsMatch(software))
                            {
                                RegistryScannerStatus status = new RegistryScannerStatus();
                                status.path = software;
                                status.value = "";
                                status.match = true;
                                worker.ReportProgress(0, status);
                            }
                        }
            }
        }

        /// <summary>
        /// Stops before the next root as soon as a recursive call returns false, which happens only
        /// on cancellation.
        /// </summary>
        public void ScanAll(BackgroundWorker worker, DoWorkEventArgs args)
        {
            foreach (KeyValuePair<string, RegistryKey> kv in RegistryRoots.scanRoots)
            {
                if (!ScanAllRecursive(worker, args, kv.Key, kv.Value))
                    break;
            }
        }

        /// <summary>
        /// Returns false only after a cancellation request, and each level passes that straight up.
        /// path is the display path, built by appending names to the root's dictionary key.
        /// </summary>
        public bool ScanAllRecursive(BackgroundWorker worker, DoWorkEventArgs args, string path, RegistryKey key)
        {
            // A subkey that could not be opened arrives as null and counts as finished.
            if (key == null) return true;

            if ((DateTime.Now - lastUpdate).TotalMilliseconds >= 250)
            {
                lastUpdate = DateTime.Now;

                RegistryScannerStatus status = new RegistryScannerStatus();
                status.match = false;
                status.path = path;
                status.value = "";
                worker.ReportProgress(0, status);
            }

            foreach (string valueName in key.GetValueNames())
            {
                if (worker.CancellationPending)
                {
                    args.Cancel = true;
                    return false;
                }

                // A value name is checked separately from its data, so one value can produce two
                // match statuses.
                if (vendor.IsMatch(valueName))
                {
                    RegistryScannerStatus status = new RegistryScannerStatus();
                    status.match = true;
                    status.path = path + "\\" + valueName;
                    status.value = "";
                    worker.ReportProgress(0, status);
                }

                bool match = false;
                string value = "";

                // Only string kinds are examined; any other kind leaves match false and value
                // empty.
                Microsoft.Win32.RegistryValueKind valueKind = key.GetValueKind(valueName);
                switch (valueKind)
                {
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                        value = (string)key.GetValue(valueName);
                        // Values of maxValueSize characters or more are not tested.
                        if (value.Length < maxValueSize && vendor.IsMatch(value))
                        {
                            match = true;
                        }
                        break;

                    case RegistryValueKind.MultiString:
                        StringBuilder sb = new StringBuilder();
                        // The lines are joined with newlines, which are then replaced by the
                        // literal characters \r\n so the value stays on one line: {"a","b"}
                        // becomes a\r\nb\r\n. The size limit is checked before this replacement.
                        foreach (string line in (string[])key.GetValue(valueName))
                        {
                            sb.AppendLine(line);
                        }

                        if (sb.Length < maxValueSize)
                        {
                            sb.Replace(Environment.NewLine, "\\r\\n");
                            value = sb.ToString();

                            if (vendor.IsMatch(value))
                            {
                                match = true;
                            }
                        }
                        break;
                }

                if (match)
                {
                    RegistryScannerStatus status = new RegistryScannerStatus();
                    status.match = true;
                    // An empty value name is the key's default value.
                    if (valueName == "")
                    {
                        status.path = path + "\\(Default)";
                    }
                    else
                    {
                        status.path = path + "\\" + valueName;
                    }
                    status.value = value;
                    worker.ReportProgress(0, status);
                }
            }

            foreach (string subKeyName in key.GetSubKeyNames())
            {
                if (worker.CancellationPending)
                {
                    args.Cancel = true;
                    return false;
                }

                if (vendor.IsMatch(subKeyName))
                {
                    RegistryScannerStatus status = new RegistryScannerStatus();
                    status.match = true;
                    status.path = path + "\\" + subKeyName;
                    status.value = "";
                    worker.ReportProgress(0, status);
                }

                try
                {
                    // Wow6432Node is not descended into, although its name was already checked
                    // above.
                    if (subKeyName != "Wow6432Node")
                    {
                        using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                        {
                            if (!ScanAllRecursive(worker, args, path + "\\" + subKeyName, subKey))
                            {
                                return false;
                            }
                        }
                    }
                }
                catch (System.Security.SecurityException)
                {

                }
                catch (System.UnauthorizedAccessException)
                {

                }
            }
            return true;
        }
    }
}
