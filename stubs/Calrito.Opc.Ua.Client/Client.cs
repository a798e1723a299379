// Stand-in for the vendor's OPC UA client toolkit (Calrito.Opc.Ua.Client): discovery, sessions, browsing, reads and subscriptions against the servers started in this process (Opc.Ua.Server.ServerRegistry).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Opc.Ua;
using Opc.Ua.Server;

namespace Calrito.Opc.Ua.Client
{
    /// <summary>
    /// UaApplication loads a client configuration and lists the servers held in ServerRegistry.
    /// ClientSession.Connect needs an endpoint with the same security mode and the policy URI built
    /// from the enum name; it calls CreateSession, calls ActivateSession with the identity token
    /// when active is set, and with deep set creates every subscription added beforehand. Each
    /// created subscription runs a timer every PublishingInterval that calls Publish until the
    /// server reports no more, and skips a tick while the last one still runs. Notifications are
    /// grouped by ClientHandle and passed to the matching monitored item, which raises
    /// DataChangesReceived.
    /// </summary>
    public enum SecurityPolicy { None, Basic128Rsa15, Basic256, Basic256Sha256 }

    public enum MessageEncoding { Binary, Xml }

    public enum State { Disconnected, Connected }

    public class ServerOnNetwork
    {
        public string DiscoveryUrl { get; set; }
    }

    public class EndpointDescriptionEx
    {
        public string EndpointUrl { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicy { get; set; }
    }

    public class DataValueEx
    {
        internal DataValueEx(DataValue value) { Value = value.Value; StatusCode = value.StatusCode; ServerTimestamp = value.ServerTimestamp; SourceTimestamp = value.SourceTimestamp; }
        public object Value { get; private set; }
        public StatusCode StatusCode { get; private set; }
        public DateTime ServerTimestamp { get; private set; }
        public DateTime SourceTimestamp { get; private set; }
    }

    public class DataChangeNotificationEx
    {
        public DataValueEx Value { get; internal set; }
        public ClientMonitoredItem MonitoredItem { get; internal set; }
    }

    public class DataChangesNotificationEventArgs : EventArgs
    {
        public DataChangesNotificationEventArgs(IList<DataChangeNotificationEx> notifications) { DataChangeNotifications = notifications; }
        public IList<DataChangeNotificationEx> DataChangeNotifications { get; private set; }
    }

    public class UaApplication
    {
        private UaApplication(ApplicationConfiguration configuration) { Configuration = configuration; }

        public ApplicationConfiguration Configuration { get; private set; }

        public static async Task<UaApplication> Create(string configFilePath)
        {
            ApplicationConfiguration configuration = await ApplicationConfiguration.Load(new FileInfo(configFilePath), ApplicationType.Client, typeof(ApplicationConfiguration));
            await configuration.Validate(ApplicationType.Client);
            return new UaApplication(configuration);
        }

        public IList<ApplicationDescription> DiscoverServers(string discoveryUrl)
        {
            RequireLocal(discoveryUrl);
            return ServerRegistry.Servers.Select(s => s.GetEndpoints().Select(e => e.Server).FirstOrDefault()).Where(d => d != null).ToList();
        }

        public IList<ServerOnNetwork> DiscoverServersOnNetwork(string discoveryUrl)
        {
            if (discoveryUrl != null)
                RequireLocal(discoveryUrl);
            return ServerRegistry.Servers.SelectMany(s => s.GetEndpoints().Select(e => e.Server).Take(1))
                .SelectMany(d => d.DiscoveryUrls.Select(u => new ServerOnNetwork { DiscoveryUrl = u })).ToList();
        }

        public IList<EndpointDescriptionEx> GetEndpoints(string discoveryUrl)
        {
            StandardServer server = ServerRegistry.Find(discoveryUrl);
            if (server == null)
                throw new ServiceResultException(StatusCodes.BadNotConnected);
            return server.GetEndpoints().Select(e => new EndpointDescriptionEx { EndpointUrl = e.EndpointUrl, SecurityMode = e.SecurityMode, SecurityPolicy = e.SecurityPolicyUri.Substring(e.SecurityPolicyUri.IndexOf('#') + 1) }).ToList();
        }

