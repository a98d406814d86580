/*
 * Prices and performs item repair in the inventory screen, either as one batch of all repairable
 * worn items or one clicked item at a time in a hammer mode. Cost turns an item's recipe into a
 * material price scaled by its damage and a percent setting. Fix checks each item against what the
 * player holds, counting containers when that module is on, consumes the combined materials once
 * and restores durability. Present decides what the floating price panel shows: the hovered item's
 * price while Hammer is set, or a throttled summary of all broken items while the pointer is over
 * the repair button. The static Hammer and ArmorFactor fields are shared with the Harmony hooks
 * below, which route grid clicks into One, let a right-click leave hammer mode, and scale armor
 * maximum durability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimUnified
{
    internal static class Repair
    {
        /// <summary>
        /// Hammer mode: while true, left-clicks on the player grid repair the clicked item and the
        /// panel prices the hovered item. It is cleared by a right-click, by closing the inventory,
        /// by Reset, and by One once nothing repairable remains.
        /// </summary>
        internal static bool Hammer;
        /// <summary>
        /// When set, this position replaces the mouse for both the hovered-slot hit test and the
        /// panel's placement; when null, the grid's own hover and Input.mousePosition are used.
        /// </summary>
        internal static Vector2? Pointer;
        /// <summary>
        /// Multiplier the GetMaxDurability postfix applies to armor; at 1 the hook leaves the value
        /// untouched. Because the hook changes GetMaxDurability itself, damage fractions, prices
        /// and percentages computed here all follow the scaled maximum.
        /// </summary>
        internal static float ArmorFactor = 1;
        /// <summary>
        /// Repairs cost materials only when the Workbench module is active and its PaidRepair
        /// setting is on; otherwise Cost returns an empty list.
        /// </summary>
        internal static bool Paid =>
            Modules.Active("Workbench") && Settings.Get<bool>("Workbench", "PaidRepair");

        /// <summary>
        /// When true, materials in nearby containers count toward what the player has, and Fix
        /// sends the requirements through Resources.Gate before consuming them.
        /// </summary>
        private static bool Chests =>
            Modules.Active("NearbyResources") && Settings.Get<bool>("NearbyResources", "Craft");

        /// <summary>
        /// Reused buffer for GetWornItems, cleared on each call to Broken; callers get a new
        /// filtered list and never hold this one.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();

        /// <summary>
        /// The four worn armor slot types; only these are scaled by ArmorFactor.
        /// </summary>
        internal static bool IsArmor(ItemDrop.ItemData.ItemType t) =>
            t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest ||
            t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;

        /// <summary>
        /// Share of a material total to charge: total × percent / 100 × damage, with damage clamped
        /// to 0..1, rounded to an integer; any non-positive input gives 0. A total of 8 at 50
        /// percent and damage 0.2 gives 0.8, rounded to 1; damage 0.1 gives 0.4, rounded to 0.
        /// </summary>
        internal static int Portion(float total, float percent, float damage)
        {
            if (total <= 0 || damage <= 0 || percent <= 0)
            {
                return 0;
            }

            return Mathf.RoundToInt(total * percent / 100f * Mathf.Clamp01(damage));
        }

        /// <summary>
        /// Picks the material for the minimum one-unit charge, or -1 for none: the setting must be
        /// on, rounded must be true (Cost passes it when every share came out zero), damage must
        /// exceed 0.001, and there must be a total. The largest total wins and, as the comparison
        /// is strict, the first wins ties: totals 3, 5, 5 give index 1.
        /// </summary>
        internal static int MainIndex(bool on, bool rounded, float damage, IList<float> totals)
        {
            if (!on || !rounded || damage <= 0.001f || totals.Count == 0)
            {
                return -1;
            }

            int best = 0;
            for (int i = 1; i < totals.Count; i++)
            {
                if (totals[i] > totals[best])
                {
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// One line of a price: a material and how many of it.
        /// </summary>
        internal sealed class Part
        {
            internal ItemDrop Item;
            internal int Amount;
        }

        /// <summary>
        /// Memo for the hover panel: the last item priced and the durability it had then, so
        /// CostCached recomputes only when either changes.
        /// </summary>
        private static ItemDrop.ItemData cachedItem;
        private static float cachedDurability = -1;
        private static List<Part> cachedCost = new List<Part>();

        // Per-tier totals first, then proportional portions. Never for each quality
        // separately - Mathf.RoundToInt rounds 0.5 away from zero, so up to four
        // jewels would round to five every time.
        internal static List<Part> Cost(ItemDrop.ItemData item)
        {
            // Both early exits return an empty price, which Text shows as free while repairs are
            // paid.
            List<Part> parts = new List<Part>();
            if (!Paid || item == null || !ObjectDB.instance)
            {
                return parts;
            }

            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            float max = item.GetMaxDurability();
            if (!recipe || max <= 0)
            {
                return parts;
            }

            // Damage is the missing fraction of durability: 75 of 100 gives 0.25, and a full item
            // gives 0.
            float damage = 1f - item.m_durability / max;

            // Separate total per item: nothing converts between them, so the other
            // materials cannot inflate the price of the main one.
            Dictionary<ItemDrop, float> totals = new Dictionary<ItemDrop, float>();
            // Quality below 1 counts as 1, so the base tier is always summed. Upgrade-only
            // requirements are skipped, and each material's amounts over all tiers add into one
            // total: 10 at tier 1 and 6 at tier 2 sum to 16, which at 50 percent and damage 0.25
            // costs 2.
            int levels = Mathf.Max(1, item.m_quality);
            for (int tier = 1; tier <= levels; tier++)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req.m_upgraderResource || !req.m_resItem)
                    {
                        continue;
                    }

                    int amount = req.GetAmount(tier);
                    if (amount > 0)
                    {
                        totals.TryGetValue(req.m_resItem, out float sum);
                        totals[req.m_resItem] = sum + amount;
                    }
                }
            }

            float setting = Settings.Get<float>("Workbench", "RepairCostPercent");
            foreach (KeyValuePair<ItemDrop, float> kv in totals)
            {
                int amount = Portion(kv.Value, setting, damage);
                if (amount > 0)
                {
                    parts.Add(new Part { Item = kv.Key, Amount = amount });
                }
            }

            // Small damage rounds every material down to zero, and the repair looked
            // free. One material is the asking price.
            List<ItemDrop> resources = totals.Keys.ToList();
            // Keys and totals are copied into two lists in the same order, so the index MainIndex
            // returns maps back to its material.
            int main = MainIndex(
                Settings.Get<bool>("Workbench", "RepairMinimum"),
                parts.Count == 0,
                damage,
                resources.Select(k => totals[k]).ToList());
            if (main >= 0)
            {
                parts.Add(new Part { Item = resources[main], Amount = 1 });
            }

            return parts;
        }

        /// <summary>
        /// How much of a material the player can draw on, matched by its shared name: the inventory
        /// count plus, when container crafting is on, matching items in containers.
        /// </summary>
        internal static int Have(Player p, ItemDrop item)
        {
            string name = item.m_itemData.m_shared.m_name;
            return p.GetInventory().CountItems(name) + (Chests ? Containers.Count(p, name, -1) : 0);
        }

        private static string Local(ItemDrop item) => Lang.Game(item.m_itemData.m_shared.m_name);

        /// <summary>
        /// Formats a price as comma-separated name ×amount entries with localized names. An empty
        /// price reads as free when repairs are paid and as an empty string otherwise; with colors
        /// on and a player present, entries the player cannot cover are wrapped in a red color tag.
        /// </summary>
        internal static string Text(Player p, List<Part> cost, bool colors)
        {
            if (cost.Count == 0)
            {
                return Paid ? Lang.L("бесплатно") : "";
            }

            return string.Join(", ", cost.Select(part =>
            {
                string line = Local(part.Item) + " ×" + part.Amount;
                return colors && p && Have(p, part.Item) < part.Amount ? "<color=#ff7a6a>" + line + "</color>" : line;
            }));
        }

        /// <summary>
        /// Worn items the open inventory screen can repair at the current station; an empty list
        /// means nothing here can be repaired.
        /// </summary>
        internal static List<ItemDrop.ItemData> Broken(InventoryGui gui, Player p)
        {
            worn.Clear();
            p.GetInventory().GetWornItems(worn);
            return worn.Where(gui.CanRepair).ToList();
        }

        /// <summary>
        /// A repair needs a crafting station unless the no-cost cheat is on, and a station that
        /// exists must also pass its usability check.
        /// </summary>
        private static bool StationReady(Player p)
        {
            CraftingStation station = p.GetCurrentCraftingStation();
            return (station != null || p.NoCostCheat()) && (!station || station.CheckUsable(p, false));
        }

        // Paid per item, charging the same materials only once for all of them.
        internal static int Fix(InventoryGui gui, List<ItemDrop.ItemData> items, bool quiet, Action again)
        {
            // Returns how many items were repaired. Items are taken in list order and each is
            // accepted only if the player can cover its price on top of everything already
            // accepted, so an unaffordable item is skipped while later cheaper ones can still fit:
            // with 3 of a material and prices 2, 2, 1, the first and third are repaired.
            Player p = Player.m_localPlayer;
            if (!p || !gui || items.Count == 0 || !StationReady(p))
            {
                return 0;
            }

            List<ItemDrop.ItemData> ready = new List<ItemDrop.ItemData>();
            Dictionary<ItemDrop, int> spend = new Dictionary<ItemDrop, int>();
            foreach (ItemDrop.ItemData item in items)
            {
                List<Part> cost = Cost(item);
                bool afford = true;
                foreach (Part part in cost)
                {
                    spend.TryGetValue(part.Item, out int before);
                    if (Have(p, part.Item) < before + part.Amount)
                    {
                        afford = false;
                        break;
                    }
                }

                if (afford)
                {
                    foreach (Part part in cost)
                    {
                        spend.TryGetValue(part.Item, out int before);
                        spend[part.Item] = before + part.Amount;
                    }

                    ready.Add(item);
                }
            }

            // When nothing is affordable, nothing is consumed, and the message quotes the first
            // item's price.
            if (ready.Count == 0)
            {
                if (!quiet)
                {
                    p.Message(MessageHud.MessageType.Center,
                        Lang.L("Не хватает материалов: ") + Text(p, Cost(items[0]), false));
                }

                return 0;
            }

            // The summed spend becomes requirements with no per-level amount, so consuming them at
            // quality 1 takes exactly the summed count of each material.
            Piece.Requirement[] requirements = spend.Select(kv => new Piece.Requirement
            {
                m_resItem = kv.Key, m_amount = kv.Value, m_amountPerLevel = 0, m_recover = false
            }).ToArray();

            // With container crafting on, a false result from Resources.Gate stops here before
            // anything is consumed or repaired; the again callback handed to it re-runs the
            // calling entry point.
            if (requirements.Length != 0 && Chests && !Resources.Gate(p, Resources.Requirements(p, requirements, 1, 1, false), again))
            {
                return 0;
            }

            if (requirements.Length != 0)
            {
                p.ConsumeResources(requirements, 1);
            }

            // Skill gain uses the damage fraction, so it must be read before durability is reset
            // to the maximum, after which it would be zero.
            foreach (ItemDrop.ItemData item in ready)
            {
                float max = item.GetMaxDurability();
                p.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
                item.m_durability = max;
            }

            // The station's repair effect plays once for the whole batch, and only when a station
            // exists.
            CraftingStation station = p.GetCurrentCraftingStation();
            if (station)
            {
                station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            }

            // The confirmation names the single item or gives the count, adds the combined price
            // when one was charged, and notes when some items were left unrepaired.
            List<Part> paid = spend.Select(kv => new Part { Item = kv.Key, Amount = kv.Value }).ToList();
            string price = paid.Count > 0 ? " (" + Text(p, paid, false) + ")" : "";
            p.Message(MessageHud.MessageType.Center,
                (ready.Count == 1
                    ? Lang.L("Починено: ") + Lang.Game(ready[0].m_shared.m_name)
                    : Lang.L("Починено предметов: ") + ready.Count) +
                price +
                (ready.Count < items.Count ? Lang.L(" · на остальное не хватило") : ""),
                0, null, false);
            return ready.Count;
        }

        /// <summary>
        /// Repairs all repairable worn items in one batch. The retry callback calls All again with
        /// the current InventoryGui.instance, so a retry rescans the broken items instead of
        /// reusing this list.
        /// </summary>
        internal static void All(InventoryGui gui, bool quiet)
        {
            Player p = Player.m_localPlayer;
            if (!p || !gui)
            {
                return;
            }

            List<ItemDrop.ItemData> items = Broken(gui, p);
            if (items.Count == 0)
            {
                if (!quiet)
                {
                    p.Message(MessageHud.MessageType.Center, Lang.L("Чинить нечего"));
                }
                return;
            }

            Fix(gui, items, quiet, () => All(InventoryGui.instance, quiet));
        }

        /// <summary>
        /// Repairs one clicked item in hammer mode. An item the screen cannot repair gets a message
        /// that tells a full item apart from one this station cannot handle. Hammer mode ends once
        /// no repairable worn items remain, checked whether or not this repair went through.
        /// </summary>
        internal static void One(InventoryGui gui, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (!p || !gui || item == null)
            {
                return;
            }

            if (!gui.CanRepair(item))
            {
                p.Message(MessageHud.MessageType.Center,
                    item.m_durability >= item.GetMaxDurability()
                        ? Lang.L("Предмет цел")
                        : Lang.L("Этот предмет здесь не чинится"));
                return;
            }

            Fix(gui, new List<ItemDrop.ItemData> { item }, false, () => One(InventoryGui.instance, item));
            if (Broken(gui, p).Count == 0)
            {
                Hammer = false;
            }
        }

        /// <summary>
        /// Finds the inventory item under the pointer. With Pointer set, each grid element's
        /// rectangle is tested against the point converted into its local space and the first hit
        /// decides; otherwise the grid's own hovered element is used. The slot is then looked up in
        /// the local player's inventory, so an empty slot gives null.
        /// </summary>
        internal static ItemDrop.ItemData Hovered(InventoryGui gui)
        {
            InventoryGrid grid = gui.m_playerGrid;
            if (!grid)
            {
                return null;
            }

            if (Pointer.HasValue)
            {
                foreach (InventoryElement element in grid.m_elements)
                {
                    RectTransform rect = element.GetElementRectTransform();
                    if (rect.rect.Contains(rect.InverseTransformPoint(Pointer.Value)))
                    {
                        Vector2i pos = grid.GetElementPos(element);
                        return Player.m_localPlayer
                            ? Player.m_localPlayer.GetInventory().GetItemAt(pos.x, pos.y)
                            : null;
                    }
                }
                return null;
            }

            InventoryElement hovered = grid.GetHoveredElement();
            if (hovered == null)
            {
                return null;
            }

            Vector2i slot = grid.GetElementPos(hovered);
            return Player.m_localPlayer ? Player.m_localPlayer.GetInventory().GetItemAt(slot.x, slot.y) : null;
        }

        private static List<Part> CostCached(ItemDrop.ItemData item)
        {
            if (item != cachedItem || item.m_durability != cachedDurability)
            {
                cachedItem = item;
                cachedDurability = item.m_durability;
                cachedCost = Cost(item);
            }

            return cachedCost;
        }

        /// <summary>
        /// Button summary cache, rebuilt by Summary; summaryAt is the unscaled time before which no
        /// rebuild happens.
        /// </summary>
        private static List<Part> summaryCost = new List<Part>();
        private static string summaryBody = "";
        private static string summaryTitle = "";
        private static float summaryAt;

        /// <summary>
        /// Updates the repair cursor and the price panel. Closing the inventory also leaves hammer
        /// mode. In hammer mode a hovered item gets its own panel and ends the pass; otherwise the
        /// panel shows only while the pointer is over the active repair button, and is hidden in
        /// every other case.
        /// </summary>
        internal static void Present()
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            bool visible = gui && p && InventoryGui.IsVisible();
            if (!visible)
            {
                Hammer = false;
            }

            HammerCursor.Set(Hammer && visible);
            if (!visible)
            {
                RepairPanel.Hide();
                return;
            }

            Vector2 mouse = Pointer ?? Input.mousePosition;

            // With the hammer the tooltip shows the price of the hovered item itself.
            if (Hammer)
            {
                ItemDrop.ItemData item = Hovered(gui);
                if (item != null)
                {
                    string name = Localization.instance.Localize(item.m_shared.m_name);
                    bool fits = gui.CanRepair(item);
                    // Body text in order of checks: full or non-repairable items need nothing,
                    // items this station cannot take point to another station, then paid repairs
                    // read free or click-to-repair, and unpaid ones read click-to-repair-free.
                    // Material tiles appear only when the item fits and repairs are paid.
                    string body = item.m_durability >= item.GetMaxDurability() || !item.m_shared.m_canBeReparied
                        ? Lang.L("Чинить не нужно")
                        : !fits
                            ? Lang.L("Здесь не чинится — нужна другая станция")
                            : Paid
                                ? CostCached(item).Count == 0 ? Lang.L("Бесплатно") : Lang.L("Нажмите — починить")
                                : Lang.L("Нажмите — починить бесплатно");

                    RepairPanel.Show(gui, name + " · " + Percent(item), body,
                        fits && Paid ? CostCached(item) : null,
                        Lang.L("ПКМ — выйти из починки"), mouse);
                    return;
                }
            }

            // The button is hit-tested with no camera for an overlay canvas, as
            // RectTransformUtility expects for that mode, and with the canvas camera otherwise.
            RectTransform rect = gui.m_repairButton
                ? (RectTransform)gui.m_repairButton.transform
                : null;
            Canvas canvas = gui.GetComponentInParent<Canvas>();
            Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            if (rect && rect.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(rect, mouse, camera))
            {
                // Summary prices every broken item, so it runs at most twice a second while the
                // pointer stays on the button; the cached text and price are shown in between.
                if (Time.unscaledTime >= summaryAt)
                {
                    summaryAt = Time.unscaledTime + 0.5f;
                    Summary(gui, p);
                }

                // Only Hammer mode changes the hint, to mention picking an item and Shift for
                // repairing all.
                RepairMode mode = Settings.Get<RepairMode>("Workbench", "RepairMode");
                RepairPanel.Show(gui, summaryTitle, summaryBody, summaryCost,
                    mode == RepairMode.Hammer
                        ? Lang.L("Нажмите — молоток для выбора предмета · Shift — починить всё")
                        : Lang.L("Нажмите — починить всё"),
                    mouse);
                return;
            }

            RepairPanel.Hide();
        }

        /// <summary>
        /// One body line per broken item with its name and durability percent, and material counts
        /// summed over all their prices. When repairs are free summaryCost becomes null so the
        /// panel shows no tiles; when paid, the body ends with a for-everything or free line.
        /// </summary>
        private static void Summary(InventoryGui gui, Player p)
        {
            List<ItemDrop.ItemData> items = Broken(gui, p);
            summaryTitle = items.Count == 0
                ? Lang.L("Чинить нечего")
                : Lang.L("Повреждено предметов: ") + items.Count;

            System.Text.StringBuilder body = new System.Text.StringBuilder();
            Dictionary<ItemDrop, int> total = new Dictionary<ItemDrop, int>();
            foreach (ItemDrop.ItemData item in items)
            {
                if (body.Length > 0)
                {
                    body.Append('\n');
                }

                body.Append(Localization.instance.Localize(item.m_shared.m_name))
                    .Append(" — ").Append(Percent(item));
                foreach (Part part in Cost(item))
                {
                    total.TryGetValue(part.Item, out int before);
                    total[part.Item] = before + part.Amount;
                }
            }

            summaryBody = body.Length == 0
                ? ""
                : body + (Paid ? total.Count > 0 ? Lang.L("\nЗа всё:") : Lang.L("\nБесплатно") : "");
            summaryCost = Paid ? total.Select(kv => new Part { Item = kv.Key, Amount = kv.Value }).ToList() : null;
        }

        /// <summary>
        /// Durability as a rounded percent of the maximum, with the maximum floored at 1 so it
        /// never divides by zero; 37.5 of 50 gives 75%.
        /// </summary>
        private static string Percent(ItemDrop.ItemData item) =>
            Mathf.RoundToInt(100f * item.m_durability / Math.Max(1f, item.GetMaxDurability())) + "%";

        /// <summary>
        /// Returns shared state to defaults and destroys the panel, which Show rebuilds on its next
        /// call.
        /// </summary>
        internal static void Reset()
        {
            Hammer = false;
            ArmorFactor = 1f;
            HammerCursor.Set(false);
            RepairPanel.Destroy();
        }
    }

    [HarmonyPatch]
    internal static class RepairHooks
    {
        /// <summary>
        /// Armor types get their maximum multiplied by ArmorFactor, so a factor of 2 turns 1000
        /// into 2000; other items, and any item at a factor of 1, keep the game's value.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), typeof(int))]
        [HarmonyPostfix]
        private static void Durability(ItemDrop.ItemData __instance, ref float __result)
        {
            if (Repair.ArmorFactor != 1f && Repair.IsArmor(__instance.m_shared.m_itemType))
            {
                __result *= Repair.ArmorFactor;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyPrefix]
        private static bool Select(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Returning false skips the game's own selection handler, so in hammer mode clicks on
            // empty slots or other grids do nothing, and a click on the player grid repairs the
            // item through the Workbench module.
            if (!Repair.Hammer)
            {
                return true;
            }

            // Only clicks on the player's own grid repair.
            if (item == null || grid != __instance.m_playerGrid)
            {
                return false;
            }

            Modules.Run("Workbench", () => Repair.One(__instance, item));
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
        [HarmonyPrefix]
        private static bool Right()
        {
            // In hammer mode a right-click only leaves hammer mode; the game's handler is skipped.
            if (!Repair.Hammer)
            {
                return true;
            }

            Repair.Hammer = false;
            return false;
        }
    }
    /// <summary>
    /// Of these values, only Hammer is compared against in this code, to choose the repair button
    /// hint.
    /// </summary>
    internal enum RepairMode { Hammer, ButtonAll, OnEnter, ButtonAndEnter, Off }
}
