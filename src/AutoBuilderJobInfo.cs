/*
 * Immutable value snapshots of auto-builder work: one job's kind, slot, component, names, cost and
 * timing, plus a record of finished work stamped with game time. The started and finished wrappers
 * reuse the job snapshot unchanged, and the finished one adds whether the part was installed.
 * Every string passed in as null is stored as an empty string, so readers can use names and ids
 * without null checks.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public readonly struct AutoBuilderJobInfo
    {
        public AutoBuilderJobKind Kind { get; }
        public int SlotIndex { get; }
        public PcComponentType ComponentType { get; }
        public string FromName { get; }
        public string ToName { get; }
        public BigDouble Cost { get; }
        public float Progress01 { get; }
        public float RemainingSeconds { get; }
        public string ToComponentId { get; }
        public string FromComponentId { get; }

        /// <summary>
        /// The two component ids are optional and default to null, which is stored as empty, so
        /// callers that only know display names can leave them out.
        /// </summary>
        public AutoBuilderJobInfo(
            AutoBuilderJobKind kind,
            int slotIndex,
            PcComponentType componentType,
            string fromName,
            string toName,
            BigDouble cost,
            float progress01,
            float remainingSeconds,
            string toComponentId = null,
            string fromComponentId = null)
        {
            FromComponentId = fromComponentId ?? string.Empty;
            Kind = kind;
            SlotIndex = slotIndex;
            ComponentType = componentType;
            FromName = fromName ?? string.Empty;
            ToName = toName ?? string.Empty;
            Cost = cost;
            Progress01 = progress01;
            RemainingSeconds = remainingSeconds;
            ToComponentId = toComponentId ?? string.Empty;
        }
    }

    /// <summary>
    /// Unlike the job snapshot, a recent entry has no progress, timing or component ids: only what
    /// was done, where, at what cost and at which game time.
    /// </summary>
    public readonly struct AutoBuilderRecentEntry
    {
        public RuntimeGameTime GameTime { get; }
        public AutoBuilderJobKind Kind { get; }
        public int SlotIndex { get; }
        public PcComponentType ComponentType { get; }
        public string FromName { get; }
        public string ToName { get; }
        public BigDouble Cost { get; }

        public AutoBuilderRecentEntry(
            RuntimeGameTime gameTime,
            AutoBuilderJobKind kind,
            int slotIndex,
            PcComponentType componentType,
            string fromName,
            string toName,
            BigDouble cost)
        {
            GameTime = gameTime;
            Kind = kind;
            SlotIndex = slotIndex;
            ComponentType = componentType;
            FromName = fromName ?? string.Empty;
            ToName = toName ?? string.Empty;
            Cost = cost;
        }
    }

    public readonly struct AutoBuilderJobStarted
    {
        public AutoBuilderJobInfo Job { get; }

        public AutoBuilderJobStarted(AutoBuilderJobInfo job)
        {
            Job = job;
        }
    }

    /// <summary>
    /// Installed tells a job that ended with its part installed apart from one that ended without
    /// it; the job snapshot has the same shape in both cases.
    /// </summary>
    public readonly struct AutoBuilderJobFinished
    {
        public AutoBuilderJobInfo Job { get; }
        public bool Installed { get; }

        public AutoBuilderJobFinished(AutoBuilderJobInfo job, bool installed)
        {
            Job = job;
            Installed = installed;
        }
    }
}
