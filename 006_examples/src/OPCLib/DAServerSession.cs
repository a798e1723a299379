using System.Threading;
using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// Session of a client connected to the DA server; counts the connected clients.
    /// </summary>
    public class DAServerSession : DaSession
    {
        private static int _clientCount;

        public static int ClientCount
        {
            get { return _clientCount; }
        }

        public DAServerSession(EnumSessionType aType, uint aHandle)
            : base(aType, aHandle)
        {
            // Interlocked keeps the count exact when sessions are created and disconnected on
            // different threads.
            Interlocked.Increment(ref _clientCount);
        }

        public override void Disconnected()
        {
            // The count is raised once per session, so it only stays right if Disconnected runs
            // once per session.
            Interlocked.Decrement(ref _clientCount);
        }
    }
}
