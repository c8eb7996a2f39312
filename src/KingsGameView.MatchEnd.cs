namespace InternetCafeIdle
{
    // The match's end as the view reads it from the simulation: the finale and the result sheet's numbers.
    public sealed partial class KingsGameView
    {
        /// <summary>
        /// A kingdom razed gets its finale: the camera goes to where the fighting was and the
        /// world runs on for <see cref="FinaleSeconds"/>. A surrender or a draw has none.
        /// </summary>
        private bool BeginFinale()
        {
            if (sim.Winner < 0 || sim.Player(HumanPlayer).Surrendered || sim.Player(AiPlayer).Surrendered) return false;
            int x, y;
            if (simView.HottestFight(out x, out y)) simView.CentreOn(x, y);
            finaleTime = 0f;
            simView.FinaleSubTicks = 0;
            return true;
        }

        /// <summary>
        /// The outcome handed to the prize and the host: the clock of the whole match, the active
        /// play the prize pays for, and each side's tallies.
        /// </summary>
        private KingsMatchResult BuildResult()
        {
            var result = new KingsMatchResult
            {
                HumanPlayer = HumanPlayer,
                Winner = sim.Winner,
                HumanWon = sim.Winner == HumanPlayer,
                Draw = sim.Winner < 0,
                Surrendered = surrendered || sim.Player(HumanPlayer).Surrendered,
                ClockSeconds = sim.ElapsedSeconds,
                ElapsedSeconds = commander != null ? commander.ActiveSeconds : sim.ElapsedSeconds,
                Shareware = options.Shareware,
                Difficulty = settings.Difficulty,
                MapId = KingsMaps.IdOf(settings.MapIndex)
            };
            for (int p = 0; p < result.Players.Length; p++)
            {
                ref readonly KingsPlayerState s = ref sim.Player(p);
                result.Players[p] = new KingsPlayerResult
                {
                    Faction = s.Faction,
                    UnitsBuilt = s.UnitsBuilt,
                    UnitsLost = s.UnitsLost,
                    UnitsKilled = s.UnitsKilled,
                    BuildingsBuilt = s.BuildingsBuilt,
                    BuildingsLost = s.BuildingsLost,
                    BuildingsKilled = s.BuildingsKilled,
                    CrystalsMined = s.CrystalsMined,
                    WoodMined = s.WoodMined,
                    CrystalsSpent = s.CrystalsSpent,
                    Surrendered = s.Surrendered,
                    Defeated = s.Defeated
                };
            }
            return result;
        }

        /// <summary>A card slot's tooltip: its name, what it does, and why it cannot act now.</summary>
        private static string TooltipText(KingsCommandSlot card, KingsSlotBlock block, SpaceRtsBuildingKind needs, bool building)
        {
            KingsProduct research = KingsCommander.ResearchProduct(card.Command);
            string name, purpose;
            if (card.Command == KingsCommand.Train)
            {
                name = Loc.Get(UnitNameKey(card.Unit));
                purpose = Loc.Get(TrainPurposeKey(card.Unit));
            }
            else if (building && card.Command == KingsCommand.Build)
            {
                name = Loc.Get(BuildingNameKey(card.Building));
                purpose = Loc.Get(PlacePurposeKey(card.Building));
            }
            else if (research != KingsProduct.None)
            {
                name = Loc.Get(ResearchNameKey(research));
                purpose = null;
            }
            else
            {
                name = Loc.Get(CommandNameKey(card.Command));
                purpose = Loc.Get(CommandPurposeKey(card.Command));
            }
            string text = purpose == null ? name : name + "\n" + purpose;
            return block == KingsSlotBlock.None ? text : text + "\n" + ReasonText(block, needs);
        }
    }
}
