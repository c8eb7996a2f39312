/*
 * Drives the cafe's services on a cafe that was opened through the intro, then checks each
 * service's verdict and what it did to the wallet, the event bus or the achievements. Jobs that
 * need research are first shown being refused, then unlocked with GameStart.ResearchThrough, so
 * each test covers both the lock and the feature. The Steam case starts the client around the game
 * so the unlock can be read back from it.
 */
using InternetCafeIdle.Numbers;
using Steamworks;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Jobs of the cafe's services in the running game: part installs, the canteen, packet storms and achievements.
    /// </summary>
    [Collection("Engine")]
    public class CafeServiceJobTests
    {
        /// <summary>
        /// Each row pairs a slot and a catalog id with the refusal the quote must name. The empty
        /// id finds no asset, so both calls receive a null definition.
        /// </summary>
        [Theory]
        [InlineData(0, "cpu_amx_k6x_266", PcComponentInstallFailureReason.ComponentAlreadyInstalled)]
        [InlineData(0, "starter_processor", PcComponentInstallFailureReason.ComponentNotAnUpgrade)]
        [InlineData(0, "", PcComponentInstallFailureReason.MissingComponent)]
        [InlineData(1, "cpu_amx_k6x_266", PcComponentInstallFailureReason.SlotLockedByNetworkCapacity)]
        [InlineData(99, "cpu_amx_k6x_266", PcComponentInstallFailureReason.InvalidSlot)]
        public void AnInstallQuoteNamesWhyItFails(int slot, string componentId, PcComponentInstallFailureReason reason)
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            context.Wallet.Earn(new BigDouble(1e6), "test");
            context.ComponentCatalog.TryGetById(componentId, out PcComponentDefinitionAsset asset);
            double before = context.Wallet.CurrentMoney.ToDouble();

            // The attempt runs before the quote is read, so the quote is checked against whatever
            // state a refused install leaves.
            PcComponentInstallResult result = context.TryInstallComponent(slot, asset != null ? asset.ToRuntimeDefinition() : null);

            Assert.Equal(reason, context.GetComponentInstallQuote(slot, asset != null ? asset.ToRuntimeDefinition() : null).FailureReason);
            Assert.False(result.Succeeded);
            // A refused install must not spend money, so the balance is compared, to six decimal
            // places, with the value read before the attempt.
            Assert.Equal(before, context.Wallet.CurrentMoney.ToDouble(), 6);
        }

        [Fact]
        public void CanteenMachinesAndProductsAreBoughtAndLoadedOnceResearched()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            CanteenService canteen = context.Canteen;
            context.Wallet.Earn(new BigDouble(1e8), "test");
            // With 1e8 earned the machine is still refused, so the refusal comes from the missing
            // research and not from the price.
            Assert.True(canteen.TryBuyMachine("Drinks").Failed);

            GameStart.ResearchThrough(context, "Canteen");
            // Even after the research, a product is refused until a Drinks machine is owned.
            Assert.True(canteen.TryBuyProduct("Cola").Failed);
            Assert.True(canteen.TryBuyMachine("Drinks").Succeeded);
            Assert.True(canteen.TryBuyProduct("Cola").Succeeded);
            Assert.True(canteen.TryLoadProduct("Cola").Succeeded);

            Assert.True(canteen.IsProductLoaded("Cola"));
            // A second Drinks machine is refused once one is owned.
            Assert.True(canteen.TryBuyMachine("Drinks").Failed);
        }

        [Fact]
        public void PacketStormsComeOnlyOnceResearchedAndEnd()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            int started = 0;
            int ended = 0;
            context.Events.Subscribe<PacketStormStarted>(_ => started++);
            context.Events.Subscribe<PacketStormEnded>(_ => ended++);
            StandInPlayer.Frames(1200, 0.5f);
            Assert.Equal(0, started);

            GameStart.ResearchThrough(context, "PacketStormI");
            StandInPlayer.Frames(1200, 0.5f);

            Assert.True(started > 0);
            Assert.True(ended > 0);
            Assert.True(context.Achievements.IsUnlocked("lag_survivor"));
        }

        [Fact]
        public void AnUnlockedAchievementIsHandedToTheSteamClient()
        {
            // The client is started before the game boots. It is stopped in finally so that a
            // failed assertion cannot leave it running for the next test in the Engine collection.
            SteamClientStandIn.Start();
            try
            {
                InternetCafeGameContext context = GameStart.OpenCafe();
                StandInPlayer.Frames(10, 0.05f);

                Assert.True(context.Achievements.IsUnlocked(AchievementCatalog.SomeAssembly));
                Assert.Contains(AchievementCatalog.SomeAssembly, SteamClientStandIn.Achieved);
            }
            finally
            {
                SteamClientStandIn.Stop();
            }
        }
    }
}
