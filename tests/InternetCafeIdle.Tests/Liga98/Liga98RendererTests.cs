/*
 * Renders one frame for every value of the action enum, each time giving player 1 the pose mapped
 * from that action, then checks that players were drawn. Begin ties the bridge to the match and
 * the render state before any frame is drawn.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    [Collection("Engine")]
    public class Liga98RendererTests
    {
        [Fact]
        public void EveryMatchActionIsDrawnWithAPose()
        {
            var match = new Liga98Match(new Liga98MatchSettings { HalfSeconds = 5f });
            var state = new Liga98RenderState();
            var bridge = new Liga98RenderBridge();
            var renderer = new Liga98MatchRenderer();
            var raster = new Dunk98Raster();
            bridge.Begin(match, state);
            foreach (Liga98Action action in System.Enum.GetValues(typeof(Liga98Action)))
            {
                state.Pose[1] = Liga98RenderBridge.PoseOf(action);
                renderer.Render(raster, state, 1f / 60f);
            }

            Assert.True(renderer.PlayersDrawn > 0);
        }
    }
}
