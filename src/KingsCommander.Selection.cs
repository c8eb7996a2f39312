/*
 * Handles a GLXY player's picking, selection and command card, and turns secondary clicks into sim
 * orders. Selected ids live in selection, selectionCount and selectionKind; click and box picks
 * are collected in bufferA before SetSelection takes them, and smart orders sort workers in
 * bufferB. RefreshCard lays out card from Mode and the selection; BlockOf says why a slot cannot
 * act, and both the card's Disabled flags and SlotBlock use it, so a greyed slot and its stated
 * reason match. AfterTick runs after each sim tick and drops selected ids that are gone before the
 * view is told of the change.
 */
using System;

namespace InternetCafeIdle
{
    // The commander's selection, smart orders and command card.
    public sealed partial class KingsCommander
    {
        /// <summary>How close to a unit, in pixels, a click must land to pick it.</summary>
        private const int PickRadiusPx = 10;

        /// <summary>
        /// After each sim tick: the activity clock runs, the dead leave the selection, and the
        /// crowning of this player's king is announced.
        /// </summary>
        public void AfterTick()
        {
            // ActiveTicks grows only on ticks that fall within ActiveWindowTicks of the last
            // activity, so idle stretches are not counted.
            if (ticksSinceActivity < ActiveWindowTicks) ActiveTicks++;
            // Stops at int.MaxValue so a long idle spell cannot wrap negative and make the player
            // count as active again.
            if (ticksSinceActivity < int.MaxValue) ticksSinceActivity++;

            // Scans this tick's events; a finished Coronation for this player raises the crowned
            // message, with a fresh messageSerial number and messageTime restarted at
            // MessageSeconds.
            for (int i = 0; i < Sim.EventCount; i++)
            {
                ref readonly KingsSimEvent ev = ref Sim.Event(i);
                if (ev.Kind == SpaceRtsSimEventKind.UpgradeCompleted && ev.Player == Player && ev.Value == (int)KingsProduct.Coronation)
                {
                    messageResult = KingsCommandResult.Ok;
                    messageCrowned = true;
                    messageSerial++;
                    messageTime = MessageSeconds;
                }
            }

            // Compacts the selection in place, with n as the write index, so survivors keep their
            // order; ids [5, 9, 12] with 9 gone become [5, 12] and n = 2.
            int n = 0;
            for (int i = 0; i < selectionCount; i++)
            {
                int slot;
                // A foreign pick stays while it lives; an own one also leaves when it changes hands.
                if (Sim.TryGetSlot(selection[i], out slot) && (selectionKind == SelectionKind.Foreign || Sim.Entity(slot).Owner == Player))
                    selection[n++] = selection[i];
            }
            // The view is told only when at least one id was dropped.
            if (n == selectionCount) return;
            selectionCount = n;
            // An empty selection also leaves any targeting or placement mode, since those modes
            // act on the selection.
            if (n == 0)
            {
                selectionKind = SelectionKind.None;
                Mode = SpaceRtsCommanderMode.Normal;
                placeValid = false;
            }
            View.SetSelection(selection, selectionCount);
        }

        /// <summary>Why a card slot cannot act now, and the building it waits for.</summary>
        public KingsSlotBlock SlotBlock(int slot, out SpaceRtsBuildingKind needs)
        {
            // needs means something only when the result is NeedsBuilding; otherwise it stays HQ.
            needs = SpaceRtsBuildingKind.HQ;
            // The card is rebuilt first so the slot is judged against the current mode and
            // selection; an out-of-range slot reports no block.
            RefreshCard();
            if (slot < 0 || slot >= card.Length) return KingsSlotBlock.None;
            return BlockOf(card[slot], out needs);
        }

