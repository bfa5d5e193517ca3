using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Quavetia.Language;
using Quavetia.Shared;
using VisualStudio.StandIn;
using Xunit;

namespace Quavetia.Tests
{
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates the class once per test, so each test gets a fresh host, and Dispose
        /// releases it.
        /// </summary>
        LanguageHost vs = new LanguageHost();

        public void Dispose() { vs.Dispose(); }

        Document Open(string name, out Source source)
        {
            // Opens the document with the Quavetia editor factory rather than the default editor,
            // so the view is wired to this language service.
            Document doc = vs.Host.Open(vs.File(name), Const.GuidQuavetiaEditorFactory);
            source = vs.Service.GetSource(doc.View);
            // An out parameter cannot be captured by a lambda, so the pump condition reads a local
            // copy instead.
            Source src = source;
            // Tasks and hidden regions only exist after the first parse, so every test waits here
            // before asserting.
            vs.Pump(() => src.CompletedFirstParse);
            return doc;
        }

        [Fact]
        public void CheckParseReportsUnknownReferencesAndOutlines()
        {
            Source source;
            Document doc = Open("b.xom", out source);
            // Single also asserts that the first parse produced exactly one task.
            XomDocumentTask task = (XomDocumentTask)source.GetTaskProvider().Tasks.Cast<TaskListItem>().Single();
            Assert.Equal("No type named text is defined.", task.Text);
            Assert.Equal(4, task.Span.iStartLine);
            Assert.Equal(29, task.Span.iStartIndex);

            // the object element's declaration has the collapse annotation, the module's has not
            Document.HiddenRegion obj = doc.Regions.Single(r => r.Region.tsHiddenText.iStartLine == 3);
            Assert.Equal((uint)HIDDEN_REGION_STATE.hrsDefault, obj.Region.dwState);
            Assert.Equal((uint)HIDDEN_REGION_STATE.hrsExpanded, doc.Regions.Single(r => r.Region.tsHiddenText.iStartLine == 2).Region.dwState);

            // a character typed into a reference makes a new error, which the next idle parse reports
            CaretAfter(doc, "\"money");
            // Typing 's' after "money" turns the reference into "moneys".
            Exec(doc, Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.TYPECHAR, 's');
            // Waits for the idle reparse: the count becomes two, the earlier "text" error plus the
            // new one.
            vs.Pump(() => source.GetTaskProvider().Tasks.Count == 2);
            Assert.Contains("No type named moneys is defined.", source.GetTaskProvider().Tasks.Cast<TaskListItem>().Select(t => t.Text));
            task = source.GetTaskProvider().Tasks.Cast<XomDocumentTask>().Single(t => t.Text.Contains("text"));

            // With the open documents cleared, the lookup that follows only succeeds if NavigateTo
            // opened the file again.
            vs.Host.Documents.Clear();
            ((Microsoft.VisualStudio.Shell.Interop.IVsTaskItem)task).NavigateTo();
            Document opened = vs.Host.Documents[doc.Path];
            Assert.Equal(Const.GuidQuavetiaEditorFactory, opened.Editor);
            // Navigation selects exactly the span stored on the task.
            Assert.Equal(task.Span, opened.Selection);
        }

        /// <summary>
        /// Parses the document for the given reason at the position of the text's first occurrence.
        /// </summary>
        AuthoringScope Parse(Document doc, string at, ParseReason reason, out int line, out int col)
        {
            string[] lines = doc.Text.Split('\n');
            // FindIndex gives -1 when no line contains the text, and the indexing on the next line
            // then throws, so callers must pass text that exists.
            line = Array.FindIndex(lines, l => l.Contains(at));
            // The column is one past where the match starts, so for a text that begins with a
            // quote it lands on the first character of the word: a match at index 28 gives column
            // 29.
            col = lines[line].IndexOf(at) + 1;
            // The last argument asks for a synchronous parse, so the returned scope can be queried
            // at once.
            return vs.Service.ParseSource(new ParseRequest(line, col, new TokenInfo(), doc.Text, doc.Path, reason, doc.View,
                new AuthoringSink(reason, line, col, 100), true));
        }

