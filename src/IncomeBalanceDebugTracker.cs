/*
 * Records manual income and customer income, with tips counted as customer income, as samples
 * through dispatcher events. Tick ages the samples and drops any older than five seconds, and the
 * properties sum what remains in that window. If Tick is not called, the samples never expire.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Tracks the recent 5-second manual and customer income samples for the debug snapshot.
    /// </summary>
    public sealed class IncomeBalanceDebugTracker
    {
        private const float WindowSeconds = 5.0f;
        private static readonly BigDouble RatioDenominatorFloor = new BigDouble(0.01);
        private readonly List<IncomeSample> manualSamples = new List<IncomeSample>();
        private readonly List<IncomeSample> customerSamples = new List<IncomeSample>();

        /// <summary>
        /// With a null dispatcher nothing subscribes, so every total stays zero.
        /// </summary>
        public IncomeBalanceDebugTracker(RuntimeEventDispatcher events)
        {
            events?.Subscribe<PcManualIncomeEarned>(OnManualIncomeEarned);
            events?.Subscribe<CustomerIncomeEarned>(OnCustomerIncomeEarned);
            events?.Subscribe<CustomerTipEarned>(OnCustomerTipEarned);
        }

        public BigDouble ManualIncomeLast5Seconds => Sum(manualSamples);

        public BigDouble CustomerIncomeLast5Seconds => Sum(customerSamples);

        /// <summary>
        /// For example, 20 manual and 30 customer income in the window give an active rate of 50/5
        /// = 10 per second and a passive rate of 30/5 = 6 per second.
        /// </summary>
        public BigDouble ActiveIncomePerSecond => BigDouble.Divide(ManualIncomeLast5Seconds + CustomerIncomeLast5Seconds, new BigDouble(WindowSeconds));

        public BigDouble PassiveIncomePerSecond => BigDouble.Divide(CustomerIncomeLast5Seconds, new BigDouble(WindowSeconds));

        public float ManualPassiveIncomeRatio
        {
            get
            {
                // The 0.01 floor prevents division by zero: 5 manual income with no customer
                // income gives 5/0.01 = 500.
                BigDouble customerIncome = BigDouble.Max(CustomerIncomeLast5Seconds, RatioDenominatorFloor);
                return (float)BigDouble.Divide(ManualIncomeLast5Seconds, customerIncome).ToDoubleClamped(0.0, 1000000.0);
            }
        }

        public void Tick(float deltaTime)
        {
            if (deltaTime <= 0.0f) return;
            Advance(manualSamples, deltaTime);
            Advance(customerSamples, deltaTime);
        }

        private void OnManualIncomeEarned(PcManualIncomeEarned incomeEarned)
        {
            AddSample(manualSamples, incomeEarned.Amount);
        }

        private void OnCustomerIncomeEarned(CustomerIncomeEarned incomeEarned)
        {
            AddSample(customerSamples, incomeEarned.Amount);
        }

        private void OnCustomerTipEarned(CustomerTipEarned tipEarned)
        {
            AddSample(customerSamples, tipEarned.Amount);
        }

        private static void AddSample(List<IncomeSample> samples, BigDouble amount)
        {
            // Zero and negative amounts are ignored, so refunds or empty events do not lower the
            // totals.
            if (samples == null || amount <= BigDouble.Zero) return;
            samples.Add(new IncomeSample(amount));
        }

        private static void Advance(List<IncomeSample> samples, float deltaTime)
        {
            if (samples == null) return;
            // Walking the list backward lets RemoveAt run without skipping entries. Because
            // IncomeSample is a struct, the aged copy must be written back or its age is lost.
            for (int i = samples.Count - 1; i >= 0; i--)
            {
                IncomeSample sample = samples[i];
                sample.AgeSeconds += deltaTime;
                // A sample is removed only once its age exceeds five seconds, so one aged exactly
                // 5.0 still counts.
                if (sample.AgeSeconds > WindowSeconds) samples.RemoveAt(i);
                else samples[i] = sample;
            }
        }

        private static BigDouble Sum(List<IncomeSample> samples)
        {
            BigDouble total = BigDouble.Zero;
            if (samples == null) return total;
            for (int i = 0; i < samples.Count; i++) total += samples[i].Amount;
            return total;
        }

        private struct IncomeSample
        {
            public BigDouble Amount;
            public float AgeSeconds;

            public IncomeSample(BigDouble amount)
            {
                Amount = amount;
                AgeSeconds = 0.0f;
            }
        }
    }
}
