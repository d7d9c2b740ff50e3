// Stand-in for the game that the plugin patches (global namespace): its network objects, people,
// items and tombstones, building, fishing, story and console, each with plain working bodies and the
// members that the plugin calls. The host (example/) makes the world: create ZNet, ZDOMan, ZNetScene,
// ZoneSystem, Game and InventoryGui, then objects with components.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same value on every run and machine, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own version of this method keeps two running hashes over alternating
            // characters and then combines them, so the numbers from this stub differ from the
            // game's for the same string.
            int hash = 5381;
            foreach (char c in str)
            {
                hash = (hash * 33) ^ c;
            }
            return hash;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

// --- Network ---

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    public ZDOID m_uid;
    // The peer that simulates this object; 0 when nobody does.
    public long m_owner;
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
    }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public long GetMyID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), prefab, position) { m_owner = m_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZNet
{
    public static ZNet instance;

    public ZNet()
    {
        instance = this;
    }
}

public class ZPackage
{
    private readonly byte[] m_data;

    public ZPackage(byte[] data)
    {
        m_data = data;
    }

    public byte[] GetArray() => m_data;
}

public class ZSteamSocket
{
    private readonly Queue<byte[]> m_sendQueue = new Queue<byte[]>();

    /// <summary>
    /// Packages here are only queued and never sent, so GetSendQueueSize counts every byte ever
    /// passed in and only grows; the game's socket hands them to Steam networking, and its count
    /// falls as they leave.
    /// </summary>
    public void Send(ZPackage pkg) => m_sendQueue.Enqueue(pkg.GetArray());

    public int GetSendQueueSize()
    {
        int size = 0;
        foreach (byte[] data in m_sendQueue)
        {
            size += data.Length;
        }
        return size;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.m_owner == ZDOMan.instance.GetMyID();

    public bool HasOwner() => IsValid() && m_zdo.m_owner != 0L;

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.m_owner = ZDOMan.instance.GetMyID();
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    public ZNetScene()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) ? view.gameObject : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO().m_uid);
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}

public static class ZLog
{
    public static void LogError(object o) => Debug.LogError(o);
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Jump", KeyCode.Space },
        { "Use", KeyCode.E }
    };

    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}

// --- People ---

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
    // Four backpack rows and a fifth for equipment slots.
    protected Inventory m_inventory = new Inventory(8, 5);
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;

    public ItemDrop.ItemData RightItem { get; set; }
    public ItemDrop.ItemData LeftItem { get; set; }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// A replaced item keeps m_equipped true here, unlike the game, which unequips whatever the
    /// slot held before equipping the new item.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            default: RightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID;
    public string m_playerName = "";
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public bool m_attached;
    public bool m_attachedToShip;
    public bool m_teleporting;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly List<string> m_statusEffects = new List<string>();

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public bool IsTeleporting() => m_teleporting;

    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    public bool IsAttached() => m_attached;

    public bool IsAttachedToShip() => m_attached && m_attachedToShip;

    public void AttachStop() => m_attached = false;

    // The HUD is not drawn here.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    // Learns every piece of the build tools in the inventory.
    public void UpdateKnownRecipesList()
    {
        // The game learns a piece only once the player has found what building it needs; this stub
        // learns every piece of every build tool at once.
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_shared.m_buildPieces == null) continue;
            foreach (GameObject piece in item.m_shared.m_buildPieces.m_pieces)
            {
                m_knownRecipes.Add(piece.name);
            }
        }
    }

    public void OnSpawned(bool spawnValkyrie)
    {
        if (spawnValkyrie)
        {
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Valkyrie"), transform.position, Quaternion.identity);
        }
        Message(MessageHud.MessageType.Center, "$msg_spawned");
    }

    // Reads the player's custom data, one "key=value" line each.
    public void Load(ZPackage pkg)
    {
        // The game's Load reads a binary record of the whole player; only the custom data is
        // rebuilt here, from text lines.
        foreach (string line in Encoding.UTF8.GetString(pkg.GetArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = line.IndexOf('=');
            m_customData[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
    }

    // The game's per-frame input and movement are not rebuilt here.
    public void Update()
    {
    }
}

public class Game
{
    public static Game instance;
    public GameObject m_playerPrefab;
    private bool m_respawnWait;

    public Game()
    {
        instance = this;
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        m_respawnWait = true;
        GameObject go = UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        m_respawnWait = false;
        return player;
    }
}

// --- Items ---

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None,
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            Tool,
            Fish,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Utility
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType;
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    // Tops up matching stacks, then takes the first free slot; false if some of it is left over.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (held.m_shared.m_name != item.m_shared.m_name || held.m_quality != item.m_quality) continue;
            int moved = Math.Min(held.m_shared.m_maxStackSize - held.m_stack, item.m_stack);
            if (moved <= 0) continue;
            held.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) return true;
        }
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (AddItem(item, new Vector2i(x, y))) return true;
            }
        }
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (AddItem(item)) fromInventory.RemoveItem(item);
        }
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces))
            {
                tables.Add(item.m_shared.m_buildPieces);
            }
        }
    }

    // The game recounts the weight and redraws the grid here; nothing is drawn here.
    private void Changed()
    {
    }
}

