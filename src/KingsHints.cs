namespace InternetCafeIdle
{
    /// <summary>
    /// The Easy teaching hints of a live match. A hint shows once its case has held for
    /// <see cref="HoldSeconds"/>, and goes when the case ends or it is dismissed. It reads the sim and
    /// writes nothing of the match's.
    /// </summary>
    internal sealed class KingsHints
    {
        public const float HoldSeconds = 5f;

        private KingsHint pending = KingsHint.None;
        private float held;

        public KingsHint Current { get; private set; } = KingsHint.None;

        /// <summary>Clears the hint shown; its case must hold again in full before it shows.</summary>
        public void Dismiss()
        {
            Current = KingsHint.None;
            pending = KingsHint.None;
            held = 0f;
        }

        public void Update(KingsSim sim, int player, float dt)
        {
            KingsHint hint = Case(sim, player);
            if (hint != pending)
            {
                pending = hint;
                held = 0f;
                Current = KingsHint.None;
            }
            held += dt;
            if (hint != KingsHint.None && held >= HoldSeconds) Current = hint;
        }

        // The first case that holds, foes first.
        private static KingsHint Case(KingsSim sim, int player)
        {
            ref readonly KingsPlayerState me = ref sim.Player(player);
            KingsFog fog = sim.Vision(player);
            bool idleWorker = false, foe = false;
            for (int slot = 0; slot < sim.EntityHighWater; slot++)
            {
                ref readonly KingsEntity e = ref sim.Entity(slot);
                if (e.Class == SpaceRtsEntityClass.None) continue;
                if (e.Owner != player)
                    foe |= fog.Get(KingsFx.ToTile(e.X), KingsFx.ToTile(e.Y)) == KingsFog.Visible;
                else if (e.Class == SpaceRtsEntityClass.Unit && e.Unit == SpaceRtsUnitKind.Worker && e.State == SpaceRtsEntityState.Idle)
                    idleWorker = true;
            }
            if (foe) return KingsHint.FoesInSight;
            if (me.SupplyUsed >= me.SupplyCap && me.SupplyCap < KingsSimStats.MaxSupply) return KingsHint.CottagesFull;
            KingsBuildingStats hall = KingsSimStats.Building(me.Faction, SpaceRtsBuildingKind.Barracks);
            if (sim.CompleteCount(player, SpaceRtsBuildingKind.Barracks) == 0
                && me.Wood >= hall.Wood && me.Crystals >= hall.Cost) return KingsHint.TimberForHall;
            if (idleWorker) return KingsHint.IdleWorkers;
            return KingsHint.None;
        }
    }
}
