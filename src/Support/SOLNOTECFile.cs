/*
 * Small file helpers on a folder and a file name. Relative folders resolve against the current
 * working folder. Writes go to a temporary file first and are then moved over the target.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(Path.GetFullPath(folder));
        }

        /// <summary>The names (not paths) of the files in folder matching pattern; empty when the folder is missing.</summary>
        public static List<string> List(string folder, string pattern)
        {
            List<string> names = new List<string>();
            string full = Path.GetFullPath(folder);
            if (!Directory.Exists(full)) return names;
            foreach (string path in Directory.GetFiles(full, pattern)) names.Add(Path.GetFileName(path));
            return names;
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(path(folder, name));
        }

        /// <summary>Writes text to a temporary file beside the target, then moves it over the target.</summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            EnsureDirectory(folder);
            string target = path(folder, name);
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, text ?? string.Empty);
                File.Move(temporary, target, true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>Deletes the file; nothing happens when it or its folder is missing.</summary>
        public static void Delete(string folder, string name)
        {
            string target = path(folder, name);
            if (File.Exists(target)) File.Delete(target);
        }

        internal static string path(string folder, string name)
        {
            return Path.Combine(Path.GetFullPath(folder), name);
        }
    }
}
