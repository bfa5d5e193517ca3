// Stand-in for Visual Studio, the host that loads Quavetia's packages, which can't be had here.
// It is a service provider that answers what the packages and the language service ask for, each
// service a small object behind a ComProxy: the DTE with a main window (a real WinForms window),
// the editor registration service, the XML language, the language package as the XML editor
// package service, an output window pane, the solution, the running document table, the object
// manager and the opening of documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualStudio;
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
        public VsSolution Solution = new VsSolution();
        public Dictionary<string, Document> Documents = new Dictionary<string, Document>();
        public Dictionary<uint, IVsSimpleLibrary2> Libraries = new Dictionary<uint, IVsSimpleLibrary2>();
        /// <summary>The symbols that the last object search found (the Find Symbol Results window).</summary>
        public List<string> FoundSymbols = new List<string>();
        /// <summary>The language service of the documents opened with another editor than the XML one.</summary>
        public Microsoft.VisualStudio.TextManager.Interop.IVsLanguageInfo Language;

        public VsHost()
        {
            // the thread that makes the host is Visual Studio's UI thread, as the shell tells the SDK
            typeof(Microsoft.VisualStudio.Shell.ThreadHelper).GetMethod("SetUIThread",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            GC.KeepAlive(MainWindow.Handle);
            // and this host is the SDK's global service provider
            typeof(Microsoft.VisualStudio.Shell.ServiceProvider).GetField("globalProvider",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, new Microsoft.VisualStudio.Shell.ServiceProvider(this));
            Services[typeof(EnvDTE.DTE).GUID] = ComProxy.Create<EnvDTE.DTE>(new Dte(this), typeof(EnvDTE._DTE));
            Add<IVsRegisterEditors>(typeof(SVsRegisterEditors), this);
            Add<IVsOutputWindow>(typeof(SVsOutputWindow), this);
            Add<IVsActivityLog>(typeof(SVsActivityLog), this);
            Add<IVsSolution>(typeof(SVsSolution), Solution);
            Services[typeof(SVsRunningDocumentTable).GUID] = ComProxy.Create<IVsRunningDocumentTable>(this, typeof(IVsRunningDocumentTable4));
            Add<IVsObjectManager2>(typeof(SVsObjectManager), this);
            Add<IVsFindSymbol>(typeof(SVsObjectSearch), this);
            Add<IVsUIShellOpenDocument>(typeof(SVsUIShellOpenDocument), this);
            Add<Microsoft.Internal.VisualStudio.Shell.Interop.IVsInvokerPrivate>(typeof(Microsoft.Internal.VisualStudio.Shell.Interop.SVsUIThreadInvokerPrivate), this);
            Add<IVsTaskList>(typeof(SVsErrorList), this);
            Add<IVsTaskList>(typeof(SVsTaskList), this);
            Services[typeof(Microsoft.VisualStudio.TextManager.Interop.SVsTextManager).GUID] = ComProxy.CreateForAny<Microsoft.VisualStudio.TextManager.Interop.IVsTextManager>(this);
            Add<ILocalRegistry4>(typeof(SLocalRegistry), this);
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

        public int OutputStringThreadSafe(string text)
        {
            Output.Append(text);
            return 0;
        }

        /// <summary>
        /// Visual Studio's idle time, in which the language service runs the work queued for the
        /// main thread, such as the handling of parse results.
        /// </summary>
        public void Idle()
        {
            Application.DoEvents();
            Microsoft.VisualStudio.Package.LanguageService service = Language as Microsoft.VisualStudio.Package.LanguageService;
            if (service != null) service.OnIdle(true);
        }

        /// <summary>
        /// Offers the language package as the XML editor package, and as the package that sites
        /// the language service, and sites it.
        /// </summary>
        public void AddLanguagePackage(Microsoft.XmlEditor.Package package)
        {
            Registration.RegisterLanguageServices(package.GetType());
            Services[typeof(Microsoft.XmlEditor.Package).GUID] = package;
            Services[typeof(Microsoft.VisualStudio.Shell.Package).GUID] = package;
            ((IVsPackage)package).SetSite(this);
        }

        /// <summary>
        /// Adds a project over a folder to the solution.
        /// </summary>
        public VsProject AddProject(string name, string folder)
        {
            VsProject project = new VsProject(name, Path.GetFullPath(folder));
            Solution.Projects.Add(project);
            return project;
        }

        /// <summary>
        /// Opens a document (a file path or URI) in the given editor, or gives the open one.
        /// </summary>
        public Document Open(string file, Guid editor)
        {
            string path = FullPath(file);
            Document doc;
            if (!Documents.TryGetValue(path, out doc) || doc.Closed)
            {
                VsProject project = Solution.Projects.FirstOrDefault(p => path.StartsWith(p.Folder + Path.DirectorySeparatorChar));
                Documents[path] = doc = new Document(path, File.ReadAllText(path), editor, project == null ? null : project.Hierarchy);
                Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindowManager manager;
                if (Language != null && editor != Microsoft.XmlEditor.Package.XmlTextEditorGuid
                    && Language.GetCodeWindowManager(doc.CodeWindow, out manager) == 0)
                {
                    manager.AddAdornments();
                    // the view of the document just opened is the active one
                    ((Microsoft.VisualStudio.Package.LanguageService)Language).OnActiveViewChanged(doc.View);
                }
            }
            return doc;
        }

        private static string FullPath(string file)
        {
            Uri uri;
            return Path.GetFullPath(Uri.TryCreate(file, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : file);
        }

        private Document OpenDocument(string file)
        {
            Document doc;
            return Documents.TryGetValue(FullPath(file), out doc) && !doc.Closed ? doc : null;
        }

        // IVsRunningDocumentTable and IVsRunningDocumentTable4, whose cookies are 1 + the index of the document
        public bool IsMonikerValid(string file)
        {
            return OpenDocument(file) != null;
        }

        public uint GetDocumentCookie(string file)
        {
            return (uint)Documents.Values.ToList().IndexOf(OpenDocument(file)) + 1;
        }

        public void GetDocumentHierarchyItem(uint cookie, out IVsHierarchy hierarchy, out uint item)
        {
            hierarchy = Documents.Values.ElementAt((int)cookie - 1).Hierarchy;
            item = 1;
        }

        public int FindAndLockDocument(uint lockType, string file, out IVsHierarchy hierarchy, out uint item, out IntPtr docData, out uint cookie)
        {
            Document doc = OpenDocument(file);
            hierarchy = doc == null ? null : doc.Hierarchy;
            item = cookie = 0;
            docData = doc == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(doc.Buffer);
            return doc == null ? 1 : 0;
        }

        /// <summary>The root of the stand-in's registry settings, under the current user.</summary>
        public const string RegistryRoot = @"Software\Microsoft\VisualStudio\StandIn";

        // ILocalRegistry4
        public int GetLocalRegistryRootEx(uint type, out uint handle, out string root)
        {
            handle = 0x80000001; // HKEY_CURRENT_USER
            root = RegistryRoot;
            return 0;
        }

        // IVsFindSymbol: asks the library of the given scope for the list of what it finds
        public int DoSearch(ref Guid scope, VSOBSEARCHCRITERIA2[] criteria)
        {
            FoundSymbols.Clear();
            foreach (IVsSimpleLibrary2 library in Libraries.Values)
            {
                Guid guid;
                IVsSimpleObjectList2 list;
                uint count;
                if (library.GetGuid(out guid) != 0 || guid != scope
                    || library.GetList2((uint)_LIB_LISTTYPE.LLT_REFERENCES, (uint)_LIB_LISTFLAGS.LLF_USESEARCHFILTER, criteria, out list) != 0
                    || list == null || list.GetItemCount(out count) != 0)
                    continue;
                for (uint i = 0; i < count; i++)
                {
                    string text;
                    list.GetTextWithOwnership(i, VSTREETEXTOPTIONS.TTO_DEFAULT, out text);
                    FoundSymbols.Add(text);
                }
            }
            return 0;
        }

        // IVsHiddenTextManager: each document has its session
        public int GetHiddenTextSession(object buffer, out Microsoft.VisualStudio.TextManager.Interop.IVsHiddenTextSession session)
        {
            Document doc = Documents.Values.FirstOrDefault(d => d.Buffer == buffer);
            session = doc == null ? null : doc.HiddenTextSession;
            return doc == null ? VSConstants.E_FAIL : 0;
        }

        // the UI thread's invoker: runs the call on the UI thread, which takes it in its idle time
        public int Invoke(Microsoft.Internal.VisualStudio.Shell.Interop.IVsInvokablePrivate invokable)
        {
            return (int)MainWindow.Invoke(new Func<int>(invokable.Invoke));
        }

        // IVsTaskList of the error list, whose providers' tasks are read by the providers' owners here
        public int RegisterTaskProvider(IVsTaskProvider provider, out uint cookie)
        {
            cookie = 1;
            return 0;
        }

        public int RefreshTasks(uint cookie) { return 0; }

        // IVsTextManager2: the user's text editor options, at Visual Studio's defaults
        public int GetUserPreferences2(Microsoft.VisualStudio.TextManager.Interop.VIEWPREFERENCES2[] view, Microsoft.VisualStudio.TextManager.Interop.FRAMEPREFERENCES2[] frame,
            Microsoft.VisualStudio.TextManager.Interop.LANGPREFERENCES2[] language, Microsoft.VisualStudio.TextManager.Interop.FONTCOLORPREFERENCES2[] colors)
        {
            if (language != null && language.Length > 0)
            {
                language[0].fAutoListMembers = 1;
                language[0].fAutoListParams = 1;
                language[0].IndentStyle = Microsoft.VisualStudio.TextManager.Interop.vsIndentStyle.vsIndentStyleSmart;
                language[0].uTabSize = language[0].uIndentSize = 4;
            }
            return 0;
        }

        // connection points of the text manager's events, which are not raised here
        public void FindConnectionPoint(ref Guid events, out Microsoft.VisualStudio.OLE.Interop.IConnectionPoint point)
        {
            point = ComProxy.CreateForAny<Microsoft.VisualStudio.OLE.Interop.IConnectionPoint>(this);
        }

        public void Advise(object sink, out uint cookie) { cookie = 1; }

        // IVsObjectManager2
        public int RegisterSimpleLibrary(IVsSimpleLibrary2 library, out uint cookie)
        {
            Libraries[cookie = (uint)Libraries.Count + 1] = library;
            return 0;
        }

        public int UnregisterLibrary(uint cookie)
        {
            Libraries.Remove(cookie);
            return 0;
        }

        // IVsUIShellOpenDocument
        public int MapLogicalView(ref Guid editor, ref Guid logicalView, out string physicalView)
        {
            physicalView = null;
            return 0;
        }

        public int IsSpecificDocumentViewOpen(IVsUIHierarchy hierarchy, uint item, string file, ref Guid editor, string physicalView,
            uint flags, out IVsUIHierarchy openHierarchy, out uint openItem, out IVsWindowFrame frame)
        {
            Document doc = OpenDocument(file);
            openHierarchy = doc == null ? null : (IVsUIHierarchy)doc.Hierarchy;
            openItem = 1;
            frame = doc != null && doc.Editor == editor ? doc.Frame : null;
            return frame == null ? 1 : 0;
        }

        public int OpenDocumentViaProjectWithSpecific(string file, uint flags, ref Guid editor, string physicalView, ref Guid logicalView,
            out Microsoft.VisualStudio.OLE.Interop.IServiceProvider provider, out IVsUIHierarchy hierarchy, out uint item, out IVsWindowFrame frame)
        {
            Document doc = Open(file, editor);
            provider = this;
            hierarchy = (IVsUIHierarchy)doc.Hierarchy;
            item = 1;
            frame = doc.Frame;
            return 0;
        }

        public int IsDocumentOpen(IVsUIHierarchy hierarchy, uint item, string file, ref Guid logicalView, uint flags,
            out IVsUIHierarchy openHierarchy, uint[] openItem, out IVsWindowFrame frame, out int open)
        {
            Document doc = OpenDocument(file);
            openHierarchy = doc == null ? null : (IVsUIHierarchy)doc.Hierarchy;
            frame = doc == null ? null : doc.Frame;
            open = doc == null ? 0 : 1;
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
