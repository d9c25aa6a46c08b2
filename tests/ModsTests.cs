/*
 * Checks how the recycler behaves beside other mods. When another recycler is loaded, it switches
 * itself off and hides its tab. A magic item stays blocked and dimmed until both the player's
 * Magic setting and the server's SMagic allow it. An enchanted single item is blocked, but an
 * enchanted stack is not. Each test builds its world through the shared Host helpers before
 * asserting on Logic and the crafting panel.
 */
using System;
using EpicLoot;
using HarmonyLib;
using ItemDataManager;
using kg.ValheimEnchantmentSystem;
using TalmeVik.Recycle;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>1.1.0 beside the other mods it looks for.</summary>
public class ModsTests : Host
{
    [Theory]
    [InlineData(typeof(ValheimRecycle.Plugin), "Valheim Recycle")]
    [InlineData(typeof(RecycleNReclaim.Plugin), "Recycle N Reclaim")]
    public void StandsBackWhileAnotherRecyclerIsLoaded(Type other, string name)
    {
        // Compat looks for the other recyclers once a process; here each case stands for a game start.
        var looked = AccessTools.Field(typeof(Compat), "_other");
        // Compat caches its search for other recyclers in the static _other field, so resetting it
        // to -1 makes this case search again as a fresh start would. The finally block resets it
        // again so later tests do not inherit the other recycler as found.
        looked.SetValue(null, -1);
        try
        {
            Visit(other);
            // With another recycler present, Logic.On is false and Why names that mod, so the
            // player sees which one is doing the recycling.
            Assert.False(Logic.On);
            Assert.Equal(name + " does the recycling", Logic.Why());
            Assert.False(World.Tab("TalmeVikRecycleTab").gameObject.activeSelf);
        }
        finally { looked.SetValue(null, -1); }
    }

    [Fact]
    public void AMagicItemIsBlockedUnlessAllowedAndListedInItsRarity()
    {
        Visit();
        // An arbitrary rarity colour; the label is expected to use it directly once magic items
        // are allowed.
        var blue = new Color(0.2f, 0.4f, 1f, 1f);
        World.ClubMade.MakeMagic(blue, "Blue club");
        PressRecycleTab();
        var label = World.Gui.m_availableRecipes[0].InterfaceElement.transform.Find("name").GetComponent<TMP_Text>();

        Assert.Equal("Blue club", label.text);
        // While the item is blocked, the name keeps the rarity hue but is dimmed: each of r, g and
        // b is multiplied by 0.66 and alpha stays 1, so 0.2 becomes 0.132.
        Assert.Equal(new Color(blue.r * 0.66f, blue.g * 0.66f, blue.b * 0.66f, 1f), label.color);
        Select(World.ClubMade);
        Assert.Equal("A magic item: allow \"Magic and enchanted items\" first", World.Gui.m_itemCraftType.text);

        Rules.Magic.Value = true;
        // Show is called again so the panel rebuilds under the new setting; the list is not
        // expected to refresh by itself.
        World.Gui.Show();
        Assert.Equal(blue, World.Gui.m_availableRecipes[0].InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().color);

        // The player's setting alone is not enough: a server SMagic of false blocks the item
        // again.
        Rules.SMagic.Value = false;
        Assert.True(List(Logic.List).why.ContainsKey(World.ClubMade));
    }

    [Fact]
    public void AnEnchantedSingleItemIsBlockedAndAStackIsNot()
    {
        Visit();
        // Both items get enchantment data; only the quantity in the slot differs, level 2 on the
        // single club and level 1 on the stack.
        World.ClubMade.Data().Add("", new Enchantment_Core.Enchanted { level = 2 });
        World.ArrowStack.Data().Add("", new Enchantment_Core.Enchanted { level = 1 });

        var why = List(Logic.List).why;

        Assert.True(why.ContainsKey(World.ClubMade));
        Assert.False(why.ContainsKey(World.ArrowStack));
    }
}
