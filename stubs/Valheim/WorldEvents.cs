// Stand-in for the game Valheim's random events (RandEventSystem, RandomEvent,
// SpawnSystem.SpawnData), written from this plug-in's calls; not the real game.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The raids. On the host, each physics step with no event running counts game time; every
/// m_eventIntervalMin minutes an event starts with a chance of m_eventChance percent: one of the
/// enabled random events whose global keys are set, at a valid point (a player's position in its
/// biome, near a base when it needs one). A running event ends after its m_duration seconds. The
/// current event goes to every peer as the routed call "SetEvent" (name, time, position).
/// </summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public float m_eventIntervalMin = 60f;
    public float m_eventChance = 25f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    float m_eventTimer;

    public void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public void Start()
    {
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.Register("SetEvent", (sender, p) => RPC_SetEvent(sender, p.ReadString(), p.ReadSingle(), p.ReadVector3()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        bool host = ZNet.instance && ZNet.instance.IsServer();
        if (m_randomEvent != null)
        {
            m_randomEvent.m_time += dt;
            if (host && m_randomEvent.m_time > m_randomEvent.m_duration) SetRandomEvent(null, Vector3.zero);
            return;
        }
        if (!host) return;
        m_eventTimer += dt;
        if (m_eventTimer <= m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (UnityEngine.Random.Range(0f, 100f) <= m_eventChance) StartRandomEvent();
    }

    void StartRandomEvent()
    {
        var possible = new List<KeyValuePair<RandomEvent, Vector3>>();
        foreach (RandomEvent ev in m_events)
        {
            if (ev == null || !ev.m_enabled || !ev.m_random || !HaveGlobalKeys(ev)) continue;
            List<Vector3> points = GetValidEventPoints(ev);
            if (points.Count > 0) possible.Add(new KeyValuePair<RandomEvent, Vector3>(ev, points[UnityEngine.Random.Range(0, points.Count)]));
        }
        if (possible.Count == 0) return;
        var chosen = possible[UnityEngine.Random.Range(0, possible.Count)];
        SetRandomEvent(chosen.Key, chosen.Value);
    }

    bool HaveGlobalKeys(RandomEvent ev)
    {
        ZoneSystem zones = ZoneSystem.instance;
        return ev.m_requiredGlobalKeys.All(k => zones && zones.GetGlobalKey(k))
            && !ev.m_notRequiredGlobalKeys.Any(k => zones && zones.GetGlobalKey(k));
    }

    /// <summary>Where the event may happen: the players' positions in its biome (any biome when
    /// m_biome is None), near a base (a player-built piece within 40 m) when it needs one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Vector3> GetValidEventPoints(RandomEvent ev)
    {
        var players = new List<Vector3>();
        if (!ZNet.instance) return players;
        if (Player.m_localPlayer) players.Add(ZNet.instance.GetReferencePosition());
        players.AddRange(ZNet.instance.GetPeers().Select(p => p.m_refPos));
        Piece[] pieces = ev.m_nearBaseOnly ? FindObjectsByType<Piece>(FindObjectsSortMode.None) : new Piece[0];
        return players.Where(p => (ev.m_biome == Heightmap.Biome.None || (Heightmap.FindBiome(p) & ev.m_biome) != 0)
            && (!ev.m_nearBaseOnly || pieces.Any(piece => piece.GetCreator() != 0L && Vector3.Distance(piece.transform.position, p) < 40f))).ToList();
    }

    /// <summary>Starts ev (a copy of it) at pos, or ends the current event when ev is null, and tells every peer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev?.Clone();
        if (m_randomEvent != null)
        {
            m_randomEvent.m_time = 0f;
            m_randomEvent.m_pos = pos;
        }
        if (ZRoutedRpc.instance == null) return;
        var p = new ZPackage();
        p.Write(m_randomEvent != null ? m_randomEvent.m_name : "");
        p.Write(m_randomEvent != null ? m_randomEvent.m_time : 0f);
        p.Write(m_randomEvent != null ? m_randomEvent.m_pos : Vector3.zero);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SetEvent", p);
    }

    /// <summary>The event a peer is told about: by name ("" for none), how long it has run and where.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetEvent(long sender, string eventName, float time, Vector3 pos)
    {
        RandomEvent ev = string.IsNullOrEmpty(eventName) ? null : m_events.FirstOrDefault(e => e != null && e.m_name == eventName);
        if (ev == null)
        {
            m_randomEvent = null;
            return;
        }
        if (m_randomEvent == null || m_randomEvent.m_name != eventName) m_randomEvent = ev.Clone();
        m_randomEvent.m_time = time;
        m_randomEvent.m_pos = pos;
    }
}

/// <summary>One kind of raid: when it may start, how long it lasts and what it spawns.</summary>
[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public List<ItemDrop> m_altRequiredKnownItems = new List<ItemDrop>();
    public List<ItemDrop> m_altRequiredNotKnownItems = new List<ItemDrop>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public List<string> m_altRequiredPlayerKeysAll = new List<string>();
    public List<string> m_altNotRequiredPlayerKeys = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public float m_time;
    public Vector3 m_pos;

    /// <summary>A copy that shares the lists.</summary>
    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

/// <summary>The world's creature spawner; the plug-in uses its spawn entries.</summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public bool m_huntPlayer;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }
}
