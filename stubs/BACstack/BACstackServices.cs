// Stand-in for the native BACnet stack (BACstack C API) and the BACnet/IP network behind it: the confirmed
// services, COV and event delivery, and the encoding of network values into tagBACNET_PROPERTY_CONTENTS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BACstack.Network;

public static unsafe partial class Module1
{
    #region Values
    static int DataType(int bacTag)
    {
        return bacTag == BacTag.DateTime ? 258 : bacTag == BacTag.TimeStamp ? 272 : bacTag * 16;
    }

    static int ElementSize(int dataType)
    {
        switch (dataType)
        {
            case 16: return 1;
            case 80: return 8;
            case 96: return sizeof(tagBACNET_OCTET_STRING);
            case 112: return sizeof(tagBACNET_STRING);
            case 128: return sizeof(tagBACNET_BIT_STRING);
            case 160: return sizeof(tagBACNET_DATE);
            case 176: return sizeof(tagBACNET_TIME);
            case 192: return sizeof(tagBACNET_OBJECT_ID);
            case 256: return sizeof(tagBACNET_PRIORITY_ARRAY_ITEM);
            case 258: return sizeof(tagBACNET_DATE_TIME);
            case 272: return sizeof(tagBACNET_TIME_STAMP);
            default: return 4;
        }
    }

    static void SetString(Pending p, tagBACNET_STRING* s, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        s->encoding = 0;
        s->length = bytes.Length;
        s->value = (byte*)Alloc(p, bytes.Length + 1);
        for (int i = 0; i < bytes.Length; i++)
            s->value[i] = bytes[i];
    }

    static string ToString(tagBACNET_STRING* s)
    {
        return s->value == null ? string.Empty : Encoding.UTF8.GetString(s->value, s->length);
    }

    static void SetDate(tagBACNET_DATE* d, DateTime t)
    {
        d->year = (short)t.Year;
        d->month = (sbyte)t.Month;
        d->day = (sbyte)t.Day;
        d->wday = (sbyte)(t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek);
    }

    static void SetTime(tagBACNET_TIME* d, DateTime t)
    {
        d->hour = (sbyte)t.Hour;
        d->min = (sbyte)t.Minute;
        d->sec = (sbyte)t.Second;
        d->hundredths = (sbyte)(t.Millisecond / 10);
    }

    static DateTime ToDateTime(tagBACNET_DATE* d, tagBACNET_TIME* t)
    {
        try
        {
            return new DateTime(d->year, Math.Max(1, (int)d->month), Math.Max(1, (int)d->day), Math.Max(0, (int)t->hour), Math.Max(0, (int)t->min), Math.Max(0, (int)t->sec), Math.Max(0, t->hundredths * 10));
        }
        catch (ArgumentException)
        {
            return DateTime.MinValue;
        }
    }

    static void SetTimeStamp(tagBACNET_TIME_STAMP* ts, DateTime t)
    {
        ts->tag = 2;
        SetDate(&ts->timestamp.DateTime.date, t);
        SetTime(&ts->timestamp.DateTime.time, t);
    }

    static void SetBits(tagBACNET_BIT_STRING* b, bool[] bits)
    {
        b->bits_used = Math.Min(bits.Length, 160);
        for (int i = 0; i < b->bits_used; i++)
            if (bits[i])
                b->value[i / 8] |= (byte)(0x80 >> (i % 8));
    }

    static void SetElement(Pending p, int dataType, byte* e, BacValue v)
    {
        object o = v.Value;
        switch (dataType)
        {
            case 16: *e = (bool)o ? (byte)1 : (byte)0; break;
            case 32: *(uint*)e = Convert.ToUInt32(o); break;
            case 48: *(int*)e = Convert.ToInt32(o); break;
            case 64: *(float*)e = Convert.ToSingle(o); break;
            case 80: *(double*)e = Convert.ToDouble(o); break;
            case 96:
                byte[] octets = (byte[])o;
                tagBACNET_OCTET_STRING* os = (tagBACNET_OCTET_STRING*)e;
                os->length = (uint)octets.Length;
                os->value_length = octets.Length;
                os->value = (byte*)Alloc(p, Math.Max(1, octets.Length));
                for (int i = 0; i < octets.Length; i++)
                    os->value[i] = octets[i];
                break;
            case 112: SetString(p, (tagBACNET_STRING*)e, (string)o); break;
            case 128: SetBits((tagBACNET_BIT_STRING*)e, (bool[])o); break;
            case 144: *(int*)e = (int)Convert.ToUInt32(o); break;
            case 160: SetDate((tagBACNET_DATE*)e, (DateTime)o); break;
            case 176: SetTime((tagBACNET_TIME*)e, (DateTime)o); break;
            case 192:
                BacObjectId id = (BacObjectId)o;
                ((tagBACNET_OBJECT_ID*)e)->type = id.Type;
                ((tagBACNET_OBJECT_ID*)e)->instance = (int)id.Instance;
                break;
            case 258:
                SetDate(&((tagBACNET_DATE_TIME*)e)->date, (DateTime)o);
                SetTime(&((tagBACNET_DATE_TIME*)e)->time, (DateTime)o);
                break;
            case 272: SetTimeStamp((tagBACNET_TIME_STAMP*)e, (DateTime)o); break;
        }
    }

    /// <summary>Encodes network values as the stack hands them out; the buffers live until the callback returns.</summary>
    static void SetContents(Pending p, tagBACNET_PROPERTY_CONTENTS* c, PropertyValue v)
    {
        BacValue[] values = v.Values ?? new BacValue[0];
        int dataType = 0;
        foreach (BacValue bv in values)
            if (bv != null && bv.Tag != BacTag.Null)
            {
                dataType = DataType(bv.Tag);
                break;
            }
        if (v.PropertyId == PropId.PriorityArray && v.ArrayIndex == -1)
            dataType = 256;
        c->tag = dataType;
        c->lValues = values.Length;
        c->length = ElementSize(dataType) * values.Length;
        c->completeSize = c->length;
        if (dataType == 0 || values.Length == 0)
            return;
        c->value = Alloc(p, c->length);
        for (int i = 0; i < values.Length; i++)
        {
            byte* e = (byte*)c->value + i * ElementSize(dataType);
            if (dataType != 256)
                SetElement(p, dataType, e, values[i]);
            else
            {
                tagBACNET_PRIORITY_ARRAY_ITEM* item = (tagBACNET_PRIORITY_ARRAY_ITEM*)e;
                item->tag = DataType(values[i].Tag);
                if (item->tag == 32) item->arrayItem.unsignedValue = Convert.ToUInt32(values[i].Value);
                else if (item->tag == 48) item->arrayItem.signedValue = Convert.ToInt32(values[i].Value);
                else if (item->tag == 64) item->arrayItem.realValue = Convert.ToSingle(values[i].Value);
                else if (item->tag == 80) item->arrayItem.doubleValue = Convert.ToDouble(values[i].Value);
                else if (item->tag == 144) item->arrayItem.enumValue = Convert.ToUInt32(values[i].Value);
                else if (item->tag == 16) { item->tag = 144; item->arrayItem.enumValue = (bool)values[i].Value ? 1u : 0u; }
                else if (item->tag == 112) SetString(p, &item->arrayItem.charValue, (string)values[i].Value);
            }
        }
    }