        /// <summary>
        /// Sends a command of the editor's command set to the view, as Visual Studio does.
        /// </summary>
        static void Exec(Document doc, Microsoft.VisualStudio.VSConstants.VSStd2KCmdID command, char c = '\0')
        {
            Guid cmdSet = Microsoft.VisualStudio.VSConstants.VSStd2K;
            // 32 bytes is large enough to hold a VARIANT on either 32-bit or 64-bit processes.
            IntPtr input = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(32);
            // The typed character is passed as a 16-bit unsigned VARIANT, the form TYPECHAR
            // carries its character in.
            System.Runtime.InteropServices.Marshal.GetNativeVariantForObject((ushort)c, input);
            ((Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget)doc.CommandFilter).Exec(ref cmdSet, (uint)command, 0, input, IntPtr.Zero);
        }

        void CaretAfter(Document doc, string text)
        {
            string[] lines = doc.Text.Split('\n');
            int line = Array.FindIndex(lines, l => l.Contains(text));
            // Sets an empty selection, which is the caret, just past the first match: "\"mo" found
            // at index 28 puts it at column 31.
            doc.SetSelection(line, lines[line].IndexOf(text) + text.Length, line, lines[line].IndexOf(text) + text.Length);
        }

        [Fact]
        public void CompletionOffersDefinitionsAndCommitsWithQualifier()
        {
            Source source;
            Document doc = Open("b.xom", out source);
            CaretAfter(doc, "\"mo");
            Exec(doc, Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.COMPLETEWORD);
            // The completion window appears asynchronously, so the test waits for it.
            vs.Pump(() => doc.Completion != null);
            Declarations decls = source.CompletionSet.Declarations;
            Assert.IsType<QuavetiaDeclarations>(decls);
            Assert.Equal(1, decls.GetCount());
            Assert.Equal("money", decls.GetName(0));
            Assert.Equal("An amount of the shop's money", decls.GetDescription(0));
            TextSpan extent = new TextSpan();
            // Only the part after the last dot is replaced, so committing "money" onto "acme.mo"
            // keeps the qualifier and yields "acme.money".
            Assert.Equal("acme.money", decls.OnCommit(doc.View, "acme.mo", '\0', 0, ref extent));

            // the name attribute refers to nothing, so the XML editor's own (none) stand
            int line, col;
            Assert.Null(Parse(doc, "\"amount", ParseReason.CompleteWord, out line, out col)
                .GetDeclarations(doc.View, line, col, new TokenInfo(), ParseReason.CompleteWord));
        }

        [Fact]
        public void QuickInfoGivesTheDefinitionsDescription()
        {
            Source source;
            Document doc = Open("b.xom", out source);
            // Opening a second document makes its parse the most recent one.
            Open("a.xom", out source);
            int line, col;
            TextSpan span;
            // after the other document's parse, the answer still comes from this document's own parse
            Assert.Equal("An amount of the shop's money", Parse(doc, "\"money", ParseReason.QuickInfo, out line, out col).GetDataTipText(line, col, out span));
            // The tip span starts at the parse column and covers five characters, exactly the word
            // "money" inside the quotes.
            Assert.Equal(new TextSpan { iStartLine = line, iStartIndex = col, iEndLine = line, iEndIndex = col + 5 }, span);
            // "text" names no definition, so there is no tip to show.
            Assert.Null(Parse(doc, "\"text", ParseReason.QuickInfo, out line, out col).GetDataTipText(line, col, out span));
        }

