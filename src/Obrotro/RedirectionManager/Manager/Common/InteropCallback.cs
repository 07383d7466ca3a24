/*
 * Stores the client's native function pointers in an array indexed by InteropCallbackFunction and
 * exposes each one as a typed managed method. RegisterCallback stores a pointer. Each call method
 * turns the stored pointer into its delegate type through Function and GetDelegate at the moment
 * of the call, then invokes it, or returns a neutral value while the slot is still zero. The
 * delegate types above fix the marshalling: strings go out as UTF-16 pointers and bools as 4-byte
 * Win32 BOOLs.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// Gives the client's number for channelName in the session.
    /// </summary>
    public delegate int GetGlobalChannelNumberFunction(int sessionUniqueId, [MarshalAs(UnmanagedType.LPWStr)] string channelName);

    /// <summary>
    /// The client starts serving the named pipe channelName + "_" + channelNumber.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Bool)]
    public delegate bool CreateChannelCommsFunction(int sessionUniqueId, [MarshalAs(UnmanagedType.LPWStr)] string channelName, int channelNumber);

    public delegate void WaitForUIShowupFunction(int sessionUniqueId);

    public delegate void StartOrEndSeamlessModalModeFunction(int sessionUniqueId, [MarshalAs(UnmanagedType.Bool)] bool start);

    /// <summary>
    /// Gives the native handle of the session's main window.
    /// </summary>
    public delegate IntPtr GetSessionMainWindowFunction(int sessionUniqueId);

    /// <summary>
    /// Keeps the client's native functions by code; one that was never registered is skipped and
    /// gives 0, false or zero.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("8b90eef5-e73b-4533-b2d4-54875a69661f")]
    public sealed class InteropCallback : IInteropCallback
    {
        /// <summary>
        /// Has one slot per enum member, sized from the number of values; indexing by (int)code
        /// works only while those values run from 0 without gaps.
        /// </summary>
        readonly IntPtr[] functions = new IntPtr[Enum.GetValues(typeof(InteropCallbackFunction)).Length];

        public void RegisterCallback(InteropCallbackFunction code, IntPtr ptrNativeFunction)
        {
            CdfLogger.TraceEntryExitLog("InteropCallback::RegisterCallback : Entry and Exit ({0})", code);
            // A later registration for the same code replaces the earlier pointer, and registering
            // IntPtr.Zero makes the function unregistered again.
            functions[(int)code] = ptrNativeFunction;
        }

        public int GetGlobalChannelNumber(int sessionUniqueId, string channelName)
        {
            GetGlobalChannelNumberFunction function = Function<GetGlobalChannelNumberFunction>(InteropCallbackFunction.GetGlobalChannelNumber);
            return function == null ? 0 : function(sessionUniqueId, channelName);
        }

        public bool CreateChannelComms(int sessionUniqueId, string channelName, int channelNumber)
        {
            CreateChannelCommsFunction function = Function<CreateChannelCommsFunction>(InteropCallbackFunction.CreateChannelComms);
            return function != null && function(sessionUniqueId, channelName, channelNumber);
        }

        public void WaitForUIShowup(int sessionUniqueId)
        {
            WaitForUIShowupFunction function = Function<WaitForUIShowupFunction>(InteropCallbackFunction.WaitForUIShowup);
            if (function != null)
            {
                function(sessionUniqueId);
            }
        }

        public void StartOrEndSeamlessModalMode(int sessionUniqueId, bool start)
        {
            StartOrEndSeamlessModalModeFunction function = Function<StartOrEndSeamlessModalModeFunction>(InteropCallbackFunction.StartOrEndSeamlessModalMode);
            if (function != null)
            {
                function(sessionUniqueId, start);
            }
        }

        public IntPtr GetSessionMainWindow(int sessionUniqueId)
        {
            GetSessionMainWindowFunction function = Function<GetSessionMainWindowFunction>(InteropCallbackFunction.GetSessionMainWindow);
            return function == null ? IntPtr.Zero : function(sessionUniqueId);
        }

        T Function<T>(InteropCallbackFunction code) where T : class
        {
            // Reads the slot at call time, so a function registered after a manager was created is
            // still found.
            return GetDelegate<T>(functions[(int)code], code.ToString());
        }

        /// <summary>
        /// Turns a registered native function into a delegate; gives null with a trace line where
        /// none was registered.
        /// </summary>
        internal static T GetDelegate<T>(IntPtr ptrNativeFunction, string name) where T : class
        {
            if (ptrNativeFunction == IntPtr.Zero)
            {
                CdfLogger.TraceMessage("InteropCallback::GetDelegate : {0} is not registered", name);
                return null;
            }
            // T must be the delegate type whose signature matches the registered native function,
            // because Marshal cannot check that signature.
            return Marshal.GetDelegateForFunctionPointer<T>(ptrNativeFunction);
        }
    }
}
