/*
 * Holds the globe camera as public state that the binder and drag input read and write. Configure
 * derives scale, zoom radii and centre offsets from the view height. Face and its wrappers set a
 * yaw and tilt target, and Step eases towards it each frame, or runs the finale spin, or counts
 * down Hold and then spins idly. Front measures how directly a direction faces the viewer.
 */
using System;

namespace InternetCafeIdle
{
    // Where the globe faces, how close it is drawn, and how a drag turns it.
    public sealed class FranchiseGlobeCamera
    {
        public const double ReferenceWidth = 252.0;
        public const double ReferenceHeight = 204.0;
        public const double AttractIdleMs = 15000.0;
        public const double AttractEveryMs = 6000.0;
        private const double D2R = System.Math.PI / 180.0;

        /// <summary>
        /// Yaw and Tilt are in radians, while Hold and MaxRate are in the same time units as Step's
        /// dt.
        /// </summary>
        public int Zoom;
        public double Yaw = -10.0 * D2R;
        public double Tilt = 0.5;
        public double Hold;
        public double Radius = 94.0;
        public double TargetRadius = 94.0;
        public double MaxRate = 2.2;
        public bool HasTarget;
        public double YawTarget;
        public double TiltTarget;
        public bool Dragging;
        public double LastInputMs;
        public double LastAttractMs;

        public int Width { get; private set; } = (int)ReferenceWidth;
        public int Height { get; private set; } = (int)ReferenceHeight;

        public double CenterX
        {
            get
            {
                // Once the radius reaches 120 × Scale, the horizontal offset shrinks to 30%.
                double recentre = Radius < 120.0 * Scale ? 1.0 : 0.3;
                return Width / 2.0 + CenterOffsetX * recentre;
            }
        }

        public double CenterY { get { return Height / 2.0 + CenterOffsetY; } }

        public void Configure(int width, int height)
        {
            // Sizes are clamped to at least 8. At height 408, Scale is 2, giving radii of 188 and
            // 320. The current radius keeps its proportion, so 94 at scale 1 becomes 188.
            Width = Math.Max(8, width);
            Height = Math.Max(8, height);
            double oldScale = Scale;
            Scale = Height / ReferenceHeight;
            ZoomOutRadius = 94.0 * Scale;
            ZoomInRadius = 160.0 * Scale;
            CenterOffsetX = 20.0 * Width / ReferenceWidth;
            CenterOffsetY = 4.0 * Scale;
            TargetRadius = Zoom == 1 ? ZoomInRadius : ZoomOutRadius;
            Radius = oldScale > 0.0 ? Radius / oldScale * Scale : TargetRadius;
        }

        public void SetZoom(int zoom)
        {
            Zoom = zoom > 0 ? 1 : 0;
            TargetRadius = Zoom == 1 ? ZoomInRadius : ZoomOutRadius;
        }

        public void SnapZoom()
        {
            Radius = TargetRadius;
        }

        // A slow aim holds for less time and turns gently.
        public void Face(double latitude, double longitude, bool slow = false)
        {
            YawTarget = -longitude * D2R;
            // Tilt is latitude in radians times 0.85, clamped to -0.35..0.85. Latitude 48 gives
            // about 0.71.
            TiltTarget = Math.Max(-0.35, Math.Min(0.85, latitude * D2R * 0.85));
            HasTarget = true;
            Hold = slow ? 4.0 : 9.0;
            MaxRate = slow ? 0.32 : 2.2;
        }

        public void FaceVector(FranchiseGlobeVector v)
        {
            Face(v.Latitude, v.Longitude, false);
        }

        public void Drift(FranchiseGlobeVector v)
        {
            Face(v.Latitude, v.Longitude, true);
        }

        public void FaceGroup(FranchiseGlobeGeometry geometry, int[] markets, int count)
        {
            // What the player is already facing wins - spinning away from the purchase
            // being reported is worse than showing a branch that is less centred.
            double sx = 0.0, sy = 0.0, sz = 0.0;
            for (int i = 0; i < count; i++)
            {
                FranchiseGlobeVector v = geometry.Markets[markets[i]].Centre;
                sx += v.X; sy += v.Y; sz += v.Z;
            }
            double norm = Math.Sqrt(sx * sx + sy * sy + sz * sz);
            if (norm == 0.0) norm = 1.0;
            FranchiseGlobeVector mean = new FranchiseGlobeVector(sx / norm, sy / norm, sz / norm);
            if (Front(mean) < WellInView) FaceVector(mean);
        }

