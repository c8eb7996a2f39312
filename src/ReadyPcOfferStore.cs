/*
 * Caches the store's lineup of ready PC offers and decides when to rebuild it through
 * ReadyPcGenerator. GenerateIfNeeded compares the research modifier revision, the market
 * generation index, the generation signature, the config and a snapshot of the player's PCs
 * against the values recorded at the last Regenerate. It rebuilds only when one of them has moved,
 * or when no offer beats the player's weakest PC. Restore loads saved offers without a config, and
 * the first GenerateIfNeeded afterwards either keeps them or regenerates. The research, market and
 * PC services are attached through setters and may stay null, in which case fixed fallbacks are
 * used.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class ReadyPcOfferStore
    {
        private readonly List<ReadyPcOffer> currentOffers = new List<ReadyPcOffer>();
        private ReadyPcGenerationConfig currentConfig;
        private ReadyPcGenerationConfig defaultConfig;
        private int currentGenerationIndex;
        private bool hasGenerated;
        private bool hasRestoredOffers;
        private ResearchService research;
        private MarketService market;
        private PcService pcs;
        /// <summary>
        /// The value −1 means nothing has been recorded yet. It equals the value used when research
        /// is null, so a missing research service alone never forces a rebuild.
        /// </summary>
        private int lastModifierRevision = -1;
        private int lastMarketGenerationIndex = -1;
        private int lastPlayerWindowKey;
        /// <summary>
        /// A separate flag is needed because any int can be a valid window key.
        /// </summary>
        private bool hasPlayerWindowKey;
        private int currentGenerationSignature;
        /// <summary>
        /// True only when the last Regenerate produced no offers while the player had a floor.
        /// Restore and Invalidate clear it.
        /// </summary>
        private bool lineupBeatsEveryOffer;

        public int CurrentGenerationIndex => currentGenerationIndex;

        public int CurrentGenerationSignature => currentGenerationSignature;

        public bool HasGenerated => hasGenerated;

        public bool LineupBeatsEveryOffer => lineupBeatsEveryOffer;

        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        public void SetMarketService(MarketService marketService)
        {
            market = marketService;
        }

        public void SetPcService(PcService pcService)
        {
            pcs = pcService;
        }

        public void SetDefaultConfig(ReadyPcGenerationConfig config)
        {
            defaultConfig = config;
        }
        
        public IReadOnlyList<ReadyPcOffer> GenerateWithKnownConfigIfNeeded()
        {
            // The last used config is preferred over the default. With neither set, the current
            // list is returned unchanged, and it may be empty.
            ReadyPcGenerationConfig config = currentConfig != null ? currentConfig : defaultConfig;
            return config == null ? currentOffers : GenerateIfNeeded(config);
        }

        public IReadOnlyList<ReadyPcOffer> GenerateIfNeeded(ReadyPcGenerationConfig config)
        {
            int modifierRevision = research != null ? research.ModifierRevision : -1;
            // Without a market, the store's own index stands in, so the generation check only
            // moves when Regenerate stores a new index.
            int marketGenerationIndex = market != null ? market.CurrentGenerationIndex : currentGenerationIndex;
            int generationSignature = ReadyPcGenerator.GetGenerationSignature(config, research);
            ReadyPcPlayerWindow playerWindow = CapturePlayerWindow();

            // First call after a restore of generated offers. The saved lineup is kept only if the
            // signature, the modifier revision and the market index still match, and at least one
            // offer beats the weakest PC. A restored empty lineup therefore always regenerates.
            if (hasRestoredOffers && hasGenerated && currentConfig == null)
            {
                bool restoredStale = currentGenerationSignature != generationSignature
                    || modifierRevision != lastModifierRevision
                    || marketGenerationIndex != lastMarketGenerationIndex
                    || !HasOfferAboveFloor(playerWindow);
                if (restoredStale)
                {
                    return Regenerate(config, marketGenerationIndex, playerWindow);
                }

                // Keeping the restored offers adopts this config and records the window key, so
                // later calls use the normal change checks.
                currentConfig = config;
                hasRestoredOffers = false;
                lastPlayerWindowKey = playerWindow.Key;
                hasPlayerWindowKey = true;
                return currentOffers;
            }

            // Configs are compared by reference. Because && binds tighter than ||, the signature
            // comparison applies even when currentConfig is null.
            bool configChanged = currentConfig != null && currentConfig != config
                || currentGenerationSignature != generationSignature;
            bool generationChanged = marketGenerationIndex != lastMarketGenerationIndex;
            // The "no offer above the floor" test applies only when offers exist. Without that, an
            // empty lineup generated while a floor exists would be rebuilt on every call.
            bool playerWindowChanged = !hasPlayerWindowKey
                || playerWindow.Key != lastPlayerWindowKey
                || (currentOffers.Count > 0 && !HasOfferAboveFloor(playerWindow));

            if (!hasGenerated
                || configChanged
                || modifierRevision != lastModifierRevision
                || generationChanged
                || playerWindowChanged)
            {
                // The result is ignored because Regenerate refills currentOffers, which is
                // returned below.
                Regenerate(config, marketGenerationIndex, playerWindow);
            }
            else if (currentConfig == null)
            {
                currentConfig = config;
            }

            return currentOffers;
        }

        /// <summary>
        /// Forces a rebuild using a snapshot of the player's PCs taken now, regardless of the
        /// cached checks.
        /// </summary>
        public IReadOnlyList<ReadyPcOffer> Regenerate(ReadyPcGenerationConfig config, int generationIndex)
        {
            return Regenerate(config, generationIndex, CapturePlayerWindow());
        }

        private IReadOnlyList<ReadyPcOffer> Regenerate(ReadyPcGenerationConfig config, int generationIndex, ReadyPcPlayerWindow playerWindow)
        {
            // All tracking values are recorded before generating, so the next GenerateIfNeeded
            // with the same inputs finds no change. With a market present, the market's own index
            // is recorded rather than the generationIndex argument.
            currentConfig = config;
            currentGenerationIndex = generationIndex;
            currentOffers.Clear();
            hasRestoredOffers = false;
            lastModifierRevision = research != null ? research.ModifierRevision : -1;
            lastMarketGenerationIndex = market != null ? market.CurrentGenerationIndex : generationIndex;
            currentGenerationSignature = ReadyPcGenerator.GetGenerationSignature(config, research);
            lastPlayerWindowKey = playerWindow.Key;
            hasPlayerWindowKey = true;

            // Null offers from the generator are skipped.
            IReadOnlyList<ReadyPcOffer> generated = ReadyPcGenerator.Generate(config, generationIndex, research, market, playerWindow);
            if (generated != null)
            {
                for (int i = 0; i < generated.Count; i++)
                {
                    if (generated[i] != null)
                    {
                        currentOffers.Add(generated[i]);
                    }
                }
            }

            hasGenerated = true;
            lineupBeatsEveryOffer = currentOffers.Count == 0 && playerWindow.HasFloor;
            return currentOffers;
        }

        /// <summary>
        /// Returns the live list, which Regenerate, Restore and Invalidate clear and refill in
        /// place.
        /// </summary>
        public IReadOnlyList<ReadyPcOffer> GetCurrentOffers()
        {
            return currentOffers;
        }

        /// <summary>
        /// Returns the store to its never-generated state, so the next GenerateIfNeeded always
        /// rebuilds. The service references and the default config are kept.
        /// </summary>
        public void Invalidate()
        {
            currentOffers.Clear();
            currentConfig = null;
            hasGenerated = false;
            hasRestoredOffers = false;
            lastModifierRevision = -1;
            lastMarketGenerationIndex = -1;
            currentGenerationSignature = 0;
            hasPlayerWindowKey = false;
            lineupBeatsEveryOffer = false;
        }

        internal void Restore(
            IReadOnlyList<ReadyPcOffer> restoredOffers,
            int restoredGenerationIndex,
            bool restoredHasGenerated,
            int restoredGenerationSignature)
        {
            currentOffers.Clear();
            if (restoredOffers != null)
            {
                for (int i = 0; i < restoredOffers.Count; i++)
                {
                    if (restoredOffers[i] != null)
                    {
                        currentOffers.Add(restoredOffers[i]);
                    }
                }
            }

            // Restored offers are sorted with the generator's comparer before the ladder check, so
            // the save's order does not matter.
            currentOffers.Sort(ReadyPcGenerator.CompareOffers);
            bool restoredOffersCanBeSigned = ReadyPcGenerator.IsStrictOfferLadder(currentOffers);
            currentConfig = null;
            // A negative saved index becomes 0.
            currentGenerationIndex = restoredGenerationIndex < 0 ? 0 : restoredGenerationIndex;
            hasGenerated = restoredHasGenerated;
            hasRestoredOffers = restoredHasGenerated;
            lineupBeatsEveryOffer = false;
            // The revision and market index are captured at restore time. The staleness check in
            // GenerateIfNeeded therefore compares against these values, not against values from
            // when the save was written.
            lastModifierRevision = research != null ? research.ModifierRevision : -1;
            lastMarketGenerationIndex = market != null ? market.CurrentGenerationIndex : currentGenerationIndex;
            // Offers that do not form a strict ladder get signature 0. The first GenerateIfNeeded
            // then regenerates, unless the live signature also happens to be 0.
            currentGenerationSignature = restoredHasGenerated && !restoredOffersCanBeSigned ? 0 : restoredGenerationSignature;
        }

        private bool HasOfferAboveFloor(ReadyPcPlayerWindow playerWindow)
        {
            for (int i = 0; i < currentOffers.Count; i++)
            {
                // With no floor, any non-null offer counts. With an empty list the result is
                // false.
                if (playerWindow.IsAboveFloor(currentOffers[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private ReadyPcPlayerWindow CapturePlayerWindow()
        {
            return pcs == null ? ReadyPcPlayerWindow.None : ReadyPcPlayerWindow.Capture(pcs);
        }

        /// <summary>
        /// Returns false for a blank id or an id not in the current lineup. Only the first offer
        /// with an exactly matching id is marked sold.
        /// </summary>
        public bool MarkSold(string offerId)
        {
            ReadyPcOffer offer = FindById(offerId);
            offer?.SetSold(true);
            return offer != null;
        }

        private ReadyPcOffer FindById(string offerId)
        {
            if (string.IsNullOrWhiteSpace(offerId))
            {
                return null;
            }

            for (int i = 0; i < currentOffers.Count; i++)
            {
                ReadyPcOffer offer = currentOffers[i];
                if (offer != null && offer.OfferId == offerId)
                {
                    return offer;
                }
            }

            return null;
        }
    }
}
