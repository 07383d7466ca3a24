using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using ClientHost;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Access;
using Obrotro.RedirectionManager.Manager.Usb;
using Xunit;

namespace Obrotro.RedirectionManager.Tests
{
    public sealed class UsbManagerTests : ClientHostTest
    {
        /// <summary>
        /// Each ID must match a DeviceID in the session's device list. AttachedCamera is the only
        /// device the tests expect to count as attached at the start, and DeniedReader carries a
        /// deny rule.
        /// </summary>
        const string FlashDrive = @"USB\VID_0781&PID_5567\4C530001";
        const string AttachedCamera = @"USB\VID_046D&PID_0825\1";
        const string LocalCamera = @"USB\VID_046D&PID_0825\2";
        const string DeniedReader = @"USB\VID_147E&PID_2016\0";

        static UsbDevice Device(string id)
        {
            return new UsbDevice { DeviceId = id };
        }

        /// <summary>
        /// Single throws unless exactly one listed device has the ID, and a null list throws as
        /// well, so a wrong ID fails the test at once.
        /// </summary>
        static UsbDeviceData Find(IUsbManager usb, string id)
        {
            return usb.ListDevices().Select(device => device.Get()).Single(data => data.DeviceId == id);
        }

        [Fact]
        public void ControllerKeepsOneManagerPerSessionAndCategory()
        {
            host.Execute("add 1 USB");
            host.Execute("add 2 USB");
            host.Execute("add 1 TWAINAccess");
            IManager first = host.Controller.GetManager(1, ManagerCategory.USB);
            // A second add for the same session and category keeps the existing manager, though
            // Host registers its event handlers on it again.
            host.Execute("add 1 USB");
            Assert.Same(first, host.Controller.GetManager(1, ManagerCategory.USB));
            Assert.NotSame(first, host.Controller.GetManager(2, ManagerCategory.USB));
            Assert.IsType<AccessManager>(host.Controller.GetManager(1, ManagerCategory.TWAINAccess));

            host.Execute("remove 1 USB");
            Assert.Null(host.Controller.GetManager(1, ManagerCategory.USB));
            Assert.NotNull(host.Controller.GetManager(2, ManagerCategory.USB));
            // removeall clears the managers of every session, so both remaining lookups give null.
            host.Execute("removeall");
            Assert.Null(host.Controller.GetManager(2, ManagerCategory.USB));
            Assert.Null(host.Controller.GetManager(1, ManagerCategory.TWAINAccess));
        }

        [Fact]
        public void StatusFollowsTheDriverStatus()
        {
            IManager usb = Add<IManager>(1, ManagerCategory.USB);
            // Host writes a USBDriverStatus message to session 1's USB channel, the pipe it stored
            // when that channel connected; Starting is expected to make the manager inactive.
            host.Execute("status 1 Starting");
            Assert.True(WaitFor(() => !usb.IsActive()));
            host.Execute("status 1 Ready");
            // The line just before the True event must end with USB False, so the manager has to
            // report going inactive and then active, in that order.
            Assert.True(WaitFor(() => output.ToString().Contains("USB False" + Environment.NewLine + "OnStatusChanged 1 USB True")));
            Assert.True(usb.IsActive());
        }

        [Fact]
        public void ListDevicesSortsByNameThenIdAndSkipsIncompleteItems()
        {
            IUsbManager usb = Add<IUsbManager>(1, ManagerCategory.USB);
            IUsbDevice[] devices = usb.ListDevices();
            // Five devices are expected, ordered by display name and then by ID, with incomplete
            // items left out.
            Assert.Equal(new[] { AttachedCamera, LocalCamera, DeniedReader, FlashDrive, @"USB\VID_04F9&PID_0042\P1" },
                devices.Select(device => device.Get().DeviceId));
            Assert.Equal(new UsbDeviceData
            {
                DeviceId = DeniedReader, DisplayName = "Fingerprint Reader", ConnectionStatus = UsbDeviceConnectionStatus.Local,
                GenericDevice = true, GUsbMode = true, DenyRule = true, VID = "147E", PID = "2016", Release = "0001",
            }, devices[2].Get());
            Assert.Equal(UsbDeviceConnectionStatus.OtherSession, devices[4].Get().ConnectionStatus);
            Assert.True(devices[0].Get().OptiVCEnabled);
            // Only AttachedCamera counts as attached, which the next test confirms by expecting
            // false once that camera is released.
            Assert.True(usb.AreDevicesAttached());
        }

        [Fact]
        public void AttachReleaseAndRedirectionModeReachTheSession()
        {
            IUsbManager usb = Add<IUsbManager>(1, ManagerCategory.USB);
            // The release succeeds because the camera's Connection is ThisSession. Host sets it to
            // Local and sends no reply, since it replies only to failures.
            usb.ReleaseDevice(Device(AttachedCamera));
            Assert.False(usb.AreDevicesAttached());
            // FlashDrive is Local and has no deny rule, so the attach passes every check in
            // Redirect and its Connection becomes ThisSession.
            usb.AttachDevice(Device(FlashDrive));
            // Host copies the request's Generic text into the item's RedirectionMode, and the list
            // is expected to report that as GUsbMode.
            usb.SetRedirectionMode(Device(LocalCamera), true);
            Assert.Equal(UsbDeviceConnectionStatus.ThisSession, Find(usb, FlashDrive).ConnectionStatus);
            Assert.True(Find(usb, LocalCamera).GUsbMode);
            Assert.True(usb.AreDevicesAttached());
        }

