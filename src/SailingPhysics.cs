/*
 * Applies per-ship speed and exploration multipliers, sailing skill, rower bonuses and a fast
 * paddle gear to Valheim ships. A Harmony prefix on CustomFixedUpdate runs Sailing.Physics on the
 * ship's ZDO owner. It overwrites the sail and backward forces from a per-ship State cache,
 * refreshed every half second from base prefab values and settings. Each client's Tick publishes
 * whether its player sits as a rower and its skill on the player ZDO, where the owner reads them.
 * RPC hooks toggle the fast flag on the ship ZDO. Reset puts base forces back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>Per-ship sail/paddle/exploration percentages, fast paddling, hired rowers and a
    /// sailing skill. Valheim keeps these factors in memory only, so every value is
    /// recomputed on the machine running the physics (the steering owner).</summary>
    internal sealed class ShipRule
    {
        public string Ship = "";
        /// <summary>
        /// A value of -1 means the common setting applies, and Percent treats any non-positive
        /// value the same way. Parse accepts only -1 or 10 to 1000.
        /// </summary>
        public float Sail = -1f;
        public float Paddle = -1f;
        public float Explore = -1f;
        /// <summary>
        /// Parse accepts -1 to 10.
        /// </summary>
        public int Cargo = -1;
    }

    internal static class Sailing
    {
        internal const string RulesKey = "ShipRules";
        internal const string RowerKey = "VU.Rower";
        internal const string SkillKey = "VU.SailSkill";
        internal const string FastKey = "VU.Row2";

        private static string rulesRaw;
        private static List<ShipRule> rules = new List<ShipRule>();

        internal static List<ShipRule> Parse(string json)
        {
            // Over-long or null input is rejected before deserializing. Malformed JSON throws from
            // the deserializer, and Rules catches that as well.
            if (json == null || json.Length > 32000)
                throw new ArgumentException(Lang.L("\u041a\u043e\u0440\u0430\u0431\u043b\u0438: \u0441\u043b\u0438\u0448\u043a\u043e\u043c \u0434\u043b\u0438\u043d\u043d\u044b\u0439 \u0441\u043f\u0438\u0441\u043e\u043a \u043d\u0430\u0441\u0442\u0440\u043e\u0435\u043a."));
            var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ShipRule>>(json);
            if (list == null)
                throw new ArgumentException(Lang.L("\u041a\u043e\u0440\u0430\u0431\u043b\u0438: \u043d\u0443\u0436\u0435\u043d \u0441\u043f\u0438\u0441\u043e\u043a."));
            // One bad entry rejects the whole list, so per-ship settings are never applied
            // partially.
            foreach (var r in list)
                if (r == null || String.IsNullOrWhiteSpace(r.Ship) || r.Ship.Length > 80
                    || Bad(r.Sail) || Bad(r.Paddle) || Bad(r.Explore) || r.Cargo < -1 || r.Cargo > 10)
                    throw new ArgumentException(Lang.L("\u041a\u043e\u0440\u0430\u0431\u043b\u0438: \u043f\u0440\u043e\u0446\u0435\u043d\u0442\u044b \u043e\u0442 10 \u0434\u043e 1000 \u0438\u043b\u0438 -1 (\u043a\u0430\u043a \u0443 \u0432\u0441\u0435\u0445), \u0434\u043e\u043f\u043e\u043b\u043d\u0438\u0442\u0435\u043b\u044c\u043d\u044b\u0435 \u0440\u044f\u0434\u044b \u0442\u0440\u044e\u043c\u0430 \u043e\u0442 0 \u0434\u043e 10 \u0438\u043b\u0438 -1."));
            return list;
        }
        private static bool Bad(float v)
        { return Single.IsNaN(v) || Single.IsInfinity(v) || !(v == -1f || (v >= 10f && v <= 1000f)); }

        internal static List<ShipRule> Rules()
        {
            string raw = Settings.Get<string>("Sailing", RulesKey);
            // The setting text is parsed again only when it changes. A failed parse still records
            // the text, so the warning is logged once per distinct value.
            if (raw != rulesRaw)
            {
                rulesRaw = raw;
                try { rules = Parse(raw); }
                catch (Exception ex) { Plugin.Log.LogWarning(ex.Message + " Per-ship settings not applied."); rules = new List<ShipRule>(); }
            }
            return rules;
        }

        internal static ShipRule Rule(string ship)
        {
            // Matches the exact prefab name. With duplicate entries, the first one wins.
            foreach (var r in Rules())
                if (r.Ship == ship) return r;
            return null;
        }

        internal static float Percent(float own, float common)
        { return (own > 0 ? own : common) / 100f; }

        internal static float SailFactor(float common, float own, float skill, float skillBonus)
        {
            // Skill is 0 to 1 and skillBonus is a percentage. Common 100, no own value, skill 0.5
            // and bonus 20 give 1.0 × 1.1 = 1.1.
            return Percent(own, common) * (1f + skill * skillBonus / 100f);
        }

        internal static float PaddleFactor(float common, float own, float skill, float skillBonus,
            int rowers, float rowerBonus, bool fast, float fastFactor)
        {
            // Two rowers at 15% add a factor of 1.3 to the paddle. Refresh passes fast as false,
            // and Physics applies the fast factor separately.
            return Percent(own, common) * (1f + skill * skillBonus / 100f)
                * (1f + rowers * rowerBonus / 100f) * (fast ? fastFactor : 1f);
        }

        internal static IEnumerable<GameObject> Catalog()
        {
            // Yields nothing before the network scene exists.
            if (!ZNetScene.instance) yield break;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
                if (prefab && prefab.GetComponent<Ship>() != null) yield return prefab;
        }

        private sealed class State
        {
            /// <summary>
            /// Base values are the unmodified forces, and Sail and Paddle are the computed ones.
            /// Next is the Time.time of the next Refresh.
            /// </summary>
            internal float BaseSail, BasePaddle;
            internal float Sail, Paddle;
            internal bool Fast;
            internal float Next;
        }
        /// <summary>
        /// Keyed by live ship instances. Destroyed ones are pruned every ten seconds by Tick.
        /// </summary>
        private static readonly Dictionary<Ship, State> ships = new Dictionary<Ship, State>();
        private static readonly List<Ship> dead = new List<Ship>();
        /// <summary>
        /// The value -1 means nothing has been published or shown yet, so the next observed value
        /// always counts as a change.
        /// </summary>
        private static float skillShown = -1;
        private static int fastShown = -1;
        /// <summary>
        /// Set by Tick and cleared by Reset. Every hook is inert while it is false.
        /// </summary>
        internal static bool On;

        internal static void Reset()
        {
            ShipExtras.Reset();
            foreach (var pair in ships)
                if (pair.Key) Restore(pair.Key, pair.Value);
            ships.Clear();
            On = false;
            rowing = false;
            skillShown = -1;
            fastShown = -1;
            var player = Player.m_localPlayer;
            if (player && player.m_nview && player.m_nview.IsValid() && player.m_nview.IsOwner())
            {
                var zdo = player.m_nview.GetZDO();
                // Only the owner clears its own rower flag, so other ships stop counting this
                // player.
                if (zdo.GetBool(RowerKey, false)) zdo.Set(RowerKey, false);
            }
        }

        private static void Restore(Ship s, State st)
        {
            s.m_sailForceFactor = st.BaseSail;
            s.m_backwardForce = st.BasePaddle;
        }

        private static State Of(Ship s)
        {
            State st;
            if (ships.TryGetValue(s, out st)) return st;
            // Base forces come from the prefab's Ship, which this code never writes. A later cache
            // entry therefore does not compound an earlier multiplier. It falls back to the
            // instance when no prefab is found.
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(s.gameObject)) : null;
            var original = prefab ? prefab.GetComponent<Ship>() : null;
            st = new State
            {
                BaseSail = original ? original.m_sailForceFactor : s.m_sailForceFactor,
                BasePaddle = original ? original.m_backwardForce : s.m_backwardForce,
            };
            ships[s] = st;
            return st;
        }

        internal static bool Fast(Ship s)
        {
            return Settings.Get<bool>("Sailing", "FastPaddle")
                && s.m_nview && s.m_nview.IsValid() && s.m_nview.GetZDO().GetInt(FastKey, 0) == 1;
        }

        private static void SetFast(Ship s, bool value)
        {
            // Only the ship's ZDO owner writes the flag, and only when it actually changes.
            if (!s.m_nview || !s.m_nview.IsValid() || !s.m_nview.IsOwner()) return;
            var zdo = s.m_nview.GetZDO();
            if ((zdo.GetInt(FastKey, 0) == 1) != value) zdo.Set(FastKey, value ? 1 : 0);
        }

        internal static void Physics(Ship s)
        {
            var st = Of(s);
            // The multipliers are recomputed at most every 0.5 s. Setting Next to 0 elsewhere
            // forces a refresh on the next physics step.
            if (Time.time >= st.Next)
            {
                st.Next = Time.time + 0.5f;
                Refresh(s, st);
            }
            s.m_sailForceFactor = st.Sail;
            // The stored forces are written before every fixed update of the original. The fast
            // factor applies only at Slow speed.
            s.m_backwardForce = st.Paddle * (st.Fast && s.m_speed == Ship.Speed.Slow
                ? Settings.Get<float>("Sailing", "FastPaddleFactor") : 1f);
        }

        private static void Refresh(Ship s, State st)
        {
            var rule = Rule(Utils.GetPrefabName(s.gameObject));
            float skill = 0;
            long user = s.m_shipControlls ? s.m_shipControlls.GetUser() : 0;
            int rowers = 0;
            bool aboard = Settings.Get<bool>("Sailing", "RowersAboard");
            // The steering player supplies the skill. Every other valid player counts as a rower
            // when RowersAboard is on or when their ZDO rower flag is set.
            foreach (Player player in s.m_players)
            {
                if (!player || !player.m_nview || !player.m_nview.IsValid()) continue;
                var zdo = player.m_nview.GetZDO();
                if (user != 0 && player.GetPlayerID() == user)
                    skill = Settings.Get<bool>("Sailing", "Skill")
                        ? Mathf.Clamp01(zdo.GetFloat(SkillKey, 0)) : 0;
                else if (aboard || zdo.GetBool(RowerKey, false))
                    rowers++;
            }
            if (!Settings.Get<bool>("Sailing", "Rowers")) rowers = 0;
            st.Sail = st.BaseSail * SailFactor(Settings.Get<int>("Sailing", "SailSpeed"),
                rule != null ? rule.Sail : -1, skill, Settings.Get<int>("Sailing", "SkillSpeed"));
            st.Paddle = st.BasePaddle * PaddleFactor(Settings.Get<int>("Sailing", "PaddleSpeed"),
                rule != null ? rule.Paddle : -1, skill, Settings.Get<int>("Sailing", "SkillSpeed"),
                rowers, Settings.Get<int>("Sailing", "RowerBonus"), false, 1f);
            st.Fast = Fast(s);
            // Leaving Slow speed cancels fast paddling on the ZDO too.
            if (st.Fast && s.m_speed != Ship.Speed.Slow) { SetFast(s, false); st.Fast = false; }
        }

        /// <returns>True when the original RPC must run.</returns>
        internal static bool Forward(Ship s)
        {
            if (!Settings.Get<bool>("Sailing", "FastPaddle")) return true;
            // From plain Slow, forward switches to fast and skips the original RPC, so speed stays
            // Slow. From fast Slow or any other speed, fast is cleared and the normal step up
            // happens.
            if (s.m_speed == Ship.Speed.Slow && !Fast(s))
            {
                SetFast(s, true);
                Of(s).Next = 0;
                return false;
            }
            SetFast(s, false);
            Of(s).Next = 0;
            return true;
        }

        internal static bool Backward(Ship s, out bool toFast)
        {
            toFast = false;
            if (!Settings.Get<bool>("Sailing", "FastPaddle")) return true;
            // From fast Slow, backward drops to plain Slow without running the original.
            if (s.m_speed == Ship.Speed.Slow && Fast(s))
            {
                SetFast(s, false);
                Of(s).Next = 0;
                return false;
            }
            // A step down from Half is marked so the postfix can enable fast once the original has
            // left the ship at Slow.
            toFast = s.m_speed == Ship.Speed.Half;
            return true;
        }

        internal static void AfterBackward(Ship s, bool toFast)
        {
            if (toFast && s.m_speed == Ship.Speed.Slow) { SetFast(s, true); Of(s).Next = 0; }
        }

        internal static void Stop(Ship s) { SetFast(s, false); }

        private static bool rowing;
        private static float xp;
        private static float purge;

        internal static void Tick()
        {
            On = true;
            ShipExtras.Refresh(true);
            var player = Player.m_localPlayer;
            if (!player || !player.m_nview || !player.m_nview.IsValid()) return;
            ShipExtras.Tick(player);
            var zdo = player.m_nview.GetZDO();
            var ship = player.GetControlledShip();
            bool toBench = player.IsAttachedToShip() && ship == null && player.IsAttached();
            // The flag is also rewritten when the ZDO disagrees with the local value, keeping the
            // two aligned.
            if (toBench != rowing || zdo.GetBool(RowerKey, false) != toBench)
            {
                rowing = toBench;
                zdo.Set(RowerKey, toBench);
            }
            if (ship)
            {
                // Rounding to two decimals limits ZDO writes to changes the owner would notice.
                float skill = Mathf.Round(ExtraSkills.Factor(player, ExtraSkills.Sailing) * 100f) / 100f;
                if (skill != skillShown) { skillShown = skill; zdo.Set(SkillKey, skill); }
                // Experience builds only while the ship is not stopped and moves faster than 1
                // m/s.
                if (Settings.Get<bool>("Sailing", "Skill") && ship.m_speed != Ship.Speed.Stop
                    && ship.m_body && ship.m_body.linearVelocity.sqrMagnitude > 1f)
                {
                    xp += Time.deltaTime;
                    if (xp >= 10f)
                    {
                        // Every 10 seconds of movement adds SkillXp × xp/60, so SkillXp 1 gives
                        // about 0.167 per award.
                        player.RaiseSkill(ExtraSkills.Sailing,
                            Settings.Get<float>("Sailing", "SkillXp") * xp / 60f);
                        xp = 0;
                    }
                }
                int fast = Fast(ship) && ship.m_speed == Ship.Speed.Slow ? 1 : 0;
                if (fast != fastShown)
                {
                    // The first observation after steering starts is recorded silently, so a
                    // message appears only on a real toggle at Slow speed.
                    if (fastShown >= 0 && ship.m_speed == Ship.Speed.Slow)
                        player.Message(MessageHud.MessageType.TopLeft,
                            fast == 1 ? Lang.L("\u0413\u0440\u0435\u0431\u043b\u044f: \u0431\u044b\u0441\u0442\u0440\u043e") : Lang.L("\u0413\u0440\u0435\u0431\u043b\u044f: \u043e\u0431\u044b\u0447\u043d\u0430\u044f"));
                    fastShown = fast;
                }
            }
            else { xp = 0; fastShown = -1; }
            if (Time.unscaledTime >= purge)
            {
                purge = Time.unscaledTime + 10f;
                // Destroyed keys are gathered first because the dictionary cannot be changed while
                // it is being enumerated.
                dead.Clear();
                foreach (var s in ships.Keys)
                    if (!s) dead.Add(s);
                foreach (var s in dead) ships.Remove(s);
            }
        }

        /// <summary>Sail radius multiplier of the ship the local player is steering, combined with
        /// the sailing skill. 1 when not steering.</summary>
        internal static float ExploreFactor(Player p)
        {
            var ship = Ship.GetLocalShip();
            if (!ship || !Settings.Get<bool>("Sailing", "ShipExplore")) return 1f;
            var rule = Rule(Utils.GetPrefabName(ship.gameObject));
            // A ship Explore of 150 gives 1.5. With no rule, a ShipExploreBonus of 20 gives 1.2.
            // The result is floored at 0.1.
            float factor = 1f + ((rule != null && rule.Explore > 0 ? rule.Explore
                : 100 + Settings.Get<int>("Sailing", "ShipExploreBonus")) - 100f) / 100f;
            if (Settings.Get<bool>("Sailing", "Skill"))
                factor *= 1f + ExtraSkills.Factor(p, ExtraSkills.Sailing)
                    * Settings.Get<int>("Sailing", "SkillExplore") / 100f;
            return Math.Max(0.1f, factor);
        }
    }

    [HarmonyPatch]
    internal static class SailingHooks
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static void Physics(Ship __instance)
        {
            if (!Sailing.On) return;
            var nview = __instance.m_nview;
            // Only the physics owner changes forces. Other clients keep the values sent over the
            // network.
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            try { Sailing.Physics(__instance); }
            catch (Exception ex) { Modules.Fault("Sailing", "Physics", ex); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Ship), "RPC_Forward")]
        private static bool Forward(Ship __instance)
        {
            if (!Sailing.On) return true;
            // Errors are reported and the original RPC is allowed to run, so steering keeps
            // working.
            try { return Sailing.Forward(__instance); }
            catch (Exception ex) { Modules.Fault("Sailing", "Forward", ex); return true; }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Ship), "RPC_Backward")]
        private static bool Backward(Ship __instance, out bool __state)
        {
            // Harmony passes __state from the prefix to the postfix below, carrying the
            // step-down-from-Half mark.
            __state = false;
            if (!Sailing.On) return true;
            try { return Sailing.Backward(__instance, out __state); }
            catch (Exception ex) { Modules.Fault("Sailing", "Backward", ex); return true; }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Ship), "RPC_Backward")]
        private static void Backed(Ship __instance, bool __state)
        {
            if (__state && Sailing.On) Sailing.AfterBackward(__instance, true);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Ship), "RPC_Stop")]
        private static void Stop(Ship __instance)
        {
            if (Sailing.On) Sailing.Stop(__instance);
        }
    }
}
