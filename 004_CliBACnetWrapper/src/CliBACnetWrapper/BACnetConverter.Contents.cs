/*
 * Converts managed BACnet values into the stack's native structures, writing into memory the
 * caller provides. Property contents are dispatched on their tag to one builder per data type;
 * null contents and unlisted tags get tag -1. Buffers allocated with malloc along the way, such as
 * time-value lists, are stored in the native structures. FreePropertyContents releases the value
 * array and string buffers of converted property contents. Priority array items and action
 * commands reuse ConvertBACnetPropertyContents for nested values.
 */
using System;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.CliBACnetWrapper
{
    public static unsafe partial class BACnetConverter
    {
        /// <summary>
        /// Builds the native contents of the property contents' data type (Tag)
        /// </summary>
        internal static void ConvertBACnetPropertyContents(BACnetPropertyContents propCont, tagBACNET_PROPERTY_CONTENTS* pRet)
        {
            // The whole struct is zeroed first, so fields a builder leaves unset are zero and
            // value is null. FreePropertyContents relies on that null to skip contents with no
            // allocation.
            Module1.memset(pRet, 0, (uint)sizeof(tagBACNET_PROPERTY_CONTENTS));
            if (propCont == null)
            {
                pRet->tag = -1;
                return;
            }
            switch (propCont.Tag.Value)
            {
                case 0:
                    pRet->tag = 0;
                    // Tag 0 records only an element count of at least 1: zero elements gives 1,
                    // and five gives 5.
                    pRet->lValues = (int)Math.Max(1, propCont.Elements);
                    break;
                case 16: BuildPropertyContentsOfBoolean(propCont, pRet); break;
                case 32: BuildPropertyContentsOfUnsigned(propCont, pRet); break;
                case 48: BuildPropertyContentsOfSigned(propCont, pRet); break;
                case 64: BuildPropertyContentsOfReal(propCont, pRet); break;
                case 80: BuildPropertyContentsOfDouble(propCont, pRet); break;
                case 96: BuildPropertyContentsOfOctetString(propCont, pRet); break;
                case 112:
                // Tags 112 and 296 share the character string builder, matching the string buffers
                // FreePropertyContents releases for both tags.
                case 296: BuildPropertyContentsOfCharString(propCont, pRet); break;
                case 128: BuildPropertyContentsOfBitString(propCont, pRet); break;
                case 144: BuildPropertyContentsOfEnumerated(propCont, pRet); break;
                case 160: BuildPropertyContentsOfDate(propCont, pRet); break;
                case 176: BuildPropertyContentsOfTime(propCont, pRet); break;
                case 192: BuildPropertyContentsOfObjectIdentifier(propCont, pRet); break;
                case 256: BuildPropertyContentsOfPrioArray(propCont, pRet); break;
                case 258: BuildPropertyContentsOfDateTime(propCont, pRet); break;
                case 262: BuildPropertyContentsOfDateRange(propCont, pRet); break;
                case 264: BuildPropertyContentsOfCalendar(propCont, pRet); break;
                case 266: BuildPropertyContentsOfExceptionSchedule(propCont, pRet); break;
                case 268: BuildPropertyContentsOfRecipient(propCont, pRet); break;
                case 270: BuildPropertyContentsOfDestination(propCont, pRet); break;
                case 271: BuildPropertyContentsOfWeeklySchedule(propCont, pRet); break;
                case 272: BuildPropertyContentsOfTimeStamp(propCont, pRet); break;
                case 274: BuildPropertyContentsOfAddressBinding(propCont, pRet); break;
                case 275: BuildPropertyContentsOfDevObjPropReference(propCont, pRet); break;
                case 278: BuildPropertyContentsOfActionList(propCont, pRet); break;
                case 282: BuildPropertyContentsOfDevObjReference(propCont, pRet); break;
                case 298: BuildPropertyContentsOfVtSession(propCont, pRet); break;
                default:
                    // An unsupported tag leaves the zeroed struct marked with tag -1.
                    pRet->tag = -1;
                    break;
            }
        }

        /// <summary>
        /// Frees what ConvertBACnetPropertyContents allocated for the contents (string buffers and the value array)
        /// </summary>
        internal static void FreePropertyContents(tagBACNET_PROPERTY_CONTENTS* cont)
        {
            // Returns when nothing was allocated. It also returns on a second call, because value
            // is reset to null below.
            if (cont == null || cont->value == null)
                return;
            for (int i = 0; i < cont->lValues; i++)
            {
                // Only tags 96, 112 and 296 own a per-element buffer. These are freed for each of
                // the lValues entries before the array itself.
                if (cont->tag == 96)
                    Module1.free(((tagBACNET_OCTET_STRING*)cont->value)[i].value);
                else if (cont->tag == 112 || cont->tag == 296)
                    Module1.free(((tagBACNET_STRING*)cont->value)[i].value);
            }
            Module1.free(cont->value);
            cont->value = null;
        }

        internal static void ConvertBACnetSpecialEvent(BACnetSpecialEvent specialEvent, tagBACNET_SPECIAL_EVENT* pBACnetSpecialEvent)
        {
            pBACnetSpecialEvent->tag = (int)specialEvent.Tag;
            // The period is written as a calendar entry or as an object reference, depending on
            // its runtime type. Any other type leaves the period unwritten.
            if (specialEvent.Period is BACnetCalendarEntry)
                ConvertBACnetCalendarEntry((BACnetCalendarEntry)specialEvent.Period, &pBACnetSpecialEvent->period.calendarEntry);
            else if (specialEvent.Period is BACnetObjectId)
                ConvertBACnetObjectId((BACnetObjectId)specialEvent.Period, &pBACnetSpecialEvent->period.calendarReference);
            pBACnetSpecialEvent->EventPriority = specialEvent.EventPriority;
            pBACnetSpecialEvent->ListOfTimeValuesCount = (uint)specialEvent.Entries.Count;
            // The time-value list is allocated with malloc and zeroed, e.g. three entries take
            // three times the struct size. The pointer is stored in the event and not freed here.
            tagBACNET_TIME_VALUE* pTimeValues = (tagBACNET_TIME_VALUE*)Module1.malloc((uint)(specialEvent.Entries.Count * sizeof(tagBACNET_TIME_VALUE)));
            Module1.memset((void*)pTimeValues, 0, (uint)(specialEvent.Entries.Count * sizeof(tagBACNET_TIME_VALUE)));
            for (int i = 0; i < specialEvent.Entries.Count; i++)
            {
                ConvertBACnetTimeValue(specialEvent.Entries[i], pTimeValues + i);
            }
            pBACnetSpecialEvent->ListOfTimeValues = pTimeValues;
        }

        internal static void ConvertBACnetPriorityArrayItem(BACnetPriorityArrayItem item, tagBACNET_PRIORITY_ARRAY_ITEM* pItem)
        {
            // The tag is copied, then only the union member for that tag is written. Tags not
            // listed set nothing beyond the tag.
            pItem->tag = item.Tag.Value;
            switch (item.Tag.Value)
            {
                // These casts unbox, so Value must be boxed as exactly uint, int, float or double
                // for tags 32, 48, 64 and 80. Any other boxed type throws InvalidCastException.
                case 32: pItem->arrayItem.unsignedValue = (uint)item.Value; break;
                case 48: pItem->arrayItem.signedValue = (int)item.Value; break;
                case 64: pItem->arrayItem.realValue = (float)item.Value; break;
                case 80: pItem->arrayItem.doubleValue = (double)item.Value; break;
                case 96: ConvertBACnetOctetString((BACnetOctetString)item.Value, &pItem->arrayItem.octetValue); break;
                case 112: ConvertBACnetString((BACnetString)item.Value, &pItem->arrayItem.charValue); break;
                case 128: ConvertBACnetBitString((BACnetBitString)item.Value, &pItem->arrayItem.bitValue); break;
                // The enumerated value must be boxed as int and is reinterpreted as uint, so -1
                // becomes 4294967295.
                case 144: pItem->arrayItem.enumValue = (uint)(int)item.Value; break;
                case 160: ConvertBACnetDate((BACnetDate)item.Value, &pItem->arrayItem.dateValue); break;
                case 176: ConvertBACnetTime((BACnetTime)item.Value, &pItem->arrayItem.timeValue); break;
                case 258: ConvertBACnetDateTime((BACnetDateTime)item.Value, &pItem->arrayItem.dateTime); break;
                // Tag 514 nests full property contents, converted by the same dispatcher and its
                // builders.
                case 514: ConvertBACnetPropertyContents((BACnetPropertyContents)item.Value, &pItem->arrayItem.extendValue); break;
            }
        }

        internal static void ConvertBACnetRecipient(BACnetRecipient recipient, tagBACNET_RECIPIENT* pBACnetRecipient)
        {
            // Zeroing first leaves the unused device or address part of the recipient empty.
            Module1.memset((void*)pBACnetRecipient, 0, (uint)sizeof(tagBACNET_RECIPIENT));
            pBACnetRecipient->tag = recipient.Tag;
            if (recipient.IsDevice)
                ConvertBACnetObjectId(recipient.Device, &pBACnetRecipient->device);
            else
                ConvertBACnetAddress(recipient.Address, &pBACnetRecipient->address);
        }

        internal static void ConvertBACnetTimeStamp(BACnetTimeStamp timeStamp, tagBACNET_TIME_STAMP* pBACnetTimeStamp)
        {
            Module1.memset((void*)pBACnetTimeStamp, 0, (uint)sizeof(tagBACNET_TIME_STAMP));
            // A null time stamp leaves the struct all zero.
            if (timeStamp == null)
                return;
            pBACnetTimeStamp->tag = (int)timeStamp.Tag;
            switch (timeStamp.Tag)
            {
                case eBACnetTimeStampType.TIME_STAMP_TIME:
                    ConvertBACnetTime((BACnetTime)timeStamp.Stamp, &pBACnetTimeStamp->timestamp.Time);
                    break;
                case eBACnetTimeStampType.TIME_STAMP_SEQUENCE:
                    // Sequence numbers go through Convert.ToUInt32, so any convertible boxed
                    // number is accepted, unlike the direct casts used for time and date-time
                    // stamps.
                    pBACnetTimeStamp->timestamp.Sequenece = Convert.ToUInt32(timeStamp.Stamp);
                    break;
                case eBACnetTimeStampType.TIME_STAMP_DATETIME:
                    ConvertBACnetDateTime((BACnetDateTime)timeStamp.Stamp, &pBACnetTimeStamp->timestamp.DateTime);
                    break;
            }
        }

        internal static void ConvertBACnetActionCommand(BACnetActionCommand command, tagBACNET_ACTION_COMMAND* pCommand)
        {
            // The device identifier is converted only when the command flags it valid.
            pCommand->deviceIdentifierFlag = command.IsDeviceIdValid;
            if (command.IsDeviceIdValid)
                ConvertBACnetObjectId(command.DeviceId, &pCommand->deviceIdentifier);
            ConvertBACnetObjectId(command.ObjectId, &pCommand->objectIdentifier);
            pCommand->propertyIdentifier = (int)command.PropertyId.Value;
            pCommand->propertyArrayIndex = command.ArrayIndex;
            // The property value goes through ConvertBACnetPropertyContents, which zeroes the
            // nested contents and sets tag -1 for a null value.
            ConvertBACnetPropertyContents(command.Value, &pCommand->propertyValue);
            pCommand->priority = command.Priority;
            pCommand->postDelay = command.PostDelay;
            pCommand->quitOnFailure = command.QuitOnFailure;
            pCommand->writeSuccessful = command.WriteSuccessful;
        }
    }
}
