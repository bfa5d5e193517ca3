using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.XmlEditor;
using Quavetia.Shared;
using XmlNode = Microsoft.XmlEditor.XmlNode;
using XmlAttribute = Microsoft.XmlEditor.XmlAttribute;
using XmlElement = Microsoft.XmlEditor.XmlElement;
using XmlText = Microsoft.XmlEditor.XmlText;
using XmlDocument = Microsoft.XmlEditor.XmlDocument;

namespace Quavetia.Language
{
    /// <summary>
    /// Utility methods used in the XOM editor
    /// </summary>
    public class XmlEditorHelper
    {
        // namespace URI of the Quavetia annotations
        const string UrnQuavetiaLanguage = "urn:quavetia-net:language";

        /// <summary>
        /// returns a qualified name of an XML node
        /// </summary>
        /// <param name="node">a node</param>
        /// <param name="nsMgr">an xml namespace manager</param>
        public static string GetQualifiedName(XmlNode node, XmlNamespaceManager nsMgr)
        {
            // Nodes without a local name, such as the document, contribute nothing to a path.
            if (String.IsNullOrEmpty(node.LocalName)) return "";

            string prefix = "";
            if (!String.IsNullOrEmpty(node.NamespaceURI))
            {
                // Reuses an existing prefix so repeated calls for one namespace yield the same
                // name.
                prefix = nsMgr.LookupPrefix(node.NamespaceURI);
                if (String.IsNullOrEmpty(prefix)) // define a new prefix
                {
                    // Prefers the prefix declared in the document itself, falling back to "df".
                    prefix = node.LookupPrefix(node.NamespaceURI, false);
                    if (string.IsNullOrEmpty(prefix)) prefix = "df"; // default prefix
                    string pref = prefix; int i = 0;
                    // Appends a counter until the prefix is free, e.g. "df" taken gives "df1",
                    // then "df2"; this keeps two namespaces from sharing a prefix.
                    while (!String.IsNullOrEmpty(nsMgr.LookupNamespace(pref)))
                        pref = prefix + (++i);
                    prefix = pref;
                    // Registers the new prefix on the manager, so the manager changes and the
                    // caller must evaluate the path with the same manager.
                    nsMgr.AddNamespace(prefix, node.NamespaceURI);
                }
            }
            return (String.IsNullOrEmpty(prefix) ? "" : prefix + ":") + node.LocalName;
        }

        /// <summary>
        /// gets the XPath of an XML node
        /// </summary>
        /// <param name="node">a node</param>
        /// <param name="nsMgr">an xml namespace manager</param>
        public static string GetXPath(XmlNode node, XmlNamespaceManager nsMgr)
        {
            if (node == null) return "";

            // if it's a tag, then replace it with a node contained in the tag
            XmlStartTag tag = node as XmlStartTag;
            // A start tag stands for the attribute under the cursor if there is one, otherwise for
            // its element.
            if (tag != null) node = tag.Attribute ?? tag.Element;

            string xpath = "";
            if (node is XmlAttribute)
                xpath = "@" + GetQualifiedName(node, nsMgr);
            else if (node is XmlText)
                xpath = "text()";
            else if (node is XmlElement)
            {
                XmlElement el = node as XmlElement;
                xpath = GetQualifiedName(node, nsMgr);
                // add element name with attributes
                if (el.AttributeCount > 0)
                {
                    bool first = true;
                    for(int i=0; i<el.AttributeCount; i++)
                    {
                        XmlAttribute attr = el.GetAttributeNode(i);
                        // xmlns declarations are not attributes in XPath, so a predicate on them
                        // would never match.
                        if (attr.NamespaceURI == StandardXmlIdentifiers.xmlnsUri.Name)
                            // skip namespace declarations
                            continue;
                        xpath += first ? "[" : " and ";
                        // Each element step carries every attribute as a predicate, e.g.
                        // item[@name='a' and @id='2'], so the path can pick one element among
                        // same-named siblings; values are quoted as they stand, with double quotes
                        // when they hold an apostrophe.
                        xpath += String.Format("@{0}={2}{1}{2}", GetQualifiedName(attr, nsMgr), attr.LiteralValue,
                                               attr.LiteralValue.Contains("'") ? "\"" : "'");
                        first = false;
                    }
                    if (!first) xpath += "]";
                }
            }
            else if (node is XmlDocument)
                return "/";
            else return "";

            // Recurses up to the document, which returns "/", so a root element gives "//root";
            // any other parent type returns "" and cuts the path short.
            return GetXPath(node.Parent, nsMgr) + "/" + xpath;
        }

        /// <summary>
        /// gets the DataSchemaType of an attribute value
        /// </summary>
        /// <param name="attr">an attribute</param>
        public static XmlQualifiedName GetSchemaType(XmlAttribute attr)
        {
            XmlSchemaAttribute xsa =  attr.SchemaType as XmlSchemaAttribute;
            XmlSchemaSimpleType xst = xsa == null ? null : xsa.AttributeSchemaType;
            // Returns null whenever the attribute has no schema attribute or no simple type.
            return xst == null ? null : xst.QualifiedName;
        }