        public void BeginDrag()
        {
            Dragging = true;
        }

        public void DragTo(double yaw0, double tilt0, double dx, double dy)
        {
            HasTarget = false;
            // At radius 94 and scale 1, one pixel turns about 0.0048 radians. Dragged tilt may
            // range over -0.6..1.1, wider than Face allows.
            double perPixel = 0.645 / Radius * 0.7 * Scale;
            Yaw = yaw0 + dx * perPixel;
            Tilt = Math.Max(-0.6, Math.Min(1.1, tilt0 + dy * perPixel));
            Hold = 4.0;
        }

        public void EndDrag()
        {
            Dragging = false;
        }

        public void Step(double dt, double nowMs, FranchiseGlobeEffects effects)
        {
            if (effects != null && effects.FinaleRunning)
            {
                // The finale sweeps one full turn of longitude every 7000 ms and eases the tilt
                // towards 0.42.
                double f = (nowMs - effects.FinaleStartMs) / 7000.0;
                double lon = effects.FinaleStartLongitude - 360.0 * Math.Max(0.0, f);
                Yaw = -lon * D2R;
                Tilt += (0.42 - Tilt) * Math.Min(1.0, dt * 2.0);
                HasTarget = false;
                Hold = 5.0;
            }
            else if (HasTarget && !Dragging)
            {
                // Turn the short way round.
                double d = YawTarget - Yaw;
                // Wraps the difference into -π..π. A target of 3.0 from a yaw of -3.0 gives about
                // -0.283 and not 6.0.
                d = Math.Atan2(Math.Sin(d), Math.Cos(d));
                double dr = TiltTarget - Tilt;
                // The step is the remaining angle times 2.6, floored at 0.12 for yaw and 0.08 for
                // tilt and capped at MaxRate. It is then clipped to the remaining angle, so it
                // never overshoots. For 0.5 rad and dt 0.016, that is 0.0208.
                double step = Math.Min(MaxRate, Math.Max(0.12, Math.Abs(d) * 2.6)) * dt;
                double stepR = Math.Min(MaxRate, Math.Max(0.08, Math.Abs(dr) * 2.6)) * dt;
                Yaw += Math.Sign(d) * Math.Min(Math.Abs(d), step);
                Tilt += Math.Sign(dr) * Math.Min(Math.Abs(dr), stepR);
                if (Math.Abs(d) < 0.002 && Math.Abs(dr) < 0.002) HasTarget = false;
            }
            else if (!Dragging)
            {
                // After a hold runs out, the globe spins slowly at 0.05 radians per unit of dt.
                if (Hold > 0.0) Hold -= dt;
                else Yaw += dt * 0.05;
            }

            // The radius moves towards its target by at most 220 × Scale per unit of dt.
            Radius += Math.Sign(TargetRadius - Radius) * Math.Min(Math.Abs(TargetRadius - Radius), dt * 220.0 * Scale);
        }

        // How far the direction faces the viewer; low or negative means it lies towards
        // or on the far side of the globe.
        public double Front(FranchiseGlobeVector v)
        {
            // The direction is rotated by yaw and then tilt, and the component along the view axis
            // is returned. For a unit vector, 1 means it points straight at the viewer.
            double cy = Math.Cos(Yaw), sy = Math.Sin(Yaw);
            double x2 = -v.X * sy + v.Z * cy;
            double ct = Math.Cos(Tilt), st = Math.Sin(Tilt);
            return v.Y * st + x2 * ct;
        }

        // Settle on the target at once and hold.
        public void SnapToTarget(double hold)
        {
            // Without a target, only Hold changes.
            if (HasTarget)
            {
                Yaw = YawTarget;
                Tilt = TiltTarget;
                HasTarget = false;
            }
            Hold = hold;
        }

        public double Scale { get; private set; } = 1.0;
        public double ZoomOutRadius { get; private set; } = 94.0;
        public double ZoomInRadius { get; private set; } = 160.0;
        public double CenterOffsetX { get; private set; } = 20.0;
        public double CenterOffsetY { get; private set; } = 4.0;
        public const double WellInView = 0.8;
    }
}
