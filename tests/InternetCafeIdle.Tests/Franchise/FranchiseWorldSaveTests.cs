/*
 * Round-trips franchise world state through FranchiseWorldSaveConverter. Capture turns a state
 * into save data, and Restore fills a fresh state from it. One test checks that every field comes
 * back. The other edits raw save data with out-of-range values and unrecognised keys, then checks
 * that Restore clamps the values and that the unknown entries carry through to the next Capture.
 */
using InternetCafeIdle.Numbers;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class FranchiseWorldSaveTests
    {
        private static readonly int Uk = FranchiseWorldCatalog.GetMarketIndex("uk");
        private static readonly int De = FranchiseWorldCatalog.GetMarketIndex("de");

        /// <summary>
        /// Restores into a new state each time. When no unknown-entry collection is given, a
        /// throwaway one takes in entries the catalog does not recognise.
        /// </summary>
        private static FranchiseWorldState RoundTrip(FranchiseWorldSaveData data, FranchiseWorldUnknownSaveEntries unknown = null)
        {
            var restored = new FranchiseWorldState();
            FranchiseWorldSaveConverter.Restore(data, restored, unknown ?? new FranchiseWorldUnknownSaveEntries());
            return restored;
        }

        [Fact]
        public void AWorldComesBackFromItsSaveAsItWas()
        {
            // RandomState 4000000000 is above int.MaxValue, so the test also proves the full
            // unsigned range survives a save.
            var state = new FranchiseWorldState { Focus = De, TrialCds = 3, RandomState = 4000000000u, LifetimeIncome = new BigDouble(2.5, 40) };
            state.Markets[Uk].Growth = 7.25d;
            state.Markets[Uk].PhoneLevel = 2;
            state.Markets[De].RivalSeats = 3.5d;
            state.Languages[FranchiseWorldCatalog.Markets[De].LanguageIndex] = true;
            state.Depot[2] = 1;
            state.Director[3] = true;
            state.Projects[FranchiseWorldCatalog.ProjectSatellite] = true;
            state.UnitBought[1] = true;
            state.FaxBuyOutShown[1] = true;
            state.PostcardMailed[Uk] = true;
            state.Arcs.Add(new FranchiseWorldArc(Uk, De, 12d));

            // No unknown entries are passed to Capture. The last argument is the capture time in
            // ticks.
            FranchiseWorldState restored = RoundTrip(FranchiseWorldSaveConverter.Capture(state, null, 1L));

            Assert.Equal(7.25d, restored.Markets[Uk].Growth);
            Assert.Equal(2, restored.Markets[Uk].PhoneLevel);
            Assert.Equal(3.5d, restored.Markets[De].RivalSeats);
            Assert.Equal(state.Languages, restored.Languages);
            Assert.Equal(state.Depot, restored.Depot);
            Assert.Equal(state.Director, restored.Director);
            Assert.Equal(state.Projects, restored.Projects);
            Assert.Equal(state.UnitBought, restored.UnitBought);
            Assert.True(restored.FaxBuyOutShown[1]);
            // Only the buy-out fax flag was set, so this shows the two fax flags are stored apart.
            Assert.False(restored.FaxFirstContactShown[1]);
            Assert.True(restored.PostcardMailed[Uk]);
            Assert.Equal(De, restored.Focus);
            Assert.Equal(3, restored.TrialCds);
            Assert.Equal(4000000000u, restored.RandomState);
            Assert.Equal(state.LifetimeIncome, restored.LifetimeIncome);
            Assert.Equal(De, Assert.Single(restored.Arcs).To);
        }

        [Fact]
        public void OutOfRangeValuesAreClampedAndUnknownEntriesKeptForTheNextSave()
        {
            // Starts from a valid capture of a default state, so only the fields edited below are
            // out of range.
            FranchiseWorldSaveData data = FranchiseWorldSaveConverter.Capture(new FranchiseWorldState(), null, 1L);
            data.trialCds = -2;
            data.regions[0].depot = 7;
            data.markets[Uk].growth = 999d;
            data.markets[Uk].phoneLevel = 9;
            data.languages.Add("xx");
            // Neither the language key nor the market key is in the catalog, so Restore has
            // nowhere to put them except the unknown entries.
            data.markets.Add(new FranchiseWorldMarketSaveData { key = "atlantis", growth = 3d });
            var unknown = new FranchiseWorldUnknownSaveEntries();

            FranchiseWorldState restored = RoundTrip(data, unknown);
            // Passing the same unknown-entry collection back in is what lets Capture write the
            // unrecognised language and market again.
            FranchiseWorldSaveData again = FranchiseWorldSaveConverter.Capture(restored, unknown, 2L);

            // The clamps traced: trial CDs -2 become 0, depot 7 becomes 3, growth 999 becomes the
            // UK quota, and phone level 9 becomes 3.
            Assert.Equal(0, restored.TrialCds);
            Assert.Equal(3, restored.Depot[0]);
            Assert.Equal(FranchiseWorldCatalog.Markets[Uk].Quota, restored.Markets[Uk].Growth);
            Assert.Equal(3, restored.Markets[Uk].PhoneLevel);
            Assert.Contains("xx", again.languages);
            Assert.Contains(again.markets, m => m.key == "atlantis" && m.growth == 3d);
        }
    }
}
