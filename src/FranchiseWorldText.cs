/*
 * Turns franchise-world catalog indices and values into localized display strings. The static
 * constructor builds the localization keys once from FranchiseWorldCatalog, and the name lookups
 * then index those arrays, returning an empty string (or the English name, for languages) when the
 * index is out of range. Number and tooltip helpers wrap RegionalFormat, BigDoubleFormatter and
 * Loc.Format templates. ResearchName asks the live research service on the game root and caches
 * the research id it matches for each region. FitDosFont remembers each label's first font and
 * material, and switches the label to the current language's primary font only when that first
 * font lacks a letter.
 */
using System;
using System.Globalization;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    public static class FranchiseWorldText
    {
        /// <summary>
        /// Prebuilt digit strings let Digit and MinutesSeconds index into an array instead of
        /// formatting each digit.
        /// </summary>
        static readonly string[] DigitStrings = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        static readonly string[] MarketKeys;
        static readonly string[] FlagshipKeys;
        static readonly string[] RegionKeys;
        static readonly string[] ResearchKeys;
        static readonly string[] DirectorKeys;
        static readonly string[] LanguageKeys;
        static readonly string[] ChainKeys;
        /// <summary>
        /// Lazily filled by RegionResearchId. A null entry means no match has been found yet, so a
        /// region without a matching node is searched again on every call. Its size of four matches
        /// the region count used in the constructor.
        /// </summary>
        static readonly string[] RegionResearchIds = new string[4];
        static readonly string PhoneLinesKey = FranchiseWorldMarketDefinition.BarrierNameKey(
            FranchiseWorldBarrier.PhoneLines);
        static readonly string ImportDutyKey = FranchiseWorldMarketDefinition.BarrierNameKey(
            FranchiseWorldBarrier.ImportDuty);
        static readonly string PowerCutsKey = FranchiseWorldMarketDefinition.BarrierNameKey(
            FranchiseWorldBarrier.PowerCuts);
        static readonly string RivalKey = FranchiseWorldMarketDefinition.BarrierNameKey(
            FranchiseWorldBarrier.Rival);
        static readonly string LanguageKey = FranchiseWorldMarketDefinition.BarrierNameKey(
            FranchiseWorldBarrier.Language);
        /// <summary>
        /// At an absolute value of 100 or more, Factor and Factor2 switch to a grouped whole-number
        /// pattern, so 1234.5 is shown with no decimals.
        /// </summary>
        const double LargeFactor = 100.0;
        const string LargeFactorFormat = "#,##0";
        /// <summary>
        /// Labels are held as weak keys, so an entry does not keep its label alive. Each value is
        /// the font and material seen on that label's first FitDosFont call.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TMP_Text, DosLook> DosLooks =
            new System.Runtime.CompilerServices.ConditionalWeakTable<TMP_Text, DosLook>();

        /// <summary>
        /// Reads FranchiseWorldCatalog on first use of this class, so the catalog must already be
        /// populated by then.
        /// </summary>
        static FranchiseWorldText()
        {
            int count = FranchiseWorldCatalog.Markets.Count;
            MarketKeys = new string[count];
            FlagshipKeys = new string[count];
            for (int i = 0; i < count; i++)
            {
                FranchiseWorldMarketDefinition market = FranchiseWorldCatalog.Markets[i];
                MarketKeys[i] = market.NameKey;
                // An empty key marks a market with no flagship. A legacy city key is lower-cased
                // into a city key, so "ABC" becomes "franchise.city.abc". Otherwise the market's
                // own FlagshipNameKey is used.
                FlagshipKeys[i] = !market.HasFlagship
                    ? string.Empty
                    : market.LegacyCityKey.Length > 0
                        ? "franchise.city." + market.LegacyCityKey.ToLowerInvariant()
                        : market.FlagshipNameKey;
            }

            // Fixed at four, which matches RegionResearchIds. FranchiseWorldCatalog.Regions needs
            // at least four entries, or indexing it here throws.
            int regions = 4;
            RegionKeys = new string[regions];
            ResearchKeys = new string[regions];
            DirectorKeys = new string[regions];
            for (int i = 0; i < regions; i++)
            {
                FranchiseWorldRegionDefinition region = FranchiseWorldCatalog.Regions[i];
                RegionKeys[i] = "franchise.region." + region.ResearchRegionKey.ToLowerInvariant();
                ResearchKeys[i] = region.ResearchNameKey;
                DirectorKeys[i] = region.DirectorNameKey;
            }

            LanguageKeys = new string[FranchiseWorldCatalog.Languages.Count];
            for (int i = 0; i < LanguageKeys.Length; i++)
            {
                LanguageKeys[i] = FranchiseWorldCatalog.Languages[i].NameKey;
            }

            ChainKeys = new string[FranchiseWorldCatalog.Chains.Count];
            for (int i = 0; i < ChainKeys.Length; i++)
            {
                ChainKeys[i] = FranchiseWorldCatalog.Chains[i].NameKey;
            }
        }

        /// <summary>
        /// The double modulo keeps negative input in range: for -3, -3 % 10 is -3, adding 10 gives
        /// 7, and 7 % 10 gives "7". For 13 it gives "3".
        /// </summary>
        public static string Digit(int digit) { return DigitStrings[((digit % 10) + 10) % 10]; }

        public static string MarketName(int market)
        {
            return market >= 0 && market < MarketKeys.Length ? Loc.Get(MarketKeys[market]) : string.Empty;
        }

        public static bool HasFlagship(int market)
        {
            return market >= 0 && market < FlagshipKeys.Length && FlagshipKeys[market].Length > 0;
        }

        public static string FlagshipName(int market)
        {
            return HasFlagship(market) ? Loc.Get(FlagshipKeys[market]) : string.Empty;
        }

        public static string RegionName(int region)
        {
            return region >= 0 && region < RegionKeys.Length ? Loc.Get(RegionKeys[region]) : string.Empty;
        }

        // The name of the research node that unlocks the region.
        // A region with no such node found keeps its generic label.
        public static string ResearchName(int region)
        {
            if (region < 0 || region >= ResearchKeys.Length)
            {
                return string.Empty;
            }

            // Without a game root or context the research service is null, and the generic
            // region-unlock label is used.
            ResearchService research = InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                ? InternetCafeGameRoot.Instance.Context.Research
                : null;
            string id = research != null ? RegionResearchId(research, region) : null;
            // Falls back to the localized key when no node targets the region or the id has no
            // definition.
            return id != null && research.TryGetResearchDefinition(id, out ResearchDefinition node)
                ? node.DisplayName : Loc.Get(ResearchKeys[region]);
        }

        /// <summary>
        /// Scans every research definition's single-choice effects for an UnlockFranchiseRegion
        /// effect whose comma-separated TargetId names this region's code. The first match wins and
        /// is cached. Returns null, and caches nothing, when the definitions are null or nothing
        /// matches.
        /// </summary>
        static string RegionResearchId(ResearchService research, int region)
        {
            if (RegionResearchIds[region] != null)
            {
                return RegionResearchIds[region];
            }

            string code = FranchiseWorldCatalog.Regions[region].ResearchRegionKey;
            var definitions = research.GetResearchDefinitions();
            if (definitions == null)
            {
                return null;
            }

            foreach (ResearchDefinition definition in definitions)
            {
                foreach (ResearchEffectDefinition effect in definition.SingleChoiceEffects)
                {
                    if (effect == null || effect.EffectType != ResearchEffectType.UnlockFranchiseRegion)
                    {
                        continue;
                    }

                    // Each listed entry is trimmed and compared ignoring case, so a TargetId of
                    // "eu, ASIA" matches the code "asia".
                    foreach (string listed in effect.TargetId.Split(','))
                    {
                        if (string.Equals(listed.Trim(), code, StringComparison.OrdinalIgnoreCase))
                        {
                            RegionResearchIds[region] = definition.ResearchId;
                            return RegionResearchIds[region];
                        }
                    }
                }
            }

            return null;
        }

        public static string DirectorName(int region)
        {
            return region >= 0 && region < DirectorKeys.Length ? Loc.Get(DirectorKeys[region]) : string.Empty;
        }

        public static string LanguageName(int language)
        {
            // An unknown language index falls back to the English name rather than to an empty
            // string.
            return language >= 0 && language < LanguageKeys.Length ? Loc.Get(LanguageKeys[language])
                : Loc.Get("settings.language.english");
        }

        // Standalone language word with its first letter capitalised when it starts
        // lower-case; other names are returned unchanged.
        public static string LanguageNameStandalone(int language)
        {
            string name = LanguageName(language);
            // Capitalises the first letter using the current UI culture, for example "français"
            // becomes "Français". Names that are empty or begin with an upper-case or caseless
            // character are returned unchanged.
            return string.IsNullOrEmpty(name) || !char.IsLower(name[0])
                ? name
                : char.ToUpper(name[0],
                    System.Globalization.CultureInfo.CurrentUICulture) + name.Substring(1);
        }

        public static string ChainName(int chain)
        {
            return chain >= 0 && chain < ChainKeys.Length ? Loc.Get(ChainKeys[chain]) : string.Empty;
        }

        public static string UnitName(int unit)
        {
            if (unit < 0 || unit >= FranchiseWorldCatalog.Units.Count)
            {
                return string.Empty;
            }

            FranchiseWorldUnitDefinition definition = FranchiseWorldCatalog.Units[unit];
            // An out-of-range chain or region index on the unit yields an empty part inside the
            // template, not an error.
            return Loc.Format("franchiseworld.country.rival.unit_name",
                ChainName(definition.ChainIndex),
                RegionName(definition.RegionIndex));
        }

        public static string BarrierName(FranchiseWorldBarrier barrier)
        {
            switch (barrier)
            {
                case FranchiseWorldBarrier.PhoneLines: return Loc.Get(PhoneLinesKey);
                case FranchiseWorldBarrier.ImportDuty: return Loc.Get(ImportDutyKey);
                case FranchiseWorldBarrier.PowerCuts: return Loc.Get(PowerCutsKey);
                case FranchiseWorldBarrier.Rival: return Loc.Get(RivalKey);
                // Language and any other unlisted enum value share the language barrier key.
                default: return Loc.Get(LanguageKey);
            }
        }

        public static string Money(BigDouble value) { return BigDoubleFormatter.FormatMoney(value); }

        public static string Integer(int value) { return RegionalFormat.FormatInteger(value, true); }

        // Up to two decimals, without decimals from 100 on.
        public static string Factor(double value)
        {
            // Below 100, "0.##" drops trailing zeros, so 1.50 shows as "1.5" and 2.0 as "2".
            return RegionalFormat.FormatNumber(
                value,
                System.Math.Abs(value) >= LargeFactor ? LargeFactorFormat : "0.##");
        }

        // Always two decimals, without decimals from 100 on.
        public static string Factor2(double value)
        {
            // Below 100, "0.00" keeps both places, so 1.5 shows as "1.50".
            return RegionalFormat.FormatNumber(
                value,
                System.Math.Abs(value) >= LargeFactor ? LargeFactorFormat : "0.00");
        }

        // Grouping separator as its own glyph, or empty for scripts that do not group.
        public static string GroupSeparator()
        {
            // Derives the separator by formatting 1000 and removing the first digit and the last
            // three. "1,000" has length 5, so Substring(1, 1) gives ",". Unseparated "1000" has
            // length 4 and gives an empty string.
            string sample = RegionalFormat.FormatInteger(1000, true);
            return sample.Length > 4 ? sample.Substring(1, sample.Length - 4) : string.Empty;
        }

        public static string Fraction(int value, int max)
        {
            return Loc.Format("franchiseworld.format.fraction", Integer(value), Integer(max));
        }

        public static string FractionTight(int value, int max)
        {
            return Loc.Format("franchiseworld.format.fraction_tight", Integer(value), Integer(max));
        }

        // Price against cash, plus what is missing when it cannot be afforded.
        public static string PriceLine(BigDouble price, BigDouble cash)
        {
            // When cash covers the price, both are shown. Otherwise the shortfall is added too: a
            // price of 500 against cash of 320 shows 180 missing.
            return cash >= price
                ? Loc.Format("franchiseworld.tip.price_cash", Money(price), Money(cash))
                : Loc.Format("franchiseworld.tip.price_short", Money(price), Money(cash),
                    Money(price - cash));
        }

        public static string NowAfter(string now, string after)
        {
            return Loc.Format("franchiseworld.tip.now_after", now, after);
        }

        public static string PipsTitle(string name, int level, int max)
        {
            return Loc.Format("franchiseworld.tip.pips.title", name, Integer(level), Integer(max));
        }

        public static string PipsBody(string now, string next, bool hasNext)
        {
            // At the maximum level there is no next value, so only the current one is shown.
            return hasNext
                ? Loc.Format("franchiseworld.tip.pips.next", now, next)
                : Loc.Format("franchiseworld.tip.pips.max", now);
        }

        public static string SpreadValue(double factor)
        {
            return Loc.Format("franchiseworld.tip.value.spread", Factor(factor));
        }

        public static string EarnValue(double factor)
        {
            return Loc.Format("franchiseworld.tip.value.earn", Factor(factor));
        }

        // M:SS, rounding seconds up.
        public static string MinutesSeconds(double seconds)
        {
            // Seconds round up, and anything at or below zero gives "0:00". For example 125.2
            // becomes 126, which is 2 minutes and a remainder of 6, shown as "2:06". Minutes go
            // through Integer, so large counts get grouping separators.
            int whole = seconds <= 0.0 ? 0 : (int)Math.Ceiling(seconds);
            int minutes = whole / 60;
            int remainder = whole % 60;
            return string.Concat(Integer(minutes), ":", DigitStrings[remainder / 10],
                DigitStrings[remainder % 10]);
        }

        // When the label's own font lacks a letter of the text, switch to the current
        // language's primary font; otherwise restore the label's own font and material.
        public static void FitDosFont(TMP_Text label, string text)
        {
            if (label == null)
            {
                return;
            }

            // The first call for a label records its current font as the original. Later calls
            // compare against that record, even after the label has been switched.
            if (!DosLooks.TryGetValue(label, out DosLook look))
            {
                look = new DosLook { Font = label.font, Material = label.fontSharedMaterial };
                DosLooks.Add(label, look);
            }

            // Primary stays null when the original font covers the text or no primary font is
            // available. In both cases the else branch restores the original font.
            TMP_FontAsset primary = look.Font != null && LacksLetter(look.Font, text)
                ? CurrentPrimaryFont()
                : null;
            if (primary != null)
            {
                // Assigns the font only when it differs, and leaves the material alone when
                // switching to the primary font.
                if (label.font != primary)
                {
                    label.font = primary;
                }
            }
            else if (look.Font != null && label.font != look.Font)
            {
                label.font = look.Font;
                // The stored material is reapplied only when the original font is restored.
                if (look.Material != null)
                {
                    label.fontSharedMaterial = look.Material;
                }
            }
        }

        // True when the text holds a non-ASCII letter the font has no glyph for.
        static bool LacksLetter(TMP_FontAsset font, string text)
        {
            for (int i = 0; text != null && i < text.Length; i++)
            {
                char character = text[i];
                // ASCII characters and non-letters such as digits and punctuation are never
                // checked. HasCharacter is asked about this font alone, without searching
                // fallbacks or adding characters.
                if (character > 127 && char.IsLetter(character)
                    && !font.HasCharacter(character, false, false))
                {
                    return true;
                }
            }

            return false;
        }

        static TMP_FontAsset CurrentPrimaryFont()
        {
            // Returns null when the root, its font config or its localization is missing, so
            // FitDosFont then keeps or restores the original font.
            InternetCafeGameRoot root = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            return root != null && root.FontConfig != null && root.Localization != null
                ? root.FontConfig.GetPrimaryFontAsset(root.Localization.CurrentLanguage)
                : null;
        }

        /// <summary>
        /// Holds the font and shared material a label had when FitDosFont first saw it.
        /// </summary>
        sealed class DosLook
        {
            public TMP_FontAsset Font;
            public Material Material;
        }
    }
}
