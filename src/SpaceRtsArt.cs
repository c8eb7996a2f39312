/*
 * Maps unit, building and effect animation states to frames in sprite sheets that are built on
 * first request and then cached. Unit sheets pack each kind's five animation columns back to back,
 * with the worker's carry frames after them. Building sheets pack idle, construction and damaged
 * frames, plus attack frames for turrets. The frame and shadow getters wrap the facing, turn a
 * state and running frame counter into a sheet frame, and fetch it from the cached sheet.
 * Rendering walks the same layout in reverse: UnitAnimOf and BuildingStateOf turn each sheet frame
 * back into the state the faction model builders draw.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// SpaceRTS sprite-sheet catalog.
    ///
    /// - Unit sheets carry 8 facings; workers add extra carrying frames.
    /// - Buildings use one facing, turrets eight; every facing carries idle,
    ///   construction and damaged frames, turrets also attack frames.
    /// - Effect sheets are built by SpaceRtsEffects.
    ///
    /// Sheets are rendered once and cached, and may be replaced by
    /// packaged sheets in the same layout.
    /// </summary>
    public static class SpaceRtsArt
    {
        public const int UnitFacings = 8;
        public const int TurretFacings = 8;
        public const int ShotFacings = 16;
        public const int ConstructionStages = 3;
        public const int BuildingIdleFrames = 4;
        public const int TurretAttackFrames = 2;
        public const int DamagedFrames = 1;
        /// <summary>
        /// Workers get as many carry frames as a building has idle frames (4). These frames sit
        /// after the worker's five animation columns.
        /// </summary>
        public const int WorkerCarryFrames = BuildingIdleFrames;

        private const int FactionCount = 2;
        private const int UnitKindCount = 5;
        private const int BuildingKindCount = 6;
        private const int EffectKindCount = 8;

        // Frames per unit kind (rows) and animation (columns), in the
        // order the sheet packs them.
        private static readonly int[,] AnimFrames = new int[,]
        {
            { 1, 4, 2, 3, 3 },
            { 1, 4, 2, 0, 3 },
            { 1, 4, 2, 0, 3 },
            { 2, 2, 2, 0, 3 },
            { 1, 4, 3, 0, 3 },
        };
        /// <summary>
        /// Ticks per frame, indexed by animation column and shared by every unit kind.
        /// AnimTicksPerFrame makes one exception, for Skimmer idle.
        /// </summary>
        private static readonly int[] AnimTicks = { 10, 3, 2, 4, 4 };
        /// <summary>
        /// Tile footprint, indexed by building kind and read only through FootprintTiles.
        /// </summary>
        private static readonly int[] Footprint = { 4, 2, 3, 3, 3, 2 };

        /// <summary>
        /// Cache slots are indexed faction * 5 + kind. A null slot means the sheet has not been
        /// built yet, so it gets rendered on the next request.
        /// </summary>
        private static readonly SpaceRtsSpriteSheet[] unitSheets =
            new SpaceRtsSpriteSheet[2 * 5];
        /// <summary>
        /// Cache slots are indexed faction * 6 + kind, and are filled lazily in the same way as the
        /// unit cache.
        /// </summary>
        private static readonly SpaceRtsSpriteSheet[] buildingSheets =
            new SpaceRtsSpriteSheet[2 * 6];
        private static readonly SpaceRtsSpriteSheet[] effectSheets =
            new SpaceRtsSpriteSheet[8];
        /// <summary>
        /// Both renderers are created on first use inside RenderUnit and RenderBuilding, and are
        /// reused for every later sheet.
        /// </summary>
        private static SpaceRtsSuperRender unitRenderer;
        private static SpaceRtsSuperRender buildingRenderer;

        public static bool HasAnim(SpaceRtsUnitKind kind, SpaceRtsAnim anim)
        {
            return AnimFrames[(int)kind, (int)anim] > 0;
        }

        public static int AnimFrameCount(SpaceRtsUnitKind kind,
                                         SpaceRtsAnim anim)
        {
            int n = AnimFrames[(int)kind, (int)anim];
            // A column with zero frames reports the idle count instead, because UnitFrameIndex
            // plays idle for such an animation.
            return n > 0 ? n : AnimFrames[(int)kind, (int)SpaceRtsAnim.Idle];
        }

        public static int AnimTicksPerFrame(SpaceRtsUnitKind kind,
                                            SpaceRtsAnim anim)
        {
            if (kind == SpaceRtsUnitKind.Skimmer
                && anim == SpaceRtsAnim.Idle)
                return 6;
            return AnimTicks[(int)anim];
        }

        /// <summary>
        /// Sums the kind's row of AnimFrames. The first row gives 1+4+2+3+3 = 13 frames, and the
        /// worker adds 4 to its own row sum.
        /// </summary>
        public static int UnitFrameCount(SpaceRtsUnitKind kind)
        {
            // Five packed animation columns, plus WorkerCarryFrames extra
            // frames for the worker's carrying cycle.
            int animations = 0;
            for (int a = 0; a < 5; a++)
                animations += AnimFrames[(int)kind, a];
            return kind == SpaceRtsUnitKind.Worker
                ? animations + WorkerCarryFrames : animations;
        }

        /// <summary>
        /// Sheet frame for an animation state, resolving non-looping
        /// animations and missing animation rows through idle.
        /// </summary>
        public static int UnitFrameIndex(SpaceRtsUnitKind kind,
                                         SpaceRtsAnim anim, int frameIndex,
                                         bool carrying = false)
        {
            // The frame counter may run without limit. It is reduced here to a frame within one
            // facing's sequence. Both UnitAnimOf and the sheet's frame count depend on this same
            // layout.
            int kindIndex = (int)kind;
            // Only the first row has frames in the fourth column. For the other kinds that
            // animation falls back to idle.
            if (AnimFrames[kindIndex, (int)anim] == 0)
                anim = SpaceRtsAnim.Idle;

            // Carrying workers use the packed carry frames during their
            // idle and move states; every other animation state uses its
            // normal column.
            int frames = AnimFrames[kindIndex, (int)anim];
            if (frameIndex < 0) frameIndex = 0;
            // A carrying worker's idle shows the first carry frame. Its move cycles the carry
            // block by frameIndex % 4. Its other animations use their normal columns.
            if (kind == SpaceRtsUnitKind.Worker && carrying
                && (anim == SpaceRtsAnim.Idle
                    || anim == SpaceRtsAnim.Move))
            {
                // The carry block starts right after the sum of all five columns. That sum is also
                // the frame count UnitFrameCount gives before it adds the carry frames.
                int carryBase = 0;
                for (int a = 0; a < 5; a++)
                    carryBase += AnimFrames[kindIndex, a];
                return carryBase + (anim == SpaceRtsAnim.Idle
                    ? 0 : frameIndex % WorkerCarryFrames);
            }

            // The column's start is the sum of the columns before it. For example, in the first
            // row the third column starts at 1+4 = 5, so a frame counter of 5 gives 5 + 5 % 2 = 6.
            int frame = 0;
            for (int i = 0; i < (int)anim; i++)
                frame += AnimFrames[kindIndex, i];
            // Death holds on its last frame once the counter passes the end. Every other animation
            // loops.
            int loop = anim == SpaceRtsAnim.Death
                ? Math.Min(frameIndex, frames - 1)
                : frameIndex % frames;
            return frame + loop;
        }

        /// <summary>
        /// The SpaceRTS unit sheet for a faction and class, rendered once
        /// and cached.
        /// </summary>
        public static SpaceRtsSpriteSheet GetUnitSheet(SpaceRtsFaction faction,
                                                       SpaceRtsUnitKind kind)
        {
            // Indexing assumes the faction and kind values lie within the cache's 2 by 5 layout.
            int index = (int)faction * 5 + (int)kind;
            if (unitSheets[index] == null)
                unitSheets[index] = RenderUnit(faction, kind);
            return unitSheets[index];
        }

        public static SpaceRtsSprite GetUnitFrame(SpaceRtsFaction faction,
                                                  SpaceRtsUnitKind kind,
                                                  SpaceRtsAnim anim,
                                                  int facing, int frameIndex,
                                                  bool carrying = false)
        {
            // Wrap lets a caller pass any integer facing, so -1 selects facing 7.
            return GetUnitSheet(faction, kind).Get(Wrap(facing, UnitFacings),
                UnitFrameIndex(kind, anim, frameIndex, carrying));
        }

        /// <summary>
        /// The unit's shadow, aligned with its body frame.
        /// </summary>
        public static SpaceRtsSprite GetUnitShadow(SpaceRtsFaction faction,
                                                   SpaceRtsUnitKind kind,
                                                   SpaceRtsAnim anim,
                                                   int facing, int frameIndex,
                                                   bool carrying = false)
        {
            // The facing and frame are computed exactly as in GetUnitFrame, so the shadow lines up
            // with the body sprite.
            return GetUnitSheet(faction, kind).GetShadow(
                Wrap(facing, UnitFacings),
                UnitFrameIndex(kind, anim, frameIndex, carrying));
        }

        public static int FootprintTiles(SpaceRtsBuildingKind kind)
        {
            return Footprint[(int)kind];
        }

        /// <summary>
        /// Buildings other than turrets have a single facing column.
        /// </summary>
        public static int BuildingFacings(SpaceRtsBuildingKind kind)
        {
            return kind == SpaceRtsBuildingKind.Turret
                ? TurretFacings : 1;
        }

        public static int BuildingStateFrameCount(SpaceRtsBuildingKind kind,
                                                  SpaceRtsBuildingState state)
        {
            // The counts match BuildingFrameIndex. Attack for a non-turret reports 4 because that
            // state is redirected to the idle frames.
            switch (state)
            {
                case SpaceRtsBuildingState.Construction: return 3;
                case SpaceRtsBuildingState.Damaged: return 1;
                case SpaceRtsBuildingState.Attack:
                    return kind == SpaceRtsBuildingKind.Turret ? 2 : 4;
                default: return BuildingIdleFrames;
            }
        }

        /// <summary>
        /// The total is 4 + 3 + 1 = 8 frames, or 10 for a turret.
        /// </summary>
        public static int BuildingFrameCount(SpaceRtsBuildingKind kind)
        {
            // Idle, construction and damaged frames for every building.
            // Turrets add their attack frames.
            return (BuildingIdleFrames + ConstructionStages + DamagedFrames)
                   + (kind == SpaceRtsBuildingKind.Turret
                        ? TurretAttackFrames : 0);
        }

        /// <summary>
        /// Sheet frame for a building state. 0..3 are idle, 4..6
        /// construction, 7 damaged, 8..9 turret attack. Negative indexes
        /// count as zero; non-turret attack uses the idle frames.
        /// </summary>
        public static int BuildingFrameIndex(SpaceRtsBuildingKind kind,
                                             SpaceRtsBuildingState state, int index)
        {
            if (index < 0) index = 0;
            // Only turret sheets have attack frames. Any other building in the attack state plays
            // its idle loop.
            if (state == SpaceRtsBuildingState.Attack
                && kind != SpaceRtsBuildingKind.Turret)
                state = SpaceRtsBuildingState.Complete;
            switch (state)
            {
                case SpaceRtsBuildingState.Construction:
                    // Construction clamps to the last stage instead of looping. An index of 5
                    // gives 4 + 2 = 6.
                    return (BuildingIdleFrames + Math.Min(index,
                        ConstructionStages - 1));
                case SpaceRtsBuildingState.Damaged:
                    // With one damaged frame, index % 1 is always 0, so this always returns frame
                    // 7.
                    return BuildingIdleFrames + ConstructionStages
                        + index % DamagedFrames;
                case SpaceRtsBuildingState.Attack:
                    // Attack frames start at 8 and alternate. An index of 3 gives 8 + 3 % 2 = 9.
                    int attackBase = BuildingIdleFrames + ConstructionStages
                        + DamagedFrames;
                    return attackBase + index % TurretAttackFrames;
                default:
                    return index % BuildingIdleFrames;
            }
        }

        /// <summary>
        /// This is the inverse of BuildingFrameIndex, used while rendering. It subtracts each
        /// block's size in sheet order. Frame 9 becomes 5, then 2, then attack index 1. Frame 7
        /// becomes damaged index 0.
        /// </summary>
        public static SpaceRtsBuildingState BuildingStateOf(int sheetFrame,
                                                            out int index)
        {
            if (sheetFrame < BuildingIdleFrames)
            {
                index = sheetFrame;
                return SpaceRtsBuildingState.Complete;
            }

            sheetFrame -= BuildingIdleFrames;
            if (sheetFrame < ConstructionStages)
            {
                index = sheetFrame;
                return SpaceRtsBuildingState.Construction;
            }
            sheetFrame -= ConstructionStages;
            if (sheetFrame < DamagedFrames)
            {
                index = sheetFrame;
                return SpaceRtsBuildingState.Damaged;
            }
            index = sheetFrame - DamagedFrames;
            return SpaceRtsBuildingState.Attack;
        }

        /// <summary>
        /// The building sheet for a faction and class, rendered once and
        /// cached. One facing, or eight for turrets.
        /// </summary>
        public static SpaceRtsSpriteSheet GetBuildingSheet(
            SpaceRtsFaction faction, SpaceRtsBuildingKind kind)
        {
            // Indexing assumes the faction and kind values lie within the cache's 2 by 6 layout.
            int index = (int)faction * 6 + (int)kind;
            if (buildingSheets[index] == null)
                buildingSheets[index] = RenderBuilding(faction, kind);
            return buildingSheets[index];
        }

        public static SpaceRtsSprite GetBuildingFrame(
            SpaceRtsFaction faction, SpaceRtsBuildingKind kind,
            SpaceRtsBuildingState state, int facing, int index)
        {
            // For a building with one facing, Wrap(v, 1) is 0, so any facing value selects the
            // single column.
            return GetBuildingSheet(faction, kind).Get(
                Wrap(facing, BuildingFacings(kind)),
                BuildingFrameIndex(kind, state, index));
        }

        /// <summary>
        /// The building's shadow for a state and facing.
        /// </summary>
        public static SpaceRtsSprite GetBuildingShadow(
            SpaceRtsFaction faction, SpaceRtsBuildingKind kind,
            SpaceRtsBuildingState state, int facing, int index)
        {
            return GetBuildingSheet(faction, kind).GetShadow(
                Wrap(facing, BuildingFacings(kind)),
                BuildingFrameIndex(kind, state, index));
        }

        /// <summary>
        /// The effect sheet for an effect kind, built once and cached.
        /// </summary>
        public static SpaceRtsSpriteSheet GetEffectSheet(SpaceRtsEffectKind kind)
        {
            int index = (int)kind;
            // Effect sheets come from SpaceRtsEffects.Build instead of the model renderers.
            if (effectSheets[index] == null)
                effectSheets[index] = SpaceRtsEffects.Build(kind);
            return effectSheets[index];
        }

        public static SpaceRtsSprite GetEffectFrame(SpaceRtsEffectKind kind,
                                                    int facing, int frameIndex)
        {
            SpaceRtsSpriteSheet sheet = GetEffectSheet(kind);
            // Negative counters clamp to 0. A looping effect cycles through the sheet's frames,
            // and a one-shot effect holds its last frame. The facing is wrapped by the sheet's own
            // facing count.
            if (frameIndex < 0) frameIndex = 0;
            int frame = SpaceRtsEffects.Loops(kind)
                ? frameIndex % sheet.Frames
                : Math.Min(frameIndex, sheet.Frames - 1);
            return sheet.Get(Wrap(facing, sheet.Facings), frame);
        }

        /// <summary>The effect's ticks per frame, for callers.</summary>
        public static int EffectTicksPerFrame(SpaceRtsEffectKind kind)
        {
            return SpaceRtsEffects.TicksPerFrame(kind);
        }

        /// <summary>
        /// Builds and caches every unit, building and effect sheet up front
        /// so first use does not render on demand.
        /// </summary>
        public static void WarmAll()
        {
            // This covers 2 × 5 unit sheets, 2 × 6 building sheets and 8 effect sheets, 30 in all.
            // Slots that already hold a sheet, including replaced ones, are skipped.
            for (int faction = 0; faction < 2; faction++)
            {
                for (int kind = 0; kind < 5; kind++)
                    GetUnitSheet((SpaceRtsFaction)faction,
                                 (SpaceRtsUnitKind)kind);
                for (int kind = 0; kind < 6; kind++)
                    GetBuildingSheet((SpaceRtsFaction)faction,
                                     (SpaceRtsBuildingKind)kind);
            }
            for (int kind = 0; kind < 8; kind++)
                GetEffectSheet((SpaceRtsEffectKind)kind);
        }

        /// <summary>
        /// Replaces a rendered sheet with a packaged sheet in the same
        /// layout.
        /// </summary>
        public static void ReplaceUnitSheet(SpaceRtsFaction faction,
                                            SpaceRtsUnitKind kind,
                                            SpaceRtsSpriteSheet sheet)
        {
            // The frame index functions assume the rendered layout, so the replacement needs the
            // same facings and frame order. Storing null makes the next request render the sheet
            // again.
            unitSheets[(int)faction * 5 + (int)kind] = sheet;
        }

        public static void ReplaceBuildingSheet(SpaceRtsFaction faction,
                                                SpaceRtsBuildingKind kind,
                                                SpaceRtsSpriteSheet sheet)
        {
            buildingSheets[(int)faction * 6 + (int)kind] = sheet;
        }

        public static void ReplaceEffectSheet(SpaceRtsEffectKind kind,
                                              SpaceRtsSpriteSheet sheet)
        {
            effectSheets[(int)kind] = sheet;
        }

        public static SpaceRtsAnim UnitAnimOf(SpaceRtsUnitKind kind,
                                              int sheetFrame, out int frame,
                                              out bool carrying)
        {
            // This is the inverse of UnitFrameIndex. It walks the columns and subtracts each
            // count. In the first row, sheet frame 6 becomes 5, then 1, which lands in the third
            // column at frame 1. Columns with zero frames are stepped over.
            int kindIndex = (int)kind;
            carrying = false;
            for (int a = 0; a < 5; a++)
            {
                int n = AnimFrames[kindIndex, a];
                if (sheetFrame < n)
                {
                    frame = sheetFrame;
                    return (SpaceRtsAnim)a;
                }
                sheetFrame -= n;
            }
            // The worker's extra carry frames follow the five animation columns.
            carrying = true;
            frame = sheetFrame;
            return SpaceRtsAnim.Move;
        }

        private static SpaceRtsSpriteSheet RenderUnit(SpaceRtsFaction faction,
                                                      SpaceRtsUnitKind kind)
        {
            if (unitRenderer == null)
                unitRenderer = new SpaceRtsSuperRender(112, 3);
            // The callback is invoked once per facing and sheet frame. It decodes the frame back
            // to an animation and hands it to the faction's model builder. Facing is not forwarded
            // to the unit builders.
            var build = new SpaceRtsModelBuild(
                (SpaceRtsMesh mesh, int facing, int sheetFrame) =>
                {
                    int animFrame;
                    bool carrying;
                    SpaceRtsAnim anim = UnitAnimOf(kind, sheetFrame,
                                                   out animFrame,
                                                   out carrying);
                    // Thalassin has its own builder. Every other faction value uses the Veiled
                    // builder.
                    if (faction == SpaceRtsFaction.Thalassin)
                        SpaceRtsModelsThalassin.Unit(mesh, kind, anim,
                                                     animFrame, carrying);
                    else
                        SpaceRtsModelsVeiled.Unit(mesh, kind, anim,
                                                  animFrame, carrying);
                });
            SpaceRtsSpriteSheet sheet = unitRenderer.RenderSheet(build,
                UnitFacings, UnitFrameCount(kind));
            SpaceRtsModelKit.PostProcess(sheet);
            return sheet;
        }

        private static SpaceRtsSpriteSheet RenderBuilding(
            SpaceRtsFaction faction, SpaceRtsBuildingKind kind)
        {
            if (buildingRenderer == null)
                buildingRenderer = new SpaceRtsSuperRender(208, 3);
            var build = new SpaceRtsModelBuild(
                (SpaceRtsMesh mesh, int facing, int sheetFrame) =>
                {
                    int state_index;
                    SpaceRtsBuildingState state = BuildingStateOf(sheetFrame,
                                                    out state_index);
                    // Heading spreads the facings evenly over a full turn. A building with one
                    // facing gets 0, and turret facing 3 gets 3 × 360 / 8 = 135 degrees.
                    float heading = facing * 360f / BuildingFacings(kind);
                    if (faction == SpaceRtsFaction.Thalassin)
                        SpaceRtsModelsThalassin.Building(mesh, kind, state,
                                                         state_index, heading);
                    else
                        SpaceRtsModelsVeiled.Building(mesh, kind, state,
                                                      state_index, heading);
                });
            // The sheet dimensions come from the same count functions used for lookups, so they
            // always agree with BuildingFrameIndex.
            SpaceRtsSpriteSheet sheet = buildingRenderer.RenderSheet(build,
                BuildingFacings(kind), BuildingFrameCount(kind));
            SpaceRtsModelKit.PostProcess(sheet);
            return sheet;
        }

        private static int Wrap(int v, int n)
        {
            // C# % keeps the sign of the dividend, so -1 % 8 is -1. The correction then gives 7.
            v %= n;
            return v < 0 ? v + n : v;
        }
    }
}
