// Stand-in for the Unity engine: rect transforms (not Unity itself; see README).
using System;

namespace UnityEngine
{
    /// A transform with a rectangle, placed by anchors in its parent's rectangle. The rectangle
    /// is computed from sizeDelta, the anchors and the parent's rectangle on each read; nothing
    /// is laid out.
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchoredPositionValue;
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin
        {
            get => anchorMinValue;
            set => anchorMinValue = value;
        }

        public Vector2 anchorMax
        {
            get => anchorMaxValue;
            set => anchorMaxValue = value;
        }

        /// The pivot's position relative to the anchor reference point.
        public Vector2 anchoredPosition
        {
            get => anchoredPositionValue;
            set => anchoredPositionValue = value;
        }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(anchoredPositionValue.x, anchoredPositionValue.y, localPositionValue.z);
            set
            {
                anchoredPositionValue = new Vector2(value.x, value.y);
                localPositionValue.z = value.z;
            }
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaValue;
            set => sizeDeltaValue = value;
        }

        public Vector2 pivot
        {
            get => pivotValue;
            set => pivotValue = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPositionValue - Vector2.Scale(sizeDeltaValue, pivotValue);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDeltaValue -= offset;
                anchoredPositionValue += Vector2.Scale(offset, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPositionValue + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDeltaValue += offset;
                anchoredPositionValue += Vector2.Scale(offset, pivotValue);
            }
        }

        /// The rectangle in local space: its size is the parent's size between the anchors plus
        /// sizeDelta, placed so that the pivot is at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = ParentSize();
                float width = size.x * (anchorMaxValue.x - anchorMinValue.x) + sizeDeltaValue.x;
                float height = size.y * (anchorMaxValue.y - anchorMinValue.y) + sizeDeltaValue.y;
                return new Rect(-pivotValue.x * width, -pivotValue.y * height, width, height);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            if (axis == Axis.Horizontal)
            {
                sizeDeltaValue.x = size - parentSize.x * (anchorMaxValue.x - anchorMinValue.x);
            }
            else
            {
                sizeDeltaValue.y = size - parentSize.y * (anchorMaxValue.y - anchorMinValue.y);
            }
        }

        /// Fills the array with the world positions of the corners: bottom left, top left, top
        /// right, bottom right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect local = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(local.xMin, local.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(local.xMin, local.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(local.xMax, local.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(local.xMax, local.yMin, 0f));
        }

        private Vector2 ParentSize()
        {
            return parentTransform is RectTransform parentRect ? parentRect.rect.size : Vector2.zero;
        }

        // The point in the parent's space that anchoredPosition is measured from: between the
        // anchors, interpolated by the pivot.
        private Vector2 AnchorReference()
        {
            if (!(parentTransform is RectTransform parentRect))
            {
                return Vector2.zero;
            }
            Rect area = parentRect.rect;
            return new Vector2(
                area.x + area.width * (anchorMinValue.x + (anchorMaxValue.x - anchorMinValue.x) * pivotValue.x),
                area.y + area.height * (anchorMinValue.y + (anchorMaxValue.y - anchorMinValue.y) * pivotValue.y));
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 reference = AnchorReference();
            return new Vector3(reference.x + anchoredPositionValue.x, reference.y + anchoredPositionValue.y, localPositionValue.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 reference = AnchorReference();
            anchoredPositionValue = new Vector2(value.x - reference.x, value.y - reference.y);
            localPositionValue.z = value.z;
        }
    }
}
