/*
 * Tests where a saddle goes when its summon leaves: back to whoever fitted it, on to the summoner
 * if that request goes unanswered, onto the ground with nobody to take it or lost with
 * ReturnSaddle off; other items are refused and a fitted saddle keeps its first fitter.
 */
using Xunit;

namespace SpiritAnimism.Tests;

public class SaddleTests
{
    [Fact]
    public void ASaddleOnADismissedSpiritComesBackToWhoeverFittedIt()
    {
        var world = Host.Start();

        Assert.Contains("Saddle fitted by Astrid", world.Play("cast", "saddle 1"));
        world.Play("keys LeftAlt X");

        Assert.Equal(["inventory: Spirit saddle"], world.Status("inventory"));
    }

    [Fact]
    public void AnUnansweredRequestMovesOnToTheSummoner()
    {
        var world = Host.Start();
        world.Play("join Erik 5 5", "cast", "saddle 1 Erik");

        // Erik fitted the saddle but never answers, so after 1 s nothing has arrived, and by 2.5 s
        // the saddle reaches Astrid, who summoned it.
        Assert.Contains("Asked Erik to take a SaddleSpirit", world.Play("unsummon 1", "wait 1"));
        Assert.Equal(["inventory: "], world.Status("inventory"));
        world.Play("wait 1.5");
        Assert.Equal(["inventory: Spirit saddle"], world.Status("inventory"));
    }

    [Fact]
    public void WithNobodyToTakeItTheSaddleDropsAndWithReturnSaddleOffItIsLost()
    {
        var world = Host.Start();
        world.Play("join Erik 5 5", "other Erik Wolf none none", "saddle 1 Erik", "leave Erik");

        Assert.Contains("Dropped a SaddleSpirit where the summon stood", world.Play("unsummon 1"));
        Assert.Single(world.Status("on the ground: SaddleSpirit(Clone)"));

        Saddles.ReturnSaddle.Value = false;
        world.Play("cast", "saddle 1", "unsummon 1");
        Assert.Equal(["inventory: "], world.Status("inventory"));
        Assert.Single(world.Status("on the ground"));
    }

    [Fact]
    public void ATakeRequestForAnythingButASummonsSaddleIsRefused()
    {
        var world = Host.Start();

        // Calls the take RPC directly with an item that is not a summon's saddle; nothing is added
        // to the inventory.
        string printed = Host.Capture(() => ZRoutedRpc.instance!.InvokeRoutedRPC(
            ZRoutedRpc.Everybody, "SpiritAnimism_TakeSaddle", "Astrid", "StaffSpiritCaller", 7L));

        Assert.Contains("Ignored a request to take StaffSpiritCaller, which is not a spirit summon's saddle", printed);
        Assert.Equal(["inventory: "], world.Status("inventory"));
    }

    [Fact]
    public void ASaddleAlreadyOnKeepsItsFitter()
    {
        var world = Host.Start();
        world.Play("join Erik 5 5", "cast", "saddle 1");

        // Erik's fitting over Astrid's is ignored, so the saddle goes back to her.
        Assert.DoesNotContain("Saddle fitted", world.Play("saddle 1 Erik"));
        Assert.DoesNotContain("Asked Erik", world.Play("unsummon 1"));
        Assert.Equal(["inventory: Spirit saddle"], world.Status("inventory"));
    }
}
