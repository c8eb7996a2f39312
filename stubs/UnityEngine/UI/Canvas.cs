// Stand-in for the Unity engine: canvases and UI geometry helpers (not Unity itself; see README).
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        TexCoord2 = 2,
        TexCoord3 = 4,
        Normal = 8,
        Tangent = 16
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    /// <summary>Holds its settings; draws nothing.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        // Nothing renders in the stand-in, so this is never raised.
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }

        public float planeDistance { get; set; } = 100f;

        public float scaleFactor { get; set; } = 1f;

        public float referencePixelsPerUnit { get; set; } = 100f;

        public bool pixelPerfect { get; set; }

        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        /// <summary>The topmost canvas above this one (itself when none is above).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform parent = transform.parent; parent != null; parent = parent.parent)
                {
                    Canvas canvas = parent.GetComponent<Canvas>();
                    if (canvas != null)
                    {
                        root = canvas;
                    }
                }

                return root;
            }
        }

        // The stand-in looks at every canvas as an overlay of the whole screen.
        public Rect pixelRect
        {
            get { return new Rect(0f, 0f, Screen.width, Screen.height); }
        }

        // Layout is not solved and nothing is drawn: there is nothing to bring up to date.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;

        public static UIVertex simpleVert
        {
            get
            {
                return new UIVertex
                {
                    position = Vector3.zero,
                    color = new Color32(255, 255, 255, 255)
                };
            }
        }
    }

    [Serializable]
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }
    }

    /// <summary>
    /// Screen and rectangle conversions. Every canvas is looked at as a screen-space overlay:
    /// a screen point is a world point on the rectangle's plane, whatever camera is passed.
    /// </summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
            {
                return false;
            }

            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local) && rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }

        // No pixel snapping: the rectangle as it is.
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas)
        {
            return rectTransform != null ? rectTransform.rect : new Rect();
        }

        /// <summary>Bounds, in root's space, of the corners of child and of every rectangle below it.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child != null ? child.GetComponentsInChildren<RectTransform>(false) : new RectTransform[0];
            if (root == null || rects.Length == 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }

            var corners = new Vector3[4];
            bool first = true;
            var bounds = new Bounds(Vector3.zero, Vector3.zero);
            foreach (RectTransform rect in rects)
            {
                rect.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 point = root.InverseTransformPoint(corners[i]);
                    if (first)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }

            return bounds;
        }
    }
}
