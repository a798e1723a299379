/*
 * Wraps a licensed OPC UA server so a host program can build and feed an address space of device
 * folders, object nodes, variables and state nodes, and so it can watch client activity. UAServer
 * records each added node in lists held by ServerInstance and, once the server is running, also
 * forwards the change to the node manager that ServerInstance creates. Nodes added before Start
 * exist only in those lists, because the node manager is still null; ServerInstance passes the
 * lists to the node manager when it builds it. After Start, node-manager events are re-raised to
 * UAServer subscribers. DoFinalize tears everything down and leaves the object unusable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolreZo.OPCLib;
using Opc.Ua;
using Opc.Ua.Server;
using Calrito.Opc.Ua.Server;


namespace SolreZo.OPCLib
{
    /// <summary>
    /// Specifies OPC Security Before trying to connect
    /// </summary>
    public enum SecurityPolicy
    {
        None,
        Basic256,
        Basic128Rsa15,
        Basic256Sha256
    }

    /// <summary>
    /// Specifies Message Security Mode
    /// </summary>
    public enum MessageSecurityMode
    {
        Invalid,
        None,
        Sign,
        SignAndEncrypt
    }

    public class UAServer
    {
        /// <summary>
        /// Holds the lists of folders and state nodes that describe the address space, and the node
        /// manager. It is set to null only by DoFinalize.
        /// </summary>
        private ServerInstance _serverInstance;
        /// <summary>
        /// Reads through to ServerInstance.NodeManager on every access. It is null until the server
        /// has built its node managers, and null again after DoFinalize. That is why most calls
        /// below use ?. and silently skip the live update in those periods.
        /// </summary>
        private  DataAccessNodeManager _nodeManager
        {
            get { return _serverInstance?.NodeManager; }
        }

        public UAServer(bool nodeIDsNumeric)
        {
            _serverInstance = new ServerInstance(nodeIDsNumeric);
        }

        //monitored items
        public event EventHandler MonitoredItemCreatedEvent;
        /// <summary>
        /// Raises monitored item created event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnMonitoredItemCreatedEvent(MonitoredItemsEventArgs e)
        {
            // The event is typed as a plain EventHandler, so subscribers must cast the EventArgs
            // they receive to MonitoredItemsEventArgs themselves.
            MonitoredItemCreatedEvent?.Invoke(this, e);
        }
        public event EventHandler MonitoredItemDeletedEvent;
        /// <summary>
        /// Raises monitored item deleted event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnMonitoredItemDeletedEvent(MonitoredItemsEventArgs e)
        {
            MonitoredItemDeletedEvent?.Invoke(this, e);
        }


        public event EventHandler ClientSimpleReadEvent;
        /// <summary>
        /// Raises client simple read event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnClientSimpleReadEvent(MonitoredItemsEventArgs e)
        {
            ClientSimpleReadEvent?.Invoke(this, e);
        }
        /// <summary>
        /// Startup runs in a fixed order: the license is checked, the configuration is loaded, the
        /// server is started, and then the handlers are attached. A failed license check throws
        /// before any server work is done.
        /// </summary>
        public void Start(int serverInstanceID)
        {
            if (!Calrito.Opc.Ua.Server.Private.License.ActivateLicense(Calrito.Opc.Ua.Server.Private.LicenseFeature.Server, "YOUR-LICENSE-KEY"))
                throw new ApplicationException("License Error in UA Server");

            // Looks for the configuration file in the directory of the entry assembly, not in the
            // current working directory.
            var configPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "UAServer.Config.xml");

            // Blocks the caller until the asynchronous start completes. Any exception thrown
            // during start-up reaches the caller directly instead of arriving wrapped in an
            // AggregateException.
            _serverInstance.Start(configPath).GetAwaiter().GetResult();

            // attach handlers after _serverInstance.Start() to be sure that _nodeManager is not null
            if (_nodeManager != null)
            {
                _nodeManager.MonitoredItemCreatedEvent += NodeManager_MonitoredItemCreatedEvent;
                _nodeManager.MonitoredItemDeletedEvent += NodeManager_MonitoredItemDeletedEvent;
                _nodeManager.ClientSimpleReadEvent += NodeManager_ClientSimpleReadEvent;
            }
        }

        
        /// <summary>
        /// Each of these three handlers casts the incoming EventArgs to MonitoredItemsEventArgs. If
        /// the node manager raised the event with any other args type, the cast would throw an
        /// InvalidCastException inside the node manager's raise call.
        /// </summary>
        private void NodeManager_ClientSimpleReadEvent(object sender, EventArgs e)
        {
            OnClientSimpleReadEvent((MonitoredItemsEventArgs) e);
        }

        private void NodeManager_MonitoredItemCreatedEvent(object sender, EventArgs e)
        {
            OnMonitoredItemCreatedEvent((MonitoredItemsEventArgs) e);
        }

        private void NodeManager_MonitoredItemDeletedEvent(object sender, EventArgs e)
        {
            OnMonitoredItemDeletedEvent((MonitoredItemsEventArgs) e);
        }

        /// <summary>
        /// Receive Endpoints
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetEndpoints()
        {
            // Select is deferred, so the endpoint URLs are produced only when the caller
            // enumerates the result.
            return _serverInstance.GetEndpoints().Select(e => e.EndpointUrl);
        }

        #region add nodes

        /// <summary>
        /// Add device node to predefined device folder
        /// </summary>
        /// <param name="name"></param>
        /// <param name="identifier"></param>
        /// <returns></returns>
        public NodeInformationModel AddDeviceNode(string name, string identifier)
        {
            // Creates the list on first use. Device folders can therefore be added before Start
            // and handed to the node manager when it is built.
            if (_serverInstance.FolderInfos == null)
            {
                _serverInstance.FolderInfos = new List<FolderInformationModel>();

            }
            // There is no duplicate check, so adding the same identifier twice stores two folder
            // entries.
            NodeInformationModel nInfo = new FolderInformationModel()
            {
                Identifier = identifier,
                NodeName = name
            };
            _serverInstance.FolderInfos.Add((FolderInformationModel)nInfo);
            // Passes no parent identifier, so the folder is created wherever the node manager
            // places parentless folders. Before Start this call is skipped and only the list entry
            // exists.
            _nodeManager?.AddFolderNode(null, name, identifier);
             
            return nInfo;
        }
        /// <summary>
        /// Remove device node to predefined device folder
        /// </summary>
        /// <param name="identifier"></param>
        public void RemoveDeviceNode(string identifier)
        {
            // Returns quietly when no device has ever been added.
            if (_serverInstance.FolderInfos == null)
                return;

            try
            {
                // If no folder matches, FirstOrDefault yields null and List.Remove(null) removes
                // nothing. The node manager is still asked to delete the identifier. Any exception
                // from either step is rethrown wrapped in an ApplicationException that keeps the
                // original as its inner exception.
                _serverInstance.FolderInfos.Remove(_serverInstance.FolderInfos.FirstOrDefault(fi => fi.Identifier.Equals(identifier)));
                _nodeManager?.DeleteNode(identifier);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in UAServer.RemoveDeviceNode", ex);
            }
            
        }

        /// <summary>
        /// Edit device node to predefined device folder
        /// </summary>
        /// <param name="identifier"></param>
        public void EditDeviceNode(string identifier)
        {
            if (_serverInstance.FolderInfos == null)
                return;

            // Only top-level device folders are searched, and an unknown identifier throws.
            var info = _serverInstance.FolderInfos.FirstOrDefault(fi => fi.Identifier.Equals(identifier));

            if (info == null)
                throw (new ApplicationException("No device with matching name found"));
            info.Identifier = identifier;
          
        }


        /// <summary>
        /// Add Opject node to parent folder node/object node
        /// </summary>
        /// <param name="parentFolderId"></param>
        /// <param name="name"></param>
        /// <param name="identifier"></param>
        /// <returns></returns>
        public NodeInformationModel AddObjectNode(string parentFolderId, string name, string identifier)
        {
            // Unlike AddVariableNode, this method creates the list instead of throwing when it is
            // missing. An empty list then fails the parent lookup below.
            if (_serverInstance.FolderInfos == null)
            {
                _serverInstance.FolderInfos = new List<FolderInformationModel>();

            }

            // The parent must be a top-level device folder, matched by Identifier and not by name,
            // despite the wording of the message.
            var folder = _serverInstance.FolderInfos.FirstOrDefault(f => f.Identifier.Equals(parentFolderId));
            if (folder == null)
                throw new ApplicationException("No folder with matching ParentFolderName found");

            // Only the direct children of that folder are checked. A duplicate identifier returns
            // null instead of throwing, and nothing is added.
            var existinNode = folder.Nodes.FirstOrDefault(n => n.Identifier.Equals(identifier));
            if (existinNode == null)
            {
                var newObjChannel = new ObjectInformationModel()
                {
                    NodeName = name,
                    Identifier = identifier,
                    ParentNodeIdentifier = parentFolderId
                };

                folder.Nodes.Add(newObjChannel);
                // The live node is created only when the server is running, but the model entry is
                // kept either way.
                _nodeManager?.AddObjectNode(parentFolderId, name, identifier);
                return newObjChannel;
            }
            else
                return null;
        }

        /// <summary>
        /// Removes object node from Parent folder node/object node
        /// </summary>
        /// <param name="parentFolderId"></param>
        /// <param name="identifier"></param>
        public void RemoveObjectNode(string parentFolderId, string identifier)
        {
            // Returns quietly when nothing has been added. A missing parent folder throws, while a
            // missing child is removed as null, which does nothing, before the delete request is
            // sent.
            if (_serverInstance.FolderInfos == null)
                return;

            var folder = _serverInstance.FolderInfos.FirstOrDefault(f => f.Identifier.Equals(parentFolderId));
            if (folder == null)
                throw new ApplicationException("No folder with matching ParentFolderName found");

            folder.Nodes.Remove(folder.Nodes.FirstOrDefault(f => f.Identifier.Equals(identifier)));
            _nodeManager?.DeleteNode(identifier);
        }

        /// <summary>
        /// Edits object node inside parent folder node
        /// </summary>
        /// <param name="parentFolderId"></param>
        /// <param name="identifier"></param>
        public void EditObjectNode(string parentFolderId, string identifier)
        {
            if (_serverInstance.FolderInfos == null)
                return;

            // Both the parent folder and the child object must exist, or an ApplicationException
            // is thrown.
            var folder = _serverInstance.FolderInfos.FirstOrDefault(f => f.Identifier.Equals(parentFolderId));
            if (folder == null)
                throw new ApplicationException("No folder with matching ParentFolderName found");
            var node = folder.Nodes.FirstOrDefault(f => f.Identifier.Equals(identifier));
            if (node == null)
                throw (new ApplicationException("No object with matching name found"));
            node.NodeName = identifier;


        }
        /// <summary>
        /// Add variable node as child node of device node or inside device folder
        /// </summary>
        /// <param name="parentNodeIdentifier"></param>
        /// <param name="name"></param>
        /// <param name="identifier"></param>
        public NodeInformationModel AddVariableNode(string parentNodeIdentifier, string name, string identifier)
        {
            // Variables need an existing parent, so an empty model is rejected outright instead of
            // the list being created.
            if (_serverInstance.FolderInfos == null)
            {
                throw (new ApplicationException("Create Folder first"));
            }

            // The lookup runs in two stages. First the parent identifier is matched against
            // top-level device folders. If that fails, the direct children of every folder are
            // searched, and a matching child is treated as an object node. A parent deeper than
            // that second level is not found.
            var folder = (FolderInformationModel) _serverInstance.FolderInfos.FirstOrDefault(f => f.Identifier.Equals(parentNodeIdentifier)); //device
            NodeInformationModel elem = null;
            if (folder != null)
            {
                // An identifier already present under the same parent returns null and adds
                // nothing.
                var existingDataItem = folder.Nodes.FirstOrDefault(n => n.Identifier.Equals(identifier));
                if (existingDataItem == null)
                {
                    var newItem = new VariableInformationModel()
                    {
                        NodeName = name,
                        Identifier = identifier,
                        ParentNodeIdentifier = parentNodeIdentifier,
                        ParentNodeName = folder.NodeName
                    };

                    folder.Nodes.Add(newItem);
                    // The variable is announced to the node manager with the type name "Variant"
                    // and -1. The model entry records both the parent's identifier and its display
                    // name.
                    _nodeManager?.AddVariableNode(folder.Identifier, newItem.NodeName, newItem.Identifier, "Variant", -1);
                    return newItem;
                }
                return null;
            }
            else
            {
                foreach (FolderInformationModel fi in _serverInstance.FolderInfos)
                {
                    // The first folder whose direct children contain the parent identifier wins,
                    // and the search stops there. The match is cast to ObjectInformationModel, so
                    // a parent identifier that names a variable would fail the cast.
                    elem = fi.Nodes.FirstOrDefault(n => n.Identifier.Equals(parentNodeIdentifier)); //Channel
                    if (elem != null)
                    {
                        var existingDataItem = ((ObjectInformationModel)elem).Nodes.FirstOrDefault(n => n.Identifier.Equals(identifier));
                        if (existingDataItem == null)
                        {
                                var newItem = new VariableInformationModel()
                                {
                                    NodeName = name,
                                    Identifier = identifier,
                                    ParentNodeIdentifier = elem.Identifier,
                                    ParentNodeName = elem.NodeName
                                };

                            ((ObjectInformationModel)elem).Nodes.Add(newItem);
                            _nodeManager?.AddVariableNode(elem.Identifier, newItem.NodeName, newItem.Identifier, "Variant", -1);
                            return newItem;
                        }
                        return null;
                    }
                }
            }

            // This point is reached only when no folder and no child matched, so the method
            // reports the missing parent.
            if (elem == null)
            {
                throw (new ApplicationException("AddVariableNode: No parent element found: " + parentNodeIdentifier));
            }

            return null;
        }


        /// <summary>
        /// removes node as child node of device node or inside device folder
        /// </summary>
        /// <param name="parentDeviceId"></param>
        /// <param name="identifier"></param>
        public NodeInformationModel RemoveVariableNode(string parentDeviceId, string identifier)
        {
            // The same two-stage parent search as AddVariableNode is used: first the top-level
            // folders, then the direct children of each folder.
            if (_serverInstance.FolderInfos == null)
            {
                throw (new ApplicationException("Create Folder first"));
            }

            // Every failure inside this block, including the "no parent" exception thrown below,
            // is rethrown as a single ApplicationException with the original as its inner
            // exception.
            try
            {
                NodeInformationModel elem = _serverInstance.FolderInfos.FirstOrDefault(f => f.Identifier.Equals(parentDeviceId));

                if (elem != null)
                {
                    var folder = (FolderInformationModel)elem;
                    var removeElem = folder.Nodes.FirstOrDefault(v => v.Identifier.Equals(identifier));
                    folder.Nodes.Remove(removeElem);
                    // The removed entry is returned to the caller after the node manager has
                    // deleted the matching node.
                    _nodeManager.DeleteNode(removeElem.Identifier);
                    return removeElem;
                }
                foreach (FolderInformationModel fi in _serverInstance.FolderInfos)
                {
                    elem = fi.Nodes.FirstOrDefault(n => n.Identifier.Equals(parentDeviceId));

                    if (elem != null)
                    {
                        var removeElem = ((ObjectInformationModel)elem).Nodes.FirstOrDefault(v => v.Identifier.Equals(identifier));
                        ((ObjectInformationModel)elem).Nodes.Remove(removeElem);

                        _nodeManager.DeleteNode(removeElem.Identifier);
                        return removeElem;
                    }
                }

                if (elem == null)
                {
                    throw (new ApplicationException("RemoveVariableNode: No parent element found: " + parentDeviceId));
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in UAServer.RemoveVariableNode", ex);
            }
            return null;
        }

        /// <summary>
        /// The lookup mirrors AddVariableNode. The parent is tried as a folder first and then among
        /// the children of each folder. A missing variable under a found parent throws, and so does
        /// a parent that cannot be found.
        /// </summary>
        public void EditVariableNode(string parentDeviceId, string identifier)
        {
            if (_serverInstance.FolderInfos == null)
            {
                throw (new ApplicationException("Create Folder first"));
            }

            NodeInformationModel elem = _serverInstance.FolderInfos.FirstOrDefault(f => f.Identifier.Equals(parentDeviceId));
            if (elem != null)
            {
                NodeInformationModel node = ((FolderInformationModel)elem).Nodes.FirstOrDefault(v => v.Identifier.Equals(identifier));
                if (node == null)
                {
                    throw (new ApplicationException("EditVariableNode: No variable found: " + identifier));
                }
                else
                {
                    node.Identifier = identifier;
                }
            }
            else
            {
                // The loop stops at the first folder child whose identifier matches the parent, so
                // later folders are not searched.
                foreach (FolderInformationModel fi in _serverInstance.FolderInfos)
                {                    
                    elem = fi.Nodes.FirstOrDefault(n => n.Identifier.Equals(parentDeviceId)); //device
                    if (elem != null)
                    {
                        NodeInformationModel node = ((ObjectInformationModel)elem).Nodes.FirstOrDefault(v => v.Identifier.Equals(identifier));

                        if (node == null)
                        {
                            throw (new ApplicationException("EditVariableNode: No variable found: " + identifier));
                        }
                        else
                        {
                            node.Identifier = identifier;
                            break;
                        }
                    }                    
                }
                
            }
            
            if (elem == null)
            {
                throw (new ApplicationException("EditVariableNode: No parent element found: " + parentDeviceId));
            }
        }

        #endregion


        /// <summary>
        /// Updates node value
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="value"></param>
        /// <param name="stateCode"></param>
        public void UpdateNodeValue(string identifier, object value, uint stateCode)
        {
            // Maps the caller's numeric state to an OPC UA status. 0 gives Good, 2 gives
            // BadTimeout, and any other value gives Bad. For example, 1 and 7 both give Bad.
            StatusCode statusCode = stateCode == 0 ? StatusCodes.Good : StatusCodes.Bad;
            if (stateCode == 2)
                statusCode = StatusCodes.BadTimeout;
            // Here there is no null check, so this call requires a started server.
            _nodeManager.UpdateDataItemValue(identifier, value, statusCode);
        }

        /// <summary>
        /// Creates event
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="message"></param>
        /// <param name="timestamp"></param>
        /// <param name="sourcePriority"></param>
        public void AddEvent(string identifier, string message, DateTime timestamp, int sourcePriority)
        {
            // Does nothing before Start. A failure inside the node manager is rethrown wrapped in
            // an ApplicationException.
            try
            {
                _nodeManager?.AddEvent(identifier, message, timestamp, sourcePriority);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in UAServer.AddEvent", ex);
            }
        }


        /// <summary>
        /// ADDS state node to root node
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="name"></param>
        /// <param name="identifier"></param>
        /// <returns></returns>
        public void AddStateNode(string parentNode, string name, string identifier)
        {
            // State nodes are kept in their own list, apart from the folder tree, and are not
            // checked for duplicates. Like folders, they are handed to the node manager when it is
            // built.
            if (_serverInstance.StateInfos == null)
            {
                _serverInstance.StateInfos = new List<VariableInformationModel>();

            }
            NodeInformationModel nInfo = new VariableInformationModel()
            {
                Identifier = identifier,
                NodeName = name,
                ParentNodeIdentifier = parentNode
            };
            _serverInstance.StateInfos.Add((VariableInformationModel)nInfo);

            _nodeManager?.AddStateNode(parentNode, name, identifier);
        }

        /// <summary>
        /// Update state node value and schuold be called by Input PC Interval
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="value"></param>
        public void UpdateStateNode(string identifier, object value)
        {
            // Does nothing when the server is not running.
            _nodeManager?.UpdateStateNode(identifier, value);
        }

        /// <summary>
        /// Gets number of connected clients to server, more than 1 means it is redundant
        /// </summary>
        /// <returns>returns number of clients or -1 in case of error</returns>
        public int GetNumberOfConnectedClients()
        {
            // Returns the number of open sessions on the server, or -1 when the node manager or
            // its session manager is not available.
            if (_nodeManager != null && _nodeManager.Server != null && _nodeManager.Server.SessionManager != null)
                return _nodeManager.Server.SessionManager.GetSessions().Count;
            return -1;
        }

        /// <summary>
        /// Gets the number of monitored nodes on server instance
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfMonitoredNodes()
        {
            // Returns -1 when the server is not running, so that callers can tell "not running"
            // apart from zero monitored nodes.
            if (_nodeManager != null)
            {
                return _nodeManager.GetNumberOfMonitoredNodes;
            }

            return -1;
        }

        /// <summary>
        /// Gets all monitored nodes from server instance
        /// </summary>
        /// <returns></returns>
        public List<string> GetMonitoredNodeIDs()
        {
            // Returns an empty list, never null, when the server is not running.
            if (_nodeManager != null)
            {

                return _nodeManager.GetMonitoredNodesIDs;
            }

            return new List<string>();
        }

        /// <summary>
        /// Gets curremt status conde of requested nodes
        /// </summary>
        /// <param name="nodeNames"></param>
        /// <returns></returns>
        public List<KeyValuePair<string, string>> GetStatusCodes(List<string> nodeNames)
        {
            // Unlike the two getters above, this returns null when the server is not running.
            return _nodeManager?.GetStatusCodes(nodeNames);
        }

        /// <summary>
        /// Frees resources
        /// </summary>
        public void DoFinalize()
        {
            // Tear-down runs in a fixed order. Handlers are detached first so that no events reach
            // subscribers during shutdown. Next the address space is deleted, then the server is
            // stopped. Finally the node manager and the instance are disposed.
            if (_nodeManager != null)
            {
                _nodeManager.MonitoredItemCreatedEvent -= NodeManager_MonitoredItemCreatedEvent;
                _nodeManager.MonitoredItemDeletedEvent -= NodeManager_MonitoredItemDeletedEvent;
                _nodeManager.ClientSimpleReadEvent -= NodeManager_ClientSimpleReadEvent;
                _nodeManager.DeleteAddressSpace();
            }
            _serverInstance.Stop();

            // NodeManager is still set after Stop, so the node manager is disposed here, before
            // the instance itself.
            _nodeManager?.Dispose();

            _serverInstance.Dispose();

            // Once this field is null, _nodeManager also reads as null. Methods that dereference
            // _serverInstance directly will then throw, so the object cannot be started again.
            _serverInstance = null;
        }
    }

    /// <summary>
    /// Server subclass that owns the node model lists and supplies the node manager and server
    /// properties that the base server asks for.
    /// </summary>
    internal class ServerInstance : Calrito.Opc.Ua.Server.UaServer
    {
        /// <summary>
        /// Fixed at construction and passed on to the node manager. It selects whether node
        /// identifiers are numeric.
        /// </summary>
        private bool _nodeIDsNumeric;

        /// <summary>
        /// These lists are filled by UAServer and read by the node manager when it is built. Later
        /// changes reach the live address space only through UAServer's direct node-manager calls.
        /// </summary>
        internal List<VariableInformationModel> StateInfos;
        internal List<FolderInformationModel> FolderInfos;
        public DataAccessNodeManager NodeManager;

        public ServerInstance(bool nodeIDsNumeric)
        {
            _nodeIDsNumeric = nodeIDsNumeric;
        }


        /// <summary>
        /// Builds a single data-access node manager from the folder and state lists as they stand
        /// when this override runs. It publishes that manager through NodeManager so that UAServer
        /// can reach it, and wraps it in a MasterNodeManager.
        /// </summary>
        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            var nodeMan = new List<INodeManager>();

            NodeManager = new DataAccessNodeManager(server, configuration, FolderInfos, StateInfos, _nodeIDsNumeric);
            nodeMan.Add(NodeManager);
            return new MasterNodeManager(server, configuration, null, nodeMan.ToArray());
        }

        /// <summary>
        /// Product details are fixed here. The version, build number and build date are read from
        /// the assembly at run time.
        /// </summary>
        protected override ServerProperties LoadServerProperties()
        {


            return new ServerProperties()
            {
                ManufacturerName = "Example Manufacturer Ltd",
                ProductName = "OPC UA Server",
                ProductUri = "http://vendor.example/UAServer",
                SoftwareVersion = Opc.Ua.Utils.GetAssemblySoftwareVersion(),
                BuildNumber = Opc.Ua.Utils.GetAssemblyBuildNumber(),
                BuildDate = Opc.Ua.Utils.GetAssemblyTimestamp()
            };
        }
    }

    /// <summary>
    /// Holds the namespace URI as a constant. Its value is the same string used as ProductUri
    /// above.
    /// </summary>
    public static class Namespaces
    {
        public const string UAServer = "http://vendor.example/UAServer";
    }
}