    /// <summary>Decodes the first value of caller-built contents.</summary>
    static BacValue ToValue(tagBACNET_PROPERTY_CONTENTS* c)
    {
        if (c == null || c->tag == 0 || c->value == null || c->lValues < 1)
            return BacValue.Null;
        byte* e = (byte*)c->value;
        switch (c->tag)
        {
            case 16: return BacValue.Boolean(*e != 0);
            case 32: return BacValue.Unsigned(*(uint*)e);
            case 48: return new BacValue(BacTag.Signed, *(int*)e);
            case 64: return BacValue.Real(*(float*)e);
            case 80: return new BacValue(BacTag.Double, *(double*)e);
            case 96:
                tagBACNET_OCTET_STRING* os = (tagBACNET_OCTET_STRING*)e;
                byte[] octets = new byte[os->value_length];
                for (int i = 0; i < octets.Length; i++)
                    octets[i] = os->value[i];
                return new BacValue(BacTag.OctetString, octets);
            case 112: return BacValue.CharString(ToString((tagBACNET_STRING*)e));
            case 128:
                tagBACNET_BIT_STRING* b = (tagBACNET_BIT_STRING*)e;
                bool[] bits = new bool[b->bits_used];
                for (int i = 0; i < bits.Length; i++)
                    bits[i] = (b->value[i / 8] & (0x80 >> (i % 8))) != 0;
                return BacValue.BitString(bits);
            case 144: return BacValue.Enumerated(*(uint*)e);
            case 160:
                tagBACNET_TIME midnight = new tagBACNET_TIME();
                return new BacValue(BacTag.Date, ToDateTime((tagBACNET_DATE*)e, &midnight));
            case 176:
                tagBACNET_DATE today;
                SetDate(&today, DateTime.Today);
                return new BacValue(BacTag.Time, ToDateTime(&today, (tagBACNET_TIME*)e));
            case 192: return BacValue.ObjectId(((tagBACNET_OBJECT_ID*)e)->type, (uint)((tagBACNET_OBJECT_ID*)e)->instance);
            case 258: return new BacValue(BacTag.DateTime, ToDateTime(&((tagBACNET_DATE_TIME*)e)->date, &((tagBACNET_DATE_TIME*)e)->time));
            default: return new BacValue(c->tag / 16, null);
        }
    }

    static int Index(uint index) { return index == ArrayAll ? -1 : (int)index; }
    #endregion Values

