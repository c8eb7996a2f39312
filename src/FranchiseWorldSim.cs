/*
 * Runs the franchise world as a step simulation driven only by FranchiseWorldState and a few
 * settable inputs. Owned cafes per market grow toward a cap set by quota, rival seats, languages
 * and taken seats; they spill into neighbouring markets and pay income into an
 * IFranchiseWorldWallet each step. Player actions go through Check, which validates and prices,
 * then Try, which pays, applies and emits; previews reuse the same formulas on a copy. NextRandom
 * is the only source of randomness. Events are queued by Emit and reach the dispatcher only on
 * FlushEvents, and EmitDiffs compares floored counts against a stored baseline to raise opened,
 * rival, milestone and region events.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class FranchiseWorldSim
    {
        /// <summary>
        /// Added before flooring, so a growth sum that lands at 2.9999999999 still counts as three
        /// cafes.
        /// </summary>
        private const double CountEpsilon = 0.000000001d;
        /// <summary>
        /// Catalog market order is the index used for State.Markets, lastOwn and lastRival.
        /// </summary>
        private static readonly IReadOnlyList<FranchiseWorldMarketDefinition> Defs = FranchiseWorldCatalog.Markets;
        /// <summary>
        /// Each entry publishes one event to the dispatcher captured when it was emitted.
        /// </summary>
        private readonly List<Action> pendingEvents = new List<Action>();
        /// <summary>
        /// regionFull, lastOwn, lastRival and milestoneHundreds form the baseline EmitDiffs
        /// compares against, so each change is reported once.
        /// </summary>
        private readonly bool[] regionFull = new bool[4];
        private readonly int[] lastOwn;
        private readonly int[] lastRival;
        private int milestoneHundreds;

        public FranchiseWorldSim(FranchiseWorldState state = null)
        {
            State = state ?? new FranchiseWorldState();
            lastOwn = new int[Defs.Count];
            lastRival = new int[Defs.Count];
            // A supplied state becomes the baseline, so its existing cafes do not raise events on
            // the first EmitDiffs.
            ResyncEventBaseline();
        }

        public FranchiseWorldState State { get; }
        public IFranchiseWorldWallet Wallet { get; set; }
        public RuntimeEventDispatcher Events { get; set; }
        public double MissedCallRewardShare { get; set; }
        public bool AnsweredCallSendsTrialCd { get; set; }
        /// <summary>
        /// Running total of director purchases; it lives on the sim, not in State, and
        /// ProcessPendingAway reads its difference across a catch-up.
        /// </summary>
        public InternetCafeIdle.Numbers.BigDouble DirectorPotSpent { get; private set; } = InternetCafeIdle.Numbers.BigDouble.Zero;
        public bool CallsEnabled { get; set; } = true;
        public double CallIntervalFactor { get; set; } = 1.0d;

        /// <summary>
        /// Advances State.RandomState on every call and mixes it into a 32-bit value divided by
        /// 2^32, giving a number in [0, 1). Every draw, including call timing, call rewards and
        /// call seats, moves the same sequence.
        /// </summary>
        public double NextRandom()
        {
            State.RandomState += 0x6D2B79F5u;
            var t = State.RandomState;
            t = (t ^ (t >> 15)) * (1u | t);
            t = (t + ((t ^ (t >> 7)) * (61u | t))) ^ t;
            return (t ^ (t >> 14)) / 4294967296.0d;
        }

        /// <summary>
        /// Whole cafes and whole rival seats are floored counts of fractional stores; the fraction
        /// is progress toward the next one.
        /// </summary>
        public int Own(int i) { return (int)Math.Floor(State.Markets[i].Growth + CountEpsilon); }
        public int Rival(int i) { return (int)Math.Floor(State.Markets[i].RivalSeats + CountEpsilon); }

        public int Total()
        {
            var n = 0;
            for (var i = 0; i < Defs.Count; i++) n += Own(i);
            return n;
        }

        public int RegionOwn(int region)
        {
            var markets = FranchiseWorldCatalog.Regions[region].Markets;
            var n = 0;
            for (var i = 0; i < markets.Count; i++) n += Own(markets[i]);
            return n;
        }

        public int RegionRival(int region)
        {
            var markets = FranchiseWorldCatalog.Regions[region].Markets;
            var n = 0;
            for (var i = 0; i < markets.Count; i++) n += Rival(markets[i]);
            return n;
        }

        public int RegionCap(int region)
        {
            var markets = FranchiseWorldCatalog.Regions[region].Markets;
            var n = 0;
            for (var i = 0; i < markets.Count; i++) n += CapSeats(markets[i]);
            return n;
        }

        public double RegionCompletion(int region) { return (double)RegionOwn(region) / FranchiseWorldCatalog.Regions[region].Quota; }
        public bool IsRegionComplete(int region) { return RegionOwn(region) >= FranchiseWorldCatalog.Regions[region].Quota; }
        public double WorldCompletion() { return (double)Total() / FranchiseWorldCatalog.QuotaSum; }
        public bool IsUnlocked(int i) { return State.RegionOpen[Defs[i].RegionIndex]; }

        /// <summary>
        /// A negative language index means the market has no language barrier.
        /// </summary>
        public bool LanguageOk(int i)
        {
            var lang = Defs[i].LanguageIndex;
            return lang < 0 || State.Languages[lang];
        }

        /// <summary>
        /// Example: quota 40 gives floor(8) = 8 cafes allowed before the language is bought.
        /// </summary>
        public int LanguageCap(int i) { return (int)Math.Floor(Defs[i].Quota * 0.2d); }

        /// <summary>
        /// The cap is the lower of seats not held by rivals and the language limit plus seats taken
        /// from rivals. Example: quota 40, 5 rival seats, language missing, 3 taken gives min(35, 8
        /// + 3) = 11.
        /// </summary>
        public double Cap(int i)
        {
            var m = Defs[i];
            return Math.Min(m.Quota - Rival(i), (LanguageOk(i) ? m.Quota : LanguageCap(i)) + State.Markets[i].Taken);
        }

        public int CapSeats(int i) { return (int)Math.Floor(Cap(i) + CountEpsilon); }
        /// <summary>
        /// Never negative, even when growth sits above a cap that has shrunk.
        /// </summary>
        public int Free(int i) { return Math.Max(0, CapSeats(i) - Own(i)); }
        /// <summary>
        /// Rivals only move while region 1 is open.
        /// </summary>
        public bool RivalsAlive { get { return State.RegionOpen[1]; } }
        /// <summary>
        /// A market counts as contested only if it has a rival chain, the rival has not been
        /// removed and it still holds a whole seat.
        /// </summary>
        public bool RivalActive(int i) { return Defs[i].ChainIndex >= 0 && !State.Markets[i].RivalGone && Rival(i) > 0; }

        public bool RivalGrowing(int i)
        {
            var m = Defs[i];
            var own = Own(i);
            var rival = Rival(i);
            // Rivals grow while below 45% of quota, while at least two unclaimed seats remain, and
            // only while the player does not lead. Example: quota 100, own 10, rival 12 gives 78
            // unclaimed seats and own <= rival, so they grow; own 13 stops it.
            return RivalsAlive && RivalActive(i) && IsUnlocked(i) && State.Markets[i].RivalSeats < m.Quota * 0.45d && m.Quota - own - rival >= 2 && (own <= rival || own < 1);
        }

        public bool Squeezing(int i)
        {
            var own = Own(i);
            // The reverse of rival growth: a player lead of at least one cafe over the rival makes
            // Step take seats every four seconds.
            return RivalsAlive && RivalActive(i) && own >= 1 && own > Rival(i);
        }

        /// <summary>
        /// Counts whole rival seats across every market of the unit, which is what a buy-out takes.
        /// </summary>
        public int UnitSeats(int unit)
        {
            var markets = FranchiseWorldCatalog.Units[unit].Markets;
            var n = 0;
            for (var i = 0; i < markets.Count; i++) n += Rival(markets[i]);
            return n;
        }

        /// <summary>
        /// Any market of the unit with a planted cafe counts as presence.
        /// </summary>
        public bool UnitPresent(int unit)
        {
            var markets = FranchiseWorldCatalog.Units[unit].Markets;
            for (var i = 0; i < markets.Count; i++) if (State.Markets[markets[i]].Growth >= 1d) return true;
            return false;
        }

        /// <summary>
        /// Same conditions as the BuyOut branch of Check, without the price.
        /// </summary>
        public bool BuyOutOk(int unit)
        {
            var def = FranchiseWorldCatalog.Units[unit];
            return !State.UnitBought[unit] && IsUnlocked(def.Markets[0]) && UnitPresent(unit) && UnitSeats(unit) > 0;
        }

        /// <summary>
        /// Example: 600 cafes in total gives 1 + 0.2 = 1.2 speed.
        /// </summary>
        public double Momentum(int total) { return 1d + total / 3000d; }

        /// <summary>
        /// Region 1 gains from both projects, so with both built it runs at 1.5 × 1.5 = 2.25.
        /// </summary>
        public double CableSpeed(int i)
        {
            var region = Defs[i].RegionIndex;
            var factor = 1d;
            if (State.Projects[0] && (region == 0 || region == 1)) factor *= 1.5d;
            if (State.Projects[1] && (region == 1 || region == 2)) factor *= 1.5d;
            return factor;
        }

        public FranchiseWorldSpeedFactors GetSpeedFactors(int i) { return GetSpeedFactors(i, Total()); }

        /// <summary>
        /// Breaks down the same product that Speed computes; the two must change together or the
        /// breakdown no longer matches the simulation.
        /// </summary>
        public FranchiseWorldSpeedFactors GetSpeedFactors(int i, int total)
        {
            var m = Defs[i];
            var marketState = State.Markets[i];
            return new FranchiseWorldSpeedFactors(
                m.HasPhoneLines ? FranchiseWorldTunables.PhoneSpeed[marketState.PhoneLevel] : 1d,
                State.Focus == i ? 3d : 1d,
                Momentum(total),
                marketState.ManagerDesk ? 1.5d : 1d,
                CableSpeed(i),
                FranchiseWorldTunables.RegionSpeed[m.RegionIndex]);
        }

        /// <summary>
        /// Recomputes Total on each call; Step passes the total from the start of the step instead.
        /// </summary>
        public double Speed(int i) { return Speed(i, Total()); }

        public double Speed(int i, int total)
        {
            var m = Defs[i];
            var marketState = State.Markets[i];
            return (m.HasPhoneLines ? FranchiseWorldTunables.PhoneSpeed[marketState.PhoneLevel] : 1d) * (State.Focus == i ? 3d : 1d) * Momentum(total) * (marketState.ManagerDesk ? 1.5d : 1d) * CableSpeed(i) * FranchiseWorldTunables.RegionSpeed[m.RegionIndex];
        }

        /// <summary>
        /// Zero before planting and at the cap. Example: growth 1, cap 10, speed 1: 0.00151 × 2.5 ×
        /// (1 − 1/10.5)^0.29 ≈ 0.0037 cafes per second. The knee sits half a seat above the cap, so
        /// the rate stays above zero up to the cap itself.
        /// </summary>
        public double GrowthRate(int i)
        {
            var marketState = State.Markets[i];
            var c = Cap(i);
            if (marketState.Growth < 1d || Own(i) >= c) return 0d;
            var knee = c + 0.5d;
            return 0.00151d * Speed(i) * (marketState.Growth + 1.5d) * Math.Pow(Math.Max(0d, 1d - marketState.Growth / knee), 0.29d);
        }

        /// <summary>
        /// Example: a quota of 40 spills once 10 cafes are owned.
        /// </summary>
        public bool IsSpilling(int i) { return Own(i) >= 0.25d * Defs[i].Quota; }
        /// <summary>
        /// Far markets in a region with no depot are seeded at 6% speed until project 2 is built.
        /// </summary>
        public bool IsFarSlow(int i) { return Defs[i].IsFar && State.Depot[Defs[i].RegionIndex] < 1 && !State.Projects[2]; }
        /// <summary>
        /// The sun longitude falls 1.5 degrees per simulated second, so a full day takes 240 s.
        /// </summary>
        public double SunLongitude { get { return Mod360(State.SunStart - State.Time * 1.5d); } }
        public double DayAngle(double longitude) { return Mod360(longitude - SunLongitude); }
        /// <summary>
        /// Evening is angle 90 to 150, a subset of night (beyond ±90); an evening market at night
        /// with project 3 earns 1.5 × 2 = 3 times as much.
        /// </summary>
        public bool IsEvening(int i) { var angle = DayAngle(Defs[i].Longitude); return angle >= 90d && angle < 150d; }
        public bool IsNight(int i) { var angle = DayAngle(Defs[i].Longitude); return angle >= 90d || angle < -90d; }
        /// <summary>
        /// Wraps any finite angle into [-180, 180); for example 190 becomes -170 and 180 becomes
        /// -180.
        /// </summary>
        private static double Mod360(double value) { return ((value % 360d + 540d) % 360d) - 180d; }

        /// <summary>
        /// The import duty factor is read by the region's depot level, power cuts cost 40% until
        /// generators are bought, and night doubles earnings only with project 3.
        /// </summary>
        public FranchiseWorldEarnFactors GetEarnFactors(int i)
        {
            var m = Defs[i];
            var marketState = State.Markets[i];
            return new FranchiseWorldEarnFactors(
                m.HasImportDuty ? FranchiseWorldTunables.DepotEarn[State.Depot[m.RegionIndex]] : 1d,
                m.HasPowerCuts ? (marketState.Generators ? 1d : 0.6d) : 1d,
                IsEvening(i) ? 1.5d : 1d,
                State.Projects[3] && IsNight(i) ? 2d : 1d);
        }

        /// <summary>
        /// Example: 100 cafes give 1.003^100 ≈ 1.35 on every market's income.
        /// </summary>
        public double Brand(int total) { return Math.Pow(1.003d, total); }
        public InternetCafeIdle.Numbers.BigDouble MarketIncome(int i) { return MarketIncome(i, Brand(Total())); }

        /// <summary>
        /// Brand is computed once and shared, so every market uses the same total.
        /// </summary>
        public InternetCafeIdle.Numbers.BigDouble FranchiseIncome()
        {
            var brand = Brand(Total());
            var total = InternetCafeIdle.Numbers.BigDouble.Zero;
            for (var i = 0; i < Defs.Count; i++) total += MarketIncome(i, brand);
            return total;
        }

        public InternetCafeIdle.Numbers.BigDouble RegionIncome(int region)
        {
            var brand = Brand(Total());
            var markets = FranchiseWorldCatalog.Regions[region].Markets;
            var total = InternetCafeIdle.Numbers.BigDouble.Zero;
            for (var i = 0; i < markets.Count; i++) total += MarketIncome(markets[i], brand);
            return total;
        }

        /// <summary>
        /// Only whole cafes earn; a planted market below one whole cafe earns nothing.
        /// </summary>
        private InternetCafeIdle.Numbers.BigDouble MarketIncome(int i, double brand)
        {
            var own = Own(i);
            return own <= 0 ? InternetCafeIdle.Numbers.BigDouble.Zero : IncomeOf(i, own, brand);
        }

        /// <summary>
        /// One cafe at today's earn factors with brand 1, independent of how many are owned.
        /// </summary>
        public InternetCafeIdle.Numbers.BigDouble CafeIncomeBeforeBrand(int i) { return IncomeOf(i, 1d, 1d); }
        /// <summary>
        /// Counts only gains above 0.1%.
        /// </summary>
        public static bool IsNoticeableIncomeGain(InternetCafeIdle.Numbers.BigDouble before, InternetCafeIdle.Numbers.BigDouble after) { return after > before * 1.001d; }

        private InternetCafeIdle.Numbers.BigDouble IncomeOf(int i, double cafes, double brand)
        {
            return FranchiseWorldTunables.WealthIncome[Defs[i].WealthTier] * (cafes * GetEarnFactors(i).Total * brand);
        }

        /// <summary>
        /// Trial CDs open with region 1; project 2 raises the stock limit from 5 to 8 and halves
        /// the refill time from 120 s to 60 s.
        /// </summary>
        public bool TrialCdsOn { get { return State.RegionOpen[1]; } }
        public int TrialCdMax { get { return State.Projects[2] ? 8 : 5; } }
        public double TrialCdEvery { get { return 120d / (State.Projects[2] ? 2d : 1d); } }
        public bool ProjectsTabOpen { get { return State.RegionOpen[2]; } }
        /// <summary>
        /// DirectorAt is a fraction of the region quota that must be owned before a director can be
        /// hired.
        /// </summary>
        public bool DirectorAvailable(int region) { return State.RegionOpen[region] && RegionOwn(region) >= FranchiseWorldTunables.DirectorAt[region] * FranchiseWorldCatalog.Regions[region].Quota; }

        public bool ProjectNeedsMet(int project)
        {
            var needs = FranchiseWorldCatalog.Projects[project].NeedsRegions;
            for (var i = 0; i < needs.Count; i++) if (!State.RegionOpen[needs[i]]) return false;
            return true;
        }

        /// <summary>
        /// The first market can be planted as soon as its region is open; every other market waits
        /// until the first has a whole cafe.
        /// </summary>
        public bool CanPlant(int i) { return State.Markets[i].Growth < 1d && IsUnlocked(i) && (i == FranchiseWorldCatalog.FirstMarketIndex || State.Markets[FranchiseWorldCatalog.FirstMarketIndex].Growth >= 1d); }

        /// <summary>
        /// Blocked reasons are checked in order: trial CDs locked, region locked, no cafe.
        /// </summary>
        public FranchiseWorldCdPlan CdPlan(int i)
        {
            if (!TrialCdsOn) return new FranchiseWorldCdPlan(FranchiseWorldCdKind.None, 0, FranchiseWorldBlockReason.TrialCdsLocked);
            if (!IsUnlocked(i)) return new FranchiseWorldCdPlan(FranchiseWorldCdKind.None, 0, FranchiseWorldBlockReason.RegionLocked);
            if (Own(i) < 1) return new FranchiseWorldCdPlan(FranchiseWorldCdKind.None, 0, FranchiseWorldBlockReason.NoCafeHere);
            var def = Defs[i];
            // Room counts a burst still being released rounded up. Example: quota 100, cap 30, own
            // 20, burst 2.3 leaves 30 − 20 − 3 = 7; the amount is max(3, floor(2.4 + 0.5)) = 3, so
            // a burst of 3 goes out.
            var burstRoom = Cap(i) - Own(i) - Math.Ceiling(State.Markets[i].Burst);
            if (burstRoom >= 1d)
            {
                var amount = Math.Max(3d, Math.Floor(def.Quota * 0.024d + 0.5d));
                return new FranchiseWorldCdPlan(FranchiseWorldCdKind.Burst, (int)Math.Min(burstRoom, amount), FranchiseWorldBlockReason.None);
            }
            // With no room left, a CD flips up to three rival seats instead.
            if (RivalActive(i)) return new FranchiseWorldCdPlan(FranchiseWorldCdKind.Flip, Math.Min(3, Rival(i)), FranchiseWorldBlockReason.None);
            return new FranchiseWorldCdPlan(FranchiseWorldCdKind.None, 0, FranchiseWorldBlockReason.MarketFull);
        }

        /// <summary>
        /// The price unit grows as ((total + 12) × brand) to the power 0.85, scaled by the
        /// tunables; computing it in BigDouble keeps large totals from overflowing a double.
        /// </summary>
        public InternetCafeIdle.Numbers.BigDouble PriceUnit()
        {
            var total = Total();
            var safe = FranchiseWorldTunables.PriceUnitIncome * ((total + 12d) * Brand(total)) / FranchiseWorldTunables.PriceUnitBase;
            return FranchiseWorldTunables.PriceUnitBase * InternetCafeIdle.Numbers.BigDouble.Pow(safe, 0.85d);
        }

        /// <summary>
        /// Example: quota 40 gives size 1 times the region factor; quota 160 gives 4^0.6 ≈ 2.30.
        /// </summary>
        public double MarketSize(int i) { return Math.Pow(Defs[i].Quota / 40d, 0.6d) * FranchiseWorldTunables.RegionPriceFactor[Defs[i].RegionIndex]; }
        public double MarketFixSize(int i) { return Math.Pow(Defs[i].Quota / 40d, 0.6d) * FranchiseWorldTunables.RegionFixFactor[Defs[i].RegionIndex]; }

        /// <summary>
        /// The first market has a fixed price; other flagship markets cost 60 size-scaled units and
        /// the rest cost 80.
        /// </summary>
        public InternetCafeIdle.Numbers.BigDouble PricePlant(int i)
        {
            if (!Defs[i].HasFlagship) return PriceUnit() * (80d * MarketSize(i));
            return i != FranchiseWorldCatalog.FirstMarketIndex ? PriceUnit() * (60d * MarketSize(i)) : FranchiseWorldTunables.FirstFlagshipPrice;
        }

        public InternetCafeIdle.Numbers.BigDouble PricePhoneLines(int i)
        {
            // The price table is read at level 2 at most, while Check blocks buying past level 3.
            var level = Math.Min(2, State.Markets[i].PhoneLevel);
            return PriceUnit() * (FranchiseWorldTunables.PricePhone[level] * MarketFixSize(i));
        }

        public InternetCafeIdle.Numbers.BigDouble PriceGenerators(int i) { return PriceUnit() * (48d * MarketFixSize(i)); }

        public InternetCafeIdle.Numbers.BigDouble PriceBuyOut(int unit)
        {
            var markets = FranchiseWorldCatalog.Units[unit].Markets;
            var total = 0d;
            // Each whole rival seat in the unit costs 7 units, scaled by its market's region price
            // factor.
            for (var i = 0; i < markets.Count; i++) total += Rival(markets[i]) * FranchiseWorldTunables.RegionPriceFactor[Defs[markets[i]].RegionIndex];
            return PriceUnit() * (7d * total);
        }

        public InternetCafeIdle.Numbers.BigDouble PriceLanguage(int language)
        {
            // Only unlocked markets count toward the price; if none is unlocked, all of them do.
            // Example: unlocked sizes 1 and 4 give 99 × √5 ≈ 221 units.
            var markets = FranchiseWorldCatalog.Languages[language].Markets;
            var total = 0d;
            var fallback = 0d;
            var started = false;
            for (var i = 0; i < markets.Count; i++)
            {
                var size = MarketSize(markets[i]);
                fallback += size;
                if (!IsUnlocked(markets[i])) continue;
                total += size;
                started = true;
            }
            return PriceUnit() * (99d * Math.Sqrt(started ? total : fallback));
        }

        public InternetCafeIdle.Numbers.BigDouble PriceDepot(int region)
        {
            var markets = FranchiseWorldCatalog.Regions[region].Markets;
            var cuts = 0;
            // The price scales with the square root of the number of import-duty markets, so a
            // region without any prices a depot at zero.
            for (var i = 0; i < markets.Count; i++) if (Defs[markets[i]].HasImportDuty) cuts++;
            var depot = Math.Min(2, State.Depot[region]);
            return PriceUnit() * (FranchiseWorldTunables.PriceDepot[depot] * FranchiseWorldTunables.RegionFixFactor[region] * Math.Sqrt(cuts));
        }

        /// <summary>
        /// The same 64 price units in each region.
        /// </summary>
        public InternetCafeIdle.Numbers.BigDouble PriceDirector(int region) { return PriceUnit() * (64d * (1d + region * 0d)); }
        public InternetCafeIdle.Numbers.BigDouble PriceProject(int project) { return PriceUnit() * FranchiseWorldTunables.PriceProject[project]; }

        /// <summary>
        /// The order of the tests decides which reason is reported; for example, an already planted
        /// market reports AlreadyDone even in a locked region. Free actions (Focus, TrialCd,
        /// AnswerCall) come back without a price.
        /// </summary>
        public FranchiseWorldActionCheck Check(FranchiseWorldActionKind kind, int target)
        {
            switch (kind)
            {
                case FranchiseWorldActionKind.Plant:
                    if (!IsMarket(target)) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (State.Markets[target].Growth >= 1d) return Blocked(kind, target, FranchiseWorldBlockReason.AlreadyDone);
                    if (!IsUnlocked(target)) return Blocked(kind, target, FranchiseWorldBlockReason.RegionLocked);
                    if (!CanPlant(target)) return Blocked(kind, target, FranchiseWorldBlockReason.NeedsFirstMarket);
                    return Priced(kind, target, PricePlant(target));
                case FranchiseWorldActionKind.PhoneLines:
                    if (!IsMarket(target)) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (!Defs[target].HasPhoneLines) return Blocked(kind, target, FranchiseWorldBlockReason.NoSuchBarrier);
                    if (State.Markets[target].PhoneLevel >= 3) return Blocked(kind, target, FranchiseWorldBlockReason.MaxLevel);
                    if (!IsUnlocked(target)) return Blocked(kind, target, FranchiseWorldBlockReason.RegionLocked);
                    return Priced(kind, target, PricePhoneLines(target));
                case FranchiseWorldActionKind.Generators:
                    if (!IsMarket(target)) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (!Defs[target].HasPowerCuts) return Blocked(kind, target, FranchiseWorldBlockReason.NoSuchBarrier);
                    if (State.Markets[target].Generators) return Blocked(kind, target, FranchiseWorldBlockReason.AlreadyDone);
                    if (!IsUnlocked(target)) return Blocked(kind, target, FranchiseWorldBlockReason.RegionLocked);
                    return Priced(kind, target, PriceGenerators(target));
                case FranchiseWorldActionKind.BuyOut:
                    if (target < 0 || target >= FranchiseWorldCatalog.Units.Count) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (State.UnitBought[target]) return Blocked(kind, target, FranchiseWorldBlockReason.AlreadyDone);
                    if (!IsUnlocked(FranchiseWorldCatalog.Units[target].Markets[0])) return Blocked(kind, target, FranchiseWorldBlockReason.RegionLocked);
                    if (!UnitPresent(target)) return Blocked(kind, target, FranchiseWorldBlockReason.NoCafeHere);
                    if (UnitSeats(target) <= 0) return Blocked(kind, target, FranchiseWorldBlockReason.NoRivalSeats);
                    return Priced(kind, target, PriceBuyOut(target));
                case FranchiseWorldActionKind.Language:
                    if (target < 0 || target >= FranchiseWorldCatalog.Languages.Count) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (State.Languages[target]) return Blocked(kind, target, FranchiseWorldBlockReason.AlreadyDone);
                    if (!AnyLanguageMarketUnlocked(target)) return Blocked(kind, target, FranchiseWorldBlockReason.RegionLocked);
                    return Priced(kind, target, PriceLanguage(target));
                case FranchiseWorldActionKind.Depot:
                    if (!IsRegion(target)) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (State.Depot[target] >= 3) return Blocked(kind, target, FranchiseWorldBlockReason.MaxLevel);
                    if (!State.RegionOpen[target]) return Blocked(kind, target, FranchiseWorldBlockReason.RegionLocked);
                    return Priced(kind, target, PriceDepot(target));
                case FranchiseWorldActionKind.Director:
                    if (!IsRegion(target)) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (State.Director[target]) return Blocked(kind, target, FranchiseWorldBlockReason.AlreadyDone);
                    if (!State.RegionOpen[target]) return Blocked(kind, target, FranchiseWorldBlockReason.RegionLocked);
                    // A director that is not available yet still returns its price with HasPrice
                    // set, so the cost can be shown in advance.
                    if (!DirectorAvailable(target)) return Blocked(kind, target, FranchiseWorldBlockReason.DirectorNotYet, PriceDirector(target), true);
                    return Priced(kind, target, PriceDirector(target));
                case FranchiseWorldActionKind.Project:
                    if (target < 0 || target >= FranchiseWorldCatalog.Projects.Count) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (State.Projects[target]) return Blocked(kind, target, FranchiseWorldBlockReason.AlreadyDone);
                    if (!ProjectsTabOpen) return Blocked(kind, target, FranchiseWorldBlockReason.ProjectsLocked);
                    if (!ProjectNeedsMet(target)) return Blocked(kind, target, FranchiseWorldBlockReason.RegionLocked, PriceProject(target), true);
                    return Priced(kind, target, PriceProject(target));
                case FranchiseWorldActionKind.Focus:
                    if (!IsMarket(target)) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    if (State.Markets[target].Growth < 1d) return Blocked(kind, target, FranchiseWorldBlockReason.NoCafeHere);
                    return Blocked(kind, target, FranchiseWorldBlockReason.None);
                case FranchiseWorldActionKind.TrialCd:
                    if (!IsMarket(target)) return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
                    var cd = CdPlan(target);
                    // A plan that can go but has no CD in stock reports NoCdsLeft; otherwise the
                    // plan's own reason is used.
                    return cd.Kind == FranchiseWorldCdKind.None ? Blocked(kind, target, cd.Reason) : Blocked(kind, target, State.TrialCds < 1 ? FranchiseWorldBlockReason.NoCdsLeft : FranchiseWorldBlockReason.None);
                case FranchiseWorldActionKind.AnswerCall:
                    // The target is replaced by the ringing call's market, or -1 when no call is
                    // active.
                    return Blocked(kind, State.CallActive ? State.CallMarket : -1, State.CallActive ? FranchiseWorldBlockReason.None : FranchiseWorldBlockReason.NoActiveCall);
                default: return Blocked(kind, target, FranchiseWorldBlockReason.UnknownTarget);
            }
        }

        private FranchiseWorldActionCheck Priced(FranchiseWorldActionKind kind, int target, InternetCafeIdle.Numbers.BigDouble price)
        {
            // Without a wallet nothing is affordable, so priced checks read NotEnoughMoney.
            var affordable = Wallet != null && Wallet.CanAfford(price);
            return new FranchiseWorldActionCheck(kind, target, affordable ? FranchiseWorldBlockReason.None : FranchiseWorldBlockReason.NotEnoughMoney, price, true);
        }
        private static FranchiseWorldActionCheck Blocked(FranchiseWorldActionKind kind, int target, FranchiseWorldBlockReason reason) { return new FranchiseWorldActionCheck(kind, target, reason, InternetCafeIdle.Numbers.BigDouble.Zero, false); }
        private static FranchiseWorldActionCheck Blocked(FranchiseWorldActionKind kind, int target, FranchiseWorldBlockReason reason, InternetCafeIdle.Numbers.BigDouble price, bool hasPrice) { return new FranchiseWorldActionCheck(kind, target, reason, price, hasPrice); }
        private static bool IsMarket(int i) { return i >= 0 && i < Defs.Count; }
        private static bool IsRegion(int g) { return g >= 0 && g < 4; }

        private bool AnyLanguageMarketUnlocked(int language)
        {
            var markets = FranchiseWorldCatalog.Languages[language].Markets;
            for (var i = 0; i < markets.Count; i++) if (IsUnlocked(markets[i])) return true;
            return false;
        }

        /// <summary>
        /// Trial CDs and calls take their own paths. Other actions are checked, paid, applied,
        /// announced as Purchased when priced, and then diffed. If the payment fails after the
        /// check passed, nothing is applied and NotEnoughMoney comes back.
        /// </summary>
        public FranchiseWorldActionCheck Try(FranchiseWorldActionKind kind, int target)
        {
            if (kind == FranchiseWorldActionKind.TrialCd) { FranchiseWorldCdPlan ignored; return TrySendTrialCd(target, out ignored); }
            if (kind == FranchiseWorldActionKind.AnswerCall) { FranchiseWorldCallReward r; int a; InternetCafeIdle.Numbers.BigDouble c; return TryAnswerCall(out r, out a, out c); }
            var check = Check(kind, target);
            if (!check.CanDo) return check;
            if (check.HasPrice && !Pay(check.Price, kind)) return new FranchiseWorldActionCheck(kind, target, FranchiseWorldBlockReason.NotEnoughMoney, check.Price, true);
            Apply(kind, target);
            if (check.HasPrice) Emit<FranchiseWorldPurchased>(new FranchiseWorldPurchased(kind, target, check.Price));
            EmitDiffs();
            return check;
        }

        private bool Pay(InternetCafeIdle.Numbers.BigDouble price, FranchiseWorldActionKind kind) { return Wallet != null && Wallet.CanAfford(price) && Wallet.TrySpend(price, "Franchise world " + kind); }

        /// <summary>
        /// Every credited amount also feeds DirectorPot, so directors spend from a pot filled by
        /// income and call cash; with no wallet nothing is credited and the pot does not grow.
        /// </summary>
        private void Credit(InternetCafeIdle.Numbers.BigDouble amount)
        {
            if (Wallet == null || amount <= InternetCafeIdle.Numbers.BigDouble.Zero) return;
            Wallet.Earn(amount);
            State.DirectorPot += amount * 1d;
        }

        private void Apply(FranchiseWorldActionKind kind, int target)
        {
            switch (kind)
            {
                case FranchiseWorldActionKind.Plant:
                    var planted = State.Markets[target];
                    // Planting sets growth to one whole cafe and clears any spill seed; the first
                    // planted market becomes the focus when none is set.
                    planted.Growth = 1d; planted.Seed = 0d; planted.Entered = true;
                    if (State.Focus < 0) State.Focus = target;
                    Emit<FranchiseWorldMarketEntered>(new FranchiseWorldMarketEntered(target, FranchiseWorldEntrySource.Purchase, -1));
                    if (Defs[target].HasFlagship) Emit<FranchiseWorldFlagshipPlanted>(new FranchiseWorldFlagshipPlanted(target));
                    break;
                case FranchiseWorldActionKind.PhoneLines: State.Markets[target].PhoneLevel += 1; break;
                case FranchiseWorldActionKind.Generators: State.Markets[target].Generators = true; break;
                case FranchiseWorldActionKind.BuyOut:
                    State.UnitBought[target] = true;
                    var markets = FranchiseWorldCatalog.Units[target].Markets;
                    for (var i = 0; i < markets.Count; i++)
                    {
                        var market = markets[i]; var marketState = State.Markets[market]; var wasEmpty = marketState.Growth < 1d;
                        // An unplanted market restarts at zero growth, so the flipped rival seats
                        // alone decide whether it is entered. Example: 3 rival seats give growth 3
                        // and a BuyOut entry event; a market with no rival seat stays empty.
                        marketState.BoughtOut = true; if (wasEmpty) marketState.Growth = 0d;
                        TakeRival(market, Rival(market), FranchiseWorldTakeSource.BuyOut);
                        // The rival is marked gone even when no whole seat was taken, so it never
                        // grows there again.
                        marketState.RivalGone = true; marketState.Seed = 0d;
                        if (wasEmpty && marketState.Growth >= 1d) Emit<FranchiseWorldMarketEntered>(new FranchiseWorldMarketEntered(market, FranchiseWorldEntrySource.BuyOut, -1));
                    }
                    break;
                case FranchiseWorldActionKind.Language: State.Languages[target] = true; break;
                case FranchiseWorldActionKind.Depot: State.Depot[target] += 1; break;
                case FranchiseWorldActionKind.Director: State.Director[target] = true; DeskCheck(); break;
                case FranchiseWorldActionKind.Project: State.Projects[target] = true; break;
                case FranchiseWorldActionKind.Focus: State.Focus = target; break;
            }
        }

        /// <summary>
        /// Spends one CD from stock and counts it as sent. If the stock is now below the limit and
        /// the timer is negative, the refill timer restarts from zero.
        /// </summary>
        public FranchiseWorldActionCheck TrySendTrialCd(int market, out FranchiseWorldCdPlan plan)
        {
            plan = default(FranchiseWorldCdPlan);
            var check = Check(FranchiseWorldActionKind.TrialCd, market);
            if (!check.CanDo) return check;
            plan = CdPlan(market);
            State.TrialCds -= 1; State.CdSent += 1;
            ApplyTrialCd(market, plan);
            if (State.TrialCds < TrialCdMax && State.CdTimer < 0d) State.CdTimer = 0d;
            Emit<FranchiseWorldCdSent>(new FranchiseWorldCdSent(market, plan.Kind == FranchiseWorldCdKind.Flip, plan.Count, State.TrialCds));
            EmitDiffs();
            return check;
        }

        private void ApplyTrialCd(int market, FranchiseWorldCdPlan plan)
        {
            var m = State.Markets[market];
            if (plan.Kind == FranchiseWorldCdKind.Burst) { m.Burst += plan.Count; m.BurstRate = m.Burst / 2d; m.BurstDelay = 0.8d; }
            else TakeRival(market, plan.Count, FranchiseWorldTakeSource.TrialCd);
        }

        /// <summary>
        /// A CD sent because an answered call triggers one: it takes nothing from stock and does
        /// not touch the refill timer.
        /// </summary>
        private void MailTrialCd(int market)
        {
            if (!IsMarket(market)) return;
            var plan = CdPlan(market);
            if (plan.Kind == FranchiseWorldCdKind.None) return;
            State.CdSent += 1;
            ApplyTrialCd(market, plan);
            Emit<FranchiseWorldCdSent>(new FranchiseWorldCdSent(market, plan.Kind == FranchiseWorldCdKind.Flip, plan.Count, State.TrialCds));
        }

        /// <summary>
        /// The next call comes 25 to 50 s later, scaled by the factor; a factor of 0.5 gives 12.5
        /// to 25 s.
        /// </summary>
        private double NextCallTimeFromNow() { return State.Time + 25d * CallIntervalFactor + NextRandom() * 25d * CallIntervalFactor; }

        public FranchiseWorldActionCheck TryAnswerCall(out FranchiseWorldCallReward reward, out int amount, out InternetCafeIdle.Numbers.BigDouble cash)
        {
            reward = FranchiseWorldCallReward.Cash; amount = 0; cash = InternetCafeIdle.Numbers.BigDouble.Zero;
            // Any previous reward values stay at their defaults when no call is active.
            var check = Check(FranchiseWorldActionKind.AnswerCall, -1);
            if (!check.CanDo) return check;
            var market = State.CallMarket; var callId = State.CallId;
            // The call is cleared and the next call scheduled before the reward roll, so the roll
            // uses the second random draw.
            State.CallActive = false; State.CallMarket = -1; State.CallsAnswered += 1; State.NextCallTime = NextCallTimeFromNow();
            var roll = NextRandom();
            // Rolls below 0.34 give a trial CD, below 0.67 cafes, else cash. A CD falls back to
            // cafes when CDs are locked or at the limit, and cafes fall back to cash when fewer
            // than two seats are free after the pending burst.
            reward = roll < 0.34d ? FranchiseWorldCallReward.TrialCd : roll < 0.67d ? FranchiseWorldCallReward.Cafes : FranchiseWorldCallReward.Cash;
            if (reward == FranchiseWorldCallReward.TrialCd && (!TrialCdsOn || State.TrialCds >= TrialCdMax)) reward = FranchiseWorldCallReward.Cafes;
            if (reward == FranchiseWorldCallReward.Cafes && Free(market) - Math.Ceiling(State.Markets[market].Burst) < 2d) reward = FranchiseWorldCallReward.Cash;
            // Cafes add two growth directly; the free-seat test above keeps them within the cap.
            // Cash is 60 seconds of current income and is credited like income, including the
            // director pot.
            if (reward == FranchiseWorldCallReward.TrialCd) { State.TrialCds += 1; amount = 1; }
            else if (reward == FranchiseWorldCallReward.Cafes) { State.Markets[market].Growth += 2d; State.FromCall += 2d; amount = 2; }
            else { cash = FranchiseIncome() * 60d; if (Wallet != null && cash > InternetCafeIdle.Numbers.BigDouble.Zero) { Credit(cash); State.LifetimeIncome += cash; } }
            Emit<FranchiseWorldCallAnswered>(new FranchiseWorldCallAnswered(callId, market, reward, amount, cash, false));
            if (AnsweredCallSendsTrialCd) MailTrialCd(market);
            EmitDiffs();
            return new FranchiseWorldActionCheck(FranchiseWorldActionKind.AnswerCall, market, FranchiseWorldBlockReason.None, InternetCafeIdle.Numbers.BigDouble.Zero, false);
        }

        /// <summary>
        /// Example: a share of 0.5 gives 1 cafe, 0.4 gives 0 and 1.0 gives 2.
        /// </summary>
        public static int GetMissedCallCafes(double share) { return (int)Math.Floor(2d * share + CountEpsilon); }

        /// <summary>
        /// A missed call with a reward share counts as answered but never gives a CD: the middle
        /// roll band gives cafes, anything else gives cash.
        /// </summary>
        private void AnswerMissedCall(int callId, int i)
        {
            State.CallsAnswered += 1;
            var roll = NextRandom();
            var reward = roll >= 0.34d && roll < 0.67d ? FranchiseWorldCallReward.Cafes : FranchiseWorldCallReward.Cash;
            var cafes = GetMissedCallCafes(MissedCallRewardShare);
            // Cafes fall back to cash when the share yields none, the market index is invalid or
            // too few seats are free. Cash is 60 seconds of income times the share; a share of 0.5
            // pays 30 seconds.
            if (reward == FranchiseWorldCallReward.Cafes && (cafes < 1 || !IsMarket(i) || Free(i) - Math.Ceiling(State.Markets[i].Burst) < cafes)) reward = FranchiseWorldCallReward.Cash;
            var amount = 0; var cash = InternetCafeIdle.Numbers.BigDouble.Zero;
            if (reward == FranchiseWorldCallReward.Cafes) { State.Markets[i].Growth += cafes; State.FromCall += cafes; amount = cafes; }
            else { cash = FranchiseIncome() * (60d * MissedCallRewardShare); if (Wallet != null && cash > InternetCafeIdle.Numbers.BigDouble.Zero) { Credit(cash); State.LifetimeIncome += cash; } }
            Emit<FranchiseWorldCallAnswered>(new FranchiseWorldCallAnswered(callId, i, reward, amount, cash, true));
        }

        private int TakeRival(int i, int n, FranchiseWorldTakeSource source)
        {
            var markets = State.Markets[i];
            // Clamped to whole rival seats. Taken seats raise the market's cap, so each flipped
            // seat adds both a cafe and room for it.
            n = Math.Min(n, Rival(i));
            if (n <= 0) return 0;
            markets.RivalSeats -= n; markets.Taken += n; markets.Growth += n;
            // Once no whole seat is left, the fractional remainder is cleared and the rival is
            // gone for good.
            if (Rival(i) <= 0) { markets.RivalSeats = 0d; markets.RivalGone = true; }
            if (source == FranchiseWorldTakeSource.Squeeze) State.FromSqueeze += n;
            else if (source == FranchiseWorldTakeSource.BuyOut) State.FromBuyOut += n;
            else State.FromCd += n;
            Emit<FranchiseWorldSeatsFlipped>(new FranchiseWorldSeatsFlipped(i, Defs[i].ChainIndex, n, source, markets.RivalGone));
            return n;
        }

        public void GetDirectorOptions(int region, List<FranchiseWorldDirectorOption> into)
        {
            // The caller's list is cleared and refilled with every open fix in markets that have a
            // cafe, sorted by price with ties kept in catalog order.
            into.Clear();
            var markets = FranchiseWorldCatalog.Regions[region].Markets;
            for (var i = 0; i < markets.Count; i++)
            {
                var market = markets[i]; var marketState = State.Markets[market];
                if (marketState.Growth < 1d) continue;
                if (Defs[market].HasPhoneLines && marketState.PhoneLevel < 3) into.Add(new FranchiseWorldDirectorOption(FranchiseWorldActionKind.PhoneLines, market, PricePhoneLines(market)));
                if (Defs[market].HasPowerCuts && !marketState.Generators) into.Add(new FranchiseWorldDirectorOption(FranchiseWorldActionKind.Generators, market, PriceGenerators(market)));
            }
            StableSortByPrice(into);
        }

        /// <summary>
        /// Finds the cheapest fix without building a list; the price unit is computed only once a
        /// candidate exists. Strict less-than keeps the earlier candidate on a tie, and a phone fix
        /// wins over generators in the same market.
        /// </summary>
        public bool TryGetNextDirectorFix(int region, out FranchiseWorldDirectorOption option)
        {
            option = default(FranchiseWorldDirectorOption);
            var found = false; var unitPrice = InternetCafeIdle.Numbers.BigDouble.Zero;
            var markets = FranchiseWorldCatalog.Regions[region].Markets;
            for (var i = 0; i < markets.Count; i++)
            {
                var market = markets[i]; var marketState = State.Markets[market];
                if (marketState.Growth < 1d) continue;
                var phone = Defs[market].HasPhoneLines && marketState.PhoneLevel < 3;
                var generators = Defs[market].HasPowerCuts && !marketState.Generators;
                if (!phone && !generators) continue;
                if (!found) unitPrice = PriceUnit();
                if (phone)
                {
                    var price = unitPrice * (FranchiseWorldTunables.PricePhone[Math.Min(2, marketState.PhoneLevel)] * MarketFixSize(market));
                    if (!found || price < option.Price) { option = new FranchiseWorldDirectorOption(FranchiseWorldActionKind.PhoneLines, market, price); found = true; }
                }
                if (generators)
                {
                    var price = unitPrice * (48d * MarketFixSize(market));
                    if (!found || price < option.Price) { option = new FranchiseWorldDirectorOption(FranchiseWorldActionKind.Generators, market, price); found = true; }
                }
            }
            return found;
        }

        public void DeskCheck()
        {
            for (var i = 0; i < Defs.Count; i++)
            {
                var marketState = State.Markets[i];
                // A manager desk is permanent once it appears and needs the region's director plus
                // a quarter of the quota owned; it adds a 1.5 speed factor.
                if (!marketState.ManagerDesk && State.Director[Defs[i].RegionIndex] && Own(i) >= 0.25d * Defs[i].Quota)
                { marketState.ManagerDesk = true; Emit<FranchiseWorldManagerJoined>(new FranchiseWorldManagerJoined(i)); }
            }
        }

        public void Advance(double seconds, double stepSeconds)
        {
            if (seconds <= 0d || double.IsNaN(seconds) || double.IsInfinity(seconds)) return;
            // Time is split into equal steps no longer than stepSeconds. Example: 0.6 s at 0.25
            // gives 3 steps of 0.2 s; 28800 s at 1 gives 28800 steps.
            var steps = Math.Max(1, (int)Math.Ceiling(seconds / stepSeconds)); var dt = seconds / steps;
            for (var i = 0; i < steps; i++) Step(dt);
        }

        /// <summary>
        /// Order of a step: clock, rivals, squeeze, burst and growth, spill, income, CD refill,
        /// calls, directors, desks, completion, diffs. Total and momentum are taken once at the
        /// start, so cafes gained this step speed up only the next one.
        /// </summary>
        public void Step(double dt)
        {
            var s = State; s.Time += dt;
            var total = Total(); var momentum = Momentum(total); var rivalsAlive = RivalsAlive;
            for (var i = 0; i < Defs.Count; i++)
            {
                var def = Defs[i]; var marketState = s.Markets[i];
                // Rivals gain 0.04% of quota per second, up to 45% of quota and never filling the
                // last seat. Example: quota 100 grows 0.04 seats per second and stops at 45.
                if (RivalGrowing(i)) marketState.RivalSeats = Math.Min(Math.Min(def.Quota * 0.45d, marketState.RivalSeats + 0.0004d * def.Quota * dt), def.Quota - Own(i) - 1);
                if (rivalsAlive && Squeezing(i))
                {
                    marketState.SqueezeClock += dt;
                    // Every four seconds of a lead takes one rival seat; the clock resets even if
                    // no seat could be taken.
                    if (marketState.SqueezeClock >= 4d) { marketState.SqueezeClock = 0d; if (TakeRival(i, 1, FranchiseWorldTakeSource.Squeeze) > 0) marketState.SqueezeCount += 1; }
                }
                else marketState.SqueezeClock = 0d;
                // Markets without a cafe stop here; their rivals and squeeze were already handled.
                if (marketState.Growth < 1d) continue;
                var c = Cap(i);
                if (marketState.Burst > 0d)
                {
                    // A burst waits 0.8 s, then drains at half its size per second. Example: a
                    // 3-cafe burst adds 1.5 per second and ends about 2.8 s after sending; it also
                    // stops at the cap or when under a millionth remains.
                    if (marketState.BurstDelay > 0d) marketState.BurstDelay -= dt;
                    else { var used = Math.Min(Math.Min(marketState.Burst, marketState.BurstRate * dt), Math.Max(0d, c - marketState.Growth)); marketState.Growth += used; marketState.Burst -= used; s.FromCd += used; if (marketState.Growth >= c - CountEpsilon || marketState.Burst < 0.000001d) marketState.Burst = 0d; }
                }
                // Above the cap, for example after a flip or bonus, whole cafes are kept and only
                // the fraction is dropped. Example: cap 10 and growth 12.4 become 12; growth 10.7
                // becomes 10.
                if (marketState.Growth >= c) { if (marketState.Growth > c) marketState.Growth = Math.Max(c, Own(i)); continue; }
                var knee = c + 0.5d;
                // Same formula as GrowthRate, but with the total from the start of the step.
                var rate = 0.00151d * Speed(i, total) * (marketState.Growth + 1.5d) * Math.Pow(Math.Max(0d, 1d - marketState.Growth / knee), 0.29d);
                marketState.Growth = Math.Min(c, marketState.Growth + rate * dt);
                // The last 0.02 of a cafe is granted at once, so the cap is reached exactly.
                if (c - marketState.Growth < 0.02d) marketState.Growth = c;
            }
            // Each spilling market seeds every empty, unlocked neighbour at 0.001 per second times
            // momentum, so about 1000 s at momentum 1, or about 16,700 s when far-slow. Seeds from
            // several spilling neighbours add up, and the arc is recorded once per pair.
            for (var from = 0; from < Defs.Count; from++)
            {
                if (!IsSpilling(from)) continue;
                var neighbours = Defs[from].Neighbours;
                for (var n = 0; n < neighbours.Count; n++)
                {
                    var to = neighbours[n]; var marketState = s.Markets[to];
                    if (marketState.Growth >= 1d || !IsUnlocked(to)) continue;
                    AddArc(from, to);
                    marketState.Seed += dt * 0.001d * momentum * (IsFarSlow(to) ? 0.06d : 1d);
                    if (marketState.Seed >= 1d) { marketState.Growth = 1d; marketState.Seed = 0d; Emit<FranchiseWorldMarketEntered>(new FranchiseWorldMarketEntered(to, FranchiseWorldEntrySource.Spill, from)); }
                }
            }
            // Income for the step is the per-second rate times dt; it goes to the wallet and the
            // director pot together.
            var income = FranchiseIncome() * dt;
            if (income > InternetCafeIdle.Numbers.BigDouble.Zero) { Credit(income); s.LifetimeIncome += income; }
            if (TrialCdsOn)
            {
                // The refill timer keeps its remainder between CDs and is held at zero while the
                // stock is full.
                if (s.TrialCds < TrialCdMax) { s.CdTimer += dt; if (s.CdTimer >= TrialCdEvery) { s.CdTimer -= TrialCdEvery; s.TrialCds += 1; } }
                else s.CdTimer = 0d;
            }
            if (CallsEnabled) StepCalls(total);
            s.DirectorClock += dt;
            // Every four seconds each region with a director buys its cheapest fix if it costs at
            // most half the pot. Example: a pot of 1000 pays for a 400 fix, leaving 600, but skips
            // a 600 fix. The shared pot is drained in region order.
            if (s.DirectorClock >= 4d)
            {
                s.DirectorClock = 0d;
                for (var region = 0; region < 4; region++)
                {
                    FranchiseWorldDirectorOption fix;
                    if (!s.Director[region] || !TryGetNextDirectorFix(region, out fix) || fix.Price > s.DirectorPot * 0.5d) continue;
                    s.DirectorPot -= fix.Price; DirectorPotSpent += fix.Price;
                    var marketState = s.Markets[fix.Market]; int level;
                    // Level is the new phone level, or 1 for generators.
                    if (fix.Kind == FranchiseWorldActionKind.PhoneLines) { marketState.PhoneLevel += 1; level = marketState.PhoneLevel; }
                    else { marketState.Generators = true; level = 1; }
                    s.DirectorBuys += 1;
                    Emit<FranchiseWorldDirectorFix>(new FranchiseWorldDirectorFix(region, fix.Kind, fix.Market, level, fix.Price));
                }
            }
            DeskCheck();
            // Completion is latched once and announced only on the step it first happens.
            if (!s.Complete && Total() >= FranchiseWorldCatalog.QuotaSum) { s.Complete = true; Emit<FranchiseWorldComplete>(new FranchiseWorldComplete(FranchiseWorldCatalog.QuotaSum)); }
            EmitDiffs();
        }

        private void StepCalls(int totalAtStepStart)
        {
            var s = State;
            // A call rings for 12 s; with a missed-call share above zero it is then answered
            // automatically with a reduced reward, otherwise it counts as missed.
            if (s.CallActive && s.Time - s.CallStart > 12d)
            {
                var missedCallId = s.CallId; var missedMarket = s.CallMarket;
                s.CallActive = false; s.CallMarket = -1; s.NextCallTime = NextCallTimeFromNow();
                if (MissedCallRewardShare > 0d) AnswerMissedCall(missedCallId, missedMarket);
                else { s.CallsMissed += 1; Emit<FranchiseWorldCallMissed>(new FranchiseWorldCallMissed(missedCallId, missedMarket)); }
            }
            // New calls need at least 10 cafes at the start of the step and no call ringing; a
            // negative next-call time means the call is due at once.
            if (s.CallActive || totalAtStepStart < 10) return;
            if (s.NextCallTime < 0d) s.NextCallTime = s.Time;
            if (s.Time < s.NextCallTime) return;
            var total = 0d; var lastEligible = -1;
            // Markets are weighted by the square root of their cafes, so bigger markets call more
            // often but not in proportion. Example: 4 and 9 cafes give weights 2 and 3, a 40/60
            // split.
            for (var i = 0; i < Defs.Count; i++) { var own = Own(i); if (own < 1 || !IsUnlocked(i)) continue; total += Math.Sqrt(own); lastEligible = i; }
            if (lastEligible < 0) return;
            // lastEligible is the fallback when rounding leaves the roll slightly above zero after
            // the last market.
            var roll = NextRandom() * total; var market = lastEligible;
            for (var i = 0; i < Defs.Count; i++) { var own = Own(i); if (own < 1 || !IsUnlocked(i)) continue; roll -= Math.Sqrt(own); if (roll <= 0d) { market = i; break; } }
            // The seat is drawn from 0 to own − 1, and call ids count up from the stored call
            // count.
            s.CallActive = true; s.CallMarket = market; s.CallSeat = (int)Math.Floor(NextRandom() * Own(market)); s.CallStart = s.Time; s.CallId = ++s.CallCount;
            Emit<FranchiseWorldCallStarted>(new FranchiseWorldCallStarted(s.CallId, market, s.CallSeat));
        }

        public void AddArc(int from, int to)
        {
            var arcs = State.Arcs;
            // One arc per ordered pair; the time kept is when spilling first reached the
            // neighbour.
            for (var i = 0; i < arcs.Count; i++) if (arcs[i].From == from && arcs[i].To == to) return;
            arcs.Add(new FranchiseWorldArc(from, to, State.Time));
        }

        public void ApplyPreviewEffect(FranchiseWorldActionKind kind, int target)
        {
            // The dispatcher is detached so previews queue nothing, and is restored in the finally
            // block.
            var events = Events; Events = null;
            try
            {
                var s = State;
                switch (kind)
                {
                    // These effects differ from Apply: nothing is paid, a plant does not set
                    // focus, and a trial CD adds its burst or flipped seats at once instead of
                    // over time.
                    case FranchiseWorldActionKind.Plant: if (IsMarket(target) && s.Markets[target].Growth < 1d) s.Markets[target].Growth = 1d; break;
                    case FranchiseWorldActionKind.PhoneLines: if (IsMarket(target)) s.Markets[target].PhoneLevel = Math.Min(3, s.Markets[target].PhoneLevel + 1); break;
                    case FranchiseWorldActionKind.Generators: if (IsMarket(target)) s.Markets[target].Generators = true; break;
                    case FranchiseWorldActionKind.BuyOut:
                        if (target < 0 || target >= FranchiseWorldCatalog.Units.Count) break;
                        var markets = FranchiseWorldCatalog.Units[target].Markets;
                        for (var i = 0; i < markets.Count; i++) { var ms = s.Markets[markets[i]]; var seats = Rival(markets[i]); ms.RivalSeats = 0d; ms.Taken += seats; ms.Growth += seats; ms.RivalGone = true; }
                        break;
                    case FranchiseWorldActionKind.Language: if (target >= 0 && target < s.Languages.Length) s.Languages[target] = true; break;
                    case FranchiseWorldActionKind.Depot: if (IsRegion(target)) s.Depot[target] = Math.Min(3, s.Depot[target] + 1); break;
                    case FranchiseWorldActionKind.Focus: s.Focus = target; break;
                    case FranchiseWorldActionKind.Director: if (IsRegion(target)) { s.Director[target] = true; DeskCheck(); } break;
                    case FranchiseWorldActionKind.Project: if (target >= 0 && target < s.Projects.Length) s.Projects[target] = true; break;
                    case FranchiseWorldActionKind.TrialCd:
                        if (!IsMarket(target)) break;
                        var plan = CdPlan(target); var m = s.Markets[target];
                        if (plan.Kind == FranchiseWorldCdKind.Burst) m.Growth += plan.Count;
                        else if (plan.Kind == FranchiseWorldCdKind.Flip) { m.RivalSeats -= plan.Count; m.Taken += plan.Count; m.Growth += plan.Count; }
                        break;
                }
            }
            finally { Events = events; }
        }

        /// <summary>
        /// Cafes opened are reported only on increases; losses just move the baseline. Rival growth
        /// is reported only for markets with a chain.
        /// </summary>
        public void EmitDiffs()
        {
            for (var i = 0; i < Defs.Count; i++)
            {
                var own = Own(i);
                if (own > lastOwn[i]) Emit<FranchiseWorldCafesOpened>(new FranchiseWorldCafesOpened(i, own - lastOwn[i], own));
                lastOwn[i] = own;
                var rival = Rival(i);
                if (rival > lastRival[i] && Defs[i].ChainIndex >= 0) Emit<FranchiseWorldRivalGrew>(new FranchiseWorldRivalGrew(i, Defs[i].ChainIndex, rival));
                lastRival[i] = rival;
            }
            var total = Total(); var hundreds = total / 100;
            // Example: a jump from 180 to 420 cafes gives one milestone at 400. Nothing is emitted
            // once the total reaches the quota sum.
            if (hundreds > milestoneHundreds) { milestoneHundreds = hundreds; if (total < FranchiseWorldCatalog.QuotaSum) Emit<FranchiseWorldMilestone>(new FranchiseWorldMilestone(hundreds * 100)); }
            for (var r = 0; r < regionFull.Length; r++)
            {
                var full = IsRegionComplete(r);
                // A region is announced only on its change from incomplete to complete.
                if (full && !regionFull[r]) Emit<FranchiseWorldRegionComplete>(new FranchiseWorldRegionComplete(r));
                regionFull[r] = full;
            }
        }

        /// <summary>
        /// Adopts the current counts as already reported, so the next EmitDiffs stays silent about
        /// them.
        /// </summary>
        public void ResyncEventBaseline()
        {
            for (var i = 0; i < Defs.Count; i++) { lastOwn[i] = Own(i); lastRival[i] = Rival(i); }
            milestoneHundreds = Total() / 100;
            for (var r = 0; r < regionFull.Length; r++) regionFull[r] = IsRegionComplete(r);
        }

        /// <summary>
        /// Works on a snapshot, so events emitted by handlers during the flush wait for the next
        /// one instead of changing the list mid-loop.
        /// </summary>
        public void FlushEvents() { if (pendingEvents.Count == 0) return; var snapshot = pendingEvents.ToArray(); pendingEvents.Clear(); for (var i = 0; i < snapshot.Length; i++) snapshot[i](); }
        public void DiscardEvents() { pendingEvents.Clear(); }

        private void Emit<T>(T eventData)
        {
            // The dispatcher is captured when the event is raised; with none attached the event is
            // dropped, not queued.
            var dispatcher = Events;
            if (dispatcher == null) return;
            pendingEvents.Add(delegate { dispatcher.Publish(eventData); });
        }

        /// <summary>
        /// Insertion sort that moves only strictly greater prices, so equal prices keep their
        /// original order.
        /// </summary>
        private static void StableSortByPrice(List<FranchiseWorldDirectorOption> list)
        {
            for (var i = 1; i < list.Count; i++)
            {
                var value = list[i]; var j = i - 1;
                while (j >= 0 && list[j].Price > value.Price) { list[j + 1] = list[j]; j--; }
                list[j + 1] = value;
            }
        }
    }
}
