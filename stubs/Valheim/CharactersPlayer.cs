// Stand-in for the game Valheim's Player and PlayerController, written from this plug-in's calls;
// not the real game.
//
// A run makes a player by adding Player to a GameObject (with a ZNetView when the network
// stand-in is up): Awake gives it an inventory, Skills and a place in the player list; the run
// sets Player.m_localPlayer itself (and SetPlayerID). Keys read by the local player each frame
// (plain Input, not ZInput): E use the hovered object, F guardian power, 1-8 hotbar, Mouse0 place
// (build mode: a tool with build pieces in the right hand), Mouse1 remove. PlayerController reads
// W A S D (move), LeftShift (run), Space (jump) and LeftControl (crouch toggle).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_swimStaminaDrain = 5f;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_equipDelay = 1f;
    public int m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public int m_placeRotation;
    public bool m_noPlacementCost;
    public float m_lastToolUseTime;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    /// <summary>Unique keys; a key with a value is kept as "key=value".</summary>
    public HashSet<string> m_uniques = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Messages shown to this player, oldest first (the last 50).</summary>
    public readonly List<string> m_messages = new List<string>();

    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;

    public GameObject m_hovering;
    public Ship m_controlledShip;
    public CraftingStation m_currentStation;

    Skills skills;
    long playerID;
    string playerName = "";
    float stamina;
    float maxStamina;
    float maxEitr;
    float staminaRegenTimer;
    float knownTimer;
    readonly List<EquipAction> equipQueue = new List<EquipAction>();
    bool teleporting;
    Transform attached;
    bool attachedToShip;
    float teleportTimer;
    Vector3 teleportPos;
    Quaternion teleportRot;
    static GameObject ghostHolder;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        GetTotalFoodValue(out float hp, out float sta, out float eit);
        maxHealth = hp;
        SetHealth(hp);
        maxStamina = stamina = sta;
        maxEitr = eit;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_placementGhost) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // ---- players

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (var p in s_players)
            if (p && Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (var p in s_players)
        {
            if (!p) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => p && Vector3.Distance(p.transform.position, point) < range);

    public void SetPlayerID(long playerID, string name)
    {
        this.playerID = playerID;
        playerName = name ?? "";
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, playerID) : playerID;
    public string GetPlayerName() => playerName;
    public string GetHoverName() => playerName;

    /// <summary>What another player sees when hovering this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => playerName;

    public Skills GetSkills() => skills;
    public SEMan GetSEMan() => m_seman;
    public bool NoCostCheat() => m_noPlacementCost;
    /// <summary>
    /// These three always give false in this stub, while the game reports its real cutscene, attack
    /// and dodge states, so the checks on them in TakeInput and Interact never block anything here.
    /// </summary>
    public bool InCutscene() => false;
    public bool InAttack() => false;
    public bool InDodge() => false;
    public bool IsTeleporting() => teleporting;
    public Ship GetControlledShip() => m_controlledShip;

    /// <summary>Sits the player at the point (a chair, a bench on a ship) until AttachStop.</summary>
    public void AttachStart(Transform attachPoint, bool onShip)
    {
        attached = attachPoint;
        attachedToShip = onShip;
    }

    public void AttachStop()
    {
        attached = null;
        attachedToShip = false;
    }

    public bool IsAttached() => attached;
    public bool IsAttachedToShip() => attached && attachedToShip;
    public GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool notify = true)
    {
        m_messages.Add(msg);
        if (m_messages.Count > 50) m_messages.RemoveAt(0);
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        value = null;
        foreach (var u in m_uniques)
        {
            if (u == key) { value = ""; return true; }
            if (u.StartsWith(key + "=", StringComparison.Ordinal)) { value = u.Substring(key.Length + 1); return true; }
        }
        return false;
    }

    // ---- skills

    public float GetSkillLevel(Skills.SkillType skill) => skills.GetSkillLevel(skill);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(Skills.SkillType skill) => skills.GetSkillFactor(skill);

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => skills.RaiseSkill(skill, value);

    public void OnSkillLevelup(Skills.SkillType skill, float level)
        => Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + Skills.SkillName(skill) + ": " + (int)level);

    // ---- vitals: health, stamina, eitr

    /// <summary>Max health, stamina and eitr from the base values (no food in the stand-in).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // Only the base values count in this stub, while the game adds the health, stamina and
        // eitr of each food being eaten on top of them.
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
    }

    public void SetMaxHealth(float health, bool flashBar)
    {
        maxHealth = Mathf.Max(1f, health);
        if (GetHealth() > maxHealth) SetHealth(maxHealth);
    }

    public void SetMaxStamina(float stamina, bool flashBar)
    {
        maxStamina = Mathf.Max(0f, stamina);
        this.stamina = Mathf.Min(this.stamina, maxStamina);
    }

    public void SetMaxEitr(float eitr, bool flashBar) => maxEitr = Mathf.Max(0f, eitr);

    public float GetMaxStamina() => maxStamina;
    public float GetStamina() => stamina;
    public override bool HaveStamina(float amount = 0f) => stamina > amount;

    public override void UseStamina(float v)
    {
        if (v <= 0f) return;
        stamina = Mathf.Max(0f, stamina - v);
        staminaRegenTimer = m_staminaRegenDelay;
    }

    public void AddStamina(float v) => stamina = Mathf.Clamp(stamina + v, 0f, maxStamina);

    /// <summary>The carry limit with the status effects' bonuses.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>The armour of the worn items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        // Each piece adds only its shared base armour, so quality is ignored, while the game adds
        // the item's per-level armour for each quality above 1.
        return new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.m_shared.m_armor);
    }

    /// <summary>The comfort where the player stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetComfortLevel()
    {
        Cover.GetCoverForPoint(GetEyePoint(), out float cover, out bool roofed, 0.5f);
        return SE_Rested.CalculateComfortLevel(roofed && cover >= 0.8f, transform.position);
    }

    /// <summary>
    /// Both speed factors are fixed at 1 in this stub, so jog and run speeds never change, while
    /// the game scales them with the Jog and Run skills and with the movement modifiers of worn
    /// equipment.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;

    protected override float WalkSpeed(float dt)
    {
        if (m_crouchToggled) return m_crouchSpeed;
        if (m_run && CheckRun(dt)) return m_runSpeed * GetRunSpeedFactor();
        return m_speed * GetJogSpeedFactor();
    }

    /// <summary>Running costs stamina; without enough of it, or when overloaded, the player jogs.</summary>
    bool CheckRun(float dt)
    {
        if (m_moveDir.sqrMagnitude < 0.01f || IsEncumbered()) return false;
        float drain = m_runStaminaDrain * dt;
        m_seman.ModifyRunStaminaDrain(drain, ref drain);
        if (!HaveStamina(drain)) return false;
        UseStamina(drain);
        return true;
    }

    /// <summary>Swimming with a direction costs stamina and trains Swim.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSwimming(Vector3 targetVel, float dt)
    {
        if (targetVel.sqrMagnitude < 0.01f) return;
        UseStamina(m_swimStaminaDrain * dt);
        RaiseSkill(Skills.SkillType.Swim, dt * 0.1f);
    }

    void UpdateStats(float dt)
    {
        GetTotalFoodValue(out float hp, out float sta, out float eit);
        SetMaxHealth(hp, false);
        SetMaxStamina(sta, false);
        SetMaxEitr(eit, false);
        if (staminaRegenTimer > 0f) staminaRegenTimer -= dt;
        else if (stamina < maxStamina)
        {
            float multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            AddStamina(m_staminaRegen * multiplier * dt);
        }
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
    }

    // ---- teleport

    /// <summary>Starts a teleport; the player arrives a second later (false while already teleporting).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The arrival comes after a fixed second, and distantTeleport is ignored in this stub,
        // while the game waits for the destination area to load before moving the player.
        if (teleporting || IsDead()) return false;
        teleporting = true;
        teleportTimer = 0f;
        teleportPos = pos;
        teleportRot = rot;
        return true;
    }

    void UpdateTeleport(float dt)
    {
        if (!teleporting) return;
        teleportTimer += dt;
        if (teleportTimer < 1f) return;
        transform.SetPositionAndRotation(teleportPos, teleportRot);
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(teleportPos);
        InvalidateCachedLiquidDepth();
        teleporting = false;
    }

    // ---- frame

    /// <summary>An attached player stays at its point; otherwise it moves as any character.</summary>
    protected override void UpdateMotion(float dt)
    {
        if (attached) transform.SetPositionAndRotation(attached.position, attached.rotation);
        else base.UpdateMotion(dt);
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        if (IsDead()) return;
        UpdateStats(dt);
        UpdateEquipQueue();
        if (this != m_localPlayer) return;
        knownTimer += dt;
        if (knownTimer >= 1f) { knownTimer = 0f; UpdateKnownRecipesList(); }
        bool takeInput = TakeInput();
        UpdateHover();
        if (takeInput)
        {
            if (Input.GetKeyDown(KeyCode.E) && m_hovering) Interact(m_hovering, false, Input.GetKey(KeyCode.LeftShift));
            if (Input.GetKeyDown(KeyCode.F)) StartGuardianPower();
            for (int i = 1; i <= 8; i++)
                if (Input.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
        }
        UpdatePlacement(takeInput, dt);
    }

    /// <summary>Whether the player's own keys act now (no menu open, alive, not teleporting).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
        => !IsDead() && !IsTeleporting() && !InCutscene() && !InventoryGui.IsVisible() && !Menu.IsVisible()
            && (!Chat.instance || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible();

    /// <summary>Looks along the eye for something to use within reach.</summary>
    void UpdateHover()
    {
        var eye = GetEyePoint();
        var dir = m_eye ? m_eye.forward : transform.forward;
        m_hovering = Physics.Raycast(eye, dir, out var hit, m_maxInteractDistance, m_removeRayMask | LayerMask.GetMask("character"))
            && !hit.collider.transform.IsChildOf(transform) ? hit.collider.gameObject : null;
    }

    /// <summary>Uses the object (or its parent) that can be interacted with.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || InAttack() || InDodge()) return;
        var target = go.GetComponentInParent<Interactable>();
        target?.Interact(this, hold, alt);
    }

    /// <summary>Uses the item in hotbar slot 1..n (the first inventory row).</summary>
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(item);
    }

    /// <summary>Equips or unequips the item; armour takes m_equipDelay seconds to put on or off.</summary>
    public void UseItem(ItemDrop.ItemData item)
    {
        var type = item.m_shared.m_itemType;
        bool armour = type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
            || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder;
        if (IsItemEquiped(item))
        {
            if (armour) QueueUnequipAction(item); else UnequipItem(item);
        }
        else if (armour) QueueEquipAction(item);
        else EquipItem(item);
    }

    /// <summary>Puts the item on once the delay has passed (asking again cancels).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueEquipAction(ItemDrop.ItemData item) => Queue(item, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnequipAction(ItemDrop.ItemData item) => Queue(item, false);

    void Queue(ItemDrop.ItemData item, bool equip)
    {
        if (item == null) return;
        if (equipQueue.RemoveAll(a => a.Item == item) > 0) return;
        // Every item waits the same m_equipDelay in this stub, while the game uses each item's own
        // equip duration from its shared data.
        equipQueue.Add(new EquipAction { Item = item, Equip = equip, Due = Time.time + m_equipDelay });
    }

    void UpdateEquipQueue()
    {
        if (equipQueue.Count == 0 || Time.time < equipQueue[0].Due) return;
        var action = equipQueue[0];
        equipQueue.RemoveAt(0);
        if (action.Equip) EquipItem(action.Item);
        else UnequipItem(action.Item);
    }

    sealed class EquipAction
    {
        internal ItemDrop.ItemData Item;
        internal bool Equip;
        internal float Due;
    }

    // ---- guardian power

    public string GetGuardianPowerName() => m_guardianPower;

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianSE = m_guardianPower.Length > 0 && ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(m_guardianPower.GetStableHashCode()) : null;
    }

    /// <summary>Uses the selected power when it is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        ActivateGuardianPower();
        return true;
    }

    /// <summary>Gives the power to the players within 10 m and starts its cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        var near = new List<Player>();
        GetPlayersInRange(transform.position, 10f, near);
        foreach (var p in near) p.GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true, 0, 0f, -1);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- known recipes and materials

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);

    /// <summary>Learns the carried materials, then the recipes and pieces they allow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList()
    {
        foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        if (ObjectDB.instance)
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                if (!recipe.m_enabled || !recipe.m_item || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) continue;
                if (HaveRequirements(recipe, true, 0)) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }
        var tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        foreach (var table in tables)
            foreach (var go in table.m_pieces)
            {
                var piece = go.GetComponent<Piece>();
                if (!m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown)) m_knownRecipes.Add(piece.m_name);
            }
    }

    // ---- requirements and costs

    /// <summary>A recipe is possible with its station in use (discovery: with its materials known) and the items.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && recipe.m_craftingStation && (!m_currentStation || m_currentStation.m_name != recipe.m_craftingStation.m_name)) return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in piece.m_resources)
        {
            if (!req.m_resItem) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (req.m_amount > 0 && !m_knownMaterial.Contains(name)) return false;
            }
            else if (m_inventory.CountItems(name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    /// <summary>A piece is buildable with its station in range (known: its materials seen) and the items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation && mode == RequirementMode.CanBuild
            && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        foreach (var req in piece.m_resources)
        {
            if (!req.m_resItem || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (mode == RequirementMode.CanAlmostBuild) { if (!m_inventory.HaveItem(name)) return false; }
            else if (m_inventory.CountItems(name) < req.m_amount) return false;
        }
        return true;
    }

    /// <summary>The first ingredient of the recipe that the inventory holds enough of, in the lowest quality that does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0;
        extraAmount = 0;
        foreach (var req in recipe.m_resources)
        {
            if (!req.m_resItem || req.GetAmount(qualityLevel) <= 0) continue;
            int count = req.GetAmount(qualityLevel) * craftMultiplier;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            for (int q = 0; q <= req.m_resItem.m_itemData.m_shared.m_maxQuality; q++)
            {
                var item = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == q && inventory.CountItems(name, q) >= count);
                if (item == null) continue;
                amount = count;
                extraAmount = req.m_extraAmountOnlyOneIngredient;
                return item;
            }
        }
        return null;
    }

    /// <summary>Takes the requirements (times the multiplier) from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (!req.m_resItem) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    // ---- building

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;

    public void SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces) m_buildPieces.SetSelectedPiece(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina()
    {
        var tool = GetRightItem();
        return tool?.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackStamina : 0f;
    }

    /// <summary>Each placement wears the tool by 1.</summary>
    public float GetPlaceDurability(ItemDrop.ItemData tool) => 1f;

    /// <summary>The right hand's build table is the one in use.</summary>
    protected override void EquipmentChanged()
    {
        base.EquipmentChanged();
        var table = m_rightItem?.m_shared.m_buildPieces;
        if (table == m_buildPieces) return;
        m_buildPieces = table;
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
    }

    /// <summary>Builds with the selected piece (Mouse0) or removes the aimed one (Mouse1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || IsDead()) return;
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        if (Input.GetKeyDown(KeyCode.Mouse1))
        {
            RemovePiece();
            return;
        }
        if (!Input.GetKeyDown(KeyCode.Mouse0)) return;
        var piece = GetSelectedPiece();
        if (!piece) return;
        var tool = GetRightItem();
        if (piece.m_repairPiece)
        {
            Repair(tool, piece);
            return;
        }
        float cost = GetBuildStamina();
        if (!HaveStamina(cost))
        {
            Message(MessageHud.MessageType.Center, "$msg_nostamina");
            return;
        }
        if (!TryPlacePiece(piece)) return;
        if (!NoCostCheat()) ConsumeResources(piece.m_resources, 0, -1, 1);
        UseStamina(cost);
        m_lastToolUseTime = Time.time;
        if (tool != null && tool.m_shared.m_useDurability) tool.m_durability -= GetPlaceDurability(tool) * Game.m_durabilityRate;
        if (m_buildPieces.m_skill != Skills.SkillType.None) RaiseSkill(m_buildPieces.m_skill, 1f);
    }

    /// <summary>
    /// Keeps a ghost of the selected piece 2 m in front of the player (on the ground below it),
    /// turned by m_placeRotation × 22.5°; the ghost is inactive while the spot is not allowed
    /// (another biome than the piece's m_onlyInBiome).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var piece = GetSelectedPiece();
        if (!piece)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (!m_placementGhost || Utils.GetPrefabName(m_placementGhost) != Utils.GetPrefabName(piece.gameObject))
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            if (!ghostHolder)
            {
                ghostHolder = new GameObject("PlacementGhosts");
                ghostHolder.SetActive(false);
            }
            m_placementGhost = Instantiate(piece.gameObject, ghostHolder.transform);
            m_placementGhost.name = piece.gameObject.name;
        }
        var forward = transform.forward;
        forward.y = 0f;
        // The ghost always sits a fixed 2 m ahead of the body in this stub, while the game puts it
        // where the camera's ray meets a surface within reach, with snapping and many more
        // placement checks.
        var point = transform.position + (forward.sqrMagnitude > 0f ? forward.normalized : Vector3.forward) * 2f;
        if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var hit, 4f, m_removeRayMask)) point = hit.point;
        m_placementGhost.transform.SetPositionAndRotation(point, transform.rotation * Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f));
        var ghostPiece = m_placementGhost.GetComponent<Piece>();
        bool valid = ghostPiece.m_onlyInBiome == Heightmap.Biome.None || (Heightmap.FindBiome(point) & ghostPiece.m_onlyInBiome) != 0;
        m_placementGhost.SetActive(valid);
    }

    /// <summary>Places the piece at the ghost when the spot is allowed and the costs are there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (!m_placementGhost || !m_placementGhost.activeSelf)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!NoCostCheat() && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, m_inventory.ItemCheated(piece.m_resources));
        return true;
    }

    /// <summary>Creates the piece in the world, made by this player, with its place effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool itemCheated)
    {
        // doAttack and itemCheated are ignored in this stub, while the game starts the tool's
        // build attack when doAttack is set.
        var go = Instantiate(piece.gameObject, pos, rot);
        var placed = go.GetComponent<Piece>();
        if (placed) placed.SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(pos, rot, go.transform, 1f, -1);
    }

    /// <summary>Removes the piece the camera aims at (within the place distance of the eye) when it may be removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        var piece = AimedPiece();
        if (!piece) return false;
        // Only m_canBeRemoved is checked in this stub, while the game also refuses removal inside
        // a ward the player has no access to.
        if (!piece.m_canBeRemoved)
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        piece.DropResources();
        var view = piece.GetComponent<ZNetView>();
        if (view && view.IsValid()) view.Destroy();
        else Destroy(piece.gameObject);
        return true;
    }

    /// <summary>Repairs the aimed piece with the tool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        var piece = AimedPiece();
        var wear = piece ? piece.GetComponent<WearNTear>() : null;
        if (!wear || !wear.Repair()) return;
        piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1);
        Message(MessageHud.MessageType.TopLeft, "$msg_repaired");
    }

    Piece AimedPiece()
    {
        var from = GameCamera.instance ? GameCamera.instance.transform : m_eye;
        if (!from || !m_eye) return null;
        if (!Physics.Raycast(from.position, from.forward, out var hit, 50f, m_removeRayMask)) return null;
        if (Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return null;
        return hit.collider.GetComponentInParent<Piece>();
    }

    // ---- spawn and save

    /// <summary>Called once the player is in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        knownTimer = 0f;
        UpdateKnownRecipesList();
    }

    /// <summary>Writes the player's own data: inventory, skills, known things, uniques, custom data, power.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // The layout here (version 1, then inventory, skills, sets, custom data and power) differs
        // from the game's Save, which writes a higher version and more fields, such as health,
        // stamina, foods and appearance, in another order, so packages from one cannot be read by
        // the other.
        pkg.Write(1);
        m_inventory.Save(pkg);
        skills.Save(pkg);
        WriteSet(pkg, m_knownRecipes);
        WriteSet(pkg, m_knownMaterial);
        WriteSet(pkg, m_uniques);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_guardianPower);
        pkg.Write(m_guardianPowerCooldown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_inventory.Load(pkg);
        skills.Load(pkg);
        ReadSet(pkg, m_knownRecipes);
        ReadSet(pkg, m_knownMaterial);
        ReadSet(pkg, m_uniques);
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        SetGuardianPower(pkg.ReadString());
        m_guardianPowerCooldown = pkg.ReadSingle();
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList())
        {
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (var s in set) pkg.Write(s);
    }

    static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) set.Add(pkg.ReadString());
    }
}

/// <summary>Turns the local player's keys into its movement.</summary>
public class PlayerController : MonoBehaviour
{
    public Player m_character;

    public void Awake() => m_character = GetComponent<Player>();

    public void FixedUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetMoveDir(Vector3.zero);
            m_character.m_run = false;
            return;
        }
        var t = m_character.transform;
        var move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += t.forward;
        if (Input.GetKey(KeyCode.S)) move -= t.forward;
        if (Input.GetKey(KeyCode.D)) move += t.right;
        if (Input.GetKey(KeyCode.A)) move -= t.right;
        move.y = 0f;
        m_character.SetMoveDir(move.sqrMagnitude > 0f ? move.normalized : Vector3.zero);
        m_character.m_run = Input.GetKey(KeyCode.LeftShift);
        if (Input.GetKeyDown(KeyCode.LeftControl)) m_character.m_crouchToggled = !m_character.m_crouchToggled;
        if (Input.GetKeyDown(KeyCode.Space)) m_character.Jump();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !InInventoryEtc() && m_character.TakeInput();

    /// <summary>A game window that takes the keys is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InInventoryEtc() => InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible();
}