        /// <summary>
        /// Locates a context by XPath within the XML document.
        /// </summary>
        /// <param name="nav">The XML navigator</param>
        /// <param name="xpath">An XPath to the node to locate</param>
        /// <param name="unresolved">Unresolved part of the XPath</param>
        public static XPathNavigator LocateContext(XPathNavigator nav, string xpath, IXmlNamespaceResolver nsMgr, out string unresolved)
        {
            // try to resolve the editable XPath at various levels
            string xp = xpath;
            // An empty path resolves nothing and is returned whole as unresolved.
            if (string.IsNullOrEmpty(xpath))
            {
                unresolved = xpath;
                return null;
            }
            while (true)
            {
                XPathNodeIterator iter = null;
                try
                {
                    // A path that does not compile throws; it is treated like a path with no
                    // unique match.
                    iter = nav.Select(xp, nsMgr);
                }
                catch { }
                // Only a single match is accepted; zero or several matches cause a retry one step
                // shorter.
                if (iter != null && iter.Count == 1)
                {
                    iter.MoveNext();
                    // The part after the matched prefix is returned without its leading slash,
                    // e.g. "/a/b/c" matching "/a/b" leaves "c".
                    unresolved = xpath.Substring(xp.Length);
                    if (unresolved.StartsWith("/"))
                        unresolved = unresolved.Substring(1);
                    return iter.Current;
                }
                else
                {
                    // Drops the last step; once no slash remains the whole path is unresolved.
                    int i = xp.LastIndexOf("/");
                    if (i < 0)
                    {
                        unresolved = xpath;
                        return null;
                    }
                    xp = xp.Substring(0, i);
                }
            }
        }

        /// <summary>
        /// Determines if a node or type has an annotation with a given attribute named <paramref name="annAttr"/>
        /// set to 'true', for an annotation element named <paramref name="annName"/>
        /// </summary>
        /// <param name="node">A node of an XML document</param>
        /// <param name="annName">The name of the annotation element, e.g. "ui" or "data"</param>
        /// <param name="annAttr">The name of the annotation attribute, e.g. "tag", "hidden", or "readOnly"</param>
        /// <returns>True if the node or its type has the annotation flag, false otherwise</returns>
        public static bool HasAnnotationFlag(XmlNode node, string annName, string annAttr) {
            // Annotations on the node's own schema declaration are checked before those on its
            // type.
            foreach (System.Xml.XmlNode ann in XmlEditorHelper.GetNodeAnnotations(node)) {
                if (HasAnnotationFlag(ann, annName, annAttr)) return true;
            }
            // otherwise, check the type
            foreach (System.Xml.XmlNode ann in XmlEditorHelper.GetTypeAnnotations(node as XmlAttribute)) {
                if (HasAnnotationFlag(ann, annName, annAttr)) return true;
            }
            return false;
        }

        private static bool HasAnnotationFlag(System.Xml.XmlNode ann, string annName, string annAttr) {
            if (ann.LocalName == annName) {
                System.Xml.XmlAttribute attr = ann.Attributes[annAttr];
                // Comparison ignores case, so "True" and "TRUE" also count; any other value or a
                // missing attribute counts as false.
                return attr != null && attr.Value.ToLower() == "true";
            }
            return false;
        }

        /// <summary>
        /// Gets all Quavetia annotation nodes of a given attribute and its type.
        /// </summary>
        /// <param name="attr">An XML attribute</param>
        /// <returns>An array of Quavetia annotation nodes</returns>
        public static System.Xml.XmlNode[] GetTypeAnnotations(XmlAttribute attr) {
            // A null or non-attribute node yields an empty array, never null.
            XmlSchemaAttribute xsa = attr == null ? null : attr.SchemaType as XmlSchemaAttribute;
            if (xsa != null) {
                System.Xml.XmlNode[] annots = GetQuavetiaAnnotations(xsa.AttributeSchemaType);
                if (annots.Length > 0) return annots;
            }
            return new System.Xml.XmlNode[0];
        }

        /// <summary>
        /// Gets all Quavetia annotation nodes of a given node.
        /// </summary>
        /// <param name="n">An XML node of an XML document</param>
        /// <returns>An array of Quavetia annotation nodes</returns>
        public static System.Xml.XmlNode[] GetNodeAnnotations(XmlNode n) {
            XmlSchemaAnnotated annotated = n == null ? null : n.SchemaType as XmlSchemaAnnotated;
            return GetQuavetiaAnnotations(annotated);
        }

