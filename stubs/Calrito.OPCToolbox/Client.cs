// Stand-in for the client part of the vendor's OPC Toolbox (Calrito.OPCToolbox.Client), the OPC DA (COM) client
// toolkit: application singleton, server browser, sessions, subscriptions, items, browsing. Called members only.
// In-process and synchronous: servers are found and reached through the ServerRegistry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrito.OPCToolbox.Server;

namespace Calrito.OPCToolbox.Client
{
    public enum EnumObjectState
    {
        DISCONNECTED,
        CONNECTED,
        ACTIVATED
    }

    [Flags]
    public enum EnumOPCSpecification : byte
    {
        DEFAULT = 0x00,
        DA10 = 0x04,
        DA20 = 0x10,
        DA30 = 0x20
    }

    public enum EnumServerBrowserData
    {
        ALL
    }

    [Flags]
    public enum EnumAddressSpaceElementType
    {
        BRANCH = 1,
        LEAF = 2,
        ALL = 3
    }

    public enum EnumPropertyData
    {
        NONE
    }

    public delegate void StateChangeEventHandler(ObjectSpaceElement sender, EnumObjectState state);
    public delegate void PerformStateTransitionEventHandler(ObjectSpaceElement sender, uint executionContext, int result);
    public delegate bool ShutdownEventHandler(ObjectSpaceElement sender, string reason);
    public delegate void SessionReadEventHandler(DaSession session, uint executionContext, string[] itemIds,
        string[] itemPaths, ValueQT[] values, int[] results, int result);
    public delegate void SessionWriteEventHandler(DaSession session, uint executionContext, string[] itemIds,
        string[] itemPaths, ValueQT[] values, int[] results, int result);
    public delegate void GetStatusEventHandler(ObjectSpaceElement sender, uint executionContext, ServerStatus status, int result);
    public delegate void LogonEventHandler(ObjectSpaceElement sender, uint executionContext, string userName, string password, int result);
    public delegate void LogoffEventHandler(ObjectSpaceElement sender, uint executionContext, int result);
    public delegate void DataChangedEventHandler(DaSubscription subscription, DaItem[] items, ValueQT[] values, int[] results);
    public delegate void ValueChangedEventHandler(DaItem item, ValueQT value);

    public class ExecutionOptions
    {
        public uint ExecutionContext { get; set; }
    }

    public class DaGetPropertiesOptions
    {
        public EnumPropertyData WhatPropertyData { get; set; }
    }

    public class DaProperty
    {
    }

    public class DaAddressSpaceElementBrowseOptions
    {
        public EnumAddressSpaceElementType ElementTypeFilter { get; set; } = EnumAddressSpaceElementType.ALL;
    }

    public class DaAddressSpaceElement
    {
        public string ItemId { get; internal set; }
        public string QualifiedName { get; internal set; }
    }

    public class ServerStatus
    {
        public string VendorInfo { get; set; }
        public string ProductVersion { get; set; }
        public uint State { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public DateTime CurrentTime { get; set; }
        public uint GroupCount { get; set; }
        public uint Bandwidth { get; set; }
        public string[] SupportedLcIds { get; set; }
        public string StatusInfo { get; set; }
    }

    public class ServerBrowserData
    {
        public string Url { get; internal set; }
        public string Description { get; internal set; }
    }

    public class ServerBrowser
    {
        private readonly string _host;

        public ServerBrowser(string host)
        {
            _host = host;
        }

        /// <summary>Lists the DA servers registered in this process; any host but this machine has none to offer.</summary>
        public int Browse(EnumOPCSpecification specification, EnumServerBrowserData whatData,
            out ServerBrowserData[] servers, ExecutionOptions executionOptions)
        {
            servers = null;
            var local = new[] { "", ".", "localhost", "127.0.0.1", Environment.MachineName };
            if (!local.Contains(_host ?? "", StringComparer.OrdinalIgnoreCase))
                return (int)EnumResultCode.E_FAIL;
            const EnumOPCSpecification da = EnumOPCSpecification.DA10 | EnumOPCSpecification.DA20 | EnumOPCSpecification.DA30;
            servers = specification != EnumOPCSpecification.DEFAULT && (specification & da) == 0
                ? new ServerBrowserData[0]
                : ServerRegistry.All().Select(h => new ServerBrowserData { Url = h.Url, Description = h.Description ?? "" }).ToArray();
            return (int)EnumResultCode.S_OK;
        }
    }

