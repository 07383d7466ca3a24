/*
 * Declares where a USB device is connected, from Unknown through OtherSession, and a dual
 * interface that gets and sets a device's data as one UsbDeviceData value.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [Guid("96717021-9fc9-45a0-8f49-1370520c4b07")]
    [ComVisible(true)]
    public enum UsbDeviceConnectionStatus
    {
        Unknown,
        Local,
        Busy,
        ThisSession,
        OtherSession,
    }

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("fc099ded-e1e7-4fd6-8d58-0243877017e2")]
    public interface IUsbDevice
    {
        UsbDeviceData Get();
        void Set(UsbDeviceData data);
    }
}
