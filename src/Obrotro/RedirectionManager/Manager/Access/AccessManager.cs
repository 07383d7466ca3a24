using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.Access
{
    /// <summary>
    /// The client's Get fills the value and its Set receives it.
    /// </summary>
    public delegate void AccessSettingsCallback(int sessionUniqueId, ref int value);

    /// <summary>
    /// COM-visible access manager for one session and one of FileAccess, AudioAccess and
    /// TWAINAccess; the settings are read and stored through the client's Get and Set functions.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("c5c997c5-0375-4879-8b41-867d7528fd02")]
    public sealed class AccessManager : RedirectionManagerBase, IAccessManager
    {
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public AccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, null, parent, false)
        {
            CdfLogger.TraceEntryExitLog("AccessManager::AccessManager : Entry and Exit");
        }

        /// <summary>
        /// Stores nothing while inactive or when the settings are disabled; returns whether the
        /// manager was active.
        /// </summary>
        public bool StoreSettings(IAccessSettings settings)
        {
            CdfLogger.TraceEntryExitLog("AccessManager::StoreSettings : Entry");
            AccessSettings accessSettings = (AccessSettings)settings;
            if (isActive)
            {
                if (accessSettings.Enabled)
                {
                    int value = accessSettings.GetAbsoluteValue();
                    GetSettingsCallback<AccessSettingsCallback>(SettingsCallbackFunction.Set)(SessionId, ref value);
                }
            }
            else
            {
                CdfLogger.TraceMessage("AccessManager::StoreSettings : Access manager is not active");
            }
            CdfLogger.TraceEntryExitLog("AccessManager::StoreSettings : Exit");
            return isActive;
        }

        /// <summary>
        /// Returns default settings when inactive.
        /// </summary>
        public IAccessSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("AccessManager::RetrieveSettings : Entry");
            AccessSettings retrievedSettings = new AccessSettings();
            if (isActive)
            {
                int value = 0;
                GetSettingsCallback<AccessSettingsCallback>(SettingsCallbackFunction.Get)(SessionId, ref value);
                retrievedSettings.SetAbsoluteValue(value);
            }
            else
            {
                CdfLogger.TraceMessage("AccessManager::RetrieveSettings : Access manager is not active");
            }
            CdfLogger.TraceEntryExitLog("AccessManager::RetrieveSettings : Exit");
            return retrievedSettings;
        }
    }
}
