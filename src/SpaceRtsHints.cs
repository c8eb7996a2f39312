namespace InternetCafeIdle
{
    /// <summary>
    /// The Easy teaching hints of a live match. A hint shows once its case has held for
    /// <see cref="HoldSeconds"/>, and goes when the case ends or it is dismissed. It reads the sim and
    /// writes nothing of the match's.
    /// </summary>
    internal sealed class SpaceRtsHints
    {
        public const float HoldSeconds = 5f;

        private SpaceRtsHint pending = SpaceRtsHint.None;
        private float held;

        public SpaceRtsHint Current { get; private set; } = SpaceRtsHint.None;

        /// <summary>Clears the hint shown; its case must hold again in full before it shows.</summary>
        public void Dismiss()
        {
            Current = SpaceRtsHint.None;
            pending = SpaceRtsHint.None;
            held = 0f;
        }

        public void Update(SpaceRtsSim sim, int player, float dt)
        {
            SpaceRtsHint hint = Case(sim, player);
            if (hint != pending)
            {
                pending = hint;
                held = 0f;
                Current = SpaceRtsHint.None;
            }
            held += dt;
            if (hint != SpaceRtsHint.None && held >= HoldSeconds) Current = hint;
        }

        // The first case that holds, foes first.
        private static SpaceRtsHint Case(SpaceRtsSim sim, int player)
        {
            ref readonly SpaceRtsPlayerState me = ref sim.Player(player);
            SpaceRtsFog fog = sim.Vision(player);
            bool idleWorker = false, foe = false;
            for (int slot = 0; slot < sim.EntityHighWater; slot++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(slot);
                if (e.Class == SpaceRtsEntityClass.None) continue;
                if (e.Owner != player)
                    foe |= fog.Get(SpaceRtsFx.ToTile(e.X), SpaceRtsFx.ToTile(e.Y)) == SpaceRtsFog.Visible;
                else if (e.Class == SpaceRtsEntityClass.Unit && e.Unit == SpaceRtsUnitKind.Worker && e.State == SpaceRtsEntityState.Idle)
                    idleWorker = true;
            }
            if (foe) return SpaceRtsHint.FoesInSight;
            if (me.SupplyUsed >= me.SupplyCap && me.SupplyCap < SpaceRtsSimStats.MaxSupply) return SpaceRtsHint.BerthsFull;
            if (sim.CompleteCount(player, SpaceRtsBuildingKind.Barracks) == 0
                && me.Crystals >= SpaceRtsSimStats.Building(me.Faction, SpaceRtsBuildingKind.Barracks).Cost) return SpaceRtsHint.CrystalsForDeck;
            if (idleWorker) return SpaceRtsHint.IdleWorkers;
            return SpaceRtsHint.None;
        }
    }
}
