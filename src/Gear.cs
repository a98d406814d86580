/*
 * Makes equipping instant, scales the local player's crouch speed by a percentage setting, and
 * puts a shield back on after a two-handed weapon or bow has pushed it off. Tick records a
 * player's base crouch speed the first time it sees that player, then writes base times factor on
 * every call. Restore writes that base back, and Reset also forgets the remembered shield. A
 * prefix on Humanoid.EquipItem records the shield when a two-hander is about to be equipped. A
 * postfix re-equips that shield after a successful one-handed equip.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    internal static class GearTweaks
    {
        internal static bool Instant { get { return Modules.Active("Equipment") && Settings.Get<bool>("Equipment", "InstantArmor"); } }
        internal static bool ReturnShield { get { return Modules.Active("Equipment") && Settings.Get<bool>("Equipment", "ReturnShield"); } }

        /// <summary>
        /// Base crouch speed of the tracked player; -1 means none is recorded, and Restore writes
        /// back only a positive value.
        /// </summary>
        private static float crouch = -1f;
        private static Player tracked;
        private static ItemDrop.ItemData shield;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Restore(); return; }
            // When the player object changes, the old one gets its base speed back before a fresh
            // base is read from the new one.
            if (tracked != p)
            {
                Restore();
                tracked = p;
                crouch = p.m_crouchSpeed;
            }
            // Factor is max(0.1, 1 + SneakSpeed/100): a setting of 50 turns a base of 2 into 3,
            // and -100 or lower is clamped to 0.1 rather than 0.
            p.m_crouchSpeed = crouch * Math.Max(0.1f, 1f + Settings.Get<float>("Equipment", "SneakSpeed") / 100f);
        }

        internal static void Reset()
        {
            Restore();
            shield = null;
        }

        private static void Restore()
        {
            if (tracked != null && crouch > 0f) tracked.m_crouchSpeed = crouch;
            tracked = null;
            crouch = -1f;
        }

        /// <summary>
        /// These three types trigger remembering the shield.
        /// </summary>
        internal static bool TwoHanded(ItemDrop.ItemData item)
        {
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        internal static void Before(Humanoid h, ItemDrop.ItemData item)
        {
            // Only records the shield and changes no equipment; the game's own equip then does
            // whatever it does with the left hand.
            if (item != null && TwoHanded(item) && h.m_leftItem != null
                && h.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                shield = h.m_leftItem;
        }

        internal static void After(Humanoid h, ItemDrop.ItemData item)
        {
            // Acts only when a one-handed weapon went on, the left hand is empty and a shield was
            // remembered.
            if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon || h.m_leftItem != null || shield == null) return;
            ItemDrop.ItemData s = shield;
            // The field is cleared before equipping, so the shield is restored at most once, even
            // if the equip fails or throws.
            shield = null;
            // The shield must still be in the inventory and not already equipped.
            if (h.GetInventory().ContainsItem(s) && !h.IsItemEquiped(s)) h.EquipItem(s, true);
        }
    }

    [HarmonyPatch]
    internal static class GearHooks
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "QueueEquipAction")]
        private static bool Equip(Player __instance, ItemDrop.ItemData item)
        {
            // A null item or the setting turned off falls through to the game's queue; otherwise
            // it equips directly, and returning false skips the queued action.
            if (item == null || !GearTweaks.Instant) return true;
            __instance.EquipItem(item, true);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "QueueUnequipAction")]
        private static bool Unequip(Player __instance, ItemDrop.ItemData item)
        {
            if (item == null || !GearTweaks.Instant) return true;
            __instance.UnequipItem(item, true);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static void Before(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance != Player.m_localPlayer || !GearTweaks.ReturnShield) return;
            try { GearTweaks.Before(__instance, item); } catch (Exception ex) { Modules.Fault("Equipment", "Shield", ex); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static void After(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // A false result means the equip did not happen, so no shield is restored.
            if (!__result || __instance != Player.m_localPlayer || !GearTweaks.ReturnShield) return;
            try { GearTweaks.After(__instance, item); } catch (Exception ex) { Modules.Fault("Equipment", "Shield", ex); }
        }
    }
}
