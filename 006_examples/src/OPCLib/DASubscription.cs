namespace SolreZo.OPCLib
{
    using Calrito.OPCToolbox.Client;

    /// <summary>
    /// DA subscription of a client session
    /// </summary>
    public class DASubscription : DaSubscription
    {
        public DASubscription(uint updateRate, DAClientSession parentSession) : base(updateRate, parentSession)
        {
        }
    }
}
