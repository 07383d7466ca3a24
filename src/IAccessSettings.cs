/*
 * Dual COM interface over one access setting: an integer value with a getter and setter, plus a
 * write-only enabled flag.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("90CB0C51-C016-4848-AC11-AC913852B365")]
    public interface IAccessSettings
    {
        int GetAbsoluteValue();
        void SetAbsoluteValue(int value);
        void SetEnabled(bool value);
    }
}
