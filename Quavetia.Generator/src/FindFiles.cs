/*
 * Exposes a FileFinder as a build task: Path is passed straight through to it, Files is read back
 * from it, and Execute returns its result unchanged.
 */
using Quavetia.Shared;

namespace Quavetia.Generator
{
    public class FindFiles : QuavetiaTask
    {

        [Microsoft.Build.Framework.Required]
        public string Path
        {
            get
            {
                return finder.Path;
            }
            set
            {
                finder.Path = value;
            }
        }

        [Microsoft.Build.Framework.Output]
        public string[] Files
        {
            get
            {
                return finder.Files;
            }
        }

        private FileFinder finder = new FileFinder();

        public override bool Execute()
        {
            return finder.Execute();
        }

    }

}
