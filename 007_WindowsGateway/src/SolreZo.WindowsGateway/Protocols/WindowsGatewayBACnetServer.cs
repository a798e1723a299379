/*
 * Collects data value descriptions built from data value configurations into a set and returns
 * copies of that set as lists. StartRead does nothing. The constructor stores the configuration
 * and its Guid through UpdateConfiguration before keeping the channel.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    public partial class WindowsGatewayBACnetServer : WindowsGatewayProtocol
    {
        /// <summary>
        /// A HashSet, so adding a description that its Equals treats as already present leaves the
        /// set unchanged.
        /// </summary>
        private HashSet<DataValueDescription> _dataValueLookup = new HashSet<DataValueDescription>();

        public WindowsGatewayBACnetServer(ProtocolConfiguration configuration, WindowsGatewayChannel channel) : base(channel)
        {
            UpdateConfiguration(configuration);
            _channel = channel;
        }

        public void CreateDataValues(List<DataValueConfiguration> dvConfigs)
        {
            foreach (var dv in dvConfigs)
                _dataValueLookup.Add(new DataValueDescription(dv));
        }

        public override IEnumerable<DataValueDescription> GetDataValues()
        {
            return _dataValueLookup.ToList();
        }

        public override void StartRead()
        {
        }

        public override void UpdateConfiguration(ProtocolConfiguration protocolConfig)
        {
            _actualConfiguration = protocolConfig;
            Guid = _actualConfiguration.Guid;
        }
    }
}
