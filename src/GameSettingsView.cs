/*
 * Runs a settings panel where the player picks language, number notation and cursor look, exports
 * or imports a gameplay save, and resets progress. Dropdown and button handlers send choices to
 * the GameSettingsService singleton or to InternetCafeGameRoot. The panel redraws on the service's
 * SettingsChanged event and the root's LanguageChanged event. Import and reset share one restart
 * path: it shows a BIOS blackout, runs the save operation after a rendered frame, then reloads the
 * active scene, and it lifts the blackout if a step fails. Reset also needs a ten-second real-time
 * countdown and a confirmation dialog first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Runtime controller for the settings panel: language, number format, cursor, save transfer and progress reset.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameSettingsView : MonoBehaviour
    {
        /// <summary>
        /// Length of the arming countdown in real seconds; a reset confirmation can only be asked
        /// for after it runs out.
        /// </summary>
        private const int ResetCountdownSeconds = 10;
        /// <summary>
        /// Label shown once the countdown has finished; HandleLocalizationChanged also puts it back
        /// while the reset stays armed.
        /// </summary>
        private const string ResetReadyLabelKey = "settings.reset_progress.button_ready";
        /// <summary>
        /// Localization key given to the label that ResolveCursorControls finds beside the cursor
        /// dropdown.
        /// </summary>
        private const string CursorLabelKey = "settings.cursor.label";
        [SerializeField]
        [Tooltip("Dropdown used to choose from readable localization tables available in this build.")]
        private TMP_Dropdown languageDropdown;
        [SerializeField]
        [Tooltip("Dropdown used to choose Standard or Scientific number notation.")]
        private TMP_Dropdown numberFormatDropdown;
        /// <summary>
        /// When unassigned, ResolveCursorControls fills this with the first child dropdown that is
        /// neither the language nor the number format dropdown.
        /// </summary>
        [SerializeField]
        [Tooltip("Dropdown used to choose the mouse cursor appearance. Auto-finds the remaining local dropdown when empty.")]
        private TMP_Dropdown cursorDropdown;
        [SerializeField]
        [Tooltip("Button that exports the current gameplay save through the platform file transfer flow.")]
        private Button exportSaveButton;
        [SerializeField]
        [Tooltip("Button that selects and validates a gameplay save before requesting confirmation.")]
        private Button importSaveButton;
        [SerializeField]
        [Tooltip("Button that requests confirmation before deleting gameplay progress.")]
        private Button resetProgressButton;
        /// <summary>
        /// Needed for the reset flow: without it RequestResetProgress reports a failure instead of
        /// starting the countdown.
        /// </summary>
        [SerializeField]
        [Tooltip("TextMeshPro label on the Reset Progress button used for the countdown.")]
        private TMP_Text resetProgressButtonLabel;

        /// <summary>
        /// Language codes in the same order as the language dropdown's options, so an option index
        /// maps straight to a code; PopulateDropdowns rebuilds it each time it runs.
        /// </summary>
        private readonly List<string> languageOptionCodes = new List<string>();
        /// <summary>
        /// Service instance that currently holds the SettingsChanged handler, kept so the handler
        /// is removed from the same instance it was added to.
        /// </summary>
        private GameSettingsService subscribedSettingsService;
        /// <summary>
        /// Non-null only while the reset countdown runs; RequestResetProgress uses it to ignore
        /// clicks during the countdown.
        /// </summary>
        private Coroutine resetCountdownCoroutine;
        private Coroutine saveRestartCoroutine;
        /// <summary>
        /// Animator whose blackout is restored if the restart is cancelled or fails. RunSaveRestart
        /// clears it once the scene load has started, so the blackout then stays up through the
        /// reload.
        /// </summary>
        private BiosBootAnimator pendingSaveRestartBiosAnimator;
        private IDisposable languageChangedSubscription;
        private string defaultResetButtonLabel;
        /// <summary>
        /// Selection waiting on the import confirmation dialog; set back to default when the dialog
        /// is cancelled or cannot be shown, and when the view is disabled.
        /// </summary>
        private SaveImportSelection pendingImportSelection;
        private LocalizedTextView cursorLabel;
        /// <summary>
        /// True from asking the root for a file until its callback arrives; it blocks new import
        /// and reset requests.
        /// </summary>
        private bool importRequestPending;
        /// <summary>
        /// Set when the countdown finishes; the next reset click opens the confirmation instead of
        /// starting another countdown.
        /// </summary>
        private bool resetReady;
        /// <summary>
        /// Set once the restart blackout is shown. It stays true after a successful scene load
        /// starts, so the view remains busy until it is torn down.
        /// </summary>
        private bool saveRestartInProgress;
        /// <summary>
        /// These two flags limit the missing-service and missing-root warnings to one log each,
        /// until the instance is found again.
        /// </summary>
        private bool warnedMissingSettingsService;
        private bool warnedMissingGameRoot;

        public event Action<string> OperationSucceeded;
        public event Action<string> OperationFailed;

        /// <summary>
        /// Reports whether a file request is outstanding or a save restart is under way.
        /// </summary>
        public bool IsBusy
        {
            get { return importRequestPending || saveRestartInProgress; }
        }

        /// <summary>
        /// Builds the controls before the first enable. Services may not exist yet, so subscribing
        /// is left to OnEnable and Start.
        /// </summary>
        private void Awake()
        {
            ResolveCursorControls();
            CacheDefaultResetButtonLabel();
            SetResetButtonLabel(defaultResetButtonLabel);
            PopulateDropdowns();
            BindControls();
        }

        /// <summary>
        /// Repeats the whole setup each time the panel is shown, so options and labels follow the
        /// current language and settings. Every step removes or disposes its earlier binding first,
        /// so running it again does no harm.
        /// </summary>
        private void OnEnable()
        {
            ResolveCursorControls();
            BindLanguageChangedEvent();
            CacheDefaultResetButtonLabel();
            SetResetButtonLabel(defaultResetButtonLabel);
            PopulateDropdowns();
            BindControls();
            SubscribeToSettingsService();
            Refresh();
        }

        /// <summary>
        /// Runs the setup once more after OnEnable to pick up a game root or settings service that
        /// was missing earlier, then syncs the controls.
        /// </summary>
        private void Start()
        {
            ResolveCursorControls();
            BindLanguageChangedEvent();
            PopulateDropdowns();
            BindControls();
            SubscribeToSettingsService();
            Refresh();
        }

        /// <summary>
        /// Drops all listeners and abandons any pending import, countdown or restart. A later
        /// import callback then finds the view disabled, and an armed reset must be earned again.
        /// </summary>
        private void OnDisable()
        {
            if (languageChangedSubscription != null)
            {
                languageChangedSubscription.Dispose();
                languageChangedSubscription = null;
            }

            UnbindControls();
            UnsubscribeFromSettingsService();
            pendingImportSelection = default(SaveImportSelection);
            SetImportRequestPending(false);
            CancelPendingSaveRestart();
            ResetResetProgressState();
        }

        /// <summary>
        /// Same teardown as OnDisable, except that the pending import selection and request flag
        /// are left as they are.
        /// </summary>
        private void OnDestroy()
        {
            if (languageChangedSubscription != null)
            {
                languageChangedSubscription.Dispose();
                languageChangedSubscription = null;
            }

            UnbindControls();
            UnsubscribeFromSettingsService();
            CancelPendingSaveRestart();
            ResetResetProgressState();
        }

        /// <summary>
        /// Moves each dropdown to the stored value with SetValueWithoutNotify. Its change handler
        /// does not fire, so a redraw never writes the setting back and loops through
        /// SettingsChanged.
        /// </summary>
        public void Refresh()
        {
            LocalizationService localizationService = ResolveLocalizationService(false);
            GameSettingsService settingsService = ResolveSettingsService();

            if (languageDropdown != null)
            {
                // Looks up the current language code among the listed options, ignoring case; for
                // example, current code "de" with options ["en", "de"] gives index 1.
                int selectedLanguageIndex = localizationService != null
                    ? FindLanguageOptionIndex(languageOptionCodes, localizationService.CurrentLanguage)
                    : -1;
                // Falls back to the first option when the current language is not listed, for
                // example when selection is disabled and only English remains. With no options,
                // the dropdown value is left alone.
                if (selectedLanguageIndex < 0 && languageOptionCodes.Count > 0)
                {
                    selectedLanguageIndex = 0;
                }

                if (selectedLanguageIndex >= 0)
                {
                    languageDropdown.SetValueWithoutNotify(selectedLanguageIndex);
                }
                languageDropdown.RefreshShownValue();
                // Selection is offered only when the root allows it, both services exist and there
                // is a real choice, so a list holding only English stays locked.
                languageDropdown.interactable = IsLanguageSelectionEnabled()
                    && localizationService != null
                    && settingsService != null
                    && languageOptionCodes.Count > 1;
            }

            // Without the service there are no stored preferences to show, so the number and
            // cursor dropdowns keep their current values.
            if (settingsService == null)
            {
                return;
            }

            GamePreferencesData preferences = settingsService.Current.game;
            if (numberFormatDropdown != null)
            {
                // The enum's integer value is used as the option index. It has to match the option
                // order Standard then Scientific, which PopulateDropdowns builds and
                // HandleNumberFormatChanged reads back.
                numberFormatDropdown.SetValueWithoutNotify((int)preferences.numberNotation);
                numberFormatDropdown.RefreshShownValue();
            }
            if (cursorDropdown != null)
            {
                // The stored appearance is normalized first. Only ClassicBlack maps to the second
                // option; every other value shows as the first.
                int cursorIndex = GamePreferencesData.NormalizeCursorAppearance(preferences.cursorAppearance)
                    == CursorAppearance.ClassicBlack
                    ? 1
                    : 0;
                cursorDropdown.SetValueWithoutNotify(cursorIndex);
                cursorDropdown.RefreshShownValue();
            }
        }

        /// <summary>
        /// Rebuilds every option list in the current language. It leaves the language dropdown
        /// locked, so Refresh must follow to pick the entry and decide whether to unlock it.
        /// </summary>
        private void PopulateDropdowns()
        {
            if (languageDropdown != null)
            {
                // Codes and labels are filled together so their indices stay aligned.
                languageOptionCodes.Clear();
                List<string> languageOptionLabels = new List<string>();
                LocalizationService localizationService = ResolveLocalizationService(false);
                LocalizationFontConfig fontConfig = ResolveLocalizationFontConfig();
                if (localizationService != null)
                {
                    bool languageSelectionEnabled = IsLanguageSelectionEnabled();
                    IReadOnlyList<LocalizationLanguageInfo> languages = localizationService.AvailableLanguages;
                    for (int index = 0; index < languages.Count; index++)
                    {
                        LocalizationLanguageInfo language = languages[index];
                        // When language selection is off, only the English table is offered; the
                        // code check ignores case.
                        if (!languageSelectionEnabled
                            && !string.Equals(language.Code, "en", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        languageOptionCodes.Add(language.Code);
                        // Each native name is wrapped in its language's primary font when the font
                        // config has one, so every name renders in the font set for that language.
                        languageOptionLabels.Add(BuildLanguageOptionLabel(
                            language.NativeName,
                            fontConfig?.GetPrimaryFontAsset(language.Code)));
                    }
                }

                // The font tags in the labels only take effect once rich text is on for the
                // caption and item text.
                EnableLanguageDropdownRichText();
                languageDropdown.ClearOptions();
                languageDropdown.AddOptions(languageOptionLabels);
                languageDropdown.RefreshShownValue();
                languageDropdown.interactable = false;
            }

            if (numberFormatDropdown != null)
            {
                numberFormatDropdown.ClearOptions();
                // Both options carry the same sample value so each localized string can show it in
                // its notation. The order must stay Standard then Scientific.
                numberFormatDropdown.AddOptions(new List<string>
                {
                    Loc.Format("settings.number_format.standard", RegionalFormat.FormatFixed(1d, 2)),
                    Loc.Format("settings.number_format.scientific", RegionalFormat.FormatFixed(1d, 2))
                });
                numberFormatDropdown.RefreshShownValue();
            }
            if (cursorDropdown != null)
            {
                cursorDropdown.ClearOptions();
                // The order must match the index mapping used in Refresh and
                // HandleCursorAppearanceChanged: index 0 is the classic cursor and index 1 is
                // ClassicBlack.
                cursorDropdown.AddOptions(new List<string>
                {
                    Loc.Get("settings.cursor.option.classic"),
                    Loc.Get("settings.cursor.option.classic_black")
                });
                cursorDropdown.RefreshShownValue();
            }
        }

        /// <summary>
        /// Removes each handler before adding it, so the repeated calls from Awake, OnEnable and
        /// Start leave exactly one listener on each control.
        /// </summary>
        private void BindControls()
        {
            if (languageDropdown != null)
            {
                languageDropdown.onValueChanged.RemoveListener(HandleLanguageChanged);
                languageDropdown.onValueChanged.AddListener(HandleLanguageChanged);
            }

            if (numberFormatDropdown != null)
            {
                numberFormatDropdown.onValueChanged.RemoveListener(HandleNumberFormatChanged);
                numberFormatDropdown.onValueChanged.AddListener(HandleNumberFormatChanged);
            }
            if (cursorDropdown != null)
            {
                cursorDropdown.onValueChanged.RemoveListener(HandleCursorAppearanceChanged);
                cursorDropdown.onValueChanged.AddListener(HandleCursorAppearanceChanged);
            }

            if (exportSaveButton != null)
            {
                exportSaveButton.onClick.RemoveListener(ExportSave);
                exportSaveButton.onClick.AddListener(ExportSave);
            }

            if (importSaveButton != null)
            {
                importSaveButton.onClick.RemoveListener(RequestImportSave);
                importSaveButton.onClick.AddListener(RequestImportSave);
            }

            if (resetProgressButton != null)
            {
                resetProgressButton.onClick.RemoveListener(RequestResetProgress);
                resetProgressButton.onClick.AddListener(RequestResetProgress);
            }
        }

        /// <summary>
        /// Mirror of BindControls, used on disable and destroy.
        /// </summary>
        private void UnbindControls()
        {
            if (languageDropdown != null)
            {
                languageDropdown.onValueChanged.RemoveListener(HandleLanguageChanged);
            }

            if (numberFormatDropdown != null)
            {
                numberFormatDropdown.onValueChanged.RemoveListener(HandleNumberFormatChanged);
            }
            if (cursorDropdown != null)
            {
                cursorDropdown.onValueChanged.RemoveListener(HandleCursorAppearanceChanged);
            }

            if (exportSaveButton != null)
            {
                exportSaveButton.onClick.RemoveListener(ExportSave);
            }

            if (importSaveButton != null)
            {
                importSaveButton.onClick.RemoveListener(RequestImportSave);
            }

            if (resetProgressButton != null)
            {
                resetProgressButton.onClick.RemoveListener(RequestResetProgress);
            }
        }

        /// <summary>
        /// Any index other than 1 is treated as Standard.
        /// </summary>
        private void HandleNumberFormatChanged(int optionIndex)
        {
            GameSettingsService settingsService = ResolveSettingsService();
            if (settingsService == null)
            {
                return;
            }

            NumberNotation notation = optionIndex == 1
                ? NumberNotation.Scientific
                : NumberNotation.Standard;
            settingsService.SetNumberNotation(notation);
        }

        /// <summary>
        /// Index 1 selects ClassicBlack; any other index falls back to ClassicWhite.
        /// </summary>
        private void HandleCursorAppearanceChanged(int optionIndex)
        {
            GameSettingsService settingsService = ResolveSettingsService();
            if (settingsService == null)
            {
                return;
            }

            CursorAppearance appearance = optionIndex == 1
                ? CursorAppearance.ClassicBlack
                : CursorAppearance.ClassicWhite;
            settingsService.SetCursorAppearance(appearance);
        }

        /// <summary>
        /// Ignores indices outside the code list, such as when no languages were loaded.
        /// </summary>
        private void HandleLanguageChanged(int optionIndex)
        {
            if (optionIndex < 0 || optionIndex >= languageOptionCodes.Count)
            {
                return;
            }

            GameSettingsService settingsService = ResolveSettingsService();
            if (settingsService != null)
            {
                settingsService.SetLanguage(languageOptionCodes[optionIndex]);
            }
        }

        /// <summary>
        /// A failure is reported. On success, the message is shown only when activityReady comes
        /// back true; otherwise nothing is shown.
        /// </summary>
        private void ExportSave()
        {
            InternetCafeGameRoot gameRoot = ResolveGameRoot();
            if (gameRoot == null)
            {
                return;
            }

            bool activityReady;
            RuntimeActionResult result = gameRoot.ExportSave(out activityReady);
            if (result.Failed)
            {
                ReportFailure(result.Message);
                return;
            }

            if (activityReady)
            {
                string message = Loc.Get("settings.save.exported");
                if (OperationSucceeded != null)
                {
                    OperationSucceeded(message);
                }

                Debug.Log(message, this);
            }
        }

        /// <summary>
        /// Starts the file pick through the root. The pending flag disables the import button and
        /// blocks reset requests until HandleImportSaveSelected runs.
        /// </summary>
        private void RequestImportSave()
        {
            if (importRequestPending || saveRestartInProgress)
            {
                return;
            }

            InternetCafeGameRoot gameRoot = ResolveGameRoot();
            if (gameRoot == null)
            {
                return;
            }

            SetImportRequestPending(true);
            gameRoot.RequestImportSave(HandleImportSaveSelected);
        }

        /// <summary>
        /// Callback from the root's file request. It may arrive after the panel was disabled or
        /// destroyed, and Unity's null check and isActiveAndEnabled catch both cases.
        /// </summary>
        private void HandleImportSaveSelected(RuntimeActionResult result, SaveImportSelection selection)
        {
            if (this == null || !isActiveAndEnabled)
            {
                return;
            }

            // A restart that started in the meantime takes precedence: the pending flag is cleared
            // and the selection is dropped.
            if (saveRestartInProgress)
            {
                SetImportRequestPending(false);
                return;
            }

            SetImportRequestPending(false);
            if (result.Failed)
            {
                ReportFailure(result.Message);
                return;
            }

            // No file was chosen and there was no error, so there is nothing to confirm or report.
            if (!selection.HasFile)
            {
                return;
            }

            // Kept in a field until the dialog answers; ConfirmImportSave reads it and
            // CancelPendingImport clears it.
            pendingImportSelection = selection;
            ImportedSaveSummary summary = selection.Summary;
            string message = Loc.Format(
                "settings.save.import.summary",
                summary.FileName,
                summary.CafeName,
                summary.SaveVersion);
            // If no dialog can be shown, the selection is dropped at once; TryShowConfirmation has
            // already reported the failure.
            if (!TryShowConfirmation(
                Loc.Get("settings.save.import.title"),
                message,
                Loc.Get("settings.save.import.confirm"),
                ConfirmImportSave,
                CancelPendingImport))
            {
                pendingImportSelection = default(SaveImportSelection);
            }
        }

        /// <summary>
        /// Copies the stored selection and clears the field before anything else, so a second
        /// confirm finds no file and does nothing.
        /// </summary>
        private void ConfirmImportSave()
        {
            if (saveRestartInProgress)
            {
                return;
            }

            SaveImportSelection selection = pendingImportSelection;
            pendingImportSelection = default(SaveImportSelection);
            if (!selection.HasFile)
            {
                return;
            }

            InternetCafeGameRoot gameRoot = ResolveGameRoot();
            if (gameRoot == null)
            {
                return;
            }

            // Disarms any running or finished reset countdown and restores the idle label before
            // the restart begins.
            ResetResetProgressState();
            // The delegate captures the selection, and it is applied only inside RunSaveRestart,
            // after the blackout has been drawn.
            BeginSaveRestart(gameRoot, delegate(InternetCafeGameRoot gameRootForImport)
            {
                return gameRootForImport.ImportSave(selection);
            });
        }

        private void CancelPendingImport()
        {
            pendingImportSelection = default(SaveImportSelection);
        }

        /// <summary>
        /// The import button stays disabled while either a request or a restart is pending.
        /// </summary>
        private void SetImportRequestPending(bool pending)
        {
            importRequestPending = pending;
            if (importSaveButton != null)
            {
                importSaveButton.interactable = !pending && !saveRestartInProgress;
            }
        }

        /// <summary>
        /// Two-stage reset. The first click starts a ten-second countdown, clicks during it are
        /// ignored, and a click after it opens the confirmation dialog. Cancelling the dialog, or
        /// failing to show it, disarms the reset again.
        /// </summary>
        private void RequestResetProgress()
        {
            if (importRequestPending || saveRestartInProgress)
            {
                return;
            }

            InternetCafeGameRoot gameRoot = ResolveGameRoot();
            if (gameRoot == null)
            {
                return;
            }

            if (!resetReady)
            {
                // The countdown can only be seen through this label, so the reset will not arm
                // without it.
                if (resetProgressButtonLabel == null)
                {
                    ReportFailure(Loc.Get("settings.reset_progress.missing_button_label"));
                    return;
                }

                if (resetCountdownCoroutine == null)
                {
                    resetCountdownCoroutine = StartCoroutine(RunResetCountdown());
                }
                return;
            }

            if (!TryShowConfirmation(
                Loc.Get("settings.reset_progress.title"),
                Loc.Get("settings.reset_progress.message"),
                Loc.Get("settings.reset_progress.confirm"),
                ConfirmResetProgress,
                ResetResetProgressState))
            {
                ResetResetProgressState();
            }
        }

        /// <summary>
        /// Checks the busy flags again because the dialog can be answered after another operation
        /// has started. The reset state is cleared before the restart, even when the game root
        /// turns out to be missing.
        /// </summary>
        private void ConfirmResetProgress()
        {
            if (importRequestPending || saveRestartInProgress)
            {
                return;
            }

            ResetResetProgressState();
            InternetCafeGameRoot gameRoot = ResolveGameRoot();
            if (gameRoot == null)
            {
                return;
            }

            BeginSaveRestart(gameRoot, delegate(InternetCafeGameRoot gameRootForReset)
            {
                return gameRootForReset.ResetProgress();
            });
        }

        /// <summary>
        /// Shared restart path for import and reset. It goes ahead only when the active scene can
        /// be reloaded by build index and has a BIOS animator able to show its blackout. Otherwise
        /// the generic failure message is shown and no state changes.
        /// </summary>
        private void BeginSaveRestart(
            InternetCafeGameRoot root,
            Func<InternetCafeGameRoot, RuntimeActionResult> operation)
        {
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded || scene.buildIndex < 0
                || !Application.CanStreamedLevelBeLoaded(scene.buildIndex))
            {
                Debug.LogWarning(
                    "GameSettingsView cannot reload the active scene after applying a save operation.",
                    this);
                // A null message makes ReportFailure show the generic localized failure text,
                // while the specific reason goes to the log.
                ReportFailure(null);
                return;
            }

            BiosBootAnimator biosAnimator = ResolveBiosBootAnimator(scene);
            if (biosAnimator == null || !biosAnimator.TryShowRestartBlackout())
            {
                Debug.LogWarning("GameSettingsView cannot show the BIOS restart blackout.", this);
                ReportFailure(null);
                return;
            }

            // From here the view is busy: the import and reset controls stay disabled until the
            // restart fails or the view is torn down.
            saveRestartInProgress = true;
            pendingSaveRestartBiosAnimator = biosAnimator;
            SetSaveRestartControlsInteractable(false);
            saveRestartCoroutine = StartCoroutine(
                RunSaveRestart(root, scene.buildIndex, biosAnimator, operation));
        }

        /// <summary>
        /// Runs the save operation behind the blackout, then reloads the scene. Every failure,
        /// including exceptions from the operation or the load call, goes through
        /// CompleteSaveRestartFailure, which lifts the blackout and re-enables the controls.
        /// </summary>
        private IEnumerator RunSaveRestart(
            InternetCafeGameRoot root,
            int sceneBuildIndex,
            BiosBootAnimator biosAnimator,
            Func<InternetCafeGameRoot, RuntimeActionResult> operation)
        {
            // Forcing a canvas update and waiting for the end of the frame lets the frame showing
            // the blackout be rendered before the operation runs.
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();

            // The root may have been destroyed during the wait; Unity's null check catches that.
            if (root == null)
            {
                CompleteSaveRestartFailure(biosAnimator, null);
                yield break;
            }

            RuntimeActionResult result;
            try
            {
                result = operation(root);
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    "Failed to apply the save restart operation: " + exception.Message,
                    this);
                CompleteSaveRestartFailure(biosAnimator, null);
                yield break;
            }

            if (result.Failed)
            {
                CompleteSaveRestartFailure(biosAnimator, result.Message);
                yield break;
            }

            AsyncOperation loadOperation;
            try
            {
                // Single mode replaces every loaded scene with a fresh copy of the current one, so
                // all objects, this view included, are recreated.
                loadOperation = SceneManager.LoadSceneAsync(
                    sceneBuildIndex,
                    LoadSceneMode.Single);
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    "Failed to reload the scene after applying the save operation: " + exception.Message,
                    this);
                CompleteSaveRestartFailure(biosAnimator, null);
                yield break;
            }

            if (loadOperation == null)
            {
                Debug.LogError(
                    "SceneManager returned no load operation after applying the save operation.",
                    this);
                CompleteSaveRestartFailure(biosAnimator, null);
                yield break;
            }

            // Once the animator reference is cleared, a teardown during the load no longer
            // restores the blackout, so it stays up until the old scene is gone.
            // saveRestartInProgress is left true so no further action can start.
            pendingSaveRestartBiosAnimator = null;
            saveRestartCoroutine = null;
        }

        /// <summary>
        /// Counts down in real time, so a paused or scaled game clock does not stretch it. Each
        /// frame the label shows the remaining seconds, passed to RegionalFormat.FormatFixed with
        /// precision 2; for example, 3.2 seconds after the click about 6.8 seconds remain. At zero
        /// it arms the reset.
        /// </summary>
        private IEnumerator RunResetCountdown()
        {
            double countdownEndTime = Time.realtimeSinceStartupAsDouble
                + ResetCountdownSeconds;
            while (true)
            {
                double remainingSeconds = countdownEndTime
                    - Time.realtimeSinceStartupAsDouble;
                if (remainingSeconds <= 0d)
                {
                    break;
                }

                SetResetButtonLabel(RegionalFormat.FormatFixed(
                    remainingSeconds,
                    2));
                yield return null;
            }

            // Clearing the handle before setting resetReady tells RequestResetProgress and
            // HandleLocalizationChanged that the countdown is over.
            resetCountdownCoroutine = null;
            resetReady = true;
            SetResetButtonLabel(Loc.Get(ResetReadyLabelKey));
        }

        private void CacheDefaultResetButtonLabel()
        {
            defaultResetButtonLabel = Loc.Get("settings.reset_progress.button_idle");
        }

        /// <summary>
        /// Disarms the reset: stops the countdown if it is running, clears the ready flag and
        /// restores the idle label. It is also the cancel action of the reset dialog.
        /// </summary>
        private void ResetResetProgressState()
        {
            if (resetCountdownCoroutine != null)
            {
                StopCoroutine(resetCountdownCoroutine);
                resetCountdownCoroutine = null;
            }

            resetReady = false;
            SetResetButtonLabel(defaultResetButtonLabel);
        }

        /// <summary>
        /// Undoes BeginSaveRestart after a failed step and reports the message, or the generic text
        /// when the message is null.
        /// </summary>
        private void CompleteSaveRestartFailure(
            BiosBootAnimator biosAnimator,
            string message)
        {
            if (biosAnimator != null)
            {
                biosAnimator.RestoreRestartBlackout();
            }

            pendingSaveRestartBiosAnimator = null;
            saveRestartCoroutine = null;
            saveRestartInProgress = false;
            SetSaveRestartControlsInteractable(true);
            ReportFailure(message);
        }

        /// <summary>
        /// Teardown version of the failure path; it reports nothing. It lifts the blackout only if
        /// the scene load has not yet begun, because RunSaveRestart clears the animator once it
        /// has.
        /// </summary>
        private void CancelPendingSaveRestart()
        {
            if (saveRestartCoroutine != null)
            {
                StopCoroutine(saveRestartCoroutine);
                saveRestartCoroutine = null;
            }

            if (pendingSaveRestartBiosAnimator != null)
            {
                pendingSaveRestartBiosAnimator.RestoreRestartBlackout();
            }

            pendingSaveRestartBiosAnimator = null;
            saveRestartInProgress = false;
            SetSaveRestartControlsInteractable(true);
        }

        /// <summary>
        /// The import button stays disabled while a file request is outstanding, even when the
        /// restart controls are enabled again.
        /// </summary>
        private void SetSaveRestartControlsInteractable(bool interactable)
        {
            if (resetProgressButton != null)
            {
                resetProgressButton.interactable = interactable;
            }

            if (importSaveButton != null)
            {
                importSaveButton.interactable = interactable && !importRequestPending;
            }
        }

        private void SetResetButtonLabel(string value)
        {
            if (resetProgressButtonLabel != null)
            {
                resetProgressButtonLabel.text = value;
            }
        }

        /// <summary>
        /// Shows the dialog through the UI root singleton. If the root is missing or refuses, it
        /// reports a localized failure and returns false so the caller can drop its pending state.
        /// </summary>
        private bool TryShowConfirmation(
            string title,
            string message,
            string confirmLabel,
            Action confirm,
            Action cancel)
        {
            InternetCafeUiRoot uiRoot = InternetCafeUiRoot.Instance;
            if (uiRoot != null && uiRoot.TryShowConfirmation(
                title,
                message,
                confirmLabel,
                confirm,
                cancel))
            {
                return true;
            }

            ReportFailure(Loc.Get("settings.confirmation.unavailable"));
            return false;
        }

        /// <summary>
        /// Replaces any earlier subscription so repeated calls keep one handler. When no game root
        /// exists yet, nothing is subscribed until the next call.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            if (languageChangedSubscription != null)
            {
                languageChangedSubscription.Dispose();
                languageChangedSubscription = null;
            }

            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(
                    _ =>
                    {
                        HandleLocalizationChanged();
                    });
            }
        }

        /// <summary>
        /// Rebuilds the text after a language switch. A running countdown keeps writing its own
        /// number label, so the label is reset only when no countdown is active.
        /// </summary>
        private void HandleLocalizationChanged()
        {
            CacheDefaultResetButtonLabel();
            PopulateDropdowns();
            Refresh();
            if (resetCountdownCoroutine == null)
            {
                SetResetButtonLabel(resetReady ? Loc.Get(ResetReadyLabelKey) : defaultResetButtonLabel);
            }
        }

        /// <summary>
        /// Returns -1 for a null list, a blank code or no match; otherwise the index of the first
        /// match, ignoring case.
        /// </summary>
        private static int FindLanguageOptionIndex(IReadOnlyList<string> languageCodes, string languageCode)
        {
            if (languageCodes == null || string.IsNullOrWhiteSpace(languageCode))
            {
                return -1;
            }

            for (int index = 0; index < languageCodes.Count; index++)
            {
                if (string.Equals(
                    languageCodes[index],
                    languageCode,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Does nothing when already attached to the current instance, so no second handler is
        /// added; a different or missing instance is swapped in.
        /// </summary>
        private void SubscribeToSettingsService()
        {
            GameSettingsService settingsService = ResolveSettingsService();
            if (subscribedSettingsService == settingsService)
            {
                return;
            }

            UnsubscribeFromSettingsService();
            subscribedSettingsService = settingsService;
            if (subscribedSettingsService != null)
            {
                subscribedSettingsService.SettingsChanged += HandleSettingsChanged;
            }
        }

        private void UnsubscribeFromSettingsService()
        {
            if (subscribedSettingsService != null)
            {
                subscribedSettingsService.SettingsChanged -= HandleSettingsChanged;
            }

            subscribedSettingsService = null;
        }

        private void HandleSettingsChanged()
        {
            Refresh();
        }

        /// <summary>
        /// Clears the warning flag whenever the service is found, so a later loss is logged once
        /// more.
        /// </summary>
        private GameSettingsService ResolveSettingsService()
        {
            if (GameSettingsService.HasInstance)
            {
                warnedMissingSettingsService = false;
                return GameSettingsService.Instance;
            }

            if (!warnedMissingSettingsService)
            {
                warnedMissingSettingsService = true;
                Debug.LogWarning("GameSettingsView requires an active GameSettingsService.", this);
            }

            return null;
        }

        /// <summary>
        /// Passes its flag on to ResolveGameRoot; Refresh and PopulateDropdowns pass false, so a
        /// missing root logs nothing there.
        /// </summary>
        private LocalizationService ResolveLocalizationService(bool warnIfMissing)
        {
            InternetCafeGameRoot root = ResolveGameRoot(warnIfMissing);
            return root != null ? root.Localization : null;
        }

        private bool IsLanguageSelectionEnabled()
        {
            InternetCafeGameRoot root = ResolveGameRoot(false);
            return root != null && root.LanguageSelectionEnabled;
        }

        private LocalizationFontConfig ResolveLocalizationFontConfig()
        {
            InternetCafeGameRoot root = ResolveGameRoot(false);
            return root != null ? root.FontConfig : null;
        }

        /// <summary>
        /// Fills in the cursor dropdown and its label when they are not assigned. The label is the
        /// first LocalizedTextView under the dropdown's parent that is not inside the dropdown
        /// itself. It gets the cursor key once and is never searched for again.
        /// </summary>
        private void ResolveCursorControls()
        {
            if (cursorDropdown == null)
            {
                TMP_Dropdown[] dropdowns = GetComponentsInChildren<TMP_Dropdown>(true);
                for (int index = 0; index < dropdowns.Length; index++)
                {
                    TMP_Dropdown candidate = dropdowns[index];
                    if (candidate != languageDropdown && candidate != numberFormatDropdown)
                    {
                        cursorDropdown = candidate;
                        break;
                    }
                }
            }

            if (cursorDropdown == null || cursorLabel != null || cursorDropdown.transform.parent == null)
            {
                return;
            }

            LocalizedTextView[] textViews = cursorDropdown.transform.parent
                .GetComponentsInChildren<LocalizedTextView>(true);
            for (int index = 0; index < textViews.Length; index++)
            {
                LocalizedTextView candidate = textViews[index];
                if (!candidate.transform.IsChildOf(cursorDropdown.transform))
                {
                    cursorLabel = candidate;
                    cursorLabel.SetLocalizationKey(CursorLabelKey);
                    return;
                }
            }
        }

        private void EnableLanguageDropdownRichText()
        {
            if (languageDropdown.captionText != null)
            {
                languageDropdown.captionText.richText = true;
            }

            if (languageDropdown.itemText != null)
            {
                languageDropdown.itemText.richText = true;
            }
        }

        /// <summary>
        /// Registers the font with TextMeshPro's MaterialReferenceManager so the font tag can find
        /// it by name. For a font asset named X, the label becomes
        /// &lt;font="X"&gt;name&lt;/font&gt;.
        /// </summary>
        private static string BuildLanguageOptionLabel(string nativeName, TMP_FontAsset fontAsset)
        {
            if (fontAsset == null)
            {
                return nativeName;
            }

            MaterialReferenceManager.AddFontAsset(fontAsset);
            return "<font=\"" + fontAsset.name + "\">" + nativeName + "</font>";
        }

        /// <summary>
        /// Warns once while the root is missing, and only for callers that ask; finding the root
        /// clears the flag.
        /// </summary>
        private InternetCafeGameRoot ResolveGameRoot(bool warnIfMissing = true)
        {
            if (InternetCafeGameRoot.HasInstance)
            {
                warnedMissingGameRoot = false;
                return InternetCafeGameRoot.Instance;
            }

            if (warnIfMissing && !warnedMissingGameRoot)
            {
                warnedMissingGameRoot = true;
                Debug.LogWarning("GameSettingsView requires an active InternetCafeGameRoot.", this);
            }

            return null;
        }

        /// <summary>
        /// Searches every loaded BiosBootAnimator, inactive ones included, and returns the first
        /// that belongs to the given scene, or null.
        /// </summary>
        private static BiosBootAnimator ResolveBiosBootAnimator(Scene scene)
        {
            BiosBootAnimator[] animators = Resources.FindObjectsOfTypeAll<BiosBootAnimator>();
            for (int index = 0; index < animators.Length; index++)
            {
                BiosBootAnimator candidate = animators[index];
                if (candidate != null && candidate.gameObject.scene == scene)
                {
                    return candidate;
                }
            }

            return null;
        }

        private void ReportResult(RuntimeActionResult result, string successMessage)
        {
            if (result.Failed)
            {
                ReportFailure(result.Message);
                return;
            }

            if (OperationSucceeded != null)
            {
                OperationSucceeded(successMessage);
            }

            Debug.Log(successMessage, this);
        }

        /// <summary>
        /// A blank message becomes the generic localized failure text; listeners get the same text
        /// that is logged as a warning.
        /// </summary>
        private void ReportFailure(string message)
        {
            string displayMessage = string.IsNullOrWhiteSpace(message)
                ? Loc.Get("settings.operation.failed")
                : message;
            if (OperationFailed != null)
            {
                OperationFailed(displayMessage);
            }

            Debug.LogWarning(displayMessage, this);
        }
    }
}
