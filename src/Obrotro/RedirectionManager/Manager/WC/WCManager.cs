using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.WC
{
    /// <summary>
    /// The client's Get fills the data and its Set receives it.
    /// </summary>
    public delegate void WCSettingsCallback(int sessionUniqueId, ref WCSettingsData data);

    /// <summary>
    /// COM-visible webcam manager for one session; the settings are read and stored through the
    /// client's Get and Set functions.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("d45eb905-ecb6-4385-8ad7-98191f487822")]
    public sealed class WCManager : RedirectionManagerBase, IWCManager
    {
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public WCManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, null, parent, false)
        {
            CdfLogger.TraceEntryExitLog("WCManager::WCManager : Entry and Exit");
        }

        /// <summary>
        /// Stores nothing while inactive; returns whether the manager was active.
        /// </summary>
        public bool StoreSettings(IWCSettings settings)
        {
            CdfLogger.TraceEntryExitLog("WCManager::StoreSettings : Entry");
            if (isActive)
            {
                WCSettingsData data = settings.Get();
                GetSettingsCallback<WCSettingsCallback>(SettingsCallbackFunction.Set)(SessionId, ref data);
            }
            else
            {
                CdfLogger.TraceMessage("WCManager::StoreSettings : WC manager is not active");
            }
            CdfLogger.TraceEntryExitLog("WCManager::StoreSettings : Exit");
            return isActive;
        }

        /// <summary>
        /// Returns default settings when inactive.
        /// </summary>
        public IWCSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("WCManager::RetrieveSettings : Entry");
            WCSettings retrievedSettings = new WCSettings();
            if (isActive)
            {
                WCSettingsData data = new WCSettingsData();
                GetSettingsCallback<WCSettingsCallback>(SettingsCallbackFunction.Get)(SessionId, ref data);
                retrievedSettings.Set(data);
            }
            else
            {
                CdfLogger.TraceMessage("WCManager::RetrieveSettings : WC manager is not active");
            }
            CdfLogger.TraceEntryExitLog("WCManager::RetrieveSettings : Exit");
            return retrievedSettings;
        }
    }
}
