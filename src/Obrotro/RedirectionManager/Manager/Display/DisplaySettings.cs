/*
 * Get returns the stored DisplaySettingsData and Set replaces it; before any Set, Get returns the
 * field's default.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Display
{
    /// <summary>
    /// The session's display settings, kept as their DisplaySettingsData.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("996b8195-57bb-45b0-b7ca-70fcbd853b27")]
    public sealed class DisplaySettings : IDisplaySettings
    {
        /// <summary>
        /// DisplayManager fills this through Set after the client's Get function runs.
        /// </summary>
        DisplaySettingsData data;

        public DisplaySettingsData Get()
        {
            return data;
        }

        public void Set(DisplaySettingsData data)
        {
            this.data = data;
        }
    }
}
