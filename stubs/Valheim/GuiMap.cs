// Stand-in for the game Valheim's classes, written from this plug-in's calls; not the real game.
// The map: explored fog as bits, what others have shown, and the pins.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The map is m_textureSize × m_textureSize cells of m_pixelSize metres, centred on the world
/// origin; cell (x, y) is bit y * m_textureSize + x of m_explored (explored by this player) and
/// m_exploredOthers (shown by others). Each frame UpdateExplore reveals the cells within
/// m_exploreRadius of the local player; a reveal applies m_fogTexture (its updateCount grows).
/// M switches between the small and the large map.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance { get; private set; }

    public int m_textureSize = 512;
    public float m_pixelSize = 32f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 1f;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public Texture2D m_fogTexture;
    public bool m_hasGenerated;
    public MapMode m_mode = MapMode.Small;
    public bool m_showSharedMapData = true;
    public GameObject m_sharedMapHint;
    public List<PinData> m_pins = new List<PinData>();
    public List<SpriteData> m_icons = new List<SpriteData>();
    float exploreTimer;
    bool fogChanged;

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        m_sharedMapHint = new GameObject("SharedMapHint");
        m_sharedMapHint.transform.SetParent(transform, false);
        m_sharedMapHint.SetActive(false);
        m_hasGenerated = true;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        var player = Player.m_localPlayer;
        if (player) UpdateExplore(Time.deltaTime, player);
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    public void OnToggleSharedMapData() => m_showSharedMapData = !m_showSharedMapData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        exploreTimer += dt;
        if (exploreTimer < m_exploreInterval) return;
        exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
        if (!fogChanged) return;
        fogChanged = false;
        m_fogTexture.Apply();
    }

    /// <summary>Explores every cell whose centre lies within radius of p.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int cx, out int cy);
        int cells = (int)Math.Ceiling(radius / m_pixelSize);
        for (int y = cy - cells; y <= cy + cells; y++)
            for (int x = cx - cells; x <= cx + cells; x++)
            {
                var centre = MapPointToWorld(x, y);
                float dx = centre.x - p.x, dz = centre.z - p.z;
                if (dx * dx + dz * dz <= radius * radius && Explore(x, y)) fogChanged = true;
            }
    }

    /// <summary>Marks one cell explored; true if it was not before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int index = y * m_textureSize + x;
        if (m_explored[index]) return false;
        m_explored[index] = true;
        return true;
    }

    /// <summary>Marks one cell as shown by others; true if it was not before.</summary>
    public bool ExploreOthers(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int index = y * m_textureSize + x;
        if (m_exploredOthers[index]) return false;
        m_exploredOthers[index] = true;
        return true;
    }

    public bool IsExplored(Vector3 p)
    {
        WorldToPixel(p, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int index = y * m_textureSize + x;
        return m_explored[index] || m_exploredOthers[index];
    }

    public void WorldToPixel(Vector3 p, out int x, out int y)
    {
        x = (int)Math.Floor(p.x / m_pixelSize + m_textureSize / 2f);
        y = (int)Math.Floor(p.z / m_pixelSize + m_textureSize / 2f);
    }

    /// <summary>The world point at the centre of cell (x, y), at height 0.</summary>
    public Vector3 MapPointToWorld(int x, int y) =>
        new Vector3((x + 0.5f - m_textureSize / 2f) * m_pixelSize, 0f, (y + 0.5f - m_textureSize / 2f) * m_pixelSize);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
