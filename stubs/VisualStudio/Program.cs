// Part of the Visual Studio stand-in: starts Quavetia's two packages the way Visual Studio does,
// and says what came back.
using System;
using System.Windows.Forms;
using Quavetia.Language;
using Quavetia.Shared;

namespace VisualStudio.StandIn
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            VsHost host = new VsHost();
            host.MainWindow.Show();
            Application.DoEvents();

            QuavetiaLanguagePackage language = new QuavetiaLanguagePackage();
            host.AddLanguagePackage(language);

            QuavetiaEditorPackage editor = new QuavetiaEditorPackage();
            ((Microsoft.VisualStudio.Shell.Interop.IVsPackage)editor).SetSite(host);
            Console.WriteLine("Quavetia editor factory registered: {0}", host.Editors.ContainsKey(Const.GuidQuavetiaEditorFactory));

            object service = language.LoadManagedClass(Const.GuidQuavetiaLanguage, new Version(1, 0), typeof(QuavetiaLanguageService));
            Console.WriteLine("Language service: {0}", service == null ? "none" : service.GetType().FullName);
        }
    }
}
