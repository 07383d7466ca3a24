/*
 * Bridges COM callers and a USB redirection channel: requests and commands go out as small XML
 * strings through TransmitData, and replies arrive in ProcessData, which dispatches on the root
 * element name. Queries that need an answer, ListDevices and RetrieveSettings, hold a monitor
 * while transmitting and then Wait on it; the matching ProcessData branch fills DeviceListData or
 * SettingsData and Pulses that monitor. PipeStateChange and Stop also Pulse both monitors after
 * clearing isActive, so a waiter wakes and rechecks isActive to tell a reply from a shutdown.
 * Device insertions fill InsertDeviceListData, which SendInsertList later turns into attach or
 * release commands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.IO;
using System.Xml;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Access;
using Obrotro.RedirectionManager.Properties;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("a8bef34f-f1b4-41a0-9a04-f4bf9f2fd1de")]
    public sealed class UsbManager : RedirectionManagerBase, IUsbManager
    {
        /// <summary>
        /// Holds the last parsed settings reply and also serves as the monitor that
        /// RetrieveSettings waits on and ProcessData pulses; RetrieveSettings hands this same
        /// instance back to callers.
        /// </summary>
        readonly UsbSettings SettingsData = new UsbSettings();
        /// <summary>
        /// Replaced wholesale by each USBDeviceList message under DeviceListLock; null until the
        /// first one arrives.
        /// </summary>
        UsbDevice[] DeviceListData;
        /// <summary>
        /// Monitor pairing the Wait in ListDevices with the Pulse in the USBDeviceList branch,
        /// PipeStateChange and Stop.
        /// </summary>
        readonly Object DeviceListLock = new Object();
        /// <summary>
        /// Pending inserted devices: set by a USBInsertionAction message or SetInsertList, cleared
        /// to null by SendInsertList once sent.
        /// </summary>
        UsbDevice[] InsertDeviceListData;
        /// <summary>
        /// Registered insertion UI, set by RegisterUSBInsertNotification; while null, insertions
        /// are answered at once by SendInsertList.
        /// </summary>
        private IUsbInsertNotification uin;

        /// <summary>
        /// LinkDemand requires the immediate caller to hold unmanaged-code permission; the base
        /// constructor receives the session id, callbacks, the "CTXGUSB" name and the parent
        /// window.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public UsbManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXGUSB", parent, true)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::UsbManager : Entry and Exit");
        }

        /// <summary>
        /// Handles one message from the channel. Only the first node read is dispatched on, so a
        /// message must begin directly with its root element; an XML declaration or leading
        /// whitespace gives a node whose name matches no case and lands in default.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ProcessData : Entry");

            MemoryStream inputStream = new MemoryStream(data);
            XmlReader xmlReader = XmlReader.Create(inputStream);
            if (xmlReader.Read())
            {
                CdfLogger.TraceMessage("UsbManager::ProcessData : processing tag {0}", xmlReader.Name);

                switch (xmlReader.Name)
                {
                    case "USBDriverStatus":
                        // Read moves to the text inside the element; the manager is active only
                        // for the exact text Ready, so ready in lower case deactivates it, and
                        // listeners are notified even when the value did not change.
                        if (xmlReader.Read())
                        {
                            isActive = (xmlReader.Value == "Ready");
                            OnStatusActiveChanged();
                        }
                        break;
                    case "USBInsertionAction":
                        // Insertions are ignored while inactive, leaving any earlier
                        // InsertDeviceListData untouched.
                        if (isActive)
                        {
                            xmlReader.MoveToAttribute("SessionStart");

                            Queue<UsbDevice> devicesQueue = new Queue<UsbDevice>();
                            // An Item yields a device only if its subtree holds a DeviceName
                            // element followed later by a DeviceID element; ReadToFollowing only
                            // moves forward, so order matters and an Item lacking either is
                            // skipped.
                            if (xmlReader.ReadToFollowing("Item"))
                            {
                                do
                                {
                                    XmlReader deviceReader = xmlReader.ReadSubtree();
                                    if (deviceReader.ReadToFollowing("DeviceName"))
                                    {
                                        string deviceName = deviceReader.ReadString();
                                        if (deviceReader.ReadToFollowing("DeviceID"))
                                        {
                                            string deviceID = deviceReader.ReadString();
                                            UsbDevice device = new UsbDevice();
                                            device.DisplayName = deviceName;
                                            device.DeviceId = deviceID;
                                            devicesQueue.Enqueue(device);
                                        }
                                    }

                                    xmlReader.ReadEndElement();
                                } while (xmlReader.ReadToFollowing("Item"));
                            }

                            // The pending list is replaced even when no valid Item was found,
                            // giving an empty array rather than null.
                            InsertDeviceListData = new UsbDevice[devicesQueue.Count];
                            for (int i = 0; i < InsertDeviceListData.Length; i++)
                            {
                                InsertDeviceListData[i] = devicesQueue.Dequeue();
                            }

                            if (InsertDeviceListData.Length > 0)
                            {

                                // Nothing about the insertion is shown or sent before the host's
                                // WaitForUIShowup callback returns for this session.
                                Callbacks.WaitForUIShowup(SessionId);

                                // With a registered notification its ShowInsertNotification result
                                // is ignored and nothing is sent here; without one, the list is
                                // sent right away with each device's current Attach flag.
                                if(usbInsertNotification != null)
                                {
                                        usbInsertNotification.ShowInsertNotification();
                                }
                                else
                                {
                                        if(InsertDeviceListData.Length > 0)
                                        {
                                            SendInsertList();
                                        }
                                }
                            
                            }
                        }
                        break;
                    case "USBDeviceList":
                        #region Process Device List
                        // When ListDevices is waiting, it took this lock before sending its
                        // request, so this Enter can only succeed once that caller is inside Wait
                        // and the Pulse below cannot be missed.
                        Monitor.Enter(DeviceListLock);
                        {
                            Queue<UsbDevice> devicesQueue = new Queue<UsbDevice>();
                            // An Item becomes a device only if all ten children appear in this
                            // order: DeviceName, DeviceID, Connection, DeviceType, OptiEnabled,
                            // RedirectionMode, DenyRule, VID, PID, Release; one missing or
                            // reordered element drops the whole Item.
                            if (xmlReader.ReadToFollowing("Item"))
                            {
                                do
                                {
                                    XmlReader deviceReader = xmlReader.ReadSubtree();
                                    if (deviceReader.ReadToFollowing("DeviceName"))
                                    {
                                        string deviceName = deviceReader.ReadString();
                                        if (deviceReader.ReadToFollowing("DeviceID"))
                                        {
                                            string deviceID = deviceReader.ReadString();
                                            if (deviceReader.ReadToFollowing("Connection"))
                                            {
                                                string deviceConnection = deviceReader.ReadString();
                                                if (deviceReader.ReadToFollowing("DeviceType"))
                                                {
                                                    string deviceType = deviceReader.ReadString();
                                                    if (deviceReader.ReadToFollowing("OptiEnabled"))
                                                    {
                                                        string deviceOpti = deviceReader.ReadString();
                                                        if (deviceReader.ReadToFollowing("RedirectionMode"))
                                                        {
                                                            string deviceMode = deviceReader.ReadString();
                                                            if (deviceReader.ReadToFollowing("DenyRule"))
                                                            {
                                                                string denyRule = deviceReader.ReadString();
                                                                if (deviceReader.ReadToFollowing("VID"))
                                                                {
                                                                    string vid = deviceReader.ReadString();
                                                                    if (deviceReader.ReadToFollowing("PID"))
                                                                    {
                                                                        string pid = deviceReader.ReadString();
                                                                        if (deviceReader.ReadToFollowing("Release"))
                                                                        {
                                                                            string release = deviceReader.ReadString();
                                                                            // Flags compare exact, case-sensitive text:
                                                                            // DeviceType generic sets GenericDevice, and
                                                                            // OptiEnabled, RedirectionMode and DenyRule set
                                                                            // their flags only for true, so True or 1 read as
                                                                            // false.
                                                                            UsbDevice device = new UsbDevice();
                                                                            device.DisplayName = deviceName;
                                                                            device.DeviceId = deviceID;
                                                                            device.ConnectionStatus = UsbDevice.FromString(deviceConnection);
                                                                            device.GenericDevice = (deviceType == "generic");
                                                                            device.OptiVCEnabled = (deviceOpti == "true");
                                                                            device.GUsbMode = (deviceMode == "true");
                                                                            device.DenyRule = (denyRule == "true");
                                                                            device.VID = vid;
                                                                            device.PID = pid;
                                                                            device.Release = release;
                                                                            devicesQueue.Enqueue(device);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    xmlReader.ReadEndElement();
                                } while (xmlReader.ReadToFollowing("Item"));
                            }
                            // DeviceListData becomes a fresh array in the order the Items arrived;
                            // ListDevices sorts it afterwards.
                            DeviceListData = new UsbDevice[devicesQueue.Count];
                            for (int i = 0; i < DeviceListData.Length; i++)
                            {
                                DeviceListData[i] = devicesQueue.Dequeue();
                            }
                        }
                        // Pulse wakes one waiting ListDevices caller; with no waiter it has no
                        // effect and the new list simply stays for the next call.
                        Monitor.Pulse(DeviceListLock);
                        Monitor.Exit(DeviceListLock);
                        #endregion
                        break;
                    case "USBRetrieveSettings":
                        #region Process Settings
                        // Same handshake as the device list: RetrieveSettings holds this lock
                        // while sending its request, so the Pulse here reaches it in Wait.
                        Monitor.Enter(SettingsData);
                        {
                            // NewDevices must come before ExistingDevices since ReadToFollowing
                            // only moves forward. A missing ReadOnly attribute keeps the previous
                            // flag, the comparison ignores case so TRUE counts, and a missing
                            // element leaves that setting as it was.
                            if (xmlReader.ReadToFollowing("NewDevices"))
                            {
                                string readOnly = xmlReader.GetAttribute("ReadOnly");
                                if (readOnly != null)
                                {
                                    SettingsData.NewDevicesReadOnly = (readOnly.ToLower() == "true");
                                }
                                SettingsData.NewDevices = UsbSettings.FromString(xmlReader.ReadString());
                            }
                            if (xmlReader.ReadToFollowing("ExistingDevices"))
                            {
                                string readOnly = xmlReader.GetAttribute("ReadOnly");
                                if (readOnly != null)
                                {
                                    SettingsData.ExistingDevicesReadOnly = (readOnly.ToLower() == "true");
                                }
                                SettingsData.ExistingDevices = UsbSettings.FromString(xmlReader.ReadString());
                            }
                        }
                        Monitor.Pulse(SettingsData);
                        Monitor.Exit(SettingsData);
                        #endregion
                        break;
                    case "USBDeviceAttach":
                        #region Process Error Device List
                        // Shows the device name and error code formatted into the UsbAttachFailure
                        // resource, only when DeviceName is followed by ErrorCode.
                        if (xmlReader.ReadToFollowing("DeviceName"))
                        {
                            string deviceName = xmlReader.ReadString();
                            if (xmlReader.ReadToFollowing("ErrorCode"))
                            {
                                string errorcode = xmlReader.ReadString();
                                {
                                    ShowPopup(Parent,
                                                String.Format(CultureInfo.CurrentUICulture, Resources.UsbAttachFailure, deviceName, errorcode),
                                                String.Format(CultureInfo.CurrentUICulture, Resources.UsbErrorCaption),
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Error);
                                }
                            }
                        }
                        #endregion
                        break;
                    case "USBDeviceRelease":
                        #region Process Error Device List
                        // Mirrors the attach branch, using the UsbReleaseFailure resource.
                        if (xmlReader.ReadToFollowing("DeviceName"))
                        {
                            string deviceName = xmlReader.ReadString();
                            if (xmlReader.ReadToFollowing("ErrorCode"))
                            {
                                string errorcode = xmlReader.ReadString();
                                    ShowPopup(Parent,
                                                String.Format(CultureInfo.CurrentUICulture, Resources.UsbReleaseFailure, deviceName, errorcode),
                                                String.Format(CultureInfo.CurrentUICulture, Resources.UsbErrorCaption),
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Error);
                            }
                        }
                        #endregion
                        break;

                    default:
                        // Logs the whole payload decoded as UTF-8, not just the tag name.
                        CdfLogger.TraceError("UsbManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
                        break;
                }
            }
            inputStream.Close();

            CdfLogger.TraceEntryExitLog("UsbManager::ProcessData : Exit");
        }

        /// <summary>
        /// Casts to the concrete UsbSettings, so any other IUsbSettings implementation throws
        /// InvalidCastException. Returns isActive, which says a command could be sent, not that it
        /// was applied.
        /// </summary>
        public bool StoreSettings(IUsbSettings settings)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::StoreSettings : Entry");
            UsbSettings usbSettings = (UsbSettings)settings;
            if (isActive)
            {
                // Only writable sections are sent. Example: NewDevicesReadOnly true and
                // ExistingDevicesReadOnly false gives
                // <USBStoreSettings><ExistingDevices>…</ExistingDevices></USBStoreSettings>; with
                // both read-only nothing is sent, yet true is still returned while active.
                if (!usbSettings.ExistingDevicesReadOnly || !usbSettings.NewDevicesReadOnly)
                {
                    StringBuilder cmd = new StringBuilder("<USBStoreSettings>");
                    if (!usbSettings.NewDevicesReadOnly)
                    {
                        cmd.Append("<NewDevices>");
                        cmd.Append(UsbSettings.ToString(usbSettings.NewDevices));
                        cmd.Append("</NewDevices>");
                    }
                    if (!usbSettings.ExistingDevicesReadOnly)
                    {
                        cmd.Append("<ExistingDevices>");
                        cmd.Append(UsbSettings.ToString(usbSettings.ExistingDevices));
                        cmd.Append("</ExistingDevices>");
                    }
                    cmd.Append("</USBStoreSettings>");
                    TransmitData(Encoding.UTF8.GetBytes(cmd.ToString()));
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::StoreSettings : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::StoreSettings : Exit");
            return isActive;
        }

        /// <summary>
        /// Round trip: returns a new default UsbSettings when inactive, otherwise the shared
        /// SettingsData filled by the reply, so later replies update the object the caller holds.
        /// </summary>
        public IUsbSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::RetrieveSettings : Entry");
            IUsbSettings retrievedSettings = new UsbSettings();
            if (isActive)
            {
                // The lock is taken before TransmitData so the reply handler in ProcessData cannot
                // Pulse before Wait releases the lock.
                Monitor.Enter(SettingsData);
                {
                    TransmitData(Encoding.UTF8.GetBytes("<USBRetrieveSettings></USBRetrieveSettings>"));
                    // Wait has no timeout: it returns after a USBRetrieveSettings reply or the
                    // Pulse from PipeStateChange or Stop, and isActive is rechecked to tell them
                    // apart.
                    Monitor.Wait(SettingsData);
                    if (isActive)
                    {
                        retrievedSettings = SettingsData;
                        Monitor.Exit(SettingsData);
                    }
                    else
                    {
                        Monitor.Exit(SettingsData);
                        CdfLogger.TraceMessage("UsbManager::RetrieveSettings : USB manager is not active");
                    }
                }
            }
            CdfLogger.TraceEntryExitLog("UsbManager::RetrieveSettings : Exit");
            return retrievedSettings;
        }

        /// <summary>
        /// Same request-and-wait handshake as RetrieveSettings, on DeviceListLock. Returns null
        /// when inactive before or during the wait, which AreDevicesAttached checks for.
        /// </summary>
        public IUsbDevice[] ListDevices()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ListDevices : Entry");
            UsbDevice[] result = null;
            if (isActive)
            {
                Monitor.Enter(DeviceListLock);
                TransmitData(Encoding.UTF8.GetBytes("<USBDeviceList></USBDeviceList>"));
                Monitor.Wait(DeviceListLock);

                if (isActive)
                {
                    // result is the DeviceListData array itself, not a copy, so the sort below,
                    // done after the lock is released, reorders the stored list too.
                    result = DeviceListData;
                    Monitor.Exit(DeviceListLock);
                //Sorting the list of device returned
                Array.Sort<UsbDevice>(result,
                    delegate(UsbDevice udd1, UsbDevice udd2)
                    {
                        // Orders by DisplayName, then by DeviceId for equal names, with
                        // culture-aware string comparison; example: (Disk, B2) and (Disk, A1) come
                        // out A1 first.
                        int retValue = udd1.DisplayName.CompareTo(udd2.DisplayName);
                        if (retValue == 0)
                        {
                            retValue = udd1.DeviceId.CompareTo(udd2.DeviceId);
                        }
                        return retValue;
                    }
                    );
                }
                else
                {
                Monitor.Exit(DeviceListLock);
                CdfLogger.TraceMessage("UsbManager::ListDevices : USB manager became inactive");
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::ListDevices : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::ListDevices : Exit ({0} devices)", result == null ? 0 : result.Length);
            return result;
        }

        /// <summary>
        /// Returns the stored array reference with no round trip: null before any insertion or
        /// after SendInsertList, which also sets every element of this same array to null, so a
        /// caller holding it sees nulls afterwards.
        /// </summary>
        public IUsbDevice[] GetInsertList()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::GetInsertList : Entry");
            UsbDevice[] result = null;
            if (isActive)
            {
                result = InsertDeviceListData;
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::GetInsertList : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::GetInsertList : Exit ({0} devices)", result == null ? 0 : result.Length);
            return result;
        }

        /// <summary>
        /// devices must not be null, since its Length is read for the trace first. References are
        /// copied into a new array, each cast to UsbDevice, so other IUsbDevice implementations
        /// throw InvalidCastException.
        /// </summary>
        public void SetInsertList(IUsbDevice[] devices)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SetInsertList : Entry ({0} devices)", devices.Length);
            if (isActive)
            {
                int count = 0;
                InsertDeviceListData = new UsbDevice[devices.Length];
                foreach (IUsbDevice uddCurrent in devices)
                {
                    InsertDeviceListData[count++] = (UsbDevice)uddCurrent;
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::SetInsertList : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::SetInsertList : Exit");
        }

        /// <summary>
        /// No reply is awaited. SecurityElement.Escape turns &lt;, &gt;, &amp;, quotes and
        /// apostrophes in the id into entities so it stays well-formed text inside DeviceID; a
        /// failure report arrives later as a USBDeviceAttach message, shown by ProcessData as a
        /// popup.
        /// </summary>
        public void AttachDevice(IUsbDevice device)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::AttachDevice : Entry (D{0})", ((UsbDevice)device).DeviceId);
            if (isActive)
            {
                TransmitData(Encoding.UTF8.GetBytes(
                    "<USBDeviceAttach>" +
                        "<DeviceID>" + SecurityElement.Escape(((UsbDevice)device).DeviceId) + "</DeviceID>" +
                    "</USBDeviceAttach>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::AttachDevice : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::AttachDevice : Exit");
        }

        /// <summary>
        /// Same as AttachDevice with the USBDeviceRelease command; its failure reports reach the
        /// USBDeviceRelease branch of ProcessData.
        /// </summary>
        public void ReleaseDevice(IUsbDevice device)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ReleaseDevice : Entry (D{0})", ((UsbDevice)device).DeviceId);
            if (isActive)
            {
                TransmitData(Encoding.UTF8.GetBytes(
                    "<USBDeviceRelease>" +
                        "<DeviceID>" + SecurityElement.Escape(((UsbDevice)device).DeviceId) + "</DeviceID>" +
                    "</USBDeviceRelease>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::ReleaseDevice : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::ReleaseDevice : Exit");
        }

        /// <summary>
        /// Performs a full ListDevices round trip and blocks like it; true as soon as any device
        /// reports ThisSession, false when inactive or when the list is null or empty.
        /// </summary>
        public bool AreDevicesAttached()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::AreDevicesAttached : Entry");
            bool result = false;
            if (isActive)
            {
                UsbDevice[] deviceList = (UsbDevice[])ListDevices();
                if (deviceList != null)
                {
                    foreach (UsbDevice udd in deviceList)
                    {
                        if (udd.ConnectionStatus == UsbDeviceConnectionStatus.ThisSession)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::AreDevicesAttached : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::AreDevicesAttached : Exit ({0})", result);
            return result;
        }

        /// <summary>
        /// gUsb true sends &lt;Generic&gt;true&lt;/Generic&gt; and is traced as Generic; false
        /// sends false and is traced as Optimized.
        /// </summary>
        public void SetRedirectionMode(IUsbDevice device, bool gUsb)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SetRedirectionMode : Entry (D{0} as {1})",
                ((UsbDevice)device).DeviceId,
                gUsb ? "Generic" : "Optimized");
            if (isActive)
            {
                TransmitData(Encoding.UTF8.GetBytes(
                    "<USBSetRedirectionMode>" +
                        "<DeviceID>" + SecurityElement.Escape(((UsbDevice)device).DeviceId) + "</DeviceID>" +
                        "<Generic>" + (gUsb ? "true" : "false") + "</Generic>" +
                    "</USBSetRedirectionMode>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::SetRedirectionMode : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::SetRedirectionMode : Exit");
        }

        /// <summary>
        /// Not gated on isActive, and sends even with nothing pending: a null or empty list yields
        /// just &lt;USBInsertionAction&gt;&lt;/USBInsertionAction&gt;.
        /// </summary>
        public void SendInsertList()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SendInsertList : Entry");
            
            var cmd = new StringBuilder("<USBInsertionAction>");

            // Works on the list as it stands now, so a new insertion arriving meanwhile is neither
            // indexed here nor cleared unanswered.
            UsbDevice[] devices = InsertDeviceListData;
            if (devices != null && devices.Length > 0)
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    UsbDevice device = devices[i];
                    // Each device becomes an attach or release command by its Attach flag.
                    // Example: A with Attach true and B with false give
                    // <USBDeviceAttach><DeviceID>A</DeviceID></USBDeviceAttach><USBDeviceRelease><DeviceID>B</DeviceID></USBDeviceRelease>
                    // inside the wrapper.
                    cmd.Append(device.Attach ? "<USBDeviceAttach>" : "<USBDeviceRelease>");
                    cmd.Append("<DeviceID>");
                    cmd.Append(SecurityElement.Escape(device.DeviceId));
                    cmd.Append("</DeviceID>");
                    cmd.Append(device.Attach ? "</USBDeviceAttach>" : "</USBDeviceRelease>");

                    // Clears the entry in the shared array itself, the same array GetInsertList
                    // hands out.
                    devices[i] = null;
                }
                // CompareExchange sets the field to null only while it still references devices;
                // an array stored by a newer insertion or SetInsertList meanwhile stays in place.
                Interlocked.CompareExchange(ref InsertDeviceListData, null, devices);
            }
            cmd.Append("</USBInsertionAction>");

            TransmitData(Encoding.UTF8.GetBytes(cmd.ToString()));

            CdfLogger.TraceEntryExitLog("UsbManager::SendInsertList : Exit");

        }

        /// <summary>
        /// Acts only on an active-to-inactive change; an inactive-to-active change is ignored here,
        /// so reactivation comes only from a USBDriverStatus Ready message.
        /// </summary>
        protected override void PipeStateChange(bool newActiveState)
        {
            if (isActive && !newActiveState)
            {
                isActive = false;
                OnStatusActiveChanged();
                // Pulses each monitor so a ListDevices or RetrieveSettings caller in Wait returns
                // and, seeing isActive false, gives back null or default settings.
                Monitor.Enter(DeviceListLock);
                Monitor.Pulse(DeviceListLock);
                Monitor.Exit(DeviceListLock);
                Monitor.Enter(SettingsData);
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
        }

        public override void Stop()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Stop : Entry");
            // Marks the manager inactive and, as PipeStateChange does, wakes callers waiting in
            // ListDevices or RetrieveSettings.
            isActive = false;
            OnStatusActiveChanged();
            Monitor.Enter(DeviceListLock);
            Monitor.Pulse(DeviceListLock);
            Monitor.Exit(DeviceListLock);
            Monitor.Enter(SettingsData);
            Monitor.Pulse(SettingsData);
            Monitor.Exit(SettingsData);
            // Listeners get OnStopped before the base class stops, and unlike PipeStateChange this
            // whole sequence runs even when the manager is already inactive.
            OnStopped();
            base.Stop();
            CdfLogger.TraceEntryExitLog("UsbManager::Stop : Exit");
        }

        /// <summary>
        /// Replaces any earlier registration. A non-null notification is initialized with this
        /// session's id, this manager and the caller's pointer; passing null makes later insertions
        /// go straight to SendInsertList.
        /// </summary>
        public void RegisterUSBInsertNotification(IUsbInsertNotification iuin, IntPtr ptrAppReceiverInstance)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::RegisterUSBInsertNotification : Entry");
            uin = iuin;

            if (uin != null)
            {
                uin.Initialize(SessionId, this, ptrAppReceiverInstance);
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::RegisterUSBInsertNotification : Invalid IUsbInsertNotification");
            }

            CdfLogger.TraceEntryExitLog("UsbManager::RegisterUSBInsertNotification : Exit");
        }

        /// <summary>
        /// ProcessData reads this to choose between showing the notification and replying at once.
        /// </summary>
        public IUsbInsertNotification usbInsertNotification
        {
            get
            {
                return uin;
            }
        }

        /// <summary>
        /// The disposing argument is only logged; the registered notification is disposed and
        /// dropped either way.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose(bool) : Entry ({0})", disposing);
            if (uin != null)
            {
                uin.Dispose();
                uin = null;
            }
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose(bool) : Exit");
        }

        /// <summary>
        /// The notification is disposed before base.Dispose, and GC.SuppressFinalize skips
        /// finalization for this instance.
        /// </summary>
        public override void Dispose()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose : Entry");
            Dispose(true);
            GC.SuppressFinalize(this);
            base.Dispose();
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose : Exit");
        }
    }
}
