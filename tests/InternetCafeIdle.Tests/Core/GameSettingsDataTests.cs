/*
 * Tests how stored settings are normalized: values that are out of range or not offered are mapped
 * back onto ones the game accepts.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class GameSettingsDataTests
    {
        [Fact]
        public void NormalizeBringsStoredSettingsBackIntoRange()
        {
            // Every field is bad at once: an old version, a null game block, a display mode cast
            // from 7, a frame rate of 2000, a width of -5, a volume of 150 and a track of -1.
            GameSettingsData data = new GameSettingsData
            {
                version = 1,
                game = null,
                video = new DisplaySettingsData { displayMode = (DisplayModeSetting)7, targetFrameRate = 2000, width = -5 },
                sound = new SoundSettingsData { masterVolume = 150, cdPlayerTrack = -1 },
            };

            data.Normalize();

            Assert.Equal(GameSettingsData.CurrentVersion, data.version);
            Assert.NotNull(data.game);
            Assert.Equal(DisplayModeSetting.Windowed, data.video.displayMode);
            Assert.Equal(1000, data.video.targetFrameRate);
            Assert.Equal(0, data.video.width);
            Assert.Equal(100, data.sound.masterVolume);
            Assert.Equal(0, data.sound.cdPlayerTrack);
        }

        /// <summary>
        /// A stored cursor value is mapped onto one of the two cursors the game offers.
        /// </summary>
        [Theory]
        [InlineData(CursorAppearance.ClassicWhite, CursorAppearance.Classic)]
        [InlineData(CursorAppearance.HighDefinition, CursorAppearance.ClassicBlack)]
        public void CursorAppearanceNormalizesToTheTwoOfferedCursors(CursorAppearance stored, CursorAppearance expected)
        {
            Assert.Equal(expected, GamePreferencesData.NormalizeCursorAppearance(stored));
        }
    }
}
