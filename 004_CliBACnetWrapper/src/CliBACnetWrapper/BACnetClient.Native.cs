using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SolreZo.BACnet.BACnetBaseLibrary;

[assembly: InternalsVisibleTo("CliWrapper.Tests")]

namespace SolreZo.BACnet.CliBACnetWrapper
{
	public delegate void ClientDataPointValueCallback(uint devId, BACnetObjectId objId, BACnetPropertyBase prop, BACnetErrorReply err, bool valuePolled);

	public delegate void ClientDeviceConnectionStateCallback(uint devId, uint commState);

	/// <summary>
	/// The callback table handed to the stack: per callback the GCHandle of the delegate and its function pointer,
	/// then the GCHandle of the bound client.
	/// </summary>
	internal unsafe struct NativeCallbackHolder
	{
		/// <summary>
		/// Slot i uses two longs: 2*i holds the GCHandle of the delegate and 2*i+1 holds its
		/// function pointer. For example, SlotIAm (8) uses entries 16 and 17.
		/// </summary>
		public fixed long slots[60];
		public IntPtr client;
	}

	internal unsafe struct StreamFileData
	{
		public byte* fileData;
	}

	internal unsafe struct RecordFileData
	{
		public tagBACNET_OCTET_STRING* recData;
		public uint recordCount;
	}

	internal struct ReadWriteFileData
	{
		public StreamFileData streamData;
		public RecordFileData recordData;
	}

	internal unsafe struct FileIoData
	{
		public int fileAccessMethod;
		public _iobuf* readFile;
		public ReadWriteFileData readWriteFileData;
		public tagBACNET_ADDRESS destination;
		public tagBACNET_OBJECT_ID fileId;
		public int position;
		public uint bufferSize;
		public uint fileSize;
	}

	/// <summary>
	/// The invoke id: the transaction handle given to the stack, with the file transfer state and the request's managed context.
	/// </summary>
	internal unsafe struct InvokeHelper
	{
		public FileIoData FiIoData;
		public IntPtr context;
	}

	internal struct RegisteredDataPoint
	{
		public uint devId;
		public tagBACNET_OBJECT_ID objId;
		public tagBACNET_PROPERTY_ID propId;
		public uint index;
	}

	internal unsafe delegate tagBACNET_STATUS NativeRequest(void* phTransaction);

	public partial class BACnetClient
	{
		/// <summary>
		/// These indices must follow the order of the callbacks array in BindCallbacks, because
		/// slot i receives callbacks[i]. SlotCount of 30 fills all 60 longs of the holder, two per
		/// slot.
		/// </summary>
		private const int SlotBackupRestoreProgress = 0, SlotDeviceConnectionState = 1, SlotClientValue = 2, SlotClientEvent = 3,
			SlotEventInfo = 4, SlotEnrollmentSummary = 5, SlotAlarmSummary = 6, SlotClientUnsubscribe = 7, SlotIAm = 8, SlotIHave = 9,
			SlotConfCov = 10, SlotUnconfEvent = 11, SlotConfEvent = 12, SlotUnconfCov = 13, SlotReadProperty = 14, SlotWriteProperty = 15,
			SlotWritePropertyMultiple = 16, SlotWriteFile = 17, SlotReadFile = 18, SlotCov = 19, SlotCovProperty = 20, SlotReinit = 21,
			SlotDeviceCommControl = 22, SlotReadPropertyMultiple = 23, SlotReadRange = 24, SlotLifeSafety = 25, SlotAcknowledgeAlarm = 26,
			SlotCreateObject = 27, SlotDeleteObject = 28, SlotNetworkEvent = 29, SlotCount = 30;

		private static readonly unsafe NativeCallbackHolder* _callbackHolder = NewHolder();
		private static unsafe tagBACNET_CLI_INIT* _pCliInit;
		private static readonly List<IntPtr> _cliInitStrings = new List<IntPtr>();

		private static unsafe NativeCallbackHolder* NewHolder()
		{
			NativeCallbackHolder* nh = (NativeCallbackHolder*)Module1.@new((uint)sizeof(NativeCallbackHolder));
			*nh = default(NativeCallbackHolder);
			return nh;
		}

		private static unsafe void* Fn(int slot)
		{
			// Reads the function pointer half of the slot. SlotIAm (8) reads slots[17].
			return (void*)_callbackHolder->slots[2 * slot + 1];
		}

