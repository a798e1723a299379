using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.CliBACnetWrapper
{
	public partial class BACnetClient
	{
		private const uint ArrayAll = 0xFFFFFFFF;

		/// <summary>
		/// Any negative index maps to ArrayAll. For example, -1 becomes 0xFFFFFFFF, while 3 stays
		/// 3.
		/// </summary>
		private static uint NativeIndex(int arrayIndex)
		{
			return arrayIndex < 0 ? ArrayAll : (uint)arrayIndex;
		}

		/// <summary>
		/// Returns null when no password is given, so no password is passed to the native call.
		/// Otherwise the converted string lives in pString, which the caller owns and must keep
		/// alive through the call.
		/// </summary>
		private static unsafe tagBACNET_STRING* NativePassword(BACnetString password, tagBACNET_STRING* pString)
		{
			if (password == null)
				return null;
			BACnetConverter.ConvertBACnetString(password, pString);
			return pString;
		}

		#region Unconfirmed services
		/// <summary>
		/// The bool result is marshalled as a single byte.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool WhoIs(uint lowLimit, uint highLimit)
		{
			return Ok(Module1.BACnetWhoIs(null, null, lowLimit, highLimit), "WhoIs");
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool WhoHas(BACnetAddress destinationAddress, BACnetObjectId objId)
		{
			tagBACNET_ADDRESS dest;
			tagBACNET_WHO_HAS_PARAM param = new tagBACNET_WHO_HAS_PARAM();
			BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
			BACnetConverter.ConvertBACnetObjectId(objId, &param.objId);
			return Ok(Module1.BACnetWhoHas(null, &dest, ArrayAll, ArrayAll, &param), "WhoHas");
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool WhoHas(BACnetAddress destinationAddress, BACnetString objName)
		{
			tagBACNET_ADDRESS dest;
			tagBACNET_WHO_HAS_PARAM param = new tagBACNET_WHO_HAS_PARAM();
			BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
			param.byName = true;
			BACnetConverter.ConvertBACnetString(objName, &param.objName);
			// The result is kept first, because the converted name is freed afterwards whatever
			// the call returned.
			bool ret = Ok(Module1.BACnetWhoHas(null, &dest, ArrayAll, ArrayAll, &param), "WhoHas");
			BACnetConverter.FreeBACnetString(&param.objName);
			return ret;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool TimeSynchronisation(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetDateTime dateTime)
		{
			tagBACNET_ADDRESS dest;
			tagBACNET_DATE_TIME dt;
			BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
			BACnetConverter.ConvertBACnetDateTime(dateTime, &dt);
			return Ok(Module1.BACnetTimeSynchronization(null, &dest, &dt), "TimeSynchronisation");
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool UtcTimeSynchronisation(IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetDateTime dateTime)
		{
			tagBACNET_ADDRESS dest;
			tagBACNET_DATE_TIME dt;
			BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
			BACnetConverter.ConvertBACnetDateTime(dateTime, &dt);
			return Ok(Module1.BACnetUTCTimeSynchronization(null, &dest, &dt), "UtcTimeSynchronisation");
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool SendNetworkManagementMessage(BACnetAddress destinationAddress, BACnetNetworkManagementMessageBase message)
		{
			// Only virtual link control messages can be sent. Any other message sets
			// LastDirectError and returns false without sending.
			BACnetVirtualLinkControlMessage vlc = message as BACnetVirtualLinkControlMessage;
			if (vlc == null)
			{
				LastDirectError = new BACnetErrorReply("SendNetworkManagementMessage", eBACnetStatus.ERROR_RESPONSE);
				return false;
			}
			tagBACNET_ADDRESS dest;
			tagBACNET_NETWORK_MANAGEMENT_MESSAGE nmm = new tagBACNET_NETWORK_MANAGEMENT_MESSAGE();
			BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
			nmm.type = 0;
			nmm.data.bvllMsg.serviceType = (int)vlc.Type;
			BACnetWriteBroadcastDistributenTableMessage writeBdt = message as BACnetWriteBroadcastDistributenTableMessage;
			if (writeBdt != null)
			{
				nmm.data.bvllMsg.writeBDT.count = (uint)writeBdt.Entries.Count;
				// At least one entry is allocated, so an empty table still gets a block of
				// non-zero size.
				nmm.data.bvllMsg.writeBDT.entries = (tagBACNET_BVLL_BDT_ENTRY*)Module1.malloc((uint)(sizeof(tagBACNET_BVLL_BDT_ENTRY) * Math.Max(1, writeBdt.Entries.Count)));
				for (int i = 0; i < writeBdt.Entries.Count; i++)
					BACnetConverter.ConvertBACnetBroadcastDistributionTableEntry(writeBdt.Entries[i], nmm.data.bvllMsg.writeBDT.entries + i);
			}
			BACnetDeleteForeignDeviceTableEntryMessage deleteFdt = message as BACnetDeleteForeignDeviceTableEntryMessage;
			if (deleteFdt != null)
			{
				// Only four address bytes go into the native entry, the length of an IPv4 address.
				BACnetConverter.ConvertByteArray(deleteFdt.IpAddress.GetAddressBytes(), nmm.data.bvllMsg.deleteFDT.ip, 4);
				nmm.data.bvllMsg.deleteFDT.source_port = deleteFdt.UdpPort;
			}
			bool ret = Ok(Module1.BACnetSendNetworkManagementMessage(null, &dest, &nmm), "SendNetworkManagementMessage");
			// Runs whether or not the send succeeded.
			BACnetConverter.ClearBACnetNetworkManagementMessage(&nmm);
			return ret;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool SetClientDeviceFixSubscribeCovTime(uint deviceInstance, uint hour, uint minute, uint second)
		{
			tagBACNET_TIME time = new tagBACNET_TIME();
			time.hour = (sbyte)hour;
			time.min = (sbyte)minute;
			time.sec = (sbyte)second;
			return Ok(Module1.BACnetSetClientDeviceFixSubscribeCovTime(deviceInstance, &time), "SetClientDeviceFixSubscribeCovTime");
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool DeleteClientDeviceFixSubscribeCovTime(uint deviceInstance)
		{
			return Ok(Module1.BACnetSetClientDeviceFixSubscribeCovTime(deviceInstance, null), "DeleteClientDeviceFixSubscribeCovTime");
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool SubscribeAlarm(uint deviceInstance, uint notificationClass, eBACnetClientSubscribeMode mode)
		{
			// _theClient is read once into a local, so the null check and the later use see the
			// same instance.
			BACnetClient client = _theClient;
			if (client == null)
				return Ok(tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED, "SubscribeAlarm");
			// An unsubscribe request is routed to UnsubscribeAlarm. Every other mode is passed on
			// as its integer value.
			if (mode == eBACnetClientSubscribeMode.SendUnsubscribeReq)
				return UnsubscribeAlarm(deviceInstance, notificationClass);
			return Ok(Module1.BACnetRegisterClientEventNotification(client._customerHandle.ToPointer(), deviceInstance, notificationClass, (int)mode, Fn(SlotClientEvent), null), "SubscribeAlarm");
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool UnsubscribeAlarm(uint deviceInstance, uint notificationClass)
		{
			BACnetClient client = _theClient;
			if (client == null)
				return Ok(tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED, "UnsubscribeAlarm");
			return Ok(Module1.BACnetUnregisterClientEventNotification(client._customerHandle.ToPointer(), deviceInstance, notificationClass), "UnsubscribeAlarm");
		}

		/// <summary>
		/// Registers a value of a device for COV and/or polling; values arrive at valueCallback. Returns the handle, IntPtr.Zero on failure.
		/// </summary>
		public static unsafe IntPtr RegisterDataPoint(uint deviceInstance, BACnetObjectId objId, BACnetPropertyId propId, int index, [MarshalAs(UnmanagedType.U1)] bool subscribeCov, uint lifetime, [MarshalAs(UnmanagedType.U1)] bool poll, uint pollInterval, double increment, eBACnetClientSubscribeMode mode, ClientDataPointValueCallback valueCallback, ClientDeviceConnectionStateCallback stateCallback)
		{
			BACnetClient client = _theClient;
			if (client == null)
			{
				Ok(tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED, "RegisterDataPoint");
				return IntPtr.Zero;
			}
			// The native block serves as the context handed to the native layer, as the key in
			// _registeredDataPoints, and as the handle returned to the caller. It must stay valid
			// until CleanUpDataPoint has run for that key.
			RegisteredDataPoint* pub = (RegisteredDataPoint*)Module1.@new((uint)sizeof(RegisteredDataPoint));
			pub->devId = deviceInstance;
			BACnetConverter.ConvertBACnetObjectId(objId, &pub->objId);
			pub->propId = (tagBACNET_PROPERTY_ID)propId.Value;
			pub->index = NativeIndex(index);
			IntPtr key = new IntPtr(pub);
			// The callbacks are stored before the native registration, so a value or state report
			// that arrives while registering can already be dispatched.
			lock (client._lockObjectRegisteredDatapoints)
			{
				client._registeredDataPoints[key] = Tuple.Create(valueCallback, stateCallback);
			}
			// On failure the entry added above is handed back to CleanUpDataPoint, and IntPtr.Zero
			// is returned.
			if (!Ok(Module1.BACnetRegisterClientDataPoint(client._customerHandle.ToPointer(), deviceInstance, &pub->objId, pub->propId, pub->index, subscribeCov ? (byte)1 : (byte)0, lifetime, poll ? (byte)1 : (byte)0, pollInterval, (float)increment, Fn(SlotClientValue), Fn(SlotDeviceConnectionState), Fn(SlotClientUnsubscribe), pub), "RegisterDataPoint"))
			{
				client.CleanUpDataPoint(key);
				return IntPtr.Zero;
			}
			return key;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool UnregisterDataPoint(IntPtr dataPoint)
		{
			BACnetClient client = _theClient;
			if (client == null || dataPoint == IntPtr.Zero)
				return false;
			// Only the lookup is locked. Handles that were never registered, or were already
			// removed, return false and are never dereferenced.
			lock (client._lockObjectRegisteredDatapoints)
			{
				if (!client._registeredDataPoints.ContainsKey(dataPoint))
					return false;
			}
			RegisteredDataPoint* pub = (RegisteredDataPoint*)dataPoint.ToPointer();
			// The native call reads the fields of pub, so it must run before CleanUpDataPoint.
			bool ret = Ok(Module1.BACnetUnregisterClientDataPoint(client._customerHandle.ToPointer(), pub->devId, &pub->objId, pub->propId, pub->index, 0, 0), "UnregisterDataPoint");
			client.CleanUpDataPoint(dataPoint);
			return ret;
		}
		#endregion Unconfirmed services

		#region Confirmed services
		public static unsafe IntPtr ReadProperty(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, int propId, int arrayIndex)
		{
			return Send(invokeId, caller, null, "ReadProperty", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_READ_INFO info;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &info.objectID);
				info.propertyID = (tagBACNET_PROPERTY_ID)propId;
				info.arrayIndex = NativeIndex(arrayIndex);
				return Module1.BACnetReadProperty(null, &dest, &info, Fn(SlotReadProperty), tr);
			});
		}

		public static unsafe IntPtr ReadAllPropertyDataContents(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, int propId, int arrayIndex)
		{
			return Send(invokeId, caller, null, "ReadAllPropertyDataContents", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_READ_INFO info;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &info.objectID);
				info.propertyID = (tagBACNET_PROPERTY_ID)propId;
				info.arrayIndex = NativeIndex(arrayIndex);
				return Module1.BACnetReadAllPropertyDataContents(null, &dest, &info, Fn(SlotReadProperty), tr);
			});
		}

		/// <summary>
		/// Any call without a Result gets a fresh one before sending, so the reply can fill it in.
		/// Calls are grouped by object id. For example, three calls on two objects give lstCount 2.
		/// </summary>
		public static unsafe IntPtr ReadPropertyMultiple(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, List<ReadPropertyCall> readProps)
		{
			foreach (ReadPropertyCall call in readProps)
				if (call.Result == null)
					call.Result = BACnetConvertToClr.InitializeBACnetPropertyBase(call.ObjectId.Type, call.PropertyId);
			return Send(invokeId, caller, readProps, "ReadPropertyMultiple", tr =>
			{
				Dictionary<BACnetObjectId, List<ReadPropertyCall>> callDict = BACnetClientTools.BuildReadPropertyCallDict(readProps);
				tagBACNET_ADDRESS dest;
				tagBACNET_READ_RAW_RESULT_LIST request;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				request.lstCount = (uint)callDict.Count;
				request.lstResults = (tagBACNET_READ_RESULT_LIST*)Module1.@new((uint)(sizeof(tagBACNET_READ_RESULT_LIST) * Math.Max(1, callDict.Count)));
				int i = 0;
				foreach (KeyValuePair<BACnetObjectId, List<ReadPropertyCall>> kvp in callDict)
				{
					tagBACNET_READ_RESULT_LIST* lst = request.lstResults + i++;
					BACnetConverter.ConvertBACnetObjectId(kvp.Key, &lst->objectID);
					lst->itemCount = kvp.Value.Count;
					lst->items = (tagBACNET_READ_RESULT_ITEM*)Module1.@new((uint)(sizeof(tagBACNET_READ_RESULT_ITEM) * Math.Max(1, kvp.Value.Count)));
					for (int j = 0; j < kvp.Value.Count; j++)
					{
						lst->items[j].propertyID = (int)kvp.Value[j].PropertyId.Value;
						// Every property is requested with ArrayAll.
						lst->items[j].arrayIndex = ArrayAll;
					}
				}
				tagBACNET_STATUS status = Module1.BACnetReadPropertyMultiple(null, &dest, &request, Fn(SlotReadPropertyMultiple), tr);
				// The item lists are freed before the outer list because the outer list holds
				// their pointers. Both are freed whatever status was returned.
				for (i = 0; i < callDict.Count; i++)
					Module1.free(request.lstResults[i].items);
				Module1.free(request.lstResults);
				BACnetClientTools.ClearReadPropertyCallDict(callDict);
				return status;
			});
		}

		public static unsafe IntPtr WriteProperty(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, BACnetPropertyId propId, int index, eBACnetPriorityLevel writePrio, BACnetPropertyContents propContents)
		{
			// objId, propId and index travel with the request as its state.
			return Send(invokeId, caller, new object[] { objId, propId, index }, "WriteProperty", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_OBJECT_ID id;
				tagBACNET_PROPERTY_CONTENTS contents = new tagBACNET_PROPERTY_CONTENTS();
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &id);
				// The converted contents are freed after the call whatever its result.
				BACnetConverter.ConvertBACnetPropertyContents(propContents, &contents);
				tagBACNET_STATUS status = Module1.BACnetWriteProperty(null, &dest, &id, (tagBACNET_PROPERTY_ID)propId.Value, NativeIndex(index), (uint)writePrio, &contents, Fn(SlotWriteProperty), tr);
				BACnetConverter.FreePropertyContents(&contents);
				return status;
			});
		}

		/// <summary>
		/// Scanning the EPICS text into native contents runs under _lockCreateEpics. With writeNull
		/// the literal text "NULL" is scanned, and a null epicsString becomes empty text.
		/// </summary>
		public static unsafe IntPtr WritePropertyEpics(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, BACnetPropertyId propId, int index, eBACnetPriorityLevel writePrio, string epicsString, [MarshalAs(UnmanagedType.U1)] bool writeNull)
		{
			lock (_lockCreateEpics)
			{
				BACnetPropertyDescription description = BACnetConvertToClr.GetPropertyDescription(objId.Type, propId);
				IntPtr text = Marshal.StringToHGlobalAnsi(writeNull ? "NULL" : epicsString ?? string.Empty);
				tagBACNET_PROPERTY_CONTENTS* pContents = null;
				void* pBuffer = null;
				int scanned = Module1.BACnetSScanContents((sbyte*)text, &pContents, description.DataType.Value, 0, &pBuffer, 0, (tagBACNET_PROPERTY_ID)propId.Value);
				Marshal.FreeHGlobal(text);
				// A scan failure returns -1, the same value a failed Send returns, with
				// LastDirectError set.
				if (scanned < 0)
				{
					BACnetConverter.FreePropertyContents(pContents);
					Module1.free(pContents);
					LastDirectError = new BACnetErrorReply("WritePropertyEpics", eBACnetStatus.ERROR_RESPONSE);
					return new IntPtr(-1);
				}
				IntPtr contents = new IntPtr(pContents);
				IntPtr ret = Send(invokeId, caller, new object[] { objId, propId, index }, "WritePropertyEpics", tr =>
				{
					tagBACNET_ADDRESS dest;
					tagBACNET_OBJECT_ID id;
					BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
					BACnetConverter.ConvertBACnetObjectId(objId, &id);
					return Module1.BACnetWriteProperty(null, &dest, &id, (tagBACNET_PROPERTY_ID)propId.Value, NativeIndex(index), (uint)writePrio, (tagBACNET_PROPERTY_CONTENTS*)contents, Fn(SlotWriteProperty), tr);
				});
				// The scanned contents are freed once Send has returned, whatever its result.
				BACnetConverter.FreePropertyContents(pContents);
				Module1.free(pContents);
				return ret;
			}
		}

		/// <summary>
		/// Sends exactly one object (lItems = 1) with all of its write items. The native info block
		/// is passed to Send as its state, so it must outlive this method. It is freed here only
		/// when Send returned -1.
		/// </summary>
		public static unsafe IntPtr WritePropertyMultiple(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetWriteList writeList)
		{
			tagBACNET_WRITE_MUL_INFO* info = (tagBACNET_WRITE_MUL_INFO*)Module1.@new((uint)sizeof(tagBACNET_WRITE_MUL_INFO));
			info->lItems = 1;
			info->pItemList = (tagBACNET_WRITE_LIST*)Module1.@new((uint)sizeof(tagBACNET_WRITE_LIST));
			BACnetConverter.ConvertBACnetObjectId(writeList.ObjectId, &info->pItemList->objId);
			info->pItemList->lItems = writeList.WriteItems.Count;
			info->pItemList->pItemList = (tagBACNET_WRITE_ITEM*)Module1.@new((uint)(sizeof(tagBACNET_WRITE_ITEM) * Math.Max(1, writeList.WriteItems.Count)));
			for (int i = 0; i < writeList.WriteItems.Count; i++)
			{
				BACnetWriteItem item = writeList.WriteItems[i];
				tagBACNET_WRITE_ITEM* pItem = info->pItemList->pItemList + i;
				pItem->propId = (int)item.PropertyId.Value;
				pItem->arrayIndex = NativeIndex(item.Index);
				pItem->priority = item.Priority;
				pItem->value = new tagBACNET_PROPERTY_CONTENTS();
				// Items whose Value is not BACnetPropertyContents keep the zero-initialized
				// contents set above.
				BACnetPropertyContents contents = item.Value as BACnetPropertyContents;
				if (contents != null)
					BACnetConverter.ConvertBACnetPropertyContents(contents, &pItem->value);
			}
			IntPtr pInfo = new IntPtr(info);
			IntPtr ret = Send(invokeId, caller, pInfo, "WritePropertyMultiple", tr =>
			{
				tagBACNET_ADDRESS dest;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				return Module1.BACnetWritePropertyMultiple(null, &dest, (tagBACNET_WRITE_MUL_INFO*)pInfo, Fn(SlotWritePropertyMultiple), tr);
			});
			if (ret == new IntPtr(-1))
				FreeWriteMultipleInfo(info);
			return ret;
		}

		/// <summary>
		/// Frees the innermost blocks first, because the outer blocks hold the only pointers to
		/// them.
		/// </summary>
		internal static unsafe void FreeWriteMultipleInfo(tagBACNET_WRITE_MUL_INFO* info)
		{
			for (int i = 0; i < info->lItems; i++)
			{
				for (int j = 0; j < info->pItemList[i].lItems; j++)
					BACnetConverter.FreePropertyContents(&info->pItemList[i].pItemList[j].value);
				Module1.free(info->pItemList[i].pItemList);
			}
			Module1.free(info->pItemList);
			Module1.free(info);
		}

		public static unsafe IntPtr ReadRange(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, BACnetPropertyId propId, int arrayIndex, BACnetReadRangeRange range)
		{
			// A by-position range passes 1 with its RefIndex and Count. Any other range type,
			// including null, passes 0 with both values 0.
			BACnetReadRangeByPosition byPosition = range as BACnetReadRangeByPosition;
			return Send(invokeId, caller, objId, "ReadRange", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_OBJECT_ID id;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &id);
				return Module1.BACnetReadRange(null, &dest, &id, (tagBACNET_PROPERTY_ID)propId.Value, NativeIndex(arrayIndex), byPosition != null ? 1 : 0, byPosition != null ? byPosition.RefIndex : 0, byPosition != null ? byPosition.Count : 0, Fn(SlotReadRange), tr);
			});
		}

		public static unsafe IntPtr SetLifeSafetyOperation(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, eBACnetLifeSafetyOperation requestedLifeSafetyOperation)
		{
			return Send(invokeId, caller, new object[] { requestedLifeSafetyOperation, objId }, "SetLifeSafetyOperation", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_OBJECT_ID id;
				// The requesting source is always the fixed text "BACnetClient".
				tagBACNET_STRING source = new tagBACNET_STRING();
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &id);
				BACnetConverter.ConvertBACnetString(new BACnetString("BACnetClient"), &source);
				tagBACNET_STATUS status = Module1.BACnetLifeSafetyOperation(null, &dest, ProcessId, &source, (int)requestedLifeSafetyOperation, &id, Fn(SlotLifeSafety), tr);
				BACnetConverter.FreeBACnetString(&source);
				return status;
			});
		}

		public static unsafe IntPtr SubscribeCOV(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, [MarshalAs(UnmanagedType.U1)] bool subscribe, [MarshalAs(UnmanagedType.U1)] bool issueConfirmed, uint lifetime)
		{
			return Send(invokeId, caller, subscribe, "SubscribeCOV", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_OBJECT_ID id;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &id);
				// The byte passed is the inverse of subscribe: 0 when subscribing and 1 when not.
				return Module1.BACnetSubscribeCOV(null, &dest, ProcessId, &id, subscribe ? (byte)0 : (byte)1, issueConfirmed ? (byte)1 : (byte)0, lifetime, Fn(SlotCov), tr);
			});
		}

		public static unsafe IntPtr SubscribeCOVProperty(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, BACnetPropertyId propId, int arrayIndex, [MarshalAs(UnmanagedType.U1)] bool subscribe, [MarshalAs(UnmanagedType.U1)] bool issueConfirmed, uint lifetime, double? increment)
		{
			return Send(invokeId, caller, subscribe, "SubscribeCOVProperty", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_OBJECT_ID id;
				// The increment pointer is passed only when a value was given. Otherwise null is
				// passed, and inc is never read.
				float inc = increment.HasValue ? (float)increment.Value : 0;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &id);
				return Module1.BACnetSubscribeCOVProperty(null, &dest, ProcessId, &id, subscribe ? (byte)0 : (byte)1, issueConfirmed ? (byte)1 : (byte)0, lifetime, (tagBACNET_PROPERTY_ID)propId.Value, NativeIndex(arrayIndex), increment.HasValue ? &inc : null, Fn(SlotCovProperty), tr);
			});
		}

		/// <summary>
		/// The subscriber process identifier of this client's COV subscriptions.
		/// </summary>
		private static uint ProcessId
		{
			// The process id is taken lazily and cached. Zero marks the value as not yet set.
			get
			{
				if (_covProcessId == 0)
					_covProcessId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
				return _covProcessId;
			}
		}

		public static unsafe IntPtr AcknowledgeAlarm(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId, int toState, int procId, BACnetTimeStamp tsEvent, BACnetTimeStamp tsAcknowledge)
		{
			// procId is cast to uint, so negative values wrap. For example, -1 becomes 4294967295.
			return Send(invokeId, caller, new object[] { objId, toState, procId, tsEvent }, "AcknowledgeAlarm", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_OBJECT_ID id;
				tagBACNET_TIME_STAMP eventStamp = new tagBACNET_TIME_STAMP(), ackStamp = new tagBACNET_TIME_STAMP();
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &id);
				BACnetConverter.ConvertBACnetTimeStamp(tsEvent, &eventStamp);
				BACnetConverter.ConvertBACnetTimeStamp(tsAcknowledge, &ackStamp);
				// The ANSI source text is freed after the call whatever its result.
				IntPtr source = Marshal.StringToHGlobalAnsi("BACnetClient");
				tagBACNET_STATUS status = Module1.BACnetAcknowledgeAlarm(null, &dest, (uint)procId, &id, toState, &eventStamp, (sbyte*)source, &ackStamp, Fn(SlotAcknowledgeAlarm), tr);
				Marshal.FreeHGlobal(source);
				return status;
			});
		}

		public static unsafe IntPtr GetEventInfo(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, [MarshalAs(UnmanagedType.U1)] bool bGetAllEventInformation)
		{
			return Send(invokeId, caller, null, "GetEventInfo", tr =>
			{
				tagBACNET_ADDRESS dest;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				return Module1.BACnetGetEventInformation(null, &dest, null, Fn(SlotEventInfo), tr);
			});
		}

		public static unsafe IntPtr GetEnrollmentSummary(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, [MarshalAs(UnmanagedType.U1)] bool bGetAllEnrollmentSummaries)
		{
			return Send(invokeId, caller, null, "GetEnrollmentSummary", tr =>
			{
				tagBACNET_ADDRESS dest;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				return Module1.BACnetGetEnrollmentSummary(null, &dest, bGetAllEnrollmentSummaries ? 0 : 2, bGetAllEnrollmentSummaries ? -1 : 4, Fn(SlotEnrollmentSummary), tr);
			});
		}

		public static unsafe IntPtr GetAlarmSummary(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress)
		{
			return Send(invokeId, caller, null, "GetAlarmSummary", tr =>
			{
				tagBACNET_ADDRESS dest;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				return Module1.BACnetGetAlarmSummary(null, &dest, Fn(SlotAlarmSummary), tr);
			});
		}

		public static unsafe IntPtr ReinitializeDevice(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, eBACnetReinitType reinit, BACnetString password)
		{
			return Send(invokeId, caller, null, "ReinitializeDevice", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_STRING pwd = new tagBACNET_STRING();
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				tagBACNET_STATUS status = Module1.BACnetReinitializeDevice(null, &dest, (int)reinit, NativePassword(password, &pwd), Fn(SlotReinit), tr);
				BACnetConverter.FreeBACnetString(&pwd);
				return status;
			});
		}

		public static unsafe IntPtr DeviceCommunicationControl(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, eBACnetDeviceCommControlType devcommctrl, BACnetString password, uint timeout)
		{
			return Send(invokeId, caller, null, "DeviceCommunicationControl", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_STRING pwd = new tagBACNET_STRING();
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				tagBACNET_STATUS status = Module1.BACnetDeviceCommControl(null, &dest, timeout, (int)devcommctrl, NativePassword(password, &pwd), Fn(SlotDeviceCommControl), tr);
				BACnetConverter.FreeBACnetString(&pwd);
				return status;
			});
		}

		public static unsafe IntPtr BackupDevice(IntPtr invokeId, IBACnetClientCaller caller, uint deviceId, BACnetString password, string backupPath)
		{
			return BackupRestore(invokeId, caller, deviceId, password, backupPath, true);
		}

		public static unsafe IntPtr RestoreDevice(IntPtr invokeId, IBACnetClientCaller caller, uint deviceId, BACnetString password, string backupPath)
		{
			return BackupRestore(invokeId, caller, deviceId, password, backupPath, false);
		}

		/// <summary>
		/// The device is addressed by its instance number only; no address is converted here. The
		/// path and password buffers are freed after the call whatever its result.
		/// </summary>
		private static unsafe IntPtr BackupRestore(IntPtr invokeId, IBACnetClientCaller caller, uint deviceId, BACnetString password, string backupPath, bool backup)
		{
			return Send(invokeId, caller, null, backup ? "BackupDevice" : "RestoreDevice", tr =>
			{
				tagBACNET_STRING pwd = new tagBACNET_STRING();
				IntPtr path = Marshal.StringToHGlobalAnsi(backupPath ?? string.Empty);
				tagBACNET_STRING* pPwd = NativePassword(password, &pwd);
				tagBACNET_STATUS status = backup
					? Module1.BACnetBackupBACnetDevice(deviceId, pPwd, (sbyte*)path, Fn(SlotBackupRestoreProgress), tr)
					: Module1.BACnetRestoreBACnetDevice(deviceId, pPwd, (sbyte*)path, Fn(SlotBackupRestoreProgress), tr);
				Marshal.FreeHGlobal(path);
				BACnetConverter.FreeBACnetString(&pwd);
				return status;
			});
		}

		public static unsafe IntPtr CreateObject(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectType objectType, int instNr, BACnetWriteList writePropsList)
		{
			return Send(invokeId, caller, null, "CreateObject", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_OBJECT_ID id;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				id.type = (int)objectType.Value;
				id.instance = instNr;
				// A null write list sends no initial values. The array still holds at least one
				// element, so its size is never zero.
				int count = writePropsList != null ? writePropsList.WriteItems.Count : 0;
				tagBACNET_PROPERTY_VALUE* values = (tagBACNET_PROPERTY_VALUE*)Module1.@new((uint)(sizeof(tagBACNET_PROPERTY_VALUE) * Math.Max(1, count)));
				for (int i = 0; i < count; i++)
				{
					BACnetWriteItem item = writePropsList.WriteItems[i];
					values[i].propertyID = (int)item.PropertyId.Value;
					values[i].arrayIndex = NativeIndex(item.Index);
					values[i].priority = item.Priority;
					values[i].value = new tagBACNET_PROPERTY_CONTENTS();
					BACnetPropertyContents contents = item.Value as BACnetPropertyContents;
					if (contents != null)
						BACnetConverter.ConvertBACnetPropertyContents(contents, &values[i].value);
				}
				tagBACNET_STATUS status = Module1.BACnetCreateObject(null, &dest, &id, values, (uint)count, Fn(SlotCreateObject), tr);
				// Each item's contents are freed before the array that holds them.
				for (int i = 0; i < count; i++)
					BACnetConverter.FreePropertyContents(&values[i].value);
				Module1.free(values);
				return status;
			});
		}

		public static unsafe IntPtr DeleteObject(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId objId)
		{
			return Send(invokeId, caller, null, "DeleteObject", tr =>
			{
				tagBACNET_ADDRESS dest;
				tagBACNET_OBJECT_ID id;
				BACnetConverter.ConvertBACnetAddress(destinationAddress, &dest);
				BACnetConverter.ConvertBACnetObjectId(objId, &id);
				return Module1.BACnetDeleteObject(null, &dest, &id, Fn(SlotDeleteObject), tr);
			});
		}
		#endregion Confirmed services

		#region Files
		/// <summary>
		/// Writes the local file to the device's file object in blocks of writeBufferSize (stream access) or as
		/// records of hexadecimal text lines (record access).
		/// </summary>
		public static unsafe IntPtr WriteFile(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId fileId, string file, eBACnetFileAccessMethod accessMethod, uint writeBufferSize)
		{
			// The local file is opened before anything else. Each early exit below closes it or
			// leaves it with the invoke helper.
			IntPtr fileName = Marshal.StringToHGlobalAnsi(file ?? string.Empty), mode = Marshal.StringToHGlobalAnsi("rb");
			_iobuf* readFile = Module1.fopen((sbyte*)fileName, (sbyte*)mode);
			Marshal.FreeHGlobal(fileName);
			Marshal.FreeHGlobal(mode);
			if (readFile == null)
			{
				LastDirectError = new BACnetErrorReply("WriteFile", eBACnetStatus.ERROR_RESPONSE);
				return new IntPtr(-1);
			}
			BACnetClient client = _theClient;
			if (client == null)
			{
				Module1.fclose(readFile);
				return Send(invokeId, caller, null, "WriteFile", null);
			}
			// An invoke id of -1 asks for a new helper to be allocated here.
			if (invokeId == new IntPtr(-1))
				invokeId = GetInvokeId();
			InvokeHelper* hlp = (InvokeHelper*)invokeId.ToPointer();
			hlp->FiIoData.fileAccessMethod = (int)accessMethod;
			hlp->FiIoData.readFile = readFile;
			// A buffer size of 0 means 1024 bytes per block.
			hlp->FiIoData.bufferSize = writeBufferSize == 0 ? 1024 : writeBufferSize;
			hlp->FiIoData.fileSize = (uint)Module1.filelength(readFile);
			hlp->FiIoData.position = 0;
			BACnetConverter.ConvertBACnetAddress(destinationAddress, &hlp->FiIoData.destination);
			BACnetConverter.ConvertBACnetObjectId(fileId, &hlp->FiIoData.fileId);
			// The caller is registered before the first block is sent, so the reply to that block
			// can find it. If that first send fails, the registration is removed and -1 is
			// returned.
			client.SetInvoke(invokeId, caller);
			if (!ContinueWriteFile(hlp))
			{
				client.RemoveInvoke(invokeId);
				return new IntPtr(-1);
			}
			return invokeId;
		}

		/// <summary>
		/// In stream access, position counts bytes. The block buffer is allocated on the first call
		/// and reused for every later block.
		/// </summary>
		static unsafe bool ContinueWriteStreamFile(InvokeHelper* hlp)
		{
			if (hlp->FiIoData.readWriteFileData.streamData.fileData == null)
				hlp->FiIoData.readWriteFileData.streamData.fileData = (byte*)Module1.@new(hlp->FiIoData.bufferSize);
			uint length = Module1.fread(hlp->FiIoData.readWriteFileData.streamData.fileData, 1, hlp->FiIoData.bufferSize, hlp->FiIoData.readFile);
			// The block is written at the offset it had before this read, and position then moves
			// on by the bytes actually read. At end of file fread returns fewer bytes, or none.
			int start = hlp->FiIoData.position;
			hlp->FiIoData.position += (int)length;
			return Ok(Module1.BACnetWriteFile(null, &hlp->FiIoData.destination, &hlp->FiIoData.fileId, start, length, hlp->FiIoData.readWriteFileData.streamData.fileData, 0, Fn(SlotWriteFile), hlp), "WriteFile");
		}

		/// <summary>
		/// Each call sends one line of the local file as one record of bytes. The text is read as
		/// pairs of hexadecimal digits, with CR dropped and LF ending the line. A line is read up
		/// to bufferSize * 2 characters. With bufferSize 1024 that is at most 2048 characters,
		/// giving a record of 1024 bytes. The rest of a longer line is read by the next call as a
		/// new record.
		/// </summary>
		static unsafe bool ContinueWriteRecordFile(InvokeHelper* hlp)
		{
			byte[] line = new byte[hlp->FiIoData.bufferSize * 2];
			int count = 0;
			byte c;
			while (count < line.Length && Module1.fread(&c, 1, 1, hlp->FiIoData.readFile) == 1 && c != (byte)'\n')
				if (c != (byte)'\r')
					line[count++] = c;
			byte* record = (byte*)Module1.@new((uint)count / 2 + 1);
			fixed (byte* pLine = line)
			{
				// A trailing odd digit has no partner, so it is not converted. Five characters
				// give two bytes.
				for (int i = 0; i + 1 < count; i += 2)
					record[i / 2] = ReadRecordFileByte((sbyte*)pLine + i);
			}
			// In record access, position counts records rather than bytes, so it advances by one
			// for each line.
			int start = hlp->FiIoData.position++;
			tagBACNET_STATUS status = Module1.BACnetWriteFile(null, &hlp->FiIoData.destination, &hlp->FiIoData.fileId, start, (uint)count / 2, record, 1, Fn(SlotWriteFile), hlp);
			Module1.free(record);
			return Ok(status, "WriteFile");
		}

		/// <summary>
		/// Reads the device's file object into outFile in blocks of readBufferSize (stream access only).
		/// </summary>
		public static unsafe IntPtr ReadFile(IntPtr invokeId, IBACnetClientCaller caller, BACnetAddress destinationAddress, BACnetObjectId fileId, uint fileSize, string outFile, eBACnetFileAccessMethod accessMethod, uint readBufferSize)
		{
			IntPtr fileName = Marshal.StringToHGlobalAnsi(outFile ?? string.Empty), mode = Marshal.StringToHGlobalAnsi("wb");
			_iobuf* writeFile = Module1.fopen((sbyte*)fileName, (sbyte*)mode);
			Marshal.FreeHGlobal(fileName);
			Marshal.FreeHGlobal(mode);
			if (writeFile == null)
			{
				LastDirectError = new BACnetErrorReply("ReadFile", eBACnetStatus.ERROR_RESPONSE);
				return new IntPtr(-1);
			}
			IntPtr id = invokeId == new IntPtr(-1) ? GetInvokeId() : invokeId;
			InvokeHelper* hlp = (InvokeHelper*)id.ToPointer();
			hlp->FiIoData.fileAccessMethod = (int)accessMethod;
			// For reads, the readFile field holds the local output file.
			hlp->FiIoData.readFile = writeFile;
			hlp->FiIoData.bufferSize = readBufferSize == 0 ? 1024 : readBufferSize;
			hlp->FiIoData.fileSize = fileSize;
			BACnetConverter.ConvertBACnetAddress(destinationAddress, &hlp->FiIoData.destination);
			BACnetConverter.ConvertBACnetObjectId(fileId, &hlp->FiIoData.fileId);
			IntPtr ret = Send(id, caller, null, "ReadFile", tr => ContinueReadFile((InvokeHelper*)tr));
			// On failure the output file is closed, and the field is cleared so no later step uses
			// the closed handle.
			if (ret == new IntPtr(-1))
			{
				Module1.fclose(writeFile);
				hlp->FiIoData.readFile = null;
			}
			return ret;
		}

		static unsafe tagBACNET_STATUS ContinueReadFile(InvokeHelper* hlp)
		{
			// Record access is flagged with 1 and stream access with 0. Each request starts at the
			// current position and asks for bufferSize.
			return Module1.BACnetReadFile(null, &hlp->FiIoData.destination, &hlp->FiIoData.fileId, hlp->FiIoData.position, hlp->FiIoData.bufferSize, hlp->FiIoData.fileAccessMethod == (int)eBACnetFileAccessMethod.eBACnetFileAccessRecordMethod ? (byte)1 : (byte)0, Fn(SlotReadFile), hlp);
		}
		#endregion Files
	}
}
