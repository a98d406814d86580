// Stand-in for the game Valheim's helper and world-state classes (Utils, StringExtensionMethods,
// Version, Game, GlobalKeys, ZoneSystem, World, WorldGenerator, EnvMan, ZInput, ZCursor,
// PlatformPrefs, ZDOVars), written from this plug-in's calls; not the real game.

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Utils
{
    static string saveDataPath = "";

    /// <summary>The prefab an object was made from: its name without "(Clone)" or a " (n)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return cut < 0 ? name : name.Substring(0, cut).TrimEnd(' ');
    }

    /// <summary>The first transform below (or at) `parent` with the given name, depth first.</summary>
    public static Transform FindChild(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (child.name == name) return child;
            var found = FindChild(child, name);
            if (found) return found;
        }
        return null;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The camera tagged MainCamera, else the first live camera.</summary>
    public static Camera GetMainCamera()
    {
        var cameras = UnityEngine.Object.FindObjectsOfType<Camera>();
        return cameras.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? cameras.FirstOrDefault();
    }

    public static void SetSaveDataPath(string path) => saveDataPath = path ?? "";
    /// <summary>Driver: the directory set by SetSaveDataPath.</summary>
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the characters that is the same in every process and run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}

/// <summary>The game's version: the plug-in targets 1.0.17.</summary>
public static class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(1, 0, 17);
}

public class Game
{
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
}

/// <summary>Only TeleportAll's value matters: the plug-in casts 35 to it.</summary>
public enum GlobalKeys
{
    NoBuildCost = 32,
    NoCraftCost = 33,
    NoUpgradeCost = 34,
    TeleportAll = 35,
}

/// <summary>
/// The world's zones: global keys (case does not matter), the vegetation table and a flat ground
/// at m_groundHeight.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    /// <summary>Height of the flat ground everywhere; a run may set it.</summary>
    public float m_groundHeight;
    readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
    /// <summary>Driver: sets a key, as the game does when it is earned.</summary>
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

/// <summary>The world file's data that the plug-in reads.</summary>
public class World
{
    public long m_uid;
    public List<string> m_startingGlobalKeys = new List<string>();
}

/// <summary>Made by ZNet for its world.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;

    public WorldGenerator(World world)
    {
        instance = this;
        m_world = world;
    }
}

/// <summary>
/// Days and nights from the network time: each day lasts m_dayLengthSec, daylight its first half
/// and night its second half. Days are numbered from 1. It rains while m_raining is set.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    /// <summary>A run sets it to make it rain.</summary>
    public bool m_raining;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    static double Seconds() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetDay() => (int)(Seconds() / Math.Max(1L, m_dayLengthSec)) + 1;

    public static bool IsDay()
    {
        double length = Math.Max(1L, instance.m_dayLengthSec);
        return Seconds() % length < length / 2;
    }

    public static bool IsNight() => !IsDay();
    /// <summary>The stand-in has no weather that darkens the day.</summary>
    public static bool IsDaylight() => IsDay();
    /// <summary>Rain (read by the stand-in's pieces and fires).</summary>
    public static bool IsWet() => instance && instance.m_raining;
}

/// <summary>
/// Named buttons bound to key paths like "&lt;Keyboard&gt;/leftShift"; GetButton reads the key
/// through Input. The plug-in adds buttons by reflection (m_buttons, AddButton), so those two are
/// not public.
/// </summary>
public class ZInput
{
    sealed class ButtonDef
    {
        internal string Path;
        internal KeyCode Key;
    }

    static ZInput s_instance;
    public static ZInput instance => s_instance ??= new ZInput();

    readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    ZInput()
    {
        AddButton("Run", "<Keyboard>/leftShift", false, true, true, 0f, 0f);
    }

    void AddButton(string name, string path, bool altKey, bool showHints, bool rebindable, float repeatDelay, float repeatInterval)
        => m_buttons[name] = new ButtonDef { Path = path, Key = KeyOf(path) };

    /// <summary>"&lt;Keyboard&gt;/a" is A, "/5" Alpha5, "/numpad5" Keypad5, "/leftShift" LeftShift.</summary>
    static KeyCode KeyOf(string path)
    {
        string key = path.Substring(path.LastIndexOf('/') + 1);
        if (key.Length == 1 && char.IsDigit(key[0])) return KeyCode.Alpha0 + (key[0] - '0');
        if (key.StartsWith("numpad") && key.Length == 7 && char.IsDigit(key[6])) return KeyCode.Keypad0 + (key[6] - '0');
        return Enum.TryParse(key, true, out KeyCode code) ? code : KeyCode.None;
    }

    public static bool GetButton(string name) => instance.m_buttons.TryGetValue(name, out var b) && Input.GetKey(b.Key);
    public static bool IsGamepadActive() => false;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static void Show() => Cursor.visible = true;
}

/// <summary>The game's saved preferences.</summary>
public static class PlatformPrefs
{
    static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    public static string GetString(string key, string defaultValue = "") => strings.TryGetValue(key, out var value) ? value : defaultValue;
    /// <summary>Driver: sets a preference, e.g. "language".</summary>
    public static void SetString(string key, string value) => strings[key] = value;
}

/// <summary>The ZDO keys the plug-in reads, as hashes of their names.</summary>
public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "tamedName".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_leftItem = "leftItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "rightBackItem".GetStableHashCode();
    public static readonly int s_leftBackItem = "leftBackItem".GetStableHashCode();
    public static readonly int s_helmetItem = "helmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "chestItem".GetStableHashCode();
    public static readonly int s_legItem = "legItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "shoulderItem".GetStableHashCode();
    public static readonly int s_utilityItem = "utilityItem".GetStableHashCode();
    public static readonly int s_trinketItem = "trinketItem".GetStableHashCode();
    public static readonly int s_rightItemQuality = "rightItemQuality".GetStableHashCode();
    public static readonly int s_leftItemQuality = "leftItemQuality".GetStableHashCode();
    public static readonly int s_rightBackItemQuality = "rightBackItemQuality".GetStableHashCode();
    public static readonly int s_leftBackItemQuality = "leftBackItemQuality".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "shoulderItemQuality".GetStableHashCode();
}
