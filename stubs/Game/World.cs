// Stand-in for the game's world: the scene's network objects, the ground (flat, at height 0,
// ready once the player has stood near a place for half a second), the biomes (rings around the
// centre), world keys and boss events, wards, localisation, the game object and building pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    private Vector2Int m_zone = new Vector2Int(int.MinValue, 0);
    private float m_zoneSince;
    public static ZNetScene instance { get; private set; }
    private void Awake() => instance = this;

    internal void AddInstance(ZDO zdo, ZNetView view) { if (zdo != null) m_instances[zdo.m_uid] = view; }
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo.m_uid); }
    internal ZNetView FindView(ZDOID id) => m_instances.TryGetValue(id, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id) => FindView(id)?.gameObject;

    /// <summary>Zones are 64 m squares; the player's own zone and those around it load.</summary>
    private static Vector2Int Zone(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x / 64f), Mathf.FloorToInt(p.z / 64f));

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector2Int z = Zone(p.transform.position);
        if (z.x != m_zone.x || z.y != m_zone.y) { m_zone = z; m_zoneSince = Time.time; }
    }

    /// <summary>Ready once the player has stood in or beside the place's zone for half a second.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        Vector2Int z = Zone(point);
        return Math.Abs(z.x - m_zone.x) <= 1 && Math.Abs(z.y - m_zone.y) <= 1 && Time.time - m_zoneSince >= 0.5f;
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }
}

public enum GlobalKeys { NoPortals, NoBossPortals, activeBosses }

public class ZoneSystem : MonoBehaviour
{
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>The height of the ground everywhere.</summary>
    public const float GroundHeight = 0f;
    public static ZoneSystem instance { get; private set; }
    private void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p) => GroundHeight;

    /// <summary>The floor under a point, found only where the area has loaded.</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        height = GroundHeight;
        return ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(p);
    }

    public void SetGlobalKey(string key, string value = "") => m_globalKeys[key] = value;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(key.ToString());
    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!m_globalKeys.TryGetValue(key.ToString(), out string v)) return false;
        float.TryParse(v, out value);
        return true;
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }
    public WorldGenerator() { instance = this; }

    /// <summary>Rings around the world's centre, 1000 m wide each, from Meadows outwards.</summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Heightmap.Biome[] rings = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
        float d = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        return rings[Math.Min(rings.Length - 1, (int)(d / 1000f))];
    }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance { get; private set; }
    public string m_bossEvent = "";
    private void Awake() => instance = this;
    public string GetBossEvent() => m_bossEvent;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>The camera: 4 m behind and 2 m above the player, looking where the player faces.</summary>
    public static Camera GetMainCamera()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return null;
        if (s_camera == null) s_camera = new GameObject("Main Camera").AddComponent<Camera>();
        Vector3 fwd = p.transform.forward;
        s_camera.transform.position = p.transform.position - fwd * 4f + Vector3.up * 2f;
        s_camera.transform.rotation = p.transform.rotation;
        return s_camera;
    }
    private static Camera s_camera;
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public long m_owner;
    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>Allowed unless a ward of someone else covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a != null && a.m_owner != me && Utils.DistanceXZ(a.transform.position, point) < a.m_radius + radius);
    }
}

public class Localization
{
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "piece_portal_settag", "Set tag" }, { "piece_portal", "Portal" }, { "piece_portal_tag", "Tag" },
        { "piece_portal_target", "Target" }, { "piece_portal_connected", "Connected" }, { "piece_portal_unconnected", "Not connected" },
        { "msg_noteleport", "You can't teleport with these items" }, { "msg_blocked", "Portals are blocked in this world" },
        { "msg_blockedbyboss", "Portals are blocked during a boss fight" },
    };
    public static Localization instance { get; } = new Localization();

    /// <summary>Replaces each $word with its text; unknown words keep their $name.</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    private void Awake() => instance = this;

    /// <summary>The game's start: the world's portals are paired by the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => ConnectPortals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals() => ZDOMan.instance?.ConnectPortals();
}

public class Piece : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

public class ItemDrop
{
    public string m_name;
    /// <summary>Ores and metals may not go through portals.</summary>
    public bool m_teleportable = true;
}

public class Inventory
{
    private readonly List<ItemDrop> m_items = new List<ItemDrop>();
    public void AddItem(ItemDrop item) => m_items.Add(item);
    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_items.All(i => i.m_teleportable);
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}
