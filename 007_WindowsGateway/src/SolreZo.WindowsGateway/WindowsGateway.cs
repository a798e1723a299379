/*
 * Central gateway object for the service: it owns the running channels and a list of editable
 * working configurations, re-validates license features on a timer, and hands out (or creates and
 * connects) the BACnet, OPC UA and OPC DA client protocol objects that other calls need. Most
 * public methods find a channel configuration by Guid, looking first in the running Channels and
 * then in WorkingConfigurations, and then edit its protocol → device → object → data value tree,
 * where identifiers are built by joining device, object and property parts with ';'. Settings live
 * in a static property that sorting, BACnet setup and object patterns all read. Static progress
 * and cancel fields let long scans report to, and be stopped by, other callers. The BACnet network
 * settings are written to and read from an ini-style file in the application data folder.
 */
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.BACnetObjectLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Timers;
using System.Reflection;
using System.ServiceProcess;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Gateway instance registered with GatewayController in its constructor; it keeps all
    /// per-process state in its lists and timers, plus the static members below that are shared by
    /// every instance.
    /// </summary>
    public class WindowsGateway
    {
        /// <summary>
        /// Created and started by the constructor with a 30 minute interval; each elapse re-checks
        /// every license feature through PerformLicenseCheck().
        /// </summary>
        private Timer _licenseCheckTimer;
        /// <summary>
        /// Grace period in hours, used both to build the stop timer's interval and in the stop
        /// message. With 24 the interval is 24 * 60 * 60 * 1000 = 86,400,000 ms, which is one day.
        /// </summary>
        private static double _hoursAfterGWStopsAfterLicenseGotInvalid = 24;
        /// <summary>
        /// Grace timer: it is started only when a feature goes from valid to invalid, and when it
        /// elapses every channel is stopped. The static hours field is initialised before any
        /// instance exists, so the interval is already set here. A System.Timers.Timer has
        /// AutoReset true by default, so while it stays enabled it fires again every period.
        /// </summary>
        private Timer _licenceGotInvalidTimer = new Timer(_hoursAfterGWStopsAfterLicenseGotInvalid * 60 * 60 * 1000);
        /// <summary>
        /// License session object: it is logged into and out of once per feature check, and it also
        /// serves license file import, key registration, the machine fingerprint and the local
        /// license list.
        /// </summary>
        private SentinelLicense _sentinel = new SentinelLicense();
        private Logger _logger;
        /// <summary>
        /// Shared by every instance and replaced only by the constructor and UpdateSettings.
        /// Sorting, BACnet device-search options, object and data value patterns and the HTTP port
        /// all read it, so it must be set before any of those are used.
        /// </summary>
        public static WindowsGatewaySettings Settings { get; private set; }
        /// <summary>
        /// Reads the static Settings, so it is only meaningful after the constructor has stored
        /// them.
        /// </summary>
        public int HTTPPort { get { return Settings.HTTPPort; } }
        public string LogLevel { get { return Settings.Loglevel.ToString(); }  }
        /// <summary>
        /// Running channels in insertion order. GetDeviceErrors indexes into this list by position,
        /// and the GetOrCreate… helpers may append empty channels to it when no suitable channel
        /// exists.
        /// </summary>
        public List<WindowsGatewayChannel> Channels = new List<WindowsGatewayChannel>();
        /// <summary>
        /// Configurations that are edited without a running channel. Lookups by Guid fall back to
        /// this list, and when a channel has no configuration, its first entry (FirstOrDefault) is
        /// used as a default.
        /// </summary>
        public List<ChannelConfiguration> WorkingConfigurations = new List<ChannelConfiguration>();

        /// <summary>
        /// Resolved on every access through ApplicationDataPath, so reading this path also creates
        /// the data folder if it is missing.
        /// </summary>
        public static string DefaultConfigurationFile { get { return Path.Combine(ApplicationDataPath, "DefaultConfiguration.xml"); } }
        public static string ApplicationDataPath
        {
            get
            {
                // Built from the machine-wide common application data folder plus two fixed
                // subfolder names. The folder is created on demand on each access, so every path
                // derived from it points into an existing directory.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SELLARIO", "WindowsGateway");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                return path;
            }
        }
        /// <summary>
        /// This ini file is both passed to the BACnet client's Connect call and rewritten or parsed
        /// by SetNetworkSettings and GetNetworkSettings.
        /// </summary>
        public static string DefaultBACnetIniFile { get { return Path.Combine(ApplicationDataPath, "BACnetClient.ini"); } }
        public static string DefaultLogFile { get { return Path.Combine(ApplicationDataPath, "WindowsGateway.log"); } }
        /// <summary>
        /// Status text that long configuration operations set while they work; the methods that set
        /// it assign string.Empty before they return normally.
        /// </summary>
        public static string GlobalProgressInformation = string.Empty;
        public static string LastWriteValueError = string.Empty;

        /// <summary>
        /// CompleteDeviceScan clears this at its start and polls it after each object. Setting it
        /// to true from another caller ends the scan after the current object, and the scan then
        /// resets it to false.
        /// </summary>
        public static bool ScanDeviceCancelledFlag = false;
        /// <summary>
        /// Written by CompleteDeviceScan before each object's properties are read. The text names
        /// the object and device; the percentage is that object's position within the current
        /// device's object list.
        /// </summary>
        public static string ScanDeviceProgressText;
        public static int ScanDeviceProgressPercentage;

        /// <summary>
        /// Address and port pairs that ConnectionIsAlreadyUsed has found free and claimed for this
        /// instance. Entries are only ever added, so a claimed pair counts as this program's own
        /// from then on.
        /// </summary>
        private List<KeyValuePair<string, uint>> _currentAddressesAndPorts = new List<KeyValuePair<string, uint>>();

        /// <summary>
        /// Start-up order: the static settings are stored first, the HTTP server is started on the
        /// configured port, this instance is registered with GatewayController, and then the logger
        /// and the 30 minute license timer are set up. No license check runs here, so the first
        /// periodic check comes after 30 minutes unless a caller triggers one sooner.
        /// </summary>
        public WindowsGateway(WindowsGatewaySettings settings, Logger logger, ref string errors)
        {
            Settings = settings;
            // errors is passed on as an out argument, so whatever the caller placed in it is
            // replaced by HTTPServer.Start's error text.
            HTTPServer.Start(settings.HTTPPort, out errors);
            GatewayController.SetGatewayObject(this);
            _logger = logger;
            _licenseCheckTimer = new Timer(30 * 60 * 1000);
            _licenseCheckTimer.Elapsed += LicenseCheckTimer_Elapsed;
            _licenseCheckTimer.Start();
        }

        /// <summary>
        /// Raised by UpdateSettings after the new settings have been stored and saved, carrying the
        /// new settings in a SettingsChangedEventArgs.
        /// </summary>
        public event EventHandler SettingsChangedEvent;
        protected virtual void OnSettingsChangedEvent(SettingsChangedEventArgs e)
        {
            SettingsChangedEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Parameterless entry point used by the periodic timer; it re-validates every feature
        /// declared in EAvailableFeatures.
        /// </summary>
        public void PerformLicenseCheck()
        {
            CheckLicenseFeatures();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread when no SynchronizingObject
        /// is set, so this check runs outside the thread that created the gateway.
        /// </summary>
        private void LicenseCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            PerformLicenseCheck();
        }

        /// <summary>
        /// Each value of the EAvailableFeatures enum is cast to int and checked in turn. Each check
        /// does its own login and logout and replaces that feature's entry in Global.LicenseInfos.
        /// </summary>
        public void CheckLicenseFeatures()
        {
            foreach (int featureID in System.Enum.GetValues(typeof(EAvailableFeatures)))
            {
                PerformLicenseCheck(featureID);
            }
        }

        /// <summary>
        /// Re-validates one feature. It removes the feature's previous entry, logs in, builds a new
        /// LicenseInfo through the wrapper, stores it and logs out. It then compares the old and
        /// new validity to start or stop the grace timer. For the Settings feature only, it also
        /// pushes the new state text to every OPC UA and OPC DA server destination of the running
        /// channels.
        /// </summary>
        public void PerformLicenseCheck(int featureId)
        {
            LicenseInfo oldInfo = Global.LicenseInfos.FirstOrDefault(i => i.FeatureID == featureId);
            // A feature with no previous entry counts as invalid. A first check that already fails
            // therefore does not start the grace timer: only a change from valid to invalid does.
            bool oldLicenseIsValid = oldInfo != null ? oldInfo.Valid : false;

            // The old entry is removed before the new one is added, so each check replaces the
            // feature's entry rather than adding a second one.
            if (oldInfo != null)
                Global.LicenseInfos.Remove(oldInfo);
            // The login result is handed to the wrapper so the LicenseInfo can reflect a failed
            // login. The logout below runs whatever the result was.
            bool loggedIn = _sentinel.Login(featureId);
            var licenseInfo = new Sentinel2WindowsGatewayWrapper(_sentinel).GetLicenseInfo(featureId, loggedIn);
            Global.LicenseInfos.Add(licenseInfo);
            _sentinel.Logout(featureId);
            // Every invalid result is logged, so a feature that stays invalid logs an error on
            // each 30 minute check.
            if (!licenseInfo.Valid)
                _logger.Log("License check failed: " + licenseInfo.ErrorMessage, SolreZo.WindowsGateway.LogLevel.Error);
            // Transitions: valid → invalid subscribes the handler and starts the grace timer;
            // invalid → valid unsubscribes and stops it if it is running; an unchanged state does
            // nothing. Repeated invalid results therefore leave a running grace timer alone, so
            // the countdown is not restarted.
            if (oldLicenseIsValid && !licenseInfo.Valid)
            {
                _licenceGotInvalidTimer.Elapsed += LicenceGotInvalidTimer_Elapsed;
                _licenceGotInvalidTimer.Start();
            }
            else if (!oldLicenseIsValid && licenseInfo.Valid)
            {
                // The handler is unsubscribed only while the timer is enabled, which pairs this
                // removal with the subscription made when the timer was started.
                if (_licenceGotInvalidTimer.Enabled)
                {
                    _licenceGotInvalidTimer.Elapsed -= LicenceGotInvalidTimer_Elapsed;
                    _licenceGotInvalidTimer.Stop();
                }
            }

            if (Channels != null)
            {
                // Only the Settings feature is shown on the servers' license information node;
                // checks of other features update Global.LicenseInfos but no nodes.
                if (licenseInfo.FeatureID == (int)EAvailableFeatures.Settings)
                {
                    foreach (WindowsGatewayChannel channel in Channels)
                    {
                        foreach (WindowsGatewayProtocol destinationProtocol in channel.DestinationProtocols)
                        {
                            // The cast is chosen from ProtocolType, so a destination that reports
                            // OPCUAServer or OPCDAServer must be an instance of the matching
                            // server class.
                            if (destinationProtocol.ProtocolType == EWindowsGatewayProtocol.OPCUAServer)
                            {
                                WindowsGatewayOPCUAServer uaServer = (WindowsGatewayOPCUAServer)destinationProtocol;
                                uaServer.UpdateStateNode(GlobalIdentifiers.LicenceInformation, licenseInfo.GetLicenceStateText());
                            }
                            else if (destinationProtocol.ProtocolType == EWindowsGatewayProtocol.OPCDAServer)
                            {
                                WindowsGatewayOPCDAServer daServer = (WindowsGatewayOPCDAServer)destinationProtocol;
                                daServer.UpdateStateNode(GlobalIdentifiers.LicenceInformation, licenseInfo.GetLicenceStateText());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the grace period has passed. Every running channel is stopped with a message
        /// that names the hours, for example "License invalid since 24 hours." with the default of
        /// 24.
        /// </summary>
        private void LicenceGotInvalidTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            foreach (var channel in Channels)
                channel.StopCommunication($"License invalid since {_hoursAfterGWStopsAfterLicenseGotInvalid} hours.");
        }

        /// <summary>
        /// Reads the whole license file as text and passes it to _sentinel.Update. It then
        /// re-checks only the Settings feature, so the grace timer and server state nodes follow
        /// the imported license at once, and returns Update's result string. File read errors
        /// propagate to the caller.
        /// </summary>
        public string ImportLicenseFile(string licenseFile)
        {
            string result = _sentinel.Update(System.IO.File.ReadAllText(licenseFile));
            PerformLicenseCheck((int)EAvailableFeatures.Settings);
            return result;
        }
        /// <summary>
        /// Logs the registration target, registers the key and logs any non-blank error text
        /// reported through lastError. The Settings feature is re-checked whether or not
        /// registration reported an error, and the register call's result string is returned as it
        /// is.
        /// </summary>
        public string RegisterLicenseKey(string licenseKey)
        {
            _logger.Log($"Registering license key at EMS Server ({SentinelLicense.ServerUrl})", SolreZo.WindowsGateway.LogLevel.Normal);
            string lastError = string.Empty;
            string result = _sentinel.RegisterLicenseKey(licenseKey, out lastError);
            if (!string.IsNullOrWhiteSpace(lastError))
                _logger.Log($"Error in RegisterLicenseKey:{lastError}", SolreZo.WindowsGateway.LogLevel.Error);
            PerformLicenseCheck((int)EAvailableFeatures.Settings);
            return result;
        }

        public string GetMachineFingerprint() { return _sentinel.GetMachineInfo(); }

        /// <summary>
        /// The errors argument is handed to GetLocalLicenses as an out parameter, so any incoming
        /// value is replaced. The licenses come back as the returned XML node's InnerXml.
        /// </summary>
        public string GetLocalLicenses(ref string errors) { return _sentinel.GetLocalLicenses(out errors).InnerXml; }

        /// <summary>
        /// Creates one channel from a configuration, initialises it from the configuration file
        /// path and appends it to Channels. Communication starts only when Settings exist and
        /// AutostartCommunication is set.
        /// </summary>
        public void Initialize(ChannelConfiguration config, string configFilePath, Logger logger)
        {
            WindowsGatewayChannel channel = new WindowsGatewayChannel();
            channel.Initialize(config, configFilePath, logger);
            Channels.Add(channel);

            if (Settings != null && Settings.AutostartCommunication)
            {
                channel.StartCommunication();
                // The feature checked depends on Global.LicenseType: 0 checks SettingsTwoChannels,
                // any other value checks Settings. The check runs after StartCommunication, so the
                // channel is already running when the license state is refreshed.
                PerformLicenseCheck(Global.LicenseType == 0 ? (int)EAvailableFeatures.SettingsTwoChannels : (int)EAvailableFeatures.Settings);
            }
        }

        /// <summary>
        /// The order is: replace the static Settings, write them to the settings file, apply the
        /// device-search options to the active BACnet client if one exists, then raise
        /// SettingsChangedEvent. If serialization throws, Settings have already been replaced but
        /// the client and listeners are not updated.
        /// </summary>
        public void UpdateSettings(WindowsGatewaySettings newSettings)
        {
            Settings = newSettings;
            WindowsGatewaySettings.Serialize(newSettings, WindowsGatewaySettings.SettingsFile);
            var bacnetClient = GetActiveBACnetClient();
            if (bacnetClient != null)
            {
                var bcs = Settings.BACnetClientSettings;
                // Only the four device-search options are pushed to a running client; other BACnet
                // client settings are not re-applied here.
                bacnetClient.SetDeviceSearchOptions(bcs.EnableDeviceSearch, bcs.EnablePermanentDeviceSearch, bcs.DeviceSearchIntervalInMinutes, bcs.DeviceSearchLengthInSeconds);
            }
            OnSettingsChangedEvent(new SettingsChangedEventArgs(Settings));
        }

        /// <summary>
        /// Blocking device search. It gets, or creates and connects, the BACnet client, applies the
        /// global-broadcast WhoIs option, empties the client's found list, searches the instance
        /// range fromSearch..toSearch, sleeps waitingTime milliseconds on the calling thread, stops
        /// the search and returns the client's FoundDevices. The client is also handed back through
        /// bacNetClient.
        /// </summary>
        public List<BACnetDeviceInstance> SearchForBACnetDevices(uint fromSearch, uint toSearch, uint waitingTime, out WindowsGatewayBACNetClient bacNetClient, out string errors)
        {
            errors = string.Empty;
            List<BACnetDeviceInstance> foundDevices = new List<BACnetDeviceInstance>();
            bacNetClient = GetOrCreateActiveBACnetClient();
            bacNetClient.SetAllowWhoisAsGlobalBroadcast(Settings.BACnetClientSettings.UseGlobalBcastWhoIs);
            bacNetClient.FoundDevices.Clear();
            // When StartSearchDevices reports false there is no wait and an error text is set, but
            // StopSearch still runs and whatever FoundDevices holds is still returned.
            bool searchIsDone = bacNetClient.StartSearchDevices(fromSearch, toSearch);
            if (searchIsDone)
                // Warten, bis gewuenschte Zeitdauer vergangen ist
                System.Threading.Thread.Sleep((int)waitingTime);
            else
            {
                errors = "Error occured during device search.";
            }
            bacNetClient.StopSearch();
            foundDevices = bacNetClient.FoundDevices;
            return foundDevices;
        }

        /// <summary>
        /// Two phases. First, if no channel holds a BACnet client, one is created: it goes into the
        /// first channel whose configuration has a BACnet source protocol, or into a new empty
        /// channel. Its protocol configuration comes from that channel, or else from the first
        /// working configuration, or else a blank one. Second, if BACnetObjectFactory is not
        /// connected, the client is connected with the protocol settings found the same way.
        /// Connection failures are raised as ApplicationException.
        /// </summary>
        public WindowsGatewayBACNetClient GetOrCreateActiveBACnetClient()
        {
            WindowsGatewayBACNetClient bacNetClient = GetActiveBACnetClient();
            if (bacNetClient == null)
            {
                WindowsGatewayChannel bacnetChannel = null;
                foreach (WindowsGatewayChannel channel in Channels)
                {
                    // Channels are matched by their configuration here, not by a running protocol,
                    // because no running BACnet client exists at this point.
                    ProtocolConfiguration bacnetProtocol = channel.ChannelConfiguration?.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                    if (bacnetProtocol != null)
                    {
                        bacnetChannel = channel;
                        break;
                    }
                }
                if (bacnetChannel == null)
                {
                    bacnetChannel = new WindowsGatewayChannel();
                    // The new empty channel stays in Channels, so later lookups find it and its
                    // client.
                    Channels.Add(bacnetChannel);
                }
                ChannelConfiguration bacnetConfig = bacnetChannel.ChannelConfiguration;
                if (bacnetConfig == null)
                    bacnetConfig = WorkingConfigurations.FirstOrDefault();
                ProtocolConfiguration protConfig = bacnetConfig?.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                if (protConfig == null)
                    protConfig = new ProtocolConfiguration();
                bacNetClient = new WindowsGatewayBACNetClient(protConfig, bacnetChannel);
                // Adding the client to the channel's running SourceProtocols makes
                // GetActiveBACnetClient return it on later calls, so it is created only once.
                bacnetChannel.SourceProtocols.Add(bacNetClient);
            }

            // The connection state is held by the static BACnetObjectFactory rather than the
            // client instance, so Connect runs only while the factory reports it is not connected.
            if (!BACnetObjectFactory.IsConnected)
            {
                WindowsGatewayChannel channelForClient = null;
                foreach (WindowsGatewayChannel channel in Channels)
                {
                    ProtocolConfiguration bacnetProtocol = channel.ChannelConfiguration?.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                    // This search also accepts a channel that holds a running BACnet client
                    // without one in its configuration, so it normally finds the channel chosen or
                    // created in the first phase.
                    WindowsGatewayBACNetClient bacnetClient = (WindowsGatewayBACNetClient)channel.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                    if (bacnetProtocol != null || bacnetClient != null)
                    {
                        channelForClient = channel;
                        break;
                    }
                }
                if (channelForClient == null)
                {
                    channelForClient = new WindowsGatewayChannel();
                    Channels.Add(channelForClient);
                }
                ChannelConfiguration bacnetConfig = channelForClient.ChannelConfiguration;
                if (bacnetConfig == null)
                    bacnetConfig = WorkingConfigurations.FirstOrDefault();
                ProtocolConfiguration protConfig = bacnetConfig?.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                if (protConfig == null)
                    protConfig = new ProtocolConfiguration();
                // The executing assembly's name and version are passed to Connect.
                AssemblyName executingAssemblyName = Assembly.GetExecutingAssembly().GetName();
                string programName = executingAssemblyName.Name;
                string programVersion = executingAssemblyName.Version.ToString();
                try
                {
                    // Connect gets fixed arguments, the ini file written by SetNetworkSettings,
                    // and the protocol settings of the configuration found above. A false return
                    // raises an exception, which the catch below wraps again, so the caller sees
                    // "BACnetClient connect error" with "Connect returned false" as its
                    // InnerException.
                    if (!bacNetClient.Connect(50, "SELLARIO GmbH", DefaultBACnetIniFile, programName, programVersion, false, protConfig.ProtocolSettings))
                        throw new ApplicationException("BACnetClient.Connect returned false");
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("BACnetClient connect error", ex);
                }
            }
            return bacNetClient;
        }

        /// <summary>
        /// Returns the running OPC UA client of the given channel and protocol Guids. Failing that,
        /// it creates one in the first channel whose configuration has an OPC UA client protocol,
        /// which need not be the requested channel, or in a new empty channel. A blank protocol
        /// configuration is marked as OPCUAClient so the new client knows its type.
        /// </summary>
        public WindowsGatewayOPCUAClient GetOrCreateActiveOPCUAClient(Guid channelGuid, Guid sourceProtocolGuid)
        {
            WindowsGatewayOPCUAClient opcuaClient = GetActiveOPCUAClient(channelGuid, sourceProtocolGuid);
            if (opcuaClient == null)
            {
                WindowsGatewayChannel opcuaChannel = null;
                foreach (WindowsGatewayChannel channel in Channels)
                {
                    ProtocolConfiguration opcuaProtocol = channel.ChannelConfiguration?.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCUAClient);
                    if (opcuaProtocol != null)
                    {
                        opcuaChannel = channel;
                        break;
                    }
                }
                if (opcuaChannel == null)
                {
                    opcuaChannel = new WindowsGatewayChannel();
                    Channels.Add(opcuaChannel);
                }
                ChannelConfiguration channelConfig = opcuaChannel.ChannelConfiguration;
                if (channelConfig == null)
                    channelConfig = WorkingConfigurations.FirstOrDefault();
                ProtocolConfiguration protConfig = channelConfig?.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCUAClient);
                if (protConfig == null)
                    protConfig = new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.OPCUAClient };
                // The new client is added to the channel's running SourceProtocols, so later calls
                // can find it in that channel.
                opcuaClient = new WindowsGatewayOPCUAClient(protConfig, opcuaChannel);
                opcuaChannel.SourceProtocols.Add(opcuaClient);
            }
            return opcuaClient;
        }
        /// <summary>
        /// Returns the running OPC DA client if GetActiveOPCDAClient finds one. Otherwise it builds
        /// a new client and reports through isTemporary whether the client belongs to no channel,
        /// in which case the caller must call DoFinalize on it when done.
        /// </summary>
        public WindowsGatewayOPCDAClient GetOrCreateActiveOPCDAClient(Guid channelGuid, Guid sourceProtocolGuid, out bool isTemporary)
        {
            isTemporary = false;
            WindowsGatewayOPCDAClient opcdaClient = GetActiveOPCDAClient(channelGuid, sourceProtocolGuid);

            if (opcdaClient == null)
            {
                WindowsGatewayChannel opcdaChannel = null;
                ChannelConfiguration config = null;
                ProtocolConfiguration protocol = null;

                //try to find protocol among existing channels
                foreach (WindowsGatewayChannel channel in Channels)
                {
                    ProtocolConfiguration opcdaProtocol = channel.ChannelConfiguration?.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCDAClient);
                    // A channel qualifies if its configuration has any OPC DA client protocol, or
                    // a protocol of any type whose Guid equals sourceProtocolGuid.
                    if (opcdaProtocol != null || channel.ChannelConfiguration?.SourceProtocols.FirstOrDefault(p => p.Guid.Equals(sourceProtocolGuid)) != null)
                    {
                        opcdaChannel = channel;
                        break;
                    }
                }
                // With no qualifying channel, only a working configuration with exactly
                // channelGuid is used; the client then has no channel and is flagged temporary. If
                // that lookup also fails, isTemporary stays false and a client with a blank
                // OPCDAClient configuration and no channel is returned.
                if (opcdaChannel == null)
                {
                    //try to find protocol config
                    config = WorkingConfigurations.FirstOrDefault(c => c.Guid.Equals(channelGuid));
                    if (config != null)
                    {
                        isTemporary = true;
                    }
                }
                else
                {
                    config = opcdaChannel.ChannelConfiguration;
                    if (config == null)
                        config = WorkingConfigurations.FirstOrDefault();
                }
                // The protocol configuration is picked by sourceProtocolGuid, not by type; if none
                // matches, a blank configuration of type OPCDAClient is used.
                protocol = config?.SourceProtocols.FirstOrDefault(p => p.Guid.Equals(sourceProtocolGuid)) ?? new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.OPCDAClient };
                opcdaClient = new WindowsGatewayOPCDAClient(protocol, opcdaChannel);
                // The client is attached only to a real channel, and only if that channel has no
                // running protocol with the same Guid yet.
                if (opcdaChannel != null && opcdaChannel.SourceProtocols.FirstOrDefault(p => p.Guid.Equals(sourceProtocolGuid)) == null)
                    opcdaChannel.SourceProtocols.Add(opcdaClient);
            }
            return opcdaClient;
        }

        /// <summary>
        /// Builds a new, unsaved channel configuration. It returns null if either list is empty and
        /// uses only the first source protocol type. Every protocol gets a fresh Guid. A
        /// BACnetServer destination gets one device with a single object that mirrors the device.
        /// The channel configuration's own Guid is not assigned here.
        /// </summary>
        public ChannelConfiguration CreateDefaultConfiguration(List<EWindowsGatewayProtocol> sourceProtocols, List<EWindowsGatewayProtocol> destinationProtocols, List<object> parameters)
        {
            if (sourceProtocols.Count == 0 || destinationProtocols.Count == 0)
                return null;

            ChannelConfiguration channelConfig = new ChannelConfiguration();
            ProtocolConfiguration sourceProtocol = new ProtocolConfiguration();
            sourceProtocol.Guid = Guid.NewGuid();
            sourceProtocol.ProtocolType = sourceProtocols[0];
            // For a BACnet source the client is created and connected now; the returned client is
            // not used, only the side effect is needed.
            if (sourceProtocols[0] == EWindowsGatewayProtocol.BACnetClient)
            {
                var bacnetClient = GetOrCreateActiveBACnetClient();
            }
            foreach (EWindowsGatewayProtocol p in destinationProtocols)
            {
                var destProt = new ProtocolConfiguration();
                destProt.Guid = Guid.NewGuid();
                destProt.ProtocolType = p;
                channelConfig.DestinationProtocols.Add(destProt);
                if (p == EWindowsGatewayProtocol.BACnetServer)
                {
                    DeviceConfiguration dev = new DeviceConfiguration();
                    dev.Identifier = "{Device,0}";
                    dev.Name = "OPC2BACnet";
                    dev.Number = 0;
                    destProt.Devices.Add(dev);
                    ObjectConfiguration obj = new ObjectConfiguration();
                    // The object identifier repeats the device identifier in both parts, giving
                    // "{Device,0};{Device,0}".
                    obj.Identifier = $"{dev.Identifier};{dev.Identifier}";
                    obj.Name = dev.Name;
                    obj.Number = 0;
                    dev.Objects.Add(obj);
                }
            }
            // The source protocol is added after the destination loop, and defaults are then
            // applied to every protocol, source first, through AddProtocolDefaultSettings.
            channelConfig.SourceProtocols.Add(sourceProtocol);
            foreach (ProtocolConfiguration protocol in channelConfig.SourceProtocols.Concat(channelConfig.DestinationProtocols))
                AddProtocolDefaultSettings(protocol);
            return channelConfig;
        }

        /// <summary>
        /// Returns the protocol's devices in a new list ordered by Name or by Number, depending on
        /// Settings.SortOrder, and returns null for any other sort order. With recursive set, each
        /// device's Objects are replaced by a sorted copy, and a null result keeps the existing
        /// list.
        /// </summary>
        private List<DeviceConfiguration> SortDevices(ProtocolConfiguration protocolConfig, bool recursive)
        {
            List<DeviceConfiguration> sortedDevs = null;
            if (Settings.SortOrder == ESortOrder.Name)
                sortedDevs = protocolConfig.Devices.OrderBy(d => d.Name).ToList();
            else if (Settings.SortOrder == ESortOrder.Instance)
                sortedDevs = protocolConfig.Devices.OrderBy(d => d.Number).ToList();
            if (recursive && sortedDevs != null)
            {
                foreach (DeviceConfiguration dev in sortedDevs)
                {
                    dev.Objects = SortObjects(dev, recursive) ?? dev.Objects;
                }
            }
            return sortedDevs;
        }

        /// <summary>
        /// Like SortDevices, one level down. Objects are ordered by Name or by Number; with
        /// recursive set, each object's DataValues are replaced by a sorted copy, or kept if the
        /// sort returns null.
        /// </summary>
        private List<ObjectConfiguration> SortObjects(DeviceConfiguration deviceConfig, bool recursive)
        {
            List<ObjectConfiguration> sortedObjs = null;
            if (Settings.SortOrder == ESortOrder.Name)
                sortedObjs = deviceConfig.Objects.OrderBy(o => o.Name).ToList();
            else if (Settings.SortOrder == ESortOrder.Instance)
                sortedObjs = deviceConfig.Objects.OrderBy(o => o.Number).ToList();
            if (recursive && sortedObjs != null)
            {
                foreach (ObjectConfiguration obj in sortedObjs)
                {
                    obj.DataValues = SortDataValues(obj) ?? obj.DataValues;
                }
            }
            return sortedObjs;
        }

        /// <summary>
        /// In Name mode, data values are ordered by Identifier, not by a name. Any sort order other
        /// than Name or Instance gives null, which callers treat as "keep as is".
        /// </summary>
        private List<DataValueConfiguration> SortDataValues(ObjectConfiguration objectConfig)
        {
            if (Settings.SortOrder == ESortOrder.Name)
                return objectConfig.DataValues.OrderBy(d => d.Identifier).ToList();
            else if (Settings.SortOrder == ESortOrder.Instance)
                return objectConfig.DataValues.OrderBy(d => d.Number).ToList();
            else
                return null;
        }

        /// <summary>
        /// Builds device configurations for the requested identifiers and returns them in
        /// createdDevices. The configuration itself only gains the source protocol entry if it was
        /// missing. Identifiers already present in that protocol are skipped. BACnet devices are
        /// taken from the client's offline cache and filled with their cached objects; OPC UA and
        /// OPC DA devices are created with the identifier as their name.
        /// </summary>
        private List<DeviceConfiguration> AddDevicesToConfiguration(ChannelConfiguration configuration, List<string> deviceIDs, EWindowsGatewayProtocol sourceProtocol)
        {
            List<DeviceConfiguration> createdDevices = new List<DeviceConfiguration>();
            if (sourceProtocol == EWindowsGatewayProtocol.BACnetClient)
            {
                WindowsGatewayBACNetClient client = GetOrCreateActiveBACnetClient();
                GlobalProgressInformation = "Creating standard properties...";
                // The standard pattern is created from the current Settings before any device is
                // built.
                client.CreateStandardPattern(Settings);
                var oldSourceProtocol = configuration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                if (oldSourceProtocol == null)
                {
                    oldSourceProtocol = new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.BACnetClient };
                    configuration.SourceProtocols.Add(oldSourceProtocol);
                }
                // Create a new device configuration
                List<BACNetDeviceInformation> bacNetDevices = client.GetOfflineDevices();
                // A requested identifier that is not in the offline device cache is skipped
                // silently, so the result can be shorter than deviceIDs.
                foreach (string devId in deviceIDs)
                {
                    BACNetDeviceInformation bacNetDevice = bacNetDevices.FirstOrDefault(d => d.Identifier.Equals(devId));
                    if (bacNetDevice != null)
                    {
                        if (oldSourceProtocol.Devices.FirstOrDefault(d => d.Identifier.Equals(bacNetDevice.Identifier)) != null)
                        {
                            continue;
                        }
                        var newDevice = new DeviceConfiguration()
                        {
                            Identifier = bacNetDevice.Identifier,
                            Number = bacNetDevice.GetInstanceNumber(),
                            Name = bacNetDevice.Name,
                        };
                        AddDeviceDefaultSettings(newDevice, sourceProtocol);
                        // The client's exchange set is narrowed to this one device before its
                        // cached objects are read.
                        client.SetExchangeDevices(new List<string>() { newDevice.Identifier });
                        GlobalProgressInformation = $"Reading objects from device {newDevice.Identifier}";
                        List<BACNetObjectInformation> bacnetObjects = client.GetOfflineObjectsForDevice(bacNetDevice.Identifier);
                        // Add objects to new device
                        if (bacnetObjects != null)
                        {
                            // AddObjectsToConfiguration searches oldSourceProtocol.Devices, where
                            // newDevice has not been added, so it builds its objects on a device
                            // taken from the offline cache. The objects it returns are then
                            // attached to newDevice here.
                            var objects = AddObjectsToConfiguration(oldSourceProtocol, bacnetObjects.Select(o => o.Identifier).ToList(), bacNetDevice.Identifier);
                            newDevice.Objects.AddRange(objects);
                        }
                        // Add device to configuration
                        createdDevices.Add(newDevice);
                    }
                }
            }
            else if (sourceProtocol == EWindowsGatewayProtocol.OPCUAClient)
            {
                // Create a new device configuration
                GlobalProgressInformation = "Creating OPC UA Server device...";
                var oldSourceProtocol = configuration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCUAClient);
                if (oldSourceProtocol == null)
                {
                    oldSourceProtocol = new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.OPCUAClient };
                    configuration.SourceProtocols.Add(oldSourceProtocol);
                }
                foreach (string devId in deviceIDs)
                {
                    // Duplicates are detected by exact identifier match against devices already in
                    // the protocol.
                    if (oldSourceProtocol.Devices.FirstOrDefault(d => d.Identifier.Equals(devId)) != null)
                    {
                        continue;
                    }
                    var newDevice = new DeviceConfiguration()
                    {
                        Identifier = devId,
                        Name = devId,
                    };
                    // AddDeviceDefaultSettings has an OPC UA branch, so these devices get the five
                    // OPC client defaults.
                    AddDeviceDefaultSettings(newDevice, sourceProtocol);
                    createdDevices.Add(newDevice);
                }
            }
            else if (sourceProtocol == EWindowsGatewayProtocol.OPCDAClient)
            {
                // Create a new device configuration
                GlobalProgressInformation = "Creating OPC DA Server device...";
                var oldSourceProtocol = configuration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.OPCDAClient);
                if (oldSourceProtocol == null)
                {
                    oldSourceProtocol = new ProtocolConfiguration() { ProtocolType = EWindowsGatewayProtocol.OPCDAClient };
                    configuration.SourceProtocols.Add(oldSourceProtocol);
                }
                foreach (string devId in deviceIDs)
                {
                    if (oldSourceProtocol.Devices.FirstOrDefault(d => d.Identifier.Equals(devId)) != null)
                    {
                        continue;
                    }
                    var newDevice = new DeviceConfiguration()
                    {
                        Identifier = devId,
                        Name = devId,
                    };
                    // AddDeviceDefaultSettings has no branch for OPCDAClient, so OPC DA devices
                    // are created without device settings.
                    AddDeviceDefaultSettings(newDevice, sourceProtocol);
                    createdDevices.Add(newDevice);
                }
            }
            // Cleared here on the normal return; source protocol types other than the three
            // handled above fall straight through to this point and return an empty list.
            GlobalProgressInformation = string.Empty;
            return createdDevices;
        }

        /// <summary>
        /// errorReport starts as null and is appended with +=; in C#, null + string gives the
        /// string, so the first message is stored as it is. Only sourceProtocols[0] is used, and
        /// destinationProtocols is only checked for being non-empty.
        /// </summary>
        public List<DeviceConfiguration> ExtendConfiguration(Guid configurationGuid, List<string> newDevices, List<EWindowsGatewayProtocol> sourceProtocols, List<EWindowsGatewayProtocol> destinationProtocols, bool discardDevicesAfterExtend, out string errorReport)
        {
            errorReport = null;
            if (sourceProtocols.Count == 0 || destinationProtocols.Count == 0)
            {
                errorReport += "No source or destination protocols defined; ";
                return null;
            }
            // A running channel's configuration takes priority over a working configuration with
            // the same Guid.
            ChannelConfiguration configuration = Channels.FirstOrDefault(c => c.ChannelConfiguration != null && c.ChannelConfiguration.Guid == configurationGuid)?.ChannelConfiguration;
            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration != null)
            {
                ChannelConfiguration config = null;
                // With discardDevicesAfterExtend set, the work is done on a clone, so a source
                // protocol entry added for the new devices does not reach the stored
                // configuration. The returned devices are the same either way.
                if (discardDevicesAfterExtend)
                    config = configuration.Clone();
                else
                    config = configuration;
                return AddDevicesToConfiguration(config, newDevices, sourceProtocols[0]);
            }
            else
            {
                errorReport += "No configuration found! ";
                return null;
            }
        }

        /// <summary>
        /// Always works on a clone of the configuration, so objects added to its devices are
        /// returned to the caller but the stored configuration is left as it was. Any exception
        /// while adding objects becomes errorReport with a null result.
        /// </summary>
        public List<ObjectConfiguration> ExtendDevice(Guid configurationGuid, List<string> newObjectIDs, string parentDeviceID, EWindowsGatewayProtocol sourceProtocolType, out string errorReport)
        {
            errorReport = null;
            ChannelConfiguration configuration = Channels.FirstOrDefault(c => c.ChannelConfiguration != null && c.ChannelConfiguration.Guid == configurationGuid)?.ChannelConfiguration;
            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration != null)
            {
                ChannelConfiguration config = configuration.Clone();
                try
                {
                    // The first source protocol of the requested type is used.
                    ProtocolConfiguration protocol = config.SourceProtocols.FirstOrDefault(p => p.ProtocolType == sourceProtocolType);
                    return AddObjectsToConfiguration(protocol, newObjectIDs, parentDeviceID);
                }
                catch (Exception ex)
                {
                    errorReport = ex.Message;
                    return null;
                }
            }
            else
            {
                errorReport += "No configuration found!; ";
                return null;
            }
        }

        /// <summary>
        /// Creates objects for the requested identifiers under one device and returns only the new
        /// ones. Object identifiers are "deviceID;objectID". For a BACnet protocol, the objects and
        /// properties come from the client's offline cache. For OPC UA, OPC DA or BACnetServer
        /// protocols, objects are created by identifier alone and only on a device that already
        /// exists. Objects already present are skipped.
        /// </summary>
        private List<ObjectConfiguration> AddObjectsToConfiguration(ProtocolConfiguration config, IEnumerable<string> objectIDs, string deviceID)
        {
            List<ObjectConfiguration> createdObjects = new List<ObjectConfiguration>();
            // The device is looked up in the protocol by exact identifier; for BACnet a missing
            // device is replaced below by one built from the offline cache, which is not added to
            // the protocol.
            DeviceConfiguration devConfig = config.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceID));

            if (config.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
            {
                // The BACnet path needs a connected client, so this can trigger
                // GetOrCreateActiveBACnetClient's creation and connection.
                WindowsGatewayBACNetClient client = GetOrCreateActiveBACnetClient();
                // Get device from BACnet client
                List<BACNetObjectInformation> bacnetObjects = client.GetOfflineObjectsForDevice(deviceID);
                // Read object properties and add them to the device configuration
                IEnumerable<BACNetObjectInformation> objs = bacnetObjects?.Where(o => objectIDs.Contains(o.Identifier)) ?? Enumerable.Empty<BACNetObjectInformation>();
                // Requested identifiers are filtered against the device's cached objects, so an
                // identifier not in the cache produces nothing; a null cache result gives an empty
                // sequence.
                if (devConfig == null)
                {
                    BACNetDeviceInformation bacNetDevice = client.GetOfflineDevice(deviceID);

                    if (bacNetDevice != null)
                        devConfig = new DeviceConfiguration()
                        {
                            Identifier = bacNetDevice.Identifier,
                            Name = bacNetDevice.Name,
                        };
                }
                if (devConfig != null)
                {
                    foreach (var obj in objs)
                    {
                        // Skip step if object already exists in configuration
                        if (devConfig.Objects.FirstOrDefault(o => o.Identifier.Equals($"{deviceID};{obj.Identifier}")) != null)
                            continue;

                        // The object identifier is the full "deviceID;objectID" pair; data values
                        // below extend it with a third part.
                        var newObject = new ObjectConfiguration()
                        {
                            Identifier = $"{deviceID};{obj.Identifier}",
                            Name = obj.Name,
                            Number = obj.GetInstanceNumber()
                        };
                        // The pattern is matched by the protocol type name and the object's type
                        // string. Without a matching pattern, the object is still created but gets
                        // no data values.
                        var objPattern = Settings.ObjectConfigurationPatterns.FirstOrDefault(p => p.ProtocolType.Equals(EWindowsGatewayProtocol.BACnetClient.ToString()) && p.ObjectType.Equals(obj.GetTypeString()));
                        createdObjects.Add(newObject);
                        //add new object to config...
                        devConfig.Objects.Add(newObject);
                        GlobalProgressInformation = $"Reading properties from object {newObject.Identifier}";
                        List<BACNetPropertyInformation> bacnetProps = client.GetOfflinePropertiesForObject(deviceID, obj.Identifier);
                        if (bacnetProps != null)
                        {
                            foreach (var prop in bacnetProps)
                            {
                                // Only properties whose identifiers are listed in the pattern's
                                // DataValueTypes become data values, so the pattern acts as a
                                // whitelist of properties per object type.
                                if (objPattern != null && objPattern.DataValueTypes.Contains(prop.Identifier))
                                {
                                    var newDV = new DataValueConfiguration();
                                    // A data value identifier has three parts,
                                    // "deviceID;objectID;propertyID", which is the form
                                    // AddDataValue and RemoveDataValue split on ';' and check for
                                    // length 3.
                                    newDV.Identifier = $"{newObject.Identifier.ToString()};{prop.Identifier}";
                                    newDV.DataType = EWindowsGatewayDataType.Variant;
                                    newDV.Number = prop.GetPropertyNumber();
                                    var dvPattern = Settings.DataValueConfigurationPatterns.FirstOrDefault(p => p.DataValueType.Equals(prop.Identifier));
                                    // Conversion rules are copied from the data value pattern only
                                    // for the present value property, and each rule and condition
                                    // is copied into new instances, so editing one data value's
                                    // rules does not change the pattern.
                                    if (prop.Identifier == eBACnetPropertyId.PROP_PRESENT_VALUE.ToString() && dvPattern != null)
                                    {
                                        foreach (var rule in dvPattern.ConversionRuleConfigurations)
                                        {
                                            var newRule = new ConversionRuleConfiguration() { ConversionArgument = rule.ConversionArgument, Operator = rule.Operator };
                                            foreach (var cond in rule.Conditions)
                                            {
                                                newRule.Conditions.Add(new ConversionConditionConfiguration() { Condition = cond.Condition, ConversionRuleConditionArgument = cond.ConversionRuleConditionArgument });
                                            }
                                            newDV.ConversionRules.Add(newRule);
                                        }
                                    }
                                    // Each new data value lists its own identifier as its first
                                    // destination identifier.
                                    newDV.DestinationDataValueIdentifiers.Add(newDV.Identifier);
                                    newObject.DataValues.Add(newDV);
                                }
                            }
                        }
                    }
                }
            }
            else if (config.ProtocolType == EWindowsGatewayProtocol.OPCUAClient || config.ProtocolType == EWindowsGatewayProtocol.OPCDAClient || config.ProtocolType == EWindowsGatewayProtocol.BACnetServer)
            {
                // Get object names of selected items
                if (devConfig != null)
                {
                    foreach (string objectId in objectIDs)
                    {
                        // For the non-BACnet protocol types the identifier prefix comes from the
                        // found device's identifier, and the name is the raw object identifier.
                        string newId = $"{devConfig.Identifier};{objectId}";
                        if (devConfig.Objects.FirstOrDefault(o => o.Identifier.Equals(newId)) == null)
                        {
                            var newObject = new ObjectConfiguration()
                            {

                                Identifier = newId,
                                Name = objectId,
                            };
                            devConfig.Objects.Add(newObject);
                            createdObjects.Add(newObject);
                        }
                    }
                }
            }
            return createdObjects;
        }

        /// <summary>
        /// Appends 13 BACnet device and APDU defaults to a BACnet client or server protocol; other
        /// protocol types are left unchanged. Settings are added, not replaced, so this is meant
        /// for freshly built protocols.
        /// </summary>
        private void AddProtocolDefaultSettings(ProtocolConfiguration protocol)
        {
            if (protocol.ProtocolType == EWindowsGatewayProtocol.BACnetClient || protocol.ProtocolType == EWindowsGatewayProtocol.BACnetServer)
            {
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.BACnetClientDeviceId, Value = 999 });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.ObjectName, Value = "WindowsGateway" });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.ObjectType, Value = "Device" });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.ObjectDescription, Value = "WindowsGateway" });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.ObjectProfileName, Value = "" });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.ObjectLocation, Value = "" });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.MaxAPDULength, Value = 1476 });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.SegmentationSupported, Value = "Both" });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.MaxSegmentsAccepted, Value = 16 });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.APDUSegmentTimeout, Value = 2000 });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.APDUTimeout, Value = 3000 });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.NumberOfAPDURetries, Value = 5 });
                protocol.ProtocolSettings.Add(new ProtocolSetting() { Key = ProtocolSetting.WindowSize, Value = 8 });
            }
        }

        /// <summary>
        /// Appends protocol-specific device defaults: five for a BACnet client device (polling, COV
        /// resubscription), five for an OPC UA client device (security, encoding, credentials). Any
        /// other protocol type gets none.
        /// </summary>
        public static void AddDeviceDefaultSettings(DeviceConfiguration device, EWindowsGatewayProtocol protocolType)
        {
            if (protocolType == EWindowsGatewayProtocol.BACnetClient)
            {
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.BACnetClientPoll, Value = true });
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.BACnetClientPollInterval, Value = 60 });
                // The value stored is the eBACnetPropertyId member cast to int.
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.BACnetClientCovResubscrInterval, Value = (int)eBACnetPropertyId.PROP_COV_RESUBSCRIPTION_INTERVAL });
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.BACnetClientUseFixResubscrTime, Value = "false" });
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.BACnetClientFixResubscrTime, Value = "00:00:00" });
            }
            else if (protocolType == EWindowsGatewayProtocol.OPCUAClient)
            {
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.OPCClientSecurityMode, Value = "None" });
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.OPCClientSecurityPolicy, Value = "None" });
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.OPCClientMessageEncoding, Value = "Binary" });
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.OPCClientUserName, Value = "" });
                device.DeviceSettings.Add(new DeviceSetting() { Key = DeviceSetting.OPCClientPassword, Value = "" });
            }
        }

        /// <summary>
        /// Copies every device, object and data value from source into destination by Clone,
        /// re-copying each data value's DataType after cloning. With
        /// addDestinationDataValueIdentifiers set, the clone's identifier is added to the original
        /// data value's destination list, which links each source value to its copy.
        /// </summary>
        private void CloneProtocolDevices(ProtocolConfiguration source, ProtocolConfiguration destination, bool addDestinationDataValueIdentifiers = false)
        {
            foreach (DeviceConfiguration dev in source.Devices)
            {
                DeviceConfiguration newDev = dev.Clone();
                destination.Devices.Add(newDev);
                foreach (ObjectConfiguration obj in dev.Objects)
                {
                    ObjectConfiguration newObj = obj.Clone();
                    newDev.Objects.Add(newObj);
                    foreach (DataValueConfiguration dv in obj.DataValues)
                    {
                        DataValueConfiguration newDv = dv.Clone();
                        newDv.DataType = dv.DataType;

                        if (addDestinationDataValueIdentifiers)
                            dv.DestinationDataValueIdentifiers.Add(newDv.Identifier);

                        newObj.DataValues.Add(newDv);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new, empty source protocol with the given Guid and type to a configuration, but
        /// only if the configuration already has a destination protocol matching both
        /// destinationProtocolGuid and destinationProtocolType. Any failed check returns null; on
        /// success the modified configuration is returned.
        /// </summary>
        public ChannelConfiguration AddSourceProtocol(EWindowsGatewayProtocol sourceProtocolType, EWindowsGatewayProtocol destinationProtocolType, string channelGuid, string sourceProtocolGuid, string destinationProtocolGuid)
        {
            if (sourceProtocolType == EWindowsGatewayProtocol.Undefined || destinationProtocolType == EWindowsGatewayProtocol.Undefined || string.IsNullOrWhiteSpace(channelGuid)
                || string.IsNullOrWhiteSpace(destinationProtocolGuid))
                return null;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == Guid.Parse(channelGuid));
            if (channel != null)
                configuration = channel.ChannelConfiguration;
            else
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == Guid.Parse(channelGuid));
            if (configuration == null)
                return null;
            var destProt = configuration.DestinationProtocols.FirstOrDefault(p => p.Guid == Guid.Parse(destinationProtocolGuid) && p.ProtocolType == destinationProtocolType);
            if (destProt == null)
                return null;
            ProtocolConfiguration config = new ProtocolConfiguration();
            // sourceProtocolGuid is not checked for blanks above, so a blank or malformed value
            // makes Guid.Parse throw FormatException.
            config.Guid = Guid.Parse(sourceProtocolGuid);
            config.ProtocolType = sourceProtocolType;
            configuration.SourceProtocols.Add(config);
            return configuration;
        }

        /// <summary>
        /// Removes the first source protocol with the given Guid. It returns null if either Guid is
        /// blank, or if no configuration or protocol matches; channelGuid and protocolGuid must
        /// parse as Guids, otherwise Guid.Parse throws.
        /// </summary>
        public ChannelConfiguration RemoveSourceProtocol(string channelGuid, string protocolGuid)
        {
            if (string.IsNullOrWhiteSpace(channelGuid) || string.IsNullOrWhiteSpace(protocolGuid))
                return null;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == Guid.Parse(channelGuid));
            if (channel != null)
                configuration = channel.ChannelConfiguration;
            else
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == Guid.Parse(channelGuid));
            if (configuration == null)
                return null;
            // Find protocol to remove
            ProtocolConfiguration protocol = configuration.SourceProtocols.FirstOrDefault(p => p.Guid == Guid.Parse(protocolGuid));
            if (protocol == null)
                return null;
            // Remove protocol
            configuration.SourceProtocols.Remove(protocol);
            return configuration;
        }

        /// <summary>
        /// Mirror of AddSourceProtocol: the new, empty destination protocol is added only if a
        /// source protocol matching both sourceProtocolGuid and sourceProtocolType exists.
        /// destinationProtocolGuid is parsed without a blank check.
        /// </summary>
        public ChannelConfiguration AddDestinationProtocol(EWindowsGatewayProtocol sourceProtocolType, EWindowsGatewayProtocol destinationProtocolType, string channelGuid, string destinationProtocolGuid, string sourceProtocolGuid)
        {
            if (sourceProtocolType == EWindowsGatewayProtocol.Undefined || destinationProtocolType == EWindowsGatewayProtocol.Undefined || string.IsNullOrWhiteSpace(channelGuid)
                || string.IsNullOrWhiteSpace(sourceProtocolGuid))
                return null;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == Guid.Parse(channelGuid));
            if (channel != null)
                configuration = channel.ChannelConfiguration;
            else
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == Guid.Parse(channelGuid));
            if (configuration == null)
                return null;
            var sourceProt = configuration.SourceProtocols.FirstOrDefault(p => p.Guid == Guid.Parse(sourceProtocolGuid) && p.ProtocolType == sourceProtocolType);
            if (sourceProt == null)
                return null;
            ProtocolConfiguration config = new ProtocolConfiguration();
            config.Guid = Guid.Parse(destinationProtocolGuid);
            config.ProtocolType = destinationProtocolType;
            configuration.DestinationProtocols.Add(config);
            return configuration;
        }
        /// <summary>
        /// Mirror of RemoveSourceProtocol for destination protocols; only the first protocol with
        /// the given Guid is removed.
        /// </summary>
        public ChannelConfiguration RemoveDestinationProtocol(string channelGuid, string protocolGuid)
        {
            if (string.IsNullOrWhiteSpace(channelGuid) || string.IsNullOrWhiteSpace(protocolGuid))
                return null;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == Guid.Parse(channelGuid));
            if (channel != null)
                configuration = channel.ChannelConfiguration;
            else
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == Guid.Parse(channelGuid));
            if (configuration == null)
                return null;
            // Find protocol to remove
            ProtocolConfiguration protocol = configuration.DestinationProtocols.FirstOrDefault(p => p.Guid == Guid.Parse(protocolGuid));
            if (protocol == null)
                return null;
            // Remove protocol
            configuration.DestinationProtocols.Remove(protocol);
            return configuration;
        }

        /// <summary>
        /// Inserts the given device into each selected source protocol of the configuration that
        /// does not already hold its identifier, re-sorting after each insert. If a running channel
        /// has the Guid, it then receives the device through channel.AddDevice. Sort errors are
        /// reported through errors, but the result is still true; false means only that no
        /// configuration was found.
        /// </summary>
        public bool AddDevice(Guid configurationGuid, DeviceConfiguration deviceConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids, out string errors)
        {
            errors = string.Empty;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == configurationGuid);
            // Unlike the protocol add and remove methods, a channel with a null configuration
            // falls back to the working configuration here.
            configuration = channel?.ChannelConfiguration;
            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration == null)
            {
                errors = "No configuration found for Guid " + configurationGuid.ToString();
                return false;
            }

            // First insert the device configuration into all old (working) configurations
            var destProts = configuration.SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
            var gwProts = configuration.DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

            // The same deviceConfig instance is inserted into every selected protocol, so later
            // edits through one protocol are visible in the others.
            foreach (var destProt in destProts)
            {
                if (destProt.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfig.Identifier)) == null)
                {
                    // The device goes in at index 0 and is then moved by SortConfiguration. With a
                    // sort order other than Name or Instance, it stays first.
                    destProt.Devices.Insert(0, deviceConfig);
                    string sortError = string.Empty;
                    if (!SortConfiguration(configuration, out sortError))
                        errors = "Error in device sorting after AddDevice: " + sortError;
                }
            }

            // Then insert the device configuration into all running (new) configurations
            if (channel != null)
                channel.AddDevice(deviceConfig, sourceProtocolGuids, destinationProtocolGuids);
            GlobalProgressInformation = string.Empty;
            return true;
        }

        /// <summary>
        /// The device is removed from the running channel first, and then from every selected
        /// source and destination protocol of the stored configuration, matched by identifier.
        /// Because the channel is updated before the configuration lookup, a false result can
        /// follow a change that was already made in the channel.
        /// </summary>
        public bool RemoveDevice(Guid configurationGuid, DeviceConfiguration deviceConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids, out string errors)
        {
            errors = string.Empty;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == configurationGuid);
            configuration = channel?.ChannelConfiguration;
            // First remove device configuration from all running (new) configurations
            if (channel != null)
                channel.RemoveDevice(deviceConfig, sourceProtocolGuids, destinationProtocolGuids);

            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration == null)
            {
                errors = "No configuration found for Guid " + configurationGuid.ToString();
                return false;
            }

            // Then remove device configuration from all old (working) configurations
            var destProts = configuration.SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
            var gwProts = configuration.DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

            // Removal matches by Identifier, so it works even when the caller's instance differs
            // from the stored one.
            foreach (var destProt in destProts.Concat(gwProts))
            {
                var existingDevice = destProt.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfig.Identifier));
                if (existingDevice != null)
                {
                    destProt.Devices.Remove(existingDevice);
                }
            }

            return true;
        }

        /// <summary>
        /// The object identifier must split on ';' into exactly two parts, "device;object";
        /// otherwise nothing is added and true is still returned. For every source and destination
        /// protocol, regardless of the Guid lists, new objects are generated from the object part,
        /// and each batch is also passed to the running channel. The given objectConfig instance
        /// itself is not inserted.
        /// </summary>
        public bool AddObject(Guid configurationGuid, ObjectConfiguration objectConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids, out string errors)
        {
            errors = string.Empty;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == configurationGuid);
            configuration = channel?.ChannelConfiguration;
            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration == null)
            {
                errors = "No configuration found for Guid " + configurationGuid.ToString();
                return false;
            }

            // First insert the object configuration into all old (working) configurations
            string[] ids = objectConfig.Identifier.Split(';');
            if (ids.Length == 2)
            {
                string deviceConfigId = ids[0];
                List<ObjectConfiguration> objectConfigs = new List<ObjectConfiguration>();

                foreach (ProtocolConfiguration prot in configuration.SourceProtocols.Concat(configuration.DestinationProtocols))
                {
                    // For BACnet protocols this reads the offline cache, for OPC UA, OPC DA and
                    // BACnetServer it needs the device to exist, and for other protocol types it
                    // returns an empty list, which is still passed to the channel.
                    objectConfigs = AddObjectsToConfiguration(prot, new List<string>() { ids[1] }, deviceConfigId);
                    if (channel != null)
                        channel.AddObjects(objectConfigs, sourceProtocolGuids, destinationProtocolGuids);
                }

                string sortError = string.Empty;
                if (!SortConfiguration(configuration, out sortError))
                    errors = "Error in device sorting after AddDevice: " + sortError;
            }

            GlobalProgressInformation = string.Empty;
            return true;
        }

        /// <summary>
        /// Finds the first object, across the devices of the protocol with protocolGuid, whose
        /// identifier equals sourceObjectConfig's. It moves that object's DataValues onto
        /// sourceObjectConfig and puts sourceObjectConfig in its place at the end of the device's
        /// object list. True is returned even when no object matched.
        /// </summary>
        public bool ChangeObject(Guid configurationGuid, Guid protocolGuid, ObjectConfiguration sourceObjectConfig,
            ObjectConfiguration destObjectConfig, out string errors)
        {
            errors = string.Empty;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == configurationGuid);
            configuration = channel?.ChannelConfiguration;
            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration == null)
            {
                errors = "No configuration found for Guid " + configurationGuid.ToString();
                return false;
            }

            var prot = configuration.SourceProtocols.Concat(configuration.DestinationProtocols).ToList().FirstOrDefault(p => p.Guid == protocolGuid);
            if (prot == null)
            {
                errors = "No protocol found for Guid " + protocolGuid.ToString();
                return false;
            }

            DeviceConfiguration data = null;
            ObjectConfiguration destObj = null;

            foreach (var dev in prot.Devices)
            {
                // data is set on every pass, so without a match it ends as the last device, but
                // destObj stays null and nothing changes.
                data = dev;
                var obj = dev.Objects.FirstOrDefault(o => o.Identifier.Equals(sourceObjectConfig.Identifier));
                if (obj != null)
                {
                    destObj = obj;
                    break;
                }
            }

            if (data != null && destObj != null)
            {
                // The existing data value list is taken over by sourceObjectConfig, so data values
                // already configured survive the replacement.
                sourceObjectConfig.DataValues = destObj.DataValues;
                // Remove object configuration if found
                data.Objects.Remove(destObj);
                data.Objects.Add(sourceObjectConfig);
            }
            GlobalProgressInformation = string.Empty;
            return true;
        }

        /// <summary>
        /// The object is removed from the running channel first, then from every selected source
        /// and destination protocol of the stored configuration. The identifier must have the form
        /// "device;object"; the device is found by the first part and the object by the full
        /// identifier.
        /// </summary>
        public bool RemoveObject(Guid configurationGuid, ObjectConfiguration objectConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids, out string errors)
        {
            errors = string.Empty;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == configurationGuid);
            configuration = channel?.ChannelConfiguration;
            // First remove object configuration from all running (new) configurations
            if (channel != null)
                channel.RemoveObject(objectConfig, sourceProtocolGuids, destinationProtocolGuids);

            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration == null)
            {
                errors = "No configuration found for Guid " + configurationGuid.ToString();
                return false;
            }

            // Then remove object configuration from all old (working) configurations
            var destProts = configuration.SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
            var gwProts = configuration.DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

            string[] ids = objectConfig.Identifier.Split(';');
            // An identifier without exactly one ';' skips the stored-configuration removal, though
            // the running channel was already updated above, and true is still returned.
            if (ids.Length == 2)
            {
                string deviceConfigId = ids[0];
                foreach (var destProt in destProts.Concat(gwProts))
                {
                    var deviceConfig = destProt.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfigId));
                    if (deviceConfig != null)
                    {
                        var existingObject = deviceConfig.Objects.FirstOrDefault(o => o.Identifier.Equals(objectConfig.Identifier));
                        if (existingObject != null)
                            deviceConfig.Objects.Remove(existingObject);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The data value identifier must split into exactly three parts, "device;object;property".
        /// For example "D;O;P" targets device "D" and object "D;O". In each selected source
        /// protocol, one blank-identifier placeholder value is removed and dvConfig is added if it
        /// is not present yet. The running channel receives dvConfig afterwards whether or not the
        /// identifier had three parts.
        /// </summary>
        public bool AddDataValue(Guid configurationGuid, DataValueConfiguration dvConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids, out string errors)
        {
            errors = string.Empty;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == configurationGuid);
            configuration = channel?.ChannelConfiguration;
            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration == null)
            {
                errors = "No configuration found for Guid " + configurationGuid.ToString();
                return false;
            }

            // First insert the data value configuration into all old (working) configurations
            var destProts = configuration.SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
            var gwProts = configuration.DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));
            string[] ids = dvConfig.Identifier.Split(';');
            if (ids.Length == 3)
            {
                string deviceConfigId = ids[0];
                string objectConfigId = ids[0] + ";" + ids[1];

                foreach (var destProt in destProts)
                {
                    var deviceConfig = destProt.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfigId));
                    if (deviceConfig != null)
                    {
                        var existingObject = deviceConfig.Objects.FirstOrDefault(o => o.Identifier.Equals(objectConfigId));
                        if (existingObject != null)
                        {
                            // Only the first data value with a blank identifier is removed per
                            // object, so a placeholder disappears once a real value arrives.
                            var emptyDv = existingObject.DataValues.FirstOrDefault(d => string.IsNullOrWhiteSpace(d.Identifier));
                            if (emptyDv != null)
                                existingObject.DataValues.Remove(emptyDv);
                            if (existingObject.DataValues.FirstOrDefault(d => d.Identifier != null && d.Identifier.Equals(dvConfig.Identifier)) == null)
                                existingObject.DataValues.Add(dvConfig);
                        }
                    }
                }
                foreach (var gwProt in gwProts)
                {
                    var deviceConfig = gwProt.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfigId));
                    if (deviceConfig != null)
                    {
                        var existingObject = deviceConfig.Objects.FirstOrDefault(o => o.Identifier.Equals(objectConfigId));
                        if (existingObject != null)
                        {
                            var emptyDv = existingObject.DataValues.FirstOrDefault(d => string.IsNullOrWhiteSpace(d.Identifier));
                            if (emptyDv != null)
                                existingObject.DataValues.Remove(emptyDv);
                            // In destination protocols the placeholder is removed for every
                            // protocol type, but dvConfig is added only to BACnetServer
                            // destinations.
                            if (gwProt.ProtocolType == EWindowsGatewayProtocol.BACnetServer)
                            {
                                if (existingObject.DataValues.FirstOrDefault(d => d.Identifier != null && d.Identifier.Equals(dvConfig.Identifier)) == null)
                                    existingObject.DataValues.Add(dvConfig);
                            }
                        }
                    }
                }
            }

            // Then insert the data value configuration into all running (new) configurations
            if (channel != null)
                channel.AddDataValue(dvConfig, sourceProtocolGuids, destinationProtocolGuids);
            GlobalProgressInformation = string.Empty;
            return true;
        }

        /// <summary>
        /// Re-links a source data value to a new destination data value. It finds the stored source
        /// value with sourceDVConfig's identifier, finds the value currently linked as its first
        /// destination inside the protocol with protocolGuid, replaces that with destDVConfig, and
        /// swaps the identifier in the source value's destination list. Example: source "A" linked
        /// to ["X"], destination object holding "X", destDVConfig "Y" → the object holds "Y"
        /// instead of "X", and A's list becomes ["Y"].
        /// </summary>
        public bool ChangeDataValue(Guid configurationGuid, Guid protocolGuid, DataValueConfiguration sourceDVConfig,
            DataValueConfiguration destDVConfig, out string errors)
        {
            errors = string.Empty;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == configurationGuid);
            configuration = channel?.ChannelConfiguration;
            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration == null)
            {
                errors = "No configuration found for Guid " + configurationGuid.ToString();
                return false;
            }

            var prot = configuration.SourceProtocols.Concat(configuration.DestinationProtocols).ToList().FirstOrDefault(p => p.Guid == protocolGuid);
            if (prot == null)
            {
                errors = "No protocol found for Guid " + protocolGuid.ToString();
                return false;
            }

            DeviceConfiguration data = null;
            ObjectConfiguration destObj = null;

            DataValueConfiguration existingSourceDV = null;
            DataValueConfiguration destDV = null;

            // Find the current source data value configuration
            foreach (var src in configuration.SourceProtocols)
            {
                // The scan does not stop at the first match, so if several source objects hold the
                // identifier, the last one found is used.
                foreach (var dev in src.Devices)
                {
                    foreach (var obj in dev.Objects)
                    {
                        var foundSourceDV = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(sourceDVConfig.Identifier));
                        if (foundSourceDV != null)
                            existingSourceDV = foundSourceDV;
                    }
                }
            }

            // update the destination (output) data value configuration
            foreach (var dev in prot.Devices)
            {
                // destObj follows every object until a destination value is found, so it ends as
                // the object holding destDV, or as the last object of the protocol if none was
                // found.
                data = dev;
                foreach (var obj in dev.Objects)
                {
                    if (destDV == null)
                        destObj = obj;
                    // When the incoming source value lists no destinations, the stored source
                    // value's destination list is cleared instead, which unlinks it.
                    if (sourceDVConfig.DestinationDataValueIdentifiers.Count > 0)
                    {
                        var destObjDV = obj.DataValues.FirstOrDefault(d1 => d1.Identifier.Equals(existingSourceDV.DestinationDataValueIdentifiers[0]));
                        if (destObjDV != null)
                        {
                            destDV = destObjDV;
                        }
                    }
                    else if (existingSourceDV.DestinationDataValueIdentifiers.Count > 0)
                        existingSourceDV.DestinationDataValueIdentifiers.Clear();
                }
            }

            if (destObj != null && destDVConfig != null)
            {
                // Remove destination data value configuration if found
                destObj.DataValues.Remove(destDV);
                // destDV may be null here, and List.Remove(null) just returns false. destDVConfig
                // is added unless the object already holds its identifier.
                if (destObj.DataValues.FirstOrDefault(d => d.Identifier.Equals(destDVConfig.Identifier)) == null)
                    destObj.DataValues.Add(destDVConfig);
            }

            if (existingSourceDV != null && destDVConfig != null)
            {
                // With no previous destination, destDV?.Identifier is null, and removing null from
                // the string list changes nothing before the new identifier is added once.
                existingSourceDV.DestinationDataValueIdentifiers.Remove(destDV?.Identifier);
                if (!existingSourceDV.DestinationDataValueIdentifiers.Contains(destDVConfig.Identifier))
                    existingSourceDV.DestinationDataValueIdentifiers.Add(destDVConfig.Identifier);
            }

            GlobalProgressInformation = string.Empty;
            return true;
        }

        /// <summary>
        /// The data value is removed from the running channel first, then from every selected
        /// source and destination protocol of the stored configuration. It is found through its
        /// "device;object;property" identifier, where the first part locates the device and the
        /// first two parts the object.
        /// </summary>
        public bool RemoveDataValue(Guid configurationGuid, DataValueConfiguration dvConfig, List<Guid> sourceProtocolGuids, List<Guid> destinationProtocolGuids, out string errors)
        {
            errors = string.Empty;
            ChannelConfiguration configuration = null;
            // Find existing channel and retrieve configuration
            var channel = Channels.FirstOrDefault(c => c.Guid == configurationGuid);
            configuration = channel?.ChannelConfiguration;
            // First remove data value configuration from all running (new) configurations
            if (channel != null)
                channel.RemoveDataValue(dvConfig, sourceProtocolGuids, destinationProtocolGuids);

            if (configuration == null)
                configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationGuid);
            if (configuration == null)
            {
                errors = "No configuration found for Guid " + configurationGuid.ToString();
                return false;
            }

            // Then remove data value configuration from all old (working) configurations
            var destProts = configuration.SourceProtocols.Where(p => sourceProtocolGuids.Contains(p.Guid));
            var gwProts = configuration.DestinationProtocols.Where(p => destinationProtocolGuids.Contains(p.Guid));

            string[] ids = dvConfig.Identifier.Split(';');
            // Identifiers that do not have exactly three parts leave the stored configuration
            // unchanged, and true is still returned.
            if (ids.Length == 3)
            {
                string deviceConfigId = ids[0];
                string objectConfigId = ids[0] + ";" + ids[1];
                foreach (var destProt in destProts.Concat(gwProts))
                {
                    var deviceConfig = destProt.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceConfigId));
                    if (deviceConfig != null)
                    {
                        var existingObject = deviceConfig.Objects.FirstOrDefault(o => o.Identifier.Equals(objectConfigId));
                        if (existingObject != null)
                        {
                            var existingDataValue = existingObject.DataValues.FirstOrDefault(d => d.Identifier.Equals(dvConfig.Identifier));
                            if (existingDataValue != null)
                                existingObject.DataValues.Remove(existingDataValue);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Re-orders only the source protocols, in place. Name mode sorts devices and objects by
        /// Name. Instance mode sorts devices by Number and objects either by Number alone, or, when
        /// the configuration has any BACnet source protocol, grouped by BACnet object type first.
        /// Any exception is caught and returned as errorMessage with false.
        /// </summary>
        public bool SortConfiguration(ChannelConfiguration configuration, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                if (configuration != null && configuration.SourceProtocols != null)
                {
                    foreach (ProtocolConfiguration config in configuration.SourceProtocols)
                    {
                        if (Settings.SortOrder == ESortOrder.Name)
                            config.Devices = config.Devices.OrderBy(d => d.Name).ToList();
                        else if (Settings.SortOrder == ESortOrder.Instance)
                            config.Devices = config.Devices.OrderBy(d => d.Number).ToList();

                        foreach (DeviceConfiguration device in config.Devices)
                        {
                            if (Settings.SortOrder == ESortOrder.Name)
                                device.Objects = device.Objects.OrderBy(d => d.Name).ToList();
                            else if (Settings.SortOrder == ESortOrder.Instance)
                            {
                                // The check is made for the whole configuration, so as soon as one
                                // BACnet source exists, the objects of every source protocol are
                                // sorted with the BACnet type grouping.
                                if (configuration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient) != null)
                                {
                                    // Sort BACnet source protocol
                                    List<ObjectConfiguration> sortedObjs = new List<ObjectConfiguration>();
                                    // Groups follow the declaration order of eBACnetObjectType,
                                    // and within each group objects are ordered by Number.
                                    foreach (var objType in System.Enum.GetValues(typeof(eBACnetObjectType)))
                                    {
                                        List<ObjectConfiguration> tempSorted = new List<ObjectConfiguration>();
                                        foreach (var obj in device.Objects)
                                        {
                                            var objIdentifiers = obj.Identifier?.Split(';');
                                            if (objIdentifiers.Length == 2)
                                            {
                                                var objIdValues = objIdentifiers[1].Split(',');
                                                if (objIdValues.Length == 2)
                                                {
                                                    // The type is read from the part after ';', split on
                                                    // ',' with the leading '{' trimmed. "{Device,0}"
                                                    // maps to the OBJECT_DEVICE name; any other type
                                                    // text must equal an eBACnetObjectType member name
                                                    // exactly to be grouped.
                                                    string objIdType = objIdValues[0].Trim('{') == "Device" ? eBACnetObjectType.OBJECT_DEVICE.ToString() : objIdValues[0].Trim('{');
                                                    if (objIdType.Equals(objType.ToString()))
                                                        tempSorted.Add(obj);
                                                }
                                            }
                                        }
                                        tempSorted = tempSorted.OrderBy(l => l.Number).ToList();
                                        sortedObjs.AddRange(tempSorted);
                                    }
                                    // Objects whose identifier does not parse or whose type
                                    // matches no enum member are appended after all groups, in
                                    // their previous order, so no object is lost.
                                    sortedObjs.AddRange(device.Objects.Where(o => !sortedObjs.Contains(o)).ToList());
                                    device.Objects = sortedObjs;
                                }
                                else
                                {
                                    // OPC DA/UA source protocols
                                    device.Objects = device.Objects.OrderBy(d => d.Number).ToList();
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes the configuration through ChannelConfiguration.Serialize. Any exception becomes
        /// errors with a false result instead of propagating.
        /// </summary>
        public bool SaveConfiguration(ChannelConfiguration channelConfiguration, string filePath, out string errors)
        {
            errors = string.Empty;

            try
            {
                ChannelConfiguration.Serialize(channelConfiguration, filePath);
                return true;
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the first BACnet client found, scanning channels in list order and their running
        /// source protocols in order, or null if there is none.
        /// </summary>
        public WindowsGatewayBACNetClient GetActiveBACnetClient()
        {
            foreach (WindowsGatewayChannel channel in Channels)
            {
                foreach (WindowsGatewayProtocol protocol in channel.SourceProtocols)
                {
                    if (protocol.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
                        return (WindowsGatewayBACNetClient)protocol;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches only the exact channel Guid and source protocol Guid, and the protocol must be
        /// an OPC UA client; there is no fallback search.
        /// </summary>
        public WindowsGatewayOPCUAClient GetActiveOPCUAClient(Guid channelGuid, Guid sourceProtocolGuid)
        {
            WindowsGatewayChannel channel = Channels.FirstOrDefault(c => c.Guid == channelGuid);
            if (channel != null)
            {
                WindowsGatewayProtocol protocol = channel.SourceProtocols.FirstOrDefault(p => p.Guid == sourceProtocolGuid);
                if (protocol != null && protocol.ProtocolType == EWindowsGatewayProtocol.OPCUAClient)
                    return (WindowsGatewayOPCUAClient)protocol;
            }

            return null;
        }
        /// <summary>
        /// With an existing channel Guid, only that channel's protocol with the exact Guid is
        /// accepted. If no channel has the Guid, the first OPC DA client in any channel is returned
        /// instead.
        /// </summary>
        public WindowsGatewayOPCDAClient GetActiveOPCDAClient(Guid channelGuid, Guid sourceProtocolGuid)
        {
            WindowsGatewayChannel channel = Channels.FirstOrDefault(c => c.Guid == channelGuid);
            if (channel != null)
            {
                WindowsGatewayProtocol protocol = channel.SourceProtocols.FirstOrDefault(p => p.Guid == sourceProtocolGuid);
                if (protocol != null && protocol.ProtocolType == EWindowsGatewayProtocol.OPCDAClient)
                    return (WindowsGatewayOPCDAClient)protocol;
            }
            else
            {
                foreach (WindowsGatewayChannel c in Channels)
                {
                    foreach (WindowsGatewayProtocol protocol in c.SourceProtocols)
                    {
                        if (protocol.ProtocolType == EWindowsGatewayProtocol.OPCDAClient)
                            return (WindowsGatewayOPCDAClient)protocol;
                    }
                }
            }
            return null;
        }

        #region IEC

        /// <summary>
        /// Rewrites the BACnet ini file from an ordered key/value list. A "data_link" entry opens a
        /// new section, and all per-link keys that follow are appended to the most recent section,
        /// so they must come after their data_link entry; dataLinks.Last() throws
        /// InvalidOperationException if none has been seen yet. Keys that match no branch are
        /// ignored.
        /// </summary>
        public void SetNetworkSettings(List<KeyValuePair<string, string>> settings)
        {
            var fileName = DefaultBACnetIniFile;
            bool isForeignDevice = false;
            bool b_bbmd = false;
            var foreignDevAddr = string.Empty;
            var cntDataLink = string.Empty;
            var routingSwitchedOff = string.Empty;

            List<string> lines = new List<string>();
            List<List<string>> dataLinks = new List<List<string>>();
            foreach (KeyValuePair<string, string> setting in settings)
            {
                if(setting.Key.Equals("cnt_data_link"))
                {
                    cntDataLink = setting.Value;
                }
                else if(setting.Key.Equals("routing_switched_off"))
                {
                    routingSwitchedOff = setting.Value;
                }
                else if (setting.Key.Equals("data_link"))
                {
                    // For example data_link "1" starts a section with the lines "[data_link 1]"
                    // and "port_id=1".
                    dataLinks.Add(new List<string>() { $"[data_link {setting.Value}]", $"port_id={setting.Value}" });
                }
                else if (setting.Key.Equals("type"))
                {
                    dataLinks.Last().Add($"type={setting.Value}");
                }
                else if (setting.Key.Equals("lan_name"))
                {
                    dataLinks.Last().Add($"lan_name={setting.Value}");
                }
                else if (setting.Key.Equals("net_number"))
                {
                    dataLinks.Last().Add($"net_number={setting.Value}");
                }
                else if (setting.Key.Equals("udp_port"))
                {
                    dataLinks.Last().Add($"udp_port={setting.Value}");
                }
                else if (setting.Key.Equals("foreign_device"))
                {
                    Boolean.TryParse(setting.Value, out isForeignDevice);
                }
                else if (setting.Key.Equals("foreign_dev_addr"))
                {
                    foreignDevAddr = setting.Value;
                }
                else if (setting.Key.Equals("foreign_dev_port"))
                {
                    // The port entry writes the combined "foreign_dev_addr=address:port" line
                    // using the last foreign_dev_addr value seen, so the address entry must come
                    // before the port entry.
                    dataLinks.Last().Add($"foreign_dev_addr={foreignDevAddr}:{setting.Value}");
                }
                else if (setting.Key.Equals("foreign_dev_reg_timeout"))
                {
                    dataLinks.Last().Add($"foreign_dev_reg_timeout={setting.Value}");
                }
                else if (setting.Key.Equals("bbmd"))
                {
                    Boolean.TryParse(setting.Value, out b_bbmd);
                }
                else if (setting.Key.Equals("twohop"))
                {
                    // Only "true", in any letter case, gives YES; every other value writes
                    // twohop=NO.
                    string twoHop = "NO";
                    if (setting.Value.ToLower().Equals("true"))
                        twoHop = "YES";
                    dataLinks.Last().Add($"twohop={twoHop}");
                }
                else if (setting.Key.Equals("cnt_bbmd") )
                {
                    dataLinks.Last().Add($"cnt_bbmd={setting.Value}");
                }
                else if (setting.Key.Contains("addr_") || setting.Key.Contains("mask_"))
                {
                    // Any key containing "addr_" or "mask_" is written as key=value unchanged,
                    // which keeps numbered address and mask entries in the order given.
                    dataLinks.Last().Add($"{setting.Key}={setting.Value}");
                }
            }

            // The general section carries the collected cnt_data_link and routing_switched_off
            // values verbatim, plus a fixed max_msg_req=100. Each data link section is followed by
            // a fixed max_msg_req=50 and a blank line.
            lines = new List<string>()
            {
                "[general]",
                $"cnt_data_link={cntDataLink}",
                "max_msg_req=100",
                $"routing_switched_off={routingSwitchedOff}",
                string.Empty
            };
            foreach (var dl in dataLinks)
            {
                lines.AddRange(dl);
                lines.Add("max_msg_req=50");
                lines.Add(string.Empty);
            }
            var fi = new FileInfo(fileName);
            if (!fi.Directory.Exists)
                Directory.CreateDirectory(fi.Directory.FullName);
            // WriteAllLines replaces the whole file, so any entry not produced above is lost on
            // each save.
            File.WriteAllLines(fi.FullName, lines);
        }

        /// <summary>
        /// Parses the BACnet ini file line by line with substring tests, so one line can yield
        /// several entries. The entries come back in file order without section tracking, so values
        /// belong to the preceding "data_link" entry only by position. A missing file gives an
        /// empty list.
        /// </summary>
        public List<KeyValuePair<string, string>> GetNetworkSettings()
        {
            List<KeyValuePair<string,string>> networkSettings = new List<KeyValuePair<string, string>>();
            if (File.Exists(DefaultBACnetIniFile))
            {
                var lines = File.ReadAllLines(DefaultBACnetIniFile);
                foreach (var line in lines)
                {
                    if (line.Contains("routing_switched_off"))
                    {
                        string[] splitted = line.Split('=');
                        string s = splitted[1].Trim(' ');
                        // Values are normalised case-insensitively: yes, on, true or 1 give "True"
                        // and anything else gives "False"; for example "routing_switched_off = ON"
                        // gives "True".
                        var value = (s.ToLower().Equals("yes") || s.ToLower().Equals("on") || s.ToLower().Equals("true") || s.ToLower().Equals("1")) ? true.ToString() : false.ToString();
                        networkSettings.Add(new KeyValuePair<string, string>("routing_switched_off", value));
                    }
                    if (line.Contains("[data_link"))
                    {
                        // The data_link entry carries the whole section header line, for example
                        // "[data_link 1]", not just the link number.
                        networkSettings.Add(new KeyValuePair<string, string>("data_link", line));
                    }
                    if (line.Contains("type"))
                    {
                        // Any line containing "type" is returned whole as the value, including its
                        // key and '='.
                        networkSettings.Add(new KeyValuePair<string, string>("type", line));
                    }
                    if (line.Contains("cnt_bbmd"))
                    {
                        // A cnt_bbmd line also reports bbmd as "True", followed by the cnt_bbmd
                        // key and its trimmed value.
                        networkSettings.Add(new KeyValuePair<string, string>("bbmd", String.Format("{0}", "True")));
                        string[] substrings = line.Split('=');
                        string key = substrings[0].Trim(' ');
                        string value = substrings[1].Trim(' ');
                        networkSettings.Add(new KeyValuePair<string, string>(key, value));
                    }
                    if (line.Contains("lan_name") || line.Contains("net_number") || line.Contains("udp_port") || line.Contains("twohop") || line.Contains("addr_") || line.Contains("mask_"))
                    {
                        string[] substrings = line.Split('=');
                        string key = substrings[0].Trim(' ');
                        string value = substrings[1].Trim(' ');
                        networkSettings.Add(new KeyValuePair<string, string>(key, value));
                    }
                    // A line "foreign_dev_addr=A:P" gives foreign_device "True", then
                    // foreign_dev_addr "A" and foreign_dev_port "P". Without a ':' only the
                    // foreign_device entry is added.
                    if (line.Contains("foreign_dev_addr"))
                    {
                        networkSettings.Add(new KeyValuePair<string, string>("foreign_device", Convert.ToString(true)));
                        string[] substrings = line.Split('=');
                        if (substrings.Length > 1)
                        {
                            string varriable = substrings[1].Trim(' ');
                            string[] substrings_sub = varriable.Split(':');

                            if (substrings_sub.Length > 1)
                            {
                                networkSettings.Add(new KeyValuePair<string, string>("foreign_dev_addr", substrings_sub[0].Trim(' ')));
                                networkSettings.Add(new KeyValuePair<string, string>("foreign_dev_port", substrings_sub[1].Trim(' ')));
                            }
                        }
                    }
                    if (line.Contains("foreign_dev_reg_timeout"))
                    {
                        string[] substrings = line.Split('=');
                        if (substrings.Length > 1)
                            networkSettings.Add(new KeyValuePair<string, string>("foreign_dev_reg_timeout", substrings[1].Trim(' ')));
                    }
                }
            }
            return networkSettings;
        }
        #endregion

        /// <summary>
        /// channelId is a position in Channels, not a Guid. The first BACnet client of that channel
        /// supplies the errors; a channel without one, or an index at or past the end, gives an
        /// empty list.
        /// </summary>
        public List<KeyValuePair<string, string>> GetDeviceErrors(int channelId)
        {
            var errors = new List<KeyValuePair<string, string>>();

            if (channelId < Channels.Count)
            {
                var ch = Channels[channelId];

                foreach (var sourceProt in ch.SourceProtocols)
                {
                    if (sourceProt is WindowsGatewayBACNetClient)
                    {
                        var bacClient = (WindowsGatewayBACNetClient)sourceProt;
                        errors = bacClient.GetDeviceErrors();
                        return errors;
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// Collects, in channel order, every OPC UA server endpoint and each OPC DA server's
        /// process id string into one list.
        /// </summary>
        public List<string> GetEndpoints()
        {
            var endps = new List<string>();
            foreach (var ch in Channels)
            {
                foreach (var destProt in ch.DestinationProtocols)
                {
                    if (destProt.ProtocolType == EWindowsGatewayProtocol.OPCUAServer)
                    {
                        var server = (WindowsGatewayOPCUAServer)destProt;
                        endps.AddRange(server.GetEndpoints());
                    }
                    else if (destProt.ProtocolType == EWindowsGatewayProtocol.OPCDAServer)
                    {
                        string procId = ((WindowsGatewayOPCDAServer)destProt).GetProcId();
                        endps.Add(procId);
                    }
                }
            }
            return endps;
        }

        /// <summary>
        /// Rescans the given BACnet devices online into the client's offline cache. For each device
        /// it clears the cached content, reads and stores the object list, then reads and stores
        /// each object's properties, updating the static progress fields and checking the cancel
        /// flag after each object. The finally block saves the network information whether the scan
        /// finished, was cancelled or failed.
        /// </summary>
        public void CompleteDeviceScan(List<string> deviceIdentifiers)
        {
            ScanDeviceCancelledFlag = false;
            WindowsGatewayBACNetClient bacNetClient = GetOrCreateActiveBACnetClient();

            try
            {
                foreach (string id in deviceIdentifiers)
                {
                    bacNetClient.ClearOfflineDeviceContent(id);
                    List<KeyValuePair<string, string>> objects = ScanBACnetObjectsForDevice(id).ToList();
                    bacNetClient.UpdateOfflineObjects(objects, id);
                    double stepCount = 1;
                    foreach (var obj in objects)
                    {
                        // Percentages are computed before each object is read and restart for
                        // every device: with 4 objects they run 25, 50, 75, 100; with 3 the second
                        // is 66.67, which Convert.ToInt32 rounds to 67. A device with no objects
                        // skips the loop, so there is no division by zero.
                        double percLevel = (stepCount / objects.Count) * 100;
                        ScanDeviceProgressText = $"Reading properties of object {obj.Key} of device {id}";
                        ScanDeviceProgressPercentage = Convert.ToInt32(percLevel);
                        List<string> properties = ScanBACnetPropertiesForObject(obj.Key, id).ToList();
                        // Properties are stored under the key "deviceId;objectKey", the same
                        // two-part form used for object identifiers elsewhere.
                        bacNetClient.UpdateOfflineProperties(properties, id + ";" + obj.Key);
                        stepCount++;

                        // A cancel returns from inside the loop after the current object, leaving
                        // the remaining devices unscanned, and resets the flag for the next scan.
                        if (ScanDeviceCancelledFlag)
                        {
                            ScanDeviceCancelledFlag = false;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as ApplicationException with the original as
                // InnerException, after the finally block has saved the network information.
                throw new ApplicationException("Error in device scan: " + ex.Message, ex);
            }
            finally
            {
                bacNetClient.SaveNetworkInformation();
            }
        }

        /// <summary>
        /// Removes each device from the offline cache and saves the network information once after
        /// all removals.
        /// </summary>
        public void RemoveOfflineDevices(List<string> deviceIdentifiers)
        {
            WindowsGatewayBACNetClient bacNetClient = GetOrCreateActiveBACnetClient();
            foreach (string id in deviceIdentifiers)
                bacNetClient.RemoveOfflineDevice(id);
            bacNetClient.SaveNetworkInformation();
        }

        /// <summary>
        /// Reads the current property list of one object directly from the device and returns the
        /// property ids as strings. An empty list means the device or object could not be found.
        /// </summary>
        public IEnumerable<string> ScanBACnetPropertiesForObject(string objectId, string deviceId)
        {
            List<string> props = new List<string>();
            var bacNetClient = GetOrCreateActiveBACnetClient();
            if (bacNetClient != null)
            {
                // Devices are matched by the string form of their DeviceObjectId, which must equal
                // deviceId exactly.
                var foundDevice = bacNetClient.FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceId));
                if (foundDevice == null)
                {
                    string[] ids = deviceId.Split(',');
                    if (ids.Length == 2)
                    {
                        // A device not yet found is searched for by instance: "{Device,12}" splits
                        // on ',' into "{Device" and "12}", and trimming '}' gives 12. The search
                        // waits 2 seconds on the calling thread. uint.Parse throws on a
                        // non-numeric instance.
                        string instance = ids[1].TrimEnd('}');
                        uint deviceInstance = uint.Parse(instance);
                        bacNetClient.StartSearchDevice(deviceInstance);
                        System.Threading.Thread.Sleep(2000);
                        bacNetClient.StopSearch();
                    }
                    foundDevice = bacNetClient.FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceId));
                }
                if (foundDevice != null)
                {
                    bacNetClient.SetExchangeDevices(new List<string>() { foundDevice.DeviceObjectId.ToString() });
                    // The object list is fetched first so GetObject can resolve the
                    // "deviceId;objectId" key afterwards.
                    bacNetClient.GetObjectList(foundDevice, false);
                    var obj = bacNetClient.GetObject(deviceId + ";" + objectId);
                    if (obj != null)
                    {
                        var properties = bacNetClient.ReadProperties(obj, foundDevice.DeviceObjectId.ToString(), true);
                        props.AddRange(properties.Select(p => p.PropertyId.ToString()).ToList());
                    }
                }
            }
            return props;
        }

        /// <summary>
        /// Answers from the offline cache only, without network traffic. objectId must be
        /// "device;object". Because of the ?. chain, an unknown device or object gives null rather
        /// than an empty list.
        /// </summary>
        public IEnumerable<string> GetBACnetPropertiesForObject(string objectId)
        {
            List<string> props = new List<string>();
            var bacNetClient = GetOrCreateActiveBACnetClient();
            if (bacNetClient != null)
            {
                string[] ids = objectId.Split(';');
                if (ids.Length == 2)
                {
                    props = bacNetClient.GetOfflineObjectsForDevice(ids[0])?.FirstOrDefault(o => o.Identifier.Equals(ids[1]))?.Properties.Select(p => p.Identifier).ToList();
                }
            }
            return props;
        }

        /// <summary>
        /// Reads a device's object list from the network, using the same fallback search by
        /// instance number as ScanBACnetPropertiesForObject. It returns pairs of object id and
        /// object name strings, or an empty list if the device is still not found.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ScanBACnetObjectsForDevice(string deviceId)
        {
            List<KeyValuePair<string, string>> objs = new List<KeyValuePair<string, string>>();
            var bacNetClient = GetOrCreateActiveBACnetClient();

            if (bacNetClient.FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceId)) == null)
            {
                // Add device id if device is offline
                string[] ids = deviceId.Split(',');
                if (ids.Length == 2)
                {
                    string instance = ids[1].TrimEnd('}');
                    uint deviceInstance = uint.Parse(instance);
                    bacNetClient.StartSearchDevice(deviceInstance);
                    System.Threading.Thread.Sleep(2000);
                    bacNetClient.StopSearch();
                }
            }
            var foundDevice = bacNetClient.FoundDevices.FirstOrDefault(d => d.DeviceObjectId.ToString().Equals(deviceId));
            if (foundDevice != null)
            {
                bacNetClient.SetExchangeDevices(new List<string>() { foundDevice.DeviceObjectId.ToString() });
                // Here GetObjectList is called with true, whereas ScanBACnetPropertiesForObject
                // passes false.
                var objects = bacNetClient.GetObjectList(foundDevice, true);
                foreach (var obj in objects)
                    objs.Add(new KeyValuePair<string, string>(obj.ObjectId.ToString(), obj.ObjectName.ToString()));
            }
            return objs;
        }

        /// <summary>
        /// Offline counterpart of ScanBACnetObjectsForDevice: pairs of object identifier and name
        /// from the cache, with no network access.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetBACnetObjectsForDevice(string deviceId)
        {
            List<KeyValuePair<string, string>> objs = new List<KeyValuePair<string, string>>();
            var bacNetClient = GetOrCreateActiveBACnetClient();
            var foundObjects = bacNetClient.GetOfflineObjectsForDevice(deviceId);
            if (foundObjects != null && foundObjects.Count > 0)
            {
                foreach (var obj in foundObjects)
                {
                    objs.Add(new KeyValuePair<string, string>(obj.Identifier, obj.Name));
                }
            }
            return objs;
        }

        /// <summary>
        /// Lists cached devices as pairs of identifier and name. Any failure, including a BACnet
        /// connect error raised while getting the client, is written in full (ex.ToString()) to
        /// errors, and the devices gathered so far are returned.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetBACnetOfflineDevices(ref string errors)
        {
            List<KeyValuePair<string, string>> devs = new List<KeyValuePair<string, string>>();
            try
            {
                var bacNetClient = GetOrCreateActiveBACnetClient();
                var foundDevices = bacNetClient.GetOfflineDevices();
                foreach (var dev in foundDevices)
                    devs.Add(new KeyValuePair<string, string>(dev.Identifier, dev.Name));
            }
            catch (Exception ex)
            {
                errors = ex.ToString();
            }
            return devs;
        }

        /// <summary>
        /// Summarises each cached device: 3 objects holding 10, 5 and 0 properties give "3 Objects
        /// / 15 Properties". A device without objects gets a null value.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetBACnetOfflineDeviceContents()
        {
            List<KeyValuePair<string, string>> devs = new List<KeyValuePair<string, string>>();
            var bacNetClient = GetOrCreateActiveBACnetClient();
            var foundDevices = bacNetClient.GetOfflineDevices();
            foreach (var dev in foundDevices)
            {
                List<int> numProps = dev.Objects.Select(o => o.Properties.Count).ToList();
                int count = 0;
                foreach (int val in numProps)
                    count += val;
                string content = dev.Objects.Count > 0 ? $"{dev.Objects.Count.ToString()} Objects / {count.ToString()} Properties" : null;
                devs.Add(new KeyValuePair<string, string>(dev.Identifier, content));
            }
            return devs;
        }

        /// <summary>
        /// Merges the data value descriptions of every running source protocol of every channel
        /// into one list, in channel order.
        /// </summary>
        public List<DataValueDescription> GetAllSourceDataValues()
        {
            List<DataValueDescription> returnValue = new List<DataValueDescription>();
            foreach (var channel in Channels)
            {
                foreach (var protocol in channel.SourceProtocols)
                    returnValue.AddRange(protocol?.GetDataValues());
            }
            return returnValue;
        }

        /// <summary>
        /// Same as GetAllSourceDataValues, for the destination protocols.
        /// </summary>
        public List<DataValueDescription> GetAllDestinationDataValues()
        {
            List<DataValueDescription> returnValue = new List<DataValueDescription>();
            foreach (var channel in Channels)
            {
                foreach (var protocol in channel.DestinationProtocols)
                    returnValue.AddRange(protocol.GetDataValues());
            }
            return returnValue;
        }

        /// <summary>
        /// Returns true with an empty error text for every call, without inspecting any connection.
        /// </summary>
        public bool CheckConnectionsInUse(out string errors)
        {
            errors = string.Empty;
            return true;
        }

        /// <summary>
        /// Discovers OPC UA servers through the channel's client, created if needed; local is
        /// passed through to the discovery call unchanged.
        /// </summary>
        public List<List<KeyValuePair<string, string>>> FindOPCUAServers(Guid channelGuid, Guid sourceProtocolGuid, bool local, out string errors)
        {
            WindowsGatewayOPCUAClient opcuaClient = GetOrCreateActiveOPCUAClient(channelGuid, sourceProtocolGuid);
            if(opcuaClient == null)
            {
                errors = $"No UA client found for channel {channelGuid} / source protocol {sourceProtocolGuid}";
                return null;
            }
            return opcuaClient.DiscoverServers(local, out errors);
        }
        /// <summary>
        /// Discovers OPC DA servers. A client not bound to a channel is finalized right after
        /// discovery so it does not outlive the call.
        /// </summary>
        public List<string> FindOPCDAServers(Guid channelGuid, Guid sourceProtocolGuid, out string errors)
        {
            bool isTemporary = false;
            WindowsGatewayOPCDAClient opcdaClient = GetOrCreateActiveOPCDAClient(channelGuid, sourceProtocolGuid, out isTemporary);
            if (opcdaClient == null)
            {
                errors = $"No DA client found for channel {channelGuid} / source protocol {sourceProtocolGuid}";
                return null;
            }
            var retVal = opcdaClient.DiscoverServers(out errors);
            if (isTemporary)
            {
                opcdaClient.DoFinalize();
                opcdaClient = null;
            }
            return retVal;
        }

        /// <summary>
        /// The URL picks the protocol: any URL containing "opc.tcp" is tested with the OPC UA
        /// client, and all others with a temporary OPC DA client. The test connects and then
        /// disconnects at once. A client already connected to the URL is not re-tested and returns
        /// false with a message. Exceptions become errors with a false result.
        /// </summary>
        public bool TestOPCServerConnection(Guid channelGuid, Guid sourceProtocolGuid, string serverUrl, string securityMode, string securityPolicy, string userName, string password, out string errors)
        {
            errors = string.Empty;
            try
            {
                if (serverUrl.Contains("opc.tcp"))
                {
                    WindowsGatewayOPCUAClient opcuaClient = GetOrCreateActiveOPCUAClient(channelGuid, sourceProtocolGuid);
                    if (opcuaClient == null)
                    {
                        errors = $"No UA client found for channel {channelGuid} / source protocol {sourceProtocolGuid}";
                        return false;
                    }
                    if (!opcuaClient.IsConnected(serverUrl))
                    {
                        // Register with standard settings.
                        string sessionName = $"{GlobalIdentifiers.DefaultUAClientSessionPrefix} ({sourceProtocolGuid})";
                        // The session settings are built from the arguments; only the message
                        // encoding is fixed, as Binary.
                        List<DeviceSetting> settings = new List<DeviceSetting>();
                        settings.Add(new DeviceSetting() { Key = "SecurityMode", Value = securityMode });
                        settings.Add(new DeviceSetting() { Key = "SecurityPolicy", Value = securityPolicy });
                        settings.Add(new DeviceSetting() { Key = "MessageEncoding", Value = "Binary" });
                        settings.Add(new DeviceSetting() { Key = "UserName", Value = userName });
                        // The password arrives encrypted and is decrypted with EncryptionHelper
                        // before it is handed to Connect.
                        settings.Add(new DeviceSetting() { Key = "Password", Value = SolreZo.WindowsGateway.EncryptionHelper.Decrypt(password) });
                        bool connected = opcuaClient.Connect(serverUrl, sessionName, settings, out errors);
                        opcuaClient.Disconnect(serverUrl);
                        return connected;
                    }
                    else
                    {
                        errors = "Client already connected.";
                        return false;
                    }
                }
                else
                {
                    // The OPC DA test always uses a fresh temporary client, so channelGuid and
                    // sourceProtocolGuid only appear in the error text.
                    WindowsGatewayOPCDAClient opcdaClient = WindowsGatewayOPCDAClient.GetTemporaryClient();
                    try
                    {
                        if (opcdaClient == null)
                        {
                            errors = $"No DA client found for channel {channelGuid} / source protocol {sourceProtocolGuid}";
                            return false;
                        }
                        if (!opcdaClient.IsConnected(serverUrl))
                        {
                            bool connected = opcdaClient.Connect(serverUrl, out errors);
                            opcdaClient.Disconnect(serverUrl);
                            return connected;
                        }
                        else
                        {
                            errors = "Client already connected.";
                            return false;
                        }
                    }
                    finally
                    {
                        // Runs for every return path of the inner try, so the temporary client is
                        // always finalized.
                        opcdaClient.DoFinalize();
                        opcdaClient = null;
                    }
                }
            }
            catch (Exception ex)
            {
                errors = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Browses one node of an OPC UA server. Connection settings come from the device of the
        /// source protocol whose Identifier equals serverUrl, or are null if there is none. The
        /// client is disconnected after browsing, even if it was already connected before the call.
        /// </summary>
        public List<KeyValuePair<string, string>> BrowseUAServer(Guid channelGuid, Guid sourceProtocolGuid, string serverUrl, string nodeId, out string errors)
        {
            errors = string.Empty;
            try
            {
                WindowsGatewayOPCUAClient opcuaClient = GetOrCreateActiveOPCUAClient(channelGuid, sourceProtocolGuid);
                if(opcuaClient == null)
                {
                    errors = $"No UA client found for channel {channelGuid} / source protocol {sourceProtocolGuid}";
                    return null;
                }
                WindowsGatewayChannel channel = Channels.FirstOrDefault(c => c.Guid == channelGuid);
                ChannelConfiguration channelConfig = channel?.ChannelConfiguration;
                if (channelConfig == null)
                    channelConfig = WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);
                if (channelConfig == null)
                {
                    errors = "Browse UA Server: No matching configuration found for " + channelGuid.ToString();
                    return null;
                }
                var protocol = channelConfig.SourceProtocols.FirstOrDefault(p => p.Guid == sourceProtocolGuid);
                var settings = protocol.Devices.FirstOrDefault(d => d.Identifier.Equals(serverUrl))?.DeviceSettings;
                if (!opcuaClient.IsConnected(serverUrl))
                {
                    // Register with standard settings.
                    string sessionName = $"{GlobalIdentifiers.DefaultUAClientSessionPrefix} ({sourceProtocolGuid})";
                    // Connect's result is not checked here; its out value replaces errors, and
                    // browsing is attempted next either way.
                    opcuaClient.Connect(serverUrl, sessionName, settings, out errors);
                }
                // The returned pairs come from the client's Browse as they are, for the given
                // nodeId.
                List<KeyValuePair<string, string>> nodeList = opcuaClient.Browse(serverUrl, nodeId);
                opcuaClient.Disconnect(serverUrl);
                return nodeList;
            }
            catch (Exception ex)
            {
                errors = ex.Message;
            }
            return null;
        }
        /// <summary>
        /// OPC DA counterpart of BrowseUAServer. The names from the DA browse are returned as pairs
        /// with the same name as key and value, and a temporary client is finalized after the
        /// disconnect.
        /// </summary>
        public List<KeyValuePair<string, string>> BrowseDAServer(Guid channelGuid, Guid sourceProtocolGuid, string serverUrl, string nodeId, out string errors)
        {
            errors = string.Empty;
            try
            {
                bool isTemporary = false;
                WindowsGatewayOPCDAClient opcdaClient = GetOrCreateActiveOPCDAClient(channelGuid, sourceProtocolGuid, out isTemporary);
                if (opcdaClient == null)
                {
                    errors = $"No DA client found for channel {channelGuid} / source protocol {sourceProtocolGuid}";
                    return null;
                }
                WindowsGatewayChannel channel = Channels.FirstOrDefault(c => c.Guid == channelGuid);
                ChannelConfiguration channelConfig = channel?.ChannelConfiguration;
                if (channelConfig == null)
                    channelConfig = WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);
                if (channelConfig == null)
                {
                    errors = "Browse DA Server: No matching configuration found for " + channelGuid.ToString();
                    return null;
                }
                var protocol = channelConfig.SourceProtocols.FirstOrDefault(p => p.Guid == sourceProtocolGuid);
                var settings = protocol.Devices.FirstOrDefault(d => d.Identifier.Equals(serverUrl))?.DeviceSettings;
                if (!opcdaClient.IsConnected(serverUrl))
                {
                    // Register with standard settings.
                    string sessionName = $"{GlobalIdentifiers.DefaultUAClientSessionPrefix} ({sourceProtocolGuid})";
                    // OPC DA Connect takes only the URL, so the device settings and session name
                    // prepared above are not passed on.
                    opcdaClient.Connect(serverUrl, out errors);
                }
                List<KeyValuePair<string, string>> nodeList = new List<KeyValuePair<string, string>>();
                List<string> resultFromBrowse = opcdaClient.Browse(serverUrl, nodeId);
                foreach (var name in resultFromBrowse)
                    nodeList.Add(new KeyValuePair<string, string>(name, name));
                opcdaClient.Disconnect(serverUrl);
                if (isTemporary)
                {
                    opcdaClient.DoFinalize();
                    opcdaClient = null;
                }
                return nodeList;
            }
            catch (Exception ex)
            {
                errors = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Renames every device of the given destination protocol to newDeviceIdentifier and
        /// rewrites the device part of its object and data value identifiers. Returns true even
        /// when the configuration or protocol is not found; only an exception gives false, after it
        /// has been logged.
        /// </summary>
        public bool ChangeBACnetServerDeviceID(Guid channelGuid, Guid bacNetServerProtocolGuid, string newDeviceIdentifier)
        {
            try
            {
                ChannelConfiguration configuration = Channels.FirstOrDefault(c => c.Guid == channelGuid)?.ChannelConfiguration;
                if (configuration == null)
                    configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);
                if (configuration != null)
                {
                    var prot = configuration.DestinationProtocols.FirstOrDefault(p => p.Guid == bacNetServerProtocolGuid);
                    if (prot != null)
                    {
                        foreach (var dev in prot.Devices)
                        {
                            dev.Identifier = newDeviceIdentifier;
                            foreach (var obj in dev.Objects)
                            {
                                string[] ids = obj.Identifier.Split(';');
                                if (ids.Length == 2)
                                {
                                    // An object whose second part contains "Device" is the device
                                    // object, so both of its parts become the new identifier;
                                    // other objects keep their object part. For example, renaming
                                    // to "N" turns "D;X" into "N;X".
                                    if (ids[1].Contains("Device"))
                                        obj.Identifier = newDeviceIdentifier + ";" + newDeviceIdentifier;
                                    else
                                        obj.Identifier = newDeviceIdentifier + ";" + ids[1];
                                    foreach (var prop in obj.DataValues)
                                    {
                                        string[] propIds = prop.Identifier.Split(';');
                                        if (propIds.Length == 3)
                                        {
                                            // Three-part data value identifiers have their first
                                            // part replaced and keep their object and property
                                            // parts, for example "D;X;P" becomes "N;X;P".
                                            prop.Identifier = newDeviceIdentifier + ";" + propIds[1] + ";" + propIds[2];
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Log(ex.ToString(), SolreZo.WindowsGateway.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Adds newDestinationIdentifier to every data value, in any device and object of the given
        /// source protocol, whose identifier equals sourceDataValueIdentifier, skipping lists that
        /// already contain it. Returns true even if nothing matched; only an exception, which is
        /// logged, gives false.
        /// </summary>
        public bool AddDestinationDataValueIdentifier(Guid channelGuid, Guid protocolGuid, string sourceDataValueIdentifier, string newDestinationIdentifier)
        {
            try
            {
                ChannelConfiguration configuration = Channels.FirstOrDefault(c => c.Guid == channelGuid)?.ChannelConfiguration;
                if (configuration == null)
                    configuration = WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);
                if (configuration != null)
                {
                    var prot = configuration.SourceProtocols.FirstOrDefault(p => p.Guid == protocolGuid);
                    if (prot != null)
                    {
                        foreach (var dev in prot.Devices)
                        {
                            foreach (var obj in dev.Objects)
                            {
                                var dv = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(sourceDataValueIdentifier));
                                if(dv != null)
                                {
                                    if (!dv.DestinationDataValueIdentifiers.Contains(newDestinationIdentifier))
                                        dv.DestinationDataValueIdentifiers.Add(newDestinationIdentifier);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log(ex.ToString(), SolreZo.WindowsGateway.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Looks up the first pair recorded for the address. A missing pair is the default
        /// KeyValuePair, whose Key is null, so the result is false. Only that first pair's port is
        /// compared with portNumber.
        /// </summary>
        private bool CheckIfConnectionIsTheCurrentProgramConnection(string address, uint portNumber)
        {
            var connectionUsedByThisProgram = _currentAddressesAndPorts.FirstOrDefault(x => x.Key.Equals(address));
            var result = false;

            if (connectionUsedByThisProgram.Key != null)
                result = connectionUsedByThisProgram.Key == address && connectionUsedByThisProgram.Value == portNumber;
            return result;
        }

        /// <summary>
        /// Returns true only when some other program holds the address and port. A pair already
        /// claimed by this instance returns false without looking at the system tables. A free pair
        /// is recorded, so asking again for the same pair also returns false, even after this
        /// program has started using it.
        /// </summary>
        public bool ConnectionIsAlreadyUsed(string address, uint portNumber)
        {
            var result = false;
            var connectionIsTheCurrentProgramConnection = CheckIfConnectionIsTheCurrentProgramConnection(address, portNumber);
            if (!connectionIsTheCurrentProgramConnection)
            {
                result = CheckIfConnectionIsUsedByAnotherProgram(address, portNumber);
                if (!result)
                    _currentAddressesAndPorts.Add(new KeyValuePair<string, uint>(address, portNumber));
            }
            return result;
        }

        /// <summary>
        /// The pair counts as used if any of three system tables matches it: UDP listeners, TCP
        /// listeners or active TCP connections.
        /// </summary>
        private static bool CheckIfConnectionIsUsedByAnotherProgram(string ipAddress, uint portNumber)
        {
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            var activeUdpListener = CheckIfThereIsAnActiveUdpListener(ipAddress, portNumber, ipGlobalProperties);
            var activeTcpListener = CheckIfThereIsAnActiveTcpListener(ipAddress, portNumber, ipGlobalProperties);
            var activeTcpConnection = CheckIfThereIsAnActiveTcpConnection(ipAddress, portNumber, ipGlobalProperties);
            return activeTcpListener || activeUdpListener || activeTcpConnection;
        }

        private static bool CheckIfThereIsAnActiveUdpListener(string ipAddress, uint portNumber, IPGlobalProperties ipGlobalProperties)
        {
            var udpListeners = ipGlobalProperties.GetActiveUdpListeners();
            // Addresses are compared as exact ordinal strings, so a listener bound to the
            // any-address does not match a specific address string, and a port match alone is not
            // enough.
            return udpListeners.Any(udpListener => string.CompareOrdinal(udpListener.Address.ToString(), ipAddress) == 0 && udpListener.Port == portNumber);
        }

        private static bool CheckIfThereIsAnActiveTcpListener(string ipAddress, uint portNumber, IPGlobalProperties ipGlobalProperties)
        {
            var tcpListeners = ipGlobalProperties.GetActiveTcpListeners();
            return tcpListeners.Any(tcpListener => string.CompareOrdinal(tcpListener.Address.ToString(), ipAddress) == 0 && tcpListener.Port == portNumber);
        }

        private static bool CheckIfThereIsAnActiveTcpConnection(string ipAddress, uint portNumber, IPGlobalProperties ipGlobalProperties)
        {
            var tcpConnections = ipGlobalProperties.GetActiveTcpConnections();
            // For TCP connections only the local endpoint is compared, so outgoing connections
            // that use the local address and port also count as a use.
            return tcpConnections.Any(tcpConnection => string.CompareOrdinal(tcpConnection.LocalEndPoint.Address.ToString(), ipAddress) == 0 && tcpConnection.LocalEndPoint.Port == portNumber);
        }

        internal class DataLink
        {
            internal string LanName;
            internal uint UDPPort;
        }
    }
}