		/// <summary>
		/// Binds the callback delegates of the client to the holder, after releasing those of the client bound before.
		/// </summary>
		internal static unsafe void BindCallbacks(NativeCallbackHolder* nh, BACnetClient client)
		{
			// The old client is disposed before its delegate handles are freed, so its callbacks
			// stay callable while Dispose runs.
			if (nh->client != IntPtr.Zero)
			{
				GCHandle old = GCHandle.FromIntPtr(nh->client);
				IDisposable idisposable = old.Target as IDisposable;
				if (idisposable != null)
					idisposable.Dispose();
				for (int i = 0; i < SlotCount; i++)
				{
					if (nh->slots[2 * i] != 0)
						GCHandle.FromIntPtr(new IntPtr(nh->slots[2 * i])).Free();
					nh->slots[2 * i] = 0;
					nh->slots[2 * i + 1] = 0;
				}
				old.Free();
				nh->client = IntPtr.Zero;
			}
			// A null client only releases the previous binding. InitializeClient relies on this
			// after a failed init.
			if (client == null)
				return;
			nh->client = GCHandle.ToIntPtr(GCHandle.Alloc(client));
			Delegate[] callbacks =
			{
				new BackupRestoreProgressCallbackDelegate(client.ProcBackupRestoreProgressCallback),
				new DeviceConnectionStateChangedDelegate(client.ProcDeviceConnectionStateChanged),
				new ClientValueCallbackDelegate(client.ProcClientValueCallback),
				new ClientEventDelegate(client.ProcClientEvent),
				new ClientEventInfoCompleteDelegate(client.ProcClientEventInfoComplete),
				new ClientEnrlSummCompleteDelegate(client.ProcClientEnrlSummComplete),
				new ClientAlarmSummCompleteDelegate(client.ProcClientAlarmSummComplete),
				new ClientUnsubscribeCompleteDelegate(client.ProcClientUnsubscribeComplete),
				new IAmReplyDelegate(client.ProcHookIamReply),
				new IHaveReplyDelegate(client.ProcHookIHaveReply),
				new ConfCovMessageDelegate(client.ProcHookConfCovMessage),
				new UnconfEventNotificationDelegate(client.ProcHookUnconfEventNotification),
				new ConfEventNotificationDelegate(client.ProcHookConfEventNotification),
				new UnconfCovMessageDelegate(client.ProcHookUnconfCovMessage),
				new ReadPropertyCompleteDelegate(client.ProcReadPropertyComplete),
				new WritePropertyCompleteDelegate(client.ProcWritePropertyComplete),
				new WritePropertyMultipleCompleteDelegate(client.ProcWritePropertyMultipleComplete),
				new WriteFileInfoReplyDelegate(client.ProcWriteFileInfoReply),
				new ReadFileInfoReplyDelegate(client.ProcReadFileInfoReply),
				new SimpleAckCovCompleteDelegate(client.ProcSimpleAckCovComplete),
				new SimpleAckCovPropertyCompleteDelegate(client.ProcSimpleAckCovPropertyComplete),
				new SimpleAckReinitDeviceCompleteDelegate(client.ProcSimpleAckReinitDeviceComplete),
				new SimpleAckDeviceCommControlCompleteDelegate(client.ProcSimpleAckDeviceCommControlComplete),
				new ReadPropertyMultipleCompleteDelegate(client.ProcReadPropertyMultipleComplete),
				new ReadRangeCompleteDelegate(client.ProcReadRangeComplete),
				new SimpleAckLifeSafetyOperationCompleteDelegate(client.ProcSimpleAckLifeSafetyOperationComplete),
				new SimpleAckAcknowledgeAlarmCompleteDelegate(client.ProcSimpleAckAcknowledgeAlarmComplete),
				new CreateObjectCompleteDelegate(client.ProcCreateObjectComplete),
				new DeleteObjectCompleteDelegate(client.ProcDeleteObjectComplete),
				new NetworkEventDelegate(client.ProcHookNetworkEvent)
			};
			for (int i = 0; i < SlotCount; i++)
			{
				// The GCHandle keeps the delegate from being collected. The function pointer in
				// the next entry works only while that delegate is alive.
				nh->slots[2 * i] = GCHandle.ToIntPtr(GCHandle.Alloc(callbacks[i])).ToInt64();
				nh->slots[2 * i + 1] = Marshal.GetFunctionPointerForDelegate(callbacks[i]).ToInt64();
			}
		}

		#region Invoke ids
		public static unsafe IntPtr GetInvokeId()
		{
			// The zeroed helper's address serves as the invoke id. FreeInvokeHelper releases it.
			InvokeHelper* hlp = (InvokeHelper*)Module1.@new((uint)sizeof(InvokeHelper));
			*hlp = default(InvokeHelper);
			return new IntPtr(hlp);
		}

