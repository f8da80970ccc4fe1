// Stand-in for the game's own types that the plug-in calls: the network, the objects (ZDO), the
// zones and the components of prefabs. WorldFile.cs fills them from a world file.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every process.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 + c;
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        return new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2s other && Equals(other); }
    public override int GetHashCode() { return x * 65536 + y; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public readonly long Id;
    public ZDOID(long id) { Id = id; }
    public bool IsNone() { return Id == 0; }
    public bool Equals(ZDOID other) { return Id == other.Id; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return Id.GetHashCode(); }
}

/// <summary>A networked object: prefab, position, owner and stored values.</summary>
public sealed class ZDO
{
    public ZDOID m_uid;
    internal Vector3 m_position;
    internal int m_prefab;
    internal long m_owner;
    internal readonly Dictionary<int, long> m_numbers = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public Vector3 GetPosition() { return m_position; }
    public int GetPrefab() { return m_prefab; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long owner) { m_owner = owner; }
    public long GetLong(int hash, long defaultValue = 0) { return m_numbers.TryGetValue(hash, out long v) ? v : defaultValue; }
    public int GetInt(int hash, int defaultValue = 0) { return (int)GetLong(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return GetBool(hash, out bool v) ? v : defaultValue; }
    public bool GetBool(int hash, out bool value)
    {
        value = m_numbers.TryGetValue(hash, out long v) && v != 0;
        return m_numbers.ContainsKey(hash);
    }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>The server's own session; the peers' clients are 100 and up.</summary>
    public static long GetSessionID() { return 1; }

    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.Width * ZoneSystem.Width];
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private long m_nextId = 1;

    internal ZDO CreateZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_nextId++), m_position = position, m_prefab = prefab };
        m_objectsByID[zdo.m_uid] = zdo;
        Sector(ZoneSystem.GetZone(position))?.Add(zdo);
        return zdo;
    }

    internal List<ZDO> ObjectsIn(Vector2s zone) { return Sector(zone) ?? new List<ZDO>(); }

    /// <summary>The zone's sector list, made on first use; null outside the sector array.</summary>
    private List<ZDO> Sector(Vector2s zone)
    {
        uint sector = ZoneSystem.SectorToIndex(zone).Sector;
        return sector < m_objectsBySector.Length ? m_objectsBySector[sector] ?? (m_objectsBySector[sector] = new List<ZDO>()) : null;
    }

    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null; }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        Sector(ZoneSystem.GetZone(zdo.m_position))?.Remove(zdo);
        ZNetScene.instance.m_instances.Remove(zdo);
    }
}

public sealed class ZNetView : MonoBehaviour { }

public sealed class ZNetScene
{
    public static ZNetScene instance;
    internal readonly Dictionary<int, GameObject> m_prefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public GameObject GetPrefab(int hash) { return m_prefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }
    public ZNetView FindInstance(ZDO zdo) { return m_instances.TryGetValue(zdo, out ZNetView view) ? view : null; }
}

public sealed class ZoneSystem
{
    /// <summary>Zones -Half..Half on each axis have a sector list; Width of them a side.</summary>
    internal const int Half = 160, Width = 2 * Half + 1;

    public static ZoneSystem instance;
    public bool LocationsGenerated;
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    internal readonly Dictionary<Vector2s, Heightmap.Biome> m_biomes = new Dictionary<Vector2s, Heightmap.Biome>();

    internal void AddGenerated(Vector2s zone, Heightmap.Biome biome) { m_generatedZones.Add(zone); m_biomes[zone] = biome; }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public sealed class ZoneLocation
    {
        public PrefabReference m_prefab;
    }

    public struct PrefabReference
    {
        public string Name;
    }

    public struct SectorIndex
    {
        public uint Sector;
    }

    /// <summary>Zone (x,y) is the 64 m square centred on (64x, 0, 64y).</summary>
    public static Vector2s GetZone(Vector3 position)
    {
        return new Vector2s((int)Math.Floor((position.x + 32) / 64), (int)Math.Floor((position.z + 32) / 64));
    }

