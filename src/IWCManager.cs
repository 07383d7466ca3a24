/*
 * Dual COM interface to store and retrieve IWCSettings and register native callback pointers under
 * the Get and Set codes.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("E7A89A08-2D62-43EF-BFE0-14C75EE39775")]
    public interface IWCManager
    {
        bool StoreSettings(IWCSettings settings);
        IWCSettings RetrieveSettings();
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }
}
