/*
 * Builds the extra lines shown under a bed's hover text. Hover caches each bed's text for one
 * second and otherwise calls Build. Build measures cover above the bed's spawn point and asks the
 * game for its comfort level. It then reduces the nearby comfort pieces with Count and, when the
 * Suggestions setting is above zero, compares them with Buildable through Tips. Buildable keeps
 * every comfort piece from the ObjectDB build tables for up to 30 seconds, then filters it to the
 * recipes the player knows. Reset drops the caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
namespace ValheimUnified
{

// The bed's displayed comfort, made crafting-aware. Base comfort is 1, plus 1 while
// a roof and enough walls cover the bed; each piece nearby adds its m_comfort, itemized because
// rested time scales with the single highest piece in a group (SE_Rested.CalculateComfortLevel).
internal static class Comfort
{
    /// <summary>
    /// Per bed, the expiry time and the text built for it. When it holds more than 32 beds it is
    /// emptied completely rather than trimmed.
    /// </summary>
    private static readonly Dictionary<Bed, KeyValuePair<float, string>> shown = new Dictionary<Bed, KeyValuePair<float, string>>();

    /// <summary>
    /// One comfort piece. Value comes from GetComfort() and Full from m_comfort, so the two differ
    /// while a fire is unlit.
    /// </summary>
    internal struct Counted
    {
        internal Piece.ComfortGroup Group;
        internal string Name;
        internal int Value;   // as counted now: 0 while unlit
        internal int Full;    // lit, maxed
    }

    /// <summary>
    /// A suggestion. Gain is Full minus the value already counted for that group, and Instead names
    /// the counted piece it would replace; it is null when nothing counts there or the piece is
    /// ungrouped.
    /// </summary>
    internal struct Tip
    {
        internal Piece.ComfortGroup Group; internal string Name; internal string Instead;
        internal int Gain; internal int Value;
    }

    /// <summary>
    /// The cached build-table pieces. db records which ObjectDB they came from, and buildableAt is
    /// the time they expire.
    /// </summary>
    private static List<Counted> buildable;
    private static ObjectDB db;
    private static float buildableAt;

    // Per group the highest Value wins, Full breaking ties.
    internal static List<Counted> Count(IEnumerable<Counted> pieces)
    {
        List<Counted> counted = new List<Counted>();
        foreach (IGrouping<Piece.ComfortGroup, Counted> g in pieces.Where(p => p.Group != Piece.ComfortGroup.None)
                                                                   .GroupBy(p => p.Group))
        {
            // Two fires, one unlit (Value 0, Full 2) and one lit (Value 1, Full 1): the lit one
            // wins, since Value is compared first. If both were unlit, Full 2 would win.
            counted.Add(g.OrderByDescending(p => p.Value).ThenByDescending(p => p.Full).First());
        }
        // Pieces without a group stack across types; copies of one piece type count once.
        foreach (IGrouping<string, Counted> p in pieces.Where(q => q.Group == Piece.ComfortGroup.None)
                                                       .GroupBy(q => q.Name))
        {
            counted.Add(p.OrderByDescending(x => x.Value).First());
        }
        // Groups are ordered by the enum's numeric value.
        return counted.OrderBy(p => p.Group).ThenByDescending(p => p.Value).ToList();
    }

    // Piece types known to the player, kind by kind: each group's biggest piece when it beats
    // the current one, each ungrouped piece not yet counted.
    internal static List<Tip> Tips(List<Counted> counted, IEnumerable<Counted> known, int most)
    {
        List<Tip> tips = new List<Tip>();
        foreach (IGrouping<Piece.ComfortGroup, Counted> g in known.Where(k => k.Group != Piece.ComfortGroup.None)
                                                                  .GroupBy(k => k.Group))
        {
            // The suggestion is the piece's lit, maxed value, so the best piece is chosen by Full
            // and not by Value.
            Counted best = g.OrderByDescending(k => k.Full).First();
            Counted? current = counted.Where(c => c.Group == g.Key).Select(c => (Counted?)c).FirstOrDefault();
            // A group with nothing counted starts from 0, so its whole Full becomes the gain.
            int now = current == null ? 0 : current.GetValueOrDefault().Value;
            // Counted fire at 1 and a known fire with Full 2 gives a tip with Value 2, Gain 1 and
            // Instead set to the counted fire.
            if (best.Full > now)
            {
                tips.Add(new Tip
                {
                    Group = g.Key, Name = best.Name, Value = best.Full, Gain = best.Full - now,
                    Instead = current == null ? null : current.GetValueOrDefault().Name,
                });
            }
        }
        foreach (Counted k in known.Where(k => k.Group == Piece.ComfortGroup.None && k.Full > 0)
                                   .GroupBy(k => k.Name).Select(n => n.OrderByDescending(x => x.Full).First()))
        {
            // An ungrouped piece already counted is never suggested, whatever its value.
            if (!counted.Any(c => c.Group == Piece.ComfortGroup.None && c.Name == k.Name))
            {
                tips.Add(new Tip { Group = k.Group, Name = k.Name, Value = k.Full, Gain = k.Full });
            }
        }
        // A negative most takes nothing.
        return tips.OrderByDescending(t => t.Gain).ThenBy(t => t.Group).ThenBy(t => t.Name)
                   .Take(Math.Max(0, most)).ToList();
    }

    internal static string GroupName(Piece.ComfortGroup g)
    {
        switch (g)
        {
            case Piece.ComfortGroup.Fire:  return Lang.L("Огонь");
            case Piece.ComfortGroup.Bed:    return Lang.L("Кровать");
            case Piece.ComfortGroup.Banner: return Lang.L("Знамя");
            case Piece.ComfortGroup.Chair:  return Lang.L("Сиденье");
            case Piece.ComfortGroup.Table:  return Lang.L("Стол");
            case Piece.ComfortGroup.Carpet: return Lang.L("Ковёр");
            case Piece.ComfortGroup.Shelf:  return Lang.L("Витрина");
            case Piece.ComfortGroup.Decoration: return Lang.L("Украшение");
            case Piece.ComfortGroup.Garland: return Lang.L("Гирлянда");
            case Piece.ComfortGroup.Lantern: return Lang.L("Фонарь");
            case Piece.ComfortGroup.CookingAndDrinking: return Lang.L("Досуг");
            case Piece.ComfortGroup.None: return Lang.L("Отдельно");
            // Unlisted groups fall back to the enum name.
            default: return g.ToString();
        }
    }

    /// <summary>
    /// buildableAt stays as it is, but a null buildable already forces a rebuild.
    /// </summary>
    internal static void Reset()
    {
        shown.Clear();
        buildable = null;
        db = null;
    }

    // The lines appended under Bed's hover, cached a second so the nearby scan and the known
    // recipe walk do not run every frame the tooltip is open.
    internal static string Hover(Bed bed)
    {
        Player p = Player.m_localPlayer;
        // With no local player or no bed, nothing is appended.
        if (!p || !bed)
        {
            return "";
        }
        float now = Time.time;
        KeyValuePair<float, string> hit;
        if (shown.TryGetValue(bed, out hit) && now < hit.Key)
        {
            return hit.Value;
        }
        if (shown.Count > 32)
        {
            shown.Clear();
        }
        string text = Build(bed, p);
        shown[bed] = new KeyValuePair<float, string>(now + 1f, text);
        return text;
    }

    private static string Build(Bed bed, Player p)
    {
        Vector3 place = bed.m_spawnPoint ? bed.m_spawnPoint.position : bed.transform.position;
        float cover;
        bool roofed;
        // Cover is sampled one unit along the bed's up direction from the spawn point.
        Cover.GetCoverForPoint(place + bed.transform.up, out cover, out roofed, 0.5f);

        // the game's own comfort count at the spawn point
        bool sheltered = roofed && cover >= 0.8f;
        int game = SE_Rested.CalculateComfortLevel(sheltered, place);

        // Where(x => x) drops pieces that were destroyed but are still returned.
        List<Counted> counted = Count(new List<Piece>(SE_Rested.GetNearbyComfortPieces(place))
            .Where(x => x).Select(x => new Counted
                { Group = x.m_comfortGroup, Name = x.m_name, Value = x.GetComfort(), Full = x.m_comfort }));

        StringBuilder text = new StringBuilder();
        text.Append(Lang.L("\n<color=#ffc85a>Уют ") + game + "</color>");
        SE_Rested rested = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested : null;
        if (rested)
        {
            // Rest time grows by one step for each level above 1. At comfort 3 it is m_baseTTL
            // plus twice m_TTLPerComfortLevel.
            text.Append(Lang.L(" · отдых ") + Minutes(rested.m_baseTTL + (game - 1) * rested.m_TTLPerComfortLevel));
        }
        text.Append(sheltered ? Lang.L("\nБаза 1 + 1 за укрытие")
                              : Lang.L("\n<color=#ff8a5a>Нет крыши или стен: вещи не считаются, отдыха нет</color>"));
        if (sheltered)
        {
            foreach (Counted c in counted)
            {
                text.Append("\n" + GroupName(c.Group) + ": " + Lang.Game(c.Name) + " +" + c.Value
                    + (c.Value == 0 && c.Full > 0 ? Lang.L(" (не горит)") : ""));
            }
        }

        int most = Settings.Get<int>("ComfortInfo", "Suggestions");
        if (most > 0)
        {
            // Without shelter Tips gets an empty list, so every group is suggested in full with no
            // Instead.
            List<Tip> tips = Tips(sheltered ? counted : new List<Counted>(), Buildable(p), most);
            if (tips.Count > 0)
            {
                text.Append(Lang.L("\n<color=#9fd3ff>Чтобы поднять уют:</color>"));
                foreach (Tip t in tips)
                {
                    text.Append("\n" + GroupName(t.Group) + ": " + Lang.Game(t.Name) + " +" + t.Value
                        + (t.Instead != null ? Lang.L(" вместо ") + Lang.Game(t.Instead) : ""));
                }
            }
        }
        return text.ToString();
    }

    private static string Minutes(float seconds)
    {
        // For 125.4 seconds this rounds to 125 and shows 2:05.
        int s = Mathf.RoundToInt(seconds);
        return (s / 60) + ":" + (s % 60).ToString("00") + Lang.L(" мин");
    }

    // Every comfort piece in any build table, gathered again at most every 30 seconds, then
    // filtered to what the player knows.
    private static IEnumerable<Counted> Buildable(Player p)
    {
        // A rebuild runs on first use, when ObjectDB.instance changes, or after 30 seconds.
        if (buildable == null || db != ObjectDB.instance || Time.time > buildableAt)
        {
            db = ObjectDB.instance;
            buildableAt = Time.time + 30f;
            buildable = new List<Counted>();
            // Pieces shared by several tables are deduplicated by name, and the first one seen is
            // kept.
            HashSet<string> names = new HashSet<string>();
            if (db)
            {
                foreach (GameObject item in db.m_items)
                {
                    // Items without an ItemDrop or without build pieces are skipped.
                    PieceTable pt = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                    if (pt == null)
                    {
                        continue;
                    }
                    foreach (GameObject go in pt.m_pieces)
                    {
                        Piece x = go ? go.GetComponent<Piece>() : null;
                        if (x && x.m_comfort > 0 && names.Add(x.m_name))
                        {
                            buildable.Add(new Counted { Group = x.m_comfortGroup, Name = x.m_name,
                                                        Value = x.m_comfort, Full = x.m_comfort });
                        }
                    }
                }
            }
        }
        bool all = p.NoCostCheat();
        // The filter is deferred, so it runs when Tips enumerates the result.
        return buildable.Where(b => all || p.IsRecipeKnown(b.Name));
    }
}
}
