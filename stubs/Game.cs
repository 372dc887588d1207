// Stand-in for the game's own assembly: the classes that the mod reads and patches, with the
// behaviour it relies on, and StandInGame.Load, which loads the vanilla content (prefabs, items,
// creatures, the Hammer's piece table, shaders and the local player) as the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class DropTable
{
}

public sealed class EffectList
{
    /// <summary>
    /// This spawns nothing and returns an empty array, whereas the game instantiates each effect
    /// prefab at the position.
    /// </summary>
    public GameObject[] Create(Vector3 position, Quaternion rotation) => new GameObject[0];
}

public sealed class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// This does nothing, whereas the game sets the trigger on the animator and syncs it.
    /// </summary>
    public void SetTrigger(string name)
    {
    }
}

public static class ZDOVars
{
    public static readonly string s_tameLastFeeding = "TameLastFeeding";
    public static readonly string s_tameTimeLeft = "TameTimeLeft";
    public static readonly string s_tamed = "Tamed";
}

/// <summary>The networked state of one object: values by key, and the client that owns it.</summary>
public sealed class ZDO
{
    private readonly Dictionary<string, object> m_values = new();
    private long m_owner;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public void Set(string key, long value) => m_values[key] = value;
    public void Set(string key, float value) => m_values[key] = value;
    public void Set(string key, bool value) => m_values[key] = value;
    public long GetLong(string key, long defaultValue = 0L) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
    public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);

    private T Get<T>(string key, T defaultValue) => m_values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>Every live object gets a ZDO, owned by this client.</summary>
    private void Awake()
    {
        if (ZNet.instance != null)
        {
            m_zdo = new ZDO();
            m_zdo.SetOwner(ZNet.instance.GetUID());
        }
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.instance.GetUID();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.instance.GetUID());
    public ZDO GetZDO() => m_zdo;
}

public sealed class ZNet : MonoBehaviour
{
    private static readonly DateTime s_worldStart = new(2026, 1, 1);

    public static ZNet instance { get; private set; }

    private void Awake() => instance = this;

    /// <summary>
    /// This is always 1 here, whereas the game returns this session's own id.
    /// </summary>
    public long GetUID() => 1L;

    /// <summary>Network time advances with the frames.</summary>
    public DateTime GetTime() => s_worldStart.AddSeconds(Time.time);
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public sealed class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
    }

    public sealed class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public PieceTable m_buildPieces;
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Fills the stacks of that item, then empty slots, until the inventory is full; returns how many went in.</summary>
    public int AddItem(GameObject prefab, int amount)
    {
        ItemDrop.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        int added = 0;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared == shared))
        {
            int n = Math.Min(amount - added, shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += n;
            added += n;
        }
        // Slots here hold stacks only, with no grid position, unlike the game's inventory.
        while (added < amount && m_inventory.Count < m_width * m_height)
        {
            int n = Math.Min(amount - added, shared.m_maxStackSize);
            m_inventory.Add(new ItemDrop.ItemData { m_shared = shared, m_stack = n });
            added += n;
        }
        return added;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
    }
}

public sealed class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems;
    public GameObject m_open;
    public GameObject m_closed;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_inventory = new Inventory(m_width, m_height);
    }

    private void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        m_inventory = null;
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        // The text is fixed here. The game's version also marks an empty container, shows the key
        // binding, and checks access when m_checkGuardStone is set.
        return m_name + "\n[E] Open";
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();
    public string m_name = "";
    public float m_health = 10f;
    /// <summary>
    /// Current health lives in this field rather than in the object's ZDO as in the game, so it is
    /// not shared over the network.
    /// </summary>
    private float m_currentHealth;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_currentHealth = m_health;
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters) =>
        characters.AddRange(s_characters.Where(c => c != null && (c.transform.position - point).sqrMagnitude <= radius * radius));

    public bool IsDead() => m_currentHealth <= 0f;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_currentHealth = Math.Min(health, m_health);
    public void Heal(float hp, bool showText = true) => SetHealth(m_currentHealth + hp);
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public ZSyncAnimation GetZAnim() => GetComponent<ZSyncAnimation>();
    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO()?.Set(ZDOVars.s_tamed, tamed);
}

public class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new();
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    private HashSet<string> m_knownRecipes;
    private PieceTable m_buildPieces;
    private List<Piece> m_buildPieceList = new();

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
        // The profile of a player who has built a chest before, holding the Hammer.
        m_knownRecipes = new HashSet<string> { "$piece_chest_wood" };
        m_buildPieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // The list is built once, when the player wakes, so pieces added to the Hammer later are
        // missing from GetBuildPieces; the game rebuilds it as the tool and the known recipes
        // change.
        UpdateAvailablePiecesList();
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);

    private void UpdateAvailablePiecesList() =>
        m_buildPieceList = m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p != null && IsRecipeKnown(p.m_name)).ToList();

    /// <summary>The Hammer pieces this player can build.</summary>
    public List<Piece> GetBuildPieces() => m_buildPieceList;
}

