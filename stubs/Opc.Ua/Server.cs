// Stand-in for the OPC Foundation UA stack (Opc.Ua.Server): the server base classes with their session, attribute, view and subscription services, called in-process (no wire protocol); ServerRegistry stands in for the network and the local discovery server (started servers by endpoint URL, and the remote servers of SimulatedOpcServers.xml).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Opc.Ua
{
    public class RequestHeader
    {
        public NodeId AuthenticationToken { get; set; }
        public uint RequestHandle { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    public class ResponseHeader
    {
        public uint RequestHandle { get; set; }
        public DateTime Timestamp { get; set; }
        public StatusCode ServiceResult { get; set; }
        public StringCollection StringTable { get; set; }
    }

    public class BrowseDescription { public NodeId NodeId { get; set; } }
    public class BrowseDescriptionCollection : List<BrowseDescription> { }

    public class BrowseResult
    {
        public StatusCode StatusCode { get; set; }
        public Opc.Ua.Server.ReferenceDescriptionCollection References { get; set; }
    }

    public class BrowseResultCollection : List<BrowseResult> { }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
    }

    public class ReadValueIdCollection : List<ReadValueId> { }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue Value { get; set; }
    }

    public class WriteValueCollection : List<WriteValue> { }

    public class SubscriptionAcknowledgement
    {
        public uint SubscriptionId { get; set; }
    }

    public class SubscriptionAcknowledgementCollection : List<SubscriptionAcknowledgement> { }

    public class MonitoredItemNotification
    {
        public uint ClientHandle { get; set; }
        public DataValue Value { get; set; }
    }

    public class NotificationMessage
    {
        public List<MonitoredItemNotification> NotificationData { get; set; } = new List<MonitoredItemNotification>();
    }
}

namespace Opc.Ua.Server
{
    public enum RequestType { CreateSession, ActivateSession, CloseSession, Browse, Read, Write, CreateSubscription, DeleteSubscriptions, CreateMonitoredItems, DeleteMonitoredItems, Publish }

    public class ServerProperties
    {
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string ProductUri { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
    }

    public class ResourceManager
    {
        public ResourceManager(IServerInternal server, ApplicationConfiguration configuration) { }
    }

    public class ServerDiagnosticsSummaryDataType
    {
        public uint RejectedRequestsCount { get; set; }
        public uint SecurityRejectedRequestsCount { get; set; }
    }

    public class OperationContext
    {
        /// <summary>
        /// The request header and request type are ignored in this stub, so the context carries
        /// only the session and an empty string table, whereas the library's OperationContext also
        /// records details of the request, such as its type.
        /// </summary>
        public OperationContext(RequestHeader requestHeader, RequestType requestType, Session session)
        {
            Session = session;
            StringTable = new StringCollection();
        }

        public Session Session { get; private set; }
        public StringCollection StringTable { get; private set; }
    }

    public class Session
    {
        /// <summary>
        /// The session name is ignored, and the random Id also serves as the authentication token
        /// that CreateSession returns and FindSession matches. In the library, a session has a
        /// session id and a separate authentication token.
        /// </summary>
        public Session(string sessionName) { Id = new NodeId(Guid.NewGuid().ToString("N"), 0); }
        public NodeId Id { get; private set; }
        public bool Activated { get; internal set; }
    }

    public class ImpersonateEventArgs : EventArgs
    {
        public ImpersonateEventArgs(UserIdentityToken newIdentity) { NewIdentity = newIdentity; }
        public UserIdentityToken NewIdentity { get; private set; }
        public IUserIdentity Identity { get; set; }
    }

    public delegate void ImpersonateEventHandler(Session session, ImpersonateEventArgs args);

    public class SessionManager
    {
        private readonly List<Session> m_sessions = new List<Session>();

        public event ImpersonateEventHandler ImpersonateUser;

        public IList<Session> GetSessions() { lock (m_sessions) return m_sessions.ToList(); }

        public Session CreateSession(string sessionName)
        {
            Session session = new Session(sessionName);
            lock (m_sessions) m_sessions.Add(session);
            return session;
        }

        public Session FindSession(NodeId authenticationToken)
        {
            lock (m_sessions) return m_sessions.FirstOrDefault(s => s.Id.Equals(authenticationToken));
        }

        public void ActivateSession(Session session, UserIdentityToken identityToken)
        {
            ImpersonateEventArgs args = new ImpersonateEventArgs(identityToken ?? new AnonymousIdentityToken());
            ImpersonateUser?.Invoke(session, args);
            session.Activated = true;
        }