        private KingsSlotBlock BlockOf(KingsCommandSlot s, out SpaceRtsBuildingKind needs)
        {
            needs = SpaceRtsBuildingKind.HQ;
            ref readonly KingsPlayerState me = ref Sim.Player(Player);
            KingsProduct product = KingsProduct.None;
            int gold = 0, wood = 0, requires = 0;
            // Commands that cost nothing return early with their own reason; trains, researches
            // and builds fall through to the shared requirement and cost checks.
            switch (s.Command)
            {
                case KingsCommand.Train:
                    product = KingsSimStats.ProductOf(s.Unit);
                    break;
                case KingsCommand.Coronation:
                case KingsCommand.UpgradeWeapons:
                case KingsCommand.UpgradeArmour:
                    // A research already owned reports Done and one in progress UnderWay, both
                    // before cost, so it never shows as unaffordable.
                    product = ResearchProduct(s.Command);
                    if (product == KingsProduct.Coronation ? me.Crowned
                        : product == KingsProduct.UpgradeWeapons ? me.WeaponsLevel > 0 : me.ArmourLevel > 0) return KingsSlotBlock.Done;
                    if (product == KingsProduct.Coronation ? me.ResearchingCoronation
                        : product == KingsProduct.UpgradeWeapons ? me.ResearchingWeapons : me.ResearchingArmour) return KingsSlotBlock.UnderWay;
                    break;
                case KingsCommand.Build:
                    // Outside the build menu and placement, the Build slot only opens the menu, so
                    // it is never blocked there.
                    if (Mode != SpaceRtsCommanderMode.BuildMenu && Mode != SpaceRtsCommanderMode.Place) return KingsSlotBlock.None;
                    KingsBuildingStats bs = KingsSimStats.Building(me.Faction, s.Building);
                    gold = bs.Cost;
                    wood = bs.Wood;
                    requires = bs.Requires;
                    break;
                case KingsCommand.ReturnCargo:
                    // Blocked only when no selected worker is carrying anything.
                    return CountWorkers(cardScratch, true) == 0 ? KingsSlotBlock.NoCargo : KingsSlotBlock.None;
                case KingsCommand.Cancel:
                    // Cancel is blocked only in Normal mode with no building queue to cancel; in
                    // any other mode it can leave that mode.
                    return Mode == SpaceRtsCommanderMode.Normal && QueuedBuilding() < 0 ? KingsSlotBlock.NothingQueued : KingsSlotBlock.None;
                default:
                    return KingsSlotBlock.None;
            }
            // Trains and researches take cost and requirements from the product tables; builds
            // keep the figures read above.
            if (product != KingsProduct.None)
            {
                gold = KingsSimStats.Cost(me.Faction, product);
                wood = KingsSimStats.WoodCost(me.Faction, product);
                requires = KingsSimStats.Requires(me.Faction, product);
            }
            // have is a mask of this player's complete building kinds; the first six kinds are
            // tested in enum order and the first required one missing is named, so needing a
            // barracks that is not yet finished gives NeedsBuilding with needs = Barracks.
            int have = Sim.CompleteMask(Player);
            for (int k = 0; k < 6; k++)
            {
                if ((requires & KingsSimStats.Req((SpaceRtsBuildingKind)k)) != 0 && (have & KingsSimStats.Req((SpaceRtsBuildingKind)k)) == 0)
                {
                    needs = (SpaceRtsBuildingKind)k;
                    return KingsSlotBlock.NeedsBuilding;
                }
            }
            // Requirement bits still unmet once every building kind is present are reported as the
            // crown; gold is checked before wood, so a slot short of both reports Gold.
            if (!KingsSimStats.HasAll(have, requires)) return KingsSlotBlock.NeedsCoronation;
            if (me.Crystals < gold) return KingsSlotBlock.Gold;
            if (me.Wood < wood) return KingsSlotBlock.Wood;
            return KingsSlotBlock.None;
        }

