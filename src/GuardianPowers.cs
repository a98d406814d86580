/*
 * Builds the set of guardian powers from boss-stone and item-stand prefabs plus ObjectDB status
 * effects whose names start with "GP_". It narrows that set to the powers the local player has
 * unlocked and enabled. It then applies the selected PowerMode. Tick applies tuning, cycles the
 * power on a hotkey, selects the first open power when none is set, and once per second makes the
 * passive effects match the mode. The passive set holds the name hashes of effects this code keeps
 * on the player, so Reset and mode changes remove only those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified
{
    internal sealed class PowerRule
    {
        public string Power = "";
        public bool Enabled = true;
        public float Strength = 100f;
        public float Duration = -1f;
        public float Cooldown = -1f;
    }

    internal static class GuardianPowers
    {
        /// <summary>
        /// Cached list, valid only while ZNetScene.instance and ObjectDB.instance are the same
        /// objects it was built from.
        /// </summary>
        private static List<StatusEffect> catalog;
        private static ZNetScene scene;
        private static ObjectDB db;
        private static readonly HashSet<int> passive = new HashSet<int>();
        /// <summary>
        /// Last PowerTuning.Version the passive effects were cast with; -1 forces the next Passive
        /// call to differ.
        /// </summary>
        private static int passiveVersion = -1;
        private static float nextPassive;

        internal static void Reset()
        {
            Player p = Player.m_localPlayer;
            if (p != null)
                foreach (int h in passive) p.GetSEMan()?.RemoveStatusEffect(h, true);
            passive.Clear();
            PowerTuning.Restore();
            passiveVersion = -1;
            catalog = null;
            scene = null;
            db = null;
            nextPassive = 0f;
        }

        internal static List<StatusEffect> Catalog()
        {
            if (catalog != null && scene == ZNetScene.instance && db == ObjectDB.instance) return catalog;
            scene = ZNetScene.instance;
            db = ObjectDB.instance;
            List<StatusEffect> found = new List<StatusEffect>();
            if (scene != null)
                foreach (GameObject go in scene.m_prefabs)
                {
                    if (go == null) continue;
                    BossStone stone = go.GetComponent<BossStone>();
                    // A boss stone's own item stand is used when it has one; otherwise the
                    // prefab's ItemStand component, if any.
                    ItemStand stand = stone != null && stone.m_itemStand != null ? stone.m_itemStand : go.GetComponent<ItemStand>();
                    if (stand != null && stand.m_guardianPower != null && !found.Contains(stand.m_guardianPower))
                        found.Add(stand.m_guardianPower);
                }
            if (db != null)
                foreach (StatusEffect se in db.m_StatusEffects)
                    if (se != null && se.name.StartsWith("GP_", StringComparison.Ordinal) && !found.Any(x => x.name == se.name))
                        found.Add(se);
            return catalog = found;
        }

        internal static bool Unlocked(IEnumerable<string> uniques, string current, string power)
        {
            // The current power counts as unlocked even when it is not among the uniques.
            return power == current || uniques.Contains(power);
        }

        internal static List<StatusEffect> Open(Player p)
        {
            string current = p.GetGuardianPowerName();
            return Catalog().Where(se => Unlocked(p.m_uniques, current, se.name)
                && PowerTuning.Rule(se.name).Enabled).ToList();
        }

        internal static string Next(IList<string> open, string current)
        {
            if (open.Count == 0) return null;
            int i = open.IndexOf(current);
            // IndexOf returns -1 for a power not in the list, which gives index 0. With [A,B,C],
            // current C gives (2+1)%3 = 0, which is A, and an unknown current also gives A.
            return open[(i + 1) % open.Count];
        }

        private static string Name(StatusEffect se)
        {
            return Localization.instance?.Localize(se.m_name) ?? se.name;
        }

        private static PowerMode Mode { get { return Settings.Get<PowerMode>("GuardianPowers", "PowerMode"); } }
        internal static bool Constant { get { return Modules.Active("GuardianPowers") && (Mode == PowerMode.Passive || Mode == PowerMode.PassiveAll); } }

        internal static void Tick()
        {
            // Tuning is applied before the local-player check, as soon as ObjectDB exists.
            if (ObjectDB.instance != null) PowerTuning.Apply(Mode);
            Player p = Player.m_localPlayer;
            if (!Util.Local(p) || ObjectDB.instance == null) return;

            // anyKeyDown is checked first, so the settings and key lookup run only on frames with
            // a key press.
            if (UnityEngine.Input.anyKeyDown && Settings.Get<bool>("GuardianPowers", "SwitchWithoutStones") && Util.InputAllowed())
            {
                KeyCode k = Settings.Key("GuardianPowers", "SwitchKey");
                if (k != KeyCode.None && Input.GetKeyDown(k)) Switch(p);
            }

            PowerMode mode = Mode;
            // In any mode except Off, a player with no power selected gets the first open one.
            if (mode != PowerMode.Off && string.IsNullOrEmpty(p.GetGuardianPowerName()))
            {
                StatusEffect first = Open(p).FirstOrDefault();
                if (first != null) p.SetGuardianPower(first.name);
            }

            // Uses unscaled time, so the once-per-second passive update also runs while the game
            // is paused or time is scaled.
            if (Time.unscaledTime < nextPassive) return;
            nextPassive = Time.unscaledTime + 1f;
            Passive(p, mode);
        }

        private static void Switch(Player p)
        {
            List<StatusEffect> open = Open(p);
            if (open.Count == 0) { Util.Message(Lang.L("Нет открытых сил богов: поставьте трофей босса на его камень.")); return; }
            string next = Next(open.Select(x => x.name).ToList(), p.GetGuardianPowerName());
            p.SetGuardianPower(next);
            StatusEffect se = open.First(x => x.name == next);
            Util.Message(Lang.L("Сила богов: ") + Name(se));
        }

        private static void Passive(Player p, PowerMode mode)
        {
            SEMan se = p.GetSEMan();
            if (se == null) return;
            HashSet<int> want = new HashSet<int>();
            // Recast on a tuning change.
            if (passiveVersion != PowerTuning.Version)
            {
                passiveVersion = PowerTuning.Version;
                foreach (int h in passive) se.RemoveStatusEffect(h, true);
                passive.Clear();
            }
            if (mode == PowerMode.Passive)
            {
                // Passive keeps only the selected power, looked up by the stable hash of its name.
                StatusEffect one = ObjectDB.instance.GetStatusEffect(p.GetGuardianPowerName().GetStableHashCode());
                if (one != null) want.Add(one.NameHash());
            }
            else if (mode == PowerMode.PassiveAll)
                foreach (StatusEffect s in Open(p)) want.Add(s.NameHash());

            // Removes effects this code added that are no longer wanted; ToArray copies them
            // because the set changes inside the loop.
            foreach (int h in passive.Where(h => !want.Contains(h)).ToArray())
            {
                se.RemoveStatusEffect(h, true);
                passive.Remove(h);
            }
            foreach (int h in want)
            {
                // An existing effect is reused; otherwise one is added. Its m_ttl is set to 0 so
                // that it keeps no time limit.
                StatusEffect s = se.GetStatusEffect(h) ?? se.AddStatusEffect(h, true, 0, 0f, -1);
                if (s == null) continue;
                if (s.m_ttl != 0f) s.m_ttl = 0f;
                passive.Add(h);
            }
        }

        internal static void ActivateAll(Player p)
        {
            // Runs only in AllAtOnce mode, and only for the local player.
            if (Mode != PowerMode.AllAtOnce || p != Player.m_localPlayer) return;
            string current = p.GetGuardianPowerName();
            List<Player> near = new List<Player>();
            Player.GetPlayersInRange(p.transform.position, 10f, near);
            float cd = p.m_guardianPowerCooldown;
            // Every open power except the selected one is added to each player within 10 units.
            // The cooldown becomes the largest of the current one and those powers' cooldowns. For
            // example, 1200 with powers of 300 and 1500 gives 1500.
            foreach (StatusEffect se in Open(p))
            {
                if (se.name == current) continue;
                foreach (Player q in near) q.GetSEMan().AddStatusEffect(se.NameHash(), true, 0, 0f, -1);
                cd = Math.Max(cd, se.m_cooldown);
            }
            p.m_guardianPowerCooldown = cd;
        }
    }
    /// <summary>
    /// Constant is true for Passive and PassiveAll only.
    /// </summary>
    internal enum PowerMode { Vanilla, AllAtOnce, Passive, PassiveAll, Off }
}
