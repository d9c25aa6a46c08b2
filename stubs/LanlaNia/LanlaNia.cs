// Stand-in for the TalmeVik UI menu mod (guid talmeVik.valheim.ui, 1.2.0): its plug-in class, the
// Recycle tab's recyclers, locked cells and quick slots, the add-ons' rows in its menu, its texts,
// the server's permissions as it hears them, and the other recycling mods it looks for. Only what the
// add-on, the example and the tests call; the menu itself is not drawn, the host reads its rows.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace LanlaNia.Core
{
    [BepInPlugin("talmeVik.valheim.ui", "TalmeVik UI", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin { }

    /// <summary>The add-ons' pages in the menu.</summary>
    public static class Addons
    {
        public static readonly List<Addon> All = new();

        /// <summary>An add-on's page; registering the same id again replaces it.</summary>
        public static Addon Register(string id, string name, string version, string description, Sprite icon)
        {
            All.RemoveAll(a => a.Id == id);
            var addon = new Addon(id, name);
            All.Add(addon);
            return addon;
        }

        public sealed class Addon
        {
            internal Addon(string id, string name)
            {
                Id = id;
                Name = name;
            }

            public string Id { get; }
            public string Name { get; }
            public List<Row> Rows { get; } = new();

            public void Switch(Func<string> label, ConfigEntry<bool> entry, Func<bool> canChange, Func<string> why)
                => Rows.Add(new Row(label, () => entry.Value ? "On" : "Off", canChange, why, v => entry.Value = v != 0f));

            /// <summary>A slider between min and max, and under the limit when there is one.</summary>
            public void Slider(Func<string> label, ConfigEntry<float> entry, float min, float max, Func<float, string> format,
                Func<bool> canChange, Func<float> limit, Func<string> why)
                => Rows.Add(new Row(label, () => format(entry.Value), canChange, why,
                    v => entry.Value = Math.Clamp(v, min, limit == null ? max : Math.Min(max, limit()))));
        }

        /// <summary>One row as the player sees it.</summary>
        public sealed class Row
        {
            private readonly Func<string> _label, _value, _why;
            private readonly Func<bool> _canChange;
            private readonly Action<float> _set;

            internal Row(Func<string> label, Func<string> value, Func<bool> canChange, Func<string> why, Action<float> set)
            {
                _label = label;
                _value = value;
                _canChange = canChange;
                _why = why;
                _set = set;
            }

            public string Label => _label();
            public string Value => _value();
            public bool CanChange => _canChange();

            /// <summary>Why the row is locked; null while it can be changed.</summary>
            public string Reason => CanChange ? null : _why();

            /// <summary>What the player sets (a switch: 0 or 1); refused while locked.</summary>
            public bool Set(float value)
            {
                if (!CanChange) return false;
                _set(value);
                return true;
            }
        }
    }

    /// <summary>Texts by language code, added by the add-ons.</summary>
    public static class Loc
    {
        private static readonly Dictionary<string, Dictionary<string, string>> s_languages = new();

        /// <summary>The player's language code.</summary>
        public static string Language = "en";

        /// <summary>Reads key=value lines into a language.</summary>
        public static void Extend(string language, string text)
        {
            if (!s_languages.TryGetValue(language, out var words)) s_languages[language] = words = new();
            foreach (var line in text.Split('\n'))
            {
                var cut = line.IndexOf('=');
                if (cut > 0) words[line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim();
            }
        }

        /// <summary>In the player's language, else in English, else the key.</summary>
        public static string T(string key) => Find(Language, key) ?? Find("en", key) ?? key;

        private static string Find(string language, string key)
            => s_languages.TryGetValue(language, out var words) && words.TryGetValue(key, out var s) && s.Length > 0 ? s : null;
    }
}

namespace LanlaNia.Inv
{
    /// <summary>What fills the Recycle tab.</summary>
    public abstract class Recycler
    {
        public abstract bool On { get; }
        public abstract void List(Player player, List<Recipe> recipes, List<ItemDrop.ItemData> items, List<bool> can, Dictionary<ItemDrop.ItemData, string> why);
        public abstract void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into);
        public abstract bool Take(Player player, ItemDrop.ItemData item, Recipe recipe);
    }

    public static class Recycling
    {
        private static readonly List<Recycler> s_recyclers = new();

        public static void Register(Recycler recycler)
        {
            if (!s_recyclers.Contains(recycler)) s_recyclers.Add(recycler);
        }

        public static void Unregister(Recycler recycler) => s_recyclers.Remove(recycler);

        /// <summary>The recycler the Recycle tab uses now: the first registered that is on.</summary>
        public static Recycler Current => s_recyclers.FirstOrDefault(r => r.On);

        /// <summary>Into the inventory a stack at a time; a stack that does not fit is dropped at the player.</summary>
        public static void Give(Player player, Inventory inv, ItemDrop drop, int amount)
        {
            var stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            for (; amount > 0; amount -= stack)
            {
                var n = Math.Min(amount, stack);
                if (inv.AddItem(drop.gameObject, n)) continue;
                var dropped = UnityEngine.Object.Instantiate(drop.gameObject, player.transform.position + Vector3.up, Quaternion.identity);
                dropped.GetComponent<ItemDrop>().SetStack(n);
            }
        }
    }

    /// <summary>Inventory cells that the player locked or made quick slots.</summary>
    public static class Slots
    {
        public static readonly HashSet<(int x, int y)> LockedCells = new(), QuickCells = new();

        public static bool Locked(int x, int y) => LockedCells.Contains((x, y));
        public static bool IsQuickCell(Inventory inv, int x, int y) => inv == Player.m_localPlayer.GetInventory() && QuickCells.Contains((x, y));
    }
}

namespace LanlaNia.Net
{
    /// <summary>The server's permissions as TalmeVik UI hears them: single-player values until the
    /// host sets a server's.</summary>
    public static class Policy
    {
        public static bool CanRecycle = true;
        public static bool CanRecycleUnknown = true;
        public static bool RecycleOwnStation;
        public static float MaxRecycleRate = 1f;
    }
}

namespace LanlaNia.Mods
{
    /// <summary>Valheim Recycle, when loaded with a live instance.</summary>
    public static class Recycle
    {
        public static bool On => Chainloader.PluginInfos.TryGetValue("org.lafchi.plugins.valheim_recycle", out var i) && i.Instance;
    }

    /// <summary>Recycle N Reclaim, when loaded with a live instance.</summary>
    public static class Rnr
    {
        public static bool On => Chainloader.PluginInfos.TryGetValue("Azumatt.Recycle_N_Reclaim", out var i) && i.Instance;
    }
}
