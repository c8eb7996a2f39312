/*
 * Formats numbers, percentages and game clock times as culture-aware text. Every call resolves its
 * culture by one rule: null means the device culture captured once at startup, and an invariant or
 * neutral culture is replaced by en-US. Percent text is built by hand from a custom numeric format
 * plus the culture's symbol and sign patterns. Dates use a cloned culture switched to a Gregorian
 * calendar, so the cultures passed in are never modified.
 */
namespace InternetCafeIdle
{
    using System;
    using System.Globalization;

    /// <summary>Regional, non-Unity text formatting. All formatting is culture-safe and testable without Unity runtime.</summary>
    public static class RegionalFormat
    {
        /// <summary>
        /// Used in place of any culture that is missing, invariant or neutral, or that rejects a
        /// Gregorian calendar.
        /// </summary>
        const string FallbackCultureName = "en-US";

        /// <summary>
        /// Captured once during static initialization, so later changes to the thread's current
        /// culture do not affect it.
        /// </summary>
        static readonly CultureInfo systemCulture = ResolveSystemCulture();

        /// <summary>The device's regional settings at startup, defaulting to en-US when unavailable.</summary>
        public static CultureInfo SystemCulture
        {
            get { return systemCulture; }
        }

        /// <summary>Formats an integer value with exactly zero fraction digits.</summary>
        public static string FormatInteger(long value, bool useGrouping = true, CultureInfo culture = null)
        {
            // N0 adds group separators, so 12800 becomes "12,800" in en-US, while "0" prints the
            // bare digits.
            return value.ToString(useGrouping ? "N0" : "0", ResolveCulture(culture));
        }

        /// <summary>Formats a finite number using <paramref name="format"/>.</summary>
        public static string FormatNumber(double value, string format = "0.##", CultureInfo culture = null)
        {
            // NaN and infinities print as zero rather than as the culture's NaN or infinity
            // symbols.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                value = 0d;
            }

            // A null or empty format falls back to up to two optional decimals, so 2.5 prints as
            // "2.5" and 3 as "3".
            return value.ToString(string.IsNullOrEmpty(format) ? "0.##" : format, ResolveCulture(culture));
        }

        /// <summary>Formats a number with exactly <paramref name="fractionDigits"/> fraction digits and optional grouping.</summary>
        public static string FormatFixed(double value, int fractionDigits, bool useGrouping = false, CultureInfo culture = null, string fallbackGroupSeparator = null)
        {
            int digits = Math.Max(0, fractionDigits);
            CultureInfo resolved = ResolveCulture(culture);

            // The fallback separator is applied only when grouping is requested and the culture
            // has none. It goes on a read-only clone, so the resolved culture itself stays
            // unchanged.
            if (useGrouping && string.IsNullOrEmpty(resolved.NumberFormat.NumberGroupSeparator) && !string.IsNullOrEmpty(fallbackGroupSeparator))
            {
                CultureInfo grouped = (CultureInfo)resolved.Clone();
                grouped.NumberFormat.NumberGroupSeparator = fallbackGroupSeparator;
                resolved = CultureInfo.ReadOnly(grouped);
            }

            // Two digits with grouping gives "N2", so 1234.5 prints as "1,234.50" in en-US.
            string format = (useGrouping ? "N" : "F") + digits;
            return FormatNumber(value, format, resolved);
        }

        /// <summary>
        /// Formats a percentage like "50%" honoring the culture's percent symbol and pattern. Respects
        /// <see cref="NumberFormatInfo.PercentPositivePattern"/>/<see cref="NumberFormatInfo.PercentNegativePattern"/>
        /// for a literal percent value (0-100 scale).
        /// </summary>
        public static string FormatPercent(double percentage, int minimumFractionDigits = 0, int maximumFractionDigits = 0, CultureInfo culture = null)
        {
            CultureInfo resolved = ResolveCulture(culture);
            int max = Math.Max(0, maximumFractionDigits);
            // The minimum is clamped into 0..max, so a minimum of 3 with a maximum of 1 becomes 1.
            int min = Math.Max(0, Math.Min(minimumFractionDigits, max));
            double value = double.IsNaN(percentage) || double.IsInfinity(percentage) ? 0d : percentage;
            bool isNegative = value < 0;
            // The sign is stripped here and placed later by the culture's negative percent
            // pattern.
            string number = FormatNumber(Math.Abs(value), BuildOptionalFractionFormat(min, max), resolved);
            return ApplyPercentPattern(number, isNegative, resolved);
        }

        /// <summary>Formats a 0-1 ratio as a percentage (for example 0.5 -> "50%").</summary>
        public static string FormatRatioAsPercent(double ratio, int minimumFractionDigits = 0, int maximumFractionDigits = 0, CultureInfo culture = null)
        {
            // Scales by 100 first, so with zero fraction digits 1.2 becomes "120%" in English.
            return FormatPercent(ratio * 100d, minimumFractionDigits, maximumFractionDigits, culture);
        }

