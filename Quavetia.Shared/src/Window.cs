using System;
using System.Windows.Forms;

namespace Quavetia.Shared
{
    /// <summary>
    /// Simple .NET window wrapper around a Windows handle (to be used as a parent for modal dialogs).
    /// </summary>
    public class Window : IWin32Window
    {
        /// <summary>
        /// Stored as given; this wrapper neither validates the handle nor releases the window.
        /// </summary>
        IntPtr handle;

        /// <summary>
        /// Creates a new .NET window wrapper around the given Windows handle.
        /// </summary>
        /// <param name="handle">the native Win32 window handle</param>
        public Window(IntPtr handle)
        {
            this.handle = handle;
        }

        /// <summary>
        /// Gets the handle to the window represented by the implementer.
        /// </summary>
        public IntPtr Handle
        {
            get { return handle; }
        }
    }
}
