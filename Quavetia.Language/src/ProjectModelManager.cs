/*
 * Keeps one project's model in step with the project's files and offers it to the object browser
 * as a simple library. The constructor stores itself in the language service's projectModels map
 * under the project guid, makes sure the solution listener is advised, builds the root SymbolList,
 * runs a first CheckModel and registers with the object manager. Dispose later unregisters using
 * the cookie saved there. CheckModel walks the project items recursively, hands each included
 * file's path and running-document contents to the model, drops files the walk did not see, and
 * refreshes the model and root list only when something changed. Rename collects target attribute
 * spans per document and rewrites them.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Quavetia.Shared;

namespace Quavetia.Language
{
    public class ProjectModelManager : IVsSimpleLibrary2
    {
        /// <summary>
        /// The shared model; GetModel() rechecks it against the project before returning it,
        /// GetModel(false) returns it as it is.
        /// </summary>
        private ProjectModel projModel = new ProjectModel();

        /// <summary>
        /// Per-document state gathered during Rename: the frame and text view used for editing, and
        /// the single-line spans to replace.
        /// </summary>
        public class RenameInfo
        {
            public IVsWindowFrame WindowFrame;
            public IVsTextView TextView;
            /// <summary>
            /// Set true only when PrepareRenameInfo had to open the document itself, so Rename
            /// closes just those frames.
            /// </summary>
            public bool WasOpen;
            public List<TextSpan> Spans = new List<TextSpan>();
            public void SortSpans()
            {
                Spans.Sort(CompareSpans);
            }
            /// <summary>
            /// Orders spans from last to first: later lines first, and within a line the larger
            /// start index first. For spans (2,5), (2,10), (0,3) the order is (2,10), (2,5), (0,3).
            /// Replacing in that order keeps earlier positions valid even when the new name has a
            /// different length.
            /// </summary>
            public int CompareSpans(TextSpan x, TextSpan y)
            {
                return x.iStartLine == y.iStartLine ? y.iStartIndex - x.iStartIndex : y.iStartLine - x.iStartLine;
            }
        }

        QuavetiaLanguageService language;
        private IVsHierarchy project;
        private Guid projGuid;
        private SymbolList root;
        /// <summary>
        /// Library identity returned by GetGuid; QuavetiaViewFilter.FindReferences passes it to
        /// DoSearch so the search reaches this library.
        /// </summary>
        private Guid guid = new Guid("BA4AB281-628B-4284-AED2-89C32484F8FB");
        /// <summary>
        /// Cookie from RegisterSimpleLibrary, needed by Dispose to unregister.
        /// </summary>
        private uint objectManagerCookie;
        /// <summary>
        /// Created on first use by GetRdt.
        /// </summary>
        private RunningDocumentTable rdt;

        public ProjectModelManager(QuavetiaLanguageService lang, IVsHierarchy hierarchy, Guid projGuid)
        {
            this.language = lang;
            this.project = hierarchy;
            this.projGuid = projGuid;

            lang.projectModels[projGuid] = this;
            lang.solutionListener.Check();

            // The root list must exist before CheckModel, because CheckModel calls root.Refresh
            // when the model changed.
            root = new SymbolList(this);
            root.SetCategory((int)LIB_CATEGORY.LC_LISTTYPE, (uint)_LIB_LISTTYPE.LLT_HIERARCHY);
            CheckModel();
            // When the object manager service is unavailable the library is not registered and the
            // cookie stays 0.
            IVsObjectManager2 om2 = lang.GetService(typeof(SVsObjectManager)) as IVsObjectManager2;
            if (om2 != null)
                om2.RegisterSimpleLibrary(this, out objectManagerCookie);
        }

        public string GetProjectName()
        {
            Object name;
            project.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out name);
            // Convert.ToString turns a null name into an empty string.
            return Convert.ToString(name);
        }

        public QuavetiaLanguageService GetLanguageService()
        {
            return language;
        }

        public ProjectModel GetModel()
        {
            return GetModel(true);
        }

        public ProjectModel GetModel(bool check)
        {
            if (check) CheckModel();
            return projModel;
        }

        public void Dispose()
        {
            IVsObjectManager2 om2 = language.GetService(typeof(SVsObjectManager)) as IVsObjectManager2;
            if (om2 != null)
                om2.UnregisterLibrary(objectManagerCookie);
        }

        private RunningDocumentTable GetRdt()
        {
            if (rdt == null)
            {
                rdt = new RunningDocumentTable(language.Site);
            }
            return rdt;
        }

        /// <summary>
        /// Set by CheckFiles whenever SetFile reports a change, and by RemoveUnvisited; it collects
        /// the result of the whole recursive walk.
        /// </summary>
        bool needsRefresh;
        public void CheckModel()
        {
            // StartVisiting and RemoveUnvisited bracket the walk, so files passed to SetFile in
            // between count as seen in this pass.
            projModel.StartVisiting();
            needsRefresh = false;
            object prj;
            project.GetProperty(VSConstants.VSITEMID_ROOT, (int) __VSHPROPID.VSHPROPID_ExtObject, out prj);
            // When the hierarchy has no automation project, no file is visited, but
            // RemoveUnvisited still runs.
            EnvDTE.Project proj = prj as EnvDTE.Project;
            if (proj != null)
            {
                CheckFiles(proj.ProjectItems);
            }
            needsRefresh |= projModel.RemoveUnvisited();
            if (needsRefresh)
            {
                projModel.Refresh();
                root.Refresh();
            }
        }

        private void CheckFiles(EnvDTE.ProjectItems items)
        {
            if (items == null) return;
            // Automation collections are 1-based, so the index runs from 1 to Count inclusive.
            for (int i = 1, n = items.Count; i <= n; i++)
            {
                EnvDTE.ProjectItem prjItem = items.Item(i);
                if (prjItem == null) continue;

                string path = null;
                // only check physical files
                if (new Guid(prjItem.Kind) == VSConstants.ItemTypeGuid.PhysicalFile_guid
                        && prjItem.Properties != null)
                {
                    try
                    {
                        // A file is used only when its IncludeInModel property holds a boolean
                        // true; then the first non-empty name among its FileCount file names
                        // becomes the path.
                        EnvDTE.Property prop = prjItem.Properties.Item("IncludeInModel");
                        if (prop != null && prop.Value is Boolean && (Boolean) prop.Value)
                            for (short j = 1; j <= prjItem.FileCount; j++)
                                if (!String.IsNullOrEmpty(path = prjItem.get_FileNames(j)))
                                    break;
                    }
                    catch (Exception)
                    {
                        // just ignore all exceptions and continue, 
                        // as the project could be unloaded by now
                    }
                }
                if (!String.IsNullOrEmpty(path))
                {
                    // The model gets the contents the running document table holds for the path,
                    // not just the path.
                    needsRefresh |= projModel.SetFile(path, GetRdt().GetRunningDocumentContents(path), false);
                }
                // Nested items are walked whatever the outcome above, so files under folders and
                // dependent items are reached.
                CheckFiles(prjItem.ProjectItems);
            }
        }

        public bool IsFileValid(string file)
        {
            return projModel.IsFileValid(file, GetRdt().GetRunningDocumentContents(file));
        }

        /// <summary>
        /// Passed to the stylesheet as an extension object under the library namespace URI; the
        /// transform can call SetRenameNodes to hand back the nodes to rename.
        /// </summary>
        private class RenameNodes
        {
            public XPathNodeIterator Nodes;

            public void SetRenameNodes(XPathNodeIterator nodes)
            {
                Nodes = nodes;
            }
        }

        public void Rename(System.Xml.XPath.XPathNavigator node, string oldName, string newName, bool keepDocsOpen)
        {
            try
            {
                System.Xml.Xsl.XsltArgumentList xslArgs = new System.Xml.Xsl.XsltArgumentList();
                xslArgs.XsltMessageEncountered += language.OnXslMessage;
                // The caret's model node goes in as the renameContext parameter.
                xslArgs.AddParam("renameContext", "", node);
                RenameNodes renameNodes = new RenameNodes();
                xslArgs.AddExtensionObject(Const.UrnQuavetiaNetLibrary, renameNodes);
                // The text output is discarded; only the node set left in renameNodes is used.
                language.GetSymbolBrowsingXsl().Transform(GetModel(), xslArgs, new StringWriter());

                Dictionary<string, RenameInfo> docs = new Dictionary<string, RenameInfo>();
                // With no node set returned, only the context node itself is renamed.
                if (renameNodes.Nodes != null && renameNodes.Nodes.Count > 0)
                {
                    while (renameNodes.Nodes.MoveNext())
                    {
                        PrepareRenameInfo(docs, renameNodes.Nodes.Current, oldName);
                    }
                }
                else
                    PrepareRenameInfo(docs, node, oldName);
                foreach (string uri in docs.Keys)
                {
                    RenameInfo info = docs[uri];
                    info.SortSpans();
                    foreach (TextSpan span in info.Spans)
                    {
                        // Each span lies on one line, so its length is end minus start; "foo" at
                        // indexes 4 to 7 gives a length of 3, replaced by newName.
                        info.TextView.ReplaceTextOnLine(span.iStartLine, span.iStartIndex, span.iEndIndex - span.iStartIndex, newName, newName.Length);
                    }
                    IVsTextLines buff;
                    info.TextView.GetBuffer(out buff);
                    int nLines, nLen;
                    buff.GetLineCount(out nLines);
                    buff.GetLengthOfLine(nLines - 1, out nLen);
                    string text;
                    info.TextView.GetTextStream(0, 0, nLines - 1, nLen, out text);
                    // Frames opened only for the rename are closed again, saving changes, unless
                    // the caller asked to keep them open.
                    if (!keepDocsOpen && info.WasOpen)
                        info.WindowFrame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_SaveIfDirty);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole rename; text already replaced stays, and the
                // exception text goes to the language service output.
                language.OutputString(ex.ToString());
            }
        }

        private void PrepareRenameInfo(IDictionary<string, RenameInfo> docs, System.Xml.XPath.XPathNavigator node, string oldName)
        {
            IXmlLineInfo info = node as IXmlLineInfo;
            // Only attribute nodes with line information can be mapped to editor text; anything
            // else is skipped.
            if (info == null || node.NodeType != System.Xml.XPath.XPathNodeType.Attribute)
                return;
            RenameInfo docInfo;
            // One RenameInfo per document URI; a document not yet open is opened with the Quavetia
            // editor factory.
            if (!docs.TryGetValue(node.BaseURI, out docInfo))
            {
                docInfo = new RenameInfo();
                string file = ProjectModel.GetFileName(node.BaseURI);
                uint item;
                IVsUIHierarchy uih;
                if (!VsShellUtilities.IsDocumentOpen(language.Site, file, Guid.Empty, out uih, out item, out docInfo.WindowFrame))
                {
                    VsShellUtilities.OpenDocumentWithSpecificEditor(language.Site, file, Const.GuidQuavetiaEditorFactory,
                        VSConstants.LOGVIEWID_Primary, out uih, out item, out docInfo.WindowFrame);
                    docInfo.WasOpen = true;
                }
                docInfo.TextView = VsShellUtilities.GetTextView(docInfo.WindowFrame);
                docs[node.BaseURI] = docInfo;
            }
            TextSpan span;
            // XML line info is 1-based while the text view is 0-based, hence the minus one on line
            // and position.
            if (ErrorHandler.Succeeded(XmlEditorHelper.FindAttributeValueSpan(docInfo.TextView,
                info.LineNumber - 1, info.LinePosition - 1, out span)))
            {
                string text;
                docInfo.TextView.GetTextStream(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, out text);
                // A span is kept only when its text equals the old name exactly and stays on one
                // line, as ReplaceTextOnLine works on a single line.
                if (text == oldName && span.iStartLine == span.iEndLine)
                {
                    docInfo.Spans.Add(span);
                }
            }
        }

        /// <summary>
        /// Browse containers, nav info creation and persisted state are not supported; LoadState
        /// and SaveState succeed without touching the stream.
        /// </summary>
        public int AddBrowseContainer(VSCOMPONENTSELECTORDATA[] pcdComponent, ref uint pgrfOptions, out string pbstrComponentAdded)
        {
            pbstrComponentAdded = null;
            return VSConstants.E_NOTIMPL;
        }
        public int CreateNavInfo(SYMBOL_DESCRIPTION_NODE[] rgSymbolNodes, uint ulcNodes, out IVsNavInfo ppNavInfo)
        {
            ppNavInfo = null;
            return VSConstants.E_NOTIMPL;
        }
        public int GetBrowseContainersForHierarchy(IVsHierarchy pHierarchy, uint celt, VSBROWSECONTAINER[] rgBrowseContainers, uint[] pcActual)
        {
            return VSConstants.E_NOTIMPL;
        }
        public int LoadState(Microsoft.VisualStudio.OLE.Interop.IStream pIStream, LIB_PERSISTTYPE lptType)
        {
            return VSConstants.S_OK;
        }
        public int SaveState(Microsoft.VisualStudio.OLE.Interop.IStream pIStream, LIB_PERSISTTYPE lptType)
        {
            return VSConstants.S_OK;
        }
        public int RemoveBrowseContainer(uint dwReserved, string pszLibName)
        {
            return VSConstants.E_NOTIMPL;
        }
        public int UpdateCounter(out uint pCurUpdate)
        {
            // The update counter stays 0.
            pCurUpdate = 0;
            return VSConstants.S_OK;
        }

        //////////////////////////////////////////////////////////////
        // IVsSimpleLibrary2 methods
        //////////////////////////////////////////////////////////////
        public int GetGuid(out Guid pguidLib)
        {
            pguidLib = guid;
            return VSConstants.S_OK;
        }

        public int GetLibFlags2(out uint pgrfFlags)
        {
            pgrfFlags = (uint)_LIB_FLAGS.LF_PROJECT;
            return VSConstants.S_OK;
        }

        public int GetList2(
            uint ListType,
            uint flags,
            VSOBSEARCHCRITERIA2[] pobSrch,
            out IVsSimpleObjectList2 ppIVsSimpleObjectList2)
        {
            // The case-sensitive option marks a reference search started by
            // QuavetiaViewFilter.FindReferences. The list comes from the SymbolList passed as nav
            // info, and is null for any other nav info.
            if (pobSrch != null && pobSrch.Length > 0 && (pobSrch[0].grfOptions & (uint)_VSOBSEARCHOPTIONS.VSOBSO_CASESENSITIVE) > 0)
            {
                SymbolList refList = pobSrch[0].pIVsNavInfo as SymbolList;
                ppIVsSimpleObjectList2 = (refList == null) ? null : refList.GetReferenceList();
                return VSConstants.S_OK;
            }
            // Any other request rechecks the model and returns the root list.
            CheckModel();
            ppIVsSimpleObjectList2 = root;
            return VSConstants.S_OK;
        }
        public int GetSeparatorStringWithOwnership(out string pbstrSeparator)
        {
            pbstrSeparator = ".";
            return VSConstants.S_OK;
        }
        public int GetSupportedCategoryFields2(int Category, out uint pgrfCatField)
        {
            pgrfCatField = 0;
            // Categories not listed here return E_FAIL; member and class types report the low 16
            // bits all set.
            switch (Category)
            {
                case (int)LIB_CATEGORY.LC_LISTTYPE:
                    pgrfCatField = (uint)(_LIB_LISTTYPE.LLT_HIERARCHY | _LIB_LISTTYPE.LLT_PHYSICALCONTAINERS);
                    break;
                case (int)LIB_CATEGORY.LC_NODETYPE:
                    pgrfCatField = (uint)_LIBCAT_NODETYPE.LCNT_PROJECT;
                    break;
                case (int)_LIB_CATEGORY2.LC_PHYSICALCONTAINERTYPE:
                    pgrfCatField = (uint)_LIBCAT_PHYSICALCONTAINERTYPE.LCPT_GLOBAL;
                    break;
                case (int)_LIB_CATEGORY2.LC_HIERARCHYTYPE:
                    pgrfCatField = (uint)_LIBCAT_HIERARCHYTYPE.LCHT_BASESANDINTERFACES;
                    break;
                case (int)LIB_CATEGORY.LC_MEMBERTYPE:
                case (int)LIB_CATEGORY.LC_CLASSTYPE:
                    pgrfCatField = 0xFFFF;
                    break;
                default:
                    return VSConstants.E_FAIL;
            }
            return VSConstants.S_OK;
        }
    }
}