        /// <summary>Formats an authored game calendar date-time using a Gregorian calendar.</summary>
        public static string FormatGameDateTime(RuntimeGameTime time, CultureInfo culture = null)
        {
            // Seconds are always zero, and the DateTime constructor throws for out-of-range
            // components such as month 13.
            DateTime value = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
            // Uses the short date and time pattern on a Gregorian calendar, even for cultures
            // whose default calendar differs.
            return value.ToString("g", CreateGregorianCulture(ResolveCulture(culture)));
        }

        /// <summary>Formats an authored game time of day.</summary>
        public static string FormatGameTime(RuntimeGameTime time, CultureInfo culture = null)
        {
            // The fixed date only carries the hour and minute, because the "t" pattern prints no
            // day, month or year.
            DateTime value = new DateTime(2000, 1, 1, time.Hour, time.Minute, 0);
            return value.ToString("t", CreateGregorianCulture(ResolveCulture(culture)));
        }

        static CultureInfo ResolveSystemCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            if (culture == null || Equals(culture, CultureInfo.InvariantCulture) || culture.IsNeutralCulture)
            {
                culture = CultureInfo.GetCultureInfo(FallbackCultureName);
            }

            // Cloned and made read-only so the cached snapshot cannot be altered through
            // SystemCulture.
            return CultureInfo.ReadOnly((CultureInfo)culture.Clone());
        }

        static CultureInfo ResolveCulture(CultureInfo culture)
        {
            if (culture == null)
            {
                return systemCulture;
            }

            // Explicit invariant or neutral cultures get the same en-US substitution as the
            // startup snapshot, and any other culture is used as given.
            if (Equals(culture, CultureInfo.InvariantCulture) || culture.IsNeutralCulture)
            {
                return CultureInfo.GetCultureInfo(FallbackCultureName);
            }

            return culture;
        }

        static CultureInfo CreateGregorianCulture(CultureInfo source)
        {
            CultureInfo clone = (CultureInfo)source.Clone();
            try
            {
                clone.DateTimeFormat.Calendar = new GregorianCalendar();
                return CultureInfo.ReadOnly(clone);
            }
            catch (ArgumentException)
            {
                // Setting a calendar the culture does not support throws an ArgumentException, and
                // en-US formatting is used instead.
                CultureInfo fallback = (CultureInfo)CultureInfo.GetCultureInfo(FallbackCultureName).Clone();
                fallback.DateTimeFormat.Calendar = new GregorianCalendar();
                return CultureInfo.ReadOnly(fallback);
            }
        }

        static string BuildOptionalFractionFormat(int minimumDigits, int maximumDigits)
        {
            // A zero maximum gives "0". Otherwise a minimum of 1 and a maximum of 3 give "0.0##":
            // one decimal always, up to three.
            if (maximumDigits <= 0)
            {
                return "0";
            }

            return "0." + new string('0', minimumDigits) + new string('#', maximumDigits - minimumDigits);
        }

        static string ApplyPercentPattern(string number, bool isNegative, CultureInfo culture)
        {
            NumberFormatInfo info = culture.NumberFormat;
            string symbol = ResolvePercentSymbol(culture);

            if (!isNegative)
            {
                // Patterns 2 and 3 put the symbol first. Any other value puts it right after the
                // number with no space, giving "50%".
                switch (ResolvePercentPositivePattern(culture))
                {
                    case 0: return number + symbol;
                    case 2: return symbol + number;
                    case 3: return symbol + number;
                    default: return number + symbol;
                }
            }

            string sign = info.NegativeSign;
            // Places the culture's negative sign and percent symbol around the unsigned number,
            // and any value not listed gives number, sign, symbol.
            switch (ResolvePercentNegativePattern(culture))
            {
                case 0: return sign + number + symbol;
                case 1: return sign + number + symbol;
                case 2: return sign + symbol + number;
                case 3: return symbol + sign + number;
                case 4: return symbol + number + sign;
                case 5: return number + sign + symbol;
                case 6: return number + symbol + sign;
                case 7: return sign + symbol + number;
                case 8: return number + symbol + sign;
                case 9: return symbol + number + sign;
                case 10: return symbol + sign + number;
                default: return number + sign + symbol;
            }
        }

        static int ResolvePercentPositivePattern(CultureInfo culture)
        {
            // English cultures are forced to pattern 1, which reaches the default branch, so they
            // print "50%".
            return culture.TwoLetterISOLanguageName == "en" ? 1 : culture.NumberFormat.PercentPositivePattern;
        }

        static int ResolvePercentNegativePattern(CultureInfo culture)
        {
            // English cultures are forced to pattern 1, which puts the sign first, as in "-50%".
            return culture.TwoLetterISOLanguageName == "en" ? 1 : culture.NumberFormat.PercentNegativePattern;
        }

        static string ResolvePercentSymbol(CultureInfo culture)
        {
            string symbol = culture.NumberFormat.PercentSymbol;
            // In left-to-right cultures this alternate percent sign is swapped for "%", while
            // right-to-left cultures keep their own symbol.
            if (!culture.TextInfo.IsRightToLeft && symbol == "٪")
            {
                return "%";
            }

            return symbol;
        }
    }
}