        [Fact]
        public void GoToDefinitionLandsOnTheDefinitionInTheOtherFile()
        {
            Source source;
            Document doc = Open("b.xom", out source);
            int line, col;
            TextSpan span;
            // Goto returns no URL; it navigates as a side effect, opening the defining file in the
            // Quavetia editor.
            Assert.Null(Parse(doc, "\"money", ParseReason.Goto, out line, out col)
                .Goto(Microsoft.VisualStudio.VSConstants.VSStd97CmdID.GotoDefn, doc.View, line, col, out span));
            Document target = vs.Host.Documents[vs.File("a.xom")];
            Assert.Equal(Const.GuidQuavetiaEditorFactory, target.Editor);
            Assert.Equal(new TextSpan { iStartLine = 2, iStartIndex = 3, iEndLine = 2, iEndIndex = 3 }, target.Selection);
        }

        [Fact]
        public void CollapseToDefinitionsCollapsesTheAnnotatedElements()
        {
            Source source;
            Document doc = Open("b.xom", out source);
            Document.HiddenRegion obj = doc.Regions.Single(r => r.Region.tsHiddenText.iStartLine == 3);
            // Expanding first makes the later collapse observable, since the region opens
            // collapsed.
            obj.SetState((uint)HIDDEN_REGION_STATE.hrsExpanded, 0);
            vs.Service.CollapseToDefinitions(doc.Buffer, null);
            vs.Pump(() => obj.Region.dwState == (uint)HIDDEN_REGION_STATE.hrsDefault);
            // On failure the message shows the host's output window text.
            Assert.True(obj.Region.dwState == (uint)HIDDEN_REGION_STATE.hrsDefault, vs.Host.Output.ToString());
            // The module region carries no collapse annotation, so it stays expanded.
            Assert.Equal((uint)HIDDEN_REGION_STATE.hrsExpanded, doc.Regions.Single(r => r.Region.tsHiddenText.iStartLine == 2).Region.dwState);
        }

        [Fact]
        public void AProjectRegisteredAfterTheSolutionClosedHasItsOwnSchemas()
        {
            Source source;
            Open("b.xom", out source);
            // Closing the solution makes the next registration happen after the solution is gone.
            vs.Host.Solution.Close();

            // the other project's schema also collapses the module, and is older than the first set
            string folder = Path.Combine(vs.Folder, "other"), schema = Path.Combine(folder, "other.xsd");
            Directory.CreateDirectory(folder);
            File.Copy(vs.File("b.xom"), Path.Combine(folder, "b.xom"));
            File.WriteAllText(schema, File.ReadAllText(vs.File("model.xsd"))
                .Replace("<xs:element name=\"module\">", "<xs:element name=\"module\"><xs:annotation><xs:appinfo><q:outline-definition collapse=\"true\"/></xs:appinfo></xs:annotation>"));
            // Backdating the schema means the assertion cannot pass just because this schema is
            // the newest one.
            File.SetLastWriteTime(schema, DateTime.Now.AddDays(-1));
            VsProject project = vs.Host.AddProject("Other", folder);
            // The project registers its own schemas with a wildcard over the .xsd files in its
            // folder.
            vs.Service.RegisterProject(project.Hierarchy, project.Guid, Path.Combine(folder, "*.xsd"));

            Document doc = Open("other/b.xom", out source);
            Assert.Equal((uint)HIDDEN_REGION_STATE.hrsDefault, doc.Regions.Single(r => r.Region.tsHiddenText.iStartLine == 2).Region.dwState);
        }

