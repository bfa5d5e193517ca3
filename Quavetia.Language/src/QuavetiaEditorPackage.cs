using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Quavetia.Shared;
using EnvDTE;

namespace Quavetia.Language {
	/// <summary>
	/// Quavetia Language Package class.
	/// This is the class that implements the package exposed by this assembly.
	/// Hooking in the editor is achieved by registering an editor factory
	/// (QuavetiaEditorFactory) with the Package.
	/// </summary>
	[PackageRegistrationAttribute(UseManagedResourcesOnly = true)]
	// Provide editor registration info: This package, when loaded, will call the
	// Microsoft Visual Studio shell's RegisterEditorFactory() method with an
	// instance of QuavetiaEditorFactory.
	[ProvideEditorExtension(typeof(QuavetiaEditorFactory),
		".xom",
		128,
		DefaultName = "Quavetia Editor")]
	[ProvideEditorExtension(typeof(QuavetiaEditorFactory),
							".*",
							31)]
	// Provide a load key.
	[ProvideLoadKeyAttribute("Standard", "1.0", "Quavetia Editor", "Example Software, LLC", 104)]
	// code view
	[ProvideEditorLogicalView(typeof(QuavetiaEditorFactory), "{7651a701-06e5-11d1-8ebd-00a0c90f26ea}", IsTrusted = true)]
	// designer view
	[ProvideEditorLogicalView(typeof(QuavetiaEditorFactory), "{7651a702-06e5-11d1-8ebd-00a0c90f26ea}", IsTrusted = true)]
	// text view
	[ProvideEditorLogicalView(typeof(QuavetiaEditorFactory), "{7651a703-06e5-11d1-8ebd-00a0c90f26ea}", IsTrusted = true)]
	// debugging view
	[ProvideEditorLogicalView(typeof(QuavetiaEditorFactory), "{7651a700-06e5-11d1-8ebd-00a0c90f26ea}", IsTrusted = true)]
	// Register the package - used to make registry entries.
	[ComVisible(true)]
	[Guid(GuidList.guidQuavetiaEditorPkgString)]
	public class QuavetiaEditorPackage : Package {
		/// <summary>
		/// Default constructor of the package.
		/// Inside this method you can place any initialization code that does not require 
		/// any Visual Studio service because at this point the package object is created but 
		/// not sited yet inside Visual Studio environment. The proper place to put these code
		/// is in the Initialize() method where we are correctly sited inside the environment.
		/// </summary>
		public QuavetiaEditorPackage()
		{
			Trace.WriteLine(string.Format(CultureInfo.CurrentCulture,
						 "Entering constructor for: {0}", this.ToString()));
		}

		/// <summary>
		/// Initializer of the package.
		/// </summary>
		protected override void Initialize() {
			Trace.WriteLine(string.Format(CultureInfo.CurrentCulture,
					"Entering Initialize() of: {0}", this.ToString()));
			// Base initialization must run first; GetService below depends on the package being
			// sited.
			base.Initialize();
			// Request the XML language service. Note that we do not need
			// to keep a reference to it, as it is discoverable through the services container.
			GetService(typeof(Microsoft.XmlEditor.IXmlLanguage));
			// Instantiate the Editor factory.
			// This will in turn instantate the editor itself.
			QuavetiaEditorFactory factory = new QuavetiaEditorFactory(this);
			// The factory needs the package as its site before CreateEditorView can call GetSite.
			factory.SetSite(this);
			// Register the editory factory with the package base. This is what causes
			// VS to automatically map *.xom files to the QuavetiaEditorFactory instance.
            DTE dte = (DTE)GetService(typeof(DTE));
			// The license lookup is given the main window handle, so any UI it shows is owned by
			// the IDE window; the DTE service must already be available here.
			QuavetiaLicense license = QuavetiaLicense.GetCurrentLicense(dte.MainWindow.HWnd);
			// Without the "editor" feature the factory is created and sited but never registered,
			// so .xom files fall back to whatever other editor the shell picks.
			if (license.IsFeatureEnabled("editor"))
				RegisterEditorFactory(factory);
		}
	}
}
