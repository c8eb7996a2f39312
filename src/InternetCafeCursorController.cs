/*
 * Keeps one cursor controller that sets the OS cursor from two inputs: whether the hand is wanted
 * (set through the static SetHand) and the cursor appearance read from the settings service. Awake
 * settles duplicates by keeping whichever instance has more textures assigned. OnEnable subscribes
 * to settings changes and applies the current look, and OnDisable unsubscribes and restores the
 * system cursor. Hand and appearance changes both end in ApplyCurrentCursor, which picks the
 * texture and hotspot for Cursor.SetCursor.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owns the OS cursor: shows the arrow or the hand texture in the appearance chosen in the
    /// game settings. Textures should be imported with Texture Type set to Cursor.
    /// </summary>
    [DefaultExecutionOrder(-400)]
    [DisallowMultipleComponent]
    public sealed class InternetCafeCursorController : MonoBehaviour
    {
        [Header("Classic 1x")]
        [SerializeField, Tooltip("Classic 1x arrow. Import with Texture Type set to Cursor.")]
        private Texture2D classicCursorTexture;
        [SerializeField, Tooltip("Classic 1x hand shown over clickable Cafe View PCs. Import with Texture Type set to Cursor.")]
        private Texture2D handCursorTexture;

        /// <summary>Classic Black 1x art for the "Black" appearance; falls back to the Classic art.</summary>
        [Header("Classic Black 1x")]
        [SerializeField, Tooltip("Classic Black 1x arrow. Import with Texture Type set to Cursor.")]
        private Texture2D classicBlackCursorTexture;
        [SerializeField, Tooltip("Classic Black 1x hand shown over clickable Cafe View PCs.")]
        private Texture2D classicBlackHandCursorTexture;

        [Header("1x Hotspots")]
        [SerializeField, Tooltip("Arrow hotspot in pixels from the texture's top-left corner.")]
        private Vector2 arrowCursorHotspot;
        /// <summary>
        /// The hotspot is shared by the Classic and Classic Black hand, so both hand textures need
        /// their pointer at the same pixel.
        /// </summary>
        [SerializeField, Tooltip("Hand hotspot in pixels from the texture's top-left corner.")]
        private Vector2 handCursorHotspot = new Vector2(5f, 0f);
        private GameSettingsService subscribedSettingsService;
        private CursorAppearance activeAppearance;
        private bool handActive;

        public static InternetCafeCursorController Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Ties keep the existing instance; for example, a newcomer with 2 textures removes
                // only its own component when the current instance has 2 or more.
                if (GetConfiguredTextureCount() <= Instance.GetConfiguredTextureCount())
                {
                    Destroy(this);
                    return;
                }

                // The old component is destroyed at frame end, after Instance already points here,
                // so its OnDisable and OnDestroy neither reset the cursor nor clear Instance.
                Destroy(Instance);
            }

            Instance = this;
        }

        private void OnEnable()
        {
            SubscribeToSettingsService();
            RefreshAppearance();
        }

        private void OnDisable()
        {
            UnsubscribeFromSettingsService();
            handActive = false;
            // Only the registered instance restores the system cursor, so disabling a losing
            // duplicate leaves the winner's cursor in place.
            if (Instance == this) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        private void OnDestroy()
        {
            UnsubscribeFromSettingsService();
            if (Instance == this) Instance = null;
        }

        public static void SetHand(bool active)
        {
            if (Instance != null)
                Instance.ApplyHandActive(active);
        }

        private void ApplyHandActive(bool active)
        {
            // Unchanged state returns early, so callers may call SetHand every frame without
            // setting the cursor again each time.
            if (handActive == active)
                return;
            handActive = active;
            ApplyCurrentCursor();
        }

        private void SubscribeToSettingsService()
        {
            GameSettingsService current = GameSettingsService.HasInstance ? GameSettingsService.Instance : null;
            // Returns when already subscribed to the same service, so re-enabling never adds the
            // handler twice.
            if (subscribedSettingsService == current) return;
            UnsubscribeFromSettingsService();
            subscribedSettingsService = current;
            if (subscribedSettingsService != null)
                subscribedSettingsService.SettingsChanged += HandleSettingsChanged;
        }

        private void UnsubscribeFromSettingsService()
        {
            if (subscribedSettingsService != null)
                subscribedSettingsService.SettingsChanged -= HandleSettingsChanged;
            subscribedSettingsService = null;
        }

        private void HandleSettingsChanged()
        {
            RefreshAppearance();
        }

        private void RefreshAppearance()
        {
            // Without a settings service the previous appearance is kept; before any read it is
            // the enum's default value.
            if (GameSettingsService.HasInstance)
                activeAppearance = GameSettingsService.Instance.Current.game.cursorAppearance;
            ApplyCurrentCursor();
        }

        private void ApplyCurrentCursor()
        {
            // Only an appearance that normalizes to ClassicBlack selects the black art; any other
            // value uses the Classic textures.
            bool black = GamePreferencesData.NormalizeCursorAppearance(activeAppearance) == CursorAppearance.ClassicBlack;
            Texture2D cursorTexture;
            Vector2 hotspot = handActive ? handCursorHotspot : arrowCursorHotspot;
            // Black art is used only when assigned; otherwise the Classic texture for the same
            // role is shown with the same hotspot.
            if (handActive)
                cursorTexture = black && classicBlackHandCursorTexture != null ? classicBlackHandCursorTexture : handCursorTexture;
            else
                cursorTexture = black && classicBlackCursorTexture != null ? classicBlackCursorTexture : classicCursorTexture;
            ApplyCursorTexture(cursorTexture, hotspot);
        }

        private int GetConfiguredTextureCount()
        {
            return (classicCursorTexture != null ? 1 : 0)
                + (handCursorTexture != null ? 1 : 0)
                + (classicBlackCursorTexture != null ? 1 : 0)
                + (classicBlackHandCursorTexture != null ? 1 : 0);
        }

        /// <summary>
        /// Sets the cursor with its hotspot clamped inside the texture; a missing texture restores
        /// the system cursor.
        /// </summary>
        private static void ApplyCursorTexture(Texture2D cursorTexture, Vector2 hotspot)
        {
            // A null texture can come from an unassigned Classic field, which then means the
            // system cursor.
            if (cursorTexture == null)
            {
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                return;
            }

            // Clamping keeps the hotspot inside the image; for example, the default hand hotspot
            // (5, 0) on a 4-pixel-wide texture becomes (3, 0), and Max(0, …) keeps the upper bound
            // non-negative.
            hotspot.x = Mathf.Clamp(hotspot.x, 0f, Mathf.Max(0, cursorTexture.width - 1));
            hotspot.y = Mathf.Clamp(hotspot.y, 0f, Mathf.Max(0, cursorTexture.height - 1));
            Cursor.SetCursor(cursorTexture, hotspot, CursorMode.Auto);
        }
    }
}
