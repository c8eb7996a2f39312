/*
 * Renders one frame of a looping race track into a Dunk98Raster in software, using a chase camera
 * that follows one car. Each frame picks road slices around the camera, coarser with distance, and
 * converts each slice's points to view space once. The road, barriers, tunnel roofs and end walls,
 * portals, lamps, scenery items and cars are then built from those points or from world points.
 * Every surface is drawn through Quad, which clips against the near plane before handing triangles
 * to the raster. The raster is held in a field only while RenderFromCamera runs, so the private
 * draw helpers are valid only inside that call.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Draws the road, tunnels, roadside scenery and the four cars into a
    /// software raster from a chase camera.
    /// </summary>
    public sealed class RpmSceneRenderer
    {
        /// <summary>
        /// How far ahead along the track, in world units, slices, portals, items and cars are still
        /// drawn.
        /// </summary>
        public const float DrawDistance = 300f;
        /// <summary>
        /// Slices start this far behind the camera, so the road under and just behind it is still
        /// drawn.
        /// </summary>
        public const float BehindDistance = 6f;
        /// <summary>
        /// View-space depth below which geometry is cut away by Quad, or skipped by Billboard.
        /// </summary>
        public const float NearClip = 1f;

        public readonly RpmTrack Track;
        public readonly RpmRoadGeometry Geometry;
        public readonly RpmRoadArt Art;
        public readonly RpmProps Props;
        public readonly RpmScenery Scenery;
        public readonly RpmSky Sky;
        /// <summary>
        /// Fed the race and player each frame by Render; its S gives the track position the scene
        /// is drawn from.
        /// </summary>
        public readonly RpmChaseCamera Camera = new RpmChaseCamera();

        /// <summary>Draws each car; defaults to the box cars.</summary>
        public RpmCarDraw CarDrawer;

        /// <summary>
        /// Per-frame counters, overwritten by each RenderFromCamera call.
        /// </summary>
        public int SlicesDrawn;
        public int ItemsDrawn;
        public int CarsDrawn;

        /// <summary>
        /// Upper bound on slices collected per frame; also used as the plain shade value for flat
        /// fills.
        /// </summary>
        private const int MaxSlices = 256;
        /// <summary>
        /// Points per road slice cross-section, in the geometry's P array and in view.
        /// </summary>
        private const int Stride = 14;
        /// <summary>
        /// Flag values are passed to the raster unchanged; ground, solid surfaces and sprites each
        /// use their own set.
        /// </summary>
        private const int GroundFlags = 0x23;
        private const int SolidFlags = 0x03;
        private const int SpriteFlags = 0x13;

        // Tunnel geometry in world units.
        private const float TunnelWallHeight = 5.2f;
        /// <summary>
        /// Height of the roof centre line above the road centre.
        /// </summary>
        private const float TunnelApex = 6.8f;
        /// <summary>
        /// Serves both as the lamp spacing in slices and as the point index of the second tunnel
        /// rim, paired with point 3.
        /// </summary>
        private const int TunnelLampEvery = 10;

        /// <summary>
        /// Unwrapped slice numbers picked this frame, nearest first; Geometry.Wrap maps them onto
        /// the loop.
        /// </summary>
        private readonly int[] slices = new int[MaxSlices];
        /// <summary>
        /// View-space copies of each picked slice's Stride points, laid out in the same order as
        /// slices.
        /// </summary>
        private readonly Dunk98Vec3[] view = new Dunk98Vec3[MaxSlices * 14];

        // Hill points over tunnel slices, four per slice.
        private readonly Dunk98Vec3[] hill;
        // Quads at the tunnel mouths: rock faces and a concrete lintel.
        private readonly Dunk98Vec3[] portalQuads;
        /// <summary>
        /// Per portal quad: the wrapped slice it stands at, for distance tests, and 0 for rock or 1
        /// for the concrete lintel.
        /// </summary>
        private readonly int[] portalSlice;
        private readonly byte[] portalKind;
        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        private readonly int portalCount;

        // Box car meshes, one per paint.
        private readonly Dunk98Mesh[] boxCars =
            new Dunk98Mesh[4];

        /// <summary>
        /// Non-null only during RenderFromCamera.
        /// </summary>
        private Dunk98Raster raster;
        /// <summary>
        /// World up expressed in view axes, so view points can be raised by a world-vertical amount
        /// without going back to world space.
        /// </summary>
        private Dunk98Vec3 upView;

        /// <summary>
        /// Builds the road geometry, art and scenery from the track, then precomputes per-tunnel
        /// data, since the tunnel layout never changes after construction.
        /// </summary>
        public RpmSceneRenderer(RpmTrack track, RpmSceneRule[] rules)
        {
            Track = track;
            Geometry = new RpmRoadGeometry(track);
            Art = new RpmRoadArt();
            Props = new RpmProps(Art);
            Scenery = new RpmScenery(Geometry, Props, rules);
            Sky = new RpmSky();
            // Any RpmCarDraw can replace this; DrawCars draws nothing while it is null.
            CarDrawer = DrawBoxCar;
            // Four hill points per slice, kept for every slice even though only tunnel slices fill
            // theirs.
            hill = new Dunk98Vec3[Geometry.Count * 4];
            // Room for 16 quads; each portal uses four, so at most four portals are stored.
            portalQuads = new Dunk98Vec3[16 * 4];
            portalSlice = new int[16];
            portalKind = new byte[16];
            // A tunnel slice whose predecessor is open gets a portal at itself; one whose
            // successor is open gets a portal at that first open slice.
            for (int k = 0; k < Geometry.Count; k++)
            {
                if (!Geometry.Tunnel[k]) continue;
                BuildHill(k);
                // Portals stand where the tunnel meets the open road.
                if (!Geometry.Tunnel[Geometry.Wrap(k - 1)])
                    portalCount = AddPortal(k, portalCount);
                if (!Geometry.Tunnel[Geometry.Wrap(k + 1)])
                    portalCount = AddPortal(Geometry.Wrap(k + 1), portalCount);
            }
            // Index i here is the paint index that DrawBoxCar later selects by.
            Color32[] paints = {
                RpmPalette.Hero, RpmPalette.IceBlue,
                RpmPalette.Lamp, RpmPalette.Rgb(0x78, 0x28, 0x8c) };
            for (int i = 0; i < boxCars.Length; i++)
                boxCars[i] = BuildBoxCar(paints[i]);
        }

        public static RpmSceneRenderer ForSaltcliff(RpmTrack track)
        {
            return new RpmSceneRenderer(
                track, RpmSceneSaltcliff.Rules());
        }

        public void ResetCamera()
        {
            Camera.Reset();
        }

        /// <summary>
        /// Updates the chase camera and draws the frame into the target.
        /// </summary>
        public void Render(Dunk98Raster target, RpmRace race, int playerIndex,
                           float dt)
        {
            // Update must come before Apply, and Apply before RenderFromCamera, which reads
            // raster.CameraAxes when building upView.
            Camera.Update(race, playerIndex, dt);
            Camera.Apply(target);
            RenderFromCamera(target, race, Camera.S);
        }

        /// <summary>
        /// Draw from an explicit camera position along the track.
        /// </summary>
        public void RenderFromCamera(Dunk98Raster target, RpmRace race, float cameraS)
        {
            // Stored so the helpers below can reach the target without passing it through every
            // call.
            raster = target;
            upView = raster.CameraAxes.MulT(Dunk98Vec3.Up);

            Sky.Paint(raster);
            // Must run before DrawRoad and DrawTunnelExtras, which read slices and view.
            int count = CollectSlices(cameraS);
            DrawRoad(count, cameraS);
            DrawTunnelExtras(count, cameraS);
            DrawScenery(cameraS);
            DrawCars(race, cameraS);
            // Releases the target so no later call can draw into it.
            raster = null;
        }

        /// <summary>
        /// Integer division rounding toward negative infinity; for example FloorDiv(-3, 2): q = -1,
        /// remainder -1, signs differ, result -2, where plain division gives -1.
        /// </summary>
        private static int FloorDiv(int a, int b)
        {
            int q = a / b;
            return (a % b != 0 && (a < 0) != (b < 0)) ? q - 1 : q;
        }

        private int CollectSlices(float cameraS)
        {
            RpmRoadGeometry g = Geometry;
            // Unwrapped start slice, which is negative when the camera is within BehindDistance of
            // the loop start.
            int slice = (int)Math.Floor((cameraS - BehindDistance) / g.Spacing);
            int count = 0;
            // Each slice is stored before the distance test, so the last entry lies just beyond
            // DrawDistance and closes the final band.
            while (count < MaxSlices)
            {
                slices[count++] = slice;
                float ahead = slice * g.Spacing - cameraS;
                if (ahead > DrawDistance) break;

                // Slices grow coarser with distance.
                int step = ahead < 50f ? 1 : ahead < 130f ? 2
                         : ahead < 210f ? 4 : 8;
                // Next slice is the next multiple of step, so the sampled slices stay on a fixed
                // grid as the camera moves; for example step 2 from slice 37 gives 18 * 2 + 2 =
                // 38.
                int next = FloorDiv(slice, step) * step + step;
                // Never skip the first slice of the loop.
                int lap = FloorDiv(slice, g.Count) * g.Count + g.Count;
                // Clamping at the next multiple of Count stops coarse steps from jumping over the
                // loop's slice 0.
                if (next > lap) next = lap;
                // After slice 0 the next is always slice 1, so the start-line band is one slice
                // long.
                if (g.Wrap(slice) == 0) next = slice + 1;
                slice = next;
            }
            // Copies the Stride world points of each picked slice into view space once, shared by
            // the road, barriers and tunnel roofs.
            Dunk98Vec3[] sp = g.P;
            for (int i = 0; i < count; i++)
            {
                // Wrapping reads the same world points for any lap, while the stored unwrapped
                // number keeps distances monotonic.
                int src = g.Wrap(slices[i]) * Stride;
                int dst = i * Stride;
                for (int j = 0; j < Stride; j++)
                    view[dst + j] = raster.WorldToView(sp[src + j]);
            }
            SlicesDrawn = count;
            return count;
        }

        private void DrawRoad(int count, float cameraS)
        {
            RpmRoadGeometry g = Geometry;
            RpmRoadArt a = Art;
            // Each consecutive pair of picked slices forms one band; count slices give count - 1
            // bands.
            for (int i = 0; i + 1 < count; i++)
            {
                int s0 = slices[i];
                int s1 = slices[i + 1];
                int k0 = g.Wrap(s0);
                float gap0 = s0 * g.Spacing - cameraS;
                // Band index from the distance ahead, with negative distances behind the camera
                // clamped to zero.
                int b = RpmPalette.BandFor(gap0 < 0f ? 0f : gap0);
                int o0 = i * Stride;
                int o1 = o0 + Stride;
                // Shade holds 13 values per slice, one per strip between its 14 points.
                int ab = k0 * 13;

                // Along-road texture coordinate restarts every 64 slices; for a negative s0 the
                // mask still yields 0 to 63.
                float v0 = (s0 & 63) * g.Spacing;
                // v1 is taken from the actual slice gap, so a coarse band of 4 slices covers four
                // slices of texture without a seam at its start.
                float v1 = v0 + (s1 - s0) * g.Spacing;
                bool start = k0 == 0;

                // Centre strip.
                Ground(o0, o1, 6,
                    start ? a.StartLine[b] : a.CentreLine[b],
                    0f, 4f, v0 * 4f, v1 * 4f, g.Shade[ab + 6], GroundFlags, default);

                for (int side = 0; side < 2; side++)
                {
                    int outward = side == 0 ? -1 : 1;
                    byte style = g.Style[k0 * 2 + side];
                    for (int level = 0; level < 6; level++)
                    {
                        // Levels run outward from the centre strip on each side; level and level +
                        // 1 are the strip's two edge points.
                        int pA = RpmRoadGeometry.PointOf(outward, level);
                        int pB = RpmRoadGeometry.PointOf(outward, level + 1);
                        // Shade is looked up by pB on the left side and pA on the right.
                        int shaded = outward < 0 ? pB : pA;
                        int w = g.Shade[ab + shaded];

                        float uA = g.Lateral[k0 * Stride + pA];
                        float uB = g.Lateral[k0 * Stride + pB];
                        Dunk98Texture tex;
                        float uScale = 4f;
                        // The start line covers the inner three levels on both sides as well as
                        // the centre strip.
                        if (level <= 2 && start)
                        {
                            tex = a.StartLine[b];
                        }
                        else if (level == 0)
                        {
                            tex = a.Asphalt[b];
                        }
                        else if (level == 1)
                        {
                            // Edge strip: kerb on curves, painted edge otherwise.
                            tex = g.Curved[k0] ? a.Kerb[b] : a.AsphaltEdge[b];
                            // Fixed u range: 0 to 4, scaled by 4 below, so the kerb or edge always
                            // spans u 0 to 16 across the strip.
                            uA = 0f;
                            uB = 16f / uScale;
                        }
                        else if (level == 2)
                        {
                            tex = a.Asphalt[b];
                            // Darkens to 13/16; for example shade 256 becomes 208.
                            w = (w * 13) >> 4;
                        }
                        else
                        {
                            // Styles 4 and 5 get no terrain beyond level 2; style 4 is finished
                            // instead with the edge face and girder in DrawBarrier.
                            if (style == 4 || style == 5) break;
                            tex = TerrainTexture(style, level,
                                g.Surface[k0 * 2 + side], b);
                            // Terrain textures repeat at half the road's rate.
                            uScale = 2f;

                            // Where the terrain style changes between slices,
                            // show bare rock on the outer levels.
                            byte nextStyle = g.Style[g.Wrap(s1) * 2 + side];
                            // Rock replaces the outer levels only when style 2 sits on one side of
                            // the change.
                            if (level >= 4 && nextStyle != style
                                && (style == 2 || nextStyle == 2))
                                tex = a.RockFace[b];
                        }

                        // Min(pA, pB) is the lower point of the strip; the left side flips u so
                        // its texture mirrors the right side's.
                        Ground(o0, o1, Math.Min(pA, pB), tex,
                            uA * uScale, uB * uScale,
                            v0 * uScale, v1 * uScale,
                            w, GroundFlags, default, outward < 0);
                    }
                    // Barriers go after that side's ground so they are drawn over it.
                    DrawBarrier(i, k0, side, outward, v0, v1, b);
                }

                // The roof follows the band's ground and barriers.
                if (g.Tunnel[k0])
                    DrawTunnelRoof(i, k0, b);
            }

            // The last slice has no successor to form a band with: close a
            // tunnel there with a dark end wall.
            {
                // count is always at least 1, since CollectSlices stores a slice before any exit.
                int last = g.Wrap(slices[count - 1]);
                if (g.Tunnel[last])
                {
                    int o = (count - 1) * Stride;
                    Dunk98Vec3 v3 = view[o + 3];
                    Dunk98Vec3 v10 = view[o + TunnelLampEvery];
                    // Dark fill from rim to rim up to apex height.
                    Quad(v3, v10, v10 + upView * TunnelApex, v3 + upView * TunnelApex,
                        null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                        RpmPalette.TunnelDark, MaxSlices, SolidFlags);
                }
            }
        }

        /// <summary>
        /// Level 3 follows the slice's surface code, with grass by default; levels 4 and 5 follow
        /// the terrain style.
        /// </summary>
        private Dunk98Texture TerrainTexture(byte style, int level, byte surface,
                                             int band)
        {
            RpmRoadArt a = Art;
            if (level == 3)
                return surface == 1 ? a.Sand[band]
                     : surface == 2 ? a.Gravel[band]
                     : a.Grass[band];
            // Style 2 puts rock on level 4 and grass on level 5; unknown styles give grass then
            // sand.
            switch (style)
            {
                case 1: return a.Sand[band];
                case 2:
                    return level == 4 ? a.RockFace[band] : a.Grass[band];
                case 3: return a.RockFace[band];
                default: return level == 4 ? a.Grass[band] : a.Sand[band];
            }
        }

        /// <summary>
        /// Draws strip j between slices oa and ob: points j and j + 1 on the near slice, then the
        /// same two on the far slice, in reverse order.
        /// </summary>
        private void Ground(int oa, int ob, int j, Dunk98Texture tex,
                            float u0, float u1, float v0, float v1,
                            int shade, int flags, Color32 color,
                            bool flipU = false)
        {
            // Swapping the u ends mirrors the texture across the strip.
            if (flipU)
            {
                float t = u0; u0 = u1; u1 = t;
            }
            Quad(view[oa + j], view[oa + j + 1],
                view[ob + j + 1], view[ob + j], tex,
                u0, v0, u1, v0, u1, v1, u0, v1, color, shade, flags);
        }

        /// <summary>
        /// Draws slice ka's barrier on one side as a vertical quad standing on point PointOf(side,
        /// 3), from band i to band i + 1.
        /// </summary>
        private void DrawBarrier(int i, int ka, int sideIndex, int side,
                                 float along, float alongB, int band)
        {
            RpmRoadGeometry g = Geometry;
            byte style = g.Barrier[ka * 2 + sideIndex];
            int p = RpmRoadGeometry.PointOf(side, 3);
            int oa = i * Stride + p;
            int ob = (i + 1) * Stride + p;
            int w = g.BarrierShade[ka * 2 + sideIndex];
            // Styles 1, 2 and 3 are rail, concrete block and tunnel wall of heights 0.85, 1 and
            // TunnelWallHeight; any other style draws no barrier.
            switch (style)
            {
                case 1:
                    // The v range is inset by 0.01 from 0 and 8, so sampling stays inside the rail
                    // texture's rows.
                    Dunk98Vec3 lip = upView * 0.85f;
                    Quad(view[oa] + lip, view[ob] + lip, view[ob], view[oa],
                        Art.Rail[band], along * 4f, 0.01f, alongB * 4f, 0.01f,
                        alongB * 4f, 7.99f, along * 4f, 7.99f, default, w, SolidFlags);
                    break;
                case 2:
                    Dunk98Vec3 top = upView * 1f;
                    Quad(view[oa] + top, view[ob] + top, view[ob], view[oa],
                        Art.Concrete[band], along * 4f, 0.01f, alongB * 4f, 0.01f,
                        alongB * 4f, 15.99f, along * 4f, 15.99f, default, w, SolidFlags);
                    break;
                case 3:
                    Dunk98Vec3 wallTop = upView * TunnelWallHeight;
                    {
                        Dunk98Vec3 a0 = view[oa] + wallTop, a1 = view[ob] + wallTop;
                        Quad(a0, a1, view[ob], view[oa],
                            Art.TunnelWall[band], along * 3f, 0.01f, alongB * 3f, 0.01f,
                            alongB * 3f, 15.99f, along * 3f, 15.99f, default, w, SolidFlags);
                    }
                    break;
            }

            // Edge face and girder on raised sections.
            if (g.Style[ka * 2 + sideIndex] == 4)
            {
                // Flat face dropping 1.6 below the deck edge.
                Dunk98Vec3 down = upView * -1.6f;
                Quad(view[oa], view[ob], view[ob] + down, view[oa] + down,
                    null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                    RpmPalette.InBand(RpmPalette.ConcreteDark, band), w, SolidFlags);
                // Girder sits 0.6 outward along the slice's right vector turned into view axes,
                // spanning from 0.3 below to 2.4 above the edge.
                Dunk98Vec3 girder = raster.CameraAxes.MulT(g.Right[ka]) * (0.6f * side);
                Dunk98Vec3 gLow = upView * -0.3f + girder;
                Dunk98Vec3 gHi = upView * 2.4f + girder;
                Quad(view[oa] + gHi, view[ob] + gHi, view[ob] + gLow, view[oa] + gLow,
                    Art.Girder[band], along * 2f, 0.01f, alongB * 2f, 0.01f,
                    alongB * 2f, 7.99f, along * 2f, 7.99f, default, w, SolidFlags);
            }
        }

        /// <summary>
        /// Roof of a tunnel slice, between its walls and the apex, with the
        /// precomputed hill above it.
        /// </summary>
        private void DrawTunnelRoof(int i, int ka, int band)
        {
            // o and n are the view offsets of this band's near and far slices.
            int o = i * Stride;
            int n = o + Stride;
            Dunk98Vec3 lift = upView * TunnelWallHeight;
            Dunk98Vec3 apex = upView * TunnelApex;
            Dunk98Vec3 a0 = view[o + 3] + lift, a1 = view[n + 3] + lift;
            Dunk98Vec3 b0 = view[o + TunnelLampEvery] + lift, b1 = view[n + TunnelLampEvery] + lift;
            // Apex runs above the midpoint of points 6 and 7, the two edges of the centre strip.
            Dunk98Vec3 c0 = (view[o + 6] + view[o + 7]) * 0.5f + apex;
            Dunk98Vec3 c1 = (view[n + 6] + view[n + 7]) * 0.5f + apex;
            Color32 dark = RpmPalette.TunnelDark;
            // Roof is two flat halves from each wall top to the apex, the second half shaded 230
            // against 256 for the first.
            Quad(a0, a1, c1, c0, null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, dark, MaxSlices, SolidFlags);
            // MaxSlices, 256, is the plain shade used with a solid colour.
            Quad(c0, c1, b1, b0, null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                 Dunk98Texture.Shade(dark, 230), MaxSlices, SolidFlags);

            // Hill ring, a view-space quad strip per segment.
            int k1 = ka * 4;
            Color32 crest = RpmPalette.InBand(RpmPalette.Rock, band);
            Color32 base_ = RpmPalette.InBand(RpmPalette.GrassDark, band);
            // The hill band needs both ends precomputed, so it is drawn only when the next picked
            // slice is also tunnel.
            int nk = Geometry.Wrap(slices[i + 1]);
            if (!Geometry.Tunnel[nk]) return;
            int k2 = nk * 4;
            Dunk98Vec3 r0 = raster.WorldToView(hill[k1]);
            Dunk98Vec3 r1 = raster.WorldToView(hill[k1 + 1]);
            Dunk98Vec3 r2 = raster.WorldToView(hill[k1 + 2]);
            Dunk98Vec3 r3 = raster.WorldToView(hill[k1 + 3]);
            Dunk98Vec3 s0 = raster.WorldToView(hill[k2]);
            Dunk98Vec3 s1 = raster.WorldToView(hill[k2 + 1]);
            Dunk98Vec3 s2 = raster.WorldToView(hill[k2 + 2]);
            Dunk98Vec3 s3 = raster.WorldToView(hill[k2 + 3]);
            // Three strips: outer slope, top between the crests, outer slope, with the two slopes
            // shaded 220 and 180.
            Quad(r0, r1, s1, s0, null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, crest, 220, SolidFlags);
            Quad(r1, r2, s2, s1, null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, base_, MaxSlices, SolidFlags);
            Quad(r2, r3, s3, s2, null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, crest, 180, SolidFlags);
        }

        /// <summary>
        /// One-off build per tunnel slice. Geometry only - the view transform
        /// runs per frame through the same camera path as the road.
        /// </summary>
        private void BuildHill(int k)
        {
            // Runs once per tunnel slice from the constructor, filling hill[k * 4] to hill[k * 4 +
            // 3].
            RpmRoadGeometry g = Geometry;
            Dunk98Vec3 right = g.Right[k];
            Dunk98Vec3 rimA = g.P[k * Stride + 3];
            Dunk98Vec3 rimB = g.P[k * Stride + TunnelLampEvery];
            // Crest rises 17 plus 0 to 4 above the higher rim; for example k = 3 gives 21 % 5 = 1,
            // so 18 above.
            float crestY = Math.Max(rimA.Y, rimB.Y) + 17f + (k * 7 % 5);
            // Outer points are 46 out from each rim and 6 below it; crest points are 18 out, the
            // far one 2 lower than the near.
            hill[k * 4]     = rimA - right * 46f + new Dunk98Vec3(0f, -6f, 0f);
            hill[k * 4 + 1] = new Dunk98Vec3(rimA.X - right.X * 18f, crestY, rimA.Z - right.Z * 18f);
            hill[k * 4 + 2] = new Dunk98Vec3(rimB.X + right.X * 18f, crestY - 2f, rimB.Z + right.Z * 18f);
            hill[k * 4 + 3] = rimB + right * 46f + new Dunk98Vec3(0f, -6f, 0f);
        }

        /// <summary>
        /// Portal at a tunnel mouth: rock faces either side and above, and a
        /// concrete lintel over the walls.
        /// </summary>
        private int AddPortal(int k, int n)
        {
            // Appends four quads at slice k and returns the new count; quads past the array's 16
            // are not stored.
            RpmRoadGeometry g = Geometry;
            Dunk98Vec3 right = g.Right[k];
            Dunk98Vec3 rimA = g.P[k * Stride + 3];
            Dunk98Vec3 rimB = g.P[k * Stride + TunnelLampEvery];
            Dunk98Vec3 up = Dunk98Vec3.Up;
            Dunk98Vec3 nudge = up * -3f;   // plates start just below the deck
            // Rock faces reach 20 above the higher rim, with their outer top corners 6 lower.
            float crestY = Math.Max(rimA.Y, rimB.Y);
            // Each top point is directly above its rim at the common crest height.
            Dunk98Vec3 topA = new Dunk98Vec3(rimA.X, crestY + 20f, rimA.Z);
            Dunk98Vec3 topB = new Dunk98Vec3(rimB.X, crestY + 20f, rimB.Z);
            // Rock face on the one side of the mouth.
            n = PortalQuad(n, k, 0, rimA - right * 40f + nudge,
                rimA + nudge, topA, topA - right * 40f + up * -6f);
            // Rock face on the other side.
            n = PortalQuad(n, k, 0, rimB + nudge,
                rimB + right * 40f + nudge,
                topB + right * 40f + up * -6f, topB);
            // Concrete lintel across the tunnel mouth, above the walls.
            Dunk98Vec3 wallA = rimA + up * TunnelWallHeight;
            Dunk98Vec3 wallB = rimB + up * TunnelWallHeight;
            // Lintel is 1.8 high, starting at wall height between the two rims.
            n = PortalQuad(n, k, 1, wallA, wallB, wallB + up * 1.8f, wallA + up * 1.8f);
            // Rock face above the lintel.
            n = PortalQuad(n, k, 0, wallA + up * 1.8f, wallB + up * 1.8f, topB, topA);
            return n;
        }

        /// <summary>
        /// Stores quad n in world space with its slice and kind, returning n + 1; once n reaches 16
        /// it returns n unchanged.
        /// </summary>
        private int PortalQuad(int n, int k, byte kind, Dunk98Vec3 a, Dunk98Vec3 b,
                               Dunk98Vec3 c, Dunk98Vec3 d)
        {
            // The guard keeps portalCount at or below 16.
            if (n >= portalSlice.Length) return n;
            portalQuads[n * 4]     = a;
            portalQuads[n * 4 + 1] = b;
            portalQuads[n * 4 + 2] = c;
            portalQuads[n * 4 + 3] = d;
            portalSlice[n] = k;
            portalKind[n] = kind;
            return n + 1;
        }

        /// <summary>
        /// Portals are converted to view space every frame from their stored world quads; lamps are
        /// built from world points at every tenth slice.
        /// </summary>
        private void DrawTunnelExtras(int count, float cameraS)
        {
            RpmRoadGeometry g = Geometry;
            for (int n = 0; n < portalCount; n++)
            {
                // Track.Delta gives the gap from the camera to the portal's slice; portals up to 2
                // units behind are still drawn.
                float d = Track.Delta(cameraS, portalSlice[n] * g.Spacing);
                if (d < -2f || d > DrawDistance) continue;
                int b = RpmPalette.BandFor(d < 0f ? 0f : d);
                Dunk98Vec3 v00 = raster.WorldToView(portalQuads[n * 4]);
                Dunk98Vec3 v01 = raster.WorldToView(portalQuads[n * 4 + 1]);
                Dunk98Vec3 v11 = raster.WorldToView(portalQuads[n * 4 + 2]);
                Dunk98Vec3 v10 = raster.WorldToView(portalQuads[n * 4 + 3]);
                // The lintel is concrete; the rest is rock face.
                if (portalKind[n] == 1)
                    Quad(v00, v01, v11, v10,
                        Art.Concrete[b], 0f, 15.99f,
                        80f, 15.99f, 80f, 0.01f, 0f, 0.01f,
                        default, 236, SolidFlags);
                else
                    Quad(v00, v01, v11, v10,
                        Art.RockFace[b], 0f, 0f, 64f, 0f, 64f, 48f, 0f, 48f,
                        default, 220, SolidFlags);
            }

            // Tunnel lamps along both walls.
            int long_ = slices[0];
            // Lamp slices are the multiples of TunnelLampEvery strictly above the first picked
            // slice, up to the last one.
            int short_ = slices[count - 1];
            // For example a first slice of -3 gives FloorDiv(-3, 10) = -1, so lamps start at slice
            // 0; a first slice of 20 starts at 30.
            int last = (FloorDiv(long_, TunnelLampEvery) + 1) * TunnelLampEvery;
            for (int s = last; s <= short_; s += TunnelLampEvery)
            {
                int k = g.Wrap(s);
                if (!g.Tunnel[k]) continue;
                float d = s * g.Spacing - cameraS;
                // Lamps stop 200 ahead, short of DrawDistance.
                if (d > 200f) break;
                int b = RpmPalette.BandFor(d < 0f ? 0f : d);
                // Halving the band makes lamps darken at half the rate of the surfaces at the same
                // distance.
                Color32 lamp = RpmPalette.InBand(RpmPalette.Lamp, b >> 1);
                Dunk98Vec3 fwd = g.Forward[k] * 0.7f;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Base point is the barrier foot moved 0.25 against this side's outward
                    // direction.
                    Dunk98Vec3 c = g.P[k * Stride
                        + RpmRoadGeometry.PointOf(side, 3)] + g.Right[k] * (-0.25f * side);
                    // Each lamp is a flat strip 1.4 long along the road, from 4.3 to 4.75 above
                    // its base.
                    Dunk98Vec3 a = c + new Dunk98Vec3(0f, 4.3f, 0f);
                    Dunk98Vec3 b2 = c + new Dunk98Vec3(0f, 4.75f, 0f);
                    Quad(raster.WorldToView(a - fwd), raster.WorldToView(a + fwd),
                        raster.WorldToView(b2 + fwd), raster.WorldToView(b2 - fwd),
                        null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, lamp, MaxSlices, SolidFlags);
                }
            }
        }

        /// <summary>
        /// Walks the item list from slightly behind the camera, wrapping at the end, and stops once
        /// items are clearly out of range.
        /// </summary>
        private void DrawScenery(float cameraS)
        {
            RpmScenery scenery = Scenery;
            RpmSceneItem[] items = scenery.Items;
            ItemsDrawn = 0;
            if (items.Length == 0) return;
            // Search starts 30 behind the camera: BehindDistance plus 24.
            float from = Track.Wrap(cameraS - BehindDistance - 24f);
            // Start a little behind the camera and walk forward, wrapping at
            // the end of the list.
            int index = scenery.FirstAtOrAfter(from);
            // At most one pass over the list, so a short track never draws an item twice.
            for (int taken = 0; taken < items.Length; taken++)
            {
                if (index >= items.Length) index = 0;
                float ahead = Track.Delta(cameraS, items[index].S);
                // The first item visited is exempt from this stop so it can still be tested
                // against its own extent.
                if (taken > 0 && ahead > DrawDistance + 30f) break;
                // An item's Extent widens the visible window at both ends.
                if (ahead < -items[index].Extent - BehindDistance
                    || ahead > DrawDistance + items[index].Extent)
                {
                    if (ahead > DrawDistance + 30f) break;
                    index++;
                    continue;
                }
                // Band from the distance ahead, clamped to zero behind the camera.
                int band = RpmPalette.BandFor(ahead < 0f ? 0f : ahead);
                DrawItem(ref items[index], band);
                index++;
            }
        }

        /// <summary>
        /// Items with a mesh draw it at their position turned by yaw; the others are sprites chosen
        /// by Kind.
        /// </summary>
        private void DrawItem(ref RpmSceneItem item, int band)
        {
            RpmRoadArt a = Art;
            if (item.Mesh != null)
            {
                // Yaw only, so uprights stay vertical.
                Dunk98Xform xf = new Dunk98Xform(
                    Dunk98Mat3.RotY(item.Yaw),
                    item.Position);
                // Yaw goes to RotY directly, which PoseRotation feeds in degrees.
                Dunk98Mesh.Draw(raster, item.Mesh[band], xf);
                ItemsDrawn++;
                return;
            }
            // Variant scales sprites: 0 gives 0.85, 1 gives 1.0, 2 gives 1.15.
            float scale = 0.85f + item.Variant * 0.15f;
            switch (item.Kind)
            {
                case 1:
                    Billboard(item.Position, 5.2f * scale, 10.4f * scale,
                              a.Pine[band], false);
                    break;
                case 2:
                    Billboard(item.Position, 4.4f * scale, 8.8f * scale,
                              a.Cypress[band], item.Variant == 1);
                    break;
                case 3:
                    Billboard(item.Position, 3.6f * scale, 1.8f * scale,
                              a.Bush[band], item.Variant == 2);
                    break;
                case 4:
                    Billboard(item.Position, 5f * scale, 10f * scale,
                              a.Palm[band], item.Variant == 1);
                    break;
                case 5:
                    Billboard(item.Position, 0.22f, 1f,
                              a.Post[band], false);
                    break;
                case 6:
                    Chevron(ref item, a.Chevron[band]);
                    break;
            }
            ItemsDrawn++;
        }

        /// <summary>Camera-facing sprite standing on its base point.</summary>
        private void Billboard(Dunk98Vec3 worldBase, float width, float height,
                               Dunk98Texture tex, bool mirror)
        {
            // Built in view space, so the sprite always faces the camera while upView keeps it
            // vertical in the world.
            Dunk98Vec3 baseView = raster.WorldToView(worldBase);
            // Only the base point is tested; a base behind the near plane hides the whole sprite.
            if (baseView.Z < NearClip) return;
            // View-space x is the screen's horizontal axis, so the sprite is width wide centred on
            // its base.
            Dunk98Vec3 right = new Dunk98Vec3(width * 0.5f, 0f, 0f);
            Dunk98Vec3 up = upView * height;
            Dunk98Vec3 l = baseView - right;
            Dunk98Vec3 r = baseView + right;
            // u and v are inset 0.01 from the texture edges; mirror swaps the two u ends.
            float u0 = mirror ? tex.Width - 0.01f : 0.01f;
            float u1 = mirror ? 0.01f : tex.Width - 0.01f;
            float v0 = 0.01f, v1 = tex.Height - 0.01f;
            Quad(l + up, r + up, r, l, tex,
                u0, v0, u1, v0, u1, v1, u0, v1, default, 256, SpriteFlags);
        }

        private void Chevron(ref RpmSceneItem item, Dunk98Texture tex)
        {
            // A sign fixed in the world: 2 wide across its slice's right vector and 2 tall, so it
            // turns with the road, not with the camera.
            Dunk98Vec3 lat = Geometry.Right[item.Slice] * 1f;
            Dunk98Vec3 up = new Dunk98Vec3(0f, 2f, 0f);
            Dunk98Vec3 l = item.Position - lat;
            Dunk98Vec3 r = item.Position + lat;
            // Items on the positive side show the texture mirrored.
            bool mirror = item.Side > 0;
            float u0 = mirror ? 15.99f : 0.01f, u1 = mirror ? 0.01f : 15.99f;
            Quad(raster.WorldToView(l + up), raster.WorldToView(r + up),
                raster.WorldToView(r), raster.WorldToView(l), tex,
                u0, 0.01f, u1, 0.01f, u1, 15.99f, u0, 15.99f,
                default, 256, SpriteFlags);
        }

        /// <summary>
        /// Tests each of the four cars against the draw window, then asks the race for its pose and
        /// passes it to CarDrawer.
        /// </summary>
        private void DrawCars(RpmRace race, float cameraS)
        {
            CarsDrawn = 0;
            // Without a race or drawer no car is drawn and CarsDrawn stays 0.
            if (race == null || CarDrawer == null) return;
            for (int i = 0; i < 4; i++)
            {
                RpmCar car = race.Cars[i];
                float behind = Track.Delta(cameraS, car.S);
                // Cars up to 10 behind (BehindDistance plus 4) are still drawn.
                if (behind < -BehindDistance - 4f
                    || behind > DrawDistance) continue;
                race.GetCarPose(i, out RpmCarPose pose);
                CarDrawer(raster, pose, car.SpecIndex, car.Livery);
                CarsDrawn++;
            }
        }

        /// <summary>
        /// Rotation for a car frame: yaw about world up, then pitch from the
        /// grade, then roll from the bank.
        /// </summary>
        public static Dunk98Mat3 PoseRotation(in RpmCarPose pose)
        {
            // Heading and Bank arrive in radians, Grade as a slope; the Dunk98Mat3 rotations take
            // degrees.
            float yawDeg = (float)(pose.Heading * 180.0 / Math.PI);
            // Slope becomes an angle; for example grade 0.1 gives atan 0.1, about 5.71 degrees.
            float pitchDeg =
                (float)(Math.Atan(pose.Grade) * 180.0 / Math.PI);
            float rollDeg = (float)(pose.Bank * 180.0 / Math.PI);
            // Composed as yaw times pitch times roll, so roll is applied in the car's own frame
            // first.
            Dunk98Mat3 m = Dunk98Mat3.RotY(yawDeg);
            m = m.Mul(Dunk98Mat3.RotX(-pitchDeg));
            return m.Mul(Dunk98Mat3.RotZ(-rollDeg));
        }

        /// <summary>
        /// Painted box car: body, cabin, four wheel boxes and front lamps.
        /// </summary>
        public void DrawBoxCar(Dunk98Raster target, in RpmCarPose pose,
                               int modelIndex, int paintIndex)
        {
            // Double modulo maps any paint index, negatives included, onto 0 to 3; for example -1
            // gives ((-1 % 4) + 4) % 4 = 3.
            Dunk98Mesh mesh =
                boxCars[((paintIndex % boxCars.Length)
                    + boxCars.Length) % boxCars.Length];
            // Mesh is placed at the pose's position and turned by PoseRotation.
            Dunk98Xform frame = new Dunk98Xform(PoseRotation(in pose),
                new Dunk98Vec3(pose.X, pose.Y, pose.Z));
            Dunk98Mesh.Draw(target, mesh, frame);
        }

        /// <summary>
        /// Mesh in car space: body 1.8 wide and 4.4 long along z, cabin on top, wheels and lamps.
        /// </summary>
        private static Dunk98Mesh BuildBoxCar(Color32 paint)
        {
            Dunk98Mesh mesh = new Dunk98Mesh();
            // Body spans y 0.28 to 0.9, leaving a gap above ground for the wheel boxes.
            mesh.AddBox(new Dunk98Vec3(-0.9f, 0.28f, -2.2f),
                new Dunk98Vec3(0.9f, 0.9f, 2.2f), Dunk98Mesh.Faces(paint), 7);
            mesh.AddBox(new Dunk98Vec3(-0.72f, 0.9f, -1f),
                new Dunk98Vec3(0.72f, 1.32f, 0.7f), Dunk98Mesh.Faces(RpmPalette.Navy), 7);
            Color32[] wheel = Dunk98Mesh.Faces(RpmPalette.Black);
            for (int i = 0; i < 4; i++)
            {
                // Wheels are 0.33 wide, so x = 0.62 spans 0.62 to 0.95, matching -0.95 to -0.62 on
                // the other side.
                float x = i % 2 == 0 ? -0.95f : 0.62f;
                // The first two wheels sit at z 1.25 to 1.91, the other two at z -1.45 to -0.79.
                float z = i < 2 ? 1.25f : -1.45f;
                mesh.AddBox(new Dunk98Vec3(x, 0f, z),
                    new Dunk98Vec3(x + 0.33f, 0.62f, z + 0.66f), wheel, 7);
            }
            Color32[] lamp = Dunk98Mesh.Faces(RpmPalette.HeroLight);
            // Lamps are thin boxes from z -2.24 to -2.2, just outside the body's -z face.
            mesh.AddBox(new Dunk98Vec3(-0.85f, 0.6f, -2.24f), new Dunk98Vec3(-0.4f, 0.8f, -2.2f), lamp, 0x47);
            mesh.AddBox(new Dunk98Vec3(0.4f, 0.6f, -2.24f), new Dunk98Vec3(0.85f, 0.8f, -2.2f), lamp, 0x47);
            return mesh;
        }

        // ----- Near-plane clipped view-space quad -------

        private readonly Dunk98Vec3[] polyIn = new Dunk98Vec3[8], polyOut = new Dunk98Vec3[8];
        /// <summary>
        /// Scratch arrays reused by every Quad call; clipping one plane turns four corners into at
        /// most five.
        /// </summary>
        private readonly float[] uIn = new float[8], vIn = new float[8];
        private readonly float[] uOut = new float[8], vOut = new float[8];

        /// <summary>
        /// Draws a view-space quad with per-corner texture coordinates as two triangles, clipping
        /// against z = NearClip when it crosses that plane.
        /// </summary>
        private void Quad(Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c, Dunk98Vec3 d,
                          Dunk98Texture tex,
                          float ua, float va, float ub, float vb,
                          float uc, float vc, float ud, float vd,
                          Color32 color, int shade, int flags)
        {
            // Fully in front: split along the a-c diagonal with no clipping work.
            if (a.Z >= NearClip && b.Z >= NearClip && c.Z >= NearClip
                && d.Z >= NearClip)
            {
                raster.TriangleView(a, b, c, ua, va, ub, vb, uc, vc,
                    tex, color, shade, flags);
                raster.TriangleView(a, c, d, ua, va, uc, vc, ud, vd,
                    tex, color, shade, flags);
                return;
            }
            // Fully behind the near plane: nothing is drawn.
            if (a.Z < NearClip && b.Z < NearClip && c.Z < NearClip
                && d.Z < NearClip) return;

            // Mixed case: load the corners in order for one-plane polygon clipping.
            polyIn[0] = a; uIn[0] = ua; vIn[0] = va;
            polyIn[1] = b; uIn[1] = ub; vIn[1] = vb;
            polyIn[2] = c; uIn[2] = uc; vIn[2] = vc;
            polyIn[3] = d; uIn[3] = ud; vIn[3] = vd;

            // Each edge i to j keeps its start corner if in front, and adds a crossing point when
            // exactly one end is in front.
            int count = 0;
            const float z = NearClip;
            for (int i = 0; i < 4; i++)
            {
                // j wraps 3 back to 0, closing the loop.
                int j = (i + 1) & 3;
                Dunk98Vec3 a0 = polyIn[i];
                Dunk98Vec3 a1 = polyIn[j];
                bool h0 = a0.Z >= z, h1 = a1.Z >= z;
                if (h0)
                {
                    polyOut[count] = a0;
                    uOut[count] = uIn[i]; vOut[count] = vIn[i];
                    count++;
                }
                if (h0 != h1)
                {
                    // Crossing fraction along the edge; for example z 0.5 to 3 gives t = (1 - 0.5)
                    // / 2.5 = 0.2, and x, y, u and v move by the same fraction.
                    float t = (z - a0.Z) / (a1.Z - a0.Z);
                    polyOut[count] = new Dunk98Vec3(
                        a0.X + (a1.X - a0.X) * t,
                        a0.Y + (a1.Y - a0.Y) * t, z);
                    uOut[count] = uIn[i] + (uIn[j] - uIn[i]) * t;
                    vOut[count] = vIn[i] + (vIn[j] - vIn[i]) * t;
                    count++;
                }
            }
            // Fan from the first kept point; fewer than three points draw nothing.
            for (int i = 1; i + 1 < count; i++)
                raster.TriangleView(polyOut[0], polyOut[i], polyOut[i + 1],
                    uOut[0], vOut[0], uOut[i], vOut[i], uOut[i + 1], vOut[i + 1],
                    tex, color, shade, flags);
        }
    }

    /// <summary>
    /// One scenery placement rule, given to RpmScenery through the constructor; ForSaltcliff takes
    /// its set from RpmSceneSaltcliff.Rules.
    /// </summary>
    public struct RpmSceneRule
    {
        public byte Kind;
        public byte Segment;
        public float From;
        public float To;
        public float Spacing;
        public sbyte Side;
        public float Out;
        public float Scatter;

        /// <summary>
        /// Takes int segment and side and narrows them; in the default unchecked context, a segment
        /// above 255 keeps only its low 8 bits.
        /// </summary>
        public RpmSceneRule(byte kind, int segment, float from, float to,
                            float spacing, int side, float outward, float scatter)
        {
            Kind = kind;
            Segment = (byte)segment;
            From = from;
            To = to;
            Spacing = spacing;
            Side = (sbyte)side;
            Out = outward;
            Scatter = scatter;
        }
    }
}
