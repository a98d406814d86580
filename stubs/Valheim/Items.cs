// Stand-in for the game Valheim's classes, written from this plug-in's calls; not the real game.
// Items: ItemDrop (+ ItemData, SharedData), ObjectDB, Recipe, ItemStand, EffectList, Vector2i, Fish.
// The inventory and containers are in ItemsInventory.cs, building pieces in ItemsBuilding.cs.
//
// How a run makes items: build a prefab under an inactive holder GameObject, e.g.
//   var wood = new GameObject("Wood"); wood.transform.SetParent(holder.transform);
//   wood.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_wood";
// and add it to ObjectDB.instance.m_items (and ZNetScene's m_prefabs to spawn it by name).
// ObjectDB.instance.GetItemPrefab("Wood") then finds it; Inventory.AddItem(prefab, amount) or
// AddItem(item) puts items into an inventory; Inventory.Load re-creates items from these prefabs.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A grid cell of an inventory.</summary>
[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>
/// An item lying in the world. Its m_itemData is the item; on a prefab it is the template whose
/// m_shared every item of that prefab shares.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    /// <summary>Every awake item drop.</summary>
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;

    /// <summary>Seconds after which the game's own despawn check removes a drop left alone.</summary>
    const double DespawnSeconds = 3600.0;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        // The item points at its prefab (a copy's reference would point at the copy itself).
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong("spawntime", 0L) == 0L)
            m_nview.GetZDO().Set("spawntime", NowTicks());
        InvokeRepeating(nameof(TimedDestruction), 60f, 60f);
    }

    public void OnDestroy() => s_instances.Remove(this);

    static long NowTicks() => (long)((ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time) * TimeSpan.TicksPerSecond) + 1L;

    /// <summary>Seconds since the drop first appeared in the world (kept in its ZDO as "spawntime").</summary>
    public double GetTimeSinceSpawned()
    {
        if (!m_nview || !m_nview.IsValid()) return 0.0;
        long spawned = m_nview.GetZDO().GetLong("spawntime", 0L);
        return spawned == 0L ? 0.0 : (NowTicks() - spawned) / (double)TimeSpan.TicksPerSecond;
    }

    /// <summary>The game's periodic despawn check (every 60 s): an old drop with nobody near goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimedDestruction()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetTimeSinceSpawned() < DespawnSeconds || IsInsideBase() || InTar() || IsPiece()) return;
        if (Player.IsPlayerInRange(transform.position, 25f)) return;
        m_nview.Destroy();
    }

    /// <summary>Inside the build range of a crafting station.</summary>
    public bool IsInsideBase()
        => CraftingStation.m_allStations.Any(s => s && Vector3.Distance(s.transform.position, transform.position) <= s.GetStationBuildRange());

    public bool InTar()
    {
        Floating floating = GetComponent<Floating>();
        return floating && floating.IsInTar();
    }

    public bool IsPiece() => GetComponent<Piece>();

    /// <summary>The character takes the whole stack into its inventory; the drop goes when it fits.</summary>
    public void Pickup(Humanoid character)
    {
        Inventory inventory = character ? character.GetInventory() : null;
        if (inventory == null || !inventory.CanAddItem(m_itemData, m_itemData.m_stack)) return;
        ItemData item = m_itemData.Clone();
        item.m_pickedUp = true;
        inventory.AddItem(item);
        if (m_nview && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    /// <summary>Spawns amount of the item at the position, as a drop of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab || amount <= 0) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    /// <summary>One item: per-item state, and the prefab's shared data by reference.</summary>
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>
        /// What all items of one prefab share. Not [Serializable]: a copied drop keeps the
        /// prefab's object, so a change to it reaches every item of the prefab.
        /// </summary>
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_armor;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public int m_toolTier;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public PieceTable m_buildPieces;
        }

        /// <summary>A copy with its own custom data; the shared data stays the same object.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon()
            => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
            => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        /// <summary>The tooltip text: the description, then weight and durability.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
        {
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            string text = item.m_shared.m_description + "\n$item_weight: " + (item.m_shared.m_weight * stack).ToString("0.0");
            if (item.m_shared.m_useDurability)
                text += "\n$item_durability: " + Mathf.RoundToInt(item.m_durability) + "/" + Mathf.RoundToInt(item.GetMaxDurability(qualityLevel));
            return text;
        }
    }
}

/// <summary>A fish item (only its type is asked about).</summary>
public class Fish : MonoBehaviour {}

/// <summary>The item, recipe and status effect catalogue. A run fills the lists.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);

    /// <summary>The recipe that makes this item (by its shared name).</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
        => m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(e => e && e.name.GetStableHashCode() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>A stand that shows an item's "attach" model.</summary>
public class ItemStand : MonoBehaviour
{
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public StatusEffect m_guardianPower;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || !GetAttachPrefab(item.m_dropPrefab) || IsUnsupported(item)) return false;
        if (m_supportedItems.Count > 0 && !m_supportedItems.Any(d => d && d.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        return m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    public bool IsUnsupported(ItemDrop.ItemData item)
        => m_unsupportedItems.Any(d => d && d.m_itemData.m_shared.m_name == item.m_shared.m_name);

    /// <summary>The item prefab's child named "attach", or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item ? item.transform.Find("attach") : null;
        return attach ? attach.gameObject : null;
    }
}

/// <summary>Effects (prefabs) spawned together at a place.</summary>
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    /// <summary>
    /// Spawns every enabled effect at the place (scaled); returns the spawned objects. The parent,
    /// variant and id the callers pass change nothing here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID id = default)
    {
        var spawned = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            spawned.Add(go);
        }
        return spawned.ToArray();
    }
}
