/*
 * Tests the on-screen panel: its header with the count and the pick, one row per summon with its
 * activity and a health bar, and when and where it shows. Each test reads the panel back from
 * status lines after a wait lets it refresh.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SpiritAnimism.Tests;

public class PanelTests
{
    [Fact]
    public void ThePanelListsEachSummonUnderAHeaderWithThePick()
    {
        var world = Host.Start();

        world.Play("secondary", "cast", "cast", "wait 0.5");

        Assert.Equal("panel at (20, -220) scale 1: SPIRITS [2]  > Bear", world.Status("panel at").Single());
        Assert.Equal(["panel row: Bear   Following | bar 160", "panel row: Bear   Following | bar 160"], world.Status("panel row"));
    }

    [Fact]
    public void ThePanelShowsWhenThereIsSomethingToShowWhereItIsPlaced()
    {
        var world = Host.Start();

        world.Play("equip none", "wait 0.3");
        Assert.Equal(["panel: hidden"], world.Status("panel"));
        // An OffsetY of 100 is shown as −100, and once a summon exists the panel stays visible
        // even with the staff unequipped.
        SummonPanel.OffsetX.Value = 50f;
        SummonPanel.OffsetY.Value = 100f;
        SummonPanel.Scale.Value = 2f;
        world.Play("equip staff", "wait 0.3");
        Assert.Equal(["panel at (50, -100) scale 2: SPIRITS [0]  > Random"], world.Status("panel"));
        world.Play("cast", "equip none", "wait 0.3");
        Assert.StartsWith("panel at (50, -100) scale 2: SPIRITS [1]", world.Status("panel at").Single());
        SummonPanel.Show.Value = false;
        world.Play("wait 0.3");
        Assert.Equal(["panel: hidden"], world.Status("panel"));
    }

    [Fact]
    public void EachRowSaysWhatItsSummonIsDoingAndHowHealthyItIs()
    {
        var world = Host.Start();
        world.Play("secondary", "cast", "cast", "secondary", "cast", "cast");
        MonsterAI[] ais = Character.GetAllCharacters().Select(c => c.GetComponent<MonsterAI>()).OfType<MonsterAI>().ToArray();

        // A target gives Fighting, alerted gives Alert and no follow target gives Idle; health 50
        // halves the bar from the full 160 to 80.
        ais[0].m_targetCreature = world.Player;
        ais[0].GetComponent<Character>()!.m_health = 50f;
        ais[1].m_alerted = true;
        ais[2].m_follow = null;
        world.Play("wait 0.3");

        Assert.Equal([
            "panel row: Bear   Fighting | bar 80",
            "panel row: Bear   Alert | bar 160",
            "panel row: Moose   Idle | bar 160",
            "panel row: Moose   Following | bar 160"], world.Status("panel row"));
    }
}
