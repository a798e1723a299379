// Stand-in for the OPC Foundation UA stack (Opc.Ua): its built-in data types, identifiers and status codes, as the gateway calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Opc.Ua
{
    public class NodeId
    {
        public NodeId(uint value) : this(value, 0) { }
        public NodeId(uint value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }
        public NodeId(string value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }

        public NodeId(string text)
        {
            NodeId parsed = Parse(text);
            Identifier = parsed.Identifier;
            NamespaceIndex = parsed.NamespaceIndex;
        }

        public object Identifier { get; private set; }
        public ushort NamespaceIndex { get; private set; }
        /// <summary>
        /// Only a null identifier, or the number 0 in namespace 0, counts as null in this stub; the
        /// OPC UA stack also treats an empty string, an empty Guid and an empty byte string as a
        /// null NodeId.
        /// </summary>
        public bool IsNullNodeId { get { return Identifier == null || (NamespaceIndex == 0 && Identifier is uint && (uint)Identifier == 0); } }

        public static implicit operator NodeId(uint value) { return new NodeId(value); }

        /// <summary>
        /// This stub's Parse knows only the i= and s= forms, so a g= or b= identifier stays a
        /// string identifier that still holds its prefix, and text with no prefix also becomes a
        /// string identifier; the OPC UA stack parses Guid and opaque identifiers.
        /// </summary>
        public static NodeId Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return new NodeId(0u);
            ushort ns = 0;
            if (text.StartsWith("ns=", StringComparison.Ordinal))
            {
                int sep = text.IndexOf(';');
                ns = ushort.Parse(text.Substring(3, sep - 3), CultureInfo.InvariantCulture);
                text = text.Substring(sep + 1);
            }
            if (text.StartsWith("i=", StringComparison.Ordinal))
                return new NodeId(uint.Parse(text.Substring(2), CultureInfo.InvariantCulture), ns);
            if (text.StartsWith("s=", StringComparison.Ordinal))
                text = text.Substring(2);
            return new NodeId(text, ns);
        }

        public override bool Equals(object obj)
        {
            NodeId other = obj as NodeId;
            if (other == null && obj is ExpandedNodeId)
                other = ((ExpandedNodeId)obj).InnerNodeId;
            return other != null && other.NamespaceIndex == NamespaceIndex && Equals(other.Identifier, Identifier);
        }

        public override int GetHashCode() { return NamespaceIndex ^ (Identifier == null ? 0 : Identifier.GetHashCode()); }

        public override string ToString()
        {
            string ns = NamespaceIndex == 0 ? "" : "ns=" + NamespaceIndex + ";";
            return ns + (Identifier is uint ? "i=" : "s=") + Identifier;
        }
    }

    /// <summary>
    /// Wraps only a NodeId, with no namespace URI or server index, unlike the OPC UA stack's
    /// ExpandedNodeId, which carries both.
    /// </summary>
    public class ExpandedNodeId
    {
        public ExpandedNodeId(NodeId nodeId) { InnerNodeId = nodeId; }
        internal NodeId InnerNodeId { get; private set; }

        public static implicit operator ExpandedNodeId(NodeId nodeId) { return nodeId == null ? null : new ExpandedNodeId(nodeId); }
        public static explicit operator NodeId(ExpandedNodeId nodeId) { return nodeId?.InnerNodeId; }
        /// <summary>
        /// Ignores the namespace table and hands back the wrapped NodeId, whereas the OPC UA stack
        /// uses the table to turn a namespace URI into a namespace index.
        /// </summary>
        public static NodeId ToNodeId(ExpandedNodeId nodeId, NamespaceTable namespaceTable) { return nodeId?.InnerNodeId; }

        public override bool Equals(object obj) { return InnerNodeId.Equals(obj); }
        public override int GetHashCode() { return InnerNodeId.GetHashCode(); }
        public override string ToString() { return InnerNodeId.ToString(); }
    }

    public class NamespaceTable
    {
        private readonly List<string> m_uris = new List<string>();

        public NamespaceTable(params string[] uris) { m_uris.AddRange(uris); }

        public ushort GetIndexOrAppend(string uri)
        {
            lock (m_uris)
            {
                int index = m_uris.IndexOf(uri);
                if (index < 0)
                {
                    m_uris.Add(uri);
                    index = m_uris.Count - 1;
                }
                return (ushort)index;
            }
        }

        public string GetString(ushort index) { return index < m_uris.Count ? m_uris[index] : null; }
    }

    public class QualifiedName
    {
        public QualifiedName(string name, ushort namespaceIndex) { Name = name; NamespaceIndex = namespaceIndex; }
        public string Name { get; private set; }
        public ushort NamespaceIndex { get; private set; }
        public override string ToString() { return NamespaceIndex == 0 ? Name : NamespaceIndex + ":" + Name; }
    }

    public class LocalizedText
    {
        public LocalizedText(string text) { Text = text; }
        public LocalizedText(TranslationInfo info) { Text = string.Format(CultureInfo.InvariantCulture, info.Text, info.Args); }
        public string Text { get; private set; }
        public static implicit operator LocalizedText(string text) { return new LocalizedText(text); }
        public override string ToString() { return Text; }
    }

    public class TranslationInfo
    {
        /// <summary>
        /// The locale argument is dropped here, while the OPC UA stack's TranslationInfo keeps it
        /// as Locale.
        /// </summary>
        public TranslationInfo(string key, string locale, string text, params object[] args) { Key = key; Text = text; Args = args; }
        public string Key { get; private set; }
        public string Text { get; private set; }
        public object[] Args { get; private set; }
    }

    public struct StatusCode
    {
        private static Dictionary<uint, string> s_names;

        public StatusCode(uint code) { Code = code; }
        public uint Code { get; private set; }
        public static implicit operator StatusCode(uint code) { return new StatusCode(code); }
        public static bool operator ==(StatusCode a, StatusCode b) { return a.Code == b.Code; }
        public static bool operator !=(StatusCode a, StatusCode b) { return a.Code != b.Code; }
        public static bool IsBad(StatusCode code) { return (code.Code & 0x80000000) != 0; }
        public override bool Equals(object obj) { return obj is StatusCode && ((StatusCode)obj).Code == Code; }
        public override int GetHashCode() { return (int)Code; }

        /// <summary>
        /// Names come only from the few constants in this stub's StatusCodes, so a code the OPC UA
        /// stack knows by name but that is not listed here prints as hex, for example 0x80010000.
        /// </summary>
        public override string ToString()
        {
            if (s_names == null)
                s_names = typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static).GroupBy(f => (uint)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);
            string name;
            return s_names.TryGetValue(Code, out name) ? name : string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", Code);
        }
    }

    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint Uncertain = 0x40000000;
        public const uint Bad = 0x80000000;
        public const uint BadTimeout = 0x800A0000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadCertificateUntrusted = 0x801A0000;
        public const uint BadCertificateUseNotAllowed = 0x80180000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadIdentityTokenInvalid = 0x80200000;
        public const uint BadIdentityTokenRejected = 0x80210000;
        public const uint BadSessionIdInvalid = 0x80250000;
        public const uint BadSessionNotActivated = 0x80270000;
        public const uint BadSubscriptionIdInvalid = 0x80280000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadNotWritable = 0x803B0000;
        public const uint BadMonitoredItemIdInvalid = 0x80420000;
        public const uint BadSecurityPolicyRejected = 0x80550000;
        public const uint BadNoSubscription = 0x80790000;
        public const uint BadNotConnected = 0x808A0000;
        public const uint BadLicenseExpired = 0x810E0000;
    }

    public struct Variant
    {
        public Variant(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public class DataValue
    {
        public DataValue() { }
        public DataValue(Variant value) { Value = value.Value; }
        public DataValue(Variant value, StatusCode statusCode, DateTime sourceTimestamp) { Value = value.Value; StatusCode = statusCode; SourceTimestamp = sourceTimestamp; ServerTimestamp = DateTime.UtcNow; }
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }
    }

    public class ExtensionObject
    {
        public ExtensionObject(object body) { Body = body; }
        public object Body { get; private set; }
    }

    public class ServiceResult
    {
        public static readonly ServiceResult Good = new ServiceResult(StatusCodes.Good);

        public ServiceResult(StatusCode code) { StatusCode = code; }
        /// <summary>
        /// The symbolicId and namespaceUri arguments are discarded in this stub, while the OPC UA
        /// stack's ServiceResult keeps them as SymbolicId and NamespaceUri.
        /// </summary>
        public ServiceResult(StatusCode code, string symbolicId, string namespaceUri, LocalizedText localizedText) : this(code) { LocalizedText = localizedText; }
        public StatusCode StatusCode { get; private set; }
        public LocalizedText LocalizedText { get; private set; }
        public static bool IsBad(ServiceResult result) { return result != null && StatusCode.IsBad(result.StatusCode); }
        public override string ToString() { return LocalizedText != null ? StatusCode + " " + LocalizedText.Text : StatusCode.ToString(); }
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(StatusCode code) : this(new ServiceResult(code)) { }
        public ServiceResultException(ServiceResult result) : base(result.ToString()) { Result = result; }
        public ServiceResult Result { get; private set; }
        public StatusCode StatusCode { get { return Result.StatusCode; } }

        public static ServiceResultException Create(uint code, string format, params object[] args)
        {
            return new ServiceResultException(new ServiceResult(code, null, null, string.Format(CultureInfo.InvariantCulture, format, args)));
        }
    }

    public enum BuiltInType
    {
        Null, Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, DateTime, Guid, ByteString,
        XmlElement, NodeId, ExpandedNodeId, StatusCode, QualifiedName, LocalizedText, ExtensionObject, DataValue, Variant, DiagnosticInfo
    }

    public enum NodeClass { Object = 1, Variable = 2 }

    public enum MessageSecurityMode { None = 1, Sign = 2, SignAndEncrypt = 3 }

    public enum ApplicationType { Server = 0, Client = 1 }

    public enum UserTokenType { Anonymous = 0, UserName = 1, Certificate = 2 }

    public enum TimestampsToReturn { Both = 2 }

    [Flags]
    public enum AttributeWriteMask : uint { Description = 32, DisplayName = 64 }

    public static class ValueRanks { public const int Scalar = -1; }

    public static class AccessLevels
    {
        public const byte CurrentRead = 1;
        public const byte CurrentWrite = 2;
        public const byte CurrentReadOrWrite = 3;
    }

    public static class EventNotifiers
    {
        public const byte None = 0;
        public const byte SubscribeToEvents = 1;
    }

    public static class Attributes
    {
        public const uint NodeId = 1;
        public const uint BrowseName = 3;
        public const uint DisplayName = 4;
        public const uint EventNotifier = 12;
        public const uint Value = 13;
    }

    public static class ReferenceTypes
    {
        public const uint Organizes = 35;
        public const uint HasComponent = 47;
        public const uint HasProperty = 46;
        public const uint HasNotifier = 48;
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId Organizes = ReferenceTypes.Organizes;
        public static readonly NodeId HasComponent = ReferenceTypes.HasComponent;
        public static readonly NodeId HasProperty = ReferenceTypes.HasProperty;
        public static readonly NodeId HasNotifier = ReferenceTypes.HasNotifier;
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = 85u;
    }

    public static class ObjectTypeIds
    {
        public static readonly NodeId BaseObjectType = 58u;
        public static readonly NodeId FolderType = 61u;
        public static readonly NodeId ServerType = 2004u;
        public static readonly NodeId BaseEventType = 2041u;
    }

    public static class VariableTypeIds
    {
        public static readonly NodeId BaseDataVariableType = 63u;
        public static readonly NodeId PropertyType = 68u;
    }

    public static class SecurityPolicies
    {
        public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
        public const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
    }

    public static class Namespaces
    {
        public const string OpcUa = "http://opcfoundation.org/UA/";
        public const string OpcUaConfig = "http://opcfoundation.org/UA/SDK/Configuration.xsd";
    }

    public class TimeZoneDataType
    {
        public short Offset { get; set; }
        public bool DaylightSavingInOffset { get; set; }
    }

    public class StringCollection : List<string>
    {
        public StringCollection() { }
        public StringCollection(IEnumerable<string> items) : base(items) { }
    }

    public class UInt32Collection : List<uint> { }
    public class StatusCodeCollection : List<StatusCode> { }
    public class DataValueCollection : List<DataValue> { }
    public class DiagnosticInfoCollection : List<object> { }
    public class SignatureData { }
    public class SignedSoftwareCertificateCollection : List<byte[]> { }
    public class ViewDescription { }
}
