/*
 * Holds the whole state of one mini-game run: per-bubble counts and purchase counts, upgrade
 * levels, owned skills, guppies, money and oxygen. Each action has a Can check and a Try method;
 * Try repeats the check, charges through Spend (or deducts Oxygen for skills), changes state and
 * bumps Version. Pops feed money and oxygen back into the run. SyveTraService owns one run,
 * forwards actions to it, and pays wallet rewards when a bubble type reaches 10 and again when all
 * six do. StartNewRun swaps in a fresh run and resets the completion record and PaidThisRun, but
 * leaves PayoutCount and LastPayout as they were.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>Forward-only mini-game run. One instance equals one start→game-over cycle.</summary>
    public sealed class SyveTraRun
    {
        /// <summary>
        /// Slots are indexed by (int)SyveTraBubbleType, so the array sizes here (6 bubbles, 7
        /// skills) must match the catalog. Every public accessor checks SyveTraCatalog.IsValid
        /// before indexing.
        /// </summary>
        private readonly int[] counts = new int[6];
        /// <summary>
        /// Purchases are tracked apart from counts so the free starter bubble in slot 0 does not
        /// raise its price: the cost exponent reads purchases, so slot 0 starts at count 1 but
        /// still at FirstCost times 1.2 to the power 0.
        /// </summary>
        private readonly int[] purchases = new int[6];
        private readonly int[] upgradeLevels = new int[6];
        /// <summary>
        /// Owned skills, indexed by (int)SyveTraSkillId; HasSkill checks the id before reading this
        /// array.
        /// </summary>
        private readonly bool[] skills = new bool[7];
        private readonly List<SyveTraGuppy> guppies = new List<SyveTraGuppy>();

        public SyveTraRun()
        {
            // Owning one bubble from the start means slot 1 is revealed at once and slot 0 can be
            // popped. Only two more purchases are then needed before the Oxygen unlock appears.
            counts[0] = 1; // starter bubble
        }

        public BigDouble Money { get; private set; } = BigDouble.Zero;

        // Oxygen is a run-wide resource earned from pops once unlocked and spent on skills.
        public BigDouble Oxygen { get; private set; } = BigDouble.Zero;
        public int PopCount { get; private set; }
        public double ElapsedSeconds { get; private set; }
        public bool IsOxygenUnlocked { get; private set; }

        // Bumped on every mutation (buy bubble, pop, send Guppy, buy upgrade, unlock
        // Oxygen, buy skill) so the scene can cheaply repaint the whole panel only
        // when something actually changed — no per-frame Linq/String allocations.
        public int Version { get; private set; }

        /// <summary>
        /// True only when every one of the six slots holds at least 10. A single slot below 10
        /// returns false. Since TryBuyBubble refuses purchases once a type is maxed, completion
        /// means every type sits at exactly 10.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                for (var i = 0; i < counts.Length; i++)
                {
                    if (counts[i] < 10) return false;
                }

                return true;
            }
        }

        public int TotalBubbles
        {
            get
            {
                var total = 0;
                for (var i = 0; i < counts.Length; i++) total += counts[i];
                return total;
            }
        }

        /// <summary>Oxygen (the fork) appears once three of the first bubble are in.</summary>
        public bool IsOxygenUnlockRevealed => !IsOxygenUnlocked && counts[0] >= 3;

        /// <summary>Upgrades tab appears once the second bubble is in the tank.</summary>
        public bool IsUpgradesTabUnlocked => counts[1] > 0;

        /// <summary>Skill Tree tab appears only after Oxygen has been unlocked.</summary>
        public bool IsSkillTreeUnlocked => IsOxygenUnlocked;

        /// <summary>Per-bubble upgrade cap; two extra levels when Income Limit is owned.</summary>
        public int MaxUpgradeLevel => 3 + (HasSkill(SyveTraSkillId.IncomeLimit) ? 2 : 0);

        /// <summary>
        /// Quick Bubbles shortens the base 1 second to 0.65 seconds; without it the value stays at
        /// 1.
        /// </summary>
        public float RespawnSeconds => 1f * (HasSkill(SyveTraSkillId.QuickBubbles) ? 0.65f : 1f);
        public float HookRadius => HasSkill(SyveTraSkillId.WideHook) ? 9f : 4f;
        public float ChainPopChance => HasSkill(SyveTraSkillId.ChainPop) ? 0.25f : 0f;

        public int GetCount(SyveTraBubbleType type) => SyveTraCatalog.IsValid(type) ? counts[(int)type] : 0;

        public bool IsBubbleRevealed(SyveTraBubbleType type)
        {
            var slot = (int)type;
            // Reveal chain: slot 0 is always shown, and each later type is shown once the slot
            // before it owns at least one. IsValid comes first, so an out-of-range type never
            // reaches the counts[slot - 1] read.
            return SyveTraCatalog.IsValid(type) && (slot == 0 || counts[slot - 1] > 0);
        }

        public bool IsBubbleMaxed(SyveTraBubbleType type) => GetCount(type) >= 10;

        public BigDouble GetBubbleCost(SyveTraBubbleType type)
        {
            if (!SyveTraCatalog.IsValid(type)) return BigDouble.Zero;

            // Price grows by 1.2 for each earlier purchase of the type, takes 20% off with
            // Bargain, and is then rounded up. Example: FirstCost 10 after 3 purchases gives
            // 17.28, which rounds to 18; with Bargain it is 13.824, which rounds to 14.
            var cost = SyveTraCatalog.GetBubble(type).FirstCost *
                       BigDouble.Pow(new BigDouble(1.2), purchases[(int)type]);
            if (HasSkill(SyveTraSkillId.Bargain)) cost *= 0.8;

            return RoundCostUp(cost);
        }

        public bool CanBuyBubble(SyveTraBubbleType type) =>
            IsBubbleRevealed(type) && !IsBubbleMaxed(type) && Money >= GetBubbleCost(type);

        public bool TryBuyBubble(SyveTraBubbleType type)
        {
            if (!CanBuyBubble(type)) return false;

            // The cost is computed again after the check; nothing changes in between, so the
            // charge equals the price that was checked.
            Spend(GetBubbleCost(type));
            counts[(int)type]++;
            purchases[(int)type]++;
            Version++;
            return true;
        }

        // --- Guppy -------------------------------------------------------------------

        public IReadOnlyList<SyveTraGuppy> Guppies => guppies;
        public int GuppyCount => guppies.Count;
        /// <summary>
        /// The Guppy offer appears together with the Silver bubble, which happens when the slot
        /// before Silver owns at least one.
        /// </summary>
        public bool IsGuppyRevealed => IsBubbleRevealed(SyveTraBubbleType.Silver);
        public bool IsGuppyMaxed => guppies.Count >= 10;

        /// <summary>
        /// Each owned guppy multiplies the price by 2.4. Example: with 2 guppies the price is
        /// GuppyFirstCost times 5.76, then rounded up.
        /// </summary>
        public BigDouble GetGuppyCost() =>
            RoundCostUp(SyveTraCatalog.GuppyFirstCost * BigDouble.Pow(new BigDouble(2.4), guppies.Count));

        public bool CanBuyGuppy() => IsGuppyRevealed && !IsGuppyMaxed && Money >= GetGuppyCost();

        public bool TryBuyGuppy()
        {
            if (!CanBuyGuppy()) return false;

            Spend(GetGuppyCost());
            guppies.Add(new SyveTraGuppy());
            Version++;
            return true;
        }

        // --- Upgrades ----------------------------------------------------------------

        public int GetUpgradeLevel(SyveTraBubbleType type) => SyveTraCatalog.IsValid(type) ? upgradeLevels[(int)type] : 0;

        /// <summary>Purchased upgrades are never hidden — only requires that upgrades are unlocked and this type is owned.</summary>
        public bool IsUpgradeRevealed(SyveTraBubbleType type) => IsUpgradesTabUnlocked && GetCount(type) > 0;
        /// <summary>
        /// The cap is 3 levels, or 5 with Income Limit. A level bought under the higher cap is
        /// still counted, and the type can be bought again only below the current cap.
        /// </summary>
        public bool IsUpgradeMaxed(SyveTraBubbleType type) => GetUpgradeLevel(type) >= MaxUpgradeLevel;

        public BigDouble GetUpgradeCost(SyveTraBubbleType type)
        {
            if (!SyveTraCatalog.IsValid(type)) return BigDouble.Zero;

            // Each upgrade level multiplies the price by 3.5. Example: at level 2 the price is
            // FirstUpgradeCost times 12.25, then rounded up.
            return RoundCostUp(SyveTraCatalog.GetBubble(type).FirstUpgradeCost *
                               BigDouble.Pow(new BigDouble(3.5), upgradeLevels[(int)type]));
        }

        public bool CanBuyUpgrade(SyveTraBubbleType type) =>
            IsUpgradeRevealed(type) && !IsUpgradeMaxed(type) && Money >= GetUpgradeCost(type);

        public bool TryBuyUpgrade(SyveTraBubbleType type)
        {
            if (!CanBuyUpgrade(type)) return false;

            Spend(GetUpgradeCost(type));
            upgradeLevels[(int)type]++;
            Version++;
            return true;
        }

        public BigDouble GetPopValue(SyveTraBubbleType type)
        {
            return GetPopValueAtLevel(type, GetUpgradeLevel(type));
        }

        /// <summary>
        /// Money for one pop at a hypothetical upgrade level — used by the fork UI so the
        /// Upgrades preview can match Buy/Cash deltas uniformly across all bubbles.
        /// </summary>
        public BigDouble GetPopValueAtLevel(SyveTraBubbleType type, int upgradeLevel)
        {
            if (!SyveTraCatalog.IsValid(type)) return BigDouble.Zero;

            // Each upgrade level adds one times the base pop value, and negative levels count as
            // 0. Example: level 3 gives 4x, and Golden Touch raises that to 6x. Pop values are not
            // rounded.
            var value = SyveTraCatalog.GetBubble(type).PopValue * (1d + Math.Max(0, upgradeLevel));
            if (HasSkill(SyveTraSkillId.GoldenTouch)) value *= 1.5;
            return value;
        }

        /// <summary>
        /// Oxygen per pop once unlocked — defaults to every bubble's
        /// <see cref="SyveTraBubbleDefinition.PopOxygen"/> (run-wide resource, not per-bubble
        /// machine tank). Deep Breath doubles that flow.
        /// </summary>
        public BigDouble GetPopOxygen(SyveTraBubbleType type)
        {
            // Before Oxygen is unlocked, every pop yields zero oxygen, so none builds up in
            // advance.
            if (!IsOxygenUnlocked || !SyveTraCatalog.IsValid(type)) return BigDouble.Zero;

            var effective = SyveTraCatalog.GetBubble(type).PopOxygen;
            return HasSkill(SyveTraSkillId.DeepBreath) ? effective * 2d : effective;
        }

        // --- Oxygen / skills ---------------------------------------------------------

        public bool CanUnlockOxygen() =>
            IsOxygenUnlockRevealed && Money >= SyveTraCatalog.OxygenUnlockCost;

        public bool TryUnlockOxygen()
        {
            if (!CanUnlockOxygen()) return false;

            // Once IsOxygenUnlocked is set, IsOxygenUnlockRevealed becomes false, so later calls
            // to this method fail and charge nothing.
            Spend(SyveTraCatalog.OxygenUnlockCost);
            IsOxygenUnlocked = true;
            Version++;
            return true;
        }

        public bool HasSkill(SyveTraSkillId id) => SyveTraCatalog.IsValid(id) && skills[(int)id];

        public bool IsSkillRevealed(SyveTraSkillId id)
        {
            if (!IsSkillTreeUnlocked || !SyveTraCatalog.IsValid(id)) return false;

            var definition = SyveTraCatalog.GetSkill(id);
            // Root skills show as soon as the tree is unlocked. A child skill shows only after its
            // parent is owned, so the tree opens one branch at a time.
            return !definition.HasParent || HasSkill(definition.Parent);
        }

        public bool CanBuySkill(SyveTraSkillId id) =>
            IsSkillRevealed(id) && !HasSkill(id) && Oxygen >= SyveTraCatalog.GetSkill(id).Cost;

        public bool TryBuySkill(SyveTraSkillId id)
        {
            if (!CanBuySkill(id)) return false;

            // Skills are paid in oxygen, not money. The result is clamped at zero, matching
            // Spend's rule for money.
            Oxygen = BigDouble.Max(BigDouble.Zero, Oxygen - SyveTraCatalog.GetSkill(id).Cost);
            skills[(int)id] = true;
            Version++;
            return true;
        }

        /// <summary>Pop of an owned bubble: adds money/oxygen and bumps PopCount.</summary>
        public SyveTraPopResult RegisterPop(SyveTraBubbleType type)
        {
            // Popping a type the run does not own returns an empty result and leaves Money,
            // Oxygen, PopCount and Version unchanged.
            if (GetCount(type) <= 0) return new SyveTraPopResult(type, BigDouble.Zero, BigDouble.Zero);

            var moneyEarned = GetPopValue(type);
            var oxygenEarned = GetPopOxygen(type);

            Money += moneyEarned;
            Oxygen += oxygenEarned;
            PopCount++;
            Version++;

            return new SyveTraPopResult(type, moneyEarned, oxygenEarned);
        }

        public void AdvanceTime(double seconds)
        {
            // Only positive, finite steps count. A NaN step fails the > 0 test. The timer stops
            // once the run is complete, so ElapsedSeconds stays at the time of completion.
            if (seconds > 0 && !double.IsInfinity(seconds) && !IsComplete) ElapsedSeconds += seconds;
        }

        // Below 1,000 costs round up to whole numbers; above, they round up to a grid two
        // digits below the top digit. Tolerance dodges floating-point dust.
        public static BigDouble RoundCostUp(BigDouble cost)
        {
            if (cost <= BigDouble.Zero) return BigDouble.Zero;
            // Below 1,000 the cost rounds up to a whole number, after subtracting a tiny
            // tolerance. Example: 17.28 becomes 18, and 18.00000001 stays 18.
            if (cost < ExactCostLimit) return BigDouble.Max(BigDouble.Zero, BigDouble.Ceiling(cost - CostRoundingTolerance));

            // The grid step is 10 to the power of the top digit's exponent minus 2, which keeps
            // three significant digits. Example: 12,345 has log10 of about 4.09, giving a step of
            // 100; 123.45 rounds up to 124, so the cost becomes 12,400.
            var magnitude = Math.Floor(BigDouble.Log10(cost)) - 2;
            var gridStep = BigDouble.Pow10(magnitude);
            var gridded = BigDouble.Ceiling(cost / gridStep - CostRoundingTolerance); // float forgiveness before round-up
            return gridded * gridStep;
        }

        private void Spend(BigDouble cost)
        {
            // Money is clamped at zero. Every caller checks Money >= cost first, so the clamp only
            // guards against rounding.
            Money = BigDouble.Max(BigDouble.Zero, Money - cost);
        }

        private static readonly BigDouble CostRoundingTolerance = new BigDouble(1e-7);
        private static readonly BigDouble ExactCostLimit = new BigDouble(1000);
    }

    /// <summary>
    /// Record of a single reward payment. When the wallet refused the payment, Reward is zero and
    /// RewardGranted is false.
    /// </summary>
    public readonly struct SyveTraPayout
    {
        public SyveTraPayout(SyveTraBubbleType filledType, bool tankFull, BigDouble reward, bool rewardGranted)
        {
            FilledType = filledType;
            TankFull = tankFull;
            Reward = reward;
            RewardGranted = rewardGranted;
        }

        public SyveTraBubbleType FilledType { get; }
        public bool TankFull { get; }
        public BigDouble Reward { get; }
        public bool RewardGranted { get; }
    }

    public readonly struct SyveTraCompletionResult
    {
        /// <summary>
        /// Built once the run completes. RunTotal is PaidThisRun after the completion payment, so
        /// it includes the last type's maxed payout.
        /// </summary>
        public SyveTraCompletionResult(BigDouble reward, bool rewardGranted, BigDouble runTotal, double elapsedSeconds)
        {
            Reward = reward;
            RewardGranted = rewardGranted;
            RunTotal = runTotal;
            ElapsedSeconds = elapsedSeconds;
        }

        public BigDouble Reward { get; }
        public bool RewardGranted { get; }
        public BigDouble RunTotal { get; }
        public double ElapsedSeconds { get; }
    }

    public sealed class SyveTraService
    {
        /// <summary>
        /// The reward basis is a per-second income. Multiplying it by this many seconds gives the
        /// run's reward potential.
        /// </summary>
        public const int RewardPotentialSeconds = 600;
        /// <summary>
        /// Source label passed to wallet.Earn for every payment made by this service.
        /// </summary>
        private const string RewardSource = "SyveTra";

        private readonly WalletService wallet;
        private readonly Func<BigDouble> basisProvider;
        private readonly RuntimeEventDispatcher events;

        public SyveTraService(WalletService wallet, PrizeIncomeBasis prizeIncome, RuntimeEventDispatcher events)
        {
            this.wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
            if (prizeIncome == null) throw new ArgumentNullException(nameof(prizeIncome));
            // Events may be null; Pay publishes only when a dispatcher was given.
            this.events = events; // optional
            // The method itself is stored, not a value, so each preview reads the current prize
            // income rate.
            basisProvider = prizeIncome.GetPerSecond;
            Run = new SyveTraRun();
        }

        public SyveTraService(WalletService wallet, RuntimeEventDispatcher events, Func<BigDouble> basisProvider)
        {
            this.wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
            this.events = events;
            this.basisProvider = basisProvider ?? throw new ArgumentNullException(nameof(basisProvider));
            Run = new SyveTraRun();
        }

        public SyveTraRun Run { get; private set; }
        public bool HasCompletion { get; private set; }
        public SyveTraCompletionResult LastCompletion { get; private set; }
        public BigDouble PaidThisRun { get; private set; } = BigDouble.Zero;
        public int PayoutCount { get; private set; }
        public SyveTraPayout LastPayout { get; private set; }

        public void StartNewRun()
        {
            Run = new SyveTraRun();
            HasCompletion = false;
            LastCompletion = default;
            PaidThisRun = BigDouble.Zero;
        }

        public BigDouble PreviewReward()
        {
            var basis = basisProvider();
            // A zero or negative basis gives no reward. Example: a basis of 5 per second previews
            // 3,000.
            return basis <= BigDouble.Zero ? BigDouble.Zero : basis * RewardPotentialSeconds;
        }

        public BigDouble PreviewMaxedPayout(SyveTraBubbleType type) =>
            PreviewReward() * SyveTraCatalog.GetMaxedPayoutShare(type);

        public SyveTraPopResult RegisterPop(SyveTraBubbleType type) => Run.RegisterPop(type);

        public bool TryBuyBubble(SyveTraBubbleType type)
        {
            // Snapshots are taken before the purchase, so the maxed payout and completion fire
            // only on the purchase that crosses the threshold, once per type and once per run.
            var reachedMax = Run.IsBubbleMaxed(type);
            var completedBefore = Run.IsComplete;
            if (!Run.TryBuyBubble(type)) return false;

            // Types whose catalog share is zero or less reach 10 without any payout.
            if (!reachedMax && Run.IsBubbleMaxed(type) && SyveTraCatalog.GetMaxedPayoutShare(type) > 0d)
                Pay(PreviewMaxedPayout(type), type, false);
            // This runs after the maxed payout, so the final purchase can produce two payouts in
            // order: the type's share, then the completion reward.
            if (!completedBefore && Run.IsComplete) CompleteRun(type);
            return true;
        }

        public bool TryBuyGuppy() => Run.TryBuyGuppy();
        public bool TryBuyUpgrade(SyveTraBubbleType type) => Run.TryBuyUpgrade(type);
        public bool TryUnlockOxygen() => Run.TryUnlockOxygen();
        public bool TryBuySkill(SyveTraSkillId id) => Run.TryBuySkill(id);

        private void CompleteRun(SyveTraBubbleType lastFilledType)
        {
            // Completion pays 48% of the reward potential. Example: a 3,000 potential pays 1,440.
            var payout = Pay(PreviewReward() * 0.48, lastFilledType, tankFull: true);
            LastCompletion = new SyveTraCompletionResult(
                payout.Reward,
                payout.RewardGranted,
                PaidThisRun,
                Run.ElapsedSeconds);
            HasCompletion = true;
        }

        private SyveTraPayout Pay(BigDouble reward, SyveTraBubbleType filledType, bool tankFull)
        {
            // A payment counts as granted only if it is positive and the wallet reports success.
            // Otherwise it is zeroed, so PaidThisRun adds only what was actually paid. A refused
            // payout is still recorded, counted and published with granted set to false.
            var granted = reward > BigDouble.Zero && wallet.Earn(reward, RewardSource).Succeeded;
            if (!granted)
                reward = BigDouble.Zero;
            PaidThisRun += reward;
            var payout = new SyveTraPayout(filledType, tankFull, reward, granted);
            LastPayout = payout;
            PayoutCount++;
            events?.Publish(new SyveTraRewardPaid(filledType, tankFull, reward, granted, PaidThisRun, Run.ElapsedSeconds));
            return payout;
        }
    }
}
