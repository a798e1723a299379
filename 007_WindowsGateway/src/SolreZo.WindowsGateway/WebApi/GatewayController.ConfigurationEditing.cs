/*
 * Web API actions that edit or read the gateway's channel configurations, each following the same
 * path: permission check, then reading the body as a JSON array of key/value pairs, then picking
 * out reserved keys, validating them, and delegating to the shared _gateway object. Missing
 * reserved values produce 400 Bad Request, with every reason joined into the ReasonPhrase.
 * Configurations are looked up first among the live entries in _gateway.Channels and then among
 * _gateway.WorkingConfigurations, so edits can target either running or not-yet-running setups.
 * Success is signalled by 202 Accepted, a failed gateway operation by 500, and a refused
 * permission check by 406. GetConfigurationPart is the only action that returns a body: XML
 * converted to JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;

namespace SolreZo.WindowsGateway
{
    public partial class GatewayController : ApiController
    {
        //***********************************************************
        //***********************************************************
        //***********************************************************

        
        /*
         * channelGuid = parent channel configuration where BACnet Server(learning) is
         * protocolGuid = BACnet Server(learning) configuration guid
         * newDeviceId = device id to change
         * returns if allowed to change only
         */
        [HttpPost]
        public HttpResponseMessage ChangeBACnetServerDeviceID([FromBody]object content)
        {
            // When CheckIfActionisAllowed returns false, the action stops before touching the body
            // and answers 406 Not Acceptable with no reason phrase.
            if (!CheckIfActionisAllowed())
            { // not logged in
                var msgDontPass = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
                return msgDontPass;
            }

            //get content as JArray
            JArray ja = content as JArray;
            // The body is expected to be an array of objects with Key and Value properties, e.g.
            // [{"Key":"channelGuid","Value":"…"},{"Key":"newDeviceId","Value":"1234"}]; each
            // element becomes a KeyValuePair<string,string> below.
            List<JToken> values = ja.ToList<JToken>();

            List<string> errors = new List<string>();
            Guid channelGuid = Guid.Empty;
            Guid protocolGuid = Guid.Empty;
            string newDeviceId = string.Empty;

            // deserialize values
            foreach (JToken jt in values)
            {
                //get a changed setting
                KeyValuePair<string, string> keyvaluePair = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(jt.ToString());

                // Reserved keys are matched after ToLower, so "ChannelGuid" and "channelguid" both
                // hit; if a key appears twice, the later element overwrites the earlier value, and
                // unknown keys are ignored.
                if (keyvaluePair.Key.ToLower().Equals("channelguid"))
                {
                    // Guid.Parse throws on text that is not a GUID; nothing in this action catches
                    // that.
                    channelGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("protocolguid"))
                {
                    protocolGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("newdeviceid"))
                {
                    newDeviceId = keyvaluePair.Value;
                }
            }

            // Each failed check appends its own message ending in "; ", so a body with neither
            // GUID yields "Configuration not defined; No protocol defined; ".
            string errorMsg = string.Empty;

            // Guid.Empty doubles as "not supplied", so a body that sends the all-zero GUID is
            // treated the same as one that omits the key.
            if (channelGuid == Guid.Empty)
            {
                errorMsg += "Configuration not defined; ";
            }
            if (protocolGuid == Guid.Empty)
            {
                errorMsg += "No protocol defined; ";
            }
            // IsNullOrWhiteSpace rejects a device id of only spaces as well as a missing one.
            if (string.IsNullOrWhiteSpace(newDeviceId))
            {
                errorMsg += "No device id defined; ";
            }

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                var msgError = new HttpResponseMessage(HttpStatusCode.BadRequest);
                // ReasonPhrase must be a single line, so any newline sequences are stripped from
                // the accumulated messages before they are sent.
                msgError.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
                return msgError;
            }

            // The gateway performs the actual change; its boolean result is the only signal of
            // success this action receives.
            bool changed = _gateway.ChangeBACnetServerDeviceID(channelGuid, protocolGuid, newDeviceId);

            // errorMsg is always empty here because any message returned early above, so the
            // status depends only on changed: true gives 202 Accepted, false gives 500 with an
            // empty reason phrase.
            HttpStatusCode rspStatusCode = (HttpStatusCode)(string.IsNullOrWhiteSpace(errorMsg) && changed ? (int)HttpStatusCode.Accepted : (int)HttpStatusCode.InternalServerError);

            var msg = new HttpResponseMessage(rspStatusCode);
            msg.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
            return msg;
        }


        //***********************************************************
        //***********************************************************
        //***********************************************************

        /*
         * channelGuid = parent channel configuration where BACnet Server(learning) is
         * protocolGuid = BACnet Server(learning) configuration guid
         * sourceDataValueId = sourced dataValue
         * newDestinationId = dataValue id to read from sourced dataValue
         * returns if allowed to add only
         */
        [HttpPost]
        public HttpResponseMessage AddDestinationDataValueIdentifier([FromBody]object content)
        {
            // Same permission gate as the other actions: 406 with no reason phrase when not
            // allowed.
            if (!CheckIfActionisAllowed())
            { // not logged in
                var msgDontPass = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
                return msgDontPass;
            }

            //get content as JArray
            JArray ja = content as JArray;
            // Body format is the same key/value array; here the reserved keys are channelGuid,
            // protocolGuid, sourceDataValueId and newDestinationId.
            List<JToken> values = ja.ToList<JToken>();

            List<string> errors = new List<string>();
            Guid channelGuid = Guid.Empty;
            Guid protocolGuid = Guid.Empty;
            string newDestinationId = string.Empty;
            string sourceDataValueId = string.Empty;

            // deserialize values
            foreach (JToken jt in values)
            {
                //get a changed setting
                KeyValuePair<string, string> keyvaluePair = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(jt.ToString());

                if (keyvaluePair.Key.ToLower().Equals("channelguid"))
                {
                    channelGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("protocolguid"))
                {
                    protocolGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("sourcedatavalueid"))
                {
                    // sourceDataValueId is collected but not validated below, so an empty or
                    // absent value is passed on to the gateway as string.Empty.
                    sourceDataValueId = keyvaluePair.Value;
                }
                else if (keyvaluePair.Key.ToLower().Equals("newdestinationid"))
                {
                    newDestinationId = keyvaluePair.Value;
                }
            }

            // Only the two GUIDs and the destination id are required; e.g. a body with just
            // channelGuid and protocolGuid gives "No destination id defined; " in a 400 response.
            string errorMsg = string.Empty;

            if (channelGuid == Guid.Empty)
            {
                errorMsg += "Configuration not defined; ";
            }
            if (protocolGuid == Guid.Empty)
            {
                errorMsg += "No protocol defined; ";
            }
            if (string.IsNullOrWhiteSpace(newDestinationId))
            {
                errorMsg += "No destination id defined; ";
            }

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                var msgError = new HttpResponseMessage(HttpStatusCode.BadRequest);
                msgError.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
                return msgError;
            }

            // The gateway call receives all four values; whether the source id may be empty is
            // decided there, not here.
            bool added = _gateway.AddDestinationDataValueIdentifier(channelGuid, protocolGuid, sourceDataValueId, newDestinationId);

            // As in ChangeBACnetServerDeviceID, errorMsg is empty at this point, so added alone
            // selects 202 or 500.
            HttpStatusCode rspStatusCode = (HttpStatusCode)(string.IsNullOrWhiteSpace(errorMsg) && added ? (int)HttpStatusCode.Accepted : (int)HttpStatusCode.InternalServerError);

            var msg = new HttpResponseMessage(rspStatusCode);
            msg.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
            return msg;
        }

        //***********************************************************
        //***********************************************************
        //***********************************************************

        /// <summary>
        /// Handle the protocolSettings that changed in the clientWebsite
        /// </summary>
        [HttpPost]
        public HttpResponseMessage ChangedProtocolSettings([FromBody]object content)
        {
            // Same permission gate: 406 with no reason phrase when not allowed.
            if (!CheckIfActionisAllowed())
            { // not logged in
                var msgDontPass = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
                return msgDontPass;
            }

            //get content as JArray
            JArray ja = content as JArray;
            // Any key other than channelGuid and protocolGuid is treated as a protocol setting to
            // apply, so the client sends only the settings that changed plus the two GUIDs.
            List<JToken> values = ja.ToList<JToken>();

            List<string> errors = new List<string>();

            Guid channelGuid = Guid.Empty;
            Guid protocolGuid = Guid.Empty;
            List<KeyValuePair<string, string>> protocolConfigurationValues = new List<KeyValuePair<string, string>>();

            // deserialize values
            foreach (JToken jt in values)
            {
                //get a changed setting
                KeyValuePair<string, string> keyvaluePair = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(jt.ToString());

                if (keyvaluePair.Key.ToLower().Equals("channelguid"))
                {
                    channelGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("protocolguid"))
                {
                    protocolGuid = Guid.Parse(keyvaluePair.Value);
                }
                else
                {
                    // The original key casing is kept for settings, because the lookups further
                    // down compare keys case-sensitively.
                    protocolConfigurationValues.Add(new KeyValuePair<string, string>(keyvaluePair.Key, keyvaluePair.Value));
                }
            }

            string errorMsg = string.Empty;

            // Only the two GUIDs are validated; an array with no setting pairs still passes and
            // simply changes nothing.
            if (channelGuid == Guid.Empty)
            {
                errorMsg += "Configuration not defined; ";
            }
            if (protocolGuid == Guid.Empty)
            {
                errorMsg += "No protocol defined; ";
            }

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                var msgError = new HttpResponseMessage(HttpStatusCode.BadRequest);
                msgError.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
                return msgError;
            }

            WindowsGatewayChannel channel = null;
            // With exactly one live channel, that channel is used whatever channelGuid says; with
            // several, the GUID must match a channel's Guid, otherwise channel stays null and the
            // working configurations are searched below.
            if (_gateway.Channels.Count == 1)
                channel = _gateway.Channels.FirstOrDefault();
            else
                channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);

            // process protocol settings
            List<ProtocolSetting> protocolSettings = new List<ProtocolSetting>();
            // Each raw string is turned into a typed value before it is stored on the
            // configuration.
            foreach (KeyValuePair<string, string> keyvalue in protocolConfigurationValues)
            {
                // The target type comes from ProtocolSetting.TypeOfSetting for the key; blank or
                // whitespace values skip conversion and are stored as string.Empty, e.g. ("Port",
                // " ") yields Value = "" rather than a number.
                object newValue = !string.IsNullOrWhiteSpace(keyvalue.Value) ? Convert.ChangeType(keyvalue.Value, ProtocolSetting.TypeOfSetting(keyvalue.Key)) : string.Empty;

                protocolSettings.Add(new ProtocolSetting
                {
                    Key = keyvalue.Key,
                    Value = newValue
                });
            }

            // get the protocol configuration
            ProtocolConfiguration configuration = null;
            // Source and destination protocols are searched together, so protocolGuid may identify
            // either side of the channel.
            if (channel != null && channel.ChannelConfiguration != null)
            {
                configuration = channel.ChannelConfiguration.SourceProtocols.Concat(channel.ChannelConfiguration.DestinationProtocols).FirstOrDefault(p => p.Guid == protocolGuid);
            }

            // if we did not get a configuration..
            if (configuration == null)
            {
                // Fallback for channels that are not live: the working configuration whose Guid
                // equals channelGuid is searched for the same protocol.
                ChannelConfiguration rootChannelConfiguration = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);
                if (rootChannelConfiguration != null)
                {
                    configuration = rootChannelConfiguration.SourceProtocols.Concat(rootChannelConfiguration.DestinationProtocols).FirstOrDefault(p => p.Guid == protocolGuid);
                }
            }


            /////////////////////////////////////////////
            if (configuration != null)
            {
                // if we do not have a channel yet; create it!...
                if (channel == null && configuration.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
                {
                    // A BACnet client protocol found only in a working configuration gets an
                    // active client through the gateway first; channel is then taken as the first
                    // entry in Channels and stays null if that list is empty.
                    _gateway.GetOrCreateActiveBACnetClient();

                    channel = _gateway.Channels.FirstOrDefault();
                }

                // change protocolsettings on configuration
                foreach (ProtocolSetting setting in protocolSettings)
                {
                    // Keys are compared with case-sensitive Equals; an existing setting is updated
                    // in place and a missing one is appended as a new ProtocolSetting.
                    ProtocolSetting protocolSetting = configuration.ProtocolSettings.FirstOrDefault(s => s.Key.Equals(setting.Key));
                    if (protocolSetting != null)
                        protocolSetting.Value = setting.Value;
                    else
                        configuration.ProtocolSettings.Add(new ProtocolSetting { Key = setting.Key, Value = setting.Value });
                }
            }

            /////
            if (channel != null && !channel.IsInitialized && configuration != null)
            {
                // Only a live channel that has not finished initialising is finalised here, and
                // only for a BACnet client protocol; initialised channels and other protocol types
                // just keep the edited configuration.
                if (configuration.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
                {
                    // GetBacNetClient may return null, in which case finalisation is skipped.
                    WindowsGatewayBACNetClient client = channel.GetBacNetClient();
                    if (client != null)
                        client.DoFinalize();
                }
            }

            // After validation passes the answer is always 202 with an empty reason, even if no
            // channel or protocol configuration matched the GUIDs and nothing was changed.
            var msg = new HttpResponseMessage(HttpStatusCode.Accepted);
            msg.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
            return msg;
        }
        //***********************************************************
        //***********************************************************
        //***********************************************************

        /// <summary>
        /// Handle the deviceSettings that changed in the clientWebsite
        /// </summary>
        [HttpPost]
        public HttpResponseMessage ChangedDeviceSettings([FromBody]object content)
        {
            // check if logged in
            if (!CheckIfActionisAllowed())
            { // not logged in
                // Same permission gate: 406 with no reason phrase when not allowed.
                var msgDontPass = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
                return msgDontPass;
            }

            //get content as JArray
            JArray ja = content as JArray;
            // Reserved keys here are channelGuid, protocolGuid and deviceId; every other pair is a
            // device setting to apply.
            List<JToken> values = ja.ToList<JToken>();

            List<string> errors = new List<string>();
            Guid channelGuid = Guid.Empty;
            Guid protocolGuid = Guid.Empty;
            string deviceId = string.Empty;
            List<KeyValuePair<string, string>> deviceConfigurationValues = new List<KeyValuePair<string, string>>();

            // deserialize values
            foreach (JToken jt in values)
            {
                //get a changed setting
                KeyValuePair<string, string> keyvaluePair = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(jt.ToString());

                if (keyvaluePair.Key.ToLower().Equals("channelguid"))
                {
                    channelGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("protocolguid"))
                {
                    protocolGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("deviceid"))
                {
                    deviceId = keyvaluePair.Value;
                }
                else
                {
                    deviceConfigurationValues.Add(new KeyValuePair<string, string>(keyvaluePair.Key, keyvaluePair.Value));
                }
            }

            string errorMsg = string.Empty;

            if (channelGuid == Guid.Empty)
            {
                errorMsg += "Configuration not defined; ";
            }
            if (protocolGuid == Guid.Empty)
            {
                errorMsg += "No protocol defined; ";
            }
            // deviceId is compared with string.Empty, not IsNullOrWhiteSpace, so an id made of
            // spaces passes validation and is then looked up as given.
            if (deviceId == string.Empty)
            {
                errorMsg += "No device defined; ";
            }

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                var msgError = new HttpResponseMessage(HttpStatusCode.BadRequest);
                msgError.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
                return msgError;
            }

            // Unlike ChangedProtocolSettings there is no single-channel shortcut; the live channel
            // must match channelGuid exactly.
            WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);

            // process deviceSettings
            List<DeviceSetting> deviceSettings = new List<DeviceSetting>();
            foreach (KeyValuePair<string, string> keyvalue in deviceConfigurationValues)
            {
                // Device setting types are also resolved through ProtocolSetting.TypeOfSetting,
                // and unlike the protocol path blank values are handed to Convert.ChangeType
                // without a guard.
                object newValue = Convert.ChangeType(keyvalue.Value, ProtocolSetting.TypeOfSetting(keyvalue.Key));
                
                deviceSettings.Add(new DeviceSetting
                {
                    Key = keyvalue.Key,
                    Value = newValue
                });
            }

            // get the device configuration
            ChannelConfiguration channelConfiguration = null;
            // When the channel is live, its own ChannelConfiguration is used, so edits land on the
            // running channel's settings rather than on a working copy.
            ProtocolConfiguration protocolConfiguration = null;
            if (channel != null) // is this a channel configuration? use same config for protocol-configuraion extraction
            {
                channelConfiguration = channel.ChannelConfiguration;
                protocolConfiguration = channel.ChannelConfiguration.SourceProtocols.Concat(channel.ChannelConfiguration.DestinationProtocols).FirstOrDefault(p => p.Guid == protocolGuid);
            }
            else // otherwise, find it in the workingconfigurations
            {
                // Not live: the working configuration with the same GUID is used, and
                // protocolConfiguration stays null if none matches, which skips all changes below.
                channelConfiguration = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid.Equals(channelGuid));
                
                protocolConfiguration = 
                    channelConfiguration != null
                    ? channelConfiguration.SourceProtocols.Concat(channelConfiguration.DestinationProtocols).FirstOrDefault(p => p.Guid == protocolGuid)
                    : null;
            }

            if (protocolConfiguration != null)
            {
                // The device is matched by its Identifier against the deviceId from the body; no
                // match means the request is accepted with nothing changed.
                DeviceConfiguration deviceConfiguration = protocolConfiguration.Devices.FirstOrDefault(d => d.Identifier.Equals(deviceId));
                if (deviceConfiguration != null)
                {
                    // change deviceSettings on configuration
                    foreach (DeviceSetting setting in deviceSettings)
                    {

                        // Existing settings are updated in place; a new key appends the request's
                        // DeviceSetting object itself to the device's list.
                        DeviceSetting deviceSetting = deviceConfiguration.DeviceSettings.FirstOrDefault(s => s.Key.Equals(setting.Key));
                        if (deviceSetting != null)
                            deviceSetting.Value = setting.Value;
                        else
                            deviceConfiguration.DeviceSettings.Add(setting);
                    }

                    // check for BACnetClientFixResubscrTime and BACnetClientUseFixResubscrTime
                    DeviceSetting isFixResubscrTimeSetting = deviceConfiguration.DeviceSettings.FirstOrDefault(s => s.Key.Equals(DeviceSetting.BACnetClientFixResubscrTime));
                    // These two lookups read the device's settings after the merge above, so a
                    // value sent in this request already counts when deciding whether the fixed
                    // resubscription time is in use.
                    DeviceSetting useFixResubscrTimeSetting = deviceConfiguration.DeviceSettings.FirstOrDefault(s => s.Key.Equals(DeviceSetting.BACnetClientUseFixResubscrTime));
                    // A missing "use" flag counts as false, which prevents the fixed time from
                    // being applied in the branch below.
                    bool useFixResubscrTime = useFixResubscrTimeSetting != null ? Convert.ToBoolean(useFixResubscrTimeSetting.Value) : false;
                    // This one reads the request's own settings instead: it is non-null only when
                    // this request sent the fixed time key.
                    DeviceSetting fixResubscrTimeSetting = deviceSettings.FirstOrDefault(s => s.Key.Equals(DeviceSetting.BACnetClientFixResubscrTime));
                    if (channel != null)
                    {
                        // Fixed-time handling affects the running client only, so it is done only
                        // for a live channel whose protocol with this GUID is a BACnet client.
                        WindowsGatewayProtocol windowsGatewayProtocol = channel.SourceProtocols.Concat(channel.DestinationProtocols).FirstOrDefault(p => p.Guid == protocolGuid);
                        if (windowsGatewayProtocol != null && windowsGatewayProtocol.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
                        {
                            // The active client is obtained, or created, before either branch
                            // runs, even when neither branch ends up changing it.
                            WindowsGatewayBACNetClient baCnetClient = _gateway.GetOrCreateActiveBACnetClient();
                            // A request that sends the fixed time with a null value clears it: the
                            // setting is removed from the device configuration and the client
                            // drops its fixed time for this device.
                            if (fixResubscrTimeSetting != null && fixResubscrTimeSetting.Value == null && isFixResubscrTimeSetting != null)
                            {
                                // remove from deviceconfiguration...
                                deviceConfiguration.DeviceSettings.Remove(isFixResubscrTimeSetting);

                                baCnetClient.DeleteFixCovTime(deviceId);
                            }
                            else if (useFixResubscrTime && fixResubscrTimeSetting != null && fixResubscrTimeSetting.Value != null)
                            {
                                // The value must be "h:m:s" with exactly three integer parts, e.g.
                                // "01:30:00" gives hour 1, minute 30, second 0; "1:30" has two
                                // parts and is silently ignored.
                                string[] valueParts = ((string)fixResubscrTimeSetting.Value).Split(':');
                                int hour = 0;
                                int minute = 0;
                                int second = 0;
                                if (valueParts != null && valueParts.Length == 3 &&
                                    int.TryParse(valueParts[0], out hour) &&
                                    int.TryParse(valueParts[1], out minute) &&
                                    int.TryParse(valueParts[2], out second)
                                    )
                                {
                                    // The parsed parts are passed on without any range check here,
                                    // so a value such as "25:99:00" reaches SetFixCovTime
                                    // unchanged.
                                    baCnetClient.SetFixCovTime(deviceId, hour, minute, second);
                                }
                            }
                        }
                    }

                }
            }

            // As in ChangedProtocolSettings, the answer is 202 once validation passes, whether or
            // not a matching device was found and changed.
            var msg = new HttpResponseMessage(HttpStatusCode.Accepted);
            msg.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
            return msg;
        }

        //***********************************************************
        //***********************************************************
        //***********************************************************

        [HttpPost]
        public HttpResponseMessage RemoveConfigurationElement([FromBody]object content)
        {
            // check if logged in
            if (!CheckIfActionisAllowed())
            { // not logged in
                // Same permission gate: 406 with no reason phrase when not allowed.
                var msgDontPass = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
                return msgDontPass;
            }

            //get content as JArray
            JArray ja = content as JArray;
            // The element to remove arrives as JSON under the key xmlDocument, and the protocols
            // it belongs to arrive as repeated GUID keys.
            List<JToken> values = ja.ToList<JToken>();

            List<string> errors = new List<string>();
            Guid channelGuid = Guid.Empty;
            // Source and destination GUIDs go into lists because the keys may repeat, and each
            // occurrence adds one protocol.
            List<Guid> sourceProtocolGuids = new List<Guid>();
            List<Guid> destinationProtocolGuids = new List<Guid>();
            XmlDocument xmlDocument = null;

            // deserialize values
            foreach (JToken jt in values)
            {
                //get a changed setting
                KeyValuePair<string, string> keyvaluePair = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(jt.ToString());

                if (keyvaluePair.Key.ToLower().Equals("channelguid"))
                {
                    channelGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("sourceprotocolguid"))
                {
                    sourceProtocolGuids.Add(Guid.Parse(keyvaluePair.Value));
                }
                else if (keyvaluePair.Key.ToLower().Equals("destinationprotocolguid"))
                {
                    destinationProtocolGuids.Add(Guid.Parse(keyvaluePair.Value));
                }
                else if (keyvaluePair.Key.ToLower().Equals("xmldocument"))
                {
                    // Json.NET converts the JSON text back to an XmlDocument; its root element
                    // name decides below which kind of element is removed.
                    xmlDocument = JsonConvert.DeserializeXmlNode(keyvaluePair.Value);
                }
            }

            string errorMsg = string.Empty;

            if (channelGuid == Guid.Empty)
            {
                errorMsg += "Configuration not defined; ";
            }
            // At least one source and one destination protocol GUID are both required, so a
            // request naming only one side is rejected with 400.
            if (sourceProtocolGuids.Count == 0)
            {
                errorMsg += "No source protocols defined; ";
            }
            if (destinationProtocolGuids.Count == 0)
            {
                errorMsg += "No destination protocols defined; ";
            }
            if (xmlDocument == null)
            {
                errorMsg += "XmlDocument not defined; ";
            }

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                var msgError = new HttpResponseMessage(HttpStatusCode.BadRequest);
                msgError.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
                return msgError;
            }


            WindowsGatewayChannel channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);

            // The first child node's name picks the element type: DeviceConfiguration,
            // ObjectConfiguration or DataValueConfiguration. Any other name matches no branch,
            // nothing is removed, and errorMsg stays empty.
            if (xmlDocument.ChildNodes[0].Name.Equals("DeviceConfiguration"))
            {
                // deserialize configuration
                DeviceConfiguration deviceConfiguration = DeviceConfiguration.DeSerializeObject(xmlDocument);

                // remove device
                _gateway.RemoveDevice(channelGuid, deviceConfiguration, sourceProtocolGuids, destinationProtocolGuids, out errorMsg);

            }
            else if (xmlDocument.ChildNodes[0].Name.Equals("ObjectConfiguration"))
            {
                // deserialize configuration
                ObjectConfiguration objectConfiguration = ObjectConfiguration.DeSerializeObject(xmlDocument);

                // remove object
                _gateway.RemoveObject(channelGuid, objectConfiguration, sourceProtocolGuids, destinationProtocolGuids, out errorMsg);

            }
            else if (xmlDocument.ChildNodes[0].Name.Equals("DataValueConfiguration"))
            {
                // deserialize configuration
                DataValueConfiguration dataValueConfiguration = DataValueConfiguration.DeSerializeObject(xmlDocument);

                // remove data value
                _gateway.RemoveDataValue(channelGuid, dataValueConfiguration, sourceProtocolGuids, destinationProtocolGuids, out errorMsg);
            }

            // The gateway's remove methods report problems through the out errorMsg, which
            // replaces the empty message; any non-blank text turns the answer into 500 with that
            // text as reason, otherwise it is 202.
            var msg = new HttpResponseMessage(string.IsNullOrWhiteSpace(errorMsg) ? HttpStatusCode.Accepted : HttpStatusCode.InternalServerError);
            msg.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
            return msg;
        }

        /// <summary>
        /// Returns one part of a configuration as JSON-converted XML: the whole channel
        /// configuration, one protocol, one device or one object, chosen by protocolGuid or
        /// protocolType and by parentIdentifier. No keys are required; lookup failures decide the
        /// error response instead.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage GetConfigurationPart([FromBody]object content)
        {
            // check if logged in
            if (!CheckIfActionisAllowed())
            { // not logged in
                // Same permission gate: 406 with no reason phrase when not allowed.
                var msgDontPass = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
                return msgDontPass;
            }

            //get content as JArray
            JArray ja = content as JArray;
            List<JToken> values = ja.ToList<JToken>();

            List<string> errors = new List<string>();
            Guid configurationguid = Guid.Empty;
            Guid protocolGuid = Guid.Empty;
            // parentIdentifier names what to return: a protocol type name for a whole protocol, or
            // a device or object identifier for a smaller part.
            string parentIdentifier = null;
            string protocolType = null;

            // deserialize values
            foreach (JToken jt in values)
            {
                //get a changed setting
                KeyValuePair<string, string> keyvaluePair = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(jt.ToString());

                if (keyvaluePair.Key.ToLower().Equals("configurationguid"))
                {
                    configurationguid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("protocolguid"))
                {
                    protocolGuid = Guid.Parse(keyvaluePair.Value);
                }
                else if (keyvaluePair.Key.ToLower().Equals("parentidentifier"))
                {
                    parentIdentifier = keyvaluePair.Value;
                }
                else if (keyvaluePair.Key.ToLower().Equals("protocoltype"))
                {
                    protocolType = keyvaluePair.Value;
                }
            }

            string errorMsg = string.Empty;

            ChannelConfiguration configuration = null;
            // A live channel's configuration takes priority; with an empty configurationguid that
            // lookup is skipped and only a working configuration whose Guid is Guid.Empty could
            // match.
            if (configurationguid != Guid.Empty)
                configuration = _gateway.Channels.FirstOrDefault(c => c != null && c.ChannelConfiguration != null && c.ChannelConfiguration.Guid == configurationguid)?.ChannelConfiguration;
            if (configuration == null)
                configuration = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == configurationguid);

            ProtocolConfiguration protocol = null;
            if (configuration == null)
            {
                // This is the only check that produces a 400 before serialization.
                errorMsg += "Configuration not found; ";
            }
            else
            {
                // protocolGuid wins over protocolType; protocolType is compared with the enum's
                // ToString name, e.g. "BACnetClient". If neither finds a match, protocol stays
                // null and the whole channel configuration is returned.
                if (protocolGuid != Guid.Empty)
                    protocol = configuration.SourceProtocols.Concat(configuration.DestinationProtocols).FirstOrDefault(p => p.Guid == protocolGuid);
                else if (!string.IsNullOrWhiteSpace(protocolType))
                    protocol = configuration.SourceProtocols.Concat(configuration.DestinationProtocols).FirstOrDefault(p => p.ProtocolType.ToString() == protocolType);
            }

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                var msgError = new HttpResponseMessage(HttpStatusCode.BadRequest);
                msgError.ReasonPhrase = errorMsg.Replace(Environment.NewLine, string.Empty);
                return msgError;
            }

            XmlDocument xmlDocument = null;
            try
            {
                // No protocol selected, or none found: the full channel configuration is
                // serialized.
                if (protocol == null && configuration != null)
                {
                    xmlDocument = ChannelConfiguration.Serialize(configuration, true);
                }
                else if (protocol.ProtocolType.ToString().Equals(parentIdentifier))
                {
                    // Verbose output is turned off for OPC UA client, OPC DA client and BACnet
                    // server protocols and on for every other type.
                    bool verbose = protocol.ProtocolType != EWindowsGatewayProtocol.OPCUAClient &&
                        protocol.ProtocolType != EWindowsGatewayProtocol.OPCDAClient &&
                        protocol.ProtocolType != EWindowsGatewayProtocol.BACnetServer;
                    xmlDocument = ProtocolConfiguration.Serialize(protocol, verbose);
                }
                else
                {
                    // Otherwise parentIdentifier is searched in the protocol's devices and their
                    // objects; a device match serializes that device and ends the search.
                    foreach (DeviceConfiguration device in protocol.Devices)
                    {
                        if (device.Identifier.Equals(parentIdentifier))
                        {
                            xmlDocument = DeviceConfiguration.Serialize(device, true);
                            break;
                        }
                        else
                        {
                            // The break below leaves only this object loop, so the device loop
                            // goes on and a later device or object with the same identifier
                            // overwrites xmlDocument.
                            foreach (ObjectConfiguration objectConfiguration in device.Objects)
                            {
                                if (objectConfiguration.Identifier != null && objectConfiguration.Identifier.Equals(parentIdentifier))
                                {
                                    xmlDocument = ObjectConfiguration.Serialize(objectConfiguration);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups or serializers above becomes a 400 whose reason
                // phrase is the exception message.
                var msgError = new HttpResponseMessage(HttpStatusCode.BadRequest);
                msgError.ReasonPhrase = ex.Message;
                return msgError;
            }

            // serialize data
            string xml = JsonConvert.SerializeXmlNode(xmlDocument);
            
            // On success the body is the XML converted to JSON by Json.NET, sent as UTF-8
            // application/json with status 202 Accepted.
            var msg = new HttpResponseMessage(HttpStatusCode.Accepted);
            msg.Content = new StringContent(xml, Encoding.UTF8, "application/json");

            return msg;

        }
    }
}
