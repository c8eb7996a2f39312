/*
 * Defines a read-only progress value for one research and a receipt snapshot that gathers current
 * rates and settings from the game context. Capture allocates five-entry arrays for hire costs and
 * trait values, indexed by casting 0 to 4 to ResearcherType and PcTraitType. It fills each group
 * only when the matching service exists, so a missing service leaves zeros instead of failing.
 * Only the active PCs contribute to the per-slot sums and maxima.
 */
using System;
using System.Collections.Generic;
using Numbers = InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// ResearchService builds one of these for the active research, or an empty one when no
    /// research is active.
    /// </summary>
    public readonly struct ResearchProgressSnapshot
    {
        /// <summary>Research definition identifier for this progress entry.</summary>
        public string ResearchId { get; }

        /// <summary>Accumulated research points.</summary>
        public float CurrentPoints { get; }

        /// <summary>Research points required to complete.</summary>
        public float RequiredPoints { get; }

        /// <summary>True when the research is complete.</summary>
        public bool IsComplete { get; }

        /// <summary>True when the research has been discovered.</summary>
        public bool IsDiscovered { get; }

        /// <summary>Creates a progress snapshot that is not marked as discovered.</summary>
        public ResearchProgressSnapshot(string researchId, float currentPoints, float requiredPoints, bool isComplete)
            : this(researchId, currentPoints, requiredPoints, isComplete, false)
        {
        }

        /// <summary>Creates a progress snapshot for one research entry.</summary>
        public ResearchProgressSnapshot(
            string researchId,
            float currentPoints,
            float requiredPoints,
            bool isComplete,
            bool isDiscovered)
        {
            // A null id becomes empty; the point values are stored as given.
            ResearchId = researchId ?? string.Empty;
            CurrentPoints = currentPoints;
            RequiredPoints = requiredPoints;
            IsComplete = isComplete;
            IsDiscovered = isDiscovered;
        }
    }

    /// <summary>
    /// Coarse snapshot of the rates a before/after research receipt compares: customers,
    /// earning, research, PCs and hardware. Read-only; it raises no gameplay events.
    /// </summary>
    public struct ResearchReceiptSnapshot
    {
        /// <summary>
        /// Sum of customer income per second over active slots.
        /// </summary>
        public Numbers.BigDouble CustomerPerSecond;
        /// <summary>
        /// Customer income multiplier times PC output multiplier.
        /// </summary>
        public float CustomerPayMultiplier;
        /// <summary>
        /// Mean arrival and session seconds from the customer service. The first of each pair is
        /// read with false and the second with true.
        /// </summary>
        public float ArrivalSeconds;
        public float PeakArrivalSeconds;
        public float VisitSeconds;
        public float NightVisitSeconds;

        /// <summary>
        /// Highest income per click over active slots.
        /// </summary>
        public Numbers.BigDouble BestClick;
        /// <summary>
        /// Hold and hover click settings taken from the modifiers.
        /// </summary>
        public bool HoldUnlocked;
        public float HoldInterval;
        public float HoverInterval;

        /// <summary>
        /// Staff research output, which includes the manual zone multiplier but not manual base
        /// output, followed by manual output per second.
        /// </summary>
        public float ResearchPerSecond;
        public float ManualResearchPerSecond;
        /// <summary>
        /// PointShare is the point requirement multiplier. PriceShare is 1 minus the research cost
        /// reduction, so a reduction of 0.2 gives 0.8.
        /// </summary>
        public float PointShare;
        public float PriceShare;
        /// <summary>
        /// Package chances and output multipliers for two- and three-research packages.
        /// </summary>
        public float DualChance;
        public float DualSpeed;
        public float TripleChance;
        public float TripleSpeed;
        /// <summary>
        /// Hire cost per researcher type, indexed by the type's numeric value from 0 to 4.
        /// </summary>
        public Numbers.BigDouble[] HireCosts;
        public float ManualFullCharge;

        /// <summary>
        /// Per-trait values indexed 0 to 4 by trait number. Best rates are maxima over active PCs.
        /// </summary>
        public float[] TraitMagnitudes;
        public float[] TraitBestRates;
        public float[] TraitRateMultipliers;

        /// <summary>
        /// Packet Storm duration, income multiplier, end-of-storm session multiplier and chance
        /// multiplier.
        /// </summary>
        public float LagSeconds;
        public double LagIncomeMultiplier;
        public float LagAddMultiplier;
        public float LagChanceMultiplier;

        /// <summary>
        /// OpenPcs is the network's visible slot count, not a count of active PCs.
        /// </summary>
        public int OpenPcs;
        public int HallSeats;
        /// <summary>
        /// StoreShare and BuildShare are 1 minus the matching price reductions.
        /// </summary>
        public float StoreShare;
        public float BuildShare;
        public float ReadyQuality;
        public float BuildQuality;

        /// <summary>
        /// Temp Files ceiling in megabytes, summed over active slots.
        /// </summary>
        public Numbers.BigDouble JunkCap;
        public int DefragParallel;
        public float DefragReclaimed;
        public int DefragMaxLevel;
        public float DefragHand;
        public float DefragAuto;

        /// <summary>
        /// Canteen, auto builder, licence and franchise values; each stays zero when its source is
        /// absent.
        /// </summary>
        public int CanteenSlots;
        public float CanteenBuy;
        public float CanteenMoney;
        public float CanteenStrength;
        public int AutoBuilderTier;
        public int LicenceQualityMargin;
        public float LanTablemateBonus;
        public float FranchiseMissedCallShare;
        public float FranchiseCallInterval;

        /// <summary>
        /// Copies the current values from the context: summed customer income and Temp Files
        /// ceiling over active PCs, best click and best trait rates, and modifier values.
        /// </summary>
        public static ResearchReceiptSnapshot Capture(InternetCafeGameContext context)
        {
            // The arrays are allocated before the null check, so even a null context yields a
            // snapshot with five-entry arrays and zero values.
            ResearchReceiptSnapshot snapshot = new ResearchReceiptSnapshot
            {
                CustomerPerSecond = Numbers.BigDouble.Zero,
                BestClick = Numbers.BigDouble.Zero,
                JunkCap = Numbers.BigDouble.Zero,
                HireCosts = new Numbers.BigDouble[5],
                TraitMagnitudes = new float[5],
                TraitBestRates = new float[5],
                TraitRateMultipliers = new float[5],
            };
            if (context == null)
            {
                return snapshot;
            }

            ResearchService research = context.Research;
            ResearchModifiers modifiers = research != null ? research.Modifiers : null;

            IReadOnlyList<PcSlotRuntime> slots = context.Pcs != null
                ? context.Pcs.Slots
                : null;
            // Only active slots contribute. Each service is checked separately, so a missing one
            // leaves only its own fields at zero.
            for (int index = 0; slots != null && index < slots.Count; index++)
            {
                PcSlotRuntime slot = slots[index];
                if (slot == null || !slot.IsActive)
                {
                    continue;
                }

                if (context.Customers != null)
                {
                    snapshot.CustomerPerSecond += context.Customers.GetIncomePerSecond(slot.SlotIndex);
                }

                if (context.ManualClick != null)
                {
                    snapshot.BestClick = Numbers.BigDouble.Max(
                        snapshot.BestClick,
                        context.ManualClick.GetIncomePerClick(slot.SlotIndex));
                }

                if (context.ComponentTraits != null)
                {
                    // Each trait index from 0 to 4 is cast to PcTraitType, and its effective rate
                    // on this PC is compared with the best so far.
                    for (int p = 0; p < 5; p++)
                    {
                        float rate = context.ComponentTraits.GetSnapshot(
                            slot.Pc,
                            (PcTraitType)p).EffectiveRate;
                        snapshot.TraitBestRates[p] = Math.Max(snapshot.TraitBestRates[p], rate);
                    }
                }

                if (context.Defrag != null)
                {
                    snapshot.JunkCap += context.Defrag.GetJunkCapMegabytes(slot.SlotIndex);
                }
            }

            if (context.Customers != null)
            {
                snapshot.ArrivalSeconds = context.Customers.GetMeanArrivalIntervalSeconds(false);
                snapshot.PeakArrivalSeconds = context.Customers.GetMeanArrivalIntervalSeconds(true);
                snapshot.VisitSeconds = context.Customers.GetMeanSessionSeconds(false);
                snapshot.NightVisitSeconds = context.Customers.GetMeanSessionSeconds(true);
            }

            if (modifiers != null)
            {
                // Filled only when research modifiers exist. Otherwise these fields stay zero,
                // including the shares that would normally sit near 1.
                snapshot.CustomerPayMultiplier = modifiers.CustomerIncomeMultiplier
                                               * modifiers.PcOutputMultiplier;
                snapshot.HoldUnlocked = modifiers.IsManualHoldUnlocked;
                snapshot.HoldInterval = modifiers.ManualHoldIntervalSeconds;
                snapshot.HoverInterval = modifiers.HoverClickIntervalSeconds;
                snapshot.PointShare = modifiers.ResearchPointRequirementMultiplier;
                snapshot.PriceShare = 1f - modifiers.ResearchCostReduction;
                snapshot.DualChance = modifiers.DualResearchPackageChance;
                snapshot.DualSpeed = modifiers.DualResearchOutputMultiplier;
                snapshot.TripleChance = modifiers.TripleResearchPackageChance;
                snapshot.TripleSpeed = modifiers.TripleResearchOutputMultiplier;
                for (int t = 0; t < 5; t++)
                {
                    PcTraitType trait = (PcTraitType)t;
                    snapshot.TraitMagnitudes[t] = modifiers.GetPcTraitMagnitude(trait);
                    snapshot.TraitRateMultipliers[t] = modifiers.GetPcTraitRateMultiplier(trait);
                }

                snapshot.LagSeconds = modifiers.PacketStormDurationSeconds;
                snapshot.LagIncomeMultiplier = modifiers.PacketStormCustomerIncomeMultiplier;
                snapshot.LagAddMultiplier = modifiers.PacketStormAddSessionSecondsOnEndMultiplier;
                snapshot.LagChanceMultiplier = modifiers.PacketStormChanceMultiplier;
                snapshot.HallSeats = modifiers.HallSeatCapacity;
                snapshot.StoreShare = 1f - modifiers.PcStorePriceReduction;
                snapshot.BuildShare = 1f - modifiers.BuildCostReduction;
                snapshot.ReadyQuality = modifiers.ReadyPcQualityMultiplier;
                snapshot.BuildQuality = modifiers.BuildQualityMultiplier;
                snapshot.DefragParallel = modifiers.DefragParallelDrives;
                snapshot.DefragReclaimed = modifiers.DefragReclaimedMultiplier;
                snapshot.LicenceQualityMargin = modifiers.LicenceGameQualityMargin;
                snapshot.LanTablemateBonus = modifiers.LicenceLanTablemateIncomeBonus;
                snapshot.FranchiseMissedCallShare = modifiers.FranchiseMissedCallRewardShare;
                snapshot.FranchiseCallInterval = modifiers.FranchiseCallIntervalMultiplier;
            }

            if (research != null)
            {
                // Research rates and full-charge manual output are read through ResearchService,
                // so they reflect the current charge and modifiers.
                snapshot.ResearchPerSecond = research.GetTotalResearchOutputPerSecond();
                snapshot.ManualResearchPerSecond = research.GetManualResearchOutputPerSecond();
                snapshot.ManualFullCharge = research.GetManualResearchFullChargeOutputPerSecond();
                // Index h is cast to ResearcherType, so the array order follows the type's numeric
                // values.
                for (int h = 0; h < 5; h++)
                {
                    snapshot.HireCosts[h] = research.GetResearcherCost((ResearcherType)h);
                }
            }

            if (context.Network != null)
            {
                // Open PCs come from the network service.
                snapshot.OpenPcs = context.Network.GetVisiblePcSlotCount();
            }

            // Defrag, canteen and auto builder values come straight from their services when those
            // services are present.
            if (context.Defrag != null)
            {
                snapshot.DefragMaxLevel = context.Defrag.MaxUpgradeLevel;
                snapshot.DefragHand = context.Defrag.HandMoveRewardMultiplier;
                snapshot.DefragAuto = context.Defrag.AutomationRewardMultiplier;
            }

            if (context.Canteen != null)
            {
                snapshot.CanteenSlots = context.Canteen.SlotCount;
                snapshot.CanteenBuy = context.Canteen.BuyChanceMultiplier;
                snapshot.CanteenMoney = context.Canteen.MoneyMultiplier;
                snapshot.CanteenStrength = context.Canteen.ProductEffectStrength;
            }

            if (context.AutoBuilder != null)
            {
                snapshot.AutoBuilderTier = context.AutoBuilder.TierLimit;
            }

            return snapshot;
        }
    }
}
