// Stand-in for the game Valheim's networking classes (ZPackage, ZDOID, ZDO, ZDOMan, ZNetView,
// ZRoutedRpc, ZNet, ZNetPeer, ZNetScene), written from this plug-in's calls; not the real game.
// This process is a hosting server with a local player. Every ZDO of the world lives in the one
// ZDOMan here. Other peers exist only as entries a run adds to ZNet.m_peers: routed calls for
// them are kept in ZRoutedRpc.Sent, and ZRoutedRpc.Deliver hands a call from one of them to the
// handlers registered here.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

/// <summary>A binary buffer: values are read back in the order they were written.</summary>
public class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        writer.Write(data);
        stream.Position = 0;
    }

    public void Write(int data) => writer.Write(data);
    public void Write(uint data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(ulong data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(double data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(byte data) => writer.Write(data);
    public void Write(string data) => writer.Write(data ?? "");
    public void Write(byte[] array) { writer.Write(array.Length); writer.Write(array); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public ulong ReadULong() => reader.ReadUInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray()
    {
        int length = reader.ReadInt32();
        if (length < 0 || length > stream.Length - stream.Position) throw new EndOfStreamException("Byte array longer than the package");
        return reader.ReadBytes(length);
    }
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    /// <summary>The whole buffer, whatever the read position.</summary>
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public int Size() { writer.Flush(); return (int)stream.Length; }
    public void SetPos(int pos) { writer.Flush(); stream.Position = pos; }
    public void Clear() { writer.Flush(); stream.SetLength(0); }

    /// <summary>Writes an RPC argument by its type, as a routed call packages its arguments.</summary>
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case ZPackage v: Write(v); break;
            default: throw new ArgumentException("Unsupported RPC argument type: " + (value?.GetType().Name ?? "null"));
        }
    }

    /// <summary>Reads an RPC argument of the handler's parameter type.</summary>
    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Unsupported RPC parameter type: " + type.Name);
    }
}

/// <summary>The id of a ZDO: the uid of the peer that created it and a running number.</summary>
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
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>
/// The networked record of one object: prefab, position, rotation, owner and typed values by key.
/// A string key is the same key as its GetStableHashCode(). Bools are kept as ints (1/0).
/// </summary>
public class ZDO
{
    public ZDOID m_uid;
    readonly ZDOMan man;
    readonly Dictionary<Type, Dictionary<int, object>> values = new Dictionary<Type, Dictionary<int, object>>();
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    int prefab;
    long owner;
    internal bool destroyed;

    internal ZDO(ZDOMan man, ZDOID id, Vector3 position)
    {
        this.man = man;
        m_uid = id;
        this.position = position;
    }

    /// <summary>Counts every change of a value.</summary>
    public uint DataRevision { get; private set; }

    public bool IsValid() => !destroyed;

    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public int GetPrefab() => prefab;
    public void SetPrefab(int prefab) => this.prefab = prefab;

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner != 0L && owner == man.GetSessionID();

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] bytes) => Put(hash, bytes);
    public void Set(int hash, ZDOID id) => Put(hash, id);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);

    T Get<T>(int hash, T defaultValue)
        => values.TryGetValue(typeof(T), out var table) && table.TryGetValue(hash, out var value) ? (T)value : defaultValue;

    void Put<T>(int hash, T value)
    {
        if (!values.TryGetValue(typeof(T), out var table)) values[typeof(T)] = table = new Dictionary<int, object>();
        table[hash] = value;
        DataRevision++;
    }

    public override string ToString() => "ZDO " + m_uid;
}

/// <summary>All ZDOs of this world, by id. The session id is this peer's uid.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint nextID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        m_sessionID = sessionID;
    }

    public long GetSessionID() => m_sessionID;

    /// <summary>A new ZDO owned by this peer.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(this, new ZDOID(m_sessionID, ++nextID), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.destroyed = true;
    }

    /// <summary>Nothing to send: every peer of a run reads this same store of ZDOs.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }

    /// <summary>The ZDOs whose prefab is a portal (has a TeleportWorld).</summary>
    public List<ZDO> GetPortalList()
    {
        var scene = ZNetScene.instance;
        if (!scene) return new List<ZDO>();
        return m_objectsByID.Values.Where(z =>
        {
            var prefab = scene.GetPrefab(z.GetPrefab());
            return prefab && prefab.GetComponent<TeleportWorld>();
        }).ToList();
    }
}

/// <summary>An RPC handler: the sender's uid, then parameters read from the package by type.</summary>
internal sealed class RoutedMethod
{
    readonly Delegate action;
    readonly Type[] types;

    internal RoutedMethod(Delegate action)
    {
        this.action = action;
        types = action.GetType().GetMethod("Invoke").GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
    }

