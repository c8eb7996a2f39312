using InternetCafeIdle.Numbers;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Licences through the running game: buying editions, Play through LicenceGameHost as the
    /// Licences panel opens a title, and cheats behind the researched booklet.
    /// </summary>
    [Collection("Engine")]
    public class LicenceJobTests
    {
        [Fact]
        public void BuyingTheNextEditionChargesItsPriceAndOwnsIt()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            LicenceService licences = context.Licences;
            BigDouble price = licences.GetNextEditionPrice("CALDARA");
            Assert.Equal(RuntimeFailureReason.InsufficientFunds, licences.TryBuyNextEdition("CALDARA").FailureReason);
            Assert.Equal(0, licences.GetOwnedEdition("CALDARA"));

            context.Wallet.Earn(price, "test");
            double before = context.Wallet.CurrentMoney.ToDouble();
            Assert.True(licences.TryBuyNextEdition("CALDARA").Succeeded);

            Assert.Equal((int)LicenceEdition.Shareware, licences.GetOwnedEdition("CALDARA"));
            Assert.Equal(before - price.ToDouble(), context.Wallet.CurrentMoney.ToDouble(), 3);
            Assert.True(licences.GetNextEditionPrice("CALDARA") > price);
        }

        [Fact]
        public void PlayOpensAnOwnedTitleOnceItsResearchIsDone()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            context.Wallet.Earn(context.Licences.GetNextEditionPrice("NETVOYAGER4"), "test");
            context.Licences.TryBuyNextEdition("NETVOYAGER4");
            int edition = context.Licences.GetOwnedEdition("NETVOYAGER4");
            RectTransform area = new GameObject("LicenceArea", typeof(RectTransform)).GetComponent<RectTransform>();
            var host = new LicenceGameHost();
            Assert.False(LicenceGameHost.CanOpen("NETVOYAGER4", edition, context.Research));
            Assert.False(host.TryOpen("NETVOYAGER4", area, edition, context.LicenceGamePrizes, context.Research));

            GameStart.ResearchThrough(context, "WebHomepage");

            Assert.True(host.TryOpen("NETVOYAGER4", area, edition, context.LicenceGamePrizes, context.Research));
            Assert.True(host.IsOpen);
            Assert.IsType<WebHomepageView>(host.DebugGame);
            Assert.False(host.TryOpen("NETVOYAGER4", area, edition, context.LicenceGamePrizes, context.Research));
            host.Close();
            Assert.False(host.IsOpen);
        }

        [Fact]
        public void CheatWordsWorkOnlyOnceTheBookletIsResearched()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            var session = new LicenceCheatSession(LicenceCheatTable.Core);
            Assert.Equal(LicenceCheat.None, session.Submit("steelcap"));

            GameStart.ResearchThrough(context, "CheatBooklet");

            Assert.Equal(LicenceCheat.A, session.Submit("steelcap"));
            Assert.True(session.AOn);
            Assert.Equal(LicenceCheat.None, session.Submit("steelcat"));
        }
    }
}