// --- Tombstones ---

public class Container : MonoBehaviour
{
    public int m_width = 8;
    public int m_height = 5;
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    // Writes the item count to the network object, where other peers read the container.
    private void Save() => GetComponent<ZNetView>().GetZDO().Set("items", m_inventory.NrOfItems());

    // The server's answer to a take-all request.
    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
        // The game serializes the whole inventory into the object as a string. This stub stores
        // only the count, as a long under "items", so another peer cannot rebuild the contents
        // from it.
        Save();
        TombStone tombStone = GetComponent<TombStone>();
        if (tombStone != null && m_inventory.NrOfItems() == 0) tombStone.OnTakeAllSuccess();
    }
}

public class TombStone : MonoBehaviour
{
    public void Setup(long ownerUID) => GetComponent<ZNetView>().GetZDO().Set("owner", ownerUID);

    private bool IsOwner() => Player.m_localPlayer != null && GetComponent<ZNetView>().GetZDO().GetLong("owner") == Player.m_localPlayer.GetPlayerID();

    private void GiveBoost() => Player.m_localPlayer.m_statusEffects.Add("CorpseRun");

    public bool EasyFitInInventory(Player player)
    {
        Inventory inventory = player.GetInventory();
        int free = inventory.GetWidth() * inventory.GetHeight() - inventory.NrOfItems();
        return GetComponent<Container>().GetInventory().NrOfItems() <= free;
    }

    public void OnTakeAllSuccess()
    {
        GiveBoost();
        GetComponent<ZNetView>().Destroy();
    }
}

public class InventoryGui
{
    public static InventoryGui instance;
    private Container m_currentContainer;
    private bool m_visible;
    public ItemDrop.ItemData m_dragItem;

    public InventoryGui()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        CloseContainer();
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    public void CloseContainer() => m_currentContainer = null;

    /// <summary>
    /// The inventory and amount are dropped here; the game also records which inventory the dragged
    /// item came from and how many it holds.
    /// </summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
    }

    // The Take All button: asks the server, which grants it here at once.
    public void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.RPC_TakeAllResponse(Player.m_localPlayer.GetPlayerID(), true);
    }
}

// --- Building ---

public class FejdStartup : MonoBehaviour
{
    // The main menu's own set-up is not rebuilt here.
    private void Awake()
    {
    }
}

public class Piece : MonoBehaviour
{
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public readonly List<Piece> m_availablePieces = new List<Piece>();

    public void UpdateAvailable(HashSet<string> knownRecipes, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            if (noPlacementCost || knownRecipes.Contains(go.name)) m_availablePieces.Add(go.GetComponent<Piece>());
        }
    }
}

public class BuildUi
{
    public List<PieceButton> m_pieceButtons = new List<PieceButton>();

    public void OnFavoritePieceAdded(string pieceName) => RefreshFavorites();

