// Stand-in for the Unity engine: transforms and the object hierarchy (not Unity itself; see README).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// Position, rotation and scale of a GameObject, and its place in the hierarchy (parent and
    /// ordered children). World values are computed through the parents on each read.
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        // A RectTransform derives its local position from its anchors.
        internal virtual Vector3 GetLocalPosition() => localPositionValue;

        internal virtual void SetLocalPosition(Vector3 value)
        {
            localPositionValue = value;
        }

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = value;
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 localEulerAngles
        {
            get => localRotationValue.eulerAngles;
            set => localRotationValue = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotationValue = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        /// The world scale, ignoring the skew that rotated parents would add.
        public Vector3 lossyScale => parentTransform == null ? localScaleValue : Vector3.Scale(parentTransform.lossyScale, localScaleValue);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            localRotationValue = localRotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 inParent = localPosition + localRotationValue * Vector3.Scale(localScaleValue, position);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = parentTransform == null ? position : parentTransform.InverseTransformPoint(position);
            Vector3 unrotated = Quaternion.Inverse(localRotationValue) * (inParent - localPosition);
            return DivideByScale(unrotated, localScaleValue);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = localRotationValue * Vector3.Scale(localScaleValue, vector);
            return parentTransform == null ? inParent : parentTransform.TransformVector(inParent);
        }

        // A zero scale axis maps to zero rather than to infinity.
        private static Vector3 DivideByScale(Vector3 value, Vector3 scale)
        {
            return new Vector3(
                scale.x != 0f ? value.x / scale.x : 0f,
                scale.y != 0f ? value.y / scale.y : 0f,
                scale.z != 0f ? value.z / scale.z : 0f);
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform current = this;
                while (current.parentTransform != null)
                {
                    current = current.parentTransform;
                }
                return current;
            }
        }

        /// The number of transforms in this object's root hierarchy.
        public int hierarchyCount => CountTree(root);

        private static int CountTree(Transform node)
        {
            int count = 1;
            foreach (Transform child in node.children)
            {
                count += CountTree(child);
            }
            return count;
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count)
            {
                // An out-of-range index throws ArgumentOutOfRangeException here; Unity throws a
                // UnityException with the same message.
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            }
            return children[index];
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        /// Moves this object under p (null: to the root), as the last child. With
        /// worldPositionStays the world position, rotation and scale are kept; otherwise the
        /// local ones are.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (isDestroyed || parent == parentTransform)
            {
                return;
            }
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make " + name + " a child of its own child " + parent.name + ".");
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = owner.activeInHierarchy;

            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
            }
            parentTransform = ReferenceEquals(parent, null) || parent.isDestroyed ? null : parent;
            if (parentTransform != null)
            {
                parentTransform.children.Add(this);
            }

            if (worldPositionStays)
            {
                rotation = worldRotation;
                localScaleValue = parentTransform == null ? worldScale : DivideByScale(worldScale, parentTransform.lossyScale);
                position = worldPosition;
            }
            Engine.HierarchyActiveChanged(owner, wasActive);
        }

        public int GetSiblingIndex()
        {
            // A root object gives 0 here, while Unity gives its index among the scene's root
            // objects.
            return parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            // Root objects stay where they are, while Unity reorders them among the scene's roots.
            if (parentTransform == null)
            {
                return;
            }
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        /// Finds a child by name, or a descendant by a path such as "a/b" (inactive ones too).
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        /// True when this transform is parent or one of its descendants (or parent itself).
        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current != null; current = current.parentTransform)
            {
                if (current == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// Enumerates the children (a copy of the list taken when enumeration starts).
        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        // Hands this transform's place in the hierarchy and its local values to the
        // RectTransform that replaces it.
        internal void ReplaceWith(Transform replacement)
        {
            replacement.parentTransform = parentTransform;
            if (parentTransform != null)
            {
                parentTransform.children[parentTransform.children.IndexOf(this)] = replacement;
            }
            foreach (Transform child in children)
            {
                child.parentTransform = replacement;
            }
            replacement.children.AddRange(children);
            children.Clear();
            parentTransform = null;
            replacement.localRotationValue = localRotationValue;
            replacement.localScaleValue = localScaleValue;
            replacement.localPosition = localPositionValue;
        }
    }
}
