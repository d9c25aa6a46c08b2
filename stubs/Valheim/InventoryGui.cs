// Stand-in for the game's inventory and crafting panel (InventoryGui): its tabs, recipe list,
// requirement rows and craft button, built in Awake as plain objects, and the game's own crafting
// list and crafting. The host opens it with Show and presses its buttons through onClick.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>One entry of the recipe list: a recipe, and the item it is for on the upgrade tab.</summary>
public readonly struct RecipeDataPair
{
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
    {
        Recipe = recipe;
        ItemData = item;
        InterfaceElement = element;
        CanCraft = canCraft;
    }

    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public GameObject InterfaceElement { get; }
    public bool CanCraft { get; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Button m_tabCraft, m_tabUpgrade, m_craftButton, m_variantButton;
    public Image m_minStationLevelIcon;
    public TMP_Text m_itemCraftType;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 32f;
    private float m_recipeListBaseSize = 320f;
    public GameObject m_recipeElementPrefab;
    public GameObject[] m_recipeRequirementList;

    public RecipeDataPair m_selectedRecipe;
    public readonly List<RecipeDataPair> m_availableRecipes = new();
    private bool m_upgradeTab;

    private void Awake()
    {
        instance = this;
        var tabs = Child(transform, "TabsButtons").transform;
        m_tabCraft = Tab(tabs, "CRAFT", 0f, OnTabCraftPressed);
        m_tabUpgrade = Tab(tabs, "UPGRADE", 100f, OnTabUpgradePressed);

        m_craftButton = Child(transform, "CraftButton", typeof(Button), typeof(UITooltip)).GetComponent<Button>();
        Child(m_craftButton.transform, "Text", typeof(TMP_Text));
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_variantButton = Child(transform, "VariantButton", typeof(Button)).GetComponent<Button>();
        m_minStationLevelIcon = Child(transform, "MinStationLevel", typeof(Image)).GetComponent<Image>();
        m_itemCraftType = Child(transform, "ItemCraftType", typeof(TMP_Text)).GetComponent<TMP_Text>();
        m_recipeListRoot = (RectTransform)Child(transform, "RecipeList").transform;

        m_recipeElementPrefab = new GameObject("RecipeElement", typeof(Button));
        Child(m_recipeElementPrefab.transform, "icon", typeof(Image));
        Child(m_recipeElementPrefab.transform, "name", typeof(TMP_Text));

        m_recipeRequirementList = new GameObject[4];
        for (var i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var row = m_recipeRequirementList[i] = Child(transform, "res" + i, typeof(UITooltip));
            Child(row.transform, "res_icon", typeof(Image));
            Child(row.transform, "res_name", typeof(TMP_Text));
            Child(row.transform, "res_amount", typeof(TMP_Text));
        }
    }

    private static GameObject Child(Transform parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.parent = parent;
        return go;
    }

    private static Button Tab(Transform row, string label, float x, UnityAction pressed)
    {
        var tab = Child(row, label, typeof(Button)).GetComponent<Button>();
        Child(tab.transform, "Text", typeof(TMP_Text)).GetComponent<TMP_Text>().text = label;
        Child(tab.transform, "KeyHint", typeof(UIInputHint));
        var rt = (RectTransform)tab.transform;
        rt.anchoredPosition = new Vector2(x, 0f);
        rt.rect = new Rect(0f, 0f, 100f, 40f);
        tab.onClick.AddListener(pressed);
        return tab;
    }

    /// <summary>Opens the panel, as at a station or with the inventory key.</summary>
    public void Show()
    {
        gameObject.SetActive(true);
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => gameObject.SetActive(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabCraftPressed()
    {
        m_upgradeTab = false;
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabUpgradePressed()
    {
        m_upgradeTab = true;
        UpdateCraftingPanel(false);
    }

    /// <summary>The game's own list: what can be crafted here, or what in the inventory can be
    /// upgraded here. The upgrade tab shows only at a station.</summary>
    private void UpdateCraftingPanel(bool focusView)
    {
        var player = Player.m_localPlayer;
        var station = player.GetCurrentCraftingStation();
        m_tabUpgrade.gameObject.SetActive(station);
        if (!station) m_upgradeTab = false;
        m_tabCraft.interactable = m_upgradeTab;
        m_tabUpgrade.interactable = !m_upgradeTab;

        bool Here(Recipe r) => r && r.m_enabled && player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)
            && (!r.m_craftingStation || station && r.m_craftingStation.m_name == station.m_name);
        if (m_upgradeTab)
        {
            UpdateRecipeList(new List<Recipe>());
            foreach (var item in player.GetInventory().GetAllItems())
            {
                var recipe = ObjectDB.instance.GetRecipe(item);
                if (item.m_shared.m_maxStackSize == 1 && Here(recipe)) AddRecipeToList(player, recipe, item, CanCraft(player, recipe, item.m_quality + 1));
            }
        }
        else UpdateRecipeList(ObjectDB.instance.m_recipes.Where(Here).ToList());
        SetRecipe(m_availableRecipes.Count > 0 ? 0 : -1, focusView);
    }

    private static bool CanCraft(Player player, Recipe recipe, int quality)
        => recipe.m_resources.All(r => player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(quality));

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (var pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        var player = Player.m_localPlayer;
        foreach (var recipe in recipes) AddRecipeToList(player, recipe, null, CanCraft(player, recipe, 1));
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        var index = m_availableRecipes.Count;
        var element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, index * -m_recipeListSpace);
        element.transform.Find("icon").GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
        var label = element.transform.Find("name").GetComponent<TMP_Text>();
        label.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        label.color = canCraft ? Color.white : Color.grey;
        element.GetComponent<Button>().onClick.AddListener(() => SetRecipe(index, false));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    /// <summary>
    /// The center argument is ignored in this stub, so picking an entry never scrolls the recipe
    /// list, unlike the game, which centers the list on the selected entry when it is true.
    /// </summary>
    private void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 ? m_availableRecipes[index] : default;
        UpdateRecipe(Player.m_localPlayer, 0f);
    }

    /// <summary>Fills the requirement rows and the craft button for the selected entry.</summary>
    private void UpdateRecipe(Player player, float dt)
    {
        // The dt argument is ignored in this stub, which keeps no craft timer, unlike the game,
        // which advances its crafting progress with it here.
        var recipe = m_selectedRecipe.Recipe;
        var item = m_selectedRecipe.ItemData;
        var quality = item != null ? item.m_quality + 1 : 1;
        for (var i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var row = m_recipeRequirementList[i].transform;
            if (!recipe || i >= recipe.m_resources.Length) { HideRequirement(row); continue; }
            var res = recipe.m_resources[i];
            var name = Localization.instance.Localize(res.m_resItem.m_itemData.m_shared.m_name);
            row.Find("res_icon").gameObject.SetActive(true);
            row.Find("res_icon").GetComponent<Image>().sprite = res.m_resItem.m_itemData.GetIcon();
            row.Find("res_name").gameObject.SetActive(true);
            row.Find("res_name").GetComponent<TMP_Text>().text = name;
            row.Find("res_amount").gameObject.SetActive(true);
            row.Find("res_amount").GetComponent<TMP_Text>().text = res.GetAmount(quality).ToString();
            row.GetComponent<UITooltip>().m_text = name;
        }
        m_craftButton.GetComponentInChildren<TMP_Text>(true).text = item != null ? "Upgrade" : "Craft";
        m_craftButton.interactable = recipe && m_selectedRecipe.CanCraft;
        m_itemCraftType.text = recipe ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : "";
        var station = player.GetCurrentCraftingStation();
        m_minStationLevelIcon.gameObject.SetActive(recipe && station && station.GetLevel() < recipe.GetRequiredStationLevel(quality));
    }

    public static void HideRequirement(Transform elementRoot)
    {
        foreach (var part in new[] { "res_icon", "res_name", "res_amount" }) elementRoot.Find(part).gameObject.SetActive(false);
        elementRoot.GetComponent<UITooltip>().m_text = "";
    }

    /// <summary>Crafts the selected recipe, or upgrades the selected item, from the inventory's materials.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        // In this stub, pressing the button crafts or upgrades at once, taking the materials and
        // refreshing the panel in the same call, unlike the game, which starts a timed craft that
        // finishes later.
        var player = Player.m_localPlayer;
        var recipe = m_selectedRecipe.Recipe;
        var item = m_selectedRecipe.ItemData;
        if (!recipe || !m_selectedRecipe.CanCraft) return;
        var inv = player.GetInventory();
        foreach (var r in recipe.m_resources) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(item != null ? item.m_quality + 1 : 1));
        if (item != null) item.m_quality++;
        else inv.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        UpdateCraftingPanel(false);
    }
}
