/*
 * Keeps a bounded memory of recent events and messages, plus per-speaker claim counts, per-PC
 * reputation and conversation threads. RecordMessage adds to the message ring and also updates the
 * sender's speaker state, so both stay in step. Speakers, PCs and threads are each held in a
 * dictionary keyed by id, with a parallel order list that drives eviction and capture order.
 * Capture writes everything into save objects, and TryRestore clears all state before rebuilding
 * it from a capture. When any store is full, adding a new entry first evicts an old one.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Memoria semantica por identidad reusable: conserva conocimiento de speakers,
    /// reputacion de PC y hilos vivos.
    /// </summary>
    public sealed class CafeLogWorldMemory
    {
        /// <summary>
        /// Defaults used when a constructor argument is zero or negative; each bounds one ring
        /// buffer, store or per-speaker claim dictionary.
        /// </summary>
        private const int DefaultEventCapacity = 128;
        private const int DefaultMessageCapacity = 128;
        private const int DefaultSpeakerCapacity = 32;
        private const int DefaultPcCapacity = 32;
        private const int DefaultThreadCapacity = 32;
        private const int DefaultClaimsPerSpeaker = 32;

        /// <summary>
        /// Per-speaker accumulator. Counters only grow through the Record methods, and restore
        /// overwrites them. The claim dictionaries count how often each key was seen, and
        /// string-keyed ones are capped at the claimsPerSpeaker value passed in.
        /// </summary>
        private sealed class SpeakerState
        {
            public readonly string SpeakerId;
            public readonly Dictionary<string, int> ExactClaims;
            public readonly Dictionary<string, int> FamilyClaims;
            /// <summary>
            /// Topic counts are unbounded, unlike the string-keyed dictionaries, because the topic
            /// Increment overload takes no capacity.
            /// </summary>
            public readonly Dictionary<CafeLogTopic, int> TopicClaims = new Dictionary<CafeLogTopic, int>();
            public readonly Dictionary<string, int> SkeletonClaims;
            public readonly Dictionary<string, int> DynamicClaims;
            public int VisitCount;
            public int MessageCount;
            /// <summary>
            /// Bitwise union of every claim seen for this speaker; nothing in this class ever
            /// clears a bit except restore, which replaces the whole value.
            /// </summary>
            public CafeLogClaim AggregateClaims;
            public long LastMessageId;
            public long LastThreadId;
            public double LastRuntimeSeconds;

            /// <summary>
            /// A null id is stored as an empty string. The ordinal comparer makes claim keys
            /// case-sensitive and culture-independent.
            /// </summary>
            public SpeakerState(string speakerId, int claimCapacity)
            {
                SpeakerId = speakerId ?? string.Empty;
                ExactClaims = new Dictionary<string, int>(claimCapacity, StringComparer.Ordinal);
                FamilyClaims = new Dictionary<string, int>(claimCapacity, StringComparer.Ordinal);
                SkeletonClaims = new Dictionary<string, int>(claimCapacity, StringComparer.Ordinal);
                DynamicClaims = new Dictionary<string, int>(claimCapacity, StringComparer.Ordinal);
            }

            /// <summary>
            /// Builds a read-only view; the count arrays are freshly allocated, so callers holding
            /// the snapshot never reach the live dictionaries.
            /// </summary>
            public CafeLogSpeakerMemorySnapshot ToSnapshot()
            {
                return new CafeLogSpeakerMemorySnapshot(
                    SpeakerId,
                    VisitCount,
                    MessageCount,
                    AggregateClaims,
                    LastMessageId,
                    LastThreadId,
                    LastRuntimeSeconds,
                    ToCountCapture(ExactClaims),
                    ToCountCapture(FamilyClaims),
                    ToTopicCountCapture(TopicClaims),
                    ToCountCapture(SkeletonClaims),
                    ToCountCapture(DynamicClaims));
            }

            /// <summary>
            /// Same data as ToSnapshot, but in the mutable save shape that Capture and
            /// RestoreSpeaker exchange.
            /// </summary>
            public CafeLogSpeakerMemoryCapture ToCapture()
            {
                return new CafeLogSpeakerMemoryCapture
                {
                    SpeakerId = SpeakerId,
                    VisitCount = VisitCount,
                    MessageCount = MessageCount,
                    AggregateClaims = AggregateClaims,
                    LastMessageId = LastMessageId,
                    LastThreadId = LastThreadId,
                    LastRuntimeSeconds = LastRuntimeSeconds,
                    ExactClaims = ToCountCapture(ExactClaims),
                    FamilyClaims = ToCountCapture(FamilyClaims),
                    TopicClaims = ToTopicCountCapture(TopicClaims),
                    SkeletonClaims = ToCountCapture(SkeletonClaims),
                    DynamicClaims = ToCountCapture(DynamicClaims)
                };
            }

            /// <summary>
            /// Flattens a count dictionary into an array whose order is the dictionary's
            /// enumeration order; an empty dictionary yields an empty array, not null.
            /// </summary>
            private static CafeLogSemanticCountCapture[] ToCountCapture(Dictionary<string, int> source)
            {
                var result = new CafeLogSemanticCountCapture[source.Count];
                int index = 0;
                foreach (KeyValuePair<string, int> entry in source)
                {
                    result[index++] = new CafeLogSemanticCountCapture
                    {
                        Key = entry.Key,
                        Count = entry.Value
                    };
                }

                return result;
            }

            private static CafeLogSemanticTopicCountCapture[] ToTopicCountCapture(Dictionary<CafeLogTopic, int> source)
            {
                var result = new CafeLogSemanticTopicCountCapture[source.Count];
                int index = 0;
                foreach (KeyValuePair<CafeLogTopic, int> entry in source)
                {
                    result[index++] = new CafeLogSemanticTopicCountCapture
                    {
                        Topic = entry.Key,
                        Count = entry.Value
                    };
                }

                return result;
            }
        }

        /// <summary>
        /// Reputation record for one PC, keyed by Key, which is the PC id or, when no id is given,
        /// a slot-based string from ResolvePcKey.
        /// </summary>
        private sealed class PcState
        {
            public string Key;
            public string PcId;
            public int SlotIndex;
            public int ObservationCount;
            public int PositiveSignals;
            public int NegativeSignals;
            /// <summary>
            /// Kept within 0..1: starts at 0.5 when created and is clamped after every observation
            /// and on restore.
            /// </summary>
            public float Reputation01;
            public double LastRuntimeSeconds;

            public CafeLogPcReputationSnapshot ToSnapshot()
            {
                return new CafeLogPcReputationSnapshot(
                    PcId,
                    SlotIndex,
                    ObservationCount,
                    PositiveSignals,
                    NegativeSignals,
                    Reputation01,
                    LastRuntimeSeconds);
            }

            public CafeLogPcReputationCapture ToCapture()
            {
                return new CafeLogPcReputationCapture
                {
                    PcId = PcId,
                    SlotIndex = SlotIndex,
                    ObservationCount = ObservationCount,
                    PositiveSignals = PositiveSignals,
                    NegativeSignals = NegativeSignals,
                    Reputation01 = Reputation01,
                    LastRuntimeSeconds = LastRuntimeSeconds
                };
            }
        }

        /// <summary>
        /// One tracked conversation thread. MessageCount is capped at 3 by RecordThreadMessage and
        /// RestoreThread, and reaching 3 marks the thread closed.
        /// </summary>
        private sealed class ThreadState
        {
            public long ThreadId;
            public string SpeakerId;
            public CafeLogChannel Channel;
            public CafeLogTopic Topic;
            public int MessageCount;
            public bool IsUrgent;
            public bool IsRare;
            public bool IsConclusion;
            /// <summary>
            /// Closed threads stay in the store; they are only preferred as eviction victims when
            /// the store is full.
            /// </summary>
            public bool IsClosed;
            public long LastMessageId;
            public double LastRuntimeSeconds;

            public CafeLogThreadMemorySnapshot ToSnapshot()
            {
                return new CafeLogThreadMemorySnapshot(
                    ThreadId,
                    SpeakerId,
                    Channel,
                    Topic,
                    MessageCount,
                    IsUrgent,
                    IsRare,
                    IsConclusion,
                    IsClosed,
                    LastMessageId,
                    LastRuntimeSeconds);
            }

            public CafeLogThreadMemoryCapture ToCapture()
            {
                return new CafeLogThreadMemoryCapture
                {
                    ThreadId = ThreadId,
                    SpeakerId = SpeakerId,
                    Channel = Channel,
                    Topic = Topic,
                    MessageCount = MessageCount,
                    IsUrgent = IsUrgent,
                    IsRare = IsRare,
                    IsConclusion = IsConclusion,
                    IsClosed = IsClosed,
                    LastMessageId = LastMessageId,
                    LastRuntimeSeconds = LastRuntimeSeconds
                };
            }
        }

        /// <summary>
        /// Fixed-size ring buffers; the array length is the capacity, and the count/write-index
        /// pairs below locate the live window.
        /// </summary>
        private readonly CafeLogEventRecord[] recentEvents;
        private readonly CafeLogMessageMemoryEntry[] recentMessages;
        private readonly Dictionary<string, SpeakerState> speakersById;
        /// <summary>
        /// Insertion order of speaker ids, kept in step with speakersById: the first entry is the
        /// eviction candidate and Capture emits speakers in this order.
        /// </summary>
        private readonly List<string> speakerOrder;
        private readonly Dictionary<string, PcState> pcReputationById;
        private readonly List<string> pcOrder;
        private readonly Dictionary<long, ThreadState> threadsById;
        private readonly List<long> threadOrder;
        private readonly int speakerCapacity;
        private readonly int pcCapacity;
        private readonly int threadCapacity;
        private readonly int claimsPerSpeaker;

        /// <summary>
        /// Count grows until it reaches the buffer length and then stays there; the write index
        /// always points at the slot the next record overwrites, which is the oldest once the
        /// buffer is full.
        /// </summary>
        private int recentEventCount;
        private int recentEventWriteIndex;
        private int recentMessageCount;
        private int recentMessageWriteIndex;

        public int RecentEventCount => recentEventCount;
        public int RecentMessageCount => recentMessageCount;
        public int SpeakerCount => speakersById.Count;
        public int PcReputationCount => pcReputationById.Count;
        public int ActiveThreadCount => threadsById.Count;

        /// <summary>
        /// Every capacity goes through SanitizeCapacity, so passing 0 or -5 gives the default
        /// rather than an empty buffer that would break the modulo arithmetic.
        /// </summary>
        public CafeLogWorldMemory(
            int eventCapacity = DefaultEventCapacity,
            int messageCapacity = DefaultMessageCapacity,
            int speakerCapacity = DefaultSpeakerCapacity,
            int pcCapacity = DefaultPcCapacity,
            int threadCapacity = DefaultThreadCapacity,
            int claimsPerSpeaker = DefaultClaimsPerSpeaker)
        {
            recentEvents = new CafeLogEventRecord[SanitizeCapacity(eventCapacity, DefaultEventCapacity)];
            recentMessages = new CafeLogMessageMemoryEntry[SanitizeCapacity(messageCapacity, DefaultMessageCapacity)];
            this.speakerCapacity = SanitizeCapacity(speakerCapacity, DefaultSpeakerCapacity);
            this.pcCapacity = SanitizeCapacity(pcCapacity, DefaultPcCapacity);
            this.threadCapacity = SanitizeCapacity(threadCapacity, DefaultThreadCapacity);
            this.claimsPerSpeaker = SanitizeCapacity(claimsPerSpeaker, DefaultClaimsPerSpeaker);
            speakersById = new Dictionary<string, SpeakerState>(this.speakerCapacity, StringComparer.Ordinal);
            speakerOrder = new List<string>(this.speakerCapacity);
            pcReputationById = new Dictionary<string, PcState>(this.pcCapacity, StringComparer.Ordinal);
            pcOrder = new List<string>(this.pcCapacity);
            threadsById = new Dictionary<long, ThreadState>(this.threadCapacity);
            threadOrder = new List<long>(this.threadCapacity);
        }

        /// <summary>
        /// Overwrites the oldest slot once full. Example with capacity 4: after five records the
        /// write index is 1 and the count stays at 4.
        /// </summary>
        public void RecordEvent(CafeLogEventRecord record)
        {
            recentEvents[recentEventWriteIndex] = record;
            recentEventWriteIndex = (recentEventWriteIndex + 1) % recentEvents.Length;
            if (recentEventCount < recentEvents.Length)
            {
                recentEventCount++;
            }
        }

        /// <summary>
        /// Stores the message in the ring and, for a non-empty speaker id, folds it into that
        /// speaker's counters. Null messages are ignored without touching any state.
        /// </summary>
        public void RecordMessage(CafeLogMessageMemoryEntry message)
        {
            if (message == null)
            {
                return;
            }

            // Stores the result of Clone rather than the caller's instance, and every later step
            // reads from that saved value.
            CafeLogMessageMemoryEntry saved = message.Clone();
            recentMessages[recentMessageWriteIndex] = saved;
            recentMessageWriteIndex = (recentMessageWriteIndex + 1) % recentMessages.Length;
            if (recentMessageCount < recentMessages.Length)
            {
                recentMessageCount++;
            }

            // Messages with no speaker id still enter the ring but create no speaker entry.
            if (!string.IsNullOrEmpty(saved.SpeakerId))
            {
                SpeakerState speaker = GetOrCreateSpeaker(saved.SpeakerId);
                speaker.MessageCount++;
                speaker.LastMessageId = saved.MessageId;
                speaker.LastThreadId = saved.ThreadId;
                speaker.LastRuntimeSeconds = saved.RuntimeSeconds;
                speaker.AggregateClaims |= saved.Claims;
                // Each Increment skips null or empty keys, so a message missing a family or
                // skeleton id only updates the counts that are present.
                Increment(speaker.ExactClaims, saved.DefinitionId, claimsPerSpeaker);
                Increment(speaker.FamilyClaims, saved.FamilyId, claimsPerSpeaker);
                Increment(speaker.TopicClaims, saved.Topic);
                Increment(speaker.SkeletonClaims, saved.RhetoricalSkeleton, claimsPerSpeaker);
                // Dynamic claims are counted under the definition id as well, so such a message is
                // counted in both ExactClaims and DynamicClaims.
                if (saved.IsDynamicClaim)
                {
                    Increment(speaker.DynamicClaims, saved.DefinitionId, claimsPerSpeaker);
                }
            }
        }

        /// <summary>
        /// Creates the speaker on first visit, which can evict the oldest speaker when the store is
        /// full.
        /// </summary>
        public void RecordSpeakerVisit(string speakerId)
        {
            if (string.IsNullOrEmpty(speakerId))
            {
                return;
            }

            SpeakerState speaker = GetOrCreateSpeaker(speakerId);
            speaker.VisitCount++;
        }

        /// <summary>
        /// Merges claim bits into the aggregate without counting a message; a non-empty
        /// dynamicClaimId also bumps its dynamic count by one.
        /// </summary>
        public void RecordSpeakerClaim(string speakerId, CafeLogClaim claim, string dynamicClaimId = null)
        {
            if (string.IsNullOrEmpty(speakerId))
            {
                return;
            }

            SpeakerState speaker = GetOrCreateSpeaker(speakerId);
            speaker.AggregateClaims |= claim;
            if (!string.IsNullOrEmpty(dynamicClaimId))
            {
                Increment(speaker.DynamicClaims, dynamicClaimId, claimsPerSpeaker);
            }
        }

        /// <summary>
        /// Null or empty ids return false without a lookup. The snapshot is built fresh on every
        /// call.
        /// </summary>
        public bool TryGetSpeaker(string speakerId, out CafeLogSpeakerMemorySnapshot snapshot)
        {
            if (!string.IsNullOrEmpty(speakerId) && speakersById.TryGetValue(speakerId, out SpeakerState speaker))
            {
                snapshot = speaker.ToSnapshot();
                return true;
            }

            snapshot = null;
            return false;
        }

        /// <summary>
        /// Gives scoring code raw counts without allocating a snapshot; every output is zero when
        /// the speaker is unknown, and exactCount stays zero when exactKey is empty or not yet
        /// counted.
        /// </summary>
        public void GetSpeakerScoreInputs(string speakerId, string exactKey, out int exactCount, out int messageCount, out int visitCount)
        {
            exactCount = 0;
            messageCount = 0;
            visitCount = 0;
            if (string.IsNullOrEmpty(speakerId) || !speakersById.TryGetValue(speakerId, out SpeakerState speaker))
            {
                return;
            }

            // Negative stored counts are reported as zero.
            visitCount = speaker.VisitCount < 0 ? 0 : speaker.VisitCount;
            messageCount = speaker.MessageCount < 0 ? 0 : speaker.MessageCount;
            if (!string.IsNullOrEmpty(exactKey))
            {
                speaker.ExactClaims.TryGetValue(exactKey, out exactCount);
            }
        }

        /// <summary>
        /// Never returns null: an unknown speaker yields an all-zero snapshot with empty arrays
        /// that carries the requested id.
        /// </summary>
        public CafeLogSpeakerMemorySnapshot GetSpeakerSnapshot(string speakerId)
        {
            if (TryGetSpeaker(speakerId, out CafeLogSpeakerMemorySnapshot snapshot))
            {
                return snapshot;
            }

            return new CafeLogSpeakerMemorySnapshot(
                speakerId,
                0,
                0,
                CafeLogClaim.None,
                0L,
                0L,
                0d,
                Array.Empty<CafeLogSemanticCountCapture>(),
                Array.Empty<CafeLogSemanticCountCapture>(),
                Array.Empty<CafeLogSemanticTopicCountCapture>(),
                Array.Empty<CafeLogSemanticCountCapture>(),
                Array.Empty<CafeLogSemanticCountCapture>());
        }

        /// <summary>
        /// Adjusts a PC's reputation by up to 0.08 per observation. Example: from 0.5, positive
        /// with strength 0.5 gives 0.54; strength 2 is clamped to 1 and gives 0.58; a negative at
        /// strength 1 from 0.05 floors at 0.
        /// </summary>
        public void RecordPcObservation(string pcId, int slotIndex, bool positive, float strength01, double runtimeSeconds)
        {
            // With a null or empty pcId and a negative slot the key is empty and the observation
            // is dropped.
            string key = ResolvePcKey(pcId, slotIndex);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            PcState state = GetOrCreatePc(key, pcId, slotIndex);
            state.ObservationCount++;
            if (positive)
            {
                state.PositiveSignals++;
            }
            else
            {
                state.NegativeSignals++;
            }

            float magnitude = Clamp01(strength01);
            float direction = positive ? 1f : -1f;
            state.Reputation01 = Clamp01(state.Reputation01 + (direction * magnitude * 0.08f));
            // Negative runtimes are stored as zero, the same rule applied to thread and speaker
            // timestamps on restore.
            state.LastRuntimeSeconds = runtimeSeconds < 0d ? 0d : runtimeSeconds;
        }

        /// <summary>
        /// Uses the same key rule as RecordPcObservation, so a PC recorded by slot alone must be
        /// looked up with an empty id and that slot.
        /// </summary>
        public bool TryGetPcReputation(string pcId, int slotIndex, out CafeLogPcReputationSnapshot snapshot)
        {
            string key = ResolvePcKey(pcId, slotIndex);
            if (!string.IsNullOrEmpty(key) && pcReputationById.TryGetValue(key, out PcState state))
            {
                snapshot = state.ToSnapshot();
                return true;
            }

            snapshot = null;
            return false;
        }

        /// <summary>
        /// Creates a thread or reopens an existing one; ids of zero or below are rejected. Returns
        /// true for both new and existing threads.
        /// </summary>
        public bool OpenThread(
            long threadId,
            string speakerId,
            CafeLogChannel channel,
            CafeLogTopic topic,
            bool isUrgent,
            bool isRare,
            bool isConclusion,
            double runtimeSeconds)
        {
            if (threadId <= 0L)
            {
                return false;
            }

            // For an existing thread, the flags only ever turn on here, and speaker, channel,
            // topic and runtime keep their first values. MessageCount is kept, so a thread that
            // already had 3 messages closes again on its next RecordThreadMessage.
            if (threadsById.TryGetValue(threadId, out ThreadState existing))
            {
                existing.IsUrgent |= isUrgent;
                existing.IsRare |= isRare;
                existing.IsConclusion |= isConclusion;
                existing.IsClosed = false;
                return true;
            }

            // Makes room before adding, so the store never grows past threadCapacity.
            EnsureThreadCapacity();
            var state = new ThreadState
            {
                ThreadId = threadId,
                SpeakerId = speakerId ?? string.Empty,
                Channel = channel,
                Topic = topic,
                IsUrgent = isUrgent,
                IsRare = isRare,
                IsConclusion = isConclusion,
                LastRuntimeSeconds = runtimeSeconds < 0d ? 0d : runtimeSeconds
            };
            threadsById.Add(threadId, state);
            threadOrder.Add(threadId);
            return true;
        }

        public bool TryGetThread(long threadId, out CafeLogThreadMemorySnapshot snapshot)
        {
            if (threadId > 0L && threadsById.TryGetValue(threadId, out ThreadState state))
            {
                snapshot = state.ToSnapshot();
                return true;
            }

            snapshot = null;
            return false;
        }

        /// <summary>
        /// Lightweight read of closure state and message count; unknown or non-positive ids give
        /// false, not closed and zero.
        /// </summary>
        public bool TryGetThreadProgress(long threadId, out bool isClosed, out int messageCount)
        {
            if (threadId > 0L && threadsById.TryGetValue(threadId, out ThreadState state))
            {
                isClosed = state.IsClosed;
                messageCount = state.MessageCount < 0 ? 0 : state.MessageCount;
                return true;
            }

            isClosed = false;
            messageCount = 0;
            return false;
        }

        /// <summary>
        /// Counts a message on an existing thread. Example: the first two calls raise the count to
        /// 1 and 2; the third raises it to 3 and closes the thread. Later calls keep 3 but still
        /// update the last message id and time.
        /// </summary>
        public bool RecordThreadMessage(long threadId, long messageId, double runtimeSeconds)
        {
            if (threadId <= 0L || !threadsById.TryGetValue(threadId, out ThreadState state))
            {
                return false;
            }

            if (state.MessageCount < 3)
            {
                state.MessageCount++;
            }

            state.LastMessageId = messageId;
            state.LastRuntimeSeconds = runtimeSeconds < 0d ? 0d : runtimeSeconds;
            if (state.MessageCount >= 3)
            {
                state.IsClosed = true;
            }
            return true;
        }

        /// <summary>
        /// Marks the thread closed without changing its message count; the entry stays stored until
        /// evicted.
        /// </summary>
        public bool CloseThread(long threadId)
        {
            if (threadId <= 0L || !threadsById.TryGetValue(threadId, out ThreadState state))
            {
                return false;
            }

            state.IsClosed = true;
            return true;
        }

        /// <summary>
        /// Produces a version 2 save object. Arrays are sized from the dictionary counts and filled
        /// by walking the order lists; each order list holds exactly the keys of its dictionary, so
        /// every slot is filled.
        /// </summary>
        public CafeLogWorldMemoryCapture Capture()
        {
            // The events and messages are copied oldest first, so replaying them in TryRestore
            // rebuilds the rings in the same order.
            CafeLogEventRecord[] events = CopyRecentEvents();
            CafeLogMessageMemoryEntry[] messages = CopyRecentMessages();
            var capture = new CafeLogWorldMemoryCapture
            {
                Version = 2,
                RecentEvents = CaptureEvents(events),
                RecentMessages = CaptureMessages(messages),
                Speakers = new CafeLogSpeakerMemoryCapture[speakersById.Count],
                PcReputations = new CafeLogPcReputationCapture[pcReputationById.Count],
                ActiveThreads = new CafeLogThreadMemoryCapture[threadsById.Count]
            };

            int index = 0;
            for (int i = 0; i < speakerOrder.Count; i++)
            {
                if (speakersById.TryGetValue(speakerOrder[i], out SpeakerState speaker))
                {
                    capture.Speakers[index++] = speaker.ToCapture();
                }
            }

            index = 0;
            for (int i = 0; i < pcOrder.Count; i++)
            {
                if (pcReputationById.TryGetValue(pcOrder[i], out PcState pc))
                {
                    capture.PcReputations[index++] = pc.ToCapture();
                }
            }

            index = 0;
            for (int i = 0; i < threadOrder.Count; i++)
            {
                if (threadsById.TryGetValue(threadOrder[i], out ThreadState thread))
                {
                    capture.ActiveThreads[index++] = thread.ToCapture();
                }
            }

            return capture;
        }

        /// <summary>
        /// Converts each record one to one, keeping array positions.
        /// </summary>
        private CafeLogEventRecordSaveData[] CaptureEvents(CafeLogEventRecord[] events)
        {
            var saveData = new CafeLogEventRecordSaveData[events.Length];
            for (int i = 0; i < events.Length; i++)
            {
                saveData[i] = CafeLogEventRecordSaveData.FromRecord(events[i]);
            }
            return saveData;
        }

        private CafeLogMessageMemorySaveData[] CaptureMessages(CafeLogMessageMemoryEntry[] messages)
        {
            var saveData = new CafeLogMessageMemorySaveData[messages.Length];
            for (int i = 0; i < messages.Length; i++)
            {
                saveData[i] = CafeLogMessageMemorySaveData.FromEntry(messages[i]);
            }
            return saveData;
        }

        /// <summary>
        /// Accepts versions 1 and 2 only. Any other version or a null capture returns false and
        /// leaves the current state untouched; otherwise all state is cleared first, so a partial
        /// capture leaves missing sections empty.
        /// </summary>
        public bool TryRestore(CafeLogWorldMemoryCapture capture)
        {
            if (capture == null || capture.Version <= 0 || capture.Version > 2)
            {
                return false;
            }

            Clear();
            if (capture.RecentEvents != null)
            {
                for (int i = 0; i < capture.RecentEvents.Length; i++)
                {
                    if (capture.RecentEvents[i] != null)
                    {
                        RecordEvent(capture.RecentEvents[i].ToRecord());
                    }
                }
            }

            // Messages are replayed through RecordMessage, which also recreates and increments
            // speakers; the speaker section restored next then replaces those counters for every
            // speaker it contains.
            if (capture.RecentMessages != null)
            {
                for (int i = 0; i < capture.RecentMessages.Length; i++)
                {
                    if (capture.RecentMessages[i] != null)
                    {
                        RecordMessage(capture.RecentMessages[i].ToEntry());
                    }
                }
            }

            // Null entries and empty ids are skipped inside RestoreSpeaker. Speakers created
            // during message replay keep the position they got then in speakerOrder.
            if (capture.Speakers != null)
            {
                for (int i = 0; i < capture.Speakers.Length; i++)
                {
                    RestoreSpeaker(capture.Speakers[i]);
                }
            }

            if (capture.PcReputations != null)
            {
                for (int i = 0; i < capture.PcReputations.Length; i++)
                {
                    RestorePc(capture.PcReputations[i]);
                }
            }

            // Threads are restored last; OpenThread applies capacity eviction, so a capture with
            // more threads than threadCapacity keeps only the most recently added ones that
            // survive eviction.
            if (capture.ActiveThreads != null)
            {
                for (int i = 0; i < capture.ActiveThreads.Length; i++)
                {
                    RestoreThread(capture.ActiveThreads[i]);
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the newest events, oldest first, into the destination and returns how many were
        /// written.
        /// </summary>
        public int CopyRecentEvents(CafeLogEventRecord[] destination)
        {
            if (destination == null || destination.Length == 0)
            {
                return 0;
            }

            // Example with capacity 4, count 4, write index 1 and destination length 2: written 2,
            // start 1, offset 2, so slots 3 then 0 are read, which are the two newest records.
            int written = Math.Min(destination.Length, recentEventCount);
            // Before the ring wraps, the oldest record sits at index 0; after it fills, the oldest
            // is at the write index.
            int start = recentEventCount == recentEvents.Length ? recentEventWriteIndex : 0;
            int offset = recentEventCount - written;
            for (int i = 0; i < written; i++)
            {
                destination[i] = recentEvents[(start + offset + i) % recentEvents.Length];
            }
            return written;
        }

        /// <summary>
        /// Gathers definition ids and line keys from the newest messageWindow messages on one
        /// channel, walking backwards from the newest. Either set may be null and is then skipped;
        /// a window of zero or less reads nothing.
        /// </summary>
        public void CollectRecentLines(
            CafeLogChannel channel,
            int messageWindow,
            HashSet<string> definitionIds,
            HashSet<string> lineKeys)
        {
            int limit = Math.Min(Math.Max(0, messageWindow), recentMessageCount);
            for (int backoffset = 1; backoffset <= limit; backoffset++)
            {
                // Adding the buffer length keeps the index non-negative. Example: write index 0,
                // length 128, backoffset 1 gives slot 127, the most recent write.
                int index = (recentMessageWriteIndex - backoffset + recentMessages.Length) % recentMessages.Length;
                CafeLogMessageMemoryEntry entry = recentMessages[index];
                if (entry == null || entry.Channel != channel ||
                    string.IsNullOrEmpty(entry.DefinitionId))
                {
                    continue;
                }

                definitionIds?.Add(entry.DefinitionId);
                lineKeys?.Add(entry.LineKey);
            }
        }

        /// <summary>
        /// Joins the two ids with a single control character as separator, so the pairs ("ab","c")
        /// and ("a","bc") give different keys; null parts become empty text.
        /// </summary>
        public static string GetLineKey(string definitionId, string variantId)
        {
            return definitionId + "\x1F" + variantId;
        }

        /// <summary>
        /// Same windowing as the event copy, but each entry goes out through Clone, and empty slots
        /// stay null.
        /// </summary>
        public int CopyRecentMessages(CafeLogMessageMemoryEntry[] destination)
        {
            if (destination == null || destination.Length == 0)
            {
                return 0;
            }

            int written = Math.Min(destination.Length, recentMessageCount);
            int start = recentMessageCount == recentMessages.Length ? recentMessageWriteIndex : 0;
            int offset = recentMessageCount - written;
            for (int i = 0; i < written; i++)
            {
                CafeLogMessageMemoryEntry entry = recentMessages[(start + offset + i) % recentMessages.Length];
                destination[i] = entry != null ? entry.Clone() : null;
            }
            return written;
        }

        /// <summary>
        /// Sized to the live count so the full window is copied; used only by Capture.
        /// </summary>
        private CafeLogEventRecord[] CopyRecentEvents()
        {
            var result = new CafeLogEventRecord[recentEventCount];
            CopyRecentEvents(result);
            return result;
        }

        private CafeLogMessageMemoryEntry[] CopyRecentMessages()
        {
            var result = new CafeLogMessageMemoryEntry[recentMessageCount];
            CopyRecentMessages(result);
            return result;
        }

        /// <summary>
        /// Lookups do not move a speaker in speakerOrder, so eviction follows creation order rather
        /// than recent use.
        /// </summary>
        private SpeakerState GetOrCreateSpeaker(string speakerId)
        {
            if (speakersById.TryGetValue(speakerId, out SpeakerState existing))
            {
                return existing;
            }

            EnsureSpeakerCapacity();
            var created = new SpeakerState(speakerId, claimsPerSpeaker);
            speakersById.Add(speakerId, created);
            speakerOrder.Add(speakerId);
            return created;
        }

        /// <summary>
        /// New PCs start at reputation 0.5, the midpoint of the 0..1 range. A null pcId is stored
        /// as empty while the key may still be the slot key.
        /// </summary>
        private PcState GetOrCreatePc(string key, string pcId, int slotIndex)
        {
            if (pcReputationById.TryGetValue(key, out PcState existing))
            {
                return existing;
            }

            EnsurePcCapacity();
            var created = new PcState
            {
                Key = key,
                PcId = pcId ?? string.Empty,
                SlotIndex = slotIndex,
                Reputation01 = 0.5f
            };
            pcReputationById.Add(key, created);
            pcOrder.Add(key);
            return created;
        }

        /// <summary>
        /// When full, removes the first speaker in creation order that is still present, freeing
        /// exactly one slot before the caller adds.
        /// </summary>
        private void EnsureSpeakerCapacity()
        {
            if (speakersById.Count < speakerCapacity)
            {
                return;
            }

            for (int i = 0; i < speakerOrder.Count; i++)
            {
                string key = speakerOrder[i];
                if (speakersById.Remove(key))
                {
                    speakerOrder.RemoveAt(i);
                    return;
                }
            }
        }

        private void EnsurePcCapacity()
        {
            if (pcReputationById.Count < pcCapacity)
            {
                return;
            }

            for (int i = 0; i < pcOrder.Count; i++)
            {
                string key = pcOrder[i];
                if (pcReputationById.Remove(key))
                {
                    pcOrder.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Prefers evicting the oldest closed thread. If none is closed, removeIndex stays 0 and
        /// the oldest thread overall is removed, open or not.
        /// </summary>
        private void EnsureThreadCapacity()
        {
            if (threadsById.Count < threadCapacity)
            {
                return;
            }

            int removeIndex = 0;
            for (int i = 0; i < threadOrder.Count; i++)
            {
                if (threadsById.TryGetValue(threadOrder[i], out ThreadState state) && state.IsClosed)
                {
                    removeIndex = i;
                    break;
                }
            }

            // Reached only when the store is full, so the order list is not empty and index 0
            // exists.
            long key = threadOrder[removeIndex];
            threadsById.Remove(key);
            threadOrder.RemoveAt(removeIndex);
        }

        /// <summary>
        /// Overwrites the whole speaker state from the capture. Negative counts and times become
        /// zero, and the claim dictionaries are cleared first so counts added during message replay
        /// are replaced, not summed.
        /// </summary>
        private void RestoreSpeaker(CafeLogSpeakerMemoryCapture capture)
        {
            if (capture == null || string.IsNullOrEmpty(capture.SpeakerId))
            {
                return;
            }

            SpeakerState speaker = GetOrCreateSpeaker(capture.SpeakerId);
            speaker.VisitCount = Math.Max(0, capture.VisitCount);
            speaker.MessageCount = Math.Max(0, capture.MessageCount);
            speaker.AggregateClaims = capture.AggregateClaims;
            speaker.LastMessageId = capture.LastMessageId;
            speaker.LastThreadId = capture.LastThreadId;
            speaker.LastRuntimeSeconds = Math.Max(0d, capture.LastRuntimeSeconds);
            speaker.ExactClaims.Clear();
            speaker.FamilyClaims.Clear();
            speaker.TopicClaims.Clear();
            speaker.SkeletonClaims.Clear();
            speaker.DynamicClaims.Clear();
            // RestoreCounts skips zero or negative counts and adds without the per-speaker cap, so
            // a restored dictionary can hold more keys than claimsPerSpeaker.
            RestoreCounts(speaker.ExactClaims, capture.ExactClaims);
            RestoreCounts(speaker.FamilyClaims, capture.FamilyClaims);
            RestoreTopicCounts(speaker.TopicClaims, capture.TopicClaims);
            RestoreCounts(speaker.SkeletonClaims, capture.SkeletonClaims);
            RestoreCounts(speaker.DynamicClaims, capture.DynamicClaims);
        }

        /// <summary>
        /// Rebuilds a PC entry with the same key rule used when it was recorded; an entry with
        /// neither id nor valid slot is dropped, and reputation is clamped back into 0..1.
        /// </summary>
        private void RestorePc(CafeLogPcReputationCapture capture)
        {
            if (capture == null)
            {
                return;
            }

            string key = ResolvePcKey(capture.PcId, capture.SlotIndex);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            PcState state = GetOrCreatePc(key, capture.PcId, capture.SlotIndex);
            state.ObservationCount = Math.Max(0, capture.ObservationCount);
            state.PositiveSignals = Math.Max(0, capture.PositiveSignals);
            state.NegativeSignals = Math.Max(0, capture.NegativeSignals);
            state.Reputation01 = Clamp01(capture.Reputation01);
            state.LastRuntimeSeconds = Math.Max(0d, capture.LastRuntimeSeconds);
        }

        /// <summary>
        /// Recreates the thread through OpenThread, then writes the fields OpenThread does not
        /// take. A count above 3 becomes 3, and that forces the thread closed even if the capture
        /// said open.
        /// </summary>
        private void RestoreThread(CafeLogThreadMemoryCapture capture)
        {
            if (capture == null || capture.ThreadId <= 0L)
            {
                return;
            }

            OpenThread(
                capture.ThreadId,
                capture.SpeakerId,
                capture.Channel,
                capture.Topic,
                capture.IsUrgent,
                capture.IsRare,
                capture.IsConclusion,
                capture.LastRuntimeSeconds);

            // The lookup can fail only if OpenThread rejected the id, which the non-positive check
            // above already rules out.
            if (threadsById.TryGetValue(capture.ThreadId, out ThreadState state))
            {
                state.MessageCount = Math.Min(3, Math.Max(0, capture.MessageCount));
                state.IsClosed = capture.IsClosed || state.MessageCount >= 3;
                state.LastMessageId = capture.LastMessageId;
            }
        }

        /// <summary>
        /// Resets the rings and every store; the buffers keep their sizes because only contents and
        /// indices are cleared.
        /// </summary>
        private void Clear()
        {
            Array.Clear(recentEvents, 0, recentEvents.Length);
            Array.Clear(recentMessages, 0, recentMessages.Length);
            recentEventCount = 0;
            recentEventWriteIndex = 0;
            recentMessageCount = 0;
            recentMessageWriteIndex = 0;
            speakersById.Clear();
            speakerOrder.Clear();
            pcReputationById.Clear();
            pcOrder.Clear();
            threadsById.Clear();
            threadOrder.Clear();
        }

        /// <summary>
        /// A non-empty PC id wins; otherwise slot 3 becomes "slot:3". A negative slot gives an
        /// empty key, which every caller treats as invalid.
        /// </summary>
        private static string ResolvePcKey(string pcId, int slotIndex)
        {
            if (!string.IsNullOrEmpty(pcId))
            {
                return pcId;
            }
            return slotIndex < 0 ? string.Empty : "slot:" + slotIndex;
        }

        /// <summary>
        /// Adds one to a key's count, dropping an existing key first when a new key would exceed
        /// the capacity. Example with capacity 2 holding A and B: incrementing C removes whichever
        /// key the dictionary enumerates first, then stores C with count 1.
        /// </summary>
        private static void Increment(Dictionary<string, int> values, string key, int capacity)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            if (values.TryGetValue(key, out int existing))
            {
                values[key] = existing + 1;
                return;
            }

            if (values.Count >= capacity)
            {
                string fallbackKey = null;
                foreach (KeyValuePair<string, int> entry in values)
                {
                    fallbackKey = entry.Key;
                    break;
                }

                if (fallbackKey != null)
                {
                    values.Remove(fallbackKey);
                }
            }

            values[key] = 1;
        }

        /// <summary>
        /// Topic counts have no cap, so no eviction step is needed here.
        /// </summary>
        private static void Increment(Dictionary<CafeLogTopic, int> values, CafeLogTopic key)
        {
            if (values.TryGetValue(key, out int existing))
            {
                values[key] = existing + 1;
                return;
            }

            values[key] = 1;
        }

        /// <summary>
        /// Adds each captured count directly, without the Increment cap. Null arrays, null entries,
        /// empty keys and non-positive counts are skipped, and a repeated key keeps its last count.
        /// </summary>
        private static void RestoreCounts(Dictionary<string, int> target, CafeLogSemanticCountCapture[] values)
        {
            if (values == null)
            {
                return;
            }

            for (int i = 0; i < values.Length; i++)
            {
                CafeLogSemanticCountCapture value = values[i];
                if (value != null && !string.IsNullOrEmpty(value.Key) && value.Count > 0)
                {
                    target[value.Key] = value.Count;
                }
            }
        }

        /// <summary>
        /// Same rule for topics: a repeated topic keeps its last positive count.
        /// </summary>
        private static void RestoreTopicCounts(Dictionary<CafeLogTopic, int> target, CafeLogSemanticTopicCountCapture[] values)
        {
            if (values == null)
            {
                return;
            }

            for (int i = 0; i < values.Length; i++)
            {
                CafeLogSemanticTopicCountCapture value = values[i];
                if (value != null && value.Count > 0)
                {
                    target[value.Topic] = value.Count;
                }
            }
        }

        /// <summary>
        /// Zero and negative values fall back to the default, since a zero-length ring buffer would
        /// make the modulo arithmetic divide by zero.
        /// </summary>
        private static int SanitizeCapacity(int value, int fallback)
        {
            return value > 0 ? value : fallback;
        }

        /// <summary>
        /// Maps values below 0 to 0 and above 1 to 1.
        /// </summary>
        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

    }
}
