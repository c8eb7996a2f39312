/*
 * Holds the game's balance tuning as a Unity ScriptableObject asset: money amounts, intro goals,
 * income and cost multipliers, customer timing, market cadence, component and Ready PC pricing,
 * researcher hiring costs, Manual Research timing, hardware tiers, component categories and
 * per-tier trait rates. Designers edit the serialized private fields in the inspector. OnValidate
 * clamps many of them in place, and the public properties apply their own floors and fallbacks at
 * read time, so readers get usable values even from an asset that was never validated. The Get*
 * methods combine these values; most multiply a base amount through ScaleMoney, which turns any
 * non-positive amount or multiplier into zero. The TryGet* methods find hardware tiers and
 * component categories by linear search.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.Serialization;

namespace InternetCafeIdle
{
    /// <summary>
    /// The menu attribute lets designers create the asset from the Create menu. Readers share the
    /// values through a reference to the asset rather than through a singleton in this class.
    /// </summary>
    [CreateAssetMenu(
        fileName = "SO_PrototypeBalanceConfig",
        menuName = "Internet Cafe Idle/Balance/Balance Config",
        order = 140)]
    public sealed class BalanceConfig : ScriptableObject
    {
        /// <summary>
        /// Read through ToMoney, so a null or negative stored value reads as zero. OnValidate does
        /// not touch this field, so the inspector can still show a negative number.
        /// </summary>
        [Header("Economy")]
        [SerializeField]
        [Tooltip("Money available in a new prototype session.")]
        private BigDoubleSerialized startingMoney = new BigDoubleSerialized(1000d);

        /// <summary>
        /// Like startingMoney, read through ToMoney with no fallback. Zero is a legal result.
        /// </summary>
        [SerializeField]
        [Tooltip("Cost of the starter PC.")]
        private BigDoubleSerialized starterPcPrice = new BigDoubleSerialized(1000d);

        [SerializeField]
        [Tooltip("Baseline starter PC revenue per second.")]
        private BigDoubleSerialized starterRevenue = new BigDoubleSerialized(1d);

        /// <summary>
        /// Unlike the Economy amounts, a zero or negative value reads as 20. OnValidate also writes
        /// 20 back into the asset.
        /// </summary>
        [Header("Intro")]
        [SerializeField]
        [Tooltip("Setup money earned from the starter PC before the first intro money goal completes.")]
        private BigDoubleSerialized firstMoneyGoalAmount = new BigDoubleSerialized(20d);

        /// <summary>
        /// Uses the same fallback scheme as firstMoneyGoalAmount, with 250 as the replacement.
        /// </summary>
        [SerializeField]
        [Tooltip("Total setup income required before the cafe can be marked ready to open.")]
        private BigDoubleSerialized openingReadinessAmount = new BigDoubleSerialized(250d);

        /// <summary>
        /// Blank or whitespace-only ids read as this same default. Surrounding whitespace is
        /// trimmed both in the getter and in OnValidate.
        /// </summary>
        [SerializeField]
        [Tooltip("Processor component id required by the first intro upgrade step.")]
        private string firstTutorialPartId = "cpu_amx_k6x_266";

        /// <summary>
        /// The getter only turns negatives into 0, so a value between 0 and 1 passes through
        /// unchanged.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Growth base of the exponential PC revenue curve. 1.125 means each +1 weighted quality point above the starter build multiplies PC revenue by 1.125 (+12.5%).")]
        private float pcRevenueGainMultiplier = 1.125f;

        /// <summary>
        /// The getter returns 1.15 for any value of 1 or less. OnValidate only floors the stored
        /// value at 0, so a stored 0.9 stays in the asset but reads as 1.15.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Growth base of component purchase prices above each category's starter part. 1.15 means each +1 component quality point multiplies its price by 1.15 (+15%).")]
        private float pcPriceGainMultiplier = 1.15f;

        /// <summary>
        /// Each income Get* method multiplies this by its own category multiplier before scaling. A
        /// value of 0 makes every such result zero through ScaleMoney.
        /// </summary>
        [SerializeField]
        [Tooltip("Global multiplier applied to income values that read this balance config.")]
        private float globalIncomeMultiplier = 1f;

        /// <summary>
        /// Multiplied into every cost in this class, including researcher hiring costs. Zero makes
        /// all of those costs zero.
        /// </summary>
        [SerializeField]
        [Tooltip("Global multiplier applied to costs that read this balance config.")]
        private float globalCostMultiplier = 1f;

        [Header("Manual")]
        [SerializeField]
        [Tooltip("Multiplier applied to manual upgrade costs when a reader uses balance-adjusted upgrade costs.")]
        private float manualUpgradeCostMultiplier = 1f;

        [SerializeField]
        [Tooltip("Multiplier applied to manual click income before research modifiers.")]
        private float manualIncomeMultiplier = 1f;

        /// <summary>
        /// Used as the divisor in GetAdjustedManualIncome. Any non-positive value reads as 1, so
        /// the division never divides by zero or by a negative number.
        /// </summary>
        [SerializeField]
        [Tooltip("PC revenue value that produces $1 manual click income before manual/research multipliers.")]
        private BigDoubleSerialized manualIncomeReferenceRevenue = new BigDoubleSerialized(1d);

        /// <summary>
        /// Used by GetManualClickBaseIncome as a divisor. Both the getter and OnValidate keep it at
        /// 1 or more.
        /// </summary>
        [SerializeField]
        [Min(1)]
        [Tooltip("Clicks used by cost-based income calculations that convert a PC's total part cost into a base income unit.")]
        private int manualClickAmortizationClicks = 155;

        /// <summary>
        /// Exposed as-is through ManualUpgradeCosts, with no per-entry checks in this class.
        /// </summary>
        [SerializeField]
        [Tooltip("Manual upgrade prototype costs.")]
        private List<ManualUpgradeCostBalance> manualUpgradeCosts = new List<ManualUpgradeCostBalance>();

        /// <summary>
        /// Applied only by GetAdjustedResearchCost, together with the global cost multiplier.
        /// </summary>
        [Header("Research")]
        [SerializeField]
        [Tooltip("Multiplier applied to research money costs at runtime.")]
        private float researchMoneyCostMultiplier = 1f;

        /// <summary>
        /// Applied by GetAdjustedResearchPoints. Unlike money costs, research points ignore the
        /// global cost multiplier.
        /// </summary>
        [SerializeField]
        [Tooltip("Multiplier applied to research point requirements at runtime.")]
        private float researchPointRequirementMultiplier = 1f;

        [SerializeField]
        [Tooltip("Multiplier applied to research output speed before research modifiers.")]
        private float researchSpeedMultiplier = 1f;

        /// <summary>
        /// Read through ToMoney with no fallback, so an unset or negative value makes opening the
        /// cafe cost zero.
        /// </summary>
        [SerializeField]
        [Tooltip("Research/payment cost for opening the cafe.")]
        private BigDoubleSerialized openInternetCafeCost = new BigDoubleSerialized(1000d);

        [Header("Customer")]
        [SerializeField]
        [Tooltip("Multiplier applied to customer income before research modifiers.")]
        private float customerIncomeMultiplier = 1f;

        /// <summary>
        /// Floored at 0.01 both at read time and in OnValidate, so a reader dividing by it never
        /// divides by zero.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Divides PC revenue to produce base customer income per second before customer/research/network multipliers.")]
        private float customerBaseIncomeDivisor = 1f;

        /// <summary>
        /// GetCustomerTickBaseIncome multiplies the per-click income by this value.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Legacy cost-based customer helper. Current runtime customer income uses Customer Base Income Divisor.")]
        private float customerIncomeClicksPerSecond = 1f;

        [SerializeField]
        [Tooltip("Multiplier applied to customer spawn intervals before research modifiers.")]
        private float customerIntervalMultiplier = 1f;

        [SerializeField]
        [Tooltip("Multiplier applied to customer session duration before research modifiers.")]
        private float customerSessionDurationMultiplier = 1f;

        /// <summary>
        /// This and the three ranges below go through NormalizeRange on every read and in
        /// OnValidate. A non-positive end falls back to its default, and max is never below min.
        /// </summary>
        [SerializeField]
        [Tooltip("Base customer spawn interval range after the first customer.")]
        private Vector2 customerIntervalRange = new Vector2(12f, 18f);

        [SerializeField]
        [Tooltip("Base customer session duration range.")]
        private Vector2 customerSessionDurationRange = new Vector2(90f, 150f);

        /// <summary>
        /// The getter keeps both ends at 0.1 or more, with max no smaller than min.
        /// </summary>
        [SerializeField]
        [Tooltip("Fallback seconds a customer spends walking from the cafe entrance to the assigned desk, used only when the cafe world cannot measure the walk (no Cafe View, headless runs, tests). Normally the time is the walk distance / Customer Walk Speed.")]
        private Vector2 customerArrivalDurationRange = new Vector2(10.5f, 16.5f);

        [SerializeField]
        [Tooltip("Fallback seconds a customer spends leaving the assigned desk after their session ends, used only when the cafe world cannot measure the walk. Normally the time is the walk distance / Customer Walk Speed.")]
        private Vector2 customerDepartureDurationRange = new Vector2(8f, 12f);

        /// <summary>
        /// Floored at 0.1 so that distance / speed stays finite.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Base walk speed of every cafe customer in world units per second: arrivals, departures and Canteen / Water Cooler trip legs take walk distance / speed, so far desks take longer.")]
        private float customerWalkSpeed = 2.6f;

        /// <summary>
        /// Clamped to 0..0.3 in the getter as well as by the Range attribute, because Range only
        /// limits the inspector slider.
        /// </summary>
        [SerializeField]
        [Range(0f, 0.3f)]
        [Tooltip("Per-customer walk speed spread (0.08 = each customer walks a fixed 92%..108% of Customer Walk Speed, chosen from the customer id). Keep it small so nobody visibly runs or crawls.")]
        private float customerWalkSpeedVariation = 0.08f;

        /// <summary>
        /// Negatives read as 0.
        /// </summary>
        [Header("Market")]
        [SerializeField]
        [Tooltip("Flat bonus reserved for market discount chance readers.")]
        private float marketDiscountChanceBonus = 0f;

        /// <summary>
        /// The getter returns 90 for zero or less, while OnValidate floors the stored value at 0.1.
        /// A validated asset therefore reads 0.1, and an unvalidated 0 reads 90.
        /// </summary>
        [SerializeField]
        [Tooltip("Market refresh cadence in seconds.")]
        private float marketRefreshSeconds = 90f;

        [Header("Components / PCStore")]
        [SerializeField]
        [Tooltip("Multiplier applied to component prices where BalanceConfig is hooked.")]
        private float componentPriceMultiplier = 1f;

        /// <summary>
        /// Kept at 1 or more, so the early price factor can only raise prices.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Maximum extra price multiplier for early component upgrades. It fades smoothly to 1 by Early Component Price End Quality.")]
        private float earlyComponentPriceMaxMultiplier = 2f;

        /// <summary>
        /// Clamped to 1..100 at read time and in OnValidate, matching the Range attribute.
        /// </summary>
        [SerializeField]
        [Range(1, 100)]
        [Tooltip("Component quality where the early upgrade price multiplier has fully faded back to 1.")]
        private int earlyComponentPriceEndQuality = 60;

        [SerializeField]
        [Tooltip("Whether the guided tutorial component also receives the early price multiplier.")]
        private bool earlyComponentPriceAffectsTutorialPart = false;

        /// <summary>
        /// Scales generated Ready PC prices in GetAdjustedReadyPcPrice, multiplied with the global
        /// cost multiplier.
        /// </summary>
        [SerializeField]
        [Tooltip("Multiplier applied to generated Ready PC prices where BalanceConfig is hooked.")]
        private float readyPcPriceMultiplier = 1f;

        /// <summary>
        /// The min is floored at 10000, so the markup never drops below 100% of cost. The max
        /// getter never returns less than the min.
        /// </summary>
        [SerializeField]
        [Tooltip("Minimum Ready PC markup in basis points. 11500 means 115%.")]
        private int readyPcMarkupMinBasisPoints = 11500;

        [SerializeField]
        [Tooltip("Maximum Ready PC markup in basis points. 13500 means 135%.")]
        private int readyPcMarkupMaxBasisPoints = 13500;

        /// <summary>
        /// Applied last in GetAdjustedBuildCost as a fixed-point factor. For example, 12000 scales
        /// the cost by 1.2.
        /// </summary>
        [SerializeField]
        [Tooltip("Build cost multiplier in basis points. 10000 means sum of component prices.")]
        private int buildCostMultiplierBasisPoints = 10000;

        /// <summary>
        /// Applied before the basis-point factor. For example, with a multiplier of 1.5 and 12000
        /// basis points, a cost of 1000 becomes 1000 × 1.5 × 1.2 = 1800.
        /// </summary>
        [SerializeField]
        [Tooltip("Simple multiplier applied to Build PC costs where BalanceConfig is hooked.")]
        private float buildCostMultiplier = 1f;

        /// <summary>
        /// Starting amount of the geometric series in GetResearchCost.
        /// </summary>
        [SerializeField]
        [Tooltip("Research money cost base used by prototype generators.")]
        private BigDoubleSerialized researchCostBase = new BigDoubleSerialized(100d);

        /// <summary>
        /// The getter returns 1 for zero or less, which makes every index cost the base. OnValidate
        /// floors the stored value at 0.01 instead.
        /// </summary>
        [SerializeField]
        [Tooltip("Research money cost growth per index.")]
        private float researchCostGrowth = 1.65f;

        /// <summary>
        /// Starting amount of the research point series in GetRequiredResearchPoints. Negatives
        /// read as 0.
        /// </summary>
        [SerializeField]
        [Tooltip("Research point base used by prototype generators.")]
        private float researchRpBase = 60f;

        /// <summary>
        /// The getter replaces zero or less with 1. OnValidate floors the stored value at 0.01.
        /// </summary>
        [SerializeField]
        [Tooltip("Research point growth per index.")]
        private float researchRpGrowth = 1.45f;

        /// <summary>
        /// Compounded by internCostGrowthMultiplier once per intern already hired.
        /// </summary>
        [SerializeField]
        [Tooltip("First intern/research helper cost.")]
        private BigDoubleSerialized internBaseCost = new BigDoubleSerialized(25d);

        /// <summary>
        /// FormerlySerializedAs makes Unity load values that assets saved under the old field name.
        /// </summary>
        [FormerlySerializedAs("internCostGrowth")]
        [SerializeField]
        [Tooltip("Intern/research helper cost growth per hire.")]
        private float internCostGrowthMultiplier = 1.225f;

        /// <summary>
        /// Also renamed from an older field name. The alias property InternOutput reads the same
        /// value.
        /// </summary>
        [FormerlySerializedAs("internOutput")]
        [SerializeField]
        [Tooltip("Prototype intern/research helper output per second.")]
        private float internOutputPerSecond = 1.6f;

        /// <summary>
        /// Priced the same way as interns, with the same per-hire compounding.
        /// </summary>
        [SerializeField]
        [Tooltip("First Script Kiddie (tier 2 researcher) cost.")]
        private BigDoubleSerialized scriptKiddieBaseCost = new BigDoubleSerialized(300d);

        [SerializeField]
        [Tooltip("Script Kiddie cost growth per hire.")]
        private float scriptKiddieCostGrowthMultiplier = 1.2625f;

        [SerializeField]
        [Tooltip("Script Kiddie research output per second.")]
        private float scriptKiddieOutputPerSecond = 8f;

        /// <summary>
        /// The Phreaker, Hacker and Elite base costs and growth rates have no public property. They
        /// are reached only through GetPhreakerCost, GetHackerCost and GetEliteCost.
        /// </summary>
        [SerializeField]
        [Tooltip("First Phreaker (tier 3 researcher) cost.")]
        private BigDoubleSerialized phreakerBaseCost = new BigDoubleSerialized(170000d);

        [SerializeField]
        [Tooltip("Phreaker cost growth per hire.")]
        private float phreakerCostGrowthMultiplier = 1.3f;

        [SerializeField]
        [Tooltip("Phreaker research output per second.")]
        private float phreakerOutputPerSecond = 40f;

        [SerializeField]
        [Tooltip("First Hacker (tier 4 researcher) cost.")]
        private BigDoubleSerialized hackerBaseCost = new BigDoubleSerialized(25000000d);

        [SerializeField]
        [Tooltip("Hacker cost growth per hire.")]
        private float hackerCostGrowthMultiplier = 1.3375f;

        [SerializeField]
        [Tooltip("Hacker research output per second.")]
        private float hackerOutputPerSecond = 200f;

        [SerializeField]
        [Tooltip("First Elite (tier 5 researcher) cost.")]
        private BigDoubleSerialized eliteBaseCost = new BigDoubleSerialized(1700000000d);

        [SerializeField]
        [Tooltip("Elite cost growth per hire.")]
        private float eliteCostGrowthMultiplier = 1.375f;

        [SerializeField]
        [Tooltip("Elite research output per second.")]
        private float eliteOutputPerSecond = 1000f;

        /// <summary>
        /// The charge, miss and danger amounts are fractions of a full charge of 1. Their getters
        /// clamp them to 0..1 even when the asset bypassed the Range slider.
        /// </summary>
        [Header("Manual Research")]
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Charge gained by a valid Load input.")]
        private float manualResearchChargePerSuccess = 0.1f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Charge lost when Load misses both timing zones.")]
        private float manualResearchMissPenalty = 0.03f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Charge lost when Load hits the red danger zone.")]
        private float manualResearchDangerPenalty = 0.05f;

        /// <summary>
        /// Floored at 0 so that decay can never add charge.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Manual Research charge lost per second while the game is running.")]
        private float manualResearchDecayPerSecond = 0.01f;

        /// <summary>
        /// This and the next two outputs are floored at 0 at read time and in OnValidate.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Manual Research output per second at full charge before Newbies are unlocked.")]
        private float manualResearchStartingOutputPerSecond = 6f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Manual Research output per second at full charge after Newbies are unlocked.")]
        private float manualResearchNewbieOutputPerSecond = 48f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Manual Research output per second at full charge after Script Kiddies are unlocked.")]
        private float manualResearchScriptKiddieOutputPerSecond = 256f;

        /// <summary>
        /// Also serves as the upper bound for the full-charge crossing time, so acceleration can
        /// only make the cursor faster.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Seconds the green cursor takes to cross the timing track at normal speed.")]
        private float manualResearchCursorOneWaySeconds = 2.2f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Seconds the green cursor takes to cross the timing track at full charge.")]
        private float manualResearchCursorFastOneWaySeconds = 1.1f;

        /// <summary>
        /// The three thresholds are charge fractions clamped to 0..1.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Charge threshold where the green cursor starts accelerating.")]
        private float manualResearchCursorAccelerationThreshold = 0.5f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Charge threshold above which the yellow success zone starts moving.")]
        private float manualResearchSuccessZoneMoveThreshold = 0.33f;

        /// <summary>
        /// Floored at 0.01 seconds, as is every crossing time here, so a reader dividing distance
        /// by time never divides by zero.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Seconds the yellow success zone takes to cross the timing track.")]
        private float manualResearchSuccessZoneOneWaySeconds = 8.3f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Charge threshold above which the red danger zone becomes active.")]
        private float manualResearchDangerZoneThreshold = 0.66f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Seconds the red danger zone takes to cross the timing track.")]
        private float manualResearchDangerZoneOneWaySeconds = 5.6f;

        /// <summary>
        /// Floored at 0.01.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Movement speed multiplier applied to the cursor, yellow success zone, and red danger zone after the advanced Manual Research upgrade.")]
        private float manualResearchAdvancedTimingSpeedMultiplier = 1.66f;

        /// <summary>
        /// TryGetHardwareTier matches the tier number stored in each entry, not its list position,
        /// so reordering the list does not change lookups.
        /// </summary>
        [SerializeField]
        [Tooltip("Hardware tier price/quality bands.")]
        private List<HardwareTierBalance> hardwareTiers = new List<HardwareTierBalance>
        {
            new HardwareTierBalance(0, "Starter", 10, 24, 0.7f, string.Empty),
            new HardwareTierBalance(1, "Basic", 25, 39, 1f, string.Empty),
            new HardwareTierBalance(2, "Standard", 40, 59, 3f, "SuperSocketDirectory"),
            new HardwareTierBalance(3, "Performance", 60, 79, 8f, "BXBoardIndex"),
            new HardwareTierBalance(4, "Pro", 80, 103, 25f, "SlotARumorMill"),
            new HardwareTierBalance(5, "Elite", 104, 115, 70f, "MillenniumPartsIndex"),
            new HardwareTierBalance(6, "Dual-CPU", 116, 127, 70f, "DualSocketBoardManual"),
            new HardwareTierBalance(7, "Water-Cooled", 128, 139, 70f, "GreyImportManifest"),
            new HardwareTierBalance(8, "Golden Sample", 140, 151, 70f, "BinningReport"),
            new HardwareTierBalance(9, "Cryo", 152, 163, 70f, "VaporPhaseCooler"),
            new HardwareTierBalance(10, "Prototype", 164, 175, 70f, "EngineeringSampleTray")
        };

        /// <summary>
        /// TryGetComponentCategory returns the first entry whose category matches, so a later
        /// duplicate is never reached.
        /// </summary>
        [SerializeField]
        [Tooltip("Component category base prices and score weights.")]
        private List<ComponentCategoryBalance> componentCategories = new List<ComponentCategoryBalance>
        {
            new ComponentCategoryBalance(PcComponentType.Processor, 120, 0.2f),
            new ComponentCategoryBalance(PcComponentType.DisplayAdapter, 110, 0.2f),
            new ComponentCategoryBalance(PcComponentType.Memory, 60, 0.15f),
            new ComponentCategoryBalance(PcComponentType.SystemBoard, 90, 0.1f),
            new ComponentCategoryBalance(PcComponentType.DiskDrive, 70, 0.1f),
            new ComponentCategoryBalance(PcComponentType.Monitor, 80, 0.08f),
            new ComponentCategoryBalance(PcComponentType.ComputerCase, 45, 0.04f),
            new ComponentCategoryBalance(PcComponentType.Keyboard, 25, 0.03f),
            new ComponentCategoryBalance(PcComponentType.Mouse, 20, 0.03f),
            new ComponentCategoryBalance(PcComponentType.AudioDevice, 30, 0.02f)
        };

        /// <summary>
        /// Each of these five arrays is indexed by hardware tier in GetComponentTraitBaseRate,
        /// which clamps every read value to 0..1.
        /// </summary>
        [Header("Component Traits")]
        [SerializeField]
        [Tooltip("Per-component Frame Burst rates for hardware tiers 0 through 10. An older asset with fewer entries reuses its last entry for the higher tiers.")]
        private float[] frameBurstTierRates = { 0.01f, 0.015f, 0.025f, 0.035f, 0.045f, 0.060f, 0.067f, 0.074f, 0.082f, 0.089f, 0.096f };

        [SerializeField]
        [Tooltip("Per-component Stability rates for hardware tiers 0 through 10. An older asset with fewer entries reuses its last entry for the higher tiers.")]
        private float[] stabilityTierRates = { 0.02f, 0.03f, 0.045f, 0.06f, 0.08f, 0.10f, 0.112f, 0.124f, 0.136f, 0.148f, 0.16f };

        [SerializeField]
        [Tooltip("Per-component Boot Bonus rates for hardware tiers 0 through 10. An older asset with fewer entries reuses its last entry for the higher tiers.")]
        private float[] bootBonusTierRates = { 0.05f, 0.075f, 0.11f, 0.15f, 0.20f, 0.25f, 0.28f, 0.31f, 0.34f, 0.37f, 0.40f };

        [SerializeField]
        [Tooltip("Per-component Immersion rates for hardware tiers 0 through 10. An older asset with fewer entries reuses its last entry for the higher tiers.")]
        private float[] immersionTierRates = { 0.04f, 0.06f, 0.09f, 0.12f, 0.16f, 0.20f, 0.224f, 0.248f, 0.272f, 0.296f, 0.32f };

        [SerializeField]
        [Tooltip("Per-component Controls rates for hardware tiers 0 through 10. An older asset with fewer entries reuses its last entry for the higher tiers.")]
        private float[] controlsTierRates = { 0.05f, 0.075f, 0.11f, 0.15f, 0.20f, 0.25f, 0.28f, 0.31f, 0.34f, 0.37f, 0.40f };

        /// <summary>
        /// ToMoney makes a null or negative amount read as zero.
        /// </summary>
        public BigDouble StartingMoney => ToMoney(startingMoney);
        public BigDouble StarterPcPrice => ToMoney(starterPcPrice);
        public BigDouble StarterRevenue => ToMoney(starterRevenue);
        /// <summary>
        /// Falls back to 20 when the stored amount is zero or less, matching the value OnValidate
        /// writes.
        /// </summary>
        public BigDouble FirstMoneyGoalAmount => ToMoneyOrFallback(firstMoneyGoalAmount, new BigDouble(20d));
        public BigDouble OpeningReadinessAmount => ToMoneyOrFallback(openingReadinessAmount, new BigDouble(250d));
        /// <summary>
        /// Returns the trimmed id, or the same default as the field initializer when the stored id
        /// is blank.
        /// </summary>
        public string FirstTutorialPartId => !string.IsNullOrWhiteSpace(firstTutorialPartId)
            ? firstTutorialPartId.Trim()
            : "cpu_amx_k6x_266";

        /// <summary>
        /// Negatives become 0. No upper bound is applied.
        /// </summary>
        public float PcRevenueGainMultiplier => SanitizeMultiplier(pcRevenueGainMultiplier);
        /// <summary>
        /// Any value of 1 or less reads as 1.15, so component prices always grow with quality.
        /// </summary>
        public float PcPriceGainMultiplier => pcPriceGainMultiplier > 1f ? pcPriceGainMultiplier : 1.15f;
        public float GlobalIncomeMultiplier => SanitizeMultiplier(globalIncomeMultiplier);
        public float GlobalCostMultiplier => SanitizeMultiplier(globalCostMultiplier);
        public float ManualUpgradeCostMultiplier => SanitizeMultiplier(manualUpgradeCostMultiplier);
        public float ManualIncomeMultiplier => SanitizeMultiplier(manualIncomeMultiplier);
        /// <summary>
        /// Never zero, because GetAdjustedManualIncome divides by it.
        /// </summary>
        public BigDouble ManualIncomeReferenceRevenue => ToMoneyOrOne(manualIncomeReferenceRevenue);
        /// <summary>
        /// A value below 1 reads as 1, so GetManualClickBaseIncome never divides by zero.
        /// </summary>
        public int ManualClickAmortizationClicks => manualClickAmortizationClicks >= 1
            ? manualClickAmortizationClicks
            : 1;
        /// <summary>
        /// Returns the serialized list itself, so edits to the asset's list are seen by all
        /// readers.
        /// </summary>
        public IReadOnlyList<ManualUpgradeCostBalance> ManualUpgradeCosts => manualUpgradeCosts;
        public float ResearchMoneyCostMultiplier => SanitizeMultiplier(researchMoneyCostMultiplier);
        public float ResearchPointRequirementMultiplier => SanitizeMultiplier(researchPointRequirementMultiplier);
        public float ResearchSpeedMultiplier => SanitizeMultiplier(researchSpeedMultiplier);
        public BigDouble OpenInternetCafeCost => ToMoney(openInternetCafeCost);
        public float CustomerIncomeMultiplier => SanitizeMultiplier(customerIncomeMultiplier);
        /// <summary>
        /// Applies the same 0.01 floor as OnValidate.
        /// </summary>
        public float CustomerBaseIncomeDivisor => customerBaseIncomeDivisor > 0.01f ? customerBaseIncomeDivisor : 0.01f;
        public float CustomerIncomeClicksPerSecond => SanitizeMultiplier(customerIncomeClicksPerSecond);
        public float CustomerIntervalMultiplier => SanitizeMultiplier(customerIntervalMultiplier);
        public float CustomerSessionDurationMultiplier => SanitizeMultiplier(customerSessionDurationMultiplier);
        /// <summary>
        /// NormalizeRange example: a stored (0, 5) becomes min 12 (default for 0), max 5, then max
        /// is raised to min, giving (12, 12).
        /// </summary>
        public Vector2 CustomerIntervalRange => NormalizeRange(customerIntervalRange, 0.1f, 12f, 18f);
        public Vector2 CustomerSessionDurationRange => NormalizeRange(customerSessionDurationRange, 0.1f, 90f, 150f);
        public Vector2 CustomerArrivalDurationRange => NormalizeRange(customerArrivalDurationRange, 0.1f, 10.5f, 16.5f);
        public Vector2 CustomerDepartureDurationRange => NormalizeRange(customerDepartureDurationRange, 0.1f, 8f, 12f);
        /// <summary>
        /// Floored at 0.1, matching OnValidate.
        /// </summary>
        public float CustomerWalkSpeed => customerWalkSpeed > 0.1f ? customerWalkSpeed : 0.1f;
        public float CustomerWalkSpeedVariation => Mathf.Clamp(customerWalkSpeedVariation, 0f, 0.3f);
        public float MarketDiscountChanceBonus => marketDiscountChanceBonus >= 0f ? marketDiscountChanceBonus : 0f;
        /// <summary>
        /// Zero or less reads as 90, even though OnValidate would store 0.1.
        /// </summary>
        public float MarketRefreshSeconds => marketRefreshSeconds > 0f ? marketRefreshSeconds : 90f;
        public float ComponentPriceMultiplier => SanitizeMultiplier(componentPriceMultiplier);
        public float EarlyComponentPriceMaxMultiplier => Mathf.Max(1f, earlyComponentPriceMaxMultiplier);
        public int EarlyComponentPriceEndQuality => Mathf.Clamp(earlyComponentPriceEndQuality, 1, 100);
        public bool EarlyComponentPriceAffectsTutorialPart => earlyComponentPriceAffectsTutorialPart;
        public float ReadyPcPriceMultiplier => SanitizeMultiplier(readyPcPriceMultiplier);
        /// <summary>
        /// Floored at 10000, so the markup is at least 100%.
        /// </summary>
        public int ReadyPcMarkupMinBasisPoints => readyPcMarkupMinBasisPoints >= 10000
            ? readyPcMarkupMinBasisPoints
            : 10000;
        /// <summary>
        /// Depends on the already-floored min, so a stored max below the min reads as the min.
        /// </summary>
        public int ReadyPcMarkupMaxBasisPoints => Mathf.Max(ReadyPcMarkupMinBasisPoints, readyPcMarkupMaxBasisPoints);
        public int BuildCostMultiplierBasisPoints => buildCostMultiplierBasisPoints >= 0
            ? buildCostMultiplierBasisPoints
            : 0;
        public float BuildCostMultiplier => SanitizeMultiplier(buildCostMultiplier);
        public BigDouble ResearchCostBase => ToMoney(researchCostBase);
        /// <summary>
        /// Zero or less reads as 1, which makes every research index cost the base amount.
        /// </summary>
        public float ResearchCostGrowth => researchCostGrowth > 0f ? researchCostGrowth : 1f;
        public float ResearchRpBase => researchRpBase >= 0f ? researchRpBase : 0f;
        public float ResearchRpGrowth => researchRpGrowth > 0f ? researchRpGrowth : 1f;
        public BigDouble InternBaseCost => ToMoney(internBaseCost);
        /// <summary>
        /// Alias of InternCostGrowthMultiplier, so both names return the same value.
        /// </summary>
        public float InternCostGrowth => InternCostGrowthMultiplier;
        public float InternCostGrowthMultiplier => internCostGrowthMultiplier > 0f
            ? internCostGrowthMultiplier
            : 1f;
        /// <summary>
        /// Alias of InternOutputPerSecond.
        /// </summary>
        public float InternOutput => InternOutputPerSecond;
        public float InternOutputPerSecond => internOutputPerSecond >= 0f ? internOutputPerSecond : 0f;
        public BigDouble ScriptKiddieBaseCost => ToMoney(scriptKiddieBaseCost);
        public float ScriptKiddieCostGrowthMultiplier => scriptKiddieCostGrowthMultiplier > 0f
            ? scriptKiddieCostGrowthMultiplier
            : 1f;
        public float ScriptKiddieOutputPerSecond => scriptKiddieOutputPerSecond >= 0f ? scriptKiddieOutputPerSecond : 0f;
        public float PhreakerOutputPerSecond => phreakerOutputPerSecond >= 0f ? phreakerOutputPerSecond : 0f;
        public float HackerOutputPerSecond => hackerOutputPerSecond >= 0f ? hackerOutputPerSecond : 0f;
        public float EliteOutputPerSecond => eliteOutputPerSecond >= 0f ? eliteOutputPerSecond : 0f;
        public float ManualResearchChargePerSuccess => Mathf.Clamp01(manualResearchChargePerSuccess);
        public float ManualResearchMissPenalty => Mathf.Clamp01(manualResearchMissPenalty);
        public float ManualResearchDangerPenalty => Mathf.Clamp01(manualResearchDangerPenalty);
        public float ManualResearchDecayPerSecond => Mathf.Max(0f, manualResearchDecayPerSecond);
        public float ManualResearchStartingOutputPerSecond => Mathf.Max(0f, manualResearchStartingOutputPerSecond);
        public float ManualResearchNewbieOutputPerSecond => Mathf.Max(0f, manualResearchNewbieOutputPerSecond);
        public float ManualResearchScriptKiddieOutputPerSecond => Mathf.Max(0f, manualResearchScriptKiddieOutputPerSecond);
        public float ManualResearchCursorOneWaySeconds => Mathf.Max(0.01f, manualResearchCursorOneWaySeconds);
        /// <summary>
        /// Never slower than the normal crossing time. For example, normal 2.2 and fast 3.0 read as
        /// 2.2.
        /// </summary>
        public float ManualResearchCursorFastOneWaySeconds => Mathf.Min(
            ManualResearchCursorOneWaySeconds,
            Mathf.Max(0.01f, manualResearchCursorFastOneWaySeconds));
        public float ManualResearchCursorAccelerationThreshold => Mathf.Clamp01(manualResearchCursorAccelerationThreshold);
        public float ManualResearchSuccessZoneMoveThreshold => Mathf.Clamp01(manualResearchSuccessZoneMoveThreshold);
        public float ManualResearchSuccessZoneOneWaySeconds => Mathf.Max(0.01f, manualResearchSuccessZoneOneWaySeconds);
        public float ManualResearchDangerZoneThreshold => Mathf.Clamp01(manualResearchDangerZoneThreshold);
        public float ManualResearchDangerZoneOneWaySeconds => Mathf.Max(0.01f, manualResearchDangerZoneOneWaySeconds);
        public float ManualResearchAdvancedTimingSpeedMultiplier => Mathf.Max(0.01f, manualResearchAdvancedTimingSpeedMultiplier);
        /// <summary>
        /// Both lists are returned as stored. Entries can be null, and the TryGet* methods skip
        /// null entries.
        /// </summary>
        public IReadOnlyList<HardwareTierBalance> HardwareTiers => hardwareTiers;
        public IReadOnlyList<ComponentCategoryBalance> ComponentCategories => componentCategories;

        // Per-component trait base rate at a hardware tier (0..10), clamped to [0, 1]. Indexes map from component tier 0 (Starter) through tier 10 (Prototype).
        public float GetComponentTraitBaseRate(PcTraitType traitType, int tier)
        {
            // Tiers outside 0..10 are pinned to the nearest end. For example, -3 reads tier 0 and
            // 14 reads tier 10.
            int clamped = tier < 0 ? 0 : (tier > 10 ? 10 : tier);
            float[] rates;
            switch (traitType)
            {
                case PcTraitType.FrameBurst: rates = frameBurstTierRates; break;
                case PcTraitType.Stability: rates = stabilityTierRates; break;
                case PcTraitType.BootBonus: rates = bootBonusTierRates; break;
                case PcTraitType.Immersion: rates = immersionTierRates; break;
                case PcTraitType.Controls: rates = controlsTierRates; break;
                // Trait types without a rate array get a base rate of 0.
                default: return 0f;
            }
            // A missing or empty array yields 0 rather than an index error. For example, with 6
            // entries, tier 8 reads index 5.
            if (rates == null || rates.Length == 0)
            {
                return 0f;
            }
            // If the assigned asset has fewer entries than expected (older asset before a migration ran), reuse the last entry rather than returning 0.
            int safeIndex = clamped < rates.Length ? clamped : rates.Length - 1;
            return Mathf.Clamp01(rates[safeIndex]);
        }

        /// <summary>
        /// Scans the whole list in order and returns the first non-null entry whose Tier equals the
        /// argument. Returns false with a null balance when none matches or the list is null.
        /// </summary>
        public bool TryGetHardwareTier(int tier, out HardwareTierBalance balance)
        {
            balance = null;

            if (hardwareTiers == null)
            {
                return false;
            }

            for (int i = 0; i < hardwareTiers.Count; i++)
            {
                HardwareTierBalance candidate = hardwareTiers[i];
                if (candidate != null && candidate.Tier == tier)
                {
                    balance = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works like TryGetHardwareTier, but first rejects any type that
        /// PcComponentRules.IsGameplayComponentType refuses, even if the list has an entry for it.
        /// </summary>
        public bool TryGetComponentCategory(PcComponentType category, out ComponentCategoryBalance balance)
        {
            balance = null;

            if (componentCategories == null || !PcComponentRules.IsGameplayComponentType(category))
            {
                return false;
            }

            for (int i = 0; i < componentCategories.Count; i++)
            {
                ComponentCategoryBalance candidate = componentCategories[i];
                if (candidate != null && candidate.Category == category)
                {
                    balance = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Computes base × growth^index, rounded to the nearest 5, with no multipliers applied.
        /// With defaults, index 2 gives 100 × 1.65² = 272.25; 272.25 / 5 = 54.45 rounds to 54, and
        /// 54 × 5 = 270. Negative indexes read as 0.
        /// </summary>
        public BigDouble GetResearchCost(int index)
        {
            if (index < 0)
            {
                index = 0;
            }

            return RoundMoney(
                ResearchCostBase * Math.Pow(ResearchCostGrowth, index),
                5);
        }

        /// <summary>
        /// The global and research multipliers are multiplied before scaling. For example, 1.2 ×
        /// 0.5 gives 0.6, so 270 becomes 162.
        /// </summary>
        public BigDouble GetAdjustedResearchCost(BigDouble baseCost)
        {
            return ScaleMoney(baseCost, GlobalCostMultiplier * ResearchMoneyCostMultiplier);
        }

        public BigDouble GetAdjustedCost(BigDouble baseCost)
        {
            return ScaleMoney(baseCost, GlobalCostMultiplier);
        }

        /// <summary>
        /// Rounded to a whole number of points, with no multiplier. With defaults, index 3 gives 60
        /// × 1.45³ ≈ 182.92, which rounds to 183.
        /// </summary>
        public float GetRequiredResearchPoints(int index)
        {
            if (index < 0)
            {
                index = 0;
            }

            return Mathf.Round(ResearchRpBase * Mathf.Pow(ResearchRpGrowth, index));
        }

        /// <summary>
        /// Non-positive requirements read as 0. Only the research point multiplier applies; the
        /// global cost multiplier does not.
        /// </summary>
        public float GetAdjustedResearchPoints(float baseRp)
        {
            if (baseRp <= 0f)
            {
                return 0f;
            }

            return Mathf.Max(0f, baseRp * ResearchPointRequirementMultiplier);
        }

        /// <summary>
        /// Compounds growth once per intern already hired, then applies the global cost multiplier
        /// without rounding. With defaults, the third intern costs 25 × 1.225² ≈ 37.52. The loop
        /// runs once per hired intern.
        /// </summary>
        public BigDouble GetInternCost(int currentInternCount)
        {
            int count = currentInternCount < 0 ? 0 : currentInternCount;
            BigDouble baseCost = InternBaseCost;
            float growth = InternCostGrowthMultiplier;
            for (int i = 0; i < count; i++)
            {
                baseCost *= growth;
            }

            return ScaleMoney(baseCost, GlobalCostMultiplier);
        }

        /// <summary>
        /// Same compounding as GetInternCost, using the Script Kiddie base cost and growth.
        /// </summary>
        public BigDouble GetScriptKiddieCost(int currentScriptKiddieCount)
        {
            int count = currentScriptKiddieCount < 0 ? 0 : currentScriptKiddieCount;
            BigDouble baseCost = ScriptKiddieBaseCost;
            float growth = ScriptKiddieCostGrowthMultiplier;
            for (int i = 0; i < count; i++)
            {
                baseCost *= growth;
            }

            return ScaleMoney(baseCost, GlobalCostMultiplier);
        }

        /// <summary>
        /// Passes the raw stored growth rate, which GetResearcherTierCost then sanitizes. Hacker
        /// and Elite costs work the same way.
        /// </summary>
        public BigDouble GetPhreakerCost(int currentPhreakerCount)
        {
            return GetResearcherTierCost(ToMoney(phreakerBaseCost), phreakerCostGrowthMultiplier, currentPhreakerCount);
        }

        public BigDouble GetHackerCost(int currentHackerCount)
        {
            return GetResearcherTierCost(ToMoney(hackerBaseCost), hackerCostGrowthMultiplier, currentHackerCount);
        }

        public BigDouble GetEliteCost(int currentEliteCount)
        {
            return GetResearcherTierCost(ToMoney(eliteBaseCost), eliteCostGrowthMultiplier, currentEliteCount);
        }

        /// <summary>
        /// Shared compounding for tiers 3 to 5. A growth of zero or less is treated as 1, so the
        /// cost stays flat. A negative count reads as zero hires.
        /// </summary>
        private BigDouble GetResearcherTierCost(BigDouble baseCost, float growthMultiplier, int currentCount)
        {
            int count = currentCount < 0 ? 0 : currentCount;
            float growth = growthMultiplier > 0f ? growthMultiplier : 1f;
            BigDouble cost = baseCost;
            for (int i = 0; i < count; i++)
            {
                cost *= growth;
            }

            return ScaleMoney(cost, GlobalCostMultiplier);
        }

        /// <summary>
        /// The manual upgrade multiplier is combined with the global cost multiplier.
        /// </summary>
        public BigDouble GetAdjustedManualUpgradeCost(BigDouble baseCost)
        {
            return ScaleMoney(baseCost, GlobalCostMultiplier * ManualUpgradeCostMultiplier);
        }

        /// <summary>
        /// Divides the base income by the reference revenue, then scales by the global and manual
        /// income multipliers. For example, base 50, reference 10 and multipliers 1 and 2 give 50 /
        /// 10 × 2 = 10. Non-positive input yields zero.
        /// </summary>
        public BigDouble GetAdjustedManualIncome(BigDouble baseIncome)
        {
            if (baseIncome <= BigDouble.Zero)
            {
                return BigDouble.Zero;
            }

            BigDouble scaledRevenue = BigDouble.Divide(baseIncome, ManualIncomeReferenceRevenue);
            return ScaleMoney(scaledRevenue, GlobalIncomeMultiplier * ManualIncomeMultiplier);
        }

        /// <summary>
        /// Spreads a PC's total part cost over the amortization clicks. For example, 1550 / 155 =
        /// 10 per click. Non-positive cost yields zero.
        /// </summary>
        public BigDouble GetManualClickBaseIncome(BigDouble totalComponentCost)
        {
            if (totalComponentCost <= BigDouble.Zero)
            {
                return BigDouble.Zero;
            }

            return BigDouble.Divide(totalComponentCost, new BigDouble(ManualClickAmortizationClicks));
        }

        /// <summary>
        /// Applies only the global and customer income multipliers. CustomerBaseIncomeDivisor is
        /// not used here.
        /// </summary>
        public BigDouble GetAdjustedCustomerIncome(BigDouble baseIncome)
        {
            return ScaleMoney(baseIncome, GlobalIncomeMultiplier * CustomerIncomeMultiplier);
        }

        /// <summary>
        /// Multiplies per-click income by CustomerIncomeClicksPerSecond. For example, 10 per click
        /// at 2 clicks per second gives 20. A rate of 0 gives zero through ScaleMoney.
        /// </summary>
        public BigDouble GetCustomerTickBaseIncome(BigDouble totalComponentCost)
        {
            return ScaleMoney(GetManualClickBaseIncome(totalComponentCost), CustomerIncomeClicksPerSecond);
        }

        /// <summary>
        /// The component price multiplier is combined with the global cost multiplier.
        /// </summary>
        public BigDouble GetAdjustedComponentPrice(BigDouble basePrice)
        {
            return ScaleMoney(basePrice, GlobalCostMultiplier * ComponentPriceMultiplier);
        }

        /// <summary>
        /// The Ready PC multiplier is combined with the global cost multiplier.
        /// </summary>
        public BigDouble GetAdjustedReadyPcPrice(BigDouble basePrice)
        {
            return ScaleMoney(basePrice, GlobalCostMultiplier * ReadyPcPriceMultiplier);
        }

        /// <summary>
        /// Scales first by the global × build multiplier, then by the basis-point factor.
        /// </summary>
        public BigDouble GetAdjustedBuildCost(BigDouble baseCost)
        {
            BigDouble adjusted = ScaleMoney(baseCost, GlobalCostMultiplier * BuildCostMultiplier);
            int basisPoints = BuildCostMultiplierBasisPoints;
            // At exactly 10000 the second stage is skipped, so the result is the same as the
            // first-stage value.
            if (basisPoints == 10000)
            {
                return adjusted;
            }

            // Zero basis points make every build free.
            if (basisPoints <= 0)
            {
                return BigDouble.Zero;
            }

            return BigDouble.Divide(
                BigDouble.Multiply(adjusted, new BigDouble(basisPoints)),
                new BigDouble(10000d));
        }

        /// <summary>
        /// Unity calls this in the editor when the asset is loaded or edited. It rewrites the
        /// stored fields so the inspector shows corrected values, but money amounts other than the
        /// two intro goals and the reference revenue are left as entered. Some floors differ from
        /// the getters' fallbacks. For example, growth rates are floored at 0.01 here, while the
        /// getters fall back to 1.
        /// </summary>
        private void OnValidate()
        {
            globalIncomeMultiplier = Mathf.Max(0f, globalIncomeMultiplier);
            pcRevenueGainMultiplier = Mathf.Max(0f, pcRevenueGainMultiplier);
            pcPriceGainMultiplier = Mathf.Max(0f, pcPriceGainMultiplier);
            globalCostMultiplier = Mathf.Max(0f, globalCostMultiplier);
            // Replaces a null or non-positive amount with the given fallback, either by creating a
            // new object or by setting the existing one.
            NormalizePositiveMoney(ref firstMoneyGoalAmount, new BigDouble(20d));
            NormalizePositiveMoney(ref openingReadinessAmount, new BigDouble(250d));
            firstTutorialPartId = string.IsNullOrWhiteSpace(firstTutorialPartId)
                ? "cpu_amx_k6x_266"
                : firstTutorialPartId.Trim();
            manualUpgradeCostMultiplier = Mathf.Max(0f, manualUpgradeCostMultiplier);
            manualIncomeMultiplier = Mathf.Max(0f, manualIncomeMultiplier);
            NormalizePositiveMoney(ref manualIncomeReferenceRevenue, BigDouble.One);
            manualClickAmortizationClicks = Mathf.Max(1, manualClickAmortizationClicks);
            researchMoneyCostMultiplier = Mathf.Max(0f, researchMoneyCostMultiplier);
            researchPointRequirementMultiplier = Mathf.Max(0f, researchPointRequirementMultiplier);
            researchSpeedMultiplier = Mathf.Max(0f, researchSpeedMultiplier);
            customerIncomeMultiplier = Mathf.Max(0f, customerIncomeMultiplier);
            customerBaseIncomeDivisor = Mathf.Max(0.01f, customerBaseIncomeDivisor);
            customerIncomeClicksPerSecond = Mathf.Max(0f, customerIncomeClicksPerSecond);
            customerIntervalMultiplier = Mathf.Max(0f, customerIntervalMultiplier);
            customerSessionDurationMultiplier = Mathf.Max(0f, customerSessionDurationMultiplier);
            marketDiscountChanceBonus = Mathf.Max(0f, marketDiscountChanceBonus);
            componentPriceMultiplier = Mathf.Max(0f, componentPriceMultiplier);
            earlyComponentPriceMaxMultiplier = Mathf.Max(1f, earlyComponentPriceMaxMultiplier);
            earlyComponentPriceEndQuality = Mathf.Clamp(
                earlyComponentPriceEndQuality,
                1,
                100);
            readyPcPriceMultiplier = Mathf.Max(0f, readyPcPriceMultiplier);
            customerIntervalRange = NormalizeRange(customerIntervalRange, 0.1f, 12f, 18f);
            customerSessionDurationRange = NormalizeRange(customerSessionDurationRange, 0.1f, 90f, 150f);
            customerArrivalDurationRange = NormalizeRange(customerArrivalDurationRange, 0.1f, 10.5f, 16.5f);
            customerDepartureDurationRange = NormalizeRange(customerDepartureDurationRange, 0.1f, 8f, 12f);
            customerWalkSpeed = Mathf.Max(0.1f, customerWalkSpeed);
            customerWalkSpeedVariation = Mathf.Clamp(customerWalkSpeedVariation, 0f, 0.3f);
            marketRefreshSeconds = Mathf.Max(0.1f, marketRefreshSeconds);
            // Must run before the max line, which compares against the already-raised min.
            readyPcMarkupMinBasisPoints = Mathf.Max(10000, readyPcMarkupMinBasisPoints);
            readyPcMarkupMaxBasisPoints = Mathf.Max(readyPcMarkupMinBasisPoints, readyPcMarkupMaxBasisPoints);
            buildCostMultiplierBasisPoints = Mathf.Max(0, buildCostMultiplierBasisPoints);
            buildCostMultiplier = Mathf.Max(0f, buildCostMultiplier);
            researchCostGrowth = Mathf.Max(0.01f, researchCostGrowth);
            researchRpBase = Mathf.Max(0f, researchRpBase);
            researchRpGrowth = Mathf.Max(0.01f, researchRpGrowth);
            internCostGrowthMultiplier = Mathf.Max(0.01f, internCostGrowthMultiplier);
            internOutputPerSecond = Mathf.Max(0f, internOutputPerSecond);
            scriptKiddieCostGrowthMultiplier = Mathf.Max(0.01f, scriptKiddieCostGrowthMultiplier);
            scriptKiddieOutputPerSecond = Mathf.Max(0f, scriptKiddieOutputPerSecond);
            phreakerCostGrowthMultiplier = Mathf.Max(0.01f, phreakerCostGrowthMultiplier);
            phreakerOutputPerSecond = Mathf.Max(0f, phreakerOutputPerSecond);
            hackerCostGrowthMultiplier = Mathf.Max(0.01f, hackerCostGrowthMultiplier);
            hackerOutputPerSecond = Mathf.Max(0f, hackerOutputPerSecond);
            eliteCostGrowthMultiplier = Mathf.Max(0.01f, eliteCostGrowthMultiplier);
            eliteOutputPerSecond = Mathf.Max(0f, eliteOutputPerSecond);
            manualResearchChargePerSuccess = Mathf.Clamp01(manualResearchChargePerSuccess);
            manualResearchMissPenalty = Mathf.Clamp01(manualResearchMissPenalty);
            manualResearchDangerPenalty = Mathf.Clamp01(manualResearchDangerPenalty);
            manualResearchDecayPerSecond = Mathf.Max(0f, manualResearchDecayPerSecond);
            manualResearchStartingOutputPerSecond = Mathf.Max(0f, manualResearchStartingOutputPerSecond);
            manualResearchNewbieOutputPerSecond = Mathf.Max(0f, manualResearchNewbieOutputPerSecond);
            manualResearchScriptKiddieOutputPerSecond = Mathf.Max(0f, manualResearchScriptKiddieOutputPerSecond);
            // Must run before the fast cursor clamp, which uses this value as its upper bound.
            manualResearchCursorOneWaySeconds = Mathf.Max(0.01f, manualResearchCursorOneWaySeconds);
            manualResearchCursorFastOneWaySeconds = Mathf.Clamp(
                manualResearchCursorFastOneWaySeconds,
                0.01f,
                manualResearchCursorOneWaySeconds);
            manualResearchCursorAccelerationThreshold = Mathf.Clamp01(manualResearchCursorAccelerationThreshold);
            manualResearchSuccessZoneMoveThreshold = Mathf.Clamp01(manualResearchSuccessZoneMoveThreshold);
            manualResearchSuccessZoneOneWaySeconds = Mathf.Max(0.01f, manualResearchSuccessZoneOneWaySeconds);
            manualResearchDangerZoneThreshold = Mathf.Clamp01(manualResearchDangerZoneThreshold);
            manualResearchDangerZoneOneWaySeconds = Mathf.Max(0.01f, manualResearchDangerZoneOneWaySeconds);
            manualResearchAdvancedTimingSpeedMultiplier = Mathf.Max(0.01f, manualResearchAdvancedTimingSpeedMultiplier);
        }

        /// <summary>
        /// Treats a missing serialized value as zero and raises any negative value to zero.
        /// </summary>
        private static BigDouble ToMoney(BigDoubleSerialized value)
        {
            return value == null ? BigDouble.Zero : BigDouble.Max(BigDouble.Zero, value.ToBigDouble());
        }

        /// <summary>
        /// Used where the value is a divisor. Zero or negative becomes 1.
        /// </summary>
        private static BigDouble ToMoneyOrOne(BigDoubleSerialized value)
        {
            BigDouble money = ToMoney(value);
            return money > BigDouble.Zero ? money : BigDouble.One;
        }

        /// <summary>
        /// Same as ToMoneyOrOne but with a caller-chosen replacement for non-positive amounts.
        /// </summary>
        private static BigDouble ToMoneyOrFallback(BigDoubleSerialized value, BigDouble fallback)
        {
            BigDouble money = ToMoney(value);
            return money > BigDouble.Zero ? money : fallback;
        }

        /// <summary>
        /// Takes the field by ref so a null field can be replaced with a new instance. Otherwise
        /// the existing instance is updated through Set.
        /// </summary>
        private static void NormalizePositiveMoney(ref BigDoubleSerialized value, BigDouble fallback)
        {
            if (value == null)
            {
                value = BigDoubleSerialized.FromBigDouble(fallback);
            }
            else if (value.ToBigDouble() <= BigDouble.Zero)
            {
                value.Set(fallback);
            }
        }

        /// <summary>
        /// Floors only negatives at 0. Values above 1 pass through.
        /// </summary>
        private static float SanitizeMultiplier(float value)
        {
            return value < 0f ? 0f : value;
        }

        /// <summary>
        /// Returns zero for a non-positive amount or multiplier. Multipliers within float tolerance
        /// of 1 return the input unchanged, skipping the multiplication. The final Max keeps the
        /// result from going below zero.
        /// </summary>
        private static BigDouble ScaleMoney(BigDouble value, float multiplier)
        {
            if (value <= BigDouble.Zero || multiplier <= 0f)
            {
                return BigDouble.Zero;
            }

            if (Mathf.Approximately(multiplier, 1f))
            {
                return value;
            }

            return BigDouble.Max(BigDouble.Zero, value * multiplier);
        }

        /// <summary>
        /// A non-positive end falls back to its default, and a positive end is raised to at least
        /// minValue. If the max ends up below the min, it is raised to the min. For example, (0.05,
        /// 20) with minValue 0.1 becomes (0.1, 20).
        /// </summary>
        private static Vector2 NormalizeRange(Vector2 range, float minValue, float defaultMin, float defaultMax)
        {
            float min = range.x <= 0f ? defaultMin : Mathf.Max(minValue, range.x);
            float max = range.y <= 0f ? defaultMax : Mathf.Max(minValue, range.y);
            if (max < min)
            {
                max = min;
            }

            return new Vector2(min, max);
        }

        /// <summary>
        /// Rounds to the nearest multiple of nearestDollars by dividing, rounding and multiplying
        /// back. For example, 272.25 with 5 gives round(54.45) = 54, so the result is 270. Values
        /// of 1 or less round to whole dollars.
        /// </summary>
        private static BigDouble RoundMoney(BigDouble value, int nearestDollars)
        {
            if (nearestDollars <= 1)
            {
                return BigDouble.Round(value);
            }

            BigDouble nearest = new BigDouble(nearestDollars);
            return BigDouble.Multiply(BigDouble.Round(BigDouble.Divide(value, nearest)), nearest);
        }
    }
}
