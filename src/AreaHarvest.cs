/*
 * Area harvesting: when the local player uses a pickable, a pickable item or a beehive while
 * holding the configured modifier, the Harmony prefix on Player.Interact calls Begin. Begin checks
 * the first target, collects the other eligible targets in a sphere around the player, and queues
 * the nearest ones. The game's own Interact still handles the first target. The postfix calls
 * Finish only when Begin returned true; Tick then works through the queue a few targets per call
 * and, if enabled, picks up newly created drops whose prefab matches a harvested output. All state
 * is static and shared by one session, and Reset clears it when the player leaves the radius,
 * input is blocked or the session idles past its expiry. A second patch appends a hint line to the
 * hover text of the same three target types.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified;

internal static class Harvest
{
    /// <summary>
    /// Targets queued by Begin for Tick, nearest first.
    /// </summary>
    static readonly Queue<MonoBehaviour> pending = new Queue<MonoBehaviour>();
    /// <summary>
    /// requested holds drops Pickup was already called on this session, so a drop enqueued twice is
    /// not picked up again.
    /// </summary>
    static readonly HashSet<ItemDrop> before = new HashSet<ItemDrop>(), requested = new HashSet<ItemDrop>();
    /// <summary>
    /// expires is an unscaledTime deadline set 3 s after Finish or the latest interaction; started
    /// is set only by Finish, so Tick resets a session whose postfix never ran.
    /// </summary>
    static Player player; static Vector3 origin; static float radius, expires; static bool started,alt,watching;
    /// <summary>
    /// Filled by Created only while watching, and capped at 512 entries.
    /// </summary>
    static readonly Queue<ItemDrop> created=new Queue<ItemDrop>();
    /// <summary>
    /// Every target queued or handled this session; it stops re-queuing, and Begin refuses a first
    /// target that is already in it.
    /// </summary>
    static readonly HashSet<MonoBehaviour> interacted=new HashSet<MonoBehaviour>();
    /// <summary>
    /// Prefab names this session's targets can yield, including Pickable extra drops, compared
    /// ignoring case; only drops of these prefabs are auto-picked.
    /// </summary>
    static readonly HashSet<string> outputs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    internal static void Created(ItemDrop item)
    {
        if(watching&&created.Count<512)created.Enqueue(item);
    }
    /// <summary>
    /// Example: distanceSquared 16 with range 5 passes (16 &lt;= 25); an empty item always fails;
    /// with sameOnly the item must equal first, ignoring case.
    /// </summary>
    internal static bool Eligible(float distanceSquared,float range,string item,string first,bool sameOnly,string excluded)
        => distanceSquared <= range*range && !string.IsNullOrEmpty(item) && !Settings.InList(item,excluded) && (!sameOnly || string.Equals(item,first,StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// None disables the feature; a configured LeftShift also accepts RightShift, while any other
    /// key accepts only itself.
    /// </summary>
    internal static bool Modifier(KeyCode configured,bool configuredHeld,bool rightShiftHeld)
        => configured!=KeyCode.None && (configuredHeld || configured==KeyCode.LeftShift && rightShiftHeld);
    static bool Held() { KeyCode key=Settings.Key("AreaHarvest","ModifierKey"); return Modifier(key,Input.GetKey(key),Input.GetKey(KeyCode.RightShift)); }
    /// <summary>
    /// Returns "" for other types or a missing prefab, and Eligible then rejects the target.
    /// </summary>
    static string Output(MonoBehaviour target)
    {
        if(target is Pickable p) return p.m_itemPrefab ? Utils.GetPrefabName(p.m_itemPrefab) : "";
        if(target is Beehive b) return b.m_honeyItem ? Utils.GetPrefabName(b.m_honeyItem.gameObject) : "";
        if(target is PickableItem pi) return pi.m_itemPrefab ? Utils.GetPrefabName(pi.m_itemPrefab.gameObject) : "";
        return "";
    }
    /// <summary>
    /// A Pickable must be network-valid, enabled, unpicked and not in tar when tar blocks picking;
    /// a beehive needs IncludeBeehives and honey above zero.
    /// </summary>
    static bool Ready(MonoBehaviour target)
    {
        if(!target || !target.isActiveAndEnabled) return false;
        if(target is Pickable p)
        {
            if(!p.m_nview || !p.m_nview.IsValid() || p.GetEnabled==0 || p.m_picked) return false;
            Floating floating = p.m_tarPreventsPicking ? (p.m_floating ? p.m_floating : p.GetComponent<Floating>()) : null;
            return !floating || !floating.IsInTar();
        }
        if(target is Beehive b) return Settings.Get<bool>("AreaHarvest","IncludeBeehives") && b.m_nview && b.m_nview.IsValid() && b.GetHoneyLevel()>0;
        return target is PickableItem pi && pi.m_nview && pi.m_nview.IsValid() && !pi.m_picked && pi.m_itemPrefab;
    }
    /// <summary>
    /// Distance is measured from the session origin, and the ward check uses the harvesting
    /// player's ID.
    /// </summary>
    static bool Allowed(MonoBehaviour target,string first)
        => Ready(target) && Eligible((target.transform.position-origin).sqrMagnitude,radius,Output(target),first,Settings.Get<bool>("AreaHarvest","SameItemOnly"),Settings.Get<string>("AreaHarvest","ExcludedPrefabs")) && Network.Ward(target.transform.position,player.GetPlayerID());
    static void AddOutputs(MonoBehaviour target)
    {
        outputs.Add(Output(target));
        if(target is Pickable p && p.m_extraDrops!=null) foreach(DropTable.DropData d in p.m_extraDrops.m_drops) if(d.m_item) outputs.Add(Utils.GetPrefabName(d.m_item));
    }
    /// <summary>
    /// Hold interactions are ignored.
    /// </summary>
    internal static bool Begin(Player actor,GameObject go,bool hold,bool alternate)
    {
        if(hold || !Util.Local(actor) || !Util.InputAllowed() || !Held() || actor.InAttack() || actor.InDodge() || !go) return false;
        MonoBehaviour first=go.GetComponentInParent<Interactable>() as MonoBehaviour;
        if(!(first is Pickable) && !(first is PickableItem) && !(first is Beehive)) return false;
        // A session with targets still queued blocks a new one.
        if(player && pending.Count>0) return false;
        // A new session starts when the player changed or the deadline passed; a follow-up within
        // 3 s keeps interacted, so targets already handled are skipped.
        if(!player || player!=actor || Time.unscaledTime>=expires) Reset();
        if(interacted.Contains(first)) return false;
        player=actor; origin=actor.transform.position; radius=Settings.Get<float>("AreaHarvest","HarvestRadius");;
        string firstOutput=Output(first);
        // If the first target fails, the whole session is dropped.
        if(!Allowed(first,firstOutput)) { Reset(); return false; }
        alt=alternate;
        interacted.Add(first); AddOutputs(first);
        HashSet<MonoBehaviour> seen=new HashSet<MonoBehaviour>();
        // The set removes duplicates, because several colliders can belong to one Interactable
        // parent.
        foreach(Collider c in Physics.OverlapSphere(origin,radius)) { MonoBehaviour target=c.GetComponentInParent<Interactable>() as MonoBehaviour; if(!target || target==first || interacted.Contains(target) || !(target is Pickable || target is PickableItem || target is Beehive) || !Allowed(target,firstOutput)) continue; seen.Add(target); }
        // The first target counts as one, so MaxTargets 10 queues the 9 nearest; a value of 1 or
        // less queues none.
        foreach(MonoBehaviour target in seen.OrderBy(t=>(t.transform.position-origin).sqrMagnitude).Take(Settings.Get<int>("AreaHarvest","MaxTargets")-1)) { pending.Enqueue(target); interacted.Add(target); AddOutputs(target); }
        // Turns on drop capture in Created.
        if(Settings.Get<bool>("AreaHarvest","PickupHarvested") && !watching) watching=true;
        return true;
    }
    internal static void Finish() { started=true; expires=Time.unscaledTime+3; }
    internal static void Tick()
    {
        if(!player) return;
        // The session ends as soon as the player leaves the radius around origin, input is blocked
        // or Finish never ran.
        if(!started || !Util.Local(player) || !Util.InputAllowed() || (player.transform.position-origin).sqrMagnitude>radius*radius) { Reset(); return; }
        // InteractionsPerFrame caps how many targets are dequeued per call.
        for(int i=0;i<Settings.Get<int>("AreaHarvest","InteractionsPerFrame") && pending.Count>0;i++)
        {
            // A target that stopped being Ready is discarded but still counts toward the cap. The
            // reach check here uses the player's current position, not origin.
            MonoBehaviour target=pending.Dequeue(); if(!Ready(target)) continue;
            // Блок зоны может закрыться, пока действие уже стоит в очереди. Проверяем
            // право игрока не только при открытии области, но и перед каждым взаимодействием.
            if((target.transform.position-player.transform.position).sqrMagnitude<=radius*radius && !Settings.InList(Output(target),Settings.Get<string>("AreaHarvest","ExcludedPrefabs")) && Network.Ward(target.transform.position,player.GetPlayerID())) { ((Interactable)target).Interact(player,false,alt); expires=Time.unscaledTime+3; }
        }
        if(Settings.Get<bool>("AreaHarvest","PickupHarvested"))
        {
            int steps=0;
            // Looks at no more than 32 queued drops and picks up at most 8 per call; drops that
            // are skipped are discarded and not requeued.
            for(int i=Math.Min(32,created.Count);i>0;i--)
            {
                ItemDrop drop=created.Dequeue();
                // Skips drops that are gone, already requested, in tar, not auto-pickup, without a
                // drop prefab, or not among this session's outputs.
                if(!drop || before.Contains(drop) || requested.Contains(drop) || drop.InTar() || !drop.m_autoPickup || !drop.m_itemData.m_dropPrefab || !outputs.Contains(Util.Prefab(drop.m_itemData))) continue;
                // Собранный предмет может оказаться за пределами исходного радиуса области.
                if(!Eligible((drop.transform.position-origin).sqrMagnitude,radius+3f,Util.Prefab(drop.m_itemData),"",false,Settings.Get<string>("AreaHarvest","ExcludedPrefabs"))) continue;
                // The inventory must have room for the whole stack.
                if(!Network.Ward(drop.transform.position,player.GetPlayerID()) || !player.GetInventory().CanAddItem(drop.m_itemData,drop.m_itemData.m_stack)) continue;
                requested.Add(drop); drop.Pickup(player); if(++steps>=8) break;
            }
        }
        // The session ends once the queue is empty and 3 s have passed since the last interaction.
        if(pending.Count==0 && Time.unscaledTime>=expires) Reset();
    }
    /// <summary>
    /// Left and right variants share one label.
    /// </summary>
    static string ModifierName(KeyCode key) => key==KeyCode.LeftShift || key==KeyCode.RightShift ? "Shift" : key==KeyCode.LeftControl || key==KeyCode.RightControl ? "Ctrl" : key==KeyCode.LeftAlt || key==KeyCode.RightAlt ? "Alt" : key.ToString();
    /// <summary>
    /// Returns the text unchanged when it is empty or the target's output is excluded; otherwise
    /// appends the key and the radius formatted "0.#", for example 7.5 gives "7.5" and 8 gives "8".
    /// </summary>
    internal static string Hint(MonoBehaviour target,string original)
    {
        if(string.IsNullOrEmpty(original) || Settings.InList(Output(target),Settings.Get<string>("AreaHarvest","ExcludedPrefabs"))) return original;
        return original + Localization.instance.Localize("\n[<color=yellow>"+ModifierName(Settings.Key("AreaHarvest","ModifierKey"))+Lang.L(" + $KEY_Use</color>] Собрать рядом (")+Settings.Get<float>("AreaHarvest","HarvestRadius").ToString("0.#")+Lang.L(" м)"));
    }
    internal static void Reset() { pending.Clear(); before.Clear(); requested.Clear(); created.Clear(); outputs.Clear(); interacted.Clear(); player=null; started=watching=false; }
}

[HarmonyPatch(typeof(Player),"Interact",new Type[]{typeof(GameObject),typeof(bool),typeof(bool)})]
internal static class AreaHarvestHooks
{
    // __state carries Begin's result to Postfix, with false as the fallback value.
    static void Prefix(Player __instance, GameObject go,bool hold,bool alt,out bool __state)
    {
        __state=Modules.Try<bool>("AreaHarvest",()=>Harvest.Begin(__instance,go,hold,alt),false);
    }
    static void Postfix(bool __state) { if(__state)Modules.Run("AreaHarvest",Harvest.Finish); }
}

[HarmonyPatch]
internal static class HarvestHintHooks
{
    /// <summary>
    /// Patches the hover text of the same three target types that Begin accepts.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Pickable),"GetHoverText");
        yield return AccessTools.Method(typeof(PickableItem),"GetHoverText");
        yield return AccessTools.Method(typeof(Beehive),"GetHoverText");
    }
    /// <summary>
    /// With the modifier set to None, the hover text is left as it is.
    /// </summary>
    static void Postfix(MonoBehaviour __instance,ref string __result)
    { string original=__result; __result=Modules.Try<string>("AreaHarvest",()=>Settings.Key("AreaHarvest","ModifierKey")==KeyCode.None?original:Harvest.Hint(__instance,original),original); }
}
