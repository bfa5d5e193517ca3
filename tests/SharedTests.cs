/*
 * Tests the shared library directly. It covers the licence check, and ProjectModel, which merges
 * .xom files into one document while keeping each node's source URI and line. FileFinder and
 * schema-set building are covered too. Data resolves sample files under the data folder next to
 * the test binaries, and GeneratorTests uses it as well. The assembly attribute turns off parallel
 * test runs, since tests share the static licence slot and the licence file location.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Quavetia.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavetia.Tests
{
    public class SharedTests
    {
        /// <summary>
        /// Built from the base directory rather than the working directory, so the data is found
        /// however the runner is started.
        /// </summary>
        internal static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);

        [Fact]
        public void LicenseIsRefusedWithoutFileAndWithAnyFile()
        {
            // An empty slot forces a lookup on disk, and with no file there the lookup throws.
            License.Clear();
            string location = new QuavetiaLicense().GetLicenseLocation();
            Exception e = Assert.ThrowsAny<Exception>(() => QuavetiaLicense.GetCurrentLicense(IntPtr.Zero));
            Assert.Contains("No Quavetia license file", e.Message);

            // Any file there, even well-formed XML, fails to decrypt; the finally block deletes it
            // so no later test finds it.
            File.WriteAllText(location, "<license/>");
            try
            {
                e = Assert.ThrowsAny<Exception>(() => QuavetiaLicense.GetCurrentLicense(IntPtr.Zero));
                Assert.Contains("cannot be decrypted", e.Message);
            }
            finally { File.Delete(location); }
        }

        [Fact]
        public void BlankLicenseEnablesBasicFeaturesOnly()
        {
            QuavetiaLicense lic = new QuavetiaLicense();
            // A blank licence enables generation and the DB schema feature but not external XSL,
            // never expires, and serialises the editor feature as enabled.
            Assert.True(lic.IsFeatureEnabled(QuavetiaLicense.Generator));
            Assert.True(lic.IsFeatureEnabled(QuavetiaLicense.NsDbSchema));
            Assert.False(lic.IsFeatureEnabled(QuavetiaLicense.ExternalXsl));
            Assert.Equal(DateTime.MaxValue, lic.ExpirationDate);
            Assert.Contains("<Feature name=\"editor\" enabled=\"True\" />", lic.ToXmlString());
        }

        [Fact]
        public void ModelCombinesFilesKeepingTheirUrisAndLines()
        {
            ProjectModel model = new ProjectModel();
            string a = Data("project/a.xom"), b = Data("project/b.xom");
            // SetFile returns true when the model changed: loading a from disk and b from text
            // both change it, and giving b the same content again returns false.
            Assert.True(model.SetFile(a, null, true));
            Assert.True(model.SetFile(b, File.ReadAllText(b), true));
            Assert.False(model.SetFile(b, null, true));

            XPathNavigator nav = model.CreateNavigator();
            XmlNamespaceManager ns = new XmlNamespaceManager(nav.NameTable);
            ns.AddNamespace("m", "urn:test:model");
            // Each file becomes one module under a quavetia-model root.
            Assert.Equal(2, nav.Select("/quavetia-model/m:module", ns).Count);
            XPathNavigator field = nav.SelectSingleNode("//m:field[@name='amount']/@type", ns);
            // Merged nodes keep their own file's URI and line, so errors can point into the right
            // file.
            Assert.Equal(new Uri(b).AbsoluteUri, field.BaseURI);
            Assert.Equal(4, ((IXmlLineInfo)field).LineNumber);
            // Each module also gets a baseUri attribute holding its file's URI.
            Assert.Equal(new Uri(a).AbsoluteUri, nav.SelectSingleNode("/*/m:module[@name='a']/@baseUri", ns).Value);

            // The reader reports the same per-node URI and line as the navigator does.
            XmlReader rdr = model.CreateReader();
            while (rdr.Read() && rdr.LocalName != "object") { }
            Assert.Equal(new Uri(a).AbsoluteUri, rdr.BaseURI);
            Assert.Equal(4, ((IXmlLineInfo)rdr).LineNumber);
            Assert.Equal(2, model.GetXmlDocument().DocumentElement.ChildNodes.Count);

            // StartVisiting followed by SetFile marks a as still present; RemoveUnvisited then
            // drops b and returns true because the model changed.
            model.StartVisiting();
            model.SetFile(a, null, true);
            Assert.True(model.RemoveUnvisited());
            Assert.Equal(1, model.CreateNavigator().Select("/*/*").Count);
        }

        [Fact]
        public void IllFormedFileIsLeftOutOfTheModel()
        {
            ProjectModel model = new ProjectModel();
            string a = Data("project/a.xom");
            // With the last argument true, ill-formed text raises an XmlException that carries the
            // file's URI; with it false, the call returns true and the file drops out of the
            // model.
            XmlException e = Assert.Throws<XmlException>(() => model.SetFile(a, "<module><type></module>", true));
            Assert.Equal(new Uri(a).AbsoluteUri, e.SourceUri);
            Assert.True(model.SetFile(a, "<module", false));
            Assert.Equal(0, model.CreateNavigator().Select("/*/*").Count);
            // With null text, a's stored ill-formed state counts as invalid; supplied text is
            // judged as given, but b.xom, never added to this model, is reported invalid even for
            // good text.
            Assert.False(model.IsFileValid(a, null));
            Assert.True(model.IsFileValid(a, "<module/>"));
            Assert.False(model.IsFileValid(Data("project/b.xom"), "<module/>"));
            Assert.Equal(a, ProjectModel.GetFileName(new Uri(a).AbsoluteUri));
            Assert.Equal("file://none", ProjectModel.GetFileName("file://none"));
        }

        [Fact]
        public void FileFinderFindsFilesAndPatterns()
        {
            // Semicolons separate entries: the wildcard expands, and the missing none.xsd is
            // skipped without failing the task.
            FileFinder finder = new FileFinder { Path = Data("project/*.xom") + ";" + Data("project/model.xsd") + ";" + Data("none.xsd") };
            Assert.True(finder.Execute());
            Assert.Equal(new[] { "a.xom", "b.xom", "model.xsd" }, finder.Files.Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void SchemaSetReportsEachSchemaAndFailures()
        {
            var calls = new System.Collections.Generic.List<string>();
            var set = XmlSchemaInfoProvider.BuildSchemaSet(new[] { Data("project/model.xsd"), Data("missing.xsd") },
                (s, e) => calls.Add(Path.GetFileName(s) + (e == null ? "" : ":failed")), null);
            // The callback is called with each schema path and again with an error when loading
            // fails, and the set still compiles from what loaded.
            Assert.Equal(new[] { "model.xsd", "missing.xsd", "missing.xsd:failed" }, calls);
            Assert.True(set.IsCompiled);
            // All three global elements come from model.xsd, the only schema that loaded.
            Assert.Equal(3, set.GlobalElements.Count);
        }
    }
}
