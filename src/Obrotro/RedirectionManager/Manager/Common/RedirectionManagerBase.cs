/*
 * Holds what every manager shares: the client's native event handlers and settings callbacks, an
 * active flag, and an optional named-pipe channel. Registering both settings callbacks makes the
 * manager active, and each change of that state is reported through the client's status handler.
 * When a channel is opened, the constructor has the client create it, and a background thread
 * connects, calls PipeStateChange(true), passes each non-empty message to ProcessData until the
 * pipe fails, then calls PipeStateChange(false). TransmitData writes the same framing under a lock
 * on the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// The flag is marshalled as a 4-byte Win32 BOOL, as a native caller expects.
    /// </summary>
    public delegate void StatusChangedHandler(int sessionUniqueId, [MarshalAs(UnmanagedType.Bool)] bool isActive);

    public delegate void StoppedHandler(int sessionUniqueId);

    /// <summary>
    /// Common part of all managers: the client's event handlers and settings callbacks, and for
    /// channel managers the session channel, each message framed as a 4-byte little-endian length
    /// and that many bytes of UTF-8 XML.
    /// </summary>
    public abstract class RedirectionManagerBase : IManager, IDisposable
    {
        /// <summary>
        /// Volatile so a thread reading it without a lock sees the latest value written by
        /// RegisterCallback.
        /// </summary>
        protected volatile bool isActive;
        /// <summary>
        /// Both arrays are sized by the number of enum values and indexed by the value cast to int,
        /// which requires the enum values to run from zero without gaps; an IntPtr.Zero entry means
        /// nothing is registered.
        /// </summary>
        readonly IntPtr[] eventHandlers = new IntPtr[Enum.GetValues(typeof(ManagerEventHandler)).Length];
        readonly IntPtr[] settingsCallbacks = new IntPtr[Enum.GetValues(typeof(SettingsCallbackFunction)).Length];
        /// <summary>
        /// Stays null when no channel was asked for or the client failed to create it;
        /// TransmitData, Stop and Dispose check for that.
        /// </summary>
        readonly NamedPipeClientStream pipe;

        /// <summary>
        /// With openChannel the client is asked to serve the channel, and a background thread
        /// connects to it and hands each message to ProcessData.
        /// </summary>
        protected RedirectionManagerBase(int sessionUniqueId, InteropCallback callbacks, string channelName,
            Win32WindowHandle parent, bool openChannel)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::RedirectionManagerBase : Entry ({0})", channelName);
            SessionId = sessionUniqueId;
            Callbacks = callbacks;
            Parent = parent;
            if (openChannel)
            {
                // The pipe name joins the channel name and this number, so channel "ch" with
                // number 2 connects to the local pipe "ch_2".
                int channelNumber = callbacks.GetGlobalChannelNumber(sessionUniqueId, channelName);
                if (callbacks.CreateChannelComms(sessionUniqueId, channelName, channelNumber))
                {
                    pipe = new NamedPipeClientStream(".", channelName + "_" + channelNumber, PipeDirection.InOut);
                    // The pipe is assigned before the thread starts, so ReadChannel never sees it
                    // null; a background thread does not keep the process alive while it waits in
                    // Connect or a read.
                    Thread reader = new Thread(ReadChannel);
                    reader.IsBackground = true;
                    reader.Start();
                }
                else
                {
                    // With no pipe, every later TransmitData drops its message.
                    CdfLogger.TraceError("RedirectionManagerBase::RedirectionManagerBase : channel {0} was not created", channelName);
                }
            }
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::RedirectionManagerBase : Exit");
        }

        protected int SessionId { get; private set; }

        protected InteropCallback Callbacks { get; private set; }

        protected Win32WindowHandle Parent { get; private set; }

        public bool IsActive()
        {
            return isActive;
        }

        public void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::RegisterEventHandler : Entry and Exit ({0})", code);
            // A code outside the arrays' range throws IndexOutOfRangeException; passing
            // IntPtr.Zero removes the handler.
            eventHandlers[(int)code] = ptrNativeFunction;
        }

        /// <summary>
        /// Serves IAccessManager, IDisplayManager and IWCManager: the manager is active while both
        /// Get and Set are registered.
        /// </summary>
        public void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::RegisterCallback : Entry ({0})", code);
            settingsCallbacks[(int)code] = ptrNativeFunction;
            // For example, registering Get alone leaves the manager inactive with no event; then
            // registering Set makes it active and raises the status event with true; later
            // registering IntPtr.Zero for either one makes it inactive and raises false.
            // Registering a callback again without changing the state raises nothing.
            bool registered = settingsCallbacks[(int)SettingsCallbackFunction.Get] != IntPtr.Zero &&
                settingsCallbacks[(int)SettingsCallbackFunction.Set] != IntPtr.Zero;
            if (registered != isActive)
            {
                isActive = registered;
                OnStatusActiveChanged();
            }
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::RegisterCallback : Exit");
        }

        protected T GetSettingsCallback<T>(SettingsCallbackFunction code) where T : class
        {
            return InteropCallback.GetDelegate<T>(settingsCallbacks[(int)code], code.ToString());
        }

        protected void OnStatusActiveChanged()
        {
            // The handler is looked up on each call, so a handler registered later is used from
            // then on; when the lookup gives null, nothing is called.
            StatusChangedHandler handler = InteropCallback.GetDelegate<StatusChangedHandler>(
                eventHandlers[(int)ManagerEventHandler.OnStatusChanged], "OnStatusChanged");
            if (handler != null)
            {
                handler(SessionId, isActive);
            }
        }

        protected void OnStopped()
        {
            StoppedHandler handler = InteropCallback.GetDelegate<StoppedHandler>(
                eventHandlers[(int)ManagerEventHandler.OnStopped], "OnStopped");
            if (handler != null)
            {
                handler(SessionId);
            }
        }

        protected virtual void ProcessData(byte[] data)
        {
        }

        protected virtual void PipeStateChange(bool newActiveState)
        {
        }

        /// <summary>
        /// Sends one message; a channel that is missing or closed drops it with a trace line.
        /// </summary>
        protected void TransmitData(byte[] data)
        {
            if (pipe == null)
            {
                CdfLogger.TraceError("RedirectionManagerBase::TransmitData : no channel");
                return;
            }
            // The lock keeps each length prefix next to its own payload when several threads send
            // at once.
            Monitor.Enter(pipe);
            try
            {
                // The writer is not disposed, because disposing a BinaryWriter also closes the
                // pipe it wraps; a 5-byte payload goes out as 05 00 00 00 followed by the five
                // bytes.
                BinaryWriter writer = new BinaryWriter(pipe);
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
            {
                // The caller is not told that the message was lost.
                CdfLogger.TraceError("RedirectionManagerBase::TransmitData : {0}", e.Message);
            }
            finally
            {
                Monitor.Exit(pipe);
            }
        }

        /// <summary>
        /// Shows a message box over the session window, or over owner where the client gives none,
        /// with the client's seamless modal mode on while it is open.
        /// </summary>
        protected DialogResult ShowPopup(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Entry");
            // Seamless modal mode is turned on before the box is shown and off after it closes.
            Callbacks.StartOrEndSeamlessModalMode(SessionId, true);
            IntPtr sessionWindow = Callbacks.GetSessionMainWindow(SessionId);
            DialogResult result = MessageBox.Show(sessionWindow != IntPtr.Zero ? new Win32WindowHandle(sessionWindow) : owner,
                text, caption, buttons, icon);
            Callbacks.StartOrEndSeamlessModalMode(SessionId, false);
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Exit ({0})", result);
            return result;
        }

        /// <summary>
        /// Closes the channel; its reader thread then calls PipeStateChange(false).
        /// </summary>
        public virtual void Stop()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Stop : Entry and Exit");
            if (pipe != null)
            {
                pipe.Dispose();
            }
        }

        public virtual void Dispose()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Dispose : Entry and Exit");
            if (pipe != null)
            {
                pipe.Dispose();
            }
        }

        void ReadChannel()
        {
            try
            {
                // Blocks with no timeout until the client's end of the pipe accepts.
                pipe.Connect();
                PipeStateChange(true);
                // Not disposed, for the same reason as the writer in TransmitData.
                BinaryReader reader = new BinaryReader(pipe);
                // The loop ends only by an exception; reading the length at the end of the stream
                // throws EndOfStreamException, an IOException, so a closed pipe ends in the catch
                // below.
                while (true)
                {
                    // An empty message is skipped, as it holds no root element to read.
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    if (data.Length > 0)
                    {
                        ProcessData(data);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
            {
                CdfLogger.TraceMessage("RedirectionManagerBase::ReadChannel : channel ended ({0})", e.Message);
            }
            // Also reached when Connect itself fails, so PipeStateChange(false) can arrive without
            // an earlier PipeStateChange(true).
            PipeStateChange(false);
        }
    }
}
