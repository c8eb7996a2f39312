/*
 * Maps unit, building and effect animation requests to cels in lazily rendered sprite sheets, one
 * cached sheet per kind. Callers pass a kind, an animation or state, a facing and a running frame
 * counter. The index functions turn these into a sheet cel, either looping or holding the last
 * cel, and the Get methods read that cel from the cached sheet, rendering the sheet on first use.
 * Rendering runs the other way: for each cel the renderer asks for, UnitAnimOf or BuildingStateOf
 * recovers the animation and frame so the model code can pose the mesh. The cel layout in the
 * index functions and in their inverses must stay in step, or cels are posed wrongly.
 */
using System;
using InternetCafeIdle;

namespace InternetCafeIdle
{
    public static class KingsArt
    {
        /// <summary>
        /// Directions rendered into every unit sheet. GetUnitFrame and GetUnitShadow wrap facing by
        /// the literal 8 rather than by this constant, so the two must stay equal.
        /// </summary>
        public const int UnitFacings = 8;
        public const int TurretFacings = 1;
        public const int ShotFacings = 16;
        /// <summary>
        /// The building state counts fix the sheet offsets: idle 0–3, construction 4–6, damaged
        /// 7–10, rubble 11, collapse 12–14 and turret attack 15–16. BuildingStateOf reads these
        /// constants, but BuildingFrameIndex and BuildingFrameCount use literal offsets, so a
        /// changed count must be changed there too.
        /// </summary>
        public const int ConstructionStages = 3;
        public const int BuildingIdleFrames = 4;
        public const int TurretAttackFrames = 2;
        public const int DamagedFrames = 4;
        public const int RubbleFrames = 1;
        public const int CollapseFrames = 3;
        public const int CollapseTicksPerFrame = 4;
        public const int CottageVariants = 3;
        public const int KeepLooks = 2;
        public const int WorkerCarryFrames = 4;
        public const int WorkerToolFrames = 3;
        /// <summary>
        /// These kind counts equal the lengths of the three sheet cache arrays and the literal loop
        /// bounds 5, 6 and 8 in WarmAll.
        /// </summary>
        private const int UnitKindCount = 5;
        private const int BuildingKindCount = 6;
        private const int EffectKindCount = 8;

        /// <summary>
        /// Each renderer is created on the first sheet render of its group and reused for every
        /// later kind in that group; units and buildings get separate instances built with
        /// different first arguments.
        /// </summary>
        private static SpaceRtsSuperRender unitRenderer;
        private static SpaceRtsSuperRender buildingRenderer;

        /// <summary>
        /// Rows follow the SpaceRtsUnitKind values and columns follow the SpaceRtsAnim values. A sheet
        /// lays each kind's cels out as these columns in order, so reordering either enum moves
        /// every cel index. A zero means the kind lacks that animation and uses Idle instead.
        /// </summary>
        private static readonly int[,] AnimFrames = new int[5, 5]
        {
            // Idle Move Attack Work Death
            { 1, 4, 2, 3, 3 },
            { 1, 4, 2, 0, 3 },
            { 2, 4, 2, 0, 3 },
            { 1, 4, 3, 0, 3 },
            { 1, 2, 3, 0, 3 },
        };
        /// <summary>
        /// Indexed by SpaceRtsAnim. Heavy idle is overridden to 12 in AnimTicksPerFrame.
        /// </summary>
        private static readonly int[] AnimTicks = new int[5] { 10, 3, 2, 4, 4 };

        /// <summary>
        /// False exactly where AnimFrames holds zero, which is where the index functions substitute
        /// Idle.
        /// </summary>
        public static bool HasAnim(SpaceRtsUnitKind kind, SpaceRtsAnim anim)
        {
            return AnimFrames[(int)kind, (int)anim] > 0;
        }

