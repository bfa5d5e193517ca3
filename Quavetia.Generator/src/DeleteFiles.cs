/*
 * Deletes a list of files and records each one that was actually removed. When RemoveEmptyDir is
 * set, it then removes the directories that held those files if they are now empty, and also their
 * immediate parent if that is emptied in turn. Any exception ends the run with one logged error,
 * and whatever was deleted before it stays deleted and listed.
 */
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Quavetia.Generator {
	public class DeleteFiles : QuavetiaTask {
        private List<string> deletedFileList = new List<string>();
        private List<string> removedDirList = new List<string>();

        [Required]
        public string[] Files { get; set; }

        public bool RemoveEmptyDir { get; set; }
         
        [Output]
        public string[] DeletedFiles
        {
            // ToArray hands out a new array each time, so callers cannot change the recorded list.
            get { return deletedFileList.ToArray(); }
        }

        [Output]
        public string[] RemovedDirs
        {
            get { return removedDirList.ToArray(); }
        }

        public override bool Execute()
        {
            try
            {
                // first delete the files
                foreach (string file in Files)
                    if (File.Exists(file))
                    {
                        // Paths that do not exist are skipped without error and are left out of
                        // DeletedFiles.
                        File.Delete(file);
                        deletedFileList.Add(file);
                    }

                // then delete empty dirs
                if (RemoveEmptyDir)
                {
                    // Descending string order puts a subdirectory such as C:\a\b before its parent
                    // C:\a, so children are removed first and the parent can already be empty when
                    // its turn comes.
                    var files = Files.Select(f => new FileInfo(f).DirectoryName).Distinct().OrderByDescending(d => d);
                    foreach (string d in files)
                    {
                        if (Directory.Exists(d) && Directory.GetFiles(d).Count() == 0 && Directory.GetDirectories(d).Count() == 0)
                        {
                            // Taken before the delete; only this one level above is checked, and
                            // grandparents are never climbed.
                            DirectoryInfo parent = Directory.GetParent(d);
                            Directory.Delete(d);
                            // Removed directories are reported with a trailing separator, for
                            // example C:\a\b becomes C:\a\b\.
                            removedDirList.Add(d + Path.DirectorySeparatorChar);

                            // if the parent dir is now empty and is not in the list itself, delete it as well
                            if (parent.GetFiles().Count() == 0 && parent.GetDirectories().Count() == 0 && !files.Contains(parent.FullName))
                            {
                                parent.Delete();
                                removedDirList.Add(parent.FullName + Path.DirectorySeparatorChar);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogError("Deleting files failed: {0}", ex.Message);
            }

            return !HasErrors;
        }
	}

}
