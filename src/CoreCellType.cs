namespace InternetCafeIdle
{
    /// <summary>
    /// One glyph of a mission's map: what CoreLevelMission.BuildLevel maps the symbol to.
    /// Heights are in world units and textures index CoreMissionTextures.All. Walkable marks the
    /// cells a route may cross; PegEdges pegs the textures of a mover's edges to the mover.
    /// </summary>
    public struct CoreCellType
    {
        public char Symbol;
        public bool Solid;
        public bool Sky;
        public float Floor;
        public float Ceiling;
        public int FloorTex;
        public int CeilingTex;
        public int WallTex;
        public int LowerTex;
        public int UpperTex;
        public int Light;
        public bool Walkable;
        public bool PegEdges;
    }
}