        [Fact]
        public void FailedAttachAndReleaseShowTheErrorPopupInSeamlessModalMode()
        {
            IUsbManager usb = Add<IUsbManager>(1, ManagerCategory.USB);
            // The attach fails with error 5 because the reader's item has a deny rule set to true.
            usb.AttachDevice(Device(DeniedReader));
            // The attach failure message gets the device name and error code from Host's reply.
            ClosePopup("The USB device Fingerprint Reader could not be attached to this session (error 5).");
            // FlashDrive's Connection is not ThisSession, so Redirect gives error 1167.
            usb.ReleaseDevice(Device(FlashDrive));
            ClosePopup("The USB device Flash Drive could not be released from this session (error 1167).");
        }

        void ClosePopup(string text)
        {
            Form popup = null;
            // WaitFor polls every 50 ms, up to 200 times, for an open form with this title.
            Assert.True(WaitFor(() => (popup = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "USB Device Redirection")) != null));
            // The message is read by reflection from the form's private msgbox_text field, so
            // renaming that field breaks this check.
            Assert.Equal(text, popup.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup));
            // The start line must already be the last output once the popup is open, so modal mode
            // begins by then and doesn't end while the popup shows.
            Assert.EndsWith("SeamlessModalMode 1 start" + Environment.NewLine, output.ToString());
            // Close goes through Invoke, so it runs on the thread that owns the form's handle, as
            // Windows Forms requires.
            popup.Invoke((MethodInvoker)popup.Close);
            Assert.True(WaitFor(() => output.ToString().EndsWith("SeamlessModalMode 1 end" + Environment.NewLine)));
        }

        [Fact]
        public void StoreSettingsSkipsTheReadOnlySection()
        {
            IUsbManager usb = Add<IUsbManager>(1, ManagerCategory.USB);
            UsbSettingsData data = usb.RetrieveSettings().Get();
            // Only ExistingDevices is expected to be read-only; NewDevicesReadOnly stays at its
            // default.
            Assert.Equal(new UsbSettingsData
            {
                ExistingDevices = UsbInsertionAction.Always, ExistingDevicesReadOnly = true, NewDevices = UsbInsertionAction.Ask,
            }, data);
            data.ExistingDevices = UsbInsertionAction.Ignore;
            data.NewDevices = UsbInsertionAction.Always;
            UsbSettings settings = new UsbSettings();
            settings.Set(data);
            Assert.True(usb.StoreSettings(settings));
            data = usb.RetrieveSettings().Get();
            // Host copies every element it receives into USBRetrieveSettings, so ExistingDevices
            // still reading Always shows the manager left the read-only part out of its request.
            Assert.Equal(UsbInsertionAction.Always, data.ExistingDevices);
            Assert.Equal(UsbInsertionAction.Always, data.NewDevices);
        }

        [Fact]
        public void InsertionWithoutNotificationIsAnsweredAtOnce()
        {
            IUsbManager usb = Add<IUsbManager>(1, ManagerCategory.USB);
            // Host sends a USBInsertionAction with the camera's name and ID; no notification is
            // registered, so the manager is expected to answer it at once.
            host.Execute("insert 1 " + AttachedCamera);
            // The camera ends up Local, so the answer was a release. Redirect treats any element
            // other than USBDeviceAttach as a release, and releasing a ThisSession device makes it
            // Local.
            Assert.True(WaitFor(() => Find(usb, AttachedCamera).ConnectionStatus == UsbDeviceConnectionStatus.Local));
            Assert.Contains("WaitForUIShowup 1", output.ToString());
            // Once answered, no insertion list is expected to remain.
            Assert.Null(usb.GetInsertList());
        }

        [Fact]
        public void InsertionWithNotificationIsShownThenAnswered()
        {
            IUsbManager usb = Add<IUsbManager>(1, ManagerCategory.USB);
            // notify registers Host's InsertNotification, whose ShowInsertNotification prints each
            // device in the manager's insert list.
            host.Execute("notify 1");
            host.Execute("insert 1 " + FlashDrive);
            Assert.True(WaitFor(() => output.ToString().Contains("Inserted 1: " + FlashDrive + " | Flash Drive")));
            // insertlist marks each listed device for attach, stores the list back and sends it;
            // Host's Redirect then moves the drive from Local to ThisSession.
            host.Execute("insertlist 1 attach");
            Assert.Equal(UsbDeviceConnectionStatus.ThisSession, Find(usb, FlashDrive).ConnectionStatus);
        }

        [Fact]
        public void StopRaisesOnStoppedAndDisposesTheNotification()
        {
            IUsbManager usb = Add<IUsbManager>(1, ManagerCategory.USB);
            host.Execute("notify 1");
            // The stand-in answers under its session lock, so holding that lock keeps ListDevices
            // waiting while the manager stops.
            object sessions = typeof(Host).GetField("sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
            // Starts non-null, so the null asserted later can only come from ListDevices itself.
            IUsbDevice[] waited = new IUsbDevice[0];
            Thread waiter = new Thread(() => waited = usb.ListDevices()) { IsBackground = true };
            lock (sessions)
            {
                waiter.Start();
                // Waits until the thread blocks, which here is ListDevices waiting for an answer
                // that Host can't give while the lock is held.
                Assert.True(WaitFor(() => (waiter.ThreadState & ThreadState.WaitSleepJoin) != 0));
                // The manager is removed while its list request is still unanswered.
                host.Execute("remove 1 USB");
            }
            // Joining within five seconds shows that stopping released the waiting call.
            Assert.True(waiter.Join(5000));
            Assert.Null(waited);
            Assert.Contains("OnStatusChanged 1 USB False", output.ToString());
            Assert.Contains("OnStopped 1 USB", output.ToString());
            Assert.Contains("InsertNotification 1 disposed", output.ToString());
            // The stopped manager keeps answering ListDevices with null.
            Assert.Null(usb.ListDevices());
        }
    }
}
