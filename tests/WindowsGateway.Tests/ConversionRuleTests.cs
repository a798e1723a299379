using System.Linq;
using System.Net;
using System.Net.Http;
using SolreZo.WindowsGateway;
using Xunit;

namespace WindowsGateway.Tests
{
    [Collection("Gateway")]
    public class ConversionRuleTests
    {
        /// <summary>
        /// Added below to the first object of the server's first device, so the running channel has
        /// exactly this one data value.
        /// </summary>
        private const string Identifier = "{Device,0};{Device,0};PROP_PRESENT_VALUE";
        private readonly GatewayFixture _gw;

        public ConversionRuleTests(GatewayFixture gateway)
        {
            _gw = gateway;
        }

        private static void Accepted(HttpResponseMessage response)
        {
            Assert.True(response.StatusCode == HttpStatusCode.Accepted, response.StatusCode + " " + response.ReasonPhrase);
        }

        [Fact]
        public void ConversionRulesAndConditions_AreAddedToTheConfigurationAndTheRunningDataValue()
        {
            var config = _gw.CreateConfiguration("OPCDAClient", "BACnetServer");
            var server = config.DestinationProtocols[0];
            var dataValueConfig = new DataValueConfiguration() { Identifier = Identifier };
            server.Devices[0].Objects[0].DataValues.Add(dataValueConfig);
            _gw.Gateway.Initialize(config, _gw.PathOf("rules.xml"), null);
            // Initialize adds the channel for the new configuration at the end.
            var channel = _gw.Gateway.Channels.Last();
            Assert.True(channel.StartCommunication());
            var dataValue = channel.DestinationProtocols.Single().GetDataValues().Single();
            string[] rule = { "channelguid", config.Guid.ToString(), "protocolguid", server.Guid.ToString(), "identifier", Identifier, "operator", "Multiply", "conversionargument", "10" };
            // The condition request repeats the rule's fields, which appear to pick the rule it
            // belongs to.
            string[] condition = rule.Concat(new[] { "condition", "Greater", "conditionargument", "5" }).ToArray();

            Accepted(_gw.Post("addconversionrule", rule));
            Accepted(_gw.Post("addconversionrulecondition", condition));
            // The rule reaches the configuration, not only the running data value.
            Assert.Equal(EConversionRuleCondition.Greater, dataValueConfig.ConversionRules.Single().Conditions.Single().Condition);
            dataValue.SetPresentValue(2, EDataValueState.Valid);
            // 2 is not greater than 5, so the Multiply 10 rule is not applied.
            Assert.Equal(2.0, dataValue.PresentValue);
            dataValue.SetPresentValue(6, EDataValueState.Valid);
            // 6 is greater than 5: 6 × 10 = 60.
            Assert.Equal(60.0, dataValue.PresentValue);

            // Removing the condition needs the same fields as adding it.
            Accepted(_gw.Post("removeconversionrulecondition", condition));
            Assert.Empty(dataValue.ConversionRules.Single().Conditions);
            Accepted(_gw.Post("removeconversionrule", rule));
            Assert.Empty(dataValueConfig.ConversionRules);
            Assert.Empty(dataValue.ConversionRules);
            channel.StopCommunication();
        }

        [Fact]
        public void AddConversionRule_ForAChannelThatDoesNotRun_AnswersChannelNotFound()
        {
            // The configuration is only a working configuration; no channel runs it, so there is
            // no running data value to extend.
            var config = _gw.CreateConfiguration();

            var response = _gw.Post("addconversionrule", "channelguid", config.Guid.ToString(), "protocolguid", config.DestinationProtocols[0].Guid.ToString(),
                "identifier", Identifier, "operator", "Add", "conversionargument", "1");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // Compared exactly, including the trailing "; ".
            Assert.Equal("Channel not found; ", response.ReasonPhrase);
        }
    }
}
