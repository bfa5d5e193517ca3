/*
 * Custom installer that, once the standard Install or Uninstall work returns, broadcasts a
 * WM_SETTINGCHANGE "Environment" message through SendMessageTimeout so running windows reload
 * environment variables. Two private helpers read Visual Studio setup keys under HKLM: one runs
 * devenv with /setup and waits, the other copies or deletes an XML editor assembly under the
 * install target.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Quavetia.Setup.Actions
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling such as InstallUtil or setup custom actions
    /// discover and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerSetup : Installer
    {
        /// <summary>
        /// Created by InitializeComponent and disposed in Dispose only when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Values match the Win32 SMTO flags; UpdateEnvironment passes only SMTO_ABORTIFHUNG.
        /// </summary>
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }


        /// <summary>
        /// CharSet.Auto marshals lParam as a Unicode string on current Windows, so the wide
        /// SendMessageTimeoutW entry point is used.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", SetLastError = true,
         CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(
                      IntPtr hWnd,
                      uint Msg,
                      UIntPtr wParam,
                      string lParam,
                      SendMessageTimeoutFlags fuFlags,
                      uint uTimeout,
                      out UIntPtr lpdwResult
          );


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public InstallerSetup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Base work runs first, so the broadcast happens only after it succeeds; an exception from
        /// base skips the broadcast.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            UpdateEnvironment();
        }

        /// <summary>
        /// Same order as Install: broadcast only after the base uninstall returns.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            UpdateEnvironment();
        }

        private void SetupDevenv()
        {
            // try to load VS as an elevated process to force it to setup the configurations
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\10.0\\Setup\\VS"))
            {
                // A missing key or an empty EnvironmentPath value leaves the method without
                // starting anything.
                if (key != null)
                {
                    string path = Convert.ToString(key.GetValue("EnvironmentPath"));
                    if (!string.IsNullOrEmpty(path))
                    {
                        Process devenv = Process.Start(path, "/setup");
                        // Blocks the setup until devenv exits.
                        devenv.WaitForExit();
                    }
                }
            }
        }

        private void RegisterXmlEditor(bool register)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\9.0\Setup\VS"))
            {
                if (key == null)
                    return;
                string vsDir = Convert.ToString(key.GetValue("EnvironmentDirectory"));
                if (!string.IsNullOrEmpty(vsDir))
                {
                    // Plain concatenation needs vsDir to end with a backslash, e.g. C:\VS\ gives
                    // C:\VS\Xml\Microsoft.XmlEditor.dll; the Target parameter is joined the same
                    // way.
                    string vsXmlEd = vsDir + @"Xml\Microsoft.XmlEditor.dll";
                    string addin = Context.Parameters["Target"] + @"bin\Microsoft.XmlEditor.dll";
                    // File.Copy without overwrite throws if the copy already exists; removal
                    // checks existence first, so a missing file is ignored.
                    if (register)
                        System.IO.File.Copy(vsXmlEd, addin);
                    else if (System.IO.File.Exists(addin))
                        System.IO.File.Delete(addin);
                }
            }
        }

        private void UpdateEnvironment()
        {
            // https://msdn.microsoft.com/en-us/library/windows/desktop/ms644952.aspx
            IntPtr HWND_BROADCAST = (IntPtr)0xffff;
            const uint WM_SETTINGCHANGE = 0x1a;

            UIntPtr result;
            // Broadcasting WM_SETTINGCHANGE with "Environment" asks every top-level window to
            // reload environment variables, so new processes they start see the change. The result
            // is ignored, so a failed broadcast never fails the setup; hung windows are skipped.
            SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE,
                UIntPtr.Zero, "Environment", SendMessageTimeoutFlags.SMTO_ABORTIFHUNG,
                10000, out result);

        }

    }
}
