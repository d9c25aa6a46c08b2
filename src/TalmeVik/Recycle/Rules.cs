/*
 * Holds the client's options and the server's rules as BepInEx config entries, and decides which
 * set applies. Now is Own on a host or with no network, Remote once a server's rule package has
 * arrived, Waiting while unanswered, and NoMod once Patience seconds pass after asking with no
 * answer. A client asks when its local player spawns. The server answers that request and also
 * broadcasts whenever an entry in its Server section changes. The getters combine both sets, so
 * callers read only the combined values.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TalmeVik.Recycle;

/// <summary>
/// Two sets of options: a client's own, and the server's.
///
/// <para>
/// A single-player world and a listen server are both their host's own, so everything is theirs
/// outright. On a dedicated server every client takes on the rules the server sends instead.
/// </para>
/// </summary>
internal static class Rules
{
    // ---- the client's options ----

    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<bool> Station = null!;
    public static ConfigEntry<bool> Unknown = null!;
    public static ConfigEntry<bool> Level = null!;
    public static ConfigEntry<bool> Durability = null!;
    public static ConfigEntry<bool> Magic = null!;
    public static ConfigEntry<bool> MinOne = null!;
    public static ConfigEntry<bool> SkipLocked = null!;
    public static ConfigEntry<bool> SkipQuick = null!;
    public static ConfigEntry<float> Rate = null!;

    // ---- the server's rules ----

    public static ConfigEntry<bool> SAllow = null!;
    public static ConfigEntry<bool> SOwn = null!;
    public static ConfigEntry<bool> SUnknown = null!;
    public static ConfigEntry<bool> SLevel = null!;
    public static ConfigEntry<bool> SDurability = null!;
    public static ConfigEntry<bool> SMagic = null!;
    public static ConfigEntry<bool> SMinOne = null!;
    public static ConfigEntry<float> SRate = null!;

    /// <summary>
    /// Own means this game is its own host. Remote means a server's package was received. Waiting
    /// covers both never having asked and having asked without an answer yet. NoMod means the
    /// question went unanswered for longer than Patience.
    /// </summary>
    public enum State { Own, Remote, Waiting, NoMod }

    /// <summary>Whose rules apply right now, and whether the server's have been heard from yet.</summary>
    public static State Now
    {
        get
        {
            var net = ZNet.instance;
            // With no ZNet instance, or on the server itself, the local Server section is the
            // rule.
            if (!net || net.IsServer()) return State.Own;
            if (_got) return State.Remote;
            // _askedAt stays -1 until the spawn postfix asks, so a client that never asked reads
            // as Waiting, not NoMod. Example: asked at 100 s with no answer, it is Waiting at 105
            // s and NoMod at 111 s.
            return _askedAt >= 0f && Time.time - _askedAt > Patience ? State.NoMod : State.Waiting;
        }
    }

    /// <summary>Whether this game hosts its own rules.</summary>
    public static bool Hosting => !(ZNet.instance) || ZNet.instance!.IsServer();

    private static bool Pick(ConfigEntry<bool> own, bool remote)
    {
        var s = Now;
        // In Own the local entry decides, and in Remote the received flag decides. In Waiting and
        // NoMod the result is false, so every server permission is withheld until an answer
        // arrives.
        return s == State.Own ? own.Value : s == State.Remote && remote;
    }

    public static bool Allowed => Pick(SAllow, _rAllow);

    /// <summary>
    /// Outside Own and Remote the ceiling is 0, so Share, and with it every amount Gains computes,
    /// drops to nothing.
    /// </summary>
    public static float MaxRate => Now switch
    {
        State.Remote => _rRate,
        State.Own => Mathf.Clamp01(SRate.Value),
        _ => 0f,
    };

    public static bool OwnForced => Pick(SOwn, _rOwn);
    public static bool UnknownAllowed => Pick(SUnknown, _rUnknown);
    public static bool LevelForced => Pick(SLevel, _rLevel);
    public static bool DurabilityForced => Pick(SDurability, _rDurability);

    public static bool MagicAllowed => Pick(SMagic, _rMagic);
    public static bool MinOneAllowed => Pick(SMinOne, _rMinOne);

    /// <summary>
    /// Requirements OR the client's choice with the server's force, so either side can impose them.
    /// Permissions below AND the two, so both must allow.
    /// </summary>
    public static bool OwnStation => Station.Value || OwnForced;
    public static bool AllowUnknown => Unknown.Value && UnknownAllowed;
    public static bool NeedLevel => Level.Value || LevelForced;
    public static bool UseDurability => Durability.Value || DurabilityForced;
    public static bool AllowMagic => Magic.Value && MagicAllowed;
    public static bool AllowMinOne => MinOne.Value && MinOneAllowed;

    /// <summary>The share actually in effect: the client's own, under the server's ceiling.</summary>
    public static float Share => Mathf.Min(Mathf.Clamp01(Rate.Value), MaxRate);

    /// <summary>Why the server does not allow the tab (see <see cref="Logic.Why"/>).</summary>
    public static string WhyServer() => Now switch
    {
        State.NoMod => Texts.T("Recycle.WhyNoMod"),
        State.Waiting => Texts.T("Recycle.WhyWait"),
        _ => Texts.T("Recycle.WhyServer"),
    };

    /// <summary>
    /// Must run before anything reads these fields, since each starts as null!. RecyclePlugin.Awake
    /// calls it first.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        On = cfg.Bind("Recycle", "Enabled", true,
            "A Recycle tab at crafting stations that takes a crafted item apart into part of its materials. Ignored while Valheim Recycle or Recycle N Reclaim is installed: their recycling is used instead.");
        Rate = cfg.Bind("Recycle", "Rate", 0.5f, new ConfigDescription(
            "Share of the materials that comes back, counting every quality level of the item (rounded down).",
            new AcceptableValueRange<float>(0f, 1f)));

        Station = cfg.Bind("Recycle", "OwnStation", true,
            "An item is recycled only at the station it is crafted at.");
        Unknown = cfg.Bind("Recycle", "UnknownRecipes", false,
            "Also list items whose recipe you do not know yet.");
        Level = cfg.Bind("Recycle", "StationLevel", true,
            "An item of a higher quality needs the station level that quality is crafted at.");
        Durability = cfg.Bind("Recycle", "Durability", false,
            "A worn item gives back less: the share is multiplied by what is left of its durability.");
        Magic = cfg.Bind("Recycle", "MagicItems", false,
            "Also take apart magic (Epic Loot) and enchanted (Valheim Enchantment System) items. Their enchantment is lost.");
        MinOne = cfg.Bind("Recycle", "MinimumOne", false,
            "Give back at least 1 of every material the item is made of, even when the share rounds down to 0.");

        SkipLocked = cfg.Bind("Recycle", "SkipLockedCells", true,
            "With TalmeVik UI: items in locked inventory cells are not listed.");
        SkipQuick = cfg.Bind("Recycle", "SkipHotbar", true,
            "Items on the hotbar (and, with TalmeVik UI, in its quick slots) are not listed, so a tool in use is never taken apart by accident.");

        SAllow = cfg.Bind("Server", "AllowRecycle", true,
            "Server rule: players may recycle. Without TalmeVik Recycle on the server recycling is off for everyone.");
        SRate = cfg.Bind("Server", "MaxRecycleRate", 1f, new ConfigDescription(
            "Server rule: the most a player's share may be.", new AcceptableValueRange<float>(0f, 1f)));
        SOwn = cfg.Bind("Server", "RecycleOwnStationOnly", false,
            "Server rule: every player recycles only at the station an item is crafted at.");
        SUnknown = cfg.Bind("Server", "AllowRecycleUnknownRecipes", true,
            "Server rule: players may recycle items whose recipe they do not know.");
        SLevel = cfg.Bind("Server", "RequireStationLevel", false,
            "Server rule: every player needs the station level of the item's quality.");
        SDurability = cfg.Bind("Server", "DurabilityMatters", false,
            "Server rule: worn items give back less for every player.");
        SMagic = cfg.Bind("Server", "AllowMagicItems", true,
            "Server rule: players may take apart magic and enchanted items.");
        SMinOne = cfg.Bind("Server", "AllowMinimumOne", true,
            "Server rule: players may get at least 1 of each material.");

        // Any change in the Server section is pushed to every client at once. On a client
        // Broadcast does nothing, so editing those entries there only changes what this game uses
        // when it hosts.
        cfg.SettingChanged += (_, e) => { if (e.ChangedSetting.Definition.Section == "Server") Broadcast(); };
    }

    // ---------------------------------------------------------------------
    // Talking it over through routed RPCs. Every name carries a prefix no other mod is likely
    // to use.
    // ---------------------------------------------------------------------
    private const string RpcAsk = "TalmeVikRecycle_Ask";
    private const string RpcRules = "TalmeVikRecycle_Rules";
    /// <summary>
    /// The first int of every rules package. A receiver drops a package whose version is below its
    /// own.
    /// </summary>
    private const int Format = 1;
    // Nothing blocks on the answer; this only ends the "waiting" wording.
    private const float Patience = 10f;

    /// <summary>
    /// _askedAt is the Time.time of the question, or -1 when none was asked. _got marks that the _r
    /// fields hold a server's answer.
    /// </summary>
    private static float _askedAt = -1f;
    private static bool _got;
    private static bool _rAllow, _rOwn, _rUnknown, _rLevel, _rDurability, _rMagic, _rMinOne;
    private static float _rRate;

    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class NetAwake
    {
        [HarmonyPostfix]
        private static void Post()
        {
            // Reset on every ZNet Awake so rules from an earlier session never carry into a new
            // one.
            _got = false;
            _askedAt = -1f;
            if (ZRoutedRpc.instance == null) return;
            // Registered on server and clients alike: the server uses the Ask handler, and clients
            // use the Rules handler.
            ZRoutedRpc.instance.Register(RpcAsk, new Action<long>(OnAsk));
            ZRoutedRpc.instance.Register<ZPackage>(RpcRules, OnRules);
        }
    }

    /// <remarks>
    /// The local player spawning is when a client asks the server for its rules.
    /// </remarks>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Spawned
    {
        [HarmonyPostfix]
        private static void Post(Player __instance)
        {
            var net = ZNet.instance;
            // Only the local player's spawn on a client that has no rules yet sends the question,
            // so respawns after an answer send nothing.
            if (__instance != Player.m_localPlayer || !net || net.IsServer() || _got || ZRoutedRpc.instance == null) return;
            _askedAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcAsk);
        }
    }

    private static void OnAsk(long sender)
    {
        var net = ZNet.instance;
        // Answers only the peer that asked. The IsServer check makes an ask that reaches a client
        // do nothing.
        if (net && net.IsServer()) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcRules, Pack());
    }

    /// <remarks>
    /// Sent on every change of a server option, not only on request.
    /// </remarks>
    private static void Broadcast()
    {
        var net = ZNet.instance;
        if (net && net.IsServer() && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcRules, Pack());
    }

    private static ZPackage Pack()
    {
        var p = new ZPackage();
        // The write order here is the read order in OnRules, and the two must change together.
        // Raising Format makes clients built with the new value ignore packages from servers still
        // sending the old one.
        p.Write(Format);
        p.Write(SAllow.Value);
        // The rate is clamped here and again on receipt, so a config value outside 0 to 1 never
        // reaches a client's Share.
        p.Write(Mathf.Clamp01(SRate.Value));
        p.Write(SOwn.Value);
        p.Write(SUnknown.Value);
        p.Write(SLevel.Value);
        p.Write(SDurability.Value);
        p.Write(SMagic.Value);
        p.Write(SMinOne.Value);
        return p;
    }

    private static void OnRules(long sender, ZPackage p)
    {
        var net = ZNet.instance;
        if (!net || net.IsServer() || p == null) return;
        // An older package is skipped and _got stays false, so the client remains Waiting and
        // later turns NoMod.
        if (p.ReadInt() < Format) return;
        _rAllow = p.ReadBool();
        _rRate = Mathf.Clamp01(p.ReadSingle());
        _rOwn = p.ReadBool();
        _rUnknown = p.ReadBool();
        _rLevel = p.ReadBool();
        _rDurability = p.ReadBool();
        _rMagic = p.ReadBool();
        _rMinOne = p.ReadBool();
        // Set last, so Now reports Remote only once every field has been filled.
        _got = true;
    }
}
