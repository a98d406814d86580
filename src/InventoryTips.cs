using System.Linq;

namespace ValheimUnified
{
    /// <summary>
    /// Item hover tooltips use the inventory's own template: the first one with a "Topic" and a "Text" part,
    /// else the button's own or any other tooltip prefab.
    /// </summary>
    internal static class InventoryTips
    {
        private static bool HasHeader(UITooltip tip) =>
            tip && tip.m_tooltipPrefab &&
            Utils.FindChild(tip.m_tooltipPrefab.transform, "Topic") &&
            Utils.FindChild(tip.m_tooltipPrefab.transform, "Text");

        internal static UnityEngine.GameObject Template(InventoryGui gui, UnityEngine.UI.Button button = null)
        {
            // The grid's cell template comes first so item tips look like the inventory's own; a
            // cell tooltip without "Topic" and "Text" falls through to the rest.
            var cell = gui.m_playerGrid && gui.m_playerGrid.m_elementPrefab
                ? gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true)
                : null;
            if (HasHeader(cell)) return cell.m_tooltipPrefab;

            var tips = gui.GetComponentsInChildren<UITooltip>(true);
            var other = tips.FirstOrDefault(HasHeader);
            if (other) return other.m_tooltipPrefab;

            // When no prefab has both parts, the button's own tooltip is used, then any tooltip
            // with a prefab; null when there is none.
            var own = button ? button.GetComponent<UITooltip>() : null;
            if (!own || !own.m_tooltipPrefab)
                own = tips.FirstOrDefault(t => t && t.m_tooltipPrefab);
            return own ? own.m_tooltipPrefab : null;
        }
    }
}
