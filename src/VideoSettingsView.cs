/*
 * Drives the video settings panel: it fills the display mode, resolution, frame rate and VSync
 * controls, collects the player's edits into a draft copy of the committed video settings, and
 * sends that draft to GameSettingsService as a preview. Awake and OnEnable build the options and
 * bind handlers, then OnEnable subscribes to the service and to language changes and loads the
 * committed values. Handlers change only the draft, while Apply, Cancel, a finished display
 * confirmation or a language change reload the controls from the committed settings. When the
 * platform does not support desktop display settings, the display mode, resolution and VSync
 * controls are locked with a browser-controlled label.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class VideoSettingsView : MonoBehaviour
    {
        private const string BrowserControlledLocalizationKey =
            "settings.video.browser_controlled";
        private const string VSyncLabelLocalizationKey = "settings.video.vsync_label";
        private const string VSyncBrowserControlledLocalizationKey =
            "settings.video.vsync_browser_controlled";
        /// <summary>
        /// Dropdown option index maps straight to this array. -1 is shown with the "unlimited"
        /// label, and index 0 is also the fallback when a saved rate is not in the list.
        /// </summary>
        private static readonly int[] FrameRateOptions =
        {
            -1,
            30,
            60,
            120,
            144,
            165,
            240
        };

        [SerializeField]
        [Tooltip("Dropdown used to choose Windowed, Borderless, or Exclusive Fullscreen mode.")]
        private TMP_Dropdown displayModeDropdown;

        [SerializeField]
        [Tooltip("Dropdown populated with the display resolutions reported by Unity.")]
        private TMP_Dropdown resolutionDropdown;

        [SerializeField]
        [Tooltip("Dropdown used to choose the application FPS cap.")]
        private TMP_Dropdown frameRateDropdown;

        [SerializeField]
        [Tooltip("Toggle controlling Unity VSync.")]
        private Toggle vSyncToggle;

        [SerializeField]
        [Tooltip("Button that previews the current Video draft and starts the keep/revert countdown.")]
        private Button applyButton;

        [SerializeField]
        [Tooltip("Button that discards the current Video draft and restores the committed values in the controls.")]
        private Button cancelButton;

        /// <summary>
        /// Holds the same order as the resolution dropdown's options on desktop, so a dropdown
        /// index can be used directly as an index into this list.
        /// </summary>
        private readonly List<Vector2Int> availableResolutions = new List<Vector2Int>();
        private GameSettingsService subscribedService;
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Working copy of the committed video settings. Control handlers write only to it, and
        /// Apply passes it to the service.
        /// </summary>
        private DisplaySettingsData draft = new DisplaySettingsData();
        private LocalizedTextView vSyncLocalizedLabel;
        private TMP_Text vSyncLabel;
        /// <summary>
        /// Keeps ResolveService from logging its warning on every call while the service is absent.
        /// It is cleared again once the service is found.
        /// </summary>
        private bool warnedMissingService;

        /// <summary>
        /// Options are built here as well as in OnEnable. BindControls removes each handler before
        /// adding it, so running it twice does not register a listener twice.
        /// </summary>
        private void Awake()
        {
            ResolveVSyncLabel();
            PopulateDisplayModes();
            PopulateResolutions();
            PopulateFrameRates();
            BindControls();
            ApplyPlatformControlAvailability();
        }

        private void OnEnable()
        {
            ResolveVSyncLabel();
            BindLanguageChangedEvent();
            PopulateDisplayModes();
            PopulateResolutions();
            PopulateFrameRates();
            BindControls();
            ApplyPlatformControlAvailability();
            SubscribeToService();
            RefreshFromCommittedSettings();
        }

        /// <summary>
        /// Control listeners stay bound while the view is disabled and are removed only in
        /// OnDestroy. Service and language subscriptions are dropped here and made again in
        /// OnEnable.
        /// </summary>
        private void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            UnsubscribeFromService();
        }

        private void OnDestroy()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            UnbindControls();
            UnsubscribeFromService();
        }

        /// <summary>
        /// Replaces the draft with a normalized clone of the committed video settings, so any
        /// unapplied edits are discarded. The Select methods use SetValueWithoutNotify, so the
        /// change handlers do not fire and write back into the draft. If no service exists, the
        /// controls keep their current values.
        /// </summary>
        public void RefreshFromCommittedSettings()
        {
            GameSettingsService service = ResolveService();
            if (service == null)
            {
                return;
            }

            draft = service.Current.video.Clone();
            draft.Normalize();

            SelectDisplayMode(draft.displayMode);
            SelectResolution(draft.width, draft.height);
            SelectFrameRate(draft.targetFrameRate);

            if (vSyncToggle != null)
            {
                vSyncToggle.SetIsOnWithoutNotify(draft.vSync);
            }

            ApplyPlatformControlAvailability();
        }

        /// <summary>
        /// The three desktop options must stay in the order of the DisplayModeSetting values 0 to
        /// 2, because the handlers cast dropdown indices straight to that enum.
        /// </summary>
        private void PopulateDisplayModes()
        {
            if (displayModeDropdown == null)
            {
                return;
            }

            displayModeDropdown.ClearOptions();

            // Non-desktop platforms get one disabled browser-controlled entry, so
            // SelectDisplayMode always picks index 0 there.
            if (!RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings)
            {
                displayModeDropdown.AddOptions(new List<string>
                {
                    Loc.Get(BrowserControlledLocalizationKey)
                });
                displayModeDropdown.interactable = false;
                return;
            }

            displayModeDropdown.AddOptions(new List<string>
            {
                Loc.Get("settings.video.display_mode.windowed"),
                Loc.Get("settings.video.display_mode.borderless"),
                Loc.Get("settings.video.display_mode.exclusive_fullscreen")
            });
        }

        /// <summary>
        /// Collects every positive, distinct size that Unity reports and adds the current screen
        /// size, so the active window size is listed even when it is not a reported mode. The list
        /// is built even without a dropdown, because SelectResolution reads it.
        /// </summary>
        private void PopulateResolutions()
        {
            availableResolutions.Clear();
            HashSet<long> seen = new HashSet<long>();

            Resolution[] resolutions = Screen.resolutions;
            for (int i = 0; i < resolutions.Length; i++)
            {
                AddResolution(resolutions[i].width, resolutions[i].height, seen);
            }

            AddResolution(Screen.width, Screen.height, seen);

            // Sorts largest first by pixel count, then by width, then by height. For example,
            // 1920x1080 (2,073,600 pixels) comes before 1280x720 (921,600). Products are taken as
            // long, so large sizes cannot overflow int.
            availableResolutions.Sort((left, right) =>
            {
                long rightPixels = (long)right.x * right.y;
                long leftPixels = (long)left.x * left.y;
                int pixelComparison = rightPixels.CompareTo(leftPixels);
                if (pixelComparison != 0)
                {
                    return pixelComparison;
                }

                int widthComparison = right.x.CompareTo(left.x);
                return widthComparison != 0 ? widthComparison : right.y.CompareTo(left.y);
            });

            if (resolutionDropdown == null)
            {
                return;
            }

            if (!RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings)
            {
                resolutionDropdown.ClearOptions();
                resolutionDropdown.AddOptions(new List<string>
                {
                    Loc.Get(BrowserControlledLocalizationKey)
                });
                resolutionDropdown.interactable = false;
                return;
            }

            List<string> labels = new List<string>(availableResolutions.Count);
            for (int i = 0; i < availableResolutions.Count; i++)
            {
                Vector2Int resolution = availableResolutions[i];
                labels.Add(Loc.Format(
                    "settings.video.resolution",
                    resolution.x,
                    resolution.y));
            }

            resolutionDropdown.ClearOptions();
            resolutionDropdown.AddOptions(labels);
        }

        /// <summary>
        /// Sizes with a zero or negative dimension are ignored. Duplicates are filtered through the
        /// shared set, so each size appears once even if Unity reports it at several refresh rates.
        /// </summary>
        private void AddResolution(
            int width,
            int height,
            HashSet<long> seen,
            bool addToList = true)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Packs width into the upper 32 bits and height into the lower 32 bits. For example,
            // 1920x1080 and 1080x1920 produce different keys. The uint cast stops a sign extension
            // of height from overwriting the width bits.
            long key = ((long)width << 32) | (uint)height;
            if (seen.Add(key) && addToList)
            {
                availableResolutions.Add(new Vector2Int(width, height));
            }
        }

        /// <summary>
        /// The frame rate dropdown is filled on every platform, and its handler has no platform
        /// check, so the FPS cap stays editable in browsers.
        /// </summary>
        private void PopulateFrameRates()
        {
            if (frameRateDropdown == null)
            {
                return;
            }

            List<string> labels = new List<string>(FrameRateOptions.Length);
            for (int i = 0; i < FrameRateOptions.Length; i++)
            {
                int frameRate = FrameRateOptions[i];
                labels.Add(frameRate < 0
                    ? Loc.Get("settings.video.frame_rate.unlimited")
                    : Loc.Format("settings.video.frame_rate", frameRate));
            }

            frameRateDropdown.ClearOptions();
            frameRateDropdown.AddOptions(labels);
        }

        /// <summary>
        /// Each listener is removed before it is added, because this method runs in both Awake and
        /// OnEnable and UnityEvent would otherwise call the handler once per registration.
        /// </summary>
        private void BindControls()
        {
            if (displayModeDropdown != null)
            {
                displayModeDropdown.onValueChanged.RemoveListener(HandleDisplayModeChanged);
                displayModeDropdown.onValueChanged.AddListener(HandleDisplayModeChanged);
            }

            if (resolutionDropdown != null)
            {
                resolutionDropdown.onValueChanged.RemoveListener(HandleResolutionChanged);
                resolutionDropdown.onValueChanged.AddListener(HandleResolutionChanged);
            }

            if (frameRateDropdown != null)
            {
                frameRateDropdown.onValueChanged.RemoveListener(HandleFrameRateChanged);
                frameRateDropdown.onValueChanged.AddListener(HandleFrameRateChanged);
            }

            if (vSyncToggle != null)
            {
                vSyncToggle.onValueChanged.RemoveListener(HandleVSyncChanged);
                vSyncToggle.onValueChanged.AddListener(HandleVSyncChanged);
            }

            if (applyButton != null)
            {
                applyButton.onClick.RemoveListener(ApplyDraft);
                applyButton.onClick.AddListener(ApplyDraft);
            }

            if (cancelButton != null)
            {
                cancelButton.onClick.RemoveListener(CancelDraft);
                cancelButton.onClick.AddListener(CancelDraft);
            }
        }

        private void UnbindControls()
        {
            if (displayModeDropdown != null)
            {
                displayModeDropdown.onValueChanged.RemoveListener(HandleDisplayModeChanged);
            }

            if (resolutionDropdown != null)
            {
                resolutionDropdown.onValueChanged.RemoveListener(HandleResolutionChanged);
            }

            if (frameRateDropdown != null)
            {
                frameRateDropdown.onValueChanged.RemoveListener(HandleFrameRateChanged);
            }

            if (vSyncToggle != null)
            {
                vSyncToggle.onValueChanged.RemoveListener(HandleVSyncChanged);
            }

            if (applyButton != null)
            {
                applyButton.onClick.RemoveListener(ApplyDraft);
            }

            if (cancelButton != null)
            {
                cancelButton.onClick.RemoveListener(CancelDraft);
            }
        }

        private void HandleDisplayModeChanged(int index)
        {
            if (!RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings)
            {
                return;
            }

            // Clamping keeps an index outside 0 to 2 from producing an undefined
            // DisplayModeSetting value.
            draft.displayMode = (DisplayModeSetting)Mathf.Clamp(index, 0, 2);
        }

        private void HandleResolutionChanged(int index)
        {
            if (!RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings)
            {
                return;
            }

            // Ignores indices outside the current list, which can happen if the options and the
            // list are rebuilt separately.
            if (index < 0 || index >= availableResolutions.Count)
            {
                return;
            }

            Vector2Int resolution = availableResolutions[index];
            draft.width = resolution.x;
            draft.height = resolution.y;
        }

        private void HandleFrameRateChanged(int index)
        {
            if (index < 0 || index >= FrameRateOptions.Length)
            {
                return;
            }

            draft.targetFrameRate = FrameRateOptions[index];
        }

        private void HandleVSyncChanged(bool isOn)
        {
            if (!RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings)
            {
                return;
            }

            draft.vSync = isOn;
        }

        /// <summary>
        /// On desktop this also re-enables the two dropdowns that PopulateDisplayModes and
        /// PopulateResolutions lock on other platforms.
        /// </summary>
        private void ApplyPlatformControlAvailability()
        {
            bool supportsDesktopDisplaySettings =
                RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings;

            if (displayModeDropdown != null)
            {
                displayModeDropdown.interactable = supportsDesktopDisplaySettings;
            }

            if (resolutionDropdown != null)
            {
                resolutionDropdown.interactable = supportsDesktopDisplaySettings;
            }

            if (vSyncToggle != null)
            {
                vSyncToggle.interactable = supportsDesktopDisplaySettings;
            }

            // The LocalizedTextView on the VSync label is disabled, then its TMP text is set
            // directly to the browser-controlled string.
            if (!supportsDesktopDisplaySettings && vSyncLabel != null)
            {
                if (vSyncLocalizedLabel != null)
                {
                    vSyncLocalizedLabel.enabled = false;
                }

                vSyncLabel.text = Loc.Get(VSyncBrowserControlledLocalizationKey);
            }
        }

        /// <summary>
        /// Searches children, including inactive ones, for the LocalizedTextView whose key exactly
        /// matches the VSync label key, and caches it with its TMP_Text. Once a label is found,
        /// later calls return at once. If none is found, the search runs again on the next
        /// OnEnable.
        /// </summary>
        private void ResolveVSyncLabel()
        {
            if (vSyncLabel != null)
            {
                return;
            }

            LocalizedTextView[] labels = GetComponentsInChildren<LocalizedTextView>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                LocalizedTextView label = labels[i];
                if (label == null ||
                    !string.Equals(
                        label.LocalizationKey,
                        VSyncLabelLocalizationKey,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                vSyncLocalizedLabel = label;
                vSyncLabel = label.GetComponent<TMP_Text>();
                return;
            }
        }

        private void ApplyDraft()
        {
            GameSettingsService service = ResolveService();
            if (service == null)
            {
                return;
            }

            // When the service does not start a preview, the controls are reset to the committed
            // values. When it does start one, the draft stays as edited until
            // DisplayConfirmationCompleted triggers a refresh.
            bool started = service.ApplyDisplayPreview(draft);
            if (!started)
            {
                RefreshFromCommittedSettings();
            }
        }

        private void CancelDraft()
        {
            RefreshFromCommittedSettings();
        }

        private void SelectDisplayMode(DisplayModeSetting mode)
        {
            if (displayModeDropdown == null)
            {
                return;
            }

            // Only index 0 exists on non-desktop platforms, so the saved mode is not used to pick
            // the option there.
            int selectedMode = RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings
                ? Mathf.Clamp((int)mode, 0, 2)
                : 0;
            displayModeDropdown.SetValueWithoutNotify(selectedMode);
            displayModeDropdown.RefreshShownValue();
        }

        /// <summary>
        /// Chooses the entry in this order: an exact match for the saved size, then the current
        /// screen size, then the first (largest) entry. The chosen size is written back into the
        /// draft, so a saved size that is no longer available is replaced. For an empty list, the
        /// draft and the dropdown are left unchanged.
        /// </summary>
        private void SelectResolution(int width, int height)
        {
            int selectedIndex = availableResolutions.FindIndex(
                value => value.x == width && value.y == height);

            if (selectedIndex < 0)
            {
                selectedIndex = availableResolutions.FindIndex(
                    value => value.x == Screen.width && value.y == Screen.height);
            }

            if (selectedIndex < 0 && availableResolutions.Count > 0)
            {
                selectedIndex = 0;
            }

            if (selectedIndex >= 0)
            {
                Vector2Int resolution = availableResolutions[selectedIndex];
                draft.width = resolution.x;
                draft.height = resolution.y;
            }

            if (resolutionDropdown != null && selectedIndex >= 0)
            {
                // The browser dropdown has only its single label, so it shows index 0, while the
                // draft still holds the size chosen above.
                int visibleResolutionIndex =
                    RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings
                        ? selectedIndex
                        : 0;
                resolutionDropdown.SetValueWithoutNotify(visibleResolutionIndex);
                resolutionDropdown.RefreshShownValue();
            }
        }

        private void SelectFrameRate(int frameRate)
        {
            int selectedIndex = Array.IndexOf(FrameRateOptions, frameRate);
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
            }

            if (frameRateDropdown != null)
            {
                frameRateDropdown.SetValueWithoutNotify(selectedIndex);
                frameRateDropdown.RefreshShownValue();
            }
        }

        /// <summary>
        /// Runs only from OnEnable. When the resolved service is the one already subscribed,
        /// nothing changes. Otherwise the old handler is detached before the new one is attached,
        /// so events from an old service no longer reach this view.
        /// </summary>
        private void SubscribeToService()
        {
            GameSettingsService service = ResolveService();
            if (service == subscribedService)
            {
                return;
            }

            UnsubscribeFromService();
            subscribedService = service;

            if (subscribedService != null)
            {
                subscribedService.DisplayConfirmationCompleted +=
                    HandleDisplayConfirmationCompleted;
            }
        }

        /// <summary>
        /// Any earlier subscription is disposed first, so repeated OnEnable calls hold at most one.
        /// Without a game root, no language subscription is made.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription =
                    InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(
                        _ => HandleLanguageChanged());
            }
        }

        /// <summary>
        /// Dropdown labels are localized text stored in the options, so they are rebuilt after a
        /// language change. ClearOptions drops the selection, so RefreshFromCommittedSettings then
        /// selects the values again.
        /// </summary>
        private void HandleLanguageChanged()
        {
            PopulateDisplayModes();
            PopulateResolutions();
            PopulateFrameRates();
            RefreshFromCommittedSettings();
        }

        private void UnsubscribeFromService()
        {
            if (subscribedService != null)
            {
                subscribedService.DisplayConfirmationCompleted -=
                    HandleDisplayConfirmationCompleted;
            }

            subscribedService = null;
        }

        /// <summary>
        /// The result is not inspected: whether the preview was kept or reverted, the controls are
        /// reloaded from whatever the service has committed.
        /// </summary>
        private void HandleDisplayConfirmationCompleted(
            GameSettingsService.DisplayConfirmationResult result)
        {
            RefreshFromCommittedSettings();
        }

        /// <summary>
        /// Returns null while no service instance exists and logs the warning once per absence. The
        /// flag is reset after a successful lookup, so a later absence warns again.
        /// </summary>
        private GameSettingsService ResolveService()
        {
            if (GameSettingsService.HasInstance)
            {
                warnedMissingService = false;
                return GameSettingsService.Instance;
            }

            if (!warnedMissingService)
            {
                warnedMissingService = true;
                Debug.LogWarning(
                    "VideoSettingsView requires an active GameSettingsService.", this);
            }

            return null;
        }
    }
}
