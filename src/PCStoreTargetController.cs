using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // ---------------------------------------------------------
    // Generic target selection owner
    // ---------------------------------------------------------

    public sealed class PCStoreTargetController : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Generic Select/Switch PC layer opened by PC Store subpanels that need a target slot.")]
        private PCStoreSelectSwitchPcLayerView selectSwitchPcLayerView;

        /// <summary>
        /// Carries null after ClearTarget, and the new slot index after SetTarget.
        /// </summary>
        public event Action<int?> TargetChanged;

        public int? CurrentTargetSlotIndex { get; private set; }

        public bool HasTarget
        {
            get { return CurrentTargetSlotIndex.HasValue; }
        }

        public bool HasMultipleAvailableTargets
        {
            // This queries the runtime on every read and is never cached, so it can change between
            // frames.
            get { return GetAvailableTargetCount() > 1; }
        }

        public void SetSelectionLayerView(PCStoreSelectSwitchPcLayerView layerView)
        {
            selectSwitchPcLayerView = layerView;
        }

        /// <summary>
        /// TargetChanged is raised on every call, even when the slot is the same as before.
        /// Listeners must handle repeats.
        /// </summary>
        public void SetTarget(int slotIndex)
        {
            CurrentTargetSlotIndex = slotIndex;
            TargetChanged?.Invoke(CurrentTargetSlotIndex);
        }

        public void ClearTarget()
        {
            CurrentTargetSlotIndex = null;
            TargetChanged?.Invoke(CurrentTargetSlotIndex);
        }

        public bool TrySelectSoleAvailableTarget()
        {
            // When exactly one target is available, it is always slot 0.
            if (GetAvailableTargetCount() != 1)
            {
                return false;
            }

            // Skipping SetTarget when slot 0 is already chosen avoids raising TargetChanged again.
            // The method still returns true in that case.
            if (!CurrentTargetSlotIndex.HasValue || CurrentTargetSlotIndex.Value != 0)
            {
                SetTarget(0);
            }

            return true;
        }

        public bool TryMoveTarget(int step)
        {
            if (step == 0)
            {
                return false;
            }

            int targetCount = GetAvailableTargetCount();
            // With zero or one target there is nothing to cycle through, and the current target
            // stays as it is.
            if (targetCount <= 1)
            {
                return false;
            }

            // Positions are slot indices themselves, so available targets must be the slots 0 to
            // targetCount - 1.
            int currentPosition = FindCurrentTargetPosition(targetCount);
            int direction = step < 0 ? -1 : 1;
            // Only the sign of step is used, so any step moves one slot and wraps around. With 3
            // targets, position 0 and step -5 give (0 - 1 + 3) % 3 = 2; position 2 and step +1
            // give 0. With no current target or one out of range, a backward step picks the last
            // slot and a forward step picks the first.
            int nextPosition = currentPosition < 0
                ? (direction < 0 ? targetCount - 1 : 0)
                : (currentPosition + direction + targetCount) % targetCount;
            SetTarget(nextPosition);
            return true;
        }

        public void OpenSelection(Action<int> onTargetSelected)
        {
            // Without a layer view the callback is never invoked, so callers cannot rely on it to
            // finish a flow.
            if (selectSwitchPcLayerView == null)
            {
                Debug.LogWarning("PCStoreTargetController requires a PCStoreSelectSwitchPcLayerView reference.", this);
                return;
            }

            selectSwitchPcLayerView.Open(slotIndex =>
            {
                // SetTarget runs before the caller's callback, so the callback already sees the
                // new CurrentTargetSlotIndex and listeners have already been notified.
                SetTarget(slotIndex);
                onTargetSelected?.Invoke(slotIndex);
            });
        }

        public void RefreshSelectionLayerIfOpen()
        {
            if (selectSwitchPcLayerView != null && selectSwitchPcLayerView.IsOpen)
            {
                selectSwitchPcLayerView.Refresh();
            }
        }

        private int FindCurrentTargetPosition(int targetCount)
        {
            if (!CurrentTargetSlotIndex.HasValue ||
                CurrentTargetSlotIndex.Value < 0 ||
                CurrentTargetSlotIndex.Value >= targetCount)
            {
                return -1;
            }

            return CurrentTargetSlotIndex.Value;
        }

        private static int GetAvailableTargetCount()
        {
            return PCStoreTargetSlotSnapshot.GetAvailableTargetCountFromCurrentRuntime();
        }
    }

    // ---------------------------------------------------------
    // PC slot object visual resolution
    // ---------------------------------------------------------

    /// <summary>
    /// Scene-level visual source provider for pooled PC slot object views.
    /// PC subpanels only know individual pooled slot objects, so they should resolve this provider through the runtime hierarchy.
    /// </summary>
    public sealed class PcVisualDefaultsProvider : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Fallback icons used by child UI views that render PC, slot, or network icons.")]
        private PcVisualDefaults pcVisualDefaults;

        public PcVisualDefaults VisualDefaults
        {
            get { return pcVisualDefaults; }
        }
    }

    public static class PcIconVisualResolver
    {
        /// <summary>
        /// Resolves shared PC slot visual defaults without coupling UI views to a specific pooling strategy.
        /// The cached provider avoids repeated runtime hierarchy searches after the first successful lookup.
        /// </summary>
        public static PcVisualDefaults ResolveVisualDefaults(Component owner, ref PcVisualDefaultsProvider cachedProvider)
        {
            // Only a null cache triggers a search. A cached provider whose defaults are unset is
            // kept and yields null without searching again. A failed search leaves the cache null,
            // so every later call repeats the full hierarchy search.
            if (cachedProvider == null)
            {
                cachedProvider = ResolveProvider(owner);
            }

            return cachedProvider != null ? cachedProvider.VisualDefaults : null;
        }

        /// <summary>
        /// Resolves a slot icon by installed-PC state: empty, incomplete, or ready/playable.
        /// The runtime icon remains as a final fallback when defaults are not configured.
        /// </summary>
        public static Sprite ResolveSlotIcon(
            PcVisualDefaults visualDefaults,
            Sprite runtimeIcon,
            bool hasPc,
            bool isComplete)
        {
            if (visualDefaults != null)
            {
                return visualDefaults.GetPcSlotIcon(hasPc, isComplete, runtimeIcon);
            }

            return runtimeIcon;
        }

        public static Sprite ResolveDashboardPcSlotIcon(
            PcVisualDefaults visualDefaults,
            bool hasPc,
            int overallQuality,
            bool hasActiveCustomer)
        {
            // Unlike the ready icon resolvers, dashboard icons have no runtime fallback and yield
            // null here, which ApplyIcon then hides.
            if (visualDefaults == null)
            {
                return null;
            }

            return visualDefaults.GetDashboardPcSlotIcon(hasPc, overallQuality, hasActiveCustomer);
        }

        public static Sprite ResolveDashboardPcSlotIcon(
            PcVisualDefaults visualDefaults,
            bool hasPc,
            PcComponentClass visualClass,
            bool hasActiveCustomer)
        {
            if (visualDefaults == null)
            {
                return null;
            }

            return visualDefaults.GetDashboardPcSlotIconForClass(hasPc, visualClass, hasActiveCustomer);
        }

        /// <summary>
        /// Resolves the compact ready-to-serve PC icon from the overall quality,
        /// falling back to the runtime icon when defaults are not configured.
        /// </summary>
        public static Sprite ResolveReadyPcIcon(PcVisualDefaults visualDefaults, Sprite runtimeIcon, int overallQuality)
        {
            if (visualDefaults == null)
            {
                return runtimeIcon;
            }

            return visualDefaults.GetClassDefaultPcIcon(overallQuality, runtimeIcon);
        }

        public static Sprite ResolveReadyPcIcon(PcVisualDefaults visualDefaults, Sprite runtimeIcon, PcComponentClass visualClass)
        {
            if (visualDefaults == null)
            {
                return runtimeIcon;
            }

            return visualDefaults.GetClassDefaultPcIconForClass(visualClass, runtimeIcon);
        }

        /// <summary>
        /// Applies an icon to a Unity UI Image using project defaults:
        /// raycast target disabled, missing sprites hide the image, and low-alpha previews are clamped visible.
        /// </summary>
        public static void ApplyIcon(Image image, Sprite sprite)
        {
            // Keep icon images decorative by default; button owners handle interaction.
            if (image == null)
            {
                return;
            }

            // This runs before the sprite check, so even hidden icons stop blocking clicks.
            image.raycastTarget = false;

            if (sprite == null)
            {
                // Hide missing sprite references instead of showing an empty image.
                image.enabled = false;
                // Binding null detaches any strip animation, so it cannot keep swapping frames
                // onto a hidden image.
                SpriteStripAnimator.Bind(image, null);
                return;
            }

            // Only the Image component is disabled for a null sprite, but a non-null sprite also
            // reactivates the GameObject. Icons hidden by deactivating the object come back here.
            image.gameObject.SetActive(true);
            image.sprite = sprite;
            image.enabled = true;
            SpriteStripAnimator.Bind(image, sprite);

            // Defensive visibility guard for authored previews that might accidentally use a low-alpha color tint.
            Color color = image.color;
            // Alpha below 0.25 is forced to 1, for example 0.1 becomes 1. An alpha of exactly 0.25
            // is kept.
            if (color.a < 0.25f)
            {
                color.a = 1f;
                image.color = color;
            }
        }

        /// <summary>
        /// Finds a visual defaults provider by first walking the owner's own parent chain,
        /// then checking the owner's hierarchy root and every child under that root,
        /// and finally every root object of the owner's scene.
        /// </summary>
        private static PcVisualDefaultsProvider ResolveProvider(Component owner)
        {
            if (owner == null)
            {
                return null;
            }

            // Providers that have defaults win at every stage. The first provider found without
            // defaults is returned only if no stage finds one that has them.
            PcVisualDefaultsProvider fallbackProviderWithoutDefaults = null;
            PcVisualDefaultsProvider parentProvider = owner.GetComponentInParent<PcVisualDefaultsProvider>(true);
            if (HasVisualDefaults(parentProvider))
            {
                return parentProvider;
            }

            fallbackProviderWithoutDefaults = parentProvider;
            Transform root = owner.transform != null ? owner.transform.root : null;
            if (root != null)
            {
                PcVisualDefaultsProvider childProvider = FindProviderInChildren(root.gameObject);
                if (HasVisualDefaults(childProvider))
                {
                    return childProvider;
                }

                // An earlier fallback is never replaced, so the parent chain's provider takes
                // priority over later finds.
                fallbackProviderWithoutDefaults = fallbackProviderWithoutDefaults != null
                    ? fallbackProviderWithoutDefaults
                    : childProvider;
            }

            UnityEngine.SceneManagement.Scene scene = owner.gameObject.scene;
            // When the owner's scene is not valid, scene roots cannot be listed, so only the
            // fallback found so far is returned.
            if (!scene.IsValid())
            {
                return fallbackProviderWithoutDefaults;
            }

            foreach (GameObject rootObject in scene.GetRootGameObjects())
            {
                if (rootObject == null)
                {
                    continue;
                }

                PcVisualDefaultsProvider sceneProvider = FindProviderInChildren(rootObject);
                if (HasVisualDefaults(sceneProvider))
                {
                    return sceneProvider;
                }

                fallbackProviderWithoutDefaults = fallbackProviderWithoutDefaults != null
                    ? fallbackProviderWithoutDefaults
                    : sceneProvider;
            }

            return fallbackProviderWithoutDefaults;
        }

        private static bool HasVisualDefaults(PcVisualDefaultsProvider provider)
        {
            return provider != null && provider.VisualDefaults != null;
        }

        private static PcVisualDefaultsProvider FindProviderInChildren(GameObject root)
        {
            // Search hidden children too because PC slot prefabs can be pooled or start disabled in the scene.
            if (root == null)
            {
                return null;
            }

            // Passing true includes inactive children. Within one root, the first provider with
            // defaults in hierarchy order wins.
            PcVisualDefaultsProvider[] providers = root.GetComponentsInChildren<PcVisualDefaultsProvider>(true);
            PcVisualDefaultsProvider fallbackProviderWithoutDefaults = null;
            for (int i = 0; i < providers.Length; i++)
            {
                PcVisualDefaultsProvider provider = providers[i];
                if (HasVisualDefaults(provider))
                {
                    return provider;
                }

                fallbackProviderWithoutDefaults = fallbackProviderWithoutDefaults != null
                    ? fallbackProviderWithoutDefaults
                    : provider;
            }

            return fallbackProviderWithoutDefaults;
        }
    }

    // ---------------------------------------------------------
    // Data models handed from UI into gameplay services
    // ---------------------------------------------------------

    /// <summary>
    /// Local PC-build drawer draft.
    /// Actual PC install/replace/repair quotes are created by PlayerPcService when apply/repair is confirmed.
    /// </summary>
    public sealed class BuildDraft
    {
        private readonly Dictionary<PcComponentType, PcComponentDefinition> selectedParts =
            new Dictionary<PcComponentType, PcComponentDefinition>();

        /// <summary>
        /// This order sets the row order of GetAllSelectedParts, and its length sets RequiredCount.
        /// </summary>
        private static readonly PcComponentType[] RequiredTypes =
        {
            PcComponentType.Processor,
            PcComponentType.SystemBoard,
            PcComponentType.DisplayAdapter,
            PcComponentType.Memory,
            PcComponentType.DiskDrive,
            PcComponentType.ComputerCase,
            PcComponentType.Monitor,
            PcComponentType.AudioDevice,
            PcComponentType.Keyboard,
            PcComponentType.Mouse
        };

        public int SelectedCount
        {
            get { return selectedParts.Count; }
        }

        public int RequiredCount
        {
            get { return RequiredTypes.Length; }
        }

        public bool IsComplete
        {
            // Works because keys are unique required types. With the 10 required types, a count of
            // 10 means every type is filled.
            get { return SelectedCount == RequiredCount; }
        }

        public void SetPart(PcComponentDefinition component)
        {
            if (component == null) return;

            // Parts of other types are dropped silently. This keeps every key a required type,
            // which IsComplete depends on.
            if (!IsRequiredType(component.ComponentType))
                return;

            // One part per type. Selecting another part of the same type replaces the earlier one.
            selectedParts[component.ComponentType] = component;
        }

        public void ClearPart(PcComponentType type)
        {
            selectedParts.Remove(type);
        }

        public void ClearAll()
        {
            selectedParts.Clear();
        }

        /// <summary>
        /// Clears the draft slots whose new parts appear in the latest PC quote.
        /// Other parts stay in their draft slots for player adjustment.
        /// </summary>
        public void ClearAppliedParts(BuildPcQuote quote)
        {
            if (quote == null || quote.ApplicablePartQuotes == null)
            {
                return;
            }

            for (int i = 0; i < quote.ApplicablePartQuotes.Count; i++)
            {
                PcComponentInstallQuote partQuote = quote.ApplicablePartQuotes[i];
                if (partQuote != null && partQuote.NewComponent != null)
                {
                    // This clears the draft slot by type, even if the part in the draft differs
                    // from the quoted part. Null entries in the quote are skipped.
                    ClearPart(partQuote.NewComponent.ComponentType);
                }
            }
        }

        public PcComponentDefinition GetPart(PcComponentType type)
        {
            selectedParts.TryGetValue(type, out PcComponentDefinition component);
            return component;
        }

        public IReadOnlyList<PcComponentDefinition> GetAllSelectedParts()
        {
            List<PcComponentDefinition> result = new List<PcComponentDefinition>();

            // The result follows the order of RequiredTypes, not the order parts were chosen, and
            // it is a new list on each call.
            for (int i = 0; i < RequiredTypes.Length; i++)
            {
                var component = GetPart(RequiredTypes[i]);
                if (component != null)
                    result.Add(component);
            }

            return result;
        }

        public static IReadOnlyList<PcComponentType> GetRequiredTypes()
        {
            // The shared static array is returned, so every caller sees the same instance.
            return RequiredTypes;
        }

        private static bool IsRequiredType(PcComponentType type)
        {
            for (int i = 0; i < RequiredTypes.Length; i++)
            {
                if (RequiredTypes[i] == type)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// One row shown in the important PC part preview popup.
    /// It mirrors the selected component without changing PC cost or install rules.
    /// </summary>
    public sealed class BuildPartPreviewModel
    {
        /// <summary>
        /// Component category used to resolve an icon in the preview row.
        /// </summary>
        public PcComponentType ComponentType { get; set; }

        /// <summary>
        /// Text-only category label. Image icon rendering is intentionally handled outside this model.
        /// </summary>
        public string CategoryText { get; set; } = "-";
        public string ComponentNameText { get; set; } = "-";
        public string QualityText { get; set; } = "-";
        public string TraitText { get; set; } = string.Empty;

        /// <summary>
        /// Quality used only by the UI filled-star display. 0 means no stars and 1 means five filled stars.
        /// </summary>
        public float Quality01 { get; set; }

        public bool WasSkipped { get; set; }
        public PcComponentInstallFailureReason SkipReason { get; set; }
    }
}
