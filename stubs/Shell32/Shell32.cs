/*
 * Stand-in for the Windows Shell COM library (Shell32), which this machine lacks. It holds only
 * the members that unzip calls: a folder is a directory or a .zip file, and CopyHere extracts the
 * zip's entries with System.IO.Compression.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object vDir);
    }

    public class ShellClass : Shell
    {
        /// <summary>
        /// Null where the path does not exist, as the shell does.
        /// </summary>
        public Folder NameSpace(object vDir)
        {
            string path = Path.GetFullPath((string)vDir);
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return null;
            }
            return new Folder(path);
        }
    }

    public class FolderItems
    {
        public FolderItems(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        /// <summary>
        /// The number of top-level items: entries of a directory, or first path segments of a zip.
        /// </summary>
        public int Count
        {
            get
            {
                if (Directory.Exists(Path))
                {
                    return Directory.GetFileSystemEntries(Path).Length;
                }
                using (ZipArchive archive = ZipFile.OpenRead(Path))
                {
                    return archive.Entries.Select(e => e.FullName.Split('/')[0]).Distinct().Count();
                }
            }
        }
    }

    public class Folder
    {
        private string path;

        public Folder(string path)
        {
            this.path = path;
        }

        public FolderItems Items()
        {
            return new FolderItems(path);
        }

        /// <summary>
        /// Extracts the zip that vItem stands for into this folder, sub-folders included. Existing
        /// files are overwritten only with option 16 (yes to all).
        /// </summary>
        public void CopyHere(object vItem, object vOptions)
        {
            bool overwrite = (Convert.ToInt32(vOptions) & 16) != 0;
            using (ZipArchive archive = ZipFile.OpenRead(((FolderItems)vItem).Path))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = System.IO.Path.Combine(path, entry.FullName);
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                    if (entry.Name != "")
                    {
                        entry.ExtractToFile(target, overwrite);
                    }
                }
            }
        }
    }
}
