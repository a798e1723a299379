// Stand-in for the BACnet/IP network behind the native BACnet stack: one object of a simulated device and its stored properties.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BACstack.Network
{
    internal sealed class SimProperty
    {
        public BacValue[] Values;
        public bool IsArray;
        public bool IsList;
    }

    internal sealed class SimObject
    {
        private readonly Dictionary<int, SimProperty> _props = new Dictionary<int, SimProperty>();
        private readonly List<int> _order = new List<int>();

        public SimObject(SimDevice device, BacObjectId id, string name)
        {
            Device = device;
            Id = id;
            Set(PropId.ObjectIdentifier, BacValue.ObjectId(id.Type, id.Instance));
            Set(PropId.ObjectName, BacValue.CharString(name));
            Set(PropId.ObjectType, BacValue.Enumerated((uint)id.Type));
        }

        public SimDevice Device { get; private set; }
        public BacObjectId Id { get; private set; }
        public bool Dynamic { get; set; }
        public bool Commandable { get { return Has(PropId.PriorityArray); } }
        public bool HasIntrinsicReporting { get { return Has(PropId.EventEnable); } }
        public byte[] FileData = new byte[0];

        public string Name { get { return (string)Get(PropId.ObjectName).Value; } }
        public IEnumerable<int> PropertyIds { get { return _order; } }

        public bool Has(int propId) { return _props.ContainsKey(propId); }

        public SimProperty GetProperty(int propId)
        {
            SimProperty p;
            return _props.TryGetValue(propId, out p) ? p : null;
        }

        public BacValue Get(int propId)
        {
            SimProperty p = GetProperty(propId);
            return p == null || p.Values.Length == 0 ? null : p.Values[0];
        }

        public void Set(int propId, BacValue value)
        {
            SetValues(propId, new[] { value }, false, false);
        }

        public void SetArray(int propId, BacValue[] values) { SetValues(propId, values, true, false); }
        public void SetList(int propId, BacValue[] values) { SetValues(propId, values, false, true); }

        private void SetValues(int propId, BacValue[] values, bool isArray, bool isList)
        {
            SimProperty p;
            if (!_props.TryGetValue(propId, out p))
            {
                p = new SimProperty { IsArray = isArray, IsList = isList };
                _props.Add(propId, p);
                _order.Add(propId);
            }
            p.Values = values;
        }

        public float GetFloat(int propId)
        {
            BacValue v = Get(propId);
            return v == null ? 0f : Convert.ToSingle(v.Value);
        }

        public uint GetUInt(int propId)
        {
            BacValue v = Get(propId);
            return v == null || v.Value == null ? 0u : Convert.ToUInt32(v.Value);
        }

        public bool GetBool(int propId)
        {
            BacValue v = Get(propId);
            return v != null && v.Value is bool && (bool)v.Value;
        }

        public bool[] GetBits(int propId)
        {
            BacValue v = Get(propId);
            return v == null ? new bool[0] : (bool[])((bool[])v.Value).Clone();
        }

        public DateTime[] GetTimeStamps()
        {
            SimProperty p = GetProperty(PropId.EventTimeStamps);
            return p == null ? new DateTime[3] : p.Values.Select(v => (DateTime)v.Value).ToArray();
        }

        public void UpdateStatusFlags()
        {
            if (!Has(PropId.StatusFlags))
                return;
            bool inAlarm = Has(PropId.EventState) && GetUInt(PropId.EventState) != EvState.Normal;
            bool fault = Has(PropId.Reliability) && GetUInt(PropId.Reliability) != 0;
            // The overridden flag is always false here. Nothing in this stub sets it, unlike a
            // real device, whose points can be overridden locally.
            Set(PropId.StatusFlags, BacValue.BitString(inAlarm, fault, false, GetBool(PropId.OutOfService)));
        }

        public void RecomputeCommandedValue()
        {
            SimProperty pa = GetProperty(PropId.PriorityArray);
            BacValue value = pa.Values.FirstOrDefault(v => v.Tag != BacTag.Null) ?? Get(PropId.RelinquishDefault);
            Set(PropId.PresentValue, value);
        }

        public static bool IsAnalog(int type) { return type == ObjType.AnalogInput || type == ObjType.AnalogOutput || type == ObjType.AnalogValue; }
        public static bool IsBinary(int type) { return type == ObjType.BinaryInput || type == ObjType.BinaryOutput || type == ObjType.BinaryValue; }
        public static bool IsMultiState(int type) { return type == ObjType.MultiStateInput || type == ObjType.MultiStateOutput || type == ObjType.MultiStateValue; }
        public static bool IsInput(int type) { return type == ObjType.AnalogInput || type == ObjType.BinaryInput || type == ObjType.MultiStateInput; }
        public static bool IsOutput(int type) { return type == ObjType.AnalogOutput || type == ObjType.BinaryOutput || type == ObjType.MultiStateOutput; }
        public static bool IsPointType(int type) { return IsAnalog(type) || IsBinary(type) || IsMultiState(type); }

        public static int PresentValueTag(int type)
        {
            if (IsAnalog(type))
                return BacTag.Real;
            if (IsBinary(type))
                return BacTag.Enumerated;
            return BacTag.Unsigned;
        }

        // Builds the standard properties of an analog, binary or multi-state object.
        public static SimObject CreatePoint(SimDevice device, BacObjectId id, string name, string description, BacValue presentValue,
            bool commandable, uint units, float? min, float? max, float? highLimit, float? lowLimit, string[] stateTexts, uint? numberOfStates)
        {
            var obj = new SimObject(device, id, name);
            int type = id.Type;
            obj.Set(PropId.Description, BacValue.CharString(description));
            obj.Set(PropId.PresentValue, presentValue);
            obj.Set(PropId.StatusFlags, BacValue.BitString(false, false, false, false));
            obj.Set(PropId.EventState, BacValue.Enumerated(EvState.Normal));
            obj.Set(PropId.Reliability, BacValue.Enumerated(0));
            obj.Set(PropId.OutOfService, BacValue.Boolean(false));
            if (IsAnalog(type))
            {
                obj.Set(PropId.Units, BacValue.Enumerated(units));
                obj.Set(PropId.CovIncrement, BacValue.Real(0f));
                if (min.HasValue)
                    obj.Set(PropId.MinPresValue, BacValue.Real(min.Value));
                if (max.HasValue)
                    obj.Set(PropId.MaxPresValue, BacValue.Real(max.Value));
            }
            else if (IsBinary(type))
            {
                if (type != ObjType.BinaryValue)
                    obj.Set(PropId.Polarity, BacValue.Enumerated(0));
                if (stateTexts != null && stateTexts.Length >= 2)
                {
                    obj.Set(PropId.InactiveText, BacValue.CharString(stateTexts[0]));
                    obj.Set(PropId.ActiveText, BacValue.CharString(stateTexts[1]));
                }
            }
            else
            {
                uint n = numberOfStates ?? (stateTexts != null && stateTexts.Length > 0 ? (uint)stateTexts.Length : 2u);
                obj.Set(PropId.NumberOfStates, BacValue.Unsigned(n));
                if (stateTexts != null && stateTexts.Length > 0)
                    obj.SetArray(PropId.StateText, Enumerable.Range(0, (int)n).Select(i => BacValue.CharString(i < stateTexts.Length ? stateTexts[i] : string.Empty)).ToArray());
            }
            if (commandable || IsOutput(type))
            {
                obj.SetArray(PropId.PriorityArray, Enumerable.Repeat(BacValue.Null, 16).ToArray());
                obj.Set(PropId.RelinquishDefault, presentValue);
            }
            if (IsAnalog(type) && (highLimit.HasValue || lowLimit.HasValue))
            {
                obj.Set(PropId.TimeDelay, BacValue.Unsigned(0));
                obj.Set(PropId.NotificationClass, BacValue.Unsigned(0));
                obj.Set(PropId.HighLimit, BacValue.Real(highLimit ?? float.MaxValue));
                obj.Set(PropId.LowLimit, BacValue.Real(lowLimit ?? -float.MaxValue));
                obj.Set(PropId.Deadband, BacValue.Real(0f));
                obj.Set(PropId.LimitEnable, BacValue.BitString(lowLimit.HasValue, highLimit.HasValue));
                obj.Set(PropId.EventEnable, BacValue.BitString(true, true, true));
                obj.Set(PropId.AckedTransitions, BacValue.BitString(true, true, true));
                obj.Set(PropId.NotifyType, BacValue.Enumerated(0));
                obj.SetArray(PropId.EventTimeStamps, Enumerable.Repeat(BacValue.TimeStamp(DateTime.MinValue), 3).ToArray());
            }
            return obj;
        }

        public static SimObject CreateFile(SimDevice device, BacObjectId id, string name, string description)
        {
            var obj = new SimObject(device, id, name);
            obj.Set(PropId.Description, BacValue.CharString(description));
            obj.Set(PropId.FileType, BacValue.CharString("configuration"));
            obj.Set(PropId.FileSize, BacValue.Unsigned(0));
            obj.Set(PropId.ModificationDate, new BacValue(BacTag.DateTime, DateTime.MinValue));
            obj.Set(PropId.Archive, BacValue.Boolean(false));
            obj.Set(PropId.ReadOnly, BacValue.Boolean(false));
            obj.Set(PropId.FileAccessMethod, BacValue.Enumerated(1));
            return obj;
        }
    }
}
