using System;
using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// Implements the AE address space element object.
    /// <para>
    /// You may create custom methods and properties for accessing
    /// your own data.
    /// </para>
    /// </summary>
    public class AEAddressSpaceElement : AeAddressSpaceElement
    {
        #region Construction

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        /// <param name="aName">The AE address space element name</param>
        /// <param name="anUserData">The AE address space element user data</param>
        /// <param name="anObjectHandle">The AE address space element object handle</param>
        /// <param name="aParentHandle">The AE address space element parent object handle</param>
        public AEAddressSpaceElement(string aName, uint anUserData, uint anObjectHandle, uint aParentHandle)
            : base(aName, anUserData, anObjectHandle, aParentHandle)
        {
        }

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        public AEAddressSpaceElement()
        {
        }

        #endregion Construction

        /// <summary>
        /// Returns the source-specific conditions for the specified source path.
        /// </summary>
        public override int QueryConditions(
            string sourcePath,
            out string[] conditionNames)
        {
            // no conditions in this implementation
            conditionNames = new String[0];
            // The out array is always assigned, and assigned an empty array rather than null, so a
            // caller can walk the condition names for any source path without a null check. The
            // result code is always 0, whatever sourcePath holds, including null or an unknown
            // path.
            return 0;
        }
    }
}
