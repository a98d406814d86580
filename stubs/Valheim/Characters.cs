// Stand-in for the game Valheim's characters (Character, Humanoid, HitData, Attack and the
// Interactable interface), written from this plug-in's calls; not the real game. The player is in
// CharactersPlayer.cs, skills and status effects in CharactersSkills.cs, tames and drops in
// CharactersDrops.cs.
//
// A character moves plainly each FixedUpdate: m_moveDir times its speed, standing on the first
// collider below it (or on ZoneSystem's ground, or at the height it last stood at when there is
// neither), falling back to it after a jump, and swimming at m_swimDepth below m_waterLevel (the
// level of the water it is in; a run sets it, the default is no water). A character is on the
// "character" layer, so the ground rays pass through characters.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something a player can use with the Use key.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    const float Gravity = 20f;

    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_swimDepth = 1.5f;
    public float m_waterLevel = -10000f;
    public Transform m_eye;

    public ZNetView m_nview;
    public SEMan m_seman;
    public HitData m_lastHit;
    public Vector3 m_moveDir;
    public bool m_run;
    public bool m_crouchToggled;
    public int m_level = 1;

    protected float maxHealth;
    float health;
    bool dead;
    bool tamed;
    bool groundContact;
    bool swimming;
    float verticalSpeed;
    Vector3 jumpVelocity;
    Collider lastGroundCollider;
    Vector3 lastPosition;
    float restHeight;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        maxHealth = m_health;
        health = maxHealth;
        if (gameObject.layer == 0) gameObject.layer = LayerMask.NameToLayer("character");
        lastPosition = transform.position;
        restHeight = lastPosition.y;
        if (!m_eye)
        {
            var eye = new GameObject("EyePos");
            eye.transform.SetParent(transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            m_eye = eye.transform;
        }
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsBoss() => m_boss;
    public int GetLevel() => m_level;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Collider GetLastGroundCollider() => lastGroundCollider;

    // ---- taming: kept in the ZDO when the character has one, as peers read it there

    public bool IsTamed() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false) : tamed;

    public void SetTamed(bool tamed)
    {
        this.tamed = tamed;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    // ---- health: kept in the ZDO when the character has one

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, maxHealth) : health;
    public bool IsDead() => dead;

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, maxHealth);
        this.health = health;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f && !dead) OnDeath();
    }

    /// <summary>Lowers health by the hit's damage; a player's armour takes its share first.</summary>
    public void Damage(HitData hit)
    {
        if (dead || hit == null) return;
        m_lastHit = hit;
        var damage = hit.m_damage;
        if (this is Player p) damage.ApplyArmor(p.GetBodyArmor());
        float total = damage.GetTotalDamage();
        if (total > 0f) SetHealth(GetHealth() - total);
    }

    /// <summary>Drops the loot, sets the defeat key; a creature's body is removed, a player's stays dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        dead = true;
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        var drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (this is Player) return;
        if (m_nview && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    // ---- stamina: a plain character has no limit (the player overrides)

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }

    // ---- movement

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public bool IsOnGround() => groundContact;
    public bool IsSwimming() => swimming;

    /// <summary>Deep enough to swim: the water reaches higher than m_swimDepth above the feet (with a little slack).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InLiquidSwimDepth() => m_waterLevel - transform.position.y > m_swimDepth - 0.2f;

    /// <summary>Works out the swimming state again now, e.g. after the character was moved.</summary>
    public void InvalidateCachedLiquidDepth() => swimming = InLiquidSwimDepth() && !GroundAbove(m_waterLevel - m_swimDepth);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (!IsOnGround() || IsSwimming() || dead) return;
        if (this is Player p)
        {
            if (!p.HaveStamina(p.m_jumpStaminaUsage)) return;
            p.UseStamina(p.m_jumpStaminaUsage);
        }
        verticalSpeed = m_jumpForce;
        jumpVelocity = Flat(m_moveDir) * m_jumpForceForward;
        groundContact = false;
    }

    public virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (dead || dt <= 0f) return;
        UpdateMotion(dt);
        m_seman.Update(dt);
        FixedStep(dt);
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }

    /// <summary>Swims or walks this step.</summary>
    protected virtual void UpdateMotion(float dt)
    {
        InvalidateCachedLiquidDepth();
        if (swimming) UpdateSwimming(dt);
        else UpdateWalking(dt);
    }

    /// <summary>Per-step work of the subclasses (equipment, stats).</summary>
    protected virtual void FixedStep(float dt) { }

    /// <summary>The walking speed of this step; the player adds its gaits, stamina and factors.</summary>
    protected virtual float WalkSpeed(float dt)
    {
        if (m_crouchToggled) return m_crouchSpeed;
        return m_run ? m_runSpeed : m_speed;
    }

    void UpdateWalking(float dt)
    {
        Vector3 move = Flat(m_moveDir) * WalkSpeed(dt) + jumpVelocity;
        var pos = transform.position + move * dt;
        float ground = GroundHeight(pos, out var col);
        if (verticalSpeed > 0f || pos.y > ground + 0.01f)
        {
            verticalSpeed -= Gravity * dt;
            pos.y += verticalSpeed * dt;
        }
        if (pos.y <= ground + 0.01f)
        {
            pos.y = ground;
            verticalSpeed = 0f;
            jumpVelocity = Vector3.zero;
            groundContact = true;
            lastGroundCollider = col;
        }
        else
        {
            groundContact = false;
            lastGroundCollider = null;
        }
        transform.position = pos;
        lastPosition = pos;
        if (groundContact) restHeight = pos.y;
    }

    /// <summary>Swims at m_swimSpeed, held at m_swimDepth below the surface (or on the bottom when that is higher).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        Vector3 targetVel = Flat(m_moveDir) * m_swimSpeed;
        var pos = transform.position + targetVel * dt;
        float ground = GroundHeight(pos, out var col);
        pos.y = Mathf.Max(m_waterLevel - m_swimDepth, ground);
        groundContact = pos.y <= ground + 0.01f;
        lastGroundCollider = groundContact ? col : null;
        verticalSpeed = 0f;
        jumpVelocity = Vector3.zero;
        transform.position = pos;
        lastPosition = pos;
        if (this is Player p) p.OnSwimming(targetVel, dt);
    }

    static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v.sqrMagnitude > 1f ? v.normalized : v;
    }

    bool GroundAbove(float height) => GroundHeight(transform.position, out _) >= height - 0.01f;

    /// <summary>
    /// The first solid surface straight below the point (from 0.5 m above it, so a low step is
    /// climbed), else ZoneSystem's ground height, else the height the character last stood at.
    /// </summary>
    float GroundHeight(Vector3 point, out Collider collider)
    {
        collider = null;
        if (transform.position != lastPosition) restHeight = transform.position.y;
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out var hit, 10000f, mask) && !hit.collider.transform.IsChildOf(transform))
        {
            collider = hit.collider;
            return hit.point.y;
        }
        return ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(point) : restHeight;
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public EffectList m_consumeItemEffects = new EffectList();
    public Inventory m_inventory;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return item == m_rightItem || item == m_leftItem || item == m_hiddenRightItem || item == m_hiddenLeftItem
            || item == m_helmetItem || item == m_chestItem || item == m_legItem || item == m_shoulderItem
            || item == m_utilityItem || item == m_trinketItem;
    }

    /// <summary>Puts the item in its slot, replacing what was there. Refused in deep water (hands stay empty there).</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item)) return false;
        if (IsSwimming() && !IsOnGround()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && IsBothHands(m_leftItem)) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                m_hiddenRightItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && IsBothHands(m_rightItem)) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipHands(triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipHands(triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                if (m_helmetItem != null) UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                if (m_chestItem != null) UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                if (m_legItem != null) UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                if (m_shoulderItem != null) UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                if (m_utilityItem != null) UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                if (m_trinketItem != null) UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        EquipmentChanged();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_hiddenRightItem) m_hiddenRightItem = null;
        if (item == m_hiddenLeftItem) m_hiddenLeftItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_trinketItem) m_trinketItem = null;
        item.m_equipped = false;
        EquipmentChanged();
    }

    static bool IsBothHands(ItemDrop.ItemData item)
    {
        var type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Attach_Atgeir;
    }

    void UnequipHands(bool triggerEquipEffects)
    {
        if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
        if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
    }

    /// <summary>Moves the held items to the back (they stay equipped).</summary>
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = m_leftItem;
        m_rightItem = null;
        m_leftItem = null;
        EquipmentChanged();
    }

    /// <summary>Hides the hands in deep water and wears the held torch down.</summary>
    public void UpdateEquipment(float dt)
    {
        if (IsSwimming() && !IsOnGround()) HideHandItems();
        if (m_rightItem != null && m_rightItem.m_shared.m_useDurability && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            DrainEquipedItemDurability(m_rightItem, dt);
        if (m_leftItem != null && m_leftItem.m_shared.m_useDurability && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            DrainEquipedItemDurability(m_leftItem, dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        // A held item wears by 1 per second.
        item.m_durability = Mathf.Max(0f, item.m_durability - 1f * dt);
        if (item.m_durability <= 0f) UnequipItem(item, false);
    }

    /// <summary>Drops the items that lie outside the inventory grid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToList())
        {
            var cell = item.m_gridPos;
            if (cell.x >= 0 && cell.y >= 0 && cell.x < m_inventory.GetWidth() && cell.y < m_inventory.GetHeight()) continue;
            if (item.m_equipped) UnequipItem(item, false);
            m_inventory.RemoveItem(item);
            ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + transform.up, transform.rotation);
        }
    }

    protected override void FixedStep(float dt) => UpdateEquipment(dt);

    /// <summary>Writes the worn items' prefab hashes into the ZDO (peers read them there) and tells the subclass.</summary>
    protected virtual void EquipmentChanged()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        Slot(zdo, ZDOVars.s_rightItem, ZDOVars.s_rightItemQuality, m_rightItem);
        Slot(zdo, ZDOVars.s_leftItem, ZDOVars.s_leftItemQuality, m_leftItem);
        Slot(zdo, ZDOVars.s_rightBackItem, ZDOVars.s_rightBackItemQuality, m_hiddenRightItem);
        Slot(zdo, ZDOVars.s_leftBackItem, ZDOVars.s_leftBackItemQuality, m_hiddenLeftItem);
        Slot(zdo, ZDOVars.s_shoulderItem, ZDOVars.s_shoulderItemQuality, m_shoulderItem);
        Slot(zdo, ZDOVars.s_helmetItem, 0, m_helmetItem);
        Slot(zdo, ZDOVars.s_chestItem, 0, m_chestItem);
        Slot(zdo, ZDOVars.s_legItem, 0, m_legItem);
        Slot(zdo, ZDOVars.s_utilityItem, 0, m_utilityItem);
        Slot(zdo, ZDOVars.s_trinketItem, 0, m_trinketItem);
    }

    static void Slot(ZDO zdo, int key, int qualityKey, ItemDrop.ItemData item)
    {
        zdo.Set(key, item != null && item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode() : 0);
        if (qualityKey != 0) zdo.Set(qualityKey, item != null ? item.m_quality : 0);
    }
}

/// <summary>One hit: its damage by type, where it landed and who dealt it.</summary>
public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Self }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    [Flags] public enum DamageType { Damage = 0, Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    /// <summary>Damage by type; a struct, so an assignment copies it.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>Armour takes a share of the blows and the elements: damage × 50 / (50 + armour). Plain damage passes.</summary>
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float f = 50f / (50f + ac);
            m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
            m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }
}

/// <summary>An item's attack data (shared by every copy of the item).</summary>
[Serializable]
public class Attack
{
    public float m_attackStamina = 20f;

    /// <summary>Spawns the attack's terrain prefab where the hit met the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
    {
        return prefab ? UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity) : null;
    }
}
