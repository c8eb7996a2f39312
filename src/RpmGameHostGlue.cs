/*
 * Opens the RPM licence game in a UI area and ties its launch options to the prize service. The
 * pre-race line shows a cooldown or a win/loss prize preview. AwardPrize pays at most once per
 * race result object and stores the outcome in a local that the final line reads. The final line
 * then reports the payout, the cooldown, or that no income is available. Open returns the view, or
 * null if the area is missing, creation fails or an exception is thrown; an exception is logged
 * and any partly created view is destroyed.
 */
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// RPM host→view boundary.
    /// Prize amount/blocker selection lives in RpmPrizeRule and LicenceGamePrizeService;
    /// this static host boundary only maps those reports into Loc resource keys.
    /// </summary>
    public static class RpmGameHostGlue
    {
        /// <summary>
        /// Opens the RPM game inside the given area. Shareware mode follows the owned edition.
        /// </summary>
        public static ILicenceGame Open(RectTransform area, int ownedEdition,
            LicenceGamePrizeService prizes)
        {
            if (area == null)
            {
                return null;
            }

            RpmGameView view = null;
            try
            {
                // Captured by both AwardPrize and FinalPrizeLine, so each opened view keeps its
                // own last outcome.
                LicenceGamePrizeResult? lastPrize = null;
                view = RpmGameView.Create(area);
                if (view == null)
                {
                    return null;
                }

                RpmRaceResult paidResult = null;
                // Shareware is on only when ownedEdition equals 1; any other value launches
                // without it.
                RpmLaunchOptions launch = new RpmLaunchOptions
                {
                    Shareware = ownedEdition == 1,
                    PreRacePrizeLine = () => PreRaceLine(prizes),
                    AwardPrize = result =>
                    {
                        // The same result instance is rejected, so repeated award calls for one
                        // race pay once; a new result object counts as a new race.
                        if (result == null || ReferenceEquals(result, paidResult))
                        {
                            return false;
                        }

                        // Recorded before the payout checks, so a non-paying result is not
                        // re-evaluated either. lastPrize is cleared so the final line describes
                        // only this race.
                        paidResult = result;
                        lastPrize = null;
                        // When nothing is paid here, lastPrize stays null and FinalLine returns
                        // null.
                        if (!RpmPrizeRule.ShouldPay(result) || prizes == null)
                        {
                            return false;
                        }

                        lastPrize = prizes.AwardMatch(
                            "Rpm",
                            RpmPrizeRule.PaysAsWin(result),
                            RpmPrizeRule.RegulationSeconds(result));
                        // Returns the service's Paid flag. An unpaid result, for example during
                        // cooldown, returns false but still keeps lastPrize for FinalLine.
                        return lastPrize.Value.Paid;
                    },
                    FinalPrizeLine = () => FinalLine(prizes, lastPrize)
                };

                view.Open(launch);
                return view;
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
                if (view != null)
                {
                    Object.Destroy(view.gameObject);
                }

                return null;
            }
        }

        static string FinalLine(LicenceGamePrizeService prizes, LicenceGamePrizeResult? prize)
        {
            if (!prize.HasValue)
            {
                return null;
            }

            var result = prize.Value;
            if (result.Paid)
            {
                return Loc.Format("rpm.prize.paid",
                    BigDoubleFormatter.FormatMoney(result.Amount));
            }

            if (!result.OnCooldown)
            {
                // Not paid and not on cooldown: the no-income line appears only when a win preview
                // is not positive; otherwise no final line is shown.
                if (prizes == null || prizes.PreviewPrize(true, 131) > BigDouble.Zero)
                {
                    return null;
                }

                return Loc.Get("rpm.prize.no_income");
            }

            if (prizes == null)
            {
                return null;
            }

            var remaining = prizes.GetCooldownRemainingSeconds("Rpm");
            // On cooldown with time left, the countdown is shown; once remaining reaches 0 nothing
            // is shown.
            return remaining > 0d
                ? Loc.Format("rpm.prize.cooldown",
                    LicenceGameHost.FormatCountdown(remaining))
                : null;
        }

        static string PreRaceLine(LicenceGamePrizeService prizes)
        {
            if (prizes == null)
            {
                return null;
            }

            var remaining = prizes.GetCooldownRemainingSeconds("Rpm");
            // An active cooldown takes precedence over any prize preview.
            if (remaining > 0d)
            {
                return Loc.Format("rpm.prize.cooldown",
                    LicenceGameHost.FormatCountdown(remaining));
            }

            var win = prizes.PreviewPrize(true, 131);
            // The preview line needs a positive win prize, and then shows both the win and loss
            // amounts.
            if (!(win > BigDouble.Zero))
            {
                return null;
            }

            var loss = prizes.PreviewPrize(false, 137);
            return Loc.Format("rpm.prize.prematch",
                BigDoubleFormatter.FormatMoney(win),
                BigDoubleFormatter.FormatMoney(loss));
        }
    }
}
