/*
 * Command filter for the Quavetia editor view. Find References and Rename are enabled only when
 * the node at the caret carries a definition annotation allowing them. FindReferences maps the
 * caret node to the project model by XPath and starts an object search with the case-sensitive
 * flag, which ProjectModelManager.GetList2 reads as a reference search; Rename does the same
 * lookup and lets ProjectModelManager rewrite all uses. Typing a dot requests member completion,
 * and disableSmartIndent suppresses smart indent until the next command finishes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.XmlEditor;
using XmlNode = Microsoft.XmlEditor.XmlNode;
using XmlDocument = Microsoft.XmlEditor.XmlDocument;

namespace Quavetia.Language
{
    /// <summary>
    /// This class modifies the behavior of the editor window, such as finding references,
    /// renaming, auto-completion on typing a dot and suppressing smart indent when requested.
    /// </summary>
    public class QuavetiaViewFilter : XmlViewFilter
    {
        public QuavetiaViewFilter(CodeWindowManager mgr, IVsTextView view)
            : base(mgr, view)
        {
            languageService = mgr.LanguageService as QuavetiaLanguageService;
        }

        public static Guid guidBreakpoint = new Guid("c9DD4a59-47fb-11d2-83e7-00c04f9902c1");
        public static uint cmdTraceBreakpoint = 65;

        QuavetiaLanguageService languageService;

        const string ElemDefinition = "definition";
        const string AttrSupportsReferences = "supports-references";
        const string AttrSupportsRename = "supports-rename";

        /// <summary>
        /// Cleared at the end of every HandlePostExec, so it affects at most the command in
        /// progress.
        /// </summary>
        internal bool disableSmartIndent = false;

        public override bool HandleSmartIndent()
        {
            if (disableSmartIndent) return false;
            return base.HandleSmartIndent();
        }

        protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint cmd)
        {
            if (guidCmdGroup == VsMenus.guidStandardCommandSet97)
            {
                // Status checks use the last completed parse instead of reparsing, so before the
                // first parse completes the command is not enabled here.
                if (cmd == (uint)VSConstants.VSStd97CmdID.FindReferences && IsReferencesSupported(GetCurrentNode(false)))
                    return (int)OLECMDF.OLECMDF_SUPPORTED | (int)OLECMDF.OLECMDF_ENABLED;
                if (cmd == (uint)VSConstants.VSStd97CmdID.ObjectBrowser)
                    return (int)OLECMDF.OLECMDF_INVISIBLE | (int)OLECMDF.OLECMDF_SUPPORTED;
            }
            if (guidCmdGroup == VsMenus.guidStandardCommandSet2K && cmd == (uint)VSConstants.VSStd2KCmdID.RENAME)
            {
                // Rename stays supported but is enabled only for nodes that allow it.
                int ret = (int)OLECMDF.OLECMDF_SUPPORTED;
                if (IsRenameSupported(GetCurrentNode(false)))
                    ret |= (int)OLECMDF.OLECMDF_ENABLED;
                return ret;
            }
            return base.QueryCommandStatus(ref guidCmdGroup, cmd);
        }

        public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (guidCmdGroup == VsMenus.guidStandardCommandSet97 && nCmdId == (uint)VSConstants.VSStd97CmdID.FindReferences)
            {
                FindReferences();
                return true;
            }
            if (guidCmdGroup == VsMenus.guidStandardCommandSet2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.RENAME)
            {
                Rename();
                return true;
            }
            return base.HandlePreExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
        }

        public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, bool bufferWasChanged)
        {
            if (guidCmdGroup == VsMenus.guidStandardCommandSet2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                // For TYPECHAR the typed character arrives as a 16-bit value inside the variant.
                char c = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
                if (c == '.')
                {
                    Source.Completion(TextView, new TokenInfo(), ParseReason.MemberSelect);
                }
            }

            base.HandlePostExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut, bufferWasChanged);

            // Reset after the base handler, so the flag still applies to the command being
            // handled.
            disableSmartIndent = false;
        }

        private bool IsReferencesSupported(XmlNode node)
        {
            return XmlEditorHelper.HasAnnotationFlag(node, ElemDefinition, AttrSupportsReferences);
        }

        private bool IsRenameSupported(XmlNode node)
        {
            return XmlEditorHelper.HasAnnotationFlag(node, ElemDefinition, AttrSupportsRename);
        }

        private XmlNode GetCurrentNode(bool parse)
        {
            // parse=false uses the language service's current document and gives null before the
            // first parse completes; parse=true asks for a fresh parse tree at the caret.
            if (!parse && !Source.CompletedFirstParse) return null;
            int line, col;
            if (ErrorHandler.Failed(TextView.GetCaretPos(out line, out col))) return null;
            XmlDocument doc = parse ? 
                languageService.GetParseTree(Source, TextView, line, col, ParseReason.QuickInfo) : 
                languageService.CurrentXmlDocument;
            NodeFinder finder = doc == null ? null : doc.SearchForNodeAtPosition(line, col);
            return finder == null ? null : finder.XmlNode;
        }


        private void FindReferences()
        {
            ProjectModelManager pmm = languageService.GetModelManager(Source);
            XmlNode cur = GetCurrentNode(true);
            if (pmm == null || cur == null || !IsReferencesSupported(cur)) return;

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(new NameTable());
            string path = XmlEditorHelper.GetXPath(cur, nsMgr);
            // LocateContext returns in path whatever part of the XPath it could not resolve in the
            // model; anything left means the node is not in the model, so the search stops.
            XPathNavigator context = XmlEditorHelper.LocateContext(pmm.GetModel().CreateNavigator(), path, nsMgr, out path);
            if (!String.IsNullOrEmpty(path)) return;

            // The list carries the model node as nav info; GetList2 turns it into the reference
            // list shown by the search.
            SymbolList refList = new SymbolList(pmm);
            refList.SetSourceContext(context);
            IVsFindSymbol find = languageService.GetService(typeof(SVsObjectSearch)) as IVsFindSymbol;
            Guid guid;
            pmm.GetGuid(out guid);
            VSOBSEARCHCRITERIA2 pobSrch = new VSOBSEARCHCRITERIA2();
            pobSrch.pIVsNavInfo = refList;
            pobSrch.szName = "Quavetia";
            pobSrch.grfOptions = (uint)_VSOBSEARCHOPTIONS2.VSOBSO_LISTREFERENCES |
                (uint)_VSOBSEARCHOPTIONS.VSOBSO_CASESENSITIVE;
            find.DoSearch(ref guid, new VSOBSEARCHCRITERIA2[] { pobSrch });
        }


        private void Rename()
        {
            XmlNode cur = GetCurrentNode(true);
            ProjectModelManager pmm = languageService.GetModelManager(Source);
            if (cur == null || !IsRenameSupported(cur) || pmm == null) return;

            // References are listed first, when supported, so they are visible while the rename
            // dialog is open.
            if (IsReferencesSupported(cur))
                FindReferences();

            // original name to be renamed
            string oldName = cur.LiteralValue;

            // get the new name
            RenameDialog dlg = new RenameDialog(oldName);
            DialogResult res = dlg.ShowDialog();
            if (res == DialogResult.OK)
            {
                XmlNamespaceManager nsMgr = new XmlNamespaceManager(new NameTable());
                string path = XmlEditorHelper.GetXPath(cur, nsMgr);
                XPathNavigator context = XmlEditorHelper.LocateContext(pmm.GetModel().CreateNavigator(), path, nsMgr, out path);

                // rename all references, once the node is found in the model (nothing is left
                // unresolved)
                if (String.IsNullOrEmpty(path))
                    pmm.Rename(context, oldName, dlg.GetNewName(), dlg.GetKeepDocsOpen());
            }

            int line, col;
            // Renaming may open or close other documents, so the caret position in this file is
            // revisited whether or not the rename ran.
            if (ErrorHandler.Succeeded(TextView.GetCaretPos(out line, out col)))
                XmlEditorHelper.NavigateTo(languageService.Site, Source.GetFilePath(), line, col);
        }
    }
}
