/*
 * Reports whether a menu or dialog is open; Blocked also stays true on the frame a dialog closed,
 * by comparing ClosedFrame with Time.frameCount.
 */
using UnityEngine;

namespace ValheimUnified;

internal static class MenuInput
{
    internal static bool Block(bool settings,bool settingsClosed,bool mapDialog,bool mapClosed){return settings||settingsClosed||mapDialog||mapClosed;}
    internal static bool Open=>SettingsUI.IsOpen||MapExchange.HasDialog||Portals.IsOpen||ChestNames.Editing;
    internal static bool Blocked=>Block(SettingsUI.IsOpen,SettingsUI.ClosedFrame==Time.frameCount,MapExchange.HasDialog,MapExchange.ClosedFrame==Time.frameCount)||Portals.IsOpen||Portals.ClosedFrame==Time.frameCount||ChestNames.Editing;
    internal static void FreeCursor(){ZCursor.LockState=CursorLockMode.None;ZCursor.Show();}
}
