using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    // The trash can piece: a clone of the wooden chest whose contents are
    // deleted when it is closed.
    internal static class TrashCan
    {
        internal const string Name = "VU_TrashCan";

        // Only containers built from this prefab count.
        internal static bool Is(Container c) => c && Utils.GetPrefabName(c.gameObject) == Name;

        internal static void Define() => CustomPrefabs.Define(Name, Make);

        // Clones the wooden chest, renames it and darkens its materials.
        // Without the original (ZNetScene not ready) nothing is built.
        private static GameObject Make()
        {
            var original = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab("piece_chest_wood")
                : null;
            // Returns null when the wooden chest is absent or has no Container.
            if (!original || !original.GetComponent<Container>()) return null;
            var go = CustomPrefabs.Clone(original, Name);
            var piece = go.GetComponent<Piece>();
            if (piece)
            {
                piece.m_name = Lang.Token("vu_trashcan", () => Lang.L("Урна"));
                piece.m_description = Lang.Token("vu_trashcan_desc",
                    () => Lang.L("Всё, что осталось в урне, удаляется, когда её закрывают."));
            }
            var container = go.GetComponent<Container>();
            container.m_name = Lang.Token("vu_trashcan", () => Lang.L("Урна"));
            // Public, so any player can open the trash can.
            container.m_privacy = Container.PrivacySetting.Public;
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                    if (materials[i] && materials[i].HasProperty("_Color"))
                    {
                        // The copied material takes the tint, so the wooden chest's shared
                        // materials are not darkened.
                        var darker = new Material(materials[i]);
                        // The tint of the wooden chest is multiplied by the factor.
                        darker.color = darker.color * new Color(0.42f, 0.42f, 0.48f);
                        materials[i] = darker;
                    }
                renderer.sharedMaterials = materials;
            }
            return go;
        }

        // Deletes everything left inside and reports how many items went.
        internal static void Empty(Container chest)
        {
            var inventory = chest.GetInventory();
            var count = inventory.NrOfItems();
            // An empty can is left alone and no message is shown.
            if (count <= 0) return;
            inventory.RemoveAll();
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    Lang.L("Урна: удалено предметов — ") + count, 0, null);
        }
    }
}
