/*
 * Keeps a per-chest access mode, an owner id and an owner name in the chest's ZDO, and decides
 * from them whether players or consuming objects may take items. It also adds the mode to the
 * hover text. ChooseMode validates locally and sends a "VU_ChestAccess" packet with the container
 * id, actor id, mode index and player name to the ZDO owner. Receive runs on that owner, repeats
 * the checks (including a 10-unit distance limit), then writes the keys and saves. Mode values are
 * stored as ChestUse integers and index Names, so the enum order and the array must stay aligned.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace ValheimUnified;

static class ChestAccess
{
    /// <summary>
    /// Indexed by ChestUse value (Owner, Players, Consumers, Everyone). Both ChooseMode and Receive
    /// bound-check mode indices against this length.
    /// </summary>
    internal static readonly string[] Names = { "Мой сундук", "Все игроки", "Объекты и животные", "Общий" };
    const string ModeKey = "VU.ResourceAccess";
    const string OwnerKey = "VU.ResourceOwner";
    const string NameKey = "VU.ResourceOwnerName";

    /// <summary>
    /// Chests that never had a mode set behave as Players.
    /// </summary>
    internal static ChestUse Mode(Container chest) => (ChestUse)chest.m_nview.GetZDO().GetInt(ModeKey, (int)ChestUse.Players);
    /// <summary>
    /// An owner of 0 means the chest is unowned.
    /// </summary>
    internal static long Owner(Container chest) => chest.m_nview.GetZDO().GetLong(OwnerKey, 0L);
    internal static string OwnerName(Container chest)
    {
        // A live name from an online player with the owner id is preferred. Otherwise the stored
        // name is used, and otherwise a fallback text that includes the raw id.
        var player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == Owner(chest));
        return player ? player.GetPlayerName() : chest.m_nview.GetZDO().GetString(NameKey, Owner(chest) == 0 ? Lang.L("не назначен") : Lang.L("игрок ") + Owner(chest));
    }

    /// <summary>
    /// Players and Everyone admit any player. Owner admits only a nonzero owner equal to the
    /// player. Consumers admits no player.
    /// </summary>
    internal static bool Allows(ChestUse mode, long owner, long player)
    {
        if (mode == ChestUse.Players || mode == ChestUse.Everyone) return true;
        return mode == ChestUse.Owner && owner != 0 && owner == player;
    }
    internal static bool ObjectsAllowed(ChestUse mode) => mode == ChestUse.Consumers || mode == ChestUse.Everyone;
    internal static bool PlayerAllowed(Container chest, long player) => Allows(Mode(chest), Owner(chest), player);
    internal static bool ConsumerAllowed(Container chest)
    {
        // Consumer objects are checked with the owner's id for the private-chest and ward tests,
        // so a machine takes items with the owner's rights. An unowned chest is checked with 0.
        return ObjectsAllowed(Mode(chest)) && chest.CheckAccess(Owner(chest)) && Network.Ward(chest.transform.position, Owner(chest));
    }

    /// <summary>
    /// The host may manage any reachable chest. Others may manage only an unowned chest or one they
    /// own.
    /// </summary>
    internal static bool MayManage(Container chest, long player, bool host)
        => chest && chest.CheckAccess(player) && Network.Ward(chest.transform.position, player)
            && (host || Owner(chest) == 0L || Owner(chest) == player);

    internal static string Label(ChestUse mode, string owner)
    {
        // Clamping keeps an out-of-range stored value from indexing past Names; for example, 7
        // becomes index 3.
        int index = Mathf.Clamp((int)mode, 0, Names.Length - 1);
        return mode == ChestUse.Owner ? Lang.L(Names[index]) + " (" + owner + ")" : Lang.L(Names[index]);
    }

    internal static string Hover(Container chest)
        => Lang.L("\n<color=#9fd3ff>Режим сундука: ") + Label(Mode(chest), OwnerName(chest)) + "</color>";

    internal static void Draw() { }

    internal static void ChooseMode(int after)
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        var chest = gui ? gui.m_currentContainer : null;
        // Tombstones, invalid network views and players who may not manage the chest are rejected
        // before any packet is built.
        if (after < 0 || after >= Names.Length || !InventoryGui.IsVisible() || !Util.Local(player) || !chest || !chest.m_nview
            || !chest.m_nview.IsValid() || chest.GetComponent<TombStone>() || !MayManage(chest, player.GetPlayerID(), Network.ServerSide)) return;
        // No packet is sent when nothing would change. Picking Owner again while another player
        // owns the chest still sends, because it reassigns ownership.
        if (after == (int)Mode(chest) && (after != (int)ChestUse.Owner || Owner(chest) == player.GetPlayerID())) return;
        var packet = new ZPackage();
        packet.Write(chest.m_nview.GetZDO().m_uid);
        packet.Write(player.GetZDOID());
        packet.Write(after);
        packet.Write(player.GetPlayerName());
        // Only the current ZDO owner may write the chest's ZDO, so the request goes to that peer.
        Network.Send(chest.m_nview.GetZDO().GetOwner(), "VU_ChestAccess", packet);
    }

    internal static void Receive(long sender, ZPackage packet)
    {
        ZDOID container = packet.ReadZDOID(), actor = packet.ReadZDOID();
        int after = packet.ReadInt();
        string ownerName = packet.ReadString();
        // Network.Actor must resolve the sent actor for this sender and give its ZDO and player
        // id. Names longer than 80 characters are rejected.
        if (after < 0 || after >= Names.Length || ownerName.Length > 80 || !Network.Actor(sender, actor, out ZDO actorZdo, out long player)) return;
        var chest = Containers.Index.FirstOrDefault(c => c && c.m_nview && c.m_nview.IsValid() && c.m_nview.GetZDO().m_uid == container);
        // Host rights are granted only when the packet came from the server. The actor's synced
        // position must lie within 10 units of the chest.
        if (!chest || !chest.m_nview.IsOwner() || chest.GetComponent<TombStone>() || !MayManage(chest, player, sender == Network.Server)
            || !chest.CheckAccess(player) || !Network.Ward(chest.transform.position, player)
            || Vector3.Distance(actorZdo.GetPosition(), chest.transform.position) > 10f) return;
        var zdo = chest.m_nview.GetZDO();
        // Choosing the owner mode makes the sender the owner; an unowned chest is claimed by whoever sets its mode.
        if (after == (int)ChestUse.Owner) { zdo.Set(OwnerKey, player); zdo.Set(NameKey, ownerName); }
        else if (zdo.GetLong(OwnerKey, 0) == 0L) { zdo.Set(OwnerKey, player); zdo.Set(NameKey, ownerName); }
        zdo.Set(ModeKey, after);
        // Persists the updated ZDO values through the container.
        chest.Save();
    }
}

/// <summary>
/// Harmony postfix on Container.GetHoverText that appends the chest mode.
/// </summary>
[HarmonyPatch(typeof(Container), "GetHoverText")]
static class ChestHoverHooks
{
    static void Postfix(Container __instance, ref string __result)
    {
        // An empty hover result is left empty, so no mode line is added where the game shows
        // nothing.
        if (string.IsNullOrEmpty(__result)) return;
        var original = __result;
        // Only ordinary chests with a loaded ZDO get the mode line. The unchanged text is passed
        // to Modules.Try as its fallback value.
        __result = Modules.Try("NearbyResources", () =>
            Containers.Zdo(__instance) != null && Containers.Ordinary(__instance) ? original + ChestAccess.Hover(__instance) : original, original);
    }
}

/// <summary>
/// Values are persisted as integers and index ChestAccess.Names, so reordering changes the meaning
/// of saved chests.
/// </summary>
internal enum ChestUse { Owner, Players, Consumers, Everyone }
