/*
 * Drives a windowed mine-sweeping minigame made of a difficulty picker, a pooled grid of cell
 * views, a face button, two three-digit LED counters and a status line. Cell views report pointer
 * events through HandleCellPointerDown, HandleCellPointerUp and HandleCellClicked, which turn them
 * into Reveal, Chord or CycleMark calls on a BombdusterBoard. Any change re-renders through
 * RenderAll, which redraws the cells only when the board's Version has moved. A win goes to the
 * context's Bombduster service, whose result, best times and reward cooldowns feed the status text
 * and the picker tooltips. The view follows the game root's runtime context and the
 * LanguageChanged event, and it closes when a bound context is replaced.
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
    [DisallowMultipleComponent]
    public sealed partial class BombdusterWindowView : MonoBehaviour
    {
        /// <summary>
        /// Localization keys looked up through Loc. CustomSizeLocalizationKey is formatted with
        /// width, height and mine count, both for the picker fields and for the custom status line.
        /// </summary>
        private const string TitleLocalizationKey = "bombduster.window.title";
        private const string EasyLocalizationKey = "bombduster.difficulty.easy";
        private const string MediumLocalizationKey = "bombduster.difficulty.medium";
        private const string HardLocalizationKey = "bombduster.difficulty.hard";
        private const string BestTimeLocalizationKey = "bombduster.status.best_time";
        private const string NoBestTimeLocalizationKey = "bombduster.status.no_best_time";
        private const string RewardReadyLocalizationKey = "bombduster.status.reward_ready";
        private const string RewardCooldownLocalizationKey = "bombduster.status.reward_cooldown";
        private const string WonRewardLocalizationKey = "bombduster.status.won_reward";
        private const string WonNoRewardLocalizationKey = "bombduster.status.won_no_reward";
        private const string WonNoIncomeLocalizationKey = "bombduster.status.won_no_income";
        private const string NewBestLocalizationKey = "bombduster.status.new_best";
        private const string LostLocalizationKey = "bombduster.status.lost";
        private const string PickerPromptLocalizationKey = "bombduster.picker.prompt";
        private const string CustomLocalizationKey = "bombduster.difficulty.custom";
        private const string CustomSizeLocalizationKey = "bombduster.custom.size";
        /// <summary>
        /// Fraction of the root canvas height the window may take before FitBoardToScreen shrinks
        /// the cells.
        /// </summary>
        private const float MaxWindowScreenShare = 0.94f;
        /// <summary>
        /// Lowest cell scale FitBoardToScreen will apply, even if the window still overflows at
        /// that size.
        /// </summary>
        private const float MinCellScale = 0.5f;
        /// <summary>
        /// Each LED counter has three digit images. The leftmost one doubles as the minus sign, so
        /// the clamp range is -99 to 999.
        /// </summary>
        private const int CounterDigitCount = 3;
        private const int MaxCounterValue = 999;
        private const int MinCounterValue = -99;

        [Header("Window")]
        [SerializeField]
        [Tooltip("Window root shown and hidden by Open and Close. Keep this view on an always-active parent.")]
        private GameObject windowRoot;
        [SerializeField]
        [Tooltip("Title label in the window title bar.")]
        private TMP_Text titleLabel;
        [SerializeField]
        [Tooltip("Title bar close button.")]
        private Button closeButton;
        [SerializeField]
        [Tooltip("Status label under the board: best time, reward and result messages.")]
        private TMP_Text statusLabel;

        [Header("Difficulty Picker")]
        [SerializeField]
        [Tooltip("Difficulty picker shown when the window opens. Hidden while a board is shown.")]
        private GameObject pickerRoot;
        [SerializeField]
        [Tooltip("Prompt label above the difficulty options.")]
        private TMP_Text pickerPromptLabel;
        [SerializeField]
        [Tooltip("Difficulty options shown in the picker.")]
        private BombdusterDifficultyOptionView[] difficultyOptions = new BombdusterDifficultyOptionView[0];

        [Header("New Game Row")]
        [SerializeField]
        [Tooltip("Row of difficulty buttons shown only after a game is won or lost.")]
        private GameObject newGameRowRoot;
        [SerializeField]
        [Tooltip("Starts a new Easy game (9x9, 10 bombs).")]
        private Button easyButton;
        [SerializeField]
        [Tooltip("Starts a new Medium game (16x16, 40 bombs).")]
        private Button mediumButton;
        [SerializeField]
        [Tooltip("Starts a new Hard game (30x16, 99 bombs).")]
        private Button hardButton;

        [Header("Header")]
        [SerializeField]
        [Tooltip("Face button that restarts the current difficulty.")]
        private Button faceButton;
        [SerializeField]
        [Tooltip("Image on the face button that shows the face state.")]
        private Image faceImage;
        [SerializeField]
        [Tooltip("Remaining bomb counter digits, left to right.")]
        private Image[] bombCounterDigits = new Image[CounterDigitCount];
        [SerializeField]
        [Tooltip("Timer digits, left to right.")]
        private Image[] timerDigits = new Image[CounterDigitCount];

        [Header("Board")]
        [SerializeField]
        [Tooltip("Header and board panel. Hidden while the difficulty picker is shown.")]
        private GameObject boardRoot;
        [SerializeField]
        [Tooltip("Grid that holds the cell instances. Its column constraint is set per difficulty.")]
        private GridLayoutGroup boardGrid;
        [SerializeField]
        [Tooltip("Cell template instantiated under the board grid. Cells are pooled for the largest board.")]
        private BombdusterCellView cellTemplate;

        [Header("Cell Sprites")]
        [SerializeField]
        private Sprite cellHiddenSprite;
        [SerializeField]
        private Sprite cellRevealedSprite;
        [SerializeField]
        [Tooltip("Number cell sprites for 1 through 8, in order.")]
        private Sprite[] cellNumberSprites = new Sprite[8];
        [SerializeField]
        private Sprite cellFlagSprite;
        [SerializeField]
        private Sprite cellQuestionSprite;
        [SerializeField]
        private Sprite cellBombSprite;
        [SerializeField]
        private Sprite cellBombExplodedSprite;
        [SerializeField]
        private Sprite cellBombWrongSprite;

        [Header("Face Sprites")]
        [SerializeField]
        private Sprite faceSmileSprite;
        [SerializeField]
        private Sprite faceOohSprite;
        [SerializeField]
        private Sprite faceDeadSprite;
        [SerializeField]
        private Sprite faceCoolSprite;

        [Header("Counter Sprites")]
        [SerializeField]
        [Tooltip("Seven-segment digit sprites for 0 through 9, in order.")]
        private Sprite[] counterDigitSprites = new Sprite[10];
        [SerializeField]
        private Sprite counterMinusSprite;

        /// <summary>
        /// gameRoot and context are rebound in OnEnable and Start, and through
        /// RuntimeContextChanged. The context supplies the Bombduster service and is null while
        /// nothing is bound.
        /// </summary>
        private InternetCafeGameRoot gameRoot;
        private InternetCafeGameContext context;
        /// <summary>
        /// Kept so the language subscription can be disposed in OnDisable. A non-null value means
        /// the view is subscribed, which stops BindLanguageChangedEvent from subscribing twice.
        /// </summary>
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Null while the picker is shown. ApplyLayoutState, Update and RefreshStatus use this to
        /// choose between picker and board behaviour.
        /// </summary>
        private BombdusterBoard board;
        private BombdusterDifficulty difficulty;
        /// <summary>
        /// Accumulates unscaled frame time while the board is Playing. StartNewGame resets it.
        /// </summary>
        private float elapsedSeconds;
        /// <summary>
        /// State for the two-button chord. The held flags track the buttons, chordGesture marks a
        /// gesture in which both were down, and chordDone makes the chord run only once per
        /// gesture.
        /// </summary>
        private bool leftPointerHeld;
        private bool rightPointerHeld;
        private bool chordGesture;
        private bool chordDone;
        /// <summary>
        /// Pooled cell views indexed row-major, so index = y * width + x. Only the first
        /// Width*Height of them are active.
        /// </summary>
        private readonly List<BombdusterCellView> cells = new List<BombdusterCellView>();
        /// <summary>
        /// Last rendered values, reset to these sentinels in StartNewGame so the new board is
        /// drawn. The bomb counter uses int.MinValue because its clamped range of -99..999 includes
        /// -1, while the timer never shows a negative value.
        /// </summary>
        private int renderedVersion = -1;
        private int renderedTimerValue = -1;
        private int renderedBombCounterValue = int.MinValue;
        /// <summary>
        /// Whole unscaled second of the last periodic refresh, so Update rebuilds the cooldown
        /// texts at most once per second.
        /// </summary>
        private int statusRefreshSecond = -1;
        /// <summary>
        /// True only after ReportWin got a result from the service. RefreshStatus then shows
        /// lastWinResult instead of the best-time line.
        /// </summary>
        private bool hasWinResult;
        private BombdusterWinResult lastWinResult;
        private bool warnedMissingReferences;
        /// <summary>
        /// Picker entry cloned from the authored options on the first refresh. Its click opens
        /// customDialog instead of raising Selected.
        /// </summary>
        private BombdusterDifficultyOptionView customOption;
        private Button customNewGameButton;
        /// <summary>
        /// Field that the custom option shows and that Custom games use. It is replaced when the
        /// custom dialog confirms a choice.
        /// </summary>
        private BombdusterBoardConfig customField = new BombdusterBoardConfig(30, 16, 99);
        private BombdusterCustomFieldDialog customDialog;
        /// <summary>
        /// Grid cell size as authored, captured on the first ConfigureGrid call. Later fits scale
        /// from this original size, so the shrinking does not compound.
        /// </summary>
        private Vector2 baseCellSize;
        private bool hasBaseCellSize;

        public bool IsVisible
        {
            // Uses activeSelf, so a window hidden only by an inactive parent still counts as
            // visible here.
            get { return windowRoot != null && windowRoot.activeSelf; }
        }

        internal Sprite[] LedDigitSprites
        {
            get { return counterDigitSprites; }
        }

        private void Awake()
        {
            // Starts hidden. Open is the only path in this view that shows the window.
            SetWindowActive(false);
            // Makes the window draggable. The handle gets null when windowRoot is missing or is
            // not a RectTransform.
            GameWindowDragHandle.Attach(windowRoot != null ? windowRoot.transform as RectTransform : null, 92f);
        }

        private void OnEnable()
        {
            // Each Bind step first removes its own listener, so repeated enable cycles do not
            // stack handlers.
            BindButtons();
            BindGameRoot();
            BindLanguageChangedEvent();
            RefreshLocalizedContent();
        }

        private void Start()
        {
            // If OnEnable found no game root, Start tries again before refreshing the texts.
            if (gameRoot == null)
            {
                BindGameRoot();
            }

            BindLanguageChangedEvent();
            RefreshLocalizedContent();
        }

        private void OnDisable()
        {
            // Releases every handler. OnEnable binds them all again.
            UnbindButtons();
            UnbindGameRoot();
            ClearLanguageChangedEvent();
            // Dropping the context here means BindGameRoot on the next enable binds it afresh.
            // BindContext then sees no previous context and does not close the window.
            context = null;
            // Clears the held buttons so the face and the chord state do not stay pressed across a
            // disable.
            leftPointerHeld = false;
            rightPointerHeld = false;
        }

        private void Update()
        {
            if (!IsVisible)
            {
                return;
            }

            // The timer advances only while the board is Playing. It uses unscaled time, so
            // changes to Time.timeScale do not slow it.
            if (board != null && board.Status == BombdusterGameStatus.Playing)
            {
                elapsedSeconds += Time.unscaledDeltaTime;
                RenderTimer();
            }

            // Once a game is finished, the status keeps its result text. Otherwise the text is
            // rebuilt once per second, so reward cooldowns count down in the picker tooltips or on
            // the status line.
            if (board == null || !board.IsFinished)
            {
                int secondValue = Mathf.FloorToInt(Time.unscaledTime);
                if (secondValue != statusRefreshSecond)
                {
                    statusRefreshSecond = secondValue;
                    if (board == null)
                    {
                        RefreshDifficultyOptions();
                    }
                    else
                    {
                        RefreshStatus();
                    }
                }
            }
        }

        public void Open()
        {
            // Does nothing when a required reference is missing, apart from a one-time warning.
            if (!HasRequiredReferences())
            {
                return;
            }

            SetWindowActive(true);
            // Opening always starts at the picker and drops any board left over.
            ShowPicker();
            RectTransform windowRect = windowRoot.transform as RectTransform;
            if (windowRect != null)
            {
                // Moves the window to the end of its parent's children so it draws above sibling
                // windows.
                windowRect.SetAsLastSibling();
            }
        }

        public void Close()
        {
            if (customDialog != null)
            {
                customDialog.Hide();
            }
            leftPointerHeld = false;
            rightPointerHeld = false;
            // With the board dropped, the next Open shows the picker and any finished result is
            // discarded.
            board = null;
            hasWinResult = false;
            SetWindowActive(false);
        }

        // No board yet: show the picker and wait for a difficulty choice.
        private void ShowPicker()
        {
            board = null;
            hasWinResult = false;
            leftPointerHeld = false;
            rightPointerHeld = false;
            RefreshDifficultyOptions();
            ApplyLayoutState();
        }

        private void HandleDifficultySelected(BombdusterDifficulty selectedDifficulty)
        {
            StartNewGame(selectedDifficulty);
        }

        /// <summary>
        /// Right-click marks are applied here on pointer-down, so a flag toggles on press. A left
        /// press only changes the face until release. Input is ignored once the board is finished.
        /// </summary>
        internal void HandleCellPointerDown(int cellIndex, PointerEventData.InputButton button)
        {
            if (board == null || board.IsFinished)
            {
                return;
            }

            // A fresh press starts a new chord candidate; presses while the other button is held
            // belong to the chord in progress.
            if (!leftPointerHeld && !rightPointerHeld)
            {
                chordGesture = false;
                chordDone = false;
            }

            if (button == PointerEventData.InputButton.Left)
            {
                // Pressing left while right is already held only starts the chord finish.
                if (rightPointerHeld)
                {
                    chordGesture = true;
                }
                leftPointerHeld = true;
                RenderFace();
            }
            else if (button == PointerEventData.InputButton.Right)
            {
                // Right pressed while left is held turns the gesture into a chord and does not
                // cycle the mark.
                if (leftPointerHeld)
                {
                    chordGesture = true;
                }
                else
                {
                    // A right press on its own cycles the mark at once. HandleCellClicked then
                    // ignores the right click, so the mark is not cycled twice.
                    ApplyCellInput(cellIndex, button);
                }
                rightPointerHeld = true;
            }
        }

        internal void HandleCellPointerUp(PointerEventData.InputButton button)
        {
            // Restores the face only when this view tracked a left press.
            if (button == PointerEventData.InputButton.Left)
            {
                if (leftPointerHeld)
                {
                    leftPointerHeld = false;
                    RenderFace();
                }
            }
            else if (button == PointerEventData.InputButton.Right)
            {
                // Right release needs no redraw because the right button never changes the face.
                rightPointerHeld = false;
            }
        }

        /// <summary>
        /// Handles a click on a cell. During a chord gesture only the first click acts: it is
        /// applied as a Middle input, which ApplyCellInput maps to Chord. chordDone swallows the
        /// second button's click. For example, with left and right pressed and then both released
        /// over the cell, the first click chords and the second does nothing.
        /// </summary>
        internal void HandleCellClicked(int cellIndex, PointerEventData.InputButton button)
        {
            if (chordGesture)
            {
                if (!chordDone)
                {
                    chordDone = true;
                    ApplyCellInput(cellIndex, PointerEventData.InputButton.Middle);
                }
                return;
            }

            if (button != PointerEventData.InputButton.Right)
            {
                ApplyCellInput(cellIndex, button);
            }
        }

        private void ApplyCellInput(int cellIndex, PointerEventData.InputButton button)
        {
            if (board == null || board.IsFinished || cellIndex < 0 || cellIndex >= board.Width * board.Height)
            {
                return;
            }

            // Row-major index. On a 9-wide board, index 20 gives x = 20 % 9 = 2 and y = 20 / 9 =
            // 2.
            int x = cellIndex % board.Width;
            int y = cellIndex / board.Width;
            bool changed;
            switch (button)
            {
                // Left on an already revealed cell chords it. On any other cell, left reveals.
                case PointerEventData.InputButton.Left:
                    changed = board.GetMark(x, y) == BombdusterCellMark.Revealed
                        ? board.Chord(x, y)
                        : board.Reveal(x, y);
                    break;
                case PointerEventData.InputButton.Right:
                    changed = board.CycleMark(x, y);
                    break;
                // Middle, sent by the chord gesture, and any other button chord the cell.
                default:
                    changed = board.Chord(x, y);
                    break;
            }

            // Board calls report whether anything changed. Unchanged input skips both rendering
            // and reporting.
            if (!changed)
            {
                return;
            }

            // The win is reported on the move that produces it. Later inputs are rejected because
            // the board is finished, so it is reported once.
            if (board.Status == BombdusterGameStatus.Won)
            {
                ReportWin();
            }
            RenderAll();
        }

        private void StartNewGame(BombdusterDifficulty newDifficulty)
        {
            if (customDialog != null)
            {
                customDialog.Hide();
            }
            // Custom games build a board from customField. The other difficulties use
            // BombdusterBoard.Create.
            difficulty = newDifficulty;
            board = difficulty == BombdusterDifficulty.Custom
                ? new BombdusterBoard(customField.Width, customField.Height, customField.MineCount, null)
                : BombdusterBoard.Create(difficulty);
            elapsedSeconds = 0f;
            hasWinResult = false;
            leftPointerHeld = false;
            rightPointerHeld = false;
            // Resets the render caches so RenderAll redraws every cell, both counters and the
            // timer for the new board.
            renderedVersion = -1;
            renderedTimerValue = -1;
            renderedBombCounterValue = int.MinValue;
            // Grows the pool if needed and activates exactly Width*Height cells before the grid
            // columns are set.
            EnsureCells(board.Width * board.Height);
            // The board replaces the picker before the grid is fitted, so the fit measures the
            // window with the board in it.
            ApplyLayoutState();
            ConfigureGrid();
            RenderAll();
        }

        private void ReportWin()
        {
            // Cleared first so that a missing service leaves the status on the best-time and
            // reward text rather than on an earlier result.
            hasWinResult = false;
            if (context == null || context.Bombduster == null)
            {
                return;
            }

            // Custom wins report the board's own dimensions. Both paths submit the whole seconds
            // shown on the timer.
            lastWinResult = difficulty == BombdusterDifficulty.Custom
                ? context.Bombduster.ReportCustomWin(board.Width, board.Height, board.MineCount, GetDisplayedSeconds())
                : context.Bombduster.ReportWin(difficulty, GetDisplayedSeconds());
            hasWinResult = true;
        }

        // Cells are pooled for the largest board and only activated for the current board's cell
        // count, so switching difficulty never strands cells in the grid.
        private void EnsureCells(int count)
        {
            if (cellTemplate == null || boardGrid == null)
            {
                return;
            }

            // The template stays inactive. Clones made from an inactive template also start
            // inactive, and the activation loop below turns on the cells in use.
            if (cellTemplate.gameObject.activeSelf)
            {
                cellTemplate.gameObject.SetActive(false);
            }

            while (cells.Count < count)
            {
                BombdusterCellView cell = Instantiate(cellTemplate, boardGrid.transform, false);
                // The index passed to Bind is the cell's position in cells, which the pointer
                // handlers turn back into x and y.
                cell.name = "Cell_" + cells.Count.ToString(CultureInfo.InvariantCulture);
                cell.Bind(this, cells.Count);
                cells.Add(cell);
            }

            for (int index = 0; index < cells.Count; index++)
            {
                bool shouldBeActive = index < count;
                if (cells[index].gameObject.activeSelf != shouldBeActive)
                {
                    cells[index].gameObject.SetActive(shouldBeActive);
                }
            }
        }

        private void ConfigureGrid()
        {
            if (boardGrid == null || board == null)
            {
                return;
            }

            // Fixing the column count to Width makes the grid wrap to a new row after every Width
            // cells.
            boardGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            boardGrid.constraintCount = board.Width;
            if (!hasBaseCellSize)
            {
                baseCellSize = boardGrid.cellSize;
                hasBaseCellSize = true;
            }

            // Each fit starts from the authored size. The rebuild measures the window at full size
            // before FitBoardToScreen decides whether to shrink.
            boardGrid.cellSize = baseCellSize;
            RebuildWindowLayout();
            FitBoardToScreen();
        }

        // The board grid has a fixed cell size, so a tall board can make the window taller than
        // the screen and push the status label off the bottom. Scale the cells down to keep the
        // whole window inside the screen, but never below MinCellScale so cells stay clickable.
        private void FitBoardToScreen()
        {
            RectTransform windowRect = windowRoot != null ? windowRoot.transform as RectTransform : null;
            Canvas rootCanvas = windowRect != null ? windowRect.GetComponentInParent<Canvas>() : null;
            RectTransform canvasRect = rootCanvas != null ? rootCanvas.rootCanvas.transform as RectTransform : null;
            if (canvasRect == null || board == null || board.Height <= 0 || !windowRoot.activeInHierarchy)
            {
                return;
            }

            // Heights are compared in world units so canvas scaling is taken into account, then
            // the excess is converted back to the window's local units. For example, at scale 1
            // with a window of 900 and a canvas of 800, the limit is 800 * 0.94 = 752 and the
            // excess is 148.
            float windowWorldHeight = windowRect.rect.height * windowRect.lossyScale.y;
            float maxWorldHeight = canvasRect.rect.height * canvasRect.lossyScale.y * MaxWindowScreenShare;
            float excessHeight = (windowWorldHeight - maxWorldHeight) / Mathf.Max(0.0001f, windowRect.lossyScale.y);
            if (excessHeight <= 0f)
            {
                return;
            }

            // Only the grid rows can shrink, so the excess is taken from the board's vertical
            // stride. For example, 16 rows of 24 with no spacing give 384, and (384 - 148) / 384
            // is about 0.61. A required scale below MinCellScale is raised to 0.5.
            float verticalStride = board.Height * (baseCellSize.y + boardGrid.spacing.y);
            float scale = Mathf.Clamp((verticalStride - excessHeight) / verticalStride, MinCellScale, 1f);
            boardGrid.cellSize = baseCellSize * scale;
            RebuildWindowLayout();
        }

        private void ApplyLayoutState()
        {
            // Picker and board are exclusive. The status label follows the board, and the new-game
            // row appears only for a finished board.
            bool pickerVisible = board == null;
            // Uses the non-short-circuit | so every SetObjectActive call runs. With ||, later
            // objects would be skipped once one had changed. board.IsFinished is read only when a
            // board exists, because the last term uses &&.
            bool layoutChanged = SetObjectActive(pickerRoot, pickerVisible)
                | SetObjectActive(boardRoot, !pickerVisible)
                | SetObjectActive(statusLabel != null ? statusLabel.gameObject : null, !pickerVisible)
                | SetObjectActive(newGameRowRoot, !pickerVisible && board.IsFinished);

            // The layout is rebuilt only when some active state actually changed.
            if (layoutChanged)
            {
                RebuildWindowLayout();
            }
        }

        // Activating or resizing a child needs an explicit layout rebuild of the window.
        private void RebuildWindowLayout()
        {
            if (windowRoot != null && windowRoot.activeInHierarchy)
            {
                RectTransform windowRect = windowRoot.transform as RectTransform;
                if (windowRect != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(windowRect);
                }
            }
        }

        /// <summary>
        /// Returns true only when it changed the object's active state. A null target counts as
        /// unchanged.
        /// </summary>
        private static bool SetObjectActive(GameObject target, bool active)
        {
            if (target == null || target.activeSelf == active)
            {
                return false;
            }

            target.SetActive(active);
            return true;
        }

        private void RenderAll()
        {
            if (board == null)
            {
                return;
            }

            // Cells are redrawn only when the board's Version differs from the last one drawn.
            // Counters, face, status and layout are checked on every call.
            if (renderedVersion != board.Version)
            {
                renderedVersion = board.Version;
                RenderCells();
            }

            RenderBombCounter();
            RenderTimer();
            RenderFace();
            RefreshStatus();
            ApplyLayoutState();
        }

        private void RenderCells()
        {
            int width = board.Width;
            // Also bounded by the pool size, which stays empty when EnsureCells found no template
            // or grid.
            int count = Mathf.Min(cells.Count, width * board.Height);
            for (int index = 0; index < count; index++)
            {
                Image image = cells[index].CellImage;
                if (image != null)
                {
                    image.sprite = ResolveCellSprite(index % width, index / width);
                }
            }
        }

        private Sprite ResolveCellSprite(int x, int y)
        {
            // On a lost board, the exploded cell, wrong flags and unflagged mines override the
            // mark. Correctly flagged mines keep their flag.
            BombdusterCellMark mark = board.GetMark(x, y);
            if (board.Status == BombdusterGameStatus.Lost)
            {
                if (board.ExplodedX == x && board.ExplodedY == y)
                {
                    return cellBombExplodedSprite;
                }
                if (board.IsWrongFlag(x, y))
                {
                    return cellBombWrongSprite;
                }
                if (board.IsMine(x, y) && mark != BombdusterCellMark.Flagged)
                {
                    return cellBombSprite;
                }
            }

            switch (mark)
            {
                case BombdusterCellMark.Flagged:
                    return cellFlagSprite;
                case BombdusterCellMark.Questioned:
                    return cellQuestionSprite;
                case BombdusterCellMark.Revealed:
                    // An adjacent count of n maps to cellNumberSprites[n - 1], so a count of 3
                    // uses element 2. Zero, or a count beyond the array, shows the plain revealed
                    // sprite.
                    int adjacentMines = board.GetAdjacentMineCount(x, y);
                    return adjacentMines > 0 && cellNumberSprites != null && adjacentMines <= cellNumberSprites.Length
                        ? cellNumberSprites[adjacentMines - 1]
                        : cellRevealedSprite;
                default:
                    return cellHiddenSprite;
            }
        }

        private void RenderFace()
        {
            if (faceImage == null || board == null)
            {
                return;
            }

            switch (board.Status)
            {
                case BombdusterGameStatus.Won:
                    faceImage.sprite = faceCoolSprite;
                    break;
                case BombdusterGameStatus.Lost:
                    faceImage.sprite = faceDeadSprite;
                    break;
                default:
                    // While playing, the face uses faceOohSprite for as long as the left button is
                    // held on a cell.
                    faceImage.sprite = leftPointerHeld ? faceOohSprite : faceSmileSprite;
                    break;
            }
        }

        private void RenderBombCounter()
        {
            // Clamped to -99..999 so the value fits in three digits, with the minus sign taking
            // the leftmost one.
            int displayedValue = Mathf.Clamp(board.RemainingMineCounter, MinCounterValue, MaxCounterValue);
            if (displayedValue == renderedBombCounterValue)
            {
                return;
            }

            renderedBombCounterValue = displayedValue;
            RenderCounter(bombCounterDigits, displayedValue);
        }

        private void RenderTimer()
        {
            int displayedSeconds = GetDisplayedSeconds();
            if (displayedSeconds == renderedTimerValue)
            {
                return;
            }

            renderedTimerValue = displayedSeconds;
            RenderCounter(timerDigits, displayedSeconds);
        }

        /// <summary>
        /// Shows zero until the board has started. After that the elapsed time is rounded up and
        /// clamped to 1..999, so 0.2 s shows 1, 12.01 s shows 13, and anything over 999 shows 999.
        /// </summary>
        private int GetDisplayedSeconds()
        {
            if (board == null || !board.IsStarted)
            {
                return 0;
            }

            return Mathf.Clamp(Mathf.CeilToInt(elapsedSeconds), 1, MaxCounterValue);
        }

        private void RenderCounter(Image[] digits, int value)
        {
            if (digits == null || digits.Length == 0 || counterDigitSprites == null || counterDigitSprites.Length < 10)
            {
                return;
            }

            // Fills the digits right to left, one decimal digit per image. A negative value puts
            // the minus sprite in the leftmost image. With three images, 42 gives 0, 4, 2 from
            // left to right, and -7 gives minus, 0, 7.
            bool isNegative = value < 0;
            int magnitude = Mathf.Abs(value);
            for (int index = digits.Length - 1; index >= 0; index--)
            {
                Image digit = digits[index];
                if (digit == null)
                {
                    continue;
                }

                digit.sprite = isNegative && index == 0 ? counterMinusSprite : counterDigitSprites[magnitude % 10];
                magnitude /= 10;
            }
        }

        private void RefreshStatus()
        {
            if (statusLabel == null)
            {
                return;
            }

            // service is null when no context is bound, and the texts that need it are skipped
            // then.
            BombdusterService service = context != null ? context.Bombduster : null;
            string text;
            // Branch order decides the text: loss, then a reported win, then the custom field,
            // then best time and reward. A win without a service result falls through to the later
            // branches.
            if (board != null && board.Status == BombdusterGameStatus.Lost)
            {
                text = Loc.Get(LostLocalizationKey);
            }
            else if (board != null && board.Status == BombdusterGameStatus.Won && hasWinResult)
            {
                string seconds = lastWinResult.Seconds.ToString(CultureInfo.InvariantCulture);
                // Without a reward, a remaining cooldown selects the won-no-reward text. Otherwise
                // the won-no-income text is used.
                text = lastWinResult.RewardGranted
                    ? Loc.Format(WonRewardLocalizationKey, seconds, Numbers.BigDoubleFormatter.FormatMoney(lastWinResult.Reward))
                    : Loc.Format(lastWinResult.RemainingCooldownSeconds > 0d ? WonNoRewardLocalizationKey : WonNoIncomeLocalizationKey, seconds);
                if (lastWinResult.IsNewBest)
                {
                    text += "\n" + Loc.Get(NewBestLocalizationKey);
                }
            }
            else if (service != null && difficulty == BombdusterDifficulty.Custom && board != null)
            {
                text = Loc.Format(CustomSizeLocalizationKey,
                    board.Width.ToString(CultureInfo.InvariantCulture),
                    board.Height.ToString(CultureInfo.InvariantCulture),
                    board.MineCount.ToString(CultureInfo.InvariantCulture))
                    + "\n" + BuildCustomRewardText(service, board.Width, board.Height, board.MineCount);
            }
            else if (service != null)
            {
                text = BuildBestTimeText(service, difficulty) + "\n" + BuildRewardText(service, difficulty);
            }
            else
            {
                text = string.Empty;
            }

            // Ordinal comparison skips the assignment when the text is unchanged, because Update
            // calls this every second.
            if (!string.Equals(statusLabel.text, text, StringComparison.Ordinal))
            {
                statusLabel.text = text;
            }
        }

        // The picker's options show their name and field, with the best time and reward in the
        // tooltip; the custom option is cloned on first use and shows the player's field.
        private void RefreshDifficultyOptions()
        {
            // Skips while no localization is available, because every option text comes from Loc.
            if (!InternetCafeGameRoot.HasInstance || InternetCafeGameRoot.Instance.Localization == null)
            {
                return;
            }

            BombdusterService service = context != null ? context.Bombduster : null;
            for (int index = 0; difficultyOptions != null && index < difficultyOptions.Length; index++)
            {
                BombdusterDifficultyOptionView option = difficultyOptions[index];
                if (option == null)
                {
                    continue;
                }

                // Each option's field comes from the preset config for its own Difficulty value.
                BombdusterBoardConfig config = BombdusterBoard.GetConfig(option.Difficulty);
                string name = Loc.Get(GetDifficultyLocalizationKey(option.Difficulty));
                option.SetTexts(name, FormatField(config));
                // Tooltips are set only when a service is bound. Otherwise the previous tooltip
                // stays.
                if (service != null)
                {
                    option.SetTooltip(name, BuildBestTimeText(service, option.Difficulty) + "\n" + BuildRewardText(service, option.Difficulty));
                }
            }

            // The custom option is created once and reused across openings.
            if (customOption == null)
            {
                customOption = CreateCustomOption();
            }
            if (customOption != null)
            {
                string name = Loc.Get(CustomLocalizationKey);
                customOption.SetTexts(name, FormatField(customField));
                if (service != null)
                {
                    customOption.SetTooltip(name, BuildCustomRewardText(service, customField.Width, customField.Height, customField.MineCount));
                }
            }
        }

        private static string FormatField(BombdusterBoardConfig config)
        {
            return Loc.Format(CustomSizeLocalizationKey,
                config.Width.ToString(CultureInfo.InvariantCulture),
                config.Height.ToString(CultureInfo.InvariantCulture),
                config.MineCount.ToString(CultureInfo.InvariantCulture));
        }

        // The picker owns an extra option: the player's custom field. It is a clone of the last
        // option ("CustomOption") with its selection wiring disabled and routed to the field
        // dialog instead.
        private BombdusterDifficultyOptionView CreateCustomOption()
        {
            BombdusterDifficultyOptionView template = null;
            // Takes the last non-null authored option as the template, and the clone is placed
            // right after it.
            for (int index = 0; difficultyOptions != null && index < difficultyOptions.Length; index++)
            {
                if (difficultyOptions[index] != null)
                {
                    template = difficultyOptions[index];
                }
            }

            if (template == null)
            {
                return null;
            }

            BombdusterDifficultyOptionView option = Instantiate(template, template.transform.parent, false);
            option.name = "CustomOption";
            // Disables the clone's option component. Its button listeners are then replaced, so a
            // press opens the field dialog instead of selecting a preset.
            option.enabled = false;
            option.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
            Button optionButton = option.GetComponentInChildren<Button>(true);
            if (optionButton != null)
            {
                optionButton.onClick.RemoveAllListeners();
                optionButton.onClick.AddListener(HandleCustomClicked);
                ButtonClickSfx.Ensure(optionButton);
            }
            return option;
        }

        // First press opens the field dialog; a confirmed choice starts a game on that field.
        private void HandleCustomClicked()
        {
            if (customDialog == null)
            {
                // The dialog is created once, under the window, and kept for later presses and for
                // language refreshes.
                customDialog = BombdusterCustomFieldDialog.Create(windowRoot.transform as RectTransform);
            }
            if (customDialog == null)
            {
                return;
            }

            // The callback stores the confirmed field before starting. StartNewGame then builds
            // the Custom board from it, and the picker shows that field next time.
            customDialog.Show(customField, selected =>
            {
                customField = selected;
                StartNewGame(BombdusterDifficulty.Custom);
            });
        }

        private static string BuildCustomRewardText(BombdusterService service, int width, int height, int mines)
        {
            // Custom rewards share one cooldown that does not depend on the field size. While it
            // runs, the text shows the remaining time instead of the reward.
            double remaining = service.GetRemainingCustomCooldownSeconds();
            if (remaining > 0d)
            {
                // Rounded up to whole seconds, so 125.3 s becomes 126 and is shown as 2:06.
                int wholeSeconds = (int)Math.Ceiling(remaining);
                return Loc.Format(RewardCooldownLocalizationKey, (wholeSeconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (wholeSeconds % 60).ToString("00", CultureInfo.InvariantCulture));
            }
            return Loc.Format(RewardReadyLocalizationKey, Numbers.BigDoubleFormatter.FormatMoney(service.PreviewCustomReward(width, height, mines)));
        }

        /// <summary>
        /// Custom and any value not listed map to the Easy key. The custom option uses
        /// CustomLocalizationKey instead.
        /// </summary>
        private static string GetDifficultyLocalizationKey(BombdusterDifficulty value)
        {
            switch (value)
            {
                case BombdusterDifficulty.Medium:
                    return MediumLocalizationKey;
                case BombdusterDifficulty.Hard:
                    return HardLocalizationKey;
                default:
                    return EasyLocalizationKey;
            }
        }

        private static string BuildBestTimeText(BombdusterService service, BombdusterDifficulty targetDifficulty)
        {
            int bestSeconds;
            // Without a recorded best time, the no-best-time text is shown.
            if (!service.TryGetBestTime(targetDifficulty, out bestSeconds))
            {
                return Loc.Get(NoBestTimeLocalizationKey);
            }

            return Loc.Format(BestTimeLocalizationKey, bestSeconds.ToString(CultureInfo.InvariantCulture));
        }

        private static string BuildRewardText(BombdusterService service, BombdusterDifficulty targetDifficulty)
        {
            // Per-difficulty cooldown. While it runs, the text shows m:ss; otherwise it shows the
            // reward the service previews for that difficulty.
            double remainingSeconds = service.GetRemainingCooldownSeconds(targetDifficulty);
            if (remainingSeconds > 0d)
            {
                int wholeSeconds = (int)Math.Ceiling(remainingSeconds);
                string time = (wholeSeconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (wholeSeconds % 60).ToString("00", CultureInfo.InvariantCulture);
                return Loc.Format(RewardCooldownLocalizationKey, time);
            }

            return Loc.Format(RewardReadyLocalizationKey, Numbers.BigDoubleFormatter.FormatMoney(service.PreviewReward(targetDifficulty)));
        }

        /// <summary>
        /// Rewrites every localized label. It runs on enable, on Start and whenever LanguageChanged
        /// is published.
        /// </summary>
        private void RefreshLocalizedContent()
        {
            if (!InternetCafeGameRoot.HasInstance || InternetCafeGameRoot.Instance.Localization == null)
            {
                return;
            }

            if (titleLabel != null)
            {
                titleLabel.text = Loc.Get(TitleLocalizationKey);
            }
            SetButtonText(easyButton, EasyLocalizationKey);
            SetButtonText(mediumButton, MediumLocalizationKey);
            SetButtonText(hardButton, HardLocalizationKey);
            SetButtonText(customNewGameButton, CustomLocalizationKey);
            if (customDialog != null)
            {
                customDialog.RefreshTexts();
            }
            if (pickerPromptLabel != null)
            {
                pickerPromptLabel.text = Loc.Get(PickerPromptLocalizationKey);
            }

            RefreshDifficultyOptions();
            RefreshStatus();
        }

        private void BindGameRoot()
        {
            // Rebinds only when the game root instance changed. With the same root, it still picks
            // up a context that was replaced in the meantime.
            InternetCafeGameRoot nextRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            if (gameRoot == nextRoot)
            {
                if (gameRoot != null && gameRoot.HasContext && !ReferenceEquals(context, gameRoot.Context))
                {
                    BindContext(gameRoot.Context);
                }
                return;
            }

            UnbindGameRoot();
            gameRoot = nextRoot;
            if (gameRoot == null)
            {
                BindContext(null);
                return;
            }

            // The context can change later, so the view follows RuntimeContextChanged and
            // unsubscribes in UnbindGameRoot.
            gameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            BindContext(gameRoot.HasContext ? gameRoot.Context : null);
        }

        private void UnbindGameRoot()
        {
            if (gameRoot != null)
            {
                gameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            }
            gameRoot = null;
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext);
        }

        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            if (ReferenceEquals(context, runtimeContext))
            {
                return;
            }

            // Replacing an existing context closes the window and drops the board, so no board or
            // win result from the old context carries over. Binding the first context leaves the
            // window as it is.
            bool hadContext = context != null;
            context = runtimeContext;
            if (hadContext)
            {
                board = null;
                hasWinResult = false;
                Close();
            }
            // Refreshes the texts so best times and cooldowns are read from the new service.
            RefreshDifficultyOptions();
            RefreshStatus();
        }

        private void BindButtons()
        {
            BindButton(closeButton, Close);
            ButtonClickSfx.Ensure(closeButton);
            BindButton(faceButton, HandleFaceClicked);
            ButtonClickSfx.Ensure(faceButton);
            BindButton(easyButton, HandleEasyClicked);
            ButtonClickSfx.Ensure(easyButton);
            BindButton(mediumButton, HandleMediumClicked);
            ButtonClickSfx.Ensure(mediumButton);
            BindButton(hardButton, HandleHardClicked);
            ButtonClickSfx.Ensure(hardButton);

            // Removing before adding keeps one subscription per option even when OnEnable runs
            // repeatedly.
            for (int index = 0; difficultyOptions != null && index < difficultyOptions.Length; index++)
            {
                if (difficultyOptions[index] != null)
                {
                    difficultyOptions[index].Selected -= HandleDifficultySelected;
                    difficultyOptions[index].Selected += HandleDifficultySelected;
                }
            }
        }

        private void UnbindButtons()
        {
            UnbindButton(closeButton, Close);
            UnbindButton(faceButton, HandleFaceClicked);
            UnbindButton(easyButton, HandleEasyClicked);
            UnbindButton(mediumButton, HandleMediumClicked);
            UnbindButton(hardButton, HandleHardClicked);

            for (int index = 0; difficultyOptions != null && index < difficultyOptions.Length; index++)
            {
                if (difficultyOptions[index] != null)
                {
                    difficultyOptions[index].Selected -= HandleDifficultySelected;
                }
            }
        }

        private void HandleFaceClicked()
        {
            // Restarts with the current difficulty, including Custom with the stored field.
            StartNewGame(difficulty);
        }

        private void HandleEasyClicked()
        {
            StartNewGame(BombdusterDifficulty.Easy);
        }

        private void HandleMediumClicked()
        {
            StartNewGame(BombdusterDifficulty.Medium);
        }

        private void HandleHardClicked()
        {
            StartNewGame(BombdusterDifficulty.Hard);
        }

        private void BindLanguageChangedEvent()
        {
            if (languageChangedSubscription == null && InternetCafeGameRoot.HasInstance)
            {
                // One subscription at a time, which is disposed in OnDisable.
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ =>
                    RefreshLocalizedContent());
            }
        }

        private void ClearLanguageChangedEvent()
        {
            if (languageChangedSubscription != null)
            {
                languageChangedSubscription.Dispose();
                languageChangedSubscription = null;
            }
        }

        private bool HasRequiredReferences()
        {
            // Only these references are required. Labels, counters, buttons and sprites are
            // optional and skipped when missing.
            bool hasReferences = windowRoot != null
                && pickerRoot != null
                && boardRoot != null
                && boardGrid != null
                && cellTemplate != null
                && faceImage != null;

            if (!hasReferences && !warnedMissingReferences)
            {
                // The warning is logged once per instance, and later calls fail quietly.
                warnedMissingReferences = true;
                Debug.LogWarning("BombdusterWindowView requires the window root, picker root, board root, board grid, cell template and face image.", this);
            }

            return hasReferences;
        }

        private void SetWindowActive(bool active)
        {
            if (windowRoot != null && windowRoot.activeSelf != active)
            {
                windowRoot.SetActive(active);
            }
        }

        private static void SetButtonText(Button button, string localizationKey)
        {
            if (button == null)
            {
                return;
            }

            // Includes inactive children, so a label that is hidden at the moment is still
            // updated.
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = Loc.Get(localizationKey);
            }
        }

        private static void BindButton(Button button, UnityEngine.Events.UnityAction listener)
        {
            if (button == null)
            {
                return;
            }

            // Removing before adding registers the listener once, however often binding runs.
            button.onClick.RemoveListener(listener);
            button.onClick.AddListener(listener);
        }

        private static void UnbindButton(Button button, UnityEngine.Events.UnityAction listener)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(listener);
            }
        }
    }
}