        /// <summary>
        /// Gets all Quavetia annotation nodes of a XML schema annotated type.
        /// </summary>
        /// <param name="annType">An XML schema annotated object</param>
        /// <returns>An array of Quavetia annotation nodes</returns>
        public static System.Xml.XmlNode[] GetQuavetiaAnnotations(XmlSchemaAnnotated annType) {
            List<System.Xml.XmlNode> ann = new List<System.Xml.XmlNode>();
            if (annType != null && annType.Annotation != null && annType.Annotation.Items != null) {
                foreach (XmlSchemaObject o in annType.Annotation.Items) {
                    XmlSchemaAppInfo info = o as XmlSchemaAppInfo;
                    if (info != null && info.Markup != null) {
                        for (int i = 0; i < info.Markup.Length; i++) {
                            // Only appinfo markup in the Quavetia annotation namespace is kept;
                            // other appinfo is ignored.
                            if (info.Markup[i].NamespaceURI == UrnQuavetiaLanguage) ann.Add(info.Markup[i]);
                        }
                    }
                }
            }
            // Never null; empty when there is no schema object, annotation or matching markup.
            return ann.ToArray();
        }

        /// <summary>
        /// Finds the span of a currently edited XML attribute value and its content for a given cursor position.
        /// </summary>
        /// <param name="textView">A text editor window</param>
        /// <param name="line">A line number in the text editor</param>
        /// <param name="col">A column number in the text editor</param>
        /// <param name="span">Returned span of the attribute value and its content</param>
        /// <returns>HResult value indicating success or failure</returns>
        public static int FindAttributeValueSpan(IVsTextView textView, int line, int col, out TextSpan span)
        {
            span = new TextSpan();
            IVsTextLines buffer;
            int hr = textView.GetBuffer(out buffer); 
            if (ErrorHandler.Failed(hr)) return hr;

            // The whole buffer is read as one string so character offsets can be mapped back to
            // line and column.
            hr = buffer.GetLastLineIndex(out span.iEndLine, out span.iEndIndex);
            string bufferContents;
            hr = buffer.GetLineText(0, 0, span.iEndLine, span.iEndIndex, out bufferContents);
            if (ErrorHandler.Failed(hr)) return hr;
            int idx;
            hr = buffer.GetPositionOfLineIndex(line, col, out idx);
            if (ErrorHandler.Failed(hr)) return hr;

            // find start idx of the attr value
            idx = bufferContents.IndexOf("\"", idx) + 1;
            // IndexOf returning -1 becomes 0 here, so 0 means no quote was found.
            if (idx <= 0) return VSConstants.E_FAIL;
            hr = buffer.GetLineIndexOfPosition(idx, out span.iStartLine, out span.iStartIndex);
            if (ErrorHandler.Failed(hr)) return hr; 

            // find end of the attr value
            idx = bufferContents.IndexOf("\"", idx);
            if (idx < 0) return VSConstants.E_FAIL;
            hr = buffer.GetLineIndexOfPosition(idx, out span.iEndLine, out span.iEndIndex);
            return hr;
        }

        /// <summary>
        /// Navigates to a given line and column position in a document at a given file system path.
        /// </summary>
        /// <param name="site">Service provider</param>
        /// <param name="path">File system path to a document to open</param>
        /// <param name="line">A line number to navigate to</param>
        /// <param name="col">A column number to navigate to</param>
        public static void NavigateTo(IServiceProvider site, string path, int line, int col) {
            // An empty span at one point places the caret without selecting text.
            TextSpan span = new TextSpan();
            span.iStartLine = span.iEndLine = line;
            span.iStartIndex = span.iEndIndex = col;
            NavigateTo(site, path, span);
        }

        /// <summary>
        /// Navigates to the specified span that covers a region in a document at a given file system path.
        /// </summary>
        /// <param name="site">Service provider</param>
        /// <param name="path">File system path to a document to open</param>
        /// <param name="span">Region to select</param>
        public static void NavigateTo(IServiceProvider site, string path, TextSpan span)
        {
            IVsUIHierarchy hierarchy; uint itemId; IVsWindowFrame wndFrame;

            // Always opens with the Quavetia editor factory, so the target gets this package's view.
            VsShellUtilities.OpenDocumentWithSpecificEditor(site, path,
                Const.GuidQuavetiaEditorFactory, VSConstants.LOGVIEWID_Primary,
                out hierarchy, out itemId, out wndFrame);
            IVsTextView view = VsShellUtilities.GetTextView(wndFrame);
            view.EnsureSpanVisible(span);
            view.SetSelection(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex);
        }

        /// <summary>
        /// Checks if a document at a given path is already open, and bring it to front
        /// </summary>
        /// <param name="site">Service provider</param>
        /// <param name="path">File system path to a document to open</param>
        /// <returns> true if the document is open</returns>
        public static bool IsOpen(IServiceProvider site, string path) {
            IVsUIHierarchy hierarchy; uint itemId; IVsWindowFrame wndFrame;

            bool open = VsShellUtilities.IsDocumentOpen(site, path,
                Guid.Empty, out hierarchy, out itemId, out wndFrame);
            // Any editor counts as open because the editor type is empty; the found frame is
            // brought to front.
            if (open && wndFrame != null) wndFrame.Show();
            return open;
        }
    }
}