        public void CloseSession(Session session) { lock (m_sessions) m_sessions.Remove(session); }
    }

    public class Subscription
    {
        private static int s_lastId;
        private readonly Queue<MonitoredItemNotification> m_queue = new Queue<MonitoredItemNotification>();

        /// <summary>
        /// The publishing interval is ignored in this stub: no timer runs, and there are no
        /// keep-alives or sequence numbers. Ids come from one static counter shared by every server
        /// in the process. In the library, a subscription publishes on its interval.
        /// </summary>
        public Subscription(Session session, double publishingInterval)
        {
            Id = (uint)Interlocked.Increment(ref s_lastId);
            Session = session;
            MonitoredItems = new List<MonitoredItem>();
        }

        public uint Id { get; private set; }
        public Session Session { get; private set; }
        public List<MonitoredItem> MonitoredItems { get; private set; }
        public bool HasNotifications { get { lock (m_queue) return m_queue.Count > 0; } }

        public void Enqueue(MonitoredItemNotification notification) { lock (m_queue) m_queue.Enqueue(notification); }

        /// <summary>
        /// Every queued notification is drained into one message, with no sequence number, publish
        /// time or size limit. The library's messages carry a sequence number and publish time and
        /// are kept for republishing until they are acknowledged.
        /// </summary>
        public NotificationMessage Publish()
        {
            lock (m_queue)
            {
                NotificationMessage message = new NotificationMessage();
                while (m_queue.Count > 0)
                    message.NotificationData.Add(m_queue.Dequeue());
                return message;
            }
        }
    }

    public class SubscriptionManager
    {
        private readonly IServerInternal m_server;
        private readonly List<Subscription> m_subscriptions = new List<Subscription>();

        public SubscriptionManager(IServerInternal server) { m_server = server; }

        public Subscription CreateSubscription(OperationContext context, double publishingInterval)
        {
            Subscription subscription = new Subscription(context.Session, publishingInterval);
            lock (m_subscriptions) m_subscriptions.Add(subscription);
            return subscription;
        }

        public void DeleteSubscription(OperationContext context, uint subscriptionId)
        {
            Subscription subscription = Find(context, subscriptionId);
            foreach (MonitoredItem item in subscription.MonitoredItems.ToList())
                DeleteMonitoredItem(context, subscriptionId, item.Id);
            lock (m_subscriptions) m_subscriptions.Remove(subscription);
        }

        public void DeleteSubscriptions(Session session)
        {
            List<Subscription> owned;
            lock (m_subscriptions) owned = m_subscriptions.Where(s => s.Session == session).ToList();
            foreach (Subscription subscription in owned)
                DeleteSubscription(new OperationContext(null, RequestType.DeleteSubscriptions, session), subscription.Id);
        }

        public MonitoredItem CreateMonitoredItem(OperationContext context, uint subscriptionId, ReadValueId itemToMonitor, uint clientHandle)
        {
            Subscription subscription = Find(context, subscriptionId);
            INodeManager owner;
            NodeState node = m_server.NodeManager.FindNode(itemToMonitor.NodeId, out owner);
            if (node == null)
                throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
            MonitoredItem item = owner.CreateMonitoredItem(context, node, subscription, itemToMonitor.AttributeId, clientHandle);
            lock (m_subscriptions) subscription.MonitoredItems.Add(item);
            return item;
        }

        public void DeleteMonitoredItem(OperationContext context, uint subscriptionId, uint monitoredItemId)
        {
            Subscription subscription = Find(context, subscriptionId);
            MonitoredItem item;
            lock (m_subscriptions)
            {
                item = subscription.MonitoredItems.FirstOrDefault(i => i.Id == monitoredItemId);
                if (item == null)
                    throw new ServiceResultException(StatusCodes.BadMonitoredItemIdInvalid);
                subscription.MonitoredItems.Remove(item);
            }
            item.NodeManager.DeleteMonitoredItem(context, item);
        }

