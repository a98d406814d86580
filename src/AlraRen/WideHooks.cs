/*
 * Harmony patches that widen the local player's inventory to Wide.Columns and keep the extra
 * columns working: hotbar keys, key labels, the radial hotbar, chest windows and tombstones.
 * Saving is bracketed: the Player.Save prefix records the saver, each Inventory.Save is wrapped by
 * Wide.Parking.Before and After, and the Player.Save finalizer clears the saver. On load, parked
 * items are restored before Wide.SlotRows.Loaded runs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AlraRen
{
	[HarmonyPatch]
	internal static class WideHooks
	{
		[HarmonyPostfix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(Player), "Awake")]
		private static void Awake(Player __instance)
		{
			if (Wide.On()) __instance.m_inventory.m_width = Wide.Columns;
		}

		[HarmonyPrefix, HarmonyPriority(900), HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
		private static void Drop(Humanoid __instance)
		{
			Player player = __instance as Player;
			// Only the local player's inventory is fitted to its current width before invalid
			// items are dropped.
			if (player != null && player == Player.m_localPlayer && player.GetInventory() is Inventory stock) Wide.Fit(stock, stock.m_width);
		}

		[HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
		private static void Keys(Player __instance)
		{
			if (__instance != Player.m_localPlayer || !Wide.On()) return;
			int columns = __instance.GetInventory().m_width;
			bool? takeInput = null;
			// Keys start at 9 and stop at the smaller of the width and Wide.Most. Example: width
			// 10 checks keys 9 and 10.
			for (int key = 9; key <= columns && key <= Wide.Most; key++)
			{
				if (!Wide.Pressed(key)) continue;
				// TakeInput is called at most once per frame, and only when a key was pressed.
				takeInput ??= __instance.TakeInput();
				if (takeInput.GetValueOrDefault()) __instance.UseHotbarItem(key);
			}
		}

		/// <summary>
		/// After the first failure, chest fitting stays off for the rest of the session.
		/// </summary>
		private static bool chestBroken;

		[HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
		private static void Chest(InventoryGui __instance)
		{
			if (chestBroken) return;
			try { Wide.ContainerView.Fit(__instance); }
			catch (Exception fault)
			{
				chestBroken = true;
				Wide.Log("Chest window not fitted to wide containers: " + fault.Message);
			}
		}

		[HarmonyPostfix, HarmonyPatch(typeof(TombStone), "Setup")]
		private static void Buried(TombStone __instance)
		{
			// Failures here are logged each time and do not disable the patch.
			try { Wide.Graves.Buried(__instance); }
			catch (Exception fault) { Wide.Log("Grave width not kept: " + fault.Message); }
		}

		[HarmonyPrefix, HarmonyPatch(typeof(Container), "Load")]
		private static void Opening(Container __instance, out int __state)
		{
			__state = 0;
			ZNetView view = __instance.m_nview;
			ZDO zdo = view ? view.GetZDO() : null;
			Inventory stock = __instance.m_inventory;
			// Only tombstones with a new data revision and a width below Wide.Most are widened
			// before loading, so items saved in extra columns fit.
			if (zdo == null || stock == null || stock.m_width >= Wide.Most || zdo.DataRevision == __instance.m_lastRevision || !__instance.GetComponent<TombStone>()) return;
			// A state of 0 means untouched. Otherwise it holds the width to restore from.
			__state = stock.m_width;
			stock.m_width = Wide.Most;
		}

		[HarmonyPostfix, HarmonyPatch(typeof(Container), "Load")]
		private static void Grave(Container __instance, int __state)
		{
			if (__state == 0) return;
			Inventory stock = __instance.m_inventory;
			// The final width comes from Wide.Graves.Width, using the larger of the old width and
			// the container width together with the loaded items.
			if (stock != null) stock.m_width = Wide.Graves.Width(Math.Max(__state, __instance.m_width), stock.m_inventory);
		}

		/// <summary>
		/// Runs first so the saver is recorded before the other Save prefixes.
		/// </summary>
		[HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(Player), "Save")]
		private static void Saving(Player __instance) { Wide.Parking.Saver = __instance; }

		/// <summary>
		/// Finalizers run even when Save throws, so the parking state is always reset.
		/// </summary>
		[HarmonyFinalizer, HarmonyPatch(typeof(Player), "Save")]
		private static void Saved() { Wide.Parking.After(); Wide.Parking.Saver = null; }

		[HarmonyPrefix, HarmonyPatch(typeof(Inventory), "Save")]
		private static void Writing(Inventory __instance) { Wide.Parking.Before(__instance); }

		[HarmonyFinalizer, HarmonyPatch(typeof(Inventory), "Save")]
		private static void Written() { Wide.Parking.After(); }

		/// <summary>
		/// Priority 900 runs before Settled, which has Priority.Last, so items are back before the
		/// slot rows are handled.
		/// </summary>
		[HarmonyPostfix, HarmonyPriority(900), HarmonyPatch(typeof(Player), "Load")]
		private static void Loaded(Player __instance)
		{
			Inventory stock = __instance.GetInventory();
			if (stock == null) return;
			int restored = Wide.Parking.Restore(stock.m_inventory);
			if (restored > 0) Wide.Log(restored + " item(s) of columns 9-12 back in their cells.");
		}

		[HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(Player), "Load")]
		private static void Settled(Player __instance) { Wide.SlotRows.Loaded(__instance); }

		[HarmonyPostfix, HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
		private static void Labels(HotkeyBar __instance)
		{
			if (!Wide.On()) return;
			var bar = __instance.m_elements;
			if (bar == null || bar.Count <= Wide.Vanilla) return;
			bool pad = ZInput.IsGamepadActive();
			// Cells from Wide.Vanilla onward get labels for 1-based key numbers, and they are
			// blank while a gamepad is active.
			for (int cell = Wide.Vanilla; cell < bar.Count; cell++)
			{
				GameObject slot = bar[cell].m_go;
				TMPro.TMP_Text label = slot ? slot.transform.Find("binding")?.GetComponent<TMPro.TMP_Text>() : null;
				if (!label) continue;
				string text = pad ? "" : Wide.Label(Wide.KeyFor(cell + 1));
				// Text is assigned only when it changes.
				if (label.text != text) label.text = text;
			}
		}

		[HarmonyPostfix, HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
		private static void GridLabels(InventoryGrid __instance, Player player)
		{
			// Only the player's own inventory grid is labelled, up to its current width.
			if (!player || !Wide.On() || __instance.m_inventory == null || __instance.m_inventory != player.GetInventory()) return;
			var cells = __instance.m_elements;
			int shown = __instance.m_inventory.GetWidth();
			for (int cell = Wide.Vanilla; cell < shown && cell < cells.Count; cell++)
			{
				InventoryElement item = cells[cell];
				TMPro.TMP_Text label = item ? item.transform.Find("binding")?.GetComponent<TMPro.TMP_Text>() : null;
				if (!label) continue;
				string text = Wide.Label(Wide.KeyFor(cell + 1));
				if (label.text != text) label.text = text;
			}
		}

		[HarmonyPostfix, HarmonyPatch(typeof(Inventory), "GetHotbar")]
		private static void Radial(Inventory __instance, bool includeEmpty, List<ItemDrop.ItemData> __result)
		{
			if (!includeEmpty || __result == null || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory()) return;
			// Pads the hotbar with row 0 cells up to the width and Wide.Most. Empty cells are
			// included, as includeEmpty asks.
			for (int column = __result.Count; column < __instance.m_width && column < Wide.Most; column++) __result.Add(__instance.GetItemAt(column, 0));
		}
	}
}
