using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.Display
{
    /// <summary>
    /// The client's Get fills the data and its Set receives it.
    /// </summary>
    public delegate void DisplaySettingsCallback(int sessionUniqueId, ref DisplaySettingsData data);

    /// <summary>
    /// COM-visible display manager for one session; the settings are read and stored through the
    /// client's Get and Set functions.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("18147e16-bd0e-4bfa-9ec5-b1b173c5a050")]
    public sealed class DisplayManager : RedirectionManagerBase, IDisplayManager
    {
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public DisplayManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, null, parent, false)
        {
            CdfLogger.TraceEntryExitLog("DisplayManager::DisplayManager : Entry and Exit");
        }

        /// <summary>
        /// Stores nothing while inactive; returns whether the manager was active.
        /// </summary>
        public bool StoreSettings(IDisplaySettings settings)
        {
            CdfLogger.TraceEntryExitLog("DisplayManager::StoreSettings : Entry");
            if (isActive)
            {
                DisplaySettingsData data = settings.Get();
                GetSettingsCallback<DisplaySettingsCallback>(SettingsCallbackFunction.Set)(SessionId, ref data);
            }
            else
            {
                CdfLogger.TraceMessage("DisplayManager::StoreSettings : Display manager is not active");
            }
            CdfLogger.TraceEntryExitLog("DisplayManager::StoreSettings : Exit");
            return isActive;
        }

        /// <summary>
        /// Returns default settings when inactive.
        /// </summary>
        public IDisplaySettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("DisplayManager::RetrieveSettings : Entry");
            DisplaySettings retrievedSettings = new DisplaySettings();
            if (isActive)
            {
                DisplaySettingsData data = new DisplaySettingsData();
                GetSettingsCallback<DisplaySettingsCallback>(SettingsCallbackFunction.Get)(SessionId, ref data);
                retrievedSettings.Set(data);
            }
            else
            {
                CdfLogger.TraceMessage("DisplayManager::RetrieveSettings : Display manager is not active");
            }
            CdfLogger.TraceEntryExitLog("DisplayManager::RetrieveSettings : Exit");
            return retrievedSettings;
        }
    }
}
