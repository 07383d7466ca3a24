/*
 * Dual COM interface for a manager that stores and retrieves IAccessSettings and accepts native
 * function pointers registered under a SettingsCallbackFunction code.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("415B66A2-711E-40C5-9EA9-DF84118E2886")]
    public interface IAccessManager
    {
        bool StoreSettings(IAccessSettings settings);
        IAccessSettings RetrieveSettings();
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }
}
