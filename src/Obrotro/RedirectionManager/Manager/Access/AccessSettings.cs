using System;
using System.Runtime.InteropServices;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Access
{
    /// <summary>
    /// One access setting (FileAccess, AudioAccess or TWAINAccess) as a single integer; a disabled
    /// setting is not stored.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("3856162b-c1c3-4ac8-81fb-0fd9af283fb9")]
    public sealed class AccessSettings : IAccessSettings
    {
        int value;
        bool enabled = true;

        public int GetAbsoluteValue()
        {
            return value;
        }

        public void SetAbsoluteValue(int value)
        {
            this.value = value;
        }

        public void SetEnabled(bool value)
        {
            enabled = value;
        }

        public bool Enabled
        {
            get { return enabled; }
        }
    }
}
