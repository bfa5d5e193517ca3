using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Quavetia.Language;
using Quavetia.Shared;
using VisualStudio.StandIn;
using Xunit;

namespace Quavetia.Tests
{
    public class LibraryTests : IDisposable
    {
        LanguageHost vs = new LanguageHost();

        public void Dispose() { vs.Dispose(); }

        /// <summary>
        /// Counts the nodes an XPath selects; callers fetch the model again with GetModel before
        /// each count, so every count reflects the files at that moment.
        /// </summary>
        int Count(ProjectModel model, string xpath) { return model.CreateNavigator().Select(xpath).Count; }

        [Fact]
        public void ProjectModelFollowsTheProjectsFiles()
        {
            ProjectModelManager mgr = vs.Manager;
            // Each file contributes one element under the model root, so two files give 2.
            Assert.Equal(2, Count(mgr.GetModel(), "/*/*"));

            // Writing a new file on disk is enough for the next GetModel to include it.
            File.WriteAllText(vs.File("c.xom"), "<module name=\"c\"><type name=\"text\"/></module>");
            Assert.Equal(3, Count(mgr.GetModel(), "/*/*"));

            // Text in an open editor overrides the file on disk: the model shows c2 although the
            // file still says c.
            vs.Host.Open(vs.File("c.xom"), Const.GuidQuavetiaEditorFactory).Text = "<module name=\"c2\"/>";
            Assert.Equal(1, Count(mgr.GetModel(), "/*/*[@name='c2']"));

            // With the document closed and the file deleted, the model returns to the two original
            // modules.
            vs.Host.Documents.Clear();
            File.Delete(vs.File("c.xom"));
            Assert.Equal(2, Count(mgr.GetModel(), "/*/*"));
            Assert.Equal("Model", mgr.GetProjectName());
        }

        string Text(IVsSimpleObjectList2 list, uint i)
        {
            string text;
            // Fetches the display text of item i in the given list.
            list.GetTextWithOwnership(i, VSTREETEXTOPTIONS.TTO_DEFAULT, out text);
            return text;
        }

        IVsSimpleObjectList2 Root()
        {
            IVsSimpleObjectList2 root;
            // The hierarchy list, asked for with no search criteria, is the library's top level,
            // with one item per module file.
            vs.Manager.GetList2((uint)_LIB_LISTTYPE.LLT_HIERARCHY, 0, null, out root);
            return root;
        }

        /// <summary>
        /// Receives description calls through ComProxy.Create as IVsObjectBrowserDescription3, and
        /// Texts keeps each piece in the order it arrived.
        /// </summary>
        public class Description
        {
            public List<string> Texts = new List<string>();
            public int AddDescriptionText3(string text, VSOBDESCRIPTIONSECTION section, IVsNavInfo info) { Texts.Add(text); return 0; }
        }

        [Fact]
        public void LibraryListsDefinitionsAndGoesToTheirSource()
        {
            IVsSimpleObjectList2 root = Root();
            uint count;
            root.GetItemCount(out count);
            Assert.Equal(new[] { "a", "b" }, Enumerable.Range(0, (int)count).Select(i => Text(root, (uint)i)));

            IVsSimpleObjectList2 children;
            // Asking for classes and members together lists both kinds under a: money and order.
            root.GetList2(0, (uint)(_LIB_LISTTYPE.LLT_CLASSES | _LIB_LISTTYPE.LLT_MEMBERS), 0, null, out children);
            children.GetItemCount(out count);
            Assert.Equal(new[] { "money", "order" }, Enumerable.Range(0, (int)count).Select(i => Text(children, (uint)i)));

            Description desc = new Description();
            children.FillDescription2(0, 0, ComProxy.Create<IVsObjectBrowserDescription3>(desc));
            // The kind and name come first and then the description text, with the pieces joined
            // in the order they were added.
            Assert.Equal("type money\nAn amount of the shop's money", string.Concat(desc.Texts));

            int ok;
            // Item 1 is order, which can go to its definition.
            children.CanGoToSource(1, VSOBJGOTOSRCTYPE.GS_DEFINITION, out ok);
            Assert.Equal(1, ok);
            Assert.Equal(VSConstants.S_OK, children.GoToSource(1, VSOBJGOTOSRCTYPE.GS_DEFINITION));
            Document doc = vs.Host.Documents[vs.File("a.xom")];
            Assert.Equal(Const.GuidQuavetiaEditorFactory, doc.Editor);
            Assert.Equal(3, doc.Selection.iStartLine);
            Assert.Equal(3, doc.Selection.iStartIndex);
        }

