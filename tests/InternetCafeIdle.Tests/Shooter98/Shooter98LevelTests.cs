/*
 * Builds a small Shooter98 corridor from text rows and renders it with a fullbright palette, so
 * each pixel keeps its texture's index. It then checks what the renderer, the simulation and the
 * level lookups do with it. Build is also used by Shooter98RulesTests. The tests cover sky versus
 * ceiling, a door mover that rebakes cell quads, light rows, step climbing, each game's authored
 * rule checks, and numbers stamped on the raster.
 */
using System.Collections.Generic;
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The Shooter98 grid level as the games build it: parsed rows, baked quads the renderer
    /// draws, and movers that bake their cells again through the simulation.
    /// </summary>
    [Collection("Engine")]
    public class Shooter98LevelTests
    {
        /// <summary>
        /// Each surface gets its own palette index, so a sampled pixel shows which surface was
        /// drawn; Background is what the renderer leaves where nothing is drawn, as the sky case
        /// shows.
        /// </summary>
        private const byte WallInk = 10, FloorInk = 20, CeilingInk = 30, DoorInk = 40, Background = 50;

        // A corridor three cells deep between solid walls, with a door cell 'd' in its middle.
        private static readonly string[] Corridor = { "###", "#.#", "#d#", "#.#", "###" };

        internal static Shooter98Level Build(bool sky)
        {
            // The array order fixes the indices that the cell defs use: 0 is wall, 1 floor, 2
            // ceiling and 3 door.
            var textures = new[]
            {
                new Shooter98Texture(64, 64, WallInk), new Shooter98Texture(64, 64, FloorInk),
                new Shooter98Texture(64, 64, CeilingInk), new Shooter98Texture(64, 64, DoorInk),
            };
            var open = new Shooter98CellDef { Floor = 0f, Ceiling = 3f, Sky = sky, FloorTex = 1, CeilingTex = 2, WallTex = 0 };
            // The door cell is the open cell plus upper texture 3 and Peg 1, so it looks like the
            // corridor until a mover lowers its ceiling.
            var door = open.Clone();
            door.UpperTex = 3;
            door.Peg = 1;
            var legend = new Shooter98CellLegend()
                .Map('#', new Shooter98CellDef { Solid = true, WallTex = 0 })
                .Map('.', open)
                .Map('d', door);
            // The coordinates below treat each cell as 2 units: x 3 is the middle of column 1, and
            // cell row r spans z 2r to 2r+2 counted from the near edge.
            Shooter98Level level = Shooter98Level.Parse(Corridor, legend, textures, 2f);
            // Build bakes the per-cell quads (CellQuadCount) that the renderer draws; it must run
            // after Parse and again after any edit, such as the raised floor below.
            level.Build();
            return level;
        }

        // Every colour fullbright, so a pixel keeps its texture's index whatever the light.
        private static byte[] Render(Shooter98Level level, float z)
        {
            var builder = new Shooter98PaletteBuilder();
            // Indices 0 through 50 are added as fullbright, which covers every ink and Background.
            for (int i = 0; i <= Background; i++) builder.AddFullbright((uint)(i * 0x010203));
            var renderer = new Shooter98Renderer { Background = Background };
            var camera = new Shooter98Camera();
            // The camera sits in the middle column at depth z and looks down the corridor toward
            // the far wall.
            camera.Set(3f, 1.5f, z, 0f);
            renderer.Begin(camera, builder.Build(8));
            renderer.DrawLevel(level);
            return renderer.Raster.Color;
        }

        private static byte Pixel(byte[] color, int x, int y)
        {
            // Color is row-major with DefaultWidth pixels per row.
            return color[y * Shooter98Raster.DefaultWidth + x];
        }

        [Theory]
        [InlineData(false, CeilingInk)]
        [InlineData(true, Background)]
        public void LookingDownTheCorridorShowsWallFloorAndCeilingOrSky(bool sky, byte above)
        {
            Shooter98Level level = Build(sky);
            // The door cell is open (its ceiling is the corridor's) until a mover closes it.
            byte[] color = Render(level, 3f);

            // The screen centre (160,120) hits the far wall and row 235 hits the floor. Row 4 hits
            // the ceiling, or Background when the cell has Sky.
            Assert.Equal(WallInk, Pixel(color, 160, 120));
            Assert.Equal(FloorInk, Pixel(color, 160, 235));
            Assert.Equal(above, Pixel(color, 160, 4));
        }

        [Fact]
        public void ADoorOpenedThroughTheSimulationLeavesTheViewAndTheLevelIsBakedAgain()
        {
            Shooter98Level level = Build(false);
            var sim = new Shooter98Sim(level, new Shooter98SimConfig(), 7);
            // After one Step the mover has closed the door cell, so its door texture fills the
            // centre of the view; nearCell is the cell at row 1, column 1, between the camera and
            // the door.
            Shooter98Mover door = sim.AddDoor(1, 2, 3f, 1);
            sim.Step();
            int nearCell = 1 * level.Width + 1;
            int closedQuads = level.CellQuadCount[nearCell];
            Assert.Equal(DoorInk, Pixel(Render(level, 3f), 160, 120));

            sim.Activate(door, -1);
            // The loop runs until the mover's Pos reaches High, for at most 200 ticks.
            for (int i = 0; i < 200 && door.Pos < door.High; i++) sim.Step();

            // Once the door is open, its ceiling is back at the corridor's 3 and the near cell
            // bakes one quad fewer than when closed, which shows that Build ran again as the mover
            // moved.
            Assert.Equal(3f, level.Ceiling[2 * level.Width + 1]);
            Assert.Equal(closedQuads - 1, level.CellQuadCount[nearCell]);
            Assert.Equal(WallInk, Pixel(Render(level, 3f), 160, 120));
        }

        [Fact]
        public void LightRowsCountFromTheFarEdgeAndLightAtKeepsItsFloor()
        {
            Shooter98Level level = Build(false);
            // Text rows run from the far edge down. Here z 7 is cell row 3 from the near edge,
            // which is text row 1 with light 2, and z 3 is cell row 1, which is text row 3 with
            // light 5.
            level.SetLightRows(new[] { "...", ".2.", "...", ".5.", "..." });

            Assert.Equal(2, level.LightAt(3f, 7f, 0));
            Assert.Equal(5, level.LightAt(3f, 3f, 0));
            // The third argument acts as a floor, raising light 2 to 4.
            Assert.Equal(4, level.LightAt(3f, 7f, 4));
            // Off the map the nearest edge cell answers.
            Assert.Equal(level.LightAt(3f, 9f, 0), level.LightAt(3f, 40f, 0));
        }

        [Theory]
        [InlineData(0.5f, true)]
        [InlineData(1f, false)]
        public void AWalkerClimbsAStepUpToTheStepHeightAndNoHigher(float rise, bool climbs)
        {
            Shooter98Level level = Build(false);
            // The far open cell is raised.
            level.Floor[3 * level.Width + 1] = rise;
            level.Build();
            var sim = new Shooter98Sim(level, new Shooter98SimConfig(), 7);
            Shooter98Actor player = sim.SpawnActor(3f, 3f, 0f, 0.4f, 1.6f, Shooter98Actor.FlagPlayer | Shooter98Actor.FlagBlocking);
            player.Input = Shooter98SimInput.None;
            // Full forward input for 140 ticks walks the player toward the far wall.
            player.Input.Forward = 1000;
            for (int i = 0; i < 140; i++) sim.Step();

            // A 0.5 rise lets the player onto the raised cell past z 6, standing at Y 0.5. A rise
            // of 1 stops him before that cell at Y 0, so the default step height lies in between.
            Assert.Equal(climbs, player.Z > 6f);
            Assert.Equal(climbs ? rise : 0f, player.Y, 3);
            // Nobody walks into the solid end wall.
            Assert.True(player.Z < 8f - 0.39f);
        }

        [Fact]
        public void EveryGamesLevelParsesBuildsAndKeepsItsAuthoredSkyAndWallRules()
        {
            // Each game's checks append their problems to report and return counts; every count
            // must be zero and report must be empty at the end.
            var report = new List<string>();
            var streets = new CoreLevelStreets(CorePalette.Create());
            Assert.Equal(0, streets.SkyRuleViolations(report));
            streets.Reachability(out _, out int unreachable, report);
            Assert.Equal(0, unreachable);

            Shooter98Level flaw = FlawLevel1.Def.BuildLevel(new FlawTextures(FlawPalette.Create()).All);
            Assert.Equal(0, FlawLevel1.Def.RingGaps(flaw, report) + FlawLevel1.Def.ContentRuleViolations(flaw, report));

            var partWay = new PartWayLevel(PartWayPalette.Create(), PartWayLevels.RidgeAnnex);
            Assert.Equal(0, partWay.SolidRingViolations() + partWay.SkyRuleViolations(report));

            // Hell and the core mission only have to build: a non-null CellQuadCount shows that
            // Build ran.
            Shooter98Level hell = HellLevelBuilder.BuildLevel(HellLevelBore.Create(), new HellTextures(new HellPalette()));
            Assert.NotNull(new CoreLevelMission(CorePalette.Create()).BuildLevel().CellQuadCount);
            Assert.NotNull(hell.CellQuadCount);
            Assert.Empty(report);
        }

        [Theory]
        [InlineData(Shooter98TextStyle.Plain, 0)]
        [InlineData(Shooter98TextStyle.Outline, 1)]
        public void NumbersStampTheFaceInsideTheirWidthAndOutlinesRingIt(Shooter98TextStyle style, int ring)
        {
            var raster = new Shooter98Raster();
            raster.Clear(0);
            // 42 is stamped at (10,10) on a cleared raster; ink 7 is counted as face and ink 8 as
            // the outline ring.
            raster.Number(10, 10, 42, 3, 2, style, 7, 8, 9);
            int width = Shooter98Font.NumberWidth(42, 3, 2);
            int face = 0, dark = 0, outside = 0;
            for (int y = 0; y < Shooter98Raster.Height; y++)
                for (int x = 0; x < raster.Width; x++)
                {
                    byte c = raster.Color[y * raster.Width + x];
                    if (c == 7) face++;
                    if (c == 8) dark++;
                    // The allowed box is NumberWidth wide and 14 rows tall, grown by 2 pixels on
                    // each side when an outline is drawn; any non-zero pixel outside it fails.
                    bool inside = x >= 10 - 2 * ring && x < 10 + width + 2 * ring
                                  && y >= 10 - 2 * ring && y < 10 + 14 + 2 * ring;
                    if (c != 0 && !inside) outside++;
                }

            Assert.True(face > 40);
            // Plain text must leave no ink 8, while outlined text must leave some.
            Assert.Equal(ring == 0, dark == 0);
            Assert.Equal(0, outside);
        }
    }
}
