/*
 * Shows, moves and hides a shared tooltip while the pointer hovers a UI element, taking content
 * from serialized strings or from an ITooltipProvider on the same GameObject. Pointer events,
 * LateUpdate polling and two one-frame-delayed coroutines all end in ReconcileTooltipAtPointer. It
 * raycasts at the pointer, checks that the top hit lies under this trigger, then walks up from
 * that hit to the nearest active trigger with content, so nested triggers yield to the innermost
 * one. A hoverStateVersion counter is bumped on each hover change so a delayed coroutine started
 * earlier does nothing. Raycast results are cached in static fields shared by every trigger, while
 * InternetCafeUiRoot does the actual display and tracks which trigger owns the tooltip.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Pairs an old and new icon for comparison. HasContent is computed in the constructor, so
    /// default (None) has both icons null and HasContent false.
    /// </summary>
    public readonly struct TooltipIconCompareContent
    {
        public TooltipIconCompareContent(Sprite oldIcon, Sprite newIcon)
        {
            OldIcon = oldIcon;
            NewIcon = newIcon;
            // Uses Unity's overloaded null check, so a destroyed sprite counts as missing.
            HasContent = oldIcon != null || newIcon != null;
        }

        public static TooltipIconCompareContent None => default;

        public Sprite OldIcon { get; }
        public Sprite NewIcon { get; }
        public bool HasContent { get; }
    }

    public sealed class TooltipTriggerView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
    {
        [SerializeField, Tooltip("Static tooltip title used when no dynamic provider is enabled or available.")]
        private string tooltipTitle;

        [SerializeField, TextArea, Tooltip("Static tooltip body used when no dynamic provider is enabled or available.")]
        private string tooltipBody;

        [SerializeField, Tooltip("Reads tooltip content from an ITooltipProvider component on this GameObject when available.")]
        private bool useDynamicProvider;

        /// <summary>
        /// Re-resolved on every content query while useDynamicProvider is set.
        /// </summary>
        private ITooltipProvider dynamicProvider;
        private InternetCafeUiRoot uiRoot;
        private RectTransform anchorRect;
        private Canvas parentCanvas;
        /// <summary>
        /// Set only through SetTooltipContent and replaced by None whenever a dynamic provider
        /// supplies the text.
        /// </summary>
        private TooltipIconCompareContent tooltipIconCompareContent;
        /// <summary>
        /// Kept non-negative by SetTooltipMaxWidth and passed unchanged to the UI root on each full
        /// show.
        /// </summary>
        private float tooltipMaxWidth;
        /// <summary>
        /// True while this trigger treats the pointer as hovering; LateUpdate polls only in that
        /// state.
        /// </summary>
        private bool pointerInside;
        private Vector2 lastPointerPosition;
        private Coroutine showRoutine;
        private Coroutine exitRoutine;
        /// <summary>
        /// Each coroutine captures this value at start and exits if it changed, so any hover change
        /// cancels pending work.
        /// </summary>
        private uint hoverStateVersion;
        /// <summary>
        /// Static and shared by all triggers: one reusable result buffer plus a cache of the top
        /// hit, keyed on frame, event system and screen position.
        /// </summary>
        private static readonly List<RaycastResult> RaycastResults = new();
        private static int cachedRaycastFrame = -1;
        private static EventSystem cachedRaycastEventSystem;
        private static Vector2 cachedRaycastPosition;
        private static GameObject cachedTopRaycastTarget;

        private void Awake()
        {
            // Null when this is not on a RectTransform, in which case the anchor test always fails
            // and hovering ends.
            anchorRect = transform as RectTransform;
            ResolveDynamicProvider();
        }

        private void OnEnable()
        {
            // Coroutines are started only in play mode.
            if (!Application.isPlaying)
            {
                return;
            }

            // The pointer may already be over the element with no enter event, so the next-frame
            // show routine polls the real pointer and may adopt the hover.
            InvalidateRaycastCache();
            hoverStateVersion++;
            pointerInside = false;
            RestartShowRoutine(hoverStateVersion, allowPointerAdoption: true);
        }

        private void OnDisable()
        {
            ResetHoverAndHideTooltip();
        }

        private void OnDestroy()
        {
            ResetHoverAndHideTooltip();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Losing focus ends the hover; regaining it re-checks the pointer next frame like
            // OnEnable.
            if (!hasFocus)
            {
                ResetHoverAndHideTooltip();
                return;
            }

            InvalidateRaycastCache();
            hoverStateVersion++;
            RestartShowRoutine(hoverStateVersion, allowPointerAdoption: true);
        }

        /// <summary>
        /// While hovering, polls the device pointer each frame, ending the hover when it leaves the
        /// anchor rect or another element becomes the top hit, even without an exit event.
        /// </summary>
        private void LateUpdate()
        {
            if (!pointerInside)
            {
                return;
            }

            if (anchorRect == null || !TryGetCurrentPointerPosition(out Vector2 screenPosition))
            {
                ResetHoverAndHideTooltip();
                return;
            }

            lastPointerPosition = screenPosition;
            if (!IsPointerInsideAnchor(screenPosition))
            {
                ResetHoverAndHideTooltip();
                return;
            }

            ReconcileTooltipAtPointer(lastPointerPosition);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Show is deferred one frame without adoption, since the event already supplies the
            // position; stopping the exit routine cancels a pending hide from a brief exit.
            hoverStateVersion++;
            pointerInside = true;
            lastPointerPosition = eventData != null ? eventData.position : Vector2.zero;
            InvalidateRaycastCache();
            StopExitRoutine();
            RestartShowRoutine(hoverStateVersion, allowPointerAdoption: false);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // The hide is deferred one frame so HideAfterConfirmedExit can check whether the
            // pointer really left.
            hoverStateVersion++;
            pointerInside = false;
            InvalidateRaycastCache();
            StopShowRoutine();
            RestartExitRoutine(hoverStateVersion);
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            if (eventData == null)
            {
                return;
            }

            // A move with no preceding enter re-adopts the hover and cancels any pending exit.
            if (!pointerInside)
            {
                hoverStateVersion++;
                pointerInside = true;
                StopExitRoutine();
            }

            lastPointerPosition = eventData.position;
            ReconcileTooltipAtPointer(lastPointerPosition);
        }

        public void SetTooltipContent(string title, string body)
        {
            SetTooltipContent(title, body, TooltipIconCompareContent.None);
        }

        public void SetTooltipContent(string title, string body, TooltipIconCompareContent iconCompareContent)
        {
            // Null title or body becomes empty; a visible tooltip is refreshed with the new
            // content at once.
            tooltipTitle = title ?? string.Empty;
            tooltipBody = body ?? string.Empty;
            tooltipIconCompareContent = iconCompareContent;
            if (pointerInside)
            {
                RefreshVisibleTooltipContent();
            }
        }

        public void SetTooltipMaxWidth(float maxWidth)
        {
            // Negative widths clamp to 0.
            tooltipMaxWidth = Mathf.Max(0f, maxWidth);
        }

        /// <summary>
        /// Forces a full content push. When no EventSystem exists the preference check is skipped
        /// and the tooltip is shown anyway.
        /// </summary>
        private void RefreshVisibleTooltipContent()
        {
            if (!HasTooltipContent())
            {
                HideTooltipPresentation();
                return;
            }

            if (TryResolvePreferredTooltipTrigger(lastPointerPosition, out TooltipTriggerView preferredTrigger) && preferredTrigger != this)
            {
                HideTooltipPresentation();
                return;
            }

            ShowTooltip(lastPointerPosition, forceContentRefresh: true);
        }

        /// <summary>
        /// A top hit outside this trigger ends the hover entirely. A hit inside that prefers
        /// another trigger (a nested child with content, or this one having none) only hides the
        /// tooltip, keeping pointerInside so polling continues.
        /// </summary>
        private void ReconcileTooltipAtPointer(Vector2 screenPosition)
        {
            if (!TryGetTopRaycastTarget(screenPosition, out GameObject topRaycastTarget) || topRaycastTarget == null || !IsTargetWithinTrigger(topRaycastTarget))
            {
                ResetHoverAndHideTooltip();
                return;
            }

            TooltipTriggerView preferredTrigger = ResolvePreferredTooltipTrigger(topRaycastTarget);
            if (preferredTrigger != this)
            {
                HideTooltipPresentation();
                return;
            }

            ShowTooltip(screenPosition);
        }

        /// <summary>
        /// A full show is sent when forced or when the UI root does not list this trigger as owner;
        /// otherwise only the position is updated. With no UI root nothing happens and hover state
        /// is kept.
        /// </summary>
        private void ShowTooltip(Vector2 screenPosition, bool forceContentRefresh = false)
        {
            if (!TryGetTooltipContent(out string title, out string body, out TooltipIconCompareContent iconCompareContent))
            {
                HideTooltipPresentation();
                return;
            }

            InternetCafeUiRoot resolvedUiRoot = ResolveUiRoot();
            if (resolvedUiRoot == null)
            {
                return;
            }

            if (forceContentRefresh || !resolvedUiRoot.IsTooltipOwner(this))
            {
                resolvedUiRoot.ShowTooltip(this, title, body, iconCompareContent, screenPosition, anchorRect, tooltipMaxWidth);
                return;
            }

            resolvedUiRoot.MoveTooltip(this, screenPosition, anchorRect);
        }

        private bool HasTooltipContent()
        {
            return TryGetTooltipContent(out _, out _, out _);
        }

        /// <summary>
        /// A dynamic provider overrides both strings even if they are empty, and clears the icons.
        /// Content exists when either string has non-whitespace text, so title " " with body ""
        /// gives false.
        /// </summary>
        private bool TryGetTooltipContent(out string title, out string body, out TooltipIconCompareContent iconCompareContent)
        {
            title = tooltipTitle;
            body = tooltipBody;
            iconCompareContent = tooltipIconCompareContent;

            if (useDynamicProvider)
            {
                ResolveDynamicProvider();
                if (dynamicProvider != null)
                {
                    title = dynamicProvider.GetTooltipTitle();
                    body = dynamicProvider.GetTooltipBody();
                    iconCompareContent = TooltipIconCompareContent.None;
                }
            }

            return !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(body);
        }

        /// <summary>
        /// Returns false only when no EventSystem exists; a raycast that hits nothing still returns
        /// true with a null trigger.
        /// </summary>
        private bool TryResolvePreferredTooltipTrigger(Vector2 screenPosition, out TooltipTriggerView preferredTrigger)
        {
            if (!TryGetTopRaycastTarget(screenPosition, out GameObject topRaycastTarget))
            {
                preferredTrigger = null;
                return false;
            }

            preferredTrigger = ResolvePreferredTooltipTrigger(topRaycastTarget);
            return true;
        }

        /// <summary>
        /// The walk starts at the hit itself. Over a button with its own trigger inside a panel
        /// trigger, the button's trigger wins; if it has no content, the panel's wins.
        /// </summary>
        private static TooltipTriggerView ResolvePreferredTooltipTrigger(GameObject topRaycastTarget)
        {
            for (Transform current = topRaycastTarget != null ? topRaycastTarget.transform : null; current != null; current = current.parent)
            {
                if (current.TryGetComponent(out TooltipTriggerView candidate) &&
                    candidate != null &&
                    candidate.isActiveAndEnabled &&
                    candidate.gameObject.activeInHierarchy &&
                    candidate.HasTooltipContent())
                {
                    return candidate;
                }
            }

            return null;
        }

        private bool IsTargetWithinTrigger(GameObject topRaycastTarget)
        {
            if (topRaycastTarget == null)
            {
                return false;
            }

            Transform target = topRaycastTarget.transform;
            return target == transform || target.IsChildOf(transform);
        }

        /// <summary>
        /// Returns false only without an EventSystem; nothing under the pointer gives true with a
        /// null target. Repeated calls in one frame at the same position reuse the cached hit.
        /// </summary>
        private static bool TryGetTopRaycastTarget(Vector2 screenPosition, out GameObject topRaycastTarget)
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null)
            {
                topRaycastTarget = null;
                return false;
            }

            if (cachedRaycastFrame == Time.frameCount &&
                cachedRaycastEventSystem == eventSystem &&
                cachedRaycastPosition == screenPosition)
            {
                topRaycastTarget = cachedTopRaycastTarget;
                return true;
            }

            var eventData = new PointerEventData(eventSystem)
            {
                position = screenPosition
            };
            RaycastResults.Clear();
            eventSystem.RaycastAll(eventData, RaycastResults);

            topRaycastTarget = null;
            // RaycastAll sorts its results, so the first entry with a GameObject is the topmost
            // hit.
            for (int i = 0; i < RaycastResults.Count; i++)
            {
                if (RaycastResults[i].gameObject == null)
                {
                    continue;
                }

                topRaycastTarget = RaycastResults[i].gameObject;
                break;
            }

            // Cleared again so the static buffer holds no references between calls.
            RaycastResults.Clear();
            cachedRaycastFrame = Time.frameCount;
            cachedRaycastEventSystem = eventSystem;
            cachedRaycastPosition = screenPosition;
            cachedTopRaycastTarget = topRaycastTarget;
            return true;
        }

        private static void InvalidateRaycastCache()
        {
            // A frame of -1 never equals Time.frameCount, so the cache cannot match until the next
            // raycast.
            cachedRaycastFrame = -1;
            cachedRaycastEventSystem = null;
            cachedTopRaycastTarget = null;
        }

        private bool IsPointerInsideAnchor(Vector2 screenPosition, Camera eventCamera = null)
        {
            if (anchorRect == null)
            {
                return false;
            }

            // Overlay canvases need a null camera for the rectangle test; other render modes use
            // the canvas's world camera.
            Camera resolvedCamera = eventCamera != null ? eventCamera : ResolveEventCamera();
            return RectTransformUtility.RectangleContainsScreenPoint(anchorRect, screenPosition, resolvedCamera);
        }

        private Camera ResolveEventCamera()
        {
            if (parentCanvas == null)
            {
                // Cached once found.
                parentCanvas = GetComponentInParent<Canvas>();
            }

            if (parentCanvas == null || parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return parentCanvas.worldCamera;
        }

        /// <summary>
        /// Tries the Input System mouse, then any current pointer such as touch or pen, then legacy
        /// Input.mousePosition; every path returns true.
        /// </summary>
        private static bool TryGetCurrentPointerPosition(out Vector2 screenPosition)
        {
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                screenPosition = mouse.position.ReadValue();
                return true;
            }

            Pointer pointer = Pointer.current;
            if (pointer != null)
            {
                screenPosition = pointer.position.ReadValue();
                return true;
            }

            Vector3 legacyMousePosition = Input.mousePosition;
            screenPosition = new Vector2(legacyMousePosition.x, legacyMousePosition.y);
            return true;
        }

        private void HideTooltipPresentation()
        {
            ResolveUiRoot()?.HideTooltip(this);
        }

        /// <summary>
        /// Bumping the version also invalidates any coroutine that is about to resume, on top of
        /// stopping both handles.
        /// </summary>
        private void ResetHoverAndHideTooltip()
        {
            hoverStateVersion++;
            StopShowRoutine();
            StopExitRoutine();
            pointerInside = false;
            InvalidateRaycastCache();
            HideTooltipPresentation();
        }

        /// <summary>
        /// Stopping first keeps at most one show routine running.
        /// </summary>
        private void RestartShowRoutine(uint stateVersion, bool allowPointerAdoption)
        {
            StopShowRoutine();
            showRoutine = StartCoroutine(ShowAfterFrame(stateVersion, allowPointerAdoption));
        }

        private void RestartExitRoutine(uint stateVersion)
        {
            StopExitRoutine();
            exitRoutine = StartCoroutine(HideAfterConfirmedExit(stateVersion));
        }

        private void StopShowRoutine()
        {
            if (showRoutine == null)
            {
                return;
            }

            StopCoroutine(showRoutine);
            showRoutine = null;
        }

        private void StopExitRoutine()
        {
            if (exitRoutine == null)
            {
                return;
            }

            StopCoroutine(exitRoutine);
            exitRoutine = null;
        }

        /// <summary>
        /// Waits one frame, then clears its handle since the routine is finishing. With adoption,
        /// the polled pointer must be inside the anchor rect and its top hit under this trigger, or
        /// the tooltip is hidden.
        /// </summary>
        private IEnumerator ShowAfterFrame(uint stateVersion, bool allowPointerAdoption)
        {
            yield return null;
            showRoutine = null;

            if (stateVersion != hoverStateVersion || !isActiveAndEnabled)
            {
                yield break;
            }

            if (allowPointerAdoption)
            {
                if (!TryGetCurrentPointerPosition(out Vector2 screenPosition) ||
                    anchorRect == null ||
                    !IsPointerInsideAnchor(screenPosition) ||
                    !TryGetTopRaycastTarget(screenPosition, out GameObject topRaycastTarget) ||
                    topRaycastTarget == null ||
                    !IsTargetWithinTrigger(topRaycastTarget))
                {
                    pointerInside = false;
                    HideTooltipPresentation();
                    yield break;
                }

                pointerInside = true;
                lastPointerPosition = screenPosition;
            }

            if (pointerInside)
            {
                ReconcileTooltipAtPointer(lastPointerPosition);
            }
        }

        /// <summary>
        /// Does nothing if hover resumed or the version changed. If the pointer is still over this
        /// trigger, the hover is re-adopted under a new version and reconciled instead of hidden.
        /// </summary>
        private IEnumerator HideAfterConfirmedExit(uint stateVersion)
        {
            yield return null;
            exitRoutine = null;

            if (stateVersion != hoverStateVersion || pointerInside)
            {
                yield break;
            }

            if (TryGetCurrentPointerPosition(out Vector2 screenPosition) &&
                anchorRect != null &&
                IsPointerInsideAnchor(screenPosition) &&
                TryGetTopRaycastTarget(screenPosition, out GameObject topRaycastTarget) &&
                topRaycastTarget != null &&
                IsTargetWithinTrigger(topRaycastTarget))
            {
                hoverStateVersion++;
                pointerInside = true;
                lastPointerPosition = screenPosition;
                ReconcileTooltipAtPointer(lastPointerPosition);
                yield break;
            }

            HideTooltipPresentation();
        }

        /// <summary>
        /// Caches the singleton and re-queries it while the cached reference is null or destroyed.
        /// </summary>
        private InternetCafeUiRoot ResolveUiRoot()
        {
            if (uiRoot == null)
            {
                uiRoot = InternetCafeUiRoot.Instance;
            }

            return uiRoot;
        }

        /// <summary>
        /// Cleared first so turning off useDynamicProvider also drops the provider. Takes the first
        /// MonoBehaviour on this GameObject implementing ITooltipProvider, in component order.
        /// </summary>
        private void ResolveDynamicProvider()
        {
            dynamicProvider = null;
            if (!useDynamicProvider)
            {
                return;
            }

            MonoBehaviour[] behaviours = GetComponents<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] is ITooltipProvider provider)
                {
                    dynamicProvider = provider;
                    return;
                }
            }
        }
    }
}
