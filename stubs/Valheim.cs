// Stand-in for Valheim's own game code (assembly_valheim) on a dedicated server: the world's
// objects (ZDOs) by sector, the server's clock and peers, zones, biomes, the prefabs Regrove meets
// and their components. Only what Regrove and its host call; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number on every run and machine (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }
}

// The server log.
public static class ZLog
{
    public static void Log(object o) => Console.WriteLine($"{DateTime.Now:HH:mm:ss}: {o}");
    public static void LogWarning(object o) => Log("Warning: " + o);
}

public static class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

public readonly record struct ZDOID(long UserID, uint ID);

public readonly record struct Vector2s(int x, int y);

// How many zones around one a search takes in. Regrove asks for no distant area, and the
// stand-in keeps none.
public readonly struct SimulationDistance
{
    public readonly int m_area;

    public SimulationDistance(int area, int distantArea, bool forced = false) { m_area = area; }
}

// One object of the world with its data, stored by the hash of its name.
public class ZDO
{
    public enum ObjectType { Default, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    // Moves on with every change of the data.
    public uint DataRevision { get; private set; }

    private readonly Dictionary<int, object> m_data = new Dictionary<int, object>();
    private int m_prefab;
    private readonly Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    internal ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public bool HasOwner() => m_owner != 0;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;

    private void Put(int hash, object value)
    {
        m_data[hash] = value;
        DataRevision++;
    }

    private T Read<T>(int hash, T defaultValue) => m_data.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Read(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Read(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Read(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Read(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Read(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Read(name.GetStableHashCode(), defaultValue);

    public bool GetFloat(int hash, out float value)
    {
        bool found = m_data.TryGetValue(hash, out object v) && v is float;
        value = found ? (float)v : 0f;
        return found;
    }
}

// Every object of the world, by id and by sector (one sector a zone).
public class ZDOMan
{
    public static ZDOMan instance;

    private const int Width = 256, Half = Width / 2;
    private static readonly long s_sessionID = System.Random.Shared.NextInt64(1, long.MaxValue);

    public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    public readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    // This server's own id, owner of what it creates.
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        Sector(ZoneSystem.GetZone(position), true).Add(zdo);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    // Where every destroy ends, while the object is still there; kept out of line so that it can
    // be patched.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_objectsByID.Remove(uid);
        Sector(ZoneSystem.GetZone(zdo.GetPosition()), false)?.Remove(zdo);
        m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
    }

    // The objects of a zone and the area of zones around it.
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        for (int y = -distance.m_area; y <= distance.m_area; y++)
            for (int x = -distance.m_area; x <= distance.m_area; x++)
            {
                List<ZDO> list = Sector(new Vector2s(sector.x + x, sector.y + y), false);
                if (list != null) sectorObjects.AddRange(list);
            }
    }

    private List<ZDO> Sector(Vector2s zone, bool create)
    {
        int x = zone.x + Half, y = zone.y + Half;
        if (x < 0 || y < 0 || x >= Width || y >= Width)
            return create ? throw new ArgumentOutOfRangeException(nameof(zone), zone, "outside the world") : null;
        int i = y * Width + x;
        return m_objectsBySector[i] ?? (create ? m_objectsBySector[i] = new List<ZDO>() : null);
    }
}

// 64 m zones, each centred on its zone position.
public static class ZoneSystem
{
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)MathF.Floor((point.x + 32f) / 64f), (int)MathF.Floor((point.z + 32f) / 64f));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * 64f, 0f, zone.y * 64f);
}

// The dedicated server's scene as its host starts it: the network, the prefabs and the environment
// on the _NetScene object, and the world's map from the host's rule.
public static class DedicatedServer
{
    public static void Start(Func<Vector3, Heightmap.Biome> biomeAt)
    {
        var netScene = new GameObject("_NetScene");
        netScene.AddComponent<ZNet>().m_isServer = true;
        netScene.AddComponent<ZNetScene>();
        netScene.AddComponent<EnvMan>();
        new WorldGenerator(biomeAt);
    }
}

// The network: the world's clock, which runs with the frames, and the connected players.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;

    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
}

public class ZNetPeer
{
    public long m_uid;
    // Where the player is.
    public Vector3 m_refPos;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;

    private void Awake() => instance = this;
}

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, BlackForest = 8, Plains = 16 }
}

// The world's map: the stand-in's is a plain rule that the host gives.
public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly Func<Vector3, Heightmap.Biome> m_biomeAt;

    public WorldGenerator(Func<Vector3, Heightmap.Biome> biomeAt)
    {
        m_biomeAt = biomeAt;
        instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => m_biomeAt(point);
}

