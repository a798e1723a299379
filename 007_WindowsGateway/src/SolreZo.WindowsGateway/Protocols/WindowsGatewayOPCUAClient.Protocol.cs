using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    public partial class WindowsGatewayOPCUAClient
    {
        public override void HandleNotification(WindowsGatewayNotification notification)
        {
        }

        public override void CreateStandardPattern(WindowsGatewaySettings settings)
        {
        }

        /// <summary>
        /// Reads the node of a data value ("serverUrl;object;nodeId") from its server.
        /// </summary>
        public override object ReadSingleDataValue(string identifier)
        {
            // The split is limited to three parts so a node id containing ';' stays whole, e.g.
            // "url;obj;ns=2;s=a" gives node id "ns=2;s=a". The middle part is not used for the
            // read.
            string[] ids = identifier.Split(new[] { ';' }, 3);
            if (ids.Length != 3)
                return null;
            var result = _uaClient.ReadMonitoredItem(ids[0], ids[2]);
            // The cached value is refreshed with a Valid state only if a description with this
            // exact identifier exists.
            _dataValueLookup.FirstOrDefault(d => d.Identifier.Equals(identifier))?.SetPresentValue(result.Value, EDataValueState.Valid);
            return result.Value;
        }

        public override Dictionary<string, Dictionary<string, string>> GetCommunicationStatistic() => GetTopCOVStatistic();

        public override void ResetCOVCounter(string identifier) => ResetNumberOfValueChanges(identifier);

        public override void AddDevicesFromConfiguration(List<DeviceConfiguration> newDevices)
        {
            foreach (var device in newDevices)
            {
                string warning = string.Empty;
                // Connect is only tried when not yet connected, so warning stays empty for servers
                // that already have a session.
                if (!_uaClient.IsConnected(device.Identifier))
                    Connect(device.Identifier, string.Format("{0} ({1})", GlobalIdentifiers.DefaultUAClientSessionPrefix, Guid), device.DeviceSettings, out warning);
                if (!string.IsNullOrWhiteSpace(warning))
                    Logger?.Log("OPC UA Client connection error: " + warning, LogLevel.Error);
                AddObjectsFromConfiguration(device.Objects);
            }
        }

        public override void RemoveDevicesFromConfiguration(List<DeviceConfiguration> deletedDevices)
        {
            foreach (var device in deletedDevices)
            {
                // Monitored items are removed while the session still exists, then the server is
                // disconnected.
                RemoveObjectsFromConfiguration(device.Objects);
                Disconnect(device.Identifier);
            }
        }

        public override void AddObjectsFromConfiguration(List<ObjectConfiguration> newObjects)
        {
            foreach (var obj in newObjects)
            {
                // Descriptions are registered before any subscription is made. A failure below for
                // one value is logged and the loop continues with the next.
                CreateDataValues(obj.DataValues);
                foreach (var dv in obj.DataValues)
                {
                    string[] ids = dv.Identifier.Split(new[] { ';' }, 3);
                    if (ids.Length != 3)
                        continue;
                    try
                    {
                        // Items added here use a fixed 1000 ms publishing interval, not the
                        // per-server setting read in CreateSubscriptions.
                        _uaClient.CreateSubscription(ids[0], 1000);
                        _uaClient.CreateMonitoredItem(ids[0], ids[2], null);
                    }
                    catch (Exception ex)
                    {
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
                    // A failed delete is only logged. The description is removed from the lookup
                    // regardless.
                    _uaClient.DeleteMonitoredItem(ids[ids.Length - 1]);
                }
                catch (Exception ex)
                {
                    Logger?.Log(ex.ToString(), LogLevel.Error);
                }
                _dataValueLookup.RemoveWhere(d => d.Identifier.Equals(dv.Identifier));
            }
        }

        public override void UpdateProtocolSettings(List<KeyValuePair<string, string>> settings)
        {
            SetProtocolSettings(settings);
        }
    }
}
