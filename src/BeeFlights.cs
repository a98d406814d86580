/*
 * Animates bee swarms that fly from nearby hives to a crop and back, in daylight only, copying
 * each hive's own bee effect. Each Tick first moves or drops the current flights, then at most
 * every 1.5 seconds starts new ones for hives that have no swarm, up to eight at once. The flight
 * list and spawn timer are static state shared with Reset and Idle, and Reset destroys every
 * spawned effect object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUnified {
    /// <summary>
    /// The flying bees between hives and blooming plants. Visual only: the bees are
    /// the game's own bee effect, and nothing is saved.
    /// </summary>
    internal static class BeeFlights {
        /// <summary>
        /// One swarm: its hive, its spawned effect and its current target, with Start and Length
        /// timing a single out-and-back trip.
        /// </summary>
        private sealed class Flight {
            internal Beehive Hive;
            internal GameObject Bees;
            internal Vector3 To;
            internal float Start;
            internal float Length;
        }

        /// <summary>
        /// Most caps how many swarms fly at once; Seen is the radius handed to Pollination.Near
        /// when looking for hives.
        /// </summary>
        private const int Most = 8;
        private const float Seen = 40f;

        private static readonly List<Flight> flights = new List<Flight>();
        /// <summary>
        /// Time.time before which no new swarms are started; zero lets the next daylight Tick start
        /// them at once.
        /// </summary>
        private static float next;

        internal static void Reset() {
            foreach (var f in flights) {
                if (f.Bees) Object.Destroy(f.Bees);
            }
            flights.Clear();
            next = 0f;
        }

        /// <summary>Clears any bees still flying.</summary>
        internal static void Idle() {
            if (flights.Count > 0) Reset();
        }

        private static bool Flying(Beehive hive) {
            foreach (var f in flights) if (f.Hive == hive) return true;
            return false;
        }

        internal static void Tick() {
            Player player = Player.m_localPlayer;
            // Any of these conditions clears all swarms rather than leaving them frozen in place.
            if (Ui.Headless || !player || !Settings.Get<bool>("Pollination", "ShowBees")
                || !EnvMan.instance || !EnvMan.IsDaylight()) {
                if (flights.Count > 0) Reset();
                return;
            }

            float t = Time.time;
            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = flights.Count - 1; i >= 0; i--) {
                Flight f = flights[i];
                // Walking away ends the swarm.
                if (!f.Hive || !f.Bees
                    || GroundDistance.Between(f.Hive.transform.position, player.transform.position) > 60f) {
                    if (f.Bees) Object.Destroy(f.Bees);
                    flights.RemoveAt(i);
                    continue;
                }
                // Trip progress from 0 to 1, measured from Start over Length seconds.
                float u = (t - f.Start) / f.Length;
                // A finished trip either starts again towards the hive's current crop or, with no
                // crop left, ends the swarm.
                if (u >= 1f) {
                    Component crop = Pollination.Crop(f.Hive);
                    if (!crop) {
                        Object.Destroy(f.Bees);
                        flights.RemoveAt(i);
                        continue;
                    }
                    f.To = crop.transform.position;
                    f.Start = t;
                    u = 0f;
                }
                // Turns progress into out-and-back: u 0.25 and 0.75 both give 0.5, while u 0 and 1
                // give 0, so every trip ends at the hive.
                float ramp = u < 0.5f ? u * 2f : (1f - u) * 2f;
                Vector3 from = Origin(f.Hive);
                // Eases between the hive and a point 0.4 above the crop and adds an arc along the
                // hive's up; at ramp 0.5 the swarm is halfway there and 1.5 units higher.
                f.Bees.transform.position = Vector3.Lerp(from,
                    f.To + f.Hive.transform.up * 0.4f, Mathf.SmoothStep(0f, 1f, ramp))
                    + f.Hive.transform.up * Mathf.Sin(ramp * Mathf.PI) * 1.5f;
            }

            if (t < next || flights.Count >= Most) return;
            next = t + 1.5f;
            foreach (var hive in Pollination.Near(player.transform.position, Seen)) {
                if (flights.Count >= Most) return;
                // Hives with no effect prefab, or with a swarm already flying, are skipped, so
                // each hive has at most one swarm.
                if (!hive.m_beeEffect || Flying(hive)) continue;
                Component crop = Pollination.Crop(hive);
                if (!crop) continue;
                GameObject bees = Object.Instantiate(hive.m_beeEffect, Origin(hive),
                    hive.transform.rotation);
                // Activated explicitly because an instantiated copy keeps the prefab's active
                // state.
                bees.SetActive(true);
                flights.Add(new Flight {
                    Hive = hive, Bees = bees,
                    To = crop.transform.position, Start = t,
                    Length = Random.Range(7f, 11f),
                });
            }
        }

        /// <summary>
        /// Swarms start at the hive's spawn point, or one unit along the hive's up when no spawn
        /// point is set.
        /// </summary>
        private static Vector3 Origin(Beehive hive) => hive.m_spawnPoint
            ? hive.m_spawnPoint.position
            : hive.transform.position + hive.transform.up;
    }
}
