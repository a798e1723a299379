/*
 * Passes the OPC DA server's COV counter resets and protocol setting updates to the shared base
 * helpers.
 */
using System.Collections.Generic;

namespace SolreZo.WindowsGateway
{
    public partial class WindowsGatewayOPCDAServer
    {
        public override void ResetCOVCounter(string identifier) => ResetNumberOfValueChanges(identifier);

        public override void UpdateProtocolSettings(List<KeyValuePair<string, string>> settings)
        {
            SetProtocolSettings(settings);
        }
    }
}
