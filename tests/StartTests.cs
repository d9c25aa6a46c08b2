/*
 * Checks the plugin's lifecycle. Awake registers it, binds 10 Recycle and 8 Server settings with
 * their defaults, loads English texts and patches the crafting panel update, ZNet.Awake and
 * Player.OnSpawned. Destroying it removes every patch owned by its Guid.
 */
using System.Linq;
using HarmonyLib;
using TalmeVik.Recycle;
using Xunit;

public class StartTests : Host
{
    [Fact]
    public void AwakeBindsSettingsLoadsTextsAndPatches_OnDestroyUnpatches()
    {
        var plugin = Start(typeof(RecyclePlugin));

        Assert.Same(plugin, BepInEx.Bootstrap.Chainloader.PluginInfos[RecyclePlugin.Guid].Instance);
        Assert.Equal(10, plugin.Config.Entries.Count(e => e.Definition.Section == "Recycle"));
        Assert.Equal(8, plugin.Config.Entries.Count(e => e.Definition.Section == "Server"));
        Assert.True(Rules.On.Value);
        Assert.Equal(0.5f, Rules.Rate.Value);
        Assert.Equal(1f, Rules.SRate.Value);
        Assert.Equal("Recycle", Texts.T("Recycle.Tab"));
        foreach (var patched in new[] { AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"), AccessTools.Method(typeof(ZNet), "Awake"), AccessTools.Method(typeof(Player), "OnSpawned") })
            Assert.Contains(RecyclePlugin.Guid, Harmony.GetPatchInfo(patched).Owners);

        // After destroy, no patched method anywhere may still list this Guid as an owner.
        UnityEngine.Object.Destroy(plugin.gameObject);

        Assert.DoesNotContain(RecyclePlugin.Guid, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
    }
}
