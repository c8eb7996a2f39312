/*
 * Drives the licence panel. It binds to the current game context's licence service, draws the
 * desktop icons, the details window and a scrollable summary list from it, and sends buy and play
 * clicks back to that service and to a game host. Refresh is the single render path: events,
 * language changes, wheel scrolling and the timer mostly just set refreshQueued, and Update runs
 * Refresh on a later frame. A purchase is committed at once, but while the install window plays,
 * GetDisplayedEdition reports the edition owned before it, so every view keeps the old state until
 * HandleInstallCompleted clears the pending fields. OnEnable initializes once, subscribes and
 * refreshes, and OnDisable pauses the game, finishes any install and drops its subscriptions and
 * context.
 */
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Licence panel layout: desktop icons as a title selector, a Licence Details window for the
    /// selected title, and a Licence Summary window listing every owned title with its supported PCs.
    /// Reads LicenceService through the game context while enabled and refreshes on LicencesChanged,
    /// on language changes and on a timer. A purchase opens the install window over the panel,
    /// with the title's disc sprite, before the new edition shows as owned.
    /// </summary>
    public sealed class LicencesPanelView : MonoBehaviour
    {
        /// <summary>
        /// Resources path loaded lazily by LoadInstallWindowPrefab. A missing asset leaves
        /// purchases with no install window.
        /// </summary>
        private const string InstallWindowResourcePath = "InternetCafeIdle/PF_LicenceInstallWindow";

        // Summary list layout: minimum row step, scroll-bar track width and the gap the rows
        // leave between themselves and the track while the list overflows.
        private const float MinSummaryRowStep = 36f;
        /// <summary>
        /// Width of both the track and the thumb. Overflowing rows are narrowed by this plus the
        /// gap.
        /// </summary>
        private const float SummaryScrollBarWidth = 28f;
        /// <summary>
        /// Space left between the narrowed rows and the track. The track sits flush with the
        /// template's right edge, so this strip stays empty.
        /// </summary>
        private const float SummaryScrollBarGap = 2f;
        /// <summary>
        /// Fallback colour for any scroll part created without a source sprite. This covers the
        /// thumb too when no sprite image is found in the list.
        /// </summary>
        private static readonly Color SummaryScrollTrackColor = new Color32(223, 223, 223, 255);

        /// <summary>
        /// The array order decides tutorial target order and which icon FindIcon returns first for
        /// a key.
        /// </summary>
        [SerializeField, Tooltip("Desktop icons, one per catalog title. They also hold each title's disc sprite and summary tint.")]
        private LicenceDesktopIconView[] desktopIcons = System.Array.Empty<LicenceDesktopIconView>();

        [SerializeField, Tooltip("Licence window showing the selected title.")]
        private LicenceDetailsView detailsView;

        /// <summary>
        /// Its parent is the list rect used for layout, scroll bar placement and pointer tests.
        /// Without a template, no summary rows or scroll bar are shown.
        /// </summary>
        [SerializeField, Tooltip("Disabled summary row used as the template for every owned title. Clones stack below its position.")]
        private LicenceSummaryRowView summaryRowTemplate;

        [SerializeField, Tooltip("Licence Summary status bar label.")]
        private TMP_Text summaryStatusText;

        /// <summary>
        /// Only read when an install starts. A null value falls back to this panel's own transform.
        /// </summary>
        [SerializeField, Tooltip("Parent of the install window shown after a purchase. Uses this panel when empty.")]
        private RectTransform installWindowParent;

        /// <summary>
        /// Passed to the game host on every open. A null value falls back to this panel's
        /// RectTransform.
        /// </summary>
        [SerializeField, Tooltip("Screen area a licence game covers while it runs (the desktop with its windows). Uses this panel when empty.")]
        private RectTransform gameArea;

        /// <summary>
        /// Counted in unscaled time and only while no game is open, so a zero time scale does not
        /// stop refreshes but an open game does.
        /// </summary>
        [SerializeField, Tooltip("Seconds between refreshes while the panel is open. Licence events also refresh it right away."), Min(0.1f)]
        private float refreshIntervalSeconds = 0.5f;

        /// <summary>
        /// Pool of row clones, kept across refreshes and only grown. Rows past the current owned
        /// count are deactivated, not destroyed.
        /// </summary>
        private readonly List<LicenceSummaryRowView> summaryRows = new List<LicenceSummaryRowView>();
        private readonly LicenceGameHost gameHost = new LicenceGameHost();
        /// <summary>
        /// Holds the current context's event subscriptions and is emptied on every Bind and on
        /// disable. The language subscription is kept apart because it belongs to the app root, not
        /// the context.
        /// </summary>
        private readonly List<System.IDisposable> subscriptions = new List<System.IDisposable>();

        /// <summary>
        /// Index of the first summary row shown. It is kept between 0 and summaryRowCount minus
        /// summaryVisibleRows while overflowing, and reset to 0 otherwise.
        /// </summary>
        private int summaryFirstRow;
        private int summaryVisibleRows;
        private int summaryRowCount;
        /// <summary>
        /// Last selected key that the list auto-scrolled to. A selection triggers auto-scroll at
        /// most once, so wheel scrolling away from it is not undone on the next refresh.
        /// </summary>
        private string summaryScrolledToKey;
        private RectTransform summaryScrollTrack;
        private RectTransform summaryScrollThumb;
        private System.IDisposable languageChangedSubscription;
        /// <summary>
        /// Context the panel is bound to now. Update compares it with the root's context every
        /// frame to detect a replacement.
        /// </summary>
        private InternetCafeGameContext context;
        /// <summary>
        /// Context the open game was started from. Bind closes the game when the panel rebinds to
        /// any other context, and the host's Closed handler clears it.
        /// </summary>
        private InternetCafeGameContext gameContext;
        private string selectedKey;

        private bool initialized;
        private bool refreshQueued;
        private float refreshTimerSeconds;

        private LicenceInstallWindowView installWindowPrefab;
        private bool installWindowPrefabLoaded;
        private LicenceInstallWindowView installWindow;
        /// <summary>
        /// Non-null only while an install window is pending. It makes GetDisplayedEdition hide the
        /// new edition of this key.
        /// </summary>
        private string pendingInstallKey;
        /// <summary>
        /// Edition owned before the purchase, shown for pendingInstallKey until the install
        /// completes. For a first purchase this is 0, so the title still reads as not owned.
        /// </summary>
        private int pendingInstallEdition;

        /// <summary>
        /// True only while a window exists and reports it is playing. Buying, playing and wheel
        /// scrolling are blocked meanwhile.
        /// </summary>
        private bool IsInstalling => installWindow != null && installWindow.IsPlaying;

        public bool IsGameKeyboardActive => gameHost.WantsKeyboard;

        // --- Debug and tutorial hooks. ---
        internal LicenceGameHost DebugGameHost => gameHost;
        internal LicenceDetailsView DebugDetailsView => detailsView;
        internal LicenceDetailsView TutorialDetailsView => detailsView;
        internal bool TutorialGameOpen => gameHost.IsOpen;

        /// <summary>Adds the desktop icons that are active in the hierarchy to
        /// <paramref name="into"/>, in icon order.</summary>
        internal void CollectTutorialIconTargets(List<RectTransform> into)
        {
            for (int i = 0; i < desktopIcons.Length; i++)
            {
                LicenceDesktopIconView icon = desktopIcons[i];
                if (icon != null && icon.gameObject.activeInHierarchy && icon.transform is RectTransform rect)
                {
                    into.Add(rect);
                }
            }
        }

        internal int DebugSummaryFirstRow => summaryFirstRow;
        internal int DebugSummaryVisibleRows => summaryVisibleRows;
        internal RectTransform DebugSummaryScrollThumb => summaryScrollThumb;

        /// <summary>Scrolls the Licence Summary by <paramref name="rows"/> rows through its
        /// runtime method and refreshes.</summary>
        internal void DebugScrollSummary(int rows)
        {
            // Uses the same clamp as wheel scrolling, based on the counts from the last layout,
            // then renders at once instead of queueing.
            ScrollSummary(rows);
            Refresh();
        }

        /// <summary>Forwards Escape to the open game's handler.</summary>
        public bool TryHandleGameEscape() => gameHost.TryHandleEscape();

        /// <summary>Pauses the open game's tick while another window is in front, or resumes it.</summary>
        public void SetGameSuspended(bool suspended) => gameHost.SetSuspended(suspended);

        private void OnEnable()
        {
            // Guarded by a flag, so icon and details callbacks and the Closed handler are
            // registered once however often the panel is enabled.
            EnsureInitialized();
            BindLanguageChanged();
            Bind(GetCurrentContext());
            Refresh();
            // Resume runs after Refresh, so a resumed game starts over an up-to-date panel.
            gameHost.Resume();
        }

        private void OnDisable()
        {
            // Finishing the install here means a disabled panel never leaves a title showing its
            // old edition.
            gameHost.Pause();
            CompleteInstall();
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            ClearSubscriptions();
            // Clearing the context makes the next OnEnable or Update see a change and bind again.
            context = null;
        }

        private void OnDestroy()
        {
            // Covers teardown paths that never run OnDisable.
            gameHost.ReleaseCafeSoundDuck();
        }

        // Rebinds when the game context is replaced, and refreshes on a queued request or when
        // the refresh timer runs out.
        private void Update()
        {
            InternetCafeGameContext current = GetCurrentContext();
            // Reference comparison. A swapped-in context, or the root losing its context (null),
            // both rebind and queue a render.
            if (current != context)
            {
                Bind(current);
                refreshQueued = true;
            }

            // Retries each frame when the root was missing at enable time, so language changes
            // still reach the panel once the root appears.
            if (languageChangedSubscription == null)
            {
                BindLanguageChanged();
            }

            if (gameHost.WantsKeyboard)
            {
                // While the open game owns the keyboard, keep the UI selection clear so its keys
                // keep working after any click outside it.
                ClearUiSelection();
            }

            // While a game is open, the timer and the wheel are frozen, but queued refreshes from
            // events still run below.
            if (!gameHost.IsOpen)
            {
                refreshTimerSeconds += Time.unscaledDeltaTime;
                HandleSummaryWheel();
            }

            // Refresh resets the timer, so with the default 0.5 s interval and no events the panel
            // redraws about twice a second.
            if (refreshQueued || refreshTimerSeconds >= refreshIntervalSeconds)
            {
                Refresh();
            }
        }

        /// <summary>The app's context, or null while the game root has none.</summary>
        private static InternetCafeGameContext GetCurrentContext() =>
            InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                ? InternetCafeGameRoot.Instance.Context
                : null;

        private void EnsureInitialized()
        {
            // Runs only on the first enable. Later enables reuse the icons' positions and
            // callbacks as they are.
            if (initialized)
            {
                return;
            }

            initialized = true;
            // Runs before the icons are initialized, so icons whose key is not in the catalog are
            // already deactivated.
            ArrangeDesktopIcons();
            for (int i = 0; i < desktopIcons.Length; i++)
            {
                if (desktopIcons[i] != null)
                {
                    desktopIcons[i].Initialize(SelectTitle);
                }
            }

            if (detailsView != null)
            {
                detailsView.Initialize(BuyNextEdition, PlaySelectedTitle);
            }

            // The game closing clears the owning context and queues a redraw so the details window
            // updates its play state.
            gameHost.Closed += () => { gameContext = null; refreshQueued = true; };

            // The template is kept inactive, so clones made by Instantiate start inactive too, and
            // only SetSummaryRowsActive turns them on.
            if (summaryRowTemplate != null && summaryRowTemplate.gameObject.activeSelf)
            {
                summaryRowTemplate.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Moves every desktop icon into the grid slot assigned by LicenceDesktopIconLayout.
        /// Desktop icons not backed by a catalog title are deactivated.
        /// </summary>
        private void ArrangeDesktopIcons()
        {
            // Counts only non-null icons with a RectTransform, so the arrays below are sized to
            // the icons that can be laid out.
            int owned = 0;
            for (int i = 0; i < desktopIcons.Length; i++)
            {
                if (desktopIcons[i] != null && desktopIcons[i].transform is RectTransform)
                {
                    owned++;
                }
            }

            var icons = new RectTransform[owned];
            var decodedX = new float[owned];
            var decodedY = new float[owned];
            var recorded = new int[owned];
            var iconSlot = new int[owned];
            var slotIcon = new int[owned];
            int count = 0;
            // Titles come from the static balance table, not from the context, so this works
            // before any context exists.
            IReadOnlyList<LicenceTitleDefinition> titles = LicenceBalance.Titles;
            for (int i = 0; i < desktopIcons.Length; i++)
            {
                LicenceDesktopIconView icon = desktopIcons[i];
                if (icon == null || !(icon.transform is RectTransform rect))
                {
                    continue;
                }

                icons[count] = rect;
                decodedX[count] = rect.anchoredPosition.x;
                decodedY[count] = rect.anchoredPosition.y;
                // -1 means no catalog title. The inner loop stops at the first ordinal key match
                // and stores its catalog index.
                recorded[count] = -1;
                for (int t = 0; t < titles.Count && recorded[count] < 0; t++)
                {
                    recorded[count] = string.Equals(titles[t].Key, icon.TitleKey, System.StringComparison.Ordinal) ? t : -1;
                }

                // Icons that stay at -1 are hidden but still take part in slot assignment with
                // their recorded position.
                if (recorded[count] < 0 && icon.gameObject.activeSelf)
                {
                    icon.gameObject.SetActive(false);
                }

                count++;
            }

            // The icons' current positions are the pool of slot positions. AssignSlots receives
            // each icon's catalog index and fills the two index arrays.
            LicenceDesktopIconLayout.AssignSlots(
                decodedX,
                decodedY,
                recorded,
                titles.Count,
                iconSlot,
                slotIcon);

            // Icon s takes the position first recorded for icon slotIcon[s]. For example, if
            // slotIcon[0] is 2, the first icon moves to where the third icon was.
            for (int s = 0; s < owned; s++)
            {
                Vector2 slot = new Vector2(
                    decodedX[slotIcon[s]],
                    decodedY[slotIcon[s]]);
                // Writes only changed positions, so an unchanged layout does not dirty the
                // RectTransform.
                if (icons[s].anchoredPosition != slot)
                {
                    icons[s].anchoredPosition = slot;
                }
            }
        }

        private void BindLanguageChanged()
        {
            // Any earlier subscription is disposed first, so calling this repeatedly never stacks
            // handlers. With no root instance the field stays null, which makes Update retry.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => refreshQueued = true)
                : null;
        }

        /// <summary>Closes a title game opened on a superseded context, finishes any install,
        /// drops every subscription and subscribes to the new context's licence events.</summary>
        private void Bind(InternetCafeGameContext runtimeContext)
        {
            // A game keeps running across a rebind only when it was opened on the same context it
            // is bound to again.
            if (gameHost.IsOpen && runtimeContext != gameContext)
            {
                gameHost.Close();
            }

            // The pending install belongs to the old context's purchase, so it is revealed before
            // the context changes.
            CompleteInstall();
            ClearSubscriptions();
            context = runtimeContext;
            if (context == null)
            {
                return;
            }

            // Licence changes only queue a redraw, so several events in one frame cost a single
            // Refresh.
            subscriptions.Add(context.Events.Subscribe<LicencesChanged>(_ => refreshQueued = true));
        }

        /// <summary>
        /// Renders every desktop icon (owned state, selected title), the Licence Details window
        /// on the selected title and the Licence Summary rows.
        /// </summary>
        private void Refresh()
        {
            // Both resets come first, so an early return below still counts as a refresh and
            // restarts the timer.
            refreshQueued = false;
            refreshTimerSeconds = 0f;

            // Catches installs whose window finished or was destroyed without a callback. A
            // still-playing window is left alone.
            if (pendingInstallKey != null && !IsInstalling)
            {
                CompleteInstall();
            }

            LicenceService licences = context != null ? context.Licences : null;
            // With no context or no licence service, nothing is redrawn and the last rendered
            // state stays on screen.
            if (licences == null)
            {
                return;
            }

            // Selection is fixed up before drawing, so the icons, details and summary below all
            // agree on one selected key.
            EnsureValidSelection(licences);

            for (int i = 0; i < desktopIcons.Length; i++)
            {
                LicenceDesktopIconView icon = desktopIcons[i];
                // Icons whose key the service does not know are skipped rather than drawn, so they
                // keep whatever state they last showed.
                if (icon == null || !licences.TryGetTitle(icon.TitleKey, out LicenceTitleDefinition title))
                {
                    continue;
                }

                // Ownership uses the displayed edition, so an icon only turns to owned when its
                // install completes.
                icon.Render(Loc.Get(title.NameKey), GetDisplayedEdition(licences, title.Key) > 0, title.Key == selectedKey);
            }

            // Details are drawn only when the selected key resolves. An empty catalog leaves
            // selectedKey null and the window untouched.
            if (detailsView != null && licences.TryGetTitle(selectedKey, out LicenceTitleDefinition selected))
            {
                LicenceDesktopIconView selectedIcon = FindIcon(selectedKey);
                // Sprites come from the matching desktop icon, and the open check also uses the
                // displayed edition, so play stays unavailable for a first edition still
                // installing.
                detailsView.Render(
                    licences,
                    selected,
                    selectedIcon != null ? selectedIcon.DiscSprite : null,
                    selectedIcon != null ? selectedIcon.SlotSprite : null,
                    LicenceGameHost.CanOpen(selectedKey, GetDisplayedEdition(licences, selectedKey), context.Research),
                    LicenceGameHost.GetOpenLabelKey(selectedKey));
            }

            RenderSummary(licences);
        }

        /// <summary>
        /// Rows are filled in catalog order, one per title with a displayed edition above zero,
        /// then laid out, trimmed and summarised in the status bar.
        /// </summary>
        private void RenderSummary(LicenceService licences)
        {
            int row = 0;
            int selectedRow = -1;
            // Formatted once and reused in every row's supported count text.
            string pcCountText = RegionalFormat.FormatInteger(licences.TotalPcCount);
            // Computed once. Each row compares it with the income recomputed without its own
            // title.
            BigDouble cafeIncomePerSecond = licences.GetCafeCustomerIncomePerSecond();

            IReadOnlyList<LicenceTitleDefinition> catalog = licences.Catalog;
            for (int i = 0; i < catalog.Count; i++)
            {
                LicenceTitleDefinition title = catalog[i];
                if (GetDisplayedEdition(licences, title.Key) <= 0)
                {
                    continue;
                }

                // Rows are taken from the pool by running index. A null row only happens without a
                // template, and ends the list.
                LicenceSummaryRowView summaryRow = GetSummaryRow(row);
                if (summaryRow == null)
                {
                    break;
                }

                LicenceDesktopIconView icon = FindIcon(title.Key);
                // The impact is the income lost if this title were removed, floored at zero. For
                // example, 120/s overall and 100/s without the title gives +20/s in the tooltip.
                BigDouble impact = BigDouble.Max(
                    BigDouble.Zero,
                    cafeIncomePerSecond - licences.GetCafeCustomerIncomePerSecondWithout(title.Key));
                summaryRow.Render(
                    title.Key,
                    Loc.Get(title.NameKey),
                    Loc.Format("licences.supported_count",
                        RegionalFormat.FormatInteger(licences.GetSupportedPcCount(title.Key)),
                        pcCountText),
                    Loc.Format("licences.summary.row.tooltip",
                        BigDoubleFormatter.FormatSignedMoneyPerSecond(impact)),
                    icon != null ? icon.SummaryTint : Color.white,
                    title.Key == selectedKey);
                if (title.Key == selectedKey)
                {
                    selectedRow = row;
                }
                row++;
            }

            // Layout runs before trimming, so it only positions the rows filled this pass.
            LayoutSummaryRows(row, selectedRow);

            // Rows left over from a longer list, such as after a title stops being displayed, are
            // hidden and kept in the pool.
            for (int i = row; i < summaryRows.Count; i++)
            {
                if (summaryRows[i].gameObject.activeSelf)
                {
                    summaryRows[i].gameObject.SetActive(false);
                }
            }

            if (summaryStatusText != null)
            {
                // Shows the owned count against the catalog size, for example "3" of "8". With no
                // displayed titles it shows the empty message instead.
                summaryStatusText.text = row == 0
                    ? Loc.Get("licences.summary.empty")
                    : Loc.Format(
                        "licences.summary.status.owned_total",
                        RegionalFormat.FormatInteger(row),
                        RegionalFormat.FormatInteger(catalog.Count));
            }
        }

        private LicenceSummaryRowView GetSummaryRow(int index)
        {
            if (summaryRowTemplate == null)
            {
                return null;
            }

            // Grows the pool up to the requested index. Each clone shares the template's parent
            // and gets a two-digit suffix such as _00, _01.
            while (summaryRows.Count <= index)
            {
                LicenceSummaryRowView row = Instantiate(
                    summaryRowTemplate,
                    summaryRowTemplate.transform.parent);
                row.name = summaryRowTemplate.name + "_" + summaryRows.Count.ToString("00", CultureInfo.InvariantCulture);
                // Summary rows select titles through the same path as desktop icons.
                row.Initialize(SelectTitle);
                summaryRows.Add(row);
            }

            return summaryRows[index];
        }

        private void LayoutSummaryRows(int count, int selectedRow)
        {
            var template = summaryRowTemplate != null ? summaryRowTemplate.transform as RectTransform : null;
            var listRect = template != null ? template.parent as RectTransform : null;
            // Stored for the wheel, ScrollSummary and the scroll bar, which all clamp against it
            // between refreshes.
            summaryRowCount = count;
            // With no list rect or no rows, scrolling resets and the bar hides. A missing list
            // rect still activates all rows without repositioning them.
            if (listRect == null || count <= 0)
            {
                summaryFirstRow = 0;
                summaryVisibleRows = count;
                SetSummaryRowsActive(0, count);
                ShowSummaryScrollBar(null, null, 0f, 0f);
                return;
            }

            // The template's height is the normal row step, used whenever every row fits.
            float rowHeight = template.rect.height;
            // The list stops where the status bar starts, so overflowing rows never paint over it.
            float availableHeight = listRect.rect.height + template.anchoredPosition.y;
            int visibleRows = count;
            if (rowHeight * count > availableHeight)
            {
                // Rows close up to keep every title visible when they would overflow the list.
                rowHeight = Mathf.Max(MinSummaryRowStep, Mathf.Floor(availableHeight / count));
                // For example, if the list leaves 360 units below a template 40 high, 12 rows
                // overflow (480). The step becomes max(36, floor(360/12)=30) = 36, and
                // floor(360/36) = 10 rows are visible.
                visibleRows = Mathf.Clamp(Mathf.FloorToInt(availableHeight / rowHeight), 1, count);
            }

            bool overflowing = visibleRows < count;
            summaryVisibleRows = visibleRows;
            // Selecting a row that is off screen brings it into view, once per selection;
            // selections inside the visible window leave the scroll alone.
            if (selectedRow >= 0 && selectedKey != summaryScrolledToKey)
            {
                summaryScrolledToKey = selectedKey;
                // For example, with 10 visible rows and the first at 0, selecting row 11 sets the
                // first row to 11 - 10 + 1 = 2. Selecting row 5 changes nothing.
                if (selectedRow < summaryFirstRow)
                {
                    summaryFirstRow = selectedRow;
                }
                else if (selectedRow >= summaryFirstRow + visibleRows)
                {
                    summaryFirstRow = selectedRow - visibleRows + 1;
                }
            }

            // In the 12-row example the first row stays within 0..2. When everything fits it is
            // forced to 0.
            summaryFirstRow = overflowing ? Mathf.Clamp(summaryFirstRow, 0, count - visibleRows) : 0;

            // Rows narrow to leave room for the scroll bar while overflowing.
            float rowWidth = template.rect.width - (overflowing ? SummaryScrollBarWidth + SummaryScrollBarGap : 0f);
            // Every filled row is positioned from the template's spot, even rows outside the
            // window, so activating them later needs no extra layout.
            for (int i = 0; i < count && i < summaryRows.Count; i++)
            {
                var rect = summaryRows[i].transform as RectTransform;
                if (rect == null)
                {
                    continue;
                }

                // Rows step down from the template by the row step, shifted up by the scroll. With
                // first row 2 and step 36, row 2 sits at the template's y and row 3 sits 36 lower.
                Vector2 anchored = new Vector2(
                    template.anchoredPosition.x,
                    template.anchoredPosition.y - rowHeight * (i - summaryFirstRow));
                if (rect.anchoredPosition != anchored)
                {
                    rect.anchoredPosition = anchored;
                }

                // Resizes only on a real width change, so rows are not rebuilt each refresh.
                if (!Mathf.Approximately(rect.rect.width, rowWidth))
                {
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rowWidth);
                }

                summaryRows[i].SetRowHeight(rowHeight);
            }

            // Only the rows in the window are active. Scrolling is done by activating rows, not by
            // masking.
            SetSummaryRowsActive(summaryFirstRow, visibleRows);

            // The track spans exactly the visible rows. For 10 of 12 rows at step 36 it is 360
            // high with a visible fraction of 10/12.
            ShowSummaryScrollBar(
                overflowing ? listRect : null,
                template,
                rowHeight * visibleRows,
                overflowing ? (float)visibleRows / count : 0f);
        }

        private void SetSummaryRowsActive(int first, int visible)
        {
            // Only touches rows within the current count. Pooled rows beyond it are handled by
            // RenderSummary's trimming loop.
            for (int i = 0; i < summaryRowCount && i < summaryRows.Count; i++)
            {
                bool active = i >= first && i < first + visible;
                if (summaryRows[i].gameObject.activeSelf != active)
                {
                    summaryRows[i].gameObject.SetActive(active);
                }
            }
        }

        /// <summary>Shows (or hides, with listRect null) the track plus thumb scroll bar,
        /// positioned over the strip the rows leave clear at their right edge. The thumb copies
        /// the sprite of the first non-row image in the list; the track is a plain grey graphic.</summary>
        private void ShowSummaryScrollBar(RectTransform listRect, RectTransform templateRect, float trackHeight, float visibleFraction)
        {
            // A null list rect only hides the track. The thumb is its child, so it hides with it.
            if (listRect == null)
            {
                if (summaryScrollTrack != null && summaryScrollTrack.gameObject.activeSelf)
                {
                    summaryScrollTrack.gameObject.SetActive(false);
                }

                return;
            }

            // The track lives under the list as its last child; the thumb is a child of the track.
            if (summaryScrollTrack == null)
            {
                // Created once and reused. The thumb copies the first sprite image found among the
                // list's other children.
                summaryScrollTrack = CreateSummaryScrollPart("SummaryScrollTrack", listRect, null);
                summaryScrollThumb = CreateSummaryScrollPart("SummaryScrollThumb", summaryScrollTrack, FindSummaryHeaderImage(listRect));
            }

            if (!summaryScrollTrack.gameObject.activeSelf)
            {
                summaryScrollTrack.gameObject.SetActive(true);
            }

            // Later siblings draw on top in uGUI, so the track is moved last after rows are added,
            // keeping it above them.
            if (summaryScrollTrack.GetSiblingIndex() != listRect.childCount - 1)
            {
                summaryScrollTrack.SetAsLastSibling();
            }

            // Placed flush with the template's right edge, aligned with the first visible row's
            // top.
            summaryScrollTrack.anchoredPosition = new Vector2(
                templateRect.anchoredPosition.x + templateRect.rect.width - SummaryScrollBarWidth,
                templateRect.anchoredPosition.y);
            summaryScrollTrack.sizeDelta = new Vector2(SummaryScrollBarWidth, trackHeight);

            // The floor keeps the thumb grabbable when there are very many rows.
            float thumbHeight = Mathf.Max(MinSummaryRowStep, Mathf.Round(trackHeight * visibleFraction));
            // In the example: thumb max(36, round(360 × 10/12) = 300) = 300, range 2, travel 60.
            // First row 1 then gives an offset of round(60 × 1/2) = 30.
            int scrollRange = summaryRowCount - summaryVisibleRows;
            float travel = trackHeight - thumbHeight;
            float thumbOffset = scrollRange > 0
                ? Mathf.Round(travel * summaryFirstRow / scrollRange)
                : 0f;
            // Negative y moves the thumb down from the track's top-left corner.
            summaryScrollThumb.anchoredPosition = new Vector2(0f, -thumbOffset);
            summaryScrollThumb.sizeDelta = new Vector2(SummaryScrollBarWidth, thumbHeight);
        }

        private static RectTransform CreateSummaryScrollPart(string objectName, RectTransform parent, Image spriteSource)
        {
            // Takes the parent's layer so the part renders with the rest of the list.
            var part = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = parent.gameObject.layer };
            var rect = part.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Anchor and pivot at the parent's top-left, so anchoredPosition is measured from that
            // corner and sizeDelta is the full size.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);

            var image = part.GetComponent<Image>();
            // A source without a sprite falls back to the flat colour, like the track.
            if (spriteSource != null && spriteSource.sprite != null)
            {
                image.sprite = spriteSource.sprite;
                image.type = spriteSource.type;
                image.pixelsPerUnitMultiplier = spriteSource.pixelsPerUnitMultiplier;
                image.color = spriteSource.color;
            }
            else
            {
                image.color = SummaryScrollTrackColor;
            }

            return rect;
        }

        private Image FindSummaryHeaderImage(RectTransform listRect)
        {
            for (int i = 0; i < listRect.childCount; i++)
            {
                Transform child = listRect.GetChild(i);
                // Skips the template and every row clone, so only other list children such as
                // decorations can supply the sprite.
                if (child == summaryRowTemplate.transform || child.GetComponent<LicenceSummaryRowView>() != null)
                {
                    continue;
                }

                var image = child.GetComponent<Image>();
                if (image != null && image.sprite != null)
                {
                    return image;
                }
            }

            return null;
        }

        private void HandleSummaryWheel()
        {
            // Does nothing when every row fits or while installing. The counts come from the last
            // layout.
            if (summaryVisibleRows >= summaryRowCount || IsInstalling)
            {
                return;
            }

            float wheel = Input.mouseScrollDelta.y;
            // The wheel is ignored when it has no movement, when navigation input is blocked, when
            // the pointer is outside the list, or when other UI covers this panel.
            if (Mathf.Approximately(wheel, 0f)
                || (InternetCafeUiRoot.Instance != null && InternetCafeUiRoot.Instance.IsNavigationInputBlocked)
                || !IsPointerOverSummaryList()
                || UiWheelOcclusion.IsPointerCoveredByOtherUi(transform))
            {
                return;
            }

            // One row per wheel event in either direction. Wheel up (positive) moves toward the
            // top, and the redraw is queued for the next frame.
            ScrollSummary(wheel > 0f ? -1 : 1);
            refreshQueued = true;
        }

        private void ScrollSummary(int rows)
        {
            // For example, 12 rows with 10 visible allow a first row of 0..2. When all rows fit
            // the upper bound is 0, so scrolling is a no-op.
            summaryFirstRow = Mathf.Clamp(summaryFirstRow + rows, 0, Mathf.Max(0, summaryRowCount - summaryVisibleRows));
        }

        private bool IsPointerOverSummaryList()
        {
            // The list rect is the template's parent, the same rect used for layout.
            var rect = summaryRowTemplate != null ? summaryRowTemplate.transform.parent as RectTransform : null;
            if (rect == null || !rect.gameObject.activeInHierarchy)
            {
                return false;
            }

            Canvas canvas = rect.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the hit test. Other modes use
            // the canvas's world camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, camera);
        }

        /// <summary>
        /// Keeps the selection on a title that still exists: the first owned title, else the
        /// first catalog entry.
        /// </summary>
        private void EnsureValidSelection(LicenceService licences)
        {
            // A key that still resolves is kept even if no longer owned.
            if (selectedKey != null && licences.TryGetTitle(selectedKey, out _))
            {
                return;
            }

            selectedKey = null;
            IReadOnlyList<LicenceTitleDefinition> catalog = licences.Catalog;
            // Uses the owned edition, not the displayed one, so a title still installing can be
            // picked here. An empty catalog leaves the selection null.
            for (int i = 0; i < catalog.Count && selectedKey == null; i++)
            {
                if (licences.GetOwnedEdition(catalog[i].Key) > 0)
                {
                    selectedKey = catalog[i].Key;
                }
            }

            if (selectedKey == null && catalog.Count > 0)
            {
                selectedKey = catalog[0].Key;
            }
        }

        private LicenceDesktopIconView FindIcon(string key)
        {
            for (int i = 0; i < desktopIcons.Length; i++)
            {
                // Exact string equality. The first matching icon in array order wins.
                if (desktopIcons[i] != null && desktopIcons[i].TitleKey == key)
                {
                    return desktopIcons[i];
                }
            }

            return null;
        }

        private void SelectTitle(string key)
        {
            // The selection is locked while a game is open. Repeated clicks on the selected title
            // do no work.
            if (string.IsNullOrEmpty(key) || key == selectedKey || gameHost.IsOpen)
            {
                return;
            }

            selectedKey = key;
            // Redraws at once rather than queueing, so the click shows immediately.
            Refresh();
        }

        /// <summary>Opens the selected title's game over the game area through the shared game
        /// host; the UI selection is cleared only on a successful open.</summary>
        private void PlaySelectedTitle()
        {
            LicenceService licences = context != null ? context.Licences : null;
            // Blocked during an install and while a game is already open, mirroring
            // BuyNextEdition.
            if (licences == null || string.IsNullOrEmpty(selectedKey) || IsInstalling || gameHost.IsOpen)
            {
                return;
            }

            RectTransform area = gameArea != null ? gameArea : transform as RectTransform;
            // The game gets the owned edition. An install in progress has already been ruled out,
            // so this equals the displayed edition.
            if (gameHost.TryOpen(selectedKey, area, licences.GetOwnedEdition(selectedKey),
                context.LicenceGamePrizes, context.Research))
            {
                // Recording the context lets Bind close this game if the panel rebinds to a
                // different one.
                gameContext = context;
                ClearUiSelection();
            }
        }

        private static void ClearUiSelection()
        {
            EventSystem eventSystem = EventSystem.current;
            // Clears only when something is selected.
            if (eventSystem != null && eventSystem.currentSelectedGameObject != null)
            {
                eventSystem.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Buys the next edition of the selected title. With no supported PC yet, a confirmation
        /// dialog asks first. The purchase then commits and the install window starts.
        /// </summary>
        private void BuyNextEdition()
        {
            LicenceService licences = context != null ? context.Licences : null;
            // The same guards as play: no service, no selection, an install running, or an open
            // game all ignore the click.
            if (licences == null || string.IsNullOrEmpty(selectedKey) || IsInstalling || gameHost.IsOpen)
            {
                return;
            }

            // Captured so the confirmation callback buys the title selected at click time, even if
            // the selection changes while the dialog is open.
            string pendingKey = selectedKey;
            // The dialog is shown only when the purchase is affordable and the title supports zero
            // PCs. Unaffordable buys go straight to CommitPurchase, where the buy fails and the
            // panel just redraws.
            if (licences.CanAffordNextEdition(pendingKey)
                && licences.GetSupportedPcCount(pendingKey) == 0
                && licences.TryGetTitle(pendingKey, out LicenceTitleDefinition title))
            {
                string title_text = Loc.Get(title.NameKey);
                InternetCafeUiRoot ui = InternetCafeUiRoot.Instance;
                // If no dialog can be shown, the purchase is skipped, not committed without
                // confirmation.
                if (ui == null || !ui.TryShowConfirmation(
                    Loc.Get("licences.nopc.title"),
                    Loc.Format("licences.nopc.message", title_text),
                    Loc.Get("licences.nopc.confirm"),
                    () => CommitPurchase(pendingKey)))
                {
                    Debug.LogWarning($"[LicencesPanelView] No-PC confirmation dialog unavailable; purchase of {pendingKey} skipped.", this);
                }

                return;
            }

            CommitPurchase(pendingKey);
        }

        private void CommitPurchase(string key)
        {
            LicenceService licences = context != null ? context.Licences : null;
            // Checked again because this can run later from the dialog, when the context or the
            // install state may have changed.
            if (licences == null || IsInstalling)
            {
                return;
            }

            // Read before buying, so the install can keep showing this edition until it finishes.
            int previousEdition = licences.GetOwnedEdition(key);
            if (licences.TryBuyNextEdition(key).Succeeded)
            {
                StartInstall(licences, key, previousEdition);
            }

            // Redraws whether or not the buy succeeded, so a failed attempt still shows the
            // current state.
            Refresh();
        }

        // --- Install window ---
        // The prefab is loaded from Resources, instantiated under installWindowParent (else this
        // panel) and played; until it completes, the title shows its previous edition.

        private void StartInstall(LicenceService licences, string key, int previousEdition)
        {
            // No window is made when the prefab is missing or the panel is inactive.
            // pendingInstallKey then stays null and the new edition shows at once.
            LicenceInstallWindowView prefab = LoadInstallWindowPrefab();
            if (prefab == null || !isActiveAndEnabled)
            {
                // Without the view the licence is already committed and simply shows as owned.
                return;
            }

            Transform parent = installWindowParent != null ? installWindowParent : transform;
            // The window is created inactive-or-active as the prefab and parent allow. Only after
            // this are the pending fields set.
            installWindow = Instantiate(prefab, parent, false);
            pendingInstallKey = key;
            pendingInstallEdition = previousEdition;

            LicenceDesktopIconView icon = FindIcon(key);
            // Falls back to the raw key as the shown name when the title does not resolve.
            string name = licences.TryGetTitle(key, out LicenceTitleDefinition title) ? Loc.Get(title.NameKey) : key;
            installWindow.Play(name, icon != null ? icon.DiscSprite : null, HandleInstallCompleted);

            // An inactive window never ticks; complete at once rather than waiting on it.
            if (installWindow != null && !installWindow.isActiveAndEnabled)
            {
                installWindow.CompleteImmediately();
            }
        }

        /// <summary>Finishes a still-running install at once; the edition is already committed,
        /// so this only reveals the new edition and removes the window. Safe from any state.</summary>
        private void CompleteInstall()
        {
            // A playing window is told to finish and the method returns without clearing state
            // here. Otherwise the pending state is cleared directly below.
            if (installWindow != null && installWindow.IsPlaying)
            {
                installWindow.CompleteImmediately();
                return;
            }

            HandleInstallCompleted();
        }

        private void HandleInstallCompleted()
        {
            // Nothing pending and no window means there is nothing to do, so repeated calls are
            // harmless.
            if (pendingInstallKey == null && installWindow == null)
            {
                return;
            }

            // The fields are cleared before the window is destroyed, so from here on IsInstalling
            // is false and GetDisplayedEdition reports the committed edition.
            LicenceInstallWindowView finishedWindow = installWindow;
            installWindow = null;
            pendingInstallKey = null;
            pendingInstallEdition = 0;
            if (finishedWindow != null)
            {
                Destroy(finishedWindow.gameObject);
            }

            // Queued rather than run, so the new edition appears on the next Update.
            refreshQueued = true;
        }

        private int GetDisplayedEdition(LicenceService licences, string key)
        {
            // Only the pending key is overridden. For example, upgrading a title from edition 1
            // shows 1 until the install ends, while every other title reports its owned edition.
            return pendingInstallKey != null && pendingInstallKey == key
                ? pendingInstallEdition
                : licences.GetOwnedEdition(key);
        }

        private LicenceInstallWindowView LoadInstallWindowPrefab()
        {
            // The flag caches a failed load too, so a missing resource is looked up only once per
            // panel instance.
            if (!installWindowPrefabLoaded)
            {
                installWindowPrefabLoaded = true;
                installWindowPrefab = Resources.Load<LicenceInstallWindowView>(InstallWindowResourcePath);
            }

            return installWindowPrefab;
        }

        /// <summary>Disposes every held event subscription.</summary>
        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                // Null entries are tolerated, and the list is emptied afterwards so no
                // subscription is disposed twice.
                subscriptions[i]?.Dispose();
            }

            subscriptions.Clear();
        }
    }
}
