// Stand-in for the native BACnet stack (the BACstack C API that the mixed-mode Module1 declared) and the
// BACnet/IP network behind it: the simulated network of stubs/BACstack/Network answers; results reach the
// caller through its cdecl callback function pointers, on threads of the stack's own, as from C.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using BACstack.Network;

/// <summary>
/// Imitates the C heap and stdio calls over Marshal.AllocHGlobal and FileStream, keeping each open
/// stream in a GCHandle stored in _iobuf, so that most failures after fopen surface as .NET
/// exceptions where C would report them through a return value; the BACnet entry points record
/// their state in static tables under _lock and hand their work to background threads.
/// </summary>
public unsafe struct _iobuf { public IntPtr stream; }

public static unsafe partial class Module1
{
    const uint ArrayAll = 0xFFFFFFFF;
    static readonly object _lock = new object();
    static readonly HashSet<IntPtr> _stackMemory = new HashSet<IntPtr>();
    static readonly Dictionary<IntPtr, Pending> _pending = new Dictionary<IntPtr, Pending>();
    static readonly Dictionary<uint, tagBACNET_TIME> _fixCovTimes = new Dictionary<uint, tagBACNET_TIME>();
    static readonly Dictionary<IntPtr, DataPoint> _dataPoints = new Dictionary<IntPtr, DataPoint>();
    static tagBACNET_CLI_INIT _init;
    static bool _initialized;
    static uint _timeout = 3000, _retries = 0;
    static int _nextHandle;

    delegate void Completion(Pending p, tagBACNET_ADDRESS* source, tagBACNET_ADDRESS* destination, tagBACNET_STATUS status, tagBACNET_ERROR* error);

    sealed class Pending
    {
        public IntPtr Tr;
        public volatile bool Canceled;
        public readonly List<IntPtr> Arena = new List<IntPtr>();
    }

    sealed class DataPoint
    {
        public uint DevId;
        public tagBACNET_OBJECT_ID ObjId;
        public tagBACNET_PROPERTY_ID PropId;
        public uint Index;
        public IntPtr PfnValue, PfnUnsubscribed, UserArg;
        public Timer PollTimer;
        public byte[] LastValue;
        public bool OnlyChanges;
    }

    static SimulatedNetwork Net { get { return SimulatedNetwork.Default; } }

    #region C runtime
    public static void* malloc(uint size)
    {
        // Marshal.AllocHGlobal throws OutOfMemoryException when memory runs out, whereas C malloc
        // returns null, so callers testing for a null result never see one here.
        return Marshal.AllocHGlobal((int)(size == 0 ? 1 : size)).ToPointer();
    }

    public static void free(void* p)
    {
        if (p != null)
            Marshal.FreeHGlobal(new IntPtr(p));
    }

    public static void* memset(void* p, int value, uint size)
    {
        byte* b = (byte*)p;
        for (uint i = 0; i < size; i++)
            b[i] = (byte)value;
        return p;
    }

    public static void* @new(uint size) { return memset(malloc(size), 0, size); }

    public static void rn(void* p) { free(p); }

    public static void delete(void* p, uint size) { free(p); }

    public static _iobuf* fopen(sbyte* fileName, sbyte* mode)
    {
        string m = new string(mode);
        FileStream fs;
        try
        {
            // The "b" and "t" flags are ignored, and "w" also grants read access, unlike C's
            // write-only "w"; an "a" mode pairs FileMode.Append with ReadWrite access, which
            // FileStream rejects with ArgumentException, so it yields null here where C opens the
            // file for appending.
            fs = new FileStream(new string(fileName), m.StartsWith("r") ? FileMode.Open : m.StartsWith("a") ? FileMode.Append : FileMode.Create,
                m.StartsWith("r") && !m.Contains("+") ? FileAccess.Read : FileAccess.ReadWrite);
        }
        catch (Exception)
        {
            return null;
        }
        _iobuf* f = (_iobuf*)malloc((uint)sizeof(_iobuf));
        f->stream = GCHandle.ToIntPtr(GCHandle.Alloc(fs));
        return f;
    }

