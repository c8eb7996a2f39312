/*
 * Wraps a serialized categories view and forwards calls to it. Selection events from the inner
 * view come back through a private handler to the listener given to Initialize. Selected state,
 * upgrade flags and adjacent-category lookups pass straight down. Every call does nothing when the
 * inner view is unassigned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class BuildCategoriesView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Existing PC Parts categories view reused by Build.")]
        private PCPartsCategoriesView categoriesView;

        /// <summary>
        /// Null until Initialize runs, or when Initialize was given a null listener; in that case
        /// HandleCategorySelected drops every selection.
        /// </summary>
        private Action<PcComponentType> categorySelected;

        public void Initialize(Action<PcComponentType> listener)
        {
            categorySelected = listener;
            if (categoriesView != null)
            {
                categoriesView.Initialize(HandleCategorySelected);
            }
        }

        public void SetSelected(PcComponentType category)
        {
            SetSelected(category, null);
        }

        public void SetSelected(PcComponentType category, IReadOnlyDictionary<PcComponentType, bool> upgradeAvailabilityByCategory)
        {
            if (categoriesView != null)
            {
                categoriesView.SetSelected(category, upgradeAvailabilityByCategory);
            }
        }

        public void SetUpgradeAvailable(PcComponentType category, bool available)
        {
            if (categoriesView != null)
            {
                categoriesView.SetUpgradeAvailable(category, available);
            }
        }

        public bool TryGetAdjacentCategory(PcComponentType currentCategory, int direction, out PcComponentType adjacentCategory)
        {
            // Seeded with the current category so the out value is defined even when there is no
            // inner view; the inner call overwrites it when it runs.
            adjacentCategory = currentCategory;
            return categoriesView != null
                && categoriesView.TryGetAdjacentCategory(currentCategory, direction, out adjacentCategory);
        }

        private void HandleCategorySelected(PcComponentType category)
        {
            categorySelected?.Invoke(category);
        }
    }
}