// The prefabs, by the hash of their names.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        AddGamePrefabs();
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    // The game's prefabs that Regrove meets.
    private void AddGamePrefabs()
    {
        GameObject wood = Item("Wood"), coreWood = Item("RoundLog");
        // Beech: plain wood only.
        GameObject beech = Tree("Beech1", Stump("Beech_Stub", wood), Log("beech_log", null, wood));
        // Pine: its log splits into halves that give core wood as well.
        GameObject pine = Tree("Pinetree_01", Stump("Pinetree_01_Stub", wood),
            Log("PineTree_log", Log("PineTree_log_half", null, coreWood, wood), wood));
        // Two birches share one stump; no sapling names the second.
        GameObject birchStub = Stump("BirchStub", wood), birchLog = Log("BirchLog", null, wood);
        GameObject birch = Tree("Birch1", birchStub, birchLog);
        Tree("Birch2", birchStub, birchLog);

        Sapling("Beech_Sapling", Heightmap.Biome.Meadows, beech);
        Sapling("PineTree_Sapling", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, pine);
        Sapling("Birch_Sapling", Heightmap.Biome.Meadows | Heightmap.Biome.Plains, birch);

        GameObject ward = Prefab("guard_stone");
        ward.AddComponent<PrivateArea>().m_radius = 32f;
        ward.AddComponent<Piece>();
        Prefab("wood_wall").AddComponent<Piece>();
        Prefab("sign").AddComponent<Piece>();
        Prefab("_TerrainCompiler").GetComponent<ZNetView>().m_type = ZDO.ObjectType.Terrain;
    }

    private GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.AddComponent<ZNetView>().m_persistent = true;
        m_prefabs.Add(prefab);
        return prefab;
    }

    private GameObject Item(string name)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50 };
        return prefab;
    }

    private static DropTable Drops(params GameObject[] items) => new DropTable
    {
        m_drops = items.Select(item => new DropTable.DropData { m_item = item, m_stackMin = 2, m_stackMax = 4 }).ToList()
    };

    private GameObject Stump(string name, params GameObject[] drops)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(drops);
        return prefab;
    }

    private GameObject Log(string name, GameObject subLog, params GameObject[] drops)
    {
        TreeLog log = Prefab(name).AddComponent<TreeLog>();
        log.m_dropWhenDestroyed = Drops(drops);
        log.m_subLogPrefab = subLog;
        return log.gameObject;
    }

    private GameObject Tree(string name, GameObject stump, GameObject log)
    {
        TreeBase tree = Prefab(name).AddComponent<TreeBase>();
        tree.m_stubPrefab = stump;
        tree.m_logPrefab = log;
        return tree.gameObject;
    }

    private void Sapling(string name, Heightmap.Biome biome, GameObject grows)
    {
        Plant plant = Prefab(name).AddComponent<Plant>();
        plant.m_biome = biome;
        plant.m_grownPrefabs = new[] { grows };
    }
}

// The components of prefabs, with the fields Regrove reads.
public class ZNetView : Component
{
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    public bool m_distant;
}

public class TreeBase : Component
{
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
}

public class TreeLog : Component
{
    public DropTable m_dropWhenDestroyed;
    public GameObject m_subLogPrefab;
}

public class DropOnDestroyed : Component
{
    public DropTable m_dropWhenDestroyed;
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();

    // Each drop's item, as many times as the amount drawn for it.
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        foreach (DropData drop in m_drops)
            for (int n = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1); n > 0; n--)
                list.Add(drop.m_item);
        return list;
    }
}

public class ItemDrop : Component
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
        }
    }

    // The stack, on the item's own object (index below 0) or in a numbered slot.
    public static void SaveToZDO(ItemData item, ZDO zdo, int index) => zdo.Set(StackKey(index), item.m_stack);
    public static void LoadFromZDO(ItemData item, ZDO zdo, int index) => item.m_stack = zdo.GetInt(StackKey(index), item.m_stack);
    private static int StackKey(int index) => ((index < 0 ? "" : index.ToString()) + "stack").GetStableHashCode();
}

public class Plant : Component
{
    public Heightmap.Biome m_biome;
    public GameObject[] m_grownPrefabs;
    // Seconds, drawn between the two for each plant.
    public float m_growTime = 3000f, m_growTimeMax = 5000f;
    public float m_growRadius = 2f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow = true;
    public bool m_tolerateCold;
}

public class PrivateArea : Component
{
    public float m_radius;
}

public class Piece : Component { }
