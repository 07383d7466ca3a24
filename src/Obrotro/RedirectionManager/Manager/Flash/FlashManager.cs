/*
 * Carries the Flash settings over the session's CTXFLSH channel as small XML messages.
 * StoreSettings sends a FlashStoreSettings message and does not wait. RetrieveSettings sends
 * FlashRetrieveSettings while holding SettingsData's lock and waits on it. ProcessData, which
 * receives the replies, parses the FeatureState, DownloadURL and LearnMoreURL elements into
 * SettingsData and pulses the waiter. PipeStateChange keeps isActive in step with the channel and
 * also pulses, so after a drop the waiter wakes and finds isActive false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.Flash
{
    /// <summary>
    /// COM-visible Flash manager for one session; active while its channel is connected, requests
    /// go out as XML and replies arrive in ProcessData on another thread.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("838a2000-8209-44d5-8cdd-b874841abf84")]
    public sealed class FlashManager : RedirectionManagerBase, IFlashManager
    {
        /// <summary>
        /// The monitor that RetrieveSettings waits on and ProcessData or PipeStateChange pulses.
        /// </summary>
        readonly FlashSettings SettingsData = new FlashSettings();

        /// <summary>
        /// The base gets the channel name CTXFLSH and true, while the settings managers built
        /// through client callbacks pass null and false.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public FlashManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXFLSH", parent, true)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::FlashManager : Entry and Exit");
        }

        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::ProcessData : Entry");
            MemoryStream inputStream = new MemoryStream(data);
            XmlReader xmlReader = XmlReader.Create(inputStream);
            // Only the first node read is checked, so the reply must begin directly with the
            // FlashRetrieveSettings element; anything else, including a leading XML declaration,
            // goes to the error branch.
            if (xmlReader.Read() && xmlReader.Name == "FlashRetrieveSettings")
            {
                // This blocks until RetrieveSettings has released the lock inside Monitor.Wait, so
                // the pulse below cannot arrive before the waiter is waiting.
                Monitor.Enter(SettingsData);
                {
                    // Elements missing from the reply keep the defaults of a new
                    // FlashSettingsData, and the whole value replaces the previously stored one.
                    FlashSettingsData settings = new FlashSettingsData();
                    // ReadToFollowing only searches forward, so the elements must appear in the
                    // order FeatureState, DownloadURL, LearnMoreURL; an element placed before one
                    // already read is not found.
                    if (xmlReader.ReadToFollowing("FeatureState"))
                    {
                        string readOnly = xmlReader.GetAttribute("ReadOnly");
                        // ToLower makes the test case-insensitive, so ReadOnly="TRUE" counts; a
                        // missing attribute or any other text gives false.
                        settings.FeatureStateReadOnly = (readOnly != null && readOnly.ToLower() == "true");
                        // When the text is neither a member name nor a number, TryParse sets the
                        // field to the enum's default.
                        Enum.TryParse(xmlReader.ReadString(), out settings.FeatureState);
                    }
                    if (xmlReader.ReadToFollowing("DownloadURL"))
                    {
                        settings.DownloadURL = xmlReader.ReadString();
                    }
                    if (xmlReader.ReadToFollowing("LearnMoreURL"))
                    {
                        settings.LearnMoreURL = xmlReader.ReadString();
                    }
                    SettingsData.Set(settings);
                }
                // Pulse wakes one thread waiting in RetrieveSettings; with no thread waiting it
                // has no effect, and the settings simply stay stored.
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
            else
            {
                CdfLogger.TraceError("FlashManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
            }
            inputStream.Close();
            CdfLogger.TraceEntryExitLog("FlashManager::ProcessData : Exit");
        }

        /// <summary>
        /// Sends the feature state unless it is read-only; returns whether the manager was active.
        /// </summary>
        public bool StoreSettings(IFlashSettings settings)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::StoreSettings : Entry");
            // settings must not be null even while the manager is inactive, because Get is called
            // before the active check.
            FlashSettingsData data = settings.Get();
            if (isActive)
            {
                if (!data.FeatureStateReadOnly)
                {
                    // Concatenation writes the enum's member name, or its number when no member
                    // matches; Enum.TryParse in ProcessData reads back the same form.
                    TransmitData(Encoding.UTF8.GetBytes(
                        "<FlashStoreSettings>" +
                            "<FeatureState>" + data.FeatureState + "</FeatureState>" +
                        "</FlashStoreSettings>"));
                }
            }
            else
            {
                CdfLogger.TraceMessage("FlashManager::StoreSettings : Flash manager is not active");
            }
            CdfLogger.TraceEntryExitLog("FlashManager::StoreSettings : Exit");
            return isActive;
        }

        /// <summary>
        /// Blocks until the reply or a pipe drop pulses SettingsData; returns default settings when
        /// inactive.
        /// </summary>
        public IFlashSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("FlashManager::RetrieveSettings : Entry");
            FlashSettings retrievedSettings = new FlashSettings();
            if (isActive)
            {
                // The lock is taken before sending, so a reply cannot be processed and pulsed
                // before Wait starts, which would leave this thread waiting for a pulse that has
                // already passed.
                Monitor.Enter(SettingsData);
                TransmitData(Encoding.UTF8.GetBytes("<FlashRetrieveSettings></FlashRetrieveSettings>"));
                // Wait gives up the lock, letting ProcessData or PipeStateChange in, and takes it
                // back before returning; with no timeout, it returns only on a pulse.
                Monitor.Wait(SettingsData);
                // Checked again because the wake may come from PipeStateChange after a drop, when
                // SettingsData holds no new reply.
                if (isActive)
                {
                    retrievedSettings.Set(SettingsData.Get());
                }
                else
                {
                    CdfLogger.TraceMessage("FlashManager::RetrieveSettings : Flash manager became inactive");
                }
                Monitor.Exit(SettingsData);
            }
            else
            {
                CdfLogger.TraceMessage("FlashManager::RetrieveSettings : Flash manager is not active");
            }
            CdfLogger.TraceEntryExitLog("FlashManager::RetrieveSettings : Exit");
            return retrievedSettings;
        }

        /// <summary>
        /// Follows the channel; a drop pulses SettingsData so a waiting RetrieveSettings wakes.
        /// </summary>
        protected override void PipeStateChange(bool newActiveState)
        {
            // Reporting the same state twice does nothing, so listeners and waiters hear only of
            // real changes.
            if (isActive != newActiveState)
            {
                isActive = newActiveState;
                // Listeners see the new value, because isActive is set before the event is raised.
                OnStatusActiveChanged();
                // Monitor.Pulse throws SynchronizationLockException unless the lock is held, so
                // the lock is taken just for the pulse; a pulse on becoming active wakes nothing
                // if no thread waits.
                Monitor.Enter(SettingsData);
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
        }
    }
}
