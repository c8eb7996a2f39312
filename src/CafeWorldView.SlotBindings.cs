/*
 * Turns PC table markers in the scene into runtime slot and table bindings, and picks which prefab
 * and sprite each slot shows. RebuildSlotBindings hides and clears all previous state. It then
 * walks every marker and takes the marker's active layout. It validates up to three slots in that
 * layout and skips any runtime slot index that is already taken. A table binding is created for a
 * marker only when its first slot is accepted, and the slots are finally sorted by index. The
 * Resolve helpers apply a fixed order of fallbacks, and each Warn*Once helper uses a per-slot set
 * so a slot logs a given warning at most once until the next rebuild. The nested classes hold
 * pending money bursts, shared table furniture with its sorting order, and per-slot PC state.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace InternetCafeIdle
{
    public sealed partial class CafeWorldView : MonoBehaviour, ICustomerWalkDistanceSource
    {
        /// <summary>
        /// Rebuilds everything from the markers. HideAllSlots must run before the two lists are
        /// cleared, because it reaches the furniture and PCs only through the old bindings. If the
        /// lists were cleared first, those objects would stay visible with nothing left to hide
        /// them.
        /// </summary>
        private void RebuildSlotBindings()
        {
            NormalizeWorldSortingSettings();
            ClearCustomerSeatForegroundSlots();
            HideAllSlots();
            slotBindings.Clear();
            tableBindings.Clear();
            tableShownTracker.Reset();
            // The vending machine cache is only marked invalid here, so it is rebuilt lazily
            // rather than during this pass.
            vendingMachineCacheValid = false;
            // -1 means that no slot is currently lifted by hover.
            hoverLiftSlotIndex = -1;
            // The warning sets are emptied so that a fresh rebuild can log each slot's problems
            // again.
            warnedMissingVisualSlots.Clear();
            warnedMissingScreenSlots.Clear();
            warnedFallbackScreenSlots.Clear();
            warnedMissingMouseFramesSlots.Clear();
            // This set spans all markers, so a runtime index used on two different tables is also
            // caught. The first slot to claim an index, in marker order, keeps it.
            HashSet<int> activeSlotIndexes = new HashSet<int>();

            // An explicit marker list wins when it has at least one entry. Otherwise every marker
            // under this object is collected, inactive ones included because of the true argument.
            IReadOnlyList<CafeWorldPcSlotMarker> markers = slotMarkers != null && slotMarkers.Count > 0
                ? slotMarkers
                : GetComponentsInChildren<CafeWorldPcSlotMarker>(true);

            for (int markerIndex = 0; markerIndex < markers.Count; markerIndex++)
            {
                CafeWorldPcSlotMarker marker = markers[markerIndex];
                if (marker == null)
                {
                    continue;
                }

                CafeWorldPcTableLayout layout;
                string markerError;
                // If a marker has no usable layout, it is logged and skipped as a whole, and none
                // of its slots are bound.
                if (!marker.TryGetActiveLayout(out layout, out markerError))
                {
                    Debug.LogWarning("CafeWorldView skipped table marker " + marker.name + ": " + markerError + ".", marker);
                    continue;
                }

                CafeWorldPcTableBinding tableBinding = null;
                // A layout holds at most three local slots, 0 to 2. Empty entries are skipped
                // silently and do not count as errors.
                for (int slotIndex = 0; slotIndex < 3; slotIndex++)
                {
                    CafeWorldPcSlotEntry slot = layout.GetSlot(slotIndex);
                    if (slot == null || slot.IsEmpty)
                    {
                        continue;
                    }

                    // The marker maps its local slot position to the global slot index used
                    // everywhere else in the view.
                    int runtimeSlotIndex = marker.GetRuntimeSlotIndex(slotIndex);
                    string slotError;
                    // TryValidate receives true for any layout other than the marker's BackLayout.
                    if (!slot.TryValidate(layout != marker.BackLayout, out slotError))
                    {
                        Debug.LogWarning(
                            "CafeWorldView skipped runtime slot " + runtimeSlotIndex + " on table " + marker.name + ": " + slotError + ".",
                            slot.DebugOwner != null ? slot.DebugOwner : marker);
                        continue;
                    }

                    // HashSet.Add returns false when the index is already present. Because this
                    // check runs after validation, an invalid slot never claims an index that a
                    // later valid slot could use.
                    if (!activeSlotIndexes.Add(runtimeSlotIndex))
                    {
                        Debug.LogWarning(
                            "CafeWorldView found a duplicate runtime slot index: " + runtimeSlotIndex + ".",
                            slot.DebugOwner != null ? slot.DebugOwner : marker);
                        continue;
                    }

                    bool usesBackLayout = layout == marker.BackLayout;
                    // The table binding is created lazily, so a marker whose slots all fail
                    // produces no table. The table's depth comes from this first accepted slot's
                    // spawn point with a zero offset, plus tableSortingOffset. Every later slot on
                    // the same marker shares this one binding.
                    if (tableBinding == null)
                    {
                        int tableBaseSortingOrder = GetSlotDepthBaseSortingOrder(
                            slot,
                            marker.SharedFurnitureObjects,
                            usesBackLayout,
                            slot.SpawnPoint,
                            Vector3.zero);
                        tableBinding = new CafeWorldPcTableBinding(
                            marker.SharedFurnitureObjects,
                            tableBaseSortingOrder + tableSortingOffset,
                            marker.SlotIndex);
                        tableBindings.Add(tableBinding);
                    }

                    // The marker's shared furniture is passed to both the table and the slot depth
                    // calculations, so both measure against the same objects.
                    slotBindings.Add(CreateSlotBinding(runtimeSlotIndex, slot, tableBinding, usesBackLayout, marker.SharedFurnitureObjects));
                }
            }

            // Marker order and runtime indices need not agree. Sorting makes slotBindings ascend
            // by SlotIndex, for example 4, 0, 2 becomes 0, 2, 4.
            slotBindings.Sort((left, right) => left.SlotIndex.CompareTo(right.SlotIndex));

            if (slotBindings.Count == 0)
            {
                // warnedNoSlots is not reset in this method, so this warning fires once no matter
                // how many rebuilds find no slots.
                WarnNoSlotsOnce();
            }
        }

        /// <summary>
        /// Builds one slot binding and decides where its spawned PC is parented and what local pose
        /// it gets.
        /// </summary>
        private CafeWorldPcSlotBinding CreateSlotBinding(
            int slotIndex,
            CafeWorldPcSlotEntry slot,
            CafeWorldPcTableBinding tableBinding,
            bool usesBackLayout,
            GameObject[] sharedFurnitureObjects)
        {
            GameObject sceneTemplate = slot.SceneTemplate;
            Transform templateTransform = sceneTemplate != null ? sceneTemplate.transform : null;
            Transform spawnPoint = slot.SpawnPoint;
            Transform spawnParent = null;
            Vector3 localPosition = Vector3.zero;
            Quaternion localRotation = Quaternion.identity;
            Vector3 localScale = Vector3.one;
            // There are three cases for placement. If the spawn point is the template itself, the
            // PC takes the template's parent and copies its local pose, so it appears exactly
            // where the template was. If only a separate spawn point exists, the PC is parented
            // under it with an identity pose. If only a template exists, its parent and pose are
            // used. With neither, the parent stays null and the pose stays identity.
            if (spawnPoint != null && templateTransform != null && spawnPoint == templateTransform)
            {
                spawnParent = templateTransform.parent;
                localPosition = templateTransform.localPosition;
                localRotation = templateTransform.localRotation;
                localScale = templateTransform.localScale;
            }
            else if (spawnPoint != null)
            {
                spawnParent = spawnPoint;
            }
            else if (templateTransform != null)
            {
                spawnParent = templateTransform.parent;
                localPosition = templateTransform.localPosition;
                localRotation = templateTransform.localRotation;
                localScale = templateTransform.localScale;
            }

            // The fallback sprite is the first sprite under the template that does not come from
            // either screen renderer. This keeps screen art from being used as the PC's fallback
            // image.
            Sprite fallbackSprite = TryGetFirstSprite(
                sceneTemplate,
                slot.ScreenRenderer,
                slot.LargeScreenRenderer,
                out Sprite templateSprite)
                    ? templateSprite
                    : null;

            if (sceneTemplate != null)
            {
                // The template is hidden only after its sprite has been read. It stays in the
                // scene as a source prefab and is never shown directly.
                sceneTemplate.SetActive(false);
            }

            // The slot's own depth is measured from spawnParent and localPosition. This can differ
            // from the table depth, which was measured from the first slot's spawn point only.
            return new CafeWorldPcSlotBinding(
                slotIndex,
                slot.DebugOwner,
                spawnParent,
                sceneTemplate,
                slot.ScreenRenderer,
                slot.LargeScreenRenderer,
                slot.MouseRenderer,
                slot.FurnitureObjects,
                tableBinding,
                usesBackLayout,
                fallbackSprite,
                localPosition,
                localRotation,
                localScale,
                slot.CustomerSeatPoint,
                slot.CustomerStandPoint,
                slot.CustomerApproachPoint,
                GetSlotDepthBaseSortingOrder(slot, sharedFurnitureObjects, usesBackLayout, spawnParent, localPosition),
                tableSortingOffset,
                pcSortingOffset,
                seatedCustomerSortingOffset,
                chairSortingOffset,
                moneySortingOffset);
        }

        /// <summary>
        /// Returns null when there is no visual set or when the set has no entry for the class.
        /// </summary>
        private CafeWorldPcClassVisual ResolveClassVisual(PcComponentClass classId)
        {
            return visualSet != null && visualSet.TryGetVisual(classId, out CafeWorldPcClassVisual visual)
                ? visual
                : null;
        }

        /// <summary>
        /// The prefab is chosen in this order: the class prefab, then the visual set's default
        /// prefab, then the slot's scene template. It returns null only when all three are missing.
        /// </summary>
        private GameObject ResolvePrefab(CafeWorldPcClassVisual classVisual, CafeWorldPcSlotBinding slotBinding)
        {
            if (classVisual != null && classVisual.Prefab != null)
            {
                return classVisual.Prefab;
            }

            if (visualSet != null && visualSet.DefaultPcPrefab != null)
            {
                return visualSet.DefaultPcPrefab;
            }

            return slotBinding != null ? slotBinding.TemplateObject : null;
        }

        /// <summary>
        /// For back-layout slots, the back override is tried first and then the template's fallback
        /// sprite. If both are missing, the back slot falls through to the front chain. That chain
        /// is the class SpriteOverride, then a dashboard icon if the fallback is enabled, and
        /// finally the slot's fallback sprite.
        /// </summary>
        private Sprite ResolveSprite(
            DashboardPcSlotViewModel model,
            PcVisualDefaults visualDefaults,
            CafeWorldPcClassVisual classVisual,
            CafeWorldPcSlotBinding slotBinding)
        {
            if (slotBinding != null && slotBinding.UsesBackLayout)
            {
                if (classVisual != null && classVisual.BackSpriteOverride != null)
                {
                    return classVisual.BackSpriteOverride;
                }

                if (slotBinding.FallbackSprite != null)
                {
                    return slotBinding.FallbackSprite;
                }
            }

            if (classVisual != null && classVisual.SpriteOverride != null)
            {
                return classVisual.SpriteOverride;
            }

            // When the visual set turns off the dashboard fallback and no override matched, the
            // method returns null.
            if (!ShouldApplyDashboardSpriteFallback())
            {
                return null;
            }

            Sprite dashboardSprite = null;
            // Complete models get the dashboard icon for their VisualClass. Otherwise the generic
            // slot icon from the visual defaults is used, with the template sprite passed in as
            // that icon's fallback.
            if (model != null && model.IsComplete)
            {
                dashboardSprite = PcIconVisualResolver.ResolveDashboardPcSlotIcon(
                    visualDefaults,
                    true,
                    model.VisualClass,
                    false);
            }
            else if (visualDefaults != null)
            {
                dashboardSprite = visualDefaults.GetPcSlotIcon(
                    true,
                    model != null && model.IsComplete,
                    slotBinding != null ? slotBinding.FallbackSprite : null);
            }

            // If the dashboard path produced nothing, for example because visualDefaults is null,
            // the template's fallback sprite is used. That value may itself be null.
            return dashboardSprite != null
                ? dashboardSprite
                : slotBinding != null ? slotBinding.FallbackSprite : null;
        }

        /// <summary>
        /// A sprite is applied when the class has a SpriteOverride. It is also applied when the
        /// class has no prefab and the dashboard fallback is on. A class prefab with no override
        /// therefore keeps the prefab's own art.
        /// </summary>
        private bool ShouldApplySprite(CafeWorldPcClassVisual classVisual)
        {
            if (classVisual != null && classVisual.SpriteOverride != null)
            {
                return true;
            }

            return (classVisual == null || classVisual.Prefab == null) && ShouldApplyDashboardSpriteFallback();
        }

        private bool ShouldApplyDashboardSpriteFallback()
        {
            // A missing visual set counts as enabled, so a scene without one still shows dashboard
            // icons.
            return visualSet == null || visualSet.ApplyDashboardSpriteWhenNoOverride;
        }

        private void HideAllPcs()
        {
            for (int index = 0; index < slotBindings.Count; index++)
            {
                slotBindings[index].HidePc();
            }
        }

        /// <summary>
        /// Advances each slot's screen animation by the same frame delta.
        /// </summary>
        private void TickPcScreens(float deltaTime)
        {
            for (int index = 0; index < slotBindings.Count; index++)
            {
                slotBindings[index].TickScreen(deltaTime);
            }
        }

        /// <summary>
        /// Advances each slot's mouse animation by the same frame delta.
        /// </summary>
        private void TickPcMice(float deltaTime)
        {
            for (int index = 0; index < slotBindings.Count; index++)
            {
                slotBindings[index].TickMouse(deltaTime);
            }
        }

        /// <summary>
        /// Turns off all table furniture and all slot furniture, and hides every spawned PC. It
        /// acts only on bindings still held in the lists.
        /// </summary>
        private void HideAllSlots()
        {
            for (int index = 0; index < tableBindings.Count; index++)
            {
                tableBindings[index].SetFurnitureActive(false);
            }

            for (int index = 0; index < slotBindings.Count; index++)
            {
                slotBindings[index].SetFurnitureActive(false);
                slotBindings[index].HidePc();
            }
        }

        /// <summary>
        /// Linear scan by SlotIndex. Returns null when no binding has the index.
        /// </summary>
        private CafeWorldPcSlotBinding FindSlotBinding(int slotIndex)
        {
            for (int index = 0; index < slotBindings.Count; index++)
            {
                CafeWorldPcSlotBinding binding = slotBindings[index];
                if (binding != null && binding.SlotIndex == slotIndex)
                {
                    return binding;
                }
            }

            return null;
        }

        private void WarnNoSlotsOnce()
        {
            if (warnedNoSlots)
            {
                return;
            }

            warnedNoSlots = true;
            Debug.LogWarning("CafeWorldView has no explicit CafeWorld PC slots assigned.", this);
        }

        private void WarnMissingVisualOnce(CafeWorldPcSlotBinding binding)
        {
            // The check is skipped when warnMissingPcVisuals is off. Otherwise HashSet.Add
            // returning false on a repeat makes each slot log at most once until the next rebuild
            // clears the set.
            if (!warnMissingPcVisuals || binding == null || !warnedMissingVisualSlots.Add(binding.SlotIndex))
            {
                return;
            }

            Debug.LogWarning(
                "CafeWorldView slot " + binding.SlotIndex + " needs either a class prefab, Visual Set default prefab, or scene template to spawn a CafeWorld PC.",
                binding.DebugOwner != null ? binding.DebugOwner : transform);
        }

        private void WarnMissingScreenOnce(CafeWorldPcSlotBinding binding)
        {
            if (binding == null || !warnedMissingScreenSlots.Add(binding.SlotIndex))
            {
                return;
            }

            Debug.LogWarning(
                "CafeWorldView slot " + binding.SlotIndex + " has configured screen visuals but its slot marker/reference has no valid Screen Renderer assigned under Scene Template.",
                binding.DebugOwner != null ? binding.DebugOwner : transform);
        }

        private void WarnFallbackScreenOnce(CafeWorldPcSlotBinding binding)
        {
            if (binding == null || !warnedFallbackScreenSlots.Add(binding.SlotIndex))
            {
                return;
            }

            // The message names whichever renderer the slot asked for, so it states what is
            // missing rather than what is currently used.
            string requestedRendererName = binding.RequestsLargeScreen ? "Large Screen Renderer" : "Normal Screen Renderer";
            Debug.LogWarning(
                "CafeWorldView slot " + binding.SlotIndex + " is using its fallback screen because the requested " + requestedRendererName + " reference is missing under Scene Template.",
                binding.DebugOwner != null ? binding.DebugOwner : transform);
        }

        private void WarnMissingMouseFramesOnce(CafeWorldPcSlotBinding binding, PcComponentClass classId)
        {
            if (binding == null || !warnedMissingMouseFramesSlots.Add(binding.SlotIndex))
            {
                return;
            }

            Debug.LogWarning(
                "CafeWorldView slot " + binding.SlotIndex + " has no "
                + (binding.UsesBackLayout ? "Back" : "Front")
                + " mouse frames for PC class " + classId + ". The scene Mouse Renderer sprite will remain static.",
                binding.DebugOwner != null ? binding.DebugOwner : transform);
        }

        /// <summary>
        /// Returns the first non-null model whose SlotIndex matches. It returns null for a null
        /// list or when nothing matches.
        /// </summary>
        private static DashboardPcSlotViewModel FindSlotModel(IReadOnlyList<DashboardPcSlotViewModel> models, int slotIndex)
        {
            if (models == null)
            {
                return null;
            }

            for (int index = 0; index < models.Count; index++)
            {
                DashboardPcSlotViewModel model = models[index];
                if (model != null && model.SlotIndex == slotIndex)
                {
                    return model;
                }
            }

            return null;
        }

        private static bool TryGetFirstSprite(GameObject target, SpriteRenderer firstExcludedRenderer, SpriteRenderer secondExcludedRenderer, out Sprite sprite)
        {
            sprite = null;
            if (target == null)
            {
                return false;
            }

            // Inactive children are included, and the search order is Unity's
            // GetComponentsInChildren order, which starts with the target itself. Renderers
            // without a sprite or matching either excluded renderer are skipped.
            SpriteRenderer[] renderers = target.GetComponentsInChildren<SpriteRenderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                SpriteRenderer renderer = renderers[index];
                if (renderer == null || renderer.sprite == null || renderer == firstExcludedRenderer || renderer == secondExcludedRenderer)
                {
                    continue;
                }

                sprite = renderer.sprite;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects money to be shown as bills, either for one PC slot or for a vending machine.
        /// Machine bursts use SlotIndex -1 and slot bursts leave Machine null. Amount starts at
        /// zero.
        /// </summary>
        private sealed class PendingMoneyBillBurst
        {
            public PendingMoneyBillBurst(int slotIndex)
            {
                SlotIndex = slotIndex;
                Amount = BigDouble.Zero;
            }

            public PendingMoneyBillBurst(CafeWorldVendingMachineView machine)
            {
                SlotIndex = -1;
                Machine = machine;
                Amount = BigDouble.Zero;
            }

            public int SlotIndex { get; }

            public BigDouble Amount { get; set; }

            public float NextSpawnTime { get; set; }

            public bool IsManual { get; set; }

            public CafeWorldVendingMachineView Machine { get; }
        }

        /// <summary>
        /// Shared furniture for one marker's table. It writes a single sorting order to every
        /// SpriteRenderer under those objects, inactive ones included. This happens at construction
        /// and again after every activation change.
        /// </summary>
        private sealed class CafeWorldPcTableBinding
        {
            private readonly GameObject[] furnitureObjects;
            private readonly int sortingOrder;

            public CafeWorldPcTableBinding(GameObject[] furnitureObjects, int sortingOrder, int slotBase)
            {
                this.furnitureObjects = furnitureObjects;
                this.sortingOrder = sortingOrder;
                // SlotBase is the marker's SlotIndex, not the runtime index of any particular
                // slot.
                SlotBase = slotBase;
                ApplySortingOrder();
            }

            public int SlotBase { get; }

            public int SortingOrder => sortingOrder;

            public bool IsFurnitureActive { get; private set; }

            public void SetFurnitureActive(bool active)
            {
                // The requested state is recorded even when there is no furniture array.
                IsFurnitureActive = active;

                if (furnitureObjects == null)
                {
                    return;
                }

                for (int index = 0; index < furnitureObjects.Length; index++)
                {
                    GameObject furnitureObject = furnitureObjects[index];
                    // An object is toggled only when its own active flag differs from the request,
                    // so repeated calls cause no extra activation events.
                    if (furnitureObject != null && furnitureObject.activeSelf != active)
                    {
                        furnitureObject.SetActive(active);
                    }
                }

                // Sorting is applied again after activation because the hierarchy is walked fresh
                // on each call.
                ApplySortingOrder();
            }

            private void ApplySortingOrder()
            {
                if (furnitureObjects == null)
                {
                    return;
                }

                for (int index = 0; index < furnitureObjects.Length; index++)
                {
                    GameObject furnitureObject = furnitureObjects[index];
                    if (furnitureObject == null)
                    {
                        continue;
                    }

                    SpriteRenderer[] renderers = furnitureObject.GetComponentsInChildren<SpriteRenderer>(true);
                    for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                    {
                        if (renderers[rendererIndex] != null)
                        {
                            renderers[rendererIndex].sortingOrder = sortingOrder;
                        }
                    }
                }
            }
        }

        private sealed partial class CafeWorldPcSlotBinding
        {
            private readonly Transform spawnParent;
            private readonly SpriteRenderer mouseRenderer;
            private readonly GameObject[] furnitureObjects;
            private readonly CafeWorldPcTableBinding tableBinding;
            private readonly bool usesBackLayout;
            private readonly Vector3 localPosition;
            private readonly Quaternion localRotation;
            private readonly Vector3 localScale;
            private readonly Vector3 mouseLocalPosition;
            private readonly Sprite fallbackMouseSprite;
            private readonly Transform customerSeatPoint;
            private readonly Transform customerStandPoint;
            private readonly Transform customerApproachPoint;
            /// <summary>
            /// These child index paths locate the normal and large screen renderers inside a
            /// spawned instance.
            /// </summary>
            private readonly int[] normalScreenRendererChildIndexPath;
            private readonly int[] largeScreenRendererChildIndexPath;
            private readonly int slotBaseSortingOrder;
            private readonly int tableSortingOrder;
            private readonly int seatedCustomerSortingOrder;
            private readonly int pcSortingOrder;
            private readonly int chairSortingOrder;
            private readonly int moneySortingOrder;
            private readonly int moneyForegroundSortingOrder;
            /// <summary>
            /// This is the PC object spawned for this slot. currentPrefab records which prefab it
            /// came from.
            /// </summary>
            private GameObject currentInstance;
            private GameObject currentPrefab;
            private SpriteRenderer normalScreenRenderer;
            private SpriteRenderer largeScreenRenderer;
            private SpriteRenderer screenRenderer;
            private CafeWorldPcVisualSet screenVisualSet;
            private Sprite blackScreenSprite;
            private CafeWorldPcScreenDefinition screenDefinition;
            private CafeWorldPcScreenState screenState;
            /// <summary>
            /// The screen animation position: the elapsed time, the current frame, and how many
            /// frames are usable.
            /// </summary>
            private float screenFrameTimerSeconds;
            private int screenFrameIndex;
            private int screenValidFrameCount;
            private bool requestsLargeScreen;
            private CafeWorldPcScreenSize requestedScreenSize;
            private CafeWorldPcScreenSize servedScreenSize;
            private CafeWorldPcScreenUsage screenUsage;
            private string acquiredScreenName;
            private bool hasAuthoredScreenTransforms;
            private Vector3 authoredNormalScreenLocalPosition;
            private Vector3 authoredLargeScreenLocalPosition;
            private Vector2 screenOffsetPixels;
            private Vector2Int screenGlassPixels;
            private Vector2 fittedScreenPixels;
            private bool isUsingFallbackScreenRenderer;
            private CafeWorldMouseFrameSet mouseFrames;
            /// <summary>
            /// Each binding has its own random source for mouse timing.
            /// </summary>
            private readonly System.Random mouseRandom;
            private float mouseFrameTimerSeconds;
            private float mousePhaseRemainingSeconds;
            private int mouseFrameIndex;
            private bool mouseInUse;
            private bool mouseMoving;
            private Vector2 hoverLiftPixels;
            private Vector2 pressPixels;
            private bool isPressed;

            /// <summary>
            /// This is the global runtime slot index that the list is sorted and searched by.
            /// </summary>
            public int SlotIndex { get; }

            /// <summary>
            /// This object is used as the context for this slot's log messages.
            /// </summary>
            public Object DebugOwner { get; }

            public GameObject TemplateObject { get; }

            public Sprite FallbackSprite { get; }

            /// <summary>
            /// activeInHierarchy is used, so a PC under an inactive parent counts as not active.
            /// </summary>
            public bool HasActivePc => currentInstance != null && currentInstance.activeInHierarchy;

            public bool HasScreenRenderer => screenRenderer != null;

            public bool RequestsLargeScreen => requestsLargeScreen;

            public bool IsUsingFallbackScreenRenderer => isUsingFallbackScreenRenderer;

            public bool UsesBackLayout => usesBackLayout;

            public int SeatedCustomerSortingOrder => seatedCustomerSortingOrder;

            public int MoneySortingOrder => moneySortingOrder;

            public int MoneyForegroundSortingOrder => moneyForegroundSortingOrder;
        }
    }
}
