using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using Microsoft.XmlEditor;
using Quavetia.Shared;

namespace Quavetia.Language
{
    /// <summary>
    /// This class implements the IVsEditorFactory interface.  This interface is
    /// required to provide an Editor in Visual Studio.  The CreateEditorInstance method
    /// is responsible for actually creating the Editor (in a particular view) and returning
    /// an IUnknown interface.
    /// The LanguageService extensibility class takes care of much of the work of implementing
    /// this properly and even provides separate views for free!
    /// </summary>
    [Guid(Const.GuidQuavetiaEditorFactoryString)]
    [ComVisible(true)]
    public class QuavetiaEditorFactory : EditorFactory
    {
        // options for closing the temporary XML editor frame without saving
        private const uint CloseFrameOptions = (uint)__FRAMECLOSE.FRAMECLOSE_NoSave;

        private bool isBaseXmlInitialized = false;
        /// <summary>
        ///  Default constructor.
        /// </summary>
        public QuavetiaEditorFactory() { }

        /// <summary>
        /// Constructs the editor factory for the given package.
        /// </summary>
        /// <param name="pkg"></param> 
        public QuavetiaEditorFactory(Microsoft.VisualStudio.Shell.Package pkg) : base(pkg) { }

        #region Base class overrides

        public override IntPtr CreateEditorView(string moniker, IVsTextLines buffer, string physicalView,
                                                out string editorCaption, out Guid cmdUI)
        {
            // Runs only once per factory instance; later views skip the temporary XML editor round
            // trip.
            if (!isBaseXmlInitialized) {
                // initialize properties of the base XML package by opening a file in xml editor
                IVsUIHierarchy hierarchy;
                IVsWindowFrame frame;
                uint itemId;
                // Opening the same moniker in the stock XML editor forces the XML package to load
                // and set up its state before the base view is created.
                VsShellUtilities.OpenDocumentWithSpecificEditor(GetSite(), moniker,
                    Microsoft.XmlEditor.Package.XmlTextEditorGuid,
                    VSConstants.LOGVIEWID_Primary, out hierarchy, out itemId, out frame);
                // close the frame in order not to open an extra window
                if (frame != null) frame.CloseFrame(CloseFrameOptions);

                // Set even when no frame came back, so a failed open is never retried.
                isBaseXmlInitialized = true;
            }
            // The base class builds the actual view once the XML package is ready.
            return base.CreateEditorView(moniker, buffer, physicalView, out editorCaption, out cmdUI);
        }

        public override Guid GetLanguageServiceGuid()
        {
            // Ties every view from this factory to QuavetiaLanguageService for colouring, completion
            // and other language features.
            return typeof(QuavetiaLanguageService).GUID;
        }

        #endregion

    }
}
