/*
 * Builds the localized strings shown in the cafe log UI, mostly by looking up a fixed key through
 * Loc and formatting counts or money into it. Licence titles are resolved through
 * CafeLogTextSource instead, with fallbacks to the raw title key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace InternetCafeIdle
{
    public static class CafeLogUiText
    {
        public static string LogTitle(string languageCode)
        {
            return Loc.Get("cafelog.v2.ui.log_title");
        }

        public static string CafeTitle(string languageCode)
        {
            return Loc.Get("cafelog.v2.ui.cafe_title");
        }

        public static string NoSignal(string languageCode)
        {
            return Loc.Get("cafelog.v2.ui.no_signal");
        }

        public static string UnknownCustomer(string languageCode)
        {
            return Loc.Get("cafelog.v2.ui.unknown_customer");
        }

        public static string FormatPcTitle(string languageCode, int slotIndex)
        {
            // Slot indexes are zero-based, so slot 0 shows "01" and slot 11 shows "12". The
            // invariant culture keeps the digits fixed across locales, and slot 99 simply prints
            // "100".
            string pcNumber = (slotIndex + 1).ToString("00", CultureInfo.InvariantCulture);
            return Loc.Format("cafelog.v2.ui.pc_title", pcNumber);
        }

        public static string FormatCustomerTooltip(string languageCode, string name, string quality)
        {
            return Loc.Format("cafelog.v2.ui.customer_tooltip", name, quality);
        }

        /// <summary>
        /// Thresholds are checked from the top down and each is inclusive. So 85 gives top_tier, 84
        /// gives strong, 25 gives basic, 1 to 24 gives very_weak, and 0 or any negative value gives
        /// unknown.
        /// </summary>
        public static string PcQuality(string languageCode, int quality)
        {
            string key = quality >= 85
                ? "top_tier"
                : quality >= 70
                    ? "strong"
                    : quality >= 55
                        ? "good"
                        : quality >= 40
                            ? "standard"
                            : quality >= 25
                                ? "basic"
                                : quality > 0
                                    ? "very_weak"
                                    : "unknown";
            return Loc.Get("cafelog.v2.ui.pc_quality." + key);
        }

        public static string LagSurchargeTooltipTitle()
        {
            return Loc.Get("cafelog.v2.ui.lag_surcharge.title");
        }

        /// <summary>
        /// When hasReport is false, the report is not read at all. An incomplete report gives a
        /// single pending line, in its time or money variant. A complete report gives either the
        /// sessions and seconds credited, or the payout and total on two lines. That is followed by
        /// an optional double-credit line, and the body always ends with today's outage count.
        /// </summary>
        public static string LagSurchargeTooltipBody(bool hasReport, CafeLogLagSurchargeReport report)
        {
            if (!hasReport)
            {
                return Loc.Get("cafelog.v2.ui.lag_surcharge.unavailable");
            }

            if (!report.IsComplete)
            {
                return Loc.Get(report.IsTimeCredit
                    ? "cafelog.v2.ui.lag_surcharge.pending_time"
                    : "cafelog.v2.ui.lag_surcharge.pending");
            }

            string body = report.IsTimeCredit
                ? Loc.Format(
                    "cafelog.v2.ui.lag_surcharge.time_credit",
                    RegionalFormat.FormatInteger(report.SessionsCredited),
                    RegionalFormat.FormatNumber(report.SecondsAdded, "0.#"))
                : Loc.Format(
                    "cafelog.v2.ui.lag_surcharge.payout",
                    InternetCafeIdle.Numbers.BigDoubleFormatter.FormatMoney(report.PayoutAmount)) +
                  "\n" +
                  Loc.Format(
                      "cafelog.v2.ui.lag_surcharge.total",
                      InternetCafeIdle.Numbers.BigDoubleFormatter.FormatMoney(report.TotalAmount));
            if (report.DoubleCredit)
            {
                body += "\n" + Loc.Get(report.IsTimeCredit
                    ? "cafelog.v2.ui.lag_surcharge.double_credit_time"
                    : "cafelog.v2.ui.lag_surcharge.double_credit");
            }

            return body + "\n" + Loc.Format(
                "cafelog.v2.ui.lag_surcharge.today",
                RegionalFormat.FormatInteger(report.OutagesToday));
        }

        /// <summary>
        /// Searches LicenceBalance.Titles for an ordinal key match and returns that title's
        /// localized name. If the name resolves empty, the key itself is returned.
        /// </summary>
        public static string LicenceTitleName(string languageCode, string titleKey)
        {
            IReadOnlyList<LicenceTitleDefinition> definitions = LicenceBalance.Titles;
            for (int i = 0; definitions != null && i < definitions.Count; i++)
            {
                if (definitions[i] != null &&
                    string.Equals(definitions[i].Key, titleKey, StringComparison.Ordinal))
                {
                    string value = CafeLogTextSource.Resolve(languageCode, definitions[i].NameKey);
                    return string.IsNullOrEmpty(value) ? titleKey : value;
                }
            }

            // No defined title matched. An empty or null key yields an empty string, and a key
            // that is not retired is shown as is. A retired key is looked up under
            // "licences.title." plus its lowercased form, falling back to the key.
            if (string.IsNullOrEmpty(titleKey))
            {
                return string.Empty;
            }

            if (!LicenceBalance.IsRetiredTitleKey(titleKey))
            {
                return titleKey;
            }

            string legacyValue = CafeLogTextSource.Resolve(
                languageCode,
                "licences.title." + titleKey.ToLowerInvariant());
            return string.IsNullOrEmpty(legacyValue) ? titleKey : legacyValue;
        }

        /// <summary>
        /// Fills the supported-licence message with both counts, each formatted as a regional
        /// integer.
        /// </summary>
        public static string LicenceSupportTooltipBody(int supportedPcCount, int totalPcCount)
        {
            return Loc.Format(
                "cafelog.v2.ui.licence.supported",
                RegionalFormat.FormatInteger(supportedPcCount),
                RegionalFormat.FormatInteger(totalPcCount));
        }
    }
}
