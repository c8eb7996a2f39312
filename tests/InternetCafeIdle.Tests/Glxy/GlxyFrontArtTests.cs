/*
 * Checks two things about the GLXY front screens, each drawn into a fresh SpaceRtsBlitter and read
 * back pixel by pixel. The setup screen must show a different map preview for every map, and the
 * title must use palette index 16 with a palette that differs from the game palette at that index.
 */
using System.Collections.Generic;
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>GLXY's front screens as palette pictures: the setup preview follows the chosen map.</summary>
    public class GlxyFrontArtTests
    {
        [Fact]
        public void TheSetupScreenShowsADifferentPreviewForEachMap()
        {
            // Holds one sampled preview string per map, so two maps that sample the same collapse
            // into one entry.
            var seen = new HashSet<string>();
            for (int map = 0; map < SpaceRtsMaps.Count; map++)
            {
                var b = new SpaceRtsBlitter();
                // Everything but the map index stays fixed across the loop, so any difference in
                // the sampled area comes from the chosen map.
                SpaceRtsFrontArt.DrawSetup(b, 0, map, SpaceRtsFaction.Thalassin, false, false, false, true);
                var preview = new System.Text.StringBuilder();
                // Samples every 7th pixel over rows 80 to 259 and over a band that starts 24
                // pixels right of SetupRightX, and turns each palette index into a char so the
                // preview becomes one string.
                for (int y = 80; y < 260; y += 7)
                    for (int x = SpaceRtsFrontArt.SetupRightX + 24; x < SpaceRtsFrontArt.SetupRightX + 210; x += 7)
                        preview.Append((char)b.Get(x, y));
                seen.Add(preview.ToString());
            }

            // The count falls short of SpaceRtsMaps.Count if any two maps give the same sampled
            // string.
            Assert.Equal(SpaceRtsMaps.Count, seen.Count);
        }

        [Fact]
        public void TheTitleDrawsTheCoverInItsOwnPalette()
        {
            var b = new SpaceRtsBlitter();
            SpaceRtsFrontArt.DrawTitle(b);

            Assert.Contains((byte)16, b.Pixels);
            // Index 16 is drawn, and the title palette maps it to a different colour than
            // SpaceRtsPalette.Colors does.
            Assert.NotEqual(SpaceRtsPalette.Colors[16], SpaceRtsFrontArt.TitlePalette()[16]);
        }
    }
}
