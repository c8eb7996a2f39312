/*
 * Defines the data shapes of the franchise world map: regions, languages, chains, units, projects
 * and markets, plus weighted map anchors. Objects refer to each other through integer index lists
 * such as Markets and Neighbours. Several of these links have setters internal to the assembly, so
 * they can be filled in after construction. Display text comes from localization keys built by
 * appending a Key or code to a fixed prefix. Markets also hold a barrier string, which Has
 * searches one character at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class FranchiseWorldRegionDefinition
    {
        public int Index { get; }
        public string Key { get; }

        /// <summary>A <see cref="FranchiseRegionDefinition.Key"/> — ezzel nyílik a régió.</summary>
        public string ResearchRegionKey { get; }

        /// <summary>
        /// Example: Key "north" gives "franchiseworld.region.north", and ResearchNameKey appends
        /// ".research" to that.
        /// </summary>
        public string NameKey => "franchiseworld.region." + Key;
        public string ResearchNameKey => "franchiseworld.region." + Key + ".research";
        public string DirectorNameKey => "franchiseworld.director." + Key;

        /// <summary>
        /// Quota and Markets can be set only inside the assembly, after construction.
        /// </summary>
        public int Quota { get; internal set; }
        public IReadOnlyList<int> Markets { get; internal set; }

        public FranchiseWorldRegionDefinition(int index, string key, string researchRegionKey)
        {
            Index = index;
            Key = key;
            ResearchRegionKey = researchRegionKey;
        }
    }

    public sealed class FranchiseWorldLanguageDefinition
    {
        public int Index { get; }

        public string Code { get; }

        /// <summary>A kulcsokban alsóvonás, hogy a sor mindenhol egyforma maradjon.</summary>
        public string LocId => Code.Replace('-', '_');

        /// <summary>
        /// Example: Code "pt-BR" gives LocId "pt_BR" and NameKey "franchiseworld.language.pt_BR".
        /// </summary>
        public string NameKey => "franchiseworld.language." + LocId;

        public string CodeKey => "franchiseworld.language_code." + LocId;

        public IReadOnlyList<int> Markets { get; internal set; }

        public FranchiseWorldLanguageDefinition(int index, string code)
        {
            Index = index;
            Code = code;
        }
    }

    public sealed class FranchiseWorldChainDefinition
    {
        public int Index { get; }
        public string Key { get; }
        public Color32 Color { get; }

        public string NameKey => "franchiseworld.chain." + Key;

        public FranchiseWorldChainDefinition(int index, string key, Color32 color)
        {
            Index = index;
            Key = key;
            Color = color;
        }
    }

    public sealed class FranchiseWorldUnitDefinition
    {
        public int Index { get; }
        public string Key { get; }
        public int ChainIndex { get; }
        public int RegionIndex { get; }

        public IReadOnlyList<int> Markets { get; internal set; }

        public int StartSeats { get; internal set; }

        public FranchiseWorldUnitDefinition(int index, string key, int chainIndex, int regionIndex)
        {
            Index = index;
            Key = key;
            ChainIndex = chainIndex;
            RegionIndex = regionIndex;
        }
    }

    public sealed class FranchiseWorldProjectDefinition
    {
        public int Index { get; }
        public string Key { get; }
        public IReadOnlyList<int> NeedsRegions { get; }

        public string NameKey => "franchiseworld.project." + Key + ".name";
        public string ChipKey => "franchiseworld.project." + Key + ".chip";
        public string TooltipKey => "franchiseworld.project." + Key + ".tooltip";

        public FranchiseWorldProjectDefinition(int index, string key, int[] needsRegions)
        {
            Index = index;
            Key = key;
            // The array is stored as given, so later changes to it show through NeedsRegions.
            NeedsRegions = needsRegions;
        }
    }

    public sealed class FranchiseWorldMarketDefinition
    {
        // ───────── Azonosító ─────────

        public int Index { get; internal set; }
        public string Key { get; }

        // ───────── Elsődleges ─────────

        public int RegionIndex { get; internal set; }

        /// <summary>
        /// Fixed at construction, unlike the region definition's Quota, which can be set later.
        /// </summary>
        public int Quota { get; }

        /// <summary>
        /// LanguageIndex can be set later inside the assembly, while LanguageCode is fixed at
        /// construction.
        /// </summary>
        public int LanguageIndex { get; internal set; }
        public string LanguageCode { get; }

        public int WealthTier { get; }
        public string FlagshipCityId { get; }
        public string LegacyCityKey { get; }
        public double FlagshipLatitude { get; internal set; }
        public double FlagshipLongitude { get; internal set; }
        /// <summary>
        /// Must be set before Has or any HasX property is read; while it is null, the IndexOf call
        /// throws a NullReferenceException.
        /// </summary>
        public string Barriers { get; internal set; }

        public int RivalSeats { get; internal set; }
        public bool IsFar { get; internal set; }
        public string GenreId { get; }

        public double Latitude { get; }
        public double Longitude { get; }

        // ───────── Másodlagos ─────────

        public IReadOnlyList<FranchiseWorldAnchor> Anchors { get; }
        public IReadOnlyList<int> Neighbours { get; internal set; }

        internal string RegionKey { get; }
        /// <summary>
        /// The problems text exactly as passed to the constructor; Has reads Barriers, not this.
        /// </summary>
        internal string RawProblems { get; }

        public string NameKey => "franchiseworld.market." + Key;

        /// <summary>
        /// With no flagship, this returns an empty key rather than a bare prefix.
        /// </summary>
        public string FlagshipNameKey =>
            !string.IsNullOrEmpty(FlagshipCityId) ? "franchiseworld.city." + FlagshipCityId : string.Empty;

        public string GenreKey => "franchiseworld.genre." + GenreId;

        public bool HasFlagship => !string.IsNullOrEmpty(FlagshipCityId);
        public bool HasPhoneLines => Has(FranchiseWorldBarrier.PhoneLines);
        public bool HasImportDuty => Has(FranchiseWorldBarrier.ImportDuty);
        public bool HasPowerCuts => Has(FranchiseWorldBarrier.PowerCuts);
        public bool HasRival => Has(FranchiseWorldBarrier.Rival);
        public bool HasLanguage => Has(FranchiseWorldBarrier.Language);

        /// <summary>
        /// The default of -1 means no chain or unit has been assigned.
        /// </summary>
        public int ChainIndex { get; internal set; } = -1;
        public int UnitIndex { get; internal set; } = -1;

        internal FranchiseWorldMarketDefinition(
            string key, string regionKey, int quota, string languageCode, int wealthTier,
            string flagshipCityId, string legacyCityKey, string problems, string genreId,
            double latitude, double longitude, double[] anchors)
        {
            Key = key;
            RegionKey = regionKey;
            Quota = quota;
            LanguageCode = languageCode;
            WealthTier = wealthTier;
            // Null flagship and legacy ids become empty strings, so HasFlagship and
            // FlagshipNameKey only ever see one empty case.
            FlagshipCityId = flagshipCityId ?? string.Empty;
            LegacyCityKey = legacyCityKey ?? string.Empty;
            RawProblems = problems;
            GenreId = genreId;
            Latitude = latitude;
            Longitude = longitude;

            // anchors is a flat array of triples (latitude, longitude, weight). Integer division
            // drops a trailing partial triple: seven values give two anchors, and the seventh
            // value is ignored.
            var parsed = new FranchiseWorldAnchor[anchors.Length / 3];
            for (int i = 0; i < parsed.Length; i++)
            {
                parsed[i] = new FranchiseWorldAnchor(anchors[i * 3], anchors[i * 3 + 1], anchors[i * 3 + 2]);
            }

            Anchors = parsed;
        }

        public bool Has(FranchiseWorldBarrier barrier)
        {
            // The barrier's enum value is cast to a character and searched for in Barriers, so
            // each barrier is stored as one character.
            return Barriers.IndexOf((char)barrier) >= 0;
        }

        public static string BarrierNameKey(FranchiseWorldBarrier barrier)
        {
            // The character is lowercased with invariant rules; a barrier whose value is 'X' gives
            // "franchiseworld.barrier.x.name".
            return "franchiseworld.barrier." + char.ToLowerInvariant((char)barrier) + ".name";
        }
    }

    /// <summary>
    /// Immutable weighted point, built from three consecutive anchor values.
    /// </summary>
    public readonly struct FranchiseWorldAnchor
    {
        public double Latitude { get; }
        public double Longitude { get; }
        public double Weight { get; }

        public FranchiseWorldAnchor(double latitude, double longitude, double weight)
        {
            Latitude = latitude;
            Longitude = longitude;
            Weight = weight;
        }
    }
}
