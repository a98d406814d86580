using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    // Building features: no rain damage, instant removal of own vehicles
    // and the trash can in the hammer's piece list.
    internal static class Building
    {
        // The settings are mirrored into flags every tick for the patches.
        internal static bool NoRain, Vehicles;
        private static PieceTable hammer;
        private static GameObject listed;
        private static float next;

        internal static void Tick()
        {
            NoRain = Settings.Get<bool>("Building", "NoRainDamage");
            Vehicles = Settings.Get<bool>("Building", "InstantRemoveVehicles");
            // The flags are refreshed every tick, but the piece list is checked at most once per
            // second of unscaled time.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            List(Settings.Get<bool>("Building", "TrashCan"));
        }

        internal static void Reset()
        {
            NoRain = Vehicles = false;
            // Takes the trash can out of the hammer list if this class added it.
            List(false);
            hammer = null;
            next = 0f;
        }

        // The trash can is listed right after the wooden chest among the
        // hammer's pieces.
        private static void List(bool show)
        {
            // Without the object database or the scene, the cached table and the listed prefab are
            // forgotten.
            if (!ObjectDB.instance || !ZNetScene.instance) { hammer = null; listed = null; return; }
            var table = Table();
            if (!table) return;
            if (show)
            {
                var prefab = CustomPrefabs.Get(TrashCan.Name);
                // The Contains check prevents inserting the trash can a second time.
                if (prefab && !table.m_pieces.Contains(prefab))
                {
                    var chest = table.m_pieces.FindIndex(p => p && p.name == "piece_chest_wood");
                    // If the wooden chest is not found, the trash can is appended at the end.
                    table.m_pieces.Insert(chest < 0 ? table.m_pieces.Count : chest + 1, prefab);
                    listed = prefab;
                }
            }
            else if (listed)
            {
                // Only the prefab this class inserted is removed.
                table.m_pieces.Remove(listed);
                listed = null;
            }
        }

        private static PieceTable Table()
        {
            if (hammer) return hammer;
            var tool = ObjectDB.instance.GetItemPrefab("Hammer");
            var drop = tool ? tool.GetComponent<ItemDrop>() : null;
            hammer = drop ? drop.m_itemData.m_shared.m_buildPieces : null;
            return hammer;
        }

        // The native finding of the aimed piece, per RemovePiece.
        internal static Piece Target(Player p)
        {
            if (!GameCamera.instance || !p.m_eye) return null;
            var cam = GameCamera.instance.transform;
            // The ray is cast from the camera up to 50 units, but the hit must also be closer to
            // the eye than the player's place distance.
            if (!Physics.Raycast(cam.position, cam.forward, out var hit, 50f, p.m_removeRayMask)) return null;
            if (Vector3.Distance(hit.point, p.m_eye.position) >= p.m_maxPlaceDistance) return null;
            return hit.collider.GetComponentInParent<Piece>();
        }

        // Ships and carts may be removed despite their m_canBeRemoved flag.
        internal static bool Vehicle(Piece piece)
            => piece && (piece.GetComponent<Ship>() || piece.GetComponent<Vagon>());
    }
}
