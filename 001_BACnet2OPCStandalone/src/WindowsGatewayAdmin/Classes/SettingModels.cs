/*
 * Small data and view-model types shared by the admin windows: key/value rows for settings and
 * grids, object type patterns, event rows, protocol settings that report edits through an event,
 * and two bindable item types for the data value pattern lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml;

namespace WindowsGatewayAdmin
{
    public class SettingModel
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class GridModelItem
    {
        public GridModelItem(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ObjectConfigurationPattern
    {
        public string ObjectType { get; set; }
        /// <summary>
        /// Created empty and has no setter, so callers can only fill the list, never replace it.
        /// </summary>
        public List<string> Properties { get; } = new List<string>();
    }

    public class EventViewModel
    {
        public string Id { get; set; }
        public string Message { get; set; }
        public string Priority { get; set; }
        public string Timestamp { get; set; }
    }

    public class ProtocolSettingChangedEventArgs : EventArgs
    {
        public KeyValuePair<string, string> ChangedProtocolSetting { get; set; }
    }

    public class ProtocolSettingsViewModel
    {
        public event EventHandler ProtocolSettingChangedEvent;

        public List<SettingModel> Settings { get; }

        public ProtocolSettingsViewModel(IEnumerable<KeyValuePair<string, string>> protocolSettings)
        {
            // Copies the pairs into new SettingModel objects once. Edits to Settings do not reach
            // the source sequence.
            Settings = protocolSettings.Select(s => new SettingModel { Key = s.Key, Value = s.Value }).ToList();
        }

        public void ChangeSetting(string key, string value)
        {
            // Does not change Settings. It only raises the event with a
            // ProtocolSettingChangedEventArgs, so a handler must cast its EventArgs to read the
            // key and value.
            ProtocolSettingChangedEvent?.Invoke(this, new ProtocolSettingChangedEventArgs { ChangedProtocolSetting = new KeyValuePair<string, string>(key, value) });
        }
    }

    /// <summary>
    /// Only FontWeight raises PropertyChanged. Changes to DisplayString or to SubElements are not
    /// announced to bindings.
    /// </summary>
    public class DataValueLeftListViewModel : INotifyPropertyChanged
    {
        private FontWeight _fontWeight = FontWeights.Normal;

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayString { get; set; }

        public FontWeight FontWeight
        {
            get { return _fontWeight; }
            set { _fontWeight = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FontWeight")); }
        }

        public List<DataValuePatternViewModel> SubElements { get; } = new List<DataValuePatternViewModel>();
    }

    public class DataValuePatternViewModel : INotifyPropertyChanged
    {
        private bool _isWritableFromDestination;
        private int _writePriority;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Plain reference with no change notice. Only IsWritableFromDestination and WritePriority
        /// notify bindings.
        /// </summary>
        public XmlNode XmlNode { get; set; }

        public bool IsWritableFromDestination
        {
            get { return _isWritableFromDestination; }
            set { _isWritableFromDestination = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsWritableFromDestination")); }
        }

        public int WritePriority
        {
            get { return _writePriority; }
            set { _writePriority = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("WritePriority")); }
        }
    }
}
