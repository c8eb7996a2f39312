/*
 * Builds a LIGA 98 view inside the given area and wires prize handling into its launch options.
 * The AwardPrize callback claims a prize for a match result. FinalPrizeLine and PreMatchPrizeLine
 * turn the prize service's state into the view's prize texts. The closure variables paidResult,
 * lastPrize and noIncome are shared by the award callback and the final-line callback, so the
 * final line reflects the latest claim. If setup throws, the exception is logged, any created view
 * is destroyed and null is returned.
 */
using System;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Supplies the prize service to the standalone LIGA 98 view, which has
    /// no knowledge of prizes itself.
    /// </summary>
    public static class Liga98GameHostGlue
    {
        public static ILicenceGame Open(RectTransform area, int ownedEdition, LicenceGamePrizeService prizes)
        {
            if (area == null) return null;
            Liga98GameView view = null;
            try
            {
                view = Liga98GameView.Create(area);
                if (view == null) return null;
                // An owned edition of exactly 1 launches the shareware game; any other value
                // launches the full one.
                bool shareware = ownedEdition == 1;
                Liga98MatchResult paidResult = null;
                LicenceGamePrizeResult? lastPrize = null;
                bool noIncome = false;
                view.Open(new Liga98LaunchOptions
                {
                    Shareware = shareware,
                    AwardPrize = result =>
                    {
                        // One result, one paid claim.
                        if (result == null || ReferenceEquals(result, paidResult)) return false;
                        // The result is recorded before the pay checks, so a result that pays
                        // nothing is not claimed again. The previous prize and no-income flag are
                        // cleared for the final line.
                        paidResult = result;
                        lastPrize = null;
                        noIncome = false;
                        if (!Liga98PrizeRule.ShouldPay(result) || prizes == null) return false;
                        bool isWin = Liga98PrizeRule.PaysAsWin(result);
                        int seconds = Liga98PrizeRule.RegulationSeconds(result);
                        lastPrize = prizes.AwardMatch("LIGA98", isWin, seconds);
                        // No income means the claim neither paid nor hit a cooldown, and a preview
                        // for the same outcome and length is not above zero.
                        noIncome = !lastPrize.Value.Paid && !lastPrize.Value.OnCooldown &&
                                   !(prizes.PreviewPrize(isWin, seconds) > BigDouble.Zero);
                        return lastPrize.Value.Paid;
                    },
                    FinalPrizeLine = () => FinalLine(prizes, lastPrize, noIncome),
                    PreMatchPrizeLine = () => PreMatchLine(prizes, shareware),
                });
                return view;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                // Create may have succeeded before Open threw, so the half-built view's object is
                // destroyed.
                if (view != null) UnityEngine.Object.Destroy(view.gameObject);
                return null;
            }
        }

        /// <summary>
        /// Returns null before any claim. Otherwise it returns the paid amount, the no-income note,
        /// or the remaining cooldown; null hides the line.
        /// </summary>
        static string FinalLine(LicenceGamePrizeService prizes,
                                LicenceGamePrizeResult? prize, bool noIncome)
        {
            if (!prize.HasValue) return null;
            LicenceGamePrizeResult shown = prize.Value;
            if (shown.Paid)
                return Loc.Format("liga98.prize.paid",
                                  BigDoubleFormatter.FormatMoney(shown.Amount));
            if (!shown.OnCooldown)
                return noIncome ? Loc.Get("liga98.prize.no_income") : null;
            if (prizes == null) return null;
            double seconds = prizes.GetCooldownRemainingSeconds("LIGA98");
            // A cooldown that has run out by the time the line is read shows nothing.
            return seconds > 0d
                ? Loc.Format("liga98.prize.cooldown", FormatCountdown(seconds))
                : null;
        }

        /// <summary>
        /// A running cooldown takes precedence over the preview. Otherwise the win and loss prizes
        /// for the planned match length are shown, or nothing if a win would pay zero.
        /// </summary>
        static string PreMatchLine(LicenceGamePrizeService prizes, bool shareware)
        {
            if (prizes == null) return null;
            double remaining = prizes.GetCooldownRemainingSeconds("LIGA98");
            if (remaining > 0d) return Loc.Format("liga98.prize.cooldown", FormatCountdown(remaining));
            int seconds = Liga98PrizeRule.PlannedRegulationSeconds(shareware);
            BigDouble win = prizes.PreviewPrize(won: true, seconds);
            return win > BigDouble.Zero
                ? Loc.Format("liga98.prize.prematch",
                             BigDoubleFormatter.FormatMoney(win),
                             BigDoubleFormatter.FormatMoney(prizes.PreviewPrize(won: false, seconds)))
                : null;
        }

        static string FormatCountdown(double seconds)
        {
            // Rounds up and clamps at zero, so 61.2 seconds prints 1:02; minutes are not capped,
            // so 3600 prints 60:00.
            int total = Math.Max(0, (int)Math.Ceiling(seconds));
            return (total / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   ":" + (total % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
