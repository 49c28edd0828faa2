/*
 * Two casts give the local player two summons still standing after a second, each with its own
 * panel row.
 */
using Xunit;

namespace SpiritAnimism.Tests;

public class StartTests
{
    [Fact]
    public void TwoCastsLeaveTwoOfThePlayersSummonsStanding()
    {
        var world = Host.Start();

        world.Play("cast", "cast", "wait 1");

        string[] summons = world.Status("summon ");
        Assert.Equal(2, summons.Length);
        Assert.All(summons, line => Assert.Contains("called by Astrid", line));
        Assert.Equal(2, world.Status("panel row").Length);
    }
}
