using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>
    /// A stand that takes any item with the item's own model, and a despawn timer for dropped things,
    /// each with its own setting in the Items section.
    /// </summary>
    internal static class ItemTweaks
    {
        /// <summary>
        /// Both the Items module and its own setting must be on.
        /// </summary>
        internal static bool Stands =>
            Modules.Active("Items") && Settings.Get<bool>("Items", "AnyItemOnStands");

        /// <summary>
        /// Despawn time is over: a time is set, it has passed, and the item is outside a base or despawning
        /// inside one is allowed.
        /// </summary>
        internal static bool Expired(double age, float minutes, bool inBase, bool baseAllowed) =>
            minutes > 0 && age >= minutes * 60 && (baseAllowed || !inBase);

        /// <summary>
        /// An item despawns after the set time, unless a player is near, it lies in tar or it is a piece.
        /// </summary>
        internal static void Despawn(ItemDrop drop)
        {
            // Without a valid network object there is nothing to destroy.
            if (!drop.m_nview || !drop.m_nview.IsValid()) return;
            // Zero or fewer minutes turn despawning off; 10 minutes mean an age of at least 600
            // seconds.
            if (!Expired(drop.GetTimeSinceSpawned(), Settings.Get<float>("Items", "DespawnMinutes"),
                    drop.IsInsideBase(), Settings.Get<bool>("Items", "DespawnInBase"))) return;
            // An expired item still stays while a player is within 25 units, while it lies in tar
            // or while it is a piece; it is checked again on the next call.
            if (Player.IsPlayerInRange(drop.transform.position, 25f) || drop.InTar() || drop.IsPiece()) return;
            drop.m_nview.Destroy();
        }

        /// <summary>A stand with no restrictions of its own: no list of supported items and no guardian power.</summary>
        internal static bool Generic(ItemStand stand) =>
            stand && stand.m_supportedItems.Count == 0 && !stand.m_guardianPower;

        /// <summary>
        /// Models are kept by prefab name; empty holds names that gave no model, so Build is not
        /// run again for them.
        /// </summary>
        private static readonly Dictionary<string, GameObject> attach = new Dictionary<string, GameObject>();
        private static readonly HashSet<string> empty = new HashSet<string>();

        /// <summary>An item’s own model, built once and reused by the prefab name; null for one with no model.</summary>
        internal static GameObject Attach(GameObject item)
        {
            if (!item || !item.GetComponent<ItemDrop>() || empty.Contains(item.name)) return null;
            // A cached model that was destroyed reads as false and is built again.
            if (attach.TryGetValue(item.name, out var model) && model) return model;
            model = Build(item);
            // No usable renderer was found, so the empty copy is thrown away.
            if (model.transform.childCount == 0)
            {
                UnityEngine.Object.Destroy(model);
                empty.Add(item.name);
                return null;
            }
            attach[item.name] = model;
            return model;
        }

        /// <summary>
        /// The item’s renderers become children of a copy, with their own transforms relative to the root and
        /// their shared materials; of an item with LODs only the first level is taken.
        /// </summary>
        private static GameObject Build(GameObject item)
        {
            var model = new GameObject("VU_attach_" + item.name);
            model.transform.SetParent(CustomPrefabs.Holder(), false);
            model.transform.localScale = item.transform.localScale;
            var group = item.GetComponentInChildren<LODGroup>(true);
            var lods = group ? group.GetLODs() : null;
            // Renderers of the first LOD level; null when the item has no LODs.
            var best = lods != null && lods.Length > 0 ? new HashSet<Renderer>(lods[0].renderers) : null;
            var toRoot = item.transform.worldToLocalMatrix;
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled, inactive and particle renderers are left out.
                if (!renderer.enabled || !renderer.gameObject.activeSelf || renderer is ParticleSystemRenderer) continue;
                // Only renderers of a later LOD level are dropped; renderers outside every level
                // are kept.
                if (best != null && !best.Contains(renderer) && IsLod(lods, renderer)) continue;
                // A skinned mesh is drawn by a plain MeshRenderer, without its bones.
                Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh) continue;
                var piece = new GameObject(renderer.name);
                piece.transform.SetParent(model.transform, false);
                // Renderer space to item root space, so each piece keeps its place relative to the
                // root wherever the item lay; the position is the fourth column.
                var m = toRoot * renderer.transform.localToWorldMatrix;
                piece.transform.localPosition = m.GetColumn(3);
                piece.transform.localRotation = m.rotation;
                piece.transform.localScale = m.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
            return model;
        }

        private static bool IsLod(LOD[] lods, Renderer r)
        {
            foreach (var lod in lods)
                foreach (var renderer in lod.renderers)
                    if (renderer == r) return true;
            return false;
        }
    }

    /// <summary>The despawn timer, the stand model and the attach check of the Items section.</summary>
    [HarmonyPatch]
    internal static class ItemTweakHooks
    {
        /// <summary>
        /// Returning false replaces the game's timed destruction while the module is active, also
        /// after a fault; with the module off, the game's own runs.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
        private static bool Despawn(ItemDrop __instance)
        {
            if (!Modules.Active("Items")) return true;
            try { ItemTweaks.Despawn(__instance); }
            catch (Exception e) { Modules.Fault("Items", "Despawn", e); }
            return false;
        }

        /// <summary>
        /// A model the game already found is kept; only an empty result is filled.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetAttachPrefab))]
        private static void Model(GameObject item, ref GameObject __result)
        {
            if (__result || !ItemTweaks.Stands) return;
            try { __result = ItemTweaks.Attach(item); }
            catch (Exception e) { Modules.Fault("Items", "StandModel", e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
        private static void Attach(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only a stand the game refused, a generic one that does not mark the item
            // unsupported, and an item with a drop prefab are considered.
            if (__result || item == null || !item.m_dropPrefab || !ItemTweaks.Stands || !ItemTweaks.Generic(__instance) ||
                __instance.IsUnsupported(item)) return;
            // GetAttachPrefab passes through the Model postfix, so the item is allowed only when
            // the game or Attach yields a model.
            __result = ItemStand.GetAttachPrefab(item.m_dropPrefab);
        }
    }
}
