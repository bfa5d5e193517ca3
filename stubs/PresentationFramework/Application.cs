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
