/*
 * Holds the console's resource counters, upgrade levels, production queue and a nine-slot command
 * card. The card is always rebuilt as a whole. UnitCard, WorkerBuildCard and BuildingCard each
 * start with ClearCard and then fill chosen slots through Set, SetTrain or SetPlace. Any slot they
 * skip is left as a default slot rather than still showing the previous card's command.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Everything the console draws from, plus the actions it can run.
    /// </summary>
    public sealed class SpaceRtsConsoleState
    {
        public const int QueueSize = 5;

        public int Crystals = 50;
        public int SupplyUsed = 4;
        public int SupplyMax = 10;
        public int ClockSeconds = -1;

        public int WeaponsLevel;
        public int ArmourLevel;

        /// <summary>
        /// Card has a fixed nine slots, addressed 0 to 8. A slot index outside that range throws in
        /// Set, SetTrain and SetPlace.
        /// </summary>
        public readonly SpaceRtsCommandSlot[] Card = new SpaceRtsCommandSlot[9];
        /// <summary>
        /// Queue always holds QueueSize entries whatever QueueCount says; no method in this class
        /// changes QueueCount or QueueProgress.
        /// </summary>
        public readonly SpaceRtsUnitKind[] Queue = new SpaceRtsUnitKind[QueueSize];
        public int QueueCount;
        public int QueueProgress;

        /// <summary>
        /// Every slot gets a newly constructed SpaceRtsCommandSlot, so a command, unit or building
        /// from an earlier card cannot linger.
        /// </summary>
        public void ClearCard()
        {
            for (int i = 0; i < Card.Length; i++)
            {
                Card[i] = new SpaceRtsCommandSlot();
            }
        }

        /// <summary>
        /// Replaces the whole slot, so a Unit or Building stored there earlier is dropped too.
        /// </summary>
        public void Set(int slot, SpaceRtsCommand command, char hotkey)
        {
            Card[slot] = new SpaceRtsCommandSlot { Command = command, Hotkey = hotkey };
        }

        /// <summary>
        /// Like Set, but the command is always Train and the unit is filled in.
        /// </summary>
        public void SetTrain(int slot, SpaceRtsUnitKind unit, char hotkey)
        {
            Card[slot] = new SpaceRtsCommandSlot { Command = SpaceRtsCommand.Train, Unit = unit, Hotkey = hotkey };
        }

        public void SetPlace(int slot, SpaceRtsBuildingKind building, char hotkey)
        {
            Card[slot] = new SpaceRtsCommandSlot { Command = SpaceRtsCommand.Place, Building = building, Hotkey = hotkey };
        }

        /// <summary>The card for a unit. Workers carry the build things.</summary>
        public void UnitCard(bool worker)
        {
            ClearCard();
            Set(0, SpaceRtsCommand.Move, 'M');
            Set(1, SpaceRtsCommand.Stop, 'P');
            Set(2, SpaceRtsCommand.Attack, 'T');
            Set(3, SpaceRtsCommand.Patrol, 'R');
            Set(4, SpaceRtsCommand.Hold, 'H');
            // Non-workers stop after slot 4, so slots 5 to 8 stay empty.
            if (worker)
            {
                Set(5, SpaceRtsCommand.Gather, 'G');
                Set(6, SpaceRtsCommand.Build, 'B');
                Set(7, SpaceRtsCommand.BuildAdvanced, 'V');
                Set(8, SpaceRtsCommand.ReturnCargo, 'C');
            }
        }

        /// <summary>A worker that has been handed the build command shows what it may
        /// put down, rather than its ordinary card.</summary>
        public void WorkerBuildCard()
        {
            ClearCard();
            SetPlace(0, SpaceRtsBuildingKind.HQ, 'Q');
            SetPlace(1, SpaceRtsBuildingKind.Supply, 'U');
            SetPlace(2, SpaceRtsBuildingKind.Barracks, 'R');
            SetPlace(3, SpaceRtsBuildingKind.Turret, 'T');
            // Cancel sits in slot 8, the same slot the production buildings use for it.
            Set(8, SpaceRtsCommand.Cancel, 'X');
        }

        /// <summary>The card for a building of this kind.</summary>
        public void BuildingCard(SpaceRtsBuildingKind kind)
        {
            ClearCard();

            // Every producing kind puts Rally in slot 6 and Cancel in slot 8, so those keys stay
            // in place across the HQ, Barracks, Factory and TechLab cards.
            switch (kind)
            {
                case SpaceRtsBuildingKind.HQ:
                    SetTrain(0, SpaceRtsUnitKind.Worker, 'E');
                    Set(6, SpaceRtsCommand.Rally, 'Y');
                    Set(8, SpaceRtsCommand.Cancel, 'X');
                    break;
                case SpaceRtsBuildingKind.Barracks:
                    SetTrain(0, SpaceRtsUnitKind.Trooper, 'T');
                    SetTrain(1, SpaceRtsUnitKind.Heavy, 'H');
                    Set(6, SpaceRtsCommand.Rally, 'Y');
                    Set(8, SpaceRtsCommand.Cancel, 'X');
                    break;
                case SpaceRtsBuildingKind.Factory:
                    SetTrain(0, SpaceRtsUnitKind.Skimmer, 'K');
                    SetTrain(1, SpaceRtsUnitKind.SiegeWalker, 'G');
                    Set(6, SpaceRtsCommand.Rally, 'Y');
                    Set(8, SpaceRtsCommand.Cancel, 'X');
                    break;
                case SpaceRtsBuildingKind.TechLab:
                    Set(0, SpaceRtsCommand.UpgradeWeapons, 'P');
                    Set(1, SpaceRtsCommand.UpgradeArmour, 'R');
                    Set(6, SpaceRtsCommand.Rally, 'Y');
                    Set(8, SpaceRtsCommand.Cancel, 'X');
                    break;
                // The turret leaves slot 0 empty and puts Stop and Attack in slots 1 and 2, where
                // UnitCard puts them.
                case SpaceRtsBuildingKind.Turret:
                    Set(1, SpaceRtsCommand.Stop, 'P');
                    Set(2, SpaceRtsCommand.Attack, 'T');
                    break;
                // Supply, and any kind with no case here, ends with all nine slots cleared.
                case SpaceRtsBuildingKind.Supply:
                    break;
            }
        }
    }
}
