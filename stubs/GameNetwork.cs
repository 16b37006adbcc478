// Stand-in for the game's network layer, all in one process: ZNet, routed RPCs that are recorded
// for the host to deliver, packages that really serialize, ZDOs and net views. No sockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRpc { }

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Set by the host before the ZNet is created: this process runs the server.</summary>
    public static bool m_isServer = true;
    private static readonly long s_uid = 1L;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    /// <summary>
    /// Always 1 in this stub, where the game's ZNet gives each session its own id, so every view
    /// and peer here shares one uid.
    /// </summary>
    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;

    /// <summary>The handshake of a new peer: the package holds its uid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer())
            m_peers.Add(new ZNetPeer { m_rpc = rpc, m_uid = pkg.ReadLong() });
    }

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>On a client, the uid of the server's peer; set by the host.</summary>
    public long m_serverPeerID;
    /// <summary>Every outgoing call, with its target (0 is everybody).</summary>
    public readonly List<(long target, string method, object[] parameters)> m_sent = new List<(long, string, object[])>();
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public long GetServerPeerID() => ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.GetUID() : m_serverPeerID;

    /// <summary>
    /// Only records the call for the host to deliver, unlike the game's ZRoutedRpc, which sends it
    /// and also runs the local handler when the target is this peer or everybody.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        m_sent.Add((targetPeerID, methodName, parameters));

    /// <summary>
    /// The host delivers a call to the registered handler as from the given sender; packages
    /// arrive as fresh copies, as they would off the wire.
    /// </summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName, out Delegate f))
            return;
        object[] args = new object[] { sender }
            .Concat(parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p)).ToArray();
        f.DynamicInvoke(args);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(bool v) => m_writer.Write(v);
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

public readonly record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly string s_fuel = "fuel";
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;

    private T Get<T>(string key, T defaultValue) => m_values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
    public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
    public string GetString(string key, string defaultValue = "") => Get(key, defaultValue);

    public void Set(string key, bool value) => m_values[key] = value;
    public void Set(string key, int value) => m_values[key] = value;
    public void Set(string key, long value) => m_values[key] = value;
    public void Set(string key, float value) => m_values[key] = value;
    public void Set(string key, string value) => m_values[key] = value;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while prefabs are instantiated without a network object.</summary>
    public static bool m_forceDisableInit;
    private static uint s_nextId;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit)
            return;
        m_zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++s_nextId) };
        m_zdo.SetOwner(ZNet.GetUID());
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Runs the handler registered on this view, as from this process.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // Runs the handler here at once, as from this process, where the game's ZNetView routes
        // the call to the object's owner.
        if (m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject FindInstance(ZDOID id) =>
        UnityEngine.Object.FindObjectsOfType<ZNetView>().FirstOrDefault(v => v.IsValid() && v.GetZDO().m_uid == id)?.gameObject;
}
