/*
 * Builds and drives the shop sidebar on the right edge: a skill tree button, Shop and Upgrades
 * tabs, a pool of reusable rows and a full game button. Bind attaches a SyveTraService, and Tick
 * calls Refresh only when the run's Version differs from the last one drawn. Refresh lays out the
 * buttons from the top down, rebuilds the entry list for the current tab, binds entries to rows in
 * order and hides the unused rows. Row pointer events show tooltips and send left clicks to the
 * service's purchase methods. After a click the panel redraws at once instead of waiting for the
 * next Tick.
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
    /// <summary>
    /// This is a plain class, not a component. It updates only when its owner calls Tick, and it
    /// creates every widget it uses under the given parent.
    /// </summary>
    internal sealed class SyveTraShopPanel
    {
        private enum Tab { Shop, Upgrades }
        private enum EntryKind { Bubble, Upgrade, Guppy, OxygenUnlock }
        /// <summary>
        /// Identifies what a row shows. Guppy and OxygenUnlock entries set Type to Vellanex, but
        /// RenderRow, ShowRowTooltip and HandleRowClicked never read Type for those kinds.
        /// </summary>
        private readonly struct Entry
        {
            public Entry(EntryKind kind, SyveTraBubbleType type)
            {
                Kind = kind;
                Type = type;
            }

            public EntryKind Kind { get; }
            public SyveTraBubbleType Type { get; }
        }

        /// <summary>
        /// Pixel unit for row art: the icon's vertical offset, the failure shake and the hover
        /// slide speed are all built from it.
        /// </summary>
        private const float Px = 4f;
        private const float Padding = 8f;
        private const float SkillTreeButtonHeight = 56f;
        private const float TabHeight = 44f;
        private const float RowHeight = 88f;
        private const float RowSpacing = 4f;
        private const float FullGameHeight = 52f;
        private const float HoverSlide = 8f;
        private const float FeedbackSeconds = 0.18f;
        /// <summary>
        /// CollectEntries yields at most eight entries (six bubble types plus guppy and oxygen
        /// unlock on the Shop tab), which matches this pool size.
        /// </summary>
        private const int MaxRows = 8;
        private const string SkillTreeKey = "syvetra.skill_tree";
        private const string ShopTabKey = "syvetra.tab.shop";
        private const string UpgradesTabKey = "syvetra.tab.upgrades";
        private const string FullGameKey = "syvetra.full_game";
        private const string FullGameTooltipKey = "syvetra.tooltip.full_game";
        private const string GameTitleKey = "syvetra.window.title";
        private const string OxygenUnlockKey = "syvetra.oxygen.unlock";
        private const string MaxKey = "syvetra.row.max";
        private const string CountKey = "syvetra.row.count";
        private const string LevelKey = "syvetra.row.level";
        private const string BubbleValueKey = "syvetra.tooltip.bubble_value";
        private const string BubbleOxygenKey = "syvetra.tooltip.bubble_oxygen";
        private const string AddsBubbleKey = "syvetra.tooltip.adds_bubble";
        private const string BubblePayoutKey = "syvetra.tooltip.bubble_payout";
        private const string FullTankPayoutKey = "syvetra.tooltip.full_tank_payout";
        private const string OxygenUnlockTooltipKey = "syvetra.tooltip.oxygen_unlock";
        private const string UpgradeTooltipKey = "syvetra.tooltip.upgrade";
        private const string UpgradeValueKey = "syvetra.tooltip.upgrade_value";
        private const string GuppyNameKey = "syvetra.guppy.name";
        private const string GuppyTooltipKey = "syvetra.tooltip.guppy";
        private const string GuppyNapKey = "syvetra.tooltip.guppy_nap";
        private readonly SyveTraTheme theme;
        private readonly SyveTraTooltip tooltip;
        private readonly RectTransform root;
        private readonly float width;
        private readonly float height;
        private readonly PanelButton skillTreeButton;
        private readonly PanelButton shopTab;
        private readonly PanelButton upgradesTab;
        private readonly PanelButton fullGameButton;
        private readonly List<Row> rows = new List<Row>();
        private readonly List<Entry> entries = new List<Entry>();
        private SyveTraService service;
        private Tab tab;
        /// <summary>
        /// Run.Version last drawn. A value of -1 means nothing has been drawn, so any real version
        /// counts as changed.
        /// </summary>
        private int renderedVersion = -1;
        /// <summary>
        /// Top of the first row, set by Refresh and read by Tick every frame. It grows when the
        /// skill tree button is shown above the tabs.
        /// </summary>
        private float listTop;

        public event Action SkillTreeRequested;
        public event Action FullGameRequested;

        /// <summary>
        /// Creates every widget once; later updates only move, show, hide or relabel them. Button
        /// labels are filled only by RefreshLocalizedContent.
        /// </summary>
        public SyveTraShopPanel(RectTransform parent, float width, float height,
            SyveTraTheme theme, Material outlinedMaterial, SyveTraTooltip tooltip)
        {
            this.theme = theme;
            this.tooltip = tooltip;
            this.width = width;
            this.height = height;

            var shade = SyveTraUi.CreateImage("ShopPanel", parent, theme.WhiteSprite,
                new Color32(4, 16, 36, 150), true);
            root = shade.rectTransform;
            // Anchored to the right edge and stretched over the parent's full height with a
            // right-center pivot. sizeDelta.x is therefore the panel width, and a y of 0 means
            // exactly the parent's height.
            root.anchorMin = new Vector2(1f, 0f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(1f, 0.5f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = new Vector2(width, 0f);

            var font = theme.GameFont;
            skillTreeButton = new PanelButton(root, "SkillTreeButton", theme, font,
                outlinedMaterial, 42f, SyveTraUi.TextWhite);
            shopTab = new PanelButton(root, "ShopTab", theme, font, outlinedMaterial,
                30f, SyveTraUi.TextWhite);
            upgradesTab = new PanelButton(root, "UpgradesTab", theme, font,
                outlinedMaterial, 30f, SyveTraUi.TextWhite);
            fullGameButton = new PanelButton(root, "FullGameButton", theme, font,
                outlinedMaterial, 34f, SyveTraUi.TextWhite);
            skillTreeButton.Clicked += () => SkillTreeRequested?.Invoke();
            shopTab.Clicked += () => SelectTab(Tab.Shop);
            upgradesTab.Clicked += () => SelectTab(Tab.Upgrades);
            fullGameButton.Clicked += () => FullGameRequested?.Invoke();
            fullGameButton.Entered += ShowFullGameTooltip;
            fullGameButton.Exited += tooltip.Hide;

            // Each row starts at x = Padding, y = 0, and Tick moves it into its slot. Its width
            // leaves 8 px on each side (width - 16).
            for (var i = 0; i < MaxRows; i++)
            {
                rows.Add(new Row(root, i, theme, font, outlinedMaterial,
                    width - 16f, RowHeight));
            }
            // The local row is declared inside the loop body, so each lambda captures its own row
            // instead of a shared index.
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                row.Relay.Entered += () => HandleRowEntered(row);
                row.Relay.Exited += () => HandleRowExited(row);
                row.Relay.Clicked += eventData => HandleRowClicked(row, eventData);
            }
        }

        /// <summary>
        /// Attaches or replaces the service, returns to the Shop tab and redraws at once. Until
        /// this is called, Tick and Refresh do nothing.
        /// </summary>
        public void Bind(SyveTraService runtimeService)
        {
            service = runtimeService;
            tab = Tab.Shop;
            renderedVersion = -1;
            tooltip.Hide();
            Refresh();
        }

        /// <summary>
        /// Row names, counts, MAX text and tooltips also come from Loc, so a full Refresh follows
        /// the new button labels.
        /// </summary>
        public void RefreshLocalizedContent()
        {
            skillTreeButton.SetLabel(Loc.Get(SkillTreeKey));
            shopTab.SetLabel(Loc.Get(ShopTabKey));
            upgradesTab.SetLabel(Loc.Get(UpgradesTabKey));
            fullGameButton.SetLabel(Loc.Get(FullGameKey));
            renderedVersion = -1;
            Refresh();
        }

        /// <summary>
        /// Redraws only when the run's Version has moved, but animates every row on every call so
        /// that hover slides and feedback keep playing.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (service == null)
                return;

            if (renderedVersion != service.Run.Version)
                Refresh();

            for (var i = 0; i < rows.Count; i++)
            {
                // Each slot is 92 px tall (88 + 4). With the skill tree shown, listTop is 8 + 56 +
                // 8 + 44 + 8 = 124, so row 2 sits at 124 + 184 = 308; without it, listTop is 60.
                rows[i].Animate(deltaTime, listTop + i * (RowHeight + RowSpacing), Padding);
            }
        }

        public void HideTooltip()
        {
            tooltip.Hide();
        }

        /// <summary>
        /// Recomputes the layout and row contents from the current run and records its Version so
        /// that Tick can skip unchanged frames.
        /// </summary>
        private void Refresh()
        {
            if (service == null)
                return;

            var run = service.Run;
            renderedVersion = run.Version;
            // If the Upgrades tab is selected but no longer unlocked, the panel drops back to Shop
            // before collecting entries.
            if (tab == Tab.Upgrades && !run.IsUpgradesTabUnlocked)
                tab = Tab.Shop;

            var y = Padding;
            var skillTreeUnlocked = run.IsSkillTreeUnlocked;
            skillTreeButton.SetVisible(skillTreeUnlocked);
            if (skillTreeUnlocked)
            {
                skillTreeButton.Place(Padding, y, width - Padding * 2f, SkillTreeButtonHeight);
                y += SkillTreeButtonHeight + Padding;
            }

            // The two tabs split the width left after three paddings (left, middle, right). For
            // example, a 300 px panel gives (300 - 24) * 0.5 = 138 px per tab, and the second tab
            // starts at 16 + 138 = 154.
            var tabWidth = (width - Padding * 3f) * 0.5f;
            shopTab.Place(Padding, y, tabWidth, TabHeight);
            shopTab.SetSelected(tab == Tab.Shop);
            var upgradesTabUnlocked = run.IsUpgradesTabUnlocked;
            // The Shop tab keeps half the width even when Upgrades is hidden, and the Upgrades tab
            // is placed and marked selected only while it is unlocked.
            upgradesTab.SetVisible(upgradesTabUnlocked);
            if (upgradesTabUnlocked)
            {
                upgradesTab.Place(Padding * 2f + tabWidth, y, tabWidth, TabHeight);
                upgradesTab.SetSelected(tab == Tab.Upgrades);
            }
            listTop = y + TabHeight + Padding;

            // Pinned to the bottom at height - 8 - 52. The height stored at construction is used
            // here, not the stretched root's actual size.
            fullGameButton.Place(Padding, height - Padding - FullGameHeight,
                width - Padding * 2f, FullGameHeight);

            CollectEntries(run);
            // Rows past entries.Count are hidden. A visible row that is still under the pointer
            // gets its tooltip rebuilt, so the tooltip shows current values after a purchase.
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var visible = i < entries.Count;
                row.SetVisible(visible);
                if (!visible)
                    continue;

                row.Bind(entries[i]);
                RenderRow(row, run);
                if (row.Relay.IsHovered)
                    ShowRowTooltip(row);
            }
        }

        /// <summary>
        /// Entries are listed as bubble types in enum order 0 to 5, then Guppy, then OxygenUnlock,
        /// and the Upgrades tab lists only upgrades. Because row index follows this order, a newly
        /// revealed entry shifts every row after it.
        /// </summary>
        private void CollectEntries(SyveTraRun run)
        {
            entries.Clear();
            for (var i = 0; i < 6; i++)
            {
                var type = (SyveTraBubbleType)i;
                if (tab == Tab.Shop && run.IsBubbleRevealed(type))
                    entries.Add(new Entry(EntryKind.Bubble, type));
                else if (tab == Tab.Upgrades && run.IsUpgradeRevealed(type))
                    entries.Add(new Entry(EntryKind.Upgrade, type));
            }

            if (tab == Tab.Shop && run.IsGuppyRevealed)
                entries.Add(new Entry(EntryKind.Guppy, SyveTraBubbleType.Vellanex));
            if (tab == Tab.Shop && run.IsOxygenUnlockRevealed)
                entries.Add(new Entry(EntryKind.OxygenUnlock, SyveTraBubbleType.Vellanex));
        }

        /// <summary>
        /// Fills one row for its entry kind. Bubble and guppy counts are shown against a cap of 10
        /// written here, and upgrade levels against run.MaxUpgradeLevel. A maxed entry shows the
        /// MAX text in white; otherwise the cost is green when run.Money covers it and red when it
        /// does not.
        /// </summary>
        private void RenderRow(Row row, SyveTraRun run)
        {
            var type = row.Entry.Type;
            switch (row.Entry.Kind)
            {
                case EntryKind.Bubble:
                    row.SetIcon(theme.GetBubbleIconSprite(type), false);
                    row.SetTexts(Loc.Get(SyveTraNames.GetBubbleKey(type)),
                        Loc.Format(CountKey, Count(run.GetCount(type)), Count(10)));
                    if (run.IsBubbleMaxed(type))
                    {
                        row.SetPrice(Loc.Get(MaxKey), SyveTraUi.TextWhite);
                        break;
                    }
                    var bubbleCost = run.GetBubbleCost(type);
                    row.SetPrice(BigDoubleFormatter.FormatMoneyCost(bubbleCost),
                        PriceColor(run.Money >= bubbleCost));
                    break;

                case EntryKind.Upgrade:
                    row.SetIcon(theme.GetBubbleIconSprite(type), true);
                    row.SetTexts(Loc.Get(SyveTraNames.GetUpgradeKey(type)),
                        Loc.Format(LevelKey, Count(run.GetUpgradeLevel(type)),
                            Count(run.MaxUpgradeLevel)));
                    if (run.IsUpgradeMaxed(type))
                    {
                        row.SetPrice(Loc.Get(MaxKey), SyveTraUi.TextWhite);
                        break;
                    }
                    var upgradeCost = run.GetUpgradeCost(type);
                    row.SetPrice(BigDoubleFormatter.FormatMoneyCost(upgradeCost),
                        PriceColor(run.Money >= upgradeCost));
                    break;

                case EntryKind.Guppy:
                    row.SetIcon(theme.GuppyIconSprite, false);
                    row.SetTexts(Loc.Get(GuppyNameKey),
                        Loc.Format(CountKey, Count(run.GuppyCount), Count(10)));
                    if (run.IsGuppyMaxed)
                    {
                        row.SetPrice(Loc.Get(MaxKey), SyveTraUi.TextWhite);
                        break;
                    }
                    var guppyCost = run.GetGuppyCost();
                    row.SetPrice(BigDoubleFormatter.FormatMoneyCost(guppyCost), PriceColor(run.Money >= guppyCost));
                    break;

                // Oxygen unlock has no count text and no maxed branch, and its price is the
                // catalog constant.
                default:
                    row.SetIcon(theme.OxygenUnlockIconSprite, false);
                    row.SetTexts(Loc.Get(OxygenUnlockKey), string.Empty);
                    row.SetPrice(BigDoubleFormatter.FormatMoneyCost(SyveTraCatalog.OxygenUnlockCost),
                        PriceColor(run.Money >= SyveTraCatalog.OxygenUnlockCost));
                    break;
            }
        }

        /// <summary>
        /// Clicking the active tab does nothing. Switching hides the tooltip and redraws, and
        /// Refresh shows a new tooltip if a row is still hovered.
        /// </summary>
        private void SelectTab(Tab value)
        {
            if (tab == value)
                return;

            tab = value;
            tooltip.Hide();
            Refresh();
        }

        /// <summary>
        /// Hover on a hidden row is ignored; otherwise the panel plays the hover sound and shows
        /// the tooltip for the row's bound entry.
        /// </summary>
        private void HandleRowEntered(Row row)
        {
            if (!row.IsVisible)
                return;

            SyveTraAudio.PlayHover();
            ShowRowTooltip(row);
        }

        /// <summary>
        /// Any row exit hides the shared tooltip, whichever element showed it.
        /// </summary>
        private void HandleRowExited(Row row)
        {
            tooltip.Hide();
        }

        /// <summary>
        /// Only a left click on a visible row with a bound service attempts a purchase. The result
        /// picks the row animation (a pulse on success, a shake on failure) and the sound, and then
        /// Refresh redraws prices and counts immediately.
        /// </summary>
        private void HandleRowClicked(Row row, PointerEventData eventData)
        {
            if (service == null || !row.IsVisible ||
                eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            bool succeeded;
            switch (row.Entry.Kind)
            {
                case EntryKind.Bubble:
                    succeeded = service.TryBuyBubble(row.Entry.Type);
                    break;
                case EntryKind.Upgrade:
                    succeeded = service.TryBuyUpgrade(row.Entry.Type);
                    break;
                case EntryKind.Guppy:
                    succeeded = service.TryBuyGuppy();
                    break;
                default:
                    succeeded = service.TryUnlockOxygen();
                    break;
            }

            row.PlayFeedback(succeeded);
            SyveTraAudio.Play(succeeded ? theme.PurchaseClip : theme.DeniedClip, 1f);
            Refresh();
        }

        /// <summary>
        /// Builds the title and a multi-line description for the row's entry, then shows the
        /// tooltip to the left of the row frame.
        /// </summary>
        private void ShowRowTooltip(Row row)
        {
            if (service == null)
                return;

            var run = service.Run;
            var type = row.Entry.Type;
            string title;
            string description;
            switch (row.Entry.Kind)
            {
                case EntryKind.Bubble:
                    title = Loc.Get(SyveTraNames.GetBubbleKey(type));
                    description = Loc.Format(BubbleValueKey,
                        BigDoubleFormatter.FormatMoney(run.GetPopValue(type)));
                    // Oxygen per pop is listed only once oxygen is unlocked.
                    if (run.IsOxygenUnlocked)
                    {
                        description += "\n" + Loc.Format(BubbleOxygenKey,
                            BigDoubleFormatter.FormatCompact(run.GetPopOxygen(type), 2));
                    }
                    // A bubble that can still be bought gets a payout preview. Types with a
                    // positive maxed payout share use PreviewMaxedPayout and the bubble payout
                    // text; the others use 0.48 times PreviewReward with the full tank text. A
                    // preview of zero or less adds no line.
                    if (!run.IsBubbleMaxed(type))
                    {
                        description += "\n" + Loc.Get(AddsBubbleKey);
                        var maxedShare = SyveTraCatalog.GetMaxedPayoutShare(type) > 0d;
                        var maxedPayout = maxedShare ? service.PreviewMaxedPayout(type) : service.PreviewReward() * 0.48;
                        if (maxedPayout > BigDouble.Zero)
                        {
                            description += "\n" + Loc.Format(maxedShare ? BubblePayoutKey : FullTankPayoutKey,
                                BigDoubleFormatter.FormatMoney(maxedPayout));
                        }
                    }
                    break;
                case EntryKind.Upgrade:
                    title = Loc.Get(SyveTraNames.GetUpgradeKey(type));
                    description = Loc.Get(UpgradeTooltipKey);
                    // Compares the current level's pop value with the next one; for example, level
                    // 3 shows GetPopValueAtLevel(type, 3) against level 4. A maxed upgrade shows
                    // only the generic text.
                    if (!run.IsUpgradeMaxed(type))
                    {
                        var level = run.GetUpgradeLevel(type);
                        description += "\n" + Loc.Format(UpgradeValueKey,
                            BigDoubleFormatter.FormatMoney(run.GetPopValueAtLevel(type, level)),
                            BigDoubleFormatter.FormatMoney(run.GetPopValueAtLevel(type, level + 1)));
                    }
                    break;
                case EntryKind.Guppy:
                    title = Loc.Get(GuppyNameKey);
                    description = Loc.Get(GuppyTooltipKey);
                    description += "\n" + Loc.Format(GuppyNapKey, Count(5));
                    break;
                default:
                    title = Loc.Get(OxygenUnlockKey);
                    description = Loc.Get(OxygenUnlockTooltipKey);
                    break;
            }

            tooltip.Show(row.Frame.rectTransform, SyveTraTooltip.Placement.Left,
                title, description, null, null, Color.white);
        }

        private void ShowFullGameTooltip()
        {
            tooltip.Show(fullGameButton.Rect, SyveTraTooltip.Placement.Left,
                Loc.Get(GameTitleKey), Loc.Get(FullGameTooltipKey), null, null, Color.white);
        }

        private static Color PriceColor(bool affordable)
        {
            return affordable ? SyveTraUi.MoneyGreen : SyveTraUi.PriceRed;
        }

        /// <summary>
        /// Invariant culture keeps these numbers in the same digit format whatever the system
        /// locale is.
        /// </summary>
        private static string Count(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A sliced-sprite button with a centered, auto-sizing label and a pointer relay. Hover
        /// plays a sound and swaps the sprite; only left clicks play the click sound and raise
        /// Clicked.
        /// </summary>
        private sealed class PanelButton
        {
            private readonly SyveTraTheme theme;
            private readonly Image frame;
            private readonly TextMeshProUGUI label;
            private readonly SyveTraPointerRelay relay;
            private bool selected;

            public PanelButton(RectTransform parent, string name, SyveTraTheme theme,
                TMP_FontAsset font, Material material, float fontSize, Color color)
            {
                this.theme = theme;
                frame = SyveTraUi.CreateSliced(name, parent, theme.ButtonSprite, 1f, true);
                label = SyveTraUi.CreateText("Label", frame.rectTransform, font, material,
                    fontSize, color, TextAlignmentOptions.Center);
                SyveTraUi.Stretch(label.rectTransform);
                // The label is inset by Px on both sides. Auto-sizing may shrink the text to 60%
                // of the requested size to fit, for example from 42 down to 25.2 for the skill
                // tree button.
                label.rectTransform.offsetMin = new Vector2(Px, 0f);
                label.rectTransform.offsetMax = new Vector2(-Px, 0f);
                label.enableAutoSizing = true;
                label.fontSizeMin = fontSize * 0.6f;
                label.fontSizeMax = fontSize;
                relay = frame.gameObject.AddComponent<SyveTraPointerRelay>();
                relay.Entered += () =>
                {
                    SyveTraAudio.PlayHover();
                    RefreshSprite();
                    Entered?.Invoke();
                };
                relay.Exited += () =>
                {
                    RefreshSprite();
                    Exited?.Invoke();
                };
                relay.Clicked += eventData =>
                {
                    if (eventData.button == PointerEventData.InputButton.Left)
                    {
                        SyveTraAudio.PlayClick();
                        Clicked?.Invoke();
                    }
                };
            }

            public event Action Clicked;
            public event Action Entered;
            public event Action Exited;
            public RectTransform Rect { get { return frame.rectTransform; } }

            public void SetLabel(string value) { SyveTraUi.SetText(label, value); }
            public void SetVisible(bool visible) { SyveTraUi.SetActive(frame, visible); }

            public void SetSelected(bool value)
            {
                selected = value;
                RefreshSprite();
            }

            /// <summary>
            /// Placing a button also activates it, so a hidden button must not be placed. Refresh
            /// places the skill tree and Upgrades buttons only while they are unlocked.
            /// </summary>
            public void Place(float x, float y, float buttonWidth, float buttonHeight)
            {
                SyveTraUi.SetActive(frame, true);
                SyveTraUi.PlaceTopLeft(frame.rectTransform, x, y, buttonWidth, buttonHeight);
            }

            /// <summary>
            /// Hover takes priority over selected, which takes priority over normal. A missing
            /// hover or selected sprite falls back to the normal button sprite.
            /// </summary>
            private void RefreshSprite()
            {
                var sprite = relay.IsHovered
                    ? theme.ButtonHoverSprite
                    : selected ? theme.ButtonSelectedSprite : theme.ButtonSprite;
                SyveTraUi.SetSprite(frame, sprite != null ? sprite : theme.ButtonSprite);
            }
        }

        /// <summary>
        /// A pooled list row made of a sliced frame, an icon with an optional upgrade badge, and
        /// name, count and price labels. The panel sets its content, and Animate positions it every
        /// frame with the hover slide and purchase feedback.
        /// </summary>
        private sealed class Row
        {
            private const float IconSize = 64f;
            private const float BadgeSize = 28f;
            private readonly SyveTraTheme theme;
            private readonly float rowWidth;
            private readonly Image icon;
            private readonly Image badge;
            private readonly TextMeshProUGUI nameLabel;
            private readonly TextMeshProUGUI countLabel;
            private readonly TextMeshProUGUI priceLabel;
            private float slide;
            private float feedbackTimer;
            private bool feedbackSucceeded;

            public Row(RectTransform parent, int index, SyveTraTheme theme,
                TMP_FontAsset font, Material material, float rowWidth, float rowHeight)
            {
                this.theme = theme;
                this.rowWidth = rowWidth;
                Frame = SyveTraUi.CreateSliced("Row" + index, parent, theme.RowSprite, 1f, true);
                SyveTraUi.PlaceTopLeft(Frame.rectTransform, Padding, 0f, rowWidth, rowHeight);
                Relay = Frame.gameObject.AddComponent<SyveTraPointerRelay>();

                // Centers the icon vertically, snapped to Px: (88 - 64) / 8 = 3, rounded, times 4
                // gives 12.
                var iconY = Mathf.Round((rowHeight - IconSize) / (Px * 2f)) * Px;
                icon = SyveTraUi.CreateImage("Icon", Frame.rectTransform, null, Color.white, false);
                SyveTraUi.PlaceTopLeft(icon.rectTransform, Padding, iconY, IconSize, IconSize);

                badge = SyveTraUi.CreateImage("UpgradeBadge", Frame.rectTransform,
                    theme.UpgradeArrowSprite, Color.white, false);
                // The badge overlaps the icon's lower-right corner: x = 48 and y = 12 + 64 - 28 +
                // 4 = 52, so it reaches 4 px past the icon's right and bottom edges.
                SyveTraUi.PlaceTopLeft(badge.rectTransform, IconSize - 16f,
                    iconY + IconSize - BadgeSize + Px, BadgeSize, BadgeSize);

                // The text column starts 12 px right of the icon, at 8 + 64 + 12 = 84, and leaves
                // 12 px free on the right.
                var textX = Padding + IconSize + 12f;
                var textWidth = rowWidth - textX - 12f;
                nameLabel = SyveTraUi.CreateText("Name", Frame.rectTransform, font,
                    material, 30f, SyveTraUi.TextWhite, TextAlignmentOptions.TopLeft);
                nameLabel.enableAutoSizing = true;
                nameLabel.fontSizeMin = 20f;
                nameLabel.fontSizeMax = 30f;
                SyveTraUi.PlaceTopLeft(nameLabel.rectTransform, textX, 12f, textWidth, 36f);

                countLabel = SyveTraUi.CreateText("Count", Frame.rectTransform, font,
                    material, BadgeSize, SyveTraUi.TextWhite, TextAlignmentOptions.BottomLeft);
                // Count and price share a bottom strip whose top is at 88 - 44 = 44. The count
                // takes the left half and the price the right 70%, right-aligned, so their rects
                // overlap between 30% and 50% of the text width.
                SyveTraUi.PlaceTopLeft(countLabel.rectTransform, textX, rowHeight - TabHeight,
                    textWidth * 0.5f, 36f);

                priceLabel = SyveTraUi.CreateText("Price", Frame.rectTransform, font,
                    material, BadgeSize, SyveTraUi.MoneyGreen, TextAlignmentOptions.BottomRight);
                SyveTraUi.PlaceTopLeft(priceLabel.rectTransform,
                    textX + textWidth * 0.3f, rowHeight - TabHeight, textWidth * 0.7f, 36f);
            }

            public Image Frame { get; }
            public SyveTraPointerRelay Relay { get; }
            public Entry Entry { get; private set; }
            /// <summary>
            /// Reads activeSelf, the row's own flag, which is set by SetVisible regardless of
            /// whether the parent is active.
            /// </summary>
            public bool IsVisible { get { return Frame.gameObject.activeSelf; } }

            public void Bind(Entry entry)
            {
                Entry = entry;
            }

            public void SetVisible(bool visible)
            {
                SyveTraUi.SetActive(Frame, visible);
            }

            public void SetIcon(Sprite sprite, bool showBadge)
            {
                SyveTraUi.SetSprite(icon, sprite);
                // The badge appears only when it is requested and the theme provides an arrow
                // sprite.
                SyveTraUi.SetActive(badge, showBadge && theme.UpgradeArrowSprite != null);
            }

            public void SetTexts(string displayName, string count)
            {
                SyveTraUi.SetText(nameLabel, displayName);
                SyveTraUi.SetText(countLabel, count);
            }

            public void SetPrice(string value, Color color)
            {
                SyveTraUi.SetText(priceLabel, value);
                SyveTraUi.SetColor(priceLabel, color);
            }

            /// <summary>
            /// Restarts the feedback timer, which Animate counts down over 0.18 s.
            /// </summary>
            public void PlayFeedback(bool succeeded)
            {
                feedbackSucceeded = succeeded;
                feedbackTimer = FeedbackSeconds;
            }

            /// <summary>
            /// Runs on every Tick for visible rows. x is the resting left edge and y the distance
            /// from the top, applied as -y.
            /// </summary>
            public void Animate(float deltaTime, float y, float x)
            {
                if (!IsVisible)
                    return;

                var targetSlide = Relay.IsHovered ? HoverSlide : 0f;
                // Slides toward 8 px while hovered, at 24 * 4 = 96 px per second, so a full slide
                // takes 1/12 s.
                slide = Mathf.MoveTowards(slide, targetSlide, 24f * Px * deltaTime);
                // The frame sprite is reset every frame from the hover state, falling back to
                // RowSprite when the theme has no hover sprite.
                SyveTraUi.SetSprite(Frame, Relay.IsHovered && theme.RowHoverSprite != null
                    ? theme.RowHoverSprite
                    : theme.RowSprite);

                var shakeX = 0f;
                var scale = 1f;
                if (feedbackTimer > 0f)
                {
                    feedbackTimer -= deltaTime;
                    var t = Mathf.Clamp01(feedbackTimer / FeedbackSeconds);
                    if (feedbackSucceeded)
                    {
                        // Success pulse: the scale starts at 1.04 and eases linearly back to 1 as
                        // t falls to 0.
                        scale = 1f + 0.04f * t;
                    }
                    else
                    {
                        // Failure shake: the sine of t * 40 times 1.5t, rounded and scaled by Px,
                        // so offsets are multiples of 4 px that die out as t reaches 0. At t = 1,
                        // sin(40) * 1.5 ≈ 1.12, which rounds to 1 and gives 4 px.
                        shakeX = Mathf.Round(Mathf.Sin(t * 40f) * 1.5f * t) * Px;
                    }
                }

                var rect = Frame.rectTransform;
                rect.anchoredPosition = new Vector2(
                    x - Mathf.Round(slide / 2f) * 2f + shakeX, -y);
                // The size is restored to rowWidth by RowHeight on every frame.
                rect.sizeDelta = new Vector2(rowWidth, RowHeight);
                rect.localScale = new Vector3(scale, scale, 1f);
            }
        }
    }
}
