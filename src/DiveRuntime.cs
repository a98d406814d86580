/*
 * Lets the local player dive below the normal swim depth by adding an extra offset on top of the
 * swim depth recorded when diving starts. Tick reads the descend and ascend keys and the stamina
 * state each frame, and Step turns that into a clamped offset. Reset puts the recorded depth back.
 * DiveHooks keeps the game treating a submerged player as swimming, and it clears the dive before
 * a teleport.
 */
using UnityEngine;using HarmonyLib;
namespace ValheimUnified{
 internal static class Water{
  /// <summary>
  /// The player whose swim depth was recorded, that depth, and the extra offset added below it.
  /// </summary>
  static Player player;static float baseline,extra;
  internal static bool Submerged(Player p){return p==player&&extra>.1f&&DivingSpace.Read(p).Water;}
  internal static void Reset(){Breath.Reset();if(player)player.m_swimDepth=baseline;player=null;extra=0;}
  /// <summary>
  /// With no stamina the delta is forced to -1, so the player rises even while holding descend. If
  /// equipment forbids diving, an existing dive can only rise.
  /// </summary>
  internal static void Tick(){var p=Player.m_localPlayer;if(!Util.Local(p)||!Settings.Enabled("Diving")){Reset();return;}if(!EquipmentBindings.Allowed(p,"Diving")){if(p==player&&extra>0)Step(p,-1,Time.deltaTime);Breath.Tick(p,Time.deltaTime,false);return;}float delta=0;bool input=Util.InputAllowed();if(input&&Input.GetKey(Settings.Key("Diving","DescendKey"))&&p.HaveStamina())delta++;if(input&&Input.GetKey(Settings.Key("Diving","AscendKey")))delta--;if(!p.HaveStamina())delta=-1;Step(p,delta,Time.deltaTime);Breath.Tick(p,Time.deltaTime,true);}
  /// <summary>
  /// Example: baseline 1.5 and MaxDepth 10 cap extra at 8.5, and the ground clearance limit can
  /// lower it further. Stamina is used only while extra exceeds 0.1.
  /// </summary>
  internal static void Step(Player p,float delta,float dt){if(p!=player){Reset();player=p;baseline=p.m_swimDepth;}var f=DivingSpace.Read(p);if(!f.Water||((!p.IsSwimming()&&extra<=0)||(p.IsOnGround()&&extra<=0))){extra=0;p.m_swimDepth=baseline;return;}extra=Mathf.Clamp(extra+delta*Settings.Get<float>("Diving","VerticalSpeed")*dt,0,Mathf.Max(0,Settings.Get<float>("Diving","MaxDepth")-baseline));float ground=ZoneSystem.instance?DivingSpace.GroundHeight(f.Radial,p.transform.position,ZoneSystem.instance.GetGroundHeight(p.transform.position)):f.Height;float limit=DivingSpace.ExtraLimit(f.Level,ground,Settings.Get<float>("Diving","BottomClearance"),baseline);extra=Mathf.Min(extra,Mathf.Max(0,limit));p.m_swimDepth=baseline+extra;if(extra>.1f)p.UseStamina(Settings.Get<float>("Diving","StaminaPerSecond")*dt);}
 }
 [HarmonyPatch]internal static class DiveHooks{
  [HarmonyPostfix][HarmonyPatch(typeof(Character),"InLiquidSwimDepth",new System.Type[]{})]static void KeepSwim(Character __instance,ref bool __result){if(Modules.Active("Diving")&&__instance is Player p&&Water.Submerged(p))__result=true;}
  [HarmonyPrefix][HarmonyPatch(typeof(Player),"TeleportTo")]static void Teleport(Player __instance){if(__instance==Player.m_localPlayer)Modules.Run("Diving",Water.Reset);}
 }
}
