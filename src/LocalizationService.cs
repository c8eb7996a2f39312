/*
 * Holds the active language and its key-to-text table, both read from Resources JSON. The
 * constructor loads the language list once; CreateForSaveSlot then picks the starting language and
 * loads its table, so instances come only from that factory. SetLanguage swaps the table, hands
 * the code to the save service and publishes LanguageChanged. Get, Format and GetContent all read
 * whichever table is current at call time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The active language and its string table. Tables are Resources text assets under
    /// Localization/: "languages" lists the languages as [{"code","nativeName"}], and each
    /// language's table is a flat JSON object of key to text. A key the table lacks reads as the
    /// key itself.
    /// </summary>
    public sealed class LocalizationService
    {
        /// <summary>
        /// Also the fallback when the saved or detected language is unavailable, and the lone entry
        /// added when the language list is empty.
        /// </summary>
        public const string DefaultLanguage = "en";
        private const string ResourceFolder = "Localization/";
        private const string LanguageListResource = ResourceFolder + "languages";

        /// <summary>
        /// Events and saveService may be null; both are used through ?., so a null one just skips
        /// publishing or saving.
        /// </summary>
        private readonly RuntimeEventDispatcher events;
        private readonly string saveSlotKey;
        private readonly GameSaveService saveService;
        private readonly List<LocalizationLanguageInfo> availableLanguages;
        /// <summary>
        /// Starts empty, so until the factory assigns a table every Get returns its key. Keys
        /// compare ordinally, so they are case-sensitive.
        /// </summary>
        private Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);

        private LocalizationService(RuntimeEventDispatcher events, string saveSlotKey, GameSaveService saveService)
        {
            this.events = events;
            this.saveSlotKey = saveSlotKey;
            this.saveService = saveService;
            availableLanguages = LoadLanguageList();
        }

        public string CurrentLanguage { get; private set; } = DefaultLanguage;
        public IReadOnlyList<LocalizationLanguageInfo> AvailableLanguages => availableLanguages;

        /// <summary>
        /// Starts in the language saved for the slot; without one, in the language the Steam
        /// client names; without that, or when the language is not available, in English.
        /// </summary>
        public static LocalizationService CreateForSaveSlot(RuntimeEventDispatcher events, string saveSlotKey, GameSaveService saveService)
        {
            LocalizationService service = new LocalizationService(events, saveSlotKey, saveService);
            // LoadSavedLanguage gives null for a missing, blank or unreadable save; only then is
            // Steam asked.
            string languageCode = LoadSavedLanguage(saveSlotKey) ?? SteamLanguageDetector.DetectDefaultLanguageCode();
            // IsAvailable is ordinal and case-sensitive, so a saved "EN" falls back to "en" when
            // the list holds "en".
            if (!service.IsAvailable(languageCode))
            {
                languageCode = DefaultLanguage;
            }

            service.CurrentLanguage = languageCode;
            // Nothing is saved or published at creation; only SetLanguage does that.
            service.table = LoadTable(languageCode);
            return service;
        }

        /// <summary>
        /// An unavailable code is refused with a warning. A new language is saved for the slot and
        /// announced with LanguageChanged; the current one changes nothing.
        /// </summary>
        public void SetLanguage(string languageCode)
        {
            if (!IsAvailable(languageCode))
            {
                Debug.LogWarning("LocalizationService has no language '" + languageCode + "'.");
                return;
            }

            // Re-selecting the current language returns before any reload, save or event.
            if (string.Equals(CurrentLanguage, languageCode, StringComparison.Ordinal))
            {
                return;
            }

            CurrentLanguage = languageCode;
            // The table is replaced before the event is published, so listeners calling Get
            // already see the new language.
            table = LoadTable(languageCode);
            saveService?.QueueLanguagePreference(saveSlotKey, languageCode);
            events?.Publish(new LanguageChanged(languageCode));
        }

        public string Get(string key)
        {
            // A null key returns null; a missing key returns itself, so Get("menu.quit") with no
            // entry gives "menu.quit".
            return key != null && table.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>
        /// A text whose placeholders do not fit the arguments is returned unformatted.
        /// </summary>
        public string Format(string key, params object[] args)
        {
            string template = Get(key);
            // With no arguments string.Format is skipped, so "{0} coins" comes back as written.
            if (template == null || args == null || args.Length == 0)
            {
                return template;
            }

            try
            {
                // Numbers follow the thread's current culture, not the active language code.
                return string.Format(CultureInfo.CurrentCulture, template, args);
            }
            catch (FormatException)
            {
                return template;
            }
        }

        /// <summary>
        /// Unlike Get, a missing or null key gives the caller's fallback instead of the key.
        /// </summary>
        public string GetContent(string key, string fallback)
        {
            return key != null && table.TryGetValue(key, out string text) ? text : fallback;
        }

        private bool IsAvailable(string languageCode)
        {
            for (int i = 0; i < availableLanguages.Count; i++)
            {
                if (string.Equals(availableLanguages[i].Code, languageCode, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static string LoadSavedLanguage(string saveSlotKey)
        {
            try
            {
                ES3Settings settings = RuntimeSaveSecurity.GetPreferredSlotReadSettings(saveSlotKey, RuntimeSaveKeys.LocalizationLanguageKey);
                // A fresh slot with no file or no key returns null without attempting a load.
                if (!ES3.FileExists(settings) || !ES3.KeyExists(RuntimeSaveKeys.LocalizationLanguageKey, settings))
                {
                    return null;
                }

                string languageCode = ES3.Load<string>(RuntimeSaveKeys.LocalizationLanguageKey, settings);
                return string.IsNullOrWhiteSpace(languageCode) ? null : languageCode;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Without a language list, English alone is available.
        /// </summary>
        private static List<LocalizationLanguageInfo> LoadLanguageList()
        {
            List<LocalizationLanguageInfo> languages = new List<LocalizationLanguageInfo>();
            TextAsset asset = Resources.Load<TextAsset>(LanguageListResource);
            if (asset != null)
            {
                // The root must be an array of objects each having code and nativeName; otherwise
                // JsonDocument throws, and nothing here catches it.
                using (JsonDocument document = JsonDocument.Parse(asset.bytes))
                {
                    foreach (JsonElement entry in document.RootElement.EnumerateArray())
                    {
                        // A JSON null gives a null string, which LocalizationLanguageInfo stores
                        // as empty.
                        string code = entry.GetProperty("code").GetString();
                        string nativeName = entry.GetProperty("nativeName").GetString();
                        languages.Add(new LocalizationLanguageInfo(code, nativeName));
                    }
                }
            }

            // Also covers a list file that parses to an empty array.
            if (languages.Count == 0)
            {
                languages.Add(new LocalizationLanguageInfo(DefaultLanguage, "English"));
            }

            return languages;
        }

        private static Dictionary<string, string> LoadTable(string languageCode)
        {
            Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);
            // A code such as "de" loads Localization/de.
            TextAsset asset = Resources.Load<TextAsset>(ResourceFolder + languageCode);
            if (asset == null)
            {
                // A missing table leaves every key untranslated, shown as the key itself.
                return strings;
            }

            using (JsonDocument document = JsonDocument.Parse(asset.bytes))
            {
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    // A repeated key keeps its last value; a non-string value makes GetString
                    // throw.
                    strings[property.Name] = property.Value.GetString();
                }
            }

            return strings;
        }
    }
}
