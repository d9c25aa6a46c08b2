// The host's part, as BepInEx and the game would do it: starts the add-on and plays one visit to a
// workbench, printing what the player would see.
//   dotnet run --project example          the 1.1.0 add-on on the game's crafting panel
//   dotnet run --project example -- ui    the 1.1.0 add-on with TalmeVik UI
//   dotnet run --project example -- 1.0   the 1.0.0 add-on, in TalmeVik UI
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Inv;
using TMPro;

var mode = args.FirstOrDefault() ?? "";
// Any mode other than empty starts TalmeVik UI first, so it is already recorded in
// Chainloader.PluginInfos when the next Start looks up hard dependencies there.
if (mode != "") Chainloader.Start(typeof(LanlaNia.Core.Plugin));
// "1.0" picks the 1.0.0 add-on; every other mode, empty included, picks the 1.1.0 one, so any
// other text acts as "ui" except that Menu locks no cell.
var plugin = Chainloader.Start(mode == "1.0" ? typeof(LanlaNia.Recycle.RecyclePlugin) : typeof(TalmeVik.Recycle.RecyclePlugin));
Console.WriteLine($"Started {plugin.Info.Metadata.Name} {plugin.Info.Metadata.Version}");
// Settings are listed in the order the plug-in bound them, each with its current value.
foreach (var e in plugin.Config.Entries) Console.WriteLine($"  [{e.Definition.Section}] {e.Definition.Key} = {e.BoxedValue}");
Console.WriteLine("Patched: " + string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name)));

var player = World.Enter();
// With no argument the visit goes through the game's crafting panel; with one, through TalmeVik
// UI's menu and its Recycle tab.
if (mode == "") Panel();
else Menu();
// Destroying the plug-in's GameObject destroys its components and runs their OnDestroy; the count
// after it is of patched methods whose patch info still names an owner.
UnityEngine.Object.Destroy(plugin.gameObject);
Console.WriteLine($"Stopped; patched methods left: {Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0)}");

void Panel()
{
    var gui = World.Gui;
    gui.Show();
    // Only active children of the tab row are listed; each label is looked up with inactive
    // children included.
    Console.WriteLine("\nAt the workbench. Tabs: " + string.Join(" | ", Enumerable.Range(0, gui.m_tabCraft.transform.parent.childCount)
        .Select(i => gui.m_tabCraft.transform.parent.GetChild(i)).Where(t => t.gameObject.activeSelf)
        .Select(t => $"{t.GetComponentInChildren<TMP_Text>(true).text} at x={((UnityEngine.RectTransform)t).anchoredPosition.x}")));
    ((ConfigEntry<bool>)plugin.Config.Entries.First(e => e.Definition.Key == "SkipHotbar")).Value = false;
    Console.WriteLine("SkipHotbar turned off; RECYCLE pressed.");
    World.Tab("TalmeVikRecycleTab").onClick.Invoke();
    // Each click selects that entry, so the craft type, requirement rows and button text read
    // right after it describe that item.
    for (var i = 0; i < gui.m_availableRecipes.Count; i++)
    {
        var pair = gui.m_availableRecipes[i];
        pair.InterfaceElement.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Console.WriteLine($"  {pair.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().text} (quality {pair.ItemData.m_quality}, {pair.ItemData.m_stack}): "
            + $"{gui.m_itemCraftType.text}: {string.Join(", ", World.Rows())}; button \"{gui.m_craftButton.GetComponentInChildren<TMP_Text>(true).text}\""
            + (gui.m_craftButton.interactable ? "" : " disabled"));
    }
    foreach (var item in new[] { World.ArrowStack, World.HammerHeld })
    {
        // The entry is matched by the very ItemData object, not by name, so it is the arrow stack
        // or held hammer that World.Enter placed.
        gui.m_availableRecipes.First(p => p.ItemData == item).InterfaceElement.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Console.WriteLine($"\nSelected {Localization.instance.Localize(item.m_shared.m_name)}: {string.Join(", ", World.Rows())}; Recycle pressed.");
        gui.m_craftButton.onClick.Invoke();
        // A yes/no popup opened by the button, if any, is answered yes at once.
        if (UnifiedPopup.Showing is YesNoPopup ask)
        {
            Console.WriteLine($"  {ask.m_header}: {ask.m_text} Yes.");
            UnifiedPopup.Answer(true);
        }
        Console.WriteLine("  Inventory: " + World.Inventory());
        Console.WriteLine("  In the world: " + World.Dropped());
    }
    Console.WriteLine("List now: " + string.Join(", ", gui.m_availableRecipes.Select(p => p.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().text)));
}

void Menu()
{
    // In "ui" mode cell (0,1), where World.Enter puts the first club, is locked before the
    // recycler builds its list.
    if (mode == "ui") Slots.LockedCells.Add((0, 1));
    Console.WriteLine("\nTalmeVik UI's menu:");
    foreach (var addon in LanlaNia.Core.Addons.All)
    {
        Console.WriteLine($" {addon.Name}");
        foreach (var row in addon.Rows) Console.WriteLine($"  {row.Label}: {row.Value}" + (row.CanChange ? "" : $" (locked: {row.Reason})"));
    }
    var recycler = Recycling.Current;
    Console.WriteLine($"\nThe Recycle tab uses {recycler.GetType().FullName}" + (mode == "ui" ? "; cell (0,1) is locked." : "."));
    var recipes = new List<Recipe>();
    var items = new List<ItemDrop.ItemData>();
    var can = new List<bool>();
    var why = new Dictionary<ItemDrop.ItemData, string>();
    // List fills recipes, items and can as parallel lists, one index per item; why is read only
    // for an item whose can is false.
    recycler.List(player, recipes, items, can, why);
    for (var i = 0; i < items.Count; i++)
    {
        var gains = new List<KeyValuePair<ItemDrop, int>>();
        recycler.Gains(items[i], recipes[i], gains);
        Console.WriteLine($"  {Localization.instance.Localize(items[i].m_shared.m_name)} (quality {items[i].m_quality}, {items[i].m_stack}): "
            + (can[i] ? string.Join(", ", gains.Select(g => Localization.instance.Localize(g.Key.m_itemData.m_shared.m_name) + " +" + g.Value)) : why[items[i]]));
    }
    // IndexOf compares by reference, so it finds the arrow stack placed by World.Enter.
    var take = items.IndexOf(World.ArrowStack);
    Console.WriteLine($"Recycling the arrows: {recycler.Take(player, items[take], recipes[take])}");
    Console.WriteLine("  Inventory: " + World.Inventory());
    Console.WriteLine("  In the world: " + World.Dropped());
}
