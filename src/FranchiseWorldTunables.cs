/*
 * Holds the franchise world's balance numbers in one static class, grouped into spread, limits,
 * rival pacing, pricing and away time. Plain numbers are compile-time constants. Arrays and
 * BigDouble values are static readonly fields, created once when the class is first initialized.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>Balansz; a számokat a user fogja hangolni — név, nem varázsszám.</summary>
    public static class FranchiseWorldTunables
    {
        // ───────── Terjedés ─────────

        public const double SpreadBase = 0.00151;

        public const double Spill = 0.001;

        public const double FarSpill = 0.06;

        public const double Tail = 0.29;

        public const double Momentum = 3000d;

        public const double FocusSpeed = 3d;

        public const double SpillFrom = 0.25;

        // ───────── Korlátok ─────────

        public const double LanguageCapShare = 0.2;
        public const double PowerCutEarn = 0.6;
        /// <summary>
        /// Both maximum levels are 3, matching the lengths of PricePhone and PriceDepot, while
        /// PhoneSpeed and DepotEarn have four entries each.
        /// </summary>
        public const int PhoneMaxLevel = 3;
        public const int DepotMaxLevel = 3;

        public const double CdEvery = 120d;
        public const int CdMax = 5;
        public const int CdMaxSatellite = 8;
        public const double CdFraction = 0.024;
        public const int CdMinimum = 3;
        public const int CdFlip = 3;
        public const double CdDelay = 0.8;
        public const double CdDuration = 2d;

        public const double CallMinimum = 25d;
        public const double CallMaximum = 50d;
        public const double CallDuration = 12d;
        public const int CallFrom = 10;
        public const double CallCashSeconds = 60d;
        public const int CallCafes = 2;

        // ───────── Versenytárs-lépegetés ─────────

        public const double RivalRate = 0.0004;
        public const double RivalMaximum = 0.45;

        public const double SqueezeEvery = 4d;
        public const double DirectorEvery = 4d;
        public const double DirectorCashShare = 0.5;
        public const double DirectorPotMatch = 1d;
        public const double DeskAt = 0.25;
        public const double DeskSpeed = 1.5;
        public const double CableSpeed = 1.5;
        public const double EveningEarn = 1.5;
        public const double NightEarn = 2d;
        public const double SunRate = 1.5;
        public const double SunStart = 95d;

        public const uint RandomSeed = 12345u;

        public const double BrandPerCafe = 1.003;

        public const double GhostIncomeGain = 1.001;

        public const double PriceUnitOffset = 12d;
        public const double PriceExponent = 0.85;
        public const double SizeExponent = 0.6;
        public const double SizeQuotaUnit = 40d;
        public const double DirectorRegionFactor = 0d;

        public const double PriceEnter = 80d;
        public const double PriceFlagship = 60d;
        public const double PriceGenerators = 48d;
        public const double PriceBuyOut = 7d;
        public const double PriceLanguage = 99d;
        public const double PriceDirector = 64d;


        // ───────── Away ─────────

        public const double AwayCapSeconds = 8 * 60 * 60;
        /// <summary>
        /// AwayCapSeconds works out to 8 × 60 × 60 = 28800 seconds (eight hours); this minimum is
        /// 300 seconds (five minutes).
        /// </summary>
        public const double AwayReplayMinimumSeconds = 5 * 60;
        public const double AwayStepSeconds = 1;
        public const double StepSeconds = 0.25;
        public const double MaxTickSeconds = 1;
        /// <summary>
        /// Same value as FranchiseService.PayoutIntervalSeconds, but it is a separate constant, so
        /// changing one leaves the other unchanged.
        /// </summary>
        public const float PayoutIntervalSeconds = 1;

        public const int MilestoneEvery = 100;

        /// <summary>
        /// Four entries, the same count as DirectorAt and the two region factor arrays below.
        /// </summary>
        public static readonly double[] RegionSpeed = { 1.0, 0.4, 0.25, 0.15 };

        public static readonly double[] PhoneSpeed = { 0.25, 0.50, 0.75, 1.0 };

        public static readonly double[] DepotEarn = { 0.50, 0.70, 0.85, 1.0 };

        public static readonly double[] DirectorAt = { 0.25, 0.08, 0.07, 0.10 };

        /// <summary>
        /// Five entries: index 0 is zero, and each later value is roughly double the one before
        /// (6400, 12800, 25550, 51000).
        /// </summary>
        public static readonly BigDouble[] WealthIncome =
        {
            BigDouble.Zero, new BigDouble(6400d), new BigDouble(12800d), new BigDouble(25550d), new BigDouble(51000d)
        };

        public static readonly BigDouble PriceUnitBase = new BigDouble(720000d);
        public static readonly BigDouble PriceUnitIncome = new BigDouble(60000d);

        public static readonly double[] RegionPriceFactor = { 1.0, 3.0, 8.0, 20.0 };

        public static readonly double[] RegionFixFactor = { 1.0, 3.44, 5.5, 8.25 };

        /// <summary>
        /// 2.3e9 is 2,300,000,000.
        /// </summary>
        public static readonly BigDouble FirstFlagshipPrice = new BigDouble(2.3e9);

        public static readonly double[] PricePhone = { 40, 150, 400 };
        public static readonly double[] PriceDepot = { 100, 300, 800 };

        /// <summary>
        /// Four project prices, given as plain doubles rather than BigDouble.
        /// </summary>
        public static readonly double[] PriceProject = { 600, 900, 500, 1500 };
    }
}