        /// <summary>Lays out the card for the mode and the selection.</summary>
        private void RefreshCard()
        {
            // Every slot is cleared so nothing from the previous layout lingers.
            for (int s = 0; s < card.Length; s++) card[s] = default(KingsCommandSlot);
            // One Build slot per BuildOrder entry in that order, with the kind being placed shown
            // pressed, and Cancel in its own slot.
            if (Mode == SpaceRtsCommanderMode.BuildMenu || Mode == SpaceRtsCommanderMode.Place)
            {
                for (int i = 0; i < BuildOrder.Length; i++)
                {
                    SpaceRtsBuildingKind k = BuildOrder[i];
                    card[i] = new KingsCommandSlot
                    {
                        Command = KingsCommand.Build, Building = k, Hotkey = BuildHotkey(k),
                        Pressed = Mode == SpaceRtsCommanderMode.Place && placeKind == k
                    };
                }
                Set(CancelSlot, KingsCommand.Cancel, CancelHotkey, false);
            }
            else if (selectionKind == SelectionKind.Units)
            {
                // Move, Stop and Attack are always offered to units; the pressed flag shows which
                // targeting mode is live.
                Set(0, KingsCommand.Move, 'G', Mode == SpaceRtsCommanderMode.TargetMove);
                Set(1, KingsCommand.Stop, StopHotkey, false);
                Set(2, KingsCommand.Attack, AttackHotkey, Mode == SpaceRtsCommanderMode.TargetAttack);
                // Worker commands appear only when the selection holds at least one worker; slot 8
                // opens the build menu through PressSlot.
                if (CountWorkers(cardScratch, false) > 0)
                {
                    Set(3, KingsCommand.Gather, 'H', Mode == SpaceRtsCommanderMode.TargetGather);
                    Set(4, KingsCommand.ReturnCargo, DeliverHotkey, false);
                    Set(5, KingsCommand.Repair, 'F', Mode == SpaceRtsCommanderMode.TargetRepair);
                    Set(8, KingsCommand.Build, 'B', false);
                }
            }
            else if (selectionKind == SelectionKind.Buildings && selectionCount > 0 && Sim.TryGetSlot(selection[0], out int b))
            {
                // The card follows the first selected building; an unfinished one offers only
                // Cancel, and Rally appears only on the three kinds that train.
                ref readonly KingsEntity e = ref Sim.Entity(b);
                if (e.Complete)
                {
                    switch (e.Building)
                    {
                        case SpaceRtsBuildingKind.HQ:
                            Train(0, SpaceRtsUnitKind.Worker, 'L');
                            Set(1, KingsCommand.Coronation, 'K', false);
                            break;
                        case SpaceRtsBuildingKind.Barracks:
                            Train(0, SpaceRtsUnitKind.Trooper, 'B');
                            Train(1, SpaceRtsUnitKind.Heavy, 'N');
                            Set(3, KingsCommand.UpgradeWeapons, 'U', false);
                            Set(4, KingsCommand.UpgradeArmour, 'I', false);
                            break;
                        case SpaceRtsBuildingKind.Factory:
                            Train(0, SpaceRtsUnitKind.Skimmer, 'Y');
                            Train(1, SpaceRtsUnitKind.SiegeWalker, 'E');
                            break;
                    }
                    if (e.Building == SpaceRtsBuildingKind.HQ || e.Building == SpaceRtsBuildingKind.Barracks || e.Building == SpaceRtsBuildingKind.Factory)
                        Set(RallySlot, KingsCommand.Rally, RallyHotkey, Mode == SpaceRtsCommanderMode.TargetRally);
                }
                Set(CancelSlot, KingsCommand.Cancel, CancelHotkey, false);
            }
            // Cancel is never greyed; pressing it with nothing to cancel rejects with NothingToDo
            // instead.
            for (int s = 0; s < card.Length; s++)
            {
                if (card[s].Command == KingsCommand.None || card[s].Command == KingsCommand.Cancel) continue;
                card[s].Disabled = BlockOf(card[s], out _) != KingsSlotBlock.None;
            }
        }

        private void Train(int slot, SpaceRtsUnitKind unit, char hotkey)
        {
            card[slot] = new KingsCommandSlot { Command = KingsCommand.Train, Unit = unit, Hotkey = hotkey };
        }

