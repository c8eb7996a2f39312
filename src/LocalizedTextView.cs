/*
 * Keeps a TextMeshPro text in sync with one localization key: it writes the text on enable, on
 * start, when the key changes, and on every LanguageChanged event from the game root. The
 * subscription is held only while the component is enabled. If the game root or its localization
 * is missing, the current text is left untouched.
 */
using System;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>Subscribes to language changed messages so a UI element can refresh its text.</summary>
    [DisallowMultipleComponent]
    public sealed class LocalizedTextView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("TextMeshPro target that receives the localized text.")]
        private TMP_Text target;

        [SerializeField]
        [Tooltip("Localization key resolved by LocalizationService.")]
        private string key;

        private IDisposable languageChangedSubscription;

        /// <summary>Reads the current localization key.</summary>
        public string LocalizationKey
        {
            get { return key; }
        }

        /// <summary>Changes the key and refreshes the target immediately.</summary>
        public void SetLocalizationKey(string localizationKey)
        {
            // An ordinal match means the key is unchanged, so the text is not rewritten.
            if (string.Equals(key, localizationKey, StringComparison.Ordinal))
            {
                return;
            }

            key = localizationKey;
            ApplyLocalizedText();
        }

        /// <summary>Adds or updates a localized text binding on an existing TextMeshPro object.</summary>
        public static LocalizedTextView Ensure(TMP_Text text, string localizationKey)
        {
            if (text == null)
            {
                return null;
            }

            var view = text.GetComponent<LocalizedTextView>();
            if (view == null)
            {
                view = text.gameObject.AddComponent<LocalizedTextView>();
            }

            // An existing binding keeps its own target and key; the arguments fill only empty
            // values.
            if (view.target == null)
            {
                view.target = text;
            }
            if (string.IsNullOrEmpty(view.key))
            {
                view.key = localizationKey;
            }
            view.ApplyLocalizedText();
            return view;
        }

        private void OnEnable()
        {
            BindLanguageChangedEvent();
            ApplyLocalizedText();
        }

        private void Start()
        {
            // Covers a game root that did not exist yet when OnEnable ran, so the binding is tried
            // again here.
            if (languageChangedSubscription == null)
            {
                BindLanguageChangedEvent();
            }
            ApplyLocalizedText();
        }

        private void OnDisable()
        {
            // Disposing ends the subscription, so a disabled view stops receiving language
            // changes.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        private void OnValidate()
        {
            if (target == null)
            {
                target = GetComponent<TMP_Text>();
            }
        }

        private void BindLanguageChangedEvent()
        {
            // Any earlier subscription is dropped first, so binding twice never leaves two
            // handlers that each rewrite the text.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => ApplyLocalizedText());
            }
        }

        private void ApplyLocalizedText()
        {
            if (target == null || !InternetCafeGameRoot.HasInstance || InternetCafeGameRoot.Instance.Localization == null)
            {
                return;
            }

            // A null or unknown key is passed to Localization.Get as it is.
            target.text = InternetCafeGameRoot.Instance.Localization.Get(key);
        }
    }
}
