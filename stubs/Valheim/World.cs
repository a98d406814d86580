// Stand-in for the game Valheim's world classes (terrain tiles and biomes, grass, water and
// floating, locations, trees and other destructibles), written from this plug-in's calls; not the
// real game. The other world objects are in World*.cs: resources (rocks, pickables), farming
// (plants, hives, sap), production (smelters, fermenters, cooking, fires, shields), ships and
// carts, portals and beds, random events.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A square terrain tile, m_width metres a side and centred on its transform, all of one biome
/// (m_biome). Its paint mask has one pixel per metre; green above one half is cultivated ground.
/// A run that grows plants or starts biome-bound events places tiles where they stand.
/// </summary>
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public Biome m_biome = Biome.Meadows;
    public Material m_material;
    Texture2D m_paintMask;

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        s_heightmaps.RemoveAll(h => !h);
        return s_heightmaps.FirstOrDefault(h => h.IsPointInside(point));
    }

    /// <summary>The biome at a point; None where no tile lies.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        Heightmap map = FindHeightmap(point);
        return map ? map.GetBiome(point) : Biome.None;
    }

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;

    public Texture2D GetPaintMask()
    {
        if (!m_paintMask) m_paintMask = new Texture2D(m_width, m_width, TextureFormat.RGBA32, false);
        return m_paintMask;
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x + m_width * 0.5f);
        y = Mathf.FloorToInt(local.z + m_width * 0.5f);
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        WorldToVertexMask(worldPos, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_width || y >= m_width) return false;
        return GetPaintMask().GetPixel(x, y).g > 0.5f;
    }

    bool IsPointInside(Vector3 point)
    {
        Vector3 local = point - transform.position;
        return Math.Abs(local.x) <= m_width * 0.5f && Math.Abs(local.z) <= m_width * 0.5f;
    }
}

/// <summary>The grass; m_quality None means no grass.</summary>
public class ClutterSystem : MonoBehaviour
{
    public enum Quality { None, Low, Med, High }

    public static ClutterSystem instance;
    public Quality m_quality = Quality.High;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Drops the grass patches so they come back at m_quality. The stand-in draws no
    /// patches, so there are none to drop.</summary>
    public void ClearAll() { }
}

/// <summary>Water with its surface at the object's height, over the area of its collider
/// (everywhere when it has none): the sea, a hot tub.</summary>
public class WaterVolume : MonoBehaviour
{
    static readonly List<WaterVolume> s_volumes = new List<WaterVolume>();

    void Awake() => s_volumes.Add(this);
    void OnDestroy() => s_volumes.Remove(this);

    /// <summary>The water surface above or below the point, if the point lies over water.</summary>
    internal static bool Surface(Vector3 point, out float level)
    {
        s_volumes.RemoveAll(v => !v);
        foreach (WaterVolume water in s_volumes)
        {
            if (!water.isActiveAndEnabled) continue;
            Collider area = water.GetComponent<Collider>();
            Bounds box = area ? area.bounds : default;
            if (area && (point.x < box.min.x || point.x > box.max.x || point.z < box.min.z || point.z > box.max.z)) continue;
            level = water.transform.position.y;
            return true;
        }
        level = 0f;
        return false;
    }
}

/// <summary>Keeps a body at the water surface (plus m_waterLevelOffset) while it is over water.</summary>
public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    Rigidbody m_body;

    void Awake() => m_body = GetComponent<Rigidbody>();

    void FixedUpdate()
    {
        if (!m_body || !WaterVolume.Surface(transform.position, out float level)) return;
        float depth = level + m_waterLevelOffset - transform.position.y;
        Vector3 v = m_body.linearVelocity;
        // Below the surface it rises, slower as it nears it; at the surface it stops climbing.
        if (depth > 0f) v.y = Math.Min(depth * 2f, 5f);
        else if (v.y > 0f) v.y = 0f;
        m_body.linearVelocity = v;
    }

    /// <summary>The stand-in has no tar.</summary>
    public bool IsInTar() => false;
}

/// <summary>A placed location (dungeon entrance, camp...).</summary>
public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();
    public bool m_hasInterior;
    public string m_discoverLabel = "";

    void Awake() => s_allLocations.Add(this);
    void OnDestroy() => s_allLocations.Remove(this);
}

/// <summary>A boss altar; its item stand takes the trophy that gives the guardian power.</summary>
public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
}

/// <summary>Hover text of an object that has nothing else to say.</summary>
public class HoverText : MonoBehaviour
{
    public string m_text = "";
}

/// <summary>A standing tree: what it drops when felled and the stump it leaves.</summary>
public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_stubPrefab;

    // The drop hooks name this object's table when it wakes.
    public void Awake() { }
}

/// <summary>A felled trunk.</summary>
public class TreeLog : MonoBehaviour { }

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

/// <summary>Something that can be broken, and how each damage type affects it.</summary>
public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public HitData.DamageModifiers m_damages;
}

/// <summary>What a destructible drops when it breaks.</summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    // The drop hooks name this object's table when it wakes.
    public void Awake() { }
}

/// <summary>Shared plain helpers of the world stand-ins: network time and dropping items.</summary>
internal static class WorldUtil
{
    internal static double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>Network time in ticks, never 0 (0 reads as "not set" in a ZDO).</summary>
    internal static long Ticks() => (long)(Now() * TimeSpan.TicksPerSecond) + 1L;

    internal static double Since(long ticks) => ticks == 0L ? 0.0 : (Ticks() - ticks) / (double)TimeSpan.TicksPerSecond;

    /// <summary>Seconds since the previous call for the object (kept in its ZDO as "lastTime"); 0 the first time.</summary>
    internal static float Delta(ZDO zdo)
    {
        long last = zdo.GetLong("lastTime", 0L);
        zdo.Set("lastTime", Ticks());
        return last == 0L ? 0f : (float)Math.Max(0.0, Since(last));
    }

    /// <summary>Spawns amount of a prefab's item near the point, in stacks no larger than its maximum.</summary>
    internal static void Drop(GameObject prefab, int amount, Vector3 point)
    {
        if (!prefab) return;
        ItemDrop template = prefab.GetComponent<ItemDrop>();
        int max = template ? Math.Max(1, template.m_itemData.m_shared.m_maxStackSize) : 1;
        while (amount > 0)
        {
            int stack = Math.Min(amount, max);
            Vector3 at = point + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0.5f, UnityEngine.Random.Range(-0.3f, 0.3f));
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop) drop.m_itemData.m_stack = stack;
            amount -= stack;
        }
    }

    /// <summary>Rolls the table and drops what it gives near the point.</summary>
    internal static void Drop(DropTable table, Vector3 point)
    {
        if (table == null) return;
        foreach (IGrouping<GameObject, GameObject> item in table.GetDropList().GroupBy(x => x))
            Drop(item.Key, item.Count(), point);
    }
}
