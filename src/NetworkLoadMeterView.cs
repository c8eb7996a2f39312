/*
 * Drives a network-load meter. A normalized load is clamped to 0–1, turned into a count of lit
 * dots among a list of Image references, and written as a percentage label. The public setters
 * show the optional root and pass the load to ApplyLoad01, which also stores the last load so
 * OnValidate and CollectGreenDots can repaint with it. The dot list can be assigned by hand or
 * rebuilt from child objects whose names start with "GreenDot", sorted into hierarchy order.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class NetworkLoadMeterView : MonoBehaviour
    {
        /// <summary>
        /// Filled and empty dots use the same green, and the empty one differs only by an alpha of
        /// 0.05, so unlit dots stay faintly visible.
        /// </summary>
        private static readonly Color FilledDotColor = new Color(14f / 255f, 224f / 255f, 0f);
        private static readonly Color EmptyDotColor = new Color(14f / 255f, 224f / 255f, 0f, 0.05f);

        [SerializeField]
        [Tooltip("Optional root shown with the load meter.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("TextMeshPro percent label.")]
        private TMP_Text percentText;

        [SerializeField]
        [Tooltip("Network load dot images. Same visual fill behavior as Research Data Bank GreenDot images.")]
        private List<Image> greenDots = new List<Image>();

        /// <summary>
        /// Holds the last clamped load that was applied, so the meter can be repainted when the dot
        /// list is rebuilt or the component is validated.
        /// </summary>
        private float previewLoad01;
        /// <summary>
        /// Limits the missing-dots warning to one log per component instance.
        /// </summary>
        private bool warnedMissingDots;

        private void Awake()
        {
            // Dots are collected automatically only when none were assigned, so a list ordered by
            // hand is kept as it is.
            if (greenDots == null || greenDots.Count == 0)
            {
                CollectGreenDots();
            }

            SetDotRaycastTargets(false);
        }

        private void OnValidate()
        {
            // Re-clamps the stored load and repaints the dots and label with it; the percent label
            // is refreshed even when there are no dots.
            previewLoad01 = Mathf.Clamp01(previewLoad01);
            if (greenDots != null && greenDots.Count > 0)
            {
                ApplyFilledDots(GetFilledDotCount(previewLoad01, greenDots.Count), previewLoad01);
            }

            SetPercentText(previewLoad01);
        }

        public void Render(float normalizedLoad)
        {
            SetLoad01(normalizedLoad);
        }

        public void SetLoad01(float normalizedLoad)
        {
            // The root is only ever activated here; nothing in this class hides it again.
            if (root != null)
            {
                root.SetActive(true);
            }

            ApplyLoad01(normalizedLoad);
        }

        public void SetLoadPercent(float percent)
        {
            // Expects a value from 0 to 100, so 45 becomes 0.45 before clamping.
            SetLoad01(percent / 100f);
        }

        [ContextMenu("Collect Green Dots")]
        public void CollectGreenDots()
        {
            if (greenDots == null)
            {
                greenDots = new List<Image>();
            }
            else
            {
                greenDots.Clear();
            }

            // Passing true includes inactive children, and the search also covers this object's
            // own Image.
            Image[] images = GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                // Matches any name starting with "GreenDot", such as "GreenDot (3)".
                if (image != null && IsGreenDotName(image.gameObject.name))
                {
                    greenDots.Add(image);
                }
            }

            // Puts the collected dots into scene hierarchy order, then repaints them with the
            // stored load.
            greenDots.Sort(CompareByHierarchyOrder);
            ApplyLoad01(previewLoad01);
        }

        private void ApplyLoad01(float normalizedLoad)
        {
            float load01 = Mathf.Clamp01(normalizedLoad);
            previewLoad01 = load01;

            // When there are dots, ApplyFilledDots also updates the label; without them the
            // warning is logged once and only the label is set.
            if (greenDots != null && greenDots.Count > 0)
            {
                ApplyFilledDots(GetFilledDotCount(load01, greenDots.Count), load01);
                return;
            }

            WarnMissingDots();
            SetPercentText(load01);
        }

        private void ApplyFilledDots(int filledDots, float load01)
        {
            int dotCount = greenDots.Count;
            for (int i = 0; i < dotCount; i++)
            {
                Image filledDot = greenDots[i];
                if (filledDot == null)
                {
                    continue;
                }

                // Counts from the end of the list, so the last entry gets 1 and the first gets
                // dotCount. With 5 dots and 2 filled, entries 3 and 4 light up and entries 0 to 2
                // stay dim.
                int dotOrderFromLeft = dotCount - i;
                filledDot.color = dotOrderFromLeft <= filledDots ? FilledDotColor : EmptyDotColor;
                // Raycast targeting is switched off on every repaint, not only in Awake.
                filledDot.raycastTarget = false;
            }

            if (percentText != null)
            {
                SetPercentText(load01);
            }
        }

        private void SetPercentText(float load01)
        {
            if (percentText != null)
            {
                percentText.text = RegionalFormat.FormatRatioAsPercent(Mathf.Clamp01(load01), 0, 0, null);
                percentText.raycastTarget = false;
            }
        }

        private void WarnMissingDots()
        {
            if (warnedMissingDots)
            {
                return;
            }

            warnedMissingDots = true;
            Debug.LogWarning("NetworkLoadMeterView has no GreenDot Image references.", this);
        }

        private static int GetFilledDotCount(float progress01, int dotCount)
        {
            // Rounding down means a dot lights only once its full share is reached: 0.55 over 10
            // dots gives 5 and 0.99 gives 9. All dots light only at 1 or above.
            if (dotCount <= 0 || progress01 <= 0f)
            {
                return 0;
            }

            if (progress01 >= 1f)
            {
                return dotCount;
            }

            return Mathf.FloorToInt(progress01 * dotCount);
        }

        private static bool IsGreenDotName(string objectName)
        {
            return objectName == "GreenDot" || objectName.StartsWith("GreenDot", StringComparison.Ordinal);
        }

        private static int CompareByHierarchyOrder(Image left, Image right)
        {
            Transform leftTransform = left != null ? left.transform : null;
            Transform rightTransform = right != null ? right.transform : null;
            return CompareTransforms(leftTransform, rightTransform);
        }

        private static int CompareTransforms(Transform left, Transform right)
        {
            // Null entries compare as greater, so they sort to the end of the list.
            if (left == right)
            {
                return 0;
            }

            if (left == null)
            {
                return 1;
            }

            if (right == null)
            {
                return -1;
            }

            // Each path is a list of sibling indices from the scene root down, and the first
            // differing index decides the order, so [0,1,5] comes before [0,2,0].
            List<int> leftPath = GetHierarchyPath(left);
            List<int> rightPath = GetHierarchyPath(right);
            int count = Mathf.Min(leftPath.Count, rightPath.Count);
            for (int i = 0; i < count; i++)
            {
                int comparison = leftPath[i].CompareTo(rightPath[i]);
                if (comparison != 0)
                {
                    return comparison;
                }
            }

            // When one path is a prefix of the other, the shorter one (the ancestor) comes first.
            return leftPath.Count.CompareTo(rightPath.Count);
        }

        private static List<int> GetHierarchyPath(Transform target)
        {
            List<int> path = new List<int>();
            Transform current = target;
            while (current != null)
            {
                // At the top level, GetSiblingIndex gives the index among the scene's root
                // objects.
                path.Add(current.GetSiblingIndex());
                current = current.parent;
            }

            path.Reverse();
            return path;
        }

        /// <summary>
        /// Awake calls this with false so the dots never catch pointer raycasts; null entries are
        /// skipped.
        /// </summary>
        private void SetDotRaycastTargets(bool raycastTarget)
        {
            if (greenDots == null)
            {
                return;
            }

            for (int i = 0; i < greenDots.Count; i++)
            {
                if (greenDots[i] != null)
                {
                    greenDots[i].raycastTarget = raycastTarget;
                }
            }
        }
    }
}
