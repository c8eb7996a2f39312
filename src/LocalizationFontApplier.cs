/*
 * Points every configured base TextMeshPro font at the fallback fonts listed for the current
 * language, and puts the original fallback lists back on Dispose. The constructor snapshots each
 * base font's fallback list, subscribes to LanguageChanged and applies the starting language, and
 * each later event reapplies. Apply filters the configured list and ApplyFallbacks writes it to
 * every base font, clearing TextMeshPro's glyph cache only when at least one list actually
 * changed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Keeps the localization font assets' fallback lists in sync with the current
    /// language, and restores the original lists when disposed.
    /// </summary>
    public sealed class LocalizationFontApplier : IDisposable
    {
        private readonly LocalizationFontConfig config;
        /// <summary>
        /// Non-null, de-duplicated base fonts, copied from the config once so the managed set stays
        /// fixed for this instance.
        /// </summary>
        private readonly List<TMP_FontAsset> baseFontAssets;
        /// <summary>
        /// Each base font's fallback list as it was at construction, copied so overwriting the
        /// font's table cannot alter the snapshot.
        /// </summary>
        private readonly Dictionary<TMP_FontAsset, List<TMP_FontAsset>> originalFallbacks =
            new Dictionary<TMP_FontAsset, List<TMP_FontAsset>>();
        /// <summary>
        /// Language codes already warned about, so each missing code logs once per instance; null
        /// is stored as the empty string.
        /// </summary>
        private readonly HashSet<string> warnedMissingLanguageCodes =
            new HashSet<string>(StringComparer.Ordinal);
        private IDisposable languageChangedSubscription;
        private bool warnedMissingBaseFont;
        private bool disposed;

        public LocalizationFontApplier(
            LocalizationFontConfig config,
            RuntimeEventDispatcher events,
            string initialLanguageCode)
        {
            if (config == null) throw new ArgumentNullException("config");
            this.config = config;
            if (events == null) throw new ArgumentNullException("events");

            baseFontAssets = CopyBaseFontAssets(config.BaseFontAssets);
            for (int i = 0; i < baseFontAssets.Count; i++)
            {
                TMP_FontAsset baseFontAsset = baseFontAssets[i];
                // The snapshot has to be taken here, before the first Apply replaces the tables.
                originalFallbacks.Add(baseFontAsset, CopyFallbacks(baseFontAsset.fallbackFontAssetTable));
            }

            languageChangedSubscription = events.Subscribe<LanguageChanged>(
                languageChanged => Apply(languageChanged.LanguageCode));
            // Applies the starting language at once instead of waiting for a LanguageChanged
            // event.
            Apply(initialLanguageCode);
        }

        public void Dispose()
        {
            // Second and later calls return immediately.
            if (disposed) return;
            disposed = true;

            // Unsubscribing first keeps a language event from reapplying fallbacks after the
            // originals are restored.
            if (languageChangedSubscription != null) languageChangedSubscription.Dispose();
            languageChangedSubscription = null;

            bool changed = false;
            for (int i = 0; i < baseFontAssets.Count; i++)
            {
                TMP_FontAsset baseFontAsset = baseFontAssets[i];
                List<TMP_FontAsset> originalList;
                if (originalFallbacks.TryGetValue(baseFontAsset, out originalList))
                    changed |= SetFallbacksIfChanged(baseFontAsset, originalList);
            }

            ClearGlyphCacheIfChanged(changed);
        }

        private void Apply(string languageCode)
        {
            // With no base fonts there is nothing to change; the warning logs once and later calls
            // return silently.
            if (baseFontAssets.Count == 0)
            {
                if (!warnedMissingBaseFont)
                {
                    warnedMissingBaseFont = true;
                    Debug.LogWarning(
                        "LocalizationFontConfig has no base font assets. Language-specific font fallbacks were not applied.",
                        config);
                }
                return;
            }

            IReadOnlyList<TMP_FontAsset> requestedFallbacks;
            if (!config.TryGetFallbacks(languageCode, out requestedFallbacks)
                && warnedMissingLanguageCodes.Add(languageCode ?? string.Empty))
            {
                Debug.LogWarning(
                    "LocalizationFontConfig has no entry for language '" + languageCode + "'. "
                    + "The configured base font fallback lists will be empty.",
                    config);
            }

            // Drops nulls, duplicates and the base fonts themselves, so no base font lands in any
            // base font's fallback list; for example [A, null, Base1, A, B] becomes [A, B].
            List<TMP_FontAsset> supplementalFallbacks = new List<TMP_FontAsset>();
            for (int i = 0; i < requestedFallbacks.Count; i++)
            {
                TMP_FontAsset requestedFallback = requestedFallbacks[i];
                if (requestedFallback != null
                    && !baseFontAssets.Contains(requestedFallback)
                    && !supplementalFallbacks.Contains(requestedFallback))
                {
                    supplementalFallbacks.Add(requestedFallback);
                }
            }

            // Every base font gets the same filtered list, each through its own copy.
            ApplyFallbacks(supplementalFallbacks);
        }

        private void ApplyFallbacks(IReadOnlyList<TMP_FontAsset> requestedFallbacks)
        {
            bool changed = false;
            for (int i = 0; i < baseFontAssets.Count; i++)
                changed |= SetFallbacksIfChanged(baseFontAssets[i], requestedFallbacks);

            ClearGlyphCacheIfChanged(changed);
        }

        private static void ClearGlyphCacheIfChanged(bool fallbacksChanged)
        {
            // Dropping cached glyph lookups lets text resolve characters against the new fallback
            // lists; skipped when nothing changed.
            if (fallbacksChanged) TMP_ResourceManager.ClearFontAssetGlyphCache();
        }

        private static List<TMP_FontAsset> CopyBaseFontAssets(IReadOnlyList<TMP_FontAsset> source)
        {
            List<TMP_FontAsset> copy = new List<TMP_FontAsset>();
            if (source == null) return copy;

            for (int i = 0; i < source.Count; i++)
            {
                TMP_FontAsset fontAsset = source[i];
                if (fontAsset != null && !copy.Contains(fontAsset))
                    copy.Add(fontAsset);
            }
            return copy;
        }

        private static List<TMP_FontAsset> CopyFallbacks(IReadOnlyList<TMP_FontAsset> source)
        {
            List<TMP_FontAsset> copy = new List<TMP_FontAsset>();
            if (source == null) return copy;

            for (int i = 0; i < source.Count; i++)
                copy.Add(source[i]);
            return copy;
        }

        /// <summary>
        /// Returns false without writing when the font already holds the requested fonts in the
        /// same order; otherwise stores a fresh copy and returns true. A null current list is
        /// always replaced, even by an empty request, and a null request counts as empty.
        /// </summary>
        private static bool SetFallbacksIfChanged(
            TMP_FontAsset baseFontAsset,
            IReadOnlyList<TMP_FontAsset> requestedFallbacks)
        {
            List<TMP_FontAsset> currentFallbacks = baseFontAsset.fallbackFontAssetTable;
            int requestedCount = requestedFallbacks == null ? 0 : requestedFallbacks.Count;
            if (currentFallbacks != null && currentFallbacks.Count == requestedCount)
            {
                bool identical = true;
                for (int i = 0; i < requestedCount; i++)
                {
                    if (currentFallbacks[i] != requestedFallbacks[i])
                    {
                        identical = false;
                        break;
                    }
                }
                if (identical) return false;
            }

            // A copy is stored so the font never shares a list with the caller or with
            // originalFallbacks.
            baseFontAsset.fallbackFontAssetTable = CopyFallbacks(requestedFallbacks);
            return true;
        }
    }
}
