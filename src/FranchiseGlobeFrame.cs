/*
 * Per-frame snapshot of the franchise world that the globe reads: per-market seat counts and
 * flags, region, depot and project state, arcs and call details. CopyFrom refills it from the
 * simulation, leaving the selection, hover, pulse and display options as the caller set them.
 * Effects code reads Own and Rival from it when rebuilding seat maps.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class FranchiseGlobeFrame
    {
        public const int RegionCount = 4;
        public const int ProjectCount = 4;
        public readonly int[] Own;
        /// <summary>
        /// CopyFrom sets this to the same value as Own.
        /// </summary>
        public readonly int[] LiveOwn;
        public readonly int[] Rival;
        public readonly double[] Cap;
        public readonly int[] Quota;
        public readonly int[] PhoneLevel;
        public readonly bool[] Started;
        public readonly bool[] Generators;
        public readonly bool[] Entered;
        public readonly bool[] LanguageOk;
        public readonly bool[] Evening;
        public readonly bool[] CanPlant;
        public readonly bool[] Pulse;
        public bool PulseActive;
        /// <summary>
        /// Room for four arcs per market; CopyFrom drops any beyond that.
        /// </summary>
        public readonly int[] ArcFrom;
        public readonly int[] ArcTo;
        public int ArcCount;
        public readonly bool[] RegionOpen = new bool[RegionCount];
        public readonly int[] Depot = new int[RegionCount];
        public readonly bool[] Projects = new bool[ProjectCount];
        public double SunLongitude;
        /// <summary>
        /// Focus, Selected, Hover and CallMarket use -1 for none.
        /// </summary>
        public int Focus = -1;
        public int Selected = -1;
        public int Hover = -1;
        public bool CallActive;
        public int CallId;
        public int CallMarket = -1;
        public int CallSeat;
        public bool Stars = false;
        public bool AwayReplayActive;
        public bool Extras = true;
        public double RevealSeconds = -1d;
        public int MarketCount { get; }

        public FranchiseGlobeFrame() : this(FranchiseWorldCatalog.Markets.Count) { }

        public FranchiseGlobeFrame(int marketCount)
        {
            MarketCount = marketCount;
            Own = new int[marketCount];
            LiveOwn = new int[marketCount];
            Rival = new int[marketCount];
            Cap = new double[marketCount];
            Quota = new int[marketCount];
            PhoneLevel = new int[marketCount];
            Started = new bool[marketCount];
            Generators = new bool[marketCount];
            Entered = new bool[marketCount];
            LanguageOk = new bool[marketCount];
            Evening = new bool[marketCount];
            CanPlant = new bool[marketCount];
            Pulse = new bool[marketCount];
            ArcFrom = new int[marketCount * 4];
            ArcTo = new int[marketCount * 4];
            // Quotas come from the catalog only for markets it has; any extra markets keep a quota
            // of 0.
            for (int i = 0; i < marketCount && i < FranchiseWorldCatalog.Markets.Count; i++)
                Quota[i] = FranchiseWorldCatalog.Markets[i].Quota;
        }

        public int TotalOwn
        {
            get
            {
                int total = 0;
                for (int i = 0; i < MarketCount; i++)
                    total += Own[i];
                return total;
            }
        }

        /// <summary>
        /// Clears all pulses first, so each call replaces the previous set. Null or out-of-range
        /// entries add nothing, and PulseActive is true only if at least one valid market was
        /// marked.
        /// </summary>
        public void SetPulse(int[] markets, int count)
        {
            Array.Clear(Pulse, 0, Pulse.Length);
            PulseActive = false;
            if (markets == null)
                return;
            for (int n = 0; n < count && n < markets.Length; n++)
            {
                int i = markets[n];
                if (i < 0 || i >= MarketCount)
                    continue;
                Pulse[i] = true;
                PulseActive = true;
            }
        }

        /// <summary>
        /// Assumes the state holds at least MarketCount markets and four entries for regions and
        /// depots; projects are copied only as far as both arrays reach.
        /// </summary>
        public void CopyFrom(FranchiseWorldSim sim)
        {
            FranchiseWorldState state = sim.State;
            for (int i = 0; i < MarketCount; i++)
            {
                FranchiseWorldMarketState market = state.Markets[i];
                int own = sim.Own(i);
                Own[i] = own;
                LiveOwn[i] = own;
                Rival[i] = sim.Rival(i);
                Cap[i] = sim.Cap(i);
                PhoneLevel[i] = market.PhoneLevel;
                // A market counts as started once its growth reaches 1.
                Started[i] = market.Growth >= 1d;
                Generators[i] = market.Generators;
                Entered[i] = market.Entered;
                LanguageOk[i] = sim.LanguageOk(i);
                Evening[i] = sim.IsEvening(i);
                CanPlant[i] = sim.CanPlant(i);
            }
            for (int i = 0; i < RegionCount; i++)
            {
                RegionOpen[i] = state.RegionOpen[i];
                Depot[i] = state.Depot[i];
            }
            for (int i = 0; i < ProjectCount && i < state.Projects.Length; i++)
                Projects[i] = state.Projects[i];
            ArcCount = 0;
            for (int i = 0; i < state.Arcs.Count && ArcCount < ArcFrom.Length; i++)
            {
                ArcFrom[ArcCount] = state.Arcs[i].From;
                ArcTo[ArcCount] = state.Arcs[i].To;
                ArcCount++;
            }
            SunLongitude = sim.SunLongitude;
            Focus = state.Focus;
            CallActive = state.CallActive;
            CallId = state.CallId;
            CallMarket = state.CallMarket;
            CallSeat = state.CallSeat;
        }
    }
}
