/*
 * Tests where summons stand and how layouts are built: followers reach their places behind the
 * caller, built-in layouts add an outer place as they fill, the Formations file is watched and its
 * bad lines reported, and reserved slots go to their kind.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SpiritAnimism.Tests;

public class FormationTests
{
    /// <summary>
    /// Distance of a slot from the caller, so that places on one ring compare equal.
    /// </summary>
    static float Radius(Slot slot) => (float)System.Math.Sqrt(slot.Right * slot.Right + slot.Forward * slot.Forward);

    // Each summon's place right and forward of the local player, from status.
    static (float Right, float Forward)[] Places(SpiritAnimism.Example.World world) =>
        world.Status("summon ").Select(line => Regex.Match(line, @"right (\S+) forward (\S+),")).Select(m =>
            (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToArray();

    [Fact]
    public void FollowersWalkToTheirPlacesOnTheArcBehindTheirCaller()
    {
        var world = Host.Start();

        // One secondary picks Bear, so both casts conjure bears; moving 20 m and waiting 10 s
        // gives them time to walk to their places.
        world.Play("secondary", "cast", "cast", "move 0 20", "wait 10");

        // Leader with two bears: one each side of straight behind, 5 m back, each within 2 m of its place.
        Assert.Collection(Places(world).OrderBy(p => p.Right),
            left => Assert.InRange(System.Math.Sqrt(System.Math.Pow(left.Right + 1.09, 2) + System.Math.Pow(left.Forward + 4.88, 2)), 0, 2.05),
            right => Assert.InRange(System.Math.Sqrt(System.Math.Pow(right.Right - 1.09, 2) + System.Math.Pow(right.Forward + 4.88, 2)), 0, 2.05));
    }

    [Fact]
    public void LayoutsGainPlacesAsTheyFill()
    {
        // With 8 summons, radius 5 and spacing 2, seven share the 5 m ring and the eighth goes out
        // to 8 m, every one of them behind the caller.
        var leader = Formation.Leader.Layout(8, 5f, 2f);
        Assert.All(leader.Take(7), slot => Assert.Equal(5f, Radius(slot), 3));
        Assert.Equal(8f, Radius(leader[7]), 3);
        Assert.All(leader, slot => Assert.True(slot.Forward < 0f));

        var defense = Formation.Defense.Layout(16, 5f, 2f);
        Assert.All(defense.Take(15), slot => Assert.Equal(5f, Radius(slot), 3));
        Assert.Equal(8f, Radius(defense[15]), 3);

        // Bubble uses one ring wide enough for 20 places 2 m apart: 20 × 2 / 2π ≈ 6.366 m.
        Assert.All(Formation.Bubble.Layout(20, 5f, 2f), slot => Assert.Equal(20f * 2f / (2f * (float)System.Math.PI), Radius(slot), 3));

        // The third summon has no slot of its own; it is expected at forward −√5 − 3 ≈ −5.236 m,
        // √5 being the distance of the (2, −1) slot.
        var custom = new CustomFormation("Pair", [new Slot(0f, 10f), new Slot(2f, -1f)]).Layout(3, 5f, 2f);
        Assert.Equal(-(float)System.Math.Sqrt(5) - 3f, custom[2].Forward, 3);
    }

    [Fact]
    public void TheFormationsFileIsWatchedAndItsBadLinesAreWarnedOf()
    {
        string folder = Host.NewFolder();
        var world = Host.Start(folder, out _);
        string file = Path.Combine(folder, "Zalvirio.SpiritAnimism.Formations.cfg");

        Host.Rewrite(file, "[Leader]\nSlot1 = 0, 1\n[Pair]\nSlot1 = Dragon, 1, 1\nSlot2 = 1\nSlot3 = a, b\nSlot4 = Bear, 0, -4\n");
        string printed = world.Play("wait 1.2");
        Assert.Contains("Formations file line 1: Leader is built in and cannot be redefined", printed);
        Assert.Contains("Formations file line 4: unknown kind Dragon; use Bear, Boar, Moose or Wolf", printed);
        Assert.Contains("Formations file line 5: expected 'right, forward' or 'Kind, right, forward'", printed);
        Assert.Contains("Formations file line 6: coordinates must be numbers in metres", printed);
        Assert.Contains("Formations file loaded: 1 custom formation(s)", printed);

        File.Delete(file);
        Assert.Contains("Formations file recreated", world.Play("wait 1.2"));
        Assert.Contains("[Escort]", File.ReadAllText(file));

        // The unknown name falls back to Leader, and the warning is printed just once across the
        // cast and the wait.
        Formations.Chosen.Value = "Nope";
        printed = world.Play("cast", "wait 1");
        Assert.Single(Regex.Matches(printed, "Unknown formation Nope; using Leader"));
    }

    [Fact]
    public void ReservedSlotsGoToTheirKind()
    {
        var world = Host.Start();
        Formations.Chosen.Value = "Escort";

        // The wolf is older, yet the bear takes Escort's first slot, 10 m ahead.
        world.Play("secondary", "secondary", "secondary", "secondary", "cast", "secondary", "secondary", "cast", "move 0 20", "wait 10");

        Assert.Collection(Places(world),
            wolf => Assert.InRange(wolf.Forward, -4f, 0f),
            bear => Assert.InRange(bear.Forward, 8f, 12f));
    }
}