    public static Vector3 GetZonePos(Vector2s zone) { return new Vector3(zone.x * 64f, 0f, zone.y * 64f); }

    /// <summary>Out of range gives an index past the sector array.</summary>
    public static SectorIndex SectorToIndex(Vector2s zone)
    {
        bool inside = Math.Abs(zone.x) <= Half && Math.Abs(zone.y) <= Half;
        return new SectorIndex { Sector = inside ? (uint)((zone.y + Half) * Width + zone.x + Half) : uint.MaxValue };
    }
}

public static class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>The biome the world file gave the zone; a zone it never named is ocean.</summary>
    public Heightmap.Biome GetBiome(Vector3 position)
    {
        return ZoneSystem.instance.m_biomes.TryGetValue(ZoneSystem.GetZone(position), out Heightmap.Biome biome) ? biome : Heightmap.Biome.Ocean;
    }
}

/// <summary>A connection's socket; only its host name is asked for.</summary>
public sealed class ZSocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() { return m_hostName; }
}

/// <summary>One connection: handlers registered on it, and the calls sent to the client.</summary>
public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    /// <summary>What the server sent to this client, in order.</summary>
    public readonly List<KeyValuePair<string, object[]>> Sent = new List<KeyValuePair<string, object[]>>();

    public void Register<T>(string name, Action<ZRpc, T> handler) where T : ZPackage
    {
        m_functions[name] = (rpc, pkg) => handler(rpc, (T)pkg);
    }

    /// <summary>
    /// Only records the call in Sent and sends nothing, whereas the game's connection sends it to
    /// the client.
    /// </summary>
    public void Invoke(string method, params object[] parameters) { Sent.Add(new KeyValuePair<string, object[]>(method, parameters)); }

    /// <summary>A call from the client arrives: the handler registered under that name, if any, runs.</summary>
    public bool Receive(string method, ZPackage package)
    {
        if (!m_functions.TryGetValue(method, out Action<ZRpc, ZPackage> handler)) return false;
        handler(this, new ZPackage(package.GetArray()));
        return true;
    }
}

/// <summary>A network package: values written in order and read back in the same order.</summary>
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

    public byte[] GetArray() { return m_stream.ToArray(); }
    public void Write(int value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public string ReadString() { return m_reader.ReadString(); }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public ZSocket m_socket;
    public string m_playerName;
    public ZDOID m_characterID;
    public long m_uid;
    /// <summary>
    /// Always true here, unlike the game, where a peer is not ready until its connection handshake
    /// has finished.
    /// </summary>
    public bool IsReady() { return true; }
}

public sealed class ZNet
{
    public static ZNet instance;
    internal string m_worldName = "";
    /// <summary>The world clock; the host moves it on.</summary>
    public double m_netTime;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal readonly List<string> m_adminList = new List<string>();

    /// <summary>
    /// Fixed to true here; in the game a client's ZNet answers false.
    /// </summary>
    public bool IsServer() { return true; }
    public string GetWorldName() { return m_worldName; }
    public double GetTimeSeconds() { return m_netTime; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }
    public ZNetPeer GetPeerByHostName(string hostName) { return m_peers.Find(p => p.m_socket.GetHostName() == hostName); }
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>The owner's client carries out RPC_Remove: it drops the materials and destroys the object.</summary>
    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string method, params object[] parameters)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(targetZDO);
        if (method == "RPC_Remove" && zdo != null && zdo.GetOwner() == target)
            ZDOMan.instance.DestroyZDO(zdo);
    }
}

public class Character : MonoBehaviour { }

public sealed class Player : Character
{
    public static Player m_localPlayer;
}

public sealed class TombStone : MonoBehaviour { }
public sealed class ItemStand : MonoBehaviour { }
public sealed class WearNTear : MonoBehaviour { }
public sealed class Container : MonoBehaviour { }
public sealed class Ship : MonoBehaviour { }
public sealed class Vagon : MonoBehaviour { }

public sealed class Piece : MonoBehaviour
{
    public bool m_canBeRemoved = true;
}
