using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// A retro basketball game window, built in code under its parent and shown above
    /// its siblings. It rebuilds its screen when the language changes and pauses when
    /// the host pauses it.
    ///
    /// The game is drawn into a software framebuffer 240 pixels high whose width follows
    /// the window's aspect. Each frame it is uploaded into a RawImage on a centred stage
    /// that is scaled uniformly to cover the whole area. Menus and dialogs are UI elements
    /// laid over the picture.
    /// </summary>
    public sealed partial class Dunk98GameView : MonoBehaviour, ILicenceGame
    {
        #region Cheats (play aids, Pause menu only)

        /// <summary>How long a confirmed code's line stays on screen.</summary>
        private const float CheatLineSeconds = 2.5f;

        /// <summary>Injection seam for the cheat session's unlocked decision, so a test
        /// exercises the real keyboard path. Null in play.</summary>
        internal Func<bool> CheatsUnlockedOverride;

        /// <summary>
        /// Created on the first match and kept until the game closes; later matches call BeginMatch
        /// on this same session instead of building a new one.
        /// </summary>
        private LicenceCheatSession cheats;

        /// <summary>The matcher's entry point, bound once instead of allocating a
        /// delegate every frame the match screen feeds its keys.</summary>
        private Func<char, LicenceCheat> typeCheat;
        /// <summary>
        /// Built hidden with the match screen; UpdateCheatLine alone decides when it shows.
        /// </summary>
        private GameObject cheatLineRoot;
        private TextMeshProUGUI cheatLineLabel;
        /// <summary>The line remembered while the label is rebuilt for another
        /// language, so a repaint never loses it.</summary>
        private string cheatLineText;
        /// <summary>
        /// -1 keeps the line hidden, since Time.unscaledTime never falls below it.
        /// </summary>
        private float cheatLineUntil = -1f;

        /// <summary>The cheat session, or null before the first match.</summary>
        internal LicenceCheatSession Cheats => cheats;

        /// <summary>Opens the cheat session for a new match, creating it on first use.</summary>
        private void StartCheats()
        {
            // Built once with the test override passed in, so a test's unlocked decision holds for
            // every match.
            if (cheats == null)
            {
                cheats = new LicenceCheatSession(LicenceCheatTable.Caldara,
                    CheatsUnlockedOverride);
            }

            cheats.BeginMatch();
            // A line left over from the last match must not reappear in the new match's first
            // seconds.
            cheatLineUntil = -1f;
            // StartMatch creates the session before calling here, so the effects already in force
            // reach the new match from its first frame.
            ApplyCheats();
        }

        /// <summary>Ends the cheat session when the game closes.</summary>
        private void EndCheats()
        {
            cheats?.End();
        }

        /// <summary>Feeds typed letters to the cheat matcher while a match is running
        /// with no overlay shown.</summary>
        private void FeedCheats()
        {
            // Letters are ignored while any pause page or period card is up and once the match is
            // over, so menu keys never count toward a code.
            if (cheats == null || session == null || matchOverlay != MatchOverlay.None
                || session.FinalReached)
            {
                return;
            }

            // Bound on first use and reused every frame after.
            typeCheat ??= TypeCheat;
            LicenceCheatTyping.Feed(typeCheat);
        }

        /// <summary>Count one letter and turn its effect on or off; the one entry
        /// point the keyboard and a test share.</summary>
        internal LicenceCheat TypeCheat(char c)
        {
            // None means this letter completed no code, so nothing toggles and no line or sound
            // follows.
            LicenceCheat code = cheats?.Type(c) ?? LicenceCheat.None;
            if (code == LicenceCheat.None)
            {
                return code;
            }

            // The effects are pushed before the line is written, and the line reads IsOn after the
            // toggle, so it names the new state.
            ApplyCheats();
            cheatLineText = Loc.Format(cheats.IsOn(code)
                    ? "licences.cheats.on" : "licences.cheats.off",
                Loc.Get(cheats.Codes.NameKey(code)));
            // Unscaled time, so the 2.5 seconds run the same whatever Time.timeScale is.
            cheatLineUntil = Time.unscaledTime + CheatLineSeconds;
            // The label is null off the match screen; the text stays in cheatLineText and the next
            // BuildCheatLine picks it up.
            if (cheatLineLabel != null)
            {
                cheatLineLabel.text = cheatLineText;
            }

            sound?.MenuSelect();
            return code;
        }

        /// <summary>Push the two effects onto the running match. Safe with no match:
        /// the next match reads them again when it starts.</summary>
        private void ApplyCheats()
        {
            if (session == null || cheats == null)
            {
                return;
            }

            // -1 while the A effect is off; while it is on, the match gets the human team's index.
            session.Match.CheatScoreTeam = cheats.AOn ? session.Match.HumanTeam : -1;
            session.Renderer.BigHeads = cheats.BOn;
        }

        /// <summary>The line for the two effects. Hidden until one is spelled: a
        /// player who never types a code never sees it on screen.</summary>
        private void BuildCheatLine()
        {
            // At x 192 with width 256 the line is centred on the 640-unit layout.
            RectTransform line = Dunk98Ui.Bevel(
                "CheatLine", overlay, 192f, 52f, 256f, 26f,
                Dunk98Ui.PanelFace, Dunk98Ui.PanelLight, Dunk98Ui.PanelDark);
            cheatLineLabel = Dunk98Ui.FitLabel("CheatLineText", line, BodyFont, 16f, 8f,
                Dunk98Ui.Highlight, TextAlignmentOptions.Center, 6f, 2f, 244f, 22f,
                cheatLineText ?? string.Empty);
            cheatLineRoot = line.gameObject;
            // Always built hidden, even mid-display after a language rebuild; UpdateCheatLine
            // shows it again next frame if its time has not run out.
            cheatLineRoot.SetActive(false);
        }

        /// <summary>Shown only on the match screen with no overlay drawn: the Pause
        /// and period cards cover it, and it says nothing on any other screen.</summary>
        private void UpdateCheatLine()
        {
            if (cheatLineRoot == null)
            {
                return;
            }

            // The deadline is checked every frame, so nothing has to be cancelled when the screen
            // or overlay changes.
            bool show = screen == Screen.Match && matchOverlay == MatchOverlay.None
                        && Time.unscaledTime < cheatLineUntil;
            if (cheatLineRoot.activeSelf != show)
            {
                cheatLineRoot.SetActive(show);
            }
        }

        /// <summary>Adds the Cheats item to the Pause menu once the cheat table is
        /// unlocked; it opens its own page.</summary>
        private void AddCheatsItem(Dunk98Menu list)
        {
            // With no session, or before the table is unlocked, the Pause menu has no Cheats entry
            // and the Cheats page cannot be reached.
            if (cheats == null || !cheats.Unlocked)
            {
                return;
            }

            list.Add(Dunk98MenuItem.Command("licences.cheats.menu", () =>
            {
                // The page is an overlay on the match screen; UpdateMatch returns before advancing
                // while it is open, so the match stays stopped.
                matchOverlay = MatchOverlay.Cheats;
                RebuildScreen();
            }));
        }

        /// <summary>
        /// Reached only from the Cheats item, which exists only when cheats is set, so the IsOn and
        /// Codes calls here have a session.
        /// </summary>
        private void BuildCheatsPage()
        {
            RectTransform box = Dunk98Ui.Panel("CheatsBox", overlay, 136f, 120f, 368f, 236f);
            Dunk98Ui.Fill("Band", box, Dunk98Ui.HeaderFace, 2f, 2f, 364f, 40f);
            Dunk98Ui.FitLabel("CheatsTitle", box, TitleFont, 24f, 12f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 8f, 4f, 352f, 36f,
                Loc.Get("licences.cheats.title")).fontStyle = FontStyles.UpperCase;
            // Row 0 shows A and row 1 shows B, 28 units apart from y 52; a row that is on is drawn
            // in the highlight colour.
            for (int r = 0; r < 2; r++)
            {
                LicenceCheat code = r == 0 ? LicenceCheat.A : LicenceCheat.B;
                bool on = cheats.IsOn(code);
                Dunk98Ui.FitLabel("CheatRow" + r, box, BodyFont, 16f, 8f,
                    on ? Dunk98Ui.Highlight : Dunk98Ui.Text,
                    TextAlignmentOptions.Left, 16f, 52f + r * 28f, 336f, 24f,
                    Loc.Format("licences.cheats.row",
                        cheats.Codes.Code(code),
                        Loc.Get(cheats.Codes.NameKey(code)),
                        Loc.Get(on ? "licences.cheats.state_on"
                                   : "licences.cheats.state_off")));
            }

            Dunk98Ui.FitLabel("CheatHint", box, BodyFont, 14f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.TopLeft, 16f, 112f, 336f, 56f,
                Loc.Get("licences.cheats.hint")).textWrappingMode = TextWrappingModes.Normal;

            Dunk98Menu list = NewMenu();
            // Back returns to the Pause menu, not straight to the match.
            list.Add(Dunk98MenuItem.Command("licences.cheats.back", OpenPauseMenu));
            list.Build(overlay, TitleFont, 24f, 146f, 300f, 348f, 40f, 1f, true);
        }

        /// <summary>One dim line on the final screen, only when a cheat was used,
        /// saying the prize was halved.</summary>
        private void CheatsUsedLine()
        {
            // Nothing is drawn with no session or when ShowsPrizeHalved is false, so the final
            // card keeps its usual layout.
            if (cheats == null || !cheats.ShowsPrizeHalved)
            {
                return;
            }

            Dunk98Ui.FitLabel("CheatsUsed", overlay, BodyFont, 12f, 6f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Center, 40f, 63f, 560f, 12f,
                Loc.Get("licences.cheats.prize_halved"));
        }
        #endregion

        private TMP_FontAsset TitleFont => theme.TitleFont;
        private TMP_FontAsset BodyFont => theme.BodyFont;

        #region Construction

        public const string RootName = "Dunk98GameView";

        /// <summary>Only ever set on the private GPU texture this view creates, so it is
        /// safe to destroy.</summary>
        public const string FrameTextureName = "Dunk98Frame";

        /// <summary>A frame simulates at most this long at a time, so a hitch just slows
        /// the game rather than letting it jump.</summary>
        private const float MaxFrameDelta = 0.1f;

        /// <summary>Thirty pictures a second, independent of the display rate.</summary>
        private const float PictureInterval = 1f / 30f;

        /// <summary>Menus animate the crowd every quarter second.</summary>
        private const float MenuPictureInterval = 0.25f;

        /// <summary>Enough for the license line to be read at a glance.</summary>
        private const float BootSeconds = 2.6f;

        /// <summary>How long the finished match stays on the floor before the result card.</summary>
        private const float FinalCelebrationSeconds = 3f;

        /// <summary>How many live seconds the control hint stays up in the first period.</summary>
        private const float HintSeconds = 9f;

        /// <summary>How often the prize line is read again from the host.</summary>
        private const float PrizeRefreshSeconds = 1f;

        /// <summary>
        /// Must equal the number of Screen values, since lastSelection is indexed by (int)screen.
        /// </summary>
        private const int ScreenCount = 10;

        /// <summary>Builds the view under the parent, hidden. Returns null when the
        /// theme is missing or incomplete.</summary>
        public static Dunk98GameView Create(Transform parent)
        {
            // A null parent builds nothing.
            if (parent == null)
            {
                return null;
            }

            var theme = Dunk98Theme.Load();
            if (theme == null)
            {
                Debug.LogWarning("DUNK 98 theme is missing at Resources/InternetCafeIdle/Dunk98Theme. "
                                 + "Run Tools/Internet Cafe Idle/Dunk 98/Build Theme Asset.");
                return null;
            }

            if (!theme.HasRequiredAssets(out string missing))
            {
                Debug.LogWarning($"DUNK 98 theme is incomplete ({missing} is empty).", theme);
                return null;
            }

            RectTransform rect = Dunk98Ui.CreateRect(RootName, parent);
            Dunk98Ui.Stretch(rect);
            // Last sibling, so the game draws above the host's other UI under the same parent and
            // takes clicks before it.
            rect.SetAsLastSibling();
            // Deactivated before AddComponent, so the view's Awake and OnEnable wait until Open
            // activates it, by which time theme, rootRect and Build are in place.
            rect.gameObject.SetActive(false);

            var view = rect.gameObject.AddComponent<Dunk98GameView>();
            view.theme = theme;
            view.rootRect = rect;
            view.Build();
            return view;
        }
        #endregion

        #region Lifecycle

        public event Action Closed;
        public event Action<Dunk98MatchResult> MatchFinished;

        public bool IsOpen => isOpen;
        /// <summary>
        /// Keys go to the game only while it is open, not paused by the host, and active in the
        /// hierarchy.
        /// </summary>
        public bool WantsKeyboard => isOpen && !hostPaused && isActiveAndEnabled;

        /// <summary>One four-period game on the arena floor, not a title menu or the
        /// result card. A launcher reads this to ask before leaving.</summary>
        public bool IsInMatch => isOpen && screen == Screen.Match;

        /// <summary>Regulation minutes of the match the current setup would start.</summary>
        public int UpcomingRegulationMinutes => 4 * quarterMinutes;

        private Dunk98Theme theme;
        private RectTransform rootRect;

        /// <summary>The game picture's stage, anchored at the centre and scaled uniformly
        /// to cover the desktop.</summary>
        private RectTransform stage;

        /// <summary>Menu chrome, dialogs and the prize card, laid out in one 640x480
        /// coordinate space centred on the stage.</summary>
        private RectTransform overlay;

        private RawImage frameImage;
        private Texture2D frameTexture;
        /// <summary>
        /// Reused for every upload; it holds frameWidth x 240 pixels and is reallocated whenever
        /// the texture is.
        /// </summary>
        private Color32[] uploadBuffer;
        private int frameWidth;

        private Dunk98SoundBoard sound;
        private Dunk98Backdrop backdrop;
        private Dunk98ActionTimings timings;
        private Dunk98MatchSession session;
        private Dunk98Menu menu;
        private IDisposable languageChangedSubscription;
        private readonly Dunk98Keys keys = new Dunk98Keys();

        private bool isOpen;
        private bool closing;
        private bool hostPaused;
        /// <summary>
        /// Set only when OnDisable paused the game, so OnEnable undoes only a pause it caused and
        /// leaves a host pause in place.
        /// </summary>
        private bool autoPaused;
        /// <summary>
        /// Lets Pause, which can run outside Update, queue a rebuild that the next Update carries
        /// out.
        /// </summary>
        private bool rebuildPending;

        /// <summary>Last menu cursor per screen, so Back lands where you left.</summary>
        private readonly int[] lastSelection = new int[ScreenCount];

        /// <summary>The cursor a freshly built screen opens on, carried across one
        /// rebuild for the language repair. -1 means remember-last (<see cref="Dunk98Menu.Selected"/>).</summary>
        private int pendingSelection = -1;

        #endregion

        #region State

        private enum Screen
        {
            Boot,
            Title,
            MainMenu,
            Options,
            Controls,
            TeamSelect,
            PreMatch,
            Match,
            Final,
            Shareware,
        }

        private enum MatchOverlay
        {
            None,
            PeriodCard,
            Pause,
            PauseControls,
            Cheats,
        }

        /// <summary>
        /// Open always shows Boot again, whatever screen was last open.
        /// </summary>
        private Screen screen = Screen.Boot;
        private MatchOverlay matchOverlay = MatchOverlay.None;
        private Dunk98LaunchOptions options = new Dunk98LaunchOptions();

        /// <summary>
        /// Where Enter or Escape leaves the Controls screen, set by whichever menu opened it.
        /// </summary>
        private Screen controlsReturn = Screen.MainMenu;

        /// <summary>Whether leaving the shareware screen closes the game rather than
        /// returning to the main menu.</summary>
        private bool sharewareClosesGame;

        /// <summary>
        /// Reset to 0 by Show, so the blink phase and the 0.4-second input guards count from each
        /// screen's start.
        /// </summary>
        private float screenTime;
        private float pictureTimer;
        /// <summary>
        /// Forces the next UpdatePicture to draw, even on screens that do not animate.
        /// </summary>
        private bool pictureDirty;
        private float periodCardTimer;
        private bool periodCardHold;
        private float finalTimer;
        private bool finalHandled;

        private Vector2 lastLayoutSize;
        /// <summary>
        /// -1 matches neither crowd frame, so the first menu picture always counts as changed.
        /// </summary>
        private int lastCrowdFrame = -1;
        /// <summary>
        /// Frame of the last Back handled; -1 matches no frame.
        /// </summary>
        private int lastBackFrame = -1;

        /// <summary>Menu selections in force, persisted across Back navigation.</summary>
        private int homeIndex;
        /// <summary>
        /// Home 0 and away 1 start on different teams, and CycleTeam keeps them apart from then on.
        /// </summary>
        private int awayIndex = 1;
        /// <summary>
        /// Kept in the range 1 to 3 by CycleQuarter.
        /// </summary>
        private int quarterMinutes = 2;
        private Dunk98Difficulty difficulty = Dunk98Difficulty.Pro;

        /// <summary>
        /// Null until a match finishes, and cleared again when each new match starts.
        /// </summary>
        private Dunk98MatchResult lastResult;
        private string lastPrizeLine;
        private TextMeshProUGUI blinkLabel;
        private GameObject hintRoot;

        private TextMeshProUGUI prizeLabel;
        private string prizeLabelText;
        private float prizeRefreshTimer;

        /// <summary>Integer multiplier applied to simulation delta time each frame, so a
        /// test harness can run a match faster than real time. 1 in play.</summary>
        internal int DebugStepMultiplier { get; set; } = 1;

        /// <summary>Match seed for tests; 0 seeds from the clock.</summary>
        internal uint DebugSeed { get; set; }

        /// <summary>Input source for the match in tests; null uses the keyboard.</summary>
        internal Func<Dunk98Match, Dunk98Input> DebugMatchInput { get; set; }

        /// <summary>The keyboard input the view reads.</summary>
        internal Dunk98Keys DebugKeys => keys;
        internal Dunk98SoundBoard DebugSound => sound;
        internal Dunk98Menu DebugMenu => menu;
        internal Dunk98Match DebugMatch => session?.Match;
        internal int DebugFrameWidth => frameWidth;

        /// <summary>Test check that the picture covers the view's area, uniformly scaled
        /// and overhanging by less than two game pixels.</summary>
        internal bool DebugPictureCoversArea(out string detail)
        {
            // The layout is brought up to date first, so the check sees the current area.
            UpdateLayout();
            Vector2 area = rootRect.rect.size;
            float scale = stage.localScale.x;
            Vector2 picture = stage.sizeDelta * scale;
            float overscanTolerance = 2f * scale;
            // The 0.01 allowance absorbs float rounding in the scaled size.
            bool covers = picture.x >= area.x - 0.01f && picture.y >= area.y - 0.01f;
            bool contained = picture.x - area.x < overscanTolerance
                             && picture.y - area.y < overscanTolerance;
            // The stage must sit at the centre, scale equally on both axes, and carry a texture
            // that matches the frame size.
            bool anchored = stage.anchoredPosition == Vector2.zero
                            && Mathf.Approximately(stage.localScale.y, scale)
                            && frameTexture != null
                            && frameTexture.width == frameWidth
                            && frameTexture.height == 240;
            detail = $"frame {frameWidth}x240, area {area.x:0.#}x{area.y:0.#}, "
                     + $"picture {picture.x:0.#}x{picture.y:0.#}, scale {scale:0.###}";
            return covers && contained && anchored;
        }

        #endregion

        #region Debug

        /// <summary>
        /// Reads as "Match/Pause" while an overlay is up, otherwise just the screen's name.
        /// </summary>
        internal string DebugScreenName
            => screen == Screen.Match && matchOverlay != MatchOverlay.None
                ? $"{screen}/{matchOverlay}"
                : screen.ToString();

        #endregion
    }
}
