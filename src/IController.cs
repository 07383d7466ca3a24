/*
 * Dual COM interface for a host: Initialize receives interop callbacks and a parent window, then
 * managers are added, looked up and removed by session id and ManagerCategory.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("b7c3461e-d982-4f7b-9d81-67d0b800a120")]
    public interface IController
    {
        void Initialize(IInteropCallback callbacks, IntPtr hWndParent);
        void AddManager(int sessionUniqueId, ManagerCategory type);
        void RemoveManager(int sessionUniqueId, ManagerCategory type);
        void RemoveAll();

        IManager GetManager(int sessionUniqueId, ManagerCategory type);
    }
}
