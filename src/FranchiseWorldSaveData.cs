/*
 * Converts FranchiseWorldState to and from a serializable record that uses catalog keys instead of
 * array indices. Capture writes the scalars, writes key lists for the flags that are set and full
 * records for regions, markets and arcs, then appends entries earlier set aside as unknown so that
 * unresolved keys survive a save. Restore resets the state and clears the unknown store, then
 * reads each list back. It clamps numbers, swaps non-finite doubles for defaults and sends
 * unresolved keys to the unknown store. Entries round-trip only when the
 * FranchiseWorldUnknownSaveEntries instance given to Restore is later given to Capture.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    // Durable shape of Franchise World: named records rather than indexed arrays, stable keys for
    // regions / units / projects / markets, Format + unknown-entry preservation, and a save-time
    // wall-clock stamp.
    [Serializable]
    public sealed class FranchiseWorldSaveData
    {
        /// <summary>
        /// Every new instance gets this value in format; Restore does not read format.
        /// </summary>
        public const int CurrentFormat = 1;

        public int format = CurrentFormat;
        /// <summary>
        /// The caller supplies this stamp to Capture; Restore does not read it.
        /// </summary>
        public long capturedUtcTicks;
        public double time;
        /// <summary>
        /// Holds a market key, or empty when the state's Focus index is outside the catalog;
        /// Restore turns it back into an index with GetMarketIndex.
        /// </summary>
        public string focusMarket = string.Empty;
        // TRIAL CDs on the shelf, capped in the sim; a postcard is only read when the stock has room
        public int trialCds;
        // the in-flight CD's timer and how many of its launches were sent
        public double cdTimer;
        public int cdSent;

        /// <summary>
        /// Holds only the codes of enabled languages; a code that is absent means the flag is
        /// false.
        /// </summary>
        public List<string> languages = new List<string>();
        /// <summary>
        /// Holds one entry per catalog region that Capture writes, followed by any unknown regions
        /// carried over.
        /// </summary>
        public List<FranchiseWorldRegionSaveData> regions = new List<FranchiseWorldRegionSaveData>();
        public List<string> boughtUnits = new List<string>();
        public List<string> projects = new List<string>();
        public List<FranchiseWorldMarketSaveData> markets = new List<FranchiseWorldMarketSaveData>();
        public List<FranchiseWorldArcSaveData> arcs = new List<FranchiseWorldArcSaveData>();
        public List<string> seenHints = new List<string>();
        public List<string> faxesShown = new List<string>();
        /// <summary>
        /// Only mailed postcards get an entry, and each stores its read flag alongside the market
        /// key.
        /// </summary>
        public List<FranchiseWorldPostcardSaveData> postcards = new List<FranchiseWorldPostcardSaveData>();

        /// <summary>
        /// Defaults to -1, the same fallback Restore uses when the saved value is not finite.
        /// </summary>
        public double nextCallTime = -1;
        public int callCount;
        public int callsAnswered;
        public int callsMissed;
        /// <summary>
        /// Capture casts the state's uint to int and Restore casts it back; in an unchecked context
        /// both casts keep the same 32 bits, so values above int.MaxValue are stored as negatives.
        /// </summary>
        public int randomState = 12345;
        /// <summary>
        /// The default of 95 matches the fallback Restore uses for a non-finite value.
        /// </summary>
        public double sunStart = 95d;
        public double directorClock;
        public bool complete;
        public int directorBuys;
        public double fromSqueeze;
        public double fromBuyOut;
        public double fromCd;
        public double fromCall;
        /// <summary>
        /// BigDouble values go through BigDoubleSaveData; on Restore a null record or a value that
        /// is not positive becomes zero.
        /// </summary>
        public BigDoubleSaveData lifetimeIncome = new BigDoubleSaveData();
        public BigDoubleSaveData directorPot = new BigDoubleSaveData();
        public bool revealSeen;
        public bool finaleSeen;
    }

    /// <summary>
    /// The key is a market key, and an entry exists only for a mailed postcard.
    /// </summary>
    [Serializable]
    public sealed class FranchiseWorldPostcardSaveData
    {
        public string key = string.Empty;
        public bool read;
    }

    /// <summary>
    /// The key is a catalog region key; Restore clamps depot to 0..3 for known regions only.
    /// </summary>
    [Serializable]
    public sealed class FranchiseWorldRegionSaveData
    {
        public string key = string.Empty;
        public int depot;
        public bool director;
    }

    /// <summary>
    /// A per-market record keyed by market key; Restore clamps most of its numbers against the
    /// market's Quota.
    /// </summary>
    [Serializable]
    public sealed class FranchiseWorldMarketSaveData
    {
        public string key = string.Empty;
        public double growth;
        public double seed;
        public int phoneLevel;
        public bool generators;
        public bool entered;
        public double rivalSeats;
        public double taken;
        public double burst;
        public double burstRate;
        public double burstDelay;
        public double squeezeClock;
        public bool rivalGone;
        public bool boughtOut;
        public bool managerDesk;
        public int squeezeCount;
    }

    /// <summary>
    /// The arc's endpoints are market keys; on Restore, an arc with either key unresolved is
    /// dropped rather than kept in the unknown store.
    /// </summary>
    [Serializable]
    public sealed class FranchiseWorldArcSaveData
    {
        public string from = string.Empty;
        public string to = string.Empty;
        public double time;
    }

    public static class FranchiseWorldSaveConverter
    {
        // Each unit has a first-contact fax and a buyout fax; the suffix keeps the two independent.
        public const string FaxFirstSuffix = ":first";
        public const string FaxBuyOutSuffix = ":buyout";

        /// <summary>
        /// Reads s without modifying it. unknown may be null, in which case only catalog-resolved
        /// entries are written; otherwise known entries come first in each list and unknown ones
        /// follow.
        /// </summary>
        public static FranchiseWorldSaveData Capture(
            FranchiseWorldState s,
            FranchiseWorldUnknownSaveEntries unknown,
            long capturedUtcTicks)
        {
            // A Focus outside the catalog range, such as -1, is written as an empty key.
            FranchiseWorldSaveData d = new FranchiseWorldSaveData
            {
                capturedUtcTicks = capturedUtcTicks,
                time = s.Time,
                focusMarket = s.Focus >= 0 && s.Focus < FranchiseWorldCatalog.Markets.Count
                    ? FranchiseWorldCatalog.Markets[s.Focus].Key : string.Empty,
                trialCds = s.TrialCds,
                cdTimer = s.CdTimer,
                cdSent = s.CdSent,
                nextCallTime = s.NextCallTime,
                callCount = s.CallCount,
                callsAnswered = s.CallsAnswered,
                callsMissed = s.CallsMissed,
                randomState = (int)s.RandomState,
                sunStart = s.SunStart,
                directorClock = s.DirectorClock,
                complete = s.Complete,
                directorBuys = s.DirectorBuys,
                fromSqueeze = s.FromSqueeze,
                fromBuyOut = s.FromBuyOut,
                fromCd = s.FromCd,
                fromCall = s.FromCall,
                lifetimeIncome = BigDoubleSaveData.FromBigDouble(s.LifetimeIncome),
                directorPot = BigDoubleSaveData.FromBigDouble(s.DirectorPot)
            };
            // Flag arrays run in step with their catalog lists, so index i maps to
            // Languages[i].Code; units, projects and hints follow the same pattern.
            for (int i = 0; i < s.Languages.Length; i++)
            {
                if (s.Languages[i])
                {
                    d.languages.Add(FranchiseWorldCatalog.Languages[i].Code);
                }
            }
            // Writes exactly the first four regions, so Depot, Director and the catalog's Regions
            // each need at least four entries.
            for (int r = 0; r < 4; r++)
            {
                d.regions.Add(new FranchiseWorldRegionSaveData
                {
                    key = FranchiseWorldCatalog.Regions[r].Key,
                    depot = s.Depot[r],
                    director = s.Director[r]
                });
            }
            for (int u = 0; u < s.UnitBought.Length; u++)
            {
                if (s.UnitBought[u])
                {
                    d.boughtUnits.Add(FranchiseWorldCatalog.Units[u].Key);
                }
            }
            for (int p = 0; p < s.Projects.Length; p++)
            {
                if (s.Projects[p])
                {
                    d.projects.Add(FranchiseWorldCatalog.Projects[p].Key);
                }
            }
            // Every market index produces a record whether or not anything is set, unlike the flag
            // lists, which store only the entries that are true.
            for (int m = 0; m < s.Markets.Length; m++)
            {
                FranchiseWorldMarketState ms = s.Markets[m];
                d.markets.Add(new FranchiseWorldMarketSaveData
                {
                    key = FranchiseWorldCatalog.Markets[m].Key,
                    growth = ms.Growth,
                    seed = ms.Seed,
                    phoneLevel = ms.PhoneLevel,
                    generators = ms.Generators,
                    entered = ms.Entered,
                    rivalSeats = ms.RivalSeats,
                    taken = ms.Taken,
                    burst = ms.Burst,
                    burstRate = ms.BurstRate,
                    burstDelay = ms.BurstDelay,
                    squeezeClock = ms.SqueezeClock,
                    rivalGone = ms.RivalGone,
                    boughtOut = ms.BoughtOut,
                    managerDesk = ms.ManagerDesk,
                    squeezeCount = ms.SqueezeCount
                });
            }
            // The From and To indices are turned into market keys.
            for (int a = 0; a < s.Arcs.Count; a++)
            {
                FranchiseWorldArc arc = s.Arcs[a];
                d.arcs.Add(new FranchiseWorldArcSaveData
                {
                    from = FranchiseWorldCatalog.Markets[arc.From].Key,
                    to = FranchiseWorldCatalog.Markets[arc.To].Key,
                    time = arc.Time
                });
            }
            d.revealSeen = s.RevealSeen;
            d.finaleSeen = s.FinaleSeen;
            for (int h = 0; h < s.HintSeen.Length; h++)
            {
                if (s.HintSeen[h])
                {
                    d.seenHints.Add(FranchiseWorldState.HintIds[h]);
                }
            }
            // A single loop covers both fax arrays, so FaxBuyOutShown must be at least as long as
            // FaxFirstContactShown. Each set flag becomes the unit key plus its suffix.
            for (int f = 0; f < s.FaxFirstContactShown.Length; f++)
            {
                if (s.FaxFirstContactShown[f])
                {
                    d.faxesShown.Add(FranchiseWorldCatalog.Units[f].Key + FaxFirstSuffix);
                }
                if (s.FaxBuyOutShown[f])
                {
                    d.faxesShown.Add(FranchiseWorldCatalog.Units[f].Key + FaxBuyOutSuffix);
                }
            }
            for (int ps = 0; ps < s.PostcardMailed.Length; ps++)
            {
                if (s.PostcardMailed[ps])
                {
                    d.postcards.Add(new FranchiseWorldPostcardSaveData
                    {
                        key = FranchiseWorldCatalog.Markets[ps].Key,
                        read = s.PostcardRead[ps]
                    });
                }
            }
            // Unknown entries go after the known ones. Region, market and postcard records are
            // copied into new objects, so later changes to the unknown store do not alter this
            // save data.
            if (unknown != null)
            {
                for (int ko = 0; ko < unknown.Postcards.Count; ko++)
                {
                    d.postcards.Add(new FranchiseWorldPostcardSaveData
                    {
                        key = unknown.Postcards[ko].key,
                        read = unknown.Postcards[ko].read
                    });
                }
                d.seenHints.AddRange(unknown.Hints);
                d.faxesShown.AddRange(unknown.Faxes);
                d.languages.AddRange(unknown.Languages);
                d.boughtUnits.AddRange(unknown.Units);
                d.projects.AddRange(unknown.Projects);
                for (int u = 0; u < unknown.Regions.Count; u++)
                {
                    FranchiseWorldRegionSaveData r = unknown.Regions[u];
                    d.regions.Add(new FranchiseWorldRegionSaveData
                    {
                        key = r.key,
                        depot = r.depot,
                        director = r.director
                    });
                }
                for (int u = 0; u < unknown.Markets.Count; u++)
                {
                    d.markets.Add(CopyMarket(unknown.Markets[u]));
                }
            }
            return d;
        }

        /// <summary>
        /// Starts from ResetToFresh and an emptied unknown store, so anything absent from data
        /// keeps its fresh value, and a null data leaves a fresh state. unknown must not be null,
        /// because it is cleared before data is checked.
        /// </summary>
        public static void Restore(
            FranchiseWorldSaveData data,
            FranchiseWorldState s,
            FranchiseWorldUnknownSaveEntries unknown)
        {
            s.ResetToFresh();
            unknown.Clear();
            if (data == null)
            {
                return;
            }
            // Non-finite doubles fall back to a default and negative counts clamp to zero; for
            // example, a NaN time becomes 0 and a callCount of -3 becomes 0.
            s.Time = Finite(data.time, 0);
            // An unresolved or empty key gives a negative index, which Capture later writes back
            // as an empty key.
            s.Focus = FranchiseWorldCatalog.GetMarketIndex(data.focusMarket);
            s.TrialCds = Math.Max(0, data.trialCds);
            s.CdTimer = Finite(data.cdTimer, 0);
            s.CdSent = Math.Max(0, data.cdSent);
            s.NextCallTime = Finite(data.nextCallTime, -1);
            s.CallCount = Math.Max(0, data.callCount);
            s.CallsAnswered = Math.Max(0, data.callsAnswered);
            s.CallsMissed = Math.Max(0, data.callsMissed);
            s.RandomState = (uint)data.randomState;
            s.SunStart = Finite(data.sunStart, 95d);
            s.DirectorClock = Finite(data.directorClock, 0);
            s.Complete = data.complete;
            s.DirectorBuys = Math.Max(0, data.directorBuys);
            s.FromSqueeze = Finite(data.fromSqueeze, 0);
            s.FromBuyOut = Finite(data.fromBuyOut, 0);
            s.FromCd = Finite(data.fromCd, 0);
            s.FromCall = Finite(data.fromCall, 0);
            // A null record or a value that is zero or below becomes zero; for example, a pot of
            // -5 restores as 0.
            BigDouble lifetime = data.lifetimeIncome != null ? data.lifetimeIncome.ToBigDouble() : BigDouble.Zero;
            s.LifetimeIncome = lifetime > BigDouble.Zero ? lifetime : BigDouble.Zero;
            BigDouble pot = data.directorPot != null ? data.directorPot.ToBigDouble() : BigDouble.Zero;
            s.DirectorPot = pot > BigDouble.Zero ? pot : BigDouble.Zero;
            // Each key sets one flag, and a repeated key only sets the same flag again. Null or
            // empty strings are discarded, while other unresolved codes are kept in unknown.
            if (data.languages != null)
            {
                for (int i = 0; i < data.languages.Count; i++)
                {
                    int idx = FranchiseWorldCatalog.GetLanguageIndex(data.languages[i]);
                    if (idx >= 0)
                    {
                        s.Languages[idx] = true;
                    }
                    else if (!string.IsNullOrEmpty(data.languages[i]))
                    {
                        unknown.Languages.Add(data.languages[i]);
                    }
                }
            }
            // Known regions take a depot clamped to 0..3, so 7 becomes 3, and a later duplicate
            // overwrites an earlier one. Unknown regions are copied as they are, without clamping.
            if (data.regions != null)
            {
                for (int i = 0; i < data.regions.Count; i++)
                {
                    FranchiseWorldRegionSaveData e = data.regions[i];
                    if (e == null) { continue; }
                    int r = FranchiseWorldCatalog.GetRegionIndex(e.key);
                    if (r >= 0)
                    {
                        s.Depot[r] = Math.Max(0, Math.Min(3, e.depot));
                        s.Director[r] = e.director;
                    }
                    else
                    {
                        unknown.Regions.Add(new FranchiseWorldRegionSaveData
                        {
                            key = e.key,
                            depot = e.depot,
                            director = e.director
                        });
                    }
                }
            }
            if (data.boughtUnits != null)
            {
                for (int i = 0; i < data.boughtUnits.Count; i++)
                {
                    int idx = FranchiseWorldCatalog.GetUnitIndex(data.boughtUnits[i]);
                    if (idx >= 0)
                    {
                        s.UnitBought[idx] = true;
                    }
                    else if (!string.IsNullOrEmpty(data.boughtUnits[i]))
                    {
                        unknown.Units.Add(data.boughtUnits[i]);
                    }
                }
            }
            if (data.projects != null)
            {
                for (int i = 0; i < data.projects.Count; i++)
                {
                    int idx = FranchiseWorldCatalog.GetProjectIndex(data.projects[i]);
                    if (idx >= 0)
                    {
                        s.Projects[idx] = true;
                    }
                    else if (!string.IsNullOrEmpty(data.projects[i]))
                    {
                        unknown.Projects.Add(data.projects[i]);
                    }
                }
            }
            // each known market restores once, clamped to its quota; later duplicates are dropped
            bool[] seen = new bool[s.Markets.Length];
            if (data.markets != null)
            {
                for (int i = 0; i < data.markets.Count; i++)
                {
                    FranchiseWorldMarketSaveData e = data.markets[i];
                    if (e == null) { continue; }
                    int idx = FranchiseWorldCatalog.GetMarketIndex(e.key);
                    if (idx < 0)
                    {
                        unknown.Markets.Add(CopyMarket(e));
                    }
                    else if (!seen[idx])
                    {
                        seen[idx] = true;
                        // Quota bounds growth, taken, burst and burstRate; for example, with a
                        // quota of 10 a saved growth of 12.5 restores as 10.
                        int q = FranchiseWorldCatalog.Markets[idx].Quota;
                        FranchiseWorldMarketState ms = s.Markets[idx];
                        ms.Growth = Clamp(e.growth, 0, q);
                        ms.Seed = Clamp(e.seed, 0, 1);
                        ms.PhoneLevel = Math.Max(0, Math.Min(3, e.phoneLevel));
                        ms.Generators = e.generators;
                        ms.Entered = e.entered;
                        // Rival seats are capped at quota minus floor(growth). The 1e-9 makes a
                        // growth such as 6.9999999999 count as 7. With a quota of 10 and growth of
                        // 6.4 the cap is 4, and growth at quota leaves a cap of 0.
                        ms.RivalSeats = Clamp(e.rivalSeats, 0,
                            Math.Max(0d, q - Math.Floor(ms.Growth + 1e-9)));
                        ms.Taken = Clamp(e.taken, 0, q);
                        ms.Burst = Clamp(e.burst, 0, q);
                        ms.BurstRate = Clamp(e.burstRate, 0, q);
                        // BurstDelay is capped at 0.8 and SqueezeClock at 4. Through Clamp, a NaN
                        // or infinite value becomes the lower bound 0 rather than a default.
                        ms.BurstDelay = Clamp(e.burstDelay, 0, 0.8);
                        ms.SqueezeClock = Clamp(e.squeezeClock, 0, 4d);
                        ms.RivalGone = e.rivalGone;
                        ms.BoughtOut = e.boughtOut;
                        ms.ManagerDesk = e.managerDesk;
                        ms.SqueezeCount = Math.Max(0, e.squeezeCount);
                    }
                }
            }
            // Arcs are appended in saved order with no duplicate check, and non-finite times
            // become 0.
            if (data.arcs != null)
            {
                for (int i = 0; i < data.arcs.Count; i++)
                {
                    FranchiseWorldArcSaveData e = data.arcs[i];
                    if (e == null) { continue; }
                    int from = FranchiseWorldCatalog.GetMarketIndex(e.from);
                    int to = FranchiseWorldCatalog.GetMarketIndex(e.to);
                    if (from >= 0 && to >= 0)
                    {
                        s.Arcs.Add(new FranchiseWorldArc(from, to, Finite(e.time, 0)));
                    }
                }
            }
            s.RevealSeen = data.revealSeen;
            s.FinaleSeen = data.finaleSeen;
            if (data.seenHints != null)
            {
                for (int i = 0; i < data.seenHints.Count; i++)
                {
                    int idx = FranchiseWorldState.GetHintIndex(data.seenHints[i]);
                    if (idx >= 0)
                    {
                        s.HintSeen[idx] = true;
                    }
                    else if (!string.IsNullOrEmpty(data.seenHints[i]))
                    {
                        unknown.Hints.Add(data.seenHints[i]);
                    }
                }
            }
            // A token is matched against the first-contact suffix before the buyout suffix. The
            // suffix is stripped and the rest is looked up as a unit key, so a known unit key plus
            // the buyout suffix sets FaxBuyOutShown for that unit. Tokens with neither suffix, or
            // with an unknown unit, are kept whole in unknown.Faxes.
            if (data.faxesShown != null)
            {
                for (int i = 0; i < data.faxesShown.Count; i++)
                {
                    string token = data.faxesShown[i];
                    if (string.IsNullOrEmpty(token))
                    {
                        continue;
                    }
                    bool first = token.EndsWith(FaxFirstSuffix, StringComparison.Ordinal);
                    bool buyOut = !first && token.EndsWith(FaxBuyOutSuffix, StringComparison.Ordinal);
                    int unit = first || buyOut
                        ? FranchiseWorldCatalog.GetUnitIndex(token.Substring(
                            0, token.Length - (first ? FaxFirstSuffix.Length : FaxBuyOutSuffix.Length)))
                        : -1;
                    if (unit < 0)
                    {
                        unknown.Faxes.Add(token);
                    }
                    else if (first)
                    {
                        s.FaxFirstContactShown[unit] = true;
                    }
                    else
                    {
                        s.FaxBuyOutShown[unit] = true;
                    }
                }
            }
            if (data.postcards != null)
            {
                for (int i = 0; i < data.postcards.Count; i++)
                {
                    FranchiseWorldPostcardSaveData e = data.postcards[i];
                    // Null entries and empty keys are dropped instead of being kept in unknown.
                    if (e == null || string.IsNullOrEmpty(e.key))
                    {
                        continue;
                    }
                    int idx = FranchiseWorldCatalog.GetMarketIndex(e.key);
                    // only a market that can mail a postcard is restorable; a repeated entry keeps
                    // the read flag once set
                    if (idx < 0 || !FranchiseWorldCatalog.Markets[idx].HasFlagship)
                    {
                        unknown.Postcards.Add(new FranchiseWorldPostcardSaveData
                        {
                            key = e.key,
                            read = e.read
                        });
                    }
                    else
                    {
                        // For example, entries read=true and then read=false for the same market
                        // restore as read. The PostcardMailed test means only earlier entries from
                        // this loop can carry the read flag forward.
                        s.PostcardRead[idx] = e.read || (s.PostcardMailed[idx] && s.PostcardRead[idx]);
                        s.PostcardMailed[idx] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Copies field by field, so unknown markets keep every value unclamped; a field added to
        /// FranchiseWorldMarketSaveData is lost for unknown markets unless it is also added here.
        /// </summary>
        private static FranchiseWorldMarketSaveData CopyMarket(FranchiseWorldMarketSaveData e)
        {
            return new FranchiseWorldMarketSaveData
            {
                key = e.key,
                growth = e.growth,
                seed = e.seed,
                phoneLevel = e.phoneLevel,
                generators = e.generators,
                entered = e.entered,
                rivalSeats = e.rivalSeats,
                taken = e.taken,
                burst = e.burst,
                burstRate = e.burstRate,
                burstDelay = e.burstDelay,
                squeezeClock = e.squeezeClock,
                rivalGone = e.rivalGone,
                boughtOut = e.boughtOut,
                managerDesk = e.managerDesk,
                squeezeCount = e.squeezeCount
            };
        }

        /// <summary>
        /// Replaces NaN and both infinities with fallback; finite values, negative ones included,
        /// pass through unchanged.
        /// </summary>
        private static double Finite(double value, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
        }

        /// <summary>
        /// Unlike Finite, a non-finite value maps to min, so positive infinity becomes min rather
        /// than max; any other value is limited to [min, max].
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? min
                : Math.Max(min, Math.Min(max, value));
        }
    }

    /// <summary>
    /// Holds save entries whose keys the catalog does not resolve; Restore fills it and Capture
    /// appends its contents. The list references are readonly but their contents change, and Clear
    /// empties all eight lists.
    /// </summary>
    public sealed class FranchiseWorldUnknownSaveEntries
    {
        public readonly List<string> Languages = new List<string>();
        public readonly List<string> Units = new List<string>();
        public readonly List<string> Projects = new List<string>();
        public readonly List<FranchiseWorldRegionSaveData> Regions = new List<FranchiseWorldRegionSaveData>();
        public readonly List<FranchiseWorldMarketSaveData> Markets = new List<FranchiseWorldMarketSaveData>();
        public readonly List<string> Hints = new List<string>();
        public readonly List<string> Faxes = new List<string>();
        public readonly List<FranchiseWorldPostcardSaveData> Postcards = new List<FranchiseWorldPostcardSaveData>();

        public void Clear()
        {
            Postcards.Clear();
            Hints.Clear();
            Faxes.Clear();
            Languages.Clear();
            Units.Clear();
            Projects.Clear();
            Regions.Clear();
            Markets.Clear();
        }
    }
}
