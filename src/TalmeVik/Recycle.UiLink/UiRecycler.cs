using System;
using System.Collections.Generic;
using LanlaNia.Inv;

namespace TalmeVik.Recycle.Ui;

/// <summary>
/// The add-on's recycler for TalmeVik UI's Recycle tab. It lives in an assembly of its own, embedded
/// in the add-on and loaded only while TalmeVik UI is there; each member runs through the add-on's
/// Logic, handed in by <c>UiLink.Attach</c>.
/// </summary>
public sealed class UiRecycler(
    Func<bool> on,
    Action<Player, List<Recipe>, List<ItemDrop.ItemData>, List<bool>, Dictionary<ItemDrop.ItemData, string>> list,
    Action<ItemDrop.ItemData, Recipe, List<KeyValuePair<ItemDrop, int>>> gains,
    Func<Player, ItemDrop.ItemData, Recipe, bool> take) : Recycler
{
    /// <summary>Called by reflection, with the delegates in this order.</summary>
    public static Recycler Make(
        Func<bool> on,
        Action<Player, List<Recipe>, List<ItemDrop.ItemData>, List<bool>, Dictionary<ItemDrop.ItemData, string>> list,
        Action<ItemDrop.ItemData, Recipe, List<KeyValuePair<ItemDrop, int>>> gains,
        Func<Player, ItemDrop.ItemData, Recipe, bool> take)
        => new UiRecycler(on, list, gains, take);

    public override bool On => on();

    public override void List(Player player, List<Recipe> recipes, List<ItemDrop.ItemData> items, List<bool> can, Dictionary<ItemDrop.ItemData, string> why)
        => list(player, recipes, items, can, why);

    public override void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into) => gains(item, recipe, into);

    public override bool Take(Player player, ItemDrop.ItemData item, Recipe recipe) => take(player, item, recipe);
}
