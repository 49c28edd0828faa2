/*
 * Builds and refreshes a top-left HUD panel that lists the local player's standing summons, with
 * one row per summon showing its species name, current activity and health bar. Update runs its
 * work at most four times per second of unscaled time. It hides the panel while there is no HUD or
 * local player, and it builds the panel lazily the first time it is needed. Build picks a font
 * once, then creates the root and header. BuildRow creates rows on demand, and later refreshes
 * reuse them, hiding any extras rather than destroying them. Init must run before Update, because
 * Update reads the config entries that Init binds.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpiritAnimism;

/// <summary>
/// The list of your standing summons at the top left.
///
/// Drawn with the same font as the HUD itself.
/// </summary>
internal static class SummonPanel
{
    internal static ConfigEntry<bool> Show = null!;
    internal static ConfigEntry<float> OffsetX = null!;
    internal static ConfigEntry<float> OffsetY = null!;
    internal static ConfigEntry<float> Scale = null!;

    /// <summary>
    /// Measured against Time.unscaledTime, so a changed time scale does not slow or stall the
    /// refresh.
    /// </summary>
    private const float RefreshSeconds = 0.25f;
    private const float RowHeight = 32f;
    private const float RowIndent = 32f;
    /// <summary>
    /// This is the full width of a health bar, and the fill's width is this value times the health
    /// fraction, so 50% health gives 80 units.
    /// </summary>
    private const float BarWidth = 160f;
    private const float BarHeight = 6f;

    // The font the rest of the game's text uses.
    private const string PreferredFont = "Valheim-AveriaSansLibre";

    private static readonly Color HeaderColor = new(0.94f, 0.76f, 0.35f);
    private static readonly Color NameColor = new(0.90f, 0.90f, 0.90f);
    private static readonly Color ActivityColor = new(0.65f, 0.65f, 0.65f);
    private static readonly Color BarBackground = new(0f, 0f, 0f, 0.5f);
    private static readonly Color BarFill = new(0.40f, 0.80f, 0.25f);

    private static GameObject? _root;
    private static TMP_Text? _header;
    private static readonly List<Row> Rows = [];
    private static TMP_FontAsset? _font;
    private static Material? _fontMaterial;
    /// <summary>
    /// Once set, Build returns false on every later call without searching again, so the panel
    /// stays off for the rest of the session.
    /// </summary>
    private static bool _fontMissing;
    private static float _nextRefresh;

    public static void Init(ConfigFile config)
    {
        Show = config.Bind("Panel", "Show", true, "Show the list of your standing summons at the top left.");
        OffsetX = config.Bind("Panel", "OffsetX", 20f, "Distance from the left edge of the screen.");
        OffsetY = config.Bind("Panel", "OffsetY", 220f, "Distance from the top edge of the screen.");
        Scale = config.Bind("Panel", "Scale", 1f, new ConfigDescription("Size of the panel.",
            new AcceptableValueRange<float>(0.5f, 3f)));
    }

    public static void Update()
    {
        if (Time.unscaledTime < _nextRefresh)
            return;
        // The next refresh is scheduled before the early returns below, so a failed build is
        // retried only every 0.25 seconds.
        _nextRefresh = Time.unscaledTime + RefreshSeconds;

        var me = Player.m_localPlayer;
        if (Hud.instance == null || me == null)
        {
            // The root is hidden but kept, so it can be shown again when the HUD and the player
            // return.
            if (_root != null)
                _root.SetActive(false);
            return;
        }

        if (_root == null && !Build())
            return;

        // Summons.Mine is a lazy scan, so it is copied into a list once and the count and indexing
        // below all see the same summons.
        var mine = new List<Summon>(Summons.Mine());
        // The panel also shows with no summons while Picker.IsSpiritCaller accepts the current
        // weapon, so the header still shows the selected type.
        var visible = Show.Value && Hud.instance.IsVisible() &&
                      (mine.Count > 0 || Picker.IsSpiritCaller(me.GetCurrentWeapon()));
        _root!.SetActive(visible);
        if (!visible)
            return;

        var rect = (RectTransform)_root.transform;
        // OffsetY is negated because the root is anchored at the HUD's top edge and UI y grows
        // upward.
        rect.anchoredPosition = new Vector2(OffsetX.Value, -OffsetY.Value);
        rect.localScale = Vector3.one * Scale.Value;

        _header!.text = $"SPIRITS [{mine.Count}]  <color=#{ColorUtility.ToHtmlStringRGB(HeaderColor)}>" +
                        $"> {Picker.DisplayName(Picker.CurrentType())}</color>";

        // Rows only grow, and each new row gets its index so BuildRow can place it below the
        // previous one.
        while (Rows.Count < mine.Count)
            Rows.Add(BuildRow(Rows.Count));

        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            if (i >= mine.Count)
            {
                row.Root.SetActive(false);
                continue;
            }

            var summon = mine[i];
            row.Root.SetActive(true);
            row.Text.text = Picker.DisplayName(summon.Species) + "   <color=#" +
                            ColorUtility.ToHtmlStringRGB(ActivityColor) + ">" + Activity(summon.Character) + "</color>";
            // Clamp01 keeps the fill inside its backing even if the health percentage falls
            // outside 0 to 1.
            row.Fill.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(summon.Character.GetHealthPercentage()), BarHeight);
        }
    }

    // What the spirit is doing right now, in the words you would use.
    private static string Activity(Character character)
    {
        // The checks run in priority order: a target beats alert, and alert beats following. A
        // character without a MonsterAI gets empty activity text.
        var ai = character.GetComponent<MonsterAI>();
        if (ai == null)
            return "";
        if (ai.GetTargetCreature() != null)
            return "Fighting";
        if (ai.IsAlerted())
            return "Alert";
        if (ai.GetFollowTarget() != null)
            return "Following";
        return "Idle";
    }

    // Built by script rather than shipped as a prefab.
    private static bool Build()
    {
        if (_fontMissing || !PickFont())
            return false;

        // Any rows from an earlier root were its children, so the new root starts with none.
        Rows.Clear();
        _root = new GameObject("SpiritAnimismPanel", typeof(RectTransform));
        _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
        var root = (RectTransform)_root.transform;
        // The top-left pivot and anchors make every offset count from the HUD's top-left corner.
        root.pivot = root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
        root.sizeDelta = new Vector2(BarWidth, RowHeight);

        _header = MakeText(_root.transform, "Header", 14, NameColor, FontStyles.Bold);
        ((RectTransform)_header.transform).anchoredPosition = Vector2.zero;
        return true;
    }

    // Reuse the game's own font rather than shipping another one.
    private static bool PickFont()
    {
        TMP_FontAsset? font = null;
        // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, and the first
        // name match wins. Otherwise the code falls back to TextMeshPro's default font, then to
        // the font of any HUD text, including inactive text.
        foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (asset.name != PreferredFont)
                continue;
            font = asset;
            break;
        }

        font ??= TMP_Settings.defaultFontAsset;
        if (font == null)
        {
            var hudText = Hud.instance.m_rootObject.GetComponentInChildren<TMP_Text>(true);
            if (hudText != null)
                font = hudText.font;
        }

        if (font == null)
        {
            _fontMissing = true;
            Plugin.Log.LogWarning("No font found for the summon panel; it stays off this session");
            return false;
        }

        _font = font;
        _fontMaterial = font.material;
        Plugin.Log.LogInfo("Summon panel font: " + font.name);
        return true;
    }

    private static Row BuildRow(int index)
    {
        var row = new Row { Root = new GameObject($"Row{index}", typeof(RectTransform)) };
        row.Root.transform.SetParent(_root!.transform, false);
        var rect = (RectTransform)row.Root.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        // The row's y is -32 × (index + 0.7), so row 0 sits at -22.4 and row 1 at -54.4, which
        // leaves room for the header above.
        rect.anchoredPosition = new Vector2(RowIndent, -RowHeight * (index + 0.7f));
        rect.sizeDelta = new Vector2(BarWidth, RowHeight);

        row.Text = MakeText(row.Root.transform, "Text", 13, NameColor, FontStyles.Normal);
        ((RectTransform)row.Text.transform).anchoredPosition = Vector2.zero;

        // Health bar: translucent backing behind a fill whose width is the health fraction.
        var backing = MakeImage(row.Root.transform, "Bar", BarBackground, new Vector2(BarWidth, BarHeight));
        // The bar sits 20 units below the row's top, under the 13-point name text.
        backing.anchoredPosition = new Vector2(0f, -20f);
        // The fill is a child of the backing with a top-left pivot, so narrowing it keeps it
        // attached to the left edge.
        row.Fill = MakeImage(backing, "Fill", BarFill, new Vector2(BarWidth, BarHeight));
        row.Fill.anchoredPosition = Vector2.zero;

        return row;
    }

    private static TMP_Text MakeText(Transform parent, string name, float size, Color color, FontStyles style)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        // The text box has a fixed size, and with wrapping off, longer rich text runs past it
        // instead of breaking onto new lines.
        rect.sizeDelta = new Vector2(400f, 20f);

        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = _font!;
        text.fontSharedMaterial = _fontMaterial!;
        text.fontSize = size;
        text.color = color;
        text.fontStyle = style;
        text.richText = true;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // With raycasting off for text and images, the panel never catches mouse clicks meant for
        // the HUD below it.
        text.raycastTarget = false;
        return text;
    }

    private static RectTransform MakeImage(Transform parent, string name, Color color, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.sizeDelta = size;

        var image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return rect;
    }

    /// <summary>
    /// Only Text and Fill change on each refresh, and Root toggles the row's visibility.
    /// </summary>
    private sealed class Row
    {
        public GameObject Root = null!;
        public TMP_Text Text = null!;
        public RectTransform Fill = null!;
    }
}
