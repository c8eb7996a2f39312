/*
 * Draws the card of whichever market the owning panel has selected, reading the simulation through
 * the panel's source each time Render runs. Bind must come first: it stores the panel and
 * registers every action button with it, and Render returns early until it has run. Render then
 * calls a fixed series of helpers for the header, count, bar, chips, legend, actions, barriers,
 * rival, "Next:" line and layout. Each helper compares a packed integer key or cached string with
 * its last value and skips work while nothing changed. ForgetText resets those caches so the next
 * Render rewrites everything. A snapshot kept from the previous Render drives the one-off flashes.
 */
using System;
using System.Globalization;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // One market card: its name row, the big count line, the market bar, the chip row
    // (speed chevrons, evening, income), the legend, then the action rows: the Plant
    // Flagship / Enter Market row, the Focus + Send CD row, the barrier tile grid (used
    // tiles in order, never empty holes) and the rival tile.
    public sealed class FranchiseWorldCountryPageView : MonoBehaviour, IFranchiseWorldPage
    {
        [Header("Header")]
        [SerializeField, Tooltip("Market name.")] private TMP_Text nameText;
        [SerializeField, Tooltip("Tooltip over the market name.")] private TooltipTriggerView nameTooltip;
        [SerializeField, Tooltip("Flagship row (storefront icon and city), hidden for markets without a flagship.")] private GameObject flagshipRow;
        [SerializeField, Tooltip("Flagship city name.")] private TMP_Text flagshipText;
        [SerializeField, Tooltip("Tooltip over the flagship row.")] private TooltipTriggerView flagshipTooltip;
        [SerializeField, Tooltip("The big count \"61 / 180\" (rich text: the count large and black, the quota small and grey).")] private TMP_Text countText;
        /// <summary>
        /// Written into the rich-text size tag by RenderCount with the "0" format and invariant
        /// culture, so the default 108 becomes "&lt;size=108&gt;" in every locale.
        /// </summary>
        [SerializeField, Tooltip("Font size of the large count inside the count label.")] private float countFontSize = 108f;

        [Header("Bar")]
        [SerializeField, Tooltip("The market bar.")] private FranchiseWorldSegmentBarView bar;
        [SerializeField, Tooltip("Tooltip over the market bar.")] private TooltipTriggerView barTooltip;

        [Header("Chip row")]
        [SerializeField, Tooltip("The four speed chevrons, left to right.")] private Image[] chevrons = Array.Empty<Image>();
        [SerializeField, Tooltip("Chevron: a speed step you have.")] private Sprite chevronFull;
        [SerializeField, Tooltip("Chevron: the step the hovered purchase would add.")] private Sprite chevronGhost;
        [SerializeField, Tooltip("Chevron: a step you do not have.")] private Sprite chevronEmpty;
        /// <summary>
        /// May be shorter than the chevrons array; chevrons past its end simply get no blinker.
        /// </summary>
        [SerializeField, Tooltip("Blinker of each chevron (on while the chevron shows a ghost step).")] private UiBlinkIndicator[] chevronBlinks = Array.Empty<UiBlinkIndicator>();
        [SerializeField, Tooltip("Focus mark after the chevrons (flag and x3), shown while Head Office Focus is on this market.")] private GameObject focusMark;
        [SerializeField, Tooltip("Tooltip over the speed chip.")] private TooltipTriggerView speedTooltip;
        [SerializeField, Tooltip("Evening chip, shown while the sunset line is over this market.")] private GameObject eveningChip;
        [SerializeField, Tooltip("Tooltip over the Evening chip.")] private TooltipTriggerView eveningTooltip;
        [SerializeField, Tooltip("Income of the market (+$/s).")] private TMP_Text incomeText;
        [SerializeField, Tooltip("Income after the hovered purchase (blinks).")] private TMP_Text incomeGhostText;
        [SerializeField, Tooltip("Tooltip over the income chip.")] private TooltipTriggerView incomeTooltip;

        [Header("Action row")]
        [SerializeField, Tooltip("Padlock and research line of a market whose region is locked.")] private GameObject lockRow;
        [SerializeField, Tooltip("Text of the lock row.")] private TMP_Text lockText;
        [SerializeField, Tooltip("Storefront and Plant Flagship / Enter Market label of a market you have not entered.")] private GameObject plantRow;
        [SerializeField, Tooltip("Label of the plant row.")] private TMP_Text plantLabel;
        [SerializeField, Tooltip("Plant / Enter button.")] private FranchiseWorldActionButtonView plantButton;
        [SerializeField, Tooltip("Head Office Focus button.")] private FranchiseWorldActionButtonView focusButton;
        [SerializeField, Tooltip("Animated flag of the Focus button, playing while Focus is on this market.")] private UiSpriteSheetAnimator focusFlagAnimator;
        [SerializeField, Tooltip("Send CD button.")] private FranchiseWorldActionButtonView cdButton;
        [SerializeField, Tooltip("Trial CD icon of the Send CD button.")] private Sprite discSprite;
        [SerializeField, Tooltip("Grey Trial CD icon (no CD left).")] private Sprite discGreySprite;
        [SerializeField, Tooltip("Flag icon of the Focus button.")] private Sprite flagSprite;
        [SerializeField, Tooltip("The rival tile.")] private FranchiseWorldRivalTileView rivalTile;
        [SerializeField, Tooltip("The market's chatter.")] private FranchiseWorldChatView chat;
        public FranchiseWorldChatView Chat { get { return chat; } }

        [Header("Groups (his etched group boxes)")]
        [SerializeField, Tooltip("Market group box (count, bar, legend, Label: value rows). Hidden for a market in a locked region.")] private RectTransform marketGroup;
        /// <summary>
        /// Layout shows this whenever the market is entered; on a complete market it hides only the
        /// Spread row and shifts the remaining rows up.
        /// </summary>
        [SerializeField, Tooltip("The Spread / Income / Evening rows, shown once the market has a cafe of yours.")] private GameObject marketRows;
        [SerializeField, Tooltip("Row of the main actions (Plant / Enter, Focus, Send CD).")] private RectTransform actionsRoot;
        [SerializeField, Tooltip("One visible line saying why a main action is disabled.")] private RectTransform reasonRow;
        [SerializeField, Tooltip("Text of the reason line.")] private TMP_Text reasonText;
        [SerializeField, Tooltip("Barriers group box.")] private RectTransform barriersGroup;
        [SerializeField, Tooltip("Rival group box.")] private RectTransform rivalGroup;
        [SerializeField, Tooltip("Chatter group box.")] private RectTransform chatGroup;
        /// <summary>
        /// Stack uses this when the market is entered and subtracts the height of the hidden Spread
        /// row; marketHeightCompact is used when it is not entered.
        /// </summary>
        [SerializeField, Tooltip("Market group height with its rows.")] private float marketHeightFull = 384f;
        [SerializeField, Tooltip("Market group height without its rows (market not entered yet).")] private float marketHeightCompact = 232f;
        [SerializeField, Tooltip("The owner's TutorialPulseBorder on Plant Flagship while nothing is planted yet.")]
        private GameObject plantPulse;

        /// <summary>
        /// Each tutorial target is null while its object is inactive in the hierarchy, so a caller
        /// can use null to mean there is nothing to point at.
        /// </summary>
        internal RectTransform TutorialPlantTarget => ActiveRect(plantButton);
        internal RectTransform TutorialFocusTarget => ActiveRect(focusButton);
        internal RectTransform TutorialMarketGroupTarget => marketGroup != null && marketGroup.gameObject.activeInHierarchy ? marketGroup : null;
        internal RectTransform TutorialActionsTarget => actionsRoot != null && actionsRoot.gameObject.activeInHierarchy ? actionsRoot : null;
        internal bool TutorialPlantPulseActive => plantPulse != null && plantPulse.activeInHierarchy;
        /// <summary>
        /// Returns the button's RectTransform only while it is active in the hierarchy; a missing
        /// button or a hidden one gives null.
        /// </summary>
        private static RectTransform ActiveRect(FranchiseWorldActionButtonView button)
            => button != null && button.gameObject.activeInHierarchy ? button.transform as RectTransform : null;
        [Header("Impact and flashes (P2)")]
        [SerializeField, Tooltip("Impact box (his PC Store Upgrade Impact pattern) under the chat, or under the actions before the first cafe.")]
        private FranchiseWorldImpactView impact;
        [SerializeField, Tooltip("Flash over the count line when cafes arrive at once (first cafe, Trial CD, buy-out, call).")] private FranchiseWorldFlash countFlash;
        [SerializeField, Tooltip("Flash over the Spread row when Head Office Focus comes here.")] private FranchiseWorldFlash spreadFlash;
        public FranchiseWorldImpactView Impact { get { return impact; } }

        [Header("Rows")]
        [SerializeField, Tooltip("Spread value after the chevrons (x0.5, Focus in words).")] private TMP_Text spreadValueText;
        [SerializeField, Tooltip("Evening value.")] private TMP_Text eveningValueText;
        [SerializeField, Tooltip("Swatch of the rival legend item (the chain's colour).")] private Image legendRivalSwatch;
        [SerializeField, Tooltip("Tooltip over the big count.")] private TooltipTriggerView countTooltip;
        [SerializeField, Tooltip("Tooltip over the Plant Flagship / Enter Market / complete row.")] private TooltipTriggerView plantRowTooltip;
        [SerializeField, Tooltip("Tooltip over the locked region line.")] private TooltipTriggerView lockRowTooltip;

        [Header("P3 layout")]
        [SerializeField, Tooltip("One grey \"Next:\" line under the action on a card without a cafe yet or in a locked region (P3.17).")] private TMP_Text nextText;
        [SerializeField, Tooltip("The chat's field inside the Chatter group (shrinks with the group).")] private RectTransform chatFrame;

        /// <summary>
        /// Set by Bind; while it is null Render draws nothing.
        /// </summary>
        private FranchiseWorldPanelView panel;
        /// <summary>
        /// Original y of each child row of marketRows, captured the first time Layout runs; rows
        /// are always repositioned from these values, so hiding the Spread row never adds up across
        /// calls.
        /// </summary>
        private float[] rowBaseYs;
        private float rowsBaseHeight;
        /// <summary>
        /// lastOwn, lastQuota and lastUnlocked form RenderCount's change key; only lastOwn is reset
        /// by ForgetText, which is enough to force the next rewrite.
        /// </summary>
        private int lastQuota;
        private bool lastUnlocked;
        private string lastName;
        private string lastIncome;
        /// <summary>
        /// Compared with the current income to decide whether the income label and tooltip need
        /// rebuilding.
        /// </summary>
        private BigDouble lastIncomeValue;
        /// <summary>
        /// False until the first income write, so the first Render writes the label even when the
        /// income equals the field's default value.
        /// </summary>
        private bool incomeKnown;
        private string lastGhostIncome;
        /// <summary>
        /// Snapshot of the previous Render (sim, market, entered, own, focus, rival gone) that
        /// Render compares against to decide which flashes to play.
        /// </summary>
        private FranchiseWorldSim flashSim;
        private bool flashEntered;
        private int flashOwn;
        private bool flashRivalGone;

        /// <summary>
        /// Passes the request on to the Impact box when one is assigned.
        /// </summary>
        public void ArmImpactFlash() { if (impact != null) { impact.ArmFlash(); } }

        /// <summary>
        /// Must run before Render. Registers the plant, focus, CD, every barrier fix and rival
        /// buy-out button with the owner; null barrier tiles and a missing rival tile are skipped.
        /// </summary>
        public void Bind(FranchiseWorldPanelView owner)
        {
            panel = owner;
            panel.RegisterActionButton(plantButton);
            panel.RegisterActionButton(focusButton);
            panel.RegisterActionButton(cdButton);
            for (int i = 0; i < barrierTiles.Length; i++)
            {
                if (barrierTiles[i] != null) { panel.RegisterActionButton(barrierTiles[i].FixButton); }
            }
            if (rivalTile != null) { panel.RegisterActionButton(rivalTile.BuyOutButton); }
        }

        /// <summary>
        /// Resets the change keys to their int.MinValue or -1 sentinels and clears the cached
        /// strings, so the next Render rewrites every label and tooltip even if nothing changed. It
        /// also tells the impact box, the plant button, the buy-out button and each barrier fix
        /// button to forget their own text. It leaves the flash snapshot and the barrier slot
        /// states untouched, so forgetting text never triggers a flash.
        /// </summary>
        public void ForgetText()
        {
            lastMarket = -1;
            lastOwn = int.MinValue;
            lastName = null;
            lastIncome = null;
            incomeKnown = false;
            lastGhostIncome = null;
            lastSpeedKey = int.MinValue;
            lastCdKey = int.MinValue;
            lastBarKey = int.MinValue;
            layoutKey = int.MinValue;
            rivalKey = int.MinValue;
            spreadKey = int.MinValue;
            eveningKey = int.MinValue;
            legendKey = int.MinValue;
            reasonKey = int.MinValue;
            nextKey = int.MinValue;
            completeLabelMarket = -1;
            if (impact != null) { impact.ForgetText(); }
            for (int i = 0; i < barrierKeys.Length; i++) { barrierKeys[i] = int.MinValue; }
            if (plantButton != null) { plantButton.ForgetText(); }
            if (rivalTile != null && rivalTile.BuyOutButton != null) { rivalTile.BuyOutButton.ForgetText(); }
            for (int i = 0; i < barrierTiles.Length; i++)
            {
                if (barrierTiles[i] != null && barrierTiles[i].FixButton != null) { barrierTiles[i].FixButton.ForgetText(); }
            }
        }

        /// <summary>
        /// Linear search over the barrier tiles. Only active tiles are matched, so a barrier the
        /// current market does not have, or a card in a locked region, gives false and a null tile.
        /// The first match wins.
        /// </summary>
        public bool TryGetBarrierTile(FranchiseWorldBarrier barrier, out FranchiseWorldBarrierTileView tile)
        {
            for (int i = 0; i < barrierTiles.Length; i++)
            {
                if (barrierTiles[i] != null && barrierTiles[i].gameObject.activeSelf && barrierTiles[i].Barrier == barrier)
                {
                    tile = barrierTiles[i];
                    return true;
                }
            }
            tile = null;
            return false;
        }

        /// <summary>
        /// Draws the card for panel.SelectedMarket. Passing full forces the helpers to rebuild text
        /// that they would otherwise skip because their keys are unchanged. Changing the selection
        /// has the same effect.
        /// </summary>
        public void Render(bool full)
        {
            var source = panel != null ? panel.Source : null;
            // No source means no simulation to read, so the card is left as it was.
            if (source == null) { return; }
            var sim = source.Sim;
            var state = sim.State;
            int i = panel.SelectedMarket;
            // A selection outside the catalog, including the -1 "none" value, leaves the card
            // untouched, and lastMarket is not updated either.
            if (i < 0 || i >= FranchiseWorldCatalog.Markets.Count) { return; }
            var m = FranchiseWorldCatalog.Markets[i];
            var st = state.Markets[i];
            int own = sim.Own(i);
            int q = m.Quota;
            int open = sim.CapSeats(i);
            bool unlocked = sim.IsUnlocked(i);
            // A market counts as entered once its Growth has reached 1; before that it shows the
            // Plant / Enter row instead of the barrier, rival and chatter groups.
            bool entered = st.Growth >= 1;
            int rival = sim.Rival(i);
            bool rivalActive = sim.RivalActive(i);
            // Must be read before lastMarket is overwritten below; it makes every helper rebuild
            // its text the first frame after the player switches markets.
            bool selectionChanged = i != lastMarket;
            FranchiseWorldGhost g = panel.Ghost;
            // The hover preview is passed on only when it is for this market and would change
            // something; otherwise the helpers get null and draw no ghost steps.
            bool ghostOn = g.Active && g.Market == i && g.Changed;

            if (selectionChanged || full) { RenderHeader(i, m); }
            // Updated before RenderLegend runs, because the legend builds the count tooltip title
            // from lastMarket.
            lastMarket = i;
            RenderCount(own, q, unlocked);
            RenderBar(sim, i, m, own, q, open, rival, rivalActive, ghostOn ? g : null);
            RenderChips(sim, state, i, m, own, entered, open, ghostOn ? g : null, full || selectionChanged);
            // Language locks the bar only for markets that have a language barrier and whose
            // language is not yet satisfied.
            RenderLegend(m, own, q, open, rival, rivalActive, m.HasLanguage && !sim.LanguageOk(i), full || selectionChanged);

            // Holds whether RenderActions showed a reason line; it feeds both RenderNext, which
            // shows "Next:" only when no reason is shown, and Layout.
            bool planted = RenderActions(source, sim, state, i, m, unlocked, entered, full || selectionChanged);
            // Receives the number of barrier rows (two tiles per row); barriers are drawn only for
            // markets that are both unlocked and entered.
            int rows = RenderBarriers(source, sim, state, i, m, unlocked && entered, full || selectionChanged);
            bool hasRival = m.ChainIndex >= 0 && unlocked && entered;
            RenderRival(source, sim, i, m, hasRival, rival, full || selectionChanged);
            bool complete = unlocked && entered && own >= q;
            // Must follow RenderActions because it depends on whether a reason line took the
            // space.
            bool nextShown = RenderNext(i, m, unlocked, entered, planted, full || selectionChanged);
            // Runs last so it sees the final visibility of every row; it returns early when the
            // card's shape has not changed.
            Layout(unlocked, entered, planted, rows, hasRival, complete, nextShown);
            if (chat != null) { chat.SetMarket(i); }

            // Card flashes: the count line when cafes arrive at once (first cafe, Trial CD,
            // buy-out, call), Spread on Head Office Focus, rival tile when it is voided.
            bool rivalGone = m.ChainIndex >= 0 && entered && !rivalActive && st.RivalGone;
            // Flashes play only when the sim instance and market are the same as in the previous
            // Render, so switching markets or loading a new simulation never flashes.
            if (ReferenceEquals(sim, flashSim) && i == flashMarket)
            {
                // The count flashes on first entry or on a jump of at least two cafes in one
                // Render: own going from 5 to 7 flashes, while 5 to 6 does not.
                if (countFlash != null && ((entered && !flashEntered) || own >= flashOwn + 2)) { countFlash.Play(); }
                // Spread flashes only on the Render where Focus moves onto this market, not while
                // it stays there.
                if (spreadFlash != null && state.Focus == i && flashFocus != i) { spreadFlash.Play(); }
                if (rivalTile != null && rivalGone && !flashRivalGone) { rivalTile.Flash(); }
            }
            // The snapshot is stored after every Render, including market switches, so the next
            // comparison is always against the last drawn state.
            flashSim = sim;
            flashMarket = i;
            flashEntered = entered;
            flashOwn = own;
            flashFocus = state.Focus;
            flashRivalGone = rivalGone;
        }

        /// <summary>
        /// Called only on a selection change or a full render. The name label is written only when
        /// the string differs; the tooltips are rewritten on every call.
        /// </summary>
        private void RenderHeader(int i, FranchiseWorldMarketDefinition m)
        {
            string name = FranchiseWorldText.MarketName(i);
            if (nameText != null && !string.Equals(lastName, name, StringComparison.Ordinal))
            {
                lastName = name;
                nameText.text = name;
            }
            if (nameTooltip != null)
            {
                nameTooltip.SetTooltipContent(
                    name,
                    Loc.Format(
                        "franchiseworld.country.market.tooltip",
                        FranchiseWorldText.RegionName(m.RegionIndex),
                        FranchiseWorldText.LanguageNameStandalone(m.LanguageIndex),
                        FranchiseWorldText.Money(FranchiseWorldTunables.WealthIncome[m.WealthTier])));
            }
            bool hasFlagship = m.HasFlagship;
            // Markets without a flagship hide the row, and its text and tooltip are then left as
            // they were.
            if (flagshipRow != null && flagshipRow.activeSelf != hasFlagship) { flagshipRow.SetActive(hasFlagship); }
            if (hasFlagship)
            {
                string city = FranchiseWorldText.FlagshipName(i);
                if (flagshipText != null) { flagshipText.text = city; }
                if (flagshipTooltip != null)
                {
                    flagshipTooltip.SetTooltipContent(Loc.Get("franchiseworld.country.flagship.title"), Loc.Format("franchiseworld.country.flagship.tooltip", city));
                }
            }
            if (eveningTooltip != null)
            {
                eveningTooltip.SetTooltipContent(Loc.Get("franchiseworld.country.evening.title"), Loc.Get("franchiseworld.country.evening.tooltip"));
            }
        }

        /// <summary>
        /// Skips all work while own, quota and the unlocked flag are the same as last time. With
        /// own 61, quota 180 and font size 108, the owned part becomes
        /// "&lt;size=108&gt;&lt;color=#000000&gt;61&lt;/color&gt;&lt;/size&gt;", and the fraction
        /// format places it before "180".
        /// </summary>
        private void RenderCount(int own, int q, bool unlocked)
        {
            if (countText == null || (own == lastOwn && q == lastQuota && unlocked == lastUnlocked)) { return; }
            lastOwn = own;
            lastQuota = q;
            lastUnlocked = unlocked;
            string owned = FranchiseWorldText.Integer(own);
            string spanned = "<size=" + RegionalFormat.FormatNumber(countFontSize, "0", CultureInfo.InvariantCulture) + "><color=#000000>" + owned + "</color></size>";
            countText.text = Loc.Format("franchiseworld.format.fraction", spanned, FranchiseWorldText.Integer(q));
        }

        /// <summary>
        /// Draws the segment bar: your cafes, the rival's hatched share, and a ghost extent for a
        /// hovered purchase. The tooltip is rebuilt only when its packed key changes.
        /// </summary>
        private void RenderBar(FranchiseWorldSim sim, int i, FranchiseWorldMarketDefinition m, int own, int q, int capSeats, int rival, bool rivalActive, FranchiseWorldGhost ghost)
        {
            if (bar == null) { return; }
            int ghostSeats = 0;
            // The ghost extent is used only on entered markets. A capacity gain sets it to
            // CapAfter, and an ownership gain raises it to at least OwnAfter: CapBefore 40,
            // CapAfter 60, OwnBefore 30, OwnAfter 32 gives 60.
            if (ghost != null && sim.State.Markets[i].Growth >= 1)
            {
                if (ghost.CapAfter > ghost.CapBefore) { ghostSeats = ghost.CapAfter; }
                if (ghost.OwnAfter > ghost.OwnBefore) { ghostSeats = Mathf.Max(ghost.OwnAfter, ghostSeats); }
            }
            // Rivals are cleared and set again on every call, so a rival that is no longer active
            // disappears from the bar at once.
            bar.ClearRivals();
            if (rivalActive) { bar.SetRival(0, rival, FranchiseWorldCatalog.Chains[m.ChainIndex].Color); }
            bool langHide = m.HasLanguage && !sim.LanguageOk(i);
            int hatchedRival = rivalActive ? rival : 0;
            // The fourth value is the seats your cafes can use: the language cap while the
            // language blocks, otherwise quota minus the active rival's cafes. Quota 180 with 30
            // rival cafes gives 150.
            bar.Render(i, own, q, langHide ? capSeats : q - hatchedRival, ghostSeats);
            // Change key for the bar tooltip only; the bar itself is redrawn on every call.
            int key = own * 4099 + rival * 31 + (rivalActive ? 7 : 0) + (langHide ? 13 : 0) ^ i << 20;
            if (barTooltip != null && key != lastBarKey)
            {
                lastBarKey = key;
                string body = rivalActive
                    ? Loc.Format("franchiseworld.country.bar.yours_rival", FranchiseWorldText.ChainName(m.ChainIndex), FranchiseWorldText.Integer(rival))
                    : Loc.Get("franchiseworld.country.bar.yours");
                if (langHide) { body += "\n" + Loc.Format("franchiseworld.country.bar.hatched", FranchiseWorldText.LanguageName(m.LanguageIndex)); }
                barTooltip.SetTooltipContent(FranchiseWorldText.Fraction(own, q), body);
            }
        }

        /// <summary>
        /// Turns the Phone Lines spread factor into 1 to 4 chevrons: 0.1 gives 1, 0.3 gives 2, 0.7
        /// gives 3, and 1.0 or more gives 4.
        /// </summary>
        private static int ChevronLevel(FranchiseWorldSim sim, int i)
        {
            // The chevrons show the Phone Lines spread factor: one step to start, one more
            // each at 0.25, 0.5 and the full line.
            double speed = sim.GetSpeedFactors(i).PhoneLines;
            return speed >= 1.0 ? 4 : speed >= 0.5 ? 3 : speed >= 0.25 ? 2 : 1;
        }

        private void RenderChips(FranchiseWorldSim sim, FranchiseWorldState state, int i, FranchiseWorldMarketDefinition m, int own, bool entered, int capSeats, FranchiseWorldGhost ghost, bool force)
        {
            int level = ChevronLevel(sim, i);
            // A ghost never shows fewer chevrons than you already have, because of the Max with
            // the current level.
            int after = ghost != null ? Mathf.Max(level, ghost.ChevronsAfter) : level;
            for (int c = 0; c < chevrons.Length; c++)
            {
                var img = chevrons[c];
                if (img == null) { continue; }
                // Chevrons from the current level up to, but not including, the ghost level are
                // ghost steps. With level 2 and after 3, chevrons 0 and 1 are full, 2 is a ghost
                // and 3 is empty.
                bool ghostStep = c >= level && c < after;
                var sprite = c < level ? chevronFull : (ghostStep ? chevronGhost : chevronEmpty);
                // A missing sprite leaves the old one in place, but the tint below is still
                // applied, so the state still shows by colour.
                if (sprite != null && img.sprite != sprite) { img.sprite = sprite; }
                var color = c < level ? chevronOnColor : (ghostStep ? chevronGhostColor : chevronEmptyColor);
                if (img.color != color) { img.color = color; }
                // The blinker runs only on ghost steps; enabled is written only when it differs.
                if (c < chevronBlinks.Length && chevronBlinks[c] != null && chevronBlinks[c].enabled != ghostStep)
                {
                    chevronBlinks[c].enabled = ghostStep;
                }
            }
            bool focused = state.Focus == i;
            if (focusMark != null && focusMark.activeSelf != focused) { focusMark.SetActive(focused); }
            // Packs the phone level, capped at 3, with the focus flag: level 2 with Focus here
            // gives 5. The Spread text is rebuilt only when this changes or on force.
            int spreadKeyNow = Math.Min(3, state.Markets[i].PhoneLevel) * 2 + (focused ? 1 : 0);
            if (spreadValueText != null && (force || spreadKeyNow != spreadKey))
            {
                spreadKey = spreadKeyNow;
                string speedText = FranchiseWorldText.Factor(sim.GetSpeedFactors(i).PhoneLines);
                spreadValueText.text = focused ? Loc.Format("franchiseworld.country.row.spread_focus", speedText) : Loc.Format("franchiseworld.country.speed.body", speedText);
            }
            // Evening is never shown on a market you have not entered.
            bool evening = entered && sim.IsEvening(i);
            if (eveningChip != null && eveningChip.activeSelf != evening) { eveningChip.SetActive(evening); }
            if (eveningValueText != null && (force || eveningKey != (evening ? 1 : 0)))
            {
                eveningKey = evening ? 1 : 0;
                eveningValueText.text = Loc.Get(evening ? "franchiseworld.country.row.evening_on" : "franchiseworld.country.row.evening_off");
            }

            // Tooltips: the chip explains itself, the modifier list reads the market's state.
            var f = sim.GetSpeedFactors(i);
            double speed = sim.Speed(i);
            double momentum = sim.Momentum(sim.Total());
            bool growing = entered && own < capSeats;
            // GrowthRate is per second; × 60 gives the per-minute figure shown in the tooltip, and
            // it is 0 when the market is full or not entered.
            double rate = growing ? sim.GrowthRate(i) * 60d : 0d;
            // Speed and momentum are rounded to hundredths and the per-minute rate to tenths
            // before packing, so smaller drifts do not rebuild the tooltip every frame. Speed
            // 1.234 contributes 123 × 7919. The market index is folded in so that switching
            // markets changes the key.
            int key = (int)Math.Round(speed * 100d) * 7919 + (int)Math.Round(momentum * 100d) * 31
                + (growing ? (int)Math.Round(rate * 10d) + 1 : 0) + (focused ? 3 : 0) + (state.Markets[i].ManagerDesk ? 5 : 0) + i * 104729;
            if (speedTooltip != null && (key != lastSpeedKey || force))
            {
                lastSpeedKey = key;
                // Modifiers build up in order (focus, manager desk, cables above ×1) through Join;
                // an empty list selects the plain body format.
                string mods = string.Empty;
                if (focused) { mods = Loc.Get("franchiseworld.country.speed.mod.focus"); }
                if (state.Markets[i].ManagerDesk) { mods = Join(mods, Loc.Get("franchiseworld.country.speed.mod.manager")); }
                if (f.Cables > 1) { mods = Join(mods, Loc.Format("franchiseworld.country.speed.mod.cable", FranchiseWorldText.Factor2(f.Cables))); }
                string body = mods.Length > 0
                    ? Loc.Format("franchiseworld.country.speed.body_mods", FranchiseWorldText.Factor2(speed), mods)
                    : Loc.Format("franchiseworld.country.speed.body", FranchiseWorldText.Factor2(speed));
                body += "\n" + Loc.Format("franchiseworld.country.speed.momentum", FranchiseWorldText.Factor2(momentum));
                if (growing) { body += "\n" + Loc.Format("franchiseworld.country.speed.rate", RegionalFormat.FormatNumber(rate, "0.0")); }
                speedTooltip.SetTooltipContent(Loc.Get("franchiseworld.country.speed.title"), body);
            }

            // Income reads as zero before entry, and the label then shows "--".
            BigDouble i1 = entered ? sim.MarketIncome(i) : BigDouble.Zero;
            if (incomeText != null && (force || !incomeKnown || i1 != lastIncomeValue))
            {
                incomeKnown = true;
                lastIncomeValue = i1;
                string label = entered ? Loc.Format("franchiseworld.format.income_rate", FranchiseWorldText.Money(i1)) : "--";
                // The value may change while its formatted string does not; the label is then left
                // alone, but the tooltip below is still rebuilt.
                if (!string.Equals(label, lastIncome, StringComparison.Ordinal)) { lastIncome = label; incomeText.text = label; }
                if (incomeTooltip != null)
                {
                    // The tooltip shows the cafe income before the brand factor, with an extra
                    // line while evening is on.
                    var paper = sim.CafeIncomeBeforeBrand(i);
                    string body = Loc.Format("franchiseworld.country.income.body", FranchiseWorldText.Money(paper));
                    if (evening) { body += "\n" + Loc.Get("franchiseworld.country.income.evening"); }
                    incomeTooltip.SetTooltipContent(Loc.Get("common.income"), body);
                }
            }
            if (incomeGhostText != null)
            {
                // The blinking ghost income appears only when the sim's own test counts the gain
                // as noticeable, so tiny gains from a hover show nothing.
                bool show = ghost != null && entered && FranchiseWorldSim.IsNoticeableIncomeGain(ghost.IncomeBefore, ghost.IncomeAfter);
                if (incomeGhostText.gameObject.activeSelf != show) { incomeGhostText.gameObject.SetActive(show); }
                if (show)
                {
                    string text = FranchiseWorldText.Money(ghost.IncomeAfter);
                    if (!string.Equals(text, lastGhostIncome, StringComparison.Ordinal)) { lastGhostIncome = text; incomeGhostText.text = text; }
                }
            }
        }

        // Returns whether a reason line is shown under the main actions.
        private bool RenderActions(FranchiseWorldPanelSource source, FranchiseWorldSim sim, FranchiseWorldState state, int i, FranchiseWorldMarketDefinition m, bool unlocked, bool entered, bool force)
        {
            bool complete = unlocked && entered && sim.Own(i) >= m.Quota;
            SetActive(lockRow, !unlocked);
            // The same row serves both the Plant / Enter label and the completion label, so it
            // shows in both cases.
            SetActive(plantRow, (unlocked && !entered) || complete);
            // The tutorial pulse appears only on the catalog's first market, and only until it is
            // entered.
            SetActive(plantPulse, unlocked && !entered && i == FranchiseWorldCatalog.FirstMarketIndex);
            if (!unlocked)
            {
                // The lock text and tooltip depend only on the market, so they are written only on
                // force (full render or selection change).
                if (lockText != null && force) { lockText.text = Loc.Format("franchiseworld.lock.research", FranchiseWorldText.ResearchName(m.RegionIndex)); lockRowTooltip?.SetTooltipContent(FranchiseWorldText.RegionName(m.RegionIndex), Loc.Format("franchiseworld.country.lock.tooltip", FranchiseWorldText.ResearchName(m.RegionIndex), FranchiseWorldText.RegionName(m.RegionIndex))); }
                Hide(plantButton);
                Hide(focusButton);
                Hide(cdButton);
                return ShowReason(0, null, force);
            }
            if (!entered)
            {
                Hide(focusButton);
                Hide(cdButton);
                string label = Loc.Get(m.HasFlagship ? "franchiseworld.country.enter.flagship" : "franchiseworld.country.enter.market");
                // Clearing completeLabelMarket makes the completion branch rewrite the shared
                // label if this market later reaches its quota.
                if (plantLabel != null && plantLabel.text != label) { plantLabel.text = label; completeLabelMarket = -1; }
                if (plantButton != null)
                {
                    plantButton.SetAction(FranchiseWorldActionKind.Plant, i);
                    var check = source.Check(FranchiseWorldActionKind.Plant, i);
                    // When the check carries no price, the sim's plant price is shown instead.
                    var price = check.HasPrice ? check.Price : sim.PricePlant(i);
                    var bstate = StateOf(check);
                    // Read before RenderPrice changes the button's state, so the tooltip is
                    // rebuilt exactly when it switches between locked and not locked.
                    bool wasLocked = plantButton.State == FranchiseWorldButtonState.Locked;
                    plantButton.RenderPrice(bstate, price);
                    bool nowLocked = bstate == FranchiseWorldButtonState.Locked;
                    if (force || wasLocked != nowLocked)
                    {
                        // Locked: the first flagship is still missing; the generic Enter tooltip otherwise.
                        string tip = nowLocked ? Loc.Format("franchiseworld.country.enter.lock_first", FranchiseWorldText.FlagshipName(FranchiseWorldCatalog.FirstMarketIndex)) : Loc.Get("franchiseworld.country.enter.tooltip");
                        plantButton.SetTooltip(label, tip);
                        plantRowTooltip?.SetTooltipContent(label, tip);
                    }
                    // A locked plant button shows reason kind 1 with the first flagship's name;
                    // any other state shows no reason.
                    if (nowLocked) { return ShowReason(1, "franchiseworld.country.enter.lock_first", force, FranchiseWorldText.FlagshipName(FranchiseWorldCatalog.FirstMarketIndex)); }
                }
                return ShowReason(0, null, force);
            }
            Hide(plantButton);
            if (complete)
            {
                Hide(focusButton);
                Hide(cdButton);
                // The focus flag animation stops on a complete market even if Focus still points
                // here, because the Focus button is hidden.
                if (focusFlagAnimator != null && focusFlagAnimator.enabled) { focusFlagAnimator.enabled = false; }
                if (plantLabel != null && (force || completeLabelMarket != i))
                {
                    completeLabelMarket = i;
                    plantLabel.text = Loc.Format("franchiseworld.country.complete", FranchiseWorldText.Integer(m.Quota));
                    plantRowTooltip?.SetTooltipContent(FranchiseWorldText.MarketName(i), Loc.Get("franchiseworld.country.complete.tooltip"));
                }
                return ShowReason(0, null, force);
            }
            bool focused = state.Focus == i;
            if (focusButton != null)
            {
                // Before the panel reports that Focus has arrived, the button is hidden and the
                // flag animator keeps whatever state it had.
                if (panel.FocusArrived)
                {
                    focusButton.SetAction(FranchiseWorldActionKind.Focus, i);
                    focusButton.Render(focused ? FranchiseWorldButtonState.On : FranchiseWorldButtonState.Ready, Loc.Get("franchiseworld.country.focus.label"), flagSprite);
                    if (force) { focusButton.SetTooltip(Loc.Get("franchiseworld.country.focus.title"), Loc.Get("franchiseworld.country.focus.tooltip")); }
                    if (focusFlagAnimator != null && focusFlagAnimator.enabled != focused) { focusFlagAnimator.enabled = focused; }
                }
                else
                {
                    // Head Office Focus has not arrived yet: hide the button.
                    Hide(focusButton);
                }
            }
            if (cdButton == null) { return ShowReason(0, null, force); }
            // With Trial CDs switched off in the sim, the CD button is hidden and no reason line
            // is shown.
            if (!sim.TrialCdsOn) { Hide(cdButton); return ShowReason(0, null, force); }
            cdButton.SetAction(FranchiseWorldActionKind.TrialCd, i);
            var plan = sim.CdPlan(i);
            int discs = state.TrialCds;
            int maxDiscs = sim.TrialCdMax;
            // Seconds until the next CD, rounded up, or -1 while the stock is full. With
            // TrialCdEvery 120 and CdTimer 100.4 it is ceil(19.6) = 20.
            int nextSeconds = discs < maxDiscs
                ? (int)Math.Ceiling(sim.TrialCdEvery - state.CdTimer)
                : -1;
            // The button is locked either when no disc is in stock or when the sim's plan for this
            // market is None.
            bool noCd = discs < 1 || plan.Kind == FranchiseWorldCdKind.None;
            cdButton.Render(noCd ? FranchiseWorldButtonState.Locked : FranchiseWorldButtonState.Ready, Loc.Get("franchiseworld.country.cd.label"), discs > 0 ? discSprite : discGreySprite);
            // With no CD left the disc shows greyed out.
            cdButton.SetIconTint(discs > 0 ? Color.white : discEmptyTint);
            // Reason kinds: 2 when no disc is left (checked first), 3 when the plan says the
            // market is full, 4 for any other blocked plan, and 0 when the button is usable.
            bool back = noCd ? ShowReason(discs < 1 ? 2 : plan.Reason == FranchiseWorldBlockReason.MarketFull ? 3 : 4, discs < 1 ? "franchiseworld.country.cd.lock.none" : plan.Reason == FranchiseWorldBlockReason.MarketFull ? "franchiseworld.country.cd.lock.full" : "franchiseworld.country.cd.lock.needs_cafe", force) : ShowReason(0, null, force);
            // The countdown seconds are part of the key, so while discs refill the tooltip is
            // rebuilt once per whole second rather than every frame.
            int cdKey = ((discs * 31 + maxDiscs) * 7 + (int)plan.Kind + plan.Count * 101 + nextSeconds * 1009 + i * 15485863);
            if (cdKey == lastCdKey && !force) { return back; }
            lastCdKey = cdKey;
            // The countdown line is added only while the stock is below the maximum.
            string next = nextSeconds >= 0 ? "\n" + Loc.Format("franchiseworld.country.cd.lock.next", FranchiseWorldText.MinutesSeconds(nextSeconds)) : string.Empty;
            string title = Loc.Get("franchiseworld.country.cd.title");
            if (discs < 1)
            {
                cdButton.SetTooltip(title, Loc.Get("franchiseworld.country.cd.lock.none") + next);
            }
            else if (plan.Kind == FranchiseWorldCdKind.None)
            {
                // A blocked plan gets its reason only, without the countdown line.
                cdButton.SetTooltip(title, Loc.Get(plan.Reason == FranchiseWorldBlockReason.MarketFull ? "franchiseworld.country.cd.lock.full" : "franchiseworld.country.cd.lock.needs_cafe"));
            }
            else
            {
                string body = plan.Kind == FranchiseWorldCdKind.Burst
                    ? Loc.Format("franchiseworld.country.cd.body.burst", FranchiseWorldText.Integer(plan.Count))
                    : Loc.Format("franchiseworld.country.cd.body.flip", FranchiseWorldText.Integer(plan.Count), FranchiseWorldText.ChainName(m.ChainIndex));
                cdButton.SetTooltip(title, Loc.Get("franchiseworld.country.cd.body.intro") + "\n" + body + "\n" + Loc.Format("franchiseworld.country.cd.body.stock", FranchiseWorldText.Integer(discs), FranchiseWorldText.Integer(maxDiscs)) + next);
            }
            return back;
        }

        // Reason line kind: 0 hidden, 1 locked main action, 2 no CD, 3 market full, 4 no cafe.
        // Whether any reason line is shown.
        private bool ShowReason(int kind, string key, bool force, string arg = null)
        {
            bool shown = kind != 0 && reasonRow != null;
            if (reasonRow != null && reasonRow.gameObject.activeSelf != shown) { reasonRow.gameObject.SetActive(shown); }
            if (shown && reasonText != null && (force || kind != reasonKey))
            {
                // Only kind 1 passes an argument; the others use the plain localized string.
                reasonText.text = arg != null ? Loc.Format(key, arg) : Loc.Get(key);
            }
            reasonKey = kind;
            return shown;
        }

        /// <summary>
        /// Places the tiles for the barriers this market has, in BarrierOrder, into consecutive
        /// slots laid out two per row. Unused tiles are hidden, and the number of rows is returned.
        /// When the caller passes false (market locked or not entered) the loop does not run, so
        /// every tile is hidden and 0 rows come back.
        /// </summary>
        private int RenderBarriers(FranchiseWorldPanelSource source, FranchiseWorldSim sim, FranchiseWorldState state, int i, FranchiseWorldMarketDefinition m, bool unlocked, bool force)
        {
            int used = 0;
            // Order: Language, Phone lines, Import duty, Power cuts; used tiles packed
            // left to right in rows of two, no empty holes.
            for (int o = 0; o < BarrierOrder.Length && unlocked; o++)
            {
                FranchiseWorldBarrier kind = BarrierOrder[o];
                // Barriers the market lacks are skipped without using a slot; once every tile is
                // used, further barriers are dropped.
                if (!m.Has(kind) || used >= barrierTiles.Length) { continue; }
                var tile = barrierTiles[used];
                if (tile != null)
                {
                    if (!tile.gameObject.activeSelf) { tile.gameObject.SetActive(true); }
                    var rt = tile.transform as RectTransform;
                    // Slot 3 with the default layout lands at x = 20 + 1 × 508 = 528 and y = 40 +
                    // 1 × 182 = 222, which becomes anchored position (528, -222).
                    float x = barrierLeft + (used % 2) * barrierColumnStep;
                    float y = barriersTop + (used / 2) * barrierRowStep;
                    var target = new Vector2(x, -y);
                    if (rt != null && rt.anchoredPosition != target) { rt.anchoredPosition = target; }
                    RenderBarrier(source, sim, state, i, m, unlocked, kind, tile, used, force);
                }
                used++;
            }
            for (int c = used; c < barrierTiles.Length; c++)
            {
                if (barrierTiles[c] != null && barrierTiles[c].gameObject.activeSelf) { barrierTiles[c].gameObject.SetActive(false); }
            }
            // Rounds up to whole rows: 1 tile gives 1 row, 3 give 2, and 4 give 2.
            return (used + 1) / 2;
        }

        /// <summary>
        /// Draws one tile in two passes. The first works out whether the barrier is fixed, its
        /// level and pip maximum, and which purchase fixes it. That data drives the fix button and
        /// the arrival flash on every call. The labels, tooltips and tile render that follow run
        /// only when the slot's key changed or on force.
        /// </summary>
        private void RenderBarrier(FranchiseWorldPanelSource source, FranchiseWorldSim sim, FranchiseWorldState state, int i, FranchiseWorldMarketDefinition m, bool unlocked, FranchiseWorldBarrier barrier, FranchiseWorldBarrierTileView tile, int slot, bool force)
        {
            int region = m.RegionIndex;
            bool director = state.Director[region];
            var st = state.Markets[i];
            bool fixedNow;
            int max = 0;
            int level = 0;
            FranchiseWorldActionKind action;
            int target;
            switch (barrier)
            {
                case FranchiseWorldBarrier.Language:
                    fixedNow = sim.LanguageOk(i);
                    // For Language the level is the whole part of the market's Taken value; max
                    // stays 0, so no pips tooltip is set.
                    level = (int)Math.Floor(st.Taken);
                    action = FranchiseWorldActionKind.Language;
                    target = m.LanguageIndex;
                    break;
                case FranchiseWorldBarrier.ImportDuty:
                    level = state.Depot[region];
                    // The Import Duty level is per region (its depot) and counts as fixed at 3.
                    // Phone Lines below is per market and is fixed at 3 as well.
                    fixedNow = level >= 3;
                    max = 3;
                    action = FranchiseWorldActionKind.Depot;
                    target = region;
                    break;
                case FranchiseWorldBarrier.PhoneLines:
                    fixedNow = st.PhoneLevel >= 3;
                    max = 3;
                    level = st.PhoneLevel;
                    action = FranchiseWorldActionKind.PhoneLines;
                    target = i;
                    break;
                default:
                    // Power Cuts has no levels: fixed depends only on the generators flag, and
                    // level stays 0.
                    fixedNow = st.Generators;
                    action = FranchiseWorldActionKind.Generators;
                    target = i;
                    break;
            }
            var button = tile.FixButton;
            FranchiseWorldButtonState bstate = FranchiseWorldButtonState.Hidden;
            if (button != null)
            {
                button.SetAction(action, target);
                // The fix button shows a price only while the barrier is still open; a fixed one
                // is hidden. When the check has no price, PriceOf supplies the sim's price.
                if (!fixedNow && unlocked)
                {
                    var check = source.Check(action, target);
                    bstate = StateOf(check);
                    button.RenderPrice(bstate, check.HasPrice ? check.Price : PriceOf(sim, action, target), FixName(barrier, st.PhoneLevel));
                }
                else
                {
                    button.Render(FranchiseWorldButtonState.Hidden, null);
                }
            }
            if (slot < slotState.Length)
            {
                // A barrier that goes away shows what arrived: 64 steps, state in the low bit.
                int stateNow = ((i * 8 + (int)barrier % 8) * 64 + (barrier == FranchiseWorldBarrier.Language ? 0 : Math.Min(63, level))) * 2 + (fixedNow ? 1 : 0);
                if (ReferenceEquals(slotSim[slot], sim) && slotState[slot] != stateNow && slotState[slot] / 128 == stateNow / 128 && stateNow > slotState[slot]) { tile.Flash(); }
                slotSim[slot] = sim;
                slotState[slot] = stateNow;
            }
            // Change key for the text pass: market, barrier, level, fixed, director, unlocked and
            // the button state. Language also folds in the rival count, because the tile's cap
            // figure depends on it.
            int key = ((((i * 8 + (int)barrier % 8) * 64 + level) * 2 + (fixedNow ? 1 : 0)) * 2 + (director ? 1 : 0)) * 2 + (unlocked ? 1 : 0);
            key = key * 8 + (int)bstate;
            if (barrier == FranchiseWorldBarrier.Language) { key = key * 31 + sim.Rival(i); }
            if (!force && slot < barrierKeys.Length && barrierKeys[slot] == key) { return; }
            if (slot < barrierKeys.Length) { barrierKeys[slot] = key; }

            // Items: name, icon, one-line effect (chip icon + value), active pips.
            string fixLabel;
            string closedFact;
            Sprite icon, effectIcon;
            string limitTip;
            switch (barrier)
            {
                case FranchiseWorldBarrier.Language:
                    fixLabel = Loc.Format("franchiseworld.barrier.fix.language_manual", FranchiseWorldText.LanguageName(m.LanguageIndex));
                    // An open Language barrier shows how many cafes can open, which is the
                    // language cap plus the current level.
                    closedFact = fixedNow ? Loc.Get("franchiseworld.country.barrier.row.max_all") : Loc.Format("franchiseworld.country.barrier.row.max", FranchiseWorldText.Integer(sim.LanguageCap(i) + level));
                    icon = Icon(1);
                    effectIcon = Effect(1);
                    limitTip = "franchiseworld.barrier.limit_line.cap";
                    break;
                case FranchiseWorldBarrier.ImportDuty:
                    fixLabel = Loc.Get("franchiseworld.barrier.fix.depot");
                    closedFact = Loc.Format("franchiseworld.country.barrier.row.earn", FranchiseWorldText.Factor(FranchiseWorldTunables.DepotEarn[Math.Min(3, level)]));
                    icon = Icon(2);
                    effectIcon = Effect(2);
                    limitTip = "franchiseworld.barrier.limit_line.coin";
                    break;
                case FranchiseWorldBarrier.PhoneLines:
                    // Names the next phone step to buy; the index is capped at 2, so a fully
                    // upgraded line still names the last step.
                    fixLabel = Loc.Get(PhoneStepKeys[Math.Min(2, st.PhoneLevel)]);
                    closedFact = Loc.Format("franchiseworld.country.barrier.row.spread", FranchiseWorldText.Factor(FranchiseWorldTunables.PhoneSpeed[Math.Min(3, st.PhoneLevel)]));
                    icon = Icon(0);
                    effectIcon = Effect(0);
                    limitTip = "franchiseworld.barrier.limit_line.spd";
                    break;
                default:
                    fixLabel = Loc.Get("franchiseworld.barrier.fix.generators");
                    // Generators are treated as a 0.6 earning factor while missing and 1 once
                    // bought; the tooltips below use the same two values.
                    closedFact = Loc.Format("franchiseworld.country.barrier.row.earn", FranchiseWorldText.Factor(fixedNow ? 1d : 0.6));
                    icon = Icon(3);
                    effectIcon = Effect(2);
                    limitTip = "franchiseworld.barrier.limit_line.coin";
                    break;
            }
            // The region's Director shows on Phone Lines and Power Cuts while they are not fixed.
            bool demanding = (barrier == FranchiseWorldBarrier.PhoneLines || barrier == FranchiseWorldBarrier.PowerCuts) && director && !fixedNow;
            // Pips show the level for Phone Lines and Import Duty; Power Cuts always has level 0,
            // and Language is forced to 0.
            int pips = (barrier == FranchiseWorldBarrier.Language ? 0 : level);
            // Each Director shows the region's own customer frame, bust crop.
            Sprite manager = demanding && region < directorPortraits.Length ? FranchiseWorldBust.Of(directorPortraits[region]) : null;
            // Passes level 2 to FixName so a fixed Phone Lines barrier credits the last phone
            // step.
            string resolver = fixedNow ? Loc.Format("franchiseworld.country.barrier.fixed_by", FixName(barrier, 2)) : null;
            tile.Render(barrier, icon, FranchiseWorldText.BarrierName(barrier), effectIcon, closedFact, max, pips, fixedNow, demanding, manager, resolver);

            // One tooltip over the names, effect and pips; tooltips on the buttons when a
            // purchase is visible.
            string body = BarrierBody(sim, state, i, m, barrier, director);
            tile.SetTooltip(FranchiseWorldText.BarrierName(barrier), body + "\n" + Loc.Get(limitTip));
            string nowText;
            string afterText;
            switch (barrier)
            {
                case FranchiseWorldBarrier.ImportDuty:
                    nowText = FranchiseWorldText.EarnValue(FranchiseWorldTunables.DepotEarn[Math.Min(3, level)]);
                    afterText = FranchiseWorldText.EarnValue(FranchiseWorldTunables.DepotEarn[Math.Min(3, level + 1)]);
                    break;
                case FranchiseWorldBarrier.Language:
                    nowText = Loc.Format("franchiseworld.tip.value.room", FranchiseWorldText.Integer(sim.CapSeats(i)));
                    // The after value for Language comes from the source's preview of the language
                    // purchase; once the barrier is fixed it just repeats the current seats.
                    afterText = Loc.Format("franchiseworld.tip.value.room", FranchiseWorldText.Integer(fixedNow ? sim.CapSeats(i) : source.Preview(FranchiseWorldActionKind.Language, m.LanguageIndex).CapSeats(i)));
                    break;
                default:
                    if (barrier == FranchiseWorldBarrier.PhoneLines)
                    {
                        nowText = FranchiseWorldText.SpreadValue(FranchiseWorldTunables.PhoneSpeed[Math.Min(3, level)]);
                        // Level + 1 is capped at 3, so at the top level the now and after values
                        // are the same.
                        afterText = FranchiseWorldText.SpreadValue(FranchiseWorldTunables.PhoneSpeed[Math.Min(3, level + 1)]);
                    }
                    else
                    {
                        nowText = FranchiseWorldText.EarnValue(fixedNow ? 1d : 0.6);
                        afterText = FranchiseWorldText.EarnValue(1);
                    }
                    break;
            }
            // Only barriers with a pip maximum (Phone Lines and Import Duty) get the pips tooltip;
            // the third line differs between the two.
            if (max > 0) { tile.SetPipsTooltip(FranchiseWorldText.PipsTitle(FranchiseWorldText.BarrierName(barrier), level, max), FranchiseWorldText.PipsBody(nowText, afterText, !fixedNow) + "\n" + Loc.Get(barrier == FranchiseWorldBarrier.PhoneLines ? "franchiseworld.barrier.l.tooltip.line2" : "franchiseworld.tip.pips.depot_levels")); }
            if (button != null && !fixedNow && unlocked)
            {
                // A locked fix button explains the research it needs; any other state shows the
                // barrier body followed by the now and after values.
                button.SetTooltip(fixLabel, bstate == FranchiseWorldButtonState.Locked ? Loc.Format("franchiseworld.lock.research", FranchiseWorldText.ResearchName(m.RegionIndex)) : body + "\n" + FranchiseWorldText.NowAfter(nowText, afterText));
            }
        }

        /// <summary>
        /// Short name of what fixes a barrier. For Phone Lines the level is clamped into the step
        /// table, so any value, negative or too high, picks a valid step.
        /// </summary>
        private static string FixName(FranchiseWorldBarrier barrier, int phoneLevel)
        {
            if (barrier == FranchiseWorldBarrier.Language) { return Loc.Get("franchiseworld.barrier.fix.manual"); }
            if (barrier == FranchiseWorldBarrier.ImportDuty) { return Loc.Get("franchiseworld.barrier.fix.depot"); }
            if (barrier == FranchiseWorldBarrier.PhoneLines) { return Loc.Get(PhoneStepKeys[Math.Max(0, Math.Min(PhoneStepKeys.Length - 1, phoneLevel))]); }
            return Loc.Get("franchiseworld.barrier.fix.generators");
        }

        /// <summary>
        /// Builds the explanatory body for a barrier tile. Language reports how many markets share
        /// the language (1 when the market has no language index). Import Duty counts the markets
        /// of the region that have the duty. Phone Lines and Power Cuts add a line about the
        /// region's Director when one is present.
        /// </summary>
        private static string BarrierBody(FranchiseWorldSim sim, FranchiseWorldState state, int i, FranchiseWorldMarketDefinition m, FranchiseWorldBarrier barrier, bool director)
        {
            int region = m.RegionIndex;
            var st = state.Markets[i];
            string body;
            switch (barrier)
            {
                case FranchiseWorldBarrier.Language:
                    int shared = m.LanguageIndex >= 0 ? FranchiseWorldCatalog.Languages[m.LanguageIndex].Markets.Count : 1;
                    return Loc.Format("franchiseworld.barrier.g.tooltip.line1", FranchiseWorldText.Integer(sim.LanguageCap(i)), FranchiseWorldText.Integer(m.Quota)) + "\n" + Loc.Format(shared > 1 ? "franchiseworld.barrier.g.tooltip.helps.other" : "franchiseworld.barrier.g.tooltip.helps.one", FranchiseWorldText.Integer(shared));
                case FranchiseWorldBarrier.ImportDuty:
                    int depot = state.Depot[region];
                    int chained = 0;
                    var regionMarkets = FranchiseWorldCatalog.Regions[region].Markets;
                    for (int k = 0; k < regionMarkets.Count; k++) { if (FranchiseWorldCatalog.Markets[regionMarkets[k]].HasImportDuty) { chained++; } }
                    string dutyBody = Loc.Format("franchiseworld.barrier.i.tooltip.line1", FranchiseWorldText.Factor(FranchiseWorldTunables.DepotEarn[Math.Min(3, depot)]));
                    if (sim.IsFarSlow(i)) { dutyBody += "\n" + Loc.Get("franchiseworld.barrier.i.tooltip.far"); }
                    return dutyBody + "\n" + Loc.Format("franchiseworld.barrier.i.tooltip.levels", FranchiseWorldText.Integer(chained), FranchiseWorldText.RegionName(region));
                case FranchiseWorldBarrier.PhoneLines:
                    body = Loc.Format("franchiseworld.barrier.l.tooltip.line1", FranchiseWorldText.Factor(FranchiseWorldTunables.PhoneSpeed[Math.Min(3, st.PhoneLevel)])) + "\n" + Loc.Get("franchiseworld.barrier.l.tooltip.line2");
                    return director ? body + "\n" + Loc.Format("franchiseworld.barrier.l.tooltip.director", FranchiseWorldText.DirectorName(region)) : body;
                default:
                    body = Loc.Get("franchiseworld.barrier.p.tooltip.line1");
                    return director ? body + "\n" + Loc.Format("franchiseworld.barrier.p.tooltip.director", FranchiseWorldText.DirectorName(region)) : body;
            }
        }

        /// <summary>
        /// Decides both the order in which barriers fill the tile slots and the order they appear
        /// on the card.
        /// </summary>
        private static readonly FranchiseWorldBarrier[] BarrierOrder = { FranchiseWorldBarrier.Language, FranchiseWorldBarrier.PhoneLines, FranchiseWorldBarrier.ImportDuty, FranchiseWorldBarrier.PowerCuts };
        /// <summary>
        /// One key per phone step, indexed by the current phone level (0 to 2); RenderBarrier and
        /// FixName both clamp into it.
        /// </summary>
        private static readonly string[] PhoneStepKeys = { "franchiseworld.barrier.step.modem_pool", "franchiseworld.barrier.step.isdn", "franchiseworld.barrier.step.adsl" };

        /// <summary>
        /// The tile is shown for any market with a chain, but the caller's flag (chain, unlocked
        /// and entered) decides whether the buy-out can show. The tile's text and tooltips are
        /// rebuilt only when the packed key changes or on force.
        /// </summary>
        private void RenderRival(FranchiseWorldPanelSource source, FranchiseWorldSim sim, int i, FranchiseWorldMarketDefinition m, bool unlocked, int rival, bool force)
        {
            if (rivalTile == null) { return; }
            bool hasChain = m.ChainIndex >= 0;
            if (rivalTile.gameObject.activeSelf != hasChain) { rivalTile.gameObject.SetActive(hasChain); }
            if (!hasChain) { return; }
            bool gone = !sim.RivalActive(i);
            bool growing = sim.RivalGrowing(i);
            bool squeezed = sim.Squeezing(i);
            int unit = m.UnitIndex;
            bool present = unit >= 0 && sim.UnitPresent(unit);
            var buyButton = rivalTile.BuyOutButton;
            FranchiseWorldButtonState bstate = FranchiseWorldButtonState.Hidden;
            if (buyButton != null)
            {
                // The buy-out is hidden once the rival is gone, while the card flag is false, or
                // when the market has no unit.
                if (gone || !unlocked || unit < 0)
                {
                    buyButton.Render(FranchiseWorldButtonState.Hidden, null);
                }
                else
                {
                    buyButton.SetAction(FranchiseWorldActionKind.BuyOut, unit);
                    var check = source.Check(FranchiseWorldActionKind.BuyOut, unit);
                    // A unit that is not present locks the button whatever the check says, and its
                    // tooltip then explains why.
                    bstate = present ? StateOf(check) : FranchiseWorldButtonState.Locked;
                    buyButton.RenderPrice(bstate, check.HasPrice ? check.Price : sim.PriceBuyOut(unit));
                }
            }
            int tileSeats = unit >= 0 ? sim.UnitSeats(unit) : 0;
            // Packs the market, rival count, the gone, growing, squeezed and flag bits, the button
            // state, the unit's seats and whether any rivals are alive into one key.
            int key = (((((i * 1024 + rival) * 2 + (gone ? 1 : 0)) * 2 + (growing ? 1 : 0)) * 2 + (squeezed ? 1 : 0)) * 2 + (unlocked ? 1 : 0));
            key = key * 8 + (int)bstate;
            key = key * 4099 + tileSeats + (sim.RivalsAlive ? 2048 : 0);
            if (!force && key == rivalKey) { return; }
            rivalKey = key;
            // Tooltip: what the tile says is on this market and what the buy-out costs.
            var chain = FranchiseWorldCatalog.Chains[m.ChainIndex];
            string chainName = FranchiseWorldText.ChainName(m.ChainIndex);
            // The trend value is 1 while the rival grows, -1 while it is squeezed, and 0
            // otherwise; the closing caption depends on whether the market was bought out.
            rivalTile.Render(chain.Color, chainName, gone, Loc.Format(growing ? "franchiseworld.country.rival.holds_growing" : squeezed ? "franchiseworld.country.rival.holds_shrinking" : "franchiseworld.country.rival.holds_chip", FranchiseWorldText.Integer(rival)), growing ? 1 : (squeezed ? -1 : 0), Loc.Get(sim.State.Markets[i].BoughtOut ? "franchiseworld.country.rival.bought_out" : "franchiseworld.country.rival.squeezed_out"));
            string body;
            if (gone) { body = Loc.Format("franchiseworld.country.rival.gone", chainName); }
            else
            {
                body = Loc.Format("franchiseworld.country.rival.holds", chainName, FranchiseWorldText.Integer(rival), FranchiseWorldText.Integer(m.Quota));
                // The grow-or-squeeze line appears only while rivals are still alive in the sim.
                if (sim.RivalsAlive) { body += "\n" + Loc.Get(squeezed ? "franchiseworld.country.rival.squeeze" : "franchiseworld.country.rival.grows"); }
                body += "\n" + Loc.Format("franchiseworld.country.rival.buyout", chainName, FranchiseWorldText.RegionName(m.RegionIndex));
            }
            rivalTile.SetTooltip(chainName, body);
            if (buyButton != null && bstate != FranchiseWorldButtonState.Hidden)
            {
                string label = FranchiseWorldText.UnitName(unit);
                if (!present)
                {
                    buyButton.SetTooltip(Loc.Format("franchiseworld.country.rival.buyout_lock.title", label), Loc.Get("franchiseworld.country.rival.buyout_lock.why"));
                }
                else
                {
                    var group = FranchiseWorldCatalog.Units[unit].Markets;
                    int groupCount = group.Count;
                    int groupCafes = 0;
                    // Counts your cafes across every market of the unit. With 12 cafes there and 8
                    // tile seats, the tooltip shows 12 now and 20 after.
                    for (int k = 0; k < groupCount; k++) { groupCafes += sim.Own(group[k]); }
                    buyButton.SetTooltip(Loc.Format("franchiseworld.country.rival.buyout_btn.title", label), Loc.Format(groupCount > 1 ? "franchiseworld.country.rival.buyout_btn.body.other" : "franchiseworld.country.rival.buyout_btn.body.one", FranchiseWorldText.Integer(tileSeats), FranchiseWorldText.Integer(groupCount)) + "\n" + FranchiseWorldText.NowAfter(Loc.Format("franchiseworld.tip.value.cafes", FranchiseWorldText.Integer(groupCafes)), Loc.Format("franchiseworld.tip.value.cafes", FranchiseWorldText.Integer(groupCafes + tileSeats))));
                }
            }
        }

        /// <summary>
        /// Turns the visibility flags into group boxes stacked down the page. It caches a shape key
        /// built from every argument, so it does nothing until one of them changes.
        /// </summary>
        private void Layout(bool unlocked, bool entered, bool reason, int barrierRows, bool hasRival, bool complete, bool next)
        {
            // Relayout only when the card's shape changes.
            int shape = ((((((barrierRows * 2 + (hasRival ? 1 : 0)) * 2 + (reason ? 1 : 0)) * 2 + (entered ? 1 : 0)) * 2 + (unlocked ? 1 : 0)) * 2 + (complete ? 1 : 0)) * 2 + (next ? 1 : 0));
            if (shape == layoutKey) { return; }
            layoutKey = shape;
            // The chat group's and frame's heights as authored are captured once; -1 means they
            // have not been read yet. Later stacking changes the sizes, so reading them again
            // would compound.
            if (chatGroup != null && chatGroupHeight < 0f)
            {
                chatGroupHeight = chatGroup.sizeDelta.y;
                chatFrameHeight = chatFrame != null ? chatFrame.sizeDelta.y : 0f;
            }
            SetActive(marketGroup != null ? marketGroup.gameObject : null, unlocked);
            SetActive(marketRows, entered);
            SetActive(actionsRoot != null ? actionsRoot.gameObject : null, unlocked);
            bool barriersShown = unlocked && entered && barrierRows > 0;
            SetActive(barriersGroup != null ? barriersGroup.gameObject : null, barriersShown);
            SetActive(rivalGroup != null ? rivalGroup.gameObject : null, hasRival);
            SetActive(chatGroup != null ? chatGroup.gameObject : null, unlocked && entered);
            SetActive(nextText != null ? nextText.gameObject : null, next);
            // A locked region shows only the lock row and the "Next:" line; otherwise the
            // group boxes stack by their own height.
            if (!unlocked)
            {
                PlaceTop(lockRow != null ? lockRow.transform as RectTransform : null, marketTop);
                PlaceTop(nextText != null ? nextText.rectTransform : null, marketTop + reasonHeight);
                return;
            }
            float removed = 0f;
            if (speedTooltip != null && marketRows != null)
            {
                // On a complete market the Spread row hides and its height goes back to the
                // group: the rows below it move up.
                var speedRow = speedTooltip.transform as RectTransform;
                var rowsRect = marketRows.transform as RectTransform;
                // NaN means the rows' base y has not been captured yet; capturing it once lets
                // every call restore the same position.
                if (float.IsNaN(rowsBaseY)) { rowsBaseY = rowsRect.anchoredPosition.y; }
                SetActive(speedRow.gameObject, !complete);
                // The height given back to the group equals the Spread row's height, and only on a
                // complete market.
                removed = complete ? speedRow.sizeDelta.y : 0f;
                if (rowBaseYs == null)
                {
                    rowBaseYs = new float[rowsRect.childCount];
                    for (int c = 0; c < rowBaseYs.Length; c++) { rowBaseYs[c] = ((RectTransform)rowsRect.GetChild(c)).anchoredPosition.y; }
                    rowsBaseHeight = rowsRect.sizeDelta.y;
                }
                rowsRect.anchoredPosition = new Vector2(rowsRect.anchoredPosition.x, rowsBaseY);
                rowsRect.sizeDelta = new Vector2(rowsRect.sizeDelta.x, rowsBaseHeight - removed);
                for (int c = 0; c < rowBaseYs.Length && c < rowsRect.childCount; c++)
                {
                    var r = (RectTransform)rowsRect.GetChild(c);
                    // Positive anchored y moves upward, so adding the removed height lifts every
                    // row except the Spread row into the freed space.
                    if (r != speedRow) { r.anchoredPosition = new Vector2(r.anchoredPosition.x, rowBaseYs[c] + removed); }
                }
            }
            // Stacks with the normal gap first. If the result runs past pageHeight on an entered
            // card and the compact gap is smaller, it stacks again with the compact gap; the
            // second result is used whatever its height.
            if (Stack(entered, reason, next, barriersShown, barrierRows, hasRival, removed, chatGap) > pageHeight && entered && compactGap < chatGap)
            {
                Stack(entered, reason, next, barriersShown, barrierRows, hasRival, removed, compactGap);
            }
        }

        // Stacks the group boxes with the given gap between them; returns where the stack ended.
        private float Stack(bool entered, bool reason, bool next, bool showBarriers, int barrierRows, bool hasRival, float spreadHeight, float gap)
        {
            float top = marketTop;
            float marketHeight = entered ? marketHeightFull - spreadHeight : marketHeightCompact;
            PlaceTop(marketGroup, top, marketHeight);
            top += marketHeight + actionGap;
            PlaceTop(actionsRoot, top);
            top += actionHeight;
            // The reason and "Next:" lines sit 8 units below the running top, inside their
            // reserved height.
            if (reason) { PlaceTop(reasonRow, top + 8f); top += reasonHeight; }
            if (next) { PlaceTop(nextText != null ? nextText.rectTransform : null, top + 8f); top += nextHeight; }
            if (showBarriers)
            {
                top += gap;
                // Tile heights plus the space between rows: two rows with defaults give 40 + 340 +
                // 12 + 16 = 408.
                float barriersHeight = barriersTop + barrierRows * barrierTileHeight + (barrierRows - 1) * (barrierRowStep - barrierTileHeight) + groupBottomPad;
                PlaceTop(barriersGroup, top, barriersHeight);
                top += barriersHeight;
            }
            if (hasRival)
            {
                top += gap;
                PlaceTop(rivalGroup, top, rivalStep);
                top += rivalStep;
            }
            if (entered && chatGroup != null)
            {
                top += gap;
                // The chatter box fills what is left of the page but keeps at least the
                // smallest number of chat lines.
                float head = chatGroupHeight - chatFrameHeight;
                float fixedLines = chatFrameHeight - chatLines.x * chatLineHeight;
                // The chat fills the page down to pageHeight but never drops below the height that
                // holds chatLines.y lines. With an authored group height of 300 and 338 units
                // left, 338 wins.
                float wanted = Mathf.Max(head + fixedLines + chatLines.y * chatLineHeight, pageHeight - top);
                PlaceTop(chatGroup, top, wanted);
                // The chat's frame follows the group; the chat shows as many lines as fit.
                if (chatFrame != null) { chatFrame.sizeDelta = new Vector2(chatFrame.sizeDelta.x, wanted - head); }
                // Lines that fit in the frame after its fixed part: with a group of 300, wanted
                // 338 and the default five-line layout, (338 − 300 + 230) / 46 rounds down to 5.
                // The 0.001 keeps an exact fit from rounding down a line.
                if (chat != null) { chat.SetMaxLines(Mathf.FloorToInt((wanted - head - fixedLines) / chatLineHeight + 0.001f)); }
                top += wanted;
            }
            return top;
        }

        /// <summary>
        /// NaN until Layout first reads the rows' anchored y.
        /// </summary>
        private float rowsBaseY = float.NaN;
        private int nextKey = int.MinValue;

        // The "Next:" line in a locked region (do the research), or on a market not entered
        // yet while no reason line shows (plant the flagship / enter the market).
        private bool RenderNext(int i, FranchiseWorldMarketDefinition m, bool unlocked, bool entered, bool reason, bool force)
        {
            int kind = !unlocked ? 1 : (!entered && !reason ? 2 : 0);
            if (nextText != null && kind != 0)
            {
                int key = kind * 1024 + i;
                if (force || key != nextKey)
                {
                    nextKey = key;
                    string city = m.HasFlagship ? FranchiseWorldText.FlagshipName(i) : FranchiseWorldText.MarketName(i);
                    nextText.text = kind == 1 ? Loc.Format("franchiseworld.country.next.locked", city) : Loc.Format(m.HasFlagship ? "franchiseworld.country.next.plant" : "franchiseworld.country.next.enter", city);
                }
            }
            // Returns false when there is no label, so Layout reserves no space for it.
            return kind != 0 && nextText != null;
        }

        /// <summary>
        /// Places a rect with its top edge a given distance below its parent's top. y is negated
        /// because anchored y grows upward; the height is changed only when a positive one is
        /// passed.
        /// </summary>
        private static void PlaceTop(RectTransform rect, float top, float height = -1f)
        {
            if (rect == null) { return; }
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -top);
            if (height > 0f) { rect.sizeDelta = new Vector2(rect.sizeDelta.x, height); }
        }

        /// <summary>
        /// Fills the four legend items (yours, language-locked, rival, free) and packs the visible
        /// ones left to right. Nothing is drawn when fewer than four items or labels are assigned.
        /// </summary>
        private void RenderLegend(FranchiseWorldMarketDefinition m, int own, int q, int capSeats, int rival, bool rivalActive, bool languageLocked, bool force)
        {
            // Legend (P3.16): four gaplessly packed items: your cafes, Locked by language,
            // the rival (chain swatch), Free market. What is shown is counted in cafes.
            if (legendItems.Length < 4 || legendTexts.Length < 4) { return; }
            // Seats blocked by the language are the quota minus the larger of the cap and your
            // cafes. With quota 180, 61 cafes, cap 100 and 30 rival cafes, 80 are locked and 180 −
            // 61 − 30 − 80 = 9 are free; both values are floored at 0.
            int locked = languageLocked ? Math.Max(0, q - Math.Max(capSeats, own)) : 0;
            int rivalShown = rivalActive ? rival : 0;
            int free = Math.Max(0, q - own - rivalShown - locked);
            int key = ((own * 1031 + locked) * 1031 + rivalShown) * 31 + (rivalActive ? m.ChainIndex + 1 : 0) + (languageLocked ? 16 : 0);
            if (!force && key == legendKey) { return; }
            legendKey = key;
            SetLegend(0, true, Loc.Format("franchiseworld.country.legend.yours", FranchiseWorldText.Integer(own)));
            SetLegend(1, languageLocked, languageLocked ? Loc.Format("franchiseworld.country.legend.locked", FranchiseWorldText.Integer(locked)) : null);
            SetLegend(2, rivalActive, rivalActive ? Loc.Format("franchiseworld.country.legend.rival", FranchiseWorldText.ChainName(m.ChainIndex), FranchiseWorldText.Integer(rival)) : null);
            // The swatch takes the chain's colour only while the rival is active; otherwise it
            // keeps its last colour, but its item is hidden.
            if (rivalActive && legendRivalSwatch != null) { legendRivalSwatch.color = FranchiseWorldCatalog.Chains[m.ChainIndex].Color; }
            SetLegend(3, true, Loc.Format("franchiseworld.country.legend.free", FranchiseWorldText.Integer(free)));
            string cafesText = FranchiseWorldText.Integer(q);
            countTooltip?.SetTooltipContent(Loc.Format("franchiseworld.country.count.title", FranchiseWorldText.MarketName(lastMarket)), Loc.Format("franchiseworld.country.count.tooltip", FranchiseWorldText.Integer(own), cafesText));
            SetLegendTip(0, Loc.Get("franchiseworld.country.legend.yours.title"), Loc.Format("franchiseworld.country.legend.yours.tooltip", FranchiseWorldText.Integer(own), cafesText));
            SetLegendTip(1, Loc.Get("franchiseworld.country.legend.locked.title"), Loc.Format("franchiseworld.country.legend.locked.tooltip", FranchiseWorldText.Integer(locked), FranchiseWorldText.LanguageName(m.LanguageIndex)));
            SetLegendTip(2, rivalActive ? FranchiseWorldText.ChainName(m.ChainIndex) : string.Empty, rivalActive ? Loc.Format("franchiseworld.country.legend.rival.tooltip", FranchiseWorldText.Integer(rival), FranchiseWorldText.ChainName(m.ChainIndex)) : string.Empty);
            SetLegendTip(3, Loc.Get("franchiseworld.country.legend.free.title"), Loc.Format("franchiseworld.country.legend.free.tooltip", FranchiseWorldText.Integer(free)));
            // Packing starts from the first item's current x, so the legend's left edge stays
            // where it was placed.
            float x = legendItems[0].anchoredPosition.x;
            for (int c = 0; c < 4; c++)
            {
                if (legendItems[c] == null || !legendItems[c].gameObject.activeSelf) { continue; }
                // Each item is swatch + gap + label, sized to fit its own words and packed
                // gaplessly (P3.16).
                float step = legendSwatchStep + Mathf.Ceil(legendTexts[c].preferredWidth);
                legendItems[c].anchoredPosition = new Vector2(x, legendItems[c].anchoredPosition.y);
                legendItems[c].sizeDelta = new Vector2(step, legendItems[c].sizeDelta.y);
                x += step + legendGap;
            }
        }

        private void SetLegendTip(int k, string title, string body)
        {
            // Indices without an assigned tooltip are skipped, so the tooltip array may be shorter
            // than the items.
            if (k < legendTooltips.Length && legendTooltips[k] != null) { legendTooltips[k].SetTooltipContent(title, body); }
        }

        private void SetLegend(int k, bool show, string text)
        {
            SetActive(legendItems[k] != null ? legendItems[k].gameObject : null, show);
            if (show && legendTexts[k] != null) { legendTexts[k].text = text; }
        }

        /// <summary>
        /// A usable check means Ready, a check short only of money means CashShort, and any other
        /// failure means Locked.
        /// </summary>
        private static FranchiseWorldButtonState StateOf(FranchiseWorldActionCheck check)
        {
            if (check.CanDo) { return FranchiseWorldButtonState.Ready; }
            return check.OnlyMoneyMissing ? FranchiseWorldButtonState.CashShort : FranchiseWorldButtonState.Locked;
        }
        /// <summary>
        /// Fallback price when the action check has none. A Language target below 0, and any action
        /// not listed here, cost zero.
        /// </summary>
        private static BigDouble PriceOf(FranchiseWorldSim sim, FranchiseWorldActionKind kind, int target)
        {
            switch (kind)
            {
                case FranchiseWorldActionKind.PhoneLines: return sim.PricePhoneLines(target);
                case FranchiseWorldActionKind.Generators: return sim.PriceGenerators(target);
                case FranchiseWorldActionKind.Language: return target >= 0 ? sim.PriceLanguage(target) : BigDouble.Zero;
                case FranchiseWorldActionKind.Depot: return sim.PriceDepot(target);
                default: return BigDouble.Zero;
            }
        }

        /// <summary>
        /// Index order follows the barrierIcons field: 0 Phone Lines, 1 Language, 2 Import Duty, 3
        /// Power Cuts. An index past the array gives null.
        /// </summary>
        private Sprite Icon(int index)
        {
            return index < barrierIcons.Length ? barrierIcons[index] : null;
        }

        /// <summary>
        /// 0 slows the spread, 1 limits how many can open, 2 cuts earnings; an index past the array
        /// gives null.
        /// </summary>
        private Sprite Effect(int index)
        {
            return index < effectIcons.Length ? effectIcons[index] : null;
        }

        private static string Join(string list, string item)
        {
            // The first item is returned as it is; later ones are joined through the localized
            // join pattern.
            return list.Length != 0 ? Loc.Format("franchiseworld.country.speed.mod.join", list, item) : item;
        }

        private static void Hide(FranchiseWorldActionButtonView button)
        {
            // Hiding goes through the button's own Render with the Hidden state, not SetActive.
            if (button != null) { button.Render(FranchiseWorldButtonState.Hidden, null); }
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Toggles only when the state differs, so repeated calls from every Render cost
            // nothing once the state matches.
            if (target != null && target.activeSelf != active) { target.SetActive(active); }
        }

        [Header("Barriers and rival")]
        [SerializeField, Tooltip("The four barrier tiles (used in order: Language, Phone Lines, Import Duty, Power Cuts, as the market has them).")] private FranchiseWorldBarrierTileView[] barrierTiles = Array.Empty<FranchiseWorldBarrierTileView>();
        [SerializeField, Tooltip("Barrier icons: Phone Lines, Language, Import Duty, Power Cuts.")] private Sprite[] barrierIcons = new Sprite[4];
        /// <summary>
        /// Indexed by the market's region index.
        /// </summary>
        [SerializeField, Tooltip("The Directors' customer frames by region (Europe, Americas, Asia, Rest of World); the tiles show the bust crop.")] private Sprite[] directorPortraits = new Sprite[4];
        [SerializeField, Tooltip("Effect chip icons: slows the spread, limits how many can open, cuts what cafes earn.")] private Sprite[] effectIcons = new Sprite[3];
        [SerializeField, Tooltip("Chevron tint: a speed step you have.")] private Color chevronOnColor = new Color32(0, 58, 153, 255);
        [SerializeField, Tooltip("Chevron tint: the step the hovered purchase would add.")] private Color chevronGhostColor = new Color32(10, 122, 10, 255);
        [SerializeField, Tooltip("Chevron tint: a step you do not have.")] private Color chevronEmptyColor = new Color32(160, 160, 160, 255);
        [SerializeField, Tooltip("Tint of the Trial CD icon while no CD is left.")] private Color discEmptyTint = new Color32(128, 128, 128, 160);
        [Header("Legend (under the bar)")]
        [SerializeField, Tooltip("Legend items: yours, locked, rival, free (swatch + label each).")] private RectTransform[] legendItems = Array.Empty<RectTransform>();
        [SerializeField, Tooltip("Labels of the legend items, same order.")] private TMP_Text[] legendTexts = Array.Empty<TMP_Text>();
        [Header("Explanations (build-2)")]
        [SerializeField, Tooltip("Tooltips of the legend items, same order (what each one counts).")] private TooltipTriggerView[] legendTooltips = Array.Empty<TooltipTriggerView>();
        [SerializeField, Tooltip("Swatch width plus the gap before its label.")] private float legendSwatchStep = 34f;
        [SerializeField, Tooltip("Gap between two legend items.")] private float legendGap = 30f;

        [Header("Layout (canvas units from the page's top-left)")]
        [SerializeField, Tooltip("Top of the Market group.")] private float marketTop = 148f;
        [SerializeField, Tooltip("Gap between two group boxes (room for the caption on the line).")] private float chatGap = 36f;
        [SerializeField, Tooltip("Gap between the Market group and the action row.")] private float actionGap = 16f;
        [SerializeField, Tooltip("Height of the action row.")] private float actionHeight = 90f;
        [SerializeField, Tooltip("Height taken by the reason line under the action row.")] private float reasonHeight = 48f;
        [SerializeField, Tooltip("Top of the first barrier row inside the Barriers group.")] private float barriersTop = 40f;
        [SerializeField, Tooltip("Left edge of the barrier tiles inside the Barriers group.")] private float barrierLeft = 20f;
        [SerializeField, Tooltip("Height of one barrier tile.")] private float barrierTileHeight = 170f;
        [SerializeField, Tooltip("Distance between barrier rows.")] private float barrierRowStep = 182f;
        [SerializeField, Tooltip("Distance between the two barrier columns.")] private float barrierColumnStep = 508f;
        [SerializeField, Tooltip("Space under the last row inside a group box.")] private float groupBottomPad = 16f;
        [SerializeField, Tooltip("Height of the Rival group.")] private float rivalStep = 186f;
        /// <summary>
        /// Stack compares against this height to pick the gap, and the chat box grows to fill
        /// whatever it leaves.
        /// </summary>
        [SerializeField, Tooltip("Height of the page content (the Impact box fits into what is left of it).")] private float pageHeight = 1678f;
        [SerializeField, Tooltip("Height taken by the \"Next:\" line.")] private float nextHeight = 48f;
        /// <summary>
        /// Used only when the normal gap would push the stack past pageHeight on an entered card.
        /// </summary>
        [SerializeField, Tooltip("Gap between the groups when the fullest cards need the room for the Impact box (P3.18).")] private float compactGap = 24f;
        /// <summary>
        /// x is the line count the chat frame was built for, and y is the fewest lines the chat may
        /// shrink to.
        /// </summary>
        [SerializeField, Tooltip("Chat lines on a normal card and the least it may keep on the fullest cards.")] private Vector2Int chatLines = new Vector2Int(5, 4);
        [SerializeField, Tooltip("Height of one chat line (the chat box shrinks by this per line it gives up).")] private float chatLineHeight = 46f;
        /// <summary>
        /// Both are -1 until Layout first reads the authored sizes.
        /// </summary>
        private float chatGroupHeight = -1f;
        private float chatFrameHeight = -1f;

        /// <summary>
        /// -1 makes the first Render count as a selection change, so the header and every keyed
        /// text are built.
        /// </summary>
        private int lastMarket = -1;
        private int lastOwn = int.MinValue;
        private int lastSpeedKey = int.MinValue;
        private int lastCdKey = int.MinValue;
        private int lastBarKey = int.MinValue;
        private int layoutKey = int.MinValue;
        private int rivalKey = int.MinValue;
        private int spreadKey = int.MinValue;
        private int eveningKey = int.MinValue;
        private int legendKey = int.MinValue;
        private int reasonKey = int.MinValue;
        private int completeLabelMarket = -1;
        private int flashMarket = -1;
        private int flashFocus = -1;
        /// <summary>
        /// Per-slot sim and packed state from the last barrier render, compared on the next one to
        /// decide whether the tile flashes.
        /// </summary>
        private readonly FranchiseWorldSim[] slotSim = new FranchiseWorldSim[4];
        private readonly int[] slotState = { int.MinValue, int.MinValue, int.MinValue, int.MinValue };
        /// <summary>
        /// Per-slot change keys for the barrier text pass; ForgetText resets them to force a
        /// rewrite.
        /// </summary>
        private readonly int[] barrierKeys = { int.MinValue, int.MinValue, int.MinValue, int.MinValue };

    }
}