        /// <summary>
        /// Reports Idle's count for a missing animation, so a caller that cycles by this count
        /// matches the cels UnitFrameIndex falls back to. For a row { 1, 4, 2, 0, 3 }, Work gives
        /// 1.
        /// </summary>
        public static int AnimFrameCount(SpaceRtsUnitKind kind, SpaceRtsAnim anim)
        {
            int n = AnimFrames[(int)kind, (int)anim];
            return n > 0 ? n : AnimFrames[(int)kind, (int)SpaceRtsAnim.Idle];
        }

        /// <summary>
        /// Cel duration in ticks. Only Heavy's idle is slowed to 12; every other case reads
        /// AnimTicks by animation alone, whatever the kind.
        /// </summary>
        public static int AnimTicksPerFrame(SpaceRtsUnitKind kind, SpaceRtsAnim anim)
        {
            return kind == SpaceRtsUnitKind.Heavy && anim == SpaceRtsAnim.Idle ? 12 : AnimTicks[(int)anim];
        }

        // total cels in the sheet/strip, worker's labor cels included
        public static int UnitFrameCount(SpaceRtsUnitKind kind)
        {
            // Sums the five columns. For the worker it then adds 14 extra cels: 3 wood-tool and 3
            // gold-tool work cels, followed by 4 wood-carry and 4 gold-carry walking cels.
            int n = 0;
            for (int a = 0; a < 5; a++) n += AnimFrames[(int)kind, a];
            return kind == SpaceRtsUnitKind.Worker ? n + WorkerExtraFrames : n;
        }

        public static int UnitFrameIndex(SpaceRtsUnitKind kind, SpaceRtsAnim anim, int frameIndex, bool carrying = false)
        {
            // The boolean form turns any carrying into gold cargo with no tool, so it never
            // selects a tool cel or a wood-carry cel.
            return UnitFrameIndex(kind, anim, frameIndex, carrying ? KingsResource.Gold : KingsResource.None, KingsResource.None);
        }

        /// <summary>
        /// Must equal the 6 tool cels plus the 8 carry cels that UnitFrameIndex and UnitAnimOf
        /// place after the worker's base cels.
        /// </summary>
        private const int WorkerExtraFrames = 14;

        public static int UnitFrameIndex(SpaceRtsUnitKind kind, SpaceRtsAnim anim, int frameIndex, KingsResource cargo, KingsResource tool)
        {
            int k = (int)kind;
            // The fallback to Idle comes before any offset is computed. Idle must therefore never
            // be zero in any row, or the modulo below divides by zero.
            if (AnimFrames[k, (int)anim] == 0) anim = SpaceRtsAnim.Idle;
            int n = AnimFrames[k, (int)anim];
            // A negative counter clamps to the first cel; a large one is reduced by the modulo or
            // the clamp below.
            if (frameIndex < 0) frameIndex = 0;
            if (kind == SpaceRtsUnitKind.Worker)
            {
                // chore is the worker's base cel total, which is where its extra cels begin.
                int chore = 0;
                for (int a = 0; a < 5; a++) chore += AnimFrames[k, a];
                // Carrying while idle or moving selects the carry block at chore + 6, with wood in
                // the first half and any other cargo in the gold half. Idle holds carry cel 1
                // instead of standing still. Example: gold cargo, Move, frame 6 gives chore + 6 +
                // 4 + 2.
                if (cargo != KingsResource.None && (anim == SpaceRtsAnim.Idle || anim == SpaceRtsAnim.Move))
                    return chore + 6 + (cargo == KingsResource.Wood ? 0 : 4) + (anim == SpaceRtsAnim.Idle ? 1 : frameIndex % 4);
                // Work with a tool plays one of two 3-cel loops, wood at chore and any other tool
                // at chore + 3. Without a tool, the worker plays its ordinary Work column, and
                // Attack or Death while carrying also falls through to the base cels.
                if (anim == SpaceRtsAnim.Work && tool != KingsResource.None)
                    return chore + (tool == KingsResource.Wood ? 0 : 3) + frameIndex % 3;
            }
            // start is the sum of the columns before this animation. Example for a row { 1, 4, 2,
            // 0, 3 }: Attack frame 5 gives 5 + 5 % 2 = 6, and Death frame 10 gives 7 +
            // Math.Min(10, 2) = 9.
            int start = 0;
            for (int a = 0; a < (int)anim; a++) start += AnimFrames[k, a];
            // Death rests on its last cel once the counter passes it; every other animation loops.
            int frame = anim == SpaceRtsAnim.Death ? Math.Min(frameIndex, n - 1) : frameIndex % n;
            return start + frame;
        }

