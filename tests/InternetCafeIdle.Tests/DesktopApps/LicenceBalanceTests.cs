using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class LicenceBalanceTests
    {
        /// <summary>
        /// Null for an unknown key, so a test then fails on a null reference.
        /// </summary>
        private static LicenceTitleDefinition Title(string key)
        {
            foreach (LicenceTitleDefinition title in LicenceBalance.Titles)
            {
                if (title.Key == key)
                {
                    return title;
                }
            }

            return null;
        }

        [Theory]
        [InlineData(LicenceEdition.Shareware, 3_000_000.0, 0.24f, "licences.edition.shareware")]
        [InlineData(LicenceEdition.Retail, 21_600_000.0, 0.48f, "licences.edition.retail")]
        [InlineData(LicenceEdition.LanLicence, 6_300_000_000.0, 0.84f, "licences.edition.lan")]
        [InlineData(LicenceEdition.GoldEdition, 180_000_000_000.0, 1.44f, "licences.edition.gold")]
        public void EditionLadderScalesPriceAndBonus(LicenceEdition edition, double price, float bonus, string nameKey)
        {
            LicenceTitleDefinition title = Title("NETVOYAGER4");
            // The tolerance is relative to the price: a billionth of it.
            Assert.Equal(price, LicenceBalance.GetEditionPrice(title, (int)edition).ToDouble(), price * 1e-9);
            Assert.Equal(bonus, LicenceBalance.GetEditionBonus(title, (int)edition), 4);
            Assert.Equal(nameKey, LicenceBalance.GetEditionNameKey((int)edition));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(5)]
        public void EditionsOutsideTheLadderCostAndGiveNothing(int edition)
        {
            LicenceTitleDefinition title = Title("KINGS");
            // Indices 0 and 5 are outside the ladder, so they give zero price, zero bonus and an
            // empty name key.
            Assert.Equal(BigDouble.Zero, LicenceBalance.GetEditionPrice(title, edition));
            Assert.Equal(0f, LicenceBalance.GetEditionBonus(title, edition));
            Assert.Equal(string.Empty, LicenceBalance.GetEditionNameKey(edition));
        }

        [Theory]
        [InlineData("NETVOYAGER4", false)]
        [InlineData("IRCLOUNGE", false)]
        [InlineData("CORE", false)]
        [InlineData("KINGS", true)]
        [InlineData("FATALFIGHT", true)]
        public void OnlyGameGenresCountAsGames(string key, bool isGame)
        {
            // Of these keys only KINGS and FATALFIGHT count as games. CORE does not.
            Assert.Equal(isGame, Title(key).IsGame);
        }
    }
}
