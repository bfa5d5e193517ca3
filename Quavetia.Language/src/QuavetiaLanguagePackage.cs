/*
 * Registers the Quavetia language service with the editor and makes the language service available
 * only when the current license enables the "language" feature. The constructor puts the package
 * into its own service container, `Initialize` defers to the XML editor base, and
 * `LoadManagedClass` creates the service through the license check in `GetLicense`. Failures
 * during disposal are traced rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using Microsoft.VisualStudio.Shell;
using Microsoft.XmlEditor;
using Quavetia.Shared;

using IServiceContainer = System.ComponentModel.Design.IServiceContainer;

namespace Quavetia.Language
{
  [ProvideService(typeof(QuavetiaLanguageService), ServiceName = "Quavetia")]
  [DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\10.0")]
  [PackageRegistration(UseManagedResourcesOnly = true)]
  [ProvideLoadKey("Standard", "1.0", "Quavetia Language", "Example Tools Inc.", 100)]
  [ComVisible(true)]
  [Guid(GuidList.guidQuavetiaLanguagePkgString)]
  [ProvideLanguageService(typeof(QuavetiaLanguageService), "Quavetia", 102,
        CodeSense = true, CodeSenseDelay = 500, MatchBraces = true,
        MatchBracesAtCaret = false, MaxErrorMessages = 100, QuickInfo = true,
        RequestStockColors = false, SingleCodeWindowOnly = true,
        ShowCompletion = true, ShowMatchingBrace = true, ShowSmartIndent = true)]
  public class QuavetiaLanguagePackage : Microsoft.XmlEditor.Package
  {
    /// <summary>Language Service constructor
    /// </summary>
    public QuavetiaLanguagePackage()
      : base()
    {
      System.Diagnostics.Trace.WriteLine(string.Format(
        CultureInfo.CurrentCulture, "Entering constructor for: {0}", this.ToString()));

      IServiceContainer container = this;
      // Lets requests for the XML editor package service resolve to this instance; false keeps the
      // registration local to this container.
      container.AddService(typeof(Microsoft.XmlEditor.Package), this, false);
    }

    /// <summary>Initialize language service
    /// </summary>
    protected override void Initialize()
    {
      Trace.WriteLine(string.Format(
        CultureInfo.CurrentCulture, "Entering Initialize() of: {0}", this.ToString()));
      base.Initialize();
    }

    public override object LoadManagedClass(Guid guid, Version version, Type type) {
      if (guid == Const.GuidQuavetiaLanguage) {
        // A disabled feature yields null, so no language service object is created for this GUID.
        if (!GetLicense().IsFeatureEnabled("language")) {
          return null;
        }
        return new QuavetiaLanguageService();
      }
      // Every other GUID goes through the base package's loading.
      return base.LoadManagedClass(guid, version, type);
    }

    private QuavetiaLicense GetLicense()
    {
      EnvDTE.DTE vs = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE));
      // The license is looked up with the IDE main window handle taken from the DTE automation
      // object.
      return QuavetiaLicense.GetCurrentLicense(vs.MainWindow.HWnd);
    }

    /// <summary>
    /// Allows the catch below to also receive corrupted-state exceptions, such as access
    /// violations, thrown during base disposal.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    protected override void Dispose(bool disposing)
    {
      try
      {
        base.Dispose(disposing);
      }
      catch (Exception e)
      {
        // The exception is only traced and not rethrown.
        Trace.WriteLine("Exception caught while disposing Quavetia Language: " + e);
      }
    }
  }
}
