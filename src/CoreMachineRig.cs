using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Placing a posed character model: every part has a pivot and a parent, and a
    /// pose gives each part a pitch/yaw/roll and an offset. These helpers walk the
    /// part chain, find where the mesh meets the floor, and tip the whole rig until
    /// it rests on its contact points.
    /// </summary>
    public static class CoreMachineRig
    {
        /// <summary>How close to the floor a vertex must be to count as touching it.</summary>
        public const float ContactEps = 0.012f;

        /// <summary>Every part's drawn transform: the composition of each posture
        /// down its parent chain. The returned array is shared and overwritten by
        /// the next call.</summary>
        public static Shooter98Xform[] Parts(Shooter98Model model, Shooter98Pose pose)
        {
            // A parent's transform must be written before its children read it, so every part's
            // parent needs a lower index. A part whose parent is below 0 is a root.
            for (int i = 0; i < model.PartCount; i++)
            {
                Dunk98Vec3 p = model.Pivot(i);
                // The translation is the pivot plus the pose offset, so a zero offset leaves the
                // part at its pivot.
                Shooter98Xform local = Shooter98Xform.FromEulerDegrees(pose.Pitch[i], pose.Yaw[i], pose.Roll[i],
                    p.X + pose.OffsetX[i], p.Y + pose.OffsetY[i], p.Z + pose.OffsetZ[i]);
                int par = model.Parent(i);
                scratch[i] = par < 0 ? local : Shooter98Xform.Combine(scratch[par], local);
            }
            return scratch;
        }

        /// <summary>
        /// Fixed at 64 entries: a model with more parts throws IndexOutOfRangeException in Parts.
        /// </summary>
        private static readonly Shooter98Xform[] scratch = new Shooter98Xform[64];

        /// <summary>The lowest drawn y over every part's mesh, or just one part's -
        /// the same sweep for both.</summary>
        public static float LowestY(Shooter98Model model, Shooter98Pose pose, int onlyPart = -1)
        {
            Shooter98Xform[] walk = Parts(model, pose);
            float lowest = float.MaxValue;
            for (int i = 0; i < model.PartCount; i++)
            {
                Shooter98Mesh m = model.Mesh(i);
                if (m == null || onlyPart >= 0 && i != onlyPart)
                {
                    continue;
                }
                Shooter98Xform x = walk[i];
                for (int v = 0; v < m.VertexCount; v++)
                {
                    // Only y is needed: the second matrix row dotted with the vertex, plus Ty.
                    float y = x.M10 * m.VX[v] + x.M11 * m.VY[v] + x.M12 * m.VZ[v] + x.Ty;
                    if (y < lowest)
                    {
                        lowest = y;
                    }
                }
            }
            // Returns float.MaxValue when no vertex was swept, for example when onlyPart names a
            // part with no mesh.
            return lowest;
        }

        /// <summary>
        /// Scale every part's offset around the origin.
        /// </summary>
        public static void ScaleOffsets(Shooter98Pose pose, float scale)
        {
            // Pivots stay put and only the offsets added to them scale, so with scale 2 an offset
            // of (0, 0.1, 0) becomes (0, 0.2, 0).
            for (int i = 0; i < pose.PartCount; i++)
            {
                pose.OffsetX[i] *= scale;
                pose.OffsetY[i] *= scale;
                pose.OffsetZ[i] *= scale;
            }
        }

        /// <summary>Seat the whole rig: lift <paramref name="rootPart"/>'s offset by
        /// exactly the depth the lowest vertex sits below the floor, so the rig
        /// stands at y = 0.</summary>
        public static void Settle(Shooter98Model model, Shooter98Pose pose, int rootPart)
        {
            // This works both ways: a lowest y of -0.05 raises the root by 0.05, and one of 0.3
            // lowers it by 0.3. Every part under rootPart moves with it.
            pose.OffsetY[rootPart] -= LowestY(model, pose, -1);
        }

        /// <summary>
        /// Tip the rig about its support, a small step at a time, until its centre
        /// lies over the floor footprint of the touching vertices, settling it onto
        /// the floor before every step. Returns the steps taken, or
        /// <paramref name="maxSteps"/> if it never came to rest.
        /// </summary>
        public static int Rest(Shooter98Model model, Shooter98Pose pose, int rootPart, float stepDegrees = 0.5f,
            int maxSteps = 400)
        {
            List<Dunk98Vec3> all = new List<Dunk98Vec3>();
            List<Dunk98Vec3> contacts = new List<Dunk98Vec3>();
            for (int step = 0; step < maxSteps; step++)
            {
                // Settling first puts the lowest vertex at y = 0, so contacts is never empty while
                // any part has mesh vertices.
                Settle(model, pose, rootPart);
                Shooter98Xform[] walk = Parts(model, pose);
                all.Clear();
                contacts.Clear();
                Dunk98Vec3 centre = default(Dunk98Vec3);
                for (int i = 0; i < model.PartCount; i++)
                {
                    Shooter98Mesh m = model.Mesh(i);
                    for (int v = 0; m != null && v < m.VertexCount; v++)
                    {
                        Dunk98Vec3 w = walk[i].Point(new Dunk98Vec3(m.VX[v], m.VY[v], m.VZ[v]));
                        all.Add(w);
                        // An unweighted mean of all vertices, so densely tessellated parts pull
                        // the centre harder.
                        centre += w;
                        if (w.Y < ContactEps)
                        {
                            contacts.Add(w);
                        }
                    }
                }
                centre *= 1f / all.Count;
                List<Dunk98Vec3> hull = PlanHull(contacts);
                Dunk98Vec3 pivot, axis;
                if (hull.Count >= 3)
                {
                    int nearest = -1;
                    float best = float.MaxValue;
                    for (int i = 0; i < hull.Count; i++)
                    {
                        // The hull turns the way EdgeDistance counts as left, so every edge gives
                        // a positive distance while the centre is inside. The smallest distance
                        // marks the edge the centre is nearest to, or furthest past.
                        float d = EdgeDistance(hull[i], hull[(i + 1) % hull.Count], centre);
                        if (d < best)
                        {
                            best = d;
                            nearest = i;
                        }
                    }
                    // The centre is inside the footprint with a margin: at rest.
                    if (best >= 0.01f)
                    {
                        return step;
                    }
                    // Tipping about that edge moves the centre back over the footprint; the axis
                    // runs along the edge in plan.
                    pivot = hull[nearest];
                    Dunk98Vec3 next = hull[(nearest + 1) % hull.Count];
                    axis = new Dunk98Vec3(next.X - pivot.X, 0f, next.Z - pivot.Z).Normalized();
                }
                else if (hull.Count == 2 && Within(hull[0], hull[1], centre))
                {
                    // With two contacts and the centre between them in plan, the rig rocks about
                    // the line through them.
                    pivot = hull[0];
                    axis = new Dunk98Vec3(hull[1].X - pivot.X, 0f, hull[1].Z - pivot.Z).Normalized();
                }
                else
                {
                    // A starting value only; the loop replaces it with the hull point nearest the
                    // centre in plan. This branch covers one contact, or two with the centre
                    // beyond an end.
                    pivot = contacts[0];
                    float best = float.MaxValue;
                    foreach (Dunk98Vec3 q in hull)
                    {
                        float d = (q.X - centre.X) * (q.X - centre.X) + (q.Z - centre.Z) * (q.Z - centre.Z);
                        if (d < best)
                        {
                            best = d;
                            pivot = q;
                        }
                    }
                    // Horizontal and perpendicular to the line from pivot to centre, so the tip
                    // swings the centre toward or away from the pivot.
                    axis = new Dunk98Vec3(-(centre.Z - pivot.Z), 0f, centre.X - pivot.X).Normalized();
                }
                // Tip whichever way lowers the centre.
                Shooter98Xform tip = AxisRotation(axis, stepDegrees * 0.017453292f, pivot);
                // 0.017453292 is pi/180. If the positive turn lifts the centre, the opposite turn
                // lowers it.
                if (tip.Point(centre).Y > centre.Y)
                {
                    tip = AxisRotation(axis, -stepDegrees * 0.017453292f, pivot);
                }
                Dunk98Vec3 p = model.Pivot(rootPart);
                // Rebuilt the way Parts builds a local transform. Composing the tip on the left
                // applies it in world space, which matches the drawn placement only for a root
                // with no parent.
                Shooter98Xform root = Shooter98Xform.FromEulerDegrees(pose.Pitch[rootPart], pose.Yaw[rootPart],
                    pose.Roll[rootPart], p.X + pose.OffsetX[rootPart], p.Y + pose.OffsetY[rootPart],
                    p.Z + pose.OffsetZ[rootPart]);
                root = Shooter98Xform.Combine(tip, root);
                // Stored back as angles and an offset so the next Settle and Parts rebuild the
                // tipped root from the pose. The pivot comes off the translation because
                // FromEulerDegrees adds it.
                Euler(root, out float pitch, out float yaw, out float roll);
                pose.Set(rootPart, pitch, yaw, roll).Offset(rootPart, root.Tx - p.X, root.Ty - p.Y, root.Tz - p.Z);
            }
            // The last tip came after the loop's final Settle, so the rig is put back on the floor
            // once more.
            Settle(model, pose, rootPart);
            return maxSteps;
        }

        /// <summary>A rotation by <paramref name="radians"/> about the unit axis
        /// through <paramref name="point"/>.</summary>
        private static Shooter98Xform AxisRotation(Dunk98Vec3 axis, float radians, Dunk98Vec3 point)
        {
            float c = (float)Math.Cos(radians);
            float s = (float)Math.Sin(radians);
            float t = 1f - c;
            Shooter98Xform r = default(Shooter98Xform);
            // Rotation about a unit axis: about (0,0,1) by 90 degrees, M01 = -1 and M10 = 1,
            // carrying +x onto +y.
            r.M00 = c + axis.X * axis.X * t;
            r.M01 = axis.X * axis.Y * t - axis.Z * s;
            r.M02 = axis.X * axis.Z * t + axis.Y * s;
            r.M10 = axis.Y * axis.X * t + axis.Z * s;
            r.M11 = c + axis.Y * axis.Y * t;
            r.M12 = axis.Y * axis.Z * t - axis.X * s;
            r.M20 = axis.Z * axis.X * t - axis.Y * s;
            r.M21 = axis.Z * axis.Y * t + axis.X * s;
            r.M22 = c + axis.Z * axis.Z * t;
            // r has zero translation here, so moved is the point turned about the origin; the
            // translation point - moved then holds the point fixed.
            Dunk98Vec3 moved = r.Point(point);
            r.Tx = point.X - moved.X;
            r.Ty = point.Y - moved.Y;
            r.Tz = point.Z - moved.Z;
            return r;
        }

        /// <summary>The convex hull of the points seen from above (x,z), counter-
        /// clockwise, with near-duplicate corners dropped.</summary>
        public static List<Dunk98Vec3> PlanHull(List<Dunk98Vec3> points)
        {
            List<Dunk98Vec3> sorted = new List<Dunk98Vec3>(points);
            // Sorted by x, then z, as the monotone chain needs.
            sorted.Sort((p, q) => p.X != q.X ? p.X.CompareTo(q.X) : p.Z.CompareTo(q.Z));
            List<Dunk98Vec3> hull = new List<Dunk98Vec3>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                for (int i = 0; i < sorted.Count; i++)
                {
                    Dunk98Vec3 p = pass == 0 ? sorted[i] : sorted[sorted.Count - 1 - i];
                    // Dropping every non-left turn, with a small tolerance, removes collinear
                    // points as well as right turns, so no corner lies on a straight edge.
                    while (hull.Count >= start + 2 && PlanCross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 1e-07f)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                // Each chain's last point is the next chain's first, so it is dropped to avoid
                // doubling it.
                if (hull.Count > start)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
            }
            // Near-duplicates within 0.0001 in both x and z collapse into one: coincident contacts
            // leave the chains as [p, p] and end as [p].
            for (int i = hull.Count - 1; i > 0 && hull.Count > 1; i--)
            {
                if (Math.Abs(hull[i].X - hull[i - 1].X) < 0.0001f && Math.Abs(hull[i].Z - hull[i - 1].Z) < 0.0001f)
                {
                    hull.RemoveAt(i);
                }
            }
            // Keeps at least one point whenever any were given.
            if (hull.Count == 0 && sorted.Count > 0)
            {
                hull.Add(sorted[0]);
            }
            return hull;
        }

        private static float PlanCross(Dunk98Vec3 o, Dunk98Vec3 a, Dunk98Vec3 b)
        {
            // Positive when b lies to the left of o->a in plan, the same sign EdgeDistance uses.
            return (a.X - o.X) * (b.Z - o.Z) - (a.Z - o.Z) * (b.X - o.X);
        }

        /// <summary>Signed plan distance of <paramref name="c"/> from the line a->b,
        /// positive on its left.</summary>
        public static float EdgeDistance(Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c)
        {
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // Dividing by the length turns the cross product into a distance. A zero-length edge
            // divides by 1e-06 instead of zero.
            return (dx * (c.Z - a.Z) - dz * (c.X - a.X)) / Math.Max(len, 1e-06f);
        }

        /// <summary>Whether <paramref name="c"/> projects strictly between a and b
        /// in plan.</summary>
        private static bool Within(Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c)
        {
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            // t is where c projects along a->b, 0 at a and 1 at b, with both ends excluded.
            // Coincident a and b give t = 0 and false.
            float t = (dx * (c.X - a.X) + dz * (c.Z - a.Z)) / Math.Max(dx * dx + dz * dz, 1e-09f);
            return t > 0f && t < 1f;
        }

        /// <summary>
        /// The rotation part of a^T * b; the translation is left at zero.
        /// </summary>
        public static Shooter98Xform TransposeTimes(in Shooter98Xform a, in Shooter98Xform b)
        {
            // For a pure rotation a, a^T is its inverse, so this is b's rotation expressed in a's
            // frame.
            return new Shooter98Xform { M00 = a.M00 * b.M00 + a.M10 * b.M10 + a.M20 * b.M20, Tx = 0f, M01 = a.M00 * b.M01 + a.M10 * b.M11 + a.M20 * b.M21, Ty = 0f, M02 = a.M00 * b.M02 + a.M10 * b.M12 + a.M20 * b.M22, Tz = 0f, M10 = a.M01 * b.M00 + a.M11 * b.M10 + a.M21 * b.M20, M11 = a.M01 * b.M01 + a.M11 * b.M11 + a.M21 * b.M21, M12 = a.M01 * b.M02 + a.M11 * b.M12 + a.M21 * b.M22, M20 = a.M02 * b.M00 + a.M12 * b.M10 + a.M22 * b.M20, M21 = a.M02 * b.M01 + a.M12 * b.M11 + a.M22 * b.M21, M22 = a.M02 * b.M02 + a.M12 * b.M12 + a.M22 * b.M22 };
        }

        /// <summary>
        /// Read a pitch/yaw/roll triple in degrees back off a rotation matrix:
        /// pitch from asin(-M12) (clamped into asin's domain), yaw from
        /// atan2(M02, M22) and roll from atan2(M10, M11).
        /// </summary>
        public static void Euler(in Shooter98Xform m, out float pitch, out float yaw, out float roll)
        {
            // 57.29577951308232 is 180/pi. Rounding can push M12 just past 1 in size, where Asin
            // returns NaN; the clamp prevents that.
            pitch = (float)(Math.Asin(Shooter98Util.Clamp(-m.M12, -1f, 1f)) * 57.29577951308232);
            yaw = (float)(Math.Atan2(m.M02, m.M22) * 57.29577951308232);
            roll = (float)(Math.Atan2(m.M10, m.M11) * 57.29577951308232);
        }
    }
}
