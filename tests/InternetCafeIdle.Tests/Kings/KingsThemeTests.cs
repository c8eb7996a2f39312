/*
 * Loads KingsTheme against a fresh temporary StandInPlayer folder and checks it supplies both
 * fonts and one clip for each KingsSoundBoard clip name, matched by name in the same order.
 */
using System;
using System.IO;
using InternetCafeIdle;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    [Collection("Engine")]
    public class KingsThemeTests
    {
        [Fact]
        public void TheThemeHoldsTheFontsAndEveryClipTheSoundBoardNames()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "kings-theme-" + Guid.NewGuid().ToString("N")));

            KingsTheme theme = KingsTheme.Load();

            Assert.NotNull(theme.TitleFont);
            Assert.NotNull(theme.BodyFont);
            Assert.Equal(KingsSoundBoard.ClipNames, Array.ConvertAll(theme.SfxClips, c => c.name));
        }
    }
}
