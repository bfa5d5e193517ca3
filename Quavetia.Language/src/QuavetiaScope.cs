/*
 * Wraps another AuthoringScope and answers data tips, completion lists and go-to-definition for
 * XML attribute values by running an XSLT transform over the project model. Whenever no attribute
 * is under the caret, or the transform yields only whitespace, each request falls back to the
 * wrapped scope. RunIntellisense is the shared path. It finds the attribute at the position and
 * builds XSLT parameters from it: the command, the schema type, the context node, the XPath and
 * the literal value. It can also attach a callback object for the stylesheet to fill, and it
 * returns the trimmed output text. Callers treat non-empty output as success. Method tips have no
 * XSLT path and always come from the wrapped scope.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.XmlEditor;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Quavetia.Shared;
using AuthoringScope = Microsoft.VisualStudio.Package.AuthoringScope;

namespace Quavetia.Language
{
    /// <summary>
    /// This class wraps the basic generated XML scope implementation,
    /// verifies whether it's a Quavetia XML file, and, if it is, provides
    /// Quavetia specific scope implementation on top of the basic XML one.
    /// </summary>
    public class QuavetiaScope : AuthoringScope
    {
        // result code to indicate that the input was valid
        public const string ResultOk = "ok";

        // parameter names for xslt
        private const string ParamCommand = "command";
        private const string ParamAttrType = "attrType";
        private const string ParamAttrTypeNamespace = "attrTypeNs";
        private const string ParamContext = "context";
        private const string ParamXpath = "xpath";
        private const string ParamValue = "value";
        /// <summary>
        /// These are the values of the command parameter, one for each entry point: the declaration
        /// list, go-to-definition and the data tip description.
        /// </summary>
        private const string CmdGetDeclarations = "get-decl";
        private const string CmdGotoDefinition = "goto-defn";
        private const string CmdGetDescription = "get-desc";

        /// <summary>
        /// This is the scope used whenever the XSLT gives no result. When it is null, data tips,
        /// declarations, method tips and Goto all return null without running the XSLT.
        /// </summary>
        private AuthoringScope baseScope;
        /// <summary>
        /// Supplies the project model document that the XSLT runs over and against which the
        /// attribute's XPath is resolved to a context node.
        /// </summary>
        private ProjectModelManager modelMgr;
        /// <summary>
        /// This is the parsed editor document, searched by line and column to find the attribute
        /// under the caret.
        /// </summary>
        private Microsoft.XmlEditor.XmlDocument doc;

        private QuavetiaLanguageService langSvc;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="scope">base scope that this scope will filter and build upon</param>
        public QuavetiaScope(AuthoringScope scope, ProjectModelManager mgr, Microsoft.XmlEditor.XmlDocument currDoc, QuavetiaLanguageService langSvc)
        {
            this.baseScope = scope;
            this.modelMgr = mgr;
            this.doc = currDoc;
            this.langSvc = langSvc;
        }

        /// <summary>
        /// A Quavetia description replaces the base tip only when the XSLT returns text and the
        /// node at the position is an attribute whose value range passes the StartsBefore check.
        /// The tip span then covers the attribute value. In every other case, both the tip and the
        /// span come from the wrapped scope.
        /// </summary>
        public override string GetDataTipText(int line, int col, out TextSpan span)
        {
            // make sure we have a parse tree to work with
            if (baseScope == null)
            {
                // The out span must be assigned on every path, so an empty span goes with the null
                // tip.
                span = new TextSpan();
                return null;
            }

            string descr = RunIntellisense(CmdGetDescription, line, col, null);
            if (!string.IsNullOrEmpty(descr))
            {
                // The attribute is looked up again here because RunIntellisense returns only text,
                // and the value's source range is needed for the span.
                NodeFinder finder = doc.SearchForNodeAtPosition(line, col);
                Microsoft.XmlEditor.XmlAttribute attr = finder == null ? null : finder.XmlNode as Microsoft.XmlEditor.XmlAttribute;
                if (attr != null)
                {
                    Microsoft.XmlEditor.SourceContext range = attr.Value.SourceContext;
                    if (range.StartsBefore(line, col))
                    {
                        span = attr.Value.SourceContext.GetTextSpan();
                        return descr;
                    }
                }
            }

            return baseScope.GetDataTipText(line, col, out span);
        }

        /// <summary>
        /// For member-select and complete-word requests, a QuavetiaDeclarations callback is handed
        /// to the XSLT to collect entries. It is returned only if the transform also writes
        /// non-empty output. Other parse reasons, or empty output, use the wrapped scope's
        /// declarations.
        /// </summary>
        public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason r)
        {
            if (baseScope == null)
                return null;

            // we only support language service name expansion
            if (r == ParseReason.MemberSelectAndHighlightBraces || r == ParseReason.MemberSelect || r == ParseReason.CompleteWord)
            {
                QuavetiaDeclarations decls = new QuavetiaDeclarations(langSvc);
                if (!string.IsNullOrEmpty(RunIntellisense(CmdGetDeclarations, line, col, decls)))
                    return decls;
            }

            return baseScope.GetDeclarations(view, line, col, info, r);
        }

        public override Methods GetMethods(int line, int col, string name)
        {
            if (baseScope != null)
                return baseScope.GetMethods(line, col, name);
            
            return null;
        }

        /// <summary>
        /// Only GotoDefn is handled here. The XSLT fills the QuavetiaDefinitions callback with a
        /// target location and span, this method navigates there itself, and it returns null with
        /// the span set. Other commands, or empty output, are passed to the wrapped scope.
        /// </summary>
        public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
        {
            if (baseScope == null)
            {
                span = new TextSpan();
                return null;
            }

            if (cmd == VSConstants.VSStd97CmdID.GotoDefn)
            {
                QuavetiaDefinitions defn = new QuavetiaDefinitions(langSvc);
                string result = RunIntellisense(CmdGotoDefinition, line, col, defn);
                if (!string.IsNullOrEmpty(result))
                {
                    span = defn.GetSpan();
                    XmlEditorHelper.NavigateTo(langSvc.Site, defn.GetLocation(), span);
                    return null;
                }
            }
            
            return baseScope.Goto(cmd, textView, line, col, out span);
        }

        /// <summary>
        /// Returns the trimmed XSLT output. It returns an empty string when the node at the
        /// position is not an attribute, or when any step throws. Exceptions go to the language
        /// service output instead of propagating, so callers simply fall back to the wrapped scope.
        /// </summary>
        private string RunIntellisense(string cmd, int line, int col, object callback)
        {
            NodeFinder nodeFinder = doc.SearchForNodeAtPosition(line, col);
            Microsoft.XmlEditor.XmlAttribute attr = nodeFinder == null ? null :  nodeFinder.XmlNode as Microsoft.XmlEditor.XmlAttribute;

            // return empty string if we don't like the file or couldn't evaluate a supported node
            if (attr == null)
                return "";

            try
            {
                // When the attribute has a schema type, it is split into a name parameter and a
                // namespace parameter.
                XmlQualifiedName attrType = XmlEditorHelper.GetSchemaType(attr);

                // The same namespace manager is shared by GetXPath and LocateContext, so the
                // prefixes in the generated XPath resolve the same way in both calls.
                XmlNamespaceManager ctxMgr = new XmlNamespaceManager(new NameTable());
                string xpath = XmlEditorHelper.GetXPath(attr, ctxMgr);
                // LocateContext resolves the XPath against a navigator over the project model and
                // overwrites xpath through its out parameter. ctx may come back null, in which
                // case the context parameter is left out.
                XPathNavigator ctx = XmlEditorHelper.LocateContext(modelMgr.GetModel().CreateNavigator(), xpath, ctxMgr, out xpath);

                // Optional parameters are added only when their value exists, but the command
                // parameter is always added.
                XsltArgumentList parms = new XsltArgumentList();
                parms.XsltMessageEncountered += new XsltMessageEncounteredEventHandler(langSvc.OnXslMessage);

                if (attrType != null)
                {
                    parms.AddParam(ParamAttrType, "", attrType.Name);
                    parms.AddParam(ParamAttrTypeNamespace, "", attrType.Namespace);
                }
                if (ctx != null)
                    parms.AddParam(ParamContext, "", ctx);
                if (xpath != null)
                    parms.AddParam(ParamXpath, "", xpath);
                if (attr.LiteralValue != null)
                    parms.AddParam(ParamValue, "", attr.LiteralValue);

                parms.AddParam(ParamCommand, "", cmd);

                // The callback is exposed to the stylesheet as an extension object under
                // Const.UrnQuavetiaNetDeclarations, so the stylesheet can push entries into it.
                if (callback != null)
                    parms.AddExtensionObject(Const.UrnQuavetiaNetDeclarations, callback);

                // call XSLT to get the results
                StringWriter output = new StringWriter();
                // The transform input is GetModel(false), while the context navigator was built
                // from GetModel(). The output is trimmed, so output made only of whitespace counts
                // as empty and triggers the fallback.
                langSvc.GetIntellisenseXsl().Transform(modelMgr.GetModel(false), parms, output);
                return output.ToString().Trim();
            }
            catch (System.Exception ex)
            {
                langSvc.OutputString(ex.ToString());
                return "";
            }
        }
    }
}
