/*
 * Writes a file either in place or through a sibling with a .tmp suffix. In the temporary case,
 * Close copies the content over the target only when success is true and then deletes the
 * temporary file, so a failed run leaves the earlier target as it was. GetStream hands out a
 * single stream per instance, and only the first Close has any effect.
 */
using System.IO;

namespace Quavetia.Generator
{
    public class OutputFile
    {
        const string SfxTemp = ".tmp";
        private FileInfo file;
        private Stream stream;
        private bool isTemporary;
        private bool isClosed;

        public OutputFile(string path, bool makeTemporary)
        {
            isTemporary = makeTemporary;
            file = new FileInfo(path + (makeTemporary? SfxTemp : ""));
            if (!file.Directory.Exists)
                file.Directory.Create();
        }

        public string Path
        {
            // Strips the suffix again, so for a target c:\out\a.cs the file written is
            // c:\out\a.cs.tmp while Path still reports c:\out\a.cs.
            get { return isTemporary ? file.FullName.Substring(0, file.FullName.Length - SfxTemp.Length) 
                : file.FullName; }
        }

        public Stream GetStream()
        {
            if (stream == null)
            {
                stream = file.Create();
            }
            return stream;
        }

        public void Close(bool success)
        {
            if (isClosed)
                return;

            if (stream != null)
                stream.Close();

            if (isTemporary && file != null)
            {
                if (success)
                    file.CopyTo(Path, true);
                file.Delete();
            }

            isClosed = true;
        }

    }

}
