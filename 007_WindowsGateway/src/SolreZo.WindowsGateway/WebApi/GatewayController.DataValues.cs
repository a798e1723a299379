/*
 * Web API POST actions that read and edit a gateway channel's data values: current results,
 * conversion rules and their conditions, and BACnet status flags. Each action first calls
 * CheckIfActionisAllowed, then reads the JSON array body as key/value pairs whose keys match
 * case-insensitively. It then finds the channel in _gateway.Channels by GUID and the protocol
 * among that channel's source and destination protocols. Edits change the channel's stored
 * configuration tree (protocol, device, object, data value) first and then pass the same change to
 * the channel object. Lookup failures give 400 with a reason phrase, exceptions during an edit
 * give 500, and success gives 202.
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
        /// <summary>
        /// Returns, for each requested identifier the protocol knows, the list of key/value pairs
        /// that GetSubResults builds for that data value, serialized as a JSON array of arrays.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage GetDataValueResults([FromBody]object content)
        {
            HttpResponseMessage result = null;
            // A refused action returns 406 at once, and the body is never read.
            if (CheckIfActionisAllowed() == false)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                // The body is expected to be a JSON array of pair objects, for example
                // [{"Key":"channelGuid","Value":"…"},{"Key":"identifier","Value":"temp1"},{"Key":"identifier","Value":"temp2"}].
                JArray contentObjects = content as JArray;
                var list = contentObjects.ToList();
                Guid channelGuid = Guid.Empty;
                Guid protocolGuid = Guid.Empty;
                // Unlike the GUIDs, identifiers accumulate, so a request may name several data
                // values, one pair per identifier.
                List<string> idList = new List<string>();
                foreach (var o in list)
                {
                    // Each array element is re-serialized and read back as a KeyValuePair, so both
                    // Key and Value arrive as strings.
                    KeyValuePair<string, string> itemToAdd = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(o.ToString());
                    // Keys are lowercased before comparing, so "ChannelGuid" and "channelguid"
                    // both match. Unknown keys are ignored. A repeated GUID key overwrites the
                    // earlier value, and a malformed GUID value makes Guid.Parse throw a
                    // FormatException.
                    if (itemToAdd.Key.ToLower().Equals("channelguid"))
                        channelGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("protocolguid"))
                        protocolGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("identifier"))
                        idList.Add(itemToAdd.Value);
                }
                // Collects at most one lookup message, because the channel and protocol failures
                // sit in exclusive branches. Any non-empty text switches the response to 400.
                string errorString = string.Empty;
                WindowsGatewayChannel c = null;
                WindowsGatewayProtocol p = null;
                // One inner list per matched data value, in the order the protocol yields its data
                // values.
                List<List<KeyValuePair<string, string>>> returnData = new List<List<KeyValuePair<string, string>>>();
                // With no channelGuid in the body, the lookup is skipped and c stays null, so the
                // request fails with "Channel not found; ".
                if (channelGuid != Guid.Empty)
                    c = _gateway.Channels.FirstOrDefault(n => n.Guid == channelGuid);
                if (c == null)
                {
                    errorString += "Channel not found; ";
                }
                else
                {
                    // The protocol GUID is searched among the channel's source protocols first and
                    // then its destination protocols, and the first match wins.
                    if (protocolGuid != Guid.Empty)
                        p = c.SourceProtocols.Concat(c.DestinationProtocols).FirstOrDefault(n => n.Guid == protocolGuid);
                    if (p == null)
                    {
                        errorString += "Protocol not found";
                    }
                    else
                    {
                        // The filter runs over the protocol's data values, not over idList.
                        // Identifiers the protocol lacks are skipped without error, and an
                        // identifier listed twice still yields one entry. Matching is by
                        // List.Contains, so it is case-sensitive.
                        IEnumerable<DataValueDescription> dataDescriptions = p.GetDataValues().Where(n => idList.Contains(n.Identifier));
                        foreach (DataValueDescription description in dataDescriptions)
                        {
                            returnData.Add(GetSubResults(description).ToList());
                        }
                    }
                }
                // Only lookup failures reach this branch. A request whose identifiers all miss
                // still succeeds, with an empty array.
                if (string.IsNullOrWhiteSpace(errorString) == false)
                {
                    result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    // The message becomes the HTTP reason phrase, which must stay on a single
                    // line, so newline sequences are stripped before it is assigned.
                    result.ReasonPhrase = errorString.Replace(Environment.NewLine, string.Empty);
                }
                else
                {
                    // An empty result serializes to "[]", so callers always get a JSON array on
                    // success.
                    string stringResults = JsonConvert.SerializeObject(returnData);
                    result = new HttpResponseMessage(HttpStatusCode.Accepted)
                    {
                        Content = new StringContent(stringResults, Encoding.UTF8, "application/json")
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a conversion rule, built from "operator" and "conversionArgument", to every data
        /// value with the given identifier in the stored protocol configuration, and registers each
        /// addition with the channel.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage AddConversionRule([FromBody]object content)
        {
            HttpResponseMessage result = null;
            if (CheckIfActionisAllowed() == false)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                JArray contentObjects = content as JArray;
                var list = contentObjects.ToList();
                Guid channelGuid = Guid.Empty;
                Guid protocolGuid = Guid.Empty;
                // Missing keys keep these defaults: an empty identifier or operator, and an
                // argument of 0.
                string identifier = string.Empty;
                string ruleOperator = string.Empty;
                double ruleArgument = 0;
                foreach (var o in list)
                {
                    KeyValuePair<string, string> itemToAdd = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(o.ToString());
                    if (itemToAdd.Key.ToLower().Equals("channelguid"))
                        channelGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("protocolguid"))
                        protocolGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("identifier"))
                        identifier = itemToAdd.Value;
                    else if (itemToAdd.Key.ToLower().Equals("operator"))
                        ruleOperator = itemToAdd.Value;
                    else if (itemToAdd.Key.ToLower().Equals("conversionargument"))
                    {
                        // A value that double.TryParse rejects (it uses the current culture)
                        // leaves the previous or default argument in place instead of failing the
                        // request. For example, "abc" keeps 0, while "2.5" gives 2.5.
                        double tempValue;
                        if (double.TryParse(itemToAdd.Value, out tempValue))
                            ruleArgument = tempValue;
                    }
                }
                string errorString = string.Empty;
                WindowsGatewayChannel c = null;
                // An empty channelGuid skips the lookup, so it is reported as a missing channel.
                if (channelGuid != Guid.Empty)
                    c = _gateway.Channels.FirstOrDefault(n => n.Guid == channelGuid);
                if (c == null)
                {
                    errorString += "Channel not found; ";
                }
                else
                {
                    // The try block covers the whole configuration edit, so enum parse errors and
                    // exceptions from the channel become a 500 response.
                    try
                    {
                        ChannelConfiguration channelConf = c.ChannelConfiguration;
                        // This action checks only the stored configuration, not the channel's live
                        // protocol list. A missing or empty protocolGuid finds no configuration
                        // and gives "Protocol Configuration not found; ".
                        ProtocolConfiguration protocolConf = channelConf.SourceProtocols.Concat(channelConf.DestinationProtocols).FirstOrDefault(n => n.Guid == protocolGuid);
                        if (protocolConf == null)
                        {
                            errorString += "Protocol Configuration not found; ";
                        }
                        else
                        {
                            // Every device and object is walked, so an identifier that appears on
                            // several objects gets the rule on each of them.
                            foreach (DeviceConfiguration device in protocolConf.Devices)
                            {
                                foreach (ObjectConfiguration obj in device.Objects)
                                {
                                    // Within one object only the first data value with the
                                    // identifier is used. The comparison is the ordinal,
                                    // case-sensitive string.Equals.
                                    DataValueConfiguration dataValue = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(identifier));
                                    if (dataValue != null)
                                    {
                                        ConversionRuleConfiguration ruleConf = new ConversionRuleConfiguration();
                                        // Enum.Parse here is case-sensitive and throws on an empty
                                        // or unknown name. It runs only once a data value has
                                        // matched, so a bad operator with no matching identifier
                                        // still returns 202.
                                        ruleConf.Operator = (EConversionRuleOperator)Enum.Parse(typeof(EConversionRuleOperator), ruleOperator);
                                        ruleConf.ConversionArgument = ruleArgument;
                                        // The configuration is changed before the channel call. If
                                        // the channel throws, this rule and any added on earlier
                                        // objects stay in the configuration.
                                        dataValue.ConversionRules.Add(ruleConf);
                                        c.AddConversionRule(protocolGuid, identifier, ruleConf.Operator, ruleArgument);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception message becomes the reason phrase, and the return skips
                        // the errorString handling below. Changes already made in this request are
                        // not undone.
                        result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        result.ReasonPhrase = e.Message;
                        return result;
                    }
                }
                if (string.IsNullOrWhiteSpace(errorString) == false)
                {
                    result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    result.ReasonPhrase = errorString.Replace(Environment.NewLine, string.Empty);
                }
                else
                {
                    // 202 is returned even when no data value matched the identifier and nothing
                    // was added.
                    result = new HttpResponseMessage(HttpStatusCode.Accepted);
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the first conversion rule whose operator and argument match, from each data
        /// value with the identifier, and tells the channel to remove it too.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage RemoveConversionRule([FromBody]object content)
        {
            HttpResponseMessage result = null;
            if (CheckIfActionisAllowed() == false)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                JArray contentObjects = content as JArray;
                var list = contentObjects.ToList();
                Guid channelGuid = Guid.Empty;
                Guid protocolGuid = Guid.Empty;
                string identifier = string.Empty;
                string ruleOperator = string.Empty;
                double ruleArgument = 0;
                foreach (var o in list)
                {
                    KeyValuePair<string, string> itemToAdd = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(o.ToString());
                    if (itemToAdd.Key.ToLower().Equals("channelguid"))
                        channelGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("protocolguid"))
                        protocolGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("identifier"))
                        identifier = itemToAdd.Value;
                    else if (itemToAdd.Key.ToLower().Equals("operator"))
                        ruleOperator = itemToAdd.Value;
                    else if (itemToAdd.Key.ToLower().Equals("conversionargument"))
                    {
                        double tempValue;
                        if (double.TryParse(itemToAdd.Value, out tempValue))
                            ruleArgument = tempValue;
                    }
                }
                string errorString = string.Empty;
                WindowsGatewayChannel c = null;
                WindowsGatewayProtocol p = null;
                if (channelGuid != Guid.Empty)
                    c = _gateway.Channels.FirstOrDefault(n => n.Guid == channelGuid);
                if (c == null)
                {
                    errorString += "Channel not found; ";
                }
                else
                {
                    // Unlike AddConversionRule, this action also requires the protocol to exist
                    // among the channel's live source or destination protocols before touching the
                    // configuration.
                    if (protocolGuid != Guid.Empty)
                        p = c.SourceProtocols.Concat(c.DestinationProtocols).FirstOrDefault(n => n.Guid == protocolGuid);
                    if (p == null)
                    {
                        errorString += "Protocol not found";
                    }
                    else
                    {
                        try
                        {
                            ChannelConfiguration channelConf = c.ChannelConfiguration;
                            // The configuration is then looked up by the live protocol's GUID, so
                            // a protocol present at run time but missing from the configuration
                            // gives a 400.
                            ProtocolConfiguration protocolConf = channelConf.SourceProtocols.Concat(channelConf.DestinationProtocols).FirstOrDefault(n => n.Guid == p.Guid);
                            if (protocolConf == null)
                            {
                                errorString += "Protocol Configuration not found; ";
                            }
                            else
                            {
                                foreach (DeviceConfiguration device in protocolConf.Devices)
                                {
                                    foreach (ObjectConfiguration obj in device.Objects)
                                    {
                                        DataValueConfiguration dataValue = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(identifier));
                                        if (dataValue != null)
                                        {
                                            EConversionRuleOperator ruleToRemoveOperator = (EConversionRuleOperator)Enum.Parse(typeof(EConversionRuleOperator), ruleOperator);
                                            // The argument is compared with exact double equality.
                                            // A stored 0.1 matches only a request value that
                                            // parses to the same double, and a request without
                                            // "conversionArgument" looks for rules with argument
                                            // 0.
                                            ConversionRuleConfiguration ruleToRemove = dataValue.ConversionRules.FirstOrDefault(r => r.ConversionArgument == ruleArgument && r.Operator == ruleToRemoveOperator);
                                            if (ruleToRemove != null)
                                                dataValue.ConversionRules.Remove(ruleToRemove);
                                            // The channel is asked to remove the rule even when no
                                            // matching rule was found in this data value's
                                            // configuration.
                                            c.RemoveConversionRule(protocolGuid, identifier, ruleToRemoveOperator, ruleArgument);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            result.ReasonPhrase = e.Message;
                            return result;
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(errorString) == false)
                {
                    result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    result.ReasonPhrase = errorString.Replace(Environment.NewLine, string.Empty);
                }
                else
                {
                    result = new HttpResponseMessage(HttpStatusCode.Accepted);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a condition, built from "condition" and "conditionArgument", to an existing
        /// conversion rule. The rule is identified by identifier, operator and conversion argument,
        /// and the condition is registered with the channel as well.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage AddConversionRuleCondition([FromBody]object content)
        {
            HttpResponseMessage result = null;
            if (CheckIfActionisAllowed() == false)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                JArray contentObjects = content as JArray;
                var list = contentObjects.ToList();
                Guid channelGuid = Guid.Empty;
                Guid protocolGuid = Guid.Empty;
                string identifier = string.Empty;
                string ruleOperator = string.Empty;
                double ruleArgument = 0;
                // The condition name and its numeric argument come from their own keys and default
                // to empty and 0 like the rule fields.
                string ruleCondition = string.Empty;
                double conditionArgument = 0;
                foreach (var o in list)
                {
                    KeyValuePair<string, string> itemToAdd = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(o.ToString());
                    if (itemToAdd.Key.ToLower().Equals("channelguid"))
                        channelGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("protocolguid"))
                        protocolGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("identifier"))
                        identifier = itemToAdd.Value;
                    else if (itemToAdd.Key.ToLower().Equals("operator"))
                        ruleOperator = itemToAdd.Value;
                    else if (itemToAdd.Key.ToLower().Equals("conversionargument"))
                    {
                        double tempValue;
                        if (double.TryParse(itemToAdd.Value, out tempValue))
                            ruleArgument = tempValue;
                    }
                    else if (itemToAdd.Key.ToLower().Equals("condition"))
                    {
                        ruleCondition = itemToAdd.Value;
                    }
                    else if (itemToAdd.Key.ToLower().Equals("conditionargument"))
                    {
                        double tempValue;
                        if (double.TryParse(itemToAdd.Value, out tempValue))
                            conditionArgument = tempValue;
                    }
                }
                string errorString = string.Empty;
                WindowsGatewayChannel c = null;
                WindowsGatewayProtocol p = null;
                if (channelGuid != Guid.Empty)
                    c = _gateway.Channels.FirstOrDefault(n => n.Guid == channelGuid);
                if (c == null)
                {
                    errorString += "Channel not found; ";
                }
                else
                {
                    if (protocolGuid != Guid.Empty)
                        p = c.SourceProtocols.Concat(c.DestinationProtocols).FirstOrDefault(n => n.Guid == protocolGuid);
                    if (p == null)
                    {
                        errorString += "Protocol not found";
                    }
                    else
                    {
                        try
                        {
                            ChannelConfiguration channelConf = c.ChannelConfiguration;
                            ProtocolConfiguration protocolConf = channelConf.SourceProtocols.Concat(channelConf.DestinationProtocols).FirstOrDefault(n => n.Guid == p.Guid);
                            if (protocolConf == null)
                            {
                                errorString += "Protocol Configuration not found; ";
                            }
                            else
                            {
                                foreach (DeviceConfiguration device in protocolConf.Devices)
                                {
                                    foreach (ObjectConfiguration obj in device.Objects)
                                    {
                                        DataValueConfiguration dataValue = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(identifier));
                                        if (dataValue != null)
                                        {
                                            EConversionRuleOperator ruleOperatorToAdd = (EConversionRuleOperator)Enum.Parse(typeof(EConversionRuleOperator), ruleOperator);
                                            // The target rule must already exist with exactly this
                                            // operator and argument, and only the first such rule
                                            // in each data value receives the condition.
                                            ConversionRuleConfiguration rule = dataValue.ConversionRules.FirstOrDefault(r => r.ConversionArgument == ruleArgument && r.Operator == ruleOperatorToAdd);
                                            if (rule != null)
                                            {
                                                ConversionConditionConfiguration ccConf = new ConversionConditionConfiguration();
                                                // The condition name is parsed only after a rule was
                                                // found, so an invalid condition with no matching
                                                // rule still yields 202. When parsed, it is
                                                // case-sensitive and throws, which gives a 500.
                                                EConversionRuleCondition ruleConditionToAdd = (EConversionRuleCondition)Enum.Parse(typeof(EConversionRuleCondition), ruleCondition);
                                                ccConf.Condition = ruleConditionToAdd;
                                                ccConf.ConversionRuleConditionArgument = conditionArgument;
                                                rule.Conditions.Add(ccConf);
                                                // rule.Operator equals the parsed operator here
                                                // because the rule was selected by it.
                                                c.AddConversionRuleCondition(protocolGuid, identifier, rule.Operator, ruleArgument, ruleConditionToAdd, conditionArgument);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            result.ReasonPhrase = e.Message;
                            return result;
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(errorString) == false)
                {
                    result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    result.ReasonPhrase = errorString.Replace(Environment.NewLine, string.Empty);
                }
                else
                {
                    // 202 is also returned when no data value or rule matched and no condition was
                    // added.
                    result = new HttpResponseMessage(HttpStatusCode.Accepted);
                }
            }
            return result;
        }

        /// <summary>
        /// Removes a condition, matched by condition type and argument, from a conversion rule
        /// matched by identifier, operator and argument, and passes the removal to the channel.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage RemoveConversionRuleCondition([FromBody]object content)
        {
            HttpResponseMessage result = null;
            if (CheckIfActionisAllowed() == false)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                JArray contentObjects = content as JArray;
                var list = contentObjects.ToList();
                Guid channelGuid = Guid.Empty;
                Guid protocolGuid = Guid.Empty;
                string identifier = string.Empty;
                string ruleOperator = string.Empty;
                double ruleArgument = 0;
                string ruleCondition = string.Empty;
                double conditionArgument = 0;
                foreach (var o in list)
                {
                    KeyValuePair<string, string> itemToAdd = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(o.ToString());
                    if (itemToAdd.Key.ToLower().Equals("channelguid"))
                        channelGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("protocolguid"))
                        protocolGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("identifier"))
                        identifier = itemToAdd.Value;
                    else if (itemToAdd.Key.ToLower().Equals("operator"))
                        ruleOperator = itemToAdd.Value;
                    else if (itemToAdd.Key.ToLower().Equals("conversionargument"))
                    {
                        double tempValue;
                        if (double.TryParse(itemToAdd.Value, out tempValue))
                            ruleArgument = tempValue;
                    }
                    else if (itemToAdd.Key.ToLower().Equals("condition"))
                    {
                        ruleCondition = itemToAdd.Value;
                    }
                    else if (itemToAdd.Key.ToLower().Equals("conditionargument"))
                    {
                        double tempValue;
                        if (double.TryParse(itemToAdd.Value, out tempValue))
                            conditionArgument = tempValue;
                    }
                }
                string errorString = string.Empty;
                WindowsGatewayChannel c = null;
                WindowsGatewayProtocol p = null;
                if (channelGuid != Guid.Empty)
                    c = _gateway.Channels.FirstOrDefault(n => n.Guid == channelGuid);
                if (c == null)
                {
                    errorString += "Channel not found; ";
                }
                else
                {
                    if (protocolGuid != Guid.Empty)
                        p = c.SourceProtocols.Concat(c.DestinationProtocols).FirstOrDefault(n => n.Guid == protocolGuid);
                    if (p == null)
                    {
                        errorString += "Protocol not found";
                    }
                    else
                    {
                        try
                        {
                            ChannelConfiguration channelConf = c.ChannelConfiguration;
                            ProtocolConfiguration protocolConf = channelConf.SourceProtocols.Concat(channelConf.DestinationProtocols).FirstOrDefault(n => n.Guid == p.Guid);
                            if (protocolConf == null)
                            {
                                errorString += "Protocol Configuration not found; ";
                            }
                            else
                            {
                                foreach (DeviceConfiguration device in protocolConf.Devices)
                                {
                                    foreach (ObjectConfiguration obj in device.Objects)
                                    {
                                        DataValueConfiguration dataValue = obj.DataValues.FirstOrDefault(d => d.Identifier.Equals(identifier));
                                        if (dataValue != null)
                                        {
                                            EConversionRuleOperator ruleOperatorToRemove = (EConversionRuleOperator)Enum.Parse(typeof(EConversionRuleOperator), ruleOperator);
                                            ConversionRuleConfiguration rule = dataValue.ConversionRules.FirstOrDefault(r => r.ConversionArgument == ruleArgument && r.Operator == ruleOperatorToRemove);
                                            if (rule != null)
                                            {
                                                EConversionRuleCondition ruleConditionToRemove = (EConversionRuleCondition)Enum.Parse(typeof(EConversionRuleCondition), ruleCondition);
                                                // Only the first condition with the same type and
                                                // exactly equal argument is removed. Duplicate
                                                // conditions need one request each.
                                                ConversionConditionConfiguration ccConf = rule.Conditions.FirstOrDefault(cond => cond.Condition == ruleConditionToRemove && cond.ConversionRuleConditionArgument == conditionArgument);
                                                if (ccConf != null)
                                                {
                                                    rule.Conditions.Remove(ccConf);
                                                }
                                                // As in RemoveConversionRule, the channel call runs
                                                // whenever the rule itself matched, even if the
                                                // configuration held no such condition.
                                                c.RemoveConversionRuleCondition(protocolGuid, identifier, rule.Operator, ruleArgument, ruleConditionToRemove, conditionArgument);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            result.ReasonPhrase = e.Message;
                            return result;
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(errorString) == false)
                {
                    result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    result.ReasonPhrase = errorString.Replace(Environment.NewLine, string.Empty);
                }
                else
                {
                    result = new HttpResponseMessage(HttpStatusCode.Accepted);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns status flags for the requested identifiers as a flat JSON array of key/value
        /// pairs, read from a BACnet client protocol.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage GetStatusFlags([FromBody]object content)
        {
            HttpResponseMessage result = null;
            if (CheckIfActionisAllowed() == false)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            }
            else
            {
                JArray contentObjects = content as JArray;
                var list = contentObjects.ToList();
                Guid channelGuid = Guid.Empty;
                Guid protocolGuid = Guid.Empty;
                List<string> idList = new List<string>();
                foreach (var o in list)
                {
                    KeyValuePair<string, string> itemToAdd = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(o.ToString());
                    if (itemToAdd.Key.ToLower().Equals("channelguid"))
                        channelGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("protocolguid"))
                        protocolGuid = Guid.Parse(itemToAdd.Value);
                    else if (itemToAdd.Key.ToLower().Equals("identifier"))
                        idList.Add(itemToAdd.Value);
                }
                string errorString = string.Empty;
                WindowsGatewayChannel c = null;
                WindowsGatewayProtocol p = null;
                // Stays empty for any protocol type other than BACnet client, so such protocols
                // answer 202 with "[]" instead of an error.
                List<KeyValuePair<string, string>> returnData = new List<KeyValuePair<string, string>>();
                if (channelGuid != Guid.Empty)
                    c = _gateway.Channels.FirstOrDefault(n => n.Guid == channelGuid);
                if (c == null)
                {
                    errorString += "Channel not found; ";
                }
                else
                {
                    if (protocolGuid != Guid.Empty)
                        p = c.SourceProtocols.Concat(c.DestinationProtocols).FirstOrDefault(n => n.Guid == protocolGuid);
                    if (p == null)
                    {
                        errorString += "Protocol not found";
                    }
                    else
                    {
                        // Only the protocol's ProtocolType value selects this branch, and the cast
                        // below relies on it.
                        if (p.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
                        {
                            // Casting through object makes this compile whatever the static types
                            // are. At run time it throws InvalidCastException if the instance is
                            // not a WindowsGatewayBACNetClient, and with no try block here that
                            // exception leaves the action.
                            WindowsGatewayBACNetClient bacClient = (WindowsGatewayBACNetClient)(object)p;
                            returnData = bacClient.GetStatusFlags(idList);
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(errorString) == false)
                {
                    result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    result.ReasonPhrase = errorString.Replace(Environment.NewLine, string.Empty);
                }
                else
                {
                    // Serialized with the same settings as the data value results, so each pair
                    // appears as an object with Key and Value.
                    string stringResults = JsonConvert.SerializeObject(returnData);
                    result = new HttpResponseMessage(HttpStatusCode.Accepted)
                    {
                        Content = new StringContent(stringResults, Encoding.UTF8, "application/json")
                    };
                }
            }
            return result;
        }
    }
}
