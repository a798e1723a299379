/*
 * Holds the process-wide client state: ConnectClient and CloseClient switch IsConnected under one
 * lock and attach or detach a broadcast receiver whose device, alarm and event-notification events
 * are forwarded to this class's static events. BACnetObject checks IsConnected before each request
 * and sends failures through ReportError, which resolves the sender's device id for ErrorReport.
 * The remaining methods convert addresses, create objects by type, format property text and load
 * the engineering unit table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.CliBACnetWrapper;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// Entry of the object library: connects the BACnet client, finds devices,
    /// creates objects and announces devices, alarms, event notifications and errors.
    /// </summary>
    public static class BACnetObjectFactory
    {
        #region Private fields

        private static readonly object LockConnect = new object();
        /// <summary>
        /// Set only while connected; CloseClient uses it to unregister and reset the receiver.
        /// </summary>
        private static BACnetBroadcastReceiver _receiver;

        #endregion

        #region Events

        public static event EventHandler<BACnetReceivedDeviceEventArgs> ReceivedDevice;

        public static event EventHandler<BACnetReceivedAlarmEventArgs> ReceivedAlarm;

        public static event EventHandler<BACnetReceivedEventNotificationEventArgs> ReceivedEventNotification;

        public static event EventHandler<BACnetErrorReportEventArgs> ErrorReport;

        #endregion

        #region Properties

        public static bool IsConnected { get; private set; }

        /// <summary>
        /// Time in ms to wait for an answer
        /// </summary>
        public static int TimeOut { get; set; } = 10000;

        /// <summary>
        /// Turns of 100 ms to wait for an answer
        /// </summary>
        public static int WaitTurns
        {
            // Integer division with a floor of 1: a TimeOut of 10000 gives 100, 250 gives 2, and
            // 50 gives 1 rather than 0.
            get { return Math.Max(1, TimeOut / 100); }
        }

        public static BACnetErrorReply LastDirectError
        {
            get { return BACnetClient.LastDirectError; }
        }

        #endregion

        #region Client

        public static bool ConnectClient(uint deviceId, uint vendorId, string vendorName, string configFile, string location, string description, string objectName,
                                         string profileName, string modelName, string softwareVersion, BACnetApduProperties apduProperties,
                                         bool reportOnlyOnValueChanges, string firmwareRevision)
        {
            // The whole connect runs under LockConnect so two callers cannot both initialize; a
            // call while already connected returns false, like a failed one.
            lock (LockConnect)
            {
                if (IsConnected)
                {
                    return false;
                }
                // A missing or empty config path falls back to the standard ini file instead of
                // failing.
                if (string.IsNullOrEmpty(configFile) || !File.Exists(configFile))
                {
                    configFile = BACnetConstants.GetStandardIniFile();
                }
                if (!BACnetClient.InitializeClient(deviceId, vendorId, vendorName, configFile, location, description, objectName,
                                                   profileName, modelName, softwareVersion, firmwareRevision, apduProperties, reportOnlyOnValueChanges))
                {
                    return false;
                }
                _receiver = new BACnetBroadcastReceiver();
                // The lambdas read the static events at raise time, so handlers subscribed after
                // connecting still receive messages.
                _receiver.ReceivedDevice += (sender, e) => ReceivedDevice?.Invoke(sender, e);
                _receiver.ReceivedAlarm += (sender, e) => ReceivedAlarm?.Invoke(sender, e);
                _receiver.ReceivedEventNotification += (sender, e) => ReceivedEventNotification?.Invoke(sender, e);
                BACnetClient.Register(_receiver);
                // Set last, so a true value means the receiver is already registered.
                IsConnected = true;
            }
            return true;
        }

        public static void CloseClient()
        {
            lock (LockConnect)
            {
                if (!IsConnected)
                {
                    return;
                }
                // Pending invokes are canceled before the receiver and the client are taken down,
                // and IsConnected turns false before the native close.
                BACnetInvoke.CancelPendingInvokes();
                BACnetClient.Unregister(_receiver);
                _receiver.Reset();
                _receiver = null;
                IsConnected = false;
                BACnetClient.CloseClient();
            }
        }

        public static void WaitTurn()
        {
            // One turn of 100 ms, the unit WaitTurns counts in.
            Thread.Sleep(100);
        }

        public static bool FindDevices(uint from, uint to)
        {
            // Returns false without sending anything when not connected.
            return IsConnected && BACnetClient.WhoIs(from, to);
        }

        public static bool FindDevice(uint instNumber)
        {
            return IsConnected && BACnetClient.WhoIs(instNumber);
        }

        public static bool SetDeviceAddressBindingsCacheOptions(uint refreshIamCache, uint whoIsInterval, uint whoIsRetries, uint whoIsMaxPending,
                                                                bool prefillCache, bool allowUnicastIams, bool useGlobalBcastWhoIs)
        {
            // Passed through without checking IsConnected.
            return BACnetClient.SetDeviceAddressBindingsCacheOptions(refreshIamCache, whoIsInterval, whoIsRetries, whoIsMaxPending,
                                                                     prefillCache, allowUnicastIams, useGlobalBcastWhoIs);
        }

        #endregion

        #region Error reports

        public static void ReportError(object sender, string function, BACnetErrorReply err, object tag = null)
        {
            // No exception is passed, so BACnetErrorReportEventArgs.Message is the error text.
            ErrorReport?.Invoke(sender, new BACnetErrorReportEventArgs(GetDeviceId(sender), function, err, null, tag));
        }

        public static void ReportException(object sender, string function, Exception ex)
        {
            ErrorReport?.Invoke(sender, new BACnetErrorReportEventArgs(GetDeviceId(sender), function, null, ex, null));
        }

        internal static BACnetErrorReply CreateTimeoutError(string function)
        {
            return new BACnetError(function, eBACnetStatus.SERVICE_ERROR, eBACnetErrorCode.TIMEOUT, eBACnetErrorClass.DEVICE);
        }

        private static BACnetObjectId GetDeviceId(object sender)
        {
            // A device instance is its own device; any other BACnetObjectBase contributes its
            // Device if that is a device instance; everything else, including null, gives
            // BACnetObjectId.Undefined.
            var device = sender as BACnetDeviceInstance ?? (sender as BACnetObjectBase)?.Device as BACnetDeviceInstance;
            return device?.DeviceObjectId ?? BACnetObjectId.Undefined;
        }

        #endregion

        #region Creation and conversion

        public static IPEndPoint CreateIpEndPoint(BACnetAddress address)
        {
            // An address without Adr bytes yields null; otherwise the explicit conversion on
            // BACnetAddress builds the end point.
            return address.Adr == null ? null : (IPEndPoint)address;
        }

        public static BACnetAddress CreateBACnetAddress(IPEndPoint endPoint, ushort net)
        {
            if (endPoint == null)
            {
                return new BACnetAddress();
            }
            var adr = new byte[6];
            Array.Copy(endPoint.Address.MapToIPv4().GetAddressBytes(), adr, 4);
            adr[4] = (byte)(endPoint.Port >> 8);
            adr[5] = (byte)endPoint.Port;
            return new BACnetAddress { Net = net, Len = 6, Adr = adr };
        }

        public static BACnetObject CreateBACnetObject(BACnetObjectId id, BACnetString name)
        {
            // Device-type ids get a BACnetDevice; every other type gets a plain BACnetObject.
            return id.Type == eBACnetObjectType.OBJECT_DEVICE ? new BACnetDevice(id, name) : new BACnetObject(id, name);
        }

        /// <summary>
        /// The property value as EPICS text of at most maxLength characters
        /// </summary>
        public static string CreateEpics(BACnetPropertyBase property, uint maxLength)
        {
            var text = property?.PropertyContents.ContentToString() ?? string.Empty;
            // Cuts to maxLength characters, e.g. "Temperature" with 4 gives "Temp"; a null
            // property gives an empty string.
            return text.Length > maxLength ? text.Substring(0, (int)maxLength) : text;
        }

        /// <summary>
        /// The engineering units by unit text
        /// </summary>
        public static Dictionary<string, int> GetBACnetEngineeringUnits()
        {
            var units = new Dictionary<string, int>();
            using (var stream = typeof(BACnetObjectFactory).Assembly.GetManifestResourceStream("BACnetEngineeringUnits.csv"))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Keeps lines that split into exactly two fields and do not start with "#"; a
                    // later duplicate unit text overwrites an earlier one, and a non-numeric
                    // second field makes int.Parse throw.
                    var parts = line.Split(';');
                    if (parts.Length == 2 && !line.StartsWith("#"))
                    {
                        units[parts[0]] = int.Parse(parts[1]);
                    }
                }
            }
            return units;
        }

        #endregion
    }
}
