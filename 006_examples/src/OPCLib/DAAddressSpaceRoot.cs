using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// Root of the DA server's address space.
    /// </summary>
    public class DAAddressSpaceRoot : DaAddressSpaceRoot
    {
    }
}