        /// <summary>
        /// Rendered once per kind on first request and served from unitSheets afterwards;
        /// ReplaceUnitSheet can swap the cached entry.
        /// </summary>
        public static SpaceRtsSpriteSheet GetUnitSheet(KingsFaction faction, SpaceRtsUnitKind kind)
        {
            int k = (int)kind;
            if (unitSheets[k] == null) unitSheets[k] = RenderUnit(kind);
            return unitSheets[k];
        }

        /// <summary>
        /// Facing wraps into 0–7, so -1 gives direction 7. The shadow methods do the same cel
        /// lookup on the sheet's shadow.
        /// </summary>
        public static SpaceRtsSprite GetUnitFrame(KingsFaction faction, SpaceRtsUnitKind kind, SpaceRtsAnim anim, int facing, int frameIndex, bool carrying = false)
        {
            return GetUnitSheet(faction, kind).Get(Wrap(facing, 8), UnitFrameIndex(kind, anim, frameIndex, carrying));
        }

        public static SpaceRtsSprite GetUnitShadow(KingsFaction faction, SpaceRtsUnitKind kind, SpaceRtsAnim anim, int facing, int frameIndex, bool carrying = false)
        {
            return GetUnitSheet(faction, kind).GetShadow(Wrap(facing, 8), UnitFrameIndex(kind, anim, frameIndex, carrying));
        }

        /// <summary>
        /// Explicit cargo and tool are the only way to reach the wood-carry and tool work cels.
        /// </summary>
        public static SpaceRtsSprite GetUnitFrame(KingsFaction faction, SpaceRtsUnitKind kind, SpaceRtsAnim anim, int facing, int frameIndex, KingsResource cargo, KingsResource tool)
        {
            return GetUnitSheet(faction, kind).Get(Wrap(facing, 8), UnitFrameIndex(kind, anim, frameIndex, cargo, tool));
        }

        public static SpaceRtsSprite GetUnitShadow(KingsFaction faction, SpaceRtsUnitKind kind, SpaceRtsAnim anim, int facing, int frameIndex, KingsResource cargo, KingsResource tool)
        {
            return GetUnitSheet(faction, kind).GetShadow(Wrap(facing, 8), UnitFrameIndex(kind, anim, frameIndex, cargo, tool));
        }

        // ---- buildings ----
        private static readonly int[] Footprint = new int[6] { 4, 2, 3, 3, 2, 2 };
        /// <summary>
        /// One cache slot per unit kind. It stays null until the kind is first rendered, or again
        /// after a null replacement.
        /// </summary>
        private static readonly SpaceRtsSpriteSheet[] unitSheets = new SpaceRtsSpriteSheet[5];

        /// <summary>
        /// Footprint is indexed by the SpaceRtsBuildingKind value, so its order must follow that
        /// enum.
        /// </summary>
        public static int FootprintTiles(SpaceRtsBuildingKind kind) { return Footprint[(int)kind]; }

        /// <summary>
        /// Sets both the number of facing columns rendered into a building sheet and the modulus
        /// GetBuildingFrame applies to facing. Only Supply and HQ have more than one.
        /// </summary>
        public static int BuildingFacings(SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.Turret: return TurretFacings;
                case SpaceRtsBuildingKind.Supply: return 3;
                case SpaceRtsBuildingKind.HQ: return 2;
                default: return 1;
            }
        }

