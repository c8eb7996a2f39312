/*
 * Loads the Solitaire and SyveTra themes and the CD player track list from a fresh player folder.
 * It checks that each is complete and that track 0 is followed by track 1.
 */
using System;
using System.IO;
using InternetCafeIdle;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    [Collection("Engine")]
    public class DesktopAppThemeTests
    {
        [Fact]
        public void CodeBuiltWindowsFindTheirThemesComplete()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "desktop-apps-" + Guid.NewGuid().ToString("N")));

            // The names of any missing assets are used as the assertion message.
            Assert.True(SolitaireTheme.Load().HasRequiredAssets(out string missing), missing);
            Assert.True(SyveTraTheme.Load().HasRequiredAssets(out missing), missing);
            CdPlayerTrackList tracks = CdPlayerTrackList.Load();
            Assert.True(tracks.TrackCount > 1);
            Assert.Equal(1, CdPlayerTrackList.GetNextTrackIndex(0, tracks.TrackCount));
        }
    }
}
