using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Runtime state of a configured data value: its present value, the destination values it feeds
    /// and the conversion rules applied to every new value.
    /// </summary>
    public class DataValueDescription
    {
        /// <summary>
        /// Serialises SetPresentValue and the two force methods. ConversionRules changes made
        /// elsewhere are not covered, so Convert iterates over a copy.
        /// </summary>
        private readonly object _lock = new object();
        private bool _forced;
        /// <summary>
        /// The latest raw value and state. They are kept while forced so that StopForceValue can
        /// restore what the source last reported.
        /// </summary>
        private object _unforcedValue;
        private EDataValueState _unforcedState = EDataValueState.Undefined;

        public DataValueDescription(ConfigurationItem configItem)
        {
            if (configItem == null)
                throw new ArgumentNullException(nameof(configItem));
            Identifier = configItem.Identifier;
        }

        public string Identifier { get; }

        public object PresentValue { get; private set; }

        public EDataValueState State { get; set; } = EDataValueState.Undefined;

        public List<DataValueDescription> DestinationValues { get; set; } = new List<DataValueDescription>();

        public List<ConversionRule> ConversionRules { get; } = new List<ConversionRule>();

        public int NumberOfValueChanges { get; set; }

        public DateTime LastValueChange { get; private set; }

        public event EventHandler DataValueChangedEvent;

        public event EventHandler DestinationValueChangedEvent;

        /// <summary>
        /// The raw value is always recorded, even while forced. Conversion rules apply only on this
        /// unforced path.
        /// </summary>
        public void SetPresentValue(object value, EDataValueState state)
        {
            lock (_lock)
            {
                _unforcedValue = value;
                _unforcedState = state;
                if (_forced)
                    return;
                Apply(Convert(value), state);
            }
        }

        /// <summary>
        /// Forced values bypass conversion rules and still count as a value change. Forcing again
        /// while already forced just applies the new value.
        /// </summary>
        public void StartForceValue(object value, EDataValueState state)
        {
            lock (_lock)
            {
                _forced = true;
                Apply(value, state);
            }
        }

        /// <summary>
        /// Does nothing if not forced. Otherwise it reapplies the last raw value, or null with
        /// Undefined if none ever arrived, and counts as a change.
        /// </summary>
        public void StopForceValue()
        {
            lock (_lock)
            {
                if (!_forced)
                    return;
                _forced = false;
                Apply(Convert(_unforcedValue), _unforcedState);
            }
        }

        public void SubscribeForDestinationValueChanges(IEnumerable<DataValueDescription> destinationValues)
        {
            // Removing before adding keeps at most one handler per destination, so repeated calls
            // do not multiply events. Skipping this instance avoids a handler that re-raises its
            // own event.
            foreach (var destination in destinationValues.Where(d => d != null && d != this))
            {
                destination.DestinationValueChangedEvent -= Destination_DestinationValueChangedEvent;
                destination.DestinationValueChangedEvent += Destination_DestinationValueChangedEvent;
            }
        }

        public void UnSubscribeForDestinationValueChanges(List<DataValueDescription> destinationValues)
        {
            if (destinationValues == null)
                return;
            foreach (var destination in destinationValues.Where(d => d != null))
                destination.DestinationValueChangedEvent -= Destination_DestinationValueChangedEvent;
        }

        public void OnDestinationValueChangedEvent(DataValueDestinationValueChangedEventArgs args)
        {
            DestinationValueChangedEvent?.Invoke(this, args);
        }

        protected virtual void OnDataValueChangedEvent(DataValueDescriptionChangedEventArgs args)
        {
            DataValueChangedEvent?.Invoke(this, args);
        }

        private void Destination_DestinationValueChangedEvent(object sender, EventArgs e)
        {
            OnDestinationValueChangedEvent((DataValueDestinationValueChangedEventArgs)e);
        }

        /// <summary>
        /// Runs under _lock. Each destination receives the already converted value and then applies
        /// its own rules, so rules chain along the path. The list is copied so it can change during
        /// the loop.
        /// </summary>
        private void Apply(object value, EDataValueState state)
        {
            PresentValue = value;
            State = state;
            NumberOfValueChanges++;
            LastValueChange = DateTime.Now;
            OnDataValueChangedEvent(new DataValueDescriptionChangedEventArgs(this));

            var destinations = DestinationValues;
            if (destinations == null)
                return;
            foreach (var destination in destinations.ToList())
            {
                if (destination != null && destination != this)
                    destination.SetPresentValue(value, state);
            }
        }

        /// <summary>
        /// Non-numeric values pass unchanged. Numbers with rules always come back as double, so an
        /// int 5 with one rule leaves as a double.
        /// </summary>
        private object Convert(object value)
        {
            if (ConversionRules.Count == 0 || !IsNumber(value))
                return value;
            double result = System.Convert.ToDouble(value);
            foreach (var rule in ConversionRules.ToList())
                result = rule.Convert(result);
            return result;
        }

        private static bool IsNumber(object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal;
        }

        /// <summary>
        /// Equality and hash code use only Identifier, so HashSet and List.Contains in the channel
        /// treat two descriptions with the same identifier as one.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as DataValueDescription;
            return other != null && string.Equals(Identifier, other.Identifier);
        }

        public override int GetHashCode()
        {
            return Identifier?.GetHashCode() ?? 0;
        }
    }

    public class DataValueDescriptionChangedEventArgs : EventArgs
    {
        public DataValueDescriptionChangedEventArgs(DataValueDescription dataValueDescription)
        {
            DataValueDescription = dataValueDescription;
        }

        public DataValueDescription DataValueDescription { get; }
    }

    public class DataValueDestinationValueChangedEventArgs : EventArgs
    {
        public DataValueDestinationValueChangedEventArgs(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
