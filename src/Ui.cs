/*
 * Tracks quitting, detects headless runs by batch mode or a null graphics device, and clears IMGUI
 * keyboard focus.
 */
using UnityEngine;

namespace ValheimUnified;

internal static class Ui
{
    internal static bool Quitting;
    internal static bool Headless => Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    internal static void ClearFocus()
    {
        if (Quitting || Headless) return;
        UnityEngine.GUIUtility.keyboardControl = 0;
    }
}
