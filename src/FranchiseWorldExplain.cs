using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Says what a franchise world purchase does, from the live sim and a preview of it: the
    /// HUD's advice, the action's name and place, and the before/after rows of the impact panel
    /// and the project tables. Reads only; every string comes formatted.
    /// </summary>
    public static class FranchiseWorldExplain
    {
        /// <summary>
        /// A built project is compared against this copy of the live state without it. Shared, so
        /// a table is only valid until the next BuildProjectTable call.
        /// </summary>
        private static readonly FranchiseWorldSim Without = new FranchiseWorldSim(null);

        /// <summary>
        /// The priced purchase that gains the most per unit of money: each action that can be
        /// done now, or lacks only money, is previewed. A cafe per minute counts as much as the
        /// income of an average cafe. Ties keep the earlier action.
        /// </summary>
        public static FranchiseWorldAdvice PickAdvice(FranchiseWorldPanelSource source)
        {
            FranchiseWorldAdvice best = default(FranchiseWorldAdvice);
            if (source == null)
            {
                return best;
            }

            FranchiseWorldSim sim = source.Sim;
            int total = sim.Total();
            BigDouble incomeBefore = sim.FranchiseIncome();
            double growthBefore = WorldGrowth(sim);
            BigDouble cafeValue = total > 0
                ? incomeBefore / total
                : sim.CafeIncomeBeforeBrand(FranchiseWorldCatalog.FirstMarketIndex);
            BigDouble bestScore = BigDouble.Zero;
            FranchiseWorldActionKind[] kinds =
            {
                FranchiseWorldActionKind.Plant, FranchiseWorldActionKind.PhoneLines, FranchiseWorldActionKind.Generators,
                FranchiseWorldActionKind.BuyOut, FranchiseWorldActionKind.Language, FranchiseWorldActionKind.Depot,
                FranchiseWorldActionKind.Director, FranchiseWorldActionKind.Project,
            };
            for (int k = 0; k < kinds.Length; k++)
            {
                int targets = TargetCount(kinds[k]);
                for (int target = 0; target < targets; target++)
                {
                    FranchiseWorldActionCheck check = source.Check(kinds[k], target);
                    if (!check.HasPrice || !(check.CanDo || check.OnlyMoneyMissing) || check.Price <= BigDouble.Zero)
                    {
                        continue;
                    }

                    FranchiseWorldSim preview = source.Preview(kinds[k], target);
                    double cafesGain = Math.Max(0d, WorldGrowth(preview) - growthBefore);
                    BigDouble incomeGain = BigDouble.Max(BigDouble.Zero, preview.FranchiseIncome() - incomeBefore);
                    BigDouble score = (incomeGain + cafeValue * cafesGain) / check.Price;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = new FranchiseWorldAdvice(kinds[k], target, check.Price, cafesGain, incomeGain, check.CanDo);
                    }
                }
            }

            return best;
        }

        /// <summary>The action with its target, for example "Phone lines in Brazil".</summary>
        public static string ActionName(FranchiseWorldSim sim, FranchiseWorldActionKind kind, int target)
        {
            string key = "franchiseworld.action." + ActionKey(kind);
            if (kind == FranchiseWorldActionKind.PhoneLines && sim != null && target >= 0 && target < FranchiseWorldCatalog.Markets.Count)
            {
                // Phone lines name the step they buy.
                return Loc.Format(key, PlaceName(kind, target), FranchiseWorldText.Integer(sim.State.Markets[target].PhoneLevel + 1));
            }

            return Loc.Format(key, PlaceName(kind, target));
        }

        /// <summary>Where the action works: a market, a region, a language's markets, a chain's markets or the world.</summary>
        public static string WhereLine(FranchiseWorldActionKind kind, int target)
        {
            return Loc.Format("franchiseworld.advice.tip.where." + ActionKey(kind), PlaceName(kind, target));
        }

        /// <summary>
        /// The impact panel's rows for a hovered action: the price against the cash, then the
        /// cafes, growth and income of the market it shows, before and after. A market action
        /// shows its own market; a Language action with a preview row market shows that market;
        /// every other action shows the whole franchise. Rows that do not change are left out.
        /// </summary>
        public static void BuildImpact(FranchiseWorldSim sim, FranchiseWorldSim preview, FranchiseWorldActionKind kind, int target,
            int market, FranchiseWorldActionCheck check, BigDouble cash, FranchiseWorldImpactRows rows, int previewRowMarket)
        {
            if (rows == null)
            {
                return;
            }

            rows.Clear();
            if (sim == null || preview == null)
            {
                return;
            }

            if (check.HasPrice)
            {
                rows.Add(Loc.Get("franchiseworld.impact.price"), FranchiseWorldText.Money(check.Price), FranchiseWorldText.Money(cash), true);
                rows.PriceShort = check.Price > cash;
            }

            int shown = IsMarketAction(kind) ? target : (kind == FranchiseWorldActionKind.Language ? previewRowMarket : -1);
            if (shown < 0 && IsMarketAction(kind))
            {
                shown = market;
            }

            if (shown >= 0 && shown < FranchiseWorldCatalog.Markets.Count)
            {
                AddCafes(rows, sim.Own(shown), sim.CapSeats(shown), preview.Own(shown), preview.CapSeats(shown));
                AddGrowth(rows, sim.GrowthRate(shown) * 60d, preview.GrowthRate(shown) * 60d);
                AddIncome(rows, sim.MarketIncome(shown), preview.MarketIncome(shown));
                return;
            }

            AddCafes(rows, sim.Total(), TotalCap(sim), preview.Total(), TotalCap(preview));
            AddGrowth(rows, WorldGrowth(sim), WorldGrowth(preview));
            AddIncome(rows, sim.FranchiseIncome(), preview.FranchiseIncome());
        }

        /// <summary>
        /// A project tile's table: not built, the world now against the preview with the project;
        /// built (no preview), the world without the project against the world now. Rows: growth,
        /// income, trial CD stock and trial CD time, each only when it differs.
        /// </summary>
        public static void BuildProjectTable(FranchiseWorldSim sim, FranchiseWorldSim preview, int project, bool built,
            FranchiseWorldImpactRows rows)
        {
            if (rows == null)
            {
                return;
            }

            rows.Clear();
            if (sim == null || project < 0 || project >= FranchiseWorldCatalog.Projects.Count)
            {
                return;
            }

            FranchiseWorldSim before = sim;
            FranchiseWorldSim after = preview;
            if (built)
            {
                Without.State.CopyFrom(sim.State);
                Without.State.Projects[project] = false;
                before = Without;
                after = sim;
            }

            if (after == null)
            {
                return;
            }

            AddGrowth(rows, WorldGrowth(before), WorldGrowth(after));
            AddIncome(rows, before.FranchiseIncome(), after.FranchiseIncome());
            if (before.TrialCdMax != after.TrialCdMax)
            {
                rows.Add(Loc.Get("franchiseworld.impact.cd_stock"), FranchiseWorldText.Integer(before.TrialCdMax), FranchiseWorldText.Integer(after.TrialCdMax));
            }

            if (before.TrialCdEvery != after.TrialCdEvery)
            {
                rows.Add(Loc.Get("franchiseworld.impact.cd_every"), FranchiseWorldText.MinutesSeconds(before.TrialCdEvery), FranchiseWorldText.MinutesSeconds(after.TrialCdEvery));
            }
        }

        private static void AddCafes(FranchiseWorldImpactRows rows, int ownBefore, int capBefore, int ownAfter, int capAfter)
        {
            if (ownBefore != ownAfter || capBefore != capAfter)
            {
                rows.Add(Loc.Get("franchiseworld.impact.cafes"), FranchiseWorldText.Fraction(ownBefore, capBefore), FranchiseWorldText.Fraction(ownAfter, capAfter));
            }
        }

        private static void AddGrowth(FranchiseWorldImpactRows rows, double perMinuteBefore, double perMinuteAfter)
        {
            // Growth shows one decimal, so only a change that shows is a row.
            if (Math.Round(perMinuteBefore * 10d) != Math.Round(perMinuteAfter * 10d))
            {
                rows.Add(Loc.Get("franchiseworld.impact.growth"),
                    Loc.Format("franchiseworld.format.growth_rate", RegionalFormat.FormatNumber(perMinuteBefore, "0.0")),
                    Loc.Format("franchiseworld.format.growth_rate", RegionalFormat.FormatNumber(perMinuteAfter, "0.0")));
            }
        }

        private static void AddIncome(FranchiseWorldImpactRows rows, BigDouble before, BigDouble after)
        {
            if (before != after)
            {
                rows.Add(Loc.Get("franchiseworld.impact.income"),
                    Loc.Format("franchiseworld.format.income_rate", FranchiseWorldText.Money(before)),
                    Loc.Format("franchiseworld.format.income_rate", FranchiseWorldText.Money(after)));
            }
        }

        /// <summary>Cafes per minute over every market.</summary>
        private static double WorldGrowth(FranchiseWorldSim sim)
        {
            double perSecond = 0d;
            for (int i = 0; i < FranchiseWorldCatalog.Markets.Count; i++)
            {
                perSecond += sim.GrowthRate(i);
            }

            return perSecond * 60d;
        }

        private static int TotalCap(FranchiseWorldSim sim)
        {
            int cap = 0;
            for (int i = 0; i < FranchiseWorldCatalog.Markets.Count; i++)
            {
                if (sim.IsUnlocked(i))
                {
                    cap += sim.CapSeats(i);
                }
            }

            return cap;
        }

        private static bool IsMarketAction(FranchiseWorldActionKind kind)
        {
            return kind == FranchiseWorldActionKind.Plant || kind == FranchiseWorldActionKind.PhoneLines
                || kind == FranchiseWorldActionKind.Generators || kind == FranchiseWorldActionKind.Focus
                || kind == FranchiseWorldActionKind.TrialCd || kind == FranchiseWorldActionKind.AnswerCall;
        }

        private static int TargetCount(FranchiseWorldActionKind kind)
        {
            switch (kind)
            {
                case FranchiseWorldActionKind.BuyOut: return FranchiseWorldCatalog.Units.Count;
                case FranchiseWorldActionKind.Language: return FranchiseWorldCatalog.Languages.Count;
                case FranchiseWorldActionKind.Depot:
                case FranchiseWorldActionKind.Director: return FranchiseWorldCatalog.RegionCount;
                case FranchiseWorldActionKind.Project: return FranchiseWorldCatalog.Projects.Count;
                default: return FranchiseWorldCatalog.Markets.Count;
            }
        }

        private static string ActionKey(FranchiseWorldActionKind kind)
        {
            switch (kind)
            {
                case FranchiseWorldActionKind.PhoneLines: return "phone_lines";
                case FranchiseWorldActionKind.BuyOut: return "buy_out";
                case FranchiseWorldActionKind.TrialCd: return "trial_cd";
                case FranchiseWorldActionKind.AnswerCall: return "answer_call";
                default: return kind.ToString().ToLowerInvariant();
            }
        }

        private static string PlaceName(FranchiseWorldActionKind kind, int target)
        {
            switch (kind)
            {
                case FranchiseWorldActionKind.BuyOut:
                    return target >= 0 && target < FranchiseWorldCatalog.Units.Count ? FranchiseWorldText.UnitName(target) : string.Empty;
                case FranchiseWorldActionKind.Language:
                    return target >= 0 && target < FranchiseWorldCatalog.Languages.Count ? FranchiseWorldText.LanguageName(target) : string.Empty;
                case FranchiseWorldActionKind.Depot:
                case FranchiseWorldActionKind.Director:
                    return target >= 0 && target < FranchiseWorldCatalog.RegionCount ? FranchiseWorldText.RegionName(target) : string.Empty;
                case FranchiseWorldActionKind.Project:
                    return target >= 0 && target < FranchiseWorldCatalog.Projects.Count ? Loc.Get(FranchiseWorldCatalog.Projects[target].NameKey) : string.Empty;
                default:
                    return target >= 0 && target < FranchiseWorldCatalog.Markets.Count ? FranchiseWorldText.MarketName(target) : string.Empty;
            }
        }
    }
}
