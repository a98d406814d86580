// Stand-in for the game Valheim's skills and status effects (Skills, SEMan, StatusEffect,
// SE_Rested), written from this plug-in's calls; not the real game.
//
// Skills: m_skills holds the definitions (a run adds the ones it needs, as the player prefab
// would); a skill id counts once IsSkillValid says so (the enum's own values; the plug-in patches
// it for its custom ids), and is named "$skill_" + its id in lower case. A level rises by one each
// time the raised amount reaches the next level's number (level 0 → 1 needs 1, 1 → 2 needs 2, ...).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        public float GetNextLevelRequirement() => m_level + 1f;

        /// <summary>Adds the step times the factor; true when a level was gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f || factor <= 0f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            bool up = false;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level += 1f;
                up = true;
            }
            return up;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public void Awake() => m_player = GetComponent<Player>();

    public static string SkillName(SkillType type) => "$skill_" + type.ToString().ToLower();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => type != SkillType.None && type != SkillType.All && Enum.IsDefined(typeof(SkillType), type);

    public SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(d => d.m_skill == type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var skill)) return skill;
        skill = new Skill(GetSkillDef(skillType) ?? new SkillDef { m_skill = skillType });
        m_skillData[skillType] = skill;
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
        => IsSkillValid(skillType) && m_skillData.TryGetValue(skillType, out var skill) ? skill.m_level : 0f;

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (!IsSkillValid(skillType)) return;
        var skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player) m_player.OnSkillLevelup(skillType, skill.m_level);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (!IsSkillValid(type)) continue;
            var skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}

/// <summary>The status effects on one character.</summary>
public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se && se.NameHash() == nameHash);

    /// <summary>Adds ObjectDB's effect of that name (null when there is none).</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int ignoredLevel = -1)
    {
        var template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, resetTime, itemLevel, skillLevel, ignoredLevel) : null;
    }

    /// <summary>
    /// Adds a copy of the effect; an effect of the same name already on the character is kept
    /// (its time restarts with resetTime) and returned. Null when the effect refuses this character.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int ignoredLevel = -1)
    {
        if (!statusEffect || !m_character) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        var se = statusEffect.Clone();
        se.SetLevel(itemLevel, skillLevel);
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    /// <summary>Runs the effects' clocks; finished ones are removed.</summary>
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            if (!se) { m_statusEffects.Remove(se); continue; }
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        foreach (var se in m_statusEffects) if (se) se.ModifyRunStaminaDrain(baseDrain, ref drain);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (var se in m_statusEffects) if (se) se.ModifyStaminaRegen(ref staminaMultiplier);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (var se in m_statusEffects) if (se) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }
}

/// <summary>
/// A timed effect on a character (m_ttl 0: until removed). ObjectDB keeps the definitions;
/// SEMan puts copies on characters. Subclasses change stamina and carry weight through the
/// Modify methods.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_cooldown;
    public EffectList m_startEffects = new EffectList();
    public float m_time;
    public Character m_character;
    public int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    /// <summary>A copy that keeps the name (and so the name hash).</summary>
    public StatusEffect Clone()
    {
        var copy = Instantiate(this);
        copy.name = name;
        copy.m_nameHash = 0;
        copy.m_time = 0f;
        return copy;
    }

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform, 1f, -1);
    }

    /// <summary>The item level and skill power the effect was added with; the base effect ignores both.</summary>
    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public virtual void Stop() { }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
}

/// <summary>Rest: lasts longer the higher the comfort where it starts.</summary>
public class SE_Rested : StatusEffect
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;
    const float ComfortRange = 10f;

    public override void Setup(Character character)
    {
        if (character is Player p) m_ttl = m_baseTTL + (p.GetComfortLevel() - 1) * m_TTLPerComfortLevel;
        base.Setup(character);
    }

    /// <summary>1, plus 1 in shelter, plus the pieces nearby: each group counts its best piece once.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (!inShelter) return comfort;
        comfort++;
        var best = new Dictionary<Piece.ComfortGroup, int>();
        foreach (var piece in GetNearbyComfortPieces(position))
        {
            int value = piece.GetComfort();
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) comfort += value;
            else best[piece.m_comfortGroup] = Math.Max(value, best.TryGetValue(piece.m_comfortGroup, out int had) ? had : 0);
        }
        return comfort + best.Values.Sum();
    }

    /// <summary>The pieces giving comfort within 10 m.</summary>
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
        => UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .Where(p => p.m_comfort > 0 && Vector3.Distance(p.transform.position, point) < ComfortRange).ToList();
}

/// <summary>How sheltered a point is: rays in 17 directions (straight up, level and 45° up all around), each blocked within 20 m or not.</summary>
public static class Cover
{
    /// <summary>cover: the share of blocked rays; roofed: the ray straight up is blocked.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
        underRoof = Physics.Raycast(startPos + Vector3.up * minDistance, Vector3.up, 20f, mask);
        int blocked = underRoof ? 1 : 0, rays = 1;
        for (int pitch = 0; pitch <= 45; pitch += 45)
            for (int yaw = 0; yaw < 360; yaw += 45)
            {
                var dir = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
                rays++;
                if (Physics.Raycast(startPos + dir * minDistance, dir, 20f, mask)) blocked++;
            }
        coverPercentage = (float)blocked / rays;
    }
}
