/*
 * Runs each Shooter98 game definition through the start-up sequence in Start, then checks the
 * world by stepping, damaging and rendering it. Start loads the definition, builds the first
 * level's grid and sim, and applies the difficulty. It then places the player and the
 * skill-filtered spawns and runs the level's optional Populate hook. FinalTarget and MoverTagged
 * find actors and movers in the running sim, so tests can kill the final target and see which
 * movers left home.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// HELL, FLAW and PARTWAY as the Shooter98 shell starts a level of theirs: the definition is
    /// loaded, its grid built, the sim set up, the player and the level's spawns placed, the level
    /// populated; then the sim runs. The final target's death opens the way out.
    /// </summary>
    [Collection("Engine")]
    public class ShooterGamesWorldTests
    {
        /// <summary>
        /// Any id but "hell" or "flaw" yields PARTWAY.
        /// </summary>
        private static Shooter98GameDefinition Definition(string id)
        {
            switch (id)
            {
                case "hell": return new HellGameDefinition();
                case "flaw": return new FlawGameDefinition();
                default: return new PartWayGameDefinition();
            }
        }

        // The steps Shooter98Game.BuildWorld takes for the first level at a difficulty.
        private static Shooter98GameWorld Start(Shooter98GameDefinition def, int skill)
        {
            def.Load(320);
            Shooter98GameLevel level = def.Levels[0];
            Shooter98GameDifficulty d = def.Difficulties[skill];
            Shooter98Level grid = level.BuildGrid();
            var sim = new Shooter98Sim(grid, def.SimConfig(), 7);
            def.SetupSim(sim, d);
            Shooter98Actor player = def.SpawnPlayer(sim, level, d);
            var world = new Shooter98GameWorld { Sim = sim, Level = grid, Player = player, LevelDef = level, Difficulty = d };
            foreach (Shooter98GameSpawn s in level.Spawns)
            {
                // A spawn is kept only when its Skills mask shares the difficulty's bit: Skills
                // 0b011 appears at bit 0b010, not at 0b100.
                if ((s.Skills & d.SkillBit) == 0) continue;
                // Yaw converts from degrees to radians (90 becomes about 1.5708), and a negative
                // return from Spawn is not counted.
                if (def.FindEnemy(s.Enemy).Spawn(sim, s.X, s.Z, s.YawDeg * 0.017453292f) >= 0) world.SpawnedEnemies++;
            }
            level.Populate?.Invoke(world);
            return world;
        }

        /// <summary>
        /// Scans kinds in definition order, skipping those not flagged FinalTarget, and returns the
        /// first active actor of a flagged kind, or null when none is active.
        /// </summary>
        private static Shooter98Actor FinalTarget(Shooter98GameDefinition def, Shooter98Sim sim)
        {
            foreach (Shooter98GameEnemyKind k in def.Enemies)
            {
                if (!k.FinalTarget) continue;
                foreach (Shooter98Actor a in sim.Actors)
                    if (a != null && a.Active && a.Kind == k.Kind) return a;
            }
            return null;
        }

        /// <summary>
        /// Returns null when no mover has the tag, so callers reading AtHome would throw rather
        /// than fail an assertion.
        /// </summary>
        private static Shooter98Mover MoverTagged(Shooter98Sim sim, int tag)
        {
            foreach (Shooter98Mover m in sim.Movers)
                if (m != null && m.Tag == tag) return m;
            return null;
        }

        [Theory]
        [InlineData("hell")]
        [InlineData("flaw")]
        [InlineData("partway")]
        public void TheLevelStartsWithItsEnemiesAndAFinalTargetAndRunsTenSeconds(string id)
        {
            Shooter98GameDefinition def = Definition(id);
            Shooter98GameWorld w = Start(def, 1);
            Assert.True(w.SpawnedEnemies > 1);
            Assert.NotNull(FinalTarget(def, w.Sim));
            // TickRate steps are one simulated second, so this runs ten seconds with no input.
            for (int i = 0; i < Shooter98SimConfig.TickRate * 10; i++) w.Sim.Step();
            Assert.True(w.Player.Alive);
            Assert.NotNull(FinalTarget(def, w.Sim));
        }

        [Theory]
        [InlineData(0, 450)]
        [InlineData(1, 600)]
        [InlineData(2, 750)]
        public void HellBreachmawHealthFollowsTheDifficulty(int skill, int health)
        {
            var def = new HellGameDefinition();
            Shooter98GameWorld w = Start(def, skill);
            Assert.Equal(health, FinalTarget(def, w.Sim).Health);
        }

        [Fact]
        public void HellBreachmawDeathRaisesTheExitFlagAndOpensTheRockDoor()
        {
            var def = new HellGameDefinition();
            Shooter98GameWorld w = Start(def, 1);
            Shooter98Sim sim = w.Sim;
            // Nonzero means a required flag is unset: with ExitRequiresFlags 0b10 and GoalFlags 0
            // the result is 0b10, and after the flag is raised it is 0.
            Assert.NotEqual(0, def.LevelDef.ExitRequiresFlags & ~sim.GoalFlags);
            Shooter98Actor maw = FinalTarget(def, sim);
            // Damage equal to current health kills the target in one call, credited to the
            // player's index.
            sim.Damage(maw, maw.Health, w.Player.Index);
            Assert.Equal(0, def.LevelDef.ExitRequiresFlags & ~sim.GoalFlags);
            def.MessageKey(default(Shooter98SimEvent));
            // A second of steps lets the door start moving; AtHome false only means it has left
            // its resting position.
            for (int i = 0; i < Shooter98SimConfig.TickRate; i++) sim.Step();
            Assert.False(MoverTagged(sim, HellLevelBore.TagRockDoor).AtHome);
        }

        [Fact]
        public void FlawGateDeathRaisesTheGoalFlagAndOpensTheDoorsWaitingOnIt()
        {
            var def = new FlawGameDefinition();
            Shooter98GameWorld w = Start(def, 1);
            Shooter98Sim sim = w.Sim;
            Shooter98Actor gate = FinalTarget(def, sim);
            sim.Damage(gate, gate.Health, w.Player.Index);
            Assert.NotEqual(0, sim.GoalFlags & (1 << FlawBrains.GoalFlag));
            def.MessageKey(default(Shooter98SimEvent));
            for (int i = 0; i < Shooter98SimConfig.TickRate; i++) sim.Step();
            // Only movers of the first FLAW level that are keyed to the goal flag are checked;
            // others may stay home.
            FlawLevelDef level = FlawLevels.All[0];
            foreach (FlawMoverSpec m in level.Movers)
                if (m.OpenOnFlag == FlawBrains.GoalFlag)
                    Assert.False(MoverTagged(sim, m.Tag).AtHome);
        }
    
        [Theory]
        [InlineData("hell")]
        [InlineData("flaw")]
        [InlineData("partway")]
        public void TheHeldWeaponIsDrawnOverTheWorldAndSwitchingLowersIt(string id)
        {
            Shooter98GameDefinition def = Definition(id);
            Shooter98GameWorld w = Start(def, 1);
            var renderer = new Shooter98Renderer();
            def.ConfigureRenderer(renderer);
            var camera = new Shooter98Camera();
            camera.Set(w.Player.X, w.Player.EyeHeight, w.Player.Z, w.Player.Yaw);
            // Draws the level and the weapon for one switch tick and returns a copy of the color
            // buffer, so later drawing into the raster cannot alter it.
            byte[] Draw(int switchTick)
            {
                renderer.Begin(camera, def.Palette);
                renderer.DrawLevel(w.Level);
                var frame = new Shooter98GameFrame
                {
                    Renderer = renderer, Camera = camera, World = w, WeaponSlot = 0, SwitchTick = switchTick,
                    Looks = new Shooter98GameActorLook[0],
                };
                def.DrawWorld(frame);
                return (byte[])renderer.Raster.Color.Clone();
            }
            // Tick 3 is treated as mid-switch and -1 as held; bare has the level drawn without
            // DrawWorld.
            byte[] lowered = Draw(3);
            renderer.Begin(camera, def.Palette);
            renderer.DrawLevel(w.Level);
            byte[] bare = (byte[])renderer.Raster.Color.Clone();
            byte[] held = Draw(-1);
            // The lower right quarter, where the weapon rests.
            int changed = 0, changedLowered = 0, width = renderer.Raster.Width, height = bare.Length / width;
            // The raster is row-major, so height is length over width; at 320 by 200 the loop
            // covers x 160 to 319 and y 100 to 199.
            for (int y = height / 2; y < height; y++)
                for (int x = width / 2; x < width; x++)
                {
                    if (held[y * width + x] != bare[y * width + x]) changed++;
                    if (lowered[y * width + x] != bare[y * width + x]) changedLowered++;
                }
            Assert.True(changed > 200);
            Assert.True(changedLowered < changed);
        }
    
        // FLAW's HUD reads ammo type 0 as spent two rounds a shot (the twinbore's both barrels).
        [Theory]
        [InlineData(FlawWeaponTable.Twinbore, FlawWeaponTable.AmmoShells, 2)]
        [InlineData(FlawWeaponTable.Mortar, FlawWeaponTable.AmmoEmbers, 1)]
        public void FlawWeaponsSpendTheRoundsTheHudCounts(int weapon, int ammoType, int spent)
        {
            var def = new FlawGameDefinition();
            Shooter98GameWorld w = Start(def, 1);
            Shooter98Actor p = w.Player;
            p.WeaponsOwned |= 1 << weapon;
            p.Ammo[ammoType] = 10;
            w.Sim.SelectWeapon(p, weapon);
            for (int i = 0; i < Shooter98SimConfig.TickRate; i++) w.Sim.Step();
            // Input is cleared so Fire is the only button down on the single firing step, which
            // fires one shot.
            p.Input = Shooter98SimInput.None;
            p.Input.Buttons = Shooter98SimInput.Fire;
            w.Sim.Step();
            Assert.Equal(10 - spent, p.Ammo[ammoType]);
        }
    }
}
