/*
 * Shows every achievement in the catalog as one row, with an unlocked-of-total counter, a block
 * progress bar and a three-tab filter. Awake restyles the prefab's list once, building the header
 * controls and the scroll bar around the existing scroll view. Render then refreshes the rows,
 * counter, progress bar and tab captions from the bound game context, and ApplyFilter shows or
 * hides rows for the selected tab. The view follows the game root: it rebinds when the runtime
 * context changes, shows an unbound, all-locked state while a new game waits for a cafe name, and
 * re-renders on unlocks and language changes while enabled.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Achievements progress window. A header band on top of the list frame holds
    /// a block progress bar, the unlocked / total counter and a status hint, with
    /// a tab strip switching between All, Unlocked and Locked. Below, the whole
    /// achievement list is always materialised inside a scroll view with its own
    /// Windows-style scroll bar. The filter only shows or hides the rows per
    /// status; it never touches the count. Everything is localised and the window
    /// re-renders when an achievement unlocks and when the player switches language.
    /// </summary>
    public sealed class AchievementsWindowView : MonoBehaviour
    {
        /// <summary>
        /// Resources path loaded by Create; the prefab root must carry this component or Create
        /// returns null.
        /// </summary>
        public const string ResourcePath = "InternetCafeIdle/PF_AchievementsWindow";

        private const string TitleLocalizationKey = "taskbar.start_menu.achievements";
        private const string CounterLocalizationKey = "achievements.window.counter";
        private const string StatusShowingKey = "achievements.window.status.showing";
        private const string EmptyUnlockedKey = "achievements.window.empty.unlocked";
        private const string EmptyLockedKey = "achievements.window.empty.locked";
        /// <summary>
        /// Order matters: index 0 is All, 1 Unlocked and 2 Locked, matching filterIndex in
        /// ApplyFilter and the tab strip's tab indices.
        /// </summary>
        private static readonly string[] TabKeys = { "achievements.window.tab.all", "achievements.window.status.unlocked", "achievements.window.status.locked" };

        /// <summary>
        /// Rows scrolled per mouse-wheel notch; BuildListChrome multiplies it by the measured row
        /// step.
        /// </summary>
        private const float WheelRowsPerNotch = 2f;

        // Header band across the top of the content area: the progress bar,
        // the counter and the status hint.
        private const float HeaderHeight = 84f;
        private const float HeaderMargin = 12f;
        private const float CounterFontSize = 36f;
        private const float EmptyFontSize = 32f;
        private static readonly Color EmptyTextColor = new Color32(64, 64, 64, 255);

        [SerializeField, Tooltip("Window title bar label. Shows \"Achievements\".")]
        private TMP_Text titleText;
        [SerializeField, Tooltip("Unlocked / total counter, for example \"3 / 10\". Moved into the header strip at runtime.")]
        private TMP_Text counterText;
        [SerializeField, Tooltip("Row template inside the scroll content. Kept inactive; one clone is made per achievement under the same parent.")]
        private AchievementRowView rowTemplate;
        [SerializeField, Tooltip("Title bar close button (X).")]
        private Button closeButton;

        /// <summary>
        /// One cloned row per catalog entry, in catalog order, so row i is always rendered with
        /// definition i. The list only grows.
        /// </summary>
        private readonly List<AchievementRowView> rows = new List<AchievementRowView>();
        /// <summary>
        /// Reused buffer for the localised tab captions, so Render does not allocate a new array on
        /// each pass.
        /// </summary>
        private readonly string[] tabLabels = new string[TabKeys.Length];
        private InternetCafeGameRoot subscribedGameRoot;
        private InternetCafeGameContext context;
        private IDisposable unlockedSubscription;
        private IDisposable languageChangedSubscription;
        private ScrollRect scrollRect;
        private Win98BlockProgressBar progressBar;
        private Win98TabStrip tabStrip;
        private TMP_Text statusText;
        private TMP_Text emptyText;
        /// <summary>
        /// 0 shows all rows, 1 unlocked rows, and any other value locked rows, as tested in
        /// ApplyFilter.
        /// </summary>
        private int filterIndex;
        private int visibleRowCount;

        public bool IsVisible => gameObject.activeSelf;
        public int RowCount => rows.Count;
        public int VisibleRowCount => visibleRowCount;
        public int FilterIndex => filterIndex;

        public Win98BlockProgressBar ProgressBar => progressBar;
        public Win98TabStrip Tabs => tabStrip;
        public TMP_Text CounterLabel => counterText;
        public TMP_Text StatusLabel => statusText;

        /// <summary>
        /// Returns null when parent is null or the prefab cannot be loaded. The instance starts
        /// inactive; Open shows it.
        /// </summary>
        public static AchievementsWindowView Create(Transform parent, int siblingIndex)
        {
            AchievementsWindowView prefab = parent != null ? Resources.Load<AchievementsWindowView>(ResourcePath) : null;
            if (prefab == null)
            {
                return null;
            }

            AchievementsWindowView instance = Instantiate(prefab, parent, false);
            instance.gameObject.SetActive(false);
            // childCount already includes the new instance, so the range 0..childCount-1 allows
            // placing it last, and an out-of-range index lands at the nearest end.
            instance.transform.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, parent.childCount - 1));
            return instance;
        }

        public void Open()
        {
            gameObject.SetActive(true);
            if (tabStrip != null)
            {
                // Each Open starts on the All tab.
                tabStrip.Select(0, true);
            }

            // Render already ends with ApplyFilter(false); the extra ApplyFilter(true) rebuilds
            // the layout and scrolls back to the top for the freshly opened window.
            Render();
            ApplyFilter(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        /// <summary>Selects a status tab (0 All, 1 Unlocked, 2 Locked) via the tab strip.</summary>
        public void SelectFilter(int index)
        {
            if (tabStrip != null)
            {
                tabStrip.Select(index, true);
            }
        }

        /// <summary>Moves this window in front of (or behind) another window layer under the same parent.</summary>
        public void PlaceLayer(Transform otherLayer, bool inFront)
        {
            // Only siblings can be ordered against each other; any other transform is ignored.
            if (otherLayer == null || otherLayer.parent != transform.parent)
            {
                return;
            }

            int otherIndex = otherLayer.GetSiblingIndex();
            int mine = transform.GetSiblingIndex();
            // Moves only when the current order is wrong. Taking the other's index shifts it by
            // one: with siblings A(0), B(1), this(2) and inFront false against A, this moves to 0
            // and A becomes 1, which puts this behind A.
            if ((inFront && mine < otherIndex) || (!inFront && mine > otherIndex))
            {
                transform.SetSiblingIndex(otherIndex);
            }
        }

        public bool IsInFrontOf(Transform otherLayer)
        {
            // In UGUI later siblings draw on top, so a higher sibling index means in front.
            return otherLayer != null && otherLayer.parent == transform.parent && transform.GetSiblingIndex() > otherLayer.GetSiblingIndex();
        }

        private void Awake()
        {
            // The template is only a clone source and must not show up as a row itself.
            if (rowTemplate != null)
            {
                rowTemplate.gameObject.SetActive(false);
            }

            BuildListChrome();
        }

        /// <summary>
        /// Restyles the row list: the list frame and scroll view are widened and
        /// moved down to make room for a header band, a Windows-style vertical
        /// scroll bar is built beside the viewport, the viewport gets a white field
        /// behind the rows, and the tab strip, progress bar, counter, status hint
        /// and empty-state message are placed around the list.
        /// </summary>
        private void BuildListChrome()
        {
            // Finds the hierarchy by walking up from the row template: its ScrollRect, then the
            // scroll view's parent as the list frame. Without all of these nothing is restyled and
            // the header controls stay null, which each later use checks.
            scrollRect = rowTemplate != null ? rowTemplate.GetComponentInParent<ScrollRect>(true) : null;
            RectTransform viewport = scrollRect != null ? scrollRect.viewport : null;
            RectTransform scrollView = scrollRect != null ? scrollRect.transform as RectTransform : null;
            RectTransform listFrame = scrollView != null ? scrollView.parent as RectTransform : null;
            if (viewport == null || listFrame == null || scrollRect.content == null)
            {
                Debug.LogWarning("AchievementsWindowView: list hierarchy not as expected; the scroll bar was not built.", this);
                return;
            }

            const float barWidth = 48f;
            const float pad = 6f;

            // The header band (progress bar, counter, tabs) takes height across
            // the top of the content area; the list frame grows downward so the
            // rows keep their full height.
            float savedScrollViewX = scrollView.anchoredPosition.x;
            float savedScrollViewTopY = -scrollView.anchoredPosition.y;
            // 138 units: the 84-unit header band plus 54 for the tab strip above the rows.
            float shift = HeaderHeight + 54f;
            float scrollViewTopY = savedScrollViewTopY + shift;

            // Simplifies to shift + 2 * pad = 150: the frame grows by the header shift plus
            // padding above and below the scroll view.
            float growY = scrollViewTopY + pad - savedScrollViewTopY + pad;
            listFrame.sizeDelta += new Vector2(barWidth + 2f * pad, growY);
            scrollView.sizeDelta += new Vector2(barWidth, 0f);
            // Moves the scroll view right by pad and down to its old top + 144 (shift plus pad),
            // leaving the old top area free for the header band.
            scrollView.anchoredPosition = new Vector2(savedScrollViewX + pad, -(savedScrollViewTopY + shift + pad));
            // Leave room between the viewport's right edge and the scroll view's
            // edge for the scroll bar.
            viewport.offsetMax = new Vector2(-barWidth, 0f);

            // Move the counter's parent down with the list and widen it so it
            // keeps spanning the grown frame.
            RectTransform counterParent = counterText != null
                ? counterText.transform.parent as RectTransform
                : null;
            if (counterParent != null && counterParent.parent == listFrame)
            {
                counterParent.sizeDelta += new Vector2(barWidth + 2f * pad, 0f);
                // Shifts the counter's old container down by the same 150 units the frame grew,
                // keeping its place relative to the rows.
                counterParent.anchoredPosition += new Vector2(0f, -growY);
            }

            // One mouse-wheel notch scrolls a fixed number of rows.
            RectTransform rowRect = rowTemplate.transform as RectTransform;
            VerticalLayoutGroup rowLayout = scrollRect.content.GetComponent<VerticalLayoutGroup>();
            float rowStep = rowRect.rect.height + (rowLayout != null ? rowLayout.spacing : 0f);
            // For example a 100-unit row with 8 spacing gives a 108-unit step and 216 units per
            // wheel notch.
            scrollRect.scrollSensitivity = rowStep * WheelRowsPerNotch;
            // The scroll bar gets the same row step as the wheel.
            Win98ScrollBar.Create(scrollView, scrollRect, rowStep);

            // The viewport's own image keeps only its border; a white field behind
            // the content fills the area left of the scroll bar.
            Image viewportImage = viewport.GetComponent<Image>();
            if (viewportImage != null)
            {
                viewportImage.fillCenter = false;
                RectTransform viewportBlanker = new GameObject("WhiteField", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
                {
                    layer = scrollView.gameObject.layer
                }.GetComponent<RectTransform>();
                viewportBlanker.SetParent(scrollView, false);
                // First sibling, so the white field draws behind the viewport and its rows; its
                // right offset matches the viewport's, leaving the scroll bar strip uncovered.
                viewportBlanker.SetAsFirstSibling();
                viewportBlanker.anchorMin = Vector2.zero;
                viewportBlanker.anchorMax = Vector2.one;
                viewportBlanker.offsetMin = Vector2.zero;
                viewportBlanker.offsetMax = new Vector2(-barWidth, 0f);
                Graphic fill = viewportBlanker.GetComponent<Image>();
                fill.color = Color.white;
                // Not a raycast target, so it does not catch pointer events meant for the rows.
                fill.raycastTarget = false;
            }

            // Without a counter there is nothing to clone, so the status hint, empty message, tab
            // strip and progress bar are never created.
            if (counterText == null)
            {
                return;
            }

            // Header controls: a status hint cloned from the counter, a tab strip
            // with one tab per status, the progress bar and the counter.
            statusText = counterParent != null ? Instantiate(counterText, counterParent, false) : null;
            if (statusText != null)
            {
                statusText.name = "StatusHint";
            }

            // Empty-state message shown over the rows area when the active
            // filter has no entries (0 unlocked / 0 locked); hidden otherwise.
            emptyText = Instantiate(counterText, scrollView, false);
            emptyText.name = "EmptyMessage";
            emptyText.fontSize = EmptyFontSize;
            emptyText.alignment = TextAlignmentOptions.Center;
            emptyText.color = EmptyTextColor;
            emptyText.raycastTarget = false;
            RectTransform emptyRect = emptyText.rectTransform;
            emptyRect.anchorMin = Vector2.zero;
            emptyRect.anchorMax = Vector2.one;
            emptyRect.offsetMin = new Vector2(HeaderMargin, 0f);
            // Stretched over the scroll view, inset by the margin and by the 48-unit scroll bar
            // strip on the right.
            emptyRect.offsetMax = new Vector2(-barWidth - HeaderMargin, 0f);
            emptyText.gameObject.SetActive(false);

            // Measured after the scroll view was widened, so the tab strip spans the scroll view
            // plus padding on both sides.
            float listFrameWidth = scrollView.sizeDelta.x + 2f * pad;
            float listFrameHeight = scrollView.sizeDelta.y + 2f * pad;
            tabStrip = Win98TabStrip.Create(listFrame, counterText,
                new Vector2(savedScrollViewX, scrollViewTopY),
                new Vector2(listFrameWidth, listFrameHeight),
                TabKeys.Length);
            // Tab clicks set filterIndex and re-filter through HandleTabSelected; OnDestroy
            // removes this handler.
            tabStrip.SelectionChanged += HandleTabSelected;

            float headerX = savedScrollViewX + HeaderMargin;
            float headerWidth = listFrame.sizeDelta.x - headerX - 762f;
            float headerTop = savedScrollViewTopY + 18f;
            progressBar = Win98BlockProgressBar.Create(listFrame, new Vector2(headerWidth, headerTop));

            RectTransform counterRect = counterText.rectTransform;
            counterRect.SetParent(listFrame, false);
            counterRect.anchorMin = new Vector2(0f, 1f);
            counterRect.anchorMax = new Vector2(0f, 1f);
            counterRect.pivot = new Vector2(0f, 1f);
            // The counter moves into the list frame, anchored top-left at the scroll view's old
            // top, which the shift above left free for the header band.
            counterRect.anchoredPosition = new Vector2(headerX, -savedScrollViewTopY);
            counterRect.sizeDelta = new Vector2(headerWidth - headerX - HeaderMargin, HeaderHeight);
            counterText.fontSize = CounterFontSize;
            counterText.alignment = TextAlignmentOptions.MidlineLeft;
        }

        private void OnEnable()
        {
            // Removing first keeps exactly one Close listener however often the window is enabled.
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(Close);
                closeButton.onClick.AddListener(Close);
            }

            SubscribeToRuntimeRoot();
            // Binds to the current context, or to none when the root has no context yet.
            Bind(subscribedGameRoot != null && subscribedGameRoot.HasContext ? subscribedGameRoot.Context : null);

            // Language changes re-render only while enabled; OnDisable disposes this subscription.
            if (languageChangedSubscription == null && subscribedGameRoot != null)
            {
                languageChangedSubscription = subscribedGameRoot.ApplicationEvents.Subscribe<LanguageChanged>(_ => Render());
            }

            // Renders even when Bind kept the same context, since unlocks or language changes may
            // have happened while the window was disabled.
            Render();
        }

        private void OnDisable()
        {
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(Close);
            }

            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            // Drops the unlock subscription; the next OnEnable binds to whatever context is
            // current then.
            Bind(null);
            // Also detaches the root's events, so a disabled window does not react to context
            // changes.
            UnsubscribeFromRuntimeRoot();
        }

        private void OnDestroy()
        {
            if (tabStrip != null)
            {
                tabStrip.SelectionChanged -= HandleTabSelected;
            }
        }

        private void SubscribeToRuntimeRoot()
        {
            InternetCafeGameRoot gameRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            // Same root, including none on both sides, keeps the existing handlers so they are
            // never attached twice.
            if (subscribedGameRoot == gameRoot)
            {
                return;
            }

            UnsubscribeFromRuntimeRoot();
            subscribedGameRoot = gameRoot;
            if (subscribedGameRoot != null)
            {
                subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
                subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
            }
        }

        private void UnsubscribeFromRuntimeRoot()
        {
            if (subscribedGameRoot != null)
            {
                subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
                subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            }

            subscribedGameRoot = null;
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            // Switches the unlock subscription to the new context and redraws against its
            // achievement state.
            Bind(runtimeContext);
            Render();
        }

        private void HandleNewGameWaitingForCafeName()
        {
            // While a new game waits for its cafe name there is no context, so Render shows every
            // row locked and 0 unlocked.
            Bind(null);
            Render();
        }

        private void Bind(InternetCafeGameContext runtimeContext)
        {
            // Same context keeps the existing unlock subscription instead of disposing and
            // resubscribing.
            if (context == runtimeContext)
            {
                return;
            }

            // The old context's subscription is disposed before switching, so unlocks in a
            // previous game never re-render this window.
            unlockedSubscription?.Dispose();
            unlockedSubscription = null;

            context = runtimeContext;
            if (context != null)
            {
                // Any unlock re-renders the whole window, counter and filter included.
                unlockedSubscription = context.Events.Subscribe<AchievementUnlocked>(_ => Render());
            }
        }

        private void HandleTabSelected(int index)
        {
            // A tab change always jumps back to the top of the list.
            filterIndex = index;
            ApplyFilter(true);
        }

        private void Render()
        {
            // Without a context every achievement renders locked and the unlocked count is 0,
            // while the total still comes from the catalog.
            AchievementService achievements = context != null ? context.Achievements : null;
            IReadOnlyList<AchievementDefinition> definitions = AchievementCatalog.All;

            // Rows are created on first need; with no rowTemplate the row list stays empty and
            // only the header updates.
            EnsureRows(definitions.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Render(definitions[i], achievements != null && achievements.IsUnlocked(definitions[i].Id));
            }

            if (titleText != null)
            {
                titleText.text = Loc.Get(TitleLocalizationKey);
            }

            int unlockedCount = achievements != null ? achievements.UnlockedCount : 0;
            if (counterText != null)
            {
                // For example 3 of 10 unlocked passes 3 and 10, each formatted through
                // RegionalFormat, into the counter key's format.
                counterText.text = Loc.Format(
                    CounterLocalizationKey,
                    RegionalFormat.FormatInteger(unlockedCount, true),
                    RegionalFormat.FormatInteger(definitions.Count, true));
            }

            if (progressBar != null)
            {
                // The block count is derived from unlocked over total by the progress bar's own
                // rule.
                progressBar.SetBlocks(Win98BlockProgressBar.BlocksFor(unlockedCount, definitions.Count));
            }

            if (tabStrip != null)
            {
                for (int i = 0; i < tabLabels.Length; i++)
                {
                    tabLabels[i] = Loc.Get(TabKeys[i]);
                }
                // Captions are read again on each render, so a language switch also updates the
                // tabs.
                tabStrip.SetLabels(tabLabels);
            }

            // false keeps the scroll position; rows whose status just changed may still appear or
            // vanish under the current tab.
            ApplyFilter(false);
        }

        /// <summary>
        /// Shows or hides the rows per status (All / Unlocked / Locked), refreshes
        /// the status hint, and resets the scroll position for a fresh tab.
        /// </summary>
        private void ApplyFilter(bool resetScroll)
        {
            bool layoutAffectingChange = false;
            int visible = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                // filterIndex 0 shows every row and 1 shows unlocked rows; any other value makes
                // the left side false, so only locked rows show.
                bool shouldShow = filterIndex == 0
                    || (filterIndex == 1) == rows[i].IsUnlocked;
                // SetActive runs only on an actual change, which also records whether the layout
                // needs rebuilding.
                if (rows[i].gameObject.activeSelf != shouldShow)
                {
                    rows[i].gameObject.SetActive(shouldShow);
                    layoutAffectingChange = true;
                }

                if (shouldShow)
                {
                    visible++;
                }
            }

            visibleRowCount = visible;

            if (statusText != null)
            {
                // For example the Unlocked tab with 3 of 10 unlocked passes 3 and 10.
                statusText.text = Loc.Format(
                    StatusShowingKey,
                    RegionalFormat.FormatInteger(visible, true),
                    RegionalFormat.FormatInteger(rows.Count, true));
            }

            if (emptyText != null)
            {
                // Shown only when rows exist but the tab hides all of them; on All that cannot
                // happen, so the message is either the Unlocked or the Locked one.
                bool showEmpty = visible == 0 && rows.Count > 0;
                emptyText.gameObject.SetActive(showEmpty);
                if (showEmpty)
                {
                    emptyText.text = Loc.Get(filterIndex == 1 ? EmptyUnlockedKey : EmptyLockedKey);
                }
            }

            if (scrollRect != null && (layoutAffectingChange || resetScroll))
            {
                // The immediate rebuild makes the content size current before the scroll position
                // is set; skipped when nothing toggled and no reset was asked for.
                LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);
                if (resetScroll)
                {
                    // Stops leftover scroll velocity so it does not carry the list away from the
                    // reset position.
                    scrollRect.StopMovement();
                    // 1 is the top of a vertical ScrollRect.
                    scrollRect.verticalNormalizedPosition = 1f;
                }
            }
        }

        private void EnsureRows(int count)
        {
            if (rowTemplate == null)
            {
                return;
            }

            while (rows.Count < count)
            {
                // Clones go under the template's parent and are appended, so their sibling order
                // follows catalog order.
                AchievementRowView row = Instantiate(rowTemplate, rowTemplate.transform.parent, false);
                row.gameObject.SetActive(true);
                rows.Add(row);
            }
        }
    }
}
