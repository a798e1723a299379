/*
 * Exposes OPC-related gateway operations as Web API POST actions. These actions read present
 * values from a channel's OPC UA or OPC DA server protocol, sort a configuration, discover
 * servers, test a connection, browse a server and cancel a device scan. Every action first passes
 * the local-client check. It then reads its arguments from a JSON array of key/value objects,
 * resolves a channel or configuration by GUID and hands the work to the shared static _gateway,
 * which must be set through SetGatewayObject before requests arrive. Success answers 202 Accepted,
 * usually with a JSON body, and failures carry the collected error text in the reason phrase.
 */
using System;
using System.Web.Http;
using System.Net.Http;
using System.Net;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Claims;

namespace SolreZo.WindowsGateway
{
    public partial class GatewayController : ApiController
    {

        /// <summary>
        /// Finds the channel, then the protocol among that channel's protocols, and asks an OPC UA
        /// or OPC DA server protocol for the state of the given identifiers. Any other protocol
        /// type leaves result empty, so the answer is 202 with the body "[]".
        /// </summary>
        [HttpPost]
        public HttpResponseMessage GetOPCState([FromBody]object content)
        {
            // Non-local callers get 406 before the body is read.
            if (!CheckIfActionisAllowed()) return new HttpResponseMessage(HttpStatusCode.NotAcceptable);


            // The body must be a JSON array in which each element deserializes to a Key/Value
            // pair, e.g. {"Key":"channelGuid","Value":"..."}.
            var contents = content as JArray;
            var list = contents.ToList();

            var channelGuid = Guid.Empty;
            var protocolGuid = Guid.Empty;
            // Each identifier is sent with ";PROP_PRESENT_VALUE" appended, so "Tag1" becomes
            // "Tag1;PROP_PRESENT_VALUE".
            var identifiers = new List<string>();

            foreach (var json in list)
            {
                var param = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(json.ToString());
                // Keys compare case-insensitively and unknown keys are ignored. A repeated GUID
                // key keeps its last value, while every identifier entry is collected.
                if (param.Key.ToLower().Equals("channelguid"))
                    channelGuid = Guid.Parse(param.Value);
                else if (param.Key.ToLower().Equals("protocolguid"))
                    protocolGuid = Guid.Parse(param.Value);
                else if (param.Key.ToLower().Equals("identifier"))
                    identifiers.Add(param.Value + ";PROP_PRESENT_VALUE");
            }


            var error = string.Empty;
            WindowsGatewayChannel channel = null;
            WindowsGatewayProtocol protocol = null;
            var result = new List<KeyValuePair<string, string>>();

            // An absent or empty channel GUID skips the lookup, so channel stays null and the
            // request fails with "Channel not found".
            if (channelGuid != Guid.Empty)
                channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
            if (channel == null) error += "Channel not found; ";
            else
            {
                // Source and destination protocols are searched as one sequence, source first, and
                // the first GUID match wins.
                if (protocolGuid != Guid.Empty)
                    protocol = channel.SourceProtocols.Concat(channel.DestinationProtocols).FirstOrDefault(p => p.Guid == protocolGuid);
                if (protocol == null) error += "Protocol not found";
                else
                {
                    // The cast relies on ProtocolType matching the concrete protocol class.
                    if (protocol.ProtocolType == EWindowsGatewayProtocol.OPCUAServer)
                    {
                        var srv = (WindowsGatewayOPCUAServer)protocol;
                        result = srv.GetOPCState(identifiers);
                    }
                    else if (protocol.ProtocolType == EWindowsGatewayProtocol.OPCDAServer)
                    {
                        var srv = (WindowsGatewayOPCDAServer)protocol;
                        result = srv.GetOPCState(identifiers);
                    }
                }
            }


            // Any lookup failure answers 400 with the collected messages, e.g. "Protocol not
            // found".
            if (!string.IsNullOrWhiteSpace(error))
            {
                var rv = new HttpResponseMessage(HttpStatusCode.BadRequest);
                // Line breaks are removed because an HTTP reason phrase must fit on the single
                // status line.
                rv.ReasonPhrase = error.Replace(Environment.NewLine, string.Empty);
                return rv;
            }

            var jsonResult = JsonConvert.SerializeObject(result);
            return new HttpResponseMessage(HttpStatusCode.Accepted)
            {
                Content = new StringContent(jsonResult, Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// Sorts a configuration found by channel GUID. The running channel's configuration is
        /// tried first, then a matching working configuration, and failures answer 500.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage SortConfiguration([FromBody]object content)
        {
            if (!CheckIfActionisAllowed()) return new HttpResponseMessage(HttpStatusCode.NotAcceptable);


            var contents = content as JArray;
            var list = contents.ToList();

            var channelGuid = Guid.Empty;

            foreach (var json in list)
            {
                var param = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(json.ToString());
                if (param.Key.ToLower().Equals("channelguid"))
                    channelGuid = Guid.Parse(param.Value);
            }


            var error = string.Empty;
            // A missing GUID is recorded but the lookup below still runs, and this message alone
            // is enough for a 500.
            if (channelGuid == Guid.Empty)
                error += "No Configuration defined; ";


            var message = string.Empty;
            var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
            var ch = channel?.ChannelConfiguration;
            if (ch == null) ch = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid.Equals(channelGuid));
            // If neither lookup matches a non-empty GUID, error stays empty and the call answers
            // 202 without sorting anything.
            if (ch != null)
            {
                // The gateway reports failure through its return value and explains it in message.
                if (!_gateway.SortConfiguration(ch, out message))
                {
                    error += message;
                }
            }
            if (!string.IsNullOrWhiteSpace(error))
            {
                var rv = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                rv.ReasonPhrase = error.Replace(Environment.NewLine, string.Empty);
                return rv;
            }

            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }

        /// <summary>
        /// Searches for OPC UA or DA servers for a channel and source protocol and returns the list
        /// as JSON. Argument messages only matter once a configuration is found. With none found,
        /// the answer is 400 "No configuration found.".
        /// </summary>
        [HttpPost]
        public HttpResponseMessage FindOPCServers([FromBody]object content)
        {
            if (!CheckIfActionisAllowed()) return new HttpResponseMessage(HttpStatusCode.NotAcceptable);


            var contents = content as JArray;
            var list = contents.ToList();

            var channelGuid = Guid.Empty;
            var sourceProtocolGuid = Guid.Empty;
            var serverType = string.Empty;
            // local defaults to true and is only passed on to the UA search.
            var local = true;

            foreach (var json in list)
            {
                var param = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(json.ToString());
                // Convert.ToBoolean accepts "true" or "false" in any letter case for the local
                // key.
                if (param.Key.ToLower().Equals("channelguid"))
                    channelGuid = Guid.Parse(param.Value);
                else if (param.Key.ToLower().Equals("sourceprotocolguid"))
                    sourceProtocolGuid = Guid.Parse(param.Value);
                else if (param.Key.ToLower().Equals("servertype"))
                    serverType = param.Value;
                else if (param.Key.ToLower().Equals("local"))
                    local = Convert.ToBoolean(param.Value);
            }


            var message = string.Empty;
            if (channelGuid == Guid.Empty)
                message += "No Configuration defined; ";
            // An empty server type still runs the DA search below, but this message turns its
            // result into a 500.
            if (serverType == string.Empty)
                message += "No Servertype defined; ";


            var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
            var ch = channel?.ChannelConfiguration;
            if (ch == null) ch = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid.Equals(channelGuid));
            var errors = string.Empty;
            if (ch != null)
            {
                string jsonResult;
                // Only "ua", in any case, selects the UA search, and every other value, e.g. "da",
                // runs the DA search.
                if (serverType.ToLower().Equals("ua"))
                {
                    var serverList = _gateway.FindOPCUAServers(channelGuid, sourceProtocolGuid, local, out errors);
                    jsonResult = JsonConvert.SerializeObject(serverList);
                }
                else
                {
                    var serverList = _gateway.FindOPCDAServers(channelGuid, sourceProtocolGuid, out errors);
                    jsonResult = JsonConvert.SerializeObject(serverList);
                }
                // Argument messages and search errors are reported together, and any non-blank
                // text discards the server list.
                message += errors;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    var rv = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    rv.ReasonPhrase = message.Replace(Environment.NewLine, string.Empty);
                    return rv;
                }

                return new HttpResponseMessage(HttpStatusCode.Accepted)
                {
                    Content = new StringContent(jsonResult, Encoding.UTF8, "application/json")
                };
            }

            var message2 = new HttpResponseMessage(HttpStatusCode.BadRequest);
            message2.ReasonPhrase = "No configuration found.";

            return message2;
        }

