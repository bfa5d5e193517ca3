using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Shell.Interop;
using Quavetia.Language;
using Quavetia.Shared;
using VisualStudio.StandIn;

namespace Quavetia.Tests
{
    /// <summary>
    /// The Visual Studio stand-in with the language package sited, the language service created as
    /// LoadManagedClass does, and a project over a copy of the test project, behind the licence.
    /// </summary>
    public class LanguageHost : IDisposable
    {
        public VsHost Host = new VsHost();
        public QuavetiaLanguagePackage Package = new QuavetiaLanguagePackage();
        public QuavetiaLanguageService Service;
        public VsProject Project;
        /// <summary>
        /// A new GUID per instance keeps parallel or leftover runs from sharing files.
        /// </summary>
        public string Folder = Path.Combine(Path.GetTempPath(), "quavetia-" + Guid.NewGuid().ToString("N"));

        public LanguageHost()
        {
            License.SeatBlank();
            string xslHome = (string)typeof(QuavetiaLanguageService).GetField("XslHome", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The variable name is the text between the first two percent signs of XslHome.
            Environment.SetEnvironmentVariable(xslHome.Split('%')[1], AppDomain.CurrentDomain.BaseDirectory);
            Host.AddLanguagePackage(Package);
            Service = (QuavetiaLanguageService)Package.LoadManagedClass(Const.GuidQuavetiaLanguage, new Version(1, 0), typeof(QuavetiaLanguageService));
            // The service is sited before the host is given it as its language.
            Service.SetSite(Host);
            Host.Language = Service;

            Directory.CreateDirectory(Folder);
            foreach (string f in Directory.GetFiles(SharedTests.Data("project")))
                System.IO.File.Copy(f, Path.Combine(Folder, Path.GetFileName(f)));
            Project = Host.AddProject("Model", Folder);
            // Registers every .xsd file in the copied folder through a wildcard path.
            Service.RegisterProject(Project.Hierarchy, Project.Guid, Path.Combine(Folder, "*.xsd"));
        }

        /// <summary>
        /// Lets the language service's parse results come in, until the condition holds.
        /// </summary>
        public void Pump(Func<bool> until)
        {
            // Checks the condition before each idle pass and sleeps 20 ms between passes. After 10
            // seconds it returns without error, so callers must test the condition again.
            for (DateTime end = DateTime.Now.AddSeconds(10); !until() && DateTime.Now < end; System.Threading.Thread.Sleep(20))
                Host.Idle();
        }

        public string File(string name) { return Path.Combine(Folder, name); }

        /// <summary>
        /// Single throws unless the host holds exactly one library.
        /// </summary>
        public ProjectModelManager Manager { get { return (ProjectModelManager)Host.Libraries.Values.Single(); } }

        public void Dispose()
        {
            License.Clear();
            Host.MainWindow.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
