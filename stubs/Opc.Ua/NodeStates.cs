// Stand-in for the OPC Foundation UA stack (Opc.Ua): the node-state classes an address space is built of, with references, change masks and event reporting.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua
{
    [Flags]
    public enum NodeStateChangeMasks { None = 0, Children = 1, References = 2, Value = 4, Deleted = 16 }

    public delegate void NodeStateChangedHandler(ISystemContext context, NodeState node, NodeStateChangeMasks changes);
    public delegate ServiceResult NodeValueSimpleEventHandler(ISystemContext context, NodeState node, ref object value);
    public delegate void NodeStateReportEventHandler(ISystemContext context, NodeState node, IFilterTarget e);

    public interface ISystemContext
    {
        INodeIdFactory NodeIdFactory { get; }
    }

    public interface INodeIdFactory
    {
        NodeId New(ISystemContext context, NodeState node);
    }

    public interface IFilterTarget { }

    public interface IReference
    {
        NodeId ReferenceTypeId { get; }
        bool IsInverse { get; }
        ExpandedNodeId TargetId { get; }
    }

    public class NodeStateReference : IReference
    {
        public NodeStateReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId) { ReferenceTypeId = referenceTypeId; IsInverse = isInverse; TargetId = targetId; }
        public NodeId ReferenceTypeId { get; private set; }
        public bool IsInverse { get; private set; }
        public ExpandedNodeId TargetId { get; private set; }

        internal bool Matches(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            return IsInverse == isInverse && ReferenceTypeId.Equals(referenceTypeId) && TargetId.Equals(targetId);
        }
    }

    public class NodeStateFactory
    {
        /// <summary>
        /// In this stub the registration is ignored and nothing is stored. The real
        /// NodeStateFactory records the type so that later instances with that type definition are
        /// created as that class.
        /// </summary>
        public void RegisterType(NodeId typeDefinitionId, Type type) { }
    }

    public abstract class NodeState
    {
        private readonly List<BaseInstanceState> m_children = new List<BaseInstanceState>();
        private readonly List<NodeStateReference> m_references = new List<NodeStateReference>();
        private readonly List<NodeStateReference> m_notifiers = new List<NodeStateReference>();
        private readonly Dictionary<NodeId, NodeState> m_notifierNodes = new Dictionary<NodeId, NodeState>();

        protected NodeState(NodeClass nodeClass) { NodeClass = nodeClass; }

        public NodeClass NodeClass { get; private set; }
        public NodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public LocalizedText Description { get; set; }
        public string SymbolicName { get; set; }
        public NodeStateChangeMasks ChangeMasks { get; private set; }
        public NodeStateReportEventHandler OnReportEvent;
        public event NodeStateChangedHandler StateChanged;

        public virtual void Create(ISystemContext context, NodeId nodeId, QualifiedName browseName, LocalizedText displayName, bool assignNodeIds)
        {
            NodeId = nodeId;
            BrowseName = browseName;
            DisplayName = displayName ?? browseName.Name;
            SymbolicName = browseName.Name;
            if (assignNodeIds && context.NodeIdFactory != null)
            {
                foreach (BaseInstanceState child in m_children.Where(c => c.NodeId == null))
                    child.NodeId = context.NodeIdFactory.New(context, child);
            }
        }

        public void AddChild(BaseInstanceState child)
        {
            lock (m_children)
            {
                child.Parent = this;
                if (child.ReferenceTypeId == null)
                    child.ReferenceTypeId = ReferenceTypeIds.HasComponent;
                m_children.Add(child);
            }
            UpdateChangeMasks(NodeStateChangeMasks.Children);
        }

        public void RemoveChild(BaseInstanceState child)
        {
            lock (m_children)
            {
                if (m_children.Remove(child))
                    UpdateChangeMasks(NodeStateChangeMasks.Children);
            }
        }

        public void GetChildren(ISystemContext context, IList<BaseInstanceState> children)
        {
            lock (m_children)
                foreach (BaseInstanceState child in m_children)
                    children.Add(child);
        }

        public void AddReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            lock (m_references)
            {
                if (!m_references.Any(r => r.Matches(referenceTypeId, isInverse, targetId)))
                    m_references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));
            }
            UpdateChangeMasks(NodeStateChangeMasks.References);
        }

        public bool RemoveReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            lock (m_references)
            {
                if (m_references.RemoveAll(r => r.Matches(referenceTypeId, isInverse, targetId)) == 0)
                    return false;
            }
            UpdateChangeMasks(NodeStateChangeMasks.References);
            return true;
        }

        public void GetReferences(ISystemContext context, IList<IReference> references)
        {
            List<IReference> all = new List<IReference>();
            lock (m_references)
                all.AddRange(m_references);
            lock (m_children)
            {
                foreach (BaseInstanceState child in m_children)
                {
                    if (child.NodeId != null && !all.Any(r => !r.IsInverse && r.TargetId.Equals(child.NodeId)))
                        all.Add(new NodeStateReference(child.ReferenceTypeId, false, child.NodeId));
                }
            }
            foreach (IReference reference in all)
                references.Add(reference);
        }

        public void AddNotifier(ISystemContext context, NodeId referenceTypeId, bool isInverse, NodeState target)
        {
            lock (m_notifiers)
            {
                m_notifiers.Add(new NodeStateReference(referenceTypeId, isInverse, target.NodeId));
                m_notifierNodes[target.NodeId] = target;
            }
            if (!isInverse)
                target.AddNotifier(context, referenceTypeId, true, this);
        }

        public virtual void ReportEvent(ISystemContext context, IFilterTarget e)
        {
            OnReportEvent?.Invoke(context, this, e);
            List<NodeState> targets;
            lock (m_notifiers)
                targets = m_notifiers.Where(n => n.IsInverse).Select(n => m_notifierNodes[(NodeId)n.TargetId]).ToList();
            foreach (NodeState target in targets)
                target.ReportEvent(context, e);
        }

        public void UpdateChangeMasks(NodeStateChangeMasks changeMasks) { ChangeMasks |= changeMasks; }

        public virtual void ClearChangeMasks(ISystemContext context, bool includeChildren)
        {
            if (includeChildren)
            {
                List<BaseInstanceState> children = new List<BaseInstanceState>();
                GetChildren(context, children);
                foreach (BaseInstanceState child in children)
                    child.ClearChangeMasks(context, true);
            }
            NodeStateChangeMasks changes = ChangeMasks;
            ChangeMasks = NodeStateChangeMasks.None;
            if (changes != NodeStateChangeMasks.None)
                StateChanged?.Invoke(context, this, changes);
        }

        /// <summary>
        /// In this stub only NodeId, BrowseName and DisplayName can be read. Attributes such as
        /// NodeClass or Description fall through to BadAttributeIdInvalid, whereas the real
        /// NodeState returns them.
        /// </summary>
        public virtual DataValue ReadAttribute(ISystemContext context, uint attributeId)
        {
            switch (attributeId)
            {
                case Attributes.NodeId: return new DataValue(new Variant(NodeId));
                case Attributes.BrowseName: return new DataValue(new Variant(BrowseName));
                case Attributes.DisplayName: return new DataValue(new Variant(DisplayName));
            }
            return new DataValue { StatusCode = StatusCodes.BadAttributeIdInvalid };
        }

        /// <summary>
        /// Every attribute write is refused here. The real NodeState can write attributes such as
        /// DisplayName or Description when the node's WriteMask allows it.
        /// </summary>
        public virtual ServiceResult WriteAttribute(ISystemContext context, uint attributeId, DataValue value)
        {
            return new ServiceResult(StatusCodes.BadNotWritable);
        }
    }

    public abstract class BaseInstanceState : NodeState
    {
        protected BaseInstanceState(NodeClass nodeClass, NodeState parent) : base(nodeClass) { Parent = parent; }
        public NodeState Parent { get; internal set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId TypeDefinitionId { get; set; }
        public abstract NodeId GetDefaultTypeDefinitionId(ISystemContext context);
    }

    public class BaseObjectState : BaseInstanceState
    {
        public BaseObjectState(NodeState parent) : base(NodeClass.Object, parent) { TypeDefinitionId = GetDefaultTypeDefinitionId(null); }
        public byte EventNotifier { get; set; }
        public override NodeId GetDefaultTypeDefinitionId(ISystemContext context) { return ObjectTypeIds.BaseObjectType; }

        public override DataValue ReadAttribute(ISystemContext context, uint attributeId)
        {
            return attributeId == Attributes.EventNotifier ? new DataValue(new Variant(EventNotifier)) : base.ReadAttribute(context, attributeId);
        }
    }

    public class FolderState : BaseObjectState
    {
        public FolderState(NodeState parent) : base(parent) { }
        public override NodeId GetDefaultTypeDefinitionId(ISystemContext context) { return ObjectTypeIds.FolderType; }
    }

    public class ServerObjectState : BaseObjectState
    {
        public ServerObjectState(NodeState parent) : base(parent) { }
        public override NodeId GetDefaultTypeDefinitionId(ISystemContext context) { return ObjectTypeIds.ServerType; }
    }

    public class BaseVariableState : BaseInstanceState
    {
        private object m_value;
        private StatusCode m_statusCode;
        private DateTime m_timestamp;

        public BaseVariableState(NodeState parent) : base(NodeClass.Variable, parent) { TypeDefinitionId = GetDefaultTypeDefinitionId(null); }

        public object Value { get { return m_value; } set { m_value = value is Variant ? ((Variant)value).Value : value; UpdateChangeMasks(NodeStateChangeMasks.Value); } }
        public StatusCode StatusCode { get { return m_statusCode; } set { m_statusCode = value; UpdateChangeMasks(NodeStateChangeMasks.Value); } }
        public DateTime Timestamp { get { return m_timestamp; } set { m_timestamp = value; UpdateChangeMasks(NodeStateChangeMasks.Value); } }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public byte AccessLevel { get; set; }
        public byte UserAccessLevel { get; set; }
        public bool Historizing { get; set; }
        public AttributeWriteMask WriteMask { get; set; }
        public AttributeWriteMask UserWriteMask { get; set; }
        public NodeValueSimpleEventHandler OnSimpleReadValue;
        public NodeValueSimpleEventHandler OnSimpleWriteValue;

        public override NodeId GetDefaultTypeDefinitionId(ISystemContext context) { return VariableTypeIds.BaseDataVariableType; }

        public override DataValue ReadAttribute(ISystemContext context, uint attributeId)
        {
            if (attributeId != Attributes.Value)
                return base.ReadAttribute(context, attributeId);
            // Only UserAccessLevel is checked here. The real class also checks AccessLevel and
            // reports BadNotReadable when CurrentRead is missing there. Attributes such as
            // DataType or ValueRank fall to the base read in this stub and come back as
            // BadAttributeIdInvalid, unlike the real class, which returns them.
            if ((UserAccessLevel & AccessLevels.CurrentRead) == 0)
                return new DataValue { StatusCode = StatusCodes.BadUserAccessDenied };
            object value = m_value;
            if (OnSimpleReadValue != null)
            {
                ServiceResult result = OnSimpleReadValue(context, this, ref value);
                if (ServiceResult.IsBad(result))
                    return new DataValue { StatusCode = result.StatusCode };
            }
            return new DataValue(new Variant(value), m_statusCode, m_timestamp);
        }

        public override ServiceResult WriteAttribute(ISystemContext context, uint attributeId, DataValue value)
        {
            // This stub checks only UserAccessLevel and reports BadNotWritable for it. The real
            // class checks AccessLevel too, reports BadUserAccessDenied when only the user level
            // lacks CurrentWrite, and rejects a value whose data type does not fit.
            if (attributeId != Attributes.Value || (UserAccessLevel & AccessLevels.CurrentWrite) == 0)
                return new ServiceResult(StatusCodes.BadNotWritable);
            object newValue = value.Value;
            if (OnSimpleWriteValue != null)
            {
                ServiceResult result = OnSimpleWriteValue(context, this, ref newValue);
                if (ServiceResult.IsBad(result))
                    return result;
            }
            Value = newValue;
            StatusCode = value.StatusCode;
            Timestamp = value.SourceTimestamp == DateTime.MinValue ? DateTime.UtcNow : value.SourceTimestamp;
            ClearChangeMasks(context, false);
            return ServiceResult.Good;
        }
    }

    public class BaseDataVariableState : BaseVariableState
    {
        public BaseDataVariableState(NodeState parent) : base(parent) { }
    }

    public class PropertyState<T> : BaseVariableState
    {
        public PropertyState(NodeState parent) : base(parent) { ReferenceTypeId = ReferenceTypeIds.HasProperty; AccessLevel = UserAccessLevel = AccessLevels.CurrentRead; }
        public new T Value { get { return base.Value is T ? (T)base.Value : default(T); } set { base.Value = value; } }
        public override NodeId GetDefaultTypeDefinitionId(ISystemContext context) { return VariableTypeIds.PropertyType; }
    }

    public class BaseEventState : BaseObjectState
    {
        public BaseEventState(NodeState parent) : base(parent) { }

        public PropertyState<byte[]> EventId { get; private set; }
        public PropertyState<NodeId> EventType { get; private set; }
        public PropertyState<string> SourceName { get; private set; }
        public PropertyState<DateTime> Time { get; private set; }
        public PropertyState<DateTime> ReceiveTime { get; private set; }
        public PropertyState<TimeZoneDataType> LocalTime { get; private set; }
        public PropertyState<LocalizedText> Message { get; private set; }
        public PropertyState<ushort> Severity { get; private set; }

        public override NodeId GetDefaultTypeDefinitionId(ISystemContext context) { return ObjectTypeIds.BaseEventType; }

        public override void Create(ISystemContext context, NodeId nodeId, QualifiedName browseName, LocalizedText displayName, bool assignNodeIds)
        {
            EventId = AddProperty<byte[]>("EventId", browseName);
            EventType = AddProperty<NodeId>("EventType", browseName);
            SourceName = AddProperty<string>("SourceName", browseName);
            Time = AddProperty<DateTime>("Time", browseName);
            ReceiveTime = AddProperty<DateTime>("ReceiveTime", browseName);
            LocalTime = AddProperty<TimeZoneDataType>("LocalTime", browseName);
            Message = AddProperty<LocalizedText>("Message", browseName);
            Severity = AddProperty<ushort>("Severity", browseName);
            base.Create(context, nodeId, browseName, displayName, assignNodeIds);
        }

        private PropertyState<T> AddProperty<T>(string name, QualifiedName parentName)
        {
            PropertyState<T> property = new PropertyState<T>(this);
            property.BrowseName = new QualifiedName(name, parentName.NamespaceIndex);
            property.DisplayName = name;
            AddChild(property);
            return property;
        }
    }

    public class InstanceStateSnapshot : IFilterTarget
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public void Initialize(ISystemContext context, BaseInstanceState state)
        {
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            state.GetChildren(context, children);
            foreach (BaseVariableState child in children.OfType<BaseVariableState>())
                m_values[child.BrowseName.Name] = child.Value;
        }

        public object GetValue(string browseName)
        {
            object value;
            return m_values.TryGetValue(browseName, out value) ? value : null;
        }
    }
}
