/*
 * Wraps an OPC UA client application. It discovers server endpoints, keeps sessions looked up by
 * server URL, and gives each session one subscription whose monitored items report value changes.
 * Calls must run Connect, then CreateSubscription, then CreateMonitoredItem or ReadMonitoredItem;
 * each method finds its session by URL and throws ApplicationException when an earlier step is
 * missing. Monitored items from all sessions share one list, and a parallel
 * VariableInformationModel list maps each item's node id string to the caller's name, so
 * DataChangesReceived can report changes under that name through DataValueChangedEvent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Configuration;
using Calrito.Opc.Ua.Client;

namespace SolreZo.OPCLib
{
    public class UAClient
    {
        /// <summary>
        /// Declared as a plain EventHandler, so subscribers receive EventArgs and must cast to
        /// ValueChangedEventArgs to reach the descriptions.
        /// </summary>
        public event EventHandler DataValueChangedEvent;
        protected virtual void OnDataValueChangedEvent(ValueChangedEventArgs e)
        {
            DataValueChangedEvent?.Invoke(this, e);
        }
        /// <summary>
        /// Handler attached to every monitored item. It turns one notification batch into a single
        /// DataValueChangedEvent, and an empty batch raises nothing.
        /// </summary>
        private void DataChangesReceived(object sender, DataChangesNotificationEventArgs e)
        {
            var valueChangedEventArgs = new ValueChangedEventArgs();
            foreach (var notification in e.DataChangeNotifications)
            {
                var valueDescription = new DataValueDescription();
                valueDescription.Value = notification.Value.Value;
                valueDescription.StatusCode = notification.Value.StatusCode.ToString();
                valueDescription.ServerTimeStamp = notification.Value.ServerTimestamp;
                valueDescription.SourceTimeStamp = notification.Value.SourceTimestamp;
                // _monitoredVariables stores the node id string in NodeName and the caller's name
                // in Identifier. An item created for node "ns=2;s=Temp" under the name
                // "Boiler.Temp" is therefore reported with NodeId "Boiler.Temp".
                valueDescription.NodeId = _monitoredVariables.FirstOrDefault(v => v.NodeName.Equals(notification.MonitoredItem.NodeId.ToString())).Identifier;
                valueChangedEventArgs.ValueDescriptions.Add(valueDescription);
            }
            if (valueChangedEventArgs.ValueDescriptions.Any())
            {
                OnDataValueChangedEvent(valueChangedEventArgs);
            }
        }

        /// <summary>
        /// Connect adds a session and Disconnect removes it; GetSession finds sessions by their
        /// Url.
        /// </summary>
        private List<ClientSession> _sessions = new List<ClientSession>();
        private List<VariableInformationModel> _monitoredVariables = new List<VariableInformationModel>();

        private UaApplication _application;
        /// <summary>
        /// Shared by all sessions, so a lookup by node id alone can find an item that belongs to
        /// another session's subscription.
        /// </summary>
        private List<ClientMonitoredItem> _monitoredItems;

        public UAClient()
        {
            var applicationInstance = new ApplicationInstance();
            applicationInstance.ApplicationType = ApplicationType.Client;
            applicationInstance.ConfigSectionName = "DataAccessClient";           
            // The configuration file is looked for beside the entry assembly, not in the current
            // directory.
            string configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "UAClient.Config.xml");
            // .Result blocks the constructor until the asynchronous create finishes.
            _application = UaApplication.Create(configPath).Result;
            applicationInstance.LoadApplicationConfiguration(false);
            applicationInstance.CheckApplicationInstanceCertificate(false, 0, 12);
            _monitoredItems = new List<ClientMonitoredItem>();
        }

        public List<EndpointInformation> DiscoverServersLocal()
        {
            var serverURLs = new List<EndpointInformation>();
            try
            {
                string hostName = Dns.GetHostName();
                // Fills the first default discovery URL template with the local host name, so only
                // the discovery server on this machine is asked.
                string discoveryUrl = Utils.Format(Utils.DiscoveryUrls[0], hostName);
                foreach (var server in _application.DiscoverServers(discoveryUrl))
                {
                    try
                    {
                        // Servers that advertise no discovery URL are skipped; for every other
                        // server, only its first URL is queried for endpoints.
                        if (server.DiscoveryUrls == null || server.DiscoveryUrls.Count == 0)
                        {
                            continue;
                        }
                        string discoveryURL = server.DiscoveryUrls[0];
                        foreach (var endpoint in _application.GetEndpoints(discoveryURL))
                        {
                            serverURLs.Add(new EndpointInformation(endpoint.EndpointUrl, endpoint.SecurityMode.ToString(), endpoint.SecurityPolicy));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure aborts the whole discovery, and no partial list is returned.
                        throw new ApplicationException("Error in UAClient.DiscoverServers", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in UAClient.DiscoverServers", ex);
            }
            return serverURLs;
        }

        public List<EndpointInformation> DiscoverServersOnNetwork()
        {
            var serverURLs = new List<EndpointInformation>();
            try
            {
                foreach (var server in _application.DiscoverServersOnNetwork(null))
                {
                    try
                    {
                        if (string.IsNullOrEmpty(server.DiscoveryUrl))
                        {
                            continue;
                        }
                        // Only opc.tcp discovery URLs are queried; other schemes are skipped.
                        if (!server.DiscoveryUrl.StartsWith("opc.tcp"))
                        {
                            continue;
                        }
                        string discoveryURL = server.DiscoveryUrl;
                        foreach (var endpoint in _application.GetEndpoints(discoveryURL))
                        {
                            serverURLs.Add(new EndpointInformation(endpoint.EndpointUrl, endpoint.SecurityMode.ToString(), endpoint.SecurityPolicy));
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("Error in UAClient.DiscoverServersOnNetwork", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in UAClient.DiscoverServersOnNetwork", ex);
            }
            return serverURLs;
        }

        public void Connect(string sessionName, string serverUrl, string securityModeStr, string securityPolicyStr, string messageEncodingStr, string username, string password)
        {
            // Enum.Parse is case-sensitive and throws ArgumentException on an unknown name. These
            // parses sit outside the try, so that error reaches the caller unwrapped.
            Opc.Ua.MessageSecurityMode securityMode = (Opc.Ua.MessageSecurityMode)Enum.Parse(typeof(Opc.Ua.MessageSecurityMode), securityModeStr);
            Calrito.Opc.Ua.Client.SecurityPolicy securityPolicy = (Calrito.Opc.Ua.Client.SecurityPolicy)Enum.Parse(typeof(Calrito.Opc.Ua.Client.SecurityPolicy), securityPolicyStr);
            MessageEncoding messageEncoding = (MessageEncoding)Enum.Parse(typeof(MessageEncoding), messageEncodingStr);
            // The anonymous identity is used only when both username and password are blank; if
            // just one is blank, a username identity is still built.
            UserIdentity userIdentity = (string.IsNullOrWhiteSpace(username) && string.IsNullOrWhiteSpace(password)) ? new UserIdentity() : new UserIdentity(username, password);              
            try
            {
                ClientSession session = _application.CreateSession(serverUrl, securityMode, securityPolicy, messageEncoding, userIdentity, null);
                session.SessionName = sessionName;                    
                session.Connect(false, true);
                // A Connect call that returns without error but leaves the session disconnected is
                // treated as a failure.
                if (session.CurrentState == State.Disconnected)
                {
                    throw new ApplicationException("Connecting UAClient failed.");
                }
                // Only a session that got past the state check is stored and becomes visible to
                // GetSession.
                _sessions.Add(session);

            }
            catch (Exception ex)
            {
                // The whole exception text, stack trace included, goes into the message instead of
                // being kept as InnerException.
                throw new ApplicationException("OPC UA Client Connect Error: " + ex.ToString());
            }
        }

        public void Disconnect(string serverUrl)
        {
            ClientSession session = GetSession(serverUrl);
		    if (session != null)  
            {
                // The subscription is deleted first, while the session is still connected.
                DeleteSubscription(serverUrl);
                session.Disconnect(true);
                _sessions.Remove(session);
                session.Dispose();
                session = null;
		    }
        }

        public bool IsConnected(string serverUrl)
        {
            ClientSession session = GetSession(serverUrl);
            if (session == null)
            {
                return false;
            }
            return session.CurrentState == State.Connected;
        }

        public void CreateSubscription(string serverUrl, int publishingInterval)
        {
            ClientSession session = GetSession(serverUrl);
            if (session == null) {
                throw new ApplicationException("Need to connect to server before creating subscription.");
            }           
            // A session gets at most one subscription from here. A later call does nothing, even
            // with a different interval, and every other method works on Subscriptions[0].
            if (!session.Subscriptions.Any())
            {
                string name = "UAClientSubscription";
                ClientSubscription subscription = new ClientSubscription(session, name);
                subscription.PublishingInterval = publishingInterval;
            }
        }

        public void CreateMonitoredItem(string serverUrl, string nodeName, string nodeId)
        {
            ClientSession session = GetSession(serverUrl);
            if (session == null) {
                throw new ApplicationException("Need to connect to server before creating monitored item.");
            }
            if (!session.Subscriptions.Any())
            {
                throw new ApplicationException("Need to create subscription before creating monitored item.");
            };
            // A blank node id means nodeName is a dot-separated path of display names that must be
            // resolved by browsing.
            if (string.IsNullOrWhiteSpace(nodeId))
            {
                nodeId = FindNodeIdForBrowseName(serverUrl, nodeName);
            }
            // Creation is skipped silently when an item for this node id is already in this
            // session's first subscription, so repeated calls don't duplicate notifications.
            if (_monitoredItems.FirstOrDefault(i => i.NodeId.ToString().Equals(nodeId) && session.Subscriptions[0].MonitoredItems.Contains(i)) == null)
            {
                try
                {
                    NodeId uaNodeId = new NodeId(nodeId);
                    ClientMonitoredItem monitoredItem = new ClientMonitoredItem(session.Subscriptions[0], uaNodeId, nodeId, Attributes.Value, null);
                    monitoredItem.DataChangesReceived += new EventHandler<DataChangesNotificationEventArgs>(DataChangesReceived);
                    _monitoredItems.Add(monitoredItem);
                    // Records the node id string against the caller's name, for use by
                    // DataChangesReceived and DeleteMonitoredItem.
                    _monitoredVariables.Add(new VariableInformationModel { NodeName = monitoredItem.NodeId.ToString(), Identifier = nodeName });
                }
                catch (Exception ex)
                {                
                    throw new ApplicationException("Error when creating monitored item.", ex);
                }
            }
        }

        /// <summary>
        /// Walks the path from the root. For "Objects.Boiler.Temp" it browses the root and finds
        /// "Objects", browses its children and finds "Boiler", browses those, then returns the key
        /// of "Temp". A single segment is matched among the root's children.
        /// </summary>
        private string FindNodeIdForBrowseName(string serverUrl, string nodeName) {

            var references = Browse(serverUrl, null);
            string[] hierarchy = nodeName.Split('.');
            string lastKey = hierarchy[0];
            for (int i = 0; i < hierarchy.Length - 1; i++)
            {
                string item = hierarchy[i];
                lastKey = hierarchy[i + 1];
                // A segment that isn't found gives a null key, which Browse treats as the root
                // again.
                var key = references.FirstOrDefault(k => k.Value.Equals(item)).Key;
                references = Browse(serverUrl, key);
            }
            // Returns null when no child has the last display name, since the default pair's Key
            // is null.
            return references.FirstOrDefault(k => k.Value.Equals(lastKey)).Key;
        }

        public void DeleteMonitoredItem(string nodeId)
        {
            // Accepts either the name given at creation or the node id string; a name is first
            // translated to its node id.
            nodeId = _monitoredVariables.FirstOrDefault(v => v.Identifier.Equals(nodeId))?.NodeName ?? nodeId;
            ClientMonitoredItem monitoredItem = _monitoredItems.FirstOrDefault(i => i.NodeId.ToString().Equals(nodeId));
            if (monitoredItem != null)
            {
                try
                {
                    // A fresh delegate still unsubscribes, because delegates compare equal by
                    // target and method.
                    monitoredItem.DataChangesReceived -= new EventHandler<DataChangesNotificationEventArgs>(DataChangesReceived);
                    _monitoredItems.Remove(monitoredItem);
                    monitoredItem.Delete();
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Error when deleting monitored item.", ex);
                }
            }            
        }

        public DataValueDescription ReadMonitoredItem(string serverUrl, string nodeId)
        {
            ClientSession session = GetSession(serverUrl);
            if (session == null) {
                throw new ApplicationException("Need to connect to server before reading monitored item.");
            }
            if (!session.Subscriptions.Any())
            {
                throw new ApplicationException("Need to create subscription before reading monitored item.");
            }
            ClientMonitoredItem monitoredItem = _monitoredItems.FirstOrDefault(i => i.NodeId.ToString().Equals(nodeId));
            if (monitoredItem == null)
            {
                // An unknown node is added to the session's first subscription on the fly,
                // registered with its own node id as the reported name.
                monitoredItem = new ClientMonitoredItem(session.Subscriptions[0], new NodeId(nodeId), nodeId, Attributes.Value, null);
                monitoredItem.DataChangesReceived += new EventHandler<DataChangesNotificationEventArgs>(DataChangesReceived);
                _monitoredItems.Add(monitoredItem);
                _monitoredVariables.Add(new VariableInformationModel { NodeName = monitoredItem.NodeId.ToString(), Identifier = nodeId });
            }
            // Rejects an item found in the shared list that belongs to a different session's
            // subscription.
            if (!session.Subscriptions[0].MonitoredItems.Contains(monitoredItem))
            {
                throw new ApplicationException("Item not in monitored items list of the session");
            }
            DataValueEx value = monitoredItem.Read();
            DataValueDescription valueDescription = new DataValueDescription();
            // The description reuses the notification shape, but NodeId here is the id exactly as
            // the caller passed it.
            valueDescription.NodeId = nodeId;
            valueDescription.Value = value.Value;
            valueDescription.ServerTimeStamp = value.ServerTimestamp;
            valueDescription.SourceTimeStamp = value.SourceTimestamp;
            valueDescription.StatusCode = value.StatusCode.ToString();
            return valueDescription;
        }

        public bool WriteMonitoredItem(string nodeId, Object value)
        {
            return true;
        }

        /// <summary>
        /// Returns each reference as a pair of node id string and display name. A blank id browses
        /// from a null NodeId, which FindNodeIdForBrowseName uses as its starting point.
        /// </summary>
        public List<KeyValuePair<string, string>> Browse(string serverUrl, string nodeIDstr)
        {
            ClientSession session = GetSession(serverUrl);
            if (session == null) {
                throw new ApplicationException("Need to connect to server before reading monitored item.");
            }
            try
            {
                var nodes = new List<KeyValuePair<string, string>>();
                NodeId nodeID = string.IsNullOrWhiteSpace(nodeIDstr) ? null : new NodeId(nodeIDstr);
                var references = session.Browse(nodeID);
                if (references != null)
                {
                    foreach (var r in references)
                    {
                        nodes.Add(new KeyValuePair<string, string>(r.NodeId.ToString(), r.DisplayName.Text));
                    }
                }
                return nodes;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error when browsing node.", ex);
            }
        }

        public void DoFinalize()
        {
            // URLs are copied first because Disconnect removes sessions from _sessions, and
            // changing that list while enumerating it would throw InvalidOperationException.
            List<string> serverUrls = _sessions.Select(s => s.Url).ToList();
            foreach (var serverUrl in serverUrls)
            {
                Disconnect(serverUrl);
            }
        }

        private void DeleteSubscription(string serverUrl)
        {
            ClientSession session = GetSession(serverUrl);
            if (session != null && session.Subscriptions.Count > 0)
            {
                // Deletes only the first subscription, the one CreateSubscription makes.
                session.DeleteSubscription(session.Subscriptions[0]);
            }
        }

        private ClientSession GetSession(string serverUrl)
        {
            // Exact, case-sensitive match; when several sessions share a Url, the first one wins.
            return _sessions.FirstOrDefault(s => s.Url.Equals(serverUrl));
        }
    }
}
