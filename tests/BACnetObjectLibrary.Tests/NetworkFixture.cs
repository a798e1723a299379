using System;
using System.Collections.Generic;
using System.Threading;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.BACnetObjectLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BACnetObjectLibrary.Tests
{
    /// <summary>
    /// Connects the client to the simulated network and finds its devices 1001 and 1002 once.
    /// </summary>
    public sealed class NetworkFixture : IDisposable
    {
        /// <summary>
        /// Filled from ReceivedDevice, which can run on another thread, so every access is locked.
        /// </summary>
        private readonly Dictionary<uint, BACnetDeviceInstance> _devices = new Dictionary<uint, BACnetDeviceInstance>();

        public NetworkFixture()
        {
            Assert.True(BACnetObjectFactory.ConnectClient(999, 7, "SolreZo", null, "", "Tests", "Tests", "", "", "", BACnetApduProperties.Default, true, ""));
            // TimeOut is global and applies to all tests that share this fixture.
            BACnetObjectFactory.TimeOut = 2000;
            BACnetObjectFactory.ReceivedDevice += OnDevice;
            Assert.True(BACnetObjectFactory.FindDevices(1000, 1100));
            // The result is not checked; if a device is missing, the indexer throws
            // KeyNotFoundException in the test that asks for it.
            Until(() => _devices.Count == 2);
            BACnetObjectFactory.ReceivedDevice -= OnDevice;
        }

        public BACnetDeviceInstance this[uint instNumber]
        {
            get { lock (_devices) return _devices[instNumber]; }
        }

        public void Dispose()
        {
            BACnetObjectFactory.CloseClient();
        }

        private void OnDevice(object sender, BACnetReceivedDeviceEventArgs e)
        {
            lock (_devices) _devices[e.Device.InstNumber] = e.Device;
        }

        /// <summary>
        /// Polls every 20 ms until ms elapse; the condition is evaluated once more at the end, so a
        /// late success still counts.
        /// </summary>
        public static bool Until(Func<bool> condition, int ms = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            return condition();
        }

        public static BACnetObjectId Id(eBACnetObjectType type, uint instNumber)
        {
            return new BACnetObjectId(type, instNumber);
        }

        public static BACnetObject Load(BACnetDeviceInstance device, eBACnetObjectType type, uint instNumber)
        {
            Assert.True(device.LoadObject(Id(type, instNumber)));
            // The cast throws if the loaded entry is not a BACnetObject.
            return (BACnetObject)device[Id(type, instNumber)];
        }
    }

    [CollectionDefinition("network")]
    public class NetworkCollection : ICollectionFixture<NetworkFixture>
    {
    }
}