        /// <summary>
        /// Checks a server URL with the given security mode, policy and credentials. Unlike the
        /// other actions, no configuration is looked up here: the GUIDs go straight to the gateway,
        /// and the source protocol GUID is not required.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage TestOPCServerConnection([FromBody]object content)
        {
            if (!CheckIfActionisAllowed()) return new HttpResponseMessage(HttpStatusCode.NotAcceptable);


            var contents = content as JArray;
            var list = contents.ToList();

            var channelGuid = Guid.Empty;
            var sourceProtocolGuid = Guid.Empty;
            var serverUrl = string.Empty;
            var securityMode = string.Empty;
            var securityPolicy = string.Empty;
            var username = string.Empty;
            var password = string.Empty;

            foreach (var json in list)
            {
                var param = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(json.ToString());
                if (param.Key.ToLower().Equals("channelguid"))
                    channelGuid = Guid.Parse(param.Value);
                else if (param.Key.ToLower().Equals("sourceprotocolguid"))
                    sourceProtocolGuid = Guid.Parse(param.Value);
                else if (param.Key.ToLower().Equals("serverurl"))
                    serverUrl = param.Value;
                else if (param.Key.ToLower().Equals("securitymode"))
                    securityMode = param.Value;
                else if (param.Key.ToLower().Equals("securitypolicy"))
                    securityPolicy = param.Value;
                else if (param.Key.ToLower().Equals("username"))
                    username = param.Value;
                else if (param.Key.ToLower().Equals("password"))
                    password = param.Value;
            }


            var message = string.Empty;
            if (channelGuid == Guid.Empty)
                message += "No Configuration defined; ";
            if (serverUrl == string.Empty)
                message += "No Server Url defined; ";
            // A missing channel GUID or URL answers 500 before any connection attempt.
            if (!string.IsNullOrWhiteSpace(message))
            {
                var rv = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                rv.ReasonPhrase = message.Replace(Environment.NewLine, string.Empty);
                return rv;
            }


            string errors;
            // True answers 202, and false answers 404 with the gateway's errors as reason phrase.
            if (_gateway.TestOPCServerConnection(channelGuid, sourceProtocolGuid, serverUrl, securityMode, securityPolicy, username, password, out errors))
            {
                return new HttpResponseMessage(HttpStatusCode.Accepted);
            }

            var rv2 = new HttpResponseMessage(HttpStatusCode.NotFound);
            rv2.ReasonPhrase = errors.Replace(Environment.NewLine, string.Empty);

            return rv2;
        }

