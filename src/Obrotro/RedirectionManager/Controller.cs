/*
 * Holds the redirection managers for a COM client, keyed by session id and category, and hands
 * them out on request. Initialize must run first: it stores the callback object and parent window
 * that CreateManager passes to every manager built later, so a manager added before that call is
 * built with null for both. AddManager creates at most one manager per key while holding the
 * dictionary's lock. RemoveManager and RemoveAll take entries out under the lock, then stop and
 * dispose them after releasing it. GetManager only looks up and never creates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Access;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Display;
using Obrotro.RedirectionManager.Manager.Flash;
using Obrotro.RedirectionManager.Manager.Usb;
using Obrotro.RedirectionManager.Manager.WC;

namespace Obrotro.RedirectionManager
{
    /// <summary>
    /// COM entry point: keeps one manager per session and category, created with the client's
    /// callbacks and parent window.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("380e4b7c-7804-4953-bcbb-5aae6a51cc07")]
    public sealed class Controller : IController
    {
        /// <summary>
        /// Guarded by Monitor on itself.
        /// </summary>
        readonly Dictionary<Tuple<int, ManagerCategory>, RedirectionManagerBase> managers =
            new Dictionary<Tuple<int, ManagerCategory>, RedirectionManagerBase>();
        /// <summary>
        /// Set by Initialize and handed to every manager created afterwards; both fields stay null
        /// until then.
        /// </summary>
        InteropCallback callbacks;
        Win32WindowHandle parent;

        public void Initialize(IInteropCallback callbacks, IntPtr hWndParent)
        {
            CdfLogger.TraceEntryExitLog("Controller::Initialize : Entry and Exit");
            // The cast requires the client to pass an InteropCallback instance; any other
            // IInteropCallback implementation throws InvalidCastException here.
            this.callbacks = (InteropCallback)callbacks;
            parent = new Win32WindowHandle(hWndParent);
        }

        /// <summary>
        /// Keeps the manager that exists for the session and category.
        /// </summary>
        public void AddManager(int sessionUniqueId, ManagerCategory type)
        {
            CdfLogger.TraceEntryExitLog("Controller::AddManager : Entry ({0}, {1})", sessionUniqueId, type);
            // Tuple compares by value, so two calls with session 5 and USB build equal keys and
            // reach the same entry.
            Tuple<int, ManagerCategory> key = Tuple.Create(sessionUniqueId, type);
            Monitor.Enter(managers);
            try
            {
                // Creating inside the lock keeps two callers from making two managers for one key.
                if (!managers.ContainsKey(key))
                {
                    managers.Add(key, CreateManager(sessionUniqueId, type));
                }
            }
            finally
            {
                Monitor.Exit(managers);
            }
            CdfLogger.TraceEntryExitLog("Controller::AddManager : Exit");
        }

        public void RemoveManager(int sessionUniqueId, ManagerCategory type)
        {
            CdfLogger.TraceEntryExitLog("Controller::RemoveManager : Entry ({0}, {1})", sessionUniqueId, type);
            Tuple<int, ManagerCategory> key = Tuple.Create(sessionUniqueId, type);
            RedirectionManagerBase manager;
            Monitor.Enter(managers);
            // On a miss manager stays null, so removing an unknown key does nothing beyond the
            // trace lines.
            if (managers.TryGetValue(key, out manager))
            {
                managers.Remove(key);
            }
            Monitor.Exit(managers);
            // Stop and Dispose run after the lock is released, so other callers of the controller
            // are not held up while a manager shuts down.
            if (manager != null)
            {
                manager.Stop();
                manager.Dispose();
            }
            CdfLogger.TraceEntryExitLog("Controller::RemoveManager : Exit");
        }

        public void RemoveAll()
        {
            CdfLogger.TraceEntryExitLog("Controller::RemoveAll : Entry");
            List<RedirectionManagerBase> removed;
            Monitor.Enter(managers);
            // Copying the values before Clear lets the managers be stopped outside the lock, the
            // same way RemoveManager does it.
            removed = new List<RedirectionManagerBase>(managers.Values);
            managers.Clear();
            Monitor.Exit(managers);
            foreach (RedirectionManagerBase manager in removed)
            {
                manager.Stop();
                manager.Dispose();
            }
            CdfLogger.TraceEntryExitLog("Controller::RemoveAll : Exit ({0} managers)", removed.Count);
        }

        /// <summary>
        /// Returns null when the session has no manager of that category.
        /// </summary>
        public IManager GetManager(int sessionUniqueId, ManagerCategory type)
        {
            RedirectionManagerBase manager;
            Monitor.Enter(managers);
            managers.TryGetValue(Tuple.Create(sessionUniqueId, type), out manager);
            Monitor.Exit(managers);
            return manager;
        }

        RedirectionManagerBase CreateManager(int sessionUniqueId, ManagerCategory type)
        {
            // FileAccess, AudioAccess and TWAINAccess all build an AccessManager; those three
            // differ only through the dictionary key they are stored under.
            switch (type)
            {
                case ManagerCategory.USB:
                    return new UsbManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.Flash:
                    return new FlashManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.Display:
                    return new DisplayManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.WC:
                    return new WCManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.FileAccess:
                case ManagerCategory.AudioAccess:
                case ManagerCategory.TWAINAccess:
                    return new AccessManager(sessionUniqueId, callbacks, parent);
                default:
                    // The exception leaves AddManager before Add runs, so nothing is stored, and
                    // the finally block there still releases the lock.
                    throw new ArgumentOutOfRangeException("type");
            }
        }
    }
}
