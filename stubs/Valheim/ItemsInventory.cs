// Stand-in for the game Valheim's classes, written from this plug-in's calls; not the real game.
// Inventories and containers: Inventory, Container, TombStone.
//
// A chest keeps its inventory in its ZDO under "items" (ZDOVars.s_items): Save writes
// Inventory.Save into a ZPackage and stores it as base64; Load (run from Awake and from Update
// whenever the ZDO's DataRevision moved) reads it back. Any change of the inventory saves it.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Items on a grid of m_width x m_height cells; row 0 is the top row (the hotbar).</summary>
public class Inventory
{
    const int Version = 1;

    public string m_name;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    public ItemDrop.ItemData GetItemAt(int x, int y)
        => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    bool Inside(Vector2i p) => p.x >= 0 && p.y >= 0 && p.x < m_width && p.y < m_height;

    /// <summary>
    /// A free cell, or (-1, -1). Top first scans from row 0 down; otherwise row 0 (the hotbar) is
    /// taken last.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int r = 0; r < m_height; r++)
        {
            int y = topFirst ? r : (r + 1) % m_height;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Equipable items (weapons, tools, armour, ammo) go to the top row first.</summary>
    public bool TopFirst(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility: case ItemDrop.ItemData.ItemType.Trinket:
            case ItemDrop.ItemData.ItemType.Ammo: case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                return true;
            default:
                return false;
        }
    }

    int EmptySlots() => m_width * m_height - m_inventory.Count(i => Inside(i.m_gridPos));

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    /// <summary>Room for stack more of the item: space left on its stacks plus empty cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        long room = EmptySlots() * (long)max;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (!ReferenceEquals(other, item) && Stacks(other, item)) room += Math.Max(0, max - other.m_stack);
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>
    /// Adds the whole stack: first onto stacks of the same item up to the maximum stack size, the
    /// rest into free cells (the item itself takes the first one). False, and nothing changes,
    /// when it does not fit.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left == 0) break;
            if (ReferenceEquals(other, item) || !Stacks(other, item) || other.m_stack >= max) continue;
            int moved = Math.Min(left, max - other.m_stack);
            other.m_stack += moved;
            left -= moved;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData piece = first ? item : item.Clone();
            first = false;
            piece.m_stack = Math.Min(left, max);
            piece.m_gridPos = FindEmptySlot(TopFirst(item));
            m_inventory.Add(piece);
            left -= piece.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Adds amount items of the prefab; returns the item made, or null when it does not fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    /// <summary>Puts amount of the item in the cell: an empty cell, or onto the same item there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || !Inside(new Vector2i(x, y))) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_stack + amount > Math.Max(1, there.m_shared.m_maxStackSize)) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData piece = item.Clone();
            piece.m_stack = amount;
            piece.m_equipped = false;
            piece.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(piece);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes amount from the item's stack; the item leaves when its stack is used up.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// Takes amount items of this name (any quality when itemQuality is negative; with
    /// worldLevelBased only items of at least the world level), in list order.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
        => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
            && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true)
        => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    /// <summary>True when an item of the inventory marked as cheated is one of the requirements.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ItemCheated(Piece.Requirement[] resources, int qualityLevel = 1, bool matchWorldLevel = true)
        => resources.Any(r => r.m_resItem && r.GetAmount(qualityLevel) > 0
            && m_inventory.Any(i => i.m_cheated && Matches(i, r.m_resItem.m_itemData.m_shared.m_name, -1, matchWorldLevel)));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems = false)
        => allowAllItems || m_inventory.All(i => i.m_shared.m_teleportable);

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

    /// <summary>Items that use durability and have lost some.</summary>
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_buildPieces && !tables.Contains(item.m_shared.m_buildPieces)) tables.Add(item.m_shared.m_buildPieces);
    }

    /// <summary>The first eight cells of row 0; with includeEmpty, empty cells give null entries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetHotbar(bool includeEmpty = false)
    {
        var bar = new List<ItemDrop.ItemData>();
        for (int x = 0; x < Math.Min(8, m_width); x++)
        {
            ItemDrop.ItemData item = GetItemAt(x, 0);
            if (item != null || includeEmpty) bar.Add(item);
        }
        return bar;
    }

    /// <summary>Tells the owner (m_onChanged) that the items changed. The flags change nothing here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool equipmentChanged = false, bool silent = false) => m_onChanged?.Invoke();

    /// <summary>Writes every item: prefab name, stack, durability, cell, equipped, quality, variant,
    /// crafter, custom data, world level, picked up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            var custom = item.m_customData ?? new Dictionary<string, string>();
            pkg.Write(custom.Count);
            foreach (KeyValuePair<string, string> pair in custom)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value ?? "");
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    /// <summary>
    /// Replaces the items with those written by Save, each made again from its ObjectDB prefab
    /// (keeping the prefab's shared data) and put back in its saved cell. Items whose prefab is
    /// unknown are left out.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != Version) throw new InvalidOperationException("Unknown inventory version " + version);
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>();
            int entries = pkg.ReadInt();
            for (int e = 0; e < entries; e++) custom[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();

            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                Debug.LogWarning("Inventory " + m_name + ": no item prefab '" + prefabName + "', item left out");
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = custom;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>A chest (or a cart's, a grave's box): an inventory kept in the ZDO.</summary>
public class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;
    public Piece m_piece;
    public Vagon m_wagon;
    public Inventory m_inventory;
    public uint m_lastRevision;
    bool inUse;
    bool loading;
    string loadedItems = "";

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_wagon = GetComponentInParent<Vagon>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }

    public void Update()
    {
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    public bool IsInUse() => inUse;

    /// <summary>Public chests are open to all; private ones only to the piece's creator.</summary>
    public bool CheckAccess(long playerID)
        => m_privacy == PrivacySetting.Public || !m_piece || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;

    /// <summary>Marks the chest open or closed, in the ZDO too (the owner does this).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!m_nview || !m_nview.IsOwner() || this.inUse == inUse) return;
        this.inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    /// <summary>Opens the chest in the inventory window for the local player, if allowed.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (!CheckAccess(player.GetPlayerID()) || IsInUse())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        // Showing the chest marks it in use (InventoryGui.Show), closing it marks it free.
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    void OnContainerChanged()
    {
        if (!loading && IsOwner()) Save();
    }

    /// <summary>Writes the inventory into the ZDO's "items".</summary>
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        loadedItems = Convert.ToBase64String(pkg.GetArray());
        zdo.Set(ZDOVars.s_items, loadedItems);
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>
    /// Reads the inventory from the ZDO when its data changed since the last load or save; the
    /// items are made again only when "items" itself changed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        string items = zdo.GetString(ZDOVars.s_items, "");
        if (items == loadedItems) return;
        loadedItems = items;
        if (items.Length == 0) return;
        loading = true;
        try { m_inventory.Load(new ZPackage(Convert.FromBase64String(items))); }
        finally { loading = false; }
    }
}

/// <summary>A grave: a container holding a dead player's items.</summary>
public class TombStone : MonoBehaviour
{
    public Container m_container;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    /// <summary>Records whose grave it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("ownerName", ownerName ?? "");
        m_nview.GetZDO().Set("owner", ownerUID);
    }
}
