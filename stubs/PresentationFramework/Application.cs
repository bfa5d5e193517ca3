// Stand-in for WPF's PresentationFramework, which Mono does not have: the Visual Studio SDK's
// ThreadHelper asks for the current WPF application to find the UI thread. There is none here, so
// the SDK falls back to the thread that it was told is the UI thread.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public static Application Current { get { return null; } }
    }
}

namespace System.Windows
{
    /// <summary>
    /// Read when the Visual Studio SDK's resources are looked up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation) { }
    }

    public enum ResourceDictionaryLocation { None, SourceAssembly, ExternalAssembly }
}
