// Stand-in for the game Valheim's creature parts (Tameable, MonsterAI, CharacterDrop) and drop
// tables (DropTable), written from this plug-in's calls; not the real game. None of these
// declares a DropTable field itself (DropTable is the world objects' field type).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A creature that can be tamed: fed while calm it tames after m_tamingTime seconds.</summary>
public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;

    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;

    float lastFed = float.NegativeInfinity;
    float tamingLeft;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        tamingLeft = m_tamingTime;
    }

    public bool IsTamed() => m_character && m_character.IsTamed();
    public bool IsHungry() => Time.time - lastFed > m_fedDuration;

    /// <summary>The name given to the tame (kept in the ZDO).</summary>
    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";

    public void OnConsumedItem(ItemDrop item) => lastFed = Time.time;

    /// <summary>Makes the creature tame (on the owner of its ZDO).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || IsTamed()) return;
        m_character.SetTamed(true);
        if (m_monsterAI) m_monsterAI.SetAlerted(false);
    }

    public void Update()
    {
        if (IsTamed() || IsHungry() || !m_character || m_character.IsDead() || m_monsterAI && m_monsterAI.IsAlerted()) return;
        tamingLeft -= Time.deltaTime;
        if (tamingLeft <= 0f) Tame();
    }
}

/// <summary>A creature's mind, as far as the plug-in asks: alertness, food it eats and whom it follows.</summary>
public class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public Animator m_animator;
    public Character m_character;

    GameObject follow;
    bool alerted;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_animator = GetComponentInChildren<Animator>() ?? gameObject.AddComponent<Animator>();
    }

    public bool IsAlerted() => alerted;
    public void SetAlerted(bool alert) => alerted = alert;
    public GameObject GetFollowTarget() => follow;
    public void SetFollowTarget(GameObject go) => follow = go;

    /// <summary>Walks towards the followed object until within 3 m.</summary>
    public void Update()
    {
        if (!m_character) return;
        if (!follow)
        {
            m_character.SetMoveDir(Vector3.zero);
            return;
        }
        var to = follow.transform.position - transform.position;
        to.y = 0f;
        m_character.SetMoveDir(to.magnitude > 3f ? to.normalized : Vector3.zero);
    }
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;
    public Character m_character;

    public void Start() => m_character = GetComponent<Character>();

    /// <summary>
    /// Rolls each drop: its chance, then min..max items (both included); a higher level multiplies
    /// the chance and the amount when m_levelMultiplier; m_onePerPlayer gives one per player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        var character = m_character ? m_character : GetComponent<Character>();
        int level = character ? Math.Max(1, character.GetLevel()) : 1;
        foreach (var drop in m_drops)
        {
            if (drop == null || !drop.m_prefab) continue;
            float chance = drop.m_levelMultiplier ? drop.m_chance * level : drop.m_chance;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (drop.m_onePerPlayer) amount = Math.Max(1, Player.s_players.Count);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath() => DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);

    /// <summary>Spawns the drops around the point, each split into stacks of at most its stack size.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops)
        {
            var item = drop.Key ? drop.Key.GetComponent<ItemDrop>() : null;
            int size = item ? Math.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = drop.Value; left > 0; left -= size)
            {
                var offset = new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea));
                var go = UnityEngine.Object.Instantiate(drop.Key, centerPos + offset, Quaternion.identity);
                var spawned = go.GetComponent<ItemDrop>();
                if (spawned) spawned.m_itemData.m_stack = Math.Min(left, size);
            }
        }
    }
}

/// <summary>
/// A weighted table of drops: with m_dropChance it gives m_dropMin..m_dropMax picks, each a
/// m_stackMin..m_stackMax stack of one entry chosen by m_weight (m_oneOfEach: each entry once).
/// </summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    /// <summary>One entry per item (a stack of 3 gives the prefab three times).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        foreach (var (data, stack) in Roll(amount))
            for (int i = 0; i < stack; i++) list.Add(data.m_item);
        return list;
    }

    /// <summary>The picks as item data, one stack each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var (data, stack) in Roll(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1)))
        {
            var drop = data.m_item.GetComponent<ItemDrop>();
            if (!drop) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = data.m_item;
            item.m_stack = stack;
            list.Add(item);
        }
        return list;
    }

    List<(DropData, int)> Roll(int amount)
    {
        var picks = new List<(DropData, int)>();
        if (UnityEngine.Random.value > m_dropChance) return picks;
        var pool = m_drops.Where(d => d.m_item).ToList();
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = pool.Sum(d => d.m_weight), roll = UnityEngine.Random.Range(0f, total);
            var chosen = pool[pool.Count - 1];
            foreach (var d in pool)
            {
                if (roll < d.m_weight) { chosen = d; break; }
                roll -= d.m_weight;
            }
            int stack = UnityEngine.Random.Range(Math.Min(chosen.m_stackMin, chosen.m_stackMax), Math.Max(chosen.m_stackMin, chosen.m_stackMax) + 1);
            if (stack > 0) picks.Add((chosen, stack));
            if (m_oneOfEach) pool.Remove(chosen);
        }
        return picks;
    }
}
