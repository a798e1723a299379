/*
 * Wraps a native BACnet client stack for .NET callers through one static instance, TheClient,
 * which owns the native customer handle. Assigning TheClient closes any previous instance and
 * opens a new handle, reading ReportOnlyOnValueChanges and ClientGlobalTimingParameters at that
 * moment, so set those first. The public static request methods pass an invoke id of -1 to
 * overloads that take one. Pending requests live in _invokeDict, keyed by an InvokeHelper pointer
 * and mapped to the caller, until they are cancelled or freed. Native hooks for I-Am, I-Have,
 * event notifications and network messages send converted data to a snapshot of the registered
 * targets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.CliBACnetWrapper
{
	/// <summary>
	/// Summary description for BACnetClient.
	/// </summary>
	public partial class BACnetClient
	{
		/// <summary>
		/// Cleared at the start of ContinueWriteFile. Only code in this assembly can set it; anyone
		/// can read it.
		/// </summary>
		public static BACnetErrorReply LastDirectError { get; internal set; }
		
		#region Constructor management

		/// <summary>
		/// The single client instance that every static method and hook reads. The setter tears
		/// down the old instance before it opens the new one.
		/// </summary>
		public static unsafe BACnetClient TheClient
		{
			get
			{
				return _theClient;
			}
			internal set
			{
				// _isClosing is set first so that SetInvoke stops accepting new invokes. The
				// communication-state callback is then unregistered (interval 0) before the native
				// customer is closed. Cleanup then drops the targets and invokes and unbinds the
				// callbacks.
				if (_theClient != null)
				{
					_theClient._isClosing = true;
					Module1.BACnetRegisterClientCommunicationStateCallback(_theClient._customerHandle.ToPointer(), 0, 0);
					Module1.BACnetCloseClientCustomer(_theClient._customerHandle.ToPointer());
					_theClient.Cleanup();
				}
				_theClient = value;
				if (_theClient != null)
				{
					// ReportOnlyOnValueChanges is read only here, so a change made after TheClient
					// is assigned has no effect until the next assignment.
					int iReportOnlyOnValuesChanges = ReportOnlyOnValueChanges == true ? 1 : 0;
					// The native opener returns a pointer, which is kept as an IntPtr and passed
					// back through ToPointer in every later native call for this instance.
					_theClient._customerHandle = new IntPtr(Module1.BACnetOpenClientCustomer((byte)iReportOnlyOnValuesChanges)); //dwReportOnlyOnValuesChanges
					// The timing parameters are also captured only at this point. Changing
					// ClientGlobalTimingParameters later does not reconfigure an open client
					// unless SetGlobalTimingParameters is called again.
					_theClient.SetGlobalTimingParameters(ClientGlobalTimingParameters);
					// The reporting interval for the communication-state callback comes from the
					// readWriteCommManagement settings that _pCliInit points to.
					Module1.BACnetRegisterClientCommunicationStateCallback(_theClient._customerHandle.ToPointer(), _pCliInit->readWriteCommManagement.communicationStateReportInterval, 0);
					// Invokes are accepted only after the handle, timing and callback are all in
					// place.
					_theClient._isClosing = false;
				}
			}
		}

		/// <summary>
		/// Creates only the collections and their lock objects. _customerHandle stays zero until
		/// the TheClient setter opens the native customer.
		/// </summary>
		internal BACnetClient()
		{
			_registeredTargets = new List<IBACnetClientCaller>();
			_lockObjectRegisteredTargets = new Object();
			_lockObjectRegisteredDatapoints = new Object();
			_lockObjectInvokeDict = new Object();
			_invokeDict = new Dictionary<IntPtr, IBACnetClientCaller>();
			_registeredDataPoints = new Dictionary<IntPtr, Tuple<ClientDataPointValueCallback, ClientDeviceConnectionStateCallback>>();
		}

		/// <summary>
		/// Receivers of unsolicited messages (I-Am, I-Have, network events). Cleanup sets it to
		/// null, and every reader checks for that.
		/// </summary>
		private List<IBACnetClientCaller> _registeredTargets;
		private Object _lockObjectRegisteredTargets;
		private Object _lockObjectRegisteredDatapoints;
		private Object _lockObjectInvokeDict;
		/// <summary>
		/// Maps each pending request's invoke id to the caller that issued it. CancelInvoke and the
		/// file helpers treat the key as an InvokeHelper pointer.
		/// </summary>
		private Dictionary<IntPtr, IBACnetClientCaller> _invokeDict;
		private IntPtr _customerHandle;
		/// <summary>
		/// Keyed by the address of a native RegisteredDataPoint. The value pairs the value callback
		/// with the connection-state callback for that point.
		/// </summary>
		private Dictionary<IntPtr, Tuple<ClientDataPointValueCallback, ClientDeviceConnectionStateCallback>> _registeredDataPoints;
		/// <summary>
		/// While true, SetInvoke returns -1 and registers nothing.
		/// </summary>
		private bool _isClosing;
		private static object _lockCreateEpics = new object();
		/// <summary>
		/// Starts as BACnetClientGlobalCommTimingParameters.Default and is applied whenever
		/// TheClient is assigned.
		/// </summary>
		private static BACnetClientGlobalCommTimingParameters _clientGlobalTimingParameters = BACnetClientGlobalCommTimingParameters.Default;

		public static BACnetClientGlobalCommTimingParameters ClientGlobalTimingParameters
		{
			get { return _clientGlobalTimingParameters; }
			set { _clientGlobalTimingParameters = value; }
		}

		/// <summary>
		/// Defaults to true. It is sent to the native open call as byte 1 or 0.
		/// </summary>
		private static bool _bReportOnlyOnValueChanges = true;

		public static bool ReportOnlyOnValueChanges
		{
			// Marshalled as a one-byte boolean for native interop.
			[return: MarshalAs(UnmanagedType.U1)]
			get { return _bReportOnlyOnValueChanges; }
			[param: MarshalAs(UnmanagedType.U1)]
			internal set { _bReportOnlyOnValueChanges = value; }
		}

		/// <summary>
		/// Forwards the timing settings to the native stack after normalising them. If any of
		/// Timeout, SegmentTimeout or RetryCount is -1, all three are sent as -1. For example,
		/// Timeout 3000, SegmentTimeout -1 and RetryCount 3 are all sent as -1.
		/// </summary>
		internal void SetGlobalTimingParameters(BACnetClientGlobalCommTimingParameters globalTimingParameters)
		{
			// Evaluates to 1 when at least one of the three values is -1. It drives isInit below.
			int iInitTimingParas = (globalTimingParameters.Timeout != -1 && globalTimingParameters.SegmentTimeout != -1 && globalTimingParameters.RetryCount != -1) ? 0 : 1;

			bool isInit = iInitTimingParas == 0 ? false : true;
			uint uiErrorAliveCheckInterval;
			uint uiAliveCheckInterval;
			int iRetryCount;
			int iSegmentTimeout;
			int iTimeout;

			// The error alive-check interval keeps 0 as 0 and raises any value from 1 to 999 to
			// 1000. For example, 500 becomes 1000 and 2500 stays 2500.
			if (globalTimingParameters.ErrorAliveCheckInterval == 0)
			{
				uiErrorAliveCheckInterval = 0;
			}
			else if (globalTimingParameters.ErrorAliveCheckInterval < 1000)
			{
				uiErrorAliveCheckInterval = 1000;
			}
			else
			{
				uiErrorAliveCheckInterval = globalTimingParameters.ErrorAliveCheckInterval;
			}

			// The alive-check interval uses the same rule: 0 stays 0, values below 1000 become
			// 1000, and larger values pass through.
			if (globalTimingParameters.AliveCheckInterval == 0)
			{
				uiAliveCheckInterval = 0;
			}
			else if (globalTimingParameters.AliveCheckInterval < 1000)
			{
				uiAliveCheckInterval = 1000;
			}
			else
			{
				uiAliveCheckInterval = globalTimingParameters.AliveCheckInterval;
			}
			
			// When isInit is true, each of the three values becomes -1. Cast to uint below, that
			// is 4294967295.
			iRetryCount = isInit == true ? -1 : globalTimingParameters.RetryCount;
			iSegmentTimeout = isInit == true ? -1 : globalTimingParameters.SegmentTimeout;
			iTimeout = isInit == true ? -1 : globalTimingParameters.Timeout;
			// ReportErrors and ExtendedDeviceInfo are sent as byte 1 or 0.
			Module1.BACnetSetClientGlobalCommTimingParameters((uint)iTimeout, (uint)iSegmentTimeout, (uint) iRetryCount, uiAliveCheckInterval, uiErrorAliveCheckInterval, globalTimingParameters.ReportErrors ? (byte)1 : (byte)0, globalTimingParameters.ExtendedDeviceInfo ? (byte)1 : (byte)0);
		}

		/// <summary>
		/// Only the first call clears and nulls _registeredTargets and runs CleanupInvokes; later
		/// calls find the list null. BindCallbacks with null runs on every call.
		/// </summary>
		private unsafe void Cleanup()
		{
			if (_registeredTargets != null)
			{
				_registeredTargets.Clear();
				_registeredTargets = null;
				CleanupInvokes();
			}
			BindCallbacks(_callbackHolder, null);
		}
		#endregion Constructor management

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool InitializeClient(uint deviceInstance, uint vendorId, string vendorName, string configFile, string location, string description, string objectName)
		{
			// The short form passes four empty strings, BACnetApduProperties.Default and true to
			// the full overload.
			return InitializeClient(deviceInstance, vendorId, vendorName, configFile, location, description, objectName, string.Empty, string.Empty, string.Empty, string.Empty, BACnetApduProperties.Default, true);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool WhoIs(uint deviceInst)
		{
			// Uses the same instance number as both the low and the high limit, so the Who-Is
			// covers exactly one device.
			return WhoIs(deviceInst, deviceInst);
		}

		#region Direct functions
		//////////////////////////////////////////////////////////////////////
		////Calls

		public static IntPtr ReadProperty(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, int propId, int arrayIndex)
		{
			// Each convenience overload in this region passes an invoke id of -1 to the overload
			// that takes one and returns that overload's result. CancelInvoke and ReleaseInvokeId
			// read such results as InvokeHelper pointers.
			IntPtr ptrInvokeId = new IntPtr(-1);
			return ReadProperty(ptrInvokeId, caller, destinationAddress, objId, propId, arrayIndex);
		}

		public static IntPtr ReadAllPropertyDataContents(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, int propId, int arrayIndex)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return ReadAllPropertyDataContents(ptrInvokeId, caller, destinationAddress, objId, propId, arrayIndex);
		}

		public static IntPtr ReadPropertyMultiple(IBACnetClientCaller caller, BACnetAddress destinationAddress, List<ReadPropertyCall> readProps)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			// readProps is passed on unchanged. After a reply, SetReadPropertyCallsData may expand
			// entries in this list in place.
			return ReadPropertyMultiple(ptrInvokeId, caller, destinationAddress, readProps);
		}

		public static IntPtr WriteProperty(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, BACnetPropertyId propId, int index, eBACnetPriorityLevel writePrio, BACnetPropertyContents propContents)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return WriteProperty(ptrInvokeId, caller, destinationAddress, objId, propId, index, writePrio, propContents);
		}

		public static IntPtr WritePropertyEpics(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, BACnetPropertyId propId, int index, eBACnetPriorityLevel writePrio, string epicsString, [MarshalAs(UnmanagedType.U1)] bool writeNull)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			// writeNull and the EPICS text are passed on unchanged. Any parsing happens in the
			// overload that takes an invoke id.
			return WritePropertyEpics(ptrInvokeId, caller, destinationAddress, objId, propId, index, writePrio, epicsString, writeNull);
		}

		public static IntPtr WritePropertyMultiple(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetWriteList writeList)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return WritePropertyMultiple(ptrInvokeId, caller, destinationAddress, writeList);
		}

		public static IntPtr ReadRange(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, BACnetPropertyId propId, int arrayIndex, BACnetReadRangeRange range)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return ReadRange(ptrInvokeId, caller, destinationAddress, objId, propId, arrayIndex, range);
		}

		public static IntPtr SetLifeSafetyOperation(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, eBACnetLifeSafetyOperation requestedLifeSafetyOperation)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return SetLifeSafetyOperation(ptrInvokeId, caller, destinationAddress, objId, requestedLifeSafetyOperation);
		}
		#endregion Direct functions

		public static void CleanupProperty(BACnetPropertyBase prop)
		{
			BACnetConverter.CleanupBACnetPropertyBase(prop);
		}

		public static BACnetPropertyDescription GetPropertyDescription(BACnetObjectType objType, BACnetPropertyId propId)
		{
			// Plain delegation to the converter. It adds no caching or validation of its own.
			BACnetPropertyDescription propDesc = BACnetConvertToClr.GetPropertyDescription(objType, propId);
			return propDesc;
		}

		public static ReadOnlyCollection<BACnetPropertyDescription> GetPropertyDescriptions(BACnetObjectType objType)
		{
			return BACnetConvertToClr.GetPropertyDescriptions(objType);
		}


		/// <summary>
		/// Native I-Am hook. It builds one BACnetDeviceInstanceBase and hands that same object to
		/// every registered target. If there are no targets, nothing is converted. It always
		/// returns BACNET_CB_SEND_SRVC_RESP.
		/// </summary>
		internal unsafe tagBACNET_CB_STATUS ProcHookIamReply(void* pTr, tagBACNET_ADDRESS* pSrcAddr, tagBACNET_ADDRESS* pDestAddr, tagBACNET_I_AM_INFO* pIam)
		{
			BACnetDeviceInstanceBase instObj = null;
			List<IBACnetClientCaller> registeredTargets = null;

			// The snapshot is copied under the lock, so the dispatch loop holds no lock. A target
			// registered during dispatch misses this message.
			registeredTargets = GetRegisteredTargets();
			if (registeredTargets != null)
			{
				instObj = new BACnetDeviceInstanceBase();
				instObj.InstNumber = (uint)pIam->deviceIdentifier.instance;
				instObj.MaxApduLengthAccepted = (uint)pIam->maxApdu;
				instObj.VendorId = pIam->vendorId;
				uint uiSegmentationSupported = (uint)pIam->segmentationSupported.seg;
				// SegmentationSupported is assigned only when the raw value matches a member of
				// eBACnetSegmentation. Otherwise the property keeps its default.
				if (Enum.IsDefined(typeof(eBACnetSegmentation), (eBACnetSegmentation)uiSegmentationSupported))
					instObj.SegmentationSupported = (eBACnetSegmentation)uiSegmentationSupported;
				BACnetAddress sourceAddress =  BACnetConvertToClr.ConvertBACnetAddress(pSrcAddr);
				instObj.Addr = sourceAddress;

				foreach (IBACnetClientCaller target in registeredTargets)
				{
					
    				// An exception thrown by one target is swallowed so that the remaining targets
    				// are still called.
    				try
					{
						target.ReceiveIam(instObj);
					}
					catch (Exception)
					{
					}
				} // end: foreach (IBACnetClientCaller target in registeredTargets)
			}


			return tagBACNET_CB_STATUS.BACNET_CB_SEND_SRVC_RESP;
		}

		/// <summary>
		/// Native I-Have hook. It converts the source address, the object id and the object name,
		/// then passes one shared BACnetObjectBase to each target. The result is always
		/// BACNET_CB_SEND_SRVC_RESP.
		/// </summary>
		internal unsafe tagBACNET_CB_STATUS ProcHookIHaveReply(void* pTr, tagBACNET_ADDRESS* pSrcAddr, tagBACNET_ADDRESS* pDestAddr, tagBACNET_I_HAVE_INFO* pIhave)
		{
			List<IBACnetClientCaller> registeredTargets = null;
			IBACnetClientCaller target = null;
			BACnetObjectBase objToIdentify = null;


			registeredTargets = GetRegisteredTargets();
			if (registeredTargets != null)
			{
				BACnetAddress sourceAddress = BACnetConvertToClr.ConvertBACnetAddress(pSrcAddr);
				BACnetObjectId objId = BACnetConvertToClr.ConvertBACnetObjectId(&pIhave->objId);
				BACnetString objName = BACnetConvertToClr.ConvertBACnetString(&pIhave->objName);
				// The native name buffer is released as soon as it has been converted to a
				// BACnetString. The pointer is then nulled so later readers of pIhave do not see
				// freed memory. This happens only when there are targets.
				Module1.BACnetFreeStackAllocatedMemory(pIhave->objName.value);
				pIhave->objName.value = null;
				objToIdentify = new BACnetObjectBase(objId, objName);

				foreach (IBACnetClientCaller caller in registeredTargets)
				{
					try
					{
						caller.ReceiveIHave(sourceAddress, (uint)pIhave->deviceIdentifier.instance, objToIdentify);
					}
					catch (Exception)
					{
					}
				} // end: foreach (IBACnetClientCaller target in registeredTargets)
			}
			return tagBACNET_CB_STATUS.BACNET_CB_SEND_SRVC_RESP;
		}

		/// <summary>
		/// Unconfirmed notifications share the same handling as confirmed ones but do not signal
		/// completion to the native stack.
		/// </summary>
		internal unsafe tagBACNET_CB_STATUS ProcHookUnconfEventNotification(void* phTransaction, tagBACNET_ADDRESS* sourceAddress, tagBACNET_ADDRESS* destinationAddress, tagBACNET_EVENT_NOTIF_INFO* pServiceInfo)
		{
			tagBACNET_CB_STATUS ret = ProcHookEventNotification(phTransaction,
			                                                    sourceAddress,
			                                                    destinationAddress,
			                                                    pServiceInfo);
			return ret;
		}

		/// <summary>
		/// Confirmed notifications are handled first, and then BACnetSrvcResponseCbCompletion is
		/// called for the transaction.
		/// </summary>
		internal unsafe tagBACNET_CB_STATUS ProcHookConfEventNotification(void* phTransaction, tagBACNET_ADDRESS* sourceAddress, tagBACNET_ADDRESS* destinationAddress,
		                                                                   tagBACNET_EVENT_NOTIF_INFO* pServiceInfo)
		{
			tagBACNET_CB_STATUS ret = ProcHookEventNotification(phTransaction,
													  sourceAddress,
													  destinationAddress,
													  pServiceInfo);
			Module1.BACnetSrvcResponseCbCompletion(phTransaction);
			return ret;
		}

		/// <summary>
		/// Native hook for network-management messages. It does nothing unless TheClient is set and
		/// at least one target is registered. It always returns BACNET_CB_SEND_SRVC_RESP.
		/// </summary>
		internal unsafe tagBACNET_CB_STATUS ProcHookNetworkEvent(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_NETWORK_MANAGEMENT_MESSAGE* pMessage)
		{
			List<IBACnetClientCaller> registeredTargets = null;
			IBACnetClientCaller target = null;
			BACnetNetworkManagementMessageBase messageBase = null;
			ValueType sourceAddressRescource = null;

			if (TheClient != null)
			{
				// The reception time is taken before any conversion, so every target receives the
				// same timestamp.
				DateTime receptionTime = DateTime.Now;
				
				registeredTargets = GetRegisteredTargets();
				if (registeredTargets != null)
				{
					// The address is stored as a ValueType, which boxes it, and cast back for each
					// call. Each target therefore receives its own copy.
					sourceAddressRescource = BACnetConvertToClr.ConvertBACnetAddress(pSourceAddress);
					messageBase = BACnetConvertToClr.BuildBACnetNetworkManagementMessage(pMessage);
					// If the native message cannot be built into a
					// BACnetNetworkManagementMessageBase, no target is notified.
					if (messageBase != null)
					{
						foreach (IBACnetClientCaller caller in registeredTargets)
						{
							try
							{
								caller.ReceiveNetworkEvent(receptionTime, (BACnetAddress) sourceAddressRescource, messageBase);
							}
							catch (Exception)
							{
							}
						} // end: foreach (IBACnetClientCaller target in registeredTargets)
					} // end: if (messageBase != null)
				}
			}

			return tagBACNET_CB_STATUS.BACNET_CB_SEND_SRVC_RESP;
		}
		#region SetResultData functions
		/// <summary>
		/// Fills the results of a ReadPropertyMultiple reply into the request list, in place. Null
		/// entries are skipped. An entry for PROP_ALL is replaced by one new ReadPropertyCall per
		/// successful item for that object. Any other entry has its existing Result filled from the
		/// matching native item.
		/// </summary>
		internal unsafe void SetReadPropertyCallsData(List<ReadPropertyCall> readPropertyCalls, tagBACNET_READ_RAW_RESULT_LIST* pRequestInfo)
		{
			ReadPropertyCall readPropertyCall = null;
			for (int j = 0; j < readPropertyCalls.Count; ++j)
			{
				readPropertyCall = readPropertyCalls[j];
				if (readPropertyCall != null && (int)readPropertyCall.PropertyId.Value == (int)tagBACNET_PROPERTY_ID.PROP_ALL)
				{
					// Example with the list [A(ALL), B] and j = 0. RemoveAt leaves [B] and j = -1.
					// Two successful items insert at 0 (j becomes 0) and at 1 (j becomes 1),
					// giving [A1, A2, B]. The loop's ++j then moves to B.
					readPropertyCalls.RemoveAt(j--);
					// Every result list whose object type and instance match contributes. Items
					// with opResult 0 add no entry.
					for (uint i = 0; i < pRequestInfo->lstCount; ++i)
						if (pRequestInfo->lstResults[i].objectID.type == (int)readPropertyCall.ObjectId.Type.Value && pRequestInfo->lstResults[i].objectID.instance == (int)readPropertyCall.ObjectId.InstNumber)
							for (int k = 0; k < pRequestInfo->lstResults[i].itemCount; ++k)
								if (pRequestInfo->lstResults[i].items[k].opResult != 0)
								{
									BACnetPropertyBase result = BACnetConvertToClr.InitializeBACnetPropertyBase(readPropertyCall.ObjectId.Type, (BACnetPropertyId)pRequestInfo->lstResults[i].items[k].propertyID);
									BACnetConvertToClr.SetPropertyData((tagBACNET_PROPERTY_ID)pRequestInfo->lstResults[i].items[k].propertyID, &pRequestInfo->lstResults[i].items[k].property, uint.MaxValue, result);
									// Each new entry carries a freshly initialised property built
									// from the item's property id, so the list grows by the number
									// of successful items.
									readPropertyCalls.Insert(++j, new ReadPropertyCall(readPropertyCall.ObjectId, result.PropertyId, result));
								}
				}
				else if (readPropertyCall != null)
				{
					tagBACNET_PROPERTY_CONTENTS* pContent = GetPropertyContent(readPropertyCall.ObjectId, (tagBACNET_PROPERTY_ID)(int)readPropertyCall.PropertyId.Value,
					                                                        pRequestInfo);
					// If no successful item exists for this object and property, Result is left
					// exactly as it was.
					if (pContent != null)
						BACnetConvertToClr.SetPropertyData((tagBACNET_PROPERTY_ID)(int)readPropertyCall.PropertyId.Value, pContent, uint.MaxValue ,readPropertyCall.Result);
				}
			}
		}

		/// <summary>
		/// writePropResults must be flat and in the same order as the nested native lists (each
		/// object's items in turn), with at least one entry per visited item. Otherwise
		/// writePropResults[k++] throws ArgumentOutOfRangeException.
		/// </summary>
		internal unsafe void SetWritePropertyResultData(List<WritePropertyResult> writePropResults, tagBACNET_WRITE_MUL_INFO* writeMultipleInfo, tagBACNET_DEV_OBJ_PROP_REFERENCE* pFirstFailed, BACnetErrorReply errorReply)
		{
			tagBACNET_WRITE_ITEM* pWriteItem;
			tagBACNET_WRITE_LIST* pWrLst;
			int i, j, k = 0;
			WritePropertyResult writePropResult = null;
			BACnetPropertyBase retProp = null;
			for (j = 0; j < writeMultipleInfo->lItems; ++j)
			{
				pWrLst = writeMultipleInfo->pItemList + j;
				for (i = 0; i < pWrLst->lItems; ++i)
				{
					pWriteItem = pWrLst->pItemList + i;
					writePropResult = writePropResults[k++];
					// The first failed item is matched by object type, instance and property id
					// only. That result gets errorReply, and the method returns at once, so later
					// entries keep their prior values.
					if (pFirstFailed != null && pWrLst->objId.type == pFirstFailed->objectIdentifier.type && pWrLst->objId.instance == pFirstFailed->objectIdentifier.instance && pWriteItem->propId == pFirstFailed->propertyIdentifier)
					{
						writePropResult.Error = errorReply;
						return;
					}
					else
					{
						BACnetPropertyId propId = (BACnetPropertyId) pWriteItem->propId;
						retProp = BACnetConvertToClr.InitializeBACnetPropertyBase((BACnetObjectType) pWrLst->objId.type, propId);
						// For each item that did not fail, Result is rebuilt from the value sent
						// in the request, together with its array index. It is not a value read
						// back from the device.
						BACnetConvertToClr.SetPropertyData((tagBACNET_PROPERTY_ID)pWriteItem->propId, &pWriteItem->value, pWriteItem->arrayIndex, retProp);
						writePropResult.Result = retProp;
					}

				}
			}
		}

		/// <summary>
		/// Linear search of the native reply for the first successful item with this object's type
		/// and instance and this property id. It returns a pointer into pRequestInfo's own memory,
		/// so the pointer is valid only while that reply is.
		/// </summary>
		internal unsafe tagBACNET_PROPERTY_CONTENTS* GetPropertyContent(BACnetObjectId objId, tagBACNET_PROPERTY_ID propertyID, tagBACNET_READ_RAW_RESULT_LIST* pRequestInfo)
		{
			tagBACNET_READ_RESULT_ITEM* pRstItem = null;
			uint i = 0;
			tagBACNET_READ_RESULT_LIST* pRstLst;
			tagBACNET_PROPERTY_CONTENTS* retContent = null; 
			bool bGotIt = false;

			for (i = 0; i < pRequestInfo->lstCount; ++i)
			{
				pRstLst = pRequestInfo->lstResults + (int)i;
				if (pRstLst != null && pRstLst->objectID.type == (int)objId.Type.Value && pRstLst->objectID.instance == (int)objId.InstNumber)
				{
					for (int j = 0; j < pRstLst->itemCount; ++j)
					{
						pRstItem = pRstLst->items + j;
						if (pRstItem != null)
						{
							// Items with a matching property but opResult 0 are skipped, so a
							// failed read gives null rather than an error entry.
							if (pRstItem->propertyID == (int)propertyID && pRstItem->opResult != 0)
							{
								retContent = &(pRstItem->property);
								bGotIt = true;
							}
							else
							{
								continue;
							}
							if (bGotIt)
								break;
						}
					}
				}
				// A matching object list without the property does not end the search; later lists
				// for the same object are still examined.
				if (bGotIt)
					break;
			}
			return retContent;
		}
		#endregion SetResultData functions
		internal unsafe void ProcClientUnsubscribeComplete(uint devId, tagBACNET_OBJECT_ID* pObjId, byte bIsUnsubscribeFromEventNotif, tagBACNET_PROPERTY_ID propId, uint index, tagBACNET_STATUS status, void* pUserArg)
		{
		}

		#region Invoke management
		/// <summary>
		/// Registers a caller under a given invoke id. It returns -1 while closing or after the
		/// dictionary is gone. If the id is already present, the id is returned but the existing
		/// caller is kept.
		/// </summary>
		private nint SetInvoke(IntPtr invokeId, IBACnetClientCaller caller)
		{
			IntPtr tmp;
			IntPtr retInvokeId = new IntPtr(-1);
			tmp = retInvokeId;
			if (_isClosing == false)
			{
				if (_invokeDict != null)
				{
					try
					{
						Monitor.Enter(_lockObjectInvokeDict);
						tmp = invokeId;
						if (!_invokeDict.ContainsKey(tmp))
							_invokeDict[tmp] = caller;
					}
					finally
					{
						Monitor.Exit(_lockObjectInvokeDict);
					}
				}
			}

			return tmp;
		}
		/// <summary>
		/// Same as the overload above, except that the id comes from GetInvokeId, which runs while
		/// _lockObjectInvokeDict is held.
		/// </summary>
		private nint SetInvoke(IBACnetClientCaller caller)
		{
			IntPtr tmp;
			IntPtr retInvokeId = new IntPtr(-1);
			tmp = retInvokeId;
			if (_isClosing == false)
			{
				if (_invokeDict != null)
				{
					try
					{
						Monitor.Enter(_lockObjectInvokeDict);
						tmp = GetInvokeId();
						if (!_invokeDict.ContainsKey(tmp))
							_invokeDict[tmp] = caller;
					}
					finally
					{
						Monitor.Exit(_lockObjectInvokeDict);
					}
				}
			}

			return tmp;
		}
		/// <summary>
		/// Removing a key that is not present does nothing, so the file helpers and CancelInvoke
		/// can both call it for the same id.
		/// </summary>
		private void RemoveInvoke(nint key)
		{
			if (_invokeDict != null)
			{
				try
				{
					Monitor.Enter(_lockObjectInvokeDict);
					if (_invokeDict.ContainsKey(key))
					{
						_invokeDict.Remove(key);
					}
				}
				finally
				{
					Monitor.Exit(_lockObjectInvokeDict);
				}
			}
		}

		/// <summary>
		/// Asks the native stack to cancel the request behind the InvokeHelper. It returns true
		/// whenever that call reports OK, even if TheClient is null or no caller was recorded.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool CancelInvoke(IntPtr invoke, [MarshalAs(UnmanagedType.U1)]bool releaseInvokeId)
		{
			IBACnetClientCaller caller = null;
			bool ret = false;

			InvokeHelper* hlp = (InvokeHelper*) invoke.ToPointer();
			tagBACNET_STATUS cntrResult = Module1.BACnetCancelPendingConfirmedRequest(hlp);
			if (cntrResult == tagBACNET_STATUS.BACNET_STATUS_OK)
			{
				if (_theClient != null)
				{
					// The dictionary entry is removed, and the helper optionally freed, only when
					// a caller is registered for this id.
					caller = _theClient.GetCaller(invoke);
					if (caller != null)
					{
						_theClient.RemoveInvoke(invoke);
						if (releaseInvokeId == true)
						{
							InvokeHelper* hlp2 = (InvokeHelper*) hlp;
							if (hlp2 != null)
								FreeInvokeHelper(hlp2);
							hlp2 = null;
						}
					}
				}
				ret = true;
			}
			return ret;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool CancelInvoke(IntPtr invoke)
		{
			// By default the invoke id is released after cancellation, so the handle must not be
			// used again.
			bool retVal = CancelInvoke(invoke, true);
			return retVal;
		}

		/// <summary>
		/// Cancels every pending invoke whose caller is the same object reference. A distinct
		/// object that compares equal does not match.
		/// </summary>
		public static void CancelInvokes(IBACnetClientCaller caller)
		{
			List<IntPtr> keys = null;
			if (_theClient != null)
			{
				if (_theClient._invokeDict != null)
				{
					// The keys are gathered first, and each is then cancelled in a separate loop.
					// Every cancellation removes an entry from _invokeDict.
					keys = new List<IntPtr>();
					foreach (KeyValuePair<IntPtr, IBACnetClientCaller> kvp in _theClient.GetInvokeDict())
					{
						if (ReferenceEquals(kvp.Value, caller))
						{
							IntPtr key = kvp.Key;
							keys.Add(key);
						}
					}

					foreach (IntPtr key in keys)
					{
						CancelInvoke(key);
					}

				}
			}
		}

		/// <summary>
		/// Frees the helper directly. It neither cancels the native request nor removes the id from
		/// _invokeDict.
		/// </summary>
		public static unsafe void ReleaseInvokeId(IntPtr invokeId)
		{
			InvokeHelper* invLoc = (InvokeHelper*) invokeId.ToPointer();
			if (invLoc != null)
				FreeInvokeHelper(invLoc);
		}

		/// <summary>
		/// Selects the read or write release routine. Each removes the id from _invokeDict, frees
		/// the transfer buffers, closes readFile and finally frees the helper.
		/// </summary>
		public static unsafe void ReleaseFileIOInvokeId(IntPtr invokeId, [MarshalAs(UnmanagedType.U1)]bool readFile)
		{
			InvokeHelper* hlp = (InvokeHelper*) invokeId.ToPointer();
			if (readFile)
				FreeFileReadHelper(hlp);
			else
				FreeFileWriteHelper(hlp);
		}
		#endregion Invoke management

		#region FileRoutines ReadFile and WriteFile
		public static IntPtr WriteFile(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId fileId, string file, eBACnetFileAccessMethod accessMethod, uint writeBufferSize)
		{
			// The returned handle should be released with ReleaseFileIOInvokeId(handle, false),
			// the write variant.
			IntPtr ptrInvokeId = new IntPtr(-1);
			return WriteFile(ptrInvokeId, caller, destinationAddress, fileId, file, accessMethod, writeBufferSize);
		}

		public static IntPtr ReadFile(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId fileId, uint fileSize, string outFile, eBACnetFileAccessMethod accessMethod, uint readBufferSize)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			// The returned handle should be released with ReleaseFileIOInvokeId(handle, true), the
			// read variant.
			return ReadFile(ptrInvokeId, caller, destinationAddress, fileId, fileSize, outFile, accessMethod, readBufferSize);
		}
		//Helper methods of ReadFile and WriteFile
		#region Helper methods of ReadFile and WriteFile

		[return: MarshalAs(UnmanagedType.U1)]
		static unsafe bool ContinueWriteFile(InvokeHelper* hlp)
		{
			// Dispatches to the stream or the record continuation by access method. It returns
			// false for a null helper or an unknown method.
			bool success = false;
			LastDirectError = null;
			if (hlp != null)
			{
				switch (hlp->FiIoData.fileAccessMethod)
				{
					case (int)eBACnetFileAccessMethod.eBACnetFileAccessStreamMethod:
						{
							success = ContinueWriteStreamFile(hlp);
							break;
						}
					case (int)eBACnetFileAccessMethod.eBACnetFileAccessRecordMethod:
						{
							success = ContinueWriteRecordFile(hlp);
							break;
						}
				}
			}

			return success;
		}

		static unsafe void FreeFileWriteHelper(InvokeHelper* hlp)
		{
			if (hlp != null)
			{
					
				// The helper's address is the invoke key, so it is removed from _invokeDict before
				// the helper memory is released. Because TheClient is dereferenced, it must be
				// set.
				IntPtr ptrAddr = new IntPtr(hlp);
				TheClient.RemoveInvoke(ptrAddr);

				switch (hlp->FiIoData.fileAccessMethod)
				{
					case (int)eBACnetFileAccessMethod.eBACnetFileAccessStreamMethod:
						{
							Module1.rn(hlp->FiIoData.readWriteFileData.streamData.fileData);
							hlp->FiIoData.readWriteFileData.streamData.fileData = null;
							break;
						}
					case (int)eBACnetFileAccessMethod.eBACnetFileAccessRecordMethod:
						{
							if (hlp->FiIoData.readWriteFileData.recordData.recData != null)
							{
								tagBACNET_OCTET_STRING* tmpRecData = hlp->FiIoData.readWriteFileData.recordData.recData;
								// Each record's value buffer is released and nulled before the
								// recData array itself, for recordCount entries.
								for (uint i = 0; i < hlp->FiIoData.readWriteFileData.recordData.recordCount; ++i)
								{
									if (tmpRecData[i].value != null)
									{
										Module1.rn(tmpRecData[i].value);
										tmpRecData[i].value = null;
									}
								}
								Module1.rn(tmpRecData);
								hlp->FiIoData.readWriteFileData.recordData.recData = null;
							}
							break;
						}
				}

				if (hlp->FiIoData.readFile != null)
				{
					Module1.fclose(hlp->FiIoData.readFile);
					hlp->FiIoData.readFile = null;
				}
				// The helper is freed last, after its buffers and file have been released, because
				// those are reached through hlp.
				FreeInvokeHelper(hlp);
			}
		}

		static unsafe void FreeFileReadHelper(InvokeHelper* hlp)
		{
			if (hlp != null)
			{
				IntPtr ptrAddr = new IntPtr(hlp);
				TheClient.RemoveInvoke(ptrAddr);

				switch (hlp->FiIoData.fileAccessMethod)
				{
						case (int)eBACnetFileAccessMethod.eBACnetFileAccessStreamMethod:
							{
                                // The stream buffer is released only if it is non-null, and it is
                                // nulled afterwards.
                                if (hlp->FiIoData.readWriteFileData.streamData.fileData != null)
                                {
                                    Module1.rn(hlp->FiIoData.readWriteFileData.streamData.fileData);
                                    hlp->FiIoData.readWriteFileData.streamData.fileData = null;
                                }
							    break;
							}
						case (int)eBACnetFileAccessMethod.eBACnetFileAccessRecordMethod:
							{
								if (hlp->FiIoData.readWriteFileData.recordData.recData != null)
								{
									// Only the recData array pointer is released here; each
									// record's value buffer is not freed individually.
									tagBACNET_OCTET_STRING* tmpRecData = hlp->FiIoData.readWriteFileData.recordData.recData;
									Module1.rn(tmpRecData);
									hlp->FiIoData.readWriteFileData.recordData.recData = null;
								}
								break;
							}
				}
				if (hlp->FiIoData.readFile != null)
				{
					Module1.fclose(hlp->FiIoData.readFile);
					hlp->FiIoData.readFile = null;
				}
				FreeInvokeHelper(hlp);
			}
		}

		/// <summary>
		/// Turns two hex characters into one byte, with octet[0] as the high digit and octet[1] as
		/// the low digit. For example, "3F": i = 1 gives 'F', 15 × 1 = 15; i = 0 gives '3', 3 × 16
		/// = 48; the result is 63. Any other character counts as 0.
		/// </summary>
		static unsafe byte ReadRecordFileByte(sbyte* octet)
		{
			byte retByte = 0;
			byte recordByte = 1;
			for (int i = 1; i >= 0; --i)
			{
				byte workByteLoc = 0;
				switch (octet[i])
				{
					case (sbyte) ('1'):
						{
							workByteLoc = 1;
							break;
						}
					case (sbyte) ('2'):
						{
							workByteLoc = 2;
							break;
						}
					case (sbyte) ('3'):
						{
							workByteLoc = 3;
							break;
						}
					case (sbyte) ('4'):
						{
							workByteLoc = 4;
							break;
						}
					case (sbyte) ('5'):
						{
							workByteLoc = 5;
							break;
						}
					case (sbyte) ('6'):
						{
							workByteLoc = 6;
							break;
						}
					case (sbyte) ('7'):
						{
							workByteLoc = 7;
							break;
						}
					case (sbyte) ('8'):
						{
							workByteLoc = 8;
							break;
						}
					case (sbyte) ('9'):
						{
							workByteLoc = 9;
							break;
						}
					case (sbyte) ('0'):
						{
							break;
						}
					case (sbyte) ('A'):
					case (sbyte) ('a'):
						{
							workByteLoc = 10;
							break;
						}
					case (sbyte) ('B'):
					case (sbyte) ('b'):
						{
							workByteLoc = 11;
							break;
						}
					case (sbyte) ('C'):
					case (sbyte) ('c'):
						{
							workByteLoc = 12;
							break;
						}
					case (sbyte) ('D'):
					case (sbyte) ('d'):
						{
							workByteLoc = 13;
							break;
						}
					case (sbyte) ('E'):
					case (sbyte) ('e'):
						{
							workByteLoc = 14;
							break;
						}
					case (sbyte) ('F'):
					case (sbyte) ('f'):
						{
							workByteLoc = 15;
							break;
						}
				}
				// recordByte is 1 and then 16. After the second step it wraps to 0 in a byte, but
				// the loop has already finished.
				retByte += (byte) (workByteLoc * recordByte);
				recordByte = (byte) (recordByte*16);
			}
			return retByte;
		}
		#endregion Helper methods of ReadFile and WriteFile
		#endregion FileRoutines ReadFile and WriteFile

		#region COV, COVProperty, EventInfo, AlarmSummary
		//////////////////////////////////////////////////////////////////////
		////SubscribeCOV
		public static IntPtr SubscribeCOV(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, [MarshalAs(UnmanagedType.U1)]bool subscribe, [MarshalAs(UnmanagedType.U1)]bool issueConfirmed, uint lifetime)
		{
			// subscribe, issueConfirmed and lifetime are passed through unchanged, and the result
			// is the invoke handle from the full overload.
			IntPtr ptrInvokeId = new IntPtr(-1);
			return SubscribeCOV(ptrInvokeId, caller, destinationAddress, objId, subscribe, issueConfirmed, lifetime);
		}

		public static IntPtr SubscribeCOVProperty(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, BACnetPropertyId propId, int arrayIndex, [MarshalAs(UnmanagedType.U1)]bool subscribe, [MarshalAs(UnmanagedType.U1)]bool issueConfirmed, uint lifetime, double? increment)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			// A null increment is passed on as null. No default is applied here.
			return SubscribeCOVProperty(ptrInvokeId, caller, destinationAddress, objId, propId, arrayIndex, subscribe, issueConfirmed, lifetime, increment);
		}


		//////////////////////////////////////////////////////////////////////
		////Acknowledge-/GetEventInfo/-AlarmSummary
		public static IntPtr AcknowledgeAlarm(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, int toState, int procId, BACnetTimeStamp tsEvent, BACnetTimeStamp tsAcknowledge)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return AcknowledgeAlarm(ptrInvokeId, caller, destinationAddress, objId, toState, procId, tsEvent, tsAcknowledge);
		}

		public static IntPtr GetEventInfo(IBACnetClientCaller caller, BACnetAddress destinationAddress, [MarshalAs(UnmanagedType.U1)]bool bGetAllEventInformation)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return GetEventInfo(ptrInvokeId, caller, destinationAddress, bGetAllEventInformation);
		}

		public static IntPtr GetEnrollmentSummary(IBACnetClientCaller caller, BACnetAddress destinationAddress, [MarshalAs(UnmanagedType.U1)]bool bGetAllEnrollmentSummaries)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return GetEnrollmentSummary(ptrInvokeId, caller, destinationAddress, bGetAllEnrollmentSummaries);
		}

		public static IntPtr GetAlarmSummary(IBACnetClientCaller caller, BACnetAddress destinationAddress)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return GetAlarmSummary(ptrInvokeId, caller, destinationAddress);
		}
		#endregion COV, COVProperty, EventInfo, AlarmSummary
		#region ReinitializeDevice, DeviceCommunictionControl, (Backup,Restore)Device, Create/DeleteObject
		//ReinitializeDevice and DeviceCommunicationControl
		public static IntPtr ReinitializeDevice(IBACnetClientCaller caller, BACnetAddress destinationAddress, eBACnetReinitType reinit, BACnetString password)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return ReinitializeDevice(ptrInvokeId, caller, destinationAddress, reinit, password);
		}

		public static IntPtr DeviceCommunicationControl(IBACnetClientCaller caller, BACnetAddress destinationAddress, eBACnetDeviceCommControlType devcommctrl, BACnetString password, uint timeout)
		{
			// Passes (IntPtr)(-1), the same initial invoke id that the other wrappers build with
			// new IntPtr(-1).
			IntPtr ptrRet = DeviceCommunicationControl((System.IntPtr)(-1),
			                                           caller,
			                                           destinationAddress,
			                                           devcommctrl, password,
			                                           timeout);
			return ptrRet;
		}


		public static IntPtr BackupDevice(IBACnetClientCaller caller, uint deviceId, BACnetString password,
		                                  string backupPath)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return BackupDevice(ptrInvokeId, caller, deviceId, password, backupPath);
		}


		public static IntPtr RestoreDevice(IBACnetClientCaller caller, uint deviceId, BACnetString password,
		                                  string backupPath)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return RestoreDevice(ptrInvokeId, caller, deviceId, password, backupPath);
		}

		public static IntPtr CreateObject(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectType objectType, int instNr, BACnetWriteList writePropsList)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);
			return CreateObject(ptrInvokeId, caller, destinationAddress, objectType, instNr,
							   writePropsList);

		}
		public static IntPtr DeleteObject(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId)
		{
			IntPtr ptrInvokeId = new IntPtr(-1);

			return DeleteObject(ptrInvokeId, caller, destinationAddress, objId);

		}
		#endregion ReinitializeDevice, DeviceCommunictionControl, (Backup,Restore)Device, Create/DeleteObject

		#region Register/Unregister target
		/// <summary>
		/// Returns false only when caller or TheClient is null. It returns true even if the caller
		/// was already registered, or if the target list has been dropped by Cleanup.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Register(IBACnetClientCaller caller)
		{
			bool iRetVal = false;
			if (caller != null && TheClient != null)
			{
				TheClient.RegisterTarget(caller);
				iRetVal = true;
			}
			return iRetVal;
		}

		/// <summary>
		/// Returns true whenever both are non-null, whether or not the caller was registered.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Unregister(IBACnetClientCaller caller)
		{
			bool iRetVal = false;
			if (caller != null && TheClient != null)
			{
				TheClient.UnregisterTarget(caller);
				iRetVal = true;
			}
			return iRetVal;
		}
		#endregion Register/Unregister target

		/// <summary>
		/// Removes and frees a native data point, all under the data-point lock. An unknown or
		/// already removed pointer is ignored, so a second call for the same pointer does nothing.
		/// </summary>
		private unsafe void CleanUpDataPoint(IntPtr dataPointPointer)
		{
			try
			{
				Monitor.Enter(_lockObjectRegisteredDatapoints);
				if (_registeredDataPoints != null)
				{
					if (_registeredDataPoints.ContainsKey(dataPointPointer))
					{
						_registeredDataPoints.Remove(dataPointPointer);
						// The pointer is used to release the native RegisteredDataPoint through
						// Module1.delete after the map entry is gone. The local is then nulled.
						RegisteredDataPoint* freePub = (RegisteredDataPoint*)dataPointPointer.ToPointer();
						Module1.delete(freePub, 28);
						freePub = null;
					}
				}
			}
			finally
			{
				Monitor.Exit(_lockObjectRegisteredDatapoints);
			}
		}

		#region Object methods
		#region RegisterTarget, Unregister target
		/// <summary>
		/// The field is read into a local before locking, so a list nulled by Cleanup is simply
		/// skipped. Duplicates, as judged by List.Contains, are not added.
		/// </summary>
		private void RegisterTarget(IBACnetClientCaller caller)
		{
			List<IBACnetClientCaller> tmp = _registeredTargets;
			if (tmp != null && caller != null)
			{
				try
				{
					Monitor.Enter(_lockObjectRegisteredTargets);

					if (tmp.Contains(caller) == false)
						tmp.Add(caller);
				}
				finally
				{
					Monitor.Exit(_lockObjectRegisteredTargets);
				}
			}
		}

		/// <summary>
		/// Any exception raised during removal is swallowed, and the lock is still released in
		/// finally.
		/// </summary>
		private void UnregisterTarget(IBACnetClientCaller caller)
		{
			List<IBACnetClientCaller> tmp = _registeredTargets;
			if (tmp != null && caller != null)
			{
				try
				{
					Monitor.Enter(_lockObjectRegisteredTargets);

					if (tmp.Contains(caller))
						tmp.Remove(caller);
				}
				catch (Exception)
				{
				}
				finally
				{
					Monitor.Exit(_lockObjectRegisteredTargets);
				}
			}
		}
		#endregion RegisterTarget, Unregister target

		/// <summary>
		/// Returns a copy of the targets, or null when the list is null or empty. The hooks treat
		/// null as nobody to notify.
		/// </summary>
		private List<IBACnetClientCaller> GetRegisteredTargets()
		{
			List<IBACnetClientCaller> tmp;
			List<IBACnetClientCaller> retTarget = null;

			tmp = null;
			try
			{
				Monitor.Enter(_lockObjectRegisteredTargets);
				tmp = _registeredTargets;
				if (tmp != null && tmp.Count > 0)
					retTarget = new List<IBACnetClientCaller>(_registeredTargets);
			}
			finally
			{
				Monitor.Exit(_lockObjectRegisteredTargets);
			}

			return retTarget;
		}

		/// <summary>
		/// Returns the caller recorded for an invoke id, or null when the id is unknown or the
		/// dictionary is gone.
		/// </summary>
		private IBACnetClientCaller GetCaller(IntPtr key)
		{
			IBACnetClientCaller retCaller = null;

			retCaller = null;
			if (_invokeDict != null)
			{
				try
				{
					Monitor.Enter(_lockObjectInvokeDict);

					if (_invokeDict.ContainsKey(key))
					{
						retCaller = _invokeDict[key];
					}
				}
				finally
				{
					Monitor.Exit(_lockObjectInvokeDict);
				}
			}

			return retCaller;
		}
		#endregion Object methods

		#region Class constants and variables
		private static bool isInit;
		/// <summary>
		/// Backing field for TheClient. CancelInvoke and CancelInvokes read it directly rather than
		/// through the property.
		/// </summary>
		private static BACnetClient _theClient;
		private static uint _covProcessId;
		#endregion Class constants and variables
	}
}
