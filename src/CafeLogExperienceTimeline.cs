/*
 * Accumulates one customer session's performance and network samples into duration-weighted
 * totals, bands with hysteresis, and a list of band transitions, then turns them into an immutable
 * CafeLogExperienceTimelineSnapshot. AddSample is the only way data enters. It updates running
 * sums, the seconds spent in each condition and the per-component totals, and it records a
 * transition whenever the performance band, the network band or the packet storm flag changes.
 * CreateSnapshot derives averages, ratios, valence, intensity and the top issue and strength
 * factors from those sums. CaptureState saves only the raw samples, and RestoreState clears
 * everything and replays them through AddSample, so all derived state is rebuilt the same way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The customer id and slot index are fixed at construction, and RestoreState only accepts a
    /// state that carries the same two values.
    /// </summary>
    public sealed class CafeLogExperienceTimeline
    {
        private readonly int customerId;
        private readonly int slotIndex;
        /// <summary>
        /// Clamped to zero or more, and only passed through to snapshots and saved state; no
        /// calculation here reads it.
        /// </summary>
        private readonly float plannedDurationSeconds;
        private readonly bool isPartialSession;
        private readonly List<CafeLogExperienceSample> samples = new List<CafeLogExperienceSample>();
        private readonly List<CafeLogExperienceTransition> transitions = new List<CafeLogExperienceTransition>();
        private readonly List<CafeLogExperienceTransition> recoverySequence =
            new List<CafeLogExperienceTransition>();
        private readonly List<CafeLogExperienceTransition> degradationSequence =
            new List<CafeLogExperienceTransition>();
        /// <summary>
        /// Sets the component order for both totals arrays: index i in componentQualityTotals and
        /// componentDurationTotals refers to componentTypes[i], and snapshot averages use the same
        /// order.
        /// </summary>
        private readonly IReadOnlyList<PcComponentType> componentTypes;
        /// <summary>
        /// Quality multiplied by seconds, and seconds alone, for each component. Dividing one by
        /// the other gives an average over only the time that component was reported.
        /// </summary>
        private readonly double[] componentQualityTotals;
        private readonly double[] componentDurationTotals;

        /// <summary>
        /// Sum of the durations of accepted samples; this is the denominator for every average and
        /// ratio.
        /// </summary>
        private double observedSeconds;
        private double overallQualityTotal;
        /// <summary>
        /// Duration-weighted sum of squared quality, used together with overallQualityTotal to
        /// compute the variance.
        /// </summary>
        private double overallQualitySquaredTotal;
        private double pingTotal;
        private double lineQualityTotal;
        private double activeCustomerTotal;
        private double occupancyTotal;
        /// <summary>
        /// Seconds spent in each condition, judged for each sample by the fixed thresholds in
        /// IsSlow, IsFast, IsBadNetwork and IsGoodNetwork rather than by the hysteresis bands.
        /// </summary>
        private double slowSeconds;
        private double fastSeconds;
        private double badNetworkSeconds;
        private double goodNetworkSeconds;
        private double packetStormSeconds;
        private double busySeconds;
        private double quietSeconds;
        /// <summary>
        /// Sentinel values, so the first sample sets both. Snapshots report 0 for both until
        /// hasSample is true.
        /// </summary>
        private float minimumQuality = float.MaxValue;
        private float maximumQuality = float.MinValue;
        private float startQuality;
        private float endQuality;
        private bool experiencedTimerFreeze;
        private bool hasSample;
        private bool completed;
        /// <summary>
        /// Band state carried from one sample to the next; DeterminePerformanceBand reads the
        /// previous band to apply hysteresis.
        /// </summary>
        private CafeLogExperienceBand performanceBand;
        private CafeLogNetworkBand networkBand;
        private bool packetStormState;

        public CafeLogExperienceTimeline(
            int customerId = -1,
            int slotIndex = -1,
            float plannedDurationSeconds = 0f,
            bool isPartialSession = false)
        {
            this.customerId = customerId;
            this.slotIndex = slotIndex;
            this.plannedDurationSeconds = Math.Max(0f, plannedDurationSeconds);
            this.isPartialSession = isPartialSession;
            componentTypes = PcComponentRules.RequiredComponentTypes;
            componentQualityTotals = new double[componentTypes.Count];
            componentDurationTotals = new double[componentTypes.Count];
        }

        public int CustomerId => customerId;
        public int SlotIndex => slotIndex;
        public float PlannedDurationSeconds => plannedDurationSeconds;
        public bool IsPartialSession => isPartialSession;
        public bool IsCompleted => completed;
        public int SampleCount => samples.Count;
        public double ObservedSeconds => observedSeconds;

        /// <summary>
        /// A sample with no duration is dropped entirely: it does not count toward SampleCount and
        /// does not move the bands. Every accumulator is weighted by SampleSeconds, so a 2-second
        /// sample counts twice as much as a 1-second one. Transitions are recorded in the order the
        /// calls arrive.
        /// </summary>
        public void AddSample(CafeLogExperienceSample sample)
        {
            if (sample == null || sample.SampleSeconds <= 0f)
                return;

            samples.Add(sample);
            double duration = sample.SampleSeconds;

            // The first sample seeds all three states from itself. Recomputing a band from the
            // same sample gives the same band, so the first sample never records a transition.
            if (!hasSample)
            {
                hasSample = true;
                startQuality = sample.OverallQuality;
                performanceBand = DeterminePerformanceBand(sample.OverallQuality, performanceBand);
                networkBand = DetermineNetworkBand(sample.PingMs, sample.LineQuality, networkBand);
                packetStormState = sample.PacketStormActive;
            }

            // The old states are kept before any update, so each transition can carry both the
            // before and the after values for all three dimensions.
            CafeLogExperienceBand previousPerformanceBand = performanceBand;
            CafeLogNetworkBand previousNetworkBand = networkBand;
            bool previousPacketStorm = packetStormState;
            CafeLogExperienceBand currentPerformanceBand =
                DeterminePerformanceBand(sample.OverallQuality, performanceBand);
            CafeLogNetworkBand currentNetworkBand =
                DetermineNetworkBand(sample.PingMs, sample.LineQuality, networkBand);
            bool currentPacketStorm = sample.PacketStormActive;

            observedSeconds += duration;
            overallQualityTotal += sample.OverallQuality * duration;
            overallQualitySquaredTotal += sample.OverallQuality * sample.OverallQuality * duration;
            pingTotal += sample.PingMs * duration;
            lineQualityTotal += sample.LineQuality * duration;
            activeCustomerTotal += sample.ActiveCustomerCount * duration;
            // Occupancy is customers per PC, capped at 1, so 6 customers on 4 PCs counts as full.
            // With no active PCs, the sample adds 0.
            occupancyTotal += (sample.ActivePcCount > 0
                ? Math.Min(1d, sample.ActiveCustomerCount / (double)sample.ActivePcCount)
                : 0d) * duration;

            if (IsSlow(sample.OverallQuality))
                slowSeconds += duration;
            if (IsFast(sample.OverallQuality))
                fastSeconds += duration;
            if (IsBadNetwork(sample.PingMs, sample.LineQuality))
                badNetworkSeconds += duration;
            if (IsGoodNetwork(sample.PingMs, sample.LineQuality))
                goodNetworkSeconds += duration;
            if (sample.PacketStormActive)
                packetStormSeconds += duration;
            // A sample is busy when every active PC is taken. Otherwise it is quiet only with at
            // most one customer, so 3 customers on 4 PCs counts as neither. With no active PCs, 0
            // or 1 customers counts as quiet.
            if (sample.ActivePcCount > 0 && sample.ActiveCustomerCount >= sample.ActivePcCount)
                busySeconds += duration;
            else if (sample.ActiveCustomerCount <= 1)
                quietSeconds += duration;

            minimumQuality = Math.Min(minimumQuality, sample.OverallQuality);
            maximumQuality = Math.Max(maximumQuality, sample.OverallQuality);
            endQuality = sample.OverallQuality;
            // Set only when the timer was frozen during a packet storm in the same sample. Once
            // set, it stays set until Clear.
            experiencedTimerFreeze |= sample.PacketStormActive && sample.TimerFrozen;

            AddComponentSamples(sample, duration);

            // Transitions are added in a fixed order (performance, network, packet storm), so one
            // sample can add up to three entries that share the same RuntimeSeconds.
            if (currentPerformanceBand != performanceBand)
            {
                AddTransition(
                    sample.RuntimeSeconds,
                    CafeLogExperienceTransitionKind.Performance,
                    previousPerformanceBand,
                    currentPerformanceBand,
                    previousNetworkBand,
                    currentNetworkBand,
                    previousPacketStorm,
                    currentPacketStorm,
                    SeverityForPerformanceTransition(
                        previousPerformanceBand,
                        currentPerformanceBand));
            }

            if (currentNetworkBand != networkBand)
            {
                AddTransition(
                    sample.RuntimeSeconds,
                    CafeLogExperienceTransitionKind.Network,
                    previousPerformanceBand,
                    currentPerformanceBand,
                    previousNetworkBand,
                    currentNetworkBand,
                    previousPacketStorm,
                    currentPacketStorm,
                    SeverityForNetworkTransition(previousNetworkBand, currentNetworkBand));
            }

            // A storm starting gets severity 1, and a storm ending gets 0.75.
            if (currentPacketStorm != packetStormState)
            {
                AddTransition(
                    sample.RuntimeSeconds,
                    CafeLogExperienceTransitionKind.PacketStorm,
                    previousPerformanceBand,
                    currentPerformanceBand,
                    previousNetworkBand,
                    currentNetworkBand,
                    previousPacketStorm,
                    currentPacketStorm,
                    currentPacketStorm ? 1f : 0.75f);
            }

            // The new states are committed last, after the comparisons above have used the old
            // ones.
            performanceBand = currentPerformanceBand;
            networkBand = currentNetworkBand;
            packetStormState = currentPacketStorm;
        }

        /// <summary>
        /// Convenience overload. The sample constructor clamps the values, so a negative
        /// sampleSeconds becomes 0 and the sample is then ignored.
        /// </summary>
        public void AddSample(
            double runtimeSeconds,
            float sampleSeconds,
            float overallQuality,
            int pingMs,
            int lineQuality,
            int activeCustomerCount,
            int activePcCount,
            bool packetStormActive,
            bool timerFrozen,
            IReadOnlyList<CafeLogComponentQuality> componentQualities = null)
        {
            AddSample(new CafeLogExperienceSample(
                runtimeSeconds,
                sampleSeconds,
                overallQuality,
                pingMs,
                lineQuality,
                activeCustomerCount,
                activePcCount,
                packetStormActive,
                timerFrozen,
                componentQualities));
        }

        /// <summary>
        /// Besides reading state, this call stores the completed flag, which later CaptureState
        /// calls save and which sets the Session strength score. When nothing was observed, the
        /// divisor is 1 to avoid dividing by zero, and every average is also forced to 0. The
        /// snapshot copies the transition lists, so samples added later do not change it.
        /// </summary>
        public CafeLogExperienceTimelineSnapshot CreateSnapshot(bool completed)
        {
            this.completed = completed;
            double divisor = observedSeconds > 0d ? observedSeconds : 1d;
            float[] componentAverages = new float[componentTypes.Count];
            // A component with no reported time gets an average of 0.
            for (int i = 0; i < componentAverages.Length; i++)
            {
                componentAverages[i] = componentDurationTotals[i] > 0d
                    ? (float)(componentQualityTotals[i] / componentDurationTotals[i])
                    : 0f;
            }

            float overallQualityAverage = observedSeconds > 0d
                ? (float)(overallQualityTotal / divisor)
                : 0f;
            // Variance is the mean of the squares minus the square of the mean. Example: 1 s at
            // quality 40 and 1 s at 60 give a mean of 50, a mean square of 2600 and a variance of
            // 100. Rounding can push the difference slightly below zero, so it is floored at 0.
            float overallQualityVariance = observedSeconds > 0d
                ? (float)Math.Max(
                    0d,
                    overallQualitySquaredTotal / divisor
                    - overallQualityAverage * overallQualityAverage)
                : 0f;
            // Valence is computed first because intensity uses its magnitude.
            float valence = CalculateValence(overallQualityAverage, divisor);
            float intensity = CalculateIntensity(overallQualityAverage, valence, divisor);
            CafeLogExperienceFactor dominantIssue;
            CafeLogExperienceFactor secondaryIssue;
            CafeLogExperienceFactor dominantStrength;
            CafeLogExperienceFactor secondaryStrength;
            CalculateFactors(
                divisor,
                out dominantIssue,
                out secondaryIssue,
                out dominantStrength,
                out secondaryStrength);

            return new CafeLogExperienceTimelineSnapshot(
                customerId,
                slotIndex,
                plannedDurationSeconds,
                (float)observedSeconds,
                samples.Count,
                isPartialSession,
                this.completed,
                hasSample ? startQuality : 0f,
                hasSample ? endQuality : 0f,
                overallQualityAverage,
                overallQualityVariance,
                hasSample ? minimumQuality : 0f,
                hasSample ? maximumQuality : 0f,
                observedSeconds > 0d ? (float)(pingTotal / divisor) : 0f,
                observedSeconds > 0d ? (float)(lineQualityTotal / divisor) : 0f,
                Ratio(slowSeconds),
                Ratio(fastSeconds),
                Ratio(badNetworkSeconds),
                Ratio(goodNetworkSeconds),
                Ratio(packetStormSeconds),
                Ratio(busySeconds),
                Ratio(quietSeconds),
                (float)packetStormSeconds,
                experiencedTimerFreeze,
                performanceBand,
                networkBand,
                dominantIssue,
                secondaryIssue,
                dominantStrength,
                secondaryStrength,
                valence,
                intensity,
                componentAverages,
                transitions,
                recoverySequence,
                degradationSequence);
        }

        /// <summary>
        /// Same as CreateSnapshot, including storing the completed flag.
        /// </summary>
        public CafeLogExperienceTimelineSnapshot CreateSummary(bool completed)
        {
            return CreateSnapshot(completed);
        }

        /// <summary>
        /// Saves the identity, the flags and the raw samples only. Totals, bands and transitions
        /// are not stored, because RestoreState rebuilds them by replay.
        /// </summary>
        public CafeLogExperienceTimelineState CaptureState()
        {
            var sampleStates = new CafeLogExperienceSampleState[samples.Count];
            for (int i = 0; i < sampleStates.Length; i++)
                sampleStates[i] = CafeLogExperienceSampleState.FromSample(samples[i]);

            return new CafeLogExperienceTimelineState
            {
                CustomerId = customerId,
                SlotIndex = slotIndex,
                PlannedDurationSeconds = plannedDurationSeconds,
                IsPartialSession = isPartialSession,
                IsCompleted = completed,
                Samples = sampleStates
            };
        }

        /// <summary>
        /// Ignored for a null state or for one belonging to another customer or slot. Planned
        /// duration and the partial flag keep their constructed values. Replaying through AddSample
        /// skips null entries and zero-length samples. completed is set after the replay because
        /// Clear resets it.
        /// </summary>
        public void RestoreState(CafeLogExperienceTimelineState state)
        {
            if (state == null
                || state.CustomerId != customerId
                || state.SlotIndex != slotIndex)
            {
                return;
            }

            Clear();
            if (state.Samples != null)
            {
                for (int i = 0; i < state.Samples.Length; i++)
                {
                    CafeLogExperienceSampleState sampleState = state.Samples[i];
                    if (sampleState != null)
                        AddSample(sampleState.ToSample());
                }
            }

            completed = state.IsCompleted;
        }

        /// <summary>
        /// Resets to the empty state without touching identity or planned duration. Bands return to
        /// Unknown, so the next sample seeds them again.
        /// </summary>
        public void Clear()
        {
            samples.Clear();
            transitions.Clear();
            recoverySequence.Clear();
            degradationSequence.Clear();
            Array.Clear(componentQualityTotals, 0, componentQualityTotals.Length);
            Array.Clear(componentDurationTotals, 0, componentDurationTotals.Length);
            observedSeconds = 0d;
            overallQualityTotal = 0d;
            overallQualitySquaredTotal = 0d;
            pingTotal = 0d;
            lineQualityTotal = 0d;
            activeCustomerTotal = 0d;
            occupancyTotal = 0d;
            slowSeconds = 0d;
            fastSeconds = 0d;
            badNetworkSeconds = 0d;
            goodNetworkSeconds = 0d;
            packetStormSeconds = 0d;
            busySeconds = 0d;
            quietSeconds = 0d;
            minimumQuality = float.MaxValue;
            maximumQuality = float.MinValue;
            startQuality = 0f;
            endQuality = 0f;
            experiencedTimerFreeze = false;
            hasSample = false;
            completed = false;
            performanceBand = CafeLogExperienceBand.Unknown;
            networkBand = CafeLogNetworkBand.Unknown;
            packetStormState = false;
        }

        /// <summary>
        /// Adds quality and duration only for components that count as gameplay components and are
        /// present in the sample, so a missing reading does not pull the average toward 0. Example:
        /// a component reported at 80 for 2 s and then absent for 3 s averages 80, not 32.
        /// </summary>
        private void AddComponentSamples(CafeLogExperienceSample sample, double duration)
        {
            for (int i = 0; i < componentTypes.Count; i++)
            {
                PcComponentType type = componentTypes[i];
                if (!PcComponentRules.IsGameplayComponentType(type)
                    || !sample.TryGetComponentQuality(type, out float quality))
                {
                    continue;
                }

                componentQualityTotals[i] += quality * duration;
                componentDurationTotals[i] += duration;
            }
        }

        /// <summary>
        /// Classifies the change as a recovery, a degradation or neither, adds it to the full list
        /// and, where one applies, to the matching sequence. A change from Neutral to Fast is
        /// neither.
        /// </summary>
        private void AddTransition(
            double runtimeSeconds,
            CafeLogExperienceTransitionKind kind,
            CafeLogExperienceBand previousPerformance,
            CafeLogExperienceBand currentPerformance,
            CafeLogNetworkBand previousNetwork,
            CafeLogNetworkBand currentNetwork,
            bool previousPacketStorm,
            bool currentPacketStorm,
            float severity)
        {
            bool recovery = IsRecovery(
                kind,
                previousPerformance,
                currentPerformance,
                previousNetwork,
                currentNetwork,
                previousPacketStorm,
                currentPacketStorm);
            bool degradation = IsDegradation(
                kind,
                previousPerformance,
                currentPerformance,
                previousNetwork,
                currentNetwork,
                previousPacketStorm,
                currentPacketStorm);
            var transition = new CafeLogExperienceTransition(
                runtimeSeconds,
                kind,
                previousPerformance,
                currentPerformance,
                previousNetwork,
                currentNetwork,
                previousPacketStorm,
                currentPacketStorm,
                recovery,
                degradation,
                severity);
            transitions.Add(transition);
            if (recovery)
                recoverySequence.Add(transition);
            if (degradation)
                degradationSequence.Add(transition);
        }

        /// <summary>
        /// Returns a value in -1..1, built from quality weighted 0.6, line quality weighted 0.28,
        /// storm time weighted -0.18, and a bias of plus or minus 0.12 toward whichever of
        /// recoveries or degradations happened more often. Quality and line quality are mapped so
        /// that 50 gives 0 and 100 gives 1. Example: average quality 75, average line quality 80,
        /// no storm and equal counts give 0.5*0.6 + 0.6*0.28 = 0.468.
        /// </summary>
        private float CalculateValence(float average, double divisor)
        {
            if (!hasSample)
                return 0f;

            float qualityScore = Clamp((average - 50f) / 50f, -1f, 1f);
            float lineScore = Clamp(((float)(lineQualityTotal / divisor) - 50f) / 50f, -1f, 1f);
            float stormRatio = Ratio(packetStormSeconds);
            float bias = recoverySequence.Count == degradationSequence.Count
                ? 0f
                : (recoverySequence.Count > degradationSequence.Count ? 0.12f : -0.12f);
            return Clamp(qualityScore * 0.6f + lineScore * 0.28f - stormRatio * 0.18f + bias, -1f, 1f);
        }

        /// <summary>
        /// Returns a value in 0..1, built from the valence magnitude weighted 0.55, the distance of
        /// quality (0.2) and line quality (0.15) from 50, and transitions per sample (0.1, capped
        /// at 1). Continuing the valence example with no transitions: 0.468*0.55 + 0.5*0.2 +
        /// 0.6*0.15 ≈ 0.447.
        /// </summary>
        private float CalculateIntensity(float average, float valence, double divisor)
        {
            if (!hasSample)
                return 0f;

            float qualityDistance = Clamp(Math.Abs(average - 50f) / 50f, 0f, 1f);
            float lineDistance = Clamp(
                Math.Abs((float)(lineQualityTotal / divisor) - 50f) / 50f,
                0f,
                1f);
            float transitionDensity = Clamp(transitions.Count / (float)Math.Max(1, samples.Count), 0f, 1f);
            return Clamp(Math.Abs(valence) * 0.55f + qualityDistance * 0.2f + lineDistance * 0.15f
                + transitionDensity * 0.1f, 0f, 1f);
        }

        /// <summary>
        /// Scores each factor as an issue and as a strength, then keeps the top two of each. Array
        /// position matters, because SelectTopTwo keeps the earlier factor on a tie. Session scores
        /// are fixed: 0.25 as an issue for a partial session, and 1 as a strength once completed. A
        /// completed session therefore lists Session among its strengths unless two earlier factors
        /// also reach 1. PacketStorm can never be a strength.
        /// </summary>
        private void CalculateFactors(
            double divisor,
            out CafeLogExperienceFactor dominantIssue,
            out CafeLogExperienceFactor secondaryIssue,
            out CafeLogExperienceFactor dominantStrength,
            out CafeLogExperienceFactor secondaryStrength)
        {
            var factors = new CafeLogExperienceFactor[]
            {
                CafeLogExperienceFactor.OverallPerformance,
                CafeLogExperienceFactor.Network,
                CafeLogExperienceFactor.Component,
                CafeLogExperienceFactor.PacketStorm,
                CafeLogExperienceFactor.Crowd,
                CafeLogExperienceFactor.Session
            };
            var issueScores = new float[factors.Length];
            var strengthScores = new float[factors.Length];

            issueScores[0] = Ratio(slowSeconds);
            strengthScores[0] = Ratio(fastSeconds);
            issueScores[1] = Ratio(badNetworkSeconds);
            strengthScores[1] = Ratio(goodNetworkSeconds);
            issueScores[2] = ComponentIssueScore(divisor);
            strengthScores[2] = ComponentStrengthScore(divisor);
            issueScores[3] = Ratio(packetStormSeconds);
            strengthScores[3] = 0f;
            issueScores[4] = Ratio(busySeconds);
            strengthScores[4] = Ratio(quietSeconds);
            issueScores[5] = isPartialSession ? 0.25f : 0f;
            strengthScores[5] = completed ? 1f : 0f;

            SelectTopTwo(factors, issueScores, out dominantIssue, out secondaryIssue);
            SelectTopTwo(factors, strengthScores, out dominantStrength, out secondaryStrength);
        }

        /// <summary>
        /// Scores the worst gameplay component, scaled so an average of 50 or more gives 0 and an
        /// average of 0 gives 1. Example: an average of 20 gives 0.6.
        /// </summary>
        private float ComponentIssueScore(double divisor)
        {
            float worst = 0f;
            for (int i = 0; i < componentTypes.Count; i++)
            {
                if (componentDurationTotals[i] <= 0d || !PcComponentRules.IsGameplayComponentType(componentTypes[i]))
                    continue;

                float average = (float)(componentQualityTotals[i] / componentDurationTotals[i]);
                worst = Math.Max(worst, Clamp((50f - average) / 50f, 0f, 1f));
            }

            return worst;
        }

        /// <summary>
        /// Mirror of ComponentIssueScore for the best component. Example: an average of 80 gives
        /// 0.6, and an average of 50 or less gives 0.
        /// </summary>
        private float ComponentStrengthScore(double divisor)
        {
            float best = 0f;
            for (int i = 0; i < componentTypes.Count; i++)
            {
                if (componentDurationTotals[i] <= 0d || !PcComponentRules.IsGameplayComponentType(componentTypes[i]))
                    continue;

                float average = (float)(componentQualityTotals[i] / componentDurationTotals[i]);
                best = Math.Max(best, Clamp((average - 50f) / 50f, 0f, 1f));
            }

            return best;
        }

        /// <summary>
        /// A single pass with strict comparisons that starts from 0, so a zero score is never
        /// chosen and leaves None, and a tie keeps the earlier factor. Example: scores 0.3, 0.5, 0,
        /// 0.5, 0, 0.25 give Network first, after it overtakes OverallPerformance. PacketStorm
        /// comes second, because its 0.5 beats the demoted 0.3 but does not beat Network's 0.5.
        /// </summary>
        private static void SelectTopTwo(
            CafeLogExperienceFactor[] factors,
            float[] scores,
            out CafeLogExperienceFactor top,
            out CafeLogExperienceFactor second)
        {
            top = CafeLogExperienceFactor.None;
            second = CafeLogExperienceFactor.None;
            float topScore = 0f;
            float secondScore = 0f;
            for (int i = 0; i < factors.Length; i++)
            {
                float score = scores[i];
                if (score > topScore)
                {
                    second = top;
                    secondScore = topScore;
                    top = factors[i];
                    topScore = score;
                }
                else if (score > secondScore)
                {
                    second = factors[i];
                    secondScore = score;
                }
            }
        }

        /// <summary>
        /// Bands with hysteresis. From Slow, quality must reach 40 to leave the band; from Fast, it
        /// must fall to 59 or below. Any other previous band uses the plain cut-offs: 34 or below
        /// is Slow and 65 or above is Fast. Example: 38 keeps a Slow band Slow but reads as Neutral
        /// from Neutral, and 62 keeps Fast but leaves Neutral unchanged. Leaving Slow can jump
        /// straight to Fast at 65 or above.
        /// </summary>
        private static CafeLogExperienceBand DeterminePerformanceBand(
            float quality,
            CafeLogExperienceBand previous)
        {
            switch (previous)
            {
                case CafeLogExperienceBand.Slow:
                    if (quality < 40f)
                        return CafeLogExperienceBand.Slow;
                    return quality >= 65f ? CafeLogExperienceBand.Fast : CafeLogExperienceBand.Neutral;
                case CafeLogExperienceBand.Fast:
                    if (quality > 59f)
                        return CafeLogExperienceBand.Fast;
                    return quality <= 34f ? CafeLogExperienceBand.Slow : CafeLogExperienceBand.Neutral;
                default:
                    if (quality <= 34f)
                        return CafeLogExperienceBand.Slow;
                    return quality >= 65f ? CafeLogExperienceBand.Fast : CafeLogExperienceBand.Neutral;
            }
        }

        /// <summary>
        /// The bad and good tests cannot both hold, since good needs line quality of at least 70
        /// and ping of at most 90. Every branch therefore picks the same band for a given sample,
        /// and the band follows the current sample alone.
        /// </summary>
        private static CafeLogNetworkBand DetermineNetworkBand(
            int pingMs,
            int lineQuality,
            CafeLogNetworkBand previous)
        {
            bool bad = IsBadNetwork(pingMs, lineQuality);
            bool good = IsGoodNetwork(pingMs, lineQuality);
            switch (previous)
            {
                case CafeLogNetworkBand.Bad:
                    if (bad) return CafeLogNetworkBand.Bad;
                    return good ? CafeLogNetworkBand.Good : CafeLogNetworkBand.Normal;
                case CafeLogNetworkBand.Good:
                    if (good) return CafeLogNetworkBand.Good;
                    return bad ? CafeLogNetworkBand.Bad : CafeLogNetworkBand.Normal;
                default:
                    if (bad) return CafeLogNetworkBand.Bad;
                    return good ? CafeLogNetworkBand.Good : CafeLogNetworkBand.Normal;
            }
        }

        /// <summary>
        /// Per-sample thresholds. Quality strictly between 34 and 65 counts as neither slow nor
        /// fast. A network reading that is not bad (ping at most 150 and line quality at least 60)
        /// and also not good counts as neither.
        /// </summary>
        private static bool IsSlow(float quality) => quality <= 34f;
        private static bool IsFast(float quality) => quality >= 65f;
        private static bool IsBadNetwork(int pingMs, int lineQuality) =>
            pingMs >= 151 || lineQuality <= 59;
        private static bool IsGoodNetwork(int pingMs, int lineQuality) =>
            pingMs <= 90 && lineQuality >= 70;

        /// <summary>
        /// A recovery is leaving Slow, leaving Bad, or a storm ending; IsDegradation below is the
        /// mirror case. Kind selects the dimension judged, so a network change in the same sample
        /// is not counted as a performance recovery.
        /// </summary>
        private static bool IsRecovery(
            CafeLogExperienceTransitionKind kind,
            CafeLogExperienceBand previousPerformance,
            CafeLogExperienceBand currentPerformance,
            CafeLogNetworkBand previousNetwork,
            CafeLogNetworkBand currentNetwork,
            bool previousPacketStorm,
            bool currentPacketStorm)
        {
            switch (kind)
            {
                case CafeLogExperienceTransitionKind.Performance:
                    return previousPerformance == CafeLogExperienceBand.Slow
                        && currentPerformance != CafeLogExperienceBand.Slow;
                case CafeLogExperienceTransitionKind.Network:
                    return previousNetwork == CafeLogNetworkBand.Bad
                        && currentNetwork != CafeLogNetworkBand.Bad;
                case CafeLogExperienceTransitionKind.PacketStorm:
                    return previousPacketStorm && !currentPacketStorm;
                default:
                    return false;
            }
        }

        private static bool IsDegradation(
            CafeLogExperienceTransitionKind kind,
            CafeLogExperienceBand previousPerformance,
            CafeLogExperienceBand currentPerformance,
            CafeLogNetworkBand previousNetwork,
            CafeLogNetworkBand currentNetwork,
            bool previousPacketStorm,
            bool currentPacketStorm)
        {
            switch (kind)
            {
                case CafeLogExperienceTransitionKind.Performance:
                    return previousPerformance != CafeLogExperienceBand.Slow
                        && currentPerformance == CafeLogExperienceBand.Slow;
                case CafeLogExperienceTransitionKind.Network:
                    return previousNetwork != CafeLogNetworkBand.Bad
                        && currentNetwork == CafeLogNetworkBand.Bad;
                case CafeLogExperienceTransitionKind.PacketStorm:
                    return !previousPacketStorm && currentPacketStorm;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns 1 for any change into or out of Slow, and 0.5 for changes among the other bands,
        /// such as Neutral to Fast.
        /// </summary>
        private static float SeverityForPerformanceTransition(
            CafeLogExperienceBand previous,
            CafeLogExperienceBand current)
        {
            if (previous == CafeLogExperienceBand.Slow || current == CafeLogExperienceBand.Slow)
                return 1f;
            return 0.5f;
        }

        /// <summary>
        /// Returns 1 for any change into or out of Bad, and 0.5 for a change between Normal and
        /// Good.
        /// </summary>
        private static float SeverityForNetworkTransition(
            CafeLogNetworkBand previous,
            CafeLogNetworkBand current)
        {
            if (previous == CafeLogNetworkBand.Bad || current == CafeLogNetworkBand.Bad)
                return 1f;
            return 0.5f;
        }

        /// <summary>
        /// Fraction of observed time, clamped to 0..1, and 0 before any time is observed. Example:
        /// 3 slow seconds over 12 observed seconds gives 0.25.
        /// </summary>
        private float Ratio(double seconds)
        {
            if (observedSeconds <= 0d)
                return 0f;
            return Clamp((float)(seconds / observedSeconds), 0f, 1f);
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            if (value < minimum)
                return minimum;
            return value > maximum ? maximum : value;
        }
    }
}