        /// <summary>
        /// Browses a server from nodeId through the gateway and returns the resulting key/value
        /// pairs as JSON, or 400 when no configuration matches the channel GUID.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage BrowseServer([FromBody]object content)
        {
            if (!CheckIfActionisAllowed()) return new HttpResponseMessage(HttpStatusCode.NotAcceptable);


            var contents = content as JArray;
            var list = contents.ToList();

            var channelGuid = Guid.Empty;
            var sourceProtocolGuid = Guid.Empty;
            var serverUrl = string.Empty;
            var nodeId = string.Empty;

            foreach (var json in list)
            {
                var param = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(json.ToString());
                if (param.Key.ToLower().Equals("channelguid"))
                    channelGuid = Guid.Parse(param.Value);
                else if (param.Key.ToLower().Equals("sourceprotocolguid"))
                    sourceProtocolGuid = Guid.Parse(param.Value);
                else if (param.Key.ToLower().Equals("serverurl"))
                    serverUrl = param.Value;
                else if (param.Key.ToLower().Equals("nodeid"))
                    nodeId = param.Value;
            }


            var message = string.Empty;
            if (channelGuid == Guid.Empty)
                message += "No configuration defined; ";
            // Both missing-GUID messages only surface if a configuration is found. In that case
            // the browse still runs and its result is discarded with a 500.
            if (sourceProtocolGuid == Guid.Empty)
                message += "No protocol defined; ";


            var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
            var ch = channel?.ChannelConfiguration;
            if (ch == null) ch = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid.Equals(channelGuid));
            if (ch != null)
            {
                var errors = string.Empty;
                List<KeyValuePair<string, string>> tree;
                if (serverUrl.Contains("opc.tcp"))
                    tree = _gateway.BrowseUAServer(channelGuid, sourceProtocolGuid, serverUrl, nodeId, out errors);
                else
                    tree = _gateway.BrowseDAServer(channelGuid, sourceProtocolGuid, serverUrl, nodeId, out errors);
                message += errors;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    var rv = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    rv.ReasonPhrase = message.Replace(Environment.NewLine, string.Empty);
                    return rv;
                }

