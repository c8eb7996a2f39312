/*
 * Records which activity definition a customer started with, together with the seeds and start
 * time.
 */
using System;

namespace InternetCafeIdle
{
    public readonly struct CafeLogActivitySession
    {
        public int CustomerId { get; }
        public int CafeSeed { get; }
        public int SelectionSeed { get; }
        public double StartRuntimeSeconds { get; }
        public CafeLogActivityDefinition Definition { get; }
        public CafeLogActivity Activity =>
            Definition == null ? CafeLogActivity.None : Definition.Activity;
        public string ActivityId =>
            Definition == null ? string.Empty : Definition.StableId;
        public bool WasSelectedAtStart { get; }

        public CafeLogActivitySession(
            int customerId,
            int cafeSeed,
            int selectionSeed,
            double startRuntimeSeconds,
            CafeLogActivityDefinition definition)
        {
            CustomerId = customerId;
            CafeSeed = cafeSeed;
            SelectionSeed = selectionSeed;
            // Negative start times are stored as 0.
            StartRuntimeSeconds = Math.Max(0.0, startRuntimeSeconds);
            Definition = definition;
            // True exactly when a definition was supplied.
            WasSelectedAtStart = definition != null;
        }
    }
}
