/*
 * Get returns the stored FlashSettingsData and Set replaces it; before any Set, Get returns the
 * field's default.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Flash
{
    /// <summary>
    /// The session's Flash settings, kept as their FlashSettingsData.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("7af2f090-c48a-4b12-a04c-9f35e6e6e0f2")]
    public sealed class FlashSettings : IFlashSettings
    {
        /// <summary>
        /// FlashManager uses a single FlashSettings both as its lock and as the store for its last
        /// reply, so Set there runs under that lock.
        /// </summary>
        FlashSettingsData data;

        public FlashSettingsData Get()
        {
            return data;
        }

        public void Set(FlashSettingsData data)
        {
            this.data = data;
        }
    }
}
