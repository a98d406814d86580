// Stand-in for the other plug-in "randyknapp.mods.equipmentandquickslots" (a panel of equipment
// and quick slots beside the inventory), written from this plug-in's calls (AlraRen/Wide.cs:
// SlotPanel and SlotRows); not the real plug-in. A run registers it with
// new GameObject().AddComponent<SlotsPlugin>(); the panel appears under InventoryGui.m_player once
// the inventory window exists.

using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("randyknapp.mods.equipmentandquickslots", "Equipment and Quick Slots", "2.0.0")]
    public class SlotsPlugin : BaseUnityPlugin
    {
        EquipmentPanel panel;

        void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (panel || !gui || !gui.m_player) return;
            var go = new GameObject("EquipmentSlotsPanel", typeof(RectTransform));
            go.transform.SetParent(gui.m_player, false);
            panel = go.AddComponent<EquipmentPanel>();
            go.AddComponent<EquipmentPanel.PanelDragHandle>();
        }
    }

    // The panel sits at PanelBase, or where the player dragged it.
    public class EquipmentPanel : MonoBehaviour
    {
        // Where the player dragged the panel; null while it sits at its base position.
        public static Vector2? _dragPosition;
        // The position the last finished drag kept.
        public static Vector2? KeptPosition;

        // To the right of the inventory panel.
        public static Vector2 PanelBase
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new Vector2(610f, 0f); }
        }

        void Update()
        {
            ((RectTransform)transform).anchoredPosition = _dragPosition ?? PanelBase;
        }

        public class PanelDragHandle : MonoBehaviour
        {
            // A drag moves _dragPosition; ending it keeps that position.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OnEndDrag()
            {
                KeptPosition = _dragPosition;
            }
        }
    }

    // The 24 slot cells kept in the player's inventory below its visible rows, as many per row as
    // the inventory is wide.
    public static class Slots
    {
        const int Columns = 8;

        public class Slot
        {
            readonly ItemDrop.ItemData.ItemType? type;
            ItemDrop.ItemData cached;

            public Slot(string id, ItemDrop.ItemData.ItemType? type)
            {
                ID = id;
                this.type = type;
            }

            public string ID { get; }
            public Vector2i GridPosition { get; set; }
            public bool IsActive { get; set; } = true;

            // An equipment slot takes items of its type; a quick slot takes any item.
            public bool ItemFits(ItemDrop.ItemData item)
            {
                return item != null && (type == null || item.m_shared.m_itemType == type.Value);
            }

            // The item in this slot's cell, kept until ClearCachedItems.
            public ItemDrop.ItemData Item
            {
                get
                {
                    if (cached == null) cached = LoadedInventory()?.GetItemAt(GridPosition.x, GridPosition.y);
                    return cached;
                }
            }

            internal void Forget() => cached = null;
        }

        // The player whose slots are shown; the local player when unset.
        public static Player loadedPlayer;
        public static readonly Slot[] slots = Build();
        // Rows of the inventory grid above the slot cells.
        public static int VisibleRows { get; set; } = 4;
        static int laidWidth = Columns, laidRows = 4;

        static Slot[] Build()
        {
            var equipment = new[]
            {
                ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
                ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket
            };
            var list = new Slot[24];
            for (int i = 0; i < list.Length; i++)
            {
                list[i] = i < equipment.Length
                    ? new Slot(equipment[i].ToString(), equipment[i])
                    : new Slot("Quick" + (i - equipment.Length + 1), null);
                list[i].GridPosition = new Vector2i(i % Columns, 4 + i / Columns);
            }
            return list;
        }

        static Inventory LoadedInventory()
        {
            Player player = loadedPlayer ? loadedPlayer : Player.m_localPlayer;
            return player ? player.GetInventory() : null;
        }

        // Lays the cells out again when the inventory width or the rows changed, or when forced.
        public static void UpdateSlotsGridPosition(bool force)
        {
            Inventory inventory = LoadedInventory();
            int width = inventory != null && inventory.GetWidth() > 0 ? inventory.GetWidth() : Columns;
            if (!force && width == laidWidth && VisibleRows == laidRows) return;
            laidWidth = width;
            laidRows = VisibleRows;
            for (int i = 0; i < slots.Length; i++)
                slots[i].GridPosition = new Vector2i(i % width, VisibleRows + i / width);
        }

        public static void OnVisibleRowsChanged()
        {
            UpdateSlotsGridPosition(true);
            ClearCachedItems();
        }

        public static void ClearCachedItems()
        {
            foreach (Slot slot in slots) slot.Forget();
        }
    }
}
