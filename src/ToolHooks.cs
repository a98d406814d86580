/*
 * Applies per-tool flags for the local player. For stamina, the right-hand item's attack stamina
 * is zeroed during UpdatePlacement and restored in a finalizer, and GetBuildStamina returns 0. For
 * dust, PlacePiece and Repair push a per-thread flag and their finalizers pop it. While the top
 * flag is true, EffectList.Create runs with vfx prefabs that match configured tokens removed, and
 * the finalizer restores the full array.
 */
using System;using System.Collections.Generic;using System.Linq;using UnityEngine;using HarmonyLib;
namespace ValheimUnified{
 [HarmonyPatch]internal static class StaminaHooks{
  internal sealed class State{internal Attack Attack;internal float Value;}
  /// <summary>
  /// The state goes into a local because a lambda cannot assign an out parameter. It stays null
  /// when the flag is off or no attack exists, and then nothing is restored.
  /// </summary>
  [HarmonyPrefix][HarmonyPatch(typeof(Player),"UpdatePlacement")]static void Before(Player __instance,out State __state){__state=null;if(!Modules.Active("ToolStamina")||!Util.Local(__instance))return;State state=null;Modules.Run("ToolStamina",()=>{if(!Util.ToolFlag("Stamina",__instance))return;Attack attack=__instance.GetRightItem()?.m_shared.m_attack;if(attack==null)return;state=new State{Attack=attack,Value=attack.m_attackStamina};attack.m_attackStamina=0;});__state=state;}
  /// <summary>
  /// The finalizer runs even if UpdatePlacement throws, so the stamina value is always put back.
  /// The exception is passed on unchanged.
  /// </summary>
  [HarmonyFinalizer][HarmonyPatch(typeof(Player),"UpdatePlacement")]static Exception After(Exception __exception,State __state){if(__state!=null)__state.Attack.m_attackStamina=__state.Value;return __exception;}
  [HarmonyPostfix][HarmonyPatch(typeof(Player),"GetBuildStamina")]static void Cost(Player __instance,ref float __result){if(Modules.Try("ToolStamina",()=>Util.Local(__instance)&&Util.ToolFlag("Stamina",__instance),false))__result=0;}
 }
 [HarmonyPatch]internal static class DustHooks{
  /// <summary>
  /// A stack lets nested PlacePiece or Repair calls each pop only their own flag. ThreadStatic
  /// keeps the scopes of different threads apart.
  /// </summary>
  [ThreadStatic]static Stack<bool> scopes;internal static bool InScope=>scopes!=null&&scopes.Count>0&&scopes.Peek();
  /// <summary>
  /// Each call pushes a flag, false when the check fails or throws, so every finalizer has one flag
  /// to pop.
  /// </summary>
  internal static void Begin(Player p){if(scopes==null)scopes=new Stack<bool>();scopes.Push(Modules.Try("ToolDust",()=>Util.Local(p)&&Util.ToolFlag("Dust",p),false));}
  internal static Exception End(Exception ex){if(scopes!=null&&scopes.Count>0)scopes.Pop();return ex;}
  [HarmonyPrefix][HarmonyPatch(typeof(Player),"PlacePiece")]static void PlaceBegin(Player __instance){Begin(__instance);}
  [HarmonyPrefix][HarmonyPatch(typeof(Player),"Repair")]static void RepairBegin(Player __instance){Begin(__instance);}
  [HarmonyFinalizer][HarmonyPatch(typeof(Player),"PlacePiece")]static Exception PlaceEnd(Exception __exception){return End(__exception);}
  [HarmonyFinalizer][HarmonyPatch(typeof(Player),"Repair")]static Exception RepairEnd(Exception __exception){return End(__exception);}
  /// <summary>
  /// A prefab is removed only if its name starts with "vfx" and contains a non-blank trimmed token.
  /// With tokens " dust," a prefab named vfx_dust_a is dropped while sfx_dust is kept. The filtered
  /// array is installed only if Modules.Run reports success.
  /// </summary>
  [HarmonyPrefix][HarmonyPatch(typeof(EffectList),"Create")]static void Filter(EffectList __instance,out EffectList.EffectData[] __state){__state=null;if(!InScope||!Modules.Active("ToolDust"))return;var original=__instance.m_effectPrefabs;EffectList.EffectData[] filtered=null;if(Modules.Run("ToolDust",()=>{var tokens=Settings.Get<string>("Tools","DustPrefabTokens").Split(',');filtered=original.Where(e=>!(e.m_prefab&&e.m_prefab.name.StartsWith("vfx",StringComparison.OrdinalIgnoreCase)&&tokens.Any(t=>t.Trim().Length>0&&e.m_prefab.name.IndexOf(t.Trim(),StringComparison.OrdinalIgnoreCase)>=0))).ToArray();})){__state=original;__instance.m_effectPrefabs=filtered;}}
  /// <summary>
  /// Puts the original effect array back even when Create throws.
  /// </summary>
  [HarmonyFinalizer][HarmonyPatch(typeof(EffectList),"Create")]static Exception Restore(EffectList __instance,EffectList.EffectData[] __state,Exception __exception){if(__state!=null)__instance.m_effectPrefabs=__state;return __exception;}
 }
}
