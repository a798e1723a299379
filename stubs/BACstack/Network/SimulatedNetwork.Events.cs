// Stand-in for the BACnet/IP network behind the native BACnet stack: intrinsic alarms and event notifications of the simulated devices.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BACstack.Network
{
    public sealed partial class SimulatedNetwork
    {
        /// <summary>
        /// Every event notification and enrollment summary here carries the out-of-range event
        /// type, whereas BACnet objects report the event type of their own algorithm, such as
        /// change-of-state for binary objects.
        /// </summary>
        private const int cEventTypeOutOfRange = 5;
        private const int cNotifyTypeAckNotification = 2;
        private const int cMaxEventSummaries = 25;
        /// <summary>
        /// Ack-required flags and priorities are fixed here per transition, in the order
        /// to-offnormal, to-fault, to-normal; BACnet devices take them from the Notification Class
        /// object named by the object's Notification_Class property.
        /// </summary>
        private static readonly bool[] _ackRequired = { true, true, false };
        private static readonly uint[] _eventPriorities = { 100, 100, 200 };

        private sealed class EventRecipient
        {
            public SimDevice Device;
            public object Recipient;
            public uint ProcessId;
            public bool Confirmed;
            public Action<EventNotification> Callback;
        }

        public BacError AddEventRecipient(uint device, object recipient, uint processId, bool confirmed, Action<EventNotification> callback)
        {
            lock (_lock)
            {
                SimDevice dev;
                BacError error = Access(device, out dev);
                if (error != null)
                    return error;
                _recipients.RemoveAll(r => r.Device == dev && Equals(r.Recipient, recipient) && r.ProcessId == processId);
                _recipients.Add(new EventRecipient { Device = dev, Recipient = recipient, ProcessId = processId, Confirmed = confirmed, Callback = callback });
                return null;
            }
        }

        public BacError RemoveEventRecipient(uint device, object recipient, uint processId)
        {
            lock (_lock)
            {
                SimDevice dev;
                BacError error = Access(device, out dev);
                if (error != null)
                    return error;
                _recipients.RemoveAll(r => r.Device == dev && Equals(r.Recipient, recipient) && r.ProcessId == processId);
                return null;
            }
        }

        public BacError GetEventInformation(uint device, BacObjectId? lastReceived, out IList<EventSummary> summaries, out bool moreEvents)
        {
            summaries = null;
            moreEvents = false;
            lock (_lock)
            {
                SimDevice dev;
                BacError error = Access(device, out dev);
                if (error != null)
                    return error;
                var active = dev.Objects.Where(o => o.HasIntrinsicReporting
                        && (o.GetUInt(PropId.EventState) != EvState.Normal || o.GetBits(PropId.AckedTransitions).Contains(false)))
                    .OrderBy(o => o.Id)
                    .Where(o => !lastReceived.HasValue || o.Id.CompareTo(lastReceived.Value) > 0)
                    .ToList();
                moreEvents = active.Count > cMaxEventSummaries;
                summaries = active.Take(cMaxEventSummaries).Select(o => new EventSummary
                {
                    ObjectId = o.Id,
                    EventState = (int)o.GetUInt(PropId.EventState),
                    AckedTransitions = o.GetBits(PropId.AckedTransitions),
                    EventTimeStamps = o.GetTimeStamps(),
                    NotifyType = (int)o.GetUInt(PropId.NotifyType),
                    EventEnable = o.GetBits(PropId.EventEnable),
                    EventPriorities = _eventPriorities.ToArray()
                }).ToList();
                return null;
            }
        }

        public BacError GetAlarmSummary(uint device, out IList<AlarmSummary> summaries)
        {
            summaries = null;
            lock (_lock)
            {
                SimDevice dev;
                BacError error = Access(device, out dev);
                if (error != null)
                    return error;
                summaries = dev.Objects.Where(o => o.HasIntrinsicReporting && o.GetUInt(PropId.EventState) != EvState.Normal && o.GetUInt(PropId.NotifyType) == 0)
                    .Select(o => new AlarmSummary { ObjectId = o.Id, AlarmState = (int)o.GetUInt(PropId.EventState), AckedTransitions = o.GetBits(PropId.AckedTransitions) })
                    .ToList();
                return null;
            }
        }

        public BacError GetEnrollmentSummary(uint device, int ackFilter, int eventStateFilter, out IList<EnrollmentSummary> summaries)
        {
            summaries = null;
            lock (_lock)
            {
                SimDevice dev;
                BacError error = Access(device, out dev);
                if (error != null)
                    return error;
                var result = new List<EnrollmentSummary>();
                foreach (var obj in dev.Objects.Where(o => o.HasIntrinsicReporting))
                {
                    int state = (int)obj.GetUInt(PropId.EventState);
                    bool acked = !obj.GetBits(PropId.AckedTransitions).Contains(false);
                    uint priority = _eventPriorities[TransitionIndex(state)];
                    uint notificationClass = obj.GetUInt(PropId.NotificationClass);
                    if ((ackFilter == 1 && !acked) || (ackFilter == 2 && acked))
                        continue;
                    if ((eventStateFilter == 0 && (state == EvState.Normal || state == EvState.Fault)) || (eventStateFilter == 1 && state != EvState.Fault)
                        || (eventStateFilter == 2 && state != EvState.Normal) || (eventStateFilter == 4 && state == EvState.Normal))
                        continue;
                    result.Add(new EnrollmentSummary { ObjectId = obj.Id, EventType = cEventTypeOutOfRange, EventState = state, Priority = priority, NotificationClass = notificationClass });
                }
                summaries = result;
                return null;
            }
        }

        public BacError AcknowledgeAlarm(uint device, uint processId, BacObjectId eventObject, int eventStateAcknowledged, DateTime eventTimeStamp, string source, DateTime timeOfAck)
        {
            lock (_lock)
            {
                SimDevice dev;
                SimObject obj = null;
                BacError error = Access(device, out dev) ?? FindObject(dev, eventObject.Type, eventObject.Instance, out obj);
                if (error != null)
                    return error;
                if (!obj.HasIntrinsicReporting)
                    return new BacError(ErrClass.Services, ErrCode.InconsistentParameters);
                int index = TransitionIndex(eventStateAcknowledged);
                if (obj.GetTimeStamps()[index] != SimDevice.Truncate(eventTimeStamp))
                    return new BacError(ErrClass.Services, ErrCode.InvalidTimeStamp);
                bool[] acked = obj.GetBits(PropId.AckedTransitions);
                acked[index] = true;
                obj.Set(PropId.AckedTransitions, BacValue.BitString(acked));
                int state = (int)obj.GetUInt(PropId.EventState);
                SendEvent(obj, new EventNotification
                {
                    TimeStamp = SimDevice.Truncate(eventTimeStamp),
                    Priority = _eventPriorities[index],
                    MessageText = obj.Name + " acknowledged by " + source,
                    NotifyType = cNotifyTypeAckNotification,
                    FromState = state,
                    ToState = eventStateAcknowledged,
                    StatusFlags = obj.GetBits(PropId.StatusFlags)
                });
                return null;
            }
        }

        private static int TransitionIndex(int eventState)
        {
            return eventState == EvState.Normal ? 2 : eventState == EvState.Fault ? 1 : 0;
        }

        private void EvaluateEvents(SimObject obj)
        {
            if (!obj.HasIntrinsicReporting)
                return;
            float value = obj.GetFloat(PropId.PresentValue);
            float high = obj.GetFloat(PropId.HighLimit);
            float low = obj.GetFloat(PropId.LowLimit);
            float deadband = obj.GetFloat(PropId.Deadband);
            bool[] enable = obj.GetBits(PropId.LimitEnable);
            int state = (int)obj.GetUInt(PropId.EventState);
            int next = state;
            // The event state changes at the first evaluation past a limit, whereas the BACnet
            // out-of-range algorithm changes it only after the condition has held for the object's
            // Time_Delay.
            if (enable[1] && value > high)
                next = EvState.HighLimit;
            else if (enable[0] && value < low)
                next = EvState.LowLimit;
            else if (state == EvState.HighLimit && (!enable[1] || value < high - deadband))
                next = EvState.Normal;
            else if (state == EvState.LowLimit && (!enable[0] || value > low + deadband))
                next = EvState.Normal;
            if (next == state)
                return;

            int index = TransitionIndex(next);
            DateTime stamp = SimDevice.Truncate(obj.Device.LocalNow);
            obj.Set(PropId.EventState, BacValue.Enumerated((uint)next));
            var stamps = obj.GetProperty(PropId.EventTimeStamps).Values.ToArray();
            stamps[index] = BacValue.TimeStamp(stamp);
            obj.SetArray(PropId.EventTimeStamps, stamps);
            bool[] acked = obj.GetBits(PropId.AckedTransitions);
            acked[index] = !_ackRequired[index];
            obj.Set(PropId.AckedTransitions, BacValue.BitString(acked));
            obj.UpdateStatusFlags();
            if (!obj.GetBits(PropId.EventEnable)[index])
                return;
            SendEvent(obj, new EventNotification
            {
                TimeStamp = stamp,
                Priority = _eventPriorities[index],
                MessageText = obj.Name + (next == EvState.HighLimit ? " above high limit" : next == EvState.LowLimit ? " below low limit" : " back to normal"),
                NotifyType = (int)obj.GetUInt(PropId.NotifyType),
                AckRequired = _ackRequired[index],
                FromState = state,
                ToState = next,
                ExceedingValue = value,
                StatusFlags = obj.GetBits(PropId.StatusFlags)
            });
        }

        private void SendEvent(SimObject obj, EventNotification template)
        {
            if (!obj.Device.MayInitiate)
                return;
            foreach (var recipient in _recipients.Where(r => r.Device == obj.Device).ToList())
            {
                var notification = new EventNotification
                {
                    ProcessId = recipient.ProcessId,
                    InitiatingDevice = obj.Device.Instance,
                    EventObject = obj.Id,
                    TimeStamp = template.TimeStamp,
                    NotificationClass = obj.GetUInt(PropId.NotificationClass),
                    Priority = template.Priority,
                    EventType = cEventTypeOutOfRange,
                    MessageText = template.MessageText,
                    NotifyType = template.NotifyType,
                    AckRequired = template.AckRequired,
                    FromState = template.FromState,
                    ToState = template.ToState,
                    Confirmed = recipient.Confirmed,
                    ExceedingValue = template.ExceedingValue,
                    StatusFlags = template.StatusFlags
                };
                var callback = recipient.Callback;
                if (callback != null)
                    Post(() => callback(notification));
            }
        }
    }
}
