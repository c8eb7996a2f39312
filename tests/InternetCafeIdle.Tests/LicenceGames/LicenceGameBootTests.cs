/*
 * Checks that four licence games, each bought to the full edition with two BuyEdition calls and
 * opened through the host, go Boot, then Title, then MainMenu. It also checks that each game's
 * Controls page returns to the main menu. The screen names come from LicenceGameLaunch.ScreenName,
 * which reads the debug screen of whichever view the host holds.
 */
using InternetCafeIdle;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>Each licence game opened through LicenceGameHost boots to its title and main menu, and its controls page.</summary>
    [Collection("Engine")]
    public class LicenceGameBootTests
    {
        [Theory]
        [InlineData("CALDARA")]
        [InlineData("FATALFIGHT")]
        [InlineData("LIGA98")]
        [InlineData("RPM")]
        public void BootLeadsToTheTitleAndMainMenu(string titleKey)
        {
            LicenceGameLaunch launch = LicenceGameLaunch.StartCafe();
            launch.BuyEdition(titleKey);
            launch.BuyEdition(titleKey);
            Assert.True(launch.Open(titleKey));
            LicenceGameLaunch.Frames(2);
            Assert.Equal("Boot", launch.ScreenName);
            // 200 frames is about 6.7 s at 1/30 s, twice the wait the KINGS boot test uses before
            // checking for the title.
            LicenceGameLaunch.Frames(200);
            Assert.Equal("Title", launch.ScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("MainMenu", launch.ScreenName);
        }

        /// <summary>The arrow presses that bring each main menu's cursor to Controls.</summary>
        [Theory]
        [InlineData("CALDARA", Key.DownArrow, 2)]
        [InlineData("FATALFIGHT", Key.UpArrow, 2)]
        [InlineData("LIGA98", Key.DownArrow, 1)]
        [InlineData("RPM", Key.DownArrow, 1)]
        public void ControlsPageReturnsToTheMainMenu(string titleKey, Key arrow, int presses)
        {
            LicenceGameLaunch launch = LicenceGameLaunch.OpenToMainMenu(titleKey, 2);
            // Counts arrow taps from each main menu's default row. FATALFIGHT reaches Controls
            // going up twice, CALDARA going down twice, and LIGA98 and RPM going down once.
            for (int i = 0; i < presses; i++)
            {
                LicenceGameLaunch.Tap(arrow);
            }

            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Controls", launch.ScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("MainMenu", launch.ScreenName);
        }
    }
}
