/*
 * Loads a companion assembly stored as an embedded resource and calls its UiRecycler.Make factory
 * with four Logic delegates. It registers the resulting recycler with Recycling, then points
 * Logic's slot hooks at Slots. It also registers the settings controls with the add-on framework:
 * player switches that grey out under the server's rules, and server switches that only the host
 * can edit. Detach removes the registration and clears the hooks that Attach set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LanlaNia.Inv;
using UnityEngine;

namespace TalmeVik.Recycle
{
    internal static class UiLink
    {
        private const string Embedded = "TalmeVik.Recycle.UiLink.dll";

        /// <summary>
        /// Held as object because its class lives in the loaded assembly; null means nothing is
        /// registered for Detach to remove.
        /// </summary>
        private static object _recycler;

        private static Assembly Load()
        {
            using (Stream s = typeof(UiLink).Assembly.GetManifestResourceStream(Embedded))
            {
                // Without the resource there is nothing to load, so Attach fails here before
                // registering anything.
                if (s == null) throw new InvalidOperationException("TalmeVik.Recycle.UiLink.dll is missing from the add-on");
                byte[] raw = new byte[s.Length];
                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until the buffer holds the whole resource.
                int at = 0;
                while (at < raw.Length) at += s.Read(raw, at, raw.Length - at);
                return Assembly.Load(raw);
            }
        }

        public static void Attach()
        {
            Assembly ui = Load();

            // GetType with true throws if the class is absent; Make is invoked as a static method,
            // and the cast below fails unless it returns a Recycler.
            _recycler = ui.GetType("TalmeVik.Recycle.Ui.UiRecycler", true)
                .GetMethod("Make").Invoke(null, new object[]
                {
                    (Func<bool>)(() => Logic.On),
                    (Action<Player, List<Recipe>, List<ItemDrop.ItemData>, List<bool>, Dictionary<ItemDrop.ItemData, string>>)Logic.List,
                    (Action<ItemDrop.ItemData, Recipe, List<KeyValuePair<ItemDrop, int>>>)Logic.Gains,
                    (Func<Player, ItemDrop.ItemData, Recipe, bool>)Logic.Take
                });
            Recycling.Register((Recycler)_recycler);

            Logic.Locked = (x, y) => Slots.Locked(x, y);
            Logic.Quick = (inv, x, y) => Slots.IsQuickCell(inv, x, y);

            Func<bool> active = () => Logic.On;
            Func<string> why = () => Logic.Why();
            Func<string> server = () => Rules.WhyServer();
            Func<bool> host = () => Rules.Hosting;
            Func<string> whyHost = () => Texts.T("Recycle.WhyHost");
            // Picks which reason a greyed-out switch shows. When the server forces or forbids a
            // setting the server's reason is used, otherwise the general reason from Logic.
            Func<bool, string> pick = (forced) => forced ? server() : why();

            var addon = LanlaNia.Core.Addons.Register(RecyclePlugin.Guid, RecyclePlugin.Name, null, null, null);

            // The master switch is editable only while Logic.Free and the server's Rules.Allowed
            // both hold.
            addon.Switch(() => Texts.T("Recycle.Enabled"), Rules.On, () => Logic.Free && Rules.Allowed, why);
            // The local rate also gets Rules.MaxRate as a getter, where the server rate slider
            // passes null in that position.
            addon.Slider(() => Texts.T("Recycle.Rate"), Rules.Rate, 0f, 1f, Percent, active, () => Rules.MaxRate, why);

            // Forced rules lock a switch when true, while Allowed rules lock it when false. For
            // example, UnknownAllowed false locks the Unknown switch and pick(true) shows the
            // server's reason.
            addon.Switch(() => Texts.T("Recycle.Station"), Rules.Station, () => active() && !Rules.OwnForced, () => pick(Rules.OwnForced));
            addon.Switch(() => Texts.T("Recycle.Unknown"), Rules.Unknown, () => active() && Rules.UnknownAllowed, () => pick(!Rules.UnknownAllowed));
            addon.Switch(() => Texts.T("Recycle.Level"), Rules.Level, () => active() && !Rules.LevelForced, () => pick(Rules.LevelForced));
            addon.Switch(() => Texts.T("Recycle.Durability"), Rules.Durability, () => active() && !Rules.DurabilityForced, () => pick(Rules.DurabilityForced));
            addon.Switch(() => Texts.T("Recycle.Magic"), Rules.Magic, () => active() && Rules.MagicAllowed, () => pick(!Rules.MagicAllowed));
            addon.Switch(() => Texts.T("Recycle.MinOne"), Rules.MinOne, () => active() && Rules.MinOneAllowed, () => pick(!Rules.MinOneAllowed));
            addon.Switch(() => Texts.T("Recycle.Locked"), Rules.SkipLocked, active, why);
            addon.Switch(() => Texts.T("Recycle.Quick"), Rules.SkipQuick, active, why);

            // Server settings are editable only while hosting; otherwise they show the WhyHost
            // text.
            addon.Switch(() => Texts.T("Recycle.SAllow"), Rules.SAllow, host, whyHost);
            addon.Slider(() => Texts.T("Recycle.SRate"), Rules.SRate, 0f, 1f, Percent, host, null, whyHost);
            addon.Switch(() => Texts.T("Recycle.SOwn"), Rules.SOwn, host, whyHost);
            addon.Switch(() => Texts.T("Recycle.SUnknown"), Rules.SUnknown, host, whyHost);
            addon.Switch(() => Texts.T("Recycle.SLevel"), Rules.SLevel, host, whyHost);
            addon.Switch(() => Texts.T("Recycle.SDurability"), Rules.SDurability, host, whyHost);
            addon.Switch(() => Texts.T("Recycle.SMagic"), Rules.SMagic, host, whyHost);
            addon.Switch(() => Texts.T("Recycle.SMinOne"), Rules.SMinOne, host, whyHost);
        }

        /// <summary>
        /// Turns a 0–1 fraction into a whole percent: 0.333 gives 33.3, which rounds to "33%".
        /// </summary>
        private static string Percent(float v) => Mathf.RoundToInt(v * 100f) + "%";

        /// <summary>
        /// Because of the null check, calling this without Attach, or twice, only clears the hooks
        /// again.
        /// </summary>
        public static void Detach()
        {
            if (_recycler != null) Recycling.Unregister((Recycler)_recycler);
            _recycler = null;
            Logic.Locked = null;
            Logic.Quick = null;
        }
    }
}
