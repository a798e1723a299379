/*
 * Converts native BACnet stack structures, reached through unsafe pointers, into managed BACnet
 * objects. The central path is ConvertBACnetPropertyContents. It passes a tagged contents block to
 * BuildPropertyContentList, which picks a builder by the numeric application tag. Each builder
 * walks a native array of lValues elements and converts each one with a Convert* helper. Some
 * helpers, such as the time-value and extended priority-array conversions, call
 * ConvertBACnetPropertyContents again, so conversion can recurse through nested structures. Other
 * entry points flatten write-multiple results, event-log ReadRange records and BVLL network
 * management messages, and read property descriptions from the native database reached through
 * Module1. The methods here keep no state of their own between calls, and every pointer they are
 * given must stay valid until the call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.CliBACnetWrapper
{
    public static partial class BACnetConvertToClr
    {
        /// <summary>
        /// Initialize the BACnetPropertyBase
        /// </summary>
        internal static BACnetPropertyBase InitializeBACnetPropertyBase(BACnetObjectType objType, BACnetPropertyId propId)
        {
            // Looks up the description for the object type and property through
            // GetPropertyDescription and wraps it in a new BACnetPropertyBase. The catch only
            // rethrows, so any failure in the lookup or the constructor reaches the caller
            // unchanged, with its original stack trace.
            BACnetPropertyBase retVal = null;
            retVal = null;

            try
            {
                BACnetPropertyDescription description = BACnetConvertToClr.GetPropertyDescription(objType, propId);
                retVal = new BACnetPropertyBase(description);
            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Flattens the two-level native write-multiple result into one flat list with one
        /// WritePropertyResult per written property. The outer level is objects and the inner level
        /// is each object's properties. Each result carries its parent object's ID plus the error
        /// class and code reported for that property. For example, two objects with three and one
        /// properties yield four results, and the first three share the first object's ID. A null
        /// info pointer yields an empty list, not null.
        /// </summary>
        internal static unsafe List<WritePropertyResult> InitializeWritePropertyMultipleResult(tagBACNET_WRITE_MUL_INFO* writeMultipleInfo)
        {
            int i, j;
            tagBACNET_WRITE_ITEM* item;
            tagBACNET_WRITE_LIST* writeList;

            List<WritePropertyResult> retVal = null;
            WritePropertyResult innerVal = null;

            try
            {
                retVal = new List<WritePropertyResult>();

                if (writeMultipleInfo != null)
                {
                    // lItems counts object entries at the outer level; the inner loop below uses
                    // the lItems of each write list to count its properties.
                    for(i = 0; i < writeMultipleInfo->lItems; i++)
                    {
                        // pItemList is a contiguous native array, so pointer arithmetic steps to
                        // the i-th object entry. The object ID is converted once here and reused
                        // for every property result of that object below.
                        writeList = writeMultipleInfo->pItemList + i;
                        BACnetObjectId objId = BACnetConvertToClr.ConvertBACnetObjectId(&writeList->objId);
                        for (j = 0; j < writeList->lItems; j++)
                        {
                            item = writeList->pItemList + j;
                            // The native property ID number is cast straight to BACnetPropertyId,
                            // so the enum must share the stack's numbering.
                            BACnetPropertyId propId = (BACnetPropertyId)item->propId;
                            // Error class and code are copied as received. The list keeps native
                            // order: objects in sequence, and properties in sequence within each
                            // object.
                            innerVal = new WritePropertyResult(objId, propId, item->errClass, item->errCode);
                            retVal.Add(innerVal);
                        }
                    }
                }

            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Converts the records of a ReadRange result on an event log into managed record objects,
        /// in native order, and returns them as a List&lt;object&gt;. Items is read as a contiguous
        /// array of ItemCount records. Each record's recordType selects both the managed record
        /// class and the member of the Element union that is read.
        /// </summary>
        internal static unsafe List<object> BuildEventLogRecords(tagBACNET_READ_RANGE_RESULT* pResult)
        {
            tagBACNET_EVENT_LOG_RECORD* record;
            BACnetEventLogRecord retVal = null;


            List<object> returnValue = null;

            BACnetEventLogRecordStatus statusRecord = null;
            BACnetEventLogRecordNotification notificationRecord = null;
            BACnetEventLogRecordTimeChange timeChangeRecord = null;

            returnValue = new List<object>();

            // ItemCount is cast to int for the loop bound. A count of zero returns an empty list.
            for (int i = 0; i < (int)pResult->ItemCount; i++)
            {
                retVal = null;
                record = pResult->Items + i;

                // recordType decides how the Element union is read. The code's own comments name
                // the cases: 0 reads the status bit string, 1 the event notification and 2 the
                // time-change value. Reading the wrong member would misread the same bytes as
                // another type.
                switch (record->recordType)
                {
                    case 0: //status record
                        statusRecord = new BACnetEventLogRecordStatus();
                        // The status is a native bit string, unpacked bit by bit by
                        // ConvertBACnetBitString into a BACnetBitString of the same length.
                        statusRecord.LogStatus = ConvertBACnetBitString(&record->Element.Status);
                        retVal = statusRecord;
                        break;
                    case 1: //notification record
                        notificationRecord = new BACnetEventLogRecordNotification();
                        notificationRecord.Notification = BACnetConvertToClr.ConvertBACnetEventNotifInfo(&record->Element.Notification);
                        retVal = notificationRecord;
                        break;
                    case 2: //timechange record
                        timeChangeRecord = new BACnetEventLogRecordTimeChange();
                        // The time-change element is assigned directly, with no conversion helper,
                        // unlike the other two record kinds.
                        timeChangeRecord.TimeChange = record->Element.TimeChange;
                        retVal = timeChangeRecord;
                        break;
                   default: break;
                }

                // The timestamp and sequence number belong to the record itself rather than to the
                // Element union. They are therefore set once on the base type after the switch
                // instead of in each case. The sequence is cast to uint before it is stored.
                retVal.TimeStamp = BACnetConvertToClr.ConvertBACnetDateTime(&record->timestamp);
                retVal.Sequence = (uint)record->Sequence;
                returnValue.Add(retVal);
            }
            return returnValue;

        }


        /// <summary>
        /// Dispatches on the numeric application tag of the contents block to the builder for that
        /// data type. Tags below 256 select the primitive types named in the builders' own
        /// comments. The higher tags select constructed types such as priority arrays, schedules,
        /// recipients and references. An unlisted tag leaves the result null, and
        /// ConvertBACnetPropertyContents turns that into empty content that still records the tag.
        /// </summary>
        private static unsafe List<object> BuildPropertyContentList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            try
            {
                switch ((int)pContents->tag)
                {
                    case 0:
                        retVal = BuildNullValueList(pContents);
                        break;
                    case 16:
                        retVal = BuildBooleanList(pContents);
                        break;
                    case 32:
                        retVal = BuildUnsignedList(pContents);
                        break;
                    case 48:
                        retVal = BuildSignedList(pContents);
                        break;
                    case 64:
                        retVal = BuildRealList(pContents);
                        break;
                    case 80:
                        retVal = BuildDoubleList(pContents);
                        break;
                    case 96:
                        retVal = BuildOctetStringList(pContents);
                        break;
                    case 112:
                        retVal = BuildCharStringList(pContents);
                        break;
                    case 128:
                        retVal = BuildBitStringList(pContents);
                        break;
                    case 144:
                        retVal = BuildEnumeratedList(pContents);
                        break;
                    case 160:
                        retVal = BuildDateList(pContents);
                        break;
                    case 176:
                        retVal = BuildTimeList(pContents);
                        break;
                    case 192:
                        retVal = BuildObjectIdentifierList(pContents);
                        break;
                    // From here on, the case labels are decimal, while the builders check the same
                    // numbers written in hex; for example, 256 here is 0x100 in BuildPrioArray.
                    case 256:
                        retVal = BuildPrioArray(pContents);
                        break;
                    case 258:
                        retVal = BuildDateTimeList(pContents);
                        break;
                    case 262:
                        retVal = BuildDateRangeList(pContents);
                        break;
                    case 264:
                        retVal = BuildCalendar(pContents);
                        break;
                    case 266:
                        retVal = BuildExceptionSchedule(pContents);
                        break;
                    case 268:
                        retVal = BuildRecipientList(pContents);
                        break;
                    case 270:
                        retVal = BuildDestinationList(pContents);
                        break;
                    case 271:
                        retVal = BuildWeeklySchedule(pContents);
                        break;
                    case 272:
                        retVal = BuildTimeStampList(pContents);
                        break;
                    case 274:
                        retVal = BuildAddressBindingList(pContents);
                        break;

                    case 275:
                        retVal = BuildDevObjPropReferenceList(pContents);
                        break;
                    case 278:
                        retVal = BuildActionList(pContents);
                        break;
                    case 282:
                        retVal = BuildDevObjReferenceList(pContents);
                        break;
                    // Tag 296 shares the character-string builder with tag 112.
                    // BuildCharStringList accepts both because its second check, 0x128, is the
                    // same value as 296.
                    case 296:
                        retVal = BuildCharStringList(pContents);
                        break;
                    case 298:
                        retVal = BuildVtSessionList(pContents);
                        break;
                    default: break;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Each Build* helper below repeats the tag check and returns null on a mismatch, so
        /// calling one directly with the wrong tag yields null rather than an exception. Here each
        /// of the lValues entries becomes the string "NULL", and the value pointer is never read.
        /// An lValues of 0 gives an empty list rather than null, in this and every other builder.
        /// </summary>
        private static unsafe List<object> BuildNullValueList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            if ((int)pContents->tag != 0) //0 == BACNET_APPLICATION_TAG_NULL
            {
                return null;
            }
            else
            {
                retVal = new List<object>();

                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    retVal.Add("NULL");
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildBooleanList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            if ((int)pContents->tag != 16) //16 == BACNET_APPLICATION_TAG_BOOLEAN
            {
                return null;
            }
            else
            {
                retVal = new List<object>();

                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    // Values are read one byte each, so element i sits i bytes past the start.
                    // Only a byte exactly equal to 1 becomes true, so 0 and any other byte value,
                    // such as 2, both give false.
                    byte* value = (byte*)pContents->value + i;
                    bool dummy = *value == 1 ? true : false;
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildEnumeratedList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            if ((int)pContents->tag != 144) //144 == BACNET_APPLICATION_TAG_ENUMERATED
            {
                return null;
            }
            else
            {
                retVal = new List<object>();

                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    // Enumerated values are read as 32-bit signed ints, four bytes apart, and
                    // stored boxed as int. The signed-integer builder below reads the same layout
                    // and produces the same boxed type, so the two can only be told apart by the
                    // tag.
                    int* value = (int*)pContents->value + i;
                    int dummy = *value;
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildUnsignedList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            if ((int)pContents->tag != 32) //32 == BACNET_APPLICATION_TAG_UNSIGNED_INT
            {
                return null;
            }
            else
            {
                retVal = new List<object>();

                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    // Unsigned values are read as 32-bit uint and boxed as uint. A caller reading
                    // them back must unbox to uint, not int, or the cast throws.
                    uint* value = (uint*)pContents->value + i;
                    uint dummy = (uint)*value;
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildSignedList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            if ((int)pContents->tag != 48) //48 == BACNET_APPLICATION_TAG_SIGNED_INT
            {
                return null;
            }
            else
            {
                retVal = new List<object>();

                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    int* value = (int*)pContents->value + i;
                    int dummy = *value;
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildRealList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            if ((int)pContents->tag != 64) //64 == BACNET_APPLICATION_TAG_REAL
            {
                return null;
            }
            else
            {
                retVal = new List<object>();

                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    // REAL maps to a 4-byte float here and DOUBLE below to an 8-byte double. The
                    // pointer type sets the element stride: element 2 of a REAL array starts 8
                    // bytes in, and element 2 of a DOUBLE array starts 16 bytes in.
                    float* value = (float*)pContents->value + i;
                    float dummy = *value;
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildDoubleList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            if ((int)pContents->tag != 80) //80 == BACNET_APPLICATION_TAG_DOUBLE
            {
                return null;
            }
            else
            {
                retVal = new List<object>();

                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    double* value = (double*)pContents->value + i;
                    double dummy = *value;
                    retVal.Add(dummy);
                }
            }
            return retVal;

        }

        private static unsafe List<object> BuildOctetStringList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_OCTET_STRING* values;
            tagBACNET_OCTET_STRING* value;
            BACnetOctetString dummy = null;

            if ((int)pContents->tag != 96) //96 == BACNET_APPLICATION_TAG_OCTET_STRING
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                // For constructed element types, the value pointer is reinterpreted as an array of
                // the native struct, and each element is handed to its Convert* helper by address.
                // The same pattern repeats in every builder below, so the native array must hold
                // lValues structs of exactly this type.
                values = (tagBACNET_OCTET_STRING*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetOctetString(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;

        }

        private static unsafe List<object> BuildCharStringList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;

            // Accepts tag 112 and tag 0x128. Since 0x128 equals 296, this is the second tag that
            // BuildPropertyContentList routes here; both are decoded as BACnet strings.
            if((int)pContents->tag != 112 && (int) pContents->tag != 0x128) //112 == BACNET_APPLICATION_TAG_CHARACTER_STRING, 0x128 == 296 (PROP_COV_SUBSCRIPTIONS List of BACnetRecipientProcess)
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                BACnetString dummy;
                tagBACNET_STRING* values = (tagBACNET_STRING*)pContents->value;
                tagBACNET_STRING* value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    // Each string is copied into managed memory by ConvertBACnetString, so the
                    // list does not refer back to the native buffers.
                    dummy = BACnetConvertToClr.ConvertBACnetString(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;

        }

        private static unsafe List<object> BuildDateList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_DATE* dateValues;
            tagBACNET_DATE* dateValue;
            BACnetDate dummy = null;

            if ((int)pContents->tag != 160) //160 == BACNET_APPLICATION_TAG_DATE
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                dateValues = (tagBACNET_DATE*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    dateValue = dateValues + i;
                    dummy = BACnetConvertToClr.ConvertBACnetDate(dateValue);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildTimeList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_TIME* timeValues;
            tagBACNET_TIME* timeValue;
            BACnetTime dummy = null;

            if ((int)pContents->tag != 176) //176 == BACNET_APPLICATION_TAG_TIME
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                timeValues = (tagBACNET_TIME*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    timeValue = timeValues + i;
                    dummy = BACnetConvertToClr.ConvertBACnetTime(timeValue);
                    retVal.Add(dummy);
                }

            }
            return retVal;
        }

        private static unsafe List<object> BuildDateTimeList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_DATE_TIME* dateTimeValues;
            tagBACNET_DATE_TIME* dateTimeValue;
            BACnetDateTime dummy = null;

            // 0x102 here is the 258 case in BuildPropertyContentList; each element is a full date
            // plus time.
            if ((int)pContents->tag != 0x102) // 0x102 == 258 == BACNET_APPLICATION_TAG_DATETIME
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                dateTimeValues = (tagBACNET_DATE_TIME*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    dateTimeValue = dateTimeValues + i;
                    dummy = BACnetConvertToClr.ConvertBACnetDateTime(dateTimeValue);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildTimeStampList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_TIME_STAMP* dateTimeValues;
            tagBACNET_TIME_STAMP* dateTimeValue;
            BACnetTimeStamp dummy = null;

            // Each element is a tagged time stamp whose stored value can be a time, a sequence
            // number or a date-time, depending on its own tag; see ConvertBACnetTimeStamp.
            if ((int)pContents->tag != 0x110) // 0x110 == 272
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                dateTimeValues = (tagBACNET_TIME_STAMP*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    dateTimeValue = dateTimeValues + i;
                    dummy = BACnetConvertToClr.ConvertBACnetTimeStamp(dateTimeValue);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }


        private static unsafe List<object> BuildDateRangeList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_DATE_RANGE* values;
            tagBACNET_DATE_RANGE* value;
            BACnetDateRange dummy = null;

            if ((int)pContents->tag != 0x106) //0x106 == 262 == BACNET_APPLICATION_TAG_DATERANGE
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_DATE_RANGE*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetDateRange(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildObjectIdentifierList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_OBJECT_ID* values;
            tagBACNET_OBJECT_ID* value;
            // The object-ID converter's result is held in a ValueType variable, so it is a value
            // type and is boxed when added to the list. The recipient, address-binding, VT-session
            // and both reference builders below handle their results the same way.
            ValueType dummy = null;

            if ((int)pContents->tag != 192) //192 == BACNET_APPLICATION_TAG_OBJECT_ID
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_OBJECT_ID*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetObjectId(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildCalendar(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_CALENDAR_ENTRY* values;
            tagBACNET_CALENDAR_ENTRY* value;
            BACnetCalendarEntry dummy = null;

            // 0x108 here is the 264 case in the dispatcher. Each calendar entry may hold a date, a
            // date range or a week-and-day pattern; ConvertBACnetCalendarEntry picks among them.
            if ((int)pContents->tag != 0x108) //0x108 == 264
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_CALENDAR_ENTRY*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetCalendarEntry(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildWeeklySchedule(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_DAILY_SCHEDULE* values;
            tagBACNET_DAILY_SCHEDULE* value;
            BACnetDailySchedule dummy = null;

            // Each element is one native daily schedule, converted together with its own list of
            // time-value entries. The list has lValues daily schedules, in native order.
            if ((int)pContents->tag != 0x10F) //0x10F == 271
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_DAILY_SCHEDULE*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetDailySchedule(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildExceptionSchedule(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_SPECIAL_EVENT* values;
            tagBACNET_SPECIAL_EVENT* value;
            BACnetSpecialEvent dummy = null;

            // Each special event carries a period plus its own list of time values;
            // ConvertBACnetSpecialEvent converts both.
            if ((int)pContents->tag != 0x10A) //0x10A = 266
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_SPECIAL_EVENT*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetSpecialEvent(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }



        private static unsafe List<object> BuildRecipientList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_RECIPIENT* values;
            tagBACNET_RECIPIENT* value;
            ValueType dummy = null;

            if ((int)pContents->tag != 0x10C) //0x10C = 268
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_RECIPIENT*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetRecipient(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildAddressBindingList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_ADDRESS_BINDING* values;
            tagBACNET_ADDRESS_BINDING* value;
            ValueType dummy = null;

            if ((int)pContents->tag != 0x112) //0x112 = 274
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_ADDRESS_BINDING*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetAddressBinding(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildVtSessionList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_VT_SESSION* values;
            tagBACNET_VT_SESSION* value;
            ValueType dummy = null;

            if ((int)pContents->tag != 0x12A) //0x12A = 298
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_VT_SESSION*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetVtSession(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;

        }


        private static unsafe List<object> BuildDestinationList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_DESTINATION* values;
            tagBACNET_DESTINATION* value;
            BACnetDestination dummy = null;

            // Each destination converts its recipient, time window and bit strings through the
            // other helpers in this class.
            if ((int)pContents->tag != 0x10E) //0x10E = 270
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_DESTINATION*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetDestination(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildPrioArray(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_PRIORITY_ARRAY_ITEM* values;
            tagBACNET_PRIORITY_ARRAY_ITEM* value;
            BACnetPriorityArrayItem dummy = null;

            // Each element is one priority-array slot, converted by
            // ConvertBACnetPriorityArrayItem. That converter may recurse into
            // ConvertBACnetPropertyContents for extended items.
            if ((int)pContents->tag != 0x100) //0x100 = 256
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_PRIORITY_ARRAY_ITEM*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetPriorityArrayItem(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildActionList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_ACTION_LIST* values;
            tagBACNET_ACTION_LIST* value;
            BACnetActionList dummy = null;

            // Each element is a whole action list that holds its own array of commands, so the
            // result is a list of lists.
            if ((int)pContents->tag != 0x116) // 0x116 = 278 = BACNET_APPLICATION_TAG_ACTION_LIST
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_ACTION_LIST*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetActionList(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildDevObjPropReferenceList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_DEV_OBJ_PROP_REFERENCE* values;
            tagBACNET_DEV_OBJ_PROP_REFERENCE* value;
            ValueType dummy = null;

            // 0x113 here is the 275 case in the dispatcher, and 0x11A in the next builder is the
            // 282 case.
            if ((int)pContents->tag != 0x113) //0x113 = 275 = BACNET_APPLICATION_TAG_DEV_OBJ_PROP_REFERENCE
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_DEV_OBJ_PROP_REFERENCE*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetDevObjPropReference(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }

        private static unsafe List<object> BuildDevObjReferenceList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_DEV_OBJ_REFERENCE* values;
            tagBACNET_DEV_OBJ_REFERENCE* value;
            ValueType dummy = null;

            if ((int)pContents->tag != 0x11A) //0x11A = 282 = BACNET_APPLICATION_TAG_DEV_OBJ_REFERENCE
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_DEV_OBJ_REFERENCE*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetDevObjReference(value);
                    retVal.Add(dummy);
                }
            }
            return retVal;
        }


        private static unsafe List<object> BuildBitStringList(tagBACNET_PROPERTY_CONTENTS* pContents)
        {
            List<object> retVal = null;
            retVal = null;
            tagBACNET_BIT_STRING* values;
            tagBACNET_BIT_STRING* value;
            BACnetBitString dummy = null;

            // Each element is a separate bit string with its own length, so lists of bit strings
            // of different lengths convert correctly.
            if ((int)pContents->tag != 128) // 128 == BACNET_APPLICATION_TAG_BIT_STRING
            {
                return null;
            }
            else
            {
                retVal = new List<object>();
                values = (tagBACNET_BIT_STRING*)pContents->value;
                for (uint i = 0; i < pContents->lValues; ++i)
                {
                    value = values + i;
                    dummy = BACnetConvertToClr.ConvertBACnetBitString(value);
                    retVal.Add(dummy);
                }

            }
            return retVal;
        }
        /// <summary>
        /// Extract the data from pContents and build up the CLR constructs
        /// </summary>
        internal static unsafe BACnetPropertyContents ConvertBACnetPropertyContents(tagBACNET_PROPERTY_CONTENTS* pContents, [MarshalAs(UnmanagedType.U1)] bool isArray)
        {
            // Decides how the converted list is stored. If the list is null because the tag is
            // unknown, it stores (null, tag, 0). If there is more than one item, or the caller
            // says the property is an array, it stores the whole list and its count. If there is
            // exactly one item, it stores that bare element with count 1. With zero items and no
            // array flag, it stores (null, tag, 0). For example, tag 64 with lValues 1 and isArray
            // false stores one boxed float, while isArray true stores a one-element list.
            List<object> content = null;
            BACnetPropertyContents retVal = null;
            content = null;

            try
            {
                retVal = new BACnetPropertyContents();

                content = BuildPropertyContentList(pContents);
                if (content == null)
                {
                    // The tag number is cast straight to BACnetDataType in every branch, so the
                    // enum and the native tags share numbering. Unknown tags are recorded too, so
                    // the caller can see which type was not converted.
                    BACnetDataType nullType = (BACnetDataType)(int)pContents->tag;
                    retVal.SetContent(null, nullType, 0);
                }
                else if (content.Count > 1 || isArray)
                {
                    BACnetDataType arrayType = (BACnetDataType)(int)pContents->tag;
                    retVal.SetContent(content, arrayType, (uint)content.Count);
                }
                else if (content.Count == 1)
                {
                    BACnetDataType singleType = (BACnetDataType)(int)pContents->tag;
                    retVal.SetContent(content[0], singleType, 1);
                }
                else
                {
                    BACnetDataType failType = (BACnetDataType)(int)pContents->tag;
                    retVal.SetContent(null, failType, 0);
                }


            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Unpacks a native bit string into a BACnetBitString of bits_used bits, reading the most
        /// significant bit of each byte first. The outer loop walks bytes and the inner loop walks
        /// bits, and both stop once bits_used bits are copied. For example, with bits_used 10 and
        /// bytes 0xC0 then 0x40, bits 0 and 1 are true, bits 2 to 8 are false and bit 9 is true.
        /// </summary>
        internal static unsafe BACnetBitString ConvertBACnetBitString(tagBACNET_BIT_STRING* pBitString)
        {
            byte test;
            uint i, j, bytePos;
            BACnetBitString retVal = null;

            retVal = new BACnetBitString((int)pBitString->bits_used, false);

            i = 0; //# of bits
            bytePos = 0; //position in the bitstring

            // The bound bits_used / 8 inclusive covers a final partial byte. With bits_used 8 it
            // also allows bytePos 1, but the i check breaks before that extra byte is read. With
            // bits_used 0 the loop exits before reading any byte.
            for (; bytePos <= pBitString->bits_used / 8; ++bytePos)
            {
                if (i >= pBitString->bits_used)
                {
                    break;
                }

                byte tmp = *(pBitString->value + bytePos);
                for (j = 0; j < 8; ++j)
                {
                    if (i >= pBitString->bits_used)
                    {
                        break;
                    }

                    // 0x80 >> j selects bit j counting from the top of the byte; for example, j =
                    // 1 tests mask 0x40.
                    test = (tmp & (0x80 >> (int)j)) > 0 ? (byte)1 : (byte)0; 
                    retVal[(int)i] = test == 1? true : false;
                    ++i;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Copies length bytes from the native buffer into a fresh managed array, then passes them
        /// to BACnetString.Decode. The encoding and code page are taken from the native struct and
        /// set before Decode is called. A length of 0 passes an empty array to Decode.
        /// </summary>
        internal static unsafe BACnetString ConvertBACnetString(tagBACNET_STRING* pStr)
        {
            uint j;
            BACnetString retVal;
            byte[] raw;
            byte* rawBuf; 

            retVal = new BACnetString();
            retVal.Encoding = (int)pStr->encoding;
            retVal.Codepage = (int)pStr->codePage;
            raw = new byte[pStr->length];
            rawBuf = pStr->value;
            for (j = 0; j < pStr->length; j++)
            {
                raw[j] = *(rawBuf + j);
            }

            retVal.Decode(raw);
             
            return retVal;
        }

        /// <summary>
        /// OctetCount takes the native length field, while the copied array is sized and filled by
        /// value_length. The two are separate fields and are not compared here.
        /// </summary>
        internal static unsafe BACnetOctetString ConvertBACnetOctetString(tagBACNET_OCTET_STRING* pOctetString)
        {
            uint j;
            BACnetOctetString retVal = null;

            retVal = new BACnetOctetString();
            retVal.OctetCount = pOctetString->length;
            retVal.OctetValue = new byte[pOctetString->value_length];

            for (j = 0; j < pOctetString->value_length; ++j)
            {
                retVal.OctetValue[j] = pOctetString->value[j];
            }

            return retVal;
        }

        /// <summary>
        /// Day, month, year and weekday are copied as ints, with no range check and no
        /// System.DateTime construction, so whatever values the native struct holds pass through
        /// unchanged.
        /// </summary>
        internal static unsafe BACnetDate ConvertBACnetDate(tagBACNET_DATE* pDate)
        {
            BACnetDate retVal = null;

            retVal = new BACnetDate();
            retVal.DayOfMonth = (int)pDate->day;
            retVal.Month = (int)pDate->month;
            retVal.Year = (int)pDate->year;
            retVal.DayOfWeek = (int)pDate->wday;

            return retVal;
        }

        /// <summary>
        /// The four time fields are copied as ints with no range check, in the same way as the date
        /// above.
        /// </summary>
        internal static unsafe BACnetTime ConvertBACnetTime(tagBACNET_TIME* pTime)
        {
            BACnetTime retVal = null;

            retVal = new BACnetTime();
            retVal.Hour = (int)pTime->hour;
            retVal.Minute = (int)pTime->min;
            retVal.Second = (int)pTime->sec;
            retVal.Hundredths = (int)pTime->hundredths;
            
            return retVal;
        }

        /// <summary>
        /// The whole date-time pointer is cast to a date pointer, so the date is read from the
        /// start of the native date-time struct. The time is taken from its time member by address.
        /// </summary>
        internal static unsafe BACnetDateTime ConvertBACnetDateTime(tagBACNET_DATE_TIME* pDateTime)
        {
            BACnetDateTime retVal = null;

            retVal = new BACnetDateTime();
            retVal.Date = BACnetConvertToClr.ConvertBACnetDate((tagBACNET_DATE*)pDateTime);
            retVal.Time = ConvertBACnetTime((tagBACNET_TIME*)&pDateTime->time);

            return retVal;
        }

        /// <summary>
        /// The start and end dates are converted independently. Their order is not checked, so a
        /// native range whose end precedes its start is kept as is.
        /// </summary>
        internal static unsafe BACnetDateRange ConvertBACnetDateRange(tagBACNET_DATE_RANGE* pDateRange)
        {
            BACnetDateRange retVal = null;

            retVal = new BACnetDateRange();
            retVal.Start = ConvertBACnetDate((tagBACNET_DATE*)&pDateRange->startdate);
            retVal.End = ConvertBACnetDate((tagBACNET_DATE*)&pDateRange->enddate);

            return retVal;
        }

        /// <summary>
        /// The three raw fields are cast to their enums without a range check, so values outside
        /// the enums' named members are still stored.
        /// </summary>
        internal static unsafe BACnetWeekNDay ConvertBACnetWeekNDay(tagBACNET_WEEK_AND_DAY* pWeekNDay)
        {
            BACnetWeekNDay retVal = null;

            retVal = new BACnetWeekNDay();
            retVal.DayOfWeek = (eBACnetDayOfWeek)pWeekNDay->weekday;
            retVal.Month = (eBACnetMonth)pWeekNDay->month;
            retVal.WeekOfMonth = (eBACnetWeekOfMonth)pWeekNDay->week_of_month;

            return retVal;
        }

        /// <summary>
        /// Tag is set from the native tag first, and the switch then reads the matching member of
        /// the timestamp union. Tag 0 reads a time, 1 a sequence number and 2 a date-time. Any
        /// other tag leaves Stamp unset. Stamp holds a different type for each tag, so readers must
        /// check Tag before casting it.
        /// </summary>
        internal static unsafe BACnetTimeStamp ConvertBACnetTimeStamp(tagBACNET_TIME_STAMP* pTimeStamp)
        {
            BACnetTimeStamp retVal = null;

            retVal = new BACnetTimeStamp();
            retVal.Tag = (eBACnetTimeStampType)pTimeStamp->tag;

            switch (pTimeStamp->tag)
            {
                case 0:         //TIME_TIMESTAMP
                    retVal.Stamp = ConvertBACnetTime((tagBACNET_TIME*)&pTimeStamp->timestamp.Time);
                    break;
                case 1:         //SEQUENCE_TIMESTAMP
                    // The sequence is widened through uint to long, so a value with the top bit
                    // set stays positive; for example, 0xFFFFFFFF becomes 4294967295, not -1.
                    retVal.Stamp = (long)(uint)pTimeStamp->timestamp.Sequenece;
                    break;
                case 2:         //DATETIME_TIMESTAMP
                    retVal.Stamp = ConvertBACnetDateTime((tagBACNET_DATE_TIME*)&pTimeStamp->timestamp.DateTime);
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// The calendar tag is stored as an int, and the switch reads only the matching union
        /// member: a date, a date range or a week-and-day. A tag outside these three leaves Entry
        /// unset while Tag still holds the raw value.
        /// </summary>
        internal static unsafe BACnetCalendarEntry ConvertBACnetCalendarEntry(tagBACNET_CALENDAR_ENTRY* pCalendarEntry)
        {
            BACnetCalendarEntry retVal = null;
            BACnetDate date = null;
            BACnetDateRange dateRange = null;
            BACnetWeekNDay weekNDay = null;

            retVal = new BACnetCalendarEntry();
            retVal.Tag = (int)pCalendarEntry->tag;

            switch (pCalendarEntry->tag)
            {
                case BACnetCalendarEntryTag.DATE:
                    date = ConvertBACnetDate((tagBACNET_DATE*)&pCalendarEntry->value.date);
                    retVal.Entry = date;
                    break;
                case BACnetCalendarEntryTag.DATERANGE:
                    dateRange = ConvertBACnetDateRange((tagBACNET_DATE_RANGE*)&pCalendarEntry->value.dateRange);
                    retVal.Entry = dateRange;
                    break;
                case BACnetCalendarEntryTag.WEEKNDAY:
                    weekNDay = ConvertBACnetWeekNDay((tagBACNET_WEEK_AND_DAY*)&pCalendarEntry->value.weekNDay);
                    retVal.Entry = weekNDay;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Builds the list of time-value pairs for one day. The list is pre-sized to entries_length
        /// and filled in native order, and an entries_length of 0 gives an empty list. Each entry's
        /// value goes through the full property-contents conversion.
        /// </summary>
        internal static unsafe BACnetDailySchedule ConvertBACnetDailySchedule(tagBACNET_DAILY_SCHEDULE* pDailySchedule)
        {
            BACnetDailySchedule retVal = null;
            List<BACnetTimeValueObject> values = null;
            tagBACNET_TIME_VALUE* nativeValues;
            BACnetTimeValueObject value = null;

            retVal = new BACnetDailySchedule();
            values = new List<BACnetTimeValueObject>((int)pDailySchedule->entries_length);

            nativeValues = pDailySchedule->entries;
            for (uint i = 0; i < pDailySchedule->entries_length; i++)
            {
                tagBACNET_TIME_VALUE *tv = nativeValues + i;
                value = BACnetConvertToClr.ConvertBACnetTimeValue(tv);
                values.Add(value);
            }

            retVal.Entries = values;
            return retVal;
        }

        internal static unsafe BACnetSpecialEvent ConvertBACnetSpecialEvent(tagBACNET_SPECIAL_EVENT* pSpecialEvent)
        {
            BACnetSpecialEvent retVal = null;
            BACnetCalendarEntry calEntry = null;
            BACnetObjectId objId;
            uint listCnt;

            List<BACnetTimeValueObject> innerVal = null;
            BACnetTimeValueObject value = null;
            tagBACNET_TIME_VALUE* valuePtr;


            retVal = new BACnetSpecialEvent();
            // The period tag and event priority are copied first. The switch then reads either an
            // inline calendar entry or a calendar object reference from the period union. Any
            // other tag leaves Period unset.
            retVal.Tag = (eBACnetPeriodType)pSpecialEvent->tag;
            retVal.EventPriority = pSpecialEvent->EventPriority;

            switch (pSpecialEvent->tag)
            {
                case BACnetPeriodTag.CALENDARENTRY:
                    calEntry = ConvertBACnetCalendarEntry((tagBACNET_CALENDAR_ENTRY*)&pSpecialEvent->period.calendarEntry);
                    retVal.Period = calEntry;
                    break;
                case BACnetPeriodTag.CALENDARREFERENCE:
                    objId = ConvertBACnetObjectId((tagBACNET_OBJECT_ID*)&pSpecialEvent->period.calendarReference);
                    retVal.Period = objId;
                    break;
                default: break;
            }
            // ListOfTimeValuesCount sizes the list and bounds the loop over the native time-value
            // array.
            innerVal = new List<BACnetTimeValueObject>((int)pSpecialEvent->ListOfTimeValuesCount);
            valuePtr = pSpecialEvent->ListOfTimeValues;
            for (listCnt = 0; listCnt < pSpecialEvent->ListOfTimeValuesCount; listCnt++)
            {
                tagBACNET_TIME_VALUE* tv = valuePtr + listCnt;
                value = ConvertBACnetTimeValue(tv);
                innerVal.Add(value);
            }
            // Entries is filled in place rather than assigned: it is cleared first, so whatever it
            // held beforehand is replaced by exactly the converted time values.
            retVal.Entries.Clear();
            retVal.Entries.AddRange(innerVal);


            return retVal;
        }

        /// <summary>
        /// Copies the four time fields into the Time object the new BACnetTimeValueObject already
        /// holds. It then converts the paired value with isArray false, so a single value is stored
        /// bare and several values are stored as a list, following the rules in
        /// ConvertBACnetPropertyContents.
        /// </summary>
        internal static unsafe BACnetTimeValueObject ConvertBACnetTimeValue(tagBACNET_TIME_VALUE* pTimeValue)
        {
            BACnetTimeValueObject retVal = null;

            retVal = new BACnetTimeValueObject();
            
            retVal.Time.Hour = pTimeValue->Time.hour;
            retVal.Time.Minute = pTimeValue->Time.min;
            retVal.Time.Second = pTimeValue->Time.sec;
            retVal.Time.Hundredths = pTimeValue->Time.hundredths;

            BACnetPropertyContents value = ConvertBACnetPropertyContents((tagBACNET_PROPERTY_CONTENTS*)&pTimeValue->Value, false);
            retVal.Value = value;

            return retVal;
        }

        /// <summary>
        /// Each native command is converted by ConvertBACnetActionCommand. The result is held as a
        /// ValueType and then unboxed to BACnetActionCommand before Add, so the converter's result
        /// must be exactly that type or the cast throws. Commands keep native order, and
        /// commands_length 0 gives an empty action list.
        /// </summary>
        internal static unsafe BACnetActionList ConvertBACnetActionList(tagBACNET_ACTION_LIST* pActionList)
        {
            BACnetActionList retVal = null;
            ValueType listItem = null;

            retVal = new BACnetActionList();
            
            for (uint i = 0; i < pActionList->commands_length; i++)
            {
                tagBACNET_ACTION_COMMAND* cmd = pActionList->commands + i;
                listItem = BACnetConvertToClr.ConvertBACnetActionCommand(cmd);
                retVal.Add((BACnetActionCommand)listItem);
            }

            return retVal;
        }

        /// <summary>
        /// Assembles a notification destination from its parts. The from and to times go through
        /// ConvertBACnetTime, and the valid-days and transitions bit strings go through
        /// ConvertBACnetBitString. The confirmed-notification flag is copied as is, and the
        /// subscriber process identifier is cast to uint. The recipient is converted last by
        /// ConvertBACnetRecipient.
        /// </summary>
        internal static unsafe BACnetDestination ConvertBACnetDestination(tagBACNET_DESTINATION* pDestination)
        {
            BACnetDestination retVal = null;

            retVal = new BACnetDestination();
            retVal.FromTime = ConvertBACnetTime((tagBACNET_TIME*)&pDestination->fromTime);
            retVal.ToTime = ConvertBACnetTime((tagBACNET_TIME*)&pDestination->toTime);
            retVal.ValidDaysRaw = ConvertBACnetBitString((tagBACNET_BIT_STRING*)&pDestination->validDays);
            retVal.Transitions = ConvertBACnetBitString((tagBACNET_BIT_STRING*)&pDestination->transitions);
            retVal.IssueConfNotification = pDestination->issueConfNotifications;
            retVal.ProcessId = (uint)pDestination->subscriberProcessIdentifier;

            BACnetRecipient recipient = ConvertBACnetRecipient((tagBACNET_RECIPIENT*)&pDestination->recipient);
            retVal.Recipient = recipient;

            return retVal;
        }

        /// <summary>
        /// Fills one priority-array slot through the setter that matches the native tag. Scalar
        /// values are passed straight from the arrayItem union, and structured values are converted
        /// first through the helpers above. Tags not listed leave the item as its constructor made
        /// it.
        /// </summary>
        internal static unsafe BACnetPriorityArrayItem ConvertBACnetPriorityArrayItem(tagBACNET_PRIORITY_ARRAY_ITEM* pPrioArrayItem)
        {
            BACnetPriorityArrayItem retVal = null;
            BACnetBitString bitString = null;
            BACnetOctetString octetString = null;
            BACnetDate date = null;
            BACnetDateTime dateTime = null;
            BACnetTime time = null;
            BACnetPropertyContents content = null;

            retVal = new BACnetPriorityArrayItem();
            
            switch ((int)pPrioArrayItem->tag)
            {
                case 0: //BACNET_APPLICATION_TAG_NULL
                    retVal.SetNull();
                    break;
                case 32: //BACNET_APPLICATION_TAG_UNSIGNED_INT
                    retVal.SetUnsigned(pPrioArrayItem->arrayItem.unsignedValue);
                    break;
                case 48: //BACNET_APPLICATION_TAG_SIGNED_INT
                    retVal.SetSigned(pPrioArrayItem->arrayItem.signedValue);
                    break;
                case 64: //BACNET_APPLICATION_TAG_REAL
                    retVal.SetReal(pPrioArrayItem->arrayItem.realValue);
                    break;
                case 80: //BACNET_APPLICATION_TAG_DOUBLE
                    retVal.SetDouble(pPrioArrayItem->arrayItem.doubleValue);
                    break;
                case 96: //BACNET_APPLICATION_TAG_OCTET_STRING
                    octetString = ConvertBACnetOctetString((tagBACNET_OCTET_STRING*)&pPrioArrayItem->arrayItem.octetValue);
                    retVal.SetOctetString(octetString);
                    break;
                case 112: //BACNET_APPLICATION_TAG_CHARACTER_STRING
                    BACnetString stringVal = ConvertBACnetString((tagBACNET_STRING*)&pPrioArrayItem->arrayItem.charValue);
                    retVal.SetCharString(stringVal);
                    break;
                case 128: //BACNET_APPLICATION_TAG_BIT_STRING
                    bitString = ConvertBACnetBitString((tagBACNET_BIT_STRING*)&pPrioArrayItem->arrayItem.bitValue);
                    retVal.SetBitString(bitString);
                    break;
                case 144: //BACNET_APPLICATION_TAG_ENUMERATED
                    retVal.SetEnumerated((int)pPrioArrayItem->arrayItem.enumValue);
                    break;
                case 160: //BACNET_APPLICATION_TAG_DATE
                    date = ConvertBACnetDate((tagBACNET_DATE*)&pPrioArrayItem->arrayItem.dateValue);
                    retVal.SetDate(date);
                    break;
                case 176: //BACNET_APPLICATION_TAG_TIME
                    time = ConvertBACnetTime((tagBACNET_TIME*)&pPrioArrayItem->arrayItem.timeValue);
                    retVal.SetTime(time);
                    break;
                case 258: //BACNET_APPLICATION_TAG_DATETIME
                    dateTime = ConvertBACnetDateTime((tagBACNET_DATE_TIME*)&pPrioArrayItem->arrayItem.dateTime);
                    retVal.SetDateTime(dateTime);
                    break;
                // Tag 296 is read from the same charValue union member as tag 112 and stored as a
                // character string.
                case 296:
                    stringVal = ConvertBACnetString((tagBACNET_STRING*)&pPrioArrayItem->arrayItem.charValue);
                    retVal.SetCharString(stringVal);
                    break;
                case 514:
                    // Tag 514 carries a full nested contents block. It is converted recursively
                    // with isArray false and stored as an extended value.
                    content = ConvertBACnetPropertyContents((tagBACNET_PROPERTY_CONTENTS*)&pPrioArrayItem->arrayItem.extendValue, false);
                    retVal.SetExtended(content);
                    break;
                default:
                    break;
            }
            
            return retVal;
        }

        /// <summary>
        /// Converts a decoded BVLL network management message into its managed message type. It
        /// returns null when the native decode flag is 0, or when the service type is not one of
        /// the three handled here: result, read-BDT ack and read-FDT ack. Only the bvllMsg member
        /// of the data union is read.
        /// </summary>
        internal static unsafe BACnetNetworkManagementMessageBase BuildBACnetNetworkManagementMessage(tagBACNET_NETWORK_MANAGEMENT_MESSAGE* pNMM)
        {
            tagBACNET_NMM_BVLL* bvll;
            uint i;

            BACnetNetworkManagementMessageBase retVal = null;
            List<BACnetBroadcastDistributionTableEntry> bdtentries = null;
            List<BACnetForeignDeviceTableEntry> fdtentries = null;

            if (pNMM->successfullDecode == 0)
            {
                return retVal;
            }

            bvll = &pNMM->data.bvllMsg;
            
            switch(bvll->serviceType)
            {
                case BACnetVirtualLinkControlMessageType.VLCMT_RESULT: //00
                    // For a result message, only the result code is carried over, cast to the
                    // managed result-code enum.
                    retVal = new BACnetVirtualLinkControlMessageResult((eBACnetVirtualLinkControlMessageResultCode)bvll->bvllResult);
                    break;
                case BACnetVirtualLinkControlMessageType.VLCMT_READ_BDT_ACK: //03
                    bdtentries = new List<BACnetBroadcastDistributionTableEntry>();
                    // bdt points to a native array of bdt_count entries, and each entry is
                    // converted by address in order. A count of 0 gives an ack message with an
                    // empty table.
                    for (i = 0; i < bvll->bdt_count; ++i)
                    {
                        bdtentries.Add(BuildBACnetBroadcastDistributionTableEntry((bvll->bdt + i)));
                    }
                    retVal = new BACnetReadBroadcastDistributenTableAckMessage(bdtentries);
                    break;
                case BACnetVirtualLinkControlMessageType.VLCMT_READ_FDT_ACK: //07
                    fdtentries = new List<BACnetForeignDeviceTableEntry>();
                    // fdt_count bounds the foreign device table in the same way the broadcast
                    // table is bounded above.
                    for (i = 0; i < bvll->fdt_count; ++i)
                    {
                        fdtentries.Add(BuildBACnetForeignDeviceTableEntry((bvll->fdt + i)));
                    }
                    retVal = new BACnetReadForeignDeviceTableAckMessage(fdtentries);
                    break;
                default: 
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Builds one broadcast distribution table entry by copying exactly four bytes each from
        /// the native ip and bip_broadcast fields. The native port is passed unchanged.
        /// </summary>
        private static unsafe BACnetBroadcastDistributionTableEntry BuildBACnetBroadcastDistributionTableEntry(tagBACNET_BVLL_BDT_ENTRY* pBDT_Entry)
        {
            BACnetBroadcastDistributionTableEntry retVal;
            byte[] bip_address = null;
            byte[] bip_broadcast = null;
            
            retVal = null;
            bip_address = BuildByteArray(pBDT_Entry->ip, 4);
            bip_broadcast = BuildByteArray((pBDT_Entry->bip_broadcast), 4); //ip_Adress Byte Array with 4 bytes length
            retVal = new BACnetBroadcastDistributionTableEntry(bip_address, pBDT_Entry->port, bip_broadcast);
            
            return retVal;
        }

        /// <summary>
        /// Builds one foreign device table entry from a four-byte ip copy and the native source
        /// port, together with the registration's time-to-live and seconds remaining.
        /// </summary>
        private static unsafe BACnetForeignDeviceTableEntry BuildBACnetForeignDeviceTableEntry(tagBACNET_BVLL_FDT_ENTRY* pFDT_Entry)
        {
            BACnetForeignDeviceTableEntry retVal;
            byte[] baddr = null;
            
            retVal = null;
            baddr = BuildByteArray(pFDT_Entry->ip, 4);
            // Time-to-live and seconds remaining are cast through uint to ulong, so large native
            // values are widened without sign extension.
            retVal = new BACnetForeignDeviceTableEntry(baddr, pFDT_Entry->source_port, (ulong)(uint)pFDT_Entry->time_to_live, (ulong)(uint)pFDT_Entry->seconds_remaining);

            return retVal;
        }

        #region #BACnetGetDatabaseObjectPropertyDescription, #BACnetGetDatabaseObjectDescription, #GetPropertyDescription, #CreatePropertyDescription

        /// <summary>
        /// Asks the native database, through Module1, for the description of this object type and
        /// property, passing their numeric values and 0 as the last argument. If no description is
        /// defined, the requested ID is filled in. IDs from 0x200 to 0x3fffff also get data type
        /// 513, which the code marks as proprietary. For example, an unknown 0x200 gets PropertyId
        /// 512 and DataType 513, while an unknown 100 keeps its data type.
        /// </summary>
        internal static unsafe BACnetPropertyDescription GetPropertyDescription(BACnetObjectType objType, BACnetPropertyId propId)
        {
            BACnetPropertyDescription retVal = new BACnetPropertyDescription();

            retVal = CreatePropertyDescription(Module1.BACnetGetDatabaseObjectPropertyDescription((tagBACNET_OBJECT_TYPE)(int)objType.Value, (tagBACNET_PROPERTY_ID)(int)propId.Value, 0));
            if (retVal.PropertyId == BACnetPropertyId.Undefined)
            {
                retVal.PropertyId = (BACnetPropertyId)(uint)propId;
                if ((uint)propId >= 0x200 && (uint)propId <= 0x3fffff)
                {
                    retVal.DataType = (BACnetDataType)513; /*proprietary property*/
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads every property description the native database holds for an object type. If the
        /// database returns no list, the result is null rather than an empty collection.
        /// </summary>
        internal static unsafe ReadOnlyCollection<BACnetPropertyDescription> GetPropertyDescriptions(BACnetObjectType objType)
        {
            List<BACnetPropertyDescription> propDescrs = null;
            ReadOnlyCollection<BACnetPropertyDescription> retVal = null;
            tagBACNET_PROPERTY_DESCRIPTION_LIST* descrList;

            propDescrs = null;
            retVal = null;

            descrList = Module1.BACnetGetDatabaseObjectDescription((tagBACNET_OBJECT_TYPE)(int)objType.Value);
            if (descrList != null)
            {
                // The list is pre-sized to the native length, but descriptions that come back
                // undefined are skipped, so the final count can be smaller than length.
                propDescrs = new List<BACnetPropertyDescription>((int)descrList->length);
                for (uint i = 0; i < descrList->length; ++i)
                {
                    BACnetPropertyDescription descr = BACnetConvertToClr.CreatePropertyDescription(descrList->Descriptions + i);
                    if (descr.IsUndefined == false)
                    {
                        propDescrs.Add(descr);
                    }
                }
                // The list is wrapped in a ReadOnlyCollection, so callers cannot add or remove
                // descriptions through the result.
                retVal = new ReadOnlyCollection<BACnetPropertyDescription>(propDescrs);
            }

            return retVal;
        }

        /// <summary>
        /// Starts from BACnetPropertyDescription.Undefined and returns it unchanged for a null
        /// pointer. Otherwise it copies the property ID and data tag and translates the native flag
        /// word bit by bit into eBACnetPropertyStructFlags. For example, flags 0x0003 give Readable
        /// and Writable, and 0x8404 gives Required, IsCovProp and IsCommandable. Bits not tested,
        /// such as 0x80 and those above 0x10000, are dropped.
        /// </summary>
        private static unsafe BACnetPropertyDescription CreatePropertyDescription(tagBACNET_PROPERTY_DESCRIPTION* descr)
        {
            eBACnetPropertyStructFlags structFlags;
            BACnetPropertyDescription retVal = BACnetPropertyDescription.Undefined;

            if (descr != null)
            {
                retVal.PropertyId = (BACnetPropertyId)descr->property;
                retVal.DataType = (BACnetDataType)descr->tag;

                // The checks are OR-ed into structFlags, so the order of the tests below does not
                // change the result.
                structFlags = 0;
                if ((descr->flags & 0x01) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.Readable;
                }
                if ((descr->flags & 0x02) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.Writable;
                }
                if ((descr->flags & 0x04) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.Required;
                }
                if ((descr->flags & 0x10) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.WriteAccessGroup;
                }
                if ((descr->flags & 0x20) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.TriStateBool;
                }
                if ((descr->flags & 0x40) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.LogBuffer;
                }
                if ((descr->flags & 0x200) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.AddListElement;
                }
                if ((descr->flags & 0x800) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.RemoveListElement;
                }
                if ((descr->flags & 0x1000) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.FilesRequired;
                }
                if ((descr->flags & 0x2000) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.InitializedNode;
                }
                if ((descr->flags & 0x00010000) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.DefaultCreate;
                }
                if ((descr->flags & 0x08) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.ReadAccessReq;
                }
                if ((descr->flags & 0x100) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.IsPrivate;
                }
                if ((descr->flags & 0x8000) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.IsCommandable;
                }
                if ((descr->flags & 0x400) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.IsCovProp;
                }
                if ((descr->flags & 0x4000) != 0)
                {
                    structFlags |= eBACnetPropertyStructFlags.IsHistoryProp;
                }
                retVal.StructFlags = structFlags;

                // The three size-related values are copied from the native fields
                // bit_string_length, nObjProps and max_apdu_length, as the code names them, each
                // cast to uint.
                retVal.Size = (uint)descr->bit_string_length;
                retVal.ItemNumber = (uint)descr->nObjProps;
                retVal.AlignedSize = (uint)descr->max_apdu_length;
            }

            return retVal;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Build a managed byte array from native memory
        /// </summary>
        private static unsafe byte[] BuildByteArray(byte* byteArray, int length)
        {
            // Copies exactly length bytes from native memory into a new managed array. Nothing
            // here knows the native buffer's size, so callers must pass a length that fits it;
            // every caller in this class passes 4. A length of 0 gives an empty array.
            int j;
            byte[] retVal = null;
            
            retVal = new byte[length];
            for (j = 0; j < length; j++)
            {
                retVal[j] = *(byteArray + j);
            }

            return retVal;
        }
        #endregion
    }
}
