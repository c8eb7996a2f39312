/*
 * Runs a strategy game inside a Unity UI view: it builds its own canvas, stage and point-filtered
 * texture, and each Update polls input, advances the current screen and redraws the texture from a
 * software blitter. Front-end screens and match cards share one KingsMenu and a label set under
 * screenRoot, which RebuildScreen remakes whenever the screen or overlay changes. On the bare
 * match, input passes the menu button, the notes and the cheat bar before the commander, then
 * StepSim runs fixed ticks. FinishMatch builds the result, asks for a prize line and raises
 * MatchFinished before the result screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // The KINGS licence: a small real-time strategy game the player runs on a
    // machine in the shop. It opens as its own picture with a boot card, a title
    // screen, a main menu, a control reference and a skirmish setup, and the
    // match itself with its pause cards over the dimmed battlefield.
    //
    // It drives KingsSim at a fixed tick, and the picture is drawn between two
    // ticks for the motion between them.
    //
    // The picture lives inside a stage whose local space is the game's grid, so
    // the console's coordinates are the screen's coordinates. Black bars fill
    // the host around it.
    //
    // A finished match hands its result to the launch options, which may award
    // a prize and return the line to show for it.
    public sealed partial class KingsGameView : MonoBehaviour, ILicenceGame
    {
        // The name the holding builds its frame under, so it is found rather than
        // affixed.
        public const string RootName = "KingsGameView";
        /// <summary>
        /// Given to the frame texture as its name when Build creates it.
        /// </summary>
        public const string FrameTextureName = "KingsFrame";

        // A frame longer than this is a stall, not a frame.
        private const float MaxFrameDelta = 0.1f;
        /// <summary>
        /// With MaxFrameDelta capping each frame at 0.1 s, one frame banks at most two ticks' worth
        /// of time; a half-second stall still counts as 0.1 s, so the game slows down rather than
        /// jumping ahead.
        /// </summary>
        private const float TickSeconds = 0.05f;   // 20 ticks a second
        /// <summary>
        /// Caps how many ticks one frame may run; StepSim multiplies it by DebugStepMultiplier, and
        /// time left over beyond one tick is dropped there.
        /// </summary>
        private const int MaxTicksPerFrame = 4;
        /// <summary>
        /// Thirty match pictures a second while the match runs live, apart from the twenty-a-second
        /// tick; UpdatePicture places each picture between two ticks to fill the gap.
        /// </summary>
        private const float PictureInterval = 1f / 30f;

        // Input is ignored for the first part of the result screen.
        private const float ResultInputDelay = 0.4f;

        // How long the finale runs before the result screen.
        private const float FinaleSeconds = 2.6f;

        // The commander takes arrays by index; this says which are the two players.
        private const int HumanPlayer = 0;
        private const int AiPlayer = 1;

        // Rows of the pause card and of the surrender question.
        private const int RowResume = 0;
        private const int RowControls = 1;
        private const int RowCheats = 2;
        /// <summary>
        /// RowSurrender shares the value 2 with RowCheats; SurrenderRow moves it to 3 only while
        /// the cheats row is listed, so the two never land on the same row of the card.
        /// </summary>
        private const int RowSurrender = 2;
        /// <summary>
        /// The pause card's row count without the cheats entry; PauseRows adds one when cheats are
        /// listed.
        /// </summary>
        private const int PauseRowCount = 3;
        /// <summary>
        /// Yes is row 0 and No row 1; ConfirmRowCount tells the card's art how many rows to draw.
        /// </summary>
        private const int ConfirmYes = 0;
        private const int ConfirmNo = 1;
        private const int ConfirmRowCount = 2;

        // ---- front end -----------------------------------------------------

        private const float BootSeconds = 3f;
        /// <summary>
        /// The title's prompt shows for one half-second and hides for the next.
        /// </summary>
        private const float BlinkSeconds = 0.5f;
        /// <summary>
        /// Setup and the result ask the host for their prize line at most once per this many
        /// seconds.
        /// </summary>
        private const float PrizeRefreshSeconds = 1f;

        /// <summary>
        /// Order of the main menu's rows; activation treats every row but Quit and Controls as
        /// Skirmish.
        /// </summary>
        private const int MainRowSkirmish = 0;
        private const int MainRowControls = 1;
        private const int MainRowQuit = 2;
        private const int MainRowCount = 3;

        /// <summary>
        /// Setup offers one map and one fixed pairing of kingdoms; StartFromSetup writes these into
        /// the settings.
        /// </summary>
        private const int SetupMapIndex = 0;
        private const KingsFaction HumanKingdom = KingsFaction.Vessmark;
        private const KingsFaction CpuKingdom = KingsFaction.Harrowmoor;

        // ---- notes on the match ---------------------------------------------

        private const float TooltipW = 232f;
        private const float GoalW = 440f;
        private const float HintW = 300f;
        /// <summary>
        /// The goal note shows only while the sim's elapsed seconds are below this and it has not
        /// been clicked away.
        /// </summary>
        private const float GoalSeconds = 15f;
        private const string ReasonColour = "<color=#90112F>";  // crimson
        private const string DimColour = "<color=#704A27>";     // warm dim text

        /// <summary>
        /// Eleven keys, one label each, laid 22 units apart by BuildControls; the same list serves
        /// the main menu's controls screen and the pause card's.
        /// </summary>
        private static readonly string[] ControlsLineKeys =
        {
            "kings.controls.select",
            "kings.controls.select_box",
            "kings.controls.order",
            "kings.controls.order_rally",
            "kings.controls.card",
            "kings.controls.attack",
            "kings.controls.groups",
            "kings.controls.groups_jump",
            "kings.controls.scroll",
            "kings.controls.minimap",
            "kings.controls.pause"
        };

        /// <summary>
        /// Captions of the result sheet's rows; their order must match the index switch in Stat, so
        /// row 5 reads CrystalsMined and the last row WoodMined.
        /// </summary>
        private static readonly string[] StatKeys =
        {
            "kings.result.units_built",
            "kings.result.units_lost",
            "kings.result.buildings_built",
            "kings.result.buildings_lost",
            "kings.result.kills",
            "kings.result.gold",
            "kings.result.wood"
        };

        /// <summary>
        /// Static, so the art caches are warmed once for every view the process creates rather than
        /// once per view.
        /// </summary>
        private static bool artWarmed;

        /// <summary>
        /// Null when the theme asset is missing; the fonts then fall back to the TextMeshPro
        /// default and BuildSounds builds no sound pool.
        /// </summary>
        private KingsTheme theme;
        private TMP_FontAsset titleFont;
        private TMP_FontAsset bodyFont;

        /// <summary>
        /// What the next match is built from; Open fills it from the shareware flag and
        /// StartFromSetup rebuilds it from Setup's choices.
        /// </summary>
        private KingsSkirmishSettings settings;
        /// <summary>
        /// Replaced on each Open, where a null argument gives a fresh default set, so this field is
        /// never null.
        /// </summary>
        private KingsLaunchOptions options = new KingsLaunchOptions();
        private readonly KingsKeys keys = new KingsKeys();
        /// <summary>
        /// The silent hook stands until BuildSounds finds clips, so every call on sounds can be
        /// made without a null check.
        /// </summary>
        private IKingsSoundHook sounds = KingsSilentSounds.Instance;

        private RectTransform rootRect;
        private RectTransform stage;       // the game's grid, written as 1:1
        private RectTransform screenRoot;  // the front-end labels, rebuilt per screen
        private RawImage frameImage;
        private Texture2D frameTexture;
        /// <summary>
        /// One Color32 per texture pixel, Width by 480, reused by every upload so no new buffer is
        /// made per frame.
        /// </summary>
        private Color32[] uploadBuffer;
        private Canvas ownCanvas;
        private KingsSoundBoard soundBoard;
        private KingsSoundVoices soundVoices;
        /// <summary>
        /// Held only while enabled: OnEnable subscribes, and OnDisable and OnDestroy dispose of it.
        /// </summary>
        private IDisposable languageChangedSubscription;

        /// <summary>
        /// The per-match objects: StartMatch makes the sim, AI, view and commander afresh and
        /// DropSession drops them together, while the scene renderer and blitter outlive matches
        /// and are reused.
        /// </summary>
        private KingsSim sim;
        private KingsAi ai;
        private KingsSimView simView;
        private KingsSceneRenderer sceneRenderer;
        private KingsBlitter blitter;
        private KingsCommander commander;

        /// <summary>
        /// Real time in seconds carried between frames toward the next tick; StepSim keeps it at or
        /// below one tick, and UpdatePicture reads it to place the picture between ticks.
        /// </summary>
        private float accumulator;
        /// <summary>
        /// Set when a surrender is accepted; StartMatch clears it.
        /// </summary>
        private bool surrendered;
        /// <summary>
        /// Set by Open and cleared by Close; Update does nothing while it is false.
        /// </summary>
        private bool isOpen;
        private bool closing;                // Close is running, do not finish a match
        private bool hostPaused;             // focus lost or the host stopped the game
        private bool autoPaused;             // we paused just because we were disabled
        private bool rebuildPending;         // menu text changed or the host paused; rebuild next frame

        // ---- screens -----------------------------------------------------

        // Match is the game itself, with its small self-drawn menus on top of it.
        // The others are full-picture screens of their own.
        private enum Screen
        {
            Match,
            Result,
            Boot,
            Title,
            MainMenu,
            Controls,
            Setup
        }

        // A card over the match at a time. PauseControls shows the same
        // control list as the main menu, over the dimmed match.
        private enum Overlay
        {
            None,
            Pause,
            PauseControls,
            SurrenderConfirm,
            Cheats,
        }
        /// <summary>
        /// The pair of screen and overlay decides which menu, labels and picture are current; Show,
        /// ShowOverlay, ResumeMatch and Pause are the places that change them.
        /// </summary>
        private Screen screen;
        private Overlay overlay;

        // time inside the current screen, drives the boot card and the caret
        private float screenTime;

        // The match picture is drawn at a fixed rate while it runs, and only when
        // something changed while a card is over it.
        private float pictureTimer;
        private bool pictureDirty;

        /// <summary>
        /// One menu object serves every screen and card; BuildFrontScreen clears and refills it.
        /// </summary>
        private readonly KingsMenu menu = new KingsMenu();
        /// <summary>
        /// The MenuId the menu was last built for, or -1 after a bare-match rebuild or
        /// ResetSetupChoices; -1 makes the next build start on its requested or default row instead
        /// of a remembered one.
        /// </summary>
        private int menuBuiltFor = -1;
        /// <summary>
        /// A row requested for the next build, or -1 for none; BuildFrontScreen uses it once and
        /// clears it.
        /// </summary>
        private int nextMenuRow = -1;
        /// <summary>
        /// 0 easy, 1 normal, 2 hard, as DifficultyName reads it; cast to the AI difficulty when the
        /// match starts.
        /// </summary>
        private int setupDifficulty;
        private TextMeshProUGUI promptLabel;

        // ---- match lifecycle --------------------------------------------

        private bool finalHandled;
        /// <summary>
        /// Seconds into the finale, or -1 when none runs; while it is zero or more, UpdateScreen
        /// steps the finale instead of the match.
        /// </summary>
        private float finaleTime = -1f;
        /// <summary>
        /// The last finished match's result, kept for the result sheet and debug reads until
        /// StartMatch clears it.
        /// </summary>
        private KingsMatchResult lastResult;
        private string lastPrizeLine;
        /// <summary>
        /// Frame count of the last handled back press, so HandleBack acts once per frame even when
        /// the host's TryHandleEscape and the view's own Escape poll both call it.
        /// </summary>
        private int lastBackFrame = -1;

        // The source layout size the grid was last fitted to. The whole view is
        // sized by its host, and the host does not promise to say when that
        // happens, so the fit is remade when the size changes rather than read
        // once.
        private Vector2 lastLayoutSize;
        /// <summary>
        /// The canvas scale the fit was last computed under; compared with Mathf.Approximately to
        /// ignore float noise.
        /// </summary>
        private float lastLayoutScale;
        private Vector2 lastLayoutOrigin;   // the region's bottom-left on the screen
        /// <summary>
        /// Filled by GetWorldCorners, whose first corner is the bottom-left, used as the screen
        /// origin of the fit.
        /// </summary>
        private readonly Vector3[] rootCorners = new Vector3[4];
        private PointerEventData uiPointer;     // reused, for clicks that are not ours to read
        private readonly List<RaycastResult> uiHits = new List<RaycastResult>();
        /// <summary>
        /// Starts at int.MinValue so the first frame of a run always counts as a pointer move.
        /// </summary>
        private int lastPointerX = int.MinValue;
        private int lastPointerY = int.MinValue;

        // ---- pieces drawn on top of the view -----------------------------

        private TextMeshProUGUI messageLabel;
        /// <summary>
        /// Serial of the commander message now on the label; -1 makes the next message be written
        /// afresh.
        /// </summary>
        private int shownMessageSerial = -1;
        private TextMeshProUGUI nameLabel;      // who or what is selected, on the name plate
        private string shownNameKey;
        /// <summary>
        /// Two slots, cleared after each use; the name plate and description act only when
        /// CollectSelection reports exactly one object.
        /// </summary>
        private readonly KingsSceneObject[] nameSelection = new KingsSceneObject[2];
        private TextMeshProUGUI researchLabel;  // the research under way, on the name plate
        /// <summary>
        /// KingsProduct.None makes the next research line be written again.
        /// </summary>
        private KingsProduct shownResearch;
        private bool osCursorHidden;            // we turned the real cursor off, so we owe it back
        private TextMeshProUGUI menuButtonLabel;
        private bool menuButtonHeld;            // button 1 is down over it, fires on release
        /// <summary>
        /// Starts stale so the first frame the button shows writes its localized caption.
        /// </summary>
        private bool menuButtonTextStale = true;

        // ---- cheats -------------------------------------------------------

        internal Func<bool> CheatsUnlockedOverride;
        /// <summary>
        /// Made on the first match and reused for later ones; StartCheats begins each match on it
        /// and Close ends it.
        /// </summary>
        private LicenceCheatSession cheats;
        private readonly LicenceCheatBar cheatBar = new LicenceCheatBar();
        /// <summary>
        /// Whether the pause card now lists the cheats row; BuildPauseMenu sets it, PauseRows and
        /// SurrenderRow read it.
        /// </summary>
        private bool cheatsListed;
        private TextMeshProUGUI cheatBarLabel;
        private string shownCheatBarLine;
        private string cheatMessageText;
        /// <summary>
        /// Unscaled time at which the cheat message expires, or -1 when there is none.
        /// </summary>
        private float cheatMessageUntil = -1f;

        // ---- notes: the goal, the hints, the tooltips --------------------------

        private readonly KingsHints hints = new KingsHints();
        private TextMeshProUGUI tooltipLabel;
        private TextMeshProUGUI goalLabel;
        private TextMeshProUGUI hintLabel;
        private TextMeshProUGUI descriptionLabel;
        private bool goalDismissed;
        private bool goalTextStale = true;
        /// <summary>
        /// Packed tooltip state last written to the label; -1 matches no real key, so the first
        /// tooltip is always built.
        /// </summary>
        private int tooltipKey = -1;
        private RectInt tooltipRect;
        private RectInt goalRect;
        private RectInt hintRect;
        private bool tooltipShown;
        private bool goalShown;
        private bool hintShown;
        private KingsHint shownHint;
        private string shownDescriptionKey;
        /// <summary>
        /// Measured text heights; zero means the text changed and Fit must measure again.
        /// </summary>
        private float goalTextH;
        private float hintTextH;
        private float tooltipTextH;

        // ---- prize line ---------------------------------------------------

        // Built fresh with each screen, so it needs no reset when the screen changes.
        private TextMeshProUGUI prizeLabel;
        private string prizeLabelText;   // last one put on the label; a refresh
                                         // redraws only on a change
        private float prizeRefreshTimer;

        /// <summary>
        /// Raised once from Close, and only if the view had been opened; the handlers are dropped
        /// afterwards.
        /// </summary>
        public event Action Closed;
        /// <summary>
        /// Raised from FinishMatch with the same result the prize callback saw; a throwing handler
        /// is logged and the result screen still shows.
        /// </summary>
        public event Action<KingsMatchResult> MatchFinished;

        public bool IsOpen => isOpen;

        // Whether the host should route its keyboard here.
        public bool WantsKeyboard => isOpen && !hostPaused && isActiveAndEnabled;

        // The match running right now, as opposed to a menu over it.
        public bool IsInMatch => isOpen && screen == Screen.Match;

        internal LicenceCheatSession Cheats => cheats;
        internal LicenceCheatBar CheatBar => cheatBar;

        /// <summary>
        /// Example: with cheats unlocked the card reads Resume, Controls, Cheats, Surrender, so
        /// PauseRows is 4 and SurrenderRow 3; without them Surrender is row 2.
        /// </summary>
        private int PauseRows => cheatsListed ? PauseRowCount + 1 : PauseRowCount;
        private int SurrenderRow => cheatsListed ? RowSurrender + 1 : RowSurrender;

        /// <summary>
        /// Relies on the enum order: Boot and every value declared after it are front-end screens,
        /// Match and Result come before it.
        /// </summary>
        private static bool IsFrontEnd(Screen s) => s >= Screen.Boot;

        // A menu of ours is up: any screen but the bare match, or a card over it.
        private bool MenuActive => screen != Screen.Match || overlay != Overlay.None;

        /// <summary>
        /// Every overlay value is below 8, so each screen and overlay pair gets its own id: the
        /// pause card over the match is 0 * 8 + 1 = 1, the main menu 4 * 8 + 0 = 32.
        /// </summary>
        private int MenuId => (int)screen * 8 + (int)overlay;

        // A shareware run plays only the easiest setting.
        private bool DifficultyLocked => options.Shareware && setupDifficulty != 0;
        /// <summary>
        /// Read by Setup's start row, its drawing and its activation: a locked difficulty can still
        /// be chosen and shown, but Start refuses it.
        /// </summary>
        private bool SetupAllowed => !DifficultyLocked;

        // ---- creation ----------------------------------------------------

        // Builds one view, hidden, under parent. Null if there is no parent.
        public static KingsGameView Create(Transform parent)
        {
            // A null parent returns before any theme load or width change happens.
            if (parent == null) return null;

            // A missing theme is said once, and the view goes on with the
            // TextMeshPro default font.
            var theme = KingsTheme.Load();
            if (theme == null)
            {
                Debug.LogWarning(
                    "KINGS theme is missing at Resources/InternetCafeIdle/KingsTheme. " +
                    "Run Tools/Internet Cafe Idle/KINGS/Build Theme Asset. " +
                    "Using the TextMeshPro default font.");
            }

            // The picture's width follows the host's aspect before any picture exists.
            var host = parent as RectTransform;
            // A host that is not a RectTransform, or one with zero height, passes an aspect of 0
            // to WidthForAspect.
            var region = host != null ? host.rect.size : Vector2.zero;
            // SetWidth must run before Build, which sizes the frame texture and upload buffer from
            // KingsBlitter.Width.
            KingsBlitter.SetWidth(KingsBlitter.WidthForAspect(
                region.y > 0f ? region.x / region.y : 0f));

            // The root stretches over the parent and goes last among its siblings so it draws over
            // them; it stays inactive until Open.
            var rect = KingsUi.CreateRect(RootName, parent);
            KingsUi.Stretch(rect);
            rect.SetAsLastSibling();
            rect.gameObject.SetActive(false);

            // The fields are set on the new component before Build and BuildSounds, which read
            // rootRect, the fonts and the theme.
            var view = rect.gameObject.AddComponent<KingsGameView>();
            view.theme = theme;
            view.rootRect = rect;
            view.titleFont = theme != null && theme.TitleFont != null
                ? theme.TitleFont : TMP_Settings.defaultFontAsset;
            view.bodyFont = theme != null && theme.BodyFont != null
                ? theme.BodyFont : TMP_Settings.defaultFontAsset;
            view.Build();
            view.BuildSounds();
            return view;
        }

        // ---- host surface ------------------------------------------------

        // Starts a run and shows the boot screen. Null options mean a standalone
        // run with its own defaults.
        public void Open(KingsLaunchOptions launchOptions)
        {
            // A view already closing, or one whose root was never built, ignores Open.
            if (closing || rootRect == null) return;

            options = launchOptions ?? new KingsLaunchOptions();
            // Shareware runs start from KingsSkirmishSettings.Shareware(), others from the plain
            // defaults.
            settings = options.Shareware ? KingsSkirmishSettings.Shareware() : new KingsSkirmishSettings();
            // Resets Setup's difficulty and forgets any remembered menu row, so the new run's
            // menus open on their defaults.
            ResetSetupChoices();
            WarmArt();

            isOpen = true;
            hostPaused = false;
            autoPaused = false;

            // Activating the object runs OnEnable, which subscribes to language changes and, with
            // isOpen now set, asks for a rebuild.
            gameObject.SetActive(true);
            transform.SetAsLastSibling();

            // The key reader is reset so nothing held from before reaches the boot card.
            keys.Reset();
            // The blitter is kept across runs; only the first Open makes one.
            blitter = blitter ?? new KingsBlitter();

            Show(Screen.Boot);
        }

        // Stops the game: a match that ended but was not yet finished is
        // finished first, the closed event goes out once, and the view is
        // destroyed.
        public void Close()
        {
            // closing stays set for the rest of the view's life, so a second Close, or an Open
            // arriving during this one, does nothing.
            if (closing) return;
            closing = true;
            var wasOpen = isOpen;

            ShowOsCursor();

            // A match that ended without its result being handled still gets its prize and
            // MatchFinished; a throw there is logged so closing carries on.
            if (screen == Screen.Match && sim != null && sim.MatchOver && !finalHandled)
            {
                // false defers the result screen's rebuild, which no longer matters since the view
                // is about to be destroyed.
                try { FinishMatch(false); }
                catch (Exception e)
                {
                    Debug.LogException(e, this);
                }
            }

            // Cheats end and the session objects are dropped before Closed fires, so a handler
            // finds the view already shut.
            EndCheats();
            isOpen = false;
            DropSession();
            sounds.StopAll();
            soundVoices?.Release();
            ReleaseTexture();

            // wasOpen keeps a view that was never opened from announcing a close.
            if (wasOpen) Closed?.Invoke();
            // Clearing both events releases the host's handlers and stops any later invocation.
            Closed = null;
            MatchFinished = null;
            Destroy(gameObject);
        }

        // Puts a running match on hold and hands the mouse back, the way the shop
        // does when it steps away. A bare match gets the pause card over it.
        public void Pause()
        {
            // A second Pause while already paused, or one on a view that is not open, does
            // nothing.
            if (!isOpen || hostPaused) return;
            hostPaused = true;
            menuButtonHeld = false;
            CloseCheatBar();
            ShowOsCursor();

            if (commander != null)
            {
                // Blocking the commander and resetting its pointer drops any drag or held press in
                // progress.
                commander.InputBlocked = true;
                commander.ResetPointer();
            }

            // An ended match is finished here rather than paused, with its result screen built on
            // the next frame.
            if (screen == Screen.Match && sim != null && sim.MatchOver && !finalHandled)
                FinishMatch(rebuildNow: false);
            else if (screen == Screen.Match && overlay == Overlay.None)
            {
                // Only the bare match gets a card; a match with a card already up keeps it, and
                // the front-end screens simply stop advancing.
                overlay = Overlay.Pause;
                nextMenuRow = RowResume;
                pictureDirty = true;
                // The card's labels are built on the next Frame, which runs RebuildScreen before
                // its paused early return and then draws the owed picture.
                rebuildPending = true;
            }

            // World sound is held for the card, then all sound for the pause.
            SyncWorldSound();
            sounds.SetPaused(true);
        }

        // Hands a paused run back.
        public void Resume()
        {
            if (!isOpen || !hostPaused) return;
            hostPaused = false;
            // The pause card that Pause opened stays up; the player leaves it from the card.
            sounds.SetPaused(false);
            // Keys and the pointer start fresh so nothing pressed while away acts on return.
            keys.Reset();
            menuButtonHeld = false;
            commander?.ResetPointer();
        }

        // The escape key from the host: true when the view takes it.
        public bool TryHandleEscape()
        {
            // False tells the host to handle escape itself: the view is closed, paused by the host
            // or inactive.
            if (!WantsKeyboard) return false;
            HandleBack();
            return true;
        }

        // ---- unity lifecycle ----------------------------------------------

        private void OnEnable()
        {
            BindLanguageChangedEvent();
            // Forgetting the shown name, research, caption and notes makes each of these be
            // written again on the next frame, since language changes were not heard while
            // disabled.
            shownNameKey = null;
            shownResearch = KingsProduct.None;
            menuButtonTextStale = true;
            InvalidateNotes();

            // The host hides us when the machine fills up. Coming back is not
            // the player returning, the match stays put.
            if (autoPaused)
            {
                autoPaused = false;
                Resume();
            }

            if (isOpen) rebuildPending = true;
        }

        private void OnDisable()
        {
            ClearLanguageChangedEvent();
            // Only a view not already paused by the host is marked autoPaused, so re-enabling
            // resumes just the pauses this method made.
            if (isOpen && !hostPaused)
            {
                Pause();
                autoPaused = true;
            }
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            // A view torn down mid-match owes the player their cursor whether or
            // not Close ran for it.
            ShowOsCursor();
            sounds.StopAll();
            ReleaseTexture();
        }

        private void OnApplicationFocus(bool focus)
        {
            if (!focus) CloseCheatBar();
        }

        private void ReleaseTexture()
        {
            // The image lets go of the texture before it is destroyed; the field is nulled so the
            // picture updates, which check it, stop drawing.
            if (frameImage != null) frameImage.texture = null;
            if (frameTexture != null)
            {
                Destroy(frameTexture);
                frameTexture = null;
            }
        }

        private void BindLanguageChangedEvent()
        {
            // Binds at most once, and not at all when the game root is absent.
            if (languageChangedSubscription != null || !InternetCafeGameRoot.HasInstance) return;

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents
                .Subscribe<LanguageChanged>(_ =>
                {
                    // A language change resets every shown-text cache so each label is written
                    // again in the new language, and the current screen's labels are rebuilt next
                    // frame.
                    rebuildPending = true;
                    shownMessageSerial = -1;
                    shownNameKey = null;
                    shownResearch = KingsProduct.None;
                    menuButtonTextStale = true;
                    InvalidateNotes();
                });
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        // ---- art ----------------------------------------------------------

        // Makes the shared art caches whole once, before the first frame is drawn.
        private static void WarmArt()
        {
            if (artWarmed) return;
            KingsPalette.Warm();
            KingsArt.WarmAll();
            KingsCrystalArt.Get(0, 0);
            artWarmed = true;
        }

        // ---- construction -----------------------------------------------

        // The sound pool sits under the view's own transform so it goes with it.
        private void BuildSounds()
        {
            // No theme or no clips leaves the silent hook in place.
            if (theme == null || theme.SfxClips == null || theme.SfxClips.Length == 0) return;

            soundVoices = new KingsSoundVoices(rootRect, theme);
            // When the voices find no clip, sounds stays silent.
            if (soundVoices.ClipsFound <= 0) return;

            // The board runs on unscaled time, so its clock keeps going when the game's time scale
            // changes.
            soundBoard = new KingsSoundBoard(soundVoices, soundVoices.Lengths, () => Time.unscaledTime);
            sounds = soundBoard;
        }

        // The world's sounds hold while a card is over the match.
        private void SyncWorldSound()
            => sounds.SetWorldPaused(screen == Screen.Match && overlay != Overlay.None);

        private void Build()
        {
            // Our own canvas above the shop's.
            ownCanvas = gameObject.AddComponent<Canvas>();
            // Asks for the extra vertex channels that TextMeshPro labels under this canvas use.
            ownCanvas.additionalShaderChannels |=
                AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal |
                AdditionalCanvasShaderChannels.Tangent;

            // A view that is clicked should take the click, or a click over the
            // margin would reach whatever the shop has underneath.
            gameObject.AddComponent<GraphicRaycaster>();

            // The bars, filling the host with black.
            Graphic bars = KingsUi.CreateRect("KingsBars", rootRect).gameObject.AddComponent<Image>();
            KingsUi.Stretch(bars.rectTransform);
            bars.color = KingsUi.Black;
            // A raycast target, so the bars are what a click over the margin hits;
            // DropClicksOverOtherUi counts such hits as this view's own.
            bars.raycastTarget = true;

            // The picture's area itself, numbered in the game's pixels.
            stage = KingsUi.CreateRect("KingsStage", rootRect);
            // The stage is centred on the root and sized to the grid width by 480; UpdateLayout
            // only scales it and nudges it by under a pixel.
            stage.anchorMin = new Vector2(0.5f, 0.5f);
            stage.anchorMax = new Vector2(0.5f, 0.5f);
            stage.pivot = new Vector2(0.5f, 0.5f);
            stage.anchoredPosition = Vector2.zero;
            stage.sizeDelta = new Vector2(KingsUi.GridWidth, 480f);

            frameTexture = new Texture2D(KingsBlitter.Width, 480, TextureFormat.RGBA32, false)
            {
                name = FrameTextureName
            };
            // One texel per grid pixel; point filtering keeps pixels square when scaled up, and
            // clamping keeps edges from sampling the far side.
            frameTexture.filterMode = FilterMode.Point;
            frameTexture.wrapMode = TextureWrapMode.Clamp;
            // DontSave keeps the runtime texture out of saved scenes.
            frameTexture.hideFlags = HideFlags.DontSave;
            uploadBuffer = new Color32[KingsBlitter.Width * 480];

            frameImage = KingsUi.CreateRect("KingsPicture", stage).gameObject.AddComponent<RawImage>();
            KingsUi.Stretch(frameImage.rectTransform);
            frameImage.texture = frameTexture;
            frameImage.color = Color.white;
            // The picture takes no raycasts; the bars behind it do.
            frameImage.raycastTarget = false;

            // Words placed over the picture, centred.
            messageLabel = KingsUi.Label("KingsMessage", stage, bodyFont, 16f, KingsUi.Message,
                TextAlignmentOptions.Center, 0f, 324f, KingsUi.GridWidth, 18f, string.Empty);
            messageLabel.enabled = false;
            LicenceTextShadow.Attach(messageLabel, KingsUi.Black, 1f);

            // The cheat bar sits in the same place as the message line, which is why
            // CheatMessageOverride hides the message while the bar is open.
            BuildCheatBar(stage);

            // The name plate in the console, with the research under way below the name.
            nameLabel = KingsUi.Label("KingsSelectionName", stage, bodyFont, 12f, KingsUi.Text,
                TextAlignmentOptions.Center, KingsConsole.NameSlotX + 2f, 380f,
                KingsConsole.NameSlotW - 4f, 12f, string.Empty);
            nameLabel.enabled = false;
            researchLabel = KingsUi.Label("KingsResearching", stage, bodyFont, 11f, KingsUi.Text,
                TextAlignmentOptions.Center, KingsConsole.NameSlotX + 2f, 394f,
                KingsConsole.NameSlotW - 4f, 12f, string.Empty);
            researchLabel.enabled = false;

            int[] menuSlot = KingsConsole.MenuSlot;
            // MenuSlot is read as x, y, width and height; UpdateMenuButton moves the caption
            // afterwards.
            menuButtonLabel = KingsUi.Label("KingsMenuButton", stage, bodyFont, 10f, KingsUi.Text,
                TextAlignmentOptions.Center, menuSlot[0] + 1f, menuSlot[1], menuSlot[2] - 2f, menuSlot[3], string.Empty);
            menuButtonLabel.enabled = false;

            BuildNotes();

            // Made last, so the screen's labels draw over the picture and the match labels.
            screenRoot = KingsUi.CreateRect("KingsScreen", stage);
            KingsUi.Stretch(screenRoot);
        }

        // ---- layout and scaling ------------------------------------------

        // Fits the stage to the host at a crisp scale, backed off by whatever the
        // shop's canvas is itself scaled by, and snapped to whole screen pixels.
        private void UpdateLayout()
        {
            if (rootRect == null || stage == null) return;

            Vector2 size = rootRect.rect.size;
            Canvas host = ownCanvas != null ? ownCanvas.rootCanvas : null;
            // scaleFactor ends up as screen pixels per local unit of the root: its world scale
            // over the root canvas's, times the canvas scale factor. Example: an unscaled root on
            // a canvas at scale factor 2 gives 2.
            float scaleFactor = 1f;
            if (host != null && host.transform.lossyScale.x > 0f)
            {
                scaleFactor = rootRect.lossyScale.x /
                          host.transform.lossyScale.x * host.scaleFactor;
            }

            rootRect.GetWorldCorners(rootCorners);
            // Null for an overlay canvas, else its camera, as WorldToScreenPoint expects.
            var uiCamera = UiCamera();
            Vector2 origin = RectTransformUtility.WorldToScreenPoint(
                uiCamera, rootCorners[0]);

            // The fit is cached against the size, its local scale and screen origin.
            if (size == lastLayoutSize && Mathf.Approximately(scaleFactor, lastLayoutScale) &&
                origin == lastLayoutOrigin) return;
            lastLayoutSize = size;
            lastLayoutScale = scaleFactor;
            lastLayoutOrigin = origin;

            // Sizes in screen pixels; FitScale gives the screen pixels one grid pixel should
            // cover.
            float actualWidth = size.x * scaleFactor;
            float actualHeight = size.y * scaleFactor;
            float gridWidth = KingsUi.GridWidth;
            float height = 480f;
            float scale = KingsBlitter.FitScale(
                actualWidth, actualHeight, gridWidth, height);

            // The stage's local scale divides the canvas scale back out. Example: scaleFactor 2
            // and a fit of 3 give a local scale of 1.5, which the canvas turns into 3 screen
            // pixels per grid pixel.
            float stageScale = scale / Mathf.Max(0.0001f, scaleFactor);
            stage.localScale = new Vector3(stageScale, stageScale, 1f);
            float stageActualWidth = gridWidth * scale;
            float stageActualHeight = height * scale;
            // Where the centred picture's bottom-left would fall on screen; this may be
            // fractional.
            float targetX = origin.x + (actualWidth - stageActualWidth) * 0.5f;
            float targetY = origin.y + (actualHeight - stageActualHeight) * 0.5f;
            float safeScale = Mathf.Max(0.0001f, scaleFactor);
            // The anchor already centres the stage; the position only adds the distance to the
            // nearest whole pixel in local units. Example: targetX 100.3 at scaleFactor 2 moves
            // the stage by -0.15 units, so the picture starts on pixel 100.
            stage.anchoredPosition = new Vector2(
                (Mathf.Round(targetX) - targetX) / safeScale,
                (Mathf.Round(targetY) - targetY) / safeScale);
        }

        // Removes device clicks that hit other UI, so the picture game cannot act
        // through a window that is in front of it. A host without an EventSystem
        // keeps its own way of passing clicks, and this does nothing.
        private void DropClicksOverOtherUi(ref KingsInputFrame frame)
        {
            // Only frames with a press and a device pointer are checked; anything else is left as
            // it is.
            if ((!frame.LeftDown && !frame.RightDown) || !keys.HasDevicePointer) return;

            var system = EventSystem.current;
            if (system == null) return;

            // The event data is made once and reset on each use.
            if (uiPointer == null) uiPointer = new PointerEventData(system);
            uiPointer.Reset();
            uiPointer.position = keys.DevicePointer;
            uiHits.Clear();
            system.RaycastAll(uiPointer, uiHits);
            // RaycastAll sorts hits front to back, so the first is what the click lands on.
            GameObject topmost = uiHits.Count > 0 ? uiHits[0].gameObject : null;
            uiHits.Clear();

            // A hit under rootRect, the black bars included, keeps the press; a hit on other UI
            // removes both buttons' presses.
            if (topmost != null && !topmost.transform.IsChildOf(rootRect))
            {
                frame.LeftDown = false;
                frame.RightDown = false;
            }
        }

        // Whether the pointer actually moved since the last frame, as opposed to
        // it merely being somewhere.
        private bool PointerMoved(in KingsInputFrame frame)
            => frame.X != lastPointerX || frame.Y != lastPointerY;

        private Camera UiCamera()
        {
            Canvas canvas = ownCanvas != null ? ownCanvas.rootCanvas : null;
            return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;
        }
        // ---- frame --------------------------------------------------------

        private void Update()
        {
            // A throw out of Update would leave the game object live and the
            // mouse still ours.
            if (!isOpen) return;

            try { Frame(); }
            catch (Exception e)
            {
                Debug.LogException(e, this);
                ShowOsCursor();
                Close();
            }
        }

        private void Frame()
        {
            // A rebuild asked for by Pause, OnEnable or a language change happens first, even
            // while paused, so an owed card has its labels before its picture is drawn.
            if (rebuildPending) RebuildScreen();

            // Paused: nothing steps the game; only a picture that is owed is drawn.
            if (hostPaused)
            {
                if (pictureDirty)
                {
                    UpdatePicture(0f);
                    UpdateMenuButton();
                }
                return;
            }

            // Unscaled, so the game keeps running when the host sets the time scale to zero.
            float seconds = Mathf.Min(Time.unscaledDeltaTime, MaxFrameDelta);
            // Layout runs before the poll so the pointer is mapped through this frame's fit.
            UpdateLayout();

            KingsInputFrame frame = keys.Poll(stage, UiCamera());
            DropClicksOverOtherUi(ref frame);

            // screenTime advances only while not host-paused, so the boot card and the result
            // delay wait out pauses.
            screenTime += seconds;

            // Escape first, over anything.
            if (keys.WasPressed(KingsKeys.Escape))
            {
                // Escape takes the place of the screen update for this frame, so the sim does not
                // step on a frame where escape was pressed.
                HandleBack();
            }
            else
            {
                UpdateScreen(seconds, in frame);
            }
            // Either path can close and destroy this view; a destroyed view owes
            // the host nothing more this frame, so stop.
            if (!isOpen) return;

            // Stored after the screen has used the frame, so PointerMoved compares against the
            // previous frame.
            lastPointerX = frame.X;
            lastPointerY = frame.Y;

            // These follow the screen's new state; the text labels are rewritten only when their
            // cached key or serial changes.
            UpdateMessage();
            UpdateCheatBar();
            UpdateNotes(seconds);
            UpdatePicture(seconds);
            UpdateNamePlate();
            UpdateResearchLine();
            UpdateMenuButton();
            UpdateOsCursor(in frame);
        }

        // ---- the match's cursor ---------------------------------------------

        // Only on the bare match, with the machine's pointer over the picture,
        // is the real cursor hidden. Elsewhere it goes back to the machine,
        // exactly once each way.
        private void UpdateOsCursor(in KingsInputFrame frame)
        {
            // Hidden only during the bare, running match with a commander, no finale and a device
            // pointer inside the picture; the commander draws its own cursor there instead.
            bool mine = screen == Screen.Match && overlay == Overlay.None && !hostPaused
                && commander != null && finaleTime < 0f && keys.HasDevicePointer
                && frame.Inside;
            if (mine)
            {
                if (!osCursorHidden)
                {
                    // osCursorHidden records that this view hid the cursor, so ShowOsCursor
                    // restores only what it took.
                    osCursorHidden = true;
                    Cursor.visible = false;
                }
            }
            else ShowOsCursor();
        }

        // Safe to call any number of times: only the frame that needs it acts.
        private void ShowOsCursor()
        {
            if (!osCursorHidden) return;
            osCursorHidden = false;
            Cursor.visible = true;
        }

        // ---- screens -------------------------------------------------------

        private void UpdateScreen(float seconds, in KingsInputFrame frame)
        {
            if (screen == Screen.Match)
            {
                // Any card over the match is handled as a menu, and the sim does not step under
                // it.
                if (overlay != Overlay.None)
                {
                    UpdateFrontScreen(seconds, in frame);
                    return;
                }

                if (finaleTime >= 0f)
                {
                    // The finale runs on its own; nothing of the player's is acted on.
                    StepFinale(seconds);
                    return;
                }

                // Pause and OpenPause block the commander; each bare-match frame unblocks it.
                commander.InputBlocked = false;
                KingsInputFrame input = frame;
                // A frame taken by the menu button opens the pause card and does nothing else.
                if (MenuButtonInput(ref input)) return;
                // A click on a note is cleared from the frame so the commander does not also act
                // on it.
                NoteClick(ref input);
                CheatBarInput(ref input);
                // This frame's input is fed before the sim steps, so its commands reach the ticks
                // that follow.
                commander.Feed(in input, seconds);
                StepSim(seconds);
                return;
            }

            UpdateFrontScreen(seconds, in frame);
        }

        // The back key: close a card, open the pause card, or leave a screen.
        private void HandleBack()
        {
            if (lastBackFrame == Time.frameCount || !isOpen) return;
            lastBackFrame = Time.frameCount;

            switch (screen)
            {
                case Screen.Match:
                    // An ended match whose result was not yet handled goes to its result before
                    // anything else.
                    if (sim != null && sim.MatchOver && !finalHandled)
                    {
                        FinishMatch();
                        return;
                    }
                    // With no card up, an open cheat bar is closed by the back key instead of the
                    // pause card opening.
                    if (overlay == Overlay.None && CloseCheatBar())
                    {
                        sounds.MenuBack();
                        return;
                    }
                    if (overlay == Overlay.Pause)
                    {
                        sounds.MenuBack();
                        ResumeMatch();
                        return;
                    }
                    if (overlay == Overlay.PauseControls)
                    {
                        sounds.MenuBack();
                        ShowOverlay(Overlay.Pause, RowControls);
                        return;
                    }
                    if (overlay == Overlay.SurrenderConfirm)
                    {
                        sounds.MenuBack();
                        ShowOverlay(Overlay.Pause, SurrenderRow);
                        return;
                    }
                    if (overlay == Overlay.Cheats)
                    {
                        sounds.MenuBack();
                        ShowOverlay(Overlay.Pause, RowCheats);
                        return;
                    }
                    // A commander in a mode of its own takes the back key to cancel it.
                    if (commander == null || !commander.CancelMode())
                    {
                        // Only when no commander mode was cancelled does the back key open the
                        // pause card.
                        sounds.UiClick();
                        OpenPause();
                    }
                    break;
                case Screen.Result:
                    // The first ResultInputDelay seconds of the result ignore the back key as
                    // well.
                    if (screenTime > ResultInputDelay)
                    {
                        sounds.MenuBack();
                        LeaveResult();
                    }
                    break;
                default:
                    // Boot, Title, MainMenu, Controls and Setup share FrontBack.
                    FrontBack();
                    break;
            }
        }

        private void UpdateFrontScreen(float seconds, in KingsInputFrame frame)
        {
            switch (screen)
            {
                // The boot card answers a mouse as well as a key, or runs out.
                case Screen.Boot:
                    // Any left press counts on the boot card, even outside the picture; the title
                    // needs one inside it.
                    if (keys.WasPressed(KingsKeys.Enter) || frame.LeftDown)
                    {
                        sounds.MenuConfirm();
                        Show(Screen.Title);
                        return;
                    }
                    if (screenTime >= BootSeconds) Show(Screen.Title);
                    return;

                case Screen.Title:
                    if (keys.WasPressed(KingsKeys.Enter) || (frame.LeftDown && frame.Inside))
                    {
                        sounds.MenuConfirm();
                        Show(Screen.MainMenu);
                        return;
                    }
                    // Example: at 0.7 s, 0.7 / 0.5 gives 1, odd, so the prompt hides; at 1.2 s it
                    // gives 2, even, and the prompt shows.
                    bool caretOn = ((int)(screenTime / BlinkSeconds) & 1) == 0;
                    if (promptLabel != null && promptLabel.enabled != caretOn) promptLabel.enabled = caretOn;
                    return;

                case Screen.Setup:
                    // Setup and the result go on to the menu after refreshing the prize line; the
                    // result also waits out ResultInputDelay.
                    RefreshPrizeLine(seconds);
                    break;

                case Screen.Result:
                    RefreshPrizeLine(seconds);
                    if (screenTime <= ResultInputDelay) return;
                    break;
            }

            int row, direction;
            // PointerMoved lets the menu tell a moving mouse from one that is only resting over a
            // row.
            SpaceRtsMenuStep step = menu.Step(keys, in frame, PointerMoved(in frame), out row, out direction);
            switch (step)
            {
                case SpaceRtsMenuStep.Moved:
                    sounds.MenuMove();
                    // A moved selection changes only the picture's highlight, so the picture is
                    // redrawn without a rebuild.
                    pictureDirty = true;
                    return;
                case SpaceRtsMenuStep.Refused:
                    sounds.MenuBack();
                    return;
                case SpaceRtsMenuStep.Changed:
                    ChangeSetupValue(row, direction);
                    return;
                case SpaceRtsMenuStep.Activated:
                    ActivateRow(row);
                    return;
                default:
                    return;
            }
        }

        private void ActivateRow(int row)
        {
            switch (screen)
            {
                case Screen.MainMenu:
                    if (row == MainRowQuit)
                    {
                        sounds.MenuConfirm();
                        Close();
                        return;
                    }
                    sounds.MenuConfirm();
                    // Row 1 opens the controls screen; any other row here opens Setup.
                    Show(row == MainRowControls ? Screen.Controls : Screen.Setup);
                    return;

                case Screen.Controls:
                    // The controls screen's only row is Back.
                    FrontBack();
                    return;

                case Screen.Setup:
                    // Setup's rows are 0 difficulty, 1 start and 2 back; activating the difficulty
                    // row does nothing, since left and right change it.
                    if (row == 2)
                    {
                        FrontBack();
                        return;
                    }
                    if (row != 1) return;
                    // A locked difficulty refuses Start with the back sound and stays on Setup.
                    if (SetupAllowed)
                    {
                        sounds.MenuConfirm();
                        StartFromSetup();
                        return;
                    }
                    sounds.MenuBack();
                    return;

                case Screen.Result:
                    // Any activation on the result leaves it; the sheet has only Continue.
                    sounds.MenuConfirm();
                    LeaveResult();
                    return;

                case Screen.Match:
                    ActivateOverlayRow(row);
                    return;
            }
        }

        private void ActivateOverlayRow(int row)
        {
            switch (overlay)
            {
                case Overlay.Pause:
                    sounds.MenuConfirm();
                    if (row == RowControls)
                    {
                        ShowOverlay(Overlay.PauseControls, 0);
                        return;
                    }
                    if (row == SurrenderRow)
                    {
                        // The question opens on No, so a second press does not surrender.
                        ShowOverlay(Overlay.SurrenderConfirm, ConfirmNo);
                        return;
                    }
                    // The cheats check also needs cheatsListed, so with no cheats listed the
                    // shared value 2 always reaches Surrender above.
                    if (cheatsListed && row == RowCheats)
                    {
                        ShowOverlay(Overlay.Cheats, 0);
                        return;
                    }
                    // Row 0, Resume, and any other row go back to the match.
                    ResumeMatch();
                    return;

                case Overlay.PauseControls:
                    // The controls card's only row, Back, returns to the pause card on its
                    // Controls row.
                    sounds.MenuBack();
                    ShowOverlay(Overlay.Pause, RowControls);
                    return;

                case Overlay.SurrenderConfirm:
                    // Yes is row 0; No, or anything else, returns to the pause card on the
                    // Surrender row.
                    if (row == ConfirmYes)
                    {
                        sounds.MenuConfirm();
                        Surrender();
                        return;
                    }
                    sounds.MenuBack();
                    ShowOverlay(Overlay.Pause, SurrenderRow);
                    return;

                case Overlay.Cheats:
                    // The cheats page's only row is Back; toggling goes through the cheat bar.
                    sounds.MenuBack();
                    ShowOverlay(Overlay.Pause, RowCheats);
                    return;
            }
        }

        // Left and right on the difficulty row of Setup.
        private void ChangeSetupValue(int row, int direction)
        {
            if (screen != Screen.Setup) return;
            // Only row 0, the difficulty, changes value.
            if (row != 0) return;

            // Wraps through 0, 1 and 2: from 0 with direction -1, (0 - 1 + 3) % 3 gives 2.
            setupDifficulty = (setupDifficulty + direction + 3) % 3;
            sounds.MenuMove();
            pictureDirty = true;
            // Rebuilt at once because the value, the note and the start row's colour all follow
            // the difficulty; the menu id is unchanged, so the row is kept.
            RebuildScreen();
        }

        private void ResetSetupChoices()
        {
            // Shareware starts on easy, the only level it can play; others start on normal.
            setupDifficulty = options.Shareware ? 0 : 1;
            menuBuiltFor = -1;
            nextMenuRow = -1;
        }

        // The back step of the front-end screens.
        private void FrontBack()
        {
            switch (screen)
            {
                case Screen.Boot:
                    // Back on the boot card skips to the title, as Enter does.
                    sounds.MenuConfirm(); Show(Screen.Title);
                    break;
                case Screen.Title:
                    // Back from the title ends the run.
                    sounds.MenuBack(); Close();
                    break;
                case Screen.MainMenu:
                    sounds.MenuBack(); Show(Screen.Title);
                    break;
                case Screen.Controls:
                case Screen.Setup:
                    sounds.MenuBack();
                    // Returning to the main menu lands on the row that led here.
                    nextMenuRow = screen == Screen.Controls ? MainRowControls : MainRowSkirmish;
                    Show(Screen.MainMenu);
                    break;
            }
        }

        // ---- transitions ------------------------------------------------------

        // Everything a match owns is freshly made here, so the result always
        // reports this match and never a number carried over.
        private void StartMatch()
        {
            // & binds before |, so the tick count is made non-negative and then odd: the seed is
            // never zero, whatever the clock reads.
            int seed = DebugSeed != 0 ? DebugSeed
                : Environment.TickCount & int.MaxValue | 1;

            // The index is clamped to 0, the one map, whatever the settings hold.
            var map = KingsMaps.ByIndex(Mathf.Clamp(settings.MapIndex, 0, 0));
            sim = new KingsSim(map, seed, settings.HumanFaction, settings.AiFaction);

            // The softer settings start the player with a little more in hand.
            int bonusGold, bonusWood;
            // The bonus depends only on difficulty and is added to the human's stores when either
            // part is positive.
            KingsAi.HumanStartBonus(settings.Difficulty, out bonusGold, out bonusWood);
            if (bonusGold > 0 || bonusWood > 0) sim.AddStartStores(HumanPlayer, bonusGold, bonusWood);

            // Notes reset for the new match: any hint dismissed and the goal showing again.
            ResetNotes();

            // The AI's seed is derived from the match seed, so pinning DebugSeed pins the AI's
            // seed too.
            ai = new KingsAi(sim, AiPlayer, settings.Difficulty, (ulong)seed * 104729UL + 2UL, options.Shareware);

            simView = new KingsSimView(sim, null);
            simView.ViewerPlayer = HumanPlayer;

            // The renderer and blitter persist across matches; the sim, AI, view and commander are
            // new.
            sceneRenderer = sceneRenderer ?? new KingsSceneRenderer();
            blitter = blitter ?? new KingsBlitter();
            commander = new KingsCommander(sim, simView, HumanPlayer, sounds);
            commander.Shareware = options.Shareware;

            // Open on the player's own base.
            int baseX, baseY;
            // The camera opens centred on the human's base; Sync brings the scene up to the sim
            // before the sound board is placed at the camera.
            simView.BaseOf(HumanPlayer, out baseX, out baseY);
            simView.CentreOn(baseX, baseY);
            simView.Sync();
            soundBoard?.SetView(settings.HumanFaction, simView.Scene.CameraX, simView.Scene.CameraY);

            accumulator = 0f;
            surrendered = false;
            finalHandled = false;
            // -1 means no finale; shownMessageSerial -1 lets the commander's first message be
            // written.
            finaleTime = -1f;
            lastResult = null;
            lastPrizeLine = null;
            shownMessageSerial = -1;

            // Cheats begin after the sim exists, so ApplyCheats can set the sim's flags from the
            // session's state.
            StartCheats();

            Show(Screen.Match);
        }

        // Begins the match with what Setup chose.
        private void StartFromSetup()
        {
            // Settings start from defaults again, so only the four choices written below carry
            // Setup's picks into the match.
            settings = options.Shareware
                ? KingsSkirmishSettings.Shareware()
                : new KingsSkirmishSettings();
            settings.MapIndex      = Mathf.Clamp(SetupMapIndex, 0, 0);
            settings.HumanFaction  = HumanKingdom;
            settings.AiFaction     = CpuKingdom;
            // Clamped to 0..2 before the cast, matching the three levels Setup cycles through.
            settings.Difficulty    = (SpaceRtsAiDifficulty)Mathf.Clamp(
                setupDifficulty, 0, 2);

            keys.Reset();
            StartMatch();
        }

        private void StepSim(float seconds)
        {
            // Multiplied time for a check to watch a long match in a moment. A
            // player always runs at one.
            int multiplier = Mathf.Max(1, DebugStepMultiplier);
            // Example: a 0.1 s frame at multiplier 1 banks enough for two ticks of the four-tick
            // budget; at multiplier 10 it banks 1 s, twenty ticks of a forty-tick budget.
            accumulator += seconds * multiplier;
            int budget = MaxTicksPerFrame * multiplier;
            while (accumulator >= TickSeconds && budget-- > 0)
            {
                accumulator -= TickSeconds;
                TickOnce();
                // A match that ends mid-frame stops ticking at once; the rest of the banked time
                // is not run.
                if (sim.MatchOver)
                {
                    // When BeginFinale returns true, StepFinale takes the ending from here; when
                    // it returns false, the match finishes straight away.
                    if (!BeginFinale()) FinishMatch();
                    return;
                }
            }
            // Any backlog beyond one tick is dropped, so a slow stretch does not turn into a burst
            // of catch-up ticks later.
            if (accumulator > TickSeconds) accumulator = TickSeconds;
        }

        // ---- the finale ---------------------------------------------------

        // The match is done and the finale is showing; only its clock runs.
        private void StepFinale(float seconds)
        {
            finaleTime += seconds;
            // Finale time in 256ths of a tick, the unit UpdatePicture also uses: at 0.1 s that is
            // 0.1 / 0.05 * 256 = 512.
            simView.FinaleSubTicks = (int)(finaleTime / TickSeconds * 256f);
            // At FinaleSeconds the result follows; FinishMatch sets finaleTime back to -1, which
            // stops this.
            if (finaleTime >= FinaleSeconds) FinishMatch();
        }

        private void TickOnce()
        {
            // The AI acts before the tick so its orders are in for it; the view then syncs and the
            // commander catches up with the new state.
            ai.Update();
            sim.Tick();
            simView.Sync();
            commander.AfterTick();
            // Sound trouble is logged and swallowed so it cannot end the match.
            try
            {
                soundBoard?.SetView(sim.Player(HumanPlayer).Faction,
                    simView.Scene.CameraX, simView.Scene.CameraY);
                sounds.AfterTick(sim, HumanPlayer);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }

        // Returns true when the frame belongs to the console's menu button: a
        // press starts there and the matching release over the button opens the
        // pause card.
        private bool MenuButtonInput(ref KingsInputFrame frame)
        {
            // over needs the pointer inside the picture and on the button.
            bool over = frame.Inside && KingsConsole.InMenuButton(frame.X, frame.Y);

            if (frame.LeftDown && over && !menuButtonHeld)
            {
                menuButtonHeld = true;
                // Consumed by the button alone, so no command is aimed at whatever
                // is behind it.
                frame.LeftDown = false;
                sounds.UiClick();
            }

            // From here on only a release after a press on the button matters; other frames pass
            // through untouched.
            if (!menuButtonHeld || !frame.LeftUp) return false;

            // Any release ends the hold and is consumed, even off the button, so it does not reach
            // the commander.
            menuButtonHeld = false;
            frame.LeftUp = false;
            // A release off the button, or after the match has ended, opens nothing and lets the
            // rest of the frame run.
            if (!over || sim == null || sim.MatchOver) return false;

            OpenPause();
            return true;
        }

        private void UpdateMenuButton()
        {
            bool shown = screen == Screen.Match && overlay == Overlay.None;
            // The localized caption is written only when stale and shown, so a language change
            // while hidden is picked up on return.
            if (shown && menuButtonTextStale)
            {
                menuButtonTextStale = false;
                menuButtonLabel.text = Loc.Get("kings.hud.menu");
            }
            if (menuButtonLabel.enabled != shown) menuButtonLabel.enabled = shown;

            // The caption sinks one pixel with the button while it is held.
            int[] menuSlot = KingsConsole.MenuSlot;
            // Held, the caption moves one unit right and one down; y is negated because labels are
            // placed downward from the stage's top.
            float pressed = shown && menuButtonHeld ? 1f : 0f;
            var position = new Vector2(menuSlot[0] + 1f + pressed, -(menuSlot[1] + pressed));
            if (menuButtonLabel.rectTransform.anchoredPosition != position)
                menuButtonLabel.rectTransform.anchoredPosition = position;
        }

        private void OpenPause()
        {
            menuButtonHeld = false;
            CloseCheatBar();
            // Blocks the commander and drops its pointer state before the card goes up; the next
            // bare-match frame unblocks it.
            commander.InputBlocked = true;
            commander.ResetPointer();
            ShowOverlay(Overlay.Pause, RowResume);
        }

        private void ShowOverlay(Overlay next, int row)
        {
            overlay = next;
            // The card opens on this row, because its new MenuId differs from the last built and
            // so no remembered row is restored.
            nextMenuRow = row;
            pictureDirty = true;
            SyncWorldSound();
            RebuildScreen();
        }

        private void ResumeMatch()
        {
            overlay = Overlay.None;
            // Keys and pointer reset so the press that closed the card does not also act in the
            // match.
            keys.Reset();
            commander?.ResetPointer();
            pictureDirty = true;
            SyncWorldSound();
            // With no menu active, the rebuild empties the menu and forgets its id, so the next
            // card opens on its requested row.
            RebuildScreen();
        }

        private void Surrender()
        {
            KingsSimCommand command = KingsSimCommand.Make(SpaceRtsSimCommandKind.Surrender, HumanPlayer, null, 0);
            // Only an accepted surrender is marked and ticked at once, giving the sim the tick in
            // which it can end the match.
            if (sim.Issue(in command) == KingsCommandResult.Ok)
            {
                surrendered = true;
                TickOnce();
            }
            // Finished if that tick ended the match; otherwise, a refused command included, play
            // resumes.
            if (sim.MatchOver)
            {
                FinishMatch();
                return;
            }
            ResumeMatch();
        }

        // Builds the result, asks the launch options for the prize, tells the
        // host and shows the result sheet. Runs once per match.
        private void FinishMatch(bool rebuildNow = true)
        {
            // Guarded so the prize is asked for once per match, however many of Close, Pause,
            // HandleBack, StepSim, StepFinale and Surrender reach here.
            if (finalHandled || sim == null) return;
            finalHandled = true;
            // Ends any finale, so StepFinale no longer runs.
            finaleTime = -1f;
            commander.InputBlocked = true;

            KingsMatchResult result = BuildResult();
            lastResult = result;
            // Reset first so a throwing award leaves no line rather than a stale one.
            lastPrizeLine = null;
            try
            {
                lastPrizeLine = options.AwardPrize != null ? options.AwardPrize(result) : null;
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
            try
            {
                MatchFinished?.Invoke(result);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }

            // rebuildNow false leaves the labels to the next frame's pending rebuild.
            Show(Screen.Result, rebuildNow);
        }

        private void LeaveResult()
        {
            // The session is dropped only when the result is left; lastResult stays for the debug
            // reads.
            DropSession();
            Show(Screen.MainMenu);
        }

        private void DropSession()
        {
            // The renderer, blitter, last result and prize line are kept.
            sim = null;
            ai = null;
            simView = null;
            commander = null;
        }

        private void Show(Screen next, bool rebuildNow = true)
        {
            screen = next;
            // Every screen change clears the overlay and a held menu button.
            overlay = Overlay.None;
            menuButtonHeld = false;
            SyncWorldSound();
            screenTime = 0f;
            prizeRefreshTimer = 0f;
            pictureDirty = true;
            // Starting the timer full makes the first match frame draw without waiting an
            // interval.
            pictureTimer = PictureInterval;
            if (rebuildNow)
            {
                RebuildScreen();
                return;
            }
            rebuildPending = true;
        }

        // Throws away the labels of the last screen and builds the ones this
        // screen needs; the bare match has none.
        private void RebuildScreen()
        {
            rebuildPending = false;
            if (screenRoot == null) return;

            // Children are hidden at once because Destroy takes effect only at the end of the
            // frame.
            for (int i = screenRoot.childCount - 1; i >= 0; i--)
            {
                GameObject child = screenRoot.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            // The labels that held the prize are gone, so its caches reset, and the message line
            // is rewritten next frame.
            shownMessageSerial = -1;
            prizeLabel = null;
            prizeLabelText = null;

            if (MenuActive)
            {
                BuildFrontScreen();
                return;
            }
            // On the bare match the menu empties and its id is forgotten, so a later card does not
            // restore a stale row.
            menu.Clear();
            menuBuiltFor = -1;
        }

        // Reads a line from the host; a failing or empty provider gives null.
        private string SafeLine(Func<string> provider)
        {
            if (provider == null) return null;
            try
            {
                string line = provider();
                return string.IsNullOrEmpty(line) ? null : line;
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
                return null;
            }
        }

        // ---- cheats -------------------------------------------------------

        private void StartCheats()
        {
            // Made on the first match, with the unlock override if one is set, and reused for
            // later matches.
            if (cheats == null)
                cheats = new LicenceCheatSession(LicenceCheatTable.Kings, CheatsUnlockedOverride);
            cheats.BeginMatch();
            CloseCheatBar();
            // A cheat message from the previous match does not carry over.
            cheatMessageUntil = -1f;
            ApplyCheats();
        }

        private void EndCheats()
        {
            CloseCheatBar();
            cheats?.End();
        }

        private void CheatBarInput(ref KingsInputFrame frame)
        {
            // No session, no match or an ended match keeps the bar shut.
            if (cheats == null || sim == null || sim.MatchOver)
            {
                CloseCheatBar();
                return;
            }

            bool wasOpen = cheatBar.IsOpen;
            // Enter and this frame's typed text go to RouteCheatBar, which also strips the frame's
            // keys while the bar has them.
            LicenceCheat hit = RouteCheatBar(cheatBar, cheats, keys.WasPressed(KingsKeys.Enter),
                LicenceCheatTyping.TypedThisFrame(), ref frame);
            // The frame that opens the bar only clicks.
            if (!wasOpen && cheatBar.IsOpen)
            {
                sounds.UiClick();
                return;
            }
            // A bar that was open and is closed now is hidden; a hit other than None names the
            // cheat the code toggled.
            if (wasOpen && !cheatBar.IsOpen)
            {
                HideCheatBar();
                if (hit != LicenceCheat.None) CheatToggled(hit);
            }
        }

        // Enter opens the bar when cheats are unlocked, and while it is open the
        // typing goes to it and Enter submits it. An open bar takes the frame's
        // keys so they do not reach the match.
        public static LicenceCheat RouteCheatBar(LicenceCheatBar bar, LicenceCheatSession session,
            bool enter, string typed, ref KingsInputFrame frame)
        {
            LicenceCheat hit = LicenceCheat.None;
            if (!bar.IsOpen)
            {
                // A closed bar leaves the frame untouched unless Enter opens it, and locked or
                // absent cheats never open it.
                if (!enter || session == null || !session.Unlocked) return hit;
                bar.Open();
            }
            else if (enter)
            {
                hit = bar.Submit(session);
            }
            else
            {
                bar.Type(typed);
            }

            // From the opening frame on, letters, digits, scroll and the shift and control flags
            // are cleared so typing cannot also command the match.
            frame.Letters = 0;
            frame.Digits = 0;
            frame.ScrollX = 0;
            frame.ScrollY = 0;
            frame.Shift = false;
            frame.Ctrl = false;
            return hit;
        }

        private bool CloseCheatBar()
        {
            // Returns what cheatBar.Close reports; HandleBack treats true as the back key having
            // been used.
            bool closed = cheatBar.Close();
            HideCheatBar();
            return closed;
        }

        private void HideCheatBar()
        {
            if (cheatBarLabel != null && cheatBarLabel.enabled) cheatBarLabel.enabled = false;
            shownCheatBarLine = null;
        }

        private void UpdateCheatBar()
        {
            if (cheatBarLabel == null) return;
            // The bar shows only over the bare match; a card or another screen hides it without
            // closing it.
            if (!cheatBar.IsOpen || screen != Screen.Match || overlay != Overlay.None)
            {
                HideCheatBar();
                return;
            }

            // The flag flips every half second of unscaled time and is passed for the bar's blink.
            string line = cheatBar.Line(((int)(Time.unscaledTime * 2f) & 1) == 0);
            // Ordinal comparison, so the label is set only when the line actually changes.
            if (!string.Equals(line, shownCheatBarLine, StringComparison.Ordinal))
            {
                shownCheatBarLine = line;
                cheatBarLabel.text = line;
            }
            if (!cheatBarLabel.enabled) cheatBarLabel.enabled = true;
        }

        private void CheatToggled(LicenceCheat hit)
        {
            ApplyCheats();
            // The message reports the cheat's state after the toggle, on or off, and lasts 2.5 s
            // of unscaled time.
            cheatMessageText = Loc.Format(cheats.IsOn(hit) ? "licences.cheats.on" : "licences.cheats.off",
                Loc.Get(cheats.Codes.NameKey(hit)));
            cheatMessageUntil = Time.unscaledTime + 2.5f;
            sounds.UiClick();
        }

        private void ApplyCheats()
        {
            if (sim == null || cheats == null) return;
            // Each flag names the player it applies to, the human, or -1 for nobody.
            sim.CheatRevealPlayer = cheats.AOn ? HumanPlayer : -1;
            sim.CheatInstantPlayer = cheats.BOn ? HumanPlayer : -1;
        }

        // The cheat bar and a cheat's message take the message line while they last.
        private bool CheatMessageOverride()
        {
            // An open bar takes the message line, whose place it shares.
            if (cheatBar.IsOpen && messageLabel != null)
            {
                messageLabel.enabled = false;
                return true;
            }
            // No cheat message pending: the commander's message may use the line.
            if (cheatMessageUntil < 0f || messageLabel == null) return false;

            bool live = screen == Screen.Match && overlay == Overlay.None
                && Time.unscaledTime < cheatMessageUntil;
            if (!live)
            {
                // An expired message is cleared and the serial reset, so the commander's message
                // is written back over the cheat text.
                if (Time.unscaledTime >= cheatMessageUntil)
                {
                    cheatMessageUntil = -1f;
                    shownMessageSerial = -1;
                }
                // Still running but under a card or off the match, the message is hidden while its
                // timer runs on.
                messageLabel.enabled = false;
                return true;
            }

            messageLabel.text = cheatMessageText;
            messageLabel.enabled = true;
            return true;
        }

        private void BuildCheatBar(RectTransform parent)
        {
            cheatBarLabel = KingsUi.Label("KingsCheatBar", parent, bodyFont, 16f, KingsUi.Message,
                TextAlignmentOptions.Left, 8f, 324f, KingsUi.GridWidth - 16f, 18f, string.Empty);
            cheatBarLabel.enabled = false;
            LicenceTextShadow.Attach(cheatBarLabel, KingsUi.Black, 1f);
        }

        private void BuildCheatsPage()
        {
            PauseTitle(Loc.Get("licences.cheats.title"));
            float left = KingsFrontArt.PausePanelX + 12f;
            float width = 216f;
            // Two lines, one per cheat, 34 units apart, each with its code, name and state.
            for (int i = 0; i < 2; i++)
            {
                LicenceCheat cheat = i == 0 ? LicenceCheat.A : LicenceCheat.B;
                TextMeshProUGUI row = KingsUi.Label("CheatRow" + i, screenRoot, bodyFont, 14f, KingsUi.Ink,
                    TextAlignmentOptions.Top, left, 172f + i * 34f, width, 32f,
                    Loc.Format("licences.cheats.row", cheats.Codes.Code(cheat), Loc.Get(cheats.Codes.NameKey(cheat)),
                        Loc.Get(cheats.IsOn(cheat) ? "licences.cheats.state_on" : "licences.cheats.state_off")));
                row.textWrappingMode = TextWrappingModes.Normal;
            }

            TextMeshProUGUI hint = KingsUi.Label("CheatHint", screenRoot, bodyFont, 12f, KingsUi.InkDim,
                TextAlignmentOptions.Top, left, 242f, width, 34f, Loc.Get("licences.cheats.hint_rts"));
            hint.textWrappingMode = TextWrappingModes.Normal;

            // Back is drawn in the fourth row slot, below the text, yet it is the page's only menu
            // row, index 0.
            PauseRow(3, Loc.Get("licences.cheats.back"));
        }

        private void CheatsUsedLine()
        {
            // Shown on the result only when the session says the prize was halved.
            if (cheats == null || !cheats.ShowsPrizeHalved) return;
            KingsUi.Label("CheatsUsed", screenRoot, bodyFont, 12f, KingsUi.InkDim,
                TextAlignmentOptions.Center, 0f, 380f, KingsUi.GridWidth, 16f, Loc.Get("licences.cheats.prize_halved"));
        }

        // ---- notes: goal, hints, tooltips, descriptions ----------------------

        private void BuildNotes()
        {
            tooltipLabel = NoteLabel("KingsTooltip", 11f, TooltipW);
            goalLabel = NoteLabel("KingsGoal", 12f, GoalW);
            goalLabel.alignment = TextAlignmentOptions.Center;
            hintLabel = NoteLabel("KingsHint", 11f, HintW);

            // The description shares the research line's height in the info slot;
            // UpdateDescription gives way whenever a research line shows.
            descriptionLabel = KingsUi.Label("KingsSelectionInfo", stage, bodyFont, 10f, KingsUi.Text,
                TextAlignmentOptions.Center, KingsConsole.InfoSlotX + 2f, 394f, KingsConsole.InfoSlotW - 4f, 12f, string.Empty);
            descriptionLabel.fontSizeMin = 7f;
            descriptionLabel.enabled = false;
        }

        private TextMeshProUGUI NoteLabel(string name, float size, float width)
        {
            TextMeshProUGUI label = KingsUi.Label(name, stage, bodyFont, size, KingsUi.Ink,
                TextAlignmentOptions.TopLeft, 0f, 0f, width - 12f, 20f, string.Empty);
            // Auto sizing off, so the height Fit measures is the one drawn.
            label.enableAutoSizing = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.richText = true;
            label.enabled = false;
            return label;
        }

        private void InvalidateNotes()
        {
            // Makes every note's text and height be rebuilt next frame, after a language change or
            // a re-enable.
            tooltipKey = -1;
            goalTextH = hintTextH = tooltipTextH = 0f;
            shownHint = KingsHint.None;
            goalTextStale = true;
            shownDescriptionKey = null;
        }

        private void ResetNotes()
        {
            // Also brings the goal back and dismisses any hint, for a new match.
            hints.Dismiss();
            goalDismissed = false;
            InvalidateNotes();
        }

        private void UpdateNotes(float seconds)
        {
            // Notes are live only on the bare, running match with no finale.
            bool live = screen == Screen.Match && overlay == Overlay.None && commander != null
                && sim != null && finaleTime < 0f && !sim.MatchOver;
            // Hints are only given on the easiest setting.
            if (live && settings.Difficulty == SpaceRtsAiDifficulty.Easy) hints.Update(sim, HumanPlayer, seconds);

            UpdateGoal(live);
            UpdateHint(live);
            UpdateTooltip(live);
            UpdateDescription();
        }

        // The goal of the match, shown at its start until clicked away.
        private void UpdateGoal(bool live)
        {
            // Shown while live, not dismissed and within the first GoalSeconds of sim time.
            goalShown = live && !goalDismissed && sim.ElapsedSeconds < GoalSeconds;
            if (goalShown && goalTextStale)
            {
                goalTextStale = false;
                goalLabel.text = Loc.Get("kings.goal.line");
                goalTextH = 0f;
            }
            if (goalShown)
                goalRect = Fit(goalLabel, GoalW, (KingsUi.GridWidth - GoalW) * 0.5f, 22f, false, ref goalTextH);
            Show(goalLabel, goalShown);
        }

        private void UpdateHint(bool live)
        {
            KingsHint hint = live ? hints.Current : KingsHint.None;
            hintShown = hint != KingsHint.None;
            if (hintShown && hint != shownHint)
            {
                shownHint = hint;
                // Two lines: the hint, then the dismiss instruction in the dim colour.
                hintLabel.text = Loc.Get(HintKey(hint)) + "\n" + DimColour + Loc.Get("kings.hint.dismiss") + "</color>";
                hintTextH = 0f;
            }
            if (hintShown)
            {
                // The hint sits 4 units under the goal when the goal shows, else at the goal's own
                // top.
                float top = goalShown ? goalRect.yMax + 4f : 22f;
                hintRect = Fit(hintLabel, HintW, 8f, top, false, ref hintTextH);
            }
            Show(hintLabel, hintShown);
        }

        private void UpdateTooltip(bool live)
        {
            // A slot below 0 means no card under the pointer.
            int slot = live ? commander.TooltipSlot : -1;
            tooltipShown = slot >= 0;
            if (tooltipShown)
            {
                KingsCommandSlot card = commander.CardSlot(slot);
                SpaceRtsBuildingKind needs;
                KingsSlotBlock block = commander.SlotBlock(slot, out needs);
                bool building = commander.Mode == SpaceRtsCommanderMode.BuildMenu || commander.Mode == SpaceRtsCommanderMode.Place;

                // Everything the text depends on, packed, so it is rebuilt only on a change.
                int key = (int)card.Command << 24 | (int)card.Unit << 20 | (int)card.Building << 16
                    | (int)block << 12 | (int)needs << 8 | (building ? 128 : 0) | slot;
                if (key != tooltipKey)
                {
                    tooltipKey = key;
                    tooltipLabel.text = TooltipText(card, block, needs, building);
                    tooltipTextH = 0f;
                }

                // Right edge at BoardX + 138, bottom at 364; with fromBottom set, Fit grows the
                // box upward from there.
                float x = KingsConsole.BoardX + 138 - TooltipW;
                tooltipRect = Fit(tooltipLabel, TooltipW, x, 364f, true, ref tooltipTextH);
            }
            Show(tooltipLabel, tooltipShown);
        }

        // A line about the one thing selected, under its name, unless a research
        // line has the place.
        private void UpdateDescription()
        {
            string key = null;
            // Only with the name plate showing, no research line and exactly one object selected.
            if (nameLabel.enabled && !researchLabel.enabled && simView != null
                && simView.Scene.CollectSelection(nameSelection) == 1)
            {
                KingsSceneObject selected = nameSelection[0];
                key = selected.Type == KingsObjectType.Unit ? UnitInfoKey(selected.Unit)
                    : selected.Type == KingsObjectType.Building ? BuildingInfoKey(selected.Building) : null;
            }
            // The buffer is cleared so it holds no scene object between frames.
            nameSelection[0] = nameSelection[1] = null;

            if (key != null && key != shownDescriptionKey)
            {
                shownDescriptionKey = key;
                descriptionLabel.text = Loc.Get(key);
            }
            Show(descriptionLabel, key != null);
        }

        // Places a note's label in its box and returns the box, measuring the
        // text once per change.
        private static RectInt Fit(TextMeshProUGUI label, float width, float x, float y, bool fromBottom, ref float textH)
        {
            // Example: a measured height of 27.3 becomes textH 28 and a box 40 high; with
            // fromBottom and y 364 the box top is 324.
            float textW = width - 12f;
            if (textH <= 0f)
                textH = Mathf.Max(1f, Mathf.Ceil(label.GetPreferredValues(label.text, textW, 0f).y));

            int boxH = Mathf.CeilToInt(textH) + 12;
            int top = Mathf.RoundToInt(fromBottom ? y - boxH : y);
            int left = Mathf.RoundToInt(x);

            RectTransform rect = label.rectTransform;
            // Label inset by 6; y is negated because positions count down from the top of the
            // stage.
            var position = new Vector2(left + 6, -(top + 6));
            if (rect.anchoredPosition != position) rect.anchoredPosition = position;
            var size = new Vector2(textW, textH);
            if (rect.sizeDelta != size) rect.sizeDelta = size;

            // The returned box is what DrawNotes paints and NoteClick tests.
            return new RectInt(left, top, Mathf.RoundToInt(width), boxH);
        }

        private static void Show(TextMeshProUGUI label, bool show)
        {
            if (label.enabled != show) label.enabled = show;
        }

        private void DrawNotes()
        {
            // The boxes are drawn into the picture; their labels sit above it as text.
            if (goalShown) KingsConsole.DrawNote(blitter, goalRect.x, goalRect.y, goalRect.width, goalRect.height);
            if (hintShown) KingsConsole.DrawNote(blitter, hintRect.x, hintRect.y, hintRect.width, hintRect.height);
            if (tooltipShown) KingsConsole.DrawNote(blitter, tooltipRect.x, tooltipRect.y, tooltipRect.width, tooltipRect.height);
        }

        // A click on the hint dismisses it, a click on the goal closes it.
        private bool NoteClick(ref KingsInputFrame frame)
        {
            if (!frame.LeftDown || !frame.Inside) return false;

            var point = new Vector2Int(frame.X, frame.Y);
            // The hint is tested first, so where the two overlap the hint wins.
            if (hintShown && hintRect.Contains(point)) hints.Dismiss();
            else if (goalShown && goalRect.Contains(point)) goalDismissed = true;
            else return false;

            // Press and release are both cleared so the commander sees neither.
            frame.LeftDown = false;
            frame.LeftUp = false;
            sounds.UiClick();
            return true;
        }

        private string CancelPurposeKey()
        {
            int slot;
            // The first selected object decides: none, one not found, or a complete one means a
            // queue cancel; an unfinished one means cancelling a site.
            if (commander.SelectionCount <= 0 || !sim.TryGetSlot(commander.SelectionId(0), out slot)
                || sim.Entity(slot).Complete)
                return "kings.tip.cancel_queue";
            return "kings.tip.cancel_site";
        }

        private static string ReasonText(KingsSlotBlock block, SpaceRtsBuildingKind needs)
        {
            switch (block)
            {
                case KingsSlotBlock.NeedsBuilding: return Loc.Format("kings.tip.needs", Loc.Get(BuildingNameKey(needs)));
                case KingsSlotBlock.NeedsCoronation: return Loc.Get("kings.tip.needs_crown");
                case KingsSlotBlock.Gold: return Loc.Get("kings.msg.not_enough_gold");
                case KingsSlotBlock.Wood: return Loc.Get("kings.msg.not_enough_wood");
                case KingsSlotBlock.Done: return Loc.Get("kings.msg.already_researched");
                case KingsSlotBlock.UnderWay: return Loc.Get("kings.tip.under_way");
                case KingsSlotBlock.NoCargo: return Loc.Get("kings.tip.no_cargo");
                case KingsSlotBlock.NothingQueued: return Loc.Get("kings.tip.nothing_queued");
                // Any other block gives null, no reason line.
                default: return null;
            }
        }

        private static string CommandNameKey(KingsCommand command)
        {
            switch (command)
            {
                case KingsCommand.Gather: return "kings.cmd.harvest";
                case KingsCommand.ReturnCargo: return "kings.cmd.deliver";
                case KingsCommand.Repair: return "kings.cmd.fix";
                case KingsCommand.Build: return "kings.cmd.build";
                case KingsCommand.Attack: return "kings.cmd.attack";
                case KingsCommand.Move: return "kings.cmd.go";
                case KingsCommand.Stop: return "kings.cmd.stop";
                case KingsCommand.Rally: return "kings.cmd.rally";
                // Any other command, cancel included, takes the cancel name.
                default: return "kings.cmd.cancel";
            }
        }

        private static string CommandPurposeKey(KingsCommand command)
        {
            switch (command)
            {
                case KingsCommand.Gather: return "kings.tip.harvest";
                case KingsCommand.ReturnCargo: return "kings.tip.deliver";
                case KingsCommand.Repair: return "kings.tip.fix";
                case KingsCommand.Build: return "kings.tip.build";
                case KingsCommand.Attack: return "kings.tip.attack";
                case KingsCommand.Move: return "kings.tip.go";
                case KingsCommand.Stop: return "kings.tip.stop";
                case KingsCommand.Rally: return "kings.tip.rally";
                // Any other command takes the queue-cancel text.
                default: return "kings.tip.cancel_queue";
            }
        }

        private static string TrainPurposeKey(SpaceRtsUnitKind kind)
        {
            switch (kind)
            {
                case SpaceRtsUnitKind.Trooper: return "kings.tip.train_billman";
                case SpaceRtsUnitKind.Heavy: return "kings.tip.train_banneret";
                case SpaceRtsUnitKind.Skimmer: return "kings.tip.train_yewman";
                case SpaceRtsUnitKind.SiegeWalker: return "kings.tip.train_petrary";
                // Every other unit kind reads as the labourer.
                default: return "kings.tip.train_labourer";
            }
        }

        private static string PlacePurposeKey(SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.Barracks: return "kings.tip.place_muster_hall";
                case SpaceRtsBuildingKind.Factory: return "kings.tip.place_wrights_yard";
                case SpaceRtsBuildingKind.TechLab: return "kings.tip.place_sawpit";
                case SpaceRtsBuildingKind.Turret: return "kings.tip.place_beacon_tower";
                // Every other building reads as the cottage.
                default: return "kings.tip.place_cottage";
            }
        }

        private static string UnitInfoKey(SpaceRtsUnitKind kind)
        {
            switch (kind)
            {
                case SpaceRtsUnitKind.Trooper: return "kings.info.billman";
                case SpaceRtsUnitKind.Heavy: return "kings.info.banneret";
                case SpaceRtsUnitKind.Skimmer: return "kings.info.yewman";
                case SpaceRtsUnitKind.SiegeWalker: return "kings.info.petrary";
                // Every other unit kind takes the labourer's text.
                default: return "kings.info.labourer";
            }
        }

        private static string BuildingInfoKey(SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.Supply: return "kings.info.cottage";
                case SpaceRtsBuildingKind.Barracks: return "kings.info.muster_hall";
                case SpaceRtsBuildingKind.Factory: return "kings.info.wrights_yard";
                case SpaceRtsBuildingKind.TechLab: return "kings.info.sawpit";
                case SpaceRtsBuildingKind.Turret: return "kings.info.beacon_tower";
                // Any kind not listed, the keep included, takes the keep's text.
                default: return "kings.info.keep";
            }
        }

        private static string HintKey(KingsHint hint)
        {
            switch (hint)
            {
                case KingsHint.TimberForHall: return "kings.hint.hall";
                case KingsHint.FoesInSight: return "kings.hint.foes";
                case KingsHint.CottagesFull: return "kings.hint.cottages";
                // Any other hint reads as the idle one.
                default: return "kings.hint.idle";
            }
        }

        // ---- messages and the name plate ---------------------------------

        private void UpdateMessage()
        {
            if (CheatMessageOverride()) return;

            // The commander's message shows only over the bare match; its serial tells a new
            // message from the one already showing.
            bool shown = screen == Screen.Match && overlay == Overlay.None && commander != null && commander.HasMessage;
            if (shown && commander.MessageSerial != shownMessageSerial)
            {
                shownMessageSerial = commander.MessageSerial;
                // A crowning message takes the place of the command result's text.
                messageLabel.text = Loc.Get(commander.MessageIsCrowned
                    ? "kings.msg.crowned" : MessageKey(commander.MessageResult));
            }
            if (messageLabel.enabled != shown) messageLabel.enabled = shown;
        }

        private static string MessageKey(KingsCommandResult result)
        {
            switch (result)
            {
                case KingsCommandResult.NotEnoughCrystals: return "kings.msg.not_enough_gold";
                case KingsCommandResult.NotEnoughWood: return "kings.msg.not_enough_wood";
                case KingsCommandResult.SupplyCapped: return "kings.msg.supply_capped";
                case KingsCommandResult.Blocked: return "kings.msg.blocked";
                case KingsCommandResult.MissingRequirement: return "kings.msg.missing_requirement";
                case KingsCommandResult.QueueFull: return "kings.msg.queue_full";
                case KingsCommandResult.AlreadyResearched: return "kings.msg.already_researched";
                case KingsCommandResult.InvalidTarget: return "kings.msg.invalid_target";
                case KingsCommandResult.NotComplete: return "kings.msg.not_complete";
                case KingsCommandResult.NothingToDo: return "kings.msg.nothing_to_do";
                // Any other result falls to the general refusal.
                default: return "kings.msg.cannot";
            }
        }

        private void UpdateNamePlate()
        {
            string key = null;
            // Exactly one selected unit or building names itself; anything else hides the plate.
            if (screen == Screen.Match && overlay == Overlay.None && simView != null
                && simView.Scene.CollectSelection(nameSelection) == 1)
            {
                KingsSceneObject selected = nameSelection[0];
                key = selected.Type == KingsObjectType.Unit ? UnitNameKey(selected.Unit)
                    : selected.Type == KingsObjectType.Building ? BuildingNameKey(selected.Building) : null;
            }
            nameSelection[0] = nameSelection[1] = null;

            if (key != null && key != shownNameKey)
            {
                shownNameKey = key;
                nameLabel.text = Loc.Get(key);
            }
            if (nameLabel.enabled != (key != null)) nameLabel.enabled = key != null;
        }

        private static string UnitNameKey(SpaceRtsUnitKind kind)
        {
            switch (kind)
            {
                case SpaceRtsUnitKind.Trooper: return "kings.unit.billman";
                case SpaceRtsUnitKind.Heavy: return "kings.unit.banneret";
                case SpaceRtsUnitKind.Skimmer: return "kings.unit.yewman";
                case SpaceRtsUnitKind.SiegeWalker: return "kings.unit.petrary";
                default: return "kings.unit.labourer";
            }
        }

        private static string BuildingNameKey(SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.Supply: return "kings.building.cottage";
                case SpaceRtsBuildingKind.Barracks: return "kings.building.muster_hall";
                case SpaceRtsBuildingKind.Factory: return "kings.building.wrights_yard";
                case SpaceRtsBuildingKind.TechLab: return "kings.building.sawpit";
                case SpaceRtsBuildingKind.Turret: return "kings.building.beacon_tower";
                default: return "kings.building.keep";
            }
        }

        private static string ResearchNameKey(KingsProduct product)
        {
            switch (product)
            {
                case KingsProduct.UpgradeWeapons: return "kings.research.weapons";
                case KingsProduct.UpgradeArmour: return "kings.research.armour";
                // Any other research is the coronation.
                default: return "kings.research.coronation";
            }
        }

        // The research at the head of the one own building selected.
        private void UpdateResearchLine()
        {
            KingsProduct research = KingsProduct.None;
            int slot;
            // Shown only for one own building selected alone whose queue head is research; a unit
            // at the head shows nothing.
            if (screen == Screen.Match && overlay == Overlay.None && sim != null && commander != null
                && commander.SelectionCount == 1 && commander.SelectionIsOwn
                && sim.TryGetSlot(commander.SelectionId(0), out slot)
                && sim.Entity(slot).Class == SpaceRtsEntityClass.Building && sim.Entity(slot).QueueCount > 0)
            {
                KingsProduct head = sim.QueueAt(slot, 0);
                if (KingsSimStats.IsResearch(head)) research = head;
            }

            if (research != KingsProduct.None && research != shownResearch)
            {
                shownResearch = research;
                researchLabel.text = Loc.Format("kings.hud.researching", Loc.Get(ResearchNameKey(research)));
            }
            bool shown = research != KingsProduct.None;
            if (researchLabel.enabled != shown) researchLabel.enabled = shown;
        }

        // ---- menu pictures -----------------------------------------------

        // The prize line of the result: the host's live line when it gives one,
        // else the one the award returned.
        private string FinalPrizeText()
        {
            // With a provider set, its answer is used even when empty or failing, which gives null
            // rather than the award's line.
            if (options.FinalPrizeLine == null) return lastPrizeLine;
            return SafeLine(options.FinalPrizeLine);
        }

        // Brings the prize line up to date while Setup or the result shows.
        // Throttled, and only a real change touches the label.
        private void RefreshPrizeLine(float seconds)
        {
            prizeRefreshTimer += seconds;
            if (prizeRefreshTimer < PrizeRefreshSeconds) return;
            prizeRefreshTimer = 0f;

            // Setup asks for the pre-match line, the result for the final one.
            string line = screen == Screen.Setup ? SafeLine(options.PreMatchPrizeLine) : FinalPrizeText();
            // Null and empty count as the same, so a line that stays absent does nothing.
            if (line == prizeLabelText || (string.IsNullOrEmpty(line) && string.IsNullOrEmpty(prizeLabelText))) return;
            // A line that appears or disappears needs the screen built again.
            if (prizeLabel != null && !string.IsNullOrEmpty(line))
            {
                // A standing label takes the new text in place; a line appearing or vanishing goes
                // through RebuildScreen, which keeps the selected row since the menu id is
                // unchanged.
                prizeLabel.text = line;
                prizeLabelText = line;
            }
            else RebuildScreen();
        }

        private void PrizeLabel(string line, float x, float y, float width, Color32 colour)
        {
            // An empty line makes no label and leaves prizeLabel null, so a line arriving later
            // forces a rebuild.
            if (string.IsNullOrEmpty(line)) return;
            prizeLabel = KingsUi.Label("PrizeLine", screenRoot, bodyFont, 16f, colour,
                TextAlignmentOptions.Center, x, y, width, 20f, line);
            prizeLabelText = line;
        }

        // ---- screen pictures ----------------------------------------------

        private void BuildFrontScreen()
        {
            // Read before Clear below empties the menu.
            int rememberedRow = menu.Selected;
            // Only a rebuild for the same screen and overlay restores that row.
            bool restoreRow = menuBuiltFor == MenuId;
            menuBuiltFor = MenuId;
            menu.Clear();
            // Only the title makes a prompt; elsewhere it stays null and the blink code does
            // nothing.
            promptLabel = null;
            int defaultRow = 0;

            switch (screen)
            {
                case Screen.Boot:
                    Centred("BootPublisher", titleFont, 26f, KingsUi.Text, 262f, 32f, Loc.Get("kings.boot.publisher"));
                    Centred("BootPresents", bodyFont, 16f, KingsUi.TextDim, 298f, 20f, Loc.Get("kings.boot.presents"));
                    Centred("BootEngine", bodyFont, 12f, KingsUi.TextDim, 446f, 16f, Loc.Get("kings.boot.engine"));
                    break;

                case Screen.Title:
                    KingsUi.Label("TitleSubtitle", screenRoot, bodyFont, 14f, KingsUi.Text,
                        TextAlignmentOptions.Center, KingsFrontArt.TitleColumnX + 6f,
                        38f,
                        228f, 18f, Loc.Get("kings.title.subtitle"));
                    if (options.Shareware)
                    {
                        KingsUi.Label("TitleShareware", screenRoot, bodyFont, 14f, KingsUi.Message,
                            TextAlignmentOptions.Center, KingsFrontArt.TitleColumnX + 6f, 64f, 228f, 18f,
                            Loc.Get("kings.title.shareware"));
                    }

                    // The prompt blinks; UpdateFrontScreen drives it.
                    promptLabel = KingsUi.Label("TitlePrompt", screenRoot, bodyFont, 18f, KingsUi.Text,
                        TextAlignmentOptions.Center, KingsFrontArt.PromptX + 6f, 415f, 228f, 22f,
                        Loc.Get("kings.title.press_enter"));

                    CopyrightLabel();
                    break;

                case Screen.MainMenu:
                    string[] mainKeys = { "kings.menu.skirmish", "kings.menu.controls", "kings.menu.quit" };
                    for (int i = 0; i < MainRowCount; i++)
                    {
                        // Rows at 216, 256 and 296, each 30 high.
                        int rowTop = 216 + i * 40;
                        menu.Add(KingsFrontArt.MenuRowX, rowTop, 208, 30, false, true);
                        RowLabel("MenuRow" + i, KingsFrontArt.MenuRowX, rowTop, 208f, 30f,
                            TextAlignmentOptions.Center, KingsUi.Ink, Loc.Get(mainKeys[i]));
                    }

                    SubtitleLabel();
                    CopyrightLabel();
                    break;

                case Screen.Controls:
                    BuildControls();
                    break;

                case Screen.Setup:
                    BuildSetup();
                    // Setup opens on Start.
                    defaultRow = 1;
                    break;

                case Screen.Result:
                    BuildResultScreen();
                    break;

                case Screen.Match:
                    if (overlay == Overlay.PauseControls)
                        BuildControls();
                    else if (overlay == Overlay.SurrenderConfirm)
                    {
                        BuildSurrenderConfirm();
                        defaultRow = ConfirmNo;
                    }
                    else if (overlay == Overlay.Cheats) BuildCheatsPage();
                    else BuildPauseMenu();
                    break;
            }

            // A rebuild of the same menu keeps its row; a new one lands on the
            // row asked for, or on its own default.
            if (!restoreRow || !menu.Select(rememberedRow))
            {
                menu.Selected = 0;
                // A requested row wins over the screen's default; Selected is set to 0 first as
                // the fall-back.
                menu.Select(nextMenuRow >= 0 ? nextMenuRow : defaultRow);
            }
            nextMenuRow = -1;

            // The labels changed, so the picture is owed a redraw too.
            pictureDirty = true;
        }

        private void BuildControls()
        {
            float left = KingsFrontArt.ControlsPanelX + 20f;
            KingsUi.Label("ControlsTitle", screenRoot, titleFont, 22f, KingsUi.Ink,
                TextAlignmentOptions.Center, left, 64f, 488f, 26f,
                Loc.Get("kings.controls.title"));

            // Lines at 104 + 22i, the eleventh at 324; Back at 412 is the only menu row.
            for (int i = 0; i < ControlsLineKeys.Length; i++)
            {
                KingsUi.Label("ControlsLine" + i, screenRoot, bodyFont, 14f, KingsUi.Ink,
                    TextAlignmentOptions.Left, left, 104 + i * 22, 488f, 20f,
                    Loc.Get(ControlsLineKeys[i]));
            }

            menu.Add(KingsFrontArt.ControlsBackX, 412, 128, 28, false, true);
            RowLabel("ControlsBack", KingsFrontArt.ControlsBackX, 412f, 128f, 28f,
                TextAlignmentOptions.Center, KingsUi.Ink, Loc.Get("kings.menu.back"));
        }

        private void BuildSetup()
        {
            float left = KingsFrontArt.SetupPanelX + 16f;
            KingsUi.Label("SetupTitle", screenRoot, titleFont, 24f, KingsUi.Ink,
                TextAlignmentOptions.Center, left, 54f, 568f, 28f,
                Loc.Get("kings.setup.title"));

            // The map and the two kingdoms are fixed, so they are shown above the
            // rows the player can work rather than as rows of their own.
            int setupRowX = KingsFrontArt.SetupRowX;
            KingsUi.Label("SetupMapLine", screenRoot, bodyFont, 16f, KingsUi.Ink, TextAlignmentOptions.Left,
                setupRowX + 4f, 104f, 332f, 22f, Loc.Format("kings.setup.map_line", MapName()));
            KingsUi.Label("SetupVersus", screenRoot, bodyFont, 16f, KingsUi.Ink, TextAlignmentOptions.Left,
                setupRowX + 4f, 132f, 332f, 22f,
                Loc.Format("kings.setup.versus", KingdomName(KingsFaction.Vessmark), KingdomName(KingsFaction.Harrowmoor)));

            int difficultyRowTop = KingsFrontArt.SetupRowTop(0);
            // Rows are added in order, so their menu indices are 0 difficulty, 1 start and 2 back,
            // as ActivateRow and ChangeSetupValue expect.
            menu.Add(setupRowX, difficultyRowTop, 340, 28, true, true);
            RowLabel("SetupLabel", setupRowX + 8, difficultyRowTop,
                132f, 28f, TextAlignmentOptions.Left, KingsUi.InkDim, Loc.Get("kings.setup.difficulty"));
            // A locked choice still reads, in a dimmer colour, so the player sees what the
            // match would be.
            string difficultyValue = DifficultyLocked
                ? Loc.Format("kings.setup.locked_value", DifficultyName(setupDifficulty))
                : Loc.Format("kings.menu.value_arrows", DifficultyName(setupDifficulty));
            RowLabel("SetupValue", setupRowX + 132, difficultyRowTop,
                184f, 28f, TextAlignmentOptions.Center, DifficultyLocked ? KingsUi.InkDim : KingsUi.Ink, difficultyValue);

            TextMeshProUGUI difficultyNote = KingsUi.Label("SetupDifficultyNote", screenRoot,
                bodyFont, 13f, KingsUi.Ink, TextAlignmentOptions.TopLeft,
                setupRowX + 4f, difficultyRowTop + 28 + 4f, 332f, 34f,
                Loc.Get(DifficultyNoteKey(setupDifficulty)));
            difficultyNote.textWrappingMode = TextWrappingModes.Normal;

            // The traits start below the note: row top, plus 28 for the row, 8 of gap and 34 for
            // the note.
            float traitsTop = difficultyRowTop + 28 + 8f + 34f;
            KingsUi.Label("SetupTraitYou", screenRoot,
                bodyFont, 13f, KingsUi.InkDim, TextAlignmentOptions.Left,
                setupRowX + 4f, traitsTop, 332f, 20f,
                Loc.Format(TraitKey(KingsFaction.Vessmark), KingdomName(KingsFaction.Vessmark)));
            KingsUi.Label("SetupTraitCpu", screenRoot,
                bodyFont, 13f, KingsUi.InkDim, TextAlignmentOptions.Left,
                setupRowX + 4f, traitsTop + 20f, 332f, 20f,
                Loc.Format(TraitKey(KingsFaction.Harrowmoor), KingdomName(KingsFaction.Harrowmoor)));

            int startRowTop = KingsFrontArt.SetupRowTop(1);
            // Start's state and colour follow SetupAllowed.
            menu.Add(setupRowX, startRowTop, 340, 28, false, SetupAllowed);
            RowLabel("SetupStart", setupRowX, startRowTop, 340f, 28f,
                TextAlignmentOptions.Center, SetupAllowed ? KingsUi.Ink : KingsUi.InkDim, Loc.Get("kings.setup.start"));

            int backRowTop = KingsFrontArt.SetupRowTop(2);
            menu.Add(setupRowX, backRowTop, 340, 28, false, true);
            RowLabel("SetupBack", setupRowX, backRowTop, 340f, 28f,
                TextAlignmentOptions.Center, KingsUi.Ink, Loc.Get("kings.menu.back"));

            if (options.Shareware)
            {
                KingsUi.Label("SetupLockedNote", screenRoot, bodyFont, 13f, KingsUi.InkAccent, TextAlignmentOptions.Center,
                    setupRowX, 384f, 340f, 18f, Loc.Get("kings.setup.locked_note"));
            }

            float previewLeft = KingsFrontArt.PreviewX + 18f;
            KingsUi.Label("SetupLegendYou", screenRoot, bodyFont, 14f, KingsUi.Ink,
                TextAlignmentOptions.Left, previewLeft, 309f, 174f, 20f, KingdomName(KingsFaction.Vessmark));
            KingsUi.Label("SetupLegendCpu", screenRoot, bodyFont, 14f, KingsUi.Ink,
                TextAlignmentOptions.Left, previewLeft, 333f, 174f, 20f, KingdomName(KingsFaction.Harrowmoor));

            // Read once here; RefreshPrizeLine keeps it current afterwards.
            PrizeLabel(SafeLine(options.PreMatchPrizeLine), 0f, 434f, KingsUi.GridWidth, KingsUi.Message);
        }

        private void BuildPauseMenu()
        {
            PauseTitle(Loc.Get("kings.pause.title"));

            // Decided on each build, so a session unlocked mid-match lists its row the next time
            // the card opens.
            cheatsListed = cheats != null && cheats.Unlocked;
            string[] keys = cheatsListed
                ? new[] { "kings.pause.resume", "kings.menu.controls", "licences.cheats.menu", "kings.pause.surrender" }
                : new[] { "kings.pause.resume", "kings.menu.controls", "kings.pause.surrender" };
            // The key list matches cheatsListed, so keys[i] exists for each of PauseRows.
            for (int i = 0; i < PauseRows; i++) PauseRow(i, Loc.Get(keys[i]));

            // The goal of the match, under the rows.
            TextMeshProUGUI goal = KingsUi.Label("PauseGoal", screenRoot, bodyFont, 12f, KingsUi.InkDim,
                TextAlignmentOptions.Top, KingsFrontArt.PausePanelX + 12f, 172 + PauseRows * 36 + 2f, 216f, 48f,
                Loc.Get("kings.goal.line"));
            // The goal text sits just below the last row, at 172 + 3 * 36 + 2 = 282 for three
            // rows, and wraps within 216 units.
            goal.textWrappingMode = TextWrappingModes.Normal;
        }

        // "Surrender?" with Yes and No, rather than surrendering on one press.
        private void BuildSurrenderConfirm()
        {
            PauseTitle(Loc.Get("kings.pause.confirm"));
            PauseRow(ConfirmYes, Loc.Get("kings.pause.confirm_yes"));
            PauseRow(ConfirmNo, Loc.Get("kings.pause.confirm_no"));
            KingsUi.Label("ConfirmNote", screenRoot, bodyFont, 12f, KingsUi.InkDim, TextAlignmentOptions.Center,
                KingsFrontArt.PausePanelX + 8f, 250f, 224f, 18f, Loc.Get("kings.pause.confirm_note"));
        }

        private void PauseTitle(string text)
        {
            KingsUi.Label("PauseTitle", screenRoot, titleFont, 20f, KingsUi.Ink,
                TextAlignmentOptions.Center, KingsFrontArt.PausePanelX + 8f, 140f, 224f, 26f, text);
        }

        // One row of the little pause card.
        private void PauseRow(int index, string text)
        {
            // Rows 36 apart from 172; the index sets only the position, while the menu numbers
            // rows in the order they are added.
            int y = 172 + index * 36;
            menu.Add(KingsFrontArt.PauseRowX, y, 200, 28, false, true);
            RowLabel("PauseRow" + index, KingsFrontArt.PauseRowX, y, 200f, 28f,
                TextAlignmentOptions.Center, KingsUi.Ink, text);
        }

        private void BuildResultScreen()
        {
            KingsMatchResult r = lastResult;
            // No result reads as a draw; a surrender shows as such only when the human did not
            // win.
            string title =
                r == null || r.Draw ? "kings.result.draw" :
                r.HumanWon ? "kings.result.victory" : r.Surrendered ? "kings.result.surrendered" : "kings.result.defeat";

            Centred("ResultTitle", titleFont, 30f, KingsUi.Text, 24f, 36f, Loc.Get(title));

            float leftX = KingsFrontArt.ResultSheetX + 16f;
            KingsUi.Label("ResultTime", screenRoot, bodyFont, 16f, KingsUi.InkDim,
                TextAlignmentOptions.Left, leftX, 104f, KingsFrontArt.ResultYouX - leftX - 8f, 22f,
                Loc.Format("kings.result.time", Clock(r != null ? r.ClockSeconds : 0)));

            // Two of the same kingdom are told apart as you and the opponent.
            bool mirror = r != null && r.Players.Length > 1 && r.Players[0].Faction == r.Players[1].Faction;
            // A winner index outside the players array, a negative one included, reads as no
            // winner.
            string winner =
                r != null && r.Winner >= 0 && r.Winner < r.Players.Length
                    ? Loc.Format("kings.result.winner", mirror
                        ? Loc.Get(r.Winner == r.HumanPlayer ? "kings.result.you" : "kings.result.opponent")
                        : KingdomName(r.Players[r.Winner].Faction))
                    : Loc.Get("kings.result.no_winner");
            KingsUi.Label("ResultWinner", screenRoot, bodyFont, 16f, KingsUi.Ink,
                TextAlignmentOptions.Center, leftX, 360f, 548f, 22f, winner);

            // the two columns' heads
            KingsUi.Label("ResultYou", screenRoot, bodyFont, 14f, KingsUi.InkDim,
                TextAlignmentOptions.Center, KingsFrontArt.ResultYouX, 106f, 76f, 20f, Loc.Get("kings.result.you"));
            KingsUi.Label("ResultOpponent", screenRoot, bodyFont, 14f, KingsUi.InkDim,
                TextAlignmentOptions.Center, KingsFrontArt.ResultOpponentX, 106f, 76f, 20f, Loc.Get("kings.result.opponent"));

            if (r != null)
            {
                // The human index is clamped into the array; the opponent is index 1 when the
                // human is 0, else index 0.
                KingsPlayerResult human = r.Players[Mathf.Clamp(r.HumanPlayer, 0, r.Players.Length - 1)];
                KingsPlayerResult cpu = r.Players[r.HumanPlayer == 0 ? 1 : 0];
                float statColumnW = KingsFrontArt.ResultYouX - leftX - 8f;

                // Seven stats down the sheet (StatKeys)
                for (int i = 0; i < StatKeys.Length; i++)
                {
                    // Rows at 141, 171 and on to 321: 140 + 30i + 1.
                    float y = 140 + i * 30 + 1f;
                    KingsUi.Label("Stat" + i, screenRoot, bodyFont, 16f, KingsUi.Ink,
                        TextAlignmentOptions.Left, leftX + 4f, y, statColumnW, 20f, Loc.Get(StatKeys[i]));
                    KingsUi.Label("StatYou" + i, screenRoot, bodyFont, 16f, KingsUi.Ink,
                        TextAlignmentOptions.Center, KingsFrontArt.ResultYouX, y, 76f, 20f,
                        RegionalFormat.FormatInteger(Stat(in human, i), true));
                    KingsUi.Label("StatOpponent" + i, screenRoot, bodyFont, 16f, KingsUi.Ink,
                        TextAlignmentOptions.Center, KingsFrontArt.ResultOpponentX, y, 76f, 20f,
                        RegionalFormat.FormatInteger(Stat(in cpu, i), true));
                }
            }

            // The prize line goes at 404, with the halved-prize note at 380 above it when cheats
            // were used.
            PrizeLabel(FinalPrizeText(), 0f, 404f, KingsUi.GridWidth, KingsUi.Message);
            CheatsUsedLine();

            ContinueRow();
        }

        private static string Clock(int seconds)
        {
            seconds = Math.Max(0, seconds);
            // Example: 125 seconds reads 2:05; a negative count reads 0:00.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", seconds / 60, seconds % 60);
        }

        // The player's side of the sheet, in the rows' order.
        private static int Stat(in KingsPlayerResult p, int index)
        {
            switch (index)
            {
                case 0: return p.UnitsBuilt;
                case 1: return p.UnitsLost;
                case 2: return p.BuildingsBuilt;
                case 3: return p.BuildingsLost;
                case 4: return p.UnitsKilled;
                case 5: return p.CrystalsMined;
                // Index 6 and anything past it read the wood mined.
                default: return p.WoodMined;
            }
        }

        private void ContinueRow()
        {
            // The result's only menu row; any activation leaves the result.
            menu.Add(KingsFrontArt.ContinueX, 432, 128, 28, false, true);
            RowLabel("Continue", KingsFrontArt.ContinueX, 432f, 128f, 28f,
                TextAlignmentOptions.Center, KingsUi.Ink, Loc.Get("kings.result.continue"));
        }

        // ---- label helpers -------------------------------------------

        private void SubtitleLabel()
        {
            KingsUi.Label("TitleSubtitle", screenRoot, bodyFont, 14f, KingsUi.Text,
                TextAlignmentOptions.Center, 28f, KingsFrontArt.SubtitleY + 2f, KingsFrontArt.LogoPlateW - 12f, 18f,
                Loc.Get("kings.title.subtitle"));
        }

        private void CopyrightLabel()
        {
            Centred("TitleCopyright", bodyFont, 12f, KingsUi.TextDim, 454f, 18f, Loc.Get("kings.title.copyright"));
            KingsUi.Label("TitleVersion", screenRoot, bodyFont, 12f, KingsUi.TextDim, TextAlignmentOptions.Right,
                0f, 454f, KingsUi.GridWidth - 8f, 18f, Loc.Get("kings.title.version"));
        }

        private TextMeshProUGUI Centred(string name, TMP_FontAsset font, float size, Color32 colour, float y, float height, string text)
        {
            return KingsUi.Label(name, screenRoot, font, size, colour,
                TextAlignmentOptions.Center, 0f, y, KingsUi.GridWidth, height, text);
        }

        // One row's caption, inset inside its row.
        private void RowLabel(string name, float x, float y, float width, float height, TextAlignmentOptions alignment, Color32 colour, string text)
        {
            // The caption is inset 12 units left and right and 3 top and bottom inside the row's
            // box.
            KingsUi.Label(name, screenRoot, bodyFont, 16f, colour, alignment,
                x + 12f, y + 3f, width - 24f, height - 6f, text);
        }

        /// <summary>
        /// Any faction other than Harrowmoor is named Vessmark.
        /// </summary>
        private static string KingdomName(KingsFaction faction)
            => Loc.Get(faction == KingsFaction.Harrowmoor ? "kings.kingdom.harrowmoor" : "kings.kingdom.vessmark");
        private static string TraitKey(KingsFaction faction)
            => faction == KingsFaction.Harrowmoor ? "kings.setup.trait_harrowmoor" : "kings.setup.trait_vessmark";

        // The one map Setup offers.
        private static string MapName() => Loc.Get("kings.map.rimewater");
        /// <summary>
        /// 0 is easy, 2 hard, anything else normal.
        /// </summary>
        private static string DifficultyNoteKey(int difficulty)
            => difficulty == 0 ? "kings.setup.note_easy" : difficulty == 2 ? "kings.setup.note_hard" : "kings.setup.note_normal";
        private static string DifficultyName(int difficulty)
            => difficulty == 0 ? Loc.Get("kings.difficulty.easy") : difficulty == 2 ? Loc.Get("kings.difficulty.hard") : Loc.Get("kings.difficulty.normal");

        // ---- the picture -------------------------------------------------

        // Which look the result sheet gives the outcome: won, lost or drawn.
        private int ResultKind()
            => lastResult == null || lastResult.Draw ? 2 : lastResult.HumanWon ? 0 : 1;

        // The match picture: drawn at a fixed rate while the match runs, and
        // dimmed under the card that is over it.
        private void UpdatePicture(float seconds)
        {
            if (screen != Screen.Match)
            {
                UpdateFrontPicture();
                return;
            }
            if (simView == null || frameTexture == null) return;

            pictureTimer += seconds;
            bool live = screen == Screen.Match && overlay == Overlay.None;
            // Live, the picture waits for a full interval; under a card, only for something to
            // change.
            if (live ? pictureTimer < PictureInterval : !pictureDirty) return;
            // The remainder is kept so the rate holds on average: 0.04 s after a 0.0333 s interval
            // carries 0.0067 s into the next.
            pictureTimer %= PictureInterval;
            pictureDirty = false;

            // How far between the last tick and the next, in 256ths.
            int subTicks = sim.MatchOver || !live
                ? 256
                : Mathf.Clamp((int)(accumulator / TickSeconds * 256f), 0, 256);
            // Example: 0.025 s banked is half a tick, 128; an ended match or a card shows the last
            // tick whole, 256.
            simView.Update(subTicks);
            // The commander updates the scene before it renders and draws its overlay over the
            // result.
            commander.ApplyToScene();
            sceneRenderer.Render(simView.Scene, blitter);
            commander.DrawOverlay(blitter, simView.Scene.Tick);

            if (live && menuButtonHeld) KingsConsole.DrawMenuButton(blitter, true);
            if (live) DrawNotes();
            if (live && (keys.HasDevicePointer || keys.HasScriptPointer)) commander.DrawCursor(blitter);
            if (!live)
            {
                // Under a card the whole match is darkened and the card drawn over it.
                blitter.DarkenRect(0, 0, KingsBlitter.Width, 480);
                DrawOverlayPicture();
            }

            // Converted with a vertical flip, then uploaded without mipmaps.
            blitter.ToColor32(uploadBuffer, simView.Scene.Tick, true);
            frameTexture.SetPixels32(uploadBuffer);
            frameTexture.Apply(updateMipmaps: false);
        }

        // The picture for whichever screen is showing, rebuilt only when something on it has changed.
        private void UpdateFrontPicture()
        {
            if (!pictureDirty || frameTexture == null) return;
            pictureDirty = false;

            // Front screens can draw before any match has made a blitter.
            blitter = blitter ?? new KingsBlitter();
            switch (screen)
            {
                case Screen.Boot:
                    KingsFrontArt.DrawBoot(blitter);
                    break;
                case Screen.Title:
                    KingsFrontArt.DrawTitle(blitter, options.Shareware);
                    break;
                case Screen.MainMenu:
                    // The selected row is passed for the highlight, which is why a menu move marks
                    // the picture dirty.
                    KingsFrontArt.DrawMainMenu(blitter, MainRowCount, menu.Selected);
                    break;
                case Screen.Controls:
                    KingsFrontArt.DrawControls(blitter);
                    break;
                case Screen.Setup:
                    KingsFrontArt.DrawSetup(blitter, menu.Selected, SetupMapIndex, DifficultyLocked, SetupAllowed);
                    break;
                case Screen.Result:
                    KingsFrontArt.DrawResult(blitter, ResultKind(), menu.Selected == 0);
                    break;
            }

            // The title screen has a palette of its own.
            if (screen == Screen.Title)
                blitter.ToColor32(uploadBuffer, KingsFrontArt.TitlePalette(), flipVertical: true);
            else
                blitter.ToColor32(uploadBuffer, 0, flipVertical: true);
            frameTexture.SetPixels32(uploadBuffer);
            frameTexture.Apply(updateMipmaps: false);
        }

        // The card over the dimmed match.
        private void DrawOverlayPicture()
        {
            switch (overlay)
            {
                default: break;
                // The surrender question reuses the pause card's art with two rows.
                case Overlay.Pause: KingsFrontArt.DrawPauseMenu(blitter, PauseRows, menu.Selected); break;
                case Overlay.SurrenderConfirm: KingsFrontArt.DrawPauseMenu(blitter, ConfirmRowCount, menu.Selected); break;
                case Overlay.PauseControls: KingsFrontArt.DrawControlsPanel(blitter); break;
                case Overlay.Cheats: KingsFrontArt.DrawCheatsPage(blitter, menu.Selected == 0); break;
            }
        }

        // ---- debug access -------------------------------------------------

        // Nonzero pins the match seed, for a check.
        internal int DebugSeed { get; set; }
        // Ticks per frame multiplied, for a check to run a long match quickly.
        internal int DebugStepMultiplier { get; set; } = 1;
        internal KingsKeys DebugKeys => keys;
        internal KingsCommander DebugCommander => commander;
        internal KingsSim DebugSim => sim;
        internal KingsAi DebugAi => ai;
        internal KingsMatchResult DebugLastResult => lastResult;
        internal string DebugPrizeLine => lastPrizeLine;
        /// <summary>
        /// -1 with no match.
        /// </summary>
        internal int DebugTick => sim == null ? -1 : sim.CurrentTick;
        internal int DebugSelectionCount => commander == null ? 0 : commander.SelectionCount;
        internal int DebugCameraX => simView == null ? 0 : simView.Scene.CameraX;
        internal int DebugCameraY => simView == null ? 0 : simView.Scene.CameraY;
        internal string DebugLastCommand => commander == null ? string.Empty
            : commander.LastCommandKind + "/" + commander.LastCommandResult + "#" + commander.CommandSerial;
        internal bool DebugMessageVisible => messageLabel != null && messageLabel.enabled;

        internal string DebugSelectionName
            => nameLabel != null && nameLabel.enabled ? nameLabel.text : null;

        internal string DebugMenuButtonText
            => menuButtonLabel != null && menuButtonLabel.enabled ? menuButtonLabel.text : null;

        internal bool DebugMenuButtonHeld => menuButtonHeld;
        internal KingsSoundBoard DebugSoundBoard => soundBoard;

        internal string DebugTooltipText
            => tooltipLabel != null && tooltipLabel.enabled ? tooltipLabel.text : null;

        internal string DebugGoalText
            => goalLabel != null && goalLabel.enabled ? goalLabel.text : null;

        internal KingsHint DebugHint => hints.Current;

        /// <summary>
        /// -1 when no menu is up or it is empty.
        /// </summary>
        internal int DebugMenuRow => !MenuActive || menu.Count <= 0 ? -1 : menu.Selected;
        internal int DebugMenuRowCount => MenuActive ? menu.Count : 0;

        /// <summary>
        /// Selects a row directly and marks the picture owed; false when no menu is up or the row
        /// is refused.
        /// </summary>
        internal bool DebugSelectMenuRow(int row)
        {
            if (!MenuActive || !menu.Select(row)) return false;
            pictureDirty = true;
            return true;
        }

        /// <summary>
        /// The fixed kingdom, Setup's map id, the difficulty and whether Start is locked, joined
        /// with slashes.
        /// </summary>
        internal string DebugSetup
            => KingsFaction.Vessmark + "/" + KingsMaps.IdOf(SetupMapIndex) + "/"
               + (SpaceRtsAiDifficulty)setupDifficulty + "/" + !SetupAllowed;

        internal KingsSkirmishSettings DebugSettings => settings;

        /// <summary>
        /// Over the match, the overlay's name stands in for the screen's.
        /// </summary>
        internal string DebugScreenName
            => screen != Screen.Match || overlay == Overlay.None ? screen.ToString() : overlay.ToString();

        /// <summary>
        /// Sim time during a match, the last result's clock after one, else -1.
        /// </summary>
        internal int DebugElapsedSeconds
            => sim != null ? sim.ElapsedSeconds : lastResult != null ? lastResult.ClockSeconds : -1;

        /// <summary>
        /// A null hook falls back to silence; a running commander is switched to the new hook too.
        /// </summary>
        internal void DebugSetSoundHook(IKingsSoundHook hook)
        {
            sounds = hook ?? KingsSilentSounds.Instance;
            commander?.SetSoundHook(sounds);
        }

        // Ticks one game tick and finishes the match if that is what it finished, the
        // way the frame loop does, for a check too long to sit through in real time.
        private bool DebugTickToEnd()
        {
            // Unlike StepSim, this skips the finale and finishes at once.
            TickOnce();
            if (!sim.MatchOver) return false;
            FinishMatch();
            return true;
        }
    }
}
