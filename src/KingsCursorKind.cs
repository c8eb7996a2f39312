namespace InternetCafeIdle
{
    /// <summary>The software cursor the commander draws over the view.</summary>
    public enum KingsCursorKind
    {
        /// <summary>Nothing drawn: the pointer is outside the view or input is blocked.</summary>
        None,
        Sword,
        /// <summary>Over a foe with units selected, or while an attack is being targeted.</summary>
        SwordRed,
        /// <summary>Over wood.</summary>
        Axe,
        /// <summary>Over gold.</summary>
        Pick,
        /// <summary>A building is being placed; its footprint shows instead.</summary>
        Placement
    }
}
