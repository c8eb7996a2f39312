/*
 * Builds and runs a windowed solitaire table in Unity UI, showing a stock, a waste pile,
 * foundations and tableau columns from the current SolitaireService game. Create loads and checks
 * the theme and adds the component to a new layer. Awake then builds the widget tree once, with
 * one reusable image per card id. Each frame, Update polls the service's game: it advances the
 * clock, opens the win dialog once per won game, and lays out every pile again when the game's
 * Version changes. Clicks and drags on card views call service moves, and Apply redraws after
 * them. The runtime context comes from the InternetCafeGameRoot singleton and is rebound when its
 * RuntimeContextChanged event fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class SolitaireWindowView : MonoBehaviour
    {
        private const string LayerName = "SolitaireLayer";
        private const string TitleKey = "solitaire.window.title";
        private const string DealKey = "solitaire.toolbar.deal";
        private const string UndoKey = "solitaire.toolbar.undo";
        private const string StatusMovesTimeKey = "solitaire.status.moves_time";
        private const string StatusRewardKey = "solitaire.status.reward";
        private const string StatusWonKey = "solitaire.status.won";
        private const string WinMessageKey = "solitaire.win.message";
        private const string WinRewardKey = "solitaire.win.reward";
        private const string WinNoRewardKey = "solitaire.win.no_reward";
        private const string WinDealAgainKey = "solitaire.win.deal_again";
        private const string WinYesKey = "solitaire.win.yes";
        private const string WinNoKey = "solitaire.win.no";
        private const string ScoringStandardKey = "solitaire.toolbar.scoring_standard";
        private const string ScoringVegasKey = "solitaire.toolbar.scoring_vegas";
        private const string StatusVegasScoreKey = "solitaire.status.vegas_score";
        private const string StatusVegasPaysKey = "solitaire.status.vegas_pays";
        private const string StatusVegasPaidKey = "solitaire.status.vegas_paid";
        /// <summary>
        /// Layout is worked out in small table units and multiplied by Px into UI pixels. A card of
        /// 40x56 units is therefore 160x224 pixels.
        /// </summary>
        private const float Px = 4f;
        private const int CardWidth = 40;
        private const int CardHeight = 56;
        private const int TableMargin = 8;
        private const int PileGap = 8;
        private const int TopRowY = 8;
        private const int TableauY = 74;
        /// <summary>
        /// Seven columns plus six gaps plus both margins: 280 + 48 + 16 = 344 units, so
        /// ViewportWidth is 1376 pixels.
        /// </summary>
        private const int TableWidth = CardWidth * 7 + PileGap * 6 + TableMargin * 2;
        /// <summary>
        /// Vertical table extent in units, used only to work out how far tableau fans may reach.
        /// ViewportHeight (1120) is this value times Px.
        /// </summary>
        private const int TableHeight = 280;
        private const int TableBottomMargin = 4;
        /// <summary>
        /// Vertical offsets in units between stacked tableau cards. A face-down card takes
        /// FaceDownStep, and a face-up card takes FaceUpStep unless GetFaceUpStep shrinks it,
        /// though never below MinFaceUpStep.
        /// </summary>
        private const int FaceDownStep = 4;
        private const int FaceUpStep = 13;
        private const int WasteFanStep = 12;
        /// <summary>
        /// When more than one card is drawn at a time, only the top few waste cards fan out
        /// sideways by WasteFanStep units each.
        /// </summary>
        private const int WasteFanCards = 3;
        private const float ScoringButtonWidth = 340f;
        private const int MinFaceUpStep = 10;
        private const float ViewportWidth = TableWidth * Px;
        private const float ViewportHeight = 1120f;
        private const float FramePadding = 8f;
        private const float SidePadding = 24f;
        private const float TitleBarHeight = 92f;
        private const float ToolbarHeight = 64f;
        private const float ToolbarSpacing = 10f;
        private const float ToolbarButtonWidth = 200f;
        private const float StatusSpacing = 12f;
        private const float StatusHeight = 48f;
        private const float BottomPadding = 16f;
        private const float WindowOffsetY = 50f;
        /// <summary>
        /// Caps the time added to the game per frame, so one long frame adds at most 0.1 s to the
        /// game clock.
        /// </summary>
        private const float MaxFrameDeltaSeconds = 0.1f;
        private const float DialogWidth = 1040f;
        private const float DialogHeight = 500f;
        private const float WindowFramePixelsPerUnitMultiplier = 0.66f;
        private const float ChromePixelsPerUnitMultiplier = 0.5208333f;
        private static readonly Color TextBlack = new Color32(0, 0, 0, 255);

        private SolitaireTheme theme;
        private GameObject windowRoot;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI dealLabel;
        private TextMeshProUGUI undoLabel;
        private Button undoButton;
        private Button scoringButton;
        private TextMeshProUGUI scoringLabel;
        private TextMeshProUGUI statusLeftLabel;
        private TextMeshProUGUI statusRightLabel;
        private RectTransform cardsRect;
        private Image stockSlot;
        private GameObject dialogRoot;
        private TextMeshProUGUI dialogTitleLabel;
        private TextMeshProUGUI dialogBodyLabel;
        private TextMeshProUGUI dialogYesLabel;
        private TextMeshProUGUI dialogNoLabel;
        private InternetCafeGameRoot gameRoot;
        private InternetCafeGameContext context;
        private SolitaireGame shownGame;
        private SolitaireGame dialogGame;
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Indexed by card id from 0 to SolitaireCard.Count - 1. The same image objects are reused
        /// and moved on every redraw, never created again.
        /// </summary>
        private readonly SolitaireCardView[] cardViews = new SolitaireCardView[SolitaireCard.Count];
        private readonly Image[] cardImages = new Image[SolitaireCard.Count];
        /// <summary>
        /// Card ids being dragged, from the grabbed card up to the top of its pile, in pile order.
        /// </summary>
        private readonly List<int> dragCards = new List<int>();
        /// <summary>
        /// Game.Version last drawn. The -1 value never matches a real version, so it forces the
        /// next Update to redraw.
        /// </summary>
        private int shownVersion = -1;
        /// <summary>
        /// Whole elapsed second last written to the status bar. Setting it to -1 forces a status
        /// refresh on the next Update.
        /// </summary>
        private int statusSecond = -1;
        private bool dragging;
        private SolitairePile dragFrom;
        private int dragIndex;
        /// <summary>
        /// Pointer position minus the grabbed card's top-left corner, so the card keeps its place
        /// under the pointer while it moves.
        /// </summary>
        private Vector2 dragOffset;
        /// <summary>
        /// Tableau spacing of the source pile when the drag began, so the dragged fan keeps the
        /// same spacing it had on the table.
        /// </summary>
        private int dragStep = FaceUpStep;

        /// <summary>
        /// The window is the frame built in Build, not this layer object. The layer can stay active
        /// while the window is hidden.
        /// </summary>
        public bool IsVisible => windowRoot != null && windowRoot.activeSelf;

        /// <summary>
        /// Returns null, after logging a warning, when there is no parent or the theme asset is
        /// missing or incomplete. Callers must handle a null view.
        /// </summary>
        public static SolitaireWindowView Create(Transform layerParent, int siblingIndex)
        {
            if (layerParent == null)
            {
                return null;
            }

            var asset = SolitaireTheme.Load();
            if (asset == null)
            {
                Debug.LogWarning("Solitaire theme is missing at Resources/InternetCafeIdle/SolitaireTheme. Run Tools/Internet Cafe Idle/Solitaire/Build Theme Asset.");
                return null;
            }

            if (!asset.HasRequiredAssets(out string missing))
            {
                Debug.LogWarning("Solitaire theme is incomplete (" + missing + " is empty).", asset);
                return null;
            }

            var go = SyveTraUi.CreateRect(LayerName, layerParent);
            SyveTraUi.Stretch(go);
            // The new layer is already a child, so childCount - 1 is the last valid index and the
            // clamp can place it anywhere, including at the end.
            go.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, layerParent.childCount - 1));
            // The object is deactivated before AddComponent, so Awake waits until theme is
            // assigned. Reactivating it then runs Awake, which builds the UI, and OnEnable.
            go.gameObject.SetActive(false);
            var view = go.gameObject.AddComponent<SolitaireWindowView>();
            view.theme = asset;
            go.gameObject.SetActive(true);
            return view;
        }

        private void Awake()
        {
            // Awake on an instance that Create did not set up has no theme and builds nothing.
            // windowRoot then stays null, and Open and Close do nothing.
            if (theme != null)
            {
                Build();
            }
        }

        private void OnEnable()
        {
            BindGameRoot();
            BindLanguageChangedEvent();
        }

        private void OnDisable()
        {
            UnbindGameRoot();
            ClearLanguageChangedEvent();
            // Context is cleared directly rather than through BindContext. Re-enabling then binds
            // as a first bind and skips the Close that BindContext runs when switching contexts.
            context = null;
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
        }

        private void Update()
        {
            var service = Service;
            if (!IsVisible || service == null)
            {
                return;
            }

            // The service may replace its Game object, for example on a new deal. A reference
            // check rebinds to the new one.
            var game = service.Game;
            if (!ReferenceEquals(game, shownGame))
            {
                BindGame(game);
            }

            // The game clock stands still while the win dialog is open.
            if (!IsDialogVisible)
            {
                game.AdvanceTime(Mathf.Min(Time.unscaledDeltaTime, MaxFrameDeltaSeconds));
            }

            // dialogGame records the game the dialog was shown for, so a win opens the dialog
            // once. Pressing No keeps it closed for the rest of that game.
            if (service.HasWin && !ReferenceEquals(dialogGame, game))
            {
                ShowWinDialog(service);
            }

            // No redraw happens while dragging, because a redraw would snap the dragged cards back
            // to their piles. Without a version change, only the status text is refreshed, once
            // per whole second.
            if (!dragging && shownVersion != game.Version)
            {
                Redraw();
            }
            else if (Mathf.FloorToInt((float)game.ElapsedSeconds) != statusSecond)
            {
                RefreshStatus();
            }
        }

        public void Open()
        {
            if (windowRoot == null)
            {
                return;
            }

            // Binding again here picks up a game root or context that did not exist yet when
            // OnEnable ran.
            BindGameRoot();
            windowRoot.SetActive(true);
            windowRoot.transform.SetAsLastSibling();
            RefreshLocalizedContent();
            var service = Service;
            if (service != null)
            {
                BindGame(service.Game);
            }
        }

        public void Close()
        {
            if (windowRoot == null)
            {
                return;
            }

            // Any drag is dropped before hiding, so no half-dragged cards are left when the window
            // opens again.
            CancelDrag();
            windowRoot.SetActive(false);
            var service = Service;
            // In Vegas scoring, closing a started game that has not been won replaces it with a
            // new deal through the service.
            if (service != null && service.Scoring == SolitaireScoring.Vegas
                && service.Game != null && service.Game.HasStarted && !service.HasWin)
            {
                service.NewDeal();
            }
        }

        public void HandleEscape()
        {
            if (IsDialogVisible)
            {
                HideDialog();
                return;
            }

            Close();
        }

        /// <summary>
        /// A higher sibling index draws in front. Moving this layer to the other layer's index puts
        /// it on the requested side. For example, with this layer at 0 and the other at 2, asking
        /// for front gives this 2 and the other 1.
        /// </summary>
        public void PlaceLayer(Transform otherLayer, bool inFront)
        {
            if (otherLayer == null || otherLayer.parent != transform.parent)
            {
                return;
            }

            int other = otherLayer.GetSiblingIndex();
            int mine = transform.GetSiblingIndex();
            // Nothing moves when the layer is already on the requested side.
            if ((inFront && mine < other) || (!inFront && mine > other))
            {
                transform.SetSiblingIndex(other);
            }
        }

        public bool IsInFrontOf(Transform otherLayer)
        {
            return otherLayer != null && otherLayer.parent == transform.parent
                && transform.GetSiblingIndex() > otherLayer.GetSiblingIndex();
        }

        private SolitaireService Service => context == null ? null : context.Solitaire;

        private bool IsDialogVisible => dialogRoot != null && dialogRoot.activeSelf;

        /// <summary>
        /// The window is built in one fixed order: frame, title, close button, toolbar, table with
        /// slots, cards and dialog, then status bar. Later siblings draw on top, so cards cover
        /// slots and the dialog covers cards.
        /// </summary>
        private void Build()
        {
            const float frameWidth = ViewportWidth + FramePadding * 2f;
            const float frameHeight = ViewportHeight + FramePadding * 2f;
            float toolbarY = TitleBarHeight;
            float rowTopY = toolbarY + ToolbarHeight + ToolbarSpacing;
            var frame = SyveTraUi.CreateSliced("SolitaireWindow", transform, theme.WindowFrameSprite, WindowFramePixelsPerUnitMultiplier);
            windowRoot = frame.gameObject;
            var root = frame.rectTransform;
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = new Vector2(0f, WindowOffsetY);
            // With these constants the toolbar sits at 92 and the table row starts at 92 + 64 + 10
            // = 166. The window size is 48 + 1392 = 1440 by 166 + 1136 + 12 + 48 + 16 = 1378
            // pixels.
            root.sizeDelta = new Vector2(SidePadding * 2f + frameWidth, rowTopY + frameHeight + StatusSpacing + StatusHeight + BottomPadding);

            titleLabel = SyveTraUi.CreateText("TitleTXT", root, theme.WindowFont, null, StatusHeight, Color.white, TextAlignmentOptions.MidlineLeft);
            var titleRect = titleLabel.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.sizeDelta = new Vector2(-116f, 74f);
            titleRect.anchoredPosition = new Vector2(-30f, -6f);

            var closeButton = SyveTraUi.CreateSliced("CloseButton", root, theme.WindowButtonSprite, ChromePixelsPerUnitMultiplier);
            var closeRect = closeButton.rectTransform;
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.sizeDelta = new Vector2(ToolbarHeight, ToolbarHeight);
            closeRect.anchoredPosition = new Vector2(-12f, -12f);
            var closeIcon = SyveTraUi.CreateImage("Icon", closeRect, theme.WindowCloseIconSprite, Color.white);
            SyveTraUi.Stretch(closeIcon.rectTransform);
            var closeButtonComponent = SyveTraUi.AddButton(closeButton);
            closeButtonComponent.onClick.AddListener(Close);
            ButtonClickSfx.Ensure(closeButtonComponent);

            CreatePushButton("DealButton", root, SidePadding, toolbarY, ToolbarButtonWidth, ToolbarHeight, out dealLabel)
                .onClick.AddListener(Deal);
            undoButton = CreatePushButton("UndoButton", root, SidePadding + ToolbarButtonWidth + 12f, toolbarY, ToolbarButtonWidth, ToolbarHeight, out undoLabel);
            undoButton.onClick.AddListener(Undo);
            // The scoring button sits after two 200-pixel buttons with 12-pixel gaps, at x = 24 +
            // 212 * 2 = 448. It stays hidden until RefreshScoringButton decides to show it.
            scoringButton = CreatePushButton("ScoringButton", root, SidePadding + (ToolbarButtonWidth + 12f) * 2f, toolbarY, ScoringButtonWidth, ToolbarHeight, out scoringLabel);
            scoringButton.onClick.AddListener(ToggleScoring);
            scoringButton.gameObject.SetActive(false);

            var tableFrame = SyveTraUi.CreateSliced("TableFrame", root, theme.InnerFrameSprite, ChromePixelsPerUnitMultiplier, raycastTarget: false);
            SyveTraUi.PlaceTopLeft(tableFrame.rectTransform, SidePadding, rowTopY, frameWidth, frameHeight);

            var table = SyveTraUi.CreateRect("Table", tableFrame.rectTransform);
            SyveTraUi.PlaceTopLeft(table, FramePadding, FramePadding, ViewportWidth, ViewportHeight);
            // The table gets its own nested Canvas and GraphicRaycaster, so its images are drawn
            // and hit-tested as a separate canvas. RectMask2D clips anything dragged past the
            // felt.
            table.gameObject.AddComponent<Canvas>();
            table.gameObject.AddComponent<GraphicRaycaster>();
            table.gameObject.AddComponent<RectMask2D>();
            var felt = SyveTraUi.CreateImage("Felt", table, theme.WhiteSprite, theme.FeltColor);
            SyveTraUi.Stretch(felt.rectTransform);
            var slots = SyveTraUi.Stretch(SyveTraUi.CreateRect("Slots", table));
            // Only the stock slot takes clicks, so an empty stock can be clicked to draw or
            // recycle. Its sprite changes later in Redraw.
            stockSlot = CreateSlot(slots, SolitairePile.Stock, theme.RecycleSlotSprite, true);
            CreateSlot(slots, SolitairePile.Waste, theme.SlotSprite, false);
            for (int i = 0; i < SolitairePile.FoundationCount; i++)
            {
                CreateSlot(slots, SolitairePile.Foundation(i), theme.FoundationSlotSprite, false);
            }

            for (int i = 0; i < SolitairePile.TableauCount; i++)
            {
                CreateSlot(slots, SolitairePile.Tableau(i), theme.SlotSprite, false);
            }

            cardsRect = SyveTraUi.Stretch(SyveTraUi.CreateRect("Cards", table));
            // One image and card view is made for every card id, starting as a card back. All four
            // pointer events go to this window's handlers.
            for (int card = 0; card < SolitaireCard.Count; card++)
            {
                var image = SyveTraUi.CreateImage("Card" + card.ToString(CultureInfo.InvariantCulture), cardsRect, theme.CardBackSprite, Color.white, true);
                image.rectTransform.sizeDelta = new Vector2(CardWidth, CardHeight) * Px;
                var cardView = image.gameObject.AddComponent<SolitaireCardView>();
                cardView.Card = card;
                cardView.Clicked += HandleCardClicked;
                cardView.DragStarted += HandleDragStarted;
                cardView.Dragged += HandleDragged;
                cardView.DragEnded += HandleDragEnded;
                cardImages[card] = image;
                cardViews[card] = cardView;
            }

            // The dialog is built inside the table after the cards, so it covers only the table
            // area and draws above every card.
            BuildDialog(table);

            float statusY = rowTopY + frameHeight + StatusSpacing;
            float statusWidth = frameWidth * 0.5f - FramePadding;
            statusLeftLabel = SyveTraUi.CreateText("StatusLeft", root, theme.WindowFont, null, 32f, TextBlack, TextAlignmentOptions.MidlineLeft);
            SyveTraUi.PlaceTopLeft(statusLeftLabel.rectTransform, SidePadding + FramePadding, statusY, statusWidth, StatusHeight);
            statusRightLabel = SyveTraUi.CreateText("StatusRight", root, theme.WindowFont, null, 32f, TextBlack, TextAlignmentOptions.MidlineRight);
            SyveTraUi.PlaceTopLeft(statusRightLabel.rectTransform, SidePadding + frameWidth * 0.5f, statusY, statusWidth, StatusHeight);
            GameWindowDragHandle.Attach(root, TitleBarHeight);

            windowRoot.SetActive(false);
        }

        private Image CreateSlot(RectTransform parent, SolitairePile pile, Sprite sprite, bool clickable)
        {
            var image = SyveTraUi.CreateImage("Slot" + pile.Kind.ToString() + pile.Index.ToString(CultureInfo.InvariantCulture), parent, sprite, Color.white, clickable);
            Vector2 origin = GetPileOrigin(pile);
            // GetPileOrigin returns a negative y, because anchored positions point down from the
            // top. Negating it gives the downward offset that PlaceTopLeft takes elsewhere, as
            // with toolbarY.
            SyveTraUi.PlaceTopLeft(image.rectTransform, origin.x, -origin.y, CardWidth * Px, CardHeight * Px);
            if (clickable)
            {
                var view = image.gameObject.AddComponent<SolitaireCardView>();
                view.Slot = pile;
                view.Clicked += HandleSlotClicked;
            }

            return image;
        }

        private Button CreatePushButton(string name, Transform parent, float x, float y, float width, float height, out TextMeshProUGUI label)
        {
            var image = SyveTraUi.CreateSliced(name, parent, theme.PushButtonSprite, ChromePixelsPerUnitMultiplier);
            SyveTraUi.PlaceTopLeft(image.rectTransform, x, y, width, height);
            var button = SyveTraUi.AddButton(image);
            // The pressed-state sprite swap is set up only when the theme has a pressed sprite.
            // Otherwise the button keeps its default transition.
            if (theme.PushButtonPressedSprite != null)
            {
                button.transition = Selectable.Transition.SpriteSwap;
                var states = button.spriteState;
                states.pressedSprite = theme.PushButtonPressedSprite;
                button.spriteState = states;
            }

            ButtonClickSfx.Ensure(button);
            label = SyveTraUi.CreateText("Label", image.rectTransform, theme.WindowFont, null, 34f, TextBlack, TextAlignmentOptions.Center);
            SyveTraUi.Stretch(label.rectTransform);
            return button;
        }

        private void BuildDialog(RectTransform viewport)
        {
            // A fully transparent image stretched over the table, made with the same flag as the
            // clickable slots. It sits over the cards while the dialog is open.
            var root = SyveTraUi.CreateImage("WinDialog", viewport, null, new Color(0f, 0f, 0f, 0f), true);
            SyveTraUi.Stretch(root.rectTransform);
            dialogRoot = root.gameObject;
            var box = SyveTraUi.CreateSliced("MessageBox", root.rectTransform, theme.WindowFrameSprite, WindowFramePixelsPerUnitMultiplier).rectTransform;
            box.anchorMin = new Vector2(0.5f, 0.5f);
            box.anchorMax = new Vector2(0.5f, 0.5f);
            box.pivot = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = Vector2.zero;
            box.sizeDelta = new Vector2(DialogWidth, DialogHeight);

            dialogTitleLabel = SyveTraUi.CreateText("TitleTXT", box, theme.WindowFont, null, 44f, Color.white, TextAlignmentOptions.MidlineLeft);
            var titleRect = dialogTitleLabel.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.sizeDelta = new Vector2(-60f, 74f);
            titleRect.anchoredPosition = new Vector2(0f, -6f);

            dialogBodyLabel = SyveTraUi.CreateText("Body", box, theme.WindowFont, null, 36f, TextBlack, TextAlignmentOptions.Center);
            dialogBodyLabel.textWrappingMode = TextWrappingModes.Normal;
            dialogBodyLabel.lineSpacing = StatusSpacing;
            // The body keeps a StatusHeight (48) inset on each side, so its width is 1040 - 96 =
            // 944 pixels.
            SyveTraUi.PlaceTopLeft(dialogBodyLabel.rectTransform, StatusHeight, 112f, DialogWidth - 2f * StatusHeight, 268f);

            const float buttonWidth = 220f;
            const float buttonY = 400f;
            // Yes and No sit on either side of the dialog's centre, each BottomPadding (16) pixels
            // from it.
            CreatePushButton("YesButton", box, DialogWidth * 0.5f - buttonWidth - BottomPadding, buttonY, buttonWidth, ToolbarHeight, out dialogYesLabel)
                .onClick.AddListener(DealAgainFromDialog);
            CreatePushButton("NoButton", box, DialogWidth * 0.5f + BottomPadding, buttonY, buttonWidth, ToolbarHeight, out dialogNoLabel)
                .onClick.AddListener(HideDialog);
            dialogRoot.SetActive(false);
        }

        /// <summary>
        /// Any drag is cancelled and both sentinels are reset, so the new game is drawn in full.
        /// The dialog stays open only when it belongs to this same game.
        /// </summary>
        private void BindGame(SolitaireGame game)
        {
            CancelDrag();
            shownGame = game;
            shownVersion = -1;
            statusSecond = -1;
            if (!ReferenceEquals(dialogGame, game))
            {
                SyveTraUi.SetActive(dialogRoot != null ? dialogRoot.transform : null, false);
            }

            if (game != null)
            {
                Redraw();
            }
        }

        private void Redraw()
        {
            var game = shownGame;
            if (game == null || windowRoot == null)
            {
                return;
            }

            // Version is stored first, so Update does not redraw again until the game changes.
            shownVersion = game.Version;
            // One running sibling order across all piles, in the order stock, waste, foundations,
            // tableau. Within a pile, later cards get higher indices and draw on top of earlier
            // ones.
            int order = 0;
            LayoutPile(game, SolitairePile.Stock, ref order);
            LayoutPile(game, SolitairePile.Waste, ref order);
            for (int i = 0; i < SolitairePile.FoundationCount; i++)
            {
                LayoutPile(game, SolitairePile.Foundation(i), ref order);
            }

            for (int i = 0; i < SolitairePile.TableauCount; i++)
            {
                LayoutPile(game, SolitairePile.Tableau(i), ref order);
            }

            // The recycle sprite shows only when the stock is empty, the waste has cards and the
            // game allows a redeal. Otherwise the plain slot sprite shows.
            bool empty = game.GetCards(SolitairePile.Stock).Count == 0;
            SyveTraUi.SetSprite(stockSlot, empty && game.GetCards(SolitairePile.Waste).Count > 0 && game.CanRedeal
                ? theme.RecycleSlotSprite
                : theme.SlotSprite);
            if (undoButton != null)
            {
                undoButton.interactable = game.CanUndo;
            }

            RefreshScoringButton();
            RefreshStatus();
        }

        // Vegas mode is a hidden unlock: the toolbar button to leave it for
        // standard scoring stays visible so the choice can be reversed.
        private void RefreshScoringButton()
        {
            var service = Service;
            if (scoringButton == null || service == null)
            {
                return;
            }

            // Standard scoring needs no unlock, but the button still shows only once Vegas is
            // unlocked.
            bool vegas = service.Scoring == SolitaireScoring.Vegas;
            bool visible = vegas || IsVegasUnlocked();
            if (scoringButton.gameObject.activeSelf != visible)
            {
                scoringButton.gameObject.SetActive(visible);
            }

            // The label names the current mode, and clicking it switches to the other mode.
            if (visible && HasLocalization())
            {
                SyveTraUi.SetText(scoringLabel, Loc.Get(vegas ? ScoringVegasKey : ScoringStandardKey));
            }
        }

        private bool IsVegasUnlocked()
        {
            return context != null && context.Research != null
                && context.Research.IsGameFeatureUnlocked("SolitaireVegas");
        }

        private void ToggleScoring()
        {
            var service = Service;
            if (service == null || dragging || IsDialogVisible)
            {
                return;
            }

            // Switching to Vegas requires the research unlock. Switching back to standard is
            // always allowed.
            bool toVegas = service.Scoring == SolitaireScoring.Standard;
            if (toVegas && !IsVegasUnlocked())
            {
                return;
            }

            service.SetScoring(toVegas ? SolitaireScoring.Vegas : SolitaireScoring.Standard);
            // Rebinding shows whatever game the service holds after the scoring change.
            BindGame(service.Game);
        }

        private void LayoutPile(SolitaireGame game, SolitairePile pile, ref int order)
        {
            IReadOnlyList<int> cards = game.GetCards(pile);
            Vector2 origin = GetPileOrigin(pile);
            int step = pile.Kind == SolitairePileKind.Tableau ? GetFaceUpStep(game, cards) : 0;
            // fannedStart is the index after which cards shift right. With 10 waste cards it is 7,
            // so cards 8 and 9 shift by 48 and 96 pixels. In one-card draw mode it equals the
            // count, and no card shifts.
            int fannedStart = pile.Kind == SolitairePileKind.Waste && game.DrawCount > 1
                ? cards.Count - WasteFanCards : cards.Count;
            float cardY = origin.y;
            for (int i = 0; i < cards.Count; i++)
            {
                int card = cards[i];
                bool faceUp = game.IsFaceUp(card);
                var image = cardImages[card];
                SyveTraUi.SetSprite(image, faceUp ? theme.GetCardFace(card) : theme.CardBackSprite);
                float cardX = origin.x;
                if (i > fannedStart)
                {
                    // For waste piles shorter than WasteFanCards, fannedStart is negative and is
                    // counted as 0. With 2 cards, card 0 stays at the origin and card 1 shifts 48
                    // pixels.
                    cardX += (i - Mathf.Max(fannedStart, 0)) * (WasteFanStep * Px);
                }

                PlaceCard(card, new Vector2(cardX, cardY));
                image.transform.SetSiblingIndex(order++);
                if (pile.Kind == SolitairePileKind.Tableau)
                {
                    // Only tableau cards step downward, because y decreases toward the bottom.
                    // Other piles stack every card at the same spot.
                    cardY -= (faceUp ? step : FaceDownStep) * Px;
                }
            }
        }

        /// <summary>
        /// Counts the face-down cards below the first face-up one, then spreads the face-up cards
        /// over the 280 - 74 - 4 - 56 = 146 units left below the tableau row. For example, 3 down
        /// and 10 up gives (146 - 12) / 9 = 14, which is clamped to 13. 6 down and 15 up gives 122
        /// / 14 = 8, which is raised to 10.
        /// </summary>
        private static int GetFaceUpStep(SolitaireGame game, IReadOnlyList<int> cards)
        {
            int faceDown = 0;
            while (faceDown < cards.Count && !game.IsFaceUp(cards[faceDown]))
            {
                faceDown++;
            }

            int faceUp = cards.Count - faceDown;
            // A single face-up card, or none, leaves nothing to spread out, so the full step is
            // used.
            if (faceUp <= 1)
            {
                return FaceUpStep;
            }

            const int availableHeight = TableHeight - TableauY - TableBottomMargin - CardHeight;
            return Mathf.Clamp((availableHeight - faceDown * FaceDownStep) / (faceUp - 1), MinFaceUpStep, FaceUpStep);
        }

        /// <summary>
        /// Columns are 48 units apart, starting 8 units in. Foundations start at column 3, so
        /// column 2 stays empty in the top row. For example, foundation 0 is at x = (8 + 144) * 4 =
        /// 608 pixels.
        /// </summary>
        private static Vector2 GetPileOrigin(SolitairePile pile)
        {
            int column;
            int row;
            switch (pile.Kind)
            {
                case SolitairePileKind.Stock:
                    column = 0;
                    row = TopRowY;
                    break;
                case SolitairePileKind.Waste:
                    column = 1;
                    row = TopRowY;
                    break;
                case SolitairePileKind.Foundation:
                    column = 3 + pile.Index;
                    row = TopRowY;
                    break;
                default:
                    column = pile.Index;
                    row = TableauY;
                    break;
            }

            return new Vector2(
                (TableMargin + column * (CardWidth + PileGap)) * Px,
                -row * Px);
        }

        /// <summary>
        /// Anchor and pivot are both the top-left corner, so anchoredPosition is the card's
        /// top-left corner measured from the top-left of the Cards rect.
        /// </summary>
        private void PlaceCard(int card, Vector2 topLeft)
        {
            var rect = cardImages[card].rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = topLeft;
        }

        private void RefreshStatus()
        {
            var service = Service;
            var game = shownGame;
            if (service == null || game == null || !HasLocalization())
            {
                return;
            }

            // Only the whole second is stored, which is the value Update compares against to limit
            // refreshes to one per second.
            statusSecond = Mathf.FloorToInt((float)game.ElapsedSeconds);
            if (service.Scoring == SolitaireScoring.Vegas)
            {
                RefreshVegasStatus(service, game);
                return;
            }

            SyveTraUi.SetText(statusLeftLabel, Loc.Format(StatusMovesTimeKey,
                game.Moves.ToString(CultureInfo.InvariantCulture),
                SyveTraUi.FormatClock(game.ElapsedSeconds)));
            // After a win the granted reward is shown. Before that, the right side shows the
            // service's preview of the reward.
            SyveTraUi.SetText(statusRightLabel, service.HasWin
                ? Loc.Format(StatusWonKey, BigDoubleFormatter.FormatMoney(service.LastWin.Reward))
                : Loc.Format(StatusRewardKey, BigDoubleFormatter.FormatMoney(service.PreviewReward())));
        }

        private void RefreshVegasStatus(SolitaireService service, SolitaireGame game)
        {
            SyveTraUi.SetText(statusLeftLabel, Loc.Format(StatusVegasScoreKey, FormatVegasBank(service.VegasScore)));
            string rightText;
            if (service.HasWin)
            {
                rightText = Loc.Format(StatusWonKey, BigDoubleFormatter.FormatMoney(service.LastWin.Reward));
            }
            else if (!game.HasStarted && service.LastVegasPayout > BigDouble.Zero)
            {
                rightText = Loc.Format(StatusVegasPaidKey, BigDoubleFormatter.FormatMoney(service.LastVegasPayout));
            }
            else
            {
                rightText = Loc.Format(StatusVegasPaysKey, BigDoubleFormatter.FormatMoney(service.PreviewVegasPayout()));
            }

            SyveTraUi.SetText(statusRightLabel, rightText);
        }

        /// <summary>
        /// The sign is added by hand around the formatted absolute value. For example, -52 becomes
        /// "-" followed by the formatted 52.
        /// </summary>
        private static string FormatVegasBank(int score)
        {
            string amount = BigDoubleFormatter.FormatMoney(new BigDouble((double)Mathf.Abs(score)));
            return score >= 0 ? amount : "-" + amount;
        }

        private void HandleSlotClicked(SolitaireCardView view, PointerEventData eventData)
        {
            // Only the stock slot has a click handler. Drawing from an empty stock plays no card
            // sound.
            if (view.Slot.Kind == SolitairePileKind.Stock)
            {
                Apply(Service != null && Service.Draw());
            }
        }

        private void HandleCardClicked(SolitaireCardView view, PointerEventData eventData)
        {
            var service = Service;
            SolitairePile pile;
            int index;
            if (service == null || dragging || !TryFindCard(view.Card, out pile, out index))
            {
                return;
            }

            if (pile.Kind == SolitairePileKind.Stock)
            {
                // Clicking any card still in the stock draws, just as clicking the stock slot
                // does.
                Apply(service.Draw(), cardLanded: true);
                return;
            }

            bool last = index == shownGame.GetCards(pile).Count - 1;
            // A double click on the top card of the waste or a tableau column tries to send that
            // card to a foundation.
            if (eventData.clickCount >= 2 && last
                && (pile.Kind == SolitairePileKind.Waste || pile.Kind == SolitairePileKind.Tableau))
            {
                Apply(service.TryMoveToFoundation(pile), cardLanded: true);
            }
        }

        private void HandleDragStarted(SolitaireCardView view, PointerEventData eventData)
        {
            SolitairePile pile;
            int index;
            Vector2 point;
            // A drag starts only on a card the game lets the player pick up from that index, and
            // only while the dialog is closed and the pointer maps onto the table.
            if (Service == null || IsDialogVisible || !TryFindCard(view.Card, out pile, out index)
                || !shownGame.CanPickUp(pile, index) || !TryGetTablePoint(eventData, out point))
            {
                return;
            }

            dragging = true;
            dragFrom = pile;
            dragIndex = index;
            dragCards.Clear();
            IReadOnlyList<int> cards = shownGame.GetCards(pile);
            for (int i = index; i < cards.Count; i++)
            {
                dragCards.Add(cards[i]);
                // Each lifted card moves to the end of the sibling list, so the dragged stack
                // draws above all other cards during the drag.
                cardImages[cards[i]].transform.SetAsLastSibling();
            }

            dragOffset = point - cardImages[cards[index]].rectTransform.anchoredPosition;
            dragStep = pile.Kind == SolitairePileKind.Tableau ? GetFaceUpStep(shownGame, cards) : FaceUpStep;
        }

        private void HandleDragged(SolitaireCardView view, PointerEventData eventData)
        {
            Vector2 point;
            if (!dragging || !TryGetTablePoint(eventData, out point))
            {
                return;
            }

            Vector2 top = point - dragOffset;
            for (int i = 0; i < dragCards.Count; i++)
            {
                PlaceCard(dragCards[i], top + new Vector2(0f, -i * (dragStep * Px)));
            }
        }

        private void HandleDragEnded(SolitaireCardView view, PointerEventData eventData)
        {
            if (!dragging)
            {
                return;
            }

            // The flag is cleared first, so Update can redraw again and a click arriving at the
            // end of the drag is not blocked.
            dragging = false;
            var service = Service;
            bool changed = false;
            SolitairePile target;
            if (service != null && dragCards.Count > 0 && FindDropTarget(out target))
            {
                changed = service.TryMove(dragFrom, dragIndex, target);
            }

            dragCards.Clear();
            Apply(changed, cardLanded: true);
            // A failed drop leaves Version unchanged, so Update would not redraw. This explicit
            // Redraw snaps the cards back to their pile.
            if (!changed)
            {
                Redraw();
            }
        }

        /// <summary>
        /// Compares the rect of the bottom dragged card with every foundation and tableau pile that
        /// allows the move. The largest overlap wins, and on a tie the pile checked earlier is
        /// kept. No overlap means no target.
        /// </summary>
        private bool FindDropTarget(out SolitairePile target)
        {
            target = default(SolitairePile);
            var rect = GetCardRect(cardImages[dragCards[0]].rectTransform.anchoredPosition);
            float bestArea = 0f;
            for (int i = 0; i < SolitairePile.FoundationCount + SolitairePile.TableauCount; i++)
            {
                SolitairePile candidate = i < SolitairePile.FoundationCount
                    ? SolitairePile.Foundation(i)
                    : SolitairePile.Tableau(i - SolitairePile.FoundationCount);
                if (!shownGame.CanMove(dragFrom, dragIndex, candidate))
                {
                    continue;
                }

                IReadOnlyList<int> cards = shownGame.GetCards(candidate);
                // A non-empty tableau column is matched at its top card's current position.
                // Foundations and empty columns are matched at their slot origin.
                Vector2 top = cards.Count > 0 && candidate.Kind == SolitairePileKind.Tableau
                    ? cardImages[cards[cards.Count - 1]].rectTransform.anchoredPosition
                    : GetPileOrigin(candidate);
                float area = OverlapArea(rect, GetCardRect(top));
                if (area > bestArea)
                {
                    bestArea = area;
                    target = candidate;
                }
            }

            return bestArea > 0f;
        }

        private static Rect GetCardRect(Vector2 topLeft)
        {
            // Converts a top-left corner with y pointing down into a Rect whose yMin is the bottom
            // edge. A card at (32, -32) becomes x 32, y -256, 160 wide and 224 high.
            return new Rect(topLeft.x, topLeft.y - CardHeight * Px, CardWidth * Px, CardHeight * Px);
        }

        private static float OverlapArea(Rect a, Rect b)
        {
            float width = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float height = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            // Rects that only touch or lie apart give 0, because both extents must be positive.
            return width > 0f && height > 0f ? width * height : 0f;
        }

        private bool TryGetTablePoint(PointerEventData eventData, out Vector2 point)
        {
            point = Vector2.zero;
            Vector2 local;
            if (cardsRect == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    cardsRect, eventData.position, eventData.pressEventCamera, out local))
            {
                return false;
            }

            Rect rect = cardsRect.rect;
            // Shifts the local point so it is measured from the Cards rect's top-left corner, the
            // same space PlaceCard's anchoredPosition uses.
            point = new Vector2(local.x - rect.xMin, local.y - rect.yMax);
            return true;
        }

        private bool TryFindCard(int card, out SolitairePile pile, out int index)
        {
            pile = default(SolitairePile);
            index = -1;
            var game = shownGame;
            // Negative ids are rejected before the search.
            if (game == null || card < 0)
            {
                return false;
            }

            // A linear search across every pile, returning the first pile and index that hold the
            // card.
            if (Find(game, SolitairePile.Stock, card, ref pile, ref index)
                || Find(game, SolitairePile.Waste, card, ref pile, ref index))
            {
                return true;
            }

            for (int i = 0; i < SolitairePile.FoundationCount; i++)
            {
                if (Find(game, SolitairePile.Foundation(i), card, ref pile, ref index))
                {
                    return true;
                }
            }

            for (int i = 0; i < SolitairePile.TableauCount; i++)
            {
                if (Find(game, SolitairePile.Tableau(i), card, ref pile, ref index))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Find(SolitaireGame game, SolitairePile candidate, int card,
            ref SolitairePile pile, ref int index)
        {
            IReadOnlyList<int> cards = game.GetCards(candidate);
            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i] == card)
                {
                    pile = candidate;
                    index = i;
                    return true;
                }
            }

            return false;
        }

        private void CancelDrag()
        {
            if (!dragging)
            {
                return;
            }

            dragging = false;
            dragCards.Clear();
            // -1 makes the next Update redraw, which puts the dragged cards back in their piles.
            shownVersion = -1;
        }

        /// <summary>
        /// Redraws, and optionally plays the card sound, only when the action changed the game. A
        /// failed action leaves the screen as it is.
        /// </summary>
        private void Apply(bool changed, bool cardLanded = false)
        {
            if (!changed)
            {
                return;
            }

            if (cardLanded)
            {
                SyveTraAudio.Play(theme.CardPlaceClip, theme.CardVolume);
            }

            Redraw();
        }

        private void Deal()
        {
            var service = Service;
            if (service == null)
            {
                return;
            }

            service.NewDeal();
            // Binding right away shows the new deal this frame and hides a dialog that belonged to
            // the previous game.
            BindGame(service.Game);
        }

        private void Undo()
        {
            if (!dragging && !IsDialogVisible)
            {
                Apply(Service != null && Service.Undo());
            }
        }

        private void ShowWinDialog(SolitaireService service)
        {
            CancelDrag();
            // Recording the game here keeps Update from opening the dialog again for the same win.
            dialogGame = service.Game;
            dialogRoot.SetActive(true);
            dialogRoot.transform.SetAsLastSibling();
            RefreshDialogText();
            SyveTraAudio.Play(theme.WinClip, 1f);
            // Redraw shows the final layout and the won status.
            Redraw();
        }

        private void HideDialog()
        {
            SyveTraUi.SetActive(dialogRoot != null ? dialogRoot.transform : null, false);
        }

        private void DealAgainFromDialog()
        {
            HideDialog();
            Deal();
        }

        private void RefreshDialogText()
        {
            var service = Service;
            if (service == null || !HasLocalization())
            {
                return;
            }

            SolitaireWinResult win = service.LastWin;
            // The reward line reports either the granted amount or the no-reward text, depending
            // on RewardGranted.
            string reward = win.RewardGranted
                ? Loc.Format(WinRewardKey, BigDoubleFormatter.FormatMoney(win.Reward))
                : Loc.Get(WinNoRewardKey);
            SyveTraUi.SetText(dialogTitleLabel, Loc.Get(TitleKey));
            SyveTraUi.SetText(dialogBodyLabel,
                Loc.Format(WinMessageKey,
                    SyveTraUi.FormatClock(win.ElapsedSeconds),
                    win.Moves.ToString(CultureInfo.InvariantCulture)) + "\n"
                + reward + "\n" + Loc.Get(WinDealAgainKey));
            SyveTraUi.SetText(dialogYesLabel, Loc.Get(WinYesKey));
            SyveTraUi.SetText(dialogNoLabel, Loc.Get(WinNoKey));
        }

        private void RefreshLocalizedContent()
        {
            if (windowRoot == null || !HasLocalization())
            {
                return;
            }

            SyveTraUi.SetText(titleLabel, Loc.Get(TitleKey));
            SyveTraUi.SetText(dealLabel, Loc.Get(DealKey));
            SyveTraUi.SetText(undoLabel, Loc.Get(UndoKey));
            RefreshScoringButton();
            if (IsDialogVisible)
            {
                RefreshDialogText();
            }

            // RefreshStatus resets this value itself when it runs. If it returns early, the -1
            // makes the next Update try again.
            statusSecond = -1;
            RefreshStatus();
        }

        private void BindGameRoot()
        {
            var current = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            // With the same root, only the context is checked, and only when the root reports that
            // it has one. No handler is added a second time.
            if (gameRoot == current)
            {
                if (gameRoot != null && gameRoot.HasContext && !ReferenceEquals(context, gameRoot.Context))
                {
                    BindContext(gameRoot.Context);
                }

                return;
            }

            // The handler is removed from the old root before moving to the new one, so events
            // from the old root stop arriving.
            UnbindGameRoot();
            gameRoot = current;
            if (gameRoot == null)
            {
                BindContext(null);
                return;
            }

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

            bool hadContext = context != null;
            shownGame = null;
            // On a switch, the dialog belonged to the previous context's game, so it is forgotten
            // and the window is closed while that context is still bound, so Close acts on the
            // game it showed. A first bind leaves the window as it is.
            if (hadContext)
            {
                dialogGame = null;
                Close();
            }

            context = runtimeContext;

            var service = Service;
            if (service != null && windowRoot != null)
            {
                BindGame(service.Game);
            }
        }

        private void BindLanguageChangedEvent()
        {
            // Subscribes at most once, and only when the root exists. Without a root, language
            // changes are not followed until OnEnable runs again.
            if (languageChangedSubscription == null && InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshLocalizedContent());
            }
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        /// <summary>
        /// Every Loc call is guarded by this check, so text stays unchanged until localization is
        /// available.
        /// </summary>
        private static bool HasLocalization()
        {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null;
        }
    }
}
