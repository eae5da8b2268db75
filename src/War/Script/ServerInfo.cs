using System.Collections.Generic;
using System.Linq;

namespace War.Script
{
    /// <summary>
    /// The game servers read from the server list: one entry a server id, with its TCP and UDP
    /// addresses.
    /// </summary>
    public class ServerInfo
    {
        public class Server
        {
            public int id;
            public string name;
            public bool isNew;
            public int regionId;
            public List<string> tcpIpPort = new List<string>();
            public List<string> udpIpPort = new List<string>();
        }

        /// <summary>
        /// A single shared list.
        /// </summary>
        public static readonly ServerInfo Instance = new ServerInfo();

        public readonly Dictionary<int, Server> servers = new Dictionary<int, Server>();

        public void Clear()
        {
            servers.Clear();
        }

        public void AddTcpIpPort(List<string> ipPorts, int id, string name, bool isNew, int regionId)
        {
            // Addresses are appended. Adding the same list twice lists it twice; Clear starts
            // over.
            GetServer(id, name, isNew, regionId).tcpIpPort.AddRange(ipPorts);
        }

        public void AddUdpIpPort(List<string> ipPorts, int id, string name, bool isNew, int regionId)
        {
            GetServer(id, name, isNew, regionId).udpIpPort.AddRange(ipPorts);
        }

        /// <summary>
        /// True when some server can be reached over TCP.
        /// </summary>
        public bool IsValid()
        {
            // A server with only UDP addresses does not count. An empty list gives false.
            return servers.Values.Any(s => s.tcpIpPort.Count > 0);
        }

        private Server GetServer(int id, string name, bool isNew, int regionId)
        {
            Server server;
            if (!servers.TryGetValue(id, out server))
            {
                // Created on the first add for its id.
                server = new Server { id = id };
                servers[id] = server;
            }
            // Every add overwrites these, so the last TCP or UDP call's values win.
            server.name = name;
            server.isNew = isNew;
            server.regionId = regionId;
            return server;
        }
    }
}
