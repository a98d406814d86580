/*
 * Moves nearby creatures and one attached cart through a portal or dungeon entrance along with the
 * local player, using a token-keyed message exchange over the "VU_Cargo" channel. The client
 * captures candidates and sends "Capture". The server checks the route and wards, filters the
 * members, stores the trip in authorized and sends "Prepare" to each object owner, who marks its
 * objects with the token. After the player lands, the client picks landing spots and resends
 * "Arrive". The server then has owners "Move" and report "Moved", and finally sends "Done", while
 * Tick drives the retries and expiries.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified;

static class PortalCargo
{
 /// <summary>
 /// The local client's one outstanding trip; Capture refuses to start another while this is set.
 /// </summary>
 static CargoTrip pending;
 /// <summary>
 /// Server-side tables keyed by trip token: authorized holds trips awaiting moves, and completed
 /// keeps finished trips for 60 seconds so that a late "Arrive" can be answered again.
 /// </summary>
 static readonly Dictionary<string,CargoTrip> completed = new(), authorized = new();
 /// <summary>
 /// attaching is non-null only for the duration of the AttachTo call in Move.
 /// </summary>
 [ThreadStatic] internal static Teleport dungeon; [ThreadStatic] internal static Player attaching;
 /// <summary>
 /// In radial water space the local up is the direction from the world origin to the point;
 /// elsewhere it is world up.
 /// </summary>
 internal static Vector3 Up(Vector3 position) { return PlanetWaterBridge.Space(position)==WaterSpace.Radial?position.normalized:Vector3.up; }
 /// <summary>
 /// Requires every component to be finite and a squared length under 1e12, i.e. a distance under
 /// 1e6 from the origin.
 /// </summary>
 internal static bool Finite(Vector3 v) { return DivingSpace.Finite(v.x)&&DivingSpace.Finite(v.y)&&DivingSpace.Finite(v.z)&&v.sqrMagnitude<1e12f; }
 internal static void Reset() { PortalItems.Restore(); pending=null; authorized.Clear(); completed.Clear(); attaching=null; dungeon=null; }
 /// <summary>
 /// Returns null when the player is not local, a trip is already pending, the destination is not
 /// finite, there is no portal or dungeon source, or nobody qualifies.
 /// </summary>
 internal static CargoTrip Capture(Player p,Vector3 destination)
 { if(!Util.Local(p)||pending!=null||!Finite(destination)) return null;
   // Picks the portal ZDO nearest the player within 6 m (36 is 6 squared).
   ZDO portal=ZDOMan.instance.GetPortalList().Where(z=>(z.GetPosition()-p.transform.position).sqrMagnitude<36f).OrderBy(z=>(z.GetPosition()-p.transform.position).sqrMagnitude).FirstOrDefault();
   bool dungeonTrip=dungeon&&dungeon.m_targetPoint&&Settings.Get<bool>("TeleportAnything","Dungeons"); if(portal==null&&!dungeonTrip) return null;
   Vector3 source=dungeonTrip?dungeon.transform.position:portal.GetPosition();
   ZDOID actor=p.GetZDOID();
   var trip=new CargoTrip { Token=Guid.NewGuid().ToString("N"),ActorUser=actor.UserID,ActorId=actor.ID,Dungeon=dungeonTrip,SX=source.x,SY=source.y,SZ=source.z,
    SourceUser=dungeonTrip?0:portal.m_uid.UserID,SourceId=dungeonTrip?0:portal.m_uid.ID,X=destination.x,Y=destination.y,Z=destination.z,Player=p,Started=Time.unscaledTime };
   float r=Settings.Get<float>("TeleportAnything","CaptureRange");
   // Collects non-player, live, networked characters within CaptureRange that pass Eligible,
   // stopping at MaxCompanions.
   foreach(Character c in Character.GetAllCharacters()) if(c is not Player&&c&&c.m_nview&&c.m_nview.IsValid()&&!c.IsDead()&&Vector3.Distance(c.transform.position,p.transform.position)<=r&&Eligible(c,p))
   { ZDOID id=c.GetZDOID(); trip.Members.Add(new CargoMember { User=id.UserID,Id=id.ID,Follow=c.GetComponent<MonsterAI>()?.GetFollowTarget()==p.gameObject });
     if(trip.Members.Count>=Settings.Get<int>("TeleportAnything","MaxCompanions")) break; }
   // Adds at most one cart: the first one attached to the player and in range whose contents may
   // pass this portal.
   if(Settings.Get<bool>("TeleportAnything","AttachedCarts")) foreach(Vagon t in Vagon.m_instances) if(t&&t.m_nview&&t.m_nview.IsValid()&&t.IsAttached(p)&&Vector3.Distance(t.transform.position,p.transform.position)<=r) { ZDO z=t.m_nview.GetZDO(); bool all=portal!=null&&ZNetScene.instance.GetPrefab(portal.GetPrefab())?.GetComponent<TeleportWorld>()?.m_allowAllItems==true; if(CargoAllowed(z,all)) { ZDOID id=t.m_nview.GetZDO().m_uid; trip.Members.Add(new CargoMember{User=id.UserID,Id=id.ID,Cart=true}); break; } }
   return trip.Members.Count==0?null:trip;
 }
 /// <summary>
 /// Tamed creatures need TamedCreatures, plus a non-blank tame name under NamedOnly and following
 /// this player under FollowingOnly; untamed ones need Enemies and must not be bosses.
 /// </summary>
 static bool Eligible(Character c,Player p)
 { if(!Species(Utils.GetPrefabName(c.gameObject))) return false;
   if(c.IsTamed()) { if(!Settings.Get<bool>("TeleportAnything","TamedCreatures")) return false;
     Tameable t=c.GetComponent<Tameable>(); if(Settings.Get<bool>("TeleportAnything","NamedOnly")&&(!t||string.IsNullOrWhiteSpace(t.GetText()))) return false;
     if(Settings.Get<bool>("TeleportAnything","FollowingOnly")&&c.GetComponent<MonsterAI>()?.GetFollowTarget()!=p.gameObject) return false; return true;}
   return Settings.Get<bool>("TeleportAnything","Enemies")&&!c.IsBoss();
 }
 /// <summary>
 /// The deny list always wins; an empty allow list admits every species that is not denied.
 /// </summary>
 static bool Species(string name){ string allow=Settings.Get<string>("TeleportAnything","CreatureAllowList"); return !Settings.InList(name,Settings.Get<string>("TeleportAnything","CreatureDenyList"))&&(string.IsNullOrWhiteSpace(allow)||Settings.InList(name,allow)); }
 internal static void Start(CargoTrip trip){ if(trip==null) return; pending=trip; trip.LastSend=Time.unscaledTime; Send(Network.Server,"Capture",trip); }
 static void Send(long peer,string kind,CargoTrip trip){ var p=new ZPackage(); p.Write(kind); p.Write(JsonConvert.SerializeObject(trip)); Network.Send(peer,"VU_Cargo",p); }
 /// <summary>
 /// Resends "Move" for unmoved members, split by current ZDO owner so each owner only gets its own
 /// objects; members with no owner (0) wait for a later pass.
 /// </summary>
 static void Retry(CargoTrip trip)
 { foreach(var g in trip.Members.Where(m=>!trip.Moved.Contains(m.UID)).GroupBy(m=>ZDOMan.instance.GetZDO(m.UID)?.GetOwner()??0))
   { if(g.Key==0) continue; var t=new CargoTrip { Token=trip.Token,ActorUser=trip.ActorUser,ActorId=trip.ActorId,SX=trip.SX,SY=trip.SY,SZ=trip.SZ,AllItems=trip.AllItems,Members=g.ToList(),X=trip.X,Y=trip.Y,Z=trip.Z }; Send(g.Key,"Move",t); }
   trip.LastSend=Time.unscaledTime;
 }
 /// <summary>
 /// Keeps only members confirmed moved, sends the result to the requesting peer, and moves the trip
 /// from authorized to completed with a fresh timestamp for the 60-second cache.
 /// </summary>
 static void Complete(CargoTrip trip,bool timeout)
 { trip.Members=trip.Members.Where(m=>trip.Moved.Contains(m.UID)).ToList(); if(timeout) trip.Reason=Lang.L("Часть спутников не перенесена: не получено подтверждение владельца объекта.");
   Send(trip.Peer,"Done",trip); authorized.Remove(trip.Token); trip.Started=Time.unscaledTime; completed[trip.Token]=trip;
 }
 /// <summary>
 /// A pending trip survives only while its player is the local, living player and for at most 30
 /// seconds.
 /// </summary>
 internal static bool Waiting(bool local,bool dead,float seconds) { return local && !dead && seconds<=30f; }
 internal static void Tick()
 { PortalItems.Sync();
  // Once the player has stopped teleporting within 8 m of the destination, landing spots are
  // computed a single time, and "Arrive" is then resent every second until "Done" clears pending.
  if(pending!=null)
  { Player p=pending.Player; if(!Waiting(p&&p==Player.m_localPlayer,p&&p.IsDead(),Time.unscaledTime-pending.Started)) { Util.Message(Lang.L("Перенос спутников отменён: переход не завершился.")); pending=null; }
    else if(!p.IsTeleporting()&&Vector3.Distance(p.transform.position,pending.Destination)<8f)
   { if(!pending.Sent) { var reserved=new List<Vector3>(); foreach(CargoMember m in pending.Members) if(!Placement(p,m,reserved,out Vector3 l)) { m.Id=0; Plugin.Log.LogWarning("Portal cargo: no safe landing for "+m.UID); } else { m.X=l.x; m.Y=l.y; m.Z=l.z; reserved.Add(l); } pending.Members.RemoveAll(m=>m.Id==0); pending.Sent=true; pending.LastSend=Time.unscaledTime; Send(Network.Server,"Arrive",pending); } else if(Time.unscaledTime-pending.LastSend>=1) { pending.LastSend=Time.unscaledTime; Send(Network.Server,"Arrive",pending); } }
  }
  foreach(string k in completed.Where(k=>Time.unscaledTime-k.Value.Started>60).Select(k=>k.Key).ToArray()) completed.Remove(k);
  // Authorized trips finish as timed out 25 s after authorization; arrived trips retry the moves
  // about once a second until then.
  foreach(CargoTrip t in authorized.Values.ToArray()) if(Time.unscaledTime-t.Started>25) Complete(t,true); else if(t.Arrived&&Time.unscaledTime-t.LastSend>=1) Retry(t);
 }
 /// <summary>
 /// Tries 32 spots on a spiral: angle steps by about 2.4 rad, and distance is 3 m for attempts 0–7,
 /// 5 m for 8–15, 7 m for 16–23 and 9 m for 24–31, capped at ArrivalRadius.
 /// </summary>
 static bool Placement(Player p,CargoMember member,List<Vector3> reserved,out Vector3 point)
 { point=default; Vector3 up=Up(p.transform.position),right=Vector3.ProjectOnPlane(p.transform.right,up).normalized,forward=Vector3.Cross(right,up);
   float spread=Settings.Get<float>("TeleportAnything","ArrivalRadius");
   ZDO z=ZDOMan.instance.GetZDO(member.UID);
   GameObject prefab=z!=null?ZNetScene.instance.GetPrefab(z.GetPrefab()):null;
   CapsuleCollider c=prefab?prefab.GetComponentInChildren<CapsuleCollider>():null;
   // Footprint comes from the prefab's capsule (radius at least 0.5, height at least 1); carts use
   // 1.3 by 2 and unknown shapes 0.8 by 2.
   float radius=member.Cart?1.3f:c?Math.Max(.5f,c.radius):.8f, h=member.Cart?2:c?Math.Max(1,c.height):2;
   for(int attempt=0;attempt<32;attempt++)
   { float dist=Math.Min(spread,3+2*(attempt/8)); float angle=attempt*2.399963f;
     Vector3 candidate=p.transform.position+(right*Mathf.Cos(angle)+forward*Mathf.Sin(angle))*dist+up*3;
     // Casts 7 m down from 3 m above the candidate onto terrain or build pieces, then lifts the
     // hit 0.15 m.
     if(Physics.Raycast(candidate,-up,out RaycastHit hit,7,LayerMask.GetMask("terrain","piece","static_solid")))
     { point=hit.point+up*.15f; Vector3 landing=point;
       // Keeps radius+1.5 m from spots already given out, e.g. 2.3 m for the 0.8 m default.
       if(reserved.Any(r=>(r-landing).sqrMagnitude<(radius+1.5f)*(radius+1.5f))) continue;
       if(!Physics.CheckCapsule(point+up*radius,point+up*Math.Max(radius,h-radius),radius,LayerMask.GetMask("Default","static_solid","piece","character"))) return true; }
   } return false;
 }
 /// <summary>
 /// Drops oversized payloads (over 20000 chars), tokens not 32 chars long (a "N" Guid is 32), more
 /// than 51 members or a non-finite destination.
 /// </summary>
 internal static void Receive(long sender,ZPackage packet)
 { string kind=packet.ReadString(); string json=packet.ReadString(); if(json.Length>20000) return; var trip=JsonConvert.DeserializeObject<CargoTrip>(json);
   if(trip==null||trip.Token==null||trip.Token.Length!=32||trip.Members==null||trip.Members.Count>51||!Finite(trip.Destination)) return;
   // Only the server's reply for the pending token is shown, and any reason is also logged.
   if(kind=="Done") { if(sender==Network.Server&&pending?.Token==trip.Token) { Util.Message(Lang.L("Перенесено спутников: ")+trip.Members.Count+(string.IsNullOrEmpty(trip.Reason)?"":". "+trip.Reason)); if(!string.IsNullOrEmpty(trip.Reason)) Plugin.Log.LogWarning("Portal cargo: "+trip.Reason); pending=null; } return; }
   // Each owner marks with the token only objects it owns that are still near the origin and still
   // pass the cargo or creature checks; Move later requires this mark.
   if(kind=="Prepare") { if(sender!=Network.Server) return; GameObject actor=ZNetScene.instance.FindInstance(trip.Actor); Player p=actor?actor.GetComponent<Player>():null; if(!p||Vector3.Distance(p.transform.position,trip.Origin)>8f) return; foreach(CargoMember m in trip.Members) { ZDO z=ZDOMan.instance.GetZDO(m.UID); if(z==null||!z.IsOwner()) continue; GameObject o=ZNetScene.instance.FindInstance(m.UID); if(o==null||Vector3.Distance(o.transform.position,trip.Origin)>Settings.Get<float>("TeleportAnything","CaptureRange")+6) continue; Vagon t=o.GetComponent<Vagon>(); Character c=o.GetComponent<Character>(); if(m.Cart?t!=null&&t.IsAttached(p)&&CargoAllowed(z,trip.AllItems):c!=null&&Eligible(c,p)) z.Set("VU.CargoPrepared",trip.Token); } return; }
   if(kind=="Move") { if(sender!=Network.Server) return; trip.Members=Move(trip); Send(Network.Server,"Moved",trip); return; }
   // A "Moved" report counts only for members the sender actually owns and that the saved trip
   // lists; the trip completes when all saved members are counted.
   if(kind=="Moved") { if(!Network.ServerSide||!authorized.TryGetValue(trip.Token,out CargoTrip saved)||saved.Actor!=trip.Actor) return; foreach(CargoMember m in trip.Members) { ZDO z=ZDOMan.instance.GetZDO(m.UID); if(z!=null&&z.GetOwner()==sender&&saved.Members.Any(a=>a.UID==m.UID)) saved.Moved.Add(m.UID); } if(saved.Moved.Count==saved.Members.Count) Complete(saved,false); return; }
   // The remaining kinds run on the server, for a sender that Network.Actor accepts for the trip's
   // actor.
   if(!Network.ServerSide||!Network.Actor(sender,trip.Actor,out ZDO actorZdo,out long playerID)) return;
   if(kind=="Capture")
   { ZDO source=ZDOMan.instance.GetPortalList().FirstOrDefault(z=>z.m_uid==trip.Source); Vector3 origin=source!=null?source.GetPosition():trip.Origin; bool routeReady=source!=null && Portals.RouteValid(source,trip.Destination);
     // For dungeon trips the route counts as valid only if a loaded entrance lies within 1 m of
     // the origin and targets within 2 m of the destination.
     if(trip.Dungeon&&Settings.Get<bool>("TeleportAnything","Dungeons")) routeReady=UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).Any(t=>(bool)t&&t.m_targetPoint&&Vector3.Distance(t.transform.position,origin)<1&&Vector3.Distance(t.m_targetPoint.GetTeleportPoint(),trip.Destination)<2);
     // Rejects with an empty "Done" unless both ends pass the ward check and the actor is within 8
     // m of either the origin or the destination.
     if(!Finite(origin)||!routeReady||!Network.Ward(origin,playerID)||!Network.Ward(trip.Destination,playerID)||(Vector3.Distance(actorZdo.GetPosition(),origin)>8&&Vector3.Distance(actorZdo.GetPosition(),trip.Destination)>8)) { trip.Members.Clear(); trip.Reason=trip.Dungeon?Lang.L("Хост не смог подтвердить загруженный вход подземелья."):Lang.L("Не удалось подтвердить связь порталов или доступ к ним."); Send(sender,"Done",trip); return; }
     if(authorized.ContainsKey(trip.Token)) return;
     // Repeats the client's checks with ZDO data (tame flag, tame name, boss flag), trusting only
     // the client's Follow flag, then removes duplicate UIDs and keeps at most MaxCompanions
     // creatures plus the one cart.
     trip.Members=trip.Members.Where(m=>{ ZDO z=ZDOMan.instance.GetZDO(m.UID); if(z==null||Vector3.Distance(z.GetPosition(),origin)>Settings.Get<float>("TeleportAnything","CaptureRange")+6||!Network.Ward(z.GetPosition(),playerID)) return false; GameObject prefab=ZNetScene.instance.GetPrefab(z.GetPrefab()); if(!prefab) return false; if(m.Cart) return Settings.Get<bool>("TeleportAnything","AttachedCarts")&&prefab.GetComponent<Vagon>()&&CargoAllowed(z,source!=null&&ZNetScene.instance.GetPrefab(source.GetPrefab())?.GetComponent<TeleportWorld>()?.m_allowAllItems==true); Character c=prefab.GetComponent<Character>(); bool tamed=z.GetBool(ZDOVars.s_tamed,false); return c&&c is not Player&&Species(prefab.name)&&(tamed?Settings.Get<bool>("TeleportAnything","TamedCreatures")&&(!Settings.Get<bool>("TeleportAnything","FollowingOnly")||m.Follow)&&(!Settings.Get<bool>("TeleportAnything","NamedOnly")||!string.IsNullOrWhiteSpace(z.GetString(ZDOVars.s_tamedName,"")))  : Settings.Get<bool>("TeleportAnything","Enemies")&&!c.m_boss); }).GroupBy(m=>m.UID).Select(g=>g.First()).Take(Settings.Get<int>("TeleportAnything","MaxCompanions")+1).ToList();
     // When 128 trips are already authorized, the request is ignored without a reply.
     trip.AllItems=source!=null&&ZNetScene.instance.GetPrefab(source.GetPrefab())?.GetComponent<TeleportWorld>()?.m_allowAllItems==true; trip.Started=Time.unscaledTime; trip.Peer=sender; if(authorized.Count>=128) return; authorized[trip.Token]=trip;
     foreach(var g in trip.Members.GroupBy(m=>ZDOMan.instance.GetZDO(m.UID)?.GetOwner()??0))
     { if(g.Key==0) continue;
       var t=new CargoTrip { Token=trip.Token,ActorUser=trip.ActorUser,ActorId=trip.ActorId,SX=origin.x,SY=origin.y,SZ=origin.z,AllItems=trip.AllItems,Members=g.ToList() };
       Send(g.Key,"Prepare",t); }
     return;
   }
   // A repeated "Arrive" for a finished trip gets the cached "Done" again.
   if(kind=="Arrive"&&completed.TryGetValue(trip.Token,out var delayed)&&delayed.Actor==trip.Actor&&delayed.Peer==sender){ Send(sender,"Done",delayed);return;}
   if(kind!="Arrive"||!authorized.TryGetValue(trip.Token,out CargoTrip saved2)||saved2.Actor!=trip.Actor||Vector3.Distance(actorZdo.GetPosition(),saved2.Destination)>8) return;
   var usable=new List<CargoMember>();
   // Landing spots must match a saved member of the same kind and be finite, within
   // ArrivalRadius+4 m of the actor and allowed by wards; Follow comes from the server's copy.
   foreach(CargoMember m in trip.Members) { var expected=saved2.Members.FirstOrDefault(x=>x.UID==m.UID); if(expected!=null&&expected.Cart==m.Cart&&Finite(m.Position)&&!(Vector3.Distance(m.Position,actorZdo.GetPosition())>Settings.Get<float>("TeleportAnything","ArrivalRadius")+4)&&Network.Ward(m.Position,playerID)) { m.Follow=expected.Follow; usable.Add(m); } }
   // Only the first accepted "Arrive" fixes the members and destination; later ones are left to
   // Tick's retries.
   if(saved2.Arrived) return;
   saved2.Members=usable.GroupBy(m=>m.UID).Select(g=>g.First()).ToList(); saved2.Arrived=true; saved2.X=actorZdo.GetPosition().x; saved2.Y=actorZdo.GetPosition().y; saved2.Z=actorZdo.GetPosition().z;
   if(usable.Count==0) Complete(saved2,false); else Retry(saved2);
 }
 /// <summary>
 /// Moves owned, prepared members to their landing spots and returns those moved. A member already
 /// carrying this token under "VU.CargoMove" is reported again without moving, so resent "Move"
 /// messages do no harm.
 /// </summary>
 static List<CargoMember> Move(CargoTrip trip)
 { var moved=new List<CargoMember>(); foreach(CargoMember m in trip.Members) { ZDO z=ZDOMan.instance.GetZDO(m.UID); if(z==null||!z.IsOwner()||!Finite(m.Position)) continue; if(z.GetString("VU.CargoMove","")==trip.Token) { moved.Add(m); continue; } if(z.GetString("VU.CargoPrepared","")!=trip.Token||Vector3.Distance(z.GetPosition(),trip.Origin)>Settings.Get<float>("TeleportAnything","CaptureRange")+6) continue; GameObject prefab=ZNetScene.instance.GetPrefab(z.GetPrefab()); if(!prefab) continue; if(m.Cart&&!(Settings.Get<bool>("TeleportAnything","AttachedCarts")&&CargoAllowed(z,trip.AllItems))) continue; if(!m.Cart&&(!Species(prefab.name)||z.GetFloat(ZDOVars.s_health,1)<=0||(z.GetBool(ZDOVars.s_tamed,false)&&!Settings.Get<bool>("TeleportAnything","TamedCreatures"))||(!z.GetBool(ZDOVars.s_tamed,false)&&!Settings.Get<bool>("TeleportAnything","Enemies")))) continue; if(!m.Cart&&(!prefab.GetComponent<Character>()||prefab.GetComponent<Player>())) continue; if(m.Cart&&!prefab.GetComponent<Vagon>()) continue;
   GameObject o=ZNetScene.instance.FindInstance(m.UID); GameObject a=ZNetScene.instance.FindInstance(trip.Actor);
   Player p=a?a.GetComponent<Player>():null; Vagon cart=o?o.GetComponent<Vagon>():null; Character character=o?o.GetComponent<Character>():null;
   // Unloaded objects have no instance and are moved by ZDO alone; loaded characters must be alive
   // and of an allowed species, and also tamed unless Enemies is on.
   if(!character||(Species(Utils.GetPrefabName(character.gameObject))&&!character.IsDead()&&(character.IsTamed()||Settings.Get<bool>("TeleportAnything","Enemies"))))
   { if(cart!=null) { if(!CargoAllowed(z,trip.AllItems)) continue; cart.Detach(); } Quaternion rot=Quaternion.LookRotation(Vector3.ProjectOnPlane(p?p.transform.forward:Vector3.forward,Up(m.Position)).normalized,Up(m.Position)); z.SetPosition(m.Position); z.SetRotation(rot); if(o) { o.transform.SetPositionAndRotation(m.Position,rot); Rigidbody body=o.GetComponent<Rigidbody>(); if(body) { body.position=m.Position; body.rotation=rot; body.linearVelocity=Vector3.zero; body.angularVelocity=Vector3.zero; } Character oc=o.GetComponent<Character>(); if(oc) { oc.InvalidateCachedLiquidDepth(); if(m.Follow&&p) o.GetComponent<MonsterAI>()?.SetFollowTarget(p.gameObject); } if(cart!=null&&p&&Settings.Get<bool>("TeleportAnything","ReattachCart")&&cart.CanAttach(p.gameObject)) { attaching=p; try { cart.AttachTo(p.gameObject); } finally { attaching=null; } } } z.Set("VU.CargoMove",trip.Token); z.Set("VU.CargoPrepared",""); moved.Add(m); } }
   return moved;
 }
 /// <summary>
 /// Loaded objects check their container's live inventory; unloaded ones parse the stored item
 /// data, and each item must pass PortalItems.Item, with every item allowed when all is true or a
 /// world global key is set.
 /// </summary>
 static bool CargoAllowed(ZDO z,bool all=false) { GameObject o=ZNetScene.instance.FindInstance(z.m_uid); if(o) { Container c=o.GetComponent<Container>()??o.GetComponentInChildren<Container>(); return c==null||c.GetInventory().IsTeleportable(all); } string data=z.GetString(ZDOVars.s_items,""); return string.IsNullOrEmpty(data)||ExactInventory.Load(data).GetAllItems().All(i=>PortalItems.Item(i,all||ZoneSystem.instance.GetGlobalKey((GlobalKeys)35))); }
}
