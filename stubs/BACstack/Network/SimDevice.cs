// Stand-in for the BACnet/IP network behind the native BACnet stack: one simulated BACnet/IP device, its objects and node state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BACstack.Network
{
    internal sealed class SimDevice
    {
        public const uint MaxApdu = 1476;
        public const uint VendorId = 0;
        public const int Segmentation = 3;

        private static readonly int[] ServicesExecuted = { 0, 3, 4, 5, 6, 7, 10, 11, 12, 14, 15, 16, 17, 20, 32, 33, 34, 36, 38, 39 };
        private static readonly int[] ObjectTypesSupported = { 0, 1, 2, 3, 4, 5, 8, 10, 13, 14, 19 };

        public readonly List<SimObject> Objects = new List<SimObject>();
        public readonly List<BdtEntry> Bdt = new List<BdtEntry>();
        public readonly List<FdtRegistration> Fdt = new List<FdtRegistration>();

        public SimDevice(uint instance, string name, string description, string ip, int port)
        {
            Instance = instance;
            Ip = ip;
            Port = port;
            Online = true;
            DeviceObject = new SimObject(this, new BacObjectId(ObjType.Device, instance), name);
            SimObject d = DeviceObject;
            d.Set(PropId.SystemStatus, BacValue.Enumerated(0));
            d.Set(PropId.VendorName, BacValue.CharString("BACstack simulated network"));
            d.Set(PropId.VendorIdentifier, BacValue.Unsigned(VendorId));
            d.Set(PropId.ModelName, BacValue.CharString("Simulated BACnet/IP device"));
            d.Set(PropId.FirmwareRevision, BacValue.CharString("1.0"));
            d.Set(PropId.ApplicationSoftwareVersion, BacValue.CharString("1.0"));
            d.Set(PropId.Location, BacValue.CharString(ip + ":" + port));
            d.Set(PropId.Description, BacValue.CharString(description));
            d.Set(PropId.ProtocolVersion, BacValue.Unsigned(1));
            d.Set(PropId.ProtocolRevision, BacValue.Unsigned(14));
            d.Set(PropId.ProtocolServicesSupported, BacValue.BitString(Enumerable.Range(0, 41).Select(i => ServicesExecuted.Contains(i)).ToArray()));
            d.Set(PropId.ProtocolObjectTypesSupported, BacValue.BitString(Enumerable.Range(0, 60).Select(i => ObjectTypesSupported.Contains(i)).ToArray()));
            d.SetArray(PropId.ObjectList, new BacValue[0]);
            d.Set(PropId.MaxApduLengthAccepted, BacValue.Unsigned(MaxApdu));
            d.Set(PropId.SegmentationSupported, BacValue.Enumerated(Segmentation));
            d.Set(PropId.MaxSegmentsAccepted, BacValue.Unsigned(1));
            d.Set(PropId.ApduSegmentTimeout, BacValue.Unsigned(2000));
            d.Set(PropId.ApduTimeout, BacValue.Unsigned(3000));
            d.Set(PropId.NumberOfApduRetries, BacValue.Unsigned(3));
            d.SetList(PropId.DeviceAddressBinding, new BacValue[0]);
            d.Set(PropId.DatabaseRevision, BacValue.Unsigned(1));
            d.Set(PropId.LocalDate, new BacValue(BacTag.Date, DateTime.Now.Date));
            d.Set(PropId.LocalTime, new BacValue(BacTag.Time, DateTime.Now));
            d.Set(PropId.UtcOffset, new BacValue(BacTag.Signed, -(int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes));
            d.Set(PropId.DaylightSavingsStatus, BacValue.Boolean(TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now)));
            d.SetArray(PropId.ConfigurationFiles, new BacValue[0]);
            d.Set(PropId.LastRestoreTime, BacValue.TimeStamp(DateTime.MinValue));
            d.Set(PropId.BackupFailureTimeout, BacValue.Unsigned(300));
            d.Set(PropId.LastRestartReason, BacValue.Enumerated(1));
            d.Set(PropId.TimeOfDeviceRestart, BacValue.TimeStamp(Truncate(DateTime.Now)));
            Objects.Add(d);
        }

        public uint Instance { get; private set; }
        public string Ip { get; private set; }
        public int Port { get; private set; }
        public SimObject DeviceObject { get; private set; }
        public string Password { get; set; }
        public bool IsBbmd { get; set; }
        public bool Online { get; set; }
        public int DccState { get; set; }
        public DateTime DccUntil { get; set; }
        public TimeSpan ClockOffset { get; set; }

        public DateTime LocalNow { get { return DateTime.Now + ClockOffset; } }

        public int CurrentDcc
        {
            get
            {
                if (DccState != 0 && DccUntil != DateTime.MaxValue && DateTime.UtcNow >= DccUntil)
                    DccState = 0;
                return DccState;
            }
        }

        public bool Silent { get { return !Online || CurrentDcc == 1; } }
        public bool MayInitiate { get { return Online && CurrentDcc == 0; } }
        public uint SystemStatus { get { return DeviceObject.GetUInt(PropId.SystemStatus); } }

        public SimObject Find(BacObjectId id)
        {
            if (id.Type == ObjType.Device && id.Instance == 4194303)
                return DeviceObject;
            return Objects.FirstOrDefault(o => o.Id.Equals(id));
        }

        public SimObject FindByName(string name)
        {
            return Objects.FirstOrDefault(o => o.Name == name);
        }

        public void Add(SimObject obj)
        {
            Objects.Add(obj);
            Refresh();
        }

        public void Remove(SimObject obj)
        {
            Objects.Remove(obj);
            Refresh();
        }

        public void Refresh()
        {
            DeviceObject.SetArray(PropId.ObjectList, Objects.Select(o => BacValue.ObjectId(o.Id.Type, o.Id.Instance)).ToArray());
            DeviceObject.SetArray(PropId.ConfigurationFiles, Objects.Where(o => o.Id.Type == ObjType.File).Select(o => BacValue.ObjectId(o.Id.Type, o.Id.Instance)).ToArray());
        }

        public void BumpDatabaseRevision()
        {
            DeviceObject.Set(PropId.DatabaseRevision, BacValue.Unsigned(DeviceObject.GetUInt(PropId.DatabaseRevision) + 1));
        }

        public DeviceInfo Info()
        {
            byte[] ip = IPAddress.Parse(Ip).GetAddressBytes();
            return new DeviceInfo
            {
                Instance = Instance,
                MaxApdu = DeviceObject.GetUInt(PropId.MaxApduLengthAccepted),
                Segmentation = (int)DeviceObject.GetUInt(PropId.SegmentationSupported),
                VendorId = DeviceObject.GetUInt(PropId.VendorIdentifier),
                Mac = new[] { ip[0], ip[1], ip[2], ip[3], (byte)(Port >> 8), (byte)Port }
            };
        }

        public static DateTime Truncate(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
        }
    }

    internal sealed class FdtRegistration
    {
        public string Ip;
        public int Port;
        public ushort TimeToLive;
        public DateTime Expires;
    }
}
