/*
 * Replaces the swimming equipment check in Humanoid.UpdateEquipment and EquipItem with a call to
 * Restricted. The transpiler looks for the IL form of "IsSwimming and not IsOnGround", where both
 * branches jump to one label. It swaps the IsSwimming call for a load of the item argument (or
 * null) followed by a call to Restricted. The test then becomes "Restricted and not IsOnGround".
 */
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using System.Reflection.Emit;using HarmonyLib;
namespace ValheimUnified{
 [HarmonyPatch]internal static class EquipmentHooks{
  static IEnumerable<MethodBase>TargetMethods(){yield return AccessTools.Method(typeof(Humanoid),"UpdateEquipment");yield return AccessTools.Method(typeof(Humanoid),"EquipItem");}
  /// <summary>
  /// Other characters, and an inactive module, keep the default (restricted while swimming). A null
  /// item means all four held slots are checked. If the check throws, Modules.Try falls back to
  /// true.
  /// </summary>
  internal static bool Restricted(Character c,ItemDrop.ItemData item){if(!c.IsSwimming())return false;if(!Modules.Active("SwimmingEquipment")||!(c is Player)||c!=Player.m_localPlayer)return true;return Modules.Try("SwimmingEquipment",()=>item!=null?!SwimOptions.EquipmentAllowed(item):new[]{((Humanoid)c).m_rightItem,((Humanoid)c).m_leftItem,((Humanoid)c).m_hiddenRightItem,((Humanoid)c).m_hiddenLeftItem}.Any(i=>i!=null&&!SwimOptions.EquipmentAllowed(i)),true);}
  static IEnumerable<CodeInstruction>Transpiler(IEnumerable<CodeInstruction>instructions,MethodBase __originalMethod){var c=instructions.ToList();int index=-1;for(int i=0;i+4<c.Count;i++){if(!c[i].Calls(AccessTools.Method(typeof(Character),"IsSwimming")))continue;if(c[i+1].opcode!=OpCodes.Brfalse&&c[i+1].opcode!=OpCodes.Brfalse_S)continue;if(c[i+2].opcode!=OpCodes.Ldarg_0||!c[i+3].Calls(AccessTools.Method(typeof(Character),"IsOnGround")))continue;if(c[i+4].opcode!=OpCodes.Brtrue&&c[i+4].opcode!=OpCodes.Brtrue_S)continue;if(c[i+1].operand is not Label a||c[i+4].operand is not Label b)continue;var ja=c.FindIndex(x=>x.labels.Contains(a));var jb=c.FindIndex(x=>x.labels.Contains(b));if(ja>=0&&ja==jb){index=i;break;}}
  // If the pattern is not found, the method keeps its unchanged IL and a fault is reported.
  if(index<0){Modules.Fault("SwimmingEquipment","ILPattern",new InvalidOperationException("Swimming equipment restriction pattern changed; original IL retained"),__originalMethod);return c;}
  // Moving the labels and blocks of the replaced call keeps jumps and exception regions that
  // target it valid.
  CodeInstruction loadItem=__originalMethod.Name=="EquipItem"?new CodeInstruction(OpCodes.Ldarg_1):new CodeInstruction(OpCodes.Ldnull);loadItem.labels.AddRange(c[index].labels);loadItem.blocks.AddRange(c[index].blocks);c[index]=loadItem;
  // The ldarg_0 already on the stack plus the new argument become Restricted's parameters.
  c.Insert(index+1,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(EquipmentHooks),"Restricted")));return c;}
}
}
