/*
 * Checks the LeftAlt X dismiss key in a fresh world for each test: only the local player's summons
 * go, a ridden mount stays unless DismissWhileRiding is on, and the key alone or with chat open
 * does nothing.
 */
using Xunit;

namespace SpiritAnimism.Tests;

public class DismissTests
{
    [Fact]
    public void LeftAltXSendsHomeEverySummonYouCalledAndNoOneElses()
    {
        var world = Host.Start();
        // Erik's wolf is the third summon but is called by him, so the message counts 2 and his
        // wolf is the one left standing.
        world.Play("cast", "cast", "join Erik 5 5", "other Erik Wolf none none");

        Assert.Contains("[Center] Dismissed 2 spirits", world.Play("keys LeftAlt X"));

        Assert.Contains(": Wolf called by Erik", Assert.Single(world.Status("summon ")));
    }

    [Fact]
    public void YourMountStaysUnlessDismissWhileRiding()
    {
        var world = Host.Start();
        // With the setting off, the ridden summon stays and its status still names Astrid as
        // rider; turning the setting on lets the same key dismiss it.
        Saddles.DismissWhileRiding.Value = false;
        world.Play("cast", "cast", "saddle 1", "ride 1");

        Assert.Contains("[Center] Dismissed 1 spirit. Dismount to dismiss your mount", world.Play("keys LeftAlt X"));
        Assert.Contains("rider Astrid", Assert.Single(world.Status("summon ")));

        Saddles.DismissWhileRiding.Value = true;
        Assert.Contains("[Center] Dismissed 1 spirit", world.Play("keys LeftAlt X"));
        Assert.Empty(world.Status("summon "));
    }

    [Fact]
    public void TheKeyDoesNothingWithoutItsModifierOrWithChatOpen()
    {
        var world = Host.Start();
        world.Play("cast");

        Assert.DoesNotContain("Dismissed", world.Play("keys X", "chat open", "keys LeftAlt X"));
        Assert.Single(world.Status("summon "));
    }
}
