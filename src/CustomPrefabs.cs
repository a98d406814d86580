/*
 * Creates runtime prefabs lazily, keyed by the stable hash of their name, and registers them with
 * the current ZNetScene. Each time Prepare sees a new scene it clears the makers and raises
 * Declare so handlers can add makers through Define, then re-registers every prefab already built.
 * Resolve builds a prefab on first request and caches it in made. The Harmony postfixes send
 * GetPrefab(int) and HasPrefab misses into Resolve, so an unknown custom name is built on demand.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace ValheimUnified
{
    internal static class CustomPrefabs
    {
        internal static event Action Declare;
        /// <summary>
        /// Keyed by GetStableHashCode of the name; made survives scene changes and is re-registered
        /// by Prepare.
        /// </summary>
        private static readonly Dictionary<int, Func<GameObject>> makers = new Dictionary<int, Func<GameObject>>();
        private static readonly Dictionary<int, GameObject> made = new Dictionary<int, GameObject>();
        private static GameObject holder;
        private static ZNetScene scene;
        private static bool declaring;
        private static float redeclare;

        /// <summary>
        /// The holder is inactive and kept across scene loads, so clones parented under it stay
        /// inactive and do not run Awake.
        /// </summary>
        internal static Transform Holder()
        {
            if (!holder)
            {
                holder = new GameObject("VU prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }
        internal static GameObject Clone(GameObject source, string name)
        {
            GameObject go = UnityEngine.Object.Instantiate(source, Holder(), false);
            go.name = name;
            return go;
        }
        internal static void Define(string name, Func<GameObject> make)
        {
            // A later Define with the same name replaces the earlier maker.
            makers[StringExtensionMethods.GetStableHashCode(name)] = make;
        }
        internal static bool Known(int hash)
        {
            Prepare();
            return makers.ContainsKey(hash);
        }
        internal static GameObject Get(string name)
        {
            return Resolve(StringExtensionMethods.GetStableHashCode(name));
        }

        private static void Prepare()
        {
            ZNetScene current = ZNetScene.instance;
            // Runs once per scene instance; declaring blocks re-entry from handlers that call
            // Known or Resolve, and finally clears it even if a handler throws.
            if (!current || current == scene || declaring) return;
            scene = current;
            declaring = true;
            try { makers.Clear(); Declare?.Invoke(); }
            finally { declaring = false; }
            foreach (KeyValuePair<int, GameObject> item in made)
                if (item.Value) Register(item.Value);
        }
        internal static GameObject Resolve(int hash)
        {
            Prepare();
            GameObject go;
            if (made.TryGetValue(hash, out go) && go)
            {
                Register(go);
                return go;
            }
            Func<GameObject> make;
            // An unknown hash forces a full redeclare at most once every 10 seconds of real time,
            // by clearing scene so Prepare runs again.
            if (!makers.TryGetValue(hash, out make))
            {
                if (Time.realtimeSinceStartup < redeclare || declaring) return null;
                redeclare = Time.realtimeSinceStartup + 10;
                scene = null;
                Prepare();
                if (!makers.TryGetValue(hash, out make)) return null;
            }
            try { go = make(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Custom prefab " + hash + " not created: " + ex.Message);
                // A throwing maker is removed and not retried until the next declare; a null
                // result is not cached and is retried on the next call.
                makers.Remove(hash);
                return null;
            }
            if (!go) return null;
            made[hash] = go;
            Register(go);
            return go;
        }
        private static void Register(GameObject go)
        {
            ZNetScene current = ZNetScene.instance;
            if (!current) return;
            int hash = StringExtensionMethods.GetStableHashCode(go.name);
            // An existing prefab with the same hash wins, and nothing is added twice to m_prefabs.
            if (current.m_namedPrefabs.ContainsKey(hash)) return;
            current.m_namedPrefabs[hash] = go;
            current.m_prefabs.Add(go);
        }
        internal static void SceneReady()
        {
            scene = null;
            Prepare();
        }
    }

    [HarmonyPatch]
    internal static class CustomPrefabHooks
    {
        /// <summary>
        /// Priority.Last places this postfix after other Awake postfixes before makers are
        /// declared.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last),
         HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void Awake()
        {
            Modules.Run("CustomPrefabs", CustomPrefabs.SceneReady);
        }
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "GetPrefab", new[] { typeof(int) })]
        private static void Lookup(int hash, ref GameObject __result)
        {
            // Only acts when the game's own lookup found nothing and the module is active.
            if (__result || !Modules.Active("CustomPrefabs")) return;
            try { __result = CustomPrefabs.Resolve(hash); }
            catch (Exception ex) { Modules.Fault("CustomPrefabs", "Lookup", ex); }
        }
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "HasPrefab")]
        private static void Has(int hash, ref bool __result)
        {
            if (__result || !Modules.Active("CustomPrefabs")) return;
            // Known refreshes and checks the maker first; the built object converts to bool
            // through Unity's existence check.
            try { __result = CustomPrefabs.Known(hash) && CustomPrefabs.Resolve(hash); }
            catch (Exception ex) { Modules.Fault("CustomPrefabs", "Lookup", ex); }
        }
    }
}
