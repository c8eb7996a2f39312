/*
 * Turns a segment table into a sampled closed loop and answers position queries along it. The
 * constructor checks the table, has FitClosure stretch the two FitLength straights so the loop
 * ends where it starts, and computes each segment's entry point in closed form. It then fills the
 * per-sample arrays, and blends width, bank and limits from the previous segment. FitClosure has
 * to run before SegmentStart and Length are built, because it changes segment lengths in the
 * cloned table. The queries wrap a distance into the loop, then interpolate between sample i and i
 * + 1; the extra final sample keeps i + 1 in range.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// A closed loop course built from a segment table and sampled about once per
    /// metre. Per-sample arrays have SampleCount + 1 entries; the right vector is
    /// (ForwardZ, -ForwardX), so world-right is +X at heading 0.
    /// </summary>
    public sealed class RpmTrack
    {
        /// <summary>
        /// Example: at 10 m into a 180 m segment, r = 10 / 40 = 0.25, so a bank going from 0 to 5
        /// degrees reads 1.25 degrees there.
        /// </summary>
        public const float RampLength = 40f;  // metres over which width, bank and limits blend into a segment
        public const float SampleSpacing = 1f;

        public readonly string Id;
        public readonly RpmSegmentDef[] Segments;
        public readonly float[] SegmentStart;   // metres, length Segments.Length + 1
        public readonly float Length;           // total metres
        public readonly int SampleCount;
        public readonly float Step;             // metres per control point
        public readonly float InvStep;

        // Endpoint miss (m) and heading miss (deg) of the geometry after the
        // FitLength straights were solved. Constant for a given table.
        public readonly double ClosureGap;
        public readonly double ClosureHeadingErrorDeg;
        public readonly float FitDeltaA; // metres added to the first FitLength straight
        public readonly float FitDeltaB; // metres added to the second FitLength straight

        public readonly float[] X;
        public readonly float[] Y;
        public readonly float[] Z;
        public readonly float[] Heading;        // radians
        public readonly float[] ForwardX;
        public readonly float[] ForwardZ;
        public readonly float[] Grade;
        public readonly float[] Bank;           // pre-converted to radians
        public readonly float[] Curvature;
        public readonly float[] HalfWidth;
        public readonly float[] Shoulder;
        public readonly float[] LimitLeft;
        public readonly float[] LimitRight;
        public readonly ushort[] Flags;
        /// <summary>
        /// SegmentAt uses this as a starting guess, then corrects it against SegmentStart.
        /// </summary>
        public readonly short[] SegmentOfSample;

        public RpmTrack(string id, RpmSegmentDef[] defs)
        {
            if (defs == null || defs.Length < 3)
                throw new ArgumentException("RpmTrack " + id + ": need at least 3 segments");
            Id = id;
            Segments = (RpmSegmentDef[])defs.Clone();

            double turnSum = 0.0;
            for (int i = 0; i < Segments.Length; i++)
            {
                turnSum += Segments[i].Turn;
                // A positive length keeps the turn rate k = Turn / Length finite.
                if (Segments[i].Length <= 0f || Segments[i].Width <= 2f)
                    throw new ArgumentException("RpmTrack " + id + ": bad length/width in segment " + i);
            }
            // The tolerance is 1e-3 degrees in either direction. The saltcliff turns give 90 - 35
            // + 45 + 50 + 90 + 90 - 30 + 30 + 30 = 360.
            if (Math.Abs(Math.Abs(turnSum) - 360.0) > 1e-3)
                throw new ArgumentException("RpmTrack " + id + ": turns sum to " + turnSum + " deg, need +-360");

            // Solve the FitLength straights before anything reads Length, so the
            // stored table is the fitted track. Two unknowns, two endpoint equations.
            FitClosure(Segments, out FitDeltaA, out FitDeltaB);

            SegmentStart = new float[Segments.Length + 1];
            double total = 0.0;
            for (int i = 0; i < Segments.Length; i++)
            {
                SegmentStart[i] = (float)total;
                total += Segments[i].Length;
            }
            Length = (float)total;
            SegmentStart[Segments.Length] = Length;

            // Step is total / SampleCount, not exactly SampleSpacing, so the last sample falls
            // exactly on Length. Example: total 3200.4 m gives 3200 samples with Step of about
            // 1.000125 m.
            SampleCount = Math.Max(16, (int)Math.Round(total / SampleSpacing));
            Step = (float)(total / SampleCount);
            InvStep = (float)(SampleCount / total);

            int n = SampleCount + 1;
            X = new float[n]; Y = new float[n]; Z = new float[n];
            Heading = new float[n];
            ForwardX = new float[n]; ForwardZ = new float[n];
            Grade = new float[n]; Bank = new float[n]; Curvature = new float[n];
            HalfWidth = new float[n]; Shoulder = new float[n];
            LimitLeft = new float[n]; LimitRight = new float[n];
            Flags = new ushort[n]; SegmentOfSample = new short[n];

            // Entry state of every segment in closed form; entry i + 1 is the end of
            // segment i, and the last entry is the end of the loop.
            int segCount = Segments.Length;
            // Each segment's entry comes from the exact end of the one before it, not from summing
            // sample steps, so rounding does not build up along the loop.
            double[] egX = new double[segCount + 1], egZ = new double[segCount + 1], egH = new double[segCount + 1];
            for (int i = 0; i < segCount; i++)
                EndOf(Segments[i], egX[i], egZ[i], egH[i], out egX[i + 1], out egZ[i + 1], out egH[i + 1]);

            double gapX = egX[segCount], gapZ = egZ[segCount];
            ClosureGap = Math.Sqrt(gapX * gapX + gapZ * gapZ);
            // This is how far the final heading is from a full turn of 2 pi in the direction of
            // the loop, shown in degrees.
            ClosureHeadingErrorDeg = (egH[segCount] - Math.Sign(turnSum) * 2.0 * Math.PI) * 180.0 / Math.PI;

            int seg = 0;
            for (int i = 0; i <= SampleCount; i++)
            {
                // The last sample is pinned to total so that rounding cannot push it past the
                // loop. The segment search never moves past the last segment, so s == total stays
                // inside it.
                double sm = (i == SampleCount) ? total : i * (total / SampleCount);
                while (seg < segCount - 1 && sm >= SegmentStart[seg + 1]) seg++;
                RpmSegmentDef d = Segments[seg];
                // The modulo wraps this, so segment 0 blends from the last segment's height,
                // width, bank and limits.
                RpmSegmentDef prev = Segments[(seg + segCount - 1) % segCount];

                double p = sm - SegmentStart[seg];
                // This is the turn rate in radians per metre. Example: 90 degrees over 180 m gives
                // about 0.00873 rad/m, a radius of about 114.6 m.
                double k = d.Turn * Math.PI / 180.0 / d.Length;
                double expStart = egH[seg];
                double expected = expStart + k * p;
                double xm, zm;
                ArcPoint(egX[seg], egZ[seg], expStart, k, p, out xm, out zm);

                double t = Clamp01(p / d.Length);
                double hStart = prev.EndHeight;
                // Height follows a smoothstep from the previous segment's end height. Grade is its
                // exact slope, delta * 6t(1 - t) / L, which is zero at both ends, so grade does
                // not jump between segments. Example: climbing from 2 m to 10 m over 180 m,
                // halfway gives 8 * 1.5 / 180, about 0.067.
                double height = hStart + (d.EndHeight - hStart) * t * t * (3.0 - 2.0 * t);
                double gradeMs = (d.EndHeight - hStart) * 6.0 * t * (1.0 - t) / d.Length;
                // The blend covers only the first min(40 m, length), so a short segment finishes
                // its blend by its own end.
                double r = Clamp01(p / Math.Min(RampLength, d.Length));

                X[i] = (float)xm; Y[i] = (float)height; Z[i] = (float)zm;
                Heading[i] = (float)expected;
                ForwardX[i] = (float)Math.Sin(expected);
                ForwardZ[i] = (float)Math.Cos(expected);
                Grade[i] = (float)gradeMs;
                Curvature[i] = (float)k;
                Bank[i] = (float)(Lerp(prev.Bank, d.Bank, r) * Math.PI / 180.0);
                float hw = (float)Lerp(prev.Width * 0.5, d.Width * 0.5, r);
                float sh = (float)Lerp(prev.Shoulder, d.Shoulder, r);
                HalfWidth[i] = hw;
                Shoulder[i] = sh;
                LimitLeft[i] = (float)Lerp(LimitOf(prev, true), LimitOf(d, true), r);
                LimitRight[i] = (float)Lerp(LimitOf(prev, false), LimitOf(d, false), r);
                Flags[i] = (ushort)d.Flags;
                SegmentOfSample[i] = (short)seg;
            }
            // Only sample 0 holds StartLine in the array. Sample removes it from every result and
            // adds it back only in the first half step after s = 0.
            Flags[0] |= (ushort)RpmTrackFlags.StartLine;
        }

        /// <summary>Wraps s into [0, Length).</summary>
        public float Wrap(float s)
        {
            // One add or subtract covers the usual case, and % handles values more than a lap
            // away. The last check catches results that round to exactly Length, such as a tiny
            // negative plus Length.
            if (s >= Length) { s -= Length; if (s >= Length) s %= Length; }
            else if (s < 0f) { s += Length; if (s < 0f) s = (s % Length) + Length; }
            return s >= Length ? 0f : s;
        }

        /// <summary>
        /// Gives the shortest signed distance from a to b around the loop. Example: on a 3000 m
        /// loop, a = 2990 and b = 10 gives -2980, which is below -1500, so the result is 20.
        /// </summary>
        public float Delta(float a, float b)
        {
            float d = b - a;
            float half = Length * 0.5f;
            if (d > half) d -= Length;
            else if (d < -half) d += Length;
            return d;
        }

        /// <summary>
        /// Index of the sample at or before s, with t the fraction of the way to
        /// the next sample.
        /// </summary>
        public int SampleIndex(float s, out float t)
        {
            float u = Wrap(s) * InvStep;
            int i = (int)u;
            // Wrap(s) * InvStep can round up to SampleCount, so i is pulled back into range, and t
            // can then reach 1.
            if (i >= SampleCount) i = SampleCount - 1;
            t = u - i;
            return i;
        }

        public int SegmentAt(float s)
        {
            s = Wrap(s);
            // A point between two samples can belong to a different segment than its sample, so
            // the two loops below walk from the guess to the right segment.
            int hint = SampleIndex(s, out _);
            int seg = SegmentOfSample[hint];
            while (seg < Segments.Length - 1 && s >= SegmentStart[seg + 1]) seg++;
            while (seg > 0 && s < SegmentStart[seg]) seg--;
            return seg;
        }

        public float CurvatureAt(float s)
        {
            float t;
            int i = SampleIndex(s, out t);
            return Curvature[i] + (Curvature[i + 1] - Curvature[i]) * t;
        }

        public void Sample(float s, out RpmTrackSample o)
        {
            s = Wrap(s);
            float t;
            int i = SampleIndex(s, out t);
            int j = i + 1;
            o.S = s;
            o.X = X[i] + (X[j] - X[i]) * t;
            o.Y = Y[i] + (Y[j] - Y[i]) * t;
            o.Z = Z[i] + (Z[j] - Z[i]) * t;
            o.Heading = Heading[i] + (Heading[j] - Heading[i]) * t;
            float dx = ForwardX[i] + (ForwardX[j] - ForwardX[i]) * t;
            float dz = ForwardZ[i] + (ForwardZ[j] - ForwardZ[i]) * t;
            // Blending two unit vectors shortens the result, so it is rescaled to length 1 before
            // the right vector is taken from it.
            float inv = 1f / (float)Math.Sqrt(dx * dx + dz * dz);
            o.ForwardX = dx * inv; o.ForwardZ = dz * inv;
            o.RightX = o.ForwardZ; o.RightZ = -o.ForwardX;
            o.Grade = Grade[i] + (Grade[j] - Grade[i]) * t;
            o.Bank = Bank[i] + (Bank[j] - Bank[i]) * t;
            o.Curvature = Curvature[i] + (Curvature[j] - Curvature[i]) * t;
            o.HalfWidth = HalfWidth[i] + (HalfWidth[j] - HalfWidth[i]) * t;
            o.Shoulder = Shoulder[i] + (Shoulder[j] - Shoulder[i]) * t;
            o.LimitLeft = LimitLeft[i] + (LimitLeft[j] - LimitLeft[i]) * t;
            o.LimitRight = LimitRight[i] + (LimitRight[j] - LimitRight[i]) * t;
            o.Segment = SegmentAt(s);
            o.Flags = (RpmTrackFlags)(Flags[i] & ~(ushort)RpmTrackFlags.StartLine);
            if (i == 0 && t < 0.5f) o.Flags |= RpmTrackFlags.StartLine;
        }

        /// <summary>World XYZ at distance s and lateral offset d, with the bank applied.</summary>
        public void WorldPoint(float s, float d, out float x, out float y, out float z)
        {
            RpmTrackSample o;
            Sample(s, out o);
            x = o.X + o.RightX * d;
            z = o.Z + o.RightZ * d;
            // A positive d is to the right, so with a positive bank, points right of centre sit
            // lower.
            y = o.Y - d * (float)Math.Sin(o.Bank);
        }

        private static float LimitOf(RpmSegmentDef d, bool left)
        {
            RpmTrackFlags f = left ? RpmTrackFlags.BarrierLeft : RpmTrackFlags.BarrierRight;
            float road = d.Width * 0.5f + d.Shoulder;
            // With the barrier flag, the limit ends at the road edge (half width plus shoulder);
            // without it, the runoff is added. Example: width 14, shoulder 3, runoff 12 gives 10
            // or 22.
            return (d.Flags & f) != 0 ? road : road + d.Runoff;
        }

        // Entry -> exit state of one constant-kappa segment, closed form.
        private static void EndOf(RpmSegmentDef d, double x0, double z0, double h0,
            out double x1, out double z1, out double h1)
        {
            double k = d.Turn * Math.PI / 180.0 / d.Length;
            ArcPoint(x0, z0, h0, k, d.Length, out x1, out z1);
            h1 = h0 + k * d.Length;
        }

        // Heading 0 points along world +z; x follows sin(heading), z follows cos(heading).
        private static void ArcPoint(double x0, double z0, double h0, double k, double l,
            out double x, out double z)
        {
            // A straight is handled on its own here, to avoid dividing by a turn rate near zero.
            if (Math.Abs(k) < 1e-12)
            {
                x = x0 + Math.Sin(h0) * l;
                z = z0 + Math.Cos(h0) * l;
                return;
            }
            double h1 = h0 + k * l;
            // These are the integrals of sin and cos of (h0 + k p) over the arc.
            x = x0 + (Math.Cos(h0) - Math.Cos(h1)) / k;
            z = z0 + (Math.Sin(h1) - Math.Sin(h0)) / k;
        }

        // Lengthens or shortens the two FitLength straights so that the loop ends
        // at its start point. Leaves the table alone unless there are exactly two.
        private static void FitClosure(RpmSegmentDef[] segs, out float deltaA, out float deltaB)
        {
            deltaA = 0f;
            deltaB = 0f;
            int a = -1, b = -1;
            for (int i = 0; i < segs.Length; i++)
            {
                if (!segs[i].FitLength) continue;
                if (segs[i].Turn != 0f)
                    throw new ArgumentException("RpmTrack: FitLength segment " + i + " must be a straight");
                if (a < 0) a = i;
                else if (b < 0) b = i;
                else throw new ArgumentException("RpmTrack: more than two FitLength segments");
            }
            // With fewer than two FitLength segments nothing changes; a third one has already
            // thrown.
            if (a < 0 || b < 0) return;

            // The walk uses the unfitted lengths and records the heading at each straight.
            // Straights do not turn, so lengthening one by delta only shifts everything after it
            // by delta * (sin h, cos h). That makes the end gap linear in da and db.
            double x = 0.0, z = 0.0, localH = 0.0, ha = 0.0, hb = 0.0;
            for (int i = 0; i < segs.Length; i++)
            {
                if (i == a) ha = localH;
                if (i == b) hb = localH;
                EndOf(segs[i], x, z, localH, out x, out z, out localH);
            }
            double sa = Math.Sin(ha), ca = Math.Cos(ha);
            double sb = Math.Sin(hb), cb = Math.Cos(hb);
            double det = sa * cb - sb * ca; // sin(ha - hb)
            // Below 0.05, which is about 2.9 degrees between the two straights, the two shifts
            // barely differ in direction, and the solved lengths would blow up.
            if (Math.Abs(det) < 0.05)
                throw new ArgumentException("RpmTrack: FitLength straights are (nearly) parallel");

            double ea = -x, eb = -z;
            // Cramer's rule for da * (sa, ca) + db * (sb, cb) = (-x, -z), which brings the loop's
            // end back to the origin.
            double da = (ea * cb - sb * eb) / det;
            double db = (sa * eb - ea * ca) / det;
            segs[a].Length += (float)da;
            segs[b].Length += (float)db;
            // The check runs after the lengths were already written into segs, but the constructor
            // throws, so the changed table is never used.
            if (segs[a].Length < 20f || segs[b].Length < 20f)
                throw new ArgumentException("RpmTrack: closure fit gives a straight shorter than 20 m ("
                    + segs[a].Length + ", " + segs[b].Length + ")");
            deltaA = (float)da;
            deltaB = (float)db;
        }

        private static double Clamp01(double v) { return v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v); }
        private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }
    }
}
