/*
 * Checks the exchange of server rules over routed calls. ServerRules builds the payload a server
 * sends: a format number followed by the rule fields in a fixed order. A host answers each Ask and
 * broadcasts again when a server setting changes. A client asks on spawn, stays in Waiting with
 * everything denied until an answer arrives, and goes back to Waiting when the network restarts.
 */
using System.Linq;
using TalmeVik.Recycle;
using UnityEngine;
using Xunit;

/// <summary>The server's rules over routed calls (1.1.0's Rules).</summary>
public class ServerTests : Host
{
    /// <summary>
    /// These are the routed method names: clients send Ask and servers reply with Answer.
    /// </summary>
    private const string Ask = "TalmeVikRecycle_Ask", Answer = "TalmeVikRecycle_Rules";

    /// <summary>A server's rules as they come over the network: allowed, the share, own station
    /// forced, unknown recipes taken away, minimum one allowed.</summary>
    private static byte[] ServerRules(int format)
    {
        var p = new ZPackage();
        p.Write(format);
        p.Write(true);
        p.Write(0.3f);
        p.Write(true);
        // Five flags follow in the order the reader expects: four false, then true.
        foreach (var b in new[] { false, false, false, false, true }) p.Write(b);
        return p.GetArray();
    }

    [Fact]
    public void SinglePlayerUsesItsOwnServerSectionAndAServerAnswersAndBroadcasts()
    {
        Start(typeof(RecyclePlugin));
        // Without a network, the player's own Server section applies, so SAllow false switches
        // recycling off.
        Rules.SAllow.Value = false;
        Assert.False(Logic.On);
        Assert.Equal("Set by the server", Logic.Why());
        Rules.SAllow.Value = true;

        Net(server: true);
        var rpc = ZRoutedRpc.instance;
        // A request from peer 7 is answered to that peer alone.
        rpc.Deliver(7L, Ask);
        Assert.Equal((7L, Answer), (rpc.m_sent.Single().target, rpc.m_sent.Single().method));

        // Changing a server setting on the host broadcasts fresh rules to everybody. The payload
        // starts with format 1 and then the new values.
        Rules.SRate.Value = 0.4f;
        var sent = rpc.m_sent.Last();
        Assert.Equal((ZRoutedRpc.Everybody, Answer), (sent.target.Value, sent.method));
        var package = new ZPackage((byte[])sent.args[0]);
        Assert.Equal((1, true, 0.4f), (package.ReadInt(), package.ReadBool(), package.ReadSingle()));
    }

    [Fact]
    public void AClientWaitsForTheServerThenFollowsItsRules()
    {
        Start(typeof(RecyclePlugin));
        World.Enter();
        Net(server: false);
        var rpc = ZRoutedRpc.instance;

        // Spawning as a client sends Ask with no target.
        World.Player.OnSpawned();
        Assert.Equal((null, Ask), (rpc.m_sent.Single().target, rpc.m_sent.Single().method));
        Assert.Equal(Rules.State.Waiting, Rules.Now);
        // While waiting, every permission is false and the maximum share is 0, so nothing can be
        // recycled before the server answers.
        Assert.False(Rules.Allowed || Rules.UnknownAllowed || Rules.MagicAllowed || Rules.MinOneAllowed);
        Assert.Equal(0f, Rules.MaxRate);
        Assert.Equal("Waiting for the server's rules", Rules.WhyServer());

        // After 11 more seconds without an answer, the client reports that the server lacks the
        // mod.
        Time.time += 11f;
        Assert.Equal("The server does not have TalmeVik Recycle", Rules.WhyServer());

        // A format 0 payload is taken as a server without this mod and leaves the state at NoMod.
        rpc.Deliver(1L, Answer, ServerRules(0));
        Assert.Equal(Rules.State.NoMod, Rules.Now);

        // The format 1 rules win over local choices. Own station stays forced on and unknown
        // recipes off despite the player's settings, and the server's 0.3 goes into Share while
        // the local SRate is left at 1.
        rpc.Deliver(1L, Answer, ServerRules(1));
        Rules.Station.Value = false;
        Rules.Unknown.Value = true;
        Assert.True(Logic.On);
        Assert.True(Rules.OwnStation);
        Assert.False(Rules.AllowUnknown);
        Assert.Equal(1f, Rules.SRate.Value);
        Assert.Equal(0.3f, Rules.Share);

        // Restarting the network drops the received rules and sends the client back to Waiting.
        Net(server: false);
        Assert.Equal(Rules.State.Waiting, Rules.Now);
    }
}
