// Stand-in for the native remote-session client that loads Obrotro.RedirectionManager. It does the
// client's part and no more: a hidden form as parent and session window, the native functions
// registered on InteropCallback, the event handlers and settings Get/Set functions of each manager
// it adds, and the remote side of the USB and Flash channels, served from a session file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using Obrotro.RedirectionManager;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Access;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Display;
using Obrotro.RedirectionManager.Manager.Flash;
using Obrotro.RedirectionManager.Manager.Usb;
using Obrotro.RedirectionManager.Manager.WC;

namespace ClientHost
{
    /// <summary>
    /// One client: runs one command line at a time and prints what comes back.
    /// </summary>
    public sealed class Host
    {
        static int lastChannelNumber;
        public readonly Controller Controller = new Controller();
        readonly TextWriter output;
        readonly string sessionFile;
        readonly IntPtr window = new Form().Handle;
        /// <summary>
        /// Keeps alive the delegates behind the function pointers handed out.
        /// </summary>
        readonly List<Delegate> functions = new List<Delegate>();
        /// <summary>
        /// The remote side's state per session, loaded from the session file; also the lock for it.
        /// </summary>
        readonly Dictionary<int, XmlDocument> sessions = new Dictionary<int, XmlDocument>();
        readonly Dictionary<int, Stream> usbChannels = new Dictionary<int, Stream>();
        /// <summary>
        /// Channels created but not yet served; served once the manager's handlers are registered.
        /// </summary>
        readonly List<Thread> pendingChannels = new List<Thread>();
        /// <summary>
        /// Per "session category": what the manager's Set function last received.
        /// </summary>
        readonly Dictionary<string, object> settings = new Dictionary<string, object>();

        public Host(string sessionFile, TextWriter output)
        {
            this.sessionFile = sessionFile;
            this.output = TextWriter.Synchronized(output);
            InteropCallback callbacks = new InteropCallback();
            callbacks.RegisterCallback(InteropCallbackFunction.GetGlobalChannelNumber, Keep(
                new GetGlobalChannelNumberFunction((session, name) => Interlocked.Increment(ref lastChannelNumber))));
            callbacks.RegisterCallback(InteropCallbackFunction.CreateChannelComms, Keep(
                new CreateChannelCommsFunction(CreateChannelComms)));
            callbacks.RegisterCallback(InteropCallbackFunction.WaitForUIShowup, Keep(
                new WaitForUIShowupFunction(session => this.output.WriteLine("WaitForUIShowup {0}", session))));
            callbacks.RegisterCallback(InteropCallbackFunction.StartOrEndSeamlessModalMode, Keep(
                new StartOrEndSeamlessModalModeFunction((session, start) =>
                    this.output.WriteLine("SeamlessModalMode {0} {1}", session, start ? "start" : "end"))));
            callbacks.RegisterCallback(InteropCallbackFunction.GetSessionMainWindow, Keep(
                new GetSessionMainWindowFunction(session => window)));
            Controller.Initialize(callbacks, window);
        }

        IntPtr Keep(Delegate function)
        {
            functions.Add(function);
            return Marshal.GetFunctionPointerForDelegate(function);
        }

