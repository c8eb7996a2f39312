/*
 * Tests BombdusterBoard's rules without any UI. It covers first-reveal safety and the mine count
 * for each difficulty, the flag and question-mark cycle and its effect on the mine counter, and
 * the won and lost states.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class BombdusterBoardTests
    {
        /// <summary>
        /// Each row gives the board size and mine count its difficulty must produce. The first
        /// reveal is at the centre, for example (15, 8) on the 30 by 16 hard board.
        /// </summary>
        [Theory]
        [InlineData(BombdusterDifficulty.Easy, 9, 9, 10)]
        [InlineData(BombdusterDifficulty.Medium, 16, 16, 40)]
        [InlineData(BombdusterDifficulty.Hard, 30, 16, 99)]
        public void FirstRevealIsSafeAndPlacesEveryMine(BombdusterDifficulty difficulty, int width, int height, int mines)
        {
            // A board from Create starts out Ready. Mines are counted only after the first reveal,
            // which must open its cell without losing.
            BombdusterBoard board = BombdusterBoard.Create(difficulty, new System.Random(7));
            Assert.Equal(BombdusterGameStatus.Ready, board.Status);

            Assert.True(board.Reveal(width / 2, height / 2));
            Assert.Equal(BombdusterCellMark.Revealed, board.GetMark(width / 2, height / 2));
            Assert.NotEqual(BombdusterGameStatus.Lost, board.Status);
            int placed = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    placed += board.IsMine(x, y) ? 1 : 0;
                }
            }

            Assert.Equal(mines, placed);
        }

        [Fact]
        public void MarksCycleAndAFlagGuardsItsCell()
        {
            BombdusterBoard board = new BombdusterBoard(9, 9, 10, 3);
            // Marks cycle from Hidden to Flagged to Questioned and back to Hidden. A flag lowers
            // the counter from 10 to 9 and makes Reveal refuse the cell; clearing the mark brings
            // the counter back to 10.
            Assert.True(board.CycleMark(0, 0));
            Assert.Equal(BombdusterCellMark.Flagged, board.GetMark(0, 0));
            Assert.Equal(9, board.RemainingMineCounter);
            Assert.False(board.Reveal(0, 0));
            Assert.True(board.CycleMark(0, 0));
            Assert.Equal(BombdusterCellMark.Questioned, board.GetMark(0, 0));
            Assert.True(board.CycleMark(0, 0));
            Assert.Equal(BombdusterCellMark.Hidden, board.GetMark(0, 0));
            Assert.Equal(10, board.RemainingMineCounter);
        }

        [Fact]
        public void RevealingEverySafeCellWinsAndHittingAMineLoses()
        {
            // Revealing every non-mine cell wins the game, and the counter then reads 0 even
            // though no cell was flagged.
            BombdusterBoard won = new BombdusterBoard(9, 9, 10, 11);
            won.Reveal(4, 4);
            for (int y = 0; y < 9; y++)
            {
                for (int x = 0; x < 9; x++)
                {
                    if (!won.IsMine(x, y))
                    {
                        won.Reveal(x, y);
                    }
                }
            }

            Assert.Equal(BombdusterGameStatus.Won, won.Status);
            Assert.Equal(0, won.RemainingMineCounter);

            BombdusterBoard lost = new BombdusterBoard(9, 9, 10, 11);
            lost.Reveal(4, 4);
            // The same constructor arguments are used again. After the first reveal, cells are
            // scanned row by row (x is i % 9, y is i / 9) and the first mine found is revealed,
            // which stops the loop by leaving Playing.
            for (int i = 0; i < 81 && lost.Status == BombdusterGameStatus.Playing; i++)
            {
                if (lost.IsMine(i % 9, i / 9))
                {
                    lost.Reveal(i % 9, i / 9);
                }
            }

            Assert.Equal(BombdusterGameStatus.Lost, lost.Status);
            Assert.True(lost.HasExploded);
        }
    }
}
