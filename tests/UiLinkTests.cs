/*
 * Checks the recycler built into TalmeVik UI when 1.1.0 is loaded with it. That recycler runs
 * through Logic and skips locked and quick cells. It deregisters itself and clears Logic's Locked
 * and Quick when the plugin is destroyed. The add-on's settings rows are locked with a reason
 * whenever the server overrides them or a client may not change them.
 */
using System.Linq;
using LanlaNia.Core;
using LanlaNia.Inv;
using TalmeVik.Recycle;
using Xunit;

/// <summary>1.1.0 with TalmeVik UI loaded.</summary>
public class UiLinkTests : Host
{
    [Fact]
    public void TheEmbeddedRecyclerRunsThroughLogicSkipsLockedAndQuickCellsAndGoesOnDestroy()
    {
        // TalmeVik UI starts first so the recycle plugin finds it and registers its own recycler
        // type.
        Start(typeof(Plugin));
        var plugin = Start(typeof(RecyclePlugin));
        World.Enter();
        var recycler = Recycling.Current;
        Assert.Equal("TalmeVik.Recycle.Ui.UiRecycler", recycler.GetType().FullName);
        // These cells come from the UI's own slot lists. Logic reads them through Locked and
        // Quick, which destroy must null.
        Slots.LockedCells.Add((3, 1));
        Slots.QuickCells.Add((0, 1));

        Assert.Equal(new[] { World.ClubUpgraded, World.SwordMade }, List(recycler.List).items);
        Rules.SkipLocked.Value = false;
        // Turning SkipLocked off brings the arrow stack back, so the locked-cell skip is what hid
        // it.
        Assert.Equal(new[] { World.ClubUpgraded, World.SwordMade, World.ArrowStack }, List(recycler.List).items);
        Assert.Equal("Wood +8, Feathers +2", Back(recycler.Gains, World.ArrowStack));
        Assert.True(recycler.Take(World.Player, World.ArrowStack, ObjectDB.instance.GetRecipe(World.ArrowStack)));
        Assert.Equal(5, World.ArrowStack.m_stack);

        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.Null(Recycling.Current);
        Assert.Null(Logic.Locked);
        Assert.Null(Logic.Quick);
    }

    [Fact]
    public void RowsAreLockedWithTheirReasons()
    {
        Start(typeof(Plugin));
        Start(typeof(RecyclePlugin));
        var rows = Addons.All.Single(a => a.Id == RecyclePlugin.Guid).Rows;
        Addons.Row Row(string label) => rows.Single(r => r.Label == label);

        Rules.SOwn.Value = true;
        Assert.Equal("Set by the server", Row("Only at the item's own station").Reason);
        // A row the server forces cannot be set, and the underlying setting keeps its value.
        Assert.False(Row("Only at the item's own station").Set(0f));
        Assert.True(Rules.Station.Value);

        Rules.SMagic.Value = false;
        Assert.Equal("Set by the server", Row("Magic and enchanted items").Reason);

        Rules.SRate.Value = 0.3f;
        // A share row accepts 1, but its shown value is the server's 0.3 as 30%.
        Assert.True(Row("Share that comes back").Set(1f));
        Assert.Equal("30%", Row("Share that comes back").Value);

        Assert.True(Row("Server: players may recycle").CanChange);
        // On a client, server rows cannot be changed, and player rows report the wait for the
        // server's rules.
        Net(server: false);
        Assert.Equal("Only the host can change this", Row("Server: players may recycle").Reason);
        Assert.Equal("Waiting for the server's rules", Row("Recycle tab").Reason);
    }
}
