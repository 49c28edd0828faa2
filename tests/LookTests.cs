/*
 * Tests how summons look: the local player's own follow their kind's configured look, others
 * follow the look string their caller shares, which must parse with clamped strengths, and body
 * plus eye glow grade a copy of the moose's eye mask.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SpiritAnimism.Tests;

public class LookTests
{
    [Fact]
    public void OwnSummonsShowTheConfiguredLookAndOthersTheLookTheirCallerShares()
    {
        var world = Host.Start();

        // Erik's wolf shares a Natural look, his first boar shares none and his second an unknown
        // look name, so both boars fall back to the plain Boar_spirit tint.
        world.Play("secondary", "cast", "join Erik 5 5", "other Erik Wolf 2;Natural;FF0000;1;0 none",
            "other Erik Boar none none", "other Erik Boar 2;Glowing;FF0000;1;0 none", "wait 0.5");

        Assert.Equal([
            "  body Bjorn_spirit_spiritanimism tint (0.25, 0.78, 1, 0.5)",
            "  body Wolf_mat_spiritanimism emission (1, 0, 0, 1) map UnityWhite",
            "  body Boar_spirit tint (0.3, 0.6, 1, 0.5)",
            "  body Boar_spirit tint (0.3, 0.6, 1, 0.5)"], world.Status("  body"));
        // The colour 40C8FF is (64, 200, 255) / 255 ≈ (0.25, 0.78, 1), the same tint that status
        // shows for Astrid's bear.
        Assert.Equal("2;Spirit;40C8FF;0.3;0",
            Character.GetAllCharacters()[1].GetComponent<ZNetView>()!.GetZDO().GetString("SpiritAnimism.Look"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("1;Spirit;40C8FF;1;0")]
    [InlineData("2;Spirit;40C8FF;1")]
    [InlineData("2;Glowing;40C8FF;1;0")]
    [InlineData("2;7;40C8FF;1;0")]
    [InlineData("2;Spirit;40C8GG;1;0")]
    [InlineData("2;Spirit;40C8FF;NaN;0")]
    public void ASharedLookThatDoesNotParseIsRefused(string text) =>
        Assert.False(LookSpec.TryParse(text, out _));

    [Fact]
    public void ASharedLookParsesWithItsStrengthsClamped()
    {
        // A strength of 7 clamps to 5 and one of −1 clamps to 0, as the re-serialized string
        // shows.
        Assert.True(LookSpec.TryParse("2;Natural;FF8000;7;-1", out LookSpec spec));
        Assert.Equal(Look.Natural, spec.Look);
        Assert.Equal("2;Natural;FF8000;5;0", spec.Serialize());
    }

    [Fact]
    public void BodyAndEyeGlowTogetherGradeACopyOfTheMoosesEyeMask()
    {
        var world = Host.Start();
        SummonType moose = Summons.Named("Moose")!;
        moose.Look.Value = Look.Natural;
        moose.Glow.Value = 0.5f;
        moose.EyeGlow.Value = 2f;

        world.Play("secondary", "secondary", "cast", "wait 0.5");

        Material body = Character.GetAllCharacters().Single(c => c.name.StartsWith("Moose_")).GetComponent<Renderer>()!.sharedMaterials[0]!;
        var map = (Texture2D)body.GetTexture(SummonLooks.EmissionMapId)!;
        Color32[] pixels = map.GetPixels32();
        Assert.Equal("Moose_eyemask_spiritanimism", map.name);
        Assert.Equal(new byte[] { 64, 255, 128 }, new[] { pixels[0].r, pixels[5].r, pixels[6].r });
    }
}
