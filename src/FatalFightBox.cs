using System;

namespace InternetCafeIdle
{
    /// <summary>A hit box as an axis-aligned rectangle in the drawing plane, in the figure's own
    /// units, with (0, 0) at its root. Facing is a mirror about the root, applied when the box
    /// is placed on screen, so one motion's boxes serve both directions.</summary>
    public struct FatalFightBox
    {
        public float X0, Y0, X1, Y1;

        /// <summary>
        /// Corners may be passed in any order; they are sorted here.
        /// </summary>
        public FatalFightBox(float x0, float y0, float x1, float y1)
        {
            X0 = Math.Min(x0, x1);
            Y0 = Math.Min(y0, y1);
            X1 = Math.Max(x0, x1);
            Y1 = Math.Max(y0, y1);
        }

        /// <summary>
        /// Built with an initializer because the constructor would sort the corners. This inverted
        /// box reports IsEmpty and has negative Width and Height. The first Include turns it into
        /// the point ± margin.
        /// </summary>
        public static readonly FatalFightBox Empty = new FatalFightBox
        {
            X0 = float.MaxValue,
            Y0 = float.MaxValue,
            X1 = float.MinValue,
            Y1 = float.MinValue,
        };

        public static FatalFightBox Around(float centreX, float centreY, float halfWidth, float halfHeight)
        {
            return new FatalFightBox(
                centreX - halfWidth,
                centreY - halfHeight,
                centreX + halfWidth,
                centreY + halfHeight);
        }

        public bool IsEmpty
        {
            get { return X1 < X0 || Y1 < Y0; }
        }

        public float Width
        {
            get { return X1 - X0; }
        }

        public float Height
        {
            get { return Y1 - Y0; }
        }

        /// <summary>Grow the box so it covers the point, with a margin, which is what gives a
        /// thin limb a hurtable width.</summary>
        public FatalFightBox Include(Dunk98Vec3 p, float margin)
        {
            // A struct copy: the result has to be assigned, because this box is left unchanged.
            var box = this;
            box.X0 = Math.Min(box.X0, p.X - margin);
            box.Y0 = Math.Min(box.Y0, p.Y - margin);
            box.X1 = Math.Max(box.X1, p.X + margin);
            box.Y1 = Math.Max(box.Y1, p.Y + margin);
            return box;
        }

        /// <summary>Mirror the box about the root when the fighter faces left.</summary>
        public FatalFightBox ToWorld(float rootX, float rootY, int facing)
        {
            // x in [X0, X1] becomes [rootX − X1, rootX − X0]. Example: 0.2..0.5 at root 10 becomes
            // 9.5..9.8. Y is never mirrored. A facing of 0 counts as right.
            if (facing < 0)
            {
                return new FatalFightBox(rootX - X1, rootY + Y0, rootX - X0, rootY + Y1);
            }
            return new FatalFightBox(rootX + X0, rootY + Y0, rootX + X1, rootY + Y1);
        }

        public static bool Overlaps(FatalFightBox a, FatalFightBox b)
        {
            // The comparisons are strict, so boxes that only touch at an edge don't overlap. Empty
            // never overlaps anything.
            return a.X0 < b.X1 && b.X0 < a.X1 && a.Y0 < b.Y1 && b.Y0 < a.Y1;
        }
    }
}
