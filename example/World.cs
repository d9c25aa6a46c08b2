using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The host's part of a visit: the world that the game would load, made of the stand-ins. Items,
/// their recipes, a workbench (level 2) and a forge, the player at the workbench, and the crafting
/// panel. The plug-ins are started before it, as the game loads its mods first.
/// </summary>
public static class World
{
    public static ItemDrop Wood, Stone, Feathers, Bronze, Club, Sword, Hammer, Arrows;
    public static CraftingStation Workbench, Forge;
    public static Player Player;
    public static InventoryGui Gui;

    /// <summary>The player's things: a hammer on the hotbar, a club, a club of quality 3, a bronze
    /// sword, 45 arrows (made 20 at a time), 10 wood; every other cell holds 50 stone.</summary>
    public static ItemDrop.ItemData HammerHeld, ClubMade, ClubUpgraded, SwordMade, ArrowStack;

    public static Player Enter()
    {
        Object.World.Clear();
        var words = Localization.instance;
        Wood = Prefab("wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50);
        Stone = Prefab("stone", "Stone", ItemDrop.ItemData.ItemType.Material, 50);
        Feathers = Prefab("feathers", "Feathers", ItemDrop.ItemData.ItemType.Material, 50);
        Bronze = Prefab("bronze", "Bronze", ItemDrop.ItemData.ItemType.Material, 50);
        Club = Prefab("club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        Sword = Prefab("sword_bronze", "Bronze sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        Hammer = Prefab("hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        Arrows = Prefab("arrow_wood", "Wood arrows", ItemDrop.ItemData.ItemType.Ammo, 100);
        foreach (var tool in new[] { Club, Sword, Hammer })
        {
            tool.m_itemData.m_shared.m_useDurability = true;
            tool.m_itemData.m_shared.m_durabilityPerLevel = 50f;
        }

        Workbench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        Workbench.m_name = "$piece_workbench";
        Workbench.m_level = 2;
        Workbench.m_craftItemDoneEffects.m_effectPrefabs = new[] { new GameObject("vfx_craft") };
        Forge = new GameObject("forge").AddComponent<CraftingStation>();
        Forge.m_name = "$piece_forge";
        words.AddWord("piece_workbench", "Workbench");
        words.AddWord("piece_forge", "Forge");

        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        db.m_recipes.Add(Recipe(Club, Workbench, 1, Need(Wood, 6, 3)));
        db.m_recipes.Add(Recipe(Sword, Forge, 1, Need(Bronze, 8, 4), Need(Wood, 2, 0)));
        db.m_recipes.Add(Recipe(Hammer, Workbench, 1, Need(Wood, 3, 1), Need(Stone, 2, 1)));
        db.m_recipes.Add(Recipe(Arrows, Workbench, 20, Need(Wood, 8, 0), Need(Feathers, 2, 0)));

        Player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.transform.position = new Vector3(10f, 0f, 5f);
        Player.m_currentStation = Workbench;
        foreach (var r in db.m_recipes) Player.m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
        var inv = Player.GetInventory();
        HammerHeld = Put(Hammer, 0, 0);
        ClubMade = Put(Club, 0, 1);
        ClubUpgraded = Put(Club, 1, 1);
        ClubUpgraded.m_quality = 3;
        ClubUpgraded.m_durability = ClubUpgraded.GetMaxDurability();
        SwordMade = Put(Sword, 2, 1);
        ArrowStack = Put(Arrows, 3, 1);
        ArrowStack.m_stack = 45;
        Put(Wood, 4, 1).m_stack = 10;
        while (inv.CanAddItem(Stone.gameObject, 50)) inv.AddItem(Stone.gameObject, 50);

        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        return Player;
    }

    /// <summary>The panel's tab of that label or name, such as "CRAFT" or "TalmeVikRecycleTab".</summary>
    public static Button Tab(string name) => Gui.m_tabUpgrade.transform.parent.Find(name)?.GetComponent<Button>();

    /// <summary>The texts of a requirement row that shows.</summary>
    public static string Row(GameObject row) => row.transform.Find("res_name").gameObject.activeSelf
        ? row.transform.Find("res_name").GetComponent<TMPro.TMP_Text>().text + " " + row.transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().text
        : null;

    public static string[] Rows() => Gui.m_recipeRequirementList.Select(Row).Where(r => r != null).ToArray();

    /// <summary>The inventory, one line a kind: "Stone 1250".</summary>
    public static string Inventory() => string.Join(", ", Player.GetInventory().GetAllItems()
        .GroupBy(i => Localization.instance.Localize(i.m_shared.m_name) + (i.m_quality > 1 ? " q" + i.m_quality : ""))
        .Select(g => g.Key + " " + g.Sum(i => i.m_stack)));

    /// <summary>What lies in the world: "Feathers 2".</summary>
    public static string Dropped() => string.Join(", ", Object.World.Select(g => g.GetComponent<ItemDrop>()
        is { } d ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) + " " + d.m_itemData.m_stack : g.name));

    private static ItemDrop Prefab(string id, string text, ItemDrop.ItemData.ItemType type, int stack)
    {
        Localization.instance.AddWord("item_" + id, text);
        var drop = new GameObject(id).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + id, m_itemType = type, m_maxStackSize = stack };
        return drop;
    }

    private static Piece.Requirement Need(ItemDrop item, int amount, int perLevel)
        => new() { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };

    private static Recipe Recipe(ItemDrop item, CraftingStation station, int amount, params Piece.Requirement[] needs)
        => new() { name = "Recipe_" + item.name, m_item = item, m_craftingStation = station, m_amount = amount, m_resources = needs };

    private static ItemDrop.ItemData Put(ItemDrop prefab, int x, int y)
    {
        var item = prefab.m_itemData.Clone();
        Player.GetInventory().AddItem(item, new Vector2i(x, y));
        return item;
    }
}
