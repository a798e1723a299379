using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// Web template of the DA server.
    /// </summary>
    public class DAWebTemplate : WebTemplate
    {
    }
}
