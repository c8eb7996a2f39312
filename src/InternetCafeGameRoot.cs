using System;
using System.Collections;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class InternetCafeGameRoot : MonoBehaviour
    {
        private const string LegacyDebugCafeName = "Debug Cafe";
        private const string FeedbackOpenedOnExitPlayerPrefsKey = "InternetCafe98.Feedback.OpenedOnExit.v1";
        private const float DeferredSaveDelaySeconds = 1f;
        private const float MinimumDeferredSaveIntervalSeconds = 10f;
        private const float MinimumAutoSaveIntervalSeconds = 30f;
        private const float QuitSaveFlushTimeoutSeconds = 8f;

        internal const string FeedbackFormUrl = "https://feedback.example/form";

        private const bool OpenFeedbackFormOnExitEnabled = false;

        [SerializeField]
        [Tooltip("Creates a fresh UI-independent runtime session during Awake.")]
        private bool initializeOnAwake = true;

        [SerializeField]
        [Tooltip("When enabled, an existing save is loaded during Awake. If no save exists, runtime waits for cafe name entry.")]
        private bool loadSaveOnAwake = true;

        [SerializeField]
        [Tooltip("When enabled, no-save startup waits for the player to enter a cafe name before creating runtime state.")]
        private bool requireCafeNameForNewGame = true;

        [SerializeField]
        [Tooltip("Non-debug fallback cafe name used only when cafe-name entry is not required.")]
        private string startingCafeName = RuntimeDefaults.StartingCafeName;

        [SerializeField]
        [Tooltip("Keeps this runtime root alive when Unity loads another scene.")]
        private bool dontDestroyOnLoad;

        [SerializeField]
        [Tooltip("Automatically saves the initialized runtime at fixed real-time intervals.")]
        private bool autoSaveEnabled = true;

        [SerializeField]
        [Tooltip("Seconds between autosaves while a runtime context is initialized.")]
        private float autoSaveIntervalSeconds = 10f;

        [SerializeField]
        [Tooltip("Save slot key used by ES3 for this runtime root.")]
        private string saveSlotKey = "default";

        [SerializeField]
        [Tooltip("Master switch for player language selection. While disabled, the game always boots in English (a saved non-English preference is ignored and reset) and the settings language dropdown stays locked to English.")]
        private bool languageSelectionEnabled;

        [SerializeField]
        [Tooltip("Single localization font config that owns the TMP base fonts and shared per-language fallback chains.")]
        private LocalizationFontConfig localizationFontConfig;

        [SerializeField]
        [Tooltip("Optional network catalog. If it has a starting network, new games use that network; otherwise runtime falls back to the existing capacity.")]
        private NetworkConnectionCatalog networkConnectionCatalog;

        [SerializeField]
        [Tooltip("Optional prototype balance config used by runtime services for global tuning multipliers.")]
        private BalanceConfig balanceConfig;

        [SerializeField]
        [Tooltip("Optional component catalog used to choose the basic parts installed in the demo Starter PC.")]
        private PcComponentCatalog pcComponentCatalog;

        [SerializeField]
        [Tooltip("Optional market generation config used by runtime market discounts and refresh timing.")]
        private MarketGenerationConfig marketGenerationConfig;

        [SerializeField]
        [Tooltip("Optional data-driven research database used by ResearchService.")]
        private ResearchDatabase researchDatabase;

        [Header("Debug")]
        [SerializeField]
        [Tooltip("Enables F1-F6 runtime debug hotkeys. Disabled by default.")]
        private bool enableDebugHotkeys;

        private readonly GameSaveService saveService = new GameSaveService();
        private readonly GameSaveTransferService saveTransferService = new GameSaveTransferService();
        private readonly RuntimeEventDispatcher applicationEvents = new RuntimeEventDispatcher();
        private readonly System.Collections.Generic.List<System.IDisposable> instantSaveSubscriptions =
            new System.Collections.Generic.List<System.IDisposable>();
        private readonly RuntimeActivityState applicationActivity =
            new RuntimeActivityState(RuntimePlatformCapabilities.Current.RunsGameplayWhenUnfocused);

        private InternetCafeGameContext context;
        private InternetCafeGameContext configuredPlaytimeContext;
        private bool deferredAutosaveNotificationRequested;
        private BackgroundGameplaySaveReceipt pendingAutosaveReceipt;
        private InternetCafeGameContext pendingAutosaveContext;
        private LocalizationFontApplier localizationFontApplier;
        private SteamService steamService;
        private float autoSaveTimerSeconds;
        private float deferredSaveDelayRemainingSeconds;
        private float deferredSaveCooldownRemainingSeconds;
        private bool deferredSaveRequested;
        private bool isWaitingForCafeName;
        private bool hadExistingSaveAtStartup;
        private bool applicationQuitting;
        private bool finalQuitSaveAttempted;
        private bool allowApplicationQuit;
        private Coroutine quitAfterSaveRoutine;

        public static InternetCafeGameRoot Instance { get; private set; }
        public static bool HasInstance => Instance != null;
        public event Action<InternetCafeGameContext> RuntimeInitialized;
        public event Action<InternetCafeGameContext> RuntimeContextChanged;
        public event Action NewGameWaitingForCafeName;
        public RuntimeEventDispatcher ApplicationEvents => applicationEvents;
        public LocalizationService Localization { get; private set; }
        public LocalizationFontConfig FontConfig => localizationFontConfig;
        public bool LanguageSelectionEnabled => languageSelectionEnabled;
        public bool DebugHotkeysEnabled => enableDebugHotkeys;
        public InternetCafeGameContext Context
        {
            get
            {
                if (context == null)
                {
                    Debug.LogWarning("InternetCafeGameRoot context was accessed before initialization.", this);
                }

                return context;
            }
        }
        public bool HasContext => context != null;
        public bool IsRuntimeInitialized => context != null;
        public bool IsWaitingForCafeName => isWaitingForCafeName;
        public bool HadExistingSaveAtStartup => hadExistingSaveAtStartup;
        public bool IsGameplayActive => applicationActivity.IsActive;
        private bool HasPendingSaveOperations =>
            saveService.HasPendingBackgroundWrites || RuntimeEs3Coordinator.HasPendingBackgroundOperations;

        private void Awake()
        {
            if (!TryBecomeInstance())
            {
                return;
            }

            saveService.InitializeBackgroundSaves();
            Application.wantsToQuit += HandleWantsToQuit;
            Localization = LocalizationService.CreateForSaveSlot(applicationEvents, saveSlotKey, saveService);

            // Master switch OFF: always boot in English. A saved non-English
            // preference is ignored and reset.
            if (!languageSelectionEnabled &&
                !string.Equals(Localization.CurrentLanguage, "en", StringComparison.Ordinal))
            {
                Localization.SetLanguage("en");
            }
            if (localizationFontConfig != null)
            {
                localizationFontApplier = new LocalizationFontApplier(
                    localizationFontConfig,
                    applicationEvents,
                    Localization.CurrentLanguage);
            }
            else
            {
                Debug.LogWarning("InternetCafeGameRoot has no LocalizationFontConfig. Language-specific font fallbacks are disabled.", this);
            }

            if (dontDestroyOnLoad)
            {
                DontDestroyOnLoad(gameObject);
            }

            steamService = SteamService.Create(this);
            if (initializeOnAwake)
            {
                InitializeOnAwake();
            }
        }

        private void OnDestroy()
        {
            Application.wantsToQuit -= HandleWantsToQuit;
            steamService?.Dispose();
            steamService = null;
            ClearInstantSaveSubscriptions();
            localizationFontApplier?.Dispose();
            localizationFontApplier = null;
            if (Instance == this)
            {
                applicationEvents.Clear();
                Instance = null;
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            TickPlaytime();
            if (applicationActivity.SetFocus(hasFocus))
            {
                SaveForLifecycleTransition("application backgrounding");
            }
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            TickPlaytime();
            if (applicationActivity.SetPaused(pauseStatus))
            {
                SaveForLifecycleTransition("application backgrounding");
            }
        }

        private void OnApplicationQuit()
        {
            if (!RuntimePlatformCapabilities.Current.SupportsApplicationQuit || applicationQuitting)
            {
                return;
            }

            applicationQuitting = true;
            if (!finalQuitSaveAttempted)
            {
                SaveForLifecycleTransition("application quit");
            }
            OpenFeedbackFormOnceOnExit();
        }

        private bool HandleWantsToQuit()
        {
            if (!RuntimePlatformCapabilities.Current.SupportsApplicationQuit ||
                applicationQuitting || allowApplicationQuit)
            {
                return true;
            }

            if (context != null && !finalQuitSaveAttempted)
            {
                RuntimeActionResult saveResult = SaveBeforeQuit();
                if (saveResult.Failed)
                {
                    // Never hold shutdown on an unrecoverable write.
                    Debug.LogWarning($"Quit is continuing without a queued final save: {saveResult.Message}", this);
                }
            }

            if (!HasPendingSaveOperations)
            {
                return true;
            }

            if (quitAfterSaveRoutine == null)
            {
                quitAfterSaveRoutine = StartCoroutine(WaitForFinalSaveThenQuit());
            }
            return false;
        }

        private IEnumerator WaitForFinalSaveThenQuit()
        {
            float deadline = Time.realtimeSinceStartup + QuitSaveFlushTimeoutSeconds;
            while (HasPendingSaveOperations && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            if (HasPendingSaveOperations)
            {
                Debug.LogWarning("Final save did not finish before the quit deadline. Quit is continuing; the previous validated generation remains available.", this);
            }

            TickBackgroundSaveCompletion();
            allowApplicationQuit = true;
            quitAfterSaveRoutine = null;
            Application.Quit();
        }

        private static void OpenFeedbackFormOnceOnExit()
        {
            if (!OpenFeedbackFormOnExitEnabled)
            {
                return;
            }
        }

        private void Update()
        {
            TickPlaytime();
            HandleDebugHotkeys();
            TickBackgroundSaveCompletion();

            if (context != null && IsGameplayActive)
            {
                if (applicationActivity.ConsumeResumedFrame())
                {
                    return;
                }

                context.Clock.Tick(Time.deltaTime);
                context.Research.TickResearch(Time.deltaTime);
                context.PacketStorm.Tick(Time.deltaTime);
                context.Customers.Tick(Time.deltaTime);
                context.Canteen.Tick(Time.deltaTime);
                context.Franchise.Tick(Time.deltaTime);
                context.FranchiseWorld.Tick(Time.deltaTime);
                context.Defrag.Tick(Time.deltaTime);
                context.AutoBuilder.Tick(Time.deltaTime);
                context.PrizeIncome.Tick(Time.deltaTime);
                context.CafeLog?.Tick(Time.deltaTime);
                context.IncomeBalanceDebug.Tick(Time.deltaTime);
                TickAutoSave(Time.deltaTime);
            }

            TickDeferredSave(Time.unscaledDeltaTime);
        }

        private void HandleDebugHotkeys()
        {
            if (!enableDebugHotkeys || context == null)
            {
                return;
            }

            if (WasFunctionKeyPressed(1))
            {
                LogDebugHotkeyResult("F1 +10K USD", context.Wallet.CreditForDebug(new InternetCafeIdle.Numbers.BigDouble(10000d)));
            }
            else if (WasFunctionKeyPressed(2))
            {
                LogDebugHotkeyResult("F2 +100K USD", context.Wallet.CreditForDebug(new InternetCafeIdle.Numbers.BigDouble(100000d)));
            }
            else if (WasFunctionKeyPressed(3))
            {
                LogDebugHotkeyResult("F3 +1M USD", context.Wallet.CreditForDebug(new InternetCafeIdle.Numbers.BigDouble(1000000d)));
            }
            else if (WasFunctionKeyPressed(4))
            {
                LogDebugHotkeyResult("F4 Unlock Demo PC Store", context.Research.UnlockPcStoreForDebug());
            }
            else if (WasFunctionKeyPressed(5))
            {
                LogDebugHotkeyResult("F5 Complete All Research", context.Research.CompleteAllResearchForDebug());
            }
            else if (WasFunctionKeyPressed(6))
            {
                LogDebugHotkeyResult("F6 Complete Tutorial", context.CompleteIntroTutorialForDebug());
            }
            else if (WasFunctionKeyPressed(7))
            {
                LogDebugHotkeyResult("F7 Unlock Defrag", context.Defrag.UnlockForDebug());
            }
            else if (WasFunctionKeyPressed(8))
            {
                LogDebugHotkeyResult("F8 Defrag Automation Stage", context.Defrag.CycleAutomationStageForDebug());
            }
            else if (WasFunctionKeyPressed(9))
            {
                context.AutoBuilder.UnlockForDebug();
                LogDebugHotkeyResult("F9 Unlock Auto Builder", RuntimeActionResult.Success());
            }
        }

        private static bool WasFunctionKeyPressed(int functionKey)
        {
#if ENABLE_INPUT_SYSTEM
            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null)
            {
                bool pressed = functionKey switch
                {
                    1 => keyboard.f1Key.wasPressedThisFrame,
                    2 => keyboard.f2Key.wasPressedThisFrame,
                    3 => keyboard.f3Key.wasPressedThisFrame,
                    4 => keyboard.f4Key.wasPressedThisFrame,
                    5 => keyboard.f5Key.wasPressedThisFrame,
                    6 => keyboard.f6Key.wasPressedThisFrame,
                    7 => keyboard.f7Key.wasPressedThisFrame,
                    8 => keyboard.f8Key.wasPressedThisFrame,
                    9 => keyboard.f9Key.wasPressedThisFrame,
                    _ => false
                };

                if (pressed)
                {
                    return true;
                }
            }
#endif
#if ENABLE_LEGACY_INPUT_MANAGER
            return functionKey switch
            {
                1 => Input.GetKeyDown(KeyCode.F1),
                2 => Input.GetKeyDown(KeyCode.F2),
                3 => Input.GetKeyDown(KeyCode.F3),
                4 => Input.GetKeyDown(KeyCode.F4),
                5 => Input.GetKeyDown(KeyCode.F5),
                6 => Input.GetKeyDown(KeyCode.F6),
                7 => Input.GetKeyDown(KeyCode.F7),
                8 => Input.GetKeyDown(KeyCode.F8),
                9 => Input.GetKeyDown(KeyCode.F9),
                _ => false
            };
#else
            return false;
#endif
        }

        private void LogDebugHotkeyResult(string actionName, RuntimeActionResult result)
        {
            if (result.Succeeded)
            {
                Debug.Log($"{actionName} succeeded.", this);
                return;
            }

            Debug.LogWarning($"{actionName} failed: {result.FailureReason} {result.Message}", this);
        }

        private void TickPlaytime()
        {
            if (context != null)
            {
                context.Playtime?.Tick(Time.realtimeSinceStartupAsDouble);
            }
        }

        private void SaveForLifecycleTransition(string reason)
        {
            if (context == null)
            {
                return;
            }

            RuntimeActionResult saveResult = SaveNow();
            if (saveResult.Failed)
            {
                Debug.LogWarning($"Failed to save InternetCafeIdle during {reason}: {saveResult.Message}", this);
            }
        }

        /// <summary>
        /// Creates a fresh runtime session with the given cafe name after validating it.
        /// </summary>
        public RuntimeActionResult InitializeNewGame(string cafeName)
        {
            string normalizedName = (cafeName ?? string.Empty).Trim();
            RuntimeActionResult validationResult = ValidateCafeName(normalizedName);
            if (validationResult.Failed)
            {
                return validationResult;
            }

            saveService.CancelPendingBackgroundWrites(saveSlotKey);
            context = InternetCafeGameContext.CreateNewGame(normalizedName, networkConnectionCatalog);
            ConfigureFreshContextBeforeStart();
            RuntimeActionResult startResult = context.Runtime.StartGame();
            ConfigureContextAfterCreateOrLoad();
            PublishRuntimeInitialized();

            return startResult;
        }

        /// <summary>
        /// Creates a fresh session from the no-save Enter-to-start form and persists it immediately.
        /// </summary>
        public RuntimeActionResult StartNewGameWithCafeName(string cafeName)
        {
            string normalizedName = (cafeName ?? string.Empty).Trim();
            RuntimeActionResult validationResult = ValidateCafeName(normalizedName);
            if (validationResult.Failed)
            {
                return validationResult;
            }

            RuntimeActionResult startResult = InitializeNewGame(normalizedName);
            if (startResult.Failed)
            {
                return startResult;
            }

            RuntimeActionResult saveResult = SaveNow();
            if (saveResult.Failed)
            {
                Debug.LogWarning($"Started new InternetCafeIdle runtime but initial save failed: {saveResult.Message}", this);
            }

            return startResult;
        }

        /// <summary>
        /// Queues a background save of the current runtime state.
        /// </summary>
        public RuntimeActionResult SaveNow() => SaveNow(false);

        private RuntimeActionResult SaveNow(bool notifyAutosave)
        {
            if (context == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.RuntimeNotStarted, Loc.Get("settings.save.runtime_not_initialized"));
            }

            ClearDeferredSaveRequest();
            try
            {
                TickPlaytime();
                RuntimeSaveData snapshot = RuntimeSaveDataConverter.Capture(context);
                BackgroundGameplaySaveReceipt receipt = notifyAutosave ? new BackgroundGameplaySaveReceipt() : null;
                saveService.QueueSaveData(saveSlotKey, snapshot, Localization?.CurrentLanguage, receipt);
                if (receipt != null)
                {
                    pendingAutosaveReceipt = receipt;
                    pendingAutosaveContext = context;
                }
                autoSaveTimerSeconds = 0f;
                return RuntimeActionResult.Success();
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to save InternetCafeIdle runtime: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, exception.Message);
            }
            finally
            {
                deferredSaveCooldownRemainingSeconds = MinimumDeferredSaveIntervalSeconds;
            }
        }

        private void TickBackgroundSaveCompletion()
        {
            if (pendingAutosaveReceipt != null && (pendingAutosaveReceipt.IsCompleted || pendingAutosaveContext != context))
            {
                if (pendingAutosaveReceipt.Succeeded && pendingAutosaveContext == context)
                {
                    context?.CafeLog?.RecordAutosaveCompleted();
                }
                pendingAutosaveReceipt = null;
                pendingAutosaveContext = null;
            }

            if (saveService.TryConsumeBackgroundSaveFailure(out Exception saveFailure))
            {
                Debug.LogError($"Failed to persist InternetCafeIdle runtime in the background: {saveFailure.Message}", this);
            }
            if (RuntimeEs3Coordinator.TryConsumeBackgroundFailure(out Exception fileFailure))
            {
                Debug.LogError($"The global ES3 background queue failed: {fileFailure.Message}", this);
            }
        }

        /// <summary>
        /// Coalesces repeated screen-action/time-transition saves into one deferred save.
        /// </summary>
        public RuntimeActionResult RequestSave()
        {
            if (context == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.RuntimeNotStarted, Loc.Get("settings.save.runtime_not_initialized"));
            }

            if (!deferredSaveRequested)
            {
                deferredSaveRequested = true;
                deferredSaveDelayRemainingSeconds = DeferredSaveDelaySeconds;
            }

            return RuntimeActionResult.Success();
        }

        public RuntimeActionResult SaveBeforeQuit()
        {
            finalQuitSaveAttempted = true;
            return SaveNow();
        }

        /// <summary>
        /// Exports the current save from a user-facing system-save dialog.
        /// </summary>
        public RuntimeActionResult ExportSave() => ExportSave(out _);

        /// <summary>
        /// Exports through the platform dialog and reports whether the player wrote a file.
        /// A cancelled dialog is deliberately distinct from a failed export.
        /// </summary>
        public RuntimeActionResult ExportSave(out bool exported)
        {
            exported = false;
            if (context == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.RuntimeNotStarted, Loc.Get("settings.save.runtime_not_initialized"));
            }

            if (!saveTransferService.IsExportSupported)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, Loc.Get("settings.save.export.windows_only"));
            }

            RuntimeActionResult saveResult = SaveNow();
            if (saveResult.Failed)
            {
                return saveResult;
            }

            try
            {
                byte[] saveBytes = saveService.ExportToBytes(context);
                if (!saveTransferService.TryExport(context.State.CafeName, saveBytes,
                    out exported, out string exportError))
                {
                    if (!string.IsNullOrWhiteSpace(exportError))
                    {
                        Debug.LogWarning($"Save export failed: {exportError}", this);
                    }
                    bool browserExport = RuntimePlatformCapabilities.Current.IsWebPlayer;
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.SaveUnavailable,
                        Loc.Get(browserExport ? "settings.save.export.browser_failed" : "settings.save.export.failed"));
                }

                return RuntimeActionResult.Success();
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to export InternetCafeIdle save: {exception.Message}", this);
                bool browserExport = RuntimePlatformCapabilities.Current.IsWebPlayer;
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.SaveUnavailable,
                    Loc.Get(browserExport ? "settings.save.export.browser_failed" : "settings.save.export.failed"));
            }
        }

        /// <summary>
        /// Exports the current save to a selected restricted file path.
        /// </summary>
        public RuntimeActionResult ExportSave(string destinationFilePath)
        {
            if (context == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.RuntimeNotStarted, Loc.Get("settings.save.runtime_not_initialized"));
            }

            if (RuntimePlatformCapabilities.Current.IsWebPlayer)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, Loc.Get("settings.save.export.windows_only"));
            }

            try
            {
                TickPlaytime();
                saveService.Export(context, destinationFilePath);
                return RuntimeActionResult.Success();
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to export InternetCafeIdle save: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.export.failed"));
            }
        }

        /// <summary>
        /// Picks, decodes, and validates a save file without committing it.
        /// </summary>
        public RuntimeActionResult TrySelectImportSave(out ImportedSaveSummary summary)
        {
            summary = default;
            if (!saveTransferService.IsNativeFileDialogSupported)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, Loc.Get("settings.save.import.windows_only"));
            }

            if (!saveTransferService.TrySelectImportSource(out string sourceFilePath))
            {
                // A cancelled file picker is a successful no-op for the caller.
                return RuntimeActionResult.Success();
            }

            return ValidateImportSave(sourceFilePath, out summary);
        }

        internal void RequestImportSave(Action<RuntimeActionResult, SaveImportSelection> completed)
        {
            if (completed == null)
            {
                throw new ArgumentNullException(nameof(completed));
            }

            if (!saveTransferService.IsImportSupported)
            {
                completed(RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, Loc.Get("settings.save.import.windows_only")), default);
                return;
            }

            saveTransferService.RequestImport(result =>
            {
                if (result.Status == SaveFileSelectionStatus.Failed && !string.IsNullOrWhiteSpace(result.ErrorMessage))
                {
                    Debug.LogWarning($"Save import selection failed: {result.ErrorMessage}", this);
                }

                switch (result.Status)
                {
                    case SaveFileSelectionStatus.Canceled:
                        completed(RuntimeActionResult.Success(), default);
                        break;
                    case SaveFileSelectionStatus.TooLarge:
                        completed(RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.import.too_large")), default);
                        break;
                    case SaveFileSelectionStatus.Busy:
                        completed(RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, Loc.Get("settings.save.import.browser_busy")), default);
                        break;
                    case SaveFileSelectionStatus.Failed:
                        completed(RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.import.browser_failed")), default);
                        break;
                    default:
                        RuntimeActionResult validation = ValidateImportSave(result.Bytes, result.FileName, out ImportedSaveSummary summary);
                        completed(validation, validation.Succeeded
                            ? new SaveImportSelection(result.FileName, result.Bytes, summary)
                            : default);
                        break;
                }
            });
        }

        /// <summary>
        /// Validates a restricted-path source save without committing it.
        /// </summary>
        public RuntimeActionResult ValidateImportSave(string sourceFilePath, out ImportedSaveSummary summary)
        {
            summary = default;
            if (RuntimePlatformCapabilities.Current.IsWebPlayer)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, Loc.Get("settings.save.import.windows_only"));
            }

            RuntimeActionResult result = saveService.TryPrepareImport(
                sourceFilePath,
                out RuntimeSaveData saveData,
                out var candidateContext);
            if (result.Failed)
            {
                return result;
            }

            try
            {
                ConfigureContextDependencies(candidateContext);
                summary = new ImportedSaveSummary(sourceFilePath, saveData.cafeName, saveData.saveVersion);
                return RuntimeActionResult.Success();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Failed to validate imported save: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.import.browser_failed"));
            }
        }

        /// <summary>
        /// Validates selected save bytes without committing them.
        /// </summary>
        public RuntimeActionResult ValidateImportSave(byte[] sourceBytes, string sourceFileName, out ImportedSaveSummary summary)
        {
            summary = default;
            RuntimeActionResult result = saveService.TryPrepareImport(
                sourceBytes,
                out RuntimeSaveData saveData,
                out var candidateContext);
            if (result.Failed)
            {
                return result;
            }

            try
            {
                ConfigureContextDependencies(candidateContext);
                summary = new ImportedSaveSummary(sourceFileName, saveData.cafeName, saveData.saveVersion);
                return RuntimeActionResult.Success();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Failed to validate imported save bytes: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.import.browser_failed"));
            }
        }

        /// <summary>
        /// Validates an imported save file and replaces the current runtime session after success.
        /// </summary>
        public RuntimeActionResult ImportSave(string sourceFilePath)
        {
            var platformFeatures = RuntimePlatformCapabilities.Current;
            if (platformFeatures.IsWebPlayer)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, Loc.Get("settings.save.import.windows_only"));
            }
            RuntimeActionResult result = saveService.TryPrepareImport(
                sourceFilePath, out _, out var candidateContext);
            return result.Failed ? result : CommitImportedContext(candidateContext);
        }

        internal RuntimeActionResult ImportSave(SaveImportSelection selection)
        {
            if (!selection.HasFile)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.import.browser_failed"));
            }

            RuntimeActionResult result = saveService.TryPrepareImport(
                selection.Bytes, out _, out var candidateContext);
            return result.Failed ? result : CommitImportedContext(candidateContext);
        }

        private RuntimeActionResult CommitImportedContext(InternetCafeGameContext candidateContext)
        {
            InternetCafeGameContext previousContext = context;
            bool wasWaitingForCafeName = isWaitingForCafeName;
            bool previousSaveExists;
            RuntimeSaveData previousSave;
            try
            {
                if (previousContext != null)
                {
                    previousContext.Playtime?.Tick(Time.realtimeSinceStartupAsDouble);
                    previousSave = RuntimeSaveDataConverter.Capture(previousContext);
                    previousSaveExists = true;
                }
                else
                {
                    previousSaveExists = saveService.TryLoadData(saveSlotKey, out previousSave);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Failed to preserve the current save before import: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.import.browser_failed"));
            }

            try
            {
                ConfigureContextDependencies(candidateContext);
                saveService.ReplaceSave(saveSlotKey, candidateContext, Localization?.CurrentLanguage);
                context = candidateContext;
                ConfigureContextAfterCreateOrLoad();
                PublishRuntimeInitialized();
                return RuntimeActionResult.Success();
            }
            catch (Exception exception)
            {
                context = previousContext;
                configuredPlaytimeContext = previousContext;
                isWaitingForCafeName = wasWaitingForCafeName;
                try
                {
                    if (previousSaveExists && previousSave != null)
                    {
                        saveService.SaveData(saveSlotKey, previousSave);
                    }
                    else
                    {
                        saveService.DeleteGameplaySave(saveSlotKey);
                    }
                    ConfigureContextAfterCreateOrLoad();
                }
                catch (Exception rollbackException)
                {
                    Debug.LogError($"Failed to restore the previous save after an import error: {rollbackException.Message}", this);
                }
                Debug.LogError($"Failed to import InternetCafeIdle save: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.import.browser_failed"));
            }
        }

        /// <summary>
        /// Deletes the persisted selected-format save and returns to cafe-name entry.
        /// </summary>
        public RuntimeActionResult ResetProgress()
        {
            try
            {
                saveService.DeleteGameplaySave(saveSlotKey);
                EnterWaitingForCafeName();
                return RuntimeActionResult.Success();
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to reset InternetCafeIdle progress: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, exception.Message);
            }
        }

        /// <summary>
        /// Explicit entry point for UI code that wants to load or start without changing component flags.
        /// </summary>
        public RuntimeActionResult LoadOrCreateNewGame()
        {
            try
            {
                if (HasExistingSave())
                {
                    return LoadExistingGame();
                }

                if (requireCafeNameForNewGame)
                {
                    EnterWaitingForCafeName();
                    return RuntimeActionResult.Failure(RuntimeFailureReason.InvalidCafeName, Loc.Get("settings.save.cafe_name_required"));
                }

                return InitializeNewGame(GetFallbackStartingCafeName());
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to load InternetCafeIdle runtime: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, exception.Message);
            }
        }

        public bool HasExistingSave()
        {
            try
            {
                return saveService.HasExistingSave(saveSlotKey);
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to check InternetCafeIdle save: {exception.Message}", this);
                return false;
            }
        }

        /// <summary>
        /// Deletes the selected cafe-owned save for debug-driven fresh-run setup.
        /// </summary>
        public void DeleteSaveForDebug()
        {
            saveService.DeleteSaveForDebug(saveSlotKey);
        }

        [ContextMenu("Set Network: 56.6k Dial-Up")]
        public void SetNetwork566DialUpForDebug()
        {
            if (context == null || context.Network == null)
            {
                Debug.LogWarning("Cannot set network because runtime context is not initialized.", this);
                return;
            }

            context.Network.SetCatalog(networkConnectionCatalog, false);
            RuntimeActionResult result = context.Network.TrySetCurrentNetworkById("dialup_56_6");
            if (result.Failed)
            {
                Debug.LogWarning($"Set Network: 56.6k Dial-Up failed: {result.FailureReason} {result.Message}", this);
                return;
            }

            PrintNetworkSnapshot();
        }

        [ContextMenu("Print Network Snapshot")]
        public void PrintNetworkSnapshot()
        {
            if (context == null || context.Network == null)
            {
                Debug.LogWarning("Cannot print network snapshot because runtime context is not initialized.", this);
                return;
            }

            NetworkConnectionDefinition currentNetwork = context.Network.CurrentNetwork;
            string networkName = currentNetwork != null ? currentNetwork.DisplayName : "(fallback)";
            string gateway = currentNetwork != null ? currentNetwork.GatewayName : "(none)";
            Debug.Log(
                $"Network: {networkName} | Gateway: {gateway} | Capacity: {context.Network.GetNetworkCapacity()} | " +
                $"Visible slots: {context.Network.GetVisiblePcSlotCount()} | Ping: {context.Network.GetMedianPingMs()}ms | Quality: {context.Network.GetLineQualityPercent()}% | " +
                $"Customer interval x{context.Network.GetCustomerIntervalMultiplier():0.00} | " +
                $"Session x{context.Network.GetCustomerSessionDurationMultiplier():0.00} | " +
                $"Customer income x{context.Network.GetCustomerIncomeMultiplier():0.00}",
                this);
        }

        /// <summary>
        /// Centralized convenience accessor for scene-level systems once the game root is alive.
        /// </summary>
        public static bool TryGetContext(out InternetCafeGameContext currentContext)
        {
            currentContext = null;
            if (Instance == null)
            {
                Debug.LogWarning("InternetCafeGameRoot.Instance is not available.");
                return false;
            }

            if (Instance.context == null)
            {
                Debug.LogWarning("InternetCafeGameRoot exists but has no initialized context.", Instance);
                return false;
            }

            currentContext = Instance.context;
            return true;
        }

        private void InitializeOnAwake()
        {
            bool saveExists = HasExistingSave();
            hadExistingSaveAtStartup = saveExists;

            if (loadSaveOnAwake)
            {
                if (saveExists)
                {
                    LoadExistingGame();
                }
                else if (requireCafeNameForNewGame)
                {
                    EnterWaitingForCafeName();
                }
                else
                {
                    InitializeNewGame(GetFallbackStartingCafeName());
                }

                return;
            }

            if (saveExists)
            {
                return;
            }

            if (requireCafeNameForNewGame)
            {
                EnterWaitingForCafeName();
            }
            else
            {
                InitializeNewGame(GetFallbackStartingCafeName());
            }
        }

        private RuntimeActionResult LoadExistingGame()
        {
            try
            {
                // Manual load also wins over any stale asynchronous autosave.
                saveService.CancelPendingBackgroundWrites(saveSlotKey);

                if (!saveService.TryLoad(saveSlotKey, out context))
                {
                    return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, Loc.Get("settings.save.save_file_unavailable"));
                }

                ConfigureContextAfterCreateOrLoad();
                if (context.State.DemoCarryoverConvertedOnRestore)
                {
                    // Persist the conversion applied while restoring an older save.
                    RequestSave();
                }
                PublishRuntimeInitialized();
                return RuntimeActionResult.Success();
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to load InternetCafeIdle runtime: {exception.Message}", this);
                return RuntimeActionResult.Failure(RuntimeFailureReason.SaveUnavailable, exception.Message);
            }
        }

        private static RuntimeActionResult ValidateCafeName(string cafeName)
        {
            if (!CafeNameValidator.IsValid(cafeName, out string failureMessage))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.InvalidCafeName, failureMessage);
            }

            return RuntimeActionResult.Success();
        }

        private string GetFallbackStartingCafeName()
        {
            string configuredName = startingCafeName != null ? startingCafeName.Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(configuredName) ||
                string.Equals(configuredName, LegacyDebugCafeName, StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeDefaults.StartingCafeName;
            }

            return configuredName;
        }

        private void ConfigureFreshContextBeforeStart()
        {
            if (context == null)
            {
                return;
            }

            context.SetStarterComponentCatalog(pcComponentCatalog);
            context.SetBalanceConfig(balanceConfig);
            context.Market.SetGenerationConfig(marketGenerationConfig);
            context.Research.SetDatabase(researchDatabase);
            context.Intro.ApplyFreshSaveDefaults();
        }

        private void EnterWaitingForCafeName()
        {
            context = null;
            configuredPlaytimeContext = null;
            ClearInstantSaveSubscriptions();
            ClearDeferredSaveRequest();
            autoSaveTimerSeconds = 0f;
            isWaitingForCafeName = true;
            NewGameWaitingForCafeName?.Invoke();
        }

        private void PublishRuntimeInitialized()
        {
            isWaitingForCafeName = false;
            RuntimeInitialized?.Invoke(context);
            RuntimeContextChanged?.Invoke(context);
        }

        private void TickAutoSave(float deltaTime)
        {
            if (!autoSaveEnabled || autoSaveIntervalSeconds <= 0f)
            {
                return;
            }

            autoSaveTimerSeconds += deltaTime;
            float effectiveAutoSaveInterval = Mathf.Max(autoSaveIntervalSeconds, MinimumAutoSaveIntervalSeconds);
            if (autoSaveTimerSeconds >= effectiveAutoSaveInterval)
            {
                autoSaveTimerSeconds = 0f;
                if (RequestSave().Succeeded)
                {
                    deferredAutosaveNotificationRequested = true;
                }
            }
        }

        private void TickDeferredSave(float unscaledDeltaTime)
        {
            float saveTickDeltaTime = Mathf.Max(0f, unscaledDeltaTime);
            deferredSaveCooldownRemainingSeconds = Mathf.Max(0f, deferredSaveCooldownRemainingSeconds - saveTickDeltaTime);
            if (!deferredSaveRequested || context == null)
            {
                return;
            }

            deferredSaveDelayRemainingSeconds -= saveTickDeltaTime;
            if (deferredSaveDelayRemainingSeconds > 0f || deferredSaveCooldownRemainingSeconds > 0f)
            {
                return;
            }

            deferredSaveRequested = false;
            deferredSaveDelayRemainingSeconds = 0f;
            SaveNow(deferredAutosaveNotificationRequested);
        }

        private void ClearDeferredSaveRequest()
        {
            deferredAutosaveNotificationRequested = false;
            deferredSaveRequested = false;
            deferredSaveDelayRemainingSeconds = 0f;
            deferredSaveCooldownRemainingSeconds = 0f;
        }

        private void ConfigureContextDependencies(InternetCafeGameContext targetContext)
        {
            if (targetContext == null)
            {
                return;
            }

            if (targetContext.Network != null)
            {
                targetContext.Network.SetCatalog(networkConnectionCatalog, false);
            }

            targetContext.SetStarterComponentCatalog(pcComponentCatalog);
            targetContext.SetBalanceConfig(balanceConfig);
            targetContext.Market.SetGenerationConfig(marketGenerationConfig);
            targetContext.Research.SetDatabase(researchDatabase);
            targetContext.Pcs.ApplyBuildQualityFloorToExistingPcs();
        }

        private void ConfigureContextAfterCreateOrLoad()
        {
            ClearInstantSaveSubscriptions();
            ClearDeferredSaveRequest();
            autoSaveTimerSeconds = 0f;
            if (context == null)
            {
                return;
            }

            ConfigureContextDependencies(context);
            if (!ReferenceEquals(configuredPlaytimeContext, context))
            {
                context.Playtime?.BeginSession(Time.realtimeSinceStartupAsDouble);
                configuredPlaytimeContext = context;
            }

            instantSaveSubscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<BuildPcInstalled>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<BuildPcReplaced>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<BuildTemplateChanged>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<CurrentNetworkChanged>(changed =>
            {
                if (changed.PreviousNetwork != changed.CurrentNetwork)
                {
                    RequestSave();
                }
            }));
            instantSaveSubscriptions.Add(context.Events.Subscribe<ResearcherHired>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<ResearchPanelRevealed>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<ResearchSignalFound>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<ResearchStarted>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<ResearchDiscovered>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<ResearchCompleted>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<ResearchChoiceSelected>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<ResearchEffectsChanged>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<IntroProgressionChanged>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<MarketRefreshChargesChanged>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<MarketOffersRefreshed>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<DemoCompletionMilestoneReached>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<DemoCompletionMilestoneAcknowledged>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<BombdusterGameWon>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<SyveTraRewardPaid>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<LicenceGamePrizePaid>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<SolitaireGameWon>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<DefragUnlockedForDebug>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<DefragUpgradePurchased>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<DefragDriveCleaned>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<DefragFileRecovered>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<AutoBuilderChanged>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<AutoBuilderJobStarted>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<AutoBuilderJobFinished>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<LicencePurchased>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<CanteenMachinePurchased>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<CanteenProductPurchased>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<CanteenSlotChanged>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<FranchiseBranchOpened>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<FranchiseBranchUpgraded>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<FranchiseWorldPurchased>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<FranchiseWorldDirectorFix>(_ => RequestSave()));
            instantSaveSubscriptions.Add(context.Events.Subscribe<FranchiseWorldCallAnswered>(OnFranchiseWorldCallAnswered));
            instantSaveSubscriptions.Add(context.Events.Subscribe<AchievementUnlocked>(_ => RequestSave()));
            context.DemoCompletion.Reevaluate();
        }

        private void OnFranchiseWorldCallAnswered(FranchiseWorldCallAnswered e)
        {
            // Auto-answered calls do not request a save on their own.
            if (!e.AutoAnswered)
            {
                RequestSave();
            }
        }

        private void ClearInstantSaveSubscriptions()
        {
            for (int i = 0; i < instantSaveSubscriptions.Count; i++)
            {
                instantSaveSubscriptions[i]?.Dispose();
            }

            instantSaveSubscriptions.Clear();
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

            Debug.LogWarning("Duplicate InternetCafeGameRoot detected. Disabling this root; keep only one active root in the scene.", this);
            enabled = false;
            return false;
        }
    }
}
