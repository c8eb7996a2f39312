/*
 * Models a mine-sweeping grid as flat row-major arrays indexed y * width + x, holding mine flags,
 * precomputed neighbour mine counts and a mark for each cell. Mines are only placed on the first
 * accepted Reveal: EnsureStarted calls PlaceMines so the clicked cell, and its eight neighbours
 * when there is room, stay mine-free, then moves status from Ready to Playing. Reveal and Chord
 * both go through RevealCell, which either sets Lost on a mine or flood-opens connected zero-count
 * cells, and then FinishMove checks for a win and bumps Version. CycleMark changes only marks and
 * the flag counter.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plain size triple with no checks of its own; the board constructor rejects bad sizes or mine
    /// counts.
    /// </summary>
    public readonly struct BombdusterBoardConfig
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int MineCount;

        public BombdusterBoardConfig(int width, int height, int mineCount)
        {
            Width = width;
            Height = height;
            MineCount = mineCount;
        }
    }

    public sealed class BombdusterBoard
    {
        private readonly int width;
        private readonly int height;
        private readonly int mineCount;
        /// <summary>
        /// Used only by PlaceMines, once per board, so a seeded instance gives the same layout for
        /// the same first click.
        /// </summary>
        private readonly Random random;
        private readonly bool[] mines;
        /// <summary>
        /// A byte suffices because a cell has at most eight neighbours.
        /// </summary>
        private readonly byte[] adjacentCounts;
        private readonly BombdusterCellMark[] marks;
        /// <summary>
        /// Sized to the cell count because a cell is pushed only right after it is marked Revealed,
        /// and revealed cells are never pushed again, so one flood cannot exceed width * height
        /// entries.
        /// </summary>
        private readonly int[] floodStack;

        private BombdusterGameStatus status = BombdusterGameStatus.Ready;
        private int flaggedCount;
        private int revealedSafeCount;
        /// <summary>
        /// Incremented after every successful reveal, chord or mark change, so observers can
        /// compare versions to detect any board change.
        /// </summary>
        private int version;
        /// <summary>
        /// -1 means nothing has exploded; both coordinates are set together on the first mine hit
        /// only.
        /// </summary>
        private int explodedX = -1;
        private int explodedY = -1;

        public BombdusterBoard(int width, int height, int mineCount, int seed)
            : this(width, height, mineCount, new Random(seed))
        {
        }

        public BombdusterBoard(int width, int height, int mineCount, Random random)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width),
                    "Board size must be positive.");
            }

            // At least one safe cell must remain so the first click can always be mine-free; for
            // example a 9x9 board accepts 0 to 80 mines.
            if (mineCount < 0 || mineCount > width * height - 1)
            {
                throw new ArgumentOutOfRangeException(nameof(mineCount),
                    "Mine count must leave at least one safe cell.");
            }

            this.width = width;
            this.height = height;
            this.mineCount = mineCount;
            // A null generator falls back to an unseeded Random, which the one-argument Create
            // relies on by passing null.
            this.random = random ?? new Random();

            int cellCount = width * height;
            mines = new bool[cellCount];
            adjacentCounts = new byte[cellCount];
            marks = new BombdusterCellMark[cellCount];
            floodStack = new int[cellCount];
        }

        public static BombdusterBoardConfig GetConfig(BombdusterDifficulty difficulty)
        {
            switch (difficulty)
            {
                case BombdusterDifficulty.Medium:
                    return new BombdusterBoardConfig(16, 16, 40);
                case BombdusterDifficulty.Hard:
                    return new BombdusterBoardConfig(30, 16, 99);
                // Any difficulty other than Medium or Hard, Easy included, gets the 9x9 board with
                // 10 mines.
                default:
                    return new BombdusterBoardConfig(9, 9, 10);
            }
        }

        public static BombdusterBoard Create(BombdusterDifficulty difficulty)
        {
            return Create(difficulty, null);
        }

        public static BombdusterBoard Create(BombdusterDifficulty difficulty, Random random)
        {
            BombdusterBoardConfig config = GetConfig(difficulty);
            return new BombdusterBoard(
                config.Width,
                config.Height,
                config.MineCount,
                random);
        }

        public int Width => width;
        public int Height => height;
        public int MineCount => mineCount;
        public BombdusterGameStatus Status => status;
        /// <summary>
        /// True once mines are placed and stays true after Won or Lost.
        /// </summary>
        public bool IsStarted => status != BombdusterGameStatus.Ready;
        public bool IsFinished =>
            status == BombdusterGameStatus.Won || status == BombdusterGameStatus.Lost;
        public int Version => version;
        public int FlaggedCount => flaggedCount;
        /// <summary>
        /// Can go negative: 12 flags on a 10-mine board gives -2.
        /// </summary>
        public int RemainingMineCounter => mineCount - flaggedCount;
        public bool HasExploded => explodedX >= 0;
        public int ExplodedX => explodedX;
        public int ExplodedY => explodedY;

        /// <summary>
        /// Unlike the getters below, which go through Index and throw, this never throws and is the
        /// bounds check used by every neighbour loop.
        /// </summary>
        public bool IsInside(int x, int y)
        {
            return x >= 0 && y >= 0 && x < width && y < height;
        }

        public BombdusterCellMark GetMark(int x, int y)
        {
            return marks[Index(x, y)];
        }

        /// <summary>
        /// Before the first Reveal no mines exist, so this is false and GetAdjacentMineCount is
        /// zero for every cell.
        /// </summary>
        public bool IsMine(int x, int y)
        {
            return mines[Index(x, y)];
        }

        public int GetAdjacentMineCount(int x, int y)
        {
            return adjacentCounts[Index(x, y)];
        }

        /// <summary>
        /// Before mines are placed every flagged cell reports true, since no cell holds a mine yet.
        /// </summary>
        public bool IsWrongFlag(int x, int y)
        {
            int index = Index(x, y);
            return marks[index] == BombdusterCellMark.Flagged && !mines[index];
        }

        /// <summary>
        /// Returns false and changes nothing on a finished game, an outside cell, or a cell already
        /// revealed or flagged; questioned cells can still be revealed. EnsureStarted must run
        /// before RevealCell so the chosen cell is already mine-free when opened.
        /// </summary>
        public bool Reveal(int x, int y)
        {
            if (IsFinished || !IsInside(x, y))
            {
                return false;
            }

            int index = Index(x, y);
            BombdusterCellMark mark = marks[index];
            if (mark == BombdusterCellMark.Revealed || mark == BombdusterCellMark.Flagged)
            {
                return false;
            }

            EnsureStarted(x, y);
            RevealCell(x, y);
            FinishMove();
            return true;
        }

        /// <summary>
        /// Cycles Hidden to Flagged to Questioned to Hidden; flaggedCount rises only on entering
        /// Flagged and falls only on leaving it. Revealed cells return false, and marking is
        /// allowed before the first reveal.
        /// </summary>
        public bool CycleMark(int x, int y)
        {
            if (IsFinished || !IsInside(x, y))
            {
                return false;
            }

            int index = Index(x, y);
            switch (marks[index])
            {
                case BombdusterCellMark.Hidden:
                    marks[index] = BombdusterCellMark.Flagged;
                    flaggedCount++;
                    break;
                case BombdusterCellMark.Flagged:
                    marks[index] = BombdusterCellMark.Questioned;
                    flaggedCount--;
                    break;
                case BombdusterCellMark.Questioned:
                    marks[index] = BombdusterCellMark.Hidden;
                    break;
                default:
                    return false;
            }

            version++;
            return true;
        }

        /// <summary>
        /// On a revealed numbered cell whose flagged neighbours equal its number, opens every
        /// hidden or questioned neighbour. For a cell showing 2, exactly two flagged neighbours
        /// trigger the open while one or three do nothing; if a flag is misplaced, a mine neighbour
        /// gets revealed and the game is lost.
        /// </summary>
        public bool Chord(int x, int y)
        {
            if (status != BombdusterGameStatus.Playing || !IsInside(x, y))
            {
                return false;
            }

            int index = Index(x, y);
            int required = adjacentCounts[index];
            if (marks[index] != BombdusterCellMark.Revealed || required <= 0)
            {
                return false;
            }

            int flaggedNeighbours = 0;
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }

                    int nx = x + dx;
                    int ny = y + dy;
                    if (IsInside(nx, ny) &&
                        marks[nx + ny * width] == BombdusterCellMark.Flagged)
                    {
                        flaggedNeighbours++;
                    }
                }
            }

            if (flaggedNeighbours != required)
            {
                return false;
            }

            bool changed = false;
            // The mark is read again for each neighbour because an earlier RevealCell in this loop
            // may already have flood-opened it; after a mine hit the loop keeps opening the rest,
            // and RevealCell keeps the first explosion coordinates.
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }

                    int nx = x + dx;
                    int ny = y + dy;
                    if (!IsInside(nx, ny))
                    {
                        continue;
                    }

                    BombdusterCellMark mark = marks[nx + ny * width];
                    if (mark == BombdusterCellMark.Hidden ||
                        mark == BombdusterCellMark.Questioned)
                    {
                        RevealCell(nx, ny);
                        changed = true;
                    }
                }
            }

            // No hidden or questioned neighbour means no change, so Version is not bumped.
            if (!changed)
            {
                return false;
            }

            FinishMove();
            return true;
        }

        /// <summary>
        /// Row-major: on a board 9 wide, cell (3, 2) maps to 2 * 9 + 3 = 21. Throws for either
        /// coordinate out of range.
        /// </summary>
        private int Index(int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                throw new ArgumentOutOfRangeException(nameof(x), "Cell is outside the board.");
            }

            return y * width + x;
        }

        /// <summary>
        /// Runs its body only once; later reveals leave the layout untouched.
        /// </summary>
        private void EnsureStarted(int safeX, int safeY)
        {
            if (status != BombdusterGameStatus.Ready)
            {
                return;
            }

            PlaceMines(safeX, safeY);
            status = BombdusterGameStatus.Playing;
        }

        /// <summary>
        /// First collects candidates excluding the whole 3x3 block around the safe cell; if that
        /// leaves fewer cells than mines, it retries excluding only the cell itself, which the
        /// constructor guarantees is enough. On 9x9 with 80 mines, 81 - 9 = 72 is too few, so the
        /// retry yields 80.
        /// </summary>
        private void PlaceMines(int safeX, int safeY)
        {
            int cellCount = width * height;
            int[] candidates = new int[cellCount];

            int candidateCount = CollectCandidates(candidates, safeX, safeY, true);
            if (candidateCount < mineCount)
            {
                candidateCount = CollectCandidates(candidates, safeX, safeY, false);
            }

            // Partial Fisher-Yates shuffle: each step swaps a random pick from the unused tail
            // into slot i, so mineCount distinct cells are chosen without repeats.
            for (int i = 0; i < mineCount; i++)
            {
                int j = i + random.Next(candidateCount - i);
                int index = candidates[j];
                candidates[j] = candidates[i];
                candidates[i] = index;
                mines[index] = true;
            }

            // Counts are computed for every cell, mines included, and only after all mines are
            // placed.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int count = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0)
                            {
                                continue;
                            }

                            int nx = x + dx;
                            int ny = y + dy;
                            if (IsInside(nx, ny) && mines[nx + ny * width])
                            {
                                count++;
                            }
                        }
                    }

                    adjacentCounts[x + y * width] = (byte)count;
                }
            }
        }

        private int CollectCandidates(
            int[] candidates,
            int safeX,
            int safeY,
            bool excludeNeighbours)
        {
            int count = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Chebyshev distance: 0 is the safe cell itself, 1 covers its eight
                    // neighbours.
                    int distance = Math.Max(Math.Abs(x - safeX), Math.Abs(y - safeY));
                    if (excludeNeighbours ? distance <= 1 : distance == 0)
                    {
                        continue;
                    }

                    candidates[count++] = x + y * width;
                }
            }

            return count;
        }

        /// <summary>
        /// A mine is marked revealed and ends the game, recording its coordinates only on the first
        /// hit. A safe cell is opened, and if its count is zero an iterative stack flood opens
        /// neighbours; numbered cells open but do not spread further.
        /// </summary>
        private void RevealCell(int startX, int startY)
        {
            int startIndex = startX + startY * width;
            if (mines[startIndex])
            {
                marks[startIndex] = BombdusterCellMark.Revealed;
                if (status != BombdusterGameStatus.Lost)
                {
                    status = BombdusterGameStatus.Lost;
                    explodedX = startX;
                    explodedY = startY;
                }

                return;
            }

            int stackCount = 0;
            OpenSafeCell(startIndex);
            // A numbered starting cell opens alone without flooding.
            if (adjacentCounts[startIndex] == 0)
            {
                floodStack[stackCount++] = startIndex;
            }

            while (stackCount > 0)
            {
                int index = floodStack[--stackCount];
                int x = index % width;
                int y = index / width;

                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0)
                        {
                            continue;
                        }

                        int nx = x + dx;
                        int ny = y + dy;
                        if (!IsInside(nx, ny))
                        {
                            continue;
                        }

                        int neighbourIndex = nx + ny * width;
                        BombdusterCellMark mark = marks[neighbourIndex];
                        // Revealed and flagged cells are skipped so revealedSafeCount never counts
                        // a cell twice and flags are respected. Neighbours of a zero-count cell
                        // hold no mines, so opening them as safe is correct.
                        if (mark != BombdusterCellMark.Hidden &&
                            mark != BombdusterCellMark.Questioned)
                        {
                            continue;
                        }

                        OpenSafeCell(neighbourIndex);
                        if (adjacentCounts[neighbourIndex] == 0)
                        {
                            floodStack[stackCount++] = neighbourIndex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// revealedSafeCount drives the win test, so this must only be called on a cell not yet
        /// revealed.
        /// </summary>
        private void OpenSafeCell(int index)
        {
            marks[index] = BombdusterCellMark.Revealed;
            revealedSafeCount++;
        }

        /// <summary>
        /// Wins when safe reveals reach width * height - mineCount, for example 81 - 10 = 71 on the
        /// 9x9 board. A lost game cannot turn into a win because Playing is required. On a win
        /// every unflagged mine is flagged and counted. Version is bumped in every case.
        /// </summary>
        private void FinishMove()
        {
            if (status == BombdusterGameStatus.Playing &&
                revealedSafeCount == width * height - mineCount)
            {
                status = BombdusterGameStatus.Won;
                for (int i = 0; i < mines.Length; i++)
                {
                    if (mines[i] && marks[i] != BombdusterCellMark.Flagged)
                    {
                        marks[i] = BombdusterCellMark.Flagged;
                        flaggedCount++;
                    }
                }
            }

            version++;
        }
    }
}
