/*
 * Sends runtime events through the planner, scheduler and selection engine and checks the
 * descriptor that comes out. Record builds an event from a sequence number and a session, and the
 * planner turns it into a candidate. The scheduler queues that candidate, and one Tick passes the
 * engine's chosen descriptor to a callback. The planner, scheduler, engine and world memory are
 * instance fields, and xUnit builds a new test class instance for each test, so no test sees
 * another's queue or remembered lines. The cafe context is static and passed unchanged to every
 * call.
 */
using System;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Runtime events planned, scheduled and selected the way CafeLogDirector wires the part's
    /// services: planner, scheduler, selection engine and the message catalog.
    /// </summary>
    public class CafeLogPipelineTests
    {
        /// <summary>
        /// Built once with the default game time. Every plan, tick and selection request reads it,
        /// and no test changes it.
        /// </summary>
        private static readonly CafeLogContextSnapshot Cafe = new CafeLogContextSnapshot(
            default(RuntimeGameTime), CafeStatus.Open, 1, 4, 3, 40, 90, false, CafeLogLoreFact.None);

        /// <summary>
        /// The planner reads this memory, and RecentLinesAreNotRepeated writes to it. A fresh
        /// instance per test keeps recorded lines from carrying over to other tests.
        /// </summary>
        private readonly CafeLogWorldMemory memory = new CafeLogWorldMemory(128, 128, 32, 32, 32, 32);
        private readonly CafeLogConversationPlanner planner;
        /// <summary>
        /// SchedulerStateSurvivesCaptureAndRestore builds a second scheduler with these same
        /// arguments, so the capture is restored under the same settings.
        /// </summary>
        private readonly CafeLogScheduler scheduler = new CafeLogScheduler(64, 360, 1, 58d, 104d);
        /// <summary>
        /// The same cafe name is given to the speaker assignment service in Seat.
        /// </summary>
        private readonly CafeLogSelectionEngine engine = new CafeLogSelectionEngine("Test Cafe");

        public CafeLogPipelineTests()
        {
            // Set here and not in a field initializer, because C# initializers cannot read the
            // instance field memory.
            planner = new CafeLogConversationPlanner(memory);
        }

        /// <summary>
        /// The descriptor must carry the session's speaker id and a non-empty speaker name, so the
        /// seated session has to reach selection intact.
        /// </summary>
        [Fact]
        public void SeatedCustomerBecomesALineWithItsSpeaker()
        {
            CafeLogActiveSessionSnapshot session = Seat(PostingCustomer(1), 0);
            CafeLogMessageDescriptor line = Run(Record(1, CafeLogEventType.CustomerSeated, CafeLogObservability.CustomerPerceived, session), session);

            Assert.Equal("clv2.session.seated", line.DefinitionId);
            Assert.Equal(CafeLogChannel.Customer, line.Channel);
            Assert.Equal(session.SpeakerId, line.SpeakerId);
            Assert.False(string.IsNullOrEmpty(line.SpeakerName));
        }

        [Fact]
        public void DepartingCustomerSaysFarewell()
        {
            // Slot 2 instead of 0. Departing takes the same Run path as seating and resolves to
            // the farewell definition.
            CafeLogActiveSessionSnapshot session = Seat(PostingCustomer(1), 2);
            CafeLogMessageDescriptor line = Run(Record(1, CafeLogEventType.CustomerDeparting, CafeLogObservability.CustomerPerceived, session), session);

            Assert.Equal("clv2.session.farewell", line.DefinitionId);
        }

        [Theory]
        [InlineData(CafeLogEventType.ResearchCompleted, CafeLogChannel.System, "clv2.sys.research.note")]
        [InlineData(CafeLogEventType.AutosaveCompleted, CafeLogChannel.System, "clv2.sys.autosave")]
        [InlineData(CafeLogEventType.LicencePurchased, CafeLogChannel.System, "clv2.sys.licence.purchased")]
        [InlineData(CafeLogEventType.LagSurchargeStarted, CafeLogChannel.Technical, "clv2.tech.lag.surcharge.started")]
        [InlineData(CafeLogEventType.RuntimeWarning, CafeLogChannel.Warning, "clv2.warn.runtime")]
        public void SystemEventsBecomeLinesOnTheirChannel(CafeLogEventType type, CafeLogChannel channel, string definitionId)
        {
            // A default session is unseated. Record therefore gives customer and slot -1, and Run
            // passes false as the planner's seated flag.
            CafeLogMessageDescriptor line = Run(Record(1, type, CafeLogObservability.SystemOnly, default(CafeLogActiveSessionSnapshot)), default(CafeLogActiveSessionSnapshot));

            Assert.Equal(definitionId, line.DefinitionId);
            Assert.Equal(channel, line.Channel);
        }

        [Fact]
        public void NetworkTroubleReachesEverySeatedCustomer()
        {
            CafeLogActiveSessionSnapshot session = Seat(PostingCustomer(3), 1);
            // This record is built without customer or slot arguments. TryPlanCustomerReaction
            // still attaches the reaction to the given seated session. PostingCustomer(3) matches
            // sequence 3, so the talk roll is 0.
            CafeLogEventRecord record = new CafeLogEventRecord(3, 5d, CafeLogEventType.NetworkDegraded, CafeLogObservability.CustomerPerceived);

            Assert.True(planner.TryPlanCustomerReaction(record, Cafe, session, out CafeLogConversationCandidate candidate));
            // Selection runs at 20 seconds, 15 after the event's 5.
            Assert.Equal("clv2.net.degraded", Select(candidate, 20d).DefinitionId);
        }

        /// <summary>
        /// A customer line used recently is not said again while the definition has an unused
        /// variant; once all four voices are used it is refused.
        /// </summary>
        [Fact]
        public void RecentLinesAreNotRepeated()
        {
            var variants = new System.Collections.Generic.HashSet<string>();
            // Seats a posting customer for each of sequences 1 to 4 and selects at sequence times
            // 10, so each selection runs 5 seconds after its event.
            for (long sequence = 1; sequence <= 4; sequence++)
            {
                CafeLogActiveSessionSnapshot session = Seat(PostingCustomer(sequence), 0);
                Assert.True(planner.TryPlanForEvent(Record(sequence, CafeLogEventType.CustomerSeated, CafeLogObservability.CustomerPerceived, session), Cafe, true, session, out CafeLogConversationCandidate candidate));
                Assert.True(engine.TrySelect(new CafeLogDirectorSelectionRequest(candidate, Cafe, memory, CafeLogDefinitionSource.Instance, session, sequence * 10d), out CafeLogMessageDescriptor line));
                CafeLogMessageCatalog.TryGetById(line.DefinitionId, out CafeLogMessageDefinition definition);
                // Storing the chosen line in memory is what lets the next selection see it as
                // recent. Without this step the same variant could be picked again, and the count
                // of four would fail.
                memory.RecordMessage(CafeLogMessageMemoryEntry.FromDescriptor(line, definition, candidate.Claims, false));
                variants.Add(line.VariantId);
            }

            Assert.Equal(4, variants.Count);
            // A fifth seating still produces a candidate. Selection at 60 seconds returns false
            // because all four variants are in memory.
            CafeLogActiveSessionSnapshot last = Seat(PostingCustomer(5), 0);
            Assert.True(planner.TryPlanForEvent(Record(5, CafeLogEventType.CustomerSeated, CafeLogObservability.CustomerPerceived, last), Cafe, true, last, out CafeLogConversationCandidate fifth));
            Assert.False(engine.TrySelect(new CafeLogDirectorSelectionRequest(fifth, Cafe, memory, CafeLogDefinitionSource.Instance, last, 60d), out _));
        }

        [Fact]
        public void SchedulerStateSurvivesCaptureAndRestore()
        {
            Assert.True(planner.TryPlanForEvent(Record(1, CafeLogEventType.AutosaveCompleted, CafeLogObservability.SystemOnly, default(CafeLogActiveSessionSnapshot)), Cafe, false, default(CafeLogActiveSessionSnapshot), out CafeLogConversationCandidate candidate));
            Assert.True(scheduler.Enqueue(candidate));
            // Captured while the autosave candidate is still queued, so the restored scheduler has
            // to deliver it on its first Tick.
            CafeLogSchedulerCapture capture = scheduler.Capture();

            var restored = new CafeLogScheduler(64, 360, 1, 58d, 104d);
            Assert.True(restored.TryRestore(capture));
            CafeLogMessageDescriptor line = null;
            // The callback assigns line only when Tick selects something. The null-conditional
            // below turns a missing line into a failed equality rather than an exception.
            restored.Tick(10d, 0.1f, Cafe, memory, CafeLogDefinitionSource.Instance, engine, null, (d, c) => line = d);

            Assert.Equal("clv2.sys.autosave", line?.DefinitionId);
            // A capture whose Version is set to 4 is refused by a default-constructed scheduler.
            capture.Version = 4;
            Assert.False(new CafeLogScheduler().TryRestore(capture));
        }

        private CafeLogMessageDescriptor Run(CafeLogEventRecord record, CafeLogActiveSessionSnapshot session)
        {
            // Passes session.IsSeated as the seated flag, so unseated system events and seated
            // customer events share this helper. Selection runs ten seconds after the event's
            // time.
            Assert.True(planner.TryPlanForEvent(record, Cafe, session.IsSeated, session, out CafeLogConversationCandidate candidate));
            return Select(candidate, record.RuntimeSeconds + 10d);
        }

        private CafeLogMessageDescriptor Select(CafeLogConversationCandidate candidate, double now)
        {
            // Enqueues the candidate and runs one 0.1-second Tick. Only the descriptor from the
            // callback is kept, and the test fails if none arrives.
            Assert.True(scheduler.Enqueue(candidate));
            CafeLogMessageDescriptor selected = null;
            scheduler.Tick(now, 0.1f, Cafe, memory, CafeLogDefinitionSource.Instance, engine, null, (d, c) => selected = d);
            Assert.NotNull(selected);
            return selected;
        }

        private static CafeLogEventRecord Record(long sequence, CafeLogEventType type, CafeLogObservability observability, CafeLogActiveSessionSnapshot session)
        {
            // The time is sequence times 10 minus 5: sequence 1 is at 5 seconds and sequence 4 at
            // 35.
            return new CafeLogEventRecord(sequence, sequence * 10d - 5d, type, observability,
                session.IsSeated ? session.CustomerId : -1, session.IsSeated ? session.SlotIndex : -1);
        }

        /// <summary>A customer whose talk roll for this event sequence is 0, so any profile posts.</summary>
        private static int PostingCustomer(long sequence)
        {
            // Tries ids from 1 until sequence*31 + id*17 is divisible by 10. For sequence 1 that
            // is id 7 (31 + 119 = 150), and for sequence 3 it is id 1 (93 + 17 = 110). Since 17
            // shares no factor with 10, an id is found within ten tries.
            int customerId = 1;
            while ((sequence * 31 + customerId * 17L) % 10 != 0) customerId++;
            return customerId;
        }

        private static CafeLogActiveSessionSnapshot Seat(int customerId, int slotIndex)
        {
            // Fails the test if the assignment service refuses the customer and slot. The snapshot
            // copies the speaker's identity, profile, name, activity, knowledge and lore, and
            // marks the session Active and Seated. Its remaining flags and counters are fixed
            // values.
            Assert.True(new CafeLogSpeakerAssignmentService("Test Cafe").TryAssign(customerId, slotIndex, out CafeLogSpeakerAssignment speaker));
            return new CafeLogActiveSessionSnapshot(customerId, slotIndex, speaker.IdentityId, speaker.ProfileId,
                speaker.DisplayName, speaker.StableActivity, speaker.Knowledge, speaker.KnownLore,
                CustomerCommentPhase.Active, CafeLogSessionTimelineState.Seated, true, true, false, 0L, 0L,
                false, false, false, false, 600f, 600f);
        }
    }
}
