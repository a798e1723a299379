/*
 * Turns completion callbacks from the native BACnet stack into calls on the managed
 * IBACnetClientCaller that started each request. It also delivers unrequested events, COV
 * notifications and data point values to registered targets. A confirmed-service handler reads any
 * stored request context and the caller by the transaction handle, converts native structures
 * through BACnetConvertToClr, and builds a BACnetErrorReply named after the service with
 * ErrorReply. TakeCaller is used for a transaction's final reply and GetCaller while a file
 * transfer or backup goes on, with RemoveInvoke closing those transfers when they end. Data point
 * callbacks find their delegates through the native user argument in a locked dictionary, and hook
 * handlers hand each notification to every registered target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.CliBACnetWrapper
{
	public partial class BACnetClient
	{
		#region Confirmed service callbacks
		/// <summary>
		/// Builds the property from the echoed request info and fills its data only on an OK status
		/// with contents. On failure the caller still gets the empty property, or null when there
		/// is no request info, together with the error reply.
		/// </summary>
		internal unsafe void ProcReadPropertyComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_READ_INFO* pRequestInfo, tagBACNET_PROPERTY_CONTENTS* pContents, tagBACNET_ERROR* pError)
		{
			// When no caller is found for the transaction the reply is dropped without conversion.
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller == null)
				return;
			BACnetPropertyBase prop = null;
			if (pRequestInfo != null)
			{
				prop = BACnetConvertToClr.InitializeBACnetPropertyBase((BACnetObjectType)pRequestInfo->objectID.type, (BACnetPropertyId)(int)pRequestInfo->propertyID);
				// A request for the whole array (ArrayAll) is reported with ArrayVoidIndex; any
				// other index passes through, e.g. index 3 stays 3.
				prop.Index = pRequestInfo->arrayIndex == ArrayAll ? BACnetConstants.ArrayVoidIndex : (int)pRequestInfo->arrayIndex;
				if (status == tagBACNET_STATUS.BACNET_STATUS_OK && pContents != null)
					BACnetConvertToClr.SetPropertyData(pRequestInfo->propertyID, pContents, pRequestInfo->arrayIndex, prop);
			}
			caller.ReceiveReadPropertyAnswer(new IntPtr(phTransaction), prop, ErrorReply("ReadProperty", status, pError));
		}

		internal unsafe void ProcReadPropertyMultipleComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_READ_RAW_RESULT_LIST* pRequestInfo, tagBACNET_ERROR* pError)
		{
			// The ReadPropertyCall list stored when the request was sent is read before TakeCaller
			// and filled in place, only on an OK status. The caller therefore receives the same
			// objects it sent.
			List<ReadPropertyCall> readProps = GetContext<List<ReadPropertyCall>>(phTransaction);
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller == null)
				return;
			if (status == tagBACNET_STATUS.BACNET_STATUS_OK && pRequestInfo != null && readProps != null)
				SetReadPropertyCallsData(readProps, pRequestInfo);
			caller.ReceiveReadPropertyMultipleComplete(new IntPtr(phTransaction), readProps, ErrorReply("ReadPropertyMultiple", status, pError));
		}

		internal unsafe void ProcWritePropertyComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			// The stored request array holds the object id, property id and array index at
			// positions 0, 1 and 2. Only identity and index are rebuilt, since a write reply
			// carries no data.
			object[] request = GetContext<object[]>(phTransaction);
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller == null)
				return;
			BACnetPropertyBase prop = null;
			if (request != null)
			{
				prop = BACnetConvertToClr.InitializeBACnetPropertyBase(((BACnetObjectId)request[0]).Type, (BACnetPropertyId)request[1]);
				prop.Index = (int)request[2];
			}
			caller.ReceiveWritePropertyAnswer(new IntPtr(phTransaction), prop, ErrorReply("WriteProperty", status, pError));
		}

		internal unsafe void ProcWritePropertyMultipleComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError, tagBACNET_DEV_OBJ_PROP_REFERENCE* pFirstFailed)
		{
			// The context is an IntPtr to a native write-multiple info block. It is converted and
			// freed whether or not a caller remains.
			tagBACNET_WRITE_MUL_INFO* info = (tagBACNET_WRITE_MUL_INFO*)GetContext<IntPtr>(phTransaction).ToPointer();
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			// The error reply is built before the results because SetWritePropertyResultData uses
			// it together with pFirstFailed to mark each result.
			BACnetErrorReply err = ErrorReply("WritePropertyMultiple", status, pError);
			List<WritePropertyResult> results = null;
			if (info != null)
			{
				results = BACnetConvertToClr.InitializeWritePropertyMultipleResult(info);
				SetWritePropertyResultData(results, info, pFirstFailed, err);
				// The stored context is cleared before FreeWriteMultipleInfo releases the block,
				// so the transaction no longer refers to freed memory.
				SetContext(new IntPtr(phTransaction), null);
				FreeWriteMultipleInfo(info);
			}
			if (caller != null)
				caller.ReceiveWritePropertyMultipleAnswer(new IntPtr(phTransaction), err, results);
		}

		internal unsafe void ProcReadRangeComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_READ_RANGE_RESULT* pResult, tagBACNET_ERROR* pError)
		{
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller == null)
				return;
			BACnetPropertyBase records = null;
			List<object> recordList = null;
			BitArray resultFlags = null;
			BACnetPropertyId propId = BACnetPropertyId.Undefined;
			int firstSequence = 0;
			// Results are converted only on an OK status. The first sequence number is applied to
			// the native contents before they are converted. When the result carries Items, the
			// records come from BuildEventLogRecords; otherwise they come from the list held in
			// the converted property contents.
			if (status == tagBACNET_STATUS.BACNET_STATUS_OK && pResult != null)
			{
				BACnetObjectType objType = (BACnetObjectType)pResult->objectID.type;
				propId = (BACnetPropertyId)(int)pResult->propertyID;
				BACnetConverter.SetReadRangeSequenceNumber(objType, propId, &pResult->contents, pResult->firstSequenceNumber);
				records = BACnetConvertToClr.InitializeBACnetPropertyBase(objType, propId);
				BACnetConvertToClr.SetPropertyData(pResult->propertyID, &pResult->contents, pResult->arrayIndex, records);
				recordList = pResult->Items != null ? BACnetConvertToClr.BuildEventLogRecords(pResult) : records.PropertyContents.GetListOf<object>();
				firstSequence = (int)pResult->firstSequenceNumber;
				resultFlags = (BitArray)BACnetConvertToClr.ConvertBACnetBitString(&pResult->resultFlags);
			}
			// On failure propId stays Undefined, firstSequence stays 0, and the records, list and
			// flags stay null.
			caller.ReceiveReadRangeComplete(new IntPtr(phTransaction), propId, records, recordList, firstSequence, resultFlags, ErrorReply("ReadRange", status, pError));
		}

		internal unsafe void ProcWriteFileInfoReply(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_WRITE_FILE_RESULT* pWFR, tagBACNET_ERROR* pError)
		{
			// The transaction handle points at an InvokeHelper holding the file transfer state.
			// GetCaller leaves the invoke registered because more chunks may follow.
			InvokeHelper* hlp = (InvokeHelper*)phTransaction;
			IBACnetClientCaller caller = GetCaller(new IntPtr(phTransaction));
			if (caller == null)
				return;
			// pos is captured before ContinueWriteFile sends the next chunk, so it reports the
			// position reached by the writes acknowledged so far.
			uint pos = (uint)hlp->FiIoData.position;
			// The transfer ends on any error, or once the read file's offset reaches fileSize. For
			// example, with fileSize 1000 an offset of 600 sends another chunk and an offset of
			// 1000 completes.
			bool complete = status != tagBACNET_STATUS.BACNET_STATUS_OK || Module1.ftell(hlp->FiIoData.readFile) >= hlp->FiIoData.fileSize;
			BACnetErrorReply err = ErrorReply("WriteFile", status, pError);
			// If sending the next chunk fails, the transfer ends and the reply carries
			// LastDirectError instead of the stack's error.
			if (!complete && !ContinueWriteFile(hlp))
			{
				complete = true;
				err = LastDirectError;
			}
			// The invoke is removed only when the transfer ends; otherwise it stays registered for
			// the next chunk's reply.
			if (complete)
				RemoveInvoke(new IntPtr(phTransaction));
			caller.ReceiveWriteFileAnswer(new IntPtr(phTransaction), complete, pos, err);
		}

		internal unsafe void ProcReadFileInfoReply(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_READ_FILE_RESULT* pWFR, tagBACNET_ERROR* pError)
		{
			InvokeHelper* hlp = (InvokeHelper*)phTransaction;
			IBACnetClientCaller caller = GetCaller(new IntPtr(phTransaction));
			if (caller == null)
				return;
			BACnetErrorReply err = ErrorReply("ReadFile", status, pError);
			uint pos = (uint)hlp->FiIoData.position;
			// complete starts true, so a non-OK status or a missing result ends the transfer at
			// once.
			bool complete = true;
			if (status == tagBACNET_STATUS.BACNET_STATUS_OK && pWFR != null)
			{
				// The received chunk is appended to the local file and the position is advanced.
				// For example, position 480 plus a 480-byte chunk gives 960, which is reported as
				// pos.
				Module1.fwrite(pWFR->data, 1, pWFR->dataLength, hlp->FiIoData.readFile);
				hlp->FiIoData.position += (int)pWFR->dataLength;
				pos = (uint)hlp->FiIoData.position;
				// The transfer ends at end of file or on an empty chunk, since an empty chunk
				// would leave the position unchanged.
				complete = pWFR->endOfFile != 0 || pWFR->dataLength == 0;
				if (!complete && !Ok(ContinueReadFile(hlp), "ReadFile"))
				{
					complete = true;
					err = LastDirectError;
				}
			}
			if (complete)
			{
				// The file is flushed before the invoke is removed, so its buffered data is
				// written out by the time the caller learns of completion.
				Module1.fflush(hlp->FiIoData.readFile);
				RemoveInvoke(new IntPtr(phTransaction));
			}
			caller.ReceiveReadFileAnswer(new IntPtr(phTransaction), complete, pos, err);
		}

		internal unsafe void ProcSimpleAckCovComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			// The stored flag tells whether the request subscribed or unsubscribed. The raw status
			// is passed along with the error reply.
			bool subscribe = GetContext<bool>(phTransaction);
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller != null)
				caller.ReceiveSimpleAckCovComplete(new IntPtr(phTransaction), subscribe, (eBACnetStatus)status, ErrorReply("SubscribeCOV", status, pError));
		}

		internal unsafe void ProcSimpleAckCovPropertyComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			bool subscribe = GetContext<bool>(phTransaction);
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller != null)
				caller.ReceiveSimpleAckCovPropertyComplete(new IntPtr(phTransaction), subscribe, (eBACnetStatus)status, ErrorReply("SubscribeCOVProperty", status, pError));
		}

		internal unsafe void ProcSimpleAckReinitDeviceComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller != null)
				caller.ReceiveSimpleAckReinitDeviceComplete(new IntPtr(phTransaction), ErrorReply("ReinitializeDevice", status, pError));
		}

		internal unsafe void ProcSimpleAckDeviceCommControlComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller != null)
				caller.ReceiveSimpleAckDeviceCommControlComplete(new IntPtr(phTransaction), ErrorReply("DeviceCommunicationControl", status, pError));
		}

		internal unsafe void ProcSimpleAckLifeSafetyOperationComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			// The request array holds the operation at index 0 and the object id at index 1.
			// Nothing is delivered when the context is missing.
			object[] request = GetContext<object[]>(phTransaction);
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller != null && request != null)
				caller.ReceiveSimpleAckLifeSafetyOperationComplete(new IntPtr(phTransaction), (eBACnetLifeSafetyOperation)request[0], (BACnetObjectId)request[1], (eBACnetStatus)status, ErrorReply("SetLifeSafetyOperation", status, pError));
		}

		internal unsafe void ProcSimpleAckAcknowledgeAlarmComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			object[] request = GetContext<object[]>(phTransaction);
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			// The request array supplies the object id, two integers and the time stamp at indices
			// 0 to 3. The address passed on is the reply's source address.
			if (caller != null && request != null)
				caller.ReceiveSimpleAckAcknowledgeAlarmComplete(new IntPtr(phTransaction), BACnetConvertToClr.ConvertBACnetAddress(pSourceAddress), (BACnetObjectId)request[0], (int)request[1], (int)request[2], (BACnetTimeStamp)request[3], ErrorReply("AcknowledgeAlarm", status, pError));
		}

		/// <summary>
		/// The registered targets (they announce unrequested alarms) and then the caller of the request.
		/// </summary>
		private IEnumerable<IBACnetClientCaller> SummaryReceivers(IBACnetClientCaller caller)
		{
			// Registered targets come first, skipping the caller by reference, and the caller
			// comes last, so a caller that is also registered receives the summary only once.
			List<IBACnetClientCaller> registeredTargets = GetRegisteredTargets();
			if (registeredTargets != null)
				foreach (IBACnetClientCaller target in registeredTargets)
					if (!ReferenceEquals(target, caller))
						yield return target;
			if (caller != null)
				yield return caller;
		}

		internal unsafe void ProcClientEventInfoComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_EVENT_INFO* pInfoBuffer, tagBACNET_ERROR* pError)
		{
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			List<BACnetEventSummary> summaries = new List<BACnetEventSummary>();
			// On a non-OK status the walk starts at null and an empty list is delivered. Otherwise
			// the native linked list is followed through next, in order.
			for (tagBACNET_EVENT_INFO* p = status == tagBACNET_STATUS.BACNET_STATUS_OK ? pInfoBuffer : null; p != null; p = p->next)
				summaries.Add(BACnetConvertToClr.ConvertBACnetEventSummary(p));
			BACnetAddress address = BACnetConvertToClr.ConvertBACnetAddress(pSourceAddress);
			BACnetErrorReply err = ErrorReply("GetEventInfo", status, pError);
			// The summary list, source address and error reply are built once and shared by every
			// receiver.
			foreach (IBACnetClientCaller target in SummaryReceivers(caller))
				target.ReceiveComplexAckGetEventInformationComplete(new IntPtr(phTransaction), address, summaries, err);
		}

		internal unsafe void ProcClientAlarmSummComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ALARM_INFO* pInfoBuffer, tagBACNET_ERROR* pError)
		{
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			List<BACnetAlarmSummary> summaries = new List<BACnetAlarmSummary>();
			// This is the same walk as the event information reply: empty on error, otherwise each
			// native alarm entry in list order.
			for (tagBACNET_ALARM_INFO* p = status == tagBACNET_STATUS.BACNET_STATUS_OK ? pInfoBuffer : null; p != null; p = p->next)
				summaries.Add(BACnetConvertToClr.ConvertBACnetAlarmSummary(p));
			BACnetAddress address = BACnetConvertToClr.ConvertBACnetAddress(pSourceAddress);
			BACnetErrorReply err = ErrorReply("GetAlarmSummary", status, pError);
			foreach (IBACnetClientCaller target in SummaryReceivers(caller))
				target.ReceiveAlarmSummaryComplete(new IntPtr(phTransaction), address, summaries, err);
		}

		internal unsafe void ProcClientEnrlSummComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ENROLLMENT_INFO* pInfoBuffer, tagBACNET_ERROR* pError)
		{
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			List<BACnetEnrollmentSummary> summaries = new List<BACnetEnrollmentSummary>();
			// This is the same walk for enrollment entries: empty on error, otherwise each native
			// entry in list order.
			for (tagBACNET_ENROLLMENT_INFO* p = status == tagBACNET_STATUS.BACNET_STATUS_OK ? pInfoBuffer : null; p != null; p = p->next)
				summaries.Add(BACnetConvertToClr.ConvertBACnetEnrollmentSummary(p));
			BACnetAddress address = BACnetConvertToClr.ConvertBACnetAddress(pSourceAddress);
			BACnetErrorReply err = ErrorReply("GetEnrollmentSummary", status, pError);
			foreach (IBACnetClientCaller target in SummaryReceivers(caller))
				target.ReceiveEnrollmentSummaryComplete(new IntPtr(phTransaction), address, summaries, err);
		}

		internal unsafe void ProcCreateObjectComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_OBJECT_ID* pObjectID, tagBACNET_ERROR* pError, uint* pFirstFailed)
		{
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			// A missing object id is reported as BACnetObjectId.Undefined, and a missing
			// first-failed index as 0.
			if (caller != null)
				caller.ReceiveCreateObjectAnswer(new IntPtr(phTransaction), pObjectID != null ? BACnetConvertToClr.ConvertBACnetObjectId(pObjectID) : BACnetObjectId.Undefined, ErrorReply("CreateObject", status, pError), pFirstFailed != null ? (int)*pFirstFailed : 0);
		}

		internal unsafe void ProcDeleteObjectComplete(void* phTransaction, tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			IBACnetClientCaller caller = TakeCaller(phTransaction);
			if (caller != null)
				caller.ReceiveDeleteObjectAnswer(new IntPtr(phTransaction), ErrorReply("DeleteObject", status, pError));
		}

		internal unsafe byte ProcBackupRestoreProgressCallback(void* phTransaction, uint deviceInstance, tagBACNET_STRING* pFileObjectName, tagBACNET_STRING* pFileObjectDescription, uint fileInstance, uint totalFileCount, uint actualFileNumber, uint totalFileSize, uint actualFileSize, tagBACNET_STATUS status, tagBACNET_ERROR* pError, byte bProcedureFinished)
		{
			// TakeCaller is used only on the call that marks the procedure finished. Intermediate
			// progress calls use GetCaller and leave the invoke registered.
			IBACnetClientCaller caller = bProcedureFinished != 0 ? TakeCaller(phTransaction) : GetCaller(new IntPtr(phTransaction));
			if (caller == null)
				return 0;
			string fileName = pFileObjectName != null ? BACnetConvertToClr.ConvertBACnetString(pFileObjectName).Value : null;
			string fileDescription = pFileObjectDescription != null ? BACnetConvertToClr.ConvertBACnetString(pFileObjectDescription).Value : null;
			// Device and file ids are built from bare instance numbers with fixed object types.
			// Null string pointers give null names and descriptions.
			bool goOn = caller.ReceiveBackupRestoreProgress(new IntPtr(phTransaction), new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, deviceInstance), fileName, fileDescription,
				new BACnetObjectId(eBACnetObjectType.OBJECT_FILE, fileInstance), totalFileCount, actualFileNumber, totalFileSize, actualFileSize, ErrorReply("BackupRestore", status, pError), bProcedureFinished != 0);
			// The caller's answer becomes 1 to continue or 0 to stop; a missing caller also
			// returns 0.
			return goOn ? (byte)1 : (byte)0;
		}
		#endregion Confirmed service callbacks

		#region Client (data point and event) callbacks
		private Tuple<ClientDataPointValueCallback, ClientDeviceConnectionStateCallback> GetDataPoint(IntPtr key)
		{
			Tuple<ClientDataPointValueCallback, ClientDeviceConnectionStateCallback> ret;
			// _registeredDataPoints is read under _lockObjectRegisteredDatapoints. TryGetValue
			// leaves ret null for an unknown key.
			lock (_lockObjectRegisteredDatapoints)
			{
				_registeredDataPoints.TryGetValue(key, out ret);
			}
			return ret;
		}

		internal unsafe void ProcClientValueCallback(uint devId, tagBACNET_OBJECT_ID* pObjId, tagBACNET_PROPERTY_ID propId, uint index, tagBACNET_PROPERTY_CONTENTS* pValue, tagBACNET_STATUS status, tagBACNET_ERROR* pError, byte bValuePolled, void* pUserArg)
		{
			// The native user argument is the key of the registered data point. Values for unknown
			// keys, or for entries without a value callback, are dropped.
			Tuple<ClientDataPointValueCallback, ClientDeviceConnectionStateCallback> dataPoint = GetDataPoint(new IntPtr(pUserArg));
			if (dataPoint == null || dataPoint.Item1 == null)
				return;
			BACnetObjectId objId = BACnetConvertToClr.ConvertBACnetObjectId(pObjId);
			BACnetPropertyBase prop = BACnetConvertToClr.InitializeBACnetPropertyBase(objId.Type, (BACnetPropertyId)(int)propId);
			// Data is set only on an OK status with a value, so an error still delivers the empty
			// property alongside the error reply.
			if (status == tagBACNET_STATUS.BACNET_STATUS_OK && pValue != null)
				BACnetConvertToClr.SetPropertyData(propId, pValue, index, prop);
			dataPoint.Item1(devId, objId, prop, ErrorReply("ClientValue", status, pError), bValuePolled != 0);
		}

		internal unsafe void ProcDeviceConnectionStateChanged(uint devId, uint commState, tagBACNET_REMOTE_DEVICE_CAPS* pCaps, void* pUserArg)
		{
			Tuple<ClientDataPointValueCallback, ClientDeviceConnectionStateCallback> dataPoint = GetDataPoint(new IntPtr(pUserArg));
			// Connection state changes go only to entries that registered a state callback.
			if (dataPoint != null && dataPoint.Item2 != null)
				dataPoint.Item2(devId, commState);
		}

		internal unsafe void ProcClientEvent(uint devId, uint notifClass, tagBACNET_EVENT_NOTIF_INFO* pEventInfo, tagBACNET_STATUS status, tagBACNET_ERROR* pError, void* pUserArg)
		{
			List<IBACnetClientCaller> registeredTargets = GetRegisteredTargets();
			// Events are dropped unless targets are registered and the stack reports OK with event
			// data.
			if (registeredTargets == null || pEventInfo == null || status != tagBACNET_STATUS.BACNET_STATUS_OK)
				return;
			// The time stamp is converted once and shared by all targets.
			BACnetTimeStamp timeStamp = BACnetConvertToClr.ConvertBACnetTimeStamp(&pEventInfo->timeStamp);
			foreach (IBACnetClientCaller target in registeredTargets)
			{
				try
				{
					// An exception from one target is swallowed so the remaining targets still
					// receive the event.
					target.ReceiveClientEvent((int)devId, pEventInfo->eventObjectIdentifier.instance, (BACnetObjectType)pEventInfo->eventObjectIdentifier.type, pEventInfo->fromState, pEventInfo->toState, (int)pEventInfo->processIdentifier, timeStamp);
				}
				catch (Exception)
				{
				}
			}
		}
		#endregion Client (data point and event) callbacks

		#region Hooks
		internal unsafe tagBACNET_CB_STATUS ProcHookEventNotification(void* phTransaction, tagBACNET_ADDRESS* sourceAddress, tagBACNET_ADDRESS* destinationAddress, tagBACNET_EVENT_NOTIF_INFO* pServiceInfo)
		{
			List<IBACnetClientCaller> registeredTargets = GetRegisteredTargets();
			if (registeredTargets != null && pServiceInfo != null)
			{
				// The receive time is taken once, so every target gets the same value.
				DateTime received = DateTime.Now;
				BACnetEventNotificationInfo notification = BACnetConvertToClr.ConvertBACnetEventNotifInfo(pServiceInfo);
				foreach (IBACnetClientCaller target in registeredTargets)
				{
					try
					{
						// Exceptions thrown by a target are swallowed here as well, keeping
						// delivery going to the other targets.
						target.ReceiveEventNotification(received, notification.TimeStamp, (int)notification.ProcessId, (int)notification.InitDevice.InstNumber, (int)notification.InitObject.InstNumber, notification.InitObject.Type,
							notification.NotificationClass, (int)notification.NotifyType, (int)notification.EventType, notification.AckRequired, (int)notification.FromState, (int)notification.ToState, notification.Priority, notification.MessageText != null ? notification.MessageText.Value : null, notification.EventValues);
					}
					catch (Exception)
					{
					}
				}
			}
			// A service response is requested whether or not any target was notified.
			return tagBACNET_CB_STATUS.BACNET_CB_SEND_SRVC_RESP;
		}

		private unsafe void ProcHookCovMessage(tagBACNET_COV_NOTIF_INFO* pServiceInfo)
		{
			List<IBACnetClientCaller> registeredTargets = GetRegisteredTargets();
			if (registeredTargets == null || pServiceInfo == null)
				return;
			BACnetObjectId objId = BACnetConvertToClr.ConvertBACnetObjectId(&pServiceInfo->monitoredObjectIdentifier);
			List<BACnetPropertyBase> props = new List<BACnetPropertyBase>();
			// Each of the valueCount native values is reached by pointer offset from values and
			// converted into a property of the monitored object's type.
			for (uint i = 0; i < pServiceInfo->valueCount; i++)
			{
				tagBACNET_PROPERTY_VALUE* value = pServiceInfo->values + i;
				BACnetPropertyBase prop = BACnetConvertToClr.InitializeBACnetPropertyBase(objId.Type, (BACnetPropertyId)value->propertyID);
				BACnetConvertToClr.SetPropertyData((tagBACNET_PROPERTY_ID)value->propertyID, &value->value, value->arrayIndex, prop);
				props.Add(prop);
			}
			foreach (IBACnetClientCaller target in registeredTargets)
			{
				try
				{
					// timeRemaining is passed through unchanged, and a failing target does not
					// stop delivery to the others.
					target.ReceiveUnconfirmedCOV(objId, props, pServiceInfo->timeRemaining);
				}
				catch (Exception)
				{
				}
			}
		}

		internal unsafe tagBACNET_CB_STATUS ProcHookUnconfCovMessage(void* phTransaction, tagBACNET_ADDRESS* sourceAddress, tagBACNET_ADDRESS* destinationAddress, tagBACNET_COV_NOTIF_INFO* pServiceInfo)
		{
			// An unconfirmed notification only needs delivery before the response status is
			// returned.
			ProcHookCovMessage(pServiceInfo);
			return tagBACNET_CB_STATUS.BACNET_CB_SEND_SRVC_RESP;
		}

		internal unsafe tagBACNET_CB_STATUS ProcHookConfCovMessage(void* phTransaction, tagBACNET_ADDRESS* sourceAddress, tagBACNET_ADDRESS* destinationAddress, tagBACNET_COV_NOTIF_INFO* pServiceInfo)
		{
			ProcHookCovMessage(pServiceInfo);
			// A confirmed notification additionally completes the pending service response after
			// delivery, before the status is returned.
			Module1.BACnetSrvcResponseCbCompletion(phTransaction);
			return tagBACNET_CB_STATUS.BACNET_CB_SEND_SRVC_RESP;
		}
		#endregion Hooks
	}
}
