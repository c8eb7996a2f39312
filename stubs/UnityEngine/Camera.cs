// Stand-in for the Unity engine: cameras, drawing nothing (not Unity itself; see README).
namespace UnityEngine
{
    /// <summary>
    /// Holds view settings and maps screen points to world rays from its transform; it renders
    /// nothing.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        // Unity's defaults for a new camera.
        private const float NearClipPlane = 0.3f;
        private const float FieldOfView = 60f;

        private float aspectOverride = -1f;
        private Rect viewportRect = new Rect(0f, 0f, 1f, 1f);

        /// <summary>
        /// The first active and enabled camera. The stand-in has no tags, so the main camera is
        /// not told apart by its "MainCamera" tag.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera[] cameras = FindObjectsByType<Camera>(FindObjectsSortMode.None);
                for (int i = 0; i < cameras.Length; i++)
                {
                    if (cameras[i] != null && cameras[i].isActiveAndEnabled)
                    {
                        return cameras[i];
                    }
                }

                return null;
            }
        }

        public bool orthographic { get; set; }

        /// <summary>Half the view's height in world units (orthographic).</summary>
        public float orthographicSize { get; set; } = 5f;

        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height: the pixel rect's unless set.</summary>
        public float aspect
        {
            get
            {
                if (aspectOverride > 0f)
                {
                    return aspectOverride;
                }

                return pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;
            }
            set { aspectOverride = value; }
        }

        /// <summary>The viewport rect, normalized (0..1) on the target.</summary>
        public Rect rect
        {
            get { return viewportRect; }
            set
            {
                float xMin = Mathf.Clamp01(value.xMin);
                float yMin = Mathf.Clamp01(value.yMin);
                viewportRect = Rect.MinMaxRect(xMin, yMin, Mathf.Clamp(value.xMax, xMin, 1f), Mathf.Clamp(value.yMax, yMin, 1f));
            }
        }

        public int pixelWidth
        {
            get { return Mathf.RoundToInt(TargetWidth * viewportRect.width); }
        }

        public int pixelHeight
        {
            get { return Mathf.RoundToInt(TargetHeight * viewportRect.height); }
        }

        private int TargetWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        private int TargetHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        /// <summary>Renders nothing.</summary>
        public void Render()
        {
        }

        /// <summary>
        /// The ray through a screen point (pixels, origin bottom-left of the target), starting on
        /// the near plane.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float width = Mathf.Max(1, pixelWidth);
            float height = Mathf.Max(1, pixelHeight);
            // -1..1 across the camera's pixel rect.
            float nx = (position.x - viewportRect.x * TargetWidth) / width * 2f - 1f;
            float ny = (position.y - viewportRect.y * TargetHeight) / height * 2f - 1f;
            Transform view = transform;
            if (orthographic)
            {
                Vector3 origin = view.position
                    + view.right * (nx * orthographicSize * aspect)
                    + view.up * (ny * orthographicSize)
                    + view.forward * NearClipPlane;
                return new Ray(origin, view.forward);
            }

            float tanHalf = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 direction = view.forward
                + view.right * (nx * tanHalf * aspect)
                + view.up * (ny * tanHalf);
            return new Ray(view.position + direction * NearClipPlane, direction);
        }
    }
}
