// Stand-in for Jotunn's custom RPCs. A package sent to a peer runs that peer's receive handler (the server's
// for a package to the server, a client's for a package to a client) with that peer's world current, as the
// network would deliver it. Handlers registered without a world belong to the process's own world.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive, ZNet world)
        {
            Name = name;
            ServerReceive = serverReceive;
            ClientReceive = clientReceive;
            World = world;
        }

        public string Name { get; }
        internal CoroutineHandler ServerReceive { get; }
        internal CoroutineHandler ClientReceive { get; }
        internal ZNet World { get; }

        public void SendPackage(long target, ZPackage package)
        {
            ZNet sender = ZNet.instance;
            ZNet receiver = Jotunn.Managers.NetworkManager.Instance.FindWorld(target);
            if (sender == null || receiver == null || receiver.GetPeer(sender.m_uid) == null) return;
            CustomRPC handler = Jotunn.Managers.NetworkManager.Instance.Find(Name, receiver);
            if (handler == null) return;
            var copy = new ZPackage(package.GetArray());
            ZNet.RunAs(receiver, () =>
            {
                IEnumerator routine = receiver.IsServer() ? handler.ServerReceive(sender.m_uid, copy) : handler.ClientReceive(sender.m_uid, copy);
                while (routine != null && routine.MoveNext())
                {
                }
                return true;
            });
        }
    }
}

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        private readonly List<CustomRPC> m_rpcs = new List<CustomRPC>();
        private readonly List<ZNet> m_worlds = new List<ZNet>();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive, m_worlds.Contains(ZNet.instance) ? ZNet.instance : null);
            m_rpcs.Add(rpc);
            return rpc;
        }

        /// <summary>Makes a world (another peer's ZNet in this process) reachable; RPCs added while it is current belong to it.</summary>
        public void AddWorld(ZNet world) => m_worlds.Add(world);

        public void Reset()
        {
            m_rpcs.Clear();
            m_worlds.Clear();
        }

        internal ZNet FindWorld(long uid)
            => m_worlds.FirstOrDefault(world => world != null && world.m_uid == uid);

        internal CustomRPC Find(string name, ZNet world)
            => m_rpcs.LastOrDefault(rpc => rpc.Name == name && rpc.World == world)
                ?? m_rpcs.LastOrDefault(rpc => rpc.Name == name && rpc.World == null);
    }
}
