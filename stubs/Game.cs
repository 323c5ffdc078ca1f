// Stand-in for the game's own classes (global namespace, as in the game): a plain replacement
// holding only what the plug-in calls, plus the fields that a world is set up with.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour {
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public string m_hoverName = "";
    // The game counts a creature with no stars as level 1.
    public int m_level = 1;
    public bool m_tamed;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public string GetHoverName() => m_hoverName;
    public virtual bool IsPlayer() => false;
    public int GetLevel() => m_level;
    public bool IsTamed() => m_tamed;

    public ZDOID GetZDOID() => gameObject.TryGetComponent(out ZNetView view) ? view.GetZDO().m_uid : new ZDOID();

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters) {
        characters.AddRange(s_characters.FindAll(c => Vector3.Distance(c.transform.position, point) <= radius));
    }
}

public class Humanoid : Character { }

public class Player : Humanoid {
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private readonly Inventory m_inventory = new Inventory();

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_name;
    public long GetPlayerID() => GetZDOID().ID;
    /// <summary>
    /// Place mode and cutscenes are fixed off in this stub, where the game reports the player's
    /// real state.
    /// </summary>
    public bool InPlaceMode() => false;
    public bool InCutscene() => false;
    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// This stub prints the message to the console instead of showing it on the game's message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) {
        System.Console.WriteLine("Message " + type + ": " + msg);
    }

    /// <summary>
    /// Update does nothing in this stub, while the game's Player reads input and moves in it each
    /// frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class MonsterAI : MonoBehaviour {
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    // Seconds until the creature next moves at random.
    public float m_randomMoveTimer;

    public void ResetRandomMovement() => m_randomMoveTimer = m_randomMoveInterval;
}

public class Tameable : MonoBehaviour {
    /// <summary>A creature that follows nobody starts following the user; one that follows stops.</summary>
    public void Command(Humanoid user, bool message = true) {
        ZDO zdo = ((ZNetView)gameObject.GetComponent(typeof(ZNetView))).GetZDO();
        zdo.Set("follow", zdo.GetString("follow", "") == "" ? ((Player)user).GetPlayerName() : "");
    }
}

public class MessageHud {
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Terminal : MonoBehaviour {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text) {
        if (!string.IsNullOrEmpty(text)) System.Console.WriteLine("Game runs command: " + text);
    }
}

public class Console : Terminal {
    public static Console instance;
    private void Awake() => instance = this;
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour {
    public static Chat instance;
    public bool m_hasFocus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_hasFocus;
}

public class TextViewer : MonoBehaviour {
    public static TextViewer instance;
    private void Awake() => instance = this;
    public bool IsVisible() => false;
}

public class GameCamera : MonoBehaviour {
    public float m_zoomSens = 10f;
    private float m_shownZoomSens = 10f;

    public static bool InFreeFly() => false;

    /// <summary>
    /// This stub passes a fixed step of 0.02 seconds, where the game uses the frame's own time.
    /// </summary>
    private void LateUpdate() => UpdateCamera(0.02f);

    /// <summary>The game zooms with the mouse wheel at m_zoomSens; the stand-in reports when that changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt) {
        if (m_zoomSens != m_shownZoomSens) System.Console.WriteLine("Camera zoom sensitivity " + (m_shownZoomSens = m_zoomSens));
    }
}

/// <summary>
/// These screens always report closed in this stub, as do the console and text viewer, where the
/// game reports each screen's state.
/// </summary>
public class Minimap { public static bool IsOpen() => false; }
public class Menu { public static bool IsVisible() => false; }
public class TextInput { public static bool IsVisible() => false; }
public class InventoryGui { public static bool IsVisible() => false; }
public class StoreGui { public static bool IsVisible() => false; }

public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    public class ItemData {
        public SharedData m_shared = new SharedData();
        public Sprite GetIcon() => m_shared.m_icons[0];

        public class SharedData {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[1];
        }
    }
}

public class Inventory {
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class EffectList {
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public bool HasEffects() => m_effectPrefabs.Length > 0;

    public class EffectData {
        public GameObject m_prefab;
    }
}

public class Localization {
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>A "$key" with a translation gives the translation; any other text is given back.</summary>
    public string Localize(string text) {
        // Only a text that is one whole "$key" is translated here; the game's Localization
        // replaces each $ token inside a longer text.
        return text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out string word) ? word : text;
    }

    private void AddWord(string key, string text) => m_translations[key] = text;
}
