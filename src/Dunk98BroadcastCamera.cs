using System;

namespace InternetCafeIdle
{
    // The sideline broadcast camera. The eye stands off the sideline at a fixed height and slides
    // along it with the ball, by a share of the ball's travel and never past MaxTravel either way,
    // while the aim follows the ball itself. Both ease toward the ball with an exponential lag, and
    // the aim lifts with the ball once it rises above Lift.
    public sealed class Dunk98BroadcastCamera
    {
        public float SidelineZ = -21f;
        public float Height = 11f;
        public float Track = 0.62f;
        public float MaxTravel = 9f;
        public float LookY = 0.4f;
        public float FieldOfView = 23.5f;

        // Time constant, in seconds, of the focus easing toward the ball.
        public float Lag = 0.35f;

        public float TiltShare = 0.45f;
        public float Lift = 1.6f;

        // Depth of the aim point.
        public float LookZ;

        public Dunk98Vec3 Eye;
        public Dunk98Vec3 Target;

        private float focusX;
        private float focusY;

        public void Snap(Dunk98Vec3 ball)
        {
            focusX = ball.X;
            focusY = TiltFor(ball.Y);
            Update();
        }

        public void Follow(Dunk98Vec3 ball, float dt)
        {
            // Frame-rate independent: after dt equal to Lag about 63% of the gap closes. The floor
            // keeps a zero Lag from dividing by zero.
            var step = 1f - (float)Math.Exp(-dt / Math.Max(0.001f, Lag));
            focusX += (ball.X - focusX) * step;
            focusY += (TiltFor(ball.Y) - focusY) * step;
            Update();
        }

        private float TiltFor(float ballY)
        {
            // A ball at 3.6 lifts the aim by (3.6 - 1.6) × 0.45 = 0.9.
            return ballY > Lift ? (ballY - Lift) * TiltShare : 0f;
        }

        private void Update()
        {
            // The eye reaches the ±9 stop once the focus passes about 14.5.
            var x = focusX * Track;
            if (x > MaxTravel) x = MaxTravel;
            if (x < -MaxTravel) x = -MaxTravel;
            Eye = new Dunk98Vec3(x, Height, SidelineZ);
            Target = new Dunk98Vec3(focusX, LookY + focusY, LookZ);
        }
    }
}
