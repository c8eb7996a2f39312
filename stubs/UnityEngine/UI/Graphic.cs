// Stand-in for the Unity engine: UI graphics (not Unity itself; see README).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A UI element's colour, material and raycast settings. Nothing is drawn: the dirty calls do
    /// nothing and OnPopulateMesh runs only when the game calls it.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField]
        private Material m_Material;

        [SerializeField]
        private Color m_Color = Color.white;

        [SerializeField]
        private bool m_RaycastTarget = true;

        [SerializeField]
        private Vector4 m_RaycastPadding;

        [NonSerialized]
        private CanvasRenderer cachedCanvasRenderer;

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        /// <summary>Insets of the raycast area: left, bottom, right, top.</summary>
        public Vector4 raycastPadding
        {
            get { return m_RaycastPadding; }
            set { m_RaycastPadding = value; }
        }

        // There is no default canvas material in the stand-in.
        public virtual Material defaultMaterial
        {
            get { return null; }
        }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set { m_Material = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        /// <summary>The nearest canvas above (or on) this graphic.</summary>
        public Canvas canvas
        {
            get { return GetComponentInParent<Canvas>(); }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (cachedCanvasRenderer == null)
                {
                    cachedCanvasRenderer = GetComponent<CanvasRenderer>();
                    if (cachedCanvasRenderer == null)
                    {
                        cachedCanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                    }
                }

                return cachedCanvasRenderer;
            }
        }

        public virtual void SetVerticesDirty()
        {
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        /// <summary>Whether screenPoint falls on this graphic, its padding and the masks above it.</summary>
        internal bool HitBy(Vector2 screenPoint)
        {
            RectTransform rect = rectTransform;
            Vector2 local;
            if (rect == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out local))
            {
                return false;
            }

            Rect area = rect.rect;
            Vector4 pad = m_RaycastPadding;
            if (local.x < area.xMin + pad.x || local.x > area.xMax - pad.z || local.y < area.yMin + pad.y || local.y > area.yMax - pad.w)
            {
                return false;
            }

            // Masks clip raycasts as they clip drawing; a group that blocks no raycasts hides
            // everything below it.
            for (Transform current = transform; current != null; current = current.parent)
            {
                CanvasGroup group = current.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.blocksRaycasts)
                {
                    return false;
                }

                bool clips = (current.GetComponent<RectMask2D>() is RectMask2D rectMask && rectMask.enabled)
                    || (current.GetComponent<Mask>() is Mask mask && mask.enabled);
                if (clips && current != transform && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)current, screenPoint, null))
                {
                    return false;
                }
            }

            return true;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField]
        private bool m_Maskable = true;

        public bool maskable
        {
            get { return m_Maskable; }
            set { m_Maskable = value; }
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        [SerializeField]
        private Sprite m_Sprite;

        [SerializeField]
        private Type m_Type;

        [SerializeField]
        private float m_FillAmount = 1f;

        private Sprite overridden;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        // Unity's Image shows the override sprite in place of sprite while one is set.
        public Sprite overrideSprite
        {
            get { return overridden != null ? overridden : m_Sprite; }
            set { overridden = value; }
        }

        public Type type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public int fillOrigin { get; set; }

        public bool fillClockwise { get; set; } = true;

        public bool fillCenter { get; set; } = true;

        public bool preserveAspect { get; set; }

        public bool useSpriteMesh { get; set; }

        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField]
        private Texture m_Texture;

        [SerializeField]
        private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get { return m_Texture; }
            set { m_Texture = value; }
        }

        public Rect uvRect
        {
            get { return m_UVRect; }
            set { m_UVRect = value; }
        }
    }

    /// <summary>The vertices and triangles a graphic's OnPopulateMesh writes.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount
        {
            get { return vertices.Count; }
        }

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        // Texture coordinates are not kept: nothing is drawn.
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.position = position;
            vertex.color = color;
            vertices.Add(vertex);
        }

        public void AddVert(UIVertex v)
        {
            vertices.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }

    /// <summary>
    /// Hits the raycast targets of its own canvas, topmost first. Screen points are read as in an
    /// overlay (see RectTransformUtility).
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            // A world-space canvas needs a camera to be hit; the stand-in has no camera view.
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || canvas.rootCanvas.renderMode == RenderMode.WorldSpace)
            {
                return;
            }

            // Children come in drawing order, so the last one found is drawn on top.
            Graphic[] graphics = canvas.GetComponentsInChildren<Graphic>(false);
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                Graphic graphic = graphics[i];
                if (graphic.raycastTarget && graphic.isActiveAndEnabled && graphic.canvas == canvas && graphic.HitBy(eventData.position))
                {
                    resultAppendList.Add(new RaycastResult { gameObject = graphic.gameObject, module = this });
                }
            }
        }
    }
}
