// Stand-in for Valheim's network layer (assembly_valheim): ZNet with its peers, ZNetScene, ZNetView, ZDO,
// ZDOID and ZPackage, plus ZInput's buttons. Several worlds can live in one process (a server and its
// clients); each is a ZNet, and ZNet.instance is the one whose code is running.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private int m_prefab;
    private long m_owner;

    public ZDO(long owner, int prefab)
    {
        m_uid = new ZDOID(owner, ++s_nextId);
        m_owner = owner;
        m_prefab = prefab;
    }

    public ZDOID m_uid { get; }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(string name, int value) => m_ints[name] = value;
    public void Set(string name, long value) => m_longs[name] = value;
    public void Set(string name, float value) => m_floats[name] = value;
    public void Set(string name, string value) => m_strings[name] = value;
    public void Set(string name, bool value) => m_ints[name] = value ? 1 : 0;

    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out int value) ? value : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name, out long value) ? value : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out float value) ? value : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    public bool m_server;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; internal set; }

    public long m_uid = 1L;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    // Several peers can run in one process: each world keeps its own local player while another runs.
    internal Player m_localPlayerOfWorld;

    /// <summary>Runs code as the given peer's process would: its world and its local player current.</summary>
    internal static T RunAs<T>(ZNet world, Func<T> action)
    {
        ZNet current = instance;
        Player player = Player.m_localPlayer;
        if (current != null) current.m_localPlayerOfWorld = player;
        instance = world;
        Player.m_localPlayer = world != null ? world.m_localPlayerOfWorld : null;
        try
        {
            return action();
        }
        finally
        {
            if (world != null) world.m_localPlayerOfWorld = Player.m_localPlayer;
            instance = current;
            Player.m_localPlayer = player;
        }
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static long GetUID() => instance != null ? instance.m_uid : 0L;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(peer => peer.m_server);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    /// <summary>
    /// GetTimeSeconds returns Unity's Time.time in this stub; Valheim's ZNet returns its network
    /// time, which clients keep in step with the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_prefabs.LastOrDefault(prefab => prefab.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo.m_uid);
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null) return;
        m_zdo = new ZDO(ZNet.GetUID(), GetPrefabName().GetStableHashCode());
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());

    // Another peer's copy of an object shares the owner's ZDO (as the network would keep it in sync).
    public void SetZDO(ZDO zdo)
    {
        m_zdo = zdo;
        if (zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
}

public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();

    /// <summary>
    /// In this stub a button counts as held only while SetButton(name, true) is in effect;
    /// Valheim's ZInput reads the keyboard keys and gamepad buttons bound to the name.
    /// </summary>
    public static bool GetButton(string name) => s_held.Contains(name);

    public static void SetButton(string name, bool held)
    {
        if (held) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static void Reset() => s_held.Clear();
}
