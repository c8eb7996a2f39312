/*
 * Computes chance-based PC traits. Each trait takes a base rate from the tiers of the component
 * types that feed it, read from BalanceConfig or from built-in per-tier tables. Research modifiers
 * decide whether the trait is unlocked, scale that rate and supply its magnitude. GetSnapshot
 * packages these numbers, Roll compares one random draw against the effective rate, and
 * PublishTriggered reports a hit on the event dispatcher. The research service, balance config and
 * seed are set after construction through setters; until research is set, every trait reads as
 * locked and no roll succeeds.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Default random source for trait rolls, wrapping System.Random.
    /// </summary>
    public sealed class SystemComponentTraitRandomSource : IComponentTraitRandomSource
    {
        private readonly System.Random random;

        /// <summary>
        /// Seeds from the tick count combined with a fixed constant, so two sources created in the
        /// same tick get the same sequence. Use the seeded overload for reproducible rolls.
        /// </summary>
        public SystemComponentTraitRandomSource()
            : this(Environment.TickCount ^ unchecked((int)0x4F1BBCDC))
        {
        }

        public SystemComponentTraitRandomSource(int seed)
        {
            random = new System.Random(seed);
        }

        /// <summary>
        /// Returns a value in [0, 1); Roll counts a draw below the effective rate as a success.
        /// </summary>
        public float Next01()
        {
            return (float)random.NextDouble();
        }
    }

    public readonly struct PcTraitSnapshot
    {
        public PcTraitType TraitType { get; }
        public bool IsUnlocked { get; }
        public float BaseRate { get; }
        public float EffectiveRate { get; }
        public float Magnitude { get; }

        /// <summary>
        /// Both rates are clamped to [0, 1] and a negative magnitude becomes 0, so consumers can
        /// use the values directly as probabilities.
        /// </summary>
        public PcTraitSnapshot(PcTraitType traitType, bool isUnlocked,
            float baseRate, float effectiveRate, float magnitude)
        {
            TraitType = traitType;
            IsUnlocked = isUnlocked;
            BaseRate = Clamp01(baseRate);
            EffectiveRate = Clamp01(effectiveRate);
            Magnitude = magnitude < 0f ? 0f : magnitude;
        }

        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }

    /// <summary>
    /// Event payload built by PublishTriggered, carrying the slot, trait, amount, multiplier and
    /// click source of one trigger.
    /// </summary>
    public readonly struct ComponentTraitTriggered
    {
        public int SlotIndex { get; }
        public PcTraitType TraitType { get; }
        public BigDouble Amount { get; }
        public float Multiplier { get; }
        public ManualClickSource ClickSource { get; }

        public ComponentTraitTriggered(int slotIndex, PcTraitType traitType,
            BigDouble amount, float multiplier,
            ManualClickSource clickSource = ManualClickSource.Direct)
        {
            SlotIndex = slotIndex;
            TraitType = traitType;
            Amount = amount;
            Multiplier = multiplier;
            ClickSource = clickSource;
        }
    }

    /// <summary>
    /// Rolls PC component traits unlocked by research and publishes trigger events.
    /// </summary>
    public sealed class ComponentTraitService
    {
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Not readonly, because SetRandomSeed swaps it and replaces any source injected through
        /// the constructor.
        /// </summary>
        private IComponentTraitRandomSource random;
        private ResearchService research;
        private BalanceConfig balanceConfig;

        /// <summary>
        /// Per-tier fallback rates with eleven entries each, indexed by tier 0 to 10.
        /// GetFallbackRate clamps tiers into that range before indexing.
        /// </summary>
        private static readonly float[] FrameBurstFallbackRates =
            { 0.010f, 0.015f, 0.025f, 0.035f, 0.045f, 0.060f, 0.067f, 0.074f, 0.082f, 0.089f, 0.096f };
        private static readonly float[] StabilityFallbackRates =
            { 0.020f, 0.030f, 0.045f, 0.060f, 0.080f, 0.100f, 0.112f, 0.124f, 0.136f, 0.148f, 0.160f };
        private static readonly float[] BootBonusFallbackRates =
            { 0.050f, 0.075f, 0.110f, 0.150f, 0.200f, 0.250f, 0.280f, 0.310f, 0.340f, 0.370f, 0.400f };
        private static readonly float[] ImmersionFallbackRates =
            { 0.040f, 0.060f, 0.090f, 0.120f, 0.160f, 0.200f, 0.224f, 0.248f, 0.272f, 0.296f, 0.320f };
        private static readonly float[] ControlsFallbackRates =
            { 0.050f, 0.075f, 0.110f, 0.150f, 0.200f, 0.250f, 0.280f, 0.310f, 0.340f, 0.370f, 0.400f };

        public ComponentTraitService(RuntimeEventDispatcher events,
            IComponentTraitRandomSource random = null)
        {
            this.events = events;
            // The dispatcher is not null-checked here, which is why PublishTriggered uses a
            // null-conditional call.
            this.random = random ?? new SystemComponentTraitRandomSource();
        }

        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        public void SetBalanceConfig(BalanceConfig config)
        {
            balanceConfig = config;
        }

        public void SetRandomSeed(int seed)
        {
            random = new SystemComponentTraitRandomSource(seed);
        }

        /// <summary>
        /// Fast gate: true when research has unlocked any PC trait.
        /// </summary>
        public bool HasAnyUnlockedTrait
        {
            get
            {
                ResearchModifiers m = research != null ? research.Modifiers : null;
                if (m == null)
                    return false;

                // Checks trait values 0 through 4 in turn and stops at the first unlocked one.
                for (int i = 0; i <= 4; i++)
                    if (m.IsPcTraitUnlocked((PcTraitType)i))
                        return true;

                return false;
            }
        }

        /// <summary>
        /// The base rate is computed even for a locked trait so the snapshot can show it, but the
        /// effective rate and magnitude are zero while the trait is locked. Example: a base rate of
        /// 0.085 with a 1.5 multiplier gives 0.1275; a base rate of 0.8 with 1.5 gives 1.2, which
        /// is clamped to 1.
        /// </summary>
        public PcTraitSnapshot GetSnapshot(PcRuntime pc, PcTraitType traitType)
        {
            ResearchModifiers m = research != null ? research.Modifiers : null;
            bool unlocked = m != null && m.IsPcTraitUnlocked(traitType);
            float baseRate = GetBaseRate(pc, traitType);
            float multiplier = m != null ? m.GetPcTraitRateMultiplier(traitType) : 1f;
            float eff = unlocked ? Clamp01(baseRate * multiplier) : 0f;
            float magnitude = unlocked && m != null
                ? m.GetPcTraitMagnitude(traitType) : 0f;
            return new PcTraitSnapshot(traitType, unlocked, baseRate, eff, magnitude);
        }

        public IReadOnlyList<PcTraitSnapshot> GetUnlockedSnapshots(PcRuntime pc)
        {
            List<PcTraitSnapshot> list = new List<PcTraitSnapshot>();
            // Snapshots come out in trait value order, with locked traits left out.
            for (int i = 0; i <= 4; i++)
            {
                PcTraitSnapshot s = GetSnapshot(pc, (PcTraitType)i);
                if (s.IsUnlocked)
                    list.Add(s);
            }
            return list;
        }

        public bool Roll(PcRuntime pc, PcTraitType traitType, out PcTraitSnapshot snapshot)
        {
            snapshot = GetSnapshot(pc, traitType);
            // The checks short-circuit before drawing, so a locked trait or a zero rate consumes
            // no random number and leaves a seeded sequence unchanged. With an effective rate of
            // 0.2, draws below 0.2 succeed.
            return snapshot.IsUnlocked
                && snapshot.EffectiveRate > 0f
                && random.Next01() < snapshot.EffectiveRate;
        }

        /// <summary>
        /// Same as the PC overload, but uses a caller-supplied base rate instead of summing one
        /// from components.
        /// </summary>
        public bool Roll(PcTraitType traitType, float baseRate, out PcTraitSnapshot snapshot)
        {
            snapshot = GetSnapshot(traitType, baseRate);
            return snapshot.IsUnlocked
                && snapshot.EffectiveRate > 0f
                && random.Next01() < snapshot.EffectiveRate;
        }

        /// <summary>
        /// Applies the same research logic as the PC overload to a precomputed base rate. The
        /// component-list and single-component overloads route through this one.
        /// </summary>
        public PcTraitSnapshot GetSnapshot(PcTraitType traitType, float baseRate)
        {
            ResearchModifiers m = research != null ? research.Modifiers : null;
            bool unlocked = m != null && m.IsPcTraitUnlocked(traitType);
            float multiplier = m != null ? m.GetPcTraitRateMultiplier(traitType) : 1f;
            float eff = unlocked ? Clamp01(baseRate * multiplier) : 0f;
            float magnitude = unlocked && m != null
                ? m.GetPcTraitMagnitude(traitType) : 0f;
            return new PcTraitSnapshot(traitType, unlocked, baseRate, eff, magnitude);
        }

        public void PublishTriggered(int slotIndex, PcTraitType traitType,
            BigDouble amount, float multiplier,
            ManualClickSource clickSource = ManualClickSource.Direct)
        {
            events?.Publish(new ComponentTraitTriggered(
                slotIndex, traitType, amount, multiplier, clickSource));
        }

        // BalanceConfig per-tier curves take precedence; the fallback arrays
        // are used only when no config is set.
        public float GetBaseRate(PcRuntime pc, PcTraitType traitType)
        {
            if (pc == null)
                return 0f;
            return GetBaseRate(pc.Components, traitType);
        }

        /// <summary>
        /// Adds one tier rate per contributing component and clamps the total to 1. Example without
        /// a config: a tier 2 Processor (0.025) plus a tier 5 DisplayAdapter (0.060) gives a
        /// FrameBurst base rate of 0.085. Null entries and components of other types add nothing.
        /// </summary>
        public float GetBaseRate(IReadOnlyList<PcComponentDefinition> components,
                                 PcTraitType traitType)
        {
            if (components == null)
                return 0f;
            float sum = 0f;
            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition d = components[i];
                if (d == null || !ContributesToTrait(d.ComponentType, traitType))
                    continue;
                sum += balanceConfig != null
                    ? balanceConfig.GetComponentTraitBaseRate(traitType, d.Tier)
                    : GetFallbackRate(traitType, d.Tier);
            }
            return Clamp01(sum);
        }

        public PcTraitSnapshot GetSnapshot(IReadOnlyList<PcComponentDefinition> components,
                                           PcTraitType traitType)
        {
            return GetSnapshot(traitType, GetBaseRate(components, traitType));
        }

        /// <summary>
        /// Rates one component alone, using its own trait and tier instead of a build total. A type
        /// with no trait yields a locked FrameBurst snapshot with all values at zero.
        /// </summary>
        public PcTraitSnapshot GetComponentSnapshot(PcComponentDefinition component)
        {
            if (component == null || !TryGetTraitType(component.ComponentType, out PcTraitType traitType))
                return new PcTraitSnapshot(PcTraitType.FrameBurst, false, 0f, 0f, 0f);

            float baseRate = balanceConfig != null
                ? balanceConfig.GetComponentTraitBaseRate(traitType, component.Tier)
                : GetFallbackRate(traitType, component.Tier);
            return GetSnapshot(traitType, baseRate);
        }

        /// <summary>
        /// Maps each trait-bearing component type to the single trait it feeds. This must stay
        /// consistent with ContributesToTrait, which answers the same pairing from the trait side.
        /// Unmapped types return false, with FrameBurst only as a placeholder output.
        /// </summary>
        public static bool TryGetTraitType(PcComponentType componentType,
                                           out PcTraitType traitType)
        {
            switch (componentType)
            {
                case PcComponentType.Processor:
                case PcComponentType.DisplayAdapter:
                    traitType = PcTraitType.FrameBurst;
                    return true;
                case PcComponentType.SystemBoard:
                case PcComponentType.Memory:
                    traitType = PcTraitType.Stability;
                    return true;
                case PcComponentType.DiskDrive:
                case PcComponentType.Monitor:
                    traitType = PcTraitType.BootBonus;
                    return true;
                case PcComponentType.ComputerCase:
                case PcComponentType.AudioDevice:
                    traitType = PcTraitType.Immersion;
                    return true;
                case PcComponentType.Keyboard:
                case PcComponentType.Mouse:
                    traitType = PcTraitType.Controls;
                    return true;
                default:
                    traitType = PcTraitType.FrameBurst;
                    return false;
            }
        }

        public static bool ContributesToTrait(PcComponentType componentType,
                                              PcTraitType traitType)
        {
            switch (traitType)
            {
                case PcTraitType.FrameBurst:
                    return componentType == PcComponentType.Processor
                        || componentType == PcComponentType.DisplayAdapter;
                case PcTraitType.Stability:
                    return componentType == PcComponentType.SystemBoard
                        || componentType == PcComponentType.Memory;
                case PcTraitType.BootBonus:
                    return componentType == PcComponentType.DiskDrive
                        || componentType == PcComponentType.Monitor;
                case PcTraitType.Immersion:
                    return componentType == PcComponentType.ComputerCase
                        || componentType == PcComponentType.AudioDevice;
                case PcTraitType.Controls:
                    return componentType == PcComponentType.Keyboard
                        || componentType == PcComponentType.Mouse;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tiers below 0 read the tier 0 entry and tiers above 10 read the tier 10 entry; for
        /// example, tier 15 Stability gives 0.160. An unknown trait gives 0.
        /// </summary>
        private static float GetFallbackRate(PcTraitType traitType, int tier)
        {
            int clampedTier = tier < 0 ? 0 : (tier > 10 ? 10 : tier);
            switch (traitType)
            {
                case PcTraitType.FrameBurst: return FrameBurstFallbackRates[clampedTier];
                case PcTraitType.Stability: return StabilityFallbackRates[clampedTier];
                case PcTraitType.BootBonus: return BootBonusFallbackRates[clampedTier];
                case PcTraitType.Immersion: return ImmersionFallbackRates[clampedTier];
                case PcTraitType.Controls: return ControlsFallbackRates[clampedTier];
                default: return 0f;
            }
        }

        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
