// Stand-in for the game's own types: the world, its network objects, characters, resources,
// locations, portals, vehicles, graves, items and input. Each keeps the state a host sets and
// computes its answers from it; the methods the plugin patches are kept out of inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    /// <summary>The prefab name: the object's name without the engine's "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }
}

public sealed class Localization
{
    public static Localization instance { get; set; } = new Localization();

    /// <summary>Translations of "$token" words; a host adds them.</summary>
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Replaces each known "$token" word with its translation; unknown words stay.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        string[] words = text.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            if (words[i].StartsWith("$") && m_translations.TryGetValue(words[i].Substring(1), out string translated))
            {
                words[i] = translated;
            }
        }

        return string.Join(" ", words);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public long m_worldUID;
    public string m_worldName = string.Empty;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public long GetWorldUID() => m_worldUID;

    public string GetWorldName() => m_worldName;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;

    /// <summary>Destroys a network object for good, on every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        // Here the GameObject is only destroyed locally through the engine. No network data is
        // touched, so the cross-client removal the summary describes does not happen in this stub.
        UnityEngine.Object.Destroy(go);
    }
}

public struct ZDOID
{
    private static uint _nextId = 1;

    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public static ZDOID None => new ZDOID(0L, 0u);

    internal static ZDOID Next() => new ZDOID(1L, _nextId++);

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public override bool Equals(object obj) => obj is ZDOID other && this == other;

    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;

    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>A network object's shared data: its prefab, position and string values, keyed by the names' hashes.</summary>
public class ZDO
{
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly ZNetView m_view;

    public ZDOID m_uid;

    internal ZDO(ZNetView view)
    {
        m_view = view;
        m_uid = ZDOID.Next();
    }

    public bool IsValid() => m_view != null;

    public int GetPrefab() => Utils.GetPrefabName(m_view.gameObject).GetHashCode();

    public Vector3 GetPosition() => m_view.transform.position;

    public string GetString(string name, string defaultValue) => GetString(name.GetHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue) => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;

    public void Set(int hash, string value) => m_strings[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO(this);

    public bool IsValid() => m_zdo != null && this != null;

    public ZDO GetZDO() => m_zdo;

    public ZDOID GetZDOID() => m_zdo != null ? m_zdo.m_uid : ZDOID.None;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    public bool m_boss;
    public bool m_tamed;

    private void Awake() => s_characters.Add(this);

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsPlayer() => this is Player;

    public bool IsTamed() => m_tamed;

    public bool IsBoss() => m_boss;

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public bool m_inInterior;
    public bool m_attachedToShip;

    public bool InInterior() => m_inInterior;

    public bool IsAttachedToShip() => m_attachedToShip;

    /// <summary>
    /// This always returns true in this stub. The game's own check answers false while a menu, chat
    /// or other screen holds the input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
}

public class BaseAI : MonoBehaviour
{
    /// <summary>A player and a creature that is not tamed are enemies.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        // Only the player flag and the tamed flags decide the answer here. The game's own check
        // works from the two characters' factions.
        return a != null && b != null && a.IsPlayer() != b.IsPlayer() && !a.m_tamed && !b.m_tamed;
    }
}

public class HitData
{
    public Character m_attacker;
    public float m_damage = 10f;

    public Character GetAttacker() => m_attacker;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { Material }

        public class SharedData
        {
            public string m_name = string.Empty;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    private void Awake() => instance = this;

    /// <summary>Registers the items by prefab name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null) m_itemByName[Utils.GetPrefabName(item)] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => m_itemByName.TryGetValue(name, out GameObject item) ? item : null;
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public bool m_picked;

    /// <summary>Picks the item once; a picked one can't be picked again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        m_picked = true;
        return true;
    }
}

public class MineRock : MonoBehaviour
{
    public string m_name = string.Empty;
    public DropTable m_dropItems = new DropTable();
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage;
}

public class MineRock5 : MonoBehaviour
{
    public string m_name = string.Empty;
    public DropTable m_dropItems = new DropTable();
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage;
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health <= 0f) Destroy();
    }

    /// <summary>Breaks the piece: its whole object is removed from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class HoverText : MonoBehaviour
{
    public string m_text = string.Empty;

    public string GetHoverText() => Localization.instance.Localize(m_text);
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_allLocations.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => s_allLocations.Remove(this);
}

public class SpawnArea : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnRadius = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class RuneStone : MonoBehaviour
{
}

public class Vegvisir : MonoBehaviour
{
}

public class Trader : MonoBehaviour
{
    public string m_name = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

/// <summary>A portal: its tag lives in its network object; it is connected while another portal shares the tag.</summary>
public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, string.Empty) : string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text ?? string.Empty);
    }

    public bool HaveTarget()
    {
        string tag = GetText();
        if (string.IsNullOrEmpty(tag)) return false;
        foreach (TeleportWorld other in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            if (other != this && other.GetText() == tag) return true;
        }

        return false;
    }
}

public class TombStone : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    /// <summary>
    /// Both arguments are ignored here, so nothing about the owner is stored. The game's Setup
    /// writes the owner's name and id into the grave's network data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
    }
}

public class Ship : MonoBehaviour
{
    private static readonly List<Ship> s_currentShips = new List<Ship>();

    public static List<Ship> Instances => s_currentShips;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => s_currentShips.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() => s_currentShips.Remove(this);
}

public class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new List<Vagon>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_instances.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => m_instances.Remove(this);
}

/// <summary>The game's input: keys through the engine, buttons and the scroll wheel as the host sets them.</summary>
public static class ZInput
{
    public static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
    public static float s_scrollWheel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_buttonsDown.Contains(name);

    /// <summary>
    /// This answers exactly like GetButton: it stays true for as long as the name is in
    /// s_buttonsDown. The game's GetButtonDown is true only in the frame the button went down.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttonsDown.Contains(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    /// <summary>
    /// Only 0 or 1 comes back here. The game's axes give graded values.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetAxis(string name) => s_buttonsDown.Contains(name) ? 1f : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => s_scrollWheel;
}
