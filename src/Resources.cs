/*
 * Lets the local player's crafting and building count and spend materials stored in nearby
 * containers. Prefix and finalizer pairs on the vanilla requirement checks raise a per-thread view
 * counter, and while it is raised, CountItems and HaveItem on the local inventory add the chest
 * counts; GetFirstRequiredItem is replaced outright. Before a craft or placement commits,
 * Requirements computes the shortfall, and Gate plans which chests cover it and acquires use
 * leases on them. If a lease is still waiting, Gate stores a replay that Tick runs once the leases
 * are ready, or drops after six seconds. Inside a consume scope the RemoveItem prefix takes the
 * shortfall from owned chests and lowers the amount that vanilla then removes from the inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    // Nearby chests as ordinary material: requirement counts inside the view
    // scopes and payments inside the consume scope include the searched
    // containers.
    internal static class Resources
    {
        /// <summary>
        /// Nesting depth of the view scopes. It is thread-static, so the chest counts are added
        /// only on the thread that opened a scope. Each increment is paired with a finalizer
        /// decrement, so an exception cannot leave it raised.
        /// </summary>
        [ThreadStatic] internal static int ViewScope;
        /// <summary>
        /// Nesting depth of the consume scopes. EndConsume never lowers it below zero.
        /// </summary>
        private static int consumeScope;
        /// <summary>
        /// Non-null while a Gate is waiting on leases; Pending is derived from it. Tick checks
        /// these needs again.
        /// </summary>
        private static List<Need> waitNeeds;
        /// <summary>
        /// Replay run once by Tick when the pending leases become ready. Only the first replay
        /// offered during a wait is kept.
        /// </summary>
        private static Action retry;
        /// <summary>
        /// Unscaled time when the wait began; Tick abandons a wait that is still waiting six
        /// seconds after this.
        /// </summary>
        private static float waitStarted;
        /// <summary>
        /// Together with lastPiece, limits BuildPrefetch to one prefetch every two seconds while
        /// the same piece stays selected.
        /// </summary>
        private static float nextBuildPrefetch;
        private static Piece lastPiece;
        /// <summary>
        /// Chests whose lease failed during the current check, so Plan leaves them out. The set is
        /// cleared at the start of every Gate and Prefetch and when a wait ends.
        /// </summary>
        private static readonly HashSet<Container> excluded = new HashSet<Container>();

        internal static bool Pending => waitNeeds != null;

        /// <summary>
        /// Drops a pending wait without running its replay or showing a message, and zeroes both
        /// scope counters.
        /// </summary>
        internal static void Reset()
        {
            waitNeeds = null; retry = null; excluded.Clear(); consumeScope = 0; ViewScope = 0;
        }

        internal static int Available(Player p, string name, int quality)
        {
            return Containers.Count(p, name, quality);
        }

        /// <summary>
        /// Per requirement, the amount the inventory lacks. Skipped: entries with no item, entries
        /// with a zero amount, and entries whose upgrader flag differs from the current station's
        /// (without a station, upgrader resources are skipped). The checked multiply throws on
        /// overflow instead of wrapping. In one mode only the first requirement whose lowest
        /// sufficient quality is covered by inventory plus chests counts. It yields an empty list
        /// when the inventory alone covers it, a single need otherwise, and null when no
        /// requirement is covered. Otherwise it lists the shortfalls over all qualities.
        /// </summary>
        internal static List<Need> Requirements(Player player, Piece.Requirement[] reqs, int level, int multiplier, bool one)
        {
            var list = new List<Need>();
            var station = player.GetCurrentCraftingStation();
            foreach (var req in reqs)
            {
                if (!req.m_resItem || req.GetAmount(level) <= 0) continue;
                if (station ? station.m_upgrader != req.m_upgraderResource : req.m_upgraderResource) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                // Example: 5 per craft with a multiplier of 3 gives 15.
                int need = checked(req.GetAmount(level) * multiplier);
                int quality = -1;
                int total = 0;
                if (one)
                {
                    // Walks qualities upward from 0 and stops at the first one whose combined
                    // inventory and chest count reaches the need. Example: need 3, quality 0 has
                    // 2, quality 1 has 4, so quality 1 is chosen.
                    for (int q = 0; q <= req.m_resItem.m_itemData.m_shared.m_maxQuality; q++)
                    {
                        int count = player.GetInventory().CountItems(name, q, true) + Containers.Count(player, name, q);
                        if (count >= need)
                        {
                            quality = q;
                            total = count;
                            break;
                        }
                    }
                }
                else
                {
                    // Without one mode the total is only used by the one-mode branch below; the
                    // amount is taken from the inventory count alone. Example: need 10, 4 in the
                    // inventory and 5 in chests still gives an amount of 6, and the later plan
                    // then fails.
                    total = player.GetInventory().CountItems(name, -1, true) + Containers.Count(player, name, -1);
                }
                // The amount is only what the inventory lacks. For example, need 10 with 4 in the
                // inventory gives 6. A quality of -1 counts every quality.
                int inInventory = player.GetInventory().CountItems(name, quality, true);
                var need0 = new Need
                {
                    Name = name, Prefab = Utils.GetPrefabName(req.m_resItem.gameObject),
                    Amount = Math.Max(0, need - inInventory), Quality = quality
                };
                if (one)
                {
                    if (total >= need)
                    {
                        if (need0.Amount <= 0) return new List<Need>();
                        return new List<Need> { need0 };
                    }
                    // An uncovered requirement in one mode moves on to the next one without being
                    // added.
                    continue;
                }
                list.Add(need0);
            }
            // Reached in one mode only when no requirement was covered.
            if (one) return null;
            // Requirements already covered by the inventory drop out, so an empty list means there
            // is nothing to take from chests.
            return list.Where(x => x.Amount > 0).ToList();
        }

        // Greedy coverage of the needs by the given sources, in source order.
        // Null when the sources cannot cover every need.
        internal static List<int> PlanSources(IList<Inventory> sources, IList<Need> needs)
        {
            // Indices into sources, in the order each was first used, with no duplicates across
            // needs.
            var chosen = new List<int>();
            foreach (var need in needs)
            {
                int rest = need.Amount;
                // Takes from each source in turn until the need is met. Example: need 6 with
                // sources holding 4, 0 and 5 uses 4 from the first and 2 from the third, giving
                // indices 0 and 2.
                for (int i = 0; i < sources.Count && rest > 0; i++)
                {
                    int count = sources[i].CountItems(need.Name, need.Quality, true);
                    if (count <= 0) continue;
                    rest -= Math.Min(rest, count);
                    if (!chosen.Contains(i)) chosen.Add(i);
                }
                // A single uncovered need fails the whole plan.
                if (rest > 0) return null;
            }
            return chosen;
        }

        private static List<Container> Plan(Player p, List<Need> needs)
        {
            // The chests and their inventories are built in the same order, so the indices
            // returned by PlanSources map straight back to chests.
            var chests = Containers.ResourceNearby(p).Where(c => !excluded.Contains(c)).ToList();
            var sources = chests.Select(c => c.GetInventory()).ToList();
            var chosen = PlanSources(sources, needs);
            if (chosen == null) return null;
            return chosen.Select(i => chests[i]).ToList();
        }

        // True when the craft or build may proceed now. While the leases are
        // pending the replay is kept and runs once when they become ready.
        internal static bool Gate(Player p, List<Need> needs, Action again)
        {
            // With no shortfall there is nothing to lease, so the action proceeds at once.
            if (needs == null || needs.Count == 0) return true;
            if (Pending)
            {
                // A second request during a wait is refused; its replay is stored only if none is
                // stored yet.
                if (retry == null && again != null) retry = again;
                return false;
            }
            // Every new gate starts with no excluded chests, so a chest that failed before can be
            // tried again.
            excluded.Clear();
            LeaseState result;
            string reason;
            try { result = Check(p, needs, out reason); }
            catch (Exception e)
            {
                // On an exception the gate blocks the action and shows a message instead of
                // letting the caller fail.
                excluded.Clear();
                Containers.Warn("Resource gate", e);
                Util.Message(Lang.L("Сундуки сейчас недоступны."));
                return false;
            }
            switch (result)
            {
                case LeaseState.Ready:
                    return true;
                case LeaseState.Failed:
                    Util.Message(reason);
                    return false;
                default:
                    // Waiting: the needs and replay are stored for Tick, and the timeout starts
                    // now.
                    waitNeeds = needs;
                    retry = again;
                    waitStarted = Time.unscaledTime;
                    return false;
            }
        }

        /// <summary>
        /// Plans, then acquires a use lease on every chosen chest. A chest whose lease fails is
        /// excluded and the plan is rebuilt without it, so other chests can cover the same needs,
        /// for at most eight passes. Only a pass without failures returns: Waiting if any lease is
        /// still pending, Ready otherwise.
        /// </summary>
        private static LeaseState Check(Player p, List<Need> needs, out string reason)
        {
            reason = null;
            for (int pass = 0; pass < 8; pass++)
            {
                var chosen = Plan(p, needs);
                if (chosen == null)
                {
                    // The last lease failure reason, if any, is shown in preference to the general
                    // shortage message.
                    reason = reason ?? Lang.L("Материалов в доступных сундуках уже недостаточно.");
                    return LeaseState.Failed;
                }
                bool waiting = false;
                bool excludedAny = false;
                foreach (var chest in chosen)
                {
                    string why;
                    var r = Lease.Acquire(chest, LeasePurpose.Use, ZDOID.None, out why, true);
                    if (r == LeaseState.Waiting) waiting = true;
                    else if (r == LeaseState.Failed)
                    {
                        excluded.Add(chest);
                        reason = why;
                        excludedAny = true;
                    }
                }
                if (excludedAny) continue;
                return waiting ? LeaseState.Waiting : LeaseState.Ready;
            }
            reason = reason ?? Lang.L("Сундуки недоступны.");
            return LeaseState.Failed;
        }

        /// <summary>
        /// Each call checks the stored needs again. A wait that is still waiting ends after six
        /// seconds. Only Ready runs the replay; a timeout or failure shows the reason or a default
        /// message.
        /// </summary>
        internal static void Tick()
        {
            if (waitNeeds == null) return;
            var p = Player.m_localPlayer;
            if (!Util.Local(p)) { Reset(); return; }
            LeaseState r;
            string reason;
            try { r = Check(p, waitNeeds, out reason); }
            catch (Exception e) { Reset(); Containers.Warn("Resource wait", e); return; }
            if (r == LeaseState.Waiting && Time.unscaledTime - waitStarted < 6f) return;
            var action = retry;
            // The wait is cleared before the replay runs, so a replay that reaches Gate again is
            // checked afresh instead of being refused as pending.
            waitNeeds = null; retry = null; excluded.Clear();
            if (r == LeaseState.Ready)
            {
                if (action != null) Containers.Guard("Resource replay", action);
            }
            else Util.Message(reason ?? Lang.L("Владелец сундука не ответил."));
        }

        // Removes at most amount items from owned searched containers on the
        // same concrete criteria as ExactInventory.
        internal static int TakeFromChests(Player p, string name, int amount, int quality, bool worldLevel)
        {
            // Walks the chests in ResourceNearby order and takes only from those whose lease this
            // peer owns, until amount is reached.
            int taken = 0;
            var match = ExactInventory.ByName(name, quality, worldLevel);
            foreach (var c in Containers.ResourceNearby(p))
            {
                if (taken >= amount) break;
                if (!Lease.Owned(c)) continue;
                taken += ExactInventory.Withdraw(c.GetInventory(), match, amount - taken, null);
            }
            // Cached chest counts are invalidated only when something was actually removed.
            if (taken > 0) Containers.InvalidateCounts();
            return taken;
        }

        // Chest consumption happens only inside a consume scope.
        internal static void BeginConsume() { consumeScope++; }
        /// <summary>
        /// Guarded so that an unmatched End cannot push the counter negative.
        /// </summary>
        internal static void EndConsume() { if (consumeScope > 0) consumeScope--; }

        // Local payment finalization. Inventory.RemoveItem receives a
        // reference and the vanilla consumers continue with the reduced
        // amount, so the chest delta must run here, before that line.
        // Only inside the consume scope with the local player inventory and
        // only for the shortage that inventory cannot cover.
        internal static void Remove(Inventory inv, string name, ref int amount, int quality, bool worldLevel)
        {
            if (consumeScope <= 0 || amount <= 0) return;
            if (!Player.m_localPlayer || inv != Player.m_localPlayer.GetInventory()) return;

            // Count on the same concrete criteria as ExactInventory itself.
            int have = 0;
            foreach (var i in inv.GetAllItems())
                if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!worldLevel || i.m_worldLevel >= Game.m_worldLevel)) have += i.m_stack;
            // The inventory covers the whole removal, so the chests are left alone.
            if (have >= amount) return;
            int need = amount - have;

            int taken = TakeFromChests(Player.m_localPlayer, name, need, quality, worldLevel);
            // Example: amount 10 with 4 in the inventory takes 6 from chests and sets amount to 4,
            // so vanilla removes only the inventory's 4. The amount becomes have even when the
            // chests gave fewer.
            amount = have;
            if (taken < need)
            {
                // Only for logging: counts matching items in nearby chests that this peer held no
                // lease on when the shortfall happened.
                int unowned = 0;
                foreach (var c in Containers.ResourceNearby(Player.m_localPlayer))
                    if (!Lease.Owned(c)) unowned += c.GetInventory().CountItems(name, quality, true);
                Plugin.Log.LogWarning("Chest resources short by " + (need - taken) + " x " + name +
                    " at consume time; the rest was not available (" +
                    unowned +
                    " more in nearby chests this peer did not own then).");
            }
        }

        // Cheated item matching a requirement inside the nearby chests.
        internal static bool CheatedInChests(Player p, Piece.Requirement[] reqs)
        {
            // True on the first cheated item in any nearby chest whose name matches any
            // requirement's item, regardless of quality.
            foreach (var c in Containers.ResourceNearby(p))
            {
                foreach (var i in c.GetInventory().GetAllItems())
                {
                    if (!i.m_cheated) continue;
                    if (reqs.Any(r => r.m_resItem && r.m_resItem.m_itemData.m_shared.m_name == i.m_shared.m_name))
                        return true;
                }
            }
            return false;
        }

        // Replica of Player.GetFirstRequiredItem: same checks and level
        // bound, with the chest count added on to counting.
        internal static ItemDrop.ItemData FirstItem(Player player, Recipe recipe, int level, int multiplier, out int amount, out int extra)
        {
            // Out values stay zero when nothing matches, which the caller passes on with a null
            // result.
            extra = 0;
            amount = 0;
            var station = player.GetCurrentCraftingStation();
            foreach (var req in recipe.m_resources)
            {
                if (!req.m_resItem || req.GetAmount(level) <= 0) continue;
                if (station ? station.m_upgrader != req.m_upgraderResource : req.m_upgraderResource) continue;
                int count = checked(req.GetAmount(level) * multiplier);
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                // Per requirement, in recipe order, the lowest quality whose inventory stacks
                // (exact quality, world level at least the game's) plus the chest count reach the
                // amount is chosen.
                for (int q = 0; q <= req.m_resItem.m_itemData.m_shared.m_maxQuality; q++)
                {
                    int have = player.GetInventory().GetAllItems()
                        .Where(i => i.m_shared.m_name == name && i.m_quality == q && i.m_worldLevel >= Game.m_worldLevel)
                        .Sum(i => i.m_stack);
                    int chest = Available(player, name, q);
                    if (have + chest >= count)
                    {
                        amount = count;
                        extra = req.m_extraAmountOnlyOneIngredient;
                        // A clone carries the chosen quality and the combined inventory and chest
                        // count as its stack, leaving the requirement's own item data unchanged.
                        var item = req.m_resItem.m_itemData.Clone();
                        item.m_quality = q;
                        item.m_stack = have + chest;
                        return item;
                    }
                }
            }
            return null;
        }

        // Non-binding lease preparation ahead of a craft or build.
        internal static void Prefetch(Player p, List<Need> needs)
        {
            // Skipped while a wait is pending, so a prefetch never disturbs the excluded set of
            // the ongoing check.
            if (needs == null || needs.Count == 0 || Pending) return;
            excluded.Clear();
            var chosen = Plan(p, needs);
            if (chosen == null) return;
            foreach (var chest in chosen)
            {
                string why;
                // Requests leases with the final argument false, unlike Check, and ignores the
                // results, so nothing here blocks the action.
                Lease.Acquire(chest, LeasePurpose.Use, ZDOID.None, out why, false);
            }
        }

        /// <summary>
        /// Prefetches leases for the selected build piece while the placement ghost is shown. It
        /// skips when the no-cost cheat or the piece's free-build key is on.
        /// </summary>
        internal static void BuildPrefetch()
        {
            var p = Player.m_localPlayer;
            if (!Util.Local(p) || !p.InPlaceMode() || !p.m_placementGhost) return;
            if (!Settings.Get<bool>("NearbyResources", "Build") || p.NoCostCheat()) return;
            var piece = p.GetSelectedPiece();
            if (!piece || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return;
            // Example: the same piece selected again within two seconds is skipped; switching to
            // another piece prefetches at once.
            if (piece == lastPiece && Time.unscaledTime < nextBuildPrefetch) return;
            lastPiece = piece;
            nextBuildPrefetch = Time.unscaledTime + 2f;
            Prefetch(p, Requirements(p, piece.m_resources, 0, 1, false));
        }
    }

    // All outputs are scoped to the local player; the only mutation is the
    // consumption branch of RemoveItem.
    [HarmonyPatch]
    internal static class ResourceHooks
    {
        /// <summary>
        /// A kind applies only when the module is active and its setting is on.
        /// </summary>
        private static bool Craft() { return Modules.Active("NearbyResources") && Settings.Get<bool>("NearbyResources", "Craft"); }
        private static bool Build() { return Modules.Active("NearbyResources") && Settings.Get<bool>("NearbyResources", "Build"); }

        // Cheated items in the nearby chests count as cheated items of the
        // player inventory.
        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.ItemCheated), new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) })]
        private static void Cheated(Inventory __instance, Piece.Requirement[] resources, ref bool __result)
        {
            // Only turns a false result into true, and only for the local player's inventory.
            if (__result || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory()) return;
            if (!Craft() && !Build()) return;
            // Modules.Try receives the current result as its fallback value.
            __result = Modules.Try("NearbyResources", () => Resources.CheatedInChests(Player.m_localPlayer, resources), __result);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static void RecipeBegin(Player __instance, bool discover, out bool __state)
        {
            // Discovery checks keep the vanilla count. The state tells the finalizer whether this
            // call raised the counter.
            __state = Craft() && Util.Local(__instance) && !discover;
            if (__state) Resources.ViewScope++;
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static Exception RecipeEnd(bool __state, Exception __exception)
        {
            // Returning the exception unchanged lets it propagate, while the counter still drops.
            if (__state) Resources.ViewScope--;
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void PieceBegin(Player __instance, Player.RequirementMode mode, out bool __state)
        {
            // IsKnown checks keep the vanilla count; other modes count the chests.
            __state = Build() && Util.Local(__instance) && mode != Player.RequirementMode.IsKnown;
            if (__state) Resources.ViewScope++;
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static Exception PieceEnd(bool __state, Exception __exception)
        {
            if (__state) Resources.ViewScope--;
            return __exception;
        }

        // Requirement lines of the menus follow the setting of their kind.
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        private static void UiBegin(Player player, bool craft, out bool __state)
        {
            // The craft flag selects which setting decides whether this requirement line counts
            // chests.
            __state = Util.Local(player) && (craft ? Craft() : Build());
            if (__state) Resources.ViewScope++;
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        private static Exception UiEnd(bool __state, Exception __exception)
        {
            if (__state) Resources.ViewScope--;
            return __exception;
        }

        // Inside a view scope the player inventory count includes the
        // nearby chests.
        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
        private static void Count(Inventory __instance, string name, int quality, ref int __result)
        {
            // The ref result cannot be captured by the lambda, so it is copied to r first and
            // serves as the fallback.
            if (Resources.ViewScope <= 0 || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory()) return;
            int r = __result;
            __result = Modules.Try("NearbyResources", () => r + Resources.Available(Player.m_localPlayer, name, quality), r);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
        private static void Has(Inventory __instance, string name, ref bool __result)
        {
            // Only turns false into true: any quality of the item in a nearby chest counts.
            if (__result || Resources.ViewScope <= 0 || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory()) return;
            __result = Modules.Try("NearbyResources", () => Resources.Available(Player.m_localPlayer, name, -1) > 0, false);
        }

        // Wholesale replica of a vanilla method (see Resources.FirstItem).
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
        private static bool First(Player __instance, Recipe recipe, int qualityLevel, int craftMultiplier, ref int amount, ref int extraAmount, ref ItemDrop.ItemData __result)
        {
            // Returning false skips the vanilla method. The out values go through locals because
            // ref parameters cannot be captured by the lambda.
            if (!Craft() || !Util.Local(__instance)) return true;
            int a = 0, e = 0;
            __result = Modules.Try("NearbyResources", () => Resources.FirstItem(__instance, recipe, qualityLevel, craftMultiplier, out a, out e), null);
            amount = a;
            extraAmount = e;
            return false;
        }

        // The single local mutation: removal of the shortage from the chests,
        // before the original reference reduction (see Resources.Remove).
        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        private static void Remove(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            // The ref amount is copied for the lambda and written back afterwards, so vanilla
            // removes the reduced amount.
            int a = amount;
            Containers.Guard("Consume", () => Resources.Remove(__instance, name, ref a, itemQuality, worldLevelBased));
            amount = a;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static void ConsumeBegin(Player __instance, out bool __state)
        {
            // Opens a consume scope around vanilla consumption for either kind; the finalizer
            // closes it.
            __state = (Build() || Craft()) && Util.Local(__instance);
            if (__state) Resources.BeginConsume();
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static Exception ConsumeEnd(bool __state, Exception __exception)
        {
            if (__state) Resources.EndConsume();
            return __exception;
        }

        // Prefetches the chest leases as soon as crafting starts.
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
        private static void CraftPressed(InventoryGui __instance)
        {
            // Acts only once a craft timer is running for a selected recipe.
            if (!Craft() || __instance.m_craftTimer < 0f || !__instance.m_craftRecipe) return;
            var player = Player.m_localPlayer;
            if (!Util.Local(player) || player.NoCostCheat()) return;
            Modules.Run("NearbyResources", () =>
            {
                // A new item uses level 1 requirements; upgrading an item of quality 2 uses level
                // 3.
                int qualityId = __instance.m_craftUpgradeItem == null ? 1 : __instance.m_craftUpgradeItem.m_quality + 1;
                Resources.Prefetch(player, Resources.Requirements(player, __instance.m_craftRecipe.m_resources, qualityId, __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1, __instance.m_craftRecipe.m_requireOnlyOneIngredient));
            });
        }

        // Gates the craft on the chest leases and opens the consume scope for
        // the whole commit; the finalizer closes it.
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static bool CraftBegin(InventoryGui __instance, Player player, out bool __state)
        {
            __state = false;
            // With the no-cost cheat or the no-craft-cost key on, vanilla crafting runs unchanged
            // and no consume scope is opened.
            if (!Craft() || !Util.Local(player) || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
            bool proceed = Modules.Try("NearbyResources", () =>
            {
                var recipe = __instance.m_craftRecipe;
                var upgrade = __instance.m_craftUpgradeItem;
                if (!recipe) return true;
                int qualityId = upgrade == null ? 1 : upgrade.m_quality + 1;
                int multiplier = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
                var needs = Resources.Requirements(player, recipe.m_resources, qualityId, multiplier, recipe.m_requireOnlyOneIngredient);
                // Null from one mode means no single ingredient is covered, so vanilla decides.
                if (needs == null) return true;
                return Resources.Gate(player, needs, () =>
                {
                    // The replay runs only if the crafting window is still open on the same recipe
                    // and upgrade item. It calls DoCrafting again, which passes through this
                    // prefix and Gate once more.
                    if (InventoryGui.IsVisible() && __instance.m_craftRecipe == recipe && __instance.m_craftUpgradeItem == upgrade)
                        __instance.DoCrafting(player);
                });
            }, true);
            // The consume scope opens only when crafting proceeds; __state tells the finalizer to
            // close it.
            if (proceed)
            {
                __state = true;
                Resources.BeginConsume();
            }
            return proceed;
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static Exception CraftEnd(bool __state, Exception __exception)
        {
            if (__state) Resources.EndConsume();
            return __exception;
        }

        // Placement: gated on the chest leases; a replay repeats the
        // placement once, if the ghost has not moved.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static bool Place(Player __instance, Piece piece, ref bool __result)
        {
            if (!Build() || !Util.Local(__instance) || __instance.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
            bool proceed = Modules.Try("NearbyResources", () =>
            {
                var needs = Resources.Requirements(__instance, piece.m_resources, 0, 1, false);
                // Without one mode Requirements returns a list, never null; an empty one means the
                // inventory covers everything.
                if (needs.Count == 0) return true;
                // The ghost's position and rotation at the time of the request are kept so the
                // replay can tell whether the ghost was moved.
                var original = __instance.m_placementGhost.transform.position;
                var rotation = __instance.m_placementGhost.transform.rotation;
                return Resources.Gate(__instance, needs, () =>
                {
                    // The replay is dropped if the ghost is gone, has moved more than 0.05 units
                    // or turned more than one degree, or another piece is selected.
                    if (!__instance.m_placementGhost || Vector3.Distance(original, __instance.m_placementGhost.transform.position) > 0.05f ||
                        Quaternion.Angle(rotation, __instance.m_placementGhost.transform.rotation) > 1f || __instance.GetSelectedPiece() != piece)
                        return;
                    float stamina = __instance.GetBuildStamina();
                    // Stamina and requirements are checked again, because they may have changed
                    // during the wait.
                    if (!__instance.HaveStamina(stamina) || !__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                        return;
                    // The call passes through this prefix and Gate again. The steps after it
                    // consume the resources, then apply the stamina, durability, recent piece and
                    // skill changes.
                    if (!__instance.TryPlacePiece(piece)) return;
                    __instance.ConsumeResources(piece.m_resources, 0, -1, 1);
                    __instance.UseStamina(stamina);
                    __instance.m_lastToolUseTime = Time.time;
                    var rightItem = __instance.GetRightItem();
                    if (rightItem != null && rightItem.m_shared.m_useDurability) rightItem.m_durability -= __instance.GetPlaceDurability(rightItem) * Game.m_durabilityRate;
                    if (Hud.instance) Hud.instance.m_buildUi.AddRecentPiece(piece);
                    if (__instance.m_buildPieces.m_skill != Skills.SkillType.None) __instance.RaiseSkill(__instance.m_buildPieces.m_skill, 1f);
                });
            }, true);
            // A blocked placement reports false to the caller, and the vanilla method is skipped.
            if (!proceed) __result = false;
            return proceed;
        }
    }
}
