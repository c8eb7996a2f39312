/*
 * Generates combat effect sprite sheets in code rather than from art. Build asks Render for each
 * facing and frame, and Render fills a Canvas heat field with discs, streaks and blobs. Finish
 * converts that field into palette bytes through Pick and FireIndex, dithered by the 4x4 Bayer
 * matrix, and then crops it. Kinds up to ShotTurret in the enum are shots with 16 facings that
 * Loops reports as looping; the rest have one facing and FrameCount frames. Hash supplies fixed
 * pseudo-random numbers, so rebuilding a sheet gives the same pixels.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Combat effects: shots, hit sparks, explosions and smoke. Each frame is built as a
    /// heat field and dithered into palette colours.
    /// </summary>
    public static class SpaceRtsEffects
    {
        /// <summary>
        /// Kind codes are stored per pixel so Finish knows which ramp to use. 0 means no shape has
        /// claimed the pixel, and KindFire falls to Finish's default branch.
        /// </summary>
        private const byte KindEnergy = 1;
        private const byte KindFire = 2;
        private const byte KindTracer = 3;
        private const byte KindSmoke = 4;

        // The palette ramps that heat picks from, low heat first.
        private static readonly byte[] EnergyRamp =
        {
            243, 244, 245, 246, 247, 255, 248, 248,
        };
        private static readonly byte[] TracerRamp =
        {
            233, 234, 235, 236, 237, 238, 239, 248,
        };
        private static readonly byte[] SmokeRamp =
        {
            18, 20, 22, 24, 26, 28, 30, 32,
        };

        // A 4x4 Bayer matrix.
        private static readonly int[] Bayer =
        {
             0,  8,  2, 10,
            12,  4, 14,  6,
             3, 11,  1,  9,
            15,  7, 13,  5,
        };

        /// <summary>
        /// The heat field of one effect at one orientation and one animation frame.
        /// </summary>
        private sealed class Canvas
        {
            public readonly int Size;
            /// <summary>
            /// Centre is size / 2, so every coordinate passed to the drawing methods is an offset
            /// from the middle. Pixel centres sit at +0.5, so for size 20 the point (0,0) lands on
            /// the top-left corner of pixel (10,10).
            /// </summary>
            public readonly int Centre;
            public readonly float[] Heat;
            public readonly byte[] Kind;

            public Canvas(int size)
            {
                Size = size;
                Centre = size / 2;
                Heat = new float[size * size];
                Kind = new byte[size * size];
            }

            /// <summary>A disc, solid at <c>heat</c> out to its radius.</summary>
            public void Disc(float x, float y, float r, float heat, byte kind)
            {
                // The box is padded by one pixel on each side and then clamped to the canvas, so
                // shapes hanging off the edge are cut off rather than wrapped.
                int x0 = (int)Math.Floor(Centre + x - r - 1f);
                int x1 = (int)Math.Ceiling(Centre + x + r + 1f);
                int y0 = (int)Math.Floor(Centre + y - r - 1f);
                int y1 = (int)Math.Ceiling(Centre + y + r + 1f);

                for (int py = Math.Max(0, y0); py <= Math.Min(Size - 1, y1); py++)
                {
                    for (int px = Math.Max(0, x0); px <= Math.Min(Size - 1, x1); px++)
                    {
                        float dx = px + 0.5f - (Centre + x);
                        float dy = py + 0.5f - (Centre + y);
                        // A pixel is inside when its centre lies within r.
                        if (dx * dx + dy * dy > r * r)
                        {
                            continue;
                        }

                        int i = py * Size + px;
                        // Overlaps keep the hottest value rather than adding, and the kind follows
                        // whichever shape won. On equal heat the earlier kind stays, so draw order
                        // matters only on ties.
                        if (heat > Heat[i])
                        {
                            Heat[i] = heat;
                            Kind[i] = kind;
                        }
                    }
                }
            }

            /// <summary>
            /// A run of discs along <paramref name="length"/>, aimed by (dx,dy), the head
            /// at (hx,hy) and going back, blending from <c>h0</c> at the head to
            /// <c>h1</c> at the tail.
            /// </summary>
            public void Streak(float hx, float hy, float dx, float dy, float length,
                float r, float h0, float h1, byte kind)
            {
                // Discs are laid every quarter pixel. 0.25 is exact in binary, so d reaches length
                // exactly when length is a multiple of it; length 5 gives 21 discs.
                const float step = 0.25f;
                for (float d = 0f; d <= length; d += step)
                {
                    // The 0.001 floor stops a zero length from dividing by zero; in that case one
                    // disc is drawn at the head with heat h0.
                    float t = d / Math.Max(0.001f, length);
                    Disc(hx - dx * d, hy - dy * d, r, h0 + (h1 - h0) * t, kind);
                }
            }

            /// <summary>
            /// A soft blob: full heat at the centre, cooling to the edge of a circle of
            /// radius <c>r</c>, scaled by <c>scale</c>, the shape a smoke puff takes.
            /// </summary>
            public void Blob(float x, float y, float r, float scale, byte kind)
            {
                // Unlike Disc, there is no one-pixel padding; the d >= r test below excludes the
                // edge anyway.
                int x0 = (int)Math.Floor(Centre + x - r);
                int x1 = (int)Math.Ceiling(Centre + x + r);
                int y0 = (int)Math.Floor(Centre + y - r);
                int y1 = (int)Math.Ceiling(Centre + y + r);

                for (int py = Math.Max(0, y0); py <= Math.Min(Size - 1, y1); py++)
                {
                    for (int px = Math.Max(0, x0); px <= Math.Min(Size - 1, x1); px++)
                    {
                        float dx = px + 0.5f - (Centre + x);
                        float dy = py + 0.5f - (Centre + y);
                        float d = (float)Math.Sqrt(dx * dx + dy * dy);
                        if (d >= r)
                        {
                            continue;
                        }

                        // Heat falls linearly from scale at the centre to 0 at r. For r 2.4 and
                        // scale 1.15, a pixel centre 1.2 away gets 0.575. Values above 1 near the
                        // centre are clamped to 1 when coloured.
                        float heat = (1f - d / r) * scale;
                        int i = py * Size + px;
                        if (heat > Heat[i])
                        {
                            Heat[i] = heat;
                            Kind[i] = kind;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depends on the enum order: every kind declared at or before ShotTurret counts as
        /// looping, the same test Build uses to give 16 facings.
        /// </summary>
        public static bool Loops(SpaceRtsEffectKind kind)
        {
            return (int)kind <= (int)SpaceRtsEffectKind.ShotTurret;
        }

        /// <summary>
        /// Shots fall to the default of 2; their Render branches only tell frame 0 apart from the
        /// rest.
        /// </summary>
        public static int FrameCount(SpaceRtsEffectKind kind)
        {
            switch (kind)
            {
                case SpaceRtsEffectKind.HitSpark: return 4;
                case SpaceRtsEffectKind.ExplosionSmall: return 6;
                case SpaceRtsEffectKind.ExplosionLarge: return 8;
                case SpaceRtsEffectKind.Smoke: return 6;
                default: return 2;
            }
        }

        /// <summary>
        /// How many ticks a frame is held before the next.
        /// </summary>
        public static int TicksPerFrame(SpaceRtsEffectKind kind)
        {
            // Playing length is FrameCount times this. ExplosionLarge lasts 8 × 3 = 24 ticks,
            // Smoke 6 × 4 = 24, and a hit spark 4 × 2 = 8.
            switch (kind)
            {
                case SpaceRtsEffectKind.ExplosionLarge: return 3;
                case SpaceRtsEffectKind.Smoke: return 4;
                default: return 2;
            }
        }

        public static SpaceRtsSpriteSheet Build(SpaceRtsEffectKind kind)
        {
            int facings = (int)kind <= (int)SpaceRtsEffectKind.ShotTurret
                ? 16 : 1;
            int frames = FrameCount(kind);
            var sheet = new SpaceRtsSpriteSheet(facings, frames, false);
            for (int f = 0; f < facings; f++)
            {
                for (int g = 0; g < frames; g++)
                {
                    // Sprites are stored facing-major: with 2 frames, facing 3 frame 1 sits at
                    // index 3 × 2 + 1 = 7.
                    sheet.Sprites[f * frames + g] = Render(kind, f, g);
                }
            }
            return sheet;
        }

        /// <summary>
        /// Turn one pixel's heat into a tile colour. Heat between two ramp entries picks
        /// one or the other by the Bayer pattern, so the step between them dithers.
        /// </summary>
        private static byte Pick(byte[] table, float heat, int x, int y)
        {
            // Heat is clamped to 0..1 and scaled across the ramp. For the 8-entry ramps, heat 0.5
            // gives pos 3.5: entry 3 plus a fraction of 0.5.
            float pos = Math.Max(0f, Math.Min(1f, heat)) * (table.Length - 1);
            int i = (int)pos;
            int threshold = Bayer[((y & 3) << 2) | (x & 3)];
            // The fraction is rounded to quarters (0 to 4), scaled to 0..16 and compared with the
            // threshold of 0..15. A fraction of 0.5 gives 8, so the eight cells with thresholds 0
            // to 7 step up and half the pixels take entry 4. A fraction of 0 never steps up, and
            // 0.875 or more always does.
            if ((int)((pos - i) * 4f + 0.5f) * 4 > threshold)
            {
                // The cap stops heat 1.0, whose pos is exactly the last index, from stepping past
                // the end.
                i = Math.Min(i + 1, table.Length - 1);
            }
            return table[i];
        }

        /// <summary>
        /// Fire colours from the fire ramp. With <c>cycleCore</c>, the hottest pixels
        /// take two of the palette's cycling entries instead, alternated in a checker.
        /// </summary>
        private static byte FireIndex(float heat, int x, int y, bool cycleCore)
        {
            // Since 3 and 5 are odd, (x * 3 + y * 5) & 1 equals (x + y) & 1. The hottest pixels
            // therefore alternate between CycleStart[0] + 3 and + 4 in a checkerboard.
            if (cycleCore && heat > 0.82f)
            {
                return (byte)(SpaceRtsPalette.CycleStart[0] + 3 + ((x * 3 + y * 5) & 1));
            }

            byte first = SpaceRtsPalette.RampStart[13];
            // Only bytes RampStart[13] + 3 through + 15 are used: heat 0 maps to offset 3, heat
            // 0.5 to 9 and heat 1 to 15. The same quarter-rounded Bayer test as Pick decides
            // whether to step up, capped at 15.
            float pos = 3f + Math.Max(0f, Math.Min(1f, heat)) * 12f;
            int i = (int)pos;
            int threshold = Bayer[((y & 3) << 2) | (x & 3)];
            if ((int)((pos - i) * 4f + 0.5f) * 4 > threshold)
            {
                i = Math.Min(i + 1, 15);
            }
            return (byte)(first + i);
        }

        /// <summary>
        /// Turn a filled heat field into a sprite: fire below <c>fireCut</c> shows as
        /// smoke, heat below <c>stippleBelow</c> keeps every other pixel, and the result
        /// is cropped around the centre.
        /// </summary>
        private static SpaceRtsSprite Finish(Canvas c, float fireCut, float stippleBelow,
            int stipplePhase, bool cycleCore)
        {
            byte[] pixels = new byte[c.Size * c.Size];

            for (int y = 0; y < c.Size; y++)
            {
                for (int x = 0; x < c.Size; x++)
                {
                    int i = y * c.Size + x;
                    float heat = c.Heat[i];
                    // Heat at or below 0.02 leaves the pixel at 0, so the faint edges of blobs
                    // vanish.
                    if (heat <= 0.02f)
                    {
                        continue;
                    }

                    // A cool fringe keeps every other pixel, shifted each frame.
                    if (heat < stippleBelow && ((x + y + stipplePhase) & 1) == 0)
                    {
                        continue;
                    }

                    switch (c.Kind[i])
                    {
                        case KindEnergy:
                            pixels[i] = Pick(EnergyRamp, heat, x, y);
                            break;

                        case KindTracer:
                            pixels[i] = Pick(TracerRamp, heat, x, y);
                            break;

                        case KindSmoke:
                            pixels[i] = Pick(SmokeRamp, heat, x, y);
                            break;

                        default:
                            // Fire splits at fireCut. Below it the pixel takes the smoke ramp,
                            // scaled to at most 70% of the way up; above it the remaining range is
                            // stretched to 0..1 for FireIndex. With a cut of 0.63, heat 0.5
                            // becomes smoke at about 0.56 and heat 0.8 becomes fire at about 0.46.
                            // A cut of 0, as the shots pass, sends every drawn pixel to fire
                            // unchanged.
                            if (heat < fireCut)
                            {
                                pixels[i] = Pick(SmokeRamp, heat / fireCut * 0.7f, x, y);
                            }
                            else
                            {
                                pixels[i] = FireIndex((heat - fireCut) / (1f - fireCut), x, y, cycleCore);
                            }
                            break;
                    }
                }
            }

            return SpaceRtsSprite.Crop(pixels, c.Size, c.Size, c.Centre, c.Centre);
        }

        /// <summary>
        /// Mixes two ints into a float. The same pair always gives the same value, which keeps
        /// explosions and smoke identical between frames and between rebuilds.
        /// </summary>
        private static float Hash(int a, int b)
        {
            unchecked
            {
                // unchecked lets the multiplications wrap instead of throwing in a checked build.
                uint h = (uint)(a * 374761393 + b * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                h = h ^ (h >> 16);
                // The low 16 bits divided by 0xFFFF give a value from 0 to 1 inclusive.
                return (h & 0xFFFF) / (float)0xFFFF;
            }
        }

        private static SpaceRtsSprite Render(SpaceRtsEffectKind kind, int facing, int frame)
        {
            // Facing 0 gives direction (0, -1), toward row 0 of the canvas. Each facing turns 22.5
            // degrees clockwise as drawn, so facing 4 gives (1, 0).
            double angle = facing * Math.PI * 2.0 / 16.0;
            float dx = (float)Math.Sin(angle);
            float dy = -(float)Math.Cos(angle);

            switch (kind)
            {
                case SpaceRtsEffectKind.ShotLight:
                    var light = new Canvas(20);
                    float length = frame == 0 ? 5f : 6f;
                    // The head sits 3 pixels ahead of centre, and the streak trails back through
                    // the centre, full heat at the head and 0.35 at the tail. Frame 1 draws a
                    // longer streak and a wider glow, giving a two-frame flicker.
                    light.Streak(dx * 3f, dy * 3f, dx, dy, length, 0.6f, 1.0f, 0.35f, KindEnergy);
                    light.Disc(dx * 3f, dy * 3f, frame == 0 ? 1.0f : 1.25f, 0.7f, KindEnergy);
                    light.Disc(dx * 3f, dy * 3f, 0.6f, 1.0f, KindEnergy);
                    return Finish(light, 0f, 0f, 0, false);

                case SpaceRtsEffectKind.ShotHeavy:
                    var heavy = new Canvas(24);
                    heavy.Streak(dx * 3f, dy * 3f, dx, dy, 6f, 0.6f, 0.75f, 0.2f, KindFire);
                    // A fire blob over the head: its 1.15 scale saturates the middle, and frame 1
                    // widens it from 2.4 to 2.8.
                    heavy.Blob(dx * 3f, dy * 3f, frame == 0 ? 2.4f : 2.8f, 1.15f, KindFire);
                    return Finish(heavy, 0f, 0f, 0, false);

                case SpaceRtsEffectKind.ShotSiege:
                    var siege = new Canvas(32);
                    // A long, wide fire trail under a shorter, hotter energy core, both with their
                    // heads 5 pixels out.
                    siege.Streak(dx * 5f, dy * 5f, dx, dy, 12f, 1.0f, 0.8f, 0.15f, KindFire);
                    siege.Streak(dx * 5f, dy * 5f, dx, dy, 7f, 0.45f, 1.0f, 0.7f, KindEnergy);
                    siege.Disc(dx * 5f, dy * 5f, frame == 0 ? 1.3f : 1.6f, 1.0f, KindEnergy);
                    return Finish(siege, 0f, 0f, 0, false);

                case SpaceRtsEffectKind.ShotTurret:
                {
                    var turret = new Canvas(20);
                    // (nx, ny) is the direction turned a quarter turn and scaled to 1.5, so the
                    // two tracers run side by side, 3 pixels apart.
                    float nx = -dy * 1.5f;
                    float ny = dx * 1.5f;
                    float near = frame == 0 ? 4f : 5f;
                    turret.Streak(dx * 2.5f + nx, dy * 2.5f + ny, dx, dy, near, 0.5f, 1.0f, 0.3f, KindTracer);
                    // The second tracer is also set back one pixel along the direction, so the
                    // pair is staggered.
                    turret.Streak(dx * 2.5f - nx - dx, dy * 2.5f - ny - dy, dx, dy, near, 0.5f, 1.0f, 0.3f, KindTracer);
                    return Finish(turret, 0f, 0f, 0, false);
                }

                case SpaceRtsEffectKind.HitSpark:
                    return Spark(frame);

                case SpaceRtsEffectKind.ExplosionSmall:
                    return Explosion(frame, 6, 9f, 5, 11, 2f);
                case SpaceRtsEffectKind.ExplosionLarge:
                    return Explosion(frame, 8, 17f, 8, 23, 3.5f);

                default:
                    return Smoke(frame);
            }
        }

        /// <summary>
        /// The flash at the struck point: a bright core, then eight short rays spreading
        /// and cooling, half of them in the last frame.
        /// </summary>
        private static SpaceRtsSprite Spark(int frame)
        {
            var c = new Canvas(16);
            // The spark is drawn 2 pixels above the canvas centre.
            float oy = -2f;

            if (frame == 0)
            {
                c.Disc(0f, oy, 1.6f, 1.0f, KindTracer);
                c.Disc(0f, oy, 0.7f, 1.2f, KindTracer);
            }
            else
            {
                // Rays move outward each frame, with reach 2.6, 4.0 and 5.4 for frames 1 to 3,
                // while heat falls through 0.95, 0.6 and 0.3.
                float reach = 1.2f + frame * 1.4f;
                float heat = frame == 1 ? 0.95f : frame == 2 ? 0.6f : 0.3f;
                for (int i = 0; i < 8; i++)
                {
                    if (frame == 3 && (i & 1) == 1)
                    {
                        continue;
                    }
                    // The 0.3 radian offset keeps the rays off the exact axes, and the vertical
                    // component is squashed to 0.8.
                    double a = i * Math.PI / 4.0 + 0.3;
                    float lx = (float)Math.Sin(a);
                    float ly = -(float)Math.Cos(a) * 0.8f;
                    c.Streak(lx * reach, oy + ly * reach, lx, ly, frame == 1 ? 1.5f : 0.6f,
                        0.5f, heat, heat * 0.6f, KindTracer);
                }
                if (frame == 1)
                {
                    c.Disc(0f, oy, 1f, 0.8f, KindTracer);
                }
            }

            return Finish(c, 0f, 0f, 0, false);
        }

        /// <summary>
        /// A burst: hot blobs out from the centre, a hot core in the first frame, small
        /// sparks through the first half, cooling into smoke as it rises.
        /// </summary>
        private static SpaceRtsSprite Explosion(int frame, int frames, float radius, int blobs, int seed, float lift)
        {
            // The canvas holds the burst and the smoke that rises out of it.
            int size = (int)(radius * 4.2f) + 8;
            // For the small explosion (radius 9) the size is (int)37.8 + 8 = 45, and for the large
            // one (radius 17) it is (int)71.4 + 8 = 79.
            var c = new Canvas(size);
            // t runs from 0 to 1 over the burst: 0, 0.2, …, 1 for the six small frames. frames
            // must be at least 2.
            float t = (float)frame / (frames - 1);
            // The spread grows fast and then slows, from 0.35 at t = 0 to 1.1 at t = 1.
            float scale = 0.35f + 0.75f * (float)Math.Sqrt(t);
            // Decay holds at 1.25 for the first quarter, then falls linearly to 0.05 at t = 1.
            float decay = t < 0.25f ? 1.25f : 1.25f - (t - 0.25f) * 1.6f;
            // Rise grows by lift each frame; each blob rises between half and one and a half times
            // this, set by its own hash.
            float rise = frame * lift;
            // The burst is centred 0.45 × radius above the canvas middle.
            float cy = -radius * 0.45f;

            for (int i = 0; i < blobs; i++)
            {
                // Each property hashes with a different seed offset over the blob index, and none
                // of the seeds depends on frame. A blob therefore keeps its angle and size ratios
                // through the whole animation.
                double a = Hash(seed, i) * Math.PI * 2.0;
                float reach = (0.15f + Hash(seed + 1, i) * 0.55f) * radius * scale;
                float r = (0.45f + Hash(seed + 2, i) * 0.35f) * radius * scale;
                float x = (float)Math.Sin(a) * reach;
                float y = cy - (float)Math.Cos(a) * reach * 0.7f - rise * (0.5f + Hash(seed + 3, i));
                // The 0.05 floor keeps each blob's centre above Finish's 0.02 cut.
                float heat = Math.Max(0.05f, decay * (0.75f + 0.25f * Hash(seed + 4, i)));
                c.Blob(x, y, r, heat, KindFire);
            }

            if (frame == 0)
            {
                // Only frame 0 has the 1.3-heat core, which Finish clamps to the top fire entry.
                c.Disc(0f, cy, radius * 0.3f, 1.3f, KindFire);
            }
            // Sparks fly for frames 1 to frames / 2: frames 1–3 for the small burst and 1–4 for
            // the large one. Their reach grows by 0.25 × radius per frame.
            if (frame >= 1 && frame <= frames / 2)
            {
                for (int i = 0; i < 4; i++)
                {
                    double a = Hash(seed + 7, i) * Math.PI * 2.0;
                    float reach = radius * (0.55f + 0.25f * frame);
                    c.Disc((float)Math.Sin(a) * reach, cy - (float)Math.Cos(a) * reach * 0.7f,
                        0.6f, 0.9f, KindFire);
                }
            }

            // The fire cut rises from 0.18 to 0.63, so more of each blob turns to smoke as the
            // burst ages.
            float cut = 0.18f + t * 0.45f;
            // Past t = 0.55, the stipple threshold climbs from 0.2 to 0.83, thinning the remains,
            // and the frame number shifts the stipple each frame. cycleCore is on exactly while
            // the sparks fly.
            float below = t > 0.55f ? 0.2f + (t - 0.55f) * 1.4f : 0f;
            return Finish(c, cut, below, frame, frame >= 1 && frame <= frames / 2);
        }

        /// <summary>Drifting grey, rising and thinning as it goes.</summary>
        private static SpaceRtsSprite Smoke(int frame)
        {
            var c = new Canvas(28);
            // Dividing by 5 spans t from 0 to 1 over Smoke's six frames.
            float t = frame / 5f;
            for (int i = 0; i < 3; i++)
            {
                // Each puff grows and rises with t, and the outer ones spread sideways; a fixed
                // hash per puff nudges it off-centre.
                float r = 2.6f + t * 4.5f + i * 0.6f;
                float x = (i - 1) * 2.2f * (0.6f + t) + Hash(31, i) * 1.5f;
                float y = -3f - t * 9f - i * 2.2f;
                // Heat fades from 0.95 at the first frame to 0.6 at the last.
                c.Blob(x, y, r, 0.95f - t * 0.35f, KindSmoke);
            }
            // The stipple threshold is 0.15 through frame 2, then rises from 0.59 at frame 3 to
            // 0.75 at frame 5, with the checker phase moving each frame.
            return Finish(c, 0f, t > 0.5f ? 0.35f + t * 0.4f : 0.15f, frame, false);
        }
    }
}
