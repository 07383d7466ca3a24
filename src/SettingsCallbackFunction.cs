/*
 * Codes for registering native Get and Set callbacks with settings managers.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [Guid("282756C7-7342-43BE-A109-05B9B3771143")]
    public enum SettingsCallbackFunction
    {
        Get,
        Set,
    }
}
