/*
 * Drives a fake file-decoder panel for research progress. A caller pushes a ResearchService and
 * ResearchUiSnapshot into Refresh, which picks a display mode and writes localized labels and a
 * progress bar. Refresh remembers the last mode, research id, display name, bank and segment so
 * repeated calls rewrite only what changed. InvalidateRefreshCache clears that memory so the next
 * Refresh redraws everything. The last inputs are kept so OnEnable and language-change events can
 * redraw without a new call. While decoding, Update cycles trailing dots on the operation label,
 * and overall progress is split into a bank, a segment and progress within that segment.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class ResearchPackageDecoderView : MonoBehaviour
    {
        /// <summary>
        /// Update advances one animation frame per half second of unscaled time, and four frames
        /// give zero to three trailing dots.
        /// </summary>
        private const float DecodingAnimationStepSeconds = 0.5f;
        private const int DecodingAnimationFrameCount = 4;
        /// <summary>
        /// StatusMinFontSize is the auto-size floor set by ApplyStatusSingleLine.
        /// StatusReadableFontSize is the size below which SetIdleStatus drops the status wrapper
        /// and shows only the message.
        /// </summary>
        private const float StatusMinFontSize = 16f;
        private const float StatusReadableFontSize = 20f;

        /// <summary>
        /// Fallback names for GetDataBlockName, used when the serialized array is null or empty or
        /// the chosen entry is blank.
        /// </summary>
        private static readonly string[] DefaultDataBlockNames =
        {
            "cache03.bin",
            "node7a.dat",
            "packet19.bin",
            "index04.pkg",
            "route2f.dat",
            "sector11.bin",
            "signal0d.pkg"
        };

        /// <summary>
        /// OnValidate keeps this at least 1. ApplyDecoding spreads overall progress across
        /// bankCount times segmentsPerBank segments.
        /// </summary>
        [SerializeField]
        [Tooltip("Number of fake data banks shown by the decoder.")]
        private int bankCount = 7;

        /// <summary>
        /// Also kept at least 1 by OnValidate, because ApplyDecoding divides and takes the
        /// remainder by this value.
        /// </summary>
        [SerializeField]
        [Tooltip("Number of fake segments shown per data bank.")]
        private int segmentsPerBank = 46;

        [SerializeField]
        [Tooltip("Short deterministic fake file names used per bank.")]
        private string[] fakeDataBlockNames =
        {
            "cache03.bin",
            "node7a.dat",
            "packet19.bin",
            "index04.pkg",
            "route2f.dat",
            "sector11.bin",
            "signal0d.pkg"
        };

        [SerializeField]
        [Tooltip("Research package title label.")]
        private TMP_Text UnknownResearchTXT;

        [SerializeField]
        [Tooltip("Decoder operation label.")]
        private TMP_Text DecodingResearchPackageTXT;

        [SerializeField]
        [Tooltip("Current decoded file label.")]
        private TMP_Text CurrentFileTXT;

        [SerializeField]
        [Tooltip("Current decoded bank label.")]
        private TMP_Text CurrentBankTXT;

        [SerializeField]
        [Tooltip("PF_ProgressBar / Win98ProgressBar for mini segment progress.")]
        private Win98ProgressBar PF_ProgressBar;

        [SerializeField]
        [Tooltip("Decoder status label.")]
        private TMP_Text StatusTXT;

        [SerializeField]
        [Tooltip("Current decoded segment label.")]
        private TMP_Text SegmentsTXT;

        /// <summary>
        /// These flags make each missing-reference warning log only once per component instance.
        /// </summary>
        private bool warnedMissingProgressBar;
        private bool warnedMissingTextReferences;
        /// <summary>
        /// Limits the GetComponentInChildren search to one try until OnEnable or OnValidate clears
        /// it.
        /// </summary>
        private bool attemptedResolveProgressBar;
        /// <summary>
        /// The last* fields are Refresh's change-detection cache. An index of -1 means nothing has
        /// been shown yet, so the next comparison always differs.
        /// </summary>
        private string lastResearchId = string.Empty;
        private string lastDisplayName = string.Empty;
        private DecoderMode lastMode;
        private int lastBankIndex = -1;
        private int lastSegmentIndex = -1;
        /// <summary>
        /// Idle mode also redraws when this count or the wait state changes, because the idle
        /// status text depends on them.
        /// </summary>
        private int lastIdleCompletedCount = -1;
        private ResearchWaitState lastIdleWaitState;
        private bool statusLayoutApplied;
        private float decodingAnimationElapsedSeconds;
        private int decodingAnimationFrameIndex;
        /// <summary>
        /// These hold the most recent Refresh inputs so OnEnable and language changes can redraw.
        /// hasCurrentSnapshot stays false until the first Refresh, and until then there is nothing
        /// to redraw.
        /// </summary>
        private ResearchService currentResearch;
        private ResearchUiSnapshot currentSnapshot;
        private bool hasCurrentSnapshot;
        /// <summary>
        /// Disposed in OnDisable. It is rebound in OnEnable, or lazily by Refresh if the game root
        /// was not available earlier.
        /// </summary>
        private System.IDisposable languageChangedSubscription;

        /// <summary>
        /// Sets up the bar reference, the warnings and the single-line status layout before any
        /// Refresh can run.
        /// </summary>
        private void Awake()
        {
            ResolveProgressBar();
            WarnMissingTextReferences();
            ApplyStatusSingleLine();
        }

        private void OnEnable()
        {
            BindLanguageChangedEvent();

            // Clearing the attempt flag lets a bar added while the view was disabled be found now.
            if (PF_ProgressBar == null)
            {
                attemptedResolveProgressBar = false;
                ResolveProgressBar();
            }

            // Labels may be stale after being disabled, for example if the language changed, so
            // the cache is cleared to force a full redraw.
            if (hasCurrentSnapshot)
            {
                InvalidateRefreshCache();
                Refresh(currentResearch, currentSnapshot);
            }
        }

        private void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        /// <summary>
        /// Only decoding animates. lastMode holds the mode chosen by the latest Refresh.
        /// </summary>
        private void Update()
        {
            if (lastMode != DecoderMode.Decoding)
            {
                return;
            }

            // Unscaled time keeps the dots moving even when the game's time scale is zero.
            decodingAnimationElapsedSeconds += Time.unscaledDeltaTime;
            if (decodingAnimationElapsedSeconds < DecodingAnimationStepSeconds)
            {
                return;
            }

            // A long frame can skip several steps. For example, elapsed 1.2 gives 2 steps and a
            // 0.2 remainder, and frame 3 becomes (3+2)%4 = 1.
            int advancedFrames = Mathf.FloorToInt(decodingAnimationElapsedSeconds / DecodingAnimationStepSeconds);
            decodingAnimationElapsedSeconds -= advancedFrames * DecodingAnimationStepSeconds;
            decodingAnimationFrameIndex = (decodingAnimationFrameIndex + advancedFrames) % DecodingAnimationFrameCount;
            SetText(DecodingResearchPackageTXT, GetDecodingAnimationFrame());
        }

        /// <summary>
        /// Called when the component is edited in the editor. Clamping prevents division by zero,
        /// and invalidating makes the next Refresh redraw with the new counts.
        /// </summary>
        private void OnValidate()
        {
            bankCount = Mathf.Max(1, bankCount);
            segmentsPerBank = Mathf.Max(1, segmentsPerBank);
            attemptedResolveProgressBar = false;
            InvalidateRefreshCache();
        }

        /// <summary>
        /// Decides the mode, compares it with the cached identity, and lets the mode's Apply method
        /// redraw fully or only update what moves.
        /// </summary>
        public void Refresh(ResearchService research, ResearchUiSnapshot snapshot)
        {
            currentResearch = research;
            currentSnapshot = snapshot;
            hasCurrentSnapshot = true;
            // This is one-shot. Calling it here covers a StatusTXT that was null during Awake.
            ApplyStatusSingleLine();
            if (languageChangedSubscription == null)
            {
                BindLanguageChangedEvent();
            }

            if (PF_ProgressBar == null)
            {
                ResolveProgressBar();
            }

            DecoderMode mode = GetMode(research, snapshot);
            string researchId = snapshot.ResearchId ?? string.Empty;
            string displayName = GetDisplayName(snapshot);
            // A different display name counts as a new identity. GetDisplayName localizes, so a
            // language change also triggers a full redraw.
            bool identityChanged = mode != lastMode || researchId != lastResearchId || displayName != lastDisplayName;

            if (identityChanged)
            {
                // Resetting these forces ApplyDecoding to rewrite its bank and segment labels.
                lastBankIndex = -1;
                lastSegmentIndex = -1;
                // Decoding always starts from zero dots.
                if (mode == DecoderMode.Decoding)
                {
                    ResetDecodingAnimation();
                }
            }

            switch (mode)
            {
                case DecoderMode.Scanning:
                    // After the first draw, only the bar follows the signal-scan progress.
                    if (identityChanged)
                    {
                        ApplyScanning(snapshot);
                    }
                    else
                    {
                        SetProgress(snapshot.SignalScanProgress01);
                    }
                    break;

                case DecoderMode.Decoding:
                    // Decoding tracks bank and segment changes itself, so it runs on every call.
                    ApplyDecoding(snapshot, identityChanged);
                    break;

                // Discovered and Complete are static screens, drawn once per identity.
                case DecoderMode.Discovered:
                    if (identityChanged)
                    {
                        ApplyDiscovered(snapshot);
                    }
                    break;

                case DecoderMode.Complete:
                    if (identityChanged)
                    {
                        ApplyComplete(snapshot);
                    }
                    break;

                default:
                    // GetCompletedResearchCount returns -1 when state is unavailable. A null
                    // service gives the default wait state.
                    int completedCount = GetCompletedResearchCount(research);
                    ResearchWaitState waitState = research != null
                        ? research.GetResearchWaitState()
                        : default;
                    if (identityChanged || completedCount != lastIdleCompletedCount
                        || !waitState.IsSameAs(lastIdleWaitState))
                    {
                        ApplyIdle(waitState);
                        lastIdleCompletedCount = completedCount;
                        lastIdleWaitState = waitState;
                    }
                    break;
            }

            // Stored after the switch so the next call compares against this one.
            lastMode = mode;
            lastResearchId = researchId;
            lastDisplayName = displayName;
        }

        /// <summary>
        /// Dashes stand in for file, bank and segment when no package is active.
        /// </summary>
        private void ApplyIdle(ResearchWaitState waitState)
        {
            SetText(UnknownResearchTXT, "No_Signal.exe");
            SetText(DecodingResearchPackageTXT, Loc.Get("research.decoder.message.no_active_package"));
            SetText(CurrentFileTXT, Loc.Format("research.decoder.current_file", "--"));
            SetText(CurrentBankTXT, Loc.Format("research.decoder.current_bank", "--", FormatCount(bankCount)));
            SetProgress(0f);
            SetIdleStatus(GetIdleStatusMessage(waitState));
            SetText(SegmentsTXT, Loc.Format("research.decoder.segments", "--", FormatCount(segmentsPerBank)));
        }

        /// <summary>
        /// A gate wait shows the remaining amount and the gate definition's name. A money wait is
        /// formatted by ResearchWaitText. Any other kind falls back to the no-active-package text.
        /// </summary>
        private static string GetIdleStatusMessage(ResearchWaitState waitState)
        {
            if (waitState.Kind == ResearchWaitKind.Gate)
            {
                return Loc.Format(
                    "research.decoder.message.gate_remaining",
                    RegionalFormat.FormatInteger(waitState.Remaining, true),
                    ResearchWaitText.GetDisplayName(waitState.Definition));
            }

            if (waitState.Kind == ResearchWaitKind.Money)
            {
                return ResearchWaitText.FormatMoney(waitState);
            }

            return Loc.Get("research.decoder.message.no_active_package");
        }

        /// <summary>
        /// Writes the wrapped status, then forces a mesh update to measure it. If it overflows, or
        /// auto-size shrank it below 20, only the bare message is shown. When the label is
        /// inactive, the wrapped text is kept unmeasured.
        /// </summary>
        private void SetIdleStatus(string message)
        {
            SetText(StatusTXT, Loc.Format("research.decoder.status", message));
            if (StatusTXT == null || !StatusTXT.isActiveAndEnabled)
            {
                return;
            }

            StatusTXT.ForceMeshUpdate();
            if (StatusTXT.isTextOverflowing || StatusTXT.fontSize < StatusReadableFontSize)
            {
                SetText(StatusTXT, message);
            }
        }

        /// <summary>
        /// Runs at most once per instance. Auto-size is capped at the current size, and the floor
        /// is 16 or the current size if that is smaller. For example, font 14 gives min and max 14,
        /// so no shrinking. Text stays on one line and ends in an ellipsis.
        /// </summary>
        private void ApplyStatusSingleLine()
        {
            if (statusLayoutApplied || StatusTXT == null)
            {
                return;
            }

            statusLayoutApplied = true;
            StatusTXT.fontSizeMax = StatusTXT.fontSize;
            StatusTXT.fontSizeMin = Mathf.Min(StatusMinFontSize, StatusTXT.fontSize);
            StatusTXT.enableAutoSizing = true;
            StatusTXT.textWrappingMode = TextWrappingModes.NoWrap;
            StatusTXT.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// -1 is the sentinel for a missing service, state or id list.
        /// </summary>
        private static int GetCompletedResearchCount(ResearchService research)
        {
            if (research == null || research.State == null || research.State.CompletedResearchIds == null)
            {
                return -1;
            }

            return research.State.CompletedResearchIds.Count;
        }

        private void ApplyScanning(ResearchUiSnapshot snapshot)
        {
            SetText(UnknownResearchTXT, "Unknown_Research.exe");
            SetText(DecodingResearchPackageTXT, Loc.Get("research.decoder.scanning"));
            SetText(CurrentFileTXT, Loc.Format("research.decoder.current_file", "signal.tmp"));
            SetText(CurrentBankTXT, Loc.Format("research.decoder.current_bank", "--", FormatCount(bankCount)));
            SetProgress(snapshot.SignalScanProgress01);
            SetText(StatusTXT, Loc.Format("research.decoder.status", Loc.Get("research.decoder.message.waiting_for_signal_lock")));
            SetText(SegmentsTXT, Loc.Format("research.decoder.segments", "--", FormatCount(segmentsPerBank)));
        }

        /// <summary>
        /// For example, with 7 banks of 46 segments there are 322 segments. Progress 0.5 gives
        /// 161.0, so the absolute index is 161, bank 161/46 = 3 (shown as 4) and segment 161%46 =
        /// 23 (shown as 24). The clamp keeps the index at most 321.
        /// </summary>
        private void ApplyDecoding(ResearchUiSnapshot snapshot, bool refreshStaticContent)
        {
            int totalSegments = bankCount * segmentsPerBank;
            float totalProgress = Mathf.Clamp01(snapshot.Progress01) * totalSegments;
            int absoluteSegmentIndex = Mathf.Clamp(Mathf.FloorToInt(totalProgress), 0, totalSegments - 1);
            // The fractional part fills the bar within the current segment, so the bar refills
            // once per segment.
            float localProgress = totalProgress - Mathf.Floor(totalProgress);
            int bankIndex = absoluteSegmentIndex / segmentsPerBank;
            int segmentIndex = absoluteSegmentIndex % segmentsPerBank;

            // The title, animation text and status change only when the identity changes. Update
            // handles the dots in between.
            if (refreshStaticContent)
            {
                SetText(UnknownResearchTXT, GetDisplayName(snapshot));
                SetText(DecodingResearchPackageTXT, GetDecodingAnimationFrame());
                SetText(StatusTXT, Loc.Format("research.decoder.status", Loc.Get("research.decoder.message.extracting_data_block")));
            }

            // The file name and bank label are rewritten only when a new bank is reached.
            if (bankIndex != lastBankIndex)
            {
                SetText(CurrentFileTXT, Loc.Format("research.decoder.current_file", GetDataBlockName(bankIndex)));
                SetText(
                    CurrentBankTXT,
                    Loc.Format("research.decoder.current_bank", FormatCount(bankIndex + 1), FormatCount(bankCount)));
                lastBankIndex = bankIndex;
            }

            // Rewritten only when the segment changes, which avoids formatting on every frame.
            if (segmentIndex != lastSegmentIndex)
            {
                SetText(
                    SegmentsTXT,
                    Loc.Format("research.decoder.segments", FormatCount(segmentIndex + 1), FormatCount(segmentsPerBank)));
                lastSegmentIndex = segmentIndex;
            }

            SetProgress(localProgress);
        }

        /// <summary>
        /// Shows every bank and segment as finished with a full bar.
        /// </summary>
        private void ApplyDiscovered(ResearchUiSnapshot snapshot)
        {
            SetText(UnknownResearchTXT, GetDisplayName(snapshot));
            SetText(DecodingResearchPackageTXT, Loc.Get("research.decoder.decoded"));
            SetText(CurrentFileTXT, Loc.Format("research.decoder.current_file", "complete.pkg"));
            SetText(CurrentBankTXT, Loc.Format("research.decoder.current_bank", FormatCount(bankCount), FormatCount(bankCount)));
            SetProgress(1f);
            SetText(StatusTXT, Loc.Format("research.decoder.status", Loc.Get("research.decoder.message.awaiting_installation")));
            SetText(
                SegmentsTXT,
                Loc.Format("research.decoder.segments", FormatCount(segmentsPerBank), FormatCount(segmentsPerBank)));
        }

        /// <summary>
        /// Returns file, bank and segment to placeholders with an empty bar.
        /// </summary>
        private void ApplyComplete(ResearchUiSnapshot snapshot)
        {
            SetText(UnknownResearchTXT, GetDisplayName(snapshot));
            SetText(DecodingResearchPackageTXT, Loc.Get("common.installed"));
            SetText(CurrentFileTXT, Loc.Format("research.decoder.current_file", "--"));
            SetText(CurrentBankTXT, Loc.Format("research.decoder.current_bank", "--", FormatCount(bankCount)));
            SetProgress(0f);
            SetText(StatusTXT, Loc.Format("research.decoder.status", Loc.Get("research.decoder.message.complete")));
            SetText(SegmentsTXT, Loc.Format("research.decoder.segments", "--", FormatCount(segmentsPerBank)));
        }

        /// <summary>
        /// Searches children, inactive ones included, at most once per reset of the attempt flag.
        /// It warns once if nothing is found.
        /// </summary>
        private void ResolveProgressBar()
        {
            if (PF_ProgressBar != null)
            {
                return;
            }

            if (attemptedResolveProgressBar)
            {
                return;
            }

            attemptedResolveProgressBar = true;
            PF_ProgressBar = GetComponentInChildren<Win98ProgressBar>(true);
            if (PF_ProgressBar == null && !warnedMissingProgressBar)
            {
                warnedMissingProgressBar = true;
                Debug.LogWarning("ResearchPackageDecoderView has no PF_ProgressBar / Win98ProgressBar assigned.", this);
            }
        }

        /// <summary>
        /// Priority order is Complete, Discovered, Decoding, then Scanning. A null service or no
        /// flags set gives Idle.
        /// </summary>
        private DecoderMode GetMode(ResearchService research, ResearchUiSnapshot snapshot)
        {
            if (research == null)
            {
                return DecoderMode.Idle;
            }

            if (snapshot.IsComplete)
            {
                return DecoderMode.Complete;
            }

            if (snapshot.IsDiscovered)
            {
                return DecoderMode.Discovered;
            }

            if (snapshot.IsDecoding)
            {
                return DecoderMode.Decoding;
            }

            if (snapshot.IsScanningSignal)
            {
                return DecoderMode.Scanning;
            }

            return DecoderMode.Idle;
        }

        /// <summary>
        /// GetMode never returns Uninitialized, so the next Refresh always sees an identity change
        /// and redraws fully.
        /// </summary>
        private void InvalidateRefreshCache()
        {
            lastMode = DecoderMode.Uninitialized;
            lastResearchId = string.Empty;
            lastDisplayName = string.Empty;
            lastBankIndex = -1;
            lastSegmentIndex = -1;
            lastIdleCompletedCount = -1;
            lastIdleWaitState = default;
            ResetDecodingAnimation();
        }

        private void ResetDecodingAnimation()
        {
            decodingAnimationElapsedSeconds = 0f;
            decodingAnimationFrameIndex = 0;
        }

        /// <summary>
        /// Disposing first prevents a double subscription. Without a game root nothing is bound,
        /// and Refresh tries again later.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(
                    _ => RefreshLocalizedContent());
            }
        }

        /// <summary>
        /// Labels embed localized strings, so a language change clears the cache and replays the
        /// stored inputs.
        /// </summary>
        private void RefreshLocalizedContent()
        {
            if (!hasCurrentSnapshot)
            {
                return;
            }

            InvalidateRefreshCache();
            Refresh(currentResearch, currentSnapshot);
        }

        private string GetDecodingAnimationFrame()
        {
            // The dot count equals the frame index, from 0 to 3.
            return Loc.Get("research.decoder.decoding") + new string('.', decodingAnimationFrameIndex);
        }

        /// <summary>
        /// Logs one warning naming all six labels if any of them is unassigned.
        /// </summary>
        private void WarnMissingTextReferences()
        {
            if (warnedMissingTextReferences)
            {
                return;
            }

            if (UnknownResearchTXT != null
                && DecodingResearchPackageTXT != null
                && CurrentFileTXT != null
                && CurrentBankTXT != null
                && StatusTXT != null
                && SegmentsTXT != null)
            {
                return;
            }

            warnedMissingTextReferences = true;
            Debug.LogWarning(
                "ResearchPackageDecoderView is missing one or more TMP references: UnknownResearchTXT, DecodingResearchPackageTXT, CurrentFileTXT, CurrentBankTXT, StatusTXT, SegmentsTXT.",
                this);
        }

        /// <summary>
        /// The bank index wraps around the name list, so with 3 names bank 4 uses the second name.
        /// A blank entry falls back to the default list at the same wrapped position.
        /// </summary>
        private string GetDataBlockName(int bankIndex)
        {
            string[] names = fakeDataBlockNames != null && fakeDataBlockNames.Length > 0
                ? fakeDataBlockNames
                : DefaultDataBlockNames;
            string name = names[Mathf.Abs(bankIndex) % names.Length];
            return string.IsNullOrWhiteSpace(name)
                ? DefaultDataBlockNames[Mathf.Abs(bankIndex) % DefaultDataBlockNames.Length]
                : name;
        }

        /// <summary>
        /// Tries a localized name keyed by research id. Otherwise it uses the snapshot name, or
        /// "Unknown_Research.exe" if that is blank too.
        /// </summary>
        private static string GetDisplayName(ResearchUiSnapshot snapshot)
        {
            string fallback = string.IsNullOrWhiteSpace(snapshot.DisplayName)
                ? "Unknown_Research.exe"
                : snapshot.DisplayName;
            if (string.IsNullOrWhiteSpace(snapshot.ResearchId))
            {
                return fallback;
            }

            string localized = Loc.GetContent("so.research." + snapshot.ResearchId + ".display_name", fallback);
            return string.IsNullOrWhiteSpace(localized) ? fallback : localized;
        }

        /// <summary>
        /// Without a bar, progress updates are silently dropped.
        /// </summary>
        private void SetProgress(float progress01)
        {
            if (PF_ProgressBar != null)
            {
                PF_ProgressBar.SetNormalizedValue(progress01);
            }
        }

        /// <summary>
        /// Assigns only when the text differs, so repeated calls leave the label untouched. It also
        /// turns off raycastTarget so the labels do not catch pointer input.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            string safeValue = value ?? string.Empty;
            if (text != null)
            {
                if (text.text != safeValue)
                {
                    text.text = safeValue;
                }

                if (text.raycastTarget)
                {
                    text.raycastTarget = false;
                }
            }
        }

        /// <summary>
        /// Every bank and segment count goes through the "00" pattern.
        /// </summary>
        private static string FormatCount(int value)
        {
            return RegionalFormat.FormatNumber(value, "00");
        }

        /// <summary>
        /// Uninitialized is used only by InvalidateRefreshCache to force a change.
        /// </summary>
        private enum DecoderMode
        {
            Uninitialized = 0,
            Idle = 1,
            Scanning = 2,
            Decoding = 3,
            Discovered = 4,
            Complete = 5
        }
    }
}
