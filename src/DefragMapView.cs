/*
 * Draws a clickable Windows 98 style defrag cluster map for one drive and turns the player's
 * clicks, the drive's automation and a closing sweep into file moves that clean that drive's junk.
 * SetDrive picks the drive and Regenerate sizes the boxes, builds a fresh DefragMapModel and
 * clears a point-filtered texture. Each frame, Update advances a reveal timer, the moves in
 * flight, automation, the finale, notes, the surface head band and the drive sound. Redraw then
 * repaints only the cells whose look changed. Completing a move asks DefragService to clean
 * megabytes in proportion to the file's cell count, and the model, the timers and the cached
 * per-cell looks are all reset together on each regeneration.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // The Win98 Defrag cluster map.
    //
    // Every grid cell is the same size. Each cluster is a raised box: a light edge along the top
    // and left, a dark edge along the bottom and right, and a flat body between them. A thin gap
    // on the right and bottom of each cell stays empty, and those gaps read as the gridlines
    // between clusters. Empty clusters show the Defrag Surface behind them when one is set, which
    // draws the slot grid and the drive head band. For a moment after the drive is selected the
    // map draws in from the top like a disk being read. Boxes scale with the disk so the box count
    // stays between the small and large disk counts.
    public sealed class DefragMapView : MonoBehaviour, IPointerClickHandler, IPointerMoveHandler, IPointerExitHandler
    {
        /// <summary>
        /// Also handed to DefragLegendOverlay and DefragUiFactory.CreateNote, so notes and the
        /// legend take their text style from this label.
        /// </summary>
        [Tooltip("Label whose font and size the map notes and the Legend reuse, so they match the panel.")]
        [SerializeField] private TMP_Text noteStyleSource;
        /// <summary>
        /// EnsureImage checks this once: when set, it copies the material and switches empty cells
        /// to see-through so the surface shows behind the texture.
        /// </summary>
        [Tooltip("Defrag Surface material drawn behind the clusters: the empty slot grid and the drive head band. Leave empty for a plain white map.")]
        [SerializeField] private Material surfaceMaterial;
        [Tooltip("Disk loop played while the drive head reads or writes. Leave empty for a silent map.")]
        [SerializeField] private ResearchDecodingLoopSfxPlayer driveLoopSfx;
        /// <summary>
        /// Update resets the hold to this value on every frame that a move or the reveal is
        /// running, then counts it down once they stop.
        /// </summary>
        [Tooltip("Seconds the disk loop keeps playing after the last move, so back-to-back clicks do not stutter.")]
        [Min(0f)]
        [SerializeField] private float driveLoopHoldSeconds = 0.25f;
        [Tooltip("Played once when the shown drive finishes defragmenting, with the completion note. Optional.")]
        [SerializeField] private AudioClip completeClip;
        /// <summary>
        /// Used in TickSurface as the number of seconds for idleRow to cover all rows, so the drift
        /// speed in rows per second is rows / idleSweepSeconds.
        /// </summary>
        [Tooltip("Seconds the idle head band takes to drift once down the map while nothing is moving.")]
        [Min(1f)]
        [SerializeField] private float idleSweepSeconds = 8f;
        [Tooltip("Head band strength while nothing is moving. 1 is the strength while a file moves.")]
        [Range(0f, 1f)]
        [SerializeField] private float idleBandStrength = 0.35f;
        [Tooltip("Pixels kept free around the cluster grid inside the white map field.")]
        [Min(0f)]
        [SerializeField] private float padding = 6f;
        /// <summary>
        /// GetBoxSize blends this count and largeDiskClusterCount on a log scale of disk size to
        /// get the box count it aims for.
        /// </summary>
        [Tooltip("About how many boxes the map shows for the smallest disk (2 GB). Fewer boxes means bigger boxes.")]
        [Min(64)]
        [SerializeField] private int smallDiskClusterCount = 900;
        [Tooltip("About how many boxes the map shows for the largest disk (60 GB).")]
        [Min(64)]
        [SerializeField] private int largeDiskClusterCount = 4500;
        [Tooltip("Box height divided by box width. Win98 Defrag boxes are slightly taller than wide.")]
        [Range(0.5f, 2f)]
        [SerializeField] private float boxAspect = 1.17f;
        /// <summary>
        /// While revealTimer is below this value, IsRevealing is true: clicks, hover, automation
        /// and the finale wait, and Redraw shows only the rows reached so far.
        /// </summary>
        [Tooltip("Seconds a drive's map takes to draw in from the top after it is selected, like Win98 reading drive information.")]
        [Min(0f)]
        [SerializeField] private float revealSeconds = 0.9f;
        [Tooltip("Pause after the last gap fills before the remaining files sweep into place.")]
        [Min(0f)]
        [SerializeField] private float finalePauseSeconds = 0.6f;
        /// <summary>
        /// Spread by StartMove as finaleSweepSeconds / (remaining files + 1) per move, clamped
        /// between 0.08 and 0.35 seconds.
        /// </summary>
        [Tooltip("Total time the final sweep takes, spread over the files left.")]
        [Min(0.5f)]
        [SerializeField] private float finaleSweepSeconds = 3.5f;
        [Tooltip("Seconds a map note such as Perfect fit! stays visible.")]
        [Min(0.5f)]
        [SerializeField] private float noteSeconds = 2.2f;
        /// <summary>
        /// Update redraws once redrawTimer reaches 1 / redrawsPerSecond; at 30 that is every 0.033
        /// seconds, however fast frames arrive.
        /// </summary>
        [Tooltip("Map redraws per second while files move. The look stays choppy like the real Win98 defrag.")]
        [Range(10f, 60f)]
        [SerializeField] private float redrawsPerSecond = 30f;

        /// <summary>
        /// The service for the shown drive; the view reads capacity, junk and upgrades from it and
        /// reports every cleaned file back to it.
        /// </summary>
        private DefragService defrag;
        /// <summary>
        /// Rebuilt by every Regenerate call; cell indices count row by row from the top-left, so
        /// index = row * columns + column.
        /// </summary>
        private DefragMapModel model;
        /// <summary>
        /// Moves that have started but not finished; its count is held against defrag.CacheFiles
        /// for clicks and automation.
        /// </summary>
        private readonly List<ActiveMove> activeMoves = new List<ActiveMove>();
        private readonly List<Note> notes = new List<Note>();
        private readonly HashSet<int> previewCells = new HashSet<int>();
        /// <summary>
        /// -1 means no drive is chosen; Regenerate then uses a disk size of 0 and zero junk.
        /// </summary>
        private int slotIndex = -1;
        private int generatedDiskGb;
        /// <summary>
        /// Counted up on each Regenerate and mixed into the model seed, so rebuilding the same
        /// drive gives a different layout.
        /// </summary>
        private int generationCount;
        /// <summary>
        /// Junk in megabytes when the current map was built; ShouldRegenerate compares it with the
        /// current junk to see whether a finished map has new junk to show.
        /// </summary>
        private BigDouble junkAtGeneration = BigDouble.Zero;
        /// <summary>
        /// Junk megabytes behind one junk cell, fixed at generation. For example, 1,200 MB spread
        /// over 600 junk cells gives 2 MB a cell.
        /// </summary>
        private BigDouble megabytesPerCell = BigDouble.Zero;
        private int columns;
        private int rows;
        private Vector2Int boxSize;
        private Texture2D texture;
        private Color32[] pixels;
        /// <summary>
        /// Last look painted into each cell. Redraw compares against it so it repaints only changed
        /// cells, and Regenerate fills it with byte.MaxValue so the first Redraw paints every cell.
        /// </summary>
        private byte[] drawnStates;
        private RawImage mapImage;
        private RectTransform mapImageRect;
        private RawImage surfaceImage;
        /// <summary>
        /// A per-view copy of surfaceMaterial, so setting _Grid, _Box and _Head here never changes
        /// the shared asset; OnDestroy destroys it.
        /// </summary>
        private Material surfaceRuntimeMaterial;
        private static readonly int GridId = Shader.PropertyToID("_Grid");
        private static readonly int BoxId = Shader.PropertyToID("_Box");
        private static readonly int HeadId = Shader.PropertyToID("_Head");
        /// <summary>
        /// Measured in cells: x is the column and y is the row from the top, matching the _Grid
        /// values given to the surface shader.
        /// </summary>
        private Vector2 headPosition;
        private float headStrength;
        private float spotStrength;
        private float idleRow;
        private RectTransform overlayRoot;
        private DefragLegendOverlay legend;
        /// <summary>
        /// Set by TickMoves to the cell being read or written this frame, or -1 when no move is
        /// running.
        /// </summary>
        private int headCell = -1;
        private int hoveredCell = -1;
        private bool finaleRunning;
        private float finaleTimer;
        private float redrawTimer;
        private float blinkTimer;
        private float revealTimer;
        private float driveLoopHoldTimer;
        private bool driveLoopActive;
        private bool textureDirty;

        private static readonly Color32 BackgroundColor = new Color32(255, 255, 255, 255);
        // Fully transparent white: the Defrag Surface draws the empty grid through it.
        private static readonly Color32 SeeThroughColor = new Color32(255, 255, 255, 0);
        /// <summary>
        /// EnsureImage switches this to SeeThroughColor when a surface material is set. Regenerate
        /// and DrawCell paint every empty pixel with it.
        /// </summary>
        private Color32 emptyColor = BackgroundColor;

        /// <summary>
        /// View-only looks that share the byte space of the DefragCellState values that Redraw
        /// casts to bytes. Redraw picks them for the hovered file, its preview targets and the
        /// blinking next gap, and GetPalette colors them.
        /// </summary>
        private const byte LookHot = 100;
        private const byte LookPreview = 101;
        private const byte LookGap = 102;

        /// <summary>
        /// Switching to another service or slot first completes the moves in flight against the old
        /// drive, and only then rebuilds. Calling again with the same drive rebuilds only when
        /// ShouldRegenerate finds the disk size or the junk changed.
        /// </summary>
        public void SetDrive(DefragService defragService, int selectedSlotIndex)
        {
            EnsureImage();
            if (defragService != defrag || selectedSlotIndex != slotIndex)
            {
                FinishActiveMovesNow();
                defrag = defragService;
                slotIndex = selectedSlotIndex;
                Regenerate();
            }
            else if (ShouldRegenerate())
            {
                Regenerate();
            }
            // The service hears the shown slot only while this view is active and enabled, and -1
            // otherwise; OnEnable and OnDisable keep it in step later.
            defrag?.SetVisualDrive(isActiveAndEnabled ? slotIndex : -1);
        }

        public void ToggleLegend()
        {
            EnsureImage();
            if (legend == null)
            {
                // Built lazily after EnsureImage so overlayRoot exists; the third argument tells
                // the legend whether a surface material is drawn behind the map.
                legend = new DefragLegendOverlay(overlayRoot, noteStyleSource, surfaceImage != null);
            }
            legend.Toggle(GetBoxRepresentsText(), GetLostClusterText());
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks are ignored during the reveal, before a drive is set and for any button but
            // the left one.
            if (model == null || defrag == null || IsRevealing || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            int cell = GetCellAt(eventData.position, eventData.pressEventCamera);
            if (cell < 0)
            {
                return;
            }
            // A lost cluster to recover wins over a file underneath it.
            if (model.LostClusterIndex == cell && model.TryTakeLostCluster(cell))
            {
                RecoverLostCluster(cell);
                return;
            }
            DefragMapFile file = model.GetMovableFileAt(cell);
            if (file == null)
            {
                return;
            }
            // The cache size caps moves in flight, whether from clicks or automation; a full cache
            // shows a note at the clicked cell and starts nothing.
            if (activeMoves.Count >= defrag.CacheFiles)
            {
                ShowNote(Loc.Get("defrag.map.note.cache_full"), cell);
                return;
            }
            // The hand flag passed here is true only when AutomationStage is at least 1; StartMove
            // then halves the move time and it changes the reward multiplier in CompleteMove.
            DefragMapMove move = StartMove(file, defrag.AutomationStage >= 1);
            if (move != null && move.Fit == DefragFit.Perfect)
            {
                // The perfect-fit note sits on the first target cell, or on the clicked cell when
                // the move has no targets.
                ShowNote(Loc.Get("defrag.map.note.perfect"), move.Targets.Length > 0 ? move.Targets[0] : cell);
            }
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            // Only stored here; BuildPreview and Redraw read hoveredCell on the next redraw to
            // highlight the file and its targets.
            hoveredCell = GetCellAt(eventData.position, eventData.enterEventCamera);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hoveredCell = -1;
        }

        private void OnEnable()
        {
            // Reports the slot directly since the object is enabling; slotIndex is still -1 if no
            // drive was set.
            defrag?.SetVisualDrive(slotIndex);
        }

        private void OnDisable()
        {
            SetDriveLoop(false);
            driveLoopHoldTimer = 0f;
            // Moves in flight are finished at once rather than lost.
            FinishActiveMovesNow();
            defrag?.SetVisualDrive(-1);
            hoveredCell = -1;
            // Walks backwards so DestroyNote's RemoveAt never skips a note.
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                DestroyNote(i);
            }
        }

        private void OnDestroy()
        {
            if (texture != null)
            {
                Destroy(texture);
            }
            if (surfaceRuntimeMaterial != null)
            {
                Destroy(surfaceRuntimeMaterial);
            }
        }

        /// <summary>
        /// Unity calls this when the panel's rect changes size; the map is rebuilt so the box grid
        /// fits the new frame.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (!isActiveAndEnabled || model == null || mapImageRect == null)
            {
                return;
            }
            // Do not redraw while clusters are moving or the write-backs would vanish.
            if (activeMoves.Count == 0)
            {
                Regenerate();
            }
        }

        private void Update()
        {
            if (model == null || defrag == null)
            {
                return;
            }
            // Unscaled time keeps the map, reveal and notes running at the same pace when the
            // game's time scale changes.
            float delta = Time.unscaledDeltaTime;
            revealTimer += delta;
            // Moves run even during the reveal, while new automatic and finale moves wait until it
            // ends.
            TickMoves(delta);
            if (!IsRevealing)
            {
                TickAutomation();
                TickFinale(delta);
            }
            TickNotes(delta);
            TickSurface(delta);
            bool driving = activeMoves.Count > 0 || IsRevealing;
            // While driving, the hold is refilled each frame; afterwards it counts down, so the
            // loop plays for driveLoopHoldSeconds after the last move before SetDriveLoop turns it
            // off.
            driveLoopHoldTimer = driving ? driveLoopHoldSeconds : Mathf.Max(0f, driveLoopHoldTimer - delta);
            SetDriveLoop(driving || driveLoopHoldTimer > 0f);
            // A finished map with nothing in flight is rebuilt as soon as the drive gains new junk
            // or its disk size changes.
            if (model.IsComplete && activeMoves.Count == 0 && ShouldRegenerate())
            {
                Regenerate();
            }
            blinkTimer += delta;
            redrawTimer += delta;
            // The timer is reset to zero rather than reduced, so a long frame never triggers a
            // burst of catch-up redraws.
            if (redrawTimer >= 1f / redrawsPerSecond)
            {
                redrawTimer = 0f;
                Redraw();
            }
        }

        /// <summary>
        /// Returns null, with nothing added, when the model refuses the move.
        /// </summary>
        private DefragMapMove StartMove(DefragMapFile file, bool isHand)
        {
            DefragMapMove move = model.BeginMove(file);
            if (move == null)
            {
                return null;
            }
            // Time scales with file size against the average file. For example, 600 junk cells
            // over 40 files gives an average of 15, so a 30-cell file has ratio 2 and takes
            // SeekSeconds plus twice SecondsPerAverageFile.
            float averageSize = model.Files.Count > 0 ? (float)model.JunkCellCount / model.Files.Count : 1f;
            float ratio = averageSize > 0f ? file.Size / averageSize : 1f;
            float seconds = defrag.SeekSeconds + (defrag.SecondsPerAverageFile * ratio);
            if (isHand)
            {
                seconds /= 2f;
            }
            if (finaleRunning)
            {
                // During the finale, size is ignored: 3.5 seconds over 9 files left plus one gives
                // 0.35, while 49 files left gives 0.07, which is clamped up to 0.08.
                seconds = Mathf.Clamp(finaleSweepSeconds / Mathf.Max(1, model.RemainingFileCount + 1), 0.08f, 0.35f);
            }
            // The time is split evenly between reading and writing.
            activeMoves.Add(new ActiveMove
            {
                Move = move,
                ReadSeconds = seconds * 0.5f,
                WriteSeconds = seconds * 0.5f,
                IsHand = isHand
            });
            return move;
        }

        // A move first reads the file's own blocks, then writes them to the targets over the
        // second half of its time. The head follows the move whose progress is set last, one
        // whole cluster at a time.
        private void TickMoves(float deltaTime)
        {
            headCell = -1;
            // Iterating backwards lets finished moves be removed in place. It also means the head
            // ends on the lowest index, the earliest move still in flight.
            for (int i = activeMoves.Count - 1; i >= 0; i--)
            {
                ActiveMove active = activeMoves[i];
                // ActiveMove is a class, so this update is kept in the list without writing the
                // item back.
                active.Elapsed += deltaTime;
                DefragMapMove move = active.Move;
                // Completion is checked before progress, so a move whose time ran out this frame
                // is finished without a last progress update.
                if (active.Elapsed >= active.ReadSeconds + active.WriteSeconds)
                {
                    activeMoves.RemoveAt(i);
                    CompleteMove(active, announce: true);
                    continue;
                }
                if (active.Elapsed < active.ReadSeconds)
                {
                    // Cells read so far, at least 1 and at most the file size. For example, a
                    // 10-cell file a quarter through a 1 second read gives ceil(2.5) = 3, and the
                    // head sits on File.Cells[2].
                    int read = Mathf.Clamp(Mathf.CeilToInt(active.Elapsed / active.ReadSeconds * move.File.Size), 1, move.File.Size);
                    model.SetMoveProgress(move, read, 0, false);
                    headCell = move.File.Cells[read - 1];
                }
                else
                {
                    // Targets written so far, rounded down. Halfway through the write of 10
                    // targets gives 5, and the head sits on Targets[5]; the clamp keeps the index
                    // inside the array.
                    int written = Mathf.FloorToInt((active.Elapsed - active.ReadSeconds) / active.WriteSeconds * move.Targets.Length);
                    model.SetMoveProgress(move, move.File.Size, written, true);
                    if (move.Targets.Length > 0)
                    {
                        headCell = move.Targets[Mathf.Clamp(written, 0, move.Targets.Length - 1)];
                    }
                }
            }
        }

        // Finishing a move takes the file off the map and cleans the junk it stood for.
        private void CompleteMove(ActiveMove active, bool announce)
        {
            // Read before the model changes, so the completion note plays only on the move that
            // finishes the map.
            bool wasComplete = model.IsComplete;
            model.CompleteMove(active.Move);
            // Junk cleaned is cells times megabytesPerCell, fixed at generation; a 12-cell file at
            // 2 MB a cell cleans 24 MB before multipliers.
            BigDouble cleaned = megabytesPerCell * active.Move.File.Size;
            BigDouble left = defrag.GetJunkMegabytes(slotIndex);
            // The 1.0001 factor allows a little rounding slack, so a last move that would clean
            // slightly less than the junk left still takes all of it.
            if (model.IsComplete && left <= cleaned * 1.0001)
            {
                // The last file: take exactly what was left, so floor rounding never strands a
                // sliver of junk behind an empty map.
                cleaned = left;
            }
            float cleanMultiplier = defrag.CleanupMultiplier * defrag.GetMapMoveRewardMultiplier(slotIndex, active.IsHand);
            defrag.CleanJunk(slotIndex, cleaned, cleanMultiplier);
            if (model.IsComplete)
            {
                finaleRunning = false;
                // Refreshed after cleaning, so ShouldRegenerate rebuilds only once the drive gains
                // junk beyond what is left now.
                junkAtGeneration = defrag.GetJunkMegabytes(slotIndex);
                // The note needs the drive's junk to be zero as well, not just an empty map, and
                // never plays for moves finished early by FinishActiveMovesNow.
                if (announce && !wasComplete && junkAtGeneration <= BigDouble.Zero)
                {
                    AnnounceDriveComplete();
                }
            }
        }

        // Shows the completion note and plays the completion sound once the shown drive is clean.
        private void AnnounceDriveComplete()
        {
            // -1 places the note at position zero instead of above a cell.
            ShowNote(Loc.Format("defrag.map.note.complete", PCStoreTargetDisplayFormatter.FormatDeskName(slotIndex)), -1);
            UiSfxService sfx = UiSfxService.Instance;
            if (completeClip != null && sfx != null)
            {
                sfx.PlayButtonClick(completeClip);
            }
        }

        // Completes every move in flight at once, without the completion note, so switching
        // drives never loses progress.
        private void FinishActiveMovesNow()
        {
            // Without a model or service there is nothing to apply the moves to, so they are
            // dropped.
            if (model == null || defrag == null)
            {
                activeMoves.Clear();
                return;
            }
            // Walks backwards and removes each move before completing it, so the junk cleaned by
            // CompleteMove matches what the moves would have cleaned on their own.
            for (int i = activeMoves.Count - 1; i >= 0; i--)
            {
                ActiveMove active = activeMoves[i];
                activeMoves.RemoveAt(i);
                CompleteMove(active, announce: false);
            }
            finaleRunning = false;
        }

        /// <summary>
        /// Runs only past automation stage 1 while the service reports this slot as being cleaned,
        /// and fills the free cache slots with files chosen by the model until it offers none.
        /// </summary>
        private void TickAutomation()
        {
            bool automating = defrag.AutomationStage >= 1 && defrag.IsAutomationCleaning(slotIndex);
            while (automating && activeMoves.Count < defrag.CacheFiles)
            {
                DefragMapFile candidate = model.PickAutoFile();
                if (candidate == null)
                {
                    break;
                }
                StartMove(candidate, false);
            }
        }

        // When no gap is left open but files remain, the remaining files sweep into place one
        // after another after a short pause, so the map ends in one clean pass. This runs only
        // while the workstation is not cleaning the drive, since the automation moves files itself.
        private void TickFinale(float deltaTime)
        {
            // Needed only when automation is not cleaning this slot, no gap is open, and some
            // remaining files are not already moving.
            bool needed = !(defrag.AutomationStage >= 1 && defrag.IsAutomationCleaning(slotIndex))
                && !model.HasOpenGap && model.RemainingFileCount > 0 && model.RemainingFileCount > model.MovingFileCount;
            if (!needed)
            {
                // When the finale is not needed, the pause timer is reset; finaleRunning is
                // cleared only once no files remain.
                if (model.RemainingFileCount == 0)
                {
                    finaleRunning = false;
                }
                finaleTimer = 0f;
                return;
            }
            if (!finaleRunning)
            {
                // The pause starts counting only when no moves are in flight, so it measures quiet
                // time after the last hand move.
                if (activeMoves.Count > 0)
                {
                    return;
                }
                finaleTimer += deltaTime;
                if (finaleTimer < finalePauseSeconds)
                {
                    return;
                }
                finaleRunning = true;
            }
            // Once running, the finale starts moves one at a time, each as soon as the previous
            // one finishes, with the short times set in StartMove.
            if (activeMoves.Count == 0)
            {
                DefragMapFile candidate = model.PickAutoFile();
                if (candidate != null)
                {
                    StartMove(candidate, false);
                }
            }
        }

        private void TickSurface(float deltaTime)
        {
            if (surfaceRuntimeMaterial == null || columns <= 0 || rows <= 0)
            {
                return;
            }
            // Frame-rate independent smoothing: at 60 frames a second the blend is 1 - e^(-14/60),
            // about 0.21 of the way to the target each frame.
            float blend = 1f - Mathf.Exp(-14f * deltaTime);
            if (IsRevealing && revealSeconds > 0f)
            {
                // The drive information pass: the band sweeps the whole surface over the reveal,
                // so the map reads as the disk being scanned from its first cluster down.
                idleRow = revealTimer / revealSeconds * rows;
                // Centered across the columns at full strength, with no spot.
                headPosition = new Vector2(columns * 0.5f, idleRow);
                headStrength = 1f;
                spotStrength = 0f;
            }
            else if (headCell >= 0)
            {
                Vector2 target = new Vector2(headCell % columns, headCell / columns);
                // A jump of more than 4 columns snaps x at once, so the head moves straight to a
                // new row of targets instead of gliding across the map.
                headPosition.x = Mathf.Abs(target.x - headPosition.x) > 4f ? target.x : Mathf.Lerp(headPosition.x, target.x, blend);
                headPosition.y = Mathf.Lerp(headPosition.y, target.y, blend);
                headStrength = Mathf.Lerp(headStrength, 1f, blend);
                spotStrength = Mathf.Lerp(spotStrength, 1f, blend);
                // Keeping idleRow on the head means the idle drift continues from where the last
                // move left it.
                idleRow = headPosition.y;
            }
            else
            {
                // A slow band drifting down the surface, so the drive does not read as frozen.
                idleRow += deltaTime * rows / idleSweepSeconds;
                // Wrapping from two rows past the bottom back to two rows above the top lets the
                // band leave and enter the map fully before it starts again.
                if (idleRow > rows + 2f)
                {
                    idleRow = -2f;
                }
                headPosition.y = idleRow;
                // Only a quarter of the blend, so the band fades down to idleBandStrength more
                // slowly than it rises to 1 for a move.
                headStrength = Mathf.Lerp(headStrength, idleBandStrength, blend * 0.25f);
                spotStrength = Mathf.Lerp(spotStrength, 0f, blend);
            }
            // Packs column, row, band strength and spot strength into the single _Head vector.
            surfaceRuntimeMaterial.SetVector(HeadId, new Vector4(headPosition.x, headPosition.y, headStrength, spotStrength));
        }

        private void RecoverLostCluster(int cell)
        {
            // The service decides whether a lost cluster is recovered, and hands back the file key
            // and the amount recovered.
            if (!defrag.TryRecoverLostCluster(slotIndex, out string file, out BigDouble amount))
            {
                return;
            }
            // The note names the found file with its line and the recovered size.
            ShowNote(Loc.Format("defrag.map.note.found",
                    DefragFoundFiles.GetName(file),
                    DefragFoundFiles.GetLine(file),
                    DefragDisplayFormat.FormatDataSize(amount)),
                cell);
            // Refreshed so the legend's found-file count matches after a recovery.
            legend?.Refresh(GetBoxRepresentsText(), GetLostClusterText());
        }

        private void SetDriveLoop(bool active)
        {
            // Only calls the player on a change, so Update can call this every frame.
            if (active == driveLoopActive)
            {
                return;
            }
            driveLoopActive = active;
            if (driveLoopSfx != null)
            {
                driveLoopSfx.SetDecodingLoopActive(active);
            }
        }

        private bool IsRevealing => revealTimer < revealSeconds;

        private string GetLostClusterText()
        {
            // Null when no drive is set.
            return defrag == null
                ? null
                : Loc.Format("defrag.legend.lost_found",
                    RegionalFormat.FormatInteger(defrag.FoundFileCount),
                    RegionalFormat.FormatInteger(25));
        }

        /// <summary>
        /// Never rebuilds while moves are in flight. Otherwise, a change in disk capacity or a
        /// missing model rebuilds, zero junk rebuilds only a map that still shows files, and other
        /// junk rebuilds only a finished map whose junk changed since generation.
        /// </summary>
        private bool ShouldRegenerate()
        {
            if (defrag == null || activeMoves.Count > 0)
            {
                return false;
            }
            if (defrag.GetDiskCapacityGb(slotIndex) != generatedDiskGb)
            {
                return true;
            }
            BigDouble junk = defrag.GetJunkMegabytes(slotIndex);
            if (model == null)
            {
                return true;
            }
            if (junk <= BigDouble.Zero)
            {
                return !model.IsComplete;
            }
            return model.IsComplete && junk != junkAtGeneration;
        }

        private void Regenerate()
        {
            EnsureImage();
            // Moves are dropped here, not completed; SetDrive completes them first when switching
            // drives, and the other callers rebuild only when no moves are in flight.
            activeMoves.Clear();
            finaleRunning = false;
            finaleTimer = 0f;
            // Restarts the draw-in from the top for every rebuild, including resizes and new junk.
            revealTimer = 0f;
            previewCells.Clear();
            generatedDiskGb = defrag != null && slotIndex >= 0 ? defrag.GetDiskCapacityGb(slotIndex) : 0;
            junkAtGeneration = defrag != null && slotIndex >= 0 ? defrag.GetJunkMegabytes(slotIndex) : BigDouble.Zero;
            Rect frame = ((RectTransform)transform).rect;
            // At least one pixel each way, so a collapsed frame still gives a 1 by 1 grid.
            float usableWidth = Mathf.Max(1f, frame.width - (padding * 2f));
            float usableHeight = Mathf.Max(1f, frame.height - (padding * 2f));
            boxSize = GetBoxSize(generatedDiskGb, usableWidth * usableHeight);
            // Whole boxes only. For example, 600 usable pixels with 15-pixel boxes gives 40
            // columns, and leftover pixels are not used.
            columns = Mathf.Max(1, Mathf.FloorToInt(usableWidth / boxSize.x));
            rows = Mathf.Max(1, Mathf.FloorToInt(usableHeight / boxSize.y));
            // The model is asked to fill this fraction of the cells with junk.
            float fill = defrag != null && slotIndex >= 0 ? defrag.GetJunkFill01(slotIndex) : 0f;
            generationCount++;
            // Seed mixes slot and generation count; slot 2 on its third generation gives 2 * 7919
            // + 3 * 104729 = 330025.
            model = DefragMapModel.Generate(columns * rows, fill, (slotIndex * 7919) + (generationCount * 104729));
            // Zero junk cells gives zero megabytes a cell, and GetBoxRepresentsText then falls
            // back to capacity per cell.
            megabytesPerCell = model.JunkCellCount > 0 ? junkAtGeneration / model.JunkCellCount : BigDouble.Zero;

            int textureWidth = columns * boxSize.x;
            int textureHeight = rows * boxSize.y;
            // The texture is reused when the size is unchanged and replaced otherwise, together
            // with its pixel buffer.
            if (texture == null || texture.width != textureWidth || texture.height != textureHeight)
            {
                if (texture != null)
                {
                    Destroy(texture);
                }
                texture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "DefragMapTexture"
                };
                pixels = new Color32[textureWidth * textureHeight];
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = emptyColor;
            }
            // Filled with byte.MaxValue, which differs from every look used here, so the next
            // Redraw treats every cell as changed and paints it.
            drawnStates = new byte[columns * rows];
            for (int i = 0; i < drawnStates.Length; i++)
            {
                drawnStates[i] = byte.MaxValue;
            }
            mapImage.texture = texture;
            // The image is sized to the whole-box texture and centered by EnsureImage's anchors,
            // so padding and leftover pixels stay around it.
            mapImageRect.sizeDelta = new Vector2(textureWidth, textureHeight);
            if (surfaceImage != null)
            {
                ((RectTransform)surfaceImage.transform).sizeDelta = mapImageRect.sizeDelta;
                // Tells the surface shader the grid size and box size in pixels, then the gap and
                // edge widths, so its slot grid lines up with the boxes.
                surfaceRuntimeMaterial.SetVector(GridId, new Vector4(columns, rows, boxSize.x, boxSize.y));
                surfaceRuntimeMaterial.SetVector(BoxId, new Vector4(GetBoxGap(), GetBoxEdge(), 0f, 0f));
            }
            legend?.Refresh(GetBoxRepresentsText(), GetLostClusterText());
            Redraw();
        }

        // Only cells whose look changed since the last redraw are repainted, so hover, preview
        // and blink changes never leave stale pixels behind.
        private void Redraw()
        {
            if (model == null || texture == null)
            {
                return;
            }
            BuildPreview();
            int[] nextGap = model.GetNextGapCells();
            // The next-gap highlight blinks on for 0.4 seconds and off for 0.4 seconds.
            bool blinkOn = Mathf.Repeat(blinkTimer, 0.8f) < 0.4f;
            DefragMapFile hovered = hoveredCell >= 0 && !IsRevealing ? model.GetMovableFileAt(hoveredCell) : null;
            // During the reveal only whole rows above the sweep are drawn; at 0.45 of a 0.9 second
            // reveal with 22 rows, the first 11 rows are drawn.
            int drawnCells = IsRevealing && revealSeconds > 0f
                ? Mathf.FloorToInt(revealTimer / revealSeconds * rows) * columns
                : drawnStates.Length;
            for (int cell = 0; cell < drawnStates.Length; cell++)
            {
                byte look = (byte)model.GetCell(cell);
                // Looks are chosen by priority: rows not yet revealed show as free, then cells of
                // the hovered file, then its preview targets, then the blinking next gap.
                if (cell >= drawnCells)
                {
                    look = (byte)DefragCellState.Free;
                }
                else if (hovered != null && look == (byte)DefragCellState.Junk && model.GetMovableFileAt(cell) == hovered)
                {
                    look = LookHot;
                }
                else if (previewCells.Contains(cell))
                {
                    look = LookPreview;
                }
                else if (blinkOn && look == (byte)DefragCellState.Free && System.Array.IndexOf(nextGap, cell) >= 0)
                {
                    look = LookGap;
                }
                if (drawnStates[cell] != look)
                {
                    drawnStates[cell] = look;
                    DrawCell(cell, look);
                    textureDirty = true;
                }
            }
            // The texture is uploaded only when some cell changed, and only once per Redraw.
            if (textureDirty)
            {
                textureDirty = false;
                texture.SetPixels32(pixels);
                texture.Apply(false);
            }
        }

        /// <summary>
        /// Fills previewCells with the cells the model would write the hovered file to; outside the
        /// reveal and hover it stays empty.
        /// </summary>
        private void BuildPreview()
        {
            previewCells.Clear();
            DefragMapFile hovered = hoveredCell >= 0 && !IsRevealing ? model.GetMovableFileAt(hoveredCell) : null;
            if (hovered == null)
            {
                return;
            }
            int[] targets = model.PreviewTargets(hovered);
            for (int i = 0; i < targets.Length; i++)
            {
                previewCells.Add(targets[i]);
            }
        }

        // Raised boxes: a light edge along the top and left, a dark edge along the bottom and
        // right, and a flat body between them. The gap left empty on the right and bottom of
        // each cell reads as the gridlines between clusters.
        private void DrawCell(int cell, byte look)
        {
            int columnIndex = cell % columns;
            int rowIndex = cell / columns;
            int originX = columnIndex * boxSize.x;
            // Texture rows count from the bottom while cell rows count from the top, so row 0
            // lands at the highest pixel rows.
            int originY = (rows - 1 - rowIndex) * boxSize.y;
            int gap = GetBoxGap();
            int edge = GetBoxEdge();
            // At least one pixel of body is kept even when the gap is as wide as the box.
            int visibleWidth = Mathf.Max(1, boxSize.x - gap);
            int visibleHeight = Mathf.Max(1, boxSize.y - gap);
            // Free cells are painted entirely in emptyColor, so with a surface set they show the
            // surface's own slot grid.
            bool notMapped = look == (byte)DefragCellState.Free;
            GetPalette(look, out Color32 main, out Color32 light, out Color32 dark);
            int textureWidth = texture.width;
            for (int y = 0; y < boxSize.y; y++)
            {
                for (int x = 0; x < boxSize.x; x++)
                {
                    // Flips y so boxY 0 is the top of the box. With a 15 by 18 box, gap 1 and edge
                    // 1: x 14 or boxY 17 is the empty gap, x 13 or boxY 16 is dark, x 0 or boxY 0
                    // is light, and the rest is main.
                    int boxY = boxSize.y - 1 - y;
                    Color32 color;
                    if (notMapped || x >= visibleWidth || boxY >= visibleHeight)
                    {
                        color = emptyColor;
                    }
                    else if (x >= visibleWidth - edge || boxY >= visibleHeight - edge)
                    {
                        color = dark;
                    }
                    else if (x < edge || boxY < edge)
                    {
                        color = light;
                    }
                    else
                    {
                        color = main;
                    }
                    pixels[((originY + y) * textureWidth) + originX + x] = color;
                }
            }
        }

        /// <summary>
        /// Public and static, so other code can color cells the same way. Looks 1 to 5 and the
        /// three view-only looks have a main color with a light and a dark edge; any other byte
        /// gets plain background for all three.
        /// </summary>
        public static void GetPalette(byte look, out Color32 main, out Color32 light, out Color32 dark)
        {
            switch (look)
            {
                case 1:  main = Hex(0x1638E0); light = Hex(0x6F86FF); dark = Hex(0x000A6E); return;
                case 2:  main = Hex(0x00C4CC); light = Hex(0x9FF6FA); dark = Hex(0x00646E); return;
                case 3:  main = Hex(0x00C800); light = Hex(0xB4FFB4); dark = Hex(0x005A00); return;
                case 4:  main = Hex(0xE00000); light = Hex(0xFF9C9C); dark = Hex(0x5A0000); return;
                case 5:  main = Hex(0xE8A317); light = Hex(0xFFD98A); dark = Hex(0x6B4700); return;
                case LookHot:     main = Hex(0x8FFBFF); light = Hex(0xFFFFFF); dark = Hex(0x007C84); return;
                case LookPreview: main = Hex(0xB4FFB4); light = Hex(0xFFFFFF); dark = Hex(0x23834B); return;
                case LookGap:     main = Hex(0xD4D0C8); light = Hex(0xFFFFFF); dark = Hex(0x808080); return;
                default:          main = light = dark = BackgroundColor; return;
            }
        }

        /// <summary>
        /// About one sixteenth of the box width and never below one pixel; a 32-pixel box gets a
        /// 2-pixel gap.
        /// </summary>
        private int GetBoxGap()
        {
            return Mathf.Max(1, Mathf.RoundToInt(boxSize.x / 16f));
        }

        /// <summary>
        /// About one twelfth of the box width and at least one pixel; a 32-pixel box gets a 3-pixel
        /// edge.
        /// </summary>
        private int GetBoxEdge()
        {
            return Mathf.Max(1, Mathf.RoundToInt(boxSize.x / 12f));
        }

        // Colors are written as 0xRRGGBB.
        private static Color32 Hex(int rgb)
        {
            // For example, 0x123456 gives red 0x12, green 0x34 and blue 0x56, always fully opaque.
            return new Color32((byte)((rgb >> 16) & 255), (byte)((rgb >> 8) & 255), (byte)(rgb & 255), 255);
        }

        // Box size follows the disk: all boxes are the same size, so small disks get a few big
        // clusters and big disks many small ones. Disk size is compared on a log scale so the
        // range works for a 2 GB laptop and a 60 GB tower alike, and the target count is followed
        // over the area that is actually there to fill, so the count holds for wide boxes as well
        // as square ones.
        private Vector2Int GetBoxSize(int diskGb, float usableArea)
        {
            // t runs from 0 at 2 GB to 1 at 60 GB on a log scale, so about 11 GB, the geometric
            // middle, gives 0.5. Sizes outside the range are clamped and 0 or less gives 0.
            float t = diskGb <= 0 ? 0f : Mathf.InverseLerp(Mathf.Log(2f), Mathf.Log(60f), Mathf.Log(Mathf.Clamp(diskGb, 2, 60)));
            // The count is blended on a log scale as well: with the defaults, t 0.5 aims for about
            // 2,012 boxes, the geometric mean of 900 and 4,500.
            float targetCount = Mathf.Exp(Mathf.Lerp(Mathf.Log(smallDiskClusterCount), Mathf.Log(largeDiskClusterCount), t));
            // Solves width * width * boxAspect * count = area. A 600 by 400 area at 900 boxes
            // gives a width of about 15.1, so boxes are 15 by 18, which fit as 40 by 22 = 880
            // cells.
            float width = Mathf.Sqrt(usableArea / (targetCount * boxAspect));
            // Both sides are at least 4 pixels so edges and gaps still fit.
            return new Vector2Int(Mathf.Max(4, Mathf.RoundToInt(width)), Mathf.Max(4, Mathf.RoundToInt(width * boxAspect)));
        }

        private string GetBoxRepresentsText()
        {
            // Uses megabytes per junk cell when there is junk, otherwise the disk capacity spread
            // over all cells, with GB turned into MB by 1,024.
            BigDouble perCell = megabytesPerCell > BigDouble.Zero
                ? megabytesPerCell
                : defrag != null && slotIndex >= 0 && columns * rows > 0
                    ? new BigDouble(defrag.GetDiskCapacityGb(slotIndex) * 1024.0 / (columns * rows))
                    : BigDouble.Zero;
            return Loc.Format("defrag.legend.box_size", DefragDisplayFormat.FormatDataSize(perCell));
        }

        private int GetCellAt(Vector2 screenPosition, Camera eventCamera)
        {
            if (mapImageRect == null || model == null)
            {
                return -1;
            }
            // Screen points are turned into the image's local space with the event camera, so this
            // works for any canvas render mode.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(mapImageRect, screenPosition, eventCamera, out Vector2 local))
            {
                return -1;
            }
            Rect rect = mapImageRect.rect;
            float fromLeft = local.x - rect.xMin;
            // Measured from the top, because the cell index counts rows downward.
            float fromTop = rect.yMax - local.y;
            if (fromLeft < 0f || fromTop < 0f || fromLeft >= rect.width || fromTop >= rect.height)
            {
                return -1;
            }
            // Scales by the rect rather than boxSize, so it stays right when the image is shown at
            // a different size. A point 40% across 40 columns is column 16.
            int column = Mathf.FloorToInt(fromLeft / rect.width * columns);
            int row = Mathf.FloorToInt(fromTop / rect.height * rows);
            if (column < 0 || column >= columns || row < 0 || row >= rows)
            {
                return -1;
            }
            return (row * columns) + column;
        }

        /// <summary>
        /// Returns the cell's center in overlayRoot space, going through world space because the
        /// image and the overlay are separate transforms.
        /// </summary>
        private Vector2 GetCellLocalPosition(int cell)
        {
            Rect rect = mapImageRect.rect;
            float x = (cell % columns) + 0.5f;
            float row = (cell / columns) + 0.5f;
            Vector2 onMap = new Vector2(rect.xMin + (x / columns * rect.width), rect.yMax - (row / rows * rect.height));
            Vector3 world = mapImageRect.TransformPoint(onMap);
            return overlayRoot.InverseTransformPoint(world);
        }

        /// <summary>
        /// Builds the child objects once, in this order: surface, map texture, overlay. Later
        /// siblings draw on top, so the surface sits behind the clusters and notes sit above both.
        /// </summary>
        private void EnsureImage()
        {
            if (mapImage != null)
            {
                return;
            }
            if (surfaceMaterial != null)
            {
                GameObject surfaceObject = new GameObject("DefragMapSurface", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
                surfaceObject.transform.SetParent(transform, false);
                RectTransform surfaceRect = (RectTransform)surfaceObject.transform;
                surfaceRect.anchorMin = surfaceRect.anchorMax = new Vector2(0.5f, 0.5f);
                surfaceRect.pivot = new Vector2(0.5f, 0.5f);
                surfaceRect.anchoredPosition = Vector2.zero;
                surfaceImage = surfaceObject.GetComponent<RawImage>();
                // Only the map texture receives pointer events; the surface beneath it is not a
                // raycast target.
                surfaceImage.raycastTarget = false;
                surfaceRuntimeMaterial = new Material(surfaceMaterial) { name = surfaceMaterial.name + " (Runtime)" };
                surfaceImage.material = surfaceRuntimeMaterial;
                emptyColor = SeeThroughColor;
            }
            GameObject imageObject = new GameObject("DefragMapTexture", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            imageObject.transform.SetParent(transform, false);
            mapImageRect = (RectTransform)imageObject.transform;
            mapImageRect.anchorMin = mapImageRect.anchorMax = new Vector2(0.5f, 0.5f);
            mapImageRect.pivot = new Vector2(0.5f, 0.5f);
            mapImageRect.anchoredPosition = Vector2.zero;
            mapImage = imageObject.GetComponent<RawImage>();
            mapImage.raycastTarget = true;

            // Stretched over the whole panel, so notes can be kept inside the panel's bounds.
            GameObject overlayObject = new GameObject("DefragMapOverlay", typeof(RectTransform));
            overlayObject.transform.SetParent(transform, false);
            overlayRoot = (RectTransform)overlayObject.transform;
            overlayRoot.anchorMin = Vector2.zero;
            overlayRoot.anchorMax = Vector2.one;
            overlayRoot.offsetMin = overlayRoot.offsetMax = Vector2.zero;
        }

        private void ShowNote(string text, int cell)
        {
            if (overlayRoot == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            // At most three notes are shown; the oldest are removed first to make room.
            while (notes.Count >= 3)
            {
                DestroyNote(0);
            }
            RectTransform root = DefragUiFactory.CreateNote(overlayRoot, noteStyleSource, text);
            Vector2 position = cell >= 0 ? GetCellLocalPosition(cell) : Vector2.zero;
            Rect bounds = overlayRoot.rect;
            Vector2 size = root.sizeDelta;
            // Notes sit above their cell and stay inside the map.
            position.x = Mathf.Clamp(position.x, bounds.xMin + size.x * 0.5f, bounds.xMax - size.x * 0.5f);
            // Raised by the note's own height above the cell, then clamped so the whole note stays
            // inside the overlay.
            position.y = Mathf.Clamp(position.y + size.y, bounds.yMin + size.y * 0.5f, bounds.yMax - size.y * 0.5f);
            root.anchoredPosition = position;
            notes.Add(new Note
            {
                Root = root,
                Group = root.GetComponent<CanvasGroup>(),
                Remaining = noteSeconds
            });
        }

        private void TickNotes(float deltaTime)
        {
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                Note note = notes[i];
                note.Remaining -= deltaTime;
                if (note.Group != null)
                {
                    // Fades out over the last 0.4 seconds: with 2.2 seconds a note stays fully
                    // visible for 1.8 seconds.
                    note.Group.alpha = Mathf.Clamp01(note.Remaining / 0.4f);
                }
                if (note.Remaining <= 0f)
                {
                    DestroyNote(i);
                }
            }
        }

        private void DestroyNote(int index)
        {
            // The note object may already be destroyed with the overlay, so only a live root is
            // destroyed, but the entry is always removed.
            if (notes[index].Root != null)
            {
                Destroy(notes[index].Root.gameObject);
            }
            notes.RemoveAt(index);
        }

        /// <summary>
        /// A class, not a struct, so the loops in TickMoves and FinishActiveMovesNow change the
        /// stored instance directly.
        /// </summary>
        private sealed class ActiveMove
        {
            public DefragMapMove Move;
            public float Elapsed;
            public float ReadSeconds;
            public float WriteSeconds;
            public bool IsHand;
        }

        /// <summary>
        /// Remaining counts down in TickNotes and drives the fade through Group when the note has a
        /// CanvasGroup.
        /// </summary>
        private sealed class Note
        {
            public RectTransform Root;
            public CanvasGroup Group;
            public float Remaining;
        }
    }
}
