/*
 * Checks the RECYCLE tab on the crafting panel from start to finish. The tab's placement and
 * visibility, the filtered and greyed list, and the detail view of returns or reasons are covered.
 * So are batch recycling with overflow dropped at the player, the hotbar confirmation popup, and
 * the texts per language. Most tests call Visit and PressRecycleTab, then read the panel's widgets
 * through World.Gui.
 */
using System.Linq;
using TalmeVik.Recycle;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The RECYCLE tab on the game's crafting panel (1.1.0).</summary>
public class PanelTests : Host
{
    [Fact]
    public void TabShowsAtAStationAfterTheRightmostTabAndHidesAwayOrWhenOff()
    {
        Start(typeof(RecyclePlugin));
        World.Enter();
        var upgrade = World.Gui.m_tabUpgrade;
        // Another add-on's tab further along the row, and one that is hidden.
        var other = Object.Instantiate(upgrade.gameObject, upgrade.transform.parent);
        ((RectTransform)other.transform).anchoredPosition = new Vector2(300f, 0f);
        var hidden = Object.Instantiate(upgrade.gameObject, upgrade.transform.parent);
        ((RectTransform)hidden.transform).anchoredPosition = new Vector2(500f, 0f);
        hidden.SetActive(false);

        World.Gui.Show();
        var tab = World.Tab("TalmeVikRecycleTab");
        Assert.True(tab.gameObject.activeSelf);
        Assert.Equal("RECYCLE", tab.GetComponentInChildren<TMP_Text>(true).text);
        // Expected 400, which is 100 past the visible tab at 300; the hidden tab at 500 is
        // ignored.
        Assert.Equal(new Vector2(400f, 0f), ((RectTransform)tab.transform).anchoredPosition);

        // Clearing the current station and showing again must hide the tab, since recycling needs
        // a station.
        World.Player.m_currentStation = null;
        World.Gui.Show();
        Assert.False(tab.gameObject.activeSelf);

        // The station is restored so the next hide can only come from Rules.On being false.
        World.Player.m_currentStation = World.Workbench;
        Rules.On.Value = false;
        World.Gui.Show();
        Assert.False(tab.gameObject.activeSelf);
    }

    [Fact]
    public void ListLeavesOutEquippedMaterialsAndTheHotbarAndGreysTheBlocked()
    {
        Visit();
        // Equipping the made club must drop it from the list even though it is otherwise
        // recyclable.
        World.ClubMade.m_equipped = true;

        PressRecycleTab();

        // The pressed tab is expected to be non-interactable while its list is showing.
        Assert.False(World.Tab("TalmeVikRecycleTab").interactable);
        // ClubMade is gone because it is equipped. The held hammer is gone because of the hotbar
        // skip, which is on by default, and materials never appear. The order follows the
        // inventory as World sets it up.
        Assert.Equal(new[] { World.ClubUpgraded, World.SwordMade, World.ArrowStack }, Listed());
        // ClubUpgraded is grey for its station level and SwordMade for its station; only the arrow
        // stack is white, meaning it can be recycled here.
        Assert.Equal(new[] { Color.grey, Color.grey, Color.white },
            World.Gui.m_availableRecipes.Select(p => p.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().color));

        // Turning the hotbar skip off makes the hammer in the quick slots appear first in the
        // list.
        Rules.SkipQuick.Value = false;
        World.Gui.Show();
        Assert.Equal(World.HammerHeld, Listed()[0]);
    }

    [Fact]
    public void DetailsShowWhatComesBackOrWhyNot()
    {
        Visit();
        PressRecycleTab();
        var button = World.Gui.m_craftButton;
        var tip = button.GetComponent<UITooltip>();

        Select(World.ArrowStack);
        // One batch of arrows returns wood and feathers, and each row shows its amount as a plus.
        Assert.Equal(new[] { "Wood +8", "Feathers +2" }, World.Rows());
        // Return amounts use this fixed green rather than the game's usual requirement colours.
        Assert.Equal(new Color(0.55f, 0.85f, 0.40f, 1f), World.Gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMP_Text>().color);
        Assert.Equal("Recycle", button.GetComponentInChildren<TMP_Text>(true).text);
        Assert.True(button.interactable);
        // An allowed item leaves the craft button's tooltip empty; only blocked items fill it with
        // a reason.
        Assert.Equal("", tip.m_text);
        Assert.Equal("You get back", World.Gui.m_itemCraftType.text);

        // For a blocked item the same reason appears in the tooltip and in the craft-type line,
        // and the button is disabled.
        Select(World.SwordMade);
        Assert.False(button.interactable);
        Assert.Equal("Only at the Forge", tip.m_text);
        Assert.Equal("Only at the Forge", World.Gui.m_itemCraftType.text);
    }

