/*
 * Draws one project card from the simulation and remembers what it last drew, so that most calls
 * change little or nothing on screen. Render sorts the project into one of three states: 0 while a
 * needed region is locked, 1 when it can be built, and 2 once built. It then drives the Build
 * button and status plate; on the open card it also drives the saving row, the impact table and
 * the diagram. It reapplies the sprites, names, tooltips and object visibility only when the state
 * or the open flag changes, or when forced. RenderBlock fills the before/after table and passes
 * the unused reserved rows to LayoutDiagramZone, so the card's height stays fixed. Initialize must
 * run before Render, because Project starts at -1 and Render returns at once while it is negative.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One project's card on the Projects tab. The header holds the name, the effect chip and the status plate.
    /// The open card adds a before/after table, the route diagram, and the Build button or, once built, a live
    /// meter. A tooltip shows the effect, and built and needs-locked states are marked.
    /// </summary>
    public sealed class FranchiseWorldProjectTileView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Tile background (raised until built, then sunken).")]
        private Image background;
        [SerializeField]
        [Tooltip("Raised frame sprite.")]
        private Sprite raisedSprite;
        [SerializeField]
        [Tooltip("Sunken frame sprite.")]
        private Sprite sunkenSprite;
        [SerializeField]
        [Tooltip("Gold face of a built project.")]
        private GameObject builtFace;
        [SerializeField]
        [Tooltip("The owner's completed-research stripes on a built project.")]
        private GameObject completedStripe;
        [SerializeField]
        [Tooltip("The owner's locked stripes while a needed region is still locked.")]
        private GameObject lockedStripe;
        [SerializeField]
        [Tooltip("Project icon.")]
        private Image icon;
        [SerializeField]
        [Tooltip("Project name.")]
        private TMP_Text nameText;
        [SerializeField]
        [Tooltip("Effect chip text.")]
        private TMP_Text chipText;
        [SerializeField]
        [Tooltip("Price button.")]
        private FranchiseWorldActionButtonView buildButton;
        [SerializeField]
        [Tooltip("Padlock row with the regions the project needs.")]
        private GameObject needsRow;
        [SerializeField]
        [Tooltip("Text of the needs row.")]
        private TMP_Text needsText;
        [SerializeField]
        [Tooltip("Check and \"Built\" once built.")]
        private GameObject builtRow;
        [SerializeField]
        [Tooltip("P3.11: built = \"Effect now: ...\" (live, from the sim), locked = \"Regions open: 1 / 2\".")]
        private TMP_Text nowText;
        [SerializeField]
        [Tooltip("Tooltip on the tile.")]
        private TooltipTriggerView tooltip;
        [SerializeField]
        [Tooltip("Short state flash when the project is built (P2.2).")]
        private FranchiseWorldFlash stateFlash;

        [Header("Look")]
        [SerializeField]
        [Tooltip("Name colour.")]
        private Color nameColor = Color.black;
        [SerializeField]
        [Tooltip("Name colour while a needed region is locked.")]
        private Color lockedNameColor = new Color32(0x80, 0x80, 0x80, 255);
        [SerializeField]
        [Tooltip("Icon tint while a needed region is locked.")]
        private Color lockedIconColor = new Color32(0x80, 0x80, 0x80, 0x66);

        [Header("Card body (build-2 E5)")]
        [SerializeField]
        [Tooltip("Block title: \"If built\" (not built yet) or \"Effect now\" (built).")]
        private TMP_Text blockTitle;
        [SerializeField]
        [Tooltip("Value rows of the block, top to bottom.")]
        private RectTransform[] blockRows = Array.Empty<RectTransform>();
        [SerializeField]
        [Tooltip("Row labels, same order.")]
        private TMP_Text[] blockLabels = Array.Empty<TMP_Text>();
        [SerializeField]
        [Tooltip("Caption over the first value column (\"Now\" / \"Without\").")]
        private TMP_Text blockHeadNow;
        [SerializeField]
        [Tooltip("First value of each row (now / without).")]
        private TMP_Text[] blockNow = Array.Empty<TMP_Text>();
        [SerializeField]
        [Tooltip("Caption over the second value column (\"After\" / \"With\").")]
        private TMP_Text blockHeadAfter;
        [SerializeField]
        [Tooltip("Second value of each row (after / with), green.")]
        private TMP_Text[] blockAfter = Array.Empty<TMP_Text>();
        [SerializeField]
        [Tooltip("Line shown instead of the rows when nothing would change yet.")]
        private TMP_Text blockEmpty;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Height of one table row.")]
        private float tableRowHeight = 28f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Table height without its rows (field bevel + header row).")]
        private float tableChrome = 36f;

        [Header("build-4 card")]
        [SerializeField]
        [Tooltip("The table's white field; its height follows the rows shown (header + rows).")]
        private RectTransform tableField;
        [SerializeField]
        [Tooltip("The route diagram (two copies: built / not built).")]
        private FranchiseWorldProjectDiagramView diagram;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Card height while closed (the header only).")]
        private float closedHeight = 128f;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Card height while open and not built (bottom line + Build button / needs row).")]
        private float openHeight = 632f;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Card height while open and built (bottom line, no button).")]
        private float builtHeight = 572f;
        [SerializeField]
        [Tooltip("The open card's body (separator, table, diagram, bottom line); hidden while the card is closed.")]
        private GameObject bodyRoot;
        [SerializeField]
        [Tooltip("Header (always shown); a click on it opens the card.")]
        private Button headerButton;
        [SerializeField]
        [Min(1)]
        [Tooltip("Table rows the card's grid is built for (the same on every project card).")]
        private int tableReserveRows = 3;
        [SerializeField]
        [Tooltip("The diagram's zone between the table and the bottom line: it grows upward by the rows the table does not show.")]
        private RectTransform diagramZone;
        [SerializeField]
        [Min(0f)]
        [Tooltip("How much the diagram zone grows downward once built (the bottom line moves to the Build button's row).")]
        private float builtZoneGrow = 60f;

        /// <summary>
        /// Last value applied by Render's visual block, which is the state plus 4 when open;
        /// int.MinValue never equals a real value (0 to 6), so the first Render always applies
        /// everything.
        /// </summary>
        private int visual = int.MinValue;
        /// <summary>
        /// Packed open/needed region counts last written to nowText; the long.MinValue sentinel
        /// forces the first write.
        /// </summary>
        private long nowKey = long.MinValue;

        /// <summary>
        /// Reused on every table refresh; BuildProjectTable refills its Labels, Now and After lists
        /// each time.
        /// </summary>
        private readonly FranchiseWorldImpactRows blockModel = new FranchiseWorldImpactRows();
        /// <summary>
        /// State for which the block title and column captions were last set; it is also part of
        /// RenderBlock's refresh throttle.
        /// </summary>
        private int blockVisual = int.MinValue;
        // Parts of the Build button's tooltip, kept so the change line can be re-applied to the button.
        private string buildBody = string.Empty;
        private string buildTitle = string.Empty;
        private string buildChange = string.Empty;

        /// <summary>
        /// Sim and owned flag seen by the previous Render, so the flash plays only when the same
        /// sim goes from not owned to owned, and not when a tile first meets an already built
        /// project.
        /// </summary>
        private FranchiseWorldSim flashSim;
        private bool flashDone;
        /// <summary>
        /// Throttle interval for RenderBlock, measured in Time.unscaledTime so that a changed
        /// timeScale does not slow the table.
        /// </summary>
        private const float NowRefreshSeconds = 0.25f;

        // Status plate (whole header): the price while locked / affordable, "Built" with the check once owned.
        [SerializeField]
        [Tooltip("Status plate at the right end of the header.")]
        private GameObject statusPlate;
        [SerializeField]
        [Tooltip("Text of the status plate (\"Built\" or the price).")]
        private TMP_Text statusText;
        [SerializeField]
        [Tooltip("Icon of the status plate (check when built, padlock while locked).")]
        private Image statusIcon;
        [SerializeField]
        [Tooltip("Status plate check icon.")]
        private Sprite checkSprite;
        [SerializeField]
        [Tooltip("Status plate padlock icon.")]
        private Sprite lockSprite;
        [SerializeField]
        [Tooltip("Price colour when affordable.")]
        private Color priceColor = Color.black;
        [SerializeField]
        [Tooltip("Price colour when the cash is short (the buttons' red).")]
        private Color priceShortColor = new Color32(0xb0, 0x00, 0x00, 255);
        // Saving row: cash against the price.
        [SerializeField]
        [Tooltip("Saving row above the Build button (not built only).")]
        private GameObject savingRow;
        [SerializeField]
        [Tooltip("\"Saving: 43% of $80.92T\".")]
        private TMP_Text savingText;
        [SerializeField]
        [Tooltip("Cash against the price, capped at 100%.")]
        private FranchiseWorldBlockBarView savingBar;
        // Bottom band: the live meter (owned project only).
        [SerializeField]
        [Tooltip("Live meter in the footer of a built project.")]
        private GameObject meterRow;
        [SerializeField]
        [Tooltip("Live meter label.")]
        private TMP_Text meterText;
        [SerializeField]
        [Tooltip("Live meter bar.")]
        private FranchiseWorldBlockBarView meterBar;
        /// <summary>
        /// Sentinel caches (int.MinValue, -1) make the next RenderStatus / RenderSaving call write
        /// its text; zoneGrow starts at -1, which no real target (never negative, given the Min
        /// attributes) can match.
        /// </summary>
        private int statusVisual = int.MinValue;
        private BigDouble statusPrice;
        private int savingPercent = -1;
        private BigDouble savingPrice;
        private float zoneGrow = -1f;
        /// <summary>
        /// The zone's position, the zone's height and the body height as authored, captured once;
        /// later layouts offset from these, so shifts never pile up.
        /// </summary>
        private bool zoneBaseKnown;
        private float zoneBaseY;
        private float zoneBaseH;
        private float bodyBaseH;
        private System.Action<int> headerClicked;
        private bool isOpen = true;
        private float blockNextAt;
        /// <summary>
        /// Set by each Render and read by Height and LayoutDiagramZone, so both reflect the last
        /// rendered state.
        /// </summary>
        private bool built;

        /// <summary>The project this tile shows (catalog order).</summary>
        public int Project { get; private set; } = -1;

        /// <summary>Its Build button (registered as an action button).</summary>
        public FranchiseWorldActionButtonView BuildButton
        {
            get { return buildButton; }
        }

        /// <summary>Whether the card is the open one; the page only opens one at a time.</summary>
        public bool IsOpen
        {
            get { return isOpen; }
        }

        /// <summary>The card's height right now; the page stacks the cards from this.</summary>
        public float Height
        {
            // With the defaults: closed 128, open and not built 632, open and built 572. It
            // depends on isOpen and built as of the last Render, so it should be read after
            // Render.
            get { return !isOpen ? closedHeight : (built ? builtHeight : openHeight); }
        }

        public void Initialize(int project)
        {
            // Without a callback, header clicks report nothing and the card cannot be opened by a
            // click.
            Initialize(project, null);
        }

        /// <summary>Binds the tile and reports a header click back (the page owns which card is open).</summary>
        public void Initialize(int project, System.Action<int> onHeaderClick)
        {
            Project = project;
            headerClicked = onHeaderClick;
            if (headerButton != null)
            {
                // Removing first keeps a repeated Initialize from adding the handler twice.
                headerButton.onClick.RemoveListener(HandleHeaderClicked);
                headerButton.onClick.AddListener(HandleHeaderClicked);
            }
            // The tile may now show a different project, so every cache is cleared and the next
            // Render writes everything.
            ForgetText();
        }

        /// <summary>Sets whether the card is the open one; the page flips this on a header click.</summary>
        public void SetOpen(bool value)
        {
            // Only stores the flag; nothing on screen changes until the next Render, where the
            // flag is part of the visual key and so triggers a full reapply.
            isOpen = value;
        }

        private void HandleHeaderClicked()
        {
            if (headerClicked != null)
            {
                // Only reports the click; whether this card opens is decided by the callback's
                // owner.
                headerClicked(Project);
            }
        }

        private void OnDestroy()
        {
            if (headerButton != null)
            {
                headerButton.onClick.RemoveListener(HandleHeaderClicked);
            }
        }

        /// <summary>Makes the next render set all the labels again (language change).</summary>
        public void ForgetText()
        {
            // Resets each cache to its sentinel; blockNextAt = 0 lets the throttled table refresh
            // run at once, and the empty buildChange makes the tooltip's change line be rebuilt.
            visual = int.MinValue;
            nowKey = long.MinValue;
            blockNextAt = 0f;
            blockVisual = int.MinValue;
            statusVisual = int.MinValue;
            savingPercent = -1;
            buildChange = string.Empty;
            if (buildButton != null)
            {
                buildButton.ForgetText();
            }
        }

        /// <summary>Renders from the sim; the price is the check's, or the sim's quote once built.</summary>
        public void Render(FranchiseWorldPanelSource source, bool force)
        {
            // A negative Project means Initialize has not run yet.
            if (source == null || Project < 0)
            {
                return;
            }

            int project = Project;
            FranchiseWorldSim sim = source.Sim;
            bool owned = sim.State.Projects[project];
            // Plays only on the transition to owned: flashDone holds the previous owned value and
            // flashSim the previous sim.
            if (stateFlash != null && ReferenceEquals(flashSim, sim) && owned && !flashDone)
            {
                stateFlash.Play();
            }
            flashSim = sim;
            flashDone = owned;
            bool met = sim.ProjectNeedsMet(project);
            // Owned wins over the needs check, so a built project is state 2 even if a needed
            // region is not open.
            int vis = owned ? 2 : (met ? 1 : 0);
            built = owned;
            // A built project skips source.Check; the default check carries no price, so the price
            // below falls back to sim.PriceProject.
            FranchiseWorldActionCheck check = vis == 2 ? new FranchiseWorldActionCheck() : source.Check(FranchiseWorldActionKind.Project, project);
            // A built project's check has no price; the sim's quote is used instead.
            BigDouble priceAmount = check.HasPrice ? check.Price : sim.PriceProject(project);
            if (buildButton != null)
            {
                buildButton.SetAction(FranchiseWorldActionKind.Project, project);
                // Only the open, buildable card shows the real state; closed, needs-locked and
                // built cards show Locked.
                buildButton.Render(isOpen && vis == 1 ? StateOf(check) : FranchiseWorldButtonState.Locked, Loc.Get("franchiseworld.projects.build_button"));
            }
            // A needs-locked project forces Locked, which greys the price; otherwise the check's
            // state decides its colour.
            RenderStatus(vis, vis == 0 ? FranchiseWorldButtonState.Locked : StateOf(check), priceAmount, force);
            // The saving row, table and diagram are updated only for the open card; a closed
            // card's body is hidden by bodyRoot.
            if (isOpen)
            {
                RenderSaving(sim, vis, priceAmount, force);
                RenderBlock(source, sim, project, vis, force);
                if (diagram != null)
                {
                    diagram.Render(owned, force);
                }
            }
            // Runs for every card, open or closed, because it must also hide nowText once the card
            // closes or leaves the locked state.
            RenderNow(sim, project, vis, force);
            // Example: open and buildable gives 1 + 4 = 5, closed and built gives 2; all six
            // combinations differ, so any change of state or open flag reaches the block below.
            int localVisual = vis + (isOpen ? 4 : 0);
            if (localVisual == visual && !force)
            {
                return;
            }
            visual = localVisual;

            // Everything from here runs only on a visual change or when forced.
            FranchiseWorldProjectDefinition definition = FranchiseWorldCatalog.Projects[project];
            if (background != null)
            {
                background.sprite = owned ? sunkenSprite : raisedSprite;
            }
            SetActive(builtFace, owned);
            SetActive(completedStripe, owned);
            SetActive(lockedStripe, vis == 0);
            SetActive(builtRow, owned);
            SetActive(needsRow, isOpen && vis == 0);
            SetActive(bodyRoot, isOpen);
            // The saving row's visibility follows the state alone, while RenderSaving refreshes
            // its text only when the card is open.
            SetActive(savingRow, vis == 1);
            SetActive(meterRow, owned);
            if (icon != null)
            {
                icon.color = vis == 0 ? lockedIconColor : Color.white;
            }
            string name = Loc.Get(definition.NameKey);
            string fullTooltip = Loc.Get(definition.TooltipKey);
            if (nameText != null)
            {
                nameText.text = name;
                nameText.color = vis == 0 ? lockedNameColor : nameColor;
            }
            if (chipText != null)
            {
                // The chip's text comes from ChipKey, with each ".chip" in it replaced by
                // ".effect".
                chipText.text = Loc.Get(definition.ChipKey.Replace(".chip", ".effect"));
            }
            if (needsText != null && vis == 0)
            {
                needsText.text = NeedsLine(definition);
            }
            if (tooltip != null)
            {
                // A needs-locked card's tooltip adds the needs line under the project's tooltip
                // text.
                tooltip.SetTooltipContent(name, vis == 0 ? fullTooltip + "\n" + NeedsLine(definition) : fullTooltip);
            }
            // Kept so RenderBlock can rebuild the Build button's tooltip when the change line
            // moves, without looking the strings up again.
            buildTitle = Loc.Format("franchiseworld.projects.build.title", name);
            buildBody = fullTooltip;
            if (buildButton != null && vis == 1)
            {
                // On the first Render, RenderBlock has already run, but with buildTitle still
                // empty, so it skipped the tooltip; this line applies the change line it stored.
                buildButton.SetTooltip(buildTitle, buildChange.Length > 0 ? buildBody + "\n" + buildChange : buildBody);
            }
        }

        // Built: the live effect, without / with the project. Not built: what the preview says building would
        // change. Refreshed at most every NowRefreshSeconds unless forced or the state changed.
        private void RenderBlock(FranchiseWorldPanelSource source, FranchiseWorldSim sim, int p, int vis, bool force)
        {
            // With no rows configured, nothing in the block runs: no captions, no diagram layout
            // and no meter.
            if (blockRows.Length == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Shadows the field with the same value, taken from the state passed in.
            bool built = vis == 2;
            // Throttle: with the state unchanged, a refresh at t = 10.00 blocks the next one until
            // t = 10.25, unless forced.
            if (!force && vis == blockVisual && now < blockNextAt)
            {
                return;
            }
            blockNextAt = now + NowRefreshSeconds;
            // The captions depend only on built versus not built, so they are rewritten only on a
            // state change.
            if (vis != blockVisual || force)
            {
                blockVisual = vis;
                if (blockTitle != null)
                {
                    blockTitle.text = Loc.Get(built ? "franchiseworld.projects.block.effect" : "franchiseworld.projects.block.if_built");
                }
                if (blockHeadNow != null)
                {
                    blockHeadNow.text = Loc.Get(built ? "franchiseworld.projects.block.without" : "franchiseworld.projects.block.now");
                }
                if (blockHeadAfter != null)
                {
                    blockHeadAfter.text = Loc.Get(built ? "franchiseworld.projects.block.with" : "franchiseworld.projects.block.after");
                }
            }
            // A built project gets no preview, and the table compares without and with the
            // project; otherwise source.Preview supplies the result of building it.
            FranchiseWorldExplain.BuildProjectTable(sim, built ? null : source.Preview(FranchiseWorldActionKind.Project, p), p, built, blockModel);
            // Model rows beyond the configured row objects are dropped.
            int shown = Math.Min(blockModel.Count, blockRows.Length);
            // The table field follows the rows shown (at least one); the reserved rows it does not show go to
            // the diagram zone, so the card's height stays the same.
            if (tableField != null)
            {
                // With the defaults this is 36 + 28 × max(1, shown): 0 rows → 64, 2 rows → 92. At
                // least one row's height stays free for the empty line.
                float height = tableChrome + tableRowHeight * Math.Max(1, shown);
                if (Mathf.Abs(tableField.sizeDelta.y - height) > 0.01f)
                {
                    tableField.sizeDelta = new Vector2(tableField.sizeDelta.x, height);
                }
            }
            // Example with 3 reserved rows of 28: 1 row shown (or 0, counted as 1) gives a shift
            // of 56, 3 or more rows give 0.
            LayoutDiagramZone(Math.Max(0, tableReserveRows - Math.Max(1, shown)) * tableRowHeight);
            if (built)
            {
                // The meter refreshes inside the throttle, so only on the open card and at most
                // every NowRefreshSeconds unless forced.
                RenderMeter(sim, p);
            }
            for (int i = 0; i < blockRows.Length; i++)
            {
                bool used = i < shown;
                // The row is toggled only when its state differs, and each model row i < shown
                // exists because shown ≤ blockModel.Count.
                if (blockRows[i] != null && blockRows[i].gameObject.activeSelf != used)
                {
                    blockRows[i].gameObject.SetActive(used);
                }
                if (!used)
                {
                    continue;
                }
                // Label and value arrays may be shorter than the rows; a missing entry becomes
                // null, which SetText ignores.
                SetText(i < blockLabels.Length ? blockLabels[i] : null, blockModel.Labels[i]);
                SetText(i < blockNow.Length ? blockNow[i] : null, blockModel.Now[i]);
                SetText(i < blockAfter.Length ? blockAfter[i] : null, blockModel.After[i]);
            }
            if (blockEmpty != null)
            {
                // The empty line shows exactly when no row is shown, with wording that depends on
                // whether the project is built.
                if (blockEmpty.gameObject.activeSelf != (shown == 0))
                {
                    blockEmpty.gameObject.SetActive(shown == 0);
                }
                if (shown == 0)
                {
                    SetText(blockEmpty, Loc.Get(built ? "franchiseworld.projects.block.effect_none" : "franchiseworld.projects.block.if_none"));
                }
            }
            // The Build button's tooltip names what would change (P1.4): the first row is the headline change.
            string action = !built && shown > 0 ? Loc.Format("franchiseworld.tip.change", blockModel.Labels[0], blockModel.Now[0], blockModel.After[0]) : string.Empty;
            // The change line is empty when built or when no row is shown; the ordinal compare
            // keeps the tooltip from being set again on every tick.
            if (!string.Equals(action, buildChange, StringComparison.Ordinal))
            {
                buildChange = action;
                // Skipped unless buildable, and skipped before Render's first pass has set
                // buildTitle; Render then applies buildChange itself.
                if (buildButton != null && vis == 1 && buildTitle.Length > 0)
                {
                    buildButton.SetTooltip(buildTitle, action.Length > 0 ? buildBody + "\n" + action : buildBody);
                }
            }
        }

        /// <summary>Moves and grows the diagram zone by the rows the table does not show, and by the built growth.</summary>
        private void LayoutDiagramZone(float shift)
        {
            if (diagramZone == null)
            {
                return;
            }
            // The body's height also changes below, so that it grows together with the zone once
            // built.
            RectTransform body = bodyRoot != null ? (RectTransform)bodyRoot.transform : null;
            if (!zoneBaseKnown)
            {
                zoneBaseKnown = true;
                zoneBaseY = diagramZone.anchoredPosition.y;
                zoneBaseH = diagramZone.sizeDelta.y;
                bodyBaseH = body != null ? body.sizeDelta.y : 0f;
            }
            // The target combines the unused-rows shift and the built growth; the layout is redone
            // only when this total changes.
            float target = shift + (built ? builtZoneGrow : 0f);
            if (Mathf.Approximately(target, zoneGrow))
            {
                return;
            }
            zoneGrow = target;
            // Example, built with 1 row shown: shift 56, target 56 + 60 = 116, so y = base + 56
            // and height = base + 116.
            diagramZone.anchoredPosition = new Vector2(diagramZone.anchoredPosition.x, zoneBaseY + shift);
            diagramZone.sizeDelta = new Vector2(diagramZone.sizeDelta.x, zoneBaseH + target);
            if (body != null)
            {
                // The body grows only by the built growth, since the shift is taken from the
                // table's own space.
                body.sizeDelta = new Vector2(body.sizeDelta.x, bodyBaseH + (built ? builtZoneGrow : 0f));
            }
        }

        /// <summary>The whole header's plate: the price while not built, "Built" + check once owned.</summary>
        private void RenderStatus(int vis, FranchiseWorldButtonState state, BigDouble price, bool force)
        {
            // Without status text, nothing about the plate is touched, including its visibility.
            if (statusText == null)
            {
                return;
            }
            bool built = vis == 2;
            // Text is rewritten when forced, on a state change, or when the price changes while
            // not built; the "Built" text does not depend on the price.
            if (force || vis != statusVisual || !built && price != statusPrice)
            {
                statusVisual = vis;
                statusPrice = price;
                statusText.text = built ? Loc.Get("franchiseworld.projects.built") : FranchiseWorldText.Money(price);
                if (statusIcon != null)
                {
                    // Check when built, padlock when needs-locked, and no sprite when buildable,
                    // which hides the icon.
                    Sprite sprite = built ? checkSprite : vis == 0 ? lockSprite : null;
                    statusIcon.sprite = sprite;
                    SetActive(statusIcon.gameObject, sprite != null);
                }
            }
            // Evaluated on every call, because affordability changes with cash while the state and
            // price stay put; Locked uses the grey locked name colour.
            Color color = built ? priceColor : (state == FranchiseWorldButtonState.Locked ? lockedNameColor : (state == FranchiseWorldButtonState.CashShort ? priceShortColor : priceColor));
            if (statusText.color != color)
            {
                statusText.color = color;
            }
            SetActive(statusPlate, true);
        }

        /// <summary>The saving row: the text is set again when the percent or the price changes.</summary>
        private void RenderSaving(FranchiseWorldSim sim, int vis, BigDouble price, bool force)
        {
            // Only a buildable project has a saving row to fill.
            if (vis != 1 || savingText == null)
            {
                return;
            }
            // With no wallet, cash counts as zero, so the row shows 0% (or 100% for a zero price).
            BigDouble cash = sim.Wallet != null ? sim.Wallet.Balance : BigDouble.Zero;
            bool enough = cash >= price;
            // A zero price counts as a full share, so no division by zero happens.
            double share = price.IsZero ? 1.0 : (cash / price).ToDouble();
            // Example: 43 of 100 → 43%; 99.9 of 100 → floor gives 99. The value stays at 99 or
            // below until cash covers the price, and only then reads 100.
            int percent = enough ? 100 : (int)Math.Max(0, Math.Min(99, Math.Floor(share * 100.0)));
            // The text changes only with the percent or the price; the bar below is rendered on
            // every call.
            if (force || percent != savingPercent || price != savingPrice)
            {
                savingPercent = percent;
                savingPrice = price;
                savingText.text = Loc.Format("franchiseworld.projects.saving", FranchiseWorldText.Integer(percent), FranchiseWorldText.Money(price));
            }
            if (savingBar != null)
            {
                // The bar gets the percent as its filled part and 100 − percent as the rest, e.g.
                // 43 and 57.
                savingBar.Render(Project, percent, 0, 0, 100 - percent);
            }
        }

        /// <summary>The live meter of a built project: its own progress (CDs / night markets / linked regions).</summary>
        private void RenderMeter(FranchiseWorldSim sim, int project)
        {
            if (meterText == null)
            {
                return;
            }
            int have = 0;
            int need = 0;
            string key;
            // The catalog index picks the meter; any project other than 2 and 3 counts owned
            // region units against quotas.
            switch (project)
            {
                case 2: // Satellite
                    key = "franchiseworld.projects.meter.cds";
                    have = sim.State.TrialCds;
                    need = sim.TrialCdMax;
                    break;
                case 3: // Open 24 Hours
                    key = "franchiseworld.projects.meter.night";
                    // need counts unlocked markets with at least one owned, and have counts those
                    // currently at night; e.g. three such markets with one at night reads 1 / 3.
                    for (int m = 0; m < FranchiseWorldCatalog.Markets.Count; m++)
                    {
                        if (sim.IsUnlocked(m) && sim.Own(m) >= 1)
                        {
                            need++;
                            have += sim.IsNight(m) ? 1 : 0;
                        }
                    }
                    break;
                default:
                    key = "franchiseworld.projects.meter.linked";
                    IReadOnlyList<int> needs = FranchiseWorldCatalog.Projects[project].NeedsRegions;
                    for (int i = 0; i < needs.Count; i++)
                    {
                        // Adds up, over the needed regions, RegionOwn as have and each region's
                        // Quota as need.
                        have += sim.RegionOwn(needs[i]);
                        need += FranchiseWorldCatalog.Regions[needs[i]].Quota;
                    }
                    break;
            }
            // Clamped so that the label never passes full and the bar's rest is never negative;
            // e.g. have 7 against need 5 becomes 5 / 5 with a rest of 0.
            have = Math.Min(have, need);
            SetText(meterText, Loc.Format(key, FranchiseWorldText.Integer(have), FranchiseWorldText.Integer(need)));
            if (meterBar != null)
            {
                meterBar.Render(Project, have, 0, 0, need - have);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            // The text is written only when it differs by ordinal compare; a null text does
            // nothing.
            if (text != null && !string.Equals(text.text, value, StringComparison.Ordinal))
            {
                text.text = value;
            }
        }

        // The open locked card's "Regions open: 1 / 2": how many of the needed regions are open now; hidden otherwise.
        private void RenderNow(FranchiseWorldSim sim, int project, int vis, bool force)
        {
            if (nowText == null)
            {
                return;
            }
            // Shown only on the open card while a needed region is locked, and hidden in every
            // other case.
            bool locked = vis == 0 && isOpen;
            if (nowText.gameObject.activeSelf != locked)
            {
                nowText.gameObject.SetActive(locked);
            }
            if (!locked)
            {
                return;
            }
            IReadOnlyList<int> needs = FranchiseWorldCatalog.Projects[project].NeedsRegions;
            int open = 0;
            for (int i = 0; i < needs.Count; i++)
            {
                // Counts the needed regions that the state marks as open.
                open += sim.State.RegionOpen[needs[i]] ? 1 : 0;
            }
            // Packs both counts into one key; e.g. 1 open of 2 needed gives (1 << 40) | (1 << 8) |
            // 2.
            long key = (1L << 40) | ((long)open << 8) | needs.Count;
            if (!force && key == nowKey)
            {
                return;
            }
            nowKey = key;
            nowText.text = Loc.Format("franchiseworld.projects.regions_open", FranchiseWorldText.Integer(open), FranchiseWorldText.Integer(needs.Count));
        }

        private static string NeedsLine(FranchiseWorldProjectDefinition definition)
        {
            IReadOnlyList<int> needs = definition.NeedsRegions;
            // Four or more needs use the "all" line and one need names that region; otherwise the
            // line names the first two regions.
            if (needs.Count >= 4)
            {
                return Loc.Get("franchiseworld.projects.needs.all");
            }
            if (needs.Count == 1)
            {
                return Loc.Format("franchiseworld.projects.needs.one", FranchiseWorldText.RegionName(needs[0]));
            }
            return Loc.Format("franchiseworld.projects.needs.two", FranchiseWorldText.RegionName(needs[0]), FranchiseWorldText.RegionName(needs[1]));
        }

        /// <summary>The button's state for a pending project check.</summary>
        private static FranchiseWorldButtonState StateOf(FranchiseWorldActionCheck check)
        {
            // Ready when the check allows the build; CashShort when only money is missing; Locked
            // otherwise.
            return check.CanDo ? FranchiseWorldButtonState.Ready : (check.OnlyMoneyMissing ? FranchiseWorldButtonState.CashShort : FranchiseWorldButtonState.Locked);
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Null targets are ignored, and SetActive is called only when the state actually
            // changes.
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
    }
}