    public class Application
    {
        public static Application Instance { get; } = new Application();

        private readonly List<DaSession> _sessions = new List<DaSession>();

        private Application()
        {
        }

        public int VersionOtb { get; set; }

        public int Initialize()
        {
            return (int)EnumResultCode.S_OK;
        }

        /// <summary>The stand-in writes no trace.</summary>
        public void EnableTracing(EnumTraceGroup errorGroups, EnumTraceGroup warningGroups, EnumTraceGroup infoGroups,
            EnumTraceGroup debugGroups, string fileName, int maxFileSize, int maxBackupFiles)
        {
        }

        internal void AddDaSession(DaSession session)
        {
            _sessions.Add(session);
        }

        public int RemoveDaSession(DaSession session)
        {
            if (session == null || !_sessions.Remove(session))
                return (int)EnumResultCode.E_FAIL;
            session.Disconnect(null);
            session.Valid = false;
            return (int)EnumResultCode.S_OK;
        }

        /// <summary>Disconnects and removes every session.</summary>
        public int Terminate()
        {
            foreach (var session in _sessions.ToArray())
                RemoveDaSession(session);
            return (int)EnumResultCode.S_OK;
        }
    }

    public abstract class ObjectSpaceElement
    {
        public event StateChangeEventHandler StateChangeCompleted;
        public event PerformStateTransitionEventHandler PerformStateTransitionCompleted;

        public EnumObjectState CurrentState { get; private set; }
        public bool Valid { get; internal set; } = true;

        /// <summary>Connects (and activates, if asked) this object and, if deep, its children; synchronously.</summary>
        public int Connect(bool deep, bool active, ExecutionOptions executionOptions)
        {
            int result = Attach(active);
            if (ResultCode.SUCCEEDED(result) && deep)
            {
                foreach (var child in Children)
                    child.Connect(true, active, executionOptions);
            }
            return result;
        }

        public int Disconnect(ExecutionOptions executionOptions)
        {
            foreach (var child in Children)
                child.Disconnect(executionOptions);
            Detach();
            SetState(EnumObjectState.DISCONNECTED);
            return (int)EnumResultCode.S_OK;
        }

        internal virtual IEnumerable<ObjectSpaceElement> Children
        {
            get { return new ObjectSpaceElement[0]; }
        }

        internal abstract int Attach(bool active);

        internal abstract void Detach();

        internal void SetState(EnumObjectState state)
        {
            if (state == CurrentState)
                return;
            CurrentState = state;
            StateChangeCompleted?.Invoke(this, state);
        }
    }

    public class DaSession : ObjectSpaceElement
    {
        private readonly List<DaSubscription> _subscriptions = new List<DaSubscription>();
        private DaServerHost _host;
        private Server.DaSession _serverSession;

        public DaSession(string url)
        {
            Url = url;
            Application.Instance.AddDaSession(this);
        }

        public event ShutdownEventHandler ShutdownRequest;
        public event SessionReadEventHandler ReadCompleted;
        public event SessionWriteEventHandler WriteCompleted;
        public event GetStatusEventHandler GetStatusCompleted;
        public event LogonEventHandler LogonCompleted;
        public event LogoffEventHandler LogoffCompleted;

        public string Url { get; private set; }
        public DaSubscription[] SubscriptionList => _subscriptions.ToArray();

        /// <summary>Whether the session's children are to be active.</summary>
        internal bool Active { get; private set; }

        internal DaServerHost Host => _host;
        internal Server.DaSession ServerSession => _serverSession;

        internal override IEnumerable<ObjectSpaceElement> Children => _subscriptions.ToArray();

