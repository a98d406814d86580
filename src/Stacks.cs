/*
 * Works out item stack limits and merges partial stacks, and builds the lists of surfaces and
 * effects offered for surface rules. Stacks.Limit asks the registered providers for a stack limit,
 * and Merged uses it to fill stacks in grid order and delete the emptied ones from the inventory.
 * SurfaceCatalog.Refresh rebuilds its two shared lists from the live ObjectDB, the terrain
 * material and the scene's build pieces. It does this at most every five seconds unless the
 * ObjectDB instance has changed. UsesArgument scans a status effect's SetLevel bytecode to decide
 * which rule fields that effect can use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using GuiFramework.Utils;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValheimUnified;

/// <summary>
/// Stack limits come from registered providers. They are asked in turn until one returns a positive
/// limit; a provider that throws is removed. Without an answer the item's own maximum stack size is used.
/// </summary>
internal static class Stacks
{
    /// <summary>
    /// Keyed by provider id, so registering the same id again replaces the earlier function; a key
    /// is deleted when its function throws.
    /// </summary>
    internal static readonly Dictionary<string, Func<Inventory, ItemDrop.ItemData, int>> Providers = [];
    /// <summary>
    /// Failing ids are collected here and removed after the loop, because removing entries from a
    /// Dictionary while enumerating it throws.
    /// </summary>
    private static readonly List<string> broken = [];

    internal static int Limit(Inventory inventory, ItemDrop.ItemData item)
    {
        // Clamped to at least 1, so an item whose maximum stack size is 0 or negative still counts
        // as stackable by one.
        var baseline = Math.Max(1, item.m_shared.m_maxStackSize);
        if (Providers.Count == 0 || inventory == null) return baseline;
        var provided = 0;
        broken.Clear();
        foreach (var provider in Providers)
            try
            {
                var value = provider.Value(inventory, item);
                // Zero or negative means the provider has no answer, and the next provider is
                // asked.
                if (value > 0) { provided = value; break; }
            }
            catch (Exception exception)
            {
                broken.Add(provider.Key);
                Plugin.Log.LogWarning($"Stack limit of {provider.Key} not readable, ignored: {exception.Message}");
            }
        foreach (var id in broken) Providers.Remove(id);
        broken.Clear();
        return provided > 0 ? provided : baseline;
    }

    /// <summary>
    /// Greedy forward fill: each stack takes from later matching stacks until it is full. With
    /// limit 50 and stacks 30, 40, 20, the first becomes 50 and the second 20; then the second
    /// takes the third's 20, giving 50, 40, 0. The caller must delete the returned emptied items.
    /// </summary>
    internal static HashSet<ItemDrop.ItemData> Merge(IList<ItemDrop.ItemData> items, Func<ItemDrop.ItemData, int> limit)
    {
        var removed = new HashSet<ItemDrop.ItemData>();
        for (var i = 0; i < items.Count; i++)
        {
            var target = items[i];
            // Stacks drained earlier in this pass are skipped, so they never receive items again.
            if (target == null || target.m_stack <= 0 || removed.Contains(target)) continue;
            var maximum = limit(target);
            // Items that cannot stack (limit 1 or less) and stacks already at or above the limit
            // are left untouched.
            if (maximum <= 1 || target.m_stack >= maximum) continue;
            for (var j = i + 1; j < items.Count && target.m_stack < maximum; j++)
            {
                var source = items[j];
                // Only items that ExactInventory.Same accepts as matching the target are drawn
                // from.
                if (source == null || source == target || source.m_stack <= 0 || removed.Contains(source) || !ExactInventory.Same(target, source)) continue;
                // Moves either the target's free room or everything the source has, whichever is
                // smaller.
                var moved = Math.Min(maximum - target.m_stack, source.m_stack);
                target.m_stack += moved;
                source.m_stack -= moved;
                if (source.m_stack == 0) removed.Add(source);
            }
        }

        return removed;
    }

    /// <summary>
    /// Sorting by row and then by column makes stacks nearer the top-left fill first. changed
    /// reports whether any count moved, even when no stack was emptied.
    /// </summary>
    internal static List<ItemDrop.ItemData> Merged(Inventory inventory, IEnumerable<ItemDrop.ItemData> rows, out bool changed)
    {
        var list = new List<ItemDrop.ItemData>(rows);
        list.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        // Counts are recorded first, because a partial move changes counts without emptying any
        // stack.
        var before = new int[list.Count];
        for (var i = 0; i < list.Count; i++) before[i] = list[i].m_stack;
        var removed = Merge(list, i => Limit(inventory, i));
        changed = removed.Count > 0;
        for (var i = 0; !changed && i < list.Count; i++) changed = list[i].m_stack != before[i];
        if (removed.Count > 0)
        {
            // Emptied items are removed both from the inventory's own list and from the returned
            // list, so callers see only live stacks.
            inventory.m_inventory.RemoveAll(removed.Contains);
            list.RemoveAll(removed.Contains);
        }
        return list;
    }
}

/// <summary>
/// A new rule gets a fresh 32-digit hex id and defaults to a 40 RunSpeed effect on the Mountain
/// biome. Surface and Effect hold ids in the format SurfaceCatalog builds.
/// </summary>
internal sealed class SurfaceRule
{
    public string Id = Guid.NewGuid().ToString("N");
    public string Surface = "Biome:Mountain";
    public string Effect = "RunSpeed";
    public bool Enabled = true;
    public float Value = 40f;
    public int Level = 1;
    public float SkillPower;
}

internal sealed class SurfaceChoice { internal string Id; internal string Name; internal Texture Texture; }
/// <summary>
/// Value, Level and SkillPower tell which numeric fields of a SurfaceRule the effect reads.
/// </summary>
internal sealed class EffectChoice { internal string Id; internal string Name; internal bool Value; internal bool Level; internal bool SkillPower; }

/// <summary>All selectable surfaces: road paints, built floors, ground biomes, and every build-piece material in the current game.</summary>
internal static class SurfaceCatalog
{
    internal static readonly List<SurfaceChoice> Surfaces = [];
    internal static readonly List<EffectChoice> Effects = [];
    private static ObjectDB db;
    private static float next;

    /// <summary>
    /// Strips the " (Instance)" suffix so instanced and shared copies of a material share one key;
    /// null becomes an empty name.
    /// </summary>
    internal static string Clean(string name) => (name ?? "").Replace(" (Instance)", "");

    internal static void Refresh()
    {
        // A different ObjectDB instance forces an immediate rebuild even inside the five-second
        // window.
        if (Time.unscaledTime < next && db == ObjectDB.instance) return;
        next = Time.unscaledTime + 5f;
        db = ObjectDB.instance;
        Surfaces.Clear();
        Effects.Clear();
        Surfaces.Add(new() { Id = "Paint:Cleared", Name = Lang.L("Утоптанная дорога") });
        Surfaces.Add(new() { Id = "Paint:Paved", Name = Lang.L("Мощёная дорога") });
        Surfaces.Add(new() { Id = "Paint:Cultivated", Name = Lang.L("Культивированная земля") });
        Surfaces.Add(new() { Id = "BuiltFloor", Name = Lang.L("Строительные полы") });
        // Biome textures come from the terrain under the local player, or at the world origin when
        // there is no player.
        var heightmap = Heightmap.FindHeightmap(Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        var biomeMaterial = heightmap ? heightmap.m_material : null;
        foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
        {
            switch (biome)
            {
                case Heightmap.Biome.None:
                // None and these two cast values are skipped and get no catalogue entry.
                case (Heightmap.Biome)895:
                case (Heightmap.Biome)639:
                    continue;
            }
            Texture texture = null;
            if (biomeMaterial)
                foreach (var property in biomeMaterial.GetTexturePropertyNames())
                {
                    // Takes the first texture property whose name contains the biome name
                    // (ignoring case) and holds a non-null texture.
                    if (property.IndexOf(biome.ToString(), StringComparison.OrdinalIgnoreCase) < 0) continue;
                    texture = biomeMaterial.GetTexture(property);
                    if (texture) break;
                }
            Surfaces.Add(new() { Id = "Biome:" + biome, Name = Lang.L("Ландшафт: ") + BiomeName(biome.ToString()), Texture = texture });
        }
        var materials = new Dictionary<string, Material>();
        // Added first, so the terrain material keeps its name when a build piece has a material
        // with the same cleaned name.
        if (biomeMaterial) materials[Clean(biomeMaterial.name)] = biomeMaterial;
        // Only build pieces with a collider contribute their materials to the settings catalogue.
        if (ZNetScene.instance)
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab || !prefab.GetComponent<Piece>() || !prefab.GetComponentInChildren<Collider>()) continue;
                // Inactive child renderers are included too.
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                        if (material && !materials.ContainsKey(Clean(material.name))) materials[Clean(material.name)] = material;
            }
        foreach (var item in materials.OrderBy(x => x.Key))
        {
            var properties = item.Value.GetTexturePropertyNames();
            // Prefers _MainTex, then _BaseMap, then any texture property; a material with none
            // gets no preview.
            var property = (properties.FirstOrDefault(p => p == "_MainTex") ?? properties.FirstOrDefault(p => p == "_BaseMap") ?? properties.FirstOrDefault());
            Surfaces.Add(new() { Id = "Material:" + item.Key, Name = Lang.L("Материал: ") + item.Key, Texture = property == null ? null : item.Value.GetTexture(property) });
        }
        Effects.Add(new() { Id = "RunSpeed", Name = Lang.L("Скорость бега / хода, %"), Value = true });
        Effects.Add(new() { Id = "Comfort", Name = Lang.L("Минимальный комфорт, уровень"), Value = true });
        if (db)
            foreach (var effect in db.m_StatusEffects.Where(e => e).OrderBy(e => e.name))
            {
                // SetLevel(int, float) is an instance method, so IL argument 1 is the level and
                // argument 2 is the float.
                var method = effect.GetType().GetMethod("SetLevel", new[] { typeof(int), typeof(float) });
                Effects.Add(new() { Id = "Status:" + effect.name, Name = Lang.Game(effect.m_name), Level = UsesArgument(method, 1), SkillPower = UsesArgument(method, 2) });
            }
    }

    /// <summary>
    /// Biome names not listed here are shown as their enum name.
    /// </summary>
    private static string BiomeName(string name) => name switch
    {
        "Meadows" => Lang.L("Луга"), "BlackForest" => Lang.L("Чёрный лес"), "Swamp" => Lang.L("Болото"), "Mountain" => Lang.L("Горы"),
        "Plains" => Lang.L("Равнины"), "Mistlands" => Lang.L("Туманные земли"), "AshLands" => Lang.L("Пепельные земли"), "DeepNorth" => Lang.L("Крайний Север"), "Ocean" => Lang.L("Океан"), _ => name
    };

    /// <summary>
    /// Maps each opcode's numeric value to its OpCode. Two-byte opcodes appear as 0xFExx once cast
    /// to ushort, and duplicate values keep their first field.
    /// </summary>
    private static readonly Dictionary<ushort, System.Reflection.Emit.OpCode> opcodes = typeof(System.Reflection.Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(System.Reflection.Emit.OpCode)).Select(f => (System.Reflection.Emit.OpCode)f.GetValue(null)).GroupBy(o => (ushort)o.Value).ToDictionary(g => g.Key, g => g.First());

    internal static bool UsesArgument(MethodInfo method, int argument)
    {
        // A method declared on StatusEffect itself is the base version and is treated as using
        // neither argument.
        if (method == null || method.DeclaringType == typeof(StatusEffect)) return false;
        byte[] il;
        try { il = method.GetMethodBody()?.GetILAsByteArray(); }
        catch { return false; }
        if (il == null) return false;
        for (var offset = 0; offset < il.Length;)
        {
            ushort value = il[offset++];
            // 0xFE is the prefix of two-byte opcodes, so the next byte is combined with it.
            if (value == 0xfe)
            {
                if (offset >= il.Length) return false;
                value = (ushort)(0xfe00 | il[offset++]);
            }
            // An unknown opcode leaves the operand size unknown, so the scan gives up and answers
            // false.
            if (!opcodes.TryGetValue(value, out var code)) return false;
            if ((argument == 1 && code == System.Reflection.Emit.OpCodes.Ldarg_1) || (argument == 2 && code == System.Reflection.Emit.OpCodes.Ldarg_2)) return true;
            // Short forms carry the argument index in a single byte right after the opcode.
            if ((code == System.Reflection.Emit.OpCodes.Ldarg_S || code == System.Reflection.Emit.OpCodes.Ldarga_S) && offset < il.Length && il[offset] == argument) return true;
            // Long forms carry the index as a 16-bit little-endian value.
            if ((code == System.Reflection.Emit.OpCodes.Ldarg || code == System.Reflection.Emit.OpCodes.Ldarga) && offset + 1 < il.Length && BitConverter.ToUInt16(il, offset) == argument) return true;
            // Skips the operand. A switch holds a 4-byte count plus 4 bytes per target, so 3
            // targets take 16 bytes; a truncated switch ends the scan. All other operand kinds
            // take 4 bytes.
            var size = code.OperandType switch { System.Reflection.Emit.OperandType.InlineNone => 0, System.Reflection.Emit.OperandType.ShortInlineBrTarget or System.Reflection.Emit.OperandType.ShortInlineI or System.Reflection.Emit.OperandType.ShortInlineVar => 1, System.Reflection.Emit.OperandType.InlineVar => 2, System.Reflection.Emit.OperandType.InlineI8 or System.Reflection.Emit.OperandType.InlineR => 8, System.Reflection.Emit.OperandType.InlineSwitch => offset + 4 > il.Length ? il.Length : 4 + 4 * BitConverter.ToInt32(il, offset), _ => 4 };
            offset += size;
        }
        return false;
    }
}

internal sealed class SurfaceRow
{
    public string Surface = "";
    public float Speed;
    public float Stamina;
    public float Regen;
    public float Jump;
    public float Carry;
    public float Cart;
}
