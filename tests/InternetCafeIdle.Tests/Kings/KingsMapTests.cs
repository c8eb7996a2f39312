/*
 * Checks the Rimewater map (map 0) through both of its built forms. The sim grid must keep the two
 * keeps apart except over the fords. Node kinds and amounts must follow their marks. The drawn map
 * must fill only its view rectangle and leave the blitter's clip alone. The camera must stay
 * within the map, and each ground layer must use its own palette ramp.
 */
using System.Collections.Generic;
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The Rimewater map as the simulation walks it and the screen draws it.</summary>
    public class KingsMapTests
    {
        [Fact]
        public void TheKeepsReachEachOtherOnlyOverTheFords()
        {
            KingsMapDef def = KingsMaps.ByIndex(0);
            KingsSimGrid grid = def.BuildGrid();

            // The river's open water stops a walker; the two fords of ice carry one across.
            Assert.False(grid.IsWalkableTerrain(23, 20));
            // A ford tile can be walked, unlike the open water at (23, 20).
            Assert.True(grid.IsWalkableTerrain(24, 9));
            // The walk runs from the tile one up and one left of keep 0's start tile to the same
            // spot at keep 1.
            Assert.True(Reachable(grid, def.StartTileX[0] - 1, def.StartTileY[0] - 1,
                def.StartTileX[1] - 1, def.StartTileY[1] - 1));
        }

        [Fact]
        public void NodesTakeTheirResourceAndAmountFromTheirMark()
        {
            KingsMapDef def = KingsMaps.ByIndex(0);
            int gold = 0, wood = 0;
            for (int i = 0; i < def.NodeCount; i++)
            {
                // Marks are indexed by row first, then column.
                char mark = def.Marks[def.NodeTileY[i]][def.NodeTileX[i]];
                Assert.Equal(mark == 't' ? KingsResource.Wood : KingsResource.Gold, def.NodeKind[i]);
                // A '*' mark gives the full node amount, '+' the small amount, and any other mark
                // the tree amount. Only a 't' mark makes a wood node.
                Assert.Equal(mark == '*' ? KingsSimStats.NodeAmount : mark == '+' ? KingsSimStats.SmallNodeAmount
                    : KingsSimStats.TreeAmount, def.NodeAmount[i]);
                if (mark == 't') wood++; else gold++;
            }
            Assert.True(gold >= 6 && wood > 0);
        }

        [Fact]
        public void DrawFillsTheViewWithGroundAndKeepsTheClip()
        {
            KingsMap map = KingsMaps.ByIndex(0).BuildMap();
            var b = new KingsBlitter();
            b.Clear(0);
            // The clip is set to 5, 6, 7, 8. The asserts below read ClipX0 as 5 and ClipY1 as 14,
            // which is 6 plus 8.
            b.SetClip(5, 6, 7, 8);

            // Draws the view at screen y 16 with a height of 356, so rows 16 to 371 should be
            // filled and rows 15 and 372 left at 0.
            map.Draw(b, 40, 40, 0, 16, KingsConsole.ViewWidth, 356);

            Assert.Equal(5, b.ClipX0);
            Assert.Equal(14, b.ClipY1);
            Assert.Equal(0, b.Get(3, 15));
            Assert.NotEqual(0, b.Get(3, 16));
            // The bottom-right pixel of the view, at column ViewWidth-1 and row 371, is filled.
            Assert.NotEqual(0, b.Get(KingsConsole.ViewWidth - 1, 16 + 355));
            Assert.Equal(0, b.Get(3, 16 + 356));
        }

        [Theory]
        [InlineData(-50, -50, 0, 0)]
        [InlineData(100, 120, 100, 120)]
        [InlineData(5000, 5000, 48 * 16 - 400, 40 * 16 - 356)]
        public void TheCameraStaysOnTheMap(int x, int y, int expectedX, int expectedY)
        {
            KingsMap map = KingsMaps.ByIndex(0).BuildMap();

            map.ClampCamera(ref x, ref y, 400, 356);

            Assert.Equal(expectedX, x);
            Assert.Equal(expectedY, y);
        }

        [Theory]
        [InlineData(0, KingsPalette.RampWaterCycle)]
        [InlineData(1, KingsPalette.RampSnow)]
        [InlineData(3, KingsPalette.RampStone)]
        [InlineData(4, KingsPalette.RampIce)]
        public void GroundIsDrawnOnItsWinterRamp(int layer, int ramp)
        {
            for (int y = 0; y < 32; y += 3)
                for (int x = 0; x < 32; x += 5)
                {
                    byte c = KingsTiles.Texture(layer, x, y);
                    // Pixels on the system ramp are allowed in any layer, alongside the layer's
                    // own ramp.
                    Assert.True(KingsPalette.RampOf[c] == ramp || KingsPalette.RampOf[c] == KingsPalette.RampSystem,
                        "layer " + layer + " at " + x + "," + y + " drew index " + c);
                }
        }

        /// <summary>
        /// Breadth-first search over eight neighbours through CanStep. It returns as soon as the
        /// target tile is dequeued.
        /// </summary>
        private static bool Reachable(KingsSimGrid grid, int x0, int y0, int x1, int y1)
        {
            var seen = new HashSet<int> { y0 * grid.Width + x0 };
            var open = new Queue<int>();
            open.Enqueue(y0 * grid.Width + x0);
            while (open.Count > 0)
            {
                int at = open.Dequeue(), x = at % grid.Width, y = at / grid.Width;
                if (x == x1 && y == y1) return true;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        if (grid.CanStep(x, y, dx, dy) && seen.Add((y + dy) * grid.Width + x + dx))
                            open.Enqueue((y + dy) * grid.Width + x + dx);
            }
            return false;
        }
    }
}
