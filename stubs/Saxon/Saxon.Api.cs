// Stand-in for the Saxon .NET API (Saxon.Api), which no registry serves here. It has only the
// members that Quavetia's SaxonEngine calls, and hands the XSLT work on to .NET's
// XslCompiledTransform: xsl:result-document and xsl:message are rewritten into calls back to this
// assembly, so that result documents go to the IResultDocumentHandler's destinations and messages
// to the IMessageListener. It is not an XSLT 2.0 processor: XPath 2.0 is not understood.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Saxon.Api
{
    public class Processor
    {
        public XsltCompiler NewXsltCompiler() { return new XsltCompiler(); }

        public DocumentBuilder NewDocumentBuilder() { return new DocumentBuilder(); }
    }

    public class DocumentBuilder
    {
        public XdmNode Build(XmlReader reader)
        {
            return new XdmNode(new XPathDocument(reader, XmlSpace.Preserve).CreateNavigator());
        }
    }

    public class QName
    {
        /// <summary>
        /// The second argument is kept whole as LocalName in this stub, prefix and all, unlike
        /// Saxon, which reads it as a lexical name and splits a prefix:local form.
        /// </summary>
        public QName(string uri, string localName)
        {
            Uri = uri;
            LocalName = localName;
        }

        public string Uri { get; private set; }
        public string LocalName { get; private set; }
    }

    public abstract class XdmValue
    {
        internal abstract object ToParameter();
    }

    public class XdmAtomicValue : XdmValue
    {
        private string value;

        public XdmAtomicValue(string value) { this.value = value; }

        internal override object ToParameter() { return value; }
    }

    public class XdmNode : XdmValue
    {
        internal XPathNavigator Navigator;

        internal XdmNode(XPathNavigator nav) { Navigator = nav; }

        public string StringValue { get { return Navigator.Value; } }

        public string OuterXml { get { return Navigator.OuterXml; } }

        internal override object ToParameter() { return Navigator; }
    }

    public interface IXmlLocation
    {
    }

    public interface IMessageListener
    {
        void Message(XdmNode content, bool terminate, IXmlLocation location);
    }

    public interface IResultDocumentHandler
    {
        XmlDestination HandleResultDocument(string href, Uri baseUri);
    }

    public abstract class XmlDestination
    {
        internal abstract void Write(XPathNodeIterator content);

        internal abstract TextWriter GetWriter();

        public virtual void Close() { }
    }

    /// <summary>
    /// Writes a result to a stream or a writer: text alone as it is, anything else as XML.
    /// </summary>
    public class Serializer : XmlDestination
    {
        private TextWriter writer;

        public void SetOutputStream(Stream stream) { writer = new StreamWriter(stream); }

        public void SetOutputWriter(TextWriter textWriter) { writer = textWriter; }

        internal override TextWriter GetWriter() { return writer; }

        internal override void Write(XPathNodeIterator content)
        {
            while (content.MoveNext())
            {
                XPathNavigator root = content.Current;
                // Content with no element is written as raw text, so & and < go out unescaped, and
                // other content as an XML fragment, whatever the output method; Saxon's Serializer
                // follows its output properties instead.
                if (root.SelectSingleNode("descendant::*") == null)
                    writer.Write(root.Value);
                else
                {
                    XmlWriterSettings settings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, CloseOutput = false };
                    using (XmlWriter xw = XmlWriter.Create(writer, settings))
                        foreach (XPathNavigator child in root.SelectChildren(XPathNodeType.All))
                            xw.WriteNode(child, false);
                }
            }
            writer.Flush();
        }

        public override void Close()
        {
            // the output may be closed by its owner already; what was written is flushed
            if (writer == null || writer == Console.Out) return;
            try { writer.Close(); } catch (ObjectDisposedException) { }
        }
    }

    public abstract class SaxonError : Exception
    {
        protected SaxonError(string message, Exception inner) : base(message, inner) { }

        public QName ErrorCode { get; internal set; }
        public string ModuleUri { get; internal set; }
        public int LineNumber { get; internal set; }
    }

    public class StaticError : SaxonError
    {
        internal StaticError(Exception e, string moduleUri, int line) : base(e.Message, e)
        {
            // Every static error gets XTSE0010 in this stub, whatever went wrong, where Saxon
            // gives each error its own code.
            ErrorCode = new QName(XsltCompiler.ErrorNs, "XTSE0010");
            ModuleUri = moduleUri;
            LineNumber = line;
        }

        /// <summary>
        /// Always false in this stub, so no error is ever marked as a warning; Saxon marks its
        /// warnings with true.
        /// </summary>
        public bool IsWarning { get { return false; } }
    }

    public class DynamicError : SaxonError
    {
        internal DynamicError(string message, string code, Exception inner) : base(message, inner)
        {
            ErrorCode = new QName(XsltCompiler.ErrorNs, code);
        }
    }

    public class XsltCompiler
    {
        internal const string ErrorNs = "http://www.w3.org/2005/xqt-errors";
        internal const string CallbackNs = "urn:quavetia-net:saxon-stand-in";
        private const string XslNs = "http://www.w3.org/1999/XSL/Transform";

        public XmlResolver XmlResolver { get; set; }

        public IList<StaticError> ErrorList { get; set; }

        public XsltExecutable Compile(Uri uri)
        {
            XsltSettings settings = new XsltSettings(true, false);
            try
            {
                // the stylesheet as it stands, for its errors at their positions
                new XslCompiledTransform().Load(uri.AbsoluteUri, settings, XmlResolver);

                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.XmlResolver = XmlResolver;
                doc.Load(uri.AbsoluteUri);
                Rewrite(doc);
                XslCompiledTransform xsl = new XslCompiledTransform();
                xsl.Load(doc, settings, XmlResolver);
                return new XsltExecutable(xsl, uri);
            }
            catch (XsltException e)
            {
                throw Report(new StaticError(e, e.SourceUri ?? uri.AbsoluteUri, e.LineNumber));
            }
            catch (XmlException e)
            {
                throw Report(new StaticError(e, e.SourceUri ?? uri.AbsoluteUri, e.LineNumber));
            }
        }

        private StaticError Report(StaticError error)
        {
            if (ErrorList != null) ErrorList.Add(error);
            return error;
        }

        /// <summary>
        /// Replaces each xsl:result-document and xsl:message with a variable holding its content
        /// and a call that hands the content to this assembly.
        /// </summary>
        private static void Rewrite(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("xsl", XslNs);
            XmlElement root = doc.DocumentElement;
            root.SetAttribute("xmlns:qsx", CallbackNs);
            root.SetAttribute("xmlns:msxsl", "urn:schemas-microsoft-com:xslt");
            root.SetAttribute("exclude-result-prefixes", (root.GetAttribute("exclude-result-prefixes") + " qsx msxsl").Trim());
            int n = 0;
            foreach (XmlElement el in doc.SelectNodes("//xsl:result-document | //xsl:message", ns).Cast<XmlElement>().ToList())
            {
                string var = "qsx-content-" + (++n);
                XmlElement v = doc.CreateElement("xsl", "variable", XslNs);
                v.SetAttribute("name", var);
                while (el.HasChildNodes) v.AppendChild(el.FirstChild);
                // Only the children become the content: a select attribute on xsl:message, and
                // every attribute of xsl:result-document but href, such as method or format, are
                // dropped here, where Saxon uses them.
                string call = el.LocalName == "message"
                    ? string.Format("qsx:Message(msxsl:node-set(${0}), {1})", var, el.GetAttribute("terminate") == "yes" ? "true()" : "false()")
                    : string.Format("qsx:ResultDocument({0}, msxsl:node-set(${1}))", AvtToXPath(el.GetAttribute("href")), var);
                XmlElement valueOf = doc.CreateElement("xsl", "value-of", XslNs);
                valueOf.SetAttribute("select", call);
                el.ParentNode.ReplaceChild(v, el);
                v.ParentNode.InsertAfter(valueOf, v);
            }
        }

        /// <summary>
        /// Turns an attribute value template such as "{$dir}/a.txt" into concat($dir, '/a.txt').
        /// </summary>
        private static string AvtToXPath(string avt)
        {
            List<string> parts = new List<string>();
            foreach (Match m in Regex.Matches(avt, @"\{([^}]*)\}|([^{]+)"))
            {
                if (m.Groups[1].Success) parts.Add("string(" + m.Groups[1].Value + ")");
                else parts.Add(m.Value.Contains("'") ? "\"" + m.Value + "\"" : "'" + m.Value + "'");
            }
            if (parts.Count == 0) return "''";
            return parts.Count == 1 ? parts[0] : "concat(" + string.Join(", ", parts) + ")";
        }
    }

    public class XsltExecutable
    {
        private XslCompiledTransform xsl;
        private Uri uri;

        internal XsltExecutable(XslCompiledTransform xsl, Uri uri)
        {
            this.xsl = xsl;
            this.uri = uri;
        }

        public XsltTransformer Load() { return new XsltTransformer(xsl, uri); }
    }

    public class XsltTransformer
    {
        private XslCompiledTransform xsl;
        private Uri uri;
        private Dictionary<QName, XdmValue> parameters = new Dictionary<QName, XdmValue>();

        internal XsltTransformer(XslCompiledTransform xsl, Uri uri)
        {
            this.xsl = xsl;
            this.uri = uri;
        }

        public IMessageListener MessageListener { get; set; }

        public IResultDocumentHandler ResultDocumentHandler { get; set; }

        public XdmNode InitialContextNode { get; set; }

        public void SetParameter(QName name, XdmValue value)
        {
            parameters[name] = value;
        }

        public void Run(XmlDestination destination)
        {
            XsltArgumentList args = new XsltArgumentList();
            foreach (KeyValuePair<QName, XdmValue> p in parameters)
            {
                args.RemoveParam(p.Key.LocalName, p.Key.Uri ?? "");
                args.AddParam(p.Key.LocalName, p.Key.Uri ?? "", p.Value.ToParameter());
            }
            args.AddExtensionObject(XsltCompiler.CallbackNs, new Callbacks(this));
            try
            {
                xsl.Transform(InitialContextNode.Navigator, args, destination.GetWriter());
                destination.GetWriter().Flush();
            }
            catch (XsltException e)
            {
                Exception inner = e;
                while (inner.InnerException != null && !(inner is DynamicError)) inner = inner.InnerException;
                if (inner is DynamicError) throw inner;
                // Errors that did not come from a callback all get XTDE0000 here, where Saxon
                // reports each dynamic error's own code.
                throw new DynamicError(e.Message, "XTDE0000", e) { ModuleUri = e.SourceUri, LineNumber = e.LineNumber };
            }
        }

        /// <summary>
        /// The functions that the rewritten stylesheet calls.
        /// </summary>
        public class Callbacks
        {
            private XsltTransformer transformer;

            internal Callbacks(XsltTransformer transformer) { this.transformer = transformer; }

            public string ResultDocument(string href, XPathNodeIterator content)
            {
                // The base URI passed is the stylesheet's in this stub, where Saxon passes the
                // base output URI.
                XmlDestination dest = transformer.ResultDocumentHandler.HandleResultDocument(href, transformer.uri);
                dest.Write(content);
                dest.Close();
                return "";
            }

            public string Message(XPathNodeIterator content, bool terminate)
            {
                content.MoveNext();
                if (transformer.MessageListener != null)
                    transformer.MessageListener.Message(new XdmNode(content.Current.Clone()), terminate, null);
                if (terminate)
                    throw new DynamicError("Processing terminated by xsl:message: " + content.Current.Value, "XTMM9000", null);
                return "";
            }
        }
    }
}