        public ClientSession CreateSession(string url, MessageSecurityMode securityMode, SecurityPolicy securityPolicy, MessageEncoding messageEncoding, UserIdentity userIdentity, IList<string> preferredLocales)
        {
            return new ClientSession(url, securityMode, securityPolicy, messageEncoding, userIdentity);
        }

        private static void RequireLocal(string discoveryUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(discoveryUrl, UriKind.Absolute, out uri) || !ServerRegistry.IsLocalHost(uri.Host))
                throw new ServiceResultException(StatusCodes.BadNotConnected);
        }
    }

    public class ClientSession : IDisposable
    {
        private NodeId m_authenticationToken;
        private int m_requestHandle;

        internal ClientSession(string url, MessageSecurityMode securityMode, SecurityPolicy securityPolicy, MessageEncoding messageEncoding, UserIdentity userIdentity)
        {
            Url = url;
            SecurityMode = securityMode;
            SecurityPolicy = securityPolicy;
            UserIdentity = userIdentity;
            Subscriptions = new List<ClientSubscription>();
            CurrentState = State.Disconnected;
        }

        public string Url { get; private set; }
        public string SessionName { get; set; }
        public MessageSecurityMode SecurityMode { get; private set; }
        public SecurityPolicy SecurityPolicy { get; private set; }
        public UserIdentity UserIdentity { get; private set; }
        public State CurrentState { get; private set; }
        public List<ClientSubscription> Subscriptions { get; private set; }
        internal StandardServer Server { get; private set; }

        internal RequestHeader NewRequestHeader()
        {
            return new RequestHeader { AuthenticationToken = m_authenticationToken, RequestHandle = (uint)Interlocked.Increment(ref m_requestHandle) };
        }

        public void Connect(bool deep, bool active)
        {
            StandardServer server = ServerRegistry.Find(Url);
            if (server == null)
                throw new ServiceResultException(StatusCodes.BadNotConnected);
            string policyUri = "http://opcfoundation.org/UA/SecurityPolicy#" + SecurityPolicy;
            if (!server.GetEndpoints().Any(e => e.SecurityMode == SecurityMode && e.SecurityPolicyUri == policyUri))
                throw new ServiceResultException(StatusCodes.BadSecurityPolicyRejected);
            Server = server;
            server.CreateSession(NewRequestHeader(), SessionName, out m_authenticationToken);
            if (active)
            {
                byte[] serverNonce;
                StatusCodeCollection results;
                DiagnosticInfoCollection diagnosticInfos;
                server.ActivateSession(NewRequestHeader(), null, null, null, new ExtensionObject(UserIdentity.GetIdentityToken()), null, out serverNonce, out results, out diagnosticInfos);
            }
            CurrentState = State.Connected;
            if (deep)
                foreach (ClientSubscription subscription in Subscriptions)
                    subscription.Create();
        }

        public void Disconnect(bool deep)
        {
            if (CurrentState == State.Disconnected)
                return;
            foreach (ClientSubscription subscription in Subscriptions.ToList())
                subscription.StopPublishing();
            CurrentState = State.Disconnected;
            try
            {
                Server.CloseSession(NewRequestHeader(), deep);
            }
            catch (ServiceResultException)
            {
            }
        }

        public IList<ReferenceDescription> Browse(NodeId nodeId)
        {
            if (CurrentState != State.Connected)
                throw new ServiceResultException(StatusCodes.BadNotConnected);
            BrowseResultCollection results;
            DiagnosticInfoCollection diagnosticInfos;
            Server.Browse(NewRequestHeader(), null, 0, new BrowseDescriptionCollection { new BrowseDescription { NodeId = nodeId ?? ObjectIds.ObjectsFolder } }, out results, out diagnosticInfos);
            if (StatusCode.IsBad(results[0].StatusCode))
                throw new ServiceResultException(results[0].StatusCode);
            return results[0].References;
        }

        public void DeleteSubscription(ClientSubscription subscription)
        {
            subscription.Delete();
        }

        public void Dispose()
        {
            Disconnect(true);
        }
    }

    public class ClientSubscription
    {
        private Timer m_timer;
        private int m_publishingInterval = 1000;
        private readonly object m_lock = new object();

        public ClientSubscription(ClientSession session, string displayName)
        {
            Session = session;
            MonitoredItems = new List<ClientMonitoredItem>();
            session.Subscriptions.Add(this);
            if (session.CurrentState == State.Connected)
                Create();
        }

