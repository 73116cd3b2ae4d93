// Stand-in for the Unity engine (not the engine): TextMeshPro text components and font assets, keeping what is set on them.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Stub of TextMeshPro that keeps the text settings assigned to it and builds no text mesh.
    /// </summary>
    public enum FontWeight
    {
        Thin = 100,
        ExtraLight = 200,
        Light = 300,
        Regular = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        Heavy = 800,
        Black = 900
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3
    }

    public class TMP_FontAsset : ScriptableObject
    {
        internal Material material;
    }

    public class TMP_Settings : ScriptableObject
    {
        public static TMP_FontAsset defaultFontAsset
        {
            // Always null here, whereas TextMeshPro returns the project's default font asset.
            get { return null; }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private TMP_FontAsset fontAsset;
        private Material instanceMaterial;

        public string text { get; set; } = "";

        public TMP_FontAsset font
        {
            get { return fontAsset; }
            set
            {
                if (fontAsset == value) return;
                fontAsset = value;
                instanceMaterial = null;
            }
        }

        public Material fontMaterial
        {
            get
            {
                if (instanceMaterial == null && fontAsset != null && fontAsset.material != null)
                {
                    instanceMaterial = new Material(fontAsset.material);
                    instanceMaterial.name = fontAsset.material.name + " (Instance)";
                }
                return instanceMaterial;
            }
        }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public FontWeight fontWeight { get; set; } = FontWeight.Regular;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public float outlineWidth { get; set; }

        public bool extraPadding { get; set; }

        /// <summary>
        /// The body is empty here, so unlike TextMeshPro no mesh is regenerated.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
