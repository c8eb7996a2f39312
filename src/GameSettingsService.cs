/*
 * Loads, applies and saves the player's settings for a Unity scene. A single component instance
 * reads a GameSettingsData record from an ES3 file in Awake. It then pushes the CRT, sound and
 * display parts of that record into renderer features, the overlay controller, the audio mixer and
 * Unity's Screen and QualitySettings APIs. Public setters change the in-memory record, reapply the
 * affected subsystem, queue a save of a cloned snapshot and raise SettingsChanged. Display changes
 * are previewed first: the live state is snapshotted and the candidate applied, and Update
 * restores the snapshot at the deadline unless KeepPendingDisplayChanges commits the candidate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InternetCafeIdle.Numbers;
using InternetCafeIdle.Rendering;
using internetcafe98;
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    /// <summary>
    /// The negative execution order runs this Awake before scripts left at the default order, so
    /// their Awake can read Instance with settings already loaded.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    [DisallowMultipleComponent]
    public sealed class GameSettingsService : MonoBehaviour
    {
        private const string SettingsFilePath = "InternetCafe98_Settings.es3";
        private const string SettingsKey = "settings";
        private const string MasterVolumeParameter = "MasterVolume";
        private const string MusicVolumeParameter = "MusicVolume";
        private const string SfxVolumeParameter = "SfxVolume";
        private const string UiVolumeParameter = "UiVolume";
        private const string AmbianceVolumeParameter = "AmbianceVolume";
        /// <summary>
        /// Floor used both for 0% volume and for clamping volumes lowered by the duck factor.
        /// </summary>
        private const float MutedDecibels = -80f;

        /// <summary>
        /// Set in TryBecomeInstance and cleared in OnDestroy only while it still points at this
        /// component.
        /// </summary>
        public static GameSettingsService Instance { get; private set; }
        public static bool HasInstance => Instance != null;

        [SerializeField]
        [Tooltip("Main Audio Mixer containing the exposed Master, Music, SFX, UI, and Ambiance volume parameters.")]
        private AudioMixer mainMixer;

        [SerializeField, Min(1f)]
        [Tooltip("Seconds allowed to keep a previewed display change before it is automatically reverted.")]
        private float displayConfirmationSeconds = 15f;

        /// <summary>
        /// Renderer features found so far; each one's configured settings are copied into
        /// crtRendererBaselines once, at first discovery.
        /// </summary>
        private readonly List<CRTRendererFeature> crtRendererFeatures = new List<CRTRendererFeature>();
        /// <summary>
        /// The CRT sliders scale these baselines rather than the live values, so applying the same
        /// settings twice gives the same result instead of compounding.
        /// </summary>
        private readonly Dictionary<CRTRendererFeature, CRTSettings> crtRendererBaselines =
            new Dictionary<CRTRendererFeature, CRTSettings>();
        /// <summary>
        /// Names already warned about, so a mixer parameter that is not exposed logs once per name
        /// rather than on every apply.
        /// </summary>
        private readonly HashSet<string> warnedMixerParameters = new HashSet<string>();

        /// <summary>
        /// Working copy of the settings; callers only ever receive clones through Current, so
        /// changes must go through the setters.
        /// </summary>
        private GameSettingsData current;
        private FlatCrtOverlayController crtOverlayController;
        private FlatCrtOverlayController.UserAdjustableSettings crtOverlayBaseline;
        /// <summary>
        /// Needed because the overlay baseline is a struct, and its default value does not show
        /// whether a capture happened.
        /// </summary>
        private bool hasCrtOverlayBaseline;
        /// <summary>
        /// Until Start has run, the sound setters only store data; Start applies it to the mixer.
        /// </summary>
        private bool hasStarted;
        private bool applicationFocused = true;
        private bool applicationPaused;
        private bool hasPendingDisplayChange;
        private DisplaySettingsData pendingDisplaySettings;
        private RuntimeDisplaySnapshot displayRollbackSnapshot;
        private double displayConfirmationDeadline;
        /// <summary>
        /// -1 means nothing has been published yet, so the next Update always raises the countdown
        /// event.
        /// </summary>
        private int lastPublishedCountdown = -1;
        /// <summary>
        /// Runtime-only multiplier in the range 0 to 1 for the UI and ambiance channels; it is
        /// never saved, and 1 means no ducking.
        /// </summary>
        private float cafeSoundDuckFactor = 1f;

        private bool warnedMissingLocalizationService;

        public event Action SettingsChanged;
        public event Action NumberNotationChanged;
        public event Action DisplayConfirmationRequested;
        public event Action<int> DisplayConfirmationCountdownChanged;
        public event Action<DisplayConfirmationResult> DisplayConfirmationCompleted;

        /// <summary>
        /// Falls back to fresh defaults while current is null, for example on a duplicate instance
        /// that skipped loading.
        /// </summary>
        public GameSettingsData Current => current?.Clone() ?? new GameSettingsData();
        public bool ReduceMotion => current?.game?.reduceMotion ?? false;
        public bool BiosSeen => current?.game?.biosSeen ?? false;
        public bool HasPendingDisplayChange => hasPendingDisplayChange;

        public int PendingDisplaySecondsRemaining
        {
            get
            {
                if (!hasPendingDisplayChange)
                {
                    return 0;
                }

                // Example: with the deadline at 100.0 and the clock at 94.2, this returns
                // ceil(5.8) = 6. Past the deadline the value stays at 0.
                return Mathf.Max(0, Mathf.CeilToInt((float)(displayConfirmationDeadline -
                                                            Time.realtimeSinceStartupAsDouble)));
            }
        }

        private void Awake()
        {
            // A duplicate disables itself and skips loading, so current stays null on it.
            if (!TryBecomeInstance())
            {
                return;
            }

            // The coordinator is set up on the main thread before LoadSettings sends its first ES3
            // call through it.
            RuntimeEs3Coordinator.InitializeOnMainThread();
            current = LoadSettings();
            // Must run before anything compares against current.video, because it fills a missing
            // width or height from the live screen.
            CaptureCurrentDisplayDefaultsIfNeeded();
            BigDoubleFormatter.CurrentNumberNotation = current.game.numberNotation;
            // ResolveCrtTargets only adds targets it is not yet tracking, so the repeat in Start
            // picks up any found after Awake.
            ResolveCrtTargets();
            ApplyCrtSettings();
        }

        private void Start()
        {
            hasStarted = true;
            ResolveCrtTargets();
            ApplyCrtSettings();
            // Sound and display are applied only from Start onward.
            ApplySoundSettings();
            ApplyDisplaySettings(current.video);
            ApplyBackgroundMute();
        }

        private void Update()
        {
            // Logs on the main thread any save error stored by the background persist.
            TickSettingsSaveFailure();

            if (!hasPendingDisplayChange)
            {
                return;
            }

            int secondsRemaining = PendingDisplaySecondsRemaining;
            if (secondsRemaining != lastPublishedCountdown)
            {
                lastPublishedCountdown = secondsRemaining;
                DisplayConfirmationCountdownChanged?.Invoke(secondsRemaining);
            }

            // Reverting clears hasPendingDisplayChange, so this fires once per preview.
            if (Time.realtimeSinceStartupAsDouble >= displayConfirmationDeadline)
            {
                RevertPendingDisplayChanges();
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            applicationFocused = hasFocus;
            ApplyBackgroundMute();
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            applicationPaused = pauseStatus;
            ApplyBackgroundMute();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                // Unpauses the listener so a background mute does not outlive the service.
                AudioListener.pause = false;
                Instance = null;
            }
        }

        public void SetLanguage(GameLanguage language)
        {
            SetLanguage("en");
        }

        public void SetLanguage(string languageCode)
        {
            // Logs the warning once; a later successful call resets the flag, so the next failure
            // warns again.
            if (!InternetCafeGameRoot.HasInstance || InternetCafeGameRoot.Instance.Localization == null)
            {
                if (!warnedMissingLocalizationService)
                {
                    warnedMissingLocalizationService = true;
                    Debug.LogWarning("GameSettingsService requires an active LocalizationService to change language.",
                        this);
                }

                return;
            }

            warnedMissingLocalizationService = false;
            InternetCafeGameRoot.Instance.Localization.SetLanguage(languageCode);
        }

        public void SetNumberNotation(NumberNotation notation)
        {
            // Any value other than Standard or Scientific is stored as Standard.
            if (notation != NumberNotation.Standard && notation != NumberNotation.Scientific)
            {
                notation = NumberNotation.Standard;
            }

            // Unchanged values return early, so they trigger neither a save nor events; the other
            // setters follow the same pattern.
            if (current.game.numberNotation == notation)
            {
                return;
            }

            current.game.numberNotation = notation;
            // The static formatter is updated before the events fire, so handlers format numbers
            // with the new notation.
            BigDoubleFormatter.CurrentNumberNotation = notation;
            SaveSettings();
            SettingsChanged?.Invoke();
            NumberNotationChanged?.Invoke();
        }

        public void SetCursorAppearance(CursorAppearance appearance)
        {
            appearance = GamePreferencesData.NormalizeCursorAppearance(appearance);
            if (current.game.cursorAppearance == appearance)
            {
                return;
            }

            current.game.cursorAppearance = appearance;
            SaveAndNotify();
        }

        public void SetKeepBuildPartsSelected(bool keepSelected)
        {
            if (current.game.keepBuildPartsSelected == keepSelected)
            {
                return;
            }

            current.game.keepBuildPartsSelected = keepSelected;
            SaveAndNotify();
        }

        public void SetReduceMotion(bool reduceMotion)
        {
            if (current.game.reduceMotion == reduceMotion)
            {
                return;
            }

            current.game.reduceMotion = reduceMotion;
            // reduceMotion also zeroes the CRT motion parameters, so the CRT settings are
            // reapplied with it.
            ApplyCrtSettings();
            SaveAndNotify();
        }

        public void MarkBiosSeen()
        {
            // Saves without raising SettingsChanged.
            if (current?.game == null || current.game.biosSeen)
            {
                return;
            }

            current.game.biosSeen = true;
            SaveSettings();
        }

        public void SetCrtSettings(CrtSettingsData settings)
        {
            // The settings are cloned so that later changes by the caller do not leak in; null
            // resets to defaults.
            current.crt = settings?.Clone() ?? new CrtSettingsData();
            current.crt.Normalize();
            ApplyCrtSettings();
            SaveAndNotify();
        }

        public void RestoreCrtDefaults()
        {
            SetCrtSettings(new CrtSettingsData());
        }

        /// <summary>
        /// Picks up CRT features or an overlay controller that appeared after startup, then
        /// reapplies the current values.
        /// </summary>
        public void ReapplyCrtSettings()
        {
            ResolveCrtTargets();
            ApplyCrtSettings();
        }

        public void SetSoundSettings(SoundSettingsData settings)
        {
            current.sound = settings?.Clone() ?? new SoundSettingsData();
            current.sound.Normalize();
            if (hasStarted)
            {
                ApplySoundSettings();
            }

            // The background mute depends only on stored data, so it is applied even before Start.
            ApplyBackgroundMute();
            SaveAndNotify();
        }

        public void SetCdPlayerSelection(int track, bool repeat)
        {
            // Negative tracks become 0; no upper bound is enforced here.
            int normalizedTrack = Mathf.Max(0, track);
            if (current.sound.cdPlayerTrack == normalizedTrack &&
                current.sound.cdPlayerRepeat == repeat)
            {
                return;
            }

            current.sound.cdPlayerTrack = normalizedTrack;
            current.sound.cdPlayerRepeat = repeat;
            SaveAndNotify();
        }

        public void SetCafeSoundDuckFactor(float factor)
        {
            factor = Mathf.Clamp01(factor);
            // Approximately stops tiny float differences from reapplying the mixer.
            if (Mathf.Approximately(cafeSoundDuckFactor, factor))
            {
                return;
            }

            cafeSoundDuckFactor = factor;
            if (hasStarted)
            {
                ApplySoundSettings();
            }
        }

        public bool ApplyDisplayPreview(DisplaySettingsData candidate)
        {
            // A null candidate falls back to a copy of the committed video settings.
            DisplaySettingsData normalized = candidate?.Clone() ?? current.video.Clone();
            normalized.Normalize();
            FillMissingDisplaySize(normalized);

            // The candidate is compared with the committed settings, not with a pending preview; a
            // match changes nothing and returns false.
            if (DisplaySettingsEqual(current.video, normalized))
            {
                return false;
            }

            // Reverting an earlier preview first makes the new rollback snapshot capture the
            // committed state rather than that preview.
            if (hasPendingDisplayChange)
            {
                RevertPendingDisplayChanges();
            }

            // The snapshot is taken from the live runtime state, including refresh rate, before
            // the candidate is applied.
            displayRollbackSnapshot = CaptureRuntimeDisplaySnapshot();
            pendingDisplaySettings = normalized;
            ApplyDisplaySettings(pendingDisplaySettings);
            hasPendingDisplayChange = true;
            // The delay is at least one second even if the serialized field is set lower.
            displayConfirmationDeadline = Time.realtimeSinceStartupAsDouble +
                                          Mathf.Max(1f, displayConfirmationSeconds);
            lastPublishedCountdown = -1;
            DisplayConfirmationRequested?.Invoke();
            // Publishes the first value at once, without waiting for Update.
            DisplayConfirmationCountdownChanged?.Invoke(PendingDisplaySecondsRemaining);
            return true;
        }

        public void KeepPendingDisplayChanges()
        {
            if (!hasPendingDisplayChange)
            {
                return;
            }

            // Committing copies the pending settings into the record before the pending state is
            // cleared, then saves, and raises the completion event last.
            current.video = pendingDisplaySettings.Clone();
            ClearPendingDisplayChange();
            SaveAndNotify();
            DisplayConfirmationCompleted?.Invoke(DisplayConfirmationResult.Kept);
        }

        public void RevertPendingDisplayChanges()
        {
            if (!hasPendingDisplayChange)
            {
                return;
            }

            // Restores the runtime snapshot rather than current.video, so the exact refresh rate
            // and full-screen mode return too.
            ApplyRuntimeDisplaySnapshot(displayRollbackSnapshot);
            ClearPendingDisplayChange();
            DisplayConfirmationCompleted?.Invoke(DisplayConfirmationResult.Reverted);
        }

        /// <summary>
        /// Converts a percentage to gain as 20·log10(p/100): 100 gives 0 dB, 50 about -6.02 dB, 10
        /// gives -20 dB, 1 gives -40 dB, and 0 is pinned to -80 dB.
        /// </summary>
        public static float VolumePercentToDecibels(int percent)
        {
            int normalized = Mathf.Clamp(percent, 0, 100);
            if (normalized == 0)
            {
                return MutedDecibels;
            }

            return Mathf.Clamp(20f * Mathf.Log10(normalized / 100f), MutedDecibels, 0f);
        }

        private GameSettingsData LoadSettings()
        {
            try
            {
                GameSettingsData loaded = RuntimeEs3Coordinator.Execute(() =>
                {
                    // A missing file or key yields defaults without an exception.
                    if (ES3.FileExists(SettingsFilePath) &&
                        ES3.KeyExists(SettingsKey, SettingsFilePath))
                    {
                        return ES3.Load<GameSettingsData>(SettingsKey, SettingsFilePath);
                    }

                    return new GameSettingsData();
                });
                if (loaded == null)
                {
                    loaded = new GameSettingsData();
                }

                loaded.Normalize();
                return loaded;
            }
            catch (Exception exception)
            {
                // Any load error, including one inside Normalize, falls back to defaults for this
                // session.
                Debug.LogWarning($"Failed to load settings. Defaults will be used for this session: {exception.Message}", this);
                return new GameSettingsData();
            }
        }

        /// <summary>
        /// Static key object passed to EnqueueLatest for every settings save.
        /// </summary>
        private static readonly object SettingsSaveQueueKey = new object();
        /// <summary>
        /// Guards pendingSettingsSaveFailure, which PersistSettingsSnapshotInBackground writes and
        /// TickSettingsSaveFailure reads and clears; only the latest exception between ticks is
        /// kept.
        /// </summary>
        private static readonly object SettingsSaveFailureGate = new object();
        private static System.Exception pendingSettingsSaveFailure;

        private void SaveSettings()
        {
            try
            {
                current.Normalize();

                // The queued work holds its own clone, so edits made to current after this call do
                // not change what gets written.
                GameSettingsData snapshot = current.Clone();
                RuntimeEs3Coordinator.EnqueueLatest(
                    SettingsSaveQueueKey,
                    () => { PersistSettingsSnapshotInBackground(snapshot); });
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to save settings: {exception.Message}", this);
            }
        }

        private static void PersistSettingsSnapshot(GameSettingsData snapshot)
        {
            RuntimeEs3Coordinator.Execute(() =>
            {
                ES3.Save(SettingsKey, snapshot, SettingsFilePath);
            });
        }

        private static void PersistSettingsSnapshotInBackground(GameSettingsData snapshot)
        {
            try
            {
                PersistSettingsSnapshot(snapshot);
            }
            catch (System.Exception exception)
            {
                // The exception is stored rather than logged here, and is logged from Update
                // through TickSettingsSaveFailure.
                lock (SettingsSaveFailureGate)
                {
                    pendingSettingsSaveFailure = exception;
                }
            }
        }

        private void TickSettingsSaveFailure()
        {
            System.Exception exception;
            // Reading and clearing under the lock makes each stored failure log once.
            lock (SettingsSaveFailureGate)
            {
                exception = pendingSettingsSaveFailure;
                pendingSettingsSaveFailure = null;
            }

            if (exception != null)
            {
                Debug.LogError($"Failed to save settings in the background: {exception.Message}", this);
            }
        }

        private void SaveAndNotify()
        {
            SaveSettings();
            SettingsChanged?.Invoke();
        }

        private void CaptureCurrentDisplayDefaultsIfNeeded()
        {
            // Only when a width or height is 0 or below are all display fields replaced from the
            // live state.
            if (current.video.width > 0 && current.video.height > 0)
            {
                return;
            }

            RuntimeDisplaySnapshot snapshot = CaptureRuntimeDisplaySnapshot();
            current.video.width = snapshot.width;
            current.video.height = snapshot.height;
            current.video.displayMode = ToDisplayModeSetting(snapshot.fullScreenMode);
            current.video.targetFrameRate = snapshot.targetFrameRate;
            // Any vSync count above 0 is stored as on, and ApplyDisplaySettings writes it back as
            // 1.
            current.video.vSync = snapshot.vSyncCount > 0;
            current.video.Normalize();
            SaveSettings();
        }

        private void ApplyDisplaySettings(DisplaySettingsData settings)
        {
            if (settings == null)
            {
                return;
            }

            // Fills a missing size before SetResolution so it never receives 0.
            FillMissingDisplaySize(settings);
            // The frame-rate target is set on every platform; vSync and resolution only where
            // desktop display settings are supported.
            Application.targetFrameRate = settings.targetFrameRate;
            if (!RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings)
            {
                return;
            }

            QualitySettings.vSyncCount = settings.vSync ? 1 : 0;
            // Keeps the monitor's current refresh rate, since the settings data has none.
            Screen.SetResolution(
                settings.width,
                settings.height,
                ToFullScreenMode(settings.displayMode),
                Screen.currentResolution.refreshRateRatio);
        }

        private static void FillMissingDisplaySize(DisplaySettingsData settings)
        {
            if (settings.width <= 0)
            {
                // Max(1, …) keeps a reported zero screen size from being stored.
                settings.width = Mathf.Max(1, Screen.width);
            }

            if (settings.height <= 0)
            {
                settings.height = Mathf.Max(1, Screen.height);
            }
        }

        private static RuntimeDisplaySnapshot CaptureRuntimeDisplaySnapshot()
        {
            return new RuntimeDisplaySnapshot
            {
                width = Mathf.Max(1, Screen.width),
                height = Mathf.Max(1, Screen.height),
                fullScreenMode = Screen.fullScreenMode,
                refreshRate = Screen.currentResolution.refreshRateRatio,
                targetFrameRate = Application.targetFrameRate,
                vSyncCount = QualitySettings.vSyncCount
            };
        }

        private static void ApplyRuntimeDisplaySnapshot(RuntimeDisplaySnapshot snapshot)
        {
            Application.targetFrameRate = snapshot.targetFrameRate;
            if (!RuntimePlatformCapabilities.Current.SupportsDesktopDisplaySettings)
            {
                return;
            }

            QualitySettings.vSyncCount = snapshot.vSyncCount;
            Screen.SetResolution(
                snapshot.width,
                snapshot.height,
                snapshot.fullScreenMode,
                snapshot.refreshRate);
        }

        /// <summary>
        /// Compares the five user-facing fields; refresh rate is not part of DisplaySettingsData.
        /// </summary>
        private static bool DisplaySettingsEqual(DisplaySettingsData left, DisplaySettingsData right)
        {
            return left != null && right != null &&
                   left.width == right.width &&
                   left.height == right.height &&
                   left.displayMode == right.displayMode &&
                   left.targetFrameRate == right.targetFrameRate &&
                   left.vSync == right.vSync;
        }

        private static FullScreenMode ToFullScreenMode(DisplayModeSetting setting)
        {
            switch (setting)
            {
                case DisplayModeSetting.Borderless:
                    return FullScreenMode.FullScreenWindow;
                case DisplayModeSetting.ExclusiveFullscreen:
                    return FullScreenMode.ExclusiveFullScreen;
                default:
                    // Windowed and any unlisted value map to a window.
                    return FullScreenMode.Windowed;
            }
        }

        private static DisplayModeSetting ToDisplayModeSetting(FullScreenMode mode)
        {
            switch (mode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                    return DisplayModeSetting.ExclusiveFullscreen;
                case FullScreenMode.FullScreenWindow:
                // MaximizedWindow has no setting of its own and reads as Borderless, so reapplying
                // it switches to FullScreenWindow.
                case FullScreenMode.MaximizedWindow:
                    return DisplayModeSetting.Borderless;
                default:
                    return DisplayModeSetting.Windowed;
            }
        }

        private void ClearPendingDisplayChange()
        {
            hasPendingDisplayChange = false;
            pendingDisplaySettings = null;
            displayConfirmationDeadline = 0d;
            lastPublishedCountdown = -1;
        }

        private void ResolveCrtTargets()
        {
            CRTRendererFeature[] features =
                Resources.FindObjectsOfTypeAll<CRTRendererFeature>();
            for (int i = 0; i < features.Length; i++)
            {
                CRTRendererFeature feature = features[i];
                if (feature == null || crtRendererFeatures.Contains(feature))
                {
                    continue;
                }

                crtRendererFeatures.Add(feature);
                crtRendererBaselines[feature] = feature.GetConfiguredSettingsCopy();
            }

            // The overlay controller is resolved once; later calls only look for new renderer
            // features.
            if (crtOverlayController != null)
            {
                return;
            }

            FlatCrtOverlayController[] controllers =
                Resources.FindObjectsOfTypeAll<FlatCrtOverlayController>();
            for (int i = 0; i < controllers.Length; i++)
            {
                FlatCrtOverlayController controller = controllers[i];
                // An object whose scene is not valid, such as a prefab asset, is skipped.
                if (controller == null || !controller.gameObject.scene.IsValid())
                {
                    continue;
                }

                crtOverlayController = controller;
                crtOverlayBaseline = controller.CaptureUserAdjustableSettings();
                hasCrtOverlayBaseline = true;
                return;
            }
        }

        private void ApplyCrtSettings()
        {
            if (current?.crt == null)
            {
                return;
            }

            // Percentages become fractions; for example, intensity 50 with a baseline
            // effectIntensity of 0.8 gives 0.4.
            float intensity = current.crt.intensity / 100f;
            float scanlines = current.crt.scanlines / 100f;
            float curvature = current.crt.curvature / 100f;

            for (int i = 0; i < crtRendererFeatures.Count; i++)
            {
                CRTRendererFeature feature = crtRendererFeatures[i];
                if (feature == null || !crtRendererBaselines.TryGetValue(
                        feature,
                        out CRTSettings baseline))
                {
                    continue;
                }

                CRTSettings runtime = baseline.Clone();
                runtime.effectIntensity = baseline.effectIntensity * intensity;
                runtime.scanlineIntensity = baseline.scanlineIntensity * scanlines;
                runtime.curvature = baseline.curvature * curvature;
                // Turning flicker off zeroes it; turning it on restores the baseline rather than
                // scaling it.
                runtime.glitchFlicker = current.crt.flicker ? baseline.glitchFlicker : 0f;

                // With reduceMotion set, the animated parameters are zeroed whatever the sliders
                // say.
                if (current.game.reduceMotion)
                {
                    runtime.glitchFrequency = 0f;
                    runtime.glitchStrength = 0f;
                    runtime.interferenceIntensity = 0f;
                    runtime.scanlineSpeed = 0f;
                }

                feature.ApplyRuntimeSettings(runtime);
            }

            if (crtOverlayController != null && hasCrtOverlayBaseline)
            {
                crtOverlayController.ApplyUserAdjustableSettings(
                    new FlatCrtOverlayController.UserAdjustableSettings(
                        crtOverlayBaseline.OverallStrength * intensity,
                        crtOverlayBaseline.ScanlineIntensity * scanlines,
                        crtOverlayBaseline.Curvature * curvature,
                        current.crt.flicker ? crtOverlayBaseline.FlickerIntensity : 0f,
                        current.game.reduceMotion));
            }
        }

        private void ApplySoundSettings()
        {
            if (mainMixer == null || current?.sound == null)
            {
                // Warns on every call while the mixer is missing; a null sound section returns
                // silently.
                if (mainMixer == null)
                {
                    Debug.LogWarning("GameSettingsService has no Main Audio Mixer assigned.", this);
                }

                return;
            }

            SetMixerVolume(MasterVolumeParameter, current.sound.masterVolume);
            SetMixerVolume(MusicVolumeParameter, current.sound.musicVolume);
            SetMixerVolume(SfxVolumeParameter, current.sound.soundEffectsVolume);
            // The UI channel uses the sound-effects percentage, lowered by the duck factor like
            // ambiance.
            SetMixerVolume(
                UiVolumeParameter,
                current.sound.soundEffectsVolume,
                cafeSoundDuckFactor);
            SetMixerVolume(
                AmbianceVolumeParameter,
                current.sound.ambianceVolume,
                cafeSoundDuckFactor);
        }

        private void SetMixerVolume(string parameterName, int percent, float scale = 1f)
        {
            float decibels = VolumePercentToDecibels(percent);
            // The scale is added in decibels: 80% (about -1.94 dB) at scale 0.5 (about -6.02 dB)
            // gives about -7.96 dB, and scale 0 gives -infinity, which Max clamps to -80.
            if (scale < 1f && percent > 0)
            {
                decibels = Mathf.Max(
                    MutedDecibels,
                    decibels + 20f * Mathf.Log10(scale));
            }

            // SetFloat returns false when the mixer does not expose the parameter.
            if (mainMixer.SetFloat(parameterName, decibels))
            {
                return;
            }

            if (warnedMixerParameters.Add(parameterName))
            {
                Debug.LogWarning($"Audio Mixer parameter '{parameterName}' is not exposed. Expose it in MIX_Main before using the Sound settings.", this);
            }
        }

        private void ApplyBackgroundMute()
        {
            if (current?.sound == null)
            {
                return;
            }

            // Pauses all audio only when mute-in-background is on and the app is unfocused or
            // paused.
            AudioListener.pause = current.sound.muteInBackground &&
                                 (!applicationFocused || applicationPaused);
        }

        private bool TryBecomeInstance()
        {
            if (Instance == null)
            {
                Instance = this;
                return true;
            }

            if (Instance == this)
            {
                return true;
            }

            // Only the component is disabled; its GameObject stays active.
            Debug.LogWarning("Duplicate GameSettingsService detected. Disabling this component.", this);
            enabled = false;
            return false;
        }

        public enum DisplayConfirmationResult
        {
            Kept,
            Reverted
        }

        /// <summary>
        /// Holds the live values, including refresh rate, that a preview overwrites and a revert
        /// restores.
        /// </summary>
        private struct RuntimeDisplaySnapshot
        {
            public int width;
            public int height;
            public FullScreenMode fullScreenMode;
            public RefreshRate refreshRate;
            public int targetFrameRate;
            public int vSyncCount;
        }
    }
}
