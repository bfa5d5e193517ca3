using Microsoft.Build.Framework;
using System;
using System.Linq;
using Microsoft.Build.Utilities;
using System.Xml;
using System.Xml.Xsl;
using Quavetia.Shared;
using System.Xml.Schema;

namespace Quavetia.Generator
{
    /// <summary>
    /// Defines the base MSBuild task to be derived from in order to build a Quavetia project model
    /// based on the given Xml files, and then perform some task on that model.
    /// </summary>
    public abstract class QuavetiaTask : Task
    {
        /// <summary>
        /// Placeholder file used when a message has no source location, so MSBuild still gets a
        /// non-empty file argument.
        /// </summary>
        protected const string NoFile = "file://none";

        /// <summary>
        /// Counts every warning raised so far, including suppressed ones, so the limit check works
        /// on each later call.
        /// </summary>
        private int warnCnt;
        private int errCnt;

        /// <summary>
        /// Gets or sets the maximum number of messages to report, including both errors and warnings.
        /// After that number is reached,  a single message indicating that too many errors or warnings
        /// have been brought to attention.
        /// </summary>
        protected int MaxMessageCount = 100;


        /// <summary>
        /// Initializes a new instance of the <see cref="QuavetiaTask"/> class.
        /// </summary>
        protected QuavetiaTask()
        {
        }

        /// <summary>
        /// Checks the current Quavetia license, and logs an error if it's invalid or doesn't allow generation.
        /// </summary>
        protected void CheckLicense()
        {
            // Any failure to read the licence is reported as a build error, not thrown, so callers
            // only need to check HasErrors.
            try
            {
                QuavetiaLicense lic = QuavetiaLicense.GetCurrentLicense(IntPtr.Zero);
                if (!lic.IsFeatureEnabled("generator"))
                {
                    LogError("Your current Quavetia license has been disabled and/or doesn't allow generation.");
                }
            } catch (Exception e) {
                LogError("Invalid Quavetia license: " + e.Message);
            }
        }

        /// <summary>
        /// Returns <c>true</c> if the task is properly initialized and error logging is working.
        /// </summary>
        protected bool IsInitialized { get { return BuildEngine != null; } }

        /// <summary>
        /// Returns <c>true</c> if any errors have been encountered and reported so far by this task.
        /// </summary>
        protected bool HasErrors { get { return errCnt > 0 || Log.HasLoggedErrors; } }

        /// <summary>
        /// Builds the project model based on the given Xml files, and returns an XML model reader.
        /// </summary>
        /// <param name="files">Xml files to build a project model from.</param>
        /// <returns>Xml reader for the project model, or <c>null</c> on failure</returns>
        protected XmlReader BuildModel(ITaskItem[] files)
        {
            return BuildModel(files, new ProjectModel());
        }
        /// <summary>
        /// Builds the project model based on the given Xml files, and returns an XML model reader.
        /// </summary>
        /// <param name="files">Xml files to build a project model from.</param>
        /// <param name="model"> An existing project model to append new files to.</param>
        /// <returns>Xml reader for the project model, or <c>null</c> on failure</returns>
        protected XmlReader BuildModel(ITaskItem[] files, ProjectModel model)
        {
            CheckLicense();
            // Stops before loading any files when the licence check failed.
            if (HasErrors) return null;

            LogMessage(MessageImportance.Normal, "Building project model...");

            // load the project model Xml document
            string path = null;
            foreach (ITaskItem file in files)
            {
                // Cleared on each pass so a failing GetMetadata call does not leave the previous
                // file's path behind.
                path = null;
                try
                {
                    path = file.GetMetadata("FullPath");
                    // A file that fails to load is logged, and the loop goes on to the next file.
                    // All problems are reported in one run, and a reader is still returned.
                    model.SetFile(path, System.IO.File.ReadAllText(path), true);
                } catch (XmlException e) {
                    LogXmlException(e);
                } catch (Exception e) {
                    LogError("Failed to build project model: " + e.Message);
                }
            }

            // return a model Xml reader
            return model.CreateReader();
        }

