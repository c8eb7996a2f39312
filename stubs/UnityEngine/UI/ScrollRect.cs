// Stand-in for the Unity engine: the scroll view (not Unity itself; see README).
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Moves its content inside the viewport for drags, wheel scrolls and normalized positions.
    /// There is no inertia and no elastic animation: a position past the edges is pulled back at
    /// once unless the movement is unrestricted.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2
        }

        [SerializeField]
        private RectTransform m_Content;

        [SerializeField]
        private RectTransform m_Viewport;

        [SerializeField]
        private bool m_Horizontal = true;

        [SerializeField]
        private bool m_Vertical = true;

        [SerializeField]
        private MovementType m_MovementType = MovementType.Elastic;

        [SerializeField]
        private bool m_Inertia = true;

        [SerializeField]
        private float m_ScrollSensitivity = 1f;

        /// <summary>
        /// This stub never updates the scrollbar, while Unity sets its value and size from the
        /// content each frame and hides it by the visibility setting.
        /// </summary>
        [SerializeField]
        private Scrollbar m_VerticalScrollbar;

        [SerializeField]
        private ScrollbarVisibility m_VerticalScrollbarVisibility;

        [NonSerialized]
        private bool dragging;

        [NonSerialized]
        private Vector2 pointerStart;

        [NonSerialized]
        private Vector2 contentStart;

        public RectTransform content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }

        public RectTransform viewport
        {
            get { return m_Viewport; }
            set { m_Viewport = value; }
        }

        public bool horizontal
        {
            get { return m_Horizontal; }
            set { m_Horizontal = value; }
        }

        public bool vertical
        {
            get { return m_Vertical; }
            set { m_Vertical = value; }
        }

        public MovementType movementType
        {
            get { return m_MovementType; }
            set { m_MovementType = value; }
        }

        public bool inertia
        {
            get { return m_Inertia; }
            set { m_Inertia = value; }
        }

        public float scrollSensitivity
        {
            get { return m_ScrollSensitivity; }
            set { m_ScrollSensitivity = value; }
        }

        public Scrollbar verticalScrollbar
        {
            get { return m_VerticalScrollbar; }
            set { m_VerticalScrollbar = value; }
        }

        public ScrollbarVisibility verticalScrollbarVisibility
        {
            get { return m_VerticalScrollbarVisibility; }
            set { m_VerticalScrollbarVisibility = value; }
        }

        /// <summary>0 with the content's bottom at the viewport's bottom, 1 with its top at the top.</summary>
        public float verticalNormalizedPosition
        {
            // Only the vertical axis is offered; Unity also has horizontalNormalizedPosition and
            // normalizedPosition.
            get
            {
                Vector2 min;
                Vector2 max;
                if (!ContentBounds(out min, out max))
                {
                    return 0f;
                }

                Rect view = ViewRect.rect;
                float hidden = (max.y - min.y) - view.height;
                if (hidden <= 0f)
                {
                    return view.yMin > min.y ? 1f : 0f;
                }

                return (view.yMin - min.y) / hidden;
            }
            set
            {
                Vector2 min;
                Vector2 max;
                if (!ContentBounds(out min, out max))
                {
                    return;
                }

                Rect view = ViewRect.rect;
                float hidden = (max.y - min.y) - view.height;
                float newMin = view.yMin - value * hidden;
                Vector2 position = m_Content.anchoredPosition;
                position.y += newMin - min.y;
                m_Content.anchoredPosition = position;
            }
        }

        // No velocity is kept, so there is no movement to stop.
        public virtual void StopMovement()
        {
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null)
            {
                return;
            }

            // The camera is passed as null, where Unity passes eventData.pressEventCamera, so
            // points match Unity only on a canvas drawn without a camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, null, out pointerStart);
            contentStart = m_Content.anchoredPosition;
            dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null)
            {
                return;
            }

            Vector2 pointer;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, null, out pointer))
            {
                return;
            }

            Vector2 position = contentStart + (pointer - pointerStart);
            MoveContent(position);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                dragging = false;
            }
        }

        public virtual void OnScroll(PointerEventData eventData)
        {
            if (!IsActive() || m_Content == null)
            {
                return;
            }

            Vector2 delta = eventData.scrollDelta;
            // Wheel deltas count down as positive; the UI counts up as positive.
            delta.y *= -1f;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                {
                    delta.y = delta.x;
                }

                delta.x = 0f;
            }

            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                {
                    delta.x = delta.y;
                }

                delta.y = 0f;
            }

            MoveContent(m_Content.anchoredPosition + delta * m_ScrollSensitivity);
        }

        private RectTransform ViewRect
        {
            get { return m_Viewport != null ? m_Viewport : (RectTransform)transform; }
        }

        private void MoveContent(Vector2 position)
        {
            Vector2 current = m_Content.anchoredPosition;
            if (!m_Horizontal)
            {
                position.x = current.x;
            }

            if (!m_Vertical)
            {
                position.y = current.y;
            }

            m_Content.anchoredPosition = position;
            if (m_MovementType != MovementType.Unrestricted)
            {
                m_Content.anchoredPosition = position + EdgeOffset();
            }
        }

        // How far the content must move so that it no longer leaves a gap inside the viewport.
        private Vector2 EdgeOffset()
        {
            Vector2 offset = Vector2.zero;
            Vector2 min;
            Vector2 max;
            if (!ContentBounds(out min, out max))
            {
                return offset;
            }

            Rect view = ViewRect.rect;
            if (m_Horizontal)
            {
                if (min.x > view.xMin)
                {
                    offset.x = view.xMin - min.x;
                }
                else if (max.x < view.xMax)
                {
                    offset.x = view.xMax - max.x;
                }
            }

            if (m_Vertical)
            {
                // Content shorter than the viewport is pinned to the top here whatever its pivot,
                // and narrow content to the left; Unity first spreads such content's bounds about
                // its pivot, so content pivoted at the bottom stays at the bottom.
                if (max.y < view.yMax)
                {
                    offset.y = view.yMax - max.y;
                }
                else if (min.y > view.yMin)
                {
                    offset.y = view.yMin - min.y;
                }
            }

            return offset;
        }

        // The content's corners in the viewport's space.
        private bool ContentBounds(out Vector2 min, out Vector2 max)
        {
            min = Vector2.zero;
            max = Vector2.zero;
            if (m_Content == null)
            {
                return false;
            }

            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            RectTransform view = ViewRect;
            for (int i = 0; i < 4; i++)
            {
                Vector3 local = view.InverseTransformPoint(corners[i]);
                var point = new Vector2(local.x, local.y);
                min = i == 0 ? point : Vector2.Min(min, point);
                max = i == 0 ? point : Vector2.Max(max, point);
            }

            return true;
        }
    }
}
