/*
 * Drives a simulated BIOS power-on screen. It collects the TextMeshPro lines under this object and
 * hides them, then reveals them one by one with typing, dot-run, memory-count and blinking-cursor
 * effects, and can fade in a logo alongside. At the end it fades the window out while blending the
 * CRT renderer intensity back toward the player's setting. Play or OnEnable starts a gate
 * coroutine that waits for the scene and splash screen before PlayBootRoutine runs, while
 * PlayImmediately skips that gate. Line timing spreads per-line weights across a timeline, either
 * evenly in seconds or, when the named boot clip is assigned, over fixed audio segments on an
 * absolute clock. A separate watcher shows a localized skip hint and on input jumps to
 * FadeOutAndFinishBoot, and cached texts, colors and alphas let OnDisable undo an interrupted run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using InternetCafeIdle;
using InternetCafeIdle.Rendering;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// The very low execution order makes OnEnable, and with it Play, PrepareBootForPlay and the static
/// activeBoot assignment, run before components that use the default order. That lets them see
/// IsBootActive as true in the same frame.
/// </summary>
[DefaultExecutionOrder(-1000)]
public sealed class BiosBootAnimator : MonoBehaviour
{
    /// <summary>
    /// The synced profile and the clip-length timeline only apply when bootStartClip has this name,
    /// compared case-insensitively. A clip with any other name falls back to Total Duration with
    /// even pacing.
    /// </summary>
    private const string SyncedBootAudioClipName = "SFX_System_BiosBoot_02";
    /// <summary>
    /// Synced text may never end later than this. It also matches where the last
    /// BootAudioSyncSegments entry ends, so MapAudioSyncWorkToTime never has to place text past the
    /// segment table.
    /// </summary>
    private const float SyncedBootFinalTailStartSeconds = 15f;
    /// <summary>
    /// Floor for the synced finish hold. GetAudioSyncTextEndSeconds also keeps text ending at least
    /// this long before the timeline ends when the clip is shorter than the tail start plus this
    /// value.
    /// </summary>
    private const float MinimumSyncedFinalHoldSeconds = 0.55f;
    /// <summary>
    /// The boot-start ending event fires this many seconds before the boot clip ends. A 16 s clip
    /// fires it after 6 s, and a clip of 10 s or less fires it at once.
    /// </summary>
    private const float BootStartClipEndingLeadSeconds = 10f;
    /// <summary>
    /// Delay before the startup music starts, capped to the finish clip's length by
    /// PlayFinishSound.
    /// </summary>
    private const float StartupMusicFadeDelaySeconds = 2f;
    private const string SkipHintKey = "bios.skip_hint";
    private const string SkipHintObjectName = "BiosSkipHint";
    /// <summary>
    /// After the skip hint appears, input is ignored for this many unscaled seconds, so a key
    /// already held or pressed at startup does not skip at once.
    /// </summary>
    private const float SkipInputGraceSeconds = 0.5f;
    /// <summary>
    /// Vertical offset of the skip hint from the bottom edge of this object's rect.
    /// </summary>
    private const float SkipHintMargin = 100f;
    private const float SkipHintWidth = 1600f;
    /// <summary>
    /// Blend factor from black toward the boot text color for the hint. PowerOnFlicker also uses it
    /// as the upper bound of a dimmed flicker frame.
    /// </summary>
    private const float SkipHintBrightness = 0.7f;

    [Header("Startup Gate")]
    [SerializeField] private bool waitForSceneReadyBeforePlay = true;
    /// <summary>
    /// Extra frames to wait once the scene reports loaded; negative values are treated as zero.
    /// </summary>
    [SerializeField] private int sceneReadyExtraFrames = 1;
    [SerializeField] private bool waitForEndOfFrameBeforePlay = true;
    [SerializeField] private bool waitForUnitySplashScreen = true;
    [SerializeField] private float startDelayAfterSplashSeconds = 1.0f;
    /// <summary>
    /// Upper bound on the splash wait, counted in unscaled time. Zero or less waits until the
    /// splash finishes, with no limit.
    /// </summary>
    [SerializeField] private float splashWaitTimeoutSeconds = 20.0f;

    [Header("Timing")]
    [SerializeField] private float totalDuration = 5.8f;
    [SerializeField] private float powerOnFlickerSeconds = 0.28f;
    [SerializeField] private float finishHoldSeconds = 0.55f;
    /// <summary>
    /// Every line gets at least this long, even when its weight share of the timeline is smaller,
    /// so many lines can make the run longer than the timeline.
    /// </summary>
    [SerializeField] private float minimumLineDuration = 0.035f;

    [Header("Boot Audio Sync")]
    [Tooltip("When the boot start clip is SFX_System_BiosBoot_02, pace BIOS text against its authored loud/quiet moments.")]
    [SerializeField] private bool useBootAudioSyncProfile = true;
    [Tooltip("When audio sync is active, use the boot clip length instead of Total Duration for the boot text timeline.")]
    [SerializeField] private bool useBootClipLengthForSyncedDuration = true;
    [Tooltip("When audio sync is active, add short screen punches near the authored loud cue points.")]
    [SerializeField] private bool useAudioSyncPunches = true;

    [Header("Behavior")]
    [SerializeField] private bool playOnEnable = true;
    [SerializeField] private bool useUnscaledTime = true;
    [SerializeField] private bool disableBootWindowOnFinish = true;
    /// <summary>
    /// Overlay image that fades from its own alpha to zero during the finish fade. It is also the
    /// surface used for the restart blackout.
    /// </summary>
    [SerializeField] private UnityEngine.UI.Image extraFadeOutImage;

    [Header("Finish Fade")]
    [SerializeField] private float finishFadeSeconds = 2.0f;
    [SerializeField] private bool disableExtraFadeOutImageObjectOnFinish = true;

    [Header("CRT Intensity")]
    [Tooltip("Sets the active CRT renderer feature intensity for the BIOS boot, then blends back to the player's current CRT setting.")]
    [SerializeField] private bool controlCrtIntensity = true;
    /// <summary>
    /// Intensity forced onto every resolved CRT feature while the boot plays. The finish fade lerps
    /// from this value, not from whatever the feature held before.
    /// </summary>
    [Range(0f, 100f)] [SerializeField] private float bootCrtIntensity = 75f;
    [Tooltip("Fallback finish intensity used when the player's current CRT setting cannot be resolved.")]
    [Range(0f, 100f)] [SerializeField] private float finishedCrtIntensity = 50f;

    [Header("Manual Boot Script")]
    [Tooltip("When enabled, only resolved entries below are animated, in list order.")]
    [SerializeField] private bool useManualBootScript;
    [Header("BIOS Feel")]
    [SerializeField] private bool animateDotRuns = true;
    [SerializeField] private bool animateMemoryTest = true;
    [SerializeField] private bool useRandomTypingCadence = true;
    [SerializeField] private bool useWholeScreenFlicker = true;
    [SerializeField] private bool useMicroJitter = true;
    /// <summary>
    /// CountSteps below 4 are raised to 4 in AnimateMemoryLine, so the counter always shows at
    /// least five values including zero progress and the final value.
    /// </summary>
    [SerializeField] private int memoryCountSteps = 18;
    /// <summary>
    /// Length of the screen punches that follow audio-sync cue times and the logo's final reveal.
    /// Zero or less turns both off without removing their waits.
    /// </summary>
    [SerializeField] private float postLinePunchSeconds = 0.035f;

    [Tooltip("Assign Target Text directly when possible. Target Object Name is a fallback only.")]
    [SerializeField] private List<BootScriptLine> manualBootScriptLines = new();

    [Header("Memory Test")]
    [Min(0)]
    [SerializeField] private int memoryStartValueK;
    [Min(1)]
    [SerializeField] private int memoryChunkSizeK = 64;
    [Min(0.01f)]
    [SerializeField] private float memoryRampExponent = 1.35f;
    [SerializeField] private bool memoryShowsOkAtEnd = true;
    /// <summary>
    /// Shown after the counting number when the line's trailing text has no unit token of its own,
    /// or when its first token is OK.
    /// </summary>
    [SerializeField] private string memorySuffix = "K";

    [Header("Logo Reveal")]
    [SerializeField] private LogoRevealMode logoRevealMode = LogoRevealMode.FlickerThenStep;
    [SerializeField] private LogoStartMode logoStartMode = LogoStartMode.AfterPowerFlicker;
    /// <summary>
    /// Logo reveal length as a fraction of the current timeline. For example, 5.8 s × 0.42 gives
    /// about 2.44 s.
    /// </summary>
    [Range(0.01f, 1f)] [SerializeField] private float logoRevealDurationRatio = 0.42f;
    [Min(1)] [SerializeField] private int logoRevealSteps = 8;
    [Min(0f)] [SerializeField] private float logoStepHoldMin = 0.045f;
    [Min(0f)] [SerializeField] private float logoStepHoldMax = 0.13f;
    [Range(0f, 1f)] [SerializeField] private float logoFlickerNoise = 0.22f;
    [SerializeField] private bool logoFinalPunch = true;
    /// <summary>
    /// Zero-based line index after which the logo starts in AfterLineIndex mode. It is clamped to
    /// the last line, so a value past the end starts the logo after the final line.
    /// </summary>
    [Min(0)] [SerializeField] private int logoStartAfterLineIndex;
    /// <summary>
    /// Fraction of the timeline to wait before the logo starts in AtNormalizedTime mode. For
    /// example, 5.8 s × 0.15 gives 0.87 s after boot start.
    /// </summary>
    [Range(0f, 1f)] [SerializeField] private float logoStartNormalizedTime = 0.15f;

    [Header("Optional Visual References")]
    [SerializeField] private CanvasGroup bootCanvasGroup;
    [SerializeField] private CanvasGroup logoCanvasGroup;
    /// <summary>
    /// Rect nudged by small random offsets during flicker and punches, then reset to the position
    /// cached in PrepareBootForPlay.
    /// </summary>
    [SerializeField] private RectTransform jitterTarget;

    [Header("Typing Polish")]
    [SerializeField] private bool useBootBeepRhythm = true;
    /// <summary>
    /// Per-reveal chance of an extra long pause. It applies only with random cadence and without
    /// audio sync.
    /// </summary>
    [Range(0f, 1f)] [SerializeField] private float longPauseChance = 0.08f;
    [Min(1f)] [SerializeField] private float longPauseMultiplierMin = 1.8f;
    [Min(1f)] [SerializeField] private float longPauseMultiplierMax = 3.2f;
    /// <summary>
    /// Multiplier applied to the next wait when the last revealed character is one of : . , / -.
    /// </summary>
    [Min(1f)] [SerializeField] private float punctuationPauseMultiplier = 2.2f;
    [Tooltip("Pause after animated dot runs before trailing result text such as OK appears.")]
    [Range(0f, 0.5f)] [SerializeField] private float postDotResultPauseRatio = 0.16f;

    [Header("Optional Audio")]
    [SerializeField] private AudioSource audioSource;
    [Tooltip("SFX played once when the BIOS boot animation starts.")]
    [SerializeField] private AudioClip bootStartClip;
    [SerializeField] private AudioClip keyTickClip;
    [SerializeField] private AudioClip okTickClip;
    [SerializeField] private AudioClip finishClip;
    [Tooltip("Volume applied to the BIOS boot start SFX.")]
    [Range(0f, 1f)] [SerializeField] private float bootStartVolume = 1f;
    /// <summary>
    /// Applied after the beep-rhythm filter. With rhythm on, only every second tick is eligible, so
    /// about 11% of reveals click at 0.22.
    /// </summary>
    [Range(0f, 1f)] [SerializeField] private float keyTickChance = 0.22f;

    [Header("Optional Cursor")]
    [SerializeField] private string waitTextObjectName = "InitializingSystem";
    [SerializeField] private string waitCursor = "_";
    /// <summary>
    /// Both the toggle period and the step added to elapsed time. The blink can therefore overrun
    /// the hold by up to one interval.
    /// </summary>
    [SerializeField] private float cursorBlinkInterval = 0.16f;

    [Header("Events")]
    [SerializeField] private UnityEvent onBootFinished;

    /// <summary>
    /// Lines to animate, in play order. In automatic mode this is hierarchy order filtered to
    /// non-blank texts; in manual mode it is script order.
    /// </summary>
    private readonly List<TMP_Text> orderedTexts = new();
    /// <summary>
    /// Every TMP_Text descendant except the skip hint, depth-first. It is the pool for name
    /// lookups, original-state caching and the hint's style template.
    /// </summary>
    private readonly List<TMP_Text> collectedTexts = new();
    /// <summary>
    /// First-captured text, color and visible-character count per text. RestoreOriginalTexts writes
    /// them back, and animations treat the cached text as the line's final content.
    /// </summary>
    private readonly Dictionary<TMP_Text, string> originalTexts = new();
    private readonly Dictionary<TMP_Text, Color> originalColors = new();
    private readonly Dictionary<TMP_Text, int> originalVisibleCharacters = new();
    /// <summary>
    /// Maps a scripted target to its BootScriptLine for pre-delays, style overrides and weight
    /// multipliers. The last enabled entry for a target wins.
    /// </summary>
    private readonly Dictionary<TMP_Text, BootScriptLine> manualLineConfigs = new();
    private readonly List<CRTRendererFeature> crtRendererFeatures = new();
    /// <summary>
    /// Per-feature intensity captured at boot start, which the finish fade blends toward. It is
    /// cleared whenever the override is released.
    /// </summary>
    private readonly Dictionary<CRTRendererFeature, float> finishedCrtIntensityTargets = new();
    private Coroutine startupRoutine;
    private Coroutine bootRoutine;
    private Coroutine logoRoutine;
    /// <summary>
    /// Pending coroutine that fires the boot-clip ending event. It is stopped with the others so a
    /// restarted run cannot fire it twice.
    /// </summary>
    private Coroutine bootStartClipEndingRoutine;
    private Coroutine skipWatchRoutine;
    /// <summary>
    /// Lazily created child label for the localized skip hint. CollectTextsRecursive skips it so it
    /// is never animated, cached or hidden with the boot text.
    /// </summary>
    private TextMeshProUGUI skipHintLabel;
    private TMP_FontAsset skipHintBiosFont;
    private Material skipHintBiosMaterial;
    /// <summary>
    /// Set once the fade-out begins. The skip watcher ends on it, and SkipToBootEnding refuses to
    /// run twice.
    /// </summary>
    private bool bootEndingStarted;
    /// <summary>
    /// Set when PlayBootRoutine begins. The skip watcher waits for it before showing the hint, so
    /// skipping is impossible during the startup gate.
    /// </summary>
    private bool bootSequenceStarted;
    /// <summary>
    /// Boot that most recently ran PrepareBootForPlay. ClearActiveBoot only clears it if it still
    /// points at this instance, so an older instance cannot clear a newer one.
    /// </summary>
    private static BiosBootAnimator activeBoot;

    private Vector2 originalJitterPosition;
    private int tickCounter;
    /// <summary>
    /// Alpha restored by flicker, punches and skips. It becomes 1 when the group started at zero,
    /// so a hidden window still plays visibly.
    /// </summary>
    private float originalBootAlpha = 1f;
    private Color originalExtraFadeOutImageColor;
    private bool hasOriginalExtraFadeOutImageColor;
    /// <summary>
    /// True once the finish fade completed. OnDisable then leaves the faded state alone instead of
    /// restoring texts, logo and alpha.
    /// </summary>
    private bool finishedNaturally;
    private bool logoRevealCompleted;
    private bool bootStartSfxPlayed;
    private bool bootStartClipEndingEventInvoked;
    private bool bootAudioSyncActive;
    /// <summary>
    /// Clock reading taken at the start of PlayBootRoutine. Synced line starts are absolute offsets
    /// from it, so a late line never pushes later lines back.
    /// </summary>
    private float bootAudioSyncStartTime;
    /// <summary>
    /// Either totalDuration or the synced clip length. It drives line spacing, logo timing and the
    /// finish hold.
    /// </summary>
    private float currentBootTimelineDuration;
    /// <summary>
    /// Next unplayed entry in BootAudioSyncPunchTimes. Each cue time punches at most once per run.
    /// </summary>
    private int nextBootAudioSyncPunchIndex;
    /// <summary>
    /// Guards the saved pre-blackout state so repeated blackout calls do not overwrite it with the
    /// already-black color.
    /// </summary>
    private bool restartBlackoutPrepared;
    private bool restartBlackoutWasActive;
    private Color restartBlackoutPreviousColor;
    /// <summary>
    /// Set whenever this component writes CRT intensity. RestoreCrtSettingsAfterOverride only asks
    /// settings to reapply when it is set.
    /// </summary>
    private bool hasCrtIntensityOverride;

    /// <summary>
    /// Only read once, one frame after the watcher starts. Changing it later in the run does not
    /// enable or cancel an already-decided skip.
    /// </summary>
    public bool AllowSkip { get; set; } = true;

    /// <summary>
    /// True only while the recorded boot's component is active and enabled. It becomes false once
    /// ClearActiveBoot runs or the boot window is disabled.
    /// </summary>
    public static bool IsBootActive => activeBoot != null && activeBoot.isActiveAndEnabled;

    /// <summary>
    /// Time ranges in boot-clip seconds, each with a capacity multiplier. A segment of d seconds
    /// holds d × multiplier units of text work, so higher multipliers make text play faster within
    /// that stretch.
    /// </summary>
    private static readonly BootAudioSyncSegment[] BootAudioSyncSegments =
    {
        new BootAudioSyncSegment(0.25f, 1.75f, 0.45f),
        new BootAudioSyncSegment(1.75f, 4.5f, 0.82f),
        new BootAudioSyncSegment(4.5f, 5.25f, 1.95f),
        new BootAudioSyncSegment(5.25f, 7.75f, 1.00f),
        new BootAudioSyncSegment(7.75f, 8.5f, 2.25f),
        new BootAudioSyncSegment(8.5f, 10.25f, 1.00f),
        new BootAudioSyncSegment(10.25f, 11f, 1.55f),
        new BootAudioSyncSegment(11f, 15f, 1.05f)
    };

    /// <summary>
    /// Boot-clip times, in seconds, at which a screen punch is played after the line whose mapped
    /// end reaches them. The times must stay ascending because the index only moves forward.
    /// </summary>
    private static readonly float[] BootAudioSyncPunchTimes =
    {
        4.5f,
        7.95f,
        10.25f,
        10.75f
    };

    /// <summary>
    /// Enabling always restarts from the gated path, including when the window is reactivated after
    /// a run.
    /// </summary>
    private void OnEnable()
    {
        if (playOnEnable)
        {
            Play();
        }
    }

    /// <summary>
    /// Stopping routines also releases any CRT override. When the run was cut short, texts, logo,
    /// jitter, alpha and overlay are put back as cached so the next Play starts from authored
    /// state.
    /// </summary>
    private void OnDisable()
    {
        ClearActiveBoot();
        StopRunningRoutines();
        StartupAudioGate.EndBootIsolation(this);
        if (!finishedNaturally)
        {
            RestoreOriginalTexts();
            if (logoCanvasGroup != null)
            {
                logoCanvasGroup.alpha = 0f;
            }
            ResetJitter();
            ResetBootAlpha();
            RestoreExtraFadeOutImageAlpha();
        }
    }

    /// <summary>
    /// Any run in progress is stopped first. The gate coroutine and the skip watcher run side by
    /// side, and the watcher waits for bootSequenceStarted before it does anything visible.
    /// </summary>
    public void Play()
    {
        StopRunningRoutines();
        startupRoutine = StartCoroutine(StartBootWhenReadyRoutine());
        skipWatchRoutine = StartCoroutine(WatchForSkipRoutine());
    }

    /// <summary>
    /// Same as Play but without the scene and splash gate, so the boot timeline and its clock begin
    /// this frame.
    /// </summary>
    public void PlayImmediately()
    {
        StopRunningRoutines();
        PrepareBootForPlay();
        bootRoutine = StartCoroutine(PlayBootRoutine());
        skipWatchRoutine = StartCoroutine(WatchForSkipRoutine());
    }

    /// <summary>
    /// Forces the overlay fully opaque and active. Its prior active state and color are saved only
    /// on the first call since the last restore, and it returns false when no overlay is assigned.
    /// </summary>
    public bool TryShowRestartBlackout()
    {
        if (extraFadeOutImage == null)
        {
            Debug.LogWarning("BiosBootAnimator requires an Extra Fade Out Image for the restart blackout.", this);
            return false;
        }

        if (!restartBlackoutPrepared)
        {
            restartBlackoutWasActive = extraFadeOutImage.gameObject.activeSelf;
            restartBlackoutPreviousColor = extraFadeOutImage.color;
            restartBlackoutPrepared = true;
        }

        extraFadeOutImage.gameObject.SetActive(true);
        Color color = extraFadeOutImage.color;
        color.a = 1f;
        extraFadeOutImage.color = color;
        return true;
    }

    /// <summary>
    /// Does nothing unless a blackout was shown. It puts back the overlay color and active state
    /// saved by the first TryShowRestartBlackout call.
    /// </summary>
    public void RestoreRestartBlackout()
    {
        if (!restartBlackoutPrepared)
        {
            return;
        }

        if (extraFadeOutImage != null)
        {
            extraFadeOutImage.color = restartBlackoutPreviousColor;
            extraFadeOutImage.gameObject.SetActive(restartBlackoutWasActive);
        }

        restartBlackoutPrepared = false;
    }

    /// <summary>
    /// PrepareBootForPlay runs before any wait, so texts are already hidden while the gate waits on
    /// the scene, the splash and the delay.
    /// </summary>
    private IEnumerator StartBootWhenReadyRoutine()
    {
        PrepareBootForPlay();
        if (waitForSceneReadyBeforePlay)
        {
            yield return WaitForSceneReadyRoutine();
        }

        if (waitForUnitySplashScreen)
        {
            yield return WaitForUnitySplashScreenRoutine();
        }

        if (startDelayAfterSplashSeconds > 0f)
        {
            yield return Wait(startDelayAfterSplashSeconds);
        }

        // The handle is cleared before the boot coroutine starts, so StopBootRoutines does not try
        // to stop a gate that has already finished.
        startupRoutine = null;
        bootRoutine = StartCoroutine(PlayBootRoutine());
    }

    /// <summary>
    /// Resets run state and hides the lines. It also begins audio isolation and claims activeBoot.
    /// </summary>
    private void PrepareBootForPlay()
    {
        StartupAudioGate.BeginBootIsolation(this);
        activeBoot = this;
        // Texts are restored before recollecting. Otherwise a replay would cache the half-typed
        // text and zero visible count left by the previous run as if they were the originals.
        RestoreOriginalTexts();
        CollectTexts();
        tickCounter = 0;
        finishedNaturally = false;
        bootEndingStarted = false;
        bootSequenceStarted = false;
        SetSkipHintVisible(false);
        bootStartSfxPlayed = false;
        bootStartClipEndingEventInvoked = false;
        bootAudioSyncActive = false;
        // Provisional timeline length. BeginBootAudioSync may replace it with the clip length when
        // the boot routine starts.
        currentBootTimelineDuration = Mathf.Max(0f, totalDuration);
        nextBootAudioSyncPunchIndex = 0;

        if (jitterTarget != null)
        {
            originalJitterPosition = jitterTarget.anchoredPosition;
        }

        if (bootCanvasGroup != null)
        {
            // A group that starts fully transparent is treated as alpha 1, so flicker and the
            // finish fade have a visible level to work from.
            originalBootAlpha = bootCanvasGroup.alpha <= 0f ? 1f : bootCanvasGroup.alpha;
            bootCanvasGroup.alpha = originalBootAlpha;
        }

        if (logoCanvasGroup != null)
        {
            logoCanvasGroup.alpha = 0f;
        }

        logoRevealCompleted = false;
        // The overlay is reset to its first-cached color and made active, so a replay after a
        // finished fade starts from the authored overlay.
        RestoreExtraFadeOutImageAlpha();
    }

    /// <summary>
    /// Waits until this object's scene is valid and loaded, then the extra frames, then optionally
    /// for end of frame. Each step yields at least once when enabled.
    /// </summary>
    private IEnumerator WaitForSceneReadyRoutine()
    {
        while (!gameObject.scene.IsValid() || !gameObject.scene.isLoaded)
        {
            yield return null;
        }

        int frames = Mathf.Max(0, sceneReadyExtraFrames);
        for (int i = 0; i < frames; i++)
        {
            yield return null;
        }

        if (waitForEndOfFrameBeforePlay)
        {
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Loops on the unscaled frame delta until the splash reports finished or the timeout is
    /// reached.
    /// </summary>
    private IEnumerator WaitForUnitySplashScreenRoutine()
    {
        float elapsed = 0f;
        while (!SplashScreen.isFinished)
        {
            if (splashWaitTimeoutSeconds > 0f && elapsed >= splashWaitTimeoutSeconds)
            {
                break;
            }

            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Full stop used by Play and OnDisable. Beyond stopping coroutines, it hands CRT control back
    /// to the settings service if this run overrode it.
    /// </summary>
    private void StopRunningRoutines()
    {
        StopBootRoutines();
        RestoreCrtSettingsAfterOverride();
    }

    /// <summary>
    /// Stops every coroutine this component tracks and nulls their handles, but leaves CRT
    /// intensity as it is. The skip path relies on this so the finish fade can blend from boot
    /// intensity.
    /// </summary>
    private void StopBootRoutines()
    {
        if (skipWatchRoutine != null)
        {
            StopCoroutine(skipWatchRoutine);
            skipWatchRoutine = null;
        }
        if (startupRoutine != null)
        {
            StopCoroutine(startupRoutine);
            startupRoutine = null;
        }
        if (bootRoutine != null)
        {
            StopCoroutine(bootRoutine);
            bootRoutine = null;
        }
        if (logoRoutine != null)
        {
            StopCoroutine(logoRoutine);
            logoRoutine = null;
        }
        if (bootStartClipEndingRoutine != null)
        {
            StopCoroutine(bootStartClipEndingRoutine);
            bootStartClipEndingRoutine = null;
        }
    }

    /// <summary>
    /// All caches are cleared, then every descendant is collected, then the ordered list is built.
    /// Caching is first-wins, so in manual mode the script text assigned during collection becomes
    /// the cached original.
    /// </summary>
    private void CollectTexts()
    {
        orderedTexts.Clear();
        collectedTexts.Clear();
        originalTexts.Clear();
        originalColors.Clear();
        originalVisibleCharacters.Clear();
        manualLineConfigs.Clear();

        // Blank texts are collected too, so manual lines can target them by name and unscripted
        // ones can be hidden.
        CollectTextsRecursive(transform, collectedTexts, requireText: false);
        if (useManualBootScript)
        {
            CollectManualScriptTexts();
        }
        else
        {
            CollectAutomaticTexts();
        }

        // Caches collected texts first. The loop below then catches manual targets assigned
        // directly that live outside this hierarchy.
        foreach (TMP_Text text in collectedTexts)
        {
            CacheOriginalTextState(text);
        }

        // Ordered lines start with no visible characters. ForceMeshUpdate applies that at once so
        // nothing flashes for a frame.
        foreach (TMP_Text text in orderedTexts)
        {
            if (text == null)
            {
                continue;
            }

            CacheOriginalTextState(text);
            text.maxVisibleCharacters = 0;
            text.ForceMeshUpdate();
        }

        if (useManualBootScript)
        {
            foreach (TMP_Text text in collectedTexts)
            {
                if (text != null && !manualLineConfigs.ContainsKey(text))
                {
                    // Manual mode owns its authored scene. Keep unscripted decoy text hidden.
                    text.maxVisibleCharacters = 0;
                }
            }
        }
    }

    /// <summary>
    /// Hierarchy order decides play order here. A text that is empty or whitespace is left visible
    /// as authored and never animated.
    /// </summary>
    private void CollectAutomaticTexts()
    {
        foreach (TMP_Text text in collectedTexts)
        {
            if (text != null && !string.IsNullOrWhiteSpace(text.text))
            {
                orderedTexts.Add(text);
            }
        }
    }

    /// <summary>
    /// Resolves each enabled entry to a text, preferring the direct reference over a
    /// case-insensitive name lookup in collectedTexts. A target listed twice is animated twice.
    /// </summary>
    private void CollectManualScriptTexts()
    {
        if (manualBootScriptLines == null)
        {
            return;
        }

        foreach (BootScriptLine line in manualBootScriptLines)
        {
            if (line == null || !line.enabled)
            {
                continue;
            }

            TMP_Text text = line.targetText != null
                ? line.targetText
                : FindCollectedTextByObjectName(line.targetObjectName);
            if (text == null)
            {
                continue;
            }

            // Manual mode avoids the old startup jump where authored label text can
            // flash before the script assigns the intended BIOS string.
            text.text = line.text ?? string.Empty;
            // The config map is overwritten per target, so a repeated target uses its last entry's
            // settings on both passes.
            orderedTexts.Add(text);
            manualLineConfigs[text] = line;
        }
    }

    /// <summary>
    /// First capture wins. Later calls for the same text keep the earlier values, which is what
    /// makes restoring go back to the state from before the run.
    /// </summary>
    private void CacheOriginalTextState(TMP_Text text)
    {
        if (text == null || originalTexts.ContainsKey(text))
        {
            return;
        }

        originalTexts[text] = text.text;
        originalColors[text] = text.color;
        originalVisibleCharacters[text] = text.maxVisibleCharacters;
    }

    /// <summary>
    /// Walks children depth-first in sibling order. When a child is the skip hint, its subtree is
    /// skipped too.
    /// </summary>
    private void CollectTextsRecursive(Transform parent, List<TMP_Text> results, bool requireText)
    {
        foreach (Transform child in parent)
        {
            TMP_Text text = child.GetComponent<TMP_Text>();
            if (text != null && text == skipHintLabel)
            {
                continue;
            }

            if (text != null && (!requireText || !string.IsNullOrWhiteSpace(text.text)))
            {
                results.Add(text);
            }
            CollectTextsRecursive(child, results, requireText);
        }
    }

    /// <summary>
    /// Main timeline: CRT override, boot sound and the ending-event timer start together. Then
    /// power flicker, the lines, a hold with optional cursor, the logo completion and the fade run
    /// in sequence.
    /// </summary>
    private IEnumerator PlayBootRoutine()
    {
        // Sync must be resolved before anything reads currentBootTimelineDuration, including the
        // AtNormalizedTime logo delay below.
        BeginBootAudioSync();
        // Player CRT targets are captured before SetCrtIntensity overwrites them with the boot
        // intensity.
        CaptureFinishedCrtIntensityTargets();
        SetCrtIntensity(bootCrtIntensity);

        // Releases the skip watcher so it can show the hint.
        bootSequenceStarted = true;
        PlayBootStartSoundOnce();
        ScheduleBootStartClipEndingEvent();
        if (logoStartMode == LogoStartMode.OnBootStart)
        {
            StartLogoReveal();
        }
        else if (logoStartMode == LogoStartMode.AtNormalizedTime)
        {
            // For example, with a 16 s synced clip and 0.15, the logo starts 2.4 s in, independent
            // of how far the lines have got.
            StartLogoRevealAfterDelay(Mathf.Max(0f, currentBootTimelineDuration) * Mathf.Clamp01(logoStartNormalizedTime));
        }

        // With nothing to type, the run just waits out the timeline, completes the logo and fades.
        // onBootFinished is not raised on this path.
        if (orderedTexts.Count == 0)
        {
            yield return Wait(currentBootTimelineDuration);
            yield return CompleteLogoRevealIfNeeded();
            yield return FadeOutAndFinishBoot();
            yield break;
        }

        // In AfterPowerFlicker mode the logo starts once the flicker ends, alongside the first
        // line.
        yield return PowerOnFlicker();
        if (logoStartMode == LogoStartMode.AfterPowerFlicker)
        {
            StartLogoReveal();
        }

        if (bootAudioSyncActive)
        {
            yield return PlayAudioSyncedBootLines();
        }
        else
        {
            yield return PlayDefaultBootLines();
        }

        // Exact name match against orderedTexts only, so the cursor blinks on the wait line only
        // if that line was animated.
        TMP_Text waitText = FindTextByObjectName(waitTextObjectName);
        float finishHold = GetResolvedFinishHoldSeconds();
        if (waitText != null)
        {
            yield return BlinkCursor(waitText, finishHold);
        }
        else
        {
            yield return Wait(finishHold);
        }

        yield return CompleteLogoRevealIfNeeded();
        // Raised after the logo is fully shown but before the fade starts, so listeners see the
        // completed boot screen.
        onBootFinished?.Invoke();
        yield return FadeOutAndFinishBoot();
    }

    /// <summary>
    /// Spreads the lines over the timeline in seconds by weight. Flicker and the fixed finish hold
    /// are taken out first, with at least 0.1 s always left.
    /// </summary>
    private IEnumerator PlayDefaultBootLines()
    {
        // For example, 5.8 − 0.28 − 0.55 gives 4.97 s to share among the lines.
        float availableDuration = Mathf.Max(0.1f, currentBootTimelineDuration - powerOnFlickerSeconds - finishHoldSeconds);
        float totalWeight = 0f;
        foreach (TMP_Text text in orderedTexts)
        {
            if (text == null)
            {
                continue;
            }

            totalWeight += GetLineWeight(text);
        }

        // The floor avoids a division by zero when every entry is null.
        totalWeight = Mathf.Max(0.001f, totalWeight);
        for (int i = 0; i < orderedTexts.Count; i++)
        {
            TMP_Text text = orderedTexts[i];
            if (text == null)
            {
                continue;
            }

            string original = originalTexts[text];
            // For example, header 0.58 + memory 1.65 + plain 0.72 gives a total of 2.95, so the
            // memory line gets 4.97 × 1.65 / 2.95 ≈ 2.78 s.
            float lineDuration = availableDuration * (GetLineWeight(text) / totalWeight);
            lineDuration = Mathf.Max(minimumLineDuration, lineDuration);

            // The pre-delay is added on top of the weighted duration, so scripted delays lengthen
            // the run rather than taking time from other lines.
            if (manualLineConfigs.TryGetValue(text, out BootScriptLine manualLine) && manualLine.preDelay > 0f)
            {
                yield return Wait(Mathf.Max(0f, manualLine.preDelay));
            }

            yield return AnimateLine(text, original, lineDuration);
            // Uses the index in orderedTexts, counting null entries, and clamps it to the last
            // line.
            if (logoStartMode == LogoStartMode.AfterLineIndex && i == Mathf.Clamp(logoStartAfterLineIndex, 0, orderedTexts.Count - 1))
            {
                StartLogoReveal();
            }
        }
    }

    /// <summary>
    /// Maps cumulative weight onto the audio segments to get absolute start and end times for each
    /// line. Each line then waits for its start on the clock taken in BeginBootAudioSync.
    /// </summary>
    private IEnumerator PlayAudioSyncedBootLines()
    {
        float textStartSeconds = Mathf.Max(0f, powerOnFlickerSeconds);
        float textEndSeconds = GetAudioSyncTextEndSeconds();
        float totalWeight = GetTotalLineWeight();
        // An empty text window, for example a very short timeline, falls back to even pacing.
        if (totalWeight <= 0f || textEndSeconds <= textStartSeconds)
        {
            yield return PlayDefaultBootLines();
            yield break;
        }

        float cumulativeWeight = 0f;
        for (int i = 0; i < orderedTexts.Count; i++)
        {
            TMP_Text text = orderedTexts[i];
            if (text == null)
            {
                continue;
            }

            string original = originalTexts[text];
            float lineWeight = GetLineWeight(text);
            // Start is mapped from the work done before this line and end from the work including
            // it. Consecutive lines therefore share boundaries with no gaps.
            float lineStartSeconds = MapAudioSyncWorkToTime(cumulativeWeight, totalWeight, textStartSeconds, textEndSeconds);
            cumulativeWeight += lineWeight;
            float lineEndSeconds = MapAudioSyncWorkToTime(cumulativeWeight, totalWeight, textStartSeconds, textEndSeconds);

            // When an earlier line overran, the clock is already past this point and the wait
            // returns at once, so the overrun is absorbed instead of building up.
            yield return WaitUntilAudioSyncTime(lineStartSeconds);

            // Uses the mapped span for the length of the animation. Random cadence and extra
            // pauses are off while synced, so typing stays close to this span.
            float lineDuration = Mathf.Max(minimumLineDuration, lineEndSeconds - lineStartSeconds);
            if (manualLineConfigs.TryGetValue(text, out BootScriptLine manualLine) && manualLine.preDelay > 0f)
            {
                yield return Wait(Mathf.Max(0f, manualLine.preDelay));
            }

            yield return AnimateLine(text, original, lineDuration);
            // After each line, every cue time not yet punched that falls at or before this line's
            // mapped end punches once, in order.
            yield return PlayAudioSyncPunchesThrough(lineEndSeconds);

            if (logoStartMode == LogoStartMode.AfterLineIndex && i == Mathf.Clamp(logoStartAfterLineIndex, 0, orderedTexts.Count - 1))
            {
                StartLogoReveal();
            }
        }

        // Holds until the text window closes, so the finish hold starts near the same clip time on
        // every run.
        yield return WaitUntilAudioSyncTime(textEndSeconds);
    }

    /// <summary>
    /// Decides the timeline length and sync mode for this run and starts the sync clock. It also
    /// rewinds the punch cursor so a replay punches from the first cue again.
    /// </summary>
    private void BeginBootAudioSync()
    {
        currentBootTimelineDuration = ResolveBootTimelineDuration();
        bootAudioSyncActive = ShouldUseBootAudioSyncProfile();
        bootAudioSyncStartTime = GetCurrentTimeSeconds();
        nextBootAudioSyncPunchIndex = 0;
    }

    /// <summary>
    /// Restarts the timer that starts the ambient loop near the end of the boot clip. Without a
    /// clip of positive length, no ambient loop is started by this timer.
    /// </summary>
    private void ScheduleBootStartClipEndingEvent()
    {
        if (bootStartClipEndingRoutine != null)
        {
            StopCoroutine(bootStartClipEndingRoutine);
            bootStartClipEndingRoutine = null;
        }

        if (bootStartClip == null || bootStartClip.length <= 0f)
        {
            return;
        }

        // For example, a 16 s clip gives a delay of 6 s. Any clip of 10 s or less gives zero, and
        // the event then fires inside StartCoroutine before this method returns.
        float delay = Mathf.Max(0f, bootStartClip.length - BootStartClipEndingLeadSeconds);
        bootStartClipEndingRoutine = StartCoroutine(InvokeBootStartClipEndingAfterDelay(delay));
    }

    /// <summary>
    /// A zero delay never yields, so the event fires synchronously. The handle is cleared before
    /// invoking so a later schedule call does not stop a finished routine.
    /// </summary>
    private IEnumerator InvokeBootStartClipEndingAfterDelay(float delaySeconds)
    {
        if (delaySeconds > 0f)
        {
            yield return Wait(delaySeconds);
        }

        bootStartClipEndingRoutine = null;
        InvokeBootStartClipEnding();
    }

    /// <summary>
    /// Latched per run by bootStartClipEndingEventInvoked, so the timer and the skip path cannot
    /// both start the ambient loop.
    /// </summary>
    private void InvokeBootStartClipEnding()
    {
        if (bootStartClipEndingEventInvoked)
        {
            return;
        }

        bootStartClipEndingEventInvoked = true;
        PlayStartupLoopAudio();
    }

    /// <summary>
    /// Only logs when the loop player has no instance; the boot continues without the ambient loop.
    /// </summary>
    private void PlayStartupLoopAudio()
    {
        if (!GameStartupLoopAudioPlayer.HasInstance)
        {
            Debug.LogWarning("BiosBootAnimator could not find an active GameStartupLoopAudioPlayer to start loop audio.", this);
            return;
        }

        GameStartupLoopAudioPlayer.Instance.PlayPcAmbientLoop();
    }

    /// <summary>
    /// Same guard as the ambient loop, passing the delay and fade length worked out by
    /// PlayFinishSound.
    /// </summary>
    private void PlayStartupMusicLoopAudio(float delaySeconds, float fadeDurationSeconds)
    {
        if (!GameStartupLoopAudioPlayer.HasInstance)
        {
            Debug.LogWarning("BiosBootAnimator could not find an active GameStartupLoopAudioPlayer to start music loop audio.", this);
            return;
        }

        GameStartupLoopAudioPlayer.Instance.PlayMusicLoopAfterDelay(delaySeconds, fadeDurationSeconds);
    }

    /// <summary>
    /// Syncing needs the profile toggle and a boot clip with the expected name. Clip length is not
    /// checked here, so a synced run can still use totalDuration when the length option is off.
    /// </summary>
    private bool ShouldUseBootAudioSyncProfile()
    {
        return useBootAudioSyncProfile
            && bootStartClip != null
            && string.Equals(bootStartClip.name, SyncedBootAudioClipName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the clip length only when syncing is allowed, the length option is on and the clip is
    /// the named one with a positive length; otherwise it uses totalDuration, floored at zero.
    /// </summary>
    private float ResolveBootTimelineDuration()
    {
        if (useBootAudioSyncProfile
            && useBootClipLengthForSyncedDuration
            && bootStartClip != null
            && string.Equals(bootStartClip.name, SyncedBootAudioClipName, StringComparison.OrdinalIgnoreCase)
            && bootStartClip.length > 0f)
        {
            return bootStartClip.length;
        }

        return Mathf.Max(0f, totalDuration);
    }

    /// <summary>
    /// Unsynced runs use the authored hold. Synced runs hold for whatever the clip has left after
    /// the text window, at least 0.55 s; for example, a 16 s clip ending text at 15 s holds 1 s.
    /// </summary>
    private float GetResolvedFinishHoldSeconds()
    {
        if (!bootAudioSyncActive)
        {
            return finishHoldSeconds;
        }

        return Mathf.Max(MinimumSyncedFinalHoldSeconds, currentBootTimelineDuration - GetAudioSyncTextEndSeconds());
    }

    /// <summary>
    /// The text window ends 0.55 s before the timeline ends, but never before flicker plus 0.1 s
    /// and never after 15 s. For example, a 16 s clip gives min(15, 15.45) = 15, and a 10 s clip
    /// gives 9.45.
    /// </summary>
    private float GetAudioSyncTextEndSeconds()
    {
        float latestTextEnd = Mathf.Max(
            powerOnFlickerSeconds + 0.1f,
            currentBootTimelineDuration - MinimumSyncedFinalHoldSeconds);
        return Mathf.Min(SyncedBootFinalTailStartSeconds, latestTextEnd);
    }

    /// <summary>
    /// Adds up weights the same way PlayDefaultBootLines does, with the same 0.001 floor.
    /// </summary>
    private float GetTotalLineWeight()
    {
        float totalWeight = 0f;
        foreach (TMP_Text text in orderedTexts)
        {
            if (text != null)
            {
                totalWeight += GetLineWeight(text);
            }
        }

        return Mathf.Max(0.001f, totalWeight);
    }

    /// <summary>
    /// Turns a fraction of total line weight into a clip time by walking segments clipped to the
    /// text window. It consumes each segment's duration × multiplier until the requested work falls
    /// inside one, then divides the leftover work by that multiplier.
    /// </summary>
    private float MapAudioSyncWorkToTime(float work, float totalWork, float textStartSeconds, float textEndSeconds)
    {
        float capacity = GetAudioSyncCapacity(textStartSeconds, textEndSeconds);
        if (capacity <= 0f)
        {
            return Mathf.Lerp(textStartSeconds, textEndSeconds, Mathf.Clamp01(work / Mathf.Max(0.001f, totalWork)));
        }

        // Worked example for window 0.28–15 s: the capacities sum to about 15.68. Half the work,
        // 7.84, passes the first four segments (6.88 used) and lands in the 7.75–8.5 s segment:
        // 7.75 + 0.96 / 2.25 ≈ 8.18 s.
        float scaledWork = Mathf.Clamp01(work / Mathf.Max(0.001f, totalWork)) * capacity;
        float running = 0f;
        for (int i = 0; i < BootAudioSyncSegments.Length; i++)
        {
            BootAudioSyncSegment segment = BootAudioSyncSegments[i];
            float start = Mathf.Max(textStartSeconds, segment.StartSeconds);
            float end = Mathf.Min(textEndSeconds, segment.EndSeconds);
            float sourceDuration = Mathf.Max(0f, end - start);
            float multiplier = Mathf.Max(0.01f, segment.CapacityMultiplier);
            float scaledSegment = sourceDuration * multiplier;

            if (scaledSegment <= 0f)
            {
                continue;
            }

            // Using <= places zero work at the first segment's clipped start, for example 0.28 s,
            // rather than skipping past it.
            if (scaledWork <= running + scaledSegment)
            {
                float remainingWork = scaledWork - running;
                return start + remainingWork / multiplier;
            }

            running += scaledSegment;
        }

        // Only reached when rounding leaves work past the last segment; that work is pinned to the
        // end of the window.
        return textEndSeconds;
    }

    /// <summary>
    /// Total text work the window can hold. Parts of segments outside the window add nothing, and
    /// the 0.01 floor matches the multiplier used when mapping.
    /// </summary>
    private float GetAudioSyncCapacity(float textStartSeconds, float textEndSeconds)
    {
        float capacity = 0f;
        for (int i = 0; i < BootAudioSyncSegments.Length; i++)
        {
            BootAudioSyncSegment segment = BootAudioSyncSegments[i];
            float start = Mathf.Max(textStartSeconds, segment.StartSeconds);
            float end = Mathf.Min(textEndSeconds, segment.EndSeconds);
            capacity += Mathf.Max(0f, end - start) * Mathf.Max(0.01f, segment.CapacityMultiplier);
        }

        return capacity;
    }

    /// <summary>
    /// Polls once per frame until the sync clock reaches the target. Unsynced runs return without
    /// waiting.
    /// </summary>
    private IEnumerator WaitUntilAudioSyncTime(float targetSeconds)
    {
        if (!bootAudioSyncActive)
        {
            yield break;
        }

        while (GetBootAudioSyncElapsedSeconds() < targetSeconds)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Each punch runs to completion before the next one is checked, so cues close together play
    /// back to back and delay the following line slightly.
    /// </summary>
    private IEnumerator PlayAudioSyncPunchesThrough(float endSeconds)
    {
        if (!bootAudioSyncActive || !useAudioSyncPunches)
        {
            yield break;
        }

        while (nextBootAudioSyncPunchIndex < BootAudioSyncPunchTimes.Length
            && BootAudioSyncPunchTimes[nextBootAudioSyncPunchIndex] <= endSeconds)
        {
            nextBootAudioSyncPunchIndex++;
            yield return ScreenPunch(postLinePunchSeconds);
        }
    }

    /// <summary>
    /// Elapsed time on the sync clock, floored at zero, measured with the same scaled or unscaled
    /// time the waits use.
    /// </summary>
    private float GetBootAudioSyncElapsedSeconds()
    {
        return Mathf.Max(0f, GetCurrentTimeSeconds() - bootAudioSyncStartTime);
    }

    /// <summary>
    /// Must agree with Wait, otherwise the absolute sync clock and the relative waits would drift
    /// apart under time scaling.
    /// </summary>
    private float GetCurrentTimeSeconds()
    {
        return useUnscaledTime ? Time.unscaledTime : Time.time;
    }

    /// <summary>
    /// Shared finish for natural and skipped runs. It shows full final text, stops the logo, then
    /// fades window, overlay and CRT together, waits out any finish sound tail, and optionally
    /// deactivates the window.
    /// </summary>
    private IEnumerator FadeOutAndFinishBoot()
    {
        BeginBootEnding();
        StartupAudioGate.EndBootIsolation(this);
        // Every line is forced to its full cached text, so a skipped run fades out a complete
        // screen rather than half-typed lines.
        RestoreOriginalTextVisibility();
        ResetJitter();
        if (logoRoutine != null)
        {
            StopCoroutine(logoRoutine);
            logoRoutine = null;
        }

        float duration = Mathf.Max(0f, finishFadeSeconds);
        // Fades from the current alpha, which the skip path has reset to the original value.
        float bootStartAlpha = bootCanvasGroup != null ? bootCanvasGroup.alpha : 1f;
        float extraStartAlpha = 0f;

        if (extraFadeOutImage != null)
        {
            // Caching before activation keeps the authored color as the reference for later
            // restores, even if the overlay was never touched before.
            if (!hasOriginalExtraFadeOutImageColor)
            {
                CacheExtraFadeOutImageColor();
            }

            extraFadeOutImage.gameObject.SetActive(true);
            extraStartAlpha = extraFadeOutImage.color.a;
        }

        // The sound starts before the fade so the music delay and fade it schedules line up with
        // the visual fade.
        float finishSoundDuration = PlayFinishSound();

        if (duration <= 0f)
        {
            SetBootAlpha(0f);
            SetExtraFadeOutImageAlpha(0f);
            SetCrtFinishFadeProgress(1f);
        }
        else
        {
            float elapsed = 0f;
            // SmoothStep easing drives all three fades from the same value, so the window, the
            // overlay and CRT intensity arrive together.
            while (elapsed < duration)
            {
                float t = Mathf.Clamp01(elapsed / duration);
                float eased = Mathf.SmoothStep(0f, 1f, t);
                SetBootAlpha(Mathf.Lerp(bootStartAlpha, 0f, eased));
                SetExtraFadeOutImageAlpha(Mathf.Lerp(extraStartAlpha, 0f, eased));
                SetCrtFinishFadeProgress(eased);
                elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                yield return null;
            }

            SetBootAlpha(0f);
            SetExtraFadeOutImageAlpha(0f);
            SetCrtFinishFadeProgress(1f);
        }

        // Hands CRT control back to the settings service once the blend has reached the player's
        // target.
        RestoreCrtSettingsAfterOverride();

        // Set before any further wait or deactivation, so the OnDisable caused by deactivation
        // does not undo the finished fade.
        finishedNaturally = true;

        if (disableExtraFadeOutImageObjectOnFinish && extraFadeOutImage != null)
        {
            extraFadeOutImage.gameObject.SetActive(false);
        }

        // For example, a 3 s finish clip with a 2 s fade waits one more second; a shorter clip
        // adds nothing.
        float postFinishWait = Mathf.Max(0f, finishSoundDuration - duration);
        if (postFinishWait > 0f)
        {
            yield return Wait(postFinishWait);
        }

        // IsBootActive turns false here, after the finish sound tail, not when the fade starts.
        ClearActiveBoot();

        if (disableBootWindowOnFinish)
        {
            gameObject.SetActive(false);
        }

        bootRoutine = null;
    }


    /// <summary>
    /// Clears the static only if it still refers to this instance.
    /// </summary>
    private void ClearActiveBoot()
    {
        if (activeBoot == this)
        {
            activeBoot = null;
        }
    }

    /// <summary>
    /// Stops the skip watcher so the hint cannot trigger a second ending, and records through
    /// GameSettingsService, when present, that the BIOS was seen.
    /// </summary>
    private void BeginBootEnding()
    {
        bootEndingStarted = true;
        if (skipWatchRoutine != null)
        {
            StopCoroutine(skipWatchRoutine);
            skipWatchRoutine = null;
        }

        if (GameSettingsService.HasInstance)
        {
            GameSettingsService.Instance.MarkBiosSeen();
        }
    }

    /// <summary>
    /// Decides once whether skipping is allowed, then waits for the boot sequence. It shows the
    /// hint and polls input each frame until the ending starts.
    /// </summary>
    private IEnumerator WatchForSkipRoutine()
    {
        // Poll one frame late so callers already inside an OnPointerClick
        // dispatch can't have their click leak into the skip-input check.
        yield return null;

        if (!CanSkipBoot())
        {
            skipWatchRoutine = null;
            yield break;
        }

        // Waits through the startup gate. If a natural or skipped ending starts first, the hint is
        // never shown.
        while (!bootEndingStarted && !bootSequenceStarted)
        {
            yield return null;
        }

        if (bootEndingStarted)
        {
            skipWatchRoutine = null;
            yield break;
        }

        SetSkipHintVisible(true);
        // Uses unscaled time so the grace window holds even if time scale is zero.
        float inputOpensAt = Time.unscaledTime + SkipInputGraceSeconds;
        while (!bootEndingStarted)
        {
            if (Time.unscaledTime >= inputOpensAt && HasSkipInput())
            {
                skipWatchRoutine = null;
                SkipToBootEnding();
                yield break;
            }

            yield return null;
        }

        skipWatchRoutine = null;
    }

    /// <summary>
    /// Skipping needs AllowSkip and either a BIOS-seen setting or a save that existed at startup,
    /// so a fresh first run always plays the full boot.
    /// </summary>
    private bool CanSkipBoot()
    {
        if (!AllowSkip)
        {
            return false;
        }

        if (GameSettingsService.HasInstance && GameSettingsService.Instance.BiosSeen)
        {
            return true;
        }

        return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HadExistingSaveAtStartup;
    }

    /// <summary>
    /// Reads legacy input for any key or the three main mouse buttons. It ignores frames where a
    /// modifier, OS or capture key went down, so those never skip.
    /// </summary>
    private static bool HasSkipInput()
    {
        try
        {
            // A frame where one of these keys went down returns false even if another key was
            // pressed in the same frame.
            if (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt)
                || Input.GetKeyDown(KeyCode.LeftWindows) || Input.GetKeyDown(KeyCode.RightWindows)
                || Input.GetKeyDown(KeyCode.LeftCommand) || Input.GetKeyDown(KeyCode.RightCommand)
                || Input.GetKeyDown(KeyCode.Print) || Input.GetKeyDown(KeyCode.SysReq)
                || Input.GetKeyDown(KeyCode.F12))
            {
                return false;
            }

            return Input.anyKeyDown || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2);
        }
        catch (InvalidOperationException)
        {
            // The legacy Input API throws InvalidOperationException when the project only has the
            // new Input System active; that case is treated as no input.
            return false;
        }
    }

    /// <summary>
    /// Cuts the run short: stops boot coroutines while keeping the CRT override, silences the audio
    /// source, and fires the ending event if it has not fired yet. It then shows the logo fully and
    /// starts the shared fade.
    /// </summary>
    private void SkipToBootEnding()
    {
        if (bootEndingStarted || !isActiveAndEnabled)
        {
            return;
        }

        StopBootRoutines();

        if (ResolveAudioSource())
        {
            audioSource.Stop();
        }

        // Starts the ambient loop immediately on skip. The invoked flag stops a timer that already
        // fired from starting it again.
        if (bootStartClip != null && bootStartClip.length > 0f)
        {
            InvokeBootStartClipEnding();
        }

        ResetBootAlpha();
        if (logoCanvasGroup != null)
        {
            logoCanvasGroup.alpha = 1f;
            logoRevealCompleted = true;
        }

        // Matches the natural path, where onBootFinished is only raised when lines were played.
        if (orderedTexts.Count > 0)
        {
            onBootFinished?.Invoke();
        }

        bootRoutine = StartCoroutine(FadeOutAndFinishBoot());
    }

    /// <summary>
    /// The hint is created lazily on the first show. Hiding before that, or when no style template
    /// exists, does nothing.
    /// </summary>
    private void SetSkipHintVisible(bool visible)
    {
        if (visible && skipHintLabel == null)
        {
            skipHintLabel = CreateSkipHintLabel();
        }
        if (skipHintLabel == null)
        {
            return;
        }

        if (visible)
        {
            ApplySkipHintText();
        }

        skipHintLabel.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Builds the hint from the first collected text's font, material, size and cached color. It
    /// returns null when there is no text to copy from, and then no hint is shown.
    /// </summary>
    private TextMeshProUGUI CreateSkipHintLabel()
    {
        TMP_Text exampleBootText = null;
        foreach (TMP_Text text in collectedTexts)
        {
            if (text != null)
            {
                exampleBootText = text;
                break;
            }
        }
        if (exampleBootText == null)
        {
            return null;
        }

        GameObject hintObject = new GameObject(SkipHintObjectName, typeof(RectTransform))
        {
            layer = gameObject.layer
        };
        RectTransform hintRect = (RectTransform)hintObject.transform;
        hintRect.SetParent(transform, false);
        hintRect.anchorMin = new Vector2(1f, 0f);
        hintRect.anchorMax = new Vector2(1f, 0f);
        hintRect.pivot = new Vector2(1f, 0f);
        hintRect.anchoredPosition = new Vector2(-100f, SkipHintMargin);
        // Anchored and pivoted at the bottom-right corner, 1600 wide and two text lines tall, so
        // right-aligned text grows leftward from the corner.
        hintRect.sizeDelta = new Vector2(SkipHintWidth, exampleBootText.fontSize * 2f);

        TextMeshProUGUI label = hintObject.AddComponent<TextMeshProUGUI>();
        skipHintBiosFont = exampleBootText.font;
        skipHintBiosMaterial = exampleBootText.fontSharedMaterial;
        label.fontSize = exampleBootText.fontSize;
        Color bootColor = originalColors.TryGetValue(exampleBootText, out Color originalColor)
            ? originalColor
            : exampleBootText.color;
        // Blends 70% of the way from black to the boot color, giving a dimmer version of the boot
        // text color.
        label.color = Color.Lerp(Color.black, bootColor, SkipHintBrightness);
        label.alignment = TextAlignmentOptions.BottomRight;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Sets the localized hint text each time it is shown. It swaps to the game's base font and its
    /// material when the BIOS font lacks glyphs for that text.
    /// </summary>
    private void ApplySkipHintText()
    {
        string text = Loc.Get(SkipHintKey);
        TMP_FontAsset biosFont = skipHintBiosFont;
        Material biosMaterial = skipHintBiosMaterial;
        // The fallback applies only when the BIOS font exists but lacks characters, and a base
        // font is available from the game root's font config.
        if (biosFont != null && !biosFont.HasCharacters(text)
            && InternetCafeGameRoot.HasInstance
            && InternetCafeGameRoot.Instance.FontConfig != null
            && InternetCafeGameRoot.Instance.FontConfig.BaseFontAsset != null)
        {
            biosFont = InternetCafeGameRoot.Instance.FontConfig.BaseFontAsset;
            biosMaterial = biosFont.material;
        }

        if (biosFont != null)
        {
            skipHintLabel.font = biosFont;
        }
        if (biosMaterial != null)
        {
            skipHintLabel.fontSharedMaterial = biosMaterial;
        }
        skipHintLabel.text = text;
    }

    /// <summary>
    /// Picks an animation by style after a style-dependent pre-pause. Whatever the animation left
    /// behind, it ends with the full original text, all characters visible and the cached color.
    /// </summary>
    private IEnumerator AnimateLine(TMP_Text text, string original, float duration)
    {
        BootLineStyle style = GetResolvedLineStyle(text, original);
        // For example, a 1 s line starting with "verifying" waits 0.28 s and animates for 0.72 s.
        float prePauseDuration = duration * GetPrePauseRatio(original, style);
        float activeDuration = Mathf.Max(0.01f, duration - prePauseDuration);
        if (prePauseDuration > 0f)
        {
            yield return Wait(prePauseDuration);
        }

        switch (style)
        {
            case BootLineStyle.MemoryTest:
                if (animateMemoryTest)
                {
                    yield return AnimateMemoryLine(text, original, activeDuration);
                }
                else
                {
                    yield return AnimateTypedLine(text, original, activeDuration, 1, 3);
                }
                break;
            case BootLineStyle.DotRun:
                if (animateDotRuns)
                {
                    yield return AnimateDotRunLine(text, original, activeDuration);
                }
                else
                {
                    yield return AnimateTypedLine(text, original, activeDuration, 1, 3);
                }
                break;
            case BootLineStyle.Detecting:
                yield return AnimateDetectingLine(text, original, activeDuration);
                break;
            case BootLineStyle.Header:
                yield return AnimateTypedLine(text, original, activeDuration, 2, 5);
                break;
            case BootLineStyle.FinalWait:
                yield return AnimateFinalWaitLine(text, original, activeDuration);
                break;
            default:
                yield return AnimateTypedLine(text, original, activeDuration, 1, 4);
                break;
        }

        // The final reset matters because the memory and dot animations rewrite text.text with
        // intermediate strings.
        text.text = original;
        text.maxVisibleCharacters = int.MaxValue;
        RestoreTextColor(text);
        text.ForceMeshUpdate();
    }

    /// <summary>
    /// Reveals the whole string through maxVisibleCharacters in random or average-sized steps,
    /// waiting between steps. If it finishes early it pads to the duration; random delays can also
    /// make it run longer.
    /// </summary>
    private IEnumerator AnimateTypedLine(TMP_Text text, string content, float duration, int minStep, int maxStep)
    {
        text.text = content;
        text.maxVisibleCharacters = 0;
        RestoreTextColor(text);
        text.ForceMeshUpdate();

        // Counts TMP's parsed characters rather than string length, and treats an empty line as
        // one character so the loop runs once.
        int charCount = Mathf.Max(1, text.textInfo.characterCount);
        int visible = 0;
        float elapsed = 0f;
        int averageStep = Mathf.Max(1, Mathf.RoundToInt((minStep + maxStep) * 0.5f));
        // For example, 20 characters with steps 1–3 gives an average step of 2, 10 updates and a
        // 0.1 s base delay for a 1 s line.
        int estimatedUpdates = Mathf.Max(1, Mathf.CeilToInt(charCount / (float)averageStep));
        float baseDelay = duration / estimatedUpdates;

        while (visible < charCount)
        {
            int step = ShouldUseRandomTypingCadence() ? UnityEngine.Random.Range(minStep, maxStep + 1) : averageStep;
            visible = Mathf.Min(charCount, visible + Mathf.Max(1, step));
            text.maxVisibleCharacters = visible;
            RestoreTextColor(text);
            text.ForceMeshUpdate();

            TryPlayKeyTick();

            float wait = ShouldUseRandomTypingCadence()
                ? baseDelay * UnityEngine.Random.Range(0.55f, 1.25f)
                : baseDelay;
            wait *= GetTypingDelayMultiplier(GetLastRevealedCharacter(content, visible));
            elapsed += wait;
            yield return Wait(wait);
        }

        // Pads short runs to the requested duration. An overrun is not trimmed.
        if (elapsed < duration)
        {
            yield return Wait(duration - elapsed);
        }

        RestoreTextColor(text);
    }

    /// <summary>
    /// Splits the line at its first run of three or more dots. It types the prefix, adds dots one
    /// per step, pauses, then appends the result. A line without "..." is typed normally.
    /// </summary>
    private IEnumerator AnimateDotRunLine(TMP_Text text, string original, float duration)
    {
        int dotStart = original.IndexOf("...", StringComparison.Ordinal);
        if (dotStart < 0)
        {
            yield return AnimateTypedLine(text, original, duration, 1, 3);
            yield break;
        }

        int dotEnd = dotStart;
        while (dotEnd < original.Length && original[dotEnd] == '.')
        {
            dotEnd++;
        }

        string prefix = original.Substring(0, dotStart);
        string dots = original.Substring(dotStart, dotEnd - dotStart);
        string suffix = original.Substring(dotEnd);

        // For example, for a 2 s line "Checking drives...OK": typing takes 0.7 s, dots 0.76 s and
        // the 0.54 s left holds a 0.32 s pause and 0.22 s for "OK".
        float typeDuration = duration * 0.35f;
        float dotsDuration = duration * 0.38f;
        float remainingDuration = Mathf.Max(0f, duration - typeDuration - dotsDuration);
        float resultPauseDuration = GetPostDotResultPauseDuration(suffix, duration, remainingDuration);
        float suffixDuration = Mathf.Max(0.01f, remainingDuration - resultPauseDuration);

        yield return AnimateDirectTextBuild(text, prefix, typeDuration, 2, 5);

        int dotCount = Mathf.Max(1, dots.Length);
        float dotDelay = dotsDuration / dotCount;
        for (int i = 1; i <= dotCount; i++)
        {
            // Each dot count rebuilds the whole text and lifts the visible limit that the prefix
            // build left unlimited.
            text.text = prefix + new string('.', i);
            text.maxVisibleCharacters = int.MaxValue;
            text.ForceMeshUpdate();
            TryPlayKeyTick();
            yield return Wait(dotDelay);
        }

        if (!string.IsNullOrEmpty(suffix))
        {
            if (resultPauseDuration > 0f)
            {
                yield return Wait(resultPauseDuration);
            }

            yield return AnimateAppend(text, prefix + dots, suffix, suffixDuration, 4, 8);
        }
        else
        {
            yield return Wait(remainingDuration);
        }
    }

    /// <summary>
    /// Same split as AnimateDotRunLine with a shorter typing share, 28% against 36% for dots. It
    /// also plays the OK tick just before the result text is appended.
    /// </summary>
    private IEnumerator AnimateDetectingLine(TMP_Text text, string original, float duration)
    {
        int dotStart = original.IndexOf("...", StringComparison.Ordinal);
        if (dotStart < 0)
        {
            yield return AnimateTypedLine(text, original, duration, 1, 3);
            yield break;
        }

        int dotEnd = dotStart;
        while (dotEnd < original.Length && original[dotEnd] == '.')
        {
            dotEnd++;
        }

        string prefix = original.Substring(0, dotStart);
        string dots = original.Substring(dotStart, dotEnd - dotStart);
        string suffix = original.Substring(dotEnd);

        float typeDuration = duration * 0.28f;
        float dotsDuration = duration * 0.36f;
        float remainingDuration = Mathf.Max(0f, duration - typeDuration - dotsDuration);
        float resultPauseDuration = GetPostDotResultPauseDuration(suffix, duration, remainingDuration);
        float suffixDuration = Mathf.Max(0.01f, remainingDuration - resultPauseDuration);

        yield return AnimateDirectTextBuild(text, prefix, typeDuration, 2, 5);

        int dotCount = Mathf.Max(1, dots.Length);
        float dotDelay = dotsDuration / dotCount;
        for (int i = 1; i <= dotCount; i++)
        {
            text.text = prefix + new string('.', i);
            text.maxVisibleCharacters = int.MaxValue;
            text.ForceMeshUpdate();
            TryPlayKeyTick();
            yield return Wait(dotDelay);
        }

        if (!string.IsNullOrEmpty(suffix))
        {
            if (resultPauseDuration > 0f)
            {
                yield return Wait(resultPauseDuration);
            }

            // Plays at 0.35 volume. It only plays when a result suffix exists, whatever that
            // suffix says.
            PlaySound(okTickClip, 0.35f);
            yield return AnimateAppend(text, prefix + dots, suffix, suffixDuration, 4, 8);
        }
        else
        {
            yield return Wait(remainingDuration);
        }
    }

    /// <summary>
    /// A blank suffix or no time left means no pause. Otherwise the pause is the ratio of the whole
    /// line, capped at 75% of the remaining time so the result always gets at least a quarter.
    /// </summary>
    private float GetPostDotResultPauseDuration(string suffix, float duration, float remainingDuration)
    {
        if (string.IsNullOrWhiteSpace(suffix) || duration <= 0f || remainingDuration <= 0f)
        {
            return 0f;
        }

        float pauseDuration = duration * Mathf.Clamp(postDotResultPauseRatio, 0f, 0.5f);
        return Mathf.Min(pauseDuration, remainingDuration * 0.75f);
    }

    /// <summary>
    /// Finds the first number after the first colon and counts up to it in chunked, eased steps. It
    /// then shows the line with an OK result and finally puts back the cached text. Any parse
    /// failure types the line normally.
    /// </summary>
    private IEnumerator AnimateMemoryLine(TMP_Text text, string original, float duration)
    {
        int colonIndex = original.IndexOf(':');
        if (colonIndex < 0)
        {
            yield return AnimateTypedLine(text, original, duration, 1, 3);
            yield break;
        }

        // Takes the first run of digits after the colon; the digits before it become part of the
        // prefix text.
        int digitStart = -1;
        for (int i = colonIndex + 1; i < original.Length; i++)
        {
            if (char.IsDigit(original[i]))
            {
                digitStart = i;
                break;
            }
        }

        if (digitStart < 0)
        {
            yield return AnimateTypedLine(text, original, duration, 1, 3);
            yield break;
        }

        int digitEnd = digitStart;
        while (digitEnd < original.Length && char.IsDigit(original[digitEnd]))
        {
            digitEnd++;
        }

        string numberText = original.Substring(digitStart, digitEnd - digitStart);
        if (!int.TryParse(numberText, out int finalMemory))
        {
            yield return AnimateTypedLine(text, original, duration, 1, 3);
            yield break;
        }

        string prefix = original.Substring(0, digitStart);
        string trailing = original.Substring(digitEnd);

        // About 18% of the line types the prefix, 62% runs the counter and 20% holds the result.
        // Prefix padding and the extra counter step can stretch this.
        yield return AnimateDirectTextBuild(text, prefix, duration * 0.18f, 2, 5);

        int steps = Mathf.Max(4, memoryCountSteps);
        float rampDuration = duration * 0.62f;
        float stepDelay = rampDuration / steps;
        int chunkSize = Mathf.Max(1, memoryChunkSizeK);
        // For example, with "Memory Test: 640K", 18 steps, chunk 64 and exponent 1.35: step 9
        // gives 0.5^1.35 ≈ 0.392, 640 × 0.392 ≈ 251, shown as 192K.
        int startMemory = Mathf.Clamp(memoryStartValueK, 0, finalMemory);
        float exponent = Mathf.Max(0.01f, memoryRampExponent);
        string intermediateSuffix = GetMemoryIntermediateSuffix(trailing);

        // Inclusive loop, so the last step always shows the exact final value; AlignMemoryValue
        // passes the final value through unrounded.
        for (int i = 0; i <= steps; i++)
        {
            double t = Math.Pow(i / (double)steps, exponent);
            int memory = startMemory + (int)Math.Round((finalMemory - startMemory) * t);
            memory = AlignMemoryValue(memory, startMemory, finalMemory, chunkSize);
            text.text = prefix + memory + intermediateSuffix;
            text.maxVisibleCharacters = int.MaxValue;
            text.ForceMeshUpdate();
            TryPlayKeyTick();
            yield return Wait(stepDelay);
        }

        // The check looks anywhere in the line, case-insensitively. "OK" inside the prefix counts
        // as present, so no second OK is added.
        bool hasTrailingOk = original.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0;
        if (hasTrailingOk)
        {
            text.text = original;
        }
        else
        {
            text.text = memoryShowsOkAtEnd ? original + " OK" : original;
        }

        text.maxVisibleCharacters = int.MaxValue;
        text.ForceMeshUpdate();

        // The appended OK stays up for this hold only. The reset below and AnimateLine's reset
        // return to the cached line.
        yield return Wait(duration * 0.2f);
        text.text = original;
        text.ForceMeshUpdate();
    }

    /// <summary>
    /// Uses dot-run pacing when dots are animated and the line has "...", otherwise plain typing.
    /// It never uses the dedicated Detecting style.
    /// </summary>
    private IEnumerator AnimateFinalWaitLine(TMP_Text text, string original, float duration)
    {
        if (animateDotRuns && original.Contains("..."))
        {
            yield return AnimateDotRunLine(text, original, duration);
        }
        else
        {
            yield return AnimateTypedLine(text, original, duration, 1, 3);
        }
    }

    /// <summary>
    /// Builds the target by rewriting text.text with growing substrings, unlike AnimateTypedLine
    /// which only changes the visible count. Rich-text tags can therefore appear half-built during
    /// the animation.
    /// </summary>
    private IEnumerator AnimateDirectTextBuild(TMP_Text text, string target, float duration, int minStep, int maxStep)
    {
        text.text = string.Empty;
        text.maxVisibleCharacters = int.MaxValue;
        RestoreTextColor(text);
        text.ForceMeshUpdate();

        int visible = 0;
        int charCount = Mathf.Max(1, target.Length);
        float elapsed = 0f;
        int averageStep = Mathf.Max(1, Mathf.RoundToInt((minStep + maxStep) * 0.5f));
        int estimatedUpdates = Mathf.Max(1, Mathf.CeilToInt(charCount / (float)averageStep));
        float baseDelay = duration / estimatedUpdates;

        while (visible < target.Length)
        {
            int step = ShouldUseRandomTypingCadence() ? UnityEngine.Random.Range(minStep, maxStep + 1) : averageStep;
            visible = Mathf.Min(target.Length, visible + Mathf.Max(1, step));
            // Reveals by string length, so a multi-character step can cut a tag or surrogate pair
            // until the next step completes it.
            text.text = target.Substring(0, visible);
            text.ForceMeshUpdate();
            TryPlayKeyTick();

            float wait = ShouldUseRandomTypingCadence()
                ? baseDelay * UnityEngine.Random.Range(0.6f, 1.2f)
                : baseDelay;
            wait *= GetTypingDelayMultiplier(GetLastRevealedCharacter(target, visible));
            elapsed += wait;
            yield return Wait(wait);
        }

        if (elapsed < duration)
        {
            yield return Wait(duration - elapsed);
        }
    }

    /// <summary>
    /// Keeps baseText fixed and types appendText after it in steps. Timing and padding work like
    /// the other builders.
    /// </summary>
    private IEnumerator AnimateAppend(TMP_Text text, string baseText, string appendText, float duration, int minStep, int maxStep)
    {
        int visible = 0;
        int charCount = Mathf.Max(1, appendText.Length);
        float elapsed = 0f;
        int averageStep = Mathf.Max(1, Mathf.RoundToInt((minStep + maxStep) * 0.5f));
        int estimatedUpdates = Mathf.Max(1, Mathf.CeilToInt(charCount / (float)averageStep));
        float baseDelay = duration / estimatedUpdates;

        while (visible < appendText.Length)
        {
            int step = ShouldUseRandomTypingCadence() ? UnityEngine.Random.Range(minStep, maxStep + 1) : averageStep;
            visible = Mathf.Min(appendText.Length, visible + Mathf.Max(1, step));
            text.text = baseText + appendText.Substring(0, visible);
            text.maxVisibleCharacters = int.MaxValue;
            text.ForceMeshUpdate();
            TryPlayKeyTick();

            float wait = ShouldUseRandomTypingCadence()
                ? baseDelay * UnityEngine.Random.Range(0.55f, 1.2f)
                : baseDelay;
            wait *= GetTypingDelayMultiplier(GetLastRevealedCharacter(appendText, visible));
            elapsed += wait;
            yield return Wait(wait);
        }

        if (elapsed < duration)
        {
            yield return Wait(duration - elapsed);
        }
    }

    /// <summary>
    /// Toggles the cursor suffix on the cached line text, starting visible. For example, a 1 s hold
    /// at 0.16 s runs 7 toggles and lasts about 1.12 s, ending without the cursor.
    /// </summary>
    private IEnumerator BlinkCursor(TMP_Text text, float duration)
    {
        if (!originalTexts.TryGetValue(text, out string baseText))
        {
            baseText = text.text;
        }

        float elapsed = 0f;
        bool visible = false;
        while (elapsed < duration)
        {
            visible = !visible;
            text.text = visible ? baseText + waitCursor : baseText;
            text.maxVisibleCharacters = int.MaxValue;
            text.ForceMeshUpdate();
            yield return Wait(cursorBlinkInterval);
            elapsed += cursorBlinkInterval;
        }

        text.text = baseText;
        text.maxVisibleCharacters = int.MaxValue;
        text.ForceMeshUpdate();
    }

    /// <summary>
    /// Randomly dims the whole window in 35 ms frames for the flicker length, with optional jitter,
    /// then restores both. Without flicker, without a canvas group or with reduce motion, it only
    /// waits the same time.
    /// </summary>
    private IEnumerator PowerOnFlicker()
    {
        if (!useWholeScreenFlicker || bootCanvasGroup == null || IsReduceMotionEnabled())
        {
            yield return Wait(powerOnFlickerSeconds);
            yield break;
        }

        float elapsed = 0f;
        float interval = 0.035f;
        while (elapsed < powerOnFlickerSeconds)
        {
            // Each frame has a 65% chance of full alpha; otherwise it shows 25–70% of it. For
            // example, 0.28 s gives 8 frames.
            bootCanvasGroup.alpha = UnityEngine.Random.value > 0.35f
                ? originalBootAlpha
                : originalBootAlpha * UnityEngine.Random.Range(0.25f, SkipHintBrightness);

            if (useMicroJitter && jitterTarget != null)
            {
                jitterTarget.anchoredPosition = originalJitterPosition + UnityEngine.Random.insideUnitCircle * 1.25f;
            }

            yield return Wait(interval);
            elapsed += interval;
        }

        ResetBootAlpha();
        ResetJitter();
    }

    /// <summary>
    /// Restarts the logo reveal from its current alpha unless the logo is missing or already
    /// completed. Calling it again while a reveal is running restarts that reveal.
    /// </summary>
    private void StartLogoReveal()
    {
        if (logoCanvasGroup == null || logoRevealCompleted)
        {
            return;
        }

        if (logoRoutine != null)
        {
            StopCoroutine(logoRoutine);
        }

        logoRoutine = StartCoroutine(LogoRevealRoutine());
    }

    /// <summary>
    /// Same guards as StartLogoReveal, but the running reveal is replaced by one that waits first.
    /// </summary>
    private void StartLogoRevealAfterDelay(float delay)
    {
        if (logoCanvasGroup == null || logoRevealCompleted)
        {
            return;
        }

        if (logoRoutine != null)
        {
            StopCoroutine(logoRoutine);
        }

        logoRoutine = StartCoroutine(LogoRevealAfterDelayRoutine(delay));
    }

    private IEnumerator LogoRevealAfterDelayRoutine(float delay)
    {
        if (delay > 0f)
        {
            yield return Wait(delay);
        }

        yield return LogoRevealRoutine();
    }

    /// <summary>
    /// Length is a ratio of the current timeline with a 10 ms floor. The default FlickerThenStep
    /// mode uses 28% of it for a noisy ramp and 72% for steps; afterwards alpha is forced to 1 with
    /// an optional punch.
    /// </summary>
    private IEnumerator LogoRevealRoutine()
    {
        if (logoCanvasGroup == null)
        {
            logoRoutine = null;
            yield break;
        }

        // For example, 5.8 s × 0.42 ≈ 2.44 s, split into about 0.68 s of flicker and 1.75 s of
        // steps.
        float duration = Mathf.Max(0.01f, Mathf.Max(0f, currentBootTimelineDuration) * Mathf.Clamp01(logoRevealDurationRatio));

        switch (logoRevealMode)
        {
            case LogoRevealMode.FlickerRamp:
                yield return LogoFlickerRamp(duration);
                break;
            case LogoRevealMode.StepReveal:
                yield return LogoStepReveal(duration, scanlineApproximation: false);
                break;
            case LogoRevealMode.ScanlineReveal:
                yield return LogoStepReveal(duration, scanlineApproximation: true);
                break;
            default:
                // Every mode without its own case reveals this way, including the FlickerThenStep
                // default.
                yield return LogoFlickerRamp(duration * 0.28f);
                yield return LogoStepReveal(duration * 0.72f, scanlineApproximation: false);
                break;
        }

        logoCanvasGroup.alpha = 1f;
        if (logoFinalPunch)
        {
            yield return ScreenPunch(postLinePunchSeconds);
        }

        logoRevealCompleted = true;
        logoRoutine = null;
    }

    /// <summary>
    /// Ramps alpha linearly over the duration with added noise, in random 35–85 ms frames. Elapsed
    /// time advances by the frame length before waiting, so the last frame can end just past the
    /// duration.
    /// </summary>
    private IEnumerator LogoFlickerRamp(float duration)
    {
        float safeDuration = Mathf.Max(0.01f, duration);
        float elapsed = 0f;
        while (elapsed < safeDuration)
        {
            float t = elapsed / safeDuration;
            float ramp = Mathf.Lerp(0f, 1f, t);
            // With noise 0.22, each frame adds between −0.22 and about +0.12, so the ramp mostly
            // lags its target and flickers darker.
            float noise = UnityEngine.Random.Range(-logoFlickerNoise, logoFlickerNoise * 0.55f);
            logoCanvasGroup.alpha = Mathf.Clamp01(ramp + noise);
            float stepDuration = UnityEngine.Random.Range(0.035f, 0.085f);
            elapsed += stepDuration;
            yield return Wait(stepDuration);
        }
    }

    /// <summary>
    /// Raises alpha in discrete steps along a SmoothStep curve, or a power curve when imitating
    /// scanlines. It holds each step for a random time and sometimes dips briefly between steps.
    /// </summary>
    private IEnumerator LogoStepReveal(float duration, bool scanlineApproximation)
    {
        int steps = Mathf.Max(1, logoRevealSteps);
        float minimumHold = Mathf.Max(0f, Mathf.Min(logoStepHoldMin, logoStepHoldMax));
        float maximumHold = Mathf.Max(minimumHold, Mathf.Max(logoStepHoldMin, logoStepHoldMax));
        float defaultHold = Mathf.Max(0.001f, duration / steps);
        for (int i = 1; i <= steps; i++)
        {
            float phase = i / (float)steps;
            float alpha = scanlineApproximation
                ? Mathf.Pow(phase, 1.35f)
                : Mathf.SmoothStep(0f, 1f, phase);
            logoCanvasGroup.alpha = Mathf.Clamp01(alpha);

            // A positive max hold picks a random hold, which the cap below limits to 1.6× the even
            // share. For example, 1.75 s over 8 steps gives 0.22 s shares, capping holds at 0.35
            // s.
            float hold = maximumHold > 0f ? UnityEngine.Random.Range(minimumHold, maximumHold) : defaultHold;
            if (duration > 0f)
            {
                hold = Mathf.Min(hold, defaultHold * 1.6f);
            }

            // Dips happen on 28% of steps other than the last, for at most 25 ms or 30% of the
            // hold, then restore the step alpha.
            if (logoFlickerNoise > 0f && i < steps && UnityEngine.Random.value < 0.28f)
            {
                float stableAlpha = logoCanvasGroup.alpha;
                logoCanvasGroup.alpha = Mathf.Clamp01(stableAlpha - UnityEngine.Random.Range(0f, logoFlickerNoise));
                yield return Wait(Mathf.Min(0.025f, hold * 0.3f));
                logoCanvasGroup.alpha = stableAlpha;
            }

            yield return Wait(hold);
        }
    }

    /// <summary>
    /// Stops any running reveal and snaps the logo fully visible, with the optional punch.
    /// Completed or missing logos return immediately.
    /// </summary>
    private IEnumerator CompleteLogoRevealIfNeeded()
    {
        if (logoCanvasGroup == null || logoRevealCompleted)
        {
            yield break;
        }

        if (logoRoutine != null)
        {
            StopCoroutine(logoRoutine);
            logoRoutine = null;
        }

        logoCanvasGroup.alpha = 1f;
        logoRevealCompleted = true;

        if (logoFinalPunch)
        {
            yield return ScreenPunch(postLinePunchSeconds);
        }
    }

    /// <summary>
    /// Briefly dims the window to 88–100% and jitters within 0.85 units in 16 ms frames, then
    /// restores both. Reduce motion keeps the time but drops the effect.
    /// </summary>
    private IEnumerator ScreenPunch(float duration)
    {
        if (duration <= 0f)
        {
            yield break;
        }

        if (IsReduceMotionEnabled())
        {
            yield return Wait(duration);
            yield break;
        }

        float elapsed = 0f;
        float interval = 0.016f;
        while (elapsed < duration)
        {
            if (useWholeScreenFlicker && bootCanvasGroup != null)
            {
                bootCanvasGroup.alpha = originalBootAlpha * UnityEngine.Random.Range(0.88f, 1f);
            }

            if (useMicroJitter && jitterTarget != null)
            {
                jitterTarget.anchoredPosition = originalJitterPosition + UnityEngine.Random.insideUnitCircle * 0.85f;
            }

            elapsed += interval;
            yield return Wait(interval);
        }

        ResetBootAlpha();
        ResetJitter();
    }

    /// <summary>
    /// Chooses a style by ordered checks: wait-object name, then lowercase prefixes, then dots,
    /// then header words, and finally plain fast typing. Earlier checks take priority, so "memory
    /// test..." is a memory line and not a dot run.
    /// </summary>
    private BootLineStyle GetLineStyle(TMP_Text text, string value)
    {
        string objectName = text != null ? text.gameObject.name : string.Empty;
        string normalized = value.ToLowerInvariant();

        // Substring match on the object name, so any object whose name contains the wait name also
        // gets the final-wait style.
        if (!string.IsNullOrWhiteSpace(waitTextObjectName) &&
            objectName.IndexOf(waitTextObjectName, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return BootLineStyle.FinalWait;
        }

        if (normalized.StartsWith("initializing system"))
        {
            return BootLineStyle.FinalWait;
        }

        if (normalized.StartsWith("memory test"))
        {
            return BootLineStyle.MemoryTest;
        }

        if (normalized.StartsWith("detecting "))
        {
            return BootLineStyle.Detecting;
        }

        // Any line with three dots is a dot run unless an earlier prefix check already matched.
        if (value.Contains("...") || value.Contains("........"))
        {
            return BootLineStyle.DotRun;
        }

        if (normalized.StartsWith("grindwill") ||
            normalized.StartsWith("copyright") ||
            normalized.Contains("bios revision"))
        {
            return BootLineStyle.Header;
        }

        return BootLineStyle.FastType;
    }

    /// <summary>
    /// A manual entry's style override beats the text-based detection, but only while manual mode
    /// is on.
    /// </summary>
    private BootLineStyle GetResolvedLineStyle(TMP_Text text, string value)
    {
        if (useManualBootScript &&
            manualLineConfigs.TryGetValue(text, out BootScriptLine manualLine) &&
            manualLine.useStyleOverride)
        {
            return manualLine.styleOverride;
        }

        return GetLineStyle(text, value);
    }

    /// <summary>
    /// Weight comes from the style of the cached text, with longer plain lines weighing more,
    /// multiplied by any manual multiplier. For example, a 71-character plain line weighs 0.9 and
    /// with multiplier 2 weighs 1.8.
    /// </summary>
    private float GetLineWeight(TMP_Text text)
    {
        string value = originalTexts.TryGetValue(text, out string original) ? original : text.text;
        BootLineStyle style = GetResolvedLineStyle(text, value);
        float weight = style switch
        {
            BootLineStyle.MemoryTest => 1.65f,
            BootLineStyle.Detecting => 1.05f,
            BootLineStyle.DotRun => 1.10f,
            BootLineStyle.FinalWait => 1.35f,
            BootLineStyle.Header => 0.58f,
            _ => value.Length > 70 ? 0.9f : 0.72f,
        };

        if (manualLineConfigs.TryGetValue(text, out BootScriptLine manualLine))
        {
            weight *= Mathf.Max(0.01f, manualLine.weightMultiplier);
        }

        return Mathf.Max(0.001f, weight);
    }

    /// <summary>
    /// Fraction of a line's time spent waiting before it starts. Headers barely pause, a few
    /// recognized lowercase prefixes pause longer, and final-wait lines pause 36%; everything else
    /// pauses 6%.
    /// </summary>
    private float GetPrePauseRatio(string line, BootLineStyle style)
    {
        string normalized = line.ToLowerInvariant();
        if (style == BootLineStyle.Header)
        {
            return 0.03f;
        }

        if (normalized.StartsWith("intek"))
        {
            return 0.18f;
        }

        if (normalized.StartsWith("grindwill plug"))
        {
            return 0.24f;
        }

        if (normalized.StartsWith("floppy"))
        {
            return 0.22f;
        }

        if (normalized.StartsWith("verifying"))
        {
            return 0.28f;
        }

        if (style == BootLineStyle.FinalWait)
        {
            return 0.36f;
        }

        return 0.06f;
    }

    /// <summary>
    /// Values at or above the final value return it exactly. Others round down to a chunk multiple
    /// and are clamped into start..final, so a start that is not a chunk multiple can appear as a
    /// step.
    /// </summary>
    private int AlignMemoryValue(int value, int startMemory, int finalMemory, int chunkSize)
    {
        if (value >= finalMemory)
        {
            return finalMemory;
        }

        int safeChunkSize = Mathf.Max(1, chunkSize);
        return Mathf.Clamp((value / safeChunkSize) * safeChunkSize, startMemory, finalMemory);
    }

    /// <summary>
    /// Returns the trailing text up to and including its first token, unless that token is OK or
    /// missing, in which case it returns memorySuffix. For example, "K OK" gives "K" and " OK"
    /// gives "K" from the default setting.
    /// </summary>
    private string GetMemoryIntermediateSuffix(string trailing)
    {
        if (!string.IsNullOrEmpty(trailing))
        {
            int tokenStart = 0;
            while (tokenStart < trailing.Length && char.IsWhiteSpace(trailing[tokenStart]))
            {
                tokenStart++;
            }

            int tokenEnd = tokenStart;
            while (tokenEnd < trailing.Length && !char.IsWhiteSpace(trailing[tokenEnd]))
            {
                tokenEnd++;
            }

            if (tokenEnd > tokenStart)
            {
                string token = trailing.Substring(tokenStart, tokenEnd - tokenStart);
                if (!string.Equals(token, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    return trailing.Substring(0, tokenEnd);
                }
            }
        }

        return memorySuffix ?? string.Empty;
    }

    /// <summary>
    /// Searches only the animated lines, by case-insensitive exact name. A blank name always
    /// returns null.
    /// </summary>
    private TMP_Text FindTextByObjectName(string objectName)
    {
        if (string.IsNullOrWhiteSpace(objectName))
        {
            return null;
        }

        foreach (TMP_Text text in orderedTexts)
        {
            if (text != null && string.Equals(text.gameObject.name, objectName, StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Searches every collected text, including blank ones, which lets manual script entries target
    /// placeholders by name.
    /// </summary>
    private TMP_Text FindCollectedTextByObjectName(string objectName)
    {
        if (string.IsNullOrWhiteSpace(objectName))
        {
            return null;
        }

        foreach (TMP_Text text in collectedTexts)
        {
            if (text != null && string.Equals(text.gameObject.name, objectName, StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Random step sizes and delays are turned off while synced so lines stay on the audio
    /// timeline.
    /// </summary>
    private bool ShouldUseRandomTypingCadence()
    {
        return useRandomTypingCadence && !bootAudioSyncActive;
    }

    /// <summary>
    /// Synced runs always return 1. Otherwise punctuation multiplies the wait, and an occasional
    /// long pause can multiply it again, for example 2.2 × 3.0 = 6.6 for a colon.
    /// </summary>
    private float GetTypingDelayMultiplier(char lastCharacter)
    {
        if (bootAudioSyncActive)
        {
            return 1f;
        }

        float multiplier = IsTypingPunctuation(lastCharacter)
            ? Mathf.Max(1f, punctuationPauseMultiplier)
            : 1f;

        if (ShouldUseRandomTypingCadence() && UnityEngine.Random.value < Mathf.Clamp01(longPauseChance))
        {
            float longMin = Mathf.Max(1f, Mathf.Min(longPauseMultiplierMin, longPauseMultiplierMax));
            float longMax = Mathf.Max(longMin, Mathf.Max(longPauseMultiplierMin, longPauseMultiplierMax));
            multiplier *= UnityEngine.Random.Range(longMin, longMax);
        }

        return multiplier;
    }

    /// <summary>
    /// These characters make the next typing wait longer.
    /// </summary>
    private bool IsTypingPunctuation(char character)
    {
        return character == ':' || character == '.' || character == ',' || character == '/' || character == '-';
    }

    /// <summary>
    /// The last character revealed so far, clamped to the string end, or '\0' when nothing is
    /// revealed or the string is empty.
    /// </summary>
    private char GetLastRevealedCharacter(string value, int visible)
    {
        if (string.IsNullOrEmpty(value) || visible <= 0)
        {
            return '\0';
        }

        return value[Mathf.Min(visible - 1, value.Length - 1)];
    }

    /// <summary>
    /// Counts every reveal step, drops odd counts when beep rhythm is on, and then plays a quiet
    /// tick by chance at a random 0.08–0.18 volume.
    /// </summary>
    private void TryPlayKeyTick()
    {
        if (keyTickClip == null || !ResolveAudioSource())
        {
            return;
        }

        tickCounter++;
        // The counter is only reset in PrepareBootForPlay, so the rhythm carries across lines
        // within a run.
        if (useBootBeepRhythm && tickCounter % 2 != 0)
        {
            return;
        }

        if (UnityEngine.Random.value > keyTickChance)
        {
            return;
        }

        audioSource.PlayOneShot(keyTickClip, UnityEngine.Random.Range(0.08f, 0.18f));
    }

    /// <summary>
    /// Plays once per run. The latch is only set when a clip and audio source exist, so a later
    /// call can still play it if those were missing.
    /// </summary>
    private void PlayBootStartSoundOnce()
    {
        if (bootStartSfxPlayed || bootStartClip == null || !ResolveAudioSource())
        {
            return;
        }

        bootStartSfxPlayed = true;
        PlaySound(bootStartClip, bootStartVolume);
    }

    private void PlaySound(AudioClip clip, float volume)
    {
        if (clip == null || !ResolveAudioSource())
        {
            return;
        }

        audioSource.PlayOneShot(clip, Mathf.Clamp01(volume));
    }

    /// <summary>
    /// Plays the finish clip and schedules the music loop to start partway through it. It returns
    /// the clip length so the fade can wait out the sound's tail.
    /// </summary>
    private float PlayFinishSound()
    {
        if (finishClip == null || !ResolveAudioSource())
        {
            return 0f;
        }

        audioSource.PlayOneShot(finishClip, MinimumSyncedFinalHoldSeconds);

        float clipDuration = Mathf.Max(0f, finishClip.length);
        // For example, a 3 s clip starts the music after 2 s with a 1 s fade; a 1.5 s clip starts
        // it at 1.5 s with no fade.
        float musicDelay = Mathf.Min(StartupMusicFadeDelaySeconds, clipDuration);
        float musicFadeDuration = Mathf.Max(0f, clipDuration - musicDelay);
        PlayStartupMusicLoopAudio(musicDelay, musicFadeDuration);

        return clipDuration;
    }

    /// <summary>
    /// Falls back to an AudioSource on this object and caches it in the field. All sound calls are
    /// skipped when neither exists.
    /// </summary>
    private bool ResolveAudioSource()
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        return audioSource != null;
    }

    private void RestoreTextColor(TMP_Text text)
    {
        if (text != null && originalColors.TryGetValue(text, out Color color))
        {
            text.color = color;
        }
    }

    /// <summary>
    /// Writes every cached text, visible count and color back. Cached entries whose text object has
    /// been destroyed are skipped.
    /// </summary>
    private void RestoreOriginalTexts()
    {
        foreach (KeyValuePair<TMP_Text, string> pair in originalTexts)
        {
            if (pair.Key == null)
            {
                continue;
            }

            pair.Key.text = pair.Value;
            pair.Key.maxVisibleCharacters = originalVisibleCharacters.TryGetValue(pair.Key, out int visible) ? visible : int.MaxValue;
            if (originalColors.TryGetValue(pair.Key, out Color color))
            {
                pair.Key.color = color;
            }
            pair.Key.ForceMeshUpdate();
        }
    }

    /// <summary>
    /// Unlike RestoreOriginalTexts, this only touches animated lines and shows all their
    /// characters, whatever visible count was authored.
    /// </summary>
    private void RestoreOriginalTextVisibility()
    {
        foreach (TMP_Text text in orderedTexts)
        {
            if (text == null)
            {
                continue;
            }

            if (originalTexts.TryGetValue(text, out string value))
            {
                text.text = value;
            }

            text.maxVisibleCharacters = int.MaxValue;
            RestoreTextColor(text);
            text.ForceMeshUpdate();
        }
    }

    private void SetBootAlpha(float alpha)
    {
        if (bootCanvasGroup != null)
        {
            bootCanvasGroup.alpha = Mathf.Clamp01(alpha);
        }
    }

    private void ResetBootAlpha()
    {
        if (bootCanvasGroup != null)
        {
            bootCanvasGroup.alpha = originalBootAlpha;
        }
    }

    /// <summary>
    /// Stores the overlay's current color as the reference color that later restores return to.
    /// </summary>
    private void CacheExtraFadeOutImageColor()
    {
        if (extraFadeOutImage == null)
        {
            return;
        }

        originalExtraFadeOutImageColor = extraFadeOutImage.color;
        hasOriginalExtraFadeOutImageColor = true;
    }

    /// <summary>
    /// Caches on first use, then reactivates the overlay and puts its cached color back.
    /// </summary>
    private void RestoreExtraFadeOutImageAlpha()
    {
        if (extraFadeOutImage == null)
        {
            return;
        }

        if (!hasOriginalExtraFadeOutImageColor)
        {
            CacheExtraFadeOutImageColor();
        }

        extraFadeOutImage.gameObject.SetActive(true);
        extraFadeOutImage.color = originalExtraFadeOutImageColor;
    }

    private void SetExtraFadeOutImageAlpha(float alpha)
    {
        if (extraFadeOutImage == null)
        {
            return;
        }

        Color color = extraFadeOutImage.color;
        color.a = Mathf.Clamp01(alpha);
        extraFadeOutImage.color = color;
    }

    private void ResetJitter()
    {
        if (jitterTarget != null)
        {
            jitterTarget.anchoredPosition = originalJitterPosition;
        }
    }

    /// <summary>
    /// Resolves features lazily, clamps to 0–100 and marks the override so it is released later.
    /// </summary>
    private void SetCrtIntensity(float intensity)
    {
        if (!controlCrtIntensity)
        {
            return;
        }

        if (crtRendererFeatures.Count == 0)
        {
            ResolveCrtRendererFeatures();
        }

        float value = Mathf.Clamp(intensity, 0f, 100f);
        hasCrtIntensityOverride = true;
        foreach (CRTRendererFeature feature in crtRendererFeatures)
        {
            if (feature != null)
            {
                feature.SetMasterIntensity(value);
            }
        }
    }

    /// <summary>
    /// Records each feature's current intensity from its active settings as the target the finish
    /// fade blends toward. Nothing is recorded without the settings service, and the fallback value
    /// is used instead.
    /// </summary>
    private void CaptureFinishedCrtIntensityTargets()
    {
        finishedCrtIntensityTargets.Clear();
        if (!controlCrtIntensity || !GameSettingsService.HasInstance)
        {
            return;
        }

        ResolveCrtRendererFeatures();
        foreach (CRTRendererFeature feature in crtRendererFeatures)
        {
            if (feature != null)
            {
                finishedCrtIntensityTargets[feature] = feature.GetActiveSettingsCopy().effectIntensity;
            }
        }
    }

    /// <summary>
    /// Lerps each feature from boot intensity toward its captured target, or the fallback, by
    /// progress. For example, 75 toward 50 at progress 0.5 gives 62.5.
    /// </summary>
    private void SetCrtFinishFadeProgress(float progress)
    {
        if (!controlCrtIntensity)
        {
            return;
        }

        if (crtRendererFeatures.Count == 0)
        {
            ResolveCrtRendererFeatures();
        }

        float t = Mathf.Clamp01(progress);
        hasCrtIntensityOverride = true;
        foreach (CRTRendererFeature feature in crtRendererFeatures)
        {
            if (feature == null)
            {
                continue;
            }

            float finishedIntensity = finishedCrtIntensityTargets.TryGetValue(feature, out float capturedIntensity)
                ? capturedIntensity
                : finishedCrtIntensity;
            feature.SetMasterIntensity(Mathf.Lerp(bootCrtIntensity, finishedIntensity, t));
        }
    }

    /// <summary>
    /// Asks the settings service to reapply the player's CRT settings once per override, then
    /// forgets the captured targets.
    /// </summary>
    private void RestoreCrtSettingsAfterOverride()
    {
        if (!hasCrtIntensityOverride)
        {
            return;
        }

        if (GameSettingsService.HasInstance)
        {
            GameSettingsService.Instance.ReapplyCrtSettings();
        }

        hasCrtIntensityOverride = false;
        finishedCrtIntensityTargets.Clear();
    }

    /// <summary>
    /// Scans all loaded CRT renderer features, preferring those that have a runtime material. If
    /// none do, it takes every non-null one, so the list is only empty when none are loaded.
    /// </summary>
    private void ResolveCrtRendererFeatures()
    {
        crtRendererFeatures.Clear();
        CRTRendererFeature[] loadedFeatures = Resources.FindObjectsOfTypeAll<CRTRendererFeature>();
        foreach (CRTRendererFeature feature in loadedFeatures)
        {
            if (feature != null && feature.GetRuntimeMaterial() != null)
            {
                crtRendererFeatures.Add(feature);
            }
        }

        if (crtRendererFeatures.Count > 0)
        {
            return;
        }

        foreach (CRTRendererFeature feature in loadedFeatures)
        {
            if (feature != null)
            {
                crtRendererFeatures.Add(feature);
            }
        }
    }

    /// <summary>
    /// False when the settings service has no instance, so motion effects play by default.
    /// </summary>
    private static bool IsReduceMotionEnabled()
    {
        return GameSettingsService.HasInstance && GameSettingsService.Instance.ReduceMotion;
    }

    /// <summary>
    /// Zero or negative waits return null, which in a coroutine waits a single frame rather than
    /// none. Otherwise the wait uses realtime or scaled seconds to match GetCurrentTimeSeconds.
    /// </summary>
    private object Wait(float seconds)
    {
        if (seconds <= 0f)
        {
            return null;
        }

        return useUnscaledTime
            ? new WaitForSecondsRealtime(seconds)
            : new WaitForSeconds(seconds);
    }

    /// <summary>
    /// Animation and pre-pause styles picked by GetLineStyle or by a manual override.
    /// </summary>
    private enum BootLineStyle
    {
        FastType,
        Header,
        MemoryTest,
        DotRun,
        Detecting,
        FinalWait,
    }

    /// <summary>
    /// How LogoRevealRoutine raises the logo alpha.
    /// </summary>
    private enum LogoRevealMode
    {
        FlickerRamp,
        StepReveal,
        ScanlineReveal,
        FlickerThenStep,
    }

    /// <summary>
    /// When PlayBootRoutine or the line loops start the logo reveal.
    /// </summary>
    private enum LogoStartMode
    {
        OnBootStart,
        AfterPowerFlicker,
        AfterLineIndex,
        AtNormalizedTime,
    }

    /// <summary>
    /// One scripted boot line for manual mode, giving its target, the text to assign, and per-line
    /// timing and style options.
    /// </summary>
    [Serializable]
    private sealed class BootScriptLine
    {
        [Tooltip("Preferred target. Object-name lookup is only used when this is not assigned.")]
        public TMP_Text targetText;
        [Tooltip("Case-insensitive fallback used only when Target Text is not assigned.")]
        public string targetObjectName;
        [TextArea]
        public string text;
        public bool useStyleOverride;
        public BootLineStyle styleOverride;
        [Min(0f)]
        public float preDelay;
        public bool punchAfterLine;
        public bool flashOkColor;
        /// <summary>
        /// Disabled entries are skipped entirely and leave their target hidden.
        /// </summary>
        public bool enabled = true;
        /// <summary>
        /// Multiplies the style weight, floored at 0.01 when used, so it changes this line's share
        /// of the timeline.
        /// </summary>
        [Min(0.01f)]
        public float weightMultiplier = 1f;
    }

    /// <summary>
    /// One segment of boot-clip time with its capacity multiplier for text work.
    /// </summary>
    private struct BootAudioSyncSegment
    {
        public readonly float StartSeconds;
        public readonly float EndSeconds;
        public readonly float CapacityMultiplier;

        public BootAudioSyncSegment(float startSeconds, float endSeconds, float capacityMultiplier)
        {
            StartSeconds = startSeconds;
            EndSeconds = endSeconds;
            CapacityMultiplier = capacityMultiplier;
        }
    }
}
