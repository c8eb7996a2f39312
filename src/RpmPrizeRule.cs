/*
 * Decides whether a race result earns a prize, and maps each finishing place to two per-place
 * second values, basis and regulation. A result counts only when the race was finished with a
 * place from 1 to 4. Places 1 and 2 count as wins.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// Holds a race outcome; the rules below read only Finished and Place.
    /// </summary>
    public sealed class RpmRaceResult
    {
        public int RaceId;
        public int PlayerCar;
        public int Place;
        public bool Finished;
        public int RaceTicks;
        public float RaceSeconds;
        public int RaceMs;
        public int BestLapMs;
        public int RegulationSeconds;
    }

    public static class RpmPrizeRule
    {
        public const string PrizeKey = "Rpm";
        public const int FirstPlaceBasisSeconds = 240;
        public const int SecondPlaceBasisSeconds = 170;
        public const int ThirdPlaceBasisSeconds = 120;
        public const int FourthPlaceBasisSeconds = 80;
        public const int FirstPlaceRegulationSeconds = 131;
        public const int SecondPlaceRegulationSeconds = 93;
        public const int ThirdPlaceRegulationSeconds = 206;
        public const int FourthPlaceRegulationSeconds = 137;
        public const int LastWinPlace = 2;
        public const int ServiceWinSecondsPerMinute = 60;
        public const int ServiceLossSecondsPerMinute = 20;

        /// <summary>
        /// Places outside 1 to 4 return 0; place 2, for example, gives 170.
        /// </summary>
        public static int TargetBasisSecondsForPlace(int place)
        {
            switch (place)
            {
                case 1:
                    return FirstPlaceBasisSeconds;
                case 2:
                    return SecondPlaceBasisSeconds;
                case 3:
                    return ThirdPlaceBasisSeconds;
                case 4:
                    return FourthPlaceBasisSeconds;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Places outside 1 to 4 return 0; place 3, for example, gives 206.
        /// </summary>
        public static int RegulationSecondsForPlace(int place)
        {
            switch (place)
            {
                case 1:
                    return FirstPlaceRegulationSeconds;
                case 2:
                    return SecondPlaceRegulationSeconds;
                case 3:
                    return ThirdPlaceRegulationSeconds;
                case 4:
                    return FourthPlaceRegulationSeconds;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// This is false for a null result, an unfinished race, or a place outside 1 to 4.
        /// </summary>
        public static bool ShouldPay(RpmRaceResult result)
        {
            return result != null && result.Finished && result.Place >= 1 && result.Place <= 4;
        }

        /// <summary>
        /// A win needs place 1 or 2 (up to LastWinPlace), so every win also passes ShouldPay.
        /// </summary>
        public static bool PaysAsWin(RpmRaceResult result)
        {
            return result != null && result.Finished && result.Place >= 1 && result.Place <= LastWinPlace;
        }

        /// <summary>
        /// Returns 0 for a null or unfinished result; a finished third place gives 206.
        /// </summary>
        public static int RegulationSeconds(RpmRaceResult result)
        {
            return ShouldPay(result) ? RegulationSecondsForPlace(result.Place) : 0;
        }
    }
}
