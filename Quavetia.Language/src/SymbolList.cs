/*
 * Models the object browser tree for a project's symbols. Each SymbolList is a list of child rows
 * and, seen from its parent, also a row with its own name, description, image, contexts and
 * navigation path. Children are built lazily. GetItemCount runs an XSLT over the project model and
 * exposes this instance to the stylesheet as an extension object. The stylesheet can then call
 * AddNewNode, which returns a row index, and the setters that take that index. The browser gets
 * sublists through GetList2, which returns copies of a child filtered by list type and cached per
 * type. Refresh drops the children and raises the update counter. Small helper classes hold
 * description parts and navigation nodes, and provide an XPath iterator that can be replayed.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Quavetia.Shared;

namespace Quavetia.Language
{
    /// <summary>
    /// Implementation of all Quavetia object browsing symbol interfaces.
    /// </summary>
    internal class SymbolList : IVsSimpleObjectList2, IVsNavInfo
    {
        /// <summary>
        /// This index means "this list itself" rather than a row. GetCategoryField2 checks for it,
        /// and LocateNavInfoNode reports it when no row matches.
        /// </summary>
        public const uint NullIndex = 0xffffffff;

        // project's model manager object
        private ProjectModelManager mgr;

        // name of the object
        private string name;

        // prefix 
        private string prefix;

        // second prefix
        private string prefix2;

        // fully qualified name
        private string fqn;

        // key of an image associated with this object (e.g. entity, tenant, etc.)
        private string imageKey;

        // captured object capabilities
        private uint capabilities;

        // children of this object
        private List<SymbolList> children;

        // source code context for this object
        private XPathNavigator sourceContext;

        // context of child nodes (access point, layout or service container)
        private XPathNodeIterator childContext;

        // captured object type and other data
        private uint type = 0;
        /// <summary>
        /// The key is the category id; LC_LISTTYPE stores the list type (see GetListType and
        /// GetReferenceList).
        /// </summary>
        private Dictionary<int, uint> categories = new Dictionary<int, uint>();
        /// <summary>
        /// Holds description chunks in the order they were added; FillDescription2 replays them for
        /// this node's row.
        /// </summary>
        private List<DescriptionPart> description = new List<DescriptionPart>();
        /// <summary>
        /// These nodes are exposed through both IVsNavInfo enumerators. The list starts empty, so
        /// an enumerator over an empty path is returned unless a setter replaces the list.
        /// </summary>
        private List<IVsNavInfoNode> navPath = new List<IVsNavInfoNode>();

        // storage for all object's filtered views
        private Dictionary<uint, SymbolList> filteredView = new Dictionary<uint, SymbolList>();

        /// <summary>
        /// This list-type mask is set only on filtered copies. A value of 0 means AddNewNode
        /// accepts every node type.
        /// </summary>
        private uint filterType;

        /// <summary>
        /// UpdateCounter reports this value and Refresh increments it. A filtered copy takes the
        /// source's count at the moment the copy is created.
        /// </summary>
        private uint updateCount;

        /// <summary>
        /// Creates an empty list; children stay null until PopulateList or AddNewNode creates them.
        /// </summary>
        public SymbolList(ProjectModelManager mgr)
        {
            this.mgr = mgr;
        }

        /// <summary>
        /// Builds a filtered view of node. The identity fields, contexts, categories and
        /// description are copied, but the children are not. The view therefore runs the XSLT again
        /// on its first GetItemCount, and AddNewNode drops any type outside filterType. The navPath
        /// and the filtered-view cache start fresh.
        /// </summary>
        public SymbolList(SymbolList node, uint filterType)
        {
            this.filterType = filterType;
            this.type = node.type;
            this.capabilities = node.capabilities;
            this.name = node.name;
            this.prefix = node.prefix;
            this.prefix2 = node.prefix2;
            this.fqn = node.fqn;
            this.imageKey = node.imageKey;
            this.mgr = node.mgr;
            this.sourceContext = node.sourceContext;
            this.childContext = node.childContext;

            // The category and description collections are new lists, so adding to them does not
            // change the source node. The DescriptionPart objects themselves are shared.
            foreach (int key in node.categories.Keys)
                this.categories[key] = node.categories[key];
            foreach (DescriptionPart p in node.description)
                this.description.Add(p);
            this.updateCount = node.updateCount;
        }

        /// <summary>
        /// Notify the list that it needs to re-evaluate itself the next time
        /// it's requested. Updates the update count to make sure filtered views
        /// will also be updated.
        /// </summary>
        public void Refresh()
        {
            // Setting children to null makes the next GetItemCount run PopulateList again. The
            // higher count is what UpdateCounter reports next.
            children = null;
            updateCount++;
        }

        /// <summary>
        /// Returns the list of navigation references for this object.
        /// </summary>
        /// <returns></returns>
        public SymbolList GetReferenceList()
        {
            // The reference list shares this node's source context. PopulateList passes that
            // context to the XSLT because the list's type has the LLT_REFERENCES bit set.
            SymbolList refList = new SymbolList(mgr);
            refList.type = (uint)_LIB_LISTTYPE.LLT_REFERENCES;

            // GetListType reads this category, so the reference list reports LLT_REFERENCES as its
            // list type.
            refList.SetCategory((int)LIB_CATEGORY.LC_LISTTYPE, refList.type); // set list type

            refList.sourceContext = sourceContext;

            return refList;
        }

        /// <summary>
        /// Children are reset before the transform, so the callbacks append to a fresh list. If the
        /// transform throws, the rows added so far are kept and the error is written to output. The
        /// XSLT text output is discarded; only the callbacks fill the list.
        /// </summary>
        private void PopulateList()
        {
            QuavetiaLanguageService langSvc = mgr.GetLanguageService();
            try
            {
                children = new List<SymbolList>();
                XsltArgumentList parms = new XsltArgumentList();
                parms.XsltMessageEncountered += new XsltMessageEncounteredEventHandler(mgr.GetLanguageService().OnXslMessage);

                // add a parameter for package context
                if ((type & (uint)_LIB_LISTTYPE.LLT_REFERENCES) > 0 && sourceContext != null)
                    parms.AddParam("context", "", sourceContext);
                else if (childContext != null)
                    parms.AddParam("context", "", childContext);
                else
                    parms.AddParam("context", "", mgr.GetModel(false));

                // add a callback extension object 
                parms.AddExtensionObject(Const.UrnQuavetiaNetLibrary, this);

                // call XSLT to populate the list
                langSvc.GetSymbolBrowsingXsl().Transform(
                    mgr.GetModel(false), parms, new StringWriter());
            }
            catch (System.Exception ex)
            {
                langSvc.OutputString(ex.ToString());
            }
        }

        #region Callback Utility Methods

        /// <summary>
        /// Gets the name of this project.
        /// </summary>
        /// <returns></returns>
        public string GetProjectName()
        {
            return mgr.GetProjectName();
        }

        /// <summary>
        /// Get the type of symbol represented by this symbol list.
        /// </summary>
        /// <returns></returns>
        public uint GetSymbolType()
        {
            return this.type;
        }

        public uint GetFilterType()
        {
            return this.filterType;
        }

        /// <summary>
        /// Add a new node to the list of children.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public int AddNewNode(uint type)
        {
            // Returns -1 for a type outside a non-zero filter. For example, filterType 0x4 and
            // type 0x2 give 0x4 & 0x2 = 0, so the node is skipped. The row setters then ignore -1
            // through their range checks.
            if (filterType != 0 && (filterType & type) == 0)
                return -1; // ignore this node

            // The list is created on demand, so this method also works outside PopulateList.
            if (children == null)
                children = new List<SymbolList>();
            SymbolList newNode = new SymbolList(mgr);
            newNode.type = type;
            children.Add(newNode);
            return children.Count - 1; // index of the newly added node
        }

        /// <summary>
        /// Return the type of nodes in this list.
        /// </summary>
        /// <returns></returns>
        public uint GetListType()
        {
            // Returns 0 when the list-type category was never set, because TryGetValue leaves the
            // out value at its default.
            uint type = 0;
            this.categories.TryGetValue((int)LIB_CATEGORY.LC_LISTTYPE, out type);
            return type;
        }

        public void SetCategory(int category, uint value)
        {
            this.categories[category] = value;
        }
        /// <summary>
        /// This overload targets a row. Out-of-range indexes, including the -1 from a skipped
        /// AddNewNode, are ignored, and the other row setters below follow the same rule.
        /// </summary>
        public void SetCategory(int index, int category, uint value)
        {
            if (children != null && 0 <= index && index < children.Count)
                children[index].SetCategory(category, value);
        }

        public void SetName(int index, String name)
        {
            SetName(index, name, VSTREETEXTOPTIONS.TTO_DEFAULT);
        }

        /// <summary>
        /// TTO_SEARCHTEXT stores the fully qualified name that LocateNavInfoNode matches on. Any
        /// option not listed, including TTO_DEFAULT, sets the display name.
        /// </summary>
        public void SetName(int index, String name, VSTREETEXTOPTIONS nameType)
        {
            // set the name of the given type for the object in the specified row
            if (children != null && 0 <= index && index < children.Count)
            {
                SymbolList node = children[index];
                if (nameType == VSTREETEXTOPTIONS.TTO_PREFIX)
                    node.prefix = name;
                else if (nameType == VSTREETEXTOPTIONS.TTO_PREFIX2)
                    node.prefix2 = name;
                else if (nameType == VSTREETEXTOPTIONS.TTO_SEARCHTEXT)
                    node.fqn = name;
                else
                    node.name = name;
            }
        }

        public void AddDescription(int index, String text, VSOBDESCRIPTIONSECTION section)
        {
            AddDescription(index, text, section, null);
        }

        /// <summary>
        /// When navInfo is given, the part gets a detached SymbolList that serves only as an
        /// IVsNavInfo. Its navPath comes from the XML, and its type is the type of the last path
        /// node. FillDescription2 passes it along with the text.
        /// </summary>
        public void AddDescription(int index, String text, VSOBDESCRIPTIONSECTION section, XPathNodeIterator navInfo)
        {
            // add a chunk of description for the object in that row
            if (children != null && 0 <= index && index < children.Count)
            {
                DescriptionPart part = new DescriptionPart(text, section);
                if (navInfo != null)
                {
                    SymbolList node = new SymbolList(mgr);
                    node.navPath = NavInfoNodeList.FromXml(navInfo);
                    node.type = NavInfoNodeList.GetType(node.navPath);
                    part.navInfo = node;
                }
                children[index].description.Add(part);
            }
        }

        /// <summary>
        /// GetDisplayData later turns the key into an image index; an empty or null key leaves the
        /// row without an image.
        /// </summary>
        public void SetImageKey(int index, string imageKey)
        {
            // set image key in the specified row 
            if (children != null && 0 <= index && index < children.Count)
                children[index].imageKey = imageKey;
        }

        public XPathNodeIterator GetChildContext()
        {
            return this.childContext;
        }

        /// <summary>
        /// The iterator is copied into an XPathIterator because this context is passed to the XSLT
        /// again each time the child repopulates. A forward-only iterator would already be used up
        /// by then.
        /// </summary>
        public void SetChildContext(int index, XPathNodeIterator ctx)
        {
            // setting context array in the specified row 
            if (children != null && 0 <= index && index < children.Count)
                children[index].childContext = new XPathIterator(ctx);
        }

        /// <summary>
        /// Setting a source context also sets the LLC_HASSOURCECONTEXT capability, which
        /// CanGoToSource checks.
        /// </summary>
        public void SetSourceContext(XPathNavigator ctx)
        {
            this.sourceContext = ctx;
            this.capabilities |= (uint)_LIB_LISTCAPABILITIES.LLC_HASSOURCECONTEXT;
        }
        
        /// <summary>
        /// Only an iterator with exactly one node is accepted; empty or multi-node results are
        /// ignored. MoveNext positions the iterator on that node before Current is read.
        /// </summary>
        public void SetSourceContext(int index, XPathNodeIterator ctx)
        {
            if (children != null && 0 <= index && index < children.Count && ctx.Count == 1)
            {
                ctx.MoveNext();
                children[index].SetSourceContext(ctx.Current);
            }
        }

        /// <summary>
        /// Replaces the row's navigation path with the nodes read from the iterator, in iteration
        /// order.
        /// </summary>
        public void SetNavInfo(int index, XPathNodeIterator navPath)
        {
            if (children != null && 0 <= index && index < children.Count)
                children[index].navPath = NavInfoNodeList.FromXml(navPath);
        }

        #endregion

        #region IVsSimpleObjectList2 methods

        /// <summary>
        /// One filtered copy is cached per list type. Repeated GetList2 calls for the same type
        /// therefore return the same object, along with the children it has already populated.
        /// </summary>
        protected IVsSimpleObjectList2 FilterView(uint filterType)
        {
            SymbolList filterObj = null;
            if (filteredView.TryGetValue(filterType, out filterObj))
                return filterObj;
            filterObj = new SymbolList(this, filterType);
            filteredView.Add(filterType, filterObj);
            return filterObj;
        }

        public int CanDelete(uint index, out int pfOK)
        {
            // deleting is not supported
            pfOK = 0;
            return VSConstants.S_OK;
        }

        public int CanGoToSource(uint index, VSOBJGOTOSRCTYPE SrcType, out int pfOK)
        {
            // only definitions of objects that have a source context can be navigated to
            pfOK = 0;

            // The uint index is compared with Count before the cast, so large values such as
            // NullIndex fail the check.
            if (children != null && index < children.Count && SrcType == VSOBJGOTOSRCTYPE.GS_DEFINITION)
            {
                if ((children[(int)index].capabilities & (uint)_LIB_LISTCAPABILITIES.LLC_HASSOURCECONTEXT) > 0)
                    pfOK = 1;
            }

            return VSConstants.S_OK;
        }

        public int CanRename(uint index, string pszNewName, out int pfOK)
        {
            // renaming is not supported
            pfOK = 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reports zero source items and no hierarchy for every row.
        /// </summary>
        public int CountSourceItems(uint index, out IVsHierarchy ppHier, out uint pItemid, out uint pcItems)
        {
            ppHier = null;
            pItemid = 0;
            pcItems = 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Delete, drag-drop, rename and clipboard-format enumeration all report success without
        /// doing anything. CanDelete and CanRename report those actions as unavailable.
        /// </summary>
        public int DoDelete(uint index, uint grfFlags)
        {
            return VSConstants.S_OK;
        }

        public int DoDragDrop(uint index, IDataObject pDataObject, uint grfKeyState, ref uint pdwEffect)
        {
            return VSConstants.S_OK;
        }

        public int DoRename(uint index, string pszNewName, uint grfFlags)
        {
            return VSConstants.S_OK;
        }

        public int EnumClipboardFormats(uint index, uint grfFlags, uint celt, VSOBJCLIPFORMAT[] rgcfFormats, uint[] pcActual)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Sends each stored part in the order it was added, together with its section and optional
        /// nav link; grfOptions is not consulted.
        /// </summary>
        public int FillDescription2(uint index, uint grfOptions, IVsObjectBrowserDescription3 pobDesc)
        {
            if (children != null && index < children.Count && pobDesc != null)
            {
                foreach (DescriptionPart p in children[(int)index].description)
                    pobDesc.AddDescriptionText3(p.Text, p.Section, p.navInfo);
            }
            return VSConstants.S_OK;
        }

        public int GetBrowseObject(uint index, out object ppdispBrowseObj)
        {
            ppdispBrowseObj = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Capabilities stay 0 unless SetSourceContext has added LLC_HASSOURCECONTEXT.
        /// </summary>
        public int GetCapabilities2(out uint pgrfCapabilities)
        {
            pgrfCapabilities = this.capabilities;
            return VSConstants.S_OK;
        }

        public int GetCategoryField2(uint index, int Category, out uint pfCatField)
        {
            pfCatField = 0;
            // NullIndex asks about this list itself; other indexes need populated children.
            SymbolList node = (index == NullIndex) ? this : (children != null && index < children.Count ? children[(int)index] : null);
            // E_FAIL covers both an unknown row and a category never set for that row. In either
            // case pfCatField is 0, because a failed TryGetValue writes the default.
            if (node != null && node.categories.TryGetValue(Category, out pfCatField))
                return VSConstants.S_OK;
            return VSConstants.E_FAIL;
        }

        public int GetClipboardFormat(uint index, uint grfFlags, FORMATETC[] pFormatetc, STGMEDIUM[] pMedium)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int GetContextMenu(uint index, out Guid pclsidActive, out int pnMenuId, out IOleCommandTarget ppCmdTrgtActive)
        {
            pclsidActive = Guid.Empty;
            pnMenuId = 0;
            ppCmdTrgtActive = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Fills only the first entry of pData, and only for rows with an image key. The index from
        /// the language service is cast to UInt16, and the same image is used for the selected
        /// state.
        /// </summary>
        public int GetDisplayData(uint index, VSTREEDISPLAYDATA[] pData)
        {
            QuavetiaLanguageService langSvc = mgr.GetLanguageService();

            // Return image list and image index for the specified object in pData structure
            if (children != null && index < children.Count && pData != null && pData.Length > 0)
            {
                SymbolList node = children[(int)index];
                if (!string.IsNullOrEmpty(node.imageKey))
                {
                    pData[0].hImageList = langSvc.ImageList.Handle;
                    pData[0].Image = (UInt16)langSvc.GetImageIndex(node.imageKey);
                    pData[0].SelectedImage = pData[0].Image;
                }
            }
            return VSConstants.S_OK;
        }

        public int GetExpandable3(uint index, uint ListTypeExcluded, out int pfExpandable)
        {
            pfExpandable = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int GetExtendedClipboardVariant(uint index, uint grfFlags, VSOBJCLIPFORMAT[] pcfFormat, out object pvarFormat)
        {
            pvarFormat = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetFlags(out uint pFlags)
        {
            pFlags = 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The first count request after construction or Refresh runs the XSLT. PopulateList
        /// assigns children before the transform, so children is non-null here even when the
        /// transform throws.
        /// </summary>
        public int GetItemCount(out uint pCount)
        {
            if (children == null)
                PopulateList();
            pCount = (uint)children.Count;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// flagsArg and the search criteria are ignored; the filtered view is keyed only on
        /// ListType.
        /// </summary>
        public int GetList2(uint index, uint ListType, uint flagsArg, VSOBSEARCHCRITERIA2[] pobSrch, out IVsSimpleObjectList2 ppIVsSimpleObjectList2)
        {
            // return a view of the child filtered by the specified list type
            if (children != null && index < children.Count)
                ppIVsSimpleObjectList2 = children[(int)index].FilterView(ListType);
            else
                ppIVsSimpleObjectList2 = null;
            return VSConstants.S_OK;
        }

        public int GetMultipleSourceItems(uint index, uint grfGSI, uint cItems, VSITEMSELECTION[] rgItemSel)
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Each child row serves as its own IVsNavInfo, exposing its navPath and symbol type.
        /// </summary>
        public int GetNavInfo(uint index, out IVsNavInfo ppNavInfo)
        {
            ppNavInfo = null;
            if (children != null && index < children.Count)
                ppNavInfo = children[(int)index];
            return VSConstants.S_OK;
        }

        public int GetNavInfoNode(uint index, out IVsNavInfoNode ppNavInfoNode)
        {
            ppNavInfoNode = null;
            return VSConstants.E_NOTIMPL;
        }


        public int GetProperty(uint index, int propid, out object pvar)
        {
            pvar = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetSourceContextWithOwnership(uint index, out string pbstrFilename, out uint pulLineNum)
        {
            pbstrFilename = null;
            pulLineNum = 0;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Only the two prefix options are mapped here. Every other option, including
        /// TTO_SEARCHTEXT, returns the display name.
        /// </summary>
        public int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string pbstrText)
        {
            // Determine whether the text option is asking for normal text or prefix text for an object in the specified row
            if (children != null && index < children.Count)
            {
                SymbolList child = children[(int)index];
                if (tto == VSTREETEXTOPTIONS.TTO_PREFIX)
                    pbstrText = child.prefix;
                else if (tto == VSTREETEXTOPTIONS.TTO_PREFIX2)
                    pbstrText = child.prefix2;
                else
                    pbstrText = child.name;
            }
            else
                pbstrText = null;
            return VSConstants.S_OK;
        }

        public int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE eTipType, out string pbstrText)
        {
            pbstrText = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetUserContext(uint index, out object ppunkUserCtx)
        {
            ppunkUserCtx = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GoToSource(uint index, VSOBJGOTOSRCTYPE SrcType)
        {
            // First check that there is a source context to go to
            XPathNavigator nav;
            // Reference navigation and rows without a source context are rejected; only
            // definition-style requests on rows with a node get past this check.
            if (children == null || index >= children.Count || 
                (nav = children[(int)index].sourceContext) == null || SrcType == VSOBJGOTOSRCTYPE.GS_REFERENCE)
            {
                return VSConstants.E_FAIL;
            }

            IXmlLineInfo lineInfo = nav as IXmlLineInfo;
            if (lineInfo != null)
            {
                XmlEditorHelper.NavigateTo(mgr.GetLanguageService().Site, nav.BaseURI, lineInfo.LineNumber - 1, lineInfo.LinePosition - 1);
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Matches the node's name, ignoring case, against each row's fully qualified name, or
        /// against its display name when none was set, and returns the first match. For example, a
        /// row with an empty fqn and the name "Item" matches "ITEM". When no row matches, the
        /// result is S_FALSE with NullIndex.
        /// </summary>
        public int LocateNavInfoNode(IVsNavInfoNode pNavInfoNode, out uint pulIndex)
        {
            pulIndex = NullIndex;
            if (pNavInfoNode == null)
                return VSConstants.E_INVALIDARG;

            String name;
            // A failing get_Name throws instead of returning its error code.
            ErrorHandler.ThrowOnFailure(pNavInfoNode.get_Name(out name));
            for (int i = 0; children != null && i < children.Count; i++)
            {
                string n = children[i].fqn;
                if (string.IsNullOrEmpty(n))
                    n = children[i].name;

                if (String.Compare(n, name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    pulIndex = (uint)i;
                    return VSConstants.S_OK;
                }
            }
            return VSConstants.S_FALSE;
        }

        public int OnClose(VSTREECLOSEACTIONS[] ptca)
        {
            return VSConstants.S_OK;
        }

        public int QueryDragDrop(uint index, IDataObject pDataObject, uint grfKeyState, ref uint pdwEffect)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int ShowHelp(uint index)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int UpdateCounter(out uint pCurUpdate)
        {
            pCurUpdate = updateCount;
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsNavInfo methods

        /// <summary>
        /// Both enumerators hand out a fresh enumerator over the same navPath list, so the
        /// canonical form and the presentation form are identical.
        /// </summary>
        public int EnumCanonicalNodes(out IVsEnumNavInfoNodes ppEnum)
        {
            ppEnum = (navPath == null) ? null : new NavInfoNodeList(navPath);
            return VSConstants.S_OK;
        }

        public int EnumPresentationNodes(uint dwFlags, out IVsEnumNavInfoNodes ppEnum)
        {
            ppEnum = (navPath == null) ? null : new NavInfoNodeList(navPath);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The library GUID comes from the model manager.
        /// </summary>
        public int GetLibGuid(out Guid pGuid)
        {
            return mgr.GetGuid(out pGuid);
        }

        public int GetSymbolType(out uint pdwType)
        {
            pdwType = type;
            return VSConstants.S_OK;
        }

        #endregion

    }

    #region Utility Classes

    /// <summary>
    /// A simple struct to hold a description part and what section it should go to
    /// </summary>
    internal class DescriptionPart
    {
        public string Text;
        public VSOBDESCRIPTIONSECTION Section;
        /// <summary>
        /// This optional link target is set only by the AddDescription overload that receives
        /// navigation XML.
        /// </summary>
        public IVsNavInfo navInfo;

        public DescriptionPart(string text, VSOBDESCRIPTIONSECTION section)
        {
            this.Text = text;
            this.Section = section;
        }
    }

    /// <summary>
    /// This class implements a single NavInfo node.
    /// </summary>
    public class NavInfoNode : IVsNavInfoNode
    {
        public String Name;
        public int Type;

        public NavInfoNode() { }

        public NavInfoNode(String name, int type)
        {
            this.Name = name;
            this.Type = type;
        }

        /// <summary>
        /// Reads the name and type attributes in the empty namespace. A missing or non-numeric type
        /// leaves Type at 0, because TryParse writes 0 when it fails.
        /// </summary>
        public void FromXml(XPathNavigator nav)
        {
            this.Name = nav.GetAttribute("name", "");
            int.TryParse(nav.GetAttribute("type", ""), out this.Type);
        }

        public int get_Name(out string pbstrName)
        {
            pbstrName = Name;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The stored int is cast to the uint list type that the interface expects.
        /// </summary>
        public int get_Type(out uint pllt)
        {
            pllt = (uint)Type;
            return VSConstants.S_OK;
        }

    }

    /// <summary>
    /// This class implements an Enumeration of NavInfo nodes.
    /// </summary>
    public class NavInfoNodeList : IVsEnumNavInfoNodes
    {
        /// <summary>
        /// Holds the node list, which clones reuse, and the enumerator that tracks this instance's
        /// position in it.
        /// </summary>
        List<IVsNavInfoNode> nodes;
        IEnumerator<IVsNavInfoNode> enumerator;

        /// <summary>
        /// Consumes the iterator and creates one node for each item, in order; an empty iterator
        /// gives an empty list.
        /// </summary>
        public static List<IVsNavInfoNode> FromXml(XPathNodeIterator nodes)
        {
            List<IVsNavInfoNode> navPath = new List<IVsNavInfoNode>();
            while (nodes.MoveNext())
            {
                NavInfoNode node = new NavInfoNode();
                node.FromXml(nodes.Current);
                navPath.Add(node);
            }
            return navPath;
        }

        /// <summary>
        /// The type of a path is the type of its last node. For example, nodes typed 1, 2 and 16
        /// give 16, and an empty path gives 0.
        /// </summary>
        public static uint GetType(List<IVsNavInfoNode> nodes)
        {
            uint type = 0;
            if (nodes.Count > 0)
                nodes[nodes.Count - 1].get_Type(out type);
            return type;
        }

        public NavInfoNodeList(List<IVsNavInfoNode> nodes)
        {
            this.nodes = nodes;
            this.enumerator = nodes.GetEnumerator();
        }

        /// <summary>
        /// The clone starts at the beginning of the list, not at this enumerator's current
        /// position.
        /// </summary>
        public int Clone(out IVsEnumNavInfoNodes ppEnum)
        {
            ppEnum = new NavInfoNodeList(nodes);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Fills at most min(rgelt.Length, celt) slots and returns S_FALSE only when nothing was
        /// fetched. For example, celt 5 with 3 nodes left fetches 3 and returns S_OK.
        /// </summary>
        public int Next(uint celt, IVsNavInfoNode[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;
            while (pceltFetched < Math.Min(rgelt.Length, celt) && enumerator.MoveNext())
                rgelt[pceltFetched++] = enumerator.Current;

            return (pceltFetched > 0) ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Reset()
        {
            enumerator.Reset();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Stops quietly at the end of the list and still returns S_OK.
        /// </summary>
        public int Skip(uint celt)
        {
            for (int i = 0; i < celt; i++)
                if (!enumerator.MoveNext()) break;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// This class takes an XPath iterator which does not allow going back over the nodes,
    /// and turns it into a version backed by a list of those nodes, which can be cloned
    /// to iterate through the nodes again.
    /// </summary>
    public class XPathIterator : XPathNodeIterator
    {
        /// <summary>
        /// A clone of each navigator is stored, so each stored node stays fixed as the source
        /// iterator moves on.
        /// </summary>
        List<XPathNavigator> nodes = new List<XPathNavigator>();
        int index = -1;

        /// <summary>
        /// Leaves the source iterator at its end.
        /// </summary>
        public XPathIterator(XPathNodeIterator iter)
        {
            while (iter.MoveNext())
                nodes.Add(iter.Current.Clone());
        }

        public override int Count
        {
            get { return nodes.Count; }
        }

        public override System.Collections.IEnumerator GetEnumerator()
        {
            return nodes.GetEnumerator();
        }

        private XPathIterator(List<XPathNavigator> nodes)
        {
            this.nodes = nodes;
        }

        public override XPathNodeIterator Clone()
        {
            // Cloning shares the whole node list and starts at position -1.
            return new XPathIterator(nodes);
        }

        public override XPathNavigator Current
        {
            // Returns null before the first MoveNext and for an empty list.
            get { return (index >= 0 && index < nodes.Count) ? nodes[index] : null; }
        }

        public override int CurrentPosition
        {
            get { return index; }
        }

        /// <summary>
        /// Stops at the last index. With 3 nodes, index goes -1, 0, 1, 2, and the fourth call
        /// returns false. For an empty list, -1 already equals Count - 1, so the first call returns
        /// false.
        /// </summary>
        public override bool MoveNext()
        {
            if (index == nodes.Count - 1)
                return false;
            index++;
            return true;
        }
    }
    #endregion
}
