// Stand-in for the Unity engine: UI layout, masks and effects, kept as settings (not Unity itself; see README).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Layout settings. The stand-in solves no layout: children stay where they are put.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField]
        private RectOffset m_Padding = new RectOffset();

        [SerializeField]
        private TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding
        {
            get { return m_Padding; }
            set { m_Padding = value; }
        }

        public TextAnchor childAlignment
        {
            get { return m_ChildAlignment; }
            set { m_ChildAlignment = value; }
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField]
        private float m_Spacing;

        [SerializeField]
        private bool m_ChildForceExpandWidth = true;

        [SerializeField]
        private bool m_ChildForceExpandHeight = true;

        [SerializeField]
        private bool m_ChildControlWidth = true;

        [SerializeField]
        private bool m_ChildControlHeight = true;

        public float spacing
        {
            get { return m_Spacing; }
            set { m_Spacing = value; }
        }

        public bool childForceExpandWidth
        {
            get { return m_ChildForceExpandWidth; }
            set { m_ChildForceExpandWidth = value; }
        }

        public bool childForceExpandHeight
        {
            get { return m_ChildForceExpandHeight; }
            set { m_ChildForceExpandHeight = value; }
        }

        public bool childControlWidth
        {
            get { return m_ChildControlWidth; }
            set { m_ChildControlWidth = value; }
        }

        public bool childControlHeight
        {
            get { return m_ChildControlHeight; }
            set { m_ChildControlHeight = value; }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft = 0,
            UpperRight = 1,
            LowerLeft = 2,
            LowerRight = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        [SerializeField]
        private Vector2 m_CellSize = new Vector2(100f, 100f);

        [SerializeField]
        private Vector2 m_Spacing;

        [SerializeField]
        private Corner m_StartCorner;

        [SerializeField]
        private Axis m_StartAxis;

        [SerializeField]
        private Constraint m_Constraint;

        [SerializeField]
        private int m_ConstraintCount = 2;

        public Vector2 cellSize
        {
            get { return m_CellSize; }
            set { m_CellSize = value; }
        }

        public Vector2 spacing
        {
            get { return m_Spacing; }
            set { m_Spacing = value; }
        }

        public Corner startCorner
        {
            get { return m_StartCorner; }
            set { m_StartCorner = value; }
        }

        public Axis startAxis
        {
            get { return m_StartAxis; }
            set { m_StartAxis = value; }
        }

        public Constraint constraint
        {
            get { return m_Constraint; }
            set { m_Constraint = value; }
        }

        public int constraintCount
        {
            get { return m_ConstraintCount; }
            set { m_ConstraintCount = Mathf.Max(1, value); }
        }
    }

    /// <summary>Size hints for a layout; -1 means "not set", as in Unity.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        [SerializeField]
        private bool m_IgnoreLayout;

        [SerializeField]
        private float m_MinWidth = -1f;

        [SerializeField]
        private float m_MinHeight = -1f;

        [SerializeField]
        private float m_PreferredWidth = -1f;

        [SerializeField]
        private float m_PreferredHeight = -1f;

        [SerializeField]
        private float m_FlexibleWidth = -1f;

        [SerializeField]
        private float m_FlexibleHeight = -1f;

        public bool ignoreLayout
        {
            get { return m_IgnoreLayout; }
            set { m_IgnoreLayout = value; }
        }

        public float minWidth
        {
            get { return m_MinWidth; }
            set { m_MinWidth = value; }
        }

        public float minHeight
        {
            get { return m_MinHeight; }
            set { m_MinHeight = value; }
        }

        public float preferredWidth
        {
            get { return m_PreferredWidth; }
            set { m_PreferredWidth = value; }
        }

        public float preferredHeight
        {
            get { return m_PreferredHeight; }
            set { m_PreferredHeight = value; }
        }

        public float flexibleWidth
        {
            get { return m_FlexibleWidth; }
            set { m_FlexibleWidth = value; }
        }

        public float flexibleHeight
        {
            get { return m_FlexibleHeight; }
            set { m_FlexibleHeight = value; }
        }
    }

    /// <summary>
    /// Unlike Unity's ContentSizeFitter, which also has horizontalFit and resizes the rectangle to
    /// its layout size, this stub keeps only a vertical fit mode and never changes any size.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        [SerializeField]
        private FitMode m_VerticalFit;

        public FitMode verticalFit
        {
            get { return m_VerticalFit; }
            set { m_VerticalFit = value; }
        }
    }

    /// <summary>No layout is solved in the stand-in, so a rebuild changes nothing.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }

    /// <summary>
    /// Layout sizes of one rectangle: a LayoutElement's value when it sets one, otherwise the
    /// largest text estimate on the object, otherwise 0.
    /// </summary>
    public static class LayoutUtility
    {
        public static float GetMinWidth(RectTransform rect)
        {
            LayoutElement element = Element(rect);
            return element != null && element.minWidth >= 0f ? element.minWidth : 0f;
        }

        public static float GetMinHeight(RectTransform rect)
        {
            LayoutElement element = Element(rect);
            return element != null && element.minHeight >= 0f ? element.minHeight : 0f;
        }

        public static float GetPreferredWidth(RectTransform rect)
        {
            LayoutElement element = Element(rect);
            // A set preferredWidth is returned as it is, while Unity returns the larger of min and
            // preferred: with minWidth 200 and preferredWidth 100 this gives 100 and Unity gives
            // 200.
            if (element != null && element.preferredWidth >= 0f)
            {
                return element.preferredWidth;
            }

            TMPro.TMP_Text text = rect != null ? rect.GetComponent<TMPro.TMP_Text>() : null;
            return Mathf.Max(GetMinWidth(rect), text != null && text.enabled ? text.preferredWidth : 0f);
        }

        public static float GetPreferredHeight(RectTransform rect)
        {
            LayoutElement element = Element(rect);
            // As with width, a set preferredHeight is not raised to the min height here, unlike
            // Unity.
            if (element != null && element.preferredHeight >= 0f)
            {
                return element.preferredHeight;
            }

            TMPro.TMP_Text text = rect != null ? rect.GetComponent<TMPro.TMP_Text>() : null;
            return Mathf.Max(GetMinHeight(rect), text != null && text.enabled ? text.GetPreferredValues().y : 0f);
        }

        private static LayoutElement Element(RectTransform rect)
        {
            LayoutElement element = rect != null ? rect.GetComponent<LayoutElement>() : null;
            return element != null && element.enabled && !element.ignoreLayout ? element : null;
        }
    }

    /// <summary>
    /// Unity's Mask clips its children to the graphic; this stub clips nothing and only stores
    /// showMaskGraphic.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        [SerializeField]
        private bool m_ShowMaskGraphic = true;

        public bool showMaskGraphic
        {
            get { return m_ShowMaskGraphic; }
            set { m_ShowMaskGraphic = value; }
        }
    }

    /// <summary>
    /// Empty here, so nothing is clipped, unlike Unity's RectMask2D.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    /// <summary>
    /// The empty body scales nothing and has no settings such as uiScaleMode, unlike Unity's
    /// CanvasScaler.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
    }

    /// <summary>A drop shadow's settings; nothing is drawn.</summary>
    public class Shadow : UIBehaviour
    {
        [SerializeField]
        private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);

        [SerializeField]
        private Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor
        {
            get { return m_EffectColor; }
            set { m_EffectColor = value; }
        }

        public Vector2 effectDistance
        {
            get { return m_EffectDistance; }
            set { m_EffectDistance = value; }
        }
    }

    public class Outline : Shadow
    {
    }
}
