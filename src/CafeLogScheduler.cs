/*
 * Keeps a bounded backlog of conversation candidates and, on each Tick, hands at most one of them
 * to a selection engine and then to the selected callback. Enqueue filters out disallowed,
 * duplicate and over-frequent autosave candidates, then appends to a free slot or evicts a weaker
 * entry; protected candidates (urgent, final, recovery, rare or conclusion) displace others only
 * in narrow cases. Tick moves a clock that never goes backward, resets the per-minute character
 * window, may enqueue an ambient candidate, then picks the highest-scoring eligible entry, pruning
 * expired and stale ones along the way. Each emission updates the budget, the last speaker and
 * thread, and speaker and topic cooldowns, all of which later eligibility checks read. Capture and
 * TryRestore round-trip this state, including the random generator state, so ambient timing
 * resumes deterministically.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class CafeLogScheduler
    {
        private const int DefaultBacklogCapacity = 64;
        private const int DefaultCharacterBudgetPerMinute = 360;
        private const double DefaultAmbientFirstDelaySeconds = 48.0;
        private const double AmbientMinimumIntervalSeconds = 58.0;
        private const double AmbientMaximumIntervalSeconds = 104.0;
        private const double CustomerSpeakerCooldownSeconds = 8.0;
        private const double SystemSpeakerCooldownSeconds = 2.0;
        private const double CustomerTopicCooldownSeconds = 18.0;
        private const double SystemTopicCooldownSeconds = 6.0;
        /// <summary>
        /// Non-urgent protected candidates whose trigger event is more than 120 seconds older than
        /// the current runtime count as stale and are removed by DropStaleProtectedCandidates and
        /// FindBestEligibleIndex.
        /// </summary>
        public const double ProtectedLineMaxAgeSeconds = 120.0;
        /// <summary>
        /// An urgent candidate becomes replaceable only after at least this many failed selection
        /// attempts, and only when another urgent candidate arrives at a full backlog with nothing
        /// else to evict.
        /// </summary>
        public const int UrgentEvictionMinimumSelectionAttempts = 8;

        /// <summary>
        /// Slots 0 to backlogCount-1 are live and the rest are null; their order carries no meaning
        /// because RemoveAt moves the last entry into the freed slot.
        /// </summary>
        private readonly CafeLogConversationCandidate[] backlog;
        /// <summary>
        /// Maps a speaker id to the runtime until which that speaker may not be emitted again;
        /// urgent system candidates ignore it.
        /// </summary>
        private readonly Dictionary<string, double> speakerCooldownsById;
        /// <summary>
        /// Records first-insertion order of the keys in speakerCooldownsById so SetSpeakerCooldown
        /// can drop the oldest speaker once 64 are tracked, and so Capture writes them in a stable
        /// order.
        /// </summary>
        private readonly List<string> speakerCooldownOrder;
        /// <summary>
        /// Indexed by casting a CafeLogTopic to int; every reader and writer bounds-checks that
        /// index first.
        /// </summary>
        private readonly double[] topicCooldownUntil;
        private readonly int characterBudgetPerMinute;
        private readonly int backlogCapacity;
        private readonly CafeLogDirectorDeterministicRng random;
        private readonly double ambientMinimumIntervalSeconds;
        private readonly double ambientMaximumIntervalSeconds;

        private int backlogCount;
        /// <summary>
        /// Highest runtime seen by Tick or restored; it is also the clock Enqueue uses for autosave
        /// spacing and FindStalestProtectedIndex uses for expiry.
        /// </summary>
        private double lastRuntimeSeconds;
        private double nextAmbientRuntimeSeconds;
        /// <summary>
        /// Negative infinity makes the 45-second system spacing in IsEligible pass for the first
        /// system message.
        /// </summary>
        private double lastSystemMessageRuntimeSeconds = double.NegativeInfinity;
        /// <summary>
        /// Negative infinity lets the first autosave candidate past the 300-second spacing in
        /// Enqueue; this value is not captured, so a restore starts it over.
        /// </summary>
        private double lastAutosaveMessageRuntimeSeconds = double.NegativeInfinity;
        /// <summary>
        /// Incremented before each ambient request, so the first request carries token 1.
        /// </summary>
        private int ambientToken;
        /// <summary>
        /// Start of the current 60-second character budget window; ResetBudgetWindowIfNeeded moves
        /// it forward.
        /// </summary>
        private double budgetWindowStartRuntimeSeconds;
        private int charactersUsedInWindow;
        /// <summary>
        /// IsEligible rejects a candidate with this same speaker unless it is a reply in
        /// lastEmittedThreadId, which prevents one speaker posting twice in a row.
        /// </summary>
        private string lastEmittedSpeakerId;
        private long lastEmittedThreadId;

        public int BacklogCount
        {
            get { return backlogCount; }
        }

        public int BacklogCapacity
        {
            get { return backlogCapacity; }
        }

        public double NextAmbientRuntimeSeconds
        {
            get { return nextAmbientRuntimeSeconds; }
        }

        public int CharactersUsedInCurrentMinute
        {
            get { return charactersUsedInWindow; }
        }

        public CafeLogDirectorDeterministicRng Random
        {
            get { return random; }
        }

        /// <summary>
        /// Out-of-range arguments fall back to the class defaults rather than throwing; the random
        /// generator is seeded from deterministicSeed so the ambient timing sequence repeats for
        /// the same seed.
        /// </summary>
        public CafeLogScheduler(
            int backlogCapacity = DefaultBacklogCapacity,
            int characterBudgetPerMinute = DefaultCharacterBudgetPerMinute,
            int deterministicSeed = 98173,
            double ambientMinimumIntervalSeconds = AmbientMinimumIntervalSeconds,
            double ambientMaximumIntervalSeconds = AmbientMaximumIntervalSeconds)
        {
            this.backlogCapacity = SanitizeCapacity(backlogCapacity, DefaultBacklogCapacity);
            this.characterBudgetPerMinute = characterBudgetPerMinute > 0 ? characterBudgetPerMinute : DefaultCharacterBudgetPerMinute;
            // A minimum below one second is replaced by 58 seconds before the maximum is checked,
            // so the maximum is compared against the corrected minimum.
            if (ambientMinimumIntervalSeconds < 1.0)
            {
                ambientMinimumIntervalSeconds = AmbientMinimumIntervalSeconds;
            }

            // A maximum below the minimum is replaced by 104 seconds.
            if (ambientMaximumIntervalSeconds < ambientMinimumIntervalSeconds)
            {
                ambientMaximumIntervalSeconds = AmbientMaximumIntervalSeconds;
            }

            this.ambientMinimumIntervalSeconds = ambientMinimumIntervalSeconds;
            this.ambientMaximumIntervalSeconds = ambientMaximumIntervalSeconds;
            backlog = new CafeLogConversationCandidate[this.backlogCapacity];
            speakerCooldownsById = new Dictionary<string, double>(32, StringComparer.Ordinal);
            speakerCooldownOrder = new List<string>(32);
            topicCooldownUntil = new double[Enum.GetValues(typeof(CafeLogTopic)).Length];
            random = new CafeLogDirectorDeterministicRng(deterministicSeed);
            // The first ambient request is due at a fixed 48 seconds of runtime; only later
            // intervals are randomised by ScheduleNextAmbient.
            nextAmbientRuntimeSeconds = DefaultAmbientFirstDelaySeconds;
        }

        /// <summary>
        /// Returns true only when the candidate ends up stored. Rejection comes from an invalid id,
        /// the channel and event policy, an equivalent entry already queued, autosave spacing, or a
        /// full backlog where FindEvictionIndex finds no entry to replace.
        /// </summary>
        public bool Enqueue(CafeLogConversationCandidate candidate)
        {
            if (candidate == null || candidate.CandidateId <= 0)
            {
                return false;
            }

            if (!CafeLogSystemMessagePolicy.Allows(candidate.Channel, candidate.TriggerEvent.Type))
            {
                return false;
            }

            if (ContainsEquivalent(candidate))
            {
                return false;
            }

            // Autosave candidates are refused within 300 seconds of the last emitted autosave
            // message, measured against lastRuntimeSeconds because Enqueue receives no time of its
            // own.
            if (candidate.TriggerEvent.Type == CafeLogEventType.AutosaveCompleted
                && lastRuntimeSeconds - lastAutosaveMessageRuntimeSeconds < 300.0)
            {
                return false;
            }

            if (backlogCount < backlog.Length)
            {
                backlog[backlogCount++] = candidate;
                return true;
            }

            // When the backlog is full, the incoming candidate overwrites the slot
            // FindEvictionIndex picks, so the evicted candidate is discarded.
            int evictionIndex = FindEvictionIndex(candidate);

            if (evictionIndex < 0)
            {
                return false;
            }

            backlog[evictionIndex] = candidate;
            return true;
        }

        /// <summary>
        /// Returns 1 when a candidate was emitted through selected and 0 otherwise. At most one
        /// candidate is emitted per call, whatever the size of the backlog.
        /// </summary>
        public int Tick(
            double runtimeSeconds,
            float deltaTime,
            CafeLogContextSnapshot context,
            CafeLogWorldMemory memory,
            ICafeLogDirectorDefinitionSource definitions,
            ICafeLogDirectorSelectionEngine selectionEngine,
            Func<CafeLogAmbientRequest, CafeLogConversationCandidate> ambientFactory,
            Action<CafeLogMessageDescriptor, CafeLogConversationCandidate> selected,
            Predicate<int> customerSessionExists = null)
        {
            // Clamps time so it never runs backward; for example, a call with 10 after a call with
            // 12 proceeds with now = 12.
            double now = runtimeSeconds < lastRuntimeSeconds ? lastRuntimeSeconds : runtimeSeconds;
            lastRuntimeSeconds = now;
            // The budget reset and ambient generation run before the null and empty checks, so
            // they still advance when no selection can happen.
            ResetBudgetWindowIfNeeded(now);
            GenerateAmbientIfDue(now, context, ambientFactory);

            if (selectionEngine == null || selected == null || memory == null || backlogCount == 0)
            {
                return 0;
            }

            int candidateIndex = FindBestEligibleIndex(now, memory, customerSessionExists);
            if (candidateIndex < 0)
            {
                return 0;
            }

            // The candidate leaves the backlog before selection is tried; the failure branch must
            // put it back or it is lost.
            CafeLogConversationCandidate candidate = RemoveAt(candidateIndex);
            CafeLogDirectorSelectionRequest request = new CafeLogDirectorSelectionRequest(
                candidate,
                context,
                memory,
                definitions,
                candidate.Session,
                now);

            CafeLogMessageDescriptor descriptor;
            if (!selectionEngine.TrySelect(request, out descriptor) || !IsDescriptorSafe(candidate, descriptor))
            {
                candidate.SelectionAttempts++;
                candidate.LastSelectionAttemptRuntimeSeconds = now;
                // An unprotected candidate that has failed at least four times and has reached its
                // expiry is dropped by returning without re-enqueueing it.
                if (!IsProtected(candidate) && candidate.SelectionAttempts >= 4 && now >= candidate.ExpiryRuntimeSeconds)
                {
                    return 0;
                }

                // Re-enqueueing runs the full Enqueue filters again, and the recorded attempt time
                // keeps the candidate ineligible for one second through IsEligible.
                Enqueue(candidate);
                return 0;
            }

            // Budget, last speaker and cooldowns are recorded before the callback runs, so
            // scheduler state is already updated when selected observes it.
            ConsumeBudget(candidate, now);
            selected(descriptor, candidate);
            return 1;
        }

        /// <summary>
        /// Writes a version 3 snapshot. The backlog array holds only live entries, and speaker
        /// cooldowns are written in speakerCooldownOrder order with written tracking the next free
        /// slot.
        /// </summary>
        public CafeLogSchedulerCapture Capture()
        {
            CafeLogSchedulerCapture capture = new CafeLogSchedulerCapture
            {
                Version = 3,
                LastRuntimeSeconds = lastRuntimeSeconds,
                NextAmbientRuntimeSeconds = nextAmbientRuntimeSeconds,
                AmbientToken = ambientToken,
                RandomState = random.State,
                BudgetWindowStartRuntimeSeconds = budgetWindowStartRuntimeSeconds,
                CharactersUsedInWindow = charactersUsedInWindow,
                LastEmittedSpeakerId = lastEmittedSpeakerId,
                LastEmittedThreadId = lastEmittedThreadId,
                LastSystemMessageRuntimeSeconds = lastSystemMessageRuntimeSeconds,
                Backlog = new CafeLogConversationCandidateCapture[backlogCount],
                SpeakerCooldowns = new CafeLogSpeakerCooldownCapture[speakerCooldownsById.Count],
                TopicCooldowns = new CafeLogTopicCooldownCapture[topicCooldownUntil.Length]
            };

            for (int i = 0; i < backlogCount; i++)
            {
                capture.Backlog[i] = CafeLogConversationCandidateCapture.FromCandidate(backlog[i]);
            }

            int written = 0;
            for (int i = 0; i < speakerCooldownOrder.Count; i++)
            {
                string key = speakerCooldownOrder[i];
                double cooldownUntil;
                if (speakerCooldownsById.TryGetValue(key, out cooldownUntil))
                {
                    capture.SpeakerCooldowns[written++] = new CafeLogSpeakerCooldownCapture
                    {
                        SpeakerId = key,
                        CooldownUntilRuntimeSeconds = cooldownUntil,
                    };
                }
            }

            for (int i = 0; i < topicCooldownUntil.Length; i++)
            {
                capture.TopicCooldowns[i] = new CafeLogTopicCooldownCapture
                {
                    Topic = (CafeLogTopic)i,
                    CooldownUntilRuntimeSeconds = topicCooldownUntil[i],
                };
            }

            return capture;
        }

        /// <summary>
        /// Accepts versions 1 to 3 and returns false without changing state for anything else.
        /// Values are clamped to non-negative, and nextAmbientRuntimeSeconds is never earlier than
        /// the restored runtime.
        /// </summary>
        public bool TryRestore(CafeLogSchedulerCapture capture)
        {
            if (capture == null || capture.Version <= 0 || capture.Version > 3)
            {
                return false;
            }

            // Clear empties the backlog and cooldowns first so restored entries do not mix with
            // current ones; it keeps the random state, which is overwritten below.
            Clear();

            lastRuntimeSeconds = Math.Max(0.0, capture.LastRuntimeSeconds);
            nextAmbientRuntimeSeconds = Math.Max(lastRuntimeSeconds, capture.NextAmbientRuntimeSeconds);
            ambientToken = Math.Max(0, capture.AmbientToken);
            random.Restore(capture.RandomState);
            budgetWindowStartRuntimeSeconds = Math.Max(0.0, capture.BudgetWindowStartRuntimeSeconds);
            charactersUsedInWindow = Math.Max(0, capture.CharactersUsedInWindow);
            lastEmittedSpeakerId = capture.LastEmittedSpeakerId ?? string.Empty;
            lastEmittedThreadId = capture.LastEmittedThreadId;
            // Snapshots older than version 3 do not carry this field, so system spacing starts
            // unblocked.
            lastSystemMessageRuntimeSeconds = capture.Version >= 3 ? capture.LastSystemMessageRuntimeSeconds : double.NegativeInfinity;

            if (capture.Backlog != null)
            {
                for (int i = 0; i < capture.Backlog.Length; i++)
                {
                    CafeLogConversationCandidateCapture candidateCapture = capture.Backlog[i];
                    if (candidateCapture != null)
                    {
                        // Restored candidates pass through Enqueue, so duplicates, disallowed ones
                        // and any beyond capacity without an evictable slot are silently dropped.
                        Enqueue(candidateCapture.ToCandidate());
                    }
                }

                // With no session predicate, only the 120-second age rule of IsStaleProtected
                // applies here.
                DropStaleProtectedCandidates(lastRuntimeSeconds, null);
            }

            if (capture.SpeakerCooldowns != null)
            {
                for (int i = 0; i < capture.SpeakerCooldowns.Length; i++)
                {
                    CafeLogSpeakerCooldownCapture cooldown = capture.SpeakerCooldowns[i];
                    if (cooldown != null && !string.IsNullOrEmpty(cooldown.SpeakerId))
                    {
                        speakerCooldownsById[cooldown.SpeakerId] = Math.Max(0.0, cooldown.CooldownUntilRuntimeSeconds);
                        speakerCooldownOrder.Add(cooldown.SpeakerId);
                    }
                }
            }

            if (capture.TopicCooldowns != null)
            {
                for (int i = 0; i < capture.TopicCooldowns.Length; i++)
                {
                    CafeLogTopicCooldownCapture cooldown = capture.TopicCooldowns[i];
                    if (cooldown == null)
                    {
                        continue;
                    }

                    int index = (int)cooldown.Topic;
                    if (index >= 0 && index < topicCooldownUntil.Length)
                    {
                        topicCooldownUntil[index] = Math.Max(0.0, cooldown.CooldownUntilRuntimeSeconds);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Resets the backlog, cooldowns, spacing timers and budget but keeps lastRuntimeSeconds,
        /// the ambient schedule, the token and the random state, so time and ambient pacing
        /// continue.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < backlogCount; i++)
            {
                backlog[i] = null;
            }

            backlogCount = 0;
            speakerCooldownsById.Clear();
            speakerCooldownOrder.Clear();
            Array.Clear(topicCooldownUntil, 0, topicCooldownUntil.Length);
            lastEmittedSpeakerId = string.Empty;
            lastEmittedThreadId = 0L;
            lastSystemMessageRuntimeSeconds = double.NegativeInfinity;
            lastAutosaveMessageRuntimeSeconds = double.NegativeInfinity;
            charactersUsedInWindow = 0;
            budgetWindowStartRuntimeSeconds = lastRuntimeSeconds;
        }

        /// <summary>
        /// Produces at most one ambient candidate per call, even if several intervals have passed,
        /// and always reschedules from now, whether the factory is null, returns null, or Enqueue
        /// rejects the result.
        /// </summary>
        private void GenerateAmbientIfDue(
            double now,
            CafeLogContextSnapshot context,
            Func<CafeLogAmbientRequest, CafeLogConversationCandidate> ambientFactory)
        {
            if (now < nextAmbientRuntimeSeconds)
            {
                return;
            }

            CafeLogAmbientRequest request = new CafeLogAmbientRequest(now, context, ++ambientToken);
            CafeLogConversationCandidate candidate = ambientFactory == null ? null : ambientFactory(request);
            if (candidate != null)
            {
                Enqueue(candidate);
            }

            ScheduleNextAmbient(now);
        }

        /// <summary>
        /// Picks a point between the configured bounds using random.NextUnit(); for example, with
        /// bounds of 58 and 104 and a unit value of 0.5 the interval is 58 + 46 × 0.5 = 81, so the
        /// next ambient is due at now + 81.
        /// </summary>
        private void ScheduleNextAmbient(double now)
        {
            double interval = ambientMinimumIntervalSeconds
                + ((ambientMaximumIntervalSeconds - ambientMinimumIntervalSeconds) * random.NextUnit());
            nextAmbientRuntimeSeconds = now + interval;
        }

        /// <summary>
        /// Public pass that removes stale protected candidates and returns how many were removed;
        /// after each RemoveAt the index is stepped back because the last entry has been moved into
        /// slot i and must be checked too.
        /// </summary>
        public int DropStaleProtectedCandidates(double now, Predicate<int> customerSessionExists)
        {
            int removed = 0;
            for (int i = 0; i < backlogCount; i++)
            {
                if (!IsStaleProtected(backlog[i], now, customerSessionExists))
                {
                    continue;
                }

                RemoveAt(i);
                i--;
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Returns the index of the highest-scoring eligible candidate, or -1, and prunes while it
        /// scans. Ties keep the earlier index because the comparison is strict, and bestIndex stays
        /// valid after a removal because RemoveAt only changes slots at or after i.
        /// </summary>
        private int FindBestEligibleIndex(double now, CafeLogWorldMemory memory, Predicate<int> customerSessionExists)
        {
            int bestIndex = -1;
            long bestScore = long.MinValue;
            for (int i = 0; i < backlogCount; i++)
            {
                CafeLogConversationCandidate candidate = backlog[i];
                if (candidate == null)
                {
                    continue;
                }

                // Unprotected candidates are removed once past expiry; protected ones outlive
                // expiry and are removed only when IsStaleProtected says so.
                if ((candidate.ExpiryRuntimeSeconds < now && !IsProtected(candidate)) || IsStaleProtected(candidate, now, customerSessionExists))
                {
                    RemoveAt(i);
                    i--;
                    continue;
                }

                if (!IsEligible(candidate, now, memory))
                {
                    continue;
                }

                long score = Score(candidate, now, memory);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Checks run from cheapest to most stateful. Urgent system candidates skip the speaker,
        /// topic and budget checks, and protected ones skip only the budget check.
        /// </summary>
        private bool IsEligible(CafeLogConversationCandidate candidate, double now, CafeLogWorldMemory memory)
        {
            if (candidate.EarliestRuntimeSeconds > now)
            {
                return false;
            }

            // A candidate that has failed selection waits at least one second after its last
            // attempt before it is eligible again.
            if (candidate.SelectionAttempts > 0
                && now < candidate.LastSelectionAttemptRuntimeSeconds + 1.0)
            {
                return false;
            }

            // Customer candidates need a seated-session requirement, seating at trigger time and a
            // session that is still seated.
            if (candidate.Channel == CafeLogChannel.Customer
                && (!candidate.RequiresSeatedSession
                    || !candidate.WasSeatedAtTrigger
                    || !candidate.Session.IsSeated))
            {
                return false;
            }

            // A reply needs a positive thread and reply target, plus a thread that memory knows,
            // that is still open and that has fewer than three replies.
            if (candidate.IsReply)
            {
                bool threadClosed;
                int replyCount;
                if (candidate.ThreadId <= 0
                    || candidate.ReplyTargetMessageId <= 0
                    || !memory.TryGetThreadProgress(candidate.ThreadId, out threadClosed, out replyCount)
                    || threadClosed
                    || replyCount >= 3)
                {
                    return false;
                }
            }

            bool systemChannel = candidate.Channel != CafeLogChannel.Customer;
            bool packetRecovery = candidate.TriggerEvent.Type == CafeLogEventType.PacketStormRecovered;
            // Non-customer messages are spaced at least 45 seconds apart, except urgent ones and
            // packet storm recovery.
            if (systemChannel && !candidate.IsUrgentSystem && !packetRecovery
                && now - lastSystemMessageRuntimeSeconds < 45.0)
            {
                return false;
            }

            // An empty speaker id skips this check; a non-empty one equal to the last emitted
            // speaker passes only as a reply in the same thread.
            if (candidate.SpeakerId.Length > 0
                && string.Equals(candidate.SpeakerId, lastEmittedSpeakerId, StringComparison.Ordinal))
            {
                bool sameDeliveredReplyPair = candidate.IsReply && candidate.ThreadId == lastEmittedThreadId;
                if (!sameDeliveredReplyPair)
                {
                    return false;
                }
            }

            double speakerCooldownUntil;
            if (!candidate.IsUrgentSystem
                && candidate.SpeakerId.Length > 0
                && speakerCooldownsById.TryGetValue(candidate.SpeakerId, out speakerCooldownUntil)
                && now < speakerCooldownUntil)
            {
                return false;
            }

            int topicIndex = (int)candidate.Topic;
            if (!candidate.IsUrgentSystem && topicIndex >= 0 && topicIndex < topicCooldownUntil.Length
                && now < topicCooldownUntil[topicIndex])
            {
                return false;
            }

            // For example, with a budget of 360, 300 characters used and a cost of 80, the total
            // of 380 exceeds the budget and the candidate waits for the window to reset.
            if (!candidate.IsUrgentSystem && !IsProtected(candidate)
                && charactersUsedInWindow + candidate.EstimatedCharacterCost > characterBudgetPerMinute)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a score from priority and relevance with additive bonuses and penalties. For
        /// example, priority 5 and relevance 40 give 5400; a reply adds 9000, 100 seconds of age
        /// adds 1200, and two failed attempts subtract 60, for 15540. The urgent bonus of 250000
        /// outweighs every other term.
        /// </summary>
        private long Score(CafeLogConversationCandidate candidate, double now, CafeLogWorldMemory memory)
        {
            long score = candidate.Priority * 1000L + candidate.Relevance * 10L;
            if (candidate.IsUrgentSystem)
            {
                score += 250000L;
            }

            if (candidate.IsRecovery)
            {
                score += 30000L;
            }

            if (candidate.IsFinal || candidate.IsConclusion)
            {
                score += 24000L;
            }

            if (candidate.IsRare)
            {
                score += 18000L;
            }

            if (candidate.IsReply)
            {
                score += 9000L;
            }

            if (candidate.IsAmbient)
            {
                score -= 9000L;
            }

            // Speakers heard recently lose 400 per count from the first memory input and 120 per
            // count from the second; a positive third input adds 50.
            if (candidate.SpeakerId.Length > 0)
            {
                int speakerLastHour;
                int speakerLast30;
                int speakerMemory;
                memory.GetSpeakerScoreInputs(candidate.SpeakerId, candidate.UniquenessKey, out speakerLastHour, out speakerLast30, out speakerMemory);
                score -= speakerLastHour * 400L;
                score -= speakerLast30 * 120L;
                score += speakerMemory > 0 ? 50L : 0L;
            }

            // The age bonus is 12 points per second since the earliest allowed runtime, capped at
            // 2400, which is reached at 200 seconds.
            double age = now - candidate.EarliestRuntimeSeconds;
            if (age > 0.0)
            {
                score += (long)Math.Min(2400.0, age * 12.0);
            }

            score -= candidate.SelectionAttempts * 30L;
            return score;
        }

        /// <summary>
        /// Records the effects of an emission. Urgent system messages do not use character budget;
        /// customer messages set 8-second speaker and 18-second topic cooldowns, and other channels
        /// 2 and 6 seconds.
        /// </summary>
        private void ConsumeBudget(CafeLogConversationCandidate candidate, double now)
        {
            if (!candidate.IsUrgentSystem)
            {
                charactersUsedInWindow += candidate.EstimatedCharacterCost;
            }

            lastEmittedSpeakerId = candidate.SpeakerId ?? string.Empty;
            lastEmittedThreadId = candidate.ThreadId;
            if (candidate.Channel != CafeLogChannel.Customer)
            {
                lastSystemMessageRuntimeSeconds = now;
            }

            if (candidate.TriggerEvent.Type == CafeLogEventType.AutosaveCompleted)
            {
                lastAutosaveMessageRuntimeSeconds = now;
            }

            // Reads candidate.SpeakerId.Length directly, unlike the null-coalesced assignment
            // above, so this line requires a non-null speaker id.
            if (candidate.SpeakerId.Length > 0)
            {
                double speakerCooldown = candidate.Channel == CafeLogChannel.Customer
                    ? CustomerSpeakerCooldownSeconds
                    : SystemSpeakerCooldownSeconds;
                SetSpeakerCooldown(candidate.SpeakerId, now + speakerCooldown);
            }

            int topicIndex = (int)candidate.Topic;
            if (topicIndex >= 0 && topicIndex < topicCooldownUntil.Length)
            {
                topicCooldownUntil[topicIndex] = now + (candidate.Channel == CafeLogChannel.Customer
                    ? CustomerTopicCooldownSeconds
                    : SystemTopicCooldownSeconds);
            }
        }

        /// <summary>
        /// Updating a known speaker leaves its position in speakerCooldownOrder unchanged, so the
        /// speaker dropped at the cap of 64 is the earliest inserted, not the least recently used.
        /// The cap uses the default backlog capacity regardless of the configured one.
        /// </summary>
        private void SetSpeakerCooldown(string speakerId, double cooldownUntil)
        {
            if (speakerCooldownsById.ContainsKey(speakerId))
            {
                speakerCooldownsById[speakerId] = cooldownUntil;
                return;
            }

            if (speakerCooldownsById.Count >= DefaultBacklogCapacity && speakerCooldownOrder.Count > 0)
            {
                string oldest = speakerCooldownOrder[0];
                speakerCooldownOrder.RemoveAt(0);
                speakerCooldownsById.Remove(oldest);
            }

            speakerCooldownsById[speakerId] = cooldownUntil;
            speakerCooldownOrder.Add(speakerId);
        }

        /// <summary>
        /// A descriptor is accepted only when it has a definition id and falls on the same side of
        /// the customer or non-customer split as the candidate; customer candidates must also still
        /// meet the seating requirements.
        /// </summary>
        private bool IsDescriptorSafe(CafeLogConversationCandidate candidate, CafeLogMessageDescriptor descriptor)
        {
            if (descriptor == null || string.IsNullOrEmpty(descriptor.DefinitionId))
            {
                return false;
            }

            if (candidate.Channel == CafeLogChannel.Customer)
            {
                return candidate.RequiresSeatedSession
                    && candidate.WasSeatedAtTrigger
                    && candidate.Session.IsSeated
                    && descriptor.Channel == CafeLogChannel.Customer;
            }

            return descriptor.Channel != CafeLogChannel.Customer;
        }

        /// <summary>
        /// Chooses the unprotected entry with the lowest base score (priority × 1000 + relevance ×
        /// 10), keeping the first on ties. An unprotected incoming candidate must beat it strictly;
        /// for example, an entry at 3200 is not replaced by an incoming 3200. A protected incoming
        /// candidate always replaces it.
        /// </summary>
        private int FindEvictionIndex(CafeLogConversationCandidate incoming)
        {
            int evictableIndex = -1;
            long evictableScore = long.MaxValue;
            for (int i = 0; i < backlogCount; i++)
            {
                CafeLogConversationCandidate existing = backlog[i];
                if (existing == null || IsProtected(existing))
                {
                    continue;
                }

                long score = existing.Priority * 1000L + existing.Relevance * 10L;
                if (score < evictableScore)
                {
                    evictableScore = score;
                    evictableIndex = i;
                }
            }

            // No unprotected entry exists, so every live entry is protected: an unprotected
            // newcomer is refused, and a protected one may only take the slot of a stale protected
            // entry or, when urgent, of an urgent entry that keeps failing.
            if (evictableIndex < 0)
            {
                if (!IsProtected(incoming))
                {
                    return -1;
                }

                int staleProtectedIndex = FindStalestProtectedIndex(incoming.IsUrgentSystem);
                if (staleProtectedIndex < 0 && incoming.IsUrgentSystem)
                {
                    return FindFailingUrgentIndex();
                }

                return staleProtectedIndex;
            }

            long incomingScore = incoming.Priority * 1000L + incoming.Relevance * 10L;
            if (!IsProtected(incoming) && incomingScore <= evictableScore)
            {
                return -1;
            }

            return evictableIndex;
        }

        /// <summary>
        /// Runs only when every entry is protected, so the else branch sees protected non-customer
        /// entries. Urgent entries are never chosen here. A protected customer entry qualifies only
        /// for an urgent newcomer or once past expiry, and is preferred over system entries, which
        /// qualify only for an urgent newcomer.
        /// </summary>
        private int FindStalestProtectedIndex(bool incomingIsUrgent)
        {
            int protectedCustomerIndex = -1;
            int protectedSystemIndex = -1;
            for (int i = 0; i < backlogCount; i++)
            {
                CafeLogConversationCandidate existing = backlog[i];
                if (existing == null || existing.IsUrgentSystem)
                {
                    continue;
                }

                if (IsProtectedCustomer(existing))
                {
                    if ((incomingIsUrgent || lastRuntimeSeconds > existing.ExpiryRuntimeSeconds)
                        && (protectedCustomerIndex < 0 || IsStaler(existing, backlog[protectedCustomerIndex])))
                    {
                        protectedCustomerIndex = i;
                    }
                }
                else
                {
                    if (protectedSystemIndex < 0 || IsStaler(existing, backlog[protectedSystemIndex]))
                    {
                        protectedSystemIndex = i;
                    }
                }
            }

            if (protectedCustomerIndex < 0)
            {
                return incomingIsUrgent ? protectedSystemIndex : -1;
            }

            return protectedCustomerIndex;
        }

        /// <summary>
        /// Returns the urgent entry with the most failed attempts among those with at least 8,
        /// keeping the first on ties, or -1 if none qualifies.
        /// </summary>
        private int FindFailingUrgentIndex()
        {
            int index = -1;
            for (int i = 0; i < backlogCount; i++)
            {
                CafeLogConversationCandidate existing = backlog[i];
                if (existing == null || !existing.IsUrgentSystem
                    || existing.SelectionAttempts < CafeLogScheduler.UrgentEvictionMinimumSelectionAttempts)
                {
                    continue;
                }

                if (index < 0 || existing.SelectionAttempts > backlog[index].SelectionAttempts)
                {
                    index = i;
                }
            }

            return index;
        }

        /// <summary>
        /// An earlier trigger runtime is staler; equal runtimes fall back to the lower event
        /// sequence.
        /// </summary>
        private static bool IsStaler(CafeLogConversationCandidate a, CafeLogConversationCandidate b)
        {
            return a.TriggerEvent.RuntimeSeconds < b.TriggerEvent.RuntimeSeconds
                || (a.TriggerEvent.RuntimeSeconds == b.TriggerEvent.RuntimeSeconds
                    && a.EventSequence < b.EventSequence);
        }

        /// <summary>
        /// Equivalence compares event sequence, channel, target customer, thread and the final
        /// flag; CandidateId is not compared, so a new id for the same event is still a duplicate.
        /// </summary>
        private bool ContainsEquivalent(CafeLogConversationCandidate candidate)
        {
            for (int i = 0; i < backlogCount; i++)
            {
                CafeLogConversationCandidate existing = backlog[i];
                if (existing != null
                    && existing.EventSequence == candidate.EventSequence
                    && existing.Channel == candidate.Channel
                    && existing.TargetCustomerId == candidate.TargetCustomerId
                    && existing.ThreadId == candidate.ThreadId
                    && existing.IsFinal == candidate.IsFinal)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes in constant time by moving the last live entry into the gap and nulling the old
        /// last slot; callers scanning the backlog must recheck the same index afterwards.
        /// </summary>
        private CafeLogConversationCandidate RemoveAt(int index)
        {
            CafeLogConversationCandidate removed = backlog[index];
            int last = backlogCount - 1;
            backlog[index] = backlog[last];
            backlog[last] = null;
            backlogCount = last;
            return removed;
        }

        /// <summary>
        /// A fixed window rather than a sliding one: for example, a window starting at 100 resets
        /// at now = 160. A time before the window start, as after a restore, also resets it.
        /// </summary>
        private void ResetBudgetWindowIfNeeded(double now)
        {
            if (now < budgetWindowStartRuntimeSeconds
                || now - budgetWindowStartRuntimeSeconds >= 60.0)
            {
                budgetWindowStartRuntimeSeconds = now;
                charactersUsedInWindow = 0;
            }
        }

        /// <summary>
        /// Protection shields a candidate from eviction by unprotected newcomers, from expiry
        /// pruning and from the character budget.
        /// </summary>
        private static bool IsProtected(CafeLogConversationCandidate candidate)
        {
            return candidate != null
                && (candidate.IsUrgentSystem || candidate.IsFinal || candidate.IsRecovery || candidate.IsRare || candidate.IsConclusion);
        }

        private static bool IsProtectedCustomer(CafeLogConversationCandidate candidate)
        {
            return candidate != null
                && candidate.Channel == CafeLogChannel.Customer
                && !candidate.IsUrgentSystem
                && IsProtected(candidate);
        }

        /// <summary>
        /// Urgent entries never become stale. Others are stale after 120 seconds since their
        /// trigger, or, for customer entries with a target, once past expiry when a predicate is
        /// supplied and it reports that the customer's session is gone.
        /// </summary>
        private static bool IsStaleProtected(CafeLogConversationCandidate candidate, double now, Predicate<int> customerSessionExists)
        {
            if (candidate == null || candidate.IsUrgentSystem || !IsProtected(candidate))
            {
                return false;
            }

            if (now - candidate.TriggerEvent.RuntimeSeconds > ProtectedLineMaxAgeSeconds)
            {
                return true;
            }

            return candidate.Channel == CafeLogChannel.Customer
                && customerSessionExists != null
                && candidate.TargetCustomerId > 0
                && now > candidate.ExpiryRuntimeSeconds
                && !customerSessionExists(candidate.TargetCustomerId);
        }

        private static int SanitizeCapacity(int value, int fallback)
        {
            return value <= 0 ? fallback : value;
        }
    }
}
