/*
 * Holds the session's USB insertion actions for existing and new devices, each with a read-only
 * flag, in one UsbSettingsData that the properties read and write field by field. FromString and
 * ToString convert an action to and from text, and both fall back to Ignore.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    /// <summary>
    /// The session's USB insertion actions, kept as their UsbSettingsData.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("c1432214-ed02-407e-bf3a-d990cf6b7682")]
    public sealed class UsbSettings : IUsbSettings
    {
        UsbSettingsData data;

        public UsbSettingsData Get()
        {
            return data;
        }

        public void Set(UsbSettingsData data)
        {
            this.data = data;
        }

        public UsbInsertionAction ExistingDevices
        {
            get { return data.ExistingDevices; }
            set { data.ExistingDevices = value; }
        }

        public bool ExistingDevicesReadOnly
        {
            get { return data.ExistingDevicesReadOnly; }
            set { data.ExistingDevicesReadOnly = value; }
        }

        public UsbInsertionAction NewDevices
        {
            get { return data.NewDevices; }
            set { data.NewDevices = value; }
        }

        public bool NewDevicesReadOnly
        {
            get { return data.NewDevicesReadOnly; }
            set { data.NewDevicesReadOnly = value; }
        }

        /// <summary>
        /// Maps the names Ignore, Always and Ask; any other text gives Ignore.
        /// </summary>
        public static UsbInsertionAction FromString(string action)
        {
            // Matching is case-sensitive, so "always" gives Ignore, and so does a null text; a
            // round trip through ToString and back keeps Always, Ask and Ignore unchanged.
            switch (action)
            {
                case "Always":
                    return UsbInsertionAction.Always;
                case "Ask":
                    return UsbInsertionAction.Ask;
                default:
                    return UsbInsertionAction.Ignore;
            }
        }

        /// <summary>
        /// This static overload takes an action; it does not replace object.ToString, which still
        /// returns the type name for an instance.
        /// </summary>
        public static string ToString(UsbInsertionAction action)
        {
            switch (action)
            {
                case UsbInsertionAction.Always:
                    return "Always";
                case UsbInsertionAction.Ask:
                    return "Ask";
                default:
                    return "Ignore";
            }
        }
    }
}
