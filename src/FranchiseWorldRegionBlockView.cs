/*
 * Draws one region's block in the HQ column from a FranchiseWorldPanelSource and its sim,
 * switching between a locked one-line block, an open block with a Director to hire, and an open
 * block with the Director hired. Initialize must run first: it fixes the region, copies the
 * region's market list in catalog order (which maps each market to a desk slot) and sizes the
 * per-desk state arrays. Render is then called repeatedly; it derives the block's shape, redraws
 * the frame only when that shape changes or force is set, then runs the Director, desks, Depot,
 * income and name-tooltip parts. Most of these parts compare a key with the last one drawn and
 * rewrite text only on a change, and ForgetText resets those keys. The component stays disabled
 * except while a newly filled desk's flash counts down in Update.
 */
using System;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One region block of the HQ region column (P2.7): the region's raised board while it is open and the
    /// Director is not hired yet, the sunken board once the Director is hired, or a smaller locked block
    /// with the region name and the research that opens it (P2.8).
    ///
    /// Open region: portrait + region name + "&lt;Name&gt;, Director", the Hire button (price) and, until the
    /// Director is hired, the availability bar (region cafes towards the Director's threshold); once hired the
    /// check + Hired mark and the region income line. The desks row: "Desks: n / N", the managers as the
    /// owner's segmented bar with the next manager's threshold, and one desk icon per country — lit once the
    /// desk is taken, dimmed otherwise; a newly filled desk flashes once. Below the body the Depot: the level
    /// pips (filled / empty) and its price button, the check on the last level.
    ///
    /// Explanations (build-2 P4): every part of the block carries its topic tooltip — the name row, the
    /// Depot pips, the Director's name, the check + Hired mark, the Hire/Depot buttons, each desk, the
    /// managers row, the region income line, the availability row and the locked line.
    /// </summary>
    public sealed class FranchiseWorldRegionBlockView : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 until Initialize runs, and Render returns at once while it is negative.
        /// </summary>
        public int Region { get; private set; } = -1;
        /// <summary>
        /// Set by RenderLook to openHeight or lockedHeight and copied into the RectTransform's
        /// height, so callers can read it to stack blocks.
        /// </summary>
        public float Height { get; private set; }

        [Header("Block")] [SerializeField] [Tooltip("Block background (raised until the Director is hired, then sunken).")] private Image background;
        [SerializeField] [Tooltip("Raised frame sprite.")] private Sprite raisedSprite;
        [SerializeField] [Tooltip("Sunken frame sprite.")] private Sprite sunkenSprite;
        [SerializeField] [Tooltip("The owner's locked stripes while the region is locked.")] private GameObject lockedStripe;
        [SerializeField] [Tooltip("Everything shown while the region is open (Director, desks, Depot).")] private GameObject openRoot;
        [SerializeField] [Tooltip("The one line of a locked region (name, padlock, the research that opens it).")] private GameObject lockedRoot;
        [SerializeField] [Tooltip("Region name on the locked line.")] private TMPro.TMP_Text lockedNameText;
        [SerializeField] [Tooltip("Block height while the region is open.")] private float openHeight = 212f;
        [SerializeField] [Tooltip("Block height of a locked region (one line).")] private float lockedHeight = 72f;

        [Header("Director")] [SerializeField] [Tooltip("Director portrait.")] private Image portrait;
        [SerializeField] [Tooltip("Tooltip on the portrait (what a Director does).")]
        private TooltipTriggerView portraitTooltip;
        [SerializeField] [Tooltip("Director name.")] private TMPro.TMP_Text nameText;
        [SerializeField] [Tooltip("Role line under the name.")] private TMPro.TMP_Text roleText;
        [SerializeField] [Tooltip("Hire button (price).")] private FranchiseWorldActionButtonView hireButton;
        [SerializeField] [Tooltip("Check shown once the Director is hired.")] private GameObject hiredCheck;
        [SerializeField] [Tooltip("Row with the availability bar (region cafes towards the Director's threshold).")] private GameObject progressRow;
        [SerializeField] [Tooltip("The availability bar (the owner's segmented bar).")] private FranchiseWorldSegmentBarView progressBar;
        [SerializeField] [Tooltip("Cafes / needed next to the bar.")] private TMPro.TMP_Text progressText;
        [SerializeField] [Tooltip("Padlock row with the research while the region is locked.")] private GameObject lockRow;
        [SerializeField] [Tooltip("Research line of the lock row.")] private TMPro.TMP_Text lockText;

        [Header("Org chart")] [SerializeField] [Tooltip("\"Desks: 9 / 13\" (managers at work / countries).")] private TMPro.TMP_Text desksText;
        [SerializeField] [Tooltip("Desk icon with a manager at work.")] private Sprite deskFilledSprite;
        [SerializeField] [Tooltip("Desk icon of an empty desk (shown dimmed).")] private Sprite deskEmptySprite;
        /// <summary>
        /// Indexed like the cached markets array; it may be shorter than the market count, and
        /// desks past its end get no icon update.
        /// </summary>
        [SerializeField] [Tooltip("Manager picture per country desk, in the region's market order.")] private Image[] deskManagers = Array.Empty<Image>();
        [SerializeField] [Tooltip("Tooltip per desk.")] private TooltipTriggerView[] deskTooltips = Array.Empty<TooltipTriggerView>();
        [SerializeField] [Tooltip("Region income under the Director's name once hired (P2.8).")] private TMPro.TMP_Text regionIncomeText;
        [SerializeField] [Tooltip("build-1 (H2): the managers as the owner's segmented bar, one segment per country of the region.")] private FranchiseWorldSegmentBarView managersBar;
        [SerializeField] [Tooltip("Caption after the managers bar: where the next manager starts (\"Next at 7 cafes\").")] private TMPro.TMP_Text managersCaption;
        [SerializeField] [Tooltip("Tooltip on the managers row (the next manager's country, or why none comes yet).")] private TooltipTriggerView managersTooltip;
        [SerializeField] [Tooltip("White flash per desk (a newly filled desk blinks once).")] private GameObject[] deskFlashes = Array.Empty<GameObject>();
        /// <summary>
        /// At most one entry is enabled at a time: the one at the next manager's index, or none
        /// when there is no next manager.
        /// </summary>
        [SerializeField] [Tooltip("Blink per desk icon: only the desk where the next manager starts blinks (P3.12).")] private UiBlinkIndicator[] deskBlinks = Array.Empty<UiBlinkIndicator>();
        [SerializeField] [Min(0.05f)] [Tooltip("Length of the blink of a newly filled desk (unscaled seconds).")] private float deskBlinkSeconds = 0.35f;
        [SerializeField] [Tooltip("Short state flash over the Director row when the Director is hired (P2.2).")] private FranchiseWorldFlash directorFlash;
        [SerializeField] [Tooltip("Short state flash over the Depot row when it gains a level (P2.2).")] private FranchiseWorldFlash depotFlash;

        [Header("Depot")] [SerializeField] [Tooltip("Depot pip faces (level 1..3).")] private Image[] depotPips = Array.Empty<Image>();
        [SerializeField] [Tooltip("Depot price button.")] private FranchiseWorldActionButtonView depotButton;
        [SerializeField] [Tooltip("Check shown once the Depot is at its last level.")] private GameObject depotCheck;
        [SerializeField] [Tooltip("Tooltip on the Depot area.")]
        private TooltipTriggerView depotTooltip;
        [Header("Explanations (build-2)")] [SerializeField] [Tooltip("Tooltip over the Depot pips (the level row).")]
        private TooltipTriggerView depotPipsTooltip;
        [SerializeField] [Tooltip("Tooltip over the region name (the region's cafes and markets).")]
        private TooltipTriggerView nameTooltip;
        [SerializeField] [Tooltip("Tooltip over \"<Name>, Director\" (what the Director does).")]
        private TooltipTriggerView roleTooltip;
        [SerializeField] [Tooltip("Tooltip over the check + Hired mark.")]
        private TooltipTriggerView hiredTooltip;
        [SerializeField] [Tooltip("Tooltip over the region income line.")]
        private TooltipTriggerView incomeTooltip;
        [SerializeField] [Tooltip("Tooltip over the Director availability row (\"Cafes: 25 / 130\" and its bar).")]
        private TooltipTriggerView availabilityTooltip;
        [SerializeField] [Tooltip("Tooltip over the locked region line.")]
        private TooltipTriggerView lockedTooltip;

        [Header("Look")] [SerializeField] [Tooltip("Text colour of an open region.")] private Color textColor = Color.black;
        [SerializeField] [Tooltip("Role line colour of an open region.")] private Color roleColor = new Color32(64, 64, 64, 255);
        [SerializeField] [Tooltip("Text colour of a locked region.")] private Color lockedTextColor = new Color32(144, 144, 144, 255);
        [SerializeField] [Tooltip("Portrait tint of a locked region.")] private Color lockedPortraitColor = new Color32(128, 128, 128, 102);
        [SerializeField] [Tooltip("Manager tint of an empty desk.")] private Color emptyDeskColor = new Color32(110, 110, 110, 70);
        [SerializeField] [Tooltip("Pip colour of a bought Depot level (the bar blue).")] private Color pipFilledColor = new Color32(0, 58, 153, 255);
        [SerializeField] [Tooltip("Pip colour of a level not bought yet.")] private Color pipEmptyColor = Color.white;

        /// <summary>
        /// Compared by reference in Render; a different source object clears desksKnown and forces
        /// a full redraw.
        /// </summary>
        private FranchiseWorldPanelSource lastSource;
        /// <summary>
        /// Copy of the region's market ids in catalog order; index i here is desk i in every
        /// per-desk array.
        /// </summary>
        private int[] markets = Array.Empty<int>();
        /// <summary>
        /// Last drawn taken state per desk, used to spot a desk going from empty to taken so it can
        /// flash.
        /// </summary>
        private bool[] deskOn = Array.Empty<bool>();
        /// <summary>
        /// Per-desk tooltip key; int.MinValue marks it stale so the next RenderDesks rewrites that
        /// tooltip.
        /// </summary>
        private int[] deskKeys = Array.Empty<int>();
        /// <summary>
        /// Remaining unscaled seconds of each desk's flash; a value above zero means that flash is
        /// showing.
        /// </summary>
        private float[] deskBlink = Array.Empty<float>();
        /// <summary>
        /// The sim that flashHired and flashDepot were read from; state flashes only play when the
        /// next Render shows the same sim.
        /// </summary>
        private FranchiseWorldSim flashSim;
        private bool incomeKnown;
        private BigDouble shownIncome;
        /// <summary>
        /// Director and Depot state from the previous Render, compared against the current frame to
        /// trigger the one-shot flashes.
        /// </summary>
        private bool flashHired;
        private int flashDepot;
        /// <summary>
        /// Shape drawn last: -1 unknown, 0 locked, 1 open without a Director, 2 open with the
        /// Director hired.
        /// </summary>
        private int visual = -1;
        /// <summary>
        /// int.MinValue here and in the keys below is a sentinel that makes the next comparison
        /// fail, so the matching text is rebuilt.
        /// </summary>
        private int hireKey = int.MinValue;
        private int progressKey = int.MinValue;
        private int depotKey = int.MinValue;
        private int lastPipLevel = -1;
        /// <summary>
        /// Packed key of the desks row; its computed values are never negative, so -1 always forces
        /// a rewrite.
        /// </summary>
        private int desksShown = -1;
        /// <summary>
        /// False until the first RenderDesks after Initialize or a source change; while false,
        /// desks are redrawn without flashing.
        /// </summary>
        private bool desksKnown;
        private int nameTipKey = int.MinValue;

        /// <summary>
        /// Update only counts down desk flashes, so the component starts disabled and StartBlink
        /// turns it on.
        /// </summary>
        private void Awake()
        {
            // Blink-only lifecycle: off until a desk blink starts.
            enabled = false;
        }

        public FranchiseWorldActionButtonView HireButton => hireButton;
        public FranchiseWorldActionButtonView DepotButton => depotButton;

        /// <summary>
        /// Must be called before Render. The per-desk arrays are sized to the region's market count
        /// so every desk loop can index them directly.
        /// </summary>
        public void Initialize(int region)
        {
            Region = region;
            if (portrait != null) portrait.sprite = FranchiseWorldBust.Of(portrait.sprite);
            CacheMarkets(region);
            deskOn = new bool[markets.Length];
            deskKeys = new int[markets.Length];
            deskBlink = new float[markets.Length];
            // Hides every flash object so a reused block does not start with a lit desk.
            for (var g = 0; g < deskFlashes.Length; g++) SetActive(deskFlashes[g], false);
            // Clears all text keys so the first Render writes every label.
            ForgetText();
        }

        /// <summary>
        /// Resets every change-detection key, including the two buttons' own caches, so the next
        /// Render rewrites all text and tooltips; desk lit state and desksKnown are kept, so no
        /// flash is triggered.
        /// </summary>
        public void ForgetText()
        {
            visual = -1;
            hireKey = int.MinValue;
            progressKey = int.MinValue;
            depotKey = int.MinValue;
            lastPipLevel = -1;
            desksShown = -1;
            nameTipKey = int.MinValue;
            incomeKnown = false;
            for (var g = 0; g < deskKeys.Length; g++) deskKeys[g] = int.MinValue;
            hireButton?.ForgetText();
            depotButton?.ForgetText();
        }

        /// <summary>
        /// Per-frame entry point. force bypasses the shape check and the income cache; the other
        /// parts rely on the keys the shape change or ForgetText has cleared.
        /// </summary>
        public void Render(FranchiseWorldPanelSource source, bool force)
        {
            if (source == null || Region < 0) return;
            // A new source invalidates the caches once so everything re-reads.
            if (!ReferenceEquals(source, lastSource))
            {
                lastSource = source;
                desksKnown = false;
                force = true;
            }
            var region = Region;
            var sim = source.Sim;
            var regions = sim.State;
            var open = source.IsRegionOpen(region);
            // Both arrays are indexed by region: a hired flag and a Depot level from 0 upwards.
            var hired = regions.Director[region];
            var level = regions.Depot[region];

            // State flash over the Director row (hired) and the Depot row (level gained) — once,
            // against the previous frame, only while the same sim is shown.
            if (ReferenceEquals(flashSim, sim))
            {
                if (hired && !flashHired && directorFlash != null) directorFlash.Play();
                if (level > flashDepot && depotFlash != null) depotFlash.Play();
            }
            flashSim = sim;
            flashHired = hired;
            flashDepot = level;

            // 0 locked, 1 open/empty desk, 2 open/hired.
            var shape = !open ? 0 : hired ? 2 : 1;
            // A new shape swaps the frame and visible roots, so the button, progress, Depot and
            // desk tooltip keys are cleared to have those parts rewrite their text for the new
            // state.
            if (shape != visual || force)
            {
                visual = shape;
                RenderLook(region, open, hired);
                hireKey = int.MinValue;
                progressKey = int.MinValue;
                depotKey = int.MinValue;
                for (var k = 0; k < deskKeys.Length; k++) deskKeys[k] = int.MinValue;
            }

            // Runs every call after the look; each part decides for itself whether its text
            // changed.
            RenderDirector(source, sim, region, open, hired);
            RenderDesks(sim, regions, open, hired);
            RenderDepot(source, sim, regions, region, open);
            RenderIncome(sim, region, open && hired, force);
            RenderNameTip(sim, region, open);
        }

        /// <summary>
        /// Writes the region name tooltip only while the region is open. The key packs own and
        /// rival cafe counts, e.g. own 25 and rivals 3 give 25*8192+3 = 204803.
        /// </summary>
        private void RenderNameTip(FranchiseWorldSim sim, int g, bool open)
        {
            // Locked regions skip this; RenderLook clears nameTipKey while locked, so the tooltip
            // is rebuilt once the region opens.
            if (nameTooltip == null || !open) return;
            var own = sim.RegionOwn(g);
            var rivals = sim.RegionRival(g);
            var key = own * 8192 + rivals;
            if (key == nameTipKey) return;
            nameTipKey = key;

            var definition = FranchiseWorldCatalog.Regions[g];
            var body = Loc.Format("franchiseworld.hq.region.tooltip", FranchiseWorldText.Integer(own), FranchiseWorldText.Integer(definition.Quota), FranchiseWorldText.Integer(definition.Markets.Count));
            // The rivals line is added only when the region has any.
            if (rivals > 0) body += "\n" + Loc.Format("franchiseworld.region.rivals", FranchiseWorldText.Integer(rivals));
            nameTooltip.SetTooltipContent(FranchiseWorldText.RegionName(g), body);
        }

        /// <summary>
        /// Shows the region income only when show is true (open and hired); hiding also clears
        /// incomeKnown so the line is rewritten when it shows again.
        /// </summary>
        private void RenderIncome(FranchiseWorldSim sim, int g, bool show, bool force)
        {
            if (regionIncomeText == null) return;
            if (regionIncomeText.gameObject.activeSelf != show) regionIncomeText.gameObject.SetActive(show);
            if (!show)
            {
                incomeKnown = false;
                return;
            }
            var income = sim.RegionIncome(g);
            // Skips rewriting while the BigDouble income equals the last one written, unless force
            // is set.
            if (!force && incomeKnown && income == shownIncome) return;
            incomeKnown = true;
            shownIncome = income;
            regionIncomeText.text = Loc.Format("franchiseworld.hq.region_income", FranchiseWorldText.Money(income));
            // The tooltip is refreshed together with the line, so it carries the same income plus
            // the region's own cafe count at that moment.
            incomeTooltip?.SetTooltipContent(Loc.Format("franchiseworld.hq.region_income.title", FranchiseWorldText.RegionName(g)), Loc.Format("franchiseworld.hq.region_income.tooltip", FranchiseWorldText.Money(income), FranchiseWorldText.Integer(sim.RegionOwn(g))));
        }

        /// <summary>
        /// Runs only on a shape change or a forced Render. It sets the raised or sunken frame,
        /// which roots and stripes show, the block height, the name and role colours, and the
        /// Director and locked tooltips that depend only on the region.
        /// </summary>
        private void RenderLook(int g, bool open, bool hired)
        {
            if (background != null)
            {
                var sprite = hired ? sunkenSprite : raisedSprite;
                if (background.sprite != sprite) background.sprite = sprite;
            }
            SetActive(lockedStripe, !open);
            SetActive(openRoot, open);
            SetActive(lockedRoot, !open);
            Height = open ? openHeight : lockedHeight;
            // Only the height is changed and the width is kept; the Approximately check avoids
            // rewriting sizeDelta on every redraw.
            if (transform is RectTransform rect && !Mathf.Approximately(rect.sizeDelta.y, Height)) rect.sizeDelta = new Vector2(rect.sizeDelta.x, Height);
            if (lockedNameText != null) lockedNameText.text = FranchiseWorldText.RegionName(g);
            if (portrait != null) portrait.color = open ? Color.white : lockedPortraitColor;

            var region = FranchiseWorldText.RegionName(g);
            var director = FranchiseWorldText.DirectorName(g);
            if (nameText != null)
            {
                nameText.text = region;
                nameText.color = open ? textColor : lockedTextColor;
            }
            if (roleText != null)
            {
                roleText.text = Loc.Format("franchiseworld.hq.director.name_line", director);
                roleText.color = open ? roleColor : lockedTextColor;
            }
            var tip = Loc.Format("franchiseworld.hq.director.tooltip", region);
            if (portraitTooltip != null) portraitTooltip.SetTooltipContent(director, tip);
            roleTooltip?.SetTooltipContent(director, tip);
            hiredTooltip?.SetTooltipContent(Loc.Format("franchiseworld.hq.hired.title", director), tip);
            lockedTooltip?.SetTooltipContent(region, Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(g)));
            // A locked region forgets its name tooltip so it is rebuilt once the region opens.
            if (!open) nameTipKey = int.MinValue;
        }

        /// <summary>
        /// Draws the Director row: check, lock row, availability row, Hire button with price and
        /// tooltip, and either the research line or the availability bar. need is the ceiling of
        /// the region quota times the tunable DirectorAt share, e.g. 0.4 of a quota of 130 gives 52
        /// cafes.
        /// </summary>
        private void RenderDirector(FranchiseWorldPanelSource source, FranchiseWorldSim sim, int g, bool open, bool hired)
        {
            var own = sim.RegionOwn(g);
            var need = (int)Math.Ceiling(FranchiseWorldTunables.DirectorAt[g] * FranchiseWorldCatalog.Regions[g].Quota);

            SetActive(hiredCheck, hired);
            SetActive(lockRow, !open);
            SetActive(progressRow, open && !hired);

            if (hireButton != null)
            {
                hireButton.SetAction(FranchiseWorldActionKind.Director, g);
                // A hired Director hides the button, and its tooltip is no longer updated.
                if (hired) hireButton.Render(FranchiseWorldButtonState.Hidden, null);
                else
                {
                    var check = source.Check(FranchiseWorldActionKind.Director, g);
                    var state = StateOf(check);
                    // The price comes from the action check when it has one, otherwise straight
                    // from the sim.
                    hireButton.RenderPrice(state, check.HasPrice ? check.Price : sim.PriceDirector(g));

                    // Counting only runs when a Director is available. wouldGet counts desks
                    // already taken. afterSurvey also counts markets whose own cafes reach a
                    // quarter of the market quota, rounded up: a quota of 10 needs 3 cafes.
                    var available = sim.DirectorAvailable(g);
                    var wouldGet = 0;
                    var afterSurvey = 0;
                    for (var i = 0; i < markets.Length && available; i++)
                    {
                        var market = markets[i];
                        var desk = sim.State.Markets[market].ManagerDesk;
                        if (desk) wouldGet++;
                        if (desk || sim.Own(market) >= (int)Math.Ceiling(FranchiseWorldCatalog.Markets[market].Quota * 0.25))
                            afterSurvey++;
                    }

                    // The title carries availability with it: an unavailable region's title says what
                    // is missing ("Needs 50 cafés"), not that the candidate is available —
                    // key and text let the distance part update as cafés arrive.
                    var key = !open ? -1 : available ? -2 - afterSurvey : own;
                    // Example: an available region with afterSurvey 4 gets key -6. An unavailable
                    // open region is keyed by its own cafe count, so the needed-versus-have text
                    // updates as cafes arrive.
                    if (key != hireKey)
                    {
                        hireKey = key;
                        var regionName = FranchiseWorldText.RegionName(g);
                        hireButton.SetTooltip(Loc.Format("franchiseworld.hq.hire.title", FranchiseWorldText.DirectorName(g)), !open ? Loc.Format("franchiseworld.lock.research", FranchiseWorldText.ResearchName(g)) : available ? Loc.Format("franchiseworld.hq.hire.tooltip", regionName) + "\n" + FranchiseWorldText.NowAfter(Loc.Format("franchiseworld.tip.value.managers", FranchiseWorldText.Integer(wouldGet)), Loc.Format("franchiseworld.tip.value.managers", FranchiseWorldText.Integer(afterSurvey))) : Loc.Format("franchiseworld.hq.hire.lock_available", FranchiseWorldText.Integer(need), regionName, FranchiseWorldText.Integer(own)));
                    }
                }
            }

            // A locked region writes the research line once, using -1 in progressKey as its
            // marker, and draws no availability bar.
            if (!open)
            {
                if (lockText != null && progressKey != -1)
                {
                    progressKey = -1;
                    lockText.text = Loc.Format("franchiseworld.lock.research", FranchiseWorldText.ResearchName(g));
                }
                return;
            }
            // Once hired, the availability row is hidden and nothing below applies.
            if (hired) return;

            // Clamped to need so the bar and text stop at full, e.g. own 60 with need 52 shows 52
            // / 52.
            var shown = Math.Min(own, need);
            if (progressBar != null) progressBar.Render(g, shown, need, need, 0);
            // Text and availability tooltip are rewritten only when the clamped count changes.
            if (progressText != null && shown != progressKey)
            {
                progressKey = shown;
                progressText.text = Loc.Format("franchiseworld.hq.director.progress", FranchiseWorldText.Integer(shown), FranchiseWorldText.Integer(need));
                availabilityTooltip?.SetTooltipContent(Loc.Format("franchiseworld.hq.availability.title", FranchiseWorldText.RegionName(g)), Loc.Format("franchiseworld.hq.hire.lock_available", FranchiseWorldText.Integer(need), FranchiseWorldText.RegionName(g), FranchiseWorldText.Integer(own)) + "\n" + Loc.Format("franchiseworld.hq.availability.then", FranchiseWorldText.DirectorName(g)));
            }
        }

        /// <summary>
        /// Counts filled desks, finds the next manager, and draws the managers bar, the desks row,
        /// each desk icon and each desk tooltip.
        /// </summary>
        private void RenderDesks(FranchiseWorldSim sim, FranchiseWorldState regions, bool open, bool hired)
        {
            int filled = 0;
            for (var i = 0; i < markets.Length; i++)
            {
                if (regions.Markets[markets[i]].ManagerDesk) filled++;
            }

            // The next manager: the country without a desk closest to its threshold (quota/4).
            int nextIndex = -1;
            int nextAt = 0;
            int nextDistance = int.MaxValue;
            // Searched only while the Director is hired. The smallest distance wins, and ties keep
            // the earlier market. Example: quotas 12 and 20 with own 1 and 4 give thresholds 3 and
            // 5, distances 2 and 1, so the second market is next. Distance can be zero or negative
            // when a market has reached its threshold without a desk yet.
            for (var i = 0; i < markets.Length && hired; i++)
            {
                var market = markets[i];
                if (regions.Markets[market].ManagerDesk) continue;
                var at = (int)Math.Ceiling(FranchiseWorldCatalog.Markets[market].Quota * 0.25);
                var distance = at - sim.Own(market);
                if (distance < nextDistance)
                {
                    nextDistance = distance;
                    nextIndex = i;
                    nextAt = at;
                }
            }

            // The blink points at the next manager.
            for (var g = 0; g < deskBlinks.Length; g++)
            {
                // The enabled flag is written only when it differs; a nextIndex of -1 turns every
                // blink off.
                if (deskBlinks[g] != null && deskBlinks[g].enabled != (g == nextIndex)) deskBlinks[g].enabled = g == nextIndex;
            }

            // The last argument is the segment after the filled ones (filled + 1) when a next
            // manager exists, and 0 otherwise.
            if (managersBar != null)
            {
                // The owner's segmented bar, one segment per country (build-1 H2): lit = desk filled,
                // the next country's segment blinks.
                managersBar.Render(Region, filled, markets.Length, markets.Length, nextIndex >= 0 ? filled + 1 : 0);
            }

            // The key packs the few inputs the row and its tooltip show.
            var key = ((filled * 4096 + (nextIndex >= 0 ? nextAt + 1 : 0)) * 2 + (hired ? 1 : 0)) * 1024 + (nextIndex >= 0 ? Math.Min(1023, sim.Own(markets[nextIndex])) : 0);
            // Example: 9 filled, next at 7 cafes, hired, 5 own cafes in that market gives
            // ((9*4096+8)*2+1)*1024+5 = 75514885. Own is capped at 1023 so it stays in the low ten
            // bits.
            if (desksText != null && key != desksShown)
            {
                desksShown = key;
                desksText.text = Loc.Format("franchiseworld.hq.desks.row", FranchiseWorldText.Integer(filled), FranchiseWorldText.Integer(markets.Length));
                // No next manager leaves the caption empty.
                if (managersCaption != null) managersCaption.text = nextIndex >= 0 ? Loc.Format("franchiseworld.hq.managers.next", FranchiseWorldText.Integer(nextAt)) : string.Empty;
                // Without a next manager, the tooltip falls back to the desks row text as title,
                // and its body says all desks are working when hired, or that a Director is
                // needed.
                if (managersTooltip != null) managersTooltip.SetTooltipContent(nextIndex >= 0 ? Loc.Format("franchiseworld.hq.desk.title", FranchiseWorldText.MarketName(markets[nextIndex])) : desksText.text, nextIndex >= 0 ? Loc.Format("franchiseworld.hq.desk.arrives", FranchiseWorldText.Integer(nextAt), FranchiseWorldText.Integer(sim.Own(markets[nextIndex]))) : hired ? Loc.Get("franchiseworld.hq.desk.working") : Loc.Get("franchiseworld.hq.desk.needs_director"));
            }

            for (var i = 0; i < markets.Length; i++)
            {
                var market = markets[i];
                var taken = regions.Markets[market].ManagerDesk;
                // An icon is redrawn when its taken state changes, or on every desk after
                // Initialize or a source change.
                if (taken != deskOn[i] || !desksKnown)
                {
                    // Only an empty-to-taken change seen after the first pass flashes, so opening
                    // the panel does not flash desks that were already filled.
                    if (taken && !deskOn[i] && desksKnown) StartBlink(i);
                    deskOn[i] = taken;
                    if (i < deskManagers.Length && deskManagers[i] != null)
                    {
                        // Filled desk: full colour; empty desk: the empty desk icon, dimmed.
                        deskManagers[i].color = taken ? Color.white : emptyDeskColor;
                        var sprite = taken ? deskFilledSprite : deskEmptySprite;
                        if (sprite != null) deskManagers[i].sprite = sprite;
                    }
                }
                // -1 for a taken desk, -2 while no Director is hired, otherwise the market's own
                // cafe count, so the arrives text follows new cafes.
                var deskKey = taken ? -1 : hired ? sim.Own(market) : -2;
                // The key is stored only when the desk has a tooltip; a missing tooltip stays
                // stale without effect.
                if (deskKey != deskKeys[i] && i < deskTooltips.Length && deskTooltips[i] != null)
                {
                    deskKeys[i] = deskKey;
                    var definition = FranchiseWorldCatalog.Markets[market];
                    deskTooltips[i].SetTooltipContent(Loc.Format("franchiseworld.hq.desk.title", FranchiseWorldText.MarketName(market)), taken ? Loc.Get("franchiseworld.hq.desk.working") : hired ? Loc.Format("franchiseworld.hq.desk.arrives", FranchiseWorldText.Integer((int)Math.Ceiling(definition.Quota * 0.25)), FranchiseWorldText.Integer(deskKey)) : Loc.Get("franchiseworld.hq.desk.needs_director"));
                }
            }
            // From here on, desk changes count as new and can flash.
            desksKnown = true;
        }

        /// <summary>
        /// Draws Depot pips, the check, the price button and three tooltips. Level 3 or more is the
        /// last level. Pips are recoloured only when the level changes, e.g. level 2 fills pips 0
        /// and 1 and leaves pip 2 empty.
        /// </summary>
        private void RenderDepot(FranchiseWorldPanelSource source, FranchiseWorldSim sim, FranchiseWorldState regions, int g, bool open)
        {
            var level = regions.Depot[g];
            var last = level >= 3;

            if (level != lastPipLevel)
            {
                lastPipLevel = level;
                for (var p = 0; p < depotPips.Length; p++)
                {
                    if (depotPips[p] != null) depotPips[p].color = p < level ? pipFilledColor : pipEmptyColor;
                }
            }

            SetActive(depotCheck, last);
            var depotState = FranchiseWorldButtonState.Hidden;
            if (depotButton != null)
            {
                depotButton.SetAction(FranchiseWorldActionKind.Depot, g);
                // At the last level the button is hidden and its tooltip is left as it was.
                if (last) depotButton.Render(FranchiseWorldButtonState.Hidden, null);
                else
                {
                    var check = source.Check(FranchiseWorldActionKind.Depot, g);
                    depotState = StateOf(check);
                    depotButton.RenderPrice(depotState, check.HasPrice ? check.Price : sim.PriceDepot(g));
                }
            }

            // The price above is rendered on every call, but the tooltip text is rebuilt only when
            // the level or the open state changes.
            var key = open ? level : -1;
            if (key == depotKey) return;
            depotKey = key;

            var name = FranchiseWorldText.RegionName(g);
            var body = open ? DepotBody(g, level) : Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(g));
            if (depotTooltip != null) depotTooltip.SetTooltipContent(Loc.Format("franchiseworld.hq.depot.title", name), body);
            // Indexes are capped at 3, so at the last level next equals now.
            var now = FranchiseWorldText.EarnValue(FranchiseWorldTunables.DepotEarn[Math.Min(3, level)]);
            var next = last ? now : FranchiseWorldText.EarnValue(FranchiseWorldTunables.DepotEarn[Math.Min(3, level + 1)]);
            // The button title names the level it would buy, e.g. level 1 reads as level 2.
            if (depotButton != null && !last) depotButton.SetTooltip(Loc.Format("franchiseworld.hq.depot.title_level", name, FranchiseWorldText.Integer(level + 1)), open ? body + "\n" + FranchiseWorldText.NowAfter(now, next) : Loc.Format("franchiseworld.lock.research", FranchiseWorldText.ResearchName(g)));
            // The pips tooltip shows the current level out of 3 and the now-to-next earnings, with
            // the next part left off at the last level.
            if (depotPipsTooltip != null) depotPipsTooltip.SetTooltipContent(FranchiseWorldText.PipsTitle(Loc.Format("franchiseworld.hq.depot.short", name), level, 3), open ? FranchiseWorldText.PipsBody(now, next, !last) + "\n" + Loc.Get("franchiseworld.tip.pips.depot_levels") : Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(g)));
        }

        /// <summary>The Depot explanation for the open HQ (P3.19): what the current level earns, the countries
        /// with import duty, and how many of them are far.</summary>
        private static string DepotBody(int g, int level)
        {
            // The far line is added only when at least one duty market is far, using the singular
            // key when exactly one is far.
            CountDutyMarkets(g, out var duty, out var far);
            var body = Loc.Format("franchiseworld.hq.depot.line1", FranchiseWorldText.Factor(FranchiseWorldTunables.DepotEarn[Math.Min(3, level)])) + "\n" + Loc.Format("franchiseworld.hq.depot.line2", FranchiseWorldText.Integer(duty));
            if (far > 0) body += "\n" + Loc.Format(far == 1 ? "franchiseworld.hq.depot.far.one" : "franchiseworld.hq.depot.far.other", FranchiseWorldText.Integer(far));
            return body;
        }

        /// <summary>
        /// Counts import-duty markets of the region; far is counted only among them. Example: 5
        /// markets, 3 with duty, one of those far, gives duty 3 and far 1.
        /// </summary>
        private static void CountDutyMarkets(int g, out int duty, out int far)
        {
            duty = 0;
            far = 0;
            var markets = FranchiseWorldCatalog.Regions[g].Markets;
            for (var i = 0; i < markets.Count; i++)
            {
                var definition = FranchiseWorldCatalog.Markets[markets[i]];
                if (!definition.HasImportDuty) continue;
                duty++;
                if (definition.IsFar) far++;
            }
        }

        /// <summary>
        /// Copied once in list order, which fixes which desk slot, icon, tooltip and blink belong
        /// to each market.
        /// </summary>
        private void CacheMarkets(int g)
        {
            var list = FranchiseWorldCatalog.Regions[g].Markets;
            markets = new int[list.Count];
            for (var i = 0; i < markets.Length; i++) markets[i] = list[i];
        }

        /// <summary>
        /// Does nothing when that desk has no flash object. Otherwise it sets the timer, shows the
        /// flash and enables the component so Update counts it down.
        /// </summary>
        private void StartBlink(int k)
        {
            if (k >= deskFlashes.Length || deskFlashes[k] == null) return;
            deskBlink[k] = deskBlinkSeconds;
            SetActive(deskFlashes[k], true);
            enabled = true;
        }

        /// <summary>
        /// Counts down with unscaled time so a paused timescale does not freeze a flash. About 0.35
        /// s lasts roughly 21 frames at 60 fps. The component disables itself once no flash is left
        /// running.
        /// </summary>
        private void Update()
        {
            var active = false;
            var delta = Time.unscaledDeltaTime;
            for (var k = 0; k < deskBlink.Length; k++)
            {
                if (deskBlink[k] <= 0f) continue;
                deskBlink[k] -= delta;
                if (deskBlink[k] <= 0f) SetActive(deskFlashes[k], false);
                else active = true;
            }
            if (!active) enabled = false;
        }

        private void OnDisable()
        {
            // An interrupted blink must not resume as a lit flash when the panel comes back.
            for (var k = 0; k < deskBlink.Length; k++)
            {
                // Clearing the timer as well as hiding the flash keeps a later Update from finding
                // a leftover countdown.
                if (deskBlink[k] > 0f)
                {
                    deskBlink[k] = 0f;
                    SetActive(deskFlashes[k], false);
                }
            }
        }

        /// <summary>
        /// Ready when the action can be done, CashShort when money is the only thing missing,
        /// Locked otherwise.
        /// </summary>
        private static FranchiseWorldButtonState StateOf(FranchiseWorldActionCheck check)
        {
            if (check.CanDo) return FranchiseWorldButtonState.Ready;
            return check.OnlyMoneyMissing ? FranchiseWorldButtonState.CashShort : FranchiseWorldButtonState.Locked;
        }

        /// <summary>
        /// Accepts a null target and calls SetActive only when the state differs.
        /// </summary>
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active) target.SetActive(active);
        }
    }
}