public sealed class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 60f;
    public EffectList m_sootheEffect = new();
    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed() => m_character.IsTamed();

    /// <summary>Hungry while the last feeding is older than the fed duration.</summary>
    public bool IsHungry() => m_nview.IsValid()
        && (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding))).TotalSeconds > m_fedDuration;

    public float GetRemainingTime() => m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);

    /// <summary>
    /// This only sets the tamed flag, whereas the game's taming also plays the tamed effect and
    /// shows a message to nearby players.
    /// </summary>
    private void Tame() => m_character.SetTamed(true);

    /// <summary>While fed, calm and wild, the owner counts the taming time down and tames at zero.</summary>
    private void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry() || m_monsterAI.IsAlerted())
        {
            return;
        }
        // This subtracts each frame's time, whereas the game ticks the countdown on a repeating
        // timer.
        float left = Math.Max(0f, GetRemainingTime() - Time.deltaTime);
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f)
        {
            Tame();
        }
    }
}

public sealed class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new();
    public bool m_alerted;
    public bool m_despawnInDay;
    public bool m_eventCreature;

    /// <summary>
    /// Alertness is a plain field set from outside, whereas the game's AI raises it itself when it
    /// notices a target.
    /// </summary>
    public bool IsAlerted() => m_alerted;
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;
    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;
}

public sealed class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Max }

    [Flags]
    public enum UsageTagFlags { None = 0 }

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public UsageTagFlags m_usage;
    public bool m_groundPiece;
    public bool m_clipGround;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    public Sprite m_icon;
}

public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public sealed class CraftingStation : MonoBehaviour
{
}

public sealed class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
}

/// <summary>The host's side of the game: loading a world with the vanilla content.</summary>
public static class StandInGame
{
    public static void Load()
    {
        foreach (string shader in new[] { "Custom/Creature", "Custom/Piece", "Standard" })
        {
            Shader.Register(shader);
        }
        var prefabs = new GameObject("_GamePrefabs");
        prefabs.SetActive(false);
        var net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();
        ZNetScene scene = net.AddComponent<ZNetScene>();
        ObjectDB db = net.AddComponent<ObjectDB>();

        GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            scene.m_prefabs.Add(go);
            return go;
        }
        ItemDrop Item(string name, string itemName, int maxStack)
        {
            ItemDrop item = Prefab(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared = new ItemDrop.SharedData { m_name = itemName, m_maxStackSize = maxStack };
            db.m_items.Add(item.gameObject);
            return item;
        }
        GameObject Visual(GameObject parent, string name, string shader)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var box = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0.5f, 1f, 0.5f), new Vector3(-0.5f, 1f, 0.5f) };
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertices = box, triangles = new[] { 0, 2, 1, 0, 3, 2 } };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader));
            go.AddComponent<BoxCollider>();
            return go;
        }
        void Creature(string name, string displayName, float health, params ItemDrop[] food)
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<ZSyncAnimation>();
            Character character = go.AddComponent<Character>();
            character.m_name = displayName;
            character.m_health = health;
            go.AddComponent<MonsterAI>().m_consumeItems = food.ToList();
            go.AddComponent<Tameable>();
            Visual(go, "Body", "Custom/Creature");
        }

        ItemDrop wood = Item("Wood", "$item_wood", 50);
        Item("FineWood", "$item_finewood", 50);
        Item("Bronze", "$item_bronze", 50);
        Item("Dandelion", "$item_dandelion", 50);
        ItemDrop raspberries = Item("Raspberry", "$item_raspberries", 50);
        ItemDrop blueberries = Item("Blueberries", "$item_blueberries", 50);
        ItemDrop carrot = Item("Carrot", "$item_carrot", 50);
        ItemDrop meat = Item("RawMeat", "$item_meat_raw", 50);
        ItemDrop hammer = Item("Hammer", "$item_hammer", 1);
        PieceTable table = hammer.gameObject.AddComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = table;

        CraftingStation workbench = Prefab("piece_workbench").AddComponent<CraftingStation>();
        GameObject chest = Prefab("piece_chest_wood");
        chest.AddComponent<ZNetView>();
        Piece piece = chest.AddComponent<Piece>();
        piece.m_name = "$piece_chest_wood";
        piece.m_craftingStation = workbench;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } };
        piece.m_icon = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
        chest.AddComponent<WearNTear>().m_new = Visual(chest, "New", "Custom/Piece");
        Container container = chest.AddComponent<Container>();
        container.m_name = "$piece_chest_wood";
        container.m_width = 5;
        container.m_closed = Visual(chest, "Lid", "Custom/Piece");
        table.m_pieces.Add(chest);

        Creature("Boar", "$enemy_boar", 20f, raspberries, blueberries, carrot);
        Creature("Wolf", "$enemy_wolf", 80f, meat);

        GameObject player = Prefab("Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>().m_name = "Player";
        Object.Instantiate(player, Vector3.zero, Quaternion.identity);

        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
    }
}
