using InternetCafeIdle;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The software renderer draws a posed player where the camera sees him.</summary>
    [Collection("Engine")]
    public class Dunk98RendererTests
    {
        private static int Changed(Color32[] a, Color32[] b, int minX, int maxX)
        {
            int changed = 0;
            for (int i = 0; i < a.Length; i++)
            {
                int x = i % Dunk98Raster.DefaultWidth;
                if (x >= minX && x <= maxX && (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b))
                {
                    changed++;
                }
            }
            return changed;
        }

        [Fact]
        public void PlayerAppearsAtHisProjectedSpotAndBigHeadsGrowHim()
        {
            Dunk98TeamDef team = Dunk98Teams.All[0];
            Dunk98PlayerDef def = team.Players[0];
            var renderer = new Dunk98Renderer(Dunk98MatchPresenter.KitFor(team, false).Trim);
            var scene = new Dunk98Scene { BallVisible = false, PlayerCount = 0 };
            renderer.Render(scene);
            Color32[] empty = (Color32[])renderer.Raster.Color.Clone();

            Dunk98PlayerState player = scene.Players[0];
            player.Model = new Dunk98PlayerModel(Dunk98MatchPresenter.KitFor(team, false), Dunk98MatchPresenter.Rgb(def.Skin),
                Dunk98MatchPresenter.Rgb(def.Hair), def.Number, def.Scale, def.HairStyle);
            player.Position = new Dunk98Vec3(-4f, 0f, 0f);
            player.Pose = Dunk98Clips.Get(Dunk98ClipId.Stand).Sample(0f);
            scene.PlayerCount = 1;
            renderer.Render(scene);
            Color32[] normal = (Color32[])renderer.Raster.Color.Clone();
            renderer.BigHeads = true;
            renderer.Render(scene);

            Assert.True(renderer.Raster.Project(new Dunk98Vec3(-4f, 1f, 0f), out float sx, out _));
            int x = (int)sx;
            Assert.True(Changed(empty, normal, x - 25, x + 25) > 100);
            Assert.Equal(0, Changed(empty, normal, x + 60, Dunk98Raster.DefaultWidth) + Changed(empty, normal, 0, x - 60));
            Assert.True(Changed(empty, renderer.Raster.Color, 0, Dunk98Raster.DefaultWidth) > Changed(empty, normal, 0, Dunk98Raster.DefaultWidth));
        }

        [Fact]
        public void DepthTestedLineDrawsOnAClearedFrame()
        {
            var raster = new Dunk98Raster();
            raster.Clear(new Color32(0, 0, 0, 255));
            raster.Line2D(10f, 100f, 0.5f, 1f, 100f, 100f, 0.5f, 1f, new Color32(255, 255, 255, 255), Dunk98Raster.FlagDepthTest);

            Assert.Equal(255, raster.Color[100 * raster.Width + 50].r);
        }
    }
}