        [Fact]
        public void FilteredViewsKeepOnlyTheirListType()
        {
            IVsSimpleObjectList2 root = Root(), members, classes;
            uint count;
            root.GetItemCount(out count);
            // Filtered lists keep only their own list type: money is listed as a member and order
            // as a class.
            root.GetList2(0, (uint)_LIB_LISTTYPE.LLT_MEMBERS, 0, null, out members);
            root.GetList2(0, (uint)_LIB_LISTTYPE.LLT_CLASSES, 0, null, out classes);
            members.GetItemCount(out count);
            Assert.Equal("money", Text(members, 0));
            Assert.Equal(1u, count);
            classes.GetItemCount(out count);
            Assert.Equal("order", Text(classes, 0));
            IVsSimpleObjectList2 again;
            root.GetList2(0, (uint)_LIB_LISTTYPE.LLT_MEMBERS, 0, null, out again);
            // Asking again with the same filter returns the very same list object.
            Assert.Same(members, again);

            uint field;
            Assert.Equal(VSConstants.S_OK, classes.GetCategoryField2(0, (int)LIB_CATEGORY.LC_LISTTYPE, out field));
            Assert.Equal((uint)_LIB_LISTTYPE.LLT_CLASSES, field);
            // A category the list does not report gives E_FAIL.
            Assert.Equal(VSConstants.E_FAIL, classes.GetCategoryField2(0, (int)LIB_CATEGORY.LC_MEMBERTYPE, out field));
            // SymbolListNull asks about the list itself rather than one of its items, and the root
            // answers LLT_HIERARCHY.
            Assert.Equal(VSConstants.S_OK, root.GetCategoryField2(SymbolListNull, (int)LIB_CATEGORY.LC_LISTTYPE, out field));
            Assert.Equal((uint)_LIB_LISTTYPE.LLT_HIERARCHY, field);
        }

        /// <summary>
        /// All bits set; passed as the item index to ask about the list as a whole.
        /// </summary>
        const uint SymbolListNull = 0xffffffff;
        [Fact]
        public void ClosingTheSolutionReleasesTheModels()
        {
            // Closing the solution must unregister every library and drop every solution event
            // sink.
            vs.Host.Solution.Close();
            Assert.Empty(vs.Host.Libraries);
            Assert.Empty(vs.Host.Solution.Sinks);
        }

    }

    public class SymbolRuleTests
    {
        [Fact]
        public void NavInfoNodesEnumerateFromXml()
        {
            // The third node has no type attribute.
            XPathNavigator nav = new XPathDocument(new StringReader("<p><n name='a' type='4'/><n name='b' type='8'/><n name='c'/></p>")).CreateNavigator();
            List<IVsNavInfoNode> nodes = NavInfoNodeList.FromXml(nav.Select("//n"));
            Assert.Equal(0u, NavInfoNodeList.GetType(nodes));
            NavInfoNodeList list = new NavInfoNodeList(nodes);
            IVsNavInfoNode[] got = new IVsNavInfoNode[5];
            uint fetched;
            // After skipping one node, a request for five returns the two that remain and still
            // S_OK; only a request with nothing left returns S_FALSE.
            list.Skip(1);
            Assert.Equal(VSConstants.S_OK, list.Next(5, got, out fetched));
            Assert.Equal(2u, fetched);
            Assert.Equal(VSConstants.S_FALSE, list.Next(1, got, out fetched));
            IVsEnumNavInfoNodes clone;
            // The clone yields a first, and a's type attribute is 4.
            list.Clone(out clone);
            clone.Next(1, got, out fetched);
            uint type;
            got[0].get_Type(out type);
            Assert.Equal(4u, type);
        }

        [Fact]
        public void XPathIteratorCanBeWalkedAgain()
        {
            XPathNavigator nav = new XPathDocument(new StringReader("<p><a/><b/></p>")).CreateNavigator();
            // The wrapper knows its Count before any walking.
            XPathIterator it = new XPathIterator(nav.Select("/p/*"));
            Assert.Equal(2, it.Count);
            Assert.True(it.MoveNext() && it.MoveNext());
            Assert.False(it.MoveNext());
            Assert.Equal("b", it.Current.Name);
            // The clone starts again at the first node even though the original iterator is
            // exhausted.
            XPathNodeIterator clone = it.Clone();
            Assert.True(clone.MoveNext());
            Assert.Equal("a", clone.Current.Name);
        }

        [Fact]
        public void LocateContextResolvesAsMuchOfThePathAsItCan()
        {
            XPathNavigator nav = new XPathDocument(new StringReader("<p><a id='1'><b/></a><a id='2'/></p>")).CreateNavigator();
            string rest;
            // A fully resolved path returns the target node and an empty rest.
            Assert.Equal("b", XmlEditorHelper.LocateContext(nav, "/p/a[@id='1']/b", null, out rest).Name);
            Assert.Equal("", rest);
            // /p/a[@id='1'] exists but c does not, so the deepest node found (a) is returned and
            // rest holds the tail c/@x.
            Assert.Equal("a", XmlEditorHelper.LocateContext(nav, "/p/a[@id='1']/c/@x", null, out rest).Name);
            Assert.Equal("c/@x", rest);
            // Here the step /p/a matches two elements and resolution stops at p, leaving a/c.
            Assert.Equal("p", XmlEditorHelper.LocateContext(nav, "/p/a/c", null, out rest).Name);
            Assert.Equal("a/c", rest);
            // A relative path that matches nothing gives null and the whole path as rest.
            Assert.Null(XmlEditorHelper.LocateContext(nav, "q", null, out rest));
            Assert.Equal("q", rest);
        }
    }
}
