using UnityEngine;

/// <summary>
/// Builds a game world on the stand-in host the way the game scene has it: the networked world
/// (this process hosts it), the prefab tables, a local player, items and chests.
/// </summary>
static class TestWorld
{
    static GameObject holder;

    /// <summary>Prefabs live under an inactive holder, so they neither wake nor update.</summary>
    public static Transform Holder => (holder ? holder : holder = Inactive()).transform;
    static GameObject Inactive() { var go = new GameObject("Prefabs"); go.SetActive(false); return go; }

    /// <summary>The game's singletons: ZNet first (ZDOMan, ZRoutedRpc), then the scene and databases.</summary>
    public static void Start(params Type[] more)
    {
        var game = new GameObject("_GameMain");
        foreach (var type in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(EnvMan), typeof(MessageHud) }.Concat(more))
            game.AddComponent(type);
    }

    /// <summary>A prefab registered with ZNetScene; components are added in the order given.</summary>
    public static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder, false);
        foreach (var type in components) go.AddComponent(type);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    public static GameObject Item(string name, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, float weight = 1f)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = maxStack, m_itemType = type, m_weight = weight, m_maxQuality = 1 };
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    public static T Spawn<T>(GameObject prefab, Vector3 position) where T : Component => UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<T>();

    /// <summary>The local player, standing at the position.</summary>
    public static Player Player(Vector3 position = default, long id = 100, string name = "Ann")
    {
        var go = new GameObject("Player", typeof(ZNetView), typeof(Player));
        go.transform.position = position;
        var p = go.GetComponent<Player>();
        p.SetPlayerID(id, name);
        global::Player.m_localPlayer = p;
        return p;
    }

    static GameObject chest;
    public static Container Chest(Vector3 position, params (GameObject item, int amount)[] contents)
    {
        if (!chest)
        {
            chest = Prefab("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(Container));
            var c = chest.GetComponent<Container>(); c.m_width = 5; c.m_height = 4; c.m_name = "$piece_chestwood";
        }
        var container = Spawn<Container>(chest, position);
        foreach (var (item, amount) in contents) container.GetInventory().AddItem(item, amount);
        return container;
    }

    public static int Count(Inventory inventory, GameObject item) => inventory.CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
}