        public void Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                Run(words, words.Length > 1 ? int.Parse(words[1]) : 0);
            }
            catch (Exception e)
            {
                output.WriteLine("error: {0}", e.Message);
            }
        }

        void Run(string[] words, int session)
        {
            IUsbManager usb = Controller.GetManager(session, ManagerCategory.USB) as IUsbManager;
            switch (words.Length > 0 ? words[0] : "")
            {
                case "":
                    break;
                case "removeall":
                    Controller.RemoveAll();
                    break;
                case "add":
                    Add(session, Parse<ManagerCategory>(words[2]));
                    break;
                case "remove":
                    Controller.RemoveManager(session, Parse<ManagerCategory>(words[2]));
                    break;
                case "active":
                    IManager manager = Controller.GetManager(session, Parse<ManagerCategory>(words[2]));
                    output.WriteLine(manager == null ? "no manager" : manager.IsActive().ToString());
                    break;
                case "devices":
                    PrintDevices(usb.ListDevices());
                    break;
                case "attached":
                    output.WriteLine(usb.AreDevicesAttached());
                    break;
                case "attach":
                    usb.AttachDevice(Device(words[2]));
                    break;
                case "release":
                    usb.ReleaseDevice(Device(words[2]));
                    break;
                case "mode":
                    usb.SetRedirectionMode(Device(words[2]), bool.Parse(words[3]));
                    break;
                case "usbsettings":
                    UsbSettingsData usbData = usb.RetrieveSettings().Get();
                    if (words.Length > 3)
                    {
                        usbData.ExistingDevices = Parse<UsbInsertionAction>(words[2]);
                        usbData.NewDevices = Parse<UsbInsertionAction>(words[3]);
                        UsbSettings usbSettings = new UsbSettings();
                        usbSettings.Set(usbData);
                        output.WriteLine("stored: {0}", usb.StoreSettings(usbSettings));
                    }
                    else
                    {
                        output.WriteLine("existing {0} read-only {1} new {2} read-only {3}", usbData.ExistingDevices,
                            usbData.ExistingDevicesReadOnly, usbData.NewDevices, usbData.NewDevicesReadOnly);
                    }
                    break;
                case "status":
                    Send(usbChannels[session], "<USBDriverStatus>" + SecurityElement.Escape(words[2]) + "</USBDriverStatus>");
                    break;
                case "insert":
                    StringBuilder insertion = new StringBuilder("<USBInsertionAction SessionStart=\"false\">");
                    for (int i = 2; i < words.Length; i++)
                    {
                        XmlElement item = FindItem(session, words[i]);
                        insertion.AppendFormat("<Item><DeviceName>{0}</DeviceName><DeviceID>{1}</DeviceID></Item>",
                            SecurityElement.Escape(item == null ? words[i] : item["DeviceName"].InnerText), SecurityElement.Escape(words[i]));
                    }
                    Send(usbChannels[session], insertion.Append("</USBInsertionAction>").ToString());
                    break;
                case "notify":
                    usb.RegisterUSBInsertNotification(new InsertNotification(output), IntPtr.Zero);
                    break;
                case "insertlist":
                    IUsbDevice[] inserted = usb.GetInsertList();
                    if (words.Length > 2 && inserted != null)
                    {
                        foreach (UsbDevice device in inserted)
                        {
                            device.Attach = (words[2] == "attach");
                        }
                        usb.SetInsertList(inserted);
                        usb.SendInsertList();
                    }
                    else
                    {
                        PrintDevices(inserted);
                    }
                    break;
                case "flash":
                    IFlashManager flash = (IFlashManager)Controller.GetManager(session, ManagerCategory.Flash);
                    FlashSettingsData flashData = flash.RetrieveSettings().Get();
                    if (words.Length > 2)
                    {
                        flashData.FeatureState = Parse<FlashFeatureState>(words[2]);
                        FlashSettings flashSettings = new FlashSettings();
                        flashSettings.Set(flashData);
                        output.WriteLine("stored: {0}", flash.StoreSettings(flashSettings));
                    }
                    else
                    {
                        output.WriteLine("{0} read-only {1} download {2} learn more {3}", flashData.FeatureState,
                            flashData.FeatureStateReadOnly, flashData.DownloadURL, flashData.LearnMoreURL);
                    }
                    break;
                case "display":
                    IDisplayManager display = (IDisplayManager)Controller.GetManager(session, ManagerCategory.Display);
                    if (words.Length > 2)
                    {
                        DisplaySettings displaySettings = new DisplaySettings();
                        displaySettings.Set(new DisplaySettingsData { displayMode = Parse<DisplayMode>(words[2]) });
                        output.WriteLine("stored: {0}", display.StoreSettings(displaySettings));
                    }
                    else
                    {
                        output.WriteLine(display.RetrieveSettings().Get().displayMode);
                    }
                    break;
                case "access":
                    IAccessManager access = (IAccessManager)Controller.GetManager(session, Parse<ManagerCategory>(words[2]));
                    if (words.Length > 3)
                    {
                        AccessSettings accessSettings = new AccessSettings();
                        accessSettings.SetAbsoluteValue(int.Parse(words[3]));
                        accessSettings.SetEnabled(words.Length == 4);
                        output.WriteLine("stored: {0}", access.StoreSettings(accessSettings));
                    }
                    else
                    {
                        output.WriteLine(access.RetrieveSettings().GetAbsoluteValue());
                    }
                    break;
                case "wc":
                    IWCManager wc = (IWCManager)Controller.GetManager(session, ManagerCategory.WC);
                    if (words.Length > 3)
                    {
                        WCSettings wcSettings = new WCSettings();
                        wcSettings.Set(new WCSettingsData { DefWebCamName = words[2], ServerName = words[3] });
                        output.WriteLine("stored: {0}", wc.StoreSettings(wcSettings));
                    }
                    else
                    {
                        WCSettingsData wcData = wc.RetrieveSettings().Get();
                        output.WriteLine("camera {0} server {1}", wcData.DefWebCamName, wcData.ServerName);
                    }
                    break;
                default:
                    output.WriteLine("unknown command {0}", words[0]);
                    break;
            }
        }

        static T Parse<T>(string word)
        {
            return (T)Enum.Parse(typeof(T), word);
        }

        static UsbDevice Device(string id)
        {
            return new UsbDevice { DeviceId = id };
        }

        void PrintDevices(IUsbDevice[] devices)
        {
            if (devices == null)
            {
                output.WriteLine("no list");
                return;
            }
            foreach (IUsbDevice device in devices)
            {
                UsbDeviceData data = device.Get();
                output.WriteLine("{0} | {1} | {2} | generic {3} opti {4} gUsb {5} deny {6} | {7} {8} {9} | attach {10}",
                    data.DeviceId, data.DisplayName, data.ConnectionStatus, data.GenericDevice, data.OptiVCEnabled,
                    data.GUsbMode, data.DenyRule, data.VID, data.PID, data.Release, data.Attach);
            }
        }

        /// <summary>
        /// Adds the manager, registers its event handlers and settings functions, then serves the
        /// channels it asked for.
        /// </summary>
        void Add(int session, ManagerCategory category)
        {
            Controller.AddManager(session, category);
            RedirectionManagerBase manager = (RedirectionManagerBase)Controller.GetManager(session, category);
            manager.RegisterEventHandler(ManagerEventHandler.OnStatusChanged, Keep(new StatusChangedHandler(
                (id, active) => output.WriteLine("OnStatusChanged {0} {1} {2}", id, category, active))));
            manager.RegisterEventHandler(ManagerEventHandler.OnStopped, Keep(new StoppedHandler(
                id => output.WriteLine("OnStopped {0} {1}", id, category))));
            string key = session + " " + category;
            switch (category)
            {
                case ManagerCategory.Display:
                    manager.RegisterCallback(SettingsCallbackFunction.Get, Keep(new DisplaySettingsCallback(
                        (int id, ref DisplaySettingsData data) => data = Load(key, data))));
                    manager.RegisterCallback(SettingsCallbackFunction.Set, Keep(new DisplaySettingsCallback(
                        (int id, ref DisplaySettingsData data) => settings[key] = data)));
                    break;
                case ManagerCategory.WC:
                    manager.RegisterCallback(SettingsCallbackFunction.Get, Keep(new WCSettingsCallback(
                        (int id, ref WCSettingsData data) => data = Load(key, data))));
                    manager.RegisterCallback(SettingsCallbackFunction.Set, Keep(new WCSettingsCallback(
                        (int id, ref WCSettingsData data) => settings[key] = data)));
                    break;
                case ManagerCategory.FileAccess:
                case ManagerCategory.AudioAccess:
                case ManagerCategory.TWAINAccess:
                    manager.RegisterCallback(SettingsCallbackFunction.Get, Keep(new AccessSettingsCallback(
                        (int id, ref int value) => value = Load(key, value))));
                    manager.RegisterCallback(SettingsCallbackFunction.Set, Keep(new AccessSettingsCallback(
                        (int id, ref int value) => settings[key] = value)));
                    break;
            }
            foreach (Thread channel in pendingChannels)
            {
                channel.Start();
            }
            pendingChannels.Clear();
            output.WriteLine("added {0} {1}", session, category);
        }

        T Load<T>(string key, T initial)
        {
            object stored;
            return settings.TryGetValue(key, out stored) ? (T)stored : initial;
        }

        bool CreateChannelComms(int session, string channelName, int channelNumber)
        {
            Thread channel = new Thread(() => Serve(session, channelName,
                new NamedPipeServerStream(channelName + "_" + channelNumber, PipeDirection.InOut)));
            channel.IsBackground = true;
            pendingChannels.Add(channel);
            return true;
        }

        /// <summary>
        /// The remote side of one channel: the USB driver is Ready on connect, and each request is
        /// answered from the session's state.
        /// </summary>
        void Serve(int session, string channelName, NamedPipeServerStream server)
        {
            server.WaitForConnection();
            BinaryReader reader = new BinaryReader(server);
            try
            {
                if (channelName == "CTXGUSB")
                {
                    lock (usbChannels)
                    {
                        usbChannels[session] = server;
                    }
                    Send(server, "<USBDriverStatus>Ready</USBDriverStatus>");
                }
                while (true)
                {
                    XmlDocument message = new XmlDocument();
                    message.LoadXml(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
                    lock (sessions)
                    {
                        Answer(session, server, message.DocumentElement);
                    }
                }
            }
            catch (IOException)
            {
                server.Dispose();
            }
        }

        void Answer(int session, Stream channel, XmlElement request)
        {
            XmlElement state = Session(session);
            switch (request.Name)
            {
                case "USBDeviceList":
                case "USBRetrieveSettings":
                case "FlashRetrieveSettings":
                    Send(channel, state[request.Name].OuterXml);
                    break;
                case "USBStoreSettings":
                case "FlashStoreSettings":
                    foreach (XmlElement setting in request.ChildNodes)
                    {
                        state[request.Name.Replace("Store", "Retrieve")][setting.Name].InnerText = setting.InnerText;
                    }
                    break;
                case "USBSetRedirectionMode":
                    XmlElement item = FindItem(session, request["DeviceID"].InnerText);
                    if (item != null)
                    {
                        item["RedirectionMode"].InnerText = request["Generic"].InnerText;
                    }
                    break;
                case "USBInsertionAction":
                    foreach (XmlElement answer in request.ChildNodes)
                    {
                        Redirect(session, channel, answer);
                    }
                    break;
                default:
                    Redirect(session, channel, request);
                    break;
            }
        }

        /// <summary>
        /// Attaches or releases a device; a failure is answered with the device's name and a Win32
        /// error code.
        /// </summary>
        void Redirect(int session, Stream channel, XmlElement request)
        {
            string id = request["DeviceID"].InnerText;
            XmlElement item = FindItem(session, id);
            bool attach = (request.Name == "USBDeviceAttach");
            string connection = (item == null || item["Connection"] == null) ? "" : item["Connection"].InnerText;
            int errorCode = item == null ? 2 // ERROR_FILE_NOT_FOUND
                : attach && item["DenyRule"] != null && item["DenyRule"].InnerText == "true" ? 5 // ERROR_ACCESS_DENIED
                : attach && connection != "Local" && connection != "ThisSession" ? 170 // ERROR_BUSY
                : !attach && connection != "ThisSession" ? 1167 // ERROR_DEVICE_NOT_CONNECTED
                : 0;
            if (errorCode == 0)
            {
                item["Connection"].InnerText = attach ? "ThisSession" : "Local";
                return;
            }
            Send(channel, String.Format("<{0}><DeviceName>{1}</DeviceName><ErrorCode>{2}</ErrorCode></{0}>",
                request.Name, SecurityElement.Escape(item == null ? id : item["DeviceName"].InnerText), errorCode));
        }

        XmlElement Session(int session)
        {
            XmlDocument state;
            if (!sessions.TryGetValue(session, out state))
            {
                state = new XmlDocument();
                state.Load(sessionFile);
                sessions.Add(session, state);
            }
            return state.DocumentElement;
        }

        XmlElement FindItem(int session, string id)
        {
            lock (sessions)
            {
                return Session(session).SelectNodes("USBDeviceList/Item").Cast<XmlElement>()
                    .FirstOrDefault(item => item["DeviceID"] != null && item["DeviceID"].InnerText == id);
            }
        }

        static void Send(Stream channel, string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            lock (channel)
            {
                BinaryWriter writer = new BinaryWriter(channel);
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
            }
        }

        /// <summary>
        /// The client's insertion prompt: prints the inserted devices.
        /// </summary>
        sealed class InsertNotification : IUsbInsertNotification
        {
            readonly TextWriter output;
            int session;
            IUsbManager usbManager;

            public InsertNotification(TextWriter output)
            {
                this.output = output;
            }

            public void Initialize(int sessionID, IUsbManager usbManager, IntPtr ptrAppReceiverInstance)
            {
                session = sessionID;
                this.usbManager = usbManager;
            }

            public bool ShowInsertNotification()
            {
                foreach (IUsbDevice device in usbManager.GetInsertList())
                {
                    output.WriteLine("Inserted {0}: {1} | {2}", session, device.Get().DeviceId, device.Get().DisplayName);
                }
                return true;
            }

            public void Dispose()
            {
                output.WriteLine("InsertNotification {0} disposed", session);
            }
        }
    }
}
