using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// CORE played through the Shooter98 shell: from the title to the mission, and the run the
    /// shell reports for the prize once the chamber has fallen.
    /// </summary>
    public class CoreGameRunTests
    {
        [Fact]
        public void ARunFromTheTitleEndsWhenTheChamberFallsAndIsReportedCompleted()
        {
            Shooter98GameRunResult reported = null;
            var options = new Shooter98GameOptions { AwardPrize = r => { reported = r; return null; } };
            var game = new Shooter98Game(new CoreGameDefinition(), 320, options);
            var confirm = Shooter98GameInput.None;
            confirm.Confirm = true;
            for (int i = 0; i < 2000 && game.Screen != Shooter98GameScreen.Play; i++)
            {
                game.Tick(i % 2 == 0 ? confirm : Shooter98GameInput.None);
                game.Render();
            }
            Assert.Equal(Shooter98GameScreen.Play, game.Screen);
            // the street, the machines and the status bar, not a blank frame
            Assert.True(new System.Collections.Generic.HashSet<byte>(game.Renderer.Raster.Color).Count > 16);

            var sim = game.World.Sim;
            Shooter98Actor core = null;
            foreach (var a in sim.Actors)
                if (a.Active && a.Kind == CoreChamber.Kind) core = a;
            core.Armour = 0;
            sim.Damage(core, core.Health, game.World.Player.Index);
            for (int i = 0; i < 400 && game.Screen == Shooter98GameScreen.Play; i++)
            {
                game.Tick(Shooter98GameInput.None);
                game.Render();
            }

            Assert.Equal(Shooter98GameScreen.LevelEnd, game.Screen);
            Assert.True(reported.Completed);
        }
    }
}
