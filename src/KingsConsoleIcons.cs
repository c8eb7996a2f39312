/*
 * Builds and caches a library of small indexed pixel-art pictures for a command console, and maps
 * commands, command slots, unit kinds, building kinds and products onto indices in that library.
 * On the first call to Get, every index from 0 to Count-1 is drawn onto a fresh 40×30 Canvas by
 * Draw, which hands off to one drawing routine per picture. Those routines build shapes from
 * stamped character rows, lines, rectangles and discs, and each character becomes a palette index
 * through Colour. Canvas.ToSprite then trims the drawing to its inked bounds plus a one-pixel
 * margin and rings the silhouette in index 1 before the sprite is cached. The For* lookups return
 * -1 for values they do not map, and Get cannot index with that.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The command console's pictograms, drawn in the game's own visual language: a hard
    /// one-pixel ink outline on every edge, iron up top, painted ruling beneath, no
    /// dithering, nothing in between. The library is indexed rather than per named command,
    /// so that commands, units, buildings and products can all look up the same pictures.
    /// </summary>
    public static class KingsConsoleIcons
    {
        // The library. Slot icons first, then the units and buildings; the pips and the
        // purse after, since they ride the surfaces rather than the grid.
        public const int Move = 0, Stop = 1, Attack = 2, Patrol = 3, Hold = 4, Gather = 5,
            ReturnCargo = 6, Build = 7, BuildAdvanced = 8, Repair = 9, Cancel = 10,
            Rally = 11, UpgradeWeapons = 12, UpgradeArmour = 13, Coronation = 14,
            UnitLabourer = 15, UnitBillman = 16, UnitBanneret = 17, UnitYewman = 18,
            UnitPetrary = 19, BuildingKeep = 20, BuildingCottage = 21, BuildingMusterHall = 22,
            BuildingWrightsYard = 23, BuildingSawpit = 24, BuildingBeaconTower = 25,
            ResGold = 26, ResWood = 27, ResPopulation = 28, StatWeapon = 29,
            StatArmour = 30, StatHealth = 31, Plus = 32, Count = 33;

        // The same purse and cottage answer for the crystal and the supply.
        public const int ResCrystal = ResGold;
        /// <summary>
        /// Aliases share an index, so Get(ResCrystal) and Get(ResGold) return the very same cached
        /// sprite object, and likewise for ResSupply and ResPopulation. Draw only needs cases for
        /// the underlying indices.
        /// </summary>
        public const int ResSupply = ResPopulation;

        /// <summary>
        /// The sprite cache, indexed by the constants above and sized Count. It stays null until
        /// the first Get and is never rebuilt or cleared afterwards.
        /// </summary>
        static SpaceRtsSprite[] icons;

        /// <summary>
        /// Every icon is authored once on first ask and kept, so the library is not
        /// redrawn each time the console is.
        /// </summary>
        public static SpaceRtsSprite Get(int id)
        {
            // The whole library is built in a single pass on first use, not one icon per request,
            // so the first call pays for all Count drawings.
            if (icons == null)
            {
                // The array is filled through a local and only assigned to icons once every slot
                // holds a sprite. That way the null check above never sees a partly built cache.
                var all = new SpaceRtsSprite[Count];
                for (int i = 0; i < Count; i++)
                {
                    // Every icon gets its own 40×30 canvas, whose pixels start as 0, the empty
                    // value. Any drawing that reaches past these bounds is clipped by Canvas.P and
                    // never wraps.
                    var canvas = new Canvas(40, 30);
                    // Draw has a case for each index from 0 to Count-1. An index it did not handle
                    // would leave the canvas blank, and ToSprite would turn that into a 1×1 empty
                    // sprite.
                    Draw(i, canvas);
                    // The canvas is thrown away after conversion. Only the trimmed, outlined
                    // sprite is kept.
                    all[i] = canvas.ToSprite();
                }

                // After this assignment the array is only read, so each id maps to one sprite
                // object for the rest of the run.
                icons = all;
            }

            // id must lie in 0 to Count-1. The -1 returned by the For* lookups for unmapped
            // values, or any other out-of-range id, throws IndexOutOfRangeException here, so
            // callers have to check before asking.
            return icons[id];
        }

        /// <summary>
        /// One orders verb, one pictogram, whoever the selection is and wherever the
        /// slot lies: Train and Place are not fixed slots at all but whichever unit or work
        /// the slot names, and they look up by that rather than across it. Every other verb
        /// maps simply, the Command enum's order the library's.
        /// </summary>
        public static int ForSlot(KingsCommandSlot slot)
        {
            // The choice depends only on the slot's Command. Unit and Building are read only for
            // Train and Place, so their values on any other slot have no effect.
            switch (slot.Command)
            {
                // Train takes its picture from the unit being trained. For example, a Train slot
                // naming Heavy returns UnitBanneret, which is 17.
                case KingsCommand.Train:
                    return ForUnit(slot.Unit);
                case KingsCommand.Place:
                    return ForBuilding(slot.Building);
                default:
                    // Every other command goes through ForCommand. Train and Place never get
                    // there, and ForCommand has no case for them: it would return -1.
                    return ForCommand(slot.Command);
            }
        }

        /// <summary>
        /// Maps each listed command one to one onto the constant of the same name, which covers
        /// indices 0 through 14.
        /// </summary>
        public static int ForCommand(KingsCommand command)
        {
            switch (command)
            {
                case KingsCommand.Move: return Move;
                case KingsCommand.Stop: return Stop;
                case KingsCommand.Attack: return Attack;
                case KingsCommand.Patrol: return Patrol;
                case KingsCommand.Hold: return Hold;
                case KingsCommand.Gather: return Gather;
                case KingsCommand.ReturnCargo: return ReturnCargo;
                case KingsCommand.Build: return Build;
                case KingsCommand.BuildAdvanced: return BuildAdvanced;
                case KingsCommand.Repair: return Repair;
                case KingsCommand.Cancel: return Cancel;
                case KingsCommand.Rally: return Rally;
                case KingsCommand.UpgradeWeapons: return UpgradeWeapons;
                case KingsCommand.UpgradeArmour: return UpgradeArmour;
                case KingsCommand.Coronation: return Coronation;
                // Any command not listed, including Train and Place, yields -1, which Get would
                // reject. Callers go through ForSlot or check for -1 first.
                default: return -1;
            }
        }

        /// <summary>
        /// The five unit kinds map onto the unit indices 15 through 19. Any other value gives -1.
        /// </summary>
        public static int ForUnit(SpaceRtsUnitKind unit)
        {
            switch (unit)
            {
                case SpaceRtsUnitKind.Worker: return UnitLabourer;
                case SpaceRtsUnitKind.Trooper: return UnitBillman;
                case SpaceRtsUnitKind.Heavy: return UnitBanneret;
                case SpaceRtsUnitKind.Skimmer: return UnitYewman;
                case SpaceRtsUnitKind.SiegeWalker: return UnitPetrary;
                default: return -1;
            }
        }

        /// <summary>
        /// The six building kinds map onto the building indices 20 through 25. Any other value
        /// gives -1.
        /// </summary>
        public static int ForBuilding(SpaceRtsBuildingKind building)
        {
            switch (building)
            {
                case SpaceRtsBuildingKind.HQ: return BuildingKeep;
                case SpaceRtsBuildingKind.Supply: return BuildingCottage;
                case SpaceRtsBuildingKind.Barracks: return BuildingMusterHall;
                case SpaceRtsBuildingKind.Factory: return BuildingWrightsYard;
                case SpaceRtsBuildingKind.TechLab: return BuildingSawpit;
                case SpaceRtsBuildingKind.Turret: return BuildingBeaconTower;
                default: return -1;
            }
        }

        /// <summary>
        /// Products share their pictures with units and upgrades. The five unit products give the
        /// same indices as ForUnit, and the three upgrade products give the same indices as the
        /// matching commands.
        /// </summary>
        public static int ForProduct(KingsProduct product)
        {
            switch (product)
            {
                // Worker here and Worker in ForUnit both land on UnitLabourer (15), so a queued
                // product and the unit it becomes show the same sprite.
                case KingsProduct.Worker: return UnitLabourer;
                case KingsProduct.Trooper: return UnitBillman;
                case KingsProduct.Heavy: return UnitBanneret;
                case KingsProduct.Skimmer: return UnitYewman;
                case KingsProduct.SiegeWalker: return UnitPetrary;
                // Upgrade and coronation products reuse the command pictures, so a research slot
                // and the product it queues look alike.
                case KingsProduct.UpgradeWeapons: return UpgradeWeapons;
                case KingsProduct.UpgradeArmour: return UpgradeArmour;
                case KingsProduct.Coronation: return Coronation;
                default: return -1;
            }
        }

        // A private alphabet: each letter of the stamps below names one step of one
        // palette ramp.
        static byte R(int ramp, int step)
        {
            // Step values differ from ramp to ramp. The result is whatever palette byte
            // KingsPalette gives for that ramp and step.
            return KingsPalette.RampIndex(ramp, step);
        }

        /// <summary>
        /// Translates one stamp or pen letter into a palette byte. Letters in upper and lower case
        /// are separate entries, usually a lighter and a darker step of the same ramp.
        /// </summary>
        static byte Colour(char c)
        {
            switch (c)
            {
                // 'k' writes index 1, the same value ToSprite uses for its silhouette ring. So
                // lines drawn in 'k' inside a picture match the outer outline.
                case 'k': return 1;
                case 'I': return R(1, 29);
                case 'S': return R(1, 23);
                case 's': return R(1, 16);
                case 'z': return R(1, 9);
                case 'x': return R(1, 3);
                case 'T': return R(2, 12);
                case 't': return R(2, 8);
                case 'u': return R(2, 4);
                case 'P': return R(18, 7);
                case 'p': return R(18, 5);
                case 'q': return R(18, 3);
                case 'G': return R(4, 13);
                case 'g': return R(4, 9);
                case 'o': return R(4, 5);
                case 'H': return R(17, 6);
                case 'h': return R(17, 3);
                case 'W': return R(3, 15);
                case 'w': return R(3, 10);
                case 'N': return R(5, 11);
                case 'n': return R(5, 5);
                case 'B': return R(7, 6);
                case 'b': return R(7, 4);
                case 'v': return R(7, 2);
                case 'R': return R(19, 5);
                case 'r': return R(19, 3);
                case 'm': return R(19, 1);
                case 'E': return R(16, 11);
                case 'e': return R(16, 6);
                case 'F': return R(13, 13);
                case 'f': return R(13, 8);
                case 'i': return R(6, 13);
                case 'c': return R(6, 8);
                // Any letter not listed, '.' included, gives 0, the empty value. Stamp skips '.',
                // but P with any other unknown letter writes 0 and so erases ink already there.
                default: return 0;
            }
        }

        /// <summary>
        /// Sends a library index to its drawing routine. Each routine draws at fixed coordinates
        /// from the top-left of the canvas, and ToSprite later removes the unused space, so the
        /// offsets only fix where parts sit relative to each other.
        /// </summary>
        static void Draw(int id, Canvas c)
        {
            // An id with no case draws nothing, which ToSprite turns into a 1×1 blank sprite.
            switch (id)
            {
                case Move: DrawGo(c); break;
                case Stop: DrawPortcullis(c); break;
                case Attack: DrawSword(c, 0, 0); break;
                case Patrol: DrawLantern(c); break;
                case Hold: DrawShield(c); break;
                case Gather: DrawAxeAndPick(c); break;
                case ReturnCargo: DrawSackAndLogs(c); break;
                case Build: DrawTrussAndMallet(c); break;
                case BuildAdvanced: DrawMasonry(c); break;
                case Repair: DrawMend(c); break;
                case Cancel: DrawCancel(c); break;
                case Rally: DrawBanner(c); break;
                case UpgradeWeapons: DrawAnvilSword(c); break;
                case UpgradeArmour: DrawMail(c); break;
                case Coronation: DrawCrown(c); break;
                case UnitLabourer: DrawLabourer(c); break;
                case UnitBillman: DrawBillman(c); break;
                case UnitBanneret: DrawBanneret(c); break;
                case UnitYewman: DrawYewman(c); break;
                case UnitPetrary: DrawPetrary(c); break;
                case BuildingKeep: DrawKeep(c); break;
                case BuildingCottage: DrawCottage(c); break;
                case BuildingMusterHall: DrawMusterHall(c); break;
                case BuildingWrightsYard: DrawYard(c); break;
                case BuildingSawpit: DrawSawpit(c); break;
                case BuildingBeaconTower: DrawBeacon(c); break;
                case ResGold: DrawCoin(c); break;
                case ResWood: DrawLogsSmall(c); break;
                case ResPopulation: DrawCottageSmall(c); break;
                case StatWeapon: DrawSwordSmall(c); break;
                case StatArmour: DrawShieldSmall(c); break;
                case StatHealth: DrawHeart(c); break;
                // The only picture drawn inline: a five-by-five cross in a single ramp step, which
                // after outlining becomes a 7×7 sprite.
                case Plus:
                    // The cross the upgrade bars and the fund bar wear.
                    c.Stamp(0, 0,
                        "..G..",
                        "..G..",
                        "GGGGG",
                        "..G..",
                        "..G..");
                    break;
            }
        }

        // ──────────────────────────────────────────────────────────────────────
        // The library, on a 40×30 canvas: every command the console offers.
        // ──────────────────────────────────────────────────────────────────────

        static void DrawGo(Canvas c)
        {
            // The pennant straining from its timber staff.
            c.Stamp(0, 0,
                "...........TTTTTTT....",
                "...........uuuuuuu....",
                "...........tTTTTTu....",
                "...........tTTTTTu....",
                "...........tTTTTTu....",
                "...........tTTTTTu....",
                "...........tTTTTTTu...",
                "...........tTTTTTTTu..",
                "..........ttTTTTTTTTu.",
                "..wwww...ttTTTTTTTTTTu",
                ".........tTTTTTTTTTTTu",
                "wwwwww...ttttttttttttu",
                ".........uuuuuuuuuuuuu",
                "..wwww...uuu.......uuu");
            // These two single steel pixels are drawn after the stamp, so they override what the
            // stamp placed at those cells. One of them lands on an empty '.' cell, the other
            // replaces a 't'.
            c.Rect(9, 9, 1, 1, 'S');
            c.Rect(8, 10, 1, 1, 'S');
        }

        static void DrawPortcullis(Canvas c)
        {
            // A slab of wrought bars between two iron ends: the Stop order as one shut.
            c.Stamp(0, 0,
                "SSSSSSSSSSSSSSSSSSSS",
                "szzzzzzzzzzzzzzzzzzz",
                "SsxIzxxIzxxIzxxIzxsz",
                "SsxIzxxIzxxIzxxIzxsz",
                "SsIIIIIIIIIIIIIIIIsz",
                "SsxIzxxIzxxIzxxIzxsz",
                "SsxIzxxIzxxIzxxIzxsz",
                "SsxIzxxIzxxIzxxIzxsz",
                "SsIIIIIIIIIIIIIIIIsz",
                "SsxIzxxIzxxIzxxIzxsz",
                "SsxIzxxIzxxIzxxIzxsz",
                "SsxIzxxIzxxIzxxIzxsz",
                "SsIIIIIIIIIIIIIIIIsz",
                "SsxIxxxIxxxIxxxIxxsz",
                "SsxSxxxSxxxSxxxSxxsz",
                "wwwwwwwwwwwwwwwwwwww");
        }

        /// <summary>
        /// ox and oy shift every part of the drawing together, so the sword can be placed anywhere
        /// on the canvas. Here it is only called with 0, 0.
        /// </summary>
        static void DrawSword(Canvas c, int ox, int oy)
        {
            // A ruled blade, the gilt guard across it and the timber grip with its pommel.
            c.Line(ox + 6, oy + 13, ox + 17, oy + 2, 'I');
            // Each stroke is built from parallel Bresenham lines offset by one pixel to the right
            // or below. The later line paints over the earlier one wherever they meet, which gives
            // a two-tone edge in place of a one-pixel stroke.
            c.Line(ox + 7, oy + 13, ox + 18, oy + 2, 'S');
            c.Line(ox + 7, oy + 14, ox + 18, oy + 3, 'z');
            // These tip pixels sit beyond the end of the blade lines, at (18..20, 0..1), to give a
            // point. They are drawn after the lines so their colours win.
            c.P(ox + 19, oy + 1, 'I');
            c.P(ox + 18, oy + 1, 'S');
            c.P(ox + 20, oy, 'I');
            // The guard runs down and to the right, across the blade's up-and-right direction. Its
            // second, 'o' line is drawn after the 'G' line and shades its lower edge.
            c.Line(ox + 2, oy + 11, ox + 8, oy + 17, 'G');
            c.Line(ox + 3, oy + 11, ox + 9, oy + 17, 'o');
            // The grip runs from the guard back toward the lower left, ending just above the
            // pommel.
            c.Line(ox + 2, oy + 18, ox + 5, oy + 15, 'T');
            c.Line(ox + 3, oy + 18, ox + 6, oy + 15, 'u');
            // A 2×2 gilt pommel at the lower-left end, with its lower-right pixel replaced by the
            // darker 'o' step.
            c.Rect(ox + 0, oy + 19, 2, 2, 'G');
            c.P(ox + 1, oy + 20, 'o');
        }

        static void DrawLantern(Canvas c)
        {
            // The lantern hung from its bracketed staff.
            c.Stamp(0, 0,
                ".TTTTTTTTTTTt..",
                ".u.........t...",
                "...........t...",
                "......S....t...",
                ".....SzS...u...",
                "...SSSSSSS.....",
                "...SxGGGxS.....",
                "...SxGPGxs.....",
                "...SxGPGxs.....",
                "...SxGGGxs.....",
                "...SxoGoxs.....",
                "...SSSSSSs.....",
                "....zzzzz......",
                "wwwwwwwwwwwwwww");
            // This bracket arm is drawn from right to left after the stamp. Bresenham handles the
            // reversed direction through sx = -1 and covers the same five cells (6 to 11 on row 3)
            // either way.
            c.Line(11, 3, 6, 3, 'z');
        }

        static void DrawShield(Canvas c)
        {
            // The heater escutcheon: a steel field, a white cross, iron at the rim.
            c.Stamp(0, 0,
                "SSSSSSSSSSSSSSS",
                "SBBBBBBWBBBBBbz",
                "SBBBBBBWBBBBBbz",
                "SBBBBBBWBBBBBbz",
                "SWWWWWWWWWWWWwz",
                "SBBBBBBWBBBBBbz",
                "SBBBBBBWBBBBBbz",
                ".SBBBBBWBBBBbz.",
                ".SbBBBBWBBBbbz.",
                "..SbBBBWBBbbz..",
                "...SbBBWBbbz...",
                "....SbBWbbz....",
                ".....SbWbz.....",
                "......SWz......",
                ".......z.......");
        }

        static void DrawAxeAndPick(Canvas c)
        {
            // The pick's iron hook on its timber shaft, and the axe head opposite.
            c.Line(19, 19, 6, 5, 'T');
            // The pick's shaft is drawn before its iron head is stamped, so the head stays on top
            // where they overlap. The axe below follows the same order.
            c.Line(20, 19, 7, 5, 'u');
            // The pick head is stamped at the origin over the upper-left end of the shaft. Its '.'
            // cells are skipped, so the shaft shows through them.
            c.Stamp(0, 0,
                "..SS..........",
                ".SIIS.........",
                "SIzzIS........",
                "Sz..zIS.......",
                "z....zISS.....",
                ".......IISS...",
                "........zzIS..",
                "..........zIS.",
                "...........zS.",
                "............z.");
            c.Line(2, 19, 15, 6, 'T');
            c.Line(3, 19, 16, 6, 'u');
            // The axe head sits at x 13 to 20, over the upper end of the second shaft, which ends
            // at (16, 6). It is drawn last, so it covers the pick's head wherever the two overlap.
            c.Stamp(13, 0,
                ".....SS.",
                "....SIIS",
                "...SIIIS",
                "..SIIIIS",
                ".SIIIIzS",
                "..SIIzzS",
                "...SzzS.",
                "....zS..");
        }

        static void DrawSackAndLogs(Canvas c)
        {
            // A tied sack and the logs beside it, end grain out.
            c.Stamp(0, 0,
                ".....t..t......",
                "......tt.......",
                ".....hHHh......",
                "....GgGGgG.....",
                "...hHGHHGHh....",
                "..hHHHHHHHHh...",
                ".hHHHHHHHHHHh..",
                ".hHHHHHHHHHhh..",
                ".hHHHHHHHHHhh..",
                ".hHHHHHHHHHhh..",
                ".hhHHHHHHHhhh..",
                "..hhhhhhhhhh...");
            // Three log ends are drawn after the sack, to its right: two side by side on row 9 and
            // one centred above them on row 4.
            LogEnd(c, 15, 9);
            LogEnd(c, 20, 9);
            LogEnd(c, 17, 4);
        }

        /// <summary>
        /// Draws one log end centred on (cx, cy). The 'u' disc of radius 2 leaves a dark rim about
        /// the 3×3 face. The centre and top-left pixels are then recoloured, and a three-pixel 'W'
        /// line is set three rows above the centre.
        /// </summary>
        static void LogEnd(Canvas c, int cx, int cy)
        {
            // The radius-2 disc covers the 5×5 square minus its four corners, 21 pixels in all,
            // because Disc accepts x²+y² up to r²+r.
            c.Disc(cx, cy, 2, 'u');
            // The 3×3 face covers the inner part of the disc. The ring left in 'u' is one pixel
            // wide, and two wide only at the mid-sides.
            c.Rect(cx - 1, cy - 1, 3, 3, 'p');
            c.P(cx, cy, 'q');
            c.P(cx - 1, cy - 1, 'P');
            // For a log at (17, 4) this writes row 1, which still lies inside the canvas. Any
            // centre with cy below 3 would lose this line to clipping.
            c.Line(cx - 1, cy - 3, cx + 1, cy - 3, 'W');
        }

        static void DrawTrussAndMallet(Canvas c)
        {
            // Timbers raised into a truss on a sill, and a mallet crossing it.
            c.Line(1, 17, 9, 7, 'T');
            c.Line(2, 17, 10, 7, 'u');
            c.Line(9, 7, 17, 17, 'T');
            c.Line(10, 7, 18, 17, 'u');
            // The sill is drawn after both rafters, so it covers their lower ends on rows 17 and
            // 18.
            c.Rect(0, 17, 20, 2, 'T');
            c.Rect(0, 19, 20, 1, 'u');
            // The king post and the tie beam are in the lighter 't' step and are drawn after the
            // rafters. So they sit on top where they cross the rafters' shading.
            c.Rect(9, 8, 2, 9, 't');
            c.Line(4, 13, 15, 13, 't');
            c.Line(13, 9, 21, 1, 'T');
            c.Line(14, 9, 22, 1, 'u');
            c.Stamp(17, 0,
                "..ttt.",
                ".tTTTu",
                "tTTTTu",
                "tTTTu.",
                ".uuu..");
        }

        static void DrawMasonry(Canvas c)
        {
            // Ashlar in its two courses, and the chisel above it.
            c.Stamp(0, 8,
                "SSSSSSSkSSSSSSSk",
                "sssssssksssssssk",
                "zzzzzzzkzzzzzzzk",
                "kkkkkkkkkkkkkkkk",  // the course line, ruled full across
                "SSSkSSSSSSSkSSSS",
                "ssskssssssskssss",
                "zzzkzzzzzzzkzzzz");
            // The chisel blade is two parallel lines, steel over shadow, running up and to the
            // right from just above the upper course. The handle stamp after it adds the timber
            // end at its lower left.
            c.Line(8, 6, 16, 0, 'S');
            c.Line(9, 6, 17, 0, 'z');
            c.Stamp(3, 3,
                "..TT",
                ".Tu.",
                "Tu..");
        }

        static void DrawMend(Canvas c)
        {
            // A beam bound with an iron band, and the hammer bringing the iron down on it.
            c.Rect(0, 10, 22, 6, 'T');
            c.Rect(0, 15, 22, 1, 'u');
            c.Line(0, 12, 21, 12, 't');
            c.Line(13, 10, 15, 15, 'u');
            c.Line(14, 10, 16, 15, 'k');
            c.Rect(8, 9, 4, 8, 'S');
            c.Rect(11, 9, 1, 8, 'z');
            c.P(9, 10, 'x');
            c.P(9, 15, 'x');
            c.P(17, 11, 'z');
            c.P(4, 14, 'z');
            c.Line(4, 7, 14, 0, 'T');
            c.Line(4, 8, 14, 1, 'u');
            c.Stamp(12, 0,
                "SSSSSS",
                "SIIIIz",
                "zzSzzz",
                "..S...");
        }

        static void DrawCancel(Canvas c)
        {
            // Two crossed bars in the wax red, shaded on one edge.
            for (int i = 0; i < 3; i++)
            {
                // i runs from 0 to 2, so each bar is three one-pixel diagonals wide, shifted right
                // by i. The third diagonal takes the darker 'r'. The second bar, drawn after the
                // first, covers it where they cross.
                c.Line(i, 0, 14 + i, 14, i == 2 ? 'r' : 'R');
                c.Line(14 + i, 0, i, 14, i == 2 ? 'r' : 'R');
            }
            // A deepest-red stroke along (k, k) for k from 1 to 14. It retraces the first bar's i
            // = 0 diagonal and, being drawn last, also crosses over the second bar at the centre.
            c.Line(1, 1, 14, 14, 'm');
        }

        static void DrawBanner(Canvas c)
        {
            // A banner on its timber rod, the finial gilt, set with the white cross.
            c.Rect(2, 2, 2, 18, 'T');
            // Painting the staff's right column darker after the 2-wide 'T' rect gives the
            // two-tone ruling used throughout, at the cost of one extra Rect.
            c.Rect(3, 2, 1, 18, 'u');
            c.Stamp(1, 0,
                ".G.",
                "GGo");
            c.Stamp(4, 3,
                "BBBBBBBBBBBb",
                "BBBBBWBBBBBb",
                "BBBBBWBBBBBb",
                "BBBWWWWWBBBb",
                "BBBBBWBBBBBb",
                "BBBBBWBBBBBb",
                "bBBBBBBBBBbv",
                "bbbbbbbbbbbv",
                "vb.vb.vb.vb.",
                "v..v..v..v..");
            c.Stamp(0, 20, "wwwwww");  // a shadow at the foot
        }

        static void DrawAnvilSword(Canvas c)
        {
            // An anvil with a sword laid across above it, the guard gilt and the sparks
            // flying.
            c.Stamp(0, 6,      // the horn and stock profile, lit above and shadowed below
                "zzSSSSSSSSSSSSSSSSSs.",
                ".zzsssssssssssssssss.",
                "...zzzsssssssssszz...",
                "......zsssssssz......",
                "......zssssssz.......",
                ".....zssssssssz......",
                "....zzzzzzzzzzzz.....");
            // The blade is a two-row rect whose lower row is then repainted 'S', leaving 'I' above
            // and 'S' below.
            c.Rect(1, 3, 18, 2, 'I');
            // This overwrite depends on coming after the 'I' rect. Reversing the two calls would
            // leave the blade a single colour.
            c.Rect(1, 4, 18, 1, 'S');
            c.Stamp(19, 2,
                "GG.",
                "Goo",
                "Goo",
                "GG.");
            // The grip sits right of the guard stamp (x 19 to 21), and the pommel follows at x 26
            // as two pixels: gilt over shadow.
            c.Rect(22, 3, 4, 2, 'T');
            c.P(26, 3, 'G');
            c.P(26, 4, 'o');
            c.P(5, 0, 'G');
            c.P(9, 1, 'G');
            c.P(13, 0, 'G');
        }

        static void DrawMail(Canvas c)
        {
            // A mail shirt belted at the waist.
            c.Stamp(0, 0,
                "....SSS.....SSS....",
                "..SSSzSSSSSSSzSSS..",
                ".SzSzSzSzSzSzSzSzS.",
                "SzSzSzSzSzSzSzSzSzS",
                "zSzSzSzSzSzSzSzSzSz",
                "SzSzSzSzSzSzSzSzSzS",
                "zSz.SzSzSzSzSzS.zSz",
                "SzS.zSzSzSzSzSz.SzS",
                "....SzSzSzSzSzS....",
                "....zSzSzSzSzSz....",
                "....uuuuuuuuuuu....",
                "....SzSzSzSzSzS....",
                "....zSzSzSzSzSz....",
                "....SzSzS.SzSzS....",
                "....zSzSz.zSzSz....");
            // Single highlight pixels are set after the stamp and replace individual rings of the
            // mail pattern.
            c.P(6, 3, 'I');
            c.P(12, 5, 'I');
            c.P(8, 9, 'I');
            c.P(10, 12, 'I');
            // Row 10 of the stamp is the 'u' belt band, so this gilt pixel sits on the belt.
            c.P(9, 10, 'G');
        }

        static void DrawCrown(Canvas c)
        {
            // The gilt crown, three points over a jewelled band, on a red cushion.
            c.Stamp(0, 0,
                "..G......G......G..",
                ".GgG....GgG....GgG.",
                "..G......G......G..",
                "..gG....GgG....Gg..",
                "..ggG..GgggG..Ggg..",
                "..gggGGgggggGGggg..",
                "..ggggggggggggggg..",
                "..GGGGGGGGGGGGGGG..",
                "..GRGgiGgRgGigGRG..",
                "..GGGGGGGGGGGGGGG..",
                "..ooooooooooooooo..",
                ".rRRRRRRRRRRRRRRRr.",
                "rRRRRRRRRRRRRRRRRRr",
                "rrrrrrrrrrrrrrrrrrr",
                ".mm.............mm.");
        }

        // ──────────────────────────────────────────────────────────────────────
        // The units. Labourer with his spade, billman in his helm with the bill,
        // banneret in his great helm beside his pennon, yewman with his war-bow,
        // and the petrary on its wheels.
        // ──────────────────────────────────────────────────────────────────────

        static void DrawLabourer(Canvas c)
        {
            c.Stamp(0, 0,
                "......eeeee..........",
                ".....eEEEEEe.........",
                "....eEEEEEEEe........",
                "....eEEuuuuEe........",
                "....eEuuuuuue........",
                "....eEuuuuuue........",
                "....eEEuuuuEe........",
                ".....eEEEEEe........",
                "...eeeEEEEEEeee......",
                "..BBBBeeEEeeBBBB.....",  // the smock's collar
                ".BBBBBBBeeBBBBBBB....",
                "BBBBBBBBBBBBBBBBBb...",
                "BBBbBBBBBBBBBBBBBb...",
                "BBBbBBBBBBBBBBBBbb...",
                "uuuuuuuuuGuuuuuuuu...",  // the belt and its buckle
                "BBBbBBBBBBBBBBBBbb...",
                "bbbbbbbbbbbbbbbbbb...");
            // The spade at the shoulder, profile-ruled.
            c.Line(6, 15, 17, 4, 'T');
            // The spade's haft is drawn before its blade is stamped at x 15, so the blade covers
            // the haft's upper end, which reaches (18, 4).
            c.Line(7, 15, 18, 4, 'u');
            // This stamp runs to x 20, past the body stamp's 21-column rows. Its '.' cells leave
            // whatever is beneath them unchanged.
            c.Stamp(15, 0,
                "...SS.",
                "..SIIS",
                ".SIIIS",
                "SIIIzS",
                ".SzzS.",
                "..SS..");
        }

        static void DrawBillman(Canvas c)
        {
            c.Stamp(1, 3,
                ".....SSSSS......",
                "....SIIIIIS.....",
                "....SIIIIISz....",
                ".SSSSSSSSSSSSSz.",
                "zzzzzzzzzzzzzzzz",  // the helm's brim
                "....uuuuuuu.....",
                "....uuuuuuu.....",
                ".....uuuuu......",
                "...BBBbbbbBBB...",
                ".BBBBBBBBBBBBBB.",
                "BBBvBBBvBBBvBBBb",
                "BBBvBBBvBBBvBBBb",
                "BBBvBBBvBBBvBBbb",
                "uuuuuuuuuuuuuuuu",  // the belt
                "bbbbbbbbbbbbbbbb");
            // The bill, ruled: steel head, timber haft.
            c.Rect(19, 6, 2, 16, 'T');
            // As elsewhere, a 2-wide 'T' rect with its right column repainted 'u'. The bill head
            // stamped after it covers the haft's top rows.
            c.Rect(20, 6, 1, 16, 'u');
            c.Stamp(16, 0,
                "...I..",
                "...IS.",
                "...IS.",
                "S..IS.",
                "zSSIS.",
                "...ISS",
                "...zs.");
        }

        static void DrawBanneret(Canvas c)
        {
            // The pennon on its staff.
            c.Rect(20, 0, 2, 22, 'T');
            // The staff spans rows 0 to 21 at x 20 to 21. The pennon stamp starts at x 22, so it
            // hangs from the staff's right edge and does not overwrite it.
            c.Rect(21, 0, 1, 22, 'u');
            c.Stamp(22, 1,
                "BBBBBBb",
                "BBWBBBb",
                "BWWWBBb",
                "BBWBBBb",
                "bBBBBbv",
                "vbbbbbv");
            c.Stamp(1, 0,
                "....SSSSSSSS....",
                "...SIIIIIIIISz..",
                "...SIIIkkIIISz..",
                "...SIIIkkIIISz..",
                "...SkkkkkkkkSz..",
                "...SIIIkkIIISz..",
                "...SIIIkkIIISz..",
                "...SSSSkkSSSSz..",
                "...SSSSSSSSSSz..",
                "....zzzzzzzzz...",
                "..BBBBBBBBBBBBB.",
                ".BBBBBBWBBBBBBBb",
                "BBBBBBBWBBBBBBBb",
                "BBBBBWWWWWBBBBBb",
                "BBBBBBBWBBBBBBbb",
                "BBBBBBBWBBBBBBbb",
                "GGGGGGGGGGGGGGGG",
                "bbbbbbbbbbbbbbbb");
        }

        static void DrawYewman(Canvas c)
        {
            // The yewman in his hood.
            c.Stamp(0, 0,
                ".......e.........",
                "......eEe........",
                ".....eEEEe.......",
                "....eEEEEEe......",
                "...eEEEuuuEe.....",
                "...eEEuuuuue.....",
                "...eEuuuuuue.....",
                "...eEEuuuuEe.....",
                "..eeEEEEEEEee....",
                ".eEEEEEEEEEEEe...",
                "BBBBBBBBBBBBBBb..",
                "BBBBBBBBBBBBBBb..",
                "BBBvvBBBBBBBBbb..",
                "uuuuuuuuuuuuuuu..",
                "BBBBBBBBBBBBBbb..",
                "bbbbbbbbbbbbbbb..");
            // The war-bow beside him: timber stave, the string a ruled line between the
            // nocks.
            c.Stamp(15, 0,
                "Tu....",
                ".Tu...",
                "..Tu..",
                "..PTu.",
                "..P.Tu",
                "..P.Tu",
                "..P.Tu",
                "..P.Tu",
                "..P.Tu",
                "..P.Tu",
                "..P.Tu",
                "..PTu.",
                "..Tu..",
                ".Tu...",
                "Tu....");
        }

        static void DrawPetrary(Canvas c)
        {
            // The petrary: its timber frame, the throwing-arm raised over it, and the
            // wheels it travels on.
            c.Rect(2, 12, 22, 3, 'T');
            // The frame's bottom row is repainted darker after the 3-row 'T' rect, so the beam
            // reads as lit on top and shaded below.
            c.Rect(2, 14, 22, 1, 'u');
            // The uprights of the frame.
            c.Line(6, 12, 12, 4, 'T');
            c.Line(7, 12, 13, 4, 'u');
            // The right upright uses the lighter 't' step, unlike the left one. Both meet the axle
            // block drawn next at (11..13, 3..4).
            c.Line(18, 12, 12, 4, 't');
            // The axle block at the top of the frame.
            c.Rect(11, 3, 3, 2, 'z');
            // The throwing-arm, its sling and the iron weight at its tip.
            c.Line(13, 4, 24, 0, 'T');
            c.Line(13, 5, 24, 1, 'u');
            c.Line(13, 4, 3, 8, 'T');
            // The sling hangs from the arm's lower end at (3, 8) down to (2, 11), just above the
            // frame beam on row 12.
            c.Line(4, 8, 2, 11, 'q');
            c.Disc(25, 1, 1, 'S');
            c.P(25, 0, 'I');
            // And the wheels: timber tyres round their hubs.
            c.Disc(6, 17, 3, 'u');
            // With the r²+r rule, radius 3 accepts x²+y² up to 12 and radius 2 up to 6. So the
            // tyre is every cell with a squared distance from 7 to 12.
            c.Disc(6, 17, 2, 'T');
            c.P(6, 17, 'u');
            // The second wheel repeats the first at x 19. Both lie below the frame, on rows 14 to
            // 20, just above the ground stamp on row 21.
            c.Disc(19, 17, 3, 'u');
            c.Disc(19, 17, 2, 'T');
            c.P(19, 17, 'u');
            // A small pennant at the rear.
            c.Stamp(0, 7,
                "T.",
                "TBB",
                "TBb",
                "T..");
            // And the ground beneath it.
            c.Stamp(0, 21, "wwwwwwwwwwwwwwwwwwwwwwwwww");
        }

        // ──────────────────────────────────────────────────────────────────────
        // The buildings: keep, cottage, muster hall, wright's yard, sawpit,
        // beacon tower.
        // ──────────────────────────────────────────────────────────────────────

        static void DrawKeep(Canvas c)
        {
            // The keep between its two towers, the banner above and the door below.
            c.Stamp(0, 0,
                "...........G............",
                "...........TBBB.........",
                "...........TBBb.........",
                "...........T............",
                "S.S.S......T......S.S.S.",
                "SSSSS..S.S.S.S.S..SSSSS.",
                "SsssSSSSSSSSSSSSSSSsssz.",
                "SsxsSIIIIIIIIIIIIISsxsz.",
                "SsssSIssssssssssssSsssz.",
                "SsssSIszzsssssszzsSsssz.",
                "SsxsSIsxzssssssxzsSsxsz.",
                "SsssSIsssssssssssSSsssz.",
                "SsssSIszzssssssssSSsssz.",
                "SsssSIsssssuuusssSSsssz.",
                "SsxsSIssssuTTTusssSsxsz.",
                "SsssSIssssuTtTusssSsssz.",
                "SsssSIssssuTtTusssSsssz.",
                "zzzzzzzzzzuuuuuzzzzzzzz.",
                "wwwwwwwwwwwwwwwwwwwwwwww");
        }

        static void DrawCottage(Canvas c)
        {
            // A thatched cottage with its chimney, door and windows.
            c.Stamp(0, 0,
                "..............SS....",
                "..............Ss....",
                "........WWWWWWSsW...",
                "......WWWWWWWWWWWW..",
                ".....WWHHHHHHHHHHWW.",
                "....WHHHHhHHHHhHHHH.",
                "...HHHhHHHHhHHHHhHHH",
                "..hhhhhhhhhhhhhhhhhh",
                "...uEEEuEEEEEuEEEu..",
                "...uEEEuEuuuEuEEEu..",
                "...uuuuuEutuEuuuuu..",
                "...uEEEuEutuEuEEEu..",
                "...uEEEuEutuEuEEEu..",
                "...uuuuuuuuuuuuuuu..",
                "wwwwwwwwwwwwwwwwwwww");
        }

        static void DrawMusterHall(Canvas c)
        {
            // A stone tower joined to a long timber hall, its shield over the door.
            c.Stamp(0, 0,
                ".....S.......................",
                "....SSS.WWWWWWWWWWWWWWWWWW...",
                "...SSsSSWWWWWWWWWWWWWWWWWWW..",
                "..SSssssSHHHHHHHHHHHHHHHHHHW.",
                ".SSsssssSSHHhHHHHhHHHHhHHHHH.",
                "SSsszssssShhhhhhhhhhhhhhhhhh.",
                "SsssssssssuTTuTTuBBuTTuTTuTu.",
                "SsszssszssuTTuTTBWWbTuTTuTTu.",
                "SssssssssuuTTuTTbBBbTuTTuTTu.",
                "SszsssszssuTTuTTuuuuTuTTuTTu.",
                "SssssssssuuTTuTTutTuTuTTuTTu.",
                "SsssszsssuuTTuTTutTuTuTTuTTu.",
                "zzzzzzzzzuuuuuuuuuuuuuuuuuuu.",
                "wwwwwwwwwwwwwwwwwwwwwwwwwwwww");
        }

        static void DrawYard(Canvas c)
        {
            // A palisade yard with its pennant, a crane's jib and a great wheel before it.
            c.Stamp(17, 0,
                "T..",
                "TBB",
                "TBb",
                "T..",
                "T..");
            c.Rect(17, 5, 1, 4, 'T');
            c.Line(13, 2, 15, 13, 'T');
            c.Line(15, 2, 17, 13, 'u');
            // Six posts at x = 1, 5, 9, 13, 17 and 21, each three pixels wide. This leaves a
            // one-pixel gap between neighbours, and the last post ends at x 23.
            for (int i = 0; i < 6; i++)
            {
                // For example, i = 5 gives x = 21, so that post covers columns 21 to 23 and fits
                // within the 24-pixel rails below.
                int x = 1 + i * 4;
                c.Stamp(x, 7,
                    ".T.",
                    "TTu",
                    "TTu",
                    "TTu",
                    "TTu",
                    "TTu",
                    "TTu",
                    "uuu");
            }
            // The two rails are drawn after the posts, so they cross over them on rows 9 and 12.
            c.Rect(0, 9, 24, 1, 'u');
            c.Rect(0, 12, 24, 1, 'u');
            // The wheel is drawn after the palisade and covers it: a 'u' rim of radius 5, then 'T'
            // of radius 4, then 'k' of radius 3. Each disc leaves a ring of the one before.
            c.Disc(7, 10, 5, 'u');
            c.Disc(7, 10, 4, 'T');
            // The dark 'k' fill is the wheel's interior. The four 't' spokes drawn next cross it
            // through the centre (7, 10).
            c.Disc(7, 10, 3, 'k');
            // The horizontal, vertical and two diagonal spokes each run three pixels out from the
            // centre, staying within the radius-3 interior.
            c.Line(4, 10, 10, 10, 't');
            c.Line(7, 7, 7, 13, 't');
            c.Line(5, 8, 9, 12, 't');
            c.Line(9, 8, 5, 12, 't');
            // The 3×3 hub is drawn last and covers the point where all four spokes meet.
            c.Rect(6, 9, 3, 3, 'T');
            c.Stamp(0, 15, "wwwwwwwwwwwwwwwwwwwwwwww");
        }

        static void DrawSawpit(Canvas c)
        {
            // The sawpit under its lean-to roof, logs stacked beside it.
            c.Stamp(0, 0,
                "WWWWW.................",
                "HHHHHWWWWW............",
                "hhhhhHHHHHWWWWW.......",
                "u..hhhhhhHHHHHHWWW....",
                "u.......hhhhhhhhHHW...",
                "u..............u.hh...",
                "u......S.......u......",
                "u.....SzS......u......",
                "u.....S.S......u......",
                "u.....SSS......u......",
                "uTTTTTTTTTTTTTTuTT....",
                "uuuuuuuuuuuuuuuuuu....",
                "xxxxxxxxxxxxxxxx......",
                "wwwwwwwwwwwwwwwwwwwwww");
            // The same three-log stack as beside the sack, shifted to x 19 to 23 and placed after
            // the stamp so the logs sit over it.
            LogEnd(c, 19, 10);
            LogEnd(c, 23, 10);
            LogEnd(c, 21, 6);
        }

        static void DrawBeacon(Canvas c)
        {
            // The tower with its fire burning on top.
            c.Stamp(0, 0,
                "....F.F....",
                "...FfFFf...",
                "...fFFFf...",
                "..zSzSzSz..",
                "...zzzzz...",
                "S.S.S.S.S.S",
                "SSSSSSSSSSz",
                ".SIsssssSz.",
                ".SIsxsxsSz.",
                ".SIsssssSz.",
                ".SIzzzzzSz.",
                ".SIsBBBsSz.",
                ".SIsBWBsSz.",
                ".SIsBBBsSz.",
                ".SIsBBBsSz.",
                ".SIsbBbsSz.",
                ".SIzzzzzSz.",
                ".SIsssssSz.",
                ".SIsuuusSz.",
                ".SIsuTusSz.",
                "zzzzzzzzzzz",
                "wwwwwwwwwww");
        }

        // ──────────────────────────────────────────────────────────────────────
        // The small pips: resources and stats.
        // ──────────────────────────────────────────────────────────────────────

        static void DrawCoin(Canvas c)
        {
            c.Stamp(0, 0,
                "..ooo..",
                ".oGGGo.",
                "oGGgGGo",
                "oGgGgGo",
                "oGGgGGo",
                ".oGGGo.",
                "..ooo..");
        }

        static void DrawLogsSmall(Canvas c)
        {
            c.Stamp(0, 0,
                "TTTTTTpP.",
                "uuuuuuqp.",
                ".TTTTTTpP",
                ".uuuuuuqp",
                "TTTTTTpP.",
                "uuuuuuqp.");
        }

        static void DrawCottageSmall(Canvas c)
        {
            c.Stamp(0, 0,
                "...WWW.S.",
                "..WWWWWW.",
                ".HHHHHHHH",
                "hhhhhhhhh",
                ".EuEEEuE.",
                ".EuEtEuE.",
                ".uuutuuu.");
        }

        static void DrawSwordSmall(Canvas c)
        {
            c.Stamp(0, 0,
                "......I",
                ".....IS",
                "....IS.",
                ".G.IS..",
                "..Gs...",
                ".TGG...",
                "T......");
        }

        static void DrawShieldSmall(Canvas c)
        {
            c.Stamp(0, 0,
                "SSSSSSS",
                "SBBWBBz",
                "SWWWWWz",
                "SBBWBBz",
                ".SBWBz.",
                "..SWz..",
                "...z...");
        }

        static void DrawHeart(Canvas c)
        {
            c.Stamp(0, 0,
                ".RR.RR.",
                "RRRRRRr",
                "RRRRRRr",
                ".RRRRr.",
                "..RRr..",
                "...r...");
        }

        /// <summary>
        /// A private byte raster for authoring icons. It owns its pixel array, and only Draw
        /// routines and ToSprite use it.
        /// </summary>
        sealed class Canvas
        {
            /// <summary>
            /// Fixed at construction. Every icon in this class uses 40×30.
            /// </summary>
            public readonly int W, H;
            /// <summary>
            /// Row-major palette bytes: pixel (x, y) lives at y*W + x, and 0 means empty.
            /// </summary>
            public readonly byte[] Px;

            /// <summary>
            /// The new array starts with every pixel at 0, so a canvas begins blank and
            /// transparent.
            /// </summary>
            public Canvas(int w, int h) { W = w; H = h; Px = new byte[w * h]; }

            /// <summary>
            /// Every other drawing method ends up here, so all of them share the same clipping and
            /// the same letter-to-colour translation.
            /// </summary>
            public void P(int x, int y, char c)
            {
                // Pixels outside the canvas are silently dropped, so a shape may run past an edge
                // and simply lose its overhang.
                if (x >= 0 && y >= 0 && x < W && y < H)
                    Px[y * W + x] = Colour(c);
            }

            /// <summary>
            /// Fills x up to x+w-1 and y up to y+h-1, exclusive of the far edges. A width or height
            /// of zero or less draws nothing.
            /// </summary>
            public void Rect(int x, int y, int w, int h, char c)
            {
                for (int j = y; j < y + h; j++)
                    for (int i = x; i < x + w; i++)
                        P(i, j, c);
            }

            /// <summary>
            /// Integer Bresenham line that works in every direction and includes both endpoints.
            /// For example, (0,0) to (2,1) gives dx 2, dy -1, err 1 and plots (0,0), (1,1) and
            /// (2,1).
            /// </summary>
            public void Line(int x0, int y0, int x1, int y1, char c)
            {
                // dy is kept negative, so one error term can decide steps on both axes.
                int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
                int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
                // err tracks how far the ideal line sits from the current pixel. A step on the x
                // axis adds dy and a step on the y axis adds dx.
                int err = dx + dy;
                while (true)
                {
                    P(x0, y0, c);
                    // The loop ends only when it reaches the far endpoint exactly. A zero-length
                    // line plots one pixel and stops.
                    if (x0 == x1 && y0 == y1) break;
                    // Doubling avoids fractions. Both tests can pass in the same round, which
                    // gives a diagonal step.
                    int e2 = 2 * err;
                    // The tests read e2 and not err, so updating err on the x axis does not affect
                    // the y-axis test in the same round.
                    if (e2 >= dy) { err += dy; x0 += sx; }
                    if (e2 <= dx) { err += dx; y0 += sy; }
                }
            }

            /// <summary>
            /// Fills a disc of integer radius r centred on (cx, cy). The r*r + r bound gives
            /// rounder small discs than r*r: r = 1 covers all 9 cells of its square, r = 2 drops
            /// only the four corners, and r = 0 plots only the centre.
            /// </summary>
            public void Disc(int cx, int cy, int r, char c)
            {
                // The scan covers the (2r+1) by (2r+1) square around the centre and keeps the
                // cells that pass the distance test.
                for (int y = -r; y <= r; y++)
                    for (int x = -r; x <= r; x++)
                        if (x * x + y * y <= r * r + r)
                            P(cx + x, cy + y, c);
            }

            /// <summary>
            /// Lays text rows onto the canvas with (x, y) as the top-left. Rows may differ in
            /// length, and each character goes through P, so it is clipped and coloured there.
            /// </summary>
            public void Stamp(int x, int y, params string[] rows)
            {
                // '.' cells are skipped and leave the pixel beneath untouched, which lets stamps
                // layer over lines and rects.
                for (int j = 0; j < rows.Length; j++)
                    for (int i = 0; i < rows[j].Length; i++)
                        if (rows[j][i] != '.') P(x + i, y + j, rows[j][i]);
            }

            // The shrink-wrap: find the inked bounds, allow a one-pixel margin, and ink
            // the silhouette ring (empty pixels orthogonally next to ink).
            public SpaceRtsSprite ToSprite()
            {
                // The bounds start inverted, so the first inked pixel sets all four. If maxX stays
                // -1, nothing was inked.
                int minX = W, minY = H, maxX = -1, maxY = -1;
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                        if (Px[y * W + x] != 0)
                        {
                            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                        }
                // A blank canvas becomes a 1×1 sprite holding a single empty pixel, not a
                // zero-sized one.
                if (maxX < 0) return new SpaceRtsSprite(1, 1, 0, 0, new byte[1]);

                // Two is added to each span for a one-pixel margin on each side. For example, ink
                // from x 3 to 7 gives cw = 7 - 3 + 3 = 7, leaving room for the ring on both sides.
                int cw = maxX - minX + 3, ch = maxY - minY + 3;
                var xs = new byte[cw * ch];
                // Copies the inked box into the margin-padded buffer at offset (1, 1), so the
                // border row and column on every side start empty.
                for (int y = minY; y <= maxY; y++)
                    for (int x = minX; x <= maxX; x++)
                        xs[(y - minY + 1) * cw + (x - minX + 1)] = Px[y * W + x];

                // The ring is written into a copy while neighbours are read from xs. New ring
                // pixels therefore do not make further cells count as next to ink, and the outline
                // stays one pixel thick.
                var outlined = (byte[])xs.Clone();
                // Only the four side neighbours are checked, so an empty cell touching ink only at
                // a corner stays empty. Ink pixels themselves are never changed.
                for (int y = 0; y < ch; y++)
                    for (int x = 0; x < cw; x++)
                        if (xs[y * cw + x] == 0
                            && ((x > 0 && xs[y * cw + x - 1] != 0)
                                || (x < cw - 1 && xs[y * cw + x + 1] != 0)
                                || (y > 0 && xs[(y - 1) * cw + x] != 0)
                                || (y < ch - 1 && xs[(y + 1) * cw + x] != 0)))
                            outlined[y * cw + x] = 1;

                // Returns the padded, outlined buffer at size cw by ch. Its width and height are
                // always at least 3 for any canvas with ink.
                return new SpaceRtsSprite(cw, ch, 0, 0, outlined);
            }
        }
    }
}
