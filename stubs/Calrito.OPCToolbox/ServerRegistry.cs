// Stand-in for what makes OPC DA servers reachable on this machine (COM class registration, the OPC server
// enumerator, DCOM): a process-wide registry of DA servers by URL, each an address space with the creator that
// makes its transactions and sessions. Started toolkit servers register here, and so do the remote servers of
// SimulatedOpcServers.xml on first use; a test may register one as a remote host.
using System;
using System.Collections.Generic;
using System.Linq;
using Calrito.OPCToolbox.Server;

namespace Calrito.OPCToolbox
{
    public static class ServerRegistry
    {
        private static readonly Dictionary<string, DaServerHost> Servers =
            new Dictionary<string, DaServerHost>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string url, string description, Creator creator, DaAddressSpaceRoot root)
        {
            lock (Servers)
                Servers[url] = new DaServerHost(url, description, creator, root);
        }

        /// <summary>Removes the server; its connected client sessions get a shutdown request and are disconnected.</summary>
        public static void Unregister(string url)
        {
            DaServerHost host;
            lock (Servers)
            {
                if (!Servers.TryGetValue(url, out host))
                    return;
                Servers.Remove(url);
            }
            foreach (var session in host.Sessions.ToArray())
                session.Shutdown("Server shut down");
        }

        internal static DaServerHost Find(string url)
        {
            SimulatedServers.EnsureRegistered();
            DaServerHost host;
            lock (Servers)
                return url != null && Servers.TryGetValue(url, out host) ? host : null;
        }

        internal static DaServerHost[] All()
        {
            SimulatedServers.EnsureRegistered();
            lock (Servers)
                return Servers.Values.ToArray();
        }
    }

    internal class DaServerHost
    {
        private static uint _lastHandle;

        public DaServerHost(string url, string description, Creator creator, DaAddressSpaceRoot root)
        {
            Url = url;
            Description = description;
            Creator = creator;
            Root = root;
        }

        public string Url { get; private set; }
        public string Description { get; private set; }
        public Creator Creator { get; private set; }
        public DaAddressSpaceRoot Root { get; private set; }
        public List<Client.DaSession> Sessions { get; } = new List<Client.DaSession>();

        public Server.DaSession Open(Client.DaSession client)
        {
            Sessions.Add(client);
            return Creator.CreateSession(EnumSessionType.DA, ++_lastHandle);
        }

        public void Close(Client.DaSession client, Server.DaSession session)
        {
            Sessions.Remove(client);
            session.Disconnected();
        }

        /// <summary>The element with this item id; the root for an empty one.</summary>
        public AddressSpaceElement Find(string itemId)
        {
            return string.IsNullOrEmpty(itemId) ? Root : Find(Root, itemId);
        }

        private static AddressSpaceElement Find(AddressSpaceElement parent, string itemId)
        {
            foreach (var child in parent.GetChildren())
            {
                var found = (child as DaAddressSpaceElement)?.ItemId == itemId ? child : Find(child, itemId);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Reads from the device: the creator's requests in one transaction, handled by the application.</summary>
        public DaRequest[] Read(Server.DaSession session, DaAddressSpaceElement[] elements)
        {
            var requests = elements
                .Select(e => Creator.CreateRequest(EnumTransactionType.READ, session.Handle, e, 0, ++_lastHandle))
                .ToArray();
            Creator.CreateTransaction(EnumTransactionType.READ, requests, session.Handle).HandleReadRequests();
            return requests;
        }
    }
}
