/*
 * Maps each KINGS effect kind onto a GLXY effect kind and forwards every question (looping, frame
 * count, frame timing, sprite sheet) to SpaceRtsEffects. Each public method runs its kind through
 * Glxy first, so both games share one set of effect sprites.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// The KINGS effect sprites. They are GLXY's heat-field effects (SpaceRtsEffects) under the
    /// same names; a soldier's death is drawn as the smoke puff.
    /// </summary>
    public static class KingsEffects
    {
        public static bool Loops(KingsEffectKind kind)
        {
            return SpaceRtsEffects.Loops(Glxy(kind));
        }

        public static int FrameCount(KingsEffectKind kind)
        {
            return SpaceRtsEffects.FrameCount(Glxy(kind));
        }

        public static int TicksPerFrame(KingsEffectKind kind)
        {
            return SpaceRtsEffects.TicksPerFrame(Glxy(kind));
        }

        public static SpaceRtsSpriteSheet Build(KingsEffectKind kind)
        {
            return SpaceRtsEffects.Build(Glxy(kind));
        }

        /// <summary>
        /// The first six kinds map to the GLXY kinds of the same name.
        /// </summary>
        private static SpaceRtsEffectKind Glxy(KingsEffectKind kind)
        {
            switch (kind)
            {
                case KingsEffectKind.ShotHeavy: return SpaceRtsEffectKind.ShotHeavy;
                case KingsEffectKind.ShotSiege: return SpaceRtsEffectKind.ShotSiege;
                case KingsEffectKind.ShotTurret: return SpaceRtsEffectKind.ShotTurret;
                case KingsEffectKind.HitSpark: return SpaceRtsEffectKind.HitSpark;
                case KingsEffectKind.ExplosionSmall: return SpaceRtsEffectKind.ExplosionSmall;
                case KingsEffectKind.ExplosionLarge: return SpaceRtsEffectKind.ExplosionLarge;
                // Smoke, Death and any other value land here, so a fallen soldier's puff is the
                // smoke sprite.
                default: return SpaceRtsEffectKind.Smoke;
            }
        }
    }
}
