/*
 * Lists the game feature ids that research effects can unlock and offers a membership test for
 * them. ResearchService calls IsKnown on UnlockGameFeature targets and only logs a warning for an
 * unknown id; the id is stored either way.
 */
using System;

namespace InternetCafeIdle
{
    public static class ResearchGameFeatureIds
    {
        public const string CheatBooklet = "CheatBooklet";
        public const string WebHomepage = "WebHomepage";
        public const string FreeCell = "FreeCell";
        public const string SolitaireVegas = "SolitaireVegas";
        public const string DogBiscuits = "DogBiscuits";
        public const string LostAndFound = "LostAndFound";
        public const string Postcards = "Postcards";
        public const string PacketSniffer = "PacketSniffer";
        public const string Overclock = "Overclock";
        public const string CdPlayer = "CdPlayer";
        public const string WaterCooler = "WaterCooler";
        public const string BombdusterCustom = "BombdusterCustom";
        public const string TournamentSheet = "TournamentSheet";
        public const string DogFetch = "DogFetch";
        public const string LicenceBestseller = "LicenceBestseller";
        public const string WaitingList = "WaitingList";
        public const string BurnInTest = "BurnInTest";
        public const string SpecCards = "SpecCards";

        /// <summary>
        /// IsKnown searches only this array, so a new constant must be added here as well, or its
        /// id is reported as unknown. The order of entries does not matter to the lookup.
        /// </summary>
        public static readonly string[] All =
        {
            CheatBooklet,
            WebHomepage,
            FreeCell,
            SolitaireVegas,
            DogBiscuits,
            LostAndFound,
            Postcards,
            PacketSniffer,
            Overclock,
            CdPlayer,
            WaterCooler,
            BombdusterCustom,
            TournamentSheet,
            DogFetch,
            LicenceBestseller,
            WaitingList,
            BurnInTest,
            SpecCards,
        };

        /// <summary>
        /// The input is trimmed before the lookup, so " FreeCell " counts as known. The match
        /// itself is ordinal and case-sensitive. Null, empty or whitespace input returns false.
        /// </summary>
        public static bool IsKnown(string featureId)
        {
            return !string.IsNullOrWhiteSpace(featureId)
                   && Array.IndexOf(All, featureId.Trim()) >= 0;
        }
    }
}
