using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The TMP base fonts every text uses, and per language the font that shows its own name and
    /// the fallback chain added behind the base fonts while that language is active.
    /// </summary>
    [CreateAssetMenu(menuName = "Internet Cafe/Localization Font Config")]
    public sealed class LocalizationFontConfig : ScriptableObject
    {
        [Serializable]
        public sealed class LanguageFonts
        {
            [Tooltip("Language code, such as en.")]
            public string languageCode;

            [Tooltip("Font that renders this language's native name.")]
            public TMP_FontAsset primaryFontAsset;

            [Tooltip("Fallback chain behind the base fonts while this language is active.")]
            public List<TMP_FontAsset> fallbackFontAssets = new List<TMP_FontAsset>();
        }

        [SerializeField]
        [Tooltip("TMP base fonts; the first is the game's main font.")]
        private List<TMP_FontAsset> baseFontAssets = new List<TMP_FontAsset>();

        [SerializeField]
        private List<LanguageFonts> languages = new List<LanguageFonts>();

        public IReadOnlyList<TMP_FontAsset> BaseFontAssets => baseFontAssets;

        /// <summary>
        /// The first base font, or null when there is none.
        /// </summary>
        public TMP_FontAsset BaseFontAsset => baseFontAssets != null && baseFontAssets.Count > 0 ? baseFontAssets[0] : null;

        /// <summary>
        /// Null when the language has no entry or the entry names no primary font.
        /// </summary>
        public TMP_FontAsset GetPrimaryFontAsset(string languageCode)
        {
            LanguageFonts entry = Find(languageCode);
            return entry != null ? entry.primaryFontAsset : null;
        }

        public bool TryGetFallbacks(string languageCode, out IReadOnlyList<TMP_FontAsset> fallbacks)
        {
            LanguageFonts entry = Find(languageCode);
            fallbacks = entry != null && entry.fallbackFontAssets != null
                ? entry.fallbackFontAssets
                : (IReadOnlyList<TMP_FontAsset>)Array.Empty<TMP_FontAsset>();
            return entry != null;
        }

        /// <summary>
        /// Codes match ignoring case; the first matching entry wins.
        /// </summary>
        private LanguageFonts Find(string languageCode)
        {
            if (languages == null || string.IsNullOrEmpty(languageCode))
            {
                return null;
            }

            for (int i = 0; i < languages.Count; i++)
            {
                if (languages[i] != null && string.Equals(languages[i].languageCode, languageCode, StringComparison.OrdinalIgnoreCase))
                {
                    return languages[i];
                }
            }

            return null;
        }
    }
}
