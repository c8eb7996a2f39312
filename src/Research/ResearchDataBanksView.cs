/*
 * Spreads one overall research progress across an ordered stack of bank views, filling the banks
 * one after another. Every entry point converts its input to completed bank units, which is the
 * total fraction times the bank count. It then calls ApplyCompletedBankUnits, which gives each
 * bank its share and updates a localized percentage label and a plain "completed / total" label.
 * PlayDrainToZero and PlayDrainFromToZero animate the value down to zero in a few randomly timed
 * steps on unscaled time. Only one drain runs at a time, and the public Set methods cancel it.
 * Caches skip redundant work and are cleared by InvalidateVisualCache.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle.Research
{
    /// <summary>
    /// Drives a stack of research data banks. The total percentage is contributed sequentially.
    /// </summary>
    public sealed class ResearchDataBanksView : MonoBehaviour
    {
        /// <summary>
        /// Order defines fill order: the bank at index 0 fills first.
        /// </summary>
        [SerializeField] List<ResearchDataBankView> dataBanks = new List<ResearchDataBankView>();
        [SerializeField] TMP_Text totalPercentageText;
        [SerializeField] TMP_Text completedBanksText;
        /// <summary>
        /// Current total fraction; every setter keeps it in sync, and the drain, re-enable,
        /// validation and language refresh all read it.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float previewTotalProgress01;
        [SerializeField] float completionDrainSeconds = 2f;
        [SerializeField] int minCompletionDrainSteps = 3;
        [SerializeField] int maxCompletionDrainSteps = 6;
        /// <summary>
        /// Each step weight is drawn from 1 ± this value; 0.35 gives weights between 0.65 and 1.35
        /// before they are scaled to the duration.
        /// </summary>
        [SerializeField] float stepTimingJitter = 0.35f;

        /// <summary>
        /// These caches let repeated calls with unchanged values skip bank and label writes;
        /// InvalidateVisualCache resets all of them.
        /// </summary>
        int lastAppliedBankCount = -1;
        int lastTotalPercentage = -1;
        int lastCompletedBankTenths = int.MinValue;
        int lastLabelBankCount = -1;
        /// <summary>
        /// Non-null while a drain runs; new drain requests are ignored until it is cleared.
        /// </summary>
        Coroutine drainCoroutine;
        bool warnedMissingBanks;
        bool hasAppliedBankUnits;
        float lastAppliedBankUnits;
        System.IDisposable languageChangedSubscription;

        void OnEnable()
        {
            BindLanguageChangedEvent();
            if (!Application.isPlaying)
            {
                return;
            }

            InvalidateVisualCache();
            ApplyCompletedBankUnits(previewTotalProgress01 * (dataBanks != null ? dataBanks.Count : 0));
        }

        public void SetTotalProgress01(float totalProgress01)
        {
            // Stopping first means an explicit value wins over a running drain instead of being
            // overwritten on the drain's next step.
            StopDrain();
            ApplyTotalProgress01(totalProgress01);
        }

        public void PlayDrainToZero()
        {
            PlayDrainToZero(completionDrainSeconds);
        }

        public void PlayDrainToZero(float durationSeconds)
        {
            // A running drain is left as it is; this call neither restarts nor queues another.
            if (drainCoroutine != null)
            {
                return;
            }

            // StartCoroutine needs an active and enabled behaviour; without one the bar snaps
            // straight to empty.
            if (!CanRunDrainCoroutine())
            {
                ApplyTotalProgress01(0f);
                return;
            }

            // With nothing to animate, the bar jumps straight to zero.
            if (previewTotalProgress01 <= 0f || durationSeconds <= 0f)
            {
                ApplyTotalProgress01(0f);
                return;
            }

            drainCoroutine = StartCoroutine(DrainToZeroStepped(durationSeconds));
        }

        public void PlayDrainFromToZero(float startProgress01, float durationSeconds)
        {
            if (drainCoroutine != null)
            {
                return;
            }

            var clampedStart = Mathf.Clamp01(startProgress01);
            if (!CanRunDrainCoroutine())
            {
                ApplyTotalProgress01(0f);
                return;
            }

            // The start value is shown at once, so the drain begins from it even if the bar showed
            // something else.
            ApplyTotalProgress01(clampedStart);

            if (clampedStart <= 0f || durationSeconds <= 0f)
            {
                ApplyTotalProgress01(0f);
                return;
            }

            drainCoroutine = StartCoroutine(DrainToZeroStepped(clampedStart, durationSeconds));
        }

        void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            // Stopping and clearing the handle here means a drain never outlives a disable, and no
            // stale handle is left to make later drain requests return early.
            StopDrain();
        }

        void ApplyTotalProgress01(float totalProgress01)
        {
            var clampedProgress = Mathf.Clamp01(totalProgress01);
            var bankCount = dataBanks != null ? dataBanks.Count : 0;
            previewTotalProgress01 = clampedProgress;

            // Example: 4 banks at 0.4 give 1.6 units, which is one full bank plus 60% of the
            // second.
            var completedBankUnits = clampedProgress * bankCount;
            ApplyCompletedBankUnits(completedBankUnits);
        }

        public void SetTotalProgressPercent(float percent)
        {
            SetTotalProgress01(percent / 100f);
        }

        /// <summary>
        /// Sets a precise completed-bank count. A value like 1.3 means one full bank plus 30% of the second bank.
        /// </summary>
        public void SetCompletedBankUnits(float completedBankUnits)
        {
            StopDrain();

            var bankCount = dataBanks != null ? dataBanks.Count : 0;
            // Example: 1.3 units across 5 banks stores 0.26, so the total label reads 26%.
            var clampedUnits = Mathf.Clamp(completedBankUnits, 0f, bankCount);
            previewTotalProgress01 = bankCount > 0 ? clampedUnits / bankCount : 0f;

            ApplyCompletedBankUnits(clampedUnits);
        }

        [ContextMenu("Collect Data Banks")]
        public void CollectDataBanks()
        {
            if (dataBanks == null)
            {
                dataBanks = new List<ResearchDataBankView>();
            }
            else
            {
                dataBanks.Clear();
            }

            // Inactive children are included.
            var banks = GetComponentsInChildren<ResearchDataBankView>(true);
            dataBanks.AddRange(banks);

            // After sorting, the bank highest in the hierarchy sits at index 0 and fills first.
            dataBanks.Sort(CompareByHierarchyOrder);

            InvalidateVisualCache();
            // This goes through SetTotalProgress01, so collecting also cancels a running drain.
            SetTotalProgress01(previewTotalProgress01);
        }

        IEnumerator DrainToZeroStepped(float durationSeconds)
        {
            var startProgress = Mathf.Clamp01(previewTotalProgress01);
            // The start value is captured when the drain starts, and the two-argument overload
            // then does the stepping.
            yield return DrainToZeroStepped(startProgress, durationSeconds);
        }

        IEnumerator DrainToZeroStepped(float startProgress, float durationSeconds)
        {
            startProgress = Mathf.Clamp01(startProgress);
            // Random.Range with int arguments excludes the upper bound, hence the +1: with 3 and 6
            // the drain has 3 to 6 steps.
            var stepCount = Random.Range(minCompletionDrainSteps, maxCompletionDrainSteps + 1);
            var weights = new float[stepCount];
            var totalWeight = 0f;
            const float minStepWeight = 0.05f;
            for (var index = 0; index < stepCount; index++)
            {
                var weight = Random.Range(1f - stepTimingJitter, 1f + stepTimingJitter);
                // The floor keeps a large jitter from producing zero or negative durations; with a
                // jitter of 1.2, a draw of -0.2 becomes 0.05.
                weight = Mathf.Max(minStepWeight, weight);
                weights[index] = weight;
                totalWeight += weight;
            }

            for (var index = 0; index < stepCount; index++)
            {
                // Weights are normalised, so the step durations add up to durationSeconds; the
                // timing of each step varies but the total does not.
                var stepDuration = totalWeight > 0f
                    ? durationSeconds * (weights[index] / totalWeight)
                    : durationSeconds / stepCount;
                yield return WaitForUnscaledSeconds(stepDuration);

                // Progress falls in equal slices of the start value whatever the timing: a start
                // of 0.6 with 3 steps shows 0.4, then 0.2, then 0.
                var remainingProgress = startProgress * (1f - ((index + 1f) / stepCount));
                ApplyTotalProgress01(remainingProgress);
            }

            // Clearing the handle here lets the next drain request start.
            ApplyTotalProgress01(0f);
            drainCoroutine = null;
        }

        static IEnumerator WaitForUnscaledSeconds(float seconds)
        {
            if (seconds <= 0f)
            {
                yield break;
            }

            var elapsedSeconds = 0f;
            while (elapsedSeconds < seconds)
            {
                // Unscaled time keeps the drain moving when Time.timeScale is 0 or lowered; the
                // wait ends on the first frame whose summed time reaches the target, so it can
                // overrun by up to one frame.
                elapsedSeconds += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        void StopDrain()
        {
            if (drainCoroutine == null)
            {
                return;
            }

            StopCoroutine(drainCoroutine);
            drainCoroutine = null;
        }

        bool CanRunDrainCoroutine()
        {
            return isActiveAndEnabled && gameObject.activeInHierarchy;
        }

        void OnValidate()
        {
            previewTotalProgress01 = Mathf.Clamp01(previewTotalProgress01);
            completionDrainSeconds = Mathf.Max(0f, completionDrainSeconds);
            // Keeps the drain settings usable: at least one step, a maximum never below the
            // minimum, and no negative duration or jitter.
            minCompletionDrainSteps = Mathf.Max(1, minCompletionDrainSteps);
            maxCompletionDrainSteps = Mathf.Max(minCompletionDrainSteps, maxCompletionDrainSteps);
            stepTimingJitter = Mathf.Max(0f, stepTimingJitter);
            InvalidateVisualCache();
            ApplyCompletedBankUnits(previewTotalProgress01 * (dataBanks != null ? dataBanks.Count : 0));
        }

        void ApplyCompletedBankUnits(float completedBankUnits)
        {
            if (dataBanks == null || dataBanks.Count == 0)
            {
                WarnMissingBanks();
                SetLabels(0f, 0f, 0);
                return;
            }

            // Bank updates are skipped only for the exact same units and bank count; labels still
            // go through SetLabels, which has its own caches.
            if (hasAppliedBankUnits && lastAppliedBankUnits == completedBankUnits && lastAppliedBankCount == dataBanks.Count)
            {
                SetLabels(previewTotalProgress01, completedBankUnits, dataBanks.Count);
                return;
            }

            for (var index = 0; index < dataBanks.Count; index++)
            {
                var bank = dataBanks[index];
                if (bank == null)
                {
                    continue;
                }

                // Bank N contributes progress only after banks 1..N-1 are full.
                var bankProgress01 = Mathf.Clamp01(completedBankUnits - index);
                // With 1.6 units, bank 0 gets 1, bank 1 gets 0.6 and every later bank is clamped
                // to 0.
                bank.SetProgress01(bankProgress01);
            }

            hasAppliedBankUnits = true;
            lastAppliedBankUnits = completedBankUnits;
            lastAppliedBankCount = dataBanks.Count;

            SetLabels(previewTotalProgress01, completedBankUnits, dataBanks.Count);
        }

        void SetLabels(float totalProgress01, float completedBankUnits, int bankCount)
        {
            var totalPercentage = Mathf.RoundToInt(Mathf.Clamp01(totalProgress01) * 100f);
            // The localized total is written only in play mode or when a game root exists, the
            // same rule a single bank uses.
            if ((Application.isPlaying || InternetCafeGameRoot.HasInstance)
                && totalPercentageText != null
                && totalPercentage != lastTotalPercentage)
            {
                totalPercentageText.text = Loc.Format("research.progress.percent", totalPercentage.ToString());
                lastTotalPercentage = totalPercentage;
            }

            // The count label is cached in tenths to match its one-decimal format, so 1.61 and
            // 1.64 both show 1.6 and cause only one write.
            var completedTenths = Mathf.RoundToInt(completedBankUnits * 10f);
            if (completedBanksText != null && (completedTenths != lastCompletedBankTenths || bankCount != lastLabelBankCount))
            {
                // This label is neither localized nor gated on play mode, so it also updates in
                // the editor, e.g. "1.6 / 3"; whole values drop the decimal, as in "2 / 3".
                completedBanksText.text = completedBankUnits.ToString("0.#") + " / " + bankCount;
                lastCompletedBankTenths = completedTenths;
                lastLabelBankCount = bankCount;
            }
        }

        void BindLanguageChangedEvent()
        {
            // Disposing first keeps a repeated OnEnable from holding two subscriptions.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            // Without a game root, this enable gets no language refresh.
            if (!InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshLocalizedText());
        }

        void RefreshLocalizedText()
        {
            InvalidateVisualCache();
            // Reapplies from the stored total so the percentage label is formatted again in the
            // new language.
            ApplyCompletedBankUnits(previewTotalProgress01 * (dataBanks != null ? dataBanks.Count : 0));
        }

        void InvalidateVisualCache()
        {
            // Clearing hasAppliedBankUnits forces the next apply to push progress to every bank
            // again.
            hasAppliedBankUnits = false;
            lastAppliedBankCount = -1;
            lastTotalPercentage = -1;
            lastCompletedBankTenths = int.MinValue;
            lastLabelBankCount = -1;
        }

        void WarnMissingBanks()
        {
            if (warnedMissingBanks)
            {
                return;
            }

            // The flag is never reset, so the warning appears at most once per instance.
            warnedMissingBanks = true;
            Debug.LogWarning("ResearchDataBanksView has no ResearchDataBankView references.", this);
        }

        static int CompareByHierarchyOrder(ResearchDataBankView left, ResearchDataBankView right)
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

            // Comparing root-down sibling-index paths element by element gives depth-first
            // hierarchy order, with an ancestor before its descendants.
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
                path.Add(current.GetSiblingIndex());
                current = current.parent;
            }

            path.Reverse();
            return path;
        }
    }
}
