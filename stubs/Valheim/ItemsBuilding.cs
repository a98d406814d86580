// Stand-in for the game Valheim's classes, written from this plug-in's calls; not the real game.
// Building: Piece (+ Requirement), PieceTable, CraftingStation, WearNTear, PrivateArea (wards).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A buildable object: name, costs, comfort, and its creator (kept in the ZDO as "creator").</summary>
public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet, CookingAndDrinking, Decoration, Garland, Lantern, Shelf }
    public enum PieceCategory { Misc }

    /// <summary>One material of a recipe or piece.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>m_amount to make it (quality level 0 or 1), m_amountPerLevel per level above.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_repairPiece;
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    long creator;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetComfort() => m_comfort;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", creator) : creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        creator = uid;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    /// <summary>Drops the recoverable materials where the piece stands.</summary>
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req == null || !req.m_resItem || !req.m_recover) continue;
            int left = req.m_amount;
            int max = Math.Max(1, req.m_resItem.m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                GameObject go = Instantiate(req.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = Math.Min(left, max);
                left -= drop.m_itemData.m_stack;
            }
        }
    }
}

/// <summary>The pieces a build tool offers; UpdateAvailable lists the ones the player may build.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
    public List<Piece> m_availablePieces = new List<Piece>();
    public int m_selectedPiece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go.GetComponent<Piece>();
            if (!noPlacementCost && !knownRecipies.Contains(piece.m_name)) continue;
            if (hideUnavailable && !noPlacementCost && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) continue;
            m_availablePieces.Add(piece);
        }
    }

    public Piece GetSelectedPiece()
        => m_selectedPiece >= 0 && m_selectedPiece < m_availablePieces.Count ? m_availablePieces[m_selectedPiece] : null;

    /// <summary>Selects the piece; one not listed as available yet is listed first.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        int index = m_availablePieces.IndexOf(piece);
        if (index < 0 && piece)
        {
            m_availablePieces.Add(piece);
            index = m_availablePieces.Count - 1;
        }
        m_selectedPiece = index;
    }
}

/// <summary>A workbench or other station: crafting and repair while in use, a build range around it.</summary>
public class CraftingStation : MonoBehaviour, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof;
    public bool m_craftRequireFire;
    public bool m_upgrader;
    const float FireRange = 5f;
    public EffectList m_repairItemDoneEffects = new EffectList();

    public void Awake() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);

    /// <summary>The stand-in's stations have no extensions: always level 1.</summary>
    public int GetLevel() => 1;
    public float GetStationBuildRange() => m_rangeBuild;

    public static bool HaveBuildStationInRange(string name, Vector3 point)
        => m_allStations.Any(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.GetStationBuildRange());

    /// <summary>
    /// Usable when roofed (if it needs a roof) and near a fireplace (if it needs fire).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof && !Roofed())
        {
            if (showMessage && player) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
            return false;
        }
        if (m_craftRequireFire && !FireInRange())
        {
            if (showMessage && player) player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        return true;
    }

    bool Roofed() => Roof.Over(gameObject);

    bool FireInRange()
        => UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)
            .Any(f => Vector3.Distance(f.transform.position, transform.position) <= FireRange);

    /// <summary>The local player starts using the station (crafting window), when it is usable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        if (!CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance) InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// A piece's health (kept in the ZDO as "health", full at m_health) and its wear: a piece left
/// in the rain without a roof loses 5% of its health each minute.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, Crystal }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public float m_rainTimer;
    public ZNetView m_nview;
    const float RainInterval = 60f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_rainTimer = Time.time;
    }

    public void Update() => UpdateWear(Time.time);

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool exposed = m_noRoofWear && EnvMan.IsWet() && !Roof.Over(gameObject);
        if (!exposed)
        {
            m_rainTimer = time;
            return;
        }
        if (time - m_rainTimer < RainInterval) return;
        m_rainTimer = time;
        float health = GetHealth() - m_health * 0.05f;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Remove();
    }

    /// <summary>Back to full health; false when nothing needed repair.</summary>
    public bool Repair()
    {
        if (!m_nview || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    /// <summary>Breaks the piece: its materials drop and it is destroyed.</summary>
    public void Remove()
    {
        Piece piece = GetComponent<Piece>();
        if (piece) piece.DropResources();
        if (m_nview && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}

/// <summary>A roof over an object: Cover's ray straight up, from the top of its own colliders.</summary>
internal static class Roof
{
    internal static bool Over(GameObject go)
    {
        Vector3 from = go.transform.position;
        foreach (Collider own in go.GetComponentsInChildren<Collider>())
            from.y = Math.Max(from.y, own.bounds.max.y);
        Cover.GetCoverForPoint(from, out _, out bool roofed, 0.1f);
        return roofed;
    }
}

/// <summary>A ward: inside its radius only its creator and permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public Piece m_piece;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>Switched on in the ZDO ("enabled").</summary>
    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);

    public bool IsInside(Vector3 point, float radius)
        => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>Permitted players are kept in the ZDO: "permitted" (count) and "pu_id0", "pu_id1"...</summary>
    public bool IsPermitted(long playerID)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt("permitted", 0);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }

    bool HaveAccess(long playerID) => (m_piece && m_piece.GetCreator() == playerID) || IsPermitted(playerID);

    /// <summary>False when the point lies in an enabled ward the local player has no access to.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a && a.IsEnabled() && a.IsInside(point, radius) && !a.HaveAccess(id));
    }
}
