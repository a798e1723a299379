/*
 * Abstract base for BACnet client callers that gives each receive handler an empty virtual body,
 * so a subclass overrides only the answers and notifications it cares about and silently ignores
 * the rest. Most handlers take an IntPtr invokeId together with a BACnetErrorReply. The handlers
 * without an invokeId (I-Am, I-Have, unconfirmed COV, client events, event notifications and
 * network events) take device, object or time data directly instead. The only handler with a
 * non-empty default is the backup/restore progress callback, which returns true.
 */
using System;
using System.Collections.Generic;
namespace SolreZo.BACnet.BACnetBaseLibrary {
	/// <summary>
	/// This class serves as base class for all other service implementations
	/// </summary>
	public abstract class BACnetClientCallerBase : BACnetBase, IBACnetClientCaller {
		/// <summary>
		/// Untyped slot that nothing in this class reads or writes, free for a caller to attach its
		/// own data to an instance.
		/// </summary>
		public object BACnetTag { get; set; }
		/// <summary>
		/// Protected because the class is abstract, so only a subclass can create an instance; the
		/// base needs no setup of its own.
		/// </summary>
		protected BACnetClientCallerBase() {
		}

		/// <summary>
		/// The default does nothing, so calling Reset on a subclass that does not override it
		/// leaves the object unchanged.
		/// </summary>
		public virtual void Reset() {
		}

		public virtual void ReceiveIam(BACnetDeviceInstanceBase device) {
		}

		public virtual void ReceiveIHave(BACnetAddress deviceAddress, uint deviceNumber, BACnetObjectBase obj) {
		}

		public virtual void ReceiveReadPropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err) {
		}

		/// <summary>
		/// The only handler that returns a value, so an override must decide the result for every
		/// call, including calls that carry an error or have finished set to true.
		/// </summary>
		public virtual bool ReceiveBackupRestoreProgress(IntPtr invokeId, BACnetObjectId devId, string fileObj, string fileObjDescription,
														   BACnetObjectId fileId, uint totalFileNumber, uint actualFileNumber,
														   uint totalFileSize, uint actualFileSize, BACnetErrorReply err,
														   bool finished) {
		    // Without an override this is true on every call, whatever the file counts, error or
		    // finished flag passed in.
		    return true;
		}

		public virtual void ReceiveWritePropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err) {
		}

		public virtual void ReceiveWritePropertyMultipleAnswer(IntPtr invokeId, BACnetErrorReply err, List<WritePropertyResult> writeResults) {
		}

		public virtual void ReceiveWriteFileAnswer(IntPtr invokeId, bool complete, uint pos, BACnetErrorReply err) {
		}

		public virtual void ReceiveReadFileAnswer(IntPtr invokeId, bool complete, uint pos, BACnetErrorReply err) {
		}

		public virtual void ReceiveSimpleAckCovComplete(IntPtr invokeId, bool subscribe, eBACnetStatus status, BACnetErrorReply err) {
		}

		public virtual void ReceiveSimpleAckCovPropertyComplete(IntPtr invokeId, bool subscribe, eBACnetStatus status, BACnetErrorReply err) {
		}

		public virtual void ReceiveSimpleAckReinitDeviceComplete(IntPtr invokeId, BACnetErrorReply err) {
		}

		public virtual void ReceiveSimpleAckDeviceCommControlComplete(IntPtr invokeId, BACnetErrorReply err) {
		}

		public virtual void ReceiveComplexAckGetEventInformationComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetEventSummary> eventInfo, BACnetErrorReply err) {
		}

		public virtual void ReceiveAlarmSummaryComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetAlarmSummary> alarmInfo, BACnetErrorReply err) {
		}

		public virtual void ReceiveEnrollmentSummaryComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetEnrollmentSummary> enrollmentInfo, BACnetErrorReply err) {
		}

		public virtual void ReceiveUnconfirmedCOV(BACnetObjectId objId, List<BACnetPropertyBase> props, ulong timeRemaining) {
		}

		public virtual void ReceiveSimpleAckLifeSafetyOperationComplete(IntPtr invokeId, eBACnetLifeSafetyOperation lifeSafetyOperation, BACnetObjectId objId, eBACnetStatus status, BACnetErrorReply err) {
		}

		public virtual void ReceiveSimpleAckAcknowledgeAlarmComplete(IntPtr invokeId, BACnetAddress deviceAddress, BACnetObjectId objId, int toState, int procId, BACnetTimeStamp timeStamp, BACnetErrorReply err) {
		}

		public virtual void ReceiveReadPropertyMultipleComplete(IntPtr invokeId, List<ReadPropertyCall> readProps, BACnetErrorReply err) {
		}

		public virtual void ReceiveReadRangeComplete(IntPtr invokeId, BACnetPropertyId id, BACnetPropertyBase records, List<object> recordList, int firstSequenceNum, System.Collections.BitArray resultFlags, BACnetErrorReply err) {
		}

		public virtual void ReceiveClientEvent(int devId, int objInstNo, BACnetObjectType objType, int fromState, int toState, int procId, BACnetTimeStamp timeStamp) {
		}
		public virtual void ReceiveEventNotification(DateTime dtReceived, BACnetTimeStamp timeStamp, int procId, int devId, int objInstNo, BACnetObjectType objType, uint notificationClass, int notifyType, int eventType, bool ackRequired, int fromState, int toState, int prority, string message, string eventValues) {
		}

		public virtual void ReceiveCreateObjectAnswer(IntPtr invokeId, BACnetObjectId objectId, BACnetErrorReply err, int firstFailed) {
		}

		public virtual void ReceiveDeleteObjectAnswer(IntPtr invokeId, BACnetErrorReply err) {
		}
		/// <summary>
		/// Like the other handlers without an invokeId, this one gets a timestamp for when the
		/// message was received instead.
		/// </summary>
		public virtual void ReceiveNetworkEvent(DateTime received, BACnetAddress deviceAddress,
													BACnetNetworkManagementMessageBase message) {
		}
	}

}
