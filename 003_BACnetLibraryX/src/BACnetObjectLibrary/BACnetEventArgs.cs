/*
 * Defines the event argument types that carry received BACnet messages, answers to requests,
 * progress and error reports to subscribers. BACnetObjectFactory raises the device, alarm and
 * event-notification arguments by forwarding its broadcast receiver's events, and builds
 * BACnetErrorReportEventArgs in ReportError and ReportException. BACnetObject builds the read,
 * write, read-multiple and datapoint-value arguments in its answer and COV callbacks. Most types
 * take all values in the constructor and expose them with private setters, so a handler sees a
 * fixed set; a few members have public setters so values can be filled in after construction.
 */
using System;
using System.Collections.Generic;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// A device answered a who-is
    /// </summary>
    public class BACnetReceivedDeviceEventArgs : EventArgs
    {
        public BACnetReceivedDeviceEventArgs(BACnetDeviceInstance device)
        {
            Device = device;
        }

        public BACnetDeviceInstance Device { get; private set; }
    }

    /// <summary>
    /// An alarm or event state transition of an object
    /// </summary>
    public class BACnetReceivedAlarmEventArgs : EventArgs
    {
        /// <summary>
        /// DeviceAddress is nullable, so an alarm can be reported without a known address; State
        /// and ProcessId are kept as raw integers rather than enums.
        /// </summary>
        public BACnetReceivedAlarmEventArgs(int deviceId, BACnetAddress? deviceAddress, BACnetObjectId objectId, int state, int processId, BACnetTimeStamp timeStamp)
        {
            DeviceId = deviceId;
            DeviceAddress = deviceAddress;
            ObjectId = objectId;
            State = state;
            ProcessId = processId;
            TimeStamp = timeStamp;
        }

        public int DeviceId { get; private set; }

        public BACnetAddress? DeviceAddress { get; private set; }

        public BACnetObjectId ObjectId { get; private set; }

        public int State { get; private set; }

        public int ProcessId { get; private set; }

        public BACnetTimeStamp TimeStamp { get; private set; }
    }

    /// <summary>
    /// A confirmed or unconfirmed event notification
    /// </summary>
    public class BACnetReceivedEventNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Copies each argument unchanged into its property; Received is a DateTime and Timestamp a
        /// BACnetTimeStamp, and no conversion between the two is done here.
        /// </summary>
        public BACnetReceivedEventNotificationEventArgs(DateTime received, BACnetTimeStamp timestamp, int processId, int deviceId, int objInstNo,
                                                        BACnetObjectType objType, uint notificationClass, eBACnetNotifyType notifyType, eBACnetEventType eventType,
                                                        bool ackRequired, eBACnetEventState fromState, eBACnetEventState toState, int priority, string message, string eventValues)
        {
            Received = received;
            Timestamp = timestamp;
            ProcessId = processId;
            DeviceId = deviceId;
            ObjInstNo = objInstNo;
            ObjType = objType;
            NotificationClass = notificationClass;
            BacNetNotifyType = notifyType;
            EventType = eventType;
            AckRequired = ackRequired;
            FromState = fromState;
            ToState = toState;
            Priority = priority;
            Message = message;
            EventValues = eventValues;
        }

        public DateTime Received { get; private set; }

        public BACnetTimeStamp Timestamp { get; private set; }

        public int ProcessId { get; private set; }

        public int DeviceId { get; private set; }

        public int ObjInstNo { get; private set; }

        public BACnetObjectType ObjType { get; private set; }

        public uint NotificationClass { get; private set; }

        public eBACnetNotifyType BacNetNotifyType { get; private set; }

        public eBACnetEventType EventType { get; private set; }

        public bool AckRequired { get; private set; }

        public eBACnetEventState FromState { get; private set; }

        public eBACnetEventState ToState { get; private set; }

        public int Priority { get; private set; }

        public string Message { get; private set; }

        public string EventValues { get; private set; }
    }

    /// <summary>
    /// A network management message was received
    /// </summary>
    public class BACnetReceivedNetworkEventArgs : EventArgs
    {
        /// <summary>
        /// DeviceAddress here is a plain BACnetAddress rather than a nullable one as in
        /// BACnetReceivedAlarmEventArgs.
        /// </summary>
        public BACnetReceivedNetworkEventArgs(DateTime received, BACnetAddress deviceAddress, BACnetNetworkManagementMessageBase message)
        {
            Received = received;
            DeviceAddress = deviceAddress;
            Message = message;
        }

        public DateTime Received { get; private set; }

        public BACnetAddress DeviceAddress { get; private set; }

        public BACnetNetworkManagementMessageBase Message { get; private set; }
    }

    /// <summary>
    /// An error or exception reported by the library
    /// </summary>
    public class BACnetErrorReportEventArgs : EventArgs
    {
        /// <summary>
        /// BACnetObjectFactory.ReportError passes a null exception, and ReportException passes a
        /// null error and tag, so from those paths exactly one of BACnetError and Exception is set.
        /// deviceId is BACnetObjectId.Undefined when the sender is neither a device instance nor an
        /// object whose Device is one.
        /// </summary>
        public BACnetErrorReportEventArgs(BACnetObjectId deviceId, string function, BACnetErrorReply error, Exception exception, object tag)
        {
            DeviceId = deviceId;
            Function = function;
            BACnetError = error;
            Exception = exception;
            Tag = tag;
        }

        public BACnetObjectId DeviceId { get; private set; }

        public string Function { get; private set; }

        public BACnetErrorReply BACnetError { get; private set; }

        public Exception Exception { get; private set; }

        /// <summary>
        /// Tag is the caller value given with the failing request, for example the tag of a
        /// WriteProperty, so a handler can match the report to its request.
        /// </summary>
        public object Tag { get; private set; }

        /// <summary>
        /// Prefers the BACnet error text, falls back to the exception message, and is null when
        /// both are null.
        /// </summary>
        public string Message
        {
            get { return BACnetError != null ? BACnetError.ToString() : Exception?.Message; }
        }

        /// <summary>
        /// Joins the parts as "&lt;DeviceId&gt; &lt;Function&gt;: &lt;Message&gt;"; for example, a
        /// timeout in BACnetObject.ReadProperty yields the device id text, then
        /// "BACnetObject.ReadProperty: " and the error text, and a null Message leaves the text
        /// after the colon empty.
        /// </summary>
        public string Report
        {
            get { return $"{DeviceId} {Function}: {Message}"; }
        }
    }

    /// <summary>
    /// Progress of a backup or restore
    /// </summary>
    public class BACnetBackupRestoreProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the step, both unsigned progress counters, the error and the file object's name,
        /// description and id as given, without checks.
        /// </summary>
        public BACnetBackupRestoreProgressEventArgs(eBackupRestoreSteps step, uint fileProgress, uint sizeProgress, BACnetErrorReply error,
                                                    string fileObjectName, string fileObjectDescription, BACnetObjectId fileObjectId)
        {
            Step = step;
            FileProgress = fileProgress;
            SizeProgress = sizeProgress;
            Error = error;
            FileObjectName = fileObjectName;
            FileObjectDescription = fileObjectDescription;
            FileObjectId = fileObjectId;
        }

        public eBackupRestoreSteps Step { get; private set; }

        public uint FileProgress { get; private set; }

        public uint SizeProgress { get; private set; }

        public BACnetErrorReply Error { get; private set; }

        public string FileObjectName { get; private set; }

        public string FileObjectDescription { get; private set; }

        public BACnetObjectId FileObjectId { get; private set; }
    }

    /// <summary>
    /// Progress of reading the object list; set IsCanceled to stop
    /// </summary>
    public class BACnetReadObjIdArrayProgressEventArgs : EventArgs
    {
        /// <summary>
        /// NumberOfObjectIdsRead against TotalNumberOfObjectIds gives the share done, e.g. 250 of
        /// 1000 is 25 %; the two counts are not checked against each other.
        /// </summary>
        public BACnetReadObjIdArrayProgressEventArgs(uint deviceInstNumber, int numberOfObjectIdsRead, int totalNumberOfObjectIds, BACnetErrorReply error)
        {
            DeviceInstNumber = deviceInstNumber;
            NumberOfObjectIdsRead = numberOfObjectIdsRead;
            TotalNumberOfObjectIds = totalNumberOfObjectIds;
            Error = error;
        }

        public uint DeviceInstNumber { get; private set; }

        public int NumberOfObjectIdsRead { get; private set; }

        public int TotalNumberOfObjectIds { get; private set; }

        public BACnetErrorReply Error { get; private set; }

        /// <summary>
        /// The public setter lets a handler write back to the raiser; the value starts false.
        /// </summary>
        public bool IsCanceled { get; set; }
    }

    /// <summary>
    /// Answer to an acknowledge alarm
    /// </summary>
    public class BACnetReceivedAcknowledgeAlarmCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// DeviceAddress is not nullable here, unlike in BACnetReceivedAlarmEventArgs;
        /// ErrorReceived carries a failure answer.
        /// </summary>
        public BACnetReceivedAcknowledgeAlarmCompleteEventArgs(int deviceId, BACnetAddress deviceAddress, BACnetObjectId objectId, int toState, int processId,
                                                               BACnetTimeStamp timeStamp, BACnetErrorReply errorReceived)
        {
            DeviceId = deviceId;
            DeviceAddress = deviceAddress;
            ObjectId = objectId;
            ToState = toState;
            ProcessId = processId;
            TimeStamp = timeStamp;
            ErrorReceived = errorReceived;
        }

        public int DeviceId { get; private set; }

        public BACnetAddress DeviceAddress { get; private set; }

        public BACnetObjectId ObjectId { get; private set; }

        public int ToState { get; private set; }

        public int ProcessId { get; private set; }

        public BACnetTimeStamp TimeStamp { get; private set; }

        public BACnetErrorReply ErrorReceived { get; private set; }

        /// <summary>
        /// CustomTag is not set by the constructor and starts null, so it has to be assigned after
        /// creation.
        /// </summary>
        public object CustomTag { get; set; }
    }

    /// <summary>
    /// Answer to a get event information
    /// </summary>
    public class BACnetReceivedEventInformationEventArgs : EventArgs
    {
        /// <summary>
        /// Keeps the sequence reference as given; it is not copied, so a lazy sequence is evaluated
        /// again each time a handler enumerates it.
        /// </summary>
        public BACnetReceivedEventInformationEventArgs(IEnumerable<BACnetEventSummary> eventInformation)
        {
            EventInformation = eventInformation;
        }

        public IEnumerable<BACnetEventSummary> EventInformation { get; private set; }
    }

    /// <summary>
    /// Answer to a get alarm summary
    /// </summary>
    public class BACnetReceivedAlarmSummaryEventArgs : EventArgs
    {
        /// <summary>
        /// As with the event information, the alarm summary sequence is stored by reference, not
        /// copied.
        /// </summary>
        public BACnetReceivedAlarmSummaryEventArgs(IEnumerable<BACnetAlarmSummary> alarmSummaries)
        {
            AlarmSummaries = alarmSummaries;
        }

        public IEnumerable<BACnetAlarmSummary> AlarmSummaries { get; private set; }
    }

    /// <summary>
    /// Answer to a get enrollment summary
    /// </summary>
    public class BACnetReceivedEnrollmentSummaryEventArgs : EventArgs
    {
        public BACnetReceivedEnrollmentSummaryEventArgs(IEnumerable<BACnetEnrollmentSummary> enrollmentSummaries)
        {
            EnrollmentSummaries = enrollmentSummaries;
        }

        public IEnumerable<BACnetEnrollmentSummary> EnrollmentSummaries { get; private set; }
    }

    /// <summary>
    /// Answer to a create or delete object
    /// </summary>
    public class BACnetCreateOrDeleteObjectAnswerEventArgs : EventArgs
    {
        /// <summary>
        /// This type has no constructor taking values; every property has a public setter and keeps
        /// its default until the raiser fills it in, so FirstFailed is 0 and IsDeleteReply false
        /// unless set.
        /// </summary>
        public BACnetObjectId ObjectId { get; set; }

        public BACnetErrorReply ErrorReceived { get; set; }

        public int FirstFailed { get; set; }

        public object CustomTag { get; set; }

        public bool IsDeleteReply { get; set; }
    }

    /// <summary>
    /// Answer to a network management message
    /// </summary>
    public class BACnetNetworkManagementMessageAnswerEventArgs : EventArgs
    {
        /// <summary>
        /// CustomTag is handed back unchanged so the sender of a network management request can
        /// match the answer to it.
        /// </summary>
        public BACnetNetworkManagementMessageAnswerEventArgs(DateTime receivedAt, BACnetNetworkManagementMessageBase message, BACnetErrorReply errorReceived, object customTag)
        {
            ReceivedAt = receivedAt;
            Message = message;
            ErrorReceived = errorReceived;
            CustomTag = customTag;
        }

        public DateTime ReceivedAt { get; private set; }

        public BACnetNetworkManagementMessageBase Message { get; private set; }

        public BACnetErrorReply ErrorReceived { get; private set; }

        public object CustomTag { get; private set; }
    }

    /// <summary>
    /// Answer to a read property
    /// </summary>
    public class BACnetReceiveReadPropertyAnswerEventArgs : EventArgs
    {
        /// <summary>
        /// BACnetObject raises this for read answers with the received property and error as its
        /// callback got them; either may be null. PropertyReceived is the callback's object, not
        /// the copy stored in the object's property cache.
        /// </summary>
        public BACnetReceiveReadPropertyAnswerEventArgs(BACnetPropertyBase propertyReceived, BACnetErrorReply errorReceived)
        {
            PropertyReceived = propertyReceived;
            ErrorReceived = errorReceived;
        }

        public BACnetPropertyBase PropertyReceived { get; private set; }

        public BACnetErrorReply ErrorReceived { get; private set; }
    }

    /// <summary>
    /// Answer to a read property multiple
    /// </summary>
    public class BACnetReadPropertyMultipleCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Results is the list from the ReadPropertyMultiple answer, passed by reference and
        /// possibly null; entries whose Result is null did not update the object's properties.
        /// </summary>
        public BACnetReadPropertyMultipleCompleteEventArgs(List<ReadPropertyCall> results, BACnetErrorReply error)
        {
            Results = results;
            Error = error;
        }

        public List<ReadPropertyCall> Results { get; private set; }

        public BACnetErrorReply Error { get; private set; }
    }

    /// <summary>
    /// Answer to a write property
    /// </summary>
    public class BACnetWritePropertyAnswerEventArgs : EventArgs
    {
        /// <summary>
        /// PropertyId comes from the pending request when it is still found, otherwise from the
        /// answered property, otherwise BACnetPropertyId.Undefined. CustomTag is the tag given to
        /// BACnetObject.WriteProperty, or null when the pending request was no longer found.
        /// </summary>
        public BACnetWritePropertyAnswerEventArgs(BACnetPropertyId propertyId, BACnetPropertyBase property, BACnetErrorReply errorReceived, object customTag)
        {
            PropertyId = propertyId;
            Property = property;
            ErrorReceived = errorReceived;
            CustomTag = customTag;
        }

        public BACnetPropertyId PropertyId { get; private set; }

        public BACnetPropertyBase Property { get; private set; }

        public BACnetErrorReply ErrorReceived { get; private set; }

        public object CustomTag { get; private set; }
    }

    /// <summary>
    /// A new value of a registered datapoint (COV or poll)
    /// </summary>
    public class BACnetReceivedDatapointValueEventArgs : EventArgs
    {
        /// <summary>
        /// PropertyId is BACnetPropertyId.Undefined when only an error arrived; ValuePolled passes
        /// through the flag from the datapoint callback.
        /// </summary>
        public BACnetReceivedDatapointValueEventArgs(BACnetPropertyId propertyId, BACnetErrorReply error, bool valuePolled)
        {
            PropertyId = propertyId;
            Error = error;
            ValuePolled = valuePolled;
        }

        public BACnetPropertyId PropertyId { get; private set; }

        public BACnetErrorReply Error { get; private set; }

        public bool ValuePolled { get; private set; }
    }

    /// <summary>
    /// An unconfirmed COV notification
    /// </summary>
    public class BACnetReceivedCovEventArgs : EventArgs
    {
    }
}
