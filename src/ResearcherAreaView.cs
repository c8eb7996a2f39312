/*
 * Drives the research staff area. The staff root stays hidden until the Intern researcher type
 * unlocks. After that, each Refresh builds one ResearcherUiSnapshot and pushes it into the Intern,
 * Script Kiddie and Phreaker/Hacker/Elite summary and hire rows. Bind routes hire clicks and the
 * completed-research toggle to the owning ResearchPanelView, which performs every hire, so this
 * view only forwards commands. The last ResearchService is cached so OnEnable and language changes
 * can redraw. When manual research output reaches the Newbie tier, the staff root flickers through
 * its CanvasGroup, and the saved alpha, interactable and raycast state is restored when the
 * flicker ends or is stopped.
 */
using System.Collections;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Manual Research の上で Newbie(Intern) を雇用する staff UI boundary。
    /// Manual Research terminal の可視性そのものではなく、Newbie tier unlock に紐づく。
    /// Newbie のみ staff root + CanvasGroup flicker; その後 Script Kiddie 以降
    /// は parent を再生成せず、下層 type / hire-slot layout を in-place refresh する。
    /// </summary>
    public sealed class ResearcherAreaView : MonoBehaviour
    {
        /// <summary>
        /// Flicker timing: 3 cycles of dim (alpha 0.15 for 0.055 s) then bright (alpha 1 for 0.075
        /// s), giving a reveal of 3 × 0.13 = 0.39 s of unscaled time.
        /// </summary>
        const int StaffRevealBlinkCycles = 3;
        const float StaffRevealDimAlpha = 0.15f;
        const float StaffRevealDimSeconds = 0.055f;
        const float StaffRevealBrightSeconds = 0.075f;
        /// <summary>
        /// Set by Bind. While it is null, every hire click and toggle change is dropped by the
        /// null-conditional calls in the handlers.
        /// </summary>
        ResearchPanelView owner;
        /// <summary>
        /// Last service given to Refresh, possibly null, reused by OnEnable and the LanguageChanged
        /// handler to redraw without a caller.
        /// </summary>
        ResearchService currentResearch;
        /// <summary>
        /// Held so OnDisable and BindLanguageChangedEvent can dispose it, which keeps at most one
        /// language-change handler live.
        /// </summary>
        System.IDisposable languageChangedSubscription;
        [SerializeField]
        [Tooltip("Manual Research terminal view that remains available before research staff unlocks.")]
        ManualResearchView manualResearchView;
        /// <summary>
        /// Only its visibility is driven here: hidden in Awake, then following the Intern unlock or
        /// the Newbie reveal.
        /// </summary>
        [SerializeField]
        [Tooltip("Research staff root hidden until the Newbie tier is unlocked.")]
        GameObject researchStaffRoot;
        [SerializeField]
        [Tooltip("Owned intern summary panel.")]
        ResearcherTypePanelView researcherTypePanel;
        [SerializeField]
        [Tooltip("Owned Script Kiddie summary row.")]
        ResearcherTypePanelView scriptKiddieTypePanel;
        [SerializeField]
        [Tooltip("Intern hire panel.")]
        ResearcherHirePanelView researcherHirePanel;
        [SerializeField]
        [Tooltip("Intern researcher type row.")]
        ResearcherHireRowView internRow;
        [SerializeField]
        [Tooltip("Script Kiddie hire row unlocked by Underground BBS research.")]
        ResearcherHireRowView scriptKiddieHireRow;
        /// <summary>
        /// Index i takes its title from LockedResearcherTierLocalizationKeys[i]; these rows are
        /// only ever drawn as locked.
        /// </summary>
        [SerializeField]
        [Tooltip("Placeholder rows for future researcher types.")]
        ResearcherHireRowView[] placeholderRows;

        /// <summary>
        /// Each tier needs both its type panel and hire row to show; with either missing,
        /// RefreshAdvancedTierRows hides whichever one is assigned.
        /// </summary>
        [Header("Researcher Tiers 3-5")]
        [SerializeField]
        [Tooltip("Optional owned Phreaker summary row, shown once Blue Box Schematics is completed.")]
        ResearcherTypePanelView phreakerTypePanel;
        [SerializeField]
        [Tooltip("Optional Phreaker hire row, shown once Blue Box Schematics is completed.")]
        ResearcherHireRowView phreakerHireRow;
        [SerializeField]
        [Tooltip("Optional owned Hacker summary row, shown once Root Shell Account is completed.")]
        ResearcherTypePanelView hackerTypePanel;
        [SerializeField]
        [Tooltip("Optional Hacker hire row, shown once Root Shell Account is completed.")]
        ResearcherHireRowView hackerHireRow;
        [SerializeField]
        [Tooltip("Optional owned Elite summary row, shown once Invite-Only Board is completed.")]
        ResearcherTypePanelView eliteTypePanel;
        [SerializeField]
        [Tooltip("Optional Elite hire row, shown once Invite-Only Board is completed.")]
        ResearcherHireRowView eliteHireRow;
        [SerializeField]
        [Tooltip("Button used to hire an intern researcher.")]
        Button HireInternBTN;
        [SerializeField]
        [Tooltip("TextMeshPro price label for the intern hire button.")]
        TMP_Text HireInternPriceTXT;
        [SerializeField]
        [Tooltip("TextMeshPro total output label.")]
        TMP_Text TotalOutput;
        [SerializeField]
        [Tooltip("TextMeshPro signal scan output label.")]
        TMP_Text SignalScan;
        [SerializeField]
        [Tooltip("TextMeshPro decode rate output label.")]
        TMP_Text DecodeRate;
        [SerializeField]
        [Tooltip("Optional toggle that shows completed research cards when enabled.")]
        Toggle showCompletedResearchToggle;

        /// <summary>
        /// One-shot flags so each missing-reference warning logs once per instance instead of on
        /// every Refresh.
        /// </summary>
        bool warnedMissingResearcherTypePanel;
        bool warnedMissingResearcherHirePanel;
        bool warnedMissingScriptKiddieRows;
        bool warnedMissingAdvancedTierRows;
        /// <summary>
        /// Handle of the running flicker, or null; StopStaffReveal checks it before calling
        /// StopCoroutine.
        /// </summary>
        Coroutine staffRevealRoutine;
        CanvasGroup staffRevealCanvasGroup;
        /// <summary>
        /// CanvasGroup state captured just before a flicker starts and written back by
        /// RestoreStaffRevealCanvasGroup. The defaults match a new CanvasGroup's own defaults.
        /// </summary>
        float staffRevealOriginalAlpha = 1f;
        bool staffRevealOriginalInteractable = true;
        bool staffRevealOriginalBlocksRaycasts = true;

        /// <summary>
        /// Titles for placeholderRows by index. Rows past the third fall back to the generic locked
        /// title.
        /// </summary>
        static readonly string[] LockedResearcherTierLocalizationKeys =
        {
            "research.researcher.tier.phreaker",
            "research.researcher.tier.hacker",
            "research.researcher.tier.elite"
        };

        /// <summary>
        /// False when no toggle is assigned, so completed research cards stay hidden by default.
        /// </summary>
        public bool ShowCompletedResearch => showCompletedResearchToggle != null && showCompletedResearchToggle.isOn;

        void Awake()
        {
            if (manualResearchView == null)
            {
                // The true argument lets this find a ManualResearchView on inactive children too.
                manualResearchView = GetComponentInChildren<ManualResearchView>(true);
            }

            // Staff UI starts hidden; only Refresh (Intern unlocked) or the Newbie tier event
            // shows it.
            SetActive(researchStaffRoot, false);
            if (showCompletedResearchToggle != null)
            {
                // Resets without invoking onValueChanged, so the owner gets no visibility
                // notification at startup.
                showCompletedResearchToggle.SetIsOnWithoutNotify(false);
            }
        }

        void OnEnable()
        {
            // Subscribes again on every enable, because OnDisable disposes the subscription.
            BindLanguageChangedEvent();
            // Redraws from the cached service in case state changed while disabled; skipped until
            // the first Refresh.
            if (currentResearch != null)
            {
                Refresh(currentResearch);
            }
        }

        void OnDisable()
        {
            // Stopping the flicker also restores the saved CanvasGroup state, so the root is not
            // left dimmed with input blocked after a mid-flicker disable.
            StopStaffReveal();
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        void OnDestroy()
        {
            StopStaffReveal();
            // Removes every click and toggle listener that Bind adds, in the same set Bind uses.
            if (researcherHirePanel != null)
            {
                researcherHirePanel.RemoveHireListener(HandleHireInternClicked);
            }

            RemoveHireListener(HireInternBTN);
            RemoveHireListener(internRow != null ? internRow.HireButton : null);
            RemoveScriptKiddieHireListener();
            SetAdvancedTierHireListeners(false);
            RemoveShowCompletedResearchListener();
        }

        /// <summary>
        /// Rebinding the same panel is a no-op. Otherwise all listeners are removed and then
        /// re-added; every add removes the same handler first, so a button reachable through two
        /// fields ends up with one registration.
        /// </summary>
        public void Bind(ResearchPanelView panel)
        {
            if (owner == panel)
            {
                return;
            }

            RemoveHireListener(HireInternBTN);
            RemoveHireListener(internRow != null ? internRow.HireButton : null);
            RemoveScriptKiddieHireListener();
            SetAdvancedTierHireListeners(false);
            RemoveShowCompletedResearchListener();
            if (researcherHirePanel != null)
            {
                researcherHirePanel.RemoveHireListener(HandleHireInternClicked);
            }

            // Handlers read owner at click time, so every click after this line goes to the new
            // panel.
            owner = panel;
            if (researcherHirePanel != null)
            {
                researcherHirePanel.AddHireListener(HandleHireInternClicked);
            }

            AddUniqueHireListener(HireInternBTN);
            AddUniqueHireListener(internRow != null ? internRow.HireButton : null);
            AddScriptKiddieHireListener();
            SetAdvancedTierHireListeners(true);
            AddShowCompletedResearchListener();
        }

        /// <summary>
        /// One snapshot per call feeds every row, so all labels show the same state. A null
        /// research hides the staff root and is still passed through to manualResearchView and
        /// ResearcherUiSnapshot.FromResearch.
        /// </summary>
        public void Refresh(ResearchService research)
        {
            currentResearch = research;
            // Staff visibility follows the Intern type unlock, not whether the manual terminal is
            // shown.
            var staffVisible = research != null &&
                research.IsResearcherTypeUnlocked(ResearcherType.Intern);
            SetActive(researchStaffRoot, staffVisible);
            if (manualResearchView != null)
            {
                // The manual terminal refreshes whether or not the staff root is visible.
                manualResearchView.Refresh(research);
            }
            var snapshot = ResearcherUiSnapshot.FromResearch(research);
            // Formatted once and shared by the hire panel, the intern row and the
            // HireInternPriceTXT label.
            var internHirePriceText = snapshot.FormatHirePrice(
                BigDoubleFormatter.FormatMoneyCost(snapshot.HireCost));

            if (researcherTypePanel != null)
            {
                researcherTypePanel.Refresh(
                    Loc.Get("research.researcher.tier.newbie"),
                    snapshot.ResearcherCount,
                    snapshot.InternOutputText);
            }
            else
            {
                WarnMissingResearcherTypePanel();
            }

            // When the panel is missing, the warning fires once and HireInternBTN /
            // HireInternPriceTXT below still receive the same price and affordability.
            if (researcherHirePanel != null)
            {
                researcherHirePanel.Refresh(
                    Loc.Get("research.researcher.tier.newbie"),
                    internHirePriceText,
                    snapshot.CanHireIntern);
            }
            else
            {
                WarnMissingResearcherHirePanel();
            }

            // Optional row with no warning; it gets the same title, price and affordability as the
            // hire panel.
            if (internRow != null)
            {
                internRow.Refresh(
                    Loc.Get("research.researcher.tier.newbie"),
                    internHirePriceText,
                    snapshot.CanHireIntern);
            }

            // Each call below shows or hides its own rows from the snapshot's unlock state and
            // fills their content only when unlocked.
            RefreshScriptKiddieRows(snapshot);
            RefreshAdvancedTierRows(phreakerTypePanel, phreakerHireRow, snapshot.Phreaker,
                "research.researcher.tier.phreaker");
            RefreshAdvancedTierRows(hackerTypePanel, hackerHireRow, snapshot.Hacker,
                "research.researcher.tier.hacker");
            RefreshAdvancedTierRows(eliteTypePanel, eliteHireRow, snapshot.Elite,
                "research.researcher.tier.elite");

            // Updated alongside the panel, so either wiring or both can be present in a scene.
            SetText(HireInternPriceTXT, internHirePriceText);
            if (HireInternBTN != null)
            {
                HireInternBTN.interactable = snapshot.CanHireIntern;
            }

            SetText(TotalOutput, snapshot.TotalOutputText);
            SetText(SignalScan, snapshot.SignalScanRateText);
            SetText(DecodeRate, snapshot.DecodeRateText);
            // Placeholder rows are drawn last, every time, as locked entries.
            RefreshResearcherRows();
        }

        public void HandleManualResearchOutputTierChanged(ManualResearchOutputTierChanged change)
        {
            // Only the Newbie tier triggers a reveal. Without a staff root there is nothing to
            // show or flicker.
            if (change.Tier != ManualResearchOutputTier.Newbie || researchStaffRoot == null)
            {
                return;
            }

            // Activated before the isActiveAndEnabled check, so the root becomes visible even when
            // the flicker cannot run.
            SetActive(researchStaffRoot, true);
            // Stops any earlier flicker before the state capture below; otherwise a reveal cut off
            // while dimmed would save 0.15 as the original alpha.
            StopStaffReveal();
            // StartCoroutine needs an active, enabled behaviour, so the flicker is skipped and the
            // root is simply shown.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // A CanvasGroup is added on demand and left on the root afterwards, with its saved
            // values restored.
            staffRevealCanvasGroup = researchStaffRoot.GetComponent<CanvasGroup>();
            if (staffRevealCanvasGroup == null)
            {
                staffRevealCanvasGroup = researchStaffRoot.AddComponent<CanvasGroup>();
            }

            staffRevealOriginalAlpha = staffRevealCanvasGroup.alpha;
            staffRevealOriginalInteractable = staffRevealCanvasGroup.interactable;
            staffRevealOriginalBlocksRaycasts = staffRevealCanvasGroup.blocksRaycasts;
            staffRevealRoutine = StartCoroutine(PlayStaffRevealRoutine());
        }

        IEnumerator PlayStaffRevealRoutine()
        {
            // Blocks clicks and raycasts for the whole flicker so the half-visible panel cannot be
            // used.
            staffRevealCanvasGroup.interactable = false;
            staffRevealCanvasGroup.blocksRaycasts = false;
            // Waits are created once and reused each cycle. Realtime waits keep the flicker
            // running when Time.timeScale is 0.
            var dimWait = new WaitForSecondsRealtime(StaffRevealDimSeconds);
            var brightWait = new WaitForSecondsRealtime(StaffRevealBrightSeconds);
            for (var cycle = 0; cycle < StaffRevealBlinkCycles; cycle++)
            {
                staffRevealCanvasGroup.alpha = StaffRevealDimAlpha;
                yield return dimWait;
                staffRevealCanvasGroup.alpha = 1f;
                yield return brightWait;
            }

            // Cleared before restoring, so a later StopStaffReveal does not call StopCoroutine on
            // a finished routine.
            staffRevealRoutine = null;
            RestoreStaffRevealCanvasGroup();
        }

        void StopStaffReveal()
        {
            if (staffRevealRoutine != null)
            {
                StopCoroutine(staffRevealRoutine);
                staffRevealRoutine = null;
            }

            RestoreStaffRevealCanvasGroup();
        }

        /// <summary>
        /// Does nothing before the first reveal. Repeat calls write the same saved values again.
        /// </summary>
        void RestoreStaffRevealCanvasGroup()
        {
            if (staffRevealCanvasGroup == null)
            {
                return;
            }

            staffRevealCanvasGroup.alpha = staffRevealOriginalAlpha;
            staffRevealCanvasGroup.interactable = staffRevealOriginalInteractable;
            staffRevealCanvasGroup.blocksRaycasts = staffRevealOriginalBlocksRaycasts;
        }

        void RefreshResearcherRows()
        {
            // With no array assigned there is nothing to draw; null entries inside it are skipped.
            if (placeholderRows == null)
            {
                return;
            }

            for (var index = 0; index < placeholderRows.Length; index++)
            {
                var row = placeholderRows[index];
                if (row == null)
                {
                    continue;
                }

                // Example: with four placeholder rows, rows 0–2 get the phreaker, hacker and elite
                // titles and row 3 gets the generic locked title. All of them get the uppercase
                // locked price and a non-interactable button.
                var title = index < LockedResearcherTierLocalizationKeys.Length
                    ? Loc.Get(LockedResearcherTierLocalizationKeys[index])
                    : Loc.Get("research.researcher.tier.locked");
                row.Refresh(title, Loc.Get("research.researcher.tier.locked_uppercase"), false);
            }
        }

        void RefreshScriptKiddieRows(ResearcherUiSnapshot snapshot)
        {
            // Both rows are required. If either is missing, the warning fires once and neither
            // row's visibility is touched, unlike the advanced tiers.
            if (scriptKiddieTypePanel == null || scriptKiddieHireRow == null)
            {
                WarnMissingScriptKiddieRows();
                return;
            }

            // Both rows are shown only while unlocked, and their content is refreshed only then.
            SetActive(scriptKiddieTypePanel.gameObject, snapshot.IsScriptKiddieUnlocked);
            SetActive(scriptKiddieHireRow.gameObject, snapshot.IsScriptKiddieUnlocked);
            if (!snapshot.IsScriptKiddieUnlocked)
            {
                return;
            }

            scriptKiddieTypePanel.Refresh(
                Loc.Get("research.researcher.tier.script_kiddie"),
                snapshot.ScriptKiddieCount,
                snapshot.ScriptKiddieOutputText);
            scriptKiddieHireRow.Refresh(
                Loc.Get("research.researcher.tier.script_kiddie"),
                BigDoubleFormatter.FormatMoneyCost(snapshot.ScriptKiddieHireCost),
                snapshot.CanHireScriptKiddie);
        }

        void RefreshAdvancedTierRows(ResearcherTypePanelView typePanel, ResearcherHireRowView hireRow,
            ResearcherTierUiSnapshot tier, string tierNameKey)
        {
            // With a row missing, the warning fires only if the tier is unlocked, so scenes
            // without these optional rows stay silent. The assigned half is hidden so a lone panel
            // never shows.
            if (typePanel == null || hireRow == null)
            {
                if (tier.IsUnlocked)
                {
                    WarnMissingAdvancedTierRows();
                }

                if (typePanel != null)
                {
                    SetActive(typePanel.gameObject, false);
                }

                if (hireRow != null)
                {
                    SetActive(hireRow.gameObject, false);
                }

                return;
            }

            SetActive(typePanel.gameObject, tier.IsUnlocked);
            SetActive(hireRow.gameObject, tier.IsUnlocked);
            if (!tier.IsUnlocked)
            {
                return;
            }

            typePanel.Refresh(Loc.Get(tierNameKey), tier.Count, tier.OutputText);
            // Uses the same tier key for both rows, so the summary and hire titles always match.
            hireRow.Refresh(Loc.Get(tierNameKey), BigDoubleFormatter.FormatMoneyCost(tier.HireCost), tier.CanHire);
        }

        /// <summary>
        /// add=false only removes listeners. add=true removes before adding, so repeated binds
        /// never stack duplicates.
        /// </summary>
        void SetAdvancedTierHireListeners(bool add)
        {
            SetHireListener(phreakerHireRow, HandleHirePhreakerClicked, add);
            SetHireListener(hackerHireRow, HandleHireHackerClicked, add);
            SetHireListener(eliteHireRow, HandleHireEliteClicked, add);
        }

        static void SetHireListener(ResearcherHireRowView row, UnityEngine.Events.UnityAction handler, bool add)
        {
            var button = row != null ? row.HireButton : null;
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveListener(handler);
            if (add)
            {
                button.onClick.AddListener(handler);
            }
        }

        /// <summary>
        /// Advanced rows reuse the existing ResearchPanelView seam-owned one-click hire commands.
        /// No owned-entity spend or UI-side cost schema is introduced here.
        /// </summary>
        void HandleHirePhreakerClicked()
        {
            // Only forwards the command; cost, spending and the unlock check are handled by the
            // owner.
            owner?.TryHireAdvancedResearcher(ResearcherType.Phreaker);
        }

        void HandleHireHackerClicked()
        {
            owner?.TryHireAdvancedResearcher(ResearcherType.Hacker);
        }

        void HandleHireEliteClicked()
        {
            owner?.TryHireAdvancedResearcher(ResearcherType.Elite);
        }

        void WarnMissingAdvancedTierRows()
        {
            // One flag shared by all three tiers, so only the first missing tier in a session is
            // reported.
            if (warnedMissingAdvancedTierRows)
            {
                return;
            }

            warnedMissingAdvancedTierRows = true;
            Debug.LogWarning("ResearcherAreaView has an unlocked researcher tier (Phreaker, Hacker or Elite) without its type or hire row.", this);
        }

        void BindLanguageChangedEvent()
        {
            // Disposes first so repeated enables never double-subscribe. With no game root
            // instance, language changes cause no redraw until the next enable.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            if (InternetCafeGameRoot.HasInstance)
            {
                // Redraws with the cached service, which may still be null if Refresh has not run
                // yet.
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => Refresh(currentResearch));
            }
        }

        Button GetScriptKiddieHireButton()
        {
            return scriptKiddieHireRow != null
                ? scriptKiddieHireRow.HireButton
                : null;
        }

        void AddScriptKiddieHireListener()
        {
            var button = GetScriptKiddieHireButton();
            if (button == null)
            {
                return;
            }

            // Remove-then-add keeps exactly one registration on the Script Kiddie button.
            button.onClick.RemoveListener(HandleHireScriptKiddieClicked);
            button.onClick.AddListener(HandleHireScriptKiddieClicked);
        }

        void RemoveScriptKiddieHireListener()
        {
            var button = GetScriptKiddieHireButton();
            if (button != null)
            {
                button.onClick.RemoveListener(HandleHireScriptKiddieClicked);
            }
        }

        void HandleHireInternClicked()
        {
            // Forwarded to the owner, which decides affordability and performs the hire; the
            // button's interactable state is only the view's hint.
            owner?.TryHireIntern();
        }

        void HandleHireScriptKiddieClicked()
        {
            owner?.TryHireScriptKiddie();
        }

        void HandleShowCompletedResearchChanged(bool showCompleted)
        {
            // Only notifies the owner; ShowCompletedResearch reads the toggle directly, so it
            // already reflects the new value.
            owner?.NotifyCompletedResearchVisibilityChanged(showCompleted);
        }

        void AddShowCompletedResearchListener()
        {
            if (showCompletedResearchToggle == null)
            {
                return;
            }

            showCompletedResearchToggle.onValueChanged.RemoveListener(HandleShowCompletedResearchChanged);
            showCompletedResearchToggle.onValueChanged.AddListener(HandleShowCompletedResearchChanged);
        }

        void RemoveShowCompletedResearchListener()
        {
            if (showCompletedResearchToggle != null)
            {
                showCompletedResearchToggle.onValueChanged.RemoveListener(HandleShowCompletedResearchChanged);
            }
        }

        /// <summary>
        /// Used for both HireInternBTN and the intern row's button. If both point to the same
        /// Button, remove-then-add leaves a single registration.
        /// </summary>
        void AddUniqueHireListener(Button target)
        {
            if (target == null)
            {
                return;
            }

            target.onClick.RemoveListener(HandleHireInternClicked);
            target.onClick.AddListener(HandleHireInternClicked);
        }

        void RemoveHireListener(Button target)
        {
            if (target != null)
            {
                target.onClick.RemoveListener(HandleHireInternClicked);
            }
        }

        static void SetText(TMP_Text text, string value)
        {
            // Null becomes an empty string, and unchanged text is not reassigned.
            var next = value ?? string.Empty;

            if (text != null && text.text != next)
            {
                text.text = next;
            }
        }

        static void SetActive(GameObject target, bool active)
        {
            // Compares activeSelf, the object's own flag, so a child under an inactive parent is
            // still set as requested.
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        void WarnMissingResearcherTypePanel()
        {
            if (warnedMissingResearcherTypePanel)
            {
                return;
            }

            warnedMissingResearcherTypePanel = true;
            Debug.LogWarning("ResearcherAreaView has no ResearcherTypePanelView assigned.", this);
        }

        void WarnMissingResearcherHirePanel()
        {
            if (warnedMissingResearcherHirePanel)
            {
                return;
            }

            warnedMissingResearcherHirePanel = true;
            Debug.LogWarning("ResearcherAreaView has no ResearcherHirePanelView assigned. Falling back to legacy hire fields if assigned.", this);
        }

        void WarnMissingScriptKiddieRows()
        {
            if (warnedMissingScriptKiddieRows)
            {
                return;
            }

            warnedMissingScriptKiddieRows = true;
            Debug.LogWarning("ResearcherAreaView is missing the Script Kiddie type or hire row reference.", this);
        }
    }
}
