/*
 * Turns game runtime events into a bounded stream of cafe log message descriptors. Runtime event
 * handlers and the public Record methods only append event records to a fixed-size pending ring.
 * Tick drains that ring into world memory, per-customer session state and the conversation
 * planner, then lets the scheduler pick candidates, which come back through
 * HandleSelectedDescriptor and PublishDescriptor into a second ring read by TryDequeueMessage and
 * pushed to MessageDescriptorSelected observers. Alongside this, Tick refreshes a context
 * snapshot, samples each seated customer's PC experience, and drives lag surcharge reports and a
 * delayed hall line after research. CaptureState and TryRestore save and rebuild memory,
 * scheduler, sessions and the pending ring.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Holds two ring buffers (pending events and selected messages) and a compact session table.
    /// Dispose releases the runtime subscriptions made in the constructor and makes later Tick,
    /// enqueue and post calls return without doing anything.
    /// </summary>
    public sealed class CafeLogDirector : IDisposable
    {
        /// <summary>
        /// Default capacities are also the fallbacks when a caller passes zero or a negative
        /// capacity, via SanitizeCapacity.
        /// </summary>
        private const int DefaultPendingEventCapacity = 256;
        private const int DefaultSelectedMessageCapacity = 64;
        private const int DefaultSessionCapacity = 32;
        /// <summary>
        /// When a new lag surcharge report would exceed this count, the oldest report is removed
        /// first, so the list never holds more than 32 entries.
        /// </summary>
        private const int MaxLagSurchargeReports = 32;
        public const string LagSurchargeStartedDefinitionId = "clv2.tech.lag.surcharge.started";
        public const string LicencePurchasedDefinitionId = "clv2.sys.licence.purchased";
        /// <summary>
        /// PublishDescriptor compares published descriptors against this id to learn that the
        /// research receipt for a pending hall line has actually been shown.
        /// </summary>
        public const string ResearchNoteDefinitionId = "clv2.sys.research.note";
        /// <summary>
        /// How long a pending hall line waits, after its research receipt record was dequeued, for
        /// that receipt to be published before the line is posted anyway.
        /// </summary>
        private const double PendingHallReceiptWaitSeconds = 10.0;

        private readonly InternetCafeGameContext context;
        private readonly CafeLogWorldMemory memory;
        private readonly CafeLogConversationPlanner planner;
        private readonly CafeLogScheduler scheduler;
        /// <summary>
        /// Registration handles returned by the runtime dispatcher; Dispose disposes each non-null
        /// one.
        /// </summary>
        private readonly IDisposable[] subscriptions;
        /// <summary>
        /// Circular FIFO: pendingHead is the oldest entry and pendingCount the number of live
        /// entries, so entry i sits at (pendingHead + i) % length.
        /// </summary>
        private readonly PendingDirectorEvent[] pendingEvents;
        private readonly SessionState[] sessions;
        /// <summary>
        /// Circular buffer with the same head/count layout as pendingEvents; when full, a new
        /// descriptor overwrites the oldest one instead of growing the array.
        /// </summary>
        private readonly CafeLogMessageDescriptor[] selectedMessages;
        private readonly int pendingEventCapacity;
        private readonly int selectedMessageCapacity;
        private readonly int sessionCapacity;
        /// <summary>
        /// The three delegates are created once in the constructor, so each Tick hands the
        /// scheduler the same instances rather than converting method groups anew every frame.
        /// </summary>
        private readonly Func<CafeLogAmbientRequest, CafeLogConversationCandidate> ambientFactory;
        private readonly Action<CafeLogMessageDescriptor, CafeLogConversationCandidate> selectedHandler;
        private readonly Predicate<int> customerSessionExists;
        private ICafeLogDirectorSelectionEngine selectionEngine;
        private ICafeLogDirectorDefinitionSource definitions;
        private ICafeLogDirectorSpeakerAssignmentService speakerAssignments;
        private ICafeLogDirectorLoreProvider loreProvider;
        /// <summary>
        /// Set to the record of each event accepted by EnqueuePending.
        /// </summary>
        private CafeLogEventRecord lastQueuedRecord;
        private CafeLogContextSnapshot currentContext;
        private bool hasContext;
        private bool disposed;
        private double runtimeSeconds;
        /// <summary>
        /// Last sequence number handed out; NextSequence increments it and RecordExternalEvent
        /// raises it to any larger external sequence.
        /// </summary>
        private long sequence;
        private int pendingHead;
        private int pendingCount;
        private int sessionCount;
        private int selectedHead;
        private int selectedCount;
        /// <summary>
        /// Sums context-refresh deltas until at least one second has passed, so experience samples
        /// are taken about once per second regardless of frame rate.
        /// </summary>
        private float experienceSampleAccumulatorSeconds;
        private float contextRefreshAccumulatorSeconds;
        /// <summary>
        /// Visual storm tracking: whether a first visual state has been seen in the current
        /// gameplay-active storm, the last reported bad-ping state, and when it last changed.
        /// </summary>
        private bool packetStormVisualInitialized;
        private bool lastPacketStormVisualBad;
        /// <summary>
        /// Classification of the storm currently running, set on PacketStormStarted and consumed
        /// and reset on PacketStormEnded.
        /// </summary>
        private bool activeStormIsLagSurcharge;
        private bool activeStormIsEcho;
        private readonly List<CafeLogLagSurchargeReport> lagSurchargeReports =
            new List<CafeLogLagSurchargeReport>();
        /// <summary>
        /// Band -1 means no band observed yet; the first refresh adopts the current band silently
        /// instead of emitting a transition record.
        /// </summary>
        private int occupancyBand = -1;
        private int networkBand = -1;
        private double lastPacketStormVisualTransitionSeconds = double.NegativeInfinity;
        /// <summary>
        /// State of at most one pending hall line; a null pendingHallDefinitionId means none is
        /// waiting, and ClearPendingHallLine resets all of these fields together.
        /// </summary>
        private string pendingHallDefinitionId;
        private string pendingHallResearchId;
        private string pendingHallPickSeed;
        private bool pendingHallTicked;
        private bool pendingHallReceiptQueued;
        private bool pendingHallReceiptPublished;
        private double pendingHallReceiptQueuedSeconds;

        public event Action<CafeLogMessageDescriptor> MessageDescriptorSelected;

        /// <summary>Monotoniczny licznik zmian raportu burzy.</summary>
        public int LagSurchargeReportVersion { get; private set; }
        public CafeLogWorldMemory Memory { get { return memory; } }
        public CafeLogConversationPlanner Planner { get { return planner; } }
        public CafeLogScheduler Scheduler { get { return scheduler; } }
        public double RuntimeSeconds { get { return runtimeSeconds; } }
        public int ActiveSessionCount { get { return sessionCount; } }
        public int PendingEventCount { get { return pendingCount; } }
        public int SelectedMessageCount { get { return selectedCount; } }
        public CafeLogContextSnapshot CurrentContext { get { return currentContext; } }

        /// <summary>
        /// Rejestruje subskrypcję zdarzeń runtime. Interfejsy zależności są opcjonalne i mogą zostać
        /// ustawione później.
        /// </summary>
        public CafeLogDirector(
            InternetCafeGameContext context,
            ICafeLogDirectorSelectionEngine selectionEngine = null,
            ICafeLogDirectorDefinitionSource definitions = null,
            ICafeLogDirectorSpeakerAssignmentService speakerAssignments = null,
            ICafeLogDirectorLoreProvider loreProvider = null,
            CafeLogWorldMemory memory = null,
            CafeLogConversationPlanner planner = null,
            CafeLogScheduler scheduler = null,
            int pendingEventCapacity = DefaultPendingEventCapacity,
            int selectedMessageCapacity = DefaultSelectedMessageCapacity,
            int deterministicSeed = 0x17F7D)
        {
            // A null context throws because the snapshot, session capacity and subscriptions below
            // all read from it.
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.selectionEngine = selectionEngine;
            this.definitions = definitions;
            this.speakerAssignments = speakerAssignments;
            this.loreProvider = loreProvider;
            // Components not injected are created with built-in defaults; the planner is bound to
            // whichever memory instance ends up in use.
            this.memory = memory ?? new CafeLogWorldMemory(128, 128, 32, 32, 32, 32);
            this.planner = planner ?? new CafeLogConversationPlanner(this.memory);
            this.scheduler = scheduler ?? new CafeLogScheduler(DefaultSelectedMessageCapacity, 360, deterministicSeed, 58d, 104d);
            // Non-positive capacities fall back to the defaults, e.g. a pendingEventCapacity of 0
            // yields a 256-slot ring.
            this.pendingEventCapacity = SanitizeCapacity(pendingEventCapacity, DefaultPendingEventCapacity);
            this.selectedMessageCapacity = SanitizeCapacity(selectedMessageCapacity, DefaultSelectedMessageCapacity);
            // One session slot per physical PC slot reported by the game state, falling back to 32
            // when that count is not positive.
            this.sessionCapacity = ResolveSessionCapacity(context);
            this.pendingEvents = new PendingDirectorEvent[this.pendingEventCapacity];
            this.sessions = new SessionState[this.sessionCapacity];
            this.selectedMessages = new CafeLogMessageDescriptor[this.selectedMessageCapacity];
            this.ambientFactory = PlanAmbient;
            this.selectedHandler = HandleSelectedDescriptor;
            this.customerSessionExists = HasSession;
            // A first snapshot is built here so CurrentContext is valid before the first Tick.
            currentContext = BuildContextSnapshot();
            hasContext = true;
            // Subscribing last means no runtime handler can run before the rings, session table
            // and context above exist.
            subscriptions = SubscribeToRuntimeEvents(context.Events);
        }

        public void SetSelectionEngine(ICafeLogDirectorSelectionEngine engine)
        {
            selectionEngine = engine;
        }

        public void SetDefinitionSource(ICafeLogDirectorDefinitionSource source)
        {
            definitions = source;
        }

        public void SetSpeakerAssignmentService(ICafeLogDirectorSpeakerAssignmentService service)
        {
            speakerAssignments = service;
        }

        public void SetLoreProvider(ICafeLogDirectorLoreProvider provider)
        {
            loreProvider = provider;
        }

        public bool TryGetActiveSession(int customerId, out CafeLogActiveSessionSnapshot snapshot)
        {
            // FindSessionIndex returns -1 for non-positive ids, so such ids never match.
            int index = FindSessionIndex(customerId);
            if (index >= 0)
            {
                snapshot = sessions[index].ToSnapshot();
                return true;
            }
            snapshot = default(CafeLogActiveSessionSnapshot);
            return false;
        }

        public bool TryGetActiveSessionInSlot(int slotIndex, out CafeLogActiveSessionSnapshot snapshot)
        {
            // Linear scan over live sessions; the first session bound to the slot wins, though
            // CreateSeatedSession removes older sessions for a slot before adding a new one.
            for (int i = 0; i < sessionCount; i++)
            {
                if (sessions[i] != null && sessions[i].SlotIndex == slotIndex)
                {
                    snapshot = sessions[i].ToSnapshot();
                    return true;
                }
            }
            snapshot = default(CafeLogActiveSessionSnapshot);
            return false;
        }

        /// <summary>Dodaje testową lub zewnętrzną, już zapisaną informację o wydarzeniu do kolejki.</summary>
        public bool RecordExternalEvent(CafeLogEventRecord record)
        {
            // Records of type None are rejected, as is everything after Dispose.
            if (disposed || record.Type == CafeLogEventType.None) return false;
            // Raising the counter to the external sequence keeps numbers produced later by
            // NextSequence above any externally supplied one.
            if (record.Sequence > sequence) sequence = record.Sequence;
            EnqueuePending(new PendingDirectorEvent { Record = record });
            return true;
        }

        public void RecordAutosaveCompleted()
        {
            if (!disposed)
            {
                // The autosave record is system-only and carries no customer or slot (-1, -1); the
                // processor component type is only a placeholder value for the non-component
                // record.
                EnqueueRecord(
                    CafeLogEventType.AutosaveCompleted,
                    CafeLogObservability.SystemOnly,
                    -1,
                    -1,
                    PcComponentType.Processor,
                    0f,
                    0f,
                    0f,
                    0f,
                    "autosave");
            }
        }

        public void RecordResearchNote(string payload)
        {
            if (!disposed && !string.IsNullOrEmpty(payload))
            {
                // The payload becomes the record's source id, which ProcessPendingEvents tests
                // with IsReceiptOfPendingHallResearch to spot the receipt for a pending hall line.
                EnqueueRecord(
                    CafeLogEventType.ResearchCompleted,
                    CafeLogObservability.SystemOnly,
                    -1,
                    -1,
                    PcComponentType.Processor,
                    0f,
                    1f,
                    0.8f,
                    0f,
                    payload);
            }
        }

        /// <summary>
        /// Publikuje linię klienta siedzącego w danym slocie wprost, bez planowania: wariant dobierany
        /// jest do głosu mówcy.
        /// </summary>
        public bool PostCustomerLine(int slotIndex, string definitionId, int number = 0)
        {
            CafeLogMessageDefinition definition;
            // Only customer-channel definitions with at least one variant are accepted, and the
            // slot must hold a session that is currently seated; any failed check returns false
            // without posting.
            if (disposed || string.IsNullOrEmpty(definitionId) ||
                !CafeLogMessageCatalog.TryGetById(definitionId, out definition) ||
                definition.Channel != CafeLogChannel.Customer || definition.Variants.Count == 0 ||
                !TryGetActiveSessionInSlot(slotIndex, out CafeLogActiveSessionSnapshot session) ||
                !session.IsSeated) return false;
            // Bypasses the planner and scheduler entirely: the descriptor is published and queued
            // for display at once.
            PublishDirectCustomerLine(session, slotIndex, definition, number);
            return true;
        }

        /// <summary>Jak PostCustomerLine, lecz taki mówca, jaki przekazany (klient stojący na dialogu).</summary>
        public bool PostCustomerLineAs(CafeLogActiveSessionSnapshot speaker, int slotIndex, string definitionId, int number = 0)
        {
            CafeLogMessageDefinition definition;
            // Unlike PostCustomerLine, no seated-session lookup is done; only a non-empty speaker
            // id is required of the passed snapshot.
            if (disposed || string.IsNullOrEmpty(definitionId) || string.IsNullOrEmpty(speaker.SpeakerId) ||
                !CafeLogMessageCatalog.TryGetById(definitionId, out definition) ||
                definition.Channel != CafeLogChannel.Customer || definition.Variants.Count == 0) return false;
            PublishDirectCustomerLine(speaker, slotIndex, definition, number);
            return true;
        }

        private void PublishDirectCustomerLine(
            CafeLogActiveSessionSnapshot session, int slotIndex, CafeLogMessageDefinition definition, int number)
        {
            // Variant choice: the speaker profile's voice variant first, then the "plain" variant,
            // then the definition's first variant, which the callers' Variants.Count check
            // guarantees exists.
            string voiceId = CafeLogSpeakerProfiles.GetVoiceId(CafeLogSpeakerProfiles.GetById(session.ProfileId));
            CafeLogLocalizedVariant variant = CafeLogRealizer.FindVariant(definition, voiceId)
                ?? CafeLogRealizer.FindVariant(definition, "plain") ?? definition.Variants[0];
            // The message id comes from the planner's id sequence so direct lines never collide
            // with planned ones; thread and reply ids are 0, priority is 60, and the number is
            // passed as a single CustomerCount argument.
            var descriptor = new CafeLogMessageDescriptor(
                planner.ReserveCandidateId(), definition.Id, variant.VariantId,
                session.SpeakerId, session.DisplayName, session.ProfileId, CafeLogChannel.Customer,
                slotIndex, session.PcQuality, runtimeSeconds, 0L, 0L, 60,
                new[] { CafeLogArgumentValue.Integer(CafeLogArgumentKind.CustomerCount, number) }, false);
            // No candidate is passed to PublishDescriptor, so no thread is opened and no session
            // posting state is updated for direct lines.
            var memoryEntry = CafeLogMessageMemoryEntry.FromDescriptor(
                descriptor, definition, definition.Claims, false);
            PublishDescriptor(descriptor, memoryEntry, null);
        }

        public void Tick(float deltaTime)
        {
            if (disposed) return;
            // Only positive deltas advance runtime; the scheduler below still receives the raw
            // deltaTime.
            if (deltaTime > 0f) runtimeSeconds += deltaTime;
            // Consumer-controlled Tick rate can be thousands of frames per second; context is observability only.
            contextRefreshAccumulatorSeconds += Math.Max(0f, deltaTime);
            // Context refresh is throttled to every half second of accumulated time; at 0.016 s
            // frames it runs after 32 frames (0.512 s), and the accumulated amount becomes the
            // sampling delta.
            if (!hasContext || contextRefreshAccumulatorSeconds >= 0.5f)
            {
                float contextDelta = contextRefreshAccumulatorSeconds;
                contextRefreshAccumulatorSeconds = 0f;
                currentContext = BuildContextSnapshot();
                hasContext = true;
                // Transitions run before sampling, so band-change records and session
                // recovered/degraded records join the pending ring ahead of ProcessPendingEvents
                // in the same Tick.
                UpdateContextTransitions();
                SampleActiveExperiences(contextDelta);
            }
            // Draining events before the scheduler ticks lets candidates planned from this frame's
            // events compete in this frame's selection.
            ProcessPendingEvents();
            scheduler.Tick(
                runtimeSeconds,
                deltaTime,
                currentContext,
                memory,
                definitions,
                selectionEngine,
                ambientFactory,
                selectedHandler,
                customerSessionExists);
            // Runs after the scheduler so a research receipt published during this Tick is already
            // flagged when the hall line decides whether to post.
            TryPostPendingHallLine();
        }

        /// <summary>Pobiera tylko finalne, bezpieczne descriptory. Bufor jest ograniczony i nie rośnie w update.</summary>
        public bool TryDequeueMessage(out CafeLogMessageDescriptor descriptor)
        {
            // Removes the oldest selected descriptor; the slot is nulled so the buffer does not
            // keep a reference to a dequeued message.
            if (selectedCount <= 0)
            {
                descriptor = null;
                return false;
            }
            descriptor = selectedMessages[selectedHead];
            selectedMessages[selectedHead] = null;
            selectedHead = (selectedHead + 1) % selectedMessages.Length;
            selectedCount--;
            // A null stored entry is consumed but reported as false.
            return descriptor != null;
        }

        public bool TryGetLagSurchargeReport(double startRuntimeSeconds, out CafeLogLagSurchargeReport report)
        {
            // Searches from the newest report and matches start times within a millisecond, so
            // floating-point drift in a caller's stored key still finds its report.
            for (int i = lagSurchargeReports.Count - 1; i >= 0; i--)
            {
                if (Math.Abs(lagSurchargeReports[i].StartRuntimeSeconds - startRuntimeSeconds) < 0.001)
                {
                    report = lagSurchargeReports[i];
                    return true;
                }
            }
            report = default(CafeLogLagSurchargeReport);
            return false;
        }
        public CafeLogDirectorCapture CaptureState()
        {
            // Version 2 is the highest version TryRestore accepts; session and pending arrays are
            // sized to the live counts, not the buffer capacities.
            var capture = new CafeLogDirectorCapture
            {
                Version = 2,
                RuntimeSeconds = runtimeSeconds,
                Sequence = sequence,
                NextCandidateId = planner.NextCandidateId,
                Memory = memory.Capture(),
                Scheduler = scheduler.Capture(),
                ActiveSessions = new CafeLogActiveSessionCapture[sessionCount],
                PendingEvents = new CafeLogPendingEventCapture[pendingCount]
            };
            // Each session capture includes its experience timeline state (see
            // SessionState.Capture).
            for (int i = 0; i < sessionCount; i++) capture.ActiveSessions[i] = sessions[i].Capture();
            for (int i = 0; i < pendingCount; i++)
            {
                // Walks the ring from the head, so captured pending events keep FIFO order and are
                // re-enqueued in the same order on restore.
                PendingDirectorEvent pending = pendingEvents[(pendingHead + i) % pendingEvents.Length];
                capture.PendingEvents[i] = pending.ToCapture();
            }
            return capture;
        }

        public bool TryRestore(CafeLogDirectorCapture capture)
        {
            // Versions 1 and 2 are accepted; memory and scheduler captures are required, while
            // session and pending arrays may be null.
            if (disposed || capture == null || capture.Version <= 0 || capture.Version > 2 ||
                capture.Memory == null || capture.Scheduler == null) return false;
            if (!memory.TryRestore(capture.Memory) || !scheduler.TryRestore(capture.Scheduler)) return false;

            // Everything derived from the previous run is dropped: pending events, any hall line,
            // sessions, queued descriptors and lag surcharge reports; the version bump tells
            // report readers that the list changed.
            ClearPendingEvents();
            ClearPendingHallLine();
            ClearSessions();
            Array.Clear(selectedMessages, 0, selectedMessages.Length);
            selectedHead = 0;
            selectedCount = 0;
            lagSurchargeReports.Clear();
            ++LagSurchargeReportVersion;
            // Negative captured runtime or sequence values are clamped to zero.
            runtimeSeconds = Math.Max(0.0, capture.RuntimeSeconds);
            sequence = Math.Max(0L, capture.Sequence);
            planner.RestoreNextCandidateId(capture.NextCandidateId);

            if (capture.ActiveSessions != null)
            {
                // Entries with non-positive customer ids or negative slots are skipped, and
                // loading stops once the session table is full.
                for (int i = 0; i < capture.ActiveSessions.Length && sessionCount < sessions.Length; i++)
                {
                    CafeLogActiveSessionCapture item = capture.ActiveSessions[i];
                    if (item == null || item.CustomerId <= 0 || item.SlotIndex < 0) continue;
                    AddOrReplaceSession(item.ToSnapshot());
                    // AddOrReplaceSession stores a new SessionState with a fresh timeline, so the
                    // stored instance is looked up again before the captured timeline is restored
                    // into it.
                    SessionState restored = FindSession(item.CustomerId);
                    if (restored != null && item.ExperienceTimeline != null)
                    {
                        restored.Timeline.RestoreState(item.ExperienceTimeline);
                        // Passing false keeps the summary from being computed as a completed
                        // session, matching the in-progress sampling path.
                        restored.RefreshExperienceSummary(false);
                    }
                }
            }
            if (capture.PendingEvents != null)
            {
                for (int i = 0; i < capture.PendingEvents.Length; i++)
                {
                    CafeLogPendingEventCapture item = capture.PendingEvents[i];
                    if (item != null && item.Record != null && item.Record.type != CafeLogEventType.None)
                        EnqueuePending(PendingDirectorEvent.FromCapture(item));
                }
            }
            // Runs after sessions are rebuilt because the stale check uses HasSession against the
            // restored session table.
            scheduler.DropStaleProtectedCandidates(runtimeSeconds, customerSessionExists);
            currentContext = BuildContextSnapshot();
            hasContext = true;
            // Refills the display queue with up to 50 recent remembered messages so the log is not
            // empty right after a restore.
            RequeueRecentMessagesForDisplay(50);
            return true;
        }

        /// <summary>Odbudowuje sesje ze stanu runtime, opcjonalnie oznaczając je jako częściowe.</summary>
        public void RestoreActiveSessionsFromRuntime(bool markPartial)
        {
            // Does nothing without a customer runtime state; otherwise the existing sessions are
            // discarded and rebuilt from the runtime list.
            if (disposed || context.Customers == null || context.Customers.State == null) return;
            ClearSessions();
            IReadOnlyList<CustomerSessionRuntime> active =
                context.Customers.State.ActiveSessions;
            for (int i = 0; i < active.Count && sessionCount < sessions.Length; i++)
            {
                CustomerSessionRuntime runtime = active[i];
                // Sessions with non-positive ids, negative slots or no remaining time are skipped.
                if (runtime == null || runtime.CustomerId <= 0 || runtime.SlotIndex < 0 ||
                    runtime.RemainingSeconds <= 0f) continue;
                CafeLogSpeakerAssignment assignment;
                // Without an assignment service, or when it declines, the customer gets an
                // identity built from the customer id ("customer:" plus the id) and empty profile
                // and name.
                if (speakerAssignments == null ||
                    !speakerAssignments.TryAssign(runtime.CustomerId, runtime.SlotIndex, out assignment))
                    assignment = new CafeLogSpeakerAssignment(
                        "customer:" + runtime.CustomerId, string.Empty, string.Empty,
                        CafeLogActivity.None, CafeLogKnowledgeLevel.Novice, CafeLogLoreFact.None);
                // Rebuilt sessions start in the Active phase and timeline state and count as
                // seated; markPartial is stored as WasPartial, which also makes the session's new
                // timeline partial.
                var snapshot = new CafeLogActiveSessionSnapshot(
                    runtime.CustomerId, runtime.SlotIndex, assignment.IdentityId, assignment.ProfileId,
                    assignment.DisplayName, assignment.StableActivity, assignment.Knowledge,
                    assignment.KnownLore, CustomerCommentPhase.Active,
                    CafeLogSessionTimelineState.Active, true, true, false, 0L, 0L, false,
                    markPartial, false, false, runtime.DurationSeconds, runtime.RemainingSeconds,
                    0, CafeLogEvidence.None, false, PcComponentType.Processor, 0f, 0f, 0f);
                AddOrReplaceSession(snapshot);
                // The visit is recorded in world memory as for a newly seated customer.
                memory.RecordSpeakerVisit(assignment.IdentityId);
            }
        }

        public void Dispose()
        {
            // Disposal is idempotent; setting the flag first stops further enqueues even if
            // disposing a subscription raises a runtime event.
            if (disposed) return;
            disposed = true;
            for (int i = 0; i < subscriptions.Length; i++)
            {
                if (subscriptions[i] != null) subscriptions[i].Dispose();
            }
        }

        private void ProcessPendingEvents()
        {
            // The count is fixed at the start, so anything enqueued while this loop runs waits for
            // the next Tick instead of extending the loop.
            int count = pendingCount;
            for (int i = 0; i < count; i++)
            {
                PendingDirectorEvent pending = DequeuePending();
                // Seeing the receipt record for the pending hall research starts the wait that
                // TryPostPendingHallLine measures against PendingHallReceiptWaitSeconds; only the
                // first such record counts.
                if (pendingHallDefinitionId != null && !pendingHallReceiptQueued &&
                    IsReceiptOfPendingHallResearch(pending.Record.SourceId))
                {
                    pendingHallReceiptQueued = true;
                    pendingHallReceiptQueuedSeconds = runtimeSeconds;
                }
                // Memory sees the event before session changes, so planning below works from
                // memory that already includes it.
                memory.RecordEvent(pending.Record);
                ApplyEventMemory(pending);
                bool hasSession;
                CafeLogActiveSessionSnapshot session;
                ApplySessionEvent(pending, out hasSession, out session);
                CafeLogConversationCandidate candidate;
                // Per event: at most one event candidate, then at most two reactions from seated
                // customers in table order, then at most one reply from the session tied to a
                // customer event.
                if (planner.TryPlanForEvent(pending.Record, currentContext, hasSession, session, out candidate))
                    scheduler.Enqueue(candidate);
                int reactionCount = 0;
                // The reaction limit means a busy cafe only ever gets two customer reactions per
                // event, from the first seated sessions in table order.
                for (int s = 0; s < sessionCount && reactionCount < 2; s++)
                {
                    SessionState activeSession = sessions[s];
                    CafeLogConversationCandidate reaction;
                    if (activeSession != null && activeSession.IsSeated &&
                        planner.TryPlanCustomerReaction(
                            pending.Record, currentContext, activeSession.ToSnapshot(), out reaction))
                    {
                        scheduler.Enqueue(reaction);
                        reactionCount++;
                    }
                }
                CafeLogConversationCandidate reply;
                if (hasSession && IsCustomerEvent(pending.Record.Type) &&
                    planner.TryPlanReply(pending.Record, currentContext, session, out reply))
                    scheduler.Enqueue(reply);
            }
        }

        private void ApplySessionEvent(PendingDirectorEvent pending, out bool hasSession, out CafeLogActiveSessionSnapshot session)
        {
            hasSession = false;
            session = default(CafeLogActiveSessionSnapshot);
            // Only customer lifecycle and earnings events change sessions; others leave hasSession
            // false and session at its default.
            switch (pending.Record.Type)
            {
                case CafeLogEventType.CustomerSeated:
                {
                    SessionState created = CreateSeatedSession(pending);
                    if (created != null)
                    {
                        hasSession = true;
                        session = created.ToSnapshot();
                    }
                    break;
                }
                // A departing customer gets a final summary computed as completed; hasSession is
                // true only if the customer was still seated, so no reply is planned for someone
                // already up.
                case CafeLogEventType.CustomerDeparting:
                {
                    SessionState existing = FindSession(pending.Record.CustomerId);
                    if (existing != null)
                    {
                        existing.RefreshExperienceSummary(true);
                        existing.Phase = CustomerCommentPhase.Final;
                        existing.TimelineState = CafeLogSessionTimelineState.Departing;
                        existing.WasCompleted = true;
                        existing.WasSeatedAtTrigger = existing.IsSeated;
                        hasSession = existing.IsSeated;
                        session = existing.ToSnapshot();
                    }
                    break;
                }
                case CafeLogEventType.CustomerIncomeEarned:
                case CafeLogEventType.CustomerTipEarned:
                {
                    SessionState existing = FindSession(pending.Record.CustomerId);
                    if (existing != null && existing.IsSeated)
                    {
                        hasSession = true;
                        session = existing.ToSnapshot();
                    }
                    break;
                }
                // A "departed" completion removes the session; any other source id, such as
                // "left", keeps it in the table as unseated with the Left timeline state.
                case CafeLogEventType.CustomerSessionCompleted:
                {
                    SessionState existing = FindSession(pending.Record.CustomerId);
                    if (existing != null)
                    {
                        existing.IsSeated = false;
                        existing.Phase = CustomerCommentPhase.Final;
                        existing.TimelineState = string.Equals(pending.Record.SourceId, "departed", StringComparison.Ordinal) ?
                            CafeLogSessionTimelineState.Departed : CafeLogSessionTimelineState.Left;
                        existing.WasCompleted = true;
                        if (string.Equals(pending.Record.SourceId, "departed", StringComparison.Ordinal))
                            RemoveSessionAt(FindSessionIndex(existing.CustomerId));
                    }
                    break;
                }
            }
        }

        private SessionState CreateSeatedSession(PendingDirectorEvent pending)
        {
            // A seated event needs a positive customer id and a non-negative slot; otherwise no
            // session is created.
            if (pending.Record.CustomerId <= 0 || pending.Record.SlotIndex < 0) return null;
            CafeLogSpeakerAssignment assignment;
            // An empty identity from the assignment service is treated the same as no assignment
            // and replaced with the customer-id fallback.
            if (speakerAssignments == null ||
                !speakerAssignments.TryAssign(pending.Record.CustomerId, pending.Record.SlotIndex, out assignment) ||
                string.IsNullOrEmpty(assignment.IdentityId))
                assignment = new CafeLogSpeakerAssignment(
                    "customer:" + pending.Record.CustomerId, string.Empty, string.Empty,
                    CafeLogActivity.None, CafeLogKnowledgeLevel.Novice, CafeLogLoreFact.None);
            // Any earlier session on the same slot is removed so a slot maps to at most one
            // session after seating.
            RemoveSessionForSlot(pending.Record.SlotIndex);
            var state = new SessionState
            {
                CustomerId = pending.Record.CustomerId,
                SlotIndex = pending.Record.SlotIndex,
                SpeakerId = assignment.IdentityId,
                ProfileId = assignment.ProfileId,
                DisplayName = assignment.DisplayName,
                StableActivity = assignment.StableActivity,
                Knowledge = assignment.Knowledge,
                KnownLore = assignment.KnownLore,
                Phase = CustomerCommentPhase.Active,
                TimelineState = CafeLogSessionTimelineState.Seated,
                IsSeated = true,
                WasSeatedAtTrigger = true,
                DurationSeconds = pending.ValueA,
                RemainingSeconds = pending.ValueA,
                Timeline = new CafeLogExperienceTimeline(
                    pending.Record.CustomerId,
                    pending.Record.SlotIndex,
                    pending.ValueA,
                    false)
            };
            // The table stores a new instance built from the snapshot, so the method returns that
            // stored instance rather than the local object.
            AddOrReplaceSession(state.ToSnapshot());
            memory.RecordSpeakerVisit(state.SpeakerId);
            return FindSession(state.CustomerId);
        }

        private void ApplyEventMemory(PendingDirectorEvent pending)
        {
            switch (pending.Record.Type)
            {
                case CafeLogEventType.CustomerSeated:
                    // Each arm feeds a PC observation into memory with a fixed weight; seating is
                    // a positive observation weighted 0.35 with no PC id.
                    memory.RecordPcObservation(string.Empty, pending.Record.SlotIndex, true, 0.35f, pending.Record.RuntimeSeconds);
                    break;
                case CafeLogEventType.CustomerIncomeEarned:
                case CafeLogEventType.CustomerTipEarned:
                    // Tips weigh 0.6 and regular income 0.2, both positive.
                    memory.RecordPcObservation(string.Empty, pending.Record.SlotIndex, true,
                        pending.Record.Type == CafeLogEventType.CustomerTipEarned ? 0.6f : 0.2f,
                        pending.Record.RuntimeSeconds);
                    break;
                case CafeLogEventType.PcPurchased:
                case CafeLogEventType.PcCompleted:
                case CafeLogEventType.PcComponentUpgraded:
                case CafeLogEventType.PcPerformanceImproved:
                    // PC hardware events prefer the record's source id (the PC id in these
                    // handlers) and fall back to the primary id; performance improvements weigh
                    // 0.7, other hardware events 0.5.
                    memory.RecordPcObservation(!string.IsNullOrEmpty(pending.Record.SourceId) ? pending.Record.SourceId : pending.PrimaryId,
                        pending.Record.SlotIndex, true,
                        pending.Record.Type == CafeLogEventType.PcPerformanceImproved ? 0.7f : 0.5f,
                        pending.Record.RuntimeSeconds);
                    break;
                case CafeLogEventType.PcRevenueChanged:
                    // Revenue changes count as positive when the new score is at least the
                    // previous one, e.g. ValueA 40 and ValueB 40 is still positive.
                    memory.RecordPcObservation(!string.IsNullOrEmpty(pending.Record.SourceId) ? pending.Record.SourceId : pending.PrimaryId,
                        pending.Record.SlotIndex, pending.ValueB >= pending.ValueA, 0.45f, pending.Record.RuntimeSeconds);
                    break;
            }
        }

        private CafeLogConversationCandidate PlanAmbient(CafeLogAmbientRequest request)
        {
            bool hasSession = false;
            CafeLogActiveSessionSnapshot session = default(CafeLogActiveSessionSnapshot);
            if (sessionCount > 0)
            {
                // The token picks the first session to try; a negative remainder is shifted into
                // range, e.g. token -7 with 3 sessions gives -1, then 2.
                int start = request.DeterministicToken % sessionCount;
                if (start < 0) start += sessionCount;
                // Starting from that index, the first seated session found in cyclic order becomes
                // the ambient speaker; with none seated the planner is asked without a session.
                for (int offset = 0; offset < sessionCount; offset++)
                {
                    SessionState candidate = sessions[(start + offset) % sessionCount];
                    if (candidate == null || !candidate.IsSeated) continue;
                    session = candidate.ToSnapshot();
                    hasSession = true;
                    break;
                }
            }
            CafeLogConversationCandidate result;
            // A null return tells the scheduler no ambient candidate was produced.
            if (!planner.TryPlanAmbient(request, hasSession, session, out result)) return null;
            return result;
        }

        private void HandleSelectedDescriptor(CafeLogMessageDescriptor descriptor, CafeLogConversationCandidate candidate)
        {
            if (descriptor == null || candidate == null) return;
            CafeLogMessageDefinition definition = null;
            // With a definition source and a found definition the memory entry is built from the
            // definition; otherwise it is assembled field by field from the descriptor and
            // candidate, with empty strings for the two definition-derived fields.
            if (definitions != null) definitions.TryGetById(descriptor.DefinitionId, out definition);
            CafeLogMessageMemoryEntry entry = definition != null
                ? CafeLogMessageMemoryEntry.FromDescriptor(
                    descriptor, definition, candidate.Claims, candidate.IsAmbient)
                : new CafeLogMessageMemoryEntry(
                    descriptor.MessageId, descriptor.DefinitionId, descriptor.VariantId, descriptor.SpeakerId,
                    descriptor.SpeakerName, descriptor.ProfileId, descriptor.Channel, descriptor.SlotIndex,
                    descriptor.PcQuality, descriptor.RuntimeSeconds, descriptor.ThreadId,
                    descriptor.ReplyTargetMessageId, descriptor.Priority, string.Empty, string.Empty,
                    candidate.UniquenessKey, candidate.Topic, candidate.Intent, candidate.Claims,
                    candidate.IsAmbient, CopyArguments(descriptor.Arguments));
            PublishDescriptor(descriptor, entry, candidate);
        }

        private void PublishDescriptor(
            CafeLogMessageDescriptor descriptor,
            CafeLogMessageMemoryEntry memoryEntry,
            CafeLogConversationCandidate candidate)
        {
            // Memory records the message before the thread bookkeeping and before observers are
            // notified.
            memory.RecordMessage(memoryEntry);
            // A published research note whose first argument is the receipt for the pending hall
            // research lets the hall line post on the next TryPostPendingHallLine check.
            if (pendingHallDefinitionId != null && descriptor.DefinitionId == ResearchNoteDefinitionId &&
                descriptor.Arguments.Count > 0 &&
                IsReceiptOfPendingHallResearch(descriptor.Arguments[0].StringValue))
                pendingHallReceiptPublished = true;
            // Only candidates with a positive thread id open or extend a memory thread.
            if (candidate != null && candidate.ThreadId > 0L)
            {
                memory.OpenThread(
                    candidate.ThreadId,
                    descriptor.SpeakerId,
                    descriptor.Channel,
                    candidate.Topic,
                    candidate.IsUrgentSystem,
                    candidate.IsRare,
                    candidate.IsConclusion,
                    descriptor.RuntimeSeconds);
                memory.RecordThreadMessage(candidate.ThreadId, descriptor.MessageId, descriptor.RuntimeSeconds);
            }
            // The targeted customer's session remembers that it has posted and which message and
            // thread were last, if that session still exists.
            if (candidate != null && candidate.TargetCustomerId > 0)
            {
                SessionState session = FindSession(candidate.TargetCustomerId);
                if (session != null)
                {
                    session.HasPosted = true;
                    session.LastMessageId = descriptor.MessageId;
                    session.LastThreadId = candidate.ThreadId;
                }
            }
            // When the ring is full, (head + count) % length equals the head, so the newest
            // descriptor replaces the oldest and the head advances; e.g. a 64-slot ring at head 5
            // writes slot 5 and moves the head to 6.
            selectedMessages[(selectedHead + selectedCount) % selectedMessages.Length] = descriptor;
            if (selectedCount == selectedMessages.Length)
            {
                selectedMessages[selectedHead] = descriptor;
                selectedHead = (selectedHead + 1) % selectedMessages.Length;
            }
            else
            {
                selectedCount++;
            }
            // Observers are notified only after the descriptor is already queued, so a handler
            // that calls TryDequeueMessage can see it.
            NotifyDescriptorSelected(descriptor);
        }

        private void NotifyDescriptorSelected(CafeLogMessageDescriptor descriptor)
        {
            // Each handler is called separately and its exceptions are swallowed, so one failing
            // subscriber neither stops the others nor escapes into the game loop.
            Action<CafeLogMessageDescriptor> observers = MessageDescriptorSelected;
            if (observers == null) return;
            Delegate[] handlers = observers.GetInvocationList();
            for (int i = 0; i < handlers.Length; i++)
            {
                try { ((Action<CafeLogMessageDescriptor>)handlers[i]).Invoke(descriptor); }
                catch (Exception) { /* błąd obserwatora nie może wpływać na grę */ }
            }
        }

        private CafeLogContextSnapshot BuildContextSnapshot()
        {
            GameRuntimeState state = context.State;
            // Missing customer, PC, network or storm subsystems count as zero or false rather than
            // failing the snapshot.
            int activeCustomers = context.Customers != null && context.Customers.State != null
                ? context.Customers.State.ActiveSessions.Count
                : 0;
            int activePcs = 0;
            int idlePcs = 0;
            if (context.Pcs != null && context.Pcs.Slots != null)
            {
                for (int i = 0; i < context.Pcs.Slots.Count; i++)
                {
                    PcSlotRuntime slot = context.Pcs.Slots[i];
                    // An idle PC is an active slot with no customer session in it; e.g. 6 active
                    // slots with 4 occupied gives activePcs 6 and idlePcs 2.
                    if (slot == null || !slot.IsActive) continue;
                    activePcs++;
                    CustomerSessionRuntime session;
                    if (context.Customers == null || context.Customers.State == null ||
                        !context.Customers.State.TryGetSessionInSlot(slot.SlotIndex, out session)) idlePcs++;
                }
            }
            int pingMs = context.Network != null ? context.Network.GetMedianPingMs() : 0;
            int lineQuality = context.Network != null ? context.Network.GetLineQualityPercent() : 0;
            bool stormActive = context.PacketStorm != null && context.PacketStorm.State != null && context.PacketStorm.State.IsActive;
            CafeLogLoreFact knownLore = loreProvider != null ? loreProvider.GetKnownLore() : CafeLogLoreFact.None;
            return new CafeLogContextSnapshot(
                state.CurrentTime, state.CafeStatus, activeCustomers, activePcs, idlePcs,
                pingMs, lineQuality, stormActive, knownLore);
        }

        /// <summary>
        /// Collect one explicit summary sample per active session without exposing runtime internals.
        /// </summary>
        private void SampleActiveExperiences(float deltaTime)
        {
            // Sampling needs a positive delta and at least one session; the accumulator keeps
            // whatever was added until a full second is reached.
            if (deltaTime <= 0f || sessionCount <= 0) return;

            experienceSampleAccumulatorSeconds += deltaTime;
            if (experienceSampleAccumulatorSeconds < 1f) return;

            // The whole accumulated time becomes the sample delta, so a 1.024 s batch is passed as
            // one sample rather than split.
            float sampleDelta = experienceSampleAccumulatorSeconds;
            experienceSampleAccumulatorSeconds = 0f;

            int activePcCount = currentContext.ActivePcCount;
            bool stormActive = currentContext.PacketStormActive;
            // Session timers count as frozen only while a storm is active and the storm state
            // requests the freeze.
            bool timersFrozen = stormActive &&
                context.PacketStorm != null && context.PacketStorm.State != null &&
                context.PacketStorm.State.FreezeCustomerSessionTimers;

            for (int i = 0; i < sessionCount; i++)
            {
                SessionState session = sessions[i];
                if (session == null || !session.IsSeated) continue;

                PcSlotRuntime slot;
                // Sessions whose slot or PC cannot be resolved are skipped for this sample without
                // being removed.
                if (context.Pcs == null || !context.Pcs.TryGetSlot(session.SlotIndex, out slot) || slot == null || slot.Pc == null) continue;
                // The per-session list is reused each sample to avoid allocating; only gameplay
                // component types are sampled and negative quality scores are clamped to zero.
                session.ComponentSamples.Clear();
                IReadOnlyList<PcComponentDefinition> components = slot.Pc.Components;
                for (int componentIndex = 0; components != null && componentIndex < components.Count; componentIndex++)
                {
                    PcComponentDefinition component = components[componentIndex];
                    if (component == null || !PcComponentRules.IsGameplayComponentType(component.ComponentType)) continue;
                    session.ComponentSamples.Add(new CafeLogComponentQuality(
                        component.ComponentType, Math.Max(0f, (float)component.QualityScore)));
                }

                session.Timeline.AddSample(
                    runtimeSeconds,
                    sampleDelta,
                    Math.Max(0f, (float)slot.Pc.WeightedScore),
                    currentContext.PingMs,
                    currentContext.LineQuality,
                    currentContext.ActiveCustomerCount,
                    activePcCount,
                    stormActive,
                    timersFrozen,
                    session.ComponentSamples);

                // Flags are read before the refresh so only a false-to-true change emits a
                // recovered or degraded record, once per session each.
                bool wasRecovered = session.WasRecovered;
                bool wasDegraded = session.WasDegraded;
                session.RefreshExperienceSummary(false);
                if (!wasRecovered && session.WasRecovered)
                {
                    EnqueueRecord(
                        CafeLogEventType.SessionRecovered,
                        CafeLogObservability.CustomerPerceived,
                        session.CustomerId,
                        session.SlotIndex,
                        session.DominantComponentType,
                        0f,
                        session.PcQuality,
                        session.ExperienceIntensity,
                        session.ObservedSeconds,
                        "experience_recovered");
                }
                if (!wasDegraded && session.WasDegraded)
                {
                    EnqueueRecord(
                        CafeLogEventType.SessionDegraded,
                        CafeLogObservability.CustomerPerceived,
                        session.CustomerId,
                        session.SlotIndex,
                        session.DominantComponentType,
                        0f,
                        session.PcQuality,
                        session.ExperienceIntensity,
                        session.ObservedSeconds,
                        "experience_degraded");
                }
                // Remaining time is copied from the matching runtime session; if none matches the
                // previous value stays.
                UpdateRemainingSeconds(session);
            }
        }

        private void UpdateContextTransitions()
        {
            // Occupancy bands: ratio at least 0.8 is busy (2), at most 0.25 is quiet (0), anything
            // between is 1.
            int newOccupancyBand = currentContext.OccupancyRatio >= 0.8f
                ? 2 : currentContext.OccupancyRatio <= 0.25f ? 0 : 1;
            if (occupancyBand < 0) occupancyBand = newOccupancyBand;
            else if (newOccupancyBand != occupancyBand)
            {
                // Entering the middle band neither emits nor updates the stored band, so busy,
                // then middle, then busy again emits nothing, while busy, middle, quiet emits one
                // quiet record with before value 2.
                if (newOccupancyBand == 0 || newOccupancyBand == 2)
                {
                    EnqueueRecord(
                        newOccupancyBand == 2 ? CafeLogEventType.OccupancyBecameBusy : CafeLogEventType.OccupancyBecameQuiet,
                        CafeLogObservability.SharedCafeEvent,
                        -1, -1, PcComponentType.Processor, occupancyBand, newOccupancyBand, 0.45f, 0f,
                        "occupancy_transition");
                    occupancyBand = newOccupancyBand;
                }
            }

            // Network bands: ping of 151 ms or more, or line quality of 59% or less, is bad (0);
            // ping of 90 ms or less with quality of at least 70% is good (2); e.g. 120 ms at 80%
            // is the middle band 1.
            int newNetworkBand = currentContext.PingMs >= 151 ||
                currentContext.LineQuality <= 59 ? 0
                : currentContext.PingMs <= 90 && currentContext.LineQuality >= 70
                    ? 2 : 1;
            if (networkBand < 0) networkBand = newNetworkBand;
            else if (newNetworkBand != networkBand)
            {
                // As with occupancy, only entering the bad or good band emits and updates, with a
                // higher severity for degradation (0.75) than recovery (0.55).
                if (newNetworkBand == 0 || newNetworkBand == 2)
                {
                    EnqueueRecord(
                        newNetworkBand == 0 ? CafeLogEventType.NetworkDegraded : CafeLogEventType.NetworkRecovered,
                        CafeLogObservability.CustomerPerceived,
                        -1, -1, PcComponentType.Processor, networkBand, newNetworkBand,
                        newNetworkBand == 0 ? 0.75f : 0.55f, 0f, "network_transition");
                    networkBand = newNetworkBand;
                }
            }
        }

        private void UpdateRemainingSeconds(SessionState session)
        {
            // Called only from sampling, after the customer subsystem has already been used to
            // build the context.
            IReadOnlyList<CustomerSessionRuntime> active = context.Customers.State.ActiveSessions;
            for (int i = 0; i < active.Count; i++)
            {
                CustomerSessionRuntime runtime = active[i];
                if (runtime == null || runtime.CustomerId != session.CustomerId) continue;
                session.RemainingSeconds = runtime.RemainingSeconds;
                return;
            }
        }

        private IDisposable[] SubscribeToRuntimeEvents(RuntimeEventDispatcher events)
        {
            // Every handler below only converts its runtime event into a pending record; all
            // planning waits for Tick.
            var registrations = new List<IDisposable>(32);
            registrations.Add(events.Subscribe<GameStarted>(OnGameStarted));
            registrations.Add(events.Subscribe<CafeStatusChanged>(OnCafeStatusChanged));
            registrations.Add(events.Subscribe<GameTimeAdvanced>(OnGameTimeAdvanced));
            registrations.Add(events.Subscribe<CustomerSeated>(OnCustomerSeated));
            registrations.Add(events.Subscribe<CustomerDeparting>(OnCustomerDeparting));
            registrations.Add(events.Subscribe<CustomerLeft>(OnCustomerLeft));
            registrations.Add(events.Subscribe<CustomerDeparted>(OnCustomerDeparted));
            registrations.Add(events.Subscribe<CustomerBlockedNoPc>(OnCustomerBlockedNoPc));
            registrations.Add(events.Subscribe<CustomerIncomeEarned>(OnCustomerIncomeEarned));
            registrations.Add(events.Subscribe<CustomerTipEarned>(OnCustomerTipEarned));
            registrations.Add(events.Subscribe<PcPurchased>(OnPcPurchased));
            registrations.Add(events.Subscribe<PcBecameComplete>(OnPcBecameComplete));
            registrations.Add(events.Subscribe<PcComponentInstalled>(OnPcComponentInstalled));
            registrations.Add(events.Subscribe<PcComponentReplaced>(OnPcComponentReplaced));
            registrations.Add(events.Subscribe<PcRevenueChanged>(OnPcRevenueChanged));
            registrations.Add(events.Subscribe<CurrentNetworkChanged>(OnCurrentNetworkChanged));
            registrations.Add(events.Subscribe<PacketStormStarted>(OnPacketStormStarted));
            registrations.Add(events.Subscribe<PacketStormVisualChanged>(OnPacketStormVisualChanged));
            registrations.Add(events.Subscribe<PacketStormEnded>(OnPacketStormEnded));
            registrations.Add(events.Subscribe<ResearchSignalFound>(OnResearchSignalFound));
            registrations.Add(events.Subscribe<ResearchDiscovered>(OnResearchDiscovered));
            registrations.Add(events.Subscribe<ResearchCompleted>(OnResearchCompleted));
            registrations.Add(events.Subscribe<ResearcherHired>(OnResearcherHired));
            registrations.Add(events.Subscribe<HardwareUnlockChanged>(OnHardwareUnlockChanged));
            registrations.Add(events.Subscribe<RuntimeWarning>(OnRuntimeWarning));
            registrations.Add(events.Subscribe<LicencePurchased>(OnLicencePurchased));
            return registrations.ToArray();
        }

        private void OnGameStarted(GameStarted value)
        {
            EnqueueRecord(
                CafeLogEventType.GameStarted,
                CafeLogObservability.SharedCafeEvent,
                -1,
                -1,
                PcComponentType.Processor,
                0f,
                value.PhysicalPcSlotCount,
                0f,
                0f,
                "game");
        }

        private void OnCafeStatusChanged(CafeStatusChanged value)
        {
            EnqueueRecord(
                value.NewStatus == CafeStatus.Open ? CafeLogEventType.CafeOpened : CafeLogEventType.CafeClosed,
                CafeLogObservability.SharedCafeEvent,
                -1,
                -1,
                PcComponentType.Processor,
                (int)value.PreviousStatus,
                (int)value.NewStatus,
                0f,
                0f,
                value.NewStatus == CafeStatus.Open ? "cafe_opened" : "cafe_closed");
        }

        private void OnGameTimeAdvanced(GameTimeAdvanced value)
        {
            // Only a change of daypart emits a record; the advanced game minutes, clamped at zero,
            // travel in the duration field.
            int oldDaypart = GetDaypart(value.PreviousTime.Hour);
            int newDaypart = GetDaypart(value.NewTime.Hour);
            if (oldDaypart == newDaypart) return;
            EnqueueRecord(
                CafeLogEventType.DaypartChanged,
                CafeLogObservability.SharedCafeEvent,
                -1,
                -1,
                PcComponentType.Processor,
                oldDaypart,
                newDaypart,
                0f,
                Math.Max(0, value.AdvancedGameMinutes),
                "game_time");
        }

        /// <summary>
        /// Dayparts by hour: 0 to 5 is 0, 6 to 11 is 1, 12 to 17 is 2, 18 to 21 is 3, 22 and later
        /// is 4.
        /// </summary>
        private static int GetDaypart(int hour)
        {
            if (hour < 6) return 0;
            if (hour < 12) return 1;
            if (hour < 18) return 2;
            if (hour < 22) return 3;
            return 4;
        }

        private void OnCustomerSeated(CustomerSeated value)
        {
            // The seating duration goes in the duration slot, which EnqueueRecord copies into
            // ValueA for CreateSeatedSession.
            EnqueueRecord(
                CafeLogEventType.CustomerSeated,
                CafeLogObservability.CustomerPerceived,
                value.CustomerId,
                value.SlotIndex,
                PcComponentType.Processor,
                0f,
                0f,
                0f,
                value.DurationSeconds,
                string.Empty);
        }

        private void OnCustomerDeparting(CustomerDeparting value)
        {
            EnqueueRecord(
                CafeLogEventType.CustomerDeparting,
                CafeLogObservability.CustomerPerceived,
                value.CustomerId,
                value.SlotIndex,
                PcComponentType.Processor,
                0f,
                0f,
                0f,
                value.DepartureSeconds,
                string.Empty);
        }

        private void OnCustomerLeft(CustomerLeft value)
        {
            // Left and departed customers share the CustomerSessionCompleted type; the "left" and
            // "departed" source ids are what ApplySessionEvent uses to decide whether to remove
            // the session.
            EnqueueRecord(
                CafeLogEventType.CustomerSessionCompleted,
                CafeLogObservability.CustomerPerceived,
                value.CustomerId,
                value.SlotIndex,
                PcComponentType.Processor,
                0f,
                1f,
                0f,
                0f,
                "left");
        }

        private void OnCustomerDeparted(CustomerDeparted value)
        {
            EnqueueRecord(
                CafeLogEventType.CustomerSessionCompleted,
                CafeLogObservability.SharedCafeEvent,
                value.CustomerId,
                value.SlotIndex,
                PcComponentType.Processor,
                1f,
                1f,
                0f,
                0f,
                "departed");
        }

        private void OnCustomerBlockedNoPc(CustomerBlockedNoPc value)
        {
            EnqueueRecord(
                CafeLogEventType.CustomerBlockedNoPc,
                CafeLogObservability.SystemOnly,
                -1,
                -1,
                PcComponentType.Processor,
                0f,
                value.BlockedCustomerAttempts,
                0.2f,
                0f,
                "customer_blocked");
        }

        private void OnCustomerIncomeEarned(CustomerIncomeEarned value)
        {
            EnqueueRecord(
                CafeLogEventType.CustomerIncomeEarned,
                CafeLogObservability.CustomerVisibleMetric,
                value.CustomerId,
                value.SlotIndex,
                PcComponentType.Processor,
                0f,
                1f,
                0f,
                0f,
                string.Empty,
                value.Amount);
        }

        private void OnCustomerTipEarned(CustomerTipEarned value)
        {
            EnqueueRecord(
                CafeLogEventType.CustomerTipEarned,
                CafeLogObservability.CustomerPerceived,
                value.CustomerId,
                value.SlotIndex,
                PcComponentType.Processor,
                0f,
                1f,
                0f,
                0f,
                string.Empty,
                value.Amount);
        }

        private void OnPcPurchased(PcPurchased value)
        {
            // The PC id becomes the source id, which ApplyEventMemory uses as the observed PC, and
            // the purchase price travels as the amount.
            EnqueueRecord(
                CafeLogEventType.PcPurchased,
                CafeLogObservability.SharedCafeEvent,
                -1,
                value.SlotIndex,
                PcComponentType.Processor,
                0f,
                1f,
                0f,
                0f,
                value.PcId,
                value.Price);
        }

        private void OnPcBecameComplete(PcBecameComplete value)
        {
            EnqueueRecord(
                CafeLogEventType.PcCompleted,
                CafeLogObservability.SharedCafeEvent,
                -1,
                value.SlotIndex,
                PcComponentType.Processor,
                0f,
                ToSafeFloat(value.WeightedScore),
                0.6f,
                0f,
                value.PcId);
        }

        private void OnPcComponentInstalled(PcComponentInstalled value)
        {
            EnqueueRecord(
                CafeLogEventType.PcComponentUpgraded,
                CafeLogObservability.SharedCafeEvent,
                -1,
                value.SlotIndex,
                value.ComponentType,
                0f,
                1f,
                0.45f,
                0f,
                value.PcId,
                value.FinalCost);
        }

        private void OnPcComponentReplaced(PcComponentReplaced value)
        {
            // A replacement carries the old and new component ids as the primary and secondary
            // ids, and has higher severity than a fresh install.
            EnqueueRecord(
                CafeLogEventType.PcComponentUpgraded,
                CafeLogObservability.SharedCafeEvent,
                -1,
                value.SlotIndex,
                value.ComponentType,
                0f,
                1f,
                0.55f,
                0f,
                value.PcId,
                value.FinalCost,
                value.OldComponentId,
                value.NewComponentId);
        }

        private void OnPcRevenueChanged(PcRevenueChanged value)
        {
            // Weighted scores pass through ToSafeFloat so NaN or out-of-range doubles cannot reach
            // the float fields.
            EnqueueRecord(
                CafeLogEventType.PcRevenueChanged,
                CafeLogObservability.CustomerVisibleMetric,
                -1,
                value.SlotIndex,
                PcComponentType.Processor,
                ToSafeFloat(value.PreviousWeightedScore),
                ToSafeFloat(value.NewWeightedScore),
                value.NewWeightedScore > value.PreviousWeightedScore ? 0.65f : 0.5f,
                0f,
                value.PcId);
        }

        private void OnCurrentNetworkChanged(CurrentNetworkChanged value)
        {
            EnqueueRecord(
                CafeLogEventType.NetworkChanged,
                CafeLogObservability.SharedCafeEvent,
                -1,
                -1,
                PcComponentType.Processor,
                value.PreviousNetwork != null ? value.PreviousNetwork.LineQualityPercent : 0f,
                value.CurrentNetwork != null ? value.CurrentNetwork.LineQualityPercent : value.LineQualityPercent,
                0.45f,
                0f,
                value.CurrentNetwork != null ? value.CurrentNetwork.Id : string.Empty);
        }

        private void OnPacketStormStarted(PacketStormStarted value)
        {
            EnqueueRecord(
                CafeLogEventType.PacketStormStarted,
                CafeLogObservability.SharedCafeEvent,
                -1,
                -1,
                PcComponentType.Processor,
                0f,
                1f,
                0.95f,
                value.DurationSeconds,
                "packet_storm");
            // A storm counts as a lag surcharge when it raises customer income by more than 1% or
            // freezes customer timers.
            activeStormIsLagSurcharge = value.CustomerIncomeMultiplier > 1.01 ||
                value.FreezeCustomerTimers;
            activeStormIsEcho = activeStormIsLagSurcharge && context.PacketStorm != null &&
                context.PacketStorm.State.IsLineRetrain;
            // Ordinary storms and echo storms (surcharge storms during a line retrain) stop here;
            // echo storms later add their totals to the latest report instead of opening a new
            // one.
            if (!activeStormIsLagSurcharge || activeStormIsEcho) return;
            EnqueueRecord(
                CafeLogEventType.LagSurchargeStarted,
                CafeLogObservability.SharedCafeEvent,
                -1, -1, PcComponentType.Processor, 0f, 1f, 0.95f, value.DurationSeconds,
                "lag_surcharge");
            // The oldest report is dropped before counting, so the same-day count reflects the
            // reports that remain.
            if (lagSurchargeReports.Count >= MaxLagSurchargeReports)
                lagSurchargeReports.RemoveAt(0);
            int dayKey = GetCafeDayKey();
            // Starts at 1 for the outage being opened, plus each kept report with the same day
            // key; two earlier reports today make this the third.
            int outagesToday = 1;
            for (int i = 0; i < lagSurchargeReports.Count; i++)
            {
                if (lagSurchargeReports[i].DayKey == dayKey) outagesToday++;
            }
            // Reports open incomplete with zero amounts; a storm that only freezes timers is
            // marked as a time credit.
            lagSurchargeReports.Add(new CafeLogLagSurchargeReport(
                runtimeSeconds, false, BigDouble.Zero, BigDouble.Zero, dayKey, outagesToday,
                isTimeCredit: !(value.CustomerIncomeMultiplier > 1.01), sessionsCredited: 0, secondsAdded: 0f,
                doubleCredit: false));
            ++LagSurchargeReportVersion;
        }

        private int GetCafeDayKey()
        {
            RuntimeGameTime t = context.State != null ? context.State.CurrentTime : default(RuntimeGameTime);
            // Packs year, month and day into one integer in decimal positions, so reports started
            // on the same in-game day share a key.
            return t.Year * 10000 + t.Month * 100 + t.Day;
        }

        private void OnPacketStormVisualChanged(PacketStormVisualChanged value)
        {
            // Leaving gameplay-active resets initialization, so the next active storm starts its
            // visual tracking afresh.
            if (!value.IsGameplayActive)
            {
                packetStormVisualInitialized = false;
                return;
            }
            if (!packetStormVisualInitialized)
            {
                packetStormVisualInitialized = true;
                lastPacketStormVisualBad = value.IsBadPing;
                lastPacketStormVisualTransitionSeconds = runtimeSeconds;
                // Stan startowy podczas burzy nie jest nowym zdarzeniem.
                if (!value.IsBadPing) return;
            }
            else
            {
                // An unchanged state is ignored, and a flip within 3 s of the last accepted one is
                // dropped without updating the stored state; e.g. bad at 100 s, good at 101.5 s is
                // ignored, good at 104 s emits a recovery.
                if (value.IsBadPing == lastPacketStormVisualBad) return;
                // Histereza dla przełączników < 3 s, żeby dziennik nie spamował.
                if (runtimeSeconds - lastPacketStormVisualTransitionSeconds < 3.0) return;
            }
            lastPacketStormVisualBad = value.IsBadPing;
            lastPacketStormVisualTransitionSeconds = runtimeSeconds;
            EnqueueRecord(
                value.IsBadPing ? CafeLogEventType.PacketStormPeak : CafeLogEventType.PacketStormRecovered,
                CafeLogObservability.CustomerPerceived,
                -1, -1, PcComponentType.Processor, 0f, ToSafeFloat(value.CurrentPingMs),
                value.IsBadPing ? 0.7f : 0.25f, 0f, "packet_storm_visual");
        }

        private void OnPacketStormEnded(PacketStormEnded value)
        {
            // The end of every storm is recorded before the surcharge bookkeeping, with the lag
            // invoice total as the amount.
            EnqueueRecord(
                CafeLogEventType.PacketStormRecovered,
                CafeLogObservability.SharedCafeEvent,
                -1,
                -1,
                PcComponentType.Processor,
                1f,
                0f,
                0.7f,
                value.DurationSeconds,
                "packet_storm_ended",
                value.LagInvoiceTotal);
            bool endedLagSurchargeStorm = activeStormIsLagSurcharge;
            bool endedEcho = activeStormIsEcho;
            // The classification is cleared before any early return so it never leaks into the
            // next storm.
            activeStormIsLagSurcharge = false;
            activeStormIsEcho = false;
            int latestIndex = lagSurchargeReports.Count - 1;
            if (!endedLagSurchargeStorm || latestIndex < 0) return;
            CafeLogLagSurchargeReport report = lagSurchargeReports[latestIndex];
            if (endedEcho)
            {
                // An echo storm only adds to a report that its parent storm already completed:
                // payouts, income, credited sessions and added seconds accumulate, and double
                // credit stays set once set.
                if (!report.IsComplete) return;
                lagSurchargeReports[latestIndex] = new CafeLogLagSurchargeReport(
                    report.StartRuntimeSeconds, true,
                    report.PayoutAmount + value.LagInvoiceTotal, report.TotalAmount + value.EventIncomeTotal,
                    report.DayKey, report.OutagesToday, report.IsTimeCredit,
                    report.SessionsCredited + value.AffectedCustomerCount,
                    report.SecondsAdded + value.AddSessionSecondsOnEndMultiplier * value.DurationSeconds,
                    report.DoubleCredit || value.DoubleCredit);
                ++LagSurchargeReportVersion;
                return;
            }
            // A non-echo end completes the open report once; added seconds are multiplier times
            // duration, e.g. 0.5 times 40 s is 20 s.
            if (report.IsComplete) return; // shared PacketStormEnded could theoretically flush twice
            lagSurchargeReports[latestIndex] = new CafeLogLagSurchargeReport(
                report.StartRuntimeSeconds, true, value.LagInvoiceTotal, value.EventIncomeTotal,
                report.DayKey, report.OutagesToday, report.IsTimeCredit,
                value.AffectedCustomerCount, value.AddSessionSecondsOnEndMultiplier * value.DurationSeconds,
                value.DoubleCredit);
            ++LagSurchargeReportVersion;
        }

        private void OnResearchSignalFound(ResearchSignalFound value)
        {
            EnqueueRecord(CafeLogEventType.ResearchSignalFound, CafeLogObservability.SystemOnly, -1, -1, PcComponentType.Processor, 0f, 1f, 0.45f, 0f, value.ResearchId);
        }

        private void OnResearchDiscovered(ResearchDiscovered value)
        {
            EnqueueRecord(CafeLogEventType.ResearchDiscovered, CafeLogObservability.SystemOnly, -1, -1, PcComponentType.Processor, 0f, 1f, 0.55f, 0f, value.ResearchId);
        }

        private void OnResearchCompleted(ResearchCompleted value)
        {
            ResearchDefinition definition;
            CafeLogMessageDefinition message;
            // A hall line is queued only for research marked as writing the log, with a
            // customer-channel message for that research, while at least one customer is seated.
            if (disposed || context.Research == null ||
                !context.Research.TryGetResearchDefinition(value.ResearchId, out definition) ||
                !definition.WritesCafeLog ||
                !CafeLogMessageCatalog.TryGetBySourceId(CafeLogChannel.Customer,
                    CafeLogEventType.ResearchCompleted, value.ResearchId, out message) ||
                CountSeatedSessions() == 0) return;
            // An earlier pending line is posted immediately so a new research completion never
            // silently replaces it.
            if (pendingHallDefinitionId != null) PostPendingHallLine();
            pendingHallDefinitionId = message.Id;
            pendingHallResearchId = value.ResearchId;
            // The pick seed combines the research id with the current sequence, making the chosen
            // customer repeatable for the same inputs.
            pendingHallPickSeed = value.ResearchId + ':' + sequence;
            pendingHallTicked = false;
            pendingHallReceiptQueued = false;
            pendingHallReceiptPublished = false;
            pendingHallReceiptQueuedSeconds = 0.0;
        }

        private void TryPostPendingHallLine()
        {
            if (pendingHallDefinitionId == null) return;
            // Posting happens once the receipt is published; or on the first check if no receipt
            // record has been seen by then; or 10 s after the receipt record was dequeued.
            bool firstTick = !pendingHallTicked;
            pendingHallTicked = true;
            if (pendingHallReceiptPublished ||
                (!pendingHallReceiptQueued && firstTick) ||
                (pendingHallReceiptQueued &&
                 runtimeSeconds - pendingHallReceiptQueuedSeconds >= PendingHallReceiptWaitSeconds))
                PostPendingHallLine();
        }

        private bool IsReceiptOfPendingHallResearch(string payload)
        {
            // A receipt is any payload that begins with the fixed "rr1|" prefix, the pending
            // research id and a "|" separator, compared ordinally.
            return !string.IsNullOrEmpty(payload) &&
                   !string.IsNullOrEmpty(pendingHallResearchId) &&
                   payload.StartsWith("rr1|" + pendingHallResearchId + '|',
                       StringComparison.Ordinal);
        }

        private void ClearPendingHallLine()
        {
            pendingHallDefinitionId = null;
            pendingHallResearchId = null;
            pendingHallPickSeed = null;
            pendingHallTicked = false;
            pendingHallReceiptQueued = false;
            pendingHallReceiptPublished = false;
            pendingHallReceiptQueuedSeconds = 0.0;
        }

        private int CountSeatedSessions()
        {
            int count = 0;
            for (int i = 0; i < sessionCount; i++) if (sessions[i] != null && sessions[i].IsSeated) ++count;
            return count;
        }

        private void PostPendingHallLine()
        {
            // State is cleared before posting, so the publish path's receipt check sees no pending
            // line and a failed post is not retried.
            string definitionId = pendingHallDefinitionId;
            string seed = pendingHallPickSeed;
            ClearPendingHallLine();
            int seated = CountSeatedSessions();
            // If nobody is seated any more the line is dropped.
            if (seated == 0) return;
            // The stable hash modulo the seated count picks the n-th seated session in table
            // order; e.g. 3 seated and a remainder of 1 picks the second seated session.
            int pick = (int)((uint)CafeLogDeterministicRandom.StableHash(seed) % (uint)seated);
            for (int i = 0; i < sessionCount; i++) if (sessions[i] != null && sessions[i].IsSeated)
            {
                if (pick-- == 0) { PostCustomerLine(sessions[i].SlotIndex, definitionId); return; }
            }
        }

        private void OnResearcherHired(ResearcherHired value)
        {
            EnqueueRecord(
                CafeLogEventType.ResearcherHired,
                CafeLogObservability.SystemOnly,
                -1,
                -1,
                PcComponentType.Processor,
                0f,
                value.ResearcherCount,
                0.35f,
                0f,
                "researcher_hired",
                value.Cost);
        }

        private void OnHardwareUnlockChanged(HardwareUnlockChanged value)
        {
            EnqueueRecord(CafeLogEventType.HardwareUnlocked, CafeLogObservability.SystemOnly, -1, -1, PcComponentType.Processor, 0f, 1f, 0.75f, 0f, value.SourceId);
        }

        private void OnRuntimeWarning(RuntimeWarning value)
        {
            // Only warnings the system message policy deems actionable are logged; the reason name
            // becomes the source id and the warning text the primary id.
            if (!CafeLogSystemMessagePolicy.IsActionableRuntimeWarning(value.Reason)) return;
            EnqueueRecord(CafeLogEventType.RuntimeWarning, CafeLogObservability.SystemOnly, -1, -1, PcComponentType.Processor, 0f, 1f, 1f, 0f, value.Reason.ToString(), default(BigDouble), value.Message, string.Empty);
        }

        private void OnLicencePurchased(LicencePurchased value)
        {
            // Licences without a title key are ignored; the edition travels as the after value.
            if (string.IsNullOrEmpty(value.TitleKey))
                return;
            EnqueueRecord(CafeLogEventType.LicencePurchased, CafeLogObservability.SystemOnly, -1, -1, PcComponentType.Processor, 0f, value.Edition, 0.5f, 0f, value.TitleKey);
        }

        private void EnqueueRecord(
            CafeLogEventType type,
            CafeLogObservability observability,
            int customerId,
            int slotIndex,
            PcComponentType componentType,
            float beforeValue,
            float afterValue,
            float severity,
            float durationSeconds,
            string sourceId,
            BigDouble amount = default(BigDouble),
            string primaryId = null,
            string secondaryId = null)
        {
            // Records are stamped with the next sequence number and the current director runtime,
            // not the game clock.
            CafeLogEventRecord record = new CafeLogEventRecord(
                NextSequence(),
                runtimeSeconds,
                type,
                observability,
                customerId,
                slotIndex,
                componentType,
                beforeValue,
                afterValue,
                severity,
                durationSeconds,
                sourceId);
            PendingDirectorEvent pending = new PendingDirectorEvent
            {
                Record = record,
                PrimaryId = primaryId ?? string.Empty,
                SecondaryId = secondaryId ?? string.Empty,
                Amount = amount,
                ValueA = type == CafeLogEventType.CustomerSeated ? durationSeconds : beforeValue,
                ValueB = afterValue,
                ComponentType = componentType
            };
            EnqueuePending(pending);
        }

        private long NextSequence()
        {
            sequence += 1;
            // If the counter ever wraps to zero or below, numbering restarts at 1 so sequences
            // stay positive.
            if (sequence <= 0) sequence = 1;
            return sequence;
        }

        private void EnqueuePending(PendingDirectorEvent pending)
        {
            if (disposed) return;
            // On a full ring, a critical event evicts the oldest entry; e.g. a full 256-slot ring
            // at head 10 moves the head to 11, then writes the new event to slot (11 + 255) % 256
            // = 10.
            if (pendingCount == pendingEvents.Length)
            {
                // Critical events evict the oldest pending event; other events are dropped when full.
                if (!IsCriticalEvent(pending.Record.Type)) return;
                pendingHead = (pendingHead + 1) % pendingEvents.Length;
                pendingCount--;
            }
            int tail = (pendingHead + pendingCount) % pendingEvents.Length;
            pendingEvents[tail] = pending;
            pendingCount++;
            lastQueuedRecord = pending.Record;
        }

        private PendingDirectorEvent DequeuePending()
        {
            PendingDirectorEvent value = pendingEvents[pendingHead];
            // The slot is reset so the ring holds no references to processed records.
            pendingEvents[pendingHead] = default(PendingDirectorEvent);
            pendingHead = (pendingHead + 1) % pendingEvents.Length;
            pendingCount--;
            return value;
        }

        private void ClearPendingEvents()
        {
            for (int i = 0; i < pendingEvents.Length; i++) pendingEvents[i] = default(PendingDirectorEvent);
            pendingHead = 0;
            pendingCount = 0;
        }

        private SessionState FindSession(int customerId)
        {
            int index = FindSessionIndex(customerId);
            return index < 0 ? null : sessions[index];
        }

        private bool HasSession(int customerId)
        {
            return FindSessionIndex(customerId) >= 0;
        }

        private int FindSessionIndex(int customerId)
        {
            // Customer ids of zero or below are never stored, so the lookup fails fast for them.
            if (customerId <= 0) return -1;
            for (int i = 0; i < sessionCount; i++)
            {
                if (sessions[i] != null && sessions[i].CustomerId == customerId) return i;
            }
            return -1;
        }

        private void AddOrReplaceSession(CafeLogActiveSessionSnapshot snapshot)
        {
            // The stored state is always a fresh instance built from the snapshot, with a new
            // empty timeline.
            SessionState state = SessionState.FromSnapshot(snapshot);
            SeedPcQualityFromSlot(state);
            int index = FindSessionIndex(snapshot.CustomerId);
            // An existing session for the customer is replaced in place; a full table evicts index
            // 0 by swap-removal before appending.
            if (index >= 0) { sessions[index] = state; return; }
            if (sessionCount >= sessions.Length) RemoveSessionAt(0);
            sessions[sessionCount++] = state;
        }

        private void SeedPcQualityFromSlot(SessionState session)
        {
            PcSlotRuntime slot;
            // Only sessions without a quality yet are seeded, from the slot PC's weighted score
            // rounded and clamped at zero; e.g. a score of 57.6 gives 58.
            if (session == null || session.PcQuality > 0 || context.Pcs == null ||
                !context.Pcs.TryGetSlot(session.SlotIndex, out slot) || slot == null || slot.Pc == null)
            {
                return;
            }
            session.PcQuality = Math.Max(0, (int)Math.Round(slot.Pc.WeightedScore));
        }

        private void RemoveSessionForSlot(int slotIndex)
        {
            // Iterates backwards because RemoveSessionAt moves the last entry into the removed
            // slot, which a forward loop could skip.
            for (int i = sessionCount - 1; i >= 0; i--)
            {
                if (sessions[i] != null && sessions[i].SlotIndex == slotIndex) RemoveSessionAt(i);
            }
        }

        private void RemoveSessionAt(int index)
        {
            // Swap-removal: order is not preserved, e.g. [A, B, C] minus index 0 becomes [C, B];
            // out-of-range indexes, including -1 from a failed lookup, are ignored.
            if (index < 0 || index >= sessionCount) return;
            int last = sessionCount - 1;
            sessions[index] = sessions[last];
            sessions[last] = null;
            sessionCount--;
        }

        private void ClearSessions()
        {
            for (int i = 0; i < sessionCount; i++) sessions[i] = null;
            sessionCount = 0;
        }

        private static bool IsCustomerEvent(CafeLogEventType type)
        {
            // Replies are planned only for these customer-facing types (see ProcessPendingEvents).
            return type == CafeLogEventType.CustomerSeated ||
                   type == CafeLogEventType.CustomerDeparting ||
                   type == CafeLogEventType.CustomerSessionCompleted ||
                   type == CafeLogEventType.CustomerIncomeEarned ||
                   type == CafeLogEventType.CustomerTipEarned ||
                   type == CafeLogEventType.Ambient;
        }

        private static bool IsCriticalEvent(CafeLogEventType type)
        {
            // Only these types may evict an older pending event when the ring is full; all others
            // are dropped on a full ring.
            return type == CafeLogEventType.RuntimeWarning ||
                   type == CafeLogEventType.PacketStormStarted ||
                   type == CafeLogEventType.PacketStormRecovered ||
                   type == CafeLogEventType.ResearchCompleted ||
                   type == CafeLogEventType.PcCompleted ||
                   type == CafeLogEventType.NetworkRecovered ||
                   type == CafeLogEventType.LicencePurchased;
        }

        private static int ResolveSessionCapacity(InternetCafeGameContext gameContext)
        {
            return SanitizeCapacity(gameContext != null && gameContext.State != null
                ? gameContext.State.PhysicalPcSlotCount : DefaultSessionCapacity, DefaultSessionCapacity);
        }

        private static int SanitizeCapacity(int value, int fallback)
        {
            return value <= 0 ? fallback : value;
        }


        private static float ToSafeFloat(double value)
        {
            // NaN and infinities become 0 and finite doubles beyond float range clamp to the float
            // limits.
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0f;
            if (value > float.MaxValue) return float.MaxValue;
            if (value < float.MinValue) return float.MinValue;
            return (float)value;
        }

        private static CafeLogArgumentValue[] CopyArguments(IReadOnlyList<CafeLogArgumentValue> arguments)
        {
            // Null or empty input yields the shared empty array; otherwise a new array holds the
            // same elements.
            if (arguments == null || arguments.Count == 0) return Array.Empty<CafeLogArgumentValue>();
            var copy = new CafeLogArgumentValue[arguments.Count];
            for (int i = 0; i < arguments.Count; i++) copy[i] = arguments[i];
            return copy;
        }

        private void RequeueRecentMessagesForDisplay(int maximumCount)
        {
            // The count is capped by the number of remembered messages, and a negative maximum
            // becomes zero.
            int count = Math.Min(Math.Max(0, maximumCount), memory.RecentMessageCount);
            if (count <= 0) return;
            var recent = new CafeLogMessageMemoryEntry[memory.RecentMessageCount];
            int stored = memory.CopyRecentMessages(recent);
            // Takes the last count entries of the copied range and skips entries without a
            // definition id or that the system message policy rejects.
            for (int i = Math.Max(0, stored - count); i < stored; i++)
            {
                CafeLogMessageMemoryEntry entry = recent[i];
                if (entry == null || string.IsNullOrEmpty(entry.DefinitionId) || !CafeLogSystemMessagePolicy.AllowsMessage(entry.Channel, entry.DefinitionId)) continue;
                // Rebuilt descriptors keep their original ids and timestamps and pass true as the
                // last constructor argument, where freshly published descriptors pass false.
                var descriptor = new CafeLogMessageDescriptor(
                    entry.MessageId,
                    entry.DefinitionId,
                    entry.VariantId,
                    entry.SpeakerId,
                    entry.SpeakerName,
                    entry.ProfileId,
                    entry.Channel,
                    entry.SlotIndex,
                    entry.PcQuality,
                    entry.RuntimeSeconds,
                    entry.ThreadId,
                    entry.ReplyTargetMessageId,
                    entry.Priority,
                    CopyArguments(entry.Arguments),
                    true);
                // Uses the same overwrite-oldest rule as PublishDescriptor but notifies no
                // observers and records nothing in memory.
                selectedMessages[(selectedHead + selectedCount) % selectedMessages.Length] = descriptor;
                if (selectedCount == selectedMessages.Length) selectedHead = (selectedHead + 1) % selectedMessages.Length;
                else selectedCount++;
            }
        }

        /// <summary>
        /// Mutable per-customer state: identity from the speaker assignment, lifecycle flags set by
        /// ApplySessionEvent, posting state set by PublishDescriptor, and an experience summary
        /// derived from the timeline.
        /// </summary>
        private sealed class SessionState
        {
            public int CustomerId;
            public int SlotIndex;
            public string SpeakerId;
            public string ProfileId;
            public string DisplayName;
            public CafeLogActivity StableActivity;
            public CafeLogKnowledgeLevel Knowledge;
            public CafeLogLoreFact KnownLore;
            public CustomerCommentPhase Phase;
            public CafeLogSessionTimelineState TimelineState;
            public bool IsSeated;
            public bool WasSeatedAtTrigger;
            public bool HasPosted;
            public long LastMessageId;
            public long LastThreadId;
            public bool WasCompleted;
            public bool WasPartial;
            public bool WasRecovered;
            public bool WasDegraded;
            public float DurationSeconds;
            public float RemainingSeconds;
            public int PcQuality;
            public CafeLogEvidence ExperienceEvidence;
            public bool HasDominantComponent;
            public PcComponentType DominantComponentType;
            public float ExperienceValence;
            public float ExperienceIntensity;
            public float ObservedSeconds;
            public CafeLogExperienceTimeline Timeline;
            /// <summary>
            /// Reused by each sample; its capacity is sized to the required component count.
            /// </summary>
            public readonly List<CafeLogComponentQuality> ComponentSamples =
                new List<CafeLogComponentQuality>(PcComponentRules.RequiredComponentCount);

            public CafeLogActiveSessionSnapshot ToSnapshot()
            {
                return new CafeLogActiveSessionSnapshot(
                    CustomerId, SlotIndex, SpeakerId, ProfileId, DisplayName, StableActivity, Knowledge, KnownLore,
                    Phase, TimelineState, IsSeated, WasSeatedAtTrigger, HasPosted, LastMessageId, LastThreadId,
                    WasCompleted, WasPartial, WasRecovered, WasDegraded, DurationSeconds, RemainingSeconds, PcQuality,
                    ExperienceEvidence, HasDominantComponent, DominantComponentType,
                    ExperienceValence, ExperienceIntensity, ObservedSeconds);
            }
            public CafeLogActiveSessionCapture Capture()
            {
                // The snapshot capture carries no timeline, so the timeline state is attached
                // here; TryRestore writes it back into the rebuilt session.
                CafeLogActiveSessionCapture capture = ToSnapshot().Capture();
                capture.ExperienceTimeline = Timeline != null ? Timeline.CaptureState() : null;
                return capture;
            }

            public void RefreshExperienceSummary(bool completed)
            {
                // With no samples the previous summary values are kept unchanged.
                if (Timeline == null || Timeline.SampleCount <= 0) return;
                CafeLogExperienceTimelineSnapshot snapshot = Timeline.CreateSnapshot(completed);
                PcQuality = Math.Max(0, (int)Math.Round(snapshot.AverageOverallQuality));
                ExperienceEvidence = CafeLogExperienceEvidence.FromSnapshot(snapshot);
                ExperienceValence = snapshot.Valence;
                ExperienceIntensity = snapshot.Intensity;
                ObservedSeconds = snapshot.ObservedSeconds;
                WasRecovered = snapshot.RecoverySequence.Count > 0;
                WasDegraded = snapshot.DegradationSequence.Count > 0;

                // The weakest required component with a positive average becomes the dominant one
                // and counts as dominant when at most 45; e.g. averages 60, 40 and 0 make the 40
                // component dominant, since 0 is skipped.
                float weakestQuality = float.MaxValue;
                IReadOnlyList<PcComponentType> required = PcComponentRules.RequiredComponentTypes;
                for (int i = 0; i < required.Count; i++)
                {
                    float quality = snapshot.GetAverageComponentQuality(required[i]);
                    if (!(quality > 0f && quality < weakestQuality)) continue;
                    weakestQuality = quality;
                    DominantComponentType = required[i];
                }
                // If every average is zero, weakestQuality stays at MaxValue, the flag becomes
                // false and DominantComponentType keeps its previous value.
                HasDominantComponent = weakestQuality <= 45f;
            }


            public static SessionState FromSnapshot(CafeLogActiveSessionSnapshot snapshot)
            {
                return new SessionState
                {
                    CustomerId = snapshot.CustomerId,
                    SlotIndex = snapshot.SlotIndex,
                    SpeakerId = snapshot.SpeakerId,
                    ProfileId = snapshot.ProfileId,
                    DisplayName = snapshot.DisplayName,
                    StableActivity = snapshot.StableActivity,
                    Knowledge = snapshot.Knowledge,
                    KnownLore = snapshot.KnownLore,
                    Phase = snapshot.Phase,
                    TimelineState = snapshot.TimelineState,
                    IsSeated = snapshot.IsSeated,
                    WasSeatedAtTrigger = snapshot.WasSeatedAtTrigger,
                    HasPosted = snapshot.HasPosted,
                    LastMessageId = snapshot.LastMessageId,
                    LastThreadId = snapshot.LastThreadId,
                    WasCompleted = snapshot.WasCompleted,
                    WasPartial = snapshot.WasPartial,
                    WasRecovered = snapshot.WasRecovered,
                    WasDegraded = snapshot.WasDegraded,
                    DurationSeconds = snapshot.DurationSeconds,
                    RemainingSeconds = snapshot.RemainingSeconds,
                    PcQuality = snapshot.PcQuality,
                    ExperienceEvidence = snapshot.ExperienceEvidence,
                    HasDominantComponent = snapshot.HasDominantComponent,
                    DominantComponentType = snapshot.DominantComponentType,
                    ExperienceValence = snapshot.ExperienceValence,
                    ExperienceIntensity = snapshot.ExperienceIntensity,
                    ObservedSeconds = snapshot.ObservedSeconds,
                    Timeline = new CafeLogExperienceTimeline(
                        snapshot.CustomerId,
                        snapshot.SlotIndex,
                        snapshot.DurationSeconds,
                        snapshot.WasPartial)
                };
            }
        }

        /// <summary>
        /// Pending ring entry pairing an event record with extra values that CafeLogEventRecord
        /// does not carry, such as ids, amounts and the seating duration in ValueA.
        /// </summary>
        private struct PendingDirectorEvent
        {
            public CafeLogEventRecord Record;
            public string PrimaryId;
            public string SecondaryId;
            public int IntValue;
            public float ValueA;
            public float ValueB;
            public bool Flag;
            public PcComponentType ComponentType;
            public BigDouble Amount;

            public CafeLogPendingEventCapture ToCapture()
            {
                return new CafeLogPendingEventCapture
                {
                    Record = CafeLogEventRecordSaveData.FromRecord(Record),
                    PrimaryId = PrimaryId, SecondaryId = SecondaryId, IntValue = IntValue,
                    ValueA = ValueA, ValueB = ValueB, Flag = Flag, ComponentType = ComponentType,
                    Amount = Amount
                };
            }
            /// <summary>
            /// A capture without a record yields a default record; TryRestore filters those out
            /// before calling this.
            /// </summary>
            public static PendingDirectorEvent FromCapture(CafeLogPendingEventCapture capture)
            {
                return new PendingDirectorEvent
                {
                    Record = capture.Record != null ? capture.Record.ToRecord() : default(CafeLogEventRecord),
                    PrimaryId = capture.PrimaryId ?? string.Empty, SecondaryId = capture.SecondaryId ?? string.Empty,
                    IntValue = capture.IntValue, ValueA = capture.ValueA, ValueB = capture.ValueB, Flag = capture.Flag,
                    ComponentType = capture.ComponentType, Amount = capture.Amount
                };
            }
        }
    }
}
