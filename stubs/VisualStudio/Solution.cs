// Part of the Visual Studio stand-in: a solution of projects over folders of files, the running
// document table, the object manager, and documents opened in an editor (one object is the text
// buffer, its text view and its window frame).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VisualStudio.StandIn
{
    /// <summary>
    /// The solution (IVsSolution) with its events and projects.
    /// </summary>
    public class VsSolution
    {
        public List<VsProject> Projects = new List<VsProject>();
        public Dictionary<uint, IVsSolutionEvents> Sinks = new Dictionary<uint, IVsSolutionEvents>();
        private uint lastCookie;

        public int AdviseSolutionEvents(IVsSolutionEvents sink, out uint cookie)
        {
            Sinks[cookie = ++lastCookie] = sink;
            return 0;
        }

        public int UnadviseSolutionEvents(uint cookie)
        {
            Sinks.Remove(cookie);
            return 0;
        }

        public int GetProjectEnum(uint flags, ref Guid type, out IEnumHierarchies projects)
        {
            // The flags and type are ignored here, so every project is listed, where Visual Studio
            // filters the projects by them.
            projects = ComProxy.Create<IEnumHierarchies>(new Enumerator(Projects.Select(p => p.Hierarchy).ToList()));
            return 0;
        }

        public int GetGuidOfProject(IVsHierarchy hierarchy, out Guid guid)
        {
            VsProject p = Projects.FirstOrDefault(x => ComProxy.TargetOf(hierarchy) == x);
            guid = p == null ? Guid.Empty : p.Guid;
            return p == null ? VSConstants.E_INVALIDARG : 0;
        }

        /// <summary>
        /// Closes the solution, telling those who listen.
        /// </summary>
        public void Close()
        {
            // Only OnBeforeCloseSolution is raised in this stub; Visual Studio also raises
            // OnQueryCloseSolution, OnAfterCloseSolution and the close events of each project.
            foreach (IVsSolutionEvents sink in Sinks.Values.ToList())
                sink.OnBeforeCloseSolution(null);
            Projects.Clear();
        }

        private class Enumerator
        {
            private List<IVsHierarchy> items;
            private int next;

            public Enumerator(List<IVsHierarchy> items) { this.items = items; }

            public int Next(uint count, IVsHierarchy[] result, out uint fetched)
            {
                fetched = 0;
                while (fetched < count && next < items.Count) result[fetched++] = items[next++];
                return fetched == count ? 0 : 1;
            }
        }
    }

    /// <summary>
    /// A project over a folder: its hierarchy and its automation object (EnvDTE.Project), whose
    /// items are the folder's files, each with an IncludeInModel property.
    /// </summary>
    public class VsProject
    {
        public Guid Guid = Guid.NewGuid();
        public string Name;
        public string Folder;
        public IVsHierarchy Hierarchy;

        public VsProject(string name, string folder)
        {
            Name = name;
            Folder = folder;
            Hierarchy = ComProxy.Create<IVsHierarchy>(this, typeof(IVsUIHierarchy));
        }

        public int GetProperty(uint item, int prop, out object value)
        {
            // The item is ignored and only ExtObject and Name are answered; any other property
            // gives E_INVALIDARG here, where Visual Studio's hierarchy answers many.
            value = prop == (int)__VSHPROPID.VSHPROPID_ExtObject ? ComProxy.Create<EnvDTE.Project>(this)
                  : prop == (int)__VSHPROPID.VSHPROPID_Name ? Name : null;
            return value == null ? VSConstants.E_INVALIDARG : 0;
        }

        public EnvDTE.ProjectItems ProjectItems
        {
            get { return ComProxy.Create<EnvDTE.ProjectItems>(new Items(Directory.GetFiles(Folder).OrderBy(f => f).ToList())); }
        }

        public class Items
        {
            private List<string> files;
            public Items(List<string> files) { this.files = files; }
            public int Count { get { return files.Count; } }
            /// <summary>
            /// Only a one-based number is taken as index here; EnvDTE's ProjectItems.Item also
            /// takes an item's name.
            /// </summary>
            public EnvDTE.ProjectItem Item(object index) { return ComProxy.Create<EnvDTE.ProjectItem>(new FileItem(files[Convert.ToInt32(index) - 1])); }
        }

        public class FileItem
        {
            private string file;
            public FileItem(string file) { this.file = file; }
            public string Kind { get { return VSConstants.ItemTypeGuid.PhysicalFile_string; } }
            public EnvDTE.Properties Properties { get { return ComProxy.Create<EnvDTE.Properties>(this); } }
            public short FileCount { get { return 1; } }
            public string get_FileNames(short index) { return file; }
            public EnvDTE.ProjectItems ProjectItems { get { return null; } }

            // Properties.Item and Property.Value
            public EnvDTE.Property Item(object name) { return ComProxy.Create<EnvDTE.Property>(this); }
            /// <summary>
            /// Any property name gives this one property, true only when the extension is exactly
            /// .xom (so a.XOM gives false), where Visual Studio has a separate property for each
            /// name.
            /// </summary>
            public object Value { get { return Path.GetExtension(file) == ".xom"; } }
        }
    }

    /// <summary>
    /// A document open in an editor: its text buffer, its code window with one text view, and its
    /// window frame.
    /// </summary>
    public class Document
    {
        public string Path;
        public string Text;
        public Guid Editor;
        public IVsHierarchy Hierarchy;
        public bool Closed;
        public TextSpan Selection;
        public int CaretLine, CaretColumn;
        public IVsTextLines Buffer;
        public IVsTextView View;
        public IVsWindowFrame Frame;
        public IVsCodeWindow CodeWindow;
        public Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget CommandFilter;
        public IVsHiddenTextSession HiddenTextSession;
        /// <summary>The completion list shown in the view, if any.</summary>
        public IVsCompletionSet Completion;
        public List<HiddenRegion> Regions = new List<HiddenRegion>();
        /// <summary>Whether the text was changed since the document was opened.</summary>
        private bool dirty;
        /// <summary>The sinks advised to the buffer's events.</summary>
        private List<object> sinks = new List<object>();

        public Document(string path, string text, Guid editor, IVsHierarchy hierarchy)
        {
            Path = path;
            Text = text;
            Editor = editor;
            Hierarchy = hierarchy;
            Buffer = ComProxy.CreateForAny<IVsTextLines>(this);
            View = ComProxy.CreateForAny<IVsTextView>(this);
            Frame = ComProxy.CreateForAny<IVsWindowFrame>(this);
            CodeWindow = ComProxy.CreateForAny<IVsCodeWindow>(this);
            HiddenTextSession = ComProxy.Create<IVsHiddenTextSession>(this);
        }

        private int[] LineStarts()
        {
            List<int> starts = new List<int> { 0 };
            for (int i = 0; i < Text.Length; i++) if (Text[i] == '\n') starts.Add(i + 1);
            return starts.ToArray();
        }

        private int Offset(int line, int col) { return Math.Min(LineStarts()[line] + col, Text.Length); }

        // text buffer
        public int GetLineCount(out int count) { count = LineStarts().Length; return 0; }

        public int GetLengthOfLine(int line, out int length)
        {
            int[] s = LineStarts();
            length = (line + 1 < s.Length ? s[line + 1] - 1 : Text.Length) - s[line];
            return 0;
        }

        public int GetLastLineIndex(out int line, out int index)
        {
            line = LineStarts().Length - 1;
            return GetLengthOfLine(line, out index);
        }

        public int GetLineText(int startLine, int startIndex, int endLine, int endIndex, out string text)
        {
            int start = Offset(startLine, startIndex);
            text = Text.Substring(start, Offset(endLine, endIndex) - start);
            return 0;
        }

        public int GetPositionOfLineIndex(int line, int index, out int position) { position = Offset(line, index); return 0; }

        public int GetLineIndexOfPosition(int position, out int line, out int index)
        {
            int[] s = LineStarts();
            line = s.Count(x => x <= position) - 1;
            index = position - s[line];
            return 0;
        }

        public int GetData(ref Guid key, out object value)
        {
            value = key == typeof(IVsUserData).GUID || key == new Guid("978a8e17-4df8-432a-9623-d530a26452bc") ? Path : null;
            return value == null ? VSConstants.E_FAIL : 0;
        }

        // colour state: every line starts in the scanner's first state
        public int GetColorStateAtStartOfLine(int line, out int state) { state = 0; return 0; }

        // text view
        public int GetBuffer(out IVsTextLines buffer) { buffer = Buffer; return 0; }

        public int GetTextStream(int startLine, int startIndex, int endLine, int endIndex, out string text)
        {
            return GetLineText(startLine, startIndex, endLine, endIndex, out text);
        }

        public int ReplaceTextOnLine(int line, int start, int length, string text, int newLength)
        {
            Change(line, start, length, text.Substring(0, newLength));
            return 0;
        }

        /// <summary>
        /// Replaces text of the buffer, which makes it dirty, and tells the buffer's line events.
        /// </summary>
        private void Change(int line, int start, int length, string text)
        {
            int offset = Offset(line, start);
            TextLineChange[] change = { new TextLineChange { iStartLine = line, iStartIndex = start } };
            GetLineIndexOfPosition(offset + length, out change[0].iOldEndLine, out change[0].iOldEndIndex);
            Text = Text.Substring(0, offset) + text + Text.Substring(offset + length);
            GetLineIndexOfPosition(offset + text.Length, out change[0].iNewEndLine, out change[0].iNewEndIndex);
            dirty = true;
            foreach (IVsTextLinesEvents sink in sinks.OfType<IVsTextLinesEvents>().ToList())
                sink.OnChangeLineText(change, 0);
        }

        public int SetSelection(int anchorLine, int anchorCol, int endLine, int endCol)
        {
            Selection = new TextSpan { iStartLine = anchorLine, iStartIndex = anchorCol, iEndLine = endLine, iEndIndex = endCol };
            CaretLine = endLine;
            CaretColumn = endCol;
            return 0;
        }

        public int EnsureSpanVisible(TextSpan span) { return 0; }

        public int UpdateCompletionStatus(IVsCompletionSet completion, uint flags)
        {
            Completion = completion;
            return 0;
        }

        public int GetCaretPos(out int line, out int column)
        {
            line = CaretLine;
            column = CaretColumn;
            return 0;
        }

        // window frame
        public int GetProperty(int property, out object value)
        {
            value = property == (int)__VSFPROPID.VSFPROPID_DocView ? View
                  : property == (int)__VSFPROPID.VSFPROPID_DocData ? (object)Buffer : null;
            return 0;
        }

        public int Show() { return 0; }

        public int SetGuidProperty(int property, ref Guid value) { return 0; }

        // code window, which gives its frame as a service
        public int GetPrimaryView(out IVsTextView view) { view = View; return 0; }

        public int GetSecondaryView(out IVsTextView view) { view = null; return VSConstants.E_FAIL; }

        public int GetLastActiveView(out IVsTextView view) { view = View; return 0; }

        public int QueryService(ref Guid service, ref Guid riid, out IntPtr obj)
        {
            obj = service == typeof(SVsWindowFrame).GUID ? Marshal.GetIUnknownForObject(Frame) : IntPtr.Zero;
            return obj == IntPtr.Zero ? VSConstants.E_NOINTERFACE : 0;
        }

        public int AddCommandFilter(Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget filter, out Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget next)
        {
            CommandFilter = filter;
            next = ComProxy.Create<Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget>(this);
            return 0;
        }

        /// <summary>
        /// The editor's own commands: a typed character goes in at the caret.
        /// </summary>
        public int Exec(ref Guid group, uint command, uint options, IntPtr input, IntPtr output)
        {
            // Only TYPECHAR is carried out in this stub; other editor commands, such as Backspace
            // or Return, answer not supported, where Visual Studio's editor runs them.
            if (group != VSConstants.VSStd2K || command != (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            char c = (char)(ushort)Marshal.GetObjectForNativeVariant(input);
            Change(CaretLine, CaretColumn, 0, c.ToString());
            SetSelection(CaretLine, CaretColumn + 1, CaretLine, CaretColumn + 1);
            return 0;
        }

        // hidden text session: the outlining regions; FHR_BY_CLIENT_DATA enumerates those of one client
        public int EnumHiddenRegions(uint flags, IntPtr cookie, TextSpan[] span, out IVsEnumHiddenRegions regions)
        {
            Regions.RemoveAll(r => r.Invalid);
            bool byClient = (flags & (uint)FIND_HIDDEN_REGION_FLAGS.FHR_BY_CLIENT_DATA) != 0;
            regions = ComProxy.Create<IVsEnumHiddenRegions>(new RegionEnumerator(Regions.Where(r => !byClient || r.Region.dwClient == cookie).ToList()));
            return 0;
        }

        public int AddHiddenRegions(uint flags, int count, NewHiddenRegion[] regions, IVsEnumHiddenRegions[] added)
        {
            Regions.AddRange(regions.Take(count).Select(r => new HiddenRegion { Region = r }));
            return 0;
        }

        public class HiddenRegion
        {
            public NewHiddenRegion Region;
            public bool Invalid;
            public IVsHiddenRegion Proxy;
            public HiddenRegion() { Proxy = ComProxy.Create<IVsHiddenRegion>(this); }
            /// <summary>
            /// The span stays where it was added when the text changes, unlike Visual Studio's
            /// hidden regions, which move with edits.
            /// </summary>
            public int GetSpan(TextSpan[] span) { span[0] = Region.tsHiddenText; return 0; }
            public int SetState(uint state, uint flags) { Region.dwState = state; return 0; }
            public int Invalidate(uint flags) { Invalid = true; return 0; }
        }

        private class RegionEnumerator
        {
            private List<HiddenRegion> regions;
            private int next;
            public RegionEnumerator(List<HiddenRegion> regions) { this.regions = regions; }
            public int GetCount(out uint count) { count = (uint)regions.Count; return 0; }
            public int Next(uint count, IVsHiddenRegion[] result, out uint fetched)
            {
                fetched = 0;
                while (fetched < count && next < regions.Count) result[fetched++] = regions[next++].Proxy;
                return fetched == count ? 0 : 1;
            }
        }

        // line markers of the buffer (such as those of the error list's tasks)
        public int CreateLineMarker(int type, int startLine, int startIndex, int endLine, int endIndex, IVsTextMarkerClient client, IVsTextLineMarker[] marker)
        {
            // The client is ignored and the span never follows edits; Invalidate and
            // UnadviseClient do nothing here, unlike Visual Studio's line markers.
            marker[0] = ComProxy.Create<IVsTextLineMarker>(new LineMarker
            {
                Type = type,
                Span = new TextSpan { iStartLine = startLine, iStartIndex = startIndex, iEndLine = endLine, iEndIndex = endIndex }
            });
            return 0;
        }

        public class LineMarker
        {
            public int Type;
            public TextSpan Span;
            public int GetType(out int type) { type = Type; return 0; }
            public int GetCurrentSpan(TextSpan[] span) { span[0] = Span; return 0; }
            public int Invalidate() { return 0; }
            public int UnadviseClient() { return 0; }
        }

        // connection points of the buffer's events, which keep the sinks advised to them
        public void FindConnectionPoint(ref Guid events, out Microsoft.VisualStudio.OLE.Interop.IConnectionPoint point)
        {
            // Every events GUID gives the same connection point here, and of a sink's events only
            // OnChangeLineText is ever raised.
            point = ComProxy.CreateForAny<Microsoft.VisualStudio.OLE.Interop.IConnectionPoint>(this);
        }

        public void Advise(object sink, out uint cookie)
        {
            sinks.Add(sink);
            cookie = (uint)sinks.Count;
        }

        /// <summary>
        /// Closes the frame; a dirty document is saved to its file when the options say so.
        /// </summary>
        public int CloseFrame(uint options)
        {
            // Only FRAMECLOSE_SaveIfDirty writes the file; with PromptSave the changes are dropped
            // without asking, where Visual Studio asks whether to save.
            if (dirty && options == (uint)__FRAMECLOSE.FRAMECLOSE_SaveIfDirty)
                File.WriteAllText(Path, Text);
            Closed = true;
            return 0;
        }
    }
}
