/*
 * Pays money for finished licensed-game matches and announces them. AwardMatch publishes a
 * finished event for any named game and refuses while that game's cooldown runs. Otherwise it
 * prices the match with PreviewPrize, halves it when cheated, credits the wallet, starts the
 * cooldown and publishes the paid event. Cooldowns are kept per service instance, while both cheat
 * flags are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public readonly struct LicenceGamePrizePaid
    {
        public string GameKey
        {
            get;
        }

        public bool Won
        {
            get;
        }

        public BigDouble Amount
        {
            get;
        }

        public LicenceGamePrizePaid(string gameKey, bool won, BigDouble amount)
        {
            GameKey = gameKey;
            Won = won;
            Amount = amount;
        }
    }

    /// <summary>Published when a licensed game match finishes, win or loss.</summary>
    public readonly struct LicenceGameMatchFinished
    {
        public string GameKey
        {
            get;
        }

        public bool Won
        {
            get;
        }

        public LicenceGameMatchFinished(string gameKey, bool won)
        {
            GameKey = gameKey;
            Won = won;
        }
    }

    /// <summary>
    /// Pays licensed game match prizes from the prize income basis, with a per-game real-time
    /// cooldown. A cheated match pays half the prize.
    /// </summary>
    public sealed class LicenceGamePrizeService
    {
        public const int WinSecondsPerMinute = 60;
        public const int LossSecondsPerMinute = 20;
        public const double CooldownSeconds = 300.0;
        public const int CheatPrizeDivisor = 2;

        const int SecondsPerMinute = 60;
        /// <summary>
        /// Starts when the type is first used and measures real elapsed time; the second
        /// constructor reads it for cooldowns.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch RealClock = System.Diagnostics.Stopwatch.StartNew();

        readonly WalletService wallet;
        readonly RuntimeEventDispatcher events;
        readonly Func<BigDouble> basisProvider;
        readonly Func<double> realSecondsProvider;
        /// <summary>
        /// Maps a game key to the real-time second at which its cooldown ends. Keys compare
        /// ordinally, and expired entries stay in the map but read as zero remaining.
        /// </summary>
        readonly Dictionary<string, double> cooldownEnds = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>Provider injection: the basis and the real-second clock.</summary>
        public LicenceGamePrizeService(WalletService wallet, RuntimeEventDispatcher events,
            Func<BigDouble> basisProvider, Func<double> realSecondsProvider)
        {
            this.wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
            // events may be null. Every publish goes through ?., so the service then pays without
            // announcing anything.
            this.events = events;
            this.basisProvider = basisProvider ?? throw new ArgumentNullException(nameof(basisProvider));
            this.realSecondsProvider = realSecondsProvider ?? throw new ArgumentNullException(nameof(realSecondsProvider));
        }

        public LicenceGamePrizeService(WalletService wallet, PrizeIncomeBasis prizeIncome,
            RuntimeEventDispatcher events)
        {
            this.wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
            if (prizeIncome == null)
            {
                throw new ArgumentNullException(nameof(prizeIncome));
            }
            this.events = events;
            // The basis is fetched anew on every PreviewPrize call, so prizes follow the current
            // per-second income.
            basisProvider = prizeIncome.GetPerSecond;
            realSecondsProvider = () => RealClock.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// Read by the three-argument AwardMatch as its cheat flag; nothing in this class resets
        /// it.
        /// </summary>
        public static bool CheatedMatch
        {
            get;
            set;
        }

        /// <summary>Set once a halved (cheated) prize has been paid.</summary>
        public static bool CheatHalvedPrizePaid
        {
            get;
            set;
        }

        public BigDouble PreviewPrize(bool won, int regulationSeconds)
        {
            if (regulationSeconds <= 0)
            {
                return BigDouble.Zero;
            }
            int secondsPerMinute = won ? WinSecondsPerMinute : LossSecondsPerMinute;
            BigDouble basis = basisProvider();
            // A zero or negative basis pays nothing.
            if (!(basis > BigDouble.Zero))
            {
                return BigDouble.Zero;
            }
            // A win pays 60 seconds of basis per regulation minute and a loss pays 20. With basis
            // 100 and 120 regulation seconds, a win gives 100*7200/60 = 12,000 and a loss
            // 100*2400/60 = 4,000.
            return basis * new BigDouble(secondsPerMinute * regulationSeconds)
                / new BigDouble((double)SecondsPerMinute);
        }

        public double GetCooldownRemainingSeconds(string gameKey)
        {
            double end;
            // Null or empty keys, and games never paid, have no cooldown.
            return string.IsNullOrEmpty(gameKey) || !cooldownEnds.TryGetValue(gameKey, out end)
                ? 0.0
                : Math.Max(0.0, end - realSecondsProvider());
        }

        /// <summary>Every result for a named game publishes LicenceGameMatchFinished; a result outside
        /// the game's cooldown pays the prize.</summary>
        public LicenceGamePrizeResult AwardMatch(string gameKey, bool won, int regulationSeconds)
        {
            return AwardMatch(gameKey, won, regulationSeconds, CheatedMatch);
        }

        public LicenceGamePrizeResult AwardMatch(string gameKey, bool won, int regulationSeconds, bool cheated)
        {
            if (!string.IsNullOrEmpty(gameKey))
            {
                // Published before the cooldown check, so the event fires even when no prize is
                // paid. An unnamed result publishes nothing.
                events?.Publish(new LicenceGameMatchFinished(gameKey, won));
            }

            double cooldownRemaining = GetCooldownRemainingSeconds(gameKey);
            if (cooldownRemaining > 0.0)
            {
                // A game on cooldown pays zero and reports the seconds left.
                return new LicenceGamePrizeResult(BigDouble.Zero, false, true, cooldownRemaining);
            }

            BigDouble amount = PreviewPrize(won, regulationSeconds);
            bool halved = cheated;
            if (halved)
            {
                amount = amount / new BigDouble(CheatPrizeDivisor);
            }
            // The short-circuit order matters: Earn runs only for a named game with a positive
            // amount. Any of these failures returns unpaid without starting a cooldown.
            if (string.IsNullOrEmpty(gameKey) || !(amount > BigDouble.Zero) || wallet.Earn(amount, gameKey).Failed)
            {
                return new LicenceGamePrizeResult(BigDouble.Zero, false, false, 0.0);
            }

            // The cooldown starts only after Earn has succeeded, counted from the current real
            // second.
            cooldownEnds[gameKey] = realSecondsProvider() + CooldownSeconds;
            if (halved)
            {
                CheatHalvedPrizePaid = true;
            }
            events?.Publish(new LicenceGamePrizePaid(gameKey, won, amount));
            // The reported remaining time is the full 300 seconds just started.
            return new LicenceGamePrizeResult(amount, true, false, CooldownSeconds);
        }
    }
}
