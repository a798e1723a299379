using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    public partial class WindowsGatewayOPCUAServer
    {
        public override void ResetCOVCounter(string identifier)
        {
            var dataValue = _dataValueLookup.Values.FirstOrDefault(d => d.Identifier.Equals(identifier));
            if (dataValue != null)
                dataValue.NumberOfValueChanges = 0;
        }

        public override void UpdateProtocolSettings(List<KeyValuePair<string, string>> settings)
        {
            SetProtocolSettings(settings);
        }
    }
}
