/*
 * Gives a panel one way to run franchise world actions, in one of two modes. Built through
 * ForService, it forwards every call to the service. Built through ForPreview, it runs the action
 * on the bare sim, flushes the sim's events, and publishes FranchiseWorldChanged only when the
 * action succeeded. FranchiseWorldGhost is a plain record of before and after figures for an
 * action.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class FranchiseWorldPanelSource
    {
        readonly FranchiseWorldService service;
        /// <summary>
        /// Created only in preview mode. Preview copies the live state into it on each call, so
        /// only the newest preview result survives.
        /// </summary>
        readonly FranchiseWorldSim previewScratch;

        /// <summary>
        /// Private, so the two factories are the only entry points. They ensure that exactly one of
        /// service-backed or preview mode applies.
        /// </summary>
        FranchiseWorldPanelSource(FranchiseWorldService service, FranchiseWorldSim sim, RuntimeEventDispatcher events)
        {
            this.service = service;
            Sim = sim;
            Events = events;
            if (service == null) previewScratch = new FranchiseWorldSim(null);
        }

        /// <summary>
        /// Returns null rather than throwing when no service is given. The sim is taken from the
        /// service, so both point at the same world.
        /// </summary>
        public static FranchiseWorldPanelSource ForService(FranchiseWorldService service, RuntimeEventDispatcher events)
        {
            return service == null ? null : new FranchiseWorldPanelSource(service, service.Sim, events);
        }

        public static FranchiseWorldPanelSource ForPreview(FranchiseWorldSim sim, RuntimeEventDispatcher events)
        {
            return sim == null ? null : new FranchiseWorldPanelSource(null, sim, events);
        }

        public bool IsPreview => service == null;
        public FranchiseWorldSim Sim { get; }
        public FranchiseWorldState State => Sim.State;
        public RuntimeEventDispatcher Events { get; }
        public FranchiseWorldAwayResult LastAwayResult => service == null ? null : service.LastAwayResult;

        /// <summary>
        /// Regions outside 0 to 3 report closed instead of indexing the array, so IsRegionOpen(4)
        /// and IsRegionOpen(-1) both give false.
        /// </summary>
        public bool IsRegionOpen(int region) => region >= 0 && region < 4 && Sim.State.RegionOpen[region];

        public FranchiseWorldActionCheck Check(FranchiseWorldActionKind kind, int target)
        {
            return service != null ? service.Check(kind, target) : Sim.Check(kind, target);
        }

        public FranchiseWorldActionCheck TryDo(FranchiseWorldActionKind kind, int target)
        {
            if (service != null) return service.TryDo(kind, target);
            // The sim's events are flushed before the change notice is published.
            FranchiseWorldActionCheck check = Sim.Try(kind, target);
            Sim.FlushEvents();
            if (check.CanDo) Events?.Publish(new FranchiseWorldChanged());
            return check;
        }

        public FranchiseWorldActionCheck TrySendTrialCd(int market, out FranchiseWorldCdPlan plan)
        {
            if (service != null) return service.TrySendTrialCd(market, out plan);
            FranchiseWorldActionCheck check = Sim.TrySendTrialCd(market, out plan);
            Sim.FlushEvents();
            if (check.CanDo) Events?.Publish(new FranchiseWorldChanged());
            return check;
        }

        public FranchiseWorldActionCheck TryAnswerCall(out FranchiseWorldCallReward reward, out int amount, out Numbers.BigDouble cash)
        {
            if (service != null) return service.TryAnswerCall(out reward, out amount, out cash);
            FranchiseWorldActionCheck check = Sim.TryAnswerCall(out reward, out amount, out cash);
            Sim.FlushEvents();
            if (check.CanDo) Events?.Publish(new FranchiseWorldChanged());
            return check;
        }

        public FranchiseWorldPostcardResult TryReadPostcard(int market)
        {
            if (service != null) return service.TryReadPostcard(market);
            FranchiseWorldPostcardResult result = FranchiseWorldPostcards.TryRead(Sim, market);
            // Only a Read result counts as a change, and this path does not flush the sim's
            // events.
            if (result == FranchiseWorldPostcardResult.Read) Events?.Publish(new FranchiseWorldChanged());
            return result;
        }

        public FranchiseWorldSim Preview(FranchiseWorldActionKind kind, int target)
        {
            if (service != null) return service.Preview(kind, target);
            // Overwrites the scratch state with the live state first, so effects from an earlier
            // preview never stack.
            previewScratch.State.CopyFrom(Sim.State);
            previewScratch.ApplyPreviewEffect(kind, target);
            return previewScratch;
        }

        public void AdvancePreview(double seconds)
        {
            // Does nothing when backed by a service or for zero or negative time.
            if (service != null || seconds <= 0d) return;
            // A large delta is capped at one second, so AdvancePreview(5) advances only 1 second,
            // with 0.25 passed as the step argument.
            Sim.Advance(Math.Min(seconds, 1d), 0.25);
            Sim.FlushEvents();
        }
    }

    /// <summary>
    /// Mutable holder of a previewed action's target with matching before and after values for
    /// ownership, cap, income and growth.
    /// </summary>
    public sealed class FranchiseWorldGhost
    {
        public bool Active;
        public FranchiseWorldActionKind Kind;
        public int Target;
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        public int Market = -1;
        public bool Changed;
        public int OwnBefore;
        public int OwnAfter;
        public int CapBefore;
        public int CapAfter;
        public int ChevronsAfter;
        public Numbers.BigDouble IncomeBefore, IncomeAfter;
        public double GrowthBefore, GrowthAfter;
    }
}