        /// <summary>
        /// For these kinds, RenderBuilding passes the facing index as a model variant along with an
        /// angle of facing × 360 / facings; for example, Supply facing 2 is variant 2 at 240
        /// degrees. Every other kind has one facing and renders with 0 and 0°.
        /// </summary>
        public static bool FacingsAreVariants(SpaceRtsBuildingKind kind)
        {
            return kind == SpaceRtsBuildingKind.Supply || kind == SpaceRtsBuildingKind.HQ;
        }

        private static readonly SpaceRtsSpriteSheet[] buildingSheets = new SpaceRtsSpriteSheet[6];

        /// <summary>
        /// Number of cels a state spans. Attack on a non-turret reports 4, the DamagedFrames count.
        /// </summary>
        public static int BuildingStateFrameCount(SpaceRtsBuildingKind kind, KingsBuildingState state)
        {
            switch (state)
            {
                case KingsBuildingState.Construction: return ConstructionStages;
                case KingsBuildingState.Damaged: return DamagedFrames;
                case KingsBuildingState.Rubble: return RubbleFrames;
                case KingsBuildingState.Collapse: return CollapseFrames;
                case KingsBuildingState.Attack: return kind == SpaceRtsBuildingKind.Turret ? TurretAttackFrames : DamagedFrames;
                default: return BuildingIdleFrames;
            }
        }

        // 15 base cels (idle 4, construction 3, damaged 4, rubble 1, collapse 3) plus the
        // turret's two attack cels
        public static int BuildingFrameCount(SpaceRtsBuildingKind kind)
        {
            return 15 + (kind == SpaceRtsBuildingKind.Turret ? TurretAttackFrames : 0);
        }

        // sheet cel of a state frame; attack plays only on the turret, ordinary frames elsewhere
        public static int BuildingFrameIndex(SpaceRtsBuildingKind kind, KingsBuildingState state, int index)
        {
            if (index < 0) index = 0;
            // Only the turret's sheet has cels 15–16, so any other kind in Attack draws its idle
            // loop.
            if (state == KingsBuildingState.Attack && kind != SpaceRtsBuildingKind.Turret) state = KingsBuildingState.Complete;
            // Construction and collapse clamp, so they rest on their last stage; idle, damaged and
            // turret attack loop; rubble is one cel. Example: Construction index 5 gives 4 +
            // Math.Min(5, 2) = 6, and Damaged index 9 gives 7 + 9 % 4 = 8.
            switch (state)
            {
                case KingsBuildingState.Construction: return 4 + Math.Min(index, ConstructionStages - 1);
                case KingsBuildingState.Damaged: return 7 + (index % DamagedFrames);
                case KingsBuildingState.Rubble: return 11;
                case KingsBuildingState.Collapse: return 12 + Math.Min(index, CollapseFrames - 1);
                case KingsBuildingState.Attack: return 15 + (index % TurretAttackFrames);
                default: return index % BuildingIdleFrames;
            }
        }

        // the inverse of the offsets above: a sheet cel back to its state and index
        public static KingsBuildingState BuildingStateOf(int sheetFrame, out int index)
        {
            // Peels off each state's count in sheet order. Example: cel 13 minus 4, 3, 4 and 1
            // leaves 1, which is below CollapseFrames, giving Collapse index 1 and matching 12 + 1
            // above. Every cel past collapse is reported as Attack, and a negative cel returns
            // Complete with that negative index.
            int f = sheetFrame;
            if (f < BuildingIdleFrames) { index = f; return KingsBuildingState.Complete; }
            f -= BuildingIdleFrames;
            if (f < ConstructionStages) { index = f; return KingsBuildingState.Construction; }
            f -= ConstructionStages;
            if (f < DamagedFrames) { index = f; return KingsBuildingState.Damaged; }
            f -= DamagedFrames;
            if (f < RubbleFrames) { index = f; return KingsBuildingState.Rubble; }
            f -= RubbleFrames;
            if (f < CollapseFrames) { index = f; return KingsBuildingState.Collapse; }
            index = f - CollapseFrames;
            return KingsBuildingState.Attack;
        }

