using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Quavetia.Language;
using Quavetia.Shared;
using VisualStudio.StandIn;
using Xunit;

namespace Quavetia.Tests
{
    public class RenameTests : IDisposable
    {
        LanguageHost vs = new LanguageHost();
        Document doc;
        IOleCommandTarget filter;

        public RenameTests()
        {
            doc = vs.Host.Open(vs.File("a.xom"), Const.GuidQuavetiaEditorFactory);
            Source source = vs.Service.GetSource(doc.View);
            // Waits for the first parse so every test starts from a parsed document.
            vs.Pump(() => source.CompletedFirstParse);
            filter = (IOleCommandTarget)doc.CommandFilter;
        }

        public void Dispose() { vs.Dispose(); }

        void CaretAt(string text)
        {
            string[] lines = doc.Text.Split('\n');
            int line = Array.FindIndex(lines, l => l.Contains(text));
            // Puts the caret one character inside the first line that contains text; the text must
            // occur, or FindIndex returns -1 and indexing throws.
            doc.SetSelection(line, lines[line].IndexOf(text) + 1, line, lines[line].IndexOf(text) + 1);
        }

        int Exec(Guid group, uint command)
        {
            return filter.Exec(ref group, command, 0, IntPtr.Zero, IntPtr.Zero);
        }

        uint Status(Guid group, uint command)
        {
            OLECMD[] cmd = { new OLECMD { cmdID = command } };
            filter.QueryStatus(ref group, 1, cmd, IntPtr.Zero);
            // cmdf holds the OLECMDF flags that QueryStatus filled in.
            return cmd[0].cmdf;
        }

        [Fact]
        public void FindReferencesListsEveryReferenceInBothFiles()
        {
            CaretAt("money\" description");
            // On a type definition the command is both supported and enabled.
            Assert.Equal((uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED), Status(VSConstants.GUID_VSStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.FindReferences));
            Exec(VSConstants.GUID_VSStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.FindReferences);
            // References come from both files, in this order: total in a.xom, then amount in
            // b.xom.
            Assert.Equal(new[] { "field total (type=\"money\")", "field amount (type=\"money\")" }, vs.Host.FoundSymbols);
        }

        void AnswerRenameDialog(string newName, bool keepOpen)
        {
            // Declared before assignment so the lambda can unsubscribe itself once it has found
            // the dialog.
            EventHandler answer = null;
            answer = (s, e) =>
            {
                RenameDialog dlg = Application.OpenForms.OfType<RenameDialog>().FirstOrDefault();
                // Idle can fire before the dialog appears, so the handler keeps waiting.
                if (dlg == null) return;
                Application.Idle -= answer;
                dlg.Controls.OfType<TextBox>().Single().Text = newName;
                dlg.Controls.OfType<CheckBox>().Single().Checked = keepOpen;
                // Setting DialogResult closes the modal dialog as if OK had been clicked.
                dlg.DialogResult = DialogResult.OK;
            };
            Application.Idle += answer;
        }

        [Fact]
        public void RenameChangesTheNameAndEveryReference()
        {
            CaretAt("money\" description");
            AnswerRenameDialog("cash", false);
            Exec(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.RENAME);
            Assert.Contains("<type name=\"cash\" description", doc.Text);
            Assert.Contains("<field name=\"total\" type=\"cash\"/>", doc.Text);
            Document other = vs.Host.Documents[vs.File("b.xom")];
            Assert.Contains("<field name=\"amount\" type=\"cash\"/>", other.Text);
            // Other type names, such as text, stay untouched.
            Assert.Contains("type=\"text\"", other.Text);
            // With keepOpen false, b.xom, which the rename opened, is closed afterwards, while
            // a.xom stays open.
            Assert.True(other.Closed);
            // the file that was not open keeps the change on disk
            Assert.Contains("<field name=\"amount\" type=\"cash\"/>", System.IO.File.ReadAllText(vs.File("b.xom")));
            Assert.False(doc.Closed);
        }

        [Fact]
        public void RenameKeepsTheOtherDocumentsOpenWhenAsked()
        {
            CaretAt("money\" description");
            AnswerRenameDialog("cash", true);
            Exec(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.RENAME);
            Assert.False(vs.Host.Documents[vs.File("b.xom")].Closed);
        }

        [Fact]
        public void RenameAndReferencesAreDisabledOffADefinition()
        {
            // On a field name rather than a definition, rename is supported but not enabled, and
            // find-references finds nothing.
            CaretAt("total");
            Assert.Equal((uint)OLECMDF.OLECMDF_SUPPORTED, Status(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.RENAME));
            Exec(VSConstants.GUID_VSStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.FindReferences);
            Assert.Empty(vs.Host.FoundSymbols);
        }

        [Fact]
        public void RenameSkipsTextThatNoLongerHoldsTheOldName()
        {
            ProjectModelManager mgr = vs.Manager;
            var model = mgr.GetModel().CreateNavigator();
            var name = model.SelectSingleNode("//*[local-name()='type']/@name");
            // The text at the name holds money, not other, so the rename leaves it alone and cash
            // never appears.
            mgr.Rename(name, "other", "cash", true);
            Assert.DoesNotContain("cash", doc.Text);
        }

        [Fact]
        public void RenameSpansGoFromLastToFirst()
        {
            ProjectModelManager.RenameInfo info = new ProjectModelManager.RenameInfo();
            info.Spans.Add(new TextSpan { iStartLine = 3, iStartIndex = 4 });
            info.Spans.Add(new TextSpan { iStartLine = 5, iStartIndex = 1 });
            info.Spans.Add(new TextSpan { iStartLine = 3, iStartIndex = 10 });
            // Spans sort by line, then by index, from last to first, so replacing text at one span
            // leaves the positions of the spans still to be edited unchanged.
            info.SortSpans();
            Assert.Equal(new[] { "5:1", "3:10", "3:4" }, info.Spans.Select(s => s.iStartLine + ":" + s.iStartIndex));
        }
    }
}
