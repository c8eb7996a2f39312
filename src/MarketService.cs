/*
 * Drives the component market with repeatable pseudo-randomness. Every offer's discount is rolled
 * from a seed hashed from a key plus the current generation index, so an offer keeps its price
 * until the generation advances. MarketService owns a MarketRuntimeState holding free refresh
 * charges and that generation index. A manual refresh consumes a free charge or spends from the
 * wallet, then advances the generation and publishes events. Research modifiers, when a
 * ResearchService is set, raise discount chance and size, scale the refresh interval and weight
 * higher-tier components toward the front when sorting. A MarketGenerationConfig, when set,
 * replaces the fallback constants.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Price snapshot for one component. The constructor floors negative discounts and prices at
    /// zero, so HasDiscount is false whenever the discount given was zero or negative.
    /// </summary>
    public readonly struct ComponentMarketOffer
    {
        public PcComponentDefinition Component { get; }
        public float DiscountPercent { get; }
        public BigDouble Price { get; }

        public bool HasDiscount => DiscountPercent > 0f;

        public ComponentMarketOffer(PcComponentDefinition component, float discountPercent, BigDouble price)
        {
            Component = component;
            DiscountPercent = discountPercent < 0f ? 0f : discountPercent;
            Price = price < BigDouble.Zero ? BigDouble.Zero : price;
        }
    }

    /// <summary>
    /// Event payload carrying the remaining free refresh charges, floored at zero.
    /// </summary>
    public readonly struct MarketRefreshChargesChanged
    {
        public int FreeManualRefreshCharges { get; }

        public MarketRefreshChargesChanged(int freeManualRefreshCharges)
        {
            FreeManualRefreshCharges = freeManualRefreshCharges < 0 ? 0 : freeManualRefreshCharges;
        }
    }

    /// <summary>
    /// Event payload published after each successful manual refresh, with the new generation and
    /// whether a free charge paid for it.
    /// </summary>
    public readonly struct MarketOffersRefreshed
    {
        public int GenerationIndex { get; }
        public bool UsedFreeRefreshCharge { get; }

        public MarketOffersRefreshed(int generationIndex, bool usedFreeRefreshCharge)
        {
            GenerationIndex = generationIndex < 0 ? 0 : generationIndex;
            UsedFreeRefreshCharge = usedFreeRefreshCharge;
        }
    }

    /// <summary>
    /// Mutable market state exposed through MarketService.State. Setters are internal, so outside
    /// code can read it but only this assembly changes it. Restore reloads saved values with
    /// negatives floored at zero.
    /// </summary>
    public sealed class MarketRuntimeState
    {
        public int FreeManualRefreshCharges { get; internal set; }
        public int CurrentGenerationIndex { get; internal set; }

        internal void AddFreeManualRefreshCharges(int count)
        {
            // Zero or negative counts are ignored, so this method never lowers the charge count.
            if (count > 0)
            {
                FreeManualRefreshCharges += count;
            }
        }

        internal bool TryConsumeFreeManualRefreshCharge()
        {
            // Returns false without changing anything when no charges remain, which leaves the
            // caller to pay instead.
            if (FreeManualRefreshCharges <= 0)
            {
                return false;
            }

            FreeManualRefreshCharges--;
            return true;
        }

        internal void AdvanceGeneration()
        {
            CurrentGenerationIndex++;
            // Resets to 0 if the increment leaves the index negative, as a wrap past int.MaxValue
            // would, so generation indexes stay non-negative for the seeds and events.
            if (CurrentGenerationIndex < 0)
            {
                CurrentGenerationIndex = 0;
            }
        }

        internal void Restore(int freeManualRefreshCharges, int currentGenerationIndex)
        {
            FreeManualRefreshCharges = freeManualRefreshCharges < 0 ? 0 : freeManualRefreshCharges;
            CurrentGenerationIndex = currentGenerationIndex < 0 ? 0 : currentGenerationIndex;
        }
    }

    public sealed class MarketService
    {
        /// <summary>
        /// Fallback tuning used by the Get* helpers whenever no MarketGenerationConfig has been
        /// set: a 90-second refresh, a 30% discount chance, and discounts between 5% and 40%.
        /// </summary>
        private const float FallbackRefreshSeconds = 90f;
        private const float FallbackDiscountChance = 0.3f;
        private const float FallbackDiscountMinPercent = 0.05f;
        private const float FallbackDiscountMaxPercent = 0.4f;
        /// <summary>
        /// Next01 draws integers in [0, 1000000) and divides by this, so rolls fall in [0,
        /// 0.999999] in steps of one millionth.
        /// </summary>
        private const int MaxStableRandom = 1000000;

        private readonly WalletService wallet;
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Optional. While it is null, every research effect is treated as absent: multiplier 1 and
        /// bonuses 0.
        /// </summary>
        private ResearchService research;
        private MarketGenerationConfig generationConfig;

        public int CurrentGenerationIndex => State.CurrentGenerationIndex;
        public int FreeManualRefreshCharges => State.FreeManualRefreshCharges;
        public MarketRuntimeState State { get; } = new MarketRuntimeState();

        public MarketService(WalletService wallet, RuntimeEventDispatcher events)
        {
            this.wallet = wallet;
            this.events = events;
        }

        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        public void SetGenerationConfig(MarketGenerationConfig config)
        {
            generationConfig = config;
        }

        /// <summary>
        /// Unlike the state method, this publishes MarketRefreshChargesChanged only when charges
        /// were actually added.
        /// </summary>
        public void AddFreeManualRefreshCharges(int count)
        {
            if (count <= 0)
            {
                return;
            }

            State.AddFreeManualRefreshCharges(count);
            events?.Publish(new MarketRefreshChargesChanged(State.FreeManualRefreshCharges));
        }

        public bool TryConsumeFreeManualRefreshCharge()
        {
            if (!State.TryConsumeFreeManualRefreshCharge())
            {
                return false;
            }

            events?.Publish(new MarketRefreshChargesChanged(State.FreeManualRefreshCharges));
            return true;
        }

        /// <summary>
        /// Order matters here. A free charge is tried first, and the wallet is charged only when
        /// none is left and paidCost is positive. A failed spend returns the wallet's result and
        /// leaves the generation untouched. A paidCost of zero or less with no charges refreshes
        /// for free. Advancing the generation changes every stable seed, which rerolls all
        /// component and ready-PC discounts.
        /// </summary>
        public RuntimeActionResult TryManualRefresh(BigDouble paidCost, string reason = "Manual market refresh")
        {
            bool usedFreeCharge = TryConsumeFreeManualRefreshCharge();
            if (!usedFreeCharge && paidCost > BigDouble.Zero)
            {
                RuntimeActionResult spend = wallet.TrySpend(paidCost, reason);
                if (spend.Failed)
                {
                    return spend;
                }
            }

            State.AdvanceGeneration();
            events?.Publish(new MarketOffersRefreshed(State.CurrentGenerationIndex, usedFreeCharge));
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Non-positive input falls back to the configured base or 90 seconds, the research
        /// multiplier scales it, and the result is floored at one second. For example, base 90 with
        /// multiplier 0.8 gives 72 seconds, while multiplier 0.005 gives 0.45, which is raised to
        /// 1.
        /// </summary>
        public float GetAdjustedRefreshSeconds(float baseRefreshSeconds)
        {
            float refreshSeconds = baseRefreshSeconds > 0f ? baseRefreshSeconds : GetBaseRefreshSeconds();
            float multiplier = research != null && research.Modifiers != null ? research.Modifiers.MarketRefreshIntervalMultiplier : 1f;
            float adjusted = refreshSeconds * multiplier;
            return adjusted < 1f ? 1f : adjusted;
        }

        /// <summary>
        /// Seeds a fresh Random from the component id and the current generation, so repeated calls
        /// within one generation return the same discount and price. A null component yields an
        /// empty offer with zero price rather than throwing.
        /// </summary>
        public ComponentMarketOffer GetComponentOffer(PcComponentDefinition component)
        {
            if (component == null)
            {
                return new ComponentMarketOffer(null, 0f, BigDouble.Zero);
            }

            var random = new System.Random(GetStableSeed(component.Id));
            ResearchModifiers modifiers = research != null ? research.Modifiers : null;
            float discountPercent = RollDiscountPercent(random, modifiers);
            BigDouble price = ApplyDiscount(component.BasePrice, discountPercent);
            return new ComponentMarketOffer(component, discountPercent, price);
        }

        /// <summary>
        /// Sorts the list in place only when research grants a positive high-tier bonus; otherwise
        /// the caller's order is kept. The generation index feeds the sort keys, so the order
        /// reshuffles after each refresh but stays fixed within one generation.
        /// </summary>
        public void SortComponentOffersForPresentation(List<PcComponentDefinitionAsset> components)
        {
            if (components == null || components.Count <= 1)
            {
                return;
            }

            float bonus = GetHighTierWeightBonus();
            if (bonus <= 0f)
            {
                return;
            }

            int generationIndex = State.CurrentGenerationIndex;
            components.Sort((left, right) => CompareWeightedComponentOrder(left, right, generationIndex, bonus));
        }

        /// <summary>
        /// The seed key includes the generation and offer slot, and GetStableSeed also mixes in the
        /// current generation, so each ready-PC slot gets its own repeatable roll. discountPercent
        /// reports the rolled fraction, or 0 when no discount hit.
        /// </summary>
        public BigDouble ApplyReadyPcDiscount(BigDouble price, int generationIndex, int offerIndex, out float discountPercent)
        {
            var random = new System.Random(GetStableSeed($"ReadyPC:{generationIndex}:{offerIndex}"));
            discountPercent = RollDiscountPercent(random, research != null ? research.Modifiers : null);
            return ApplyDiscount(price, discountPercent);
        }

        /// <summary>
        /// Reloads saved values; unlike the public methods, this publishes no events.
        /// </summary>
        internal void Restore(int freeManualRefreshCharges, int currentGenerationIndex)
        {
            State.Restore(freeManualRefreshCharges, currentGenerationIndex);
        }

        /// <summary>
        /// Makes two rolls from the same Random. The first decides whether a discount happens at
        /// all. The second places it between the minimum and the research-boosted maximum, capped
        /// at 95%. With fallback values and no research, a first roll of 0.12 is below 0.3, and a
        /// second roll of 0.5 gives 0.05 + 0.5 × 0.35 = 0.225.
        /// </summary>
        private float RollDiscountPercent(System.Random random, ResearchModifiers modifiers)
        {
            float chance = Clamp01(GetDiscountChance() + (modifiers != null ? modifiers.MarketDiscountChanceBonus : 0f));
            // Next01 can return 0, so a chance of exactly 0 never passes this test. A chance of 1
            // always passes, since rolls stay below 1.
            if (Next01(random) >= chance)
            {
                return 0f;
            }

            float minDiscount = GetDiscountMinPercent();
            float maxDiscount = Clamp(GetDiscountMaxPercent() + (modifiers != null ? modifiers.MarketDiscountMagnitudeBonus : 0f), minDiscount, 0.95f);
            return Clamp(minDiscount + Next01(random) * (maxDiscount - minDiscount), 0f, 0.95f);
        }

        /// <summary>
        /// A 0.225 discount on a price of 1000 gives 1000 × 0.775 = 775. Non-positive prices and
        /// non-positive discounts skip the multiply, and negative prices are returned as zero.
        /// </summary>
        private static BigDouble ApplyDiscount(BigDouble price, float discountPercent)
        {
            if (price <= BigDouble.Zero || discountPercent <= 0f)
            {
                return price < BigDouble.Zero ? BigDouble.Zero : price;
            }

            float discountMultiplier = 1f - Clamp(discountPercent, 0f, 0.95f);
            return BigDouble.Max(BigDouble.Zero, price * (double)discountMultiplier);
        }

        private float GetHighTierWeightBonus()
        {
            return research != null && research.Modifiers != null
                ? research.Modifiers.MarketHighTierWeightBonus
                : 0f;
        }

        /// <summary>
        /// Null entries sort after all real ones. Lower weighted keys come first. Ties fall back to
        /// higher tier, then higher quality, then ordinal id, so the order is total and repeatable.
        /// </summary>
        private static int CompareWeightedComponentOrder(
            PcComponentDefinitionAsset left,
            PcComponentDefinitionAsset right,
            int generationIndex,
            float bonus)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
            {
                return 1;
            }

            if (right == null)
            {
                return -1;
            }

            double leftKey = GetWeightedComponentOrderKey(left, generationIndex, bonus);
            double rightKey = GetWeightedComponentOrderKey(right, generationIndex, bonus);
            int keyCompare = leftKey.CompareTo(rightKey);
            if (keyCompare != 0)
            {
                return keyCompare;
            }

            int tierCompare = right.Tier.CompareTo(left.Tier);
            if (tierCompare != 0)
            {
                return tierCompare;
            }

            int qualityCompare = right.Quality.CompareTo(left.Quality);
            return qualityCompare != 0
                ? qualityCompare
                : string.Compare(left.Id, right.Id, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds a weighted random key. -ln(unit) is an exponential draw, and dividing by 1 + tier
        /// × bonus shrinks it for higher tiers, making them likelier to sort early without fixing
        /// the order. With bonus 0.5, a tier 4 component has weight 3, so its key is a third of
        /// what the same draw would give at tier 0.
        /// </summary>
        private static double GetWeightedComponentOrderKey(
            PcComponentDefinitionAsset component,
            int generationIndex,
            float bonus)
        {
            double unit = GetStableUnitInterval(component != null ? component.Id : string.Empty, generationIndex);
            double tierWeight = 1.0 + Math.Max(0, component != null ? component.Tier : 0) * Math.Max(0f, bonus);
            return -Math.Log(unit) / tierWeight;
        }

        /// <summary>
        /// Hashes each character and then the generation index with an xor-and-multiply loop. It
        /// keeps the low 24 bits and maps them to (bits + 1) / 16777217, so the result lies
        /// strictly between 0 and 1 and the logarithm in the caller stays finite.
        /// </summary>
        private static double GetStableUnitInterval(string key, int generationIndex)
        {
            unchecked
            {
                uint hash = 2166136261u;
                string safeKey = key ?? string.Empty;
                for (int i = 0; i < safeKey.Length; i++)
                {
                    hash ^= safeKey[i];
                    hash *= 16777619u;
                }

                hash ^= (uint)generationIndex;
                hash *= 16777619u;
                return ((hash & 0x00ffffffu) + 1u) / 16777217.0;
            }
        }

        /// <summary>
        /// A 31-multiplier string hash with unchecked overflow, finished by mixing in
        /// State.CurrentGenerationIndex. Unlike string.GetHashCode, which .NET may randomize per
        /// process, it gives the same seed for the same key and generation in every run.
        /// </summary>
        private int GetStableSeed(string key)
        {
            unchecked
            {
                int hash = 17;
                string safeKey = key ?? string.Empty;
                for (int i = 0; i < safeKey.Length; i++)
                {
                    hash = hash * 31 + safeKey[i];
                }

                hash = hash * 31 + State.CurrentGenerationIndex;
                return hash;
            }
        }

        private static float Next01(System.Random random)
        {
            return random.Next(0, MaxStableRandom) / (float)MaxStableRandom;
        }

        private float GetBaseRefreshSeconds()
        {
            return generationConfig != null ? generationConfig.RefreshSeconds : FallbackRefreshSeconds;
        }

        private float GetDiscountChance()
        {
            return generationConfig != null ? generationConfig.DiscountChance : FallbackDiscountChance;
        }

        private float GetDiscountMinPercent()
        {
            return generationConfig != null ? generationConfig.DiscountMinPercent : FallbackDiscountMinPercent;
        }

        private float GetDiscountMaxPercent()
        {
            return generationConfig != null ? generationConfig.DiscountMaxPercent : FallbackDiscountMaxPercent;
        }

        private static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        /// <summary>
        /// Returns min whenever value is below min, even when min exceeds max, because the min test
        /// runs first.
        /// </summary>
        private static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }
    }
}
