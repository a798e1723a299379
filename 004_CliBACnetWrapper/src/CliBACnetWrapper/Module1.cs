/*
 * Connects a managed BACnetClient to a native callback block. jq swaps the client held at offset
 * 240 of that block: jr points the callback handles at null, and js rebuilds them. js stores one
 * delegate per slot in a GCHandle and writes that delegate's native function pointer into a paired
 * 4-byte slot. Every slot accessor here treats the first 4 bytes at its pointer as a GCHandle
 * value. An initializer must therefore allocate that handle before the getter or setter runs, and
 * a free method releases it. The rest handles module load and unload: ql and qi keep the counter
 * iu in step, qh runs unload work once through the io guard, and qw/qx count nested users before
 * the exit lists are sized.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;


internal partial class Module1
{
  /// <summary>
  /// Progress field reset to NotStarted by pv. Like the other fixed-address statics here, it keeps
  /// one address for its whole lifetime, so native code can refer to it directly.
  /// </summary>
  [FixedAddressValueType]
  internal static b.Progress il;

  /// <summary>
  /// Once-guard for qh. Interlocked.Exchange writes 1, and only a caller that found 0 goes on; pr
  /// puts it back to 0.
  /// </summary>
  [FixedAddressValueType]
  internal static int io;

  /// <summary>
  /// Progress field reset to NotStarted by pw.
  /// </summary>
  [FixedAddressValueType]
  internal static b.Progress ip;

  /// <summary>
  /// Gate for qh: while this is 0, qh returns at once without touching io or iu. pq sets it to 0.
  /// </summary>
  [FixedAddressValueType]
  internal static int iv;

  /// <summary>
  /// Progress field reset to NotStarted by pu.
  /// </summary>
  [FixedAddressValueType]
  internal static b.Progress iw;

  /// <summary>
  /// Flag reset to false by ps.
  /// </summary>
  [FixedAddressValueType]
  internal static bool iy;

  /// <summary>
  /// Progress field reset to NotStarted by pt.
  /// </summary>
  [FixedAddressValueType]
  internal static b.Progress iz;

  /// <summary>
  /// End marker of the application-domain exit list. _initatexit_app_domain sets it equal to the
  /// begin pointer, and an end equal to the begin means the list holds no entries yet.
  /// </summary>
  [FixedAddressValueType]
  internal static unsafe delegate*<void>* __onexitend_app_domain;

  /// <summary>
  /// Raw GCHandle value read by qq. Null means no handle, in which case qq returns null instead of
  /// calling GCHandle.FromIntPtr; qr clears it before passing on a new object.
  /// </summary>
  [FixedAddressValueType]
  internal static unsafe void *jm;

  /// <summary>
  /// Nesting count for qw and qx. The first qw after qv reports nothing present restarts it at 0
  /// and then raises it to 1; qu runs when qx brings it back to 0.
  /// </summary>
  [FixedAddressValueType]
  internal static int jn;

  /// <summary>
  /// Capacity of the application-domain exit list in entries. It is set to 32 for a 128-byte block,
  /// so each entry is 4 bytes (128 / 32).
  /// </summary>
  [FixedAddressValueType]
  internal static uint __exit_list_size_app_domain;

  /// <summary>
  /// Start of the application-domain exit list, kept only in the form returned by EncodePointer. It
  /// must go through DecodePointer before it can be dereferenced.
  /// </summary>
  [FixedAddressValueType]
  internal static unsafe delegate*<void>* __onexitbegin_app_domain;

  /// <summary>
  /// Win32 call that reverses EncodePointer within the same process. A value stored encoded is only
  /// usable as an address after passing through here.
  /// </summary>
  [SecurityCritical]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  [SuppressUnmanagedCodeSecurity]
  [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "DecodePointer", ExactSpelling = false, PreserveSig = true, SetLastError = false)]
  public static extern unsafe void* DecodePointer(void* _Ptr);

  /// <summary>
  /// Win32 call that returns an encoded form of a pointer. Both exit-list initializers store their
  /// list start only in this encoded form.
  /// </summary>
  [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "EncodePointer", ExactSpelling = false, PreserveSig = true, SetLastError = false)]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  [SuppressUnmanagedCodeSecurity]
  [SecurityCritical]
  public static extern unsafe void* EncodePointer(void* _Ptr);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe std.exception*  rc(std.exception *p0, std.exception *p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void  rd(std.exception *p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void re(std.az *p0, uint p1, sbyte p2);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe uint rf(std.az *p0);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe sbyte* rg(std.az *p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe sbyte*  rh(std.az *p0, uint p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void  ri(std.az *p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe std.az*  rj(std.az *p0, std.az *p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe std.az*  rj(std.az *p0);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe std.az*  rw(std.az *p0, std.az *p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void  rk(std.cj._Bxty *p0);

  /// <summary>
  /// C runtime allocation of p0 bytes with unspecified contents. Memory from here is released with
  /// free.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  internal static extern unsafe void  *malloc(uint p0);

  /// <summary>
  /// BACnet stack call taking native structures by pointer. Any argument built from managed data
  /// has to sit in fixed or unmanaged memory while the call runs.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetWhoIs(tagBACNET_ADDRESS *p0, tagBACNET_ADDRESS *p1, uint p2, uint p3);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetUnregisterClientDataPoint(void *p0, uint p1, tagBACNET_OBJECT_ID *p2, tagBACNET_PROPERTY_ID p3, uint p4, byte p5, byte p6);

  /// <summary>
  /// Returns the number of whole items of p1 bytes read, at most p2. A smaller count means end of
  /// file or a read error.
  /// </summary>
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  internal static extern unsafe uint  fread(void *p0, uint p1, uint p2, _iobuf *p3);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_PROPERTY_DESCRIPTION *BACnetGetDatabaseObjectPropertyDescription(tagBACNET_OBJECT_TYPE p0, tagBACNET_PROPERTY_ID p1, byte p2);

  /// <summary>
  /// Win32 conversion from UTF-16 text (p2, with p3 characters, or -1 for null-terminated) to code
  /// page p0, writing at most p5 bytes to p4. With p5 set to 0 it only returns the byte count
  /// needed.
  /// </summary>
  [DllImport("", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int  WideCharToMultiByte(uint p0, uint p1, char *p2, int p3, sbyte *p4, int p5, sbyte *p6, int *p7);

  /// <summary>
  /// Fills p2 bytes at p0 with the low byte of p1 and returns p0.
  /// </summary>
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void  *memset(void *p0, int p1, uint p2);

  /// <summary>
  /// Releases a block obtained from malloc; the C standard allows a null argument.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  internal static extern unsafe void  free(void *p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetCancelPendingConfirmedRequest(void *p0);

  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern int  __CxxQueryExceptionSize();

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void*  rm(uint p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern tagBACNET_STATUS BACnetSetDeviceAddressBindingsCacheOptions(uint p0, uint p1, uint p2, uint p3, byte p4, byte p5, byte p6);

  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  internal static extern unsafe int  __CxxDetectRethrow(void *p0);

  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  internal static extern unsafe void  __CxxUnregisterExceptionObject(void *p0, int p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetSetClientDeviceFixSubscribeCovTime(uint p0, tagBACNET_TIME *p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  internal static extern unsafe int  __CxxExceptionFilter(void *p0, void *p1, int p2, void *p3);

  /// <summary>
  /// Returns the number of whole items written; a count below p2 signals a write error.
  /// </summary>
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe uint  fwrite(void *p0, uint p1, uint p2, _iobuf *p3);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetSrvcResponseCbCompletion(void *p0);

  /// <summary>
  /// Returns the file descriptor behind a stream, which is the value _filelength expects.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  internal static extern unsafe int  _fileno(_iobuf *p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetIam(uint p0, tagBACNET_ADDRESS *p1);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int BACnetSScanContents(sbyte *p0, tagBACNET_PROPERTY_CONTENTS **p1, int p2, int p3, void **p4, int p5, tagBACNET_PROPERTY_ID p6);

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe tagBACNET_STATUS BACnetWhoHas(tagBACNET_ADDRESS *p0, tagBACNET_ADDRESS *p1, uint p2, uint p3, tagBACNET_WHO_HAS_PARAM *p4);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void*  BACnetOpenClientCustomer(byte p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetClientInit(tagBACNET_CLI_INIT *p0, void *p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetSendNetworkManagementMessage(tagBACNET_ADDRESS *p0, tagBACNET_ADDRESS *p1, tagBACNET_NETWORK_MANAGEMENT_MESSAGE *p2);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetUTCTimeSynchronization(tagBACNET_ADDRESS *p0, tagBACNET_ADDRESS *p1, tagBACNET_DATE_TIME *p2);

  /// <summary>
  /// Sized release; ka calls it with the object size 860.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void  delete(void *p0, uint p1);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe tagBACNET_STATUS BACnetTimeSynchronization(tagBACNET_ADDRESS *p0, tagBACNET_ADDRESS *p1, tagBACNET_DATE_TIME *p2);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern tagBACNET_STATUS BACnetSetObjectIdNameBindingsCacheOptions(uint p0, uint p1, uint p2, uint p3, byte p4, byte p5, byte p6);

  /// <summary>
  /// Moves the stream position to offset p1 from origin p2 (0 start, 1 current, 2 end in the C
  /// standard) and returns 0 on success.
  /// </summary>
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  internal static extern unsafe int  fseek(_iobuf *p0, int p1, int p2);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe tagBACNET_STATUS BACnetCloseClientCustomer(void *p0);

  /// <summary>
  /// Flushes and closes the stream; the stream pointer must not be used after this call.
  /// </summary>
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int  fclose(_iobuf *p0);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe tagBACNET_STATUS BACnetUnregisterClientEventNotification(void *p0, uint p1, uint p2);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern tagBACNET_STATUS BACnetClose();

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void*  @new(uint p0);

  /// <summary>
  /// Writes buffered output of the stream to the file and returns 0 on success.
  /// </summary>
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int  fflush(_iobuf *p0);

  /// <summary>
  /// Length in bytes of the file open on descriptor p0, or -1 on error.
  /// </summary>
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  internal static extern int  _filelength(int p0);

  /// <summary>
  /// Opens the file named by the null-terminated narrow path p0 in mode p1 and returns null when
  /// the open fails.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  internal static extern unsafe _iobuf*  fopen(sbyte *p0, sbyte *p1);

  /// <summary>
  /// Copies p1 including its terminator into p0, so p0 must hold at least strlen(p1) + 1 bytes.
  /// </summary>
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe sbyte*  strcpy(sbyte *p0, sbyte *p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void  BACnetFreeStackAllocatedMemory(void *p0);

  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  internal static extern unsafe int  __CxxRegisterExceptionObject(void *p0, void *p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe int BACnetSPrintContents(sbyte *p0, int p1, tagBACNET_PROPERTY_CONTENTS *p2, tagBACNET_PROPERTY_ID p3, byte p4, byte p5);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int CharStringToBitString(sbyte *p0, tagBACNET_BIT_STRING *p1);

  /// <summary>
  /// Case-insensitive comparison of two null-terminated strings; 0 means equal.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  internal static extern unsafe int  stricmp(sbyte *p0, sbyte *p1);

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern tagBACNET_STATUS BACnetSetClientGlobalCommTimingParameters(uint p0, uint p1, uint p2, uint p3, uint p4, byte p5, byte p6);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void  rn(void *p0, uint p1);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe void  rn(void *p0);

  /// <summary>
  /// Counts the bytes before the terminating zero, not including it.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  internal static extern unsafe uint  strlen(sbyte *p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  internal static extern unsafe sbyte*  BACnetObjectIdToText(tagBACNET_OBJECT_ID *p0);

  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe sbyte*BACnetPropertyIdToText(uint p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  internal static extern unsafe int BACnetSPrintNotificationParameters(sbyte *p0, int p1, tagBACNET_NOTIFICATION_PARAMETERS *p2, byte p3);

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe tagBACNET_PROPERTY_DESCRIPTION_LIST *BACnetGetDatabaseObjectDescription(tagBACNET_OBJECT_TYPE p0);

  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  internal static extern unsafe tagBACNET_STATUS BACnetCopyPropertyContents(tagBACNET_PROPERTY_CONTENTS *p0, tagBACNET_PROPERTY_CONTENTS *p1, byte p2);

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void*_getFiberPtrId();

  /// <summary>
  /// Runs C runtime termination work without ending the process. qf calls it only while ix is set.
  /// </summary>
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void _cexit();

  /// <summary>
  /// Suspends the calling thread for p0 milliseconds.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [DllImport("", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  internal static extern void Sleep(uint p0);

  [SuppressUnmanagedCodeSecurity]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  internal static extern void abort();

  [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void __security_init_cookie();

  [MethodImpl(MethodImplOptions.Unmanaged)]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int  __FrameUnwindFilter(_EXCEPTION_POINTERS *p0);

  [MethodImpl(MethodImplOptions.Unmanaged)]
  [DllImport("", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void terminate();

  /// <summary>
  /// Binds a client to the native block nh, whose client handle lives at offset 240. A client that
  /// is already bound is disposed, if it implements IDisposable, and jr then points the callback
  /// handles at null before the new client is stored. The store must come before js, because js
  /// reads the client back from offset 240 to bind each delegate. Passing null leaves the block
  /// with cleared handles; js is skipped then, since it would call methods on a null client.
  /// </summary>
  internal static unsafe void jq(SolreZo.BACnet.CliBACnetWrapper.NativeCallbackHolder *nh, SolreZo.BACnet.CliBACnetWrapper.BACnetClient client)
  {
    // kf reads the handle's target, so offset 240 must already hold an allocated handle (made by
    // kh) before jq is first called.
    if (kf((bb*) ((nint) nh + 240)) != null)
    {
      // Dispose runs before jr, so the old client's delegates are still held while it disposes.
      IDisposable idisposable = kf((bb*) ((nint) nh + 240)) as IDisposable;
      if (idisposable != null)
        idisposable.Dispose();
      // Dropping the delegate targets removes the references held here. Once those delegates are
      // collected, the function pointers js wrote for them are no longer valid to call.
      jr(nh);
    }
    kg((bb*) ((nint) nh + 240), client);
    if (client != null)
      js(nh);
  }

  /// <summary>
  /// Points the callback handles in nh at null by calling each slot's setter with a typed null.
  /// Handles mostly sit 8 bytes apart because js writes a 4-byte function pointer after each one,
  /// for example the handle at 8 with its pointer at 12. Only the handles change here; the stored
  /// function pointers keep their old values.
  /// </summary>
  internal static unsafe void jr(SolreZo.BACnet.CliBACnetWrapper.NativeCallbackHolder *nh)
  {
    // The slot at offset 0 is addressed with nh itself, with no added offset.
    oy((cg*) nh, (SolreZo.BACnet.CliBACnetWrapper.BackupRestoreProgressCallbackDelegate) null);
    ou((cf*) ((nint) nh + 8), (SolreZo.BACnet.CliBACnetWrapper.DeviceConnectionStateChangedDelegate) null);
    op((ce*) ((nint) nh + 16), (SolreZo.BACnet.CliBACnetWrapper.ClientValueCallbackDelegate) null);
    ok((cd*) ((nint) nh + 24), (SolreZo.BACnet.CliBACnetWrapper.ClientEventDelegate) null);
    og((cc*) ((nint) nh + 32), (SolreZo.BACnet.CliBACnetWrapper.ClientEventInfoCompleteDelegate) null);
    oc((cb*) ((nint) nh + 40), (SolreZo.BACnet.CliBACnetWrapper.ClientEnrlSummCompleteDelegate) null);
    ny((ca*) ((nint) nh + 48), (SolreZo.BACnet.CliBACnetWrapper.ClientAlarmSummCompleteDelegate) null);
    nu((bz*) ((nint) nh + 56), (SolreZo.BACnet.CliBACnetWrapper.ClientUnsubscribeCompleteDelegate) null);
    nq((bx*) ((nint) nh + 64), (SolreZo.BACnet.CliBACnetWrapper.IAmReplyDelegate) null);
    nm((bw*) ((nint) nh + 72), (SolreZo.BACnet.CliBACnetWrapper.IHaveReplyDelegate) null);
    nd((bu*) ((nint) nh + 84), (SolreZo.BACnet.CliBACnetWrapper.UnconfEventNotificationDelegate) null);
    mz((bt*) ((nint) nh + 92), (SolreZo.BACnet.CliBACnetWrapper.ConfEventNotificationDelegate) null);
    // This handle sits at offset 80, between the pairs at 72 and 84. Each setter touches only its
    // own slot, so the order of these calls has no effect on the result.
    ni((bv*) ((nint) nh + 80), (SolreZo.BACnet.CliBACnetWrapper.ConfCovMessageDelegate) null);
    mv((bs*) ((nint) nh + 104), (SolreZo.BACnet.CliBACnetWrapper.UnconfCovMessageDelegate) null);
    mr((br*) ((nint) nh + 112), (SolreZo.BACnet.CliBACnetWrapper.ReadPropertyCompleteDelegate) null);
    mn((bq*) ((nint) nh + 120), (SolreZo.BACnet.CliBACnetWrapper.WritePropertyCompleteDelegate) null);
    mj((bp*) ((nint) nh + 128), (SolreZo.BACnet.CliBACnetWrapper.WritePropertyMultipleCompleteDelegate) null);
    mf((bo*) ((nint) nh + 136), (SolreZo.BACnet.CliBACnetWrapper.WriteFileInfoReplyDelegate) null);
    mb((bn*) ((nint) nh + 144), (SolreZo.BACnet.CliBACnetWrapper.ReadFileInfoReplyDelegate) null);
    lx((bm*) ((nint) nh + 152), (SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovCompleteDelegate) null);
    lt((bl*) ((nint) nh + 160), (SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovPropertyCompleteDelegate) null);
    lp((bk*) ((nint) nh + 168), (SolreZo.BACnet.CliBACnetWrapper.SimpleAckReinitDeviceCompleteDelegate) null);
    ll((bj*) ((nint) nh + 176), (SolreZo.BACnet.CliBACnetWrapper.SimpleAckDeviceCommControlCompleteDelegate) null);
    lh((bi*) ((nint) nh + 184), (SolreZo.BACnet.CliBACnetWrapper.ReadPropertyMultipleCompleteDelegate) null);
    ld((bh*) ((nint) nh + 192), (SolreZo.BACnet.CliBACnetWrapper.ReadRangeCompleteDelegate) null);
    kr((be*) ((nint) nh + 216), (SolreZo.BACnet.CliBACnetWrapper.CreateObjectCompleteDelegate) null);
    kn((bd*) ((nint) nh + 224), (SolreZo.BACnet.CliBACnetWrapper.DeleteObjectCompleteDelegate) null);
    kj((bc*) ((nint) nh + 232), (SolreZo.BACnet.CliBACnetWrapper.NetworkEventDelegate) null);
  }

  /// <summary>
  /// Binds the callback slots in nh to the client held at offset 240. For each slot it creates a
  /// delegate over the client's matching Proc method and stores it in the slot's handle. It then
  /// reads the delegate back through the getter and writes its native function pointer into the
  /// 4-byte slot paired with it, usually the handle offset plus 4. The client handle must hold a
  /// non-null client, which jq ensures.
  /// </summary>
  internal static unsafe void js(SolreZo.BACnet.CliBACnetWrapper.NativeCallbackHolder *nh)
  {
    // First pair: the handle at offset 0 gets the progress delegate, and its function pointer goes
    // to offset 4.
    oy((cg*) nh, new SolreZo.BACnet.CliBACnetWrapper.BackupRestoreProgressCallbackDelegate(kf((bb*) ((nint) nh + 240)).ProcBackupRestoreProgressCallback));
    *(int*) ((nint) nh + 4) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ox((cg*) nh)).ToPointer();
    ou((cf*) ((nint) nh + 8), new SolreZo.BACnet.CliBACnetWrapper.DeviceConnectionStateChangedDelegate(kf((bb*) ((nint) nh + 240)).ProcDeviceConnectionStateChanged));
    *(int*) ((nint) nh + 12) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ot((cf*) ((nint) nh + 8))).ToPointer();
    op((ce*) ((nint) nh + 16), new SolreZo.BACnet.CliBACnetWrapper.ClientValueCallbackDelegate(kf((bb*) ((nint) nh + 240)).ProcClientValueCallback));
    *(int*) ((nint) nh + 20) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) oo((ce*) ((nint) nh + 16))).ToPointer();
    ok((cd*) ((nint) nh + 24), new SolreZo.BACnet.CliBACnetWrapper.ClientEventDelegate(kf((bb*) ((nint) nh + 240)).ProcClientEvent));
    *(int*) ((nint) nh + 28) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) oj((cd*) ((nint) nh + 24))).ToPointer();
    og((cc*) ((nint) nh + 32), new SolreZo.BACnet.CliBACnetWrapper.ClientEventInfoCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcClientEventInfoComplete));
    *(int*) ((nint) nh + 36) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) of((cc*) ((nint) nh + 32))).ToPointer();
    oc((cb*) ((nint) nh + 40), new SolreZo.BACnet.CliBACnetWrapper.ClientEnrlSummCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcClientEnrlSummComplete));
    *(int*) ((nint) nh + 44) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ob((cb*) ((nint) nh + 40))).ToPointer();
    ny((ca*) ((nint) nh + 48), new SolreZo.BACnet.CliBACnetWrapper.ClientAlarmSummCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcClientAlarmSummComplete));
    *(int*) ((nint) nh + 52) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) nx((ca*) ((nint) nh + 48))).ToPointer();
    nu((bz*) ((nint) nh + 56), new SolreZo.BACnet.CliBACnetWrapper.ClientUnsubscribeCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcClientUnsubscribeComplete));
    *(int*) ((nint) nh + 60) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) nt((bz*) ((nint) nh + 56))).ToPointer();
    nq((bx*) ((nint) nh + 64), new SolreZo.BACnet.CliBACnetWrapper.IAmReplyDelegate(kf((bb*) ((nint) nh + 240)).ProcHookIamReply));
    *(int*) ((nint) nh + 68) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) np((bx*) ((nint) nh + 64))).ToPointer();
    nm((bw*) ((nint) nh + 72), new SolreZo.BACnet.CliBACnetWrapper.IHaveReplyDelegate(kf((bb*) ((nint) nh + 240)).ProcHookIHaveReply));
    *(int*) ((nint) nh + 76) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) nl((bw*) ((nint) nh + 72))).ToPointer();
    nd((bu*) ((nint) nh + 84), new SolreZo.BACnet.CliBACnetWrapper.UnconfEventNotificationDelegate(kf((bb*) ((nint) nh + 240)).ProcHookUnconfEventNotification));
    *(int*) ((nint) nh + 88) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) nc((bu*) ((nint) nh + 84))).ToPointer();
    mz((bt*) ((nint) nh + 92), new SolreZo.BACnet.CliBACnetWrapper.ConfEventNotificationDelegate(kf((bb*) ((nint) nh + 240)).ProcHookConfEventNotification));
    *(int*) ((nint) nh + 96) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) my((bt*) ((nint) nh + 92))).ToPointer();
    // This pair departs from the plus-4 layout: the handle is at offset 80 and its function
    // pointer is written at offset 100.
    ni((bv*) ((nint) nh + 80), new SolreZo.BACnet.CliBACnetWrapper.ConfCovMessageDelegate(kf((bb*) ((nint) nh + 240)).ProcHookConfCovMessage));
    *(int*) ((nint) nh + 100) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ng((bv*) ((nint) nh + 80))).ToPointer();
    mv((bs*) ((nint) nh + 104), new SolreZo.BACnet.CliBACnetWrapper.UnconfCovMessageDelegate(kf((bb*) ((nint) nh + 240)).ProcHookUnconfCovMessage));
    *(int*) ((nint) nh + 108) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) mu((bs*) ((nint) nh + 104))).ToPointer();
    mr((br*) ((nint) nh + 112), new SolreZo.BACnet.CliBACnetWrapper.ReadPropertyCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcReadPropertyComplete));
    *(int*) ((nint) nh + 116) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) mq((br*) ((nint) nh + 112))).ToPointer();
    mn((bq*) ((nint) nh + 120), new SolreZo.BACnet.CliBACnetWrapper.WritePropertyCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcWritePropertyComplete));
    *(int*) ((nint) nh + 124) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) mm((bq*) ((nint) nh + 120))).ToPointer();
    mj((bp*) ((nint) nh + 128), new SolreZo.BACnet.CliBACnetWrapper.WritePropertyMultipleCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcWritePropertyMultipleComplete));
    *(int*) ((nint) nh + 132) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) mi((bp*) ((nint) nh + 128))).ToPointer();
    mf((bo*) ((nint) nh + 136), new SolreZo.BACnet.CliBACnetWrapper.WriteFileInfoReplyDelegate(kf((bb*) ((nint) nh + 240)).ProcWriteFileInfoReply));
    *(int*) ((nint) nh + 140) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) me((bo*) ((nint) nh + 136))).ToPointer();
    mb((bn*) ((nint) nh + 144), new SolreZo.BACnet.CliBACnetWrapper.ReadFileInfoReplyDelegate(kf((bb*) ((nint) nh + 240)).ProcReadFileInfoReply));
    *(int*) ((nint) nh + 148) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ma((bn*) ((nint) nh + 144))).ToPointer();
    lx((bm*) ((nint) nh + 152), new SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcSimpleAckCovComplete));
    *(int*) ((nint) nh + 156) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) lw((bm*) ((nint) nh + 152))).ToPointer();
    lt((bl*) ((nint) nh + 160), new SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovPropertyCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcSimpleAckCovPropertyComplete));
    *(int*) ((nint) nh + 164) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ls((bl*) ((nint) nh + 160))).ToPointer();
    lp((bk*) ((nint) nh + 168), new SolreZo.BACnet.CliBACnetWrapper.SimpleAckReinitDeviceCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcSimpleAckReinitDeviceComplete));
    *(int*) ((nint) nh + 172) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) lo((bk*) ((nint) nh + 168))).ToPointer();
    ll((bj*) ((nint) nh + 176), new SolreZo.BACnet.CliBACnetWrapper.SimpleAckDeviceCommControlCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcSimpleAckDeviceCommControlComplete));
    *(int*) ((nint) nh + 180) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) lk((bj*) ((nint) nh + 176))).ToPointer();
    kz((bg*) ((nint) nh + 200), new SolreZo.BACnet.CliBACnetWrapper.SimpleAckLifeSafetyOperationCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcSimpleAckLifeSafetyOperationComplete));
    *(int*) ((nint) nh + 204) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ky((bg*) ((nint) nh + 200))).ToPointer();
    kv((bf*) ((nint) nh + 208), new SolreZo.BACnet.CliBACnetWrapper.SimpleAckAcknowledgeAlarmCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcSimpleAckAcknowledgeAlarmComplete));
    *(int*) ((nint) nh + 212) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ku((bf*) ((nint) nh + 208))).ToPointer();
    // These two pairs come after offsets 200 and 208 in the call order, but each write only
    // touches its own slots.
    lh((bi*) ((nint) nh + 184), new SolreZo.BACnet.CliBACnetWrapper.ReadPropertyMultipleCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcReadPropertyMultipleComplete));
    *(int*) ((nint) nh + 188) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) lg((bi*) ((nint) nh + 184))).ToPointer();
    ld((bh*) ((nint) nh + 192), new SolreZo.BACnet.CliBACnetWrapper.ReadRangeCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcReadRangeComplete));
    *(int*) ((nint) nh + 196) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) lc((bh*) ((nint) nh + 192))).ToPointer();
    kr((be*) ((nint) nh + 216), new SolreZo.BACnet.CliBACnetWrapper.CreateObjectCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcCreateObjectComplete));
    *(int*) ((nint) nh + 220) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) kq((be*) ((nint) nh + 216))).ToPointer();
    kn((bd*) ((nint) nh + 224), new SolreZo.BACnet.CliBACnetWrapper.DeleteObjectCompleteDelegate(kf((bb*) ((nint) nh + 240)).ProcDeleteObjectComplete));
    *(int*) ((nint) nh + 228) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) km((bd*) ((nint) nh + 224))).ToPointer();
    kj((bc*) ((nint) nh + 232), new SolreZo.BACnet.CliBACnetWrapper.NetworkEventDelegate(kf((bb*) ((nint) nh + 240)).ProcHookNetworkEvent));
    *(int*) ((nint) nh + 236) = (int) Marshal.GetFunctionPointerForDelegate((Delegate) ki((bc*) ((nint) nh + 232))).ToPointer();
  }

  /// <summary>
  /// Runs jz on the object at s and, when bit 0 of flags is set, also releases its 860 bytes
  /// through delete; s is returned either way. With flags 1 it does jz then delete, and the
  /// returned address no longer points to live memory. With flags 0 it does only jz, and the memory
  /// stays with the caller. Higher bits are ignored, so flags 3 acts like 1.
  /// </summary>
  internal static unsafe void* ka(SolreZo.BACnet.CliBACnetWrapper.InvokeHelper *s, uint flags)
  {
    jz(s);
    if (((int) flags & 1) != 0)
      delete((void*) s, 860U);
    void* voidPtr = (void*) s;
    return voidPtr;
  }

  /// <summary>
  /// Passes ownership of the buffer to the caller. It returns the pointer held in the first 4 bytes
  /// of s and zeroes the slot, so s no longer refers to that buffer.
  /// </summary>
  internal static unsafe sbyte* kb(msclr.interop.details.ba *s)
  {
    sbyte* numPtr = (sbyte*) (*(int*) s);
    *(int*) s = 0;
    return numPtr;
  }

  /// <summary>
  /// Reads the same pointer as kb but leaves it in the slot, so the buffer stays with s.
  /// </summary>
  internal static unsafe sbyte* kc(msclr.interop.details.ba *s)
  {
    sbyte* numPtr = (sbyte*) (*(int*) s);
    return numPtr;
  }

  /// <summary>
  /// Hands the stored pointer to rn; the slot keeps its old value afterwards.
  /// </summary>
  internal static unsafe void kd(msclr.interop.details.ba *s)
  {
    rn((void*) (*(int*) s));
  }

  /// <summary>
  /// Stores the result of rm(_size) in the first 4 bytes of s and returns s. Any pointer already in
  /// the slot is overwritten without going through kd.
  /// </summary>
  internal static unsafe msclr.interop.details.ba* ke(msclr.interop.details.ba *s, uint _size)
  {
    *(int*) s = (int) rm(_size);
    return s;
  }

  /// <summary>
  /// Reads the first 4 bytes at s as a GCHandle value and returns its target cast to BACnetClient.
  /// A null target comes back as null, and a target of another type makes the cast throw.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.BACnetClient kf(bb *s) => (SolreZo.BACnet.CliBACnetWrapper.BACnetClient) ((GCHandle) new IntPtr(*(int*) s)).Target;

  /// <summary>
  /// Retargets the handle already stored at s instead of allocating a new one, so the handle value
  /// in the slot stays the same; t may be null.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bb* kg(bb *s, SolreZo.BACnet.CliBACnetWrapper.BACnetClient t)
  {
    // GCHandle is a struct around the handle value, so this local copy refers to the same runtime
    // handle, and setting Target on it changes what the slot's handle holds.
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Allocates a normal GCHandle with a null target and stores its value as a 32-bit int at s. This
  /// must run before kf or kg, and the handle lasts until it is freed.
  /// </summary>
  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bb* kh(bb *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Returns the NetworkEvent delegate in the handle at s. js reads it back from offset 232 to
  /// write its function pointer at offset 236.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.NetworkEventDelegate ki(bc *s) => (SolreZo.BACnet.CliBACnetWrapper.NetworkEventDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  /// <summary>
  /// Stores t in the existing handle at s. The null that jr passes lets the previous delegate be
  /// collected.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bc* kj(bc *s, SolreZo.BACnet.CliBACnetWrapper.NetworkEventDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot, so 0 marks the slot as empty. kl must run again before
  /// ki or kj use it.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void kk(bc *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  /// <summary>
  /// Allocates the handle with no target; kj later fills it.
  /// </summary>
  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bc* kl(bc *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Delete-object completion delegate from the handle that js uses at offset 224, with its pointer
  /// at 228.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.DeleteObjectCompleteDelegate km(bd *s) => (SolreZo.BACnet.CliBACnetWrapper.DeleteObjectCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bd* kn(bd *s, SolreZo.BACnet.CliBACnetWrapper.DeleteObjectCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Freeing releases whatever delegate the handle held, so the pointer written for it at the
  /// paired offset must not be called afterwards.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void ko(bd *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  /// <summary>
  /// Creates the empty handle that kn and km expect to find at s.
  /// </summary>
  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bd* kp(bd *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Create-object completion delegate for the slot js fills at offset 216, with its pointer at
  /// 220.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.CreateObjectCompleteDelegate kq(be *s) => (SolreZo.BACnet.CliBACnetWrapper.CreateObjectCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe be* kr(be *s, SolreZo.BACnet.CliBACnetWrapper.CreateObjectCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot; kt must run again before reuse.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void ks(be *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe be* kt(be *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Acknowledge-alarm completion delegate for the slot js fills at offset 208, with its pointer at
  /// 212.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.SimpleAckAcknowledgeAlarmCompleteDelegate ku(bf *s) => (SolreZo.BACnet.CliBACnetWrapper.SimpleAckAcknowledgeAlarmCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bf* kv(bf *s, SolreZo.BACnet.CliBACnetWrapper.SimpleAckAcknowledgeAlarmCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and leaves 0 in the slot.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void kw(bf *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  /// <summary>
  /// Allocates the empty handle for this slot.
  /// </summary>
  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bf* kx(bf *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Life-safety-operation completion delegate for the slot js fills at offset 200, with its
  /// pointer at 204.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.SimpleAckLifeSafetyOperationCompleteDelegate ky(bg *s) => (SolreZo.BACnet.CliBACnetWrapper.SimpleAckLifeSafetyOperationCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bg* kz(bg *s, SolreZo.BACnet.CliBACnetWrapper.SimpleAckLifeSafetyOperationCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot; lb must run before ky or kz use it again.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void la(bg *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bg* lb(bg *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Read-range completion delegate for the slot js fills at offset 192, with its pointer at 196.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ReadRangeCompleteDelegate lc(bh *s) => (SolreZo.BACnet.CliBACnetWrapper.ReadRangeCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe bh* ld(bh *s, SolreZo.BACnet.CliBACnetWrapper.ReadRangeCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and clears the slot to 0.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void le(bh *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bh* lf(bh *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Read-property-multiple completion delegate for the slot js fills at offset 184, with its
  /// pointer at 188.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ReadPropertyMultipleCompleteDelegate lg(bi *s) => (SolreZo.BACnet.CliBACnetWrapper.ReadPropertyMultipleCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bi* lh(bi *s, SolreZo.BACnet.CliBACnetWrapper.ReadPropertyMultipleCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; the zeroed slot has to be reinitialized with lj before reuse.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void li(bi *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bi* lj(bi *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Device-communication-control completion delegate for the slot js fills at offset 176, with its
  /// pointer at 180.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.SimpleAckDeviceCommControlCompleteDelegate lk(bj *s) => (SolreZo.BACnet.CliBACnetWrapper.SimpleAckDeviceCommControlCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bj* ll(bj *s, SolreZo.BACnet.CliBACnetWrapper.SimpleAckDeviceCommControlCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void lm(bj *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bj* ln(bj *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Reinitialize-device completion delegate for the slot js fills at offset 168, with its pointer
  /// at 172.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.SimpleAckReinitDeviceCompleteDelegate lo(bk *s) => (SolreZo.BACnet.CliBACnetWrapper.SimpleAckReinitDeviceCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bk* lp(bk *s, SolreZo.BACnet.CliBACnetWrapper.SimpleAckReinitDeviceCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; lr must allocate a new one before lo or lp run again.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void lq(bk *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bk* lr(bk *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// COV-property subscription completion delegate for the slot js fills at offset 160, with its
  /// pointer at 164.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovPropertyCompleteDelegate ls(bl *s) => (SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovPropertyCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe bl* lt(bl *s, SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovPropertyCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void lu(bl *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bl* lv(bl *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// COV subscription completion delegate for the slot js fills at offset 152, with its pointer at
  /// 156.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovCompleteDelegate lw(bm *s) => (SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bm* lx(bm *s, SolreZo.BACnet.CliBACnetWrapper.SimpleAckCovCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; lz must run before the slot is used again.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void ly(bm *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bm* lz(bm *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Read-file reply delegate for the slot js fills at offset 144, with its pointer at 148.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ReadFileInfoReplyDelegate ma(bn *s) => (SolreZo.BACnet.CliBACnetWrapper.ReadFileInfoReplyDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe bn* mb(bn *s, SolreZo.BACnet.CliBACnetWrapper.ReadFileInfoReplyDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and clears the slot to 0.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void mc(bn *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bn* md(bn *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Write-file reply delegate for the slot js fills at offset 136, with its pointer at 140.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.WriteFileInfoReplyDelegate me(bo *s) => (SolreZo.BACnet.CliBACnetWrapper.WriteFileInfoReplyDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bo* mf(bo *s, SolreZo.BACnet.CliBACnetWrapper.WriteFileInfoReplyDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; mh must allocate again before me or mf.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void mg(bo *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bo* mh(bo *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Write-property-multiple completion delegate for the slot js fills at offset 128, with its
  /// pointer at 132.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.WritePropertyMultipleCompleteDelegate mi(bp *s) => (SolreZo.BACnet.CliBACnetWrapper.WritePropertyMultipleCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bp* mj(bp *s, SolreZo.BACnet.CliBACnetWrapper.WritePropertyMultipleCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void mk(bp *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bp* ml(bp *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Write-property completion delegate for the slot js fills at offset 120, with its pointer at
  /// 124.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.WritePropertyCompleteDelegate mm(bq *s) => (SolreZo.BACnet.CliBACnetWrapper.WritePropertyCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bq* mn(bq *s, SolreZo.BACnet.CliBACnetWrapper.WritePropertyCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; mp must run before the slot is reused.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void mo(bq *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bq* mp(bq *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Read-property completion delegate for the slot js fills at offset 112, with its pointer at
  /// 116.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ReadPropertyCompleteDelegate mq(br *s) => (SolreZo.BACnet.CliBACnetWrapper.ReadPropertyCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe br* mr(br *s, SolreZo.BACnet.CliBACnetWrapper.ReadPropertyCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and clears the slot.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void ms(br *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe br* mt(br *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Unconfirmed COV message delegate for the slot js fills at offset 104, with its pointer at 108.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.UnconfCovMessageDelegate mu(bs *s) => (SolreZo.BACnet.CliBACnetWrapper.UnconfCovMessageDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe bs* mv(bs *s, SolreZo.BACnet.CliBACnetWrapper.UnconfCovMessageDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; mx must run again before mu or mv.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void mw(bs *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bs* mx(bs *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Confirmed event notification delegate for the slot js fills at offset 92, with its pointer at
  /// 96.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ConfEventNotificationDelegate my(bt *s) => (SolreZo.BACnet.CliBACnetWrapper.ConfEventNotificationDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bt* mz(bt *s, SolreZo.BACnet.CliBACnetWrapper.ConfEventNotificationDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void na(bt *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bt* nb(bt *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Unconfirmed event notification delegate for the slot js fills at offset 84, with its pointer
  /// at 88.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.UnconfEventNotificationDelegate nc(bu *s) => (SolreZo.BACnet.CliBACnetWrapper.UnconfEventNotificationDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bu* nd(bu *s, SolreZo.BACnet.CliBACnetWrapper.UnconfEventNotificationDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; nf must allocate again before reuse.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void ne(bu *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bu* nf(bu *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Confirmed COV message delegate for the slot at offset 80. js writes the function pointer for
  /// this one at offset 100.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ConfCovMessageDelegate ng(bv *s) => (SolreZo.BACnet.CliBACnetWrapper.ConfCovMessageDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe bv* ni(bv *s, SolreZo.BACnet.CliBACnetWrapper.ConfCovMessageDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void nj(bv *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe bv* nk(bv *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// I-Have reply delegate for the slot js fills at offset 72, with its pointer at 76.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.IHaveReplyDelegate nl(bw *s) => (SolreZo.BACnet.CliBACnetWrapper.IHaveReplyDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bw* nm(bw *s, SolreZo.BACnet.CliBACnetWrapper.IHaveReplyDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; no must run before nl or nm use the slot.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void nn(bw *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bw* no(bw *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// I-Am reply delegate for the slot js fills at offset 64, with its pointer at 68.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.IAmReplyDelegate np(bx *s) => (SolreZo.BACnet.CliBACnetWrapper.IAmReplyDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe bx* nq(bx *s, SolreZo.BACnet.CliBACnetWrapper.IAmReplyDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and clears the slot to 0.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void nr(bx *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bx* ns(bx *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Unsubscribe completion delegate for the slot js fills at offset 56, with its pointer at 60.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ClientUnsubscribeCompleteDelegate nt(bz *s) => (SolreZo.BACnet.CliBACnetWrapper.ClientUnsubscribeCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe bz* nu(bz *s, SolreZo.BACnet.CliBACnetWrapper.ClientUnsubscribeCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; nw must allocate again before reuse.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void nv(bz *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe bz* nw(bz *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Alarm-summary completion delegate for the slot js fills at offset 48, with its pointer at 52.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ClientAlarmSummCompleteDelegate nx(ca *s) => (SolreZo.BACnet.CliBACnetWrapper.ClientAlarmSummCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe ca* ny(ca *s, SolreZo.BACnet.CliBACnetWrapper.ClientAlarmSummCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void nz(ca *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe ca* oa(ca *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Enrollment-summary completion delegate for the slot js fills at offset 40, with its pointer at
  /// 44.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ClientEnrlSummCompleteDelegate ob(cb *s) => (SolreZo.BACnet.CliBACnetWrapper.ClientEnrlSummCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe cb* oc(cb *s, SolreZo.BACnet.CliBACnetWrapper.ClientEnrlSummCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; oe must run before ob or oc again.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void od(cb *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe cb* oe(cb *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Event-information completion delegate for the slot js fills at offset 32, with its pointer at
  /// 36.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ClientEventInfoCompleteDelegate of(cc *s) => (SolreZo.BACnet.CliBACnetWrapper.ClientEventInfoCompleteDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe cc* og(cc *s, SolreZo.BACnet.CliBACnetWrapper.ClientEventInfoCompleteDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and clears the slot to 0.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void oh(cc *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe cc* oi(cc *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Client event delegate for the slot js fills at offset 24, with its pointer at 28.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ClientEventDelegate oj(cd *s) => (SolreZo.BACnet.CliBACnetWrapper.ClientEventDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe cd* ok(cd *s, SolreZo.BACnet.CliBACnetWrapper.ClientEventDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; om must allocate again before reuse.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void ol(cd *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe cd* om(cd *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Client value callback delegate for the slot js fills at offset 16, with its pointer at 20.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.ClientValueCallbackDelegate oo(ce *s) => (SolreZo.BACnet.CliBACnetWrapper.ClientValueCallbackDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe ce* op(ce *s, SolreZo.BACnet.CliBACnetWrapper.ClientValueCallbackDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void oq(ce *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe ce* os(ce *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Connection-state delegate for the slot js fills at offset 8, with its pointer at 12.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.DeviceConnectionStateChangedDelegate ot(cf *s) => (SolreZo.BACnet.CliBACnetWrapper.DeviceConnectionStateChangedDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe cf* ou(cf *s, SolreZo.BACnet.CliBACnetWrapper.DeviceConnectionStateChangedDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle; ow must run before ot or ou again.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void ov(cf *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe cf* ow(cf *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Backup/restore progress delegate for the slot at the very start of the block, with its pointer
  /// at offset 4.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe SolreZo.BACnet.CliBACnetWrapper.BackupRestoreProgressCallbackDelegate ox(cg *s) => (SolreZo.BACnet.CliBACnetWrapper.BackupRestoreProgressCallbackDelegate) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe cg* oy(cg *s, SolreZo.BACnet.CliBACnetWrapper.BackupRestoreProgressCallbackDelegate t)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the handle and clears the slot to 0.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void oz(cg *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  /// <summary>
  /// Allocates the empty handle for the first slot of the block.
  /// </summary>
  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe cg* pa(cg *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Each step only reinterprets the same address as the next pointer type, so pb → pc → pd ends in
  /// one rk call on the unchanged address.
  /// </summary>
  internal static unsafe void pb(std.ch *s) => pc((std.ci *) s);

  internal static unsafe void pc(std.ci *s) => pd((std.cj *) s);

  internal static unsafe void pd(std.cj *s) => rk((std.cj._Bxty *) s);

  /// <summary>
  /// Always throws, carrying both the exception that first stopped the load and the one raised
  /// while cleaning up after it; qi calls this when its own cleanup fails.
  /// </summary>
  internal static void pe(Exception innerException, Exception nestedException) => throw (Exception) new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);

  /// <summary>
  /// Always throws a load exception with the given text; the overload below also keeps the cause as
  /// the inner exception, which is how ql calls it.
  /// </summary>
  internal static void pf(string errorMessage) => throw (Exception) new b.ModuleLoadException(errorMessage);

  internal static void pf(string errorMessage, Exception innerException) => throw (Exception) new b.ModuleLoadException(errorMessage, innerException);

  /// <summary>
  /// Registers handler through AddHandler on the uninitializer; qc uses this to attach qh.
  /// </summary>
  internal static void pg(EventHandler handler) => b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);

  /// <summary>
  /// Builds a System.Guid from a 16-byte native GUID. Bytes 0–3 become the 32-bit first field, and
  /// bytes 4–5 and 6–7 become the two 16-bit fields. Bytes 8–15 are copied one at a time. The
  /// multi-byte fields are read in the machine's own byte order, matching how the native structure
  /// lays them out.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe Guid ph(_GUID *guid) => new Guid((uint) *(int*) guid, *(ushort*) ((nint) guid + 4), *(ushort*) ((nint) guid + 6), *(byte*) ((nint) guid + 8), *(byte*) ((nint) guid + 9), *(byte*) ((nint) guid + 10), *(byte*) ((nint) guid + 11), *(byte*) ((nint) guid + 12), *(byte*) ((nint) guid + 13), *(byte*) ((nint) guid + 14), *(byte*) ((nint) guid + 15));

  /// <summary>
  /// True only when __scrt_native_dllmain_reason is above 1, so values 0 and 1 give false and 2
  /// gives true.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool __scrt_is_safe_for_managed_code() => (__scrt_native_dllmain_reason > 1U ? 1 : 0) != 0;

  /// <summary>
  /// Returns 0 for any cookie without reading it.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe int pk(void* cookie)
  {
    GC.KeepAlive((object) int.MaxValue);
    return 0;
  }

  /// <summary>
  /// Since &amp;&amp; binds tighter than ||, this reads (pl() &amp;&amp; !it) || (pm() &amp;&amp;
  /// !ja &amp;&amp; state is uninitialized). For example, pl() true with it false gives true
  /// whatever the second part is. With it true, the result rests on pm(), ja and the startup state
  /// together.
  /// </summary>
  [SecuritySafeCritical]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool pn()
  {
    return (pl() && !it || pm() && !ja && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized ? 1 : 0) != 0;
  }

  /// <summary>
  /// Reports the current value of iq.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool po() => iq;

  /// <summary>
  /// With iv at 0, qh returns at once, so this switches the unload handler off.
  /// </summary>
  internal static void pq() => iv = 0;

  /// <summary>
  /// Clearing io re-arms qh, so its next call with iv non-zero runs the unload work again.
  /// </summary>
  internal static void pr() => io = 0;

  internal static void ps() => iy = false;

  internal static void pt() => iz = b.Progress.NotStarted;

  internal static void pu() => iw = b.Progress.NotStarted;

  internal static void pv() => il = b.Progress.NotStarted;

  internal static void pw() => ip = b.Progress.NotStarted;

  /// <summary>
  /// Records the default-domain failure text in ls before calling pp. If pp throws, a catch that
  /// reads ls through qm, as ql's catch blocks do, reports this text instead of the generic one.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe void py(b.LanguageSupport* ls)
  {
    qn((cu*) ls, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
    pp();
  }

  /// <summary>
  /// Records the registration failure text in ls, then attaches qh as an unload handler through pg.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void qc(b.LanguageSupport* ls)
  {
    qn((cu*) ls, "The C++ module failed to load during registration for the unload events.\n");
    pg(new EventHandler(qh));
  }

  [SecurityCritical]
  internal static void qe() => _app_exit_callback();

  /// <summary>
  /// Exit teardown: runs _exit_callback and clears it. If ix is set, it calls _cexit, moves the
  /// startup state back to uninitialized and clears ix; ja is cleared in either case. The cookie is
  /// ignored and 0 is returned.
  /// </summary>
  [SecurityCritical]
  internal static unsafe int qf(void* cookie)
  {
    _exit_callback();
    it = false;
    if (ix)
    {
      // Runs only while ix is set, and ix is cleared right after, so one set of ix leads to one
      // _cexit here.
      _cexit();
      __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
      ix = false;
    }
    ja = false;
    return 0;
  }

  /// <summary>
  /// Unload handler whose body runs at most once until pr resets io. It requires iv to be non-zero,
  /// and Interlocked.Exchange then lets through only the caller that found io at 0. Each pass calls
  /// qe, and qg follows only when the decrement takes iu to zero. For example, iu at 2 goes to 1
  /// with only qe; iu at 1 goes to 0 with qe then qg.
  /// </summary>
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  [SecurityCritical]
  [PrePrepareMethod]
  internal static void qh(object sender, EventArgs e)
  {
    if (iv == 0 || Interlocked.Exchange(ref io, 1) != 0)
      return;
    // The result is captured before qe runs, so whether qg follows depends on this decrement
    // alone, even if other threads change iu while qe runs.
    bool flag = Interlocked.Decrement(ref iu) == 0;
    qe();
    if (!flag)
      return;
    qg();
  }

  /// <summary>
  /// Undoes ql's increment of iu after a failed load, using the same decrement, qe and qg steps as
  /// qh but without its iv and io checks. Any exception from that cleanup becomes, through pe, a
  /// nested-failure exception that also carries innerException, the original load failure. A thrown
  /// object that is not an Exception is reported with a null nested exception.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  internal static unsafe void qi(b.LanguageSupport* ls, Exception innerException)
  {
    try
    {
      bool flag = Interlocked.Decrement(ref iu) == 0;
      qe();
      if (!flag)
        return;
      qg();
    }
    catch (Exception ex)
    {
      pe(innerException, ex);
    }
    catch
    {
      pe(innerException, (Exception) null);
    }
  }

  /// <summary>
  /// Allocates the empty handle at the start of ls through qp. qn and qm need it, so it must exist
  /// before any failure message is stored; ls is returned.
  /// </summary>
  [SecurityCritical]
  internal static unsafe b.LanguageSupport* qj(b.LanguageSupport* ls)
  {
    qp((cu*) ls);
    return ls;
  }

  /// <summary>
  /// Frees the message handle at the start of ls; qm and qn on ls need qj to run again afterwards.
  /// </summary>
  [SecurityCritical]
  internal static unsafe void qk(b.LanguageSupport* ls) => qo((cu*) ls);

  /// <summary>
  /// Load sequence: stores a generic failure text in ls, increments iu and then runs qd. On failure
  /// it rolls the increment back through qi, but only if the increment happened. It then throws a
  /// load exception with whatever text ls holds at that moment.
  /// </summary>
  [DebuggerStepThrough]
  [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
  [SecurityCritical]
  internal static unsafe void ql(b.LanguageSupport* ls)
  {
    bool flag = false;
    // Prepares the constrained region, so the finally block below is made ready before the try is
    // entered.
    RuntimeHelpers.PrepareConstrainedRegions();
    try
    {
      qn((cu*) ls, "The C++ module failed to load.\n");
      RuntimeHelpers.PrepareConstrainedRegions();
      // The empty try with the work in its finally makes the increment and flag = true happen
      // together. A finally inside a constrained region is not cut short by a thread abort, so
      // flag being true means iu was raised.
      try
      {
      }
      finally
      {
        Interlocked.Increment(ref iu);
        flag = true;
      }
      qd(ls);
    }
    catch (Exception ex)
    {
      // flag records whether iu was raised; without this check, a failure before the increment
      // would lower a count that was never raised.
      if (flag)
        qi(ls, ex);
      // Reached only when qi returns normally; if qi's own cleanup fails, the exception from pe
      // leaves first.
      pf(qm((cu*) ls), ex);
    }
    catch
    {
      if (flag)
        qi(ls, (Exception) null);
      pf(qm((cu*) ls), (Exception) null);
    }
  }

  /// <summary>
  /// Returns the string held by the handle at s, or null when nothing has been stored since qp
  /// allocated it.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe string qm(cu *s) => (string) ((GCHandle) new IntPtr(*(int*) s)).Target;

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe cu* qn(cu *s, string t)
  {
    // Retargets the existing handle to the new text, so later calls to qm see only the most recent
    // message.
    GCHandle handle = (GCHandle) new IntPtr(*(int*) s);
    handle.Target = (object) t;
    return s;
  }

  /// <summary>
  /// Frees the message handle and zeroes the slot; qp must allocate a new one before qm or qn use
  /// it.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void qo(cu *s)
  {
    ((GCHandle) new IntPtr(*(int*) s)).Free();
    *(int*) s = 0;
  }

  /// <summary>
  /// Allocates the empty message handle that qn and qm rely on.
  /// </summary>
  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe cu* qp(cu *s)
  {
    *(int*) s = (int) ((IntPtr) GCHandle.Alloc((object) null)).ToPointer();
    return s;
  }

  /// <summary>
  /// Returns the GCHandle behind jm boxed as a ValueType, or null when jm is null, so callers can
  /// test for presence through the result alone.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe ValueType qq()
  {
    if (jm == null)
      return (ValueType) null;
    IntPtr intPtr = new IntPtr(jm);
    return (ValueType) GCHandle.FromIntPtr(intPtr);
  }

  /// <summary>
  /// jm is cleared before value goes to qs, so qq reports no handle from this point on.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void qr(object value)
  {
    jm = null;
    qs(value);
  }

  /// <summary>
  /// True when qt returns a non-null value.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool qv() => qt() != null;

  /// <summary>
  /// Acquire side of a nesting count. When qv reports nothing present, it hands a fresh object to
  /// qr and restarts jn at 0; then it adds 1. For example, the first call leaves jn at 1 and a
  /// second call leaves it at 2.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static void qw()
  {
    if (!qv())
    {
      qr(new object());
      jn = 0;
    }
    jn = jn + 1;
  }

  /// <summary>
  /// Release side: subtracts 1 and calls qu only when jn reaches 0, so qu runs once per outermost
  /// qw. Extra calls beyond the matching qw calls take jn below 0 and never reach qu.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static void qx()
  {
    jn = jn - 1;
    if (jn != 0)
      return;
    qu();
  }

  /// <summary>
  /// Performs qw and then reports whether qv sees an object; both exit-list initializers below use
  /// this as their precondition.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool qy()
  {
    qw();
    return qv();
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static void qz() => qx();

  /// <summary>
  /// Sets up the module exit list. When qy succeeds, it allocates 128 bytes of unmanaged memory,
  /// stores the start only in encoded form in jk and copies it to jo so the list starts empty. It
  /// records a capacity of 32 in jl, which gives 4 bytes per entry (128 / 32). Returns 1 when set
  /// up and 0 when qy fails; the block is not released here.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe int _initatexit_m()
  {
    int num = 0;
    if (qy())
    {
      // AllocHGlobal throws OutOfMemoryException instead of returning zero, so the pointer needs
      // no null check before it is encoded.
      IntPtr ptr = Marshal.AllocHGlobal(128);
      jk = (delegate*<void>*) EncodePointer(ptr.ToPointer());
      jo = jk;
      jl = 32U;
      num = 1;
    }
    return num;
  }

  /// <summary>
  /// Same setup for the application-domain list fields, with the same 128-byte block and capacity
  /// of 32. It returns 1 whether or not qy succeeded, so the result alone does not show whether the
  /// list was set up.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe int _initatexit_app_domain()
  {
    if (qy())
    {
      IntPtr ptr = Marshal.AllocHGlobal(128);
      __onexitbegin_app_domain = (delegate*<void>*) EncodePointer(ptr.ToPointer());
      __onexitend_app_domain = __onexitbegin_app_domain;
      __exit_list_size_app_domain = 32U;
    }
    return 1;
  }

  /// <summary>
  /// Handle of the module that defines the referenced marker type; rb resolves tokens against this
  /// module.
  /// </summary>
  [DebuggerStepThrough]
  internal static ModuleHandle ra() => typeof (b.ThisModule).Module.ModuleHandle;

  /// <summary>
  /// Treats the pointer value passed in as a 32-bit method metadata token, resolves it in ra's
  /// module and returns that method's native entry point. A value that is not a method token of
  /// that module makes ResolveMethodHandle throw instead of returning an address.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe delegate*<void*> rb(delegate*<void*> methodToken) => (delegate*<void*>) ra().ResolveMethodHandle((int) methodToken).GetFunctionPointer().ToPointer();
}
