/*
 * Checks English text as the game fills it in: the cafe-name refusal message, two report values
 * from a GLXY licence game opened to its main menu, and the prize line shown after pressing Enter.
 * Values are matched by regex, so the format is pinned while the numbers themselves are free to
 * vary.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The English table through the running game: texts, with their values filled in.</summary>
    [Collection("Engine")]
    public class EnglishTextTests
    {
        [Fact]
        public void CafeNameRefusalsReportsAndTheGlxyPrizeLineShowEnglishWithTheirValues()
        {
            InternetCafeGameRoot root = GameStart.Boot(GameStart.NewDataFolder());
            Assert.Equal("The name can be at most 20 characters long.",
                root.StartNewGameWithCafeName("A name far longer than twenty").Message);

            LicenceGameLaunch launch = LicenceGameLaunch.OpenToMainMenu("GLXY", 2);
            // Refresh runs before TryGetKey, so the customers key is read after an update.
            launch.Context.Reports.Refresh();
            Assert.True(launch.Context.Reports.TryGetKey(ReportsService.CustomersKeyId, out ReportsKey customers));
            Assert.Matches("^0x[0-9a-f]{8} \\([0-9,]+\\)$", customers.Values.First(v => v.ValueId == "turned_away").DisplayValue);
            Assert.Matches("^\"\\$[0-9,.]+\"$", customers.Values.First(v => v.ValueId == "lifetime_customer_income").DisplayValue);

            // Enter is tapped and 40 frames run; then the first TMP text under the area that
            // starts with Prize is taken.
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Frames(40);
            string prizeLine = launch.Area.GetComponentsInChildren<TMP_Text>()
                .Select(t => t.text).First(t => t.StartsWith("Prize"));
            Assert.Matches("^Prize a minute: \\$[0-9,.]+ for a win, \\$[0-9,.]+ for a loss \\(up to [0-9]+ min\\)\\.$", prizeLine);
        }
    }
}
