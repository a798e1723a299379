using System.Linq;
using Calrito.OPCToolbox;
using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// A client's reads or writes, handed on to the active DA server.
    /// </summary>
    public class DATransaction : DaTransaction
    {
        public DATransaction(EnumTransactionType aTransactionType, DaRequest[] aRequestList, uint aSessionKey)
            : base(aTransactionType, aRequestList, aSessionKey)
        {
        }

        /// <summary>
        /// Asks the server to read the items from their source and answers with their last values.
        /// </summary>
        public override int HandleReadRequests()
        {
            // With no active server the source is not asked, and the base call still answers with
            // the values already held.
            GlobalDA.ActiveDAServer?.HandleReadRequests(Requests.Select(r => r.AddressSpaceElement.ItemId).ToList());
            return base.HandleReadRequests();
        }

        /// <summary>
        /// Hands the written values on to the server.
        /// </summary>
        public override int HandleWriteRequests()
        {
            DAServer server = GlobalDA.ActiveDAServer;
            if (server == null)
            {
                // Without a server the whole transaction fails and no request gets its own result.
                return (int)EnumResultCode.E_FAIL;
            }

            foreach (DaRequest request in Requests)
            {
                server.HandleWriteRequest(request.AddressSpaceElement.ItemId, request.Value.Data);
                // A request is marked S_OK as soon as it has been handed on; the server's handling
                // sets no result here.
                request.Result = (int)EnumResultCode.S_OK;
            }
            return (int)EnumResultCode.S_OK;
        }
    }
}
