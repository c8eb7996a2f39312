/*
 * Checks that the shared franchise globe loads from its land mask with seats and markets matching
 * the franchise catalog, and that chosen flagship cities fall on land.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Runs in the Engine collection, so xUnit never runs it in parallel with other classes in that
    /// collection, which also reset the static StandInPlayer.
    /// </summary>
    [Collection("Engine")]
    public class FranchiseGlobeTests
    {
        [Fact]
        public void TheGlobeBuildsFromTheShippedLandMaskWithASeatForEveryCafe()
        {
            // Points StandInPlayer at a randomly named temp path, so this test never reads files
            // another test left behind.
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "franchise-globe-" + Path.GetRandomFileName()));

            FranchiseGlobeGeometry globe = FranchiseGlobeGeometry.Shared;

            Assert.NotNull(globe);
            Assert.Equal(FranchiseWorldCatalog.QuotaSum, globe.TotalSeats);
            Assert.Equal(FranchiseWorldCatalog.Markets.Count, globe.Markets.Length);
        }

        [Theory]
        [InlineData("uk")]
        [InlineData("de")]
        public void AFlagshipCityIsLandOnTheGlobe(string marketKey)
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "franchise-globe-" + Path.GetRandomFileName()));
            FranchiseWorldMarketDefinition market = FranchiseWorldCatalog.Markets[FranchiseWorldCatalog.GetMarketIndex(marketKey)];

            // The city id is the failure message, so a failing row names the flagship that landed
            // in the sea.
            Assert.True(FranchiseGlobeGeometry.Shared.IsLand(market.FlagshipLatitude, market.FlagshipLongitude), market.FlagshipCityId);
        }
    }
}
