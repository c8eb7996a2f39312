namespace InternetCafeIdle
{
    /// <summary>The menu and shell colours of FLAW, picked from its palette.</summary>
    public static class FlawTitle
    {
        /// <summary>Stone panels with bone text on the cover's field; flame for the cursor, sigil red for the accent.</summary>
        public static Shooter98GameSkin Skin(FlawPalette p)
        {
            return new Shooter98GameSkin
            {
                Background = p.Cover.Field, Veil = p.Pu(7),
                PanelFace = p.St(4), PanelLight = p.St(2), PanelDark = p.St(6),
                Text = p.Bn(1), TextHot = p.Torch, TextDim = p.Bn(4),
                Cursor = p.Flame, Accent = p.SigilRed,
                DeathVeil = p.Bl(4),
            };
        }
    }
}
