/*
 * Draws one of a fixed set of car models onto a Dunk98Raster, either at a race pose or as a
 * turntable preview. The models are built once, on first use, into a shared array. Both entry
 * points go through DrawCar, which draws the shadow, then the body, then four wheels. Each shared
 * mesh is recoloured in place from light-banded shade tables just before it is drawn. Model and
 * paint indices are clamped rather than rejected.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public static class RpmCarArt
    {
        public const int ModelCount = 3;
        public const int PaintCount = 4;

        /// <summary>
        /// These cut-offs sort the dot product of the rotated normal and the light into four shade
        /// bands: 0.9 gives band 0, 0.5 gives 1, 0.0 gives 2 and -0.5 gives 3.
        /// </summary>
        private const float BandHighlight = 0.82f;
        private const float BandBase = 0.20f;
        private const float BandShadow = -0.30f;
        /// <summary>
        /// A steer input of 1 turns the front wheels by 24 degrees.
        /// </summary>
        private const float SteerDegrees = 24f;
        private const float WheelStepMin = 0.25f;
        /// <summary>
        /// The wheel frame flips every max(0.25, speed/30) units travelled, so at speed 15 it flips
        /// every 0.5 units.
        /// </summary>
        private const float WheelStepPerSpeed = 1f / 30f;

        private static readonly Dunk98Mat3 Flip = Dunk98Mat3.RotY(180f);

        /// <summary>
        /// This stays null until Ensure assigns it, which happens only after every model has built,
        /// so a throw leaves it null and the next call retries.
        /// </summary>
        private static RpmCarModel[] models;

        public static int TriangleCount(int modelIndex)
        {
            Ensure();
            return models[ClampModel(modelIndex)].TriangleCount;
        }

        /// <summary>
        /// Forces the one-time model build so that the first draw does not pay for it.
        /// </summary>
        public static void Warm()
        {
            Ensure();
        }

        public static void Draw(Dunk98Raster raster, in RpmCarPose pose, int modelIndex, int paintIndex)
        {
            Ensure();
            RpmCarModel m = models[ClampModel(modelIndex)];

            // Atan turns the slope ratio into an angle, so a grade of 0.1 gives about 5.7 degrees
            // of pitch.
            float pitch = (float)Math.Atan(pose.Grade) * Mathf.Rad2Deg;
            Dunk98Mat3 rot = Dunk98Mat3.RotY(pose.Heading * Mathf.Rad2Deg)
                .Mul(Dunk98Mat3.RotX(-pitch).Mul(Dunk98Mat3.RotZ(-pose.Bank * Mathf.Rad2Deg)));
            Dunk98Xform car = new Dunk98Xform(rot, new Dunk98Vec3(pose.X, pose.Y, pose.Z));

            int frame = 0;
            float speed = pose.Speed < 0f ? -pose.Speed : pose.Speed;
            // Below this speed the frame stays 0, so a nearly stopped car does not flicker between
            // rims.
            if (speed > 0.3f)
            {
                // Projects the position onto the heading direction. Trace: speed 15 gives a step
                // of 0.5, and rolled 3.7 gives floor(7.4) = 7, which & 1 makes frame 1; the mask
                // also yields 0 or 1 when the floor is negative.
                float rolled = pose.X * (float)Math.Sin(pose.Heading) + pose.Z * (float)Math.Cos(pose.Heading);
                float step = Math.Max(WheelStepMin, speed * WheelStepPerSpeed);
                frame = (int)Math.Floor(rolled / step) & 1;
            }

            DrawCar(raster, m, car, ClampPaint(paintIndex), pose.Steer, frame, pose.Braking, pose.Ghost);
        }

        public static void DrawPreview(Dunk98Raster raster, int modelIndex, int paintIndex,
            float yawDeg, float pitchDeg = 14f, float distance = 7.5f, float fovDeg = 30f,
            bool braking = false)
        {
            Ensure();

            // Converts degrees to radians to place the camera behind the car on -Z, orbiting a
            // point 0.55 up. The defaults (pitch 14, distance 7.5) give about (0, 2.36, -7.28).
            double tilt = pitchDeg * 0.017453292519943295;
            Dunk98Vec3 target = new Dunk98Vec3(0f, 0.55f, 0f);
            Dunk98Vec3 position = target + new Dunk98Vec3(0f, (float)Math.Sin(tilt) * distance,
                -(float)Math.Cos(tilt) * distance);
            raster.SetCamera(position, target, fovDeg);
            Dunk98Xform car = new Dunk98Xform(Dunk98Mat3.RotY(yawDeg), Dunk98Vec3.Zero);

            DrawCar(raster, models[ClampModel(modelIndex)], car, ClampPaint(paintIndex), 0f, 0, braking, false);
        }

        private static void DrawCar(Dunk98Raster raster, RpmCarModel m, Dunk98Xform car, int paint,
            float steer, int frame, bool braking, bool ghost)
        {
            // In ghost mode, 8 is ORed into the flags of every shadow, body and wheel triangle.
            int overlay = ghost ? 8 : 0;
            Color32[] shades = m.Shades[paint];

            SetFlags(m.Shadow, m.ShadowFlags, overlay);
            Dunk98Mesh.Draw(raster, m.Shadow, car);

            Dunk98Mesh body = m.Body;
            Dunk98Texture rear = braking ? m.RearBrake[paint] : m.Rear[paint];
            Apply(body, m.BodyRole, m.BodyFlags, car.R, shades, overlay,
                  m.Front[paint], rear, null, false);
            Dunk98Mesh.Draw(raster, body, car);

            // Wheels 0 and 1 take the steer rotation, and wheels 0 and 2 are also turned 180
            // degrees about Y. One wheel mesh serves all four; Apply rewrites it before each draw.
            Dunk98Mat3 spin = Dunk98Mat3.RotY(steer * SteerDegrees);
            Dunk98Mat3 turned = spin.Mul(Flip);
            for (int i = 0; i < 4; i++)
            {
                Dunk98Mat3 orient = i < 2 ? (i == 0 ? turned : spin) : (i == 2 ? Flip : Dunk98Mat3.Identity);
                Dunk98Xform wheelXf = car.Mul(new Dunk98Xform(orient, m.WheelPos[i]));
                // On frame 1 the alternate rim texture is used and roles 4 and 5 trade colours.
                Apply(m.Wheel, m.WheelRole, m.WheelFlags, wheelXf.R, shades, overlay,
                      null, null, m.Rim[frame], frame == 1);
                Dunk98Mesh.Draw(raster, m.Wheel, wheelXf);
            }
        }

        private static void Apply(Dunk98Mesh mesh, int[] roles, int[] flags, Dunk98Mat3 rotation,
            Color32[] shades, int extraFlags, Dunk98Texture front, Dunk98Texture rear,
            Dunk98Texture rim, bool swapTyre)
        {
            Dunk98Vec3 light = Dunk98Light.Direction;
            for (int t = 0; t < mesh.TriCount; t++)
            {
                mesh.Flags[t] = flags[t] | extraFlags;

                int role = roles[t];
                // Roles of 100 and above get a texture instead of a colour (100 front, 101 rear,
                // anything else rim), and their colour is left as it was.
                if (role >= 100)
                {
                    mesh.Textures[t] = role == 100 ? front
                        : role == 101 ? rear : rim;
                    continue;
                }

                if (swapTyre && (role == 4 || role == 5))
                {
                    role = role == 4 ? 5 : 4;
                }

                float lit = Dunk98Vec3.Dot(rotation.Mul(mesh.Normals[t]), light);
                int band = lit >= BandHighlight ? 0 : lit >= BandBase ? 1 : lit >= BandShadow ? 2 : 3;
                // shades holds four bands per role, so role 2 in band 3 reads entry 11.
                mesh.Colors[t] = shades[role * 4 + band];
            }
        }

        private static void SetFlags(Dunk98Mesh mesh, int[] flags, int extraFlags)
        {
            for (int t = 0; t < mesh.TriCount; t++)
            {
                mesh.Flags[t] = flags[t] | extraFlags;
            }
        }

        private static void Ensure()
        {
            if (models != null)
            {
                return;
            }

            RpmCarModel[] built = new RpmCarModel[ModelCount];
            for (int i = 0; i < ModelCount; i++)
            {
                built[i] = RpmCarModel.Build(i);
            }

            models = built;
        }

        private static int ClampModel(int i)
        {
            return i < 0 ? 0 : (i >= ModelCount ? ModelCount - 1 : i);
        }

        private static int ClampPaint(int i)
        {
            return i < 0 ? 0 : (i >= PaintCount ? PaintCount - 1 : i);
        }

        /// <summary>
        /// This returns the shared body mesh itself, so a later draw of that model overwrites its
        /// flags, colours and textures.
        /// </summary>
        internal static Dunk98Mesh BodyMesh(int modelIndex)
        {
            Ensure();
            return models[ClampModel(modelIndex)].Body;
        }
    }
}
