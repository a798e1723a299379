// Stand-in for the BACnet/IP network behind the native BACnet stack: the simulated devices answer the services a plain device answers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace BACstack.Network
{
    public sealed partial class SimulatedNetwork
    {
        public const string EdeFileName = "SimulatedNetwork_EDE.csv";

        private static readonly object _defaultLock = new object();
        private static SimulatedNetwork _default;
        private static readonly BlockingCollection<Action> _notifications = new BlockingCollection<Action>();
        private static Thread _dispatcher;

        private static readonly HashSet<int> _writable = new HashSet<int>
        {
            PropId.ObjectName, PropId.Description, PropId.PresentValue, PropId.OutOfService, PropId.CovIncrement, PropId.HighLimit,
            PropId.LowLimit, PropId.Deadband, PropId.RelinquishDefault, PropId.NotificationClass, PropId.LimitEnable, PropId.EventEnable,
            PropId.TimeDelay, PropId.NotifyType, PropId.StateText, PropId.ActiveText, PropId.InactiveText, PropId.Polarity,
            PropId.Location, PropId.ApduTimeout, PropId.NumberOfApduRetries, PropId.UtcOffset, PropId.BackupFailureTimeout, PropId.Archive
        };
        private static readonly HashSet<int> _notInitializable = new HashSet<int>
        {
            PropId.ObjectIdentifier, PropId.ObjectType, PropId.PropertyList, PropId.StatusFlags, PropId.EventState, PropId.AckedTransitions,
            PropId.EventTimeStamps, PropId.PriorityArray, PropId.ObjectList
        };
        private static readonly HashSet<int> _required = new HashSet<int>
        {
            PropId.ObjectIdentifier, PropId.ObjectName, PropId.ObjectType, PropId.PresentValue, PropId.StatusFlags, PropId.EventState,
            PropId.OutOfService, PropId.Units, PropId.PriorityArray, PropId.RelinquishDefault, PropId.NumberOfStates, PropId.Polarity,
            PropId.PropertyList, PropId.SystemStatus, PropId.VendorName, PropId.VendorIdentifier, PropId.ModelName, PropId.FirmwareRevision,
            PropId.ApplicationSoftwareVersion, PropId.ProtocolVersion, PropId.ProtocolRevision, PropId.ProtocolServicesSupported,
            PropId.ProtocolObjectTypesSupported, PropId.ObjectList, PropId.MaxApduLengthAccepted, PropId.SegmentationSupported,
            PropId.ApduTimeout, PropId.NumberOfApduRetries, PropId.DeviceAddressBinding, PropId.DatabaseRevision, PropId.FileType,
            PropId.FileSize, PropId.ModificationDate, PropId.Archive, PropId.ReadOnly, PropId.FileAccessMethod
        };
        private static readonly int[] _numericTags = { BacTag.Unsigned, BacTag.Signed, BacTag.Real, BacTag.Double, BacTag.Enumerated };

        private readonly object _lock = new object();
        private readonly List<SimDevice> _devices;
        private readonly List<CovSubscription> _subscriptions = new List<CovSubscription>();
        private readonly List<EventRecipient> _recipients = new List<EventRecipient>();

        private SimulatedNetwork(List<SimDevice> devices)
        {
            _devices = devices;
            lock (_lock)
            {
                foreach (var obj in _devices.SelectMany(d => d.Objects))
                    EvaluateEvents(obj);
            }
        }

        public static string DefaultEdePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("BACSTACK_EDE");
                if (!string.IsNullOrEmpty(path))
                    return path;
                var assembly = typeof(SimulatedNetwork).Assembly;
                var candidates = new[] { Path.GetDirectoryName(assembly.Location), Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath), AppDomain.CurrentDomain.BaseDirectory }
                    .Select(d => Path.Combine(d, EdeFileName));
                return candidates.FirstOrDefault(File.Exists) ?? candidates.First();
            }
        }

        public static SimulatedNetwork Default
        {
            get
            {
                lock (_defaultLock)
                {
                    return _default ?? (_default = Load(DefaultEdePath));
                }
            }
        }

        public static void ResetDefault()
        {
            lock (_defaultLock)
            {
                _default = Load(DefaultEdePath);
            }
        }

        public static SimulatedNetwork Load(string edePath)
        {
            return new SimulatedNetwork(EdeLoader.Load(edePath));
        }

        #region Unconfirmed services
        public IList<DeviceInfo> WhoIs(int lowLimit = -1, int highLimit = -1)
        {
            lock (_lock)
            {
                return _devices.Where(d => !d.Silent && InRange(d, lowLimit, highLimit)).Select(d => d.Info()).ToList();
            }
        }

        public IList<IHaveInfo> WhoHas(BacObjectId? objectId, string objectName, int lowLimit = -1, int highLimit = -1)
        {
            lock (_lock)
            {
                var result = new List<IHaveInfo>();
                foreach (var device in _devices.Where(d => !d.Silent && InRange(d, lowLimit, highLimit)))
                {
                    var obj = objectId.HasValue ? device.Objects.FirstOrDefault(o => o.Id.Equals(objectId.Value)) : device.FindByName(objectName);
                    if (obj != null)
                        result.Add(new IHaveInfo { Device = device.Info(), ObjectId = obj.Id, ObjectName = obj.Name });
                }
                return result;
            }
        }

        public IList<DeviceInfo> AllDevices()
        {
            lock (_lock)
            {
                return _devices.Select(d => d.Info()).ToList();
            }
        }

        public DeviceInfo FindDevice(uint instance)
        {
            lock (_lock)
            {
                var device = Device(instance);
                return device == null ? null : device.Info();
            }
        }

        public DeviceInfo FindDeviceByAddress(string ip, int port)
        {
            lock (_lock)
            {
                var device = _devices.FirstOrDefault(d => d.Ip == ip && d.Port == port);
                return device == null ? null : device.Info();
            }
        }

        public void TimeSynchronization(DateTime time, bool utc, uint? deviceInstance = null)
        {
            lock (_lock)
            {
                foreach (var device in _devices.Where(d => !d.Silent && (!deviceInstance.HasValue || d.Instance == deviceInstance.Value)))
                    device.ClockOffset = time - (utc ? DateTime.UtcNow : DateTime.Now);
            }
        }

        private static bool InRange(SimDevice device, int lowLimit, int highLimit)
        {
            return lowLimit < 0 || highLimit < 0 || (device.Instance >= (uint)lowLimit && device.Instance <= (uint)highLimit);
        }
        #endregion

        #region Read and write
        public BacError ReadProperty(uint device, int objType, uint objInst, int propId, int arrayIndex, out PropertyValue value)
        {
            value = null;
            lock (_lock)
            {
                SimDevice dev;
                SimObject obj = null;
                return Access(device, out dev) ?? FindObject(dev, objType, objInst, out obj) ?? Read(obj, propId, arrayIndex, out value);
            }
        }

        public BacError ReadPropertyMultiple(uint device, IList<ReadAccessSpec> specs, out IList<ReadAccessResult> results)
        {
            results = null;
            lock (_lock)
            {
                SimDevice dev;
                BacError error = Access(device, out dev);
                if (error != null)
                    return error;
                var list = new List<ReadAccessResult>();
                foreach (var spec in specs)
                {
                    SimObject obj = null;
                    BacError objError = FindObject(dev, spec.ObjectId.Type, spec.ObjectId.Instance, out obj);
                    foreach (var reference in spec.Properties)
                    {
                        if (objError != null)
                        {
                            list.Add(new ReadAccessResult { ObjectId = spec.ObjectId, PropertyId = reference.PropertyId, ArrayIndex = reference.ArrayIndex, Error = objError });
                            continue;
                        }
                        var ids = reference.PropertyId == PropId.All || reference.PropertyId == PropId.Required || reference.PropertyId == PropId.Optional
                            ? Expand(obj, reference.PropertyId)
                            : new List<int> { reference.PropertyId };
                        foreach (int pid in ids)
                        {
                            PropertyValue pv;
                            BacError readError = Read(obj, pid, ids.Count == 1 ? reference.ArrayIndex : -1, out pv);
                            list.Add(new ReadAccessResult { ObjectId = obj.Id, PropertyId = pid, ArrayIndex = ids.Count == 1 ? reference.ArrayIndex : -1, Value = pv, Error = readError });
                        }
                    }
                }
                results = list;
                return null;
            }
        }

        public BacError WriteProperty(uint device, int objType, uint objInst, int propId, int arrayIndex, int priority, BacValue value)
        {
            return WriteProperty(device, objType, objInst, propId, arrayIndex, priority, new[] { value ?? BacValue.Null });
        }

        public BacError WriteProperty(uint device, int objType, uint objInst, int propId, int arrayIndex, int priority, IList<BacValue> values)
        {
            lock (_lock)
            {
                SimDevice dev;
                SimObject obj = null;
                return Access(device, out dev) ?? FindObject(dev, objType, objInst, out obj) ?? Write(obj, propId, arrayIndex, priority, values, false);
            }
        }

        public BacError WritePropertyMultiple(uint device, IList<WriteAccessSpec> specs, out int firstFailedIndex)
        {
            firstFailedIndex = 0;
            lock (_lock)
            {
                SimDevice dev;
                BacError error = Access(device, out dev);
                if (error != null)
                    return error;
                for (int i = 0; i < specs.Count; i++)
                {
                    SimObject obj = null;
                    var spec = specs[i];
                    error = FindObject(dev, spec.ObjectId.Type, spec.ObjectId.Instance, out obj)
                        ?? Write(obj, spec.PropertyId, spec.ArrayIndex, spec.Priority, new[] { spec.Value ?? BacValue.Null }, false);
                    if (error != null)
                    {
                        firstFailedIndex = i;
                        return error;
                    }
                }
                return null;
            }
        }

        public BacError SetPresentValue(uint device, int objType, uint objInst, BacValue value)
        {
            lock (_lock)
            {
                SimDevice dev = Device(device);
                SimObject obj = null;
                if (dev == null)
                    return BacError.NoResponseError;
                BacError error = FindObject(dev, objType, objInst, out obj);
                if (error != null)
                    return error;
                if (!obj.Has(PropId.PresentValue))
                    return new BacError(ErrClass.Property, ErrCode.UnknownProperty);
                BacValue coerced;
                error = Coerce(value, obj.Get(PropId.PresentValue).Tag, out coerced);
                if (error != null)
                    return error;
                obj.Set(PropId.PresentValue, coerced);
                Changed(obj);
                return null;
            }
        }

        public void SetDeviceOnline(uint device, bool online)
        {
            lock (_lock)
            {
                var dev = Device(device);
                if (dev != null)
                    dev.Online = online;
            }
        }

        private SimDevice Device(uint instance)
        {
            return _devices.FirstOrDefault(d => d.Instance == instance);
        }

        private BacError Access(uint instance, out SimDevice device)
        {
            device = Device(instance);
            return device == null || device.Silent ? BacError.NoResponseError : null;
        }

        private static BacError FindObject(SimDevice device, int objType, uint objInst, out SimObject obj)
        {
            obj = device.Find(new BacObjectId(objType, objInst));
            return obj == null ? new BacError(ErrClass.Object, ErrCode.UnknownObject) : null;
        }

        private static void Prepare(SimObject obj)
        {
            if (obj.Id.Type == ObjType.Device)
            {
                DateTime now = obj.Device.LocalNow;
                obj.Set(PropId.LocalDate, new BacValue(BacTag.Date, now.Date));
                obj.Set(PropId.LocalTime, new BacValue(BacTag.Time, now));
            }
            else if (obj.Id.Type == ObjType.File)
            {
                obj.Set(PropId.FileSize, BacValue.Unsigned((uint)obj.FileData.Length));
            }
            var ids = obj.PropertyIds.Where(p => p != PropId.ObjectIdentifier && p != PropId.ObjectName && p != PropId.ObjectType && p != PropId.PropertyList)
                .Select(p => BacValue.Enumerated((uint)p)).ToArray();
            obj.SetArray(PropId.PropertyList, ids);
        }

        private static List<int> Expand(SimObject obj, int propId)
        {
            Prepare(obj);
            var ids = obj.PropertyIds.ToList();
            if (propId == PropId.Required)
                return ids.Where(p => _required.Contains(p)).ToList();
            if (propId == PropId.Optional)
                return ids.Where(p => !_required.Contains(p)).ToList();
            return ids;
        }

        private static BacError Read(SimObject obj, int propId, int arrayIndex, out PropertyValue value)
        {
            value = null;
            Prepare(obj);
            SimProperty p = obj.GetProperty(propId);
            if (p == null)
                return new BacError(ErrClass.Property, ErrCode.UnknownProperty);
            BacValue[] values = p.Values;
            if (arrayIndex >= 0)
            {
                if (!p.IsArray)
                    return new BacError(ErrClass.Property, ErrCode.PropertyIsNotAnArray);
                if (arrayIndex > values.Length)
                    return new BacError(ErrClass.Property, ErrCode.InvalidArrayIndex);
                values = arrayIndex == 0 ? new[] { BacValue.Unsigned((uint)p.Values.Length) } : new[] { p.Values[arrayIndex - 1] };
            }
            value = new PropertyValue { PropertyId = propId, ArrayIndex = arrayIndex, Values = values.ToArray() };
            return null;
        }

        private BacError Write(SimObject obj, int propId, int arrayIndex, int priority, IList<BacValue> values, bool initializing)
        {
            SimProperty p = obj.GetProperty(propId);
            if (p == null)
                return new BacError(ErrClass.Property, ErrCode.UnknownProperty);
            if (initializing ? _notInitializable.Contains(propId) : !_writable.Contains(propId))
                return new BacError(ErrClass.Property, ErrCode.WriteAccessDenied);
            uint status = obj.Device.SystemStatus;
            if (!initializing && (status == 3 || status == 5))
                return new BacError(ErrClass.Device, ErrCode.ConfigurationInProgress);
            if (values == null || values.Count == 0)
                return new BacError(ErrClass.Property, ErrCode.InvalidDataType);
            if (arrayIndex >= 0)
            {
                if (!p.IsArray)
                    return new BacError(ErrClass.Property, ErrCode.PropertyIsNotAnArray);
                if (arrayIndex == 0)
                    return new BacError(ErrClass.Property, ErrCode.WriteAccessDenied);
                if (arrayIndex > p.Values.Length)
                    return new BacError(ErrClass.Property, ErrCode.InvalidArrayIndex);
            }
            if (propId == PropId.PresentValue)
                return WritePresentValue(obj, priority, values[0], initializing);

            int tag = p.Values.Length > 0 ? p.Values[0].Tag : BacTag.CharacterString;
            var coerced = new BacValue[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                BacError error = Coerce(values[i], tag, out coerced[i]);
                if (error != null)
                    return error;
            }
            if (propId == PropId.ObjectName)
            {
                string name = (string)coerced[0].Value;
                if (name.Length == 0)
                    return new BacError(ErrClass.Property, ErrCode.ValueOutOfRange);
                if (obj.Device.Objects.Any(o => o != obj && o.Name == name))
                    return new BacError(ErrClass.Property, ErrCode.DuplicateName);
                if (obj.Device.Objects.Contains(obj))
                    obj.Device.BumpDatabaseRevision();
            }
            if (propId == PropId.NumberOfStates && (uint)coerced[0].Value == 0)
                return new BacError(ErrClass.Property, ErrCode.ValueOutOfRange);
            if (arrayIndex > 0)
            {
                var copy = p.Values.ToArray();
                copy[arrayIndex - 1] = coerced[0];
                p.Values = copy;
            }
            else if (p.IsArray || p.IsList)
            {
                p.Values = coerced;
            }
            else
            {
                p.Values = new[] { coerced[0] };
            }
            if (propId == PropId.RelinquishDefault && obj.Commandable)
                obj.RecomputeCommandedValue();
            Changed(obj);
            return null;
        }

        private BacError WritePresentValue(SimObject obj, int priority, BacValue value, bool initializing)
        {
            int type = obj.Id.Type;
            int tag = SimObject.PresentValueTag(type);
            if (obj.Commandable && !initializing)
            {
                int slot = priority == 0 ? 16 : priority;
                if (slot < 1 || slot > 16)
                    return new BacError(ErrClass.Property, ErrCode.ValueOutOfRange);
                BacValue commanded = BacValue.Null;
                if (value.Tag != BacTag.Null)
                {
                    BacError error = Coerce(value, tag, out commanded) ?? CheckRange(obj, commanded);
                    if (error != null)
                        return error;
                }
                var slots = obj.GetProperty(PropId.PriorityArray).Values.ToArray();
                slots[slot - 1] = commanded;
                obj.SetArray(PropId.PriorityArray, slots);
                obj.RecomputeCommandedValue();
            }
            else
            {
                if (SimObject.IsInput(type) && !obj.GetBool(PropId.OutOfService) && !initializing)
                    return new BacError(ErrClass.Property, ErrCode.WriteAccessDenied);
                BacValue coerced;
                BacError error = Coerce(value, tag, out coerced) ?? CheckRange(obj, coerced);
                if (error != null)
                    return error;
                obj.Set(PropId.PresentValue, coerced);
                if (initializing && obj.Commandable)
                    obj.Set(PropId.RelinquishDefault, coerced);
            }
            Changed(obj);
            return null;
        }

        private static BacError CheckRange(SimObject obj, BacValue value)
        {
            int type = obj.Id.Type;
            bool inRange = true;
            if (SimObject.IsAnalog(type))
            {
                float f = (float)value.Value;
                inRange = (!obj.Has(PropId.MinPresValue) || f >= obj.GetFloat(PropId.MinPresValue))
                    && (!obj.Has(PropId.MaxPresValue) || f <= obj.GetFloat(PropId.MaxPresValue));
            }
            else if (SimObject.IsBinary(type))
            {
                inRange = (uint)value.Value <= 1;
            }
            else if (SimObject.IsMultiState(type))
            {
                uint n = (uint)value.Value;
                inRange = n >= 1 && n <= obj.GetUInt(PropId.NumberOfStates);
            }
            return inRange ? null : new BacError(ErrClass.Property, ErrCode.ValueOutOfRange);
        }

        private static BacError Coerce(BacValue value, int tag, out BacValue result)
        {
            result = value;
            if (value == null)
                return new BacError(ErrClass.Property, ErrCode.InvalidDataType);
            if (value.Tag == tag)
                return null;
            if (!_numericTags.Contains(value.Tag) || !_numericTags.Contains(tag) || value.Value == null)
                return new BacError(ErrClass.Property, ErrCode.InvalidDataType);
            double d = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
            switch (tag)
            {
                case BacTag.Real:
                    result = BacValue.Real((float)d);
                    return null;
                case BacTag.Double:
                    result = new BacValue(BacTag.Double, d);
                    return null;
                case BacTag.Signed:
                    if (d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue)
                        return new BacError(ErrClass.Property, ErrCode.InvalidDataType);
                    result = new BacValue(BacTag.Signed, (int)d);
                    return null;
                default:
                    if (d != Math.Floor(d) || d < 0 || d > uint.MaxValue)
                        return new BacError(ErrClass.Property, ErrCode.InvalidDataType);
                    result = new BacValue(tag, (uint)d);
                    return null;
            }
        }

        private void Changed(SimObject obj)
        {
            obj.UpdateStatusFlags();
            EvaluateEvents(obj);
            CheckCov(obj);
        }
        #endregion

        #region COV
        private sealed class CovSubscription
        {
            public object Subscriber;
            public uint ProcessId;
            public SimObject Object;
            public int PropertyId;
            public bool Confirmed;
            public DateTime Expires;
            public float? Increment;
            public Action<CovNotification> Callback;
            public BacValue[] LastValue;
            public BacValue LastFlags;
        }

        public BacError SubscribeCOV(object subscriber, uint processId, uint device, int objType, uint objInst, bool cancel, bool confirmed,
            uint lifetimeSeconds, Action<CovNotification> callback, int propertyId = -1, float? covIncrement = null)
        {
            lock (_lock)
            {
                SimDevice dev;
                SimObject obj = null;
                BacError error = Access(device, out dev) ?? FindObject(dev, objType, objInst, out obj);
                if (error != null)
                    return error;
                if (propertyId < 0 && !SimObject.IsPointType(obj.Id.Type))
                    return new BacError(ErrClass.Object, ErrCode.OptionalFunctionalityNotSupported);
                if (propertyId >= 0 && !obj.Has(propertyId))
                    return new BacError(ErrClass.Property, ErrCode.UnknownProperty);
                _subscriptions.RemoveAll(s => Equals(s.Subscriber, subscriber) && s.ProcessId == processId && s.Object == obj && s.PropertyId == propertyId);
                if (cancel)
                    return null;
                var sub = new CovSubscription
                {
                    Subscriber = subscriber,
                    ProcessId = processId,
                    Object = obj,
                    PropertyId = propertyId,
                    Confirmed = confirmed,
                    Expires = lifetimeSeconds == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(lifetimeSeconds),
                    Increment = covIncrement,
                    Callback = callback
                };
                _subscriptions.Add(sub);
                Notify(sub);
                return null;
            }
        }

        private void CheckCov(SimObject obj)
        {
            _subscriptions.RemoveAll(s => s.Expires <= DateTime.UtcNow);
            foreach (var sub in _subscriptions.Where(s => s.Object == obj).ToList())
            {
                int pid = sub.PropertyId < 0 ? PropId.PresentValue : sub.PropertyId;
                BacValue[] current = obj.GetProperty(pid).Values;
                bool changed = current.Length != sub.LastValue.Length;
                for (int i = 0; !changed && i < current.Length; i++)
                {
                    if (current[i].Tag == BacTag.Real && sub.LastValue[i].Tag == BacTag.Real)
                    {
                        float increment = sub.Increment ?? (pid == PropId.PresentValue ? obj.GetFloat(PropId.CovIncrement) : 0f);
                        float delta = Math.Abs((float)current[i].Value - (float)sub.LastValue[i].Value);
                        changed = increment > 0 ? delta >= increment : delta > 0;
                    }
                    else
                    {
                        changed = !current[i].ValueEquals(sub.LastValue[i]);
                    }
                }
                BacValue flags = obj.Get(PropId.StatusFlags);
                if (changed || (flags != null && !flags.ValueEquals(sub.LastFlags)))
                    Notify(sub);
            }
        }

        private void Notify(CovSubscription sub)
        {
            SimObject obj = sub.Object;
            int pid = sub.PropertyId < 0 ? PropId.PresentValue : sub.PropertyId;
            sub.LastValue = obj.GetProperty(pid).Values;
            sub.LastFlags = obj.Get(PropId.StatusFlags);
            if (!obj.Device.MayInitiate)
                return;
            var values = new List<PropertyValue> { new PropertyValue { PropertyId = pid, ArrayIndex = -1, Values = sub.LastValue.ToArray() } };
            if (pid != PropId.StatusFlags && sub.LastFlags != null)
                values.Add(new PropertyValue { PropertyId = PropId.StatusFlags, ArrayIndex = -1, Values = new[] { sub.LastFlags } });
            var notification = new CovNotification
            {
                ProcessId = sub.ProcessId,
                InitiatingDevice = obj.Device.Instance,
                MonitoredObject = obj.Id,
                TimeRemaining = sub.Expires == DateTime.MaxValue ? 0u : (uint)Math.Max(0, (sub.Expires - DateTime.UtcNow).TotalSeconds),
                Confirmed = sub.Confirmed,
                Values = values
            };
            var callback = sub.Callback;
            if (callback != null)
                Post(() => callback(notification));
        }

        private static void Post(Action action)
        {
            lock (_notifications)
            {
                if (_dispatcher == null)
                {
                    _dispatcher = new Thread(() =>
                    {
                        foreach (var item in _notifications.GetConsumingEnumerable())
                        {
                            try
                            {
                                item();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }) { IsBackground = true, Name = "BACstack simulated network notifications" };
                    _dispatcher.Start();
                }
            }
            _notifications.Add(action);
        }
        #endregion

        #region Create and delete
        public BacError CreateObject(uint device, int objType, uint? instance, IList<PropertyValue> initialValues, out BacObjectId newId, out int firstFailedElement)
        {
            newId = new BacObjectId(objType, instance ?? 0);
            firstFailedElement = 0;
            lock (_lock)
            {
                SimDevice dev;
                BacError error = Access(device, out dev);
                if (error != null)
                    return error;
                if (objType == ObjType.Device || objType == ObjType.File)
                    return new BacError(ErrClass.Object, ErrCode.DynamicCreationNotSupported);
                if (!SimObject.IsPointType(objType))
                    return new BacError(ErrClass.Object, ErrCode.UnsupportedObjectType);
                uint inst = instance ?? dev.Objects.Where(o => o.Id.Type == objType).Select(o => o.Id.Instance + 1).DefaultIfEmpty(1u).Max();
                if (inst >= 4194303)
                    return new BacError(ErrClass.Property, ErrCode.ValueOutOfRange);
                newId = new BacObjectId(objType, inst);
                if (dev.Find(newId) != null)
                    return new BacError(ErrClass.Object, ErrCode.ObjectIdentifierAlreadyExists);
                var obj = NewPoint(dev, newId);
                var values = initialValues ?? new PropertyValue[0];
                for (int i = 0; i < values.Count; i++)
                {
                    error = Write(obj, values[i].PropertyId, values[i].ArrayIndex, 0, values[i].Values, true);
                    if (error != null)
                    {
                        firstFailedElement = i + 1;
                        return error;
                    }
                }
                if (dev.Objects.Any(o => o.Name == obj.Name))
                    return new BacError(ErrClass.Property, ErrCode.DuplicateName);
                obj.Dynamic = true;
                dev.Add(obj);
                dev.BumpDatabaseRevision();
                return null;
            }
        }

        public BacError DeleteObject(uint device, int objType, uint objInst)
        {
            lock (_lock)
            {
                SimDevice dev;
                SimObject obj = null;
                BacError error = Access(device, out dev) ?? FindObject(dev, objType, objInst, out obj);
                if (error != null)
                    return error;
                if (!obj.Dynamic)
                    return new BacError(ErrClass.Object, ErrCode.ObjectDeletionNotPermitted);
                dev.Remove(obj);
                _subscriptions.RemoveAll(s => s.Object == obj);
                dev.BumpDatabaseRevision();
                return null;
            }
        }

        private static SimObject NewPoint(SimDevice device, BacObjectId id)
        {
            BacValue pv = SimObject.IsAnalog(id.Type) ? BacValue.Real(0f) : SimObject.IsBinary(id.Type) ? BacValue.Enumerated(0) : BacValue.Unsigned(1);
            string typeName = id.Type == ObjType.AnalogInput ? "Analog Input" : id.Type == ObjType.AnalogOutput ? "Analog Output"
                : id.Type == ObjType.AnalogValue ? "Analog Value" : id.Type == ObjType.BinaryInput ? "Binary Input"
                : id.Type == ObjType.BinaryOutput ? "Binary Output" : id.Type == ObjType.BinaryValue ? "Binary Value"
                : id.Type == ObjType.MultiStateInput ? "Multi-state Input" : id.Type == ObjType.MultiStateOutput ? "Multi-state Output" : "Multi-state Value";
            return SimObject.CreatePoint(device, id, typeName + " " + id.Instance, string.Empty, pv, false, 95, null, null, null, null, null, null);
        }
        #endregion
    }
}
