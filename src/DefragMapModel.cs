/*
 * Builds and changes a one-dimensional disk map for a defragmentation game. Generate lays out
 * clean runs broken by holes, then a free buffer, then fragmented junk files with spacing between
 * their pieces, and sometimes one lost cluster. The holes become gaps. The gaps and the buffer are
 * sized to add up to the junk cell total. Moves are driven in order: BeginMove reserves targets
 * from the first open gaps and then the buffer, SetMoveProgress repaints each read or write step,
 * and CompleteMove frees the source and marks the targets clean. PreviewFit, PreviewTargets and
 * PickAutoFile read the same gap and buffer state without reserving anything.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>Pure defragmentation model: leading file holes become free reusable gaps.</summary>
    public sealed class DefragMapModel
    {
        /// <summary>
        /// One state per map cell, indexed by cell position.
        /// </summary>
        private readonly DefragCellState[] cells;
        /// <summary>
        /// Maps each cell to the index of its owning file in files, or -1 when no unfinished file
        /// owns it.
        /// </summary>
        private readonly int[] fileIdByCell;
        private readonly List<DefragMapFile> files = new List<DefragMapFile>();
        private readonly List<Gap> gaps = new List<Gap>();
        /// <summary>
        /// First unreserved cell of the free buffer that follows the clean area; reservations
        /// advance it and never move it back.
        /// </summary>
        private int bufferCursor;

        public int CellCount => cells.Length;
        public int JunkCellCount { get; private set; }
        public int RemainingFileCount { get; private set; }
        public int MovingFileCount { get; private set; }
        public int LostClusterIndex { get; private set; } = -1;
        public bool IsComplete => RemainingFileCount == 0 && MovingFileCount == 0;
        public IReadOnlyList<DefragMapFile> Files => files;

        private DefragMapModel(int cellCount)
        {
            // Math.Max keeps at least one cell, so a zero or negative count still yields a usable
            // one-cell map.
            cells = new DefragCellState[Math.Max(1, cellCount)];
            fileIdByCell = new int[cells.Length];
            for (int index = 0; index < fileIdByCell.Length; index++) fileIdByCell[index] = -1;
        }

        public static DefragMapModel Generate(int cellCount, float junkFill01, int seed)
        {
            var model = new DefragMapModel(cellCount);
            var random = new Random(seed);
            int cellTotal = model.cells.Length;
            // Clean data always takes about 32% of the map, whatever the fill; for example, 100
            // cells give 32.
            int cleanCells = (int)Math.Round(cellTotal * 0.32);
            // NaN counts as an empty map and other values are clamped to 0..1, so junk never
            // exceeds a quarter of the map.
            float fill = float.IsNaN(junkFill01) ? 0f : Math.Max(0f, Math.Min(1f, junkFill01));
            int junkCells = (int)Math.Round(cellTotal * 0.25 * fill);
            // A tiny map can still get a two-cell file if there is room. For 20 cells at fill 0.2,
            // cleanCells is 6 and junk rounds to 1, which is raised to 2 because 20 >= 14. For 10
            // cells at fill 0.1, junk stays 0 because 10 < 11.
            if (junkCells < 2) junkCells = fill > 0f && cellTotal >= cleanCells + 8 ? 2 : 0;
            // With no junk the map has no files or gaps, so IsComplete is true at once and all
            // cells after the clean prefix form the buffer.
            if (junkCells <= 0)
            {
                for (int index = 0; index < cleanCells; index++) model.cells[index] = DefragCellState.Clean;
                model.bufferCursor = cleanCells;
                return model;
            }

            var fileSizes = BuildFileSizes(junkCells, fill, random);
            model.JunkCellCount = junkCells;
            int cleanEnd = model.PlaceCleanDataWithHoles(fileSizes, cleanCells, junkCells, random);
            // bufferCursor is now cleanCells plus the hole total, so this equals cleanCells +
            // junkCells. The buffer between them holds the junk cells the holes did not cover. For
            // 100 cells at full fill, the region starts at 57.
            int fileRegionStart = model.bufferCursor + junkCells - cleanEnd;
            model.PlaceFiles(fileSizes, fileRegionStart, random);
            model.PlaceLostCluster(fileRegionStart, random);
            return model;
        }

        public DefragCellState GetCell(int index)
        {
            // Indexes outside the map read as Free rather than throwing.
            return index >= 0 && index < cells.Length ? cells[index] : DefragCellState.Free;
        }

        public DefragMapFile GetMovableFileAt(int index)
        {
            if (index < 0 || index >= fileIdByCell.Length || fileIdByCell[index] < 0) return null;
            var file = files[fileIdByCell[index]];
            // Returns null for empty cells and for files already moving or done, so callers can
            // only start files that are still waiting.
            return file.IsMoving || file.IsDone ? null : file;
        }

        public bool HasOpenGap => GetNextGapIndex() >= 0;

        /// <summary>Unreserved cells of the first gap that still has room.</summary>
        public int[] GetNextGapCells()
        {
            int index = GetNextGapIndex();
            if (index < 0) return Array.Empty<int>();
            var gap = gaps[index];
            // Skips the reserved prefix of the gap. The result is a fresh copy, so callers cannot
            // change the gap.
            var remaining = new int[gap.Cells.Length - gap.Reserved];
            Array.Copy(gap.Cells, gap.Reserved, remaining, 0, remaining.Length);
            return remaining;
        }

        public DefragFit PreviewFit(DefragMapFile file)
        {
            int gapSize = GetNextGapCells().Length;
            // Frontier means there is no open gap, so the file would go into the buffer. Split
            // means the file is larger than the gap and spills past it.
            if (file == null || gapSize <= 0) return DefragFit.Frontier;
            if (file.Size == gapSize) return DefragFit.Perfect;
            return file.Size < gapSize ? DefragFit.Partial : DefragFit.Split;
        }

        public int[] PreviewTargets(DefragMapFile file)
        {
            // Runs with reserve false, so the cells shown may differ from a later BeginMove if
            // another move reserves first.
            return file == null || file.IsMoving || file.IsDone ? Array.Empty<int>() : CollectTargets(file.Size, reserve: false);
        }

        public DefragMapMove BeginMove(DefragMapFile file)
        {
            if (file == null || file.IsMoving || file.IsDone) return null;
            var move = new DefragMapMove
            {
                File = file,
                Fit = PreviewFit(file),
                Targets = CollectTargets(file.Size, reserve: true)
            };
            file.IsMoving = true;
            MovingFileCount++;
            // Starts the move with the first source cell shown as Reading.
            SetMoveProgress(move, readCount: 1, writtenCount: 0, isWriting: false);
            return move;
        }

        public void SetMoveProgress(DefragMapMove move, int readCount, int writtenCount, bool isWriting)
        {
            if (move == null || move.File == null || !move.File.IsMoving) return;
            int[] source = move.File.Cells;
            int[] target = move.Targets;
            // In the write phase every source cell counts as read. Outside it, nothing counts as
            // written.
            int clampedRead = isWriting ? source.Length : Math.Max(0, Math.Min(readCount, source.Length));
            int clampedWritten = isWriting ? Math.Max(0, Math.Min(writtenCount, target.Length)) : 0;
            for (int index = 0; index < source.Length; index++)
            {
                // Example: a 4-cell file writing with 2 cells written paints the source Free,
                // Free, Reading, Reading and the targets Clean, Clean, Writing, Free. Before
                // writing, a read count of 2 gives Reading, Reading, Junk, Junk.
                cells[source[index]] = index < clampedWritten ? DefragCellState.Free :
                    index < clampedRead ? DefragCellState.Reading : DefragCellState.Junk;
            }
            for (int index = 0; index < target.Length; index++)
            {
                cells[target[index]] = index < clampedWritten ? DefragCellState.Clean :
                    isWriting && index == clampedWritten ? DefragCellState.Writing : DefragCellState.Free;
            }
        }

        public void CompleteMove(DefragMapMove move)
        {
            // Only IsDone is checked, so this also finishes a move whose write progress was never
            // reported. Clearing fileIdByCell here is what stops GetMovableFileAt from finding the
            // file again.
            if (move == null || move.File == null || move.File.IsDone) return;
            var file = move.File;
            for (int index = 0; index < file.Cells.Length; index++)
            {
                cells[file.Cells[index]] = DefragCellState.Free;
                fileIdByCell[file.Cells[index]] = -1;
            }
            for (int index = 0; index < move.Targets.Length; index++) cells[move.Targets[index]] = DefragCellState.Clean;
            file.IsMoving = false;
            file.IsDone = true;
            // The counters are clamped at zero, so a repeated or unmatched completion cannot make
            // them negative.
            MovingFileCount = Math.Max(0, MovingFileCount - 1);
            RemainingFileCount = Math.Max(0, RemainingFileCount - 1);
        }

        public DefragMapFile PickAutoFile()
        {
            int gapSize = GetNextGapCells().Length;
            // Picks in priority order while a gap is open. An exact-size file comes first (the
            // first one in list order). Next is the largest file smaller than the gap, then the
            // smallest file overall, which will split. With no gap, it picks the file whose
            // FirstCell is lowest. Example: with a gap of 5, files 3, 4 and 7 give 4; files 7 and
            // 9 give 7.
            DefragMapFile exact = null, largest = null, smallest = null, first = null;
            for (int index = 0; index < files.Count; index++)
            {
                var file = files[index];
                if (file.IsMoving || file.IsDone) continue;
                if (first == null || file.FirstCell < first.FirstCell) first = file;
                if (gapSize > 0)
                {
                    if (file.Size == gapSize && exact == null) exact = file;
                    else if (file.Size < gapSize && (largest == null || file.Size > largest.Size)) largest = file;
                    if (smallest == null || file.Size < smallest.Size) smallest = file;
                }
            }
            return gapSize > 0 ? (exact ?? largest ?? smallest) : first;
        }

        public bool TryTakeLostCluster(int index)
        {
            // Only the current lost cluster index succeeds, and it clears itself, so each cluster
            // can be taken once.
            if (index < 0 || index != LostClusterIndex) return false;
            cells[index] = DefragCellState.Free;
            LostClusterIndex = -1;
            return true;
        }

        private int[] CollectTargets(int size, bool reserve)
        {
            var targets = new List<int>(size);
            // Fills gaps in address order, taking only each gap's unreserved tail. Fully reserved
            // gaps contribute zero cells.
            for (int gapIndex = 0; gapIndex < gaps.Count && targets.Count < size; gapIndex++)
            {
                var gap = gaps[gapIndex];
                int take = Math.Min(size - targets.Count, gap.Cells.Length - gap.Reserved);
                for (int offset = 0; offset < take; offset++) targets.Add(gap.Cells[gap.Reserved + offset]);
                if (reserve) gap.Reserved += take;
            }
            int cursor = bufferCursor;
            while (targets.Count < size && cursor < cells.Length) targets.Add(cursor++);
            // Reservation is committed only for real moves; previews leave gap.Reserved and
            // bufferCursor unchanged.
            if (reserve) bufferCursor = cursor;
            return targets.ToArray();
        }

        private int GetNextGapIndex()
        {
            // Gaps are reserved front to back, so the first gap with room is the earliest one
            // still open.
            for (int index = 0; index < gaps.Count; index++) if (gaps[index].Reserved < gaps[index].Cells.Length) return index;
            return -1;
        }

        private static List<int> BuildFileSizes(int junkCells, float fill, Random random)
        {
            // About 24 files at full fill. The cap at half the junk count leaves room for every
            // file to have at least 2 cells.
            int fileCount = Math.Max(1, (int)Math.Round(24f * fill));
            fileCount = Math.Max(1, Math.Min(fileCount, junkCells / 2));
            double average = junkCells / (double)fileCount;
            var sizes = new List<int>(fileCount);
            int total = 0;
            for (int index = 0; index < fileCount; index++)
            {
                // Each size is 70-130% of the average, with a floor of 2. Example: 25 junk cells
                // at full fill give 12 files averaging about 2.08.
                int size = Math.Max(2, (int)Math.Round(average * (0.7 + random.NextDouble() * 0.6)));
                sizes.Add(size);
                total += size;
            }
            int cursor = 0;
            int guard = junkCells * 4 + 16;
            // Nudges sizes round-robin by one cell until they sum to junkCells. Shrinking never
            // goes below 2. The guard bounds the number of passes.
            while (total != junkCells && guard-- > 0)
            {
                int index = cursor++ % sizes.Count;
                if (total > junkCells && sizes[index] > 2) { sizes[index]--; total--; }
                else if (total < junkCells) { sizes[index]++; total++; }
            }
            return sizes;
        }

        private int PlaceCleanDataWithHoles(List<int> fileSizes, int cleanCells, int junkCells, Random random)
        {
            // Holes take at most half the junk and 40% of the clean cells. For 25 junk and 32
            // clean cells, min(12.5, 12.8) truncates to 12.
            int holeTotal = (int)Math.Min(junkCells * 0.5, cleanCells * 0.4);
            var holes = new List<int>();
            int placedHoleTotal = 0;
            var shuffledSizes = new List<int>(fileSizes);
            Shuffle(shuffledSizes, random);
            int firstHoleTarget = (int)(holeTotal * 0.5);
            for (int index = 0; index < shuffledSizes.Count; index++)
            {
                // Up to half the hole total is made of real file sizes, so some gaps fit a file
                // exactly. The loop stops at the first size that would overshoot.
                if (placedHoleTotal + shuffledSizes[index] > firstHoleTarget) break;
                holes.Add(shuffledSizes[index]);
                placedHoleTotal += shuffledSizes[index];
            }
            while (placedHoleTotal < holeTotal)
            {
                // The rest is made of 1-3 cell fillers, trimmed so the total lands on holeTotal.
                int filler = Math.Min(holeTotal - placedHoleTotal, 1 + random.Next(3));
                holes.Add(filler);
                placedHoleTotal += filler;
            }
            // Every clean run needs at least one cell, so there can be at most cleanCells - 1
            // holes. Extra holes are dropped from the end.
            while (holes.Count > 0 && holes.Count + 1 > cleanCells)
            {
                placedHoleTotal -= holes[holes.Count - 1];
                holes.RemoveAt(holes.Count - 1);
            }
            Shuffle(holes, random);
            int[] segments = SplitIntoRuns(cleanCells, holes.Count + 1, random);
            int cursor = 0;
            for (int segment = 0; segment < segments.Length; segment++)
            {
                for (int offset = 0; offset < segments[segment]; offset++) cells[cursor++] = DefragCellState.Clean;
                // There is one more clean run than holes, so the last run has no hole after it.
                if (segment >= holes.Count) continue;
                var holeCells = new int[holes[segment]];
                for (int offset = 0; offset < holeCells.Length; offset++) holeCells[offset] = cursor++;
                // Hole cells are not repainted. They keep their existing state and are recorded as
                // a gap in ascending order.
                gaps.Add(new Gap { Cells = holeCells });
            }
            bufferCursor = cursor;
            return placedHoleTotal;
        }

        private void PlaceFiles(List<int> sizes, int regionStart, Random random)
        {
            var pieceFileIds = new List<int>();
            var pieceSizes = new List<int>();
            var fileCells = new List<List<int>>(sizes.Count);
            int fileTotal = 0;
            for (int fileId = 0; fileId < sizes.Count; fileId++)
            {
                // Each file is cut into 1 to 3 pieces, and never more pieces than it has cells.
                int maxParts = Math.Max(1, Math.Min(3, sizes[fileId]));
                int parts = 1 + random.Next(maxParts);
                int[] partSizes = SplitIntoRuns(sizes[fileId], parts, random);
                for (int part = 0; part < partSizes.Length; part++)
                {
                    pieceFileIds.Add(fileId);
                    pieceSizes.Add(partSizes[part]);
                }
                fileCells.Add(new List<int>(sizes[fileId]));
                fileTotal += sizes[fileId];
            }

            // Files never overlap: keep every separation as real free space and mix the file order.
            var order = new List<int>(pieceFileIds.Count);
            for (int piece = 0; piece < pieceFileIds.Count; piece++) order.Add(piece);
            Shuffle(order, random);
            int fileSlack = Math.Max(0, cells.Length - regionStart - fileTotal);
            // A guaranteed one-cell separation is used only when the slack covers every piece.
            // Otherwise pieces may touch, with only random extra spacing. For 100 cells at full
            // fill, the slack is 18.
            int minimalGaps = fileSlack >= order.Count ? 1 : 0;
            fileSlack -= minimalGaps * order.Count;
            int cursor = regionStart;
            for (int orderIndex = 0; orderIndex < order.Count; orderIndex++)
            {
                int remainingFiles = order.Count - orderIndex;
                int extraGap = fileSlack > 0 ? random.Next(Math.Max(1, (2 * fileSlack) / remainingFiles) + 1) : 0;
                extraGap = Math.Min(extraGap, fileSlack);
                fileSlack -= extraGap;
                cursor += minimalGaps + extraGap;
                int piece = order[orderIndex];
                var owned = fileCells[pieceFileIds[piece]];
                // A file's cells are listed in placement order, which is shuffled, so they are not
                // necessarily ascending. The bound at the map end can leave a file short.
                for (int offset = 0; offset < pieceSizes[piece] && cursor < cells.Length; offset++) owned.Add(cursor++);
            }

            for (int fileId = 0; fileId < fileCells.Count; fileId++)
            {
                if (fileCells[fileId].Count == 0) continue;
                // Ids come from files.Count so that an Id always equals the file's list index,
                // which fileIdByCell lookups rely on even when a file is skipped.
                var file = new DefragMapFile { Id = files.Count, Cells = fileCells[fileId].ToArray() };
                for (int index = 0; index < file.Cells.Length; index++)
                {
                    cells[file.Cells[index]] = DefragCellState.Junk;
                    fileIdByCell[file.Cells[index]] = file.Id;
                }
                files.Add(file);
            }
            RemainingFileCount = files.Count;
        }

        private static int[] SplitIntoRuns(int total, int parts, Random random)
        {
            // Each part needs at least one unit, so parts is capped at total.
            parts = Math.Max(1, Math.Min(parts, total));
            var result = new int[parts];
            var weights = new double[parts];
            double weightTotal = 0d;
            for (int index = 0; index < parts; index++) { weights[index] = 0.3 + random.NextDouble(); weightTotal += weights[index]; }
            int extra = total - parts;
            int assigned = 0;
            for (int index = 0; index < parts; index++)
            {
                // Each part gets 1 plus a floored share of the extra, using weights of 0.3-1.3.
                // Flooring leftovers are handed out round-robin from part 0. Example: total 10, 3
                // parts, weights 0.5, 1.0 and 0.8 give 2, 4 and 3, then the leftover makes it 3,
                // 4, 3.
                result[index] = 1 + (int)(extra * weights[index] / weightTotal);
                assigned += result[index];
            }
            int cursor = 0;
            while (assigned < total)
            {
                result[cursor]++;
                assigned++;
                cursor = (cursor + 1) % parts;
            }
            return result;
        }

        private void PlaceLostCluster(int regionStart, Random random)
        {
            // A lost cluster appears only when files exist and on about 35% of seeds.
            if (files.Count == 0 || random.NextDouble() >= 0.35) return;
            for (int attempt = 0; attempt < 64; attempt++)
            {
                // Up to 64 random tries inside the file region. If every try lands on a non-Free
                // cell, there is no cluster and LostClusterIndex stays -1.
                int index = regionStart + random.Next(Math.Max(1, cells.Length - regionStart));
                if (index < cells.Length && cells[index] == DefragCellState.Free)
                {
                    cells[index] = DefragCellState.LostCluster;
                    LostClusterIndex = index;
                    return;
                }
            }
        }

        private static void Shuffle(List<int> values, Random random)
        {
            // Fisher-Yates shuffle, driven by the seeded Random so that layouts can be reproduced.
            for (int index = values.Count - 1; index > 0; index--)
            {
                int other = random.Next(index + 1);
                int value = values[index];
                values[index] = values[other];
                values[other] = value;
            }
        }

        /// <summary>
        /// Reserved counts how many leading cells are already promised to moves. It only grows
        /// toward Cells.Length.
        /// </summary>
        private sealed class Gap { public int[] Cells; public int Reserved; }
    }

    /// <summary>Immutable-ish view of the current move plan.</summary>
    public sealed class DefragMapMove
    {
        /// <summary>
        /// The setters are internal, so only code in this assembly, here BeginMove, fills in a
        /// move.
        /// </summary>
        public DefragMapFile File { get; internal set; }
        public int[] Targets { get; internal set; }
        public DefragFit Fit { get; internal set; }
    }
}
