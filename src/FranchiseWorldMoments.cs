/*
 * Drives the timed set pieces of the Franchise World panel from its own unscaled clock. Update
 * feeds Tick, which rebinds when the panel's source object changes and runs the open check once
 * per binding. Tick then advances the Reveal come-in, the away replay and the finale every frame,
 * and every quarter second renders the Statistics group and looks for pending moments, hint cards
 * and faxes. The moments share a set of flags (revealRunning, comeInStart, awayRolling,
 * finaleRunning, worldReportPending) that make up Busy, which keeps new moments and hints from
 * starting over a running one. Seen flags on the bound state are set and followed by a save
 * request. StopAll and InterruptMoments put the panel back when a Reveal restarts or the component
 * is disabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Franchise World moments: the Reveal when the app opens, the hint cards,
    /// the first-contact and buy-out faxes, the Away replay, the finale and the
    /// Statistics group.
    /// </summary>
    public sealed class FranchiseWorldMoments : MonoBehaviour
    {
        /// <summary>
        /// Hint indices. They index HintKeys, hintIcons and the bound state's HintSeen array, so
        /// their order must match all three. A lower index also wins when several hints are due in
        /// the same check.
        /// </summary>
        private const int HintCall = 0;
        private const int HintDirector = 1;
        private const int HintTrialCd = 2;
        private const int HintRival = 3;
        private const int HintProjects = 4;
        /// <summary>
        /// Hints, faxes, pending moments and Statistics rendering run at most once per 0.25
        /// unscaled seconds, about four times a second at any frame rate.
        /// </summary>
        private const float CheckInterval = 0.25f;

        /// <summary>
        /// Localization keys in hint order. This array's length bounds ShowHint and the hint loop
        /// in CheckHints.
        /// </summary>
        private static readonly string[] HintKeys =
        {
            "franchiseworld.hint.call",
            "franchiseworld.hint.dir",
            "franchiseworld.hint.cd",
            "franchiseworld.hint.rival",
            "franchiseworld.hint.proj"
        };

        /// <summary>
        /// The away result already replayed once. Static so it outlives the component
        /// instance and the replay does not play again on every open.
        /// </summary>
        private static FranchiseWorldAwayResult replayedAway;

        /// <summary>
        /// Awake falls back to components on the same GameObject for panel and watcher. hintCard,
        /// fax and reportDialog are checked for null before use, so their features stay off when
        /// left empty.
        /// </summary>
        [Header("Parts")]
        [SerializeField][Tooltip("The panel.")] private FranchiseWorldPanelView panel;
        [SerializeField]
        [Tooltip("The panel's watcher (chat pace, HQ lines, sounds).")]
        private FranchiseWorldWatcher watcher;
        [SerializeField][Tooltip("The hint card dialog.")] private FranchiseWorldHintCardView hintCard;
        [SerializeField][Tooltip("The fax window.")] private FranchiseWorldFaxView fax;
        [SerializeField]
        [Tooltip("Head Office report dialog (away report, world complete).")]
        private FranchiseWorldReportDialogView reportDialog;
        [SerializeField][Tooltip("Icon of the away report.")] private Sprite awayIcon;
        [SerializeField][Tooltip("Icon of the world-complete report.")] private Sprite finaleIcon;
        [SerializeField]
        [Tooltip("Icon of the Franchise group header in the Statistics window.")]
        private Sprite statisticsIcon;
        /// <summary>
        /// Passed to PlaceNear as the distance between the call light's world position and the
        /// card.
        /// </summary>
        [SerializeField]
        [Min(0)]
        [Tooltip("Gap between the ringing light and the call hint card, canvas units.")]
        private float callHintGap = 64f;
        /// <summary>
        /// The index sets the order: group i comes in i * comeInStep seconds after the Reveal ends.
        /// With the default 0.12 and three groups, they appear at 0, 0.12 and 0.24 s.
        /// </summary>
        [SerializeField]
        [Tooltip("Groups hidden during the Reveal, shown one after another when it ends (tabs, then the page).")]
        private CanvasGroup[] revealGroups = Array.Empty<CanvasGroup>();

        [Header("Look")]
        [SerializeField]
        [Tooltip("Hint card icons in hint order: call, Director, Trial CD, rival, Projects.")]
        private Sprite[] hintIcons = new Sprite[5];

        /// <summary>
        /// These values are compared against the field now, which only advances by
        /// Time.unscaledDeltaTime, so a time scale of zero does not stall the moments.
        /// </summary>
        [Header("Timing (unscaled seconds)")]
        [SerializeField][Tooltip("Delay between the groups that come in after the Reveal.")][Min(0)] private float comeInStep = 0.12f;
        [SerializeField][Tooltip("Shortest gap between two hint cards (the mockup: 1.5 s).")][Min(0)] private float hintGap = 1.5f;
        [SerializeField][Tooltip("Chat runs this much faster during the Away replay (the mockup: 2.3 s -> 0.7 s).")][Min(1)] private float awayChatRate = 3.3f;
        /// <summary>
        /// When the roll ends, awayPlusUntil becomes the end time plus this value. CheckHints also
        /// holds new hints for the first 0.5 s of this window.
        /// </summary>
        [SerializeField][Tooltip("\"+N\" stays this long after the Away replay.")][Min(0)] private float awayPlusSeconds = 4f;
        /// <summary>
        /// Both finale times are measured from finaleStart and checked in the same Tick, midnight
        /// first. A finaleEnd not above finaleMidnight therefore turns the clock and ends the
        /// finale in the same beat.
        /// </summary>
        [SerializeField][Tooltip("Finale: seconds from the start until the clock turns to the new year (0.3 s delay + 7 s sweep).")][Min(1)] private float finaleMidnight = 7.3f;
        [SerializeField][Tooltip("Finale: seconds from the start until the counter shrinks back and the game clock returns.")][Min(1)] private float finaleEnd = 10.5f;

        /// <summary>
        /// True while the Reveal or the groups coming in after it play.
        /// </summary>
        public bool IsRevealing => revealRunning || comeInStart >= 0;

        /// <summary>
        /// True while the away replay's counter rolls.
        /// </summary>
        public bool IsAwayReplaying => awayRolling;

        /// <summary>
        /// True while the finale commands the panel.
        /// </summary>
        public bool IsFinaleRunning => finaleRunning;

        /// <summary>
        /// The hint card currently shown; -1 means none.
        /// </summary>
        public int ShownHint => shownHint;

        /// <summary>
        /// The hint card view (automated checks read it).
        /// </summary>
        public FranchiseWorldHintCardView HintCard => hintCard;

        /// <summary>
        /// The fax window.
        /// </summary>
        public FranchiseWorldFaxView Fax => fax;

        /// <summary>
        /// The Head Office report dialog.
        /// </summary>
        public FranchiseWorldReportDialogView ReportDialog => reportDialog;

        /// <summary>
        /// The Franchise group of the Statistics window.
        /// </summary>
        public FranchiseWorldStatisticsGroup Statistics => statistics;

        /// <summary>
        /// Subscriptions to the bound source's events. Unbind disposes and clears them before every
        /// rebind and on disable.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new();
        /// <summary>
        /// Built against the Statistics overlay on enable, hidden on disable and released on
        /// destroy.
        /// </summary>
        private readonly FranchiseWorldStatisticsGroup statistics = new();
        private IDisposable languageSubscription;
        private FranchiseWorldPanelSource bound;
        /// <summary>
        /// Own clock in accumulated unscaled seconds. It advances only in Tick, so it does not move
        /// while the component is disabled, and every timestamp field is compared against it.
        /// </summary>
        private double now;
        private double nextCheck;
        private bool revealRunning;
        /// <summary>
        /// -1 means no come-in is running. Otherwise it holds the time the Reveal finished.
        /// </summary>
        private double comeInStart = -1;
        private FranchiseWorldAwayResult away;
        private double awayStart;
        private bool awayRolling;
        /// <summary>
        /// -1 means no "+N" window. Otherwise it holds the time at which the away marks are hidden.
        /// </summary>
        private double awayPlusUntil = -1;
        private bool finaleRunning;
        private double finaleStart;
        private bool finaleTurned;
        /// <summary>
        /// Set when the finale ends. It is cleared when the world-complete report opens or by
        /// StopAll, which drops the report.
        /// </summary>
        private bool worldReportPending;
        private int shownHint = -1;
        private double hintShownAt;
        /// <summary>
        /// Starts at negative infinity so the first hint of a session is not held back by hintGap.
        /// </summary>
        private double lastHintClose = double.NegativeInfinity;
        /// <summary>
        /// Records whether this component set the taskbar clock override, so SetClock(null) only
        /// clears an override it placed itself.
        /// </summary>
        private bool clockOverridden;
        /// <summary>
        /// Set on enable and on every rebind. The next Tick consumes it whether or not the check
        /// actually runs.
        /// </summary>
        private bool openCheckPending;

        private bool Busy
        {
            get
            {
                // Blocks TryStartPending and new hint cards. CheckFaxes tests most of these
                // conditions one by one instead of through Busy.
                return IsRevealing
                    || finaleRunning
                    || awayRolling
                    || worldReportPending
                    || HoldForTutorial;
            }
        }

        /// <summary>
        /// Set while the introduction's tutorial holds every moment, hint and fax back.
        /// </summary>
        internal bool HoldForTutorial { get; set; }

        /// <summary>
        /// True once Franchise World has nothing left to open, play or show, so the
        /// introduction's tutorial can take the desktop.
        /// </summary>
        internal bool IsClearForTutorial =>
            bound != null
            && !bound.IsPreview
            && bound.State.RevealSeen
            && !openCheckPending
            && !Busy
            && shownHint < 0
            && (fax == null || !fax.IsShown)
            && (reportDialog == null || !reportDialog.IsShown);

        /// <summary>
        /// Hides the hint card, fax and report dialog so nothing shows before the first Tick. The
        /// hint OK handler is added here and removed in OnDestroy, so it stays across enable and
        /// disable.
        /// </summary>
        private void Awake()
        {
            if (panel == null) { panel = GetComponent<FranchiseWorldPanelView>(); }
            if (watcher == null) { watcher = GetComponent<FranchiseWorldWatcher>(); }
            if (hintCard != null)
            {
                hintCard.OkPressed += HandleHintOk;
                hintCard.Hide();
            }
            if (fax != null) { fax.gameObject.SetActive(false); }
            if (reportDialog != null) { reportDialog.Hide(); }
        }

        /// <summary>
        /// Setting nextCheck to now makes the periodic checks run on the same Tick as the open
        /// check.
        /// </summary>
        private void OnEnable()
        {
            BindLanguage();
            if (panel != null && panel.Globe != null) { panel.Globe.RevealFinished += HandleRevealFinished; }
            StatisticsHudView overlay = InternetCafeUiRoot.Instance != null
                ? InternetCafeUiRoot.Instance.Statistics : null;
            // The group only shows when an overlay exists and TryBuild succeeds. ForgetText makes
            // the next Render rebuild its text.
            if (statistics.TryBuild(overlay, statisticsIcon))
            {
                statistics.SetVisible(true);
                statistics.ForgetText();
            }
            Bind(panel != null ? panel.Source : null);
            openCheckPending = true;
            nextCheck = now;
        }

        /// <summary>
        /// InterruptMoments must run before Unbind because it reads bound to mark the Reveal seen
        /// and to save. It must also run before StopAll, which clears the running flags that
        /// InterruptMoments inspects.
        /// </summary>
        private void OnDisable()
        {
            if (panel != null && panel.Globe != null) { panel.Globe.RevealFinished -= HandleRevealFinished; }
            languageSubscription?.Dispose();
            languageSubscription = null;
            InterruptMoments();
            Unbind();
            StopAll();
            statistics.SetVisible(false);
        }

        private void OnDestroy()
        {
            if (hintCard != null)
            {
                hintCard.OkPressed -= HandleHintOk;
            }
            statistics.Release();
        }

        /// <summary>
        /// Uses unscaled time, so the moments keep playing while game time is scaled or paused.
        /// </summary>
        private void Update()
        {
            Tick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// One beat of the controller with a frame delta.
        /// </summary>
        private void Tick(float dt)
        {
            now += dt;
            // The source is compared by reference. Replacing it with another object rebinds and
            // schedules a fresh open check.
            if (panel != null && !ReferenceEquals(panel.Source, bound))
            {
                Bind(panel.Source);
                openCheckPending = true;
                nextCheck = now;
            }
            // Retries the language subscription each frame until the game root and its event bus
            // exist.
            if (languageSubscription == null) { BindLanguage(); }
            if (bound == null) { return; }
            // A preview source never plays an open moment. The unconditional clear below consumes
            // the pending check anyway, so it only runs again after a rebind or re-enable.
            if (openCheckPending && !bound.IsPreview)
            {
                openCheckPending = false;
                CheckOnOpen();
            }
            openCheckPending = false;
            // The three tickers run every frame for smooth timing, and only the checks below are
            // throttled.
            TickComeIn();
            TickAway();
            TickFinale();
            if (now >= nextCheck)
            {
                nextCheck = now + CheckInterval;
                statistics.Render(bound.Sim);
                // This periodic path needs a fax view that is not showing. TryStartPending is also
                // reached from events and when the come-in or the away roll ends.
                if (fax != null && !fax.IsShown && !bound.IsPreview && !Busy
                    && (reportDialog == null || !reportDialog.IsShown))
                {
                    TryStartPending();
                }
                CheckHints();
                CheckFaxes();
            }
        }

        /// <summary>
        /// Disposes any earlier subscription first. The result stays null while the game root or
        /// its events are missing, which makes Tick retry.
        /// </summary>
        private void BindLanguage()
        {
            languageSubscription?.Dispose();
            languageSubscription = InternetCafeGameRoot.HasInstance
                && InternetCafeGameRoot.Instance.ApplicationEvents != null
                ? InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(
                    (LanguageChanged _) => HandleLanguageChanged())
                : null;
        }

        // ------------------------------------------------------------ binding / check

        private void Bind(FranchiseWorldPanelSource target)
        {
            // Unbinding first means a switch never leaves handlers on the old source. bound is set
            // even when Events is null, so ticking still runs but the event-driven paths below
            // never fire.
            Unbind();
            bound = target;
            if (target == null || target.Events == null) { return; }
            subscriptions.Add(target.Events.Subscribe<FranchiseWorldComplete>(
                _ => HandleWorldComplete()));
            subscriptions.Add(target.Events.Subscribe<FranchiseWorldAwayCompleted>(
                _ => TryStartPending()));
            // A purchase or a sent CD closes whichever hint is showing and marks it seen, whatever
            // its type.
            subscriptions.Add(target.Events.Subscribe<FranchiseWorldPurchased>(_ => CloseHint(true)));
            subscriptions.Add(target.Events.Subscribe<FranchiseWorldCdSent>(_ => CloseHint(true)));
        }

        private void Unbind()
        {
            for (int i = 0; i < subscriptions.Count; i++) { subscriptions[i]?.Dispose(); }
            subscriptions.Clear();
            bound = null;
        }

        private void HandleLanguageChanged()
        {
            // Rebuilds the Statistics text on its next Render and reshows the current hint card
            // with text in the new language.
            statistics.ForgetText();
            if (shownHint >= 0 && hintCard != null)
            {
                hintCard.Show(HintIcon(shownHint), Loc.Get(HintKeys[shownHint]));
            }
        }

        /// <summary>
        /// A moment plays when the window opens: the Reveal before anything else, or the
        /// pending away result or finale.
        /// </summary>
        private void CheckOnOpen()
        {
            // The Reveal comes first. Pending moments wait until the come-in ends, where
            // TickComeIn calls TryStartPending.
            if (!bound.State.RevealSeen) { PlayReveal(); return; }
            TryStartPending();
        }

        private void TryStartPending()
        {
            // isActiveAndEnabled keeps event callbacks from starting a moment on an inactive
            // component.
            if (bound == null || bound.IsPreview || Busy || !isActiveAndEnabled
                || (fax != null && fax.IsShown)) { return; }
            // The static replayedAway compares by reference, so the same result object is not
            // replayed again, even by a new instance of this component. A new result object is
            // replayed. The away replay wins over the finale, and TickAway calls back here when
            // its roll ends, so a pending finale follows it.
            FranchiseWorldAwayResult result = bound.LastAwayResult;
            if (result != null && !ReferenceEquals(result, replayedAway) && WorthReplay(result))
            {
                PlayAwayReplay(result);
                return;
            }
            if (bound.State.Complete && !bound.State.FinaleSeen) { PlayFinale(); }
        }

        private void HandleWorldComplete()
        {
            if (bound != null && !bound.IsPreview && !bound.State.FinaleSeen) { TryStartPending(); }
        }

        /// <summary>
        /// Worth the counter rolling: five minutes or more and cafes were gained.
        /// </summary>
        private bool WorthReplay(FranchiseWorldAwayResult result)
        {
            // Example: 299 seconds never qualifies. 300 seconds with TotalBefore 10 and TotalAfter
            // 12 does. An equal total does not, however long the absence.
            return result.Seconds >= 300d
                && result.TotalAfter > result.TotalBefore;
        }

        // ------------------------------------------------------------ Reveal

        /// <summary>
        /// The Reveal: the globe plays its opening while the chat pauses; the counter and
        /// the reveal groups stay hidden until it finishes, then the groups come in one
        /// after another.
        /// </summary>
        public void PlayReveal()
        {
            if (panel == null || panel.Globe == null) { return; }
            // StopAll first ends any other moment and closes hint, fax and report, so the Reveal
            // always starts from a restored panel.
            StopAll();
            revealRunning = true;
            comeInStart = -1;
            panel.SelectMarket(FranchiseWorldCatalog.FirstMarketIndex, true);
            panel.Globe.PlayReveal();
            watcher?.Sfx?.PlayDial();
            // Chat stays paused and the counter hidden until HandleRevealFinished reverses both.
            if (watcher != null) { watcher.ChatPaused = true; }
            panel.Hud?.SetCounterHidden(true);
            for (int i = 0; i < revealGroups.Length; i++)
            {
                SetGroup(revealGroups[i], false);
            }
        }

        private void HandleRevealFinished()
        {
            // Ignores RevealFinished events that this component's PlayReveal did not start.
            // RevealSeen is saved only at the end here, and InterruptMoments covers a window
            // closed mid-Reveal.
            if (!revealRunning) { return; }
            revealRunning = false;
            comeInStart = now;
            panel.Hud?.SetCounterHidden(false);
            if (watcher != null) { watcher.ChatPaused = false; }
            if (bound != null && !bound.State.RevealSeen)
            {
                bound.State.RevealSeen = true;
                RequestSave();
            }
        }

        private void TickComeIn()
        {
            // Group i shows once elapsed reaches i * comeInStep, so group 0 shows on the first
            // tick. With no groups, done stays true and the come-in ends at once.
            if (comeInStart < 0) { return; }
            double elapsed = now - comeInStart;
            bool done = true;
            for (int i = 0; i < revealGroups.Length; i++)
            {
                bool shown = elapsed >= i * comeInStep;
                SetGroup(revealGroups[i], shown);
                done &= shown;
            }
            if (!done) { return; }
            // Clearing comeInStart ends IsRevealing before TryStartPending checks Busy.
            comeInStart = -1;
            TryStartPending();
        }

        /// <summary>
        /// The raycast and interactable flags are written only together with an alpha change, so
        /// hidden groups cannot be clicked.
        /// </summary>
        private static void SetGroup(CanvasGroup group, bool visible)
        {
            if (group == null) { return; }
            float target = visible ? 1f : 0f;
            if (group.alpha != target)
            {
                group.alpha = target;
                group.blocksRaycasts = visible;
                group.interactable = visible;
            }
        }

        // ------------------------------------------------------------ away replay

        /// <summary>
        /// Replays one away result: the globe replays the growth, chat runs fast, the
        /// counter rolls from the old total and the away report opens.
        /// </summary>
        public void PlayAwayReplay(FranchiseWorldAwayResult result)
        {
            if (result == null || panel == null || panel.Globe == null) { return; }
            // Recorded before anything plays, so the result counts as replayed even if the window
            // closes mid-roll.
            replayedAway = result;
            away = result;
            awayStart = now;
            awayRolling = true;
            awayPlusUntil = -1;
            panel.Globe.PlayAwayReplay(result);
            if (watcher != null) { watcher.ChatRateMultiplier = awayChatRate; }
            // Pins the panel counter to the old total until TickAway releases it with -1. The mark
            // count is clamped to at least 0.
            panel.CounterOverride = result.TotalBefore;
            panel.Hud?.RenderCounter(result.TotalBefore, true);
            panel.Hud?.SetAwayMarks(true, Math.Max(0, result.TotalAfter - result.TotalBefore));
            ShowAwayReport(result);
        }

        private void ShowAwayReport(FranchiseWorldAwayResult result)
        {
            if (reportDialog == null) { return; }
            // Closed without marking seen, so the hint can come back after the report.
            CloseHint(false);
            // The duration is clamped to 0..int.MaxValue and truncated, e.g. 7200.9 s becomes
            // 7200, before Duration formats it.
            int seconds = (int)Math.Min(int.MaxValue, Math.Max(0d, result.Seconds));
            reportDialog.Begin(awayIcon, Loc.Format("franchiseworld.report.away_line",
                FranchiseWorldWatcher.Duration(seconds)));
            reportDialog.AddRow(Loc.Get("franchiseworld.report.cafes_gained"),
                Loc.Format("franchiseworld.format.plus",
                    FranchiseWorldText.Integer(Math.Max(0, result.TotalAfter - result.TotalBefore))));
            reportDialog.AddRow(Loc.Get("franchiseworld.report.cash_earned"),
                FranchiseWorldText.Money(result.Credited));
            // The waiting-CDs row appears only while trial CDs are on.
            if (bound != null && bound.Sim.TrialCdsOn)
            {
                reportDialog.AddRow(Loc.Get("franchiseworld.report.cds_waiting"),
                    FranchiseWorldText.Integer(result.TrialCdsWaiting));
            }
            reportDialog.Show();
        }

        private void ShowWorldCompleteReport()
        {
            if (reportDialog == null || bound == null) { return; }
            FranchiseWorldSim sim = bound.Sim;
            // Counts markets with at least one owned cafe and shows them as a fraction of all
            // markets, e.g. 37 of 40.
            int countries = 0;
            for (int i = 0; i < FranchiseWorldCatalog.Markets.Count; i++)
            {
                countries += sim.Own(i) > 0 ? 1 : 0;
            }
            reportDialog.Begin(finaleIcon, Loc.Get("franchiseworld.events.world_complete"));
            reportDialog.AddRow(Loc.Get("franchiseworld.report.countries"),
                FranchiseWorldText.Fraction(countries, FranchiseWorldCatalog.Markets.Count));
            reportDialog.AddRow(Loc.Get("franchiseworld.country.row.income"),
                Loc.Format("franchiseworld.format.income_rate",
                    FranchiseWorldText.Money(sim.FranchiseIncome())));
            reportDialog.Show();
        }

        private void TickAway()
        {
            if (awayRolling)
            {
                double elapsed = now - awayStart;
                double rollEnd = 6.4;
                // The roll continues during a 0.5 s grace period for the globe to start, or while
                // the globe still replays. It never goes past 7.4 s (rollEnd 6.4 + 1).
                if ((elapsed <= 0.5 || panel.Globe.IsAwayReplaying) && elapsed < rollEnd + 1.0)
                {
                    // Still rolling: the counter follows the globe's owned cafes.
                    int own = 0;
                    int[] owns = panel.Globe.Frame != null ? panel.Globe.Frame.Own : null;
                    for (int i = 0; owns != null && i < owns.Length; i++) { own += owns[i]; }
                    // Sums the globe frame's owned cafes and clamps them between the old and new
                    // totals. With before 10 and after 25, a frame sum of 18 shows 18, 30 shows 25
                    // and 4 shows 10.
                    int shown = Mathf.Clamp(Math.Max(own, away.TotalBefore), away.TotalBefore,
                        Math.Max(away.TotalBefore, away.TotalAfter));
                    panel.CounterOverride = shown;
                    panel.Hud?.RenderCounter(shown, false);
                    return;
                }
                // On the roll's end the override is released, the counter shows the live sim
                // total, the "+N" window starts, chat speed returns to normal and the report
                // enters the chat. TryStartPending can then start a waiting finale.
                awayRolling = false;
                panel.CounterOverride = -1;
                panel.Hud?.RenderCounter(bound.Sim.Total(), false);
                panel.Hud?.SetAwayMarks(false,
                    Math.Max(0, away.TotalAfter - away.TotalBefore));
                awayPlusUntil = now + awayPlusSeconds;
                if (watcher != null) { watcher.ChatRateMultiplier = 1f; watcher.AddAwayReport(away); }
                TryStartPending();
                return;
            }
            // When the "+N" window expires, the away marks are hidden.
            if (awayPlusUntil >= 0 && now >= awayPlusUntil)
            {
                awayPlusUntil = -1;
                panel.Hud?.SetAwayMarks(false, -1);
            }
        }

        // ------------------------------------------------------------ finale

        /// <summary>
        /// The finale: the globe's sweep with the big counter and the clock override; the
        /// clock turns to the new year at finaleMidnight and everything returns at finaleEnd.
        /// </summary>
        public void PlayFinale()
        {
            if (panel == null || panel.Globe == null) { return; }
            // Refuses while an away roll runs. TryStartPending's order already puts the away
            // replay first.
            if (awayRolling) { return; }
            CloseHint(false);
            finaleRunning = true;
            finaleTurned = false;
            finaleStart = now;
            // FinaleSeen is saved at the start, so a finale interrupted by closing the window is
            // not played again.
            if (bound != null && !bound.State.FinaleSeen) { bound.State.FinaleSeen = true; RequestSave(); }
            panel.Globe.PlayFinale();
            panel.Hud?.SetBig(true);
            SetClock(Loc.Get("franchiseworld.finale.clock_before"));
        }

        private void TickFinale()
        {
            // The world-complete report waits until the finale is over, the big counter stops
            // animating and no fax shows. It is checked every frame, so it opens on the first
            // frame where all three hold.
            if (worldReportPending && !finaleRunning)
            {
                // The world-complete report waits until the counter settles and no fax is shown.
                if (panel.Hud == null || !panel.Hud.IsBigAnimating)
                {
                    if (fax == null || !fax.IsShown) { worldReportPending = false; ShowWorldCompleteReport(); }
                }
            }
            if (!finaleRunning) { return; }
            double elapsed = now - finaleStart;
            // finaleTurned makes the clock change and its sound happen only once.
            if (!finaleTurned && elapsed >= finaleMidnight)
            {
                finaleTurned = true;
                SetClock(Loc.Get("franchiseworld.finale.clock_after"));
                watcher?.Sfx?.PlayFinale();
            }
            if (elapsed >= finaleEnd)
            {
                EndFinale();
                // The report is shown from the top of this method on a later tick, not in the same
                // beat.
                worldReportPending = true;
            }
        }

        private void EndFinale()
        {
            finaleRunning = false;
            panel.Hud?.SetBig(false);
            // Ends the big counter and passes null to clear the clock override.
            SetClock(null);
        }

        private void SetClock(string text)
        {
            TaskbarView taskbar = InternetCafeUiRoot.Instance != null
                ? InternetCafeUiRoot.Instance.Taskbar : null;
            // A null text clears only an override this component set. When the taskbar is missing
            // nothing changes, including clockOverridden.
            if (taskbar == null || (text == null && !clockOverridden)) { return; }
            clockOverridden = text != null;
            taskbar.SetClockOverride(text);
        }

        // ------------------------------------------------------------ hints

        private void CheckHints()
        {
            if (shownHint >= 0 && hintCard != null)
            {
                // A shown card closes as seen when its condition lapses or after 12 s. A card
                // shown at now = 40 closes at the first check at or after 52, so a timeout also
                // retires it for good.
                bool stillDue = HintStillDue(shownHint);
                if (!stillDue || now - hintShownAt >= 12d)
                {
                    CloseHint(true);
                }
            }
            // The call hint card follows the ringing light; the others keep their corner.
            if (shownHint == HintCall && hintCard != null)
            {
                PlaceCallHint();
            }
            else if (shownHint >= 0 && hintCard != null)
            {
                PlaceHintAway();
            }
            // A new card needs no card showing, not Busy, no report or fax, hintGap seconds since
            // the last close, and more than 0.5 s since the away roll ended. awayPlusUntil minus
            // awayPlusSeconds is that end time.
            if (hintCard == null || shownHint >= 0 || Busy
                || (reportDialog != null && reportDialog.IsShown)
                || (fax != null && fax.IsShown)
                || now - lastHintClose < hintGap
                || (awayPlusUntil >= 0 && now < awayPlusUntil - awayPlusSeconds + 0.5))
            {
                return;
            }
            // Only the first unseen hint in index order whose both conditions hold is shown, one
            // per check.
            bool[] seen = bound.State.HintSeen;
            for (int i = 0; i < seen.Length && i < HintKeys.Length; i++)
            {
                if (!seen[i] && HintDue(i) && HintStillDue(i))
                {
                    ShowHint(i);
                    return;
                }
            }
        }

        /// <summary>
        /// A hint's condition, evaluated from the sim alone.
        /// </summary>
        private bool HintDue(int hint)
        {
            FranchiseWorldSim sim = bound.Sim;
            switch (hint)
            {
                case HintCall:
                    // The call hint also needs panel.FocusArrived.
                    return sim.State.CallActive && panel.FocusArrived;
                case HintDirector:
                    // The Director hint looks only at index 0 of both DirectorAvailable and the
                    // state's Director array.
                    return sim.DirectorAvailable(0) && !sim.State.Director[0];
                case HintTrialCd:
                    return sim.TrialCdsOn;
                case HintRival:
                    // The rival hint needs an owned market whose rival grows. Passing -1 skips the
                    // preferred market and scans them all.
                    return sim.TrialCdsOn && GrowingRivalMarket(-1) >= 0;
                case HintProjects:
                    return sim.ProjectsTabOpen;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Whether a hint still applies. The call hint lasts while the call rings; the
        /// Director and Projects hints stand down once their tab is open.
        /// </summary>
        private bool HintStillDue(int hint)
        {
            switch (hint)
            {
                case HintCall:
                    // Once shown, the call card follows CallActive alone, so a change in
                    // FocusArrived does not close it. The Director and Projects cards close when
                    // the player opens their tab.
                    return bound.State.CallActive;
                case HintDirector:
                    return HintDue(hint) && panel.CurrentTab != FranchiseWorldTab.Hq;
                case HintProjects:
                    return HintDue(hint) && panel.CurrentTab != FranchiseWorldTab.Projects;
                default:
                    return HintDue(hint);
            }
        }

        /// <summary>
        /// The growing country to point at: the preferred one first, else any owned
        /// market whose rival is growing.
        /// </summary>
        private int GrowingRivalMarket(int preferred)
        {
            FranchiseWorldSim sim = bound.Sim;
            // The preferred market wins if its rival grows and at least one cafe is owned there.
            // Otherwise the lowest-index market meeting the same test wins, and -1 means none.
            if (preferred >= 0 && sim.RivalGrowing(preferred) && sim.Own(preferred) >= 1) { return preferred; }
            for (int m = 0; m < FranchiseWorldCatalog.Markets.Count; m++)
            {
                if (sim.RivalGrowing(m) && sim.Own(m) >= 1) { return m; }
            }
            return -1;
        }

        /// <summary>
        /// Shows a hint card with what goes with it.
        /// </summary>
        public void ShowHint(int hint)
        {
            // Out-of-range hints and an unbound component are ignored. Seen flags, Busy and
            // hintGap are not checked here, so a direct call shows the card anyway.
            if (hintCard == null || hint < 0 || hint >= HintKeys.Length || bound == null) { return; }
            shownHint = hint;
            hintShownAt = now;
            hintCard.Show(HintIcon(hint), Loc.Get(HintKeys[hint]));
            switch (hint)
            {
                case HintCall:
                    // The globe turns to face the calling market only while a call with a market
                    // index is active.
                    if (bound.State.CallActive && bound.State.CallMarket >= 0)
                    {
                        panel.Globe?.FaceMarket(bound.State.CallMarket);
                    }
                    PlaceCallHint();
                    break;
                case HintRival:
                    // Prefers the currently selected market, then switches to the Country tab and
                    // selects the market found.
                    int market = GrowingRivalMarket(panel.SelectedMarket);
                    if (market >= 0)
                    {
                        panel.ShowTab(FranchiseWorldTab.Country);
                        panel.SelectMarket(market, true);
                    }
                    break;
                case HintDirector:
                    // Marks the tab as new so the Director and Projects cards point at it.
                    panel.SetTabNew(FranchiseWorldTab.Hq, true);
                    break;
                case HintProjects:
                    panel.SetTabNew(FranchiseWorldTab.Projects, true);
                    break;
            }
            // The call card was already placed near the light, and every other card goes to a
            // corner.
            if (hint != HintCall) { PlaceHintAway(); }
        }

        /// <summary>
        /// Places the card in the corner away from the selected market's marker.
        /// </summary>
        private void PlaceHintAway()
        {
            FranchiseGlobeView globe = panel != null ? panel.Globe : null;
            int selected = panel != null ? panel.SelectedMarket : -1;
            bool avoidRight = false;
            // avoidRight becomes true when the selected marker lies left of the globe rect's
            // centre. It stays false with no selection or no marker position.
            if (globe != null && selected >= 0 && globe.TryGetMarketCanvasPosition(selected, out Vector2 anchor))
            {
                RectTransform roundel = (RectTransform)globe.transform;
                avoidRight = anchor.x < roundel.rect.center.x;
            }
            hintCard.PlaceCorner(avoidRight);
        }

        /// <summary>
        /// Anchors the card near the ringing light's position on the globe.
        /// </summary>
        private void PlaceCallHint()
        {
            FranchiseGlobeView globe = panel != null ? panel.Globe : null;
            // TransformPoint maps the light position through the globe transform. Without a call
            // position the card stays where it was.
            if (globe != null && globe.TryGetCallCanvasPosition(out Vector2 global))
            {
                hintCard.PlaceNear(globe.transform.TransformPoint(global), callHintGap);
            }
        }

        private Sprite HintIcon(int hint)
        {
            // A missing icon slot gives null. The Director icon is passed through
            // FranchiseWorldBust.Of first.
            Sprite icon = hint < hintIcons.Length ? hintIcons[hint] : null;
            return hint == HintDirector ? FranchiseWorldBust.Of(icon) : icon;
        }

        private void HandleHintOk() { CloseHint(true); }

        /// <summary>
        /// Closes the shown hint card; markSeen keeps it from coming back.
        /// </summary>
        private void CloseHint(bool markSeen)
        {
            // Either way lastHintClose restarts the hintGap wait. Moments close with markSeen
            // false so the hint can return later.
            if (shownHint < 0) { return; }
            if (markSeen && bound != null)
            {
                bound.State.HintSeen[shownHint] = true;
                RequestSave();
            }
            shownHint = -1;
            lastHintClose = now;
            hintCard?.Hide();
        }

        // ------------------------------------------------------------ faxes

        /// <summary>
        /// Fires one due fax if nothing else is on the desk: buy-out first, then first
        /// contact, checked per unit of the catalog; each fax fires once per save.
        /// </summary>
        private void CheckFaxes()
        {
            // Returns at once when a card, report, pending report, tutorial hold or moment is in
            // the way, so at most one fax is shown per check.
            if (fax == null || fax.IsShown || IsRevealing || finaleRunning
                || bound.IsPreview || shownHint >= 0 || worldReportPending || HoldForTutorial
                || (reportDialog != null && reportDialog.IsShown))
            {
                return;
            }
            FranchiseWorldState state = bound.State;
            for (int unit = 0; unit < FranchiseWorldCatalog.Units.Count; unit++)
            {
                // Units are scanned in catalog order. A bought unit's buy-out fax also marks first
                // contact as shown, so that unit never gets a first-contact fax afterwards. Flags
                // are set before ShowFax, whose save request persists them.
                if (!state.FaxBuyOutShown[unit] && state.UnitBought[unit])
                {
                    state.FaxBuyOutShown[unit] = true;
                    state.FaxFirstContactShown[unit] = true;
                    ShowFax(unit, true);
                    return;
                }
                if (!state.FaxFirstContactShown[unit] && UnitMet(unit))
                {
                    state.FaxFirstContactShown[unit] = true;
                    ShowFax(unit, false);
                    return;
                }
            }
        }

        /// <summary>
        /// True when the player owns a cafe in one of the unit's markets and its rival is active there.
        /// </summary>
        private bool UnitMet(int unit)
        {
            FranchiseWorldSim sim = bound.Sim;
            for (int m = 0; m < FranchiseWorldCatalog.Markets.Count; m++)
            {
                // Needs a market of this unit with at least one owned cafe where the rival is
                // active.
                if (FranchiseWorldCatalog.Markets[m].UnitIndex == unit && sim.Own(m) >= 1 && sim.RivalActive(m))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shows the buy-out or first-contact fax of one unit.
        /// </summary>
        public void ShowFax(int unit, bool buyOut)
        {
            if (fax == null || unit < 0 || unit >= FranchiseWorldCatalog.Units.Count) { return; }
            FranchiseWorldUnitDefinition definition = FranchiseWorldCatalog.Units[unit];
            FranchiseWorldChainDefinition chain = FranchiseWorldCatalog.Chains[definition.ChainIndex];
            // The key joins the chain key with a suffix for the fax kind. Chain and region names
            // are upper-cased with the current culture.
            string key = "franchiseworld.fax." + chain.Key + (buyOut ? ".buyout" : ".first_contact");
            fax.Show(chain.Color,
                FranchiseWorldText.ChainName(definition.ChainIndex).ToUpper(CultureInfo.CurrentCulture),
                FranchiseWorldText.RegionName(definition.RegionIndex).ToUpper(CultureInfo.CurrentCulture),
                Loc.Get(key));
            watcher?.Sfx?.PlayFax();
            RequestSave();
        }

        // ------------------------------------------------------------ teardown

        private void InterruptMoments()
        {
            // A window that closes mid-Reveal still counts the Reveal as seen.
            if ((revealRunning || comeInStart >= 0) && bound != null && !bound.State.RevealSeen)
            {
                bound.State.RevealSeen = true;
                RequestSave();
            }
            // The globe is stopped only when one of its moments runs. An unfinished away roll
            // still adds its report to chat so the gains are recorded, and a running finale is
            // ended with ResetBig on the HUD.
            if (panel != null && panel.Globe != null)
            {
                if (revealRunning || finaleRunning || awayRolling) { panel.Globe.StopMoments(); }
            }
            if (awayRolling && watcher != null && away != null) { watcher.AddAwayReport(away); }
            if (finaleRunning)
            {
                EndFinale();
                panel?.Hud?.ResetBig();
            }
        }

        private void StopAll()
        {
            // Each step checks its own flag, so StopAll works when nothing runs. Groups and
            // counter come back visible, chat returns to normal, the counter override and away
            // marks are cleared and a running finale ends.
            if (revealRunning || comeInStart >= 0)
            {
                revealRunning = false;
                comeInStart = -1;
                for (int i = 0; i < revealGroups.Length; i++)
                {
                    SetGroup(revealGroups[i], true);
                }
                panel?.Hud?.SetCounterHidden(false);
            }
            if (watcher != null)
            {
                watcher.ChatPaused = false;
                watcher.ChatRateMultiplier = 1f;
            }
            if (awayRolling || awayPlusUntil >= 0)
            {
                awayRolling = false;
                awayPlusUntil = -1;
                if (panel != null)
                {
                    panel.CounterOverride = -1;
                    panel.Hud?.SetAwayMarks(false, -1);
                }
            }
            if (finaleRunning) { EndFinale(); }
            // A pending world-complete report is dropped, and the hint closes unseen so it can
            // return. The fax and report dialog close as well.
            worldReportPending = false;
            CloseHint(false);
            if (fax != null && fax.IsShown) { fax.Close(); }
            reportDialog?.Hide();
        }

        private void RequestSave()
        {
            // Preview sources and a missing game root skip the save. Seen flags are still set in
            // memory on a preview source.
            if (bound != null && !bound.IsPreview && InternetCafeGameRoot.HasInstance)
            {
                InternetCafeGameRoot.Instance.RequestSave();
            }
        }
    }
}
