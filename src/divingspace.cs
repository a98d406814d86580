/*
 * Decides which kind of water geometry applies at a point, and turns a player's water level and
 * positions into a DivingFrame for underwater checks. PlanetWaterBridge looks for the optional
 * planet plugin through BepInEx's Chainloader at most once every 3 seconds of unscaled time, and
 * binds its static PlanetApi members by reflection through PlanetWaterContract. After any lookup
 * or call throws, the bridge stays failed until Reset and falls back to Flat, or to Unavailable
 * when the world's starting global keys contain the fixed-world key. For Radial space,
 * DivingSpace.Measure uses each point's distance from the world origin in place of its y
 * coordinate.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>
    /// Turns the planet API's static Active property and OnSurface(Vector3) method into delegates.
    /// The type is rejected with an ArgumentException unless its static int ApiVersion reads
    /// exactly 2 and both members return bool.
    /// </summary>
    sealed class PlanetWaterContract
    {
        private readonly Func<bool> active;
        private readonly Func<Vector3, bool> surface;

        internal PlanetWaterContract(Type api)
        {
            if (api == null)
                throw new ArgumentException(Lang.L("PlanetApi отсутствует."));
            PropertyInfo version = api.GetProperty("ApiVersion", BindingFlags.Public | BindingFlags.Static);
            if (version == null || version.PropertyType != typeof(int) ||
                (int)version.GetValue(null, null) != 2)
            {
                throw new ArgumentException(Lang.L("Неподдерживаемая версия PlanetApi."));
            }
            // If the Active property is missing, the ?. leaves activeGetter null, and the check
            // below turns that into an ArgumentException.
            MethodInfo activeGetter = api.GetProperty("Active", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            MethodInfo onSurface = api.GetMethod("OnSurface", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(Vector3) }, null);
            if (activeGetter == null || activeGetter.ReturnType != typeof(bool) ||
                onSurface == null || onSurface.ReturnType != typeof(bool))
            {
                throw new ArgumentException(Lang.L("PlanetApi: отсутствует Active/OnSurface."));
            }
            // Static methods need no target object, so later queries call the delegates directly
            // instead of invoking through reflection.
            active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), activeGetter);
            surface = (Func<Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, bool>), onSurface);
        }

        internal WaterSpace Space(Vector3 point)
        {
            // An inactive planet gives Flat. An active planet gives Radial when OnSurface accepts
            // the point, and OutsideSurface when it does not.
            return active.Invoke() ? (surface.Invoke(point) ? WaterSpace.Radial : WaterSpace.OutsideSurface) : WaterSpace.Flat;
        }
    }

    static class PlanetWaterBridge
    {
        internal const string PluginID = "local.valheim.planetprototype";
        internal const string FixedWorldKey = "planetprototype_fixed_world_v1";
        private static PlanetWaterContract contract;
        private static bool failed;
        /// <summary>
        /// Unscaled time before which no new plugin lookup is tried. For example, a miss at t=10
        /// blocks retries until t=13.
        /// </summary>
        private static float next;

        /// <summary>
        /// Clears the failed flag and the retry time, so the next Space call looks up the plugin at
        /// once.
        /// </summary>
        internal static void Reset()
        {
            contract = null;
            failed = false;
            next = 0f;
        }

        internal static WaterSpace Space(Vector3 point)
        {
            if (contract == null && !failed && Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 3f;
                // info.Instance uses Unity's object truth test, so a destroyed plugin instance
                // counts as absent.
                if (Chainloader.PluginInfos.TryGetValue(PluginID, out var info) && info.Instance)
                {
                    try
                    {
                        Type api = info.Instance.GetType().Assembly.GetType("PlanetPrototype.PlanetApi");
                        contract = new PlanetWaterContract(api);
                        Plugin.Log.LogInfo("Diving: optional PlanetApi v2 water coordinates enabled.");
                    }
                    catch (Exception ex)
                    {
                        Fail(ex);
                    }
                }
            }
            // An exception from the plugin's own methods also sets failed. From then on, every
            // call skips the contract and uses the fallback below.
            if (contract != null && !failed)
            {
                try
                {
                    return contract.Space(point);
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            }
            // Fallback for when no contract is bound or it has failed.
            bool fixedWorld = WorldGenerator.instance != null && WorldGenerator.instance.m_world != null &&
                WorldGenerator.instance.m_world.m_startingGlobalKeys.Contains(FixedWorldKey);
            return fixedWorld ? WaterSpace.Unavailable : WaterSpace.Flat;
        }

        private static void Fail(Exception ex)
        {
            failed = true;
            // Logs the inner exception's message when there is one, so an error wrapped by a
            // reflective call such as GetValue shows its cause.
            Plugin.Log.LogWarning("Diving: PlanetApi unavailable; diving/air loss on a fixed planet suspended: " +
                (ex.InnerException ?? ex).Message + ". Retry: F8.");
        }
    }

    /// <summary>
    /// Level, Height and EyeHeight all use one axis: world y for flat water, distance from the
    /// origin for radial water. Water is true only when Measure found the inputs usable.
    /// </summary>
    struct DivingFrame
    {
        internal bool Water, Radial;
        internal float Level, Height, EyeHeight;
        /// <summary>
        /// The eyes must sit more than 0.1 below the level. With Level 30, an EyeHeight of 29.95 is
        /// not underwater, but 29.85 is.
        /// </summary>
        internal bool Underwater { get { return Water && EyeHeight < Level - 0.1f; } }
    }

    static class DivingSpace
    {
        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static float Radius(Vector3 point)
        {
            // The squares are summed in double so large coordinates keep their precision before
            // the result is cast back to float.
            return (float)Math.Sqrt((double)point.x * point.x + (double)point.y * point.y + (double)point.z * point.z);
        }

        /// <summary>
        /// OutsideSurface and Unavailable always give Water false, as does any NaN or infinite
        /// value. A radial level must exceed 1, and a flat level must exceed -1000.
        /// </summary>
        internal static DivingFrame Measure(WaterSpace space, float level,
            Vector3 feet, Vector3 eyes)
        {
            bool radial = space == WaterSpace.Radial;
            float height = radial ? Radius(feet) : feet.y;
            float eye = radial ? Radius(eyes) : eyes.y;
            bool valid = (space == WaterSpace.Flat || radial) && Finite(level) &&
                Finite(height) && Finite(eye) && (radial ? level > 1f : level > -1e3f);
            return new DivingFrame { Radial = radial, Level = level, Height = height,
                EyeHeight = eye, Water = valid };
        }

        internal static DivingFrame Read(Player player)
        {
            Vector3 position = player.transform.position, eyes = player.GetEyePoint();
            return Measure(PlanetWaterBridge.Space(position), player.m_waterLevel, position, eyes);
        }

        internal static float GroundHeight(bool radial, Vector3 position, float reported)
        {
            if (!radial)
                return reported;
            // Moves a reported y ground height into radial terms by keeping its vertical offset
            // from the position. For example, radius 500, y 400 and reported 398 give 498.
            return Radius(position) + (reported - position.y);
        }

        /// <summary>
        /// Water depth above the ground minus clearance and baseline, floored at zero. Level 30,
        /// ground 10, clearance 2 and baseline 5 give 13. A non-finite level or ground gives 0.
        /// </summary>
        internal static float ExtraLimit(float level, float ground, float clearance, float baseline)
        {
            if (!Finite(level) || !Finite(ground))
                return 0f;
            return Math.Max(0f, level - ground - clearance - baseline);
        }
    }
    internal enum WaterSpace { Flat, Radial, OutsideSurface, Unavailable }
}
