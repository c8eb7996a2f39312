using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The one arena light: a key light from above and in front of the broadcast side. Shades are
    /// in 8.8 fixed point, where 256 leaves a colour unchanged.
    /// </summary>
    public static class Dunk98Light
    {
        /// <summary>Unit vector toward the light.</summary>
        public static readonly Dunk98Vec3 Direction = new Dunk98Vec3(-0.35f, 0.85f, -0.4f).Normalized();

        private const float Ambient = 0.55f;
        private const float Diffuse = 0.55f;

        /// <summary>
        /// A face turned straight at the light gives 282, one turned away or edge-on the ambient
        /// 140.
        /// </summary>
        public static int ShadeFor(Dunk98Vec3 worldNormal)
        {
            float dot = Dunk98Vec3.Dot(worldNormal, Direction);
            float lit = Ambient + Diffuse * Math.Max(0f, dot);
            return (int)(lit * 256f + 0.5f);
        }
    }
}
