/*
 * Shows one research bank's progress as a column of dot images plus a localized percentage label.
 * Callers pass a 0..1 fraction, a percent or a dot count. Each path clamps the value, stores it in
 * previewProgress01 and hands it to ApplyFilledDots, which recolours the dots and then updates the
 * label. Two caches, lastFilledDots and lastPercentage, skip unchanged work. InvalidateVisualCache
 * resets them when the dot list, inspector values or language change. A LanguageChanged
 * subscription is taken in OnEnable and released in OnDisable.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle.Research
{
    /// <summary>
    /// One research data bank made of green dot images.
    /// </summary>
    public sealed class ResearchDataBankView : MonoBehaviour
    {
        /// <summary>
        /// Filled and empty dots share the same RGB; an empty dot is the same green at 5% alpha, so
        /// it stays faintly visible.
        /// </summary>
        static readonly Color FilledDotColor = new Color(14f / 255f, 224f / 255f, 0f, 1f);
        static readonly Color EmptyDotColor = new Color(14f / 255f, 224f / 255f, 0f, 0.05f);

        /// <summary>
        /// Order matters: after CollectGreenDots the list follows hierarchy order, and the last
        /// entry is the first dot to fill.
        /// </summary>
        [SerializeField] List<Image> greenDots = new List<Image>();
        [SerializeField] TMP_Text percentageText;
        /// <summary>
        /// Last applied progress; it also serves as the inspector preview and is what language
        /// refreshes and re-collection redraw from.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float previewProgress01;

        /// <summary>
        /// -1 never matches a real count or percentage, so the first apply after
        /// InvalidateVisualCache always writes every dot and the label.
        /// </summary>
        int lastFilledDots = -1;
        int lastPercentage = -1;
        bool warnedMissingDots;
        System.IDisposable languageChangedSubscription;

        void OnEnable()
        {
            BindLanguageChangedEvent();
            // In edit mode only the subscription is bound; OnValidate draws the preview there
            // instead.
            if (!Application.isPlaying)
            {
                return;
            }

            InvalidateVisualCache();
            SetProgress01(previewProgress01);
        }

        void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        public void SetProgress01(float progress01)
        {
            var clampedProgress = Mathf.Clamp01(progress01);
            var dotCount = greenDots != null ? greenDots.Count : 0;
            var filledDots = GetFilledDotCount(clampedProgress, dotCount);
            previewProgress01 = clampedProgress;

            ApplyFilledDots(filledDots, clampedProgress);
        }

        public void SetProgressPercent(float percent)
        {
            SetProgress01(percent / 100f);
        }

        public void SetFilledDots(int filledDots)
        {
            var dotCount = greenDots != null ? greenDots.Count : 0;
            // Out-of-range counts are clamped and the fraction is derived back from the count,
            // e.g. 4 of 10 dots stores 0.4, so the label reads 40%.
            var clampedDots = Mathf.Clamp(filledDots, 0, dotCount);
            var clampedProgress = dotCount > 0 ? (float)clampedDots / dotCount : 0f;
            previewProgress01 = clampedProgress;

            ApplyFilledDots(clampedDots, clampedProgress);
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

            // Passing true includes inactive children, so dots that are hidden at edit time are
            // still collected.
            var images = GetComponentsInChildren<Image>(true);
            for (var index = 0; index < images.Length; index++)
            {
                var image = images[index];
                if (image == null || !IsGreenDotName(image.gameObject.name))
                {
                    continue;
                }

                greenDots.Add(image);
            }

            // The explicit hierarchy sort fixes the fill order to the scene layout rather than to
            // the lookup result.
            greenDots.Sort(CompareByHierarchyOrder);

            InvalidateVisualCache();
            SetProgress01(previewProgress01);
        }

        void OnValidate()
        {
            previewProgress01 = Mathf.Clamp01(previewProgress01);
            InvalidateVisualCache();
            ApplyFilledDots(GetFilledDotCount(previewProgress01, greenDots != null ? greenDots.Count : 0), previewProgress01);
        }

        void ApplyFilledDots(int filledDots, float progress01)
        {
            if (greenDots == null || greenDots.Count == 0)
            {
                WarnMissingDots();
                SetPercentageText(progress01);
                return;
            }

            // Dot colours are rewritten only when the filled count changes; the label is still
            // checked on every call because one count can cover several percentages.
            if (filledDots != lastFilledDots)
            {
                for (var index = 0; index < greenDots.Count; index++)
                {
                    var dot = greenDots[index];
                    if (dot == null)
                    {
                        continue;
                    }

                    // Dots fill from the end of the list: with 10 dots and 3 filled, indices 9, 8
                    // and 7 get rendered indices 1, 2 and 3 and turn solid while indices 0 to 6
                    // stay faint.
                    var renderedDotIndex = greenDots.Count - index;
                    var color = renderedDotIndex <= filledDots ? FilledDotColor : EmptyDotColor;
                    if (dot.color != color)
                    {
                        dot.color = color;
                    }
                }

                lastFilledDots = filledDots;
            }

            SetPercentageText(progress01);
        }

        void SetPercentageText(float progress01)
        {
            // Outside play mode the label is written only when a game root instance exists;
            // otherwise it keeps whatever text it already has.
            if (!Application.isPlaying && !InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            // Rounded, unlike the floored dot count: 0.456 shows 46% while 10 dots show 4 filled.
            var percentage = Mathf.RoundToInt(Mathf.Clamp01(progress01) * 100f);
            if (percentageText != null && percentage != lastPercentage)
            {
                percentageText.text = Loc.Format("research.progress.percent", percentage.ToString());
                lastPercentage = percentage;
            }
        }

        void BindLanguageChangedEvent()
        {
            // Disposing first keeps a repeated OnEnable from holding two subscriptions.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            // Without a game root there is no event source, so this enable gets no language
            // refresh.
            if (!InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshLocalizedText());
        }

        void RefreshLocalizedText()
        {
            // Clearing lastPercentage forces an unchanged percentage to be formatted again in the
            // new language.
            InvalidateVisualCache();
            SetProgress01(previewProgress01);
        }

        void InvalidateVisualCache()
        {
            lastFilledDots = -1;
            lastPercentage = -1;
        }

        void WarnMissingDots()
        {
            if (warnedMissingDots)
            {
                return;
            }

            // The flag is never reset, so the warning appears at most once per instance.
            warnedMissingDots = true;
            Debug.LogWarning("ResearchDataBankView has no GreenDot Image references.", this);
        }

        static int GetFilledDotCount(float progress01, int dotCount)
        {
            // Zero dots or zero progress give 0 and 1 fills all; otherwise the value is floored,
            // so 0.99 with 10 dots fills 9 and a bank only looks full at 100%.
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

        static bool IsGreenDotName(string objectName)
        {
            // Any name that begins with GreenDot matches, including numbered duplicates such as
            // "GreenDot (1)".
            return objectName == "GreenDot" || objectName.StartsWith("GreenDot", System.StringComparison.Ordinal);
        }

        static int CompareByHierarchyOrder(Image left, Image right)
        {
            return CompareTransforms(left != null ? left.transform : null, right != null ? right.transform : null);
        }

        static int CompareTransforms(Transform left, Transform right)
        {
            if (left == right)
            {
                return 0;
            }

            // Null references sort after every live transform.
            if (left == null)
            {
                return 1;
            }

            if (right == null)
            {
                return -1;
            }

            // Each path lists sibling indices from the root down, so comparing element by element
            // gives depth-first hierarchy order; when one path is a prefix of the other, the
            // ancestor sorts first.
            var leftPath = GetHierarchyPath(left);
            var rightPath = GetHierarchyPath(right);
            var pathCount = Mathf.Min(leftPath.Count, rightPath.Count);

            for (var index = 0; index < pathCount; index++)
            {
                var result = leftPath[index].CompareTo(rightPath[index]);
                if (result != 0)
                {
                    return result;
                }
            }

            return leftPath.Count.CompareTo(rightPath.Count);
        }

        static List<int> GetHierarchyPath(Transform target)
        {
            var path = new List<int>();
            var current = target;
            while (current != null)
            {
                // Built from the target up to the root and then reversed, so index 0 holds the
                // root's sibling index.
                path.Add(current.GetSiblingIndex());
                current = current.parent;
            }

            path.Reverse();
            return path;
        }
    }
}
