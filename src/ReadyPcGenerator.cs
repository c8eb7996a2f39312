/*
 * Builds a seeded, replayable list of prebuilt PC offers for the store, arranged so that each
 * later offer costs more and earns more per minute than the one before. Every public Generate
 * overload feeds into the private Generate. That method keeps only the unlocked, valid parts of
 * each required type, sorted by quality, and first builds an all-lowest and an all-highest extreme
 * build. It then spreads target scores across the quality range and samples builds near those
 * targets, biased by archetype. Duplicate builds are dropped by fingerprint and duplicate names by
 * display name, and SelectOfferLadder picks the final ascending chain. A single System.Random is
 * shared through one call, so the order of random draws decides the result. GetGenerationSignature
 * folds the config, balance and catalog inputs into one integer that changes when they change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public static class ReadyPcGenerator
    {
        /// <summary>
        /// Seeds every generation signature, so changing it changes every signature even when the
        /// config stays the same.
        /// </summary>
        private const int GeneratorVersion = 7;
        /// <summary>
        /// Markups are in basis points, where 10000 means 1x the parts cost. A markup of 12500
        /// turns a parts cost of 200 into a price of 250.
        /// </summary>
        private const int BasisPointsDivisor = 10000;
        /// <summary>
        /// TryCreateOffer casts (archetypeOffset + slot) % 5 to ReadyPcArchetype, so only the enum
        /// values 0 to 4 are ever produced for sampled offers.
        /// </summary>
        private const int ArchetypeCount = 5;
        /// <summary>
        /// Base lower bound for the bottom target score when the player window has no floor.
        /// GetLowTargetScore adds the research floor bonus to it.
        /// </summary>
        private const int BaseTargetQualityFloor = 8;
        /// <summary>
        /// Upper cap on the random plus-or-minus offset added to each attempt's target score. The
        /// actual jitter can be smaller when the slots sit close together.
        /// </summary>
        private const double MaxTargetQualityJitter = 4d;
        /// <summary>
        /// Minimum attempts per requested offer. Six requested offers get at least 96 sampling
        /// attempts, or more if the config's multiplier is larger.
        /// </summary>
        private const int MinAttemptsMultiplier = 16;
        /// <summary>
        /// Share of the ladder slots placed between the low target and the reach target. With 6
        /// slots, Math.Round(3.9) gives 4 slots up to the reach score.
        /// </summary>
        private const double ReachOfferShare = 0.65;
        /// <summary>
        /// IsAvailableDisplayName rejects formatted names longer than this, so a brand and model
        /// pair whose formatted text is too long is skipped.
        /// </summary>
        private const int MaxDisplayNameLength = 16;
        /// <summary>
        /// Brand used only by BuildFallbackDisplayName, after every brand and model number pair
        /// from the main list has been tried.
        /// </summary>
        private const string FallbackBrand = "Acron";
        /// <summary>
        /// The starting brand is picked by name hash modulo this array's length, and the name space
        /// is length times 99. Reordering, adding or removing entries changes the names produced
        /// for the same seed.
        /// </summary>
        private static readonly string[] ReadyPcNameBrands =
        {
            "Comdeck",
            "Deltis",
            "GateLine",
            "Packbell",
            "Bluecore",
            "Acron",
            "Fujitek",
            "Toshtek"
        };

        public static IReadOnlyList<ReadyPcOffer> Generate(ReadyPcGenerationConfig config, int generationIndex)
        {
            // The cast picks the ResearchModifiers overload, so nothing is research-filtered and
            // no market or window applies.
            return Generate(config, generationIndex, (ResearchModifiers)null);
        }

        public static IReadOnlyList<ReadyPcOffer> Generate(ReadyPcGenerationConfig config, int generationIndex,
            ResearchModifiers modifiers)
        {
            // Without a ResearchService every catalog part with a non-blank id counts as unlocked.
            // No market discount or player window is applied.
            return Generate(config, generationIndex, modifiers, null, null, null);
        }

        public static IReadOnlyList<ReadyPcOffer> Generate(ReadyPcGenerationConfig config, int generationIndex,
            ResearchService research)
        {
            // Research supplies both the modifiers and the unlock filter. A null research leaves
            // both unset.
            return Generate(config, generationIndex, research == null ? null : research.Modifiers, research, null,
                null);
        }

        public static IReadOnlyList<ReadyPcOffer> Generate(ReadyPcGenerationConfig config, int generationIndex,
            ResearchService research, MarketService market)
        {
            // Adds market discounts but keeps the default, non-personalized window.
            return Generate(config, generationIndex, research, market, null);
        }

        public static IReadOnlyList<ReadyPcOffer> Generate(ReadyPcGenerationConfig config, int generationIndex,
            ResearchService research, MarketService market, ReadyPcPlayerWindow playerWindow)
        {
            // The player window changes the random seed and the offer id prefix, and can add a
            // revenue floor and a reach price that reshape the target scores.
            return Generate(config, generationIndex, research == null ? null : research.Modifiers, research, market,
                playerWindow);
        }

        public static int GetGenerationSignature(ReadyPcGenerationConfig config)
        {
            // Without research every component contributes an unlocked bit of 1.
            return GetGenerationSignature(config, null);
        }

        /// <summary>
        /// Hashes every config, balance and catalog input that generation reads. It leaves out
        /// generationIndex, the market, the modifiers and the player window, so those do not change
        /// the result. A null config gives 0, and any other config gives a non-zero value.
        /// </summary>
        public static int GetGenerationSignature(ReadyPcGenerationConfig config, ResearchService research)
        {
            if (config == null)
            {
                return 0;
            }

            int signature = GeneratorVersion;
            signature = CombineHash(signature, config.MinGeneratedCount);
            signature = CombineHash(signature, config.MaxGeneratedCount);
            // The resolved markup values are hashed, not the raw config fields, because a
            // BalanceConfig overrides the config's own markup range during generation.
            int resolvedMinMarkup = GetResolvedMarkupMinBasisPoints(config);
            signature = CombineHash(signature, resolvedMinMarkup);
            signature = CombineHash(signature, GetResolvedMarkupMaxBasisPoints(config, resolvedMinMarkup));
            signature = CombineHash(signature, config.BaseSeed);
            signature = CombineHash(signature, config.MaxAttemptsMultiplier);
            signature = CombineHash(signature, config.NormalQualitySpread);
            signature = CombineHash(signature, config.ImportantPartQualitySpread);
            signature = CombineHash(signature, config.MinQualitySeparation);
            signature = CombineHash(signature, config.MinDifferentComponents);
            // The price adjustment is captured by probing GetAdjustedReadyPcPrice with
            // BigDouble.One and hashing that single result. Any change that leaves the result for
            // 1 unchanged goes unnoticed.
            signature = CombineHash(signature, config.BalanceConfig == null
                ? 0
                : config.BalanceConfig.GetAdjustedReadyPcPrice(BigDouble.One).GetHashCode());
            // These fallback constants match the defaults TryCreateOfferFromAssets uses without a
            // BalanceConfig: starter revenue 1, revenue gain 1.125 and price gain 1.15.
            signature = CombineHash(signature, config.BalanceConfig == null
                ? 1.GetHashCode()
                : config.BalanceConfig.StarterRevenue.GetHashCode());
            signature = CombineHash(signature, config.BalanceConfig == null
                ? 1.125f.GetHashCode()
                : config.BalanceConfig.PcRevenueGainMultiplier.GetHashCode());
            signature = CombineHash(signature, config.BalanceConfig == null
                ? 1.15f.GetHashCode()
                : config.BalanceConfig.PcPriceGainMultiplier.GetHashCode());
            signature = CombineHash(signature, GetScoreWeightSignature(config.BalanceConfig));

            // Components are hashed in catalog order, so reordering the catalog changes the
            // signature even though generation sorts the parts itself.
            IReadOnlyList<PcComponentDefinitionAsset> allComponents = config.ComponentCatalog == null
                ? null
                : config.ComponentCatalog.GetAll();
            int componentCount = allComponents == null ? 0 : allComponents.Count;
            signature = CombineHash(signature, componentCount);
            for (int i = 0; i < componentCount; i++)
            {
                PcComponentDefinitionAsset component = allComponents[i];
                // A null entry still advances the hash, so shifting other entries to new positions
                // changes the signature.
                if (component == null)
                {
                    signature = CombineHash(signature, 0);
                    continue;
                }

                // Strings go through GetStableStringHash, a fixed character-based hash, so the
                // value does not depend on the runtime's own string hashing.
                signature = CombineHash(signature, GetStableStringHash(component.Id));
                signature = CombineHash(signature, (int)component.ComponentType);
                signature = CombineHash(signature, component.Quality);
                signature = CombineHash(signature, component.Price.GetHashCode());
                signature = CombineHash(signature, component.Tier);
                signature = CombineHash(signature, GetStableStringHash(component.RequiredResearchId));
                signature = CombineHash(signature, component.AlwaysUnlocked ? 1 : 0);
                signature = CombineHash(signature, GetStableStringHash(component.StoreTag));
                // Unlock state is part of the signature, so unlocking research changes it whenever
                // a component's availability flips.
                signature = CombineHash(signature, research == null || research.IsComponentUnlocked(component) ? 1 : 0);
            }

            // Zero is reserved for a missing config.
            return signature == 0 ? 1 : signature;
        }

        /// <summary>
        /// Main pipeline. It returns an empty list if the config is missing, any required type has
        /// no usable part, the capped count is zero, either extreme build fails, or the window's
        /// floor is above even the strongest build.
        /// </summary>
        private static IReadOnlyList<ReadyPcOffer> Generate(ReadyPcGenerationConfig config, int generationIndex,
            ResearchModifiers modifiers, ResearchService research, MarketService market,
            ReadyPcPlayerWindow playerWindow)
        {
            var candidates = new List<ReadyPcCandidate>();
            var offers = new List<ReadyPcOffer>();
            if (config == null)
            {
                Debug.LogWarning(
                    "ReadyPcGenerator requires a ReadyPcGenerationConfig.");
                return offers;
            }

            // On success the dictionary holds every required type, each list sorted by ascending
            // quality and then id. Later index-0 and last-index lookups rely on that order.
            if (!TryBuildPartsByType(config.ComponentCatalog, research, out Dictionary<PcComponentType,
                    List<PcComponentDefinitionAsset>> partsByType))
            {
                return offers;
            }

            // ReadyPcPlayerWindow.None is compared by reference. Any other window instance counts
            // as personalized, even one holding the same values.
            ReadyPcPlayerWindow effectiveWindow = playerWindow ?? ReadyPcPlayerWindow.None;
            bool isPersonalized = !ReferenceEquals(effectiveWindow, ReadyPcPlayerWindow.None);
            // The window key shifts the seed through a multiply by 7919. A non-personalized run
            // adds nothing to the seed.
            int windowHash = isPersonalized ? effectiveWindow.Key * 7919 : 0;
            // With generationIndex 3 and window key 255 the prefix becomes "ready_pc_3_000000ff_".
            // Without a window it is "ready_pc_3_".
            string offerIdPrefix = isPersonalized
                ? "ready_pc_" + generationIndex + "_" + effectiveWindow.Key.ToString("x8") + "_"
                : "ready_pc_" + generationIndex + "_";

            // The same seed, window and catalog give the same random sequence. Every draw below
            // happens in a fixed order, so adding, removing or reordering draws changes all later
            // offers.
            var random = new System.Random(config.BaseSeed + generationIndex + windowHash);
            // The first random draw rotates which archetype each slot gets in TryCreateOffer.
            int archetypeOffset = random.Next(0, ArchetypeCount);

            // Only unlocked, valid parts are counted here. CountCatalogParts counts every part in
            // the required categories, and both totals go to GetGeneratedOfferCount.
            int totalCatalogParts = 0;
            foreach (KeyValuePair<PcComponentType, List<PcComponentDefinitionAsset>> pair in partsByType)
            {
                totalCatalogParts += pair.Value.Count;
            }

            int count = config.GetGeneratedOfferCount(totalCatalogParts,
                CountCatalogParts(config.ComponentCatalog), PcComponentRules.RequiredComponentTypes.Count);
            // The count can never exceed the number of distinct builds the parts allow. With 1, 2
            // and 2 options per type, at most 4 offers are requested.
            count = Math.Min(count, GetMaximumUniqueCombinationCount(partsByType, count));
            if (count <= 0)
            {
                return offers;
            }

            // These sets are shared across the extremes and every attempt. Fingerprints reject
            // repeated builds, and names are compared case-insensitively so two offers never show
            // the same name in different casing.
            var acceptedFingerprints = new HashSet<string>();
            var acceptedDisplayNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A single revenue calculator, built from the starter components and the balance
            // config, serves every offer in this call.
            var revenueCalculator =
                new PcRevenueCalculator(RuntimeDefaultPcData.CreateStarterComponents(),
                    config.BalanceConfig);
            // The minimum build takes the lowest-quality part of each type as a Budget build with
            // accepted index 0 and slot 0. The maximum takes the highest-quality parts as a
            // Balanced build with index 1 and the last slot. The minimum is built first, so its
            // random draws come first.
            if (!TryCreateExtremeCandidate(config, generationIndex, offerIdPrefix, 0, 0,
                    ReadyPcArchetype.Budget, false, random, partsByType, revenueCalculator, modifiers, market,
                    acceptedDisplayNames, out ReadyPcCandidate minimumCandidate)
                || !TryCreateExtremeCandidate(config, generationIndex, offerIdPrefix, 1, count - 1,
                    ReadyPcArchetype.Balanced, true, random, partsByType, revenueCalculator, modifiers, market,
                    acceptedDisplayNames, out ReadyPcCandidate maximumCandidate))
            {
                return offers;
            }

            // If the player's revenue floor rejects even the strongest build, no offer can pass it
            // and the list stays empty.
            if (effectiveWindow.HasFloor && !effectiveWindow.IsAboveFloor(maximumCandidate.Offer))
            {
                return offers;
            }
            // The maximum is registered first so a sampled copy of it is rejected. It is not added
            // to the candidates, because SelectOfferLadder appends it to the ladder itself.
            acceptedFingerprints.Add(maximumCandidate.Offer.Fingerprint);
            acceptedDisplayNames.Add(maximumCandidate.Offer.DisplayName);

            // The minimum is kept only if the window accepts it and its fingerprint differs from
            // the maximum's. They match when every type has a single part.
            bool hasMinimumAboveFloor = effectiveWindow.IsAboveFloor(minimumCandidate.Offer);
            if (hasMinimumAboveFloor && acceptedFingerprints.Add(minimumCandidate.Offer.Fingerprint))
            {
                candidates.Add(minimumCandidate);
                acceptedDisplayNames.Add(minimumCandidate.Offer.DisplayName);
            }

            // The range is the weighted score of the all-lowest and the all-highest builds, using
            // the balance config's weights.
            GetAvailableQualityRange(partsByType, config.BalanceConfig, out double minAvailableQuality,
                out double maxAvailableQuality);
            // With a floor, the bottom target sits half a step above the floor revenue's position.
            // Without one, it comes from the research quality floor.
            double lowTargetScore = effectiveWindow.HasFloor
                ? GetFloorTargetScore(effectiveWindow, minimumCandidate, maximumCandidate, count,
                    minAvailableQuality, maxAvailableQuality)
                : GetLowTargetScore(modifiers, minAvailableQuality, maxAvailableQuality);
            // A value of -1 means no usable reach. Since the low score is never negative,
            // BuildTargetScores then spreads the slots evenly.
            double reachTargetScore = GetReachTargetScore(effectiveWindow, modifiers,
                minimumCandidate.Offer.BasePartsCost, maximumCandidate.Offer.BasePartsCost,
                minAvailableQuality, maxAvailableQuality);
            double[] targetScores = BuildTargetScores(count, lowTargetScore, reachTargetScore, maxAvailableQuality);
            // The jitter is half the mean slot spacing, capped at 4. With low 20, max 60 and 5
            // slots, (40/4)*0.5 is 5, which is capped to 4.
            double targetQualityJitter = count <= 1
                ? 0d
                : Math.Min(MaxTargetQualityJitter,
                    (maxAvailableQuality - lowTargetScore) / (count - 1) * 0.5);
            // At least 16 attempts per requested offer, or the config's multiplier when that is
            // higher.
            int maxAttempts = count * Math.Max(MinAttemptsMultiplier, config.MaxAttemptsMultiplier);
            int duplicateRejects = 0;
            // When only one offer is requested no sampling happens, and the ladder holds just the
            // maximum build.
            for (int attempt = 0; attempt < maxAttempts && count > 1; attempt++)
            {
                // Attempts cycle through the slots round-robin. With 5 slots, attempt 7 aims at
                // slot 2.
                int targetSlotIndex = attempt % count;
                double targetQuality = targetScores[targetSlotIndex];
                if (targetQualityJitter > 0d)
                {
                    // NextDouble() * 2 - 1 lies in [-1, 1), so the target moves by up to the
                    // jitter in either direction.
                    targetQuality += ((random.NextDouble() * 2d) - 1d) * targetQualityJitter;
                }

                ReadyPcOffer generatedOffer;
                // Accepted indices 0 and 1 belong to the extremes, so sampled offers start at 2.
                // The index feeds the offer id, the name hash and the market discount, and failed
                // attempts still use up random draws.
                if (!TryCreateOffer(config, generationIndex, offerIdPrefix, candidates.Count + 2, targetSlotIndex,
                        archetypeOffset, targetQuality, random, partsByType, revenueCalculator,
                        modifiers, market, acceptedDisplayNames, out ReadyPcCandidate candidate))
                {
                    continue;
                }
                generatedOffer = candidate.Offer;

                // Offers below the window floor are dropped without counting as duplicates.
                if (!effectiveWindow.IsAboveFloor(generatedOffer))
                {
                    continue;
                }
                // The duplicate count only feeds the warning below.
                if (!acceptedFingerprints.Add(generatedOffer.Fingerprint))
                {
                    duplicateRejects++;
                    continue;
                }
                acceptedDisplayNames.Add(generatedOffer.DisplayName);
                candidates.Add(candidate);
            }

            // Picks the final ascending ladder from the gathered candidates, with the maximum
            // build as its top entry.
            SelectOfferLadder(candidates, maximumCandidate, targetScores, lowTargetScore,
                config.MinQualitySeparation, config.MinDifferentComponents, offers);
            // Warns when fewer than half the requested offers survive. Runs with a floor never log
            // this, since the floor alone can remove most candidates.
            if (offers.Count * 2 < count && !effectiveWindow.HasFloor)
            {
                Debug.LogWarning("ReadyPcGenerator created a strict ladder of " + offers.Count
                    + " of " + count.ToString() + " requested offers from " + candidates.Count
                    + " unique candidates after " + maxAttempts.ToString()
                    + " attempts. Duplicate rejects: " + duplicateRejects.ToString() + ".");
            }
            return offers;
        }

        /// <summary>
        /// Takes the larger of the minimum available score and 8 plus the research bonus, applies
        /// the quality multiplier, then clamps to the range. With min 5 and bonus 2 that gives 10,
        /// and a 1.2 multiplier makes it 12.
        /// </summary>
        private static double GetLowTargetScore(ResearchModifiers modifiers, double minAvailableQuality,
            double maxAvailableQuality)
        {
            double lowTargetScore = minAvailableQuality;
            double floorScore = BaseTargetQualityFloor + (modifiers == null ? 0 : modifiers.ReadyPcQualityFloorBonus);
            lowTargetScore = Math.Max(lowTargetScore, floorScore);
            if (modifiers != null && modifiers.ReadyPcQualityMultiplier > 0f)
            {
                lowTargetScore *= modifiers.ReadyPcQualityMultiplier;
            }
            return ClampQuality(lowTargetScore, minAvailableQuality, maxAvailableQuality);
        }

        /// <summary>
        /// With extreme revenues of 10 and 1000, a floor of 100 and extreme scores of 20 and 80,
        /// the offset is 1 of 2 log units, giving a score of 50. With a maximum of 80 and 6
        /// requested offers the step is 5, so 52.5 is returned. If the floor is not above the
        /// minimum revenue, the minimum available score is used.
        /// </summary>
        private static double GetFloorTargetScore(ReadyPcPlayerWindow window,
            ReadyPcCandidate minimumCandidate, ReadyPcCandidate maximumCandidate, int requestedCount,
            double minAvailableQuality, double maxAvailableQuality)
        {
            // The floor revenue is placed on a logarithmic scale between the weakest and the strongest build.
            double floorTargetScore = minAvailableQuality;
            BigDouble minimumMinuteRevenue = minimumCandidate.Offer.PcMinuteRevenue;
            BigDouble maximumMinuteRevenue = maximumCandidate.Offer.PcMinuteRevenue;
            double offerScoreSpan = maximumCandidate.Score - minimumCandidate.Score;
            if (minimumMinuteRevenue > BigDouble.Zero && maximumMinuteRevenue > minimumMinuteRevenue
                && window.FloorRevenue > minimumMinuteRevenue && offerScoreSpan > 0d)
            {
                double revenueSpan = BigDouble.Log10(maximumMinuteRevenue) - BigDouble.Log10(minimumMinuteRevenue);
                double floorOffset = BigDouble.Log10(window.FloorRevenue) - BigDouble.Log10(minimumMinuteRevenue);
                floorTargetScore = minimumCandidate.Score + (offerScoreSpan * floorOffset / revenueSpan);
            }
            floorTargetScore = ClampQuality(floorTargetScore, minAvailableQuality, maxAvailableQuality);

            double stepCount = Math.Max(1, requestedCount);
            double minimumOfferStep = (maxAvailableQuality - floorTargetScore) / stepCount;
            return ClampQuality(floorTargetScore + (minimumOfferStep * 0.5), minAvailableQuality, maxAvailableQuality);
        }

        /// <summary>
        /// With a minimum parts cost of 100, a maximum of 10000 and a reach price of 1000, the log
        /// position is 0.5. A range of 10 to 90 then gives 50 before the quality multiplier. Reach
        /// prices outside the cost range are clamped to the ends, and -1 marks a missing reach or
        /// unusable costs.
        /// </summary>
        private static double GetReachTargetScore(ReadyPcPlayerWindow window, ResearchModifiers modifiers,
            BigDouble minimumPartsCost, BigDouble maximumPartsCost, double minAvailableQuality,
            double maxAvailableQuality)
        {
            if (!window.HasReach || minimumPartsCost <= BigDouble.Zero || maximumPartsCost <= minimumPartsCost)
            {
                return -1d;
            }

            // The reach price is placed on a logarithmic scale between the cheapest and the dearest parts cost.
            double priceSpan = BigDouble.Log10(maximumPartsCost) - BigDouble.Log10(minimumPartsCost);
            double minimumOfferStep = (BigDouble.Log10(window.ReachPrice) - BigDouble.Log10(minimumPartsCost)) / priceSpan;
            double clampedReachStep = Math.Max(0d, Math.Min(1d, minimumOfferStep));
            double reachScore = minAvailableQuality
                + ((maxAvailableQuality - minAvailableQuality) * clampedReachStep);
            if (modifiers != null && modifiers.ReadyPcQualityMultiplier > 0f)
            {
                reachScore *= modifiers.ReadyPcQualityMultiplier;
            }
            return ClampQuality(reachScore, minAvailableQuality, maxAvailableQuality);
        }

        /// <summary>
        /// Without a usable reach, 5 slots from 10 to 50 give 10, 20, 30, 40, 50. With reach 30,
        /// max 60 and 6 slots, reachCount is 4, giving 10, 16.7, 23.3, 30, 45, 60. Math.Round
        /// rounds halves to even, so 10 slots give 6 reach slots.
        /// </summary>
        private static double[] BuildTargetScores(int requestedCount, double lowScore, double reachScore,
            double maxScore)
        {
            var scores = new double[Math.Max(0, requestedCount)];
            if (requestedCount <= 0)
            {
                return scores;
            }

            if (requestedCount == 1)
            {
                scores[0] = maxScore;
                return scores;
            }

            // Reach slots are used only when the reach score lies strictly between the low and
            // maximum scores. At least two are needed so the reach loop below never divides by
            // zero.
            int reachCount = reachScore > lowScore && reachScore < maxScore
                ? Math.Max(2,
                    Math.Min(requestedCount - 1, (int)Math.Round(requestedCount * ReachOfferShare)))
                : 0;

            if (reachCount <= 0)
            {
                // No usable reach score: spread the ladder across the whole score range.
                for (int i = 0; i < requestedCount; i++)
                {
                    scores[i] = lowScore + ((maxScore - lowScore) * i / (requestedCount - 1));
                }
                return scores;
            }

            // Most slots lie between the low score and the reach score; the rest climb to the maximum.
            for (int i = 0; i < reachCount; i++)
            {
                scores[i] = lowScore + ((reachScore - lowScore) * i / (reachCount - 1));
            }

            int beyondReachCount = requestedCount - reachCount;
            for (int i = 0; i < beyondReachCount; i++)
            {
                // Slots past the reach climb in equal steps, and the last of them lands exactly on
                // the maximum score.
                scores[reachCount + i] = reachScore + ((maxScore - reachScore) * (i + 1) / beyondReachCount);
            }
            return scores;
        }

        /// <summary>
        /// Picks index 0 or the last index of each sorted list, so no random draw is used for the
        /// parts themselves. The candidate's score is the raw weighted score before any research
        /// quality multiplier.
        /// </summary>
        private static bool TryCreateExtremeCandidate(ReadyPcGenerationConfig config,
            int generationIndex, string offerIdPrefix, int acceptedOfferIndex, int targetSlotIndex,
            ReadyPcArchetype archetype, bool useMaximumParts, System.Random random,
            Dictionary<PcComponentType, List<PcComponentDefinitionAsset>> partsByType,
            PcRevenueCalculator revenueCalculator, ResearchModifiers modifiers, MarketService market,
            HashSet<string> acceptedDisplayNames, out ReadyPcCandidate candidate)
        {
            candidate = null;
            var selectedAssets = new List<PcComponentDefinitionAsset>(PcComponentRules.RequiredComponentCount);
            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredComponentTypes.Count; i++)
            {
                // The indexer would throw if a type were missing, but TryBuildPartsByType adds
                // every required type before this method runs.
                List<PcComponentDefinitionAsset> parts = partsByType[requiredComponentTypes[i]];
                if (parts == null || parts.Count <= 0)
                {
                    return false;
                }
                selectedAssets.Add(useMaximumParts ? parts[parts.Count - 1] : parts[0]);
            }

            if (!TryCreateOfferFromAssets(config, generationIndex, offerIdPrefix, acceptedOfferIndex,
                    targetSlotIndex, archetype, selectedAssets, random, partsByType, revenueCalculator,
                    modifiers, market, acceptedDisplayNames, out ReadyPcOffer offer,
                    out double weightedScore))
            {
                return false;
            }

            candidate = new ReadyPcCandidate(offer, archetype, weightedScore);
            return true;
        }

        // Offers are published in ascending price order; every later offer costs more and earns more per minute.
        // Each target slot takes its closest fitting candidate, then the remaining slots are filled where the
        // score gap between neighbours is widest.
        private static void SelectOfferLadder(IReadOnlyList<ReadyPcCandidate> candidates,
            ReadyPcCandidate maximumCandidate, IReadOnlyList<double> targetScores, double lowScore,
            int minQualitySeparation, int minDifferentComponents, List<ReadyPcOffer> output)
        {
            // Successors are candidates strictly cheaper and strictly lower-earning than the
            // maximum and distinct enough from it, so the ladder can only rise towards the top
            // entry. The candidate list is read but never changed.
            output.Clear();
            if (maximumCandidate == null || maximumCandidate.Offer == null || targetScores == null
                || targetScores.Count <= 0)
            {
                return;
            }

            ReadyPcOffer maximumOffer = maximumCandidate.Offer;
            var successors = new List<ReadyPcCandidate>();
            if (candidates != null)
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    ReadyPcCandidate candidate = candidates[i];
                    if (candidate == null || candidate.Offer == null || ReferenceEquals(candidate, maximumCandidate)
                        || !CanFollow(candidate.Offer, maximumOffer)
                        || !IsMeaningfullyDistinct(candidate.Offer, maximumOffer, minQualitySeparation,
                            minDifferentComponents))
                    {
                        continue;
                    }
                    successors.Add(candidate);
                }
            }

            var ladder = new List<ReadyPcCandidate>(targetScores.Count);
            // The last target score is left for the maximum build, which is appended after this
            // loop.
            for (int targetIndex = 0; targetIndex < targetScores.Count - 1; targetIndex++)
            {
                ReadyPcCandidate selected = null;
                for (int successorIndex = 0; successorIndex < successors.Count; successorIndex++)
                {
                    ReadyPcCandidate candidate = successors[successorIndex];
                    // Each pick has to be more expensive and higher-earning than the entry before
                    // it, so the ladder stays strictly ascending in order.
                    if (ladder.Count > 0 && !CanFollow(ladder[ladder.Count - 1].Offer, candidate.Offer))
                    {
                        continue;
                    }
                    // The distinctness check runs only for a candidate that would beat the current
                    // pick. A closer candidate that is too similar to the ladder never displaces
                    // an earlier one.
                    if (selected == null || CompareCandidatesForTarget(candidate, selected,
                        targetScores[targetIndex]) < 0)
                    {
                        if (IsMeaningfullyDistinct(ladder, candidate.Offer, minQualitySeparation,
                            minDifferentComponents))
                        {
                            selected = candidate;
                        }
                    }
                }

                // A slot with no fitting successor is skipped, which leaves a gap for the
                // gap-filling pass to use.
                if (selected != null)
                {
                    ladder.Add(selected);
                    successors.Remove(selected);
                }
            }

            ladder.Add(maximumCandidate);
            // Fills any remaining slots by testing every insertion position. A successor can go
            // before any entry it can precede, as long as the entry before that position can
            // precede it.
            while (ladder.Count < targetScores.Count)
            {
                ReadyPcCandidate selected = null;
                int insertionIndex = -1;
                // Starting from double.MinValue lets a position with a negative gap win. That
                // happens when a candidate fits by price and revenue but its score is out of
                // order.
                double selectedGap = double.MinValue;
                for (int candidateIndex = 0; candidateIndex < successors.Count; candidateIndex++)
                {
                    ReadyPcCandidate candidate = successors[candidateIndex];
                    if (!IsMeaningfullyDistinct(ladder, candidate.Offer, minQualitySeparation, minDifferentComponents))
                    {
                        continue;
                    }
                    for (int ladderIndex = 0; ladderIndex < ladder.Count; ladderIndex++)
                    {
                        ReadyPcCandidate previous = ladderIndex > 0 ? ladder[ladderIndex - 1] : null;
                        ReadyPcCandidate next = ladder[ladderIndex];
                        if ((previous != null && !CanFollow(previous.Offer, candidate.Offer))
                            || !CanFollow(candidate.Offer, next.Offer))
                        {
                            continue;
                        }

                        double previousScore = previous == null ? lowScore : previous.Score;
                        // The smaller of the two neighbour distances measures how evenly the
                        // insert splits the space. With scores 20 and 40 around a candidate at 35,
                        // the gap is 5. The low score stands in when there is no entry before the
                        // position.
                        double gap = Math.Min(candidate.Score - previousScore, next.Score - candidate.Score);
                        if (gap > selectedGap)
                        {
                            selectedGap = gap;
                            selected = candidate;
                            insertionIndex = ladderIndex;
                        }
                    }
                }

                // Stops early when no successor fits anywhere, so the output can be shorter than
                // the number of target scores.
                if (selected == null)
                {
                    break;
                }
                ladder.Insert(insertionIndex, selected);
                successors.Remove(selected);
            }

            for (int i = 0; i < ladder.Count; i++)
            {
                output.Add(ladder[i].Offer);
            }
        }

        /// <summary>
        /// Both price and per-minute revenue have to rise strictly. Equal values, or a null on
        /// either side, fail.
        /// </summary>
        private static bool CanFollow(ReadyPcOffer previous, ReadyPcOffer candidate)
        {
            return previous != null && candidate != null && candidate.Price > previous.Price
                && candidate.PcMinuteRevenue > previous.PcMinuteRevenue;
        }

        /// <summary>
        /// A score closer to the target wins, then the lower price, then the ordinal fingerprint,
        /// so ties resolve the same way on every run.
        /// </summary>
        private static int CompareCandidatesForTarget(ReadyPcCandidate left, ReadyPcCandidate right,
            double targetScore)
        {
            int proximity = Math.Abs(left.Score - targetScore).CompareTo(Math.Abs(right.Score - targetScore));
            if (proximity != 0)
            {
                return proximity;
            }

            int price = left.Offer.Price.CompareTo(right.Offer.Price);
            if (price != 0)
            {
                return price;
            }
            return string.Compare(left.Offer.Fingerprint, right.Offer.Fingerprint,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Greedy ladder built from offers sorted by price. Because higher revenue comes first at
        /// equal price, only the best-earning offer of each price can enter. Null entries are
        /// dropped, and a candidate is compared for price and revenue only with the last accepted
        /// offer.
        /// </summary>
        internal static void BuildStrictOfferLadder(IReadOnlyList<ReadyPcOffer> candidates, int requestedCount,
            int minQualitySeparation, int minDifferentComponents, List<ReadyPcOffer> output)
        {
            if (output == null)
            {
                return;
            }
            output.Clear();
            if (candidates == null || requestedCount <= 0)
            {
                return;
            }

            var sortedCandidates = new List<ReadyPcOffer>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i] != null)
                {
                    sortedCandidates.Add(candidates[i]);
                }
            }
            sortedCandidates.Sort(CompareLadderCandidates);

            ReadyPcOffer previous = null;
            for (int i = 0; i < sortedCandidates.Count && output.Count < requestedCount; i++)
            {
                ReadyPcOffer candidate = sortedCandidates[i];
                if (previous != null
                    && (candidate.Price <= previous.Price
                    || candidate.PcMinuteRevenue <= previous.PcMinuteRevenue))
                {
                    continue;
                }
                if (!IsMeaningfullyDistinct(output, candidate, minQualitySeparation, minDifferentComponents))
                {
                    continue;
                }
                output.Add(candidate);
                previous = candidate;
            }
        }

        /// <summary>
        /// A null list counts as a valid ladder, and so does an empty one. Any null entry, or any
        /// step that fails to raise both price and revenue, fails the check.
        /// </summary>
        internal static bool IsStrictOfferLadder(IReadOnlyList<ReadyPcOffer> offers)
        {
            if (offers == null)
            {
                return true;
            }

            ReadyPcOffer previous = null;
            for (int i = 0; i < offers.Count; i++)
            {
                ReadyPcOffer candidate = offers[i];
                if (candidate == null)
                {
                    return false;
                }
                if (previous != null
                    && (candidate.Price <= previous.Price
                    || candidate.PcMinuteRevenue <= previous.PcMinuteRevenue))
                {
                    return false;
                }
                previous = candidate;
            }
            return true;
        }

        /// <summary>
        /// Drops null parts, parts with blank ids and parts the research service reports as locked.
        /// Each list is sorted by quality and then id, so index 0 is the lowest-quality part and
        /// the last index the highest.
        /// </summary>
        private static bool TryBuildPartsByType(PcComponentCatalog componentCatalog,
            ResearchService research,
            out Dictionary<PcComponentType, List<PcComponentDefinitionAsset>> partsByType)
        {
            partsByType = new Dictionary<PcComponentType, List<PcComponentDefinitionAsset>>();
            if (componentCatalog == null)
            {
                Debug.LogWarning("ReadyPcGenerator requires a component catalog.");
                return false;
            }

            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int typeIndex = 0; typeIndex < requiredComponentTypes.Count; typeIndex++)
            {
                PcComponentType componentType = requiredComponentTypes[typeIndex];
                List<PcComponentDefinitionAsset> categoryParts = componentCatalog.GetByCategory(componentType);
                var validParts = new List<PcComponentDefinitionAsset>();
                for (int i = 0; i < categoryParts.Count; i++)
                {
                    PcComponentDefinitionAsset part = categoryParts[i];
                    if (part != null && !string.IsNullOrWhiteSpace(part.Id)
                        && (research == null || research.IsComponentUnlocked(part)))
                    {
                        validParts.Add(part);
                    }
                }

                // A single required type with no usable part stops the whole generation, because
                // every offer needs one part of each type.
                if (validParts.Count <= 0)
                {
                    Debug.LogWarning("ReadyPcGenerator found no unlocked valid components "
                        + "for " + componentType + ".");
                    return false;
                }

                validParts.Sort(CompareComponentAssets);
                partsByType.Add(componentType, validParts);
            }

            return true;
        }

        /// <summary>
        /// The archetype comes from the rotation offset plus the slot, and its bias shifts each
        /// type's target. A Gaming build aiming at 40 targets 52 for the display adapter and 48 for
        /// the processor and memory. Biased targets are clamped at zero.
        /// </summary>
        private static bool TryCreateOffer(ReadyPcGenerationConfig config, int generationIndex,
            string offerIdPrefix, int acceptedOfferIndex, int targetSlotIndex, int archetypeOffset, double targetQuality,
            System.Random random, Dictionary<PcComponentType, List<PcComponentDefinitionAsset>> partsByType,
            PcRevenueCalculator revenueCalculator, ResearchModifiers modifiers, MarketService market,
            HashSet<string> acceptedDisplayNames, out ReadyPcCandidate candidate)
        {
            candidate = null;
            ReadyPcArchetype archetype = (ReadyPcArchetype)((archetypeOffset + targetSlotIndex) % ArchetypeCount);
            var selectedAssets = new List<PcComponentDefinitionAsset>(PcComponentRules.RequiredComponentCount);
            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int typeIndex = 0; typeIndex < requiredComponentTypes.Count; typeIndex++)
            {
                PcComponentType componentType = requiredComponentTypes[typeIndex];
                double componentTargetQuality = ClampQuality(targetQuality + GetArchetypeBias(archetype,
                    componentType));
                // Processor, memory, disk drive, keyboard and mouse use the important-part spread.
                // Every other type uses the normal spread.
                int qualitySpread = IsImportantPart(componentType)
                    ? config.ImportantPartQualitySpread
                    : config.NormalQualitySpread;
                PcComponentDefinitionAsset selectedAsset = PickComponent(partsByType[componentType],
                    componentTargetQuality, qualitySpread, random, modifiers);

                // PickComponent returns null only for an empty list, so this guards against a type
                // whose part list is empty.
                if (selectedAsset == null)
                {
                    return false;
                }
                selectedAssets.Add(selectedAsset);
            }

            if (!TryCreateOfferFromAssets(config, generationIndex, offerIdPrefix, acceptedOfferIndex,
                    targetSlotIndex, archetype, selectedAssets, random, partsByType, revenueCalculator,
                    modifiers, market, acceptedDisplayNames, out ReadyPcOffer offer,
                    out double weightedScore))
            {
                return false;
            }

            candidate = new ReadyPcCandidate(offer, archetype, weightedScore);
            return true;
        }

        /// <summary>
        /// Checks that the selected assets line up with the required types by index, then prices
        /// and scores the build. The price goes through markup, the balance adjustment, the
        /// research price multiplier, the store reduction and finally the market discount, in that
        /// order.
        /// </summary>
        private static bool TryCreateOfferFromAssets(ReadyPcGenerationConfig config,
            int generationIndex, string offerIdPrefix, int acceptedOfferIndex, int targetSlotIndex,
            ReadyPcArchetype archetype,
            IReadOnlyList<PcComponentDefinitionAsset> selectedAssets, System.Random random,
            Dictionary<PcComponentType, List<PcComponentDefinitionAsset>> partsByType,
            PcRevenueCalculator revenueCalculator, ResearchModifiers modifiers, MarketService market,
            HashSet<string> acceptedDisplayNames, out ReadyPcOffer offer, out double weightedScore)
        {
            offer = null;
            weightedScore = 0d;
            if (config == null || selectedAssets == null
                || selectedAssets.Count != PcComponentRules.RequiredComponentCount || random == null
                || partsByType == null || revenueCalculator == null)
            {
                return false;
            }

            var selectedDefinitions = new List<PcComponentDefinition>(PcComponentRules.RequiredComponentCount);
            var basePartsCost = BigDouble.Zero;
            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredComponentTypes.Count; i++)
            {
                PcComponentType componentType = requiredComponentTypes[i];
                PcComponentDefinitionAsset asset = selectedAssets[i];
                if (asset == null || asset.ComponentType != componentType
                    || !partsByType.TryGetValue(componentType, out List<PcComponentDefinitionAsset> categoryParts)
                    || categoryParts == null || categoryParts.Count <= 0)
                {
                    return false;
                }
                PcComponentDefinition definition = asset.ToRuntimeDefinition();
                // Each part's price is recalculated relative to the lowest-quality unlocked part
                // of its category, which serves as the price curve's baseline.
                PcComponentDefinition baseline = categoryParts[0].ToRuntimeDefinition();
                definition = PcComponentPriceCalculator.WithCalculatedPrice(definition, baseline,
                    config.BalanceConfig == null ? 1.15f : config.BalanceConfig.PcPriceGainMultiplier,
                    config.BalanceConfig == null ? 1f : config.BalanceConfig.EarlyComponentPriceMaxMultiplier,
                    config.BalanceConfig == null ? 0 : config.BalanceConfig.EarlyComponentPriceEndQuality,
                    config.BalanceConfig == null || config.BalanceConfig.EarlyComponentPriceAffectsTutorialPart
                        ? null
                        : config.BalanceConfig.FirstTutorialPartId);
                selectedDefinitions.Add(definition);
                basePartsCost += definition.BasePrice;
            }

            // The fingerprint is the part ids joined with '|' in required-type order. Two builds
            // with the same parts always share a fingerprint.
            string fingerprint = BuildFingerprint(selectedDefinitions);
            PcRevenueCalculation rawCalculation = revenueCalculator.Calculate(selectedDefinitions,
                config.BalanceConfig == null ? BigDouble.One : config.BalanceConfig.StarterRevenue,
                config.BalanceConfig == null ? 1.125f : config.BalanceConfig.PcRevenueGainMultiplier);
            // The raw score is returned for ladder targeting. The offer's own quality and revenue
            // use the research-multiplied calculation.
            weightedScore = rawCalculation.WeightedScore;
            PcRevenueCalculation calculation = ApplyReadyPcQualityMultiplier(rawCalculation, modifiers);
            int normalizedOverallQuality = PcQualityClassifier.NormalizeOverallQuality(calculation.WeightedScore);
            string qualityClass = PcQualityClassifier.GetClass(normalizedOverallQuality);
            int resolvedMinMarkupBasisPoints = GetResolvedMarkupMinBasisPoints(config);
            int resolvedMaxMarkupBasisPoints = GetResolvedMarkupMaxBasisPoints(config, resolvedMinMarkupBasisPoints);
            // Next's upper bound is exclusive, so adding 1 makes the configured maximum markup
            // reachable. A range of 12000 to 15000 can return 15000.
            int markupBasisPoints = ApplyReadyPcMarkupReduction(
                random.Next(resolvedMinMarkupBasisPoints, resolvedMaxMarkupBasisPoints + 1), modifiers);
            // Parts cost times basis points, divided by 10000. A cost of 200 at 12500 gives 250.
            BigDouble price = BigDouble.Divide(
                BigDouble.Multiply(basePartsCost, new BigDouble(markupBasisPoints)),
                new BigDouble(BasisPointsDivisor));
            if (config.BalanceConfig != null)
            {
                price = config.BalanceConfig.GetAdjustedReadyPcPrice(price);
            }
            price = ApplyReadyPcPriceMultiplier(price, modifiers);
            price = ApplyPcStorePriceReduction(price, modifiers);
            float offerDiscount = 0f;
            if (market != null)
            {
                // The market receives the generation and accepted index and reports the discount
                // it applied, which is stored on the offer.
                price = market.ApplyReadyPcDiscount(price, generationIndex, acceptedOfferIndex, out offerDiscount);
            }

            // The suffix is one-based and zero-padded to three digits, so index 0 becomes "001"
            // and index 12 becomes "013".
            string offerId = offerIdPrefix + (acceptedOfferIndex + 1).ToString("000");
            // The name is picked before the offer is accepted. The caller adds it to the accepted
            // set only when the offer survives.
            string displayName = BuildDisplayName(archetype, normalizedOverallQuality, generationIndex,
                acceptedOfferIndex, targetSlotIndex, fingerprint, acceptedDisplayNames);

            offer = new ReadyPcOffer(offerId, displayName, config.DefaultReadyPcIcon,
                selectedDefinitions, normalizedOverallQuality, qualityClass,
                calculation.PcMinuteRevenue, basePartsCost, price, markupBasisPoints, fingerprint, false,
                false, offerDiscount);
            return true;
        }

        /// <summary>
        /// With no config the minimum markup is 10000, or 1x. Without a balance config the config's
        /// own minimum is raised to at least 10000, and with one the balance value is used as
        /// given.
        /// </summary>
        private static int GetResolvedMarkupMinBasisPoints(ReadyPcGenerationConfig config)
        {
            if (config == null)
            {
                return BasisPointsDivisor;
            }
            return config.BalanceConfig == null
                ? Math.Max(BasisPointsDivisor, config.MinMarkupBasisPoints)
                : config.BalanceConfig.ReadyPcMarkupMinBasisPoints;
        }

        /// <summary>
        /// The maximum is never below the minimum, so the inclusive Next range in
        /// TryCreateOfferFromAssets is always valid.
        /// </summary>
        private static int GetResolvedMarkupMaxBasisPoints(ReadyPcGenerationConfig config,
            int minMarkupBasisPoints)
        {
            int maxMarkupBasisPoints = minMarkupBasisPoints;
            if (config != null)
            {
                maxMarkupBasisPoints = config.BalanceConfig == null
                    ? config.MaxMarkupBasisPoints
                    : config.BalanceConfig.ReadyPcMarkupMaxBasisPoints;
            }
            return Math.Max(minMarkupBasisPoints, maxMarkupBasisPoints);
        }

        /// <summary>
        /// Widens the quality window step by step until some part fits. A spread of 3 tries 3, 7,
        /// 11 and so on up to 99, and a spread of 0 tries 0, 4 and so on up to 100. If nothing
        /// fits, or the spread starts above 100, the nearest part wins.
        /// </summary>
        private static PcComponentDefinitionAsset PickComponent(
            List<PcComponentDefinitionAsset> parts, double targetQuality, int qualitySpread,
            System.Random random, ResearchModifiers modifiers)
        {
            if (parts == null || parts.Count <= 0)
            {
                return null;
            }

            int expansionStep = Math.Max(4, qualitySpread);
            for (int currentSpread = qualitySpread; currentSpread <= 100; currentSpread += expansionStep)
            {
                List<PcComponentDefinitionAsset> closeCandidates = GetCandidatesInRange(parts,
                    targetQuality, currentSpread);
                if (closeCandidates.Count > 0)
                {
                    return PickWeightedComponent(closeCandidates, random, modifiers);
                }
            }

            return PickNearestComponent(parts, targetQuality, random, modifiers);
        }

        /// <summary>
        /// Both ends of the window are inclusive, so a part exactly spread away from the target
        /// qualifies.
        /// </summary>
        private static List<PcComponentDefinitionAsset> GetCandidatesInRange(
            List<PcComponentDefinitionAsset> parts, double targetQuality, int qualitySpread)
        {
            var candidates = new List<PcComponentDefinitionAsset>();
            double minQuality = targetQuality - qualitySpread;
            double maxQuality = targetQuality + qualitySpread;
            for (int i = 0; i < parts.Count; i++)
            {
                PcComponentDefinitionAsset part = parts[i];
                if (part.Quality >= minQuality && part.Quality <= maxQuality)
                {
                    candidates.Add(part);
                }
            }
            return candidates;
        }

        /// <summary>
        /// Keeps every part tied for the smallest distance within 0.0001 and lets the weighted pick
        /// choose among them, so equally near parts share the chance.
        /// </summary>
        private static PcComponentDefinitionAsset PickNearestComponent(
            List<PcComponentDefinitionAsset> parts, double targetQuality,
            System.Random random, ResearchModifiers modifiers)
        {
            var candidates = new List<PcComponentDefinitionAsset>();
            double nearestDistance = double.MaxValue;
            for (int i = 0; i < parts.Count; i++)
            {
                PcComponentDefinitionAsset part = parts[i];
                double distance = Math.Abs(part.Quality - targetQuality);
                if (distance < nearestDistance)
                {
                    candidates.Clear();
                    nearestDistance = distance;
                    candidates.Add(part);
                    continue;
                }

                if (Math.Abs(distance - nearestDistance) <= 0.0001)
                {
                    candidates.Add(part);
                }
            }

            return PickWeightedComponent(candidates, random, modifiers);
        }

        /// <summary>
        /// Without a high-tier bonus each part is equally likely. With a bonus of 0.5, a tier-0
        /// part weighs 1 and a tier-2 part weighs 2. The final return catches a roll that rounding
        /// leaves just above zero.
        /// </summary>
        private static PcComponentDefinitionAsset PickWeightedComponent(
            List<PcComponentDefinitionAsset> parts, System.Random random, ResearchModifiers modifiers)
        {
            if (parts == null || parts.Count <= 0)
            {
                return null;
            }

            float highTierWeightBonus = modifiers == null ? 0f : modifiers.MarketHighTierWeightBonus;
            if (highTierWeightBonus <= 0f)
            {
                return parts[random.Next(0, parts.Count)];
            }

            double totalWeight = 0d;
            for (int i = 0; i < parts.Count; i++)
            {
                totalWeight += GetHighTierWeight(parts[i], highTierWeightBonus);
            }

            if (totalWeight <= 0d)
            {
                return parts[random.Next(0, parts.Count)];
            }

            double roll = random.NextDouble() * totalWeight;
            for (int i = 0; i < parts.Count; i++)
            {
                roll -= GetHighTierWeight(parts[i], highTierWeightBonus);
                if (roll <= 0d)
                {
                    return parts[i];
                }
            }
            return parts[parts.Count - 1];
        }

        /// <summary>
        /// Negative tiers and negative bonuses count as zero, so every weight is at least 1.
        /// </summary>
        private static double GetHighTierWeight(PcComponentDefinitionAsset part, float bonus)
        {
            int tier = part == null ? 0 : part.Tier;
            return 1d + (Math.Max(0, tier) * Math.Max(0f, bonus));
        }

        /// <summary>
        /// Incomplete calculations and a null modifier set pass through unchanged. A multiplier of
        /// 0 or below zeroes both score and revenue, and one within 0.0001 of 1 changes nothing.
        /// Otherwise both are scaled, with invalid scores reset to 0.
        /// </summary>
        private static PcRevenueCalculation ApplyReadyPcQualityMultiplier(PcRevenueCalculation calculation,
            ResearchModifiers modifiers)
        {
            if (!calculation.IsComplete || modifiers == null)
            {
                return calculation;
            }

            float multiplier = modifiers.ReadyPcQualityMultiplier;
            if (multiplier <= 0f)
            {
                return new PcRevenueCalculation(true, 0d, BigDouble.Zero);
            }
            if (Math.Abs(multiplier - 1f) <= 0.0001f)
            {
                return calculation;
            }

            double weightedScore = calculation.WeightedScore * multiplier;
            if (weightedScore < 0d || double.IsNaN(weightedScore) || double.IsInfinity(weightedScore))
            {
                weightedScore = 0d;
            }
            BigDouble minuteRevenue = calculation.PcMinuteRevenue > BigDouble.Zero
                ? calculation.PcMinuteRevenue * multiplier
                : BigDouble.Zero;
            return new PcRevenueCalculation(true, weightedScore, BigDouble.Max(BigDouble.Zero, minuteRevenue));
        }

        /// <summary>
        /// The reduction is a fraction of 1x. A reduction of 0.25 removes 2500 basis points, so
        /// 12000 would become 9500 and is then raised back to 10000.
        /// </summary>
        private static int ApplyReadyPcMarkupReduction(int markupBasisPoints, ResearchModifiers modifiers)
        {
            float markupReduction = modifiers == null ? 0f : modifiers.ReadyPcMarkupReduction;
            if (markupReduction <= 0f)
            {
                return markupBasisPoints;
            }

            int reductionBasisPoints = (int)(markupReduction * BasisPointsDivisor);
            int reducedMarkup = markupBasisPoints - reductionBasisPoints;
            return reducedMarkup < BasisPointsDivisor ? BasisPointsDivisor : reducedMarkup;
        }

        /// <summary>
        /// A reduction of 0.2 scales the price by 0.8, and a reduction of 1 or more makes it zero.
        /// A negative reduction raises the price.
        /// </summary>
        private static BigDouble ApplyPcStorePriceReduction(BigDouble price, ResearchModifiers modifiers)
        {
            float reduction = modifiers == null ? 0f : modifiers.PcStorePriceReduction;
            if (Mathf.Abs(reduction) <= 0.0001f)
            {
                return price;
            }

            float multiplier = 1f - reduction;
            return multiplier > 0f
                ? BigDouble.Max(BigDouble.Zero, price * multiplier)
                : BigDouble.Zero;
        }

        /// <summary>
        /// A null modifier set leaves the price unchanged, and a multiplier of 0 or below makes it
        /// zero.
        /// </summary>
        private static BigDouble ApplyReadyPcPriceMultiplier(BigDouble price, ResearchModifiers modifiers)
        {
            float multiplier = modifiers == null ? 1f : modifiers.ReadyPcPriceMultiplier;
            return multiplier > 0f
                ? BigDouble.Max(BigDouble.Zero, price * multiplier)
                : BigDouble.Zero;
        }

        /// <summary>
        /// Offsets added to the slot's target score per component type. Budget lowers every type by
        /// 3, and any archetype without a case, such as Balanced, adds nothing.
        /// </summary>
        private static double GetArchetypeBias(ReadyPcArchetype archetype,
            PcComponentType componentType)
        {
            switch (archetype)
            {
                case ReadyPcArchetype.Gaming:
                        if (componentType == PcComponentType.DisplayAdapter) return 12d;
                        if (componentType == PcComponentType.Processor || componentType == PcComponentType.Memory) return 8d;
                        if (componentType == PcComponentType.Keyboard || componentType == PcComponentType.Mouse) return 2d;
                        return 0d;
                case ReadyPcArchetype.Office:
                        if (componentType == PcComponentType.Memory || componentType == PcComponentType.DiskDrive) return 8d;
                        if (componentType == PcComponentType.Processor) return 6d;
                        if (componentType == PcComponentType.DisplayAdapter || componentType == PcComponentType.AudioDevice) return -4d;
                        return 0d;
                case ReadyPcArchetype.Storage:
                        if (componentType == PcComponentType.DiskDrive) return 14d;
                        if (componentType == PcComponentType.Memory) return 4d;
                        if (componentType == PcComponentType.DisplayAdapter) return -4d;
                        return 0d;
                case ReadyPcArchetype.Budget:
                        return -3d;
                default:
                    return 0d;
            }
        }

        private static bool IsImportantPart(PcComponentType componentType)
        {
            return componentType == PcComponentType.Processor
                || componentType == PcComponentType.Memory
                || componentType == PcComponentType.DiskDrive
                || componentType == PcComponentType.Keyboard
                || componentType == PcComponentType.Mouse;
        }

        /// <summary>
        /// Counts every entry in the required categories, including locked, null and blank-id parts
        /// that TryBuildPartsByType drops.
        /// </summary>
        private static int CountCatalogParts(PcComponentCatalog componentCatalog)
        {
            if (componentCatalog == null)
            {
                return 0;
            }

            int count = 0;
            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredComponentTypes.Count; i++)
            {
                count += componentCatalog.GetByCategory(requiredComponentTypes[i]).Count;
            }
            return count;
        }

        /// <summary>
        /// Returns the product of the option counts, capped at the requested count. The division
        /// check stops before a multiplication that could exceed the request or overflow. With 1, 2
        /// and 2 options and 10 requested the result is 4, and with 3, 4 and 5 options it is 10.
        /// </summary>
        private static int GetMaximumUniqueCombinationCount(
            Dictionary<PcComponentType, List<PcComponentDefinitionAsset>> partsByType, int requestedCount)
        {
            if (requestedCount <= 0)
            {
                return 0;
            }

            // Categories multiply quickly, so stop once the requested count can already be fulfilled.
            long uniqueCombinationCount = 1L;
            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int typeIndex = 0; typeIndex < requiredComponentTypes.Count; typeIndex++)
            {
                int optionCount = partsByType[requiredComponentTypes[typeIndex]].Count;
                if (optionCount <= 0)
                {
                    return 0;
                }
                if (uniqueCombinationCount >= requestedCount
                    || uniqueCombinationCount > requestedCount / optionCount)
                {
                    return requestedCount;
                }
                uniqueCombinationCount *= optionCount;
            }
            return (int)uniqueCombinationCount;
        }

        private static void GetAvailableQualityRange(
            Dictionary<PcComponentType, List<PcComponentDefinitionAsset>> partsByType,
            BalanceConfig balanceConfig, out double minAvailableQuality,
            out double maxAvailableQuality)
        {
            // Each list's first and last entries are the lowest and highest quality parts, thanks
            // to the sort in TryBuildPartsByType.
            var minimumDefinitions = new List<PcComponentDefinition>(PcComponentRules.RequiredComponentCount);
            var maximumDefinitions = new List<PcComponentDefinition>(PcComponentRules.RequiredComponentCount);
            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredComponentTypes.Count; i++)
            {
                List<PcComponentDefinitionAsset> parts = partsByType[requiredComponentTypes[i]];
                minimumDefinitions.Add(parts[0].ToRuntimeDefinition());
                maximumDefinitions.Add(parts[parts.Count - 1].ToRuntimeDefinition());
            }

            minAvailableQuality = PcRevenueCalculator.CalculateWeightedScore(minimumDefinitions,
                balanceConfig);
            maxAvailableQuality = PcRevenueCalculator.CalculateWeightedScore(maximumDefinitions,
                balanceConfig);

            // Keep the range ordered even if the weighted scores come out reversed.
            if (maxAvailableQuality < minAvailableQuality)
            {
                double temp = minAvailableQuality;
                minAvailableQuality = maxAvailableQuality;
                maxAvailableQuality = temp;
            }
        }

        /// <summary>
        /// Two offers count as too close when their overall qualities differ by less than the
        /// separation and fewer than the required number of parts differ. With a separation of 5
        /// and 2 required differences, qualities 40 and 43 with one differing part are rejected. A
        /// separation of 0 or less turns the check off.
        /// </summary>
        private static bool IsMeaningfullyDistinct(IReadOnlyList<ReadyPcOffer> acceptedOffers,
            ReadyPcOffer candidate, int minQualitySeparation, int minDifferentComponents)
        {
            if (acceptedOffers == null || candidate == null || minQualitySeparation <= 0)
            {
                return true;
            }

            // At least one differing part is always required, even when the config asks for zero.
            int requiredDifferences = Math.Max(1, minDifferentComponents);
            for (int i = 0; i < acceptedOffers.Count; i++)
            {
                ReadyPcOffer accepted = acceptedOffers[i];
                if (accepted == null)
                {
                    continue;
                }

                if (Math.Abs(accepted.OverallQuality - candidate.OverallQuality)
                    < minQualitySeparation
                    && CountDifferentComponents(accepted.Components, candidate.Components)
                        < requiredDifferences)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same rule as the offer-list overload, applied to the offers held by the candidates.
        /// Entries without an offer are skipped.
        /// </summary>
        private static bool IsMeaningfullyDistinct(IReadOnlyList<ReadyPcCandidate> acceptedCandidates,
            ReadyPcOffer candidate, int minQualitySeparation, int minDifferentComponents)
        {
            if (acceptedCandidates == null || candidate == null || minQualitySeparation <= 0)
            {
                return true;
            }

            for (int i = 0; i < acceptedCandidates.Count; i++)
            {
                ReadyPcCandidate acceptedCandidate = acceptedCandidates[i];
                if (acceptedCandidate != null && acceptedCandidate.Offer != null
                    && !IsMeaningfullyDistinct(acceptedCandidate.Offer, candidate,
                        minQualitySeparation, minDifferentComponents))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Pairwise form used by the ladder selection. A quality gap of at least the separation is
        /// enough on its own.
        /// </summary>
        private static bool IsMeaningfullyDistinct(ReadyPcOffer accepted, ReadyPcOffer candidate,
            int minQualitySeparation, int minDifferentComponents)
        {
            if (accepted == null || candidate == null || minQualitySeparation <= 0
                || Math.Abs(accepted.OverallQuality - candidate.OverallQuality)
                >= minQualitySeparation)
            {
                return true;
            }

            return CountDifferentComponents(accepted.Components, candidate.Components)
                >= Math.Max(1, minDifferentComponents);
        }

        /// <summary>
        /// Compares parts type by type through their ids. A type missing from both sides compares
        /// as equal empty ids.
        /// </summary>
        private static int CountDifferentComponents(IReadOnlyList<PcComponentDefinition> left,
            IReadOnlyList<PcComponentDefinition> right)
        {
            int count = 0;
            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredComponentTypes.Count; i++)
            {
                PcComponentType componentType = requiredComponentTypes[i];
                string leftId = GetComponentId(left, componentType);
                string rightId = GetComponentId(right, componentType);
                if (!string.Equals(leftId, rightId, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Parts with ids a, b and c in required-type order produce "a|b|c". A missing type
        /// contributes an empty segment.
        /// </summary>
        private static string BuildFingerprint(IReadOnlyList<PcComponentDefinition> components)
        {
            var builder = new StringBuilder();
            IReadOnlyList<PcComponentType> requiredComponentTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredComponentTypes.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append('|');
                }
                builder.Append(GetComponentId(components, requiredComponentTypes[i]));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns the first component of the type, or an empty string when there is none.
        /// </summary>
        private static string GetComponentId(IReadOnlyList<PcComponentDefinition> components,
            PcComponentType componentType)
        {
            if (components == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == componentType)
                {
                    return component.Id;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The hash picks a starting brand and a model number from 1 to 99. Each step moves to the
        /// next brand, and every 8 steps bump the model number, covering all 792 pairs. A hash of
        /// 19 starts at brand index 3 with model 3.
        /// </summary>
        private static string BuildDisplayName(ReadyPcArchetype archetype,
            int overallQuality, int generationIndex, int acceptedOfferIndex, int targetSlotIndex, string fingerprint,
            HashSet<string> acceptedDisplayNames)
        {
            string nameCode = GetNameCode(archetype, overallQuality);
            int nameHash = BuildNameHash(archetype, overallQuality, generationIndex, acceptedOfferIndex,
                targetSlotIndex, fingerprint);
            int startingBrandIndex = PositiveModulo(nameHash, ReadyPcNameBrands.Length);
            int startingModelNumber = PositiveModulo(nameHash / ReadyPcNameBrands.Length, 99) + 1;
            int namespaceSize = ReadyPcNameBrands.Length * 99;
            for (int permutationOffset = 0; permutationOffset < namespaceSize; permutationOffset++)
            {
                string brand = ReadyPcNameBrands[PositiveModulo(startingBrandIndex + permutationOffset,
                    ReadyPcNameBrands.Length)];
                int modelOffset = permutationOffset / ReadyPcNameBrands.Length;
                int modelNumber = 1 + PositiveModulo(startingModelNumber - 1 + modelOffset, 99);
                string candidateDisplayName = FormatReadyPcDisplayName(brand, nameCode, modelNumber);
                if (IsAvailableDisplayName(candidateDisplayName, acceptedDisplayNames))
                {
                    return candidateDisplayName;
                }
            }

            return BuildFallbackDisplayName(nameCode, acceptedOfferIndex, acceptedDisplayNames);
        }

        /// <summary>
        /// Quality 85 or more gives "UX" for every archetype. Below that, the archetype's own
        /// thresholds choose the code, and any archetype without a case uses the general 70, 55 and
        /// 40 thresholds.
        /// </summary>
        private static string GetNameCode(ReadyPcArchetype archetype, int overallQuality)
        {
            if (overallQuality >= 85)
            {
                return "UX";
            }

            switch (archetype)
            {
                case ReadyPcArchetype.Office:
                    return overallQuality >= 55 ? "DX" : "SE";
                case ReadyPcArchetype.Gaming:
                    return overallQuality >= 55 ? "GX" : "SE";
                case ReadyPcArchetype.Storage:
                    return overallQuality >= 55 ? "SX" : "SE";
                case ReadyPcArchetype.Budget:
                    return overallQuality >= 40 ? "SE" : "LX";
                default:
                    return overallQuality >= 70 ? "GX" : overallQuality >= 55 ? "DX" : overallQuality >= 40 ? "SE" : "LX";
            }
        }

        /// <summary>
        /// The fingerprint is part of the hash, so different builds in the same slot usually start
        /// from different names.
        /// </summary>
        private static int BuildNameHash(ReadyPcArchetype archetype,
            int overallQuality, int generationIndex, int acceptedOfferIndex, int targetSlotIndex,
            string fingerprint)
        {
            int hash = 23;
            hash = CombineHash(hash, generationIndex);
            hash = CombineHash(hash, acceptedOfferIndex);
            hash = CombineHash(hash, targetSlotIndex);
            hash = CombineHash(hash, (int)archetype);
            hash = CombineHash(hash, overallQuality);
            hash = CombineHash(hash, GetStableStringHash(fingerprint));
            return hash;
        }

        /// <summary>
        /// Counts upward from the one-based offer index with the fallback brand until a name is
        /// free and short enough. The final return is a last resort that skips the availability
        /// check.
        /// </summary>
        private static string BuildFallbackDisplayName(string nameCode, int acceptedOfferIndex,
            HashSet<string> acceptedDisplayNames)
        {
            string fallbackBrand = FallbackBrand;
            for (int fallbackNumber = Math.Max(1, acceptedOfferIndex + 1); fallbackNumber < 1000000000;
                fallbackNumber++)
            {
                string candidateDisplayName = FormatReadyPcDisplayName(fallbackBrand, nameCode, fallbackNumber);
                if (IsAvailableDisplayName(candidateDisplayName, acceptedDisplayNames))
                {
                    return candidateDisplayName;
                }
            }
            return Loc.Format("pcstore.ready_pc.generated_name", fallbackBrand, nameCode, "00");
        }

        /// <summary>
        /// Model numbers are padded to at least two digits, so 7 becomes "07", while fallback
        /// numbers of 100 or more keep all their digits.
        /// </summary>
        private static string FormatReadyPcDisplayName(string brand, string nameCode, int modelNumber)
        {
            return Loc.Format("pcstore.ready_pc.generated_name", brand, nameCode,
                modelNumber.ToString("00"));
        }

        /// <summary>
        /// The length limit applies to the localized, formatted text, so the same brand and model
        /// pair can pass in one language and fail in another.
        /// </summary>
        private static bool IsAvailableDisplayName(string displayName, HashSet<string> acceptedDisplayNames)
        {
            return !string.IsNullOrWhiteSpace(displayName) && displayName.Length <= MaxDisplayNameLength
                && (acceptedDisplayNames == null || !acceptedDisplayNames.Contains(displayName));
        }

        /// <summary>
        /// Folds negative remainders into range, so -3 modulo 8 gives 5. A modulo of 0 or below
        /// returns 0.
        /// </summary>
        private static int PositiveModulo(int value, int modulo)
        {
            if (modulo <= 0)
            {
                return 0;
            }

            int remainder = value % modulo;
            return remainder < 0 ? remainder + modulo : remainder;
        }

        /// <summary>
        /// Raises negative values to 0 and leaves the top unbounded.
        /// </summary>
        private static double ClampQuality(double quality)
        {
            return quality < 0d ? 0d : quality;
        }

        /// <summary>
        /// The bounds are cleaned first: a negative minimum becomes 0 and the maximum is lifted to
        /// at least the minimum, so the result always lies in a valid range.
        /// </summary>
        private static double ClampQuality(double quality, double minQuality, double maxQuality)
        {
            double cleanMinQuality = ClampQuality(minQuality);
            double cleanMaxQuality = Math.Max(cleanMinQuality, ClampQuality(maxQuality));

            if (quality < cleanMinQuality)
            {
                return cleanMinQuality;
            }
            return quality > cleanMaxQuality ? cleanMaxQuality : quality;
        }

        private static int CombineHash(int current, int value)
        {
            // Multiplies by 397 and XORs, with overflow allowed to wrap.
            return unchecked((current * 397) ^ value);
        }

        /// <summary>
        /// Hashes each category's id and score weight in list order, so changing a weight changes
        /// the generation signature.
        /// </summary>
        private static int GetScoreWeightSignature(BalanceConfig balanceConfig)
        {
            if (balanceConfig == null || balanceConfig.ComponentCategories == null)
            {
                return 0;
            }

            int signature = 17;
            for (int i = 0; i < balanceConfig.ComponentCategories.Count; i++)
            {
                ComponentCategoryBalance category = balanceConfig.ComponentCategories[i];
                if (category == null)
                {
                    signature = CombineHash(signature, 0);
                    continue;
                }

                signature = CombineHash(signature, (int)category.Category);
                signature = CombineHash(signature, category.ScoreWeight.GetHashCode());
            }
            return signature;
        }

        /// <summary>
        /// Starts at 17 and does hash * 31 + char per character, with wrapping overflow. Null and
        /// empty strings both hash to 17.
        /// </summary>
        private static int GetStableStringHash(string value)
        {
            unchecked
            {
                int hash = 17;
                if (string.IsNullOrEmpty(value))
                {
                    return hash;
                }

                for (int i = 0; i < value.Length; i++)
                {
                    hash = (hash * 31) + value[i];
                }
                return hash;
            }
        }

        /// <summary>
        /// Nulls sort last. Otherwise parts sort by quality ascending, with equal qualities ordered
        /// by id.
        /// </summary>
        private static int CompareComponentAssets(PcComponentDefinitionAsset left,
            PcComponentDefinitionAsset right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }
            if (left == null)
            {
                return 1;
            }
            if (right == null)
            {
                return -1;
            }

            int qualityComparison = left.Quality.CompareTo(right.Quality);
            if (qualityComparison != 0)
            {
                return qualityComparison;
            }

            // Ids make same-quality candidates replayable across Unity's asset loading order.
            return string.Compare(left.Id, right.Id, StringComparison.Ordinal);
        }

        /// <summary>
        /// Nulls sort last. Otherwise offers sort by ascending price, then ascending overall
        /// quality, then ordinal fingerprint.
        /// </summary>
        internal static int CompareOffers(ReadyPcOffer left, ReadyPcOffer right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }
            if (left == null)
            {
                return 1;
            }
            if (right == null)
            {
                return -1;
            }

            int priceComparison = left.Price.CompareTo(right.Price);
            if (priceComparison != 0)
            {
                return priceComparison;
            }

            int qualityComparison = left.OverallQuality.CompareTo(right.OverallQuality);
            return qualityComparison != 0
                ? qualityComparison
                : string.Compare(left.Fingerprint, right.Fingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Nulls sort last. After price and revenue, higher overall quality comes first, and the
        /// ordinal fingerprint makes the order total.
        /// </summary>
        private static int CompareLadderCandidates(ReadyPcOffer left, ReadyPcOffer right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }
            if (left == null)
            {
                return 1;
            }
            if (right == null)
            {
                return -1;
            }

            // At equal price, the higher-earning build comes first.
            int priceComparison = left.Price.CompareTo(right.Price);
            if (priceComparison != 0)
            {
                return priceComparison;
            }

            int revenueComparison = right.PcMinuteRevenue.CompareTo(left.PcMinuteRevenue);
            if (revenueComparison != 0)
            {
                return revenueComparison;
            }

            int qualityComparison = right.OverallQuality.CompareTo(left.OverallQuality);
            return qualityComparison != 0
                ? qualityComparison
                : string.Compare(left.Fingerprint, right.Fingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Pairs a generated offer with the archetype it was built for and its raw weighted score.
        /// The ladder selection measures target distance and gaps against that score.
        /// </summary>
        private sealed class ReadyPcCandidate
        {
            public ReadyPcOffer Offer {
                get;
            }
            public ReadyPcArchetype Archetype {
                get;
            }
            public double Score {
                get;
            }

            public ReadyPcCandidate(ReadyPcOffer offer, ReadyPcArchetype archetype,
                double score)
            {
                Offer = offer;
                Archetype = archetype;
                Score = score;
            }
        }
    }
}
