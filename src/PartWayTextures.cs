namespace InternetCafeIdle
{
    /// <summary>
    /// The part-way level's world textures, built from the palette's ramps: wall plates, block
    /// courses, rough rock and ground, and the striped door faces. Indices are the texture
    /// numbers PartWayLevels' cells name.
    /// </summary>
    public sealed class PartWayTextures
    {
        public const int Size = 64;
        /// <summary>One past the highest texture number the cells use.</summary>
        public const int Count = 35;

        const int Plates = 0, Courses = 1, Rough = 2, Stripes = 3;

        /// <summary>Per texture: the ramp (0 orange, 1 brown, 2 beige, 3 steel, 4 red) and the pattern.</summary>
        static readonly int[,] Recipes =
        {
            { 3, Plates }, { 2, Courses }, { 1, Courses }, { 3, Courses }, { 0, Plates },
            { 1, Rough }, { 1, Rough }, { 2, Plates }, { 4, Courses }, { 3, Plates },
            { 0, Stripes }, { 3, Stripes }, { 4, Stripes }, { 2, Rough }, { 3, Rough },
            { 1, Plates }, { 2, Plates }, { 0, Rough }, { 1, Rough }, { 3, Plates },
            { 2, Plates }, { 1, Rough }, { 0, Rough }, { 3, Courses }, { 4, Plates },
            { 3, Stripes }, { 2, Courses }, { 3, Rough }, { 0, Rough }, { 2, Plates },
            { 4, Plates }, { 1, Plates }, { 3, Plates }, { 2, Courses }, { 1, Rough },
        };

        public readonly Shooter98Texture[] All = new Shooter98Texture[Count];
        readonly PartWayPalette pal;

        public PartWayTextures(PartWayPalette palette)
        {
            pal = palette;
            for (int i = 0; i < Count; i++)
            {
                All[i] = Build(Base(Recipes[i, 0]), Recipes[i, 1], i);
            }
        }

        int Base(int ramp)
        {
            switch (ramp)
            {
                case 0: return pal.Orange;
                case 1: return pal.Brown;
                case 2: return pal.Beige;
                case 3: return pal.Steel;
                default: return pal.Red;
            }
        }

        /// <summary>A texture of one ramp: tone 2 to 4 dithered by a seeded hash, with the pattern's seams in tone 6.</summary>
        static Shooter98Texture Build(int ramp, int pattern, int seed)
        {
            var t = new Shooter98Texture(Size, Size, (byte)(ramp + 3));
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    uint h = (uint)(x * 73856093) ^ (uint)(y * 19349663) ^ (uint)(seed * 83492791);
                    h ^= h >> 13;
                    h *= 0x5bd1e995;
                    int tone = 2 + (int)((h >> 7) % (pattern == Rough ? 3u : 2u));
                    if (Seam(pattern, x, y)) tone = 6;
                    t.Set(x, y, (byte)(ramp + tone));
                }
            }
            return t;
        }

        static bool Seam(int pattern, int x, int y)
        {
            switch (pattern)
            {
                case Plates: return (x & 31) == 0 || (y & 31) == 0;
                case Courses: return (y & 15) == 0 || ((x + ((y >> 4) & 1) * 16) & 31) == 0;
                case Stripes: return ((x + y) & 15) < 6;
                default: return false;
            }
        }
    }
}
