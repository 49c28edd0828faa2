using System.Collections.Generic;
using UnityEngine;

namespace SpiritAnimism;

/// <summary>How the body itself is shaded. The eyes are a separate setting.</summary>
internal enum Look
{
    Spirit,
    Natural
}

/// <summary>
/// A standing summon: its character, species and network view.
/// </summary>
internal readonly struct Summon
{
    public readonly Character Character;
    public readonly SummonType Species;
    public readonly ZNetView View;

    public Summon(Character character, SummonType species, ZNetView view)
    {
        Character = character;
        Species = species;
        View = view;
    }

    public ZDO Zdo => View.GetZDO();

    /// <summary>
    /// Summons following nobody read back as an empty string.
    /// </summary>
    public bool CalledBy(string playerName) => Zdo.GetString(ZDOVars.s_follow, "") == playerName;
}

/// <summary>
/// What this mod turns into spirits, and the matching by the prefab's own name.
/// </summary>
internal static class Summons
{
    /// <summary>
    /// SpeciesOf returns the first prefab-name prefix that matches, so entry order decides any
    /// overlap.
    /// </summary>
    internal static readonly SummonType[] Types =
    [
        new("Bear", "Bjorn"),
        new("Boar", "Boar"),
        new("Moose", "Moose", true),
        new("Wolf", "Wolf")
    ];

    public static SummonType? SpeciesOf(string objectName)
    {
        foreach (var type in Types)
        {
            // Prefix match so instance names with a suffix, such as "(Clone)", still resolve.
            if (objectName.StartsWith(type.PrefabName, System.StringComparison.Ordinal))
                return type;
        }

        return null;
    }

    public static SummonType? Named(string name)
    {
        foreach (var type in Types)
        {
            if (string.Equals(type.Name, name, System.StringComparison.OrdinalIgnoreCase))
                return type;
        }

        return null;
    }

    /// <summary>
    /// Every standing summon among the loaded characters, scanned live rather than tracked.
    /// </summary>
    public static IEnumerable<Summon> Standing()
    {
        foreach (var character in Character.GetAllCharacters())
        {
            // Destroyed characters can still be listed and compare equal to null.
            if (character == null)
                continue;
            var type = SpeciesOf(character.gameObject.name);
            if (type == null)
                continue;
            var view = character.GetComponent<ZNetView>();
            // Without a valid view the summon has no ZDO to read.
            if (view == null || !view.IsValid())
                continue;
            yield return new Summon(character, type, view);
        }
    }

    public static IEnumerable<Summon> Mine()
    {
        var player = Player.m_localPlayer;
        // With no local player, such as before a player spawns, nothing is returned.
        if (player == null)
            yield break;

        var name = player.GetPlayerName();
        foreach (var summon in Standing())
        {
            if (summon.CalledBy(name))
                yield return summon;
        }
    }
}
