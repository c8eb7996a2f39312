namespace InternetCafeIdle
{
    /// <summary>The menu and shell colours of PARTWAY, picked from its palette.</summary>
    public static class PartWayTitle
    {
        /// <summary>Steel panels with beige text on the cover's field; cyan for the cursor, the lamp for the accent.</summary>
        public static Shooter98GameSkin Skin(PartWayPalette p)
        {
            return new Shooter98GameSkin
            {
                Background = p.Cover.Field, Veil = p.St(7),
                PanelFace = p.St(4), PanelLight = p.St(2), PanelDark = p.St(6),
                Text = p.Be(1), TextHot = p.CyanCore, TextDim = p.Be(4),
                Cursor = p.Cyan, Accent = p.Lamp,
                DeathVeil = p.Rd(4),
            };
        }
    }
}
