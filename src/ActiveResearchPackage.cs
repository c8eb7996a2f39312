/*
 * Holds up to three active research entries, each a research id paired with a progress value that
 * is never negative, plus one output multiplier for the whole package. Configure rebuilds the list
 * from parallel id and progress lists, skipping blank and repeated ids and stopping once three
 * entries are accepted. The primary, secondary and tertiary properties read positions 0 to 2 and
 * return an empty id or zero progress when that slot is not filled. SetProgress changes an
 * existing entry found by id, and Clear empties the list and resets the multiplier.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class ActiveResearchPackageEntry
    {
        public string ResearchId { get; }
        public float Progress { get; private set; }

        public ActiveResearchPackageEntry(string researchId, float progress)
        {
            // A null id is stored as empty, so the id comparisons in ActiveResearchPackage never
            // meet null.
            ResearchId = researchId ?? string.Empty;
            // Goes through SetProgress so the constructor applies the same clamp to negative
            // values.
            SetProgress(progress);
        }

        internal void SetProgress(float progress)
        {
            // Negative progress becomes 0; there is no upper bound, so values above 1 are kept as
            // given.
            Progress = progress < 0f ? 0f : progress;
        }
    }

    public sealed class ActiveResearchPackage
    {
        /// <summary>
        /// The initial capacity of 3 matches the three-entry cap that Configure enforces.
        /// </summary>
        private readonly List<ActiveResearchPackageEntry> entries = new List<ActiveResearchPackageEntry>(3);

        public IReadOnlyList<ActiveResearchPackageEntry> Entries => entries;
        public int EntryCount => entries.Count;
        public string PrimaryResearchId => EntryCount > 0 ? entries[0].ResearchId : string.Empty;
        public string SecondaryResearchId => EntryCount > 1 ? entries[1].ResearchId : string.Empty;
        public string TertiaryResearchId => EntryCount > 2 ? entries[2].ResearchId : string.Empty;
        public float PrimaryProgress => EntryCount > 0 ? entries[0].Progress : 0f;
        public float SecondaryProgress => EntryCount > 1 ? entries[1].Progress : 0f;
        public float TertiaryProgress => EntryCount > 2 ? entries[2].Progress : 0f;
        public float OutputMultiplier { get; private set; } = 1f;
        public float CurrentPoints
        {
            get
            {
                // Sums every entry's progress, e.g. 0.4 and 0.25 give 0.65; an empty package gives
                // 0.
                var total = 0f;
                for (var i = 0; i < entries.Count; i++)
                {
                    total += entries[i].Progress;
                }

                return total;
            }
        }
        public bool HasPrimary => EntryCount > 0;
        public bool HasSecondary => EntryCount > 1;
        public bool HasTertiary => EntryCount > 2;

        public bool Contains(string researchId)
        {
            // Blank ids report false at once. Configure relies on this check to skip duplicates
            // before it adds an entry.
            if (string.IsNullOrWhiteSpace(researchId))
            {
                return false;
            }

            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i].ResearchId == researchId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Has no blank guard, but entries never hold blank ids, so a blank or unknown id falls
        /// through to 0.
        /// </summary>
        public float GetProgress(string researchId)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i].ResearchId == researchId)
                {
                    return entries[i].Progress;
                }
            }

            return 0f;
        }

        internal void Configure(string primaryResearchId, string secondaryResearchId, float primaryProgress, float secondaryProgress)
        {
            // The multiplier is 1 when the secondary id is blank and 0.7 otherwise. Passing ("a",
            // "a") yields one entry but still a multiplier of 0.7, because the secondary id is not
            // blank.
            Configure(new[] { primaryResearchId, secondaryResearchId }, new[] { primaryProgress, secondaryProgress }, string.IsNullOrWhiteSpace(secondaryResearchId) ? 1f : 0.7f);
        }

        internal void Configure(IReadOnlyList<string> researchIds, IReadOnlyList<float> progress, float outputMultiplier)
        {
            entries.Clear();
            if (researchIds != null)
            {
                for (var i = 0; i < researchIds.Count && entries.Count < 3; i++)
                {
                    var researchId = researchIds[i];
                    if (string.IsNullOrWhiteSpace(researchId) || Contains(researchId))
                    {
                        continue;
                    }

                    // Progress is taken by source index i, not by entry position, so skipped ids
                    // do not shift it: ids ["", "b"] with progress [0.2, 0.5] give "b" a progress
                    // of 0.5.
                    var entryProgress = progress != null && i < progress.Count ? progress[i] : 0f;
                    entries.Add(new ActiveResearchPackageEntry(researchId, entryProgress));
                }
            }

            // A zero or negative multiplier falls back to 1.
            OutputMultiplier = outputMultiplier > 0f ? outputMultiplier : 1f;
        }

        internal void SetProgress(string researchId, float progress)
        {
            // An unknown id is ignored without any error.
            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i].ResearchId == researchId)
                {
                    entries[i].SetProgress(progress);
                    return;
                }
            }
        }

        internal void Clear()
        {
            entries.Clear();
            // Resets the multiplier to the same default of 1 used at construction.
            OutputMultiplier = 1f;
        }
    }
}
