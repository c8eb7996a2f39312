/*
 * Tests the franchise world service inside a full game context. A fixed clock is injected, so away
 * time can be computed exactly. SavedWorld builds a save with one planted flagship, timestamped
 * some hours before that clock. Restore reads how long the player was away, and the first Tick (or
 * ProcessPendingAway) replays it and pays its earnings. Other tests set state fields directly and
 * then check each player action against the events it publishes and the state it changes.
 */
using System;
using System.IO;
using InternetCafeIdle.Numbers;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    [Collection("Engine")]
    public class FranchiseWorldServiceTests
    {
        private static readonly int Uk = FranchiseWorldCatalog.GetMarketIndex("uk");
        /// <summary>
        /// A fixed UTC instant. Every away duration is measured from it.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        private static InternetCafeGameContext NewGame()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "franchise-world-" + Path.GetRandomFileName()));
            InternetCafeGameContext context = InternetCafeGameContext.CreateNewGame("Franchise Test");
            // Replaces the service's clock, so the time between a save's timestamp and now is
            // known exactly.
            context.FranchiseWorld.UtcNow = () => Now;
            return context;
        }

        /// <summary>A world saved with the first flagship planted, the given hours before now.</summary>
        private static FranchiseWorldSaveData SavedWorld(double hoursAgo)
        {
            // The purse holds exactly the first flagship's price, so planting uses all of it.
            var sim = new FranchiseWorldSim { Wallet = new FranchiseWorldPurse(FranchiseWorldTunables.FirstFlagshipPrice) };
            // Opens region 0 directly. Without an open region the plant is blocked as
            // RegionLocked.
            sim.State.RegionOpen[0] = true;
            Assert.True(sim.Try(FranchiseWorldActionKind.Plant, Uk).CanDo);
            // Stamps the capture hoursAgo before Now. A negative value gives a timestamp in the
            // future.
            return FranchiseWorldSaveConverter.Capture(sim.State, null, Now.AddHours(-hoursAgo).Ticks);
        }

        [Fact]
        public void TimeAwayIsReplayedOnTheFirstTickAndItsEarningsPaidIntoTheWallet()
        {
            InternetCafeGameContext context = NewGame();
            FranchiseWorldAwayResult published = null;
            context.Events.Subscribe<FranchiseWorldAwayCompleted>(e => published = e.Result);
            // Restore only records the pending away seconds. Nothing is replayed until the tick
            // below.
            context.FranchiseWorld.Restore(SavedWorld(2d), 25);
            BigDouble moneyBefore = context.Wallet.CurrentMoney;

            // The first tick replays the away time and credits its earnings. That happens only
            // after moneyBefore was read.
            context.FranchiseWorld.Tick(0.1f);

            FranchiseWorldAwayResult away = context.FranchiseWorld.LastAwayResult;
            Assert.Same(away, published);
            // Two hours away gives 7200 seconds.
            Assert.Equal(7200d, away.Seconds, 3);
            Assert.True(away.After[Uk] > away.Before[Uk]);
            Assert.True(away.Credited > BigDouble.Zero);
            Assert.Equal(moneyBefore + away.Credited, context.Wallet.CurrentMoney);
            // The pending time is cleared after replay, so a later tick cannot pay the same
            // absence twice.
            Assert.Equal(0d, context.FranchiseWorld.PendingAwaySeconds);
        }

        [Theory]
        [InlineData(30d, 28800d)]
        [InlineData(-1d, 0d)]
        public void AwayTimeIsCappedAtEightHoursAndABackwardClockGivesNone(double hoursAgo, double expected)
        {
            InternetCafeGameContext context = NewGame();

            context.FranchiseWorld.Restore(SavedWorld(hoursAgo), 25);

            Assert.Equal(expected, context.FranchiseWorld.PendingAwaySeconds, 3);
        }

        [Fact]
        public void ASaveTakenBeforeTheReplayKeepsTheRestoredTimestamp()
        {
            InternetCafeGameContext context = NewGame();
            FranchiseWorldSaveData saved = SavedWorld(3d);
            context.FranchiseWorld.Restore(saved, 25);

            // Until the away time is processed, a capture keeps the restored timestamp.
            // ProcessPendingAway then moves it to the injected Now.
            Assert.Equal(saved.capturedUtcTicks, context.FranchiseWorld.CaptureState().capturedUtcTicks);
            context.FranchiseWorld.ProcessPendingAway();
            Assert.Equal(Now.Ticks, context.FranchiseWorld.CaptureState().capturedUtcTicks);
        }

        [Fact]
        public void BothFranchisesComeBackFromTheGameSave()
        {
            InternetCafeGameContext context = NewGame();
            context.Franchise.Restore(OpenBranch("London", 2));
            context.FranchiseWorld.State.Markets[Uk].Growth = 5.5d;
            context.FranchiseWorld.State.TrialCds = 2;

            // Goes through the whole game save, so both franchise systems must be captured and
            // restored together.
            InternetCafeGameContext restored = RuntimeSaveDataConverter.RestoreContext(RuntimeSaveDataConverter.Capture(context));

            Assert.Equal(2, restored.Franchise.GetLevel("London"));
            // Own counts whole cafes: a growth of 5.5 comes back as 5.
            Assert.Equal(5, restored.FranchiseWorld.Sim.Own(Uk));
            Assert.Equal(2, restored.FranchiseWorld.State.TrialCds);
        }

        [Fact]
        public void AnOldSaveEntersTheMarketsOfItsOpenBranches()
        {
            InternetCafeGameContext context = NewGame();
            context.Franchise.Restore(OpenBranch("London", 1));

            // A null world save together with the branch franchise stands for a save that has
            // branches but no world data. The open London branch becomes one UK cafe and the
            // focus.
            context.FranchiseWorld.Restore(null, 24, context.Franchise);

            Assert.Equal(1, context.FranchiseWorld.Sim.Own(Uk));
            Assert.Equal(Uk, context.FranchiseWorld.State.Focus);
        }

        [Fact]
        public void WithoutResearchNoRegionOpensAndNothingCanBePlanted()
        {
            InternetCafeGameContext context = NewGame();
            context.Wallet.Earn(FranchiseWorldTunables.FirstFlagshipPrice, "test");
            int changes = 0;
            context.Events.Subscribe<FranchiseWorldChanged>(_ => changes++);

            // A tick must not open a region on its own, because nothing has been researched.
            context.FranchiseWorld.Tick(0.1f);
            FranchiseWorldActionCheck check = context.FranchiseWorld.TryDo(FranchiseWorldActionKind.Plant, Uk);

            Assert.False(context.FranchiseWorld.IsPanelUnlocked);
            Assert.Equal(FranchiseWorldBlockReason.RegionLocked, check.Reason);
            Assert.Equal(0, context.FranchiseWorld.Sim.Own(Uk));
            // A blocked action publishes no FranchiseWorldChanged event.
            Assert.Equal(0, changes);
        }

        [Fact]
        public void ATrialCdSentFromTheStockIsAnnounced()
        {
            InternetCafeGameContext context = NewGame();
            FranchiseWorldState state = context.FranchiseWorld.State;
            // Region 1 is opened as well, because trial CDs are locked while it is closed.
            state.RegionOpen[0] = state.RegionOpen[1] = true;
            state.Markets[Uk].Growth = 2d;
            state.TrialCds = 1;
            FranchiseWorldCdSent? sent = null;
            context.Events.Subscribe<FranchiseWorldCdSent>(e => sent = e);

            FranchiseWorldActionCheck check = context.FranchiseWorld.TrySendTrialCd(Uk, out FranchiseWorldCdPlan plan);

            Assert.True(check.CanDo);
            // With two cafes running in the UK, sending the CD plans a burst.
            Assert.Equal(FranchiseWorldCdKind.Burst, plan.Kind);
            Assert.Equal(0, state.TrialCds);
            Assert.NotNull(sent);
            Assert.Equal(Uk, sent.Value.Market);
        }

        [Fact]
        public void AnAnsweredCallPaysItsRewardAndIsAnnounced()
        {
            InternetCafeGameContext context = NewGame();
            FranchiseWorldState state = context.FranchiseWorld.State;
            state.Markets[Uk].Growth = 10d;
            // Sets up a ringing call directly instead of waiting for one to ring.
            state.CallActive = true;
            state.CallMarket = Uk;
            state.CallId = 7;
            FranchiseWorldCallAnswered? answered = null;
            context.Events.Subscribe<FranchiseWorldCallAnswered>(e => answered = e);

            FranchiseWorldActionCheck check = context.FranchiseWorld.TryAnswerCall(out FranchiseWorldCallReward reward, out int amount, out BigDouble cash);

            Assert.True(check.CanDo);
            Assert.False(state.CallActive);
            Assert.NotNull(answered);
            Assert.Equal(7, answered.Value.CallId);
            Assert.Equal(reward, answered.Value.Reward);
            // A reward pays either a count or cash, so at least one of them is positive.
            Assert.True(amount > 0 || cash > BigDouble.Zero);
        }

        [Fact]
        public void AMailedPostcardIsReadOnceForATrialCd()
        {
            InternetCafeGameContext context = NewGame();
            FranchiseWorldState state = context.FranchiseWorld.State;
            // Region 1 is opened because a postcard is only read for a trial CD while trial CDs
            // are unlocked.
            state.RegionOpen[1] = true;
            state.PostcardMailed[Uk] = true;
            int changes = 0;
            context.Events.Subscribe<FranchiseWorldChanged>(_ => changes++);

            Assert.Equal(FranchiseWorldPostcardResult.Read, context.FranchiseWorld.TryReadPostcard(Uk));
            Assert.Equal(FranchiseWorldPostcardResult.AlreadyRead, context.FranchiseWorld.TryReadPostcard(Uk));
            Assert.Equal(1, state.TrialCds);
            // Only the first read changes the world. The AlreadyRead attempt publishes nothing and
            // adds no CD.
            Assert.Equal(1, changes);
        }

        [Fact]
        public void APreviewChangesOnlyItsScratchWorld()
        {
            InternetCafeGameContext context = NewGame();
            int german = FranchiseWorldCatalog.Markets[FranchiseWorldCatalog.GetMarketIndex("de")].LanguageIndex;

            // Buys a language in a preview. The result is a separate sim, and the live state must
            // stay untouched.
            FranchiseWorldSim preview = context.FranchiseWorld.Preview(FranchiseWorldActionKind.Language, german);

            Assert.NotSame(context.FranchiseWorld.Sim, preview);
            Assert.True(preview.State.Languages[german]);
            Assert.False(context.FranchiseWorld.State.Languages[german]);
        }

        /// <summary>
        /// Builds branch save data with a single branch at openIndex 0. FranchiseServiceTests also
        /// uses it to open a branch.
        /// </summary>
        internal static FranchiseSaveData OpenBranch(string city, int level)
        {
            var data = new FranchiseSaveData();
            data.branches.Add(new FranchiseBranchSaveData { cityKey = city, level = level, openIndex = 0 });
            return data;
        }
    }
}
