/*
 * Maps the five top-level registry hive names to their RegistryKey objects and turns a full
 * backslash-separated path such as HKEY_CURRENT_USER\Software\Foo into an opened subkey.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RegistryLibrary
{
    public class RegistryRoots
    {
        /// <summary>
        /// allRoots is the table getRegistryKey uses for the first path segment; scanRoots is the
        /// smaller set that the recursive scan walks.
        /// </summary>
        public static Dictionary<string, RegistryKey> allRoots = new Dictionary<string, RegistryKey>
        {
            { "HKEY_CLASSES_ROOT", Registry.ClassesRoot },
            { "HKEY_CURRENT_USER", Registry.CurrentUser },
            { "HKEY_LOCAL_MACHINE", Registry.LocalMachine },
            { "HKEY_USERS", Registry.Users },
            { "HKEY_CURRENT_CONFIG", Registry.CurrentConfig }
        };

        public static Dictionary<string, RegistryKey> scanRoots = new Dictionary<string, RegistryKey>
        {
            { "HKEY_LOCAL_MACHINE", Registry.LocalMachine },
            { "HKEY_USERS", Registry.Users }
        };

        /// <summary>
        /// Splits name on backslashes, looks the first segment up in allRoots and opens the
        /// remaining segments rejoined, read-only unless write is true. For example,
        /// HKEY_LOCAL_MACHINE\SOFTWARE\Classes gives the root LocalMachine and the relative name
        /// SOFTWARE\Classes. An unknown root name leaves root null, so OpenSubKey throws inside the
        /// try, the message is printed and null is returned.
        /// </summary>
        public static RegistryKey getRegistryKey(string name, bool write = false)
        {
            RegistryKey root = null;
            RegistryKey result = null;
            List<string> path_parts = new List<string>(name.Split('\\'));

            string key = path_parts[0];
            path_parts.RemoveAt(0);

            allRoots.TryGetValue(key, out root);

            using (RegistryKey final_root = root)
            {
                // Aggregate throws on an empty list and sits outside the try, so name needs at
                // least one segment after the root name.
                var relativeName = path_parts.Aggregate((x, y) => x + "\\" + y);
                
                try
                {
                    result = root.OpenSubKey(relativeName, write);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Unable to open registry key '{0}': {1}", relativeName, ex.Message);
                }
            }

            return result;
        }
    }
}
