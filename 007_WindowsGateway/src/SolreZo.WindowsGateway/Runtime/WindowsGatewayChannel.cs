/*
 * Runs one gateway channel. It first builds the source (push) protocols from a
 * ChannelConfiguration: a BACnet client, OPC UA clients or OPC DA clients. It then builds the
 * destination (pull) protocols, OPC UA, OPC DA or BACnet servers, whose node trees mirror the
 * devices the sources declared. Finally it links source data values to destination values so that
 * changes flow across. Initialize must run before StartCommunication, which builds everything once
 * and sets IsInitialized; StopCommunication or DoFinalize tears the protocols down and empties
 * both lists. BACnet values are linked one at a time, when an OPC server asks for a COV
 * subscription through the callbacks handed to it, while Progress and
 * WindowsGateway.GlobalProgressInformation carry percentages and status text during setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Xml.Linq;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Holds all information about a running channel
    /// </summary>
    public class WindowsGatewayChannel
    {
        /// <summary>
        /// Logger used by every method and handed to each protocol created in StartCommunication.
        /// Initialize keeps an earlier logger when passed null, and falls back to a FileLogger on
        /// WindowsGateway.DefaultLogFile when none was ever set.
        /// </summary>
        private Logger _logger;

        /// <summary>
        /// Set true only at the end of a completed StartCommunication and back to false by
        /// DoFinalize. StartCommunication returns false while it is true, and AddDevice, AddObjects
        /// and AddDataValue only touch protocols while it is true.
        /// </summary>
        public bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Configuration the runtime protocols were built from. CombineSingleDataValues and the COV
        /// callbacks read device and data value definitions from it after startup, and
        /// SaveConfiguration writes it to disk.
        /// </summary>
        public ChannelConfiguration ChannelConfiguration { get; private set; }

        /// <summary>
        /// Copied from the configuration's Guid in Initialize and written into the shutdown log
        /// entry of StopCommunication.
        /// </summary>
        public Guid Guid { get; private set; }

        /// <summary>
        /// Set by Initialize and SetNewConfiguration; SaveConfiguration takes its own path instead
        /// of reading this one.
        /// </summary>
        public string ConfigFile { get; set; }

        /// <summary>
        /// This class only ever clears it, in StopCommunication; setting it true is left to
        /// callers.
        /// </summary>
        public bool CommunicationActive { get; set; }

        /// <summary>
        /// List of protocols in this channel that are considered as push side
        /// </summary>
        public List<WindowsGatewayProtocol> SourceProtocols { get; } = new List<WindowsGatewayProtocol>();

        /// <summary>
        /// List of protocols in this channel that are considered as pull side
        /// </summary>
        public List<WindowsGatewayProtocol> DestinationProtocols { get; } = new List<WindowsGatewayProtocol>();

        /// <summary>
        /// Percent complete per startup step, keyed by a step name such as a protocol type or
        /// "Connecting data values". Each PerformProgress call overwrites the entry for its key,
        /// and StartCommunication and SetNewConfiguration empty the dictionary.
        /// </summary>
        public Dictionary<string, double> Progress { get; private set; } = new Dictionary<string, double>();

        /// <summary>
        /// Stamped with local time as the last step of a completed StartCommunication.
        /// </summary>
        public DateTime CommunicationStartTime { get; private set; }

        /// <summary>
        /// Callers pass whole-number percentages they have already truncated with a cast, so any
        /// fraction is cut off before it reaches the dictionary.
        /// </summary>
        private void PerformProgress(string source, uint progress)
        {
            Progress[source] = (double)progress;
        }

        /// <summary>
        /// Creates and connects the BACnet client, then starts a device search over the instance
        /// range fromDev..toDev. It returns while the search is still running, so the caller does
        /// the waiting for devices. Connection failures are logged and rethrown wrapped in an
        /// ApplicationException.
        /// </summary>
        private WindowsGatewayProtocol CreateBACnetClient(ProtocolConfiguration configuration, uint fromDev, uint toDev)
        {
            var bacnetClient = new WindowsGatewayBACNetClient(configuration, this);
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            string chanName = assemblyName.Name;
            string chanVersion = assemblyName.Version.ToString();
            uint bacnetClientDevId = 0;

            ProtocolSetting bnDevId = configuration.ProtocolSettings.FirstOrDefault(c => c.Key.Equals(ProtocolSetting.BACnetClientDeviceId));
            if (bnDevId != null)
                bacnetClientDevId = Convert.ToUInt32(bnDevId.Value);

            // Connecting needs the gateway's default BACnet ini file. With none configured the
            // method throws before any connection attempt, and the message names the
            // BACnetInitFile setting key.
            if (string.IsNullOrWhiteSpace(WindowsGateway.DefaultBACnetIniFile))
                throw new KeyNotFoundException(string.Format("Connection information {0} not found", ProtocolSetting.BACnetInitFile));

            try
            {
                // Connect receives the assembly name and version read above plus all settings of
                // this protocol configuration. A false return is turned into an exception so it
                // takes the same log-and-wrap path as a thrown error.
                if (!bacnetClient.Connect(50, "SELLARIO GmbH", WindowsGateway.DefaultBACnetIniFile, chanName, chanVersion, true, configuration.ProtocolSettings))
                    throw new ApplicationException("BACnetClient.Connect returned false");
            }
            catch (Exception e)
            {
                // The exception is logged here and, wrapped, again by the catch in the public
                // CreateBACnetClient overload, which then returns null.
                _logger.Log(e.ToString(), LogLevel.Error);
                throw new ApplicationException("Error creating BACnetClient", e);
            }

            _logger.Log("Verbindung erfolgreich.", LogLevel.Debug);

            // The search runs on after this returns; the public overload polls AllDevicesFound and
            // later calls StopSearch.
            bacnetClient.StartSearchDevices(fromDev, toDev);
            return bacnetClient;
        }

        /// <summary>
        /// Links each configured source data value to its destination values by identifier. For
        /// every configuration, the source description with the same identifier is looked up. If it
        /// is found, its DestinationValues list is replaced by all destination descriptions whose
        /// identifier appears in DestinationDataValueIdentifiers, and it subscribes to their
        /// changes. Progress under "Connecting data values" grows by 100/count per configuration;
        /// with 4 configurations it reads 25, 50, 75 and then 100.
        /// </summary>
        private void CombineDataValues(HashSet<DataValueConfiguration> confDVwithTargets, HashSet<DataValueDescription> sourceDataValues, HashSet<DataValueDescription> destDataValues)
        {
            double prog = 0;
            double length = 0;
            length = confDVwithTargets.Count();
            string progName = "Connecting data values";
            PerformProgress(progName, (uint)prog);
            int i = 0;
            foreach (var confDVwithTarget in confDVwithTargets)
            {
                // get DVD for CDV configuration
                var sourceDVD = sourceDataValues.FirstOrDefault(d => d.Identifier.Equals(confDVwithTarget.Identifier));
                // get DVDs for Targets configuration
                var destDVDs = destDataValues.Where(s => confDVwithTarget.DestinationDataValueIdentifiers.Contains(s.Identifier));
                string progInfo = string.Empty;
                // A configuration whose source value was not created by any source protocol is
                // logged at Normal level and shown as status text, and the loop moves on.
                if (sourceDVD == null)
                {
                    progInfo = "Datenpunkt nicht gefunden beim Verknüpfen: " + confDVwithTarget.Identifier;
                    _logger.Log(progInfo, LogLevel.Normal);
                    WindowsGateway.GlobalProgressInformation = progInfo;
                }
                else
                {
                    // The counter i is zero-based, so the first entry reads "(0/N)".
                    progInfo = string.Format("{0} ({1}/{2})", ("Verknüpfe Datenpunkt " + sourceDVD.Identifier), i, confDVwithTargets.Count);
                    WindowsGateway.GlobalProgressInformation = progInfo;
                    // Assigning a new list drops any links made earlier for this source, so a
                    // later call replaces destinations rather than adding to them.
                    sourceDVD.DestinationValues = new List<DataValueDescription>(destDVDs);
                    // register COV-Event
                    sourceDVD.SubscribeForDestinationValueChanges(destDVDs);
                }
                i++;
                prog += 1 / length * 100;
                PerformProgress(progName, (uint)prog);
            }
            // Clears the status text once the loop ends so the last entry does not linger.
            WindowsGateway.GlobalProgressInformation = string.Empty;
        }

        /// <summary>
        /// Links one source data value to matching destination values in all destination protocols,
        /// walking the channel configuration from device to object to data value. The identifier is
        /// split at ';': for "D1;O2;P3" the device is looked up as "D1", the object as "D1;O2" and
        /// the data value by the full string. It returns without change when the device, object,
        /// data value configuration or source description is missing, or when no destination
        /// identifiers are configured.
        /// </summary>
        private void CombineSingleDataValues(string identifier, WindowsGatewayProtocol sourceprotocol, ProtocolConfiguration sourceProtocolConfiguration)
        {
            string[] idSplit = identifier.Split(';');
            var sourceDVD = sourceprotocol.GetDataValues().FirstOrDefault(dv => dv.Identifier.Equals(identifier));
            // The configuration entry is found through the Guid of the running source protocol.
            var prot = ChannelConfiguration.SourceProtocols.FirstOrDefault(p => p.Guid == sourceprotocol.Guid);
            var dev = prot.Devices.FirstOrDefault(d => d.Identifier.Equals(idSplit[0]));
            if (dev == null || sourceDVD == null)
                return;
            var obj = dev.Objects.FirstOrDefault(o => o.Identifier.Equals(idSplit[0] + ";" + idSplit[1]));
            if(obj == null)
                return;
            var dvConfig = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(identifier));
            if (dvConfig == null)
                return;
            if(dvConfig.DestinationDataValueIdentifiers == null ||
                dvConfig.DestinationDataValueIdentifiers.Count == 0)
                return;

            // Every destination protocol is searched, so one source value can feed variables in
            // several servers.
            foreach (var destprot in DestinationProtocols)
            {
                var destDVDs = destprot.GetDataValues().Where(d => dvConfig.DestinationDataValueIdentifiers.Contains(d.Identifier));
                foreach (var destDev in destDVDs)
                {
                    // Unlike CombineDataValues, this only appends destinations not yet linked and
                    // subscribes each new one on its own, so repeated calls add every link once.
                    if (!sourceDVD.DestinationValues.Contains(destDev))
                    {
                        _logger.Log(string.Format("CombineSingleDataValues for {0} ({1}->{2})", identifier, sourceprotocol.ProtocolType, destprot.ProtocolType), LogLevel.Debug);
                        sourceDVD.DestinationValues.Add(destDev);
                        sourceDVD.SubscribeForDestinationValueChanges(new List<DataValueDescription>() { destDev });
                    }
                }

            }
        }

        /// <summary>
        /// Copies this server's own certificate from the application's pki\own\certs folder into
        /// the OPC UA discovery server's trusted certificate folder under the common application
        /// data directory. It picks the first file whose name contains the server's marker text,
        /// and a file of the same name already present there is left untouched. Any error is logged
        /// and swallowed, so server startup goes on.
        /// </summary>
        private void CopyUACertificateToDiscoveryServer()
        {
            try
            {
                string certDirectory = WindowsGateway.ApplicationDataPath + @"\pki\own\certs";
                string file = Directory.GetFiles(certDirectory).ToList().FirstOrDefault(x => x.Contains("MBSBACnetOPCUAServer"));
                FileInfo fileInfo = new FileInfo(file);
                string destDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +  @"\OPC Foundation\UA\Discovery\pki\trusted\certs";
                string destinationFileName = Path.Combine(destDirectory, fileInfo.Name);
                if (file != null)
                {
                    if (!File.Exists(destinationFileName))
                    {
                        File.Copy(file, destinationFileName);
                    }
                }
            }
            catch (Exception e)
            {
                _logger?.Log("CopyUACertificateToDiscoveryServer:" + Environment.NewLine + e.ToString(), LogLevel.Error);
            }
        }

        /// <summary>
        /// Stores configuration, logger and config path without creating any protocol;
        /// StartCommunication does that. Passing a null logger keeps the one already held, so
        /// SetNewConfiguration can reinitialize with null and keep logging to the same target.
        /// </summary>
        public void Initialize(ChannelConfiguration channelConfig, string configFilePath, Logger logger)
        {
            ChannelConfiguration = channelConfig;
            if (logger != null)
                _logger = logger;
            if (_logger == null)
                _logger = new FileLogger(WindowsGateway.DefaultLogFile);
            Guid = channelConfig.Guid;
            ConfigFile = configFilePath;
        }

        /// <summary>
        /// Builds and starts the whole channel once. Source protocols come first, because their
        /// device lists (foundDevices) define the node trees of the OPC servers created next.
        /// Destination protocols follow, then, only when OPC UA or OPC DA clients are present,
        /// explicit linking of their data values, and finally StartRead on every source. Returns
        /// false without doing anything when the channel is already initialized.
        /// </summary>
        public bool StartCommunication()
        {
            if (IsInitialized)
                return false;

            List<DataValueDescription> sourceDVD = new List<DataValueDescription>();

            List<DataValueDescription> destDVD = new List<DataValueDescription>();
            // Progress entries from a previous run are dropped so percentages start fresh.
            Progress.Clear();
            // list for the found devices
            List<DeviceConfiguration> foundDevices = new List<DeviceConfiguration>();

            // create source-protocol(-servers)
            foreach (var ptConfig in ChannelConfiguration.SourceProtocols)
            {
                if (ptConfig.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
                {
                    //create BACnetClient
                    foundDevices.AddRange(ptConfig.Devices);

                    // Only one BACnet client is kept per channel: an existing one is finalized and
                    // removed before the new one is created.
                    var existingBACnetClient = GetBacNetClient();
                    if (existingBACnetClient != null)
                    {
                        existingBACnetClient.DoFinalize();
                        SourceProtocols.Remove(existingBACnetClient);
                    }
                    // The public overload returns null on any failure. In that case nothing is
                    // added, and the null-conditional call below skips the search options.
                    var bacnetclient = CreateBACnetClient(ptConfig) as WindowsGatewayBACNetClient;
                    if (bacnetclient != null)
                    {
                        bacnetclient.Logger = _logger;
                        AddSourceProtocol(bacnetclient);
                        sourceDVD.AddRange(bacnetclient.GetDataValues());
                    }

                    // Device search behaviour comes from the global gateway settings, not from
                    // this protocol's configuration. It is applied after CreateBACnetClient has
                    // already stopped the initial search.
                    var bacnetClientSettings = WindowsGateway.Settings.BACnetClientSettings;
                    bacnetclient?.SetDeviceSearchOptions(bacnetClientSettings.EnableDeviceSearch,
                        bacnetClientSettings.EnablePermanentDeviceSearch,
                        bacnetClientSettings.DeviceSearchIntervalInMinutes,
                        bacnetClientSettings.DeviceSearchLengthInSeconds);
                }
                else if (ptConfig.ProtocolType == EWindowsGatewayProtocol.OPCUAClient || ptConfig.ProtocolType == EWindowsGatewayProtocol.OPCDAClient)
                {
                    //create OPCUAClient
                    foundDevices.AddRange(ptConfig.Devices);
                    // Both client types are built over the devices configured for this protocol,
                    // which were also added to foundDevices above.
                    var prot = ptConfig.ProtocolType == EWindowsGatewayProtocol.OPCUAClient ? CreateOPCUAClient(ptConfig, ptConfig.Devices.ToList()) : CreateOPCDAClient(ptConfig, ptConfig.Devices.ToList());
                    if (prot != null)
                    {
                        prot.Logger = _logger;
                        // Removing by Guid replaces a client left from an earlier start instead of
                        // keeping two with the same Guid.
                        SourceProtocols.RemoveAll(p => p.Guid == prot.Guid);
                        AddSourceProtocol(prot);
                        sourceDVD.AddRange(prot.GetDataValues());
                    }
                }
            }

            // create destination-protocol(-servers)
            int serverCounter = 0;
            // Servers are built over foundDevices, the devices of all BACnet and OPC client
            // sources, so every source device appears as a node whatever the server type.
            // serverCounter gives each OPC UA and OPC DA server its own instance number, starting
            // at 1 in configuration order.
            foreach (var ptConfig in ChannelConfiguration.DestinationProtocols)
            {
                // The OPC UA server is started only after CreateOPCUAServer has filled its node
                // tree. The certificate is copied once it runs, and the returned endpoints are
                // logged.
                if (ptConfig.ProtocolType == EWindowsGatewayProtocol.OPCUAServer)
                {
                    //create OPCUA-server
                    var prot = CreateOPCUAServer(ptConfig, foundDevices, WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames);
                    prot.Logger = _logger;
                    AddDestinationProtocol(prot);
                    destDVD.AddRange(prot.GetDataValues());
                    WindowsGateway.GlobalProgressInformation = "Starting OPC UA server...";
                    ((WindowsGatewayOPCUAServer)prot).Start(++serverCounter);
                    WindowsGateway.GlobalProgressInformation = string.Empty;
                    CopyUACertificateToDiscoveryServer();

                    var endpointUrlArray = ((WindowsGatewayOPCUAServer)prot).GetEndpoints();
                    foreach (var endpoint in endpointUrlArray)
                        _logger.Log("Server - Endpunkt:" + endpoint, LogLevel.Debug);
                }
                else if (ptConfig.ProtocolType == EWindowsGatewayProtocol.OPCDAServer)
                {
                    // The OPC DA server is started inside CreateOPCDAServer, before its nodes are
                    // added, with the incremented counter as its instance id.
                    var prot = CreateOPCDAServer(ptConfig, foundDevices, ++serverCounter);
                    prot.Logger = _logger;
                    AddDestinationProtocol(prot);
                    destDVD.AddRange(prot.GetDataValues());
                    _logger.Log("Server - ID: " + ((WindowsGatewayOPCDAServer)prot).GetProcId(), LogLevel.Debug);
                }
                else if (ptConfig.ProtocolType == EWindowsGatewayProtocol.BACnetServer)
                {
                    // The BACnet server builds its data values from the devices in its own
                    // configuration entry rather than from foundDevices.
                    var prot = new WindowsGatewayBACnetServer(ptConfig, this);
                    foreach(var dev in ptConfig.Devices)
                    {
                        foreach(var obj in dev.Objects)
                        {
                            prot.CreateDataValues(obj.DataValues);
                        }
                    }
                    destDVD.AddRange(prot.GetDataValues());
                    AddDestinationProtocol(prot);
                }
            }


            // Explicit linking covers only OPC UA and OPC DA client sources: the data value
            // configurations under their devices are collected and matched against all created
            // source and destination descriptions. BACnet values are not linked here but one at a
            // time through AddBACnetClientCOVSubscription.
            if (ChannelConfiguration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCUAClient) != null ||
                ChannelConfiguration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCDAClient) != null)
            {
                List<DataValueConfiguration> sourceDVConfig = new List<DataValueConfiguration>();
                var sconfigs = ChannelConfiguration.SourceProtocols.Where(p=> p.ProtocolType == EWindowsGatewayProtocol.OPCUAClient || p.ProtocolType == EWindowsGatewayProtocol.OPCDAClient);
                foreach (var dev in sconfigs.SelectMany(p => p.Devices))
                {
                    foreach (var oc in dev.Objects)
                        sourceDVConfig.AddRange(oc.DataValues);
                }

                // The hash sets drop duplicate entries before CombineDataValues iterates them.
                HashSet<DataValueConfiguration> sourceDataValueConfigsHash = new HashSet<DataValueConfiguration>(sourceDVConfig);
                HashSet<DataValueDescription> sourceDataValuesHash = new HashSet<DataValueDescription>(sourceDVD);
                HashSet<DataValueDescription> destDataValuesHash = new HashSet<DataValueDescription>(destDVD);
                CombineDataValues(sourceDataValueConfigsHash, sourceDataValuesHash, destDataValuesHash);
            }

            // Reading starts only after all destinations exist and the links above are made.
            foreach (var prot in SourceProtocols)
                prot.StartRead();

            IsInitialized = true;

            // Progress gets a final 100 entry under its own key; the per-step keys keep their last
            // values.
            PerformProgress("Initialization finished.", 100);
            CommunicationStartTime = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Returns the first BACnet client among the sources, or null when there is none.
        /// </summary>
        public WindowsGatewayBACNetClient GetBacNetClient()
        {
            return (WindowsGatewayBACNetClient)SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
        }

        /// <summary>
        /// A non-empty loggingInfo writes an Error entry naming the types of all source and
        /// destination protocols before teardown; without it the channel shuts down without a log
        /// entry. Either way CommunicationActive is cleared and DoFinalize releases every protocol.
        /// </summary>
        public void StopCommunication(string loggingInfo = null)
        {
            if (!string.IsNullOrWhiteSpace(loggingInfo))
            {
                string src = string.Empty;
                foreach (var prot in SourceProtocols)
                    src += prot.ProtocolType.ToString() + " ";
                string dest = string.Empty;
                foreach (var prot in DestinationProtocols)
                    dest += prot.ProtocolType.ToString() + " ";
                _logger.Log($"Communication of channel {Guid} ({src} - {dest}) shut down: {loggingInfo}", LogLevel.Error);
            }
            CommunicationActive = false;
            DoFinalize();
        }

        /// <summary>
        /// Tears down the running protocols and reinitializes with the new configuration.
        /// Communication is not restarted, so StartCommunication must be called afterwards; the
        /// null logger keeps the current one.
        /// </summary>
        public void SetNewConfiguration(ChannelConfiguration channelConfig, string configFilePath)
        {
            ConfigFile = configFilePath;
            Progress.Clear();
            StopCommunication();
            Initialize(channelConfig, configFilePath, null);
        }

        /// <summary>
        /// Creates the BACnet client over the full BACnet instance range and prepares it for
        /// exchange. After a fixed 3 s pause it checks up to 5 more times, 5 s apart, whether every
        /// configured device was found, so the sleeps alone total between 3 and 28 s. It then goes
        /// on whether or not all devices appeared: it sets the exchange devices, creates data
        /// values, stops the search and applies fixed COV resubscription times. Any exception is
        /// logged and null is returned.
        /// </summary>
        public WindowsGatewayProtocol CreateBACnetClient(ProtocolConfiguration protConfig)
        {
            try
            {
                PerformProgress(EWindowsGatewayProtocol.BACnetClient.ToString(), 0);
                WindowsGateway.GlobalProgressInformation = "Creating BAcnetClient";
                var bacnetClient = CreateBACnetClient(protConfig, BACnetConstants.BACnetMinInstanceNumber, BACnetConstants.BACnetMaxInstanceNumber) as WindowsGatewayBACNetClient;
                // The client reports IsInitialized false while devices and data values are set up,
                // and true just before it is returned.
                bacnetClient.IsInitialized = false;
                PerformProgress(EWindowsGatewayProtocol.BACnetClient.ToString(), 10);

                System.Threading.Thread.Sleep(3000);

                PerformProgress(EWindowsGatewayProtocol.BACnetClient.ToString(), 20);
                int counter = 0;
                var deviceList = protConfig.Devices.Select(d => d.Identifier).ToList();
                while (!bacnetClient.AllDevicesFound(deviceList) && counter < 5)
                {
                    WindowsGateway.GlobalProgressInformation = string.Format("Searching device (try {0} ...", counter + 1);
                    _logger.Log($"{counter+1} sec: not all devices found. Waiting...", LogLevel.Debug);
                    Thread.Sleep(5000);
                    counter++;
                }
                // Missing devices are only logged at Debug level; data values are still created
                // for the whole configured list.
                if (!bacnetClient.AllDevicesFound(deviceList))
                    _logger.Log($"{counter + 1} sec: not all devices found!", LogLevel.Debug);

                bacnetClient.SetExchangeDevices(protConfig.Devices.Select(dv => dv.Identifier).ToList());
                bacnetClient.CreateDataValues(protConfig.Devices);
                bacnetClient.StopSearch();

                // Fix resubscription time
                var fixResubscrDevices = protConfig.Devices.Where(d => d.DeviceSettings.FirstOrDefault(s => s.Key.Equals("BACnetClientUseFixResubscrTime")) != null);
                foreach(var fixDevice in fixResubscrDevices)
                {
                    var setting = fixDevice.DeviceSettings.FirstOrDefault(s => s.Key.Equals("BACnetClientFixResubscrTime"));
                    // The time string is split at ':', and its three fields are read in the order
                    // seconds, minutes, hours, so "30:5:1" gives 30 s, 5 min, 1 h. A field that
                    // does not parse stays 0, and any other field count skips the device.
                    var splitTimes = setting.Value.ToString().Split(':');
                    if(splitTimes != null && splitTimes.Length == 3)
                    {
                        int seconds = 0;
                        int minutes = 0;
                        int hours = 0;
                        int.TryParse(splitTimes[0], out seconds);
                        int.TryParse(splitTimes[1], out minutes);
                        int.TryParse(splitTimes[2], out hours);

                        // Now set fixed cov registration time
                        if (!bacnetClient.SetFixCovTime(fixDevice.Identifier, seconds, minutes, hours))
                            _logger.Log("Setting of fix COV subscribe time failed for device" + fixDevice.Identifier, LogLevel.Normal);
                    }
                }

                bacnetClient.IsInitialized = true;
                PerformProgress(EWindowsGatewayProtocol.BACnetClient.ToString(), 100);
                return bacnetClient;
            }
            catch (Exception e)
            {
                // Failures anywhere, connection included, are logged and reported to the caller as
                // null, and the status text is cleared.
                _logger?.Log(e.ToString(), LogLevel.Error);
                WindowsGateway.GlobalProgressInformation = string.Empty;
                return null;
            }
        }

        /// <summary>
        /// Adds a device to those running protocols, source or destination, whose Guids are listed;
        /// unlisted protocols and Guids with no running protocol are ignored. It does nothing
        /// before StartCommunication has completed, but it always clears the status text.
        /// </summary>
        public void AddDevice(DeviceConfiguration deviceConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids)
        {
            if (IsInitialized)
            {

                // Search protocol by the separate identifier
                var sourceProtocols = SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
                var destinationProtocols = DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

                // Update protocols
                foreach (var protocol in sourceProtocols.Concat(destinationProtocols))
                {
                    // Add device to protocol
                    protocol.AddDevicesFromConfiguration(new List<DeviceConfiguration> { deviceConfig });
                }
            }
            WindowsGateway.GlobalProgressInformation = string.Empty;
        }

        /// <summary>
        /// Unlike AddDevice, removal is forwarded to the listed protocols whatever IsInitialized
        /// says; before startup the lists are empty, so nothing happens.
        /// </summary>
        public void RemoveDevice(DeviceConfiguration deviceConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids)
        {
            // Search protocol by the separate identifier
            var sourceProtocols = SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
            var destinationProtocols = DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

            // Update protocols
            foreach (var protocol in sourceProtocols.Concat(destinationProtocols))
            {
                // Remove device from protocol
                protocol.RemoveDevicesFromConfiguration(new List<DeviceConfiguration> { deviceConfig });
            }
        }

        /// <summary>
        /// Same selection as AddDevice: the whole list goes to each matched protocol, and only
        /// while the channel is initialized.
        /// </summary>
        public void AddObjects(List<ObjectConfiguration> objectConfigs, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids)
        {
            if (IsInitialized)
            {

                // Search protocol by the separate identifier
                var sourceProtocols = SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
                var destinationProtocols = DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

                // Update protocols
                foreach (var protocol in sourceProtocols.Concat(destinationProtocols))
                {
                    // Add objects to protocol
                    protocol.AddObjectsFromConfiguration(objectConfigs);
                }
            }
            WindowsGateway.GlobalProgressInformation = string.Empty;
        }

        /// <summary>
        /// One object per call, forwarded to the matched protocols without an IsInitialized check.
        /// </summary>
        public void RemoveObject(ObjectConfiguration objectConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids)
        {
            // Search protocol by the separate identifier
            var sourceProtocols = SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
            var destinationProtocols = DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

            // Update protocols
            foreach (var protocol in sourceProtocols.Concat(destinationProtocols))
            {
                // Remove object from protocol
                protocol.RemoveObjectsFromConfiguration(new List<ObjectConfiguration> { objectConfig });
            }
        }

        /// <summary>
        /// Forwards one data value configuration, wrapped in a list, to each matched protocol, and
        /// only while the channel is initialized.
        /// </summary>
        public void AddDataValue(DataValueConfiguration dvConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids)
        {
            if (IsInitialized)
            {

                // Search protocol by the separate identifier
                var sourceProtocols = SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
                var destinationProtocols = DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

                // Update protocols
                foreach (var protocol in sourceProtocols.Concat(destinationProtocols))
                {
                    // Add data value to protocol
                    protocol.AddDataValuesFromConfiguration(new List<DataValueConfiguration> { dvConfig });
                }
            }
            WindowsGateway.GlobalProgressInformation = string.Empty;
        }

        /// <summary>
        /// Forwarded to every matched protocol without an IsInitialized check.
        /// </summary>
        public void RemoveDataValue(DataValueConfiguration dvConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids)
        {
            // Search protocol by the separate identifier
            var sourceProtocols = SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
            var destinationProtocols = DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

            // Update protocols
            foreach (var protocol in sourceProtocols.Concat(destinationProtocols))
            {
                // Remove data value from protocol
                protocol.RemoveDataValuesFromConfiguration(new List<DataValueConfiguration> { dvConfig });
            }
        }

        /// <summary>
        /// Writes the current configuration to filePath; serialization errors are logged and
        /// reported as false instead of thrown.
        /// </summary>
        public bool SaveConfiguration(string filePath)
        {
            try
            {
                ChannelConfiguration.Serialize(ChannelConfiguration, filePath);
                return true;
            }
            catch(Exception e)
            {
                _logger?.Log(e.ToString(), LogLevel.Error);
                return false;
            }
        }

        #region Use-cases
        /// <summary>
        /// Callback handed to the OPC UA and OPC DA servers. For the licence identifier, it updates
        /// the state node of every OPC server with the licence text of the entry whose FeatureID is
        /// 2, or null when there is none, and returns true. Any other identifier is treated as a
        /// BACnet data value: it is first linked to destination values, then registered for COV.
        /// Returns false when the channel has no BACnet client.
        /// </summary>
        public bool AddBACnetClientCOVSubscription(string identifier)
        {
            _logger.Log("AddBACnetClientCOVSubscription for " + identifier, LogLevel.Debug);

            if (identifier.Equals(GlobalIdentifiers.LicenceInformation))
            {
                // Licence information
                foreach (var prot in DestinationProtocols)
                {
                    // lineInfo stays null for other protocol types, and those protocols are not
                    // updated.
                    LicenseInfo lineInfo = null;
                    if (prot.ProtocolType == EWindowsGatewayProtocol.OPCUAServer ||
                        prot.ProtocolType == EWindowsGatewayProtocol.OPCDAServer)
                    {
                        lineInfo = Global.LicenseInfos.FirstOrDefault(i => i.FeatureID == 2);
                    }

                    if (prot.ProtocolType == EWindowsGatewayProtocol.OPCUAServer)
                        ((WindowsGatewayOPCUAServer)prot).UpdateStateNode(identifier, lineInfo?.GetLicenceStateText());
                    else if(prot.ProtocolType == EWindowsGatewayProtocol.OPCDAServer)
                        ((WindowsGatewayOPCDAServer)prot).UpdateStateNode(identifier, lineInfo?.GetLicenceStateText());
                }

                return true;
            }
            else
            {
                // BACnet

                var bacnetclient = SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient) as WindowsGatewayBACNetClient;
                if (bacnetclient != null)
                {
                    // The device part is the text before the first ';', matching device
                    // identifiers in the configuration.
                    string[] idSplit = identifier.Split(';');
                    var sourceConfig = ChannelConfiguration.SourceProtocols.FirstOrDefault(p => p.Guid == bacnetclient.Guid);
                    CombineSingleDataValues(identifier, bacnetclient, sourceConfig);

                    // Registration gets the device configuration matching that device part, or
                    // null when none matches.
                    var devConfig = sourceConfig.Devices.FirstOrDefault(d => d.Identifier.Equals(idSplit[0]));
                    return bacnetclient.RegisterPropertyForCov(identifier, devConfig);
                }
                else
                    return false;
            }            
        }

        /// <summary>
        /// Callback for when a server stops monitoring a value. The BACnet subscription is kept
        /// while either OPC server still lists the identifier among its monitored items. Otherwise
        /// the links to destination values are unsubscribed and cleared and the COV registration is
        /// removed. Returns the result of DeregisterPropertyForCov, logging when it is false, and
        /// false when no deregistration was attempted.
        /// </summary>
        public bool RemoveBACnetClientCOVSubscription(string identifier)
        {
            var bacnetclient = SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient) as WindowsGatewayBACNetClient;
            bool errorOcurred = false;
            var opcUAServer = DestinationProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCUAServer) as WindowsGatewayOPCUAServer;
            var opcDAServer = DestinationProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCDAServer) as WindowsGatewayOPCDAServer;

            bool stillInUse = false;
            if(opcUAServer != null)
            {
                var serverMonitoredItems = opcUAServer.GetMonitoredItemIDs();
                stillInUse = serverMonitoredItems.Contains(identifier);
            }
            if(opcDAServer != null)
            {
                var serverMonitoredItems = opcDAServer.GetMonitoredItemIDs();
                // The OR keeps a hit from the OPC UA server when the DA server does not monitor
                // the identifier.
                stillInUse = stillInUse || serverMonitoredItems.Contains(identifier);
            }

            if (bacnetclient != null && !stillInUse)
            {
                var sourceDvd = bacnetclient.GetDataValues().FirstOrDefault(dv => dv.Identifier.Equals(identifier));
                // Unsubscribing comes before clearing because it is handed the current destination
                // list.
                sourceDvd?.UnSubscribeForDestinationValueChanges(sourceDvd.DestinationValues);
                if (sourceDvd != null)
                    sourceDvd.DestinationValues.Clear();
                errorOcurred = bacnetclient.DeregisterPropertyForCov(identifier);
                if (!errorOcurred)
                    _logger.Log("Removing COV subscription failed for " + identifier, LogLevel.Normal);
            }

            return errorOcurred;
        }

        /// <summary>
        /// Callback that links the value to destinations the same way a COV request does, then asks
        /// the BACnet client for one read. Any exception, including one from a missing BACnet
        /// client, is logged and turned into false.
        /// </summary>
        public bool ReadSingleBACnetDataValue(string identifier)
        {
            _logger.Log("ReadSingleBACnetDataValue for " + identifier, LogLevel.Debug);

            var bacnetclient = SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient) as WindowsGatewayBACNetClient;
            var sourceConfig = ChannelConfiguration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);

            try
            {
                CombineSingleDataValues(identifier, bacnetclient, sourceConfig);
                bacnetclient.ReadSingleDataValue(identifier);
                return true;
            }
            catch(Exception e)
            {
                _logger?.Log(e.ToString(), LogLevel.Error);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Builds an OPC UA server whose address space mirrors the given devices. It adds a licence
        /// state node first, then a device node per device, an object node below it per object and
        /// a variable node per data value, each with conversion rules copied from configuration.
        /// Display names are the configured names when useObjectNamesAsNodeNames is set, otherwise
        /// identifiers. The server is not started here, and an exception stops node creation but is
        /// only logged, so the partly built server is still returned.
        /// </summary>
        public WindowsGatewayProtocol CreateOPCUAServer(ProtocolConfiguration protConfig, List<DeviceConfiguration> devices, bool useObjectNamesAsNodeNames)
        {
            PerformProgress(EWindowsGatewayProtocol.OPCUAServer.ToString(), 0);
            // The three callbacks let the server trigger BACnet COV subscription, its removal and
            // single reads on this channel.
            var opcUAServer = new WindowsGatewayOPCUAServer(protConfig, this, AddBACnetClientCOVSubscription, RemoveBACnetClientCOVSubscription, ReadSingleBACnetDataValue);
            _logger.Log("OPC UA Server erzeugt.", LogLevel.Normal);
            WindowsGateway.GlobalProgressInformation = "OPC UA server created.";
            try
            {
                double progressCounter = 0;
                // Progress weighs each device, object and data value equally. One device with two
                // objects of three values each gives 1 + 2 + 6 = 9 items, so each step adds about
                // 11.1 percent.
                double allItemsCounter = 0;

                // Count all items for progress
                foreach(var dev in devices)
                {
                    allItemsCounter++;
                    foreach (var obj in dev.Objects)
                    {
                        allItemsCounter++;
                        allItemsCounter += obj.DataValues.Count;
                    }
                }

                opcUAServer.AddStateNode(GlobalIdentifiers.LicenceInformation, GlobalIdentifiers.LicenceInformation);

                int i = 0;
                foreach (var d in devices)
                {
                    // Add device node
                    DataValueDescription devDV = new DataValueDescription(d);
                    opcUAServer.AddDeviceNode(useObjectNamesAsNodeNames ? d.Name : devDV.Identifier, devDV.Identifier);

                    string progInfo = "Device node created for " + devDV.Identifier;
                    _logger.Log(progInfo, LogLevel.Debug);
                    progressCounter += 1 / allItemsCounter * 100;
                    // The device counter i is zero-based, so the first device shows as "(0/N)".
                    WindowsGateway.GlobalProgressInformation = string.Format("{0} ({1}/{2})", progInfo, i, protConfig.Devices.Count);
                    PerformProgress(EWindowsGatewayProtocol.OPCUAServer.ToString(), Convert.ToUInt32(progressCounter));
                    i++;

                    // Add object nodes
                    int j = 0;
                    foreach (var obj in d.Objects)
                    {
                        // Add object node
                        DataValueDescription objDV = new DataValueDescription(obj);
                        progInfo = "Object node created for " + devDV.Identifier + ";" + objDV.Identifier;
                        opcUAServer.AddObjectNode(devDV.Identifier, useObjectNamesAsNodeNames ? obj.Name : obj.Identifier, obj.Identifier);

                        _logger.Log(progInfo, LogLevel.Debug);

                        progressCounter += 1 / allItemsCounter * 100;
                        PerformProgress(EWindowsGatewayProtocol.OPCUAServer.ToString(), Convert.ToUInt32(progressCounter));
                        WindowsGateway.GlobalProgressInformation = string.Format("{0} ({1}/{2})", progInfo, j, d.Objects.Count);
                        j++;

                        int k = 0;
                        // Add variable nodes
                        foreach (var dv in obj.DataValues)
                        {
                            var dataValue = opcUAServer.AddVariableNode(objDV.Identifier, dv);
                            if (dataValue != null)
                            {
                                // Destination links left on the returned variable description are
                                // cleared, so only links made later by CombineDataValues or
                                // CombineSingleDataValues apply.
                                dataValue.DestinationValues?.Clear();
                                progInfo = "Variable node created for " + objDV.Identifier + ";" + dv.Identifier;
                                _logger.Log(progInfo, LogLevel.Debug);
                                WindowsGateway.GlobalProgressInformation = string.Format("{0} ({1}/{2})", progInfo, k, obj.DataValues.Count);
                                k++;
                                CreateConversionRules(dataValue, dv);
                            }

                            // Progress advances for every configured data value, even one that
                            // returned no variable node, so the count reaches the total.
                            progressCounter += 1 / allItemsCounter * 100;
                            PerformProgress(EWindowsGatewayProtocol.OPCUAServer.ToString(), Convert.ToUInt32(progressCounter));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(e.ToString(), LogLevel.Error);
            }
            WindowsGateway.GlobalProgressInformation = string.Empty;
            return opcUAServer;
        }

        /// <summary>
        /// Builds an OPC DA server the same way as CreateOPCUAServer, but starts it first with
        /// instanceId and calls SetReady once all nodes exist. Node names follow the global
        /// OPCNodeNamesFromObjectNames setting rather than a parameter. If node creation throws,
        /// the error is logged, SetReady is not reached and the server is still returned.
        /// </summary>
        public WindowsGatewayProtocol CreateOPCDAServer(ProtocolConfiguration protConfig, List<DeviceConfiguration> devices, int instanceId)
        {
            PerformProgress(EWindowsGatewayProtocol.OPCDAServer.ToString(), 0);
            var opcDAServer = new WindowsGatewayOPCDAServer(protConfig, this, AddBACnetClientCOVSubscription, RemoveBACnetClientCOVSubscription, ReadSingleBACnetDataValue);
            _logger.Log("OPC DA server created.", LogLevel.Debug);
            opcDAServer.Start(instanceId);
            try
            {
                double progressCounter = 0;
                double allItemsCounter = 0;

                // Count all items for progress
                foreach (var dev in devices)
                {
                    allItemsCounter++;
                    foreach (var obj in dev.Objects)
                    {
                        allItemsCounter++;
                        allItemsCounter += obj.DataValues.Count;
                    }
                }

                opcDAServer.AddStateNode(GlobalIdentifiers.LicenceInformation, GlobalIdentifiers.LicenceInformation);

                int i = 0;
                foreach (var d in devices)
                {
                    DataValueDescription devDV = new DataValueDescription(d);
                    string nodeName = WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames ? d.Name : devDV.Identifier;
                    opcDAServer.AddDeviceNode(nodeName, devDV.Identifier);
                    string progInfo = "Device node created for " + devDV.Identifier;
                    _logger.Log(progInfo, LogLevel.Debug);
                    progressCounter += 1 / allItemsCounter * 100;
                    PerformProgress(EWindowsGatewayProtocol.OPCDAServer.ToString(), Convert.ToUInt32(progressCounter));
                    WindowsGateway.GlobalProgressInformation = string.Format("{0} ({1}/{2})", progInfo, i, protConfig.Devices.Count);
                    i++;

                    int j = 0;
                    foreach (var obj in d.Objects)
                    {
                        DataValueDescription objDV = new DataValueDescription(obj);
                        progInfo = "Object node created for " + devDV.Identifier + ";" + objDV.Identifier;
                        opcDAServer.AddObjectNode(devDV.Identifier, WindowsGateway.Settings.BACnetClientSettings.OPCNodeNamesFromObjectNames ? obj.Name : objDV.Identifier, objDV.Identifier);
                        _logger.Log(progInfo, LogLevel.Debug);
                        progressCounter += 1 / allItemsCounter * 100;
                        PerformProgress(EWindowsGatewayProtocol.OPCDAServer.ToString(), Convert.ToUInt32(progressCounter));
                        WindowsGateway.GlobalProgressInformation = string.Format("{0} ({1}/{2})", progInfo, j, d.Objects.Count);
                        j++;

                        int k = 0;
                        foreach (var dv in obj.DataValues)
                        {
                            var dataValue = opcDAServer.AddVariableNode(objDV.Identifier, dv);
                            if (dataValue != null)
                            {
                                dataValue.DestinationValues.Clear();
                                progInfo = "Variable node created for " + objDV.Identifier + ";" + dv.Identifier;
                                _logger.Log(progInfo, LogLevel.Debug);
                                WindowsGateway.GlobalProgressInformation = string.Format("{0} ({1}/{2})", progInfo, k, obj.DataValues.Count);
                                k++;
                                CreateConversionRules(dataValue, dv);
                                // Unlike the OPC UA path, progress here advances only for data
                                // values that produced a variable node.
                                progressCounter += 1 / allItemsCounter * 100;
                                PerformProgress(EWindowsGatewayProtocol.OPCDAServer.ToString(), Convert.ToUInt32(progressCounter));
                            }
                        }
                    }
                }
                opcDAServer.SetReady();
            }
            catch (Exception e)
            {
                _logger.Log(e.ToString(), LogLevel.Error);
            }
            WindowsGateway.GlobalProgressInformation = string.Empty;
            return opcDAServer;
        }

        /// <summary>
        /// Creates the OPC UA client's data values object by object and gives each the conversion
        /// rules of the data value configuration with the same identifier. Reading begins later,
        /// through StartRead in StartCommunication. Errors are logged and the client is returned
        /// anyway.
        /// </summary>
        public WindowsGatewayProtocol CreateOPCUAClient(ProtocolConfiguration protConfig, List<DeviceConfiguration> devices)
        {
            PerformProgress(EWindowsGatewayProtocol.OPCUAClient.ToString(), 0);
            var opcUAClient = new WindowsGatewayOPCUAClient(protConfig, this);
            _logger.Log("OPC UA Client erzeugt.", LogLevel.Normal);
            WindowsGateway.GlobalProgressInformation = "OPC UA client created.";
            try
            {
                int i = 0;
                foreach (var dev in devices)
                {
                    string progInfo = "Device node created for " + dev.Identifier;
                    _logger.Log(progInfo, LogLevel.Debug);
                    WindowsGateway.GlobalProgressInformation = string.Format("{0} ({1}/{2})", progInfo, i, protConfig.Devices.Count);

                    i++;

                    foreach (var obj in dev.Objects)
                    {
                        // Add variable nodes
                        var dvds = opcUAClient.CreateDataValues(obj.DataValues);
                        foreach (var dataValue in dvds)
                        {
                            var dvConfig = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(dataValue.Identifier));
                            CreateConversionRules(dataValue, dvConfig);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(e.ToString(), LogLevel.Error);
            }
            WindowsGateway.GlobalProgressInformation = string.Empty;
            return opcUAClient;
        }

        /// <summary>
        /// Same procedure as CreateOPCUAClient, for an OPC DA client.
        /// </summary>
        public WindowsGatewayProtocol CreateOPCDAClient(ProtocolConfiguration protConfig, List<DeviceConfiguration> devices)
        {
            PerformProgress(EWindowsGatewayProtocol.OPCDAClient.ToString(), 0);
            var opcDAClient = new WindowsGatewayOPCDAClient(protConfig, this);
            _logger.Log("OPC DA Client erzeugt.", LogLevel.Normal);
            WindowsGateway.GlobalProgressInformation = "OPC DA client created.";
            try
            {
                int i = 0;
                foreach (var dev in devices)
                {
                    string progInfo = "Device node created for " + dev.Identifier;
                    _logger.Log(progInfo, LogLevel.Debug);
                    WindowsGateway.GlobalProgressInformation = string.Format("{0} ({1}/{2})", progInfo, i, protConfig.Devices.Count);

                    i++;

                    foreach (var obj in dev.Objects)
                    {
                        // Add variable nodes
                        var dvds = opcDAClient.CreateDataValues(obj.DataValues);
                        foreach (var dataValue in dvds)
                        {
                            var dvConfig = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(dataValue.Identifier));
                            CreateConversionRules(dataValue, dvConfig);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(e.ToString(), LogLevel.Error);
            }
            WindowsGateway.GlobalProgressInformation = string.Empty;
            return opcDAClient;
        }

        /// <summary>
        /// Turns each configured conversion rule and its conditions into runtime ConversionRule and
        /// ConversionCondition objects and appends them to the data value's rule list. Existing
        /// rules are kept, so two calls with the same configuration leave each rule twice. Null
        /// arguments throw; otherwise it returns true, also when there are no rules.
        /// </summary>
        public bool CreateConversionRules(DataValueDescription dataValue, DataValueConfiguration valConfig)
        {
            if (dataValue == null)
                throw new ArgumentNullException("DataValueDescription");
            if (valConfig == null)
                throw new ArgumentNullException("DataValueConfiguration");
            if (valConfig.ConversionRules != null && valConfig.ConversionRules.Any())
            {
                foreach (var conversionRuleConfig in valConfig.ConversionRules)
                {
                    ConversionRule rule = new ConversionRule();
                    rule.ConversionArgument = conversionRuleConfig.ConversionArgument;
                    rule.Operator = conversionRuleConfig.Operator;
                    _logger.Log(string.Format("Umrechnungsregel hinzugefügt: Argument: {0} Operator: {1} Datenpunkt: {2}", rule.ConversionArgument, rule.Operator, dataValue.Identifier), LogLevel.Debug);
                    foreach (var conversionRuleConditionConfig in conversionRuleConfig.Conditions)

                    {
                        ConversionCondition condition = new ConversionCondition();
                        condition.Condition = conversionRuleConditionConfig.Condition;
                        condition.ConversionRuleConditionArgument = conversionRuleConditionConfig.ConversionRuleConditionArgument;
                        rule.Conditions.Add(condition);
                        _logger.Log(string.Format("Umrechnungsbedingung hinzugefügt: Argument: {0} Bedingung: {1} Datenpunkt: {2}", condition.ConversionRuleConditionArgument, condition.Condition, dataValue.Identifier), LogLevel.Debug);
                    }
                    dataValue.ConversionRules.Add(rule);
                }
            }
            return true;
        }

        /// <summary>
        /// Applies a configuration comparison to one running protocol; each entry pairs a data
        /// value configuration (Item1) with a rule (Item2). Deleted and changed rules are removed
        /// first, matched by argument and operator, first match only. New and changed ones are then
        /// added by passing Item1 to CreateConversionRules, which appends every rule of that
        /// configuration. Each entry has its own try block, so a failure is logged and the others
        /// still run; always returns true.
        /// </summary>
        public bool UpdateConversionRules(CompareResults compareResults, WindowsGatewayProtocol protocol)
        {  
            // Remove deleted and changed rules
            foreach(var deletedConfigs in compareResults.DeletedConversionRules.Concat(compareResults.ChangedConversionRules))
            {
                try
                {
                    var dataValues = protocol.GetDataValues().FirstOrDefault(d => d.Identifier.Equals(deletedConfigs.Item1.Identifier));
                    var rules = dataValues.ConversionRules.FirstOrDefault(r => r.ConversionArgument == deletedConfigs.Item2.ConversionArgument && r.Operator == deletedConfigs.Item2.Operator);
                    dataValues.ConversionRules.Remove(rules);
                    _logger.Log(string.Format("Umrechnungsregel entfernt: Argument: {0} Operator: {1} Datenpunkt: {2}", rules.ConversionArgument, rules.Operator, dataValues.Identifier), LogLevel.Debug);
                }
                catch(Exception e)
                {
                    _logger.Log(e.ToString(), LogLevel.Error);
                }
            }

            // Add new and changed rules
            foreach (var deletedConfigs in compareResults.NewConversionRules.Concat(compareResults.ChangedConversionRules))
            {
                try
                {
                    var dataValues = protocol.GetDataValues().FirstOrDefault(d => d.Identifier.Equals(deletedConfigs.Item1.Identifier));
                    var dvc = deletedConfigs.Item1;
                    CreateConversionRules(dataValues, dvc);
                }
                catch (Exception e)
                {
                    _logger.Log(e.ToString(), LogLevel.Error);
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the protocol by Guid among sources and destinations, then the data value by
        /// identifier, and appends a rule without conditions. A failed lookup throws with a message
        /// naming the missing Guid or identifier. An existing rule with the same operator and
        /// argument is not checked for.
        /// </summary>
        public void AddConversionRule(Guid protocolGuid, string dataValueIdentifier, EConversionRuleOperator ruleOperator, double ruleArgument)
        {
            var searchProtocol = SourceProtocols.Concat(DestinationProtocols).
                                                 FirstOrDefault(p => p.Guid.Equals(protocolGuid));
            if (searchProtocol == null)
                throw new NotImplementedException(string.Format("Protocol for Guid {0} could not be found", protocolGuid));

            var dataValue = searchProtocol.GetDataValues().FirstOrDefault(d => d.Identifier.Equals(dataValueIdentifier));
            if (dataValue == null)
                throw new NotImplementedException(string.Format("Data value for identifier {0} could not be found", dataValueIdentifier));

            ConversionRule rule = new ConversionRule();
            rule.ConversionArgument = ruleArgument;
            rule.Operator = ruleOperator;
            dataValue.ConversionRules.Add(rule);
        }

        /// <summary>
        /// The rule removed is the first whose operator and argument both equal the given ones. The
        /// double comparison is exact, so a stored 0.1000001 does not match 0.1. A missing rule is
        /// ignored, while a missing protocol or data value throws.
        /// </summary>
        public void RemoveConversionRule(Guid protocolGuid, string dataValueIdentifier, EConversionRuleOperator ruleOperator, double ruleArgument)
        {
            var searchProtocol = SourceProtocols.Concat(DestinationProtocols).
                                                 FirstOrDefault(p => p.Guid.Equals(protocolGuid));
            if (searchProtocol == null)
                throw new NotImplementedException(string.Format("Protocol for Guid {0} could not be found", protocolGuid));

            var dataValue = searchProtocol.GetDataValues().FirstOrDefault(d => d.Identifier.Equals(dataValueIdentifier));
            if (dataValue == null)
                throw new NotImplementedException(string.Format("Data value for identifier {0} could not be found", dataValueIdentifier));

            var rule = dataValue.ConversionRules.FirstOrDefault(r => r.Operator.Equals(ruleOperator) && r.ConversionArgument.Equals(ruleArgument));
            if (rule != null)
                dataValue.ConversionRules.Remove(rule);
        }

        /// <summary>
        /// Rules are addressed by their operator and argument pair, so when two rules share a pair
        /// the condition goes to the first.
        /// </summary>
        public void AddConversionRuleCondition(Guid protocolGuid, string dataValueIdentifier, EConversionRuleOperator ruleOperator, double ruleArgument, EConversionRuleCondition condition, object conditionArgument)
        {
            var searchProtocol = SourceProtocols.Concat(DestinationProtocols).
                                                 FirstOrDefault(p => p.Guid.Equals(protocolGuid));
            if (searchProtocol == null)
                throw new NotImplementedException(string.Format("Protocol for Guid {0} could not be found", protocolGuid));

            var dataValue = searchProtocol.GetDataValues().FirstOrDefault(d => d.Identifier.Equals(dataValueIdentifier));
            if (dataValue == null)
                throw new NotImplementedException(string.Format("Data value for identifier {0} could not be found", dataValueIdentifier));

            var rule = dataValue.ConversionRules.FirstOrDefault(r => r.Operator.Equals(ruleOperator) && r.ConversionArgument.Equals(ruleArgument));
            if (rule == null)
                throw new NotImplementedException(string.Format("ConversionRule for dataValue {0} could not be found", dataValueIdentifier));

            ConversionCondition rc = new ConversionCondition();
            rc.Condition = condition;
            rc.ConversionRuleConditionArgument = conditionArgument;
            rule.Conditions.Add(rc);
        }

        /// <summary>
        /// A condition matches when its enum value is equal and its stored argument's Equals
        /// accepts conditionArgument. A stored boxed int 5 does not match a double 5.0 under that
        /// test. Only the first match is removed.
        /// </summary>
        public void RemoveConversionRuleCondition(Guid protocolGuid, string dataValueIdentifier, EConversionRuleOperator ruleOperator, double ruleArgument, EConversionRuleCondition condition, object conditionArgument)
        {
            var searchProtocol = SourceProtocols.Concat(DestinationProtocols).
                                                 FirstOrDefault(p => p.Guid.Equals(protocolGuid));
            if (searchProtocol == null)
                throw new NotImplementedException(string.Format("Protocol for Guid {0} could not be found", protocolGuid));

            var dataValue = searchProtocol.GetDataValues().FirstOrDefault(d => d.Identifier.Equals(dataValueIdentifier));
            if (dataValue == null)
                throw new NotImplementedException(string.Format("Data value for identifier {0} could not be found", dataValueIdentifier));

            var rule = dataValue.ConversionRules.FirstOrDefault(r => r.Operator.Equals(ruleOperator) && r.ConversionArgument.Equals(ruleArgument));
            if (rule == null)
                throw new NotImplementedException(string.Format("ConversionRule for dataValue {0} could not be found", dataValueIdentifier));

            var cond = rule.Conditions.FirstOrDefault(c => c.Condition == condition && c.ConversionRuleConditionArgument.Equals(conditionArgument));
            if (cond != null)
                rule.Conditions.Remove(cond);
        }

        /// <summary>
        /// Add a protocol which is considered as push
        /// </summary>
        /// <param name="protocol"></param>
        public void AddSourceProtocol(WindowsGatewayProtocol protocol)
        {
            // The Contains check keeps the same protocol from being listed twice.
            if (!SourceProtocols.Contains(protocol))
                SourceProtocols.Add(protocol);
        }

        /// <summary>
        /// Add a protocol which is considered as pull
        /// </summary>
        /// <param name="protocol"></param>
        public void AddDestinationProtocol(WindowsGatewayProtocol protocol)
        {
            // The Contains check keeps the same protocol from being listed twice.
            if (!DestinationProtocols.Contains(protocol))
                DestinationProtocols.Add(protocol);
        }

        /// <summary>
        /// Notifications go only to destination protocols, in list order.
        /// </summary>
        public void DistributeNotification(WindowsGatewayNotification notification)
        {
            foreach (WindowsGatewayProtocol prot in DestinationProtocols)
                prot.HandleNotification(notification);
        }

        /// <summary>
        /// This call and the two cache methods below do nothing when the channel has no BACnet
        /// client; GetBACnetEventCache then returns null.
        /// </summary>
        public void EnableBACnetEventCache()
        {
            WindowsGatewayProtocol protocol = SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
            if (protocol != null)
                ((WindowsGatewayBACNetClient)protocol).EnableEventCache();
        }

        public void DisableBACnetEventCache()
        {
            WindowsGatewayProtocol protocol = SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
            if (protocol != null)
                ((WindowsGatewayBACNetClient)protocol).DisableEventCache();
        }

        public List<WindowsGatewayNotification> GetBACnetEventCache()
        {
            WindowsGatewayProtocol protocol = SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
            if (protocol != null)
                return ((WindowsGatewayBACNetClient)protocol).GetEventCache();
            return null;
        }

        /// <summary>
        /// Only source protocols are searched, and an unknown Guid yields null.
        /// </summary>
        public object ReadSingleDataValue(Guid protocolGuid, string identifier)
        {
            var prot = SourceProtocols.FirstOrDefault(p => p.Guid == protocolGuid);
            if (prot != null)
                return prot.ReadSingleDataValue(identifier);
            else
                return null;
        }

        /// <summary>
        /// Only source protocols are searched; an unknown Guid is ignored.
        /// </summary>
        public void ResetCOVCounter(Guid protocolGuid, string identifier)
        {
            var prot = SourceProtocols.FirstOrDefault(p => p.Guid == protocolGuid);
            if (prot != null)
                prot.ResetCOVCounter(identifier);
        }

        /// <summary>
        /// Finalizes every source and destination protocol, skipping null entries, then empties
        /// both lists and clears IsInitialized so StartCommunication can build the channel again.
        /// CommunicationActive is left unchanged; StopCommunication clears it.
        /// </summary>
        public void DoFinalize()
        {
            foreach (var protocol in SourceProtocols.Concat(DestinationProtocols))
            {
                if (protocol == null)
                    continue;
                protocol.DoFinalize();
            }
            SourceProtocols?.Clear();
            DestinationProtocols?.Clear();
            IsInitialized = false;
        }

        /// <summary>
        /// Gathers the current data value descriptions of all source protocols into one new list,
        /// in protocol order.
        /// </summary>
        public List<DataValueDescription> GetAllSourceDataValues()
        {
            List<DataValueDescription> alldvd = new List<DataValueDescription>();
            foreach (var prot in SourceProtocols)
                alldvd.AddRange(prot?.GetDataValues());
            return alldvd;
        }

        /// <summary>
        /// Gathers the current data value descriptions of all destination protocols into one new
        /// list, in protocol order.
        /// </summary>
        public List<DataValueDescription> GetAllDestinationDataValues()
        {
            List<DataValueDescription> alldvd = new List<DataValueDescription>();
            foreach (var prot in DestinationProtocols)
                alldvd.AddRange(prot?.GetDataValues());
            return alldvd;
        }
    }
}
