/*
 * Draws a retro browser window over a host RectTransform, built entirely from code, and fills it
 * with a homepage for the player's cafe. The page shows a title and address, a visitor counter,
 * about lines, owned games as disc icons, an optional franchise section, a guestbook and a footer.
 * CreateAndOpen builds the object tree and borrows a font and disc sprites from an enclosing
 * LicencesPanelView; that must happen before Build, because each label takes the borrowed font
 * when it is created. Refresh reads game state through WebHomepagePage, localizes it through Loc
 * and writes it into the labels Build kept in fields; it runs on open, on language change, on
 * resume, on the More toggle and every three seconds while not paused. ApplyScale lays the window
 * out at a 600-unit logical height and runs again whenever the host size changes, and Close
 * releases the subscription and texture, raises Closed and destroys the object.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class WebHomepageView : MonoBehaviour, ILicenceGame
    {
        /// <summary>
        /// Name given to the GameObject that CreateAndOpen creates under the host.
        /// </summary>
        public const string RootName = "WebHomepageView";

        // Flat hicolor UI palette: flat fields and flat bevels only.
        private static readonly Color32 Face = new Color32(192, 192, 192, 255);
        private static readonly Color32 Light = new Color32(223, 223, 223, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);
        private static readonly Color32 Shadow = new Color32(128, 128, 128, 255);
        private static readonly Color32 Black = new Color32(0, 0, 0, 255);
        /// <summary>
        /// Fill colour of the title bar behind the white window title.
        /// </summary>
        private static readonly Color32 Navy = new Color32(0, 0, 128, 255);
        /// <summary>
        /// Colour of an unvisited link; the More link switches to LinkVisited once moreLinkVisited
        /// is set.
        /// </summary>
        private static readonly Color32 LinkBlue = new Color32(0, 0, 238, 255);
        private static readonly Color32 LinkVisited = new Color32(85, 26, 139, 255);

        // Logical height the window is laid out at; the host area scales it up or down.
        private const float LogicalHeight = 600f;

        // Window row metrics.
        private const float TitleBarHeight = 18f;
        /// <summary>
        /// The title bar sits at a 3-unit inset and is 18 tall, ending at 21; the location row
        /// starts 3 units below that.
        /// </summary>
        private const float LocationRowTop = 24f;
        private const float LocationRowHeight = 22f;
        /// <summary>
        /// The location row ends at 24 + 22 = 46, so the page frame starts 4 units lower.
        /// </summary>
        private const float PageTop = 50f;
        private const float StatusBarHeight = 18f;
        /// <summary>
        /// Used both as the width of the scrollbar column and as the height of each arrow button,
        /// so the viewport's right inset and the track's end insets all match it.
        /// </summary>
        private const float ScrollbarWidth = 16f;
        /// <summary>
        /// Serves as the mouse-wheel sensitivity of the ScrollRect and as the per-click step of the
        /// arrow buttons, in content units.
        /// </summary>
        private const float ScrollStepPixels = 32f;

        // Pixel glyphs drawn as filled squares. Columns run left to right, '#' cells are filled.
        private static readonly string[] CloseGlyph =
        {
            "##....##",
            ".##..##.",
            "..####..",
            "...##...",
            "..####..",
            ".##..##.",
            "##....##"
        };
        /// <summary>
        /// Arrow glyphs are 7 columns by 4 rows, so AddGlyph gives them a 7x4-unit rect centred in
        /// the 16-unit arrow button.
        /// </summary>
        private static readonly string[] UpArrowGlyph =
        {
            "...#...",
            "..###..",
            ".#####.",
            "#######"
        };
        private static readonly string[] DownArrowGlyph =
        {
            "#######",
            ".#####.",
            "..###..",
            "...#..."
        };

        private const float BodySize = 12f;
        private const float SmallSize = 11f;
        private const float HeadingSize = 16f;
        private const float PageTitleSize = 22f;
        /// <summary>
        /// Counted in unscaled time by Update, so the periodic refresh keeps running when
        /// Time.timeScale is zero.
        /// </summary>
        private const float RefreshIntervalSeconds = 3f;
        private const int GuestbookShortCount = 5;
        /// <summary>
        /// Collapsed, CopyGuestbook is asked for up to 5 entries; expanded, for up to 15.
        /// </summary>
        private const int GuestbookLongCount = GuestbookShortCount * 3;
        /// <summary>
        /// The counter is left-padded with zeros to this many digits; a larger value gets one more
        /// cell per extra digit.
        /// </summary>
        private const int CounterMinDigits = 7;

        /// <summary>
        /// Host rect whose size drives ApplyScale; CreateAndOpen sets it to the parent the view was
        /// created under.
        /// </summary>
        private RectTransform area;
        /// <summary>
        /// Set by ReadPanelAssets before Build runs; every label AddLabel creates copies it at
        /// creation time.
        /// </summary>
        private TMP_FontAsset font;
        /// <summary>
        /// Disposed in ReleaseResources, so a closed or destroyed view stops refreshing on language
        /// changes.
        /// </summary>
        private IDisposable languageChangedSubscription;

        // Window parts.
        private RectTransform screen;
        private ScrollRect scroll;
        private RawImage scrollTrack;
        private Texture2D checkerTexture;
        private TMP_Text windowTitleText;
        private TMP_Text locationLabelText;
        private TMP_Text addressText;
        private TMP_Text statusText;
        /// <summary>
        /// Size seen by the last ApplyScale call; Update compares it each frame to notice a resized
        /// host.
        /// </summary>
        private Vector2 lastAreaSize;

        // Page content.
        private TMP_Text pageTitleText;
        private TMP_Text navAboutText;
        private TMP_Text navGamesText;
        private TMP_Text navGuestbookText;
        private TMP_Text navEmailText;
        private TMP_Text counterLabelText;
        private RectTransform counterDigitsRoot;
        /// <summary>
        /// One label per digit cell, in left-to-right order; cells are only ever added, and surplus
        /// ones are hidden rather than destroyed.
        /// </summary>
        private readonly List<TMP_Text> counterDigits = new List<TMP_Text>();
        private TMP_Text aboutHeadingText;
        private TMP_Text aboutPcsText;
        private TMP_Text aboutBestPcText;
        private TMP_Text aboutLineText;
        private TMP_Text gamesHeadingText;
        private RectTransform gamesGrid;
        private TMP_Text noGamesText;
        private TMP_Text franchiseHeadingText;
        private TMP_Text franchiseCafesText;
        private TMP_Text guestbookHeadingText;
        private RectTransform guestbookList;
        private TMP_Text guestbookEmptyText;
        private TMP_Text moreLinkText;
        private TMP_Text footerBestViewedText;
        private TMP_Text footerSponsorsText;

        // Game discs reproduced from the owned-title shelf's disc sprites.
        private readonly Dictionary<string, Sprite> discs = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Refilled by WebHomepagePage.CopyOwnedGames on every Refresh, just before RenderGames
        /// reads it.
        /// </summary>
        private readonly List<LicenceTitleDefinition> ownedGames = new List<LicenceTitleDefinition>();
        /// <summary>
        /// Keys of the titles the grid currently shows, in order; RenderGames compares this against
        /// ownedGames to decide whether to rebuild the cells.
        /// </summary>
        private readonly List<string> shownGameKeys = new List<string>();

        /// <summary>
        /// Entries copied from the cafe log on each Refresh, at most 5 or 15 depending on
        /// guestbookExpanded.
        /// </summary>
        private readonly List<WebHomepageGuestbookEntry> guestbook = new List<WebHomepageGuestbookEntry>();
        /// <summary>
        /// Parallel to guestbookLines: index i holds the bold "wrote" header and its message line
        /// belongs at the same index there; both lists only grow.
        /// </summary>
        private readonly List<TMP_Text> guestbookNames = new List<TMP_Text>();
        private readonly List<TMP_Text> guestbookLines = new List<TMP_Text>();

        /// <summary>
        /// Seconds since the last Refresh; Refresh itself resets it, so any refresh restarts the
        /// three-second wait.
        /// </summary>
        private float refreshTimer;
        private bool isOpen;
        /// <summary>
        /// Set on the first Close so a repeated call, from the close box, Escape or a Closed
        /// handler, returns at once.
        /// </summary>
        private bool closing;
        /// <summary>
        /// While set, Update still rescales the window but stops the periodic refresh, and
        /// WantsKeyboard reports false.
        /// </summary>
        private bool hostPaused;
        /// <summary>
        /// Flipped by the More link; chooses both the guestbook length and the More/Fewer link
        /// text.
        /// </summary>
        private bool guestbookExpanded;
        // Set once the More link has been pressed.
        private bool moreLinkVisited;

        /// <summary>
        /// Raised at most once, from Close, and only if the view was open at that moment; all
        /// handlers are dropped afterwards.
        /// </summary>
        public event Action Closed;

        public bool IsOpen => isOpen;

        /// <summary>
        /// True only while the view is open, not paused by its host, and its GameObject and
        /// component are active and enabled.
        /// </summary>
        public bool WantsKeyboard => isOpen && !hostPaused && isActiveAndEnabled;

        /// <summary>
        /// Returns the opened view, or null when parent is null or when building throws.
        /// </summary>
        public static WebHomepageView CreateAndOpen(RectTransform parent)
        {
            if (parent == null)
            {
                return null;
            }

            GameObject viewObject = null;
            try
            {
                // The root stretches over the whole parent with no inset.
                var rect = CreateRect(RootName, parent);
                viewObject = rect.gameObject;
                Fill(rect, 0f, 0f, 0f, 0f);
                // Moving the root to the last sibling draws it above everything else under the
                // same parent.
                rect.SetAsLastSibling();
                // The order matters: area is needed by ApplyScale inside Open, and ReadPanelAssets
                // must set the font before Build creates labels.
                var view = viewObject.AddComponent<WebHomepageView>();
                view.area = parent;
                view.ReadPanelAssets(parent);
                view.Build(rect);
                view.Open();
                return view;
            }
            catch (Exception exception)
            {
                // The exception is logged, and the partially built object is destroyed so the host
                // is not left holding a half-built window.
                Debug.LogException(exception);
                if (viewObject != null)
                {
                    Destroy(viewObject);
                }

                return null;
            }
        }

        /// <summary>
        /// Creates the window chrome (title bar, location row, page frame with a scroll view,
        /// status bar) and keeps the labels Refresh needs in fields; the texts stay empty until the
        /// first Refresh.
        /// </summary>
        private void Build(RectTransform root)
        {
            // Flat hicolor desk behind the window.
            root.gameObject.AddComponent<Image>().color = Face;

            // The window itself, sized and scaled from the logical screen in ApplyScale.
            screen = CreateRect("Screen", root);
            // The screen is centred in the root; its size and scale are left to ApplyScale.
            screen.anchorMin = screen.anchorMax = screen.pivot = new Vector2(0.5f, 0.5f);
            // Raised window border: a white/shadow outer edge and a light/black inner edge.
            AddBevel(screen, White, Shadow, Light, Black, 0f);

            // Title bar: navy bar, the page title, a close box that closes the window.
            var titleBar = CreateRect("TitleBar", screen);
            // The row spans the full width with 3-unit side insets, starting 3 units from the top
            // and 18 tall.
            PlaceRow(titleBar, 3f, 3f, 3f, TitleBarHeight);
            AddImage(titleBar, Navy);
            windowTitleText = AddLabel(titleBar, BodySize, White, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
            // The 22-unit right inset keeps the title clear of the close box, which is 16 wide and
            // sits 2 units in from the right, leaving a 4-unit gap.
            Fill(windowTitleText.rectTransform, 4f, 0f, 22f, 0f);
            windowTitleText.overflowMode = TextOverflowModes.Ellipsis;
            var closeBox = CreateRect("CloseBox", titleBar);
            closeBox.anchorMin = closeBox.anchorMax = new Vector2(1f, 0.5f);
            closeBox.pivot = new Vector2(1f, 0.5f);
            closeBox.anchoredPosition = new Vector2(-2f, 0f);
            closeBox.sizeDelta = new Vector2(16f, 14f);
            // The close box's Image is also what receives the pointer, so the Button fires Close
            // when clicked.
            AddButton(closeBox, Close).targetGraphic = AddImage(closeBox, Face);
            AddBevel(closeBox, White, Black, Face, Shadow, 0f);
            AddGlyph(closeBox, CloseGlyph, Black, new Vector2(-0.5f, 0f));

            // Location row: the cafe address.
            var locationRow = CreateRect("LocationRow", screen);
            PlaceRow(locationRow, 6f, LocationRowTop, 6f, LocationRowHeight);
            locationLabelText = AddLabel(locationRow, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.MidlineLeft);
            var locationLabelRect = locationLabelText.rectTransform;
            locationLabelRect.anchorMin = new Vector2(0f, 0f);
            locationLabelRect.anchorMax = new Vector2(0f, 1f);
            locationLabelRect.pivot = new Vector2(0f, 0.5f);
            locationLabelRect.anchoredPosition = Vector2.zero;
            // The "Location" label is 70 units wide; the field below starts at 74, leaving a
            // 4-unit gap.
            locationLabelRect.sizeDelta = new Vector2(70f, 0f);
            var field = CreateRect("Field", locationRow);
            Fill(field, 74f, 1f, 0f, 1f);
            AddImage(field, White);
            // Shadow on the top-left edges and white on the bottom-right make the field look
            // sunken rather than raised.
            AddBevel(field, Shadow, White, Black, Light, 0f);
            addressText = AddLabel(field, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.MidlineLeft);
            Fill(addressText.rectTransform, 5f, 0f, 4f, 0f);
            addressText.overflowMode = TextOverflowModes.Ellipsis;

            // Page body frame and its scrolling viewport.
            var frame = CreateRect("PageFrame", screen);
            // The bottom inset of 23 equals the status bar's 3-unit inset plus its 18-unit height
            // plus a 2-unit gap.
            Fill(frame, 3f, PageTop, 3f, StatusBarHeight + 5f);
            AddBevel(frame, Shadow, White, Black, Light, 0f);
            var inner = CreateRect("Inner", frame);
            Fill(inner, 2f, 2f, 2f, 2f);
            scroll = inner.gameObject.AddComponent<ScrollRect>();
            var viewport = CreateRect("Viewport", inner);
            // The viewport leaves the rightmost 16 units of the inner area for the scrollbar.
            Fill(viewport, 0f, 0f, ScrollbarWidth, 0f);
            AddImage(viewport, Face);
            // RectMask2D clips page content to the viewport as it scrolls.
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = CreateRect("Content", viewport);
            // Content is pinned to the top edge and stretched across the width, so its height
            // alone decides how far the page can scroll.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 12, 16);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // The ContentSizeFitter sets the content height to the layout group's preferred
            // height, which is what gives the ScrollRect its scroll range.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement with no inertia stops the page exactly at its top and bottom ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = ScrollStepPixels;
            scroll.verticalScrollbar = BuildScrollbar(inner);
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // Status bar.
            var statusBar = CreateRect("StatusBar", screen);
            statusBar.anchorMin = new Vector2(0f, 0f);
            statusBar.anchorMax = new Vector2(1f, 0f);
            statusBar.pivot = new Vector2(0.5f, 0f);
            statusBar.offsetMin = new Vector2(3f, 3f);
            statusBar.offsetMax = new Vector2(-3f, 3f + StatusBarHeight);
            // Passing default for the nullable inner colours gives null, so AddBevel draws only
            // the outer edge here.
            AddBevel(statusBar, Shadow, White, default, default, 0f);
            statusText = AddLabel(statusBar, SmallSize, Black, FontStyles.Normal, TextAlignmentOptions.MidlineLeft);
            Fill(statusText.rectTransform, 4f, 0f, 4f, 0f);

            BuildPage(content);
        }

        /// <summary>
        /// Children are created in reading order, because the content's VerticalLayoutGroup stacks
        /// them in sibling order; all texts stay empty until Refresh fills them.
        /// </summary>
        private void BuildPage(RectTransform content)
        {
            pageTitleText = AddParagraph(content, PageTitleSize, Black, FontStyles.Bold, TextAlignmentOptions.Center);

            // Links nav: underlined blue link words with a plain pipe between them.
            var nav = AddRow(content, "Nav", TextAnchor.MiddleCenter, 6f);
            // Nav words are plain labels without buttons, so they look like links but do not
            // respond to clicks.
            navAboutText = AddLink(nav);
            AddSeparator(nav);
            navGamesText = AddLink(nav);
            AddSeparator(nav);
            navGuestbookText = AddLink(nav);
            AddSeparator(nav);
            navEmailText = AddLink(nav);
            AddRule(content);

            // Public visitor counter: recessed black cells, white digits, always at least 7.
            var counter = AddRow(content, "Counter", TextAnchor.MiddleCenter, 6f);
            // The counter row holds the label followed by the digit strip; RenderCounter adds the
            // digit cells later.
            counterLabelText = AddLabel(counter, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.MidlineLeft);
            counterDigitsRoot = CreateRect("Digits", counter);
            AddImage(counterDigitsRoot, Shadow);
            var digitsLayout = counterDigitsRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
            digitsLayout.padding = new RectOffset(2, 2, 2, 2);
            digitsLayout.spacing = 1f;
            digitsLayout.childControlWidth = true;
            digitsLayout.childControlHeight = true;
            digitsLayout.childForceExpandWidth = false;
            digitsLayout.childForceExpandHeight = false;
            // Bevel strips carry LayoutElement.ignoreLayout, so the HorizontalLayoutGroup does not
            // treat them as digit cells.
            AddBevel(counterDigitsRoot, Shadow, White, Black, Light, 0f);
            AddRule(content);

            // About section.
            aboutHeadingText = AddParagraph(content, HeadingSize, Black, FontStyles.Bold, TextAlignmentOptions.Left);
            aboutPcsText = AddParagraph(content, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.Left);
            aboutBestPcText = AddParagraph(content, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.Left);
            aboutLineText = AddParagraph(content, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.Left);

            // Games section: a flowing grid of disc icons.
            gamesHeadingText = AddParagraph(content, HeadingSize, Black, FontStyles.Bold, TextAlignmentOptions.Left);
            gamesGrid = CreateRect("Games", content);
            var grid = gamesGrid.gameObject.AddComponent<GridLayoutGroup>();
            // Cell height 86 fits a 64-unit disc, a 2-unit gap and a 20-unit label, matching the
            // placements in RenderGames.
            grid.cellSize = new Vector2(92f, 86f);
            grid.spacing = new Vector2(8f, 6f);
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperLeft;
            // With the Flexible constraint, the number of columns follows the width available.
            grid.constraint = GridLayoutGroup.Constraint.Flexible;
            // Shown instead of the grid when no games are owned; RenderGames toggles the two.
            noGamesText = AddParagraph(content, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.Left);

            // Franchise section, shown once the franchise is open.
            franchiseHeadingText = AddParagraph(content, HeadingSize, Black, FontStyles.Bold, TextAlignmentOptions.Left);
            franchiseCafesText = AddParagraph(content, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.Left);

            // Guestbook: the saved entries - who wrote and what it said.
            guestbookHeadingText = AddParagraph(content, HeadingSize, Black, FontStyles.Bold, TextAlignmentOptions.Left);
            guestbookList = CreateRect("Guestbook", content);
            var guestbookLayout = guestbookList.gameObject.AddComponent<VerticalLayoutGroup>();
            guestbookLayout.spacing = 2f;
            guestbookLayout.childControlWidth = true;
            guestbookLayout.childControlHeight = true;
            guestbookLayout.childForceExpandWidth = true;
            guestbookLayout.childForceExpandHeight = false;
            // Shown instead of the list when the guestbook has no entries.
            guestbookEmptyText = AddParagraph(content, BodySize, Black, FontStyles.Italic, TextAlignmentOptions.Left);
            // The More link sits in its own row; RenderGuestbook shows or hides that row, not the
            // label.
            var more = AddRow(content, "More", TextAnchor.MiddleLeft, 0f);
            moreLinkText = AddLink(more);
            // AddLabel turns raycasting off, so it has to be switched back on here or the link's
            // Button would never receive clicks.
            moreLinkText.raycastTarget = true;
            AddButton(moreLinkText.rectTransform, ToggleGuestbook).targetGraphic = moreLinkText;
            AddRule(content);

            // Footer in small type.
            footerBestViewedText = AddParagraph(content, SmallSize, Black, FontStyles.Normal, TextAlignmentOptions.Center);
            footerSponsorsText = AddParagraph(content, SmallSize, Black, FontStyles.Normal, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Builds a vertical scrollbar along the right edge of the inner area, with arrow buttons
        /// at each end and a checkered track between them.
        /// </summary>
        private Scrollbar BuildScrollbar(RectTransform parent)
        {
            var bar = CreateRect("Scrollbar", parent);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.anchoredPosition = Vector2.zero;
            bar.sizeDelta = new Vector2(ScrollbarWidth, 0f);

            // The track texture is a 2x2 checker of white and face grey, repeated along the track.
            var track = CreateRect("Track", bar);
            // The track is inset 16 units at the top and bottom, leaving room for the two arrow
            // buttons.
            Fill(track, 0f, ScrollbarWidth, 0f, ScrollbarWidth);
            checkerTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
                name = "WebHomepageScrollTrack"
            };
            // SetPixels32 fills rows from the bottom-left, so texels (0,0) and (1,1) are white and
            // the other two grey, which forms a diagonal checker.
            checkerTexture.SetPixels32(new[] { White, Face, Face, White });
            // No mipmaps are generated, and the second argument drops the CPU-side pixel copy once
            // the texture is uploaded.
            checkerTexture.Apply(false, true);
            scrollTrack = track.gameObject.AddComponent<RawImage>();
            scrollTrack.texture = checkerTexture;

            // The thumb: a beveled grey block.
            var thumb = CreateRect("Thumb", track);
            // The thumb starts out filling the whole track; the Scrollbar then resets its anchors
            // to size and place it.
            Fill(thumb, 0f, 0f, 0f, 0f);
            var thumbImage = AddImage(thumb, Face);
            AddBevel(thumb, Light, Black, White, Shadow, 0f);

            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = thumb;
            scrollbar.targetGraphic = thumbImage;
            // Bottom-to-top matches ScrollRect's vertical normalized position, where 1 is the top
            // of the page.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.transition = Selectable.Transition.None;
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };

            // Arrow buttons at both ends scroll by one step.
            AddArrowButton(bar, true, UpArrowGlyph, () => ScrollByLines(ScrollStepPixels));
            AddArrowButton(bar, false, DownArrowGlyph, () => ScrollByLines(-ScrollStepPixels));
            return scrollbar;
        }

        /// <summary>
        /// Places a full-width, 16-unit-tall button at the top or bottom end of the bar, with a
        /// raised bevel and a centred arrow glyph.
        /// </summary>
        private void AddArrowButton(RectTransform bar, bool top, string[] glyph, UnityAction onClick)
        {
            var arrow = CreateRect(top ? "Up" : "Down", bar);
            arrow.anchorMin = new Vector2(0f, top ? 1f : 0f);
            arrow.anchorMax = new Vector2(1f, top ? 1f : 0f);
            arrow.pivot = new Vector2(0.5f, top ? 1f : 0f);
            arrow.anchoredPosition = Vector2.zero;
            arrow.sizeDelta = new Vector2(0f, ScrollbarWidth);
            AddButton(arrow, onClick).targetGraphic = AddImage(arrow, Face);
            AddBevel(arrow, Light, Black, White, Shadow, 0f);
            AddGlyph(arrow, glyph, Black, Vector2.zero);
        }

        /// <summary>
        /// Scales the window so its logical height stays at about 600 units however large the host
        /// is, and keeps the track checker at one texel per logical unit.
        /// </summary>
        private void ApplyScale()
        {
            if (area == null || screen == null)
            {
                return;
            }

            var size = area.rect.size;
            // The size is stored before the zero check, so a host of zero size is not retried on
            // every frame by Update until its size actually changes.
            lastAreaSize = size;
            if (size.x <= 0f || size.y <= 0f)
            {
                return;
            }

            // Whole-number scale when the host is at least the logical height; below it the
            // window shrinks fractionally to fit.
            float scale = size.y >= LogicalHeight ? Mathf.Floor(size.y / LogicalHeight) : size.y / LogicalHeight;
            screen.localScale = new Vector3(scale, scale, 1f);
            // sizeDelta is in logical units, so dividing by the scale makes the scaled window fill
            // the host, rounded down to whole units.
            screen.sizeDelta = new Vector2(Mathf.Floor(size.x / scale), Mathf.Floor(size.y / scale));
            screen.anchoredPosition = Vector2.zero;

            // The checker pattern keeps one texel per logical pixel along the track.
            if (scrollTrack != null)
            {
                var trackRect = scrollTrack.rectTransform.rect;
                scrollTrack.uvRect = new Rect(
                    0f,
                    0f,
                    Mathf.Max(1f, trackRect.width) * 0.5f,
                    Mathf.Max(1f, trackRect.height) * 0.5f);
            }
        }

        /// <summary>
        /// Shows the customer count as one digit per black cell, growing the strip when needed and
        /// hiding cells it no longer uses.
        /// </summary>
        private void RenderCounter(long customers)
        {
            // Invariant digits padded to 7: 1234 becomes "0001234", while 12345678 stays 8
            // characters and needs an eighth cell.
            string text = customers.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(CounterMinDigits, '0');
            while (counterDigits.Count < text.Length)
            {
                var cell = CreateRect("Digit", counterDigitsRoot);
                var cellSize = cell.gameObject.AddComponent<LayoutElement>();
                // Each digit cell asks the strip's layout for 11x17 units.
                cellSize.preferredWidth = 11f;
                cellSize.preferredHeight = 17f;
                AddImage(cell, Black);
                var digit = AddLabel(cell, 14f, White, FontStyles.Normal, TextAlignmentOptions.Center);
                Fill(digit.rectTransform, 0f, 0f, 0f, 0f);
                counterDigits.Add(digit);
            }

            // Each digit label sits in its own cell, so the cell (the label's parent) is what gets
            // shown or hidden.
            for (int i = 0; i < counterDigits.Count; i++)
            {
                bool used = i < text.Length;
                SetActive(counterDigits[i].transform.parent, used);
                if (used)
                {
                    SetText(counterDigits[i], text[i].ToString());
                }
            }
        }

        /// <summary>
        /// Keeps the disc grid in line with ownedGames, rebuilding its cells only when the list of
        /// keys changes, and relabels titles with the current language.
        /// </summary>
        private void RenderGames()
        {
            // The grid is rebuilt when the owned titles change and otherwise just relabelled
            // for the current language.
            bool differs = shownGameKeys.Count != ownedGames.Count;
            for (int i = 0; !differs && i < ownedGames.Count; i++)
            {
                differs = shownGameKeys[i] != ownedGames[i].Key;
            }

            if (differs)
            {
                // All old cells are removed before the new ones are added, iterating from the last
                // child down to the first.
                for (int i = gamesGrid.childCount - 1; i >= 0; i--)
                {
                    Destroy(gamesGrid.GetChild(i).gameObject);
                }

                shownGameKeys.Clear();
                for (int i = 0; i < ownedGames.Count; i++)
                {
                    shownGameKeys.Add(ownedGames[i].Key);
                    // Each cell is named after its title key.
                    var cell = CreateRect(ownedGames[i].Key, gamesGrid);
                    // A title with no borrowed disc sprite gets a cell holding only its name.
                    if (discs.TryGetValue(ownedGames[i].Key, out var disc))
                    {
                        var icon = CreateRect("Disc", cell);
                        // The disc is anchored at the top centre of the cell, 64x64, keeping the
                        // sprite's aspect ratio.
                        icon.pivot = icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 1f);
                        icon.anchoredPosition = Vector2.zero;
                        icon.sizeDelta = new Vector2(64f, 64f);
                        var image = AddImage(icon, White);
                        image.sprite = disc;
                        image.preserveAspect = true;
                    }

                    var label = AddLabel(
                        cell,
                        SmallSize,
                        Black,
                        FontStyles.Normal,
                        TextAlignmentOptions.Top);
                    label.textWrappingMode = TextWrappingModes.Normal;
                    label.overflowMode = TextOverflowModes.Ellipsis;
                    // The label starts 66 units down and is 20 tall, so it ends at the 86-unit
                    // cell bottom.
                    PlaceRow(label.rectTransform, 0f, 66f, 0f, 20f);
                }
            }

            // The i-th grid child's label receives the localized name of the i-th owned title.
            for (int i = 0; i < ownedGames.Count && i < gamesGrid.childCount; i++)
            {
                SetText(gamesGrid.GetChild(i).GetComponentInChildren<TMP_Text>(true), Loc.Get(ownedGames[i].NameKey));
            }

            // Exactly one of the grid and the "none" line is visible.
            SetActive(gamesGrid, ownedGames.Count > 0);
            SetActive(noGamesText, ownedGames.Count == 0);
            if (ownedGames.Count == 0)
            {
                SetText(noGamesText, Loc.Get("webhomepage.games.none"));
            }
        }

        /// <summary>
        /// Writes the copied guestbook entries into reused name/line label pairs, shows either the
        /// list or the empty message, and updates the More/Fewer link.
        /// </summary>
        private void RenderGuestbook()
        {
            while (guestbookNames.Count < guestbook.Count)
            {
                var name = AddParagraph(guestbookList, BodySize, Black, FontStyles.Bold, TextAlignmentOptions.Left);
                var line = AddParagraph(guestbookList, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.Left);
                // Message lines are indented 16 units under their name and followed by a 4-unit
                // gap.
                line.margin = new Vector4(16f, 0f, 0f, 4f);
                guestbookNames.Add(name);
                guestbookLines.Add(line);
            }

            for (int i = 0; i < guestbookNames.Count; i++)
            {
                bool used = i < guestbook.Count;
                SetActive(guestbookNames[i], used);
                SetActive(guestbookLines[i], used);
                if (used)
                {
                    // The header is a localized "wrote" string formatted with the entry's name;
                    // the message text is shown as is.
                    SetText(guestbookNames[i], Loc.Format("webhomepage.guestbook.wrote", guestbook[i].Name));
                    SetText(guestbookLines[i], guestbook[i].Text);
                }
            }

            SetActive(guestbookList, guestbook.Count > 0);
            SetActive(guestbookEmptyText, guestbook.Count == 0);
            if (guestbook.Count == 0)
            {
                SetText(guestbookEmptyText, Loc.Get("webhomepage.guestbook.empty"));
            }

            // More only appears once the short list is full, or while the list is expanded.
            bool moreAvailable = guestbookExpanded || guestbook.Count >= GuestbookShortCount;
            // The whole More row is toggled, not just the label.
            SetActive(moreLinkText.transform.parent, moreAvailable);
            SetText(moreLinkText, Loc.Get(guestbookExpanded ? "webhomepage.guestbook.fewer" : "webhomepage.guestbook.more"));

            // Visited links turn purple once More has been pressed.
            moreLinkText.color = moreLinkVisited ? LinkVisited : LinkBlue;
        }

        /// <summary>
        /// Creates an empty UI object under parent on the parent's layer, or on layer 5 (Unity's UI
        /// layer) when there is no parent; parenting keeps the local values rather than the world
        /// position.
        /// </summary>
        private static RectTransform CreateRect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)) { layer = parent != null ? parent.gameObject.layer : 5 }.transform as RectTransform;
            rect.SetParent(parent, false);
            return rect;
        }

        // Stretch the rect to its parent inset by the four given edges.
        private static void Fill(RectTransform rect, float left, float top, float right, float bottom)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Fill(rect, 4, 0, 22, 0) sets offsetMin to (4, 0) and offsetMax to (-22, 0).
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        // A fixed-height row across the full width of its parent.
        private static void PlaceRow(RectTransform rect, float left, float top, float right, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // PlaceRow(rect, 6, 24, 6, 22) gives the row a top edge 24 below the parent's top and
            // a bottom edge at -46.
            rect.offsetMin = new Vector2(left, -top - height);
            rect.offsetMax = new Vector2(-right, -top);
        }

        private static Image AddImage(RectTransform rect, Color32 color)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// With no transition and no navigation, the button neither changes colour nor takes
        /// keyboard or gamepad focus; it only reacts to pointer clicks.
        /// </summary>
        private static Button AddButton(RectTransform rect, UnityAction onClick)
        {
            var button = rect.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(onClick);
            return button;
        }

        // 1px outer bevel edge, plus a second 1px edge inset when inner colours are given.
        private static void AddBevel(
            RectTransform rect,
            Color32 outerTopLeft,
            Color32 outerBottomRight,
            Color32? innerTopLeft,
            Color32? innerBottomRight,
            float inset)
        {
            // The outer edge follows the rect's border at the given inset; the inner edge, when
            // both colours are given, sits 1 unit further in.
            AddEdges(rect, outerTopLeft, outerBottomRight, inset);
            if (innerTopLeft.HasValue && innerBottomRight.HasValue)
            {
                AddEdges(rect, innerTopLeft.Value, innerBottomRight.Value, inset + 1f);
            }
        }

        /// <summary>
        /// Four 1-unit strips: top and left take the first colour, bottom and right the second, all
        /// inset by inset. With inset 1, the top strip spans from y -2 to y -1 below the top.
        /// </summary>
        private static void AddEdges(RectTransform rect, Color32 topLeft, Color32 bottomRight, float inset)
        {
            AddEdge(rect, "Top", topLeft, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(inset, -inset - 1f), new Vector2(-inset, -inset));
            AddEdge(rect, "Left", topLeft, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(inset, inset), new Vector2(inset + 1f, -inset));
            AddEdge(rect, "Bottom", bottomRight, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(inset, inset), new Vector2(-inset, inset + 1f));
            AddEdge(rect, "Right", bottomRight, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-inset - 1f, inset), new Vector2(-inset, -inset));
        }

        private static void AddEdge(RectTransform parent, string name, Color32 color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var rect = CreateRect(name, parent);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            // Edges ignore raycasts, so they do not block clicks on buttons beneath them.
            AddImage(rect, color).raycastTarget = false;
            // ignoreLayout keeps edges out of any layout group on the parent, such as the counter
            // strip.
            rect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        // Draws a small pixel-art glyph from filled cells, centred on the parent.
        private static void AddGlyph(RectTransform parent, string[] rows, Color32 color, Vector2 offset)
        {
            // The width is taken from the first row; all shown glyphs have rows of equal length.
            int columns = rows.Length > 0 ? rows[0].Length : 0;
            var glyph = CreateRect("Glyph", parent);
            glyph.pivot = glyph.anchorMin = glyph.anchorMax = new Vector2(0.5f, 0.5f);
            // One unit per cell, so the glyph rect is columns x rows units, centred on the parent
            // plus offset.
            glyph.sizeDelta = new Vector2(columns, rows.Length);
            glyph.anchoredPosition = offset;
            for (int row = 0; row < rows.Length; row++)
            {
                for (int column = 0; column < rows[row].Length; column++)
                {
                    if (rows[row][column] == '#')
                    {
                        var px = CreateRect("Px", glyph);
                        px.pivot = px.anchorMin = px.anchorMax = new Vector2(0f, 1f);
                        // Each filled cell becomes a 1x1 image placed from the glyph's top-left
                        // corner, with rows running downward.
                        px.anchoredPosition = new Vector2(column, -row);
                        px.sizeDelta = Vector2.one;
                        AddImage(px, color).raycastTarget = false;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a single-line, non-interactive TMP label using the borrowed font; rich text is
        /// off, so angle brackets in cafe or guestbook text are shown literally.
        /// </summary>
        private TMP_Text AddLabel(RectTransform parent, float size, Color32 color, FontStyles style, TextAlignmentOptions alignment)
        {
            var label = CreateRect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = size;
            label.fontStyle = style;
            label.color = color;
            label.alignment = alignment;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.richText = false;
            label.raycastTarget = false;
            label.text = string.Empty;
            return label;
        }

        private TMP_Text AddParagraph(RectTransform parent, float size, Color32 color, FontStyles style, TextAlignmentOptions alignment)
        {
            var paragraph = AddLabel(parent, size, color, style, alignment);
            // A paragraph is a label that wraps, so long texts grow the content height through the
            // layout group.
            paragraph.textWrappingMode = TextWrappingModes.Normal;
            return paragraph;
        }

        // An underlined blue link word.
        private TMP_Text AddLink(RectTransform row)
        {
            return AddLabel(row, BodySize, LinkBlue, FontStyles.Underline, TextAlignmentOptions.MidlineLeft);
        }

        private void AddSeparator(RectTransform row)
        {
            // A fixed "|" label placed between nav words.
            AddLabel(row, BodySize, Black, FontStyles.Normal, TextAlignmentOptions.MidlineLeft).text = "|";
        }

        /// <summary>
        /// A horizontal row whose children are sized to their preferred size and aligned as given.
        /// </summary>
        private static RectTransform AddRow(RectTransform parent, string name, TextAnchor alignment, float spacing)
        {
            var row = CreateRect(name, parent);
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = alignment;
            layout.spacing = spacing;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            return row;
        }

        /// <summary>
        /// A 2-unit etched line: a shadow strip on top and a white strip below, held at that height
        /// through its LayoutElement.
        /// </summary>
        private static void AddRule(RectTransform parent)
        {
            var rule = CreateRect("Rule", parent);
            var size = rule.gameObject.AddComponent<LayoutElement>();
            size.preferredHeight = 2f;
            size.minHeight = 2f;
            AddEdge(rule, "Shade", Shadow, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), Vector2.zero);
            AddEdge(rule, "Light", White, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 1f));
        }

        /// <summary>
        /// Marks the view open, subscribes to language changes when a game root exists, then sizes
        /// the window before filling it.
        /// </summary>
        private void Open()
        {
            isOpen = true;
            hostPaused = false;
            // Without a game root there is no subscription, so language changes only show up on
            // the next periodic refresh.
            languageChangedSubscription = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => Refresh())
                : null;
            ApplyScale();
            Refresh();
        }

        /// <summary>
        /// Rescales on host size changes even while paused, and refreshes the page every three
        /// unscaled seconds while not paused.
        /// </summary>
        private void Update()
        {
            if (!isOpen)
            {
                return;
            }

            // The window pins its scale to the laid-out host size, so a changed area
            // (orientation, resolution) re-scales it on the next frame.
            if (area != null && area.rect.size != lastAreaSize)
            {
                ApplyScale();
            }

            // When paused, the view stops here, after rescaling but before the timer.
            if (hostPaused)
            {
                return;
            }

            refreshTimer += Time.unscaledDeltaTime;
            if (refreshTimer >= RefreshIntervalSeconds)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Also covers destruction that does not go through Close, so the subscription and texture
        /// are still released.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseResources();
        }

        /// <summary>
        /// Only stops periodic refreshing; the view stays open and visible.
        /// </summary>
        public void Pause()
        {
            hostPaused = true;
        }

        /// <summary>
        /// Calling Resume when not paused does nothing; otherwise the page refreshes at once
        /// instead of waiting out the timer.
        /// </summary>
        public void Resume()
        {
            if (!hostPaused)
            {
                return;
            }

            hostPaused = false;
            Refresh();
        }

        /// <summary>
        /// Consumes Escape by closing while the view is open; returns false when it is not.
        /// </summary>
        public bool TryHandleEscape()
        {
            if (!isOpen)
            {
                return false;
            }

            Close();
            return true;
        }

        /// <summary>
        /// Releases resources, raises Closed if the view was open, drops all handlers and destroys
        /// the view's object.
        /// </summary>
        public void Close()
        {
            if (closing)
            {
                return;
            }

            closing = true;
            // isOpen is captured before it is cleared, so Closed fires only for a view that was
            // actually open.
            bool wasOpen = isOpen;
            isOpen = false;
            ReleaseResources();

            if (wasOpen)
            {
                Closed?.Invoke();
            }

            Closed = null;
            // Destroy later triggers OnDestroy, whose ReleaseResources call finds both fields
            // already null and does nothing.
            Destroy(gameObject);
        }

        /// <summary>
        /// Ends the language subscription and destroys the runtime checker texture; both fields are
        /// nulled so a second call does nothing.
        /// </summary>
        private void ReleaseResources()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            if (checkerTexture != null)
            {
                Destroy(checkerTexture);
                checkerTexture = null;
            }
        }

        // The view borrows the hosting licences panel's most used TMP font and the per-title
        // disc sprites rather than shipping its own copies.
        private void ReadPanelAssets(RectTransform parent)
        {
            // The search climbs from the host and includes inactive objects; without a panel, only
            // the default-font fallback applies.
            var panel = parent.GetComponentInParent<LicencesPanelView>(true);
            if (panel != null)
            {
                var fontUses = new Dictionary<TMP_FontAsset, int>();
                int bestUses = 0;
                foreach (var text in panel.GetComponentsInChildren<TMP_Text>(true))
                {
                    var candidate = text != null ? text.font : null;
                    if (candidate == null)
                    {
                        continue;
                    }

                    fontUses.TryGetValue(candidate, out int uses);
                    fontUses[candidate] = uses + 1;
                    // The comparison is strict, so when two fonts tie, the one that reached the
                    // top count first keeps its place. For example, fonts A and B with 3 uses each
                    // leave whichever got its third use first.
                    if (uses + 1 > bestUses)
                    {
                        bestUses = uses + 1;
                        font = candidate;
                    }
                }

                foreach (var icon in panel.GetComponentsInChildren<LicenceDesktopIconView>(true))
                {
                    if (icon != null && !string.IsNullOrEmpty(icon.TitleKey) && icon.DiscSprite != null)
                    {
                        // A later icon with the same title key replaces the earlier sprite.
                        discs[icon.TitleKey] = icon.DiscSprite;
                    }
                }
            }

            if (font == null)
            {
                // Used when no panel was found or none of its texts had a font.
                font = TMP_Settings.defaultFontAsset;
            }
        }

        /// <summary>
        /// Marks the link as visited and refreshes, so the guestbook is copied again at the new
        /// length.
        /// </summary>
        private void ToggleGuestbook()
        {
            guestbookExpanded = !guestbookExpanded;
            moreLinkVisited = true;
            Refresh();
        }

        /// <summary>
        /// Moves the normalized position by pagePixels of content. With 1000 units of content in a
        /// 400-unit viewport, a 32-unit step is 32/600 ≈ 0.053; the result is clamped to 0..1.
        /// </summary>
        private void ScrollByLines(float pagePixels)
        {
            if (scroll == null || scroll.content == null || scroll.viewport == null)
            {
                return;
            }

            // When the content fits inside the viewport there is nothing to scroll, and the guard
            // also avoids dividing by zero.
            float scrollableHeight = scroll.content.rect.height - scroll.viewport.rect.height;
            if (scrollableHeight > 0f)
            {
                scroll.verticalNormalizedPosition = Mathf.Clamp01(
                    scroll.verticalNormalizedPosition + pagePixels / scrollableHeight);
            }
        }

        /// <summary>
        /// Returns null when there is no game root or it has no context; Refresh passes that null
        /// straight on to the WebHomepagePage helpers.
        /// </summary>
        private static InternetCafeGameContext GetContext()
        {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                ? InternetCafeGameRoot.Instance.Context
                : null;
        }

        /// <summary>
        /// Falls back to "en" when there is no game root or it has no localization.
        /// </summary>
        private static string CurrentLanguage()
        {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null
                ? InternetCafeGameRoot.Instance.Localization.CurrentLanguage
                : "en";
        }

        /// <summary>
        /// Rebuilds every text on the page from current game state in the current language; SetText
        /// and SetActive skip work for values that have not changed.
        /// </summary>
        private void Refresh()
        {
            refreshTimer = 0f;
            if (!isOpen)
            {
                return;
            }

            var context = GetContext();
            string cafeName = context?.State?.CafeName;
            // A missing or whitespace-only cafe name uses the default title; otherwise the name is
            // formatted into it. The window title then wraps whichever page title was chosen.
            string pageTitle = string.IsNullOrWhiteSpace(cafeName)
                ? Loc.Get("webhomepage.page.title_default")
                : Loc.Format("webhomepage.page.title", cafeName);

            SetText(windowTitleText, Loc.Format("webhomepage.window.title", pageTitle));
            SetText(locationLabelText, Loc.Get("webhomepage.window.location"));
            SetText(addressText, WebHomepagePage.BuildAddress(cafeName));
            SetText(statusText, Loc.Get("webhomepage.window.status_done"));
            SetText(pageTitleText, pageTitle);
            SetText(navAboutText, Loc.Get("webhomepage.about.heading"));
            SetText(navGamesText, Loc.Get("webhomepage.games.heading"));
            SetText(navGuestbookText, Loc.Get("webhomepage.guestbook.heading"));
            SetText(navEmailText, Loc.Get("webhomepage.nav.email"));

            // The same count feeds both the visitor counter and the footer's sponsor count.
            long customers = WebHomepagePage.GetCustomersServed(context);
            SetText(counterLabelText, Loc.Get("webhomepage.counter.label"));
            RenderCounter(customers);

            SetText(aboutHeadingText, Loc.Get("webhomepage.about.heading"));
            SetText(
                aboutPcsText,
                Loc.Format("webhomepage.about.pcs",
                    RegionalFormat.FormatInteger(WebHomepagePage.GetOpenPcCount(context)),
                    RegionalFormat.FormatInteger(WebHomepagePage.GetDeskCount(context))));
            int bestPc = WebHomepagePage.GetBestPcQuality(context);
            // A quality of 0 or less shows the "no best PC" line instead of a quality class.
            SetText(
                aboutBestPcText,
                bestPc > 0
                    ? Loc.Format("webhomepage.about.best_pc", PcQualityClassifier.GetClass(bestPc))
                    : Loc.Get("webhomepage.about.best_pc_none"));
            string lineName = WebHomepagePage.GetLineName(context);
            SetText(
                aboutLineText,
                string.IsNullOrEmpty(lineName)
                    ? Loc.Get("webhomepage.about.line_none")
                    : Loc.Format("webhomepage.about.line", lineName));

            SetText(gamesHeadingText, Loc.Get("webhomepage.games.heading"));
            // The owned list is refilled before RenderGames compares it with the keys currently
            // shown.
            WebHomepagePage.CopyOwnedGames(context, ownedGames);
            RenderGames();

            // The franchise texts are hidden while it is not open, and are only written when it
            // is.
            bool franchise = WebHomepagePage.IsFranchiseOpen(context);
            SetActive(franchiseHeadingText, franchise);
            SetActive(franchiseCafesText, franchise);
            if (franchise)
            {
                SetText(franchiseHeadingText, Loc.Get("webhomepage.franchise.heading"));
                SetText(
                    franchiseCafesText,
                    Loc.Format("webhomepage.franchise.cafes",
                        RegionalFormat.FormatInteger(WebHomepagePage.GetFranchiseCafeCount(context))));
            }

            SetText(guestbookHeadingText, Loc.Get("webhomepage.guestbook.heading"));
            // The entry cap follows guestbookExpanded: 15 when expanded, 5 otherwise.
            WebHomepagePage.CopyGuestbook(
                context?.CafeLog,
                CurrentLanguage(),
                guestbookExpanded ? GuestbookLongCount : GuestbookShortCount,
                guestbook);
            RenderGuestbook();

            SetText(footerBestViewedText, Loc.Get("webhomepage.footer.best_viewed"));
            // The footer's sponsor figure is the number of milestones passed at the current
            // customer count.
            SetText(
                footerSponsorsText,
                Loc.Format("webhomepage.footer.sponsors",
                    RegionalFormat.FormatInteger(WebHomepageService.CountPassedMilestones(customers))));
        }

        /// <summary>
        /// Assigns only when the string differs by ordinal comparison, so the three-second refresh
        /// does not reassign unchanged text; a null label is ignored.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null && !string.Equals(text.text, value, StringComparison.Ordinal))
            {
                text.text = value;
            }
        }

        /// <summary>
        /// Calls SetActive only when the object's own active flag differs; a null component is
        /// ignored.
        /// </summary>
        private static void SetActive(Component component, bool active)
        {
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }
    }
}
