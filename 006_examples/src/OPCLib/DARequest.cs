using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// A client's read or write request for one item of the DA server.
    /// </summary>
    public class DARequest : DaRequest
    {
        /// <summary>
        /// Built by DAServerCreator.CreateRequest for each incoming item request; every argument
        /// goes unchanged to the toolkit base.
        /// </summary>
        public DARequest(EnumTransactionType aTransactionType, uint aSessionHandle, DaAddressSpaceElement anElement,
            int aPropertyId, uint aRequestHandle)
            : base(aTransactionType, aSessionHandle, anElement, aPropertyId, aRequestHandle)
        {
        }
    }
}
