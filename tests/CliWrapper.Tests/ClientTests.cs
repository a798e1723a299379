using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BACstack.Network;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.CliBACnetWrapper;
using Xunit;

namespace CliWrapper.Tests
{
    public class ClientTests : IDisposable
    {
        private readonly Caller _caller = new Caller();

        public ClientTests()
        {
            // xUnit builds a new instance per test, so each test starts with a reset network;
            // offline devices or changed values do not carry over.
            SimulatedNetwork.ResetDefault();
            var timing = BACnetClientGlobalCommTimingParameters.Default;
            // A short timeout with no retries makes the timeout test finish in about 300 ms.
            timing.Timeout = 300;
            timing.SegmentTimeout = 300;
            timing.RetryCount = 0;
            BACnetClient.ClientGlobalTimingParameters = timing;
            Assert.True(BACnetClient.InitializeClient(4000, 999, "Test", "", "", "", "Client"));
            Assert.True(BACnetClient.Register(_caller));
        }

        public void Dispose()
        {
            BACnetClient.CloseClient();
        }

        private BACnetAddress FindDevice(uint instance)
        {
            Assert.True(BACnetClient.WhoIs(instance));
            // Take waits up to 5 s and fails the test if no I-Am arrives.
            return _caller.Take(_caller.Devices).Addr;
        }

        private Tuple<IntPtr, BACnetPropertyBase, BACnetErrorReply> Read(BACnetAddress addr, BACnetObjectId objId, eBACnetPropertyId prop, int index = -1)
        {
            var id = BACnetClient.GetInvokeId();
            Assert.Equal(id, BACnetClient.ReadProperty(id, _caller, addr, objId, (int)prop, index));
            var answer = _caller.Take(_caller.Answers);
            // The answer must carry the invoke id of its request; the id is released only after
            // the answer is taken.
            Assert.Equal(id, answer.Item1);
            BACnetClient.ReleaseInvokeId(id);
            return answer;
        }

