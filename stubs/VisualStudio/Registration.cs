// Part of the Visual Studio stand-in: the registration of a package's language services, written
// by the package's own registration attributes into the stand-in's registry settings, as Visual
// Studio's setup does.
using System;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace VisualStudio.StandIn
{
    public class Registration : RegistrationAttribute.RegistrationContext
    {
        private Type component;

        private Registration(Type component) { this.component = component; }

        /// <summary>
        /// Registers the language services that the package provides.
        /// </summary>
        public static void RegisterLanguageServices(Type package)
        {
            foreach (ProvideLanguageServiceAttribute a in package.GetCustomAttributes(typeof(ProvideLanguageServiceAttribute), true))
                a.Register(new Registration(package));
        }

        public override string ComponentPath { get { return Path.GetDirectoryName(component.Assembly.Location); } }
        public override Type ComponentType { get { return component; } }
        public override string InprocServerPath { get { return component.Assembly.Location; } }
        public override string CodeBase { get { return component.Assembly.CodeBase; } }
        public override string RootFolder { get { return ComponentPath; } }
        public override RegistrationMethod RegistrationMethod { get { return RegistrationMethod.CodeBase; } }
        public override TextWriter Log { get { return TextWriter.Null; } }
        public override string EscapePath(string path) { return path; }

        public override RegistrationAttribute.Key CreateKey(string name)
        {
            return new SettingsKey(Registry.CurrentUser.CreateSubKey(VsHost.RegistryRoot + "\\" + name));
        }

        public override void RemoveKey(string name) { Registry.CurrentUser.DeleteSubKeyTree(VsHost.RegistryRoot + "\\" + name, false); }
        /// <summary>
        /// RemoveValue and RemoveKeyIfEmpty do nothing in this stub, where Visual Studio's
        /// registration removes the value or the emptied key.
        /// </summary>
        public override void RemoveValue(string key, string name) { }
        public override void RemoveKeyIfEmpty(string name) { }

        private class SettingsKey : RegistrationAttribute.Key
        {
            private RegistryKey key;
            public SettingsKey(RegistryKey key) { this.key = key; }
            public override void Close() { key.Close(); }
            public override RegistrationAttribute.Key CreateSubkey(string name) { return new SettingsKey(key.CreateSubKey(name)); }
            public override void SetValue(string name, object value) { key.SetValue(name ?? "", value); }
        }
    }
}
