/*
 * Draws the franchise album page: one caption per region, a badge and a postcard for each flagship
 * market, and one stamp per market whose ink fills with the market's share of its quota. Bind
 * takes the owning panel, maps postcard and badge slots to flagship markets in catalogue order and
 * resets every change key. Render then reads the panel's source and sim, recomputes a small
 * integer key per element and, unless full is set, redraws only the elements whose key moved.
 * Stamp textures and land extents are built lazily on the first Render and destroyed with the
 * view. Clicks on stamps, badges and postcards go back to the panel to select a market, open the
 * Country tab or read a postcard.
 */
using System;
using TMPro;
using UnityEngine;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// The album page (L03.7, the contract L03.6 was built after): four region captions,
    /// one stamp per market in the real land shapes (grey before the region opens, inked
    /// as the market fills), flagship badges, and the postcards of the flagship cities.
    /// Everything is rebound from the catalogue when the catalogue regrows.
    /// </summary>
    public sealed class FranchiseWorldAlbumPageView : MonoBehaviour, IFranchiseWorldPage
    {
        /// <summary>
        /// Badge levels passed to the badge view: locked, ready to plant, and BadgeOwn plus 0 to 4
        /// for how far a planted market has filled its quota.
        /// </summary>
        private const int BadgeLocked = 0;
        private const int BadgePlant = 1;
        private const int BadgeOwn = 2;

        [SerializeField, Tooltip("Postcards of the flagship cities, in catalog order of their markets.")] private FranchiseWorldPostcardView[] postcards = Array.Empty<FranchiseWorldPostcardView>();
        [SerializeField, Tooltip("Flagship badges, in catalog order of their markets.")] private FranchiseWorldFlagshipBadgeView[] badges = Array.Empty<FranchiseWorldFlagshipBadgeView>();
        [SerializeField, Tooltip("One stamp per market, indexed by market.")] private FranchiseWorldStampView[] stamps = Array.Empty<FranchiseWorldStampView>();
        [SerializeField, Tooltip("Region captions of the album (Europe, Americas, Asia, Rest of World).")] private TMP_Text[] regionCaptions = Array.Empty<TMP_Text>();
        [SerializeField, Tooltip("Padlocks in the region captions, shown while the region is locked.")] private GameObject[] regionLocks = Array.Empty<GameObject>();
        [SerializeField, Tooltip("Tooltips of the region captions, same order (build-2).")] private TooltipTriggerView[] regionCaptionTooltips = Array.Empty<TooltipTriggerView>();
        [SerializeField, Tooltip("Caption colour of an open region.")] private Color captionColor = Color.black;
        [SerializeField, Tooltip("Caption colour of a locked region.")] private Color lockedCaptionColor = new Color32(144, 144, 144, 255);

        /// <summary>
        /// Set by Bind; Render and the click handlers do nothing while it or its source is missing.
        /// </summary>
        private FranchiseWorldPanelView panel;
        private Texture2D[] greyTextures;
        private Texture2D[] inkTextures;
        // Per market: the first land row from the bottom and the rows the land spans —
        // the ink fills up by rows, ALB05.1's vocabulary
        private int[] landBottom;
        private int[] landRows;
        /// <summary>
        /// Market shown by each postcard and badge slot, or -1 for a slot with no flagship market;
        /// the matching key arrays hold what each slot was last drawn with.
        /// </summary>
        private int[] postcardMarkets;
        private int[] postcardKeys;
        private int[] badgeMarkets;
        private int[] badgeKeys;
        /// <summary>
        /// One caption key for each of four regions; Render loops over exactly four.
        /// </summary>
        private readonly int[] captionKeys = new[] { -1, -1, -1, -1 };
        /// <summary>
        /// stampKeys holds each stamp's full draw key; stampTextKeys holds the own count its text
        /// was last drawn for, -1 for a closed region and int.MinValue after ForgetText.
        /// </summary>
        private int[] stampKeys;
        private int[] stampTextKeys;
        /// <summary>
        /// Sim of the previous Render; a growth flash only plays while the same sim object keeps
        /// rendering.
        /// </summary>
        private FranchiseWorldSim growthSim;

        public void Bind(FranchiseWorldPanelView owner)
        {
            panel = owner;
            int count = FranchiseWorldCatalog.Markets.Count;
            stampKeys = new int[count];
            stampTextKeys = new int[count];
            postcardMarkets = new int[postcards.Length];
            postcardKeys = new int[postcards.Length];
            // Flagship markets fill the postcard slots in catalogue order; if there are more
            // flagships than slots, the extras get no card.
            int card = 0;
            for (int market = 0; market < count && card < postcards.Length; market++)
            {
                if (!FranchiseWorldCatalog.Markets[market].HasFlagship) continue;
                postcardMarkets[card] = market;
                if (postcards[card] != null) postcards[card].Initialize(market, HandlePostcardClicked);
                card++;
            }
            // Unused slots are marked -1 so Render skips them.
            for (; card < postcards.Length; card++) postcardMarkets[card] = -1;
            badgeMarkets = new int[badges.Length];
            badgeKeys = new int[badges.Length];
            int flag = 0;
            // Badges are assigned with the same walk as postcards, so badge i and postcard i point
            // at the same market.
            for (int market = 0; market < count && flag < badges.Length; market++)
            {
                if (!FranchiseWorldCatalog.Markets[market].HasFlagship) continue;
                badgeMarkets[flag] = market;
                if (badges[flag] != null) badges[flag].Initialize(market, HandleMarketClicked);
                flag++;
            }
            for (; flag < badges.Length; flag++) badgeMarkets[flag] = -1;
            // Resets every key so the first Render draws all elements.
            ForgetText();
        }

        public void ForgetText()
        {
            // int.MinValue matches no key Render computes, so each element redraws on the next
            // Render.
            Fill(stampKeys, int.MinValue);
            Fill(stampTextKeys, int.MinValue);
            Fill(postcardKeys, int.MinValue);
            Fill(badgeKeys, int.MinValue);
            Fill(captionKeys, int.MinValue);
            // The child views drop their own cached text as well.
            for (int i = 0; i < postcards.Length; i++)
                if (postcards[i] != null) postcards[i].ForgetText();
            for (int i = 0; i < stamps.Length; i++)
                if (stamps[i] != null) stamps[i].ForgetText();
        }

        public void Render(bool full)
        {
            FranchiseWorldPanelSource source = panel != null ? panel.Source : null;
            if (source == null) return;
            // Stamp textures must exist before stamps are rendered; after the first call this does
            // nothing.
            EnsureStamps();
            FranchiseWorldSim sim = source.Sim;
            FranchiseWorldState state = sim.State;
            // A full render clears only the caption keys; postcards, badges and stamps test full
            // directly.
            if (full) Fill(captionKeys, int.MinValue);
            int focused;
            for (int region = 0; region < 4; region++)
            {
                bool open = source.IsRegionOpen(region);
                int regionOwn = open ? sim.RegionOwn(region) : 0;
                // The key is 0 for a locked region and 1 + 2*own for an open one, so own 3 gives
                // 7; opening a region or a change in its own count refreshes the caption, padlock
                // and tooltip.
                int captionKey = open ? 1 + regionOwn * 2 : 0;
                if (captionKey != captionKeys[region])
                {
                    captionKeys[region] = captionKey;
                    if (region < regionCaptions.Length && regionCaptions[region] != null)
                    {
                        regionCaptions[region].text = FranchiseWorldText.RegionName(region);
                        regionCaptions[region].color = open ? captionColor : lockedCaptionColor;
                    }
                    if (region < regionLocks.Length && regionLocks[region] != null && regionLocks[region].activeSelf != !open)
                        regionLocks[region].SetActive(!open);
                    if (region < regionCaptionTooltips.Length && regionCaptionTooltips[region] != null)
                    {
                        FranchiseWorldRegionDefinition definition = FranchiseWorldCatalog.Regions[region];
                        // Counts the region's markets whose own count has reached their quota, for
                        // the tooltip's completed-markets figure.
                        int done = 0;
                        for (int i = 0; i < definition.Markets.Count; i++)
                            done += sim.Own(definition.Markets[i]) >= FranchiseWorldCatalog.Markets[definition.Markets[i]].Quota ? 1 : 0;
                        regionCaptionTooltips[region].SetTooltipContent(FranchiseWorldText.RegionName(region),
                            open ? Loc.Format("franchiseworld.world.region.tooltip", FranchiseWorldText.Integer(regionOwn),
                                FranchiseWorldText.Integer(definition.Quota), FranchiseWorldText.Integer(done), FranchiseWorldText.Integer(definition.Markets.Count))
                            : Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(region)));
                    }
                }
            }
            for (int card = 0; card < postcards.Length; card++)
            {
                int market = postcardMarkets[card];
                if (market < 0 || postcards[card] == null) continue;
                bool mailed = state.PostcardMailed[market];
                bool read = state.PostcardRead[market];
                // The read check runs only for a mailed, unread card; other cards use Read as a
                // placeholder that the key ignores.
                FranchiseWorldPostcardResult teaser = !mailed || read
                    ? FranchiseWorldPostcardResult.Read : FranchiseWorldPostcards.CheckRead(sim, market);
                // Key 0 means not mailed, 1 read, and 2 plus the check result for a mailed unread
                // card, so a change in why the card cannot be read also redraws it.
                int key = !mailed ? 0 : read ? 1 : 2 + (int)teaser;
                if (!full && key == postcardKeys[card]) continue;
                postcardKeys[card] = key;
                postcards[card].RenderMail(mailed, read);
                if (mailed)
                {
                    string name = FranchiseWorldText.FlagshipName(market);
                    // An unread card's tooltip names what blocks reading, or shows the new-card
                    // text when nothing does.
                    postcards[card].SetTooltip(Loc.Format("franchiseworld.postcard.title", name), !read
                        ? (teaser == FranchiseWorldPostcardResult.StockFull ? Loc.Get("franchiseworld.postcard.tooltip_stock_full")
                           : teaser == FranchiseWorldPostcardResult.TrialCdsLocked ? Loc.Get("franchiseworld.postcard.tooltip_cds_locked")
                           : Loc.Format("franchiseworld.postcard.tooltip_new", FranchiseWorldText.Integer(1)))
                        : Loc.Get("franchiseworld.postcard.tooltip_read"));
                }
            }
            for (int card = 0; card < badges.Length; card++)
            {
                int market = badgeMarkets[card];
                if (market < 0 || badges[card] == null) continue;
                FranchiseWorldMarketDefinition definition = FranchiseWorldCatalog.Markets[market];
                bool regionOpen = source.IsRegionOpen(definition.RegionIndex);
                // A market counts as planted once its growth reaches 1.
                bool planted = regionOpen && state.Markets[market].Growth >= 1d;
                int own = planted ? sim.Own(market) : 0;
                // Planted badges step by fifths of the quota: own 7 of quota 10 gives 7*5/10 = 3,
                // so badge 5, and an own count at or over the quota caps at BadgeOwn + 4. The long
                // product keeps own*5 from overflowing, and Max(1, quota) avoids a division by
                // zero.
                int badge = !regionOpen ? BadgeLocked
                          : planted ? BadgeOwn +
                                      Math.Min(4, (int)(own * 5L / Math.Max(1, definition.Quota)))
                          : sim.CanPlant(market) ? BadgePlant
                          : BadgeLocked;
                // Blinking is set on every render, before the key check, so it follows CanPlant
                // even when the badge is not redrawn.
                badges[card].SetBlinking(badge == BadgePlant && sim.CanPlant(market));
                // The badge level sits in the 100000s and the own count below it, so a change in
                // either redraws the badge.
                int key = badge * 100000 + own;
                if (!full && key == badgeKeys[card]) continue;
                badgeKeys[card] = key;
                string flagship = FranchiseWorldText.FlagshipName(market);
                string name = FranchiseWorldText.MarketName(market);
                badges[card].Render(badge, flagship);
                badges[card].SetTooltip(flagship, !regionOpen ? Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(definition.RegionIndex))
                    : planted ? Loc.Format("franchiseworld.world.badge.tooltip", name, FranchiseWorldText.Integer(own), FranchiseWorldText.Integer(definition.Quota))
                    : Loc.Format("franchiseworld.world.badge.not_planted", name));
            }
            // The selected market draws its stamp as focused, and a change of selection alone
            // changes that stamp's key.
            focused = panel.SelectedMarket;
            // Stamps are indexed by market; any market beyond either the stamp array or the
            // catalogue is skipped.
            for (int market = 0; market < stamps.Length && market < FranchiseWorldCatalog.Markets.Count; market++)
            {
                FranchiseWorldStampView stamp = stamps[market];
                if (stamp == null) continue;
                FranchiseWorldMarketDefinition definition = FranchiseWorldCatalog.Markets[market];
                bool open = source.IsRegionOpen(definition.RegionIndex);
                int own = open ? sim.Own(market) : 0;
                bool complete = open && own >= definition.Quota;
                // -1 marks a closed region, so the own count is ignored until the region opens.
                int markKey = open ? own : -1;
                // Packs count, focus and openness: own 3, focused and open gives (6+1)*2+1 = 15,
                // while closed and unfocused gives -4.
                int key = (markKey * 2 + (market == focused ? 1 : 0)) * 2 + (open ? 1 : 0);
                if (full || key != stampKeys[market])
                {
                    stampKeys[market] = key;
                    // A flash needs an incremental render of an open region by the same sim, with
                    // the count rising from a previously drawn non-negative count; first draws,
                    // reopened regions and switched sims do not flash.
                    if (!full && open && ReferenceEquals(growthSim, sim) && own > stampTextKeys[market] && stampTextKeys[market] >= 0)
                        stamp.FlashGrowth();
                    // True on a full render or when the drawn count changed; only then are the
                    // fraction, code and tooltip rebuilt, and a focus-only change passes null
                    // text.
                    bool textOnly = full || markKey != stampTextKeys[market];
                    stampTextKeys[market] = markKey;
                    string text = textOnly ? FranchiseWorldText.FractionTight(own, definition.Quota) : null;
                    stamp.Render(open, complete, market == focused, InkRows(market, own, definition.Quota), text);
                    // The flagship mark shows once the open market has a flagship and has grown to
                    // 1.
                    stamp.SetFlagship(open && definition.HasFlagship && state.Markets[market].Growth >= 1d);
                    if (textOnly)
                    {
                        stamp.SetCode(Loc.Get("franchiseworld.market_code." + definition.Key));
                        stamp.SetTooltip(FranchiseWorldText.MarketName(market), !open
                            ? Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(definition.RegionIndex))
                            : complete ? Loc.Format("franchiseworld.world.stamp.tooltip_full", FranchiseWorldText.Integer(own), FranchiseWorldText.Integer(definition.Quota))
                            : Loc.Format("franchiseworld.world.stamp.tooltip", FranchiseWorldText.Integer(own), FranchiseWorldText.Integer(definition.Quota)));
                    }
                }
            }
            // Remembered for the next call's growth-flash check.
            growthSim = sim;
        }

        private void OnDestroy()
        {
            // EnsureStamps created these textures at run time, so the view destroys them itself.
            DestroyAll(greyTextures);
            DestroyAll(inkTextures);
        }

        // One grey and one ink texture per market, indexed by market like everything
        // reads them
        private void EnsureStamps()
        {
            // Runs once; the arrays stay allocated even when there is no geometry, so later calls
            // return here.
            if (greyTextures != null) return;
            FranchiseGlobeGeometry geometry = FranchiseGlobeGeometry.Shared;
            int count = FranchiseWorldCatalog.Markets.Count;
            greyTextures = new Texture2D[count];
            inkTextures = new Texture2D[count];
            landBottom = new int[count];
            landRows = new int[count];
            // Without shared geometry the stamps get no textures and no Initialize call, and the
            // land extents stay zero.
            if (geometry == null) return;
            // The land mask is 36x34 texels, top row first
            int columns = 36;
            int rows = 34;
            for (int market = 0; market < count; market++)
            {
                int region = FranchiseWorldCatalog.Markets[market].RegionIndex;
                greyTextures[market] = geometry.CreateStampTexture(market, FranchiseGlobeGeometry.StampGrey);
                inkTextures[market] = geometry.CreateStampTexture(market, FranchiseGlobeGeometry.StampInk[region]);
                // DontSave keeps the generated textures out of saved scenes.
                if (greyTextures[market] != null) greyTextures[market].hideFlags = HideFlags.DontSave;
                if (inkTextures[market] != null) inkTextures[market].hideFlags = HideFlags.DontSave;
                byte[] mask = geometry.GetStampMask(market);
                int first = rows, last = -1;
                // Scans the mask from the top row down; each row stops at its first land texel,
                // and first and last record the topmost and bottommost land rows.
                for (int row = 0; mask != null && row < rows; row++)
                    for (int column = 0; column < columns; column++)
                        if (mask[row * columns + column] == 0) continue;
                        else { first = Math.Min(first, row); last = Math.Max(last, row); break; }
                // Converts to bottom-up rows: land in rows 10 to 29 gives landBottom 33 - 29 = 4
                // and landRows 20; an empty mask spans all 34 rows from 0.
                landBottom[market] = last < 0 ? 0 : (rows - 1 - last);
                landRows[market] = last < 0 ? rows : last - first + 1;
                // Stamps are initialized here rather than in Bind because they need these
                // textures.
                if (market < stamps.Length && stamps[market] != null)
                    stamps[market].Initialize(market, greyTextures[market], inkTextures[market], HandleMarketClicked);
            }
        }

        // Rows of ink for an own count: the shade rises with the share of the quota,
        // bottom up, at least one row and short of the top until the quota is met
        private int InkRows(int market, int own, int quota)
        {
            const int rows = 34;
            // No own count gives no ink and a met quota fills every row, so partial ink is kept
            // for counts strictly between.
            if (own <= 0 || landRows == null) return 0;
            if (own >= quota) return rows;
            int span = landRows[market];
            // For landBottom 4 and span 20, own 3 of 10 gives round(6) = 6, so 4 + 6 = 10 rows.
            int share = (int)Math.Round((double)own / Math.Max(1, quota) * span);
            // The clamp keeps at least one row and leaves the top land row grey: own 1 of 100
            // rounds to 0 and is lifted to 1, while own 99 of 100 rounds to 20 and drops to 19.
            share = Math.Max(1, Math.Min(span - 1, share));
            return Math.Min(rows, landBottom[market] + share);
        }

        private void HandleMarketClicked(int market)
        {
            if (panel == null || market < 0) return;
            // Selects the market first, then switches to the Country tab.
            panel.SelectMarket(market, true);
            panel.ShowTab(FranchiseWorldTab.Country);
        }

        // A read postcard opens its market; an unread one is opened, and a granted open
        // outside the preview is saved
        private void HandlePostcardClicked(int market)
        {
            FranchiseWorldPanelSource source = panel != null ? panel.Source : null;
            if (source == null || market < 0) return;
            if (source.State.PostcardRead[market]) { HandleMarketClicked(market); return; }
            // Any result other than Read requests no save.
            if (source.TryReadPostcard(market) == FranchiseWorldPostcardResult.Read && !source.IsPreview &&
                InternetCafeGameRoot.HasInstance) InternetCafeGameRoot.Instance.RequestSave();
        }

        private static void Fill(int[] values, int value)
        {
            // Null-safe because the key arrays are null until Bind runs.
            if (values == null) return;
            for (int i = 0; i < values.Length; i++) values[i] = value;
        }

        private static void DestroyAll(Texture2D[] textures)
        {
            // Null-safe for a view destroyed before its first Render.
            if (textures == null) return;
            for (int i = 0; i < textures.Length; i++)
                if (textures[i] != null) UnityEngine.Object.Destroy(textures[i]);
        }
    }
}
