/*
 * Serves HTTP POST actions that extend, load, save, clone, look up and edit the gateway's channel
 * configurations. Each action first calls CheckIfActionisAllowed and answers 406 Not Acceptable
 * when it returns false. It then reads its body as a JSON array of key/value pairs, matching keys
 * without regard to case, and answers 400 Bad Request when required values are missing, listing
 * the problems in the reason phrase. The work goes to the shared _gateway object, whose Channels
 * and WorkingConfigurations lists are searched by GUID, with Channels checked first where both are
 * used. Results go from XML to JSON, and errors returned through out parameters choose between 202
 * Accepted and 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding.Binders;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolreZo.WindowsGateway
{
    public partial class GatewayController : ApiController
    {
        #region [Extend Configuration, Device and Object]

        /// <summary>
        /// Reads repeatable "sourceprotocol", "destinationprotocol" and "deviceid" entries plus an
        /// optional "configurationguid", asks the gateway to extend that configuration, and returns
        /// the resulting device configurations. At least one source and one destination protocol
        /// are required; the device list may be empty.
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage ExtendConfiguration([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            // The body must bind as a JArray; each element is one pair object such as
            // {"Key":"SourceProtocol","Value":"..."}.
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            List<string> destIPAdresses = new List<string>();
            List<EWindowsGatewayProtocol> sourceProtocols = new List<EWindowsGatewayProtocol>();
            List<EWindowsGatewayProtocol> destinationProtocols = new List<EWindowsGatewayProtocol>();
            // Stays Guid.Empty when no "configurationguid" entry is sent, and this action passes
            // it to the gateway without checking it.
            Guid configurationGuid = Guid.Empty;

            foreach (var item in jsonObjects)
            {
                // Keys are lower-cased before comparing, so "DeviceId" and "deviceid" both match,
                // and unknown keys are skipped. Enum.Parse is case-sensitive on the value and,
                // like Guid.Parse, throws on text it cannot read; nothing here catches that.
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                if (tempObj.Key.ToLower().Equals("sourceprotocol"))
                    sourceProtocols.Add((EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), tempObj.Value));
                else if (tempObj.Key.ToLower().Equals("destinationprotocol"))
                    destinationProtocols.Add((EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), tempObj.Value));
                else if (tempObj.Key.ToLower().Equals("configurationguid"))
                    configurationGuid = Guid.Parse(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("deviceid"))
                    destIPAdresses.Add(tempObj.Value);
            }

            // Messages accumulate, so a body with neither protocol yields "Source Protocol not
            // defined; Destination Protocol not defined; ".
            string errors = string.Empty;
            if (sourceProtocols.Count == 0)
                errors += "Source Protocol not defined; ";
            if (destinationProtocols.Count == 0)
                errors += "Destination Protocol not defined; ";
            if (!string.IsNullOrWhiteSpace(errors))
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest) { ReasonPhrase = errors };
            #endregion

            #region [Execute]
            // errors is reused as the out argument, so the gateway's text replaces the empty
            // validation string.
            List<DeviceConfiguration> resultDevices = _gateway.ExtendConfiguration(configurationGuid, destIPAdresses, sourceProtocols, destinationProtocols, true, out errors);
            #endregion

            // Only a null list counts as failure; an empty list is a success and serializes as
            // "[]".
            if (resultDevices == null)
            {
                HttpResponseMessage responseMsgFault = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                // ReasonPhrase rejects line breaks, because it travels on the single HTTP status
                // line, so they are removed before assigning it.
                responseMsgFault.ReasonPhrase = errors.Replace(Environment.NewLine, string.Empty);
                return responseMsgFault;
            }

            #region [Serialize Response]
            List<KeyValuePair<string, string>> resultObjects = new List<KeyValuePair<string, string>>();
            foreach (var res in resultDevices)
            {
                XmlDocument resultDoc = DeviceConfiguration.Serialize(res, false);
                // Each device's XML is converted to a JSON string and stored as a pair's Value.
                // The response is then [{"Key":"DeviceConfiguration","Value":"{...}"}], and
                // clients must parse the inner string a second time.
                resultObjects.Add(new KeyValuePair<string, string>("DeviceConfiguration", JsonConvert.SerializeXmlNode(resultDoc)));
            }
            string resultJson = JsonConvert.SerializeObject(resultObjects);
            // No status is given, so this success answers 200 OK, not the 202 Accepted used by the
            // save, load and clone actions.
            HttpResponseMessage responseMsg = new HttpResponseMessage() { Content = new StringContent(resultJson, System.Text.Encoding.UTF8, "application/json") };
            #endregion

            return responseMsg;
        }

        /// <summary>
        /// Reads one "sourceprotocol", one "configurationguid", one "parentdeviceid" and any number
        /// of "objectid" entries, asks the gateway to add those objects under the parent device,
        /// and returns the resulting object configurations. A repeated single-valued key keeps the
        /// last value.
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage ExtendDevice([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            List<string> objectIDs = new List<string>();
            // Undefined doubles as the "not sent" marker, so a client that sends "Undefined"
            // explicitly is rejected as well.
            EWindowsGatewayProtocol sourceProtocol = EWindowsGatewayProtocol.Undefined;
            string parentDeviceID = string.Empty;
            Guid configurationGuid = Guid.Empty;

            foreach (var item in jsonObjects)
            {
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                if (tempObj.Key.ToLower().Equals("sourceprotocol"))
                    sourceProtocol = (EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("configurationguid"))
                    configurationGuid = Guid.Parse(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("parentdeviceid"))
                    parentDeviceID = tempObj.Value;
                else if (tempObj.Key.ToLower().Equals("objectid"))
                    objectIDs.Add(tempObj.Value);
            }

            // All three checks run before returning, so a body with only object IDs reports three
            // messages in one reason phrase.
            string errors = string.Empty;
            if (sourceProtocol == EWindowsGatewayProtocol.Undefined)
                errors += "Source Protocol not defined; ";
            if (configurationGuid == Guid.Empty)
                errors += "Configuration not defined; ";
            // The check compares against the empty string, so a whitespace-only parent ID passes
            // validation.
            if (parentDeviceID == string.Empty)
                errors += "Parent device not defined; ";
            if (!string.IsNullOrWhiteSpace(errors))
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest) { ReasonPhrase = errors };
            #endregion

            #region [Execute]
            // The object ID list may be empty; what the gateway does then is up to ExtendDevice.
            List<ObjectConfiguration> resultObjects = _gateway.ExtendDevice(configurationGuid, objectIDs, parentDeviceID, sourceProtocol, out errors);
            #endregion
            
            if (resultObjects == null)
            {
                HttpResponseMessage responseMsgFault = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                responseMsgFault.ReasonPhrase = errors;
                return responseMsgFault;
            }
            
            #region [Serialize Response]
            // Builds the same nested pair shape as ExtendConfiguration, using the key
            // "ObjectConfiguration".
            List<KeyValuePair<string, string>> resultLsit = new List<KeyValuePair<string, string>>();
            foreach (var res in resultObjects)
            {
                XmlDocument resultDoc = ObjectConfiguration.Serialize(res);
                resultLsit.Add(new KeyValuePair<string, string>("ObjectConfiguration", JsonConvert.SerializeXmlNode(resultDoc)));
            }
            
            string resultJson = JsonConvert.SerializeObject(resultLsit);
            HttpResponseMessage responseMsg = new HttpResponseMessage() { Content = new StringContent(resultJson, System.Text.Encoding.UTF8, "application/json") };
            #endregion

            return responseMsg;
        }
        
        #endregion
        
        #region [Used on Common Config Mode or Active Config]

        /// <summary>
        /// Persists a configuration chosen by "channelguid". A running channel is written to its
        /// own ConfigFile and any "configurationfilepath" is ignored. A configuration found only in
        /// WorkingConfigurations needs that path.
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage SaveConfiguration([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            Guid channelGuid = Guid.Empty;
            string filePath = string.Empty;

            foreach (var item in jsonObjects)
            {
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                // Guid.Parse throws on a malformed "channelguid" before validation is reached.
                if (tempObj.Key.ToLower().Equals("channelguid"))
                    channelGuid = Guid.Parse(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("configurationfilepath"))
                    filePath = tempObj.Value;
            }

            string errors = string.Empty;
            if (channelGuid == Guid.Empty)
                errors += "Configuration not defined; ";
            if (!string.IsNullOrWhiteSpace(errors))
            {
                HttpResponseMessage responseMsgFault = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                responseMsgFault.ReasonPhrase = errors;
                return responseMsgFault;
            }
            #endregion

            #region [Execute]
            // Running channels take priority, so a GUID present in both lists always saves the
            // channel's copy to its own file.
            WindowsGatewayChannel workingConfig = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
            // No error text comes back from this call, so this branch always ends with 202 unless
            // it throws.
            if (workingConfig != null)
                workingConfig.SaveConfiguration(workingConfig.ConfigFile);
            else
            { 
                // Reached only when no running channel has the GUID. A missing configuration and
                // an empty path share one message and lead to 500.
                ChannelConfiguration config = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);
                if (config != null && !string.IsNullOrWhiteSpace(filePath))
                    _gateway.SaveConfiguration(config, filePath, out errors);
                else
                    errors = "Configuration not found or file path not defined; ";
            }
            #endregion

            // An empty errors string means success, for example a saved working configuration
            // gives 202, while "Configuration not found or file path not defined; " gives 500.
            System.Net.HttpStatusCode status = string.IsNullOrWhiteSpace(errors) ? System.Net.HttpStatusCode.Accepted : System.Net.HttpStatusCode.InternalServerError;
            HttpResponseMessage responseMsg = new HttpResponseMessage(status);
            responseMsg.ReasonPhrase = errors;
            return responseMsg;
        }
        
        #endregion

        #region [Used on WorkingConfiguration Mode]

        /// <summary>
        /// Writes a copy of the channel or working configuration chosen by "channelguid" to
        /// "configurationfilepath" under a fresh GUID. The copy is not added to any gateway list,
        /// and the stored configuration is left unchanged.
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage SaveConfigurationAs([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            Guid channelGuid = Guid.Empty;
            string filePath = string.Empty;

            foreach (var item in jsonObjects)
            {
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                if (tempObj.Key.ToLower().Equals("channelguid"))
                    channelGuid = Guid.Parse(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("configurationfilepath"))
                    filePath = tempObj.Value;
            }

            string errors = string.Empty;
            if (channelGuid == Guid.Empty)
                errors += "Configuration not defined; ";
            if (!string.IsNullOrWhiteSpace(errors))
            {
                HttpResponseMessage responseMsgFault = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                responseMsgFault.ReasonPhrase = errors;
                return responseMsgFault;
            }
            #endregion

            #region [Execute]
            // The null-conditional lets the lookup fall through to WorkingConfigurations both when
            // no channel matches and when a matching channel has no ChannelConfiguration.
            ChannelConfiguration configToSetup = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid)?.ChannelConfiguration;
            if (configToSetup == null)
                configToSetup = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);
            
            System.Net.HttpStatusCode status = System.Net.HttpStatusCode.Accepted;
            if (configToSetup == null)
            {
                errors = "Configuration not found for GUID " + channelGuid;
                // Unlike SaveConfiguration, a missing configuration here answers 404 Not Found.
                status = System.Net.HttpStatusCode.NotFound;
            }
            else
            {
                // Working on a clone keeps the GUID change from touching the configuration still
                // held by the channel or working list.
                ChannelConfiguration configClone = configToSetup.Clone();
                // Because the file gets a new GUID, loading it later through LoadConfiguration
                // adds it as a separate working configuration instead of matching the original's
                // GUID.
                configClone.Guid = Guid.NewGuid();
                ChannelConfiguration.Serialize(configClone, filePath);
            }
            #endregion

            HttpResponseMessage responseMsg = new HttpResponseMessage(status);
            responseMsg.ReasonPhrase = errors;
            return responseMsg;
        }

        /// <summary>
        /// Deserializes the configuration file named by "configurationfilepath" and adds it to
        /// WorkingConfigurations unless one with the same GUID is already there. It then returns
        /// the loaded configuration as JSON with 202.
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage LoadConfiguration([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            string filePath = string.Empty;

            foreach (var item in jsonObjects)
            {
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                if (tempObj.Key.ToLower().Equals("configurationfilepath"))
                    filePath = tempObj.Value;
            }

            string errors = string.Empty;
            // File.Exists is false for a missing, empty or null path, so an absent key also
            // produces 404.
            if (!System.IO.File.Exists(filePath))
                errors += "Configuration file not found: " + filePath;
            if (!string.IsNullOrWhiteSpace(errors))
            {
                HttpResponseMessage responseMsgFault = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
                responseMsgFault.ReasonPhrase = errors;
                return responseMsgFault;
            }
            #endregion

            #region [Execute]
            try
            {
                ChannelConfiguration configuration = ChannelConfiguration.DeSerializeObject(filePath, true);
            
                // If a configuration with this GUID is already listed, the list keeps its existing
                // entry, but the response still shows the configuration just read from disk.
                if (_gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == configuration.Guid) == null)
                    _gateway.WorkingConfigurations.Add(configuration);

                XmlDocument resultDoc = ChannelConfiguration.Serialize(configuration, true);
                string resultJson = JsonConvert.SerializeXmlNode(resultDoc);
                HttpResponseMessage responseMsg = new HttpResponseMessage(System.Net.HttpStatusCode.Accepted) { Content = new StringContent(resultJson, System.Text.Encoding.UTF8, "application/json") };
                return responseMsg;
            }
            catch (Exception ex)
            {
                // Any failure while reading, adding or serializing is reported as 500 with the
                // exception message as reason phrase.
                errors = ex.Message;
            }
            #endregion

            // Only the catch block reaches this point, since the try block returns on success.
            System.Net.HttpStatusCode status = string.IsNullOrWhiteSpace(errors) ? System.Net.HttpStatusCode.Accepted : System.Net.HttpStatusCode.InternalServerError;
            HttpResponseMessage responseMsg2 = new HttpResponseMessage(status);
            responseMsg2.ReasonPhrase = errors;
            return responseMsg2;
        }

        #endregion

        #region [Used on Runtime]
        
        /// <summary>
        /// Returns the first running channel's configuration that shares at least one source
        /// protocol type and at least one destination protocol type with the request. For example,
        /// a request with sources [X] and destinations [Y] matches a channel whose sources are [X,
        /// Z] and whose destinations are [Y].
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage GetActiveConfiguration([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            List<EWindowsGatewayProtocol> sourceProtocols = new List<EWindowsGatewayProtocol>();
            List<EWindowsGatewayProtocol> destinationProtocols = new List<EWindowsGatewayProtocol>();

            // Both keys may repeat; each occurrence adds one protocol type to its list.
            foreach (var item in jsonObjects)
            {
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                if (tempObj.Key.ToLower().Equals("sourceprotocol"))
                    sourceProtocols.Add((EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), tempObj.Value));
                else if (tempObj.Key.ToLower().Equals("destinationprotocol"))
                    destinationProtocols.Add((EWindowsGatewayProtocol)Enum.Parse(typeof(EWindowsGatewayProtocol), tempObj.Value));
            }

            string errors = string.Empty;
            if (sourceProtocols.Count == 0)
                errors += "No source protocol defined. ";
            if (destinationProtocols.Count == 0)
                errors += "No destination protocol defined. ";

            if (!string.IsNullOrWhiteSpace(errors))
            {
                HttpResponseMessage responseMsgFaul = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                responseMsgFaul.ReasonPhrase = errors;
                return responseMsgFaul;
            }
            #endregion

            #region [Execute]            
            try
            {
                // When _gateway or its Channels is null, configs is null and the search ends with
                // the "Configuration not found" reply.
                List<ChannelConfiguration> configs = _gateway?.Channels?.Select(c => c.ChannelConfiguration).ToList();

                ChannelConfiguration resultConfig = null;
                bool isSource = false;
                bool isDest = false;
                if (configs != null)
                {
                    foreach (var conf in configs)
                    {
                        // Reset per channel so a partial match on one channel cannot combine with
                        // a partial match on another.
                        isSource = false;
                        isDest = false;

                        if (conf != null)
                        {
                            foreach (var protocol in conf?.DestinationProtocols)
                                isDest = isDest || destinationProtocols.Contains(protocol.ProtocolType);
                            foreach (var protocol in conf?.SourceProtocols)
                                isSource = isSource || sourceProtocols.Contains(protocol.ProtocolType);
                        }

                        // Channels are tested in list order and the first full match wins; later
                        // matches are ignored.
                        if (isSource && isDest)
                        {
                            resultConfig = conf;
                            break;
                        }
                    }
                }


                if (resultConfig != null)
                {
                    XmlDocument resultDoc = ChannelConfiguration.Serialize(resultConfig, true);
                    string resultJson = JsonConvert.SerializeXmlNode(resultDoc);
                    HttpResponseMessage responseMsg = new HttpResponseMessage(System.Net.HttpStatusCode.Accepted) { Content = new StringContent(resultJson, System.Text.Encoding.UTF8, "application/json") };
                    return responseMsg;
                }
                // No match is answered with 400, not 404.
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest) { ReasonPhrase = "Configuration not found" };
            }
            catch (Exception ex)
            { 
                errors = ex.Message;   
            }
            #endregion

            // Only the catch block reaches this point, so the status is 500 unless the exception
            // message is blank.
            System.Net.HttpStatusCode status = string.IsNullOrWhiteSpace(errors) ? System.Net.HttpStatusCode.Accepted : System.Net.HttpStatusCode.InternalServerError;
            HttpResponseMessage responseMsgSt = new HttpResponseMessage(status);
            responseMsgSt.ReasonPhrase = errors;
            return responseMsgSt;
        }

        #endregion

        #region [Used on Change Config Mode]

        /// <summary>
        /// Copies the configuration chosen by "originalconfigurationguid" under a new GUID. It
        /// optionally writes the copy to "configurationfilepath", optionally adds it to
        /// WorkingConfigurations when "setasworkingconfiguration" is true, and returns the copy as
        /// JSON with 202.
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage CloneConfiguration([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            Guid originalConfigurationGuid = Guid.Empty;
            string filePath = string.Empty;
            bool setAsWorkingConfiguration = false;

            foreach (var item in jsonObjects)
            {
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                if (tempObj.Key.ToLower().Equals("originalconfigurationguid"))
                    originalConfigurationGuid = Guid.Parse(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("configurationfilepath"))
                    filePath = tempObj.Value;
                else if (tempObj.Key.ToLower().Equals("setasworkingconfiguration"))
                    setAsWorkingConfiguration = Convert.ToBoolean(tempObj.Value);
            }

            string errors = string.Empty;
            if (originalConfigurationGuid == Guid.Empty)
                errors += "Original configuration GUID could not be resolved. ";

            if (!string.IsNullOrWhiteSpace(errors))
            {
                HttpResponseMessage responseMsgFau = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                responseMsgFau.ReasonPhrase = errors;
                return responseMsgFau;
            }
            #endregion

            #region [Execute]
            try
            {
                ChannelConfiguration configToSetup = _gateway.Channels.FirstOrDefault(c => c.Guid == originalConfigurationGuid)?.ChannelConfiguration;
                if (configToSetup == null)
                    configToSetup = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == originalConfigurationGuid);
                // A GUID found in neither list sets the message, skips the block below, and leads
                // to 500.
                if (configToSetup == null)
                    errors = "Configuration not found for GUID " + originalConfigurationGuid;

                if (configToSetup != null)
                {
                    ChannelConfiguration configClone = configToSetup.Clone();
                    configClone.Guid = Guid.NewGuid();

                    // An empty path means no file is written; the clone still exists in memory and
                    // in the response.
                    if (!string.IsNullOrWhiteSpace(filePath))
                        ChannelConfiguration.Serialize(configClone, filePath);

                    // The clone's new GUID keeps it from colliding with the original when both are
                    // in WorkingConfigurations.
                    if (setAsWorkingConfiguration)
                        _gateway.WorkingConfigurations.Add(configClone);

                    XmlDocument resultDoc = ChannelConfiguration.Serialize(configClone, true);
                    string resultJson = JsonConvert.SerializeXmlNode(resultDoc);
                    HttpResponseMessage responseMsg = new HttpResponseMessage(System.Net.HttpStatusCode.Accepted) { Content = new StringContent(resultJson, System.Text.Encoding.UTF8, "application/json") };
                    return responseMsg;                    
                }
            }
            catch (Exception ex)
            {
                errors = ex.Message;
            }
            #endregion

            System.Net.HttpStatusCode status = string.IsNullOrWhiteSpace(errors) ? System.Net.HttpStatusCode.Accepted : System.Net.HttpStatusCode.InternalServerError;
            HttpResponseMessage responseMsgS = new HttpResponseMessage(status);
            responseMsgS.ReasonPhrase = errors;
            return responseMsgS;
        }

        /// <summary>
        /// Adds one device, object or data value, given as JSON under "xmldocument", to the
        /// configuration chosen by "channelguid". It links the new element to every protocol GUID
        /// listed under the repeatable "sourceprotocolguid" and "destinationprotocolguid" keys.
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage AddConfigurationElement([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            List<string> destIPAdresses = new List<string>();
            Guid configGuid = Guid.Empty;
            List<Guid> sourceProtocolsGuid = new List<Guid>();
            List<Guid> destinationProtocolsGuid = new List<Guid>();
            XmlDocument element = null;

            foreach (var item in jsonObjects)
            {
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                if (tempObj.Key.ToLower().Equals("channelguid"))
                    configGuid = Guid.Parse(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("sourceprotocolguid"))
                    sourceProtocolsGuid.Add(Guid.Parse(tempObj.Value));
                else if (tempObj.Key.ToLower().Equals("destinationprotocolguid"))
                    destinationProtocolsGuid.Add(Guid.Parse(tempObj.Value));
                else if (tempObj.Key.ToLower().Equals("xmldocument"))
                    element = JsonConvert.DeserializeXmlNode(tempObj.Value);
            }

            string errors = string.Empty;
            if (configGuid == Guid.Empty)
                errors += "Configuration not defined; ";
            if (sourceProtocolsGuid.Count == 0)
                errors += "No source protocols defined; ";
            if (destinationProtocolsGuid.Count == 0)
                errors += "No destination protocols defined; ";

            if (!string.IsNullOrWhiteSpace(errors))
            {
                HttpResponseMessage responseMsgFau = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                responseMsgFau.ReasonPhrase = errors.Replace(Environment.NewLine, string.Empty);
                return responseMsgFau;
            }
            #endregion
            #region [Execute]
            
            // Without an "xmldocument" entry, or when the root name matches no branch, no gateway
            // call is made and errors stays empty, so the reply is 202.
            if (element != null)
            {
                // The element type is chosen by comparing the document's first child name with the
                // type name. The XML element must therefore come first, and a JSON form that
                // carries an XML declaration ahead of it matches no branch.
                if (element.ChildNodes[0].Name.Equals(nameof(DeviceConfiguration)))
                {
                    DeviceConfiguration device = DeviceConfiguration.DeSerializeObject(element);
                    _gateway.AddDevice(configGuid, device, sourceProtocolsGuid, destinationProtocolsGuid, out errors);
                }
                else if (element.ChildNodes[0].Name.Equals(nameof(ObjectConfiguration)))
                {
                    ObjectConfiguration obj = ObjectConfiguration.DeSerializeObject(element);
                    _gateway.AddObject(configGuid, obj, sourceProtocolsGuid, destinationProtocolsGuid, out errors);
                }
                else if (element.ChildNodes[0].Name.Equals(nameof(DataValueConfiguration)))
                {
                    DataValueConfiguration value = DataValueConfiguration.DeSerializeObject(element);
                    _gateway.AddDataValue(configGuid, value, sourceProtocolsGuid, destinationProtocolsGuid, out errors);
                }
            }

            #endregion

            // The gateway's out text decides the status: empty gives 202, anything else gives 500
            // with line breaks removed.
            System.Net.HttpStatusCode status = string.IsNullOrWhiteSpace(errors) ? System.Net.HttpStatusCode.Accepted : System.Net.HttpStatusCode.InternalServerError;
            HttpResponseMessage responseMsgS = new HttpResponseMessage(status);
            responseMsgS.ReasonPhrase = errors.Replace(Environment.NewLine, string.Empty);
            return responseMsgS;
        }

        /// <summary>
        /// Changes one object or data value inside the configuration chosen by "channelguid" for
        /// the protocol given by "protocolguid". The element is read from "sourcexmldocument", and
        /// "destinationxmldocument" may add a second element of the same type.
        /// </summary>
        [System.Web.Http.HttpPost]
        public HttpResponseMessage ChangeConfigurationElement([System.Web.Http.FromBody] object content)
        {
            #region [Check Responsibility]
            if(!this.CheckIfActionisAllowed())
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);
            #endregion

            #region [TryParse Data]
            JArray array = content as JArray;
            List<JToken> jsonObjects = array.ToList();
            List<string> destIPAdresses = new List<string>();
            Guid configGuid = Guid.Empty;
            Guid protocolGuid = Guid.Empty;
            List<Guid> sourceProtocolsGuid = new List<Guid>();
            XmlDocument sourceElement = null;
            XmlDocument destElement = null;

            foreach (var item in jsonObjects)
            {
                KeyValuePair<string, string> tempObj = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(item.ToString());
                // Only the configuration and protocol GUIDs are required; either XML entry may be
                // missing.
                if (tempObj.Key.ToLower().Equals("channelguid"))
                    configGuid = Guid.Parse(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("protocolguid"))
                    protocolGuid = Guid.Parse(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("sourcexmldocument"))
                    sourceElement = JsonConvert.DeserializeXmlNode(tempObj.Value);
                else if (tempObj.Key.ToLower().Equals("destinationxmldocument"))
                    destElement = JsonConvert.DeserializeXmlNode(tempObj.Value);
            }

            string errors = string.Empty;
            if (configGuid == Guid.Empty)
                errors += "Configuration not defined; ";
            if (protocolGuid == Guid.Empty)
                errors += "No protocol defined; ";

            if (!string.IsNullOrWhiteSpace(errors))
            {
                HttpResponseMessage responseMsgFaul = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                responseMsgFaul.ReasonPhrase = errors.Replace(Environment.NewLine, string.Empty);
                return responseMsgFaul;
            }
            #endregion
            #region [Execute]

            // The root name of the "sourcexmldocument" element alone chooses the branch; the other
            // document is deserialized as the same type.
            if (sourceElement != null)
            {
                if (sourceElement.ChildNodes[0].Name.Equals(nameof(DeviceConfiguration)))
                {
                    DeviceConfiguration srcDevice = null;
                    if (destElement != null)
                        srcDevice = DeviceConfiguration.DeSerializeObject(destElement);
                    DeviceConfiguration destDevice = DeviceConfiguration.DeSerializeObject(sourceElement);
                }
                else if (sourceElement.ChildNodes[0].Name.Equals(nameof(ObjectConfiguration)))
                {
                    ObjectConfiguration srcObj = null;
                    if (destElement != null)
                        srcObj = ObjectConfiguration.DeSerializeObject(destElement);
                    // The element from "sourcexmldocument" is passed as the gateway's first
                    // configuration argument, and the one from "destinationxmldocument", or null
                    // when absent, is passed second.
                    ObjectConfiguration destObj = ObjectConfiguration.DeSerializeObject(sourceElement);
                    _gateway.ChangeObject(configGuid, protocolGuid, destObj, srcObj, out errors);
                }
                else if (sourceElement.ChildNodes[0].Name.Equals(nameof(DataValueConfiguration)))
                {
                    DataValueConfiguration srcDVal = null;
                    if (destElement != null)
                        srcDVal = DataValueConfiguration.DeSerializeObject(destElement);
                    DataValueConfiguration destVal = DataValueConfiguration.DeSerializeObject(sourceElement);
                    // Follows the same argument order as the object branch: the sourcexmldocument
                    // value first, the optional destinationxmldocument value second.
                    _gateway.ChangeDataValue(configGuid, protocolGuid, destVal, srcDVal, out errors);
                }
            }

            #endregion

            // An empty out text, or no gateway call at all, gives 202; any text gives 500 with
            // line breaks removed from the reason phrase.
            System.Net.HttpStatusCode status = string.IsNullOrWhiteSpace(errors) ? System.Net.HttpStatusCode.Accepted : System.Net.HttpStatusCode.InternalServerError;
            HttpResponseMessage responseMsgS = new HttpResponseMessage(status);
            responseMsgS.ReasonPhrase = errors.Replace(Environment.NewLine, string.Empty);
            return responseMsgS;
        }
        #endregion
    }
}
