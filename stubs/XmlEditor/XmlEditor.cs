// Stand-in for Visual Studio's XML editor package (Microsoft.XmlEditor), which no registry serves.
// It has only what Quavetia's language package calls: the package, the XML language service (an
// MPF LanguageService that parses the text into a parse tree with source positions, validated
// against the language service's schemas), its authoring scope and view filter. Parsing and schema
// validation are handed on to System.Xml; there is no colouring and no XML completion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Microsoft.XmlEditor
{
    [Guid("87569308-4813-40a0-9cd0-d7a30838ca3f")]
    public class Package : Microsoft.VisualStudio.Shell.Package
    {
        /// <summary>
        /// The editor factory of Visual Studio's XML editor.
        /// </summary>
        public static readonly Guid XmlTextEditorGuid = new Guid("fa3cd31e-987b-443a-9b81-186104e8dac1");

        private static readonly Guid OutputPaneGuid = new Guid("e0f6e5c2-ad1d-4a4b-8b6a-3a4f1a1c2d3e");

        /// <summary>
        /// Creates the managed class that Visual Studio asks this package for.
        /// </summary>
        public virtual object LoadManagedClass(Guid guid, Version version, Type type)
        {
            return type == null ? null : Activator.CreateInstance(type);
        }

        /// <summary>
        /// Gets the XML pane of the output window.
        /// </summary>
        public IVsOutputWindowPane GetOutputWindow()
        {
            IVsOutputWindow window = GetService(typeof(SVsOutputWindow)) as IVsOutputWindow;
            Guid guid = OutputPaneGuid;
            IVsOutputWindowPane pane = null;
            if (window != null) window.GetPane(ref guid, out pane);
            return pane;
        }
    }

    [Guid("f6c0b79b-0a4c-4a3c-9b0e-2d6b4e1f6a11")]
    public interface IXmlLanguage
    {
    }

    public static class ServiceExtensions
    {
        /// <summary>
        /// Gets the service of type T from the language service's site.
        /// </summary>
        public static T GetVsService<T>(this LanguageService service) where T : class
        {
            return service.GetService(typeof(T)) as T;
        }
    }

    public class StandardXmlIdentifiers
    {
        public static readonly Identifier xmlnsUri = new Identifier("http://www.w3.org/2000/xmlns/");
    }

    public class Identifier
    {
        public Identifier(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// A span of the source text, with 0-based lines and columns.
    /// </summary>
    public class SourceContext
    {
        public int StartLine, StartColumn, EndLine, EndColumn;

        public TextSpan GetTextSpan()
        {
            return new TextSpan { iStartLine = StartLine, iStartIndex = StartColumn, iEndLine = EndLine, iEndIndex = EndColumn };
        }

        public bool StartsBefore(int line, int col)
        {
            return StartLine < line || StartLine == line && StartColumn <= col;
        }

        internal bool Contains(int line, int col)
        {
            return StartsBefore(line, col) && (line < EndLine || line == EndLine && col <= EndColumn);
        }
    }

    public class XmlNode
    {
        public SourceContext SourceContext;
        public XmlNode Parent;
        /// <summary>The name of an element or attribute, with its own source context.</summary>
        public XmlNode Name;
        /// <summary>The value of an attribute (within the quotes), with its own source context.</summary>
        public XmlNode Value;
        public string LocalName;
        public string NamespaceURI;
        public string Prefix;
        public string LiteralValue;
        /// <summary>The schema declaration (XmlSchemaElement or XmlSchemaAttribute) of the node.</summary>
        public object SchemaType;

        /// <summary>
        /// Gets the prefix declared for the namespace in scope of this node.
        /// </summary>
        public string LookupPrefix(string ns, bool includeDefault)
        {
            for (XmlNode n = this; n != null; n = n.Parent)
            {
                XmlElement el = n as XmlElement;
                if (el == null) continue;
                foreach (XmlAttribute a in el.Attributes)
                    if (a.NamespaceURI == StandardXmlIdentifiers.xmlnsUri.Name && a.LiteralValue == ns
                        && (a.Prefix == "xmlns" || includeDefault))
                        return a.Prefix == "xmlns" ? a.LocalName : "";
            }
            return null;
        }
    }

    public class XmlAttribute : XmlNode
    {
    }

    public class XmlText : XmlNode
    {
    }

    public class XmlStartTag : XmlNode
    {
        public XmlElement Element;
        /// <summary>The attribute within the tag that a search landed on, if any.</summary>
        public XmlNode Attribute;
    }

    public class XmlElement : XmlNode
    {
        internal List<XmlAttribute> Attributes = new List<XmlAttribute>();
        internal List<XmlNode> ChildList = new List<XmlNode>();
        internal XmlStartTag StartTag;

        public XmlNode[] Children { get { return ChildList.ToArray(); } }

        public int AttributeCount { get { return Attributes.Count; } }

        public XmlAttribute GetAttributeNode(int i) { return Attributes[i]; }
    }

    public class NodeFinder
    {
        public XmlNode XmlNode;
    }

    /// <summary>
    /// The parse tree of an XML document.
    /// </summary>
    public class XmlDocument : XmlElement
    {
        /// <summary>
        /// Finds the innermost node at a 0-based position: an attribute, the start tag (when on the
        /// tag but not in an attribute), a text, or the element.
        /// </summary>
        public NodeFinder SearchForNodeAtPosition(int line, int col)
        {
            XmlElement el = this;
            while (true)
            {
                XmlElement child = el.ChildList.OfType<XmlElement>().FirstOrDefault(c => c.SourceContext.Contains(line, col));
                if (child == null) break;
                el = child;
            }
            if (el == this) return null;
            XmlNode found = el.Attributes.FirstOrDefault(a => a.SourceContext.Contains(line, col));
            if (found == null && el.StartTag.SourceContext.Contains(line, col)) found = el.StartTag;
            if (found == null) found = el.ChildList.OfType<XmlText>().FirstOrDefault(t => t.SourceContext.Contains(line, col));
            return new NodeFinder { XmlNode = found ?? el };
        }

        /// <summary>
        /// Parses the text; well-formedness errors and schema warnings go to the error callback,
        /// and hidden regions for the elements that span lines go to the region callback.
        /// </summary>
        public static XmlDocument Parse(string text, XmlSchemaSet schemas, Action<string, SourceContext, bool> error, Action<TextSpan> region)
        {
            return new TreeBuilder(text).Build(schemas, error ?? ((m, s, e) => { }), region ?? (s => { }));
        }
    }

    internal class TreeBuilder
    {
        private string text;
        private List<int> lineStarts = new List<int> { 0 };

        public TreeBuilder(string text)
        {
            this.text = text ?? "";
            for (int i = 0; i < this.text.Length; i++)
                if (this.text[i] == '\n') lineStarts.Add(i + 1);
        }

        private int Offset(int line, int col) { return lineStarts[Math.Min(line, lineStarts.Count - 1)] + col; }

        private SourceContext Context(int start, int end)
        {
            SourceContext ctx = new SourceContext();
            Position(start, out ctx.StartLine, out ctx.StartColumn);
            Position(end, out ctx.EndLine, out ctx.EndColumn);
            return ctx;
        }

        private void Position(int offset, out int line, out int col)
        {
            offset = Math.Max(0, Math.Min(offset, text.Length));
            line = lineStarts.BinarySearch(offset);
            if (line < 0) line = ~line - 1;
            col = offset - lineStarts[line];
        }

        private XmlNode Part(XmlNode parent, int start, int end)
        {
            return new XmlNode { Parent = parent, SourceContext = Context(start, end) };
        }

        /// <summary>
        /// The offset just past the '>' that closes the tag starting at the given offset.
        /// </summary>
        private int TagEnd(int offset)
        {
            char quote = '\0';
            for (int i = offset; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == '>') return i + 1;
            }
            return text.Length;
        }

        public XmlDocument Build(XmlSchemaSet schemas, Action<string, SourceContext, bool> error, Action<TextSpan> region)
        {
            XmlDocument doc = new XmlDocument { SourceContext = Context(0, text.Length) };
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            if (schemas != null && schemas.Count > 0)
            {
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas = schemas;
            }
            settings.ValidationEventHandler += (s, e) =>
            {
                int o = Offset(e.Exception.LineNumber - 1, e.Exception.LinePosition - 1);
                error(e.Message, Context(o, o), false);
            };
            Stack<XmlElement> open = new Stack<XmlElement>();
            Dictionary<XmlElement, int> starts = new Dictionary<XmlElement, int>();
            XmlElement parent = doc;
            using (XmlReader r = XmlReader.Create(new StringReader(text), settings))
            {
                IXmlLineInfo li = (IXmlLineInfo)r;
                try
                {
                    while (r.Read())
                    {
                        int pos = Offset(li.LineNumber - 1, li.LinePosition - 1);
                        if (r.NodeType == XmlNodeType.Element)
                        {
                            XmlElement el = new XmlElement { Parent = parent, LocalName = r.LocalName, NamespaceURI = r.NamespaceURI, Prefix = r.Prefix };
                            el.SchemaType = Declaration(schemas, r.SchemaInfo == null ? null : r.SchemaInfo.SchemaElement);
                            el.Name = Part(el, pos, pos + r.Name.Length);
                            int tagEnd = TagEnd(pos);
                            el.StartTag = new XmlStartTag { Parent = el, Element = el, SourceContext = Context(pos - 1, tagEnd) };
                            bool empty = r.IsEmptyElement;
                            for (bool more = r.MoveToFirstAttribute(); more; more = r.MoveToNextAttribute())
                            {
                                int at = Offset(li.LineNumber - 1, li.LinePosition - 1);
                                int q = text.IndexOfAny(new[] { '"', '\'' }, at + r.Name.Length);
                                int qe = text.IndexOf(text[q], q + 1);
                                XmlAttribute a = new XmlAttribute { Parent = el, LocalName = r.LocalName, NamespaceURI = r.NamespaceURI, Prefix = r.Prefix, LiteralValue = r.Value };
                                a.SchemaType = Declaration(schemas, r.SchemaInfo == null ? null : r.SchemaInfo.SchemaAttribute);
                                a.Name = Part(a, at, at + r.Name.Length);
                                a.Value = Part(a, q + 1, qe);
                                a.SourceContext = Context(at, qe + 1);
                                el.Attributes.Add(a);
                            }
                            r.MoveToElement();
                            parent.ChildList.Add(el);
                            starts[el] = pos - 1;
                            if (empty)
                                el.SourceContext = Context(pos - 1, tagEnd);
                            else
                            {
                                open.Push(el);
                                parent = el;
                            }
                        }
                        else if (r.NodeType == XmlNodeType.EndElement)
                        {
                            Close(open.Pop(), starts, TagEnd(pos), region);
                            parent = open.Count > 0 ? open.Peek() : doc;
                        }
                        else if (r.NodeType == XmlNodeType.Text || r.NodeType == XmlNodeType.CDATA)
                        {
                            int end = text.IndexOf('<', pos);
                            parent.ChildList.Add(new XmlText { Parent = parent, LiteralValue = r.Value, SourceContext = Context(pos, end < 0 ? text.Length : end) });
                        }
                    }
                }
                catch (XmlException e)
                {
                    int o = Offset(e.LineNumber - 1, e.LinePosition - 1);
                    error(e.Message, Context(o, o + 1), true);
                    while (open.Count > 0) Close(open.Pop(), starts, text.Length, region);
                }
            }
            return doc;
        }

        /// <summary>
        /// The declaration itself where a schema refers to a global declaration.
        /// </summary>
        private static object Declaration(XmlSchemaSet schemas, XmlSchemaObject decl)
        {
            XmlSchemaElement el = decl as XmlSchemaElement;
            if (el != null && !el.RefName.IsEmpty) return schemas.GlobalElements[el.RefName] ?? el;
            XmlSchemaAttribute at = decl as XmlSchemaAttribute;
            if (at != null && !at.RefName.IsEmpty) return schemas.GlobalAttributes[at.RefName] ?? at;
            return decl;
        }

        private void Close(XmlElement el, Dictionary<XmlElement, int> starts, int end, Action<TextSpan> region)
        {
            el.SourceContext = Context(starts[el], end);
            if (el.SourceContext.EndLine > el.SourceContext.StartLine)
                region(el.SourceContext.GetTextSpan());
        }
    }

    /// <summary>
    /// The XML language service: parses the source into a parse tree and hands it to
    /// GetAuthoringScope.
    /// </summary>
    public class XmlLanguageService : LanguageService, IXmlLanguage
    {
        private LanguagePreferences preferences;

        public override string Name { get { return "XML"; } }

        public override LanguagePreferences GetLanguagePreferences()
        {
            if (preferences == null)
            {
                preferences = new LanguagePreferences(Site, GetType().GUID, Name);
                preferences.Init();
            }
            return preferences;
        }

        public override IScanner GetScanner(IVsTextLines buffer)
        {
            return new Scanner();
        }

        public override string GetFormatFilterList()
        {
            return "XML files (*.xml)|*.xml";
        }

        /// <summary>
        /// The schemas the documents are validated against: the language service's own schema set
        /// (a public GetSchemaSet method of the derived service), if it has one.
        /// </summary>
        private XmlSchemaSet GetSchemas()
        {
            return GetType().GetMethod("GetSchemaSet", Type.EmptyTypes)?.Invoke(this, null) as XmlSchemaSet;
        }

        public override Microsoft.VisualStudio.Package.AuthoringScope ParseSource(ParseRequest req)
        {
            AuthoringSink sink = req.Sink;
            XmlDocument doc = XmlDocument.Parse(req.Text, GetSchemas(),
                (msg, ctx, isError) => sink.AddError(req.FileName, msg, ctx.GetTextSpan(), isError ? Severity.Error : Severity.Warning),
                span => sink.AddHiddenRegion(span));
            // a check parse gives the outlining regions of the whole document
            if (req.Reason == ParseReason.Check) sink.ProcessHiddenRegions = true;
            return GetAuthoringScope(doc);
        }

        public virtual Microsoft.VisualStudio.Package.AuthoringScope GetAuthoringScope(XmlDocument doc)
        {
            return new AuthoringScope(doc);
        }

        /// <summary>
        /// Parses the current text of the source.
        /// </summary>
        public XmlDocument GetParseTree(Source src, IVsTextView view, int line, int col, ParseReason reason)
        {
            return XmlDocument.Parse(src.GetText(), GetSchemas(), null, null);
        }

        /// <summary>
        /// A document is parsed in the first idle time after it is opened; later parses follow
        /// its changes.
        /// </summary>
        public override void OnIdle(bool periodic)
        {
            base.OnIdle(periodic);
            XmlSource src = LastActiveTextView == null ? null : GetSource(LastActiveTextView) as XmlSource;
            if (periodic && src != null && !src.FirstParseBegun && !IsParsing)
            {
                src.FirstParseBegun = true;
                src.BeginParse();
            }
        }

        /// <summary>
        /// XML has no method tips, so its sources have method data without a method tip window
        /// (a COM class, which can't be made here), never displayed.
        /// </summary>
        public override Source CreateSource(IVsTextLines buffer)
        {
            return new XmlSource(this, buffer, GetColorizer(buffer));
        }

        private class XmlSource : Source
        {
            public XmlSource(LanguageService service, IVsTextLines buffer, Colorizer colorizer) : base(service, buffer, colorizer) { }

            public override MethodData CreateMethodData()
            {
                return (MethodData)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MethodData));
            }

            public bool FirstParseBegun;
        }

        private class Scanner : IScanner
        {
            public void SetSource(string source, int offset) { }

            public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state) { return false; }
        }
    }

    /// <summary>
    /// The XML authoring scope, which has no XML completion, tips or navigation of its own.
    /// </summary>
    public class AuthoringScope : Microsoft.VisualStudio.Package.AuthoringScope
    {
        public AuthoringScope(XmlDocument doc) { Document = doc; }

        public XmlDocument Document { get; private set; }

        public override string GetDataTipText(int line, int col, out TextSpan span)
        {
            span = new TextSpan();
            return null;
        }

        public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason)
        {
            return null;
        }

        public override Methods GetMethods(int line, int col, string name)
        {
            return null;
        }

        public override string Goto(Microsoft.VisualStudio.VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
        {
            span = new TextSpan();
            return null;
        }
    }

    public class XmlViewFilter : ViewFilter
    {
        public XmlViewFilter(CodeWindowManager mgr, IVsTextView view) : base(mgr, view)
        {
        }
    }
}
