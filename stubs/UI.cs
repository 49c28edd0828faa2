// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro): the components SummonPanel builds
// its panel from, holding what it sets so the host can show it.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
    }
}

namespace TMPro
{
    public enum FontStyles { Normal, Bold }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object
    {
        public Material material = null!;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset? defaultFontAsset;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font = null!;
        public Material fontSharedMaterial = null!;
        public float fontSize;
        public FontStyles fontStyle;
        public bool richText;
        public TextWrappingModes textWrappingMode;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
