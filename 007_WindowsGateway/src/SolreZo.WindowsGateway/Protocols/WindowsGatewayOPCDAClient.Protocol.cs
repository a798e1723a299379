/*
 * Implements the protocol hooks for the OPC DA client, keeping the data value lookup and the DA
 * client's subscriptions in step with the configuration. Adding a device connects to it by its
 * identifier and then adds its objects. Adding an object registers its data values and then
 * creates a subscription and monitored item for each one. Removal runs in the reverse order,
 * deleting items before disconnecting. Data value identifiers are expected to have the form
 * "server;x;item", where the first and third parts address the DA client.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    public partial class WindowsGatewayOPCDAClient
    {
        public override void HandleNotification(WindowsGatewayNotification notification)
        {
        }

        public override void CreateStandardPattern(WindowsGatewaySettings settings)
        {
        }

        public override object ReadSingleDataValue(string identifier)
        {
            return _dataValueLookup.FirstOrDefault(d => d.Identifier.Equals(identifier))?.PresentValue;
        }

        public override Dictionary<string, Dictionary<string, string>> GetCommunicationStatistic() => GetTopCOVStatistic();

        public override void ResetCOVCounter(string identifier) => ResetNumberOfValueChanges(identifier);

        public override void AddDevicesFromConfiguration(List<DeviceConfiguration> newDevices)
        {
            foreach (var device in newDevices)
            {
                string error;
                // A failed connection is only logged; the device's objects are still added, so its
                // data values appear in the lookup.
                if (!Connect(device.Identifier, out error))
                    Logger?.Log("OPC DA Client connection error: " + error, LogLevel.Error);
                AddObjectsFromConfiguration(device.Objects);
            }
        }

        public override void RemoveDevicesFromConfiguration(List<DeviceConfiguration> deletedDevices)
        {
            foreach (var device in deletedDevices)
            {
                // Objects are removed before the disconnect, so their monitored items can still be
                // deleted while connected.
                RemoveObjectsFromConfiguration(device.Objects);
                Disconnect(device.Identifier);
            }
        }

        public override void AddObjectsFromConfiguration(List<ObjectConfiguration> newObjects)
        {
            foreach (var obj in newObjects)
            {
                // Values are registered in the lookup before any subscription is attempted, so
                // they stay there even when subscribing fails.
                AddDataValuesFromConfiguration(obj.DataValues);
                foreach (var dv in obj.DataValues)
                {
                    string[] ids = dv.Identifier.Split(';');
                    // Identifiers without exactly three ';'-separated parts get no monitored item
                    // but stay in the lookup.
                    if (ids.Length != 3)
                        continue;
                    try
                    {
                        _daClient.CreateSubscription(ids[0], 1000);
                        _daClient.CreateMonitoredItem(ids[0], ids[2]);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the loop goes on with the next data value.
                        Logger?.Log(ex.ToString(), LogLevel.Error);
                    }
                }
            }
        }

        public override void RemoveObjectsFromConfiguration(List<ObjectConfiguration> deletedObjects)
        {
            foreach (var obj in deletedObjects)
                RemoveDataValuesFromConfiguration(obj.DataValues);
        }

        public override void ChangeDataValuesFromConfiguration(List<DataValueConfiguration> changedDataValues)
        {
        }

        public override void RemoveDataValuesFromConfiguration(List<DataValueConfiguration> deletedDataValues)
        {
            foreach (var dv in deletedDataValues)
            {
                string[] ids = dv.Identifier.Split(';');
                try
                {
                    // Items are deleted only while their server is connected; otherwise only the
                    // lookup entry goes.
                    if (ids.Length == 3 && IsConnected(ids[0]))
                        _daClient.DeleteMonitoredItem(ids[0], ids[2]);
                }
                catch (Exception ex)
                {
                    Logger?.Log(ex.ToString(), LogLevel.Error);
                }
                // Runs even when the delete failed or was skipped, so the lookup always loses the
                // value.
                _dataValueLookup.RemoveWhere(d => d.Identifier.Equals(dv.Identifier));
            }
        }

        public override void UpdateProtocolSettings(List<KeyValuePair<string, string>> settings)
        {
            SetProtocolSettings(settings);
        }
    }
}
