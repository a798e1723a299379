using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using BACstack.Network;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.BACnetObjectLibrary;
using Xunit;
using static BACnetObjectLibrary.Tests.NetworkFixture;

namespace BACnetObjectLibrary.Tests
{
    /// <summary>
    /// One test per job of BACnetDeviceInstance, through BACnetObjectFactory over the simulated network.
    /// </summary>
    [Collection("network")]
    public class DeviceInstanceJobTests
    {
        /// <summary>
        /// Shared collection fixture: devices 1001 and 1002 are found once and reused by every
        /// test, so a test that changes a device must restore it.
        /// </summary>
        private readonly NetworkFixture _net;

        public DeviceInstanceJobTests(NetworkFixture net)
        {
            _net = net;
        }

        [Fact]
        public void FindDevice_AnnouncesTheDeviceWithItsAddress()
        {
            BACnetDeviceInstance found = null;
            // ReceivedDevice is static and also fires for other devices, so only the announcement
            // of 1002 is kept.
            EventHandler<BACnetReceivedDeviceEventArgs> handler = (s, e) => { if (e.Device.InstNumber == 1002) found = e.Device; };
            BACnetObjectFactory.ReceivedDevice += handler;
            try
            {
                Assert.True(BACnetObjectFactory.FindDevice(1002));
                Assert.True(Until(() => found != null));
            }
            finally
            {
                // Unsubscribe in finally so the static handler cannot outlive this test and fire
                // into later ones.
                BACnetObjectFactory.ReceivedDevice -= handler;
            }
            // Device 1002 answers from loopback port 47810; the foreign device table test relies
            // on the same port.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 47810), found.IpEndPoint);
        }

        [Fact]
        public void ReadAllObjectIds_ReturnsTheObjectList()
        {
            var ids = _net[1002].ReadAllObjectIds();

            Assert.Contains(_net[1002].DeviceObjectId, ids);
            Assert.Contains(Id(eBACnetObjectType.OBJECT_MULTISTATE_VALUE, 1), ids);
            // The count includes the device object itself, so adding an object to simulated device
            // 1002 changes this number.
            Assert.Equal(7, ids.Count);
        }

        [Fact]
        public void LoadObject_ById_ReadsTheName_AndTheDeviceObjectIsABACnetDevice()
        {
            var device = _net[1001];

            Assert.True(device.LoadObject(Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1)));
            // Loading the device object is what makes the indexer below return a BACnetDevice for
            // DeviceObjectId.
            Assert.True(device.LoadDeviceObject());

