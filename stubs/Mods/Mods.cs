// Stand-ins for the other mods the add-on looks for: Valheim Recycle and Recycle N Reclaim (only
// their plug-in classes: their presence is what counts), Epic Loot's magic items and Valheim
// Enchantment System's enchanted items, each kept beside the item, where the host puts them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ValheimRecycle
{
    [BepInPlugin("org.lafchi.plugins.valheim_recycle", "Valheim Recycle", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin { }
}

namespace RecycleNReclaim
{
    [BepInPlugin("Azumatt.Recycle_N_Reclaim", "Recycle N Reclaim", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin { }
}

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin { }

    /// <summary>A magic item's rarity colour and name.</summary>
    public sealed class MagicItem
    {
        public Color Color;
        public string Name;
    }

    public static class ItemDataExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, MagicItem> s_magic = new();

        /// <summary>Makes an item magic, as looting one would.</summary>
        public static void MakeMagic(this ItemDrop.ItemData item, Color color, string name)
            => s_magic.AddOrUpdate(item, new MagicItem { Color = color, Name = name });

        public static bool IsMagic(this ItemDrop.ItemData item) => s_magic.TryGetValue(item, out _);
        public static Color GetRarityColor(this ItemDrop.ItemData item) => s_magic.TryGetValue(item, out var m) ? m.Color : Color.white;

        public static string GetDisplayName(this ItemDrop.ItemData item)
            => s_magic.TryGetValue(item, out var m) ? m.Name : Localization.instance.Localize(item.m_shared.m_name);
    }
}

namespace kg.ValheimEnchantmentSystem
{
    [BepInPlugin("kg.ValheimEnchantmentSystem", "Valheim Enchantment System", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin { }

    public static class Enchantment_Core
    {
        public sealed class Enchanted
        {
            public int level;
        }
    }
}

namespace ItemDataManager
{
    /// <summary>Data that mods keep on an item, by type and key.</summary>
    public sealed class ItemInfo
    {
        private readonly Dictionary<string, object> _data = new();

        public T Get<T>(string key) where T : class => _data.TryGetValue(typeof(T).FullName + key, out var v) ? (T)v : null;

        public void Add<T>(string key, T value) where T : class => _data[typeof(T).FullName + key] = value;
    }

    public static class ItemExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> s_info = new();

        public static ItemInfo Data(this ItemDrop.ItemData item) => s_info.GetValue(item, _ => new ItemInfo());
    }
}
