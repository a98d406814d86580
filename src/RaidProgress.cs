/*
 * Counts kills, tames and boss summons per world and per player, and uses those counts to decide
 * when random raids may start. The owning client reports each kill, tame or summon. The server
 * checks and deduplicates these reports and saves them in a per-world JSON journal. Clients also
 * send periodic snapshots of known items and inventory. Hooks filter event spawn points through
 * the rule for that event and record start times for cooldowns. Every journal access calls Load
 * first, so state resets whenever the world id changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace ValheimUnified;
internal static class RaidProgress {
internal static readonly HashSet<string> Kinds=["Kill","Tame","Summon","GlobalKey","MissingGlobalKey","KnownItem","InventoryItem","MinDay","Day","Night"];
/// <summary>
/// facts maps a player id to the time a snapshot arrived plus the snapshot itself; known caches the
/// local player's known item names and is rebuilt only when the player or their known-material
/// count changes.
/// </summary>
static RaidJournal journal=new();static long world;static float nextFacts;static readonly Dictionary<long,KeyValuePair<float,RaidFacts>> facts=new();static Player knownBy;static int knownCount=-1;static List<string> known=[];
static string PathFor(long id)=>Path.Combine(Plugin.RulesDir,"raid-progress",id+".json");
internal static void Reset(){world=0;journal=new();facts.Clear();nextFacts=0;knownBy=null;knownCount=-1;}
/// <summary>
/// Only the server reads the file, so clients keep an empty journal; a null deserialization result
/// also gives an empty journal.
/// </summary>
static void Load(){long id=WorldProfile.WorldId;if(id==world)return;Reset();world=id;if(Network.ServerSide&&id!=0&&File.Exists(PathFor(id)))journal=JsonConvert.DeserializeObject<RaidJournal>(File.ReadAllText(PathFor(id)))??new();}
static void Save(){if(world==0||!Network.ServerSide)return;Directory.CreateDirectory(Path.GetDirectoryName(PathFor(world)));AtomicFile.Write(PathFor(world),JsonConvert.SerializeObject(journal));}
/// <summary>
/// Target may be blank only for Day, Night and MinDay, but Count must still be between 1 and
/// 1000000 for those kinds.
/// </summary>
internal static void Validate(RaidRule rule){if((rule.Progress!="World"&&rule.Progress!="Player")||float.IsNaN(rule.CooldownMinutes)||float.IsInfinity(rule.CooldownMinutes)||rule.CooldownMinutes<0||rule.CooldownMinutes>100000)throw new ArgumentException(Lang.L("Некорректный режим прогресса или интервал рейда."));if(rule.Conditions==null)return;if(rule.Conditions.Count>64)throw new ArgumentException(Lang.L("Максимум 64 условия рейда."));foreach(var condition in rule.Conditions)if(condition==null||!Kinds.Contains(condition.Kind)||condition.Count<1||condition.Count>1000000||condition.Target==null||condition.Target.Length>160||(condition.Kind!="Day"&&condition.Kind!="Night"&&condition.Kind!="MinDay"&&string.IsNullOrWhiteSpace(condition.Target)))throw new ArgumentException(Lang.L("Некорректное условие рейда."));}
/// <summary>
/// Scope 0 is the world total, so CountKey(0,"Kill","Troll") gives "0/Kill/Troll".
/// </summary>
static string CountKey(long player,string kind,string prefab)=>player+"/"+kind+"/"+prefab;
internal static void Report(string kind,Character creature,long player){
// Only the owner of the creature's network view reports, so one event is not counted by several
// clients; the token joins kind and ZDO id for deduplication in Accept.
if(!Modules.Active("Raids")||!creature||!creature.m_nview||!creature.m_nview.IsValid()||!creature.m_nview.IsOwner()||creature is Player)return;var victim=creature.GetZDOID();RaidRecord report=new(){Kind=kind,Prefab=Utils.GetPrefabName(creature.gameObject),Player=player,VictimUser=victim.UserID,VictimId=victim.ID,Token=kind+":"+victim.UserID+":"+victim.ID};if(Network.ServerSide)Accept(ZNet.GetUID(),report);else Network.Send(Network.Server,"VU_RaidRecord",Network.Json(JsonConvert.SerializeObject(report)));}
internal static void Receive(long sender,ZPackage packet){if(!Network.ServerSide||!Network.Compatible(sender))return;string text=packet.ReadString();if(text.Length>2048)return;var report=JsonConvert.DeserializeObject<RaidRecord>(text);if(report!=null)Accept(sender,report);}

static void Accept(long sender,RaidRecord r){
// The token must rebuild exactly from its own fields. The prefab must be a non-player Character,
// with a Tameable for Tame and a boss flag for Summon.
Load();if(world==0||r.Token!=r.Kind+":"+r.VictimUser+":"+r.VictimId||r.Token.Length>100||(r.Kind!="Kill"&&r.Kind!="Tame"&&r.Kind!="Summon")||r.VictimId==0)return;GameObject prefab=ZNetScene.instance?.GetPrefab(r.Prefab);if(!prefab||!prefab.GetComponent<Character>()||prefab.GetComponent<Player>()||(r.Kind=="Tame"&&!prefab.GetComponent<Tameable>())||(r.Kind=="Summon"&&!prefab.GetComponent<Character>().m_boss))return;
// If the ZDO still exists, the sender must own it and its prefab hash must match; a ZDO that is
// already gone passes this check.
var zdo=ZDOMan.instance.GetZDO(new ZDOID(r.VictimUser,r.VictimId));if(zdo!=null&&(zdo.GetOwner()!=sender||zdo.GetPrefab()!=r.Prefab.GetStableHashCode()))return;
// A repeated token is ignored, and a full journal throws instead of dropping records. Each
// accepted record adds 1 to the world counter, and to the player counter when a player was
// credited, and then the journal is saved.
if(journal.Seen.Contains(r.Token))return;if(journal.Seen.Count>=262144)throw new InvalidOperationException(Lang.L("Журнал условий рейдов заполнен; требуется архивирование прогресса хостом."));journal.Seen.Add(r.Token);string key=CountKey(0,r.Kind,r.Prefab);journal.Counters[key]=(journal.Counters.TryGetValue(key,out long old)?old:0)+1;if(r.Player!=0){key=CountKey(r.Player,r.Kind,r.Prefab);journal.Counters[key]=(journal.Counters.TryGetValue(key,out old)?old:0)+1;}Save();}

/// <summary>
/// Snapshots are needed only when some enabled rule has a KnownItem or InventoryItem condition.
/// </summary>
static bool Wanted(){foreach(var rule in Rules.Raids)if(rule!=null&&rule.Enabled&&rule.Conditions!=null)foreach(var c in rule.Conditions)if(c!=null&&(c.Kind=="KnownItem"||c.Kind=="InventoryItem"))return true;return false;}
/// <summary>
/// nextFacts is set before the Wanted check, so the rule scan also runs at most once every 5
/// seconds.
/// </summary>
internal static void Tick(){Load();Player player=Player.m_localPlayer;if(!Util.Local(player)||Time.unscaledTime<nextFacts)return;nextFacts=Time.unscaledTime+5;if(!Wanted())return;var id=player.GetZDOID();RaidFacts report=new(){ActorUser=id.UserID,ActorId=id.ID};if(ObjectDB.instance){if(knownBy!=player||knownCount!=player.m_knownMaterial.Count){knownBy=player;knownCount=player.m_knownMaterial.Count;known=new();foreach(var item in ObjectDB.instance.m_items){var data=item?item.GetComponent<ItemDrop>():null;if(data&&player.IsMaterialKnown(data.m_itemData.m_shared.m_name))known.Add(item.name);}}}report.Known.AddRange(known);
// Stacks are summed per prefab, so stacks of 50 and 20 of one item report 70.
foreach(var group in player.GetInventory().GetAllItems().GroupBy(Util.Prefab))report.Items[group.Key]=group.Sum(i=>i.m_stack);
if(Network.ServerSide)AcceptFacts(ZNet.GetUID(),report);else Network.Send(Network.Server,"VU_RaidFacts",Network.Json(JsonConvert.SerializeObject(report)));}
internal static void ReceiveFacts(long sender,ZPackage packet){if(!Network.ServerSide)return;string text=packet.ReadString();if(text.Length>128000)return;var report=JsonConvert.DeserializeObject<RaidFacts>(text);if(report!=null)AcceptFacts(sender,report);}
/// <summary>
/// Network.Actor must tie the sender to the reported ZDO. Snapshots stay only in memory, and the
/// journal is saved only when a player's known set has actually changed.
/// </summary>
static void AcceptFacts(long sender,RaidFacts report){Load();if(!Network.Actor(sender,new ZDOID(report.ActorUser,report.ActorId),out _,out var player)||report.Items==null||report.Known==null||report.Items.Count>2048||report.Known.Count>20000||report.Items.Any(x=>x.Key.Length>160||x.Value<0||x.Value>10000000)||report.Known.Any(x=>x==null||x.Length>160))return;facts[player]=new(Time.unscaledTime,report);var known=new HashSet<string>(report.Known);if(!journal.Known.TryGetValue(player,out var old)||!old.SetEquals(known)){journal.Known[player]=known;Save();}}
/// <summary>
/// A position resolves to a player only within 0.1 units of the host's or a peer's reference
/// position; otherwise the result is 0.
/// </summary>
internal static long PlayerAt(Vector3 position){if(Player.m_localPlayer&&Vector3.Distance(position,ZNet.instance.GetReferencePosition())<.1f)return Player.m_localPlayer.GetPlayerID();var peer=ZNet.instance.GetPeers().OrderBy(p=>(p.m_refPos-position).sqrMagnitude).FirstOrDefault();return peer!=null&&Vector3.Distance(position,peer.m_refPos)<.1f?peer.m_playerID:0;}
/// <summary>
/// The key is scope plus event name. A rule with Once never fires again after any start, and a
/// 30-minute cooldown needs 1800 game seconds since the last start.
/// </summary>
internal static bool Ready(RaidRule rule,long player){Load();if(!rule.Enabled||(rule.Progress=="Player"&&player==0))return false;long scope=rule.Progress=="World"?0:player;string key=scope+"/"+rule.Event;if(journal.Started.TryGetValue(key,out double at)&&(rule.Once||ZNet.instance.GetTimeSeconds()-at<rule.CooldownMinutes*60))return false;if(rule.Conditions==null||rule.Conditions.Count==0)return true;
// AnyCondition needs one condition to hold; otherwise every condition must hold.
if(!rule.AnyCondition)return rule.Conditions.All(c=>Condition(c,scope));return rule.Conditions.Any(c=>Condition(c,scope));}
/// <summary>
/// In world scope, counters use world totals and KnownItem accepts any player. InventoryItem counts
/// only snapshots younger than 12 seconds, which spans about two 5-second ticks.
/// </summary>
static bool Condition(RaidCondition c,long player){if(c.Kind=="Kill"||c.Kind=="Tame"||c.Kind=="Summon")return journal.Counters.TryGetValue(CountKey(player,c.Kind,c.Target),out long count)&&count>=c.Count;if(c.Kind=="GlobalKey")return ZoneSystem.instance.GetGlobalKey(c.Target);if(c.Kind=="MissingGlobalKey")return !ZoneSystem.instance.GetGlobalKey(c.Target);if(c.Kind=="Day")return EnvMan.IsDay();if(c.Kind=="Night")return EnvMan.IsNight();if(c.Kind=="MinDay")return EnvMan.instance.GetDay()>=c.Count;if(c.Kind=="KnownItem")return player!=0?journal.Known.TryGetValue(player,out var known)&&known.Contains(c.Target):journal.Known.Values.Any(k=>k.Contains(c.Target));return c.Kind=="InventoryItem"&&facts.Where(x=>(player==0||x.Key==player)&&Time.unscaledTime-x.Value.Key<12f).Any(x=>x.Value.Value.Items.TryGetValue(c.Target,out int count)&&count>=c.Count);}
/// <summary>
/// Only the first rule named after the event applies; points that resolve to player 0 fail any
/// Player-scoped rule.
/// </summary>
internal static List<Vector3> Filter(RandomEvent ev,List<Vector3> points){if(!Network.ServerSide)return points;var rule=Rules.Raids.FirstOrDefault(r=>r.Event==ev.m_name);return rule==null?points:points.Where(p=>Ready(rule,PlayerAt(p))).ToList();}
/// <summary>
/// Start times use server game time, which Ready compares against for cooldowns.
/// </summary>
internal static void Started(RandomEvent ev,Vector3 position){if(!Network.ServerSide||ev==null)return;var rule=Rules.Raids.FirstOrDefault(r=>r.Event==ev.m_name);if(rule==null)return;Load();long scope=rule.Progress=="World"?0:PlayerAt(position);if(rule.Progress=="Player"&&scope==0)return;journal.Started[scope+"/"+ev.m_name]=ZNet.instance.GetTimeSeconds();Save();}
/// <summary>
/// The host's own uid maps to the local player; an unknown peer maps to 0.
/// </summary>
internal static long PlayerPeer(long peer){if(peer==ZNet.GetUID()&&Player.m_localPlayer)return Player.m_localPlayer.GetPlayerID();var registered=ZNet.instance?.GetPeer(peer);return registered==null?0:registered.m_playerID;}
}

[HarmonyPatch]static class RaidProgressHooks{
/// <summary>
/// Holds the peer that asked each bowl to spawn a boss, from RPC_SpawnBoss until SpawnAfter removes
/// it.
/// </summary>
static readonly Dictionary<OfferingBowl,long> summoners=new();
/// <summary>
/// Only a Player attacker is credited; any other death counts toward the world total alone.
/// </summary>
[HarmonyPrefix,HarmonyPatch(typeof(Character),"OnDeath")]static void Death(Character __instance)=>Modules.Run("Raids",()=>{var player=__instance.m_lastHit?.GetAttacker() as Player;RaidProgress.Report("Kill",__instance,player?player.GetPlayerID():0);});
/// <summary>
/// The postfix reports only when this owner saw the creature untamed before Tame ran, so repeated
/// calls do not count twice.
/// </summary>
[HarmonyPrefix,HarmonyPatch(typeof(Tameable),"Tame")]static void TameBefore(Tameable __instance,out bool __state)=>__state=__instance.m_nview&&__instance.m_nview.IsValid()&&__instance.m_nview.IsOwner()&&!__instance.IsTamed();
/// <summary>
/// Credit goes to the closest player within 30 units, or only to the world if there is none.
/// </summary>
[HarmonyPostfix,HarmonyPatch(typeof(Tameable),"Tame")]static void TameAfter(Tameable __instance,bool __state){if(__state&&__instance.IsTamed())Modules.Run("Raids",()=>{var near=Player.GetClosestPlayer(__instance.transform.position,30);RaidProgress.Report("Tame",__instance.m_character,near?near.GetPlayerID():0);});}
[HarmonyPrefix,HarmonyPatch(typeof(OfferingBowl),"RPC_SpawnBoss")]static void SummonBefore(OfferingBowl __instance,long senderId,out bool __state){__state=__instance.m_nview&&__instance.m_nview.IsOwner()&&!__instance.IsBossSpawnQueued();if(__state)summoners[__instance]=senderId;}
/// <summary>
/// Characters present before the spawn are recorded so that SpawnAfter can find the new boss.
/// </summary>
[HarmonyPrefix,HarmonyPatch(typeof(OfferingBowl),"DelayedSpawnBoss")]static void SpawnBefore(out HashSet<Character> __state)=>__state=new(Character.GetAllCharacters());
/// <summary>
/// Every new character whose prefab name matches the bowl's boss prefab is reported as a summon by
/// the stored peer.
/// </summary>
[HarmonyPostfix,HarmonyPatch(typeof(OfferingBowl),"DelayedSpawnBoss")]static void SpawnAfter(OfferingBowl __instance,HashSet<Character> __state)=>Modules.Run("Raids",()=>{long peer=summoners.TryGetValue(__instance,out long id)?RaidProgress.PlayerPeer(id):0;summoners.Remove(__instance);foreach(var c in Character.GetAllCharacters().Where(c=>!__state.Contains(c)&&Utils.GetPrefabName(c.gameObject)==__instance.m_bossPrefab.name))RaidProgress.Report("Summon",c,peer);});
/// <summary>
/// The unfiltered list is passed to Modules.Try as its fallback value.
/// </summary>
[HarmonyPostfix,HarmonyPatch(typeof(RandEventSystem),"GetValidEventPoints")]static void Points(RandomEvent ev,ref List<Vector3> __result){var original=__result;__result=Modules.Try("Raids",()=>RaidProgress.Filter(ev,original),original);}
[HarmonyPostfix,HarmonyPatch(typeof(RandEventSystem),"SetRandomEvent")]static void Start(RandomEvent ev,Vector3 pos)=>Modules.Run("Raids",()=>RaidProgress.Started(ev,pos));
}
