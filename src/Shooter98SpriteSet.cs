using System;

namespace InternetCafeIdle
{
    // A sprite seen from several directions: one texture per facing, optionally mirrored.
    public sealed class Shooter98SpriteSet
    {
        public readonly Shooter98Texture[] Facings;
        public readonly bool[] FlipX;
        public float Width;
        public float Height;

        public Shooter98SpriteSet(int facings, float width, float height)
        {
            if (facings < 1)
                throw new ArgumentException("Shooter98SpriteSet: facings < 1");
            Facings = new Shooter98Texture[facings];
            FlipX = new bool[facings];
            Width = width;
            Height = height;
        }

        public Shooter98SpriteSet Set(int facing, Shooter98Texture texture, bool flipX = false)
        {
            // No range check here, so a facing outside 0..count-1 throws from the array.
            Facings[facing] = texture;
            FlipX[facing] = flipX;
            return this;
        }

        // The facing nearest the direction from the object to the viewer, relative to the object's own yaw.
        public int FacingFor(float x, float z, float objectYaw, float viewX, float viewZ)
        {
            int count = Facings.Length;
            if (count == 1) return 0;
            // Fraction of a full turn from the object's yaw to the direction of the viewer.
            float turns = (Shooter98Util.YawOf(viewX - x, viewZ - z) - objectYaw) / (2f * (float)Math.PI);
            // Adding 0.5 before Floor rounds to the nearest facing, and the second modulo lifts
            // negatives into range. Example: 8 facings at -0.1 turns gives -0.3, floor -1, result
            // 7.
            return ((int)Math.Floor(turns * count + 0.5f) % count + count) % count;
        }
    }
}
