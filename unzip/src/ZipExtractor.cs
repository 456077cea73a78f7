using System;
using Shell32;

namespace unzip
{
    class ZipExtractor
    {
        /// <summary>
        /// Shell COM objects require a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Shell32.Shell shl = new ShellClass();
            Folder zipfile = shl.NameSpace(args[0]);
            Folder rootFolder = shl.NameSpace(args[1]);
            FolderItems items = zipfile.Items();
            // Flag 20 is 4 (no progress dialog) plus 16 (yes to all prompts).
            rootFolder.CopyHere(items, 20);        
            // CopyHere returns before the shell has finished copying, so wait until every
            // top-level item stands in the target folder before the program exits.
            while (rootFolder.Items().Count < items.Count)
            {
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
