/*
 * Searches the Windows registry for keys and values whose names or string data match regular
 * expressions, and reports each hit to a BackgroundWorker as a RegistryScannerStatus passed
 * through ReportProgress. Scan uses patterns loaded from a config file, and tests each regex only
 * against the immediate subkey names of its configured key. ScanAll walks HKEY_LOCAL_MACHINE and
 * HKEY_USERS depth-first through ScanAllRecursive, testing value names, subkey names and string
 * data against the fixed vendor regex. Both modes stop when the worker requests cancellation and
 * then set args.Cancel. ScanAll also sends throttled heartbeat reports, timed by the lastUpdate
 * field that all recursion levels share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;

namespace DraleVex
{
    /// <summary>
    /// Progress payload: match false marks a heartbeat that carries only the current path; match
    /// true marks a hit, where value holds the matched string data or is empty for a name hit.
    /// </summary>
    class RegistryScannerStatus
    {
        public RegistryScannerStatus()
        {
        }

        public string path { get; set; }
        public string value { get; set; }
        public bool match { get; set; }
    }

    class RegistryScanner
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

        /// <summary>
        /// String data whose length reaches this limit is not tested. A 5000-character string is
        /// skipped, and for multi-strings the line breaks added between entries count toward the
        /// length.
        /// </summary>
        private const int maxValueSize = 4096;

        /// <summary>
        /// Each unescaped dot matches any one character, so "Index Braille" and "index_braille"
        /// both match; the leading and trailing .* let the phrase sit anywhere in the text.
        /// </summary>
        private static Regex vendor = new Regex(".*[Ii]ndex.[Bb]raille.*", RegexOptions.Compiled);

        private List<RegistryPattern> configPatterns = new List<RegistryPattern>();

        private DateTime lastUpdate = DateTime.Now;

        /// <summary>
        /// Maps the hive name at the start of a path to its base key; getRegistryKey looks up the
        /// first path segment here.
        /// </summary>
        static Dictionary<string, RegistryKey> registryRoots = new Dictionary<string, RegistryKey>{
               {"HKEY_CLASSES_ROOT", Registry.ClassesRoot},
               {"HKEY_CURRENT_USER", Registry.CurrentUser},
               {"HKEY_LOCAL_MACHINE", Registry.LocalMachine},
               {"HKEY_USERS", Registry.Users},
               {"HKEY_CURRENT_CONFIG", Registry.CurrentConfig}
            };

        /// <summary>
        /// ScanAll visits only these two hives.
        /// </summary>
        static Dictionary<string, RegistryKey> registryScanRoots = new Dictionary<string, RegistryKey>{
               {"HKEY_LOCAL_MACHINE", Registry.LocalMachine},
               {"HKEY_USERS", Registry.Users}
            };

        public RegistryScanner()
        {
        }

        /// <summary>
        /// Each line is "keypath,regex", split at the first comma only, so the regex may itself
        /// contain commas. A blank line or a line without a comma throws IndexOutOfRangeException
        /// on tokens[1], and an invalid regex throws ArgumentException, so either one aborts
        /// construction.
        /// </summary>
        public RegistryScanner(string filename)
        {
            using (StreamReader file = File.OpenText(filename))
            {
                string line = null;
                while ((line = file.ReadLine()) != null)
                {
                    string[] tokens = line.Split(new char[] { ',' }, 2);
                    configPatterns.Add(new RegistryPattern(tokens[0], new Regex(tokens[1], RegexOptions.Compiled)));
                }
            }
        }

        /// <summary>
        /// Resolves a path such as HKEY_LOCAL_MACHINE\SOFTWARE\X one segment at a time. Returns
        /// null if the hive is unknown or any segment is absent; segments are matched by Contains
        /// on GetSubKeyNames, which is an ordinal, case-sensitive comparison.
        /// </summary>
        static public RegistryKey getRegistryKey(string name)
        {
            RegistryKey subKey = null;
            List<string> subKeyNames = new List<string>(name.Split('\\'));

            string top = subKeyNames[0];
            subKeyNames.RemoveAt(0);

            registryRoots.TryGetValue(top, out subKey);
            while ((subKey != null) && (subKeyNames.Count != 0))
            {
                // The using captures the parent object, so it is disposed even after subKey is
                // reassigned to the child. Only the returned key stays open, and the caller must
                // dispose it.
                using (RegistryKey parent = subKey)
                {
                    if (subKey.GetSubKeyNames().Contains(subKeyNames[0]))
                    {
                        subKey = subKey.OpenSubKey(subKeyNames[0]);
                    }
                    else
                    {
                        subKey = null;
                    }
                }

                subKeyNames.RemoveAt(0);
            }

            return subKey;
        }

        /// <summary>
        /// For each config pattern, reports every direct subkey of its key whose name matches. The
        /// reported path is the bare subkey name, not the full path. Keys that do not resolve are
        /// skipped.
        /// </summary>
        public void Scan(BackgroundWorker worker, DoWorkEventArgs args)
        {
            foreach (RegistryPattern pattern in configPatterns)
            {
                using (RegistryKey key = getRegistryKey(pattern.key))
                    if (key != null)
                    {
                        foreach (string name in key.GetSubKeyNames())
                        {
                            if (worker.CancellationPending)
                            {
                                args.Cancel = true;
                                return;
                            }

                            if (pattern.pattern.IsMatch(name))
                            {
                                RegistryScannerStatus status = new RegistryScannerStatus();
                                status.path = name;
                                status.value = "";
                                status.match = true;
                                worker.ReportProgress(0, status);
                            }
                        }
                    }
            }
        }

        /***** Poking through the entire registry takes a while, so you've been warned *****/

        public void ScanAll(BackgroundWorker worker, DoWorkEventArgs args)
        {
            foreach (KeyValuePair<string, RegistryKey> root in registryScanRoots)
            {
                // A false result means cancellation was seen, so no further hives are visited.
                if (!ScanAllRecursive(worker, args, root.Key, root.Value))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false only after cancellation, and callers pass that up so the whole walk
        /// unwinds. A null key counts as nothing to scan and returns true.
        /// </summary>
        public bool ScanAllRecursive(BackgroundWorker worker, DoWorkEventArgs args, string path, RegistryKey key)
        {
            if (key == null)
            {
                return true;
            }

            // Heartbeat throttle: if the last report was at 0 ms and this key is reached at 300
            // ms, this path is reported with match false and the timer restarts.
            if ((DateTime.Now - lastUpdate).TotalMilliseconds >= 250)
            {
                lastUpdate = DateTime.Now;
                RegistryScannerStatus status = new RegistryScannerStatus();
                status.match = false;
                status.path = path;
                status.value = "";
                worker.ReportProgress(0, status);
            }

            foreach (string name in key.GetValueNames())
            {
                if (worker.CancellationPending)
                {
                    args.Cancel = true;
                    return false;
                }

                // A name hit is reported here right away; if the value's data also matches, the
                // same value is reported a second time below.
                if (vendor.IsMatch(name))
                {
                    RegistryScannerStatus status = new RegistryScannerStatus();
                    status.match = true;
                    status.path = path + "\\" + name;
                    status.value = "";
                    worker.ReportProgress(0, status);
                }

                bool match = false;               
                string value = "";

                // Only string, expandable-string and multi-string values are examined; every other
                // kind leaves match false.
                RegistryValueKind kind = key.GetValueKind(name);
                switch (kind)
                {
                    case RegistryValueKind.ExpandString:
                    case RegistryValueKind.String:
                        value = (string)key.GetValue(name);
                        if (value.Length < maxValueSize)
                        {
                            if (vendor.IsMatch(value))
                            {
                                match = true;
                            }
                        }
                        break;

                    case RegistryValueKind.MultiString:
                        // Entries are joined with line breaks, which are then replaced by the
                        // literal text \r\n. For example {"a","b"} becomes a\r\nb\r\n on one line,
                        // and the regex is tested against this rewritten text.
                        StringBuilder collapsed = new StringBuilder();
                        foreach (string s in (string[])key.GetValue(name))
                        {
                            collapsed.AppendLine(s);
                        }

                        if (collapsed.Length < maxValueSize)
                        {
                            collapsed.Replace(Environment.NewLine, @"\r\n");
                            value = collapsed.ToString();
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

                    // An empty value name is the key's default value, so it is shown as (Default).
                    if (name == "")
                    {
                        status.path = path + "\\(Default)";
                    }
                    else
                    {
                        status.path = path + "\\" + name;
                    }
                    status.value = value;

                    worker.ReportProgress(0, status);
                }
            }

            foreach (string name in key.GetSubKeyNames())
            {
                if (worker.CancellationPending)
                {
                    args.Cancel = true;
                    return false;
                }

                if (vendor.IsMatch(name))
                {
                    RegistryScannerStatus status = new RegistryScannerStatus();
                    status.match = true;
                    status.path = path + "\\" + name;
                    status.value = "";
                    worker.ReportProgress(0, status);
                }

                try
                {
                    // A subkey with exactly this name is not descended into, though its name was
                    // still tested above.
                    if (name != "Wow6432Node")
                    {
                        // Each subkey is closed once its whole subtree is done, so at most one
                        // handle per depth level is open.
                        using (RegistryKey subKey = key.OpenSubKey(name))
                        {
                            if (!ScanAllRecursive(worker, args, path + "\\" + name, subKey))
                            {
                                return false;
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Whatever.  Just move on.
                }
                catch (System.Security.SecurityException)
                {
                    // Whatever.  Just move on.
                }
            }

            return true;
        }
    }
}
