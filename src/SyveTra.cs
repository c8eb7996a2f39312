/*
 * Defines the fixed data of the SyveTra mini game and small value types used at runtime.
 * SyveTraCatalog holds tuning constants and two lookup arrays, for bubbles and skills, indexed by
 * each enum's integer value, with accessors that range-check the index first. The skills form a
 * tree through their parent links, and DeepBreath is its only root. SyveTraGuppy tracks one
 * Guppy's pop count and sleep countdown, while SyveTraPopResult and SyveTraRewardPaid carry the
 * outcome of a pop and of a paid reward.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Values arrive as doubles and are converted to BigDouble once, at construction.
    /// </summary>
    public readonly struct SyveTraBubbleDefinition
    {
        public SyveTraBubbleType Type { get; }
        public BigDouble PopValue { get; }
        public BigDouble PopOxygen { get; }
        public BigDouble FirstCost { get; }
        public BigDouble FirstUpgradeCost { get; }

        public SyveTraBubbleDefinition(
            SyveTraBubbleType type,
            double popValue,
            double popOxygen,
            double firstCost,
            double firstUpgradeCost)
        {
            Type = type;
            PopValue = new BigDouble(popValue);
            PopOxygen = new BigDouble(popOxygen);
            FirstCost = new BigDouble(firstCost);
            FirstUpgradeCost = new BigDouble(firstUpgradeCost);
        }
    }

    public readonly struct SyveTraSkillDefinition
    {
        public SyveTraSkillId Id { get; }
        public BigDouble Cost { get; }
        public bool HasParent { get; }
        public SyveTraSkillId Parent { get; }

        /// <summary>
        /// Constructor for a root skill. Parent is set to the skill's own id only to fill the
        /// field, so callers must test HasParent before reading Parent.
        /// </summary>
        public SyveTraSkillDefinition(SyveTraSkillId id, double cost)
        {
            Id = id;
            Cost = new BigDouble(cost);
            HasParent = false;
            Parent = id;
        }

        public SyveTraSkillDefinition(SyveTraSkillId id, double cost, SyveTraSkillId parent)
        {
            Id = id;
            Cost = new BigDouble(cost);
            HasParent = true;
            Parent = parent;
        }
    }

    // SyveTra mini game catalog: tank bubbles, tank-wide skills and Guppies.
    public static class SyveTraCatalog
    {
        /// <summary>
        /// These two counts must equal the lengths of Bubbles and Skills, since IsValid uses them
        /// as the upper bound before the arrays are indexed.
        /// </summary>
        public const int BubbleTypeCount = 6;
        public const int SkillCount = 7;

        public const int MaxBubblesPerType = 10;

        public const int StartingVellanexBubbles = 1;

        public const int OxygenUnlockVellanexRequirement = 3;

        // Every upgrade has 3 base levels; Income Limit adds 2 more -> 5.
        public const int BaseMaxUpgradeLevel = 3;
        public const int IncomeLimitBonusLevels = 2;

        // Cost growth: buying raises the cost +20%, upgrades +250%.
        public const double BubbleCostGrowth = 1.20;
        public const double UpgradeCostGrowth = 3.50;

        // Skill multipliers / modifiers.
        public const double DeepBreathOxygenMultiplier = 2.0;
        public const double BargainCostMultiplier = 0.8;

        public const double GoldenTouchValueMultiplier = 1.5;

        // Tank rules.
        public const float BaseRespawnSeconds = 1f;
        public const float QuickBubblesRespawnMultiplier = 0.65f;
        public const float BaseHookRadius = 4f;
        public const float WideHookRadius = 9f;
        public const float ChainPopChance = 0.25f;

        // Guppies.
        public const SyveTraBubbleType GuppyUnlockBubble = SyveTraBubbleType.Silver;
        public const int MaxGuppies = 10;
        public const double GuppyCostGrowth = 2.4;
        public const float GuppySleepSeconds = 5f;
        public const float GuppySwimSpeedPixels = 70f;
        public const float GuppyPopReachPixels = 8f;

        public const double FullTankPayoutShare = 0.48;

        /// <summary>
        /// A fixed 60, which equals BubbleTypeCount times MaxBubblesPerType.
        /// </summary>
        public static int TotalTankCapacity
        {
            get { return 60; }
        }

        /// <summary>
        /// Range-checks the enum's integer value, so a cast value of 6 or -1 is rejected.
        /// </summary>
        public static bool IsValid(SyveTraBubbleType type)
        {
            int index = (int)type;
            return index >= 0 && index < BubbleTypeCount;
        }

        public static bool IsValid(SyveTraSkillId id)
        {
            int index = (int)id;
            return index >= 0 && index < SkillCount;
        }

        /// <summary>
        /// An out-of-range type returns the Vellanex entry (index 0) instead of throwing.
        /// </summary>
        public static SyveTraBubbleDefinition GetBubble(SyveTraBubbleType type)
        {
            return Bubbles[IsValid(type) ? (int)type : 0];
        }

        /// <summary>
        /// Uses the same fallback as GetBubble: an invalid id returns the DeepBreath entry at index
        /// 0.
        /// </summary>
        public static SyveTraSkillDefinition GetSkill(SyveTraSkillId id)
        {
            return Skills[IsValid(id) ? (int)id : 0];
        }

        /// <summary>
        /// Unlike the two getters above, an invalid type returns 0 here rather than the first
        /// entry.
        /// </summary>
        public static double GetMaxedPayoutShare(SyveTraBubbleType type)
        {
            if (!IsValid(type))
            {
                return 0d;
            }

            return MaxedPayoutShares[(int)type];
        }

        public static readonly BigDouble OxygenUnlockCost = new BigDouble(40d);
        public static readonly BigDouble GuppyFirstCost = new BigDouble(50d);

        /// <summary>
        /// One share per bubble type, in enum order, with 0 as the last entry. The five non-zero
        /// shares add up to 0.52, which together with FullTankPayoutShare of 0.48 makes 1.0.
        /// </summary>
        private static readonly double[] MaxedPayoutShares =
        {
            0.04d, 0.06d, 0.10d, 0.14d, 0.18d, 0d
        };

        /// <summary>
        /// Each position must equal its enum value, since GetBubble indexes by (int)type. Each row
        /// holds pop value, pop oxygen, first cost and first upgrade cost.
        /// </summary>
        private static readonly SyveTraBubbleDefinition[] Bubbles =
        {
            new SyveTraBubbleDefinition(SyveTraBubbleType.Vellanex, 1d, 1d, 5d, 30d),
            new SyveTraBubbleDefinition(SyveTraBubbleType.Copper, 5d, 1d, 40d, 250d),
            new SyveTraBubbleDefinition(SyveTraBubbleType.Silver, 25d, 2d, 450d, 2000d),
            new SyveTraBubbleDefinition(SyveTraBubbleType.Gold, 120d, 2d, 4000d, 16000d),
            new SyveTraBubbleDefinition(SyveTraBubbleType.Platinum, 600d, 3d, 30000d, 120000d),
            new SyveTraBubbleDefinition(SyveTraBubbleType.Emerald, 3000d, 4d, 200000d, 800000d)
        };

        /// <summary>
        /// The order must match the SyveTraSkillId values for GetSkill. ChainPop, GoldenTouch and
        /// IncomeLimit each sit two steps below DeepBreath.
        /// </summary>
        private static readonly SyveTraSkillDefinition[] Skills =
        {
            new SyveTraSkillDefinition(SyveTraSkillId.DeepBreath, 20d),
            new SyveTraSkillDefinition(SyveTraSkillId.WideHook, 80d, SyveTraSkillId.DeepBreath),
            new SyveTraSkillDefinition(SyveTraSkillId.ChainPop, 1200d, SyveTraSkillId.WideHook),
            new SyveTraSkillDefinition(SyveTraSkillId.QuickBubbles, 150d, SyveTraSkillId.DeepBreath),
            new SyveTraSkillDefinition(SyveTraSkillId.GoldenTouch, 6000d, SyveTraSkillId.QuickBubbles),
            new SyveTraSkillDefinition(SyveTraSkillId.Bargain, 400d, SyveTraSkillId.DeepBreath),
            new SyveTraSkillDefinition(SyveTraSkillId.IncomeLimit, 3000d, SyveTraSkillId.Bargain)
        };
    }

    public readonly struct SyveTraRewardPaid
    {
        public SyveTraBubbleType FilledType { get; }
        public bool TankFull { get; }
        public BigDouble Reward { get; }
        public bool RewardGranted { get; }
        public BigDouble PaidThisRun { get; }
        public double ElapsedSeconds { get; }

        public SyveTraRewardPaid(
            SyveTraBubbleType filledType,
            bool tankFull,
            BigDouble reward,
            bool rewardGranted,
            BigDouble paidThisRun,
            double elapsedSeconds)
        {
            FilledType = filledType;
            TankFull = tankFull;
            Reward = reward;
            RewardGranted = rewardGranted;
            PaidThisRun = paidThisRun;
            ElapsedSeconds = elapsedSeconds;
        }
    }

    // A Guppy spends 5 seconds Asleep after eating a Pop.
    public sealed class SyveTraGuppy
    {
        /// <summary>
        /// Seconds left asleep; zero or below means the Guppy is awake.
        /// </summary>
        private float sleepRemaining;

        public bool IsAsleep
        {
            get { return sleepRemaining > 0f; }
        }

        public float SleepRemaining
        {
            get { return sleepRemaining; }
        }

        public int PopCount { get; private set; }

        /// <summary>
        /// Counts the pop and restarts the full sleep even if the Guppy is already asleep, so a
        /// second pop resets the timer rather than adding time.
        /// </summary>
        public void RegisterPop()
        {
            PopCount += 1;
            sleepRemaining = 5f;
        }

        /// <summary>
        /// Returns true only on the tick that ends the sleep. Starting from 5, Tick(3) leaves 2 and
        /// returns false; a second Tick(3) overshoots to -1, clamps to 0 and returns true; later
        /// ticks return false. Zero or negative seconds change nothing.
        /// </summary>
        public bool Tick(float seconds)
        {
            if (sleepRemaining <= 0f || seconds <= 0f)
            {
                return false;
            }

            sleepRemaining -= seconds;
            if (sleepRemaining > 0f)
            {
                return false;
            }

            sleepRemaining = 0f;
            return true;
        }
    }

    public readonly struct SyveTraPopResult
    {
        public SyveTraBubbleType Type { get; }
        public BigDouble Money { get; }
        public BigDouble Oxygen { get; }

        public SyveTraPopResult(SyveTraBubbleType type, BigDouble money, BigDouble oxygen)
        {
            Type = type;
            Money = money;
            Oxygen = oxygen;
        }
    }
}
