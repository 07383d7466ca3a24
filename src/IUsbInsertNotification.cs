/*
 * Disposable COM interface for insertion UI; UsbManager calls Initialize on registration and
 * ShowInsertNotification when inserted devices are reported.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("7708861B-B2D7-49B3-B118-1A296FD297F0")]
    public interface IUsbInsertNotification : IDisposable
    {
        void Initialize(int sessionID, IUsbManager usbManager, IntPtr ptrAppReceiverInstance);
        bool ShowInsertNotification();
    }
}
