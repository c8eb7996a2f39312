/*
 * Forwards a build component list to a serialized inner list view. The Render overloads form a
 * chain: each adds one optional lookup and passes null for the rest, ending in the full overload
 * that calls the inner Render. Component picks come back through a private handler to the listener
 * set by Initialize. Affordability updates and mouse-wheel suppression pass straight through.
 * Every call does nothing when the inner view is unassigned.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class BuildComponentListView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Existing PC Parts component list view reused by Build.")]
        private PCPartsComponentListView componentListView;

        /// <summary>
        /// Null until Initialize runs, or when it was given a null listener;
        /// HandleComponentSelected then drops the selection.
        /// </summary>
        private Action<PcComponentDefinitionAsset> componentSelected;

        public void Initialize(Action<PcComponentDefinitionAsset> listener)
        {
            componentSelected = listener;
            if (componentListView != null)
            {
                componentListView.Initialize(HandleComponentSelected);
            }
        }

        /// <summary>
        /// Shortest overload: it has no per-component lookups, so the inner view receives null for
        /// every optional dictionary.
        /// </summary>
        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected)
        {
            Render(
                category,
                components,
                selected,
                null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent)
        {
            Render(
                category,
                components,
                selected,
                upgradeAvailabilityByComponent,
                null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, string> lockReasonsByComponent)
        {
            Render(
                category,
                components,
                selected,
                upgradeAvailabilityByComponent,
                lockReasonsByComponent,
                null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, string> lockReasonsByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, BigDouble> displayPricesByComponent)
        {
            Render(
                category,
                components,
                selected,
                upgradeAvailabilityByComponent,
                lockReasonsByComponent,
                displayPricesByComponent,
                null);
        }

        /// <summary>
        /// Final overload in the chain. Any of the optional dictionaries may be null, and each one
        /// is keyed by the component asset.
        /// </summary>
        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, string> lockReasonsByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, BigDouble> displayPricesByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, BigDouble> affordabilityPricesByComponent)
        {
            if (componentListView != null)
            {
                // The fourth and fifth arguments are always null here, because this wrapper takes
                // no inputs for them, so every Render overload leaves them empty.
                componentListView.Render(
                    category,
                    components,
                    selected,
                    null,
                    null,
                    upgradeAvailabilityByComponent,
                    lockReasonsByComponent,
                    displayPricesByComponent,
                    affordabilityPricesByComponent);
            }
        }

        /// <summary>
        /// Sends only the money value, without the list or its lookups, so callers do not have to
        /// repeat Render when just the money changes.
        /// </summary>
        public void UpdateAffordability(BigDouble money)
        {
            if (componentListView != null)
            {
                componentListView.UpdateAffordability(money);
            }
        }

        /// <summary>
        /// The flag is not stored here. It takes effect only if the inner view is assigned at the
        /// time of the call.
        /// </summary>
        public void SetMouseWheelScrollingSuppressed(bool suppressed)
        {
            if (componentListView != null)
            {
                componentListView.SetMouseWheelScrollingSuppressed(suppressed);
            }
        }

        private void HandleComponentSelected(PcComponentDefinitionAsset component)
        {
            componentSelected?.Invoke(component);
        }
    }
}
