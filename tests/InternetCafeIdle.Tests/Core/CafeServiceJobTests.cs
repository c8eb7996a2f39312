using InternetCafeIdle.Numbers;
using Steamworks;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Jobs of the cafe's services in the running game: the canteen and achievements.
    /// </summary>
    [Collection("Engine")]
    public class CafeServiceJobTests
    {
        [Fact]
        public void CanteenMachinesAndProductsAreBoughtAndLoadedOnceResearched()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            CanteenService canteen = context.Canteen;
            context.Wallet.Earn(new BigDouble(1e8), "test");
            Assert.True(canteen.TryBuyMachine("Drinks").Failed);

            GameStart.ResearchThrough(context, "Canteen");
            Assert.True(canteen.TryBuyProduct("Cola").Failed);
            Assert.True(canteen.TryBuyMachine("Drinks").Succeeded);
            Assert.True(canteen.TryBuyProduct("Cola").Succeeded);
            Assert.True(canteen.TryLoadProduct("Cola").Succeeded);

            Assert.True(canteen.IsProductLoaded("Cola"));
            Assert.True(canteen.TryBuyMachine("Drinks").Failed);
        }

        [Fact]
        public void AnUnlockedAchievementIsHandedToTheSteamClient()
        {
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
