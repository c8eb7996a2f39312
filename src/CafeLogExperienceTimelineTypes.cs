/*
 * Value types that carry timeline data: per-component quality readings, single samples, band
 * transitions, the computed snapshot, and serializable state objects for saving samples.
 * Constructors clamp incoming numbers into their valid ranges. Samples and snapshots copy the
 * collections they receive, so a caller changing its list afterwards does not alter them.
 * CafeLogExperienceSampleState converts to and from a sample, and CafeLogExperienceTimelineState
 * bundles those states with the timeline's identity for CaptureState and RestoreState.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// A negative quality is stored as 0; there is no upper bound.
    /// </summary>
    [Serializable]
    public readonly struct CafeLogComponentQuality
    {
        public CafeLogComponentQuality(PcComponentType componentType, float quality)
        {
            ComponentType = componentType;
            Quality = ClampNonNegative(quality);
        }

        public PcComponentType ComponentType { get; }
        public float Quality { get; }

        private static float ClampNonNegative(float value)
        {
            return value < 0f ? 0f : value;
        }
    }

    /// <summary>
    /// An immutable reading over one interval. All numeric inputs are floored at 0, and line
    /// quality is held to 0..100. Component readings for non-gameplay types are dropped at
    /// construction.
    /// </summary>
    public sealed class CafeLogExperienceSample
    {
        private readonly CafeLogComponentQuality[] componentQualities;

        public CafeLogExperienceSample(
            double runtimeSeconds,
            float sampleSeconds,
            float overallQuality,
            int pingMs,
            int lineQuality,
            int activeCustomerCount,
            int activePcCount,
            bool packetStormActive,
            bool timerFrozen,
            IReadOnlyList<CafeLogComponentQuality> componentQualities)
        {
            RuntimeSeconds = Math.Max(0d, runtimeSeconds);
            SampleSeconds = Math.Max(0f, sampleSeconds);
            OverallQuality = Math.Max(0f, overallQuality);
            PingMs = Math.Max(0, pingMs);
            LineQuality = Clamp(lineQuality, 0, 100);
            ActiveCustomerCount = Math.Max(0, activeCustomerCount);
            ActivePcCount = Math.Max(0, activePcCount);
            PacketStormActive = packetStormActive;
            TimerFrozen = timerFrozen;
            this.componentQualities = CopyComponentQualities(componentQualities);
        }

        /// <summary>
        /// The cast selects the IReadOnlyList constructor. Without it, the chained call would bind
        /// to this same params overload, because the identity conversion of the array wins overload
        /// resolution.
        /// </summary>
        public CafeLogExperienceSample(
            double runtimeSeconds,
            float sampleSeconds,
            float overallQuality,
            int pingMs,
            int lineQuality,
            int activeCustomerCount,
            int activePcCount,
            bool packetStormActive,
            bool timerFrozen,
            params CafeLogComponentQuality[] componentQualities)
            : this(runtimeSeconds, sampleSeconds, overallQuality, pingMs, lineQuality,
                activeCustomerCount, activePcCount, packetStormActive, timerFrozen,
                (IReadOnlyList<CafeLogComponentQuality>)componentQualities)
        {
        }

        public double RuntimeSeconds { get; }
        public float SampleSeconds { get; }
        public float OverallQuality { get; }
        public int PingMs { get; }
        public int LineQuality { get; }
        public int ActiveCustomerCount { get; }
        public int ActivePcCount { get; }
        public bool PacketStormActive { get; }
        public bool TimerFrozen { get; }
        public IReadOnlyList<CafeLogComponentQuality> ComponentQualities => componentQualities;

        /// <summary>
        /// A linear search that returns the first match, so a duplicate type later in the list is
        /// never read. It returns false with 0 for a type that is not present, including
        /// non-gameplay types filtered out at construction.
        /// </summary>
        public bool TryGetComponentQuality(PcComponentType componentType, out float quality)
        {
            for (int i = 0; i < componentQualities.Length; i++)
            {
                if (componentQualities[i].ComponentType == componentType)
                {
                    quality = componentQualities[i].Quality;
                    return true;
                }
            }

            quality = 0f;
            return false;
        }

        /// <summary>
        /// Returns 0 for a missing component, the same value as a reported reading of 0.
        /// </summary>
        public float GetComponentQuality(PcComponentType componentType)
        {
            return TryGetComponentQuality(componentType, out float quality) ? quality : 0f;
        }

        /// <summary>
        /// Returns a new array holding only gameplay component types, in their original order, or
        /// the shared empty array when the input is null or empty.
        /// </summary>
        private static CafeLogComponentQuality[] CopyComponentQualities(
            IReadOnlyList<CafeLogComponentQuality> values)
        {
            if (values == null || values.Count == 0)
            {
                return Array.Empty<CafeLogComponentQuality>();
            }

            List<CafeLogComponentQuality> filtered = new List<CafeLogComponentQuality>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                CafeLogComponentQuality value = values[i];
                if (PcComponentRules.IsGameplayComponentType(value.ComponentType))
                {
                    filtered.Add(value);
                }
            }

            return filtered.ToArray();
        }

        private static int Clamp(int value, int minimum, int maximum)
        {
            return value < minimum ? minimum : value > maximum ? maximum : value;
        }
    }

    /// <summary>
    /// A record of one change between consecutive samples. It carries the before and after values
    /// for all three dimensions, whatever its Kind, and its severity is clamped to 0..1.
    /// </summary>
    public readonly struct CafeLogExperienceTransition
    {
        public CafeLogExperienceTransition(
            double runtimeSeconds,
            CafeLogExperienceTransitionKind kind,
            CafeLogExperienceBand previousPerformance,
            CafeLogExperienceBand currentPerformance,
            CafeLogNetworkBand previousNetwork,
            CafeLogNetworkBand currentNetwork,
            bool previousPacketStorm,
            bool currentPacketStorm,
            bool isRecovery,
            bool isDegradation,
            float severity)
        {
            RuntimeSeconds = Math.Max(0d, runtimeSeconds);
            Kind = kind;
            PreviousPerformance = previousPerformance;
            CurrentPerformance = currentPerformance;
            PreviousNetwork = previousNetwork;
            CurrentNetwork = currentNetwork;
            PreviousPacketStorm = previousPacketStorm;
            CurrentPacketStorm = currentPacketStorm;
            IsRecovery = isRecovery;
            IsDegradation = isDegradation;
            Severity = severity < 0f ? 0f : severity > 1f ? 1f : severity;
        }

        public double RuntimeSeconds { get; }
        public CafeLogExperienceTransitionKind Kind { get; }
        public CafeLogExperienceBand PreviousPerformance { get; }
        public CafeLogExperienceBand CurrentPerformance { get; }
        public CafeLogNetworkBand PreviousNetwork { get; }
        public CafeLogNetworkBand CurrentNetwork { get; }
        public bool PreviousPacketStorm { get; }
        public bool CurrentPacketStorm { get; }
        public bool IsRecovery { get; }
        public bool IsDegradation { get; }
        public float Severity { get; }
    }

    /// <summary>
    /// Immutable summary of a timeline. The constructor clamps every value again, so a snapshot
    /// stays in range even when built directly: ratios and intensity to 0..1, valence to -1..1,
    /// line quality to 0..100, and the other numbers floored at 0.
    /// </summary>
    public sealed class CafeLogExperienceTimelineSnapshot
    {
        private readonly float[] averageComponentQualities;
        private readonly CafeLogExperienceTransition[] transitions;

        public CafeLogExperienceTimelineSnapshot(
            int customerId,
            int slotIndex,
            float plannedDurationSeconds,
            float observedSeconds,
            int sampleCount,
            bool isPartialSession,
            bool isCompleted,
            float startOverallQuality,
            float endOverallQuality,
            float averageOverallQuality,
            float overallQualityVariance,
            float overallQualityMinimum,
            float overallQualityMaximum,
            float averagePingMs,
            float averageLineQuality,
            float slowPcRatio,
            float fastPcRatio,
            float badNetworkRatio,
            float goodNetworkRatio,
            float packetStormRatio,
            float busyCafeRatio,
            float quietCafeRatio,
            float packetStormSeconds,
            bool experiencedTimerFreeze,
            CafeLogExperienceBand currentPerformanceBand,
            CafeLogNetworkBand currentNetworkBand,
            CafeLogExperienceFactor dominantIssue,
            CafeLogExperienceFactor secondaryIssue,
            CafeLogExperienceFactor dominantStrength,
            CafeLogExperienceFactor secondaryStrength,
            float valence,
            float intensity,
            IReadOnlyList<float> averageComponentQualities,
            IReadOnlyList<CafeLogExperienceTransition> transitions,
            IReadOnlyList<CafeLogExperienceTransition> recoverySequence,
            IReadOnlyList<CafeLogExperienceTransition> degradationSequence)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            PlannedDurationSeconds = Math.Max(0f, plannedDurationSeconds);
            ObservedSeconds = Math.Max(0f, observedSeconds);
            SampleCount = Math.Max(0, sampleCount);
            IsPartialSession = isPartialSession;
            IsCompleted = isCompleted;
            StartOverallQuality = Math.Max(0f, startOverallQuality);
            EndOverallQuality = Math.Max(0f, endOverallQuality);
            AverageOverallQuality = Math.Max(0f, averageOverallQuality);
            OverallQualityVariance = Math.Max(0f, overallQualityVariance);
            OverallQualityMinimum = Math.Max(0f, overallQualityMinimum);
            OverallQualityMaximum = Math.Max(0f, overallQualityMaximum);
            AveragePingMs = Math.Max(0f, averagePingMs);
            AverageLineQuality = Clamp(averageLineQuality, 0f, 100f);
            SlowPcRatio = Clamp01(slowPcRatio);
            FastPcRatio = Clamp01(fastPcRatio);
            BadNetworkRatio = Clamp01(badNetworkRatio);
            GoodNetworkRatio = Clamp01(goodNetworkRatio);
            PacketStormRatio = Clamp01(packetStormRatio);
            BusyCafeRatio = Clamp01(busyCafeRatio);
            QuietCafeRatio = Clamp01(quietCafeRatio);
            PacketStormSeconds = Math.Max(0f, packetStormSeconds);
            ExperiencedTimerFreeze = experiencedTimerFreeze;
            CurrentPerformanceBand = currentPerformanceBand;
            CurrentNetworkBand = currentNetworkBand;
            DominantIssue = dominantIssue;
            SecondaryIssue = secondaryIssue;
            DominantStrength = dominantStrength;
            SecondaryStrength = secondaryStrength;
            Valence = Clamp(valence, -1f, 1f);
            Intensity = Clamp01(intensity);
            // Copies the lists, so later AddSample calls that keep appending to the timeline's
            // lists do not change this snapshot.
            this.averageComponentQualities = Copy(averageComponentQualities);
            this.transitions = Copy(transitions);
            RecoverySequence = Copy(recoverySequence);
            DegradationSequence = Copy(degradationSequence);
        }

        public int CustomerId { get; }
        public int SlotIndex { get; }
        public float PlannedDurationSeconds { get; }
        public float ObservedSeconds { get; }
        public int SampleCount { get; }
        public bool IsPartialSession { get; }
        public bool IsCompleted { get; }
        public float StartOverallQuality { get; }
        public float EndOverallQuality { get; }
        public float AverageOverallQuality { get; }
        public float OverallQualityVariance { get; }
        public float OverallQualityMinimum { get; }
        public float OverallQualityMaximum { get; }
        public float AveragePingMs { get; }
        public float AverageLineQuality { get; }
        public float SlowPcRatio { get; }
        public float FastPcRatio { get; }
        public float BadNetworkRatio { get; }
        public float GoodNetworkRatio { get; }
        public float PacketStormRatio { get; }
        public float BusyCafeRatio { get; }
        public float QuietCafeRatio { get; }
        public float PacketStormSeconds { get; }
        public bool ExperiencedTimerFreeze { get; }
        public CafeLogExperienceBand CurrentPerformanceBand { get; }
        public CafeLogNetworkBand CurrentNetworkBand { get; }
        public CafeLogExperienceFactor DominantIssue { get; }
        public CafeLogExperienceFactor SecondaryIssue { get; }
        public CafeLogExperienceFactor DominantStrength { get; }
        public CafeLogExperienceFactor SecondaryStrength { get; }
        public float Valence { get; }
        public float Intensity { get; }
        public IReadOnlyList<float> AverageComponentQualities => averageComponentQualities;
        public IReadOnlyList<CafeLogExperienceTransition> Transitions => transitions;
        public IReadOnlyList<CafeLogExperienceTransition> RecoverySequence { get; }
        public IReadOnlyList<CafeLogExperienceTransition> DegradationSequence { get; }

        /// <summary>
        /// Finds the index of the type in RequiredComponentTypes, the order the timeline used to
        /// build the averages. Returns 0 for a type not in that list, or for an index beyond the
        /// stored array, as happens when an empty list was passed.
        /// </summary>
        public float GetAverageComponentQuality(PcComponentType componentType)
        {
            IReadOnlyList<PcComponentType> types = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < types.Count; i++)
            {
                if (types[i] == componentType && i < averageComponentQualities.Length)
                {
                    return averageComponentQualities[i];
                }
            }

            return 0f;
        }

        /// <summary>
        /// A null or empty input maps to the shared empty array.
        /// </summary>
        private static float[] Copy(IReadOnlyList<float> values)
        {
            if (values == null || values.Count == 0)
            {
                return Array.Empty<float>();
            }

            float[] copy = new float[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                copy[i] = values[i];
            }

            return copy;
        }

        private static CafeLogExperienceTransition[] Copy(IReadOnlyList<CafeLogExperienceTransition> values)
        {
            if (values == null || values.Count == 0)
            {
                return Array.Empty<CafeLogExperienceTransition>();
            }

            CafeLogExperienceTransition[] copy = new CafeLogExperienceTransition[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                copy[i] = values[i];
            }

            return copy;
        }

        private static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            return value < minimum ? minimum : value > maximum ? maximum : value;
        }
    }

    /// <summary>
    /// Mutable, serializable copy of a sample's fields, used when saving a timeline. No values are
    /// checked here; ToSample goes through the sample constructor, which clamps the values and
    /// filters the component readings.
    /// </summary>
    [Serializable]
    public sealed class CafeLogExperienceSampleState
    {
        public double RuntimeSeconds { get; set; }
        public float SampleSeconds { get; set; }
        public float OverallQuality { get; set; }
        public int PingMs { get; set; }
        public int LineQuality { get; set; }
        public int ActiveCustomerCount { get; set; }
        public int ActivePcCount { get; set; }
        public bool PacketStormActive { get; set; }
        public bool TimerFrozen { get; set; }
        public CafeLogComponentQuality[] ComponentQualities { get; set; }

        /// <summary>
        /// A null ComponentQualities array yields a sample with no component readings.
        /// </summary>
        public CafeLogExperienceSample ToSample()
        {
            return new CafeLogExperienceSample(
                RuntimeSeconds,
                SampleSeconds,
                OverallQuality,
                PingMs,
                LineQuality,
                ActiveCustomerCount,
                ActivePcCount,
                PacketStormActive,
                TimerFrozen,
                ComponentQualities);
        }

        /// <summary>
        /// Returns null for a null sample, and RestoreState skips null entries when replaying. The
        /// component array is copied, so the state does not share the sample's storage.
        /// </summary>
        public static CafeLogExperienceSampleState FromSample(CafeLogExperienceSample sample)
        {
            if (sample == null)
            {
                return null;
            }

            CafeLogComponentQuality[] components =
                new CafeLogComponentQuality[sample.ComponentQualities.Count];
            for (int i = 0; i < components.Length; i++)
            {
                components[i] = sample.ComponentQualities[i];
            }

            return new CafeLogExperienceSampleState
            {
                RuntimeSeconds = sample.RuntimeSeconds,
                SampleSeconds = sample.SampleSeconds,
                OverallQuality = sample.OverallQuality,
                PingMs = sample.PingMs,
                LineQuality = sample.LineQuality,
                ActiveCustomerCount = sample.ActiveCustomerCount,
                ActivePcCount = sample.ActivePcCount,
                PacketStormActive = sample.PacketStormActive,
                TimerFrozen = sample.TimerFrozen,
                ComponentQualities = components
            };
        }
    }

    /// <summary>
    /// Saved form of a timeline: the identity fields that RestoreState checks against the target
    /// timeline, the flags, and the raw samples to replay. Samples may be null, which restores an
    /// empty timeline.
    /// </summary>
    [Serializable]
    public sealed class CafeLogExperienceTimelineState
    {
        public int CustomerId { get; set; }
        public int SlotIndex { get; set; }
        public float PlannedDurationSeconds { get; set; }
        public bool IsPartialSession { get; set; }
        public bool IsCompleted { get; set; }
        public CafeLogExperienceSampleState[] Samples { get; set; }
    }
}
