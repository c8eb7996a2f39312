/*
 * Keeps best completion times and reward cooldowns for the three standard difficulty slots and
 * pays currency for wins. A reward is the basis provider's per-second income times a number of
 * seconds: fixed per difficulty, or derived from size and mine density for custom boards. A paid
 * reward starts a ten-minute cooldown measured against PlaytimeService.TotalSeconds, and custom
 * wins share the Hard slot's cooldown. ReportWin and ReportCustomWin update records, try
 * WalletService.Earn, publish a BombdusterGameWon event when a dispatcher exists, and return a
 * result; CaptureState and Restore move both arrays to and from save data.
 */
using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Event payload published on every reported win, whether or not a reward was paid.
    /// </summary>
    public readonly struct BombdusterGameWon
    {
        public BombdusterDifficulty Difficulty { get; }
        public int Seconds { get; }
        public bool IsNewBest { get; }
        public BigDouble Reward { get; }
        public bool RewardGranted { get; }

        public BombdusterGameWon(
            BombdusterDifficulty difficulty,
            int seconds,
            bool isNewBest,
            BigDouble reward,
            bool rewardGranted)
        {
            Difficulty = difficulty;
            Seconds = seconds;
            IsNewBest = isNewBest;
            Reward = reward;
            RewardGranted = rewardGranted;
        }
    }

    /// <summary>
    /// Returned to the caller; adds the stored best time and the cooldown left after this win.
    /// </summary>
    public readonly struct BombdusterWinResult
    {
        public BombdusterDifficulty Difficulty { get; }
        public int Seconds { get; }
        public bool IsNewBest { get; }
        public int BestSeconds { get; }
        public BigDouble Reward { get; }
        public bool RewardGranted { get; }
        public double RemainingCooldownSeconds { get; }

        public BombdusterWinResult(
            BombdusterDifficulty difficulty,
            int seconds,
            bool isNewBest,
            int bestSeconds,
            BigDouble reward,
            bool rewardGranted,
            double remainingCooldownSeconds)
        {
            Difficulty = difficulty;
            Seconds = seconds;
            IsNewBest = isNewBest;
            BestSeconds = bestSeconds;
            Reward = reward;
            RewardGranted = rewardGranted;
            RemainingCooldownSeconds = remainingCooldownSeconds;
        }
    }

    public sealed class BombdusterService
    {
        /// <summary>
        /// Both arrays are indexed by casting the difficulty to int, and only values 0 to 2 are
        /// accepted.
        /// </summary>
        public const int DifficultyCount = 3;
        public const int NoRecordSeconds = -1;
        public const int MaxBestSeconds = 999;
        public const double CooldownSeconds = 10.0 * 60.0;
        /// <summary>
        /// Restored timestamps above this bound are discarded.
        /// </summary>
        public const double MaxPersistedPlaytimeSeconds = 3.15e10;
        /// <summary>
        /// 90, 270 and 600 seconds of income for the three standard difficulties.
        /// </summary>
        public const int EasyRewardPotentialSeconds = 1 * 60 + 30;
        public const int MediumRewardPotentialSeconds = 4 * 60 + 30;
        public const int HardRewardPotentialSeconds = 10 * 60;

        public const int CustomMinWidth = 9;
        public const int CustomMaxWidth = 30;
        public const int CustomMinHeight = 9;
        public const int CustomMaxHeight = 24;
        public const int CustomMinMines = 10;
        public const double CustomReferenceRewardSeconds = 10.0 * 60.0;
        public const double CustomReferenceMines = 99.0;
        /// <summary>
        /// Equals 99 / (30 * 16), the mine density of the Hard board, so a 30x16 board with 99
        /// mines earns exactly the 600-second reference reward.
        /// </summary>
        public const double CustomReferenceDensity = 0.20625;
        public const double CustomMinDensityFactor = 0.5;
        public const double CustomMaxDensityFactor = 1.5;
        public const int CustomMinRewardSeconds = 1 * 60;
        public const int CustomMaxRewardSeconds = 15 * 60;

        private const string RewardSource = "Bombduster";
        /// <summary>
        /// Custom rewards read and write the Hard slot, so a custom reward puts Hard on cooldown
        /// and the reverse.
        /// </summary>
        private const BombdusterDifficulty CustomCooldownSlot =
            BombdusterDifficulty.Hard;

        private readonly PlaytimeService playtime;
        private readonly WalletService wallet;
        private readonly Func<BigDouble> basisProvider;
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// -1 means no record; in lastRewardPlaytimeSeconds -1.0 means never rewarded, which gives
        /// no cooldown.
        /// </summary>
        private readonly int[] bestSeconds = new int[DifficultyCount];
        private readonly double[] lastRewardPlaytimeSeconds = new double[DifficultyCount];

        /// <summary>
        /// Playtime and wallet are required while events may be null, in which case publishing is
        /// skipped. The basis is bound to GetPerSecond so each reward uses the income at the moment
        /// it is paid.
        /// </summary>
        public BombdusterService(
            PlaytimeService playtime,
            WalletService wallet,
            PrizeIncomeBasis prizeIncome,
            RuntimeEventDispatcher events)
        {
            this.playtime = playtime
                ?? throw new ArgumentNullException(nameof(playtime));
            this.wallet = wallet
                ?? throw new ArgumentNullException(nameof(wallet));
            if (prizeIncome == null)
            {
                throw new ArgumentNullException(nameof(prizeIncome));
            }

            this.events = events;
            basisProvider = prizeIncome.GetPerSecond;
            ClearState();
        }

        public BombdusterService(
            PlaytimeService playtime,
            WalletService wallet,
            RuntimeEventDispatcher events,
            Func<BigDouble> basisProvider)
        {
            this.playtime = playtime
                ?? throw new ArgumentNullException(nameof(playtime));
            this.wallet = wallet
                ?? throw new ArgumentNullException(nameof(wallet));
            this.events = events;
            this.basisProvider = basisProvider
                ?? throw new ArgumentNullException(nameof(basisProvider));
            ClearState();
        }

        public bool TryGetBestTime(BombdusterDifficulty difficulty, out int seconds)
        {
            int index = (int)difficulty;
            if (index < 0 || index >= DifficultyCount || bestSeconds[index] < 0)
            {
                seconds = NoRecordSeconds;
                return false;
            }

            seconds = bestSeconds[index];
            return true;
        }

        /// <summary>
        /// Remaining time is last reward + 600 - current playtime: rewarded at 1000 with playtime
        /// now 1300 leaves 300. NaN or non-positive values give 0, and a playtime behind the stored
        /// timestamp is capped to the full 600.
        /// </summary>
        public double GetRemainingCooldownSeconds(BombdusterDifficulty difficulty)
        {
            int index = (int)difficulty;
            if (index < 0 || index >= DifficultyCount ||
                lastRewardPlaytimeSeconds[index] < 0.0)
            {
                return 0.0;
            }

            double remaining = lastRewardPlaytimeSeconds[index]
                + CooldownSeconds
                - playtime.TotalSeconds;

            if (double.IsNaN(remaining) || remaining <= 0.0)
            {
                return 0.0;
            }

            return Math.Min(remaining, CooldownSeconds);
        }

        /// <summary>
        /// Returns zero for an invalid difficulty or income that is not greater than zero; with
        /// income 5 per second, Medium previews 5 * 270 = 1350.
        /// </summary>
        public BigDouble PreviewReward(BombdusterDifficulty difficulty)
        {
            if (!IsValidDifficulty(difficulty))
            {
                return BigDouble.Zero;
            }

            BigDouble income = basisProvider();
            if (!(income > BigDouble.Zero))
            {
                return BigDouble.Zero;
            }

            return income * new BigDouble(
                GetRewardPotentialSeconds(difficulty));
        }

        /// <summary>
        /// Clamps the time to 0 to 999 and records it when there is no record yet or it is strictly
        /// faster, even while on cooldown. A reward is paid only when the cooldown is over, the
        /// grant is positive and Earn succeeds, and only then is the cooldown restarted. The
        /// cooldown is read after paying so a fresh reward reports the full 600 seconds.
        /// </summary>
        public BombdusterWinResult ReportWin(
            BombdusterDifficulty difficulty,
            int elapsedSeconds)
        {
            if (!IsValidDifficulty(difficulty))
            {
                return new BombdusterWinResult(
                    difficulty,
                    0,
                    false,
                    NoRecordSeconds,
                    BigDouble.Zero,
                    false,
                    0.0);
            }

            int index = (int)difficulty;
            int seconds = Math.Max(0, Math.Min(MaxBestSeconds, elapsedSeconds));
            bool isNewBest = bestSeconds[index] < 0 || seconds < bestSeconds[index];
            if (isNewBest)
            {
                bestSeconds[index] = seconds;
            }

            BigDouble reward = BigDouble.Zero;
            bool rewardGranted = false;
            if (GetRemainingCooldownSeconds(difficulty) <= 0.0)
            {
                BigDouble grant = PreviewReward(difficulty);
                if (grant > BigDouble.Zero)
                {
                    RuntimeActionResult result = wallet.Earn(grant, RewardSource);
                    if (result.Succeeded)
                    {
                        reward = grant;
                        rewardGranted = true;
                        lastRewardPlaytimeSeconds[index] = playtime.TotalSeconds;
                    }
                }
            }

            double remainingCooldown = GetRemainingCooldownSeconds(difficulty);
            events?.Publish(
                new BombdusterGameWon(
                    difficulty,
                    seconds,
                    isNewBest,
                    reward,
                    rewardGranted));

            return new BombdusterWinResult(
                difficulty,
                seconds,
                isNewBest,
                bestSeconds[index],
                reward,
                rewardGranted,
                remainingCooldown);
        }

        /// <summary>
        /// Width is held to 9 to 30, height to 9 to 24 and mines to 10 to (width - 1) * (height -
        /// 1). A 40x5 request with 500 mines becomes 30x9 with 29 * 8 = 232 mines; the upper limit
        /// is at least 64, so the range is never empty.
        /// </summary>
        public static BombdusterBoardConfig ClampCustomField(
            int width,
            int height,
            int mines)
        {
            int clampedWidth = Math.Max(CustomMinWidth, Math.Min(CustomMaxWidth, width));
            int clampedHeight = Math.Max(CustomMinHeight, Math.Min(CustomMaxHeight, height));
            int maximumMines = (clampedWidth - 1) * (clampedHeight - 1);
            int clampedMines = Math.Max(
                CustomMinMines,
                Math.Min(maximumMines, mines));
            return new BombdusterBoardConfig(
                clampedWidth,
                clampedHeight,
                clampedMines);
        }

        /// <summary>
        /// Scales 600 seconds by mines / 99 and by density relative to the Hard board, with that
        /// factor held to 0.5 to 1.5, then clamps to 60 to 900 seconds and rounds. A 16x16 board
        /// with 40 mines has density 0.15625, factor about 0.758, giving 600 * 0.404 * 0.758 ≈
        /// 183.7, so 184 seconds.
        /// </summary>
        public static int GetCustomRewardSeconds(int width, int height, int mines)
        {
            BombdusterBoardConfig clamped = ClampCustomField(width, height, mines);
            double density = (double)clamped.MineCount
                / (clamped.Width * clamped.Height);
            double densityFactor = Math.Max(
                CustomMinDensityFactor,
                Math.Min(CustomMaxDensityFactor, density / CustomReferenceDensity));
            double rawSeconds = CustomReferenceRewardSeconds
                * (clamped.MineCount / CustomReferenceMines)
                * densityFactor;
            return (int)Math.Round(
                Math.Max(CustomMinRewardSeconds,
                    Math.Min(CustomMaxRewardSeconds, rawSeconds)));
        }

        public double GetRemainingCustomCooldownSeconds()
        {
            return GetRemainingCooldownSeconds(CustomCooldownSlot);
        }

        /// <summary>
        /// Takes no difficulty check because GetCustomRewardSeconds clamps any size first.
        /// </summary>
        public BigDouble PreviewCustomReward(int width, int height, int mines)
        {
            BigDouble income = basisProvider();
            if (!(income > BigDouble.Zero))
            {
                return BigDouble.Zero;
            }

            return income * new BigDouble(
                GetCustomRewardSeconds(width, height, mines));
        }

        /// <summary>
        /// Follows the same reward path as ReportWin but keeps no best time, so it always reports
        /// no new best and NoRecordSeconds.
        /// </summary>
        public BombdusterWinResult ReportCustomWin(
            int width,
            int height,
            int mines,
            int elapsedSeconds)
        {
            int seconds = Math.Max(0, Math.Min(MaxBestSeconds, elapsedSeconds));
            BigDouble reward = BigDouble.Zero;
            bool rewardGranted = false;
            if (GetRemainingCustomCooldownSeconds() <= 0.0)
            {
                BigDouble grant = PreviewCustomReward(width, height, mines);
                if (grant > BigDouble.Zero)
                {
                    RuntimeActionResult result = wallet.Earn(grant, RewardSource);
                    if (result.Succeeded)
                    {
                        reward = grant;
                        rewardGranted = true;
                        lastRewardPlaytimeSeconds[(int)CustomCooldownSlot] =
                            playtime.TotalSeconds;
                    }
                }
            }

            double remainingCooldown = GetRemainingCustomCooldownSeconds();
            events?.Publish(new BombdusterGameWon(
                BombdusterDifficulty.Custom,
                seconds,
                false,
                reward,
                rewardGranted));

            return new BombdusterWinResult(
                BombdusterDifficulty.Custom,
                seconds,
                false,
                NoRecordSeconds,
                reward,
                rewardGranted,
                remainingCooldown);
        }

        /// <summary>
        /// Array.Copy copies the values into the save object, so later changes here do not alter
        /// the snapshot.
        /// </summary>
        public BombdusterSaveData CaptureState()
        {
            var data = new BombdusterSaveData();
            Array.Copy(bestSeconds, data.bestSeconds, DifficultyCount);
            Array.Copy(lastRewardPlaytimeSeconds,
                data.lastRewardPlaytimeSeconds,
                DifficultyCount);
            return data;
        }

        /// <summary>
        /// Clears first so null data, missing arrays or short arrays leave defaults. Negative best
        /// times are ignored and larger ones are capped at 999; timestamps are kept only when
        /// finite and within 0 to MaxPersistedPlaytimeSeconds.
        /// </summary>
        public void Restore(BombdusterSaveData data)
        {
            ClearState();
            if (data == null)
            {
                return;
            }

            for (int i = 0; i < DifficultyCount; i++)
            {
                if (data.bestSeconds != null && i < data.bestSeconds.Length
                    && data.bestSeconds[i] >= 0)
                {
                    bestSeconds[i] = Math.Min(MaxBestSeconds, data.bestSeconds[i]);
                }

                if (data.lastRewardPlaytimeSeconds != null
                    && i < data.lastRewardPlaytimeSeconds.Length)
                {
                    double value = data.lastRewardPlaytimeSeconds[i];
                    if (!double.IsNaN(value)
                        && !double.IsInfinity(value)
                        && value >= 0.0
                        && value <= MaxPersistedPlaytimeSeconds)
                    {
                        lastRewardPlaytimeSeconds[i] = value;
                    }
                }
            }
        }

        private void ClearState()
        {
            for (int i = 0; i < DifficultyCount; i++)
            {
                bestSeconds[i] = NoRecordSeconds;
                lastRewardPlaytimeSeconds[i] = -1.0;
            }
        }

        private static bool IsValidDifficulty(BombdusterDifficulty difficulty)
        {
            int index = (int)difficulty;
            return index >= 0 && index < DifficultyCount;
        }

        private static int GetRewardPotentialSeconds(
            BombdusterDifficulty difficulty)
        {
            switch (difficulty)
            {
                case BombdusterDifficulty.Medium:
                    return MediumRewardPotentialSeconds;
                case BombdusterDifficulty.Hard:
                    return HardRewardPotentialSeconds;
                // Easy and any other valid slot fall through to the 90-second reward.
                default:
                    return EasyRewardPotentialSeconds;
            }
        }
    }
}
