using System.Collections.Generic;
using UnityEngine;

namespace TalmeVik.Recycle;

/// <summary>
/// Which things in an inventory may be recycled, what they give back, and taking them apart.
/// </summary>
internal static class Logic
{
    /// <summary>Whether an inventory cell is locked; null when nothing provides it.</summary>
    public static System.Func<int, int, bool>? Locked;

    /// <summary>Whether a cell is one of TalmeVik UI's quick slots; null when nothing provides it.</summary>
    public static System.Func<Inventory, int, int, bool>? Quick;

    /// <summary>False while another mod does the recycling.</summary>
    public static bool Free => !Compat.OtherRecycler;

    /// <summary>Whether the tab should be offered at all.</summary>
    public static bool On => Rules.On != null && Rules.On.Value && Free && Rules.Allowed;

    /// <summary>Why the tab is not offered at all just now, for the TalmeVik UI settings row.</summary>
    public static string? Why()
    {
        if (!Free) return string.Format(Texts.T("Recycle.WhyMod"), Compat.OtherName);
        if (!Rules.Allowed) return Rules.WhyServer();
        // Checked after the mod and server reasons, so the message names the most basic cause
        // first.
        if (Rules.On.Value == false) return string.Format(Texts.T("Recycle.WhyOn"), Texts.T("Recycle.Enabled"));
        return null;
    }

