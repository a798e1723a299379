/*
 * Converts managed BACnet values from the base library into native structs whose memory comes from
 * Module1.malloc, and offers helpers that release specific native pointers. Each
 * BuildPropertyContentsOf method follows the same path: it asks the managed contents for a typed
 * list, sizes and zeroes a buffer through InitPropertyContents, then fills it element by element.
 * Composite elements are filled by Convert helpers that call one another: a date-time becomes a
 * date plus a time, a daily schedule becomes time values whose values are converted as property
 * contents, and a destination becomes a recipient plus bit strings and times. Buffers allocated
 * here belong to the native struct they are stored in. FreeBACnetString, ClearPropertyContents,
 * ClearReadRawResultList, ClearBACnetNetworkManagementMessage and CleanupBACnetPropertyBase each
 * release one kind of pointer and null it. InitializeApi pushes a fixed set of constants to
 * BACnetConstants and, once that succeeds, skips on later calls.
 */
using System;
using System.Text;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.CliBACnetWrapper
{
    public static unsafe partial class BACnetConverter
    {
        /// <summary>
        /// Set only after BACnetConstants.Init returns, so if Init throws the flag stays false and
        /// the next InitializeApi call tries again; once true, later calls do nothing.
        /// </summary>
        static bool _constantsInitialized = false;
        internal static void InitializeApi()
        {
            if (!_constantsInitialized)
            {

                // The literals are passed straight through in positional order, so their order
                // must match the parameter order of BACnetConstants.Init; nothing here checks or
                // names them.
                SolreZo.BACnet.BACnetBaseLibrary.BACnetConstants.Init(8u,
                                            6u,
                                            6u,
                                            1u,
                                            4194303u,
                                            0u,
                                            -1,
                                            0,
                                            -1,
                                            65535,
                                            255,
                                            32,
                                            33,
                                            34,
                                            255,
                                            255,
                                            255,
                                            255
                                            );
                _constantsInitialized = true;
            }

        }

        /// <summary>
        /// Fills the header of a native property-contents struct and gives it a zeroed buffer of
        /// sizeOf * elements bytes from Module1.malloc. For example, 3 doubles with sizeOf 8 give
        /// lValues 3, tag DOUBLE, length 24 and 24 zero bytes. The caller then writes the elements
        /// into value; the buffer stays with the struct and is not released here.
        /// </summary>
        private static void InitPropertyContents(tagBACNET_PROPERTY_CONTENTS* pPropCont, tagBACNET_DATA_TYPE tag, int sizeOf, uint elements)
        {
            pPropCont->lValues = (int)elements;
            pPropCont->tag = (int)tag;
            // length is in bytes: the element size times the entry count, not the entry count
            // itself.
            pPropCont->length = sizeOf * pPropCont->lValues;

            pPropCont->value = Module1.malloc((uint)pPropCont->length);
            // Zeroing matters because several Convert helpers leave fields untouched in some cases
            // (an unset device identifier, an unused calendar union member), and those fields then
            // read as zero.
            Module1.memset(pPropCont->value, 0, (uint)pPropCont->length);
        }

        /// <summary>
        /// Copies a bool list into a new native buffer tagged BOOLEAN, one sizeof(bool) slot per
        /// element. The other builders below repeat this shape with their own element type, tag and
        /// per-element conversion.
        /// </summary>
        private static void BuildPropertyContentsOfBoolean(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<bool>();
            // GetListOf returns null when the contents hold another element type; pRet is then
            // left exactly as the caller passed it, with no tag, count or buffer written.
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_BOOLEAN, sizeof(bool), (uint)list.Count);
            bool* pValue = (bool*)pRet->value;
            int i;
            // Elements are written by index, so the native order matches the list order.
            for (i=0;i<list.Count;i++)
            {
                pValue[i] = list[i];
            }
        }

        /// <summary>
        /// Unsigned values are copied as 32-bit uint and tagged UNSIGNED_INT.
        /// </summary>
        private static void BuildPropertyContentsOfUnsigned(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<uint>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_UNSIGNED_INT, sizeof(uint), (uint)list.Count);
            uint* pValue = (uint*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                pValue[i] = list[i];
            }
        }

        /// <summary>
        /// Signed values are copied as 32-bit int and tagged SIGNED_INT.
        /// </summary>
        private static void BuildPropertyContentsOfSigned(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<int>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_SIGNED_INT, sizeof(int), (uint)list.Count);
            int* pValue = (int*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                pValue[i] = list[i];
            }
        }

        /// <summary>
        /// Real values are copied as 4-byte float; the next builder handles 8-byte double under a
        /// separate tag.
        /// </summary>
        private static void BuildPropertyContentsOfReal(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<float>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_REAL, sizeof(float), (uint)list.Count);
            float* pValue = (float*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                pValue[i] = list[i];
            }
        }

        private static void BuildPropertyContentsOfDouble(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<double>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_DOUBLE, sizeof(double), (uint)list.Count);
            double* pValue = (double*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                pValue[i] = list[i];
            }
        }

        /// <summary>
        /// Each octet string element gets its own byte buffer inside ConvertBACnetOctetString, so
        /// the result owns one outer array plus one buffer per element whose managed array was not
        /// null.
        /// </summary>
        private static void BuildPropertyContentsOfOctetString(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetOctetString>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_OCTET_STRING, sizeof(tagBACNET_OCTET_STRING), (uint)list.Count);
            tagBACNET_OCTET_STRING* pValue = (tagBACNET_OCTET_STRING*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetOctetString(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfCharString(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetString>();
            if (list == null) // received wrong type
                return;

            // Unlike the other builders, the tag comes from the contents' own Tag rather than a
            // fixed constant, so the native data type follows whatever tag the managed contents
            // carry.
            tagBACNET_DATA_TYPE dt = (tagBACNET_DATA_TYPE)propCont.Tag.Value;
            InitPropertyContents(pRet, dt, sizeof(tagBACNET_STRING), (uint)list.Count);
            tagBACNET_STRING* pValue = (tagBACNET_STRING*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                // Each string element allocates its own text buffer in ConvertBACnetString;
                // FreeBACnetString is the matching release for a single element.
                ConvertBACnetString(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfBitString(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetBitString>();
            if (list == null) // received wrong type
                return;

            // Each element is packed by ConvertBACnetBitString, which clears the element first, so
            // a bit string over 80 bits ends up as an all-zero element.
            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_BIT_STRING, sizeof(tagBACNET_BIT_STRING), (uint)list.Count);
            tagBACNET_BIT_STRING* pValue = (tagBACNET_BIT_STRING*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetBitString(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Enumerated values use the same int list and the same layout as signed integers; only the
        /// ENUMERATED tag tells them apart, so a contents object holding ints converts under either
        /// builder.
        /// </summary>
        private static void BuildPropertyContentsOfEnumerated(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<int>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_ENUMERATED, sizeof(int), (uint)list.Count);
            int* pValue = (int*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                pValue[i] = list[i];
            }
        }

        /// <summary>
        /// Each date is mapped field by field, with day-of-week and month outside their accepted
        /// ranges turned into 0 by ConvertBACnetDate.
        /// </summary>
        private static void BuildPropertyContentsOfDate(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetDate>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_DATE, sizeof(tagBACNET_DATE), (uint)list.Count);
            tagBACNET_DATE* pValue = (tagBACNET_DATE*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetDate(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfTime(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetTime>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_TIME, sizeof(tagBACNET_TIME), (uint)list.Count);
            tagBACNET_TIME* pValue = (tagBACNET_TIME*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetTime(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Each date-time element is filled in place through its embedded date and time members,
        /// with no extra allocation.
        /// </summary>
        private static void BuildPropertyContentsOfDateTime(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetDateTime>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_DATETIME, sizeof(tagBACNET_DATE_TIME), (uint)list.Count);
            tagBACNET_DATE_TIME* pValue = (tagBACNET_DATE_TIME*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetDateTime(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Each time stamp element is handed to ConvertBACnetTimeStamp, writing into its slot of
        /// the zeroed array.
        /// </summary>
        private static void BuildPropertyContentsOfTimeStamp(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetTimeStamp>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_TIMESTAMP, sizeof(tagBACNET_TIME_STAMP), (uint)list.Count);
            tagBACNET_TIME_STAMP* pValue = (tagBACNET_TIME_STAMP*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetTimeStamp(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfDateRange(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetDateRange>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_DATERANGE, sizeof(tagBACNET_DATE_RANGE), (uint)list.Count);
            tagBACNET_DATE_RANGE* pValue = (tagBACNET_DATE_RANGE*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetDateRange(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Object identifiers are stored as two ints, instance and type, with no extra allocation.
        /// </summary>
        private static void BuildPropertyContentsOfObjectIdentifier(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetObjectId>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_OBJECTIDENTIFIER, sizeof(tagBACNET_OBJECT_ID), (uint)list.Count);
            tagBACNET_OBJECT_ID* pValue = (tagBACNET_OBJECT_ID*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetObjectId(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfDevObjReference(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetDevObjReference>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_DEV_OBJ_REFERENCE, sizeof(tagBACNET_DEV_OBJ_REFERENCE), (uint)list.Count);
            tagBACNET_DEV_OBJ_REFERENCE* pValue = (tagBACNET_DEV_OBJ_REFERENCE*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetDevObjReference(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfDevObjPropReference(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetDevObjPropReference>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_DEV_OBJ_PROP_REFERENCE, sizeof(tagBACNET_DEV_OBJ_PROP_REFERENCE), (uint)list.Count);
            tagBACNET_DEV_OBJ_PROP_REFERENCE* pValue = (tagBACNET_DEV_OBJ_PROP_REFERENCE*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetDevObjPropReference(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Calendar entries fill only the union member chosen by their tag; members not chosen stay
        /// zero from the buffer initialisation.
        /// </summary>
        private static void BuildPropertyContentsOfCalendar(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetCalendarEntry>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_CALENDAR_ENTRY, sizeof(tagBACNET_CALENDAR_ENTRY), (uint)list.Count);
            tagBACNET_CALENDAR_ENTRY* pValue = (tagBACNET_CALENDAR_ENTRY*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetCalendarEntry(list[i], pValue + i);
            }
        }

        /// <summary>
        /// A weekly schedule becomes an array of daily schedules, one per list entry; each daily
        /// schedule allocates its own time-value array, so freeing the outer buffer alone would not
        /// release the inner arrays.
        /// </summary>
        private static void BuildPropertyContentsOfWeeklySchedule(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetDailySchedule>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_WEEKLY_SCHEDULE, sizeof(tagBACNET_DAILY_SCHEDULE), (uint)list.Count);
            tagBACNET_DAILY_SCHEDULE* pValue = (tagBACNET_DAILY_SCHEDULE*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetDailySchedule(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Special events are converted one by one into the zeroed array by
        /// ConvertBACnetSpecialEvent.
        /// </summary>
        private static void BuildPropertyContentsOfExceptionSchedule(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetSpecialEvent>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_SPECIAL_EVENT, sizeof(tagBACNET_SPECIAL_EVENT), (uint)list.Count);
            tagBACNET_SPECIAL_EVENT* pValue = (tagBACNET_SPECIAL_EVENT*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetSpecialEvent(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfAddressBinding(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetAddressBinding>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_ADDRESS_BINDING, sizeof(tagBACNET_ADDRESS_BINDING), (uint)list.Count);
            tagBACNET_ADDRESS_BINDING* pValue = (tagBACNET_ADDRESS_BINDING*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetAddressBinding(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfDestination(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetDestination>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_DESTINATION, sizeof(tagBACNET_DESTINATION), (uint)list.Count);
            tagBACNET_DESTINATION* pValue = (tagBACNET_DESTINATION*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetDestination(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Priority array items are converted one per list entry, so the native count equals the
        /// managed list count rather than any fixed number of priorities.
        /// </summary>
        private static void BuildPropertyContentsOfPrioArray(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetPriorityArrayItem>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_PRIORITY_ARRAY, sizeof(tagBACNET_PRIORITY_ARRAY_ITEM), (uint)list.Count);
            tagBACNET_PRIORITY_ARRAY_ITEM* pValue = (tagBACNET_PRIORITY_ARRAY_ITEM*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetPriorityArrayItem(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Each action list element allocates its own command array inside ConvertBACnetActionList.
        /// </summary>
        private static void BuildPropertyContentsOfActionList(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetActionList>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_ACTION_LIST, sizeof(tagBACNET_ACTION_LIST), (uint)list.Count);
            tagBACNET_ACTION_LIST* pValue = (tagBACNET_ACTION_LIST*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetActionList(list[i], pValue + i);
            }
        }

        private static void BuildPropertyContentsOfVtSession(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetVtSession>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_VT_SESSION, sizeof(tagBACNET_VT_SESSION), (uint)list.Count);
            tagBACNET_VT_SESSION* pValue = (tagBACNET_VT_SESSION*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetVtSession(list[i], pValue + i);
            }
        }

        /// <summary>
        /// Recipients are converted in place into the array by ConvertBACnetRecipient.
        /// </summary>
        private static void BuildPropertyContentsOfRecipient(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            var list = propCont.GetListOf<BACnetRecipient>();
            if (list == null) // received wrong type
                return;

            InitPropertyContents(pRet, tagBACNET_DATA_TYPE.BACNET_APPLICATION_TAG_RECIPIENT, sizeof(tagBACNET_RECIPIENT), (uint)list.Count);
            tagBACNET_RECIPIENT* pValue = (tagBACNET_RECIPIENT*)pRet->value;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                ConvertBACnetRecipient(list[i], pValue + i);
            }
        }

        /// <summary>
        /// length comes from OctetCount while value_length and the allocated size come from the
        /// actual array length, so the two are set independently. For a 4-byte array, value_length
        /// is 4 and 4 bytes are allocated, zeroed and copied.
        /// </summary>
        internal static void ConvertBACnetOctetString(BACnetOctetString octetString, tagBACNET_OCTET_STRING* pBACnetOctetString)
        {
            pBACnetOctetString->length = octetString.OctetCount;
            if (octetString.OctetValue != null)
            {
                pBACnetOctetString->value_length = octetString.OctetValue.Length;
                pBACnetOctetString->value = (byte*)Module1.malloc((uint)pBACnetOctetString->value_length);
                Module1.memset((void*)pBACnetOctetString->value, 0, (uint)pBACnetOctetString->value_length);
                for (int i = 0; i < pBACnetOctetString->value_length; i++)
                {
                    pBACnetOctetString->value[i] = octetString.OctetValue[i];
                }
            }
            else
            {
                // With no array nothing is allocated and value is null, so this element has
                // nothing to free.
                pBACnetOctetString->value_length = 0;
                pBACnetOctetString->value = null;
            }
        }

        internal static void ConvertBACnetString(BACnetString bacnetString, tagBACNET_STRING* pBACnetString)
        {
            // Encoding and code page are copied whether or not there is text.
            pBACnetString->encoding = bacnetString.Encoding;
            pBACnetString->codePage = (short)bacnetString.Codepage;
            if (bacnetString.Value != null)
            {
                // The native bytes are whatever Encode produces for the chosen encoding, so length
                // counts encoded bytes, not characters.
                byte[] bytes = bacnetString.Encode();
                pBACnetString->length = bytes.Length;
                // Example: Encode returns 5 bytes, so length is 5, 6 bytes are allocated and
                // zeroed, bytes 0 to 4 are copied, and byte 5 stays zero as the terminator.
                pBACnetString->value = (byte*)Module1.malloc((uint)(pBACnetString->length + 1)); // +1 for terminating zero
                Module1.memset((void*)pBACnetString->value, 0, (uint)(pBACnetString->length + 1));
                for (int i = 0; i < pBACnetString->length; i++)
                {
                    pBACnetString->value[i] = bytes[i];
                }
            }
            else
            {
                pBACnetString->length = 0;
                pBACnetString->value = null;
            }
        }

        /// <summary>
        /// Releases the text buffer only when length is positive and value is set, then resets
        /// both, so a second call on the same struct does nothing.
        /// </summary>
        internal static void FreeBACnetString(tagBACNET_STRING* bacNetString)
        {
            if (bacNetString->length > 0 && bacNetString->value != null)
            {
                Module1.free((void*)bacNetString->value);
                bacNetString->value = null;
                bacNetString->length = 0;
            }
        }

        /// <summary>
        /// Packs bits most significant first: bit i goes into byte i / 8 at mask 0x80 &gt;&gt; (i %
        /// 8). Example: Length 10 with bits 0, 2, 8 and 9 set gives value[0] = 0x80 + 0x20 = 0xA0
        /// and value[1] = 0x80 + 0x40 = 0xC0, with bits_used 10.
        /// </summary>
        internal static void ConvertBACnetBitString(BACnetBitString bitString, tagBACNET_BIT_STRING* pBACnetBitString)
        {
            // The struct is cleared before the length check, so a string over 80 bits returns with
            // bits_used 0 and every value byte 0.
            Module1.memset((void*)pBACnetBitString, 0, 6 * 4);
            if (bitString.Length > 80)
                return; // bitstring too long.

            pBACnetBitString->bits_used = bitString.Length;

            int i = 0;
            // j runs up to Length / 8 inclusive, and the i < Length test ends the loop once every
            // bit is used; for Length 16 it stops after j = 1, and for Length 80 it writes bytes 0
            // to 9.
            for (int j = 0; (j <= (bitString.Length / 8)) && (i < bitString.Length); j++)
            {
                byte bzVal = 0;
                for (int mask = 0; (mask < 8) && (i < bitString.Length); mask++)
                {
                    bool b = bitString[i];
                    if (b)
                    {
                        // Adding works like OR here because each mask position is visited at most
                        // once per byte.
                        bzVal += (byte)(0x80 >> mask);
                    }
                    i++;   // increment the bit string from left to right
                }
                pBACnetBitString->value[j] = bzVal;
            }
        }


        internal static void ConvertBACnetObjectId(BACnetObjectId objectId, tagBACNET_OBJECT_ID* pBACnetObjectId)
        {
            // Instance number and type value are both stored through plain int casts.
            pBACnetObjectId->instance = (int)objectId.InstNumber;
            pBACnetObjectId->type = (int)objectId.Type.Value;
        }

        internal static void ConvertBACnetAddress(BACnetAddress address, tagBACNET_ADDRESS* pBACnetAddress)
        {
            // The first 12 bytes are cleared, then Len bytes of Adr are copied, so bytes past Len
            // stay zero; Len is used as given for both the copy count and the stored length.
            Module1.memset((void*)pBACnetAddress, 0, 12);
            pBACnetAddress->len = address.Len;
            pBACnetAddress->net = address.Net;
            for (int i = 0; i < address.Len; i++)
            {
                pBACnetAddress->adr[i] = address.Adr[i];
            }
        }

        internal static void ConvertBACnetDate(BACnetDate date, tagBACNET_DATE* pBACnetDate)
        {
            // Day of month is narrowed to sbyte and copied with no mapping.
            pBACnetDate->day = (sbyte)date.DayOfMonth;
            // DayOfWeek values 1 to 7 pass through unchanged; any other value, including 0,
            // becomes 0. Example: DayOfWeek 3 hits case 2 and gives wday 3, while DayOfWeek 8
            // falls to default and gives 0.
            switch (date.DayOfWeek - 1)
            {
                case 0:
                    pBACnetDate->wday = 1;
                    break;
                case 1:
                    pBACnetDate->wday = 2;
                    break;
                case 2:
                    pBACnetDate->wday = 3;
                    break;
                case 3:
                    pBACnetDate->wday = 4;
                    break;
                case 4:
                    pBACnetDate->wday = 5;
                    break;
                case 5:
                    pBACnetDate->wday = 6;
                    break;
                case 6:
                    pBACnetDate->wday = 7;
                    break;
                default:
                    pBACnetDate->wday = 0;
                    break;
            }
            // Month values 1 to 14 pass through unchanged and any other value gives 0; for example
            // Month 12 hits case 11 and gives 12, Month 15 gives 0.
            switch (date.Month - 1)
            {
                case 0:
                    pBACnetDate->month = 1;
                    break;
                case 1:
                    pBACnetDate->month = 2;
                    break;
                case 2:
                    pBACnetDate->month = 3;
                    break;
                case 3:
                    pBACnetDate->month = 4;
                    break;
                case 4:
                    pBACnetDate->month = 5;
                    break;
                case 5:
                    pBACnetDate->month = 6;
                    break;
                case 6:
                    pBACnetDate->month = 7;
                    break;
                case 7:
                    pBACnetDate->month = 8;
                    break;
                case 8:
                    pBACnetDate->month = 9;
                    break;
                case 9:
                    pBACnetDate->month = 10;
                    break;
                case 10:
                    pBACnetDate->month = 11;
                    break;
                case 11:
                    pBACnetDate->month = 12;
                    break;
                case 12:
                    pBACnetDate->month = 13;
                    break;
                case 13:
                    pBACnetDate->month = 14;
                    break;
                default:
                    pBACnetDate->month = 0;
                    break;
            }
            // The year is narrowed to short and copied as given.
            pBACnetDate->year = (short)date.Year;
        }

        internal static void ConvertBACnetTime(BACnetTime time, tagBACNET_TIME* pBACnetTime)
        {
            // Every component is narrowed to sbyte with no range mapping.
            pBACnetTime->hour = (sbyte)time.Hour;
            pBACnetTime->min = (sbyte)time.Minute;
            pBACnetTime->sec = (sbyte)time.Second;
            pBACnetTime->hundredths = (sbyte)time.Hundredths;
        }

        internal static void ConvertBACnetDateTime(BACnetDateTime dateTime, tagBACNET_DATE_TIME* pBACnetDateTime)
        {
            // Both halves are written into members embedded in the target struct, so no memory is
            // allocated.
            ConvertBACnetDate(dateTime.Date, &pBACnetDateTime->date);
            ConvertBACnetTime(dateTime.Time, &pBACnetDateTime->time);
        }

        internal static void ConvertBACnetDateRange(BACnetDateRange dateRange, tagBACNET_DATE_RANGE* pBACnetDateRange)
        {
            ConvertBACnetDate(dateRange.Start, &pBACnetDateRange->startdate);
            ConvertBACnetDate(dateRange.End, &pBACnetDateRange->enddate);
        }

        internal static void ConvertBACnetWeekNDay(BACnetWeekNDay weekNDay, tagBACNET_WEEK_AND_DAY* pBACnetWeekNDay)
        {
            // All three fields are copied through int casts with no range mapping.
            pBACnetWeekNDay->month = (int)weekNDay.Month;
            pBACnetWeekNDay->week_of_month = (int)weekNDay.WeekOfMonth;
            pBACnetWeekNDay->weekday = (int)weekNDay.DayOfWeek;
        }

        internal static void ConvertBACnetDevObjReference(BACnetDevObjReference devObjReference, tagBACNET_DEV_OBJ_REFERENCE* pBACnetDevObjReference)
        {
            ConvertBACnetObjectId(devObjReference.ObjectId, &pBACnetDevObjReference->objectIdentifier);
            pBACnetDevObjReference->deviceIdentifierFlag = devObjReference.IsDeviceIdValid;
            // The device identifier is written only when the flag is true; otherwise that field
            // keeps its prior content, which is zero when the target came from
            // InitPropertyContents.
            if (pBACnetDevObjReference->deviceIdentifierFlag)
            {
                ConvertBACnetObjectId(devObjReference.DeviceId, &pBACnetDevObjReference->deviceIdentifier);
            }
        }

        internal static void ConvertBACnetDevObjPropReference(BACnetDevObjPropReference devObjPropReference, tagBACNET_DEV_OBJ_PROP_REFERENCE* pBACnetDevObjPropReference)
        {
            ConvertBACnetObjectId(devObjPropReference.ObjectId, &pBACnetDevObjPropReference->objectIdentifier);
            // Property id and array index are copied along with the object id; the device
            // identifier again follows the validity flag.
            pBACnetDevObjPropReference->propertyIdentifier = (int)devObjPropReference.PropertyId.Value;
            pBACnetDevObjPropReference->arrayIndex = devObjPropReference.ArrayIndex;
            pBACnetDevObjPropReference->deviceIdentifierFlag = devObjPropReference.IsDeviceIdValid;
            if (pBACnetDevObjPropReference->deviceIdentifierFlag)
            {
                ConvertBACnetObjectId(devObjPropReference.DeviceId, &pBACnetDevObjPropReference->deviceIdentifier);
            }
        }

        internal static void ConvertBACnetCalendarEntry(BACnetCalendarEntry calendarEntry, tagBACNET_CALENDAR_ENTRY* pBACnetCalendarEntry)
        {
            // The tag is stored first and then rewritten to the same value inside each case; the
            // switch chooses which union member is filled: 0 a date, 1 a date range, 2 a
            // week-and-day. Any other tag is stored with no value written.
            pBACnetCalendarEntry->tag = calendarEntry.Tag;
            switch (calendarEntry.Tag)
            {
                case 0:
                    ConvertBACnetDate(calendarEntry.Date, &pBACnetCalendarEntry->value.date);
                    pBACnetCalendarEntry->tag = 0;
                    break;
                case 1:
                    ConvertBACnetDateRange(calendarEntry.DateRange, &pBACnetCalendarEntry->value.dateRange);
                    pBACnetCalendarEntry->tag = 1;
                    break;
                case 2:
                    ConvertBACnetWeekNDay(calendarEntry.WeekAndDay, &pBACnetCalendarEntry->value.weekNDay);
                    pBACnetCalendarEntry->tag = 2;
                    break;
                default:
                    pBACnetCalendarEntry->tag = calendarEntry.Tag;
                    break;
            }
        }

        /// <summary>
        /// Allocates a zeroed array of EntryCount time values, converts each entry into it, and
        /// stores the pointer last, so entries_length and entries describe the same array.
        /// </summary>
        internal static void ConvertBACnetDailySchedule(BACnetDailySchedule dailySchedule, tagBACNET_DAILY_SCHEDULE* pBACnetDailySchedule)
        {
            pBACnetDailySchedule->entries_length = dailySchedule.EntryCount;
            tagBACNET_TIME_VALUE* pTimeValues = (tagBACNET_TIME_VALUE*)Module1.malloc((uint)(pBACnetDailySchedule->entries_length * sizeof(tagBACNET_TIME_VALUE)));
            Module1.memset((void*)pTimeValues, 0, (uint)(pBACnetDailySchedule->entries_length * sizeof(tagBACNET_TIME_VALUE)));
            for (int i = 0; i < dailySchedule.EntryCount; i++)
            {
                ConvertBACnetTimeValue(dailySchedule.Entries[i], pTimeValues + i);
            }
            pBACnetDailySchedule->entries = pTimeValues;
        }

        internal static void ConvertBACnetTimeValue(BACnetTimeValueObject timeValue, tagBACNET_TIME_VALUE* pBACnetTimeValue)
        {
            ConvertBACnetTime(timeValue.Time, &pBACnetTimeValue->Time);
            // The value goes through ConvertBACnetPropertyContents, so each time value may own
            // further native memory beneath the daily schedule's array.
            ConvertBACnetPropertyContents(timeValue.Value, &pBACnetTimeValue->Value);
        }

        internal static void ConvertBACnetAddressBinding(BACnetAddressBinding addressBinding, tagBACNET_ADDRESS_BINDING* pBACnetAddressBinding)
        {
            // Both parts are filled in place; the address copy clears its own bytes before
            // copying.
            ConvertBACnetObjectId(addressBinding.DeviceObjectIdentifier, &pBACnetAddressBinding->deviceObjectIdentifier);
            ConvertBACnetAddress(addressBinding.DeviceAddress, &pBACnetAddressBinding->deviceAddress);
        }

        internal static void ConvertBACnetDestination(BACnetDestination destination, tagBACNET_DESTINATION* pBACnetDestination)
        {
            // The first 80 bytes of the destination are cleared before any field is set, so fields
            // not written below read as zero.
            Module1.memset((void*)pBACnetDestination, 0, 80);
            ConvertBACnetRecipient(destination.Recipient, &pBACnetDestination->recipient);
            // ValidDaysRaw and Transitions each go through ConvertBACnetBitString, so either one
            // comes out all zero when it is longer than 80 bits.
            ConvertBACnetBitString(destination.ValidDaysRaw, &pBACnetDestination->validDays);
            ConvertBACnetBitString(destination.Transitions, &pBACnetDestination->transitions);
            pBACnetDestination->issueConfNotifications = destination.IssueConfNotification;
            // The process id is stored through an int cast.
            pBACnetDestination->subscriberProcessIdentifier = (int)destination.ProcessId;
            ConvertBACnetTime(destination.FromTime, &pBACnetDestination->fromTime);
            ConvertBACnetTime(destination.ToTime, &pBACnetDestination->toTime);
        }

        internal static void ConvertBACnetVtSession(BACnetVtSession vtSession, tagBACNET_VT_SESSION* pBACnetVtSession)
        {
            // Both session ids are narrowed to sbyte.
            pBACnetVtSession->localVtSession = (sbyte)vtSession.LocalVtSessionId;
            pBACnetVtSession->remoteVtSession = (sbyte)vtSession.RemoteVtSessionId;
            ConvertBACnetAddress(vtSession.VtAddress, &pBACnetVtSession->vt_addr);
        }

        internal static void ConvertBACnetActionList(BACnetActionList actionList, tagBACNET_ACTION_LIST* pBACnetActionList)
        {
            // Same pattern as the daily schedule: a zeroed command array sized by Count, filled in
            // order, with the pointer stored after every command is converted.
            pBACnetActionList->commands_length = actionList.Count;
            tagBACNET_ACTION_COMMAND* pCommands = (tagBACNET_ACTION_COMMAND*)Module1.malloc((uint)(pBACnetActionList->commands_length * sizeof(tagBACNET_ACTION_COMMAND)));
            Module1.memset((void*)pCommands, 0, (uint)(pBACnetActionList->commands_length * sizeof(tagBACNET_ACTION_COMMAND)));
            for (int i = 0; i < actionList.Count; i++)
            {
                ConvertBACnetActionCommand(actionList[i], pCommands + i);
            }

            pBACnetActionList->commands = pCommands;
        }

        /// <summary>
        /// Writes firstSequenceNumber into the first int of the first log record. This happens only
        /// when a buffer is present, the object is a trend log, the property is the log buffer and
        /// there is at least one value; in every other case the contents are untouched.
        /// </summary>
        internal static void SetReadRangeSequenceNumber(BACnetObjectType objType, BACnetPropertyId propId, tagBACNET_PROPERTY_CONTENTS* pContents, uint firstSequenceNumber)
        {
            if (pContents->value != null && objType.EnumValue == eBACnetObjectType.OBJECT_TRENDLOG && propId.EnumValue == eBACnetPropertyId.PROP_LOG_BUFFER && pContents->lValues > 0)
            {
                tagBACNET_LOG_RECORD* pRecords = (tagBACNET_LOG_RECORD*)pContents->value;
                // the sequence number is the first member of the first log record
                *(int*)pRecords = (int)firstSequenceNumber;
            }
        }

        internal static void CleanupBACnetPropertyBase(BACnetPropertyBase bacnetPropertyBase)
        {
            // Clears the managed PtrPropertyContent before deleting, so the object no longer
            // points at the released memory and a repeat call sees null and does nothing.
            void* ptr = bacnetPropertyBase.PtrPropertyContent.ToPointer();
            if (ptr != null)
            {
                bacnetPropertyBase.PtrPropertyContent = UIntPtr.Zero;
                Module1.delete(ptr, 0u);
            }
        }



        internal static void ConvertByteArray(byte[] source, byte* byteArray, int length)
        {
            // Zero-fills length bytes, then copies the smaller of length and source.Length.
            // Example: a 16-byte source with length 4 copies only its first 4 bytes; a 2-byte
            // source leaves bytes 2 and 3 zero.
            Module1.memset((void*)byteArray, 0, (uint)length);

            for (int i = 0; i < ((length < source.Length) ? length : source.Length); i++)
            {
                byteArray[i] = source[i];
            }
        }

        internal static void ConvertBACnetBroadcastDistributionTableEntry(BACnetBroadcastDistributionTableEntry entry, tagBACNET_BVLL_BDT_ENTRY* pBDT_Entry)
        {
            // The 10 bytes are laid out as the address in bytes 0 to 3, the port field, and the
            // mask starting at byte 6.
            Module1.memset((void*)pBDT_Entry, 0, 10);

            // An address with more than 4 bytes is cut to its first 4 by ConvertByteArray, and a
            // shorter one is padded with zeros.
            ConvertByteArray(entry.IpAddress.GetAddressBytes(), (byte*)pBDT_Entry, 4);
            pBDT_Entry->port = entry.UdpPort;
            ConvertByteArray(entry.DistributionMask.GetAddressBytes(), (byte*)pBDT_Entry + 6, 4);
        }

        internal static void ClearBACnetNetworkManagementMessage(tagBACNET_NETWORK_MANAGEMENT_MESSAGE* pNMM)
        {
            // Only a message of type 0 whose BVLL service type is 1 owns the write-BDT entry array
            // freed here; any other message is left untouched.
            if (pNMM->type == 0)
            {
                tagBACNET_NMM_BVLL* nmmbcvll = (tagBACNET_NMM_BVLL*)&pNMM->data.bvllMsg;
                if (nmmbcvll->serviceType == 1)
                {
                    tagBACNET_BVLL_WRITE_BDT* writeBDT = &(nmmbcvll->writeBDT);
                    if (writeBDT->entries != null)
                    {
                        Module1.free((void*)writeBDT->entries);
                        // Nulling the pointer makes a second call on the same message a no-op.
                        writeBDT->entries = null;
                    }
                }
            }
        }

        /// <summary>
        /// Resets a caller-owned contents struct to empty, taking the tag from the database
        /// property description for this object type and property id, or -1 when no description is
        /// found. The lookup runs even when cont is null, but nothing is written in that case.
        /// </summary>
        internal static void BuildUpPropertyContents(BACnetObjectType objType, int propId, tagBACNET_PROPERTY_CONTENTS* cont)
        {
            tagBACNET_PROPERTY_DESCRIPTION* pPropertyDescription =
            Module1.BACnetGetDatabaseObjectPropertyDescription((tagBACNET_OBJECT_TYPE)(int)objType.Value, (tagBACNET_PROPERTY_ID)propId, 0);
            if ((pPropertyDescription != null) && (cont != null))
            {
                cont->tag = (int)pPropertyDescription->tag;
                cont->lValues = 0;
                cont->length = 0;
                cont->value = null;
                cont->unknown = null;
                cont->completeSize = 0;
            }
            else // Build-up dummy container BACNET_PROPERTY_CONTENTS
            {

                if (cont != null)
                {
                    cont->tag = -1;
                    cont->lValues = 0;
                    cont->length = 0;
                    cont->value = null;
                    cont->unknown = null;
                    cont->completeSize = 0;
                }
            }
        }

        /// <summary>
        /// Releases value through BACnetFreeStackAllocatedMemory and nulls it; tag, lValues and
        /// length keep their old values.
        /// </summary>
        internal static void ClearPropertyContents(tagBACNET_PROPERTY_CONTENTS* cont)
        {
            if (cont != null && cont->value != null)
            {
                Module1.BACnetFreeStackAllocatedMemory(cont->value);
                cont->value = null;
            }
        }


        /// <summary>
        /// Releases the result list the same way and nulls lstResults, so calling it twice is
        /// harmless.
        /// </summary>
        internal static void ClearReadRawResultList(tagBACNET_READ_RAW_RESULT_LIST* rrrl)
        {
            if (rrrl != null && rrrl->lstResults != null)
            {
                Module1.BACnetFreeStackAllocatedMemory(rrrl->lstResults);
                rrrl->lstResults = null;
            }
        }
    }
}
