using System;

namespace InternetCafeIdle
{
    // The game's single fixed isometric camera and its light.
    public static class KingsCamera
    {
        public const float ElevationDegrees = 38f;

        /// <summary>
        /// Computed from the literal 38, not from ElevationDegrees. The two must be changed
        /// together.
        /// </summary>
        public static readonly float SinE = (float)Math.Sin(38.0 * Math.PI / 180.0);
        public static readonly float CosE = (float)Math.Cos(38.0 * Math.PI / 180.0);

        // Screen rows per world unit of depth (roughly 0.616).
        public static float GroundScale { get { return SinE; } }
        // Screen rows per world unit of height (roughly 0.788).
        public static float HeightScale { get { return CosE; } }

        // World units of depth that correspond to `screenRows` screen rows.
        public static float FootprintDepth(float screenRows) { return screenRows / SinE; }

        // screenX = x ; screenY = -(y*cos + z*sin) ; depth = -y*sin + z*cos. The world is
        // +Y up and the camera is toward +Z, so larger depth is farther from the viewer.
        public static void Project(SpaceRtsVec3 p, out float sx, out float sy, out float depth)
        {
            sx = p.X;
            sy = -(p.Y * CosE + p.Z * SinE);
            depth = -p.Y * SinE + p.Z * CosE;
        }

        /// <summary>
        /// The unit vector along which depth grows, so Dot(p, ViewDir) equals Project's depth. A
        /// normal pointing along it faces away.
        /// </summary>
        public static readonly SpaceRtsVec3 ViewDir = new SpaceRtsVec3(0f, -SinE, CosE);

        // Up, toward the viewer, and toward screen-left.
        public static readonly SpaceRtsVec3 Light = new SpaceRtsVec3(-0.55f, 0.78f, -0.3f).Normalized();

        public const float Ambient = 0.22f;
        public const float Diffuse = 0.66f;

        // The shadow is the solid flattened onto the ground, offset by its height along
        // screen-right and away from the viewer, opposite the light.
        public const float ShadowEast = 0.9f;
        /// <summary>
        /// Example: a point 10 units up casts 9 units toward +X and 5 toward +Z, away from the viewer.
        /// </summary>
        public const float ShadowNorth = 0.5f;

        // Diffuse intensity for a face of the given normal - which ramp position it gets.
        public static float Intensity(SpaceRtsVec3 normal)
        {
            float n = SpaceRtsVec3.Dot(normal, Light);
            // For a unit normal this ranges 0.22..0.88. Faces turned from the light get ambient
            // only.
            return Ambient + Diffuse * (n > 0f ? n : 0f);
        }
    }
}
