namespace SolreZo.OPCLib
{
    using System;

    using Calrito.OPCToolbox;
    using Calrito.OPCToolbox.Client;

    /// <summary>
    /// DA Item sample
    /// </summary>
    internal class DAItem : DaItem
    {
        //============================================================================
        // Construction / Destruction

        //------------------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        public DAItem(string itemId, DaSubscription parentSubscription) : base(itemId, parentSubscription)
        {
            this.ValueChanged += HandleValueChanged;
            this.StateChangeCompleted += HandleStateChanged;
            this.PerformStateTransitionCompleted += HandlePerformStateTransition;
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Client sample event handler for state change events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="state">The state.</param>
        public static void HandleStateChanged(ObjectSpaceElement sender, EnumObjectState state)
        {}

        //------------------------------------------------------------------------------------
        /// <summary>
        /// Client sample event handler for value change events.
        /// </summary>
        /// <param name="aDaItem">The da item.</param>
        /// <param name="aValue">A value.</param>
        public static void HandleValueChanged(DaItem aDaItem, ValueQT aValue)
        {}

        //------------------------------------------------------------------------------
        /// <summary>
        /// Client sample event handler for completion events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="executionContext">The execution context.</param>
        /// <param name="result">The result.</param>
        public static void HandlePerformStateTransition(
            ObjectSpaceElement sender,
            UInt32 executionContext,
            Int32 result)
        {
            ResultCode.SUCCEEDED(result);
        }
    }
}
