/*
 * Binds to a run's event dispatcher and turns its simulation events into log feed entries, market
 * chat lines, call handling, rising numbers on the panel and sound cues. Unity drives it through
 * OnEnable, Update and OnDisable. Update calls Tick, which rebinds whenever the panel's source
 * changes and re-attaches the feed and the language subscription if they are missing. Tick then
 * runs the delay slots, the held manager lines, the call rings, the focus line and the timed chat,
 * in that order. Log entries hold raw data (kind, numbers, chat line, call state) and become text
 * only in RenderEntry, which the feed calls back, so a language change can re-render all of them.
 * The ringing call id, ring count and ring time are shared by the call handlers, TickRing and
 * TryAnswerCall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.InputSystem;

namespace InternetCafeIdle
{
    // The franchise world's glue: turns the run's events into log lines, chat, calls and sounds.
    // It keeps one event subscription per bound run and its own ring and delay timers.
    public sealed class FranchiseWorldWatcher : MonoBehaviour
    {
        /// <summary>
        /// Tick divides this by ChatRateMultiplier, so with the default gap and a rate of 2 a timed
        /// line comes every 1.15 s.
        /// </summary>
        [Header("Chat")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Seconds between two chat lines at rate 1 (the mockup: 2.3 s).")]
        private float chatGapSeconds = 2.3f;

        /// <summary>
        /// HandleCdSent puts this delay in a slot that posts a forced Trial CD chat line; with 0
        /// the line comes on the next RunDelayed pass.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds after a Trial CD leaves until its market talks about it.")]
        private float trialCdChatDelay = 1.6f;

        /// <summary>
        /// This is shorter than the chat delay by default, so the market's rising count appears
        /// before its chat line. The rise shows nothing when the sent count is 0 or less.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds after a Trial CD leaves until it lands (rising number at the market).")]
        private float trialCdLandDelay = 0.8f;

        /// <summary>
        /// TickRing plays another ring only once strictly more than this has passed since the
        /// previous ring.
        /// </summary>
        [Header("Calls")]
        [SerializeField]
        [Min(0.5f)]
        [Tooltip("Seconds between two rings while a call waits.")]
        private float ringRepeatSeconds = 3.2f;

        /// <summary>
        /// With 3, HandleCallStarted plays ring 1 and TickRing adds rings 2 and 3 about 3.2 s
        /// apart. After that the call waits in silence.
        /// </summary>
        [SerializeField]
        [Min(1)]
        [Tooltip("Rings per call at most (the first included).")]
        private int ringsPerCall = 3;

        /// <summary>
        /// The cash and CD colors are used only for answered-call rewards. The cafe color is also
        /// used for landed Trial CDs and for any other call reward.
        /// </summary>
        [Header("Look")]
        [SerializeField]
        [Tooltip("Rising number for cafes.")]
        private Color riseCafesColor = Color.white;

        [SerializeField]
        [Tooltip("Rising number for a Trial CD.")]
        private Color riseCdColor = new Color32(159, 232, 255, 255);   // the trial field's #9FE8FF

        [SerializeField]
        [Tooltip("Rising number for cash.")]
        private Color riseCashColor = new Color32(255, 225, 74, 255);

        /// <summary>
        /// If this is not assigned, Awake falls back to the component on the same object.
        /// </summary>
        [Header("Parts")]
        [SerializeField]
        [Tooltip("The panel this watcher belongs to.")]
        private FranchiseWorldPanelView panel;

        /// <summary>
        /// It may be null; every use checks it first.
        /// </summary>
        [SerializeField]
        [Tooltip("The panel's sounds.")]
        private FranchiseWorldSfxPlayer sfx;

        /// <summary>
        /// It shows milestone and region banners, upper-cased with the current culture.
        /// </summary>
        [SerializeField]
        [Tooltip("LED banner on the globe screen.")]
        private FranchiseWorldBannerView banner;

        /// <summary>
        /// These rich-text fragments are spliced around text that has already been escaped. Only
        /// the localized parts pass through Escape, so these tags stay markup.
        /// </summary>
        private const string CityColorOpen = "<color=#707070>";
        private const string ColorClose = "</color>";
        private const string HqPrefix = "<color=#4D9FFF>SYS</color> --> ";
        private const string RingMarkA = "<mark=#FFE06099>";
        private const string RingMarkB = "<mark=#FFF3B066>";
        private const string MarkClose = "</mark>";
        private const string MissedOpen = "<color=#808080>";
        /// <summary>
        /// This matches HqPrefix except that the SYS color has zero alpha. A ringing call row
        /// carries both texts, and they differ only in whether that prefix is visible.
        /// </summary>
        private const string CallPrefixBlink = "<color=#4D9FFF00>SYS</color> --> ";
        /// <summary>
        /// This line is shown alone in the country chat when its market has nothing to say.
        /// </summary>
        private const string IdleLine = "<color=#808080>_</color>";

        /// <summary>
        /// The phone-line step names are indexed by level minus one and clamped, so level 1 picks
        /// the first key and any level above 3 picks the last.
        /// </summary>
        private static readonly string[] StepKeys =
        {
            "franchiseworld.barrier.step.modem_pool",
            "franchiseworld.barrier.step.isdn",
            "franchiseworld.barrier.step.adsl"
        };

        /// <summary>
        /// The list holds one disposable per event type of the bound dispatcher. Unbind disposes
        /// and clears them before a new Bind adds more.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        /// <summary>
        /// Schedule reuses this fixed pool of 16 timer slots; a slot is free when Active is false.
        /// </summary>
        private readonly Delayed[] delayed = new Delayed[16];
        /// <summary>
        /// The chat picker is seeded from the tick count, and ForgetLines reseeds it when the run
        /// switches.
        /// </summary>
        private readonly FranchiseWorldChat chat = new FranchiseWorldChat(Environment.TickCount);

        private FranchiseWorldLogFeed log;
        private CafeLogCategoriesView logTabs;
        /// <summary>
        /// This is the tab that was shown before the feed forced the Log tab. It is restored on
        /// disable only if that switch succeeded.
        /// </summary>
        private CafeLogCategoriesView.Tab tabBeforePanel;
        private bool logTabSwitched;
        private IDisposable languageSubscription;
        /// <summary>
        /// This is null while no run with events is bound, and Tick and most handlers stop early in
        /// that case.
        /// </summary>
        private FranchiseWorldPanelSource bound;
        /// <summary>
        /// These keep the last run's sim and preview flag across Unbind, so Bind can detect a
        /// switch between a preview run and a real one.
        /// </summary>
        private FranchiseWorldSim lastBoundSim;
        private bool lastBoundPreview;
        /// <summary>
        /// The country chat is picked up lazily in Tick. countryIdle marks that it shows only the
        /// idle line, so the next chat for its market rebuilds the view instead of appending to it.
        /// </summary>
        private FranchiseWorldChatView countryChat;
        private bool countryIdle;

        /// <summary>
        /// The first focus seen after a bind is only recorded, so a rebind writes no Focus line.
        /// </summary>
        private int lastFocus = int.MinValue;
        private bool focusKnown;
        /// <summary>
        /// These markets have a manager-joined line waiting until the next Tick, so HandlePurchased
        /// can fold them into a director line first.
        /// </summary>
        private readonly List<int> heldManagers = new List<int>(16);

        /// <summary>
        /// This counts unscaled seconds accumulated by Tick. Every timer here compares against it,
        /// so a paused time scale does not stop them.
        /// </summary>
        private double now;
        private double lastChat;
        /// <summary>
        /// 0 stands for no call ringing here.
        /// </summary>
        private int ringingCallId;
        private int rings;
        private double lastRing;

        /// <summary>
        /// This is set only around bound.TryAnswerCall. An answered event that arrives while it is
        /// set places the reward rise at the call marker's canvas position. HandleCallAnswered
        /// clears it, so later answers fall back to the market position.
        /// </summary>
        private bool hasCallRisePosition;
        private UnityEngine.Vector2 callRisePosition;

        /// <summary>
        /// This stops only the timed chat in Tick; chat driven by events still posts.
        /// </summary>
        public bool ChatPaused { get; set; }

        /// <summary>
        /// Tick clamps this to at least 0.01, so 0 or a negative value means at most one timed line
        /// every 230 s with the default gap.
        /// </summary>
        public float ChatRateMultiplier { get; set; } = 1f;

        public FranchiseWorldChat Chat
        {
            get { return chat; }
        }

        public FranchiseWorldLogFeed Log
        {
            get { return log; }
        }

        public FranchiseWorldSfxPlayer Sfx
        {
            get { return sfx; }
        }

        public FranchiseWorldBannerView Banner
        {
            get { return banner; }
        }

        /// <summary>
        /// This counts every AddChat call that passes the bound and market checks, whether forced,
        /// timed or event-driven.
        /// </summary>
        public int ChatLinesMade { get; private set; }

        /// <summary>
        /// Awake builds the feed with RenderEntry as its renderer and HandleLogClicked as its click
        /// handler, before OnEnable attaches it.
        /// </summary>
        private void Awake()
        {
            if (panel == null)
            {
                panel = GetComponent<FranchiseWorldPanelView>();
            }
            log = new FranchiseWorldLogFeed(RenderEntry, HandleLogClicked);
        }

        /// <summary>
        /// OnEnable hooks the globe and HUD call inputs, then binds the language, the feed and the
        /// run. lastChat is reset so the first timed chat comes a full gap after enabling.
        /// </summary>
        private void OnEnable()
        {
            if (panel != null && panel.Globe != null)
            {
                panel.Globe.CallClicked += HandleCallClicked;
            }
            if (panel != null && panel.Hud != null)
            {
                panel.Hud.CallLinePressed += HandleCallLinePressed;
            }
            BindLanguage();
            AttachLog();
            Bind(panel != null ? panel.Source : null);
            lastChat = now;
        }

        /// <summary>
        /// OnDisable undoes OnEnable. It also clears pending delay slots, held manager lines and
        /// the ringing call, so nothing stale fires after re-enabling. The country chat
        /// subscription stays until OnDestroy.
        /// </summary>
        private void OnDisable()
        {
            if (panel != null && panel.Globe != null)
            {
                panel.Globe.CallClicked -= HandleCallClicked;
            }
            if (panel != null && panel.Hud != null)
            {
                panel.Hud.CallLinePressed -= HandleCallLinePressed;
            }
            HideCallLine();
            languageSubscription?.Dispose();
            languageSubscription = null;
            Unbind();
            log?.Detach();
            RestoreLogTab();
            for (int i = 0; i < delayed.Length; i++)
            {
                delayed[i].Active = false;
            }
            heldManagers.Clear();
            ringingCallId = 0;
        }

        private void Update()
        {
            // Unscaled time keeps chat and rings running while the game's time scale is changed.
            Tick(Time.unscaledDeltaTime);
        }

        private void Tick(float dt)
        {
            now += dt;
            // This is a reference comparison, so any change of the panel's source, including a
            // change to null, triggers a rebind.
            if (panel != null && panel.Source != bound)
            {
                Bind(panel.Source);
            }
            // It is retried each frame in case the game root did not exist when BindLanguage last
            // ran.
            if (languageSubscription == null)
            {
                BindLanguage();
            }
            // Attaching is likewise retried until the cafe log view exists.
            if (!log.IsAttached)
            {
                AttachLog();
            }
            // Subscribed lazily because the view can register after Bind.
            if (countryChat == null && panel != null && panel.Chat != null)
            {
                countryChat = panel.Chat;
                countryChat.MarketChanged += HandleCountryMarketChanged;
                countryChat.RefillRequested += HandleCountryMarketChanged;
                HandleCountryMarketChanged(countryChat.OwnerMarket);
            }
            // The feed ticks for hover even when no run is bound.
            log.Tick(PointerScreenPosition(), dt);
            if (bound == null)
            {
                return;
            }
            // Delay slots run first. Held managers flush one frame after they arrive, which gives
            // a director purchase in between the chance to claim them.
            RunDelayed();
            FlushHeldManagers();
            TickRing();

            // A focus change logs a Focus line only after the first observation since binding, and
            // only for a non-negative focus; a change to a negative value is just recorded.
            int focus = bound.State.Focus;
            if (focus != lastFocus)
            {
                if (focusKnown && focus >= 0)
                {
                    AddHq(FranchiseWorldHqLine.Focus, focus, 0, 0);
                }
                lastFocus = focus;
                focusKnown = true;
            }

            // With a gap of 2.3 s at rate 0.5, lines come every 4.6 s. lastChat moves even when no
            // market is picked, so an empty pick waits a full gap.
            float rate = Mathf.Max(0.01f, ChatRateMultiplier);
            if (!ChatPaused && now - lastChat >= chatGapSeconds / rate)
            {
                lastChat = now;
                int market = chat.PickMarket(bound.Sim, panel.SelectedMarket);
                if (market >= 0)
                {
                    AddChat(market, FranchiseWorldChatForce.None);
                }
            }
        }

        /// <summary>
        /// Only the country chat events are released here; OnDisable releases the rest.
        /// </summary>
        private void OnDestroy()
        {
            if (countryChat != null)
            {
                countryChat.MarketChanged -= HandleCountryMarketChanged;
                countryChat.RefillRequested -= HandleCountryMarketChanged;
            }
        }

        /// <summary>
        /// The old subscription is disposed first. The result stays null without a game root or
        /// application events, and Tick then retries.
        /// </summary>
        private void BindLanguage()
        {
            languageSubscription?.Dispose();
            languageSubscription = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance.ApplicationEvents?.Subscribe<LanguageChanged>(_ => HandleLanguageChanged()) : null;
        }

        /// <summary>
        /// All per-run call and focus state is reset before the target is checked, so binding null
        /// or a source without events leaves a clean, unbound watcher.
        /// </summary>
        private void Bind(FranchiseWorldPanelSource target)
        {
            Unbind();
            bound = target;
            ringingCallId = 0;
            focusKnown = false;
            lastFocus = int.MinValue;
            heldManagers.Clear();
            HideCallLine();
            if (target == null || target.Events == null)
            {
                return;
            }
            // Switching between a preview run and a real one drops the old run's lines.
            if (lastBoundSim != null && target.Sim != lastBoundSim && (lastBoundPreview || target.IsPreview))
            {
                ForgetLines();
            }
            // These are recorded only for sources with events, so the next check compares against
            // the last run that was actually bound.
            lastBoundSim = target.Sim;
            lastBoundPreview = target.IsPreview;
            RuntimeEventDispatcher events = target.Events;
            // Each subscription is kept so that Unbind can dispose it.
            subscriptions.Add(events.Subscribe<FranchiseWorldCafesOpened>(HandleCafesOpened));
            subscriptions.Add(events.Subscribe<FranchiseWorldMarketEntered>(HandleMarketEntered));
            subscriptions.Add(events.Subscribe<FranchiseWorldSeatsFlipped>(HandleSeatsFlipped));
            subscriptions.Add(events.Subscribe<FranchiseWorldCdSent>(HandleCdSent));
            subscriptions.Add(events.Subscribe<FranchiseWorldCallStarted>(HandleCallStarted));
            subscriptions.Add(events.Subscribe<FranchiseWorldCallAnswered>(HandleCallAnswered));
            subscriptions.Add(events.Subscribe<FranchiseWorldCallMissed>(HandleCallMissed));
            subscriptions.Add(events.Subscribe<FranchiseWorldDirectorFix>(HandleDirectorFix));
            subscriptions.Add(events.Subscribe<FranchiseWorldManagerJoined>(HandleManagerJoined));
            subscriptions.Add(events.Subscribe<FranchiseWorldFlagshipPlanted>(HandleFlagshipPlanted));
            subscriptions.Add(events.Subscribe<FranchiseWorldPurchased>(HandlePurchased));
            subscriptions.Add(events.Subscribe<FranchiseWorldMilestone>(HandleMilestone));
            subscriptions.Add(events.Subscribe<FranchiseWorldRegionComplete>(HandleRegionComplete));
            subscriptions.Add(events.Subscribe<FranchiseWorldComplete>(HandleWorldComplete));
            subscriptions.Add(events.Subscribe<FranchiseWorldAwayCompleted>(HandleAwayCompleted));
            subscriptions.Add(events.Subscribe<FranchiseWorldChanged>(HandleWorldChanged));
            // When a call is already active at bind time and the feed has no ringing row for it,
            // the call is replayed as a fresh start with its first ring. If the row is still
            // ringing, only the HUD line is restored, and rings is set to the cap so no further
            // ring sounds play.
            if (target.State.CallActive)
            {
                FranchiseWorldLogEntry pending = log.FindCall(target.State.CallId);
                if (pending == null || pending.CallState != FranchiseWorldCallLineState.Ringing)
                {
                    HandleCallStarted(new FranchiseWorldCallStarted(target.State.CallId, target.State.CallMarket, target.State.CallSeat));
                }
                else
                {
                    ringingCallId = target.State.CallId;
                    rings = ringsPerCall;
                    panel?.Hud?.SetCall(Loc.Format("franchiseworld.hud.call", new object[] { Escape(chat.CityName(pending.CallCity)) }));
                }
            }
            // The country chat is rebuilt for the new run; the handler ignores the call when there
            // is no country chat.
            HandleCountryMarketChanged(countryChat != null ? countryChat.OwnerMarket : -1);
        }

        /// <summary>
        /// This clears the feed, reseeds the chat picker and drops pending delay slots. Bind clears
        /// held managers separately.
        /// </summary>
        private void ForgetLines()
        {
            log.Clear();
            chat.Reset(Environment.TickCount);
            for (int i = 0; i < delayed.Length; i++)
            {
                delayed[i].Active = false;
            }
        }

        /// <summary>
        /// Null entries are skipped. bound is cleared, but lastBoundSim is kept for the next Bind.
        /// </summary>
        private void Unbind()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                subscriptions[i]?.Dispose();
            }
            subscriptions.Clear();
            bound = null;
        }

        // The feed moves to the cafe log on open and puts the tabs back on close.
        private void AttachLog()
        {
            // Without a UI root or a cafe log view nothing happens, and Tick tries again on the
            // next frame.
            InternetCafeUiRoot root = InternetCafeUiRoot.Instance;
            CafeLogView view = root != null ? root.CafeLog : null;
            if (view != null)
            {
                log.Attach(view);
                ShowLogTab(view);
            }
        }

        /// <summary>
        /// This runs once until RestoreLogTab. It remembers the previous tab only when it had to
        /// switch, and it marks the switch done only if the Log tab really became active.
        /// </summary>
        private void ShowLogTab(CafeLogView view)
        {
            if (logTabSwitched)
            {
                return;
            }
            logTabs = view.GetComponentInChildren<CafeLogCategoriesView>(true);
            // If Log is already active, there is nothing to restore later.
            if (logTabs == null || logTabs.ActiveTab == CafeLogCategoriesView.Tab.Log)
            {
                return;
            }
            tabBeforePanel = logTabs.ActiveTab;
            logTabs.ShowLog();
            logTabSwitched = logTabs.ActiveTab == CafeLogCategoriesView.Tab.Log;
        }

        /// <summary>
        /// The earlier tab comes back only if Log is still active, so a tab the user chose
        /// meanwhile is kept.
        /// </summary>
        private void RestoreLogTab()
        {
            if (!logTabSwitched)
            {
                return;
            }
            logTabSwitched = false;
            if (logTabs != null && logTabs.ActiveTab == CafeLogCategoriesView.Tab.Log)
            {
                logTabs.SetActiveTab(tabBeforePanel);
            }
        }

        /// <summary>
        /// The handler stays silent while the globe replays time away; the blip sound is keyed by
        /// the market's region index.
        /// </summary>
        private void HandleCafesOpened(FranchiseWorldCafesOpened e)
        {
            if (sfx != null && !IsAwayReplaying())
            {
                sfx.PlayBlip(FranchiseWorldCatalog.Markets[e.Market].RegionIndex);
            }
        }

        /// <summary>
        /// Unless the away replay is running, a new-cafe chat line is forced for the entered
        /// market.
        /// </summary>
        private void HandleMarketEntered(FranchiseWorldMarketEntered e)
        {
            if (!IsAwayReplaying())
            {
                AddChat(e.Market, FranchiseWorldChatForce.NewCafe);
            }
        }

        /// <summary>
        /// Squeezes are noted for the chat picker with the current time. A rival leaving is logged
        /// unless it left through a buy-out, which gets its own sold-out line from HandlePurchased.
        /// </summary>
        private void HandleSeatsFlipped(FranchiseWorldSeatsFlipped e)
        {
            if (e.Source == FranchiseWorldTakeSource.Squeeze)
            {
                chat.NoteSqueeze(e.Market, now);
            }
            if (e.RivalLeft && e.Source != FranchiseWorldTakeSource.BuyOut)
            {
                AddHq(FranchiseWorldHqLine.RivalLeft, e.Chain, e.Market, 0);
            }
        }

        /// <summary>
        /// With the defaults, the whoosh and the HQ line come at once, the rising count at the
        /// market after 0.8 s, and a forced Trial CD chat line after 1.6 s. Both later steps use
        /// delay slots, so either one is lost when all 16 slots are taken.
        /// </summary>
        private void HandleCdSent(FranchiseWorldCdSent e)
        {
            chat.NoteTrialCd(e.Market, now);
            sfx?.PlayWhoosh();
            AddHq(FranchiseWorldHqLine.TrialCd, e.Market, 0, 0);
            Schedule(trialCdLandDelay, true, e.Market, e.Count);
            Schedule(trialCdChatDelay, false, e.Market, 0);
        }

        /// <summary>
        /// The ringing state starts at ring 1. A random city is picked once and stored in the row,
        /// so re-renders and the HUD keep naming the same city.
        /// </summary>
        private void HandleCallStarted(FranchiseWorldCallStarted e)
        {
            ringingCallId = e.CallId;
            rings = 1;
            lastRing = now;
            sfx?.PlayRing();
            FranchiseWorldLogEntry entry = new FranchiseWorldLogEntry
            {
                Kind = FranchiseWorldLogKind.Call,
                CallId = e.CallId,
                CallMarket = e.Market,
                CallCity = chat.RandomCity(e.Market),
                CallState = FranchiseWorldCallLineState.Ringing
            };
            log.Push(entry);
            panel?.Hud?.SetCall(Loc.Format("franchiseworld.hud.call", new object[] { Escape(chat.CityName(entry.CallCity)) }));
        }

        private void HideCallLine()
        {
            // Passing null clears the HUD call line.
            panel?.Hud?.SetCall(null);
        }

        private void HandleCallLinePressed()
        {
            TryAnswerCall(selectMarket: true);
        }

        /// <summary>
        /// The local ring stops only if this is the call that is ringing. Auto answers just update
        /// the row without a rising number. Manual answers show the reward rise at the captured
        /// call position when one is set, otherwise at the market.
        /// </summary>
        private void HandleCallAnswered(FranchiseWorldCallAnswered e)
        {
            if (e.CallId == ringingCallId)
            {
                ringingCallId = 0;
            }
            HideCallLine();
            if (e.AutoAnswered)
            {
                UpdateAnsweredCallLine(e);
                return;
            }
            if (panel != null)
            {
                string riseText;
                Color riseColor;
                // A Trial CD reward shows a fixed text, a cash reward its money amount, and any
                // other reward its integer amount in the cafe color.
                switch (e.Reward)
                {
                    case FranchiseWorldCallReward.TrialCd:
                        riseText = Loc.Get("franchiseworld.call.rise.cd");
                        riseColor = riseCdColor;
                        break;
                    case FranchiseWorldCallReward.Cash:
                        riseText = Loc.Format("franchiseworld.format.plus", new object[] { FranchiseWorldText.Money(e.Cash) });
                        riseColor = riseCashColor;
                        break;
                    default:
                        riseText = Loc.Format("franchiseworld.format.plus", new object[] { FranchiseWorldText.Integer(e.Amount) });
                        riseColor = riseCafesColor;
                        break;
                }
                if (hasCallRisePosition)
                {
                    panel.ShowRiseAt(callRisePosition, riseText, riseColor);
                }
                else
                {
                    panel.ShowRise(e.Market, riseText, riseColor);
                }
            }
            hasCallRisePosition = false;
            UpdateAnsweredCallLine(e);
        }

        /// <summary>
        /// The reward details are copied into the existing row, which is then re-rendered; a call
        /// whose row is no longer in the feed is skipped.
        /// </summary>
        private void UpdateAnsweredCallLine(FranchiseWorldCallAnswered e)
        {
            FranchiseWorldLogEntry entry = log.FindCall(e.CallId);
            if (entry != null)
            {
                entry.CallState = FranchiseWorldCallLineState.Answered;
                entry.Reward = e.Reward;
                entry.Amount = e.Amount;
                entry.Cash = e.Cash;
                log.Refresh(entry);
            }
        }

        /// <summary>
        /// Only a row that is still ringing turns to missed, so a late miss never overwrites an
        /// answered row.
        /// </summary>
        private void HandleCallMissed(FranchiseWorldCallMissed e)
        {
            if (e.CallId == ringingCallId)
            {
                ringingCallId = 0;
            }
            HideCallLine();
            FranchiseWorldLogEntry entry = log.FindCall(e.CallId);
            if (entry != null && entry.CallState == FranchiseWorldCallLineState.Ringing)
            {
                entry.CallState = FranchiseWorldCallLineState.Missed;
                log.Refresh(entry);
            }
        }

        /// <summary>
        /// A phone-line fix logs its level as the step; a generator fix logs no level. Fix links
        /// are rechecked because the fixed barrier may no longer be open.
        /// </summary>
        private void HandleDirectorFix(FranchiseWorldDirectorFix e)
        {
            if (e.Kind == FranchiseWorldActionKind.PhoneLines)
            {
                AddHq(FranchiseWorldHqLine.DirectorFixPhone, e.Region, e.Level, e.Market);
            }
            else
            {
                AddHq(FranchiseWorldHqLine.DirectorFixGenerators, e.Region, 0, e.Market);
            }
            RefreshFixLinks();
        }

        private void HandleManagerJoined(FranchiseWorldManagerJoined e)
        {
            // The line is deferred to FlushHeldManagers on the next Tick instead of being logged
            // now.
            heldManagers.Add(e.Market);
        }

        // Held welcome lines are written once per beat, so a director bought in the same beat
        // can take them over.
        private void FlushHeldManagers()
        {
            for (int i = 0; i < heldManagers.Count; i++)
            {
                AddHq(FranchiseWorldHqLine.ManagerJoined, heldManagers[i], 0, 0);
            }
            heldManagers.Clear();
        }

        private void HandleFlagshipPlanted(FranchiseWorldFlagshipPlanted e)
        {
            AddHq(FranchiseWorldHqLine.Flagship, e.Market, 0, 0);
        }

        private void HandlePurchased(FranchiseWorldPurchased e)
        {
            switch (e.Kind)
            {
                // Here Target is a region. The director takes over held manager lines for markets
                // in that region and reports their count instead. The walk goes backwards so that
                // RemoveAt keeps the indices valid. Two held markets in the region give B = 2 and
                // the plural text.
                case FranchiseWorldActionKind.Director:
                    int managers = 0;
                    for (int i = heldManagers.Count - 1; i >= 0; i--)
                    {
                        int market = heldManagers[i];
                        if (market >= 0 && market < FranchiseWorldCatalog.Markets.Count && FranchiseWorldCatalog.Markets[market].RegionIndex == e.Target)
                        {
                            heldManagers.RemoveAt(i);
                            managers++;
                        }
                    }
                    AddHq(FranchiseWorldHqLine.DirectorRuns, e.Target, managers, 0);
                    break;
                case FranchiseWorldActionKind.Project:
                    AddHq(FranchiseWorldHqLine.ProjectBuilt, e.Target, 0, 0);
                    break;
                case FranchiseWorldActionKind.BuyOut:
                    AddHq(FranchiseWorldHqLine.SoldOut, e.Target, 0, 0);
                    break;
                // Plant writes a first-cafe line only for a valid market without a catalog
                // flagship.
                case FranchiseWorldActionKind.Plant:
                    if (e.Target >= 0 && e.Target < FranchiseWorldCatalog.Markets.Count && !FranchiseWorldCatalog.Markets[e.Target].HasFlagship)
                    {
                        AddHq(FranchiseWorldHqLine.FirstCafe, e.Target, 0, 0);
                    }
                    break;
                case FranchiseWorldActionKind.PhoneLines:
                    // The level is read from the bound state, or 1 when nothing is bound; the
                    // depot line below works the same way.
                    AddHq(FranchiseWorldHqLine.PhoneLines, e.Target, bound != null ? bound.State.Markets[e.Target].PhoneLevel : 1, 0);
                    break;
                case FranchiseWorldActionKind.Generators:
                    AddHq(FranchiseWorldHqLine.Generators, e.Target, 0, 0);
                    break;
                case FranchiseWorldActionKind.Depot:
                    AddHq(FranchiseWorldHqLine.Depot, e.Target, bound != null ? bound.State.Depot[e.Target] : 1, 0);
                    break;
                case FranchiseWorldActionKind.Language:
                    AddHq(FranchiseWorldHqLine.Language, e.Target, 0, 0);
                    // At most two markets that speak the language react to the translation.
                    int talked = 0;
                    // Markets are scanned in catalog order and count only when bound.Sim.Own
                    // returns at least 1 for them; the loop stops after two.
                    for (int i = 0; i < FranchiseWorldCatalog.Markets.Count && talked < 2 && bound != null; i++)
                    {
                        if (FranchiseWorldCatalog.Markets[i].LanguageIndex == e.Target && bound.Sim.Own(i) >= 1)
                        {
                            AddChat(i, FranchiseWorldChatForce.None);
                            talked++;
                        }
                    }
                    break;
            }
            // Any purchase can open or close a fix, so the links are rechecked.
            RefreshFixLinks();
        }

        /// <summary>
        /// The handler is skipped during the away replay. The banner text is upper-cased with the
        /// current culture, and the log line pads the cafe count to four digits.
        /// </summary>
        private void HandleMilestone(FranchiseWorldMilestone e)
        {
            if (IsAwayReplaying())
            {
                return;
            }
            banner?.Show(Loc.Format("franchiseworld.banner.milestone", new object[] { FranchiseWorldText.Integer(e.Cafes) }).ToUpper(CultureInfo.CurrentCulture));
            AddHq(FranchiseWorldHqLine.Milestone, e.Cafes, 0, 0);
        }

        /// <summary>
        /// The handler is skipped during the away replay, and also once the sim's total has reached
        /// the summed quota of all regions.
        /// </summary>
        private void HandleRegionComplete(FranchiseWorldRegionComplete e)
        {
            if (IsAwayReplaying() || bound == null || bound.Sim.Total() >= FranchiseWorldCatalog.QuotaSum)
            {
                return;
            }
            int quota = FranchiseWorldCatalog.Regions[e.Region].Quota;
            string regionName = FranchiseWorldText.RegionName(e.Region);
            banner?.Show(Loc.Format("franchiseworld.banner.region_done", new object[] { regionName }).ToUpper(CultureInfo.CurrentCulture));
            AddHq(FranchiseWorldHqLine.RegionComplete, e.Region, quota, 0);
            sfx?.PlayRegionComplete();
        }

        private void HandleWorldComplete(FranchiseWorldComplete e)
        {
        }

        private void HandleAwayCompleted(FranchiseWorldAwayCompleted e)
        {
        }

        // The summary line for time away: the replayed seconds, the cafes gained, the cash
        // credited and, only while Trial CDs are on, the CDs waiting.
        public void AddAwayReport(FranchiseWorldAwayResult result)
        {
            if (result == null)
            {
                return;
            }
            // The value is clamped to the range 0 to int.MaxValue before the cast, so negative or
            // huge second counts cannot wrap.
            int seconds = (int)Math.Min(int.MaxValue, Math.Max(0d, result.Seconds));
            // -1 marks Trial CDs as off and selects the report text without CDs.
            int trialCds = bound != null && bound.Sim.TrialCdsOn ? result.TrialCdsWaiting : -1;
            log.Push(new FranchiseWorldLogEntry
            {
                Kind = FranchiseWorldLogKind.Hq,
                Hq = FranchiseWorldHqLine.Away,
                A = seconds,
                B = result.TotalAfter - result.TotalBefore,
                C = trialCds,
                Cash = result.Credited
            });
        }

        /// <summary>
        /// A world change only rechecks the fix links.
        /// </summary>
        private void HandleWorldChanged(FranchiseWorldChanged e)
        {
            RefreshFixLinks();
        }

        /// <summary>
        /// Every stored entry is re-rendered in the new language, and the country chat is rebuilt.
        /// </summary>
        private void HandleLanguageChanged()
        {
            log.RefreshAll();
            HandleCountryMarketChanged(countryChat != null ? countryChat.OwnerMarket : -1);
        }

        private void HandleCallClicked()
        {
            TryAnswerCall(selectMarket: false);
        }

        // One answer, three callers: the globe click, the call HUD line, and the log row. It
        // refuses without a pending call. selectMarket is false for the globe click: that click
        // selected the market itself.
        public bool TryAnswerCall(bool selectMarket)
        {
            if (bound == null || !bound.State.CallActive)
            {
                return false;
            }
            int market = bound.State.CallMarket;
            // The position is captured before answering, so HandleCallAnswered can place the rise
            // on the call marker. It is false when the globe gives no position.
            hasCallRisePosition = panel != null && panel.Globe != null && panel.Globe.TryGetCallCanvasPosition(out callRisePosition);
            if (selectMarket && panel != null)
            {
                panel.SelectMarket(market, true);
            }
            panel?.Globe?.NotifyUserInput();
            // The out values are not used here; the reward is shown through the answered event.
            FranchiseWorldActionCheck answered = bound.TryAnswerCall(out FranchiseWorldCallReward reward, out int amount, out InternetCafeIdle.Numbers.BigDouble cash);
            hasCallRisePosition = false;
            // The click sound plays only for a successful answer.
            if (answered.CanDo && UiSfxService.Instance != null)
            {
                UiSfxService.Instance.PlayButtonClick(null);
            }
            return answered.CanDo;
        }

        private void TickRing()
        {
            if (ringingCallId == 0)
            {
                return;
            }
            FranchiseWorldState state = bound.State;
            // The sim ended or replaced the call without an answer or miss reaching this handler,
            // so ringing stops and the HUD line is hidden.
            if (!state.CallActive || state.CallId != ringingCallId)
            {
                ringingCallId = 0;
                HideCallLine();
                return;
            }
            if (rings < ringsPerCall && now - lastRing > ringRepeatSeconds)
            {
                rings++;
                lastRing = now;
                sfx?.PlayRing();
            }
        }

        // A click in the feed: a ringing call row answers the call; a chat line naming an open
        // fix pulses that fix's tile. Anything else is a no-op.
        private void HandleLogClicked(FranchiseWorldLogEntry entry)
        {
            if (bound == null || panel == null)
            {
                return;
            }
            if (entry.Kind == FranchiseWorldLogKind.Call)
            {
                // Only a row for the call that is still active answers it; clicks on stale rows do
                // nothing.
                if (entry.CallState == FranchiseWorldCallLineState.Ringing && bound.State.CallActive && bound.State.CallId == entry.CallId)
                {
                    TryAnswerCall(selectMarket: true);
                }
                return;
            }
            if (entry.Kind != FranchiseWorldLogKind.Chat || !entry.Chat.HasFix)
            {
                return;
            }
            int market = entry.Chat.Market;
            // A language fix also needs the market unlocked before its tile pulses.
            if (!FranchiseWorldChat.IsOpenBarrier(bound.Sim, market, entry.Chat.Fix)
                || entry.Chat.Fix == FranchiseWorldBarrier.Language && !bound.Sim.IsUnlocked(market))
            {
                return;
            }
            panel.PulseFixTile(market, entry.Chat.Fix);
            panel.Globe?.NotifyUserInput();
        }

        /// <summary>
        /// Markets outside the catalog are dropped, and the method works only while a run is bound.
        /// Every line goes to the feed. The country chat also gets the line when it shows that
        /// market, but if it was idle it is rebuilt from scratch instead.
        /// </summary>
        public void AddChat(int market, FranchiseWorldChatForce force)
        {
            if (bound == null || market < 0 || market >= FranchiseWorldCatalog.Markets.Count)
            {
                return;
            }
            FranchiseWorldChatLine line = chat.Pick(bound.Sim, market, force, now);
            ChatLinesMade++;
            log.Push(new FranchiseWorldLogEntry { Kind = FranchiseWorldLogKind.Chat, Chat = line });
            if (countryChat != null && countryChat.OwnerMarket == market)
            {
                if (countryIdle)
                {
                    HandleCountryMarketChanged(market);
                    return;
                }
                countryChat.AddLine(CountryLine(in line));
            }
        }

        /// <summary>
        /// The three numbers mean different things for each line kind, and HqText reads them back.
        /// </summary>
        private void AddHq(FranchiseWorldHqLine kind, int a, int b, int c)
        {
            log.Push(new FranchiseWorldLogEntry { Kind = FranchiseWorldLogKind.Hq, Hq = kind, A = a, B = b, C = c });
        }

        /// <summary>
        /// Markets other than the one the country chat shows are ignored. The view stays idle with
        /// no run, with a negative market, or when FillMarket returns 0. Otherwise each of the
        /// market's lines is added in lane order.
        /// </summary>
        private void HandleCountryMarketChanged(int market)
        {
            if (countryChat == null || market != countryChat.OwnerMarket)
            {
                return;
            }
            countryChat.Clear();
            countryIdle = bound == null || market < 0 || chat.FillMarket(bound.Sim, market, now, countryChat.Capacity) == 0;
            if (countryIdle)
            {
                countryChat.AddLine(IdleLine);
                return;
            }
            int lineCount = chat.MarketLineCount(market);
            for (int lane = 0; lane < lineCount; lane++)
            {
                FranchiseWorldChatLine line = chat.MarketLine(market, lane);
                countryChat.AddLine(CountryLine(in line));
            }
        }

        private string CountryLine(in FranchiseWorldChatLine line)
        {
            // The country view already belongs to one market, so its lines use the format without
            // a city.
            return Loc.Format("franchiseworld.chat.format.no_city", new object[] { CafeLogView.FormatSpeaker(FranchiseWorldChat.NickOf(in line)), ChatBody(in line) });
        }

        // Re-renders the shown chat lines whose fix link no longer matches whether the fix is open.
        private void RefreshFixLinks()
        {
            for (int i = 0; i < log.ShownCount; i++)
            {
                FranchiseWorldLogEntry entry = log.GetShown(i);
                if (entry.Kind == FranchiseWorldLogKind.Chat && entry.Chat.HasFix)
                {
                    bool open = bound != null && FranchiseWorldChat.IsOpenBarrier(bound.Sim, entry.Chat.Market, entry.Chat.Fix);
                    // A rendered open fix has a tooltip title, so a mismatch in either direction
                    // triggers a re-render; other entries are left alone.
                    if (open != (entry.TooltipTitle != null))
                    {
                        log.Refresh(entry);
                    }
                }
            }
        }

        /// <summary>
        /// The feed calls this for pushes, refreshes and language changes. Blink and tooltip fields
        /// are cleared first so a re-render never keeps stale ones. Any kind other than chat or HQ
        /// renders as a call.
        /// </summary>
        private void RenderEntry(FranchiseWorldLogEntry e)
        {
            e.BlinkText = null;
            e.TooltipTitle = null;
            e.TooltipBody = null;
            switch (e.Kind)
            {
                case FranchiseWorldLogKind.Chat:
                    RenderChat(e);
                    return;
                case FranchiseWorldLogKind.Hq:
                    // The whole HQ text is escaped first, and the prefix markup is added outside
                    // it.
                    e.Text = HqPrefix + Escape(Loc.Format("franchiseworld.log.hq_line", new object[] { HqText(e) }));
                    return;
                default:
                    RenderCall(e);
                    return;
            }
        }

        // Log text: the city in dim grey, then speaker, then the body. Open fixes render as links
        // with a tooltip.
        private void RenderChat(FranchiseWorldLogEntry e)
        {
            FranchiseWorldChatLine line = e.Chat;
            e.Text = Loc.Format("franchiseworld.chat.format.with_city", new object[]
            {
                CityColorOpen + Escape(chat.CityName(line.City)) + ColorClose,
                CafeLogView.FormatSpeaker(FranchiseWorldChat.NickOf(in line)),
                ChatBody(in line)
            });
            if (line.HasFix && bound != null && FranchiseWorldChat.IsOpenBarrier(bound.Sim, line.Market, line.Fix))
            {
                // A garbled language line gets its own tooltip title; every other open fix shows
                // the barrier name.
                e.TooltipTitle = line.Fix == FranchiseWorldBarrier.Language && line.IsMojibake
                    ? Loc.Get("franchiseworld.chat.fix.language_title")
                    : FranchiseWorldText.BarrierName(line.Fix);
                e.TooltipBody = Loc.Format("franchiseworld.chat.fix.tooltip", new object[] { FranchiseWorldText.MarketName(line.Market) });
            }
        }

        /// <summary>
        /// The text is underlined when its fix is open, which matches the link state that
        /// RenderChat and RefreshFixLinks check.
        /// </summary>
        private string ChatBody(in FranchiseWorldChatLine line)
        {
            string text = Escape(chat.LineText(in line));
            if (!line.HasFix || bound == null || !FranchiseWorldChat.IsOpenBarrier(bound.Sim, line.Market, line.Fix))
            {
                return text;
            }
            return "<u>" + text + "</u>";
        }

        /// <summary>
        /// The city was fixed when the call started. Rows that are neither ringing nor answered
        /// render as missed.
        /// </summary>
        private void RenderCall(FranchiseWorldLogEntry e)
        {
            string city = Escape(chat.CityName(e.CallCity));
            switch (e.CallState)
            {
                case FranchiseWorldCallLineState.Ringing:
                    string ring = Escape(Loc.Format("franchiseworld.call.ring", new object[] { city }));
                    e.Text = HqPrefix + ring;
                    e.BlinkText = CallPrefixBlink + ring;
                    return;
                case FranchiseWorldCallLineState.Answered:
                    e.Text = HqPrefix + Escape(Loc.Format("franchiseworld.call.done", new object[] { city, RewardText(e) }));
                    return;
                default:
                    e.Text = HqPrefix + Escape(Loc.Format("franchiseworld.call.missed", new object[] { city }));
                    return;
            }
        }

        /// <summary>
        /// Trial CD and cafe rewards use fixed texts without the amount; any other reward is shown
        /// as a plus cash amount.
        /// </summary>
        private static string RewardText(FranchiseWorldLogEntry e)
        {
            switch (e.Reward)
            {
                case FranchiseWorldCallReward.TrialCd:
                    return Loc.Get("franchiseworld.call.reward.cd");
                case FranchiseWorldCallReward.Cafes:
                    return Loc.Get("franchiseworld.call.reward.cafes");
                default:
                    return Loc.Format("franchiseworld.format.plus", new object[] { FranchiseWorldText.Money(e.Cash) });
            }
        }

        private static string HqText(FranchiseWorldLogEntry e)
        {
            switch (e.Hq)
            {
                case FranchiseWorldHqLine.Flagship:
                    return Loc.Format("franchiseworld.log.flagship", new object[] { FranchiseWorldText.FlagshipName(e.A) });
                case FranchiseWorldHqLine.SoldOut:
                    return Loc.Format("franchiseworld.log.sold_out", new object[] { FranchiseWorldText.UnitName(e.A) });
                case FranchiseWorldHqLine.DirectorRuns:
                    // B is the number of managers taken over: 0 or less uses the plain text, 1 the
                    // singular key, and more the plural key.
                    if (e.B <= 0)
                    {
                        return Loc.Format("franchiseworld.log.director_runs", new object[] { FranchiseWorldText.DirectorName(e.A), FranchiseWorldText.RegionName(e.A) });
                    }
                    return Loc.Format(e.B == 1 ? "franchiseworld.log.director_runs_managers.one" : "franchiseworld.log.director_runs_managers.other",
                        new object[] { FranchiseWorldText.DirectorName(e.A), FranchiseWorldText.RegionName(e.A), FranchiseWorldText.Integer(e.B) });
                case FranchiseWorldHqLine.ProjectBuilt:
                    return Loc.Format("franchiseworld.log.project_built", new object[] { Loc.Get(FranchiseWorldCatalog.Projects[e.A].NameKey) });
                case FranchiseWorldHqLine.DirectorFixPhone:
                    // Level 2 reads the second step key, and level 0 is clamped to the first.
                    return Loc.Format("franchiseworld.events.dir_fix_phone", new object[]
                    {
                        FranchiseWorldText.DirectorName(e.A),
                        Loc.Get(StepKeys[Mathf.Clamp(e.B - 1, 0, StepKeys.Length - 1)]),
                        FranchiseWorldText.MarketName(e.C)
                    });
                case FranchiseWorldHqLine.DirectorFixGenerators:
                    return Loc.Format("franchiseworld.events.dir_fix_generators", new object[] { FranchiseWorldText.DirectorName(e.A), FranchiseWorldText.MarketName(e.C) });
                case FranchiseWorldHqLine.ManagerJoined:
                    return Loc.Format("franchiseworld.events.manager_joined", new object[] { FranchiseWorldText.MarketName(e.A) });
                case FranchiseWorldHqLine.RivalLeft:
                    return Loc.Format("franchiseworld.events.rival_left", new object[] { FranchiseWorldText.ChainName(e.A), FranchiseWorldText.MarketName(e.B) });
                case FranchiseWorldHqLine.Milestone:
                    return Loc.Format("franchiseworld.log.milestone", new object[] { Pad4(e.A) });
                case FranchiseWorldHqLine.FirstCafe:
                    return Loc.Format("franchiseworld.events.first_cafe", new object[] { FranchiseWorldText.MarketName(e.A) });
                case FranchiseWorldHqLine.PhoneLines:
                    return Loc.Format("franchiseworld.log.phone_lines", new object[]
                    {
                        Loc.Get(StepKeys[Mathf.Clamp(e.B - 1, 0, StepKeys.Length - 1)]),
                        FranchiseWorldText.MarketName(e.A)
                    });
                case FranchiseWorldHqLine.Generators:
                    return Loc.Format("franchiseworld.log.generators", new object[] { FranchiseWorldText.MarketName(e.A) });
                case FranchiseWorldHqLine.Language:
                    return Loc.Format("franchiseworld.events.manual_translated", new object[] { FranchiseWorldText.LanguageName(e.A) });
                case FranchiseWorldHqLine.Depot:
                    return Loc.Format("franchiseworld.events.depot_level", new object[] { FranchiseWorldText.RegionName(e.A), FranchiseWorldText.Integer(e.B) });
                case FranchiseWorldHqLine.Focus:
                    return Loc.Format("franchiseworld.log.focus", new object[] { FranchiseWorldText.MarketName(e.A) });
                case FranchiseWorldHqLine.TrialCd:
                    return Loc.Format("franchiseworld.log.trial_cd", new object[] { FranchiseWorldText.MarketName(e.A) });
                case FranchiseWorldHqLine.Away:
                    // A C below zero marks a report made while Trial CDs are off.
                    if (e.C < 0)
                    {
                        return Loc.Format("franchiseworld.log.away_report_no_cd", new object[] { Duration(e.A), FranchiseWorldText.Integer(e.B), FranchiseWorldText.Money(e.Cash) });
                    }
                    return Loc.Format("franchiseworld.log.away_report", new object[] { Duration(e.A), FranchiseWorldText.Integer(e.B), FranchiseWorldText.Money(e.Cash), FranchiseWorldText.Integer(e.C) });
                // RegionComplete and any kind not listed above land here, with A as the region and
                // B as its quota.
                default:
                    return Loc.Format("franchiseworld.log.region_complete", new object[] { FranchiseWorldText.RegionName(e.A), FranchiseWorldText.Integer(e.B) });
            }
        }

        // Schedules one delayed action in the first free slot; a burst beyond the capacity is dropped.
        private void Schedule(float delay, bool rise, int market, int count)
        {
            for (int i = 0; i < delayed.Length; i++)
            {
                if (!delayed[i].Active)
                {
                    // At is an absolute time on the now clock, so the slot fires on the first Tick
                    // at or after it.
                    delayed[i] = new Delayed { Active = true, At = now + delay, Rise = rise, Market = market, Count = count };
                    return;
                }
            }
        }

        /// <summary>
        /// Each slot is handled by reference so that clearing Active sticks. A slot is freed before
        /// its action runs, so the action may schedule into it again. Rise slots show plus count at
        /// the market in the cafe color; the others post a forced Trial CD chat line.
        /// </summary>
        private void RunDelayed()
        {
            for (int i = 0; i < delayed.Length; i++)
            {
                ref Delayed d = ref delayed[i];
                if (!d.Active || now < d.At)
                {
                    continue;
                }
                d.Active = false;
                if (d.Rise)
                {
                    if (d.Count > 0)
                    {
                        panel?.ShowRise(d.Market, Loc.Format("franchiseworld.format.plus", new object[] { FranchiseWorldText.Integer(d.Count) }),
                            riseCafesColor);
                    }
                }
                else
                {
                    AddChat(d.Market, FranchiseWorldChatForce.TrialCd);
                }
            }
        }

        private bool IsAwayReplaying()
        {
            // Without a panel or a globe, events are treated as live.
            return panel != null && panel.Globe != null && panel.Globe.IsAwayReplaying;
        }

        // "10m" / "1h 05m": rounded to whole minutes, at least one minute.
        internal static string Duration(int seconds)
        {
            // 89 s rounds to 1 minute, and 20 s also shows one minute. 3900 s gives 65 minutes,
            // shown as hours 1 and minutes 05.
            int minutes = Math.Max(1, (int)Math.Round(seconds / 60d));
            if (minutes < 60)
            {
                return Loc.Format("franchiseworld.format.duration_m", new object[] { FranchiseWorldText.Integer(minutes) });
            }
            return Loc.Format("franchiseworld.format.duration_hm", new object[]
            {
                FranchiseWorldText.Integer(minutes / 60),
                (minutes % 60).ToString("00", CultureInfo.InvariantCulture)
            });
        }

        private static string Pad4(int value)
        {
            // The value is zero-padded to at least four digits with invariant digits, so 250 gives
            // 0250; larger values are not cut.
            return value.ToString("0000", CultureInfo.InvariantCulture);
        }

        // Escapes the angle brackets and the ampersand, so an arbitrary string travels through
        // the log markup as-is.
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Strings without any of the three characters are returned as they are. The ampersand
            // is replaced first, so the entities added for brackets are not escaped twice.
            return value.IndexOf('<') < 0 && value.IndexOf('>') < 0 && value.IndexOf('&') < 0
                ? value
                : value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        // The mouse pointer's screen position, for the log feed's hover detection. Falls back to
        // the legacy input position without an Input System mouse.
        private static UnityEngine.Vector2 PointerScreenPosition()
        {
            if (Mouse.current != null)
            {
                return Mouse.current.position.ReadValue();
            }
            return UnityEngine.Input.mousePosition;
        }

        /// <summary>
        /// In one timer slot, Rise selects a rising number and otherwise a chat line; only rises
        /// use Count.
        /// </summary>
        private struct Delayed
        {
            public bool Active;
            public double At;
            public bool Rise;
            public int Market;
            public int Count;
        }
    }
}
