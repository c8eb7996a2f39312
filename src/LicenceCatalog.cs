/*
 * Holds the licence catalogue: each title's genre, required Licence Quality, Shareware price and
 * base bonus. It also holds the four-step edition ladder that multiplies bonus and price, numbered
 * edition 1 to 4. GetEditionBonus and GetEditionPrice take a title and an edition number and
 * return zero when either is out of range. A separate list of retired keys lets callers recognise
 * titles no longer offered.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Immutable once built. The constructor accepts any values, but NameKey needs a non-null Key
    /// because it calls ToLowerInvariant.
    /// </summary>
    public sealed class LicenceTitleDefinition
    {
        public string Key
        {
            get;
        }

        public LicenceGenre Genre
        {
            get;
        }

        public int RequiredQuality
        {
            get;
        }

        /// <summary>T1 (Shareware Edition) unlock and base price, A$.</summary>
        public BigDouble SharewarePrice
        {
            get;
        }

        /// <summary>T1 (Shareware Edition) Licence Quality bonus; the edition ladder scales it.</summary>
        public float BaseBonus
        {
            get;
        }

        public bool IsGame
        {
            get
            {
                // Five genres count as games; Web, Chat and LanShooter titles in Titles return
                // false.
                return Genre == LicenceGenre.Arcade || Genre == LicenceGenre.Strategy
                    || Genre == LicenceGenre.Racing || Genre == LicenceGenre.Sports
                    || Genre == LicenceGenre.Fighting;
            }
        }

        /// <summary>Loc key for the licence's proper-noun display title.</summary>
        public string NameKey
        {
            get
            {
                // Key CALDARA gives licences.title.caldara, while DiscSpriteName keeps the key's
                // case: Licences_Disc_CALDARA.
                return "licences.title." + Key.ToLowerInvariant();
            }
        }

        /// <summary>Sprite the licence's disc/cartridge is drawn with.</summary>
        public string DiscSpriteName
        {
            get
            {
                return "Licences_Disc_" + Key;
            }
        }

        public LicenceTitleDefinition(string key, LicenceGenre genre, int requiredQuality,
            BigDouble sharewarePrice, float baseBonus)
        {
            Key = key;
            Genre = genre;
            RequiredQuality = requiredQuality;
            SharewarePrice = sharewarePrice;
            BaseBonus = baseBonus;
        }
    }

    /// <summary>Designer-owned licence balance values and the edition ladder.</summary>
    public static class LicenceBalance
    {
        /// <summary>
        /// Both edition factor arrays hold exactly this many entries, indexed by edition-1.
        /// </summary>
        public const int EditionCount = 4;

        // Required Licence Quality per tier, T1 .. T5.
        public const int BasicQuality = 25;
        public const int StandardQuality = 40;
        public const int GoodQuality = 55;
        public const int ProQuality = 70;
        public const int EliteQuality = 85;

        public const float BelowRequirementBonusShare = 0.5f;

        public const double EditionPriceFactor = 3.0;

        // Shareware Licence Quality bonus per tier, T1 .. T5.
        public const float BasicBonus = 0.24f;
        public const float StandardBonus = 0.28f;
        public const float GoodBonus = 0.40f;
        public const float ProBonus = 0.56f;
        public const float EliteBonus = 0.72f;

        /// <summary>Edition ladder Shareware -> Retail -> LAN -> Gold. Factors scale the unlocked
        /// tier's base licence Quality bonus (edition 1 is factor 1); prices scale the catalogue Shareware
        /// price.</summary>
        public static readonly float[] EditionBonusFactors = { 1.0f, 2.0f, 3.5f, 6.0f };

        /// <summary>
        /// Multipliers on the Shareware price. KINGS at 42,000,000 costs 302,400,000 as Retail,
        /// 88,200,000,000 as LAN and 2,520,000,000,000 as Gold.
        /// </summary>
        public static readonly double[] EditionPriceFactors = { 1.0, 7.2, 2100.0, 60000.0 };

        /// <summary>
        /// A case-sensitive linear scan of RetiredTitleKeys; a null key is never retired.
        /// </summary>
        public static bool IsRetiredTitleKey(string key)
        {
            if (key == null)
            {
                return false;
            }
            for (int i = 0; i < RetiredTitleKeys.Count; i++)
            {
                if (string.Equals(RetiredTitleKeys[i], key, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        public static string GetEditionNameKey(int edition)
        {
            switch (edition)
            {
                case (int)LicenceEdition.Shareware:
                    return "licences.edition.shareware";

                case (int)LicenceEdition.Retail:
                    return "licences.edition.retail";

                case (int)LicenceEdition.LanLicence:
                    return "licences.edition.lan";

                case (int)LicenceEdition.GoldEdition:
                    return "licences.edition.gold";
            }

            // Any edition number not matched above gets an empty string rather than an error.
            return string.Empty;
        }

        public static float GetEditionBonus(LicenceTitleDefinition title, int edition)
        {
            // A null title or an edition outside 1..EditionCount yields 0, so callers need no
            // range check of their own.
            if (title == null || edition <= 0 || edition > EditionCount)
            {
                return 0.0f;
            }
            // Edition 1 keeps the base bonus. A Good-tier title's 0.40 becomes 0.80, 1.40 and 2.40
            // for editions 2 to 4.
            return title.BaseBonus * EditionBonusFactors[edition - 1];
        }

        public static BigDouble GetEditionPrice(LicenceTitleDefinition title, int edition)
        {
            if (title == null || edition <= 0 || edition > EditionCount)
            {
                return BigDouble.Zero;
            }
            return title.SharewarePrice * EditionPriceFactors[edition - 1];
        }

        /// <summary>The licences the product carries: web, chat and game titles, each with the same
        /// four-edition ladder.</summary>
        public static readonly IReadOnlyList<LicenceTitleDefinition> Titles = new[]
        {
            new LicenceTitleDefinition("NETVOYAGER4", LicenceGenre.Web, BasicQuality, new BigDouble(3_000_000.0), BasicBonus),
            new LicenceTitleDefinition("IRCLOUNGE", LicenceGenre.Chat, StandardQuality, new BigDouble(6_000_000.0), StandardBonus),
            new LicenceTitleDefinition("CALDARA", LicenceGenre.Sports, GoodQuality, new BigDouble(18_000_000.0), GoodBonus),
            new LicenceTitleDefinition("FATALFIGHT", LicenceGenre.Fighting, GoodQuality, new BigDouble(20_000_000.0), GoodBonus),
            new LicenceTitleDefinition("GLXY", LicenceGenre.Strategy, GoodQuality, new BigDouble(22_000_000.0), GoodBonus),
            new LicenceTitleDefinition("CORE", LicenceGenre.LanShooter, GoodQuality, new BigDouble(26_000_000.0), GoodBonus),
            new LicenceTitleDefinition("FLAW", LicenceGenre.LanShooter, GoodQuality, new BigDouble(30_000_000.0), GoodBonus),
            new LicenceTitleDefinition("HELL", LicenceGenre.LanShooter, GoodQuality, new BigDouble(34_000_000.0), GoodBonus),
            new LicenceTitleDefinition("KINGS", LicenceGenre.Strategy, ProQuality, new BigDouble(42_000_000.0), ProBonus),
            new LicenceTitleDefinition("RPM", LicenceGenre.Racing, ProQuality, new BigDouble(46_000_000.0), ProBonus),
            new LicenceTitleDefinition("LIGA98", LicenceGenre.Sports, ProQuality, new BigDouble(50_000_000.0), ProBonus),
            new LicenceTitleDefinition("PARTWAY", LicenceGenre.LanShooter, EliteQuality, new BigDouble(250_000_000.0), EliteBonus)
        };

        /// <summary>Licence keys the product no longer carries; IsRetiredTitleKey checks against this list.</summary>
        public static readonly IReadOnlyList<string> RetiredTitleKeys = new[]
        {
            "WORDWORKS97", "MAILBOXPRO", "HEYCHAT", "FASTGRAB",
            "REDCOMMAND", "RALLYKINGS", "EMPIRESIEGE2", "TURBOHIGHWAY",
            "FRAGLINE", "BUNKER2"
        };
    }
}
