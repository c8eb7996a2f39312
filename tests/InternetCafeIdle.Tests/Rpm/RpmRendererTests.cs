using InternetCafeIdle;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The software renderer draws the grid ahead of the player's car, and the hud over it.</summary>
    public class RpmRendererTests
    {
        private static int Changed(Color32[] a, Color32[] b, int width, int minX, int maxX, int minY, int maxY)
        {
            int changed = 0;
            for (int i = 0; i < a.Length; i++)
            {
                int x = i % width, y = i / width;
                if (x >= minX && x <= maxX && y >= minY && y <= maxY
                    && (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b))
                {
                    changed++;
                }
            }
            return changed;
        }

        [Fact]
        public void GridCarsAndHudAreDrawn()
        {
            var track = RpmTrackSaltcliff.Create();
            var table = new RpmCarTable();
            var race = new RpmRace(track, table);
            race.Start(0, 5u);
            race.Step(default);
            var scene = RpmSceneRenderer.ForSaltcliff(track);
            var raster = new Dunk98Raster(Dunk98Raster.DefaultWidth);
            int w = raster.Width;

            scene.CarDrawer = null;
            scene.Render(raster, race, race.PlayerIndex, 0f);
            Color32[] empty = (Color32[])raster.Color.Clone();
            scene.CarDrawer = RpmCarArt.Draw;
            scene.Render(raster, race, race.PlayerIndex, 0f);
            Color32[] cars = (Color32[])raster.Color.Clone();

            // The player starts at the back, so all four cars are in view.
            Assert.Equal(RpmRace.CarCount, scene.CarsDrawn);
            Assert.True(Changed(empty, cars, w, 0, w, 0, RpmUiLayout.Height) > 500);

            RpmHudArt.Draw(raster, 0f, race.Player.Rpm, race.Player.Spec.RedlineRpm, 1, 4, 4, 1, 3, 0, 0, 0, 3);
            RpmHudMap.Draw(raster, race);
            // The course map in the lower left and the tachometer in the lower right.
            Assert.True(Changed(cars, raster.Color, w, 8, 8 + RpmHudMap.Size, RpmUiLayout.Height - 8 - RpmHudMap.Size, RpmUiLayout.Height) > 50);
            Assert.True(Changed(cars, raster.Color, w, w - 72, w - 8, 168, 232) > 200);
        }
    }
}
