/*
 * Runs a generator stylesheet with the Saxon XSLT processor. The constructor compiles it once and
 * prepares a transformer, SetParameter supplies top-level parameters, and Run applies it to the
 * project model. Each xsl:result-document is written through a temporary OutputFile that is
 * registered with the task, while the principal output goes to the console. Errors are logged with
 * module and location, and compiler locations are refined from the stylesheet source, whose lines
 * are cached in moduleLines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Saxon.Api;
using Quavetia.Shared;

namespace Quavetia.Generator
{
    public class SaxonEngine : GenEngine
    {
        private Processor processor;
        private XsltCompiler comp;
        private XsltTransformer transformer;
        protected Dictionary<string, string[]> moduleLines = new Dictionary<string, string[]>();

        public class GeneratorMessageListener : IMessageListener
        {
            private QuavetiaGeneration task;
            public GeneratorMessageListener(QuavetiaGeneration generator)
            {
                task = generator;
            }

            /// <summary>
            /// A message with terminate set is logged as an error with only its text; any other
            /// message is logged at high importance with its markup included.
            /// </summary>
            public void Message(XdmNode content, bool terminate, IXmlLocation location)
            {
                if (terminate)
                    task.LogError(content.StringValue);
                else
                    task.LogMessage(Microsoft.Build.Framework.MessageImportance.High, content.OuterXml);
            }
        }

        public class ResultDocumentHandler : IResultDocumentHandler
        {
            private QuavetiaGeneration task;

            public ResultDocumentHandler(QuavetiaGeneration generator)
            {
                task = generator;
            }

            public XmlDestination HandleResultDocument(string href, Uri baseUri)
            {
                Uri outUri = new Uri(baseUri, href);
                string path = outUri.LocalPath;

                task.LogMessage(Microsoft.Build.Framework.MessageImportance.Normal, "Writing file \"{0}\"", path);
                return new ResultSerializer(path, task);
            }
        }

        public class ResultSerializer : Serializer
        {
            private OutputFile file;

            public ResultSerializer(string path, QuavetiaGeneration task)
            {
                // Content goes to the .tmp sibling of the target, and adding the file to the
                // task's outFiles gives the task its own reference to it.
                file = new OutputFile(path, true);
                SetOutputStream(file.GetStream());

                task.outFiles.Add(file);
            }

            public override void Close()
            {
                // Close(true) copies the temporary file over the target; any later Close on the
                // same OutputFile does nothing.
                if (file != null)
                    file.Close(true);
                base.Close();
            }
        }
        public SaxonEngine(QuavetiaGeneration task, string generator) : base(task)
        {
            processor = new Processor();
            comp = processor.NewXsltCompiler();
            comp.XmlResolver = new XslResolver();
            // Supplying an empty list makes the compiler collect its static errors there, so the
            // catch block can report them one by one.
            comp.ErrorList = new List<StaticError>();

            try
            {
                XsltExecutable exec = comp.Compile(new Uri(generator));

                transformer = exec.Load();
                transformer.MessageListener = new GeneratorMessageListener(task);
                transformer.ResultDocumentHandler = new ResultDocumentHandler(task);
            }
            catch (Exception e)
            {
                foreach (StaticError err in comp.ErrorList)
                {
                    string module = ProjectModel.GetFileName(err.ModuleUri);
                    // Saxon gives no column here, so it starts at 0 and the reported line is kept
                    // unless GetErrorLocation finds better values in the message.
                    int line = err.LineNumber, column = 0;
                    GetErrorLocation(module, err.Message, ref line, ref column);

                    if (err.IsWarning)
                        task.LogWarning("XSL Compiler", err.ErrorCode.LocalName, err.HelpLink,
                            module, line, column, line, column, "{0}", err.Message);
                    else
                        task.LogError("XSL Compiler", err.ErrorCode.LocalName, err.HelpLink,
                            module, line, column, line, column, "{0}", err.Message);
                }
                // If the failure left no static errors, the exception itself is logged so that the
                // failure still shows up.
                if (comp.ErrorList.Count == 0)
                    task.LogErrorFromException(e);
            }
        }

        public override void SetParameter(string name, string value)
        {
            // Parameters are in no namespace; this overload passes a string atomic value, and the
            // XML overload below passes a built document node.
            transformer.SetParameter(new QName("", name), new XdmAtomicValue(value));
        }

        public override void SetParameter(string name, XmlReader xml)
        {
            transformer.SetParameter(new QName("", name), processor.NewDocumentBuilder().Build(xml));
        }

        public override void Run(XmlReader model)
        {
            try
            {
                transformer.InitialContextNode = processor.NewDocumentBuilder().Build(model);

                Serializer msgSerializer = new Serializer();
                // The principal result, as opposed to result documents, is written to standard
                // output.
                msgSerializer.SetOutputWriter(Console.Out);
                transformer.Run(msgSerializer);
            }
            catch (DynamicError e)
            {
                string module = ProjectModel.GetFileName(e.ModuleUri);
                task.LogError("XSL Transform", e.ErrorCode.LocalName, e.HelpLink, module, e.LineNumber, 1, e.LineNumber, 1, "{0}", e.Message);
            }
        }

        protected void GetErrorLocation(string file, string error, ref int line, ref int column)
        {
            Match m = Regex.Match(error, @"Line (\d+), position (\d+)");
            if (m.Success)
            {
                int.TryParse(m.Result("$1"), out line);
                int.TryParse(m.Result("$2"), out column);
                return; // nothing else we can do
            }

            m = Regex.Match(error, @"at char (?<offset>\d+) on line (?<line>\d+) in \{(\.\.\.)?(?<text>.*?)(\.\.\.)?\}:");
            if (!m.Success || (file == null && !File.Exists(file)))
                return;

            string text = m.Result("${text}");
            int.TryParse(m.Result("${line}"), out line);
            int offset;
            int.TryParse(m.Result("${offset}"), out offset);
            string[] lines = null;
            // A module's lines are cached after the first successful read; a failed read is
            // swallowed and leaves the column unchanged, keeping only the parsed line.
            if (moduleLines.ContainsKey(file))
                lines = moduleLines[file];
            else
            {
                try
                { lines = File.ReadAllLines(file); moduleLines[file] = lines; }
                catch (Exception) { }
            }
            if (lines != null && 0 < line && line <= lines.Length)
            {
                // Finds the excerpt in the line, then steps back to the nearest double quote
                // before it, taken as the start of the attribute value; if the excerpt is not
                // found, the last quote in the line is used. With that quote at index 20 and
                // offset 5, the column becomes 21 + 5 = 26.
                int c = lines[line-1].IndexOf(text);
                c = lines[line - 1].LastIndexOf("\"", c < 0 ? lines[line - 1].Length - 1 : c) + 1;
                if (c >= 0)
                {
            	    column = c + offset;
                    // An offset past the line end carries onto the next lines, counting 1 for each
                    // line break, so a long multi-line attribute still lands on its real row; it
                    // stops at the last line.
                    while (line < lines.Length && column >= lines[line-1].Length)
                    {
                        // For example, on a 30-character line a column of 34 moves to the next
                        // line as 34 - 31 = 3.
                        column -= lines[line-1].Length + 1;
                        ++line;
                    }
                }
            }
        }

    }
}
