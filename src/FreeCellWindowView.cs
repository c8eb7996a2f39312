/*
 * Presents a FreeCell game as a draggable card table inside a retro-styled window, while the game
 * rules and rewards stay in FreeCellGame and FreeCellService. Create builds the layer and the
 * component, Awake builds the widgets, and the OnEnable and BindGameRoot path attaches to the
 * runtime context, from which the Service property reads the current game. Update polls that
 * service every frame: it rebinds when the game instance changes, shows the win dialog once per
 * won game, and redraws when the game's Version differs from the last drawn one. Pointer events
 * from the card views drive clicks and drags, which call TryQuickMove or TryMove and then Apply
 * the result. Drag state lives in fields that CancelDrag resets, and CancelDrag also sets
 * shownVersion to -1 so the next frame redraws.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// FreeCell application window. It owns only presentation and drag state; legality and payment
    /// rules remain in FreeCellGame/FreeCellService.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FreeCellWindowView : MonoBehaviour
    {
        const string LayerName = "FreeCellLayer";

        const string TitleKey = "freecell.window.title";
        const string NewGameKey = "freecell.toolbar.new_game";
        const string SelectGameKey = "freecell.toolbar.select_game";
        const string UndoKey = "freecell.toolbar.undo";
        const string StatusCardsLeftKey = "freecell.status.cards_left";
        const string StatusRewardKey = "freecell.status.reward";
        const string StatusPaidKey = "freecell.status.already_paid";
        const string StatusWonKey = "freecell.status.won";
        const string WinMessageKey = "freecell.win.message";
        const string WinRewardKey = "freecell.win.reward";
        const string WinNoRewardKey = "freecell.win.no_reward";
        const string WinAlreadyPaidKey = "freecell.win.already_paid";
        const string WinPlayAgainKey = "freecell.win.play_again";
        const string SelectTitleKey = "freecell.select.title";
        const string SelectPromptKey = "freecell.select.prompt";
        const string OkKey = "freecell.dialog.ok";
        const string CancelKey = "freecell.dialog.cancel";
        const string YesKey = "solitaire.win.yes";
        const string NoKey = "solitaire.win.no";

        /// <summary>
        /// Scale from logical table units to UI units; every card size, gap and margin below is in
        /// logical units and is multiplied by Px when placed.
        /// </summary>
        const float Px = 4f;
        const int CardWidth = 40;
        const int CardHeight = 56;
        const int TableMargin = 8;
        const int PileGap = 6;
        const int TopRowY = 8;
        /// <summary>
        /// Top of the column row: the top row's card height plus the gap, plus 12 more units, which
        /// gives 74.
        /// </summary>
        const int ColumnsY = CardHeight + PileGap + 12;
        /// <summary>
        /// Width of eight card columns with seven gaps and a margin on each side: 16 + 320 + 42 =
        /// 378 units, or 1512 UI units once scaled.
        /// </summary>
        const int TableWidth = TableMargin * 2 + 8 * CardWidth + 7 * PileGap;
        /// <summary>
        /// The 166 is the vertical room kept for fanning a column, and GetFaceUpStep divides that
        /// same figure. The total is 74 + 166 + 56 + 4 = 300 units, or 1200 UI units.
        /// </summary>
        const int TableHeight = ColumnsY + 166 + CardHeight + TableBottomMargin;
        const int TableBottomMargin = 4;
        /// <summary>
        /// Vertical offset between fanned column cards. It is the most used when a column fits, and
        /// drags always use it. GetFaceUpStep never lets a column go below MinFaceUpStep.
        /// </summary>
        const int FaceUpStep = 13;
        const int MinFaceUpStep = 9;
        const float ViewportWidth = TableWidth * Px;
        const float ViewportHeight = TableHeight * Px;
        const float FramePadding = 8f;
        const float ToolbarSpacing = 10f;
        const float ToolbarButtonWidth = 250f;
        const float StatusSpacing = 12f;
        const float StatusHeight = 48f;
        const float BottomPadding = 16f;
        const float WindowOffsetY = 40f;
        const float DialogWidth = 1040f;
        const float DialogHeight = 500f;

        SolitaireTheme theme;
        GameObject windowRoot;
        TextMeshProUGUI titleLabel;
        TextMeshProUGUI newGameLabel;
        TextMeshProUGUI selectGameLabel;
        TextMeshProUGUI undoLabel;
        Button undoButton;
        TextMeshProUGUI statusLeftLabel;
        TextMeshProUGUI statusRightLabel;
        /// <summary>
        /// Card images indexed by card id 0..51, so a card id from the game maps straight to its
        /// image.
        /// </summary>
        readonly Image[] cardImages = new Image[52];
        RectTransform cardsRect;
        GameObject winDialog;
        TextMeshProUGUI winTitleLabel;
        TextMeshProUGUI winBodyLabel;
        TextMeshProUGUI winYesLabel;
        TextMeshProUGUI winNoLabel;
        GameObject selectDialog;
        TextMeshProUGUI selectTitleLabel;
        TextMeshProUGUI selectPromptLabel;
        TextMeshProUGUI selectOkLabel;
        TextMeshProUGUI selectCancelLabel;
        TMPro.TMP_InputField selectField;
        InternetCafeGameRoot gameRoot;
        InternetCafeGameContext context;
        /// <summary>
        /// The game instance now drawn. When it differs from service.Game, Update rebinds.
        /// </summary>
        FreeCellGame shownGame;
        /// <summary>
        /// The game whose win dialog has already been shown, which keeps Update from opening the
        /// dialog again on every frame while the service still reports the win.
        /// </summary>
        FreeCellGame dialogGame;
        IDisposable languageChangedSubscription;

        /// <summary>
        /// Drag state: the source pile, the index of the lead card in it, the pointer's offset from
        /// the lead card's top-left, and the ids of the lifted cards from the lead card to the
        /// pile's end.
        /// </summary>
        bool dragging;
        FreeCellPile dragFrom;
        int dragIndex;
        Vector2 dragOffset;
        readonly List<int> dragCards = new List<int>();
        /// <summary>
        /// Game.Version at the last Redraw. A value of -1 never matches, so setting it forces
        /// Update to redraw.
        /// </summary>
        int shownVersion = -1;

        public bool IsVisible
        {
            get { return windowRoot != null && windowRoot.activeSelf; }
        }

        /// <summary>
        /// Returns null and logs a warning when there is no parent or the theme lacks assets.
        /// Otherwise it creates a full-size layer under the parent and returns its view.
        /// </summary>
        public static FreeCellWindowView Create(Transform layerParent, int siblingIndex)
        {
            if (layerParent == null) return null;
            SolitaireTheme loadedTheme = SolitaireTheme.Load();
            string missingAsset;
            if (loadedTheme == null || !loadedTheme.HasRequiredAssets(out missingAsset))
            {
                Debug.LogWarning("FreeCell needs the Solitaire theme at Resources/InternetCafeIdle/SolitaireTheme.");
                return null;
            }

            RectTransform layer = SyveTraUi.CreateRect(LayerName, layerParent);
            SyveTraUi.Stretch(layer);
            // The new layer already counts among the parent's children, so childCount - 1 is its
            // own last slot and the clamp keeps any requested index in range.
            layer.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, layerParent.childCount - 1));
            // The object is inactive while the component is added, so Unity defers Awake. The
            // theme is assigned first, and SetActive(true) then runs Awake, which needs the theme
            // to Build.
            layer.gameObject.SetActive(false);
            FreeCellWindowView view = layer.gameObject.AddComponent<FreeCellWindowView>();
            view.theme = loadedTheme;
            layer.gameObject.SetActive(true);
            return view;
        }

        void Awake()
        {
            // A component added in any other way has no theme and builds nothing. Open and Close
            // then return early because windowRoot stays null.
            if (theme != null) Build();
        }

        void OnEnable()
        {
            BindGameRoot();
            BindLanguageChangedEvent();
        }

        void OnDisable()
        {
            UnbindGameRoot();
            ClearLanguageChangedEvent();
            // Dropping the context here makes the next OnEnable bind again from scratch. Because
            // BindContext then sees no previous context, it does not close the window.
            context = null;
        }

        void OnDestroy()
        {
            ClearLanguageChangedEvent();
        }

        void Update()
        {
            // Polling happens only while the window is shown. A closed window leaves the component
            // enabled but does no work.
            FreeCellService service = Service;
            if (!IsVisible || service == null) return;
            FreeCellGame game = service.Game;
            // Binding comes first, so by the time the win check runs, shownGame equals game and
            // ShowWinDialog records the right game.
            if (!ReferenceEquals(game, shownGame)) BindGame(game);
            if (service.HasWin && !ReferenceEquals(dialogGame, game)) ShowWinDialog();
            // Redraw waits while a drag is active so the dragged cards are not snapped back under
            // the pointer. CancelDrag and HandleDragEnded restore positions afterwards.
            if (!dragging && shownVersion != game.Version) Redraw();
        }

        public void Open()
        {
            if (windowRoot == null) return;
            // Rebinding here catches a root or context that appeared after OnEnable ran.
            BindGameRoot();
            windowRoot.SetActive(true);
            // Moves the window to the front within its layer so it draws over earlier siblings.
            windowRoot.transform.SetAsLastSibling();
            RefreshLocalizedContent();
            FreeCellService service = Service;
            if (service != null) BindGame(service.Game);
        }

        public void Close()
        {
            if (windowRoot == null) return;
            CancelDrag();
            HideDialogs();
            windowRoot.SetActive(false);
        }

        /// <summary>
        /// The first Escape hides an open dialog, and only a second one closes the window.
        /// </summary>
        public void HandleEscape()
        {
            if (IsDialogVisible)
            {
                HideDialogs();
                return;
            }
            Close();
        }

        /// <summary>
        /// Only acts when both layers share a parent and this layer is on the wrong side. Taking
        /// the other layer's index lands on the correct side of it, because removing this layer
        /// shifts the others. For example, with own index 1 and other index 3 in front, setting 3
        /// moves the other to 2 and leaves this layer above it.
        /// </summary>
        public void PlaceLayer(Transform otherLayer, bool inFront)
        {
            if (otherLayer == null || otherLayer.parent != transform.parent) return;
            int otherIndex = otherLayer.GetSiblingIndex();
            int ownIndex = transform.GetSiblingIndex();
            bool shouldMove = (inFront && ownIndex < otherIndex) || (!inFront && ownIndex > otherIndex);
            if (shouldMove) transform.SetSiblingIndex(otherIndex);
        }

        public bool IsInFrontOf(Transform otherLayer)
        {
            return otherLayer != null && otherLayer.parent == transform.parent &&
                   transform.GetSiblingIndex() > otherLayer.GetSiblingIndex();
        }

        /// <summary>
        /// Null whenever there is no context or no solitaire services. Every handler checks for
        /// this before acting.
        /// </summary>
        FreeCellService Service
        {
            get { return context != null && context.Solitaire != null ? context.Solitaire.FreeCell : null; }
        }

        bool IsDialogVisible
        {
            get
            {
                return (winDialog != null && winDialog.activeSelf) || (selectDialog != null && selectDialog.activeSelf);
            }
        }

        /// <summary>
        /// Lays out the window in UI units, with y offsets measured down from the top. With
        /// tableTop = 92 + 64 + 10 = 166 and a frame of 1528 x 1216, the window is 1576 wide and
        /// 166 + 1216 + 12 + 48 + 16 = 1458 high.
        /// </summary>
        void Build()
        {
            float outerX = 24f;
            float frameWidth = ViewportWidth + FramePadding * 2;
            float frameHeight = ViewportHeight + FramePadding * 2;
            float toolbarY = 92f;
            float toolbarHeight = 64f;
            float tableTop = toolbarY + toolbarHeight + ToolbarSpacing;
            Vector2 windowSize = new Vector2(outerX * 2 + frameWidth, tableTop + frameHeight + StatusSpacing + StatusHeight + BottomPadding);
            Image window = Win98WindowChrome.CreateWindow(theme, "FreeCellWindow", transform, windowSize, WindowOffsetY, Close, out titleLabel);
            windowRoot = window.gameObject;
            RectTransform windowRect = window.rectTransform;

            float toolbarX = outerX;
            Win98WindowChrome.CreatePushButton(theme, "NewGameButton", windowRect, toolbarX, toolbarY, ToolbarButtonWidth, toolbarHeight, out newGameLabel)
                .onClick.AddListener(NewRandomGame);
            toolbarX += ToolbarButtonWidth + 12f;
            Win98WindowChrome.CreatePushButton(theme, "SelectGameButton", windowRect, toolbarX, toolbarY, ToolbarButtonWidth, toolbarHeight, out selectGameLabel)
                .onClick.AddListener(ShowSelectDialog);
            toolbarX += ToolbarButtonWidth + 12f;
            undoButton = Win98WindowChrome.CreatePushButton(theme, "UndoButton", windowRect, toolbarX, toolbarY, ToolbarButtonWidth, toolbarHeight, out undoLabel);
            undoButton.onClick.AddListener(Undo);

            Image tableFrame = SyveTraUi.CreateSliced("TableFrame", windowRect, theme.InnerFrameSprite, 0.5208333f, false);
            SyveTraUi.PlaceTopLeft(tableFrame.rectTransform, outerX, tableTop, frameWidth, frameHeight);

            RectTransform viewport = SyveTraUi.CreateRect("Table", tableFrame.rectTransform);
            SyveTraUi.PlaceTopLeft(viewport, FramePadding, FramePadding, ViewportWidth, ViewportHeight);
            // The table gets its own Canvas and GraphicRaycaster so its cards receive pointer
            // events, and RectMask2D clips cards that are dragged past the table's edge.
            viewport.gameObject.AddComponent<Canvas>();
            viewport.gameObject.AddComponent<GraphicRaycaster>();
            viewport.gameObject.AddComponent<RectMask2D>();

            // Child order sets drawing order: felt, then empty slots, then cards, and the dialogs
            // built after them sit above the cards.
            SyveTraUi.Stretch(SyveTraUi.CreateImage("Felt", viewport, theme.WhiteSprite, theme.FeltColor, false).rectTransform);
            RectTransform slots = SyveTraUi.Stretch(SyveTraUi.CreateRect("Slots", viewport));
            for (int i = 0; i < 4; i++) CreateSlot(slots, FreeCellPile.Cell(i), theme.SlotSprite);
            for (int i = 0; i < 4; i++) CreateSlot(slots, FreeCellPile.Foundation(i), theme.FoundationSlotSprite);
            for (int i = 0; i < 8; i++) CreateSlot(slots, FreeCellPile.Column(i), theme.SlotSprite);

            cardsRect = SyveTraUi.Stretch(SyveTraUi.CreateRect("Cards", viewport));
            // One image per card id, built once and only moved afterwards. The last argument is
            // true for cards and false for slots, which matches cards being the objects that take
            // clicks and drags.
            for (int card = 0; card < 52; card++)
            {
                Image cardImage = SyveTraUi.CreateImage("Card" + card.ToString(System.Globalization.CultureInfo.InvariantCulture), cardsRect, theme.GetCardFace(card), Color.white, true);
                cardImage.rectTransform.sizeDelta = new Vector2(CardWidth * Px, CardHeight * Px);
                SolitaireCardView view = cardImage.gameObject.AddComponent<SolitaireCardView>();
                view.Card = card;
                view.Clicked += HandleCardClicked;
                view.DragStarted += HandleDragStarted;
                view.Dragged += HandleDragged;
                view.DragEnded += HandleDragEnded;
                cardImages[card] = cardImage;
            }

            BuildWinDialog(viewport);
            BuildSelectDialog(viewport);

            float statusY = tableTop + frameHeight + StatusSpacing;
            // Each status label takes half the frame width less one padding. The right label
            // starts at the frame's midpoint.
            float statusWidth = frameWidth * 0.5f - FramePadding;
            statusLeftLabel = SyveTraUi.CreateText("StatusLeft", windowRect, theme.WindowFont, null, 32f, Win98WindowChrome.TextBlack, TMPro.TextAlignmentOptions.MidlineLeft);
            SyveTraUi.PlaceTopLeft(statusLeftLabel.rectTransform, outerX + FramePadding, statusY, statusWidth, StatusHeight);
            statusRightLabel = SyveTraUi.CreateText("StatusRight", windowRect, theme.WindowFont, null, 32f, Win98WindowChrome.TextBlack, TMPro.TextAlignmentOptions.MidlineRight);
            SyveTraUi.PlaceTopLeft(statusRightLabel.rectTransform, outerX + frameWidth * 0.5f, statusY, statusWidth, StatusHeight);

            // The window starts hidden, and Open shows it.
            windowRoot.SetActive(false);
        }

        void CreateSlot(RectTransform parent, FreeCellPile pile, Sprite sprite)
        {
            Image image = SyveTraUi.CreateImage("Slot" + pile.Kind + pile.Index.ToString(System.Globalization.CultureInfo.InvariantCulture), parent, sprite, Color.white, false);
            Vector2 origin = GetPileOrigin(pile);
            // GetPileOrigin returns anchored coordinates with y negative going down, while
            // PlaceTopLeft takes a positive offset from the top as elsewhere in Build, so y is
            // negated.
            SyveTraUi.PlaceTopLeft(image.rectTransform, origin.x, -origin.y, CardWidth * Px, CardHeight * Px);
        }

        void BuildWinDialog(RectTransform viewport)
        {
            RectTransform panel;
            winDialog = Win98WindowChrome.CreateMessageBox(theme, "WinDialog", viewport, new Vector2(DialogWidth, DialogHeight), out panel, out winTitleLabel);
            winBodyLabel = SyveTraUi.CreateText("Body", panel, theme.WindowFont, null, 36f, Win98WindowChrome.TextBlack, TMPro.TextAlignmentOptions.Center);
            winBodyLabel.textWrappingMode = TMPro.TextWrappingModes.Normal;
            winBodyLabel.lineSpacing = StatusSpacing;
            SyveTraUi.PlaceTopLeft(winBodyLabel.rectTransform, StatusHeight, 112f, 944f, 268f);
            float buttonWidth = 220f;
            float buttonY = 400f;
            // The Yes and No buttons sit symmetrically about the panel's centre, with a gap of
            // BottomPadding on each side of the midline.
            Win98WindowChrome.CreatePushButton(theme, "YesButton", panel, DialogWidth * 0.5f - buttonWidth - BottomPadding, buttonY, buttonWidth, 64f, out winYesLabel)
                .onClick.AddListener(PlayAgainFromDialog);
            Win98WindowChrome.CreatePushButton(theme, "NoButton", panel, DialogWidth * 0.5f + BottomPadding, buttonY, buttonWidth, 64f, out winNoLabel)
                .onClick.AddListener(HideDialogs);
        }

        void BuildSelectDialog(RectTransform viewport)
        {
            RectTransform panel;
            selectDialog = Win98WindowChrome.CreateMessageBox(theme, "SelectGameDialog", viewport, new Vector2(900, 420), out panel, out selectTitleLabel);
            float promptY = 132f;
            selectPromptLabel = SyveTraUi.CreateText("Prompt", panel, theme.WindowFont, null, 36f, Win98WindowChrome.TextBlack, TMPro.TextAlignmentOptions.MidlineLeft);
            SyveTraUi.PlaceTopLeft(selectPromptLabel.rectTransform, StatusHeight, promptY, 520, 72f);
            // Input is capped at five characters, which is enough for the highest deal number,
            // 32000.
            selectField = Win98WindowChrome.CreateNumberField(theme, "GameNumber", panel, 600f, promptY, 240f, 72f, 5);
            // Pressing Enter in the field submits just as OK does.
            selectField.onSubmit.AddListener(delegate(string unused) { ConfirmSelectDialog(); });
            float buttonWidth = 220f;
            // OK and Cancel are centred about the 900-wide panel's midline, in the same way as the
            // win dialog's buttons.
            float buttonX = 900f * 0.5f - buttonWidth - BottomPadding;
            float buttonY = 320f;
            Win98WindowChrome.CreatePushButton(theme, "OkButton", panel, buttonX, buttonY, buttonWidth, 64f, out selectOkLabel).onClick.AddListener(ConfirmSelectDialog);
            Win98WindowChrome.CreatePushButton(theme, "CancelButton", panel, 900f * 0.5f + BottomPadding, buttonY, buttonWidth, 64f, out selectCancelLabel).onClick.AddListener(HideDialogs);
        }

        /// <summary>
        /// Abandons any drag and forces a full redraw of the new game. The win dialog stays open
        /// only when it belongs to this same game instance.
        /// </summary>
        void BindGame(FreeCellGame game)
        {
            CancelDrag();
            shownGame = game;
            shownVersion = -1;
            if (!ReferenceEquals(dialogGame, game) && winDialog != null) winDialog.SetActive(false);
            if (game != null) Redraw();
        }

        /// <summary>
        /// Repositions all 52 cards from the game's piles and then updates Undo, the title and the
        /// status.
        /// </summary>
        void Redraw()
        {
            FreeCellGame game = shownGame;
            if (game == null || windowRoot == null) return;
            shownVersion = game.Version;

            // A single running sibling index across all piles, so cells draw first, then
            // foundations, then columns. Within a pile, later cards sit above earlier ones.
            int order = 0;
            for (int i = 0; i < 4; i++) LayoutPile(game, FreeCellPile.Cell(i), ref order);
            for (int i = 0; i < 4; i++) LayoutPile(game, FreeCellPile.Foundation(i), ref order);
            for (int i = 0; i < 8; i++) LayoutPile(game, FreeCellPile.Column(i), ref order);
            if (undoButton != null) undoButton.interactable = game.CanUndo;
            RefreshTitle();
            RefreshStatus();
        }

        void LayoutPile(FreeCellGame game, FreeCellPile pile, ref int order)
        {
            IReadOnlyList<int> cards = game.GetCards(pile);
            Vector2 origin = GetPileOrigin(pile);
            // Cells and foundations use a step of 0 and stack exactly, which leaves the pile's
            // last card visible on top. Only columns fan out.
            int step = pile.Kind == FreeCellPileKind.Column ? GetFaceUpStep(cards.Count) : 0;
            for (int i = 0; i < cards.Count; i++)
            {
                int card = cards[i];
                PlaceCard(card, new Vector2(origin.x, origin.y - i * step * Px));
                cardImages[card].transform.SetSiblingIndex(order++);
            }
        }

        /// <summary>
        /// Shrinks the fan so a column's last card starts within the 166 units kept for fanning,
        /// using integer division. For 10 cards, 166/9 = 18 is clamped to 13; for 14 cards 166/13 =
        /// 12; for 20 cards 166/19 = 8 is raised to 9, so very long columns can run past the
        /// reserved room.
        /// </summary>
        static int GetFaceUpStep(int count)
        {
            if (count <= 1) return FaceUpStep;
            return Mathf.Clamp(166 / (count - 1), MinFaceUpStep, FaceUpStep);
        }

        /// <summary>
        /// Cells take slots 0-3 and foundations slots 4-7 of the top row, and columns take slots
        /// 0-7 of the lower row. For example, Foundation(1) has slot 5, giving x = (8 + 5 * 46) * 4
        /// = 952 and y = -8 * 4 = -32.
        /// </summary>
        static Vector2 GetPileOrigin(FreeCellPile pile)
        {
            int column;
            int row;
            switch (pile.Kind)
            {
                case FreeCellPileKind.Cell:
                    column = pile.Index;
                    row = TopRowY;
                    break;
                case FreeCellPileKind.Foundation:
                    column = 4 + pile.Index;
                    row = TopRowY;
                    break;
                default:
                    column = pile.Index;
                    row = ColumnsY;
                    break;
            }
            return new Vector2((TableMargin + column * (CardWidth + PileGap)) * Px,
                               -row * Px);
        }

        /// <summary>
        /// Anchors and pivot are pinned to the top-left, so anchoredPosition is the card's top-left
        /// corner measured from the table's top-left, with y negative downward.
        /// </summary>
        void PlaceCard(int card, Vector2 topLeft)
        {
            RectTransform rect = cardImages[card].rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = topLeft;
        }

        void RefreshTitle()
        {
            if (shownGame != null && HasLocalization())
                SyveTraUi.SetText(titleLabel, Loc.Format(TitleKey, shownGame.DealNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        void RefreshStatus()
        {
            FreeCellService service = Service;
            FreeCellGame game = shownGame;
            if (service == null || game == null || !HasLocalization()) return;
            SyveTraUi.SetText(statusLeftLabel, Loc.Format(StatusCardsLeftKey, game.CardsLeft.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            string rewardText;
            // The status shows a granted win reward first, then the already-paid notice for this
            // deal, and otherwise the reward a win would pay.
            if (service.HasWin && service.LastWin.RewardGranted)
            {
                rewardText = Loc.Format(StatusWonKey, Numbers.BigDoubleFormatter.FormatMoney(service.LastWin.Reward));
            }
            else if (service.IsDealPaid(game.DealNumber))
            {
                rewardText = Loc.Get(StatusPaidKey);
            }
            else
            {
                rewardText = Loc.Format(StatusRewardKey, Numbers.BigDoubleFormatter.FormatMoney(service.PreviewReward()));
            }
            SyveTraUi.SetText(statusRightLabel, rewardText);
        }

        void HandleCardClicked(SolitaireCardView view, PointerEventData eventData)
        {
            FreeCellService service = Service;
            FreeCellPile source;
            int index;
            // Only a double click on the last card of a pile, with no drag or dialog active, asks
            // the service for a quick move.
            if (service == null || dragging || IsDialogVisible || eventData.clickCount < 2 ||
                !TryFindCard(view.Card, out source, out index) ||
                index != shownGame.GetCards(source).Count - 1) return;
            Apply(service.TryQuickMove(source));
        }

        void HandleDragStarted(SolitaireCardView view, PointerEventData eventData)
        {
            FreeCellPile source;
            int index;
            Vector2 point;
            // A drag starts only when the game allows picking up from this card and the pointer
            // maps onto the table. If it is refused, the cards stay where Redraw put them.
            if (Service == null || IsDialogVisible || !TryFindCard(view.Card, out source, out index) ||
                !shownGame.CanPickUp(source, index) || !TryGetTablePoint(eventData, out point)) return;

            dragging = true;
            dragFrom = source;
            dragIndex = index;
            dragCards.Clear();
            IReadOnlyList<int> cards = shownGame.GetCards(source);
            // Collects the lead card and every card after it in the pile. Each goes to the end of
            // the sibling order so the lifted stack draws above all other cards, in pile order.
            for (int i = index; i < cards.Count; i++)
            {
                dragCards.Add(cards[i]);
                cardImages[cards[i]].transform.SetAsLastSibling();
            }
            // Keeping the pointer's offset from the lead card means the stack does not jump to the
            // pointer when the drag begins.
            dragOffset = point - cardImages[cards[index]].rectTransform.anchoredPosition;
        }

        void HandleDragged(SolitaireCardView view, PointerEventData eventData)
        {
            Vector2 point;
            if (!dragging || !TryGetTablePoint(eventData, out point)) return;
            // Cards in the dragged stack are fanned at the full FaceUpStep, whatever compression
            // the source column had.
            Vector2 leadTopLeft = point - dragOffset;
            for (int i = 0; i < dragCards.Count; i++)
            {
                PlaceCard(dragCards[i], leadTopLeft + new Vector2(0f, -i * FaceUpStep * Px));
            }
        }

        void HandleDragEnded(SolitaireCardView view, PointerEventData eventData)
        {
            if (!dragging) return;
            // The flag is cleared before the move and the redraws, so Update and Redraw treat the
            // table as idle again.
            dragging = false;
            FreeCellService service = Service;
            bool changed = false;
            FreeCellPile target;
            if (service != null && dragCards.Count > 0 && FindDropTarget(out target))
                changed = service.TryMove(dragFrom, dragIndex, target);
            dragCards.Clear();
            Apply(changed);
            // A failed or missing drop leaves Version unchanged, so Update would not redraw. This
            // explicit Redraw snaps the dragged cards back.
            if (!changed) Redraw();
        }

        /// <summary>
        /// Scores each legal target by how much the lead card's rect overlaps it. A non-empty
        /// column is measured at its last card's drawn position, and any other pile at its slot.
        /// The largest overlap wins, with ties going to the earlier pile in cell, foundation,
        /// column order, and no overlap means no drop.
        /// </summary>
        bool FindDropTarget(out FreeCellPile target)
        {
            target = default(FreeCellPile);
            Rect dragged = GetCardRect(cardImages[dragCards[0]].rectTransform.anchoredPosition);
            float bestOverlap = 0f;
            int pileCount = 16;
            for (int i = 0; i < pileCount; i++)
            {
                FreeCellPile candidate = i < 4
                    ? FreeCellPile.Cell(i)
                    : i < 8
                        ? FreeCellPile.Foundation(i - 4)
                        : FreeCellPile.Column(i - 8);
                if (!shownGame.CanMove(dragFrom, dragIndex, candidate)) continue;
                IReadOnlyList<int> cards = shownGame.GetCards(candidate);
                Vector2 topLeft = cards.Count > 0 && candidate.Kind == FreeCellPileKind.Column
                    ? cardImages[cards[cards.Count - 1]].rectTransform.anchoredPosition
                    : GetPileOrigin(candidate);
                float overlap = OverlapArea(dragged, GetCardRect(topLeft));
                if (overlap > bestOverlap)
                {
                    bestOverlap = overlap;
                    target = candidate;
                }
            }
            return bestOverlap > 0f;
        }

        static Rect GetCardRect(Vector2 topLeft)
        {
            // Rect takes its bottom edge as y, so the card's height is subtracted from the
            // top-left y, since y grows upward.
            return new Rect(topLeft.x, topLeft.y - CardHeight * Px, CardWidth * Px, CardHeight * Px);
        }

        static float OverlapArea(Rect a, Rect b)
        {
            float width = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float height = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            // Written as !(x > 0) so that a negative width or height, meaning no intersection, and
            // NaN all yield 0.
            return !(width > 0f) || !(height > 0f) ? 0f : width * height;
        }

        bool TryGetTablePoint(PointerEventData eventData, out Vector2 point)
        {
            point = Vector2.zero;
            Vector2 local;
            if (cardsRect == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(cardsRect, eventData.position, eventData.pressEventCamera, out local)) return false;
            Rect rect = cardsRect.rect;
            // Shifts the local point from the rect's pivot to its top-left corner, so it uses the
            // same frame as the cards' anchoredPositions. That keeps dragOffset and drag placement
            // consistent.
            point = new Vector2(local.x - rect.xMin, local.y - rect.yMax);
            return true;
        }

        /// <summary>
        /// Linear search over all 16 piles in cell, foundation, column order. It returns the first
        /// match, or false for a negative id or no shown game.
        /// </summary>
        bool TryFindCard(int card, out FreeCellPile pile, out int index)
        {
            pile = default(FreeCellPile);
            index = -1;
            FreeCellGame game = shownGame;
            if (game == null || card < 0) return false;
            int pileCount = 16;
            for (int p = 0; p < pileCount; p++)
            {
                FreeCellPile candidate = p < 4
                    ? FreeCellPile.Cell(p)
                    : p < 8
                        ? FreeCellPile.Foundation(p - 4)
                        : FreeCellPile.Column(p - 8);
                IReadOnlyList<int> cards = game.GetCards(candidate);
                for (int i = 0; i < cards.Count; i++)
                {
                    if (cards[i] != card) continue;
                    pile = candidate;
                    index = i;
                    return true;
                }
            }
            return false;
        }

        void CancelDrag()
        {
            if (!dragging) return;
            dragging = false;
            dragCards.Clear();
            // Forces the next Update to redraw, which returns any cards left under the pointer to
            // their piles.
            shownVersion = -1;
        }

        /// <summary>
        /// A successful move plays the card sound and redraws at once instead of waiting for
        /// Update's version check.
        /// </summary>
        void Apply(bool changed)
        {
            if (!changed) return;
            SyveTraAudio.Play(theme.CardPlaceClip, theme.CardVolume);
            Redraw();
        }

        void NewRandomGame()
        {
            FreeCellService service = Service;
            if (service == null) return;
            HideDialogs();
            // The service makes the new deal, and binding right away avoids showing the old table
            // for a frame.
            service.NewRandomDeal();
            BindGame(service.Game);
        }

        void Undo()
        {
            // Undo is ignored while dragging or while a dialog is open, so it cannot change piles
            // under a lifted stack or behind a dialog.
            if (!dragging && !IsDialogVisible) Apply(Service != null && Service.Undo());
        }

        void ShowWinDialog()
        {
            CancelDrag();
            HideDialogs();
            // Recording the game here is what stops Update from reopening the dialog on each frame
            // while service.HasWin stays true.
            dialogGame = shownGame;
            winDialog.SetActive(true);
            winDialog.transform.SetAsLastSibling();
            RefreshWinDialogText();
            SyveTraAudio.Play(theme.WinClip, 1f);
            // Redraws so the status line switches to the won text at once.
            Redraw();
        }

        void PlayAgainFromDialog()
        {
            NewRandomGame();
        }

        void ShowSelectDialog()
        {
            if (Service == null || selectDialog == null) return;
            CancelDrag();
            HideDialogs();
            selectDialog.SetActive(true);
            selectDialog.transform.SetAsLastSibling();
            RefreshSelectDialogText();
            // Prefills the current deal number and selects all of it, so typing replaces it.
            selectField.text = shownGame != null ? shownGame.DealNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            selectField.ActivateInputField();
            selectField.selectionAnchorPosition = 0;
            selectField.selectionFocusPosition = selectField.text.Length;
        }

        void ConfirmSelectDialog()
        {
            FreeCellService service = Service;
            if (service == null || selectDialog == null || !selectDialog.activeSelf) return;
            // Unreadable input falls back to 0, which the range check below rejects.
            int dealNumber = Win98WindowChrome.ReadInt(selectField, 0);
            // Out-of-range numbers keep the dialog open and refocus the field. Only 1..32000
            // starts a new deal.
            if (dealNumber < 1 || dealNumber > 32000)
            {
                selectField.ActivateInputField();
                return;
            }
            HideDialogs();
            service.NewDeal(dealNumber);
            BindGame(service.Game);
        }

        void HideDialogs()
        {
            SyveTraUi.SetActive(winDialog != null ? winDialog.transform : null, false);
            SyveTraUi.SetActive(selectDialog != null ? selectDialog.transform : null, false);
        }

        void RefreshWinDialogText()
        {
            FreeCellService service = Service;
            if (service == null || !HasLocalization()) return;
            FreeCellWinResult result = service.LastWin;
            // The reward line reports a granted reward, an already-paid deal, or no reward. The
            // body then joins the win message, that line and the play-again prompt with newlines.
            string reward = result.RewardGranted
                ? Loc.Format(WinRewardKey, Numbers.BigDoubleFormatter.FormatMoney(result.Reward))
                : Loc.Get(result.AlreadyPaid ? WinAlreadyPaidKey : WinNoRewardKey);
            SyveTraUi.SetText(winTitleLabel, Loc.Format(TitleKey, result.DealNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            SyveTraUi.SetText(winBodyLabel, Loc.Format(WinMessageKey, result.DealNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "\n" + reward + "\n" + Loc.Get(WinPlayAgainKey));
            SyveTraUi.SetText(winYesLabel, Loc.Get(YesKey));
            SyveTraUi.SetText(winNoLabel, Loc.Get(NoKey));
        }

        void RefreshSelectDialogText()
        {
            if (!HasLocalization()) return;
            SyveTraUi.SetText(selectTitleLabel, Loc.Get(SelectTitleKey));
            // The prompt is formatted with the same bounds, 1 and 32000, that ConfirmSelectDialog
            // enforces.
            SyveTraUi.SetText(selectPromptLabel, Loc.Format(SelectPromptKey, 1.ToString(System.Globalization.CultureInfo.InvariantCulture), 32000.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            SyveTraUi.SetText(selectOkLabel, Loc.Get(OkKey));
            SyveTraUi.SetText(selectCancelLabel, Loc.Get(CancelKey));
        }

        /// <summary>
        /// Runs on Open and on each language change. Open dialogs are refreshed too, while hidden
        /// dialogs get their text when they are shown.
        /// </summary>
        void RefreshLocalizedContent()
        {
            if (windowRoot == null || !HasLocalization()) return;
            SyveTraUi.SetText(newGameLabel, Loc.Get(NewGameKey));
            SyveTraUi.SetText(selectGameLabel, Loc.Get(SelectGameKey));
            SyveTraUi.SetText(undoLabel, Loc.Get(UndoKey));
            if (winDialog != null && winDialog.activeSelf) RefreshWinDialogText();
            if (selectDialog != null && selectDialog.activeSelf) RefreshSelectDialogText();
            RefreshTitle();
            RefreshStatus();
        }

        /// <summary>
        /// When the root has not changed, only a replaced context is rebound. A new root replaces
        /// the old subscription, and the current context is bound immediately because the event
        /// only reports later changes.
        /// </summary>
        void BindGameRoot()
        {
            InternetCafeGameRoot nextRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            if (gameRoot == nextRoot)
            {
                if (gameRoot != null && gameRoot.HasContext && !ReferenceEquals(context, gameRoot.Context))
                    BindContext(gameRoot.Context);
                return;
            }
            UnbindGameRoot();
            gameRoot = nextRoot;
            if (gameRoot == null)
            {
                BindContext(null);
                return;
            }
            gameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            BindContext(gameRoot.HasContext ? gameRoot.Context : null);
        }

        void UnbindGameRoot()
        {
            if (gameRoot != null) gameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            gameRoot = null;
        }

        void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext);
        }

        /// <summary>
        /// Ignores repeated binds of the same context. A real switch clears the shown and dialog
        /// games. If a previous context existed, the window closes; the first bind leaves it open.
        /// It then binds the new service's game when the window has been built.
        /// </summary>
        void BindContext(InternetCafeGameContext runtimeContext)
        {
            if (ReferenceEquals(context, runtimeContext)) return;
            bool hadContext = context != null;
            context = runtimeContext;
            shownGame = null;
            dialogGame = null;
            if (hadContext) Close();
            FreeCellService service = Service;
            if (service != null && windowRoot != null) BindGame(service.Game);
        }

        void BindLanguageChangedEvent()
        {
            // Subscribes once. The handle is kept so OnDisable and OnDestroy can dispose of it,
            // and the next OnEnable subscribes again.
            if (languageChangedSubscription == null && InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(delegate(LanguageChanged _)
                {
                    RefreshLocalizedContent();
                });
            }
        }

        void ClearLanguageChangedEvent()
        {
            if (languageChangedSubscription != null) languageChangedSubscription.Dispose();
            languageChangedSubscription = null;
        }

        /// <summary>
        /// Every text refresh checks this first, so the labels keep their old text until a
        /// localization exists.
        /// </summary>
        static bool HasLocalization()
        {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null;
        }
    }
}
