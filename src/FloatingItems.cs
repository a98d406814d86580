/*
 * Makes dropped items float by adding the game's Floating component to them. Each addition is
 * recorded along with the item's original centre of mass so it can be undone. Items are picked up
 * on Awake and by a scan every two seconds. Each scan drops destroyed or newly excluded entries
 * and refreshes the water offset. Reset removes every added component.
 */
using System.Collections.Generic;using UnityEngine;using HarmonyLib;
namespace ValheimUnified{
 internal static class Buoyancy{
  internal sealed class Added{internal ItemDrop Item;internal Floating Float;internal Rigidbody Body;internal Vector3 Center;}
  static readonly List<Added> added=new List<Added>();static float next;static bool wasEnabled;
  internal static void Reset(){foreach(var a in added){if(a.Float)Object.Destroy(a.Float);if(a.Body)a.Body.centerOfMass=a.Center;}added.Clear();wasEnabled=false;}
  /// <summary>
  /// Fish and characters are skipped.
  /// </summary>
  internal static bool OwnWaterMovement(ItemDrop item){return item.GetComponentInParent<Fish>()||item.GetComponentInChildren<Fish>()||item.GetComponentInParent<Character>();}
  /// <summary>
  /// Items that already have Floating, lack a valid ZNetView, a Rigidbody or a collider are not
  /// recorded, so Reset never touches them. A centre of mass below -1 (for example y=-2) is moved
  /// to y=0.
  /// </summary>
  internal static void Add(ItemDrop item){if(!item||OwnWaterMovement(item)||!item.GetComponent<ZNetView>()||!item.GetComponent<ZNetView>().IsValid()||item.GetComponent<Floating>()||Settings.InList(Utils.GetPrefabName(item.gameObject),Settings.Get<string>("FloatingItems","ExcludedPrefabs")))return;var rb=item.GetComponent<Rigidbody>();if(!rb||!item.GetComponentInChildren<Collider>())return;var a=new Added{Item=item,Body=rb,Center=rb.centerOfMass};var c=a.Center;if(c.y<-1){c.y=0;rb.centerOfMass=c;}a.Float=item.gameObject.AddComponent<Floating>();a.Float.m_waterLevelOffset=Settings.Get<float>("FloatingItems","WaterOffset");added.Add(a);}
  /// <summary>
  /// wasEnabled makes Reset run once when the module turns off, rather than on every frame.
  /// </summary>
  internal static void Tick(){if(!Modules.Active("FloatingItems")){if(wasEnabled)Reset();return;}if(Time.time<next)return;next=Time.time+2;wasEnabled=true;added.RemoveAll(a=>!a.Item);foreach(var a in added.ToArray())if(OwnWaterMovement(a.Item)||Settings.InList(Utils.GetPrefabName(a.Item.gameObject),Settings.Get<string>("FloatingItems","ExcludedPrefabs"))){if(a.Float)Object.Destroy(a.Float);if(a.Body)a.Body.centerOfMass=a.Center;added.Remove(a);}else if(a.Float)a.Float.m_waterLevelOffset=Settings.Get<float>("FloatingItems","WaterOffset");foreach(var item in ItemDrop.s_instances.ToArray())Add(item);}
 }
 [HarmonyPatch(typeof(ItemDrop),"Awake")]internal static class FloatHooks{static void Postfix(ItemDrop __instance){Modules.Run("FloatingItems",()=>Buoyancy.Add(__instance));}}
}
