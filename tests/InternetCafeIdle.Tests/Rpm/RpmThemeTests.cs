using System.IO;
using InternetCafeIdle;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The theme asset the game opens with: its fonts, and every clip the sound board looks up by name.</summary>
    [Collection("Engine")]
    public class RpmThemeTests
    {
        [Fact]
        public void ThemeSuppliesFontsAndEveryClip()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "rpm-theme-" + Path.GetRandomFileName()));
            RpmTheme theme = RpmTheme.Load();
            Assert.NotNull(theme);
            Assert.NotNull(theme.TitleFont);
            Assert.NotNull(theme.BodyFont);

            var board = new RpmSoundBoard(new GameObject("Rpm").transform, theme);
            Assert.Equal(RpmTheme.ClipNames().Length, board.ClipsFound);
        }
    }
}
