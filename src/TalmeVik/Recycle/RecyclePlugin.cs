/*
 * Plugin entry point. Awake hands the config file to Rules, loads the embedded texts and applies
 * every Harmony patch in the assembly, then joins the TalmeVik UI Recycle tab only when that mod
 * is loaded. A failed join is logged and the flag stays off. OnDestroy detaches the UI link only
 * if it was joined, then removes the patches.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace TalmeVik.Recycle;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Compat.LanlaNia, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(Compat.ValheimRecycle, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(Compat.RecycleNReclaim, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class RecyclePlugin : BaseUnityPlugin
{
    public const string Guid = "talmeVik.valheim.ui.recycle";
    public const string Name = "TalmeVik Recycle";
    public const string Version = "1.1.0";

    internal static ManualLogSource Log { get; private set; } = null!;
    private Harmony? _harmony;
    private bool _ui;

    private void Awake()
    {
        Log = Logger;
        Rules.Bind(Config);
        Texts.Load();
        // The plugin GUID doubles as the Harmony id, which UnpatchSelf in OnDestroy uses to remove
        // exactly the patches applied here.
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(RecyclePlugin).Assembly);

        // The NoInlining methods keep TalmeVik UI's types from being loaded while it is absent.
        if (!Compat.Has(Compat.LanlaNia)) return;
        try { AttachUi(); _ui = true; }
        catch (Exception e)
        {
            Logger.LogWarning("TalmeVik UI is installed, but its Recycle tab could not be joined; "
                + "the game's own crafting panel gets the tab instead: " + e.Message);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AttachUi() => UiLink.Attach();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DetachUi() => UiLink.Detach();

    private void OnDestroy()
    {
        if (_ui) DetachUi();
        _harmony?.UnpatchSelf();
    }
}
