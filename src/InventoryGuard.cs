/*
 * Turns exceptions thrown inside the game's inventory change, known-recipe update and build list
 * update into logged warnings while the InventoryGuard module is active. The Harmony finalizers in
 * InventoryGuardHooks pass each exception to the matching method here, and its null return
 * swallows it. For recipes and build lists, destroyed entries and pieces without a Piece component
 * are removed and the update is replayed once. A failed change on the local player's inventory, or
 * the local player spawning, schedules one delayed Repair, which Tick runs once the time has
 * passed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>
    /// Keeps inventory, recipe and build list updates going when other mods
    /// make them throw: the exception is swallowed, broken entries are removed
    /// and the update is replayed once; overlapping inventory items are repaired.
    /// </summary>
    internal static class InventoryGuard
    {
        /// <summary>
        /// Time each warning text was last logged, in seconds since startup.
        /// </summary>
        private static readonly Dictionary<string,float> told =
            new Dictionary<string,float>();
        /// <summary>
        /// True while a replayed update runs, so a failure inside it is swallowed without another
        /// cleanup and replay.
        /// </summary>
        private static bool rerunning;
        /// <summary>
        /// Time at which Tick runs Repair; negative means nothing is scheduled.
        /// </summary>
        private static float repairAt=-1f;

        internal static bool On{ get{ return Modules.Active("InventoryGuard"); } }
        internal static void Reset(){ told.Clear();rerunning=false;repairAt=-1f; }

        /// <summary>Says a problem at most once a minute for the same text;
        /// the mod being quiet does not mean the problem is gone.</summary>
        private static void Tell(string text)
        {
            float now=Time.realtimeSinceStartup;
            float last;
            // Example: a text logged at 100 s is dropped at 150 s but logged again at 161 s.
            if(told.TryGetValue(text,out last) && now-last<60f)return;
            // Keeps the history bounded; clearing it lets every text be logged once more at once.
            if(told.Count>256)told.Clear();
            told[text]=now;
            Plugin.Log.LogWarning(text);
        }

        /// <summary>
        /// With no exception or the module off, the value passes through unchanged; otherwise null
        /// suppresses it. Only the local player's inventory gets a repair, half a second later, and
        /// that replaces any earlier scheduled time.
        /// </summary>
        internal static Exception Changed(Inventory inv,Exception ex)
        {
            if(ex==null || !On)return ex;
            Tell("Inventory change stopped by "+ex.GetType().Name+": "+
                ex.Message+" at "+Frame(ex)+"; the item move was kept whole.");
            var player=Player.m_localPlayer;
            if(player && inv==player.GetInventory())
                repairAt=Time.realtimeSinceStartup+0.5f;
            return null;
        }

        /// <summary>First frame of a stack trace, trimmed, "?" without one.</summary>
        private static string Frame(Exception ex)
        {
            // The first line of the trace is the frame that threw.
            var lines=(ex.StackTrace??"").Split('\n');
            return lines.Length==0 ? "?" : lines[0].Trim();
        }

        /// <summary>
        /// Removes broken recipes from the game's list and broken pieces from the player's tables,
        /// then replays the recipe update once. If nothing was removed, the failure is only logged
        /// and no replay runs.
        /// </summary>
        internal static Exception Recipes(Player player,Exception ex)
        {
            if(ex==null || !On)return ex;
            if(rerunning)return null;
            int removed=CleanRecipes();
            if(player)foreach(var table in Tables(player))removed+=Clean(table);
            if(removed==0)
            {
                Tell("Known recipes update failed: "+ex.GetType().Name+
                    ": "+ex.Message+" at "+Frame(ex)+"; skipped.");
                return null;
            }
            rerunning=true;
            // The replay runs this finalizer again, and rerunning makes that inner call swallow
            // its error; anything still escaping is logged here.
            try{ player.UpdateKnownRecipesList(); }
            catch(Exception again){ Tell("Known recipes update still fails: "+again.Message); }
            finally{ rerunning=false; }
            return null;
        }

        /// <summary>
        /// Same pattern as Recipes for one piece table: UpdateAvailable is replayed with the
        /// original arguments once broken entries are gone.
        /// </summary>
        internal static Exception Available(PieceTable table,Exception ex,
            HashSet<string> known,Player player,bool hide,bool free)
        {
            if(ex==null || !On)return ex;
            if(rerunning)return null;
            if(Clean(table)==0)
            {
                Tell("Build list update failed: "+ex.GetType().Name+": "+
                    ex.Message+" at "+Frame(ex)+"; skipped.");
                return null;
            }
            rerunning=true;
            try{ table.UpdateAvailable(known,player,hide,free); }
            catch(Exception again){ Tell("Build list update still fails: "+again.Message); }
            finally{ rerunning=false; }
            return null;
        }

        /// <summary>Piece tables of the player's items, plus the player's own build table.</summary>
        private static List<PieceTable> Tables(Player player)
        {
            var tables=new List<PieceTable>();
            var inv=player.GetInventory();
            // GetAllPieceTables fills the given list; the player's build table is added only if
            // not already collected.
            if(inv!=null)inv.GetAllPieceTables(tables);
            if(player.m_buildPieces && !tables.Contains(player.m_buildPieces))
                tables.Add(player.m_buildPieces);
            return tables;
        }

        private static int CleanRecipes()
        {
            var db=ObjectDB.instance;
            if(!db || db.m_recipes==null)return 0;
            // Unity's truth test is false for both null and destroyed recipes, so both kinds are
            // removed.
            int removed=db.m_recipes.RemoveAll(delegate(Recipe r){ return !r; });
            if(removed>0)
                Tell("Removed "+removed+" empty recipe(s) from the game's recipe list (left by a mod).");
            return removed;
        }

        internal static bool Usable(GameObject go)
        {
            // True only for a live GameObject carrying a Piece component.
            return go && go.GetComponent<Piece>();
        }

        internal static int Clean(PieceTable table)
        {
            if(!table || table.m_pieces==null)return 0;
            int removed=0;
            // Walks backwards so RemoveAt does not shift the entries still to be checked.
            for(int i=table.m_pieces.Count-1;i>=0;i--)
            {
                var entry=table.m_pieces[i];
                if(Usable(entry))continue;
                Tell("Removed "+(entry?"'"+entry.name+"' (no Piece)":"an empty or destroyed entry")+
                    " from build list '"+table.name+"' (left by a mod).");
                table.m_pieces.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        /// <summary>Schedules one repair shortly after the local player spawns.</summary>
        internal static void Spawned(Player p)
        {
            // Only the local player counts, and any earlier scheduled time is replaced.
            if(On && p && p==Player.m_localPlayer)
                repairAt=Time.realtimeSinceStartup+1f;
        }

        internal static void Tick()
        {
            // Needs to be called regularly; does nothing until the scheduled time has passed.
            if(repairAt<0f || Time.realtimeSinceStartup<repairAt)return;
            // Cleared before Repair runs, so a repair that throws is not retried every frame.
            repairAt=-1f;
            var player=Player.m_localPlayer;
            if(player)Repair(player);
        }

        /// <summary>Indices of empty or repeated entries, and items whose grid
        /// cell is already held by another item.</summary>
        internal static void Overlaps(IList<ItemDrop.ItemData> items,
            int width,int height,List<int> twice,List<ItemDrop.ItemData> move)
        {
            // The first reference to an item and the first item on each cell are kept. Example: A
            // at (0,0), B at (0,0), then A again gives twice=[2] and move=[B]. Items outside the
            // grid are neither recorded nor moved.
            var seen=new HashSet<ItemDrop.ItemData>();
            var cells=new HashSet<Vector2i>();
            for(int i=0;i<items.Count;i++)
            {
                var item=items[i];
                // Null entries count as repeated; indices are added in ascending order, which
                // Repair relies on.
                if(item==null || !seen.Add(item)){ twice.Add(i);continue; }
                Vector2i cell=item.m_gridPos;
                if(cell.x<0 || cell.y<0 || cell.x>=width || cell.y>=height)continue;
                if(!cells.Add(cell))move.Add(item);
            }
        }

        /// <summary>
        /// Takes out repeated entries. Each item on an occupied cell then goes to an empty slot, or
        /// is unequipped and dropped in front of the player when none is free. Finally the
        /// inventory is marked changed.
        /// </summary>
        internal static void Repair(Player p)
        {
            var inv=p.GetInventory();
            if(inv==null)return;
            var items=inv.m_inventory;
            var twice=new List<int>();
            var move=new List<ItemDrop.ItemData>();
            Overlaps(items,inv.GetWidth(),inv.GetHeight(),twice,move);
            if(twice.Count==0 && move.Count==0)return;
            // Removing from the highest index down keeps the lower recorded indices valid.
            for(int i=twice.Count-1;i>=0;i--)items.RemoveAt(twice[i]);
            int moved=0,dropped=0;
            foreach(var item in move)
            {
                // Taken out first so the item is re-added only once, with its new cell.
                items.Remove(item);
                Vector2i free=inv.FindEmptySlot(inv.TopFirst(item));
                // A negative x means FindEmptySlot found no free cell.
                if(free.x>=0)
                {
                    item.m_gridPos=free;
                    items.Add(item);
                    moved++;
                    continue;
                }
                if(item.m_equipped)p.UnequipItem(item,false);
                // The whole stack is dropped one unit ahead of and above the player.
                ItemDrop.DropItem(item,item.m_stack,
                    p.transform.position+p.transform.forward+p.transform.up,
                    p.transform.rotation);
                dropped++;
            }
            Plugin.Log.LogWarning("Inventory repaired: "+twice.Count+
                " item(s) listed twice taken out, "+moved+" moved to free cells, "+
                dropped+" dropped next to the player (no free cell).");
            // Only drops are announced on screen; a repair that only moved items appears only in
            // the log.
            if(dropped>0)
                Util.Message(Lang.L("Инвентарь починен: часть предметов лежит рядом на земле."));
            // Raises the game's change notification; an exception from it goes through the Changed
            // finalizer below.
            inv.Changed(false,false);
        }
    }

    /// <summary>Harmony hooks on the game's inventory, recipe and build list code.</summary>
    [HarmonyPatch]
    internal static class InventoryGuardHooks
    {
        /// <summary>
        /// A finalizer sees any exception from the patched method; returning null swallows it,
        /// while returning the exception lets it propagate.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Inventory),"Changed")]
        private static Exception Changed(Inventory __instance,Exception __exception)
        {
            if(__exception==null)return null;
            try{ return InventoryGuard.Changed(__instance,__exception); }
            catch{ return __exception; }   // a crash inside the guard, never worse
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Player),"UpdateKnownRecipesList")]
        private static Exception Recipes(Player __instance,Exception __exception)
        {
            if(__exception==null)return null;
            try{ return InventoryGuard.Recipes(__instance,__exception); }
            catch{ return __exception; }
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(PieceTable),"UpdateAvailable")]
        private static Exception Available(PieceTable __instance,HashSet<string> knownRecipies,
            Player player,bool hideUnavailable,bool noPlacementCost,Exception __exception)
        {
            if(__exception==null)return null;
            try
            {
                return InventoryGuard.Available(__instance,__exception,
                    knownRecipies,player,hideUnavailable,noPlacementCost);
            }
            catch{ return __exception; }
        }

        /// <summary>
        /// Runs after the game's spawn method; a fault in the guard goes to Modules.Fault instead
        /// of reaching the game.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player),"OnSpawned")]
        private static void Spawned(Player __instance)
        {
            try{ InventoryGuard.Spawned(__instance); }
            catch(Exception e){ Modules.Fault("InventoryGuard","Spawned",e); }
        }
    }
}