        /// <summary>
        /// Rendered lazily per kind into buildingSheets and served from there afterwards.
        /// </summary>
        public static SpaceRtsSpriteSheet GetBuildingSheet(KingsFaction faction, SpaceRtsBuildingKind kind)
        {
            int k = (int)kind;
            if (buildingSheets[k] == null) buildingSheets[k] = RenderBuilding(kind);
            return buildingSheets[k];
        }

        /// <summary>
        /// Facing wraps by the kind's facing count, so single-facing kinds read column 0 for any
        /// facing.
        /// </summary>
        public static SpaceRtsSprite GetBuildingFrame(KingsFaction faction, SpaceRtsBuildingKind kind, KingsBuildingState state, int facing, int index)
        {
            return GetBuildingSheet(faction, kind).Get(Wrap(facing, BuildingFacings(kind)), BuildingFrameIndex(kind, state, index));
        }

        public static SpaceRtsSprite GetBuildingShadow(KingsFaction faction, SpaceRtsBuildingKind kind, KingsBuildingState state, int facing, int index)
        {
            return GetBuildingSheet(faction, kind).GetShadow(Wrap(facing, BuildingFacings(kind)), BuildingFrameIndex(kind, state, index));
        }

        // ---- effects ----
        private static readonly SpaceRtsSpriteSheet[] effectSheets = new SpaceRtsSpriteSheet[8];

        /// <summary>
        /// Effect sheets come from KingsEffects.Build on first request, not from a renderer in this
        /// class.
        /// </summary>
        public static SpaceRtsSpriteSheet GetEffectSheet(KingsEffectKind kind)
        {
            int k = (int)kind;
            if (effectSheets[k] == null) effectSheets[k] = KingsEffects.Build(kind);
            return effectSheets[k];
        }

        // looping effects wrap their frame index; the others hold their last frame
        public static SpaceRtsSprite GetEffectFrame(KingsEffectKind kind, int facing, int frameIndex)
        {
            SpaceRtsSpriteSheet s = GetEffectSheet(kind);
            if (frameIndex < 0) frameIndex = 0;
            // The facing and frame counts come from the built sheet itself. Example for a 6-frame
            // sheet at frame 9: a held effect shows cel 5, and a looping one shows cel 3.
            return s.Get(Wrap(facing, s.Facings), KingsEffects.Loops(kind) ? frameIndex % s.Frames : Math.Min(frameIndex, s.Frames - 1));
        }

        public static int EffectTicksPerFrame(KingsEffectKind kind) { return KingsEffects.TicksPerFrame(kind); }

        // warms the sheet caches behind every build above
        public static void WarmAll()
        {
            // Building every sheet here means later Get calls find each one cached and skip
            // rendering. The bounds 5, 6 and 8 equal the cache array lengths.
            for (int k = 0; k < 5; k++) GetUnitSheet(KingsFaction.Vessmark, (SpaceRtsUnitKind)k);
            for (int k = 0; k < 6; k++) GetBuildingSheet(KingsFaction.Vessmark, (SpaceRtsBuildingKind)k);
            for (int k = 0; k < 8; k++) GetEffectSheet((KingsEffectKind)k);
        }

        /// <summary>
        /// Overwrites the cached slot, so later requests return the given sheet as it is. A null
        /// slot is rendered again on the next request.
        /// </summary>
        public static void ReplaceUnitSheet(KingsFaction faction, SpaceRtsUnitKind kind, SpaceRtsSpriteSheet sheet)
        {
            unitSheets[(int)kind] = sheet;
        }

        public static void ReplaceBuildingSheet(KingsFaction faction, SpaceRtsBuildingKind kind, SpaceRtsSpriteSheet sheet)
        {
            buildingSheets[(int)kind] = sheet;
        }