        /// <summary>A card slot is pressed, by click or by its letter.</summary>
        private void PressSlot(int slot)
        {
            slotPressedThisFrame = true;
            // Taken by value: SlotBlock below rebuilds card, but s still names the pressed slot.
            KingsCommandSlot s = card[slot];
            sounds.UiClick();
            switch (s.Command)
            {
                case KingsCommand.Move: Mode = SpaceRtsCommanderMode.TargetMove; break;
                case KingsCommand.Attack: Mode = SpaceRtsCommanderMode.TargetAttack; break;
                case KingsCommand.Gather: Mode = SpaceRtsCommanderMode.TargetGather; break;
                case KingsCommand.Repair: Mode = SpaceRtsCommanderMode.TargetRepair; break;
                case KingsCommand.Rally: Mode = SpaceRtsCommanderMode.TargetRally; break;
                case KingsCommand.Stop: IssueOn(SpaceRtsSimCommandKind.Stop, selection, selectionCount, 0, 0, 0); break;
                case KingsCommand.ReturnCargo: ReturnCargo(); break;
                case KingsCommand.Train: TrainProduct(KingsSimStats.ProductOf(s.Unit)); break;
                case KingsCommand.Coronation:
                case KingsCommand.UpgradeWeapons:
                case KingsCommand.UpgradeArmour:
                    TrainProduct(ResearchProduct(s.Command));
                    break;
                case KingsCommand.Build:
                    // From the unit card the Build slot only opens the menu; inside the menu the
                    // same command starts placement of that kind.
                    if (Mode == SpaceRtsCommanderMode.Normal)
                    {
                        Mode = SpaceRtsCommanderMode.BuildMenu;
                        break;
                    }
                    KingsSlotBlock block = SlotBlock(slot, out _);
                    // Placement starts only when nothing blocks; Gold maps to NotEnoughCrystals,
                    // Wood to NotEnoughWood, and any other block to MissingRequirement.
                    if (block == KingsSlotBlock.None)
                    {
                        placeKind = s.Building;
                        Mode = SpaceRtsCommanderMode.Place;
                    }
                    else Reject(block == KingsSlotBlock.Gold ? KingsCommandResult.NotEnoughCrystals
                        : block == KingsSlotBlock.Wood ? KingsCommandResult.NotEnoughWood : KingsCommandResult.MissingRequirement);
                    break;
                case KingsCommand.Cancel:
                    // If CancelMode reports true the press ends there; only otherwise is a
                    // building's queue or construction cancelled.
                    if (CancelMode()) break;
                    int b = QueuedBuilding();
                    if (b < 0)
                    {
                        Reject(KingsCommandResult.NothingToDo);
                        break;
                    }
                    // The selected building's id goes through the one-element buffer so Make gets
                    // an id list of length one.
                    one[0] = Sim.Entity(b).Id;
                    KingsSimCommand c = KingsSimCommand.Make(SpaceRtsSimCommandKind.Cancel, Player, one, 1);
                    // The last item queued goes first; an unfinished building is pulled down.
                    c.QueueSlot = Sim.Entity(b).Complete ? Sim.Entity(b).QueueCount - 1 : -1;
                    Record(SpaceRtsSimCommandKind.Cancel, Sim.Issue(in c));
                    break;
            }
        }

        /// <summary>
        /// Reused single-id buffer for orders aimed at one entity.
        /// </summary>
        private readonly int[] one = new int[1];
        /// <summary>Scratch for the card's own checks, apart from the order buffers.</summary>
        private readonly int[] cardScratch = new int[MaxSelection];

        /// <summary>The id under a world pixel: a unit first, then a building, then a node; 0 for none.</summary>
        private int Pick(int wx, int wy)
        {
            // Pixels become the sim's fixed-point units so distances compare with entity
            // positions.
            int fx = KingsFx.FromPx(wx), fy = KingsFx.FromPx(wy);
            int best = 0;
            long bestD = long.MaxValue;
            for (int s = 0; s < Sim.EntityHighWater; s++)
            {
                ref readonly KingsEntity e = ref Sim.Entity(s);
                // Own entities always count; foreign ones only when IsVisibleForeign allows.
                if (e.Class == SpaceRtsEntityClass.None || (e.Owner != Player && !IsVisibleForeign(in e))) continue;
                long d = KingsFx.DistSq(e.X, e.Y, fx, fy);
                if (e.Class == SpaceRtsEntityClass.Building)
                {
                    // A building is hit when the point lies in its footprint square; half is
                    // footprint * TileFx / 2, so a 2-tile footprint reaches one tile each side of
                    // its centre.
                    int half = KingsSimStats.Building(e.Faction, e.Building).Footprint * KingsFx.TileFx / 2;
                    if (Math.Abs(e.X - fx) > half || Math.Abs(e.Y - fy) > half) continue;
                    // Buildings come after any unit standing over them.
                    d += 1L << 40;
                }
                else if (d > (long)KingsFx.FromPx(PickRadiusPx) * KingsFx.FromPx(PickRadiusPx)) continue;
                // Nearest hit wins; because buildings carry 2^40 extra, any unit inside the pick
                // radius beats a building under it.
                if (d < bestD)
                {
                    bestD = d;
                    best = e.Id;
                }
            }
            // Nodes are tried only when no entity was hit; empty nodes and unexplored tiles are
            // skipped, and a hit must land within half a tile of the node's centre.
            if (best != 0) return best;
            KingsFog fog = Sim.Vision(Player);
            for (int n = 0; n < Sim.NodeCount; n++)
            {
                ref readonly KingsResourceNode node = ref Sim.Node(n);
                if (node.Amount <= 0 || fog.Get(node.TileX, node.TileY) == KingsFog.Unexplored) continue;
                if (Math.Abs(node.X - fx) <= KingsFx.TileFx / 2 && Math.Abs(node.Y - fy) <= KingsFx.TileFx / 2) return node.Id;
            }
            return 0;
        }

