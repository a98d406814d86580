/*
 * Supplies item prefabs, creature prefabs, creature icons and an optional category string,
 * preferring static methods found by reflection in the AdminMenu plugin's assembly and falling
 * back to ObjectDB, ZNetScene and RaidPictures. Bind caches the looked-up methods per assembly
 * instance and rebinds only when a different assembly appears. Any binding or invocation error
 * goes through Fail, which disables the bridge for that assembly so later calls go straight to the
 * game registries.
 */
using System;
using System.Reflection;
using BepInEx;
using UnityEngine;
namespace ValheimUnified;

// Binds AdminMenu's catalog API by type and method name.
internal static class CatalogBridge
{
    static Assembly assembly;
    static MethodInfo items, creatures, icon, categoryMap;
    static bool failed;

    static bool Bind()
    {
        var info = AdminMenuPlugin.Find();
        if (info == null || !info.Instance) return false;
        var current = info.Instance.GetType().Assembly;
        // Same assembly as the last attempt: the cached methods are reused, and a failed assembly
        // is not retried until the plugin instance comes from a different assembly.
        if (current == assembly) return !failed;
        assembly = current;
        failed = false;
        try
        {
            var api = current.GetType("AdminMenu.ModCatalogApi", true);
            // ApiVersion must be a constant field equal to 1. If the field is missing, GetField
            // returns null and the call throws, which also ends in Fail.
            if ((int)api.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static).GetRawConstantValue() != 1)
                throw new InvalidOperationException("Unsupported catalog API");
            items = api.GetMethod("GetItemPrefabs", Type.EmptyTypes);
            creatures = api.GetMethod("GetCreaturePrefabs", Type.EmptyTypes);
            icon = api.GetMethod("GetCreatureIcon", new[] { typeof(string) });
            categoryMap = api.GetMethod("GetItemCategoryMap", Type.EmptyTypes);
            // The category map is optional, so a wrong signature drops only that method and keeps
            // the rest of the binding.
            if (categoryMap != null && (!categoryMap.IsStatic || categoryMap.ReturnType != typeof(string))) categoryMap = null;
            if (items == null || creatures == null || icon == null || items.ReturnType != typeof(GameObject[])
                || creatures.ReturnType != typeof(GameObject[]) || icon.ReturnType != typeof(Sprite)
                || !items.IsStatic || !creatures.IsStatic || !icon.IsStatic)
                throw new MissingMethodException("Catalog contract incomplete");
            return true;
        }
        catch (Exception ex) { Fail(ex); return false; }
    }

    static void Fail(Exception ex)
    {
        failed = true;
        // Invoke wraps provider exceptions in TargetInvocationException, so the inner message is
        // logged when there is one.
        Plugin.Log.LogWarning("AdminMenu catalog unavailable; using game registries: " + (ex.InnerException ?? ex).Message);
    }

    internal static GameObject[] Items()
    {
        // A null array from the provider becomes an empty array. A throwing provider disables the
        // bridge, and this same call then falls through to ObjectDB.
        if (Bind()) try { return (GameObject[])items.Invoke(null, null) ?? new GameObject[0]; } catch (Exception ex) { Fail(ex); }
        return ObjectDB.instance ? ObjectDB.instance.m_items.ToArray() : new GameObject[0];
    }

    // Category map from AdminMenu; null when the provider is absent or
    // does not offer it.
    internal static string CategoryMap()
    {
        // Both a missing method and a throwing provider yield null, so callers must handle null.
        if (Bind() && categoryMap != null) try { return (string)categoryMap.Invoke(null, null); } catch (Exception ex) { Fail(ex); }
        return null;
    }

    internal static GameObject[] Creatures()
    {
        if (Bind()) try { return (GameObject[])creatures.Invoke(null, null) ?? new GameObject[0]; } catch (Exception ex) { Fail(ex); }
        return ZNetScene.instance ? ZNetScene.instance.m_prefabs.ToArray() : new GameObject[0];
    }

    internal static Sprite CreatureIcon(GameObject prefab)
    {
        // Unity's overloaded check also treats destroyed prefabs as missing.
        if (!prefab) return null;
        // The provider looks icons up by prefab name. A null Sprite from it is returned as is,
        // without trying RaidPictures.
        if (Bind()) try { return (Sprite)icon.Invoke(null, new object[] { prefab.name }); } catch (Exception ex) { Fail(ex); }
        return RaidPictures.Get(prefab);
    }
}
