// Stand-in for the game Valheim's vehicles (Ship, ShipControlls, Vagon), written from this
// plug-in's calls; not the real game. The stand-in's wind is steady and always from behind, and
// the water holds a ship back in proportion to its speed.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A ship. Its owner pushes its body each physics step by the speed setting: paddling (Slow,
/// Back) with m_backwardForce, sailing (Half, Full) with half or all of m_sailForceFactor; water
/// drag takes away half the speed per second, so force 1 gives a top speed of 2 m/s. The players
/// within its colliders' bounds (or steering it) are m_players.
/// </summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    const float WaterDrag = 0.5f;
    static readonly List<Ship> s_currentShips = new List<Ship>();
    public Rigidbody m_body;
    public float m_sailForceFactor = 4f;
    public float m_backwardForce = 1f;
    public Speed m_speed;
    public List<Player> m_players = new List<Player>();
    public ShipControlls m_shipControlls;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_body) m_body = GetComponent<Rigidbody>();
        if (!m_shipControlls) m_shipControlls = GetComponentInChildren<ShipControlls>();
        s_currentShips.Add(this);
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register("Forward", RPC_Forward);
        m_nview.Register("Backward", RPC_Backward);
        m_nview.Register("Stop", RPC_Stop);
    }

    void OnDestroy() => s_currentShips.Remove(this);

    /// <summary>The ship the local player is aboard.</summary>
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        if (!player) return null;
        s_currentShips.RemoveAll(s => !s);
        return s_currentShips.FirstOrDefault(s => s.m_players.Contains(player));
    }

    void FixedUpdate()
    {
        UpdatePlayers();
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    void UpdatePlayers()
    {
        m_players.Clear();
        Collider[] colliders = GetComponentsInChildren<Collider>();
        Bounds deck = colliders.Length > 0 ? colliders[0].bounds : new Bounds(transform.position, Vector3.one * 4f);
        foreach (Collider c in colliders) deck.Encapsulate(c.bounds);
        deck.Encapsulate(deck.max + Vector3.up * 2f);
        foreach (Player player in FindObjectsByType<Player>(FindObjectsSortMode.None))
            if (player.m_controlledShip == this || deck.Contains(player.transform.position)) m_players.Add(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_body) return;
        float push = m_speed == Speed.Back ? -m_backwardForce : m_speed == Speed.Slow ? m_backwardForce
            : m_speed == Speed.Half ? m_sailForceFactor * 0.5f : m_speed == Speed.Full ? m_sailForceFactor : 0f;
        Vector3 v = m_body.linearVelocity + transform.forward * (push * fixedDeltaTime);
        m_body.linearVelocity = v - v * Math.Min(1f, WaterDrag * fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Forward(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_speed = m_speed == Speed.Back ? Speed.Stop : m_speed == Speed.Stop ? Speed.Slow : m_speed == Speed.Slow ? Speed.Half : Speed.Full;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Backward(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_speed = m_speed == Speed.Full ? Speed.Half : m_speed == Speed.Half ? Speed.Slow : m_speed == Speed.Slow ? Speed.Stop : Speed.Back;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stop(long sender)
    {
        if (m_nview.IsOwner()) m_speed = Speed.Stop;
    }
}

/// <summary>A ship's helm: using it takes the helm (the user's id in the ship's ZDO "user") or lets it go.</summary>
public class ShipControlls : MonoBehaviour, Interactable
{
    public Ship m_ship;
    ZNetView m_nview;

    public void Awake()
    {
        if (!m_ship) m_ship = GetComponentInParent<Ship>();
        m_nview = GetComponentInParent<ZNetView>();
    }

    public long GetUser() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("user", 0L) : 0L;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || !m_nview || !m_nview.IsValid()) return false;
        long user = GetUser();
        if (user != 0L && user != player.GetPlayerID()) return false;
        bool release = user == player.GetPlayerID();
        m_nview.GetZDO().Set("user", release ? 0L : player.GetPlayerID());
        player.m_controlledShip = release ? null : m_ship;
        if (release) player.AttachStop();
        else player.AttachStart(transform, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// A cart. Attached to something (a joint to its body) it follows it, keeping the offset it had
/// when attached. Each physics step its mass is m_baseMass plus what its container holds.
/// </summary>
public class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new List<Vagon>();
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public Rigidbody m_body;
    public Joint m_attachJoin;
    public GameObject m_attachedObject;
    public ZNetView m_nview;
    Vector3 m_attachOffset;
    Quaternion m_attachTurn = Quaternion.identity;
    // The cart's mass; the stand-in's body has none.
    float m_mass;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_body) m_body = GetComponent<Rigidbody>();
        m_instances.Add(this);
    }

    void OnDestroy() => m_instances.Remove(this);

    public bool IsAttached(Character character) => character && m_attachJoin && m_attachedObject == character.gameObject;

    /// <summary>Being pulled.</summary>
    public bool InUse() => m_attachJoin && m_attachedObject;

    public bool CanAttach(GameObject go) => go && !m_attachedObject && Vector3.Distance(go.transform.position, transform.position) < 5f;

    public void AttachTo(GameObject go)
    {
        DetachAll();
        m_attachedObject = go;
        Quaternion inverse = Quaternion.Inverse(go.transform.rotation);
        m_attachOffset = inverse * (transform.position - go.transform.position);
        m_attachTurn = inverse * transform.rotation;
        m_attachJoin = gameObject.AddComponent<Joint>();
        m_attachJoin.connectedBody = go.GetComponent<Rigidbody>();
    }

    public void Detach()
    {
        if (m_attachJoin) Destroy(m_attachJoin);
        m_attachJoin = null;
        m_attachedObject = null;
    }

    /// <summary>Lets every cart go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DetachAll()
    {
        foreach (Vagon cart in m_instances.ToArray())
            if (cart) cart.Detach();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMass(float mass) => m_mass = mass;

    void FixedUpdate()
    {
        Container container = GetComponentInChildren<Container>();
        float load = container && container.GetInventory() != null ? container.GetInventory().GetTotalWeight() : 0f;
        SetMass(m_baseMass + load * m_itemWeightMassFactor);
        if (!m_attachedObject)
        {
            if (m_attachJoin) Detach();
            return;
        }
        Transform puller = m_attachedObject.transform;
        transform.SetPositionAndRotation(puller.position + puller.rotation * m_attachOffset, puller.rotation * m_attachTurn);
    }
}
