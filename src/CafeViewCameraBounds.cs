/*
 * Describes a rectangular world-space area that the whole camera view must stay inside, with an
 * optional zoom-out cap. A static event is raised whenever any such area is enabled or disabled,
 * so listeners can look again for the active one.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    [ExecuteAlways]
    [AddComponentMenu("Internet Cafe Idle/Cafe View Camera Bounds")]
    public sealed class CafeViewCameraBounds : MonoBehaviour
    {
        /// <summary>
        /// Floor for each side of WorldBounds, so a zero or negative Size still gives a usable
        /// rectangle; e.g. size (0, 12) becomes 0.01 by 12.
        /// </summary>
        private const float MinimumSize = 0.01f;

        [SerializeField, Tooltip("World-space offset from this GameObject to the center of the allowed camera area.")]
        private Vector2 center;

        [SerializeField, Tooltip("World-space width and height of the allowed camera area. The complete camera view stays inside this rectangle.")]
        private Vector2 size = new(20f, 12f);

        [SerializeField, Min(0f), Tooltip("Largest zoom-out (orthographic size) while this area is the active camera area. 0 keeps the Cafe Camera's own Max Orthographic Size.")]
        private float maxOrthographicSize;

        /// <summary>
        /// Static and sender-less, so one subscription hears every area and must then search for
        /// the active one itself.
        /// </summary>
        public static event Action ActiveAreasChanged;

        public Bounds WorldBounds => new(
            transform.position + new Vector3(center.x, center.y, 0f),
            new Vector3(Mathf.Max(MinimumSize, size.x), Mathf.Max(MinimumSize, size.y), 0f));

        /// <summary>Largest zoom-out allowed while this area is active, or 0 to use the controller default.</summary>
        public float MaxOrthographicSize => Mathf.Max(0f, maxOrthographicSize);

        private void OnEnable()
        {
            ActiveAreasChanged?.Invoke();
        }

        private void OnDisable()
        {
            ActiveAreasChanged?.Invoke();
        }
    }
}
