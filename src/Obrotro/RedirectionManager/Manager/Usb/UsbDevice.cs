/*
 * Wraps one UsbDeviceData so COM clients can read and change each of its fields through a
 * property. Each property reads or writes the matching field of the held value, and Get and Set
 * move the whole value at once. FromString turns the Connection text of a device list item into a
 * UsbDeviceConnectionStatus.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    /// <summary>
    /// One USB device of the session's device or insert list, kept as its UsbDeviceData.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("ab327e38-e04e-4d4a-9ea5-0bd2e56751e8")]
    public sealed class UsbDevice : IUsbDevice
    {
        /// <summary>
        /// Default until Set runs; every property below reads and writes this one field.
        /// </summary>
        UsbDeviceData data;

        public UsbDeviceData Get()
        {
            return data;
        }

        /// <summary>
        /// Replaces the value behind every property at once, so values written earlier through the
        /// properties are lost.
        /// </summary>
        public void Set(UsbDeviceData data)
        {
            this.data = data;
        }

        public string DeviceId
        {
            get { return data.DeviceId; }
            set { data.DeviceId = value; }
        }

        public string DisplayName
        {
            get { return data.DisplayName; }
            set { data.DisplayName = value; }
        }

        public UsbDeviceConnectionStatus ConnectionStatus
        {
            get { return data.ConnectionStatus; }
            set { data.ConnectionStatus = value; }
        }

        public bool Attach
        {
            get { return data.Attach; }
            set { data.Attach = value; }
        }

        public bool GenericDevice
        {
            get { return data.GenericDevice; }
            set { data.GenericDevice = value; }
        }

        public bool OptiVCEnabled
        {
            get { return data.OptiVCEnabled; }
            set { data.OptiVCEnabled = value; }
        }

        public bool DenyRule
        {
            get { return data.DenyRule; }
            set { data.DenyRule = value; }
        }

        public bool GUsbMode
        {
            get { return data.GUsbMode; }
            set { data.GUsbMode = value; }
        }

        public string VID
        {
            get { return data.VID; }
            set { data.VID = value; }
        }

        public string PID
        {
            get { return data.PID; }
            set { data.PID = value; }
        }

        public string Release
        {
            get { return data.Release; }
            set { data.Release = value; }
        }

        /// <summary>
        /// Maps the Connection text of a device list Item; any other text gives Unknown.
        /// </summary>
        public static UsbDeviceConnectionStatus FromString(string connection)
        {
            // Matching is exact and case-sensitive, so "local" gives Unknown, and a null text also
            // falls to the default case and gives Unknown.
            switch (connection)
            {
                case "Local":
                    return UsbDeviceConnectionStatus.Local;
                case "Busy":
                    return UsbDeviceConnectionStatus.Busy;
                case "ThisSession":
                    return UsbDeviceConnectionStatus.ThisSession;
                case "OtherSession":
                    return UsbDeviceConnectionStatus.OtherSession;
                default:
                    return UsbDeviceConnectionStatus.Unknown;
            }
        }
    }
}