        public ClientSession Session { get; private set; }
        public uint Id { get; private set; }
        public List<ClientMonitoredItem> MonitoredItems { get; private set; }

        public int PublishingInterval
        {
            get { return m_publishingInterval; }
            set
            {
                m_publishingInterval = value;
                m_timer?.Change(value, value);
            }
        }

        internal void Create()
        {
            uint id;
            Session.Server.CreateSubscription(Session.NewRequestHeader(), m_publishingInterval, out id);
            Id = id;
            m_timer = new Timer(state => Publish(), null, m_publishingInterval, m_publishingInterval);
        }

        internal void StopPublishing()
        {
            m_timer?.Dispose();
            m_timer = null;
        }

        internal void Delete()
        {
            StopPublishing();
            Session.Subscriptions.Remove(this);
            if (Session.CurrentState == State.Connected && Id != 0)
            {
                StatusCodeCollection results;
                Session.Server.DeleteSubscriptions(Session.NewRequestHeader(), new UInt32Collection { Id }, out results);
            }
        }

        private void Publish()
        {
            if (!Monitor.TryEnter(m_lock))
                return;
            try
            {
                bool more = true;
                while (more && Session.CurrentState == State.Connected)
                {
                    uint subscriptionId;
                    UInt32Collection available;
                    NotificationMessage message;
                    StatusCodeCollection results;
                    DiagnosticInfoCollection diagnosticInfos;
                    Session.Server.Publish(Session.NewRequestHeader(), new SubscriptionAcknowledgementCollection(), out subscriptionId, out available, out more, out message, out results, out diagnosticInfos);
                    foreach (var group in message.NotificationData.GroupBy(n => n.ClientHandle))
                    {
                        ClientMonitoredItem item;
                        lock (MonitoredItems)
                            item = MonitoredItems.FirstOrDefault(i => i.ClientHandle == group.Key);
                        item?.OnDataChanges(group.Select(n => new DataChangeNotificationEx { Value = new DataValueEx(n.Value), MonitoredItem = item }).ToList());
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Trace(Utils.TraceMasks.Error, "ClientSubscription.Publish failed: {0}", e.Message);
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }
    }

    public class ClientMonitoredItem
    {
        private static int s_lastClientHandle;
        private uint m_serverId;

        public ClientMonitoredItem(ClientSubscription subscription, NodeId nodeId, string displayName, uint attributeId, string indexRange)
        {
            Subscription = subscription;
            NodeId = nodeId;
            AttributeId = attributeId;
            ClientHandle = (uint)Interlocked.Increment(ref s_lastClientHandle);
            if (subscription.Session.CurrentState == State.Connected)
                subscription.Session.Server.CreateMonitoredItem(subscription.Session.NewRequestHeader(), subscription.Id, new ReadValueId { NodeId = nodeId, AttributeId = attributeId }, ClientHandle, out m_serverId);
            lock (subscription.MonitoredItems)
                subscription.MonitoredItems.Add(this);
        }

        public ClientSubscription Subscription { get; private set; }
        public NodeId NodeId { get; private set; }
        public uint AttributeId { get; private set; }
        public uint ClientHandle { get; private set; }

        public event EventHandler<DataChangesNotificationEventArgs> DataChangesReceived;

        internal void OnDataChanges(IList<DataChangeNotificationEx> notifications)
        {
            DataChangesReceived?.Invoke(this, new DataChangesNotificationEventArgs(notifications));
        }

        public void Delete()
        {
            lock (Subscription.MonitoredItems)
                Subscription.MonitoredItems.Remove(this);
            if (Subscription.Session.CurrentState == State.Connected && m_serverId != 0)
                Subscription.Session.Server.DeleteMonitoredItem(Subscription.Session.NewRequestHeader(), Subscription.Id, m_serverId);
        }

        public DataValueEx Read()
        {
            DataValueCollection results;
            DiagnosticInfoCollection diagnosticInfos;
            Subscription.Session.Server.Read(Subscription.Session.NewRequestHeader(), 0, TimestampsToReturn.Both, new ReadValueIdCollection { new ReadValueId { NodeId = NodeId, AttributeId = AttributeId } }, out results, out diagnosticInfos);
            return new DataValueEx(results[0]);
        }
    }
}