                string jsonResutl = JsonConvert.SerializeObject(tree);

                return new HttpResponseMessage(HttpStatusCode.Accepted)
                {
                    Content = new StringContent(jsonResutl, Encoding.UTF8, "application/json")
                };
            }

            var message2 = new HttpResponseMessage(HttpStatusCode.BadRequest);
            message2.ReasonPhrase = "No configuration found.";

            return message2;
        }


        /// <summary>
        /// Without a verb attribute, Web API treats this action as POST because its name starts
        /// with no verb prefix.
        /// </summary>
        public HttpResponseMessage CancelOperation([FromBody]object content)
        {
            if (!CheckIfActionisAllowed()) return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

            var method = string.Empty;

            var contents = content as JArray;
            var list = contents.ToList();

            foreach (var json in list)
            {
                var param = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(json.ToString());
                if (param.Key.ToLower().Equals("method"))
                    method = param.Value;
            }

            // Only the method "completeDeviceScan", in any case, has an effect: it sets the static
            // ScanDeviceCancelledFlag. Any other or missing method still answers 202.
            if (method.ToLower().Equals("completedevicescan"))
                WindowsGateway.ScanDeviceCancelledFlag = true;


            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }


        /// <summary>
        /// NonAction keeps this public method out of routing. Web API creates a controller per
        /// request, so the gateway lives in a static field shared by all of them and must be set
        /// before requests arrive.
        /// </summary>
        [NonAction]
        public static void SetGatewayObject(WindowsGateway gateway)
        {
            _gateway = gateway;
        }

        /// <summary>
        /// Flattens a data value into six named key/value entries, or into an empty list for null.
        /// </summary>
        [NonAction]
        private static IEnumerable<KeyValuePair<string, string>> GetSubResults(DataValueDescription dataValue)
        {
            var results = new List<KeyValuePair<string, string>>();
            if (dataValue == null) return results;

            var destinationValues = string.Empty;
            if (dataValue.DestinationValues != null)
            {
                foreach (var value in dataValue.DestinationValues)
                {
                    destinationValues += value.Identifier + " / ";
                }
                // Destination identifiers A and B give "A / B / ", which trims to "A / B". Spaces
                // or slashes that end the last identifier itself are stripped as well.
                destinationValues = destinationValues.TrimEnd(' ', '/');
            }


            results.Add(new KeyValuePair<string, string>("Identifier", dataValue.Identifier));
            // A null present value yields a null Value string.
            results.Add(new KeyValuePair<string, string>("ActualValue", dataValue.PresentValue?.ToString()));
            results.Add(new KeyValuePair<string, string>("DestinationDataValues", destinationValues));
            results.Add(new KeyValuePair<string, string>("State", dataValue.State.ToString()));
            results.Add(new KeyValuePair<string, string>("NumberOfValueChanges", dataValue.NumberOfValueChanges.ToString()));
            results.Add(new KeyValuePair<string, string>("LastValueChange", dataValue.LastValueChange.ToString()));

            return results;
        }


        private bool IsLocalClient()
        {
            if (Request.Properties.ContainsKey("MS_OwinContext"))
            {
                var owinContext = (Microsoft.Owin.OwinContext)Request.Properties["MS_OwinContext"];
                if (owinContext != null)
                {
                    var remoteAddress = owinContext.Request.RemoteIpAddress;
                    var localAddress = owinContext.Request.LocalIpAddress;

                    return (remoteAddress.Equals(localAddress));
                }
            }
            return false;
        }


        /// <summary>
        /// The only gate used by every action, and a local origin is its only condition.
        /// </summary>
        private bool CheckIfActionisAllowed()
        {
            return IsLocalClient();
        }
    }
}
