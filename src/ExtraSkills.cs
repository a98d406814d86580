/*
 * Adds two extra skill definitions to a Skills instance under fixed numeric ids. Their icons come
 * from building-piece prefabs when the scene has them, and from existing skills otherwise. A
 * player's level in either skill becomes a 0..1 factor. Register may run more than once, because
 * Add skips a type that is already listed.
 */
using System.Linq;
using UnityEngine;

namespace ValheimUnified;

/// <summary>
/// Two Unified skills added as Valheim's own skill types.
/// </summary>
internal static class ExtraSkills
{
    /// <summary>
    /// These fields are built from the constants below. Because the constants are compile-time
    /// values, the fields get them even though they are declared later.
    /// </summary>
    internal static readonly Skills.SkillType Sailing = (Skills.SkillType)SailingId;
    internal static readonly Skills.SkillType Cartography = (Skills.SkillType)CartographyId;

    internal const int SailingId = 189404322;
    internal const int CartographyId = 189404323;

    internal static bool Own(int id) => id == SailingId || id == CartographyId;

    internal static void Register(Skills skills)
    {
        var swim = skills.m_skills.FirstOrDefault(s => s.m_skill == Skills.SkillType.Swim);
        var run = skills.m_skills.FirstOrDefault(s => s.m_skill == Skills.SkillType.Run);
        Add(skills, Sailing, Icon("Karve") ?? swim?.m_icon, Lang.Token("vu_skill_sailing_desc",
            () => Lang.L("Корабль под рукой морехода идёт быстрее, с него видно дальше. Развивается, пока вы правите идущим кораблём.")));
        Add(skills, Cartography, Icon("piece_cartographytable") ?? run?.m_icon, Lang.Token("vu_skill_cartography_desc",
            () => Lang.L("Расширяет обзор, открывающий карту. Развивается при открытии новых мест.")));
    }

    private static void Add(Skills skills, Skills.SkillType type, Sprite icon, string text)
    {
        if (skills.m_skills.Any(s => s.m_skill == type))
        {
            return;
        }

        skills.m_skills.Add(new Skills.SkillDef { m_skill = type, m_icon = icon, m_description = text, m_increseStep = 1f });
    }

    private static Sprite Icon(string prefab)
    {
        // The result is null when the scene is not loaded, the prefab is absent or it has no
        // Piece. The caller then falls back to the Swim or Run icon, which may also be null.
        GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        Piece piece = found ? found.GetComponent<Piece>() : null;
        return piece ? piece.m_icon : null;
    }

    // 0..1. Zero without a player so a hook that ran too early adds nothing.
    internal static float Factor(Player p, Skills.SkillType type) =>
        p ? Mathf.Clamp01(p.GetSkills().GetSkillLevel(type) / 100f) : 0f;
}