        private void ClickSelect(bool additive)
        {
            int wx, wy;
            // Picks at the point where the button went down, not where it was released.
            ScreenToWorld(pressX, pressY, out wx, out wy);
            int id = Pick(wx, wy);
            int slot;
            if (id == 0 || !Sim.TryGetSlot(id, out slot))
            {
                if (!additive) ClearSelection();
                return;
            }
            ref readonly KingsEntity e = ref Sim.Entity(slot);
            // A double click is the same id picked again within DoubleClickSeconds; the click is
            // recorded either way so a third click can pair with the second.
            bool doubleClick = id == lastClickId && clock - lastClickTime <= DoubleClickSeconds;
            lastClickId = id;
            lastClickTime = clock;
            // A foreign pick always replaces the selection with that one entity, even when
            // additive.
            if (e.Owner != Player)
            {
                bufferA[0] = id;
                SetSelection(bufferA, 1, SelectionKind.Foreign);
                return;
            }
            SelectionKind kind = e.Class == SpaceRtsEntityClass.Unit ? SelectionKind.Units : SelectionKind.Buildings;
            if (doubleClick && kind == SelectionKind.Units)
            {
                // A double click takes every own unit of that kind in view.
                int n = 0;
                // Collects own units of the clicked kind whose screen position lies in the world
                // view, up to MaxSelection.
                for (int s = 0; s < Sim.EntityHighWater && n < MaxSelection; s++)
                {
                    ref readonly KingsEntity o = ref Sim.Entity(s);
                    if (o.Class != SpaceRtsEntityClass.Unit || o.Owner != Player || o.Unit != e.Unit) continue;
                    WorldToScreen(KingsFx.ToPx(o.X), KingsFx.ToPx(o.Y), out int sx, out int sy);
                    if (InWorld(sx, sy)) bufferA[n++] = o.Id;
                }
                SetSelection(bufferA, n, kind);
                return;
            }
            // An additive click toggles the id, but only into a selection of the same kind, and
            // for buildings only the same building kind; otherwise it replaces the selection.
            if (additive && selectionKind == kind && (kind == SelectionKind.Units || SameBuildingKind(selection[0], id)))
            {
                if (!RemoveFromSelection(id)) AddToSelection(id);
                if (selectionCount == 0) selectionKind = SelectionKind.None;
                SelectionChanged();
                return;
            }
            bufferA[0] = id;
            SetSelection(bufferA, 1, kind);
        }

        private void BoxSelect(bool additive)
        {
            int x0, y0, x1, y1;
            // Corners are ordered so a drag in any direction gives x0 <= x1 and y0 <= y1.
            ScreenToWorld(Math.Min(pressX, pointerX), Math.Min(pressY, pointerY), out x0, out y0);
            ScreenToWorld(Math.Max(pressX, pointerX), Math.Max(pressY, pointerY), out x1, out y1);
            int n = 0;
            // Only own units are boxed, never buildings, up to MaxSelection.
            for (int s = 0; s < Sim.EntityHighWater && n < MaxSelection; s++)
            {
                ref readonly KingsEntity e = ref Sim.Entity(s);
                if (e.Class != SpaceRtsEntityClass.Unit || e.Owner != Player) continue;
                int px = KingsFx.ToPx(e.X), py = KingsFx.ToPx(e.Y);
                if (px >= x0 && px <= x1 && py >= y0 && py <= y1) bufferA[n++] = e.Id;
            }
            // An additive box joins an existing unit selection; otherwise a non-empty box replaces
            // it, an empty plain box clears it, and an empty additive box leaves it as it was.
            if (additive && selectionKind == SelectionKind.Units)
            {
                for (int i = 0; i < n; i++) AddToSelection(bufferA[i]);
                SelectionChanged();
            }
            else if (n > 0) SetSelection(bufferA, n, SelectionKind.Units);
            else if (!additive) ClearSelection();
        }

