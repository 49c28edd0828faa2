/*
 * Carries a summon's configured look between clients as one delimited string. FromConfig reads the
 * caller's settings, and Serialize writes them with invariant numbers and an RGB hex tint.
 * TryParse reads them back and rejects any other version, field count, unnamed look or unreadable
 * strength.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SpiritAnimism;

// A summon's look as its caller configured it, shared on the summon's ZDO as
// "version;look;tint;glow;eyeglow".
internal struct LookSpec
{
    public const float MaxGlow = 5f;
    const string Version = "2";

    public Look Look;
    public Color Tint;
    public float Glow;
    public float EyeGlow;

    public static LookSpec FromConfig(SummonType type)
    {
        return new LookSpec
        {
            Look = type.Look.Value,
            Tint = type.Tint.Value,
            Glow = type.Glow.Value,
            EyeGlow = type.EyeGlow != null ? type.EyeGlow.Value : 0f
        };
    }

    public string Serialize()
    {
        // Only RGB is written, so a parsed tint always has full alpha. Strengths keep three
        // decimals, e.g. 1.23456 becomes "1.235".
        return $"{Version};{Look};{ColorUtility.ToHtmlStringRGB(Tint)};{Strength(Glow)};{Strength(EyeGlow)}";
    }

    static string Strength(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static bool TryParse(string text, out LookSpec spec)
    {
        spec = default;
        if (string.IsNullOrEmpty(text))
            return false;
        string[] parts = text.Split(';');
        if (parts.Length != 5 || parts[0] != Version)
            return false;
        // IsDefined rejects numeric text such as "7", which Enum.TryParse accepts even when no
        // look has that value.
        if (!Enum.TryParse(parts[1], out spec.Look) || !Enum.IsDefined(typeof(Look), spec.Look))
            return false;
        if (!ColorUtility.TryParseHtmlString("#" + parts[2], out spec.Tint))
            return false;
        return TryParseStrength(parts[3], out spec.Glow) && TryParseStrength(parts[4], out spec.EyeGlow);
    }

    static bool TryParseStrength(string text, out float value)
    {
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return false;
        if (float.IsNaN(value) || float.IsInfinity(value))
            return false;
        // Out-of-range strengths are clamped rather than rejected, so "9" parses as a glow of 5.
        value = Mathf.Clamp(value, 0f, MaxGlow);
        return true;
    }
}
