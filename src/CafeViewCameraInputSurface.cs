/*
 * Turns pointer and keyboard input over a Cafe View image into pan and zoom calls on a shared
 * CafeViewCameraController, each tagged with this surface's profile id. Enabling resolves the
 * sibling CafeViewRenderTextureView and, through its source camera, the controller, then activates
 * the profile and marks the surface as showing. Disabling clears that mark on the same controller
 * and resets the pointer flags. A left or middle press records its start point; once movement
 * passes the threshold the drag becomes a pan, calls CancelPointerGesture on the view and sends
 * deltas scaled to the image size. Scroll zooms around the image point under the cursor, and
 * Update pans by keyboard while the surface holds keyboard focus.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Interactive surface for a Cafe View portal image.
    ///
    /// Left-drag pans after the pointer crosses the drag threshold. Single left
    /// clicks remain available for minigame surface buttons. Mouse wheel zoom
    /// and WASD/arrow panning are active while the pointer is over this image.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CafeViewRenderTextureView))]
    public sealed class CafeViewCameraInputSurface : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler,
        IPointerUpHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler,
        IScrollHandler
    {
        /// <summary>
        /// Camera state addressed by every controller call from this surface: activation, keyboard
        /// pan, drag pan and zoom all pass it.
        /// </summary>
        [SerializeField]
        [Tooltip("Logical Cafe View camera state controlled by this RawImage.")]
        private CafeViewCameraProfileId profileId;

        /// <summary>
        /// An inspector value is kept; ResolveReferences only fills this while it is null.
        /// </summary>
        [SerializeField]
        [Tooltip("Shared camera controller. Resolved from the Cafe View source camera when empty.")]
        private CafeViewCameraController controller;

        /// <summary>
        /// Compared as a squared distance in OnDrag, so the default 8 pixels means a squared
        /// movement of 64.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Pointer movement in screen pixels required before a left-button hold becomes camera pan.")]
        private float dragThresholdPixels = 8f;

        private CafeViewRenderTextureView renderTextureView;
        /// <summary>
        /// Pair recorded in OnEnable, so OnDisable clears the showing flag on the same controller
        /// and profile even if either field changes while enabled.
        /// </summary>
        private CafeViewCameraController showingController;
        private CafeViewCameraProfileId showingProfileId;
        private RectTransform rectTransform;
        /// <summary>
        /// Screen position of the pan-button press, the origin for the drag threshold test.
        /// </summary>
        private Vector2 pointerDownPosition;
        /// <summary>
        /// True between a left or middle press and its release or end of drag; OnDrag pans only
        /// while it is set.
        /// </summary>
        private bool pointerDown;
        /// <summary>
        /// Set once the press has moved past the threshold; further drag events then pan without
        /// re-testing distance.
        /// </summary>
        private bool draggingCamera;
        /// <summary>
        /// Gates keyboard panning in Update; hover, a press or a scroll grants it.
        /// </summary>
        private bool hasKeyboardFocus;
        /// <summary>
        /// Tracks hover so a release can decide whether keyboard focus survives.
        /// </summary>
        private bool pointerInside;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            // Awake runs once, but OnEnable runs on every enable, so references still missing are
            // looked up again here.
            ResolveReferences();
            ActivateProfile();
            // With no controller found, showingController stays null and OnDisable has nothing to
            // clear.
            if (controller != null)
            {
                showingController = controller;
                showingProfileId = profileId;
                showingController.SetSurfaceShowing(showingProfileId, true);
            }
        }

        private void OnDisable()
        {
            if (showingController != null)
            {
                showingController.SetSurfaceShowing(showingProfileId, false);
                showingController = null;
            }

            // Reset so a press or drag cut off by disabling does not carry over to the next
            // enable.
            pointerDown = false;
            draggingCamera = false;
            hasKeyboardFocus = false;
            pointerInside = false;
        }

        private void Update()
        {
            if (!hasKeyboardFocus || controller == null)
            {
                return;
            }

            // A missing UI root does not block; only a root reporting blocked navigation does.
            if (InternetCafeUiRoot.Instance != null && InternetCafeUiRoot.Instance.IsNavigationInputBlocked)
            {
                return;
            }

            Vector2 keyboardDirection = ReadKeyboardDirection();
            // Opposite keys cancel to zero, and a zero direction sends no pan call.
            if (keyboardDirection.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            // Unscaled time keeps keyboard pan speed independent of Time.timeScale, even when it
            // is 0.
            controller.PanByKeyboard(profileId, keyboardDirection, Time.unscaledDeltaTime);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            hasKeyboardFocus = true;
            ActivateProfile();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            // While a press is held, drag state and focus survive leaving the image, so a pan that
            // strays outside keeps going until release.
            if (!pointerDown)
            {
                draggingCamera = false;
                hasKeyboardFocus = false;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Right-button presses are ignored entirely.
            if (!IsPanPointer(eventData))
            {
                return;
            }

            ResolveReferences();
            ActivateProfile();
            pointerDown = true;
            // A new press always starts below the threshold.
            draggingCamera = false;
            hasKeyboardFocus = true;
            pointerDownPosition = eventData.position;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!IsPanPointer(eventData))
            {
                return;
            }

            pointerDown = false;
            draggingCamera = false;
            // After release, focus stays only if the pointer is still over the image.
            hasKeyboardFocus = pointerInside;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsPanPointer(eventData))
            {
                return;
            }

            // Only activates the profile; whether the drag pans is decided in OnDrag by the
            // threshold.
            ActivateProfile();
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Requires a press recorded by OnPointerDown on this surface.
            if (!pointerDown || !IsPanPointer(eventData) || controller == null)
            {
                return;
            }

            if (!draggingCamera)
            {
                Vector2 pixelDelta = eventData.position - pointerDownPosition;
                // Example with the default 8: a move of (5,5) gives 50 < 64 and is ignored; (6,6)
                // gives 72 and starts the pan.
                if (pixelDelta.sqrMagnitude < dragThresholdPixels * dragThresholdPixels)
                {
                    return;
                }

                draggingCamera = true;
                if (renderTextureView != null)
                {
                    // The argument is true for a left-button drag and false for a middle-button
                    // drag.
                    renderTextureView.CancelPointerGesture(eventData.button == PointerEventData.InputButton.Left);
                }
            }

            // eventData.delta is this event's movement only, so movement made before the threshold
            // was crossed is never applied to the camera.
            if (TryGetNormalizedDelta(eventData.delta, out Vector2 normalizedDelta))
            {
                controller.PanByNormalizedDragDelta(profileId, normalizedDelta);
                eventData.Use();
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Runs for any button, unlike the other pointer handlers, and ends the drag state
            // regardless.
            pointerDown = false;
            draggingCamera = false;
            hasKeyboardFocus = pointerInside;
        }

        public void OnScroll(PointerEventData eventData)
        {
            // The render texture view is required to map the cursor into image coordinates.
            if (eventData == null || controller == null || renderTextureView == null)
            {
                return;
            }

            ActivateProfile();
            hasKeyboardFocus = true;
            // Zoom is applied only when the cursor maps to a point on the image; the wheel's y
            // value is passed on unchanged.
            if (renderTextureView.TryGetNormalizedImagePoint(eventData.position, out Vector2 normalizedPoint))
            {
                controller.ZoomAtNormalizedPoint(profileId, normalizedPoint, eventData.scrollDelta.y);
                eventData.Use();
            }
        }

        private void ResolveReferences()
        {
            // Each lookup fills only a null field, so inspector assignments are kept.
            if (renderTextureView == null)
            {
                renderTextureView = GetComponent<CafeViewRenderTextureView>();
            }

            if (rectTransform == null)
            {
                rectTransform = transform as RectTransform;
            }

            if (controller == null && renderTextureView != null && renderTextureView.SourceCamera != null)
            {
                controller = renderTextureView.SourceCamera.GetComponent<CafeViewCameraController>();
            }
        }

        private void ActivateProfile()
        {
            ResolveReferences();
            if (controller != null)
            {
                controller.ActivateProfile(profileId);
            }
        }

        private bool TryGetNormalizedDelta(Vector2 screenDelta, out Vector2 normalizedDelta)
        {
            normalizedDelta = Vector2.zero;
            // Prefers this object's RectTransform and falls back to the view's target image rect.
            RectTransform targetRect = rectTransform != null
                ? rectTransform
                : renderTextureView != null && renderTextureView.TargetImage != null
                    ? renderTextureView.TargetImage.rectTransform
                    : null;
            if (targetRect == null)
            {
                return false;
            }

            Rect pixelRect = GetPixelRect(targetRect);
            // Guards the divisions below against a collapsed rect.
            if (Mathf.Abs(pixelRect.width) <= 0.0001f || Mathf.Abs(pixelRect.height) <= 0.0001f)
            {
                return false;
            }

            RawImage scaleImage = renderTextureView != null ? renderTextureView.TargetImage : null;
            // Example: a 40-pixel move over a rect 400 units wide gives 0.1 at scale factor 1 and
            // 0.05 at scale factor 2.
            float scaleFactor = scaleImage != null && scaleImage.canvas != null ? scaleImage.canvas.scaleFactor : 1f;
            normalizedDelta = new Vector2(
                screenDelta.x / (pixelRect.width * scaleFactor),
                screenDelta.y / (pixelRect.height * scaleFactor));
            return true;
        }

        private Rect GetPixelRect(RectTransform targetRect)
        {
            // With a canvas the rect is pixel-adjusted for it; otherwise the plain local rect is
            // used.
            RawImage image = renderTextureView != null ? renderTextureView.TargetImage : null;
            Canvas canvas = image != null ? image.canvas : null;
            return canvas != null
                ? RectTransformUtility.PixelAdjustRect(targetRect, canvas)
                : targetRect.rect;
        }

        private static bool IsPanPointer(PointerEventData eventData)
        {
            // Left and middle buttons pan; null events and the right button do not.
            return eventData != null
                && (eventData.button == PointerEventData.InputButton.Left
                    || eventData.button == PointerEventData.InputButton.Middle);
        }

        /// <summary>
        /// Reads both the legacy Input manager and the Input System; if both see the same key, that
        /// axis reaches 2, which the final normalization brings back to length 1.
        /// </summary>
        private static Vector2 ReadKeyboardDirection()
        {
            Vector2 direction = Vector2.zero;

            if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A))
            {
                direction.x -= 1f;
            }

            if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D))
            {
                direction.x += 1f;
            }

            if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S))
            {
                direction.y -= 1f;
            }

            if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W))
            {
                direction.y += 1f;
            }

            // Keyboard.current is null when no keyboard device is present, and the second read is
            // then skipped.
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.leftArrowKey.isPressed || keyboard.aKey.isPressed)
                {
                    direction.x -= 1f;
                }

                if (keyboard.rightArrowKey.isPressed || keyboard.dKey.isPressed)
                {
                    direction.x += 1f;
                }

                if (keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed)
                {
                    direction.y -= 1f;
                }

                if (keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed)
                {
                    direction.y += 1f;
                }
            }

            // Example: W and D in one system give (1,1), squared length 2, normalized to about
            // (0.707, 0.707); a single axis of 1 is returned as is.
            return direction.sqrMagnitude > 1f ? direction.normalized : direction;
        }
    }
}
