// Stand-in for the native BACnet stack (BACstack C API) and the BACnet/IP network behind it: the stack's
// property database (property data types and flags per object type) and its text helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

public static unsafe partial class Module1
{
    const uint R = 0x01, W = 0x02, Req = 0x04, Cov = 0x400, Cmd = 0x8000;

    // name, property id, data type tag (-1 = present-value type of the object), flags
    static readonly object[] _properties =
    {
        "acked-transitions", 0, 128, R, "active-text", 4, 112, R | W, "apdu-segment-timeout", 10, 32, R | Req,
        "apdu-timeout", 11, 32, R | Req, "application-software-version", 12, 112, R | Req, "archive", 13, 16, R | W | Req,
        "notification-class", 17, 32, R | W, "cov-increment", 22, 64, R | W, "daylight-savings-status", 24, 16, R,
        "deadband", 25, 64, R | W, "description", 28, 112, R | W, "device-address-binding", 30, 274, R | Req,
        "event-enable", 35, 128, R | W, "event-state", 36, 144, R | Req, "file-access-method", 41, 144, R | Req,
        "file-size", 42, 32, R | Req, "file-type", 43, 112, R | Req, "firmware-revision", 44, 112, R | Req,
        "high-limit", 45, 64, R | W, "inactive-text", 46, 112, R | W, "limit-enable", 52, 128, R | W,
        "local-date", 56, 160, R, "local-time", 57, 176, R, "location", 58, 112, R | W, "low-limit", 59, 64, R | W,
        "max-apdu-length-accepted", 62, 32, R | Req, "model-name", 70, 112, R | Req, "modification-date", 71, 258, R | Req,
        "notify-type", 72, 144, R | W, "number-of-apdu-retries", 73, 32, R | Req, "number-of-states", 74, 32, R | Req,
        "object-identifier", 75, 192, R | Req, "object-list", 76, 192, R | Req, "object-name", 77, 112, R | W | Req,
        "object-type", 79, 144, R | Req, "out-of-service", 81, 16, R | W | Req, "polarity", 84, 144, R | W,
        "present-value", 85, -1, R | W | Req | Cov, "priority-array", 87, 256, R, "protocol-object-types-supported", 96, 128, R | Req,
        "protocol-services-supported", 97, 128, R | Req, "protocol-version", 98, 32, R | Req, "read-only", 99, 16, R | Req,
        "reliability", 103, 144, R, "relinquish-default", 104, -1, R | W, "segmentation-supported", 107, 144, R | Req,
        "state-text", 110, 112, R | W, "status-flags", 111, 128, R | Req | Cov, "system-status", 112, 144, R | Req,
        "time-delay", 113, 32, R | W, "units", 117, 144, R | W | Req, "utc-offset", 119, 48, R,
        "vendor-identifier", 120, 32, R | Req, "vendor-name", 121, 112, R | Req, "event-time-stamps", 130, 272, R,
        "protocol-revision", 139, 32, R | Req, "backup-failure-timeout", 153, 32, R | W, "configuration-files", 154, 192, R,
        "database-revision", 155, 32, R | Req, "last-restore-time", 157, 272, R, "max-segments-accepted", 167, 32, R,
        "property-list", 371, 144, R | Req
    };

    static readonly int[] _common = { 75, 77, 79, 28, 371 };
    static readonly int[] _analog = { 85, 111, 36, 81, 117, 103, 22, 17, 45, 59, 25, 52, 35, 0, 72, 113, 130 };
    static readonly int[] _binary = { 85, 111, 36, 81, 84, 4, 46, 103, 17, 35, 0, 72, 113, 130 };
    static readonly int[] _multiState = { 85, 111, 36, 81, 74, 110, 103, 17, 35, 0, 72, 113, 130 };
    static readonly int[] _device = { 112, 121, 120, 70, 44, 12, 58, 98, 139, 97, 96, 76, 62, 107, 11, 10, 73, 30, 155, 167, 56, 57, 119, 24, 154, 157, 153 };
    static readonly int[] _file = { 43, 42, 71, 13, 99, 41 };
    static readonly int[] _notificationClass = { 17 };

    static readonly Dictionary<int, IntPtr> _descriptionLists = new Dictionary<int, IntPtr>();
    static readonly Dictionary<long, IntPtr> _texts = new Dictionary<long, IntPtr>();

    static int[] ObjectProperties(tagBACNET_OBJECT_TYPE objectType, out int presentValueTag, out bool commandable)
    {
        int t = (int)objectType;
        commandable = t == 1 || t == 2 || t == 4 || t == 5 || t == 14 || t == 19;
        presentValueTag = t <= 2 ? 64 : t <= 5 ? 144 : 32;
        if (t <= 2) return _analog;
        if (t <= 5) return _binary;
        if (t == 13 || t == 14 || t == 19) return _multiState;
        if (t == 8) return _device;
        if (t == 10) return _file;
        if (t == 15) return _notificationClass;
        return null;
    }

    static bool FillDescription(tagBACNET_PROPERTY_DESCRIPTION* d, int propertyId, int presentValueTag, bool commandable)
    {
        for (int i = 0; i < _properties.Length; i += 4)
        {
            if ((int)_properties[i + 1] != propertyId)
                continue;
            int tag = (int)_properties[i + 2];
            d->property = (uint)propertyId;
            d->tag = tag < 0 ? presentValueTag : tag;
            d->flags = (uint)_properties[i + 3] | (commandable && (propertyId == 85 || propertyId == 87 || propertyId == 104) ? Cmd : 0);
            d->bit_string_length = d->tag == (int)tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_BIT_STRING ? 24 : 0;
            d->nObjProps = propertyId == 87 ? 16 : 0;
            d->max_apdu_length = 0;
            return true;
        }
        return false;
    }

