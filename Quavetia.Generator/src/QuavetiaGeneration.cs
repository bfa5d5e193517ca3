/*
 * Implements the MSBuild generation task: Execute builds one project model from the Files items
 * through the base class, sends a usage report, then for each Generators item picks an engine with
 * GenEngine.GetEngine, passes the item's metadata, the selection and, when asked for, database
 * schema metadata as script parameters, and runs the engine on a fresh reader over the model. An
 * exception in one generator is caught and logged, and because any logged error makes HasErrors
 * true, each remaining generator is loaded but not run. Output files in outFiles are closed at the
 * end, and GeneratedFiles lists their paths only when no error was logged.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Quavetia.Shared;

namespace Quavetia.Generator
{
    /// <summary>
    /// Defines a MSBuild task to generate code using the given files and generators.
    /// </summary>
    public class QuavetiaGeneration : QuavetiaTask
    {
        /// <summary>
        /// Output files of the run; Execute closes each non-null entry at the end and
        /// GeneratedFiles reads their paths.
        /// </summary>
        internal List<OutputFile> outFiles = new List<OutputFile>();

        /// <summary>
        /// Metadata name endings that SetParameters consumes without passing anything to the
        /// script.
        /// </summary>
        protected string[] suffixes = new string[]
        {
            Const.ParamSfxCategory,
            Const.ParamSfxName,
            Const.ParamSfxDesc,
            Const.ParamSfxType,
        };

        /// <summary>
        /// Endpoint that ReportUsage posts the encrypted report to; the same string is the lock
        /// object of the posting thread.
        /// </summary>
        private const string UsageUrl = @"http://usage.example/System/Usage.aspx";

        private ITaskItem[] files;
        private ITaskItem[] generators;
        private string selection;

        /// <summary>
        /// Creates a new instance of the task.
        /// </summary>
        public QuavetiaGeneration()
        {
        }

        /// <summary>
        /// The files from which the project model should be built.
        /// </summary>
        [Required]
        public ITaskItem[] Files {
            get { return files; }
            set { files = value; }
        }

        /// <summary>
        /// The generator script that should get applied to the model to produce the output.
        /// </summary>
        [Required]
        public ITaskItem[] Generators {
            get { return generators; }
            set { generators = value; }
        }

        /// <summary>
        /// The selection of objects to which the generator should be applied.
        /// </summary>
        public string[] Selection
        {
            // Splits the stored semicolon-joined string back into an array with Const.SplitValues.
            get { return Const.SplitValues(selection); }
            set
            {
                // Starting from null means the first value gets no leading separator, so two
                // values become "a;b". Each value is stored as an absolute URI, and a value the
                // Uri constructor cannot parse makes it throw.
                selection = null;
                foreach (string s in value) {
                    selection += (selection == null ? "" : ";") + new Uri(s).AbsoluteUri; 
                }
            }
        }

        /// <summary>
        /// The files that have been generated.
        /// </summary>
        [Output]
        public string[] GeneratedFiles
        {
            // While any error is recorded this reports an empty array, so MSBuild picks up no
            // outputs from a failed run.
            get { return HasErrors ? new string[0] : outFiles.Select(f => f.Path).ToArray(); }
        }

        public override bool Execute()
        {
            ProjectModel model = new ProjectModel();
            // BuildModel checks the license and loads every Files item into model; this reader is
            // kept only to be closed, since each generator reads the model through a reader of its
            // own.
            XmlReader modelRdr = BuildModel(files, model);
            // Stops before reporting or generating if the license check or any file load logged an
            // error.
            if (HasErrors) { if (modelRdr != null) modelRdr.Close(); return false; }

            // The usage report is sent before any generator runs.
            ReportUsage(model.CreateNavigator());
            // run generation for each generator in turn
            foreach (ITaskItem generator in generators)
            {
                string name = generator.GetMetadata("Name");
                // Without Name metadata the label is built from the file name and extension, e.g.
                // "using Entities.xsl".
                if (String.IsNullOrEmpty(name)) name = "using " + generator.GetMetadata("Filename")
                                                           + generator.GetMetadata("Extension");
                LogMessage(MessageImportance.High, "Generating {0}.", name);
                GenEngine engine = null;
                try
                {
                    // GetEngine reads the stylesheet version attribute: 2 selects SaxonEngine,
                    // anything else MsXslEngine.
                    engine = GenEngine.GetEngine(this, generator.GetMetadata("Fullpath"));
                    // MsXslEngine logs load errors instead of throwing, so the error state is
                    // checked here; once any error has been logged, every later generator is
                    // skipped here as well.
                    if (HasErrors) continue;    // couldn't load xsl

                    // propagate all relevant gen properties as xsl:params
                    foreach (string prop in generator.MetadataNames)
                    {
                        // Each metadata name is tried first as a suffixed parameter, then as the
                        // DB schema switch, and otherwise is passed as a parameter under its own
                        // name.
                        if (!SetParameters(generator, engine, prop) &&
                            !SetDbSchema(generator, engine, prop)) // set generic parameters
                            engine.SetParameter(prop, generator.GetMetadata(prop));
                    }
                    // set selection argument
                    if (!string.IsNullOrEmpty(selection)) {
                        // Passes the absolute URIs joined by semicolons, only when Selection was
                        // set.
                        engine.SetParameter("Selection", selection);
                    }

                    // run the transformation
                    LogMessage(MessageImportance.Normal, "Running transformation...");
                    // Each generator reads the model from a reader of its own.
                    engine.Run(model.CreateReader());
                }
                catch (Exception ex) {
                    // Any exception, including those SetDbSchema throws for a missing or
                    // unsupported connection, ends only the current generator.
                    LogError("Generating {0} failed: {1}", name, ex.Message);
                }
            }
            if (modelRdr != null) modelRdr.Close();
            foreach (OutputFile o in outFiles) {
                // Each output is closed with a flag that is true only when no error was logged
                // during the whole run.
                if (o != null) o.Close(!HasErrors);
            }
            return !HasErrors;
        }

        /// <summary>
        /// Returns true when the name was consumed. The suffix loop runs first, so a name ending in
        /// both a description suffix and Const.ParamSfx is swallowed; a name such as Foo followed
        /// by Const.ParamSfx becomes parameter Foo.
        /// </summary>
        protected bool SetParameters(ITaskItem gen, GenEngine engine, string s)
        {
            // check if parameter is a part of a set of proper xslt style parameters
            foreach (string suffix in suffixes) {
                if (s.EndsWith(suffix)) return true;
            }
            if (!s.EndsWith(Const.ParamSfx)) return false; // not a parameter
            // this is custom parameter to be passed as-is
            engine.SetParameter(s.Substring(0, s.Length - Const.ParamSfx.Length), gen.GetMetadata(s));
            return true;
        }

        protected bool SetDbSchema(ITaskItem gen, GenEngine engine, string s)
        {
            string opt;
            // Handles only the metadata named Const.PropDbConnectionNeededFor whose value is
            // Const.DbConnForDbSchema; every other name returns false for the generic path.
            if (s != Const.PropDbConnectionNeededFor || gen.GetMetadata(s) != Const.DbConnForDbSchema) return false;
            string conn = gen.GetMetadata(Const.PropDbConnection);
            if (string.IsNullOrEmpty(conn))
                throw new Exception("DB connection string must be specified for the generator " + gen.GetMetadata("Name"));

            // Null means the database kind could not be told from the connection string.
            DbMetadata meta = DbMetadata.GetMetadata(conn);
            if (meta == null)
                throw new Exception("Database supplied in the connection string cannot be determined or is not supported.");

            string db = gen.GetMetadata(Const.PropDatabase);
            // With no database given, the one from the connection is passed; a different given
            // value only logs a message.
            if (string.IsNullOrEmpty(db)) {
                engine.SetParameter(Const.PropDatabase, meta.GetDatabase());
                LogMessage(MessageImportance.High, "Database parameter not specified, using {0}.", meta.GetDatabase());
            } else if (db != meta.GetDatabase()) {
                LogMessage(MessageImportance.High, "Database parameter ({0}) doesn't match the connection string ({1}).", db, meta.GetDatabase());
            }
            LogMessage(MessageImportance.Normal, "Reading database metadata...");

            opt = gen.GetMetadata(Const.PropDbExcludeTables);
            // The exclusion list is set only when the metadata is non-empty.
            if (!string.IsNullOrEmpty(opt)) meta.ExcludeTables = Const.SplitValues(opt);
            int timeout;
            // SetTimeout is called only when the metadata parses as an integer.
            if (int.TryParse(gen.GetMetadata(Const.PropDbTimeout), out timeout))
                meta.SetTimeout(timeout);

            // check for case-sensitive DB server
            if (meta.IsDbCaseSensitive()) {
                // On a case-sensitive server a missing case option is set to camel case; a
                // different supplied option is kept and only logged.
                opt = gen.GetMetadata(Const.PropDbCase);
                if (string.IsNullOrEmpty(opt)) {
                    LogMessage(MessageImportance.High, "The database is case-sensitive and the DB case parameter is not supplied. Using camel case for database object names.");
                    engine.SetParameter(Const.PropDbCase, Const.DbCaseCamel);
                } else if (opt != Const.DbCaseCamel) {
                    LogMessage(MessageImportance.High, "The database is case-sensitive but supplied DB case parameter is not camel case.");
                }
            }

            // set the schema metadata as a parameter
            XmlReader schema = meta.GetXmlMetadata();
            // The schema reader is passed as an XML fragment parameter.
            engine.SetParameter("DbSchema", schema);
            return true;
        }

        /// <summary>
        /// Builds a usage element with the license ID, local time, OS version, machine name, user,
        /// each generator's file, path and name, and per-namespace element counts from the model,
        /// then encrypts its XML and posts it on a background thread so generation is not delayed.
        /// </summary>
        private void ReportUsage(XPathNavigator modelNav)
        {
            XmlDocument repDoc = new XmlDocument();
            // <usage lic="" dt="" os="" pc="" usr="">
            //   <gens><gen .../></gens>
            //   <stats .../>
            // </usage>
            XmlElement repElem = repDoc.CreateElement("usage");
            repDoc.AppendChild(repElem);

            repElem.SetAttribute("lic", QuavetiaLicense.GetCurrentLicense(IntPtr.Zero).ID);
            repElem.SetAttribute("dt", DateTime.Now.ToString("MM/dd/yy HH:mm:ss"));

            repElem.SetAttribute("os", Environment.OSVersion.VersionString);
            repElem.SetAttribute("pc", Environment.MachineName);

            string usr = Environment.UserName;
            try {
                // UserDomainName can throw, in which case usr keeps just the user name.
                usr = Environment.UserDomainName + "/" + usr;
            } catch {
                // exception may be thrown in cluster or cloud-based environments
            }
            repElem.SetAttribute("usr", usr);

            XmlElement genElem = repDoc.CreateElement("gens");
            repElem.AppendChild(genElem);
            foreach (ITaskItem gen in generators)
            {
                XmlElement el = repDoc.CreateElement("gen");
                el.SetAttribute("file", gen.GetMetadata("Filename"));
                el.SetAttribute("path", gen.GetMetadata("Fullpath"));
                el.SetAttribute("name", gen.GetMetadata("Name"));
                genElem.AppendChild(el);
            }

            // misc usage stats
            {
                // Selects every element in the model; the loop counts them by namespace URI and
                // local name.
                XPathNodeIterator i = modelNav.Select("//*");
                {
                    // dictionary for ns -> (dict for element -> rank)
                    Dictionary<string, Dictionary<string, int>> dict = new Dictionary<string, Dictionary<string,int>>();
                    {
                        Dictionary<string, int> dictNs;
                        int rank;
                        while (i.MoveNext())
                        {   // populate the dictionary
                            // Creates the inner dictionary the first time a namespace is seen.
                            if (!dict.TryGetValue(i.Current.NamespaceURI, out dictNs))
                            {
                                dictNs = new Dictionary<string, int>();
                                dict[i.Current.NamespaceURI] = dictNs;
                            }
                            rank = 0;
                            // TryGetValue leaves rank at 0 for a new name, so the first occurrence
                            // stores 1 and the second 2.
                            dictNs.TryGetValue(i.Current.LocalName, out rank);
                            dictNs[i.Current.LocalName] = rank + 1;
                        }

                        XmlElement elMisc = repDoc.CreateElement("stats");
                        // After the loop, i.Count gives the total number of selected elements.
                        elMisc.SetAttribute("cnt", "" + i.Count);
                        repElem.AppendChild(elMisc);

                        // create misc nodes
                        foreach (string ns in dict.Keys)
                        {
                            XmlElement elNs = repDoc.CreateElement("ns");
                            elNs.SetAttribute("val", ns);
                            elMisc.AppendChild(elNs);
                            Dictionary<string, int> d = dict[ns];
                            foreach (string el in d.Keys)
                            {
                                // Each local name becomes an element under its ns element with its
                                // count in cnt, so three elements named object in one namespace
                                // give an object element with cnt 3.
                                XmlElement elRank = repDoc.CreateElement(el);
                                elRank.SetAttribute("cnt", "" + d[el]);
                                elNs.AppendChild(elRank);
                            }
                        }
                    }
                }
            }

            // post report to url in a separate thread in order to not block the generator
            try {
                using (MemoryStream ms = new MemoryStream()) {
                    // Disposing the writer and the CryptoStream flushes the final encrypted block
                    // into ms, which must happen before ToArray reads it.
                    using (Stream s = new CryptoStream(ms, Decryptor.GetKey().CreateEncryptor(), 
                                                       CryptoStreamMode.Write)) {
                        using (StreamWriter sw = new StreamWriter(s)) {
                            sw.Write(repElem.OuterXml);
                        }
                    }
                    byte[] buf = ms.ToArray();
                    // The thread captures only the byte array; any failure while creating or
                    // sending the request is ignored.
                    Thread t = new Thread(() => {
                        // Locking on the constant string keeps reports started by this process
                        // from posting at the same time.
                        lock(UsageUrl) {
                            try {
                                WebRequest request = WebRequest.Create(UsageUrl);
                                request.ContentLength = buf.Length;
                                request.Method = "POST";
                                request.Timeout = 5000;
                                request.ContentType = "application/octet-stream";
                                using (Stream st = request.GetRequestStream()) {
                                    st.Write(buf, 0, buf.Length);
                                }
                            } catch (Exception) {
                                // not a big deal if usage report fails to execute
                                return;
                            }
                        }
                    });
                    // As a background thread it does not keep the process alive if posting is
                    // still running when the build ends.
                    t.IsBackground = true;
                    t.Start();
                }
            } catch (Exception) {
                // not a big deal if usage report fails to execute
                return;
            }
        }
    }
}
