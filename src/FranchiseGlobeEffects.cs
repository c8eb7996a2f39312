/*
 * Tracks animated effects drawn on the franchise globe and the per-seat ownership they animate.
 * Owner holds one byte per seat in each market: 0 for empty, 1 for own and 2 for rival. RebuildAll
 * or Rebuild set that map outright, while Reconcile moves it toward new totals and reports which
 * seats changed. Each kind of effect sits in a fixed-size array with a count. Full queues either
 * drop the new entry or push out the oldest, and waves, build times, blinks, the call and the
 * finale are kept as single timestamps or flags.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class FranchiseGlobeEffects
    {
        public const double FinaleSweepMs = 7000d;
        public const double FinaleDelayMs = 300d;
        public const int MaxBirths = 64;
        public const int MaxFlips = 80;
        public const int MaxRivalBirths = 40;
        public const int MaxTrialCdArcs = 16;
        public const int MaxRings = 16;
        public const int MaxRegionWaves = 8;
        public const int MaxSparks = 320;
        public const double FastBirthMs = 240d;
        public const double SqueezeRecentMs = 20000d;
        private readonly FranchiseGlobeGeometry geometry;
        /// <summary>
        /// Indexed by market, then by seat; each inner array is as long as that market's quota.
        /// </summary>
        internal readonly byte[][] Owner;
        /// <summary>
        /// Seats actually marked in Owner, which can be less than the requested totals after
        /// clamping to the quota.
        /// </summary>
        internal readonly int[] OwnSeats;
        internal readonly int[] RivalSeats;
        /// <summary>
        /// Birth entries are added only through AddBirth; Reconcile hands back newborn seats
        /// through its got buffer and queues none itself.
        /// </summary>
        internal readonly Birth[] Births = new Birth[MaxBirths];
        internal int BirthCount;
        internal readonly SeatEffect[] Flips = new SeatEffect[MaxFlips];
        internal int FlipCount;
        internal readonly SeatEffect[] RivalBirths = new SeatEffect[MaxRivalBirths];
        internal int RivalBirthCount;
        internal readonly ArcEffect[] TrialCdArcs = new ArcEffect[MaxTrialCdArcs];
        internal int TrialCdArcCount;
        internal readonly RingEffect[] Rings = new RingEffect[MaxRings];
        internal int RingCount;
        internal readonly RegionWaveEffect[] RegionWaves = new RegionWaveEffect[MaxRegionWaves];
        internal int RegionWaveCount;
        internal readonly Spark[] Sparks = new Spark[MaxSparks];
        internal int SparkCount;
        /// <summary>
        /// One slot per market, so a new wave on a market replaces the earlier one.
        /// </summary>
        internal readonly WaveEffect[] Waves;
        /// <summary>
        /// NaN means no flash is pending for that market; StartFinale resets every entry to NaN.
        /// </summary>
        internal readonly double[] FlashMs;
        /// <summary>
        /// Time of the last rival-to-own flip per market; -1e9 keeps IsSqueezeRecent false until a
        /// flip happens.
        /// </summary>
        internal readonly double[] SqueezeMs;
        /// <summary>
        /// Start time per project, NaN until Build is called for it.
        /// </summary>
        internal readonly double[] BuildMs = new double[4] { double.NaN, double.NaN, double.NaN, double.NaN };
        internal double BlinkMs = -1e9;
        internal readonly bool[] FinaleHit;
        private readonly int[] sortScratch;
        public bool HasCall { get; private set; }
        public int CallId { get; private set; }
        public int CallSeatLight { get; private set; }
        public double CallStartMs { get; private set; }
        public int CallMarket { get; private set; } = -1;
        public bool FinaleRunning { get; private set; }
        public double FinaleStartMs { get; private set; }
        public double FinaleStartLongitude { get; private set; }
        private FranchiseGlobeRandom sparkRandom = new FranchiseGlobeRandom(1998);
        /// <summary>
        /// Indexed by phone level 0 to 3; a higher level gives a shorter birth animation.
        /// </summary>
        public static readonly double[] BirthMsByPhoneLevel = { 2200d, 1400d, 700d, FastBirthMs };

        internal struct Birth
        {
            public int Market;
            public int Seat;
            public bool HasParent;
            public FranchiseGlobeVector Parent;
            public double StartMs;
            public double DurationMs;
        }

        internal struct SeatEffect
        {
            public int Market;
            public int Seat;
            public double StartMs;
        }

        internal struct ArcEffect
        {
            public int Market;
            public double StartMs;
            public FranchiseGlobeVector[] Points;
        }

        internal struct RingEffect
        {
            public FranchiseGlobeVector Point;
            public double StartMs;
        }

        internal struct RegionWaveEffect
        {
            public int Region;
            public double StartMs;
        }

        internal struct Spark
        {
            public FranchiseGlobeVector Point;
            public double StartMs;
            public uint Color;
        }

        internal struct WaveEffect
        {
            public FranchiseGlobeWaveKind Kind;
            public double StartMs;
            public double DelayMs;
            public double DurationMs;
            public int From;
        }

        public FranchiseGlobeEffects(FranchiseGlobeGeometry geometry)
        {
            this.geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
            int n = geometry.Markets.Length;
            Owner = new byte[n][];
            for (int i = 0; i < n; i++)
                Owner[i] = new byte[geometry.Markets[i].Quota];
            OwnSeats = new int[n];
            RivalSeats = new int[n];
            Waves = new WaveEffect[n];
            FlashMs = new double[n];
            SqueezeMs = new double[n];
            FinaleHit = new bool[n];
            sortScratch = new int[n];
            for (int i = 0; i < n; i++)
            {
                FlashMs[i] = double.NaN;
                SqueezeMs[i] = -1e9;
            }
        }

        public FranchiseGlobeGeometry Geometry => geometry;

        /// <summary>
        /// Clamps own to the quota and gives rival only what is left: with quota 10, own 7 and
        /// rival 5, 3 rival seats are placed. Rivals are placed first in RivalOrder order, then own
        /// seats fill the lowest empty seat indices.
        /// </summary>
        public void Rebuild(int i, int own, int rival)
        {
            FranchiseGlobeMarketGeometry market = geometry.Markets[i];
            int q = market.Quota;
            int sp = Math.Min(own, q);
            int sr = Math.Min(rival, q - sp);
            byte[] o = Owner[i];
            Array.Clear(o, 0, o.Length);
            int placed = 0;
            for (int k = 0; k < market.RivalOrder.Length && placed < sr; k++)
            {
                o[market.RivalOrder[k]] = 2;
                placed++;
            }
            RivalSeats[i] = placed;
            placed = 0;
            for (int s = 0; s < q && placed < sp; s++)
            {
                if (o[s] == 0)
                {
                    o[s] = 1;
                    placed++;
                }
            }
            OwnSeats[i] = placed;
        }

        /// <summary>
        /// Also empties every effect queue and wave, so a full rebuild shows no leftover animation.
        /// </summary>
        public void RebuildAll(FranchiseGlobeFrame frame)
        {
            for (int i = 0; i < Owner.Length; i++)
                Rebuild(i, frame.Own[i], frame.Rival[i]);
            BirthCount = FlipCount = RivalBirthCount = RingCount = RegionWaveCount = SparkCount = TrialCdArcCount = 0;
            for (int i = 0; i < Waves.Length; i++)
                Waves[i].Kind = FranchiseGlobeWaveKind.None;
        }

        /// <summary>
        /// Clamps the same way as Rebuild, then changes as few seats as it can and returns how many
        /// newborn own seats were written to got. got may be null, and the count is capped at
        /// got.Length.
        /// </summary>
        public int Reconcile(int i, int own, int rival, double nowMs, int[] got)
        {
            FranchiseGlobeMarketGeometry market = geometry.Markets[i];
            int q = market.Quota;
            byte[] o = Owner[i];
            int sp = Math.Min(own, q);
            int sr = rival;
            if (sp + sr > q)
                sr = q - sp;
            // When owned seats fall, the map is rebuilt from scratch and 0 is returned, so losses
            // get no effects.
            if (sp < OwnSeats[i] || sr > RivalSeats[i] + q)
            {
                Rebuild(i, own, rival);
                return 0;
            }
            int deltaOwn = sp - OwnSeats[i];
            int deltaRival = sr - RivalSeats[i];
            int born = 0;
            if (deltaRival < 0)
            {
                // Rival losses paired with own gains become flips, lowest seat index first.
                // Example: rival 5 to 2 and own 3 to 6 flips 3 seats and leaves both deltas at 0.
                int flip = Math.Min(-deltaRival, Math.Max(0, deltaOwn));
                for (int s = 0; s < q && flip > 0; s++)
                {
                    if (o[s] == 2)
                    {
                        o[s] = 1;
                        flip--;
                        RivalSeats[i]--;
                        OwnSeats[i]++;
                        deltaOwn--;
                        deltaRival++;
                        if (FlipCount < MaxFlips)
                            Flips[FlipCount++] = new SeatEffect { Market = i, Seat = s, StartMs = nowMs };
                        SqueezeMs[i] = nowMs;
                    }
                }
                // Rival losses left after flipping are emptied from the end of RivalOrder, undoing
                // the most recently placed rival seats first.
                for (int k = market.RivalOrder.Length - 1; k >= 0 && deltaRival < 0; k--)
                {
                    int s = market.RivalOrder[k];
                    if (o[s] == 2)
                    {
                        o[s] = 0;
                        RivalSeats[i]--;
                        deltaRival++;
                    }
                }
            }
            if (deltaOwn > 0)
            {
                // New own seats take the lowest empty indices, matching Rebuild, so both paths
                // give the same layout.
                for (int s = 0; s < q && deltaOwn > 0; s++)
                {
                    if (o[s] != 0)
                        continue;
                    o[s] = 1;
                    OwnSeats[i]++;
                    deltaOwn--;
                    if (got != null && born < got.Length)
                        got[born] = s;
                    born++;
                }
            }
            if (deltaRival > 0)
            {
                // New rival seats follow RivalOrder and skip seats that are already taken.
                for (int k = 0; k < market.RivalOrder.Length && deltaRival > 0; k++)
                {
                    int s = market.RivalOrder[k];
                    if (o[s] != 0)
                        continue;
                    o[s] = 2;
                    RivalSeats[i]++;
                    deltaRival--;
                    if (RivalBirthCount < MaxRivalBirths)
                        RivalBirths[RivalBirthCount++] = new SeatEffect { Market = i, Seat = s, StartMs = nowMs };
                }
            }
            return got == null ? born : Math.Min(born, got.Length);
        }

        /// <summary>
        /// Returns the n-th owned seat (0-based) in seat order. If n is past the last owned seat it
        /// falls back to the first owned seat, and it returns 0 when the market owns none.
        /// </summary>
        public int YourSeat(int i, int n)
        {
            byte[] o = Owner[i];
            int k = 0;
            for (int s = 0; s < o.Length; s++)
            {
                if (o[s] != 1)
                    continue;
                if (k == n)
                    return s;
                k++;
            }
            for (int s = 0; s < o.Length; s++)
                if (o[s] == 1)
                    return s;
            return 0;
        }

        public bool IsSqueezeRecent(int i, double nowMs)
        {
            // True within 20 seconds of the last flip in market i; out-of-range indices give
            // false.
            return i >= 0 && i < SqueezeMs.Length && nowMs - SqueezeMs[i] < SqueezeRecentMs;
        }

        public bool AddBirth(int market, int seat, bool hasParent, FranchiseGlobeVector parent, double startMs, double durationMs)
        {
            if (BirthCount >= MaxBirths)
                return false;
            Births[BirthCount++] = new Birth { Market = market, Seat = seat, HasParent = hasParent, Parent = parent, StartMs = startMs, DurationMs = durationMs };
            return true;
        }

        /// <summary>
        /// Insertion-sorts the valid markets by longitude into sortScratch so the delays sweep west
        /// to east. Example: Flip markets at longitudes 30, -60 and 120 get delays 200, 0 and 400
        /// ms. Bright waves step by 90 ms and last 800 ms; other kinds start together and last 650
        /// ms.
        /// </summary>
        public void Wave(FranchiseGlobeWaveKind kind, int[] markets, int count, double nowMs, int from = 0)
        {
            int n = 0;
            for (int k = 0; k < count && k < markets.Length; k++)
            {
                int i = markets[k];
                if (i < 0 || i >= Waves.Length)
                    continue;
                int p = n;
                while (p > 0 && geometry.Markets[sortScratch[p - 1]].Longitude > geometry.Markets[i].Longitude)
                {
                    sortScratch[p] = sortScratch[p - 1];
                    p--;
                }
                sortScratch[p] = i;
                n++;
                // Stops once sortScratch is full, at one entry per market.
                if (n >= sortScratch.Length)
                    break;
            }
            for (int k = 0; k < n; k++)
            {
                int i = sortScratch[k];
                Waves[i] = new WaveEffect
                {
                    Kind = kind,
                    StartMs = nowMs,
                    From = from,
                    DurationMs = kind == FranchiseGlobeWaveKind.Flip ? 1100d : (kind == FranchiseGlobeWaveKind.Bright ? FastBirthMs + 560d : 650d),
                    DelayMs = kind == FranchiseGlobeWaveKind.Flip
                        ? k * 200d
                        : (kind == FranchiseGlobeWaveKind.Bright ? k * 90d : 0d),
                };
            }
        }

        public void Ring(int market, double nowMs)
        {
            // A full ring queue drops the new ring.
            if (market < 0 || market >= geometry.Markets.Length || RingCount >= MaxRings)
                return;
            FranchiseGlobeMarketGeometry g = geometry.Markets[market];
            // The ring sits on the flagship when the market has one, otherwise on its centre.
            Rings[RingCount++] = new RingEffect { Point = g.HasFlagship ? g.Flagship : g.Centre, StartMs = nowMs };
        }

        public void TrialCdArc(int source, int market, double nowMs)
        {
            if (market < 0 || market >= geometry.Markets.Length)
                return;
            // When full, the oldest arc is shifted out so the newest one is always kept.
            if (TrialCdArcCount >= MaxTrialCdArcs)
            {
                Array.Copy(TrialCdArcs, 1, TrialCdArcs, 0, MaxTrialCdArcs - 1);
                TrialCdArcCount--;
            }
            // The arc's points come from the geometry when the effect is queued.
            TrialCdArcs[TrialCdArcCount++] = new ArcEffect { Market = market, StartMs = nowMs, Points = geometry.TrialCdArc(source, market) };
        }

        public void Build(int project, double nowMs)
        {
            if (project >= 0 && project < BuildMs.Length)
                BuildMs[project] = nowMs;
        }

        public void RegionWave(int region, double nowMs)
        {
            // Only regions 0 to 3 are accepted; when full, the oldest region wave is pushed out.
            if (region < 0 || region >= 4)
                return;
            if (RegionWaveCount >= MaxRegionWaves)
            {
                Array.Copy(RegionWaves, 1, RegionWaves, 0, MaxRegionWaves - 1);
                RegionWaveCount--;
            }
            RegionWaves[RegionWaveCount++] = new RegionWaveEffect { Region = region, StartMs = nowMs };
        }

        public void Blink(double nowMs)
        {
            BlinkMs = nowMs;
        }

        public void StartCall(int callId, int market, int seatLight, double nowMs)
        {
            HasCall = true;
            CallId = callId;
            CallMarket = market;
            CallSeatLight = seatLight;
            CallStartMs = nowMs;
        }

        public void ClearCall()
        {
            HasCall = false;
            CallMarket = -1;
        }

        public void StartFinale(double startMs, double startLongitude)
        {
            FinaleRunning = true;
            FinaleStartMs = startMs;
            FinaleStartLongitude = startLongitude;
            Array.Clear(FinaleHit, 0, FinaleHit.Length);
            for (int i = 0; i < FlashMs.Length; i++)
                FlashMs[i] = double.NaN;
            // Seeds sparks from the start time, so the same start gives the same sparks. Example:
            // startMs 123456.7 seeds with 23456 + 1998 = 25454. Sparks already queued are kept.
            sparkRandom = new FranchiseGlobeRandom((int)(startMs % 100000d) + 1998);
        }

        /// <summary>
        /// Unlike StopFinale, this leaves queued sparks to finish.
        /// </summary>
        internal void EndFinale()
        {
            FinaleRunning = false;
        }

        public void StopFinale()
        {
            FinaleRunning = false;
            SparkCount = 0;
        }

        internal double NextSparkRandom() => sparkRandom.Next();

        internal void AddSpark(FranchiseGlobeVector point, double startMs, uint color)
        {
            // Sparks past MaxSparks are dropped.
            if (SparkCount < MaxSparks)
                Sparks[SparkCount++] = new Spark { Point = point, StartMs = startMs, Color = color };
        }

        /// <summary>
        /// Waves, build times, the blink and the call are not counted here. In this class the
        /// counts fall only in RebuildAll, StopFinale and the drop-oldest paths.
        /// </summary>
        public bool HasRunningEffects => BirthCount > 0 || FlipCount > 0
            || RivalBirthCount > 0 || TrialCdArcCount > 0 || RingCount > 0
            || RegionWaveCount > 0 || SparkCount > 0 || FinaleRunning;
    }
}
