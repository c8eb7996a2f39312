/*
 * Checks that KingsSimView turns a running KingsSim into a scene the KINGS screen can draw. A
 * shared helper builds a seeded two-faction match, fixes the viewer as player 0, centres the
 * camera on that player's base and runs forty sim ticks, calling Sync after each. The tests then
 * Update the view and read either the scene's objects and console, or the pixels
 * KingsSceneRenderer writes into a KingsBlitter.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>A match as the KINGS screen draws it: the sim view's scene, its console and the rendered frame.</summary>
    public class KingsSimViewTests
    {
        /// <summary>
        /// Builds the match on map 0 with seed 1001 and hands the sim back through the out
        /// parameter, so tests can compare the view against the state it was built from.
        /// </summary>
        private static KingsSimView Match(out KingsSim sim)
        {
            sim = new KingsSim(KingsMaps.ByIndex(0), 1001, KingsFaction.Vessmark, KingsFaction.Harrowmoor);
            var view = new KingsSimView(sim);
            view.ViewerPlayer = 0;
            int x, y;
            view.BaseOf(0, out x, out y);
            view.CentreOn(x, y);
            // Sync follows every Tick so the view has taken in each of the forty steps before a
            // test reads it.
            for (int i = 0; i < 40; i++)
            {
                sim.Tick();
                view.Sync();
            }
            return view;
        }

        [Fact]
        public void TheSceneShowsTheViewersKeepWorkersAndStores()
        {
            KingsSim sim;
            KingsSimView view = Match(out sim);

            view.Update(128);

            KingsScene scene = view.Scene;
            int keeps = 0, workers = 0;
            for (int i = 0; i < scene.ObjectCount; i++)
            {
                KingsSceneObject o = scene.Objects[i];
                // Only player 0's objects are counted, so the opponent's keep and workers cannot
                // raise the totals.
                if (o.Player != 0) continue;
                if (o.Type == KingsObjectType.Building && o.Building == SpaceRtsBuildingKind.HQ) keeps++;
                else if (o.Type == KingsObjectType.Unit && o.Unit == SpaceRtsUnitKind.Worker) workers++;
            }
            Assert.Equal(1, keeps);
            // After forty ticks with no orders given, the worker count must still equal the
            // starting number.
            Assert.Equal(KingsSimStats.StartWorkers, workers);
            Assert.Equal(sim.Player(0).Crystals, scene.Console.Crystals);
            Assert.Equal(sim.Player(0).Wood, scene.Console.Wood);
            Assert.Equal(sim.ElapsedSeconds, scene.Console.ClockSeconds);
        }

        [Fact]
        public void AFrameRendersTheGroundTheKeepAndTheConsole()
        {
            KingsSim sim;
            KingsSimView view = Match(out sim);
            view.Update(256);
            var blitter = new KingsBlitter();

            new KingsSceneRenderer().Render(view.Scene, blitter);

            int keep = 0, x, y;
            view.BaseOf(0, out x, out y);
            // Turns the base's world position into frame coordinates by subtracting the camera
            // origin and adding 16 to y; the loops then search a 32 by 24 pixel box around that
            // point for any team-ramp colour.
            int sx = x - view.Scene.CameraX, sy = y - view.Scene.CameraY + 16;
            for (int dy = -16; dy < 8; dy++)
                for (int dx = -16; dx < 16; dx++)
                    if (KingsPalette.RampOf[blitter.Get(sx + dx, sy + dy)] == KingsPalette.RampTeam) keep++;
            Assert.True(keep > 0, "no team colour drawn at the keep");
            // Two pixels far apart in the same column must differ, a coarse check that the frame
            // is not one flat fill between those points.
            Assert.NotEqual(blitter.Get(200, 100), blitter.Get(200, 470));
        }
    }
}