        /// <summary>A session is connected or not; activation applies to its subscriptions and items.</summary>
        internal override int Attach(bool active)
        {
            if (_host == null)
            {
                var host = ServerRegistry.Find(Url);
                if (host == null)
                    return (int)EnumResultCode.E_FAIL;
                _host = host;
                _serverSession = host.Open(this);
            }
            Active = active;
            SetState(EnumObjectState.CONNECTED);
            return (int)EnumResultCode.S_OK;
        }

        internal override void Detach()
        {
            if (_host != null)
                _host.Close(this, _serverSession);
            _host = null;
            _serverSession = null;
        }

        /// <summary>In-process a connection is never lost but by a server shutdown, which a monitor does not undo: nothing to watch.</summary>
        public int ActivateConnectionMonitor(bool activate, uint checkCycle, uint connect1Attempts, uint connect1Cycle, uint connect2Cycle)
        {
            return (int)EnumResultCode.S_OK;
        }

        internal void AddDaSubscription(DaSubscription subscription)
        {
            _subscriptions.Add(subscription);
            if (CurrentState != EnumObjectState.DISCONNECTED)
                subscription.Connect(true, Active, null);
        }

        public int RemoveDaSubscription(DaSubscription subscription)
        {
            if (subscription == null || !_subscriptions.Remove(subscription))
                return (int)EnumResultCode.E_FAIL;
            subscription.Disconnect(null);
            subscription.Valid = false;
            return (int)EnumResultCode.S_OK;
        }

        /// <summary>Lists the children of an element (the root for an empty item id) of the chosen kinds.</summary>
        public int Browse(string itemId, string itemPath, DaAddressSpaceElementBrowseOptions options,
            out DaAddressSpaceElement[] elements, ExecutionOptions executionOptions)
        {
            elements = null;
            var parent = _host?.Find(itemId);
            if (parent == null)
                return (int)EnumResultCode.E_UNKNOWNITEMID;
            elements = parent.GetChildren()
                .OfType<Server.DaAddressSpaceElement>()
                .Where(e => (options.ElementTypeFilter &
                    (e.HasChildren ? EnumAddressSpaceElementType.BRANCH : EnumAddressSpaceElementType.LEAF)) != 0)
                .Select(e => new DaAddressSpaceElement { ItemId = e.ItemId, QualifiedName = e.ItemId })
                .ToArray();
            return (int)EnumResultCode.S_OK;
        }

        internal void Shutdown(string reason)
        {
            ShutdownRequest?.Invoke(this, reason);
            Disconnect(null);
        }
    }

    public class DaSubscription : ObjectSpaceElement
    {
        private readonly List<DaItem> _items = new List<DaItem>();

        /// <summary>Joins the session, taking its state.</summary>
        public DaSubscription(uint updateRate, DaSession parentSession)
        {
            UpdateRate = updateRate;
            DaSession = parentSession;
            parentSession.AddDaSubscription(this);
        }

        public event DataChangedEventHandler DataChanged;

        public DaSession DaSession { get; private set; }
        internal uint UpdateRate { get; private set; }

        internal override IEnumerable<ObjectSpaceElement> Children => _items.ToArray();

        internal override int Attach(bool active)
        {
            if (DaSession.CurrentState == EnumObjectState.DISCONNECTED || !Valid)
                return (int)EnumResultCode.E_FAIL;
            SetState(active ? EnumObjectState.ACTIVATED : EnumObjectState.CONNECTED);
            return (int)EnumResultCode.S_OK;
        }

        internal override void Detach()
        {
        }

        internal void AddDaItem(DaItem item)
        {
            _items.Add(item);
            if (CurrentState != EnumObjectState.DISCONNECTED)
                item.Connect(false, CurrentState == EnumObjectState.ACTIVATED, null);
        }

        public int RemoveDaItem(DaItem item)
        {
            if (item == null || !_items.Remove(item))
                return (int)EnumResultCode.E_FAIL;
            item.Disconnect(null);
            item.Valid = false;
            return (int)EnumResultCode.S_OK;
        }