        public void LogXsltException(XsltException ex)
        {
            // An XSLT error that wraps an XML parse error is reported at the XML location instead.
            if (ex.InnerException is XmlException)
            {
                LogXmlException((XmlException)(ex.InnerException));
                return;
            }
            // correct the line and column to be zero-based
            LogError(ex.Source, null, ex.HelpLink, ex.SourceUri, ex.LineNumber, ex.LinePosition - 1,
                     ex.LineNumber, ex.LinePosition - 1, ex.Message);
        }

        public void LogXmlException(XmlException ex)
        {
            // correct the line and column to be zero-based
            LogError(ex.Source, null, ex.HelpLink, ex.SourceUri, ex.LineNumber, ex.LinePosition - 1,
                     ex.LineNumber, ex.LinePosition - 1, ex.Message);
        }


        public void LogMessage(MessageImportance importance, string message, params object[] messageArgs)
        {
            // Without a build engine, for example when the task is run outside MSBuild, messages
            // go to the console.
            if (IsInitialized) Log.LogMessage(importance, message, messageArgs);
            else System.Console.Out.WriteLine(message, messageArgs);
        }

        public void LogWarning(string message, params object[] messageArgs)
        {
            LogWarning(null, null, null, NoFile, 1, 0, 1, 0, message, messageArgs);
        }
        public void LogWarning(string subcategory, string errorCode, string helpKeyword, string file, int lineNumber,
                               int columnNumber, int endLineNumber, int endColumnNumber, string message, params object[] messageArgs)
        {
            warnCnt++;
            // The warning that reaches the limit is replaced by a single notice at the placeholder
            // file. With the default of 100, warnings 1 to 99 are logged, the 100th becomes the
            // notice and the rest are dropped.
            if (warnCnt == MaxMessageCount) {
                file = NoFile;
                message = "Too many warnings generated. Suppressing further warnings.";
            } else if (warnCnt > MaxMessageCount) {
                return;
            }

            // Paths are mapped through the project model before logging, as for errors.
            file = ProjectModel.GetFileName(file);
            if (IsInitialized) Log.LogWarning(subcategory, errorCode, helpKeyword, file, lineNumber, columnNumber,
                                              endLineNumber, endColumnNumber, message, messageArgs);
            else System.Console.Error.WriteLine(message, messageArgs);
        }

        public void LogError(string message, params object[] messageArgs)
        {
            LogError(null, null, null, NoFile, 1, 0, 1, 0, message, messageArgs);
        }
        public void LogError(string subcategory, string errorCode, string helpKeyword, string file, int lineNumber,
                             int columnNumber, int endLineNumber, int endColumnNumber, string message, params object[] messageArgs)
        {
            if (!CanLogError()) return;

            file = ProjectModel.GetFileName(file);
            if (IsInitialized) Log.LogError(subcategory, errorCode, helpKeyword, file, lineNumber, columnNumber,
                                            endLineNumber, endColumnNumber, message, messageArgs);
            else System.Console.Error.WriteLine(message, messageArgs);
        }

        public void LogErrorFromException(Exception exception)
        {
            if (!CanLogError()) return;

            if (IsInitialized) Log.LogErrorFromException(exception);
            else System.Console.Error.WriteLine(exception);
        }

        private bool CanLogError()
        {
            // The count grows even for suppressed errors, so HasErrors stays true once any error
            // has been raised.
            errCnt++;
            // Errors below the limit are logged. The call that reaches the limit logs one notice
            // instead of the error, and every later call logs nothing.
            if (errCnt < MaxMessageCount) {
                return true;
            } else if (errCnt == MaxMessageCount) {
                string message = "Too many errors generated. Suppressing further errors.";
                if (IsInitialized) Log.LogError(null, null, null, NoFile, 1, 0, 1, 0, message);
                else System.Console.Error.WriteLine(message);
            }
            return false;
        }
    }
}
