/*
 * Plain data for building Part Way maps. PartWayCellSpec describes one grid cell, and its
 * factories preset the common shapes: a solid wall, a cell with sky overhead, an open cell, and a
 * door with zero height. ToCellDef then copies the spec into the engine's Shooter98CellDef.
 * PartWayMoverDef holds a rectangle of grid cells together with travel heights, speed, timing and
 * activation settings.
 */
using InternetCafeIdle;

namespace InternetCafeIdle
{
    public sealed class PartWayCellSpec
    {
        public char Symbol;
        public bool Solid;          // full-height cell; walkable stays false
        public bool Sky;            // ceiling goes to SKY
        public bool Walkable;
        public float Floor;
        public float Ceiling;
        /// <summary>
        /// A texture index of -1 is the default for any texture a factory leaves unset. Wall sets
        /// only the wall, lower and upper textures, so its floor and ceiling textures stay -1.
        /// </summary>
        public int FloorTex = -1, CeilingTex = -1, WallTex = -1, LowerTex = -1, UpperTex = -1;
        /// <summary>
        /// Wall takes no light argument, so wall cells keep this default of 10.
        /// </summary>
        public int Light = 10;
        public byte Peg;            // Shooter98CellDef.Peg flags

        /// <summary>
        /// Floor and Ceiling stay 0 here; all three side textures use the same index.
        /// </summary>
        public static PartWayCellSpec Wall(char symbol, int tex) => new PartWayCellSpec
        {
            Symbol = symbol, Solid = true, WallTex = tex, LowerTex = tex, UpperTex = tex,
        };

        /// <summary>
        /// CeilingTex is left at -1 because Sky marks the ceiling. The rock texture is used for the
        /// wall, lower and upper sides.
        /// </summary>
        public static PartWayCellSpec SkyCell(char symbol, float floor, float ceiling,
            int floorTex, int rockTex, int light, bool walkable) => new PartWayCellSpec
        {
            Symbol = symbol, Sky = true, Walkable = walkable, Floor = floor, Ceiling = ceiling,
            FloorTex = floorTex, WallTex = rockTex, LowerTex = rockTex, UpperTex = rockTex, Light = light,
        };

        public static PartWayCellSpec Open(char symbol, float floor, float ceiling,
            int floorTex, int ceilingTex, int wall, int lower, int upper, int light,
            bool walkable) => new PartWayCellSpec
        {
            Symbol = symbol, Walkable = walkable, Floor = floor, Ceiling = ceiling,
            FloorTex = floorTex, CeilingTex = ceilingTex, WallTex = wall,
            LowerTex = lower, UpperTex = upper, Light = light,
        };

        /// <summary>
        /// Ceiling is set equal to Floor, so the door starts with zero opening. Peg starts at 1,
        /// and both lower and upper faces take the face texture.
        /// </summary>
        public static PartWayCellSpec Door(char symbol, float floor, int floorTex, int ceilingTex,
            int wall, int face, int light) => new PartWayCellSpec
        {
            Symbol = symbol, Walkable = true, Floor = floor, Ceiling = floor,
            FloorTex = floorTex, CeilingTex = ceilingTex, WallTex = wall,
            LowerTex = face, UpperTex = face, Light = light, Peg = 1,
        };

        /// <summary>
        /// Sets Peg on this same instance and returns it, so it can chain after a factory call, as
        /// in Wall(...).Pegged().
        /// </summary>
        public PartWayCellSpec Pegged() { Peg = 1; return this; }

        /// <summary>
        /// Symbol and Walkable are not part of the engine cell and are not copied; every other
        /// field carries over.
        /// </summary>
        internal Shooter98CellDef ToCellDef() => new Shooter98CellDef
        {
            Floor = Floor, Ceiling = Ceiling,
            FloorTex = FloorTex, CeilingTex = CeilingTex, WallTex = WallTex,
            LowerTex = LowerTex, UpperTex = UpperTex, Light = Light,
            Sky = Sky, Solid = Solid, Peg = Peg,
        };
    }

    /// <summary>A block of cells that moves as one <see cref="Shooter98Mover"/>.</summary>
    public sealed class PartWayMoverDef
    {
        /// <summary>
        /// Corner columns and rows of the block in grid cells.
        /// </summary>
        public int Col0, Row0, Col1, Row1;
        public Shooter98MoverKind Kind;
        public float Low, High, Home;
        /// <summary>
        /// Defaults apply when a definition leaves these unset: speed 2, a 105-tick wait, auto
        /// return and use activation both on.
        /// </summary>
        public float Speed = 2f;
        public int WaitTicks = 105;
        public int Tag;
        public int KeyMask;
        public bool AutoReturn = true;
        public bool UseActivated = true;
    }
}
