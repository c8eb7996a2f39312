using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The rendered poses of one model: facings spread clockwise from north over a full turn,
    /// each with frames, stored facing-major (facing f, frame g sits at f * Frames + g), and
    /// their ground shadows when the sheet has them.
    /// </summary>
    public sealed class SpaceRtsSpriteSheet
    {
        public readonly int Facings;
        public readonly int Frames;
        public readonly SpaceRtsSprite[] Sprites;
        public readonly SpaceRtsSprite[] Shadows;

        public SpaceRtsSpriteSheet(int facings, int frames, bool shadows)
        {
            Facings = facings;
            Frames = frames;
            Sprites = new SpaceRtsSprite[facings * frames];
            Shadows = shadows ? new SpaceRtsSprite[facings * frames] : null;
        }

        public SpaceRtsSprite Get(int facing, int frame)
        {
            return Sprites[facing * Frames + frame];
        }

        /// <summary>
        /// Null when the sheet has no shadows.
        /// </summary>
        public SpaceRtsSprite GetShadow(int facing, int frame)
        {
            return Shadows == null ? null : Shadows[facing * Frames + frame];
        }

        /// <summary>
        /// The facing nearest to the direction (dx, up): 0 is straight up the screen (north),
        /// counting clockwise, so with 16 facings east is 4.
        /// </summary>
        public static int FacingFor(int dx, int up, int facings)
        {
            double turn = Math.Atan2(dx, up) / (2.0 * Math.PI);
            int facing = (int)Math.Round(turn * facings);
            return ((facing % facings) + facings) % facings;
        }
    }
}
