// Stand-in for TextMesh Pro: font assets and their settings (not the package itself; see README).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    /// <summary>
    /// A font asset without glyph data: a placeholder that stands for a font of that name and is
    /// taken to hold every character. Its face metrics match the text estimate of TMP_Text.
    /// </summary>
    public class TMP_FontAsset : ScriptableObject
    {
        [SerializeField]
        private FaceInfo m_FaceInfo = new FaceInfo
        {
            pointSize = 100f,
            ascentLine = 100f * TMP_Text.AscenderRatio,
            descentLine = 100f * TMP_Text.DescenderRatio
        };

        [SerializeField]
        private Material m_Material;

        [SerializeField]
        private List<TMP_FontAsset> m_FallbackFontAssetTable = new List<TMP_FontAsset>();

        private readonly Dictionary<uint, TMP_Character> characters = new Dictionary<uint, TMP_Character>();

        public FaceInfo faceInfo
        {
            get { return m_FaceInfo; }
        }

        public Material material
        {
            get { return m_Material; }
            set { m_Material = value; }
        }

        public List<TMP_FontAsset> fallbackFontAssetTable
        {
            get { return m_FallbackFontAssetTable; }
            set { m_FallbackFontAssetTable = value; }
        }

        // Empty: the placeholder has no glyphs to look up.
        public Dictionary<uint, TMP_Character> characterLookupTable
        {
            get { return characters; }
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return true;
        }

        public bool HasCharacters(string text)
        {
            return true;
        }
    }

    public class TMP_Character
    {
        public Glyph glyph { get; set; }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset defaultFont;

        /// <summary>A placeholder font asset, made on first use.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (defaultFont == null)
                {
                    defaultFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    defaultFont.name = "Default Font Asset";
                }

                return defaultFont;
            }
        }
    }

    public static class TMP_ResourceManager
    {
        // Placeholder fonts cache no glyphs.
        public static void ClearFontAssetGlyphCache()
        {
        }
    }

    public static class MaterialReferenceManager
    {
        // Font tags are not resolved by the stand-in, so there is nothing to register.
        public static void AddFontAsset(TMP_FontAsset fontAsset)
        {
        }
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
    }
}
