/*
 * Declares the codes for host-provided native functions and an IUnknown-only interface through
 * which one function pointer is registered per code; unlike the dual interfaces here, it has no
 * IDispatch side for late-bound callers.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    #region Enum Types
    [ComVisible(true)]
    [Guid("782b14ce-d70b-4aa3-bb69-be823b83ed36")]
    public enum InteropCallbackFunction
    {
        GetGlobalChannelNumber,
        CreateChannelComms,
        WaitForUIShowup,
        StartOrEndSeamlessModalMode,
        GetSessionMainWindow,
    }
    #endregion //Enum Types

    #region IInteropCallback
[ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("8a15e2fc-b1bd-4aab-8f8e-9cb339ae6852")]
    public interface IInteropCallback
    {
        void RegisterCallback(InteropCallbackFunction code, IntPtr ptrNativeFunction);
    }
    #endregion //IInteropCallback
}
