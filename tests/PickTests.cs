/*
 * Tests the spirit picker: the secondary attack steps the pick and a cast conjures it, full kinds
 * drop out of the cycle and the random roll, a pick missing from the staff's spawn list leaves the
 * cast random, and the picker turns off when a plugin with PickYourSpirit's id is loaded.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

namespace SpiritAnimism.Tests;

/// <summary>
/// A plugin carrying PickYourSpirit's id; passing its assembly to the world makes the picker step
/// aside.
/// </summary>
[BepInPlugin("exampleauthor.pickyourspirit", "PickYourSpirit", "1.0.0")]
public class PickYourSpiritStandIn : BaseUnityPlugin
{
}

public class PickTests
{
    [Fact]
    public void SecondaryCyclesThePickAndTheCastConjuresIt()
    {
        var world = Host.Start();

        Assert.Contains("[Center] Spirit: Bear", world.Play("secondary"));
        Assert.Contains("[Center] Spirit: Moose", world.Play("secondary"));
        world.Play("cast", "cast");

        Assert.Equal(2, world.Status("summon ").Count(line => line.Contains(": Moose called by Astrid")));
        Assert.Equal("pick: Moose", world.Status("pick:").Single());
        // With the staff unequipped, the secondary no longer steps the pick.
        Assert.DoesNotContain("Spirit:", world.Play("equip none", "secondary"));
    }

    [Fact]
    public void SkipFullLeavesFullKindsOutOfTheCycleAndTheRandomRoll()
    {
        var world = Host.Start();
        // Six casts fill three kinds at two each, so the cycle then offers only Random and Bear,
        // and the last two casts add the two bears.
        world.Play("secondary", "secondary", "cast", "cast", "secondary", "cast", "cast", "secondary", "cast", "cast");

        Assert.Contains("Spirit: Random", world.Play("secondary"));
        Assert.Contains("Spirit: Bear", world.Play("secondary"));
        Assert.Contains("Spirit: Random", world.Play("secondary"));
        world.Play("secondary", "secondary", "secondary", "cast", "cast");

        string[] summons = world.Status("summon ");
        Assert.Equal(8, summons.Length);
        Assert.Equal(2, summons.Count(line => line.Contains(": Bear ")));
    }

    [Fact]
    public void APickMissingFromTheSpawnListIsWarnedOfAndTheCastStaysRandom()
    {
        var world = Host.Start();
        // The spawn list is cut down to the wolf alone, so the Bear pick cannot be honoured.
        ZNetScene.instance!.GetPrefab("staff_spiritcaller_spawn")!.GetComponent<SpawnAbility>()!.m_spawnPrefab =
            [ZNetScene.instance.GetPrefab("Wolf_spiritcaller")!];

        string printed = world.Play("secondary", "cast");

        Assert.Contains("Bjorn_spiritcaller is not in the staff's spawn list; this cast stays random", printed);
        Assert.Contains(": Wolf called by Astrid", world.Status("summon 1").Single());
    }

    [Fact]
    public void ThePickerStepsAsideWhenPickYourSpiritIsLoaded()
    {
        try
        {
            var world = Host.Start(Host.NewFolder(), out string printed, typeof(PickYourSpiritStandIn).Assembly);

            Assert.Contains("SpiritAnimism's own picker is switched off", printed);
            Assert.DoesNotContain("Spirit:", world.Play("secondary"));
        }
        finally
        {
            // The switch lasts the process, as in the game; later tests play without the other picker.
            typeof(Picker).GetField("_disabled", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, false);
        }
    }
}
