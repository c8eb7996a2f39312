/*
 * Wraps a FranchiseWorldSim so it can run inside the game. Earnings go through a private
 * LiveWallet that batches them into one wallet transaction per second of ticks. Research modifiers
 * decide which regions are open and how calls behave, and save data is captured and restored with
 * a timestamp. Restore turns the time since that timestamp into PendingAwaySeconds, and the first
 * valid Tick, or a direct ProcessPendingAway call, runs it in one pass against a separate purse
 * before paying the result in. The sim queues its own events until FlushEvents; state-changing
 * calls here flush them and then publish a FranchiseWorldChanged notice, while a second sim with
 * no wallet or dispatcher serves previews.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    // The wiring around the pure simulation: the wallet, research gates, away time, and events.
    public sealed class FranchiseWorldService
    {
        /// <summary>
        /// Source label handed to the wallet with every flushed batch of franchise earnings.
        /// </summary>
        public const string EarnSource = "Franchise world";
        public const string ReportsIncomeSourceKey = "franchiseworld";

        private readonly RuntimeEventDispatcher events;
        private readonly LiveWallet liveWallet;
        /// <summary>
        /// The same instance is given to the save converter on Restore and on Capture, so whatever
        /// the converter gathers while restoring is still there when the next save is written.
        /// </summary>
        private readonly FranchiseWorldUnknownSaveEntries unknownEntries = new FranchiseWorldUnknownSaveEntries();
        /// <summary>
        /// A separate sim with no wallet and no dispatcher. Preview overwrites its state on every
        /// call, so a returned preview is only valid until the next Preview call. Priced checks
        /// against it report NotEnoughMoney, because it has no wallet.
        /// </summary>
        private readonly FranchiseWorldSim previewSim = new FranchiseWorldSim(null);

        private ResearchService research;
        /// <summary>
        /// Seconds of live ticks since the last payout flush; reset to zero rather than reduced, so
        /// the fraction past one second is dropped.
        /// </summary>
        private float payoutSeconds;
        /// <summary>
        /// The save's capture timestamp, kept only while away time is still pending, so a save
        /// written before the catch-up runs keeps the old stamp instead of the current time.
        /// </summary>
        private long restoredCaptureTicks;
        private bool researchOverride;

        public FranchiseWorldService(
            WalletService wallet,
            RuntimeEventDispatcher events)
        {
            this.events = events;
            liveWallet = new LiveWallet(wallet);
            // The live sim spends and earns through LiveWallet and queues its events for this
            // dispatcher; they are published only when FlushEvents is called.
            Sim = new FranchiseWorldSim(null) { Wallet = liveWallet, Events = events };

            // A research change can open or close regions and change call rules, so the gates are
            // re-read and a change is announced.
            events?.Subscribe<ResearchEffectsChanged>(_ => RefreshResearchGates(true));
            // The sim queues the flagship event, so this handler can run only after a FlushEvents
            // call, such as the one in TryDo, publishes it.
            events?.Subscribe<FranchiseWorldFlagshipPlanted>(e => MailPostcard(e.Market));
        }

        // WHAT: where a mailed postcard's log note goes.
        public System.Action<string> PostcardLogNote { get; set; }

        // WHAT: whether the Postcards game feature is unlocked by research.
        public bool IsPostcardsUnlocked => research != null && research.IsGameFeatureUnlocked("Postcards");

        // WHAT: reads one waiting postcard; republishes when it was read.
        public FranchiseWorldPostcardResult TryReadPostcard(int market)
        {
            FranchiseWorldPostcardResult result = FranchiseWorldPostcards.TryRead(Sim, market);
            if (result == FranchiseWorldPostcardResult.Read)
            {
                PublishChanged();
            }

            return result;
        }

        private void MailPostcard(int market)
        {
            // Does nothing when Postcards are locked or Mail declines the market. Only a mailed
            // postcard produces a log note (when a handler is set) and a change notice.
            if (!IsPostcardsUnlocked || !FranchiseWorldPostcards.Mail(State, market))
            {
                return;
            }

            PostcardLogNote?.Invoke(FranchiseWorldPostcards.BuildLogNote(market));
            PublishChanged();
        }

        // WHAT: the simulation that owns the run.
        public FranchiseWorldSim Sim { get; }

        public FranchiseWorldState State => Sim.State;

        // WHAT: seconds the game was away, not applied yet (capped at eight hours; applied by
        // ProcessPendingAway).
        public double PendingAwaySeconds { get; private set; }

        // WHAT: what the last catch-up produced. Null until the first catch-up.
        public FranchiseWorldAwayResult LastAwayResult { get; private set; }

        /// <summary>
        /// Clock for capture stamps and away time; both read its Ticks, so replacing it shifts how
        /// much away time a restore finds.
        /// </summary>
        public System.Func<System.DateTime> UtcNow { get; set; }
            = () => System.DateTime.UtcNow;

        // WHAT: the research surface that opens the panel and the regions; without it both stay
        // closed.
        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
            RefreshResearchGates(publish: false);
        }

        /// <summary>
        /// False without a research service or its modifiers, so HasStarted is false too.
        /// </summary>
        public bool IsPanelUnlocked => research?.Modifiers != null
            && research.Modifiers.IsTaskbarPanelUnlocked("Franchise");

        /// <summary>
        /// Needs the panel open and at least one whole owned cafe; fractional growth below one does
        /// not count.
        /// </summary>
        public bool HasStarted => IsPanelUnlocked && Sim.Total() > 0;

        public bool IsRegionOpen(int region)
        {
            // An index outside 0..3 reads as closed instead of indexing past the array.
            return region >= 0 && region < 4 && State.RegionOpen[region];
        }

        public void Tick(float deltaTime)
        {
            // Zero, negative, NaN and infinite frames do nothing at all, including not consuming
            // pending away time.
            if (deltaTime <= 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
            {
                return;
            }

            // Pending away time is applied on the first valid frame, before the live step, so this
            // frame runs on top of the caught-up state.
            if (PendingAwaySeconds > 0d)
            {
                ProcessPendingAway();
            }

            // Research is re-read every frame; a change notice goes out only when something
            // actually changed.
            RefreshResearchGates(publish: true);

            // A live frame advances at most one second, in quarter-second steps; longer absences
            // go through the away catch-up.
            Sim.Advance(System.Math.Min((double)deltaTime, 1d), 0.25);

            payoutSeconds += deltaTime;
            // Income is held in LiveWallet and handed over once at least a second of frames has
            // passed, giving one wallet transaction per second instead of one per frame.
            if (payoutSeconds >= 1f)
            {
                payoutSeconds = 0f;
                liveWallet.Flush();
            }

            // Queued sim events are published after the payout flush, so their handlers see the
            // credited wallet.
            Sim.FlushEvents();
        }

        public FranchiseWorldActionCheck Check(FranchiseWorldActionKind kind, int target)
        {
            return Sim.Check(kind, target);
        }

        // WHAT: performs one action; republishes only when it changed state.
        public FranchiseWorldActionCheck TryDo(FranchiseWorldActionKind kind, int target)
        {
            FranchiseWorldActionCheck check = Sim.Try(kind, target);
            // Any queued detailed events go out before the change notice; a blocked attempt
            // publishes no change notice.
            Sim.FlushEvents();
            if (check.CanDo)
            {
                PublishChanged();
            }

            return check;
        }

        public FranchiseWorldActionCheck TrySendTrialCd(int market, out FranchiseWorldCdPlan plan)
        {
            FranchiseWorldActionCheck check = Sim.TrySendTrialCd(market, out plan);
            Sim.FlushEvents();
            if (check.CanDo)
            {
                PublishChanged();
            }

            return check;
        }

        public FranchiseWorldActionCheck TryAnswerCall(
            out FranchiseWorldCallReward reward,
            out int amount,
            out BigDouble cash)
        {
            FranchiseWorldActionCheck check = Sim.TryAnswerCall(out reward, out amount, out cash);
            Sim.FlushEvents();
            if (check.CanDo)
            {
                PublishChanged();
            }

            return check;
        }

        // WHAT: applies an action's effect to a throwaway copy of the state, for previews.
        public FranchiseWorldSim Preview(FranchiseWorldActionKind kind, int target)
        {
            // The live state is copied in first, so each preview starts from the current world and
            // earlier previews leave no trace.
            previewSim.State.CopyFrom(State);
            previewSim.ApplyPreviewEffect(kind, target);
            return previewSim;
        }

        public FranchiseWorldSaveData CaptureState()
        {
            // While away time is still pending, the save keeps the restored stamp. Example: saved
            // at T, loaded one hour later (3600 s pending), saved again before any tick: the new
            // save still says T, so the next load finds the full absence instead of losing it.
            long capturedUtcTicks = PendingAwaySeconds > 0d
                ? restoredCaptureTicks
                : UtcNow().Ticks;

            return FranchiseWorldSaveConverter.Capture(State, unknownEntries, capturedUtcTicks);
        }

        // WHAT: restores the world from the save (version 25 on) or builds a fresh one; an older
        // save gets a head start derived from the legacy branches.
        public void Restore(FranchiseWorldSaveData data, int saveVersion,
            FranchiseService legacyFranchise = null)
        {
            // Queued events from the world being replaced are dropped and all per-run counters are
            // reset before the new state is loaded.
            Sim.DiscardEvents();
            researchOverride = false;
            PendingAwaySeconds = 0d;
            LastAwayResult = null;
            restoredCaptureTicks = 0L;
            payoutSeconds = 0f;

            // Saves before version 25, or a missing world, give the converter null, and the legacy
            // branches then seed a head start instead.
            bool hasWorld = data != null && saveVersion >= 25;
            FranchiseWorldSaveConverter.Restore(hasWorld ? data : null, State, unknownEntries);
            if (!hasWorld)
            {
                ApplyLegacyHeadStart(legacyFranchise);
            }
            else if (data.capturedUtcTicks > 0L)
            {
                restoredCaptureTicks = data.capturedUtcTicks;
                // DateTime ticks are 100 ns, so dividing by 10,000,000 gives seconds. Example:
                // captured two hours ago gives 7200 s; ten hours gives 36000 s, capped at 28800; a
                // clock earlier than the stamp gives 0.
                double elapsedSeconds = (UtcNow().Ticks - data.capturedUtcTicks) / 10000000.0;
                PendingAwaySeconds = double.IsNaN(elapsedSeconds) || elapsedSeconds <= 0d
                    ? 0d
                    : System.Math.Min(elapsedSeconds, 28800d);
            }

            RefreshResearchGates(publish: false);
            // The baseline is reset to the restored counts, so loading a world does not fire
            // opened-cafe, milestone or region events as if they were new. One change notice
            // follows, which is why the gate refresh above does not publish.
            Sim.ResyncEventBaseline();
            PublishChanged();
        }

        // WHAT: each open legacy branch enters its matching market with at least one growth; the
        // first one becomes the focus.
        private void ApplyLegacyHeadStart(FranchiseService legacyFranchise)
        {
            if (legacyFranchise == null)
            {
                return;
            }

            // Walks every legacy city; cities without a mapped market (index below zero) are
            // skipped.
            System.Collections.Generic.IReadOnlyList<FranchiseCityDefinition> cities = FranchiseBalance.Cities;
            for (int i = 0; i < cities.Count; i++)
            {
                if (!legacyFranchise.IsBranchOpen(cities[i].Key))
                {
                    continue;
                }

                int market = FranchiseWorldCatalog.GetMarketIndexForLegacyCity(cities[i].Key);
                if (market < 0)
                {
                    continue;
                }

                FranchiseWorldMarketState state = State.Markets[market];
                // Growth is raised to at least one whole cafe but never lowered, so a market that
                // already grew keeps its size. Regions are not opened here; RefreshResearchGates
                // decides that.
                state.Growth = System.Math.Max(1d, state.Growth);
                state.Entered = true;
                if (State.Focus < 0)
                {
                    State.Focus = market;
                }
            }
        }

        // WHAT: the catch-up: runs the pending away time in one go and records what it produced.
        public FranchiseWorldAwayResult ProcessPendingAway()
        {
            double seconds = PendingAwaySeconds;
            // Pending time is cleared before the check, so a second call returns null instead of
            // running the same absence twice.
            PendingAwaySeconds = 0d;
            restoredCaptureTicks = 0L;
            if (seconds <= 0d)
            {
                return null;
            }

            // Call rules and region gates are set from research before the long run, so the
            // catch-up uses the same rules as live play.
            RefreshResearchGates(publish: false);

            int marketCount = FranchiseWorldCatalog.Markets.Count;
            // Whole-cafe counts per market before and after the run give the away summary its
            // per-market gains.
            int[] berthsBefore = new int[marketCount];
            for (int i = 0; i < marketCount; i++)
            {
                berthsBefore[i] = Sim.Own(i);
            }

            bool completedBefore = State.Complete;
            int directorBuysBefore = State.DirectorBuys;
            BigDouble directorSpentBefore = Sim.DirectorPotSpent;

            // A call still ringing in the save is dropped before the catch-up.
            State.CallActive = false;
            State.CallMarket = -1;

            // Away time runs against a separate purse with events and calls switched off; what the
            // purse holds afterwards is paid into the live wallet.
            LiveWallet realWallet = liveWallet;
            FranchiseWorldPurse awayPurse = new FranchiseWorldPurse(BigDouble.Zero);
            // Events already queued are published while the live dispatcher is still attached;
            // with Events null, Emit drops everything raised during the catch-up.
            Sim.FlushEvents();
            Sim.Wallet = awayPurse;
            Sim.Events = null;
            Sim.CallsEnabled = false;
            try
            {
                // One-second steps: an eight-hour cap means at most 28800 steps. The finally block
                // restores the live wallet, dispatcher and calls even if a step throws.
                Sim.Advance(seconds, 1d);
            }
            finally
            {
                Sim.Wallet = realWallet;
                Sim.Events = events;
                Sim.CallsEnabled = true;
            }

            int[] berthsAfter = new int[marketCount];
            for (int i = 0; i < marketCount; i++)
            {
                berthsAfter[i] = Sim.Own(i);
            }

            // Step pays income into the purse and buys director fixes from DirectorPot, not from
            // the wallet. What the purse holds is paid into the live wallet as one flushed
            // transaction.
            BigDouble awayEarned = awayPurse.Balance;
            if (awayEarned > BigDouble.Zero)
            {
                liveWallet.Earn(awayEarned);
                liveWallet.Flush();
            }

            // Gains made during the catch-up are reported once through the away summary, not as
            // per-cafe events on the next tick.
            Sim.ResyncEventBaseline();

            // worldCompleted is true only if completion happened during this run, not when the
            // world was already complete.
            LastAwayResult = new FranchiseWorldAwayResult(
                seconds: seconds,
                before: berthsBefore,
                after: berthsAfter,
                earned: awayPurse.TotalEarned,
                directorSpent: Sim.DirectorPotSpent - directorSpentBefore,
                credited: awayEarned,
                directorFixes: State.DirectorBuys - directorBuysBefore,
                trialCdsWaiting: State.TrialCds,
                worldCompleted: !completedBefore && State.Complete);

            events?.Publish(new FranchiseWorldAwayCompleted(LastAwayResult));
            PublishChanged();
            return LastAwayResult;
        }

        public BigDouble IncomePerSecond => Sim.FranchiseIncome();

        // WHAT: applies the research call rules to both sims and sets each region open exactly when
        // it is researched; publishes when anything changed and publish is set.
        private void RefreshResearchGates(bool publish)
        {
            // Both sims get the same call rules so previews match live play; only a change on the
            // live sim counts toward publishing.
            bool changed = ApplyResearchInputs(Sim);
            ApplyResearchInputs(previewSim);
            if (researchOverride)
            {
                if (changed && publish)
                {
                    PublishChanged();
                }

                return;
            }

            // Each region is forced to match research, so a region open in restored state closes
            // again if research does not unlock it. Without a research service every region
            // closes.
            for (int region = 0; region < 4; region++)
            {
                bool researched = research?.Modifiers != null
                    && research.Modifiers.IsFranchiseRegionUnlocked(FranchiseWorldCatalog.Regions[region].ResearchRegionKey);
                if (State.RegionOpen[region] != researched)
                {
                    State.RegionOpen[region] = researched;
                    changed = true;
                }
            }

            if (changed && publish)
            {
                PublishChanged();
            }
        }

        /// <summary>
        /// Without modifiers the defaults are no missed-call reward, an unchanged call interval and
        /// no trial CD on answered calls. The comparison runs before the overwrite, so the result
        /// reports whether anything differed.
        /// </summary>
        private bool ApplyResearchInputs(FranchiseWorldSim sim)
        {
            ResearchModifiers modifiers = research?.Modifiers;
            double share = modifiers != null ? modifiers.FranchiseMissedCallRewardShare : 0d;
            double factor = modifiers != null ? modifiers.FranchiseCallIntervalMultiplier : 1d;
            bool sendsTrialCd = modifiers != null && modifiers.FranchiseAnsweredCallSendsTrialCd;
            bool changed = sim.MissedCallRewardShare != share
                || sim.CallIntervalFactor != factor
                || sim.AnsweredCallSendsTrialCd != sendsTrialCd;
            sim.MissedCallRewardShare = share;
            sim.CallIntervalFactor = factor;
            sim.AnsweredCallSendsTrialCd = sendsTrialCd;

            return changed;
        }

        private void PublishChanged()
        {
            events?.Publish(default(FranchiseWorldChanged));
        }

        /// <summary>
        /// Adapts the game wallet to the sim: earnings pile up in pending until Flush, while
        /// spending goes straight to the wallet.
        /// </summary>
        private sealed class LiveWallet : IFranchiseWorldWallet
        {
            private readonly WalletService wallet;
            private BigDouble pending = BigDouble.Zero;

            public LiveWallet(WalletService wallet)
            {
                this.wallet = wallet;
            }

            public BigDouble Balance
            {
                get
                {
                    // Unflushed earnings count toward the balance, so the sim can afford things
                    // with income that has not been handed over yet.
                    return wallet == null ? pending : wallet.CurrentMoney + pending;
                }
            }

            public bool CanAfford(BigDouble amount)
            {
                // Negative amounts are never affordable.
                return amount >= BigDouble.Zero && Balance >= amount;
            }

            public bool TrySpend(BigDouble amount, string reason)
            {
                // Flushing first moves pending income into the wallet, whose own CanAfford must
                // then agree. With no wallet every spend fails, even if pending would cover it.
                Flush();
                return wallet != null && wallet.CanAfford(amount) && !wallet.TrySpend(amount, reason).Failed;
            }

            public void Earn(BigDouble amount)
            {
                if (amount > BigDouble.Zero)
                {
                    pending += amount;
                }
            }

            // WHAT: one wallet transaction (one income timeline entry) for everything earned since
            // the last flush.
            public void Flush()
            {
                BigDouble total = pending;
                if (total <= BigDouble.Zero || wallet == null)
                {
                    return;
                }

                // Pending is cleared before Earn, so an exception from the wallet is logged
                // instead of reaching Tick, and that batch is not re-added. With no wallet,
                // pending keeps growing and stays in Balance.
                pending = BigDouble.Zero;
                try
                {
                    wallet.Earn(total, EarnSource);
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }
}
