/*
 * Checks Logic's returns and blocks at the workbench. The share comes from the player's Rate
 * capped by the server's SRate, with optional durability scaling and a server-gated minimum of
 * one. Station and station-level blocks and unknown recipes each need both the player's setting
 * and the server's consent. Returns are read as text through Back, and blocks through the why map
 * from List.
 */
using TalmeVik.Recycle;
using Xunit;

/// <summary>What comes back and what blocks (1.1.0's Logic), at the workbench.</summary>
public class RulesTests : Host
{
    [Fact]
    public void GainsSumQualityLevelsUnderTheServersShareAndDurability()
    {
        Visit();

        // Under the default 0.5 share the made club returns 3 wood. The upgraded one returns 7,
        // since its quality levels are summed.
        Assert.Equal("Wood +3", Back(Logic.Gains, World.ClubMade));
        Assert.Equal("Wood +7", Back(Logic.Gains, World.ClubUpgraded));

        // A player Rate of 1 is capped by the server's 0.25, so the upgraded club drops from 7 to
        // 3.
        Rules.Rate.Value = 1f;
        Rules.SRate.Value = 0.25f;
        Assert.Equal("Wood +3", Back(Logic.Gains, World.ClubUpgraded));

        Rules.SRate.Value = 1f;
        // At share 1 a half-worn club still gives 6. Only when the server's SDurability is on does
        // the 50% durability halve it to 3.
        World.ClubMade.m_durability = 50f;
        Assert.Equal("Wood +6", Back(Logic.Gains, World.ClubMade));
        Rules.SDurability.Value = true;
        Assert.Equal("Wood +3", Back(Logic.Gains, World.ClubMade));
    }

    [Fact]
    public void MinimumOneOnlyWhenAllowedAndSomethingWasRoundedAway()
    {
        Visit();
        // At a 0.1 share the club's wood rounds down to nothing.
        Rules.Rate.Value = 0.1f;
        Assert.Equal("", Back(Logic.Gains, World.ClubMade));

        // The minimum of one needs both MinOne from the player and SMinOne from the server.
        Rules.MinOne.Value = true;
        Assert.Equal("Wood +1", Back(Logic.Gains, World.ClubMade));

        Rules.SMinOne.Value = false;
        Assert.Equal("", Back(Logic.Gains, World.ClubMade));

        Rules.SMinOne.Value = true;
        // At a share of 0 nothing is rounded away, so the minimum of one does not apply and the
        // result stays empty.
        Rules.Rate.Value = 0f;
        Assert.Equal("", Back(Logic.Gains, World.ClubMade));
    }

    [Fact]
    public void OwnStationAndStationLevelBlockUnlessOffAndNotForcedByTheServer()
    {
        Visit();
        // By default the sword is blocked for its Forge, and the upgraded club for the level 3
        // workbench it needs.
        var (_, why) = List(Logic.List);
        Assert.Equal("Only at the Forge", why[World.SwordMade]);
        Assert.Equal("Needs Workbench level 3", why[World.ClubUpgraded]);

        // Turning off both player checks clears every block.
        Rules.Station.Value = false;
        Rules.Level.Value = false;
        (_, why) = List(Logic.List);
        Assert.Empty(why);

        // SOwn and SLevel force both checks back on from the server, whatever the player set, so
        // the two blocks return.
        Rules.SOwn.Value = true;
        Rules.SLevel.Value = true;
        (_, why) = List(Logic.List);
        Assert.Equal(2, why.Count);

        // Raising the workbench to level 3 lifts the level block.
        World.Workbench.m_level = 3;
        (_, why) = List(Logic.List);
        Assert.False(why.ContainsKey(World.ClubUpgraded));
    }

    [Fact]
    public void UnknownRecipesOnlyWhenThePlayerAndTheServerAllow()
    {
        Visit();
        // With the club's recipe forgotten, the club is left out of the list entirely rather than
        // listed as blocked.
        World.Player.m_knownRecipes.Remove("$item_club");
        Assert.DoesNotContain(World.ClubMade, List(Logic.List).items);

        Rules.Unknown.Value = true;
        Assert.Contains(World.ClubMade, List(Logic.List).items);

        // The player's Unknown setting counts only while the server's SUnknown allows it.
        Rules.SUnknown.Value = false;
        Assert.DoesNotContain(World.ClubMade, List(Logic.List).items);
    }
}
