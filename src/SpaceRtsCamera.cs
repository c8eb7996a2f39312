using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The one view the artwork is rendered from: looking down at
    /// <see cref="ElevationDegrees"/>, x to the right, y up, z away from the viewer,
    /// with the light and the shadow offsets that go with it.
    /// </summary>
    public static class SpaceRtsCamera
    {
        public const float ElevationDegrees = 38f;

        /// <summary>
        /// At 38°, SinE ≈ 0.616 and CosE ≈ 0.788. A unit of ground depth covers 0.616 rows and a
        /// unit of height covers 0.788 rows.
        /// </summary>
        public static readonly float SinE = (float)Math.Sin(ElevationDegrees * Math.PI / 180.0);
        public static readonly float CosE = (float)Math.Cos(ElevationDegrees * Math.PI / 180.0);

        public static readonly SpaceRtsVec3 ViewDir = new SpaceRtsVec3(0f, -SinE, CosE);

        public static readonly SpaceRtsVec3 Light = new SpaceRtsVec3(-0.55f, 0.78f, -0.30f).Normalized();

        // Shadow: a point's height moves its ground shadow this far east and north per unit.
        public const float ShadowEast = 0.9f;
        /// <summary>
        /// A point at height 10 casts its shadow at x + 9 and z + 5.
        /// </summary>
        public const float ShadowNorth = 0.5f;

        // Intensity: ambient plus diffuse times the lit side of normal . light.
        public const float Ambient = 0.22f;
        /// <summary>
        /// Intensity therefore runs from 0.22 on unlit sides to 0.88 facing the light.
        /// </summary>
        public const float Diffuse = 0.66f;

        public static float GroundScale { get { return SinE; } }
        public static float HeightScale { get { return CosE; } }

        /// <summary>
        /// Example: 16 rows of footprint are 16 / 0.616 ≈ 26 units of depth.
        /// </summary>
        public static float FootprintDepth(float screenRows)
        {
            return screenRows / SinE;
        }

        public static void Project(SpaceRtsVec3 p, out float sx, out float sy, out float depth)
        {
            sx = p.X;
            // The sign is negated because image rows grow downward, so higher or farther points
            // land on smaller rows. Larger depth is farther away.
            sy = -(p.Y * CosE + p.Z * SinE);
            depth = -p.Y * SinE + p.Z * CosE;
        }

        public static float Intensity(SpaceRtsVec3 normal)
        {
            float diffuse = SpaceRtsVec3.Dot(normal, Light);
            return Ambient + Diffuse * (diffuse > 0f ? diffuse : 0f);
        }
    }
}
