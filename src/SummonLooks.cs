using System;
using BepInEx.Configuration;
using UnityEngine;

namespace SpiritAnimism;

// Two body looks on the summon, each applied to every renderer material slot
// that holds the spirit body material:
//   Spirit - a copy of the vanilla spirit material with its _TintColor set to
//     the configured tint.
//   Natural - a copy of the wild animal's body material with an emission glow
//     in the configured tint, from a body glow, an eye glow, or both.
// A summon this client called shows the configured look and its owner shares
// it on the summon's ZDO; other summons show the shared look, or stay vanilla.
internal static class SummonLooks
{
    /// <summary>
    /// Looks are refreshed at most four times a second; unscaled time keeps them refreshing while
    /// time is scaled.
    /// </summary>
    const float RefreshSeconds = 0.25f;
    internal static readonly int TintColorId = Shader.PropertyToID("_TintColor");
    internal static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    internal static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    /// <summary>
    /// A stable hash keeps the ZDO key the same on every peer.
    /// </summary>
    internal static readonly int LookKey = "SpiritAnimism.Look".GetStableHashCode();

    static float _nextRefresh;

    public static void Update()
    {
        if (Time.unscaledTime < _nextRefresh)
            return;
        _nextRefresh = Time.unscaledTime + RefreshSeconds;
        if (ZNetScene.instance == null)
            return;
        Player? local = Player.m_localPlayer;
        string? localName = local != null ? local.GetPlayerName() : null;
        foreach (Summon summon in Summons.Standing())
        {
            // A species whose assets were not found is skipped on every refresh.
            if (!LookUpAssets(summon.Species))
                continue;
            ZDO zdo = summon.Zdo;
            string current = zdo.GetString(LookKey, "");
            LookSpec? spec;
            string key;
            // The caller's own configuration wins over whatever string is on the ZDO.
            if (summon.CalledBy(localName))
            {
                LookSpec config = LookSpec.FromConfig(summon.Species);
                spec = config;
                key = config.Serialize();
                // Only the owner writes, and only when the string differs, so the ZDO is not
                // rewritten every refresh.
                if (summon.View.IsOwner() && current != key)
                    zdo.Set(LookKey, key);
            }
            else if (LookSpec.TryParse(current, out LookSpec broadcast))
            {
                spec = broadcast;
                key = current;
            }
            else
            {
                spec = null;
                // "vanilla" cannot equal a serialized spec, which always starts with the version
                // field.
                key = SummonLook.VanillaKey;
            }
            SummonLook look = summon.Character.GetComponent<SummonLook>()
                ?? summon.Character.gameObject.AddComponent<SummonLook>();
            look.Apply(summon.Species, spec, key);
        }
    }

