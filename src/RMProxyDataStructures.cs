/*
 * Defines COM-visible value types for USB device state, USB insertion policy and webcam settings.
 * Each struct uses sequential layout, so field order fixes the layout COM clients see.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    #region UsbDeviceData

    /// <summary>
    /// Reordering or inserting fields changes the marshaled layout, so COM clients compiled against
    /// the old layout would misread it.
    /// </summary>
    [Guid("d242c42b-3154-4f7d-bd5e-2af3e9c117df")]
    [ComVisible(true)]
    [StructLayout(LayoutKind.Sequential)]
    public struct UsbDeviceData
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string DeviceId;

        [MarshalAs(UnmanagedType.BStr)]
        public string DisplayName;

        public UsbDeviceConnectionStatus ConnectionStatus;

        /// <summary>
        /// UnmanagedType.Bool marshals this as a 4-byte Win32 BOOL, not a 1-byte value.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Attach;

        [MarshalAs(UnmanagedType.Bool)]
        public bool GenericDevice;

        [MarshalAs(UnmanagedType.Bool)]
        public bool OptiVCEnabled;

        [MarshalAs(UnmanagedType.Bool)]
        public bool DenyRule;

        [MarshalAs(UnmanagedType.Bool)]
        public bool GUsbMode;

        [MarshalAs(UnmanagedType.BStr)]
        public string VID;

        [MarshalAs(UnmanagedType.BStr)]
        public string PID;

        [MarshalAs(UnmanagedType.BStr)]
        public string Release;
    }

    #endregion

    [Guid("652a4ede-6bf5-470f-9311-ec2f4ed6552d")]
    [ComVisible(true)]
    public enum UsbInsertionAction
    {
        /// <summary>
        /// With no explicit values, Ignore is 0, Always is 1 and Ask is 2, so reordering members
        /// changes the numbers COM clients receive.
        /// </summary>
        Ignore,
        Always,
        Ask
    }

    #region UsbSettingsData

    [Guid("d9057076-f1e4-4330-b06b-ecf73831489f")]
    [ComVisible(true)]
    [StructLayout(LayoutKind.Sequential)]
    public struct UsbSettingsData
    {
        public UsbInsertionAction ExistingDevices;

        [MarshalAs(UnmanagedType.Bool)]
        public bool ExistingDevicesReadOnly;

        public UsbInsertionAction NewDevices;

        [MarshalAs(UnmanagedType.Bool)]
        public bool NewDevicesReadOnly;
    }

    #endregion

    #region WCSettingsData

    [Guid("CE6FC689-A980-49F3-86CD-D7D8D999B88E")]
    [ComVisible(true)]
    [StructLayout(LayoutKind.Sequential)]
    public struct WCSettingsData
    {
        /// <summary>
        /// These strings have no MarshalAs attribute, so they get the default string marshaling for
        /// struct fields rather than BSTR.
        /// </summary>
        public string DefWebCamName;
        public string ServerName;
    }

    #endregion
}