    /// <summary>
    /// What the inventory offers to recycle at a station.
    ///
    /// <para>
    /// Raw materials and similar items are left out: the mod's purpose is to get the resources *back*
    /// out of crafted things.
    /// </para>
    /// </summary>
    public static void List(Player player, List<Recipe> recipes, List<ItemDrop.ItemData> items, List<bool> can, Dictionary<ItemDrop.ItemData, string> why)
    {
        var db = ObjectDB.instance;
        if (!db || !player) return;
        var inv = player.GetInventory();
        var all = inv.GetAllItems();
        var station = player.GetCurrentCraftingStation();
        // The lock test is dropped entirely when the option is off, not only its result ignored.
        var locked = Rules.SkipLocked.Value ? Locked : null;

        for (var i = 0; i < all.Count; i++)
        {
            var it = all[i];
            if (it.m_equipped || Raw(it)) continue;
            if (locked != null && locked(it.m_gridPos.x, it.m_gridPos.y)) continue;
            // An item on the hotbar or in a quick slot is there because it is being used.
            if (Rules.SkipQuick.Value && (it.m_gridPos.y == 0 || (Quick != null && Quick(inv, it.m_gridPos.x, it.m_gridPos.y)))) continue;

            var recipe = db.GetRecipe(it);
            if (!recipe || !recipe.m_enabled || !recipe.m_item) continue;
            if (recipe.m_resources == null || recipe.m_resources.Length == 0) continue;
            // The known-recipe test uses the crafted item's shared name, the same key the game
            // keeps known recipes under.
            if (!player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) && !Rules.AllowUnknown) continue;

            var reason = Blocked(it, recipe, station);
            // A recipe that gives back nothing here is still listed, with the reason.
            Buffer.Clear();
            // Buffer is shared with Take, so it is cleared before every use.
            Gains(it, recipe, Buffer);
            if (reason == null && Buffer.Count == 0)
                reason = Batches(it, recipe) == 0
                    ? string.Format(Texts.T("Recycle.NeedStack"), recipe.m_amount)
                    : Texts.T("Recycle.Nothing");
            recipes.Add(recipe);
            items.Add(it);
            can.Add(reason == null);
            if (reason != null) why[it] = reason;
        }
    }

    /// <summary>Why this item cannot be recycled here, or null when it can.</summary>
    private static string? Blocked(ItemDrop.ItemData item, Recipe recipe, CraftingStation? station)
    {
        // Quality 0 is treated as 1 so station and level lookups always get a valid quality.
        var quality = Mathf.Max(1, item.m_quality);
        var at = recipe.GetRequiredStation(quality);
        // Falls back to the recipe's base station when the quality gives none.
        if (!at) at = recipe.m_craftingStation;
        var name = at ? Localization.instance.Localize(at!.m_name) : null;
        // Stations are matched by name, not by instance, so any station of the same kind counts.
        var here = at && station && station!.m_name == at!.m_name;

        if (at && Rules.OwnStation && !here)
            return string.Format(Texts.T("Recycle.NeedStation"), name);
        if (at && here && Rules.NeedLevel)
        {
            var level = recipe.GetRequiredStationLevel(quality);
            // Only reached when here is true, so station is not null.
            if (station!.GetLevel() < level)
                return string.Format(Texts.T("Recycle.NeedLevel"), name, level);
        }

        if (!Rules.AllowMagic && Compat.IsMagic(item))
            return string.Format(Texts.T("Recycle.IsMagic"), Texts.T("Recycle.Magic"));

        return null;
    }

    /// <summary>What one item gives back, listed, one entry per material.</summary>
    public static void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into)
    {
        var batches = Batches(item, recipe);
        if (batches <= 0) return;

        var share = Rules.Share;
        var durability = 1f;
        if (Rules.UseDurability && item.m_shared.m_useDurability)
        {
            var max = item.GetMaxDurability();
            if (max > 0f) durability = Mathf.Clamp01(item.m_durability / max);
        }

        var minOne = Rules.AllowMinOne;
        foreach (var r in recipe.m_resources)
        {
            if (!r.m_resItem || !r.m_recover || r.m_upgraderResource) continue;
            // Every quality level of the item up to its own counts.
            var full = 0;
            // Amounts are summed over every quality up to the item's own, so an upgraded item
            // gives back its upgrade costs too. Example: 5 at q1 and 3 at q2 give 8 for a
            // quality-2 item.
            for (var q = 1; q <= Mathf.Max(1, item.m_quality); q++) full += r.GetAmount(q);
            // Example: full 8, 2 batches, share 0.5, durability 0.75 gives 6.
            var gave = full * batches * share * durability;
            var back = Mathf.FloorToInt(gave);
            // The minimum of one applies only when something above zero was rounded away, never
            // when the share or durability is 0.
            if (back == 0 && minOne && gave > 0f) back = 1;
            if (back > 0) into.Add(new KeyValuePair<ItemDrop, int>(r.m_resItem, back));
        }
    }

    /// <summary>
    /// Recycles one item at a station the player is standing at: takes it out of the inventory and
    /// gives back what <see cref="Gains"/> says. Returns false, with nothing taken, if nothing
    /// would come back.
    /// </summary>
    public static bool Take(Player player, ItemDrop.ItemData item, Recipe recipe)
    {
        Buffer.Clear();
        Gains(item, recipe, Buffer);
        if (Buffer.Count == 0) return false;

        var inv = player.GetInventory();
        if (item.m_shared.m_maxStackSize > 1)
            inv.RemoveItem(item, Batches(item, recipe) * Mathf.Max(1, recipe.m_amount));
        else
            inv.RemoveItem(item);

        for (var i = 0; i < Buffer.Count; i++)
            Give(player, inv, Buffer[i].Key, Buffer[i].Value);

        return true;
    }

    /// <summary>To the inventory, and whatever will not fit is put down where the player stands.</summary>
    private static void Give(Player player, Inventory inv, ItemDrop drop, int amount)
    {
        var per = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            // Added one stack at a time so each piece can fall back to the ground on its own.
            var n = Mathf.Min(amount, per);
            if (!inv.CanAddItem(drop.gameObject, n) || !inv.AddItem(drop.gameObject, n))
            {
                // Dropped one metre up and one ahead of the player so it does not spawn inside the
                // body.
                var go = Object.Instantiate(drop.gameObject,
                    player.transform.position + player.transform.forward + Vector3.up,
                    Quaternion.identity);
                var spawned = go.GetComponent<ItemDrop>();
                if (spawned) spawned.SetStack(n);
            }
            amount -= n;
        }
    }

    /// <summary>Materials, trophies and stackable miscellaneous items: not something to take apart.</summary>
    private static bool Raw(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        return shared.m_itemType == ItemDrop.ItemData.ItemType.Material
            || shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
            || (shared.m_itemType == ItemDrop.ItemData.ItemType.Misc && shared.m_maxStackSize > 1);
    }

    private static int Batches(ItemDrop.ItemData item, Recipe recipe)
        => item.m_shared.m_maxStackSize <= 1
            ? 1
            : item.m_stack / Mathf.Max(1, recipe.m_amount);

    /// <summary>Reused across calls.</summary>
    private static readonly List<KeyValuePair<ItemDrop, int>> Buffer = new(8);
}
