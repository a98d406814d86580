// Stand-in for the game Valheim's production objects (Smelter, Windmill, Fermenter,
// CookingStation, Fireplace, SmokeSpawner, ShieldGenerator), written from this plug-in's calls;
// not the real game. They work with the network time (ZNet.GetTimeSeconds); fuel is ZDO "fuel".

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A smelter (kiln, furnace, windmill...): ore queued in its ZDO ("item0".., count "queued") turns
/// into its product every m_secPerProduct seconds ("bakeTimer"), burning m_fuelPerProduct fuel per
/// product when it takes fuel, under a roof when it needs one and with free smoke.
/// </summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_oreAddedEffects = new EffectList();
    public Windmill m_windmill;
    public bool m_requiresRoof;
    public bool m_haveRoof;
    public bool m_blockedSmoke;
    public SmokeSpawner m_smokeSpawner;
    public Transform m_outputPoint;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre() => m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")";

    public int GetQueueSize() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) : 0;

    public void QueueOre(string name, bool cheated)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        int count = GetQueueSize();
        m_nview.GetZDO().Set("item" + count, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, count + 1);
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public void SetFuel(float fuel)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Math.Max(0f, fuel));
    }

    public float GetBakeTimer() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("bakeTimer", 0f) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmoke() => m_blockedSmoke = m_smokeSpawner && m_smokeSpawner.IsBlocked();

    public void UpdateSmelter()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float left = WorldUtil.Delta(zdo);
        if (m_requiresRoof) Cover.GetCoverForPoint(transform.position, out float cover, out m_haveRoof);
        UpdateSmoke();
        float power = m_windmill ? m_windmill.GetPowerOutput() : 1f;
        if ((m_requiresRoof && !m_haveRoof) || m_blockedSmoke || power <= 0.01f) return;
        left *= power;
        float timer = GetBakeTimer(), fuel = GetFuel();
        float fuelPerSecond = m_fuelPerProduct / Math.Max(0.01f, m_secPerProduct);
        while (left > 0f && GetQueueSize() > 0)
        {
            float step = Math.Min(left, Math.Max(0f, m_secPerProduct - timer));
            if (m_maxFuel > 0)
            {
                if (fuel <= 0f) break;
                if (fuelPerSecond > 0f) step = Math.Min(step, fuel / fuelPerSecond);
                fuel = Math.Max(0f, fuel - step * fuelPerSecond);
            }
            timer += step;
            left -= step;
            if (timer < m_secPerProduct - 0.0001f)
            {
                if (step <= 0f) break;
                continue;
            }
            timer = 0f;
            Spawn(DequeueOre());
        }
        zdo.Set("bakeTimer", GetQueueSize() > 0 ? timer : 0f);
        SetFuel(fuel);
    }

    string DequeueOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int count = GetQueueSize();
        string first = zdo.GetString("item0", "");
        for (int i = 1; i < count; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        zdo.Set("item" + (count - 1), "");
        zdo.Set(ZDOVars.s_queued, count - 1);
        return first;
    }

    void Spawn(string ore)
    {
        ItemConversion conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == ore);
        if (conversion == null || !conversion.m_to) return;
        WorldUtil.Drop(conversion.m_to.gameObject, 1, m_outputPoint ? m_outputPoint.position : transform.position + transform.forward);
    }
}

/// <summary>Drives a smelter with the wind; the stand-in's wind is steady, so it always runs at full power.</summary>
public class Windmill : MonoBehaviour
{
    public float GetPowerOutput() => 1f;
}

/// <summary>
/// A fermenter: an item put in (ZDO "Content", "StartTime") turns into m_producedItems of its
/// product after m_fermentationDuration seconds; using it then taps them.
/// </summary>
public class Fermenter : MonoBehaviour, Interactable
{
    /// <summary>
    /// Unlike this stub, the game's fermenter also checks for cover and reports an Exposed state
    /// when it lacks it, and it cannot be tapped then. Here there is no cover check, so an item
    /// ferments and can be tapped anywhere.
    /// </summary>
    public enum Status { Empty, Fermenting, Ready }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + GetStatus() + ")";

