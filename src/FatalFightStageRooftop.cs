namespace InternetCafeIdle
{
    /// <summary>
    /// The rooftop arena. It has no geometry of its own yet: it fights on the flat stage's floor
    /// and wall. Its roof-tile rows are shared with the courtyard's roofs.
    /// </summary>
    public sealed class FatalFightStageRooftop : FatalFightStage
    {
        /// <summary>Overlapping roof tiles in the stone keys "#ko+mM": joint, dark, mid, lit, moss, lit moss.</summary>
        internal static readonly string[] RoofTiles =
        {
            "################",
            "+++oooook+++oooo",
            "+ooooooko+oooook",
            "ooooookkooooookk",
            "########m#######",
            "oook+++oooook+++",
            "ooko+oooooMko+oo",
            "okkoooooookkoooo",
        };

        private readonly FatalFightStageFlat flat = new FatalFightStageFlat();

        public FatalFightStageRooftop()
        {
            Left = flat.Left;
            Right = flat.Right;
            ClearColor = flat.ClearColor;
            ShadowColor = flat.ShadowColor;
        }

        public override void DrawBackdrop(FatalFightRaster raster, FatalFightScene scene)
        {
            flat.DrawBackdrop(raster, scene);
        }

        public override void DrawFloor(FatalFightRaster raster, FatalFightScene scene)
        {
            flat.DrawFloor(raster, scene);
        }
    }
}
