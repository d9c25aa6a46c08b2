using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using LanlaNia.Inv;
using LanlaNia.Net;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host for one test, as BepInEx and the game would be: the plug-ins it starts are destroyed
/// after it, and what the host set is set back.
/// </summary>
public abstract class Host : IDisposable
{
    static Host()
    {
        // Loaded for the whole run: the add-on looks for them once, when it first reads an item.
        Chainloader.Start(typeof(EpicLoot.Plugin));
        Chainloader.Start(typeof(kg.ValheimEnchantmentSystem.Plugin));
    }

    private readonly List<BaseUnityPlugin> _started = new();

    protected BaseUnityPlugin Start(Type plugin)
    {
        var started = Chainloader.Start(plugin);
        _started.Add(started);
        return started;
    }

    /// <summary>The 1.1.0 add-on, after the given plug-ins, and the player at the workbench with the panel open.</summary>
    protected void Visit(params Type[] before)
    {
        foreach (var t in before) Start(t);
        Start(typeof(TalmeVik.Recycle.RecyclePlugin));
        World.Enter();
        World.Gui.Show();
    }

    protected static void PressRecycleTab() => World.Tab("TalmeVikRecycleTab").onClick.Invoke();

    protected static void Select(ItemDrop.ItemData item)
        => World.Gui.m_availableRecipes.First(p => p.ItemData == item).InterfaceElement.GetComponent<Button>().onClick.Invoke();

    protected static ItemDrop.ItemData[] Listed() => World.Gui.m_availableRecipes.Select(p => p.ItemData).ToArray();

    /// <summary>A new ZNet, as joining or hosting a world makes one.</summary>
    protected static void Net(bool server)
    {
        if (ZNet.instance) UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        ZNet.m_isServer = server;
        new GameObject("ZNet").AddComponent<ZNet>();
    }

    /// <summary>What a recycler lists for the player: the items, and why the blocked ones are.</summary>
    protected static (List<ItemDrop.ItemData> items, Dictionary<ItemDrop.ItemData, string> why) List(
        Action<Player, List<Recipe>, List<ItemDrop.ItemData>, List<bool>, Dictionary<ItemDrop.ItemData, string>> list)
    {
        var items = new List<ItemDrop.ItemData>();
        var why = new Dictionary<ItemDrop.ItemData, string>();
        list(World.Player, new List<Recipe>(), items, new List<bool>(), why);
        return (items, why);
    }

    /// <summary>What an item gives back: "Wood +3, Stone +1".</summary>
    protected static string Back(Action<ItemDrop.ItemData, Recipe, List<KeyValuePair<ItemDrop, int>>> gains, ItemDrop.ItemData item)
    {
        var into = new List<KeyValuePair<ItemDrop, int>>();
        gains(item, ObjectDB.instance.GetRecipe(item), into);
        return string.Join(", ", into.Select(g => Localization.instance.Localize(g.Key.m_itemData.m_shared.m_name) + " +" + g.Value));
    }

    public void Dispose()
    {
        if (World.Gui) World.Gui.Hide();
        foreach (var p in _started.Where(p => p)) UnityEngine.Object.Destroy(p.gameObject);
        if (ZNet.instance) UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        UnifiedPopup.Pop();
        Slots.LockedCells.Clear();
        Slots.QuickCells.Clear();
        Policy.CanRecycle = Policy.CanRecycleUnknown = true;
        Policy.RecycleOwnStation = false;
        Policy.MaxRecycleRate = 1f;
        Localization.instance.SetLanguage("English");
    }
}