        /// <summary>
        /// The secondary-button order: rally for buildings; for units, harvest a node, deliver to
        /// a drop-off, mend an own building, strike a foe, or else walk to the point.
        /// </summary>
        private void SmartOrder(int wx, int wy, int pick)
        {
            // Orders go only to an own, non-empty selection.
            if (!SelectionIsOwn || selectionCount == 0) return;
            if (selectionKind == SelectionKind.Buildings)
            {
                IssueRally(wx, wy, pick);
                return;
            }
            int slot;
            // The checks run in priority order: harvest a node, attack a foreign target, deliver
            // to a drop-off, repair, and finally move; the first that applies ends the order.
            if (pick != 0 && KingsSim.IsCrystalId(pick) && CountWorkers(bufferB, false) > 0)
            {
                if (SplitOrder(SpaceRtsSimCommandKind.Gather, pick, false, wx, wy) == KingsCommandResult.Ok)
                    SetMarker(SpaceRtsMarkerKind.Gather, wx, wy);
                return;
            }
            if (pick != 0 && Sim.TryGetSlot(pick, out slot))
            {
                ref readonly KingsEntity t = ref Sim.Entity(slot);
                // Any entity not owned by this player is attacked by the whole selection.
                if (t.Owner != Player)
                {
                    if (IssueOn(SpaceRtsSimCommandKind.Attack, selection, selectionCount, pick, 0, 0) == KingsCommandResult.Ok)
                        SetMarker(SpaceRtsMarkerKind.Attack, wx, wy);
                    return;
                }
                // A complete building that takes some worker's cargo gets a delivery, sent as
                // Gather with the delivery flag set.
                if (t.Class == SpaceRtsEntityClass.Building && t.Complete && CountCarriersFor(t.Building, bufferB) > 0)
                {
                    SplitOrder(SpaceRtsSimCommandKind.Gather, pick, true, wx, wy);
                    return;
                }
                if (NeedsRepair(in t) && CountWorkers(bufferB, false) > 0)
                {
                    SplitOrder(SpaceRtsSimCommandKind.Repair, pick, false, wx, wy);
                    return;
                }
            }
            // The move marker is shown only when the sim accepts the order.
            if (IssuePoint(SpaceRtsSimCommandKind.Move, wx, wy) == KingsCommandResult.Ok)
                SetMarker(SpaceRtsMarkerKind.Move, wx, wy);
        }

        /// <summary>The selection's carriers whose cargo that building takes: the keep takes both, the sawpit wood.</summary>
        private int CountCarriersFor(SpaceRtsBuildingKind building, int[] into)
        {
            // CountWorkers fills into with carrying workers; the loop then keeps in place, in
            // order, only those whose cargo this building takes.
            int n = CountWorkers(into, true), m = 0;
            for (int i = 0; i < n; i++)
            {
                int slot;
                Sim.TryGetSlot(into[i], out slot);
                if (KingsSim.TakesCargo(building, CargoOf(in Sim.Entity(slot)))) into[m++] = into[i];
            }
            return m;
        }

        /// <summary>The nearest complete own building that takes this carrier's cargo; 0 for none.</summary>
        private int NearestDropOff(int carrierId)
        {
            int slot;
            if (!Sim.TryGetSlot(carrierId, out slot)) return 0;
            ref readonly KingsEntity c = ref Sim.Entity(slot);
            KingsResource cargo = CargoOf(in c);
            int best = 0;
            long bestD = long.MaxValue;
            // A full scan of entities, keeping the one at least squared distance; the result stays
            // 0 when nothing takes the cargo.
            for (int s = 0; s < Sim.EntityHighWater; s++)
            {
                ref readonly KingsEntity b = ref Sim.Entity(s);
                if (b.Class != SpaceRtsEntityClass.Building || b.Owner != Player || !b.Complete || !KingsSim.TakesCargo(b.Building, cargo)) continue;
                long d = KingsFx.DistSq(c.X, c.Y, b.X, b.Y);
                if (d < bestD)
                {
                    bestD = d;
                    best = b.Id;
                }
            }
            return best;
        }
    }
}
