using Microsoft.Build.Framework;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Quavetia.Shared;
namespace Quavetia.Generator
{
    /// <summary>
    /// Defines a transformation engine to apply a Quavetia generator to a project model using Microsoft C# implementation of Xslt.
    /// </summary>
    public class MsXslEngine : GenEngine
    {
        private XsltArgumentList args;
        private XslCompiledTransform xsl;
        
        /// <summary>
        /// Create an instance of Microsoft engine.
        /// </summary>
        /// <param name="task">MSBuild task that is calling generation</param>
        /// <param name="generator">Path to the generator script</param>
        public MsXslEngine(QuavetiaGeneration task, string generator)
            : base(task)
        {
            try
            {
                args = new XsltArgumentList();
                args.XsltMessageEncountered += OnXslMessage;

                xsl = new XslCompiledTransform();
                // Loaded as trusted XSLT, which enables the document() function and embedded
                // scripts in generator scripts.
                xsl.Load(generator, XsltSettings.TrustedXslt, new XmlUrlResolver());

            } catch (XsltException ex) {
                // Load errors are logged, not rethrown, and leave the transform unloaded. The
                // caller checks HasErrors right after construction.
                task.LogXsltException(ex);
            } catch (XmlException ex) {
                task.LogXmlException(ex);
            }
        }

        /// <summary>
        /// Set an argument to pass to generator script.
        /// </summary>
        /// <param name="name">Argument name</param>
        /// <param name="value">Argument value</param>
        public override void SetParameter(string name, string value)
        {
            // Parameters use the empty namespace, so scripts declare them without a prefix.
            args.AddParam(name, "", value);
        }

        /// <summary>
        /// Set an argument to pass to generator script as XML fragment.
        /// </summary>
        /// <param name="name">Name of the argument</param>
        /// <param name="xml">Reader for XML fragment</param>
        public override void SetParameter(string name, XmlReader xml)
        {
            args.AddParam(name, "", new XPathDocument(xml));
        }

        /// <summary>
        /// Run the generation script.
        /// </summary>
        /// <param name="model">Model to generate from</param>
        public override void Run(XmlReader model)
        {
            // The output path comes from the OutputPath parameter, so it must be set from
            // generator metadata before Run is called.
            string file, path = Convert.ToString(args.GetParam(Const.PropOutputPath, ""));
            Stream stream = null;
            try {
                try {
                    // Rejects an empty path or one ending in a directory separator before any file
                    // is opened.
                    if (string.IsNullOrEmpty(Path.GetFileName(path)))
                        throw new Exception("Invalid file path specified for the generator's output: " + path);
                    // Create truncates an existing file, so no old bytes are left at the end.
                    xsl.Transform(model, args, stream = File.Open(path, FileMode.Create));
                } catch (XsltException ex) {
                    file = null;
                    string error = ex.Message;
                    int line = 0, col = 0;
                    // When the exception has no line number, the location is taken from the
                    // message text instead. If neither is available, the exception is rethrown to
                    // the caller's generic handler.
                    if (ex.LineNumber > 0) {
                        task.LogXsltException(ex);
                    } else if (GetErrorLocation(ref error, ref file, ref line, ref col)) {
                        task.LogError(null, null, ex.HelpLink, file, line, col, line, col, error);
                    } else throw ex;
                }
            }
            finally {
                if (stream != null) stream.Close();
            }
        }

        public void OnXslMessage(Object sender, XsltMessageEncounteredEventArgs e)
        {
            task.LogMessage(MessageImportance.High, e.Message);
        }

        protected bool GetErrorLocation(ref string error, ref string file, ref int line, ref int column)
        {
            // Pulls the file, line and column from messages ending in "An error occurred at
            // file(line,col).", for example "x.xsl(12,5)".
            Match m = Regex.Match(error, 
                    @"(?<error>.*?) An error occurred at (?<file>.*?)\((?<line>\d+),(?<col>\d+)\).");

            if (m.Success)
            {
                error = m.Result("${error}");
                file = m.Result("${file}");
                Int32.TryParse(m.Result("${line}"), out line);
                Int32.TryParse(m.Result("${col}"), out column);
            }
            return m.Success;
        }
    }
}
