using System.Collections;
using System.Collections.Generic;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.CliBACnetWrapper
{
    public static partial class BACnetConvertToClr
    {
        /// <summary>
        /// Adr is copied from native memory, len bytes long; a len of 0 gives an empty Adr.
        /// </summary>
        internal static unsafe BACnetAddress ConvertBACnetAddress(tagBACNET_ADDRESS* pAddress)
        {
            BACnetAddress retVal = new BACnetAddress();
            retVal.Net = pAddress->net;
            retVal.Len = pAddress->len;
            retVal.Adr = BuildByteArray(pAddress->adr, pAddress->len);
            return retVal;
        }

        internal static unsafe BACnetObjectId ConvertBACnetObjectId(tagBACNET_OBJECT_ID* pObjectId)
        {
            return new BACnetObjectId((BACnetObjectType)pObjectId->type, (uint)pObjectId->instance);
        }

        /// <summary>
        /// Sets the index and the contents of the property from the native contents; a whole array or list stays a list.
        /// </summary>
        internal static unsafe void SetPropertyData(tagBACNET_PROPERTY_ID propId, tagBACNET_PROPERTY_CONTENTS* pContents, uint arrayIndex, BACnetPropertyBase prop)
        {
            // A null property or null contents leaves the property unchanged.
            if (prop == null || pContents == null)
                return;
            // Only uint.MaxValue means the whole property; it is stored as ArrayVoidIndex. Any
            // other index is cast to int as it is.
            bool wholeArray = arrayIndex == uint.MaxValue;
            prop.Index = wholeArray ? BACnetConstants.ArrayVoidIndex : (int)arrayIndex;
            // A whole-array read of an array or list property is always kept in list form, even
            // with zero or one element. A read of a single index may come back as a scalar.
            prop.PropertyContents = ConvertBACnetPropertyContents(pContents, wholeArray && (prop.PropertyDescription.IsArray || prop.PropertyDescription.IsList));
        }

        internal static unsafe BACnetEventNotificationInfo ConvertBACnetEventNotifInfo(tagBACNET_EVENT_NOTIF_INFO* pInfo)
        {
            BACnetEventNotificationInfo retVal = new BACnetEventNotificationInfo();
            retVal.InitDevice = ConvertBACnetObjectId(&pInfo->initiatingDeviceIdentifier);
            retVal.InitObject = ConvertBACnetObjectId(&pInfo->eventObjectIdentifier);
            retVal.MessageText = ConvertBACnetString(&pInfo->messageText);
            retVal.ProcessId = pInfo->processIdentifier;
            retVal.TimeStamp = ConvertBACnetTimeStamp(&pInfo->timeStamp);
            retVal.NotificationClass = pInfo->notificationClass;
            retVal.Priority = (byte)pInfo->priority;
            retVal.EventType = (eBACnetEventType)pInfo->eventType;
            retVal.NotifyType = (eBACnetNotifyType)pInfo->notifyType;
            retVal.AckRequired = pInfo->ackRequired;
            retVal.FromState = (eBACnetEventState)pInfo->fromState;
            retVal.ToState = (eBACnetEventState)pInfo->toState;
            // Event values are optional; when absent, EventValues keeps its default. When present,
            // only the text form of the value is kept.
            if (pInfo->eventValues != null)
                retVal.EventValues = ConvertBACnetPropertyContents(&pInfo->eventValues->value, false).ContentToString();
            return retVal;
        }

        internal static unsafe BACnetRecipient ConvertBACnetRecipient(tagBACNET_RECIPIENT* pRecipient)
        {
            BACnetRecipient retVal = new BACnetRecipient();
            retVal.Tag = pRecipient->tag;
            // Tag decides which union member is valid; only that member is read, and the other
            // field stays at its default.
            if (retVal.IsDevice)
                retVal.Device = ConvertBACnetObjectId(&pRecipient->device);
            else
                retVal.Address = ConvertBACnetAddress(&pRecipient->address);
            return retVal;
        }

        internal static unsafe BACnetAddressBinding ConvertBACnetAddressBinding(tagBACNET_ADDRESS_BINDING* pBinding)
        {
            BACnetAddressBinding retVal = new BACnetAddressBinding();
            retVal.DeviceObjectIdentifier = ConvertBACnetObjectId(&pBinding->deviceObjectIdentifier);
            retVal.DeviceAddress = ConvertBACnetAddress(&pBinding->deviceAddress);
            return retVal;
        }

        internal static unsafe BACnetVtSession ConvertBACnetVtSession(tagBACNET_VT_SESSION* pVtSession)
        {
            BACnetVtSession retVal = new BACnetVtSession();
            retVal.LocalVtSessionId = (byte)pVtSession->localVtSession;
            retVal.RemoteVtSessionId = (byte)pVtSession->remoteVtSession;
            retVal.VtAddress = ConvertBACnetAddress(&pVtSession->vt_addr);
            return retVal;
        }

        internal static unsafe BACnetDevObjPropReference ConvertBACnetDevObjPropReference(tagBACNET_DEV_OBJ_PROP_REFERENCE* pReference)
        {
            BACnetDevObjPropReference retVal = new BACnetDevObjPropReference();
            retVal.ObjectId = ConvertBACnetObjectId(&pReference->objectIdentifier);
            retVal.PropertyId = (BACnetPropertyId)pReference->propertyIdentifier;
            retVal.ArrayIndex = pReference->arrayIndex;
            retVal.IsDeviceIdValid = pReference->deviceIdentifierFlag;
            // The device identifier is read only when the flag says it is present; otherwise
            // DeviceId keeps its default.
            if (retVal.IsDeviceIdValid)
                retVal.DeviceId = ConvertBACnetObjectId(&pReference->deviceIdentifier);
            return retVal;
        }

        internal static unsafe BACnetDevObjReference ConvertBACnetDevObjReference(tagBACNET_DEV_OBJ_REFERENCE* pReference)
        {
            BACnetDevObjReference retVal = new BACnetDevObjReference();
            retVal.ObjectId = ConvertBACnetObjectId(&pReference->objectIdentifier);
            retVal.IsDeviceIdValid = pReference->deviceIdentifierFlag;
            if (retVal.IsDeviceIdValid)
                retVal.DeviceId = ConvertBACnetObjectId(&pReference->deviceIdentifier);
            return retVal;
        }

        internal static unsafe BACnetActionCommand ConvertBACnetActionCommand(tagBACNET_ACTION_COMMAND* pCommand)
        {
            BACnetActionCommand retVal = new BACnetActionCommand();
            retVal.IsDeviceIdValid = pCommand->deviceIdentifierFlag;
            // As above, DeviceId is filled only when the flag is set.
            if (retVal.IsDeviceIdValid)
                retVal.DeviceId = ConvertBACnetObjectId(&pCommand->deviceIdentifier);
            retVal.ObjectId = ConvertBACnetObjectId(&pCommand->objectIdentifier);
            retVal.PropertyId = (BACnetPropertyId)pCommand->propertyIdentifier;
            retVal.ArrayIndex = pCommand->propertyArrayIndex;
            retVal.Value = ConvertBACnetPropertyContents(&pCommand->propertyValue, false);
            retVal.Priority = pCommand->priority;
            retVal.PostDelay = pCommand->postDelay;
            retVal.QuitOnFailure = pCommand->quitOnFailure;
            retVal.WriteSuccessful = pCommand->writeSuccessful;
            return retVal;
        }

        private static unsafe BitArray ConvertBitArray(tagBACNET_BIT_STRING* pBitString)
        {
            return (BitArray)ConvertBACnetBitString(pBitString);
        }

        internal static unsafe BACnetEventSummary ConvertBACnetEventSummary(tagBACNET_EVENT_INFO* pInfo)
        {
            BACnetEventSummary retVal = new BACnetEventSummary();
            retVal.ObjectId = ConvertBACnetObjectId(&pInfo->objectID);
            retVal.EventState = pInfo->eventState;
            retVal.AckedTransitions = ConvertBitArray(&pInfo->acknowledgedTransitions);
            // The native struct holds three fixed stamps and three priorities in separate fields,
            // so both lists always have exactly three entries, in that order.
            retVal.EventStamps = new List<BACnetTimeStamp> { ConvertBACnetTimeStamp(&pInfo->eventTimeStamps0), ConvertBACnetTimeStamp(&pInfo->eventTimeStamps1), ConvertBACnetTimeStamp(&pInfo->eventTimeStamps2) };
            retVal.NotifyType = pInfo->notifyType;
            retVal.EventEnable = ConvertBitArray(&pInfo->eventEnable);
            retVal.EventPriorities = new List<uint> { pInfo->eventPriorities0, pInfo->eventPriorities1, pInfo->eventPriorities2 };
            return retVal;
        }

        internal static unsafe BACnetAlarmSummary ConvertBACnetAlarmSummary(tagBACNET_ALARM_INFO* pInfo)
        {
            BACnetAlarmSummary retVal = new BACnetAlarmSummary();
            retVal.ObjectId = ConvertBACnetObjectId(&pInfo->objectID);
            retVal.AlarmState = pInfo->alarmState;
            retVal.AckedTransitions = ConvertBitArray(&pInfo->acknowledgedTransitions);
            return retVal;
        }

        internal static unsafe BACnetEnrollmentSummary ConvertBACnetEnrollmentSummary(tagBACNET_ENROLLMENT_INFO* pInfo)
        {
            BACnetEnrollmentSummary retVal = new BACnetEnrollmentSummary();
            retVal.ObjectId = ConvertBACnetObjectId(&pInfo->objectID);
            retVal.EventType = pInfo->eventType;
            retVal.EventState = pInfo->eventState;
            retVal.Priority = (byte)pInfo->priority;
            retVal.NotificationClass = pInfo->notificationClass;
            return retVal;
        }
    }
}
