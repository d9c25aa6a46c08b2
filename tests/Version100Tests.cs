/*
 * Checks the 1.0.0 add-on, which runs only inside TalmeVik UI. It hands the UI its texts, four
 * settings rows and a NativeRecycler, and removes the recycler on destroy. The recycler follows
 * the local settings and the UI's Policy: MaxRecycleRate caps the share, and RecycleOwnStation and
 * CanRecycleUnknown override the player. Another recycler or a false CanRecycle locks the rows and
 * removes the recycler.
 */
using System.Linq;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Net;
using LanlaNia.Recycle;
using Xunit;

/// <summary>The 1.0.0 add-on in TalmeVik UI.</summary>
public class Version100Tests : Host
{
    [Fact]
    public void StartsOnlyWithTalmeVikUiHandsItTextsRowsAndTheRecyclerAndUnregistersOnDestroy()
    {
        // Without TalmeVik UI, Start returns null, meaning the add-on does not start.
        Assert.Null(Start(typeof(RecyclePlugin)));

        Start(typeof(Plugin));
        var plugin = Start(typeof(RecyclePlugin));

        Assert.Equal("Recycle tab", Loc.T("Recycle.Enabled"));
        Assert.IsType<NativeRecycler>(Recycling.Current);
        Assert.Equal(new[] { "Recycle tab", "Share that comes back", "Only at the item's own station", "Items of unknown recipes" },
            Addons.All.Single(a => a.Id == RecyclePlugin.Guid).Rows.Select(r => r.Label));

        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.Null(Recycling.Current);
    }

    [Fact]
    public void NativeRecyclerListsGivesAndTakesUnderTheSettingsAndThePolicy()
    {
        Start(typeof(Plugin));
        Start(typeof(RecyclePlugin));
        World.Enter();
        var recycler = Recycling.Current;

        Assert.Equal("Only at the Forge", List(recycler.List).why[World.SwordMade]);
        Assert.Equal("Wood +7", Back(recycler.Gains, World.ClubUpgraded));
        Assert.True(recycler.Take(World.Player, World.ArrowStack, ObjectDB.instance.GetRecipe(World.ArrowStack)));
        Assert.Equal(5, World.ArrowStack.m_stack);
        Assert.Single(UnityEngine.Object.World, g => g.GetComponent<ItemDrop>()?.m_itemData.m_stack == 2);

        // A 0.2 cap brings the made club down to 1 wood.
        Policy.MaxRecycleRate = 0.2f;
        Assert.Equal("Wood +1", Back(recycler.Gains, World.ClubMade));

        RecyclePlugin.Station.Value = false;
        Assert.False(List(recycler.List).why.ContainsKey(World.SwordMade));
        // The policy forces the own-station check back on after the player turned it off.
        Policy.RecycleOwnStation = true;
        Assert.True(List(recycler.List).why.ContainsKey(World.SwordMade));

        World.Player.m_knownRecipes.Remove("$item_club");
        Assert.DoesNotContain(World.ClubMade, List(recycler.List).items);
        RecyclePlugin.Unknown.Value = true;
        Assert.Contains(World.ClubMade, List(recycler.List).items);
        Policy.CanRecycleUnknown = false;
        Assert.DoesNotContain(World.ClubMade, List(recycler.List).items);
    }

    [Fact]
    public void RowsAreLockedAndTheRecyclerIsOffWhileAnotherRecyclerIsLoadedOrTheServerForbids()
    {
        Start(typeof(Plugin));
        var other = Start(typeof(ValheimRecycle.Plugin));
        Start(typeof(RecyclePlugin));
        var rows = Addons.All.Single(a => a.Id == RecyclePlugin.Guid).Rows;

        // The first row is the on switch; while another recycler is loaded it cannot be set and no
        // recycler is registered.
        Assert.Equal("Valheim Recycle does the recycling", rows[0].Reason);
        Assert.False(rows[0].Set(0f));
        Assert.Null(Recycling.Current);

        // Destroying the other recycler frees the row at once, without a restart.
        UnityEngine.Object.Destroy(other.gameObject);
        Assert.True(rows[0].CanChange);
        Policy.MaxRecycleRate = 0.4f;
        // The share row accepts 1, but the value is shown at the policy's 0.4 cap.
        Assert.True(rows[1].Set(1f));
        Assert.Equal("40%", rows[1].Value);

        Policy.RecycleOwnStation = true;
        Assert.Equal("Set by the server", rows[2].Reason);
        // When the server forbids recycling altogether, even the share row reports the server as
        // its reason, and the recycler is removed.
        Policy.CanRecycle = false;
        Assert.Equal("Set by the server", rows[1].Reason);
        Assert.Null(Recycling.Current);
    }
}
