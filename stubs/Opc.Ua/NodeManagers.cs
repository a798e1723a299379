// Stand-in for the OPC Foundation UA stack (Opc.Ua.Server): the node managers that hold a server's address space and its monitored items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Opc.Ua.Server
{
    public class NodeHandle
    {
        public NodeId NodeId { get; set; }
        public NodeState Node { get; set; }
        public bool Validated { get; set; }
    }

    public class LocalReference
    {
        public LocalReference(NodeId sourceId, NodeId referenceTypeId, bool isInverse, NodeId targetId) { SourceId = sourceId; ReferenceTypeId = referenceTypeId; IsInverse = isInverse; TargetId = targetId; }
        public NodeId SourceId { get; private set; }
        public NodeId ReferenceTypeId { get; private set; }
        public bool IsInverse { get; private set; }
        public NodeId TargetId { get; private set; }
    }

    public class ReferenceDescription
    {
        public ExpandedNodeId NodeId { get; set; }
        public LocalizedText DisplayName { get; set; }
    }

    public class ReferenceDescriptionCollection : List<ReferenceDescription> { }

    public class ServerSystemContext : ISystemContext
    {
        public INodeIdFactory NodeIdFactory { get; set; }
        public NodeStateFactory NodeStateFactory { get; set; }
        public ServerSystemContext Copy() { return (ServerSystemContext)MemberwiseClone(); }
    }

    public interface INodeManager
    {
        void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);
        void DeleteAddressSpace();
        NodeState FindNode(NodeId nodeId);
        MonitoredItem CreateMonitoredItem(OperationContext context, NodeState node, Subscription subscription, uint attributeId, uint clientHandle);
        void DeleteMonitoredItem(OperationContext context, MonitoredItem monitoredItem);
    }

    public class MonitoredItem
    {
        private static int s_lastId;

        /// <summary>
        /// In this stub an item keeps only its node, attribute and client handle. The real
        /// MonitoredItem also carries a sampling interval, filter, queue size and monitoring mode.
        /// </summary>
        internal MonitoredItem(INodeManager nodeManager, Subscription subscription, NodeState node, uint attributeId, uint clientHandle)
        {
            Id = (uint)Interlocked.Increment(ref s_lastId);
            NodeManager = nodeManager;
            Subscription = subscription;
            Node = node;
            AttributeId = attributeId;
            ClientHandle = clientHandle;
        }

        public uint Id { get; private set; }
        public INodeManager NodeManager { get; private set; }
        public Subscription Subscription { get; private set; }
        public NodeState Node { get; private set; }
        public NodeId NodeId { get { return Node.NodeId; } }
        public uint AttributeId { get; private set; }
        public uint ClientHandle { get; private set; }

        public void QueueValue(DataValue value) { Subscription.Enqueue(new MonitoredItemNotification { ClientHandle = ClientHandle, Value = value }); }

        /// <summary>
        /// In this stub every call queues the current value at once. There is no sampling interval,
        /// deadband filter or queue limit, all of which the real MonitoredItem applies.
        /// </summary>
        internal void Sample(ISystemContext context)
        {
            BaseVariableState variable = Node as BaseVariableState;
            QueueValue(variable != null && AttributeId == Attributes.Value ? new DataValue(new Variant(variable.Value), variable.StatusCode, variable.Timestamp) : Node.ReadAttribute(context, AttributeId));
        }
    }

    public class MonitoredNode2
    {
        public MonitoredNode2(CustomNodeManager2 nodeManager, NodeState node)
        {
            NodeManager = nodeManager;
            Node = node;
            MonitoredItems = new List<MonitoredItem>();
            node.StateChanged += OnMonitoredNodeChanged;
        }

        public CustomNodeManager2 NodeManager { get; private set; }
        public NodeState Node { get; private set; }
        public List<MonitoredItem> MonitoredItems { get; private set; }

        internal void Detach() { Node.StateChanged -= OnMonitoredNodeChanged; }

        private void OnMonitoredNodeChanged(ISystemContext context, NodeState node, NodeStateChangeMasks changes)
        {
            if ((changes & NodeStateChangeMasks.Value) == 0)
                return;
            List<MonitoredItem> items;
            lock (NodeManager.Lock)
                items = MonitoredItems.Where(i => i.AttributeId == Attributes.Value).ToList();
            foreach (MonitoredItem item in items)
                item.Sample(context);
        }
    }

    public class CustomNodeManager2 : INodeManager, INodeIdFactory, IDisposable
    {
        private long m_lastUsedId;
        private readonly List<NodeState> m_rootNotifiers = new List<NodeState>();

        protected CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, params string[] namespaceUris)
        {
            Server = server;
            Lock = new object();
            NamespaceIndexes = namespaceUris.Select(u => server.NamespaceUris.GetIndexOrAppend(u)).ToArray();
            SystemContext = server.DefaultSystemContext.Copy();
            SystemContext.NodeIdFactory = this;
            PredefinedNodes = new Dictionary<NodeId, NodeState>();
            MonitoredNodes = new Dictionary<NodeId, MonitoredNode2>();
        }

        public IServerInternal Server { get; private set; }
        public object Lock { get; private set; }
        public ServerSystemContext SystemContext { get; private set; }
        public ushort[] NamespaceIndexes { get; private set; }
        public ushort NamespaceIndex { get { return NamespaceIndexes[0]; } }
        protected Dictionary<NodeId, NodeState> PredefinedNodes { get; private set; }
        protected Dictionary<NodeId, MonitoredNode2> MonitoredNodes { get; private set; }

        public virtual NodeId New(ISystemContext context, NodeState node)
        {
            return new NodeId((uint)Interlocked.Increment(ref m_lastUsedId), NamespaceIndex);
        }

        protected bool IsNodeIdInNamespace(NodeId nodeId)
        {
            return nodeId != null && NamespaceIndexes.Contains(nodeId.NamespaceIndex);
        }

        protected virtual void AddPredefinedNode(ISystemContext context, NodeState node)
        {
            lock (Lock)
            {
                PredefinedNodes[node.NodeId] = node;
                List<BaseInstanceState> children = new List<BaseInstanceState>();
                node.GetChildren(context, children);
                foreach (BaseInstanceState child in children.Where(c => c.NodeId != null))
                    AddPredefinedNode(context, child);
            }
        }

        protected void AddRootNotifier(NodeState notifier)
        {
            lock (Lock)
            {
                m_rootNotifiers.Add(notifier);
                // In this stub only the event forwarding is set up. The real method also adds a
                // HasNotifier reference from the Server object to the notifier.
                notifier.OnReportEvent = (context, node, e) => Server.ReportEvent(context, e);
            }
        }

        protected void RemoveRootNotifier(NodeState notifier)
        {
            lock (Lock)
            {
                if (m_rootNotifiers.Remove(notifier))
                    notifier.OnReportEvent = null;
            }
        }

        protected virtual void OnNodeRemoved(NodeState node)
        {
            MonitoredNode2 monitoredNode;
            if (node.NodeId != null && MonitoredNodes.TryGetValue(node.NodeId, out monitoredNode))
            {
                monitoredNode.Detach();
                MonitoredNodes.Remove(node.NodeId);
                foreach (MonitoredItem item in monitoredNode.MonitoredItems)
                    item.QueueValue(new DataValue { StatusCode = StatusCodes.BadNodeIdUnknown, ServerTimestamp = DateTime.UtcNow });
            }
        }

        public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }

        public virtual void DeleteAddressSpace()
        {
            lock (Lock)
                PredefinedNodes.Clear();
        }

        protected virtual NodeHandle GetManagerHandle(ServerSystemContext context, NodeId nodeId, IDictionary<NodeId, NodeState> cache)
        {
            lock (Lock)
            {
                NodeState node;
                if (!IsNodeIdInNamespace(nodeId) || !PredefinedNodes.TryGetValue(nodeId, out node))
                    return null;
                return new NodeHandle { NodeId = nodeId, Node = node, Validated = true };
            }
        }

        protected virtual NodeState ValidateNode(ServerSystemContext context, NodeHandle handle, IDictionary<NodeId, NodeState> cache)
        {
            return handle != null && handle.Validated ? handle.Node : null;
        }

        protected virtual void OnMonitoredItemCreated(ServerSystemContext context, NodeHandle handle, MonitoredItem monitoredItem) { }

        protected virtual void OnMonitoredItemDeleted(ServerSystemContext context, NodeHandle handle, MonitoredItem monitoredItem) { }

        public NodeState FindNode(NodeId nodeId)
        {
            return ValidateNode(SystemContext, GetManagerHandle(SystemContext, nodeId, null), null);
        }

        public MonitoredItem CreateMonitoredItem(OperationContext context, NodeState node, Subscription subscription, uint attributeId, uint clientHandle)
        {
            MonitoredItem item = new MonitoredItem(this, subscription, node, attributeId, clientHandle);
            // In this stub an EventNotifier item is returned without being tied to any event
            // source, so it never receives events. The real class subscribes such items to the
            // node's events.
            if (attributeId == Attributes.EventNotifier)
                return item;
            lock (Lock)
            {
                MonitoredNode2 monitoredNode;
                if (!MonitoredNodes.TryGetValue(node.NodeId, out monitoredNode))
                    MonitoredNodes[node.NodeId] = monitoredNode = new MonitoredNode2(this, node);
                monitoredNode.MonitoredItems.Add(item);
            }
            item.Sample(SystemContext);
            OnMonitoredItemCreated(SystemContext, new NodeHandle { NodeId = node.NodeId, Node = node, Validated = true }, item);
            return item;
        }

        public void DeleteMonitoredItem(OperationContext context, MonitoredItem monitoredItem)
        {
            if (monitoredItem.AttributeId == Attributes.EventNotifier)
                return;
            lock (Lock)
            {
                MonitoredNode2 monitoredNode;
                if (MonitoredNodes.TryGetValue(monitoredItem.NodeId, out monitoredNode) && monitoredNode.MonitoredItems.Remove(monitoredItem) && monitoredNode.MonitoredItems.Count == 0)
                {
                    monitoredNode.Detach();
                    MonitoredNodes.Remove(monitoredItem.NodeId);
                }
            }
            OnMonitoredItemDeleted(SystemContext, new NodeHandle { NodeId = monitoredItem.NodeId, Node = monitoredItem.Node, Validated = true }, monitoredItem);
        }

        public virtual void Dispose()
        {
            lock (Lock)
            {
                foreach (MonitoredNode2 monitoredNode in MonitoredNodes.Values)
                    monitoredNode.Detach();
                MonitoredNodes.Clear();
            }
        }
    }

    public class MasterNodeManager
    {
        private readonly IServerInternal m_server;
        private readonly List<INodeManager> m_nodeManagers;
        private readonly Dictionary<NodeId, IList<IReference>> m_externalReferences = new Dictionary<NodeId, IList<IReference>>();

        /// <summary>
        /// In this stub configuration and dynamicNamespaceUri are ignored and only the given
        /// managers are used. The real MasterNodeManager also creates its own core and
        /// configuration/diagnostics node managers ahead of them.
        /// </summary>
        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string dynamicNamespaceUri, params INodeManager[] additionalManagers)
        {
            m_server = server;
            m_nodeManagers = new List<INodeManager>(additionalManagers ?? new INodeManager[0]);
        }

        public IList<INodeManager> NodeManagers { get { return m_nodeManagers; } }

        public virtual void Startup()
        {
            foreach (INodeManager nodeManager in m_nodeManagers)
                nodeManager.CreateAddressSpace(m_externalReferences);
        }

        public virtual void Shutdown()
        {
            foreach (INodeManager nodeManager in m_nodeManagers)
                nodeManager.DeleteAddressSpace();
        }

        public NodeState FindNode(NodeId nodeId, out INodeManager owner)
        {
            foreach (INodeManager nodeManager in m_nodeManagers)
            {
                NodeState node = nodeManager.FindNode(nodeId);
                if (node != null)
                {
                    owner = nodeManager;
                    return node;
                }
            }
            owner = null;
            return null;
        }

        public ReferenceDescriptionCollection Browse(OperationContext context, NodeId nodeId)
        {
            INodeManager owner;
            NodeState node = FindNode(nodeId, out owner);
            List<IReference> references = new List<IReference>();
            if (node != null)
                node.GetReferences(null, references);
            IList<IReference> external;
            lock (m_externalReferences)
            {
                if (m_externalReferences.TryGetValue(nodeId, out external))
                    references.AddRange(external);
            }
            if (node == null && external == null && !nodeId.Equals(ObjectIds.ObjectsFolder))
                throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
            ReferenceDescriptionCollection results = new ReferenceDescriptionCollection();
            foreach (IReference reference in references.Where(r => !r.IsInverse))
            {
                NodeState target = FindNode((NodeId)reference.TargetId, out owner);
                if (target != null && !results.Any(r => r.NodeId.Equals(target.NodeId)))
                    results.Add(new ReferenceDescription { NodeId = target.NodeId, DisplayName = target.DisplayName });
            }
            return results;
        }

        /// <summary>
        /// In this stub maxAge and timestampsToReturn are ignored and diagnosticInfos stays empty.
        /// The real class rejects a negative maxAge with BadMaxAgeInvalid and removes timestamps
        /// that were not asked for.
        /// </summary>
        public virtual void Read(OperationContext context, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, out DataValueCollection values, out DiagnosticInfoCollection diagnosticInfos)
        {
            values = new DataValueCollection();
            diagnosticInfos = new DiagnosticInfoCollection();
            foreach (ReadValueId nodeToRead in nodesToRead)
            {
                INodeManager owner;
                NodeState node = FindNode(nodeToRead.NodeId, out owner);
                values.Add(node == null ? new DataValue { StatusCode = StatusCodes.BadNodeIdUnknown } : node.ReadAttribute(m_server.DefaultSystemContext, nodeToRead.AttributeId));
            }
        }

        public virtual void Write(OperationContext context, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            results = new StatusCodeCollection();
            diagnosticInfos = new DiagnosticInfoCollection();
            foreach (WriteValue nodeToWrite in nodesToWrite)
            {
                INodeManager owner;
                NodeState node = FindNode(nodeToWrite.NodeId, out owner);
                results.Add(node == null ? StatusCodes.BadNodeIdUnknown : node.WriteAttribute(m_server.DefaultSystemContext, nodeToWrite.AttributeId, nodeToWrite.Value).StatusCode);
            }
        }

        public void RemoveReferences(List<LocalReference> referencesToRemove)
        {
            foreach (LocalReference reference in referencesToRemove)
            {
                INodeManager owner;
                NodeState source = FindNode(reference.SourceId, out owner);
                if (source != null)
                    source.RemoveReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                lock (m_externalReferences)
                {
                    IList<IReference> external;
                    if (m_externalReferences.TryGetValue(reference.SourceId, out external))
                        foreach (IReference r in external.Where(r => r.TargetId.Equals(reference.TargetId)).ToList())
                            external.Remove(r);
                }
            }
        }
    }
}