    // The spirit and wild body materials are looked up from the prefabs once
    // per species.
    static bool LookUpAssets(SummonType species)
    {
        // AssetsLookedUp is set before searching, so a failed lookup is not retried.
        if (species.AssetsLookedUp)
            return species.SpiritMaterial != null;
        species.AssetsLookedUp = true;
        GameObject? prefab = ZNetScene.instance.GetPrefab(species.PrefabName);
        if (prefab == null)
        {
            Plugin.Log!.LogWarning($"Prefab {species.PrefabName} not found");
            return false;
        }
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material? material in renderer.sharedMaterials)
            {
                // The spirit body material is the first one with _TintColor that the species owns.
                if (material == null || !material.HasProperty(TintColorId))
                    continue;
                if (!species.OwnsMaterial(material))
                    continue;
                species.SpiritMaterial = material;
                species.VanillaTint = material.GetColor(TintColorId);
                break;
            }
            if (species.SpiritMaterial != null)
                break;
        }
        if (species.SpiritMaterial == null)
        {
            Plugin.Log!.LogWarning($"No spirit body material on {species.PrefabName}");
            return false;
        }
        GameObject? wildPrefab = ZNetScene.instance.GetPrefab(species.WildPrefabName);
        Texture? bodyTexture = species.SpiritMaterial.GetTexture(MainTexId);
        string? bodyTextureName = bodyTexture != null ? bodyTexture.name : null;
        if (wildPrefab != null)
        {
            foreach (Renderer renderer in wildPrefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material? material in renderer.sharedMaterials)
                {
                    // The wild body material has no _TintColor and uses the same main texture name
                    // as the spirit body.
                    if (material == null || material.HasProperty(TintColorId) || !material.HasProperty(MainTexId))
                        continue;
                    Texture? texture = material.GetTexture(MainTexId);
                    if (texture == null || texture.name != bodyTextureName)
                        continue;
                    species.WildMaterial = material;
                    species.VanillaEmissionMap = material.HasProperty(EmissionMapId) ? material.GetTexture(EmissionMapId) : null;
                    species.VanillaEmissionColor = material.GetColor(EmissionColorId);
                    break;
                }
                if (species.WildMaterial != null)
                    break;
            }
        }
        // With no wild material, Styled uses the Spirit look for a Natural spec.
        if (species.WildMaterial == null)
            Plugin.Log!.LogWarning($"No wild body material for {species.Name}; its Natural look falls back to Spirit");
        Plugin.Log!.LogInfo($"{species.Name}: spirit material {species.SpiritMaterial.name}, wild material {(species.WildMaterial != null ? species.WildMaterial.name : "none")}");
        return true;
    }

    // Scales the tint so its brightest channel matches the original's, keeping
    // the original's alpha.
    public static Color MatchIntensity(Color tint, Color original)
    {
        // Tint (1, 0.5, 0) against original (0.2, 0.4, 0.8, 0.6) scales by 0.8 to (0.8, 0.4, 0,
        // 0.6). A black tint keeps scale 1 and stays black.
        float intensity = Mathf.Max(original.r, original.g, original.b);
        float tintIntensity = Mathf.Max(tint.r, tint.g, tint.b);
        float scale = tintIntensity > 0f ? intensity / tintIntensity : 1f;
        return new Color(tint.r * scale, tint.g * scale, tint.b * scale, original.a);
    }
}

// Swaps a summon's body materials for the look it should show, using material
// and texture copies owned and destroyed by this component.
internal sealed class SummonLook : MonoBehaviour
{
    public const string VanillaKey = "vanilla";

    // A renderer material slot and its vanilla material the look swaps in.
    struct BodySlot
    {
        public Renderer Renderer;
        public int Index;
        public Material Vanilla;
    }

    readonly System.Collections.Generic.List<BodySlot> _slots = [];
    SummonType _species = null!;
    string? _applied;
    Material? _spirit;
    Material? _natural;
    Texture2D? _mixedGlow;
    float _mixedBody;
    float _mixedEyes;

    // Applies the look whenever its key changes; a null spec restores the
    // vanilla materials. The body slots are found once per instance.
    public void Apply(SummonType species, LookSpec? spec, string key)
    {
        // The key is the serialized spec, so a change in any field reapplies and an unchanged one
        // does nothing.
        if (key == _applied)
            return;
        // Species and body slots are fixed by the first Apply on this instance.
        if (_species == null)
        {
            _species = species;
            FindBodySlots();
        }
        _applied = key;
        foreach (BodySlot slot in _slots)
        {
            if (slot.Renderer == null)
                continue;
            Material[] materials = slot.Renderer.sharedMaterials;
            // A slot index past the current array is skipped.
            if (slot.Index >= materials.Length)
                continue;
            Material target = spec != null ? Styled(spec.Value, slot.Vanilla) : slot.Vanilla;
            if (materials[slot.Index] == target)
                continue;
            // sharedMaterials returns a copy of the array, so the change takes effect only when it
            // is assigned back.
            materials[slot.Index] = target;
            slot.Renderer.sharedMaterials = materials;
        }
    }

