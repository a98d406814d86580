/*
 * Data holders with public fields and defaults: a stat bonus percent, a required item with minimum
 * quality and tool tier plus bonuses, and a record of one equipped item.
 */
using System.Collections.Generic;
using BepInEx;
using Newtonsoft.Json;

namespace ValheimUnified
{
    internal sealed class ItemStatBonus
    {
        public string Stat = "Oxygen";
        public float Percent;
    }

    internal sealed class EquipmentRequirement
    {
        public string Prefab = "";
        public string Kind = "Item";
        /// <summary>
        /// Minimum quality defaults to 1 and minimum tool tier to 0.
        /// </summary>
        public int MinQuality = 1;
        public int MinToolTier;
        public List<ItemStatBonus> Bonuses = new List<ItemStatBonus>();
    }

    internal sealed class EquippedFact
    {
        public string Prefab = "";
        public string Slot = "Custom";
        public int Quality = 1;
        public int ToolTier;
        public bool Pickaxe;
    }
}