    #region Confirmed services
    public static tagBACNET_STATUS BACnetReadProperty(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_READ_INFO* pReadInfo, void* pfnComplete, void* phTransaction)
    {
        if (pReadInfo == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        tagBACNET_READ_INFO info = *pReadInfo;
        PropertyValue value = null;
        return Request(dev, phTransaction,
            p => Net.ReadProperty(dev.Instance, info.objectID.type, (uint)info.objectID.instance, (int)info.propertyID, Index(info.arrayIndex), out value),
            (p, s, d, st, e) =>
            {
                tagBACNET_PROPERTY_CONTENTS* c = null;
                if (value != null)
                {
                    c = (tagBACNET_PROPERTY_CONTENTS*)Alloc(p, sizeof(tagBACNET_PROPERTY_CONTENTS));
                    SetContents(p, c, value);
                }
                tagBACNET_READ_INFO request = info;
                if (pfnComplete != null)
                    ((delegate* unmanaged[Cdecl]<void*, tagBACNET_ADDRESS*, tagBACNET_ADDRESS*, tagBACNET_STATUS, tagBACNET_READ_INFO*, tagBACNET_PROPERTY_CONTENTS*, tagBACNET_ERROR*, void>)pfnComplete)(p.Tr.ToPointer(), s, d, st, &request, c, e);
            });
    }

    public static tagBACNET_STATUS BACnetReadAllPropertyDataContents(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_READ_INFO* pReadInfo, void* pfnComplete, void* phTransaction)
    {
        return BACnetReadProperty(pSourceAddress, pDestinationAddress, pReadInfo, pfnComplete, phTransaction);
    }

    /// <summary>The request names objects and properties in the result-list shape; the answer comes in a new list.</summary>
    public static tagBACNET_STATUS BACnetReadPropertyMultiple(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_READ_RAW_RESULT_LIST* pRequest, void* pfnComplete, void* phTransaction)
    {
        if (pRequest == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        List<ReadAccessSpec> specs = new List<ReadAccessSpec>();
        for (uint i = 0; i < pRequest->lstCount; i++)
        {
            tagBACNET_READ_RESULT_LIST* l = pRequest->lstResults + i;
            ReadAccessSpec spec = new ReadAccessSpec { ObjectId = new BacObjectId(l->objectID.type, (uint)l->objectID.instance), Properties = new List<PropertyReference>() };
            for (int j = 0; j < l->itemCount; j++)
                spec.Properties.Add(new PropertyReference(l->items[j].propertyID, Index(l->items[j].arrayIndex)));
            specs.Add(spec);
        }
        IList<ReadAccessResult> results = null;
        return Request(dev, phTransaction,
            p => Net.ReadPropertyMultiple(dev.Instance, specs, out results),
            (p, s, d, st, e) =>
            {
                tagBACNET_READ_RAW_RESULT_LIST* r = null;
                if (results != null)
                {
                    r = (tagBACNET_READ_RAW_RESULT_LIST*)Alloc(p, sizeof(tagBACNET_READ_RAW_RESULT_LIST));
                    r->lstCount = (uint)specs.Count;
                    r->lstResults = (tagBACNET_READ_RESULT_LIST*)Alloc(p, sizeof(tagBACNET_READ_RESULT_LIST) * Math.Max(1, specs.Count));
                    for (int i = 0; i < specs.Count; i++)
                    {
                        tagBACNET_READ_RESULT_LIST* l = r->lstResults + i;
                        l->objectID.type = specs[i].ObjectId.Type;
                        l->objectID.instance = (int)specs[i].ObjectId.Instance;
                        List<ReadAccessResult> mine = new List<ReadAccessResult>();
                        foreach (ReadAccessResult res in results)
                            if (res.ObjectId.Equals(specs[i].ObjectId))
                                mine.Add(res);
                        l->itemCount = mine.Count;
                        l->items = (tagBACNET_READ_RESULT_ITEM*)Alloc(p, sizeof(tagBACNET_READ_RESULT_ITEM) * Math.Max(1, mine.Count));
                        for (int j = 0; j < mine.Count; j++)
                        {
                            tagBACNET_READ_RESULT_ITEM* item = l->items + j;
                            item->propertyID = mine[j].PropertyId;
                            item->arrayIndex = mine[j].ArrayIndex < 0 ? ArrayAll : (uint)mine[j].ArrayIndex;
                            if (mine[j].Error == null && mine[j].Value != null)
                            {
                                item->opResult = 1;
                                SetContents(p, &item->property, mine[j].Value);
                            }
                            else if (mine[j].Error != null)
                            {
                                item->error.type = tagBACNET_ERROR_TYPE.BACNET_ERR_BACNET_TYPE;
                                item->error.errClass = mine[j].Error.ErrorClass;
                                item->error.errCode = mine[j].Error.ErrorCode;
                            }
                        }
                    }
                }
                Reply(pfnComplete, p, s, d, st, r, e);
            });
    }

    public static tagBACNET_STATUS BACnetWriteProperty(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_OBJECT_ID* pObjectId, tagBACNET_PROPERTY_ID propertyId, uint arrayIndex, uint priority, tagBACNET_PROPERTY_CONTENTS* pContents, void* pfnComplete, void* phTransaction)
    {
        if (pObjectId == null || pContents == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        tagBACNET_OBJECT_ID id = *pObjectId;
        BacValue value = ToValue(pContents);
        return Request(dev, phTransaction,
            p => Net.WriteProperty(dev.Instance, id.type, (uint)id.instance, (int)propertyId, Index(arrayIndex), (int)priority, value),
            (p, s, d, st, e) => Ack(pfnComplete, p, s, d, st, e));
    }

    public static tagBACNET_STATUS BACnetWritePropertyMultiple(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_WRITE_MUL_INFO* pInfo, void* pfnComplete, void* phTransaction)
    {
        if (pInfo == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        List<WriteAccessSpec> specs = new List<WriteAccessSpec>();
        for (int i = 0; i < pInfo->lItems; i++)
        {
            tagBACNET_WRITE_LIST* l = pInfo->pItemList + i;
            for (int j = 0; j < l->lItems; j++)
            {
                tagBACNET_WRITE_ITEM* item = l->pItemList + j;
                specs.Add(new WriteAccessSpec { ObjectId = new BacObjectId(l->objId.type, (uint)l->objId.instance), PropertyId = item->propId, ArrayIndex = Index(item->arrayIndex), Priority = (int)item->priority, Value = ToValue(&item->value) });
            }
        }
        int firstFailed = -1;
        return Request(dev, phTransaction,
            p => Net.WritePropertyMultiple(dev.Instance, specs, out firstFailed),
            (p, s, d, st, e) =>
            {
                tagBACNET_DEV_OBJ_PROP_REFERENCE* ff = null;
                if (e != null && firstFailed >= 0 && firstFailed < specs.Count)
                {
                    ff = (tagBACNET_DEV_OBJ_PROP_REFERENCE*)Alloc(p, sizeof(tagBACNET_DEV_OBJ_PROP_REFERENCE));
                    ff->objectIdentifier.type = specs[firstFailed].ObjectId.Type;
                    ff->objectIdentifier.instance = (int)specs[firstFailed].ObjectId.Instance;
                    ff->propertyIdentifier = specs[firstFailed].PropertyId;
                    ff->arrayIndex = specs[firstFailed].ArrayIndex;
                }
                if (pfnComplete != null)
                    ((delegate* unmanaged[Cdecl]<void*, tagBACNET_ADDRESS*, tagBACNET_ADDRESS*, tagBACNET_STATUS, tagBACNET_ERROR*, tagBACNET_DEV_OBJ_PROP_REFERENCE*, void>)pfnComplete)(p.Tr.ToPointer(), s, d, st, e, ff);
            });
    }

    /// <summary>rangeType 0 = all items, 1 = by position (reference index 1-based, count may be negative).</summary>
    public static tagBACNET_STATUS BACnetReadRange(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_OBJECT_ID* pObjectId, tagBACNET_PROPERTY_ID propertyId, uint arrayIndex, int rangeType, uint referenceIndex, int count, void* pfnComplete, void* phTransaction)
    {
        if (pObjectId == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        tagBACNET_OBJECT_ID id = *pObjectId;
        PropertyValue value = null;
        int first = 0;
        bool more = false;
        return Request(dev, phTransaction,
            p =>
            {
                BacError err = Net.ReadProperty(dev.Instance, id.type, (uint)id.instance, (int)propertyId, Index(arrayIndex), out value);
                // This stub treats every nonzero rangeType as a range by position. BACnet
                // ReadRange also defines ranges by sequence number and by time, and this stub has
                // no handling for those.
                if (err == null && rangeType != 0)
                {
                    List<BacValue> items = new List<BacValue>(value.Values);
                    int start = count >= 0 ? (int)referenceIndex - 1 : (int)referenceIndex - 1 + count + 1;
                    start = Math.Max(0, start);
                    int n = Math.Max(0, Math.Min(Math.Abs(count), items.Count - start));
                    more = start + n < items.Count;
                    first = start;
                    value = new PropertyValue { PropertyId = value.PropertyId, ArrayIndex = value.ArrayIndex, Values = items.GetRange(Math.Min(start, items.Count), n).ToArray() };
                }
                return err;
            },
            (p, s, d, st, e) =>
            {
                tagBACNET_READ_RANGE_RESULT* r = (tagBACNET_READ_RANGE_RESULT*)Alloc(p, sizeof(tagBACNET_READ_RANGE_RESULT));
                r->objectID = id;
                r->propertyID = propertyId;
                r->arrayIndex = arrayIndex;
                if (value != null)
                {
                    SetContents(p, &r->contents, value);
                    r->firstSequenceNumber = (uint)first + 1;
                    SetBits(&r->resultFlags, new[] { first == 0, !more, more });
                }
                Reply(pfnComplete, p, s, d, st, r, e);
            });
    }

    public static tagBACNET_STATUS BACnetReadFile(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_OBJECT_ID* pFileId, int startPosition, uint requestedCount, byte recordAccess, void* pfnComplete, void* phTransaction)
    {
        if (pFileId == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        uint inst = (uint)pFileId->instance;
        byte[] data = null;
        bool eof = false;
        // In this stub, any nonzero recordAccess fails with an invalid-file-access-method error
        // before the simulated device is asked, so only stream access is served. BACnet
        // AtomicReadFile also defines record access.
        return Request(dev, phTransaction,
            p => recordAccess != 0 ? new BacError(ErrClass.Services, ErrCode.InvalidFileAccessMethod) : Net.AtomicReadFile(dev.Instance, inst, startPosition, (int)requestedCount, out data, out eof),
            (p, s, d, st, e) =>
            {
                tagBACNET_READ_FILE_RESULT* r = (tagBACNET_READ_FILE_RESULT*)Alloc(p, sizeof(tagBACNET_READ_FILE_RESULT));
                r->endOfFile = eof ? 1 : 0;
                r->fileStartPosition = startPosition;
                if (data != null)
                {
                    r->dataLength = (uint)data.Length;
                    r->data = (byte*)Alloc(p, Math.Max(1, data.Length));
                    for (int i = 0; i < data.Length; i++)
                        r->data[i] = data[i];
                }
                Reply(pfnComplete, p, s, d, st, r, e);
            });
    }

    public static tagBACNET_STATUS BACnetWriteFile(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_OBJECT_ID* pFileId, int startPosition, uint length, byte* pData, byte recordAccess, void* pfnComplete, void* phTransaction)
    {
        if (pFileId == null || (pData == null && length > 0))
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        uint inst = (uint)pFileId->instance;
        byte[] data = new byte[length];
        for (int i = 0; i < data.Length; i++)
            data[i] = pData[i];
        int actualStart = startPosition;
        // As with reading, this stub refuses record access (nonzero recordAccess) with an
        // invalid-file-access-method error and only writes in stream mode, whereas BACnet
        // AtomicWriteFile also defines record access.
        return Request(dev, phTransaction,
            p => recordAccess != 0 ? new BacError(ErrClass.Services, ErrCode.InvalidFileAccessMethod) : Net.AtomicWriteFile(dev.Instance, inst, startPosition, data, out actualStart),
            (p, s, d, st, e) =>
            {
                tagBACNET_WRITE_FILE_RESULT r;
                r.fileStartPosition = actualStart;
                Reply(pfnComplete, p, s, d, st, &r, e);
            });
    }

    public static tagBACNET_STATUS BACnetSubscribeCOV(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, uint processId, tagBACNET_OBJECT_ID* pObjectId, byte cancel, byte issueConfirmed, uint lifetime, void* pfnComplete, void* phTransaction)
    {
        return SubscribeCov(pDestinationAddress, processId, pObjectId, cancel, issueConfirmed, lifetime, -1, null, pfnComplete, phTransaction);
    }

    public static tagBACNET_STATUS BACnetSubscribeCOVProperty(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, uint processId, tagBACNET_OBJECT_ID* pObjectId, byte cancel, byte issueConfirmed, uint lifetime, tagBACNET_PROPERTY_ID propertyId, uint arrayIndex, float* pIncrement, void* pfnComplete, void* phTransaction)
    {
        return SubscribeCov(pDestinationAddress, processId, pObjectId, cancel, issueConfirmed, lifetime, (int)propertyId, pIncrement == null ? (float?)null : *pIncrement, pfnComplete, phTransaction);
    }

    static tagBACNET_STATUS SubscribeCov(tagBACNET_ADDRESS* pDest, uint processId, tagBACNET_OBJECT_ID* pObjectId, byte cancel, byte confirmed, uint lifetime, int propertyId, float? increment, void* pfnComplete, void* phTransaction)
    {
        if (pObjectId == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDest);
        tagBACNET_OBJECT_ID id = *pObjectId;
        return Request(dev, phTransaction,
            p => Net.SubscribeCOV(_lock, processId, dev.Instance, id.type, (uint)id.instance, cancel != 0, confirmed != 0, lifetime, n => Guard(delegate { DeliverCov(n); }), propertyId, increment),
            (p, s, d, st, e) => Ack(pfnComplete, p, s, d, st, e));
    }

    static void SetCovInfo(Pending p, tagBACNET_COV_NOTIF_INFO* info, CovNotification n)
    {
        info->subscriberProcessIdentifier = n.ProcessId;
        info->initiatingDeviceIdentifier.type = (int)tagBACNET_OBJECT_TYPE.OBJECT_DEVICE;
        info->initiatingDeviceIdentifier.instance = (int)n.InitiatingDevice;
        info->monitoredObjectIdentifier.type = n.MonitoredObject.Type;
        info->monitoredObjectIdentifier.instance = (int)n.MonitoredObject.Instance;
        info->timeRemaining = n.TimeRemaining;
        info->valueCount = (uint)n.Values.Count;
        info->values = (tagBACNET_PROPERTY_VALUE*)Alloc(p, sizeof(tagBACNET_PROPERTY_VALUE) * Math.Max(1, n.Values.Count));
        for (int i = 0; i < n.Values.Count; i++)
        {
            info->values[i].propertyID = n.Values[i].PropertyId;
            info->values[i].arrayIndex = n.Values[i].ArrayIndex < 0 ? ArrayAll : (uint)n.Values[i].ArrayIndex;
            SetContents(p, &info->values[i].value, n.Values[i]);
        }
    }

    static void DeliverCov(CovNotification n)
    {
        void* pfn = n.Confirmed ? _init.pfnConfCov : _init.pfnUnconfCov;
        DeviceInfo dev = Net.FindDevice(n.InitiatingDevice);
        if (!_initialized || pfn == null || dev == null)
            return;
        Pending p = new Pending();
        tagBACNET_COV_NOTIF_INFO info = new tagBACNET_COV_NOTIF_INFO();
        SetCovInfo(p, &info, n);
        Hook(pfn, &info, dev.Mac);
        FreeArena(p);
    }

    public static tagBACNET_STATUS BACnetAcknowledgeAlarm(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, uint processId, tagBACNET_OBJECT_ID* pObjectId, int eventStateAcknowledged, tagBACNET_TIME_STAMP* pEventTimeStamp, sbyte* pSource, tagBACNET_TIME_STAMP* pAckTimeStamp, void* pfnComplete, void* phTransaction)
    {
        if (pObjectId == null || pEventTimeStamp == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        BacObjectId id = new BacObjectId(pObjectId->type, (uint)pObjectId->instance);
        DateTime eventTime = ToDateTime(&pEventTimeStamp->timestamp.DateTime.date, &pEventTimeStamp->timestamp.DateTime.time);
        DateTime ackTime = pAckTimeStamp != null && pAckTimeStamp->tag == 2 ? ToDateTime(&pAckTimeStamp->timestamp.DateTime.date, &pAckTimeStamp->timestamp.DateTime.time) : DateTime.Now;
        string source = pSource != null ? new string(pSource) : string.Empty;
        return Request(dev, phTransaction,
            p => Net.AcknowledgeAlarm(dev.Instance, processId, id, eventStateAcknowledged, eventTime, source, ackTime),
            (p, s, d, st, e) => Ack(pfnComplete, p, s, d, st, e));
    }

    public static tagBACNET_STATUS BACnetGetEventInformation(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_OBJECT_ID* pLastReceived, void* pfnComplete, void* phTransaction)
    {
        DeviceInfo dev = FindDevice(pDestinationAddress);
        BacObjectId? last = pLastReceived == null ? (BacObjectId?)null : new BacObjectId(pLastReceived->type, (uint)pLastReceived->instance);
        IList<EventSummary> list = null;
        bool more;
        return Request(dev, phTransaction,
            p => Net.GetEventInformation(dev.Instance, last, out list, out more),
            (p, s, d, st, e) =>
            {
                tagBACNET_EVENT_INFO* head = null;
                for (int i = (list != null ? list.Count : 0) - 1; i >= 0; i--)
                {
                    tagBACNET_EVENT_INFO* ei = (tagBACNET_EVENT_INFO*)Alloc(p, sizeof(tagBACNET_EVENT_INFO));
                    ei->objectID.type = list[i].ObjectId.Type;
                    ei->objectID.instance = (int)list[i].ObjectId.Instance;
                    ei->eventState = list[i].EventState;
                    SetBits(&ei->acknowledgedTransitions, list[i].AckedTransitions);
                    SetTimeStamp(&ei->eventTimeStamps0, list[i].EventTimeStamps[0]);
                    SetTimeStamp(&ei->eventTimeStamps1, list[i].EventTimeStamps[1]);
                    SetTimeStamp(&ei->eventTimeStamps2, list[i].EventTimeStamps[2]);
                    ei->notifyType = list[i].NotifyType;
                    SetBits(&ei->eventEnable, list[i].EventEnable);
                    ei->eventPriorities0 = list[i].EventPriorities[0];
                    ei->eventPriorities1 = list[i].EventPriorities[1];
                    ei->eventPriorities2 = list[i].EventPriorities[2];
                    ei->next = head;
                    head = ei;
                }
                Reply(pfnComplete, p, s, d, st, head, e);
            });
    }

    public static tagBACNET_STATUS BACnetGetAlarmSummary(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, void* pfnComplete, void* phTransaction)
    {
        DeviceInfo dev = FindDevice(pDestinationAddress);
        IList<AlarmSummary> list = null;
        return Request(dev, phTransaction,
            p => Net.GetAlarmSummary(dev.Instance, out list),
            (p, s, d, st, e) =>
            {
                tagBACNET_ALARM_INFO* head = null;
                for (int i = (list != null ? list.Count : 0) - 1; i >= 0; i--)
                {
                    tagBACNET_ALARM_INFO* ai = (tagBACNET_ALARM_INFO*)Alloc(p, sizeof(tagBACNET_ALARM_INFO));
                    ai->objectID.type = list[i].ObjectId.Type;
                    ai->objectID.instance = (int)list[i].ObjectId.Instance;
                    ai->alarmState = list[i].AlarmState;
                    SetBits(&ai->acknowledgedTransitions, list[i].AckedTransitions);
                    ai->next = head;
                    head = ai;
                }
                Reply(pfnComplete, p, s, d, st, head, e);
            });
    }

    public static tagBACNET_STATUS BACnetGetEnrollmentSummary(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, int ackFilter, int eventStateFilter, void* pfnComplete, void* phTransaction)
    {
        DeviceInfo dev = FindDevice(pDestinationAddress);
        IList<EnrollmentSummary> list = null;
        return Request(dev, phTransaction,
            p => Net.GetEnrollmentSummary(dev.Instance, ackFilter, eventStateFilter, out list),
            (p, s, d, st, e) =>
            {
                tagBACNET_ENROLLMENT_INFO* head = null;
                for (int i = (list != null ? list.Count : 0) - 1; i >= 0; i--)
                {
                    tagBACNET_ENROLLMENT_INFO* en = (tagBACNET_ENROLLMENT_INFO*)Alloc(p, sizeof(tagBACNET_ENROLLMENT_INFO));
                    en->objectID.type = list[i].ObjectId.Type;
                    en->objectID.instance = (int)list[i].ObjectId.Instance;
                    en->eventType = list[i].EventType;
                    en->eventState = list[i].EventState;
                    en->priority = list[i].Priority;
                    en->notificationClass = list[i].NotificationClass;
                    en->next = head;
                    head = en;
                }
                Reply(pfnComplete, p, s, d, st, head, e);
            });
    }

    public static tagBACNET_STATUS BACnetReinitializeDevice(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, int reinitState, tagBACNET_STRING* pPassword, void* pfnComplete, void* phTransaction)
    {
        DeviceInfo dev = FindDevice(pDestinationAddress);
        string password = pPassword != null ? ToString(pPassword) : null;
        return Request(dev, phTransaction,
            p => Net.ReinitializeDevice(dev.Instance, reinitState, password),
            (p, s, d, st, e) => Ack(pfnComplete, p, s, d, st, e));
    }

    public static tagBACNET_STATUS BACnetDeviceCommControl(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, uint durationMinutes, int enableDisable, tagBACNET_STRING* pPassword, void* pfnComplete, void* phTransaction)
    {
        DeviceInfo dev = FindDevice(pDestinationAddress);
        string password = pPassword != null ? ToString(pPassword) : null;
        return Request(dev, phTransaction,
            p => Net.DeviceCommunicationControl(dev.Instance, durationMinutes, enableDisable, password),
            (p, s, d, st, e) => Ack(pfnComplete, p, s, d, st, e));
    }

    /// <summary>The simulated network holds no life safety objects: an existing object refuses the operation.</summary>
    public static tagBACNET_STATUS BACnetLifeSafetyOperation(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, uint processId, tagBACNET_STRING* pRequestingSource, int operation, tagBACNET_OBJECT_ID* pObjectId, void* pfnComplete, void* phTransaction)
    {
        DeviceInfo dev = FindDevice(pDestinationAddress);
        tagBACNET_OBJECT_ID id = pObjectId != null ? *pObjectId : new tagBACNET_OBJECT_ID();
        PropertyValue value;
        return Request(dev, phTransaction,
            p => Net.ReadProperty(dev.Instance, id.type, (uint)id.instance, PropId.ObjectName, -1, out value) ?? new BacError(ErrClass.Services, ErrCode.OptionalFunctionalityNotSupported),
            (p, s, d, st, e) => Ack(pfnComplete, p, s, d, st, e));
    }

    /// <summary>pObjectId->instance -1 asks the device to choose the instance.</summary>
    public static tagBACNET_STATUS BACnetCreateObject(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_OBJECT_ID* pObjectId, tagBACNET_PROPERTY_VALUE* pInitialValues, uint valueCount, void* pfnComplete, void* phTransaction)
    {
        if (pObjectId == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        int type = pObjectId->type;
        uint? inst = pObjectId->instance < 0 ? (uint?)null : (uint)pObjectId->instance;
        List<PropertyValue> initial = new List<PropertyValue>();
        for (uint i = 0; i < valueCount; i++)
            initial.Add(new PropertyValue { PropertyId = pInitialValues[i].propertyID, ArrayIndex = Index(pInitialValues[i].arrayIndex), Values = new[] { ToValue(&pInitialValues[i].value) } });
        BacObjectId newId = new BacObjectId();
        int firstFailed = 0;
        return Request(dev, phTransaction,
            p => Net.CreateObject(dev.Instance, type, inst, initial, out newId, out firstFailed),
            (p, s, d, st, e) =>
            {
                tagBACNET_OBJECT_ID id;
                id.type = newId.Type;
                id.instance = (int)newId.Instance;
                uint ff = (uint)firstFailed;
                if (pfnComplete != null)
                    ((delegate* unmanaged[Cdecl]<void*, tagBACNET_ADDRESS*, tagBACNET_ADDRESS*, tagBACNET_STATUS, tagBACNET_OBJECT_ID*, tagBACNET_ERROR*, uint*, void>)pfnComplete)(p.Tr.ToPointer(), s, d, st, e == null ? &id : null, e, &ff);
            });
    }

    public static tagBACNET_STATUS BACnetDeleteObject(tagBACNET_ADDRESS* pSourceAddress, tagBACNET_ADDRESS* pDestinationAddress, tagBACNET_OBJECT_ID* pObjectId, void* pfnComplete, void* phTransaction)
    {
        if (pObjectId == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = FindDevice(pDestinationAddress);
        tagBACNET_OBJECT_ID id = *pObjectId;
        return Request(dev, phTransaction,
            p => Net.DeleteObject(dev.Instance, id.type, (uint)id.instance),
            (p, s, d, st, e) => Ack(pfnComplete, p, s, d, st, e));
    }
    #endregion Confirmed services

    #region Backup and restore
    static byte Progress(void* pfn, Pending p, uint device, string fileName, uint fileInst, uint total, uint number, uint size, tagBACNET_STATUS st, tagBACNET_ERROR* e, bool finished)
    {
        tagBACNET_STRING name = new tagBACNET_STRING(), desc = new tagBACNET_STRING();
        SetString(p, &name, fileName ?? string.Empty);
        SetString(p, &desc, string.Empty);
        return ((delegate* unmanaged[Cdecl]<void*, uint, tagBACNET_STRING*, tagBACNET_STRING*, uint, uint, uint, uint, uint, tagBACNET_STATUS, tagBACNET_ERROR*, byte, byte>)pfn)
            (p.Tr.ToPointer(), device, &name, &desc, fileInst, total, number, size, size, st, e, finished ? (byte)1 : (byte)0);
    }

    /// <summary>The standard procedure against the network: reinitialize, move the configuration files, reinitialize.
    /// Files go to / come from backupPath as &lt;device&gt;_&lt;file instance&gt;.bin. The progress callback returns 0 to cancel.</summary>
    static tagBACNET_STATUS BackupRestore(bool backup, uint deviceInstance, tagBACNET_STRING* pPassword, sbyte* pPath, void* pfnProgress, void* phTransaction)
    {
        if (pPath == null || pfnProgress == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = Net.FindDevice(deviceInstance);
        string password = pPassword != null ? ToString(pPassword) : null;
        string path = new string(pPath);
        BacError fail = null;
        return Request(dev, phTransaction,
            p =>
            {
                BacError err = Net.ReinitializeDevice(deviceInstance, backup ? 2 : 4, password);
                if (err != null)
                    return err;
                PropertyValue files;
                err = Net.ReadProperty(deviceInstance, ObjType.Device, deviceInstance, PropId.ConfigurationFiles, -1, out files);
                for (int i = 0; err == null && i < files.Values.Length; i++)
                {
                    uint inst = ((BacObjectId)files.Values[i].Value).Instance;
                    string file = Path.Combine(path, deviceInstance + "_" + inst + ".bin");
                    byte[] data = null;
                    if (backup)
                    {
                        bool eof;
                        err = Net.AtomicReadFile(deviceInstance, inst, 0, int.MaxValue, out data, out eof);
                        if (err == null)
                            File.WriteAllBytes(file, data);
                    }
                    else
                    {
                        int start;
                        data = File.Exists(file) ? File.ReadAllBytes(file) : null;
                        err = data == null ? new BacError(ErrClass.Services, ErrCode.FileAccessDenied) : Net.AtomicWriteFile(deviceInstance, inst, 0, data, out start);
                    }
                    if (err == null && Progress(pfnProgress, p, deviceInstance, Path.GetFileName(file), inst, (uint)files.Values.Length, (uint)i + 1, (uint)data.Length, tagBACNET_STATUS.BACNET_STATUS_OK, null, false) == 0)
                    {
                        Net.ReinitializeDevice(deviceInstance, backup ? 3 : 6, password);
                        return new BacError(ErrClass.Services, ErrCode.Other);
                    }
                }
                fail = err;
                BacError end = Net.ReinitializeDevice(deviceInstance, backup ? 3 : err == null ? 5 : 6, password);
                return err ?? end;
            },
            (p, s, d, st, e) => Progress(pfnProgress, p, deviceInstance, null, 0, 0, 0, 0, st, e, true));
    }

    public static tagBACNET_STATUS BACnetBackupBACnetDevice(uint deviceInstance, tagBACNET_STRING* pPassword, sbyte* pBackupPath, void* pfnProgress, void* phTransaction)
    {
        return BackupRestore(true, deviceInstance, pPassword, pBackupPath, pfnProgress, phTransaction);
    }

    public static tagBACNET_STATUS BACnetRestoreBACnetDevice(uint deviceInstance, tagBACNET_STRING* pPassword, sbyte* pBackupPath, void* pfnProgress, void* phTransaction)
    {
        return BackupRestore(false, deviceInstance, pPassword, pBackupPath, pfnProgress, phTransaction);
    }
    #endregion Backup and restore

    #region Client data points and event subscriptions
    /// <summary>Registers a value of a remote device for COV (or polling); values arrive through pfnValue with pUserArg.</summary>
    public static tagBACNET_STATUS BACnetRegisterClientDataPoint(void* hCustomer, uint deviceInstance, tagBACNET_OBJECT_ID* pObjectId, tagBACNET_PROPERTY_ID propertyId, uint arrayIndex, byte subscribeCov, uint lifetime, byte poll, uint pollInterval, float increment, void* pfnValue, void* pfnState, void* pfnUnsubscribed, void* pUserArg)
    {
        if (!_initialized)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED;
        if (pObjectId == null || pfnValue == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        DeviceInfo dev = Net.FindDevice(deviceInstance);
        if (dev == null)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_FOUND;
        DataPoint dp = new DataPoint { DevId = deviceInstance, ObjId = *pObjectId, PropId = propertyId, Index = arrayIndex, PfnValue = new IntPtr(pfnValue), PfnUnsubscribed = new IntPtr(pfnUnsubscribed), UserArg = new IntPtr(pUserArg), OnlyChanges = ((long)hCustomer & 1) != 0 };
        lock (_lock)
            _dataPoints[dp.UserArg] = dp;
        if (subscribeCov != 0)
        {
            BacError err = Net.SubscribeCOV(dp, 1, deviceInstance, dp.ObjId.type, (uint)dp.ObjId.instance, false, false, lifetime, n => Guard(delegate { DeliverDataPoint(dp, n.Values, false); }),
                propertyId == (tagBACNET_PROPERTY_ID)PropId.PresentValue ? -1 : (int)propertyId, increment > 0 ? increment : (float?)null);
            if (err != null && !err.NoResponse)
            {
                lock (_lock)
                    _dataPoints.Remove(dp.UserArg);
                return tagBACNET_STATUS.BACNET_STATUS_BACNET_ERROR;
            }
        }
        if (poll != 0 || subscribeCov == 0)
            dp.PollTimer = new Timer(delegate { Guard(delegate { PollDataPoint(dp); }); }, null, 0, Math.Max(100, (int)pollInterval));
        if (pfnState != null)
            Run(delegate
            {
                tagBACNET_REMOTE_DEVICE_CAPS caps = new tagBACNET_REMOTE_DEVICE_CAPS { maxApdu = dev.MaxApdu, segmentation = dev.Segmentation, vendorId = (ushort)dev.VendorId };
                ((delegate* unmanaged[Cdecl]<uint, uint, tagBACNET_REMOTE_DEVICE_CAPS*, void*, void>)pfnState)(deviceInstance, 1, &caps, pUserArg);
            });
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    static void PollDataPoint(DataPoint dp)
    {
        PropertyValue value;
        BacError err = Net.ReadProperty(dp.DevId, dp.ObjId.type, (uint)dp.ObjId.instance, (int)dp.PropId, Index(dp.Index), out value);
        if (err == null)
            DeliverDataPoint(dp, new[] { value }, true);
    }

    static void DeliverDataPoint(DataPoint dp, IList<PropertyValue> values, bool polled)
    {
        foreach (PropertyValue v in values)
        {
            if (v.PropertyId != (int)dp.PropId)
                continue;
            Pending p = new Pending();
            tagBACNET_PROPERTY_CONTENTS c = new tagBACNET_PROPERTY_CONTENTS();
            SetContents(p, &c, v);
            byte[] raw = new byte[c.length];
            if (c.value != null)
                for (int i = 0; i < raw.Length; i++)
                    raw[i] = ((byte*)c.value)[i];
            bool unchanged = dp.LastValue != null && Convert.ToBase64String(dp.LastValue) == Convert.ToBase64String(raw) && c.tag != 112;
            dp.LastValue = raw;
            lock (_lock)
                if (!_dataPoints.ContainsKey(dp.UserArg))
                    unchanged = true;
            if (!(unchanged && dp.OnlyChanges))
            {
                tagBACNET_OBJECT_ID id = dp.ObjId;
                ((delegate* unmanaged[Cdecl]<uint, tagBACNET_OBJECT_ID*, tagBACNET_PROPERTY_ID, uint, tagBACNET_PROPERTY_CONTENTS*, tagBACNET_STATUS, tagBACNET_ERROR*, byte, void*, void>)dp.PfnValue.ToPointer())
                    (dp.DevId, &id, dp.PropId, dp.Index, &c, tagBACNET_STATUS.BACNET_STATUS_OK, null, polled ? (byte)1 : (byte)0, dp.UserArg.ToPointer());
            }
            FreeArena(p);
        }
    }

    static void RemoveDataPoint(IntPtr key, bool notify)
    {
        DataPoint dp;
        lock (_lock)
        {
            if (!_dataPoints.TryGetValue(key, out dp))
                return;
            _dataPoints.Remove(key);
        }
        if (dp.PollTimer != null)
            dp.PollTimer.Dispose();
        Net.SubscribeCOV(dp, 1, dp.DevId, dp.ObjId.type, (uint)dp.ObjId.instance, true, false, 0, null,
            dp.PropId == (tagBACNET_PROPERTY_ID)PropId.PresentValue ? -1 : (int)dp.PropId, null);
        if (notify && dp.PfnUnsubscribed != IntPtr.Zero)
        {
            tagBACNET_OBJECT_ID id = dp.ObjId;
            ((delegate* unmanaged[Cdecl]<uint, tagBACNET_OBJECT_ID*, byte, tagBACNET_PROPERTY_ID, uint, tagBACNET_STATUS, void*, void>)dp.PfnUnsubscribed.ToPointer())
                (dp.DevId, &id, 0, dp.PropId, dp.Index, tagBACNET_STATUS.BACNET_STATUS_OK, dp.UserArg.ToPointer());
        }
    }

    public static tagBACNET_STATUS BACnetUnregisterClientDataPoint(void* hCustomer, uint deviceInstance, tagBACNET_OBJECT_ID* pObjectId, tagBACNET_PROPERTY_ID propertyId, uint arrayIndex, byte p5, byte p6)
    {
        IntPtr key = IntPtr.Zero;
        lock (_lock)
            foreach (KeyValuePair<IntPtr, DataPoint> kvp in _dataPoints)
                if (kvp.Value.DevId == deviceInstance && kvp.Value.ObjId.type == pObjectId->type && kvp.Value.ObjId.instance == pObjectId->instance && kvp.Value.PropId == propertyId && kvp.Value.Index == arrayIndex)
                    key = kvp.Key;
        if (key == IntPtr.Zero)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_FOUND;
        RemoveDataPoint(key, true);
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    static readonly Dictionary<string, object> _eventRecipients = new Dictionary<string, object>();

    /// <summary>Subscribes the client to the device's event notifications of a notification class (the process id).</summary>
    public static tagBACNET_STATUS BACnetRegisterClientEventNotification(void* hCustomer, uint deviceInstance, uint notificationClass, int mode, void* pfnEvent, void* pUserArg)
    {
        if (!_initialized)
            return tagBACNET_STATUS.BACNET_STATUS_NOT_INITIALIZED;
        if (pfnEvent == null)
            return tagBACNET_STATUS.BACNET_STATUS_INVALID_PARAM;
        object recipient = new object();
        IntPtr pfn = new IntPtr(pfnEvent), arg = new IntPtr(pUserArg);
        BacError err = Net.AddEventRecipient(deviceInstance, recipient, notificationClass, mode == 2, n => Guard(delegate { DeliverClientEvent(pfn, arg, deviceInstance, n); }));
        if (err != null)
            return err.NoResponse ? tagBACNET_STATUS.BACNET_STATUS_TIMEOUT : tagBACNET_STATUS.BACNET_STATUS_BACNET_ERROR;
        lock (_lock)
            _eventRecipients[deviceInstance + ":" + notificationClass] = recipient;
        return tagBACNET_STATUS.BACNET_STATUS_OK;
    }

    static readonly object _station = new object();

    /// <summary>The devices' notification classes list this station as an unconfirmed recipient, as a site configures them.</summary>
    static void AddStationEventRecipients()
    {
        foreach (DeviceInfo d in Net.AllDevices())
        {
            uint instance = d.Instance;
            Net.AddEventRecipient(instance, _station, 0, false, n => Guard(delegate { DeliverStationEvent(instance, n); }));
        }
    }

    static void DeliverStationEvent(uint deviceInstance, EventNotification n)
    {
        DeviceInfo dev = Net.FindDevice(deviceInstance);
        if (!_initialized || dev == null)
            return;
        Pending p = new Pending();
        tagBACNET_EVENT_NOTIF_INFO info = new tagBACNET_EVENT_NOTIF_INFO();
        SetEventInfo(p, &info, n);
        Hook(_init.pfnUnconfEvent, &info, dev.Mac);
        FreeArena(p);
    }

    static void RemoveEventRecipients()
    {
        foreach (DeviceInfo d in Net.AllDevices())
            Net.RemoveEventRecipient(d.Instance, _station, 0);
        List<string> keys;
        lock (_lock)
            keys = new List<string>(_eventRecipients.Keys);
        foreach (string key in keys)
        {
            string[] parts = key.Split(':');
            BACnetUnregisterClientEventNotification(null, uint.Parse(parts[0]), uint.Parse(parts[1]));
        }
    }

    public static tagBACNET_STATUS BACnetUnregisterClientEventNotification(void* hCustomer, uint deviceInstance, uint notificationClass)
    {
        object recipient;
        lock (_lock)
        {
            if (!_eventRecipients.TryGetValue(deviceInstance + ":" + notificationClass, out recipient))
                return tagBACNET_STATUS.BACNET_STATUS_NOT_FOUND;
            _eventRecipients.Remove(deviceInstance + ":" + notificationClass);
        }
        BacError err = Net.RemoveEventRecipient(deviceInstance, recipient, notificationClass);
        return err == null ? tagBACNET_STATUS.BACNET_STATUS_OK : tagBACNET_STATUS.BACNET_STATUS_BACNET_ERROR;
    }

    static void SetEventInfo(Pending p, tagBACNET_EVENT_NOTIF_INFO* info, EventNotification n)
    {
        info->processIdentifier = n.ProcessId;
        info->initiatingDeviceIdentifier.type = (int)tagBACNET_OBJECT_TYPE.OBJECT_DEVICE;
        info->initiatingDeviceIdentifier.instance = (int)n.InitiatingDevice;
        info->eventObjectIdentifier.type = n.EventObject.Type;
        info->eventObjectIdentifier.instance = (int)n.EventObject.Instance;
        SetTimeStamp(&info->timeStamp, n.TimeStamp);
        info->notificationClass = n.NotificationClass;
        info->priority = n.Priority;
        info->eventType = n.EventType;
        SetString(p, &info->messageText, n.MessageText);
        info->notifyType = n.NotifyType;
        info->ackRequired = n.AckRequired;
        info->fromState = n.FromState;
        info->toState = n.ToState;
        info->eventValues = (tagBACNET_NOTIFICATION_PARAMETERS*)Alloc(p, sizeof(tagBACNET_NOTIFICATION_PARAMETERS));
        info->eventValues->tag = n.EventType;
        SetContents(p, &info->eventValues->value, new PropertyValue { ArrayIndex = -1, Values = new[] { BacValue.Real(n.ExceedingValue) } });
        if (n.StatusFlags != null)
            SetBits(&info->eventValues->statusFlags, n.StatusFlags);
    }

    static void DeliverClientEvent(IntPtr pfn, IntPtr arg, uint deviceInstance, EventNotification n)
    {
        if (!_initialized)
            return;
        Pending p = new Pending();
        tagBACNET_EVENT_NOTIF_INFO info = new tagBACNET_EVENT_NOTIF_INFO();
        SetEventInfo(p, &info, n);
        ((delegate* unmanaged[Cdecl]<uint, uint, tagBACNET_EVENT_NOTIF_INFO*, tagBACNET_STATUS, tagBACNET_ERROR*, void*, void>)pfn.ToPointer())
            (deviceInstance, n.NotificationClass, &info, tagBACNET_STATUS.BACNET_STATUS_OK, null, arg.ToPointer());
        DeviceInfo dev = Net.FindDevice(deviceInstance);
        if (dev != null && _initialized)
            Hook(n.Confirmed ? _init.pfnConfEvent : _init.pfnUnconfEvent, &info, dev.Mac);
        FreeArena(p);
    }
    #endregion Client data points and event subscriptions
}
