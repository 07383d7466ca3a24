/*
 * Dual COM interface to store and retrieve IDisplaySettings and to register native callback
 * pointers for the Get and Set codes of SettingsCallbackFunction.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("96DC19B3-3648-4F18-A00D-F8466917C1BE")]
    public interface IDisplayManager
    {
        bool StoreSettings(IDisplaySettings settings);
        IDisplaySettings RetrieveSettings();
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }
}
