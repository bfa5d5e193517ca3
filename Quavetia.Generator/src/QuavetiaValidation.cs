/*
 * Validates the project model by running a validating XSL stylesheet over it, with the stylesheet
 * reporting problems through extension objects rather than through its output. Execute builds the
 * model from the input items and loads the schema set into it. It then routes xsl:message to the
 * build log, registers an error sink and a schema provider under fixed URNs, and runs the
 * transform, discarding its text. The task succeeds only if no error was logged along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Xml.XPath;
using Quavetia.Shared;

namespace Quavetia.Generator
{
    public class QuavetiaValidation : QuavetiaTask
    {
        private const string Subcategory = "Quavetia Validation";
        private Microsoft.Build.Framework.ITaskItem[] files;
        private string validatingXsl;

        [Microsoft.Build.Framework.Required]
        public Microsoft.Build.Framework.ITaskItem[] Files
        {
            get { return files; }
            set { files = value; }
        }

        [Microsoft.Build.Framework.Required]
        public string ValidatingXsl
        {
            get { return validatingXsl; }
            set { validatingXsl = value; }
        }

        [Microsoft.Build.Framework.Required]
        public string[] Schemas { get; set; }

        public override bool Execute()
        {
            ProjectModel model = new ProjectModel();

            // build the project model
            XmlReader reader = BuildModel(files, model);
            // Errors logged while building the model end the task before any schema or stylesheet
            // is loaded.
            if (HasErrors)
                return false;

            LogMessage(Microsoft.Build.Framework.MessageImportance.High, "Project Model Quavetia Validation.");

            try
            {
                XmlSchemaSet schemas = XmlSchemaInfoProvider.BuildSchemaSet(Schemas, null, null);
                model.SetSchemaSet(schemas);

                XsltArgumentList args = new XsltArgumentList();
                args.XsltMessageEncountered += new XsltMessageEncounteredEventHandler(OnXslMessage);
                args.AddExtensionObject(Const.UrnQuavetiaNetSink, new ErrorSink(AddError));
                args.AddExtensionObject(Const.UrnQuavetiaNetSchema, new XmlSchemaInfoProvider(model.GetXmlDocument()));

                XslCompiledTransform trans = new XslCompiledTransform();
                // TrustedXslt turns on document() and embedded script blocks for this stylesheet.
                trans.Load(validatingXsl, XsltSettings.TrustedXslt,
                    new XslResolver());
                // The transformed text is thrown away; only the sink's reports and the messages
                // matter.
                trans.Transform(reader, args, new StringWriter());
            }
            catch (XsltException e)
            {
                LogXsltException(e);
            }
            catch (System.Exception ex)
            {
                LogError("Quavetia validation failed: {0}", ex.Message);
            }

            return !HasErrors;
        }

        public void OnXslMessage(Object sender, XsltMessageEncounteredEventArgs e)
        {
            LogMessage(Microsoft.Build.Framework.MessageImportance.High, e.Message);
        }

        public void AddError(XPathNavigator node, string message, ErrorSeverity sev, ErrorPart part)
        {
            // Nodes without line information are dropped, and severities other than Error and
            // Warning are ignored, so such reports are never logged.
            IXmlLineInfo n = node as IXmlLineInfo;
            if (n == null)
                return;

            int line = n.LineNumber;
            // IXmlLineInfo positions start at 1, so LinePosition 5 is passed on as column 4.
            int column = n.LinePosition - 1;
            if (sev == ErrorSeverity.Error)
                LogError(Subcategory, null, null, node.BaseURI, line, column, line, column, message);
            else if (sev == ErrorSeverity.Warning)
                LogWarning(Subcategory, null, null, node.BaseURI, line, column, line, column, message);
        }
    }
}
