/*
 * Turns callbacks from the BACnet client layer into four events: I-Am replies, event information,
 * alarm and enrollment summaries, client events, event notifications and network management
 * messages. Each receive method returns early when its event has no subscriber, then builds an
 * event-args object and raises it. Every receive method except ReceiveIam raises its event through
 * Task.Factory.StartNew, so handlers run on pool threads in no fixed order. The three summary
 * replies look up the pending invoke by its id to skip synchronous requests and to recover the
 * device instance number. Reset detaches all subscribers at once.
 */
using SolreZo.BACnet.BACnetBaseLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// BACnetClientCallerBase
    /// </summary>
    class BACnetBroadcastReceiver : BACnetClientCallerBase
    {
        /// <summary>
        /// Announce device
        /// </summary>
        internal event EventHandler<BACnetReceivedDeviceEventArgs> ReceivedDevice;

        /// <summary>
        /// Announce alarm
        /// </summary>
        internal event EventHandler<BACnetReceivedAlarmEventArgs> ReceivedAlarm;

        /// <summary>
        /// Announce event notification
        /// </summary>
        internal event EventHandler<BACnetReceivedEventNotificationEventArgs> ReceivedEventNotification;

        /// <summary>
        /// Announce> network event
        /// </summary>
        internal event EventHandler<BACnetReceivedNetworkEventArgs> ReceivedNetworkEvent;


        /// <summary>
        /// Assigning null to each field-like event drops every subscriber, so later callbacks stop
        /// at their null checks until handlers are attached again.
        /// </summary>
        public override void Reset()
        {
            ReceivedDevice = null;
            ReceivedAlarm = null;
            ReceivedEventNotification = null;
            ReceivedNetworkEvent = null;
        }

        #region BACnetClientCallerBase

        /// <summary>
        /// I Am response to Who Is request
        /// </summary>
        /// <param name="device"></param>
        public override void ReceiveIam(BACnetDeviceInstanceBase device)
        {
            // Unlike the other receive methods, this raises the event synchronously on the
            // caller's thread, so a slow handler delays the caller.
            if (device == null || ReceivedDevice == null)
                return;
            var args = new BACnetReceivedDeviceEventArgs(new BACnetDeviceInstance(device));
            ReceivedDevice(this, args);    // invoke announce device process
        }

        /// <summary>
        /// Retrieve all Event Information response
        /// </summary>
        /// <param name="invokeId"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="eventInfo"></param>
        /// <param name="err"></param>
        public override void ReceiveComplexAckGetEventInformationComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetEventSummary> eventInfo, BACnetErrorReply err)
        {
            // The delegate is copied to a local so the null check and the tasks' lambdas all use
            // the same subscriber list, even if handlers change concurrently.
            EventHandler<BACnetReceivedAlarmEventArgs> receivedAlarm = ReceivedAlarm;

            if (receivedAlarm == null)
                return;

            // -1 stands for an unknown device and is kept when the invoke id is not found or
            // carries no device number.
            int devId = -1;

            BACnetInvoke invoke;
            if (BACnetInvoke.TryGetInvoke(invokeId, out invoke))
            {
                // Replies to synchronous requests raise no alarm events here.
                if (invoke.IsSync) return;

                if (invoke.DeviceInstNumber.HasValue)
                    devId = (int)invoke.DeviceInstNumber.Value;
            }

            foreach (var eventInfo_item in eventInfo)
            {
                // Items in NORMAL state are skipped entirely, even if their time stamps are set.
                if (eventInfo_item.EventState != (int)eBACnetEventState.NORMAL)     // filter normal event
                {
                    // The three time stamps are read by fixed index, so EventStamps needs at least
                    // three entries, and each stamp that is set raises its own alarm. One item can
                    // therefore produce up to three alarms.
                    if (eventInfo_item.EventStamps[0].Tag != eBACnetTimeStampType.TIME_STAMP_NONE)
                    {
                        // Range check because the transition has been done.
                        int state = (eventInfo_item.EventState == (int)eBACnetEventState.OFFNORMAL || eventInfo_item.EventState == (int)eBACnetEventState.HIGH_LIMIT || eventInfo_item.EventState == (int)eBACnetEventState.LOW_LIMIT || eventInfo_item.EventState == (int)eBACnetEventState.LIFE_SAFETY_ALARM) ? (int)eventInfo_item.EventState : 2;

                        // OFFNORMAL, HIGH_LIMIT, LOW_LIMIT and LIFE_SAFETY_ALARM pass through
                        // unchanged, and any other non-normal state is replaced by the literal 2.
                        // For example, an item in FAULT whose first stamp is set raises an alarm
                        // with state 2 and the first stamp. The -1 fills the process id, which
                        // this reply does not carry.
                        var args = new BACnetReceivedAlarmEventArgs(devId, deviceAddress, eventInfo_item.ObjectId, state, -1, eventInfo_item.EventStamps[0]);
                        // Each alarm runs on its own task, so the alarms from one item may reach
                        // the handler in any order.
                        Task.Factory.StartNew(() => receivedAlarm(this, args)); // invoke announce alarm process (multi-task)
                    }

                    if (eventInfo_item.EventStamps[1].Tag != eBACnetTimeStampType.TIME_STAMP_NONE)
                    {
                        // The second stamp is always reported with FAULT as its state, whatever
                        // the item's current state is.
                        var args = new BACnetReceivedAlarmEventArgs(devId, deviceAddress, eventInfo_item.ObjectId, (int)eBACnetEventState.FAULT, -1, eventInfo_item.EventStamps[1]);
                        Task.Factory.StartNew(() => receivedAlarm(this, args)); // invoke announce alarm process (multi-task)
                    }

                    if (eventInfo_item.EventStamps[2].Tag != eBACnetTimeStampType.TIME_STAMP_NONE)
                    {
                        // The third stamp is reported as NORMAL, so a past return-to-normal
                        // transition is still announced for an item that is not currently normal.
                        var args = new BACnetReceivedAlarmEventArgs(devId, deviceAddress, eventInfo_item.ObjectId, (int)eBACnetEventState.NORMAL, -1, eventInfo_item.EventStamps[2]);
                        Task.Factory.StartNew(() => receivedAlarm(this, args)); // invoke announce alarm process (multi-task)
                    }
                }
            }
        }

        /// <summary>
        /// Retrieve alarmSummary response
        /// </summary>
        /// <param name="invokeId"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="alarmInfo"></param>
        /// <param name="err"></param>
        public override void ReceiveAlarmSummaryComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetAlarmSummary> alarmInfo, BACnetErrorReply err)
        {
            // Same snapshot, invoke lookup and device-id recovery as the event-information reply.
            EventHandler<BACnetReceivedAlarmEventArgs> receivedAlarm = ReceivedAlarm;

            if (receivedAlarm == null)
                return;

            int devId = -1;

            BACnetInvoke invoke;
            if (BACnetInvoke.TryGetInvoke(invokeId, out invoke))
            {
                // Synchronous replies return before any alarm is raised.
                if (invoke.IsSync) return;
                if (invoke.DeviceInstNumber.HasValue)
                    devId = (int)invoke.DeviceInstNumber.Value;
            }

            foreach (var alarmInfo_item in alarmInfo)
            {
                // Only non-normal alarm states are forwarded.
                if (alarmInfo_item.AlarmState != (int)eBACnetEventState.NORMAL)        // filter normal alarms
                {
                    // The alarm summary carries no time stamp, so null is passed, and the process
                    // id is -1.
                    var args = new BACnetReceivedAlarmEventArgs(devId, deviceAddress, alarmInfo_item.ObjectId, (int)alarmInfo_item.AlarmState, -1, null);
                    Task.Factory.StartNew(() => receivedAlarm(this, args)); // invoke announce alarm process (multi-task)
                }
            }
        }

        /// <summary>
        /// Retrieve enrollmentSummary response
        /// </summary>
        /// <param name="invokeId"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="enrollmentInfo"></param>
        /// <param name="err"></param>
        public override void ReceiveEnrollmentSummaryComplete(IntPtr invokeId, BACnetAddress deviceAddress, IEnumerable<BACnetEnrollmentSummary> enrollmentInfo, BACnetErrorReply err)
        {
            // Follows the same pattern as the alarm summary, using each enrollment's event state.
            EventHandler<BACnetReceivedAlarmEventArgs> receivedAlarm = ReceivedAlarm;

            if (receivedAlarm == null)
                return;

            int devId = -1;

            BACnetInvoke invoke;
            if (BACnetInvoke.TryGetInvoke(invokeId, out invoke))
            {
                // Synchronous replies raise nothing.
                if (invoke.IsSync) return;
                if (invoke.DeviceInstNumber.HasValue)
                    devId = (int)invoke.DeviceInstNumber.Value;
            }

            foreach (var enrollmentInfo_item in enrollmentInfo)
            {
                // Enrollments in NORMAL state are skipped.
                if (enrollmentInfo_item.EventState != (int)eBACnetEventState.NORMAL)        // filter normal enrollments
                {
                    // The state is forwarded as received, with no time stamp.
                    var args = new BACnetReceivedAlarmEventArgs(devId, deviceAddress, enrollmentInfo_item.ObjectId, (int)enrollmentInfo_item.EventState, -1, null);
                    Task.Factory.StartNew(() => receivedAlarm(this, args)); // invoke announce alarm process (multi-task)
                }
            }
        }

        /// <summary>
        /// Raises an alarm for a client-side event, where the caller already supplies the device
        /// id, process id and time stamp, so no invoke lookup is needed.
        /// </summary>
        public override void ReceiveClientEvent(int devId, int objInstNo, BACnetObjectType objInstType, int fromState, int toState, int procId, BACnetTimeStamp timeStamp)
        {
            EventHandler<BACnetReceivedAlarmEventArgs> receivedAlarm = ReceivedAlarm;

            if (receivedAlarm == null)
                return;

            // No device address is available on this path, so null is passed. The object id is
            // rebuilt from the object type and the instance number cast to uint, and toState
            // becomes the alarm state.
            var args = new BACnetReceivedAlarmEventArgs(devId, null, new BACnetObjectId(objInstType, (uint)objInstNo), toState, procId, timeStamp);
            Task.Factory.StartNew(() => receivedAlarm(this, args)); // invoke announce alarm process (multi-task)
        }


        /// <summary>
        /// ConfirmedEventNotification/UnconfirmedEventNotification
        /// </summary>
        /// <param name="dtReceived"></param>
        /// <param name="timeStamp"></param>
        /// <param name="procId"></param>
        /// <param name="devId"></param>
        /// <param name="objInstNo"></param>
        /// <param name="objType"></param>
        /// <param name="notificationClass"></param>
        /// <param name="notifyType"></param>
        /// <param name="eventType"></param>
        /// <param name="ackRequired"></param>
        /// <param name="fromState"></param>
        /// <param name="toState"></param>
        /// <param name="prority"></param>
        /// <param name="message"></param>
        /// <param name="eventValues"></param>
        public override void ReceiveEventNotification(DateTime dtReceived, BACnetTimeStamp timeStamp, int procId, int devId, int objInstNo,
                                                           BACnetObjectType objType, uint notificationClass, int notifyType, int eventType, bool ackRequired, int fromState, int toState, int prority,
                                                           string message, string eventValues)
        {
            // Raw int codes are cast to their enum types as they are. The language lets values
            // outside the defined members pass through unchanged.
            if (ReceivedEventNotification != null)
            {
                var args = new BACnetReceivedEventNotificationEventArgs(dtReceived, timeStamp, procId, devId, objInstNo, objType, notificationClass, (eBACnetNotifyType)notifyType, (eBACnetEventType)eventType,
                    ackRequired, (eBACnetEventState)fromState, (eBACnetEventState)toState, prority, message, eventValues);
                // The handler runs on a pool task, so notifications can reach subscribers out of
                // arrival order.
                Task.Factory.StartNew(() => ReceivedEventNotification(this, args)); // invoke announce event notification process (multi-task)
            }
        }

        /// <summary>
        /// NetworkManagementMessage(ex)s
        /// </summary>
        /// <param name="received"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="message"></param>
        public override void ReceiveNetworkEvent(DateTime received, BACnetAddress deviceAddress, BACnetNetworkManagementMessageBase message)
        {
            if (ReceivedNetworkEvent != null)
            {
                // The receipt time, the source address and the message object are passed straight
                // into the args without any checks.
                var args = new BACnetReceivedNetworkEventArgs(received, deviceAddress, message);
                // Raised on a pool task, like the alarm and notification events.
                Task.Factory.StartNew(() => ReceivedNetworkEvent(this, args));
            }
        }

        #endregion
    }
}
