/*
 * Keeps the globe's effects and camera in step with a world simulation. Attach subscribes five
 * event handlers. Update, run each frame, copies the sim into a frame and may override owned
 * counts with an eased away-time replay. It rebuilds every effect when a resync is due, reconciles
 * seats market by market into staggered birth animations, and then tracks the call, the focus and
 * idle camera drift. The handlers and Affected share one scratch array of market indices, so each
 * Affected result holds only until the next call that fills it. Nothing is drawn until Attach has
 * set a sim.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    // Binds the world sim to the globe's effects and camera: it replays away-time growth,
    // reconciles seats each frame and reacts to purchase, call, CD, region and milestone
    // events.
    public sealed class FranchiseGlobeBinder : IDisposable
    {
        /// <summary>
        /// A sim-time change larger than this between frames, in either direction and outside a
        /// replay, forces a full rebuild on that frame.
        /// </summary>
        private const double ResyncTimeJump = 2.0;
        public const double AwayReplayDelayMs = 400.0;
        public const double AwayReplayMs = 6000.0;

        private readonly FranchiseGlobeGeometry geometry;
        private readonly FranchiseGlobeEffects effects;
        private readonly FranchiseGlobeCamera camera;
        /// <summary>
        /// Receives the seat indices that Reconcile reports for one market; it is sized to the
        /// largest quota.
        /// </summary>
        private readonly int[] got;
        /// <summary>
        /// Holds market index lists for waves, camera aims and Affected; it is sized to the
        /// geometry's market count.
        /// </summary>
        private readonly int[] scratch;

        private FranchiseWorldSim sim;
        private Func<double> clock;
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        /// <summary>
        /// Starts true so the first Update after construction or Attach rebuilds everything.
        /// </summary>
        private bool needsResync = true;
        /// <summary>
        /// Zero means no call is being shown.
        /// </summary>
        private int watchedCallId;
        private bool awayActive;
        private double awayStartMs;
        private readonly int[] awayBefore;
        private readonly int[] awayAfter;
        /// <summary>
        /// NaN means there is no previous frame, so the first frame after Attach can never count as
        /// a time jump.
        /// </summary>
        private double lastWorldTime = double.NaN;

        /// <summary>
        /// -1 means no focus has been seen yet.
        /// </summary>
        private int watchedFocus = -1;

        // Market of the latest seat birth this frame, or -1.
        public int LastBirthMarket { get; private set; } = -1;

        public FranchiseGlobeBinder(FranchiseGlobeEffects effects, FranchiseGlobeCamera camera)
        {
            this.effects = effects ?? throw new ArgumentNullException("effects");
            this.camera = camera ?? throw new ArgumentNullException("camera");
            geometry = effects.Geometry;
            got = new int[geometry.MaxQuota];
            scratch = new int[geometry.Markets.Length];
            awayBefore = new int[geometry.Markets.Length];
            awayAfter = new int[geometry.Markets.Length];
        }

        public FranchiseWorldSim Sim { get { return sim; } }
        public bool IsAttached { get { return sim != null; } }

        public void Attach(FranchiseWorldSim worldSim, RuntimeEventDispatcher events, Func<double> nowMs)
        {
            // Detaching first drops any earlier subscriptions, so handlers never fire twice after
            // a second Attach.
            Detach();
            sim = worldSim;
            clock = nowMs;
            lastWorldTime = double.NaN;
            // With a null dispatcher nothing is subscribed, and only Update drives the globe.
            if (events != null)
            {
                subscriptions.Add(events.Subscribe<FranchiseWorldPurchased>(HandlePurchased));
                subscriptions.Add(events.Subscribe<FranchiseWorldCallAnswered>(HandleCallAnswered));
                subscriptions.Add(events.Subscribe<FranchiseWorldCdSent>(HandleCdSent));
                subscriptions.Add(events.Subscribe<FranchiseWorldRegionComplete>(HandleRegionComplete));
                subscriptions.Add(events.Subscribe<FranchiseWorldMilestone>(HandleMilestone));
            }
            needsResync = true;
        }

        public void Detach()
        {
            for (int i = 0; i < subscriptions.Count; i++) subscriptions[i]?.Dispose();
            subscriptions.Clear();
            sim = null;
            awayActive = false;
        }

        public void Dispose() { Detach(); }

        public void RequestResync() { needsResync = true; }

        public bool AwayReplayActive { get { return awayActive; } }

        /// <summary>
        /// Either list being null returns without changing any state. A market missing from the
        /// before list starts at zero. The replay begins AwayReplayDelayMs after nowMs and runs for
        /// AwayReplayMs.
        /// </summary>
        public void StartAwayReplay(IReadOnlyList<int> before, IReadOnlyList<int> after, double nowMs)
        {
            if (before == null || after == null) return;
            for (int i = 0; i < awayBefore.Length; i++)
            {
                awayBefore[i] = i < before.Count ? before[i] : 0;
                // A market missing from the after list keeps its before count rather than
                // counting as a loss.
                awayAfter[i] = i < after.Count ? after[i] : awayBefore[i];
            }
            awayActive = true;
            awayStartMs = nowMs + AwayReplayDelayMs;
        }

        public void StopAwayReplay() { awayActive = false; }

        public event Action AwayReplayFinished;

        public void Update(FranchiseGlobeFrame frame, double nowMs)
        {
            if (sim == null) return;
            frame.CopyFrom(sim);

            double worldTime = sim.State.Time;
            // During a replay a jump does not schedule a rebuild, but lastWorldTime is still
            // updated below, so the jump is not seen again once the replay ends.
            if (!double.IsNaN(lastWorldTime) && Math.Abs(worldTime - lastWorldTime) > ResyncTimeJump && !awayActive)
                needsResync = true;
            lastWorldTime = worldTime;

            bool away = false;
            if (awayActive)
            {
                // t is negative during the start delay, so s stays 0 and the before counts are
                // shown.
                double t = (nowMs - awayStartMs) / AwayReplayMs;
                if (t >= 1.0)
                {
                    awayActive = false;
                    // From this frame on, the frame keeps the counts CopyFrom took from the sim.
                    AwayReplayFinished?.Invoke();
                }
                else
                {
                    away = true;
                    // Smoothstep easing. For before 2 and after 10: at t 0.25, s is 0.15625, and 2
                    // + floor(8 × 0.15625) gives 3. At t 0.5, s is 0.5, which gives 6. The 1e-9
                    // keeps an exact product from flooring one short.
                    double s = t <= 0.0 ? 0.0 : t * t * (3.0 - 2.0 * t);
                    for (int market = 0; market < frame.MarketCount; market++)
                        frame.Own[market] = awayBefore[market]
                                          + (int)Math.Floor((awayAfter[market] - awayBefore[market]) * s + 1e-9);
                }
            }
            frame.AwayReplayActive = away;

            if (needsResync)
            {
                needsResync = false;
                // The rebuild uses this frame's counts, replay values included. Resetting
                // watchedCallId lets an active call restart below, and taking the focus here stops
                // a sweep for it.
                effects.RebuildAll(frame);
                effects.ClearCall();
                watchedCallId = 0;
                watchedFocus = frame.Focus;
            }

            LastBirthMarket = -1;
            int lastSeat = -1;
            for (int market = 0; market < frame.MarketCount; market++)
            {
                // The local count shadows the buffer field. The code treats it as the number of
                // seats to animate, with their indices in this.got.
                int got = effects.Reconcile(market, frame.Own[market], frame.Rival[market], nowMs, this.got);
                if (got <= 0) continue;
                FranchiseGlobeMarketGeometry m = geometry.Markets[market];
                // A market with phone lines uses the birth delay for its phone level, clamped to
                // 0..3. During a replay, or without phone lines, the delay is 240 ms.
                double delayMs = away ? 240.0
                                      : m.HasPhoneLines
                                          ? FranchiseGlobeEffects.BirthMsByPhoneLevel[Math.Max(0, Math.Min(3, frame.PhoneLevel[market]))]
                                          : 240.0;
                // Only the last eight new seats are animated, and they stagger.
                int freshFrom = Math.Max(0, got - 8);
                // With 11 new seats, freshFrom is 3, and seats 3 to 10 start 0 to 420 ms apart in
                // 60 ms steps.
                for (int i = freshFrom; i < got; i++)
                {
                    int seat = this.got[i];
                    // The market's first seat comes from the market an arc leads in from;
                    // any later seat comes from the market's own centre.
                    bool grant = false;
                    FranchiseGlobeVector from = default;
                    // This works out the seat's ordinal within the market: with OwnSeats 11 and
                    // got 11, i = 0 is ordinal 0. If no arc ends at the market, grant stays false
                    // and from stays at its default.
                    if (effects.OwnSeats[market] - got + i == 0)
                    {
                        for (int a = 0; a < frame.ArcCount; a++)
                            if (frame.ArcTo[a] == market)
                            {
                                grant = true;
                                from = geometry.Markets[frame.ArcFrom[a]].Centre;
                                break;
                            }
                    }
                    else
                    {
                        grant = true;
                        from = m.Centre;
                    }
                    effects.AddBirth(market, seat, grant, from, nowMs + (i - freshFrom) * 60.0, delayMs);
                    LastBirthMarket = market;
                    lastSeat = seat;
                }
            }

            // Each new call id starts a call once, and the end of a call clears it once.
            if (frame.CallActive && frame.CallId != watchedCallId && frame.CallMarket >= 0)
            {
                watchedCallId = frame.CallId;
                int seat = effects.YourSeat(frame.CallMarket, frame.CallSeat);
                effects.StartCall(frame.CallId, frame.CallMarket, seat, nowMs);
            }
            else if (!frame.CallActive && watchedCallId != 0)
            {
                watchedCallId = 0;
                effects.ClearCall();
            }

            // A focus change sweeps the newly focused market.
            if (frame.Focus != watchedFocus)
            {
                watchedFocus = frame.Focus;
                // During a replay the sweep is skipped, but the focus was already recorded, so no
                // sweep comes later either.
                if (frame.Focus >= 0 && !away)
                {
                    scratch[0] = frame.Focus;
                    effects.Wave(FranchiseGlobeWaveKind.Sweep, scratch, 1, nowMs);
                }
            }

            // Wander only to something just built, so an opened globe settles instead of
            // drifting, and still wakes up when there is something to show.
            if (LastBirthMarket >= 0 && nowMs - camera.LastInputMs > FranchiseGlobeCamera.AttractIdleMs
                && nowMs - camera.LastAttractMs > FranchiseGlobeCamera.AttractEveryMs && !camera.Dragging
                && !effects.FinaleRunning)
            {
                // Stamping the time limits drifts to one per AttractEveryMs. The drift aims at the
                // last seat born this frame.
                camera.LastAttractMs = nowMs;
                camera.Drift(geometry.Markets[LastBirthMarket].GetSeat(lastSeat));
            }
        }

        /// <summary>
        /// Returns 0 when there is no clock.
        /// </summary>
        private double Now { get { return clock == null ? 0.0 : clock(); } }

        /// <summary>
        /// Returns the region's first owned flagship market, otherwise its first flagship,
        /// otherwise -1. An out-of-range region also gives -1.
        /// </summary>
        private int RegionFlagship(int region)
        {
            if (region < 0 || region >= FranchiseWorldCatalog.Regions.Count) return -1;
            int unowned = -1;
            IReadOnlyList<int> markets = FranchiseWorldCatalog.Regions[region].Markets;
            for (int i = 0; i < markets.Count; i++)
            {
                int market = markets[i];
                if (!FranchiseWorldCatalog.Markets[market].HasFlagship) continue;
                // An owned flagship wins over an unowned one.
                if (sim != null && sim.Own(market) >= 1) return market;
                unowned = unowned < 0 ? market : unowned;
            }
            return unowned;
        }

        private void HandleCallAnswered(FranchiseWorldCallAnswered e)
        {
            if (sim == null) return;
            // Auto-answered calls and out-of-range markets get no ring and no camera turn.
            if (e.AutoAnswered || e.Market < 0 || e.Market >= FranchiseWorldCatalog.Markets.Count) return;
            effects.Ring(e.Market, Now);
            scratch[0] = e.Market;
            camera.FaceGroup(geometry, scratch, 1);
        }

        /// <summary>
        /// Affected fills scratch first, and every branch below reads it, so nothing may call
        /// Affected between those two steps.
        /// </summary>
        private void HandlePurchased(FranchiseWorldPurchased e)
        {
            if (sim == null) return;
            double now = Now;
            int count = Affected(e.Kind, e.Target);
            switch (e.Kind)
            {
                case FranchiseWorldActionKind.Depot:
                    // The extra argument is the region's depot level minus one, floored at 0.
                    effects.Wave(FranchiseGlobeWaveKind.Bright, scratch, count, now, Math.Max(0, sim.State.Depot[e.Target] - 1));
                    break;
                case FranchiseWorldActionKind.BuyOut:
                    effects.Wave(FranchiseGlobeWaveKind.Flip, scratch, count, now);
                    break;
                case FranchiseWorldActionKind.Plant:
                    effects.Ring(e.Target, now);
                    effects.Wave(FranchiseGlobeWaveKind.Sweep, scratch, count, now);
                    break;
                case FranchiseWorldActionKind.Project:
                    effects.Build(e.Target, now);
                    break;
                case FranchiseWorldActionKind.Director:
                    // This filters scratch in place down to markets whose growth has reached 1.
                    // The write index never passes the read index, so no unread entry is
                    // overwritten.
                    int sweeping = 0;
                    for (int i = 0; i < count; i++)
                    {
                        int market = scratch[i];
                        if (sim.State.Markets[market].Growth >= 1.0) scratch[sweeping++] = market;
                    }
                    effects.Wave(FranchiseGlobeWaveKind.Sweep, scratch, sweeping, now);
                    // Refilling restores the whole region, so the camera below faces all of it and
                    // not just the grown markets.
                    count = Affected(e.Kind, e.Target);
                    break;
                case FranchiseWorldActionKind.Focus:
                case FranchiseWorldActionKind.TrialCd:
                case FranchiseWorldActionKind.AnswerCall:
                    // Each announces its own arrival rather than washing the whole estate.
                    break;
                default:
                    effects.Wave(e.Kind == FranchiseWorldActionKind.Generators ? FranchiseGlobeWaveKind.Generators : FranchiseGlobeWaveKind.Sweep,
                                 scratch, count, now);
                    break;
            }

            // Follow the item - unless the player is already facing somewhere in it, in
            // which case spinning away is the one thing that should not happen.
            if (count > 0 && (e.Kind == FranchiseWorldActionKind.Language || e.Kind == FranchiseWorldActionKind.Depot
                || e.Kind == FranchiseWorldActionKind.BuyOut || e.Kind == FranchiseWorldActionKind.Director
                || e.Kind == FranchiseWorldActionKind.Service || e.Kind == FranchiseWorldActionKind.PhoneLines
                || e.Kind == FranchiseWorldActionKind.Generators))
                camera.FaceGroup(geometry, scratch, count);

            // Generators ring the target market. Depot and Director ring the region's flagship, if
            // it has one.
            if (e.Kind == FranchiseWorldActionKind.Generators)
            {
                effects.Ring(e.Target, now);
            }
            else if (e.Kind == FranchiseWorldActionKind.Depot || e.Kind == FranchiseWorldActionKind.Director)
            {
                int flagship = RegionFlagship(e.Target);
                if (flagship >= 0) effects.Ring(flagship, now);
            }

            if (e.Kind == FranchiseWorldActionKind.Project)
            {
                // Project targets 0 and 1 turn to fixed latitude and longitude pairs, and other
                // targets leave the camera where it is.
                if (e.Target == 0) camera.Face(48.0, -38.0);
                else if (e.Target == 1) camera.Face(45.0, -170.0);
            }
        }

        /// <summary>
        /// Writes the affected market indices into scratch and returns their count. Kinds with a
        /// single market range-check the target, and BuyOut copies the unit's markets. The other
        /// listed kinds scan the catalog, and unlisted kinds return 0.
        /// </summary>
        public int Affected(FranchiseWorldActionKind kind, int target)
        {
            IReadOnlyList<FranchiseWorldMarketDefinition> markets = FranchiseWorldCatalog.Markets;
            int count = 0;
            switch (kind)
            {
                case FranchiseWorldActionKind.Plant:
                case FranchiseWorldActionKind.PhoneLines:
                case FranchiseWorldActionKind.Generators:
                case FranchiseWorldActionKind.Focus:
                case FranchiseWorldActionKind.TrialCd:
                    if (target >= 0 && target < markets.Count) scratch[count++] = target;
                    break;
                case FranchiseWorldActionKind.BuyOut:
                    {
                        if (target < 0 || target >= FranchiseWorldCatalog.Units.Count) break;
                        IReadOnlyList<int> owned = FranchiseWorldCatalog.Units[target].Markets;
                        for (int i = 0; i < owned.Count; i++) scratch[count++] = owned[i];
                        break;
                    }
                case FranchiseWorldActionKind.Language:
                    for (int m = 0; m < markets.Count; m++)
                        if (markets[m].LanguageIndex == target) scratch[count++] = m;
                    break;
                case FranchiseWorldActionKind.Depot:
                    for (int m = 0; m < markets.Count; m++)
                        if (markets[m].RegionIndex == target && markets[m].HasImportDuty) scratch[count++] = m;
                    break;
                case FranchiseWorldActionKind.Director:
                    for (int m = 0; m < markets.Count; m++)
                        if (markets[m].RegionIndex == target) scratch[count++] = m;
                    break;
                case FranchiseWorldActionKind.Project:
                    for (int m = 0; m < markets.Count; m++)
                    {
                        bool inside;
                        switch (target)
                        {
                            // Target 0 covers regions 0 and 1, target 1 covers regions 1 and 2,
                            // target 2 covers markets marked IsFar, and any other target covers
                            // every market.
                            case 0: inside = markets[m].RegionIndex < 2; break;
                            case 1: inside = markets[m].RegionIndex == 1 || markets[m].RegionIndex == 2; break;
                            case 2: inside = markets[m].IsFar; break;
                            default: inside = true; break;
                        }
                        if (inside) scratch[count++] = m;
                    }
                    break;
            }
            return count;
        }

        // Copies the affected markets into the caller's array, up to its length.
        public int GetAffected(FranchiseWorldActionKind kind, int target, int[] into)
        {
            int count = Affected(kind, target);
            // A null array copies nothing and returns 0, and a short array truncates the list.
            int copy = into == null ? 0 : Math.Min(count, into.Length);
            if (copy > 0) Array.Copy(scratch, into, copy);
            return copy;
        }

        private void HandleCdSent(FranchiseWorldCdSent e)
        {
            if (sim == null) return;
            // The first catalog market is the source once its growth reaches 1. Before that, the
            // arc starts at its own target.
            int flagship = FranchiseWorldCatalog.FirstMarketIndex;
            // Ship from the first market once it has grown, otherwise from the target itself.
            int source = sim.State.Markets[flagship].Growth >= 1.0 ? flagship : e.Market;
            effects.TrialCdArc(source, e.Market, Now);
            FranchiseGlobeVector arrival = geometry.Markets[e.Market].Centre;
            // The camera turns only when the arrival is not already well in view.
            if (camera.Front(arrival) < FranchiseGlobeCamera.WellInView) camera.FaceVector(arrival);
        }

        private void HandleRegionComplete(FranchiseWorldRegionComplete e)
        {
            if (sim == null || awayActive) return;
            // No wave plays once the total reaches the quota sum, and none plays during a replay.
            if (sim.Total() >= FranchiseWorldCatalog.QuotaSum) return;
            PlayRegionWave(e.Region, Now);
        }

        public void PlayRegionWave(int region, double nowMs)
        {
            // Only regions 0 to 3 have centre coordinates here, and anything else is ignored.
            if (region < 0 || region >= 4) return;
            effects.RegionWave(region, nowMs);
            camera.Face(FranchiseGlobeGeometry.RegionCentreLatitude[region],
                        FranchiseGlobeGeometry.RegionCentreLongitude[region]);
        }

        private void HandleMilestone(FranchiseWorldMilestone e)
        {
            // Milestones do not blink during a replay, and unlike the other handlers this one does
            // not check for a sim.
            if (awayActive) return;
            effects.Blink(Now);
        }
    }
}
