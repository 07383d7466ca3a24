/*
 * Dual COM interface to store and retrieve IFlashSettings; unlike the other manager interfaces
 * here it offers no callback registration.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("ef7bc983-566f-4a8e-9e3a-32db95f46fa6")]
    public interface IFlashManager
    {
        bool StoreSettings(IFlashSettings settings);
        IFlashSettings RetrieveSettings();
    }
}
