/*
 * Managed signatures for callbacks that native code invokes through cdecl function pointers. Most
 * report the outcome of a request and begin with a transaction handle, then the source and
 * destination addresses, a status and an error pointer. The ones keyed by device instance instead
 * end with an opaque user argument. Delegates returning tagBACNET_CB_STATUS hand a result back to
 * the native caller, while void ones only deliver data. Their error pointers have the same type
 * that CreateBACnetErrorReply takes, so a handler can pass them straight to it.
 */
using System.Runtime.InteropServices;

namespace SolreZo.BACnet.CliBACnetWrapper
{
	/// <summary>
	/// Cdecl makes the caller clean up the arguments, and the convention must match the native
	/// declaration or the stack is unbalanced on 32-bit x86. Any instance handed to native code as
	/// a function pointer must stay referenced from managed code while it can still be called, or
	/// the garbage collector may reclaim it. The flag and return value are byte rather than bool so
	/// they stay one byte wide, because bool marshals by default as a four-byte value.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate byte BackupRestoreProgressCallbackDelegate (void * phTransaction, uint deviceInstance, tagBACNET_STRING * pFileObjectName, tagBACNET_STRING * pFileObjectDescription, uint fileInstance, uint totalFileCount, uint actualFileNumber, uint totalFileSize, uint actualFileSize, tagBACNET_STATUS status, tagBACNET_ERROR * pError, byte bProcedureFinished);
	/// <summary>
	/// The alarm-summary, enrollment-summary and event-information completions differ only in the
	/// type of their info buffer.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ClientAlarmSummCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ALARM_INFO * pInfoBuffer, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ClientEnrlSummCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ENROLLMENT_INFO * pInfoBuffer, tagBACNET_ERROR * pError);
	/// <summary>
	/// This callback is keyed by device instance and notification class rather than a transaction
	/// handle. pUserArg has no type here, so the handler and whoever supplied it must agree on what
	/// it points to.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ClientEventDelegate (uint devId, uint notifClass, tagBACNET_EVENT_NOTIF_INFO * pEventInfo, tagBACNET_STATUS status, tagBACNET_ERROR * pError, void * pUserArg);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ClientEventInfoCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_EVENT_INFO * pInfoBuffer, tagBACNET_ERROR * pError);
	/// <summary>
	/// The boolean-like parameter is a byte for the same width reason as the flags above, and
	/// nonzero is read as set.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ClientUnsubscribeCompleteDelegate (uint devId, tagBACNET_OBJECT_ID * pObjId, byte bIsUnsubscribeFromEventNotif, tagBACNET_PROPERTY_ID propId, uint index, tagBACNET_STATUS status, void * pUserArg);
	/// <summary>
	/// bValuePolled is a one-byte flag; both the value and the error arrive as pointers next to the
	/// status.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ClientValueCallbackDelegate (uint devId, tagBACNET_OBJECT_ID * pObjId, tagBACNET_PROPERTY_ID propId, uint index, tagBACNET_PROPERTY_CONTENTS * pValue, tagBACNET_STATUS status, tagBACNET_ERROR * pError, byte bValuePolled, void * pUserArg);
	/// <summary>
	/// The confirmed and unconfirmed COV and event-notification callbacks have identical signatures
	/// but distinct delegate types, so the compiler rejects a handler attached to the wrong one.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate tagBACNET_CB_STATUS ConfCovMessageDelegate (void * phTransaction, tagBACNET_ADDRESS * sourceAddress, tagBACNET_ADDRESS * destinationAddress, tagBACNET_COV_NOTIF_INFO * pServiceInfo);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate tagBACNET_CB_STATUS ConfEventNotificationDelegate (void * phTransaction, tagBACNET_ADDRESS * sourceAddress, tagBACNET_ADDRESS * destinationAddress, tagBACNET_EVENT_NOTIF_INFO * pServiceInfo);
	/// <summary>
	/// Here pFirstFailed points to a plain uint. The multiple-write completion below instead passes
	/// a device-object-property reference.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void CreateObjectCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_OBJECT_ID * pObjectID, tagBACNET_ERROR * pError, uint * pFirstFailed);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void DeleteObjectCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError);
	/// <summary>
	/// commState is a raw uint rather than an enum, so any value the native side sends reaches the
	/// handler unchanged.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void DeviceConnectionStateChangedDelegate (uint devId, uint commState, tagBACNET_REMOTE_DEVICE_CAPS * pCaps, void * pUserArg);
	/// <summary>
	/// The I-Am and I-Have callbacks use the same parameter order as the COV ones, only with
	/// shorter names.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate tagBACNET_CB_STATUS IAmReplyDelegate (void * pTr, tagBACNET_ADDRESS * pSrcAddr, tagBACNET_ADDRESS * pDestAddr, tagBACNET_I_AM_INFO * pIam);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate tagBACNET_CB_STATUS IHaveReplyDelegate (void * pTr, tagBACNET_ADDRESS * pSrcAddr, tagBACNET_ADDRESS * pDestAddr, tagBACNET_I_HAVE_INFO * pIhave);
	/// <summary>
	/// No transaction handle is passed, so the handler has only the two addresses and the message
	/// to correlate on.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate tagBACNET_CB_STATUS NetworkEventDelegate (tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_NETWORK_MANAGEMENT_MESSAGE * pMessage);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ReadFileInfoReplyDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_READ_FILE_RESULT * pWFR, tagBACNET_ERROR * pError);
	/// <summary>
	/// The single-property read delivers the request details and the decoded contents as separate
	/// pointers. The multiple-property read that follows delivers one raw result list instead.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ReadPropertyCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_READ_INFO * pRequestInfo, tagBACNET_PROPERTY_CONTENTS * pContents, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ReadPropertyMultipleCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_READ_RAW_RESULT_LIST * pRequestInfo, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void ReadRangeCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_READ_RANGE_RESULT * pResult, tagBACNET_ERROR * pError);
	/// <summary>
	/// The acknowledge-alarm, COV, COV-property, device-communication-control, life-safety and
	/// reinitialize acknowledgements share this exact parameter list with the delete-object and
	/// write-property completions.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void SimpleAckAcknowledgeAlarmCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void SimpleAckCovCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void SimpleAckCovPropertyCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void SimpleAckDeviceCommControlCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void SimpleAckLifeSafetyOperationCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void SimpleAckReinitDeviceCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate tagBACNET_CB_STATUS UnconfCovMessageDelegate (void * phTransaction, tagBACNET_ADDRESS * sourceAddress, tagBACNET_ADDRESS * destinationAddress, tagBACNET_COV_NOTIF_INFO * pServiceInfo);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate tagBACNET_CB_STATUS UnconfEventNotificationDelegate (void * phTransaction, tagBACNET_ADDRESS * sourceAddress, tagBACNET_ADDRESS * destinationAddress, tagBACNET_EVENT_NOTIF_INFO * pServiceInfo);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void WriteFileInfoReplyDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_WRITE_FILE_RESULT * pWFR, tagBACNET_ERROR * pError);
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void WritePropertyCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError);
	/// <summary>
	/// This callback extends the write-property shape with one trailing pointer that identifies the
	/// first reference that failed.
	/// </summary>
	[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
	internal unsafe delegate void WritePropertyMultipleCompleteDelegate (void * phTransaction, tagBACNET_ADDRESS * pSourceAddress, tagBACNET_ADDRESS * pDestinationAddress, tagBACNET_STATUS status, tagBACNET_ERROR * pError, tagBACNET_DEV_OBJ_PROP_REFERENCE * pFirstFailed);
}
