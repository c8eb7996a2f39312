/*
 * Builds the ball mesh once, when the type is first used, from an octahedron whose eight faces are
 * each split into four, tinting the centre triangle of every other face in the seam colour; Draw
 * spins that mesh and rasterises it at a given centre. HoldPosition offsets the ball from the
 * skeleton's hands by hold mode. DribblePosition blends between hand positions and a floor bounce
 * using the clip's Release, Bounce and Hit events, posing a scratch skeleton to find where the
 * hand was or will be. Arc gives a thrown ball's ballistic path.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // Caldara's ball: a subdivided octahedron with alternating seam panels, rasterised on the panel,
    // plus where the ball sits when held, dribbled or thrown.
    public static class Dunk98Ball
    {
        /// <summary>
        /// Also the bounce height in DribblePosition, so the ball's centre rests one radius above
        /// the floor.
        /// </summary>
        public const float Radius = 0.14f;
        public static readonly Color32 Orange = Dunk98Texture.Rgb(222, 104, 34);

        public static readonly Dunk98Mesh Mesh = BuildMesh();

        private static Dunk98Mesh BuildMesh()
        {
            var mesh = new Dunk98Mesh();
            var verts = new[]
            {
                new Dunk98Vec3(1, 0, 0), new Dunk98Vec3(-1, 0, 0), new Dunk98Vec3(0, 1, 0),
                new Dunk98Vec3(0, -1, 0), new Dunk98Vec3(0, 0, 1), new Dunk98Vec3(0, 0, -1)
            };
            var faces = new[]
            {
                2, 4, 0, 2, 0, 5, 2, 5, 1, 2, 1, 4,
                3, 0, 4, 3, 5, 0, 3, 1, 5, 3, 4, 1
            };
            var seam = Dunk98Texture.Rgb(150, 62, 22);
            // Eight faces of three indices each; splitting each at its edge midpoints, pushed back
            // onto the unit sphere, gives 32 triangles.
            for (var i = 0; i < faces.Length; i += 3)
            {
                var a = verts[faces[i]];
                var b = verts[faces[i + 1]];
                var c = verts[faces[i + 2]];
                var ab = ((a + b) * 0.5f).Normalized();
                var bc = ((b + c) * 0.5f).Normalized();
                var ca = ((c + a) * 0.5f).Normalized();
                AddFace(mesh, a, ab, ca, Orange);
                AddFace(mesh, ab, b, bc, Orange);
                AddFace(mesh, ca, bc, c, Orange);
                // Faces 0, 2, 4 and 6 get a seam-coloured centre triangle.
                var seamAt = i / 3;
                AddFace(mesh, ab, bc, ca, seamAt % 2 == 0 ? seam : Orange);
            }
            return mesh;
        }

        /// <summary>
        /// Scales to the ball radius, then chooses the winding whose normal points away from the
        /// centre: a + b + c is three times the centroid, so a positive dot means outward, and
        /// swapping b and c flips the face.
        /// </summary>
        private static void AddFace(Dunk98Mesh mesh, Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c, Color32 color)
        {
            a = a * Radius;
            b = b * Radius;
            c = c * Radius;
            var n = Dunk98Vec3.Cross(b - a, c - a);
            var ia = mesh.AddVert(a);
            var ib = mesh.AddVert(b);
            var ic = mesh.AddVert(c);
            if (Dunk98Vec3.Dot(n, a + b + c) >= 0)
            {
                mesh.AddTri(ia, ib, ic, color, 7);
            }
            else
            {
                mesh.AddTri(ia, ic, ib, color, 7);
            }
        }

        public static void Draw(Dunk98Raster raster, Dunk98Vec3 centre, float spinDegrees)
        {
            // RotY turns at 0.6 times the RotX rate, so the spin tumbles instead of turning about
            // one fixed axis.
            var tilt = Dunk98Mat3.RotX(spinDegrees).Mul(Dunk98Mat3.RotY(spinDegrees * 0.6f));
            Dunk98Mesh.Draw(raster, Mesh, new Dunk98Xform(tilt, centre));
        }

        public static Dunk98Vec3 HoldPosition(Dunk98Skeleton skeleton, Dunk98BallHold hold)
        {
            // Offsets below scale with the skeleton, except Radius and the grip's 0.15 along the
            // forearm.
            var handR = skeleton.HandCentre(true);
            var forward = skeleton.Character.R.Az;
            var scale = skeleton.Scale;
            switch (hold)
            {
                case Dunk98BallHold.BothHands:
                    var handL = skeleton.HandCentre(false);
                    return (handR + handL) * 0.5f + forward * (0.06f * scale);
                case Dunk98BallHold.RightPalmUp:
                    return handR + new Dunk98Vec3(0f, Radius + 0.03f * scale, 0f) + forward * (0.02f * scale);
                case Dunk98BallHold.RightPalmDown:
                    return handR - new Dunk98Vec3(0f, Radius + 0.03f * scale, 0f);
                case Dunk98BallHold.RightGrip:
                    // Gripped: set back from the hand along the forearm.
                    var fore = skeleton.Bones[(int)Dunk98Bone.ForearmR];
                    return handR - fore.R.Ax * 0.15f - fore.R.Ay * (0.04f * scale);
                default:
                    return handR;
            }
        }

        // Where the ball is, in scene space, during a dribble. Outside the bounce it sits under the
        // palm; otherwise it falls from the hand to the bounce point and rises back to where the
        // hand will be, with the root carried forward at the given speed.
        public static Dunk98Vec3 DribblePosition(Dunk98Clip clip, float clipTime, Dunk98Skeleton shown, Dunk98Vec3 root, float yaw, float speed, float scale, Dunk98Skeleton scratch, Dunk98Animator animator)
        {
            // Spans go through Cycle so the events may wrap past the clip's end: with duration
            // 0.8, Release 0.6 and Bounce 0.1, downSpan = Cycle(-0.5, 0.8) = 0.3.
            var duration = clip.Duration;
            var release = clip.EventTime(Dunk98ClipEvent.Release);
            var downSpan = Cycle(clip.EventTime(Dunk98ClipEvent.Bounce) - release, duration);
            var upSpan = Cycle(clip.EventTime(Dunk98ClipEvent.Hit) - clip.EventTime(Dunk98ClipEvent.Bounce), duration);
            var ballPhase = Cycle(clip.Wrap(clipTime) - release, duration);
            // After the fall and the rise, the ball is back in the palm until the next release.
            if (ballPhase >= downSpan + upSpan)
            {
                return HoldPosition(shown, Dunk98BallHold.RightPalmDown);
            }
            var forward = Dunk98Util.YawForward(yaw);
            // dt is the clip time of this cycle's release, and rootOnKey estimates the root at
            // that moment by backing up along forward.
            var dt = clipTime - ballPhase;
            var rootOnKey = root - forward * (speed * ballPhase);
            var bounceAt = rootOnKey + forward * (speed * downSpan)
                + Dunk98Mat3.RotY(yaw).Mul(clip.BouncePoint * scale);
            // Pinned to Radius so the ball touches the floor at the bounce whatever the clip's
            // BouncePoint height.
            bounceAt.Y = Radius;
            if (ballPhase < downSpan)
            {
                var high = HandAt(clip, dt, rootOnKey, yaw, scale, scratch, animator);
                var p = ballPhase / downSpan;
                // The easing speeds the fall: p = 0.5 gives 0.4375 of the way, p = 1 gives 1.
                return Dunk98Vec3.Lerp(high, bounceAt, p * (0.75f + 0.25f * p));
            }
            var hitPhase = ballPhase - downSpan;
            // The rise aims at the hand pose at the Hit time, with the root carried on by the
            // whole span; q × (1.25 - 0.25q) slows near the hand, e.g. 0.5625 at q = 0.5.
            var low = HandAt(clip, dt + downSpan + upSpan, rootOnKey + forward * (speed * (downSpan + upSpan)), yaw, scale, scratch, animator);
            var q = hitPhase / upSpan;
            return Dunk98Vec3.Lerp(bounceAt, low, q * (1.25f - 0.25f * q));
        }

        /// <summary>
        /// C#'s % keeps the dividend's sign, so a negative remainder is shifted up: -0.5 in a 0.8
        /// period gives 0.3.
        /// </summary>
        private static float Cycle(float t, float period)
        {
            t %= period;
            return t < 0f ? t + period : t;
        }

        /// <summary>
        /// Poses the scratch skeleton, overwriting whatever it held, so the shown skeleton is
        /// untouched; the animator, when given, maps clip time to the time actually shown.
        /// </summary>
        private static Dunk98Vec3 HandAt(Dunk98Clip clip, float clipTime, Dunk98Vec3 root, float yaw, float scale, Dunk98Skeleton scratch, Dunk98Animator animator)
        {
            var realised = animator != null ? animator.ShownTimeFor(clipTime) : clipTime;
            scratch.Solve(clip.Sample(realised), root, yaw, scale);
            return HoldPosition(scratch, Dunk98BallHold.RightPalmDown);
        }

        /// <summary>
        /// Straight-line travel plus a lift of 0.5 g t(duration - t), zero at both ends and peaking
        /// mid-flight: a 1 s throw rises about 1.23 m at t = 0.5. Near-zero durations jump to the
        /// end point.
        /// </summary>
        public static Dunk98Vec3 Arc(Dunk98Vec3 from, Dunk98Vec3 to, float duration, float t)
        {
            var frac = duration > 0.0001f ? t / duration : 1f;
            var p = Dunk98Vec3.Lerp(from, to, frac);
            p.Y += 0.5f * 9.81f * t * (duration - t);
            return p;
        }
    }
}
