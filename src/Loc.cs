using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>Static lookup onto the active game root's localisation service. Every call
    /// resolves through the current service, so a language change takes effect at once;
    /// without one, the key (or the given fallback) is returned.</summary>
    public static class Loc
    {
        /// <summary>
        /// Without a game root or localisation service, returns the key itself.
        /// </summary>
        public static string Get(string key)
        {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null
                ? InternetCafeGameRoot.Instance.Localization.Get(key)
                : key;
        }

        public static string Format(string key, params object[] args)
        {
            // The fallback path returns the raw key with args not applied.
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null
                ? InternetCafeGameRoot.Instance.Localization.Format(key, args)
                : key;
        }

        public static string GetContent(string key, string fallback)
        {
            // Falls back to the given fallback, not to the key.
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null
                ? InternetCafeGameRoot.Instance.Localization.GetContent(key, fallback)
                : fallback;
        }
    }
}
