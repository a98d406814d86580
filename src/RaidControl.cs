/*
 * Replaces the random event system's event list with adjusted clones built from the Raids settings
 * and Rules.Raids, and restores the saved originals on Reset. A FixedUpdate prefix calls Update
 * each step; Update checks at most every 0.25 seconds of unscaled time and rebuilds only when the
 * target or a signature of settings and rules changes. An RPC_SetEvent prefix holds back an event
 * arriving before Network.Ready, and ApplyPending later replays the latest one to Network.Server.
 * Interval and chance change only on the server.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified
{
    internal static class RaidControl
    {
        private static RandEventSystem system;
        /// <summary>
        /// original is the game's own list and installed is the cloned list put in its place; Reset
        /// compares them by reference.
        /// </summary>
        private static List<RandomEvent> original, installed;
        private static float interval, chance, nextCheck;
        private static string fingerprint, pendingEvent;
        private static float pendingTime;
        private static Vector3 pendingPosition;
        internal static void ClearPending() { pendingEvent = null; }

        internal static bool BeforeEvent(RandEventSystem target, string eventName, float time, Vector3 pos)
        {
            // Returning false makes Harmony skip RPC_SetEvent; only the latest early event is
            // kept.
            if (!Network.Ready) { pendingEvent = eventName; pendingTime = time; pendingPosition = pos; return false; }
            pendingEvent = null;
            // Update runs first so the installed list is in place before the original handler
            // runs.
            if (Modules.Active("Raids")) Modules.Run("Raids", () => Update(target));
            return true;
        }

        internal static void Reset()
        {
            if (system && original != null)
            {
                // If m_events no longer refers to the installed list, it is left as it is.
                if (system.m_events == installed) system.m_events = original;
                system.m_eventIntervalMin = interval; system.m_eventChance = chance;
                if (system.m_randomEvent != null)
                {
                    // A running event is matched by name; one with no original, such as an event
                    // created from a template, is cleared, otherwise its spawns and duration are
                    // restored.
                    RandomEvent e = original.FirstOrDefault(x => x.m_name == system.m_randomEvent.m_name);
                    if (e == null) system.SetRandomEvent(null, Vector3.zero);
                    else { system.m_randomEvent.m_spawn = e.m_spawn.Select(s => s.Clone()).ToList(); system.m_randomEvent.m_duration = e.m_duration; }
                }
            }
            system = null; original = null; installed = null; fingerprint = null; nextCheck = 0;
        }

        internal static void Update(RandEventSystem target)
        {
            if (!ZNet.instance) return;
            if (!Modules.Active("Raids")) { Reset(); return; }
            if (system == target && Time.unscaledTime < nextCheck) { ApplyPending(target); return; }
            nextCheck = Time.unscaledTime + .25f;

            // Any change to these settings or to the serialized rules changes the signature and
            // forces a full rebuild.
            string signature = Settings.Get<float>("Raids","IntervalMinutes") + "/" + Settings.Get<float>("Raids","ChancePercent") + "/" + Settings.Get<float>("Raids","DurationMultiplier") + "/" + Settings.Get<string>("Raids","DisabledEvents") + "/" + Newtonsoft.Json.JsonConvert.SerializeObject(Rules.Raids);
            if (system == target && fingerprint == signature) { ApplyPending(target); return; }
            // Restores the previous target first, so the new snapshot reads the game's own values
            // rather than earlier edits.
            Reset();
            system = target; original = target.m_events;
            interval = target.m_eventIntervalMin; chance = target.m_eventChance;
            List<RandomEvent> events = original.Select(e => e.Clone()).ToList();
            foreach (RandomEvent e in events)
            {
                // Each clone gets its own key lists before rules change them.
                e.m_requiredGlobalKeys = new List<string>(e.m_requiredGlobalKeys);
                e.m_notRequiredGlobalKeys = new List<string>(e.m_notRequiredGlobalKeys);
                // Applied before rules, so a rule Duration replaces the multiplied value instead
                // of being multiplied.
                e.m_duration *= Settings.Get<float>("Raids","DurationMultiplier");
                if (Settings.InList(e.m_name, Settings.Get<string>("Raids","DisabledEvents"))) e.m_enabled = false;
            }
            foreach (RaidRule rule in Rules.Raids)
            {
                if (string.IsNullOrWhiteSpace(rule.Event)) continue;
                RandomEvent ev = events.FirstOrDefault(x => x.m_name == rule.Event);
                // An unknown Event is created by cloning its Template under the new name; if
                // neither exists, the rule is logged and skipped.
                if (ev == null && !string.IsNullOrWhiteSpace(rule.Template))
                {
                    RandomEvent template = events.FirstOrDefault(x => x.m_name == rule.Template);
                    if (template != null) { ev = template.Clone(); ev.m_name = rule.Event; events.Add(ev); }
                }
                if (ev == null) { Plugin.Log.LogWarning("raids.json unknown event/template: " + rule.Event); continue; }
                // Enabled and NearBase always come from the rule, overriding DisabledEvents for
                // this event.
                ev.m_enabled = rule.Enabled; ev.m_nearBaseOnly = rule.NearBase;
                // Rules naming a Template different from their Event give it messages keyed by its
                // name and empty alternative requirement lists.
                if (!string.IsNullOrEmpty(rule.Template) && rule.Event != rule.Template)
                {
                    ev.m_startMessage = Lang.Token("vu_raid_" + rule.Event, () => Lang.L("Рейд: ") + rule.Event);
                    ev.m_endMessage = Lang.Token("vu_raid_end", () => Lang.L("Рейд завершён"));
                    ev.m_altRequiredKnownItems = new List<ItemDrop>(); ev.m_altRequiredNotKnownItems = new List<ItemDrop>();
                    ev.m_altRequiredPlayerKeysAny = new List<string>(); ev.m_altRequiredPlayerKeysAll = new List<string>();
                    ev.m_altNotRequiredPlayerKeys = new List<string>();
                }
                // Durations outside 0..7200, such as -1, leave the current value.
                if (rule.Duration >= 0 && rule.Duration <= 7200) ev.m_duration = rule.Duration;
                if (rule.RequiredKeys != null) ev.m_requiredGlobalKeys = rule.RequiredKeys.ToList();
                if (rule.ForbiddenKeys != null) ev.m_notRequiredGlobalKeys = rule.ForbiddenKeys.ToList();
                // A non-null Spawns list replaces all spawns, even if every entry is invalid and
                // the event is left with none.
                if (rule.Spawns != null)
                {
                    List<SpawnSystem.SpawnData> spawns = new List<SpawnSystem.SpawnData>();
                    foreach (RaidSpawn spawn in rule.Spawns.Where(x => x != null))
                    {
                        GameObject prefab = ZNetScene.instance?.GetPrefab(spawn.Prefab);
                        if (!prefab || !prefab.GetComponent<Character>() || spawn.MaxSpawned < 1 || spawn.MaxSpawned > 100
                            || spawn.GroupMin < 1 || spawn.GroupMax < spawn.GroupMin || spawn.GroupMax > 20 || spawn.MinLevel < 1
                            || spawn.MaxLevel < spawn.MinLevel || spawn.MaxLevel > 10 || float.IsNaN(spawn.Interval)
                            || float.IsNaN(spawn.Chance) || spawn.Interval < 1 || spawn.Interval > 600 || spawn.Chance < 0 || spawn.Chance > 100)
                        {
                            Plugin.Log.LogWarning("Invalid raid spawn skipped: " + spawn.Prefab);
                            continue;
                        }
                        // New entries start as copies of the event's first existing spawn, so
                        // fields not set here keep its values, and they always hunt the player.
                        SpawnSystem.SpawnData data = ev.m_spawn.Count > 0 ? ev.m_spawn[0].Clone() : new SpawnSystem.SpawnData();
                        data.m_prefab = prefab; data.m_name = spawn.Prefab; data.m_maxSpawned = spawn.MaxSpawned;
                        data.m_groupSizeMin = spawn.GroupMin; data.m_groupSizeMax = spawn.GroupMax;
                        data.m_minLevel = spawn.MinLevel; data.m_maxLevel = spawn.MaxLevel;
                        data.m_spawnInterval = spawn.Interval; data.m_spawnChance = spawn.Chance; data.m_huntPlayer = true;
                        spawns.Add(data);
                    }
                    ev.m_spawn = spawns;
                }
            }

            installed = events; target.m_events = installed;
            if (ZNet.instance.IsServer())
            {
                float minutes = Settings.Get<float>("Raids","IntervalMinutes");
                // A non-positive interval or a negative chance leaves the game's value.
                if (minutes > 0) target.m_eventIntervalMin = minutes;
                float value = Settings.Get<float>("Raids","ChancePercent"); if (value >= 0) target.m_eventChance = value;
            }
            fingerprint = signature; nextCheck = Time.unscaledTime + .25f;
            ApplyPending(target);
        }

        private static void ApplyPending(RandEventSystem target)
        {
            if (pendingEvent == null || !Network.Ready) return;
            // The slot is cleared before the call, so the event is replayed once.
            string eventName = pendingEvent; pendingEvent = null;
            target.RPC_SetEvent(Network.Server, eventName, pendingTime, pendingPosition);
        }
    }

    [HarmonyLib.HarmonyPatch] internal static class RaidHooks
    {
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
        private static void Update(RandEventSystem __instance) { if (Modules.Active("Raids")) Modules.Run("Raids",()=>RaidControl.Update(__instance)); else RaidControl.Reset(); }
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(RandEventSystem), "RPC_SetEvent")]
        private static bool Receive(RandEventSystem __instance, string eventName, float time, Vector3 pos) { return RaidControl.BeforeEvent(__instance, eventName, time, pos); }
    }
}
