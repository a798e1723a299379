using Opc.Ua;
using Opc.Ua.Server;

namespace Calrito.Opc.Ua.Server
{
    /// <summary>
    /// A node manager base to be used by the address spaces of UaServer applications.
    /// </summary>
    public class NodeManager : CustomNodeManager2
    {
        public NodeManager(IServerInternal server, ApplicationConfiguration configuration, params string[] namespaceUris) : base(server, configuration, namespaceUris)
        {
        }
    }
}
