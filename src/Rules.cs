/*
 * Holds rule rows read from JSON files in Plugin.RulesDir for drops, raids, plants, surfaces and
 * skills. Reload loads each list, keeps the previous list when a file fails, and then calls
 * WorldProfile.ApplyRules. MergeDrops combines world drop rules with the file-loaded game drops.
 */
namespace ValheimUnified;

internal sealed class DropRule
{
    public bool Replace;
    public bool ReplaceAll;
    public string Source = "*";
    public string Item = "";
    public string Kind = "Creature";
    public string Biome = "";
    public float Chance = 1f;
    public int Min = 1;
    public int Max = 1;
    public int MinLevel = 1;
    public int MaxLevel = 100;
}

internal sealed class RaidSpawn
{
    public string Prefab = "";
    public int MaxSpawned = 4;
    public int GroupMin = 1;
    public int GroupMax = 2;
    public int MinLevel = 1;
    public int MaxLevel = 1;
    public float Interval = 10f;
    public float Chance = 100f;
}

internal sealed class RaidCondition
{
    public string Kind = "Kill";
    public string Target = "Eikthyr";
    public int Count = 1;
}

internal sealed class RaidRule
{
    public string Event = "";
    public string Template = "";
    public string Progress = "World";
    public bool Enabled = true;
    public bool NearBase = true;
    public bool AnyCondition;
    public bool Once;
    public float Duration = -1f;
    public float CooldownMinutes;
    public List<RaidCondition> Conditions = [];
    public string[] RequiredKeys;
    public string[] ForbiddenKeys;
    public List<RaidSpawn> Spawns;
}

internal sealed class PlantRule
{
    public int Yield;
    public bool? Cultivated;
    public bool AllBiomes;
    public string Prefab = "";
    public float Spacing = 2f;
    public float GrowthMin = -1f;
    public float GrowthMax = -1f;
    public float GrowRadius = -1f;
    public float RespawnMinutes = -1f;
}

internal static class Rules
{
    internal static List<SurfaceRule> Surfaces = [];
    internal static List<SkillRule> Skills = [];
    internal static List<DropRule> Drops = [];
    internal static List<RaidRule> Raids = [];
    internal static List<PlantRule> Plants = [];
    internal static List<DropRule> GameDrops = [];

    /// <summary>
    /// A missing file is first created holding an empty array. The text is parsed into rows and
    /// also passed to WorldProfile.Validate in the field matching the name. Any exception logs a
    /// warning and returns null, which Reload treats as keeping the old list.
    /// </summary>
    internal static List<T> Load<T>(string name)
    {
        var path = Path.Combine(Plugin.RulesDir, name + ".json");
        if (!File.Exists(path)) File.WriteAllText(path, "[]\n");
        try
        {
            var contents = File.ReadAllText(path);
            var rows = WorldProfileCodec.Rows<T>(contents);
            var data = new WorldProfileData();
            switch (name)
            {
                case "drops": data.Drops = contents; break;
                case "raids": data.Raids = contents; break;
                case "plants": data.Plants = contents; break;
                case "surfaces": data.Surfaces = contents; break;
                case "skills": data.Skills = contents; break;
            }
            WorldProfile.Validate(data);
            return rows;
        }
        catch (Exception ex) { Plugin.Log.LogWarning(name + ".json invalid; previous valid rules retained: " + ex.Message); return null; }
    }

    /// <summary>
    /// World rules win per Kind|Source key. A world rule for Creature|Troll hides every game rule
    /// with that key, and game rules with other keys follow the world rules in order. Null entries
    /// on either side are dropped.
    /// </summary>
    internal static List<DropRule> MergeDrops(IEnumerable<DropRule> world, IEnumerable<DropRule> game)
    {
        var validWorld = world.Where(r => r != null).ToList();
        var keys = new HashSet<string>(validWorld.Select(r => r.Kind + "|" + r.Source));
        return validWorld.Concat(game.Where(r => r != null && !keys.Contains(r.Kind + "|" + r.Source))).ToList();
    }

    /// <summary>
    /// Drops is assigned the same list object as GameDrops. An invalid file keeps the earlier list
    /// rather than emptying it.
    /// </summary>
    internal static void Reload()
    {
        GameDrops = Load<DropRule>("drops") ?? GameDrops;
        Drops = GameDrops;
        Raids = Load<RaidRule>("raids") ?? Raids;
        Plants = Load<PlantRule>("plants") ?? Plants;
        Surfaces = Load<SurfaceRule>("surfaces") ?? Surfaces;
        Skills = Load<SkillRule>("skills") ?? Skills;
        WorldProfile.ApplyRules();
    }
}
