/*
 * Post-processes already localized log text to match a speaker profile's casing and punctuation
 * habits. Casing runs first, using a culture resolved from the language code, and only for
 * languages other than ja, ko, sc and tc. Punctuation trimming or ellipses run afterwards for
 * every language. Empty text and a null profile return the text unchanged, except that null text
 * becomes an empty string.
 */
using System;
using System.Globalization;

namespace InternetCafeIdle
{
    /// <summary>
    /// Applies bounded, language-aware presentation traits after localization.
    /// It never translates a proper name or changes any underlying fact, and it only changes casing for
    /// scripts where casing is meaningful. CJK/Kana/Hangul content is left untouched for safety.
    /// </summary>
    public static class CafeLogStyleRealizer
    {
        public static string Apply(string text, CafeLogSpeakerProfile profile, string languageCode)
        {
            if (string.IsNullOrEmpty(text) || profile == null) return text ?? string.Empty;
            string value = text;
            CultureInfo culture = ResolveCulture(languageCode);
            // Lowercase lowers the whole line, while UppercaseEmphasis shouts only lines of at
            // most 48 characters, so a 49-character line keeps its casing; other casing styles
            // leave the text as is.
            if (SupportsCasing(languageCode))
            {
                if (profile.Casing == CafeLogCasingStyle.Lowercase) value = value.ToLower(culture);
                else if (profile.Casing == CafeLogCasingStyle.UppercaseEmphasis && value.Length <= 48)
                    value = value.ToUpper(culture);
            }

            // Ellipses replaces any trailing run of '.', '!' and '?' with "...", so "wait!!"
            // becomes "wait..." and "wait..." stays unchanged; Minimal just drops that run, and
            // other styles leave the line alone.
            switch (profile.Punctuation)
            {
                case CafeLogPunctuationStyle.Minimal:
                    value = TrimTerminalPunctuation(value);
                    break;
                case CafeLogPunctuationStyle.Ellipses:
                    value = TrimTerminalPunctuation(value) + "...";
                    break;
            }
            return value;
        }

        private static bool SupportsCasing(string languageCode)
        {
            string code = Normalize(languageCode);
            return code != "ja" && code != "ko" && code != "sc" && code != "tc";
        }

        private static string TrimTerminalPunctuation(string value)
        {
            int end = value.Length;
            while (end > 0)
            {
                char c = value[end - 1];
                if (c != '.' && c != '!' && c != '?') break;
                end--;
            }
            return end == value.Length ? value : value.Substring(0, end);
        }

        /// <summary>
        /// Maps the game's language codes onto .NET culture names; an unknown code falls back to
        /// the invariant culture when GetCultureInfo throws CultureNotFoundException.
        /// </summary>
        private static CultureInfo ResolveCulture(string languageCode)
        {
            string code = Normalize(languageCode);
            try
            {
                switch (code)
                {
                    case "es-419": return CultureInfo.GetCultureInfo("es-MX");
                    case "es-es": return CultureInfo.GetCultureInfo("es-ES");
                    case "pt-br": return CultureInfo.GetCultureInfo("pt-BR");
                    case "pt-pt": return CultureInfo.GetCultureInfo("pt-PT");
                    case "sc": return CultureInfo.GetCultureInfo("zh-CN");
                    case "tc": return CultureInfo.GetCultureInfo("zh-TW");
                    default: return CultureInfo.GetCultureInfo(code);
                }
            }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Null or blank codes count as "en"; other codes are trimmed and lowercased, so " PT-BR "
        /// matches the "pt-br" case.
        /// </summary>
        private static string Normalize(string languageCode)
        { return string.IsNullOrWhiteSpace(languageCode) ? "en" : languageCode.Trim().ToLowerInvariant(); }
    }
}
