// Stand-in for the other plug-in "welvotra.numberrow" (a separately installed wide inventory),
// written from this plug-in's calls; not the real plug-in. This plug-in only checks that the GUID
// is loaded (WideInventory then yields). A run registers it with
// new GameObject().AddComponent<NumberRowPlugin>().

using BepInEx;

namespace NumberRow
{
    [BepInPlugin("welvotra.numberrow", "Number Row", "1.0.0")]
    public class NumberRowPlugin : BaseUnityPlugin
    {
    }
}
