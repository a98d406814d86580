/*
 * Lets other code ask for a build's requirements to be reserved from nearby chests: true lets the
 * build go ahead, false holds it, and onReady is passed on to Resources.Gate.
 */
using System;
using UnityEngine;

namespace ValheimUnified
{
    // Public entry point for other mods: reserves building resources from
    // nearby chests. True means the build may proceed.
    public static class BuildResources
    {
        public const int Version = 1;

        public static bool Reserve(Player player, Piece.Requirement[] requirements,
            int multiplier, Action onReady)
        {
            // Requests that cannot be reserved for the local player are waved through.
            if (!player || player != Player.m_localPlayer || requirements == null
                || requirements.Length == 0 || multiplier < 1) return true;
            if (!Modules.Active("NearbyResources") || !Settings.Get<bool>("NearbyResources", "Build")
                || player.NoCostCheat() || ZoneSystem.instance
                    && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) return true;
            // An exception blocks the build with a message instead of letting it proceed without a
            // reservation.
            try
            {
                var needs = Resources.Requirements(player, requirements, 1, multiplier, false);
                return needs == null || needs.Count == 0 || Resources.Gate(player, needs, onReady);
            }
            catch (Exception ex)
            {
                Containers.Warn("Build reserve", ex);
                Util.Message(Lang.L("Сундуки сейчас недоступны."));
                return false;
            }
        }
    }
}
