/*
 * Holds the data a BACnet client passes around: event-log record variants, remote device
 * capabilities and timing settings, alarm and event summaries, a device instance with its objects,
 * and error replies. Each event-log record variant and the notification info has a copy
 * constructor, and each record variant's Copy override calls it, so a record can be duplicated
 * through a base-typed reference. The device instance keeps its objects in a dictionary that is
 * locked while objects are added or removed, and it sets each object's Device back-reference at
 * the same time. Error replies build their text in layers, with each subclass adding its reason
 * after the base status and failure type.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.ToolsCommon;

namespace  SolreZo.BACnet.BACnetBaseLibrary
{
	#region Event information reporting
    /// <summary>
    /// Log-status record whose three flags are read from fixed bit positions of LogStatus.
    /// </summary>
    public class BACnetEventLogRecordStatus : BACnetEventLogRecord
    {
        public BACnetEventLogRecordStatus() : base(eBACnetEventLogRecordType.Status)
        {
        }
        public BACnetEventLogRecordStatus(BACnetEventLogRecordStatus origin) : base(origin)
        {
            LogStatus = new BACnetBitString(origin.LogStatus);  
        }

        /// <summary>
        /// Bit 0 is Disabled, bit 1 is Purged and bit 2 is Interrupted; the null and length checks
        /// return false instead of indexing past a short or missing bit string, so a two-bit string
        /// such as 1,0 gives Disabled true, Purged false and Interrupted false.
        /// </summary>
        public Boolean Disabled { get { return (LogStatus != null && LogStatus.Length > 0 && LogStatus[0]); } }
        public Boolean Purged { get { return (LogStatus != null && LogStatus.Length > 1 && LogStatus[1]); } }
        public Boolean Interrupted { get { return (LogStatus != null && LogStatus.Length > 2 && LogStatus[2]); } }

        public BACnetBitString LogStatus
		{ get; set; }

		public override string ToString ()
		{
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            BACnetBitString buf = LogStatus;
            if (buf != null)
            {
                // Bits are written in index order, so the text "010" reads against the label that
                // follows as Purged only; a null LogStatus prints nothing after the arrow.
                for (int z = 0; z < buf.Length; z++)
                {
                    b.Append(buf[z] ? "1" : "0");
                }
            }
            return string.Format("{0}  -> {1} (Disabled|Purged|Interrupted)", base.ToString(), b);
		}

        /// <summary>
        /// Goes through the copy constructor so that a caller holding a BACnetEventLogRecord gets
        /// back an instance of this subclass and not the base type.
        /// </summary>
        public override BACnetEventLogRecord Copy()
        {
            return new BACnetEventLogRecordStatus(this);
        }
    }

    public class BACnetEventLogRecordTimeChange : BACnetEventLogRecord
    {
        public BACnetEventLogRecordTimeChange() : base(eBACnetEventLogRecordType.TimeChange)
        {
        }
        public BACnetEventLogRecordTimeChange(BACnetEventLogRecordTimeChange origin) : base(origin)
        {
            // Single is a value type, so the copy has its own value.
            TimeChange = origin.TimeChange;
        }
        public Single TimeChange
        { get; set; }

        public override string ToString ()
        {
            return string.Format("{0}  -> {1}", base.ToString(), TimeChange);
        }

        public override BACnetEventLogRecord Copy()
        {
            return new BACnetEventLogRecordTimeChange(this);
        }
    }

    public class BACnetEventLogRecordNotification : BACnetEventLogRecord
    {
        public BACnetEventLogRecordNotification() : base(eBACnetEventLogRecordType.Notification)
        {
        }
        public BACnetEventLogRecordNotification(BACnetEventLogRecordNotification origin) : base(origin)
        {
            // The notification is duplicated through its own copy constructor, so editing the copy
            // leaves the original unchanged; a null notification stays null.
            Notification = (origin.Notification != null) ? new BACnetEventNotificationInfo(origin.Notification) : null;
        }
        public BACnetEventNotificationInfo Notification
		{ get; set; }

		public override string ToString ()
		{
			// The notification's contents are not printed; only the base record text and an
			// ellipsis are shown.
			return string.Format("{0}  -> ...", base.ToString());
		}

        public override BACnetEventLogRecord Copy()
        {
            return new BACnetEventLogRecordNotification(this);
        }
    }

	#endregion

    /// <summary>
    /// Because this is a struct, assigning it copies the flags and numbers, but
    /// ObjectIdentifierList is a reference, so both copies share one list.
    /// </summary>
    public struct BACnetRemoteDeviceCaps
    {
        public Boolean SupportsCov
        { get; set; }
        public Boolean SupportsCovProperty
        { get; set; }
        public Boolean SupportsReadPropertyMultiple
        { get; set; }
        public Boolean SupportsWritePropertyMultiple
        { get; set; }
        public Boolean SupportsIntrinsic
        { get; set; }
        public Boolean SupportsTimesync
        { get; set; }
        public Boolean SupportsUtcTimeSync
        { get; set; }

        public uint ProtocolVersion
        { get; set; }
        public uint ProtocolRevision
        { get; set; }       
        public BACnetApduProperties ApduProperties
        { get; set; }

        public List<BACnetObjectId> ObjectIdentifierList { get; set; }
    }

    public struct BACnetClientGlobalCommTimingParameters
    {
        /// <summary>
        /// Builds a new value on each access, so changing one returned copy does not affect later
        /// reads of Default; the alive-check interval and the error alive-check interval both start
        /// at 5000.
        /// </summary>
        public static BACnetClientGlobalCommTimingParameters Default
        {
            get
            {
                BACnetClientGlobalCommTimingParameters result = new BACnetClientGlobalCommTimingParameters();
                result.Timeout = -1; result.SegmentTimeout = -1; result.RetryCount = -1;
                result.AliveCheckInterval = 5000;
                result.ErrorAliveCheckInterval = 5000;
                result.ReportErrors = true;
                result.ExtendedDeviceInfo = false;
                return result;
            }
        }

        public int Timeout
        { get; set; }
        public int SegmentTimeout
        { get; set; }
        public int RetryCount
        { get; set; }

        public const uint MinimumAliveCheckInterval = 1000;

        /// <summary>
        /// If 0 no Checks will be performed
        /// </summary>
        public uint AliveCheckInterval
        { get; set; }

        /// <summary>
        /// If AliveCheckInterval != 0 and LastError != null ErrorAliveCheckInterval will be used instead of AliveCheckInterval
        /// </summary>
        public uint ErrorAliveCheckInterval
        { get; set; }
    
        public Boolean ReportErrors
        { get; set; }

        public Boolean ExtendedDeviceInfo
        { get; set; }       
    }

    #region Alarm and Event Services

    public class BACnetEventNotificationInfo
    {
        public BACnetEventNotificationInfo()
		{ }

        public BACnetEventNotificationInfo(BACnetEventNotificationInfo origin)
        {
            InitDevice = origin.InitDevice;
            InitObject = origin.InitObject;
            MessageText = origin.MessageText;
            ProcessId = origin.ProcessId;
            // TimeStamp gets its own copy, and a null TimeStamp stays null; every other member is
            // assigned as it is, so any reference-typed member is shared with origin.
            TimeStamp = (origin.TimeStamp != null) ? new BACnetTimeStamp(origin.TimeStamp) : null;
            NotificationClass = origin.NotificationClass;
            Priority = origin.Priority;
            EventType = origin.EventType;
            NotifyType = origin.NotifyType;
            AckRequired = origin.AckRequired;
            FromState = origin.FromState;
            ToState = origin.ToState;
            EventValues = origin.EventValues;
        }

		public BACnetObjectId InitDevice
		{ get; set; }

		public BACnetObjectId InitObject
		{ get; set; }

		public BACnetString MessageText
		{ get; set; }

		public UInt32 ProcessId
		{ get; set; }

		public BACnetTimeStamp TimeStamp
		{ get; set; }

		public UInt32 NotificationClass
		{ get; set; }

		public byte Priority
		{ get; set; }

		public eBACnetEventType EventType
		{ get; set; }

		public eBACnetNotifyType NotifyType
		{ get; set; }

		public Boolean AckRequired
		{ get; set; }

		public eBACnetEventState FromState
		{ get; set; }

		public eBACnetEventState ToState
		{ get; set; }

		public string EventValues
		{ get; set; }
	}

	public class BACnetEventSummary
	{
        public BACnetEventSummary()
        {

        }
		public BACnetObjectId ObjectId
		{ get; set; }

		public int EventState
		{ get; set; }

		public BitArray AckedTransitions
		{ get; set; }

		public List<BACnetTimeStamp> EventStamps
		{ get; set; }

		public int NotifyType
		{ get; set; }

		public BitArray EventEnable
		{ get; set; }

		public List<UInt32> EventPriorities
		{ get; set; }
	}

    public class BACnetAlarmSummary
    {
        public BACnetObjectId ObjectId
        { get; set; }

        public int AlarmState
        { get; set; }

        public BitArray AckedTransitions
        { get; set; }
    }

    public class BACnetEnrollmentSummary
    {
        public BACnetObjectId ObjectId
        { get; set; }

        public int EventType
        { get; set; }

        public int EventState
        { get; set; }

        public byte Priority
        { get; set; }

        /// <summary>
        /// Nullable, so a summary can be built with no notification class at all.
        /// </summary>
        public UInt32? NotificationClass
        { get; set; }
    }

    public struct BACnetPropertyState
    {
        public eBACnetPropertyStateType Tag
        { get; set; }
        public UInt32 State
        { get; set; }
    }

    #endregion


    /// <summary>
    /// Device identity (instance number, vendor, address) plus the APDU settings and a map from
    /// object id to object; objects added here point back to this device through their Device
    /// property.
    /// </summary>
    public class BACnetDeviceInstanceBase : BACnetClientCallerBase, ICloneable
    {
        /// <summary>
        /// Kept as a field so the setters below can change single members in place and add the
        /// matching bit to Mask.
        /// </summary>
        private BACnetApduProperties _apduProperties;
        public UInt32 InstNumber
        { get; set; }
        public UInt64 VendorId
        { get; set; }
        public BACnetAddress Addr
        { get; set; }

        public BACnetApduProperties ApduProperties
        {
            get { return _apduProperties; }
            protected set { _apduProperties = value; }
        }
        /// <summary>
        /// Mask is read as eValidApduProperties flags; the setters only OR bits in, so a flag, once
        /// set, stays set through these properties.
        /// </summary>
        public eValidApduProperties ValidApduProperties
        {
            get
            { return (eValidApduProperties)_apduProperties.Mask; }
            private set { _apduProperties.Mask = (uint)value; }
        }
        public eBACnetSegmentation SegmentationSupported
        {
            get { return (eBACnetSegmentation)_apduProperties.Segmentation; }
            // Setting a value also marks it valid; for example, assigning MaxApduLengthAccepted =
            // 1476 stores 1476 and adds the MaxLength flag.
            set { _apduProperties.Segmentation = (uint)value; ValidApduProperties |= eValidApduProperties.Segmentation; }
        }
        public UInt32 MaxApduLengthAccepted
        {
            get { return _apduProperties.MaxLength; }
            set { _apduProperties.MaxLength = value; ValidApduProperties |= eValidApduProperties.MaxLength; }
        }
        public UInt32 ApduTimeout
        {
            get { return _apduProperties.Timeout; }
            set { _apduProperties.Timeout = value; ValidApduProperties |= eValidApduProperties.Timeout; }
        }
        public UInt32 ApduSegmentTimeout
        {
            get { return _apduProperties.SegmentTimeout; }
            set { _apduProperties.SegmentTimeout = value; ValidApduProperties |= eValidApduProperties.SegmentTimeout; }
        }
        public UInt32 NumberOfApduRetries
        {
            get { return _apduProperties.RetryCount; }
            set { _apduProperties.RetryCount = value; ValidApduProperties |= eValidApduProperties.RetryCount; }
        }
        public UInt32 MaxSegmentsAccepted
        {
            get { return _apduProperties.MaxSegments; }
            set { _apduProperties.MaxSegments = value; ValidApduProperties |= eValidApduProperties.MaxSegments; }
        }

        #region embedded object sync functions

        /// <summary>
        /// SyncRoot of this dictionary is the lock that AddObject and RemoveObject take.
        /// </summary>
        private readonly DictionaryMt<BACnetObjectId, BACnetObjectBase> _objects = new DictionaryMt<BACnetObjectId, BACnetObjectBase>();

        /// <summary>
        /// Returns the dictionary itself, not a copy, so entries changed through it skip the Device
        /// back-reference updates made by AddObject and RemoveObject.
        /// </summary>
        public IDictionary<BACnetObjectId, BACnetObjectBase> Objects { get { return _objects; } }

        /// <summary>
        /// Add new Object internally, without replacing objects with the same Id.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>false if <b>obj</b> is null or a duplicate of an existing object (same Id).</returns>
        public bool AddObject(BACnetObjectBase obj)
        {
            return AddObject(obj, false);
        }

        /// <summary>
        /// Add new Object internally
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="replace">if true, objects of the same Id will be replaced, otherwise <b>false</b> will be returned if duplicate ids are found</param>
        /// <returns>false if <b>obj</b> is null or, without <b>replace</b>, a duplicate of an existing object (same Id).</returns>
        public bool AddObject(BACnetObjectBase obj, bool replace)
        {
            bool result = false;
            bool dup = false;
            // A null obj returns false without taking the lock.
            if (obj != null)
                lock (_objects.SyncRoot)
                {
                    BACnetObjectId id = obj.ObjectId;
                    // With replace false, the duplicate check and the insert run under the same
                    // lock, so two callers cannot both add the same id; with replace true, dup
                    // stays false and the entry for the id is overwritten.
                    if (!replace)
                    {
                        dup = _objects.ContainsKey(id);
                    }
                    if (!dup)
                    {
                        _objects[id] = obj;
                        // Links the object back to this device, which RemoveObject later checks.
                        obj.Device = this;
                        result = true;
                    }
                }
            return result;
        }

        public void RemoveObject(BACnetObjectBase obj)
        {
            if (obj != null)
                lock (_objects.SyncRoot)
                {
                    BACnetObjectId id = obj.ObjectId;
                    BACnetObjectBase old;
                    // Removal happens only if obj belongs to this device and is the very instance
                    // stored under its id; another object with the same id is left in place, and
                    // Device is cleared only when the entry was actually removed.
                    if (obj.Device == this)
                        if (_objects.TryGetValue(id, out old))
                            if (obj == old)
                            {
                                _objects.Remove(id);
                                obj.Device = null;
                            }
                }
        }

        public BACnetObjectBase this[BACnetObjectId id]
        {
            get
            {
                BACnetObjectBase obj;
                // A missing id yields null instead of throwing.
                if (!_objects.TryGetValue(id, out obj))
                    obj = null;
                return obj;
            }

            set
            {
                // A non-null value is stored under its own ObjectId and not under the index id,
                // replacing any existing entry; dev[a] = objWithIdB therefore stores under B. A
                // null value removes whatever is stored under id.
                if (value != null)
                    AddObject(value, true);
                else
                {
                    BACnetObjectBase obj = this[id];
                    if (obj != null)
                        RemoveObject(obj);
                }
            }
        }

        public BACnetObjectBase this[string name]
        {
            get
            {
                BACnetObjectBase result = null;
                // Linear scan over all entries that returns the first one, in enumeration order,
                // whose ObjectName compares equal to name ordinally (case-sensitive); the result
                // is null when nothing matches.
                foreach (KeyValuePair<BACnetObjectId, BACnetObjectBase> entry in _objects)
                {
                    if (entry.Value != null && string.Compare((string)entry.Value.ObjectName, name, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.Ordinal) == 0)
                    {
                        result = entry.Value;
                        break;
                    }
                }
                return result;
            }
        }

        public IEnumerable<T> GetObjects<T>() where T : BACnetObjectBase
        {
            // ToList takes a snapshot, so the caller can enumerate it while objects are added or
            // removed.
            return _objects.Values.OfType<T>().ToList();
        }
        #endregion

        public Object Clone()
        {
            // The clone gets identity, APDU settings, vendor and address, but its Objects
            // dictionary starts empty because CopyTo does not copy objects.
            BACnetDeviceInstanceBase dev = new BACnetDeviceInstanceBase();
            CopyTo(dev);
            return dev;
        }

        public void CopyTo(BACnetDeviceInstanceBase dest)
        {
            dest.InstNumber = InstNumber;
            dest.ApduProperties = ApduProperties;
            dest.VendorId = VendorId;
            // The address bytes are cloned and a new BACnetAddress is built, so changing the
            // copy's address bytes does not change this device's.
            byte[] adr = Addr.Adr;
            if (adr != null)
                adr = (byte[])adr.Clone();
            dest.Addr = new BACnetAddress()
            {
                Net = Addr.Net,
                Len = Addr.Len,
                Adr = adr
            };
        }
    }



    /// <summary>
    /// Result of a failed call: which function failed, the status, and optionally the failure type.
    /// </summary>
    public class BACnetErrorReply
    {
        private BACnetErrorReply() { }
        public BACnetErrorReply(string function, eBACnetStatus status)
        {
            Status = status;
            // _maxSize marks "no failure type"; ToShortString then prints only the status.
            Failure = eBACnetFailureType._maxSize;
            Function = function;
        }
        internal BACnetErrorReply(string function, eBACnetStatus status, eBACnetFailureType failure)
        {
            Status = status;
            Failure = failure;
            Function = function;
        }

        public eBACnetStatus Status
        { get; private set; }
        public eBACnetFailureType Failure
        { get; private set; }
        public string Function
        { get; private set; }

        /// <summary>
        /// Only DrvCantSend counts as fatal here; both checks are virtual so subclasses can
        /// redefine them.
        /// </summary>
        public virtual Boolean IsFatalError
        {
            get { return Status == eBACnetStatus.DrvCantSend; }
        }

        public virtual Boolean IsTimeoutError
        {
            // Always false in this class; no override is shown for either subclass.
            get { return false; }
        }

        public override string ToString()
        {
            // A null Function prints as empty, giving a text such as ":DrvCantSend".
            string result = string.Format("{0}:{1}", Function ?? string.Empty, ToShortString());
            return result;
        }

        public virtual string ToShortString()
        {
            // For example, a plain reply prints just its status, while one with a failure type
            // prints "Status-Failure".
            string result = Failure == eBACnetFailureType._maxSize
                ? string.Format("{0}", Status)
                : string.Format("{0}-{1}", Status, Failure);
            return result;
        }
    }

    /// <summary>
    /// Error whose failure type is fixed to Abort and which carries the abort reason.
    /// </summary>
    public class BACnetAbortError : BACnetErrorReply
    {
        /// <summary>
        /// Creates a BACnetAbortError
        /// </summary>
        public BACnetAbortError(string function, eBACnetStatus status, eBACnetAbortReason reason)
            : base(function, status, eBACnetFailureType.Abort)
        {
            AbortReason = reason;
        }

        /// <summary>
        /// BACnetAbort Reason
        /// </summary>
        public eBACnetAbortReason AbortReason
        { get; private set; }

        public override string ToShortString()
        {
            // The reason is appended to the base text, giving "Status-Abort-Reason".
            string result = string.Format("{0}-{1}", base.ToShortString(), AbortReason);
            return result;
        }
    }

    /// <summary>
    /// Error whose failure type is fixed to Reject and which carries the reject reason.
    /// </summary>
    public class BACnetRejectError : BACnetErrorReply
    {
        /// <summary>
        /// Creates a BACnetRejectError
        /// </summary>
        public BACnetRejectError(string function, eBACnetStatus status, eBACnetRejectReason reason)
            : base(function, status, eBACnetFailureType.Reject)
        {
            RejectReason = reason;
        }

        /// <summary>
        /// BACnetReject Reason
        /// </summary>
        public eBACnetRejectReason RejectReason
        { get; private set; }

        public override string ToShortString()
        {
            // The reason is appended to the base text, giving "Status-Reject-Reason".
            string result = string.Format("{0}-{1}", base.ToShortString(), RejectReason);
            return result;
        }
    }
}