    static FileStream Stream(_iobuf* f) { return (FileStream)GCHandle.FromIntPtr(f->stream).Target; }

    public static int fclose(_iobuf* f)
    {
        if (f == null)
            return -1;
        GCHandle h = GCHandle.FromIntPtr(f->stream);
        ((FileStream)h.Target).Dispose();
        h.Free();
        free(f);
        return 0;
    }

    public static uint fread(void* buffer, uint size, uint count, _iobuf* f)
    {
        byte[] data = new byte[size * count];
        // One Stream.Read call may return fewer bytes than asked before the end of the file,
        // whereas C fread keeps reading until it has count items or reaches end of file or an
        // error.
        int read = Stream(f).Read(data, 0, data.Length);
        Marshal.Copy(data, 0, new IntPtr(buffer), read);
        return size == 0 ? 0 : (uint)read / size;
    }

    public static uint fwrite(void* buffer, uint size, uint count, _iobuf* f)
    {
        byte[] data = new byte[size * count];
        Marshal.Copy(new IntPtr(buffer), data, 0, data.Length);
        // A failed write throws IOException out of this call instead of returning a short count as
        // C fwrite does, so the count returned here is the one that was asked for.
        Stream(f).Write(data, 0, data.Length);
        return count;
    }

    /// <summary>
    /// Flush and Position throw on failure where C fflush returns EOF and ftell returns -1.
    /// </summary>
    public static int fflush(_iobuf* f) { Stream(f).Flush(); return 0; }

    public static int ftell(_iobuf* f) { return (int)Stream(f).Position; }

    public static int filelength(_iobuf* f) { return (int)Stream(f).Length; }
    #endregion C runtime

    #region Stack memory
    static void* Alloc(Pending p, int size)
    {
        IntPtr ptr = new IntPtr(memset(malloc((uint)size), 0, (uint)size));
        lock (_lock)
            _stackMemory.Add(ptr);
        if (p != null)
            lock (p.Arena)
                p.Arena.Add(ptr);
        return ptr.ToPointer();
    }

    static void FreeArena(Pending p)
    {
        lock (p.Arena)
            foreach (IntPtr ptr in p.Arena)
                BACnetFreeStackAllocatedMemory(ptr.ToPointer());
    }

    public static void BACnetFreeStackAllocatedMemory(void* p)
    {
        lock (_lock)
        {
            if (!_stackMemory.Remove(new IntPtr(p)))
                return;
        }
        free(p);
    }
    #endregion Stack memory

