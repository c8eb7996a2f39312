/*
 * Manages the list of PC-part category buttons. Initialize hides rows whose component type is not
 * a gameplay type and connects the rest to one selection callback, which forwards only gameplay
 * types. SetSelected highlights the matching row and sets each row's upgrade indicator from an
 * optional availability map. TryGetAdjacentCategory walks the array with wrap-around to find the
 * next visible gameplay row, for stepping through categories.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class PCPartsCategoriesView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Clickable category row views. Group headers are visual only and should not be assigned here.")]
        private PCPartsCategoryButtonView[] categoryButtons;

        [SerializeField]
        [Tooltip("Sprite temporarily shown on category icons when that category contains an affordable upgrade. Leave empty to disable the attention animation for this view.")]
        private Sprite upgradeAvailableIcon;

        private Action<PcComponentType> categorySelected;

        public void Initialize(Action<PcComponentType> listener)
        {
            // The listener is stored before the null check, so it is kept even when no buttons are
            // assigned.
            categorySelected = listener;

            if (categoryButtons == null)
            {
                return;
            }

            for (int i = 0; i < categoryButtons.Length; i++)
            {
                PCPartsCategoryButtonView categoryButton = categoryButtons[i];
                if (categoryButton != null)
                {
                    bool gameplayCategory = PcComponentRules.IsGameplayComponentType(categoryButton.ComponentType);
                    categoryButton.gameObject.SetActive(gameplayCategory);
                    if (gameplayCategory)
                    {
                        categoryButton.Initialize(HandleCategorySelected);
                    }
                }
            }
        }

        public void SetSelected(PcComponentType category)
        {
            // Passing no availability map turns every row's upgrade indicator off.
            SetSelected(category, null);
        }

        public void SetSelected(PcComponentType category, IReadOnlyDictionary<PcComponentType, bool> upgradeAvailabilityByCategory)
        {
            if (categoryButtons == null)
            {
                return;
            }

            for (int i = 0; i < categoryButtons.Length; i++)
            {
                PCPartsCategoryButtonView categoryButton = categoryButtons[i];
                if (categoryButton != null)
                {
                    categoryButton.SetSelected(categoryButton.ComponentType == category);
                    // Categories that are missing from the map, or mapped to false, get no
                    // indicator.
                    categoryButton.SetUpgradeAvailable(IsUpgradeAvailable(upgradeAvailabilityByCategory, categoryButton.ComponentType), upgradeAvailableIcon);
                }
            }
        }

        public void SetUpgradeAvailable(PcComponentType category, bool available)
        {
            if (categoryButtons == null)
            {
                return;
            }

            for (int i = 0; i < categoryButtons.Length; i++)
            {
                PCPartsCategoryButtonView categoryButton = categoryButtons[i];
                // Every row with the matching type is updated, not only the first.
                if (categoryButton != null && categoryButton.ComponentType == category)
                {
                    categoryButton.SetUpgradeAvailable(available, upgradeAvailableIcon);
                }
            }
        }

        public bool TryGetAdjacentCategory(PcComponentType currentCategory, int direction, out PcComponentType adjacentCategory)
        {
            adjacentCategory = currentCategory;

            if (categoryButtons == null || categoryButtons.Length == 0 || direction == 0)
            {
                return false;
            }

            // The current row is the first navigable row with the given type; hidden rows never
            // match.
            int currentIndex = -1;
            for (int i = 0; i < categoryButtons.Length; i++)
            {
                PCPartsCategoryButtonView categoryButton = categoryButtons[i];
                if (IsNavigableCategory(categoryButton) && categoryButton.ComponentType == currentCategory)
                {
                    currentIndex = i;
                    break;
                }
            }

            if (currentIndex < 0)
            {
                return false;
            }

            // Only the sign of direction matters, so 3 and 1 both move one row forward.
            int step = direction > 0 ? 1 : -1;
            int index = currentIndex;
            for (int i = 0; i < categoryButtons.Length; i++)
            {
                // Adding Length keeps the index non-negative before the modulo; with 4 rows,
                // stepping back from 0 gives (0 - 1 + 4) % 4 = 3.
                index = (index + step + categoryButtons.Length) % categoryButtons.Length;
                PCPartsCategoryButtonView candidate = categoryButtons[index];
                if (IsNavigableCategory(candidate))
                {
                    adjacentCategory = candidate.ComponentType;
                    // The loop runs at most Length steps, so with one navigable row it comes back
                    // to the current row and reports false; a different row with the same type
                    // also reports false.
                    return adjacentCategory != currentCategory;
                }
            }

            return false;
        }

        private void HandleCategorySelected(PcComponentType category)
        {
            // Non-gameplay types are dropped here as well, so the listener only ever receives
            // gameplay categories.
            if (!PcComponentRules.IsGameplayComponentType(category))
            {
                return;
            }

            categorySelected?.Invoke(category);
        }

        private static bool IsUpgradeAvailable(
            IReadOnlyDictionary<PcComponentType, bool> upgradeAvailabilityByCategory,
            PcComponentType componentType
        )
        {
            return upgradeAvailabilityByCategory != null
                && upgradeAvailabilityByCategory.TryGetValue(componentType, out bool available)
                && available;
        }

        private static bool IsNavigableCategory(PCPartsCategoryButtonView buttonView)
        {
            // activeInHierarchy excludes rows hidden by Initialize and rows under an inactive
            // parent.
            return buttonView != null
                && buttonView.gameObject.activeInHierarchy
                && PcComponentRules.IsGameplayComponentType(buttonView.ComponentType);
        }
    }
}
