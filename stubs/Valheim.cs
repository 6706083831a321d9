// Stand-in for Valheim (assembly_valheim, global namespace): items, inventories, recipes, the local player, the inventory
// screen and the game's words, with the names that RecycleCore reads. No world, network or rendering; the host builds the rest.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object other) => other is Vector2i v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y);
}

/// <summary>Keeps the last message shown to the player, so that the host can show it.</summary>
public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static string LastMessage;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public bool m_equipped, m_cheated;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }
        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;
    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>
    /// Nothing calls Changed, so m_onChanged never fires here. The game's Inventory calls it
    /// whenever its items change.
    /// </summary>
    private void Changed() => m_onChanged?.Invoke();
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Keeps only the text: type, amount and icon are ignored, whereas the game passes them on to
    /// the message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.LastMessage = msg;
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory("Chest", 5, 2);
    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private RectTransform m_player;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private float m_craftTimer = -1f;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_player = (RectTransform)new GameObject("Player", typeof(RectTransform)).transform;
        m_player.SetParent(transform, false);
    }
    public static bool IsVisible() => instance && instance.m_visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) { m_visible = true; m_currentContainer = container; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_visible = false; m_currentContainer = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide(); }
    /// <summary>
    /// Only records the arguments, without creating the drag visual the game builds.
    /// </summary>
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() => instance = this;
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string value) => m_translations[key] = value;
    /// <summary>
    /// A token with no word is left as "$token" here, whereas the game returns it as "[token]".
    /// </summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}
