// Stand-in for the game's own types (Valheim's assembly): the player, items, the inventory grid,
// recipes, crafting stations, texts and popups, with only the members that the add-on, the example
// and the tests call. The host builds the world from them; nothing is loaded from the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct ZDOID { }

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>The station the player stands at, set by the host.</summary>
    public CraftingStation m_currentStation;
    public readonly HashSet<string> m_knownRecipes = new();
    private readonly Inventory m_inventory = new(8, 4);

    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>The game's spawn effects are not stood in for; the host calls it when the player
    /// enters the world, and the add-on patches it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }
}

/// <summary>A grid of cells, one item (or stack) a cell.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width, m_height;

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Takes an amount of a material by name, from any of its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (var it in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            var n = Mathf.Min(amount, it.m_stack);
            RemoveItem(it, n);
            amount -= n;
        }
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool CanAddItem(GameObject prefab, int stack)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        var free = m_width * m_height - m_inventory.Count;
        return Stacks(data).Sum(s => s.m_shared.m_maxStackSize - s.m_stack) + free * data.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Fills the stacks of the same item first, then free cells; false, with nothing
    /// added, when it does not all fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        if (!CanAddItem(prefab, amount)) return false;
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        foreach (var s in Stacks(data))
        {
            var n = Mathf.Min(amount, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += n;
            amount -= n;
        }
        while (amount > 0)
        {
            var it = data.Clone();
            it.m_stack = Mathf.Min(amount, data.m_shared.m_maxStackSize);
            amount -= it.m_stack;
            AddItem(it, FreeCell());
        }
        return true;
    }

    /// <summary>Puts an item into one cell; false when the cell is taken or off the grid.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i cell)
    {
        if (cell.x < 0 || cell.x >= m_width || cell.y < 0 || cell.y >= m_height) return false;
        if (m_inventory.Any(i => i.m_gridPos.x == cell.x && i.m_gridPos.y == cell.y)) return false;
        item.m_gridPos = cell;
        m_inventory.Add(item);
        return true;
    }

    private IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData like) => m_inventory.Where(i =>
        i.m_shared.m_name == like.m_shared.m_name && i.m_quality == like.m_quality && i.m_stack < i.m_shared.m_maxStackSize);

    private Vector2i FreeCell()
    {
        for (var y = 0; y < m_height; y++)
        for (var x = 0; x < m_width; x++)
            if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Max(1, Mathf.Min(stack, m_itemData.m_shared.m_maxStackSize));

    internal override Component CopyFor(GameObject owner)
    {
        var copy = (ItemDrop)base.CopyFor(owner);
        copy.m_itemData = m_itemData.Clone();
        return copy;
    }

    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Ammo, Trophy, Misc, Tool }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel;
            public Sprite[] m_icons = { new() };
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;

        /// <summary>A copy that shares the item's kind (its SharedData).</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons[0];
    }
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>The cost of making quality 1, or of upgrading to a higher quality from the one below.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    /// <summary>Every quality above the first needs one station level more.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<Recipe> m_recipes = new();

    private void Awake() => instance = this;

    public Recipe GetRecipe(ItemDrop.ItemData item)
        => m_recipes.FirstOrDefault(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public int m_level = 1;
    public EffectList m_craftItemDoneEffects = new();
    public int GetLevel() => m_level;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>Puts each effect into the world at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID zdo)
        => m_effectPrefabs.Select(p => Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public class Localization
{
    public static Localization instance { get; } = new();
    private string m_language = "English";
    private readonly Dictionary<string, string> m_words = new();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>A "$key" text in the player's words; any other text as it is.</summary>
    public string Localize(string text) => text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out var word) ? word : text;
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

/// <summary>A key or gamepad hint on a button.</summary>
public class UIInputHint : MonoBehaviour { }

public delegate void PopupButtonCallback();

public abstract class PopupBase { }

public class YesNoPopup : PopupBase
{
    public readonly string m_header, m_text;
    public readonly PopupButtonCallback m_yes, m_no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText, bool onTop)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

public static class UnifiedPopup
{
    private static readonly Stack<PopupBase> s_popups = new();

    public static void Push(PopupBase popup) => s_popups.Push(popup);
    public static void Pop() => s_popups.TryPop(out _);
    public static PopupBase Showing => s_popups.Count > 0 ? s_popups.Peek() : null;

    /// <summary>The player's answer to the Yes/No popup on top.</summary>
    public static void Answer(bool yes)
    {
        var popup = (YesNoPopup)Showing;
        (yes ? popup.m_yes : popup.m_no)();
    }
}
