/*
 * Implements the protocol hooks for the BACnet server destination by keeping only a lookup of
 * configured data values. Configuration changes are flattened down to data values: devices pass
 * their objects on, and objects pass their data values on. Notifications, value changes, standard
 * patterns and changed data values are accepted without effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// The BACnet server destination is a placeholder: it only keeps the data values of its configuration.
    /// </summary>
    public partial class WindowsGatewayBACnetServer
    {
        public override void OnDataValueChanged(object sender, EventArgs e)
        {
        }

        public override void DoFinalize()
        {
            // Finalizing drops every data value, so reads afterwards return null.
            _dataValueLookup.Clear();
        }

        public override void HandleNotification(WindowsGatewayNotification notification)
        {
        }

        public override void CreateStandardPattern(WindowsGatewaySettings settings)
        {
        }

        public override object ReadSingleDataValue(string identifier)
        {
            // Returns null both for an unknown identifier and for a known value whose PresentValue
            // is null.
            return _dataValueLookup.FirstOrDefault(d => d.Identifier.Equals(identifier))?.PresentValue;
        }

        public override Dictionary<string, Dictionary<string, string>> GetCommunicationStatistic()
        {
            // Each call returns an empty statistic, whatever values have changed.
            return new Dictionary<string, Dictionary<string, string>>();
        }

        public override void ResetCOVCounter(string identifier) => ResetNumberOfValueChanges(identifier);

        public override void AddDevicesFromConfiguration(List<DeviceConfiguration> newDevices)
        {
            foreach (var device in newDevices)
                AddObjectsFromConfiguration(device.Objects);
        }

        public override void RemoveDevicesFromConfiguration(List<DeviceConfiguration> deletedDevices)
        {
            foreach (var device in deletedDevices)
                RemoveObjectsFromConfiguration(device.Objects);
        }

        public override void AddObjectsFromConfiguration(List<ObjectConfiguration> newObjects)
        {
            foreach (var obj in newObjects)
                CreateDataValues(obj.DataValues);
        }

        public override void RemoveObjectsFromConfiguration(List<ObjectConfiguration> deletedObjects)
        {
            foreach (var obj in deletedObjects)
                RemoveDataValuesFromConfiguration(obj.DataValues);
        }

        public override void AddDataValuesFromConfiguration(List<DataValueConfiguration> newDataValues)
        {
            CreateDataValues(newDataValues);
        }

        public override void ChangeDataValuesFromConfiguration(List<DataValueConfiguration> changedDataValues)
        {
        }

        /// <summary>
        /// Every entry with a matching identifier is removed; identifiers that aren't in the lookup
        /// are ignored.
        /// </summary>
        public override void RemoveDataValuesFromConfiguration(List<DataValueConfiguration> deletedDataValues)
        {
            foreach (var dv in deletedDataValues)
                _dataValueLookup.RemoveWhere(d => d.Identifier.Equals(dv.Identifier));
        }

        public override void UpdateProtocolSettings(List<KeyValuePair<string, string>> settings)
        {
            SetProtocolSettings(settings);
        }
    }
}
