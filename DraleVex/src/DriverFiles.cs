/*
 * Walks the drivers folder under SystemRoot on a BackgroundWorker and reports each file's name,
 * file version and path, flagged when the name, company or product matches the vendor pattern.
 * Scan builds the root path and hands it to ScanFolder, which checks for cancellation before each
 * file, then recurses into sub-folders after that folder's files. A false return climbs back
 * through every level of the recursion so the whole walk stops. Matches are always reported, while
 * non-matches are throttled through the shared lastUpdate time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace DraleVex
{
    public class DriverFilesStatus
    {
        public bool match { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string path { get; set; }
    }

    /// <summary>
    /// Walks %SystemRoot%\System32\drivers and its sub-folders for files whose name, company or
    /// product matches the vendor regex.
    /// </summary>
    public class DriverFiles
    {
        /// <summary>
        /// The initial letters may be either case, and the dot takes any one character between the
        /// words, so both "Index Braille" and "Index_Braille" match, but "IndexBraille" does not.
        /// </summary>
        private static Regex vendor = new Regex(".*[Ii]ndex.[Bb]raille.*", RegexOptions.Compiled);

        /// <summary>
        /// This is shared by every recursion level and every Scan on this instance, and starts at
        /// construction, so the first non-match goes out only once 250 ms have passed since then.
        /// </summary>
        private DateTime lastUpdate = DateTime.Now;

        public void Scan(BackgroundWorker worker, DoWorkEventArgs args)
        {
            ScanFolder(worker, args, Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "drivers"));
        }

        private bool ScanFolder(BackgroundWorker worker, DoWorkEventArgs args, string folder)
        {
            try
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    if (worker.CancellationPending)
                    {
                        args.Cancel = true;
                        return false;
                    }

                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                    DriverFilesStatus status = new DriverFilesStatus();
                    status.name = Path.GetFileName(file);
                    // A file without a version resource, such as a plain text .sys, has a null
                    // FileVersion, which becomes "" here; null company and product names are
                    // treated the same way before matching.
                    status.version = info.FileVersion ?? "";
                    status.path = file;
                    status.match = vendor.IsMatch(status.name) || vendor.IsMatch(info.CompanyName ?? "") || vendor.IsMatch(info.ProductName ?? "");
                    // Non-matches are sent at most every 250 ms, as a progress signal.
                    if (status.match || (DateTime.Now - lastUpdate).TotalMilliseconds >= 250)
                    {
                        lastUpdate = DateTime.Now;
                        worker.ReportProgress(0, status);
                    }
                }

                foreach (string subFolder in Directory.GetDirectories(folder))
                {
                    // False means cancellation was seen deeper down, so the remaining sibling
                    // folders are left unvisited.
                    if (!ScanFolder(worker, args, subFolder))
                    {
                        return false;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // An unreadable folder is skipped.
            }
            catch (IOException)
            {
                // So is one that vanished.
            }
            // This is also reached after a caught exception, so one skipped folder does not stop
            // its parent from walking the rest.
            return true;
        }
    }
}
