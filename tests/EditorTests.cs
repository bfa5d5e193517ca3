using System;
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
        LanguageHost vs = new LanguageHost();

        public void Dispose() { vs.Dispose(); }

        Document Open(string name, out Source source)
        {
            Document doc = vs.Host.Open(vs.File(name), Const.GuidQuavetiaEditorFactory);
            source = vs.Service.GetSource(doc.Buffer);
            Assert.NotNull(source);
            Assert.Same(source, vs.Service.GetSource(doc.View));
            return doc;
        }

        [Fact]
        public void CheckParseReportsUnknownReferencesAndOutlines()
        {
            Source source;
            Document doc = Open("b.xom", out source);
            source.BeginParse();
            vs.Pump(() => source.GetTaskProvider().Tasks.Count > 0);
            XomDocumentTask task = (XomDocumentTask)source.GetTaskProvider().Tasks.Cast<TaskListItem>().Single();
            Assert.Equal("No type named text is defined.", task.Text);
            Assert.Equal(4, task.Span.iStartLine);
            Assert.Equal(29, task.Span.iStartIndex);

            // the object element's declaration has the collapse annotation, the module's has not
            Document.HiddenRegion obj = doc.Regions.Single(r => r.Region.tsHiddenText.iStartLine == 3);
            Assert.Equal((uint)HIDDEN_REGION_STATE.hrsDefault, obj.Region.dwState);
            Assert.Equal((uint)HIDDEN_REGION_STATE.hrsExpanded, doc.Regions.Single(r => r.Region.tsHiddenText.iStartLine == 2).Region.dwState);

            vs.Host.Documents.Clear();
            ((Microsoft.VisualStudio.Shell.Interop.IVsTaskItem)task).NavigateTo();
            Document opened = vs.Host.Documents[doc.Path];
            Assert.Equal(Const.GuidQuavetiaEditorFactory, opened.Editor);
            Assert.Equal(task.Span, opened.Selection);
        }
    }
}
