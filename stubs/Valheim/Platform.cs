// Stand-in for the game Valheim's platform and GUI-framework namespaces (Splatform,
// GuiFramework.Utils), written from this plug-in's calls; not the real game.

namespace Splatform
{
    /// <summary>A platform account id; the plug-in only passes default(PlatformUserID) to Minimap.AddPin.</summary>
    public struct PlatformUserID {}
}

namespace GuiFramework.Utils
{
    // src/Stacks.cs imports this namespace but uses none of its members; a namespace needs a type.
    public static class UIUtils {}
}
