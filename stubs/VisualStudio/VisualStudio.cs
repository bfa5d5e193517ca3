// Stand-in for Visual Studio, the host that loads Quavetia's packages, which can't be had here.
// It is a service provider that answers what the packages and the language service ask for, each
// service a small object behind a ComProxy: the DTE with a main window (a real WinForms window),
// the editor registration service, the XML language, the language package as the XML editor
// package service, and an output window pane.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio.StandIn
{
    public class VsHost : Microsoft.VisualStudio.OLE.Interop.IServiceProvider, IServiceProvider
    {
        public const int E_NOINTERFACE = unchecked((int)0x80004002);

        public Dictionary<Guid, object> Services = new Dictionary<Guid, object>();
        public Form MainWindow = new Form { Text = "Visual Studio (stand-in)", Width = 800, Height = 600 };
        public Dictionary<Guid, IVsEditorFactory> Editors = new Dictionary<Guid, IVsEditorFactory>();
        public StringBuilder Output = new StringBuilder();

        public VsHost()
        {
            Services[typeof(EnvDTE.DTE).GUID] = ComProxy.Create<EnvDTE.DTE>(new Dte(this), typeof(EnvDTE._DTE));
            Add<IVsRegisterEditors>(typeof(SVsRegisterEditors), this);
            Add<IVsOutputWindow>(typeof(SVsOutputWindow), this);
            Add<IVsActivityLog>(typeof(SVsActivityLog), this);
            Add<Microsoft.XmlEditor.IXmlLanguage>(typeof(Microsoft.XmlEditor.IXmlLanguage), new Microsoft.XmlEditor.XmlLanguageService());
        }

        /// <summary>
        /// Offers a service of the given service type, answered by the target through interface T.
        /// </summary>
        public void Add<T>(Type service, object target)
        {
            Services[service.GUID] = target is T ? target : ComProxy.Create<T>(target);
        }

        public int QueryService(ref Guid service, ref Guid riid, out IntPtr obj)
        {
            object o;
            obj = Services.TryGetValue(service, out o) ? Marshal.GetIUnknownForObject(o) : IntPtr.Zero;
            return o != null ? 0 : E_NOINTERFACE;
        }

        public object GetService(Type serviceType)
        {
            object o;
            return Services.TryGetValue(serviceType.GUID, out o) ? o : null;
        }

        // IVsRegisterEditors
        public int RegisterEditor(ref Guid editor, IVsEditorFactory factory, out uint cookie)
        {
            Editors[editor] = factory;
            cookie = (uint)Editors.Count;
            return 0;
        }

        // IVsOutputWindow with a single pane: IVsOutputWindowPane
        public int GetPane(ref Guid pane, out IVsOutputWindowPane outputPane)
        {
            outputPane = ComProxy.Create<IVsOutputWindowPane>(this);
            return 0;
        }

        // IVsActivityLog
        public int LogEntry(uint type, string source, string description)
        {
            return 0;
        }

        public int OutputStringThreadSafe(string text)
        {
            Output.Append(text);
            return 0;
        }

        public class Dte
        {
            private VsHost host;
            public Dte(VsHost host) { this.host = host; }
            public EnvDTE.Window MainWindow { get { return ComProxy.Create<EnvDTE.Window>(this); } }
            public IntPtr HWnd { get { return host.MainWindow.Handle; } }
        }
    }
}
