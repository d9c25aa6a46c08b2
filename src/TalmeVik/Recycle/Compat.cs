using System;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TalmeVik.Recycle;

/// <summary>What other mods say about an item.</summary>
internal static class Compat
{
    public const string ValheimRecycle = "org.lafchi.plugins.valheim_recycle";
    public const string RecycleNReclaim = "Azumatt.Recycle_N_Reclaim";
    public const string EpicLoot = "randyknapp.mods.epicloot";
    public const string Ves = "kg.ValheimEnchantmentSystem";
    public const string LanlaNia = "talmeVik.valheim.ui";

    /// <summary>A loaded mod that does its own recycling. While one is there, this mod stands back
    /// (see <see cref="Logic.Free"/>).</summary>
    public static bool OtherRecycler
    {
        get
        {
            // Checked once and cached in a tri-state: -1 means not yet looked, 1 means another
            // recycler is loaded, 0 means none. Plugins do not come or go after loading, so the
            // answer never goes stale.
            if (_other < 0) _other = Has(ValheimRecycle) || Has(RecycleNReclaim) ? 1 : 0;
            return _other == 1;
        }
    }

    private static int _other = -1;

    /// <summary>Its name, for the wording of the things this mod does not take over.</summary>
    public static string OtherName => Has(RecycleNReclaim) ? "Recycle N Reclaim" : "Valheim Recycle";

    /// <summary>
    /// A plugin listed with no live instance counts as absent, so a mod that failed to start does
    /// not make this one stand back.
    /// </summary>
    public static bool Has(string guid)
        => Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance;

    // ---------------------------------------------------------------------
    // Rarity and magic status, read through reflection, looked up once, so there is no hard
    // reference to either mod.
    // ---------------------------------------------------------------------
    private static bool _probed;
    private static Func<ItemDrop.ItemData, bool>? _magic;
    private static Func<ItemDrop.ItemData, int>? _level;
    private static Func<ItemDrop.ItemData, Color>? _rarity;
    private static Func<ItemDrop.ItemData, string>? _name;

    private static void Probe()
    {
        // Set first, so a failing lookup is never tried again on every call; whatever delegates
        // were made before the failure stay in use.
        _probed = true;

        if (Has(EpicLoot))
        {
            // Epic Loot carries these as ItemData extensions.
            var magic = AccessTools.Method("EpicLoot.ItemDataExtensions:IsMagic", [typeof(ItemDrop.ItemData)]);
            var colour = AccessTools.Method("EpicLoot.ItemDataExtensions:GetRarityColor", [typeof(ItemDrop.ItemData)]);
            var title = AccessTools.Method("EpicLoot.ItemDataExtensions:GetDisplayName", [typeof(ItemDrop.ItemData)]);
            // Each delegate is made on its own, so a missing method leaves only its own feature
            // off.
            if (magic != null) _magic = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), magic);
            if (colour != null) _rarity = (Func<ItemDrop.ItemData, Color>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, Color>), colour);
            if (title != null) _name = (Func<ItemDrop.ItemData, string>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string>), title);
        }

        // Valheim Enchantment System: the level is read through its `ItemData` extension. A null
        // entry counts as "not enchanted".
        if (!Chainloader.PluginInfos.TryGetValue(Ves, out var info) || !info.Instance) return;
        try
        {
            var asm = info.Instance.GetType().Assembly;
            var ext = asm.GetType("ItemDataManager.ItemExtensions");
            var core = asm.GetType("kg.ValheimEnchantmentSystem.Enchantment_Core+Enchanted");
            var data = ext?.GetMethod("Data", BindingFlags.Public | BindingFlags.Static, null, [typeof(ItemDrop.ItemData)], null);
            var get = data?.ReturnType.GetMethod("Get", BindingFlags.Public | BindingFlags.Instance);
            var level = core?.GetField("level");
            if (get == null || level == null) return;
            // The Get method is generic; it is closed over the enchantment record type, which is
            // why a null type stops the lookup above.
            get = get.MakeGenericMethod(core!);

            // One compiled expression instead of a delegate per call.
            var arg = Expression.Parameter(typeof(ItemDrop.ItemData), "item");
            var found = Expression.Variable(core!, "e");
            // The compiled body is roughly: e = Data(item).Get<Enchanted>(""); return e == null ?
            // 0 : e.level.
            _level = Expression.Lambda<Func<ItemDrop.ItemData, int>>(
                Expression.Block(new[] { found },
                    Expression.Assign(found, Expression.Call(Expression.Call(data!, arg), get, Expression.Constant(""))),
                    Expression.Condition(Expression.Equal(found, Expression.Constant(null, core!)),
                        Expression.Constant(0), Expression.Field(found, level))),
                arg).Compile();
        }
        catch (Exception e)
        {
            RecyclePlugin.Log.LogWarning("Valheim Enchantment System found, but its item data could not be read: " + e.Message);
        }
    }

    /// <summary>The rarity colour of a magic item, and its name when there is one.</summary>
    public static bool Rarity(ItemDrop.ItemData item, out Color color, out string? name)
    {
        if (!_probed) Probe();
        color = Color.white;
        name = null;
        try
        {
            // Both the magic test and the colour must be there; without either the item reads as
            // plain, with a white colour and no name.
            if (_magic == null || _rarity == null || !_magic(item)) return false;
            color = _rarity(item);
            name = _name?.Invoke(item);
            return true;
        }
        catch { return false; }
    }

    public static bool IsMagic(ItemDrop.ItemData item)
    {
        if (!_probed) Probe();
        try
        {
            if (_magic != null && _magic(item)) return true;
            // Only non-stacking items count as enchanted, so a stack never counts as enchanted
            // even when a level is found for it.
            return _level != null && item.m_shared.m_maxStackSize <= 1 && _level(item) > 0;
        }
        catch { return false; }
    }
}
