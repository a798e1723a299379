// Stand-in for the BACnet/IP network behind the native BACnet stack: device management, configuration files and BBMD tables of the simulated devices.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BACstack.Network
{
    public sealed partial class SimulatedNetwork
    {
        private const uint cStatusOperational = 0;
        private const uint cStatusDownloadInProgress = 3;
        private const uint cStatusBackupInProgress = 5;

        private static readonly int[] _restorable =
        {
            PropId.ObjectName, PropId.Description, PropId.OutOfService, PropId.PresentValue, PropId.PriorityArray, PropId.RelinquishDefault,
            PropId.CovIncrement, PropId.HighLimit, PropId.LowLimit, PropId.Deadband, PropId.LimitEnable, PropId.EventEnable, PropId.NotifyType,
            PropId.NotificationClass, PropId.TimeDelay, PropId.StateText, PropId.ActiveText, PropId.InactiveText, PropId.NumberOfStates,
            PropId.Location, PropId.ApduTimeout, PropId.NumberOfApduRetries, PropId.UtcOffset, PropId.BackupFailureTimeout
        };

        #region Device management
        public BacError ReinitializeDevice(uint device, int state, string password)
        {
            lock (_lock)
            {
                SimDevice dev = Device(device);
                if (dev == null || !dev.Online)
                    return BacError.NoResponseError;
                if (dev.Password != null && password != dev.Password)
                    return new BacError(ErrClass.Security, ErrCode.PasswordFailure);
                SimObject d = dev.DeviceObject;
                uint status = dev.SystemStatus;
                switch (state)
                {
                    // Cold and warm start restart nothing here, unlike a real device. The device
                    // never goes offline and objects keep their values. Only communication
                    // control, this device's subscriptions, the system status and the restart
                    // reason and time are reset.
                    case 0:
                    case 1:
                        dev.DccState = 0;
                        _subscriptions.RemoveAll(s => s.Object.Device == dev);
                        d.Set(PropId.SystemStatus, BacValue.Enumerated(cStatusOperational));
                        d.Set(PropId.LastRestartReason, BacValue.Enumerated(state == 0 ? 1u : 2u));
                        d.Set(PropId.TimeOfDeviceRestart, BacValue.TimeStamp(SimDevice.Truncate(dev.LocalNow)));
                        break;
                    case 2:
                        if (status == cStatusDownloadInProgress)
                            return new BacError(ErrClass.Device, ErrCode.ConfigurationInProgress);
                        byte[] snapshot = Encoding.UTF8.GetBytes(Snapshot(dev));
                        foreach (var file in dev.Objects.Where(o => o.Id.Type == ObjType.File))
                        {
                            file.FileData = snapshot;
                            file.Set(PropId.ModificationDate, new BacValue(BacTag.DateTime, SimDevice.Truncate(dev.LocalNow)));
                        }
                        d.Set(PropId.SystemStatus, BacValue.Enumerated(cStatusBackupInProgress));
                        break;
                    case 3:
                    case 6:
                        d.Set(PropId.SystemStatus, BacValue.Enumerated(cStatusOperational));
                        break;
                    case 4:
                        if (status == cStatusBackupInProgress)
                            return new BacError(ErrClass.Device, ErrCode.ConfigurationInProgress);
                        foreach (var file in dev.Objects.Where(o => o.Id.Type == ObjType.File))
                            file.FileData = new byte[0];
                        d.Set(PropId.SystemStatus, BacValue.Enumerated(cStatusDownloadInProgress));
                        break;
                    case 5:
                        if (status != cStatusDownloadInProgress)
                            return new BacError(ErrClass.Services, ErrCode.ServiceRequestDenied);
                        var config = dev.Objects.FirstOrDefault(o => o.Id.Type == ObjType.File && o.FileData.Length > 0);
                        if (config == null || !Restore(dev, Encoding.UTF8.GetString(config.FileData)))
                            return new BacError(ErrClass.Device, ErrCode.InvalidConfigurationData);
                        d.Set(PropId.SystemStatus, BacValue.Enumerated(cStatusOperational));
                        d.Set(PropId.LastRestoreTime, BacValue.TimeStamp(SimDevice.Truncate(dev.LocalNow)));
                        dev.BumpDatabaseRevision();
                        break;
                    case 7:
                        break;
                    default:
                        return new BacError(ErrClass.Services, ErrCode.ParameterOutOfRange);
                }
                return null;
            }
        }

        public BacError DeviceCommunicationControl(uint device, uint durationMinutes, int enableDisable, string password)
        {
            lock (_lock)
            {
                SimDevice dev = Device(device);
                if (dev == null || !dev.Online)
                    return BacError.NoResponseError;
                if (dev.Password != null && password != dev.Password)
                    return new BacError(ErrClass.Security, ErrCode.PasswordFailure);
                if (enableDisable < 0 || enableDisable > 2)
                    return new BacError(ErrClass.Services, ErrCode.ParameterOutOfRange);
                dev.DccState = enableDisable;
                dev.DccUntil = durationMinutes == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMinutes(durationMinutes);
                return null;
            }
        }
        #endregion

        #region Files
        public BacError AtomicReadFile(uint device, uint fileInstance, int startPosition, int requestedCount, out byte[] data, out bool endOfFile)
        {
            data = null;
            endOfFile = false;
            lock (_lock)
            {
                SimDevice dev;
                SimObject file = null;
                BacError error = Access(device, out dev) ?? FindObject(dev, ObjType.File, fileInstance, out file);
                if (error != null)
                    return error;
                if (startPosition < 0 || startPosition > file.FileData.Length || requestedCount < 0)
                    return new BacError(ErrClass.Services, ErrCode.InvalidFileStartPosition);
                int count = Math.Min(requestedCount, file.FileData.Length - startPosition);
                data = new byte[count];
                Array.Copy(file.FileData, startPosition, data, 0, count);
                endOfFile = startPosition + count >= file.FileData.Length;
                return null;
            }
        }

        public BacError AtomicWriteFile(uint device, uint fileInstance, int startPosition, byte[] data, out int actualStart)
        {
            actualStart = startPosition;
            lock (_lock)
            {
                SimDevice dev;
                SimObject file = null;
                BacError error = Access(device, out dev) ?? FindObject(dev, ObjType.File, fileInstance, out file);
                if (error != null)
                    return error;
                if (file.GetBool(PropId.ReadOnly) || dev.SystemStatus != cStatusDownloadInProgress)
                    return new BacError(ErrClass.Object, ErrCode.FileAccessDenied);
                if (startPosition < -1 || startPosition > file.FileData.Length)
                    return new BacError(ErrClass.Services, ErrCode.InvalidFileStartPosition);
                actualStart = startPosition == -1 ? file.FileData.Length : startPosition;
                var content = new byte[Math.Max(file.FileData.Length, actualStart + data.Length)];
                Array.Copy(file.FileData, content, file.FileData.Length);
                Array.Copy(data, 0, content, actualStart, data.Length);
                file.FileData = content;
                file.Set(PropId.ModificationDate, new BacValue(BacTag.DateTime, SimDevice.Truncate(dev.LocalNow)));
                return null;
            }
        }

        // One line per object ("O;type;instance;dynamic") followed by its restorable properties ("P;propId;arrayIndex;tag;value").
        private static string Snapshot(SimDevice device)
        {
            var sb = new StringBuilder();
            foreach (var obj in device.Objects)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "O;{0};{1};{2}\n", obj.Id.Type, obj.Id.Instance, obj.Dynamic ? 1 : 0);
                foreach (int pid in _restorable.Where(obj.Has))
                {
                    if (pid == PropId.PresentValue && obj.Commandable)
                        continue;
                    var p = obj.GetProperty(pid);
                    for (int i = 0; i < p.Values.Length; i++)
                    {
                        if (p.Values[i].Tag != BacTag.Null)
                            sb.AppendFormat(CultureInfo.InvariantCulture, "P;{0};{1};{2};{3}\n", pid, p.IsArray ? i + 1 : -1, p.Values[i].Tag, Format(p.Values[i]));
                    }
                }
            }
            return sb.ToString();
        }

        private bool Restore(SimDevice device, string content)
        {
            var restored = new List<KeyValuePair<SimObject, List<string[]>>>();
            try
            {
                foreach (var line in content.Split('\n').Where(l => l.Length > 0))
                {
                    string[] f = line.Split(new[] { ';' }, 6);
                    if (f[0] == "O")
                    {
                        var id = new BacObjectId(int.Parse(f[1], CultureInfo.InvariantCulture), uint.Parse(f[2], CultureInfo.InvariantCulture));
                        var obj = device.Find(id) ?? (f[3] == "1" && SimObject.IsPointType(id.Type) ? NewPoint(device, id) : null);
                        if (obj == null)
                            return false;
                        obj.Dynamic = f[3] == "1";
                        restored.Add(new KeyValuePair<SimObject, List<string[]>>(obj, new List<string[]>()));
                    }
                    else if (f[0] == "P" && restored.Count > 0)
                    {
                        restored[restored.Count - 1].Value.Add(f);
                    }
                    else
                    {
                        return false;
                    }
                }
                foreach (var entry in restored)
                {
                    SimObject obj = entry.Key;
                    if (obj.Has(PropId.PriorityArray))
                        obj.SetArray(PropId.PriorityArray, Enumerable.Repeat(BacValue.Null, 16).ToArray());
                    foreach (var f in entry.Value)
                    {
                        int pid = int.Parse(f[1], CultureInfo.InvariantCulture);
                        int index = int.Parse(f[2], CultureInfo.InvariantCulture);
                        BacValue value = Parse(int.Parse(f[3], CultureInfo.InvariantCulture), f[4]);
                        var p = obj.GetProperty(pid);
                        if (p == null)
                            continue;
                        if (index > 0)
                        {
                            var values = index <= p.Values.Length ? p.Values.ToArray() : p.Values.Concat(Enumerable.Repeat(BacValue.Null, index - p.Values.Length)).ToArray();
                            values[index - 1] = value;
                            p.Values = values;
                        }
                        else
                        {
                            p.Values = new[] { value };
                        }
                    }
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            foreach (var obj in device.Objects.Where(o => o.Dynamic && !restored.Any(r => r.Key == o)).ToList())
            {
                device.Objects.Remove(obj);
                _subscriptions.RemoveAll(s => s.Object == obj);
            }
            foreach (var obj in restored.Select(r => r.Key).Where(o => !device.Objects.Contains(o)))
                device.Objects.Add(obj);
            device.Refresh();
            foreach (var obj in restored.Select(r => r.Key))
            {
                if (obj.Commandable)
                    obj.RecomputeCommandedValue();
                Changed(obj);
            }
            return true;
        }

        private static string Format(BacValue value)
        {
            switch (value.Tag)
            {
                case BacTag.BitString:
                    return new string(((bool[])value.Value).Select(b => b ? '1' : '0').ToArray());
                case BacTag.Real:
                    return ((float)value.Value).ToString("R", CultureInfo.InvariantCulture);
                case BacTag.CharacterString:
                    return ((string)value.Value).Replace("\r", " ").Replace("\n", " ");
                default:
                    return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
        }

        private static BacValue Parse(int tag, string text)
        {
            switch (tag)
            {
                case BacTag.Boolean:
                    return BacValue.Boolean(bool.Parse(text));
                case BacTag.Unsigned:
                case BacTag.Enumerated:
                    return new BacValue(tag, uint.Parse(text, CultureInfo.InvariantCulture));
                case BacTag.Signed:
                    return new BacValue(tag, int.Parse(text, CultureInfo.InvariantCulture));
                case BacTag.Real:
                    return BacValue.Real(float.Parse(text, CultureInfo.InvariantCulture));
                case BacTag.Double:
                    return new BacValue(tag, double.Parse(text, CultureInfo.InvariantCulture));
                case BacTag.CharacterString:
                    return BacValue.CharString(text);
                case BacTag.BitString:
                    return BacValue.BitString(text.Select(c => c == '1').ToArray());
                default:
                    throw new FormatException("Unsupported tag " + tag);
            }
        }
        #endregion

        #region BBMD
        public int ReadBdt(string ip, int port, out IList<BdtEntry> entries)
        {
            entries = null;
            lock (_lock)
            {
                var node = Node(ip, port);
                if (node == null)
                    return BvlcResult.NoAnswer;
                if (!node.IsBbmd)
                    return BvlcResult.ReadBdtNak;
                entries = node.Bdt.Select(e => new BdtEntry { Ip = e.Ip, Port = e.Port, Mask = e.Mask }).ToList();
                return BvlcResult.Successful;
            }
        }

        public int WriteBdt(string ip, int port, IList<BdtEntry> entries)
        {
            lock (_lock)
            {
                var node = Node(ip, port);
                if (node == null)
                    return BvlcResult.NoAnswer;
                if (!node.IsBbmd)
                    return BvlcResult.WriteBdtNak;
                node.Bdt.Clear();
                node.Bdt.AddRange(entries.Select(e => new BdtEntry { Ip = e.Ip, Port = e.Port, Mask = e.Mask ?? "255.255.255.255" }));
                return BvlcResult.Successful;
            }
        }

        public int ReadFdt(string ip, int port, out IList<FdtEntry> entries)
        {
            entries = null;
            lock (_lock)
            {
                var node = Node(ip, port);
                if (node == null)
                    return BvlcResult.NoAnswer;
                if (!node.IsBbmd)
                    return BvlcResult.ReadFdtNak;
                entries = node.Fdt.Select(e => new FdtEntry
                {
                    Ip = e.Ip,
                    Port = e.Port,
                    TimeToLive = e.TimeToLive,
                    RemainingSeconds = (ushort)Math.Min(ushort.MaxValue, Math.Max(0, (e.Expires - DateTime.UtcNow).TotalSeconds))
                }).ToList();
                return BvlcResult.Successful;
            }
        }

        public int DeleteFdtEntry(string ip, int port, string entryIp, int entryPort)
        {
            lock (_lock)
            {
                var node = Node(ip, port);
                if (node == null)
                    return BvlcResult.NoAnswer;
                if (!node.IsBbmd || node.Fdt.RemoveAll(e => e.Ip == entryIp && e.Port == entryPort) == 0)
                    return BvlcResult.DeleteFdtEntryNak;
                return BvlcResult.Successful;
            }
        }

        private SimDevice Node(string ip, int port)
        {
            var node = _devices.FirstOrDefault(d => d.Online && d.Ip == ip && d.Port == port);
            if (node != null)
                node.Fdt.RemoveAll(e => e.Expires <= DateTime.UtcNow);
            return node;
        }
        #endregion
    }
}