        /// <summary>Reads the items: a value younger than maxAge milliseconds comes from the server's cache, the others from the device.</summary>
        public int Read(uint maxAge, DaItem[] items, out ValueQT[] values, out int[] results, ExecutionOptions executionOptions)
        {
            values = new ValueQT[items.Length];
            results = items.Select(i => (int)EnumResultCode.E_FAIL).ToArray();
            var session = DaSession.ServerSession;
            if (CurrentState == EnumObjectState.DISCONNECTED || session == null)
                return (int)EnumResultCode.E_FAIL;
            var device = new List<int>();
            for (int i = 0; i < items.Length; i++)
            {
                var element = _items.Contains(items[i]) ? items[i].Element : null;
                if (element == null)
                    continue;
                if (element.Value != null && (DateTime.Now - element.Value.TimeStamp).TotalMilliseconds < maxAge)
                {
                    values[i] = element.Value;
                    results[i] = (int)EnumResultCode.S_OK;
                }
                else
                {
                    device.Add(i);
                }
            }
            var requests = device.Count == 0
                ? new DaRequest[0]
                : DaSession.Host.Read(session, device.Select(i => items[i].Element).ToArray());
            for (int r = 0; r < requests.Length; r++)
            {
                values[device[r]] = requests[r].Value;
                results[device[r]] = requests[r].Result;
            }
            return results.All(ResultCode.SUCCEEDED) ? (int)EnumResultCode.S_OK : (int)EnumResultCode.S_FALSE;
        }

        internal void OnDataChanged(DaItem item, ValueQT value)
        {
            DataChanged?.Invoke(this, new[] { item }, new[] { value }, new[] { (int)EnumResultCode.S_OK });
        }
    }

    public class DaItem : ObjectSpaceElement
    {
        /// <summary>Joins the subscription, taking its state.</summary>
        public DaItem(string itemId, DaSubscription parentSubscription)
        {
            Id = itemId;
            DaSubscription = parentSubscription;
            parentSubscription.AddDaItem(this);
        }

        public event ValueChangedEventHandler ValueChanged;

        public string Id { get; private set; }
        public DaSubscription DaSubscription { get; private set; }
        public ValueQT ValueQT { get; private set; }

        /// <summary>The server's leaf element with this item id, while connected.</summary>
        internal Server.DaAddressSpaceElement Element { get; private set; }

        /// <summary>An active item monitors its element; an unknown item id fails.</summary>
        internal override int Attach(bool active)
        {
            if (DaSubscription.CurrentState == EnumObjectState.DISCONNECTED || !Valid)
                return (int)EnumResultCode.E_FAIL;
            if (Element == null)
            {
                var element = DaSubscription.DaSession.Host?.Find(Id) as Server.DaAddressSpaceElement;
                if (element == null || element.HasChildren)
                    return (int)EnumResultCode.E_UNKNOWNITEMID;
                Element = element;
            }
            bool wasActive = CurrentState == EnumObjectState.ACTIVATED;
            SetState(active ? EnumObjectState.ACTIVATED : EnumObjectState.CONNECTED);
            if (active && !wasActive)
                Element.AddMonitor(this);
            else if (!active && wasActive)
                Element.RemoveMonitor(this);
            return (int)EnumResultCode.S_OK;
        }

        internal override void Detach()
        {
            if (Element != null && CurrentState == EnumObjectState.ACTIVATED)
                Element.RemoveMonitor(this);
            Element = null;
        }

        /// <summary>The element's value when the item joins comes with the subscription's first update, unless a newer one came first.</summary>
        internal void DeliverFirst(ValueQT value)
        {
            Task.Delay((int)DaSubscription.UpdateRate).ContinueWith(t =>
            {
                if (CurrentState == EnumObjectState.ACTIVATED && Element?.Value == value)
                    Deliver(value);
            });
        }

        internal void Deliver(ValueQT value)
        {
            ValueQT = value;
            ValueChanged?.Invoke(this, value);
            DaSubscription.OnDataChanged(this, value);
        }
    }
}