    [Fact]
    public void RecyclingTakesWholeBatchesGivesTheMaterialsAndDropsWhatDoesNotFit()
    {
        Visit();
        PressRecycleTab();
        Select(World.ArrowStack);

        // One click recycles every whole batch the stack holds.
        World.Gui.m_craftButton.onClick.Invoke();

        var inv = World.Player.GetInventory();
        // Five arrows remain, which is less than a batch, so the next selection reports the batch
        // size of 20 that is needed.
        Assert.Equal(5, World.ArrowStack.m_stack);
        Assert.Equal(18, inv.CountItems("$item_wood"));
        // No feathers reach the inventory, so the test expects the whole feather return to land in
        // a single dropped item at the player's position, together with the craft effect.
        Assert.Equal(0, inv.CountItems("$item_feathers"));
        var dropped = Object.World.Select(g => g.GetComponent<ItemDrop>()).Single(d => d);
        Assert.Equal(("$item_feathers", 2), (dropped.m_itemData.m_shared.m_name, dropped.m_itemData.m_stack));
        Assert.Equal(new Vector3(10f, 1f, 6f), dropped.transform.position);
        Assert.Contains(Object.World, g => g.name == "vfx_craft(Clone)");
        Select(World.ArrowStack);
        Assert.Equal("Needs a stack of 20", World.Gui.m_itemCraftType.text);
    }

    [Fact]
    public void AHotbarItemAsksFirstAndAConfirmAfterLeavingDoesNothing()
    {
        Visit();
        // With the hotbar skip off, the hammer held in a quick slot can be selected, and recycling
        // it then asks first.
        Rules.SkipQuick.Value = false;
        var inv = World.Player.GetInventory();
        PressRecycleTab();
        Select(World.HammerHeld);

        World.Gui.m_craftButton.onClick.Invoke();
        Assert.IsType<YesNoPopup>(UnifiedPopup.Showing);
        // Answering no closes the popup and keeps the item.
        UnifiedPopup.Answer(false);
        Assert.Null(UnifiedPopup.Showing);
        Assert.True(inv.ContainsItem(World.HammerHeld));

        World.Gui.m_craftButton.onClick.Invoke();
        // Leaving for the CRAFT tab before confirming must turn a later yes into a no-op, so a
        // stale popup cannot recycle an item the panel no longer shows.
        World.Tab("CRAFT").onClick.Invoke();
        UnifiedPopup.Answer(true);
        Assert.True(inv.ContainsItem(World.HammerHeld));

        // A fresh press, selection and yes on the Recycle tab does remove the hammer.
        PressRecycleTab();
        Select(World.HammerHeld);
        World.Gui.m_craftButton.onClick.Invoke();
        UnifiedPopup.Answer(true);
        Assert.False(inv.ContainsItem(World.HammerHeld));
    }

    [Fact]
    public void TextsAreRussianForARussianPlayerAndEnglishOtherwiseThenTheKey()
    {
        // The language is set before Visit so the tab label is built in Russian.
        Localization.instance.SetLanguage("Russian");
        Visit();
        Assert.Equal("ПЕРЕРАБОТКА", World.Tab("TalmeVikRecycleTab").GetComponentInChildren<TMP_Text>(true).text);

        Localization.instance.SetLanguage("German");
        // German has no text table of its own, so English is used. A key missing from every table
        // comes back as the key itself.
        Assert.Equal("Recycle", Texts.T("Recycle.Button"));
        Assert.Equal("Recycle.Missing", Texts.T("Recycle.Missing"));
    }
}
