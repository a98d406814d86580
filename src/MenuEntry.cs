/*
 * Holds the data of one menu row: ids and names, icon, prefab and two flags.
 */
using UnityEngine;

namespace ValheimUnified {
  internal sealed class MenuEntry {
    internal string Id, Name, Group, Type;
    internal Sprite Icon;
    internal GameObject Prefab;
    internal bool Creature, Model;
  }
}
