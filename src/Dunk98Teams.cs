/*
 * Builds a fixed roster of eight teams with three players each, created once when the class is
 * first used. The private helpers Team and P make each team and player. Find looks a team up by
 * abbreviation. Player and team Overall ratings are integer averages, so each truncates.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class Dunk98PlayerDef
    {
        public string Id;
        public string NameKey;
        public int Number;
        public Dunk98Role Role;
        public int Speed, Two, Three, Dunk, Defence;
        public float Scale;
        public int Skin, Hair, HairStyle;

        public int Overall
        {
            // Integer division truncates. For example, BAY #4 gives 90 + 82 + 88 + 62 + 74 = 396,
            // and 396 / 5 = 79.
            get { return (Speed + Two + Three + Dunk + Defence) / 5; }
        }
    }

    public sealed class Dunk98TeamDef
    {
        public string Abbreviation;
        public string NameKey;
        public int Jersey;
        public int Trim;
        public Dunk98PlayerDef[] Players;

        public int Overall
        {
            // Reads exactly three players, which Team always builds. For BAY this is (79 + 82 +
            // 80) / 3 = 241 / 3 = 80.
            get { return (Players[0].Overall + Players[1].Overall + Players[2].Overall) / 3; }
        }
    }

    public static class Dunk98Teams
    {
        const int SkinA = 0x704830;
        const int SkinB = 0xE8BA94;
        const int SkinC = 0x966240;
        const int SkinD = 0xECC29C;
        const int SkinE = 0x603C28;
        const int SkinF = 0xC89264;
        const int SkinG = 0xB07850;
        const int HairBlack = 0x1E1612;
        const int HairBrown = 0x643E20;
        const int HairBlond = 0xD6B260;
        const int HairRed = 0x96401E;
        /// <summary>
        /// Hair style codes, stored as HairStyle.
        /// </summary>
        const int Short = 0, Shaved = 1, FlatTop = 2;

        /// <summary>
        /// Each entry lists players in Guard, Wing, Big order. The lowercase team string passed to
        /// P is typed separately and is not derived from the abbreviation.
        /// </summary>
        public static readonly Dunk98TeamDef[] All =
        {
            Team("BAY", 0xEEEEE6, 0x007A84,
                P("bay", 4, Dunk98Role.Guard, 90, 82, 88, 62, 74, 0.97f, SkinA, HairBlack, Short),
                P("bay", 11, Dunk98Role.Wing, 84, 86, 80, 80, 80, 1.00f, SkinE, HairBlack, FlatTop),
                P("bay", 32, Dunk98Role.Big, 74, 84, 64, 92, 90, 1.04f, SkinB, HairBlond, Short)),
            Team("RDG", 0xAA1C24, 0xF4BE30,
                P("rdg", 7, Dunk98Role.Guard, 88, 84, 86, 60, 74, 0.97f, SkinD, HairBrown, Short),
                P("rdg", 21, Dunk98Role.Wing, 84, 84, 78, 82, 78, 1.00f, SkinC, HairBlack, Shaved),
                P("rdg", 44, Dunk98Role.Big, 74, 82, 62, 90, 88, 1.04f, SkinF, HairBlack, Short)),
            Team("NFD", 0x225C34, 0xECE2C4,
                P("nfd", 3, Dunk98Role.Guard, 84, 76, 82, 54, 70, 0.98f, SkinB, HairRed, Short),
                P("nfd", 15, Dunk98Role.Wing, 78, 78, 74, 74, 76, 1.00f, SkinD, HairBrown, FlatTop),
                P("nfd", 50, Dunk98Role.Big, 68, 78, 56, 86, 86, 1.04f, SkinG, HairBlack, Shaved)),
            Team("PSB", 0x182454, 0xB0B4BC,
                P("psb", 9, Dunk98Role.Guard, 88, 80, 84, 56, 74, 0.97f, SkinG, HairBlack, Short),
                P("psb", 23, Dunk98Role.Wing, 80, 82, 76, 78, 80, 1.01f, SkinA, HairBlack, Shaved),
                P("psb", 41, Dunk98Role.Big, 70, 80, 58, 88, 88, 1.03f, SkinD, HairBlond, Short)),
            Team("CVJ", 0xE26E1E, 0x1C1C1E,
                P("cvj", 5, Dunk98Role.Guard, 94, 86, 90, 66, 78, 0.97f, SkinE, HairBlack, Short),
                P("cvj", 14, Dunk98Role.Wing, 86, 88, 82, 84, 82, 1.01f, SkinB, HairBrown, Short),
                P("cvj", 33, Dunk98Role.Big, 76, 86, 64, 94, 92, 1.04f, SkinC, HairBlack, FlatTop)),
            Team("HLW", 0x582880, 0xF8D634,
                P("hlw", 1, Dunk98Role.Guard, 84, 74, 80, 52, 68, 0.98f, SkinF, HairBlack, Short),
                P("hlw", 20, Dunk98Role.Wing, 76, 76, 72, 74, 74, 1.00f, SkinB, HairBlond, Short),
                P("hlw", 52, Dunk98Role.Big, 66, 76, 54, 84, 84, 1.03f, SkinE, HairBlack, Shaved)),
            Team("STB", 0x808288, 0x701828,
                P("stb", 6, Dunk98Role.Guard, 86, 78, 84, 56, 72, 0.98f, SkinD, HairBrown, Short),
                P("stb", 24, Dunk98Role.Wing, 80, 82, 76, 76, 78, 1.01f, SkinG, HairBlack, FlatTop),
                P("stb", 45, Dunk98Role.Big, 70, 80, 58, 88, 86, 1.04f, SkinA, HairBlack, Shaved)),
            Team("LKM", 0x6EAAE0, 0xF6F6F2,
                P("lkm", 2, Dunk98Role.Guard, 95, 87, 91, 67, 79, 0.97f, SkinC, HairBlack, Short),
                P("lkm", 12, Dunk98Role.Wing, 87, 89, 83, 85, 83, 1.01f, SkinE, HairBlack, Shaved),
                P("lkm", 34, Dunk98Role.Big, 77, 87, 65, 95, 93, 1.04f, SkinB, HairRed, Short)),
        };

        /// <summary>
        /// Exact, case-sensitive match. Returns the first team that matches, or null if none does.
        /// </summary>
        public static Dunk98TeamDef Find(string abbreviation)
        {
            for (var i = 0; i < All.Length; i++)
            {
                if (All[i].Abbreviation == abbreviation)
                {
                    return All[i];
                }
            }
            return null;
        }

        static Dunk98TeamDef Team(string abbreviation, int jersey, int trim,
            Dunk98PlayerDef player0, Dunk98PlayerDef player1, Dunk98PlayerDef player2)
        {
            var t = new Dunk98TeamDef();
            t.Abbreviation = abbreviation;
            // ToLowerInvariant keeps the key free of culture-specific casing. Example: "BAY" gives
            // "caldara.team.bay.name".
            t.NameKey = "caldara.team." + abbreviation.ToLowerInvariant() + ".name";
            t.Jersey = jersey;
            t.Trim = trim;
            // The array order follows the argument order, so Players[0] is the first player passed
            // in.
            t.Players = new[] { player0, player1, player2 };
            return t;
        }

        static Dunk98PlayerDef P(string team, int number, Dunk98Role role,
            int speed, int two, int three, int dunk, int defence,
            float scale, int skin, int hair, int hairStyle)
        {
            var p = new Dunk98PlayerDef();
            // For example, team "bay" with number 4 gives the Id "bay_4". NameKey adds a fixed
            // prefix to the same pair.
            p.Id = team + "_" + number;
            p.NameKey = "caldara.player." + team + "_" + number;
            p.Number = number;
            p.Role = role;
            p.Speed = speed;
            p.Two = two;
            p.Three = three;
            p.Dunk = dunk;
            p.Defence = defence;
            p.Scale = scale;
            p.Skin = skin;
            p.Hair = hair;
            p.HairStyle = hairStyle;
            return p;
        }
    }
}
