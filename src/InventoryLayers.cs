/*
 * Decides when the mod's inventory buttons may be shown and where their root sits among its
 * siblings. Available is true only while the inventory is visible and Overlay finds no dialog,
 * panel, menu, map, console or other overlay open. Place uses Branch to find the direct child of
 * the root's parent that holds each game dialog. It then moves the root to the lowest sibling
 * index among those branches that hold no native panel.
 */
using System;
using UnityEngine;

namespace ValheimUnified
{
    internal static class InventoryLayers
    {
        internal static bool Allowed(bool inventory,bool overlay)
        {
            return inventory && !overlay;
        }

        private static bool Open(Component value)
        {
            return value && value.gameObject.activeInHierarchy;
        }

        private static bool Open(GameObject value)
        {
            return value && value.activeInHierarchy;
        }

        /// <summary>
        /// A missing gui counts as an overlay, so Available then returns false.
        /// </summary>
        internal static bool Overlay(InventoryGui gui)
        {
            return !gui || Open(gui.m_variantDialog) || Open(gui.m_skillsDialog) ||
                Open(gui.m_textsDialog) || Open(gui.m_splitDialog) ||
                Open(gui.m_trophiesPanel) || Open(gui.m_achievementsPanel) ||
                MenuInput.Open || Portals.IsOpen || AdminBridge.AdminPanelOpen ||
                Menu.IsVisible() || TextInput.IsVisible() || UnifiedPopup.IsVisible() ||
                StoreGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible() ||
                (TextViewer.instance && TextViewer.instance.IsVisible());
        }

        internal static bool Available(InventoryGui gui)
        {
            return gui && Allowed(InventoryGui.IsVisible(),Overlay(gui));
        }

        /// <summary>
        /// Climbs from child to the direct child of ancestor that contains it; a direct child
        /// returns itself. Returns null when either is missing, they are equal, or child is not
        /// under ancestor.
        /// </summary>
        internal static Transform Branch(Transform ancestor,Transform child)
        {
            if(!ancestor || !child || ancestor==child)
                return null;
            Transform found=child;
            while(found.parent && found.parent!=ancestor)
                found=found.parent;
            return found.parent==ancestor ? found : null;
        }

        /// <summary>
        /// Smallest non-negative index, or end when none. Example: end=9 and indices {-1,5,7} give
        /// 5.
        /// </summary>
        internal static int BelowDialogs(int end,int[] indices)
        {
            int result=end;
            foreach(var index in indices)
                if(index>=0)result=Math.Min(result,index);
            return result;
        }

        internal static void Place(InventoryGui gui,Transform root)
        {
            Transform parent=root.parent;
            int end=parent.childCount-1;
            var panels=new[]{
                gui.m_variantDialog?gui.m_variantDialog.transform:null,
                gui.m_skillsDialog?gui.m_skillsDialog.transform:null,
                gui.m_textsDialog?gui.m_textsDialog.transform:null,
                gui.m_splitDialog?gui.m_splitDialog.transform:null,
                gui.m_trophiesPanel?gui.m_trophiesPanel.transform:null,
                gui.m_achievementsPanel?gui.m_achievementsPanel.transform:null};
            int[] dialogs=new int[panels.Length];
            for(int i=0;i<panels.Length;i++)
            {
                Transform branch=Branch(parent,panels[i]);
                // Branches that also hold the player, crafting, container or info panel are
                // skipped, as is the root's own branch; -1 marks a skipped entry.
                bool native=branch && (branch==Branch(parent,gui.m_player) ||
                    branch==Branch(parent,gui.m_crafting) ||
                    branch==Branch(parent,gui.m_container) ||
                    branch==Branch(parent,gui.m_info));
                dialogs[i]=branch && branch!=root && !native ?
                    branch.GetSiblingIndex() : -1;
            }
            // With no dialog counted, the root goes to the last index.
            root.SetSiblingIndex(BelowDialogs(end,dialogs));
        }
    }
}