        [Fact]
        public void TypingADotStartsMemberCompletionAndCompletionSuppressesSmartIndent()
        {
            Source source;
            Document doc = Open("b.xom", out source);
            // "acme" is the qualifier, so typing a dot after it asks for that namespace's members.
            doc.Text = doc.Text.Replace("type=\"text\"", "type=\"acme\"");
            CaretAfter(doc, "\"acme");
            QuavetiaViewFilter filter = (QuavetiaViewFilter)doc.CommandFilter;
            Exec(doc, Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.TYPECHAR, '.');
            vs.Pump(() => doc.Completion != null);
            // A single member is offered, since only money is defined under acme.
            Assert.Equal(1, doc.Completion.GetCount());

            // a completion suppresses smart indent until the next command is done
            System.Reflection.FieldInfo suppressed = typeof(QuavetiaViewFilter).GetField("disableSmartIndent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            source.CompletionSet.Declarations.OnAutoComplete(doc.View, "money", '\0', 0);
            Assert.True((bool)suppressed.GetValue(filter));
            // While suppressed, the filter declines to handle smart indent.
            Assert.False(filter.HandleSmartIndent());
            Exec(doc, Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.TYPECHAR, '.');
            // Any following command clears the suppression.
            Assert.False((bool)suppressed.GetValue(filter));
        }

        static TextSpan Span(int line, int start, int end) { return new TextSpan { iStartLine = line, iStartIndex = start, iEndLine = line, iEndIndex = end }; }

        [Fact]
        public void OutliningSinkPlacesErrorsOnTheNamedPart()
        {
            string text = "<module>\n  <field name=\"amount\" type=\"money\"/>\n</module>";
            OutliningSink sink = new OutliningSink(vs.Service, new AuthoringSink(ParseReason.Check, 0, 0, 100), null, 100);
            sink.ProcessOutlineRegions(Microsoft.XmlEditor.XmlDocument.Parse(text, null, null, null), false);
            System.Xml.XPath.XPathNavigator nav = new System.Xml.XPath.XPathDocument(new System.IO.StringReader(text)).CreateNavigator();
            System.Xml.XPath.XPathNavigator field = nav.SelectSingleNode("//field"), type = nav.SelectSingleNode("//@type");
            // Each call picks a part of the node: the element's name, the element itself for
            // Value, the attribute's value, or the whole attribute.
            sink.AddError(field, "element name", ErrorSeverity.Error, ErrorPart.Name);
            sink.AddError(field, "element", ErrorSeverity.Warning, ErrorPart.Value);
            sink.AddError(type, "attribute value", ErrorSeverity.Error, ErrorPart.Value);
            sink.AddError(type, "attribute", ErrorSeverity.Error, ErrorPart.All);

            // The sink keeps its errors in a private ArrayList inherited from AuthoringSink; each
            // entry's context and severity fields are then read by name.
            var nodes = ((System.Collections.ArrayList)typeof(AuthoringSink).GetField("errors", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sink)).Cast<object>().ToList();
            Func<string, System.Collections.Generic.IEnumerable<object>> value = name => nodes.Select(e => e.GetType().GetField(name).GetValue(e));
            // Expected order matches the order of the AddError calls.
            Assert.Equal(new[] { Span(1, 3, 8), Span(1, 2, 37), Span(1, 29, 34), Span(1, 23, 35) }, value("context").Cast<TextSpan>());
            // the warning is reported as an error too, as the sink reports everything
            Assert.All(value("severity"), s => Assert.Equal(Severity.Error, (Severity)s));
        }

        [Fact]
        public void BestMatchFollowsTheSortedNamesAfterTheLastDot()
        {
            QuavetiaDeclarations decls = new QuavetiaDeclarations(vs.Service);
            var nav = new System.Xml.XPath.XPathDocument(new System.IO.StringReader("<d><m name='beta'/><m name='alpine'/><m name='Alpha'/></d>")).CreateNavigator();
            decls.AddMembers(nav.Select("//m"));
            int index;
            bool unique;
            // The sorted order is Alpha, alpine, beta, so "al" selects index 0 but matches two
            // names and is not unique.
            decls.GetBestMatch("al", out index, out unique);
            Assert.Equal(0, index);
            Assert.False(unique);
            // Matching ignores case: "ALPI" selects only alpine at index 1.
            decls.GetBestMatch("ALPI", out index, out unique);
            Assert.Equal(1, index);
            Assert.True(unique);
            // Only the text after the last dot, "be", is matched.
            decls.GetBestMatch("acme.be", out index, out unique);
            Assert.Equal("beta", decls.GetName(index));
            Assert.True(unique);
            // No name starts with "zz", so the index is -1.
            decls.GetBestMatch("zz", out index, out unique);
            Assert.Equal(-1, index);
            Assert.False(unique);
        }
    }
}
