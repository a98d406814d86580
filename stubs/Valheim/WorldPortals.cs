// Stand-in for the game Valheim's portals, doors and altars (TeleportWorld, Teleport, Bed,
// OfferingBowl), written from this plug-in's calls; not the real game.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A portal, named by its tag (ZDO "tag"). It leads to another portal with the same tag: a
/// player who walks into it (within 1 m of its point) comes out m_exitDistance in front of that
/// one.
/// </summary>
public class TeleportWorld : MonoBehaviour, Interactable
{
    public float m_exitDistance = 1.5f;
    public bool m_allowAllItems;
    public ZNetView m_nview;
    bool playerInside;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<string>("SetTag", RPC_SetTag);
    }

    /// <summary>The trigger: the local player entering it is sent through.</summary>
    void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_nview || !m_nview.IsValid()) return;
        bool inside = Vector3.Distance(player.transform.position, transform.position) < 1f;
        if (inside && !playerInside && !player.IsTeleporting()) Teleport(player);
        playerInside = inside;
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    public void SetText(string text)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("SetTag", text ?? "");
    }

    public void RPC_SetTag(long sender, string tag)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
    }

    /// <summary>The game asks for a new tag here; the stand-in has no text field (SetText names a portal).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => false;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveTarget() => Target() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => Target() is ZDO target && target.IsValid();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = Target();
        if (target == null || !player) return;
        // Items the portal does not take keep the player back (the plug-in rules this check).
        if (!player.GetInventory().IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance, rotation, true);
    }

    /// <summary>Another portal with the same tag.</summary>
    ZDO Target()
    {
        if (!m_nview || !m_nview.IsValid() || ZDOMan.instance == null) return null;
        ZDO self = m_nview.GetZDO();
        string tag = GetText();
        return ZDOMan.instance.GetPortalList().FirstOrDefault(z => z != self && z.GetString(ZDOVars.s_tag, "") == tag);
    }
}

/// <summary>A dungeon door: using it takes a player to the teleport point of m_targetPoint.</summary>
public class Teleport : MonoBehaviour, Interactable
{
    public Teleport m_targetPoint;

    /// <summary>One metre in front of the door.</summary>
    public Vector3 GetTeleportPoint() => transform.position + transform.forward;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_targetPoint || !(character is Player player)) return false;
        return player.TeleportTo(m_targetPoint.GetTeleportPoint(), m_targetPoint.transform.rotation, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A bed; players wake at m_spawnPoint.</summary>
public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "$piece_bed\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep";
}

/// <summary>A boss altar: a summons (RPC_SpawnBoss) brings m_bossPrefab to the point after m_spawnBossDelay seconds.</summary>
public class OfferingBowl : MonoBehaviour
{
    public GameObject m_bossPrefab;
    public float m_spawnBossDelay = 5f;
    public ZNetView m_nview;
    Vector3 m_bossSpawnPoint;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<Vector3>("RPC_SpawnBoss", RPC_SpawnBoss);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SpawnBoss(long senderId, Vector3 point)
    {
        if (!m_nview.IsOwner() || IsBossSpawnQueued() || !m_bossPrefab) return;
        m_bossSpawnPoint = point;
        Invoke("DelayedSpawnBoss", m_spawnBossDelay);
    }

    public bool IsBossSpawnQueued() => IsInvoking("DelayedSpawnBoss");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedSpawnBoss() => Instantiate(m_bossPrefab, m_bossSpawnPoint, Quaternion.identity);
}
