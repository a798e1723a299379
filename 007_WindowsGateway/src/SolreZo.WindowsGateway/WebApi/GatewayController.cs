/*
 * Exposes one shared WindowsGateway over HTTP: starting and stopping channel communication, BACnet
 * device search, scans, event caches and change-of-value subscriptions, and reading and writing
 * settings, network settings, licenses and statistics. Most actions first call
 * CheckIfActionisAllowed and answer with an empty value or 406 Not Acceptable when it returns
 * false. Channels are found by parsing the id argument as a Guid and matching it against
 * _gateway.Channels. BACnet work goes through a channel's source protocol of type BACnetClient,
 * cast to WindowsGatewayBACNetClient. Failures reach the caller as HTTP status codes, with the
 * error text carried in ReasonPhrase.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Xml;
using System.IO;

namespace SolreZo.WindowsGateway
{
    public partial class GatewayController : ApiController
    {
        /// <summary>
        /// Static so that every per-request controller instance works against the same gateway
        /// object and its Channels list.
        /// </summary>
        private static WindowsGateway _gateway;

        [HttpGet]
        public string AssemblyPath()
        {
            // The application domain's base directory, which is where the hosting process resolves
            // its assemblies from.
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        [HttpGet]
        public HttpResponseMessage StartCommunication(string id)
        {
            // The permission gate runs before the id is parsed, so a refused call never reaches
            // the try block.
            if (!CheckIfActionisAllowed())
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

            try
            {
                // A malformed id makes the Guid constructor throw, and a null id throws
                // ArgumentNullException; the catch below turns either into a 500 carrying the
                // exception message.
                Guid channelGuid = new Guid(id);
                // An unknown Guid leaves channel null, and the method then falls through to 202
                // Accepted without starting anything.
                WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);

                if (channel != null)
                {
                    // Look for an active BACnet client and check the connections in use before starting the one channel
                    if (channel.ChannelConfiguration.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient) != null)
                    {
                        // Receives the text that CheckConnectionsInUse reports when it refuses,
                        // which then becomes the 409 reason phrase with line breaks removed, since
                        // an HTTP reason phrase must stay on one line.
                        string host = string.Empty;
                        if (!_gateway.CheckConnectionsInUse(out host))
                            return new HttpResponseMessage(HttpStatusCode.Conflict) { ReasonPhrase = host.Replace(Environment.NewLine, string.Empty) };
                    }

                    // Communication is started before the license check that follows, so that
                    // check sees the channel already running.
                    channel.StartCommunication();

                    // Initial license check after communicaton start
                    _gateway.PerformLicenseCheck(Global.LicenseType == LicenseType.Sentinel ? -1 : 2);
                }
            }
            catch (Exception ex)
            {
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = ex.Message };
            }
            // Returned both after a successful start and when no channel matched the id.
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        [HttpGet]
        public HttpResponseMessage StopCommunication()
        {
            try
            {
                // Iterate all communications and stop them
                foreach (var channel in _gateway.Channels)
                {
                    // Stops every channel, not just one. If one channel throws, the loop ends
                    // there, any remaining channels are not stopped, and the caller gets a 500.
                    channel.StopCommunication(null);
                }
            }
            catch (Exception ex)
            {
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = ex.Message };
            }

            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        [HttpGet]
        public KeyValuePair<string, string> PresentSourceDataValues(string id)
        {
            if (!CheckIfActionisAllowed())
                return new KeyValuePair<string, string>();

            var datavalues = _gateway.GetAllSourceDataValues();
            // Linear search over all source data values using case-sensitive ordinal string
            // equality; the first match wins.
            var res = datavalues.FirstOrDefault(dv => dv.Identifier.Equals(id));

            // No match, or a refused call, yields a default pair whose key and value are both
            // null; a null PresentValue gives a null value.
            return res == null ? new KeyValuePair<string, string>() : new KeyValuePair<string, string>(res.Identifier, res.PresentValue?.ToString());
        }

        [HttpGet]
        public bool StartBacNetDeviceSearch(string id)
        {
            bool result = false;
            if (!CheckIfActionisAllowed())
                return result;

            foreach (WindowsGatewayChannel channel in _gateway.Channels)
            {
                WindowsGatewayProtocol sourceProtocol = channel.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                if (sourceProtocol != null)
                {
                    // id holds two unsigned integers joined by an underscore. For example,
                    // "100_200" calls StartSearchDevices(100, 200). A missing second part or a
                    // non-numeric part throws, and nothing here catches it.
                    string[] values = id.Split('_');
                    WindowsGatewayBACNetClient bacnetClient = (WindowsGatewayBACNetClient)sourceProtocol;
					// Every channel that has a BACnet client source starts the same search, and
					// the method returns true if at least one did.
					bacnetClient.StartSearchDevices(uint.Parse(values[0]), uint.Parse(values[1]));
                    result = true;
                }
            }
            return result;
        }

        [HttpGet]
        public bool StopBacNetDeviceSearch()
        {
            bool result = false;
            // Stops the search on each channel's BACnet client and reports whether any such client
            // was found.
            foreach (WindowsGatewayChannel channel in _gateway.Channels)
            {
                WindowsGatewayProtocol sourceProtocol = channel.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                if (sourceProtocol != null)
                {
                    WindowsGatewayBACNetClient bacnetClient = (WindowsGatewayBACNetClient)sourceProtocol;
                    bacnetClient.StopSearch();
                    result = true;
                }
            }
            return result;
        }

        [HttpGet]
        public IEnumerable<KeyValuePair<string, string>> GetBacNetDeviceSearchResults()
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            if (!CheckIfActionisAllowed())
                return result;

            foreach (WindowsGatewayChannel channel in _gateway.Channels)
            {
                WindowsGatewayProtocol sourceProtocol = channel.SourceProtocols.FirstOrDefault(p => p.ProtocolType == EWindowsGatewayProtocol.BACnetClient);
                if (sourceProtocol != null)
                {
                    WindowsGatewayBACNetClient bacnetClient = (WindowsGatewayBACNetClient)sourceProtocol;
                    // The result is replaced on each matching channel, so only the last channel
                    // with a BACnet client determines what is returned.
                    result = bacnetClient.GetFoundDevicesWithDescription(null, null, true);
                }
            }
            return result;
        }

        [HttpGet]
        public IEnumerable<KeyValuePair<string, List<string>>> GetAllStandardProperties()
        {
            if (!CheckIfActionisAllowed())
                return new List<KeyValuePair<string, List<string>>>();

            // Prefers the running BACnet client. Without one, it builds a temporary client from a
            // default ProtocolConfiguration so that standard properties can still be listed.
            WindowsGatewayBACNetClient bacnetClient = _gateway.GetActiveBACnetClient();
            if (bacnetClient == null)
                bacnetClient = new WindowsGatewayBACNetClient(new ProtocolConfiguration(), null);

            if (bacnetClient == null)
                return null;

            // The standard pattern is rebuilt from the current WindowsGateway.Settings before it
            // is queried.
            bacnetClient.CreateStandardPattern(WindowsGateway.Settings);

            return bacnetClient?.GetAllStandardProperties();
        }

        [HttpGet]
        public HttpResponseMessage GetSettings()
        {
            if (!CheckIfActionisAllowed())
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

            // The file is only checked for existence. The response is built from the in-memory
            // Settings, not from the file's contents.
            if (File.Exists(WindowsGatewaySettings.SettingsFile))
            {
                XmlDocument settingsXML = WindowsGatewaySettings.SerializeToXML(WindowsGateway.Settings);
                // Settings travel as XML converted to JSON by Json.NET; ChangedSettings reverses
                // this with DeserializeXmlNode, so a client can send back the same shape it
                // received.
                var content = JsonConvert.SerializeXmlNode(settingsXML);
                return new HttpResponseMessage() { Content = new StringContent(content, Encoding.UTF8, "application/json") };
            }
            else
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { ReasonPhrase = "Settings file does not exists" };
        }

        [HttpGet]
        public IEnumerable<KeyValuePair<string, string>> GetNetworkSettings()
        {
            return _gateway.GetNetworkSettings();
        }

        [HttpGet]
        public IEnumerable<KeyValuePair<string, string>> GetDeviceErrors(string id)
        {
            if (!CheckIfActionisAllowed())
                return new List<KeyValuePair<string, string>>();

            // id must be a decimal integer, and int.Parse throws on anything else.
            return _gateway.GetDeviceErrors(int.Parse(id));
        }

        [HttpGet]
        public IEnumerable<string> GetBACnetPropertiesForObject(string id)
        {
            if (!CheckIfActionisAllowed())
                return new List<string>();

            return _gateway.GetBACnetPropertiesForObject(id);
        }

        [HttpGet]
        public IEnumerable<KeyValuePair<string, string>> GetBACnetObjectsForDevice(string id)
        {
            if (!CheckIfActionisAllowed())
                return new List<KeyValuePair<string, string>>();

            return _gateway.GetBACnetObjectsForDevice(id);
        }

        [HttpGet]
        public HttpResponseMessage GetBACnetOfflineDevices()
        {
            List<KeyValuePair<string, string>> devices = new List<KeyValuePair<string, string>>();

            if (!CheckIfActionisAllowed())
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

            // The gateway reports failure through this string rather than by throwing; a non-blank
            // value becomes a 500 with line breaks removed.
            string exception = string.Empty;
            devices = _gateway.GetBACnetOfflineDevices(ref exception).ToList();

            if (!string.IsNullOrWhiteSpace(exception))
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = exception.Replace(Environment.NewLine, string.Empty) };

            var content = JsonConvert.SerializeObject(devices);
            // Success answers 202 with a JSON array in which each pair is serialized as an object
            // with Key and Value properties.
            return new HttpResponseMessage(HttpStatusCode.Accepted) { Content = new StringContent(content, Encoding.UTF8, "application/json") };
        }

        [HttpGet]
        public IEnumerable<KeyValuePair<string, string>> GetBACnetOfflineDeviceContents()
        {
            if (!CheckIfActionisAllowed())
                return new List<KeyValuePair<string, string>>();

            return _gateway.GetBACnetOfflineDeviceContents();
        }

        [HttpGet]
        public KeyValuePair<string, string> GetBACnetDeviceScanProgress()
        {
            if (!CheckIfActionisAllowed())
                return new KeyValuePair<string, string>();

            // Progress is returned as a pair: the current progress text and the percentage
            // rendered as a string.
            return new KeyValuePair<string, string>(WindowsGateway.ScanDeviceProgressText, WindowsGateway.ScanDeviceProgressPercentage.ToString());
        }

        [HttpGet]
        public bool EnableBACnetEventCache(string id)
        {
            if (!CheckIfActionisAllowed())
                return false;

            // Guid.Parse throws on a malformed id. A well-formed id that matches no channel still
            // returns true.
            Guid guid = Guid.Parse(id);
            WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid == guid);
            if (channel != null)
                channel.EnableBACnetEventCache();

            return true;
        }

        /// <summary>
        /// Mirrors EnableBACnetEventCache without the permission check, returning true whether or
        /// not a channel matched.
        /// </summary>
        [HttpGet]
        public bool DisableBACnetEventCache(string id)
        {
            Guid guid = Guid.Parse(id);
            WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid == guid);
            if (channel != null)
                channel.DisableBACnetEventCache();

            return true;
        }

        [HttpGet]
        public List<List<KeyValuePair<string, string>>> GetBACnetEventCache(string id)
        {
            List<List<KeyValuePair<string, string>>> result = new List<List<KeyValuePair<string, string>>>();
            if (!CheckIfActionisAllowed())
                return result;

            Guid guid = Guid.Parse(id);
            WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid == guid);

            if (channel != null)
            {
                // A null cache and a missing channel both produce an empty list.
                var notifications = channel.GetBACnetEventCache();
                if (notifications != null)
                {
                    foreach (var notification in notifications)
                    {
                        // Each notification becomes four pairs in a fixed order:
                        // DataValueIdentifier, Message, Priority and Timestamp, with priority and
                        // timestamp converted by ToString.
                        var events = new List<KeyValuePair<string, string>>();
                        events.Add(new KeyValuePair<string, string>("DataValueIdentifier", notification.DataValueIdentifier));
                        events.Add(new KeyValuePair<string, string>("Message", notification.Message));
                        events.Add(new KeyValuePair<string, string>("Priority", notification.Priority.ToString()));
                        events.Add(new KeyValuePair<string, string>("Timestamp", notification.Timestamp.ToString()));

                        result.Add(events);
                    }
                }
            }
            return result;
        }

        [HttpGet]
        public string GetGlobalGatewayProgress()
        {
            return WindowsGateway.GlobalProgressInformation;
        }

        [HttpGet]
        public Dictionary<string, Dictionary<string, string>> GetCommunicationStatistic(string id)
        {
            if (!CheckIfActionisAllowed())
                return new Dictionary<string, Dictionary<string, string>>();

            // Here the id names a protocol, not a channel. An empty Guid skips the search and
            // returns null.
            Guid guid = Guid.Parse(id);
            if (guid != Guid.Empty)
            {
                // Find the appropriate protocol and get the statistic for it
                foreach (WindowsGatewayChannel channel in _gateway.Channels)
                {
                    // Source protocols are checked before destination protocols, and the first
                    // protocol whose Guid matches returns its statistic.
                    foreach (WindowsGatewayProtocol protocol in channel.SourceProtocols.Concat(channel.DestinationProtocols))
                    {
                        if (protocol.Guid == guid)
                            return protocol.GetCommunicationStatistic();
                    }
                }
            }
            return null;
        }

        [HttpGet]
        public string GetCommunicationStartTime(string id)
        {
            // The id is parsed again for each channel the lambda is evaluated against. The start
            // time is formatted as day.month.year followed by 24-hour time.
            WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid == Guid.Parse(id));
            if (channel != null)
                return channel.CommunicationStartTime.ToString("dd.MM.yyyy HH:mm:ss");
            else
                return null;
        }

        [HttpGet]
        public string GetLastWriteError()
        {
            // Exposes the shared WindowsGateway.LastWriteValueError text as it stands.
            return WindowsGateway.LastWriteValueError;
        }

        [HttpGet]
        public string GetMachineFingerprint()
        {
            return _gateway.GetMachineFingerprint();
        }

        [HttpGet]
        public string GetLocalLicenses()
        {
            string exception = string.Empty;
            // The gateway signals failure through the ref string. When it is non-blank, that text
            // is returned in place of the license data, so the caller gets a single string either
            // way.
            string result = _gateway.GetLocalLicenses(ref exception);
            return (string.IsNullOrWhiteSpace(exception)) ? result : exception;
        }

        [HttpPut]
        public HttpResponseMessage ChangedSettings([FromBody] dynamic content)
        {
            if (!CheckIfActionisAllowed())
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

            // The dynamic body is turned back into JSON text and then into an XmlDocument, the
            // reverse of the conversion in GetSettings.
            var json = JsonConvert.DeserializeXmlNode(content.ToString());
            string exception = string.Empty;
            if (json != null)
            {
                try
                {
                    var newSettings = WindowsGatewaySettings.Deserialize(json);
                    _gateway.UpdateSettings(newSettings);
                }
                catch (Exception ex)
                {
                    // Gathers up to two levels of inner exception. For example, messages "A", "B"
                    // and "C" give "A (B) (C)".
                    exception = ex.Message;
                    if (ex.InnerException != null)
                    {
                        exception += string.Format(" ({0})", ex.InnerException.Message);
                        if (ex.InnerException.InnerException != null)
                            exception += string.Format(" ({0})", ex.InnerException.InnerException.Message);
                    }
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = exception.Replace(Environment.NewLine, string.Empty) };
                }
            }
            // A null conversion result skips the update and still answers 202.
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        [HttpPut]
        public HttpResponseMessage SetNetworkSettings([FromBody] object content)
        {
            if (!CheckIfActionisAllowed())
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

            // The body must be a JSON array. Each element is read as a KeyValuePair, so it has the
            // form {"Key":"x","Value":"y"}.
            var jObj = content as Newtonsoft.Json.Linq.JArray;
            var jDat = jObj.ToList();
            var listParams = new List<KeyValuePair<string, string>>();

            foreach (var item in jDat)
                listParams.Add(JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString()));

            // The whole parsed list is passed to the gateway in a single call and answered with
            // 202.
            _gateway.SetNetworkSettings(listParams);
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        [HttpPut]
        public HttpResponseMessage RegisterPropertiesForCOV([FromBody] object content)
        {
            if (!CheckIfActionisAllowed())
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

            var jObj = content as Newtonsoft.Json.Linq.JArray;
            var jDat = jObj.ToList();

            // Stays Guid.Empty unless a valid channelguid entry is found. A later invalid
            // channelguid resets it to Guid.Empty, because TryParse clears its out value on
            // failure.
            Guid channelGuid = Guid.Empty;
            List<string> identifier = new List<string>();

            foreach (var item in jDat)
            {
                KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                // Keys are matched case-insensitively. For channelguid the last entry wins, every
                // identifier entry is collected, and any other key is ignored.
                if (kvp.Key.ToLower().Equals("channelguid"))
                    Guid.TryParse(kvp.Value, out channelGuid);
                else if (kvp.Key.ToLower().Equals("identifier"))
                    identifier.Add(kvp.Value);
            }

            // If no channel matches, no subscription is added and the response is still 202.
            var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
            if (channel != null)
            {
                foreach (string ident in identifier)
                {
                    channel.AddBACnetClientCOVSubscription(ident);
                }
            }
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        [HttpPut]
        public HttpResponseMessage DeregisterPropertiesFromCOV([FromBody] object content)
        {
            // Reads the same body format as RegisterPropertiesForCOV, with no permission check,
            // and removes the listed subscriptions instead of adding them.
            var jObj = content as Newtonsoft.Json.Linq.JArray;
            var jDat = jObj.ToList();

            Guid channelGuid = Guid.Empty;
            List<string> identifier = new List<string>();

            foreach (var item in jDat)
            {
                KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                if (kvp.Key.ToLower().Equals("channelguid"))
                    Guid.TryParse(kvp.Value, out channelGuid);
                else if (kvp.Key.ToLower().Equals("identifier"))
                    identifier.Add(kvp.Value);
            }

            // An unmatched or missing channel Guid leaves every subscription untouched, and the
            // response is still 202.
            var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
            if (channel != null)
            {
                foreach (string ident in identifier)
                {
                    channel.RemoveBACnetClientCOVSubscription(ident);
                }
            }
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }
    }
}
