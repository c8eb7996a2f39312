/*
 * Checks that a licence's wall poster is unlocked by buying the licence. A new game earns exactly
 * the next GLXY edition price and buys it. After that, only the poster source at index 2 reads as
 * unlocked, index 0 stays locked, and a null context reads as locked.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// A licence's poster hangs once any edition of it is bought with the cafe's money.
    /// </summary>
    [Collection("Engine")]
    public class CafeWorldPosterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the player onto its own random
        /// temp folder before every test.
        /// </summary>
        public CafeWorldPosterTests()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "cafe-posters-" + Path.GetRandomFileName()));
        }

        [Fact]
        public void BuyingALicenceUnlocksOnlyItsPoster()
        {
            InternetCafeGameContext context = InternetCafeGameContext.CreateNewGame("Poster Cafe");
            context.Wallet.Earn(context.Licences.GetNextEditionPrice("GLXY"), "test");

            Assert.False(CafeWallPosterBoard.Sources[2].IsUnlocked(context));
            Assert.True(context.Licences.TryBuyNextEdition("GLXY").Succeeded);

            Assert.True(CafeWallPosterBoard.Sources[2].IsUnlocked(context));
            Assert.False(CafeWallPosterBoard.Sources[0].IsUnlocked(context));
            Assert.False(CafeWallPosterBoard.Sources[2].IsUnlocked(null));
        }
    }
}