    void FindBodySlots()
    {
        string bodyName = _species.SpiritMaterial.name;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                // This runs before any swap; the copies made here share the name prefix and would
                // otherwise be taken for vanilla.
                if (materials[i] != null && materials[i].name.StartsWith(bodyName, StringComparison.Ordinal))
                    _slots.Add(new BodySlot { Renderer = renderer, Index = i, Vanilla = materials[i] });
            }
        }
        if (_slots.Count == 0)
            Plugin.Log!.LogWarning($"{_species.Name} summon {name} has no body material slot; it stays vanilla");
    }

    Material Styled(LookSpec spec, Material vanilla)
    {
        if (spec.Look == Look.Natural && _species.WildMaterial != null)
        {
            if (_natural == null)
            {
                _natural = new Material(_species.WildMaterial) { name = $"{_species.WildMaterial.name}_spiritanimism" };
                _natural.EnableKeyword("_EMISSION");
            }
            float body = spec.Glow;
            // Eye glow needs the wild material's own emission map; without one only body glow
            // applies.
            float eyes = _species.VanillaEmissionMap != null ? spec.EyeGlow : 0f;
            // With no glow at all, the wild material's own emission map and colour are restored.
            if (body <= 0f && eyes <= 0f)
            {
                _natural.SetTexture(SummonLooks.EmissionMapId, _species.VanillaEmissionMap);
                _natural.SetColor(SummonLooks.EmissionColorId, _species.VanillaEmissionColor);
            }
            else
            {
                // Body 2 and eyes 4 give strength 4, a map graded from 0.5 and 1, and the tint
                // times 4 as emission colour.
                float strength = Mathf.Max(body, eyes);
                _natural.SetTexture(SummonLooks.EmissionMapId, GlowMap(body / strength, eyes / strength));
                _natural.SetColor(SummonLooks.EmissionColorId, new Color(spec.Tint.r, spec.Tint.g, spec.Tint.b, 1f) * strength);
            }
            return _natural;
        }
        // One copy, made from the first styled slot's vanilla material, serves every slot.
        if (_spirit == null)
            _spirit = new Material(vanilla) { name = $"{_species.SpiritMaterial.name}_spiritanimism" };
        _spirit.SetColor(SummonLooks.TintColorId, SummonLooks.MatchIntensity(spec.Tint, _species.VanillaTint));
        return _spirit;
    }

    // Body glow alone uses a white map, eye glow alone the wild animal's own
    // emission map; both together grade a copy of the eye mask, each pixel lit
    // by its brightness times the eye glow and at least by the body glow.
    Texture GlowMap(float body, float eyes)
    {
        if (eyes <= 0f)
            return Texture2D.whiteTexture;
        if (body <= 0f)
            return _species.VanillaEmissionMap!;
        // The mixed map is rebuilt only when the body or eye ratio changes.
        if (_mixedGlow != null && body == _mixedBody && eyes == _mixedEyes)
            return _mixedGlow;
        Texture source = _species.VanillaEmissionMap!;
        // The readable eye mask is cached on the species and shared by all its summons.
        if (_species.ReadableEyeMask == null)
            _species.ReadableEyeMask = Textures.ReadableCopy(source);
        Color32[] mask = _species.ReadableEyeMask.GetPixels32();
        for (int i = 0; i < mask.Length; i++)
        {
            float brightness = Mathf.Max(mask[i].r, mask[i].g, mask[i].b) / 255f;
            // Body 0.4 and eyes 1 give 102 on an unlit pixel and 255 on a fully lit eye pixel.
            byte value = (byte)Mathf.RoundToInt(255f * Mathf.Max(brightness * eyes, body));
            mask[i] = new Color32(value, value, value, 255);
        }
        if (_mixedGlow == null)
        {
            // The texture has mipmaps, which Apply regenerates from the pixels set.
            _mixedGlow = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
            {
                name = $"{source.name}_spiritanimism",
                wrapMode = source.wrapMode,
                filterMode = source.filterMode
            };
        }
        _mixedGlow.SetPixels32(mask);
        _mixedGlow.Apply();
        _mixedBody = body;
        _mixedEyes = eyes;
        return _mixedGlow;
    }

    /// <summary>
    /// Only the copies this component made are destroyed; the species' shared eye mask is left
    /// alone.
    /// </summary>
    void OnDestroy()
    {
        if (_spirit != null)
            Destroy(_spirit);
        if (_natural != null)
            Destroy(_natural);
        if (_mixedGlow != null)
            Destroy(_mixedGlow);
    }
}

// Reads a texture that may not be CPU-readable by blitting it into a
// temporary render texture and copying the pixels back.
internal static class Textures
{
    public static Texture2D ReadableCopy(Texture source)
    {
        RenderTexture buffer = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
        RenderTexture? previous = RenderTexture.active;
        try
        {
            Graphics.Blit(source, buffer);
            RenderTexture.active = buffer;
            Texture2D copy = new(source.width, source.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            copy.Apply();
            return copy;
        }
        finally
        {
            // The previous active render texture is restored and the buffer released even if
            // reading throws.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(buffer);
        }
    }
}
