/*
 * Builds an OPC UA address space from folder and variable information models, placing every node
 * under one root folder that is linked to the standard Objects folder, and lets the host add,
 * update and delete nodes and raise events while the server runs. Folders, objects and variables
 * are created through shared helpers that record each node in a private list, and every later
 * lookup matches a node's browse name, which is set from its identifier. A value pushed by the
 * host marks its model as changed by the source, so the state-changed handler does not echo it
 * back, while a client write reaches the model as a value-changed event. CreateAddressSpace must
 * run first, because the root folder and the default event node only exist after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Opc.Ua;
using Opc.Ua.Server;


namespace SolreZo.OPCLib
{
    /// <summary>
    /// Node manager in the server's own namespace, built from host-supplied folder and variable
    /// models.
    /// </summary>
    public class DataAccessNodeManager : Calrito.Opc.Ua.Server.NodeManager
    {
        #region Private Fields

        /// <summary>
        /// When true, node ids come from the manager's New method instead of being built from the
        /// identifier string.
        /// </summary>
        private bool _nodeIDsNumeric;
        private uint _nextNodeId;
        /// <summary>
        /// Every folder, object and variable made by AddFolder, AddObject or AddVariable, used for
        /// all browse-name lookups. RootFolder and the event node are not in it, so a parent
        /// identifier equal to the root's browse name finds nothing.
        /// </summary>
        private List<NodeState> _nodeStates = new List<NodeState>();
        /// <summary>
        /// Top-level variable models; may be null, which AddNodes and GetVariableModel treat as
        /// empty.
        /// </summary>
        private List<VariableInformationModel> _stateInfos;
        /// <summary>
        /// Folder models with nested nodes; may be null.
        /// </summary>
        private List<FolderInformationModel> _folderInfos;

        /// <summary>
        /// Single event node under the root, reused by every AddEvent call; null until
        /// CreateDefaultEventType has run.
        /// </summary>
        private BaseEventState _eventState;
        #endregion
               
        #region Public Properties

        /// <summary>
        /// Null until CreateAddressSpace runs; AddFolderNode and AddStateNode fall back to it as
        /// the parent.
        /// </summary>
        public FolderState RootFolder { get; private set; }

        /// <summary>
        /// Count of the entries in the base class's MonitoredNodes collection.
        /// </summary>
        public int GetNumberOfMonitoredNodes
        {
            get
            {
                return this.MonitoredNodes.Count;
            }
        }

        /// <summary>
        /// Browse names of the nodes behind each entry in MonitoredNodes.
        /// </summary>
        public List<string> GetMonitoredNodesIDs
        {
            get
            {
                return this.MonitoredNodes.Select(x => x.Value).Select(y => y.Node.BrowseName.Name).ToList();
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Keeps references to the given lists rather than copies, so GetVariableModel sees later
        /// changes made to them by the caller.
        /// </summary>
        public DataAccessNodeManager(IServerInternal server, ApplicationConfiguration configuration, List<FolderInformationModel> folders, List<VariableInformationModel> states,bool nodeIDsNumeric) :
           base(server, configuration, new string[] { Namespaces.UAServer })
        {
            // Makes this manager the NodeId factory of SystemContext.
            SystemContext.NodeIdFactory = this;
            this._folderInfos = folders;
            this._stateInfos = states;
            this._nodeIDsNumeric = nodeIDsNumeric;
        }

        #endregion

        
        #region OverridenMethods

        /// <summary>
        /// A new subscription first resets the node's value to null with Uncertain status.
        /// UpdateDataItemValue marks the model as changed by the source, so this reset does not
        /// reach the model as a client write. UpdateDataItemValue does nothing for nodes that are
        /// not variables in _nodeStates.
        /// </summary>
        protected override void OnMonitoredItemCreated(ServerSystemContext context, NodeHandle handle, MonitoredItem monitoredItem)
        {
            base.OnMonitoredItemCreated(context, handle, monitoredItem);
            this.UpdateDataItemValue(handle.Node.BrowseName.Name, null, StatusCodes.Uncertain);
            // Listeners receive the monitored node's browse name.
            this.OnMonitoredItemCreatedEvent(new MonitoredItemsEventArgs(handle.Node.BrowseName.Name));
        }

        /// <summary>
        /// Lets listeners know that a client stopped monitoring the node with this browse name.
        /// </summary>
        protected override void OnMonitoredItemDeleted(ServerSystemContext context, NodeHandle handle, MonitoredItem monitoredItem)
        {
            base.OnMonitoredItemDeleted(context, handle, monitoredItem);
            this.OnMonitoredItemDeletedEvent(new MonitoredItemsEventArgs(handle.Node.BrowseName.Name));
        }

        /// <summary>
        /// The steps must run in this order: CreateDefaultEventType does nothing while RootFolder
        /// is null, and AddNodes uses RootFolder as the default parent.
        /// </summary>
        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            lock (Lock)
            {
                this.RootFolder = new FolderState(null);
                this.RootFolder.NodeId = new NodeId("SELLARIO OPC UA Server", this.NamespaceIndex);
                this.RootFolder.BrowseName = new QualifiedName("SELLARIO OPC UA Server", NamespaceIndex);
                this.RootFolder.DisplayName = (LocalizedText)this.RootFolder.BrowseName.Name;
                this.RootFolder.TypeDefinitionId = ObjectTypeIds.FolderType;
                // Lets clients subscribe to events on the root, as the EventNotifier bit for event
                // subscription.
                this.RootFolder.EventNotifier = 1;

                this.CreateDefaultEventType();
                this.AddRootNotifier(this.RootFolder);
               
                IList<IReference> references;

                // Makes sure the Objects folder has a reference list before the root folder is
                // added to it.
                if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out references))
                {
                    externalReferences[ObjectIds.ObjectsFolder] = references = new List<IReference>();
                }
                
                // Links the two folders in both directions, so browsing down from Objects reaches
                // the root and the root points back to Objects.
                references.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, this.RootFolder.NodeId));
                this.RootFolder.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);             

                this.AddNodes();

                // The root is registered last, after all of its children have been attached.
                this.AddPredefinedNode(this.SystemContext, this.RootFolder);
            }
        }

        public override void DeleteAddressSpace()
        {
            lock (Lock)
            {
            }
        }


        /// <summary>
        /// Returns null for node ids from other namespaces and for ids missing from
        /// PredefinedNodes. When PredefinedNodes is null, it returns a validated handle whose Node
        /// is null.
        /// </summary>
        protected override NodeHandle GetManagerHandle(ServerSystemContext context, NodeId nodeId, IDictionary<NodeId, NodeState> cache)
        {
            lock (Lock)
            {
                if (!IsNodeIdInNamespace(nodeId))
                {
                    return null;
                }

                NodeState node = null;

                if (PredefinedNodes != null)
                {
                    if (!PredefinedNodes.TryGetValue(nodeId, out node))
                    {
                        return null;
                    }
                }

                return new NodeHandle()
                {
                    NodeId = nodeId,
                    Node = node,
                    Validated = true
                };
            }
        }

        /// <summary>
        /// Every handle built by GetManagerHandle is marked Validated, so for those handles this
        /// returns handle.Node.
        /// </summary>
        protected override NodeState ValidateNode(ServerSystemContext context, NodeHandle handle, IDictionary<NodeId, NodeState> cache)
        {
            // not valid if no root.
            if (handle == null)
            {
                return null;
            }

            // check if the node has been validated - PredefinedNode('s do not require validation as they never change)
            if (handle.Validated)
            {
                return handle.Node;
            }

            return null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Folders are handled before top-level variables, each in list order. A parent is found by
        /// browse name only among nodes created earlier. For example, folder F2 with parent F1 only
        /// attaches to F1 when F1 comes earlier in the list. A parent that is not found gives null,
        /// and the node is then created without parent links.
        /// </summary>
        private void AddNodes()
        {
            if (_folderInfos != null)
            {
                foreach (var folderInfo in _folderInfos)
                {
                    var parent = string.IsNullOrWhiteSpace(folderInfo.ParentNodeIdentifier) ? RootFolder : _nodeStates.FirstOrDefault(n => n.BrowseName.Name.Equals(folderInfo.ParentNodeIdentifier));
                    this.AddFolder(parent, folderInfo.NodeName,folderInfo.Identifier);
                    // The folder's child nodes find their parents through their own
                    // ParentNodeIdentifier, not through the folder just created.
                    this.AddSubNodes(folderInfo.Nodes);
                }
            }

            if (_stateInfos != null)
            {
                foreach (var stateInfo in _stateInfos)
                {
                    var parent = string.IsNullOrWhiteSpace(stateInfo.ParentNodeIdentifier) ? RootFolder :  _nodeStates.FirstOrDefault(n => n.BrowseName.Name.Equals(stateInfo.ParentNodeIdentifier));
                    this.AddVariable(parent, stateInfo.NodeName, stateInfo.Identifier, BuiltInType.Variant, ValueRanks.Scalar);
                }
            }
        }

        /// <summary>
        /// Walks depth first: each object is created before its children, so a child naming that
        /// object as parent finds it. Node types other than objects and variables are skipped.
        /// </summary>
        private void AddSubNodes(IEnumerable<NodeInformationModel> nodes)
        {
            foreach (var node in nodes)
            {
                if (node is ObjectInformationModel)
                {
                    this.AddObject(((ObjectInformationModel)node).ParentNodeIdentifier, node.NodeName, node.Identifier);
                    this.AddSubNodes(((ObjectInformationModel)node).Nodes);
                }
                else if (node is VariableInformationModel)
                {
                    var variable = ((VariableInformationModel)node);
                    this.AddVariable(variable.ParentNodeIdentifier, node.NodeName, node.Identifier, BuiltInType.Variant, ValueRanks.Scalar);
                }
            } 
        }

        /// <summary>
        /// In string mode the identifier itself becomes the NodeId, so identifiers must be unique
        /// within the namespace, including the fixed "DefaultEventNotifier".
        /// </summary>
        private NodeId GenerateNodeId(string name)
        {
            if(!_nodeIDsNumeric)
            {
                return new NodeId(name, this.NamespaceIndex);
            }
            else
            {
                return this.New(this.SystemContext, null);              
            }
        }

        /// <summary>
        /// The browse name comes from id and the display name from name, so later lookups by
        /// identifier match the browse name. Locking on _nodeStates is re-entrant, so public
        /// methods that already hold the lock can call this.
        /// </summary>
        private FolderState AddFolder(NodeState parent, string name, string id)
        {
          lock (this._nodeStates)
          {
            FolderState folder = new FolderState(parent);
            folder.NodeId = this.GenerateNodeId(id);
            folder.BrowseName = new QualifiedName(id, NamespaceIndex);
            folder.DisplayName = name;
            folder.Description = string.Empty;
            folder.EventNotifier = EventNotifiers.None;             
            folder.ReferenceTypeId = ReferenceTypes.Organizes;
            folder.TypeDefinitionId = ObjectTypeIds.FolderType;
            
                // A null parent still gives a registered node, just without Organizes links.
                if (parent != null)
                {
                  parent.AddChild(folder);
                  parent.AddReference(ReferenceTypeIds.Organizes, isInverse: false, targetId: folder.NodeId);
                  folder.AddReference(ReferenceTypeIds.Organizes, isInverse: true, targetId: parent.NodeId);
                }
           
                this._nodeStates.Add(folder);              

                this.AddPredefinedNode(this.SystemContext, folder);


                return folder;
            }
        }

        /// <summary>
        /// Same steps as AddFolder, but the node is a plain object that allows event subscription.
        /// </summary>
        private BaseObjectState AddObject(NodeState parent, string name, string id)
        {
          lock (this._nodeStates)
          {
            BaseObjectState baseObject = new BaseObjectState(parent);
            baseObject.NodeId = this.GenerateNodeId(id);
            baseObject.BrowseName = new QualifiedName(id, NamespaceIndex);
            baseObject.DisplayName = name;
            baseObject.Description = string.Empty;
            baseObject.EventNotifier = EventNotifiers.SubscribeToEvents;
            baseObject.ReferenceTypeId = ReferenceTypes.Organizes;
            baseObject.TypeDefinitionId = ObjectTypeIds.BaseObjectType;
            
                if (parent != null)
                {
                  parent.AddChild(baseObject);
                  parent.AddReference(ReferenceTypeIds.Organizes, isInverse: false, targetId: baseObject.NodeId);
                  baseObject.AddReference(ReferenceTypeIds.Organizes, isInverse: true, targetId: parent.NodeId);
                }
                       
                this._nodeStates.Add(baseObject);              

                this.AddPredefinedNode(this.SystemContext, baseObject);


                return baseObject;
            }
        }

        /// <summary>
        /// Resolves the parent by browse name; with no match the object is still added, without a
        /// parent.
        /// </summary>
        private BaseObjectState AddObject(string parentNodeIdentifier, string name, string id)
        {
            return this.AddObject(this._nodeStates.FirstOrDefault(n => n.BrowseName.Name != null && n.BrowseName.Name.Equals(parentNodeIdentifier)), name, id);
        }

        /// <summary>
        /// New variables start with value 0, Good status and the current UTC time. They can be read
        /// and written, and only their description and display name are writable attributes.
        /// </summary>
        private BaseDataVariableState AddVariable(NodeState parent, string name, string id, BuiltInType dataType, int valueRank)
        {
          lock (this._nodeStates)
          {
            BaseDataVariableState baseObject = new BaseDataVariableState(parent);
            baseObject.NodeId = ExpandedNodeId.ToNodeId(this.GenerateNodeId(id), null);
            baseObject.BrowseName = new QualifiedName(id, this.NamespaceIndex);
            baseObject.DisplayName = name;
            baseObject.Description = string.Empty;
            baseObject.Value = new Variant(0);
            baseObject.DataType = (uint)dataType;
            baseObject.ValueRank = valueRank;
            baseObject.AccessLevel = AccessLevels.CurrentReadOrWrite;
            baseObject.UserAccessLevel = AccessLevels.CurrentReadOrWrite;
            baseObject.Historizing = false;
            baseObject.WriteMask = AttributeWriteMask.Description | AttributeWriteMask.DisplayName;
            baseObject.UserWriteMask = AttributeWriteMask.Description | AttributeWriteMask.DisplayName;
            baseObject.ReferenceTypeId = ReferenceTypes.Organizes;
            baseObject.TypeDefinitionId = VariableTypeIds.BaseDataVariableType;
            baseObject.StatusCode = StatusCodes.Good;
            baseObject.Timestamp = DateTime.UtcNow;
            // Hooks each variable's change notifications, so client writes can be passed on to its
            // model.
            baseObject.StateChanged += this.Variable_StateChanged;
            // Each read served through this callback raises ClientSimpleReadEvent.
            baseObject.OnSimpleReadValue += this.OnSimpleReadValue;
            
                if (parent != null)
                {
                  parent.AddChild(baseObject);
                  parent.AddReference(ReferenceTypes.Organizes, isInverse: false, targetId: baseObject.NodeId);
                  baseObject.AddReference(ReferenceTypes.Organizes, isInverse: true, targetId: parent.NodeId);
                }
              
                this._nodeStates.Add(baseObject);              

                this.AddPredefinedNode(this.SystemContext, baseObject);

                return baseObject;
            }
        }

        /// <summary>
        /// Returns Good without touching value, so the read still returns the value already stored
        /// in the node.
        /// </summary>
        private ServiceResult OnSimpleReadValue(ISystemContext context, NodeState node, ref object value)
        {
           var browseName = node.BrowseName.Name;

            this.OnClientSimpleReadEvent(new MonitoredItemsEventArgs(browseName));

            return ServiceResult.Good;
        }

        /// <summary>
        /// Resolves the parent by browse name; with no match the variable is added without a
        /// parent.
        /// </summary>
        private BaseDataVariableState AddVariable(string parentNodeIdentifier, string name, string id, BuiltInType dataType, int valueRank)
        {
            return this.AddVariable(this._nodeStates.FirstOrDefault(n => n.BrowseName.Name != null && n.BrowseName.Name.Equals(parentNodeIdentifier)), name, id, dataType, valueRank);
        }

        /// <summary>
        /// The OPC UA stack's ClearChangeMasks raises StateChanged with the collected change mask,
        /// so this runs after every host update and after each value change that is reported that
        /// way. Trace: UpdateDataItemValue sets ChangedBySource to true, the handler skips the
        /// event and resets the flag to false. A client write leaves the flag false, so the model
        /// raises OnNodeValueChangedEvent with the new value.
        /// </summary>
        private void Variable_StateChanged(ISystemContext context, NodeState node, NodeStateChangeMasks changes)
        {
            if ((changes & NodeStateChangeMasks.Value) != 0)
            {              
                // Nodes without a matching model, such as variables added only at run time, stop
                // at the null check below.
                VariableInformationModel model = GetVariableModel(node.BrowseName.Name);
                BaseDataVariableState variable = node as BaseDataVariableState;

                //needed for InformationModels without Varriables
                if(model == null)
                {
                    return;
                }

                if (model != null && variable != null && !model.ChangedBySource)
                {
                    model.OnNodeValueChangedEvent(new NodeValueChangedEventArgs(node.BrowseName.Name,variable.Value));
                }

                // The flag is reset after each value change, so it only suppresses the one update
                // that set it.
                model.ChangedBySource = false;
            }
        }

        /// <summary>
        /// Searches the nodes nested in the folders first, then the top-level variables, and
        /// returns the first match. Folder models themselves are never compared.
        /// </summary>
        private VariableInformationModel GetVariableModel(string identifier)
        {
            foreach (var folderInfo in _folderInfos ?? new List<FolderInformationModel>())
            {
                var match = GetVariableModel(folderInfo.Nodes, identifier);

                if(match != null)
                {
                    return match;
                }
            }
            return GetVariableModel(_stateInfos ?? new List<VariableInformationModel>(), identifier);
        }

        /// <summary>
        /// Recurses into objects and compares only variables. An object whose own identifier
        /// matches is never returned, because its slot holds the result of the recursive search.
        /// </summary>
        private VariableInformationModel GetVariableModel(IEnumerable<NodeInformationModel> nodes, string identifier)
        {
            foreach (var node in nodes)
            {
                var match = node is ObjectInformationModel ? GetVariableModel(((ObjectInformationModel)node).Nodes, identifier) : node as VariableInformationModel;

                if(match != null && match.Identifier != null && match.Identifier.Equals(identifier))
                {
                    return match;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the BaseEventState that AddEvent fills and reports, as a child of the root
        /// folder.
        /// </summary>
        private void CreateDefaultEventType()
        {
          FolderState folder = this.RootFolder;

          if (folder != null)
          {
            QualifiedName browseName = new QualifiedName("DefaultEventNotifier", this.NamespaceIndex);

            this._eventState = new BaseEventState(folder);

            this._eventState.Create(
                this.SystemContext,
                this.GenerateNodeId("DefaultEventNotifier"),
                browseName,
                null,
                true);

            this._eventState.SymbolicName = browseName.Name;
            // Sets the reported event type to the node's own type definition.
            this._eventState.EventType.Value = _eventState.TypeDefinitionId;

            folder.AddChild(this._eventState);
            // A HasNotifier link from the root, so events reported on this node reach clients
            // subscribed to the root's events.
            folder.AddNotifier(this.SystemContext, ReferenceTypeIds.HasNotifier, false, this._eventState);

            //otherwise nodemanager not gonna find node
            this.AddPredefinedNode(this.SystemContext, this._eventState);
          }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Deletes exisitng Nodes in the NodeManager.
        /// </summary>
        /// <param name="identifier">The Browsename</param>
        public void DeleteNode(string identifier)
        {
            // Any failure, including no node with this identifier (First throws), is rethrown as
            // ApplicationException with the original as inner exception.
            try
            {       
                // The _nodeStates lock is taken first, then Lock.
                lock (this._nodeStates)
                {                   
                  BaseInstanceState node = this._nodeStates.First(n => n.BrowseName.Name != null && n.BrowseName.Name.Equals(identifier)) as BaseInstanceState;
                  // Only nodes with a parent are unhooked from Variable_StateChanged and removed
                  // from _nodeStates here. The remaining steps run for every node found.
                  if(node != null && node.Parent != null)
                  {                    
                    node.StateChanged -= this.Variable_StateChanged;
                    node.Parent.RemoveChild(node);
                    this._nodeStates.Remove(node);              
                  }
                 

                    //remove referances                  
                    List<LocalReference> localReferences = new List<LocalReference>();
                    //nodes can still be referenced as source by other local nodes thus we need to remove the reference for such local nodes as well
                    lock (this.Lock)
                    {
                        // remove from predefined nodes.
                        this.PredefinedNodes.Remove(node.NodeId);
                        // report changes to the node.
                        node.UpdateChangeMasks(NodeStateChangeMasks.Deleted);
                        // Clearing the masks after marking the node Deleted reports the deletion
                        // to anything watching the node.
                        node.ClearChangeMasks(this.SystemContext, false);
                        // raise the node deleted event.
                        this.OnNodeRemoved(node);
                        // remove from parent.
                        BaseInstanceState instance = node as BaseInstanceState;

                        if (instance != null && instance.Parent != null)
                        {
                            instance.Parent.RemoveChild(instance);
                        }
                        //remove references
                        IList<IReference> references = new List<IReference>();
                        // Gathers the references held by the node being deleted.
                        node.GetReferences(this.SystemContext, references);

                        for (int ii = 0; ii < references.Count; ii++)
                        {
                            IReference reference = references[ii];                            
                            // Each reference is turned around: its target becomes the source and
                            // the deleted node the target. This lets the server drop the matching
                            // back references held by other nodes.
                            LocalReference localRerefence = new LocalReference(
                              (NodeId)reference.TargetId,
                              reference.ReferenceTypeId,
                              reference.IsInverse,
                              node.NodeId);

                            localReferences.Add(localRerefence);                            
                        }
           
                        // Also takes the node off the list of root notifiers.
                        this.RemoveRootNotifier(node);
                    }

                    // Back references are removed through the server-wide node manager, outside
                    // Lock.
                    if (localReferences.Count > 0)
                    {
                        // replicate recursively for complex child nodes.
                        this.Server.NodeManager.RemoveReferences(localReferences);
                    }
                    
                }
            }
            catch (Exception e)
            {
                // Wraps every exception, including a failed lookup.
                throw new ApplicationException("Error when deleting Node",e);
            }
        }

        /// <summary>
        /// Add a new Folder to the given Browsepath. Only working if a Information model was added.
        /// </summary>
        /// <param name="parentNodeStateName">The Browsename of the parental Node</param>
        /// <param name="name">Browsename of the new folder</param>
        /// <param name="identifier"></param>
        public void AddFolderNode(string parentNodeStateName, string name, string identifier)
        {
          // Unlike AddObjectNode and AddVariableNode, an unknown parent falls back to RootFolder
          // instead of skipping the call. That fallback is still null before CreateAddressSpace.
          lock (this._nodeStates)
          {
            var parent = this._nodeStates.FirstOrDefault(n => n.BrowseName.Name != null && n.BrowseName.Name.Equals(parentNodeStateName)) ?? this.RootFolder;

            NodeState nodeStateParent = parent;

            this.AddFolder(nodeStateParent, name,identifier);
          }
        }

        /// <summary>
        /// Does nothing when no node has parentNodeIdentifier as its browse name.
        /// </summary>
        public void AddObjectNode(string parentNodeIdentifier, string name, string identifier)
        {
          lock (this._nodeStates)
          {
            var parent = this._nodeStates.FirstOrDefault(n => n.BrowseName.Name != null && n.BrowseName.Name.Equals(parentNodeIdentifier));

            if(parent != null)
            {
              this.AddObject(parent, name, identifier);
            }
          }
        }

        /// <summary>
        /// Add a new Node (Object or Variable) to the given Browsepath. Only working if a Information model was added.
        /// </summary>
        /// <param name="parentNodeId">The Browsename of the parental Node</param>
        /// <param name="name">Browsename of the new Node</param>
        public void AddVariableNode(string parentNodeId, string name, string identifier, string dataType, int valueRank)
        {
          // Does nothing when the parent browse name is not found.
          lock (this._nodeStates)
          {
            var parent = this._nodeStates.FirstOrDefault(n => n.BrowseName.Name != null && n.BrowseName.Name.Equals(parentNodeId));

            if (parent != null)
            {
              BuiltInType type;
              // Case-sensitive parse of a BuiltInType name: "Double" gives BuiltInType.Double. A
              // name that fails to parse, such as "double", leaves the default value
              // BuiltInType.Null.
              Enum.TryParse(dataType, out type);
              this.AddVariable(parent, name, identifier, type, valueRank);
            }
          }
        }

        /// <summary>
        /// Takes no lock for the lookup. Does nothing for unknown identifiers or for nodes that are
        /// not variables.
        /// </summary>
        public void UpdateDataItemValue(string identifier, object value, StatusCode state)
        {
            NodeState node = this._nodeStates.FirstOrDefault(d => d.BrowseName.Name != null && d.BrowseName.Name.Equals(identifier));

            if (node != null && node is BaseDataVariableState)
            {
                VariableInformationModel model = GetVariableModel(identifier);

                if (model != null)
                {
                    // Set before the value changes, so Variable_StateChanged, raised by
                    // ClearChangeMasks below, treats this update as coming from the source.
                    model.ChangedBySource = true;
                }
               
                BaseDataVariableState baseDataVariableState = (BaseDataVariableState)node;
                baseDataVariableState.Value = value;
                baseDataVariableState.StatusCode = state;
                baseDataVariableState.Timestamp = DateTime.Now;
                // Pushes the new value, status and timestamp to subscribers and raises
                // StateChanged.
                baseDataVariableState.ClearChangeMasks(this.SystemContext, false);
            }
        }

        /// <summary>
        /// Does nothing before CreateAddressSpace has created the event node.
        /// </summary>
        public void AddEvent(string identifier, string message, DateTime timestamp, int sourcePriority)
        {
          if (this._eventState == null)
          {
            return;
          }

          try
          {
            _eventState.EventId.Value = Guid.NewGuid().ToByteArray();
            _eventState.Time.Value = timestamp;
            _eventState.ReceiveTime.Value = timestamp;
            // Overwrites the Time set just above, so Time ends as the current UTC time and the
            // timestamp argument stays only in ReceiveTime.
            _eventState.Time.Value = DateTime.UtcNow;
            _eventState.LocalTime.Value = Utils.GetTimeZoneInfo();
            _eventState.Message.Value = message;
            _eventState.EventNotifier = EventNotifiers.SubscribeToEvents;
            _eventState.SourceName.Value = identifier;
            // Severity is 1000 minus the priority: priority 100 gives 900 and priority 0 gives
            // 1000. The unchecked cast wraps results outside 0..65535, so priority 1001 gives
            // 65535.
            _eventState.Severity.Value = (ushort)(-1 * sourcePriority + 1000);

                // The snapshot copies the event's current field values before they are reported.
                InstanceStateSnapshot e = new InstanceStateSnapshot();

                e.Initialize(this.SystemContext, this._eventState);

                this._eventState.ReportEvent(this.SystemContext, e);
            }
            catch(Exception e)
            {
                throw new ApplicationException("Error in NodeManager.AddEvent",e);
            }
        }

        /// <summary>
        /// A blank parent id uses RootFolder; an unknown one gives a variable without a parent. The
        /// new variable always has type Variant and a scalar value rank.
        /// </summary>
        public BaseDataVariableState AddStateNode(string parentNodeId, string name, string id)
        {
            var parent = !string.IsNullOrWhiteSpace(parentNodeId) ? _nodeStates.FirstOrDefault(n => n.BrowseName.Name != null && n.BrowseName.Name.Equals(parentNodeId)) : RootFolder;

            return this.AddVariable(parent, name, id, BuiltInType.Variant, ValueRanks.Scalar);
        }

        /// <summary>
        /// Same as UpdateDataItemValue, except the status is always set to Good.
        /// </summary>
        public void UpdateStateNode(string identifier, object value)
        {
            NodeState node = this._nodeStates.FirstOrDefault(d => d.BrowseName.Name != null && d.BrowseName.Name.Equals(identifier));

            if (node != null && node is BaseDataVariableState)
            {
              VariableInformationModel model = GetVariableModel(identifier);
              if (model != null)
                  model.ChangedBySource = true;

              BaseDataVariableState variable = (BaseDataVariableState)node;
              variable.Value = value;
              variable.Timestamp = DateTime.Now;
              variable.StatusCode = StatusCodes.Good;
              variable.ClearChangeMasks(this.SystemContext, false);
            }
        }

        /// <summary>
        /// Returns one entry per requested identifier that names a variable, in request order.
        /// Unknown or non-variable identifiers are skipped, so the result can be shorter than the
        /// input, and repeated identifiers give repeated entries.
        /// </summary>
        public List<KeyValuePair<string, string>> GetStatusCodes(List<string> nodeIdentifiers)
        {
            List<KeyValuePair<string, string>> outData = new List<KeyValuePair<string, string>>();
            foreach (var nodeId in nodeIdentifiers)
            {
                var node = _nodeStates.FirstOrDefault(d => d.BrowseName.Name != null && d.BrowseName.Name.Equals(nodeId));

                if (node != null && node is BaseDataVariableState)
                {
                    BaseDataVariableState variable = (BaseDataVariableState)node;

                    outData.Add(new KeyValuePair<string, string>(nodeId, variable.StatusCode.ToString()));
                }
            }
            return outData;
        }
        #endregion

        #region Events

        /// <summary>
        /// Raised after a client starts monitoring a node. The arguments are a
        /// MonitoredItemsEventArgs holding the node's browse name.
        /// </summary>
        public event EventHandler MonitoredItemCreatedEvent;

        protected virtual void OnMonitoredItemCreatedEvent(MonitoredItemsEventArgs e)
        {
            MonitoredItemCreatedEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Raised on each value read served through OnSimpleReadValue, with the node's browse name.
        /// </summary>
        public event EventHandler ClientSimpleReadEvent;

        protected virtual void OnClientSimpleReadEvent(MonitoredItemsEventArgs e)
        {
            ClientSimpleReadEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Raised after a client stops monitoring a node, with the node's browse name.
        /// </summary>
        public event EventHandler MonitoredItemDeletedEvent;

        protected virtual void OnMonitoredItemDeletedEvent(MonitoredItemsEventArgs e)
        {
            MonitoredItemDeletedEvent?.Invoke(this, e);
        }

        #endregion

    }
}
