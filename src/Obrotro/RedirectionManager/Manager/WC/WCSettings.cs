/*
 * Holds one WCSettingsData value behind IWCSettings, the only interface COM callers see here: Set
 * replaces it, Get returns it, and Get before any Set gives the field's default.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.WC
{
    /// <summary>
    /// The session's webcam settings, kept as their WCSettingsData.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1fe1c8b0-23cf-47fc-af0a-31749814a212")]
    public sealed class WCSettings : IWCSettings
    {
        WCSettingsData data;

        public WCSettingsData Get()
        {
            return data;
        }

        public void Set(WCSettingsData data)
        {
            this.data = data;
        }
    }
}