        /// <summary>
        /// The call returns at once, even when nothing is queued, instead of waiting for
        /// notifications or a keep-alive as the library's Publish does. The operation argument is
        /// ignored, no sequence numbers are ever available, and acknowledgements are checked only
        /// by subscription id.
        /// </summary>
        public NotificationMessage Publish(OperationContext context, SubscriptionAcknowledgementCollection subscriptionAcknowledgements, object operation, out uint subscriptionId, out UInt32Collection availableSequenceNumbers, out bool moreNotifications, out StatusCodeCollection acknowledgeResults, out DiagnosticInfoCollection acknowledgeDiagnosticInfos)
        {
            List<Subscription> owned;
            lock (m_subscriptions) owned = m_subscriptions.Where(s => s.Session == context.Session).ToList();
            if (owned.Count == 0)
                throw new ServiceResultException(StatusCodes.BadNoSubscription);
            Subscription subscription = owned.FirstOrDefault(s => s.HasNotifications) ?? owned[0];
            NotificationMessage message = subscription.Publish();
            subscriptionId = subscription.Id;
            availableSequenceNumbers = new UInt32Collection();
            moreNotifications = owned.Any(s => s.HasNotifications);
            acknowledgeResults = new StatusCodeCollection();
            foreach (SubscriptionAcknowledgement acknowledgement in subscriptionAcknowledgements ?? new SubscriptionAcknowledgementCollection())
                acknowledgeResults.Add(owned.Any(s => s.Id == acknowledgement.SubscriptionId) ? StatusCodes.Good : StatusCodes.BadSubscriptionIdInvalid);
            acknowledgeDiagnosticInfos = new DiagnosticInfoCollection();
            return message;
        }

        /// <summary>
        /// Every monitored item on the EventNotifier attribute, in any subscription or session,
        /// gets each event, with no check of the source node or an event filter. The item gets the
        /// event's Message as a plain value, stamped with its Time or else the current UTC time.
        /// The library filters events per item and delivers selected event fields instead.
        /// </summary>
        public void ReportEvent(InstanceStateSnapshot e)
        {
            List<MonitoredItem> items;
            lock (m_subscriptions) items = m_subscriptions.SelectMany(s => s.MonitoredItems).Where(i => i.AttributeId == Attributes.EventNotifier).ToList();
            foreach (MonitoredItem item in items)
                item.QueueValue(new DataValue(new Variant(e.GetValue("Message")), StatusCodes.Good, e.GetValue("Time") is DateTime ? (DateTime)e.GetValue("Time") : DateTime.UtcNow));
        }

        private Subscription Find(OperationContext context, uint subscriptionId)
        {
            lock (m_subscriptions)
            {
                Subscription subscription = m_subscriptions.FirstOrDefault(s => s.Id == subscriptionId && s.Session == context.Session);
                if (subscription == null)
                    throw new ServiceResultException(StatusCodes.BadSubscriptionIdInvalid);
                return subscription;
            }
        }
    }

    public interface IServerInternal
    {
        NamespaceTable NamespaceUris { get; }
        ServerSystemContext DefaultSystemContext { get; }
        MasterNodeManager NodeManager { get; }
        SessionManager SessionManager { get; }
        SubscriptionManager SubscriptionManager { get; }
        object DiagnosticsWriteLock { get; }
        ServerDiagnosticsSummaryDataType ServerDiagnostics { get; }
        void ReportEvent(ISystemContext context, IFilterTarget e);
    }

    public class ServerInternalData : IServerInternal
    {
        public ServerInternalData(ApplicationConfiguration configuration)
        {
            NamespaceUris = new NamespaceTable(Namespaces.OpcUa, configuration.ApplicationUri);
            DefaultSystemContext = new ServerSystemContext { NodeStateFactory = new NodeStateFactory() };
            SessionManager = new SessionManager();
            SubscriptionManager = new SubscriptionManager(this);
            DiagnosticsWriteLock = new object();
            ServerDiagnostics = new ServerDiagnosticsSummaryDataType();
        }

        public NamespaceTable NamespaceUris { get; private set; }
        public ServerSystemContext DefaultSystemContext { get; private set; }
        public MasterNodeManager NodeManager { get; internal set; }
        public SessionManager SessionManager { get; private set; }
        public SubscriptionManager SubscriptionManager { get; private set; }
        public object DiagnosticsWriteLock { get; private set; }
        public ServerDiagnosticsSummaryDataType ServerDiagnostics { get; private set; }

        public void ReportEvent(ISystemContext context, IFilterTarget e)
        {
            InstanceStateSnapshot snapshot = e as InstanceStateSnapshot;
            if (snapshot != null)
                SubscriptionManager.ReportEvent(snapshot);
        }
    }

    public static class ServerRegistry
    {
        private static readonly Dictionary<string, StandardServer> s_servers = new Dictionary<string, StandardServer>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string endpointUrl, StandardServer server) { lock (s_servers) s_servers[Normalize(endpointUrl)] = server; }

