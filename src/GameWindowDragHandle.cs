using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Makes a 98.css window draggable by its title bar. The handle is an invisible Image sized to
    // the title bar; with raycastTarget on, the GraphicRaycaster delivers drag events to it.
    // Pressing anywhere on a visible draggable window raises it above the other draggable windows.
    [DisallowMultipleComponent]
    public sealed class GameWindowDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        private const string ObjectName = "TitleBarDragArea";

        // Space kept free at the bottom of the work area for the taskbar. Moves snap to a 4px grid
        // so 98.css's integer pixel sizes stay crisp.
        private const float BottomReserve = 110f;
        private const float PixelGrid = 4f;

        // One event-system RaycastAll per press resolves which draggable window is on top under
        // the pointer.
        private static readonly List<GameWindowDragHandle> VisibleHandles = new List<GameWindowDragHandle>();
        private static readonly List<RaycastResult> RaycastHits = new List<RaycastResult>();
        private static PointerEventData raycastPointer;
        private static EventSystem raycastEventSystem;
        /// <summary>
        /// Frame of the last handled press. The first handle to update in a frame claims the press,
        /// and the others skip it.
        /// </summary>
        private static int lastPressFrame = -1;

        private RectTransform window;
        private Vector2 homePosition;
        private Vector2 dragStartPointer;
        private Vector2 dragStartPosition;
        private Vector2 clampedSize;
        private bool dragging;

        /// <summary>
        /// Returns the existing handle when one already targets this window, so repeated calls add
        /// nothing. A handle found under a nested window that targets a different window does not
        /// count. A new handle is a transparent, full-width strip along the top edge,
        /// titleBarHeight tall.
        /// </summary>
        public static GameWindowDragHandle Attach(RectTransform window, float titleBarHeight)
        {
            if (window == null)
            {
                return null;
            }

            GameWindowDragHandle existing = window.GetComponentInChildren<GameWindowDragHandle>(true);
            if (existing != null && existing.window == window)
            {
                return existing;
            }

            GameObject handle = new GameObject(ObjectName, typeof(RectTransform), typeof(Image), typeof(LayoutElement))
            {
                layer = window.gameObject.layer
            };
            RectTransform rect = (RectTransform)handle.transform;
            rect.SetParent(window, false);
            // As first sibling it draws behind the window's other children, so title bar buttons
            // still receive their clicks.
            rect.SetAsFirstSibling();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(0f, titleBarHeight);

            // Ignoring layout pins the handle to the window's top edge regardless of the
            // window's layout group padding.
            handle.GetComponent<LayoutElement>().ignoreLayout = true;

            Graphic graphic = handle.GetComponent<Image>();
            graphic.color = new Color(0f, 0f, 0f, 0f);
            graphic.raycastTarget = true;

            GameWindowDragHandle drag = handle.AddComponent<GameWindowDragHandle>();
            drag.window = window;
            // The position at attach time is the origin of the 4px grid. Snapped positions land on
            // home plus a multiple of 4.
            drag.homePosition = window.anchoredPosition;
            return drag;
        }

        private void OnEnable()
        {
            if (!VisibleHandles.Contains(this))
            {
                VisibleHandles.Add(this);
            }

            // Drag state must not survive the owner being disabled: re-enabling would
            // otherwise resume a drag from the pre-disable coordinates and jump the window.
            dragging = false;

            // A window moved earlier must not be left off-screen when shown again.
            ClampToScreen();
        }

        /// <summary>
        /// A hidden window neither takes raises nor counts when other windows work out their
        /// front-most position.
        /// </summary>
        private void OnDisable()
        {
            VisibleHandles.Remove(this);
            dragging = false;
        }

        private void Update()
        {
            // Re-clamp whenever the window's size changes underneath us.
            if (window != null && window.rect.size != clampedSize)
            {
                ClampToScreen();
            }

            // One pointer-press poll per frame, shared by all handles, raises the topmost
            // visible draggable window under the pointer.
            if (lastPressFrame != Time.frameCount && TryGetPointerPressPosition(out Vector2 pressPosition))
            {
                lastPressFrame = Time.frameCount;
                RaiseWindowUnder(pressPosition);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // The pointer and the window position are both in the parent's local space, so pointer
            // movement maps directly onto anchoredPosition.
            if (window != null && TryGetParentPoint(eventData, out dragStartPointer))
            {
                dragging = true;
                dragStartPosition = window.anchoredPosition;
            }
            else
            {
                dragging = false;
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || !TryGetParentPoint(eventData, out Vector2 point))
            {
                return;
            }

            // Computed from the drag start rather than accumulated per event. A clamp at an edge
            // therefore does not eat into later movement, and dragging back follows the pointer
            // again.
            window.anchoredPosition = dragStartPosition + (point - dragStartPointer);
            ClampToScreen();
        }

        public void ClampToScreen()
        {
            RectTransform area = window != null ? window.parent as RectTransform : null;
            if (area == null)
            {
                return;
            }

            clampedSize = window.rect.size;

            Rect bounds = GetSafeBounds(area);
            // Local y grows upward in the parent, so raising yMin keeps the strip at the bottom
            // free.
            bounds.yMin += BottomReserve;

            // The window's edges are measured in the parent's space; `homePosition` pins the
            // grid origin.
            Vector2 origin = window.localPosition;
            Rect local = window.rect;
            Vector2 pos = window.anchoredPosition;
            pos.x = ClampAxis(pos.x, homePosition.x, origin.x + local.xMin, origin.x + local.xMax, bounds.xMin, bounds.xMax);
            pos.y = ClampAxis(pos.y, homePosition.y, origin.y + local.yMin, origin.y + local.yMax, bounds.yMin, bounds.yMax);
            if (window.anchoredPosition != pos)
            {
                window.anchoredPosition = pos;
            }
        }

        private static float ClampAxis(float position, float home, float edgeMin, float edgeMax, float low, float high)
        {
            // A window larger than the bounds is centred on them; otherwise the result is pulled
            // to the pixel grid without crossing the limits.
            float minimum = position + (low - edgeMin);
            // minimum and maximum are the positions that put the window's low and high edges
            // exactly on the limits.
            float maximum = position + (high - edgeMax);
            if (minimum > maximum)
            {
                return position + (low + high - (edgeMin + edgeMax)) * 0.5f;
            }

            // Example: home 0, minimum 5 and maximum 105 give a grid range of 8..104. Position 33
            // rounds to 32, which lies inside that range.
            float gridMinimum = home + Mathf.Ceil((minimum - home) / PixelGrid) * PixelGrid;
            float gridMaximum = home + Mathf.Floor((maximum - home) / PixelGrid) * PixelGrid;
            // When the range is narrower than one grid step and holds no grid point, a plain clamp
            // keeps the window inside the limits without snapping.
            return gridMinimum <= gridMaximum
                ? Mathf.Clamp(home + Mathf.Round((position - home) / PixelGrid) * PixelGrid, gridMinimum, gridMaximum)
                : Mathf.Clamp(position, minimum, maximum);
        }

        /// <summary>
        /// Intersects the parent's rect with the screen safe area, in the parent's space. An empty
        /// safe area or a failed conversion falls back to the full rect.
        /// </summary>
        private static Rect GetSafeBounds(RectTransform area)
        {
            Rect full = area.rect;
            Rect safe = Screen.safeArea;
            Camera camera = ResolveEventCamera(area);
            if (safe.width <= 0f || safe.height <= 0f
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, safe.min, camera, out Vector2 safeMin)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, safe.max, camera, out Vector2 safeMax))
            {
                return full;
            }

            return Rect.MinMaxRect(
                Mathf.Max(full.xMin, safeMin.x),
                Mathf.Max(full.yMin, safeMin.y),
                Mathf.Min(full.xMax, safeMax.x),
                Mathf.Min(full.yMax, safeMax.y));
        }

        private static Camera ResolveEventCamera(RectTransform rect)
        {
            // The root canvas supplies the event camera.
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            Canvas root = canvas != null ? canvas.rootCanvas : null;
            // Screen Space Overlay canvases convert screen points with a null camera.
            return root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
        }

        private bool TryGetParentPoint(PointerEventData eventData, out Vector2 point)
        {
            point = Vector2.zero;
            RectTransform area = window != null ? window.parent as RectTransform : null;
            return area != null && eventData != null
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, ResolveEventCamera(area), out point);
        }

        private static void RaiseWindowUnder(Vector2 screenPosition)
        {
            EventSystem eventSystem = EventSystem.current;
            // With fewer than two visible draggable windows there is nothing to reorder.
            if (eventSystem == null || VisibleHandles.Count < 2)
            {
                return;
            }

            // The pointer data is reused across presses and rebuilt only when the current
            // EventSystem changes.
            if (raycastPointer == null || raycastEventSystem != eventSystem)
            {
                raycastPointer = new PointerEventData(eventSystem);
                raycastEventSystem = eventSystem;
            }

            raycastPointer.position = screenPosition;
            RaycastHits.Clear();
            eventSystem.RaycastAll(raycastPointer, RaycastHits);
            // RaycastAll sorts hits front to back, so only the topmost object counts. A press
            // landing on anything outside a draggable window raises nothing.
            GameObject top = RaycastHits.Count > 0 ? RaycastHits[0].gameObject : null;
            RaycastHits.Clear();
            if (top == null)
            {
                return;
            }

            // Only our own draggable windows may take the raise.
            for (int index = 0; index < VisibleHandles.Count; index++)
            {
                GameWindowDragHandle candidate = VisibleHandles[index];
                // IsChildOf is also true for the window itself. When draggable windows are nested,
                // the first match in list order wins.
                if (candidate.window != null && top.transform.IsChildOf(candidate.window))
                {
                    candidate.BringLayerToFront();
                    return;
                }
            }
        }

        private void BringLayerToFront()
        {
            // Raising changes sibling order only. The window's layer moves just above the highest
            // layer of the other visible draggable windows under the same parent.
            Transform ownLayer = window.parent;
            if (ownLayer == null)
            {
                return;
            }

            int index = ownLayer.GetSiblingIndex();
            for (int sibling = 0; sibling < VisibleHandles.Count; sibling++)
            {
                Transform other = VisibleHandles[sibling].window != null ? VisibleHandles[sibling].window.parent : null;
                if (other != null && other != ownLayer && other.parent == ownLayer.parent)
                {
                    // Example: with the own layer at index 1 and others at 2 and 3, it moves to 3
                    // and those two shift down to 1 and 2. Siblings above the highest draggable
                    // layer stay above.
                    index = Mathf.Max(index, other.GetSiblingIndex());
                }
            }

            if (index != ownLayer.GetSiblingIndex())
            {
                ownLayer.SetSiblingIndex(index);
            }
        }

        private static bool TryGetPointerPressPosition(out Vector2 screenPosition)
        {
            // Prefer the Input System pointer's press state; fall back to the legacy mouse button.
            Pointer pointer = Pointer.current;
            if (pointer != null && pointer.press.wasPressedThisFrame)
            {
                screenPosition = pointer.position.ReadValue();
                return true;
            }

            if (Input.GetMouseButtonDown(0))
            {
                // Input.mousePosition is a Vector3, and its z is dropped.
                screenPosition = Input.mousePosition;
                return true;
            }

            screenPosition = Vector2.zero;
            return false;
        }
    }
}
