/*
 * Provides the shared pieces around the client's service calls. It has a base class that raises
 * property-change notifications and holds the error reply of the last call, and a callback
 * interface whose Receive methods take answers and notifications. It also has carrier classes for
 * single entries of read-multiple, write-multiple, write and create requests, and for event log
 * records. Most answer methods take the IntPtr invoke id of the request together with a
 * BACnetErrorReply. Unconfirmed reports come without an invoke id: I-Am, I-Have, unconfirmed COV,
 * client events, event notifications and network events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    /// <summary>
    /// Base of the library's objects: change notification and the last error of a service call
    /// </summary>
    public abstract class BACnetBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Nothing in this class sets or clears it, so it keeps whatever reply was last assigned
        /// until it is overwritten.
        /// </summary>
        public BACnetErrorReply LastError { get; set; }

        protected void NotifyPropertyChanged(string propertyName)
        {
            // Copying the event to a local first means a handler removed by another thread between
            // the null check and the call cannot cause a NullReferenceException. With no
            // subscribers nothing is raised.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Receiver of the answers and notifications of the BACnet client
    /// </summary>
    public interface IBACnetClientCaller
    {
        void ReceiveIam(BACnetDeviceInstanceBase device);

        void ReceiveIHave(BACnetAddress deviceAddress, uint deviceNumber, BACnetObjectBase obj);

        void ReceiveReadPropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err);

        /// <summary>
        /// The only member that returns a value to the code invoking the callback. File and byte
        /// progress arrive as total and actual pairs, next to the error and the finished flag.
        /// </summary>
        bool ReceiveBackupRestoreProgress(IntPtr invokeId, BACnetObjectId devId, string fileObj, string fileObjDescription,
                                          BACnetObjectId fileId, uint totalFileNumber, uint actualFileNumber,
                                          uint totalFileSize, uint actualFileSize, BACnetErrorReply err,
                                          bool finished);

        void ReceiveWritePropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err);

        void ReceiveWritePropertyMultipleAnswer(IntPtr invokeId, BACnetErrorReply err, List<WritePropertyResult> writeResults);

        void ReceiveWriteFileAnswer(IntPtr invokeId, bool complete, uint pos, BACnetErrorReply err);

        void ReceiveReadFileAnswer(IntPtr invokeId, bool complete, uint pos, BACnetErrorReply err);

        void ReceiveSimpleAckCovComplete(IntPtr invokeId, bool subscribe, eBACnetStatus status, BACnetErrorReply err);

        void ReceiveSimpleAckCovPropertyComplete(IntPtr invokeId, bool subscribe, eBACnetStatus status, BACnetErrorReply err);

        void ReceiveSimpleAckReinitDeviceComplete(IntPtr invokeId, BACnetErrorReply err);

        void ReceiveSimpleAckDeviceCommControlComplete(IntPtr invokeId, BACnetErrorReply err);

        void ReceiveComplexAckGetEventInformationComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetEventSummary> eventInfo, BACnetErrorReply err);

        void ReceiveAlarmSummaryComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetAlarmSummary> alarmInfo, BACnetErrorReply err);

        void ReceiveEnrollmentSummaryComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetEnrollmentSummary> enrollmentInfo, BACnetErrorReply err);

        void ReceiveUnconfirmedCOV(BACnetObjectId objId, List<BACnetPropertyBase> props, ulong timeRemaining);

        void ReceiveSimpleAckLifeSafetyOperationComplete(IntPtr invokeId, eBACnetLifeSafetyOperation lifeSafetyOperation, BACnetObjectId objId, eBACnetStatus status, BACnetErrorReply err);

        void ReceiveSimpleAckAcknowledgeAlarmComplete(IntPtr invokeId, BACnetAddress deviceAddress, BACnetObjectId objId, int toState, int procId, BACnetTimeStamp timeStamp, BACnetErrorReply err);

        void ReceiveReadPropertyMultipleComplete(IntPtr invokeId, List<ReadPropertyCall> readProps, BACnetErrorReply err);

        void ReceiveReadRangeComplete(IntPtr invokeId, BACnetPropertyId id, BACnetPropertyBase records, List<object> recordList, int firstSequenceNum, BitArray resultFlags, BACnetErrorReply err);

        void ReceiveClientEvent(int devId, int objInstNo, BACnetObjectType objType, int fromState, int toState, int procId, BACnetTimeStamp timeStamp);

        void ReceiveEventNotification(DateTime dtReceived, BACnetTimeStamp timeStamp, int procId, int devId, int objInstNo, BACnetObjectType objType, uint notificationClass, int notifyType, int eventType, bool ackRequired, int fromState, int toState, int prority, string message, string eventValues);

        void ReceiveCreateObjectAnswer(IntPtr invokeId, BACnetObjectId objectId, BACnetErrorReply err, int firstFailed);

        void ReceiveDeleteObjectAnswer(IntPtr invokeId, BACnetErrorReply err);

        void ReceiveNetworkEvent(DateTime received, BACnetAddress deviceAddress, BACnetNetworkManagementMessageBase message);
    }

    /// <summary>
    /// One property of a ReadPropertyMultiple request and its answer
    /// </summary>
    public class ReadPropertyCall
    {
        public ReadPropertyCall()
        {
        }

        /// <summary>
        /// The parameterless constructor leaves every property null. This one fills the request and
        /// its result but leaves Error null, so Error has to be assigned separately.
        /// </summary>
        public ReadPropertyCall(BACnetObjectId objectId, BACnetPropertyId propertyId, BACnetPropertyBase result)
        {
            ObjectId = objectId;
            PropertyId = propertyId;
            Result = result;
        }

        public BACnetObjectId ObjectId { get; set; }

        public BACnetPropertyId PropertyId { get; set; }

        public BACnetPropertyBase Result { get; set; }

        public BACnetErrorReply Error { get; set; }
    }

    /// <summary>
    /// One property of a WritePropertyMultiple request and its answer
    /// </summary>
    public class WritePropertyResult
    {
        /// <summary>
        /// The error class and code arrive as plain ints and are cast to the enums without a check,
        /// so a number that no enum member names is kept as is. Error and Result stay null until
        /// set.
        /// </summary>
        public WritePropertyResult(BACnetObjectId objectId, BACnetPropertyId propertyId, int errorClass, int errorCode)
        {
            ObjectId = objectId;
            PropertyId = propertyId;
            ErrorClass = (eBACnetErrorClass)errorClass;
            ErrorCode = (eBACnetErrorCode)errorCode;
        }

        public BACnetObjectId ObjectId { get; private set; }

        public BACnetPropertyId PropertyId { get; private set; }

        public eBACnetErrorClass ErrorClass { get; private set; }

        public eBACnetErrorCode ErrorCode { get; private set; }

        public BACnetErrorReply Error { get; set; }

        public BACnetPropertyBase Result { get; set; }
    }

    /// <summary>
    /// One property value of a write list; Value is the BACnetPropertyContents, or the EPICS text when WriteEpics
    /// </summary>
    public class BACnetWriteItem
    {
        public BACnetWriteItem()
        {
            // Index starts at BACnetConstants.ArrayVoidIndex rather than 0, so a new item carries
            // that value until Index is set.
            Index = BACnetConstants.ArrayVoidIndex;
        }

        public BACnetPropertyId PropertyId { get; set; }

        public int Index { get; set; }

        public uint Priority { get; set; }

        public object Value { get; set; }

        public bool WriteEpics { get; set; }
    }

    /// <summary>
    /// An initial property value of a created object; Value falls back to PropertyContents
    /// </summary>
    public class BACnetWritePropertyValue
    {
        /// <summary>
        /// Backing field of Value. While it is null, Value reads through to PropertyContents.
        /// </summary>
        private object _value;

        public BACnetWritePropertyValue()
        {
            Index = BACnetConstants.ArrayVoidIndex;
        }

        public BACnetPropertyId PropertyId { get; set; }

        public BACnetPropertyContents PropertyContents { get; set; }

        public int Index { get; set; }

        public uint Priority { get; set; }

        public object Value
        {
            // Example: with nothing assigned and PropertyContents p, Value returns p. After Value
            // = "x" it returns "x". Assigning null again makes it return p.
            get { return _value ?? PropertyContents; }
            set { _value = value; }
        }

        public bool IsEpics { get; set; }
    }

    /// <summary>
    /// Record of an event log buffer
    /// </summary>
    public abstract class BACnetEventLogRecord
    {
        protected BACnetEventLogRecord(eBACnetEventLogRecordType recordType)
        {
            RecordType = recordType;
        }

        /// <summary>
        /// Copies the shared fields for subclasses implementing Copy. The time stamp goes into a
        /// new BACnetDateTime so that original and copy do not share it, and a null stays null.
        /// </summary>
        protected BACnetEventLogRecord(BACnetEventLogRecord origin)
        {
            RecordType = origin.RecordType;
            Sequence = origin.Sequence;
            TimeStamp = origin.TimeStamp != null ? new BACnetDateTime(origin.TimeStamp) : null;
        }

        public eBACnetEventLogRecordType RecordType { get; private set; }

        public BACnetDateTime TimeStamp { get; set; }

        public uint Sequence { get; set; }

        /// <summary>
        /// Implemented by each concrete record type; the protected copy constructor above copies
        /// the fields kept here.
        /// </summary>
        public abstract BACnetEventLogRecord Copy();

        public override string ToString()
        {
            // Example: Sequence 12 prints "12", then the time stamp text, then the record type
            // name. A null TimeStamp leaves an empty gap between the spaces.
            return string.Format("{0} {1} {2}", Sequence, TimeStamp, RecordType);
        }
    }
}
