/*
 * Holds the franchise world's whole progress: global timers and counters, per-market rival and
 * growth data, unlock flags sized from FranchiseWorldCatalog, and one-shot story flags. The
 * constructor sizes each catalog-driven array and seeds each market's rival seats from its catalog
 * entry. CopyFrom writes every field into the existing arrays and market objects instead of
 * replacing them. ResetToFresh reuses it by copying from a newly built state, so references held
 * to these arrays or markets stay valid across a reset.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// One market's mutable progress. CopyFrom lists every field by hand, so a new field needs a
    /// line there or copies and resets will leave it behind.
    /// </summary>
    public sealed class FranchiseWorldMarketState
    {
        public double Growth;
        public double Seed;
        public int PhoneLevel;
        public bool Generators;
        public bool Entered;
        public double RivalSeats;
        public double Taken;
        public double Burst;
        public double BurstRate;
        public double BurstDelay;
        public double SqueezeClock;
        public bool RivalGone;
        public bool BoughtOut;
        public bool ManagerDesk;
        public int SqueezeCount;

        public void CopyFrom(FranchiseWorldMarketState other)
        {
            Growth = other.Growth; Seed = other.Seed; PhoneLevel = other.PhoneLevel; Generators = other.Generators;
            Entered = other.Entered; RivalSeats = other.RivalSeats; Taken = other.Taken;
            Burst = other.Burst; BurstRate = other.BurstRate; BurstDelay = other.BurstDelay;
            SqueezeClock = other.SqueezeClock; RivalGone = other.RivalGone; BoughtOut = other.BoughtOut; ManagerDesk = other.ManagerDesk;
            SqueezeCount = other.SqueezeCount;
        }
    }

    /// <summary>
    /// Immutable record of one arc between two indices at a time. As a readonly struct, adding it
    /// to a list stores a copy.
    /// </summary>
    public readonly struct FranchiseWorldArc
    {
        public FranchiseWorldArc(int from, int to, double time) { From = from; To = to; Time = time; }
        public int From { get; }
        public int To { get; }
        public double Time { get; }
    }

    public sealed class FranchiseWorldState
    {
        public double Time;
        /// <summary>
        /// Focus, CallMarket and NextCallTime start at -1, RandomState at 12345 and SunStart at 95;
        /// ResetToFresh restores exactly these starting values.
        /// </summary>
        public int Focus = -1;
        public readonly bool[] RegionOpen = new bool[4];
        /// <summary>
        /// The array references are readonly, so each length is fixed at construction and CopyFrom
        /// fills them element by element.
        /// </summary>
        public readonly bool[] Languages = new bool[FranchiseWorldCatalog.Languages.Count];
        public readonly int[] Depot = new int[4];
        public readonly bool[] UnitBought = new bool[FranchiseWorldCatalog.Units.Count];
        public readonly bool[] Director = new bool[4];
        public readonly bool[] Projects = new bool[FranchiseWorldCatalog.Projects.Count];
        public readonly FranchiseWorldMarketState[] Markets;

        public int TrialCds;
        public double CdTimer;
        public int CdSent;
        public bool CallActive;
        public int CallMarket = -1;
        public int CallSeat;
        public double CallStart;
        public int CallId;
        public double NextCallTime = -1;
        public int CallCount;
        public int CallsAnswered;
        public int CallsMissed;
        public uint RandomState = 12345;
        public double SunStart = 95;
        public BigDouble LifetimeIncome = BigDouble.Zero;
        public BigDouble DirectorPot = BigDouble.Zero;
        public double DirectorClock;
        public bool Complete;
        public int DirectorBuys;

        public readonly List<FranchiseWorldArc> Arcs = new List<FranchiseWorldArc>();

        /// <summary>
        /// Parallel to HintIds, index for index. GetHintIndex returns -1 for an unknown id, which
        /// is not a valid index here.
        /// </summary>
        public readonly bool[] HintSeen = new bool[HintIds.Length];
        public readonly bool[] FaxFirstContactShown =
            new bool[FranchiseWorldCatalog.Units.Count];
        public readonly bool[] FaxBuyOutShown = new bool[FranchiseWorldCatalog.Units.Count];
        public readonly bool[] PostcardMailed =
            new bool[FranchiseWorldCatalog.Markets.Count];
        public readonly bool[] PostcardRead = new bool[FranchiseWorldCatalog.Markets.Count];
        public bool RevealSeen;
        public bool FinaleSeen;

        public double FromSqueeze;
        public double FromBuyOut;
        public double FromCd;
        public double FromCall;

        public static readonly string[] HintIds = { "call", "dir", "cd", "rival", "proj" };
        public static int GetHintIndex(string id) { return Array.IndexOf(HintIds, id); }

        public FranchiseWorldState()
        {
            Markets = new FranchiseWorldMarketState[FranchiseWorldCatalog.Markets.Count];
            // Each market starts with its catalog rival seat count; all its other fields start at
            // their defaults.
            for (int i = 0; i < Markets.Length; i++)
                Markets[i] = new FranchiseWorldMarketState { RivalSeats = FranchiseWorldCatalog.Markets[i].RivalSeats };
        }

        public void CopyFrom(FranchiseWorldState other)
        {
            Time = other.Time; Focus = other.Focus;
            // Array.Copy uses this state's lengths, which match other's because both were sized
            // from the same catalog counts.
            Array.Copy(other.RegionOpen, RegionOpen, RegionOpen.Length);
            Array.Copy(other.Languages, Languages, Languages.Length);
            Array.Copy(other.Depot, Depot, Depot.Length);
            Array.Copy(other.UnitBought, UnitBought, UnitBought.Length);
            Array.Copy(other.Director, Director, Director.Length);
            Array.Copy(other.Projects, Projects, Projects.Length);
            TrialCds = other.TrialCds; CdTimer = other.CdTimer; CdSent = other.CdSent;
            CallActive = other.CallActive; CallMarket = other.CallMarket; CallSeat = other.CallSeat;
            CallStart = other.CallStart; CallId = other.CallId; NextCallTime = other.NextCallTime;
            CallCount = other.CallCount; CallsAnswered = other.CallsAnswered; CallsMissed = other.CallsMissed;
            // Copying RandomState lets the copy continue from the same stored random state.
            RandomState = other.RandomState;
            SunStart = other.SunStart;
            DirectorClock = other.DirectorClock; Complete = other.Complete; DirectorBuys = other.DirectorBuys;
            FromSqueeze = other.FromSqueeze; FromBuyOut = other.FromBuyOut;
            FromCd = other.FromCd; FromCall = other.FromCall;
            LifetimeIncome = other.LifetimeIncome; DirectorPot = other.DirectorPot;
            // The list is cleared and refilled because the field is readonly; the arc structs are
            // copied by value.
            Arcs.Clear();
            Arcs.AddRange(other.Arcs);
            Array.Copy(other.HintSeen, HintSeen, HintSeen.Length);
            RevealSeen = other.RevealSeen;
            FinaleSeen = other.FinaleSeen;
            Array.Copy(other.FaxFirstContactShown, FaxFirstContactShown, FaxFirstContactShown.Length);
            Array.Copy(other.FaxBuyOutShown, FaxBuyOutShown, FaxBuyOutShown.Length);
            Array.Copy(other.PostcardMailed, PostcardMailed, PostcardMailed.Length);
            Array.Copy(other.PostcardRead, PostcardRead, PostcardRead.Length);
            // Copies into the existing market objects, so earlier references to a market see the
            // copied values.
            for (int i = 0; i < Markets.Length; i++) Markets[i].CopyFrom(other.Markets[i]);
        }

        /// <summary>
        /// Builds a throwaway default state and copies it in, so defaults live only in the field
        /// initializers and the constructor.
        /// </summary>
        public void ResetToFresh() { CopyFrom(new FranchiseWorldState()); }
    }
}
