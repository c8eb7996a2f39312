/*
 * Builds the options for a shooter run and opens its view in the given area, sending prize text
 * and payouts through the prize service. Before a run it shows either a cooldown countdown or
 * prize previews. When a run ends, the AwardPrize callback pays that run once and stores the
 * result, and FinalPrizeLine formats the same stored result. Exceptions while creating the view or
 * awarding are logged and turned into null.
 */
using System;
using System.Globalization;
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Opens the shooter as a licence game and wires its prize lines and payout
    /// through <see cref="Shooter98GamePrizeRule"/> and the prize service.
    /// </summary>
    public static class Shooter98GameHostGlue
    {
        public static ILicenceGame Open(RectTransform area, int ownedEdition, LicenceGamePrizeService prizes, Shooter98GameDefinition definition)
        {
            // A null prizes service is allowed; then no prize lines are shown and nothing is paid.
            if (area == null || definition == null) return null;

            // The prize for a run is paid at most once, whenever the run ends.
            Shooter98GameRunResult paidRun = null;
            // Shared by both lambdas, so FinalPrizeLine keeps showing the outcome of the last
            // award.
            LicenceGamePrizeResult? lastPrize = null;
            Shooter98GameOptions options = new Shooter98GameOptions
            {
                Shareware = ownedEdition == 1,
                Seed = (ulong)DateTime.UtcNow.Ticks,
                PreRunPrizeLine = () => PreRunLine(prizes, definition),
                AwardPrize = run =>
                {
                    try
                    {
                        // The reference check means a repeated call with the same run object pays
                        // nothing more and only rebuilds the line. A different run object replaces
                        // paidRun and can be paid.
                        if (run != null && !ReferenceEquals(run, paidRun))
                        {
                            paidRun = run;
                            // If the rule says not to pay, or there is no service, lastPrize
                            // becomes null and FinalLine returns null.
                            lastPrize = prizes != null && Shooter98GamePrizeRule.ShouldPay(run, definition.Prize)
                                ? prizes.AwardMatch(definition.PrizeKey, Shooter98GamePrizeRule.PaysAsWin(run),
                                    Shooter98GamePrizeRule.PaidSeconds(run, definition.Prize))
                                : (LicenceGamePrizeResult?)null;
                        }
                        return FinalLine(prizes, definition, lastPrize);
                    }
                    catch (Exception e) { Debug.LogException(e); return null; }
                },
                FinalPrizeLine = () => FinalLine(prizes, definition, lastPrize)
            };
            try { return Shooter98GameView.Create(area, definition, options); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        static string PreRunLine(LicenceGamePrizeService prizes, Shooter98GameDefinition def)
        {
            if (prizes == null) return null;
            double cooldown = prizes.GetCooldownRemainingSeconds(def.PrizeKey);
            if (cooldown > 0.0) return Loc.Format("shooter98.prize.cooldown", FormatCountdown(cooldown));
            BigDouble longest = prizes.PreviewPrize(true, 60);
            // The negated comparison shows nothing unless the preview is strictly positive.
            if (!(longest > BigDouble.Zero)) return null;
            return Loc.Format("shooter98.prize.prematch",
                BigDoubleFormatter.FormatMoney(longest),
                BigDoubleFormatter.FormatMoney(prizes.PreviewPrize(false, 60)),
                def.Prize.MaxPaidMinutes.ToString(CultureInfo.InvariantCulture));
        }

        static string FinalLine(LicenceGamePrizeService prizes, Shooter98GameDefinition def, LicenceGamePrizeResult? prize)
        {
            if (prize == null) return null;
            LicenceGamePrizeResult result = prize.Value;
            if (result.Paid) return Loc.Format("shooter98.prize.paid", BigDoubleFormatter.FormatMoney(result.Amount));
            if (result.OnCooldown && prizes != null)
            {
                // The cooldown is read again each time, so the text counts down and becomes null
                // once it expires.
                double remaining = prizes.GetCooldownRemainingSeconds(def.PrizeKey);
                if (remaining > 0.0) return Loc.Format("shooter98.prize.cooldown", FormatCountdown(remaining));
            }
            return null;
        }
        static string FormatCountdown(double seconds)
        {
            // Rounds up, so 125.2 seconds becomes 126 and gives "2:06"; negative input gives
            // "0:00".
            int total = Math.Max(0, (int)Math.Ceiling(seconds));
            int minutes = total / 60;
            int remaining = total % 60;
            string text = remaining.ToString("00", CultureInfo.InvariantCulture);
            return minutes.ToString(CultureInfo.InvariantCulture) + ":" + text;
        }
    }
}
