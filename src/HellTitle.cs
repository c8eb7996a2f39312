namespace InternetCafeIdle
{
    /// <summary>The menu and shell colours of HELL, picked from its palette.</summary>
    public static class HellTitle
    {
        /// <summary>Concrete panels with bone text on black; ember for the cursor, warning red for the death veil.</summary>
        public static Shooter98GameSkin Skin(HellPalette p)
        {
            return new Shooter98GameSkin
            {
                Background = p.Black, Veil = p.Black,
                PanelFace = p.C(4), PanelLight = p.C(2), PanelDark = p.C(6),
                Text = p.B(1), TextHot = p.EmberCore, TextDim = p.B(4),
                Cursor = p.EmberOrange, Accent = p.WarningRed,
                DeathVeil = p.R(4),
            };
        }
    }
}
