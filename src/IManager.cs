/*
 * Dual COM interface common to managers: IsActive reports state, and native handlers are
 * registered for the status-changed and stopped events named by ManagerEventHandler.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [Guid("58321056-f662-4f07-8b79-a1d3f899a576")]
    public enum ManagerEventHandler
    {
        OnStatusChanged,
        OnStopped,
    }

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("4359b265-f969-428d-afe0-c6b8dff3356b")]
    public interface IManager
    {
        bool IsActive();
        void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction);
    }
}
