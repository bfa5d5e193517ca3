using System;
using System.Xml;
using System.Xml.Schema;

namespace Quavetia.Shared
{
    /// <summary>
    /// Builds schema sets from schema files, and is registered as the XSLT extension object
    /// urn:quavetia-net:schema over the model document.
    /// </summary>
    public class XmlSchemaInfoProvider
    {
        private XmlDocument doc;

        public XmlSchemaInfoProvider(XmlDocument doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Reads and compiles the given schema files. The callback is told of each schema before
        /// it is read (with a null exception) and of each schema that can't be read; the handler
        /// gets the schemas' compile errors.
        /// </summary>
        public static XmlSchemaSet BuildSchemaSet(string[] schemaFiles, Action<string, Exception> callback,
                                                  ValidationEventHandler handler)
        {
            XmlSchemaSet set = new XmlSchemaSet();
            if (handler != null)
                set.ValidationEventHandler += handler;
            foreach (string file in schemaFiles ?? new string[0])
            {
                callback?.Invoke(file, null);
                try
                {
                    using (XmlReader rdr = XmlReader.Create(file))
                        set.Add(XmlSchema.Read(rdr, handler));
                    set.Compile();
                }
                catch (Exception e)
                {
                    callback?.Invoke(file, e);
                }
            }
            return set;
        }
    }
}
