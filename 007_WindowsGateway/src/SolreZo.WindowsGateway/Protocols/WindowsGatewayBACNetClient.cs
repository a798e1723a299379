/*
 * Acts as the gateway's BACnet/IP client: it connects through the static BACnetObjectFactory,
 * discovers devices into FoundDevices, keeps per-device object and property models in _objects,
 * and maps each configured data value, keyed "device;object;property", into _dataValueLookup.
 * Incoming values arrive through read-answer, read-multiple and COV callbacks; each builds that
 * key and hands the property to SetNewValue. Changes made on the destination side flow the other
 * way, through DataValueDescription_DestinationValueChangedEvent into WriteProperty. A working
 * session needs Connect first, then a device search, SetExchangeDevices and CreateDataValues, with
 * RegisterPropertyForCov for subscriptions and DoFinalize for teardown. Devices that are missing
 * or time out are remembered in _lostDeviceInstNrs and searched for again, and a rediscovered
 * device that was in error gets its data values rebuilt.
 */
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.BACnetObjectLibrary;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Represents the WindowsGateway BACnet/IP protocol.
    /// </summary>
    public class WindowsGatewayBACNetClient : WindowsGatewayProtocol
    {
        #region Fields

        /// <summary>
        /// Local bool if device search is active.
        /// </summary>
        private bool _isDeviceSearchActive;
        /// <summary>
        /// Set by EnableEventCache and cleared by DisableEventCache; while it is true, the event
        /// notification handler also appends each notification to _eventCache so a caller can
        /// collect them later through GetEventCache.
        /// </summary>
        private bool _eventCacheActive;
        /// <summary>
        /// Notifications gathered while the event cache is active. GetEventCache drains it and
        /// DisableEventCache swaps in a fresh empty list, so anything not yet collected is dropped
        /// on disable.
        /// </summary>
        private List<WindowsGatewayNotification> _eventCache = new List<WindowsGatewayNotification>();
        /// <summary>
        /// Timer for device search length.
        /// </summary>
        private Timer _deviceSearchTimer;
        /// <summary>
        /// Timer for timelimited device searches.
        /// </summary>
        private Timer _deviceSearchLengthTimer;
        /// <summary>
        /// Lookup hashset for datapoints and their StateValues.
        /// One datapoint can have multiple StatesValues.
        /// Naming convention: return value property of BacNetProperty + BACnet instance number
        /// </summary>
        private HashSet<DataValueDescription> _dataValueLookup = new HashSet<DataValueDescription>();

        /// <summary>
        /// Holds the exchange device models, each with its object models and their property models.
        /// Most identifier-based lookups in this class (GetObject,
        /// GetPropertyAndObjectForPropertyId, StartRead) walk this container rather than
        /// FoundDevices.
        /// </summary>
        private BACnetObjectsContainer _objects = new BACnetObjectsContainer();

        /// <summary>
        /// Error count per device model. AddDeviceError starts a device at zero and increments it,
        /// so the first error yields 1; GetCommunicationStatistic reports these counts under
        /// "DeviceErrors" keyed by the device identifier.
        /// </summary>
        private Dictionary<BACnetDeviceModel, int> _deviceErrors = new Dictionary<BACnetDeviceModel, int>();
        private Dictionary<BACnetPropertyModel, int> _topCOVsReceived = new Dictionary<BACnetPropertyModel, int>();

        /// <summary>
        /// Length of each timed search, in seconds. SetDeviceSearchOptions stores it and
        /// DeviceSearchTimer_Elapsed turns it into milliseconds, so a value of 30 gives a 30,000 ms
        /// length timer.
        /// </summary>
        private int _deviceSearchLength;
        /// <summary>
        /// Instance numbers of configured devices that were not found or reported a timeout.
        /// CreateDataValues and the error report handler append to it without checking for
        /// duplicates, the device-received handler removes one occurrence per rediscovery, and the
        /// search timer and permanent search mode search for each entry.
        /// </summary>
        private List<uint> _lostDeviceInstNrs = new List<uint>();
        /// <summary>
        /// database for network offline information
        /// </summary>
        private BACnetNetworkInformation _networkInformation;

        /// <summary>
        /// Guards only the check-and-add in AddDataValueLookup; the other readers and
        /// RemoveFromLookUp touch _dataValueLookup without taking it.
        /// </summary>
        private readonly object _lookupLock = new object();

        #endregion Fields

        #region Public Properties

        /// <summary>
        /// Devices reported by the factory while a search is active. The received-device handler
        /// adds a device only if its DeviceObjectId is not already present, and StartSearchDevices
        /// clears the list only when it restarts a search that is still active.
        /// </summary>
        public List<BACnetDeviceInstance> FoundDevices { get; } = new List<BACnetDeviceInstance>();

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Constructor.
        /// Initializes a new instance of the <see cref="WindowsGatewayBACNetClient"/> class.
        /// </summary>
        /// <param name="configuration">The protocol configuration.</param>
        /// <param name="channel">The WindowsGateway channel.</param>
        public WindowsGatewayBACNetClient(ProtocolConfiguration configuration, WindowsGatewayChannel channel)
            : base(channel)
        {
            // Runs first so that _actualConfiguration and Guid are set; a null configuration
            // throws ArgumentNullException here and construction fails before the offline network
            // data is loaded.
            UpdateConfiguration(configuration);

            // Loads the persisted offline device, object and property catalogue; the Update and
            // Remove methods below change it only in memory until SaveNetworkInformation writes it
            // back.
            _networkInformation = BACnetNetworkInformation.Load();
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Set the id strings of the exchange devices
        /// </summary>
        /// <param name="deviceIDs">List of device identifiers containing deviceeinstancenr</param>
        public void SetExchangeDevices(List<string> deviceIDs)
        {
            // Each identifier is a device object id string as produced by
            // DeviceObjectId.ToString(); identifiers that already have a model are skipped, so
            // calling this again with an overlapping list neither duplicates models nor restarts
            // alarm listening.
            foreach (string id in deviceIDs)
            {
                if (_objects.Devices.FirstOrDefault(d => d.Identifier.Equals(id)) != null)
                    continue;

                BACnetDeviceModel model = new BACnetDeviceModel();
                // Null when the device has not been discovered yet; such a model is still added,
                // and the received-device handler fills in Object later if the model is in the
                // Error state.
                model.Object = FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(id));
                model.Identifier = id;
                // Alarm and event listening starts only for devices that were found; a model
                // without an Object gets no listener here.
                model.Object?.StartAlarmEventListening();
                if (!_objects.Devices.Contains(model))
                    _objects.Devices.Add(model);
            }
        }

        /// <summary>
        /// Removes a device from exchange
        /// </summary>
        /// <param name="deviceID">The identifier of the device to remove</param>
        public void RemoveDevice(string deviceID)
        {
            // Loops until no model carries this identifier, so every model with a duplicated
            // identifier is removed, and each one's alarm listening is stopped before removal. An
            // unknown identifier simply leaves the collection untouched.
            BACnetDeviceModel model = _objects.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceID));

            while (model != null)
            {
                model.Object?.StopAlarmEventListening();
                _ = _objects.Devices.Remove(model);
                model = _objects.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceID));
            }
        }

        /// <summary>
        /// Removes an object from exchange
        /// </summary>
        /// <param name="deviceID">The identifier of the device containing the object</param>
        /// <param name="objectID">The identifier of the object to remove</param>
        public void RemoveObject(string deviceID, string objectID)
        {
            // Removes only the object model from the device model; it does not unregister COV
            // datapoints or detach event handlers, which RemoveObjectsFromConfiguration covers
            // beforehand by removing the data values first.
            BACnetDeviceModel devModel = _objects.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceID));
            if (devModel != null)
            {
                // Objects are matched by their ObjectId string, the second segment of a
                // "device;object" identifier; object models without a live Object are skipped, and
                // only the first match is removed.
                BACnetObjectModel objModel = devModel.Objects.FirstOrDefault(o => o.Object != null && o.Object.ObjectId.ToString().Equals(objectID));
                if (objModel != null)
                {
                    _ = devModel.Objects.Remove(objModel);
                }
            }
        }

        /// <summary>
        /// Get a device from device pool found on nw
        /// </summary>
        /// <param name="deviceId">the object id of device</param>
        public BACnetDeviceInstance GetDeviceFromNetworkPool(string deviceId)
        {
            // Looks only at devices discovered on the network, not at exchange models; returns
            // null when the device has not answered a search yet.
            return FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceId));
        }

        /// <summary>
        /// read all input, output or setpoint values from a device
        /// </summary>
        /// <param name="obj">The object to read from</param>
        /// <param name="deviceID">The objectId of the device containing the object</param>
        /// <param name="renew">Flag what properties are read. If set to false values are not renewed but returned from a cache.</param>
        /// <returns></returns>
        public List<BACnetProperty> ReadProperties(BACnetObject obj, string deviceID, bool renew = false)
        {
            // Gets or creates the cached object model for this object under the given device id;
            // its Properties list acts as the cache that renew bypasses.
            BACnetObjectModel model = _objects.GetObjectModel(obj, deviceID);

            // Reads from the network only when the cache is empty or renew is true; otherwise the
            // cached properties are returned without traffic. The non-short-circuit | gives the
            // same result as || here because both operands are plain booleans.
            if (model.Properties.Count == 0 | renew == true)
            {
                // The cache is cleared before reading so the returned list reflects only this read
                // and stale properties from an earlier scan do not linger.
                model.Properties.Clear();
                List<eBACnetPropertyId> standardProps = null;
                bool success = false;

                // Devices that support ReadPropertyMultiple get a single bulk request first. On
                // success nothing is added to model.Properties in this method; the list returned
                // at the end is whatever the object model holds at that point.
                if (_objects.GetDeviceModel(deviceID).ReadPropMultipleSupported)
                {
                    success = obj.ReadPropertyMultipleAll(GetApduWaitTurns());
                    if (!success)
                    {
                        // Bulk read failed: the device's own property list decides which ids to
                        // fetch one by one, and the object type's standard property list is the
                        // fallback when that list cannot be read.
                        if (obj.ReadProperty(eBACnetPropertyId.PROP_PROPERTY_LIST))
                            standardProps = obj[eBACnetPropertyId.PROP_PROPERTY_LIST].PropertyContents.GetListOf<eBACnetPropertyId>();

                        if (standardProps == null)
                            standardProps = model.GetStandardProperties();

                        success = ReadPropertiesSingle(model, standardProps);
                    }

                    // When both the bulk read and the single reads fail, the error is logged with
                    // LastError and null is returned; callers such as CreateDataValues then pass
                    // null on to GetCorrespondingProperty, which returns null for it.
                    if (!success && Logger != null)
                    {
                        Logger?.Log(string.Format("Error ReadPropertyMultipleAll: {0}", obj.LastError != null ? obj.LastError.ToString() : "unknown"), LogLevel.Error);
                        return null;
                    }
                }
                else
                {
                    // Without ReadPropertyMultiple support the standard properties are read one at
                    // a time and the success flag is not checked, so a device that answers nothing
                    // yields an empty list rather than null.
                    standardProps = model.GetStandardProperties();
                    ReadPropertiesSingle(model, standardProps);
                }
            }

            // A new list of the cached BACnetProperty objects is built on each call, so callers
            // can iterate it while the cache changes.
            return model.Properties.Select(p => p.Object).ToList();
        }

        /// <summary>
        /// Reads each listed property separately and appends a property model for each successful
        /// read. It returns false only for an empty id list; otherwise it returns true even when
        /// every single read failed, because per-property failures are logged and skipped.
        /// </summary>
        private bool ReadPropertiesSingle(BACnetObjectModel objModel, List<eBACnetPropertyId> propertyIds)
        {
            if (propertyIds.Count == 0)
                return false;

            foreach (var prop in propertyIds)
            {
                try
                {
                    // Converts the enum id to a BACnetPropertyId so the object's indexer can fetch
                    // the value the read just stored.
                    BACnetPropertyId propId = prop;
                    // The log buffer is read with a plain ReadProperty, every other property with
                    // ReadAllPropertyDataContents; both use the APDU wait turns derived from the
                    // protocol settings.
                    if (prop == eBACnetPropertyId.PROP_LOG_BUFFER
                        ? objModel.Object.ReadProperty(prop, GetApduWaitTurns())
                        : objModel.Object.ReadAllPropertyDataContents(prop, GetApduWaitTurns()))
                    {
                        // A property is added only when no model with the same enum id exists yet,
                        // so a duplicated id in the input list yields one entry.
                        var propBase = objModel.Object[propId];
                        var propModelNull = objModel.Properties.FirstOrDefault(p => p.Object.PropertyId.EnumValue.Equals(propBase.PropertyId.EnumValue))
                            == null;
                        if (propBase != null && propModelNull)
                        {
                            objModel.Properties.Add(new BACnetPropertyModel() { Object = new BACnetProperty(propBase) });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception on one property is logged and the loop continues with the next
                    // id, so one faulty property does not abort the whole read.
                    Logger?.Log("Error reading properties single: " + ex.ToString(), LogLevel.Error);
                }
            }
            return true;
        }


        /// <summary>
        /// Read properties matching the given preset id selection
        /// </summary>
        /// <param name="obj">The object to read the properties from</param>
        /// <param name="deviceID">The device containing the object</param>
        /// <param name="selectedPropIDs">The id selection to filter properties with</param>
        public List<BACnetProperty> ReadPropertiesWithFilter(BACnetObject obj, string deviceID, List<string> selectedPropIDs)
        {
            // Always replaces the cached properties: the cache is cleared and only standard
            // properties whose enum names appear in selectedPropIDs are read. For example, a
            // selection of just the present-value name yields at most that one property; names
            // outside the standard list are ignored even if selected.
            var objModel = _objects.GetObjectModel(obj, deviceID);
            objModel.Properties.Clear();
            var standardProps = objModel.GetStandardProperties();
            var filteredPropIDs = standardProps.Where(p => selectedPropIDs.Contains(p.ToString())).ToList();

            BACnetPropertyBase propBase;
            foreach (var prop in filteredPropIDs)
            {
                try
                {
                    // Same read rule as ReadPropertiesSingle: the log buffer uses ReadProperty and
                    // the rest use ReadAllPropertyDataContents. Unlike that method, no duplicate
                    // check is made before adding.
                    if (prop == eBACnetPropertyId.PROP_LOG_BUFFER ? obj.ReadProperty(prop, GetApduWaitTurns()) : obj.ReadAllPropertyDataContents(prop, GetApduWaitTurns()))
                    {
                        propBase = obj[prop];
                        if (propBase != null)
                        {
                            objModel.Properties.Add(new BACnetPropertyModel() { Object = new BACnetProperty(propBase) });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing property is logged and skipped so the remaining selected
                    // properties are still read.
                    Logger?.Log("Error reading properties single: " + ex.ToString(), LogLevel.Error);
                }
            }

            var propsForOBject = objModel.Properties.Select(p => p.Object).ToList();

            return propsForOBject;
        }

        /// <summary>
        /// Gets and Creates offline stored properties for an object
        /// </summary>
        /// <param name="obj">Object to get offline properties from</param>
        public List<BACnetProperty> GetProperties(BACnetObject obj)
        {
            // Derives the device id from the object's owning device and returns the cached
            // property list from _objects without any network read.
            string deviceId = (obj.Device as BACnetDeviceInstance).DeviceObjectId.ToString();
            return _objects.GetProperties(obj, deviceId);
        }

        /// <summary>
        /// Checks and Creates an offline property for an object
        /// </summary>
        /// <param name="prop">Property to check</param>
        /// <param name="obj">Object that the property should be checked for</param>
        public void CheckExistingProperty(BACnetProperty prop, BACnetObject obj)
        {
            // Delegates to the object container, which adds a property model for the object if it
            // lacks one; the event handlers below use the same call to keep the cache in step with
            // incoming values.
            _objects.CheckExistingProperty(prop, obj);
        }

        /// <summary>
        /// Connect with bacnet network
        /// </summary>
        /// <param name="vendorId"></param>
        /// <param name="vendorName"></param>
        /// <param name="configFile"></param>
        /// <param name="modelName"></param>
        /// <param name="softwareVersion"></param>
        /// <param name="connectEvents"></param>
        /// <param name="protSettings">List of protocol settings</param>
        /// <returns></returns>
        public bool Connect(uint vendorId, string vendorName, string configFile, string modelName, string softwareVersion, bool connectEvents, List<ProtocolSetting> protSettings)
        {
            // The factory connection is shared and static; if it is already connected this returns
            // false without reconnecting or attaching event handlers again.
            if (!BACnetObjectFactory.IsConnected)
            {
                // Falls back to BACnetClient.ini in the current working directory when no config
                // file is given or the given path does not exist.
                string strConfigFile = !string.IsNullOrEmpty(configFile) && System.IO.File.Exists(configFile) ? configFile : System.IO.Path.Combine(Environment.CurrentDirectory, "BACnetClient.ini");

                // The local BACnet device instance defaults to 999 unless a device-id setting is
                // present.
                uint deviceId = 999;
                ProtocolSetting setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.BACnetClientDeviceId));
                if (setting != null)
                {
                    // A device-id setting that is present but blank throws ArgumentException, and
                    // a non-numeric value makes Convert.ToUInt32 throw, so a misconfigured id
                    // stops the connection attempt instead of falling back to 999.
                    if (!string.IsNullOrWhiteSpace(setting.Value?.ToString()))
                    {
                        deviceId = Convert.ToUInt32(setting.Value);
                    }
                    else
                    {
                        throw new ArgumentException(string.Format("Setting {0} has no value!", setting.Key));
                    }
                }

                // Location and profile name default to empty strings and description and name to
                // "WindowsGateway"; each is overridden only when its setting is present.
                string strObjLoc = string.Empty;
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.ObjectLocation));
                if (setting != null)
                    strObjLoc = setting.Value.ToString();

                string strObjDesc = "WindowsGateway";
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.ObjectDescription));
                if (setting != null)
                    strObjDesc = setting.Value.ToString();

                string strObjName = "WindowsGateway";
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.ObjectName));
                if (setting != null)
                    strObjName = setting.Value.ToString();

                string strObjProfName = string.Empty;
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.ObjectProfileName));
                if (setting != null)
                    strObjProfName = setting.Value.ToString();

                //APDU settings
                BACnetApduProperties apduSettings = GetApduSettings(protSettings);

                // On failure false is returned and no factory event handlers are attached, so a
                // failed connect leaves no subscriptions behind.
                if (!BACnetObjectFactory.ConnectClient(deviceId, vendorId, vendorName, strConfigFile, strObjLoc, strObjDesc, strObjName,
                    strObjProfName, modelName, softwareVersion, apduSettings, true, ""))
                {
                    return false;
                }
                else
                {
                    if (connectEvents)
                    {
                        // Error reports and event notifications are wired only after a successful
                        // connect and only when connectEvents is set; DoFinalize removes both
                        // handlers again.
                        BACnetObjectFactory.ErrorReport += BACnetObjectFactory_ErrorReport;
                        BACnetObjectFactory.ReceivedEventNotification += BACnetObjectFactory_ReceivedEventNotification;
                    }

                    return true;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Disonnect from bacnet network
        /// </summary>
        public bool Disconnect()
        {
            // Any device search is stopped first so the received-device handler is detached before
            // the client connection is closed.
            if (_isDeviceSearchActive)
            {
                StopSearch();
            }

            // Returns false when there was no connection; when connected it returns true even if
            // CloseClient threw, because that exception is only logged.
            if (BACnetObjectFactory.IsConnected)
            {
                try
                {
                    BACnetObjectFactory.CloseClient();
                }
                catch (Exception ex)
                {
                    Logger?.Log(ex.ToString(), LogLevel.Error);
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Start search for devices in the network
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public bool StartSearchDevices(uint from, uint to)
        {
            // A search needs an open factory connection; without one the call logs and returns
            // false.
            if (BACnetObjectFactory.IsConnected)
            {
                // Restarting an active search detaches the handler and discards earlier results; a
                // first search keeps whatever FoundDevices already holds. Detaching first also
                // ensures the handler is attached only once below.
                if (_isDeviceSearchActive)
                {
                    StopSearch();
                    FoundDevices.Clear();
                }

                BACnetObjectFactory.ReceivedDevice += BACnetObjectFactory_ReceivedDevice;
                _isDeviceSearchActive = true;
                // Asks the factory to look for every device in the from..to instance range;
                // answers arrive later through BACnetObjectFactory_ReceivedDevice. If the request
                // itself fails, the search is stopped so the handler does not stay attached.
                if (!BACnetObjectFactory.FindDevices(from, to))
                {
                    StopSearch();
                    Logger?.Log("Error occured when searching devices", LogLevel.Error);
                    return false;
                }
                return true;
            }
            else
            {
                Logger?.Log("BACnetObjectFactory must be connected before search", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Start search for a specific device in the network
        /// </summary>
        /// <param name="instNr">instance number of device</param>
        public bool StartSearchDevice(uint instNr)
        {
            // Unlike the range search, this keeps FoundDevices and attaches the handler only when
            // no search is active, so it can be called once per lost instance number in a loop
            // without stacking handlers.
            if (BACnetObjectFactory.IsConnected)
            {
                if (!_isDeviceSearchActive)
                {
                    BACnetObjectFactory.ReceivedDevice += BACnetObjectFactory_ReceivedDevice;
                    _isDeviceSearchActive = true;
                }

                _isDeviceSearchActive = true;
                if (!BACnetObjectFactory.FindDevice(instNr))
                {
                    // A failed request for one instance stops the whole search, which also
                    // detaches the handler that other pending targeted searches rely on.
                    StopSearch();
                    Logger?.Log("Error occured when searching devices", LogLevel.Error);
                    return false;
                }
                return true;
            }
            else
            {
                Logger?.Log("BACnetObjectFactory must be connected before search", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Read all bacnet objects from a found device in the network
        /// </summary>
        /// <param name="device">device object</param>
        /// <param name="renewList">Flag if list should be loaded new from nw or from cache</param>
        public IEnumerable<BACnetObject> GetObjectList(BACnetDeviceInstance device, bool renewList = false)
        {
            // Returns an empty list for a null device and null when an exception was caught;
            // otherwise a list of objects, with event handlers attached to newly created object
            // models.
            var observaleCollection = new List<BACnetObject>();
            if (device == null)
                return observaleCollection;

            try
            {
                // Without renewList, a non-empty cached object list for the device is returned
                // directly and no network traffic happens.
                if (!renewList)
                {
                    observaleCollection = _objects.GetObjects(device);
                    if (observaleCollection != null)
                        if (observaleCollection.Count > 0)
                            return observaleCollection;
                }

                // Progress text and percentage are static members shared with the caller's UI and
                // are reset in the finally block on every exit path.
                WindowsGateway.ScanDeviceProgressText = "Reading IDs from device " + device.DeviceObjectId.ToString();

                // First pass: read all object ids and load each object into the device instance so
                // the indexer below can return it. The percentage is objCount / total × 100; for
                // example the 3rd of 12 objects gives 25.
                List<BACnetObjectId> objIDList = device.ReadAllObjectIds();
                int objCount = 0;

                if (objIDList != null)
                {
                    foreach (BACnetObjectId objId in objIDList)
                    {
                        // A cancel request is consumed by resetting the flag, so the next scan
                        // starts uncancelled; the list returned then holds only what was there
                        // before this pass began.
                        if (WindowsGateway.ScanDeviceCancelledFlag)
                        {
                            WindowsGateway.ScanDeviceCancelledFlag = false;
                            return observaleCollection;
                        }

                        objCount++;
                        WindowsGateway.ScanDeviceProgressText = string.Format("Loading Object {0} from device {1} ({2}/{3})", objId, device.DeviceObjectId, objCount, objIDList.Count);
                        WindowsGateway.ScanDeviceProgressPercentage = Convert.ToInt32(Convert.ToDouble(objCount) / Convert.ToDouble(objIDList.Count) * 100);

                        device.LoadObject(objId);
                    }
                }

                // Second pass: the ids are read again with the shorter timeout of GetObjectIdList,
                // which throws when the factory is not connected; the catch below then makes this
                // method return null.
                int i = 0;
                var objIDs = GetObjectIdList(device);
                // The device model is matched by instance number rather than identifier string, so
                // it is found even when the model was created before the device was discovered and
                // Object was later attached.
                var devModel = _objects.Devices.FirstOrDefault(d => d.Object != null && d.Object.InstNumber == device.InstNumber);
                // A renewed scan clears the model's objects so every object is re-added below and
                // gets fresh event handlers.
                if (renewList && devModel != null)
                    devModel.Objects.Clear();

                if (objIDs != null)
                {
                    foreach (var objId in objIDs)
                    {
                        // objIDs is re-enumerated by Count() for each progress update; the shown
                        // counter is i + 1 out of that count.
                        WindowsGateway.ScanDeviceProgressText = string.Format("Creating object information for {0} ({1}/{2})", objId, i + 1, objIDs.Count());
                        WindowsGateway.ScanDeviceProgressPercentage = Convert.ToInt32(Convert.ToDouble(i + 1) / Convert.ToDouble(objIDs.Count()) * 100);

                        var loadedObject = device[objId];
                        if (loadedObject != null)
                        {
                            // An object already present in the device model is returned as is and
                            // skipped, so its read and write handlers are attached only once per
                            // object model.
                            var obj = devModel != null
                                ? devModel.Objects.FirstOrDefault(o => o.Object != null && o.Object.ObjectId.ToString().Equals(loadedObject.ObjectId.ToString()))
                                : null;
                            if (obj == null)
                            {
                                // Without a device model the object is not stored in _objects, but
                                // it is still returned below with handlers attached.
                                devModel?.Objects.Add(new BACnetObjectModel() { Object = loadedObject as BACnetObject });
                            }
                            else
                            {
                                observaleCollection?.Add(obj.Object);
                                continue;
                            }

                            // The three handlers route read answers, read-multiple results and
                            // write answers from this object into SetNewValue and the data-value
                            // state; DoFinalize detaches the same three.
                            var newObj = (BACnetObject)device.Objects[objId];
                            newObj.ReceivedReadPropertyAnswer += Obj_ReceivedReadPropertyAnswer;
                            newObj.ReceivedReadPropertyMultipleComplete += Obj_ReceivedReadPropertyMultipleComplete;
                            newObj.ReceivedWritePropertyAnswer += Obj_ReceivedWritePropertyAnswer;
                            observaleCollection.Add(newObj);
                        }
                        i++;
                    }
                }

                return observaleCollection ?? new List<BACnetObject>();
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.ToString(), LogLevel.Error);
            }
            finally
            {
                // Runs on every exit, including the early cancel return and the exception path, so
                // progress never stays at a stale value.
                WindowsGateway.ScanDeviceProgressText = string.Empty;
                WindowsGateway.ScanDeviceProgressPercentage = 0;
            }

            // Reached only after an exception was caught and logged.
            return null;
        }

        /// <summary>
        /// adds a list of objects to a device offline cache
        /// </summary>
        /// <param name="identifiersAndNames">list containing the object identifiers and their names</param>
        /// <param name="deviceId">the identifier of the device the objects belong to</param>
        public void UpdateOfflineObjects(List<KeyValuePair<string, string>> identifiersAndNames, string deviceId)
        {
            // Updates the in-memory offline catalogue only; nothing is written to disk until
            // SaveNetworkInformation is called.
            _networkInformation.UpdateObjects(identifiersAndNames, deviceId);
        }

        /// <summary>
        /// gets all nw objects cached for a device
        /// </summary>
        /// <param name="deviceId">the identifier of the device</param>
        public List<BACNetObjectInformation> GetOfflineObjectsForDevice(string deviceId)
        {
            // Answers from the offline catalogue, so it works without a network connection.
            return _networkInformation.GetObjectsForDevice(deviceId);
        }

        /// <summary>
        /// updates the offline properties for an object
        /// </summary>
        /// <param name="identifiers">the list of properties identifiers</param>
        /// <param name="objectId">the identifier of the object</param>
        public void UpdateOfflineProperties(List<string> identifiers, string objectId)
        {
            // Stores the property identifiers for an object in the offline catalogue; persisted
            // only by SaveNetworkInformation.
            _networkInformation.UpdateProperties(identifiers, objectId);
        }

        /// <summary>
        /// gets the list of the offline properties for an object
        /// </summary>
        /// <param name="deviceId">identifier of device</param>
        /// <param name="objectId">the identifier of the object</param>
        public List<BACNetPropertyInformation> GetOfflinePropertiesForObject(string deviceId, string objectId)
        {
            return _networkInformation.GetPropertiesForObject(deviceId, objectId);
        }

        /// <summary>
        /// adds a list of devices to the offline cache
        /// </summary>
        /// <param name="identifiersAndNames">the list of the devices containing the device identifier and the display name</param>
        public void UpdateOfflineDevices(List<KeyValuePair<string, string>> identifiersAndNames)
        {
            // GetFoundDevicesWithDescription calls this with identifier and display-name pairs
            // when asked to store found devices offline.
            _networkInformation.UpdateDevices(identifiersAndNames);
        }

        /// <summary>
        /// removes a device from the offline database
        /// </summary>
        /// <param name="deviceIdentifier">the identifier of the device</param>
        public void ClearOfflineDeviceContent(string deviceIdentifier)
        {
            // Clears the stored content of one device in the offline catalogue; saving remains a
            // separate step.
            _networkInformation.ClearDevice(deviceIdentifier);
        }

        /// <summary>
        /// returns a device from the database
        /// </summary>
        /// <param name="deviceId">identifier of the device</param>
        public BACNetDeviceInformation GetOfflineDevice(string deviceId)
        {
            // Matches the stored device by its exact identifier string; returns null when the
            // device is not in the catalogue.
            return _networkInformation.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceId));
        }

        /// <summary>
        /// returns a list of devices which are in the offline database
        /// </summary>
        public List<BACNetDeviceInformation> GetOfflineDevices()
        {
            // Returns the catalogue's own list, so changes a caller makes to it affect the offline
            // data that SaveNetworkInformation later writes.
            return _networkInformation.Devices;
        }

        /// <summary>
        /// removes a device from the offline database
        /// </summary>
        /// <param name="identifier"></param>
        public void RemoveOfflineDevice(string identifier)
        {
            string[] strId = identifier.Split(',');
            var device = _networkInformation.Devices.FirstOrDefault(d => d.Identifier.Equals(identifier));

            // Removes the device whose identifier equals the full identifier string; when no
            // device matches, nothing is removed.
            _ = _networkInformation.Devices.Remove(device);
        }

        /// <summary>
        /// saves the offline database of nw
        /// </summary>
        public void SaveNetworkInformation()
        {
            // Persists the whole offline catalogue, including every pending update and removal
            // made since loading.
            BACnetNetworkInformation.Save(_networkInformation);
        }

        /// <summary>
        /// check if all connected devices are found in found nw devices
        /// </summary>
        /// <param name="configuredDevices">list of configured devices</param>
        public bool AllDevicesFound(List<string> configuredDevices)
        {
            // Counts found devices whose id string appears in the configured list and compares
            // that count with the list length. Example: configured {A, B}, found {A, C} gives 1 ≠
            // 2, so false; an empty configured list gives true.
            int foundDevices = FoundDevices.Where(d => configuredDevices.Contains(d.DeviceObjectId.ToString())).Count();

            return foundDevices == configuredDevices.Count;
        }

        /// <summary>
        /// Gets a bacnet object from identifier
        /// </summary>
        public BACnetObject GetObject(string identifier)
        {
            // Expects "device;object" identifiers: fewer than two segments throw
            // IndexOutOfRangeException and extra segments are ignored. Only device models with a
            // discovered device object can match, since the device is compared by its live
            // DeviceObjectId.
            string[] strIds = identifier.Split(';');
            string strDev = strIds[0];
            string strObj = strIds[1];

            BACnetDeviceModel model = _objects.Devices.FirstOrDefault(d => d.Object != null && d.Object.DeviceObjectId.ToString().Equals(strDev));
            if (model != null)
            {
                BACnetObjectModel objModel = model.Objects.FirstOrDefault(o => o.Object.ObjectId.ToString().Equals(strObj));
                if (objModel != null) return objModel.Object;
            }

            return null;
        }

        /// <summary>
        /// Gets a bacnet object from datavalue identifier
        /// </summary>
        public BACnetObject GetObjectForDataValue(string dataValueIdentifier)
        {
            // Requires exactly three segments, "device;object;property"; the property segment only
            // validates the shape and is not used in the lookup, so the result is the object
            // owning that data value or null.
            string[] strIds = dataValueIdentifier.Split(';');
            if (strIds.Length == 3)
            {
                string strDev = strIds[0];
                string strObj = strIds[1];
                string strProp = strIds[2];

                BACnetDeviceModel model = _objects.Devices.FirstOrDefault(d => d.Object != null && d.Object.DeviceObjectId.ToString().Equals(strDev));
                if (model != null)
                {
                    BACnetObjectModel objModel = model.Objects.FirstOrDefault(o => o.Object.ObjectId.ToString().Equals(strObj));
                    if (objModel != null) return objModel.Object;
                }
            }

            return null;
        }

        /// <summary>
        /// Stops device search
        /// </summary>
        public void StopSearch()
        {
            // Detaching a handler that is not attached has no effect in C#, so this can be called
            // unconditionally, as Disconnect, SetDeviceSearchOptions and the timers do.
            BACnetObjectFactory.ReceivedDevice -= BACnetObjectFactory_ReceivedDevice;
            _isDeviceSearchActive = false;
        }

        /// <summary>
        /// Adds a datapoint to the lookup hashset
        /// </summary>
        /// <param name="configItem">Configuration item of the datapoint</param>
        /// <returns>The datapoint description</returns>
        public DataValueDescription AddDataValueLookup(ConfigurationItem configItem)
        {
            // Builds a description from the configuration item and stores it only if no equal
            // entry exists; a stored entry also gets the destination-changed handler that triggers
            // writes to the device. When an equal entry exists, the freshly built instance is
            // returned without being stored or subscribed.
            lock (_lookupLock)
            {
                DataValueDescription dvDesc = new DataValueDescription(configItem);
                if (!_dataValueLookup.Contains(dvDesc))
                {
                    _dataValueLookup.Add(dvDesc);
                    dvDesc.DestinationValueChangedEvent += DataValueDescription_DestinationValueChangedEvent;
                }

                return dvDesc;
            }
        }

        /// <summary>
        /// Unregister and remove a datapoint from lookup hashset
        /// </summary>
        /// <param name="identifier">Identifier string of the value</param>
        /// <returns>True if lookup was removed</returns>
        public bool RemoveFromLookUp(string identifier)
        {
            // The public overload finds the entry by identifier, clears its destination values and
            // then removes it through the private overload, which also detaches the write handler.
            // Returns false when no entry has that identifier.
            DataValueDescription item = _dataValueLookup.FirstOrDefault(d => d.Identifier.Equals(identifier));
            if (item != null)
            {
                item.DestinationValues = null;
                return RemoveFromLookUp(item);
            }
            else
                return false;
        }

        /// <summary>
        /// Used to unregister an object (==propertyId) from object
        /// </summary>
        /// <param name="bacNetObj">The object to unregister the property from</param>
        /// <param name="prop">The property to unregister</param>
        public bool UnregisterPropertyFromCov(BACnetObject bacNetObj, BACnetProperty prop)
        {
            // The value callback is detached for the whole object, not just this property, because
            // one handler serves all of an object's registered properties; then only this
            // property's datapoint is unregistered.
            bacNetObj.ReceivedDatapointValueCallback -= OnReceivedDatapointValueCallback;

            // after callbacks removed, unregister remote object
            return bacNetObj.UnregisterDatapoint(prop.PropertyId);
        }

        /// <summary>
        /// Register a property for cov datapoint
        /// </summary>
        /// <param name="identifier">identifier consisting of device-id, object-id and property-id</param>
        /// <param name="deviceConfig">device configuration</param>
        public bool RegisterPropertyForCov(string identifier, DeviceConfiguration deviceConfig)
        {
            // Resolves the property and object for "device;object;property", which may read all
            // properties from the device when the cache is empty and throws ApplicationException
            // for fewer than three segments.
            Logger.Log("WindowsGatewayBACnetClient.RegisterPropertyForCov for " + identifier, LogLevel.Debug);

            Tuple<BACnetProperty, BACnetObject> propAndObj = GetPropertyAndObjectForPropertyId(identifier);

            if (propAndObj != null)
            {
                // Delegates to the object overload, which reads the COV lifetime and polling
                // options from the device configuration and may also set a fixed resubscription
                // time.
                if (RegisterPropertyForCov(propAndObj.Item2, propAndObj.Item1.PropertyId, deviceConfig))
                {
                    Logger.Log(identifier + " successfully registered." + identifier, LogLevel.Debug);
                    return true;
                }
            }

            Logger.Log("COV registration for " + identifier + " failed!" + identifier, LogLevel.Debug);

            return false;
        }

        /// <summary>
        /// DeRegister a property for cov datapoint
        /// </summary>
        /// <param name="identifier">identifier consisting of object-id and property-id</param>
        public bool DeregisterPropertyForCov(string identifier)
        {
            string[] strIds = identifier.Split(';');

            // Resolves the property through the same three-segment lookup and unregisters it;
            // returns false when the device, object or property is unknown.
            Tuple<BACnetProperty, BACnetObject> propAndObj = GetPropertyAndObjectForPropertyId(identifier);
            return propAndObj != null ? UnregisterPropertyFromCov(propAndObj.Item2, propAndObj.Item1) : false;
        }

        /// <summary>
        /// Set the fix renew time for cov datapoints
        /// </summary>
        /// <param name="deviceIdentifier"></param>
        /// <param name="hour"></param>
        /// <param name="minute"></param>
        /// <param name="second"></param>
        public bool SetFixCovTime(string deviceIdentifier, int hour, int minute, int second)
        {
            // Looks for the device in three places in turn: the exchange models, the found
            // devices, and finally a targeted search. Negative hour, minute or second values wrap
            // when cast to uint, for example -1 becomes 4294967295.
            BACnetDeviceModel model = _objects.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceIdentifier));
            bool ret = false;

            if (model == null)
            {
                BACnetDeviceInstance device = FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceIdentifier));
                if (device == null)
                {
                    // Only identifiers of the form "{...,number}" yield an instance number; others
                    // skip the search and the method returns false unless the device turns up
                    // otherwise.
                    uint? instNr = GetDeviceInstanceNrFromIdentifier(deviceIdentifier);
                    if (instNr != null)
                    {
                        _ = StartSearchDevice(instNr.Value);
                        // Blocks the calling thread for five seconds while answers arrive on the
                        // factory's event; StopSearch afterwards detaches the received-device
                        // handler, ending any other search that was running too.
                        Thread.Sleep(5000);
                        StopSearch();
                    }
                    device = FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceIdentifier));
                }

                if (device != null)
                    ret = device.SetFixSubscribeCovTime((uint)hour, (uint)minute, (uint)second);
            }
            else
            {
                ret = model.SetFixSubscribeCovTime((uint)hour, (uint)minute, (uint)second);
            }

            return ret;
        }

        /// <summary>
        /// Reconfigures the factory's device address binding cache; every option is fixed here
        /// except whether Who-Is requests go out as global broadcasts, which follows the argument.
        /// </summary>
        public bool SetAllowWhoisAsGlobalBroadcast(bool set)
        {
            uint refreshIamCache = 500;      // time in minutes to refresh the Iam cache - OPTIONAL
            uint whoIsInterval = 5;          // sec interval between Whois retries - OPTIONAL
            uint whoIsRetries = 5;           // number of Whois retries - OPTIONAL
            uint whoIsMaxPending = 20;       // Maximum pending WhoIs packets. - OPTIONAL
            bool bPrefillCache = false;
            bool bAllowUnicastIams = false;  // Allows unicast I-Ams

            bool bUseGlobalBcastWhoIs = set;

            // A false return is only logged at Debug level with the full parameter set and passed
            // back to the caller; nothing is retried.
            bool ret = BACnetObjectFactory.SetDeviceAddressBindingsCacheOptions(refreshIamCache, whoIsInterval, whoIsRetries, whoIsMaxPending, bPrefillCache, bAllowUnicastIams, bUseGlobalBcastWhoIs);

            if (!ret)
            {
                string message = string.Format("SetDeviceAddressBindingsCacheOptions returned false! Parameters:" + Environment.NewLine +
                                               "refreshIamCache = {0}" + Environment.NewLine +
                                               "whoIsInterval = {1}" + Environment.NewLine +
                                               "whoIsRetries = {2}" + Environment.NewLine +
                                               "whoIsMaxPending = {3}" + Environment.NewLine +
                                               "bPrefillCache = {4}" + Environment.NewLine +
                                               "bAllowUnicastIams = {5}" + Environment.NewLine +
                                               "bUseGlobalBcastWhoIs = {6}" + Environment.NewLine, refreshIamCache, whoIsInterval, whoIsRetries, whoIsMaxPending, bPrefillCache, bAllowUnicastIams, bUseGlobalBcastWhoIs);

                Logger.Log(message, LogLevel.Debug);
            }

            return ret;
        }

        /// <summary>
        /// Delete the fix renew time for cov datapoints
        /// </summary>
        /// <param name="deviceIdentifier">device identifier</param>
        public bool DeleteFixCovTime(string deviceIdentifier)
        {
            // Uses the same three-step lookup as SetFixCovTime, including the blocking five-second
            // targeted search, before deleting the fixed COV subscription time.
            BACnetDeviceModel model = _objects.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceIdentifier));
            bool ret = false;

            if (model == null)
            {
                BACnetDeviceInstance device = FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceIdentifier));
                if (device == null)
                {
                    uint? instNr = GetDeviceInstanceNrFromIdentifier(deviceIdentifier);
                    if (instNr != null)
                    {
                        _ = StartSearchDevice(instNr.Value);
                        Thread.Sleep(5000);
                        StopSearch();
                    }
                    device = FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceIdentifier));
                }

                if (device != null)
                    ret = device.DeleteFixSubscribeCovTime();
            }
            else
            {
                ret = model.DeleteFixSubscribeCovTime();
            }

            return ret;
        }

        /// <summary>
        /// Gets the bacnet standard property names for given bacnet object model
        /// </summary>
        public List<string> GetStandardPropertiesForObject(BACnetObjectModel objModel)
        {
            // Produces the enum names of the standard properties the object model knows for its
            // object type; no device is contacted.
            return objModel.GetStandardProperties().Select(p => p.ToString()).ToList();
        }

        /// <summary>
        /// Gets the bacnet standard properties names for given bacnet object model that are writable
        /// </summary>
        public List<string> GetWritableStandardPropertiesForObject(BACnetObjectModel objModel)
        {
            // Collects the property ids listed for this object type in
            // _objects.WriteOnlyProperties and returns the standard properties minus those, as
            // enum names.
            var writeonly = _objects.WriteOnlyProperties.Where(x => x.Key.Equals(objModel.Object.ObjectType.EnumValue)).Select(x => x.Value);
            return objModel.GetStandardProperties().Where(p => !writeonly.Contains(p)).Select(p => p.ToString()).ToList();
        }

        public override void CreateStandardPattern(WindowsGatewaySettings settings)
        {
            // Patterns are generated only when at least one of the two pattern lists is empty;
            // when both already have entries the settings are left untouched.
            if (settings.DataValueConfigurationPatterns.Count > 0 && settings.ObjectConfigurationPatterns.Count > 0)
                return;

            uint instcnt = 1;

            // One throwaway object per object-type enum value is built purely to ask for its
            // standard properties; instance numbers count up from 1 and the object's name is its
            // id string, and nothing is sent to the network.
            foreach (eBACnetObjectType objtype in Enum.GetValues(typeof(eBACnetObjectType)))
            {
                BACnetObjectType type = new BACnetObjectType() { EnumValue = objtype };
                BACnetObjectId id = new BACnetObjectId(type, instcnt);
                BACnetObject obj = new BACnetObject(id, new BACnetString() { Value = id.ToString() });
                BACnetObjectModel model = new BACnetObjectModel() { Object = obj };

                List<string> properties = GetStandardPropertiesForObject(model);
                List<string> writeables = GetWritableStandardPropertiesForObject(model);

                settings.CreatePattern(type.EnumValue.ToString(), properties, writeables, EWindowsGatewayProtocol.BACnetClient.ToString());

                instcnt++;
            }

            // Marks the settings as changed and writes them straight to the settings file, so the
            // generated patterns persist even if the caller saves nothing.
            settings.Changed = true;
            WindowsGatewaySettings.Serialize(settings, WindowsGatewaySettings.SettingsFile);
        }

        public List<KeyValuePair<string, List<string>>> GetAllStandardProperties()
        {
            List<KeyValuePair<string, List<string>>> prTypes = new List<KeyValuePair<string, List<string>>>();

            // Builds, for every object type, a pair of the type's enum name and its standard
            // property names, with throwaway objects numbered from 0. The list follows enum value
            // order unless the sort setting asks for ordering by name.
            uint instcnt = 0;

            foreach (eBACnetObjectType objtype in Enum.GetValues(typeof(eBACnetObjectType)))
            {
                BACnetObjectType type = new BACnetObjectType() { EnumValue = objtype };
                BACnetObjectId id = new BACnetObjectId(type, instcnt);
                BACnetObject obj = new BACnetObject(id, new BACnetString() { Value = id.ToString() });
                BACnetObjectModel model = new BACnetObjectModel() { Object = obj };

                List<string> properties = GetStandardPropertiesForObject(model);

                KeyValuePair<string, List<string>> kvp = new KeyValuePair<string, List<string>>(type.EnumValue.ToString(), properties);

                instcnt++;
                prTypes.Add(kvp);
            }

            if (WindowsGateway.Settings.SortOrder == ESortOrder.Name)
            {
                prTypes = prTypes.OrderBy(x => x.Key).ToList();
            }

            return prTypes;
        }

        /// <summary>
        /// Get the found devices with a description
        /// </summary>
        public List<KeyValuePair<string, string>> GetFoundDevicesWithDescription(uint? from, uint? to, bool storeInOfflineDatabase)
        {
            // Describes each found device by instance number, or as "instance (object name)" once
            // its device object is loaded. When both bounds are given, devices outside the
            // inclusive range are skipped: with from 100 and to 200, instance 250 is left out,
            // while 100 and 200 are kept.
            var setList = new List<KeyValuePair<string, string>>();
            string desc;

            foreach (var dev in FoundDevices)
            {
                if (from != null && to != null)
                {
                    if (dev.InstNumber < from || dev.InstNumber > to)
                        continue;
                }

                desc = dev.InstNumber.ToString();

                bool deviceObjectLoaded = true;
                // The device object is loaded on demand only when the device has no objects or
                // lacks a device-type object; if loading fails the plain instance number remains
                // the description.
                if (dev.Objects.Count <= 0 || dev.Objects.Any(o => o.Key.Type == (BACnetObjectType)eBACnetObjectType.OBJECT_DEVICE) == false)
                    deviceObjectLoaded = dev.LoadDeviceObject();

                if (deviceObjectLoaded)
                {
                    var meDev = dev[dev.DeviceObjectId] as BACnetDevice;
                    if (meDev != null)
                        desc = string.Format("{0} ({1})", meDev.ObjectId.InstNumber, meDev.ObjectName);
                }

                setList.Add(new KeyValuePair<string, string>(dev.DeviceObjectId.ToString(), desc));
            }

            // Optionally records the listed devices in the offline catalogue and saves it to disk
            // at once.
            if (storeInOfflineDatabase)
            {
                UpdateOfflineDevices(setList);
                SaveNetworkInformation();
            }
            return setList;
        }

        public BACnetDeviceModel GetDeviceModel(string identifier)
        {
            // Matches on the configured identifier string, so it finds models even before their
            // device has been discovered; returns null for an unknown identifier.
            var model = _objects.Devices.FirstOrDefault(d => d.Identifier.Equals(identifier));
            return model;
        }

        public List<KeyValuePair<string, string>> GetDeviceErrors()
        {
            List<KeyValuePair<string, string>> errors = new List<KeyValuePair<string, string>>();
            foreach (BACnetDeviceModel model in _objects.Devices)
            {
                // Both Error and Undefined states are reported, each paired with the model's state
                // message, which may be null.
                if (model.State == EDeviceState.Error || model.State == EDeviceState.Undefined)
                    errors.Add(new KeyValuePair<string, string>(model.Identifier, model.StateMessage));
            }

            return errors;
        }

        public void SetDeviceSearchOptions(bool enable, bool permanent, int interval, int length)
        {
            // Any running search is stopped first. Permanent mode searches once for each lost
            // instance right away and sets no timer; timed mode needs interval and length above
            // zero and otherwise does nothing.
            StopSearch();
            if (enable)
            {
                if (permanent)
                {
                    foreach (uint nr in _lostDeviceInstNrs)
                        StartSearchDevice(nr);
                }
                else if (!permanent && interval > 0 && length > 0)
                {
                    _deviceSearchLength = length;
                    // Interval is given in minutes: 10 gives 600,000 ms. System.Timers.Timer
                    // repeats by default, so the handler fires every interval until the timer is
                    // stopped.
                    _deviceSearchTimer = new Timer(interval * 60 * 1000);
                    _deviceSearchTimer.Elapsed += DeviceSearchTimer_Elapsed;
                    _deviceSearchTimer.Start();
                }
            }
        }

        public void EnableEventCache()
        {
            // From now on each received event notification is also kept in the cache until
            // GetEventCache collects it.
            _eventCacheActive = true;
        }
        public void DisableEventCache()
        {
            // Turning the cache off also discards every collected but not yet fetched notification
            // by replacing the list.
            _eventCacheActive = false;
            _eventCache = new List<WindowsGatewayNotification>();
        }
        public List<WindowsGatewayNotification> GetEventCache()
        {
            // Takes a snapshot of the cache and clears it, so each notification is handed out only
            // once; the caller receives a separate list.
            lock (_eventCache)
            {
                List<WindowsGatewayNotification> cache = new List<WindowsGatewayNotification>(_eventCache);
                _eventCache.Clear();
                return cache.ToList();
            }
        }

        #endregion Public Methods

        #region Protected Methods

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Keys are device model instances; the first call for a device inserts 0 and then
        /// increments, giving 1.
        /// </summary>
        public void AddDeviceError(BACnetDeviceModel device)
        {
            if (!_deviceErrors.ContainsKey(device))
                _deviceErrors.Add(device, 0);

            _deviceErrors[device]++;
        }

        /// <summary>
        /// Create a datavalue from a device configuration item. Objects and properties need to be read from the devices.
        /// </summary>
        /// <param name="deviceConfigs">Device configuration items.</param>
        public List<DataValueDescription> CreateDataValues(List<DeviceConfiguration> deviceConfigs)
        {
            // For each device configuration, resolves the device, its objects and their
            // properties, and creates a lookup entry plus conversion rules for every configured
            // data value whose property exists. Devices that are not found are recorded as lost
            // and skipped; errors inside one device are logged and processing moves on to the next
            // device.
            var newDataValues = new List<DataValueDescription>();

            foreach (DeviceConfiguration deviceConfig in deviceConfigs)
            {
                BACnetDeviceInstance device = GetDeviceFromNetworkPool(deviceConfig.Identifier);
                if (device == null)
                {
                    // Remembers the instance number so the search timer, permanent search mode and
                    // the received-device handler can bring the device back later.
                    uint? instNr = GetDeviceInstanceNrFromIdentifier(deviceConfig.Identifier);
                    if (instNr != null)
                        _lostDeviceInstNrs.Add(instNr.Value);

                    string msg = string.Format("Device {0} nicht gefunden", deviceConfig.Identifier);
                    // Only a device that already has an exchange model is marked as Error and
                    // counted; the log message is written in either case.
                    BACnetDeviceModel model = GetDeviceModel(deviceConfig.Identifier);
                    if (model != null)
                    {
                        model.State = EDeviceState.Error;
                        model.StateMessage = msg;
                        AddDeviceError(model);
                    }

                    Logger?.Log(msg, LogLevel.Debug);

                    continue;
                }

                // GetObjectList may use cached objects here; a null result makes the list
                // conversion throw, which the catch below logs before moving on to the next
                // device.
                try
                {
                    WindowsGateway.GlobalProgressInformation = string.Format("Reading objects from device {0} ...", deviceConfig.Identifier);

                    // get all objects from network
                    List<BACnetObject> objects = GetObjectList(device).ToList();

                    int cntObj = 0;

                    //for each object configuration (only configured in configuration file)
                    foreach (ObjectConfiguration objectCfg in deviceConfig.Objects)
                    {
                        // Matches the configured "device;object" identifier on its object segment
                        // only.
                        BACnetObject bacNetObj = GetCorrespondingObject(objects, objectCfg);
                        if (bacNetObj != null)
                        {
                            // The progress counter is shown before it is incremented, so the first
                            // object reads 0 out of the configured count.
                            WindowsGateway.GlobalProgressInformation = string.Format("Reading properties from object {0} ({1}/{2})", objectCfg.Identifier, cntObj, deviceConfig.Objects.Count);

                            // get all properties from bac net
                            List<BACnetProperty> props = ReadProperties(bacNetObj, deviceConfig.Identifier);

                            cntObj++;

                            //for each data value configuration (only configured in configuration file)
                            foreach (DataValueConfiguration dataValueCfg in objectCfg.DataValues)
                            {
                                // The property is matched by the third segment of the data value
                                // identifier; when the read returned null, or the device lacks the
                                // property, the data value is silently skipped.
                                BACnetProperty prop = GetCorrespondingProperty(props, dataValueCfg);
                                if (prop != null)
                                {
                                    DataValueDescription dataValue = AddDataValueLookup(dataValueCfg);

                                    newDataValues.Add(dataValue);
                                    // The channel builds the conversion rules that map this source
                                    // value to its destinations.
                                    _channel.CreateConversionRules(dataValue, dataValueCfg);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger?.Log(ex.ToString(), LogLevel.Error);
                }
            }

            // Progress text is cleared once all devices are processed, including after errors.
            WindowsGateway.GlobalProgressInformation = string.Empty;

            return newDataValues;
        }

        public List<KeyValuePair<string, string>> GetStatusFlags(List<string> identifiers)
        {
            // Each identifier is "device;object" and is compared against every device model's
            // identifier joined with its objects' ids; one pair is added per matching model, and
            // unmatched identifiers are left out of the result.
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

            foreach (var id in identifiers)
            {
                foreach (var devModel in _objects.Devices)
                {
                    BACnetObjectModel objModel = devModel.Objects.FirstOrDefault(o => o.Object != null
                        && id.Equals(devModel.Identifier + ";" + o.Object.ObjectId.ToString()));
                    if (objModel != null)
                        result.Add(new KeyValuePair<string, string>(id, objModel.StatusFlags));
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves "device;object;property", converts newValue to the property's data type and
        /// writes it with a priority. Returns false with a message in errors when any step throws;
        /// returns false with errors empty when the identifier resolves to nothing; returns true
        /// otherwise, including branches that write nothing.
        /// </summary>
        public bool WriteProperty(string identifier, object newValue, out string errors, int writePriority = 0)
        {
            var meObj = GetPropertyAndObjectForPropertyId(identifier);
            errors = string.Empty;

            if (meObj != null)
            {
                var property = meObj.Item1;
                var obj = meObj.Item2;
                try
                {

                    //dvsettings need to match property, that it can be written
                    DataValueConfigurationPattern dsSetting = WindowsGateway.Settings.DataValueConfigurationPatterns
                        .FirstOrDefault(p => p.DataValueType.Equals(property.PropertyId.EnumValue.ToString()));
                    // An explicit priority above zero wins; otherwise the WritePriority of the
                    // first pattern whose DataValueType equals the property id's enum name is cast
                    // to eBACnetPriorityLevel.
                    var priority = (eBACnetPriorityLevel)(writePriority > 0 ? writePriority : dsSetting?.WritePriority);

                    // Multistate value objects accept only unsigned-integer properties here; any
                    // other data type on such an object writes nothing and the method still
                    // returns true.
                    if (obj.ObjectType.EnumValue == eBACnetObjectType.OBJECT_MULTISTATE_VALUE)
                    {
                        if (property.DataType.EnumValue == eBACnetDataType.BACNET_UNSIGNED_INTEGER)
                        {
                            uint newIntValue = Convert.ToUInt32(newValue);

                            var buffer = new BACnetPropertyContents();
                            buffer = buffer.SetContent((object)newIntValue, property.DataType, 1);

                            // A rejected write raises ApplicationException with the object's last
                            // error text, which the catch turns into the errors message and a
                            // false result.
                            if (!obj.WriteProperty(priority, property.PropertyId, buffer, BACnetConstants.ArrayVoidIndex, GetApduWaitTurns(), null))
                            {
                                throw new ApplicationException(obj.LastError.ToString());
                            }
                        }
                    }
                    else
                    {
                        // A real value is converted to float up front; a float then skips all the
                        // string and double conversions below and reaches the final generic
                        // WriteProperty unchanged, so 21.5 as a double is written as 21.5f.
                        if (property.DataType.EnumValue == eBACnetDataType.BACNET_REAL)
                            newValue = Convert.ToSingle(newValue);

                        // Character strings are wrapped into BACnetString; a non-string input
                        // fails the cast and is reported as "Invalid input value".
                        if (property.DataType.EnumValue == eBACnetDataType.BACNET_CHARACTER_STRING)
                        {
                            var contents = new BACnetPropertyContents();
                            var newString = new BACnetString() { Value = (string)newValue };
                            contents = contents.SetContent(newString, property.DataType, 1);

                            if (!obj.WriteProperty(priority, property.PropertyId, contents, BACnetConstants.ArrayVoidIndex, GetApduWaitTurns(), null))
                            {
                                throw new ApplicationException(obj.LastError.ToString());
                            }
                        }
                        else if (property.DataType.EnumValue == eBACnetDataType.BACNET_OCTET_STRING)
                        {
                            var contents = new BACnetPropertyContents();
                            BACnetOctetString newOctetString;
                            // The text must parse as an octet string; when it does not, nothing is
                            // written and the method still returns true.
                            if (BACnetOctetString.TryParse((string)newValue, out newOctetString))
                            {
                                contents = contents.SetContent(newOctetString, property.DataType, 1);

                                if (!obj.WriteProperty(priority, property.PropertyId, contents, BACnetConstants.ArrayVoidIndex, GetApduWaitTurns(), null))
                                {
                                    throw new ApplicationException(obj.LastError.ToString());
                                }
                            }
                        }
                        else if (property.DataType.EnumValue == eBACnetDataType.BACNET_BIT_STRING)
                        {
                            var contents = new BACnetPropertyContents();
                            BACnetBitString newBitString;
                            // Bit strings follow the same rule: text that does not parse leaves
                            // the property unwritten, without an error.
                            if (BACnetBitString.TryParse((string)newValue, out newBitString))
                            {
                                contents = contents.SetContent(newBitString, property.DataType, 1);

                                if (!obj.WriteProperty(priority, property.PropertyId, contents, BACnetConstants.ArrayVoidIndex, GetApduWaitTurns(), null))
                                {
                                    throw new ApplicationException(obj.LastError.ToString());
                                }
                            }
                        }
                        else if (property.DataType.EnumValue == eBACnetDataType.BACNET_DATE)
                        {
                            // Dates are split on commas and hyphens into exactly four fields:
                            // field 1 is the day, field 2 a month name parsed as eBACnetMonth,
                            // field 3 the year, and field 0 is not used. Any other field count
                            // writes nothing.
                            string[] strDate = ((string)newValue).Split(new char[] { ',', '-' });
                            if (strDate.Length == 4)
                            {
                                int day = Convert.ToInt32(strDate[1]);
                                int mon = (int)Enum.Parse(typeof(eBACnetMonth), strDate[2]);
                                int year = Convert.ToInt32(strDate[3]);

                                DateTime dt = new DateTime(year, mon, day);

                                var date = new BACnetDate(dt);
                                var contents = new BACnetPropertyContents();
                                contents = contents.SetContent(date, property.DataType, 1);

                                if (!obj.WriteProperty(priority, property.PropertyId, contents, BACnetConstants.ArrayVoidIndex, GetApduWaitTurns(), null))
                                {
                                    throw new ApplicationException(obj.LastError.ToString());
                                }
                            }
                        }
                        else if (property.DataType.EnumValue == eBACnetDataType.BACNET_TIME)
                        {
                            // Times are split on colons and dots into hours, minutes, seconds and
                            // hundredths; "08:30:15.25" gives 8:30:15 plus 25 × 10 = 250 ms. The
                            // date part of 1/1/0001 is a placeholder for the time value.
                            string[] strTime = ((string)newValue).Split(new char[] { ':', '.' });
                            if (strTime.Length == 4)
                            {
                                int hour = Convert.ToInt32(strTime[0]);
                                int min = Convert.ToInt32(strTime[1]);
                                int sec = Convert.ToInt32(strTime[2]);
                                int cent = Convert.ToInt32(strTime[3]) * 10;

                                DateTime dt = new DateTime(1, 1, 1, hour, min, sec, cent);

                                var time = new BACnetTime(dt);
                                var contents = new BACnetPropertyContents();
                                contents = contents.SetContent(time, property.DataType, 1);

                                if (!obj.WriteProperty(priority, property.PropertyId, contents, BACnetConstants.ArrayVoidIndex, GetApduWaitTurns(), null))
                                {
                                    throw new ApplicationException(obj.LastError.ToString());
                                }
                            }
                        }
                        else
                        {
                            // Generic path: string or double input is parsed according to the
                            // property's data type, boolean input is mapped for enumerated
                            // properties, and any other input type is passed to the write
                            // unchanged.
                            if (newValue.GetType() == typeof(string) || newValue.GetType() == typeof(double))
                            {
                                string strValue = newValue.ToString();

                                //value types
                                if (property.DataType.EnumValue == eBACnetDataType.BACNET_ENUMERATED)
                                {
                                    // Enumerated values accept the display forms "[1,On]" and
                                    // "[0,Off]"; anything else must parse as an integer, so "3"
                                    // gives 3 while "2.5" throws FormatException and becomes the
                                    // error message.
                                    switch (strValue)
                                    {
                                        case "[1,On]":
                                            newValue = 1;
                                            break;

                                        case "[0,Off]":
                                            newValue = 0;
                                            break;

                                        default:
                                            newValue = Convert.ToInt32(strValue);
                                            break;
                                    }
                                }
                                else if (property.DataType.EnumValue == eBACnetDataType.BACNET_SIGNED_INTEGER)
                                {
                                    newValue = Convert.ToInt32(strValue);
                                }
                                else if (property.DataType.EnumValue == eBACnetDataType.BACNET_UNSIGNED_INTEGER)
                                {
                                    newValue = Convert.ToUInt32(strValue);
                                }
                                else if (property.DataType.EnumValue == eBACnetDataType.BACNET_DOUBLE)
                                {
                                    // Double and real parsing uses the invariant culture, so
                                    // "21.5" reads as twenty-one and a half whatever the machine's
                                    // locale.
                                    newValue = Convert.ToDouble(strValue, CultureInfo.InvariantCulture);
                                }
                                else if (property.DataType.EnumValue == eBACnetDataType.BACNET_REAL)
                                {
                                    newValue = Convert.ToSingle(strValue, CultureInfo.InvariantCulture);
                                }
                                else if (property.DataType.EnumValue == eBACnetDataType.BACNET_CHARACTER_STRING)
                                {
                                }
                                else
                                {
                                    // Any other data type with string or double input is refused
                                    // with an error instead of being sent as text.
                                    throw new ApplicationException("Datatype not supported for writing.");
                                }
                            }
                            else if (newValue.GetType() == typeof(bool))
                            {
                                if (property.DataType.EnumValue == eBACnetDataType.BACNET_ENUMERATED)
                                {
                                    switch (newValue)
                                    {
                                        // Booleans written to enumerated properties become 1 or 0,
                                        // matching the On/Off mapping for text input above.
                                        case true: newValue = 1; break;
                                        case false: newValue = 0; break;
                                    }
                                }
                            }

                            // This overload takes the raw value with the property's data type and
                            // the factory encodes it.
                            if (!obj.WriteProperty(priority, property.PropertyId, newValue, property.DataType, GetApduWaitTurns(), null))
                            {
                                throw new ApplicationException(obj.LastError.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed cast anywhere in the conversions is reported as a generic
                    // invalid-input message; other exceptions pass their own message through.
                    string err = ex.Message;
                    if (ex is InvalidCastException)
                        err = "Invalid input value";

                    errors = "Error writing Property: " + err;
                    return false;
                }
            }

            // True when the identifier resolved and no step threw; false when it did not resolve.
            return meObj != null;
        }

        public bool ExportEDEFile(string filepath, ProtocolConfiguration protocolConfig, List<string> deviceIDs, out string errors)
        {
            errors = string.Empty;

            // A missing protocol configuration returns false with errors left empty and no file
            // written.
            if (protocolConfig == null)
                return false;

            var edeExport = new EDEExport(Logger, _channel.ConfigFile, WindowsGateway.Settings.CSVSeparator);
            try
            {
                // Only devices whose identifiers are in deviceIDs are exported, with the CSV
                // separator taken from the gateway settings.
                return edeExport.WriteExportFile(filepath,
                    protocolConfig.Devices.Where(d => deviceIDs.Contains(d.Identifier)), out errors);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString(), LogLevel.Error);
            }

            return false;
        }

        public List<DeviceConfiguration> ImportEDEFile(string filePath, List<ObjectConfigurationPattern> objPatterns,
            List<DataValueConfigurationPattern> dvPatterns, out string errors)
        {
            errors = string.Empty;
            try
            {
                // Reads device configurations from the EDE file and then adds default data values
                // from the object patterns. Any exception is logged, its message goes to errors
                // and null is returned.
                EDEImport edeImport = new EDEImport(Logger);
                List<DeviceConfiguration> devConfigs = edeImport.ReadEDEFile(filePath, WindowsGateway.Settings.CSVSeparator, out errors);
                List<KeyValuePair<string, List<string>>> propTypes = GetAllStandardProperties();

                //extend configuration with default dvs
                foreach (var dev in devConfigs)
                {
                    foreach (var obj in dev.Objects)
                    {
                        // The object identifier's second segment is expected as "{Type,instance}":
                        // "{Device,100}" splits to "{Device", the braces are trimmed and "Device"
                        // is replaced by the device object type's enum name so it matches the
                        // pattern keys.
                        var objIdStrings = obj.Identifier.Split(';');
                        var objTypeStrings = objIdStrings[1].Split(',');
                        var typeStr = objTypeStrings[0].Trim(new char[] { '{', '}' }).Replace("Device", eBACnetObjectType.OBJECT_DEVICE.ToString());

                        var pattern = objPatterns.FirstOrDefault(p => p.ObjectType.Equals(typeStr));
                        var propType = propTypes.FirstOrDefault(s => s.Key.Equals(typeStr));

                        // Each standard property of the type that the object pattern lists as a
                        // data value type becomes a Variant data value "objectId;property" whose
                        // only destination is itself.
                        foreach (var prop in propType.Value)
                        {
                            if (pattern != null && pattern.DataValueTypes.Contains(prop))
                            {
                                DataValueConfiguration newDV = new DataValueConfiguration();
                                newDV.Identifier = obj.Identifier + ";" + prop;
                                newDV.DataType = EWindowsGatewayDataType.Variant;
                                newDV.DestinationDataValueIdentifiers.Add(newDV.Identifier);
                                obj.DataValues.Add(newDV);
                            }
                        }
                    }

                    // Objects that received no data values are dropped; the loop runs backwards so
                    // removing an item does not shift the indexes still to be visited.
                    for (int i = dev.Objects.Count - 1; i >= 0; i--)
                    {
                        var obj = dev.Objects[i];
                        if (obj.DataValues.Count == 0)
                            dev.Objects.Remove(obj);
                    }
                }

                return devConfigs;
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.ToString(), LogLevel.Error);
                errors = ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Gets the device instance number from a device identifier
        /// </summary>
        private uint? GetDeviceInstanceNrFromIdentifier(string deviceIdentifier)
        {
            // Expects "{Device,1234}": splitting on the comma gives "{Device" and "1234}", the
            // closing brace is trimmed and 1234 is returned. Any other comma count returns null,
            // and a non-numeric part is logged and also returns null.
            string[] strParts = deviceIdentifier.Split(',');

            if (strParts.Length == 2)
            {
                try
                {
                    string strInstNr = strParts[1].TrimEnd('}');
                    uint instNr = Convert.ToUInt32(strInstNr);
                    return instNr;
                }
                catch (Exception ex)
                {
                    Logger.Log("Error in GetDeviceInstanceNrFromIdentifier: " + ex.ToString(), LogLevel.Error);
                }
            }

            return null;
        }

        /// <summary>
        /// Get bacnet property for a propertyid from a registered bacnet object
        /// </summary>
        /// <param name="identifier">identifier consisting of objectid and propertyid</param>
        private Tuple<BACnetProperty, BACnetObject> GetPropertyAndObjectForPropertyId(string identifier)
        {
            // Fewer than three segments throw ApplicationException; extra segments are ignored.
            // The device must have a discovered device object, since it is matched by its live
            // DeviceObjectId.
            string[] strIDs = identifier.Split(';');

            if (strIDs.Length < 3) throw new ApplicationException("Identifier must contain 3 Elements");

            //Find the device model
            BACnetDeviceModel devModel = _objects.Devices.FirstOrDefault(d => d.Object != null && d.Object.DeviceObjectId.ToString().Equals(strIDs[0]));
            // When the object's property cache is empty, all properties are read from the device
            // with renew before searching, so the first lookup of an object may cause network
            // traffic and block.
            if (devModel != null)
            {
                //Find the object model
                BACnetObjectModel objModel = devModel.Objects.FirstOrDefault(o => o.Object != null && o.Object.ObjectId.ToString().Equals(strIDs[1]));
                if (objModel != null)
                {
                    //Find the property model
                    if (objModel.Properties == null || objModel.Properties.Count == 0)
                        ReadProperties(objModel.Object, devModel.Identifier, true);
                    // The property is matched by PropertyId.ToString() against the third segment;
                    // returns null when any level is missing.
                    BACnetPropertyModel propModel = objModel.Properties?.FirstOrDefault(p => p.Object != null
                        && p.Object.PropertyId.ToString().Equals(strIDs[2]));
                    if (propModel != null)
                        return new Tuple<BACnetProperty, BACnetObject>(propModel.Object, objModel.Object);
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the new value of the datavalue associated with the bac net property.
        /// </summary>
        /// <param name="property">Bac net property.</param>
        /// <param name="dataValueIdentifier">Identifier of the datavalue.</param>
        private object SetNewValue(BACnetProperty property, string dataValueIdentifier, BACnetObject obj = null)
        {
            // Converts a received property into a plain value and stores it as the present value
            // of its lookup entry. Returns the stored value, or null when the property is null, no
            // lookup entry exists, no object is available or the conversion fails.
            if (property == null)
                return null;

            //Find the associated configuration item
            var dataValue = _dataValueLookup.FirstOrDefault(v => v.Identifier.Equals(dataValueIdentifier));

            var ids = dataValueIdentifier.Split(';');
            // String.Split yields at least one element, so the device part is always examined: any
            // received value, even one without a lookup entry, sets a known exchange device back
            // to Good and clears its message.
            if (ids.Length > 0)
            {
                string devInstNr = ids[0];
                var devModel = GetDeviceModel(devInstNr);
                if (devModel != null)
                {
                    devModel.State = EDeviceState.Good;
                    devModel.StateMessage = null;
                }
            }

            if (dataValue != null)
            {
                object bacnetValue;
                bool success = false;
                // The property's own object is preferred; the parameter is the fallback, and the
                // COV callback passes null for it.
                BACnetObjectBase bacObj = property.Object != null ? property.Object : obj;

                if (bacObj == null)
                {
                    Logger?.Log("WindowsBACnetClient.SetNewValue: BACnetObjectBase = NULL for ID " + dataValueIdentifier, LogLevel.Debug);
                    return null;
                }

                switch (property.DataType.EnumValue)
                {
                    case (eBACnetDataType.BACNET_BOOLEAN):
                        {
                            success = property.PropertyContents.TryGetBoolean(out bool result);
                            bacnetValue = result;
                            break;
                        }
                    case (eBACnetDataType.BACNET_UNSIGNED_INTEGER):
                        {
                            success = property.PropertyContents.TryGetUnsigned(out uint result);
                            bacnetValue = result;
                            break;
                        }
                    case (eBACnetDataType.BACNET_SIGNED_INTEGER):
                        {
                            success = property.PropertyContents.TryGetSigned(out int result);
                            bacnetValue = result;
                            break;
                        }
                    case (eBACnetDataType.BACNET_REAL):
                        {
                            success = property.PropertyContents.TryGetReal(out float result);
                            bacnetValue = result;
                            break;
                        }
                    case (eBACnetDataType.BACNET_DOUBLE):
                        {
                            success = property.PropertyContents.TryGetDouble(out double result);
                            bacnetValue = result;
                            break;
                        }
                    case (eBACnetDataType.BACNET_ENUMERATED):
                        {
                            success = property.PropertyContents.TryGetEnumerated(out int result);
                            // A failed enumerated read falls back to 0, but success stays false so
                            // nothing is stored.
                            bacnetValue = success ? result : 0;

                            // Object-type values are rendered as enum names, and present values of
                            // access doors, load controls and life safety points or zones as their
                            // state names; other enumerated values stay numeric.
                            if (property.PropertyId.EnumValue == eBACnetPropertyId.PROP_OBJECT_TYPE)
                            {
                                bacnetValue = ((eBACnetObjectType)result).ToString();
                            }
                            else if (property.PropertyId.EnumValue == eBACnetPropertyId.PROP_PRESENT_VALUE)
                            {
                                if (bacObj != null)
                                {
                                    if (bacObj.ObjectType == eBACnetObjectType.OBJECT_ACCESS_DOOR)
                                        bacnetValue = ((eBACnetDoorValue)result).ToString();
                                    else if (bacObj.ObjectType == eBACnetObjectType.OBJECT_LOAD_CONTROL)
                                        bacnetValue = ((eBACnetShedState)result).ToString();
                                    else if (bacObj.ObjectType == eBACnetObjectType.OBJECT_LIFE_SAFETY_POINT || bacObj.ObjectType == eBACnetObjectType.OBJECT_LIFE_SAFETY_ZONE)
                                        bacnetValue = ((eBACnetLifeSafetyState)result).ToString();
                                }
                            }
                            break;
                        }
                    case eBACnetDataType.BACNET_BIT_STRING:
                        {
                            success = property.PropertyContents.TryGetBitString(out BACnetBitString btr);
                            bacnetValue = success ? btr.ToString() : null;
                            break;
                        }
                    case eBACnetDataType.BACNET_TIMESTAMP:
                        {
                            success = property.PropertyContents.TryGetTime(out BACnetTime result);
                            bacnetValue = success ?
                                new TimeSpan(0, result.Hour, result.Minute, result.Second, result.Hundredths / 10) : new TimeSpan();
                            break;
                        }
                    case eBACnetDataType.BACNET_DATE:
                        {
                            success = property.PropertyContents.TryGetDate(out BACnetDate result);
                            bacnetValue = success ? result.ToString() : string.Empty;
                            break;
                        }
                    case eBACnetDataType.BACNET_DATE_RANGE:
                        {
                            success = property.PropertyContents.TryGetDateRange(out BACnetDateRange result);
                            bacnetValue = success ? string.Format("{0} - {1}", result.Start?.ToString(), result.End?.ToString()) : string.Empty;
                            break;
                        }
                    case eBACnetDataType.BACNET_WEEK_N_DAY:
                        {
                            var buffer = property.PropertyContents.Buffer as List<object>;
                            //cast should work without problems!
                            bacnetValue = string.Empty;
                            foreach (BACnetDailySchedule matrix in buffer)
                            {
                                foreach (BACnetTimeValueObject tvo in matrix.Entries)
                                {
                                    bacnetValue += string.Format("[{0}: {1}]", tvo.Time.ToString(), tvo.Value.Buffer?.ToString());
                                }
                            }
                            success = true;
                            bacnetValue = 0;
                            break;
                        }
                    // Date-times are rendered as "date / time" when the buffer holds a
                    // BACnetDateTime; otherwise nothing is stored.
                    case eBACnetDataType.BACNET_DATETIME:
                        {
                            if (property.PropertyContents.Buffer is BACnetDateTime result)
                            {
                                bacnetValue = string.Format("{0} / {1}", result.Date, result.Time);
                                success = true;
                            }
                            else
                            {
                                bacnetValue = null;
                                success = false;
                            }
                            break;
                        }
                    // Character strings, octet strings and every type without its own case are
                    // rendered to text by BACnetObjectFactory.CreateEpics and count as successful.
                    case eBACnetDataType.BACNET_CHARACTER_STRING:
                    case eBACnetDataType.BACNET_OCTET_STRING:
                    default:
                        {
                            bacnetValue = BACnetObjectFactory.CreateEpics(property, 8192u);
                            success = true;
                            break;
                        }
                }

                if (success)
                {
                    // Each stored value gets state Undefined and marks the channel's communication
                    // as active.
                    dataValue.SetPresentValue(bacnetValue, EDataValueState.Undefined);
                    _channel.CommunicationActive = true;
                    return bacnetValue;
                }
            }
            return null;
        }

        /// <summary>
        /// Get the available objects for an device instance
        /// </summary>
        /// <param name="device">bacnet device</param>
        /// <returns></returns>
        private IEnumerable<BACnetObjectId> GetObjectIdList(BACnetDeviceInstance device)
        {
            if (device == null)
                return new List<BACnetObjectId>();

            // Lowers the shared factory timeout to 3000 ms for the object id read and restores the
            // previous value in finally, even when the read throws; any other request running
            // meanwhile also sees the shorter timeout.
            if (BACnetObjectFactory.IsConnected)
            {
                //time out for read all is shorter
                int time = BACnetObjectFactory.TimeOut;
                BACnetObjectFactory.TimeOut = 3000;
                try
                {
                    return device.ReadAllObjectIds();
                }
                finally
                {
                    BACnetObjectFactory.TimeOut = time;
                }
            }

            // Reached only when the factory is not connected; GetObjectList catches this exception
            // and returns null.
            throw new ApplicationException("BACnetObjectFactory not connected");
        }

        /// <summary>
        /// Removed a lookup from the lookup hashset
        /// Also stops receiving events
        /// </summary>
        /// <param name="dataValue">BacNetDataValue</param>
        /// <returns>True if lookup was removed</returns>
        private bool RemoveFromLookUp(DataValueDescription dataValue)
        {
            // Detaching the handler first means a removed entry no longer triggers writes; returns
            // whether the set actually held the entry.
            dataValue.DestinationValueChangedEvent -= DataValueDescription_DestinationValueChangedEvent;
            return _dataValueLookup.Remove(dataValue);
        }


        public bool RegisterPropertyForCov(BACnetObject bacNetObj, BACnetPropertyId propId, DeviceConfiguration deviceConfig)
        {
            // The callback is attached before registering so values that arrive during
            // registration are not lost; it is detached again if registration fails.
            bacNetObj.ReceivedDatapointValueCallback += OnReceivedDatapointValueCallback;

            // A missing setting passes null to Convert, which yields 0 for the lifetime and
            // interval and false for polling.
            uint subscribtionLifetime = Convert.ToUInt32(deviceConfig.DeviceSettings.FirstOrDefault(s => s.Key.Equals(DeviceSetting.BACnetClientCovResubscrInterval))?.Value);
            bool pollSubscribed = Convert.ToBoolean(deviceConfig.DeviceSettings.FirstOrDefault(s => s.Key.Equals(DeviceSetting.BACnetClientPoll))?.Value);
            uint pollInterval = Convert.ToUInt32(deviceConfig.DeviceSettings.FirstOrDefault(s => s.Key.Equals(DeviceSetting.BACnetClientPollInterval))?.Value);

            // Registers the property for COV with the configured lifetime and optional polling;
            // the subscription mode asks the factory to send an unsubscribe request when the
            // datapoint is unregistered.
            if (!bacNetObj.RegisterDatapoint(propId.EnumValue, BACnetConstants.ArrayVoidIndex, true,
                                                 subscribtionLifetime, pollSubscribed, pollInterval, 0, eBACnetClientSubscribeMode.SendUnsubscribeReq))
            {
                bacNetObj.ReceivedDatapointValueCallback -= OnReceivedDatapointValueCallback;
                return false;
            }

            // An optional fixed resubscription time "hh:mm:ss", for example "02:30:00", is applied
            // to the whole device as 2, 30, 0; malformed values are ignored, and a failed
            // SetFixCovTime is only logged, so the registration still returns true.
            DeviceSetting fixTimeSetting = deviceConfig.DeviceSettings.FirstOrDefault(s => s.Key.Equals(DeviceSetting.BACnetClientFixResubscrTime));
            if (fixTimeSetting != null)
            {
                string[] fixTime = fixTimeSetting.Value.ToString().Split(':');
                if (fixTime != null && fixTime.Length == 3)
                {
                    int hour = 0;
                    int min = 0;
                    int sec = 0;
                    if (int.TryParse(fixTime[0], out hour) && int.TryParse(fixTime[1], out min) && int.TryParse(fixTime[2], out sec))
                    {
                        if (!SetFixCovTime(deviceConfig.Identifier, hour, min, sec))
                        {
                            Logger.Log("Setting of first fixed COV subscribe failed for " + deviceConfig.Identifier, LogLevel.Normal);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// create an object identifier from a datavalue identifier
        /// </summary>
        /// <param name="dataValueIdentifier">the datavalue identifier to create an object identifier</param>
        /// <returns>object identifier</returns>
        private string GetCorrespondingObjectIdentifierFromDataValue(string dataValueIdentifier)
        {
            // Strips the property segment: "a;b;c" becomes "a;b". Blank input returns null without
            // logging, while any other segment count is logged and returns null.
            if (string.IsNullOrWhiteSpace(dataValueIdentifier)) return null;

            string[] strId = dataValueIdentifier.Split(';');
            if (strId.Length == 3)
            {
                return strId[0] + ";" + strId[1];
            }

            Logger?.Log("BACnetClient.GetCorrespondingObjectIdentifier: Wrong DataValue Identifier: " + dataValueIdentifier, LogLevel.Error);
            return null;
        }

        /// <summary>
        /// Find a property for a property configuration item.
        /// </summary>
        /// <param name="properties">List of bacnet properties.</param>
        /// <param name="propConfig">Configuration item containing the properties property id.</param>
        /// <returns>Bacnet property corresponding to the property id.</returns>
        private BACnetProperty GetCorrespondingProperty(List<BACnetProperty> properties, DataValueConfiguration propConfig)
        {
            // Needs exactly three segments and matches the third against PropertyId.ToString(); a
            // null identifier or property list returns null.
            string[] identifiers = propConfig.Identifier?.Split(';');

            if (identifiers?.Length == 3 && properties != null)
                return properties.FirstOrDefault(p => p.PropertyId.ToString().Equals(identifiers[2]));
            return null;
        }

        /// <summary>
        /// Find an object for an object configuration item.
        /// </summary>
        /// <param name="properties">List of bacnet objects.</param>
        /// <param name="objConfig">Configuration item containing the objects object id.</param>
        /// <returns>Bacnet object corresponding to the object id.</returns>
        private BACnetObject GetCorrespondingObject(List<BACnetObject> properties, ObjectConfiguration objConfig)
        {
            // Needs exactly two segments and compares only the object segment, so the device part
            // of the identifier does not take part in the match.
            string[] identifiers = objConfig.Identifier?.Split(';');

            return identifiers?.Length == 2
                ? properties?.FirstOrDefault(o => o.ObjectId.ToString().Equals(identifiers[1]))
                : null;
        }

        private int GetApduWaitTurns()
        {
            // Uses the settings of the channel's BACnet client source protocol when one exists and
            // the default APDU properties otherwise.
            ProtocolConfiguration bacnetConfig = null;
            if (_channel.ChannelConfiguration != null)
                bacnetConfig = _channel.ChannelConfiguration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
            BACnetApduProperties apduProperties = BACnetApduProperties.Default;

            if (bacnetConfig == null)
            {
            }
            else
            {
                apduProperties = GetApduSettings(bacnetConfig.ProtocolSettings);
            }

            // Timeout × (RetryCount + 2) / 100 in integer arithmetic: Timeout 3000 with 3 retries
            // gives 3000 × 5 / 100 = 150. The result is passed as wait turns to reads and writes
            // and used as a millisecond threshold in ReadSingleDataValue.
            return (int)((apduProperties.Timeout * (apduProperties.RetryCount + 2)) / 100);
        }

        private BACnetApduProperties GetApduSettings(List<ProtocolSetting> protSettings)
        {
            try
            {
                // Starts from the defaults and overrides each APDU value whose setting is present;
                // segmentation is given as an eBACnetSegmentation name.
                var bacnetApduProperties = BACnetApduProperties.Default;

                ProtocolSetting setting;
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.APDUSegmentTimeout));
                if (setting != null)
                    bacnetApduProperties.SegmentTimeout = Convert.ToUInt32(setting.Value);
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.APDUTimeout));
                if (setting != null)
                    bacnetApduProperties.Timeout = Convert.ToUInt32(setting.Value);
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.MaxAPDULength));
                if (setting != null)
                    bacnetApduProperties.MaxLength = Convert.ToUInt32(setting.Value);
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.MaxSegmentsAccepted));
                if (setting != null)
                    bacnetApduProperties.MaxSegments = Convert.ToUInt32(setting.Value);
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.NumberOfAPDURetries));
                if (setting != null)
                    bacnetApduProperties.RetryCount = Convert.ToUInt32(setting.Value);
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.SegmentationSupported));
                if (setting != null)
                    bacnetApduProperties.Segmentation = Convert.ToUInt32(Enum.Parse(typeof(eBACnetSegmentation), setting.Value.ToString()));
                setting = protSettings?.FirstOrDefault(s => s.Key.Equals(ProtocolSetting.WindowSize));
                if (setting != null)
                    bacnetApduProperties.WindowSize = Convert.ToUInt32(setting.Value);
                return bacnetApduProperties;
            }
            catch (Exception ex)
            {
                // Any conversion failure discards every override, including ones already applied,
                // and returns the defaults after logging.
                Logger?.Log("Error in GetApduSettings: " + Environment.NewLine + ex.ToString(), LogLevel.Error);
                return BACnetApduProperties.Default;
            }
        }

        #region Event Handling

        private void BACnetObjectFactory_ReceivedAlarm(object sender, BACnetReceivedAlarmEventArgs e)
        {
        }

        private void BACnetObjectFactory_ReceivedEventNotification(object sender, BACnetReceivedEventNotificationEventArgs e)
        {
            // Builds a notification for an alarm or event received from the network and hands it
            // to the channel, keeping a copy in the event cache when that is active.
            WindowsGatewayNotification notification = new WindowsGatewayNotification();
            // The identifier names device and object in braces, for example "{Device,100};{<object
            // type>,3}", which matches the identifier format parsed by
            // GetDeviceInstanceNrFromIdentifier.
            notification.DataValueIdentifier = "{Device," + e.DeviceId.ToString() + "};{" + e.ObjType.EnumValue.ToString() + "," + e.ObjInstNo.ToString() + "}";
            notification.Message = string.Format("BACnet {0}: FromState: {1}, Message: {2}, ToState = {3}, ProcessID = {4}",
                e.BacNetNotifyType, e.FromState, e.Message, e.ToState, e.ProcessId);
            notification.Timestamp = e.Timestamp.ToDateTime();
            notification.Priority = e.Priority;

            if (_eventCacheActive)
                _eventCache.Add(notification);

            // The channel passes the notification on to the other protocols; with a null channel
            // it is only cached.
            _channel?.DistributeNotification(notification);
        }

        private void Obj_ReceivedUnconfirmedCov(object sender, BACnetReceivedCovEventArgs e)
        {
        }


        /// <summary>
        /// Handles error messages which reach the binding.
        /// </summary>
        private void BACnetObjectFactory_ErrorReport(object sender, BACnetErrorReportEventArgs e)
        {
            // Every report is logged; only timeout errors for a device with an exchange model
            // change state.
            Logger?.Log(string.Format("BACnetError: {0}", e.Report), LogLevel.Debug);

            BACnetDeviceModel devModel = _objects.Devices.FirstOrDefault(d => d.Object != null && d.Object.DeviceObjectId.ToString().Equals(e.DeviceId.ToString()));
            // A timeout marks the device as Error, counts it, adds its instance number to the lost
            // list for re-searching, and marks every looked-up data value of its cached properties
            // as NotValid while keeping the last value.
            if (devModel != null && e.BACnetError.IsTimeoutError)
            {
                devModel.State = EDeviceState.Error;
                devModel.StateMessage = e.Message;
                AddDeviceError(devModel);
                _lostDeviceInstNrs.Add(e.DeviceId.InstNumber);

                foreach (var obj in devModel.Objects)
                {
                    foreach (var prop in obj.Properties)
                    {
                        var strId = string.Format("{0};{1};{2}", devModel.Identifier, obj.Object?.ObjectId.ToString(), prop.Object?.PropertyId.ToString());
                        var dataValue = _dataValueLookup.FirstOrDefault(d => d.Identifier.Equals(strId));
                        if (dataValue != null)
                            dataValue.SetPresentValue(dataValue.PresentValue, EDataValueState.NotValid);
                    }
                }
            }
        }

        /// <summary>
        /// Handles received devices.
        /// </summary>
        private void BACnetObjectFactory_ReceivedDevice(object sender, BACnetReceivedDeviceEventArgs e)
        {
            // Each device is added once, identified by its DeviceObjectId; a later report for the
            // same device changes nothing.
            var deviceIds = FoundDevices.Select(d => d.DeviceObjectId);
            bool isKnown = deviceIds.Contains(e.Device.DeviceObjectId);
            if (e.Device != null && !isKnown)
            {
                FoundDevices.Add(e.Device);
                // A rediscovered device leaves the lost list, so the timers stop searching for it;
                // List.Remove drops only one occurrence.
                if (_lostDeviceInstNrs.Contains(e.Device.InstNumber))
                    _lostDeviceInstNrs.Remove(e.Device.InstNumber);

                // found device is in actual configuration
                DeviceConfiguration deviceConfig = _actualConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(e.Device.DeviceObjectId.ToString()));
                // Recovery happens only for devices in the current configuration whose model is in
                // the Error state: the new device instance is attached and its data values are
                // rebuilt.
                if (deviceConfig != null)
                {
                    //Remove the wrong device disabling flag
                    BACnetDeviceModel devModel = _objects.Devices.FirstOrDefault(d => d.Identifier.Equals(e.Device.DeviceObjectId.ToString()));
                    if (devModel != null && devModel.State == EDeviceState.Error)
                    {
                        devModel.Object = e.Device;

                        // Runs on the factory's event thread and reads objects and properties from
                        // the device, so this handler can take as long as a full scan.
                        List<DataValueDescription> newDataValues = CreateDataValues(new List<DeviceConfiguration>() { deviceConfig });

                        List<DataValueConfiguration> dataValues = new List<DataValueConfiguration>();
                        foreach (var objConfig in deviceConfig.Objects)
                        {
                            var dvs = objConfig.DataValues.Where(d => d.DestinationDataValueIdentifiers != null && d.DestinationDataValueIdentifiers.Count > 0);
                            dataValues.AddRange(dvs);
                        }

                        // The device is set back to Good, and StartRead then requests the status
                        // flags of all cached objects.
                        devModel.State = EDeviceState.Good;
                        devModel.StateMessage = null;
                        StartRead();//Read all dvs and unblock ports afterwards
                    }
                }
            }
        }

        private void Obj_ReceivedWritePropertyAnswer(object sender, BACnetWritePropertyAnswerEventArgs e)
        {
            // A write error is stored as the last gateway write error, and the data value is set
            // to WriteDenied while keeping its last value.
            if (e.ErrorReceived != null)
            {
                WindowsGateway.LastWriteValueError = e.ErrorReceived.ToString();

                BACnetObject read = (BACnetObject)sender;
                BACnetDeviceInstance dev = (BACnetDeviceInstance)read.Device;
                string strID = string.Format("{0};{1};{2}", dev.DeviceObjectId.ToString(), read.ObjectId.ToString(), e.PropertyId.ToString());
                DataValueDescription dvs = _dataValueLookup.FirstOrDefault(dv => dv.Identifier.Equals(strID));
                if (dvs != null)
                {
                    dvs.SetPresentValue(dvs.PresentValue, EDataValueState.WriteDenied);
                }
            }
            string error = e.ErrorReceived != null ? "Ja" : "Nein";
            // Every write answer is logged at Debug level with property, value and whether an
            // error came back.
            Logger?.Log(string.Format("Werteänderung beantwortet: Property: {0}; Wert: {1}, Fehler: {2}", e.PropertyId.ToString(),
                e.Property?.PropertyContents.ContentToString(), error), LogLevel.Debug);
        }

        /// <summary>
        /// Handles received property multiple answer
        /// </summary>
        private void Obj_ReceivedReadPropertyMultipleComplete(object sender, BACnetReadPropertyMultipleCompleteEventArgs e)
        {
            // A request-level error is ignored; individual results without a value are logged and
            // skipped so the remaining results are still applied.
            if (e.Error != null)
            {
                //network error
            }
            else
            {
                foreach (ReadPropertyCall val in e.Results)
                {
                    if (val.Result == null)
                    {
                        Logger?.Log(string.Format("Obj_ReceivedReadPropertyMultipleComplete returned no result: {0}",
                            val.Error != null && val.Error is BACnetError ? (val.Error as BACnetError).ErrorCode.ToString() : "unknown"), 
                            LogLevel.Debug);
                        continue;
                    }

                    // Each result is added to the property cache and stored as a data value under
                    // "device;object;property" before status flags are refreshed.
                    BACnetProperty rProp = new BACnetProperty(val.Result);

                    _ = _objects.CheckExistingProperty(rProp, (BACnetObject)sender);

                    BACnetObject read = sender as BACnetObject;
                    BACnetDeviceInstance dev = read.Device as BACnetDeviceInstance;
                    string strDev = dev.DeviceObjectId.ToString();
                    string strID = string.Format("{0};{1};{2}", strDev, read.ObjectId.ToString(), rProp.PropertyId.ToString());

                    _ = SetNewValue(rProp, strID, read);

                    //Overrides last call
                    if (rProp.PropertyId.EnumValue == eBACnetPropertyId.PROP_STATUS_FLAGS)
                    {
                        // A status flags result also refreshes the object model's combined status
                        // flags text, which GetStatusFlags reports.
                        var propModel = _objects.GetObjectModel(read, strDev);
                        propModel.UpdateStatusFlags();
                    }
                }
            }
        }

        /// <summary>
        /// Handles received property answer
        /// </summary>
        private void Obj_ReceivedReadPropertyAnswer(object sender, BACnetReceiveReadPropertyAnswerEventArgs e)
        {
            // Mirrors the read-multiple handler for one property: cache the property, store the
            // value, and refresh status flags when that property was read.
            BACnetProperty rProp = new BACnetProperty(e.PropertyReceived);

            _ = _objects.CheckExistingProperty(rProp, (BACnetObject)sender);

            BACnetObject read = sender as BACnetObject;
            BACnetDeviceInstance dev = read.Device as BACnetDeviceInstance;
            string strDev = dev.DeviceObjectId.ToString();
            string strID = string.Format("{0};{1};{2}", strDev, read.ObjectId.ToString(), rProp.PropertyId.ToString());

            _ = SetNewValue(rProp, strID, read);

            //Overrides last call
            if (rProp.PropertyId.EnumValue == eBACnetPropertyId.PROP_STATUS_FLAGS)
            {
                var propModel = _objects.GetObjectModel(read, strDev);
                propModel.UpdateStatusFlags();
            }
        }

        /// <summary>
        /// Event handling method for triggered DataValue event.
        /// </summary>
        /// <param name="sender">Sender object == Datavalue</param>
        /// <param name="e">Event arguments.</param>
        private void DataValueDescription_DestinationValueChangedEvent(object sender, EventArgs e)
        {
            try
            {
                // Handles a value changed on the destination side and forwards it to the device
                // unless writing is forbidden.
                var dataValue = (DataValueDescription)sender;

                // The first pattern whose DataValueType occurs anywhere in the identifier decides;
                // with no matching pattern the write goes ahead.
                var configItem = WindowsGateway.Settings.DataValueConfigurationPatterns.FirstOrDefault(p => dataValue.Identifier.Contains(p.DataValueType));

                if (configItem != null)
                {
                    // A pattern that forbids writes from the destination marks the data value
                    // WriteDenied, keeps its value and sends nothing.
                    if (!configItem.IsWritableFromDestination)
                    {
                        BACnetPropertyModel propModel = _objects.GetPropertyModel(dataValue.Identifier);
                        dataValue.State = EDataValueState.WriteDenied;
                        var obj = GetObjectForDataValue(dataValue.Identifier);
                        dataValue.SetPresentValue(dataValue.PresentValue, EDataValueState.WriteDenied);
                        return;
                    }
                }

                // The event arguments must carry the new value; other argument types throw and end
                // up in the catch below.
                var valueChangedEventArgs = (DataValueDestinationValueChangedEventArgs)e;

                //Find the associated BACnet property.
                var propAndObj = GetPropertyAndObjectForPropertyId(dataValue.Identifier);

                string writeError = string.Empty;

                // The write runs on its own thread so the event source is not blocked by the
                // network round trip; failures are only logged.
                var task = new Thread(() =>
                {
                    WriteProperty(dataValue.Identifier, valueChangedEventArgs.Value, out writeError);
                    if (!String.IsNullOrWhiteSpace(writeError))
                        Logger?.Log(String.Format("Writing property value failed: {0} ({1})", dataValue.Identifier, writeError), LogLevel.Error);
                });

                task.Start();
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.Message, LogLevel.Error);
            }
        }

        public void OnReceivedDatapointValueCallback(object sender, BACnetReceivedDatapointValueEventArgs eventArgs)
        {
            // COV values are ignored until the protocol is initialized.
            if (!IsInitialized)
                return;

            var obj = sender as BACnetObject;
            var prop = obj[eventArgs.PropertyId] as BACnetProperty;

            // The property is taken from the object's current state and added to the property
            // cache; its COV count and last receive time are updated before the value is stored.
            var propModel = _objects.CheckExistingProperty(prop, (BACnetObject)sender);
            if (propModel != null)
            {
                propModel.NumberOfCOVs++;
                propModel.LastCOVReceived = DateTime.Now;
                if (prop != null)
                {
                    string strDev = (obj.Device as BACnetDeviceInstance).DeviceObjectId.ToString();
                    string strID = string.Format("{0};{1};{2}", strDev, obj.ObjectId.ToString(), eventArgs.PropertyId.ToString());

                    // Passes null as the fallback object, so SetNewValue relies on the property's
                    // own object to convert the value.
                    _ = SetNewValue(prop, strID, null);
                    if (prop.PropertyId.EnumValue == eBACnetPropertyId.PROP_STATUS_FLAGS)
                    {
                        var pModel = _objects.GetObjectModel(obj, strDev);
                        pModel.UpdateStatusFlags();
                    }
                }
                else
                    Logger.Log(string.Format("OnReceivedDatapointValueCallback: No property found for {0}", eventArgs.PropertyId.ToString()), LogLevel.Debug);
            }
        }

        #endregion Event Handling

        #region Timer Events

        private void DeviceSearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // On each interval tick a targeted search starts for every lost instance number, then
            // a new length timer is created to stop the search after the configured seconds.
            if (BACnetObjectFactory.IsConnected)
            {
                foreach (uint nr in _lostDeviceInstNrs)
                    StartSearchDevice(nr);

                _deviceSearchLengthTimer = new Timer(_deviceSearchLength * 1000);
                _deviceSearchLengthTimer.Elapsed += DeviceSearchLengthTimer_Elapsed;
                _deviceSearchLengthTimer.Start();
            }
        }

        private void DeviceSearchLengthTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping the timer in its own handler makes it fire once per search window.
            _deviceSearchLengthTimer.Stop();
            StopSearch();
        }

        #endregion Timer Events

        #endregion Private Methods

        #region WindowsGatewayProtocol implementation

        /// <summary>
        /// Get all configured datavalues.
        /// </summary>
        /// <returns>List of configured datavalues.</returns>
        public override IEnumerable<DataValueDescription> GetDataValues()
        {
            //Return a copy, so if the ienumerable is updated during the foreach it won't crash.
            return _dataValueLookup.ToList();
        }

        /// <summary>
        /// Event called on every datavalue change.
        /// Note: Currently the protocol only pushes datavalue changes if they carry the "Destination" attribute so it won't be called at all.
        /// </summary>
        /// <param name="sender">Event sender, it's a DataValueDescription.</param>
        /// <param name="e">Null</param>
        public override void OnDataValueChanged(object sender, EventArgs e)
        {
            //Not used.
        }

        /// <summary>
        /// Start cyclic reading of datavalues.
        /// </summary>
        public override void StartRead()
        {
            // Requests a read of the status flags for every cached object that has that property;
            // values come back through the read answer handler.
            foreach (var devModel in _objects.Devices)
            {
                foreach (var objModel in devModel.Objects)
                {
                    var statusProp = objModel.Properties.FirstOrDefault(p => p.Object != null && p.Object.PropertyId.EnumValue == eBACnetPropertyId.PROP_STATUS_FLAGS);
                    if (statusProp != null)
                    {
                        var strPropId = statusProp.Object.PropertyId.ToString();
                        WindowsGateway.GlobalProgressInformation = string.Format("Reading status flags fom objct {0} ...", strPropId);
                        // ReadSingleDataValue throttles per device, so with 150 wait turns a
                        // second read on the same device within 150 ms of the previous one is
                        // skipped.
                        _ = ReadSingleDataValue(string.Format("{0};{1};{2}", devModel.Identifier, objModel.Object.ObjectId.ToString(), strPropId));
                    }
                }
            }

            WindowsGateway.GlobalProgressInformation = string.Empty;
        }

        /// <summary>
        /// Stops the reading of datavalues und disconnects the gateway.
        /// Must be called before the protocol is destroyed.
        /// </summary>
        public override void DoFinalize()
        {
            try
            {
                // Factory handlers are removed first so no error reports or notifications arrive
                // during teardown; a failure here is only logged.
                BACnetObjectFactory.ErrorReport -= BACnetObjectFactory_ErrorReport;
                BACnetObjectFactory.ReceivedEventNotification -= BACnetObjectFactory_ReceivedEventNotification;
            }
            catch (Exception ex)
            {
                Logger?.Log("BACnetClient.DoFinalize: Remove events not possible: " + ex.Message, LogLevel.Debug);
            }

            List<string> loadedDevices = new List<string>();

            foreach (var devModel in _objects?.Devices)
            {
                // Uses the cached object list where possible and an empty list for models without
                // a discovered device; each object's datapoints are unregistered and all four
                // handlers are detached.
                var objects = GetObjectList(devModel.Object);

                if (objects != null)
                {
                    foreach (var obj in objects)
                    {
                        obj.UnregisterAllDatapoints();
                        obj.ReceivedDatapointValueCallback -= OnReceivedDatapointValueCallback;
                        obj.ReceivedReadPropertyAnswer -= Obj_ReceivedReadPropertyAnswer;
                        obj.ReceivedReadPropertyMultipleComplete -= Obj_ReceivedReadPropertyMultipleComplete;
                        obj.ReceivedWritePropertyAnswer -= Obj_ReceivedWritePropertyAnswer;
                    }
                }

                //find device by object id
                string id = devModel.Object != null ? devModel.Object.DeviceObjectId.ToString() : devModel.Identifier;
                loadedDevices.Add(id);
            }

            // Devices are removed after the loop because removing them while enumerating
            // _objects.Devices would change the collection during the foreach.
            foreach (var id in loadedDevices)
                RemoveDevice(id);

            // The connection is closed last, after all subscriptions are gone.
            Disconnect();
        }

        /// <summary>
        /// Update the configuration.
        /// </summary>
        /// <param name="protocolConfig">The new configuration.</param>
        public override void UpdateConfiguration(ProtocolConfiguration protocolConfig)
        {
            // Replaces the active configuration and adopts its Guid; null throws
            // ArgumentNullException.
            _actualConfiguration = protocolConfig ?? throw new ArgumentNullException();
            Guid = _actualConfiguration.Guid;
        }

        /// <summary>
        /// Handle a notification from another protocol.
        /// </summary>
        /// <param name="notification">Notification to handle.</param>
        public override void HandleNotification(WindowsGatewayNotification notification)
        {
        }

        /// <summary>
        /// Manually reads a single value via a BACnet property request.
        /// </summary>
        /// <param name="identifier">Complete identifier of the bacnet data value.</param>
        public override object ReadSingleDataValue(string identifier)
        {
            // Requests a single property read for a "device;object;property" identifier. It
            // returns null on every path; values reach the data values only through the object's
            // event handlers and SetNewValue.
            string[] strIDs = identifier.Split(';');
            if (strIDs.Length == 3)
            {
                string deviceID = strIDs[0];
                string objectID = strIDs[1];
                string propertyID = strIDs[2];

                var devModel = GetDeviceModel(deviceID);
                var objModel = devModel.Objects.FirstOrDefault(o => o.Object.ObjectId.ToString().Equals(objectID));
                if (objModel != null)
                {
                    var propModel = objModel.Properties.FirstOrDefault(p => p.Object.PropertyId.ToString().Equals(propertyID));
                    if (propModel != null)
                    {
                        // Milliseconds since this device's last poll are compared with the wait
                        // turns: 100 ms against a threshold of 150 means the read is skipped.
                        TimeSpan span = DateTime.Now - devModel.LastPollRequest;
                        Int64 mSeconds = Convert.ToInt64(span.TotalMilliseconds);

                        int apduWaitTurns = GetApduWaitTurns();

                        Logger.Log("Last Poll: " + devModel.LastPollRequest, LogLevel.Debug);
                        Logger.Log("ApduWaitTurns: " + apduWaitTurns, LogLevel.Debug);
                        Logger.Log("Poll-Timespan: " + mSeconds.ToString(), LogLevel.Debug);

                        if (mSeconds <= apduWaitTurns)
                        {
                            Logger.Log("Poll-Timespan to small! Ignore!", LogLevel.Debug);
                            return null;
                        }

                        // Properties registered for COV are not polled; the device's poll time is
                        // updated only when a read was actually issued.
                        if (!objModel.Object.RegisteredDatapoints.Keys.Contains(propModel.Object.PropertyId))
                        {
                            Logger.Log("ReadSingleDataValue: Read BACnet property " + identifier, LogLevel.Debug);
                            _ = objModel.Object.ReadProperty(propModel.Object.PropertyId, GetApduWaitTurns());
                            devModel.LastPollRequest = DateTime.Now;
                            Logger.Log("ReadSingleDataValue: Read BACnet property finished: " + identifier, LogLevel.Debug);
                        }

                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get information about the gateway
        /// </summary>
        /// <returns></returns>
        public override Dictionary<string, Dictionary<string, string>> GetCommunicationStatistic()
        {
            // Returns two sections: "DeviceErrors" maps device identifiers to error counts, and
            // "TopCov" lists data values by number of value changes.
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();

            Dictionary<string, string> deviceErrorItems = new Dictionary<string, string>();
            foreach (var err in _deviceErrors)
                deviceErrorItems.Add(err.Key.Identifier, err.Value.ToString());
            result.Add("DeviceErrors", deviceErrorItems);

            // Takes the ten highest change counts first and then drops zeros, so fewer than ten
            // entries appear when some of those ten never changed.
            var topCOVs = _dataValueLookup.OrderByDescending(d => d.NumberOfValueChanges).Take(10).Where(d => d.NumberOfValueChanges > 0);
            Dictionary<string, string> topCOVItems = new Dictionary<string, string>();
            foreach (var item in topCOVs)
                topCOVItems.Add(item.Identifier, item.NumberOfValueChanges.ToString());

            result.Add("TopCov", topCOVItems);

            return result;
        }

        /// <summary>
        /// Reset the received COVs counter for a dv
        /// </summary>
        /// <param name="identifier">the dataValue identifier</param>
        public override void ResetCOVCounter(string identifier)
        {
            // Unknown identifiers are ignored; a found entry's change counter restarts at zero for
            // the TopCov statistic.
            DataValueDescription mydv = _dataValueLookup.FirstOrDefault(d => d.Identifier.Equals(identifier));

            if (mydv != null)
                mydv.NumberOfValueChanges = 0;
        }

        /// <summary>
        /// Add new devices from configuration.
        /// </summary>
        /// <param name="newDevices">List of new devices.</param>
        public override void AddDevicesFromConfiguration(List<DeviceConfiguration> newDevices)
        {
            try
            {
                // If any configured device is missing, a full-range search runs with a 3 s wait,
                // followed by up to five more 1 s waits: at most 3 + 5 × 1 = 8 s of blocking.
                List<string> configuredDevices = newDevices.Select(d => d.Identifier).ToList();
                if (!AllDevicesFound(configuredDevices))
                {
                    StartSearchDevices(BACnetConstants.BACnetMinInstanceNumber, BACnetConstants.BACnetMaxInstanceNumber);
                    Thread.Sleep(3000);
                }
                int to = 0;
                while (!AllDevicesFound(configuredDevices) && to < 5)
                {
                    Logger?.Log(string.Format("{0} sek: noch nicht alle Devices gefunden. Warte...", to + 1), LogLevel.Debug);
                    Thread.Sleep(1000);
                    to++;
                }
                if (!AllDevicesFound(configuredDevices))
                    Logger?.Log(string.Format("{0} sek: Nicht alle Devices gefunden!", to + 1), LogLevel.Debug);

                // Exchange models are created for every configured device, including ones still
                // missing, which then have no Object until rediscovered.
                SetExchangeDevices(configuredDevices);
                StopSearch();

                // Data values are created only after the search has stopped; missing devices are
                // recorded as lost inside CreateDataValues.
                CreateDataValues(newDevices);
            }
            catch (Exception ex)
            {
                Logger?.Log(ex.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Remove deleted devices from configuration.
        /// </summary>
        /// <param name="deletedDevices">List of deleted devices.</param>
        public override void RemoveDevicesFromConfiguration(List<DeviceConfiguration> deletedDevices)
        {
            // Only devices present in the current configuration are removed: their objects and
            // data values first, so COV subscriptions are released, then the device model itself.
            int i = 1;
            foreach (DeviceConfiguration deviceConfig in deletedDevices)
            {
                WindowsGateway.GlobalProgressInformation = string.Format("Removing device {0} from {1} ({2}/{3})",
                    deviceConfig.Identifier, ProtocolType, i, deletedDevices.Count);

                DeviceConfiguration devConfig = _actualConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfig.Identifier));
                if (devConfig != null)
                {
                    // unsubscribe datapoints and objects
                    RemoveObjectsFromConfiguration(devConfig.Objects);
                    //remove device
                    RemoveDevice(devConfig.Identifier);
                }
                i++;
            }
        }

        /// <summary>
        /// Add new objects from configuration.
        /// </summary>
        /// <param name="newObjects">List of new objects.</param>
        public override void AddObjectsFromConfiguration(List<ObjectConfiguration> newObjects)
        {
            // The resolved device is reused across consecutive objects of the same device, so its
            // objects are loaded once per run of identifiers rather than once per object.
            BACnetDeviceInstance device = null;
            foreach (ObjectConfiguration objectConfig in newObjects)
            {
                try
                {
                    //1. Find BACnet client device.
                    //Find the device
                    string[] strIDParts = objectConfig.Identifier.Split(';');
                    string deviceIdentifier = strIDParts[0];

                    if (device == null || !device.DeviceObjectId.ToString().Equals(deviceIdentifier))
                    {
                        device = FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceIdentifier));
                        device?.LoadAllObjects();
                    }

                    string objId = objectConfig.Identifier;

                    //2. Find BACnet object
                    if (device != null)
                    {

                        // Each object configuration renews the device's object list from the
                        // network, clearing and rebuilding the model's objects.
                        var objects = GetObjectList(device, true);
                        var obj = objects.FirstOrDefault(o => (device.DeviceObjectId.ToString() + ";" + o.ObjectId.ToString()).Equals(objId));

                        // Data values are added before checking whether the object was found;
                        // AddDataValuesFromConfiguration then logs and skips values whose object
                        // or property cannot be resolved.
                        AddDataValuesFromConfiguration(objectConfig.DataValues);

                        if (obj == null)
                        {
                            Logger?.Log(string.Format("UpdateBACnetClient: Neues Objekt {0} im Device {1} nicht gefunden", objId, device.DeviceObjectId.ToString()), LogLevel.Normal);
                            continue;
                        }
                    }
                    else
                        Logger?.Log(string.Format("UpdateBACnetClient: Device {0} für neues Objekt {1} nicht gefunden", deviceIdentifier, objId), LogLevel.Normal);
                }
                catch (Exception ex)
                {
                    Logger?.Log(ex.ToString(), LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Remove deleted objects from configuration.
        /// </summary>
        /// <param name="deletedObjects">List of deleted objects.</param>
        public override void RemoveObjectsFromConfiguration(List<ObjectConfiguration> deletedObjects)
        {
            // Objects are removed using the entry held in the current configuration, so the data
            // values removed are those currently configured rather than those in the passed item.
            int i = 1;
            foreach (ObjectConfiguration objectConfig in deletedObjects)
            {
                WindowsGateway.GlobalProgressInformation = string.Format("Removing object {0} from {1} ({2}/{3})",
                    objectConfig.Identifier, ProtocolType, i, deletedObjects.Count);

                // Only "device;object" identifiers with exactly two segments are handled; others
                // are skipped, though the progress counter still advances.
                string[] strIDs = objectConfig.Identifier?.Split(';');
                if (strIDs?.Length == 2)
                {
                    DeviceConfiguration devConfig = _actualConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(strIDs[0]));
                    if (devConfig != null)
                    {
                        ObjectConfiguration objConfig = devConfig.Objects.FirstOrDefault(o => o.Identifier.Equals(objectConfig.Identifier));
                        if (objConfig != null)
                        {
                            //unsubscribe and remove datapoints and remove from lookup
                            RemoveDataValuesFromConfiguration(objConfig.DataValues);
                            //unsubscribe and remove object
                            RemoveObject(strIDs[0], strIDs[1]);
                        }
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// Add new data values from configuration.
        /// </summary>
        /// <param name="newDataValues">List of new data values.</param>
        public override void AddDataValuesFromConfiguration(List<DataValueConfiguration> newDataValues)
        {
            // Each data value must resolve to a known object and an existing property before it
            // gets a lookup entry; COV registration is not done here.
            foreach (var newDV in newDataValues)
            {
                try
                {
                    var objIdentifier = GetCorrespondingObjectIdentifierFromDataValue(newDV.Identifier);

                    if (objIdentifier != null)
                    {
                        var obj = GetObject(objIdentifier);
                        if (obj == null)
                        {
                            Logger?.Log("UpdateBACnetClient: BACnet Objekt nicht gefunden: " + objIdentifier, LogLevel.Normal);
                            continue;
                        }
                        // The cached properties are tried first; an empty cache triggers a full
                        // renewed read from the device named by the identifier's first segment.
                        var properties = GetProperties(obj);
                        if (properties == null || properties.Count == 0)
                        {
                            var identifier = objIdentifier.Split(';');
                            if (identifier.Length == 2)
                            {
                                properties = ReadProperties(obj, identifier[0], true);
                            }
                        }
                        var strProps = properties.Select(p => p.PropertyId.ToString()).ToList();

                        //3. Find BACnet property.
                        var property = GetCorrespondingProperty(properties, newDV);
                        if (property == null)
                        {
                            Logger?.Log("UpdateBACnetClient: BACnet Property nicht gefunden: " + newDV.Identifier, LogLevel.Normal);
                            continue;
                        }

                        AddDataValueLookup(newDV);

                        // Ensures the property has a model in the cache, so later value callbacks
                        // find it.
                        CheckExistingProperty(property, obj);
                    }
                }
                catch (Exception ex)
                {
                    Logger?.Log(ex.ToString(), LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Change data values from configuration.
        /// </summary>
        /// <param name="changedDataValues">List of changed data values.</param>
        public override void ChangeDataValuesFromConfiguration(List<DataValueConfiguration> changedDataValues)
        {
            // changedDataValues are already updated with the new values
            foreach (DataValueConfiguration valueConfig in changedDataValues)
            {
                // Only COV shutdown is handled: a registered present-value or status-flags
                // property is unregistered when its data value has no destinations left; other
                // changes need nothing here.
                try
                {
                    string objIdentifier = GetCorrespondingObjectIdentifierFromDataValue(valueConfig.Identifier);
                    if (objIdentifier != null)
                    {
                        var obj = GetObject(objIdentifier);
                        if (obj == null)
                        {
                            Logger?.Log("UpdateBACnetClient: BACnet Objekt nicht gefunden: " + objIdentifier, LogLevel.Normal);
                            continue;
                        }

                        BACnetProperty property = GetCorrespondingProperty(GetProperties(obj), valueConfig);
                        if (property == null)
                        {
                            Logger?.Log("UpdateBACnetClient: BACnet Property nicht gefunden: " + valueConfig.Identifier, LogLevel.Normal);
                            continue;
                        }

                        //shutdown cov to remove destination value
                        if (property.PropertyId.EnumValue == eBACnetPropertyId.PROP_PRESENT_VALUE ||
                            property.PropertyId.EnumValue == eBACnetPropertyId.PROP_STATUS_FLAGS)
                        {
                            if (obj.RegisteredDatapoints.Keys.Contains(property.PropertyId))
                            {
                                //only shutdown if no new destination values are present
                                if (valueConfig.DestinationDataValueIdentifiers == null || valueConfig.DestinationDataValueIdentifiers.Count == 0)
                                {
                                    // unsubscribe for cov datapoint
                                    _ = UnregisterPropertyFromCov(obj, property);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger?.Log(ex.ToString(), LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Remove deleted data values from configuration.
        /// </summary>
        /// <param name="deletedDataValues">List of deleted data values.</param>
        public override void RemoveDataValuesFromConfiguration(List<DataValueConfiguration> deletedDataValues)
        {
            // Removes each data value's COV registration and lookup entry; a failure for one value
            // is logged and the next is processed.
            int i = 1;
            foreach (var tempDV in deletedDataValues)
            {
                try
                {
                    WindowsGateway.GlobalProgressInformation = string.Format("Removing data value {0} from {1} ({2}/{3})",
                        tempDV.Identifier, ProtocolType, i, deletedDataValues.Count);

                    //1. Find object where data value belongs to (via object identifier).
                    string objIdentifier = GetCorrespondingObjectIdentifierFromDataValue(tempDV.Identifier);
                    var obj = GetObject(objIdentifier);
                    if (obj == null)
                    {
                        Logger?.Log("UpdateBACnetClient: BACnet Objekt nicht gefunden: " + objIdentifier, LogLevel.Normal);
                        continue;
                    }

                    //2. Find BACnet property.
                    var properties = GetProperties(obj);
                    List<string> props = properties.Select(p => p.PropertyId.ToString()).ToList();

                    var property = GetCorrespondingProperty(properties, tempDV);
                    if (property == null)
                    {
                        Logger?.Log("UpdateBACnetClient: BACnet Property nicht gefunden: " + tempDV.Identifier, LogLevel.Normal);
                        continue;
                    }

                    //3. Unregister the property.
                    if (property.PropertyId.EnumValue == eBACnetPropertyId.PROP_PRESENT_VALUE)
                    {
                        if (!UnregisterPropertyFromCov(obj, property))
                        {
                            Logger?.Log("Unsubscribe Cov failed: " + objIdentifier, LogLevel.Normal);
                        }
                    }

                    //4. Remove lookup. Critical for mapper. If mapping sources are gone the destination must be invalidated also.
                    RemoveFromLookUp(tempDV.Identifier);

                    // unsubscribe for cov datapoint if there is any subscription for the current object
                    // this methods just sends a unregister message for each property.
                    if (obj.RegisteredDatapoints.Keys.Contains(property.PropertyId))
                    {
                        UnregisterPropertyFromCov(obj, property);
                    }

                    i++;
                }
                catch (Exception ex)
                {
                    Logger?.Log(ex.ToString(), LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Update the protocol settings with the supplied settings.
        /// </summary>
        /// <param name="settings">The new settings.</param>
        public override void UpdateProtocolSettings(List<KeyValuePair<string, string>> settings)
        {
            // Writes incoming key/value pairs into the active configuration, creating missing
            // settings; values are compared as strings so unchanged ones are left alone.
            foreach (var kvp in settings)
            {
                var setting = _actualConfiguration.ProtocolSettings.FirstOrDefault(s => s.Key.Equals(kvp.Key));
                if (setting == null)
                {
                    setting = new ProtocolSetting();
                    setting.Key = kvp.Key;
                    _actualConfiguration.ProtocolSettings.Add(setting);
                }

                if (setting.Value?.ToString() != kvp.Value)
                {
                    // Device id and APDU sizing, timeout, retry and window settings are stored as
                    // integers, everything else as strings; a non-numeric value for these keys
                    // throws and leaves later pairs unapplied.
                    if (setting.Key.Equals(ProtocolSetting.BACnetClientDeviceId) ||
                        setting.Key.Equals(ProtocolSetting.MaxAPDULength) ||
                        setting.Key.Equals(ProtocolSetting.MaxSegmentsAccepted) ||
                        setting.Key.Equals(ProtocolSetting.APDUSegmentTimeout) ||
                        setting.Key.Equals(ProtocolSetting.APDUTimeout) ||
                        setting.Key.Equals(ProtocolSetting.NumberOfAPDURetries) ||
                        setting.Key.Equals(ProtocolSetting.WindowSize))
                        setting.Value = Convert.ToInt32(kvp.Value);
                    else
                        setting.Value = kvp.Value;
                }
            }
        }

        #endregion WindowsGatewayProtocol implementation
    }
}
