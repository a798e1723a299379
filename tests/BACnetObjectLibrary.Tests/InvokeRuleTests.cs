using System;
using System.Collections.Generic;
using System.Linq;
using BACstack.Network;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.BACnetObjectLibrary;
using Xunit;
using static BACnetObjectLibrary.Tests.NetworkFixture;

namespace BACnetObjectLibrary.Tests
{
    /// <summary>
    /// The rules the jobs rest on: invoke timeouts and cancel, error replies, alarm filtering.
    /// </summary>
    [Collection("network")]
    public class InvokeRuleTests
    {
        private readonly NetworkFixture _net;

        public InvokeRuleTests(NetworkFixture net)
        {
            _net = net;
        }

        [Fact]
        public void ReadProperty_OfASilentDevice_TimesOutAndReportsTheDevice()
        {
            var obj = Load(_net[1002], eBACnetObjectType.OBJECT_ANALOG_INPUT, 1);
            var reports = new List<BACnetErrorReportEventArgs>();
            EventHandler<BACnetErrorReportEventArgs> handler = (s, e) => { lock (reports) reports.Add(e); };
            BACnetObjectFactory.ErrorReport += handler;
            // Offline is undone in finally so the device is back online even if an assertion
            // fails; otherwise later tests would time out.
            SimulatedNetwork.Default.SetDeviceOnline(1002, false);
            try
            {
                Assert.False(obj.ReadProperty(eBACnetPropertyId.PROP_PRESENT_VALUE, 3));
            }
            finally
            {
                SimulatedNetwork.Default.SetDeviceOnline(1002, true);
                BACnetObjectFactory.ErrorReport -= handler;
            }
            Assert.True(obj.LastError.IsTimeoutError);
            Assert.Contains(reports, r => r.DeviceId == _net[1002].DeviceObjectId && r.BACnetError.IsTimeoutError);
            // After coming back online the same object reads again, so the timeout leaves no
            // lasting state.
            Assert.True(obj.ReadProperty(eBACnetPropertyId.PROP_PRESENT_VALUE, 20));
        }

        [Fact]
        public void ReadAllObjectIds_CanceledByTheProgressHandler_StopsAtOnce()
        {
            var device = _net[1001];
            var calls = 0;
            // The handler cancels on its first call; a null result and exactly one call show the
            // read loop stops at once.
            EventHandler<BACnetReadObjIdArrayProgressEventArgs> cancel = (s, e) => { calls++; e.IsCanceled = true; };
            device.ReadObjIdArrayProgress += cancel;
            try
            {
                Assert.Null(device.ReadAllObjectIds());
            }
            finally
            {
                device.ReadObjIdArrayProgress -= cancel;
            }
            Assert.Equal(1, calls);
        }

        [Fact]
        public void ReadProperty_OfAnUnknownProperty_GivesTheErrorReply()
        {
            var obj = Load(_net[1001], eBACnetObjectType.OBJECT_BINARY_VALUE, 1);
            BACnetErrorReportEventArgs report = null;
            EventHandler<BACnetErrorReportEventArgs> handler = (s, e) => report = e;
            BACnetObjectFactory.ErrorReport += handler;
            try
            {
                Assert.False(obj.ReadProperty(eBACnetPropertyId.PROP_HIGH_LIMIT, 20));
            }
            finally
            {
                BACnetObjectFactory.ErrorReport -= handler;
            }
            var error = Assert.IsType<BACnetError>(obj.LastError);
            Assert.Equal(32, (int)error.ErrorCode);  // unknown-property
            Assert.False(error.IsTimeoutError);
            // The reported error is the same instance as LastError, not a copy.
            Assert.Same(error, report.BACnetError);
        }

        [Fact]
        public void GetPendingAlarms_AnnouncesOnlyTheObjectsNotNormal()
        {
            var device = _net[1001];
            var alarms = new List<BACnetReceivedAlarmEventArgs>();
            EventHandler<BACnetReceivedAlarmEventArgs> handler = (s, e) => { lock (alarms) alarms.Add(e); };
            // Room temperature goes to high limit and back to normal, outside temperature stays in alarm
            SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(35f));
            // Both values are set before the handler is attached; only the final state, back to
            // normal, should be reported.
            SimulatedNetwork.Default.SetPresentValue(1001, 0, 1, BacValue.Real(21.5f));
            BACnetObjectFactory.ReceivedAlarm += handler;
            try
            {
                Assert.True(device.GetPendingAlarms(eBACnetAlarmSummaryType.GetEventInfo));
                Assert.True(Until(() => { lock (alarms) return alarms.Any(); }));
                // Until returns at the first alarm; the pause lets the remaining announcements
                // arrive before the handler is removed, so DoesNotContain below means something.
                System.Threading.Thread.Sleep(200);
            }
            finally
            {
                BACnetObjectFactory.ReceivedAlarm -= handler;
            }
            Assert.Contains(alarms, a => a.ObjectId == Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 2) && a.State == 3 && a.DeviceId == 1001);
            Assert.DoesNotContain(alarms, a => a.ObjectId == Id(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1));
        }
    }
}
