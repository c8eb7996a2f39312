/*
 * Serializable snapshots of the log director's saved state and of its pending events, held as
 * plain public fields. Version starts at CurrentVersion, so every new capture is marked 2. Both
 * arrays start empty, not null.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>ログディレクターの状態を保存するためのシリアライズ可能なスナップショット。</summary>
    [Serializable]
    public sealed class CafeLogDirectorCapture
    {
        public const int CurrentVersion = 2;

        public int Version = CurrentVersion;
        public double RuntimeSeconds;
        public long Sequence;
        public long NextCandidateId;
        public CafeLogWorldMemoryCapture Memory;
        public CafeLogSchedulerCapture Scheduler;
        public CafeLogActiveSessionCapture[] ActiveSessions = Array.Empty<CafeLogActiveSessionCapture>();
        public CafeLogPendingEventCapture[] PendingEvents = Array.Empty<CafeLogPendingEventCapture>();
    }

    [Serializable]
    public sealed class CafeLogPendingEventCapture
    {
        /// <summary>
        /// One queued event: its saved record plus the raw values it carries.
        /// </summary>
        public CafeLogEventRecordSaveData Record;
        public string PrimaryId;
        public string SecondaryId;
        public int IntValue;
        public float ValueA;
        public float ValueB;
        public bool Flag;
        public PcComponentType ComponentType;
        public Numbers.BigDouble Amount;
    }
}