		/// <summary>
		/// Frees an invoke id: cancels its request at the stack if still pending, forgets its caller and context.
		/// </summary>
		internal static unsafe void FreeInvokeHelper(InvokeHelper* hlp)
		{
			if (hlp == null)
				return;
			// The helper's address is the stack's transaction handle, so the pending request is
			// cancelled before the memory is deleted.
			Module1.BACnetCancelPendingConfirmedRequest(hlp);
			BACnetClient client = _theClient;
			if (client != null)
				client.RemoveInvoke(new IntPtr(hlp));
			if (hlp->context != IntPtr.Zero)
				GCHandle.FromIntPtr(hlp->context).Free();
			hlp->context = IntPtr.Zero;
			Module1.delete(hlp, (uint)sizeof(InvokeHelper));
		}

		private static unsafe void SetContext(IntPtr invokeId, object context)
		{
			InvokeHelper* hlp = (InvokeHelper*)invokeId.ToPointer();
			// Reusing an invoke id frees the previous context handle instead of overwriting it.
			if (hlp->context != IntPtr.Zero)
				GCHandle.FromIntPtr(hlp->context).Free();
			hlp->context = context != null ? GCHandle.ToIntPtr(GCHandle.Alloc(context)) : IntPtr.Zero;
		}

		private static unsafe T GetContext<T>(void* phTransaction)
		{
			InvokeHelper* hlp = (InvokeHelper*)phTransaction;
			if (hlp == null || hlp->context == IntPtr.Zero)
				return default(T);
			object context = GCHandle.FromIntPtr(hlp->context).Target;
			// A context of another type yields default(T) instead of throwing.
			return context is T ? (T)context : default(T);
		}

		internal Dictionary<IntPtr, IBACnetClientCaller> GetInvokeDict()
		{
			lock (_lockObjectInvokeDict)
			{
				return new Dictionary<IntPtr, IBACnetClientCaller>(_invokeDict);
			}
		}

		private void CleanupInvokes()
		{
			// The loop runs over a snapshot, so changes to _invokeDict during the loop do not
			// affect it.
			foreach (IntPtr key in GetInvokeDict().Keys)
				CancelInvoke(key, false);
			lock (_lockObjectInvokeDict)
			{
				_invokeDict.Clear();
			}
		}

		/// <summary>
		/// Registers the caller under the invoke id (a new one for -1) and hands the request to the stack.
		/// </summary>
		private static unsafe IntPtr Send(IntPtr invokeId, IBACnetClientCaller caller, object context, string function, NativeRequest request)
		{
			// This is reset first so that, after the call, LastDirectError describes only this
			// request.
			LastDirectError = null;
			BACnetClient client = _theClient;
			if (client == null || client._isClosing)
			{
				LastDirectError = new BACnetErrorReply(function, eBACnetStatus.DrvCantSend);
				return new IntPtr(-1);
			}
			// An invoke id of -1 means "allocate a new one". The same value is returned on
			// failure.
			if (invokeId == new IntPtr(-1))
				invokeId = GetInvokeId();
			// The context and the caller are registered before the stack receives the handle, so
			// they are already in place whenever the stack reports completion.
			SetContext(invokeId, context);
			client.SetInvoke(invokeId, caller);
			tagBACNET_STATUS status = request(invokeId.ToPointer());
			if (status != tagBACNET_STATUS.BACNET_STATUS_OK)
			{
				client.RemoveInvoke(invokeId);
				LastDirectError = ErrorReply(function, status, null);
				return new IntPtr(-1);
			}
			return invokeId;
		}

		/// <summary>
		/// The caller of a completed request; the invoke id stays valid until the caller releases it.
		/// </summary>
		private unsafe IBACnetClientCaller TakeCaller(void* phTransaction)
		{
			IntPtr key = new IntPtr(phTransaction);
			IBACnetClientCaller caller = GetCaller(key);
			// The caller is removed here, so each completion reaches it only once.
			RemoveInvoke(key);
			return caller;
		}

		internal static unsafe BACnetErrorReply ErrorReply(string function, tagBACNET_STATUS status, tagBACNET_ERROR* pError)
		{
			if (status == tagBACNET_STATUS.BACNET_STATUS_OK)
				return null;
			// The name is copied to ANSI for the native call. The copy is freed in the finally
			// block even if the call throws. When the tool returns null, a managed error reply is
			// built instead.
			IntPtr name = Marshal.StringToHGlobalAnsi(function);
			try
			{
				return BACnetClientTools.CreateBACnetErrorReply((sbyte*)name, status, pError) ?? new BACnetErrorReply(function, (eBACnetStatus)status);
			}
			finally
			{
				Marshal.FreeHGlobal(name);
			}
		}

		private static unsafe bool Ok(tagBACNET_STATUS status, string function)
		{
			// On success this clears LastDirectError, because ErrorReply returns null for OK.
			LastDirectError = ErrorReply(function, status, null);
			return status == tagBACNET_STATUS.BACNET_STATUS_OK;
		}
		#endregion Invoke ids

