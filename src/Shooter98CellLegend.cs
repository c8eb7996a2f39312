/*
 * Holds the cell definition for each map glyph. Map stores a definition under an ASCII character
 * and returns the legend so calls can be chained. Get looks a glyph up and returns null for
 * unmapped or non-ASCII characters.
 */
namespace InternetCafeIdle
{
    /// <summary>One source cell definition, before the build bakes it.</summary>
    public sealed class Shooter98CellDef
    {
        public float Floor, Ceiling = 3f;
        public bool Sky, Solid;
        public int FloorTex = -1, CeilingTex = -1, WallTex = -1, LowerTex = -1, UpperTex = -1;
        public int Light = 7;
        public int Tag;
        public byte Peg;

        /// <summary>
        /// MemberwiseClone copies every field, and each field is a value type, so the copy shares
        /// nothing with the original.
        /// </summary>
        public Shooter98CellDef Clone() { return (Shooter98CellDef)MemberwiseClone(); }
    }

    /// <summary>A legend: map glyphs mapped to cell defs.</summary>
    public sealed class Shooter98CellLegend
    {
        public Shooter98CellLegend Map(char c, Shooter98CellDef def)
        {
            if (c > 127 || def == null) throw new System.ArgumentException(
                "Shooter98CellLegend.Map: bad entry '" + c + "'");
            defs[c] = def;
            return this;
        }
        public Shooter98CellDef Get(char c) { return c > 127 ? null : defs[c]; }

        /// <summary>
        /// Indexed directly by character code, so only codes 0 to 127 fit, and Map rejects higher
        /// codes before writing.
        /// </summary>
        private readonly Shooter98CellDef[] defs = new Shooter98CellDef[128];
    }
}
