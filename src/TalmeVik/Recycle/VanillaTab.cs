/*
 * Patches InventoryGui to add a recycle tab, cloned from the upgrade tab, to the crafting panel.
 * While the tab is active, the panel update is replaced: Logic.List fills the recipe list, the
 * requirement rows show what Logic.Gains returns, and the craft button calls Logic.Take. All state
 * is static and shared by the patches. The _active flag selects recycle mode, and Leave clears it
 * when another tab is pressed, the GUI hides, or the station or Logic.On is lost. Private
 * InventoryGui members are reached through AccessTools delegates and through getters compiled once
 * in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace TalmeVik.Recycle
{
    [HarmonyPatch(typeof(InventoryGui))]
    internal static class VanillaTab
    {
        /// <summary>
        /// Recipes, Items and Can are parallel lists filled together by Logic.List and read by the
        /// same index when entries are added; all three are reused on each refresh.
        /// </summary>
        private static readonly List<Recipe> Recipes = new List<Recipe>(64);
        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>(64);
        private static readonly List<bool> Can = new List<bool>(64);
        /// <summary>
        /// Holds a reason for each item that cannot be recycled; an absent key means allowed.
        /// Rarity, Details and Pressed all rely on this.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, string> Why = new Dictionary<ItemDrop.ItemData, string>(64);
        private static readonly List<KeyValuePair<ItemDrop, int>> Gains = new List<KeyValuePair<ItemDrop, int>>(8);
        /// <summary>
        /// Passing this to the vanilla list rebuild empties the list before the recycle entries are
        /// added.
        /// </summary>
        private static readonly List<Recipe> Empty = new List<Recipe>(0);
        private static readonly Color Green = new Color(0.55f, 0.85f, 0.40f, 1f);

        private static readonly Action<InventoryGui, bool> UpdatePanel = AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
        private static readonly Action<InventoryGui, List<Recipe>> UpdateList = AccessTools.MethodDelegate<Action<InventoryGui, List<Recipe>>>(AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"));
        private static readonly Action<InventoryGui, Player, Recipe, ItemDrop.ItemData, bool> AddRecipe = AccessTools.MethodDelegate<Action<InventoryGui, Player, Recipe, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(InventoryGui), "AddRecipeToList"));
        private static readonly Action<InventoryGui, int, bool> SetRecipe = AccessTools.MethodDelegate<Action<InventoryGui, int, bool>>(AccessTools.Method(typeof(InventoryGui), "SetRecipe"));
        private static readonly AccessTools.FieldRef<InventoryGui, float> BaseSize = AccessTools.FieldRefAccess<InventoryGui, float>("m_recipeListBaseSize");

        /// <summary>
        /// The recipe fields are read by member name through expression trees, so their element
        /// type never has to be named here.
        /// </summary>
        private static readonly Func<InventoryGui, ItemDrop.ItemData> SelItem;
        private static readonly Func<InventoryGui, Recipe> SelRecipe;
        private static readonly Func<InventoryGui, int> ListCount;
        private static readonly Func<InventoryGui, int, ItemDrop.ItemData> ListItem;
        private static readonly Func<InventoryGui, int, GameObject> ListElement;

        private static Button _tab;
        private static TMP_Text _btnText;
        private static UITooltip _btnTip;
        private static bool _active;

        static VanillaTab()
        {
            var g = Expression.Parameter(typeof(InventoryGui), "g");
            var i = Expression.Parameter(typeof(int), "i");

            var selected = Expression.Field(g, AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe"));
            var available = Expression.Field(g, AccessTools.Field(typeof(InventoryGui), "m_availableRecipes"));

            SelItem = Expression.Lambda<Func<InventoryGui, ItemDrop.ItemData>>(Expression.Property(selected, "ItemData"), g).Compile();
            SelRecipe = Expression.Lambda<Func<InventoryGui, Recipe>>(Expression.Property(selected, "Recipe"), g).Compile();
            ListCount = Expression.Lambda<Func<InventoryGui, int>>(Expression.Property(available, "Count"), g).Compile();
            // "Item" is the list indexer's property name, so this reads
            // m_availableRecipes[i].ItemData.
            ListItem = Expression.Lambda<Func<InventoryGui, int, ItemDrop.ItemData>>(Expression.Property(Expression.Property(available, "Item", i), "ItemData"), g, i).Compile();
            ListElement = Expression.Lambda<Func<InventoryGui, int, GameObject>>(Expression.Property(Expression.Property(available, "Item", i), "InterfaceElement"), g, i).Compile();
        }

        public static bool Active => _active;

        /// <summary>
        /// Runs after InventoryGui.Awake and places the clone one tab step right of the upgrade
        /// tab: with craft at x=0 and upgrade at x=100, the clone lands at 200.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        private static void Made(InventoryGui __instance)
        {
            Button src = __instance.m_tabUpgrade;
            if (!src) return;

            GameObject clone = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
            clone.name = "TalmeVikRecycleTab";

            var rt = (RectTransform)clone.transform;
            var craft = (RectTransform)__instance.m_tabCraft.transform;
            var first = (RectTransform)src.transform;
            rt.anchoredPosition = first.anchoredPosition + (first.anchoredPosition - craft.anchoredPosition);

            // Removes components whose type is named Localize and hides input hints on the clone.
            foreach (var loc in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (loc && loc.GetType().Name == "Localize") UnityEngine.Object.DestroyImmediate(loc);
            foreach (var hint in clone.GetComponentsInChildren<UIInputHint>(true))
                hint.gameObject.SetActive(false);

            // The craft button's text and tooltip are cached because Details relabels them in
            // recycle mode.
            _btnText = __instance.m_craftButton.GetComponentInChildren<TMP_Text>(true);
            _btnTip = __instance.m_craftButton.GetComponent<UITooltip>();

            _tab = clone.GetComponent<Button>();
            // A new event replaces the listeners copied from the upgrade tab, so a click only
            // calls Select.
            _tab.onClick = new Button.ButtonClickedEvent();
            _tab.onClick.AddListener(() => Select(__instance));

            Label();
            // The tab starts hidden; Tabs shows it once a station is in use.
            clone.SetActive(false);
        }

        private static void Label()
        {
            var label = _tab ? _tab.GetComponentInChildren<TMP_Text>(true) : null;
            if (label) label.text = Texts.T("Recycle.Tab").ToUpperInvariant();
        }

        /// <summary>
        /// Puts the tab one step past the rightmost active button in the same row, where a row
        /// means the same anchorMin and a vertical offset under the tab height. With craft at 0,
        /// upgrade at 100 and another tab at 200, the step is 100 and the tab goes to 300.
        /// </summary>
        private static void Place(InventoryGui gui)
        {
            var first = (RectTransform)gui.m_tabUpgrade.transform;
            float step = first.anchoredPosition.x - ((RectTransform)gui.m_tabCraft.transform).anchoredPosition.x;
            float x = first.anchoredPosition.x;

            Transform parent = first.parent;
            Transform mine = _tab.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i) as RectTransform;
                if (!child || child == mine || !child.gameObject.activeSelf) continue;
                if (!child.GetComponent<Button>()) continue;
                if (child.anchorMin != first.anchorMin) continue;
                if (Mathf.Abs(child.anchoredPosition.y - first.anchoredPosition.y) >= first.rect.height) continue;
                if (child.anchoredPosition.x > x) x = child.anchoredPosition.x;
            }

            ((RectTransform)mine).anchoredPosition = new Vector2(x + step, first.anchoredPosition.y);
        }

        /// <summary>
        /// The tab is disabled while selected, so leaving re-enables it.
        /// </summary>
        private static void Leave()
        {
            _active = false;
            if (_tab) _tab.interactable = true;
        }

        /// <summary>
        /// Ignored when recycling is off or the tab is already active. The panel refresh runs
        /// through the patched UpdateCraftingPanel, where Panel builds the recycle list.
        /// </summary>
        private static void Select(InventoryGui gui)
        {
            if (!Logic.On || _active) return;
            _active = true;
            _tab.interactable = false;
            UpdatePanel(gui, false);
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnTabCraftPressed")]
        private static void TabCraft() => Leave();

        [HarmonyPrefix]
        [HarmonyPatch("OnTabUpgradePressed")]
        private static void TabUpgrade() => Leave();

        [HarmonyPrefix]
        [HarmonyPatch("Hide")]
        private static void Closed() => Leave();

        /// <summary>
        /// Returns true to let the vanilla panel run and false once the recycle list is built.
        /// Losing Logic.On or the station drops out of recycle mode first.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("UpdateCraftingPanel")]
        private static bool Panel(InventoryGui __instance, bool focusView)
        {
            var player = Player.m_localPlayer;
            var station = player ? player.GetCurrentCraftingStation() : null;

            if (_active && (!Logic.On || !station)) Leave();
            if (!_active) return true;

            // The selection is read before the list is rebuilt so the same item can be reselected
            // afterwards.
            var current = SelItem(__instance);
            // Both vanilla tabs stay clickable, so either one leaves recycle mode.
            __instance.m_tabCraft.interactable = true;
            __instance.m_tabUpgrade.interactable = true;

            Recipes.Clear();
            Items.Clear();
            Can.Clear();
            Why.Clear();

            Logic.List(player, Recipes, Items, Can, Why);

            UpdateList(__instance, Empty);
            for (int i = 0; i < Recipes.Count; i++)
                AddRecipe(__instance, player, Recipes[i], Items[i], Can[i]);

            int n = ListCount(__instance);
            for (int i = 0; i < n; i++)
                Rarity(ListElement(__instance, i), ListItem(__instance, i));

            // The list is never shorter than the base size: 12 entries at 30 spacing give 360, so
            // a base of 400 wins.
            __instance.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(BaseSize(__instance), n * __instance.m_recipeListSpace));

            // The first entry is selected by default, or -1 when the list is empty; the previously
            // selected item wins if it is still listed.
            int index = n > 0 ? 0 : -1;
            for (int i = 0; i < n && current != null; i++)
                if (ListItem(__instance, i) == current) { index = i; break; }

            SetRecipe(__instance, index, focusView);
            return false;
        }

        /// <summary>
        /// Applies the color and header from Compat to an entry's name. Blocked items are dimmed to
        /// 66%, so (0.9, 0.6, 0.3) becomes (0.594, 0.396, 0.198).
        /// </summary>
        private static void Rarity(GameObject element, ItemDrop.ItemData item)
        {
            Color color; string header;
            if (!element || item == null || !Compat.Rarity(item, out color, out header)) return;
            var label = element.transform.Find("name")?.GetComponent<TMP_Text>();
            if (!label) return;
            if (!string.IsNullOrEmpty(header)) label.text = header;
            bool blocked = Why.ContainsKey(item);
            label.color = blocked ? new Color(color.r * 0.66f, color.g * 0.66f, color.b * 0.66f, 1f) : color;
        }

        /// <summary>
        /// Postfix runs even when Panel skipped the vanilla body. The tab is shown only with
        /// Logic.On, a current station and a visible upgrade tab, and it is labelled and placed
        /// only when it turns visible.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("UpdateCraftingPanel")]
        private static void Tabs(InventoryGui __instance)
        {
            if (!_tab) return;
            var player = Player.m_localPlayer;
            bool fits = Logic.On && player && player.GetCurrentCraftingStation() && __instance.m_tabUpgrade.gameObject.activeSelf;

            if (_tab.gameObject.activeSelf != fits)
            {
                _tab.gameObject.SetActive(fits);
                if (fits) { Label(); Place(__instance); }
            }

            if (!fits && _active) Leave();
        }

        /// <summary>
        /// After each UpdateRecipe in recycle mode, this replaces the requirement rows with gains.
        /// Rows beyond the gain count are hidden, and gains beyond the row count are not shown.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("UpdateRecipe")]
        private static void Details(InventoryGui __instance)
        {
            if (!_active) return;

            var item = SelItem(__instance);
            var recipe = SelRecipe(__instance);
            var rows = __instance.m_recipeRequirementList;

            string reason = null;
            Gains.Clear();
            if (item != null && recipe)
            {
                Why.TryGetValue(item, out reason);
                Logic.Gains(item, recipe, Gains);
            }

            for (int i = 0; i < rows.Length; i++)
            {
                if (i < Gains.Count) Show(rows[i].transform, Gains[i].Key, Gains[i].Value);
                else InventoryGui.HideRequirement(rows[i].transform);
            }

            // Recycling needs a selection, no blocking reason and at least one gain.
            bool ready = item != null && recipe && reason == null && Gains.Count > 0;
            __instance.m_craftButton.interactable = ready;

            string label = Texts.T("Recycle.Button");
            // Text is written only when it differs from what is already shown.
            if (_btnText && _btnText.text != label) _btnText.text = label;
            string tip = ready ? "" : (reason ?? "");
            if (_btnTip && _btnTip.m_text != tip) _btnTip.m_text = tip;

            var costs = __instance.m_itemCraftType;
            // Where crafting shows the item type, this shows the blocking reason or, when allowed,
            // the GetBack text.
            string type = item != null ? (reason ?? Texts.T("Recycle.GetBack")) : "";
            if (costs && costs.text != type) costs.text = type;

            if (__instance.m_variantButton && __instance.m_variantButton.gameObject.activeSelf)
                __instance.m_variantButton.gameObject.SetActive(false);
            if (__instance.m_minStationLevelIcon && __instance.m_minStationLevelIcon.gameObject.activeSelf)
                __instance.m_minStationLevelIcon.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fills one requirement row with a gain's icon, name and a green amount, so 3 is shown as
        /// "+3".
        /// </summary>
        private static void Show(Transform root, ItemDrop drop, int amount)
        {
            var icon = root.Find("res_icon")?.GetComponent<Image>();
            var name = root.Find("res_name")?.GetComponent<TMP_Text>();
            var count = root.Find("res_amount")?.GetComponent<TMP_Text>();
            var tip = root.GetComponent<UITooltip>();

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            string local = Localization.instance.Localize(shared.m_name);

            if (icon) { icon.gameObject.SetActive(true); icon.sprite = drop.m_itemData.GetIcon(); icon.color = Color.white; }
            if (name) { name.gameObject.SetActive(true); name.text = local; }
            if (count) { count.gameObject.SetActive(true); count.text = "+" + amount; count.color = Green; }
            if (tip) tip.m_text = local;
        }

        /// <summary>
        /// Vanilla crafting runs only outside recycle mode. Here a missing or blocked selection is
        /// swallowed, and an item in the inventory's top row asks for confirmation first.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("OnCraftPressed")]
        private static bool Pressed(InventoryGui __instance)
        {
            if (!_active) return true;

            var item = SelItem(__instance);
            var recipe = SelRecipe(__instance);
            var player = Player.m_localPlayer;
            if (item == null || !recipe || !player || Why.ContainsKey(item)) return false;

            if (item.m_gridPos.y == 0)
            {
                string msg = string.Format(Texts.T("Recycle.Ask"), Localization.instance.Localize(item.m_shared.m_name));
                UnifiedPopup.Push(new YesNoPopup(Texts.T("Recycle.AskTitle"), msg, () => { UnifiedPopup.Pop(); Do(__instance, player, item, recipe); }, () => UnifiedPopup.Pop(), true, false));
                return false;
            }

            Do(__instance, player, item, recipe);
            return false;
        }

        /// <summary>
        /// Checks are repeated because the popup can delay the call; the item must still be in the
        /// inventory. A false result from Take leaves everything unchanged, and success plays the
        /// station's craft-done effect and refreshes the list.
        /// </summary>
        private static void Do(InventoryGui gui, Player player, ItemDrop.ItemData item, Recipe recipe)
        {
            if (!_active || !player || !player.GetInventory().ContainsItem(item)) return;
            if (!Logic.Take(player, item, recipe)) return;

            var station = player.GetCurrentCraftingStation();
            if (station)
                station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, new ZDOID());

            UpdatePanel(gui, false);
        }
    }
}
