using System;
using Microsoft.VisualStudio.Shell.Interop;
using Quavetia.Language;
using Quavetia.Shared;
using VisualStudio.StandIn;
using Xunit;

namespace Quavetia.Tests
{
    public class LanguageTests : IDisposable
    {
        VsHost host = new VsHost();
        QuavetiaLanguagePackage language = new QuavetiaLanguagePackage();

        public LanguageTests()
        {
            License.SeatBlank();
            host.AddLanguagePackage(language);
        }

        public void Dispose()
        {
            License.Clear();
            host.MainWindow.Dispose();
        }

        [Fact]
        public void EditorPackageRegistersItsFactory()
        {
            ((IVsPackage)new QuavetiaEditorPackage()).SetSite(host);
            Assert.IsType<QuavetiaEditorFactory>(host.Editors[Const.GuidQuavetiaEditorFactory]);
        }

        [Fact]
        public void LanguagePackageCreatesTheLanguageService()
        {
            object service = language.LoadManagedClass(Const.GuidQuavetiaLanguage, new Version(1, 0), typeof(QuavetiaLanguageService));
            Assert.IsType<QuavetiaLanguageService>(service);
            // An unknown GUID yields null rather than throwing.
            Assert.Null(language.LoadManagedClass(Guid.NewGuid(), new Version(1, 0), null));
        }
    }
}
