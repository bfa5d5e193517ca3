using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Quavetia.Shared;

namespace Quavetia.Generator
{
    /// <summary>
    /// Defines a MSBuild task to perform XML and project model schema validation.
    /// </summary>
    public class SchemaValidation : QuavetiaTask
    {
        public const string NsAll = "*";

        /// <summary>
        /// Severity codes used in the Severities mapping values.
        /// </summary>
        public const string SevNone = "0";
        public const string SevWarn = "1";
        public const string SevErr = "2";

        private const string Subcategory = "XML Schema";

        private string[] schemas = new string[0];
        /// <summary>
        /// Maps a namespace, or "*" for all namespaces, to the importance used when reporting
        /// validation issues in it.
        /// </summary>
        private Dictionary<string, MessageImportance> severities = 
                new Dictionary<string, MessageImportance>();

        List<ValidationEventArgs> errors = new List<ValidationEventArgs>();

        private ITaskItem[] files;
        private XmlReader valRdr;
        private string schema;

        /// <summary>
        /// The files to perform the schema validation on.
        /// </summary>
        [Required]
        public ITaskItem[] Files {
            get { return files; }
            set { files = value; }
        }

        /// <summary>
        /// The namespaces to check schema validation on.
        /// </summary>
        [Required]
        public string[] Schemas {
            get { return schemas; }
            set { schemas = value; }
        }

        /// <summary>
        /// The severities to check schema validation on.
        /// </summary>
        public string Severities 
        {
            set
            {
                severities.Clear();
                if (String.IsNullOrEmpty(value)) return;
                foreach (string s in Const.SplitValues(value))
                {
                    // Entries look like "ns=2". Entries without exactly one '=' are ignored, and
                    // any value other than 2 or 1 turns that namespace's messages off.
                    string[] a = s.Split('=');
                    if (a.Length == 2)
                    {
                        string sev = a[1].Trim();
                        severities[a[0].Trim()] = 
                            sev == SevErr ? MessageImportance.High :
                            sev == SevWarn ? MessageImportance.Normal : MessageImportance.Low;
                    }
                }
            }
        }

        /// <summary>
        /// Build schema sets from the given project model.
        /// </summary>
        /// <returns>XmlSchemaSet that contains schemas from the given project</returns>
        private XmlSchemaSet BuildSchemaSet()
        {
            // The callback either warns about an unreadable schema or, when no exception is given,
            // records which schema is being read so its errors can be attributed to it.
            return XmlSchemaInfoProvider.BuildSchemaSet(schemas, (schema, e) =>
            {
                // correct the line and column to be zero-based
                XmlException ex = e as XmlException;
                if (ex != null)
                    LogWarning(Subcategory, null, e.HelpLink, schema, ex.LineNumber, ex.LinePosition - 1,
                        ex.LineNumber, ex.LinePosition - 1, e.Message);
                else if (e != null)
                    LogWarning("Cannot read schema {0}: {1}", schema, e.Message);
                else this.schema = schema;
            }, HandleSchemaError);
        }

        /// <summary>
        /// Execute the validation process.
        /// </summary>
        /// <returns></returns>
        public override bool Execute()
        {
            XmlReader model = BuildModel(files);
            if (HasErrors) return false;

            LogMessage(MessageImportance.High, "Project Model Schema Validation.");

            // run validation on an individual project model
            LogMessage(MessageImportance.Normal, "Reading schemas...");
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema |
                                       XmlSchemaValidationFlags.ProcessSchemaLocation |
                                       XmlSchemaValidationFlags.ReportValidationWarnings |
                                       XmlSchemaValidationFlags.ProcessIdentityConstraints |
                                       XmlSchemaValidationFlags.AllowXmlAttributes;
            settings.ValidationEventHandler += HandleSchemaValidationError;
            
            // Create the schema set.
            settings.Schemas = BuildSchemaSet();
            // With no schemas there is nothing to validate, so the task succeeds with only a
            // warning.
            if (settings.Schemas.Count == 0) {
                LogWarning("No schemas found for schema validation.");
                return true;
            }

            // Create the XmlReader object.
            valRdr = XmlReader.Create(model, settings);

            LogMessage(MessageImportance.Normal, "Running schema validation...");
            while (valRdr.Read()) {
                // Queued attribute errors are flushed after the reader moves on. The whole element
                // has then been read, so the severity lookup uses the reader's namespace at that
                // point.
                if (errors.Count != 0) {
                    foreach (ValidationEventArgs e in errors) {
                        LogValidationError(e, valRdr.BaseURI, GetSeverity(e.Severity, valRdr.NamespaceURI));
                    } errors.Clear();
                }
            }
            return !HasErrors;
        }

        public void HandleSchemaError(object sender, ValidationEventArgs e)
        {
            LogValidationError(e, schema, MessageImportance.Normal);
        }

        public void HandleSchemaValidationError(object sender, ValidationEventArgs e)
        {
            bool noNs = string.IsNullOrEmpty(valRdr.NamespaceURI);
            // Skips validation errors on the unqualified wrapper elements added when files are
            // combined into the model.
            if (noNs && (valRdr.Name == "quavetia-model" || valRdr.Name == "baseUri")) {
                return; // these are "fake" elements injected by the model builder
            }
            // for unqualified attributes, report error at the end so that ignoring
            // declarations are properly processed and indicated in the severity mapping
            if (valRdr.NodeType == XmlNodeType.Attribute && noNs) {
                errors.Add(e);
            } else LogValidationError(e, valRdr.BaseURI, GetSeverity(e.Severity, valRdr.NamespaceURI));
        }

        private MessageImportance GetSeverity(XmlSeverityType sev, string ns)
        {
            // A "*" entry overrides every namespace-specific entry and the default severities.
            if (severities.ContainsKey(NsAll)) return severities[NsAll];
            if (severities.ContainsKey(ns)) return severities[ns];
            if (sev == XmlSeverityType.Error) return MessageImportance.High;
            if (sev == XmlSeverityType.Warning) return MessageImportance.Normal;
            return MessageImportance.Low;
        }

        private void LogValidationError(ValidationEventArgs e, string uri, MessageImportance severity)
        {
            XmlSchemaException ex = e.Exception;
            // correct the line and column to be zero-based
            int line = ex.LineNumber, column = ex.LinePosition - 1;
            // High becomes an error and Normal a warning. Low is dropped without logging.
            if (severity == MessageImportance.High)
                LogError(Subcategory, null, ex.HelpLink, uri, line, column, line, column, ex.Message);
            else if (severity == MessageImportance.Normal)
                LogWarning(Subcategory, null, ex.HelpLink, uri, line, column, line, column, ex.Message);
        }
    }
}
