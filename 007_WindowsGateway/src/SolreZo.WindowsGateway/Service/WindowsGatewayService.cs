/*
 * Hosts the gateway, whether the service control manager calls OnStart and OnStop or the console
 * calls StartGateway and StopGateway directly. Starting loads the settings, ensures a BACnet ini
 * file exists and creates one file logger, which the HTTP server and the gateway share. It then
 * checks the licence and loads each configuration. Stopping stops every channel and the HTTP
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// The Windows service hosting the gateway: loads the settings, starts the Web API and the active configurations.
    /// </summary>
    public class WindowsGatewayService : ServiceBase
    {
        private Logger _logger;

        public WindowsGatewayService()
        {
            ServiceName = Program.ServiceName;
        }

        public WindowsGateway Gateway { get; private set; }

        protected override void OnStart(string[] args)
        {
            StartGateway();
        }

        protected override void OnStop()
        {
            StopGateway();
        }

        public void StartGateway()
        {
            var settings = WindowsGatewaySettings.Deserialize();
            // An existing ini file is never overwritten; only a missing one gets the standard
            // content.
            if (!File.Exists(WindowsGateway.DefaultBACnetIniFile))
                File.WriteAllText(WindowsGateway.DefaultBACnetIniFile, BACnetConstants.StandardIni);
            // The logger is assigned to the HTTP server before the gateway is built, so errors
            // during construction can be logged.
            _logger = new FileLogger(WindowsGateway.DefaultLogFile);
            HTTPServer.Logger = _logger;

            string errors = null;
            Gateway = new WindowsGateway(settings, _logger, ref errors);
            // Errors reported through the ref argument are only logged; the start goes on.
            if (!string.IsNullOrWhiteSpace(errors))
                _logger.Log("HTTPServer: " + errors, LogLevel.Error);
            _logger.Log(string.Format("Windows Gateway started (HTTP port {0})", settings.HTTPPort), LogLevel.Normal);
            // The licence is checked before any configuration is initialized.
            Gateway.PerformLicenseCheck();

            // With no active configurations listed, the default configuration file is loaded
            // alone.
            var configurationFiles = settings.ActiveConfigurations.Count > 0 ? settings.ActiveConfigurations : new List<string>() { WindowsGateway.DefaultConfigurationFile };
            foreach (string configurationFile in configurationFiles)
            {
                if (!File.Exists(configurationFile))
                {
                    _logger.Log("Configuration file not found: " + configurationFile, LogLevel.Normal);
                    continue;
                }
                try
                {
                    var configuration = ChannelConfiguration.DeSerializeObject(configurationFile, true);
                    Gateway.WorkingConfigurations.Add(configuration);
                    Gateway.Initialize(configuration, configurationFile, _logger);
                }
                catch (Exception ex)
                {
                    // A configuration that fails to load is logged, and the next file is still
                    // processed.
                    _logger.Log(string.Format("Loading configuration {0} failed: {1}", configurationFile, ex), LogLevel.Error);
                }
            }
        }

        public void StopGateway()
        {
            if (Gateway != null)
            {
                foreach (var channel in Gateway.Channels)
                {
                    // Each channel is stopped in its own try block, so one failure doesn't keep
                    // the others running.
                    try
                    {
                        channel.StopCommunication();
                    }
                    catch (Exception ex)
                    {
                        _logger.Log(ex.ToString(), LogLevel.Error);
                    }
                }
            }
            HTTPServer.Stop();
            // The null check covers a stop before any start, when no logger exists yet.
            _logger?.Log("Windows Gateway stopped", LogLevel.Normal);
        }
    }
}
