using System;
using BepInEx.Configuration;
using UnityEngine;

namespace SpiritAnimism;

/// <summary>
/// Which kind of animal this mod turns into spirits, and how each of them is dressed.
/// </summary>
internal sealed class SummonType
{
    public readonly string Name;
    public readonly string PrefabName;
    /// <summary>
    /// Also the prefix for this species' material names, matched with a trailing underscore and
    /// ignoring case, so "Boar" matches "boar_x".
    /// </summary>
    public readonly string WildPrefabName;

    /// <summary>Whether this animal has an eye mask.</summary>
    public readonly bool HasEyeMask;

    /// <summary>
    /// The constructor leaves these unset; they must be bound before anything reads them.
    /// </summary>
    public ConfigEntry<Look> Look = null!;
    public ConfigEntry<Color> Tint = null!;
    public ConfigEntry<float> Glow = null!;
    public ConfigEntry<float> EyeGlow = null!;

    public Material? SpiritMaterial;

    public Color VanillaTint;
    public Material? WildMaterial;

    // The wild animal's own emission.
    public Texture? VanillaEmissionMap;
    public Color VanillaEmissionColor;

    /// <summary>Readable copy of the eye mask.</summary>
    public Texture2D? ReadableEyeMask;
    public bool AssetsLookedUp;

    public SummonType(string name, string wildPrefabName, bool hasEyeMask = false)
    {
        Name = name;
        WildPrefabName = wildPrefabName;
        // The spirit prefab is named after the wild one, e.g. "Bjorn" gives "Bjorn_spiritcaller",
        // which SpeciesOf matches by prefix.
        PrefabName = wildPrefabName + "_spiritcaller";
        HasEyeMask = hasEyeMask;
    }

    /// <summary>
    /// Whether a material belongs to this species, judged by its name.
    /// </summary>
    public bool OwnsMaterial(Material material) =>
        material.name.StartsWith(WildPrefabName + "_", StringComparison.OrdinalIgnoreCase);
}
