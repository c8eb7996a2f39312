/*
 * Runs each of the four Shooter98 game definitions through Shooter98Game from its first screen
 * into Play by pressing Confirm on one tick in eight. It then walks the player forward and
 * renders, checking that the player moved and that cells were drawn.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Each of the four games on the Shooter98 shell: confirmed through title, menu, controls and
    /// briefing into play, where its level is drawn and the player walks.
    /// </summary>
    [Collection("Engine")]
    public class Shooter98ShellTests
    {
        [Theory]
        [InlineData("core")]
        [InlineData("hell")]
        [InlineData("flaw")]
        [InlineData("partway")]
        public void ConfirmingThroughTheShellStartsPlayOnADrawnLevel(string game)
        {
            // Maps the theory's string to its definition; any other string falls through to
            // PartWay.
            Shooter98GameDefinition def = game == "core" ? new CoreGameDefinition()
                : game == "hell" ? new HellGameDefinition()
                : game == "flaw" ? new FlawGameDefinition()
                : (Shooter98GameDefinition)new PartWayGameDefinition();
            var shell = new Shooter98Game(def, 320);

            for (int i = 0; i < 600 && shell.Screen != Shooter98GameScreen.Play; i++)
            {
                Shooter98GameInput input = Shooter98GameInput.None;
                // Confirm is pressed only on every eighth tick, so it is released between presses;
                // 600 ticks bounds the walk through the screens.
                input.Confirm = i % 8 == 0;
                shell.Tick(input);
            }
            Assert.Equal(Shooter98GameScreen.Play, shell.Screen);

            Shooter98Actor player = shell.World.Player;
            float x = player.X, z = player.Z;
            for (int i = 0; i < 20; i++)
            {
                Shooter98GameInput input = Shooter98GameInput.None;
                input.Forward = 1000;
                shell.Tick(input);
            }
            shell.Render();

            // Twenty ticks of full forward must move the player more than 0.5 units, measured as
            // the summed change in x and z.
            Assert.True(System.Math.Abs(player.X - x) + System.Math.Abs(player.Z - z) > 0.5f);
            Assert.True(shell.Renderer.CellsDrawn > 0);
        }
    }
}
