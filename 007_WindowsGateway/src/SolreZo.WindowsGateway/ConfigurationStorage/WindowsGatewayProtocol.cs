/*
 * Defines the shared base for gateway protocol implementations: it holds the channel and the
 * current protocol configuration, and derived classes supply data values, reading and
 * configuration changes through the abstract members. The concrete helpers locate data values by
 * identifier in GetDataValues() to force values, clear change counters and build statistics.
 * Nothing here assigns _actualConfiguration, so a derived class must set it before ProtocolType,
 * CompareConfigurations or SetProtocolSettings is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    public abstract class WindowsGatewayProtocol
    {
        protected WindowsGatewayChannel _channel;
        protected ProtocolConfiguration _actualConfiguration;

        public WindowsGatewayProtocol(WindowsGatewayChannel channel)
        {
            _channel = channel;
        }

        public Guid Guid { get; internal set; }

        public bool IsInitialized { get; set; }

        public Logger Logger { get; set; }

        /// <summary>
        /// Reads straight from the stored configuration, so it throws if that configuration has not
        /// been set yet.
        /// </summary>
        public EWindowsGatewayProtocol ProtocolType { get => _actualConfiguration.ProtocolType; }

        public abstract IEnumerable<DataValueDescription> GetDataValues();

        public abstract void OnDataValueChanged(object sender, EventArgs e);

        public abstract void UpdateConfiguration(ProtocolConfiguration protocolConfig);

        public abstract void StartRead();

        public abstract void DoFinalize();

        public abstract void HandleNotification(WindowsGatewayNotification notification);

        public abstract void CreateStandardPattern(WindowsGatewaySettings settings);

        public abstract Object ReadSingleDataValue(string identifier);

        public abstract Dictionary<string, Dictionary<string, string>> GetCommunicationStatistic();

        public abstract void ResetCOVCounter(string identifier);

        public abstract void AddDevicesFromConfiguration(List<DeviceConfiguration> newDevices);

        public abstract void RemoveDevicesFromConfiguration(List<DeviceConfiguration> deletedDevices);

        public abstract void AddObjectsFromConfiguration(List<ObjectConfiguration> newObjects);

        public abstract void RemoveObjectsFromConfiguration(List<ObjectConfiguration> deletedObjects);

        public abstract void AddDataValuesFromConfiguration(List<DataValueConfiguration> newDataValues);

        public abstract void ChangeDataValuesFromConfiguration(List<DataValueConfiguration> changedDataValues);

        public abstract void RemoveDataValuesFromConfiguration(List<DataValueConfiguration> deletedDataValues);

        public abstract void UpdateProtocolSettings(List<KeyValuePair<string, string>> settings);

        public CompareResults CompareConfigurations(ProtocolConfiguration otherConfiguration)
        {
            return _actualConfiguration.CompareConfigurations(otherConfiguration);
        }

        /// <summary>
        /// Applies to the first data value whose identifier matches exactly; if none matches, or
        /// GetDataValues() returns null, nothing happens.
        /// </summary>
        public void StartForceValue(string dataValueIdentifier, object value, EDataValueState state)
        {
            DataValueDescription resultDataValue = this.GetDataValues()
                ?.FirstOrDefault(d => d.Identifier.Equals(dataValueIdentifier));

            resultDataValue?.StartForceValue(value, state);
        }

        /// <summary>
        /// Upserts each pair by key: an existing setting keeps its object and only gets a new
        /// value, while an unknown key is appended as a new setting.
        /// </summary>
        protected void SetProtocolSettings(List<KeyValuePair<string, string>> settings)
        {
            foreach (var kvp in settings)
            {
                var setting = _actualConfiguration.ProtocolSettings.FirstOrDefault(s => s.Key.Equals(kvp.Key));
                if (setting == null)
                {
                    setting = new ProtocolSetting() { Key = kvp.Key };
                    _actualConfiguration.ProtocolSettings.Add(setting);
                }
                // Keys typed as Int32 are stored as integers, so "500" becomes 500; a non-numeric
                // string makes Convert.ToInt32 throw, and a null string becomes 0.
                setting.Value = ProtocolSetting.TypeOfSetting(kvp.Key) == typeof(Int32) ? (object)Convert.ToInt32(kvp.Value) : kvp.Value;
            }
        }

        /// <summary>
        /// Sets the counter to zero on the first matching data value only; an unknown identifier is
        /// ignored.
        /// </summary>
        protected void ResetNumberOfValueChanges(string identifier)
        {
            var dataValue = GetDataValues()?.FirstOrDefault(d => d.Identifier.Equals(identifier));
            if (dataValue != null)
                dataValue.NumberOfValueChanges = 0;
        }

        protected Dictionary<string, Dictionary<string, string>> GetTopCOVStatistic()
        {
            // Keeps only values that changed at least once and takes the ten highest, e.g. counts
            // 5, 0 and 12 give two entries, 12 then 5. Duplicate identifiers make ToDictionary
            // throw, and a null from GetDataValues() is not guarded here.
            var topCOVItems = GetDataValues().Where(d => d.NumberOfValueChanges > 0).OrderByDescending(d => d.NumberOfValueChanges).Take(10)
                .ToDictionary(d => d.Identifier, d => d.NumberOfValueChanges.ToString());
            return new Dictionary<string, Dictionary<string, string>>() { { "TopCov", topCOVItems } };
        }

        /// <summary>
        /// Mirrors StartForceValue: it uses the same first-match lookup and does nothing when no
        /// identifier matches.
        /// </summary>
        public void StopForceValue(string dataValueIdentifier)
        {
            DataValueDescription resultDataValue = this.GetDataValues()
                ?.FirstOrDefault(d => d.Identifier.Equals(dataValueIdentifier));

            resultDataValue?.StopForceValue();
        }
    }
}
