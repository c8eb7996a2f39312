using InternetCafeIdle;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The software renderer over a live match: stages, fighters, the HUD, and the skeleton it poses.</summary>
    public class FatalFightRendererTests
    {
        private static readonly FatalFightRoster Roster = FatalFightRoster.CreateDefault();

        private static FatalFightScene SceneOf(FatalFightSim sim, FatalFightStage stage)
        {
            var scene = new FatalFightScene { Stage = stage };
            FatalFightSimView.Fill(sim, scene, 0, 1, true);
            return scene;
        }

        private static FatalFightSim NewSim()
        {
            var sim = new FatalFightSim(Roster[2], Roster[3], -5.5f, 5.5f, 3u);
            sim.Rules = new FatalFightSimRules();
            FatalFightSimRules.StartMatch(sim);
            return sim;
        }

        public static TheoryData<FatalFightStage> Stages => new TheoryData<FatalFightStage>
        {
            new FatalFightStageFlat(), new FatalFightStageRooftop(), new FatalFightStageCourtyard(), new FatalFightStageTemple(),
        };

        [Theory]
        [MemberData(nameof(Stages))]
        public void EachStageDrawsTheFightersOverIt(FatalFightStage stage)
        {
            var renderer = new FatalFightRenderer();
            FatalFightScene scene = SceneOf(NewSim(), stage);
            scene.ShowHud = false;
            scene.Fighters[0].Visible = scene.Fighters[1].Visible = false;
            renderer.Render(scene);
            Color32[] empty = (Color32[])renderer.Raster.Color.Clone();

            scene.Fighters[0].Visible = scene.Fighters[1].Visible = true;
            renderer.Render(scene);

            int changed = 0;
            for (int i = 0; i < empty.Length; i++)
            {
                if (!empty[i].Equals(renderer.Raster.Color[i])) changed++;
            }
            Assert.True(changed > 2000, "fighters cover " + changed + " pixels");
        }

        [Fact]
        public void TheHealthBarsEmptyTowardTheClock()
        {
            FatalFightSim sim = NewSim();
            var p2 = sim.Fighters[1];
            p2.Health = p2.LagHealth = p2.MaxHealth / 2;
            var renderer = new FatalFightRenderer();
            renderer.Render(SceneOf(sim, new FatalFightStageFlat()));

            Color32[] px = renderer.Raster.Color;
            int row = 12 * renderer.Raster.Width;
            // The bars are 171 wide at 394: player one's from 8, player two's from 215.
            Assert.Equal(px[row + 20], px[row + 170]);
            Assert.NotEqual(px[row + 230], px[row + 370]);
            Assert.Equal(px[row + 20], px[row + 370]);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(-1)]
        public void TheSkeletonPlantsTheFeetAndMirrorsWithTheFacing(int facing)
        {
            FatalFightFighterDef def = Roster[0].Def;
            FatalFightPose stance = def.Clip(FatalFightMove.Stand).SampleTick(0);
            var right = new FatalFightSkeleton();
            var turned = new FatalFightSkeleton();

            right.Solve(stance, def.Body, 0.5f, 0f, 1);
            turned.Solve(stance, def.Body, 0.5f, 0f, facing);

            Assert.True(turned.RFootError < 0.01f && turned.LFootError < 0.01f);
            for (int bone = 0; bone < FatalFightSkeleton.BoneCount; bone++)
            {
                Assert.Equal(0.5f + facing * (right.Bones[bone].T.X - 0.5f), turned.Bones[bone].T.X, 4);
                Assert.Equal(right.Bones[bone].T.Y, turned.Bones[bone].T.Y, 4);
            }
        }
    }
}
