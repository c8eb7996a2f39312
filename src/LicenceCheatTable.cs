/*
 * Holds the two typed cheat words per licensed game, each paired with a localisation key for what
 * it switches, in a fixed read-only table that is looked up by game key. A session takes one
 * LicenceCheatCodes and matches typed letters against CodeA and CodeB, so every code here must be
 * upper-case A to Z: the session upper-cases each letter and then compares exactly, and the bar
 * accepts at most 12 letters.
 */
using System;

namespace InternetCafeIdle
{
    // The cheat codes of each licensed game: two typed words, A and B, and the
    // localisation keys that name what each one switches.
    public sealed class LicenceCheatCodes
    {
        /// <summary>
        /// GameKey is the lookup key for Find; it may contain digits, as LIGA98 does, because only
        /// the codes are typed.
        /// </summary>
        public readonly string GameKey, CodeA, CodeB, NameKeyA, NameKeyB;

        public LicenceCheatCodes(string gameKey, string codeA, string codeB,
            string nameKeyA, string nameKeyB)
        {
            GameKey = gameKey;
            CodeA = codeA;
            CodeB = codeB;
            NameKeyA = nameKeyA;
            NameKeyB = nameKeyB;
        }

        /// <summary>
        /// Any value other than B, None included, yields the A side.
        /// </summary>
        public string Code(LicenceCheat cheat) { return cheat == LicenceCheat.B ? CodeB : CodeA; }
        public string NameKey(LicenceCheat cheat) { return cheat == LicenceCheat.B ? NameKeyB : NameKeyA; }
    }

    /// <summary>
    /// Several games share name keys, so different codes can switch the same kind of power.
    /// </summary>
    public static class LicenceCheatTable
    {
        public static readonly LicenceCheatCodes Core = new LicenceCheatCodes(
            "CORE", "STEELCAP", "LOADBAY", "licences.cheats.shooter.no_damage", "licences.cheats.shooter.arsenal");
        public static readonly LicenceCheatCodes Hell = new LicenceCheatCodes(
            "HELL", "COLDFEET", "BRIMFUL", "licences.cheats.shooter.no_damage", "licences.cheats.shooter.arsenal");
        public static readonly LicenceCheatCodes Flaw = new LicenceCheatCodes(
            "FLAW", "UNMARKED", "RELIQUARY", "licences.cheats.shooter.no_damage", "licences.cheats.shooter.arsenal");
        public static readonly LicenceCheatCodes PartWay = new LicenceCheatCodes(
            "PARTWAY", "THICKSKIN", "HARDWARE", "licences.cheats.shooter.no_damage", "licences.cheats.shooter.arsenal");
        public static readonly LicenceCheatCodes FatalFight = new LicenceCheatCodes(
            "FATALFIGHT", "STONEWALL", "KNOCKOUT", "licences.cheats.fatalfight.no_damage", "licences.cheats.fatalfight.one_hit");
        public static readonly LicenceCheatCodes Rpm = new LicenceCheatCodes(
            "RPM", "FULLTANK", "HANDBRAKE", "licences.cheats.rpm.nitro", "licences.cheats.rpm.slow_rivals");
        public static readonly LicenceCheatCodes Kings = new LicenceCheatCodes(
            "KINGS", "CLEARSKY", "MASONRY", "licences.cheats.rts.reveal", "licences.cheats.rts.instant");
        public static readonly LicenceCheatCodes Glxy = new LicenceCheatCodes(
            "GLXY", "STARCHART", "WARPYARD", "licences.cheats.rts.reveal", "licences.cheats.rts.instant");
        public static readonly LicenceCheatCodes Caldara = new LicenceCheatCodes(
            "CALDARA", "SWISHER", "PUMPKIN", "licences.cheats.caldara.always_score", "licences.cheats.big_heads");
        public static readonly LicenceCheatCodes Liga98 = new LicenceCheatCodes(
            "LIGA98", "TOPCORNER", "BALLOONS", "licences.cheats.liga98.on_target", "licences.cheats.big_heads");

        /// <summary>
        /// Find searches these ten entries in this order, so with two equal GameKeys only the first
        /// would ever be found.
        /// </summary>
        public static readonly LicenceCheatCodes[] All =
        {
            Core, Hell, Flaw, PartWay, FatalFight, Rpm, Kings, Glxy, Caldara, Liga98
        };

        /// <summary>
        /// Exact ordinal match, so "rpm" finds nothing. Returns null on no match, and a session
        /// built from that null throws ArgumentNullException.
        /// </summary>
        public static LicenceCheatCodes Find(string gameKey)
        {
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(All[i].GameKey, gameKey, StringComparison.Ordinal))
                    return All[i];
            return null;
        }
    }
}