        [Fact]
        public void FindReadWriteSubscribeAsLibraryDoes()
        {
            Assert.True(BACnetClient.WhoIs(0, 4194302));
            // Both I-Ams are taken and then sorted, because their order of arrival is not fixed.
            var devices = new[] { _caller.Take(_caller.Devices), _caller.Take(_caller.Devices) }.OrderBy(d => d.InstNumber).ToList();
            Assert.Equal(new uint[] { 1001, 1002 }, devices.Select(d => d.InstNumber));
            var addr = devices[0].Addr;
            // 6 bytes: a four-byte IPv4 address plus a two-byte UDP port.
            Assert.Equal(6, addr.Len);

            var list = Read(addr, new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, 1001), eBACnetPropertyId.PROP_OBJECT_LIST);
            Assert.Null(list.Item3);
            var ids = list.Item2.PropertyContents.GetListOf<BACnetObjectId>();
            var av1 = new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_VALUE, 1);
            Assert.Contains(new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1), ids);
            Assert.Contains(av1, ids);
            // Index 0 of the object list array returns the element count, which must equal the
            // length of the full list.
            var count = Read(addr, new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, 1001), eBACnetPropertyId.PROP_OBJECT_LIST, 0);
            Assert.Equal((uint)ids.Count, count.Item2.PropertyContents.GetListOf<uint>().Single());

            var pv = Read(addr, new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1), eBACnetPropertyId.PROP_PRESENT_VALUE);
            Assert.Equal(21.5f, pv.Item2.PropertyContents.GetListOf<float>().Single());

            var id = BACnetClient.GetInvokeId();
            Assert.Equal(id, BACnetClient.SubscribeCOV(id, _caller, addr, av1, true, false, 300));
            Assert.Null(_caller.Take(_caller.Answers).Item3);
            // The subscription sends an initial notification; it is discarded so the next Take
            // gets the one caused by the write.
            _caller.Take(_caller.Covs);
            var value = new BACnetPropertyContents().SetContent(22.5f, eBACnetDataType.BACNET_REAL, 1);
            // The subscribe id is reused for the write; this works only because the subscribe
            // answer was taken first.
            Assert.Equal(id, BACnetClient.WriteProperty(id, _caller, addr, av1, eBACnetPropertyId.PROP_PRESENT_VALUE, -1, eBACnetPriorityLevel.MANUAL_OPERATOR, value));
            var write = _caller.Take(_caller.Answers);
            Assert.Null(write.Item3);
            Assert.Equal((BACnetPropertyId)eBACnetPropertyId.PROP_PRESENT_VALUE, write.Item2.PropertyId);
            BACnetClient.ReleaseInvokeId(id);
            var cov = _caller.Take(_caller.Covs);
            Assert.Equal(av1, cov.Item1);
            Assert.Equal(22.5f, cov.Item2.Single(p => p.PropertyId == eBACnetPropertyId.PROP_PRESENT_VALUE).PropertyContents.GetListOf<float>().Single());
            Assert.Equal(22.5f, Read(addr, av1, eBACnetPropertyId.PROP_PRESENT_VALUE).Item2.PropertyContents.GetListOf<float>().Single());

            // OBJECT_LIST is not a property of an analog value, so the device replies with an
            // error, not a value.
            var unknown = Read(addr, av1, eBACnetPropertyId.PROP_OBJECT_LIST);
            var error = Assert.IsType<BACnetError>(unknown.Item3);
            Assert.Equal(eBACnetErrorCode.UNKNOWN_PROPERTY, error.ErrorCode);
            Assert.Equal(eBACnetErrorClass.PROPERTY, error.ErrorClass);
        }

        [Fact]
        public void ReadPropertyMultipleFillsEachCall()
        {
            var addr = FindDevice(1002);
            var bv1 = new BACnetObjectId(eBACnetObjectType.OBJECT_BINARY_VALUE, 1);
            var ai1 = new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1);
            var calls = new List<ReadPropertyCall> { new ReadPropertyCall(bv1, eBACnetPropertyId.PROP_OBJECT_NAME, null), new ReadPropertyCall(bv1, eBACnetPropertyId.PROP_PRESENT_VALUE, null), new ReadPropertyCall(ai1, eBACnetPropertyId.PROP_OBJECT_NAME, null) };
            var id = BACnetClient.GetInvokeId();
            Assert.Equal(id, BACnetClient.ReadPropertyMultiple(id, _caller, addr, calls));
            // The completion carries no property; each ReadPropertyCall gets its Result filled in
            // place.
            Assert.Null(_caller.Take(_caller.Answers).Item3);
            Assert.Equal("Boiler Enable", calls[0].Result.PropertyContents.GetListOf<BACnetString>().Single().Value);
            Assert.Equal(eBACnetDataType.BACNET_ENUMERATED, (eBACnetDataType)calls[1].Result.PropertyContents.Tag);
            Assert.Equal("Flow Temperature", calls[2].Result.PropertyContents.GetListOf<BACnetString>().Single().Value);
            BACnetClient.ReleaseInvokeId(id);
        }

        [Fact]
        public void WhoHasByNameAnswersWithTheObject()
        {
            var addr = FindDevice(1001);
            Assert.True(BACnetClient.WhoHas(addr, new BACnetString("Room Setpoint")));
            var ihave = _caller.Take(_caller.IHaves);
            Assert.Equal(1001u, ihave.Item1);
            Assert.Equal(new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_VALUE, 1), ihave.Item2.ObjectId);
        }

        [Fact]
        public void SilentDeviceTimesOutAndPendingInvokeCanBeCanceled()
        {
            var addr = FindDevice(1002);
            SimulatedNetwork.Default.SetDeviceOnline(1002, false);
            var ai1 = new BACnetObjectId(eBACnetObjectType.OBJECT_ANALOG_INPUT, 1);
            var timeout = Read(addr, ai1, eBACnetPropertyId.PROP_PRESENT_VALUE);
            // A timeout comes back as an error reply with status TIMEOUT, not as a missing answer.
            Assert.Equal(eBACnetStatus.TIMEOUT, timeout.Item3.Status);

            var id = BACnetClient.GetInvokeId();
            Assert.Equal(id, BACnetClient.ReadProperty(id, _caller, addr, ai1, (int)eBACnetPropertyId.PROP_PRESENT_VALUE, -1));
            Assert.True(BACnetClient.CancelInvoke(id));
            // Once canceled, the invoke is no longer pending, so a second cancel returns false.
            Assert.False(BACnetClient.CancelInvoke(id, false));
            Tuple<IntPtr, BACnetPropertyBase, BACnetErrorReply> late;
            // 800 ms is longer than the 300 ms timeout, so the canceled invoke produced no late
            // timeout answer.
            Assert.False(_caller.Answers.TryTake(out late, 800));
        }

        [Fact]
        public void RequestsWithoutClientFail()
        {
            // With the client closed, the request returns an invoke id of -1 and sets
            // LastDirectError; Dispose then closes a second time.
            BACnetClient.CloseClient();
            var ret = BACnetClient.ReadProperty(_caller, new BACnetAddress(), new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, 1001), (int)eBACnetPropertyId.PROP_OBJECT_NAME, -1);
            Assert.Equal(new IntPtr(-1), ret);
            Assert.NotNull(BACnetClient.LastDirectError);
            Assert.False(BACnetClient.Register(_caller));
        }

        private class Caller : BACnetClientCallerBase
        {
            /// <summary>
            /// Callbacks come from the stack's receive threads; blocking collections let the test
            /// wait for them with a time limit.
            /// </summary>
            public readonly BlockingCollection<BACnetDeviceInstanceBase> Devices = new BlockingCollection<BACnetDeviceInstanceBase>();
            public readonly BlockingCollection<Tuple<uint, BACnetObjectBase>> IHaves = new BlockingCollection<Tuple<uint, BACnetObjectBase>>();
            public readonly BlockingCollection<Tuple<IntPtr, BACnetPropertyBase, BACnetErrorReply>> Answers = new BlockingCollection<Tuple<IntPtr, BACnetPropertyBase, BACnetErrorReply>>();
            public readonly BlockingCollection<Tuple<BACnetObjectId, List<BACnetPropertyBase>>> Covs = new BlockingCollection<Tuple<BACnetObjectId, List<BACnetPropertyBase>>>();

            public T Take<T>(BlockingCollection<T> from)
            {
                T item;
                Assert.True(from.TryTake(out item, 5000), "no answer");
                return item;
            }

            public override void ReceiveIam(BACnetDeviceInstanceBase device) { Devices.Add(device); }

            public override void ReceiveIHave(BACnetAddress deviceAddress, uint deviceNumber, BACnetObjectBase obj) { IHaves.Add(Tuple.Create(deviceNumber, obj)); }

            public override void ReceiveReadPropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err) { Answers.Add(Tuple.Create(invokeId, prop, err)); }

            public override void ReceiveWritePropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err) { Answers.Add(Tuple.Create(invokeId, prop, err)); }

            /// <summary>
            /// Completions without a property enqueue null so that all answers share one queue and
            /// can be matched by invoke id.
            /// </summary>
            public override void ReceiveReadPropertyMultipleComplete(IntPtr invokeId, List<ReadPropertyCall> readProps, BACnetErrorReply err) { Answers.Add(Tuple.Create(invokeId, (BACnetPropertyBase)null, err)); }

            public override void ReceiveSimpleAckCovComplete(IntPtr invokeId, bool subscribe, eBACnetStatus status, BACnetErrorReply err) { Answers.Add(Tuple.Create(invokeId, (BACnetPropertyBase)null, err)); }

            public override void ReceiveUnconfirmedCOV(BACnetObjectId objId, List<BACnetPropertyBase> props, ulong timeRemaining) { Covs.Add(Tuple.Create(objId, props)); }
        }
    }
}