    string GetContent() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("Content", "") : "";

    public double GetFermentationTime() => m_nview && m_nview.IsValid() ? WorldUtil.Since(m_nview.GetZDO().GetLong("StartTime", 0L)) : 0.0;

    public Status GetStatus()
    {
        if (GetContent() == "") return Status.Empty;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    /// <summary>A player puts an item in: one of it leaves the player's inventory.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid() || GetStatus() != Status.Empty || item == null || !item.m_dropPrefab) return false;
        string name = item.m_dropPrefab.name;
        if (!m_conversion.Any(c => c.m_from && c.m_from.gameObject.name == name)) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.InvokeRPC("RPC_AddItem", name);
        return true;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetStatus() != Status.Ready) return false;
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    public void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetContent() != "") return;
        m_nview.GetZDO().Set("Content", name);
        m_nview.GetZDO().Set("StartTime", WorldUtil.Ticks());
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        string content = GetContent();
        ItemConversion conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == content);
        m_nview.GetZDO().Set("Content", "");
        m_nview.GetZDO().Set("StartTime", 0L);
        if (conversion != null && conversion.m_to) WorldUtil.Drop(conversion.m_to.gameObject, conversion.m_producedItems, transform.position + transform.forward);
    }
}

/// <summary>
/// A cooking station (spit, grill, oven): each of m_slots holds an item (ZDO "slot" + i) that is
/// done after its conversion's m_cookTime and burnt after twice that; an oven (m_useFuel) cooks
/// only while it has fuel, burning one per m_secPerFuel seconds.
/// </summary>
public class CookingStation : MonoBehaviour, Interactable
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public EffectList m_fuelAddedEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        InvokeRepeating("UpdateCooking", 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string HoverText() => m_name + (m_useFuel ? " ( $piece_oven_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )" : "");

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public void SetFuel(float fuel)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Math.Max(0f, fuel));
    }

    /// <summary>The slot's item ("" when empty), how long it has cooked, its state, and whether the station can cook now.</summary>
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool fueled)
    {
        ZDO zdo = m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        itemName = zdo != null ? zdo.GetString("slot" + slot, "") : "";
        cookedTime = zdo != null ? zdo.GetFloat("slottime" + slot, 0f) : 0f;
        status = zdo != null ? (Status)zdo.GetInt("slotstatus" + slot, 0) : Status.NotDone;
        fueled = !m_useFuel || GetFuel() > 0f;
    }

    void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slottime" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
    }

    /// <summary>The conversion an item belongs to, by its raw or its cooked prefab name.</summary>
    public ItemConversion GetItemConversion(string itemName)
        => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == itemName || c.m_to && c.m_to.gameObject.name == itemName);

    /// <summary>Seconds of cooking since the last update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDeltaTime() => WorldUtil.Delta(m_nview.GetZDO());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFuel(float dt) => SetFuel(GetFuel() - dt / Math.Max(0.01f, m_secPerFuel));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = GetDeltaTime();
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cooked, out Status status, out bool fueled);
            // Unlike this stub, the game's cooking stations normally cook only over a lit fire.
            // Here there is no fire check, so a slot cooks whenever it holds an item and, on an
            // oven, while fuel is left.
            if (item == "" || !fueled) continue;
            cooking = true;
            cooked += dt;
            ItemConversion conversion = GetItemConversion(item);
            if (conversion != null && status == Status.NotDone && cooked > conversion.m_cookTime)
            {
                item = conversion.m_to ? conversion.m_to.gameObject.name : item;
                status = Status.Done;
            }
            else if (conversion != null && status == Status.Done && m_canOvercookItems && cooked > conversion.m_cookTime * 2f)
            {
                item = m_overCookedItem ? m_overCookedItem.gameObject.name : item;
                status = Status.Burnt;
            }
            SetSlot(i, item, cooked, status);
        }
        if (cooking && m_useFuel) UpdateFuel(dt);
    }

    /// <summary>A player puts a raw item on a free slot: one of it leaves the player's inventory.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid() || item == null || !item.m_dropPrefab) return false;
        string name = item.m_dropPrefab.name;
        if (!m_conversion.Any(c => c.m_from && c.m_from.gameObject.name == name) || FreeSlot() < 0) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.InvokeRPC("RPC_AddItem", name);
        return true;
    }

    /// <summary>Takes the cooked (or burnt) items off.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_RemoveDoneItem");
        return true;
    }

    public void RPC_AddItem(long sender, string name)
    {
        int slot = FreeSlot();
        if (m_nview.IsOwner() && slot >= 0) SetSlot(slot, name, 0f, Status.NotDone);
    }

    public void RPC_RemoveDoneItem(long sender)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cooked, out Status status, out bool fueled);
            if (item == "" || status == Status.NotDone) continue;
            ItemDrop prefab = m_conversion.Select(c => c.m_to).Append(m_overCookedItem).FirstOrDefault(x => x && x.gameObject.name == item);
            if (prefab) WorldUtil.Drop(prefab.gameObject, 1, m_slots[i] ? m_slots[i].position : transform.position);
            SetSlot(i, "", 0f, Status.NotDone);
        }
    }

    int FreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cooked, out Status status, out bool fueled);
            if (item == "") return i;
        }
        return -1;
    }
}

