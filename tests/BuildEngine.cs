using System.Collections;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Quavetia.Tests
{
    /// <summary>
    /// Collects what a task logs, as MSBuild would show it.
    /// </summary>
    public class BuildEngine : IBuildEngine
    {
        public List<BuildErrorEventArgs> Errors = new List<BuildErrorEventArgs>();
        public List<BuildWarningEventArgs> Warnings = new List<BuildWarningEventArgs>();
        public List<string> Messages = new List<string>();

        public static ITaskItem Item(string path, params string[] metadata)
        {
            TaskItem item = new TaskItem(path);
            // Reads the metadata two at a time as name then value, so ("Kind", "x", "Order", "2")
            // sets Kind=x and Order=2; an odd count throws on the last unpaired name.
            for (int i = 0; i < metadata.Length; i += 2) item.SetMetadata(metadata[i], metadata[i + 1]);
            return item;
        }

        public void LogErrorEvent(BuildErrorEventArgs e) { Errors.Add(e); }
        public void LogWarningEvent(BuildWarningEventArgs e) { Warnings.Add(e); }
        public void LogMessageEvent(BuildMessageEventArgs e) { Messages.Add(e.Message); }
        public void LogCustomEvent(CustomBuildEventArgs e) { }
        public bool BuildProjectFile(string f, string[] t, IDictionary p, IDictionary o) { return false; }
        public bool ContinueOnError { get { return false; } }
        public int LineNumberOfTaskNode { get { return 0; } }
        public int ColumnNumberOfTaskNode { get { return 0; } }
        public string ProjectFileOfTaskNode { get { return ""; } }
    }
}
