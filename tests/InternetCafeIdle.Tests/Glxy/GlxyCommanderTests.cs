/*
 * Each test starts a new two-player match on map 0 and drives SpaceRtsCommander with made-up input
 * frames for the human player. NewMatch rebuilds the static sim, view and commander, so every test
 * must call it first. Screen turns fixed-point entity positions into screen pixels, so clicks land
 * on units, crystals and buildings. Test loops run sim ticks, then view syncs, then commander
 * updates after each tick.
 */
using System.Collections.Generic;
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The GLXY controls over a live match: selecting with the pointer, the smart right click
    /// and the command card's hotkeys; and the software picture of the match.</summary>
    public class GlxyCommanderTests
    {
        /// <summary>
        /// Player index 0 is the human: the view watches from its side and the commander issues
        /// orders for it.
        /// </summary>
        private const int Human = 0;

        private static SpaceRtsSim sim;
        private static SpaceRtsSimView view;
        private static SpaceRtsCommander commander;

        private static void NewMatch()
        {
            sim = new SpaceRtsSim(SpaceRtsMaps.ByIndex(0), 5, SpaceRtsFaction.Thalassin, SpaceRtsFaction.Veiled);
            view = new SpaceRtsSimView(sim) { ViewerPlayer = Human };
            commander = new SpaceRtsCommander(sim, view, Human);
            // Centres the view on the human base, so its starting units and nearby crystals are on
            // screen before any clicks.
            view.BaseOf(Human, out int x, out int y);
            view.CentreOn(x, y);
            view.Sync();
        }

        /// <summary>
        /// Feeds one 0.02-second input frame with the pointer inside the view. The letter '\0'
        /// means no key is pressed.
        /// </summary>
        private static void Frame(int x, int y, bool leftDown = false, bool leftUp = false, bool rightDown = false, char letter = '\0')
        {
            var f = new SpaceRtsInputFrame
            {
                X = x, Y = y, Inside = true, LeftDown = leftDown, LeftUp = leftUp, RightDown = rightDown,
                Letters = letter == '\0' ? 0 : SpaceRtsInputFrame.LetterBit(letter),
            };
            commander.Feed(in f, 0.02f);
        }

        private static void Screen(int fx, int fy, out int sx, out int sy)
        {
            // Entity positions are fixed point. ToPx turns them into world pixels before
            // WorldToScreen maps them to the screen.
            commander.WorldToScreen(SpaceRtsFx.ToPx(fx), SpaceRtsFx.ToPx(fy), out sx, out sy);
        }

        private static void BoxSelectOwnWorkers()
        {
            // Starts from opposite extremes, so the first unit found sets the real bounds of the
            // box.
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
            for (int s = 0; s < sim.EntityHighWater; s++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(s);
                // Skips empty slots (Id 0), units of other players and anything that is not a
                // unit.
                if (e.Id == 0 || e.Owner != Human || e.Class != SpaceRtsEntityClass.Unit) continue;
                Screen(e.X, e.Y, out int sx, out int sy);
                x0 = System.Math.Min(x0, sx); y0 = System.Math.Min(y0, sy);
                x1 = System.Math.Max(x1, sx); y1 = System.Math.Max(y1, sy);
            }
            // Press 6 pixels outside the top-left corner, move 6 pixels past the bottom-right,
            // then release. That drag encloses every human unit.
            Frame(x0 - 6, y0 - 6, leftDown: true);
            Frame(x1 + 6, y1 + 6);
            Frame(x1 + 6, y1 + 6, leftUp: true);
        }

        [Fact]
        public void ADragBoxSelectsTheWorkersAndARightClickOnCrystalsSendsThemMining()
        {
            NewMatch();
            BoxSelectOwnWorkers();
            // The match starts the human with four units, and all of them are caught by the box.
            Assert.Equal(4, commander.SelectionCount);

            ref readonly SpaceRtsCrystalNode node = ref sim.Node(0);
            Screen(node.X, node.Y, out int nx, out int ny);
            Frame(nx, ny, rightDown: true);
            Assert.Equal(SpaceRtsSimCommandKind.Gather, commander.LastCommandKind);
            Assert.Equal(SpaceRtsCommandResult.Ok, commander.LastCommandResult);
            // 1200 ticks, each followed by a view sync and AfterTick, give the workers time to
            // reach the crystals and mine.
            for (int i = 0; i < 1200; i++) { sim.Tick(); view.Sync(); commander.AfterTick(); }

            Assert.True(sim.Player(Human).CrystalsMined > 0);
        }

        [Fact]
        public void TheBuildCardPlacesABuildingWhereThePointerIs()
        {
            NewMatch();
            BoxSelectOwnWorkers();
            // B opens the build menu. U then picks the building to place, which switches the
            // commander into Place mode.
            Frame(10, 10, letter: 'B');
            Assert.Equal(SpaceRtsCommanderMode.BuildMenu, commander.Mode);
            Frame(10, 10, letter: 'U');
            Assert.Equal(SpaceRtsCommanderMode.Place, commander.Mode);

            int hq = -1;
            for (int s = 0; s < sim.EntityHighWater; s++)
                if (sim.Entity(s).Owner == Human && sim.Entity(s).Class == SpaceRtsEntityClass.Building) hq = s;
            // Two tiles below the HQ's footprint, on the same highland.
            Screen(sim.Entity(hq).X, sim.Entity(hq).Y + 4 * 4096, out int px, out int py);
            // A move frame comes before the click at the same point.
            Frame(px, py);
            Frame(px, py, leftDown: true);

            Assert.Equal(SpaceRtsSimCommandKind.Build, commander.LastCommandKind);
            Assert.Equal(SpaceRtsCommandResult.Ok, commander.LastCommandResult);
            // A successful placement drops the commander back to Normal mode.
            Assert.Equal(SpaceRtsCommanderMode.Normal, commander.Mode);
        }

        [Theory]
        [InlineData(false, SpaceRtsCommand.Train)]
        [InlineData(true, SpaceRtsCommand.None)]
        public void TheSharewareBarracksCardOffersOnlyTheBasicUnit(bool shareware, SpaceRtsCommand secondSlot)
        {
            NewMatch();
            commander.Shareware = shareware;
            // 500 extra crystals and instant building let the human's barracks finish within the
            // ticks below.
            sim.AddStartCrystals(Human, 500);
            sim.CheatInstantPlayer = Human;
            int worker = -1;
            for (int s = 0; s < sim.EntityHighWater && worker < 0; s++)
                if (sim.Entity(s).Owner == Human && sim.Entity(s).Class == SpaceRtsEntityClass.Unit) worker = s;
            // Issues the build straight to the sim with the first human unit found, bypassing the
            // commander's cards.
            var build = SpaceRtsSimCommand.Make(SpaceRtsSimCommandKind.Build, Human, new[] { sim.Entity(worker).Id }, 1);
            build.Building = SpaceRtsBuildingKind.Barracks;
            build.TileX = 10;
            build.TileY = 11;
            Assert.Equal(SpaceRtsCommandResult.Ok, sim.Issue(in build));
            for (int i = 0; i < 300; i++) { sim.Tick(); view.Sync(); }
            int barracks = -1;
            for (int s = 0; s < sim.EntityHighWater; s++)
                if (sim.Entity(s).Id != 0 && sim.Entity(s).Building == SpaceRtsBuildingKind.Barracks && sim.Entity(s).Class == SpaceRtsEntityClass.Building) barracks = s;

            Screen(sim.Entity(barracks).X, sim.Entity(barracks).Y, out int bx, out int by);
            // Clicking on the barracks selects it, so the command card shows its slots.
            Frame(bx, by, leftDown: true);
            Frame(bx, by, leftUp: true);

            Assert.Equal(SpaceRtsUnitKind.Trooper, commander.CardSlot(0).Unit);
            // With shareware on, the second slot holds no command, so only the Trooper can be
            // trained.
            Assert.Equal(secondSlot, commander.CardSlot(1).Command);
        }

        [Fact]
        public void TheMatchRendersItsGroundUnitsAndConsoleIntoThePalettePicture()
        {
            NewMatch();
            // Updating the view for half a second fills the scene before rendering.
            view.Update(0.5f);
            var blitter = new SpaceRtsBlitter();
            var console = new SpaceRtsConsole();
            console.BindMap(view.Map);
            new SpaceRtsSceneRenderer().Render(view.Scene, blitter);
            console.Draw(blitter, view.Scene);

            Assert.Equal(5, view.Scene.ObjectCount);
            var colours = new HashSet<byte>(blitter.Pixels);
            // The picture uses more than 20 distinct palette bytes, which shows that the map,
            // units and console were drawn rather than a blank fill.
            Assert.True(colours.Count > 20);
        }
    }
}
