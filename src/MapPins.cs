/*
 * Keeps minimap pins for teleport portals, nearby dungeon entrances and the local player's
 * left-behind ship in step with the world. Tick is the entry point: on every call it checks
 * whether the local ship changed, and at most once every three unscaled seconds it reconciles
 * portal pins and adds dungeon pins. Portal pins are held in dictionaries keyed by ZDOID so they
 * can be moved, relabelled or removed. Dungeon and ship pins are found again on the map by label
 * and distance. Reset removes the tracked portal pins and clears all cached state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUnified
{
    internal static class MapPins
    {
        /// <summary>
        /// Pin and label this class added for each portal; a pin is rebuilt only when its label
        /// changes or the portal moves by 1 unit or more.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> portals = new Dictionary<ZDOID, Minimap.PinData>();
        private static readonly Dictionary<ZDOID, string> names = new Dictionary<ZDOID, string>();
        /// <summary>
        /// Portal positions and tags gathered in a pass; without MultiPortal they are not cleared,
        /// so entries from earlier passes stay.
        /// </summary>
        private static readonly Dictionary<ZDOID, Vector3> seen = new Dictionary<ZDOID, Vector3>();
        private static readonly Dictionary<ZDOID, string> seenNames = new Dictionary<ZDOID, string>();
        private static readonly HashSet<ZDOID> want = new HashSet<ZDOID>();
        /// <summary>
        /// Collects stale ids first, because portals cannot be changed while its keys are being
        /// enumerated.
        /// </summary>
        private static readonly List<ZDOID> drop = new List<ZDOID>();
        /// <summary>
        /// Minimap the tracked pins belong to.
        /// </summary>
        private static Minimap map;
        private static float next;
        /// <summary>
        /// Local ship seen on the previous Tick, compared to detect boarding or leaving a ship.
        /// </summary>
        private static Ship lastShip;

        internal static void Reset()
        {
            Minimap m = Minimap.instance;
            if (m) foreach (var kv in portals) m.RemovePin(kv.Value);
            portals.Clear();
            names.Clear();
            seen.Clear();
            seenNames.Clear();
            map = null;
            lastShip = null;
            next = 0f;
        }

        internal static void Tick()
        {
            Minimap m = Minimap.instance;
            Player p = Player.m_localPlayer;
            if (!m || !p) return;
            // Pins stored for an older minimap are forgotten rather than removed.
            if (m != map) { portals.Clear(); names.Clear(); map = m; }
            TrackShip(p, m);
            // Ship tracking runs on every call; the rest is throttled, e.g. a pass at 10.0 sets
            // next to 13.0.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 3f;
            if (Settings.Get<bool>("Map", "PinPortals")) Portals(m, p); else Clear(m);
            if (Settings.Get<bool>("Map", "PinDungeons")) Dungeons(m, p);
        }

        private static void Clear(Minimap m)
        {
            foreach (var kv in portals) m.RemovePin(kv.Value);
            portals.Clear();
            names.Clear();
        }

        private static void Portals(Minimap m, Player p)
        {
            want.Clear();
            bool multi = Modules.Active("MultiPortal");
            if (multi)
            {
                seen.Clear();
                seenNames.Clear();
            }
            foreach (TeleportWorld t in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                ZDO zdo = t && t.m_nview ? t.m_nview.GetZDO() : null;
                if (zdo == null) continue;
                seen[zdo.m_uid] = t.transform.position;
                seenNames[zdo.m_uid] = zdo.GetString(ZDOVars.s_tag, "");
            }
            if (multi)
            {
                foreach (PortalInfo info in ValheimUnified.Portals.KnownPortals())
                {
                    seen[info.UID] = info.Position;
                    seenNames[info.UID] = info.Name ?? "";
                }
            }
            foreach (var kv in seen)
            {
                want.Add(kv.Key);
                string tag; string name = Label(seenNames.TryGetValue(kv.Key, out tag) ? tag : "");
                Minimap.PinData pin;
                // Keeps the existing pin when the label matches and it lies within 1 unit, since
                // sqrMagnitude < 1 means distance < 1.
                if (portals.TryGetValue(kv.Key, out pin) && names[kv.Key] == name && (pin.m_pos - kv.Value).sqrMagnitude < 1f) continue;
                // pin is null when the portal had no tracked pin yet.
                if (pin != null) m.RemovePin(pin);
                portals[kv.Key] = m.AddPin(kv.Value, Minimap.PinType.Icon4, name, false, false);
                names[kv.Key] = name;
            }
            // Portals not found in this pass lose their pin and label.
            drop.Clear();
            foreach (ZDOID id in portals.Keys) if (!want.Contains(id)) drop.Add(id);
            foreach (ZDOID id in drop)
            {
                m.RemovePin(portals[id]);
                portals.Remove(id);
                names.Remove(id);
            }
        }

        internal static string Label(string tag)
        {
            // A null, empty or whitespace tag gives the plain label; any other tag is trimmed and
            // appended.
            return string.IsNullOrWhiteSpace(tag) ? Lang.L("Портал") : Lang.L("Портал: ") + tag.Trim();
        }

        private static void Dungeons(Minimap m, Player p)
        {
            float range = Settings.Get<float>("Map", "DungeonPinRange");
            foreach (Location loc in Location.s_allLocations)
            {
                if (!loc || !loc.m_hasInterior) continue;
                Vector3 pos = loc.transform.position;
                // Only locations within range world units of the player are pinned.
                if (Vector3.Distance(pos, p.transform.position) > range) continue;
                // Skips when a pin whose name starts with either language form of the dungeon
                // label lies within 8 units, so repeated passes add no duplicates.
                if (Near(m, pos, Lang.Ru(MapPins.DungeonName), 8f) || Near(m, pos, ((Phrase)MapPins.DungeonName).En, 8f)) continue;
                string name = string.IsNullOrEmpty(loc.m_discoverLabel) ? Lang.L(MapPins.DungeonName) : Lang.L(MapPins.DungeonName) + ": " + Lang.Game(loc.m_discoverLabel);
                m.AddPin(pos, Minimap.PinType.Icon3, name, true, false);
            }
        }

        private static bool Near(Minimap m, Vector3 pos, string prefix, float radius)
        {
            foreach (Minimap.PinData pin in m.m_pins)
            {
                // Compares squared distances, e.g. radius 8 against 64, and matches the prefix
                // ordinally.
                if (pin.m_name != null && pin.m_name.StartsWith(prefix, System.StringComparison.Ordinal) && (pin.m_pos - pos).sqrMagnitude < radius * radius) return true;
            }
            return false;
        }

        internal const string ShipName = "Корабль";
        internal const string DungeonName = "Подземелье";

        private static void TrackShip(Player p, Minimap m)
        {
            Ship ship = Ship.GetLocalShip();
            // Acts only when the local ship changes, not on every frame.
            if (ship == lastShip) return;
            Ship lost = lastShip;
            // lastShip is updated before the setting check, so toggling the setting later does not
            // replay an old change.
            lastShip = ship;
            if (!Settings.Get<bool>("Map", "PinShip")) return;
            // The player-name suffix marks a ship pin as this player's.
            string sfx = " · " + p.GetPlayerName();
            string label = Lang.L(ShipName) + sfx;

            // On boarding, this player's ship pins within 40 units of that ship are removed.
            if (ship)
            {
                RemoveNear(m, ship.transform.position, sfx, 40f);
                return;
            }

            // On leaving, a pin is placed only if the ship left behind still has a valid network
            // view.
            if (!lost || !lost.m_nview || !lost.m_nview.IsValid()) return;

            RemoveAll(m, sfx);
            m.AddPin(lost.transform.position, Minimap.PinType.Icon3, label, true, false);
        }

        private static bool ShipPin(string name, string owner)
        {
            // Exact match against either language form of the ship label plus the owner suffix.
            return name == Lang.Ru(ShipName) + owner || name == ((Phrase)ShipName).En + owner;
        }

        private static void RemoveAll(Minimap m, string owner)
        {
            // Walks backwards so indices stay valid if RemovePin shortens m_pins.
            for (int i = m.m_pins.Count - 1; i >= 0; i--)
            {
                if (ShipPin(m.m_pins[i].m_name, owner)) m.RemovePin(m.m_pins[i]);
            }
        }

        private static void RemoveNear(Minimap m, Vector3 pos, string owner, float radius)
        {
            for (int i = m.m_pins.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = m.m_pins[i];
                if (!ShipPin(pin.m_name, owner)) continue;
                if ((pin.m_pos - pos).sqrMagnitude < radius * radius) m.RemovePin(pin);
            }
        }
    }
}