            Assert.Equal("Room Temperature", (string)device[Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1)].ObjectName);
            var deviceObject = Assert.IsType<BACnetDevice>(device[device.DeviceObjectId]);
            Assert.Equal("SimDevice 1001", (string)deviceObject.ObjectName);
        }

        [Fact]
        public void LoadObject_ByName_FindsTheObjectWithWhoHas()
        {
            var device = _net[1001];

            Assert.True(device.LoadObject(new BACnetString { Value = "Pump Status" }, 20));

            Assert.NotNull(device[Id(eBACnetObjectType.OBJECT_BINARY_INPUT, 1)]);
        }

        [Fact]
        public void LoadApduProperties_SetsTheApduValues()
        {
            var device = _net[1001];

            Assert.True(device.LoadApduProperties(20));

            Assert.True(device.ApduTimeout > 0);
            Assert.True(device.MaxApduLengthAccepted >= 480);
            // HasFlag with a combined mask is true only when both Timeout and MaxSegments are set.
            Assert.True(device.ValidApduProperties.HasFlag(eValidApduProperties.Timeout | eValidApduProperties.MaxSegments));
        }

        [Fact]
        public void LoadServicesSupported_ReturnsTheBitString()
        {
            var services = _net[1001].LoadServicesSupported(20);

            Assert.NotNull(services);
            // The indexer reads the bit string loaded by the call above, so that call must come
            // first.
            Assert.True(_net[1001][eBACnetServiceBits.READ_PROPERTY]);
        }

        [Fact]
        public void WriteProperty_ThenReadProperty_ReturnsTheWrittenValue()
        {
            var setpoint = Load(_net[1001], eBACnetObjectType.OBJECT_ANALOG_VALUE, 1);
            BACnetWritePropertyAnswerEventArgs answer = null;
            // The write answer arrives through an event, possibly after WriteProperty returns, so
            // it is awaited with Until below.
            setpoint.ReceivedWritePropertyAnswer += (s, e) => answer = e;

            Assert.True(setpoint.WriteProperty(eBACnetPriorityLevel.MANUAL_OPERATOR, eBACnetPropertyId.PROP_PRESENT_VALUE, 23.5f, eBACnetDataType.BACNET_REAL, 20, "tag"));
            Assert.True(setpoint.ReadProperty(eBACnetPropertyId.PROP_PRESENT_VALUE));

            // The value comes from the property cache that ReadProperty filled, not from the
            // write.
            Assert.Equal(23.5f, Convert.ToSingle(setpoint[eBACnetPropertyId.PROP_PRESENT_VALUE].PropertyContents.Buffer));
            Assert.True(Until(() => answer != null));
            Assert.Equal("tag", answer.CustomTag);
            Assert.Null(answer.ErrorReceived);
        }

        [Fact]
        public void RegisterDatapoint_ReceivesTheChangedValue()
        {
            var device = _net[1001];
            var temp = Load(device, eBACnetObjectType.OBJECT_ANALOG_INPUT, 1);
            var values = new List<float>();
            // The callback can run on a receive thread, so the list is locked here and when it is
            // polled.
            temp.ReceivedDatapointValueCallback += (s, e) => { lock (values) values.Add(Convert.ToSingle(temp[e.PropertyId].PropertyContents.Buffer)); };

            Assert.True(temp.RegisterDatapoint(eBACnetPropertyId.PROP_PRESENT_VALUE, BACnetConstants.ArrayVoidIndex, true, 300, false, 0, 0, eBACnetClientSubscribeMode.SendUnsubscribeReq));
            // Called after RegisterDatapoint; DeleteFixSubscribeCovTime at the end removes it
            // again so later tests on 1001 are unaffected.
            Assert.True(device.SetFixSubscribeCovTime(3, 0, 0));
            // Changing the simulated present value is what triggers the COV notification the
            // callback waits for.
            SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(27.25f));

            Assert.True(Until(() => { lock (values) return values.Contains(27.25f); }));
            Assert.True(temp.UnregisterDatapoint(eBACnetPropertyId.PROP_PRESENT_VALUE));
            Assert.Empty(temp.RegisteredDatapoints);
            Assert.True(device.DeleteFixSubscribeCovTime());
        }

        [Fact]
        public void GetEventInformation_ReportsTheObjectInAlarm()
        {
            var device = _net[1001];
            List<BACnetEventSummary> info = null;
            device.ReceivedEventInformation += (s, e) => info = e.EventInformation.ToList();

            Assert.True(device.GetEventInformation(20));

            Assert.True(Until(() => info != null));
            Assert.Contains(info, i => i.ObjectId == Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 2) && i.EventState == 3);
        }

        [Fact]
        public void GetAlarmSummary_ReportsTheObjectInAlarm()
        {
            var device = _net[1001];
            List<BACnetAlarmSummary> alarms = null;
            device.ReceivedAlarmSummary += (s, e) => alarms = e.AlarmSummaries.ToList();

            Assert.True(device.GetAlarmSummary(20));

            Assert.True(Until(() => alarms != null));
            Assert.Contains(alarms, a => a.ObjectId == Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 2) && a.AlarmState == 3);
        }

        [Fact]
        public void GetEnrollmentSummary_ReportsTheEventEnrollments()
        {
            var device = _net[1001];
            List<BACnetEnrollmentSummary> enrollments = null;
            device.ReceivedEnrollmentSummary += (s, e) => enrollments = e.EnrollmentSummaries.ToList();

            Assert.True(device.GetEnrollmentSummary(20, true));

            Assert.True(Until(() => enrollments != null));
            Assert.Contains(enrollments, a => a.ObjectId == Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 2) && a.EventState == 3);
        }

        [Fact]
        public void AcknowledgeAlarm_WithTheEventTimeStamp_Succeeds()
        {
            var device = _net[1002];
            var flowTemp = Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1);
            List<BACnetEventSummary> info = null;
            device.ReceivedEventInformation += (s, e) => info = e.EventInformation.ToList();
            // 95 drives flow temperature into an event state so that it is listed; finally puts
            // back 65 so the alarm does not leak into later tests.
            SimulatedNetwork.Default.SetPresentValue(1002, 0, 1, BacValue.Real(95f));
            try
            {
                Assert.True(device.GetEventInformation(20));
                Assert.True(Until(() => info != null));
                // Single throws if the object is missing from the list or listed twice.
                var summary = info.Single(i => i.ObjectId == flowTemp);

                // The acknowledgement carries the time stamp the device reported for the event,
                // passed for both stamp arguments.
                Assert.True(device.AcknowledgeAlarm(flowTemp, summary.EventState, 1, summary.EventStamps[0], summary.EventStamps[0]));
            }
            finally
            {
                SimulatedNetwork.Default.SetPresentValue(1002, 0, 1, BacValue.Real(65f));
            }
        }

        [Fact]
        public void SubscribeAlarm_AndListening_DeliverTheAlarmOfTheDevice()
        {
            var device = _net[1001];
            var other = _net[1002];
            var alarms = new List<BACnetReceivedAlarmEventArgs>();
            var otherAlarms = new List<BACnetReceivedAlarmEventArgs>();
            BACnetReceivedEventNotificationEventArgs notification = null;
            // ReceivedEventNotification is static and sees every device, so only instance 1 of
            // device 1001 is kept.
            EventHandler<BACnetReceivedEventNotificationEventArgs> onNotification = (s, e) => { if (e.ObjInstNo == 1 && e.DeviceId == 1001) notification = e; };
            device.ReceivedAlarm += (s, e) => { lock (alarms) alarms.Add(e); };
            other.ReceivedAlarm += (s, e) => { lock (otherAlarms) otherAlarms.Add(e); };
            BACnetObjectFactory.ReceivedEventNotification += onNotification;
            device.StartAlarmEventListening();
            // The second device listens too, so the check below shows an alarm reaches only the
            // instance it belongs to.
            other.StartAlarmEventListening();
            try
            {
                Assert.True(device.SubscribeAlarm(1));
                // 35 raises room temperature so that its event goes to HIGH_LIMIT, as asserted
                // below.
                SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(35f));

                Assert.True(Until(() => { lock (alarms) return alarms.Any(a => a.ObjectId == Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1)); }));
                Assert.Empty(otherAlarms);
                Assert.True(Until(() => notification != null));
                Assert.Equal(eBACnetEventState.HIGH_LIMIT, notification.ToState);
                Assert.True(device.UnsubscribeAlarm(1));
            }
            finally
            {
                BACnetObjectFactory.ReceivedEventNotification -= onNotification;
                device.StopAlarmEventListening();
                other.StopAlarmEventListening();
                // Restores 21.5, the starting present value of this input.
                SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(21.5f));
            }
        }

        [Fact]
        public void CreateObject_WithName_ThenDeleteObject()
        {
            var device = _net[1001];

            var id = device.CreateObject(eBACnetObjectType.OBJECT_ANALOG_VALUE, 50, "Created Value", 20);

            Assert.Equal(Id(eBACnetObjectType.OBJECT_ANALOG_VALUE, 50), id);
            Assert.True(device.LoadObject(id));
            Assert.Equal("Created Value", (string)device[id].ObjectName);
            Assert.True(device.DeleteObject(id, 20));
            // LoadObject failing after the delete shows the object is gone on the device, not just
            // from the cache.
            Assert.False(device.LoadObject(id));
        }

        [Fact]
        public void Backup_ThenRestore_ThroughAFolder()
        {
            var device = _net[1002];
            // A random folder under the temp path keeps runs apart; it is deleted recursively in
            // finally.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var steps = new List<eBackupRestoreSteps>();
            device.BackupRestoreProgress += (s, e) => { lock (steps) steps.Add(e.Step); };
            try
            {
                Assert.True(device.Backup(folder, new BACnetString { Value = "bacnet" }, 100));
                Assert.NotEmpty(Directory.GetFiles(folder));
                Assert.True(device.Restore(folder, new BACnetString { Value = "bacnet" }, 100));

                // Only Init and Done are compared in order; per-file and teardown steps are
                // filtered out because their number depends on the files backed up.
                Assert.Equal(new[] { eBackupRestoreSteps.BackupInit, eBackupRestoreSteps.BackupDone, eBackupRestoreSteps.RestoreInit, eBackupRestoreSteps.RestoreDone },
                             steps.Where(s => s != eBackupRestoreSteps.BackupReadingFile && s != eBackupRestoreSteps.BackupDeinit && s != eBackupRestoreSteps.RestoreUploadFile && s != eBackupRestoreSteps.RestoreEnd).ToArray());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ReinitializeDevice_WithThePassword()
        {
            Assert.True(_net[1002].ReinitializeDevice(eBACnetReinitType.WARMSTART, new BACnetString { Value = "bacnet" }, 20));
        }

        [Fact]
        public void DeviceCommunicationControl_DisablesAndEnablesTheDevice()
        {
            var device = _net[1002];
            var password = new BACnetString { Value = "bacnet" };
            try
            {
                Assert.True(device.DeviceCommunicationControl(eBACnetDeviceCommControlType.DISABLE, password, 0, 20));
                // While communication is disabled the device does not answer, so the request
                // fails.
                Assert.False(device.LoadApduProperties(3));
            }
            finally
            {
                // Re-enabling in finally is needed; otherwise 1002 stays silent for every later
                // test sharing the fixture.
                Assert.True(device.DeviceCommunicationControl(eBACnetDeviceCommControlType.ENABLE, password, 0, 20));
            }
            Assert.True(device.LoadApduProperties(20));
        }

        [Fact]
        public void TimeSynchronisation_SetsTheDeviceClock()
        {
            var device = _net[1001];

            Assert.True(device.TimeSynchronisation(new DateTime(2031, 5, 4, 12, 0, 0)));
            // The device object is loaded as a plain BACnetObject, with its own instance number,
            // to read PROP_LOCAL_DATE.
            var deviceObject = Load(device, eBACnetObjectType.OBJECT_DEVICE, 1001);
            Assert.True(deviceObject.ReadProperty(eBACnetPropertyId.PROP_LOCAL_DATE));
            Assert.Contains("2031", deviceObject[eBACnetPropertyId.PROP_LOCAL_DATE].PropertyContents.ContentToString());

            Assert.True(device.UtcTimeSynchronisation(DateTime.UtcNow));
        }

        [Fact]
        public void WriteBroadcastDistributionTable_ThenReadIt()
        {
            var device = _net[1001];
            var bdt = device.ReadBroadcastDistributionTable(20);
            Assert.NotNull(bdt);

            var entry = new BACnetBroadcastDistributionTableEntry(IPAddress.Loopback, 47811, IPAddress.Broadcast);
            // Writes the old entries plus one; the original table is written back below so the
            // shared device is unchanged.
            Assert.True(device.WriteBroadcastDistributenTable(bdt.Concat(new[] { entry }).ToList(), 20));

            Assert.Contains(device.ReadBroadcastDistributionTable(20), e => e.UdpPort == 47811);
            Assert.True(device.WriteBroadcastDistributenTable(bdt, 20));
        }

        [Fact]
        public void ReadForeignDeviceTable_ThenDeleteTheEntry()
        {
            var bbmd = _net[1001];
            Assert.Contains(bbmd.ReadForeignDeviceTable(20), e => e.UdpPort == 47810);

            // 47810 is the port of device 1002, the foreign device registered at 1001.
            Assert.True(bbmd.DeleteForeignDeviceTableEntry(IPAddress.Loopback, 47810, 20));

            Assert.DoesNotContain(bbmd.ReadForeignDeviceTable(20), e => e.UdpPort == 47810);
            // A device that is no BBMD answers with a NAK
            Assert.False(_net[1002].DeleteForeignDeviceTableEntry(IPAddress.Loopback, 47810, 20));
            // The failed call leaves its reason in LastError.
            Assert.NotNull(_net[1002].LastError);
        }

        [Fact]
        public void GetBACnetEngineeringUnits_NamesTheUnits()
        {
            var units = BACnetObjectFactory.GetBACnetEngineeringUnits();

            Assert.Equal(62, units["degrees-celsius"]);
            Assert.Equal(98, units["percent"]);
        }
    }
}
