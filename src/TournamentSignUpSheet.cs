using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace InternetCafeIdle
{
    /// <summary>Side venture that extends every active customer session when a
    /// licence-game prize is won, then cools down for five minutes. Timing uses a
    /// process stopwatch rather than game time.</summary>
    public sealed class TournamentSignUpSheet
    {
        public const float SessionSeconds = 60f;
        public const double CooldownSeconds = 300;
        /// <summary>
        /// Shared by all instances and started when the type loads. It keeps counting while game
        /// time is paused or scaled.
        /// </summary>
        private static readonly Stopwatch RealClock = Stopwatch.StartNew();

        private readonly CustomerService customers;
        private readonly ResearchService research;
        private readonly Func<double> realSecondsProvider;
        private readonly List<int> customerIds = new List<int>();
        /// <summary>
        /// Negative infinity means the first won prize is never blocked by a cooldown.
        /// </summary>
        private double cooldownEnd = double.NegativeInfinity;

        public TournamentSignUpSheet(
            RuntimeEventDispatcher events,
            CustomerService customers,
            ResearchService research,
            Func<double>? realSecondsProvider = null)
        {
            this.customers = customers;
            this.research = research;
            this.realSecondsProvider = realSecondsProvider ?? (() => RealClock.Elapsed.TotalSeconds);
            // With no dispatcher the sheet is never subscribed and never fires.
            events?.Subscribe<LicenceGamePrizePaid>(OnPrizePaid);
        }

        public bool IsUnlocked => research != null
            && research.IsGameFeatureUnlocked("TournamentSheet");
        public double CooldownRemainingSeconds
            => Math.Max(0, cooldownEnd - realSecondsProvider());

        private void OnPrizePaid(LicenceGamePrizePaid paid)
        {
            // Only won prizes qualify.
            if (!paid.Won || !IsUnlocked || customers == null
                || CooldownRemainingSeconds > 0)
                return;
            // Snapshot the ids first so extending sessions never iterates the live
            // session list while it may be edited.
            customerIds.Clear();
            IReadOnlyList<CustomerSessionRuntime>? sessions = customers.State.ActiveSessions;
            for (int i = 0; sessions != null && i < sessions.Count; i++)
                if (sessions[i] != null) customerIds.Add(sessions[i].CustomerId);

            bool extended = false;
            for (int i = 0; i < customerIds.Count; i++)
                extended |= customers.ExtendSession(customerIds[i], SessionSeconds);
            // An empty cafe is a no-op and does not start the cooldown.
            if (extended)
                cooldownEnd = realSecondsProvider() + CooldownSeconds;
        }
    }
}
