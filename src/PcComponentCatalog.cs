/*
 * Asset listing PC component definitions and serving lookups by category or id. Every query skips
 * null entries and parts whose type PcComponentRules does not count as a gameplay type, so such
 * entries can stay in the list without showing up. OnValidate runs editor checks that only log
 * warnings: null entries, missing names or ids, duplicate ids, and required categories with no
 * part usable from game start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(
        fileName = "SO_PcComponentCatalog",
        menuName = "Internet Cafe Idle/PC Components/Component Catalog",
        order = 101)]
    public sealed class PcComponentCatalog : ScriptableObject
    {
        [SerializeField]
        [Tooltip("PC component definitions available to PC Parts UI.")]
        private List<PcComponentDefinitionAsset> parts = new();

        public IReadOnlyList<PcComponentDefinitionAsset> GetAll()
        {
            // Capacity is the raw count, which may be larger than the filtered result. A null
            // parts list yields an empty list, never null.
            var filtered = new List<PcComponentDefinitionAsset>(parts?.Count ?? 0);
            if (parts == null)
                return filtered;

            for (int i = 0; i < parts.Count; i++)
            {
                PcComponentDefinitionAsset part = parts[i];
                if (part != null && PcComponentRules.IsGameplayComponentType(part.ComponentType))
                    filtered.Add(part);
            }

            return filtered;
        }

        /// <summary>
        /// Builds a fresh list on each call, so callers can modify it without touching the catalog.
        /// </summary>
        public List<PcComponentDefinitionAsset> GetByCategory(PcComponentType category)
        {
            var filtered = new List<PcComponentDefinitionAsset>();
            if (parts == null)
                return filtered;

            // A non-gameplay category returns an empty list at once, without scanning.
            if (!PcComponentRules.IsGameplayComponentType(category))
                return filtered;

            for (int i = 0; i < parts.Count; i++)
            {
                PcComponentDefinitionAsset part = parts[i];
                if (part == null || !PcComponentRules.IsGameplayComponentType(part.ComponentType))
                    continue;

                if (part.ComponentType == category)
                    filtered.Add(part);
            }

            return filtered;
        }

        /// <summary>
        /// Returns the first matching gameplay part and compares ids exactly, so with duplicate ids
        /// the later entries can't be reached.
        /// </summary>
        public bool TryGetById(string id, out PcComponentDefinitionAsset definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(id) || parts == null)
                return false;

            for (int i = 0; i < parts.Count; i++)
            {
                PcComponentDefinitionAsset part = parts[i];
                if (part != null
                    && PcComponentRules.IsGameplayComponentType(part.ComponentType)
                    && part.Id == id)
                {
                    definition = part;
                    return true;
                }
            }

            return false;
        }

        private void OnValidate()
        {
            ValidateCatalog();
        }

        private void ValidateCatalog()
        {
            if (parts == null)
                return;

            // ids detects duplicates; the dictionary is used only as a set of categories that have
            // a starter-unlocked part.
            var ids = new HashSet<string>();
            var gameplayCategoriesWithUnlockedStarter = new Dictionary<PcComponentType, bool>();
            for (int i = 0; i < parts.Count; i++)
            {
                PcComponentDefinitionAsset part = parts[i];
                if (part == null)
                {
                    Debug.LogWarning($"PcComponentCatalog contains a null component entry at index {i}.", this);
                    continue;
                }

                // Non-gameplay parts are skipped entirely: they get no name check and don't count
                // toward duplicates or starters.
                if (!PcComponentRules.IsGameplayComponentType(part.ComponentType))
                    continue;

                if (string.IsNullOrWhiteSpace(part.DisplayName))
                    Debug.LogWarning($"PcComponentCatalog contains a component with no display name: {part.name}", part);

                if (string.IsNullOrWhiteSpace(part.Id))
                {
                    Debug.LogWarning($"PcComponentCatalog contains a component with no stable id: {part.name}", part);
                }
                else
                {
                    if (!ids.Add(part.Id))
                        Debug.LogWarning($"PcComponentCatalog contains duplicate component id: {part.Id}", this);

                    // A part counts as unlocked at game start if it is flagged AlwaysUnlocked, or
                    // if it has tier 0 or lower with no required research and no store tag. Parts
                    // with a blank id are never counted.
                    bool unlockedAtGameStart = part.AlwaysUnlocked
                        || (part.Tier <= 0
                            && string.IsNullOrWhiteSpace(part.RequiredResearchId)
                            && string.IsNullOrWhiteSpace(part.StoreTag));
                    if (unlockedAtGameStart)
                        gameplayCategoriesWithUnlockedStarter[part.ComponentType] = true;
                }
            }

            // 필수 카테고리마다 게임 시작 시점부터 사용 가능한 부품이 하나 이상 있어야 한다.
            var requiredCategories = PcComponentRules.RequiredComponentTypes;
            // Each required category missing from the dictionary gets its own warning.
            for (int i = 0; i < requiredCategories.Count; i++)
            {
                PcComponentType category = requiredCategories[i];
                if (!gameplayCategoriesWithUnlockedStarter.ContainsKey(category))
                {
                    Debug.LogWarning(
                        $"PcComponentCatalog has no starter-unlocked component for required category: {category}.", this);
                }
            }
        }
    }
}
