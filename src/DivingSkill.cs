using System;
using System.Linq;
using HarmonyLib;

namespace ValheimUnified {
  // A custom skill id registered alongside the native skills, with the swim skill's icon.
  internal static class DivingSkill {
    internal const int Id = 189404321;
    /// <summary>
    /// The id is cast into the game's skill enum and carries no name of its own there.
    /// </summary>
    internal static readonly Skills.SkillType Type = (Skills.SkillType)Id;

    internal static void Register(Skills skills) {
      // Registering twice on the same Skills instance adds nothing.
      if (skills.m_skills.Any(s => s.m_skill == Type)) return;
      // Borrows the swim skill's icon; with no swim entry the icon stays null.
      Skills.SkillDef swim = skills.m_skills.FirstOrDefault(s => s.m_skill == Skills.SkillType.Swim);
      skills.m_skills.Add(new Skills.SkillDef { m_skill = Type, m_icon = swim != null ? swim.m_icon : null,
        m_description = Lang.Token("vu_skill_diving_desc",
          () => Lang.L("Увеличивает объём лёгких. Развивается при погружении под воду.")), m_increseStep = 1f });
    }

    /// <summary>
    /// A null player reads as level 0.
    /// </summary>
    internal static float Level(Player p) { return p ? p.GetSkills().GetSkillLevel(Type) : 0f; }
  }

  [HarmonyPatch]
  internal static class DivingSkillHooks {
    /// <summary>
    /// Runs after other Awake postfixes on Skills.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(Skills), "Awake")]
    private static void Awake(Skills __instance) {
      Modules.Run("CustomSkills", () => { DivingSkill.Register(__instance); ExtraSkills.Register(__instance); });
    }

    // Custom skill ids count as valid, so raising them works like for any native skill.
    [HarmonyPostfix, HarmonyPatch(typeof(Skills), "IsSkillValid")]
    private static void Valid(Skills.SkillType type, ref bool __result) {
      if ((int)type == DivingSkill.Id || ExtraSkills.Own((int)type)) __result = true;
    }

    // Russian names in place of the raw tokens of the custom skills.
    [HarmonyPrefix, HarmonyPatch(typeof(Localization), "Localize", typeof(string))]
    private static void Localize(ref string text) {
      // The prefix is shared by all three ids 189404321 to 189404323, so one ordinal search
      // screens out every other text before the three replacements.
      if (text == null || text.IndexOf("$skill_18940432", StringComparison.Ordinal) < 0) return;
      text = text.Replace("$skill_" + DivingSkill.Id, Lang.L("Подводник"))
        .Replace("$skill_" + ExtraSkills.SailingId, Lang.L("Мореход"))
        .Replace("$skill_" + ExtraSkills.CartographyId, Lang.L("Картограф"));
    }
  }
}
