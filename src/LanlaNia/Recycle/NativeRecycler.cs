/*
 * Lists the crafted items in the player's inventory that can be taken apart, works out which
 * materials each one returns, and carries out the recycling. List walks the inventory, skips items
 * that cannot be recycled, and looks up each item's recipe. It then calls Gains to see whether
 * anything would come back. Take calls Gains again, removes the item or whole batches of a stack,
 * and hands out the materials. List and Take share the instance's `_scratch` list and clear it
 * before each use.
 */
using System.Collections.Generic;
using LanlaNia.Inv;
using UnityEngine;
using LanlaNia.Net;
using LanlaNia.Core;

namespace LanlaNia.Recycle
{
    /// <summary>
    /// The add-on's own recycling: takes a crafted item of yours apart into part of its
    /// materials, like Valheim Recycle and Recycle N Reclaim do, and fills the "Recycle" tab.
    /// </summary>
    public sealed class NativeRecycler : Recycler
    {
        /// <summary>
        /// Needs the player's Enabled setting and the server's permission, and stands back while
        /// Valheim Recycle or Recycle N Reclaim is there; Config.Bind in Awake sets On, and the
        /// null check covers reads before that.
        /// </summary>
        public override bool On
        {
            get { return RecyclePlugin.On != null && RecyclePlugin.On.Value && !LanlaNia.Mods.Recycle.On && !LanlaNia.Mods.Rnr.On && Policy.CanRecycle; }
        }

        /// <summary>
        /// Fills `recipes`, `items` and `can` in step, so one index describes one item. Blocked
        /// items are still listed, with `can` set to false, and only those get an entry in `why`.
        /// </summary>
        public override void List(Player player, List<Recipe> recipes, List<ItemDrop.ItemData> items, List<bool> can, Dictionary<ItemDrop.ItemData, string> why)
        {
            ObjectDB db = ObjectDB.instance;
            // Without an ObjectDB no recipe can be looked up, so all four collections are left
            // untouched.
            if (!db) return;

            List<ItemDrop.ItemData> all = player.GetInventory().GetAllItems();
            CraftingStation at = player.GetCurrentCraftingStation();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item.m_equipped || Raw(item)) continue;
                Recipe recipe = db.GetRecipe(item);
                if (!recipe || !recipe.m_enabled || !recipe.m_item || recipe.m_resources == null || recipe.m_resources.Length == 0) continue;
                // An unknown recipe is listed only if the player's UnknownRecipes setting and the
                // server both allow it.
                if (!player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) && (!RecyclePlugin.Unknown.Value || !Policy.CanRecycleUnknown)) continue;

                string reason = null;
                // The station rule applies if either the player or the server asks for it. Recipes
                // with no crafting station pass anywhere, and stations are matched by `m_name`.
                if ((RecyclePlugin.Station.Value || Policy.RecycleOwnStation) && recipe.m_craftingStation)
                {
                    if (!at || at.m_name != recipe.m_craftingStation.m_name)
                        reason = string.Format(Loc.T("Recycle.NeedStation"), Localization.instance.Localize(recipe.m_craftingStation.m_name));
                }

                _scratch.Clear();
                Gains(item, recipe, _scratch);
                // A station reason wins over this one. Otherwise, no gains with zero batches means
                // the stack is smaller than the recipe's yield. For example, a stack of 7 with
                // `m_amount` 10 gives 7/10 = 0, so the reason is NeedStack. Any other empty result
                // means the rate rounds every material down to zero.
                if (reason == null && _scratch.Count == 0)
                    reason = Batches(item, recipe) == 0 ? string.Format(Loc.T("Recycle.NeedStack"), recipe.m_amount) : Loc.T("Recycle.Nothing");

                recipes.Add(recipe);
                items.Add(item);
                can.Add(reason == null);
                if (reason != null) why[item] = reason;
            }
        }

        /// <summary>
        /// Appends to `into` without clearing it, so callers clear the list first.
        /// </summary>
        public override void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into)
        {
            int batches = Batches(item, recipe);
            if (batches <= 0) return;
            // The player's rate is forced into 0..1 and then capped by the server's maximum.
            float rate = Mathf.Min(Mathf.Clamp01(RecyclePlugin.Rate.Value), Policy.MaxRecycleRate);

            Piece.Requirement[] needs = recipe.m_resources;
            for (int i = 0; i < needs.Length; i++)
            {
                Piece.Requirement r = needs[i];
                // Skips requirements with no item, ones marked not recoverable, and upgrade-only
                // resources.
                if (!r.m_resItem || !r.m_recover || r.m_upgraderResource) continue;

                int each = 0;
                // Adds up the requirement across every quality level up to the item's quality, and
                // quality 0 counts as 1. For example, if GetAmount returns 5, 3 and 3 for
                // qualities 1 to 3, `each` is 11. With one batch at rate 0.5, amount is floor(5.5)
                // = 5.
                for (int q = 1; q <= Mathf.Max(1, item.m_quality); q++)
                    each += r.GetAmount(q);

                int amount = Mathf.FloorToInt(each * batches * rate);
                if (amount > 0) into.Add(new KeyValuePair<ItemDrop, int>(r.m_resItem, amount));
            }
        }

        public override bool Take(Player player, ItemDrop.ItemData item, Recipe recipe)
        {
            _scratch.Clear();
            Gains(item, recipe, _scratch);
            // When nothing would come back, the item is left in place and false is returned.
            if (_scratch.Count == 0) return false;

            Inventory inv = player.GetInventory();
            // A stack loses only whole batches. For example, 25 items with `m_amount` 10 make 2
            // batches, so 20 are removed and 5 remain.
            if (item.m_shared.m_maxStackSize > 1) inv.RemoveItem(item, Batches(item, recipe) * Mathf.Max(1, recipe.m_amount));
            else inv.RemoveItem(item);

            for (int i = 0; i < _scratch.Count; i++)
                Recycling.Give(player, inv, _scratch[i].Key, _scratch[i].Value);
            return true;
        }

        private static bool Raw(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // Materials, trophies and stackable misc items count as raw and are never listed.
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Material
                || shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                || (shared.m_itemType == ItemDrop.ItemData.ItemType.Misc && shared.m_maxStackSize > 1);
        }

        private static int Batches(ItemDrop.ItemData item, Recipe recipe)
        {
            // A non-stackable item is always one batch, whatever the recipe yields.
            if (item.m_shared.m_maxStackSize <= 1) return 1;
            return item.m_stack / Mathf.Max(1, recipe.m_amount);
        }

        private readonly List<KeyValuePair<ItemDrop, int>> _scratch = new List<KeyValuePair<ItemDrop, int>>(8);
    }
}
