/*
 * Dual COM interface that gets and sets WC settings as one WCSettingsData value.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("EA67A298-25C1-4F2C-91D9-2F8CFBE09485")]
    public interface IWCSettings
    {
        WCSettingsData Get();
        void Set(WCSettingsData data);
    }
}
