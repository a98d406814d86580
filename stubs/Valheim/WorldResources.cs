// Stand-in for the game Valheim's mineable rocks and pickables (MineRock, MineRock5, Pickable,
// PickableItem), written from this plug-in's calls; not the real game.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A rock of separate parts (m_hitAreas, its colliders): pickaxe damage lowers a part's health
/// (ZDO "Health" + index); a part at zero breaks, dropping m_dropItems, and the rock goes with
/// its last part.
/// </summary>
public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public Collider[] m_hitAreas;
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_hitAreas == null || m_hitAreas.Length == 0) m_hitAreas = GetComponentsInChildren<Collider>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHealth() => m_health;

    /// <summary>An attack of this peer lands: the part whose collider was hit (else the nearest) takes it.</summary>
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        int index = Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (index < 0)
        {
            float best = float.MaxValue;
            for (int i = 0; i < m_hitAreas.Length; i++)
            {
                if (!m_hitAreas[i]) continue;
                float d = (m_hitAreas[i].bounds.center - hit.m_point).sqrMagnitude;
                if (d < best) { best = d; index = i; }
            }
        }
        if (index >= 0) RPC_Hit(ZNet.GetUID(), hit, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview || !m_nview.IsOwner() || hit == null || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length) return;
        Collider area = m_hitAreas[hitAreaIndex];
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("Health" + hitAreaIndex, m_health);
        if (!area || health <= 0f || hit.m_toolTier < m_minToolTier) return;
        health -= hit.m_damage.m_pickaxe;
        zdo.Set("Health" + hitAreaIndex, health);
        if (health > 0f) return;
        WorldUtil.Drop(m_dropItems, area.bounds.center);
        bool left = false;
        for (int i = 0; i < m_hitAreas.Length; i++)
            if (i != hitAreaIndex && m_hitAreas[i] && zdo.GetFloat("Health" + i, m_health) > 0f) left = true;
        if (!left || area.gameObject == gameObject) m_nview.Destroy();
        else Destroy(area.gameObject);
    }
}

/// <summary>
/// A rock whose parts are the colliders below it, collected as hit areas when it wakes: pickaxe
/// damage lowers a part's health (ZDO "health" + index); a part at zero breaks, dropping
/// m_dropItems, and the rock goes with its last part.
/// </summary>
public class MineRock5 : MonoBehaviour
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;
    public List<HitArea> m_hitAreas = new List<HitArea>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = new List<HitArea>();
        ZDO zdo = m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        foreach (Collider c in GetComponentsInChildren<Collider>())
            m_hitAreas.Add(new HitArea { m_collider = c, m_health = zdo != null ? zdo.GetFloat("health" + m_hitAreas.Count, m_health) : m_health });
    }

    /// <summary>An attack of this peer lands: the part whose collider was hit (else the nearest) takes it.</summary>
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (index < 0)
        {
            float best = float.MaxValue;
            for (int i = 0; i < m_hitAreas.Count; i++)
            {
                if (m_hitAreas[i].m_health <= 0f || !m_hitAreas[i].m_collider) continue;
                float d = (m_hitAreas[i].m_collider.bounds.center - hit.m_point).sqrMagnitude;
                if (d < best) { best = d; index = i; }
            }
        }
        if (index >= 0) RPC_Damage(ZNet.GetUID(), hit, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview || !m_nview.IsOwner() || hit == null || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f || !area.m_collider || hit.m_toolTier < m_minToolTier) return;
        area.m_health -= hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set("health" + hitAreaIndex, area.m_health);
        if (area.m_health > 0f) return;
        WorldUtil.Drop(m_dropItems, area.m_collider.bounds.center);
        if (!m_hitAreas.Any(a => a.m_health > 0f) || area.m_collider.gameObject == gameObject) m_nview.Destroy();
        else Destroy(area.m_collider.gameObject);
    }
}

/// <summary>
/// Something to pick (berries, mushrooms, stones, crops): picking drops m_amount of m_itemPrefab
/// (plus the skill bonus and m_extraDrops) and marks it picked (ZDO "picked", "picked_time"). It
/// comes back after m_respawnTimeMinutes; without a respawn time it is gone.
/// </summary>
public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public Skills.SkillType m_pickRaiseSkill;
    public float m_maxLevelBonusChance;
    public int m_bonusYieldAmount = 1;
    public bool m_tarPreventsPicking;
    public Floating m_floating;
    public bool m_picked;
    public ZNetView m_nview;

    /// <summary>0 while the pickable is switched off (ZDO "enabled").</summary>
    public int GetEnabled => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("enabled", 1) : 1;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_picked = m_nview.GetZDO().GetBool("picked", false);
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        if (m_respawnTimeMinutes > 0f) InvokeRepeating("UpdateRespawn", UnityEngine.Random.Range(1f, 5f), 60f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_picked) return "";
        string item = m_itemPrefab && m_itemPrefab.GetComponent<ItemDrop>() ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;
        return (m_overrideName.Length > 0 ? m_overrideName : item) + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    /// <summary>A use: rolls the skill bonus here and asks the owner to pick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview || !m_nview.IsValid() || m_picked || repeat || GetEnabled == 0) return false;
        Floating floating = m_floating ? m_floating : GetComponent<Floating>();
        if (m_tarPreventsPicking && floating && floating.IsInTar()) return false;
        int bonus = 0;
        if (m_pickRaiseSkill != Skills.SkillType.None && character is Player player)
        {
            if (UnityEngine.Random.value < player.GetSkillFactor(m_pickRaiseSkill) * m_maxLevelBonusChance) bonus = m_bonusYieldAmount;
            player.RaiseSkill(m_pickRaiseSkill);
        }
        m_nview.InvokeRPC("RPC_Pick", bonus);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        Vector3 at = transform.position;
        WorldUtil.Drop(m_itemPrefab, m_amount + bonus, at);
        WorldUtil.Drop(m_extraDrops, at);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) m_nview.Destroy();
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (!m_nview || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("picked", picked);
        if (picked) m_nview.GetZDO().Set("picked_time", WorldUtil.Ticks());
    }

    /// <summary>Every 60 s: a picked one comes back once its respawn time has passed.</summary>
    public void UpdateRespawn()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || m_respawnTimeMinutes <= 0f) return;
        if (WorldUtil.Since(m_nview.GetZDO().GetLong("picked_time", 0L)) > m_respawnTimeMinutes * 60f) SetPicked(false);
    }
}

/// <summary>An item lying ready to take (a chest's loot, a feather): using it drops the item and
/// the object is gone.</summary>
public class PickableItem : MonoBehaviour, Interactable
{
    public ItemDrop m_itemPrefab;
    public bool m_picked;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => m_picked || !m_itemPrefab ? "" : m_itemPrefab.m_itemData.m_shared.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview || !m_nview.IsValid() || m_picked || repeat || !m_itemPrefab) return false;
        m_picked = true;
        WorldUtil.Drop(m_itemPrefab.gameObject, 1, transform.position);
        m_nview.Destroy();
        return true;
    }
}