    internal void Invoke(long sender, ZPackage parameters)
    {
        var args = new object[types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < types.Length; i++) args[i + 1] = parameters.ReadObject(types[i]);
        try { action.DynamicInvoke(args); }
        catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

/// <summary>
/// The network identity of a GameObject. Awake creates its ZDO (prefab hash from the object's
/// prefab name, position and rotation from the transform) when a world runs.
/// </summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views stay without a ZDO.</summary>
    public static bool m_forceDisableInit;
    ZDO m_zdo;
    readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);

    /// <summary>Calls the method on the owner of this object's ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, ZPackage parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var handler)) handler.Invoke(sender, parameters);
    }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else
        {
            ZDOMan.instance?.DestroyZDO(m_zdo);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

/// <summary>
/// Calls by name between peers. A call for this peer (or for Everybody) runs the handler here at
/// once with sender = m_id; a call for another peer is kept in Sent.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    // Not public: the plug-in reads it by reflection as a non-public field.
    readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    /// <summary>A call sent to another peer, with its arguments packaged in order.</summary>
    public sealed class SentPacket
    {
        public long Target;
        public ZDOID TargetZDO;
        public string Method;
        public ZPackage Parameters;
        public override string ToString() => Method + " -> " + Target;
    }

    /// <summary>Calls for other peers, oldest first (driver: a run reads them here).</summary>
    public readonly List<SentPacket> Sent = new List<SentPacket>();

    public ZRoutedRpc(long id)
    {
        instance = this;
        m_id = id;
    }

    public void Register(string name, Action<long, ZPackage> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod(f));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new ZPackage();
        foreach (var p in parameters ?? new object[0]) data.WriteObject(p);
        byte[] bytes = data.GetArray();
        if (targetPeerID == Everybody)
        {
            if (ZNet.instance)
                foreach (var peer in ZNet.instance.m_peers)
                    Sent.Add(new SentPacket { Target = peer.m_uid, TargetZDO = targetZDO, Method = methodName, Parameters = new ZPackage(bytes) });
        }
        else if (targetPeerID != m_id)
            Sent.Add(new SentPacket { Target = targetPeerID, TargetZDO = targetZDO, Method = methodName, Parameters = new ZPackage(bytes) });
        if (targetPeerID == Everybody || targetPeerID == m_id) Handle(m_id, targetZDO, methodName, new ZPackage(bytes));
    }

    /// <summary>Driver: runs a call as if the peer `sender` had sent it to this peer.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters) => Deliver(sender, ZDOID.None, methodName, parameters);

    /// <summary>Driver: runs a call for the object of targetZDO as if the peer `sender` had sent it.</summary>
    public void Deliver(long sender, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new ZPackage();
        foreach (var p in parameters ?? new object[0]) data.WriteObject(p);
        data.SetPos(0);
        Handle(sender, targetZDO, methodName, data);
    }

    void Handle(long sender, ZDOID targetZDO, string methodName, ZPackage data)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var handler)) handler.Invoke(sender, data);
            return;
        }
        var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(targetZDO) : null;
        var view = go ? go.GetComponent<ZNetView>() : null;
        if (view) view.HandleRoutedRPC(sender, methodName, data);
    }
}

/// <summary>Another peer of the session, as a run adds it to ZNet.m_peers.</summary>
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public long m_playerID;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
}

/// <summary>
/// The session: this process hosts the world. Awake creates the ZDOMan and ZRoutedRpc (this
/// peer's uid is 1) and the WorldGenerator of m_world; network time advances with the frames.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Seconds of world time; a run may set it.</summary>
    public double m_netTime;

    public void Awake()
    {
        instance = this;
        if (m_world == null) m_world = new World { m_uid = 1000L };
        new ZDOMan(1L);
        new ZRoutedRpc(1L);
        new WorldGenerator(m_world);
    }

    public void Update() => m_netTime += Time.deltaTime;

    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => ZDOMan.instance != null ? ZDOMan.instance.GetSessionID() : 0L;
    /// <summary>True: this process hosts (default). A run may set false to act as a client.</summary>
    public bool m_isServer = true;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_world.m_uid;
    public double GetTimeSeconds() => m_netTime;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    /// <summary>The host has no server peer; a client's server is its first peer.</summary>
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

    /// <summary>Where this peer is: the local player's position.</summary>
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;

    /// <summary>Leaves the world: the session objects go at the end of the frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => Destroy(gameObject);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutdownWithoutSave() => Destroy(gameObject);
}

/// <summary>
/// The prefab table (m_prefabs, and m_namedPrefabs by name hash, built in Awake; prefabs added to
/// m_prefabs later are found too) and the live networked objects by ZDO.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash) => Lookup(hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasPrefab(int hash) => Lookup(hash) != null;

    GameObject Lookup(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab) return prefab;
        prefab = m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
        if (prefab) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var view = go ? go.GetComponent<ZNetView>() : null;
        if (view && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}
