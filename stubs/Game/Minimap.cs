// Stand-in for the game's map: a list of pins, explored ground, the small and large map modes,
// the game's own ship marker and pin panel. Its Update runs the explore pass and the pin update
// as the game does; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { Small, Large }

    public enum PinType { Icon0, Icon3, Death, Boss, Ping }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;

        /// <summary>The look of the pin's icon, which the game's UpdatePins resets.</summary>
        public Color m_color = Color.white;
        public float m_size;
    }

    public static Minimap instance;

    public float m_exploreRadius = 100f;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;

    /// <summary>The world point at the large map's centre and its metres per screen pixel.</summary>
    public Vector3 m_largeMapCenter;
    public float m_largeZoom = 1f;

    /// <summary>The pin panel's screen rect, bottom-left origin.</summary>
    public Rect m_pinPanelRect = new Rect(1840f, 140f, 64f, 800f);

    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<Vector3> m_exploredCenters = new List<Vector3>();
    private readonly List<float> m_exploredRadii = new List<float>();
    private GameObject m_largeRoot;
    private GameObject m_smallRoot;
    private GameObject m_shipMarker;
    private GameObject m_pinPanel;

    private MapMode m_mode = MapMode.Small;

    private void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small");
        m_largeRoot = new GameObject("large");
        m_shipMarker = new GameObject("ship marker");
        m_pinPanel = new GameObject("pin panel");
        m_pinPanel.transform.parent = m_largeRoot.transform;
        m_pinPanel.SetActive(false);
        m_largeRoot.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            UpdateExplore(Time.unscaledDeltaTime, player);
            // The game shows its marker for the ship the player is on, or a ship nearby.
            bool shipNear = false;
            foreach (Ship ship in Ship.Instances)
            {
                shipNear |= ship != null && (ship.transform.position - player.transform.position).sqrMagnitude < 200f * 200f;
            }

            m_shipMarker.SetActive(shipNear);
        }

        UpdatePins();
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        if (mode == MapMode.Large && Player.m_localPlayer != null)
        {
            m_largeMapCenter = Player.m_localPlayer.transform.position;
        }
    }

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? string.Empty, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    /// <summary>The right-click on the map: removes the saved pin nearest the point within the radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData closest = null;
        float best = radius * radius;
        foreach (PinData pin in m_pins)
        {
            float dx = pin.m_pos.x - pos.x;
            float dz = pin.m_pos.z - pos.z;
            if (pin.m_save && dx * dx + dz * dz <= best)
            {
                best = dx * dx + dz * dz;
                closest = pin;
            }
        }

        if (closest == null)
        {
            return false;
        }

        RemovePin(closest);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    /// <summary>Lays out the pins: each gets the size of the current map and the plain colour.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            pin.m_size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
            pin.m_color = pin.m_checked ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateExplore(float dt, Player player)
    {
        Vector3 position = player.transform.position;
        int last = m_exploredCenters.Count - 1;
        if (last >= 0 && (m_exploredCenters[last] - position).sqrMagnitude < 1f && m_exploredRadii[last] >= m_exploreRadius)
        {
            return;
        }

        m_exploredCenters.Add(position);
        m_exploredRadii.Add(m_exploreRadius);
    }

    private bool IsExplored(Vector3 worldPos)
    {
        for (int i = 0; i < m_exploredCenters.Count; i++)
        {
            float dx = m_exploredCenters[i].x - worldPos.x;
            float dz = m_exploredCenters[i].z - worldPos.z;
            if (dx * dx + dz * dz <= m_exploredRadii[i] * m_exploredRadii[i])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Maps a screen point (bottom-left origin) to the world the large map shows.</summary>
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        return new Vector3(
            m_largeMapCenter.x + (mousePos.x - Screen.width * 0.5f) * m_largeZoom,
            0f,
            m_largeMapCenter.z + (mousePos.y - Screen.height * 0.5f) * m_largeZoom);
    }

    /// <summary>The double-click handler: adds a saved pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
        AddPin(ScreenToWorldPoint(Input.mousePosition), PinType.Icon0, string.Empty, true, false);
    }

    /// <summary>The press that starts a drag of the map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftDown()
    {
    }

    /// <summary>The click handler: checks or unchecks the saved pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        Vector3 world = ScreenToWorldPoint(Input.mousePosition);
        float radius = 5f * m_largeZoom + 5f;
        foreach (PinData pin in m_pins)
        {
            float dx = pin.m_pos.x - world.x;
            float dz = pin.m_pos.z - world.z;
            if (pin.m_save && dx * dx + dz * dz <= radius * radius)
            {
                pin.m_checked = !pin.m_checked;
                return;
            }
        }
    }

    /// <summary>The middle click: pings the point under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapMiddleClick()
    {
        AddPin(ScreenToWorldPoint(Input.mousePosition), PinType.Ping, string.Empty, false, false);
    }

    /// <summary>The right-click handler: removes the pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapRightClick()
    {
        RemovePin(ScreenToWorldPoint(Input.mousePosition), 5f * m_largeZoom + 5f);
    }
}