        public static void ReplaceEffectSheet(KingsEffectKind kind, SpaceRtsSpriteSheet sheet)
        {
            effectSheets[(int)kind] = sheet;
        }

        // the inverse of UnitFrameIndex: a sheet cel back to its animation, cycle frame
        // and the worker's carried good or work tool
        public static SpaceRtsAnim UnitAnimOf(SpaceRtsUnitKind kind, int sheetFrame, out int frame, out KingsResource cargo, out KingsResource tool)
        {
            int k = (int)kind;
            cargo = KingsResource.None;
            tool = KingsResource.None;
            // Subtracts each column's count in order; a zero-count column never matches a
            // non-negative remainder, so it is passed over.
            for (int a = 0; a < 5; a++)
            {
                int n = AnimFrames[k, a];
                if (sheetFrame < n) { frame = sheetFrame; return (SpaceRtsAnim)a; }
                sheetFrame -= n;
            }
            // The remainder past the base cels is read as worker extras: 0–2 wood-tool and 3–5
            // gold-tool Work, then 0–3 wood-carry and 4–7 gold-carry Move. The idle carry cel
            // therefore decodes as Move frame 1.
            if (sheetFrame < 6)
            {
                tool = sheetFrame < 3 ? KingsResource.Wood : KingsResource.Gold;
                frame = sheetFrame % 3;
                return SpaceRtsAnim.Work;
            }
            sheetFrame -= 6;
            cargo = sheetFrame < 4 ? KingsResource.Wood : KingsResource.Gold;
            frame = sheetFrame % 4;
            return SpaceRtsAnim.Move;
        }

        /// <summary>
        /// The build delegate gets a facing and a frame. It decodes the frame with UnitAnimOf and
        /// has LanroNoelsRealm.Unit pose the mesh; the facing is not passed to the model code.
        /// PostProcess runs on the finished sheet before it is cached.
        /// </summary>
        private static SpaceRtsSpriteSheet RenderUnit(SpaceRtsUnitKind kind)
        {
            if (unitRenderer == null) unitRenderer = new SpaceRtsSuperRender(112, 3);
            SpaceRtsSpriteSheet sheet = unitRenderer.RenderSheet(new SpaceRtsModelBuild((mesh, facing, frame) =>
            {
                int cycleFrame;
                KingsResource cargo, tool;
                SpaceRtsAnim anim = UnitAnimOf(kind, frame, out cycleFrame, out cargo, out tool);
                LanroNoelsRealm.Unit(mesh, kind, anim, cycleFrame, cargo, tool);
            }), UnitFacings, UnitFrameCount(kind));
            LanroNoelKit.PostProcess(sheet);
            return sheet;
        }

        /// <summary>
        /// Each cel is decoded with BuildingStateOf. For variant kinds, the facing becomes both the
        /// variant number and the rotation.
        /// </summary>
        private static SpaceRtsSpriteSheet RenderBuilding(SpaceRtsBuildingKind kind)
        {
            if (buildingRenderer == null) buildingRenderer = new SpaceRtsSuperRender(208, 3);
            int facings = BuildingFacings(kind);
            bool variants = FacingsAreVariants(kind);
            SpaceRtsSpriteSheet sheet = buildingRenderer.RenderSheet(new SpaceRtsModelBuild((mesh, facing, frame) =>
            {
                int bi;
                KingsBuildingState state = BuildingStateOf(frame, out bi);
                LanroNoelsRealm.Building(mesh, kind, state, bi, variants ? facing : 0, variants ? facing * 360f / facings : 0f);
            }), facings, BuildingFrameCount(kind));
            LanroNoelKit.PostProcess(sheet);
            return sheet;
        }

        /// <summary>
        /// A modulo that stays non-negative: Wrap(-3, 8) gives 5. An n of zero throws
        /// DivideByZeroException.
        /// </summary>
        private static int Wrap(int v, int n)
        {
            v %= n;
            return v < 0 ? v + n : v;
        }
    }
}