    #region Session
    public static tagBACNET_STATUS BACnetClientInit(tagBACNET_CLI_INIT* pInit, void* pReserved)
    {
        if (pInit == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        lock (_lock)
        {
            _init = *pInit;
            _initialized = true;
        }
        AddStationEventRecipients();
        return Net != null ? tagBACNET_STATUS.BACNET_STATUS_OK : tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED;
    }

    public static tagBACNET_STATUS BACnetClose()
    {
        List<IntPtr> points;
        lock (_lock)
        {
            _initialized = false;
            foreach (Pending p in _pending.Values)
                p.Canceled = true;
            _pending.Clear();
            _fixCovTimes.Clear();
            points = new List<IntPtr>(_dataPoints.Keys);
        }
        foreach (IntPtr h in points)
            RemoveDataPoint(h, false);
        RemoveEventRecipients();
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static void* BACnetOpenClientCustomer(byte reportOnlyOnValueChanges)
    {
        return new IntPtr(Interlocked.Increment(ref _nextHandle) * 2 + (reportOnlyOnValueChanges != 0 ? 1 : 0)).ToPointer();
    }

    public static tagBACNET_STATUS BACnetCloseClientCustomer(void* hCustomer)
    {
        List<IntPtr> points = new List<IntPtr>();
        lock (_lock)
            foreach (KeyValuePair<IntPtr, DataPoint> kvp in _dataPoints)
                points.Add(kvp.Key);
        foreach (IntPtr h in points)
            RemoveDataPoint(h, false);
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetRegisterClientCommunicationStateCallback(void* hCustomer, uint reportInterval, int reserved)
    {
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetSetClientGlobalCommTimingParameters(uint timeout, uint segmentTimeout, uint retries, uint aliveCheckInterval, uint errorAliveCheckInterval, byte reportErrors, byte extendedDeviceInfo)
    {
        _timeout = timeout == uint.MaxValue ? 3000 : timeout;
        _retries = retries == uint.MaxValue ? 0 : retries;
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetSetDeviceAddressBindingsCacheOptions(uint refreshIamCache, uint whoIsInterval, uint whoIsRetries, uint whoIsMaxPending, byte prefillCache, byte allowUnicastIams, byte useGlobalBcastWhoIs)
    {
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetSetClientDeviceFixSubscribeCovTime(uint deviceInstance, tagBACNET_TIME* pTime)
    {
        if (Net.FindDevice(deviceInstance) == null)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_FOUND;
        lock (_lock)
        {
            if (pTime == null)
                return _fixCovTimes.Remove(deviceInstance) ? tagBACNET_STATUS.BACNET_STATUS_OK : tagBACNET_STATUS.BACNET_STATUS_NOT_FOUND;
            _fixCovTimes[deviceInstance] = *pTime;
        }
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetSrvcResponseCbCompletion(void* phTransaction)
    {
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetCancelPendingConfirmedRequest(void* phTransaction)
    {
        lock (_lock)
        {
            Pending p;
            if (!_pending.TryGetValue(new IntPtr(phTransaction), out p))
                return tagBACNET_STATUS.BACNET_STATUS_NOT_FOUND;
            p.Canceled = true;
            _pending.Remove(p.Tr);
        }
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }
    #endregion Session

    #region Addresses and threads
    static void SetAddress(tagBACNET_ADDRESS* a, byte[] mac)
    {
        memset(a, 0, (uint)sizeof(tagBACNET_ADDRESS));
        a->len = (byte)mac.Length;
        for (int i = 0; i < mac.Length; i++)
            a->adr[i] = mac[i];
    }

    static byte[] LocalMac = { 127, 0, 0, 1, 0xBA, 0xC0 };

    static DeviceInfo FindDevice(tagBACNET_ADDRESS* a)
    {
        if (a == null || a->len != 6)
            return null;
        return Net.FindDeviceByAddress(string.Format("{0}.{1}.{2}.{3}", a->adr[0], a->adr[1], a->adr[2], a->adr[3]), (a->adr[4] << 8) | a->adr[5]);
    }

    /// <summary>Runs work on a thread of the stack's own; what a callback throws ends there.</summary>
    static void Run(ThreadStart work)
    {
        Thread t = new Thread(() => Guard(work));
        t.IsBackground = true;
        t.Start();
    }

    static void Guard(ThreadStart work)
    {
        try
        {
            work();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>A confirmed request: service runs against the network on a thread of the stack's own; complete gets the
    /// device and local addresses, the status and the error (null on success) and calls the caller's function pointer.</summary>
    static tagBACNET_STATUS Request(DeviceInfo device, void* phTransaction, Func<Pending, BacError> service, Completion complete)
    {
        if (!_initialized)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED;
        Pending p = new Pending();
        p.Tr = new IntPtr(phTransaction);
        lock (_lock)
            _pending[p.Tr] = p;
        Run(delegate
        {
            BacError err = device == null ? BacError.NoResponseError : null;
            if (err == null)
            {
                try
                {
                    err = service(p);
                }
                catch (Exception)
                {
                    err = new BacError(0, 0);
                }
            }
            tagBACNET_STATUS status = tagBACNET_STATUS.BACNET_STATUS_OK;
            tagBACNET_ERROR* pErr = null;
            if (err != null && err.NoResponse)
            {
                Thread.Sleep((int)(_timeout * (_retries + 1)));
                status = tagBACNET_STATUS.BACNET_STATUS_TIMEOUT;
            }
            else if (err != null)
            {
                pErr = (tagBACNET_ERROR*)Alloc(p, sizeof(tagBACNET_ERROR));
                pErr->type = tagBACNET_ERROR_TYPE.BACNET_ERR_BACNET_TYPE;
                pErr->errClass = err.ErrorClass;
                pErr->errCode = err.ErrorCode;
                status = tagBACNET_STATUS.BACNET_STATUS_BACNET_ERROR;
            }
            lock (_lock)
            {
                if (p.Canceled || !_pending.Remove(p.Tr))
                {
                    FreeArena(p);
                    return;
                }
            }
            tagBACNET_ADDRESS src, dst;
            SetAddress(&src, device != null ? device.Mac : new byte[0]);
            SetAddress(&dst, LocalMac);
            try
            {
                complete(p, &src, &dst, status, pErr);
            }
            finally
            {
                FreeArena(p);
            }
        });
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    static void Ack(void* pfn, Pending p, tagBACNET_ADDRESS* s, tagBACNET_ADDRESS* d, tagBACNET_STATUS st, tagBACNET_ERROR* e)
    {
        if (pfn != null)
            ((delegate* unmanaged[Cdecl]<void*, tagBACNET_ADDRESS*, tagBACNET_ADDRESS*, tagBACNET_STATUS, tagBACNET_ERROR*, void>)pfn)(p.Tr.ToPointer(), s, d, st, e);
    }

    static void Reply(void* pfn, Pending p, tagBACNET_ADDRESS* s, tagBACNET_ADDRESS* d, tagBACNET_STATUS st, void* result, tagBACNET_ERROR* e)
    {
        if (pfn != null)
            ((delegate* unmanaged[Cdecl]<void*, tagBACNET_ADDRESS*, tagBACNET_ADDRESS*, tagBACNET_STATUS, void*, tagBACNET_ERROR*, void>)pfn)(p.Tr.ToPointer(), s, d, st, st == tagBACNET_STATUS.BACNET_STATUS_OK ? result : null, e);
    }

    static tagBACNET_CB_STATUS Hook(void* pfn, void* info, byte[] sourceMac)
    {
        if (pfn == null)
            return tagBACNET_CB_STATUS.BACNET_CB_NO_SRVC_RESP;
        tagBACNET_ADDRESS src, dst;
        SetAddress(&src, sourceMac);
        SetAddress(&dst, LocalMac);
        return ((delegate* unmanaged[Cdecl]<void*, tagBACNET_ADDRESS*, tagBACNET_ADDRESS*, void*, tagBACNET_CB_STATUS>)pfn)(null, &src, &dst, info);
    }

    static int Limit(uint limit) { return limit == uint.MaxValue || limit > 4194303 ? -1 : (int)limit; }
    #endregion Addresses and threads

    #region Unconfirmed services
    public static tagBACNET_STATUS BACnetWhoIs(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, uint lowLimit, uint highLimit)
    {
        if (!_initialized)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED;
        DeviceInfo target = FindDevice(pDestinationAddress);
        void* pfn = _init.pfnIAm;
        Run(delegate
        {
            foreach (DeviceInfo dev in Net.WhoIs(Limit(lowLimit), Limit(highLimit)))
            {
                if (target != null && target.Instance != dev.Instance)
                    continue;
                tagBACNET_I_AM_INFO iam = new tagBACNET_I_AM_INFO();
                iam.deviceIdentifier.type = (int)tagBACNET_OBJECT_TYPE.OBJECT_DEVICE;
                iam.deviceIdentifier.instance = (int)dev.Instance;
                iam.maxApdu = dev.MaxApdu;
                iam.segmentationSupported.seg = dev.Segmentation;
                iam.vendorId = (ushort)dev.VendorId;
                Hook(pfn, &iam, dev.Mac);
            }
        });
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetWhoHas(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, uint lowLimit, uint highLimit, tagBACNET_WHO_HAS_PARAM* pParam)
    {
        if (!_initialized)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED;
        if (pParam == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo target = FindDevice(pDestinationAddress);
        BacObjectId? id = pParam->byName ? (BacObjectId?)null : new BacObjectId(pParam->objId.type, (uint)pParam->objId.instance);
        string name = pParam->byName ? ToString(&pParam->objName) : null;
        void* pfn = _init.pfnIHave;
        Run(delegate
        {
            foreach (IHaveInfo ih in Net.WhoHas(id, name, Limit(lowLimit), Limit(highLimit)))
            {
                if (target != null && target.Instance != ih.Device.Instance)
                    continue;
                tagBACNET_I_HAVE_INFO info = new tagBACNET_I_HAVE_INFO();
                info.deviceIdentifier.type = (int)tagBACNET_OBJECT_TYPE.OBJECT_DEVICE;
                info.deviceIdentifier.instance = (int)ih.Device.Instance;
                info.objId.type = ih.ObjectId.Type;
                info.objId.instance = (int)ih.ObjectId.Instance;
                SetString(null, &info.objName, ih.ObjectName);
                Hook(pfn, &info, ih.Device.Mac);
                BACnetFreeStackAllocatedMemory(info.objName.value);
            }
        });
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetTimeSynchronization(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_DATE_TIME* pDateTime)
    {
        return TimeSync(pDestinationAddress, pDateTime, false);
    }

    public static tagBACNET_STATUS BACnetUTCTimeSynchronization(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_DATE_TIME* pDateTime)
    {
        return TimeSync(pDestinationAddress, pDateTime, true);
    }

    static tagBACNET_STATUS TimeSync(tagBACNET_ADDRESS* pDest, tagBACNET_DATE_TIME* pDateTime, bool utc)
    {
        if (!_initialized)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED;
        if (pDateTime == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDest);
        if (pDest != null && pDest->len != 0 && dev == null)
            return tagBACNET_STATUS.BACNET_STATUS_DRV_CANT_SEND;
        Net.TimeSynchronization(ToDateTime(&pDateTime->date, &pDateTime->time), utc, dev != null ? dev.Instance : (uint?)null);
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    public static tagBACNET_STATUS BACnetSendNetworkManagementMessage(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_NETWORK_MANAGEMENT_MESSAGE* pMessage)
    {
        if (!_initialized)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED;
        if (pMessage == null || pDestinationAddress == null || pDestinationAddress->len != 6 || pMessage->type != 0)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        byte[] mac = new byte[6];
        for (int i = 0; i < 6; i++)
            mac[i] = pDestinationAddress->adr[i];
        string ip = new IPAddress(new[] { mac[0], mac[1], mac[2], mac[3] }).ToString();
        int port = (mac[4] << 8) | mac[5];
        tagBACNET_NMM_BVLL* req = &pMessage->data.bvllMsg;
        int service = req->serviceType;
        List<BdtEntry> writeEntries = new List<BdtEntry>();
        if (service == BACnetVirtualLinkControlMessageType.VLCMT_WRITE_BDT)
        {
            for (uint i = 0; i < req->writeBDT.count; i++)
            {
                tagBACNET_BVLL_BDT_ENTRY* e = req->writeBDT.entries + i;
                BdtEntry entry = new BdtEntry();
                entry.Ip = new IPAddress(new[] { e->ip[0], e->ip[1], e->ip[2], e->ip[3] }).ToString();
                entry.Port = e->port;
                entry.Mask = new IPAddress(new[] { e->bip_broadcast[0], e->bip_broadcast[1], e->bip_broadcast[2], e->bip_broadcast[3] }).ToString();
                writeEntries.Add(entry);
            }
        }
        string fdIp = new IPAddress(new[] { req->deleteFDT.ip[0], req->deleteFDT.ip[1], req->deleteFDT.ip[2], req->deleteFDT.ip[3] }).ToString();
        int fdPort = req->deleteFDT.source_port;
        void* pfn = _init.pfnNetworkEvent;
        Run(delegate
        {
            IList<BdtEntry> bdt = null;
            IList<FdtEntry> fdt = null;
            int result;
            switch (service)
            {
                case BACnetVirtualLinkControlMessageType.VLCMT_WRITE_BDT: result = Net.WriteBdt(ip, port, writeEntries); break;
                case BACnetVirtualLinkControlMessageType.VLCMT_READ_BDT: result = Net.ReadBdt(ip, port, out bdt); break;
                case BACnetVirtualLinkControlMessageType.VLCMT_READ_FDT: result = Net.ReadFdt(ip, port, out fdt); break;
                case BACnetVirtualLinkControlMessageType.VLCMT_DELETE_FDT_ENTRY: result = Net.DeleteFdtEntry(ip, port, fdIp, fdPort); break;
                default: result = 0xFFFF; break;
            }
            if (result < 0 || pfn == null)
                return;
            tagBACNET_NETWORK_MANAGEMENT_MESSAGE msg = new tagBACNET_NETWORK_MANAGEMENT_MESSAGE();
            msg.successfullDecode = 1;
            tagBACNET_NMM_BVLL* b = &msg.data.bvllMsg;
            b->serviceType = BACnetVirtualLinkControlMessageType.VLCMT_RESULT;
            b->bvllResult = result;
            if (result == 0 && bdt != null)
            {
                b->serviceType = BACnetVirtualLinkControlMessageType.VLCMT_READ_BDT_ACK;
                b->bdt_count = (uint)bdt.Count;
                b->bdt = (tagBACNET_BVLL_BDT_ENTRY*)Alloc(null, sizeof(tagBACNET_BVLL_BDT_ENTRY) * Math.Max(1, bdt.Count));
                for (int i = 0; i < bdt.Count; i++)
                {
                    byte[] a = IPAddress.Parse(bdt[i].Ip).GetAddressBytes(), m = IPAddress.Parse(bdt[i].Mask).GetAddressBytes();
                    for (int j = 0; j < 4; j++)
                    {
                        b->bdt[i].ip[j] = a[j];
                        b->bdt[i].bip_broadcast[j] = m[j];
                    }
                    b->bdt[i].port = (ushort)bdt[i].Port;
                }
            }
            if (result == 0 && fdt != null)
            {
                b->serviceType = BACnetVirtualLinkControlMessageType.VLCMT_READ_FDT_ACK;
                b->fdt_count = (uint)fdt.Count;
                b->fdt = (tagBACNET_BVLL_FDT_ENTRY*)Alloc(null, sizeof(tagBACNET_BVLL_FDT_ENTRY) * Math.Max(1, fdt.Count));
                for (int i = 0; i < fdt.Count; i++)
                {
                    byte[] a = IPAddress.Parse(fdt[i].Ip).GetAddressBytes();
                    for (int j = 0; j < 4; j++)
                        b->fdt[i].ip[j] = a[j];
                    b->fdt[i].source_port = (ushort)fdt[i].Port;
                    b->fdt[i].time_to_live = fdt[i].TimeToLive;
                    b->fdt[i].seconds_remaining = fdt[i].RemainingSeconds;
                }
            }
            tagBACNET_ADDRESS src, dst;
            SetAddress(&src, mac);
            SetAddress(&dst, LocalMac);
            ((delegate* unmanaged[Cdecl]<tagBACNET_ADDRESS*, tagBACNET_ADDRESS*, tagBACNET_NETWORK_MANAGEMENT_MESSAGE*, tagBACNET_CB_STATUS>)pfn)(&src, &dst, &msg);
            BACnetFreeStackAllocatedMemory(b->bdt);
            BACnetFreeStackAllocatedMemory(b->fdt);
        });
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }
    #endregion Unconfirmed services
}
