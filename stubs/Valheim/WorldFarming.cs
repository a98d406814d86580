// Stand-in for the game Valheim's growing and gathering objects (Plant, Beehive, SapCollector,
// ResourceRoot), written from this plug-in's calls; not the real game. They advance with the
// network time (ZNet.GetTimeSeconds).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A sapling or seedling. Each second it checks its spot (biome of the Heightmap tile below,
/// cultivated ground, heat and cold, room within m_growRadius) and, while healthy and older than
/// its grow time (counted from ZDO "plantTime"), grows: one of m_grownPrefabs takes its place.
/// </summary>
public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NotEnoughSpace, WrongBiome, NotCultivated, TooHot, TooCold }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 20f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_attachDistance;
    public Status m_status;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L) m_nview.GetZDO().Set("plantTime", WorldUtil.Ticks());
        InvokeRepeating("SUpdate", 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + m_status + ")";

    public Status GetStatus() => m_status;

    public double TimeSincePlanted() => m_nview && m_nview.IsValid() ? WorldUtil.Since(m_nview.GetZDO().GetLong("plantTime", 0L)) : 0.0;

    /// <summary>Between m_growTime and m_growTimeMax, fixed for each plant.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        float t = (float)new System.Random(Seed()).NextDouble();
        return m_growTime + (m_growTimeMax - m_growTime) * t;
    }

    public void SUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        double age = TimeSincePlanted();
        UpdateHealth(age);
        if (!m_nview.IsOwner()) return;
        if (m_status != Status.Healthy)
        {
            if (m_destroyIfCantGrow) m_nview.Destroy();
            return;
        }
        if (age > GetGrowTime()) Grow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        Vector3 at = transform.position;
        Heightmap map = Heightmap.FindHeightmap(at);
        Heightmap.Biome biome = map ? map.GetBiome(at) : Heightmap.Biome.None;
        if ((biome & m_biome) == 0) m_status = Status.WrongBiome;
        else if (m_needCultivatedGround && !map.IsCultivated(at)) m_status = Status.NotCultivated;
        else if (!m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(at)) m_status = Status.TooHot;
        else if (!m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !ShieldGenerator.IsInsideShield(at)) m_status = Status.TooCold;
        else if (!HaveGrowSpace()) m_status = Status.NotEnoughSpace;
        else m_status = Status.Healthy;
    }

    /// <summary>One of the grown prefabs, scaled between m_minScale and m_maxScale, replaces the plant.</summary>
    public void Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return;
        var random = new System.Random(Seed());
        GameObject prefab = m_grownPrefabs[random.Next(m_grownPrefabs.Length)];
        if (!prefab) return;
        float scale = m_minScale + (m_maxScale - m_minScale) * (float)random.NextDouble();
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        grown.transform.localScale = prefab.transform.localScale * scale;
        m_nview.Destroy();
    }

    bool HaveGrowSpace()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        return !Physics.OverlapSphere(transform.position, m_growRadius, mask).Any(c => !c.transform.IsChildOf(transform));
    }

    int Seed()
    {
        if (!m_nview || !m_nview.IsValid()) return 0;
        ZDOID id = m_nview.GetZDO().m_uid;
        return unchecked((int)id.ID * 31 + (int)id.UserID);
    }
}

/// <summary>
/// A hive: in its biome and with open space around, it makes one honey every m_secPerUnit seconds
/// (progress in ZDO "product", honey in "level") up to m_maxHoney; using it drops the honey.
/// </summary>
public class Beehive : MonoBehaviour, Interactable
{
    public string m_name = "$piece_beehive";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public GameObject m_beeEffect;
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateBees", 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => m_name + " ( " + GetHoneyLevel() + " / " + m_maxHoney + " )" + (GetHoneyLevel() > 0 ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract" : "");

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview || !m_nview.IsValid() || GetHoneyLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_Extract(long sender)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0 || !m_honeyItem) return;
        WorldUtil.Drop(m_honeyItem.gameObject, level, m_spawnPoint ? m_spawnPoint.position : transform.position);
        m_nview.GetZDO().Set("level", 0);
    }

    public int GetHoneyLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", 0) : 0;

    public bool CheckBiome() => (Heightmap.FindBiome(transform.position) & m_biome) != 0;

    /// <summary>The bees need at least half of the view around the hive open.</summary>
    public bool HaveFreeSpace()
    {
        Cover.GetCoverForPoint(m_spawnPoint ? m_spawnPoint.position : transform.position + transform.up, out float cover, out bool roofed);
        return cover < 0.5f;
    }

    public void UpdateBees()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float dt = WorldUtil.Delta(zdo);
        if (GetHoneyLevel() >= m_maxHoney) { zdo.Set(ZDOVars.s_product, 0f); return; }
        if (!CheckBiome() || !HaveFreeSpace() || m_secPerUnit <= 0f) return;
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + dt;
        int units = (int)(product / m_secPerUnit);
        if (units > 0)
        {
            product -= units * m_secPerUnit;
            zdo.Set("level", Math.Min(m_maxHoney, GetHoneyLevel() + units));
        }
        zdo.Set(ZDOVars.s_product, product);
    }
}

/// <summary>
/// Taps the root it stands on (the nearest ResourceRoot within 10 m): one unit of sap every
/// m_secPerUnit seconds (progress in ZDO "product", sap in "level") up to m_maxLevel, while the
/// root can give; using it drops the sap.
/// </summary>
public class SapCollector : MonoBehaviour, Interactable
{
    public string m_name = "$piece_sapcollector";
    public float m_secPerUnit = 10f;
    public int m_maxLevel = 4;
    public ItemDrop m_spawnItem;
    public ResourceRoot m_root;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_root)
            m_root = FindObjectsByType<ResourceRoot>(FindObjectsSortMode.None)
                .Where(r => Vector3.Distance(r.transform.position, transform.position) <= 10f)
                .OrderBy(r => Vector3.Distance(r.transform.position, transform.position)).FirstOrDefault();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateTick", 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " ( " + GetLevel() + " / " + m_maxLevel + " )";

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview || !m_nview.IsValid() || GetLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_Extract(long sender)
    {
        int level = GetLevel();
        if (!m_nview.IsOwner() || level <= 0 || !m_spawnItem) return;
        WorldUtil.Drop(m_spawnItem.gameObject, level, transform.position);
        m_nview.GetZDO().Set("level", 0);
    }

    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", 0) : 0;

    public void UpdateTick()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float dt = WorldUtil.Delta(zdo);
        if (GetLevel() >= m_maxLevel || !m_root || !m_root.CanDrain(1f) || m_secPerUnit <= 0f) return;
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + dt;
        int level = GetLevel();
        while (product >= m_secPerUnit && level < m_maxLevel && m_root.Drain(1f))
        {
            product -= m_secPerUnit;
            level++;
        }
        zdo.Set("level", level);
        zdo.Set(ZDOVars.s_product, level >= m_maxLevel ? 0f : product);
    }
}

/// <summary>A root full of sap: m_maxLevel units at first, fewer as collectors drain it (ZDO "level").</summary>
public class ResourceRoot : MonoBehaviour
{
    public float m_maxLevel = 100f;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("level", m_maxLevel) : 0f;

    public bool CanDrain(float amount) => GetLevel() >= amount;

    public bool Drain(float amount)
    {
        if (!CanDrain(amount) || !m_nview.IsOwner()) return false;
        m_nview.GetZDO().Set("level", GetLevel() - amount);
        return true;
    }
}
