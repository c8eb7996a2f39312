/*
 * Builds a CoreGameDefinition, loads it and starts a Shooter98Sim on its first level and second
 * difficulty, then checks the definition's level-end rule, its message for a refused use at the
 * blast door, and geometry from its machine and prop meshes. Start is shared by the simulation
 * tests; the mesh tests build their meshes from CorePalette.Create without a simulation.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The CORE definition as the Shooter98 shell uses it: its level end rule, the line it
    /// prints at the sealed blast door, and the prop and machine meshes it loads.
    /// </summary>
    public class CoreGameDefinitionTests
    {
        /// <summary>
        /// Load runs before Levels and Difficulties are read; the sim gets the level's grid, the
        /// definition's config and the fixed value 7, then SetupSim runs before the player is
        /// spawned with the same difficulty.
        /// </summary>
        private static Shooter98Sim Start(CoreGameDefinition def, out Shooter98Actor player)
        {
            def.Load(320);
            var level = def.Levels[0];
            var d = def.Difficulties[1];
            var sim = new Shooter98Sim(level.BuildGrid(), def.SimConfig(), 7);
            def.SetupSim(sim, d);
            player = def.SpawnPlayer(sim, level, d);
            return sim;
        }

        [Theory]
        [InlineData(false, true, false)]
        [InlineData(true, false, false)]
        [InlineData(true, true, true)]
        public void LevelEndsWhenThePlayerFallsAfterTheChamber(bool chamberDead, bool playerDead, bool complete)
        {
            var def = new CoreGameDefinition();
            var sim = Start(def, out var player);
            // Spawns the chamber at mission column 19, row 5.5, and looks it up by the index
            // SpawnChamber returns.
            var core = sim.Actors[CoreLevelMission.SpawnChamber(sim, def.Mission.X(19f), def.Mission.Z(5.5f), 0f)];
            if (chamberDead)
            {
                // Armour is zeroed before dealing damage equal to the chamber's full health, so
                // that damage is expected to kill it.
                core.Armour = 0;
                sim.Damage(core, core.Health, player.Index);
            }
            if (playerDead) sim.Damage(player, player.Health, core.Index);
            // Per the three cases, only a dead chamber together with a dead player completes the
            // level.
            Assert.Equal(complete, def.IsLevelComplete(sim));
        }

        [Theory]
        [InlineData(19f, 13.55f, CoreGameDefinition.MsgBlastSealed)]
        [InlineData(19f, 30f, null)]
        public void RefusedUseAtTheBlastDoorSaysItIsSealed(float col, float row, string key)
        {
            var def = new CoreGameDefinition();
            Start(def, out var player);
            // A failed use by the player at column 19, row 13.55 is expected to map to the sealed
            // message; the same event at row 30 maps to no message.
            var e = new Shooter98SimEvent
            {
                Kind = Shooter98EventKind.UseFail, Actor = player.Index,
                X = def.Mission.X(col), Z = def.Mission.Z(row),
            };
            Assert.Equal(key, def.MessageKey(in e));
        }

        [Fact]
        public void ScaledTurretTopSamplesTheSameArtAsUnscaled()
        {
            var art = CorePalette.Create().Machines;
            // Twelve floats form six (x, z) points of a hexagonal profile.
            float[] hex = { 0f, 0.46f, 0.38f, 0.22f, 0.38f, -0.3f, 0f, -0.42f, -0.38f, -0.3f, -0.38f, 0.22f };
            var one = new CoreMachineMesh(art);
            var big = new CoreMachineMesh(art, CoreMachineCarrier.Scale);
            foreach (var mm in new[] { one, big })
            {
                var band = CoreMachinePaint.Flat(art.S(3));
                // The same frustum, with the turret-top texture and flat bands, is drawn into the
                // unscaled and the scaled mesh.
                mm.Frustum(0f, 0f, 0f, 0.3f, 0.8f, hex, CoreMachinePaint.Tex(CoreMachineArt.TurretTop),
                    default(CoreMachinePaint), band, band, band, band, band, band);
            }
            float[] a = one.Mesh.Finish().TriUv, b = big.Mesh.Finish().TriUv;
            Assert.Equal(a.Length, b.Length);
            // UVs must match to 3 decimal places, so scaling changes geometry but not texture
            // sampling.
            for (int i = 0; i < a.Length; i++) Assert.Equal(a[i], b[i], 3);
        }

        [Fact]
        public void BarrierEndCapCoversOnlyItsProfile()
        {
            var m = new CoreLevelProps(CorePalette.Create()).Barrier;
            // The jersey profile's area in (z, y) is 0.2424; the +x cap's triangles must add up to it.
            float area = 0f;
            for (int t = 0; t < m.TriangleCount; t++)
            {
                int a = m.Index[t * 3], b = m.Index[t * 3 + 1], c = m.Index[t * 3 + 2];
                // Skips any triangle with a vertex below x = 1, keeping only the cap at the +x
                // end.
                if (m.VX[a] < 1f || m.VX[b] < 1f || m.VX[c] < 1f) continue;
                // Half the absolute cross product in the (z, y) plane is the triangle's area.
                area += System.Math.Abs((m.VZ[b] - m.VZ[a]) * (m.VY[c] - m.VY[a]) - (m.VY[b] - m.VY[a]) * (m.VZ[c] - m.VZ[a])) * 0.5f;
            }
            Assert.Equal(0.2424f, area, 4);
        }
    }
}