        public static void Unregister(StandardServer server)
        {
            lock (s_servers)
                foreach (string url in s_servers.Where(s => s.Value == server).Select(s => s.Key).ToList())
                    s_servers.Remove(url);
        }

        public static StandardServer Find(string endpointUrl)
        {
            SimulatedServers.EnsureStarted();
            StandardServer server;
            lock (s_servers) return s_servers.TryGetValue(Normalize(endpointUrl), out server) ? server : null;
        }

        public static IList<StandardServer> Servers
        {
            get
            {
                SimulatedServers.EnsureStarted();
                lock (s_servers) return s_servers.Values.Distinct().ToList();
            }
        }

        public static bool IsLocalHost(string host)
        {
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" || string.Equals(host, System.Net.Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return url;
            string host = IsLocalHost(uri.Host) ? "localhost" : uri.Host;
            return uri.Scheme + "://" + host + ":" + uri.Port + uri.AbsolutePath.TrimEnd('/');
        }
    }

    public class ServerBase : IDisposable
    {
        protected object Lock { get; } = new object();
        protected ApplicationConfiguration Configuration { get; private set; }
        protected IServerInternal ServerInternal { get; private set; }
        public IServerInternal CurrentInstance { get { return ServerInternal; } }

        internal void Start(ApplicationConfiguration configuration)
        {
            Configuration = configuration;
            ServerInternal = new ServerInternalData(configuration);
            StartApplication(configuration);
        }

        protected virtual void StartApplication(ApplicationConfiguration configuration) { }

        public virtual void Stop()
        {
            ServerInternal = null;
        }

        /// <summary>
        /// The endpoints are built only from the base addresses and security policies, with no
        /// server certificate or user token policies, both of which the library's endpoint
        /// descriptions include.
        /// </summary>
        public EndpointDescriptionCollection GetEndpoints()
        {
            EndpointDescriptionCollection endpoints = new EndpointDescriptionCollection();
            if (Configuration == null || Configuration.ServerConfiguration == null)
                return endpoints;
            ApplicationDescription application = new ApplicationDescription { DiscoveryUrls = new StringCollection(Configuration.ServerConfiguration.BaseAddresses) };
            foreach (string address in Configuration.ServerConfiguration.BaseAddresses)
                foreach (ServerSecurityPolicy policy in Configuration.ServerConfiguration.SecurityPolicies ?? new ServerSecurityPolicyCollection())
                    endpoints.Add(new EndpointDescription { EndpointUrl = address, Server = application, SecurityMode = policy.SecurityMode, SecurityPolicyUri = policy.SecurityPolicyUri });
            return endpoints;
        }

        public void Dispose()
        {
            if (ServerInternal != null)
                Stop();
        }
    }

    public class StandardServer : ServerBase
    {
        private int m_pendingRequests;

        protected override void StartApplication(ApplicationConfiguration configuration)
        {
            CreateResourceManager(ServerInternal, configuration);
            MasterNodeManager nodeManager = CreateMasterNodeManager(ServerInternal, configuration);
            ((ServerInternalData)ServerInternal).NodeManager = nodeManager;
            nodeManager.Startup();
            OnServerStarted(ServerInternal);
            foreach (string address in configuration.ServerConfiguration.BaseAddresses)
                ServerRegistry.Register(address, this);
        }

        public override void Stop()
        {
            ServerRegistry.Unregister(this);
            if (ServerInternal != null)
            {
                foreach (Session session in ServerInternal.SessionManager.GetSessions())
                {
                    ServerInternal.SubscriptionManager.DeleteSubscriptions(session);
                    ServerInternal.SessionManager.CloseSession(session);
                }
                ServerInternal.NodeManager?.Shutdown();
            }
            base.Stop();
        }

        protected virtual ServerProperties LoadServerProperties()
        {
            return new ServerProperties { ProductName = Configuration.ApplicationName, ProductUri = Configuration.ProductUri, SoftwareVersion = Utils.GetAssemblySoftwareVersion(), BuildNumber = Utils.GetAssemblyBuildNumber(), BuildDate = Utils.GetAssemblyTimestamp() };
        }

