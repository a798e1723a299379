using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// Factory the toolkit uses for every server object. DAServer casts
    /// Application.Instance.Creator back to this type, so any replacement must derive from it.
    /// </summary>
    public class DAServerCreator : Creator
    {
        #region ICreator Members

        /// <summary>
        /// Vendor creation method for internal DaAdressSpaceElements.
        /// <para>
        /// Will be called by the toolkit when it needs to instantiate
        /// internal address space elements during import or export.
        /// </para>
        /// </summary>
        /// <param name="anItemId">Item Id</param>
        /// <param name="aName">Item name</param>
        /// <param name="anUserData">User data</param>
        /// <param name="anObjectHandle">Element object handle</param>
        /// <param name="aParentHandle">Parent object handle</param>
        /// <returns>new instance</returns>
        public override DaAddressSpaceElement CreateInternalDaAddressSpaceElement(string anItemId, string aName,
            uint anUserData, uint anObjectHandle, uint aParentHandle)
        {
            // Elements the toolkit builds on import also become DAAddressSpaceElement, so their
            // monitoring changes reach the active DA server too.
            return new DAAddressSpaceElement(anItemId, aName, anUserData, anObjectHandle, aParentHandle);
        }

        /// <summary>
        /// Vendor creation method for the DA address space.
        /// <para>
        /// Will be called by the toolkit when it needs to instantiate
        /// the DA address space elements during import or export.
        /// </para>
        /// </summary>
        /// <returns>new instance</returns>
        public override DaAddressSpaceRoot CreateDaAddressSpaceRoot()
        {
            return new DAAddressSpaceRoot();
        }

        /// <summary>
        /// Vendor creation method for new DA transaction.
        /// <para>
        /// Will be called by the toolkit when it needs to instantiate
        /// a new outgoing request.
        /// </para>
        /// </summary>
        /// <param name="transactionType">The transaction type</param>
        /// <param name="requestList">The request list</param>
        /// <param name="sessionKey">The session key</param>
        /// <returns>new instance</returns>
        public override DaTransaction CreateTransaction(EnumTransactionType transactionType,
            DaRequest[] requestList, uint sessionKey)
        {
            // Every DA transaction the toolkit starts is a DATransaction built with the request
            // list it supplies.
            return new DATransaction(transactionType, requestList, sessionKey);
        }

        /// <summary>
        /// Vendor creation method for new DA request.
        /// <para>
        /// Will be called by the toolkit when it needs to instantiate
        /// a new incoming request.
        /// </para>
        /// </summary>
        ///  <param name="aTransactionType">The transaction type</param>
        ///  <param name="aSessionHandle">The session handle</param>
        ///  <param name="anElement">The address space element</param>
        ///  <param name="aPropertyId">The property id</param>
        ///  <param name="aRequestHandle">The request handle</param>
        /// <returns>new instance</returns>
        public override DaRequest CreateRequest(EnumTransactionType aTransactionType,
            uint aSessionHandle, DaAddressSpaceElement anElement, int aPropertyId, uint aRequestHandle)
        {
            // Each incoming item request is wrapped as a DARequest, with all arguments passed
            // through unchanged.
            return new DARequest(aTransactionType, aSessionHandle, anElement, aPropertyId, aRequestHandle);
        }

        /// <summary>
        /// Vendor creation method for web templates.
        /// <para>
        /// Will be called by the toolkit when it needs to instantiate
        /// a new web template.
        /// </para>
        /// </summary>
        /// <returns>new instance</returns>
        public override WebTemplate CreateWebTemplate()
        {
            return new DAWebTemplate();
        }

        /// <summary>
        /// Creation method for the application's own DA address space elements.
        /// </summary>
        /// <returns>new instance</returns>
        public virtual DAAddressSpaceElement CreateMyDaAddressSpaceElement()
        {
            // Used by DAServer.AddNode. The element starts without an ItemId or Name, and the
            // caller sets both.
            return new DAAddressSpaceElement();
        }

        #endregion ICreator Members

        public override DaSession CreateSession(EnumSessionType aType, uint aHandle)
        {
            // Every client session is a DAServerSession; DAServer reads its ClientCount as the
            // number of connected clients.
            return new DAServerSession(aType, aHandle);
        }

        public override AeAddressSpaceElement CreateAeAddressSpaceElement()
        {
            // BuildAEAddressSpace gets its single event element from here.
            return new AEAddressSpaceElement();
        }
    }
}
