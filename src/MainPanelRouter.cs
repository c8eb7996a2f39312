/*
 * Shows one main UI panel at a time from an Inspector list of entries, keeps a per-panel
 * availability table, and keeps the header title and its tooltip in step with the shown panel.
 * ShowPanel looks up the entry, refuses panels marked unavailable, hides every root, activates the
 * chosen one, sets the title and raises PanelChanged only when the panel actually changes. Titles
 * come from localization keys with Inspector text as fallback and are revealed by a typewriter
 * coroutine. On the Research panel, Update drives ResearchWaitTitle so the header cycles through
 * three dotted wait frames. A language-change subscription rebuilds those frames and refreshes the
 * title.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace InternetCafeIdle
{
    public sealed class MainPanelRouter : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Text label used for the active main panel title.")]
        private TMP_Text mainPanelTitleText;
        [SerializeField]
        [Tooltip("Panel shown when the UI root initializes.")]
        private PanelId defaultPanel;
        [SerializeField]
        [Tooltip("Main panel roots this router can show and hide.")]
        private UiPanelEntry[] panelEntries;
        [SerializeField]
        [Tooltip("Whether the active main panel title should type in when the panel changes.")]
        private bool mainPanelTitleTypewriterEnabled = true;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Characters revealed per second while animating the active main panel title.")]
        private float mainPanelTitleCharactersPerSecond = 36f;

        /// <summary>
        /// Filled lazily by InitializePanelAvailability on first use; afterwards only
        /// SetPanelAvailable changes it, so later edits to the entries' AvailableAtStart flags are
        /// not picked up.
        /// </summary>
        private readonly Dictionary<PanelId, bool> panelAvailability = new();
        /// <summary>
        /// These sets and the flag below make each kind of configuration warning log once per panel
        /// id rather than on every lookup or frame.
        /// </summary>
        private readonly HashSet<PanelId> warnedUnavailablePanels = new();
        private readonly HashSet<PanelId> warnedMissingPanelEntries = new();
        private readonly HashSet<PanelId> warnedMissingPanelRoots = new();
        private readonly HashSet<PanelId> warnedDuplicateLookupEntries = new();
        private bool warnedNoPanelEntries;
        private bool availabilityInitialized;
        private PanelId currentPanelId;
        /// <summary>
        /// Needed because currentPanelId starts as the enum's default value, which cannot by itself
        /// tell "nothing shown yet" from a real panel.
        /// </summary>
        private bool hasCurrentPanel;
        /// <summary>
        /// The full title the label should end up showing; StopMainPanelTitleTypewriter(true)
        /// writes it back when an animation is cut short, and Update compares against it to skip
        /// redundant writes.
        /// </summary>
        private string mainPanelTitleTargetText = string.Empty;
        private Coroutine mainPanelTitleTypewriterRoutine;
        private TooltipTriggerView mainPanelTitleTooltip;
        private readonly ResearchWaitTitle researchWaitTitle = new();
        private IDisposable languageChangedSubscription;
        public event Action<PanelId> PanelChanged;
        public PanelId CurrentPanelId => currentPanelId;
        public PanelId DefaultPanel => defaultPanel;

        private void Awake()
        {
            WarnForDuplicateEntries();
            EnsurePanelAvailabilityInitialized();
            EnsureMainPanelTitleTooltip();
            // Starts with the title tooltip disabled and empty; PanelId.Dashboard here is just the
            // id passed along.
            SetMainPanelTitleTooltip(PanelId.Dashboard, false);
        }

        private void OnEnable()
        {
            BindLanguageChangedEvent();
            if (hasCurrentPanel)
            {
                // Re-applies the title without animation, so text that changed while disabled,
                // such as after a language switch, is corrected on return.
                RefreshCurrentPanelTitle();
            }
        }

        private void OnDisable()
        {
            ClearLanguageChangedEvent();
            // Passing true leaves the label showing the complete title instead of a partly
            // revealed one if the typewriter was still running.
            StopMainPanelTitleTypewriter(true);
            SetMainPanelTitleTooltip(currentPanelId, false);
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
        }

        private void Update()
        {
            // Conditions are checked in order, so Tick only accumulates time while the Research
            // panel is shown, no typewriter is running and a label exists; time spent elsewhere is
            // never counted.
            if (!hasCurrentPanel ||
                currentPanelId != PanelId.Research ||
                mainPanelTitleTypewriterRoutine != null ||
                mainPanelTitleText == null ||
                !researchWaitTitle.Tick(Time.unscaledDeltaTime) ||
                !TryGetPanelEntry(currentPanelId, out UiPanelEntry entry))
            {
                return;
            }

            // advanceWaitDots is true only here, so the dot frame moves once per 0.5 second
            // boundary and not on refreshes from ShowPanel or language changes.
            string title = ResolveTitle(entry, true);
            // Skipping identical text avoids rewriting the label, which happens while the research
            // wait state is None and the plain title is returned.
            if (title != mainPanelTitleTargetText)
            {
                mainPanelTitleTargetText = title;
                ApplyMainPanelTitleImmediate(title);
            }
        }

        public void ShowPanel(PanelId panelId)
        {
            // Retries the language subscription, which OnEnable skips when the game root has no
            // instance yet.
            BindLanguageChangedEvent();
            EnsurePanelAvailabilityInitialized();
            // Unknown ids return without hiding anything; TryGetPanelEntry has already logged why.
            if (!TryGetPanelEntry(panelId, out UiPanelEntry entry))
            {
                return;
            }

            if (!IsPanelAvailable(panelId))
            {
                WarnUnavailablePanelOnce(panelId);
                return;
            }

            // Every root is hidden before the target is activated, so showing the current panel
            // again just re-activates it and the others stay hidden.
            HideAllPanels();

            if (entry.PanelRoot != null)
            {
                entry.PanelRoot.SetActive(true);
            }

            // Computed before currentPanelId is overwritten; re-showing the same panel sets the
            // title without animation and raises no event.
            bool panelChanged = !hasCurrentPanel || currentPanelId != panelId;
            string title = ResolveTitle(entry);
            // CafeView's title is never typed in; any other panel types in only when it differs
            // from the previous one.
            SetMainPanelTitle(title, panelChanged && panelId != PanelId.CafeView);
            SetMainPanelTitleTooltip(panelId, panelId == PanelId.CafeView);
            currentPanelId = panelId;
            hasCurrentPanel = true;
            if (panelChanged)
            {
                // Raised after currentPanelId and hasCurrentPanel are updated, so handlers reading
                // CurrentPanelId see the new panel.
                PanelChanged?.Invoke(currentPanelId);
            }
        }

        public void SetPanelAvailable(PanelId panelId, bool available)
        {
            EnsurePanelAvailabilityInitialized();
            if (!TryGetPanelEntry(panelId, out _))
            {
                return;
            }

            // Ids without an entry are ignored, so the table only holds panels that can be routed.
            panelAvailability[panelId] = available;
            if (available)
            {
                // Making a panel available again lets a later refusal of it log a fresh warning.
                warnedUnavailablePanels.Remove(panelId);
            }
        }

        public bool IsPanelAvailable(PanelId panelId)
        {
            EnsurePanelAvailabilityInitialized();
            // A panel must both have an entry and be marked true; ids absent from the table count
            // as unavailable.
            return TryGetPanelEntry(panelId, out _) &&
                   panelAvailability.TryGetValue(panelId, out bool available) &&
                   available;
        }

        /// <summary>
        /// Succeeds only when an entry exists and has a root, regardless of availability.
        /// </summary>
        public bool TryGetPanelRoot(PanelId panelId, out GameObject panelRoot)
        {
            panelRoot = null;
            EnsurePanelAvailabilityInitialized();
            if (!TryGetPanelEntry(panelId, out UiPanelEntry entry) || entry.PanelRoot == null)
            {
                return false;
            }

            panelRoot = entry.PanelRoot;
            return true;
        }

        public void RefreshCurrentPanelTitle()
        {
            if (!hasCurrentPanel || !TryGetPanelEntry(currentPanelId, out UiPanelEntry entry))
            {
                return;
            }

            SetMainPanelTitle(ResolveTitle(entry), false);
            SetMainPanelTitleTooltip(currentPanelId, currentPanelId == PanelId.CafeView);
        }

        public void HideAllPanels()
        {
            if (panelEntries == null)
            {
                return;
            }

            for (int i = 0; i < panelEntries.Length; i++)
            {
                UiPanelEntry entry = panelEntries[i];
                if (entry != null && entry.PanelRoot != null)
                {
                    entry.PanelRoot.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Scans the whole array and keeps the first non-null match, so with duplicates the first
        /// entry wins. An entry with no panel root still counts as found, with a one-time warning,
        /// and callers check PanelRoot themselves.
        /// </summary>
        private bool TryGetPanelEntry(PanelId panelId, out UiPanelEntry entry)
        {
            entry = null;
            if (panelEntries == null || panelEntries.Length == 0)
            {
                if (!warnedNoPanelEntries)
                {
                    warnedNoPanelEntries = true;
                    Debug.LogWarning("MainPanelRouter has no panel entries configured.", this);
                }
                return false;
            }

            for (int i = 0; i < panelEntries.Length; i++)
            {
                UiPanelEntry candidate = panelEntries[i];
                if (candidate == null || candidate.PanelId != panelId)
                {
                    continue;
                }

                if (entry != null)
                {
                    if (warnedDuplicateLookupEntries.Add(panelId))
                    {
                        Debug.LogWarning($"MainPanelRouter has duplicate panel entry for {panelId}. The first entry will be used.", this);
                    }
                    continue;
                }

                entry = candidate;
            }

            if (entry == null)
            {
                if (warnedMissingPanelEntries.Add(panelId))
                {
                    Debug.LogWarning($"MainPanelRouter is missing a panel entry for {panelId}.", this);
                }
                return false;
            }

            if (entry.PanelRoot == null && warnedMissingPanelRoots.Add(panelId))
            {
                Debug.LogWarning($"MainPanelRouter panel entry for {panelId} has no panel root assigned.", this);
            }

            return true;
        }

        /// <summary>
        /// Sets the initialized flag first, so this runs once per router even when panelEntries is
        /// null.
        /// </summary>
        private void InitializePanelAvailability()
        {
            panelAvailability.Clear();
            availabilityInitialized = true;

            if (panelEntries == null)
            {
                // With no entries only Dashboard is marked, but IsPanelAvailable still returns
                // false for it because no entry can be found.
                panelAvailability[PanelId.Dashboard] = true;
                return;
            }

            for (int i = 0; i < panelEntries.Length; i++)
            {
                UiPanelEntry entry = panelEntries[i];
                if (entry == null)
                {
                    continue;
                }

                // The first entry for an id decides its starting availability, matching the
                // first-match rule in TryGetPanelEntry.
                if (!panelAvailability.ContainsKey(entry.PanelId))
                {
                    panelAvailability[entry.PanelId] = entry.AvailableAtStart;
                }
            }

            // Dashboard and the default panel are forced available after the loop, overriding
            // their AvailableAtStart flags.
            panelAvailability[PanelId.Dashboard] = true;
            panelAvailability[defaultPanel] = true;
        }

        private void EnsurePanelAvailabilityInitialized()
        {
            if (!availabilityInitialized)
            {
                InitializePanelAvailability();
            }
        }

        private void WarnUnavailablePanelOnce(PanelId panelId)
        {
            if (warnedUnavailablePanels.Add(panelId))
            {
                Debug.LogWarning($"MainPanelRouter refused to show unavailable panel {panelId}.", this);
            }
        }

        /// <summary>
        /// Runs once from Awake and logs every repeated id, unlike the once-per-id warning raised
        /// during lookups.
        /// </summary>
        private void WarnForDuplicateEntries()
        {
            if (panelEntries == null || panelEntries.Length == 0)
            {
                return;
            }

            var seenEntries = new HashSet<PanelId>();
            for (int i = 0; i < panelEntries.Length; i++)
            {
                UiPanelEntry entry = panelEntries[i];
                if (entry == null)
                {
                    continue;
                }

                if (!seenEntries.Add(entry.PanelId))
                {
                    Debug.LogWarning($"MainPanelRouter has duplicate panel entry for {entry.PanelId}.", this);
                }
            }
        }

        /// <summary>
        /// Always cancels a running typewriter before applying new text, so two animations never
        /// write the label at the same time.
        /// </summary>
        private void SetMainPanelTitle(string title, bool animate)
        {
            if (mainPanelTitleText == null)
            {
                return;
            }

            string resolvedTitle = title ?? string.Empty;
            mainPanelTitleTargetText = resolvedTitle;
            StopMainPanelTitleTypewriter(false);
            // Falls back to an immediate write when animation is off or cannot run, such as with
            // an empty title or an inactive label.
            if (!animate || !CanAnimateMainPanelTitle(resolvedTitle))
            {
                ApplyMainPanelTitleImmediate(resolvedTitle);
                return;
            }

            mainPanelTitleTypewriterRoutine = StartCoroutine(PlayMainPanelTitleTypewriter(resolvedTitle));
        }

        /// <summary>
        /// Works on a local copy of the label reference, so the null checks inside the loop test
        /// this label even if the field changes.
        /// </summary>
        private IEnumerator PlayMainPanelTitleTypewriter(string title)
        {
            TMP_Text titleText = mainPanelTitleText;
            string resolvedTitle = title ?? string.Empty;
            titleText.text = resolvedTitle;
            titleText.maxVisibleCharacters = 0;
            // Forces TextMeshPro to rebuild textInfo now, so the character count below reflects
            // the parsed text rather than the raw string length.
            titleText.ForceMeshUpdate();

            int characterCount = titleText.textInfo != null ? titleText.textInfo.characterCount : resolvedTitle.Length;
            // A title that renders no characters is written straight away and the routine clears
            // its own handle before ending.
            if (characterCount <= 0)
            {
                ApplyMainPanelTitleImmediate(resolvedTitle);
                mainPanelTitleTypewriterRoutine = null;
                yield break;
            }

            // Clamped to at least 1 so the reveal always progresses even if the serialized value
            // was set below the Min attribute.
            float charactersPerSecond = Mathf.Max(1f, mainPanelTitleCharactersPerSecond);
            float revealedCharacters = 0f;
            int visibleCharacters = 0;
            while (visibleCharacters < characterCount)
            {
                if (titleText == null)
                {
                    mainPanelTitleTypewriterRoutine = null;
                    yield break;
                }

                // Unscaled time keeps the reveal running at normal speed while the game's time
                // scale is changed or zero.
                revealedCharacters += Time.unscaledDeltaTime * charactersPerSecond;
                // CeilToInt and the lower bound of 1 show a character on the first frame. At 36
                // per second and 60 frames per second each frame adds 0.6, giving 1, 2, 2, 3
                // visible characters, so a 7-character title finishes in about 0.2 seconds.
                int nextVisibleCharacters = Mathf.Clamp(Mathf.CeilToInt(revealedCharacters), 1, characterCount);
                if (nextVisibleCharacters != visibleCharacters)
                {
                    visibleCharacters = nextVisibleCharacters;
                    titleText.maxVisibleCharacters = visibleCharacters;
                }

                yield return null;
            }

            if (titleText != null)
            {
                // Resets the reveal limit so later text changes are not cut off at the last count.
                titleText.maxVisibleCharacters = int.MaxValue;
                titleText.text = resolvedTitle;
            }

            mainPanelTitleTypewriterRoutine = null;
        }

        /// <summary>
        /// Checks that the router and the label are both active in the hierarchy, because Unity
        /// cannot start a coroutine on an inactive object.
        /// </summary>
        private bool CanAnimateMainPanelTitle(string title)
        {
            return mainPanelTitleTypewriterEnabled &&
                   !string.IsNullOrEmpty(title) &&
                   mainPanelTitleCharactersPerSecond > 0f &&
                   isActiveAndEnabled &&
                   gameObject.activeInHierarchy &&
                   mainPanelTitleText != null &&
                   mainPanelTitleText.isActiveAndEnabled &&
                   mainPanelTitleText.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Resetting maxVisibleCharacters first undoes any partial reveal left by an interrupted
        /// typewriter.
        /// </summary>
        private void ApplyMainPanelTitleImmediate(string title)
        {
            if (mainPanelTitleText == null)
            {
                return;
            }

            mainPanelTitleText.maxVisibleCharacters = int.MaxValue;
            mainPanelTitleText.text = title ?? string.Empty;
        }

        /// <summary>
        /// The handle is cleared here and also by the routine itself when it ends, so a finished
        /// animation is not stopped twice.
        /// </summary>
        private void StopMainPanelTitleTypewriter(bool applyTargetText)
        {
            if (mainPanelTitleTypewriterRoutine == null)
            {
                return;
            }

            StopCoroutine(mainPanelTitleTypewriterRoutine);
            mainPanelTitleTypewriterRoutine = null;
            if (applyTargetText)
            {
                ApplyMainPanelTitleImmediate(mainPanelTitleTargetText);
            }
        }

        /// <summary>
        /// Reuses a TooltipTriggerView already on the title label or adds one, and does nothing
        /// once one is cached.
        /// </summary>
        private void EnsureMainPanelTitleTooltip()
        {
            if (mainPanelTitleText == null || mainPanelTitleTooltip != null)
            {
                return;
            }

            mainPanelTitleTooltip = mainPanelTitleText.GetComponent<TooltipTriggerView>();
            if (mainPanelTitleTooltip == null)
            {
                mainPanelTitleTooltip = mainPanelTitleText.gameObject.AddComponent<TooltipTriggerView>();
            }
        }

        /// <summary>
        /// Leaves the tooltip component disabled with empty title and body whatever id or flag is
        /// passed.
        /// </summary>
        private void SetMainPanelTitleTooltip(PanelId panelId, bool active)
        {
            EnsureMainPanelTitleTooltip();
            if (mainPanelTitleTooltip == null)
            {
                return;
            }

            mainPanelTitleTooltip.enabled = false;
            mainPanelTitleTooltip.SetTooltipContent(string.Empty, string.Empty);
        }

        /// <summary>
        /// Only the Research panel gets the wait-title layer; every other panel returns its plain
        /// localized title.
        /// </summary>
        private string ResolveTitle(UiPanelEntry entry, bool advanceWaitDots = false)
        {
            string plainTitle = GetTitleText(entry);
            if (entry == null || entry.PanelId != PanelId.Research)
            {
                return plainTitle;
            }

            InternetCafeGameContext context = null;
            // Checks HasInstance before asking for the context; when no context is found a null
            // research service is passed to Resolve.
            if (InternetCafeGameRoot.HasInstance)
            {
                InternetCafeGameRoot.TryGetContext(out context);
            }

            return researchWaitTitle.Resolve(context?.Research, plainTitle, advanceWaitDots);
        }

        /// <summary>
        /// Prefers the localized string, then the entry's Inspector title, then the enum name, in
        /// that order.
        /// </summary>
        private static string GetTitleText(UiPanelEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            string titleKey = GetTitleLocalizationKey(entry.PanelId);
            if (string.IsNullOrEmpty(titleKey))
            {
                // Ids without a key, which is every id outside the switch below, use the Inspector
                // title or the enum name when it is blank.
                return string.IsNullOrWhiteSpace(entry.TitleText) ? entry.PanelId.ToString() : entry.TitleText;
            }

            string localized = Loc.Get(titleKey);
            // A lookup that returns the key itself is treated as untranslated; e.g.
            // "panel.research" coming back unchanged shows the entry's TitleText if set, otherwise
            // the key.
            return localized == titleKey && !string.IsNullOrWhiteSpace(entry.TitleText) ? entry.TitleText : localized;
        }

        private static string GetTitleLocalizationKey(PanelId panelId)
        {
            switch (panelId)
            {
                case PanelId.Dashboard: return "panel.dashboard";
                case PanelId.CafeView: return "panel.cafe_view";
                case PanelId.PCStore: return "panel.pc_store";
                case PanelId.Technician: return "panel.technician";
                case PanelId.Licences: return "panel.licences";
                case PanelId.Research: return "panel.research";
                case PanelId.Prestige: return "panel.prestige";
                case PanelId.Reports: return "panel.reports";
                case PanelId.Defrag: return "panel.defrag";
                case PanelId.Canteen: return "panel.canteen";
                case PanelId.Franchise: return "panel.franchise";
                default: return string.Empty;
            }
        }


        private void BindLanguageChangedEvent()
        {
            // Binds only once, only while enabled and only after the game root exists; ShowPanel
            // retries when an earlier attempt was skipped.
            if (!isActiveAndEnabled || languageChangedSubscription != null || !InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ =>
            {
                // Invalidating first makes the next Resolve rebuild all three frames in the new
                // language instead of reusing cached strings.
                researchWaitTitle.Invalidate();
                RefreshCurrentPanelTitle();
            });
        }

        /// <summary>
        /// Called from both OnDisable and OnDestroy; after the first call the handle is null, so
        /// the second does nothing.
        /// </summary>
        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }
    }

    /// <summary>
    /// Presentation-only source of resolved Research target names and wait-title text.
    /// The plain Research title is supplied by the caller and never localized here.
    /// </summary>
    public static class ResearchWaitText
    {
        /// <summary>
        /// Uses the DisplayName, or the ResearchId when that is blank, as the fallback for the
        /// localization key built from the id, and returns the fallback again if localization
        /// yields blank text.
        /// </summary>
        public static string GetDisplayName(ResearchDefinition definition)
        {
            if (definition == null)
            {
                return string.Empty;
            }

            string englishName = string.IsNullOrWhiteSpace(definition.DisplayName)
                ? definition.ResearchId
                : definition.DisplayName;
            string key = "so.research." + definition.ResearchId + ".display_name";
            string localized = Loc.GetContent(key, englishName);
            return string.IsNullOrWhiteSpace(localized) ? englishName : localized;
        }

        public static string FormatMoney(ResearchWaitState state)
        {
            // Affordable research shows the ready text with the name; otherwise the formatted cost
            // comes first, then the name.
            return state.Affordable
                ? Loc.Format("research.title.wait.ready", GetDisplayName(state.Definition))
                : Loc.Format("research.title.wait.money", Numbers.BigDoubleFormatter.FormatMoneyCost(state.Price), GetDisplayName(state.Definition));
        }

        /// <summary>Formats the resolved target name; callers supply the plain title layer.</summary>
        public static string Format(ResearchWaitState state)
        {
            // Gate waits show the remaining count with regional integer formatting; unknown kinds
            // produce an empty string.
            switch (state.Kind)
            {
                case ResearchWaitKind.Gate:
                    return Loc.Format("research.title.wait.gate", RegionalFormat.FormatInteger(state.Remaining), GetDisplayName(state.Definition));
                case ResearchWaitKind.Money:
                    return FormatMoney(state);
                case ResearchWaitKind.NothingToDecode:
                    return Loc.Get("research.title.wait.nothing");
                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// Unscaled Research wait-title animator. Three frame strings are built when the wait state
    /// changes or is invalidated; advancing only moves the frame index, once every 0.5 seconds.
    /// </summary>
    public sealed class ResearchWaitTitle
    {
        /// <summary>≤ 2 strings/second while the clock advances.</summary>
        public const float FrameSeconds = 0.5f;

        private const int FrameCount = 3;

        /// <summary>
        /// Cached frame strings; builtState records which wait state they were built for.
        /// </summary>
        private readonly string[] frames = new string[FrameCount];
        private ResearchWaitState builtState;
        private bool hasFrames;
        private int frameIndex;
        private float elapsedSeconds;

        /// <summary>
        /// Forces the next resolve to rebuild all three frames, for example after a language change.
        /// </summary>
        public void Invalidate() => hasFrames = false;

        /// <summary>
        /// Accumulates unscaled time. Returns true at a frame boundary, when the cached frame may
        /// advance and the owner should rebuild the visible string.
        /// </summary>
        public bool Tick(float deltaSeconds)
        {
            elapsedSeconds += deltaSeconds;
            if (elapsedSeconds < FrameSeconds)
            {
                return false;
            }

            // Removes whole frame lengths, so a long gap still returns true once. E.g. 0.3 plus a
            // 0.8 second gap gives 1.1, Floor(2.2) is 2, and 0.1 seconds carry over.
            elapsedSeconds -= FrameSeconds * Mathf.Floor(elapsedSeconds / FrameSeconds);
            return true;
        }

        /// <summary>
        /// Returns the plain title while idle. While waiting, builds the three frames for the current
        /// state only when it changes, then returns the current frame; advances only when
        /// <paramref name="advance"/> is true.
        /// </summary>
        public string Resolve(ResearchService research, string plainTitle, bool advance)
        {
            // With no research service the default wait state is used.
            ResearchWaitState state = research != null ? research.GetResearchWaitState() : default;
            if (state.Kind == ResearchWaitKind.None)
            {
                // Going idle resets to the first frame, so the next wait starts with one dot.
                hasFrames = false;
                frameIndex = 0;
                return plainTitle;
            }

            // Frames are rebuilt only when invalidated or when IsSameAs reports a different state,
            // so steady waits reuse the same three strings.
            if (!hasFrames || !state.IsSameAs(builtState))
            {
                string text = ResearchWaitText.Format(state);
                for (int i = 0; i < FrameCount; i++)
                {
                    // Frames carry one, two and three trailing dots on the wait text inside the
                    // localized format together with the plain title.
                    frames[i] = Loc.Format("research.title.wait.format", plainTitle, text + new string('.', i + 1));
                }
                builtState = state;
                hasFrames = true;
            }

            // Advancing happens after any rebuild and is kept across rebuilds, so a new state can
            // start on a later frame; the index wraps 0, 1, 2, 0.
            if (advance)
            {
                frameIndex = (frameIndex + 1) % FrameCount;
            }

            return frames[frameIndex];
        }
    }

    /// <summary>
    /// Serializable Inspector data for one main panel route.
    /// </summary>
    [Serializable]
    public sealed class UiPanelEntry
    {
        [SerializeField]
        [Tooltip("Main panel route handled by this entry.")]
        private PanelId panelId;
        [SerializeField]
        [Tooltip("Root GameObject enabled when this panel is shown.")]
        private GameObject panelRoot;
        [SerializeField]
        [Tooltip("Optional title shown in the main panel header. Falls back to the panel id display name when empty.")]
        private string titleText;
        /// <summary>
        /// FormerlySerializedAs lets data saved under the old field name load into this field.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("interactableAtStart")]
        [Tooltip("Whether this panel should be considered available at scene start.")]
        private bool availableAtStart = true;
        public PanelId PanelId => panelId;
        public GameObject PanelRoot => panelRoot;
        public string TitleText => titleText;
        public bool AvailableAtStart => availableAtStart;
    }
}
