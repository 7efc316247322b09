/*
 * Decides whether custom spell visuals may be shared in a multiplayer session, and carries those
 * visuals between peers. A client sends Hello to the server every 2 seconds, and the server
 * answers with a Policy that carries its own toggle. Allowed then needs that policy to come from
 * the current server peer and to be under 10 seconds old. A published visual goes from the client
 * to the server, which validates it, rate-limits it, checks its distance, drops duplicates, relays
 * it to the other peers that sent Hello and presents it locally. Tick must run regularly because
 * it resets all state when the ZNet instance changes and raises PermissionChanged on each
 * transition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UniversalWand.Core;
using UnityEngine;

namespace UniversalWand.Custom
{
    sealed class CustomSpellNetwork : IDisposable
    {
        /// <summary>
        /// Every package starts with the Protocol int followed by one of the Hello, Policy or
        /// Visual operation codes.
        /// </summary>
        const int Protocol = 1, Hello = 1, Policy = 2, Visual = 3;
        readonly ConfigEntry<CustomSpellToggle> _setting;
        readonly CustomRPC _rpc;
        readonly Action<string> _log;
        /// <summary>
        /// Used only on the server: the peers that sent Hello, with their last Hello time and their
        /// message-rate window.
        /// </summary>
        readonly Dictionary<long, PeerState> _peers = new Dictionary<long, PeerState>();
        /// <summary>
        /// Duplicate-suppression keys, with a queue that keeps insertion order so the oldest key is
        /// evicted first.
        /// </summary>
        readonly HashSet<string> _seen = new HashSet<string>(); readonly Queue<string> _seenOrder = new Queue<string>();
        /// <summary>
        /// _lastPolicy starts at -100 so the 10-second freshness test in Allowed fails until a real
        /// Policy arrives.
        /// </summary>
        ZNet _world; long _serverUid; float _nextHello, _lastPolicy = -100f;
        bool _serverOn, _confirmed, _lastLocalOn, _lastAllowed, _disposed, _failed;
        internal int Session { get; private set; }
        internal event Action<bool> PermissionChanged;
        internal event Action WorldChanged;
        internal event Action<CustomSpellVisual, Player> VisualReceived;

        internal CustomSpellNetwork(ConfigEntry<CustomSpellToggle> setting, Action<string> log)
        {
            _setting = setting; _log = log;
            // Registers one RPC name with separate handlers, ReceiveServer for packages the server
            // gets and ReceiveClient for packages a client gets.
            _rpc = NetworkManager.Instance.AddRPC("UniversalWand.Custom.v1", ReceiveServer, ReceiveClient);
        }

        /// <summary>
        /// Hands CustomSpellCatalog.Effective six inputs: whether a scene is loaded, whether this
        /// is the server, whether the local toggle is On, whether the current server confirmed,
        /// whether the server's toggle is On, and whether the policy is fresh.
        /// </summary>
        internal bool Allowed => !_disposed && !_failed && CustomSpellCatalog.Effective(ZNet.instance != null && ZNetScene.instance != null,
            ZNet.instance != null && ZNet.instance.IsServer(), _setting.Value == CustomSpellToggle.On,
            _confirmed && ServerMatches(), _serverOn, Time.unscaledTime - _lastPolicy < 10f);

        /// <summary>
        /// A policy counts only if it came from the peer that is the server right now.
        /// </summary>
        bool ServerMatches()
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            return peer != null && peer.m_uid == _serverUid;
        }
        internal void Tick()
        {
            if (_disposed) return;
            // A new or missing ZNet means a different world, so all peer, confirmation and dedup
            // state is dropped and Session advances.
            if (_world != ZNet.instance)
            {
                _world = ZNet.instance; Session++; _serverUid = 0; _confirmed = false; _serverOn = false; _lastPolicy = -100f; _nextHello = 0f;
                _peers.Clear(); _seen.Clear(); _seenOrder.Clear(); WorldChanged?.Invoke();
            }
            if (_world != null)
            {
                bool enabled = _setting.Value == CustomSpellToggle.On;
                if (_world.IsServer())
                {
                    // The key lists are copied before the loops because the removal loop below
                    // changes _peers while iterating.
                    if (enabled != _lastLocalOn) foreach (var id in new List<long>(_peers.Keys)) SendPolicy(id);
                    // Each client sends Hello every 2 seconds, so a connected client refreshes
                    // well within the 15-second timeout.
                    foreach (var id in new List<long>(_peers.Keys)) if (_world.GetPeer(id) == null || Time.unscaledTime - _peers[id].LastHello > 15f) _peers.Remove(id);
                }
                else
                {
                    var server = _world.GetServerPeer();
                    // When the server peer changes, confirmation is cleared so the next Hello goes
                    // out at once.
                    if (server == null || server.m_uid != _serverUid) { _serverUid = server != null ? server.m_uid : 0; _confirmed = false; _lastPolicy = -100f; _nextHello = 0f; }
                    if (server != null && ModCompatibility.IsModuleOnServer("com.universalwand.valheim") && Time.unscaledTime >= _nextHello) { _rpc.SendPackage(server.m_uid, Header(Hello)); _nextHello = Time.unscaledTime + 2f; }
                }
                _lastLocalOn = enabled;
            }
            // FailClosed lasts only until the next Tick clears this flag.
            _failed = false;
            bool allowed = Allowed;
            // Session also advances when permission turns off, so a change to off bumps Session in
            // addition to raising the event.
            if (_lastAllowed != allowed) { _lastAllowed = allowed; if (!allowed) Session++; PermissionChanged?.Invoke(allowed); _log?.Invoke("Custom Added Spells: " + (allowed ? "On" : "Off") + (_world != null && !_world.IsServer() ? " (controlled by the server; Off until support is confirmed)." : ".")); }
        }

        static ZPackage Header(int operation) { var p = new ZPackage(); p.Write(Protocol); p.Write(operation); return p; }
        /// <summary>
        /// The policy bool is the server's own local toggle.
        /// </summary>
        void SendPolicy(long uid) { if (_world == null || _world.GetPeer(uid) == null) return; var p = Header(Policy); p.Write(_setting.Value == CustomSpellToggle.On); _rpc.SendPackage(uid, p); }
        IEnumerator ReceiveServer(long sender, ZPackage package)
        {
            if (_disposed || ZNet.instance == null || !ZNet.instance.IsServer()) yield break;
            try
            {
                // Packages over 1024 bytes, or with another protocol number, are dropped before
                // any further read.
                if (package == null || package.Size() > 1024 || package.ReadInt() != Protocol) yield break;
                var peer = ZNet.instance.GetPeer(sender); if (peer == null) yield break;
                int op = package.ReadInt();
                // Hello registers or refreshes the sender, then answers it with the current
                // policy.
                if (op == Hello) { if (!_peers.TryGetValue(sender, out var state)) _peers[sender] = state = new PeerState(); state.LastHello = Time.unscaledTime; SendPolicy(sender); }
                else if (op == Visual && Allowed && _peers.ContainsKey(sender))
                {
                    // This is a one-second window. The 49th message inside the same window is
                    // dropped, and so is any message after it. The counter rises even for dropped
                    // messages, and it resets once more than 1 s has passed since the window
                    // opened.
                    var state = _peers[sender]; if (Time.unscaledTime - state.Window > 1f) { state.Window = Time.unscaledTime; state.Messages = 0; } if (++state.Messages > 48) yield break;
                    var visual = ReadVisual(package);
                    // 62500 is 250 squared, so the origin must lie within 250 units of the
                    // sender's reference position.
                    if (!Validate(visual) || (visual.Origin - peer.m_refPos).sqrMagnitude > 62500f || !Remember(sender, visual)) yield break;
                    // The server relays with the sender's own character ID instead of trusting a
                    // caster ID from the package.
                    Relay(sender, peer.m_characterID, visual); Present(peer.m_characterID, visual);
                }
            }
            catch (Exception exception) { _log?.Invoke("Ignored invalid custom-spell message: " + exception.GetType().Name); }
        }
        IEnumerator ReceiveClient(long sender, ZPackage package)
        {
            if (_disposed || ZNet.instance == null || ZNet.instance.IsServer()) yield break;
            try
            {
                var server = ZNet.instance.GetServerPeer();
                // Only packages from the current server peer are read.
                if (server == null || sender != server.m_uid || package == null || package.Size() > 1024 || package.ReadInt() != Protocol) yield break;
                int op = package.ReadInt();
                if (op == Policy) { _serverUid = sender; _serverOn = package.ReadBool(); _confirmed = true; _lastPolicy = Time.unscaledTime; }
                else if (op == Visual && Allowed)
                {
                    // The server prepends the origin peer and the caster to every relayed visual,
                    // and this read order must match Relay.
                    long peer = package.ReadLong(); ZDOID caster = package.ReadZDOID(); var visual = ReadVisual(package);
                    if (Validate(visual) && Remember(peer, visual)) Present(caster, visual);
                }
            }
            catch (Exception exception) { _log?.Invoke("Ignored invalid custom-spell message: " + exception.GetType().Name); }
        }
        /// <summary>
        /// On the server, the cast is relayed straight to the clients. On a client, it goes to the
        /// server without a peer or caster, because the server fills both in.
        /// </summary>
        internal void Publish(Player caster, CustomSpellVisual visual)
        {
            if (!Allowed || caster == null || !Validate(visual)) return;
            if (ZNet.instance.IsServer()) { Relay(ZNet.GetUID(), caster.GetZDOID(), visual); return; }
            var server = ZNet.instance.GetServerPeer(); if (server == null) return;
            var p = Header(Visual); WriteVisual(p, visual); _rpc.SendPackage(server.m_uid, p);
        }
        /// <summary>
        /// Skips the origin peer so a caster never receives its own visual back.
        /// </summary>
        void Relay(long originPeer, ZDOID caster, CustomSpellVisual visual)
        {
            foreach (var uid in _peers.Keys)
                if (uid != originPeer && ZNet.instance.GetPeer(uid) != null)
                { var p = Header(Visual); p.Write(originPeer); p.Write(caster); WriteVisual(p, visual); _rpc.SendPackage(uid, p); }
        }
        /// <summary>
        /// Skips headless instances. It also skips the local player, whose own cast is drawn where
        /// it is made.
        /// </summary>
        void Present(ZDOID casterId, CustomSpellVisual visual)
        {
            if (GUIManager.IsHeadless() || ZNetScene.instance == null) return;
            var instance = ZNetScene.instance.FindInstance(casterId); var player = instance != null ? instance.GetComponent<Player>() : null;
            if (player != null && player != Player.m_localPlayer) VisualReceived?.Invoke(visual, player);
        }
        /// <summary>
        /// The key joins peer, kind and cast ID. For example, peer 7, kind value 3 and cast 12 give
        /// "7:3:12". Once more than 4096 keys are held, the oldest are forgotten.
        /// </summary>
        bool Remember(long peer, CustomSpellVisual visual)
        {
            string id = peer + ":" + (int)visual.Kind + ":" + visual.CastId;
            if (!_seen.Add(id)) return false;
            _seenOrder.Enqueue(id);
            while (_seenOrder.Count > 4096) _seen.Remove(_seenOrder.Dequeue());
            return true;
        }
        /// <summary>
        /// Kinds are bounded to the LightThrown..TelekinesisRelease range, and five kinds inside
        /// that range are rejected. Duration must be within 0–35, magnitude within 0–1000,
        /// direction length at most 100, and variant within 0–3.
        /// </summary>
        internal static bool Validate(CustomSpellVisual v)
        {
            return v != null && v.CastId > 0 && v.Kind >= CustomVisualKind.LightThrown && v.Kind <= CustomVisualKind.TelekinesisRelease && v.Kind != CustomVisualKind.ForwardShield &&
                v.Kind != CustomVisualKind.ForwardShieldOff && v.Kind != CustomVisualKind.LightningStrike &&
                v.Kind != CustomVisualKind.SpiritOrbLaunch && v.Kind != CustomVisualKind.SpiritOrbImpact &&
                CustomSpellUtility.Finite(v.Origin) && CustomSpellUtility.Finite(v.Direction) &&
                CustomSpellUtility.Finite(v.Target) && CustomSpellUtility.Finite(v.Duration) &&
                v.Duration >= 0 && v.Duration <= 35 && CustomSpellUtility.Finite(v.Magnitude) && v.Magnitude >= 0 && v.Magnitude <= 1000 &&
                v.Direction.sqrMagnitude <= 100 * 100 && v.Variant >= 0 && v.Variant <= 3;
        }
        /// <summary>
        /// Turns permission off at once and clears confirmation, so a fresh Policy is needed after
        /// the next Tick.
        /// </summary>
        internal void FailClosed()
        {
            _failed = true; _confirmed = false; _serverOn = false; _lastPolicy = -100f; Session++;
            PermissionChanged?.Invoke(false);
        }
        /// <summary>
        /// The field order here must match ReadVisual exactly.
        /// </summary>
        static void WriteVisual(ZPackage p, CustomSpellVisual v) { p.Write((int)v.Kind); p.Write(v.CastId); p.Write(v.Origin); p.Write(v.Direction); p.Write(v.Target); p.Write(v.Duration); p.Write(v.Magnitude); p.Write(v.Variant); }
        static CustomSpellVisual ReadVisual(ZPackage p) { return new CustomSpellVisual { Kind = (CustomVisualKind)p.ReadInt(), CastId = p.ReadInt(), Origin = p.ReadVector3(), Direction = p.ReadVector3(), Target = p.ReadVector3(), Duration = p.ReadSingle(), Magnitude = p.ReadSingle(), Variant = p.ReadInt() }; }

        /// <summary>
        /// Setting the disposed flag makes Tick, both receive handlers and Allowed refuse all
        /// further work.
        /// </summary>
        public void Dispose() { _disposed = true; Session++; _peers.Clear(); _seen.Clear(); _seenOrder.Clear(); }
        sealed class PeerState { internal float LastHello, Window; internal int Messages; }
    }
}
