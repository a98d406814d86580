/*
 * Runtime glue for the mod's multiplayer handshake, its pause-menu button and some map helpers.
 * Network.Tick runs repeatedly and notices each new routed-RPC instance, then registers the mod's
 * handlers on it. On a client it sends a version hello every 3 seconds until a snapshot arrives,
 * and every 20 seconds after that. The server adds version-matched peers to a compatible set and
 * answers each with a JSON ServerSnapshot, which Receive installs on the client when the rules are
 * locked; HostRulesEcho skips an identical repeat. Shutdown hooks mark the ZNet as stopped and
 * clear the shared state, while PauseMenu clones the settings button and wires its gamepad
 * navigation. The remaining types save and restore a RectTransform layout, bind a planet-map API
 * by reflection and compute a map-pixel box around a point on a sphere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified {
/// <summary>
/// Records a RectTransform's original anchors, pivot, position and size, and adds a sibling object
/// with the same layout, layer, scale and rotation. That sibling ignores layout groups, so Bounds
/// reports where the native element would sit while the target itself is moved by Place. Restore
/// puts the saved values back and destroys the sibling.
/// </summary>
sealed class NativeRectAnchor {
 readonly RectTransform target,anchor;readonly Canvas canvas;readonly Vector2 min,max,pivot,position,size;Rect last;
 internal NativeRectAnchor(RectTransform rect){target=rect;canvas=rect.GetComponentInParent<Canvas>();min=rect.anchorMin;max=rect.anchorMax;pivot=rect.pivot;position=rect.anchoredPosition;size=rect.sizeDelta;var go=new GameObject("VU native layout anchor",typeof(RectTransform),typeof(UnityEngine.UI.LayoutElement));go.layer=rect.gameObject.layer;go.GetComponent<UnityEngine.UI.LayoutElement>().ignoreLayout=true;anchor=(RectTransform)go.transform;anchor.SetParent(rect.parent,false);anchor.anchorMin=min;anchor.anchorMax=max;anchor.pivot=pivot;anchor.anchoredPosition=position;anchor.sizeDelta=size;anchor.localScale=rect.localScale;anchor.localRotation=rect.localRotation;}
 internal Rect Bounds=>InventoryPanel.Bounds(anchor);
 internal void Place(Rect screen){if(!target)return;last=screen;InventoryPanel.Place(target,canvas,screen);}
 internal void Restore(){if(target){target.anchorMin=min;target.anchorMax=max;target.pivot=pivot;target.anchoredPosition=position;target.sizeDelta=size;}if(anchor)UnityEngine.Object.Destroy(anchor.gameObject);}
}
/// <summary>
/// JSON payload the server sends after a successful hello. Locked decides whether the client adopts
/// Config and the rule lists or keeps its own.
/// </summary>
sealed class ServerSnapshot {public string Version;public string Config;public bool Locked;public List<DropRule> Drops;public List<RaidRule> Raids;public List<PlantRule> Plants;public List<SurfaceRule> Surfaces;public List<SkillRule> Skills;}
static class Network {
 internal static bool ShuttingDown=>ZNet.instance&&ReferenceEquals(stopped,ZNet.instance);
 internal static void Shutdown(ZNet target){stopped=target;Reset();RaidPictures.Reset();}
 /// <summary>
 /// Looks up the routed-RPC table by reflection. An existing entry for this hash is replaced only
 /// if this class stored it earlier on the same instance; any other owner, such as a different name
 /// with the same stable hash, causes a throw instead of silently taking over.
 /// </summary>
 internal static void Register(ZRoutedRpc target,string name,Action<long,ZPackage> callback){int hash=name.GetStableHashCode();var owned=registrations.GetOrCreateValue(target);var functions=(System.Collections.IDictionary)typeof(ZRoutedRpc).GetField("m_functions",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(target);if(functions.Contains(hash)) {object existing=functions[hash];if(!owned.TryGetValue(hash,out object own)||existing!=own)throw new InvalidOperationException("RPC name/hash is already owned by another registration: "+name+" ("+hash+")");functions.Remove(hash);}target.Register(name,callback);owned[hash]=functions[hash];}
 /// <summary>
 /// compatible holds peers that passed the version check. registrations is weakly keyed by RPC
 /// instance, so its records go away with old sessions. rpc is the instance handlers were last
 /// registered on, next is the time of the next client hello, and lastSnapshot only deduplicates
 /// the sync log line.
 /// </summary>
 static readonly HashSet<long>compatible=new HashSet<long>();static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZRoutedRpc,Dictionary<int,object>>registrations=new System.Runtime.CompilerServices.ConditionalWeakTable<ZRoutedRpc,Dictionary<int,object>>();static ZRoutedRpc rpc;static float next;static bool received;static string lastSnapshot;static ZNet stopped;internal static bool ServerLocked;
 /// <summary>
 /// A client counts as ready only after the first snapshot arrives. A server, or having no network
 /// at all, is ready at once.
 /// </summary>
 internal static bool Ready=>!ShuttingDown&&(!ZNet.instance||ZNet.instance.IsServer()||received);
 /// <summary>
 /// On a client this is the server peer's uid, or 0 when not connected; Send ignores 0.
 /// </summary>
 internal static long Server=>ZNet.instance&&ZNet.instance.IsServer()?ZNet.GetUID():ZNet.instance?.GetServerPeer()?.m_uid??0L;
 internal static bool ServerSide=>ZNet.instance&&ZNet.instance.IsServer();
 /// <summary>
 /// MapShare.Reset is wrapped on its own so a failure there is recorded as a module fault and the
 /// rest of the reset still runs.
 /// </summary>
 internal static void Reset(){RaidControl.ClearPending();EquipmentBindings.Reset();try{MapShare.Reset();}catch(Exception exception){Modules.Fault("SharedMap","SaveOnDisconnect",exception);}WorldProfile.Reset();rpc=null;received=false;ServerLocked=false;lastSnapshot=null;compatible.Clear();Settings.ClearRemote();}
 /// <summary>
 /// On a client, clearing received makes Ready false, and next=0 makes the following Tick send a
 /// hello immediately.
 /// </summary>
 internal static void ForceSync(){if(ServerSide){foreach(long peer in Peers)SendSnapshot(peer);}else{received=false;next=0f;}}
 internal static bool Compatible(long peer)=>peer==ZNet.GetUID()||compatible.Contains(peer);
 /// <summary>
 /// Returns a copy, so callers can iterate while Tick or Hello changes the set.
 /// </summary>
 internal static IEnumerable<long> Peers=>compatible.ToArray();
 internal static void Send(long peer,string method,ZPackage data){if(peer!=0&&ZRoutedRpc.instance!=null)ZRoutedRpc.instance.InvokeRoutedRPC(peer,method,data);}
 internal static ZPackage Json(string text){var p=new ZPackage();p.Write(text);return p;}
 internal static void Tick(){
  if(ZRoutedRpc.instance==null||!ZNet.instance||ShuttingDown)return;
  // A new ZRoutedRpc instance means a new session. The server marks itself received, and peers
  // must say hello again.
  if(!ReferenceEquals(rpc,ZRoutedRpc.instance)){var r=ZRoutedRpc.instance;received=ServerSide;compatible.Clear();
   Register(r,"VU_RaidRecord",(s,p)=>Modules.Run("Raids",()=>RaidProgress.Receive(s,p)));
   Register(r,"VU_RaidFacts",(s,p)=>Modules.Run("Raids",()=>RaidProgress.ReceiveFacts(s,p)));
   Register(r,"VU_ChestAccess",(s,p)=>Modules.Run("Containers",()=>Containers.Guard("ChestAccess",()=>ChestAccess.Receive(s,p))));
   Register(r,"VU_Hello",(s,p)=>Modules.Run("Network",()=>Hello(s,p)));
   Register(r,"VU_Settings",(s,p)=>Modules.Run("Network",()=>{if(HostRulesEcho.Repeat(s,p))return;Receive(s,p);HostRulesEcho.Applied(p);}));
   Register(r,"VU_Lease",(s,p)=>Modules.Run("Containers",()=>Containers.Guard("Lease",()=>Lease.Receive(s,p))));
   Register(r,"VU_Cargo",(s,p)=>Modules.Run("TeleportAnything",()=>PortalCargo.Receive(s,p)));
   Register(r,"VU_Portal",(s,p)=>Modules.Run("MultiPortal",()=>Portals.Receive(s,p)));
   Register(r,"VU_Map",(s,p)=>Modules.Run("SharedMap",()=>MapShare.Receive(s,p)));
   rpc=r;}
  // With the 0.12.5 handshake, a client retries every 3 seconds until a snapshot is received, then
  // repeats every 20 seconds.
  if(!ServerSide&&Time.unscaledTime>=next){next=Time.unscaledTime+(received?20f:3f);Send(Server,"VU_Hello",Json("0.12.5"));}
  // Drops compatible peers that are no longer connected.
  if(ServerSide){var here=new HashSet<long>(ZNet.instance.GetPeers().Select(p=>p.m_uid));compatible.RemoveWhere(peer=>!here.Contains(peer));}
  Modules.Run("FloatingItems",Buoyancy.Tick);
 }
 /// <summary>
 /// Runs only on the server and only for connected peers. A version mismatch is logged and the peer
 /// stays out of the compatible set, so it gets no snapshot and Compatible checks fail for it.
 /// </summary>
 static void Hello(long sender,ZPackage p){if(!ServerSide||ZNet.instance.GetPeer(sender)==null)return;string version=p.ReadString();if(version!="0.12.5"){Plugin.Log.LogWarning("ValheimUnified version mismatch peer="+sender+" version="+version+"; network features not enabled.");return;}compatible.Add(sender);SendSnapshot(sender);Modules.Run("MultiPortal",()=>Portals.SyncPeer(sender));}
 static void SendSnapshot(long peer){var s=new ServerSnapshot{Version="0.12.5",Locked=Settings.Get<bool>("General","ServerLocksRules"),Config=Settings.Snapshot(),Drops=Rules.Drops,Raids=Rules.Raids,Plants=Rules.Plants,Surfaces=Rules.Surfaces,Skills=Rules.Skills};Send(peer,"VU_Settings",Json(JsonConvert.SerializeObject(s)));}
 /// <summary>
 /// Accepts only a snapshot from the current server, up to 256,000 characters, with the same
 /// version. When the rules are locked, the server config and rules are installed; drop, raid and
 /// plant lists are stripped of null entries, while surface and skill lists are only null-replaced.
 /// When unlocked, remote settings are cleared and, if the previous snapshot was locked, local
 /// rules are reloaded.
 /// </summary>
 static void Receive(long sender,ZPackage p){if(ServerSide||sender!=Server)return;string text=p.ReadString();if(text.Length>256_000)throw new ArgumentException("Configuration payload too large");var s=JsonConvert.DeserializeObject<ServerSnapshot>(text);if(s.Version!="0.12.5")throw new ArgumentException("Server version mismatch");if(s.Locked){Settings.Apply(s.Config);Rules.Drops=(s.Drops??new List<DropRule>()).Where(x=>x!=null).ToList();Rules.Raids=(s.Raids??new List<RaidRule>()).Where(x=>x!=null).ToList();Rules.Plants=(s.Plants??new List<PlantRule>()).Where(x=>x!=null).ToList();Rules.Surfaces=s.Surfaces??new List<SurfaceRule>();Rules.Skills=s.Skills??new List<SkillRule>();}else{Settings.ClearRemote();if(ServerLocked)Rules.Reload();} ServerLocked=s.Locked;received=true;Modules.RefreshStates();if(RandEventSystem.instance)Modules.Run("Raids",()=>RaidControl.Update(RandEventSystem.instance));if(lastSnapshot!=text){lastSnapshot=text;Plugin.Log.LogInfo("Server rules synchronized; multiplayer functions ready; locked="+ServerLocked);}}
 /// <summary>
 /// Validates that sender owns the actor's ZDO. On the server, a remote sender must also be a
 /// compatible peer whose character is that actor. The player ID comes from the peer record when it
 /// is set, otherwise from the ZDO, and a zero ID fails.
 /// </summary>
 internal static bool Actor(long sender,ZDOID actor,out ZDO character,out long playerID){character=null;playerID=0;if(ZDOMan.instance==null)return false;character=ZDOMan.instance.GetZDO(actor);if(character==null||character.GetOwner()!=sender)return false;if(ServerSide&&sender!=ZNet.GetUID()){var peer=ZNet.instance.GetPeer(sender);if(peer==null||peer.m_characterID!=actor||!Compatible(sender))return false;playerID=peer.m_playerID!=0L?peer.m_playerID:character.GetLong(ZDOVars.s_playerID);}else{playerID=character.GetLong(ZDOVars.s_playerID);if(sender==ZNet.GetUID()&&Player.m_localPlayer)playerID=Player.m_localPlayer.GetPlayerID();}return playerID!=0L;}
 /// <summary>
 /// Allowed when no enabled ward covers the point, or when any covering ward was placed by the
 /// player or permits them. For example, with two overlapping wards where the player is permitted
 /// in only one, the result is true.
 /// </summary>
 internal static bool Ward(Vector3 position,long playerID){var areas=PrivateArea.m_allAreas.Where(a=>a&&a.IsEnabled()&&a.IsInside(position,0f)).ToArray();return areas.Length==0||areas.Any(a=>a.m_piece.GetCreator()==playerID||a.IsPermitted(playerID));}
}
/// <summary>
/// Lets a client skip reapplying a settings package identical to the last one applied. Repeat
/// returns true only if the text matches and every installed rule list is still the same object
/// recorded by Applied. Because Ready must hold, the first snapshot, and the first one after
/// ForceSync, is always applied.
/// </summary>
static class HostRulesEcho {
 static string last;static object[] installed;
 static object[] Installed()=>new object[]{Rules.Drops,Rules.Raids,Rules.Plants,Rules.Surfaces,Rules.Skills};
 /// <summary>
 /// Rewinds to 0 before and after reading, so Receive can still read the string from the start.
 /// </summary>
 static string Text(ZPackage p){p.SetPos(0);string value=p.ReadString();p.SetPos(0);return value;}
 internal static bool Repeat(long sender,ZPackage p){if(last==null||Network.ServerSide||sender!=Network.Server||!Network.Ready)return false;if(Text(p)!=last)return false;var now=Installed();for(int i=0;i<now.Length;i++)if(!ReferenceEquals(now[i],installed[i]))return false;return true;}
 internal static void Applied(ZPackage p){last=Text(p);installed=Installed();}
}
[HarmonyPatch] static class NetworkHooks {
 /// <summary>
 /// Both shutdown paths are patched so either one marks the session stopped before teardown.
 /// </summary>
 static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>TargetMethods(){yield return AccessTools.Method(typeof(ZNet),"Shutdown");yield return AccessTools.Method(typeof(ZNet),"ShutdownWithoutSave");}
 static void Prefix(ZNet __instance){Modules.Run("Network",()=>Network.Shutdown(__instance));}
}
[HarmonyPatch(typeof(Terminal),"InitTerminal")] static class ConsoleHooks {
 /// <summary>
 /// reload and retry call Plugin.Reload before printing; any other argument only prints. Each
 /// module shows its fault, else its yield reason, else Active or Disabled.
 /// </summary>
 static void Postfix(){new Terminal.ConsoleCommand("vu","ValheimUnified: status | reload | retry | diagnostics",a=>{try{string action=a.Args.Length>1?a.Args[1]:"status";if(action=="reload"||action=="retry")Plugin.Reload();foreach(var module in Modules.All.Values)a.Context.AddString(module.Name+": "+(module.Fault??Modules.Yielded(module.Name)??(Modules.Active(module.Name)?"Active":"Disabled")));}catch(Exception e){Plugin.Log.LogWarning("vu command: "+e.Message);}});}
}
static class PauseMenu {
 /// <summary>
 /// shownMode starts outside the enum, so the first Tick with the menu visible always runs Refresh.
 /// </summary>
 static PauseButton shownMode=(PauseButton)(-1);internal const string ButtonName="Unified Settings";static Menu logged;
 /// <summary>
 /// Auto shows the button only when the admin menu plugin is absent.
 /// </summary>
 internal static bool Wanted(PauseButton mode,bool adminMenu)=>mode==PauseButton.Always||(mode==PauseButton.Auto&&!adminMenu);
 static bool AdminMenu()=>AdminMenuPlugin.Present;
 /// <summary>
 /// Falls back to the settings button's parent when the dialog has no MenuEntries child.
 /// </summary>
 static Transform Entries(Menu menu){Transform panel=menu.m_menuDialog;Transform entries=panel?panel.Find("MenuEntries"):null;return entries?entries:menu.m_settingsButton?menu.m_settingsButton.transform.parent:null;}
 internal static void Reset(){Menu menu=Menu.instance;Transform entries=menu?Entries(menu):null;Transform old=entries?entries.Find(ButtonName):null;if(old)UnityEngine.Object.Destroy(old.gameObject);logged=null;}
 // ConfigurationManager owns "Configuration Manager" plus any mod-settings entries appended after it.
 internal static int Place(string[] names,int settings){int target=settings;for(int i=settings+1;i<names.Length;i++){if(names[i]==ButtonName)continue;if(names[i]=="Configuration Manager"||names[i].IndexOf("mod",StringComparison.OrdinalIgnoreCase)>=0)target=i;else break;}return target+1;}
 /// <summary>
 /// The clone loses its Localize components, so the label set here is not overwritten, and its
 /// copied persistent click handlers are switched off. Place counts the button itself, so when it
 /// already sits before the target, removing it shifts the target down by one. For example, with it
 /// at 2 and a target of 4, it moves to 3. The label is written only when it differs, and the
 /// position is logged once per Menu instance.
 /// </summary>
 internal static void Refresh(){Menu menu=Menu.instance;if(!menu)return;Transform entries=Entries(menu);UnityEngine.UI.Button settingsButton=menu.m_settingsButton;if(!entries||!settingsButton)return;Transform own=entries.Find(ButtonName);if(!Wanted(Settings.Get<PauseButton>("General","PauseButton"),AdminMenu())) {if(own)own.gameObject.SetActive(false);return;}if(!own){var copy=UnityEngine.Object.Instantiate(settingsButton.gameObject,entries,false);copy.name=ButtonName;foreach(Localize localize in copy.GetComponentsInChildren<Localize>(true))UnityEngine.Object.DestroyImmediate(localize);own=copy.transform;var button=copy.GetComponent<UnityEngine.UI.Button>();for(int i=0;i<button.onClick.GetPersistentEventCount();i++)button.onClick.SetPersistentListenerState(i,UnityEngine.Events.UnityEventCallState.Off);button.onClick.RemoveAllListeners();button.onClick.AddListener(Open);}string[] names=new string[entries.childCount];for(int i=0;i<names.Length;i++)names[i]=entries.GetChild(i).name;int target=Place(names,settingsButton.transform.GetSiblingIndex());if(own.GetSiblingIndex()<target)target--;if(own.GetSiblingIndex()!=target)own.SetSiblingIndex(target);foreach(TMPro.TMP_Text text in own.GetComponentsInChildren<TMPro.TMP_Text>(true))if(text.text!=Lang.L("Настройки Unified"))text.text=Lang.L("Настройки Unified");if(!own.gameObject.activeSelf)own.gameObject.SetActive(true);Link(entries,own.GetComponent<UnityEngine.UI.Button>());if(!ReferenceEquals(logged,menu)){logged=menu;int position=own.GetSiblingIndex();Plugin.Log.LogInfo("Pause menu: Unified settings button at place "+(position+1)+" of "+entries.childCount+(position>0?", after «"+entries.GetChild(position-1).name+"»":"")+".");}}
 // Navigation must follow the actual visible gamepad column.
 static void Link(Transform entries,UnityEngine.UI.Button own){UnityEngine.UI.Button up=null,down=null;int own_index=own.transform.GetSiblingIndex();for(int i=own_index-1;i>=0&&!up;i--){Transform candidate=entries.GetChild(i);if(candidate.gameObject.activeSelf)up=candidate.GetComponent<UnityEngine.UI.Button>();}for(int i=own_index+1;i<entries.childCount&&!down;i++){Transform candidate=entries.GetChild(i);if(candidate.gameObject.activeSelf)down=candidate.GetComponent<UnityEngine.UI.Button>();}var navigation=own.navigation;navigation.mode=UnityEngine.UI.Navigation.Mode.Explicit;navigation.selectOnUp=up;navigation.selectOnDown=down;own.navigation=navigation;if(up){var peer=up.navigation;peer.selectOnDown=own;up.navigation=peer;}if(down){var peer=down.navigation;peer.selectOnUp=own;down.navigation=peer;}}
 /// <summary>
 /// Hides the pause menu before opening the settings window; failures are logged, not thrown.
 /// </summary>
 static void Open(){try{Menu.instance?.Hide();SettingsUI.Open(null);}catch(Exception e){Plugin.Log.LogWarning("Pause menu: "+e.Message);}}
 /// <summary>
 /// Refreshes only while the menu is visible and the PauseButton setting has changed since the last
 /// run.
 /// </summary>
 internal static void Tick(){if(!Menu.instance||!Menu.IsVisible())return;var mode=Settings.Get<PauseButton>("General","PauseButton");if(mode==shownMode)return;shownMode=mode;Refresh();}
}
/// <summary>
/// Lowest priority makes these run after other postfixes. Running after UpdateNavigation reapplies
/// the button's placement and navigation links each time the game rebuilds them.
/// </summary>
[HarmonyPatch] static class PauseMenuHooks {
 [HarmonyPostfix][HarmonyPriority(Priority.Last)][HarmonyPatch(typeof(Menu),"Start")] static void Start()=>Modules.Run("PauseMenu",PauseMenu.Refresh);
 [HarmonyPostfix][HarmonyPriority(Priority.Last)][HarmonyPatch(typeof(Menu),"UpdateNavigation")] static void Navigation()=>Modules.Run("PauseMenu",PauseMenu.Refresh);
}
/// <summary>
/// Binds a static planet API found by reflection. Its ApiVersion must be an int equal to 2, and
/// Active, SphereMap and Radius must be static getters with exactly bool, bool and float return
/// types; otherwise construction throws.
/// </summary>
sealed class PlanetMapContract {
 readonly Func<bool>active,sphere;readonly Func<float>radius;
 internal PlanetMapContract(Type api){if(api==null)throw new ArgumentException(Lang.L("PlanetApi отсутствует"));var version=api.GetProperty("ApiVersion",BindingFlags.Public|BindingFlags.Static);if(version==null||version.PropertyType!=typeof(int)||(int)version.GetValue(null,null)!=2)throw new ArgumentException(Lang.L("Нужен PlanetApi v2"));active=Read<bool>(api,"Active");sphere=Read<bool>(api,"SphereMap");radius=Read<float>(api,"Radius");}
 static Func<T>Read<T>(Type api,string name){var get=api.GetProperty(name,BindingFlags.Public|BindingFlags.Static)?.GetGetMethod();if(get==null||get.ReturnType!=typeof(T))throw new ArgumentException(Lang.L("PlanetApi: отсутствует ")+name);return (Func<T>)Delegate.CreateDelegate(typeof(Func<T>),get);}
 /// <summary>
 /// Returns false unless the API is both active and a sphere map. A NaN, infinite or at most 1
 /// radius then throws rather than returning false.
 /// </summary>
 internal bool TryRadius(out float value){value=0f;if(!active()||!sphere())return false;value=radius();if(float.IsNaN(value)||float.IsInfinity(value)||value<=1f)throw new ArgumentException(Lang.L("PlanetApi: неверный радиус карты"));return true;}
}
/// <summary>
/// Turns a point into latitude asin(y/length) and longitude atan2(z,x), and the angular radius
/// distance/radius, capped at pi. Rows map latitude to (lat/pi+0.5)*size with a one-cell margin and
/// are clamped. A cap reaching a pole takes every column, and X is not clamped, so near the seam
/// StartX can go below 0. Example: (100,0,0), distance 10, radius 100, size 360 gives Y 167..193
/// and X 173..187.
/// </summary>
struct MapRegion {internal int StartX,EndX,StartY,EndY;internal static MapRegion Around(double x,double y,double z,double distance,double radius,int size){double length=Math.Sqrt(x*x+y*y+z*z);if(size<1||length<1||double.IsNaN(length)||double.IsInfinity(length)||distance<0||double.IsNaN(distance)||double.IsInfinity(distance)||radius<=1||double.IsNaN(radius)||double.IsInfinity(radius))throw new ArgumentException("Invalid spherical exploration region");double latitude=Math.Asin(Math.Max(-1,Math.Min(1,y/length)));double longitude=Math.Atan2(z,x);double angle=Math.Min(Math.PI,distance/radius);double northern=Math.Max(-Math.PI/2,latitude-angle),southern=Math.Min(Math.PI/2,latitude+angle);int startY=Math.Max(0,(int)Math.Floor((northern/Math.PI+0.5)*size)-1),endY=Math.Min(size-1,(int)Math.Ceiling((southern/Math.PI+0.5)*size)+1);bool polar=latitude-angle<=-Math.PI/2||latitude+angle>=Math.PI/2;double longitudeAngle=polar?Math.PI:Math.Asin(Math.Min(1,Math.Sin(angle)/Math.Cos(latitude)));int startX=(int)Math.Floor((longitude-longitudeAngle+Math.PI)/(2*Math.PI)*size)-1,endX=Math.Min(startX+size-1,(int)Math.Ceiling((longitude+longitudeAngle+Math.PI)/(2*Math.PI)*size)+1);return new MapRegion{StartX=polar?0:startX,EndX=polar?size-1:endX,StartY=startY,EndY=endY};}}
    /// <summary>
    /// Values of the General/PauseButton setting; Wanted decides how each one is shown.
    /// </summary>
    internal enum PauseButton { Always, Auto, Never }
}
