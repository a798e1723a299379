/*
 * Exposes gateway channel management as HTTP POST actions: reporting system state, searching for
 * BACnet devices, creating and activating channel configurations, and adding, removing or
 * synchronising source and destination protocols. Every action reads its body as a JSON array of
 * key/value objects and matches keys case-insensitively by lower-casing them. Every action except
 * SystemState first calls CheckIfActionisAllowed and answers 406 Not Acceptable when it returns
 * false. The real work is delegated to the shared _gateway instance, whose Channels and
 * WorkingConfigurations lists, together with the static WindowsGateway.Settings, hold the state
 * these actions read and change. Validation problems go back to the caller in the HTTP reason
 * phrase rather than in the body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;

namespace SolreZo.WindowsGateway
{
    public partial class GatewayController : ApiController
    {
        #region REST

        /// <summary>
        /// Returns gateway status as a JSON array of key/value pairs, with channel details only
        /// when channelguid names an existing channel and license details chosen by featureid. A
        /// missing or zero feature ID is the only input that is rejected.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage SystemState([FromBody] object content)
        {
            // Stays Guid.Empty when the key is absent or its value does not parse, because
            // Guid.TryParse writes Guid.Empty on failure.
            Guid channelGuid = Guid.Empty;
            int featureID = 0;

            // Loop and convert the JArray to 
            // IEnumerable that can be used to
            // access data.
            JArray array = content as JArray;
            foreach (JToken token in array)
            {
                // Each array item is re-serialized and read back as KeyValuePair<string, string>,
                // so items must have the shape {"Key": "...", "Value": "..."}.
                KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                // Lower-casing lets "ChannelGuid", "CHANNELGUID" and "channelguid" all match.
                if (kvp.Key.ToLower().Equals("channelguid"))
                {
                    Guid.TryParse(kvp.Value, out channelGuid);
                }
                else if (kvp.Key.ToLower().Equals("featureid"))
                {
                    // A failed parse sets featureID to 0, which the check below treats the same as
                    // a missing value.
                    int.TryParse(kvp.Value, out featureID);
                }
            }

            string errorMessage = string.Empty;
            // The message begins with a space and is returned as the reason phrase of a 500
            // response. A missing channel GUID is not an error here.
            if (featureID == 0)
                errorMessage += " Feature ID not valid";

            HttpResponseMessage response;

            if (!string.IsNullOrWhiteSpace(errorMessage))
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = errorMessage };
            else
            {
                // A list of pairs is used instead of a dictionary because some keys, such as
                // Endpoint and the protocol entries, appear once per item. JSON.NET serializes it
                // as an array of {Key, Value} objects, the same shape the request uses.
                List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
                // When no channel matches, the channel block below is skipped and only the
                // gateway-wide and license entries are returned.
                WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid.Equals(channelGuid));
                // The first license whose FeatureID equals the requested one is used. When none
                // matches, the entries below report "false" and "No license found", and ProductKey
                // and ExpiryDate are null.
                LicenseInfo licenseInfo = Global.LicenseInfos.FirstOrDefault(l => l.FeatureID == featureID);

                if (channel != null)
                {
                    values.Add(new KeyValuePair<string, string>("ConfigurationPath", channel.ConfigFile));
                    // These counts report only how many data values each side currently holds, not
                    // the values themselves.
                    values.Add(new KeyValuePair<string, string>("SourceDataValues", channel.GetAllSourceDataValues().Count.ToString()));
                    values.Add(new KeyValuePair<string, string>("DestDataValues", channel.GetAllDestinationDataValues().Count.ToString()));
                    values.Add(new KeyValuePair<string, string>("IsInitialized", channel.IsInitialized.ToString()));
                    values.Add(new KeyValuePair<string, string>("CommunicationActive", channel.CommunicationActive.ToString()));

                    // Each protocol yields one entry formatted as "<ProtocolType> [<Guid>]", so a
                    // channel with two source protocols produces two
                    // ConfiguredGatewaySourceProtocol pairs.
                    foreach (WindowsGatewayProtocol sourceProtocol in channel.SourceProtocols)
                        values.Add(new KeyValuePair<string, string>("ConfiguredGatewaySourceProtocol", string.Format("{0} [{1}]", sourceProtocol.ProtocolType.ToString(), sourceProtocol.Guid)));

                    foreach (WindowsGatewayProtocol destProtocol in channel.DestinationProtocols)
                        values.Add(new KeyValuePair<string, string>("ConfiguredGatewayDestinationProtocol", string.Format("{0} [{1}]", destProtocol.ProtocolType.ToString(), destProtocol.Guid)));

                    // Locking the Progress collection keeps any code that locks the same object
                    // from changing it while it is enumerated here.
                    lock (channel.Progress)
                    {
                        foreach (KeyValuePair<string, double> kvp in channel?.Progress)
                        {
                            // One entry per progress item: a key K with value 12.5 becomes "K:
                            // 12.5%". The number is formatted with the current culture.
                            values.Add(new KeyValuePair<string, string>("InitializationProgress", string.Format("{0}: {1}%", kvp.Key, kvp.Value)));
                        }
                    }
                }

                values.Add(new KeyValuePair<string, string>("HTTPPort", _gateway.HTTPPort.ToString()));
                values.Add(new KeyValuePair<string, string>("Loglevel", _gateway.LogLevel.ToString()));
                // ToString on a bool gives "True" or "False", while the no-license case uses
                // lower-case "false".
                values.Add(new KeyValuePair<string, string>("LicenseValid", licenseInfo != null ? licenseInfo.Valid.ToString() : "false"));
                values.Add(new KeyValuePair<string, string>("LicenseErrorMessage", licenseInfo != null ? licenseInfo.ErrorMessage?.ToString() : "No license found"));
                values.Add(new KeyValuePair<string, string>("ProductKey", licenseInfo?.ProductKey));
                values.Add(new KeyValuePair<string, string>("ExpiryDate", licenseInfo?.ExpiryDate));
                // Reports whether the caller is considered local, as decided by IsLocalClient.
                values.Add(new KeyValuePair<string, string>("ClientIsLocal", IsLocalClient().ToString()));

                // Adds one Endpoint pair per endpoint string the gateway reports.
                List<string> endpoints = _gateway.GetEndpoints();
                foreach (string s in endpoints)
                {
                    values.Add(new KeyValuePair<string, string>("Endpoint", s));
                }

                string jsonResult = JsonConvert.SerializeObject(values);
                // On success the body is UTF-8 JSON with status 200 OK.
                response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(jsonResult, Encoding.UTF8, "application/json") };
            }

            return response;
        }

        /// <summary>
        /// Runs a BACnet device search over a caller-given range and returns the devices found as
        /// JSON. The result is 409 when connections are in use, 500 when the search reports an
        /// error, and 202 Accepted otherwise.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage DeviceSearch([FromBody] object content)
        {
            if (!CheckIfActionisAllowed())
            {
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }

            // Loop and convert the JArray to 
            // IEnumerable that can be used to
            // access data.
            JArray array = content as JArray;
            // The array is copied into a list before the pairs are parsed below.
            var values = array.ToList();

            // Each parameter defaults to 0 and stays 0 when its key is missing or its value is not
            // a valid unsigned integer.
            uint searchFrom = 0;
            uint searchTo = 0;
            uint waitingTime = 0;
            string errorMessage = string.Empty;
            // The connection check runs before any parameter is read, so a busy gateway answers
            // 409 Conflict whatever the body contains.
            if (!_gateway.CheckConnectionsInUse(out errorMessage))
            {
                // Newlines are stripped because an HTTP reason phrase must be a single line.
                return new HttpResponseMessage(HttpStatusCode.Conflict) { ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty) };
            }
            else
            {
                foreach (JToken token in values)
                {
                    KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                    if(kvp.Key.ToLower().Equals("searchfrom"))
                    {
                        uint.TryParse(kvp.Value, out searchFrom);
                    }
                    else if(kvp.Key.ToLower().Equals("searchto"))
                    {
                        uint.TryParse(kvp.Value, out searchTo);
                    }
                    else if(kvp.Key.ToLower().Equals("waitingtime"))
                    {
                        uint.TryParse(kvp.Value, out waitingTime);
                    }
                }

                WindowsGatewayBACNetClient sourceClient = null;
                // The search hands back both the client that performed it and an error message,
                // through out parameters.
                _gateway.SearchForBACnetDevices(searchFrom, searchTo, waitingTime, out sourceClient, out errorMessage);

                // The same searchFrom and searchTo values are passed again, so only devices inside
                // the requested range are returned.
                var foundDevices = sourceClient.GetFoundDevicesWithDescription(searchFrom, searchTo, true);

                string jsonResult = JsonConvert.SerializeObject(foundDevices);
                // Even when an error message is present, the body still carries the device list
                // and only the status changes to 500.
                var returnCode = !string.IsNullOrWhiteSpace(errorMessage) ? HttpStatusCode.InternalServerError : HttpStatusCode.Accepted;

                return new HttpResponseMessage(returnCode) { Content = new StringContent(jsonResult, Encoding.UTF8, "application/json"), ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty) };
            }
        }


        /// <summary>
        /// Builds a default channel configuration from the requested protocol types and device IDs,
        /// saves it to a file and registers it in WorkingConfigurations. It can replace the working
        /// configuration of an active channel.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage CreateDefaultConfiguration([FromBody] object content)
        {
            HttpResponseMessage response;

            if (!CheckIfActionisAllowed())
            {
                response = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                // Loop and convert the JArray to 
                // IEnumerable that can be used to
                // access data.
                JArray array = content as JArray;
                // The array is copied into a list before the pairs are parsed below.
                var values = array.ToList();

                // Protocol and device-ID keys may repeat. Each occurrence is appended, so the
                // request can list several protocols or devices.
                List<EWindowsGatewayProtocol> sourceProtocolList = new List<EWindowsGatewayProtocol>();
                List<EWindowsGatewayProtocol> destinationProtocolList = new List<EWindowsGatewayProtocol>();
                List<string> deviceIdStringList = new List<string>();
                string savePath = string.Empty;
                // Guid.Empty means no replacement is requested unless a valid GUID is supplied.
                Guid activeConfigToReplaceGuid = Guid.Empty;
                foreach (JToken token in values)
                {
                    KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                    if (kvp.Key.ToLower().Equals("sourceprotocol"))
                    {
                        // Enum.Parse is case-sensitive here and throws ArgumentException for a
                        // name the enum does not define. This parsing sits outside the try block
                        // below.
                        sourceProtocolList.Add((EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), kvp.Value));
                    }
                    else if (kvp.Key.ToLower().Equals("destinationprotocol"))
                    {
                        destinationProtocolList.Add((EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), kvp.Value));
                    }
                    else if (kvp.Key.ToLower().Equals("deviceid"))
                    {
                        deviceIdStringList.Add(kvp.Value);
                    }
                    else if (kvp.Key.ToLower().Equals("configurationfilepath"))
                    {
                        savePath = kvp.Value;
                    }
                    else if (kvp.Key.ToLower().Equals("activeconfigurationtoreplaceguid"))
                    {
                        Guid guid;
                        // An unparsable GUID is ignored silently and leaves the previous value in
                        // place.
                        if (Guid.TryParse(kvp.Value, out guid))
                            activeConfigToReplaceGuid = guid;
                    }
                }

                try
                {
                    // The device ID list is passed as the first element of a list of untyped extra
                    // parameters, so its position in that list matters to the receiver.
                    List<object> extraParameter = new List<object>();
                    extraParameter.Add(deviceIdStringList);

                    ChannelConfiguration newConfiguration = _gateway.CreateDefaultConfiguration(sourceProtocolList, destinationProtocolList, extraParameter);

                    // Use default configuration path if none given
                    if (string.IsNullOrWhiteSpace(savePath))
                        savePath = WindowsGateway.DefaultConfigurationFile;

                    // The configuration is written to disk before it is registered in memory, so
                    // an exception here leaves WorkingConfigurations unchanged and produces a 500
                    // with the exception message.
                    ChannelConfiguration.Serialize(newConfiguration, savePath);

                    // Remove existing active configuration if defined
                    WindowsGatewayChannel existingConfiguration = _gateway.Channels.FirstOrDefault(c => c.ChannelConfiguration?.Guid == activeConfigToReplaceGuid);
                    // The old configuration is dropped only when its channel's config file is
                    // listed in Settings.ActiveConfigurations. Only WorkingConfigurations is
                    // changed; the settings list is not.
                    if (existingConfiguration != null && WindowsGateway.Settings.ActiveConfigurations.Contains(existingConfiguration.ConfigFile))
                        _gateway.WorkingConfigurations.Remove(existingConfiguration.ChannelConfiguration);

                    // The new configuration is added whether or not anything was replaced.
                    _gateway.WorkingConfigurations.Add(newConfiguration);
                    // A parameterless HttpResponseMessage defaults to 200 OK.
                    response = new HttpResponseMessage();
                }
                catch (Exception ex)
                {
                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = ex.Message };
                }
            }

            return response;
        }


        /// <summary>
        /// Makes a working configuration active by updating the active-configuration settings and
        /// applying it to a gateway channel. The channelguid key is matched against
        /// WorkingConfigurations Guid values, not against channels.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage SetNewActiveConfiguration([FromBody] object content)
        {
            HttpResponseMessage response;

            if (!CheckIfActionisAllowed())
            {
                response = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                // Loop and convert the JArray to 
                // IEnumerable that can be used to
                // access data.
                JArray array = content as JArray;
                // The array is copied into a list before the pairs are parsed below.
                var values = array.ToList();

                Guid configurationguid = Guid.Empty;
                Guid activeConfigToReplaceGuid = Guid.Empty;
                // The path is used unchecked for both the settings entry and the channel, so an
                // omitted key passes an empty string to both.
                string newConfigPath = string.Empty;
                foreach (JToken token in values)
                {
                    KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                    if (kvp.Key.ToLower().Equals("channelguid"))
                    {
                        Guid guid;
                        if (Guid.TryParse(kvp.Value, out guid))
                            configurationguid = guid;
                    }
                    else if (kvp.Key.ToLower().Equals("activeconfigurationtoreplaceguid"))
                    {
                        Guid guid;
                        if (Guid.TryParse(kvp.Value, out guid))
                            activeConfigToReplaceGuid = guid;
                    }
                    else if (kvp.Key.ToLower().Equals("newconfigurationpath"))
                    {
                        newConfigPath = kvp.Value;
                    }
                }

                try
                {
                    string errorMessage = string.Empty;
                            
                    // Only configurations already present in WorkingConfigurations, for example
                    // those added by CreateDefaultConfiguration, can be activated.
                    ChannelConfiguration activeConfiguration = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationguid);
                    if (activeConfiguration == null)
                        errorMessage += "No working configuration found. ";
                    if (!string.IsNullOrWhiteSpace(errorMessage))
                        return new HttpResponseMessage(HttpStatusCode.BadRequest) { ReasonPhrase = errorMessage };

                    WindowsGatewayChannel existingConfiguration = _gateway.Channels.FirstOrDefault(c => c.ChannelConfiguration?.Guid == activeConfigToReplaceGuid);
                    // Only the replaced channel's file entry is removed from
                    // Settings.ActiveConfigurations; the channel itself is kept and reused below.
                    if (existingConfiguration != null && WindowsGateway.Settings.ActiveConfigurations.Contains(existingConfiguration.ConfigFile))
                        WindowsGateway.Settings.ActiveConfigurations.Remove(existingConfiguration.ConfigFile);

                    // Settings are updated before the channel receives the configuration. If
                    // SetNewConfiguration then throws, the settings change remains and the caller
                    // gets a 500.
                    WindowsGateway.Settings.AddActiveConfiguration(newConfigPath);

                    WindowsGatewayChannel channel = null;
                    // With no channels, a new one is created and added, so the gateway has at
                    // least one channel afterwards.
                    if (_gateway.Channels.Count == 0)
                    {
                        channel = new WindowsGatewayChannel();
                        _gateway.Channels.Add(channel);
                    }
                    else
                    {
                        // The configuration is always applied to the first channel in the list.
                        // The channel found through activeConfigToReplaceGuid affects only the
                        // settings change above.
                        channel = _gateway.Channels[0];
                    }

                    // The channel receives both the configuration object and the path it is
                    // associated with.
                    channel.SetNewConfiguration(activeConfiguration, newConfigPath);

                    response = new HttpResponseMessage();
                }
                catch (Exception ex)
                {
                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = ex.Message };
                }
            }

            return response;
        }


        /// <summary>
        /// Adds a destination protocol to a channel, linked to an existing source protocol. All
        /// four values are required, and the new protocol's GUID is generated here.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage AddDestinationProtocol([FromBody] object content)
        {
            if (!CheckIfActionisAllowed())
            {
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }

            // Loop and convert the JArray to 
            // IEnumerable that can be used to
            // access data.
            JArray array = content as JArray;
            // The array is copied into a list before the pairs are parsed below.
            var values = array.ToList();

            // Undefined marks a protocol type as not supplied, and the checks below report it.
            EWindowsGatewayProtocol sourceProtocol = EWindowsGatewayProtocol.Undefined;
            EWindowsGatewayProtocol destinationProtocol = EWindowsGatewayProtocol.Undefined;
            string channelGuid = string.Empty;
            string sourceProtocolGuid = string.Empty;
            foreach (JToken token in values)
            {
                KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                if (kvp.Key.ToLower().Equals("sourceprotocol"))
                {
                    // Enum.Parse is case-sensitive and throws for a name the enum does not define.
                    sourceProtocol = (EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), kvp.Value);
                }
                else if (kvp.Key.ToLower().Equals("destinationprotocol"))
                {
                    destinationProtocol = (EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), kvp.Value);
                }
                else if (kvp.Key.ToLower().Equals("channelguid"))
                {
                    // GUIDs are kept as strings and passed to the gateway unparsed. The checks
                    // below confirm only that they are present.
                    channelGuid = kvp.Value;
                }
                else if (kvp.Key.ToLower().Equals("sourceprotocolguid"))
                {
                    sourceProtocolGuid = kvp.Value;
                }
            }

            // Messages accumulate, so a request missing both GUIDs gets "Channel GUID not defined.
            // Source Protocol GUID not defined. " as its reason phrase.
            string errorMessage = string.Empty;

            if (sourceProtocol == EWindowsGatewayProtocol.Undefined)
                errorMessage += "Source protocol type not defined. ";

            if (destinationProtocol == EWindowsGatewayProtocol.Undefined)
                errorMessage += "Destination protocol type not defined. ";

            if (string.IsNullOrWhiteSpace(channelGuid))
                errorMessage += "Channel GUID not defined. ";

            if (string.IsNullOrWhiteSpace(sourceProtocolGuid))
                errorMessage += "Source Protocol GUID not defined. ";

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                var response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
                return response;
            }

            // A fresh GUID is generated for the new destination protocol, so the caller cannot
            // choose its identity.
            _gateway.AddDestinationProtocol(sourceProtocol, destinationProtocol, channelGuid, Guid.NewGuid().ToString(), sourceProtocolGuid);
            // The gateway call returns nothing here, so the response is 200 OK whenever validation
            // passes.
            return new HttpResponseMessage();
        }


        /// <summary>
        /// Removes one destination protocol from a channel, identified by the channel GUID and the
        /// protocol GUID.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage RemoveDestinationProtocol([FromBody] object content)
        {
            if (!CheckIfActionisAllowed())
            {
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }

            // Loop and convert the JArray to 
            // IEnumerable that can be used to
            // access data.
            JArray array = content as JArray;
            // The array is copied into a list before the pairs are parsed below.
            var values = array.ToList();

            string channelGuid = string.Empty;
            string destinationProtocolGuid = string.Empty;
            foreach (JToken token in values)
            {
                KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                if (kvp.Key.ToLower().Equals("channelguid"))
                {
                    channelGuid = kvp.Value;
                }
                else if (kvp.Key.ToLower().Equals("protocolguid"))
                {
                    destinationProtocolGuid = kvp.Value;
                }
            }

            string errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(channelGuid))
                errorMessage += "Channel GUID not defined. ";

            if (string.IsNullOrWhiteSpace(destinationProtocolGuid))
                errorMessage += "Protocol GUID not defined. ";

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                var response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
                return response;
            }

            // Both GUIDs are passed as strings, and the response is 200 OK whatever the gateway
            // does with them.
            _gateway.RemoveDestinationProtocol(channelGuid, destinationProtocolGuid);
            return new HttpResponseMessage();
        }


        /// <summary>
        /// Adds a source protocol to a channel together with its destination protocol. Unlike
        /// AddDestinationProtocol, every GUID is supplied by the caller and none is generated.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage AddSourceProtocol([FromBody] object content)
        {
            if (!CheckIfActionisAllowed())
            {
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }

            // Loop and convert the JArray to 
            // IEnumerable that can be used to
            // access data.
            JArray array = content as JArray;
            // The array is copied into a list before the pairs are parsed below.
            var values = array.ToList();

            EWindowsGatewayProtocol sourceProtocol = EWindowsGatewayProtocol.Undefined;
            EWindowsGatewayProtocol destinationProtocol = EWindowsGatewayProtocol.Undefined;
            string channelGuid = string.Empty;
            string sourceProtocolGuid = string.Empty;
            string destinationProtocolGuid = string.Empty;
            foreach (JToken token in values)
            {
                KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                if (kvp.Key.ToLower().Equals("sourceprotocol"))
                {
                    // Enum.Parse is case-sensitive and throws for a name the enum does not define.
                    sourceProtocol = (EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), kvp.Value);
                }
                else if (kvp.Key.ToLower().Equals("destinationprotocol"))
                {
                    destinationProtocol = (EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), kvp.Value);
                }
                else if (kvp.Key.ToLower().Equals("channelguid"))
                {
                    channelGuid = kvp.Value;
                }
                else if (kvp.Key.ToLower().Equals("sourceprotocolguid"))
                {
                    sourceProtocolGuid = kvp.Value;
                }
                else if (kvp.Key.ToLower().Equals("destinationprotocolguid"))
                {
                    destinationProtocolGuid = kvp.Value;
                }
            }

            // Five values are required here, and every missing one adds its own sentence to the
            // reason phrase.
            string errorMessage = string.Empty;

            if (sourceProtocol == EWindowsGatewayProtocol.Undefined)
                errorMessage += "Source protocol type not defined. ";

            if (destinationProtocol == EWindowsGatewayProtocol.Undefined)
                errorMessage += "Destination protocol type not defined. ";

            if (string.IsNullOrWhiteSpace(channelGuid))
                errorMessage += "Channel GUID not defined. ";

            if (string.IsNullOrWhiteSpace(sourceProtocolGuid))
                errorMessage += "Source Protocol GUID not defined. ";

            if (string.IsNullOrWhiteSpace(destinationProtocolGuid))
                errorMessage += "Destination Protocol GUID not defined. ";

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                var response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
                return response;
            }

            // The caller-supplied GUIDs become the identities of the source and destination
            // protocols.
            _gateway.AddSourceProtocol(sourceProtocol, destinationProtocol, channelGuid, sourceProtocolGuid, destinationProtocolGuid);
            return new HttpResponseMessage();
        }


        /// <summary>
        /// Removes one source protocol from a channel, identified by the channel GUID and the
        /// generic protocolguid key.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage RemoveSourceProtocol([FromBody] object content)
        {
            if (!CheckIfActionisAllowed())
            {
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }

            // Loop and convert the JArray to 
            // IEnumerable that can be used to
            // access data.
            JArray array = content as JArray;
            // The array is copied into a list before the pairs are parsed below.
            var values = array.ToList();

            string channelGuid = string.Empty;
            string sourceProtocolGuid = string.Empty;
            foreach (JToken token in values)
            {
                KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                if (kvp.Key.ToLower().Equals("channelguid"))
                {
                    channelGuid = kvp.Value;
                }
                else if (kvp.Key.ToLower().Equals("protocolguid"))
                {
                    sourceProtocolGuid = kvp.Value;
                }
            }

            string errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(channelGuid))
                errorMessage += "Channel GUID not defined. ";

            if (string.IsNullOrWhiteSpace(sourceProtocolGuid))
                errorMessage += "Protocol GUID not defined. ";

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                var response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
                return response;
            }

            // The response is 200 OK once both GUIDs are present.
            _gateway.RemoveSourceProtocol(channelGuid, sourceProtocolGuid);
            return new HttpResponseMessage();
        }


        /// <summary>
        /// Synchronises a channel's destination protocols with the requested set, matching by
        /// protocol type. It removes protocols whose type is not requested and adds requested types
        /// that are missing. It looks in the running channel first and falls back to the working
        /// configuration with the same GUID.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage SaveDestinationProtocolConfiguration([FromBody] object content)
        {
            HttpResponseMessage response;

            if (!CheckIfActionisAllowed())
            {
                response = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                // Loop and convert the JArray to 
                // IEnumerable that can be used to
                // access data.
                JArray array = content as JArray;
                // The array is copied into a list before the pairs are parsed below.
                var values = array.ToList();

                Guid channelGuid = Guid.Empty;
                string sourceProtocolGuid = string.Empty;
                EWindowsGatewayProtocol sourceProtocolType = EWindowsGatewayProtocol.Undefined;
                string destinationProtocolGuid = string.Empty;
                EWindowsGatewayProtocol destinationProtocolType = EWindowsGatewayProtocol.Undefined;
                // Each entry pairs a requested destination GUID with its protocol type.
                List<KeyValuePair<string, EWindowsGatewayProtocol>> destinationProtocols = new List<KeyValuePair<string, EWindowsGatewayProtocol>>();
                string errorMessage = string.Empty;

                foreach (JToken token in values)
                {
                    // Guid.Parse and Enum.Parse in this loop throw on malformed values, and the
                    // loop is not inside a try block.
                    KeyValuePair<string, string> kvp = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(token.ToString());

                    if (kvp.Key.ToLower().Equals("channelguid"))
                        channelGuid = Guid.Parse(kvp.Value);
                    else if (kvp.Key.ToLower().Equals("sourceprotocolguid"))
                        sourceProtocolGuid = kvp.Value;
                    else if (kvp.Key.ToLower().Equals("sourceprotocoltype"))
                        sourceProtocolType = (EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), kvp.Value);
                    else if (kvp.Key.ToLower().Equals("protocolguid"))
                        destinationProtocolGuid = kvp.Value;
                    else if (kvp.Key.ToLower().Equals("protocoltype"))
                    {
                        // The pair is recorded when protocoltype is read and takes the most
                        // recently read protocolguid, so order matters. For example,
                        // protocolguid=A, protocoltype=X, protocolguid=B, protocoltype=Y yields
                        // (A,X) and (B,Y).
                        destinationProtocolType = (EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), kvp.Value);
                        destinationProtocols.Add(new KeyValuePair<string, EWindowsGatewayProtocol>(destinationProtocolGuid, destinationProtocolType));
                    }
                }

                // First remove all destination protocols not in list
                WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
                // A running channel's configuration is preferred. Working configurations are
                // searched only when no channel has this GUID or the channel has no configuration.
                ChannelConfiguration channelConfig = channel?.ChannelConfiguration;
                if (channelConfig == null)
                    channelConfig = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);

                // If channel is not found use working configurations
                if (channelConfig != null)
                {
                    // Iterating from the end keeps the remaining indexes valid if a removal
                    // shrinks this list.
                    for (int i = channelConfig.DestinationProtocols.Count - 1; i >= 0; i--)
                    {
                        ProtocolConfiguration existingProtocol = channelConfig.DestinationProtocols[i];
                        // FirstOrDefault over a list of structs returns a default pair whose Key
                        // is null when no requested entry has this protocol type.
                        var kvp = destinationProtocols.FirstOrDefault(x => x.Value == existingProtocol.ProtocolType);

                        // Remove if null
                        if (kvp.Key == null)
                        {
                            // Removal goes through the gateway using the configuration's GUID and
                            // the existing protocol's GUID, both as strings.
                            _gateway.RemoveDestinationProtocol(channelConfig.Guid.ToString(), existingProtocol.Guid.ToString());
                        }
                    }

                    // Add protocols if not in list
                    foreach (KeyValuePair<string, EWindowsGatewayProtocol> kvp in destinationProtocols)
                    {
                        // Types that are already present are left alone, so a requested GUID is
                        // applied only to newly added protocols.
                        ProtocolConfiguration existingProtocol = channelConfig.DestinationProtocols.FirstOrDefault(p => p.ProtocolType == kvp.Value);
                        if (existingProtocol == null)
                        {
                            // Each new destination is linked to the source protocol named in the
                            // request and keeps the GUID the client supplied, unlike the
                            // AddDestinationProtocol action, which generates one.
                            _gateway.AddDestinationProtocol(sourceProtocolType, kvp.Value, channelGuid.ToString(), kvp.Key, sourceProtocolGuid);
                        }
                    }
                }
                else
                {
                    // An unknown GUID makes no changes and produces a 500 response.
                    errorMessage += $"Configuration not found for guid {channelGuid}; ";
                }

                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty) };
                }
                else
                    response = new HttpResponseMessage(HttpStatusCode.Accepted);
            }

            return response;
        }
        #endregion // REST
    }
}
