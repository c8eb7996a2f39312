namespace InternetCafeIdle
{
    /// <summary>
    /// The eight effect sprites of KINGS. The shots come first and end with ShotTurret:
    /// KingsEffects takes every kind up to it as a shot, drawn at 16 facings and looping.
    /// </summary>
    public enum KingsEffectKind
    {
        ShotHeavy,
        ShotSiege,
        ShotTurret,
        HitSpark,
        ExplosionSmall,
        ExplosionLarge,
        Smoke,
        /// <summary>The puff a fallen soldier leaves; siege engines burst as ExplosionLarge.</summary>
        Death
    }
}
