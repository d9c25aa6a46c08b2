/*
 * Registers the add-on's own recycler and its settings under BepInEx. Awake binds the four config
 * entries first, because NativeRecycler.On reads them. It then loads the embedded language texts,
 * registers the recycler with Recycling, and adds a switch, slider or toggle for each setting to
 * the add-on menu. Each control is enabled or greyed out by delegates that check whether another
 * recycle mod is present and what the server permits. OnDestroy unregisters the same recycler
 * instance.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Net;
using UnityEngine;

namespace LanlaNia.Recycle
{
    /// <summary>
    /// A recycle tab of its own, for the players who have the menu and nothing else. Off
    /// whenever Valheim Recycle or Recycle N Reclaim is there: their recycling feeds the tab
    /// this one would draw.
    /// </summary>
    [BepInPlugin(RecyclePlugin.Guid, RecyclePlugin.Name, RecyclePlugin.Version)]
    [BepInDependency("talmeVik.valheim.ui", "1.2.0")]
    public sealed class RecyclePlugin : BaseUnityPlugin
    {
        public const string Guid = "talmeVik.valheim.ui.recycle";
        public const string Name = "TalmeVik Recycle";
        public const string Version = "1.0.0";

        /// <summary>
        /// Prefix of the embedded language resources. The text between it and ".txt" is passed to
        /// Loc.Extend as the language key.
        /// </summary>
        private const string Texts = "LanlaNia.Recycle.Languages.";

        public static ConfigEntry<bool> On { get; private set; }
        public static ConfigEntry<float> Rate { get; private set; }
        public static ConfigEntry<bool> Station { get; private set; }
        public static ConfigEntry<bool> Unknown { get; private set; }

        private void Awake()
        {
            On = Config.Bind("Recycle", "Enabled", true, "A Recycle tab at crafting stations that takes a crafted item apart into part of its materials. Ignored while Valheim Recycle or Recycle N Reclaim is installed: their recycling fills the same tab instead.");
            // The range keeps the stored value within 0..1, and NativeRecycler clamps it again
            // before use.
            Rate = Config.Bind("Recycle", "Rate", 0.5f, new ConfigDescription("Share of the materials that comes back, counting every quality level of the item (rounded down).", new AcceptableValueRange<float>(0f, 1f)));
            Station = Config.Bind("Recycle", "OwnStation", true, "An item is recycled only at the station it is crafted at.");
            Unknown = Config.Bind("Recycle", "UnknownRecipes", false, "Also list items whose recipe you do not know yet.");

            LoadTexts();
            Recycling.Register(_recycler);

            // `free` is false while either other recycle mod is present. `active` additionally
            // needs the Enabled switch and server permission, and it gates the other three
            // controls.
            Func<bool> free = delegate { return !LanlaNia.Mods.Recycle.On && !LanlaNia.Mods.Rnr.On; };
            Func<bool> active = delegate { return On.Value && free() && Policy.CanRecycle; };
            // Returns the first blocking reason in order: another mod, then the server, then the
            // Enabled switch itself.
            Func<string> why = delegate
            {
                // When both mods are present, Recycle N Reclaim is the one named.
                if (!free()) return string.Format(Loc.T("Recycle.WhyMod"), LanlaNia.Mods.Rnr.On ? "Recycle N Reclaim" : "Valheim Recycle");
                if (!Policy.CanRecycle) return Loc.T("Recycle.WhyServer");
                return string.Format(Loc.T("Recycle.WhyOn"), Loc.T("Recycle.Enabled"));
            };

            Addons.Addon addon = Addons.Register(Guid, Name, null, null, null);
            addon.Switch(delegate { return Loc.T("Recycle.Enabled"); }, On, free, why);
            // Shows the rate as a whole percentage, so 0.5 displays as "50%", with the upper limit
            // taken from the server's maximum rate.
            addon.Slider(delegate { return Loc.T("Recycle.Rate"); }, Rate, 0f, 1f, delegate(float v) { return Mathf.RoundToInt(v * 100f) + "%"; }, active, delegate { return Policy.MaxRecycleRate; }, why);
            // Editable only when the server does not already force the own-station rule, and in
            // that case the server is given as the reason.
            addon.Switch(delegate { return Loc.T("Recycle.Station"); }, Station, delegate { return active() && !Policy.RecycleOwnStation; }, delegate { return Policy.RecycleOwnStation ? Loc.T("Recycle.WhyServer") : why(); });
            // Editable only when the server allows unknown recipes; otherwise the server is given
            // as the reason.
            addon.Switch(delegate { return Loc.T("Recycle.Unknown"); }, Unknown, delegate { return active() && Policy.CanRecycleUnknown; }, delegate { return Policy.CanRecycleUnknown ? why() : Loc.T("Recycle.WhyServer"); });
        }

        private void OnDestroy()
        {
            Recycling.Unregister(_recycler);
        }

        private static void LoadTexts()
        {
            Assembly asm = typeof(RecyclePlugin).Assembly;
            string[] all = asm.GetManifestResourceNames();
            for (int i = 0; i < all.Length; i++)
            {
                string name = all[i];
                // Reads only .txt resources under the prefix. The key drops the prefix and the
                // four-character ".txt", so "LanlaNia.Recycle.Languages.de.txt" becomes "de".
                if (!name.StartsWith(Texts) || !name.EndsWith(".txt")) continue;
                using (Stream stream = asm.GetManifestResourceStream(name))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    Loc.Extend(name.Substring(Texts.Length, name.Length - Texts.Length - 4), reader.ReadToEnd());
            }
        }

        /// <summary>
        /// One instance serves both Register and Unregister, so the same object is removed that was
        /// added.
        /// </summary>
        private readonly NativeRecycler _recycler = new NativeRecycler();
    }
}
