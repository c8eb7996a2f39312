/*
 * Decides whether a store candidate, either a single part or a whole PC, ranks above what the
 * player has now. Tier decides first, and a quality or weighted score only breaks ties, with a
 * small epsilon so near-equal scores count as no upgrade. The SameOrDowngrade helpers are the
 * complement of the upgrade checks, but only for comparable inputs. When inputs are null, of
 * different types or without gameplay components, both answers are false.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// PC 구매(부품 1개 / 완성 PC 1대) 후보가 현재보다 "상위 모델"인지 판정한다.
    /// tier(완성 PC는 tier 합계)를 먼저 비교하고, 같으면 품질 또는 Component Balance 가중 점수를 비교한다.
    /// </summary>
    public static class PCStoreProgressComparison
    {
        /// <summary>
        /// Score differences up to this size count as equal, so a candidate must beat the current
        /// score by more than 0.0001.
        /// </summary>
        private const double QualityEpsilon = 0.0001d;

        public static bool IsComponentUpgrade(PcComponentDefinition currentComponent,
                                              PcComponentDefinition candidateComponent)
        {
            if (currentComponent == null || candidateComponent == null)
                return false;
            if (currentComponent.ComponentType != candidateComponent.ComponentType)
                return false;
            // The same part, matched by ordinal id, is never an upgrade.
            if (string.Equals(currentComponent.Id, candidateComponent.Id,
                              System.StringComparison.Ordinal))
                return false;

            // Example: a tier 3 candidate beats a tier 2 part whatever its quality. At equal tier,
            // a quality of 10.00005 against 10 is not an upgrade.
            int tierComparison = candidateComponent.Tier.CompareTo(currentComponent.Tier);
            if (tierComparison != 0)
                return tierComparison > 0;

            return candidateComponent.QualityScore > currentComponent.QualityScore + QualityEpsilon;
        }

        public static bool IsComponentSameOrDowngrade(PcComponentDefinition currentComponent,
                                                      PcComponentDefinition candidateComponent)
        {
            return currentComponent != null
                && candidateComponent != null
                && currentComponent.ComponentType == candidateComponent.ComponentType
                && !IsComponentUpgrade(currentComponent, candidateComponent);
        }

        public static bool IsFullPcUpgrade(IReadOnlyList<PcComponentDefinition> currentComponents,
                                           IReadOnlyList<PcComponentDefinition> candidateComponents,
                                           BalanceConfig balanceConfig)
        {
            // Each side needs at least one gameplay-type component. Only those types count toward
            // the tier total, so other component types never affect the tier comparison.
            if (!HasAnyGameplayComponent(currentComponents) || !HasAnyGameplayComponent(candidateComponents))
                return false;

            int currentTierTotal = CalculateTierTotal(currentComponents);
            int candidateTierTotal = CalculateTierTotal(candidateComponents);
            int tierComparison = candidateTierTotal.CompareTo(currentTierTotal);
            if (tierComparison != 0)
                return tierComparison > 0;

            // Weighted scores are only compared when tier totals tie, and both use the same
            // balance config.
            double currentScore = PcRevenueCalculator.CalculateWeightedScore(currentComponents, balanceConfig);
            double candidateScore = PcRevenueCalculator.CalculateWeightedScore(candidateComponents, balanceConfig);
            return candidateScore > currentScore + QualityEpsilon;
        }

        public static bool IsFullPcSameOrDowngrade(IReadOnlyList<PcComponentDefinition> currentComponents,
                                                   IReadOnlyList<PcComponentDefinition> candidateComponents,
                                                   BalanceConfig balanceConfig)
        {
            return HasAnyGameplayComponent(currentComponents)
                && HasAnyGameplayComponent(candidateComponents)
                && !IsFullPcUpgrade(currentComponents, candidateComponents, balanceConfig);
        }

        /// <summary>
        /// Returns the first non-null component of the given type, or null if there is none; later
        /// duplicates are ignored.
        /// </summary>
        public static PcComponentDefinition FindComponent(IReadOnlyList<PcComponentDefinition> components,
                                                          PcComponentType componentType)
        {
            if (components == null)
                return null;

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == componentType)
                    return component;
            }

            return null;
        }

        private static int CalculateTierTotal(IReadOnlyList<PcComponentDefinition> components)
        {
            int total = 0;
            if (components == null)
                return total;

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component == null || !PcComponentRules.IsGameplayComponentType(component.ComponentType))
                    continue;

                total += component.Tier;
            }

            return total;
        }

        private static bool HasAnyGameplayComponent(IReadOnlyList<PcComponentDefinition> components)
        {
            if (components == null)
                return false;

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && PcComponentRules.IsGameplayComponentType(component.ComponentType))
                    return true;
            }

            return false;
        }
    }
}