        protected virtual ResourceManager CreateResourceManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            return new ResourceManager(server, configuration);
        }

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            return new MasterNodeManager(server, configuration, null);
        }

        protected virtual void OnServerStarted(IServerInternal server) { }

        protected virtual OperationContext ValidateRequest(RequestHeader requestHeader, RequestType requestType)
        {
            if (ServerInternal == null)
                throw new ServiceResultException(StatusCodes.BadNotConnected);
            Session session = ServerInternal.SessionManager.FindSession(requestHeader.AuthenticationToken);
            if (requestType != RequestType.CreateSession && session == null)
                throw new ServiceResultException(StatusCodes.BadSessionIdInvalid);
            if (requestType != RequestType.CreateSession && requestType != RequestType.ActivateSession && !session.Activated)
                throw new ServiceResultException(StatusCodes.BadSessionNotActivated);
            Interlocked.Increment(ref m_pendingRequests);
            return new OperationContext(requestHeader, requestType, session);
        }

        protected virtual void OnRequestComplete(OperationContext context) { Interlocked.Decrement(ref m_pendingRequests); }

        protected virtual ResponseHeader CreateResponse(RequestHeader requestHeader, StringCollection stringTable)
        {
            return new ResponseHeader { RequestHandle = requestHeader.RequestHandle, Timestamp = DateTime.UtcNow, ServiceResult = StatusCodes.Good, StringTable = stringTable };
        }

        protected static bool IsSecurityError(StatusCode error)
        {
            uint[] securityErrors = { StatusCodes.BadUserAccessDenied, StatusCodes.BadIdentityTokenInvalid, StatusCodes.BadIdentityTokenRejected, StatusCodes.BadCertificateUntrusted, StatusCodes.BadCertificateUseNotAllowed, StatusCodes.BadSecurityPolicyRejected };
            return securityErrors.Contains(error.Code);
        }

        protected virtual ServiceResultException TranslateException(OperationContext context, ServiceResultException e) { return e; }

        private ResponseHeader Call(RequestHeader requestHeader, RequestType requestType, Action<OperationContext> service)
        {
            OperationContext context = ValidateRequest(requestHeader, requestType);
            try
            {
                service(context);
                return CreateResponse(requestHeader, context.StringTable);
            }
            catch (ServiceResultException e)
            {
                lock (ServerInternal.DiagnosticsWriteLock)
                {
                    ServerInternal.ServerDiagnostics.RejectedRequestsCount++;
                    if (IsSecurityError(e.StatusCode))
                        ServerInternal.ServerDiagnostics.SecurityRejectedRequestsCount++;
                }
                throw TranslateException(context, e);
            }
            finally
            {
                OnRequestComplete(context);
            }
        }

        public virtual ResponseHeader CreateSession(RequestHeader requestHeader, string sessionName, out NodeId authenticationToken)
        {
            NodeId token = null;
            ResponseHeader response = Call(requestHeader, RequestType.CreateSession, context => token = ServerInternal.SessionManager.CreateSession(sessionName).Id);
            authenticationToken = token;
            return response;
        }

        public virtual ResponseHeader ActivateSession(RequestHeader requestHeader, SignatureData clientSignature, SignedSoftwareCertificateCollection clientSoftwareCertificates, StringCollection localeIds, ExtensionObject userIdentityToken, SignatureData userTokenSignature, out byte[] serverNonce, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            // The client signature, software certificates, locale ids and user token signature are
            // ignored in this stub, and any identity token is accepted unless an ImpersonateUser
            // handler throws. The library checks these signatures when the security mode requires
            // it.
            ResponseHeader response = Call(requestHeader, RequestType.ActivateSession, context => ServerInternal.SessionManager.ActivateSession(context.Session, userIdentityToken?.Body as UserIdentityToken));
            serverNonce = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(serverNonce);
            results = new StatusCodeCollection();
            diagnosticInfos = new DiagnosticInfoCollection();
            return response;
        }

        public virtual ResponseHeader CloseSession(RequestHeader requestHeader, bool deleteSubscriptions)
        {
            return Call(requestHeader, RequestType.CloseSession, context =>
            {
                if (deleteSubscriptions)
                    ServerInternal.SubscriptionManager.DeleteSubscriptions(context.Session);
                ServerInternal.SessionManager.CloseSession(context.Session);
            });
        }

        public virtual ResponseHeader Browse(RequestHeader requestHeader, ViewDescription view, uint requestedMaxReferencesPerNode, BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            BrowseResultCollection browseResults = new BrowseResultCollection();
            ResponseHeader response = Call(requestHeader, RequestType.Browse, context =>
            {
                foreach (BrowseDescription nodeToBrowse in nodesToBrowse)
                {
                    try
                    {
                        ReferenceDescriptionCollection references = ServerInternal.NodeManager.Browse(context, nodeToBrowse.NodeId);
                        // Extra references are simply cut off. The library instead returns a
                        // continuation point so the client can fetch the rest with BrowseNext.
                        if (requestedMaxReferencesPerNode > 0 && references.Count > requestedMaxReferencesPerNode)
                            references.RemoveRange((int)requestedMaxReferencesPerNode, references.Count - (int)requestedMaxReferencesPerNode);
                        browseResults.Add(new BrowseResult { StatusCode = StatusCodes.Good, References = references });
                    }
                    catch (ServiceResultException e)
                    {
                        browseResults.Add(new BrowseResult { StatusCode = e.StatusCode, References = new ReferenceDescriptionCollection() });
                    }
                }
            });
            results = browseResults;
            diagnosticInfos = new DiagnosticInfoCollection();
            return response;
        }

        public virtual ResponseHeader Read(RequestHeader requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            DataValueCollection values = null;
            DiagnosticInfoCollection diagnostics = null;
            ResponseHeader response = Call(requestHeader, RequestType.Read, context => ServerInternal.NodeManager.Read(context, maxAge, timestampsToReturn, nodesToRead, out values, out diagnostics));
            results = values;
            diagnosticInfos = diagnostics;
            return response;
        }

        public virtual ResponseHeader Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            StatusCodeCollection statusCodes = null;
            DiagnosticInfoCollection diagnostics = null;
            ResponseHeader response = Call(requestHeader, RequestType.Write, context => ServerInternal.NodeManager.Write(context, nodesToWrite, out statusCodes, out diagnostics));
            results = statusCodes;
            diagnosticInfos = diagnostics;
            return response;
        }

        public virtual ResponseHeader CreateSubscription(RequestHeader requestHeader, double requestedPublishingInterval, out uint subscriptionId)
        {
            uint id = 0;
            ResponseHeader response = Call(requestHeader, RequestType.CreateSubscription, context => id = ServerInternal.SubscriptionManager.CreateSubscription(context, requestedPublishingInterval).Id);
            subscriptionId = id;
            return response;
        }

        public virtual ResponseHeader DeleteSubscriptions(RequestHeader requestHeader, UInt32Collection subscriptionIds, out StatusCodeCollection results)
        {
            StatusCodeCollection statusCodes = new StatusCodeCollection();
            ResponseHeader response = Call(requestHeader, RequestType.DeleteSubscriptions, context =>
            {
                foreach (uint id in subscriptionIds)
                {
                    try { ServerInternal.SubscriptionManager.DeleteSubscription(context, id); statusCodes.Add(StatusCodes.Good); }
                    catch (ServiceResultException e) { statusCodes.Add(e.StatusCode); }
                }
            });
            results = statusCodes;
            return response;
        }

        public virtual ResponseHeader CreateMonitoredItem(RequestHeader requestHeader, uint subscriptionId, ReadValueId itemToMonitor, uint clientHandle, out uint monitoredItemId)
        {
            uint id = 0;
            ResponseHeader response = Call(requestHeader, RequestType.CreateMonitoredItems, context => id = ServerInternal.SubscriptionManager.CreateMonitoredItem(context, subscriptionId, itemToMonitor, clientHandle).Id);
            monitoredItemId = id;
            return response;
        }

        public virtual ResponseHeader DeleteMonitoredItem(RequestHeader requestHeader, uint subscriptionId, uint monitoredItemId)
        {
            return Call(requestHeader, RequestType.DeleteMonitoredItems, context => ServerInternal.SubscriptionManager.DeleteMonitoredItem(context, subscriptionId, monitoredItemId));
        }

        public virtual ResponseHeader Publish(RequestHeader requestHeader, SubscriptionAcknowledgementCollection subscriptionAcknowledgments, out uint subscriptionId, out UInt32Collection availableSequenceNumbers, out bool moreNotifications, out NotificationMessage notificationMessage, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            uint id = 0;
            UInt32Collection available = null;
            bool more = false;
            NotificationMessage message = null;
            StatusCodeCollection statusCodes = null;
            DiagnosticInfoCollection diagnostics = null;
            ResponseHeader response = Call(requestHeader, RequestType.Publish, context => message = ServerInternal.SubscriptionManager.Publish(context, subscriptionAcknowledgments, null, out id, out available, out more, out statusCodes, out diagnostics));
            subscriptionId = id;
            availableSequenceNumbers = available;
            moreNotifications = more;
            notificationMessage = message;
            results = statusCodes;
            diagnosticInfos = diagnostics;
            return response;
        }
    }
}
