/*
 * Dual COM interface for USB redirection: settings storage and retrieval, device listing, attach
 * and release, redirection mode changes, and the pending inserted-device list, which
 * GetInsertList, SetInsertList and SendInsertList read, replace and transmit.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("695d73be-e06d-4037-8283-74da4f200023")]
    public interface IUsbManager
    {
        bool StoreSettings(IUsbSettings settings);
        IUsbSettings RetrieveSettings();
        IUsbDevice[] ListDevices();
        IUsbDevice[] GetInsertList();
        void SetInsertList(IUsbDevice[] devices);
        void AttachDevice(IUsbDevice device);
        void ReleaseDevice(IUsbDevice device);
        bool AreDevicesAttached();
        void SetRedirectionMode(IUsbDevice device, bool gUsb);
        void RegisterUSBInsertNotification(IUsbInsertNotification iuin, IntPtr ptrAppReceiverInstance);
        void SendInsertList();
    }
}