/// <summary>
/// A fire (campfire, torch, hearth, hot tub): it burns one fuel every m_secPerFuel seconds while
/// lit; it is out without fuel (unless m_infiniteFuel), when wet (rain with no roof) or when its
/// smoke is blocked or it is under the ground.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public string m_name = "$piece_fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public SmokeSpawner m_smokeSpawner;
    public EffectList m_fuelAddedEffects = new EffectList();
    public bool m_wet;
    public bool m_blocked;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        InvokeRepeating("UpdateFireplace", 0f, 1f);
    }

    /// <summary>Empty for a fire that takes no fuel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid() || m_infiniteFuel || !m_canRefill) return "";
        return m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) + "/" + (int)m_maxFuel + " )";
    }

    public void RPC_AddFuelAmount(long sender, float amount)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        float fuel = Mathf.Clamp(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) + amount, 0f, m_maxFuel);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    public bool IsBurning()
    {
        if (m_blocked || m_wet) return false;
        return m_infiniteFuel || m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
    }

    public void UpdateFireplace()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = WorldUtil.Delta(m_nview.GetZDO());
        CheckWet();
        CheckUnderTerrain();
        if (m_infiniteFuel || !IsBurning()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) - dt / Math.Max(0.01f, m_secPerFuel);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Math.Max(0f, fuel));
    }

    /// <summary>Wet when it rains on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckWet()
    {
        Cover.GetCoverForPoint(transform.position + Vector3.up, out float cover, out bool roofed);
        m_wet = EnvMan.IsWet() && !roofed;
    }

    /// <summary>Blocked when its smoke cannot rise or the ground is above it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckUnderTerrain()
    {
        bool under = ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(transform.position) > transform.position.y + 0.5f;
        m_blocked = under || m_smokeSpawner && m_smokeSpawner.IsBlocked();
    }
}

/// <summary>Where a fire's smoke rises: blocked when something solid sits just above it.</summary>
public class SmokeSpawner : MonoBehaviour
{
    public bool IsBlocked()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        return Physics.OverlapSphere(transform.position + Vector3.up * 0.5f, 0.25f, mask).Any(c => !c.transform.IsChildOf(transform.root));
    }
}

/// <summary>A shield generator: while it has fuel (ZDO "fuel", m_defaultFuel at first) it shelters
/// everything within m_radius.</summary>
public class ShieldGenerator : MonoBehaviour
{
    static readonly List<ShieldGenerator> s_instances = new List<ShieldGenerator>();
    public string m_name = "";
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public int m_defaultFuel;
    public float m_radius = 10f;
    public EffectList m_fuelAddedEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Start() => s_instances.Add(this);

    void OnDestroy() => s_instances.Remove(this);

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : 0f;

    public void SetFuel(float fuel)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    public static bool IsInsideShield(Vector3 point)
    {
        s_instances.RemoveAll(s => !s);
        return s_instances.Any(s => s.GetFuel() > 0f && Vector3.Distance(s.transform.position, point) < s.m_radius);
    }
}