    public static tagBACNET_PROPERTY_DESCRIPTION_LIST* BACnetGetDatabaseObjectDescription(tagBACNET_OBJECT_TYPE objectType)
    {
        lock (_descriptionLists)
        {
            IntPtr list;
            if (_descriptionLists.TryGetValue((int)objectType, out list))
                return (tagBACNET_PROPERTY_DESCRIPTION_LIST*)list;
            int pvTag;
            bool commandable;
            int[] props = ObjectProperties(objectType, out pvTag, out commandable);
            if (props == null)
                return null;
            List<int> all = new List<int>(_common);
            all.AddRange(props);
            if (commandable)
                all.AddRange(new[] { 87, 104 });
            tagBACNET_PROPERTY_DESCRIPTION_LIST* l = (tagBACNET_PROPERTY_DESCRIPTION_LIST*)@new((uint)sizeof(tagBACNET_PROPERTY_DESCRIPTION_LIST));
            l->Descriptions = (tagBACNET_PROPERTY_DESCRIPTION*)@new((uint)(sizeof(tagBACNET_PROPERTY_DESCRIPTION) * all.Count));
            foreach (int prop in all)
                if (FillDescription(l->Descriptions + l->length, prop, pvTag, commandable))
                    l->length++;
            _descriptionLists[(int)objectType] = new IntPtr(l);
            return l;
        }
    }

    public static tagBACNET_PROPERTY_DESCRIPTION* BACnetGetDatabaseObjectPropertyDescription(tagBACNET_OBJECT_TYPE objectType, tagBACNET_PROPERTY_ID propertyId, byte reserved)
    {
        tagBACNET_PROPERTY_DESCRIPTION_LIST* l = BACnetGetDatabaseObjectDescription(objectType);
        for (uint i = 0; l != null && i < l->length; i++)
            if (l->Descriptions[i].property == (uint)propertyId)
                return l->Descriptions + i;
        return null;
    }

    static sbyte* Text(long key, string text)
    {
        lock (_texts)
        {
            IntPtr p;
            if (!_texts.TryGetValue(key, out p))
            {
                _texts[key] = p = Marshal.StringToHGlobalAnsi(text);
            }
            return (sbyte*)p;
        }
    }

    public static sbyte* BACnetPropertyIdToText(uint propertyId)
    {
        for (int i = 0; i < _properties.Length; i += 4)
            if ((int)_properties[i + 1] == propertyId)
                return Text(propertyId, (string)_properties[i]);
        return Text(propertyId, string.Empty);
    }

    /// <summary>Parses an EPICS value text ("NULL", true/false, numbers, "text", (type,instance)) into contents of the
    /// property's data type; returns the number of characters read, -1 when the text does not fit the type.</summary>
    public static int BACnetSScanContents(sbyte* text, tagBACNET_PROPERTY_CONTENTS** ppContents, int dataType, int reserved, void** ppBuffer, int maxSize, tagBACNET_PROPERTY_ID propertyId)
    {
        string s = new string(text).Trim();
        tagBACNET_PROPERTY_CONTENTS* c = (tagBACNET_PROPERTY_CONTENTS*)@new((uint)sizeof(tagBACNET_PROPERTY_CONTENTS));
        *ppContents = c;
        if (ppBuffer != null)
            *ppBuffer = c;
        c->lValues = 1;
        if (string.Equals(s, "NULL", StringComparison.OrdinalIgnoreCase))
        {
            c->tag = 0;
            return s.Length;
        }
        c->tag = dataType;
        c->length = ElementSize(dataType);
        c->value = @new((uint)c->length);
        CultureInfo inv = CultureInfo.InvariantCulture;
        try
        {
            switch (dataType)
            {
                case 16: *(byte*)c->value = bool.Parse(s) ? (byte)1 : (byte)0; break;
                case 32: *(uint*)c->value = uint.Parse(s, inv); break;
                case 48: *(int*)c->value = int.Parse(s, inv); break;
                case 64: *(float*)c->value = float.Parse(s, inv); break;
                case 80: *(double*)c->value = double.Parse(s, inv); break;
                case 144: *(int*)c->value = s.ToLowerInvariant() == "active" ? 1 : s.ToLowerInvariant() == "inactive" ? 0 : int.Parse(s, inv); break;
                case 112:
                    byte[] bytes = Encoding.UTF8.GetBytes(s.Trim('"'));
                    tagBACNET_STRING* str = (tagBACNET_STRING*)c->value;
                    str->length = bytes.Length;
                    str->value = (byte*)@new((uint)bytes.Length + 1);
                    Marshal.Copy(bytes, 0, new IntPtr(str->value), bytes.Length);
                    break;
                case 192:
                    string[] parts = s.Trim('(', ')').Split(',');
                    ((tagBACNET_OBJECT_ID*)c->value)->type = int.Parse(parts[0], inv);
                    ((tagBACNET_OBJECT_ID*)c->value)->instance = int.Parse(parts[1], inv);
                    break;
                default: return -1;
            }
        }
        catch (Exception)
        {
            return -1;
        }
        return s.Length;
    }
}
