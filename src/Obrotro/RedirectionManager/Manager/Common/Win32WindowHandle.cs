using System;
using System.Windows.Forms;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// Wraps a native window handle so it can own a dialog.
    /// </summary>
    public sealed class Win32WindowHandle : IWin32Window
    {
        readonly IntPtr handle;

        public Win32WindowHandle(IntPtr handle)
        {
            this.handle = handle;
        }

        public IntPtr Handle
        {
            get
            {
                return handle;
            }
        }
    }
}