    public void OnFavoritePieceRemoved(string pieceName) => RefreshFavorites();

    private void RefreshFavorites()
    {
        foreach (PieceButton button in m_pieceButtons)
        {
            button.RefreshFavorite();
        }
    }

    public class PieceButton
    {
        public Piece Piece { get; set; }
        public int m_refreshes;

        public void RefreshFavorite() => m_refreshes++;
    }
}

// --- Fishing ---

public class Fish : MonoBehaviour
{
    public static readonly List<Fish> Instances = new List<Fish>();
    private ZNetView m_nview;
    public bool m_visible = true;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    public void SetVisible(bool visible) => m_visible = visible;

    // Swimming is not rebuilt here; the owner would move the fish.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }

    // The fish's item goes to the character's inventory and the fish is gone.
    public bool Pickup(Humanoid character)
    {
        if (!m_nview.IsValid() || !character.GetInventory().AddItem(GetComponent<ItemDrop>().m_itemData.Clone())) return false;
        m_nview.Destroy();
        return true;
    }
}

public class Projectile : MonoBehaviour
{
    private Character m_owner;

    public void Setup(Character owner) => m_owner = owner;

    // The projectile's own damage and effects are not rebuilt here.
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
    }
}

public class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> s_instances = new List<FishingFloat>();
    public Character m_owner;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    public static FishingFloat FindFloat(Character owner) => s_instances.Find(f => f.m_owner == owner);
}

public enum LiquidType
{
    All,
    Water,
    Tar
}

public static class Floating
{
    // There are no water volumes here: the level is the world's sea level.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}

public class Heightmap
{
    public enum Biome
    {
        None,
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        AshLands,
        DeepNorth,
        Ocean
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    // The ground is flat here, at a height the host sets.
    public float m_groundHeight;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public ZoneSystem()
    {
        instance = this;
    }

    public float GetSolidHeight(Vector3 p) => m_groundHeight;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    // The game's spawning rounds are not rebuilt here.
    public void UpdateSpawning()
    {
    }

    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
    }
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

// --- Story ---

public class CinematicsManager
{
    public static readonly string[] m_cinematics = { "intro", "blackforest", "swamp", "mountains", "plains", "mistlands", "ashlands", "deepnorth", "outro", "credits" };
    private const float Length = 60f;
    // Played on the next sleep.
    private static string m_dreamCinematic = "";
    public static string m_playing;
    private static float m_endTime;

    public static bool Play(string name, Action onEnd)
    {
        if (Array.IndexOf(m_cinematics, name) < 0) return false;
        m_playing = name;
        m_endTime = Time.time + Length;
        return true;
    }

    public static bool IsPlaying() => m_playing != null && Time.time < m_endTime;

    private static void OnSleep()
    {
        if (!string.IsNullOrEmpty(m_dreamCinematic)) Play(m_dreamCinematic, null);
    }
}

public class DreamTexts
{
    public List<DreamText> m_texts = new List<DreamText>();

    // A text whose keys are met and whose chance comes up; null when none does.
    public DreamText GetRandomDreamText()
    {
        List<DreamText> texts = m_texts.FindAll(t => t.m_trueKeys.TrueForAll(ZoneSystem.instance.GetGlobalKey) && !t.m_falseKeys.Exists(ZoneSystem.instance.GetGlobalKey) && UnityEngine.Random.Range(0f, 1f) < t.m_chanceToDream);
        return texts.Count > 0 ? texts[UnityEngine.Random.Range(0, texts.Count)] : null;
    }

    public class DreamText
    {
        public string m_text = "";
        public float m_chanceToDream = 0.1f;
        public List<string> m_trueKeys = new List<string>();
        public List<string> m_falseKeys = new List<string>();
    }
}

public class Terminal
{
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    // The game's own commands are not rebuilt here.
    public static void InitTerminal()
    {
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(new ConsoleEventArgs(args, this));
        else AddString("Unknown command: " + args[0]);
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string[] args, Terminal context)
        {
            Args = args;
            Context = context;
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }
}
