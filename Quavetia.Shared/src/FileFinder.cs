/*
 * Execute stores in Files what Search finds for Path. Search resolves each ';'-separated entry
 * against the current directory. It lists the matches when the file-name part holds * or ?, and
 * otherwise keeps the path only if that file exists.
 */
using System.Collections.Generic;
using System.IO;

namespace Quavetia.Shared
{
    /// <summary>
    /// Finds the files named by a path or a wildcard pattern; several are separated by ';'.
    /// </summary>
    public class FileFinder
    {
        public string Path { get; set; }

        public string[] Files { get; private set; }

        public bool Execute()
        {
            Files = Search(Path);
            // Always true, even when nothing was found.
            return true;
        }

        public static string[] Search(string path)
        {
            List<string> files = new List<string>();
            // A null or blank path yields an empty array, and blank entries are skipped.
            foreach (string p in (path ?? "").Split(';'))
            {
                string full = p.Trim();
                if (full.Length == 0) continue;
                full = System.IO.Path.GetFullPath(full);
                string dir = System.IO.Path.GetDirectoryName(full);
                string name = System.IO.Path.GetFileName(full);
                // Wildcards count only in the last segment, so "src\*.cs" lists the .cs files in
                // src. A file named twice is listed twice.
                if (name.IndexOfAny(new char[] { '*', '?' }) >= 0)
                {
                    if (Directory.Exists(dir))
                        files.AddRange(Directory.GetFiles(dir, name));
                }
                else if (File.Exists(full))
                    files.Add(full);
            }
            return files.ToArray();
        }
    }
}
