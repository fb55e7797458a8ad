// Stand-in for the game's network layer in a local game that is server and client at once: object
// ids, binary packages, the world's objects (ZDOs) and their save file, peers, routed RPCs (packed
// and unpacked for each handler as over the network) and network views.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => new ZDOID(0L, 0u);
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
    public void Write(ZDOID v) { Write(v.UserID); Write(v.ID); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();

    /// <summary>Writes one RPC argument by its type, as the game's RPC layer does.</summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            case ZDOID z: Write(z); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("Cannot send an argument of type " + (o?.GetType().Name ?? "null"));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Cannot receive an argument of type " + t.Name);
    }
}

public static class ZDOVars
{
    /// <summary>
    /// These fields are plain key strings in this stub, and ZDO stores values under those strings;
    /// in the game, ZDOVars holds the names' stable hash codes and ZDO keys its values by those
    /// integers.
    /// </summary>
    public static readonly string s_tag = "tag";
    public static readonly string s_tagauthor = "tagauthor";
    public static readonly string s_follow = "follow";
    public static readonly string s_creator = "creator";
}

public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private long m_owner;
    public ZDOID m_uid;
    public string m_prefab = "";
    internal bool m_valid = true;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;

    public bool IsValid() => m_valid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string s) ? s : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
    public void Set(string name, long value) => m_longs[name] = value;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    internal IEnumerable<string> Lines()
    {
        var c = CultureInfo.InvariantCulture;
        yield return "zdo " + m_uid.UserID + " " + m_uid.ID + " " + m_prefab + " " +
            string.Join(" ", new[] { m_position.x, m_position.y, m_position.z, m_rotation.x, m_rotation.y, m_rotation.z, m_rotation.w }.Select(f => f.ToString("R", c)));
        foreach (var kv in m_strings) yield return "s " + kv.Key + " " + kv.Value;
        foreach (var kv in m_longs) yield return "l " + kv.Key + " " + kv.Value.ToString(c);
    }
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId = 1;
    private static long s_session;
    public static ZDOMan instance { get; private set; }
    public int PortalsDirty { get; private set; }

    public ZDOMan(long sessionId) { s_session = sessionId; instance = this; }

    public static long GetSessionID() => s_session;

    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_session, m_nextId++), m_position = position, m_prefab = prefab };
        zdo.SetOwner(s_session);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objects.TryGetValue(id, out ZDO z) ? z : null;
    public IEnumerable<ZDO> All() => m_objects.Values;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objects.Remove(zdo.m_uid);
    }

    /// <summary>The world's portal objects.</summary>
    public List<ZDO> GetPortalList() => m_objects.Values.Where(z => z.m_prefab.StartsWith("portal")).ToList();

    public void SetDirtyPortals() => PortalsDirty++;

    /// <summary>The game's own pairing: portals with the same tag lead to each other.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        var portals = GetPortalList();
        foreach (ZDO a in portals)
        {
            string tag = a.GetString(ZDOVars.s_tag);
            ZDO b = tag.Length == 0 ? null : portals.FirstOrDefault(o => o != a && o.GetString(ZDOVars.s_tag) == tag);
            a.Set("target", b == null ? "" : b.m_uid.ToString());
        }
    }

    /// <summary>Writes every object to the world's save file.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllLines(path, new[] { "next " + m_nextId }.Concat(m_objects.Values.SelectMany(z => z.Lines())));
    }

    /// <summary>Reads the objects of a save file written by Save.</summary>
    public void Load(string path)
    {
        if (!File.Exists(path)) return;
        var c = CultureInfo.InvariantCulture;
        ZDO zdo = null;
        foreach (string line in File.ReadAllLines(path))
        {
            string[] p = line.Split(new[] { ' ' }, 3);
            if (p[0] == "next") m_nextId = uint.Parse(p[1], c);
            else if (p[0] == "zdo")
            {
                string[] f = line.Split(' ');
                var v = f.Skip(4).Select(x => float.Parse(x, c)).ToArray();
                zdo = new ZDO { m_uid = new ZDOID(long.Parse(f[1], c), uint.Parse(f[2], c)), m_prefab = f[3],
                    m_position = new Vector3(v[0], v[1], v[2]), m_rotation = new Quaternion(v[3], v[4], v[5], v[6]) };
                m_objects[zdo.m_uid] = zdo;
            }
            else if (p[0] == "s" && zdo != null) zdo.Set(p[1], p.Length > 2 ? p[2] : "");
            else if (p[0] == "l" && zdo != null) zdo.Set(p[1], long.Parse(p[2], c));
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
}

public class World
{
    public string m_name;
    public string m_dbPath;
    public string GetDBPath() => m_dbPath;
}

public class ZNet : MonoBehaviour
{
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private World m_world;
    public static ZNet instance { get; private set; }

    public class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public long m_userID;
    }

    /// <summary>Starts the local game: this process is the server, and its own player a client of it.</summary>
    public void StartLocal(string worldName, string dbPath)
    {
        instance = this;
        m_world = new World { m_name = worldName, m_dbPath = dbPath };
    }

    /// <summary>
    /// IsServer is fixed to true in this stub, so every caller takes the server path; in the game
    /// it is true only in the process that hosts the world, and connected clients get false.
    /// </summary>
    public bool IsServer() => true;
    public string GetWorldName() => m_world?.m_name;
    public World GetWorld() => m_world;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers.ToList();
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);

    /// <summary>Every player in the game: the local one, then each peer.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (local != null) list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_userID = ZDOMan.GetSessionID() });
        list.AddRange(m_peers.Select(p => new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID, m_userID = p.m_uid }));
        return list;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    private readonly Dictionary<string, (Type[] types, Delegate handler)> m_functions = new Dictionary<string, (Type[], Delegate)>();
    public static ZRoutedRpc instance { get; private set; }
    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name] = (new Type[0], f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (new[] { typeof(T) }, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (new[] { typeof(T), typeof(U) }, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (new[] { typeof(T), typeof(U), typeof(V) }, f);

    /// <summary>To the server, which is this process.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);

    /// <summary>
    /// To one peer, or to everybody. Only this process runs handlers: a call to everybody or to
    /// this process's own id reaches them, and one to another peer is dropped.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        Route(ZDOMan.GetSessionID(), targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>To an object: the method its network view registered.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters) =>
        Route(ZDOMan.GetSessionID(), targetPeerID, targetZDO, methodName, parameters);

    /// <summary>Delivers a call as sent by the given peer (the host's other players use this).</summary>
    public void Route(long sender, long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        if (target != Everybody && target != ZDOMan.GetSessionID()) return;
        var pkg = new ZPackage();
        foreach (object o in parameters) pkg.WriteObject(o);
        byte[] data = pkg.GetArray();
        if (!targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance?.FindView(targetZDO);
            view?.HandleRPC(sender, methodName, new ZPackage(data));
            return;
        }
        if (m_functions.TryGetValue(methodName, out var f)) Deliver(f.types, f.handler, sender, new ZPackage(data));
    }

    internal static void Deliver(Type[] types, Delegate handler, long sender, ZPackage pkg)
    {
        var args = new object[types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < types.Length; i++) args[i + 1] = pkg.ReadObject(types[i]);
        handler.DynamicInvoke(args);
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, (Type[] types, Delegate handler)> m_functions = new Dictionary<string, (Type[], Delegate)>();
    private ZDO m_zdo;

    /// <summary>Binds the view to its object and lists it in the scene.</summary>
    public void SetZDO(ZDO zdo)
    {
        m_zdo = zdo;
        ZNetScene.instance?.AddInstance(zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());

    /// <summary>
    /// This stub has only the two-argument Register, so a view can receive just RPCs with two
    /// arguments; the game's ZNetView offers overloads for other argument counts.
    /// </summary>
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (new[] { typeof(T), typeof(U) }, f);

    internal void HandleRPC(long sender, string name, ZPackage pkg)
    {
        if (m_functions.TryGetValue(name, out var f)) ZRoutedRpc.Deliver(f.types, f.handler, sender, pkg);
    }

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo);
}
