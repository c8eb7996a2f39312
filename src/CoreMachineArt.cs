/*
 * Registers color ramps and three fullbright colors with a shared palette builder, then draws the
 * core machine's surfaces into one 128x128 palette-indexed atlas. Each surface is written as a
 * grid of characters. A legend turns each character into a palette index from the ramps just
 * registered, and the resulting texture is stamped at the corner of a fixed static region. Several
 * surfaces come as unlit/lit or lit/pulse/dead variants in separate regions, so a renderer
 * switches looks by picking a different region. CoreMachinePaint describes one face, either as a
 * flat palette color or as a texture rectangle taken from a region, optionally mirrored or
 * flipped.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// How one face of the core machine is painted: a flat palette color or a textured atlas region.
    /// </summary>
    public readonly struct CoreMachinePaint
    {
        /// <summary>
        /// Visible is true for every value built by the factories below. It is false only for None
        /// or any default-initialised value, because only the private constructor sets it.
        /// </summary>
        public readonly bool Visible, Textured;
        /// <summary>
        /// Palette index used by flat faces; textured paints leave it at 0.
        /// </summary>
        public readonly byte Color;
        /// <summary>
        /// U0/V0 is the start corner and U1/V1 the opposite corner, so a reversed pair (U0 greater
        /// than U1) samples the region backwards. Flat paints leave all four at 0.
        /// </summary>
        public readonly float U0, V0, U1, V1;
        /// <summary>
        /// Passed through unchanged from each factory; nothing in this file reads it.
        /// </summary>
        public readonly int Flags;
        /// <summary>
        /// Never assigned, so it holds the default value: Visible false, Textured false, Color 0,
        /// Flags 0 and a zero rectangle.
        /// </summary>
        public static readonly CoreMachinePaint None;

        /// <summary>
        /// Private, so every visible paint comes from Flat, Tex, TexMirror or TexFlipV.
        /// </summary>
        CoreMachinePaint(bool textured, byte color, float u0, float v0, float u1, float v1, int flags)
        {
            Visible = true; Textured = textured; Color = color;
            U0 = u0; V0 = v0; U1 = u1; V1 = v1; Flags = flags;
        }

        /// <summary>
        /// The int color is cast to byte without a range check, so only the low eight bits survive;
        /// 300, for example, becomes 44.
        /// </summary>
        public static CoreMachinePaint Flat(int color, int flags = 0)
            => new CoreMachinePaint(false, (byte)color, 0, 0, 0, 0, flags);
        /// <summary>
        /// Corners run from the region's U,V to its far edges U+W, V+H. The Plate region
        /// (0,0,32,16) gives 0,0 to 32,16 in the region's own units.
        /// </summary>
        public static CoreMachinePaint Tex(CoreMachineRegion r, int flags = 0)
            => new CoreMachinePaint(true, 0, r.U, r.V, r.U + r.W, r.V + r.H, flags);
        /// <summary>
        /// Same rectangle as Tex with the two U values swapped, which reverses the image left to
        /// right. A region with U 32 and W 16 gives U0 48 and U1 32.
        /// </summary>
        public static CoreMachinePaint TexMirror(CoreMachineRegion r, int flags = 0)
            => new CoreMachinePaint(true, 0, r.U + r.W, r.V, r.U, r.V + r.H, flags);
        /// <summary>
        /// Same rectangle as Tex with V0 and V1 swapped, which turns the image upside down. The
        /// Hazard region (48,0,16,16) gives V0 16 and V1 0.
        /// </summary>
        public static CoreMachinePaint TexFlipV(CoreMachineRegion r, int flags = 0)
            => new CoreMachinePaint(true, 0, r.U, r.V + r.H, r.U + r.W, r.V, flags);
    }

    /// <summary>
    /// The core machine's pixel art: one small palette-indexed atlas that holds
    /// every body surface of the machine (metal plates, emblem badge, hazard
    /// band, wheel, deck plates, tread, lenses, lamps and the rod chamber).
    /// Its colors are ramps and fullbright entries added to the shared palette.
    /// </summary>
    public sealed class CoreMachineArt
    {
        /// <summary>
        /// Width and height of the atlas. Every region below lies inside this square, and none of
        /// them overlap one another.
        /// </summary>
        public const int AtlasSize = 128;

        // --- Ramp start indices in the palette ---
        public readonly int Gunmetal;   // 8-step gunmetal
        /// <summary>
        /// Start index returned by the builder; the legend digits '0' to '7' and G(0) to G(7)
        /// address its eight steps.
        /// </summary>
        public readonly int HullRamp;   // 8-step hull
        /// <summary>
        /// Only steps 0 to 5 get legend characters ('q' to 'v'); the grids mostly use 's', 't' and
        /// 'u'.
        /// </summary>
        public readonly int RustRamp;   // 8-step rust
        /// <summary>
        /// Its step 4 doubles as the atlas background index, the same index the legend gives to
        /// 'X'.
        /// </summary>
        public readonly int Soot;       // 6-step soot
        /// <summary>
        /// Only four of the six steps are mapped in the legend: 'R', 'M', 'N' and 'O'.
        /// </summary>
        public readonly int Red;        // 6-step red
        /// <summary>
        /// Likewise only the first four steps are mapped: 'Y', 'y', 'z' and 'w'.
        /// </summary>
        public readonly int Amber;      // 6-step amber

        // Fullbright emissive palette indices
        public readonly byte EyeRed, EyeAmber, EyeHot;

        /// <summary>
        /// Readonly, so it is assigned once, at the end of the constructor, after every palette
        /// index it depends on exists.
        /// </summary>
        public readonly Shooter98Texture Atlas;

        /// <summary>
        /// Each ramp or emissive call returns the palette index of what was just added, and the
        /// fields store those indices. All art reads the indices through the fields, so the
        /// registration order only changes which numbers come back. The atlas is built last because
        /// Legend and BuildAtlas read every field set here; built earlier, they would see zeros and
        /// map every character to the wrong index.
        /// </summary>
        CoreMachineArt(Shooter98PaletteBuilder pb)
        {
            // Each ramp lists its colors lightest first, so within any ramp a higher step offset
            // is a darker shade. Legend characters follow the same order.
            Gunmetal = pb.AddRamp(new uint[] {
                0x8A807D, 0x746A68, 0x605755, 0x4D4545, 0x3D3637, 0x2D2728, 0x1E191A, 0x120E0F });
            // Its start index is what 'q' maps to; the art draws rust streaks with the following
            // steps.
            RustRamp = pb.AddRamp(new uint[] {
                0xB06A3A, 0x95552E, 0x7A4326, 0x60341F, 0x4A2818, 0x351C12, 0x22120C, 0x120806 });
            Soot = pb.AddRamp(new uint[] {
                0x3A3234, 0x2E2729, 0x231D20, 0x191416, 0x110D0F, 0x0A0708 });
            Red = pb.AddRamp(new uint[] {
                0xD8301E, 0xB0221A, 0x861812, 0x5E100E, 0x3C0A08, 0x200404 });
            Amber = pb.AddRamp(new uint[] {
                0xF2C83A, 0xE89A2A, 0xC86E20, 0x9A4E18, 0x683212, 0x381A0A });
            // The byte cast keeps only the low eight bits of the index the builder returns.
            EyeRed = (byte)pb.AddFullbright(0xFF3A1E);
            EyeAmber = (byte)pb.AddFullbright(0xFFB030);
            // Appears as '*' in the grids, used for the hottest centres of lamps, lenses and lit
            // rods.
            EyeHot = (byte)pb.AddFullbright(0xFFF0A0);

            // Registered after the emissives, so its indices come after theirs. The digits '0' to
            // '7' in every grid refer to this ramp, not to Gunmetal.
            HullRamp = pb.AddRamp(new uint[] {
                0xA6806C, 0x8E6A58, 0x785646, 0x63453A, 0x4F362D, 0x3C2822, 0x291A16, 0x170E0C });
            Atlas = BuildAtlas();
        }

        /// <summary>
        /// The constructor is private, so code outside the class obtains instances here. Each call
        /// registers the whole set of ramps and emissives with the builder again and draws a fresh
        /// atlas.
        /// </summary>
        public static CoreMachineArt Create(Shooter98PaletteBuilder builder)
        {
            // Rejecting null here lets the constructor use the builder without further checks.
            if (builder == null) throw new System.ArgumentNullException("builder");
            return new CoreMachineArt(builder);
        }

        // --- Atlas regions in the 128x128 atlas ---
        // Hull plate faces.
        public static readonly CoreMachineRegion Plate = new CoreMachineRegion(0, 0, 32, 16);
        // Emblem badge.
        public static readonly CoreMachineRegion Emblem = new CoreMachineRegion(32, 0, 16, 16);
        // Amber hazard band.
        public static readonly CoreMachineRegion Hazard = new CoreMachineRegion(48, 0, 16, 16);
        // Wheel disk.
        public static readonly CoreMachineRegion Wheel = new CoreMachineRegion(64, 0, 16, 16);
        // Deck plate, scout.
        public static readonly CoreMachineRegion DeckScout = new CoreMachineRegion(80, 0, 16, 16);
        // Deck plate, carrier (32 x 64).
        public static readonly CoreMachineRegion DeckCarrier = new CoreMachineRegion(96, 0, 32, 64);
        // Hull side, carrier (64 x 16).
        public static readonly CoreMachineRegion HullSideCarrier = new CoreMachineRegion(0, 16, 64, 16);
        // Lenses: unlit base + fullbright lit twin.
        public static readonly CoreMachineRegion LensScout = new CoreMachineRegion(64, 16, 16, 8);
        /// <summary>
        /// The lit twin sits directly below its unlit base, eight pixels down, at the same 16x8
        /// size, so switching between the two only changes the region.
        /// </summary>
        public static readonly CoreMachineRegion LensScoutLit = new CoreMachineRegion(64, 24, 16, 8);
        // Tread band (8 x 64).
        public static readonly CoreMachineRegion Tread = new CoreMachineRegion(80, 16, 8, 64);
        // Joint plate.
        public static readonly CoreMachineRegion Joint = new CoreMachineRegion(88, 16, 8, 8);
        // Metal track side, carrier (64 x 16).
        public static readonly CoreMachineRegion TrackSide = new CoreMachineRegion(0, 32, 64, 16);
        /// <summary>
        /// Carrier lens, with its lit twin directly below at 64,40; same arrangement as the scout
        /// lens.
        /// </summary>
        public static readonly CoreMachineRegion LensCarrier = new CoreMachineRegion(64, 32, 16, 8);
        public static readonly CoreMachineRegion LensCarrierLit = new CoreMachineRegion(64, 40, 16, 8);
        /// <summary>
        /// Blade strip, filled with a 16-wide blade tile repeated four times across.
        /// </summary>
        public static readonly CoreMachineRegion Blade = new CoreMachineRegion(0, 48, 64, 16);
        public static readonly CoreMachineRegion Rust = new CoreMachineRegion(64, 48, 16, 16);
        /// <summary>
        /// Turret roof: two rows of the tiled hull plate with a hatch stamped at its centre.
        /// </summary>
        public static readonly CoreMachineRegion TurretTop = new CoreMachineRegion(0, 64, 32, 32);
        public static readonly CoreMachineRegion TurretBand = new CoreMachineRegion(32, 64, 32, 16);
        /// <summary>
        /// Lamp panel drawn in fullbright colors. LampsDead holds the same cell layout in unlit
        /// ramp colors, so the two regions are interchangeable.
        /// </summary>
        public static readonly CoreMachineRegion Lamps = new CoreMachineRegion(64, 64, 16, 8);
        public static readonly CoreMachineRegion LampFront = new CoreMachineRegion(64, 72, 16, 8);
        /// <summary>
        /// Drone lens and, below it, its lit twin, paired like the other lenses.
        /// </summary>
        public static readonly CoreMachineRegion LensDrone = new CoreMachineRegion(64, 80, 16, 8);
        public static readonly CoreMachineRegion LensDroneLit = new CoreMachineRegion(64, 88, 16, 8);
        // Shutter chamber belly.
        public static readonly CoreMachineRegion ShutterChamber = new CoreMachineRegion(0, 96, 32, 32);
        /// <summary>
        /// Three rod banks side by side (lit, pulse, dead), all drawn by StampRods at the same
        /// 16x32 size, so any one can stand in for another.
        /// </summary>
        public static readonly CoreMachineRegion CoreRodsLit = new CoreMachineRegion(32, 96, 16, 32);
        public static readonly CoreMachineRegion CoreRodsPulse = new CoreMachineRegion(48, 96, 16, 32);
        public static readonly CoreMachineRegion CoreRodsDead = new CoreMachineRegion(64, 96, 16, 32);
        /// <summary>
        /// Placed directly under the turret band, in otherwise free space.
        /// </summary>
        public static readonly CoreMachineRegion LampsDead = new CoreMachineRegion(32, 80, 16, 8);

        // ------------------------------------------------------------------
        // Palette legend: '.' = clear, '0'-'7' = hull ramp steps, 'q'-'v' =
        // rust ramp, 'k','l','K','m','X','Z' = soot ramp, 'R','M','N','O' =
        // red ramp, 'Y','y','z','w' = amber ramp, '!','?','*' = emissives.
        // ------------------------------------------------------------------
        public byte G(int k) { return (byte)(HullRamp + k); }
        /// <summary>
        /// Like G, each helper adds step k to a ramp's start index and casts the sum to byte. k is
        /// not checked, so a step past the ramp's length returns a later palette index outside that
        /// ramp. G(3) is the same index the legend gives '3'.
        /// </summary>
        public byte R(int k) { return (byte)(RustRamp + k); }
        public byte S(int k) { return (byte)(Soot + k); }
        public byte P(int k) { return (byte)(Red + k); }
        public byte A(int k) { return (byte)(Amber + k); }

        /// <summary>
        /// Builds the character-to-index table used by every grid in BuildAtlas and StampChamber.
        /// It reads the ramp fields, so its indices are correct only after the constructor has
        /// registered the ramps.
        /// </summary>
        Shooter98PixelLegend Legend()
        {
            // '.' is mapped as clear rather than to a palette index.
            Shooter98PixelLegend L = new Shooter98PixelLegend().MapClear('.');
            int k;
            // The digit is the step offset: '5' maps to HullRamp + 5.
            for (k = 0; k < 8; k++) L.Map((char)('0' + k), HullRamp + k);
            L.Map('q', RustRamp).Map('r', RustRamp + 1).Map('s', RustRamp + 2)
             .Map('t', RustRamp + 3).Map('u', RustRamp + 4).Map('v', RustRamp + 5);
            // Soot steps in order k, l, K, m, X, Z. 'X' is step 4, the same index as the atlas
            // background.
            L.Map('k', Soot).Map('l', Soot + 1).Map('K', Soot + 2)
             .Map('m', Soot + 3).Map('X', Soot + 4).Map('Z', Soot + 5);
            // Only the four lightest steps of red and of amber get characters.
            L.Map('R', Red).Map('M', Red + 1).Map('N', Red + 2).Map('O', Red + 3);
            L.Map('Y', Amber).Map('y', Amber + 1).Map('z', Amber + 2).Map('w', Amber + 3);
            // The three emissives use the byte indices stored by the constructor.
            L.Map('!', EyeRed).Map('?', EyeAmber).Map('*', EyeHot);
            return L;
        }

        /// <summary>
        /// Starts from a blank atlas and stamps each surface's grid at its region's corner, all
        /// grids going through one legend. Later stamps land on top of earlier ones, and the
        /// carrier deck relies on that.
        /// </summary>
        Shooter98Texture BuildAtlas()
        {
            Shooter98PixelLegend L = Legend();
            // Pixels that no later stamp covers keep this index, Soot + 4, which matches the
            // legend's 'X'.
            Shooter98Texture atlas = new Shooter98Texture(AtlasSize, AtlasSize, (byte)(Soot + 4));

            // Pre-fill these regions with index 255 before their art is stamped.
            CoreMachineRegion[] vents = {
                CoreMachineArt.Emblem, CoreMachineArt.Wheel,
                CoreMachineArt.LensScoutLit, CoreMachineArt.LensCarrierLit,
                CoreMachineArt.LensDroneLit };
            // Sets the whole rectangle of the emblem, the wheel and the three lit-lens regions to
            // 255 before any art goes in. It must stay ahead of their stamps, since those stamps
            // are what draw over it.
            for (int v = 0; v < vents.Length; v++)
                atlas.FillRect(vents[v].U, vents[v].V, vents[v].W, vents[v].H, 255);

            // -- Hull plate face: panel lines, rivets, corner bolts and rust streaks.
            Shooter98Texture plate = Shooter98Texture.FromRows(new string[] {
                "22222222222222242222222222222224",
                "23333333333333452333333333333345",
                "23133333333313452313333333331345",
                "23353333333335452335333333333545",
                "23s33333333333452333333333333345",
                "23s33333333333452333333333333345",
                "23t333333333334523333333333t3345",
                "23333333333333452333333333tst345",
                "2333333332333345233333333tsst345",
                "23333333233333452333333333ts3345",
                "23333332333333452333333333t33345",
                "23333333333333452333333333333345",
                "23133333333313452313333333331345",
                "23353333333335452335333333333545",
                "24444444444444452444444444444445",
                "55555555555555565555555555555556" }, L);
            // The plate texture stays in a local because it is reused as the tile for the carrier
            // deck, the carrier hull side and the turret roof.
            atlas.Stamp(plate, Plate.U, Plate.V);

            // -- Emblem badge: red segments, emissive sockets and an amber base.
            Shooter98Texture emblem = Shooter98Texture.FromRows(new string[] {
                "....?......?....",
                "....N......N....",
                "..XXNXXXXXXNXX..",
                ".XRRRRRRRRRRRRX.",
                ".XNMMRMMMMRMMNX.",
                "XXXXXXXXXXXXXXXX",
                "?XKK!!!KK!!!KKX?",
                "?XKK!!!KK!!!KKX?",
                "XXXXXXXXXXXXXXXX",
                ".XNMMMMMMMMMMNX.",
                ".XNMXyyyyyyXMNX.",
                ".XNMXXXXXXXXMNX.",
                ".XNMXyyyyyyXMNX.",
                ".XONMMMMMMMMNOX.",
                "..XOOOOOOOOOOX..",
                "...wzzyYYyzzw..." }, L);
            // The 16x16 grid fills the Emblem region exactly.
            atlas.Stamp(emblem, Emblem.U, Emblem.V);

            // -- Hazard band: diagonal stripes.
            Shooter98Texture hazard = Shooter98Texture.FromRows(new string[] {
                "yyyyXXXXyyyyXXXX",
                "yyyXXXXyyyzXXXXy",
                "yyXXXXyyyyXXXXyy",
                "yXXXXyyyyXXXXyyy",
                "XXXXywyyXXXXyyyy",
                "XXXyyyyXXXXyyyyX",
                "XXyyyyXXXXyyzyXX",
                "XyyyyXXXXyyyyXXX",
                "yyyyXXXXyyyyXXXX",
                "yyyXXXXyyyyXXXXz",
                "yzXXXXyyyyXXXXyy",
                "yXXXXyyyyXXXXyyy",
                "XXXXyyyyXXXXywyy",
                "XXXyyyyXXXXyyyyX",
                "XXyyyyXXXXyyyyXX",
                "XwyyyXXXXyyyyXXX" }, L);
            // Each row is the row above shifted one pixel left, giving diagonal stripes four
            // pixels wide that repeat every eight pixels.
            atlas.Stamp(hazard, Hazard.U, Hazard.V);

            // -- Wheel disk around a hub.
            Shooter98Texture wheel = Shooter98Texture.FromRows(new string[] {
                "......XXXX......",
                "....XXKKKKXX....",
                "...XKK4444KKX...",
                "..XK44577544KX..",
                ".XK4455775544KX.",
                ".XK4555555554KX.",
                "XK455522225554KX",
                "XK477526625774KX",
                "XK477526625774KX",
                "XK455522225554KX",
                ".XK4555555554KX.",
                ".XK4455775544KX.",
                "..XK44577544KX..",
                "...XKK4444KKX...",
                "....XXKKKKXX....",
                "......XXXX......" }, L);
            // The wheel grid reads the same reversed left to right and top to bottom, so it looks
            // unchanged under TexMirror or TexFlipV.
            atlas.Stamp(wheel, Wheel.U, Wheel.V);

            // -- Deck plates: striped centre field with rivets.
            Shooter98Texture deck = Shooter98Texture.FromRows(new string[] {
                "2222222222222224",
                "2313333333331345",
                "2335333333333545",
                "2337777777773345",
                "2335555555553345",
                "2337777777773345",
                "2335555555553345",
                "2337777777773345",
                "2335555555553345",
                "2337777777773345",
                "2333333333333345",
                "233333333s333345",
                "2313333333st1345",
                "2335333333333545",
                "2444444444444445",
                "5555555555555556" }, L);
            atlas.Stamp(deck, DeckScout.U, DeckScout.V);

            // Only 24 rows tall against the 64-row DeckCarrier region.
            Shooter98Texture deckWide = Shooter98Texture.FromRows(new string[] {
                "22222222222222222222222222222224",
                "23133333333333333333333333331345",
                "23353333333333333333333333333545",
                "23377777777777777777777777773345",
                "23355555555555555555555555553345",
                "23377777777777777777777777773345",
                "23355555555555555555555555553345",
                "23377777777777777777777777773345",
                "23355555555555555555555555553345",
                "23377777777777777777777777773345",
                "23355555555555555555555555553345",
                "233777777777t7777777777777773345",
                "2335555555555ts55555555555553345",
                "2337777777777777777777t777773345",
                "233555555555555555555tts55553345",
                "23377777777777777777777777773345",
                "23355555555555555555555555553345",
                "23377777777777777777777777773345",
                "23355555555555555555555555553345",
                "23377777777777777777777777773345",
                "23333333333333333333333333333345",
                "23133333333333333333333333331345",
                "23353333333333333333333333333545",
                "55555555555555555555555555555556" }, L);
            // Fills the 32x64 region with the hull plate repeated four times downward, 16 rows
            // each. The next stamp covers only rows 0 to 23, so rows 24 to 63 keep these plates.
            // Swapping the two lines would cover the deck grid with tiles.
            atlas.Stamp(Shooter98Texture.Tiled(plate, 32, 64, 0), DeckCarrier.U, DeckCarrier.V);
            atlas.Stamp(deckWide, DeckCarrier.U, DeckCarrier.V);

            // -- Carrier hull side: tiled plates and a rust streak.
            Shooter98Texture sideCarrier = Shooter98Texture.Tiled(plate, 64, 16, 0);
            // Two plate copies side by side make the 64-wide side.
            atlas.Stamp(sideCarrier, HullSideCarrier.U, HullSideCarrier.V);
            Shooter98Texture vent = Shooter98Texture.FromRows(new string[] {
                ".t....",
                ".s..t.",
                "ts..s.",
                "s...st",
                "t....s",
                ".....t" }, L);
            // The 6x6 streak lands at columns 44 to 49 and rows 4 to 9 of the side, inside the
            // second plate copy. Its '.' cells are the clear entry.
            atlas.Stamp(vent, HullSideCarrier.U + 44, HullSideCarrier.V + 4);

            // -- Scout lens: unlit aperture and its fullbright lit twin.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "3333333333333334",
                "4ZZZZZZ4ZZZZZZZ5",
                "4ZmXXXZ4ZXXZZXZ5",
                "4ZXXXXZ4ZXXZZZZ5",
                "4ZXXXXZ4ZZZZ4445",
                "4ZXXXXZ467676765",
                "4ZZZZZZ467676765",
                "5555555555555556" }, L), LensScout.U, LensScout.V);
            // Red '!' glow with a hot '*' highlight and amber '?' marks, surrounded by clear
            // cells. The glow lines up over the aperture drawn in LensScout.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "................",
                "..!!!!..........",
                ".!**!!!..??..?..",
                ".!*!!!!..??.....",
                ".!!!!!!.????....",
                ".!!!!!!.........",
                "..!!!!..........",
                "................" }, L), LensScoutLit.U, LensScoutLit.V);

            // -- Carrier lens: unlit aperture and its fullbright lit twin.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "3333333333333334",
                "4ZZZZZ44ZZZZZZ45",
                "4ZmXXZ44ZXZZXZ45",
                "4ZXXXZ44ZZZZZZ45",
                "4ZXXXZ4444444445",
                "4ZZZZZ4ZZZZZZZ45",
                "4444444ZXXXXXZ45",
                "5555555555555556" }, L), LensCarrier.U, LensCarrier.V);
            // Same idea for the carrier lens: glow over the left aperture and amber marks over the
            // right-hand panel.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "................",
                "..!!!...........",
                ".!**!!...?..?...",
                ".!*!!!..........",
                ".!!!!!..........",
                "..!!!...........",
                "........?????...",
                "................" }, L), LensCarrierLit.U, LensCarrierLit.V);

            // -- Tread band, tiled to 8x64.
            atlas.Stamp(Shooter98Texture.Tiled(Shooter98Texture.FromRows(new string[] {
                "lKKKKKKl",
                "KmmmmmmK",
                "mXXXXXXm",
                "ZZZZZZZZ" }, L), 8, 64, 0), Tread.U, Tread.V);
            // -- Joint plate.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "44444445",
                "45555556",
                "45k55k56",
                "455XX556",
                "455XX556",
                "45k55k56",
                "45555556",
                "66666667" }, L), Joint.U, Joint.V);

            // -- Carrier metal track (side faces): tooth rows and bolts.
            atlas.Stamp(Shooter98Texture.Tiled(Shooter98Texture.FromRows(new string[] {
                "XmXXXmXXXmXXXmXX",
                "ZZZZZZZZZZZZZZZZ",
                "4444444444444444",
                "5555555555555555",
                "5k55555k55555k55",
                "5555555555555555",
                "6666666666666666",
                "7777777777777777",
                "7777777777777777",
                "6666666666666666",
                "5555555555555555",
                "5k55555k55555k55",
                "5555555555555555",
                "ZZZZZZZZZZZZZZZZ",
                "XmXXXmXXXmXXXmXX",
                "ZZZZZZZZZZZZZZZZ" }, L), 64, 16, 0), TrackSide.U, TrackSide.V);

            // -- Carrier blades: plate with a hazard stripe at the bottom.
            Shooter98Texture blade = Shooter98Texture.FromRows(new string[] {
                "1111111111111113",
                "2333333333333335",
                "23333s3333333335",
                "2333st3333333335",
                "233333333333s335",
                "23333333333st335",
                "2333333333333335",
                "233t333333333335",
                "23st333333333335",
                "2333333333333335",
                "4444444444444445",
                "XXXXXXXXXXXXXXXX",
                "yyyyXXXXyyyyXXXX",
                "yyyXXXXyzyyXXXXy",
                "yyXXXXyyyyXXXXyy",
                "yXXXXyyyyXXXXwyy" }, L);
            // The 16x16 blade tile repeats four times across the 64x16 strip, so its bottom hazard
            // rows run along the whole strip.
            atlas.Stamp(Shooter98Texture.Tiled(blade, 64, 16, 0), Blade.U, Blade.V);

            // -- Rust weathering plate.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "3333333333333334",
                "3sss3333ssss3345",
                "3sttss33sttss345",
                "33sts333ssts3345",
                "333s3333sts33345",
                "33333333ss333345",
                "3333s3333s333345",
                "333sts3333333345",
                "33sttss333333345",
                "333sts333333s345",
                "3333s33333ssts45",
                "33333333333st345",
                "3s33333333333345",
                "3ts3333333333345",
                "4444444444444445",
                "5555555555555556" }, L), Rust.U, Rust.V);

            // -- Turret roof: tiled plates with a central hatch.
            atlas.Stamp(Shooter98Texture.Tiled(plate, 32, 32, 0), TurretTop.U, TurretTop.V);
            // The 12x12 hatch goes at offset 10,10 inside the 32x32 roof, leaving 10 pixels on
            // every side (10 + 12 + 10 = 32). It therefore sits exactly centred over the tiled
            // plates.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "777777777777",
                "722222222227",
                "723333333357",
                "723133331357",
                "723333333357",
                "72333kk33357",
                "72333kk33357",
                "723333333357",
                "723133331357",
                "723333333357",
                "725555555557",
                "777777777777" }, L), TurretTop.U + 10, TurretTop.V + 10);

            // -- Turret band: plate lines with a red stripe across the middle.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "22222222222222242222222222222224",
                "23133333333313452313333333331345",
                "23353333333335452335333333333545",
                "23333333333333452333333333333345",
                "NNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNN",
                "MMMMMMM3MMMMMMMMMMMMMMMMMMMMMMMM",
                "MMMMMMMMMMMMMMMMMMMMMMMMM3MMMMMM",
                "MM3MMMMMMMMMMMMMMMMMMMMMMMMMMMMM",
                "NNNNNNNNNNNNNNNNNNNNNNNNNNNNNNNN",
                "23333333333333452333333333333345",
                "2333333333333345233333333s333345",
                "23333s33333333452333333333333345",
                "23133333333313452313333333331345",
                "23353333333335452335333333333545",
                "24444444444444452444444444444445",
                "55555555555555565555555555555556" }, L), TurretBand.U, TurretBand.V);

            // -- Lamp panel and front lamps.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "???X???X???X!!!!",
                "?*?X???X?*?X!**!",
                "???X???X???X!*!!",
                "???X?*?X???X!!!!",
                "???X???X???X!!!!",
                "?*?X???X?*?X!!*!",
                "???X???X???X!!!!",
                "???X?*?X???X!!!!" }, L), Lamps.U, Lamps.V);
            // Two amber lamps with hot cores flank a dark housing that has a small red centre.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "??????XXXX??????",
                "??**??XXXX??**??",
                "?****?X!!X?****?",
                "?****?X!!X?****?",
                "?****?XXXX?****?",
                "??**??XXXX??**??",
                "??????XXXX??????",
                "??????XXXX??????" }, L), LampFront.U, LampFront.V);

            // -- Drone lens: unlit aperture and its fullbright lit twin.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "2222222222222224",
                "3ZZZZZZZ3ZZZZZZ5",
                "3ZXXXXXZ3ZXmXXZ5",
                "3ZZZZZZZ3ZXXXXZ5",
                "3ZXZXZXZ3ZXXXXZ5",
                "3ZZZZZZZ3ZZZZZZ5",
                "3k3k3k3k33333335",
                "5555555555555556" }, L), LensDrone.U, LensDrone.V);
            // Lit twin of the drone lens: amber marks over the left slots and a red glow with hot
            // core over the right aperture.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "................",
                "................",
                "..?????....!*!..",
                "..........!**!..",
                "..?.?.?...!!!!..",
                "...........!!...",
                "................",
                "................" }, L), LensDroneLit.U, LensDroneLit.V);

            // The chamber and rod banks are drawn after the other surfaces but before RefreshKey.
            StampChamber(atlas, L);

            // Called once, after the last stamp; any new surface should be stamped before this
            // call.
            atlas.RefreshKey();
            return atlas;
        }

        // -- The shutter chamber: belly faceplate, three rod banks (lit,
        //    pulse, dead) and the dead lamp panel.
        static void StampChamber(Shooter98Texture atlas, Shooter98PixelLegend L)
        {
            // Chamber belly faceplate: ribbed plate with an amber hazard band.
            string[] ribs = new string[] {
                "425k444444444444444444k254",
                "42544444444444444444444254",
                "425444t4444444444444444254",
                "42544sts444444444444444254",
                "42544444444444444444444254",
                "22222222222222222222222222",
                "44444444444444444444444444",
                "55555555555555555555555555",
                "42544444444444444444444254",
                "425k444444444444444444k254",
                "42544444444444444t44444254",
                "XXXXXXXXXXXXXXXXXXXXXXXXXX",
                "yyXXyyXXyyXXyyXXyyXXyyXXyy",
                "yXXyyXXyyXXyyXXyyXXyyXXyyX",
                "XXyyXXyyXXyyXXyyXXyyXXyyXX",
                "XyyXXyyXXyyXXyyXXyyXXyyXXy",
                "XXXXXXXXXXXXXXXXXXXXXXXXXX",
                "42544444444444444444444254",
                "425k444444444444444444k254",
                "4254444444444444444st44254",
                "22222222222222222222222222",
                "44444444444444444444444444",
                "55555555555555555555555555",
                "42544444444444444444444254",
                "425444t4444444444444444254",
                "42544444444444444444444254",
                "425k444444444444444444k254",
                "42544444444444444444444254" };
            // Assembled row by row: two border rows, 28 ribbed rows, then two border rows, giving
            // the 32 rows of ShutterChamber.
            string[] belly = new string[32];
            belly[0] = "22222222222222222222222222222224";
            belly[1] = "23333333333333333333333333333345";
            // Each rib row gets a 3-character frame on each side: 3 + 26 + 3 = 32 wide, filling
            // belly rows 2 to 29. With 29 or 30 rib rows the extras are replaced by the bottom
            // borders set next. With 31 or more the loop runs off the 32-entry array, and with
            // fewer than 28 some entries stay null.
            for (int i = 0; i < ribs.Length; i++) belly[2 + i] = "236" + ribs[i] + "645";
            belly[30] = "24444444444444444444444444444445";
            belly[31] = "55555555555555555555555555555556";
            // Stamped at the chamber's corner, so the 32x32 belly fills the region exactly.
            atlas.Stamp(Shooter98Texture.FromRows(belly, L),
                CoreMachineArt.ShutterChamber.U, CoreMachineArt.ShutterChamber.V);

            // Each bank passes a rod row, two dither rows and a clamp row. The lit bank mixes
            // amber '?', hot '*' and red '!'.
            StampRods(atlas, L, CoreRodsLit,
                "X?*?X?*?X?*?X?*?", "X!*!X?*?X!*!X?*?", "X?*?X!*!X?*?X!*!", "KyKKKKyKKyKKKKyK");
            // The pulse bank uses only '!' and '?', with no hot '*'.
            StampRods(atlas, L, CoreRodsPulse,
                "X!?!X!?!X!?!X!?!", "X!!!X!?!X!!!X!?!", "X!?!X!!!X!?!X!!!", "KyKKKKyKKyKKKKyK");
            // The dead bank uses rust steps 'u' and 't' and an amber 'w' clamp, none of them
            // fullbright.
            StampRods(atlas, L, CoreRodsDead,
                "XutuXutuXutuXutu", "XuuuXutuXuuuXutu", "XutuXuuuXutuXuuu", "KwKKKKwKKwKKKKwK");

            // Dead lamp panel: unlit amber and red cells.
            atlas.Stamp(Shooter98Texture.FromRows(new string[] {
                "wwwXwwwXwwwXOOOO",
                "wzwXwwwXwzwXONNO",
                "wwwXwwwXwwwXONOO",
                "wwwXwzwXwwwXOOOO",
                "wwwXwwwXwwwXOOOO",
                "wzwXwwwXwzwXOONO",
                "wwwXwwwXwwwXOOOO",
                "wwwXwzwXwwwXOOOO" }, L),
                CoreMachineArt.LampsDead.U, CoreMachineArt.LampsDead.V);
        }

        /// <summary>
        /// Builds one 16x32 rod column from four 16-character patterns and stamps it at r's corner.
        /// r's width and height are never read, so the region must be 16x32 to match.
        /// </summary>
        static void StampRods(Shooter98Texture atlas, Shooter98PixelLegend L,
            CoreMachineRegion r, string rod, string ditherA, string ditherB, string clamp)
        {
            // Rod column: edge bands top and bottom, clamp bands at rows 10
            // and 20, and rod / dither rows in between.
            string[] rows = new string[32];
            for (int y = 0; y < 32; y++)
            {
                // yy is the row's position within its 10-row band. Fixed rows (0, 1, 10, 11, 20,
                // 21, 30, 31) are matched first, so yy decides only the remaining rows.
                int yy = y % 10;
                // Among the remaining rows, even yy gives the rod row. Odd yy picks ditherA when
                // (yy & 3) is 1 (yy 1, 5, 9) and ditherB for yy 3 and 7. Traced from y = 2 this
                // gives rod, ditherB, rod, ditherA, rod, ditherB, rod, ditherA, and the same
                // pattern repeats from y = 12 and y = 22.
                rows[y] = y == 0 || y == 31 ? "ZZZZZZZZZZZZZZZZ"
                    : y == 1 || y == 30 ? "XKXKXKXKXKXKXKXK"
                    : y == 10 || y == 20 ? clamp
                    : y == 11 || y == 21 ? "XXXXXXXXXXXXXXXX"
                    : (yy & 1) != 0 ? ((yy & 3) != 1 ? ditherB : ditherA) : rod;
            }
            // Every row is exactly 16 characters, so the column is 16 wide and 32 tall.
            atlas.Stamp(Shooter98Texture.FromRows(rows, L), r.U, r.V);
        }
    }
}
