using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// A chase camera that follows the car's heading smoothly, pulls back and
    /// lowers with the speed, takes a little impact when something is hit, and
    /// stays off the wall.
    /// </summary>
    public sealed class RpmChaseCamera
    {
        public float Distance = 6.4f, Height = 2.3f;    // chase metres behind / above the nose
        public float DistanceFast = 7.4f, HeightFast = 1.9f;  // pull-back at full speed
        public float FastSpeed = 69.4f;                 // metres per second that means full speed
        public float SpeedLagSeconds = 0.6f;            // slower than the heading: reads as cornering, not lurching
        public float JoltDrop = 0.32f, JoltSide = 0.28f;
        public float JoltAimLift = 0.45f;
        public float LookAhead = 7f, LookHeight = 1f;   // aim point ahead of the nose
        public float LagSeconds = 0.14f;
        public float VerticalFov = 54f;
        public float NitroFovAdd = 5f, NitroFovSeconds = 0.30f;
        public float WallMargin = 1.4f;                 // the camera stays this far inside the fence

        /// <summary>
        /// At dt 1/90 this gives one frame of full kick, then two frames of -0.5 rebound (see
        /// Update).
        /// </summary>
        public const float JoltSeconds = 3f / 90f;

        public Dunk98Vec3 Eye, Target;
        public float S;                                 // progress the camera is level with
        public float Heading;

        bool initialised;
        float speed;
        float joltLeft;
        float nitroView;

        // the FOV is on a lag, so reset it with the car
        public void Reset() { initialised = false; joltLeft = 0; nitroView = 0; }

        /// <summary>
        /// Restarts the full kick even if one is still running.
        /// </summary>
        public void Jolt() { joltLeft = JoltSeconds; }

        public void Update(RpmRace race, int carIndex, float dt)
        {
            RpmTrack track = race.Track;
            RpmCar car = race.Cars[carIndex];
            RpmCarPose pose;
            race.GetCarPose(carIndex, out pose);
            // Absolute speed, so reversing pulls the camera back too.
            float read = Math.Abs(car.U);

            // The first update snaps to the car instead of easing in from stale values.
            if (!initialised) { Heading = pose.Heading; speed = read; initialised = true; }
            else if (dt > 0f)
            {
                // Exponential easing that does not depend on frame rate; at dt 1/60, t is about
                // 0.11.
                float t = 1f - (float)Math.Exp(-dt / LagSeconds);
                // Easing the wrapped difference turns the short way across the ±pi seam.
                Heading += RpmRace.WrapAngle(pose.Heading - Heading) * t;
                Heading = RpmRace.WrapAngle(Heading);
                speed += (read - speed) * (1f - (float)Math.Exp(-dt / SpeedLagSeconds));
                nitroView += ((car.NitroOn ? 1f : 0f) - nitroView) * (1f - (float)Math.Exp(-dt / NitroFovSeconds));
            }
            // Goes from 0 at rest to 1 at FastSpeed (69.4 m/s, about 250 km/h). Half speed gives
            // distance 6.9 and height 2.1.
            float near = FastSpeed > 0f ? Math.Min(1f, speed / FastSpeed) : 0f;
            float dist = Distance + (DistanceFast - Distance) * near;
            float height = Height + (HeightFast - Height) * near;

            float jolt = 0f;
            if (joltLeft > 0.008333334f) { jolt = joltLeft > 0.025000002f ? 1f : -0.5f; joltLeft -= dt; }

            float fx = (float)Math.Sin(Heading), fz = (float)Math.Cos(Heading);
            track.Sample(car.S, out RpmTrackSample c);

            // chase position in (along, out-of-track) metres, then onto world axes
            float along = -fx * dist + fz * JoltSide * jolt;
            float alongZ = -fz * dist - fx * JoltSide * jolt;
            // Dot products with the track's forward and right axes turn the world-space offset
            // into metres along and across the track.
            float worldX = along * c.ForwardX + alongZ * c.ForwardZ;
            float worldZ = along * c.RightX + alongZ * c.RightZ;

            // Wrapped so a camera behind the car stays valid across the start line.
            float camS = track.Wrap(car.S + worldX);
            float outOfTrack = car.D + worldZ;
            track.Sample(camS, out RpmTrackSample lean);
            float left = lean.LimitLeft - WallMargin, right = lean.LimitRight - WallMargin;
            // Negative values lie towards the left limit; both sides keep WallMargin.
            if (outOfTrack < -left) outOfTrack = -left;
            else if (outOfTrack > right) outOfTrack = right;

            // the camera leans into the corner with the road
            float y = lean.Y - outOfTrack * (float)Math.Sin(lean.Bank) + height;
            float floor = pose.Y + height * 0.75f;          // never look up from under the car
            if (y < floor) y = floor;

            S = camS;
            Eye = new Dunk98Vec3(lean.X + lean.RightX * outOfTrack,
                                 y - JoltDrop * jolt,
                                 lean.Z + lean.RightZ * outOfTrack);
            // Aims ahead along the smoothed heading, not the car's own.
            Target = new Dunk98Vec3(pose.X + fx * LookAhead,
                                    pose.Y + LookHeight + JoltAimLift * jolt,
                                    pose.Z + fz * LookAhead);
        }

        public void Apply(Dunk98Raster raster)
        {
            // Nitro widens the view by up to 5 degrees, easing in and out over NitroFovSeconds.
            raster.SetCamera(Eye, Target, VerticalFov + NitroFovAdd * nitroView);
        }
    }
}