		#region Session
		private static unsafe sbyte* CliString(string value)
		{
			// A null string is passed as an empty string. The pointer is kept so FreeCliInit can
			// release it together with _pCliInit.
			IntPtr p = Marshal.StringToHGlobalAnsi(value ?? string.Empty);
			_cliInitStrings.Add(p);
			return (sbyte*)p;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool InitializeClient(uint deviceInstance, uint vendorId, string vendorName, string configFile, string location, string description, string objectName, string profileName, string modelName, string softwareVersion, string firmwareRevision, BACnetApduProperties apduProperties, [MarshalAs(UnmanagedType.U1)] bool reportOnlyOnValueChanges)
		{
			// A second init first closes the running session.
			if (isInit)
				CloseClient();
			BACnetConverter.InitializeApi();
			BACnetClient client = new BACnetClient();
			// Callbacks must be bound before the pfn fields are read. Until then, Fn returns zero
			// for every slot.
			BindCallbacks(_callbackHolder, client);
			_pCliInit = (tagBACNET_CLI_INIT*)Module1.@new((uint)sizeof(tagBACNET_CLI_INIT));
			_pCliInit->deviceInstance = deviceInstance;
			_pCliInit->vendorId = vendorId;
			_pCliInit->vendorName = CliString(vendorName);
			_pCliInit->configFile = CliString(configFile);
			_pCliInit->location = CliString(location);
			_pCliInit->description = CliString(description);
			_pCliInit->objectName = CliString(objectName);
			_pCliInit->profileName = CliString(profileName);
			_pCliInit->modelName = CliString(modelName);
			_pCliInit->softwareVersion = CliString(softwareVersion);
			_pCliInit->firmwareRevision = CliString(firmwareRevision);
			_pCliInit->maxApdu = apduProperties.MaxLength;
			_pCliInit->segmentation = (int)apduProperties.Segmentation;
			_pCliInit->apduTimeout = apduProperties.Timeout;
			_pCliInit->apduSegmentTimeout = apduProperties.SegmentTimeout;
			_pCliInit->apduRetries = apduProperties.RetryCount;
			_pCliInit->maxSegments = apduProperties.MaxSegments;
			_pCliInit->pfnIAm = Fn(SlotIAm);
			_pCliInit->pfnIHave = Fn(SlotIHave);
			_pCliInit->pfnUnconfCov = Fn(SlotUnconfCov);
			_pCliInit->pfnConfCov = Fn(SlotConfCov);
			_pCliInit->pfnUnconfEvent = Fn(SlotUnconfEvent);
			_pCliInit->pfnConfEvent = Fn(SlotConfEvent);
			_pCliInit->pfnNetworkEvent = Fn(SlotNetworkEvent);
			// On failure, the callbacks and the init block are released and TheClient stays
			// unchanged.
			if (!Ok(Module1.BACnetClientInit(_pCliInit, _callbackHolder), "InitializeClient"))
			{
				BindCallbacks(_callbackHolder, null);
				FreeCliInit();
				return false;
			}
			ReportOnlyOnValueChanges = reportOnlyOnValueChanges;
			// TheClient and isInit are set only after the stack has accepted the init.
			TheClient = client;
			isInit = true;
			return true;
		}

		private static unsafe void FreeCliInit()
		{
			foreach (IntPtr p in _cliInitStrings)
				Marshal.FreeHGlobal(p);
			_cliInitStrings.Clear();
			Module1.delete(_pCliInit, (uint)sizeof(tagBACNET_CLI_INIT));
			_pCliInit = null;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool CloseClient()
		{
			if (!isInit)
				return false;
			// Clearing TheClient first makes Send refuse new requests with DrvCantSend before the
			// stack closes.
			TheClient = null;
			Module1.BACnetClose();
			// The init block and its strings are freed only after BACnetClose.
			FreeCliInit();
			isInit = false;
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool SetDeviceAddressBindingsCacheOptions(uint refreshIamCache, uint whoIsInterval, uint whoIsRetries, uint whoIsMaxPending, [MarshalAs(UnmanagedType.U1)] bool prefillCache, [MarshalAs(UnmanagedType.U1)] bool allowUnicastIams, [MarshalAs(UnmanagedType.U1)] bool useGlobalBcastWhoIs)
		{
			// The bools are passed to the stack as 1 or 0 bytes.
			return Ok(Module1.BACnetSetDeviceAddressBindingsCacheOptions(refreshIamCache, whoIsInterval, whoIsRetries, whoIsMaxPending, prefillCache ? (byte)1 : (byte)0, allowUnicastIams ? (byte)1 : (byte)0, useGlobalBcastWhoIs ? (byte)1 : (byte)0), "SetDeviceAddressBindingsCacheOptions");
		}
		#endregion Session
	}
}
