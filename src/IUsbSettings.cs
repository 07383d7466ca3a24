/*
 * Dual COM interface that gets and sets USB settings as a single UsbSettingsData value.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("be06b02a-6651-479a-9ce6-eabb61ba9699")]
    public interface IUsbSettings
    {
        UsbSettingsData Get();
        void Set(UsbSettingsData data);
    }
}
