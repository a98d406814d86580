// Stand-in for the other plug-in "welvotra.adminmenu" (an admin menu with a spawn catalogue),
// written from this plug-in's calls (AdminMenuPlugin, CatalogBridge, AdminBridge.AdminPanelOpen);
// not the real plug-in. A run registers it with new GameObject().AddComponent<MenuPlugin>(), and
// may set MenuPlugin.IsPanelOpen, ModCatalogApi.ItemCategories and ModCatalogApi.CreatureIcons.

using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace AdminMenu
{
    [BepInPlugin("welvotra.adminmenu", "AdminMenu", "1.0.0")]
    public class MenuPlugin : BaseUnityPlugin
    {
        // Read by reflection as a public static property declared on the plug-in class.
        public static bool IsPanelOpen { get; set; }
    }

    // The catalogue the spawner shows, read from the game's registries.
    public static class ModCatalogApi
    {
        // Read with GetRawConstantValue, so it must stay a const field.
        public const int ApiVersion = 1;

        // Prefab name -> category (a word key such as "cat.food", a category name, or "Dev").
        public static readonly Dictionary<string, string> ItemCategories = new Dictionary<string, string>();
        // Creature prefab name -> its picture; a creature without one has none.
        public static readonly Dictionary<string, Sprite> CreatureIcons = new Dictionary<string, Sprite>();

        public static GameObject[] GetItemPrefabs()
        {
            if (!ObjectDB.instance) return new GameObject[0];
            return ObjectDB.instance.m_items.Where(go => go && go.GetComponent<ItemDrop>()).ToArray();
        }

        public static GameObject[] GetCreaturePrefabs()
        {
            if (!ZNetScene.instance) return new GameObject[0];
            return ZNetScene.instance.m_prefabs.Where(go => go && go.GetComponent<Character>() && !go.GetComponent<Player>()).ToArray();
        }

        public static Sprite GetCreatureIcon(string prefabName)
        {
            return prefabName != null && CreatureIcons.TryGetValue(prefabName, out Sprite icon) ? icon : null;
        }

        // The category map as a JSON object of strings.
        public static string GetItemCategoryMap()
        {
            var json = new StringBuilder("{");
            foreach (KeyValuePair<string, string> pair in ItemCategories)
            {
                if (json.Length > 1) json.Append(',');
                Quote(json, pair.Key);
                json.Append(':');
                Quote(json, pair.Value);
            }
            return json.Append('}').ToString();
        }

        static void Quote(StringBuilder json, string text)
        {
            if (text == null)
            {
                json.Append("null");
                return;
            }
            json.Append('"');
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') json.Append('\\').Append(c);
                else if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4"));
                else json.Append(c);
            }
            json.Append('"');
        }
    }
}
