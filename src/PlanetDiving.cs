/*
 * Decides whether another plugin, found through BepInEx's chainloader, takes over diving. It
 * reflects on that plugin's static API type and accepts it only at ApiVersion 2 or later with a
 * parameterless bool ProvidesDiving getter. The getter is then cached as a delegate. Provided
 * resolves lazily once and calls the delegate on each read. A throwing call drops the delegate, so
 * later reads return false. Use installs a delegate directly, and Reset forces a fresh lookup on
 * the next read.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Reflection;

namespace ValheimUnified;

/// <summary>
/// Asks the PlanetPrototype mod, through its published API, whether it provides diving; when it does, Unified's own diving stays off.
/// </summary>
internal static class PlanetDiving
{
    internal const string Note = "Ныряние и дыхание предоставляет PlanetPrototype";

    private static Func<bool> flag;
    private static bool resolved;
    private static bool logged;

    // The ProvidesDiving getter of an API of version 2 or later, or null when the type does not keep that contract.
    internal static Func<bool> Contract(Type api)
    {
        if (api == null)
        {
            return null;
        }

        PropertyInfo version = api.GetProperty("ApiVersion", BindingFlags.Public | BindingFlags.Static);
        // A missing, non-int or older ApiVersion yields null, so Provided reports false. For
        // example, ApiVersion 1 is rejected.
        if (version == null || version.PropertyType != typeof(int) || (int)version.GetValue(null, null) < 2)
        {
            return null;
        }

        MethodInfo getter = api.GetProperty("ProvidesDiving", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
        if (getter == null || getter.ReturnType != typeof(bool) || getter.GetParameters().Length != 0)
        {
            return null;
        }

        // Binds the static getter with no target. The checks above ensure its signature fits
        // Func<bool>.
        return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
    }

    private static void Resolve()
    {
        // Set before the lookup, so a lookup that throws is not retried on every read. Only Reset
        // clears it.
        resolved = true;
        flag = null;
        try
        {
            if (Chainloader.PluginInfos.TryGetValue("local.valheim.planetprototype", out PluginInfo info) && info.Instance)
            {
                flag = Contract(info.Instance.GetType().Assembly.GetType("PlanetPrototype.PlanetApi"));
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Diving: PlanetApi.ProvidesDiving unreadable; ValheimUnified diving stays available: " + (e.InnerException ?? e).Message);
        }
    }

    internal static bool Provided
    {
        get
        {
            if (!resolved)
            {
                Resolve();
            }

            if (flag == null)
            {
                return false;
            }

            bool provides;
            try
            {
                provides = flag();
            }
            catch (Exception e)
            {
                flag = null;
                Plugin.Log.LogWarning("Diving: PlanetApi.ProvidesDiving failed; ValheimUnified diving stays available: " + (e.InnerException ?? e).Message);
                return false;
            }

            // Logs the takeover on its first true read only. Use clears this so a newly installed
            // delegate logs again, while Reset leaves it set.
            if (provides && !logged)
            {
                logged = true;
                Plugin.Log.LogInfo("Diving: PlanetPrototype provides diving (PlanetApi.ProvidesDiving); ValheimUnified diving, breath HUD and air loss are off.");
            }

            return provides;
        }
    }

    internal static void Use(Func<bool> contract)
    {
        flag = contract;
        resolved = true;
        logged = false;
    }

    internal static void Reset()
    {
        resolved = false;
        flag = null;
    }

    // The note naming the providing mod, or null while Unified's own diving is in use.
    internal static string Owner() => Provided ? Lang.L(Note) : null;
}
