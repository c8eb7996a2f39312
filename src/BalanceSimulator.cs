/*
 * Runs a fixed-step economy simulation of the cafe idle game for one player profile and returns a
 * summary with a per-minute timeline, milestone times and pacing warnings. Run builds a private
 * SimState from the config and optional data sources, using built-in defaults for anything null,
 * then advances time in TickSeconds steps. Each tick calls the click, upgrade, cafe, customer,
 * research, market and PC-store steps in a fixed order, and all of them read and change that one
 * state object. Money moves only through Earn and Spend, which also keep lifetime totals. After
 * the loop, CopySummary fills the result and AddWarnings compares it with fixed pacing targets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Holds no state between calls: every Run creates its own SimState, so one instance can run
    /// several profiles in turn without results leaking from one run into the next.
    /// </summary>
    public sealed class BalanceSimulator
    {
        /// <summary>
        /// Ready-PC markup is stored in basis points, so dividing 11500 by this gives a 1.15
        /// multiplier.
        /// </summary>
        private const int BasisPointsDivisor = 10000;

        /// <summary>
        /// Takes the profile and every data source from the config. A null config runs the Normal
        /// profile with all sources null, so every value falls back to the defaults in SimState.
        /// </summary>
        public BalanceSimulationResult Run(BalanceSimulationConfig config)
        {
            return Run(
                config,
                config != null ? config.PlayerProfile : BalanceSimulationPlayerProfile.Normal,
                config != null ? config.BalanceConfig : null,
                config != null ? config.ComponentCatalog : null,
                config != null ? config.ResearchDatabase : null,
                config != null ? config.MarketGenerationConfig : null);
        }

        /// <summary>
        /// Same as the config-only overload, but the caller picks the profile, for example to
        /// compare profiles against one config.
        /// </summary>
        public BalanceSimulationResult Run(BalanceSimulationConfig config, BalanceSimulationPlayerProfile playerProfile)
        {
            return Run(
                config,
                playerProfile,
                config != null ? config.BalanceConfig : null,
                config != null ? config.ComponentCatalog : null,
                config != null ? config.ResearchDatabase : null,
                config != null ? config.MarketGenerationConfig : null);
        }

        /// <summary>
        /// The explicit sources may differ from those on config. Config itself is read only for
        /// duration, tick length, subsystem toggles and the random seed.
        /// </summary>
        public BalanceSimulationResult Run(
            BalanceSimulationConfig config,
            BalanceSimulationPlayerProfile playerProfile,
            BalanceConfig balanceConfig,
            PcComponentCatalog componentCatalog,
            ResearchDatabase researchDatabase,
            MarketGenerationConfig marketGenerationConfig)
        {
            SimState state = new SimState(config, playerProfile, balanceConfig, componentCatalog, researchDatabase, marketGenerationConfig);
            // Example: the default 30 minutes gives 1800 seconds, and with a 1-second tick the
            // loop visits seconds 0 through 1800, which is 1801 ticks.
            float durationSeconds = state.DurationMinutes * 60f;
            float nextTimelineSecond = 0f;

            // These notes travel with the result, so readers of a report know how the model
            // simplifies the game.
            state.Result.Assumptions.Add("Deterministic editor-only heuristic; no UI, save, scene, or Play Mode objects are instantiated.");
            state.Result.Assumptions.Add("Manual clicks and customer ticks use current prototype revenue semantics: best PC revenue per click/tick.");
            state.Result.Assumptions.Add("PCStore purchases are simplified Ready-PC style complete-PC purchases from unlocked component tiers.");

            // The 0.001 slack lets the final tick land on the duration despite float rounding as
            // TickSeconds accumulates. TickSeconds must be positive for time to advance.
            for (float time = 0f; time <= durationSeconds + 0.001f; time += state.TickSeconds)
            {
                state.TimeSeconds = time;

                // Only the first tick tries to buy the starter PC. If money is short then, no
                // starter is ever bought, and the PC store stays closed too because it needs at
                // least one PC.
                if (time <= 0.001f)
                {
                    TryBuyStarterPc(state);
                }

                // Order matters: clicks pay out before upgrade and cafe purchases on the same
                // tick, customers are processed after the cafe may open, and research costs are
                // charged before the PC store sees the remaining money.
                TickManualClicks(state);
                TryBuyManualUpgrades(state);
                TryOpenCafe(state);
                TickCustomers(state);
                TickResearch(state);
                TickMarket(state);
                TryBuyPcStoreUpgrade(state);

                // A row is written at each whole minute, after every step of that tick, and
                // labelled with the target minute. With a 1-second tick, a 30-minute run yields
                // rows for minutes 0 to 30.
                if (time + 0.001f >= nextTimelineSecond)
                {
                    AddTimelineRow(state, Mathf.RoundToInt(nextTimelineSecond / 60f));
                    nextTimelineSecond += 60f;
                }
            }

            // The final summary reflects the state after the last tick, and AddWarnings reads it
            // next.
            CopySummary(state);
            AddWarnings(state);
            return state.Result;
        }

        /// <summary>
        /// Buys the first PC when PC-store simulation is on and no PC exists yet. Without a
        /// BalanceConfig the price is 1000, equal to the default starting money, so the default
        /// starter is just affordable. The starter gets StarterRevenue and quality 18. It counts as
        /// a PC-store purchase, so it later satisfies the 12-minute purchase check and the
        /// PcStoreUsed research condition.
        /// </summary>
        private static void TryBuyStarterPc(SimState state)
        {
            if (!state.SimulatePcStorePurchases || state.Pcs.Count > 0)
            {
                return;
            }

            BigDouble starterPrice = state.BalanceConfig != null
                ? state.BalanceConfig.GetAdjustedCost(state.BalanceConfig.StarterPcPrice)
                : new BigDouble(1000d);

            if (!CanSpend(state, starterPrice))
            {
                return;
            }

            Spend(state, starterPrice);
            state.Pcs.Add(new SimPc(state.StarterRevenue, 18));
            state.PcStorePurchases++;
        }

        /// <summary>
        /// Turns the profile's click rate into whole clicks. Each click pays out as manual income,
        /// but only once at least one PC exists.
        /// </summary>
        private static void TickManualClicks(SimState state)
        {
            if (!state.SimulateManualClicks || state.Pcs.Count == 0)
            {
                return;
            }

            float clicksPerSecond = GetClickRate(state.Profile);
            if (clicksPerSecond <= 0f)
            {
                return;
            }

            // The accumulator lets fractional rates still produce clicks: Passive at 0.05 per
            // second with a 1-second tick adds 0.05 each tick and pays one click every 20 ticks,
            // keeping the remainder for later.
            state.ManualClickAccumulator += clicksPerSecond * state.TickSeconds;
            int clickCount = Mathf.FloorToInt(state.ManualClickAccumulator);
            if (clickCount <= 0)
            {
                return;
            }

            state.ManualClickAccumulator -= clickCount;
            // Each click pays the best PC's revenue, passed through the config's manual-income
            // adjustment when present, times the upgrade multiplier. Example without config: best
            // revenue 1, multiplier 2 and 3 clicks give 6.
            BigDouble income = (state.BalanceConfig != null
                ? state.BalanceConfig.GetAdjustedManualIncome(state.BestPcRevenue)
                : state.BestPcRevenue)
                * state.ManualIncomeMultiplier
                * clickCount;
            Earn(state, income);
            state.ManualIncomeTotal += income;
            state.SuccessfulManualClicks += clickCount;
        }

        /// <summary>
        /// Buys manual upgrades in list order, resuming at ManualUpgradesOwned. It stops at the
        /// first upgrade that is unaffordable or has a non-positive cost, so it never skips ahead
        /// to a cheaper later entry. Passive never buys, ActiveClicker buys whenever it can pay,
        /// and other profiles wait until money is at least twice the cost. Several upgrades can be
        /// bought in one tick.
        /// </summary>
        private static void TryBuyManualUpgrades(SimState state)
        {
            if (!state.SimulateManualClicks || state.ManualUpgradeCosts.Count == 0)
            {
                return;
            }

            bool allowManyUpgrades = state.Profile == BalanceSimulationPlayerProfile.ActiveClicker;
            if (!allowManyUpgrades && state.Profile == BalanceSimulationPlayerProfile.Passive)
            {
                return;
            }

            for (int i = state.ManualUpgradesOwned; i < state.ManualUpgradeCosts.Count; i++)
            {
                BigDouble upgradeCost = state.BalanceConfig != null
                    ? state.BalanceConfig.GetAdjustedManualUpgradeCost(state.ManualUpgradeCosts[i].Cost)
                    : state.ManualUpgradeCosts[i].Cost;

                if (upgradeCost <= BigDouble.Zero || !CanSpend(state, upgradeCost))
                {
                    return;
                }

                if (!allowManyUpgrades && state.Money < (upgradeCost * 2d))
                {
                    return;
                }

                Spend(state, upgradeCost);
                state.ManualUpgradesOwned++;
                // The bonus is added to the manual multiplier, not multiplied into it.
                // GetManualUpgradeMultiplierBonus picks the amount from the upgrade id.
                state.ManualIncomeMultiplier += GetManualUpgradeMultiplierBonus(state.ManualUpgradeCosts[i].UpgradeId, i);
                SetManualUpgradeMilestone(state, state.ManualUpgradeCosts[i].UpgradeId);
            }
        }

        /// <summary>
        /// Opens the cafe on the first tick its cost is affordable. Without a BalanceConfig the
        /// cost is 1000.
        /// </summary>
        private static void TryOpenCafe(SimState state)
        {
            if (!state.SimulateCustomers || state.CafeOpen)
            {
                return;
            }

            BigDouble cafeCost = state.BalanceConfig != null
                ? state.BalanceConfig.GetAdjustedCost(state.BalanceConfig.OpenInternetCafeCost)
                : new BigDouble(1000d);

            if (!CanSpend(state, cafeCost))
            {
                return;
            }

            Spend(state, cafeCost);
            state.CafeOpen = true;
            state.Result.Milestones.TimeToOpenCafe = state.TimeSeconds;
            // NextCustomerSeconds starts at float.MaxValue, so customers arrive only after this
            // line schedules the first one, 5 to 10 seconds after opening.
            state.NextCustomerSeconds = state.TimeSeconds + state.Random.Range(5f, 10f);
        }

        /// <summary>
        /// Pays for running sessions, then may seat one new customer. Each entry in
        /// CustomerSessions is the remaining seconds of one session.
        /// </summary>
        private static void TickCustomers(SimState state)
        {
            if (!state.SimulateCustomers || !state.CafeOpen || state.Pcs.Count == 0)
            {
                return;
            }

            // Walking backwards keeps indexes valid while ended sessions are removed. Session i is
            // billed against PC i modulo the PC count, so removals shift which PC the later
            // sessions use.
            for (int i = state.CustomerSessions.Count - 1; i >= 0; i--)
            {
                state.CustomerSessions[i] -= state.TickSeconds;
                // Income is a per-second rate scaled by the tick: revenue 2, multiplier 1.2 and a
                // 1-second tick give 2.4 per tick per session. A session that reaches zero this
                // tick is still paid for it before removal.
                BigDouble income = (state.BalanceConfig != null
                    ? state.BalanceConfig.GetAdjustedCustomerIncome(state.GetCustomerPcRevenue(i))
                    : state.GetCustomerPcRevenue(i))
                    * state.CustomerIncomeMultiplier * state.TickSeconds;
                Earn(state, income);
                state.CustomerIncomeTotal += income;

                if (state.CustomerSessions[i] <= 0f)
                {
                    state.CustomerSessions.RemoveAt(i);
                }
            }

            if (state.TimeSeconds + 0.001f < state.NextCustomerSeconds)
            {
                return;
            }

            // A customer is seated only when a PC is free. Otherwise the arrival is dropped, but
            // the next one is still scheduled below. Session lengths below 1 second are raised to
            // 1.
            if (state.CustomerSessions.Count < state.Pcs.Count)
            {
                float duration = state.Random.Range(state.CustomerSessionMinSeconds, state.CustomerSessionMaxSeconds) * state.SessionDurationMultiplier;
                state.CustomerSessions.Add(Mathf.Max(1f, duration));
                state.CustomersServed++;

                if (state.Result.Milestones.TimeToFirstCustomer < 0f)
                {
                    state.Result.Milestones.TimeToFirstCustomer = state.TimeSeconds;
                }
            }

            // With default settings, an 18–28 second draw times multiplier 1 schedules the next
            // arrival 18 to 28 seconds out. The interval never drops below 1 second, however small
            // research makes the multiplier.
            float interval = state.Random.Range(state.CustomerIntervalMinSeconds, state.CustomerIntervalMaxSeconds) * state.CustomerIntervalMultiplier;
            state.NextCustomerSeconds = state.TimeSeconds + Mathf.Max(1f, interval);
        }

        /// <summary>
        /// Research unlocks once, at 60 seconds, 25 successful clicks or 25 total earned, whichever
        /// comes first. After that it works on one project at a time: the first plan entry that is
        /// not completed and whose conditions hold.
        /// </summary>
        private static void TickResearch(SimState state)
        {
            if (!state.SimulateResearch)
            {
                return;
            }

            if (!state.ResearchUnlocked && (state.TimeSeconds >= 60f
                || state.SuccessfulManualClicks >= 25
                || state.TotalEarned >= new BigDouble(25d)))
            {
                state.ResearchUnlocked = true;
                state.Result.Milestones.TimeToResearchUnlock = state.TimeSeconds;
            }

            if (!state.ResearchUnlocked)
            {
                return;
            }

            // A project is chosen only when none is active, so its conditions are checked at
            // selection time and not rechecked while it runs.
            if (state.ActiveResearch == null)
            {
                state.ActiveResearch = FindNextResearch(state);
                state.ActiveResearchProgress = 0f;
            }

            if (state.ActiveResearch == null)
            {
                return;
            }

            // Example: 1 point per second, speed 1, OptimizedBuyer focus 1.2 and a 1-second tick
            // add 1.2 points per tick.
            float researchDelta = state.TickSeconds * state.ResearchPointsPerSecond * state.ResearchSpeedMultiplier * GetResearchFocusMultiplier(state.Profile);
            state.ActiveResearchProgress += researchDelta;
            state.ResearchPointsEarned += researchDelta;

            // Completion needs both enough points and enough money. While money is short the
            // project stays active and keeps adding to its progress and to ResearchPointsEarned.
            // At most one project completes per tick.
            if (state.ActiveResearchProgress + 0.001f < state.ActiveResearch.RequiredResearchPoints)
            {
                return;
            }

            if (!CanSpend(state, state.ActiveResearch.Cost))
            {
                return;
            }

            Spend(state, state.ActiveResearch.Cost);
            state.CompletedResearchIds.Add(state.ActiveResearch.ResearchId);
            ApplyResearchEffects(state, state.ActiveResearch);

            if (state.Result.Milestones.TimeToFirstResearchCompleted < 0f)
            {
                state.Result.Milestones.TimeToFirstResearchCompleted = state.TimeSeconds;
            }

            // Clearing the active project lets the next tick pick a new one, with progress
            // starting from zero.
            state.ActiveResearch = null;
            state.ActiveResearchProgress = 0f;
        }

        /// <summary>
        /// Only counts refreshes at fixed intervals; the market's contents are not modelled. A
        /// refresh period of zero or less turns it off. Example: a 300-second period over 30
        /// minutes counts refreshes at 300, 600 and so on up to 1800, six in all.
        /// </summary>
        private static void TickMarket(SimState state)
        {
            if (state.MarketRefreshSeconds <= 0f || state.TimeSeconds + 0.001f < state.NextMarketRefreshSeconds)
            {
                return;
            }

            state.MarketRefreshCount++;
            state.NextMarketRefreshSeconds += state.MarketRefreshSeconds;
        }

        /// <summary>
        /// Limits PC shopping to one check per profile interval and at most one purchase per check.
        /// The first check is at 60 seconds, because NextPcStoreCheckSeconds starts there.
        /// </summary>
        private static void TryBuyPcStoreUpgrade(SimState state)
        {
            if (!state.SimulatePcStorePurchases || state.Pcs.Count == 0 || state.TimeSeconds < state.NextPcStoreCheckSeconds)
            {
                return;
            }

            // The next check is scheduled even when nothing is bought, so a missed purchase waits
            // a full interval.
            state.NextPcStoreCheckSeconds = state.TimeSeconds + GetPcStoreCheckInterval(state.Profile);
            // Store purchases stop once 51 PCs are owned.
            if (state.Pcs.Count >= 51)
            {
                return;
            }

            SimPcOffer offer = FindBestPcOffer(state);
            if (offer == null || !ShouldBuyPcOffer(state, offer))
            {
                return;
            }

            Spend(state, offer.Price);
            state.Pcs.Add(new SimPc(offer.Revenue, offer.Quality));
            state.PcStorePurchases++;

            // The starter is always the first PC, so the second and third PCs recorded here are
            // always store purchases.
            if (state.Pcs.Count == 2 && state.Result.Milestones.TimeToSecondPC < 0f)
            {
                state.Result.Milestones.TimeToSecondPC = state.TimeSeconds;
            }
            else if (state.Pcs.Count == 3 && state.Result.Milestones.TimeToThirdPC < 0f)
            {
                state.Result.Milestones.TimeToThirdPC = state.TimeSeconds;
            }
        }

        /// <summary>
        /// Returns the first eligible entry in plan order, so database order sets research
        /// priority. Null means nothing is available right now.
        /// </summary>
        private static SimResearch FindNextResearch(SimState state)
        {
            for (int i = 0; i < state.ResearchPlan.Count; i++)
            {
                SimResearch candidate = state.ResearchPlan[i];
                if (candidate == null || state.CompletedResearchIds.Contains(candidate.ResearchId))
                {
                    continue;
                }

                if (AreResearchConditionsMet(state, candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Every non-null condition must hold, and an empty list always passes. The strict and
        /// plain completed-research kinds are treated the same. Both PC-store kinds count all
        /// PC-store purchases, the starter included. Condition types not listed here pass.
        /// </summary>
        private static bool AreResearchConditionsMet(SimState state, SimResearch research)
        {
            if (research.Conditions == null)
            {
                return true;
            }

            for (int i = 0; i < research.Conditions.Count; i++)
            {
                ResearchUnlockCondition condition = research.Conditions[i];
                if (condition == null)
                {
                    continue;
                }

                switch (condition.ConditionType)
                {
                    case ResearchUnlockConditionType.CompletedResearch:
                    case ResearchUnlockConditionType.CompletedResearchStrict:
                        if (!state.CompletedResearchIds.Contains(condition.IdValue)) return false;
                        break;
                    case ResearchUnlockConditionType.CafeOpen:
                        if (!state.CafeOpen) return false;
                        break;
                    case ResearchUnlockConditionType.ActivePcCountAtLeast:
                        if (state.Pcs.Count < condition.IntValue) return false;
                        break;
                    case ResearchUnlockConditionType.TotalEarnedAtLeast:
                        if (state.TotalEarned < condition.MoneyValue) return false;
                        break;
                    case ResearchUnlockConditionType.SuccessfulManualClicksAtLeast:
                        if (state.SuccessfulManualClicks < condition.IntValue) return false;
                        break;
                    case ResearchUnlockConditionType.CustomerServedAtLeast:
                        if (state.CustomersServed < condition.IntValue) return false;
                        break;
                    case ResearchUnlockConditionType.HardwareTierUnlocked:
                        if (state.UnlockedHardwareTier < condition.IntValue) return false;
                        break;
                    case ResearchUnlockConditionType.CompletedResearchCountAtLeast:
                        if (state.CompletedResearchIds.Count < condition.IntValue) return false;
                        break;
                    case ResearchUnlockConditionType.PcStoreUsed:
                        if (state.PcStorePurchases <= 0) return false;
                        break;
                    case ResearchUnlockConditionType.ReadyPcInstalledAtLeast:
                        if (state.PcStorePurchases < condition.IntValue) return false;
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies each effect by adding its PercentValue to a multiplier, so bonuses stack
        /// additively: two +0.25 customer income effects take 1 to 1.5. Floors of 0.05 or 0.1 keep
        /// negative effects from pushing income, interval or research speed to zero or below.
        /// </summary>
        private static void ApplyResearchEffects(SimState state, SimResearch research)
        {
            bool appliedProjectResearchEffect = false;

            if (research.Effects != null)
            {
                for (int i = 0; i < research.Effects.Count; i++)
                {
                    ResearchEffectDefinition effect = research.Effects[i];
                    if (effect == null)
                    {
                        continue;
                    }

                    // Set for any non-null effect, including the hover-click kinds that do nothing
                    // here. The name-based fallback therefore runs only when a project has no
                    // non-null effects at all.
                    appliedProjectResearchEffect = true;
                    switch (effect.EffectType)
                    {
                        case ResearchEffectType.UnlockHoverClick:
                        case ResearchEffectType.SetHoverClickInterval:
                            break;
                        case ResearchEffectType.CustomerIncomePercent:
                        case ResearchEffectType.CustomerIncomeMultiplier:
                            state.CustomerIncomeMultiplier = Mathf.Max(0.05f, state.CustomerIncomeMultiplier + effect.PercentValue);
                            break;
                        case ResearchEffectType.PcOutputMultiplier:
                            state.ManualIncomeMultiplier = Mathf.Max(0.05f, state.ManualIncomeMultiplier + effect.PercentValue);
                            state.CustomerIncomeMultiplier = Mathf.Max(0.05f, state.CustomerIncomeMultiplier + effect.PercentValue);
                            break;
                        case ResearchEffectType.CustomerIntervalPercent:
                        case ResearchEffectType.CustomerIntervalMultiplier:
                            state.CustomerIntervalMultiplier = Mathf.Max(0.1f, state.CustomerIntervalMultiplier + effect.PercentValue);
                            break;
                        case ResearchEffectType.CustomerSessionDurationPercent:
                        case ResearchEffectType.SessionDurationMultiplier:
                            state.SessionDurationMultiplier = Mathf.Max(0.1f, state.SessionDurationMultiplier + effect.PercentValue);
                            break;
                        case ResearchEffectType.ManualIncomeMultiplier:
                            state.ManualIncomeMultiplier = Mathf.Max(0.05f, state.ManualIncomeMultiplier + effect.PercentValue);
                            break;
                        case ResearchEffectType.ResearchSpeedPercent:
                        case ResearchEffectType.ResearchSpeedMultiplier:
                        case ResearchEffectType.ResearchScanSpeedMultiplier:
                        case ResearchEffectType.ResearchDecodeSpeedMultiplier:
                            state.ResearchSpeedMultiplier = Mathf.Max(0.05f, state.ResearchSpeedMultiplier + effect.PercentValue);
                            break;
                        // UnlockTier only ever raises the tier, never lowers it.
                        case ResearchEffectType.UnlockHardwareTier:
                        case ResearchEffectType.UnlockComponentTier:
                            UnlockTier(state, effect.Tier);
                            break;
                    }
                }
            }

            if (!appliedProjectResearchEffect)
            {
                ApplyFallbackResearchEffect(state, research.ResearchId, research.DisplayName);
            }
        }

        /// <summary>
        /// Gives effect-less projects a fixed bonus, matched by name fragments in the normalized id
        /// plus display name. Only the first match, in this order, applies. Example: the id
        /// research_shortcuts normalizes to text containing researchshortcuts and adds 0.25
        /// research speed.
        /// </summary>
        private static void ApplyFallbackResearchEffect(SimState state, string researchId, string displayName)
        {
            string key = NormalizeKey(researchId + " " + displayName);
            if (key.Contains("usedpartscatalog"))
            {
                UnlockTier(state, 1);
            }
            else if (key.Contains("standardpartscatalog"))
            {
                UnlockTier(state, 2);
            }
            else if (key.Contains("researchshortcuts"))
            {
                state.ResearchSpeedMultiplier += 0.25f;
            }
            else if (key.Contains("customersigninsheet"))
            {
                state.CustomerIncomeMultiplier += 0.20f;
            }
            else if (key.Contains("clickreceipts"))
            {
                state.ManualIncomeMultiplier += 1f;
            }
        }

        /// <summary>
        /// Raises the tier and records a milestone for each newly reached level. Jumping straight
        /// from 0 to 2 stamps both tier 1 and tier 2 with the same time.
        /// </summary>
        private static void UnlockTier(SimState state, int tier)
        {
            if (tier <= state.UnlockedHardwareTier)
            {
                return;
            }

            state.UnlockedHardwareTier = tier;
            if (tier >= 1 && state.Result.Milestones.TimeToTier1 < 0f)
            {
                state.Result.Milestones.TimeToTier1 = state.TimeSeconds;
            }

            if (tier >= 2 && state.Result.Milestones.TimeToTier2 < 0f)
            {
                state.Result.Milestones.TimeToTier2 = state.TimeSeconds;
            }
        }

        /// <summary>
        /// Considers only affordable offers with a positive price. OptimizedBuyer scores revenue
        /// per unit of price, other profiles raw revenue. The strict comparison keeps the earlier
        /// offer on ties, which favours lower tiers because offers are built tier by tier.
        /// </summary>
        private static SimPcOffer FindBestPcOffer(SimState state)
        {
            List<SimPcOffer> offers = BuildPcOffers(state);
            if (offers.Count == 0)
            {
                return null;
            }

            SimPcOffer best = null;
            BigDouble bestScore = BigDouble.Zero;
            for (int i = 0; i < offers.Count; i++)
            {
                SimPcOffer offer = offers[i];
                if (offer == null || offer.Price <= BigDouble.Zero || offer.Price > state.Money)
                {
                    continue;
                }

                BigDouble score = state.Profile == BalanceSimulationPlayerProfile.OptimizedBuyer
                    ? offer.Revenue / offer.Price
                    : offer.Revenue;
                if (best == null || score > bestScore)
                {
                    best = offer;
                    bestScore = score;
                }
            }

            return best;
        }

        /// <summary>
        /// Builds one catalog offer per unlocked tier, from 0 upward, or a single formula-based
        /// offer when no catalog offer can be built.
        /// </summary>
        private static List<SimPcOffer> BuildPcOffers(SimState state)
        {
            List<SimPcOffer> offers = new List<SimPcOffer>();
            if (state.ComponentCatalog != null)
            {
                for (int tier = 0; tier <= state.UnlockedHardwareTier; tier++)
                {
                    SimPcOffer catalogOffer;
                    if (TryBuildOfferFromCatalog(state, tier, out catalogOffer))
                    {
                        offers.Add(catalogOffer);
                    }
                }
            }

            if (offers.Count == 0)
            {
                int fallbackTier = state.UnlockedHardwareTier;
                // The fallback price grows with tier and PC count: starter price 1000, tier 1 and
                // 2 PCs owned give 1000 × 2 × 3 = 6000 before the Ready-PC adjustment.
                BigDouble fallbackPrice = (state.BalanceConfig != null ? state.BalanceConfig.StarterPcPrice : new BigDouble(1000d))
                    * (1d + fallbackTier) * (state.Pcs.Count + 1);
                if (state.BalanceConfig != null)
                {
                    fallbackPrice = state.BalanceConfig.GetAdjustedReadyPcPrice(fallbackPrice);
                }
                // Fallback revenue: starter revenue 1, tier 1 and 2 PCs give 1 × 2 × 1.5 = 3.
                // Quality is 18 plus 16 per tier, so tier 1 gives 34.
                BigDouble fallbackRevenue = state.StarterRevenue * (1d + fallbackTier) * (1f + state.Pcs.Count * 0.25f);
                offers.Add(new SimPcOffer(fallbackPrice, fallbackRevenue, Mathf.Clamp(18 + fallbackTier * 16, 0, 100)));
            }

            return offers;
        }

        /// <summary>
        /// Builds a complete PC for one tier. For each required component type it takes the best
        /// part at or below that tier and prices it with the cheapest lowest-tier part of that type
        /// as the starter reference. The set sells at the minimum Ready-PC markup. It fails when a
        /// required type has no eligible part, or when the revenue calculator reports an incomplete
        /// build or no revenue.
        /// </summary>
        private static bool TryBuildOfferFromCatalog(SimState state, int tier, out SimPcOffer offer)
        {
            offer = null;
            List<PcComponentDefinition> components = new List<PcComponentDefinition>();
            BigDouble componentCost = BigDouble.Zero;
            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredTypes.Count; i++)
            {
                List<PcComponentDefinitionAsset> parts = state.ComponentCatalog.GetByCategory(requiredTypes[i]);
                PcComponentDefinitionAsset selected = PickCatalogPart(parts, tier);
                PcComponentDefinitionAsset starterPart = PickStarterCatalogPart(parts);
                if (selected == null)
                {
                    return false;
                }

                PcComponentDefinition definition = selected.ToRuntimeDefinition();
                components.Add(definition);
                // Without a BalanceConfig, pricing uses gain 1.15, an early-price multiplier of 1,
                // end quality 0 and no tutorial part id. With a config, the tutorial part id is
                // passed only when EarlyComponentPriceAffectsTutorialPart is false.
                componentCost += PcComponentPriceCalculator.Calculate(
                    definition,
                    starterPart != null ? starterPart.ToRuntimeDefinition() : null,
                    state.BalanceConfig != null ? state.BalanceConfig.PcPriceGainMultiplier : 1.15f,
                    state.BalanceConfig != null ? state.BalanceConfig.EarlyComponentPriceMaxMultiplier : 1f,
                    state.BalanceConfig != null ? state.BalanceConfig.EarlyComponentPriceEndQuality : 0,
                    state.BalanceConfig != null && !state.BalanceConfig.EarlyComponentPriceAffectsTutorialPart
                        ? state.BalanceConfig.FirstTutorialPartId
                        : null);
            }

            PcRevenueCalculation result = state.RevenueCalculator.Calculate(components);
            if (!result.IsComplete || result.PcMinuteRevenue <= BigDouble.Zero)
            {
                return false;
            }

            // Example: a component cost of 2000 at the default 11500 basis points gives 2000 ×
            // 11500 / 10000 = 2300.
            int minMarkupBasisPoints = state.BalanceConfig != null ? state.BalanceConfig.ReadyPcMarkupMinBasisPoints : 11500;
            BigDouble readyPcPrice = BigDouble.Divide(
                BigDouble.Multiply(componentCost, new BigDouble(minMarkupBasisPoints)),
                new BigDouble(BasisPointsDivisor));
            if (state.BalanceConfig != null)
            {
                readyPcPrice = state.BalanceConfig.GetAdjustedReadyPcPrice(readyPcPrice);
            }

            // Offer quality comes from the calculator's weighted score, not from the parts' own
            // quality values.
            int averageQuality = PcQualityClassifier.NormalizeOverallQuality(result.WeightedScore);
            offer = new SimPcOffer(readyPcPrice, result.PcMinuteRevenue, averageQuality);
            return true;
        }

        /// <summary>
        /// Picks the highest-quality part whose tier is at most the target, breaking quality ties
        /// by lower price. The first such part wins on exact ties. A null list or no eligible part
        /// gives null.
        /// </summary>
        private static PcComponentDefinitionAsset PickCatalogPart(List<PcComponentDefinitionAsset> parts, int targetTier)
        {
            PcComponentDefinitionAsset selected = null;
            if (parts == null)
            {
                return null;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                PcComponentDefinitionAsset part = parts[i];
                if (part == null || part.Tier > targetTier)
                {
                    continue;
                }

                if (selected == null || part.Quality > selected.Quality || (part.Quality == selected.Quality && part.Price < selected.Price))
                {
                    selected = part;
                }
            }

            return selected;
        }

        /// <summary>
        /// Orders by lowest tier, then lowest quality, then lowest price. The result is the starter
        /// reference passed to the price calculator.
        /// </summary>
        private static PcComponentDefinitionAsset PickStarterCatalogPart(List<PcComponentDefinitionAsset> parts)
        {
            PcComponentDefinitionAsset selected = null;
            if (parts == null)
            {
                return null;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                PcComponentDefinitionAsset part = parts[i];
                if (part == null)
                {
                    continue;
                }

                if (selected == null
                    || part.Tier < selected.Tier
                    || (part.Tier == selected.Tier && part.Quality < selected.Quality)
                    || (part.Tier == selected.Tier && part.Quality == selected.Quality && part.Price < selected.Price))
                {
                    selected = part;
                }
            }

            return selected;
        }

        /// <summary>
        /// Adds per-profile buying rules on top of affordability. Passive waits until 12 minutes
        /// and needs twice the price in cash. ActiveClicker needs 1.35 times the price,
        /// OptimizedBuyer exactly the price, and other profiles 1.15 times. Example: a 2000 offer
        /// needs 2300 cash for Normal.
        /// </summary>
        private static bool ShouldBuyPcOffer(SimState state, SimPcOffer offer)
        {
            if (offer == null || offer.Price <= BigDouble.Zero || !CanSpend(state, offer.Price))
            {
                return false;
            }

            // No store purchase happens in the first minute while only the starter exists.
            if (state.Pcs.Count <= 1 && state.TimeSeconds < 60f)
            {
                return false;
            }

            switch (state.Profile)
            {
                case BalanceSimulationPlayerProfile.Passive:
                    return state.TimeSeconds >= 720f && state.Money >= offer.Price * 2d;
                case BalanceSimulationPlayerProfile.ActiveClicker:
                    return state.Money >= offer.Price * 1.35f;
                case BalanceSimulationPlayerProfile.OptimizedBuyer:
                    return state.Money >= offer.Price;
                default:
                    return state.Money >= offer.Price * 1.15f;
            }
        }

        /// <summary>
        /// Refreshes the summary first, so the row's ratio and average quality match this moment.
        /// </summary>
        private static void AddTimelineRow(SimState state, int minute)
        {
            CopySummary(state);
            state.Result.TimelineRows.Add(new BalanceSimulationTimelineRow
            {
                TimeMinute = minute,
                CurrentMoney = state.Money,
                TotalEarned = state.TotalEarned,
                TotalSpent = state.TotalSpent,
                ManualIncomeTotal = state.ManualIncomeTotal,
                CustomerIncomeTotal = state.CustomerIncomeTotal,
                ManualPassiveRatio = state.Result.ManualPassiveRatio,
                ActivePcCount = state.Pcs.Count,
                AveragePcQuality = state.Result.AveragePcQuality,
                BestPcRevenue = state.BestPcRevenue,
                CustomersServed = state.CustomersServed,
                MarketRefreshCount = state.MarketRefreshCount,
                UnlockedHardwareTier = state.UnlockedHardwareTier,
                CompletedResearchCount = state.CompletedResearchIds.Count,
                ActiveResearchId = state.ActiveResearch != null ? state.ActiveResearch.ResearchId : string.Empty,
                ResearchPointsEarned = state.ResearchPointsEarned,
                ManualUpgradesOwned = state.ManualUpgradesOwned,
                PcStorePurchases = state.PcStorePurchases
            });
        }

        /// <summary>
        /// Overwrites the result's summary fields from live state. It runs for every timeline row
        /// and once more at the end.
        /// </summary>
        private static void CopySummary(SimState state)
        {
            state.Result.CurrentMoney = state.Money;
            state.Result.TotalEarned = state.TotalEarned;
            state.Result.TotalSpent = state.TotalSpent;
            state.Result.ManualIncomeTotal = state.ManualIncomeTotal;
            state.Result.CustomerIncomeTotal = state.CustomerIncomeTotal;
            state.Result.ManualPassiveRatio = CalculateManualPassiveRatio(state.ManualIncomeTotal, state.CustomerIncomeTotal);
            state.Result.ActivePcCount = state.Pcs.Count;
            state.Result.AveragePcQuality = CalculateAverageQuality(state.Pcs);
            state.Result.BestPcRevenue = state.BestPcRevenue;
            state.Result.CustomersServed = state.CustomersServed;
            state.Result.MarketRefreshCount = state.MarketRefreshCount;
            state.Result.UnlockedHardwareTier = state.UnlockedHardwareTier;
            state.Result.CompletedResearchCount = state.CompletedResearchIds.Count;
            state.Result.ActiveResearchId = state.ActiveResearch != null ? state.ActiveResearch.ResearchId : string.Empty;
            state.Result.ResearchPointsEarned = state.ResearchPointsEarned;
            state.Result.ManualUpgradesOwned = state.ManualUpgradesOwned;
            state.Result.PcStorePurchases = state.PcStorePurchases;
        }

        /// <summary>
        /// Compares the run with fixed pacing targets. A milestone that was never reached is still
        /// negative and counts as too slow. The ratio, PC-count and research-count checks read the
        /// final summary, which matches minute 30 only for the default duration.
        /// </summary>
        private static void AddWarnings(SimState state)
        {
            BalanceSimulationResult result = state.Result;
            if (result.Milestones.TimeToOpenCafe < 0f || result.Milestones.TimeToOpenCafe > 12f * 60f)
            {
                result.Warnings.Add("Open Cafe slower than 12 min.");
            }
            if (result.Milestones.TimeToResearchUnlock < 0f || result.Milestones.TimeToResearchUnlock > 15f * 60f)
            {
                result.Warnings.Add("Research not unlocked by 15 min.");
            }
            // The starter PC counts as a purchase in the minute-0 row. This check therefore passes
            // whenever the starter was bought and warns otherwise, including when PC-store
            // simulation is off.
            if (!HasPcStorePurchaseByMinute(result, 12))
            {
                result.Warnings.Add("No PCStore purchase by 12 min.");
            }
            if (GetPassiveRatioAtMinute(result, 20) < 0.30f)
            {
                result.Warnings.Add("Passive income below 30% at 20 min.");
            }
            if (result.ManualPassiveRatio < 0.55f)
            {
                result.Warnings.Add("Passive income below 55% at 30 min.");
            }
            if (result.ActivePcCount < 2)
            {
                result.Warnings.Add("Less than 2 active PCs by 30 min.");
            }
            else if (result.ActivePcCount > 5)
            {
                result.Warnings.Add("More than 5 active PCs by 30 min.");
            }
            if (result.CompletedResearchCount < 2)
            {
                result.Warnings.Add("Research completed less than 2 by 30 min.");
            }
            else if (result.CompletedResearchCount > 6)
            {
                result.Warnings.Add("Research completed more than 6 by 30 min.");
            }
            // Flags hoarding: cash above twice lifetime spending and above 500, provided anything
            // was spent. Example: spent 400 while holding 900 warns.
            if (result.TotalSpent > BigDouble.Zero && result.CurrentMoney > result.TotalSpent * 2d && result.CurrentMoney > new BigDouble(500d))
            {
                result.Warnings.Add("Money idle/unspent too high.");
            }
        }

        /// <summary>
        /// Any row at or before the given minute with a purchase count above zero passes.
        /// </summary>
        private static bool HasPcStorePurchaseByMinute(BalanceSimulationResult result, int minute)
        {
            for (int i = 0; i < result.TimelineRows.Count; i++)
            {
                BalanceSimulationTimelineRow row = result.TimelineRows[i];
                if (row.TimeMinute <= minute && row.PcStorePurchases > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rows are in ascending minute order, so this keeps the last row at or before the minute,
        /// which is that minute's row when it exists. A run shorter than the minute uses its final
        /// row, and no rows give 0.
        /// </summary>
        private static float GetPassiveRatioAtMinute(BalanceSimulationResult result, int minute)
        {
            BalanceSimulationTimelineRow selected = null;
            for (int i = 0; i < result.TimelineRows.Count; i++)
            {
                BalanceSimulationTimelineRow row = result.TimelineRows[i];
                if (row.TimeMinute <= minute)
                {
                    selected = row;
                }
            }
            return selected != null ? selected.ManualPassiveRatio : 0f;
        }

        /// <summary>
        /// Returns the customer, or passive, share of combined income, clamped to 0–1: manual 300
        /// and customer 700 give 0.7. No income at all gives 0.
        /// </summary>
        private static float CalculateManualPassiveRatio(BigDouble manual, BigDouble customer)
        {
            BigDouble total = manual + customer;
            if (total <= BigDouble.Zero)
            {
                return 0f;
            }
            return (float)(customer / total).ToDoubleClamped(0d, 1d);
        }

        /// <summary>
        /// Sums as an integer, then divides as float: qualities 18 and 34 average to 26. No PCs
        /// give 0.
        /// </summary>
        private static float CalculateAverageQuality(List<SimPc> pcs)
        {
            if (pcs == null || pcs.Count == 0)
            {
                return 0f;
            }
            int total = 0;
            for (int i = 0; i < pcs.Count; i++)
            {
                total += pcs[i].Quality;
            }
            return (float)total / pcs.Count;
        }

        /// <summary>
        /// Does no check of its own. Every caller tests CanSpend first, so these purchases never
        /// take money below zero.
        /// </summary>
        private static void Spend(SimState state, BigDouble amount)
        {
            state.Money -= amount;
            state.TotalSpent += amount;
        }

        /// <summary>
        /// Ignores non-positive amounts, so they never reduce money or lifetime earnings.
        /// </summary>
        private static void Earn(SimState state, BigDouble amount)
        {
            if (amount <= BigDouble.Zero)
            {
                return;
            }
            state.Money += amount;
            state.TotalEarned += amount;
        }

        /// <summary>
        /// A negative amount is never spendable; a zero cost always is.
        /// </summary>
        private static bool CanSpend(SimState state, BigDouble amount)
        {
            return amount >= BigDouble.Zero && state.Money >= amount;
        }

        /// <summary>
        /// Clicks per second for each profile. Normal, and any profile not listed, uses 0.5.
        /// </summary>
        private static float GetClickRate(BalanceSimulationPlayerProfile profile)
        {
            switch (profile)
            {
                case BalanceSimulationPlayerProfile.Passive:
                    return 0.05f;
                case BalanceSimulationPlayerProfile.ActiveClicker:
                    return 2f;
                case BalanceSimulationPlayerProfile.OptimizedBuyer:
                    return 0.75f;
                default:
                    return 0.5f;
            }
        }

        /// <summary>
        /// Scales research point gain: Passive 0.75, OptimizedBuyer 1.2, all others 1.
        /// </summary>
        private static float GetResearchFocusMultiplier(BalanceSimulationPlayerProfile profile)
        {
            switch (profile)
            {
                case BalanceSimulationPlayerProfile.Passive:
                    return 0.75f;
                case BalanceSimulationPlayerProfile.OptimizedBuyer:
                    return 1.2f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Seconds between PC-store checks for each profile.
        /// </summary>
        private static float GetPcStoreCheckInterval(BalanceSimulationPlayerProfile profile)
        {
            switch (profile)
            {
                case BalanceSimulationPlayerProfile.Passive:
                    return 90f;
                case BalanceSimulationPlayerProfile.OptimizedBuyer:
                    return 10f;
                default:
                    return 30f;
            }
        }

        /// <summary>
        /// Maps an upgrade id to the amount added to the manual multiplier. double is tested first,
        /// so an id containing both double and hold adds 1. fasthold is tested before hold because
        /// it contains it. An id matching none adds its 1-based list position, so the third upgrade
        /// adds 3.
        /// </summary>
        private static float GetManualUpgradeMultiplierBonus(string upgradeId, int upgradeIndex)
        {
            string key = NormalizeKey(upgradeId);
            if (key.Contains("double"))
            {
                return 1f;
            }
            if (key.Contains("fasthold"))
            {
                return 2.5f;
            }
            if (key.Contains("hold"))
            {
                return 1.5f;
            }
            return Mathf.Max(0.5f, upgradeIndex + 1);
        }

        /// <summary>
        /// Records the first time each upgrade kind is bought, using the same matching order as the
        /// bonus.
        /// </summary>
        private static void SetManualUpgradeMilestone(SimState state, string upgradeId)
        {
            string key = NormalizeKey(upgradeId);
            if (key.Contains("double") && state.Result.Milestones.TimeToDoubleClick < 0f)
            {
                state.Result.Milestones.TimeToDoubleClick = state.TimeSeconds;
            }
            else if (key.Contains("fasthold") && state.Result.Milestones.TimeToFastHold < 0f)
            {
                state.Result.Milestones.TimeToFastHold = state.TimeSeconds;
            }
            else if (key.Contains("hold") && state.Result.Milestones.TimeToHoldClick < 0f)
            {
                state.Result.Milestones.TimeToHoldClick = state.TimeSeconds;
            }
        }

        /// <summary>
        /// Turns database entries into simulation projects in database order. For A-or-B choices it
        /// uses the first choice's effects and that choice's money cost override when present. A
        /// null or empty database leaves the plan empty, so no research ever starts.
        /// </summary>
        private static List<SimResearch> BuildResearchPlan(BalanceConfig balance, ResearchDatabase database)
        {
            List<SimResearch> plan = new List<SimResearch>();
            if (database != null)
            {
                IReadOnlyList<ResearchDefinition> runtimeDefinitions = database.GetAll();
                for (int i = 0; i < runtimeDefinitions.Count; i++)
                {
                    ResearchDefinition definition = runtimeDefinitions[i];
                    if (definition != null)
                    {
                        IReadOnlyList<ResearchEffectDefinition> effects = definition.SingleChoiceEffects;
                        BigDouble cost = definition.MoneyCost;
                        if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB && definition.Choices.Count > 0)
                        {
                            ResearchChoiceDefinition firstChoice = definition.Choices[0];
                            effects = firstChoice.Effects;
                            if (firstChoice.HasMoneyCostOverride)
                            {
                                cost = firstChoice.OptionalMoneyCostOverride;
                            }
                        }
                        plan.Add(new SimResearch(
                            definition.ResearchId,
                            definition.DisplayName,
                            cost,
                            definition.RequiredResearchPoints,
                            CopyConditions(definition.UnlockConditions),
                            CopyEffects(effects)));
                    }
                }

                if (plan.Count > 0)
                {
                    ApplyResearchBalance(plan, balance);
                    return plan;
                }
            }

            return plan;
        }

        /// <summary>
        /// The index is the plan position, which the config's research cost and point curves take
        /// as input.
        /// </summary>
        private static void ApplyResearchBalance(List<SimResearch> plan, BalanceConfig balance)
        {
            if (plan == null || balance == null)
            {
                return;
            }

            for (int i = 0; i < plan.Count; i++)
            {
                plan[i].ApplyGeneratedBalance(balance, i);
            }
        }

        /// <summary>
        /// Returns a new list without null entries; a null source gives an empty list.
        /// </summary>
        private static List<ResearchUnlockCondition> CopyConditions(IReadOnlyList<ResearchUnlockCondition> source)
        {
            List<ResearchUnlockCondition> copy = new List<ResearchUnlockCondition>();
            if (source == null)
            {
                return copy;
            }
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i] != null)
                {
                    copy.Add(source[i]);
                }
            }
            return copy;
        }

        /// <summary>
        /// Same filtering as CopyConditions, applied to effects.
        /// </summary>
        private static List<ResearchEffectDefinition> CopyEffects(IReadOnlyList<ResearchEffectDefinition> source)
        {
            List<ResearchEffectDefinition> copy = new List<ResearchEffectDefinition>();
            if (source == null)
            {
                return copy;
            }
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i] != null)
                {
                    copy.Add(source[i]);
                }
            }
            return copy;
        }

        /// <summary>
        /// Lowercases and keeps only ASCII letters and digits, so Fast_Hold and fast-hold both
        /// become fasthold. Null or whitespace input gives a result that contains none of the
        /// matched fragments.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(value.Length);
            string lower = value.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// All mutable state of one run, filled from the supplied sources, with built-in defaults
        /// for every missing one.
        /// </summary>
        private sealed class SimState
        {
            public SimState(BalanceSimulationConfig config, BalanceSimulationPlayerProfile playerProfile, BalanceConfig balanceConfig, PcComponentCatalog componentCatalog, ResearchDatabase researchDatabase, MarketGenerationConfig marketGenerationConfig)
            {
                BalanceConfig = balanceConfig;
                ComponentCatalog = componentCatalog;
                Profile = playerProfile;
                // Defaults without a config: 30 minutes, 1-second ticks, every subsystem on and
                // seed 1998.
                DurationMinutes = config != null ? config.DurationMinutes : 30;
                TickSeconds = config != null ? config.TickSeconds : 1f;
                SimulateManualClicks = config == null || config.SimulateManualClicks;
                SimulateCustomers = config == null || config.SimulateCustomers;
                SimulateResearch = config == null || config.SimulateResearch;
                SimulatePcStorePurchases = config == null || config.SimulatePcStorePurchases;
                Random = new SimRandom(config != null ? config.RandomSeed : 1998);
                // Defaults without a balance config: 1000 money, revenue 1, arrivals every 18–28
                // seconds and sessions of 60–90 seconds.
                Money = balanceConfig != null ? balanceConfig.StartingMoney : new BigDouble(1000d);
                StarterRevenue = balanceConfig != null ? balanceConfig.StarterRevenue : new BigDouble(1d);
                CustomerIntervalMinSeconds = balanceConfig != null ? balanceConfig.CustomerIntervalRange.x : 18f;
                CustomerIntervalMaxSeconds = balanceConfig != null ? balanceConfig.CustomerIntervalRange.y : 28f;
                CustomerSessionMinSeconds = balanceConfig != null ? balanceConfig.CustomerSessionDurationRange.x : 60f;
                CustomerSessionMaxSeconds = balanceConfig != null ? balanceConfig.CustomerSessionDurationRange.y : 90f;
                CustomerIntervalMultiplier = balanceConfig != null ? balanceConfig.CustomerIntervalMultiplier : 1f;
                SessionDurationMultiplier = balanceConfig != null ? balanceConfig.CustomerSessionDurationMultiplier : 1f;
                // The market config wins over the balance config, with 300 seconds as the last
                // resort. The first refresh comes one full period in.
                MarketRefreshSeconds = marketGenerationConfig != null
                    ? marketGenerationConfig.RefreshSeconds
                    : balanceConfig != null ? balanceConfig.MarketRefreshSeconds : 300f;
                NextMarketRefreshSeconds = MarketRefreshSeconds;
                // The config's research speed multiplier is folded into the base rate here. The
                // separate ResearchSpeedMultiplier field starts at 1 and only research effects
                // raise it.
                ResearchPointsPerSecond = balanceConfig != null ? balanceConfig.InternOutputPerSecond * balanceConfig.ResearchSpeedMultiplier : 1f;
                ResearchPlan = BuildResearchPlan(balanceConfig, researchDatabase);
                RevenueCalculator = new PcRevenueCalculator(RuntimeDefaultPcData.CreateStarterComponents(), balanceConfig);

                // Null upgrade entries are dropped, so index-based bonuses count only non-null
                // entries.
                if (balanceConfig != null && balanceConfig.ManualUpgradeCosts != null)
                {
                    for (int i = 0; i < balanceConfig.ManualUpgradeCosts.Count; i++)
                    {
                        ManualUpgradeCostBalance upgrade = balanceConfig.ManualUpgradeCosts[i];
                        if (upgrade != null)
                        {
                            ManualUpgradeCosts.Add(upgrade);
                        }
                    }
                }

                Result.PlayerProfile = Profile;
                Result.DurationMinutes = DurationMinutes;
                Result.TickSeconds = TickSeconds;
            }

            public BalanceConfig BalanceConfig { get; }
            public PcComponentCatalog ComponentCatalog { get; }
            public BalanceSimulationPlayerProfile Profile { get; }
            public int DurationMinutes { get; }
            public float TickSeconds { get; }
            public bool SimulateManualClicks { get; }
            public bool SimulateCustomers { get; }
            public bool SimulateResearch { get; }
            public bool SimulatePcStorePurchases { get; }
            public SimRandom Random { get; }
            public List<SimResearch> ResearchPlan { get; }
            public List<SimPc> Pcs { get; } = new List<SimPc>();
            public List<float> CustomerSessions { get; } = new List<float>();
            public List<ManualUpgradeCostBalance> ManualUpgradeCosts { get; } = new List<ManualUpgradeCostBalance>();
            public HashSet<string> CompletedResearchIds { get; } = new HashSet<string>();
            public PcRevenueCalculator RevenueCalculator { get; }
            public BigDouble Money;
            public BigDouble TotalEarned;
            public BigDouble TotalSpent;
            public BigDouble ManualIncomeTotal;
            public BigDouble CustomerIncomeTotal;
            public BigDouble StarterRevenue;
            public float TimeSeconds;
            public float ManualClickAccumulator;
            /// <summary>
            /// MaxValue keeps customers away until opening the cafe schedules the first one.
            /// </summary>
            public float NextCustomerSeconds = float.MaxValue;
            public int SuccessfulManualClicks;
            public int ManualUpgradesOwned;
            public float ManualIncomeMultiplier = 1f;
            public int CustomersServed;
            public float CustomerIncomeMultiplier = 1f;
            public float CustomerIntervalMinSeconds;
            public float CustomerIntervalMaxSeconds;
            public float CustomerSessionMinSeconds;
            public float CustomerSessionMaxSeconds;
            public float CustomerIntervalMultiplier = 1f;
            public float SessionDurationMultiplier = 1f;
            public int PcStorePurchases;
            /// <summary>
            /// The first PC-store check happens at 60 seconds.
            /// </summary>
            public float NextPcStoreCheckSeconds = 60f;
            public int UnlockedHardwareTier;
            public bool CafeOpen;
            public bool ResearchUnlocked;
            public float MarketRefreshSeconds;
            public float NextMarketRefreshSeconds;
            public int MarketRefreshCount;
            public float ResearchSpeedMultiplier = 1f;
            public float ResearchPointsPerSecond;
            public float ResearchPointsEarned;
            public float ActiveResearchProgress;
            public SimResearch ActiveResearch;
            public BalanceSimulationResult Result { get; } = new BalanceSimulationResult();

            /// <summary>
            /// Highest revenue among owned PCs, recomputed on every read; zero when no PC exists.
            /// </summary>
            public BigDouble BestPcRevenue
            {
                get
                {
                    BigDouble best = BigDouble.Zero;
                    for (int i = 0; i < Pcs.Count; i++)
                    {
                        if (Pcs[i].Revenue > best)
                        {
                            best = Pcs[i].Revenue;
                        }
                    }
                    return best;
                }
            }

            /// <summary>
            /// Customers are seated only while sessions are fewer than PCs, and the PC count only
            /// grows, so the index is normally below the count. The modulo keeps it in range either
            /// way.
            /// </summary>
            public BigDouble GetCustomerPcRevenue(int sessionIndex)
            {
                if (Pcs.Count == 0)
                {
                    return BigDouble.Zero;
                }
                return Pcs[sessionIndex % Pcs.Count].Revenue;
            }
        }

        /// <summary>
        /// An owned PC, with revenue floored at zero and quality clamped to 0–100.
        /// </summary>
        private sealed class SimPc
        {
            public SimPc(BigDouble revenue, int quality)
            {
                Revenue = revenue < BigDouble.Zero ? BigDouble.Zero : revenue;
                Quality = Mathf.Clamp(quality, 0, 100);
            }

            public BigDouble Revenue { get; }
            public int Quality { get; }
        }

        /// <summary>
        /// A purchase candidate. Price and revenue are stored as given; only quality is clamped.
        /// </summary>
        private sealed class SimPcOffer
        {
            public SimPcOffer(BigDouble price, BigDouble revenue, int quality)
            {
                Price = price;
                Revenue = revenue;
                Quality = Mathf.Clamp(quality, 0, 100);
            }

            public BigDouble Price { get; }
            public BigDouble Revenue { get; }
            public int Quality { get; }
        }

        /// <summary>
        /// A mutable copy of a research definition, so balance scaling can change cost and points
        /// without changing the database definition.
        /// </summary>
        private sealed class SimResearch
        {
            public SimResearch(string researchId, string displayName, BigDouble cost, float requiredResearchPoints, List<ResearchUnlockCondition> conditions, List<ResearchEffectDefinition> effects)
            {
                // Blank ids become research_unknown. Several blank entries share that id, so
                // completing one marks them all as completed.
                ResearchId = string.IsNullOrWhiteSpace(researchId) ? "research_unknown" : researchId;
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? ResearchId : displayName;
                Cost = cost < BigDouble.Zero ? BigDouble.Zero : cost;
                RequiredResearchPoints = requiredResearchPoints < 0f ? 0f : requiredResearchPoints;
                Conditions = conditions ?? new List<ResearchUnlockCondition>();
                Effects = effects ?? new List<ResearchEffectDefinition>();
            }

            public string ResearchId { get; }
            public string DisplayName { get; }
            public BigDouble Cost { get; private set; }
            public float RequiredResearchPoints { get; private set; }
            public List<ResearchUnlockCondition> Conditions { get; }
            public List<ResearchEffectDefinition> Effects { get; }

            /// <summary>
            /// Fills a missing cost or point requirement from the config curves by plan index, then
            /// applies the config adjustments to every entry. The entry at index 0 never gets a
            /// generated cost, so a zero cost there stays zero before adjustment.
            /// </summary>
            public void ApplyGeneratedBalance(BalanceConfig balance, int index)
            {
                if (balance == null)
                {
                    return;
                }

                if (Cost <= BigDouble.Zero && index > 0)
                {
                    Cost = balance.GetResearchCost(index);
                }
                if (RequiredResearchPoints <= 0f)
                {
                    RequiredResearchPoints = balance.GetRequiredResearchPoints(index);
                }

                Cost = balance.GetAdjustedResearchCost(Cost);
                RequiredResearchPoints = balance.GetAdjustedResearchPoints(RequiredResearchPoints);
            }
        }

        /// <summary>
        /// A thin wrapper over System.Random, seeded once per run, so the same seed replays the
        /// same customer arrivals and session lengths.
        /// </summary>
        private sealed class SimRandom
        {
            private readonly System.Random random;

            public SimRandom(int seed)
            {
                random = new System.Random(seed);
            }

            /// <summary>
            /// Returns a uniform value in [min, max), swapping reversed bounds first; equal bounds
            /// return min.
            /// </summary>
            public float Range(float min, float max)
            {
                if (max < min)
                {
                    float swap = min;
                    min = max;
                    max = swap;
                }
                return min + (float)random.NextDouble() * (max - min);
            }
        }
    }
}
