/*
 * Builds a static catalog of franchise-world data once, when the type is first touched.
 * BuildMarkets lists every market row, and the static constructor then gives each market its array
 * index, parses its problem tokens into barrier letters and rival seats, groups rival-held markets
 * into units per chain and region, totals quotas per region, lists markets per language, and links
 * each market to its three nearest others by great-circle distance. Lookup helpers map string keys
 * back to indices and return -1 when nothing matches. The rest of the file is small value structs
 * and a result class that totals per-market counts from before and after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    // Static authored data for the franchise world: regions, languages, chains,
    // units, projects and markets, plus a three-neighbour travel graph.
    public static class FranchiseWorldCatalog
    {
        /// <summary>
        /// Matches the length of the regions array built in the static constructor; nothing ties
        /// the two together, so they must be kept equal by hand.
        /// </summary>
        public const int RegionCount = 4;
        /// <summary>
        /// These four constants equal the indices passed to the Projects definitions in the static
        /// constructor (atl 0, pac 1, sat 2, h24 3).
        /// </summary>
        public const int ProjectAtlantic = 0;
        public const int ProjectPacific = 1;
        public const int ProjectSatellite = 2;
        public const int ProjectOpen24 = 3;

        /// <summary>
        /// Key of the first market row in BuildMarkets; FirstMarketIndex is looked up from it at
        /// the end of the static constructor, which would throw KeyNotFoundException if no row used
        /// this key.
        /// </summary>
        public const string FirstMarketKey = "uk";
        public const string CableCityId = "los_angeles";
        /// <summary>
        /// Reused as one of the anchor points in the "us" market row, so changing these values
        /// moves that anchor too.
        /// </summary>
        public const double CableCityLatitude = 34.05;
        public const double CableCityLongitude = -118.2;

        /// <summary>
        /// Each list is assigned once, at the end of the static constructor, after the definitions
        /// it holds have had their derived fields filled in.
        /// </summary>
        public static readonly IReadOnlyList<FranchiseWorldRegionDefinition> Regions;
        public static readonly IReadOnlyList<FranchiseWorldLanguageDefinition> Languages;
        public static readonly IReadOnlyList<FranchiseWorldChainDefinition> Chains;
        public static readonly IReadOnlyList<FranchiseWorldUnitDefinition> Units;
        public static readonly IReadOnlyList<FranchiseWorldProjectDefinition> Projects;
        public static readonly IReadOnlyList<FranchiseWorldMarketDefinition> Markets;
        /// <summary>
        /// Undirected travel edges: each pair holds (lower index, higher index), and a pair appears
        /// once even when both markets list each other as neighbours.
        /// </summary>
        public static readonly IReadOnlyList<Vector2Int> NeighbourPairs;

        /// <summary>
        /// Sum of Quota over every market, accumulated in the first pass of the static constructor.
        /// </summary>
        public static readonly int QuotaSum;
        public static readonly int FirstMarketIndex;

        /// <summary>
        /// Ordinal, case-sensitive map from market key to array index; if two rows shared a key,
        /// the later row's index would win.
        /// </summary>
        private static readonly Dictionary<string, int> marketIndexByKey;

        // Flagship cities' own coordinates, keyed by flagship city name.
        private static readonly Dictionary<string, double[]> FlagshipCities = new Dictionary<string, double[]>(StringComparer.Ordinal)
        {
            { "london", new[] { 51.5, -0.1 } },
            { "berlin", new[] { 52.5, 13.4 } },
            { "istanbul", new[] { 41.0, 29.0 } },
            { "new_york", new[] { 40.7, -74.0 } },
            { "toronto", new[] { 43.7, -79.4 } },
            { "sao_paulo", new[] { -23.5, -46.6 } },
            { "tokyo", new[] { 35.7, 139.7 } },
            { "seoul", new[] { 37.55, 127.0 } },
            { "singapore", new[] { 1.35, 103.8 } },
            { "mumbai", new[] { 19.05, 72.85 } },
            { "sydney", new[] { -33.9, 151.2 } },
            { "cape_town", new[] { -33.9, 18.45 } },
        };

        /// <summary>
        /// Steps must run in this order: the first market pass sets RegionIndex and RivalSeats,
        /// which unit grouping, region totals and language lists all read afterwards. Static field
        /// initializers such as FlagshipCities run before this body, so BuildMarkets can call M
        /// safely.
        /// </summary>
        static FranchiseWorldCatalog()
        {
            marketIndexByKey = new Dictionary<string, int>(StringComparer.Ordinal);

            // Region keys here must match the region strings in the market rows; a market whose
            // region key matches none gets RegionIndex -1.
            var regions = new[]
            {
                new FranchiseWorldRegionDefinition(0, "eu", "Europe"),
                new FranchiseWorldRegionDefinition(1, "am", "Americas"),
                new FranchiseWorldRegionDefinition(2, "as", "Asia"),
                new FranchiseWorldRegionDefinition(3, "rw", "RestOfWorld"),
            };

            // "en" is not in this list, so English-language markets get LanguageIndex -1, and
            // GetLanguageIndex("en") also returns -1.
            string[] languageCodes = { "de", "es-419", "es-es", "fr", "it", "ja", "ko", "pl", "pt-br", "pt-pt", "ru", "sc", "tc", "tr" };
            var languages = new FranchiseWorldLanguageDefinition[languageCodes.Length];
            for (int i = 0; i < languageCodes.Length; i++)
                languages[i] = new FranchiseWorldLanguageDefinition(i, languageCodes[i]);

            var chains = new[]
            {
                new FranchiseWorldChainDefinition(0, "nz", new Color32(64, 220, 255, 255)),
                new FranchiseWorldChainDefinition(1, "ss", new Color32(255, 80, 196, 255)),
                new FranchiseWorldChainDefinition(2, "nb", new Color32(150, 255, 64, 255)),
            };

            // Only markets listed here that also have a V token join a unit; for example "it" has
            // no V token and "it" is not listed, so it stays outside every unit.
            Dictionary<string, string> chainKeyByMarket = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "de", "nz" }, { "fr", "nz" }, { "in", "nz" },
                { FirstMarketKey, "ss" }, { "bx", "ss" }, { "us", "ss" }, { "ca", "ss" },
                { "cn", "nb" }, { "jp", "nb" }, { "kr", "nb" }, { "hk", "nb" }
            };

            var markets = BuildMarkets();
            int quotaSum = 0;
            var units = new List<FranchiseWorldUnitDefinition>();
            var unitMarketIndices = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            for (int i = 0; i < markets.Length; i++)
            {
                FranchiseWorldMarketDefinition market = markets[i];
                // Index equals the market's position in BuildMarkets, which every other
                // index-based list in this catalog relies on.
                market.Index = i;
                marketIndexByKey[market.Key] = i;
                quotaSum += market.Quota;

                // FindIndex returns -1 when no key or code matches, so a row with an unknown
                // region or language is kept but left out of the matching aggregations.
                market.RegionIndex = Array.FindIndex(regions, region => region.Key == market.RegionKey);
                market.LanguageIndex = Array.FindIndex(languageCodes, code => code == market.LanguageCode);

                // Turns the space-separated problem tokens into a string of single barrier
                // letters. Example for "in" ("L P R V20"): L gives "L", P gives "LP", R adds
                // nothing because L is present, and V20 sets rivalSeats to 20 and gives "LPV".
                // Because "in" uses English, no G is added.
                string barriers = string.Empty;
                int rivalSeats = 0;
                bool isFar = false;
                foreach (string token in market.RawProblems.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Any token starting with V is read as a seat count; int.Parse throws
                    // FormatException if the rest is not an invariant-culture integer, and a
                    // second V token would overwrite the count.
                    if (token[0] == 'V')
                    {
                        rivalSeats = int.Parse(token.Substring(1), CultureInfo.InvariantCulture);
                        barriers += "V";
                    }
                    else if (token == "R")
                    {
                        // R maps onto the L barrier, so a market with both L and R keeps a single
                        // L.
                        if (barriers.IndexOf('L') < 0)
                            barriers += "L";
                    }
                    else if (token == "D")
                    {
                        isFar = true;
                        if (barriers.IndexOf('I') < 0)
                            barriers += "I";
                    }
                    else if (barriers.IndexOf(token[0]) < 0)
                    {
                        barriers += token;
                    }
                }
                // G marks any market whose language code is not exactly "en".
                if (market.LanguageCode != "en")
                    barriers += "G";

                market.Barriers = barriers;
                market.RivalSeats = rivalSeats;
                market.IsFar = isFar;

                // Unit key is chain key plus region key, so "uk" and "bx" (both ss, Europe) share
                // "ss-eu", while "us" and "ca" form "ss-am". Units get their index the first time
                // their key is seen, in market order.
                if (rivalSeats > 0 && chainKeyByMarket.TryGetValue(market.Key, out string chainKey))
                {
                    market.ChainIndex = Array.FindIndex(chains, chain => chain.Key == chainKey);
                    string unitKey = chainKey + "-" + regions[market.RegionIndex].Key;
                    if (!unitMarketIndices.TryGetValue(unitKey, out List<int> unitMarkets))
                    {
                        unitMarkets = new List<int>();
                        unitMarketIndices[unitKey] = unitMarkets;
                        // The unit is created with only its key, chain and region; its market list
                        // and starting seats are filled in by the loop below, once every market
                        // has been grouped.
                        units.Add(new FranchiseWorldUnitDefinition(units.Count, unitKey, market.ChainIndex, market.RegionIndex));
                    }
                    unitMarkets.Add(i);
                }
            }

            // Second pass over units: copies each member list into an array, points each member
            // market back at its unit, and sums rival seats. For "ss-eu" this is 14 from "uk" plus
            // 8 from "bx", so StartSeats is 22.
            for (int i = 0; i < units.Count; i++)
            {
                List<int> unitMarkets = unitMarketIndices[units[i].Key];
                units[i].Markets = unitMarkets.ToArray();
                int seats = 0;
                for (int j = 0; j < unitMarkets.Count; j++)
                {
                    markets[unitMarkets[j]].UnitIndex = i;
                    seats += markets[unitMarkets[j]].RivalSeats;
                }
                units[i].StartSeats = seats;
            }

            // Groups markets by RegionIndex in market order and sums their quotas; for Europe the
            // thirteen rows give 60+70+60+50+45+45+35+55+25+25+15+20+15 = 520.
            for (int r = 0; r < regions.Length; r++)
            {
                var inRegion = new List<int>();
                int quota = 0;
                for (int i = 0; i < markets.Length; i++)
                {
                    if (markets[i].RegionIndex == r)
                    {
                        inRegion.Add(i);
                        quota += markets[i].Quota;
                    }
                }
                regions[r].Markets = inRegion.ToArray();
                regions[r].Quota = quota;
            }

            // Markets whose LanguageIndex is -1, which includes all English ones, land in no
            // language's list.
            for (int l = 0; l < languages.Length; l++)
            {
                var inLanguage = new List<int>();
                for (int i = 0; i < markets.Length; i++)
                {
                    if (markets[i].LanguageIndex == l)
                        inLanguage.Add(i);
                }
                languages[l].Markets = inLanguage.ToArray();
            }

            // Three-neighbour travel graph by great-circle distance.
            for (int i = 0; i < markets.Length; i++)
            {
                // Ranks every other market by great-circle angle between the Latitude/Longitude
                // fields. Equal distances are ordered by lower index, so the result does not
                // depend on sort stability. At least four markets are needed, or ranked[2] throws.
                var ranked = new List<KeyValuePair<double, int>>();
                for (int j = 0; j < markets.Length; j++)
                {
                    if (j == i)
                        continue;
                    ranked.Add(new KeyValuePair<double, int>(
                        GreatCircleDegrees(markets[i].Latitude, markets[i].Longitude, markets[j].Latitude, markets[j].Longitude), j));
                }
                ranked.Sort((a, b) => a.Key == b.Key ? a.Value.CompareTo(b.Value) : a.Key.CompareTo(b.Key));
                // Neighbour links are one-way: j can be among i's three nearest markets without i
                // being among j's.
                markets[i].Neighbours = new[] { ranked[0].Value, ranked[1].Value, ranked[2].Value };
            }

            var pairs = new List<Vector2Int>();
            // Encodes a pair as lo*64+hi; this stays unique while indices are below 64, and there
            // are 43 market rows.
            var seen = new HashSet<int>();
            for (int i = 0; i < markets.Length; i++)
            {
                // Each market contributes up to three edges, so the pair count lies between 1.5
                // and 3 times the market count, depending on how many links are mutual.
                for (int k = 0; k < 3; k++)
                {
                    int other = markets[i].Neighbours[k];
                    int lo = Math.Min(i, other);
                    int hi = Math.Max(i, other);
                    if (seen.Add(lo * 64 + hi))
                        pairs.Add(new Vector2Int(lo, hi));
                }
            }

            Regions = regions;
            Languages = languages;
            Chains = chains;
            Markets = markets;
            // Units are copied out of the working list, so the exposed array keeps the order in
            // which units were first met.
            Units = units.ToArray();
            Projects = new[]
            {
                new FranchiseWorldProjectDefinition(0, "atl", new[] { 0, 1 }),
                new FranchiseWorldProjectDefinition(1, "pac", new[] { 1, 2 }),
                new FranchiseWorldProjectDefinition(2, "sat", new[] { 2 }),
                new FranchiseWorldProjectDefinition(3, "h24", new[] { 0, 1, 2, 3 }),
            };
            NeighbourPairs = pairs.ToArray();
            QuotaSum = quotaSum;
            // Resolves to 0 because the "uk" row is first in BuildMarkets.
            FirstMarketIndex = marketIndexByKey[FirstMarketKey];
        }

        public static int GetMarketIndex(string key)
        {
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key; unknown or null keys give -1.
            return key != null && marketIndexByKey.TryGetValue(key, out int index) ? index : -1;
        }

        /// <summary>
        /// Linear ordinal scan over the short region keys ("eu", "am", "as", "rw"); a null key
        /// matches nothing, so it returns -1.
        /// </summary>
        public static int GetRegionIndex(string key)
        {
            for (int i = 0; i < Regions.Count; i++)
            {
                if (string.Equals(Regions[i].Key, key, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        public static int GetLanguageIndex(string code)
        {
            for (int i = 0; i < Languages.Count; i++)
            {
                if (string.Equals(Languages[i].Code, code, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Unit keys have the form chain-region, such as "nb-as"; only combinations that actually
        /// held rival seats exist.
        /// </summary>
        public static int GetUnitIndex(string key)
        {
            for (int i = 0; i < Units.Count; i++)
            {
                if (string.Equals(Units[i].Key, key, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        public static int GetProjectIndex(string key)
        {
            for (int i = 0; i < Projects.Count; i++)
            {
                if (string.Equals(Projects[i].Key, key, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        public static int GetMarketIndexForLegacyCity(string legacyCityKey)
        {
            for (int i = 0; i < Markets.Count; i++)
            {
                // Markets with an empty LegacyCityKey are skipped, so only rows that name a legacy
                // city can match.
                if (Markets[i].LegacyCityKey.Length > 0 && string.Equals(Markets[i].LegacyCityKey, legacyCityKey, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Haversine formula, returning the central angle in degrees rather than a distance in
        /// kilometres. Two equator points 90 degrees of longitude apart give a = sin²(45°) = 0.5,
        /// then asin(sqrt(0.5)) = π/4, and doubling and converting gives 90. Math.Min keeps
        /// rounding from pushing the Asin argument above 1, which would return NaN.
        /// </summary>
        public static double GreatCircleDegrees(double lat1, double lon1, double lat2, double lon2)
        {
            double toRad = Math.PI / 180.0;
            double dLat = (lat2 - lat1) * toRad / 2.0;
            double dLon = (lon2 - lon1) * toRad / 2.0;
            double a = Math.Sin(dLat) * Math.Sin(dLat) + Math.Cos(lat1 * toRad) * Math.Cos(lat2 * toRad) * Math.Sin(dLon) * Math.Sin(dLon);
            return 2.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(a))) / toRad;
        }

        /// <summary>
        /// Each row passes key, region key, quota, language code, wealth, flagship key, legacy city
        /// key, problem tokens, genre and a latitude/longitude pair. The trailing numbers go in as
        /// anchors and are written in groups of three, such as 51.5, -0.1, 5. Row order fixes every
        /// market index.
        /// </summary>
        private static FranchiseWorldMarketDefinition[] BuildMarkets()
        {
            return new[]
            {
                // Europe
                M(FirstMarketKey, "eu", 60, "en", 4, "london",         "London",     "V14 I",         "football",
                    53.0, -1.5, 51.5, -0.1, 5, 53.5, -2.2, 2, 52.5, -1.9, 2, 55.9, -4.2, 1, 53.8, -1.5, 1),
                M("de", "eu", 70, "de", 4, "berlin",         "Berlin",     "R V16",         "strategy",
                    51.0, 10.0, 52.5, 13.4, 3, 53.6, 10.0, 2, 48.1, 11.6, 2, 50.9, 6.9, 2, 50.1, 8.7, 2),
                M("fr", "eu", 60, "fr", 4, "",               "",           "R V12",         "football",
                    46.5, 2.5, 48.9, 2.35, 5, 45.8, 4.8, 2, 43.3, 5.4, 2, 43.6, 1.4, 1, 47.2, -1.6, 1),
                M("it", "eu", 50, "it", 3, "",               "",           "L R",           "football",
                    42.5, 12.5, 41.9, 12.5, 3, 45.5, 9.2, 3, 40.85, 14.3, 2, 45.1, 7.7, 1, 38.1, 13.4, 1),
                M("es", "eu", 45, "es-es", 3, "",            "",           "L",             "football",
                    40.0, -3.7, 40.4, -3.7, 3, 41.4, 2.2, 3, 39.5, -0.4, 1, 37.4, -6.0, 1),
                M("tr", "eu", 45, "tr", 2, "istanbul",       "Istanbul",   "L I P",         "football",
                    39.0, 33.0, 41.0, 29.0, 4, 39.9, 32.9, 2, 38.4, 27.1, 2, 37.0, 35.3, 1),
                M("pl", "eu", 35, "pl", 2, "",               "",           "L I",           "strategy",
                    52.0, 19.5, 52.2, 21.0, 3, 50.1, 19.9, 2, 51.1, 17.0, 1, 54.4, 18.6, 1),
                M("ru", "eu", 55, "ru", 2, "",               "",           "L R P D",       "strategy",
                    56.0, 38.0, 55.75, 37.6, 6, 59.9, 30.3, 3, 56.8, 60.6, 1, 55.0, 82.9, 1, 52.3, 104.3, 0.5, 48.5, 135.0, 0.5, 56.3, 44.0, 1),
                M("bx", "eu", 25, "en", 4, "",               "",           "V8",            "strategy",
                    51.5, 4.8, 52.4, 4.9, 3, 50.85, 4.35, 2, 51.9, 4.5, 2),
                M("no", "eu", 25, "en", 4, "",               "",           "D",             "shooter",
                    60.0, 15.0, 59.3, 18.1, 3, 59.9, 10.75, 2, 55.7, 12.6, 2, 60.2, 24.9, 2, 57.7, 12.0, 1),
                M("pt", "eu", 15, "pt-pt", 3, "",            "",           "L",             "football",
                    39.5, -8.2, 38.7, -9.1, 3, 41.15, -8.6, 2),
                M("bk", "eu", 20, "en", 1, "",               "",           "L P R",         "shooter",
                    43.5, 20.0, 44.8, 20.5, 3, 45.8, 16.0, 2, 42.7, 23.3, 2, 37.98, 23.7, 2, 41.3, 19.8, 1),
                M("ce", "eu", 15, "de", 3, "",               "",           "R",             "racing",
                    48.0, 16.0, 48.2, 16.4, 3, 50.1, 14.4, 3, 47.5, 19.0, 2, 47.4, 8.5, 2),
                // Americas
                M("us", "am", 180, "en", 4, "new_york",      "NewYork",    "V40 R",         "shooter",
                    39.0, -97.0, 40.7, -74.0, 6, CableCityLatitude, CableCityLongitude, 4, 41.9, -87.6, 3, 29.8, -95.4, 2, 33.75, -84.4, 2, 47.6, -122.3, 2, 39.7, -105.0, 1, 25.8, -80.2, 1, 42.36, -71.06, 2, 37.77, -122.4, 2, 38.9, -77.0, 2),
                M("ca", "am", 45, "en", 4, "toronto",        "Toronto",    "D V8",          "strategy",
                    50.0, -95.0, 43.7, -79.4, 4, 45.5, -73.6, 3, 49.3, -123.1, 2, 51.0, -114.0, 1, 53.5, -113.5, 1, 49.9, -97.1, 1),
                M("mx", "am", 60, "es-419", 2, "",           "",           "L I",           "football",
                    21.0, -101.0, 19.4, -99.1, 5, 20.7, -103.3, 2, 25.7, -100.3, 2, 19.0, -98.2, 1),
                M("br", "am", 90, "pt-br", 2, "sao_paulo",   "SaoPaulo",   "L I R",         "football",
                    -12.0, -50.0, -23.5, -46.6, 5, -22.9, -43.2, 3, -15.8, -47.9, 1, -8.0, -34.9, 1, -3.1, -60.0, 1, -19.9, -43.9, 2, -30.0, -51.2, 1, -12.97, -38.5, 1),
                M("ar", "am", 35, "es-419", 2, "",           "",           "I P",           "football",
                    -34.0, -64.0, -34.6, -58.4, 5, -31.4, -64.2, 2, -32.9, -60.6, 1, -32.9, -68.8, 1),
                M("co", "am", 25, "es-419", 1, "",           "",           "L P",           "racing",
                    4.6, -74.0, 4.6, -74.1, 3, 6.25, -75.6, 2, 3.45, -76.5, 1, 10.96, -74.8, 1),
                M("an", "am", 25, "es-419", 1, "",           "",           "L D",           "racing",
                    -10.0, -76.0, -12.0, -77.0, 3, -0.2, -78.5, 2, -33.45, -70.65, 3, -16.5, -68.1, 1, -2.2, -79.9, 1),
                M("cb", "am", 20, "es-419", 1, "",           "",           "L P D",         "racing",
                    19.0, -72.0, 23.1, -82.4, 2, 18.5, -69.9, 2, 18.0, -76.8, 1, 18.4, -66.1, 1, 10.5, -66.9, 2, 10.65, -61.5, 1),
                // Asia
                M("cn", "as", 160, "sc", 2, "",               "",           "R L V30",       "strategy",
                    32.0, 112.0, 39.9, 116.4, 4, 31.2, 121.5, 4, 23.1, 113.3, 3, 30.7, 104.1, 2, 30.6, 114.3, 2, 34.3, 108.9, 1, 36.1, 120.4, 1, 41.8, 123.4, 1),
                M("jp", "as", 110, "ja", 4, "tokyo",          "Tokyo",      "V25 I",         "racing",
                    36.0, 138.0, 35.7, 139.7, 6, 34.7, 135.5, 3, 35.2, 136.9, 2, 33.6, 130.4, 1, 43.1, 141.35, 1),
                M("kr", "as", 60, "ko", 3, "seoul",           "Seoul",      "V15",           "strategy",
                    36.5, 127.8, 37.55, 127.0, 6, 35.1, 129.0, 2, 35.87, 128.6, 1),
                M("hk", "as", 20, "tc", 4, "",                "",           "V6",            "shooter",
                    22.3, 114.2, 22.3, 114.2, 4, 22.2, 113.55, 1),
                M("id", "as", 60, "en", 1, "",                "",           "L P D",         "shooter",
                    -6.5, 107.0, -6.2, 106.8, 5, -7.25, 112.75, 2, 3.6, 98.7, 1, -6.9, 107.6, 2, -5.1, 119.4, 1),
                M("ph", "as", 40, "en", 1, "",                "",           "L P",           "shooter",
                    14.6, 121.0, 14.6, 121.0, 5, 10.3, 123.9, 2, 7.1, 125.6, 1),
                M("vn", "as", 35, "en", 1, "",                "",           "L R",           "strategy",
                    16.0, 107.0, 21.0, 105.85, 3, 10.8, 106.7, 3, 16.05, 108.2, 1),
                M("th", "as", 35, "en", 2, "",                "",           "L I",           "racing",
                    14.0, 100.5, 13.75, 100.5, 5, 18.8, 99.0, 1, 7.9, 98.4, 1),
                M("my", "as", 30, "en", 3, "singapore",       "Singapore",  "I",             "shooter",
                    3.0, 102.0, 1.35, 103.8, 4, 3.15, 101.7, 4, 5.4, 100.3, 1),
                M("ka", "as", 20, "ru", 1, "",                "",           "L D P",         "strategy",
                    42.0, 66.0, 41.3, 69.25, 3, 43.25, 76.9, 3, 51.1, 71.4, 1, 37.95, 58.4, 1),
                M("pk", "as", 30, "en", 1, "",                "",           "L P R",         "shooter",
                    29.0, 70.0, 24.9, 67.0, 3, 31.5, 74.35, 3, 33.7, 73.0, 2),
                // Rest of the World
                M("in", "rw", 140, "en", 1, "mumbai",         "Mumbai",     "L P R V20",     "shooter",
                    22.0, 79.0, 19.05, 72.85, 5, 28.6, 77.2, 4, 12.95, 77.6, 3, 22.6, 88.4, 2, 13.1, 80.3, 2, 17.4, 78.5, 2, 23.0, 72.6, 1, 26.9, 75.8, 1),
                M("au", "rw", 35, "en", 4, "sydney",          "Sydney",     "D",             "racing",
                    -28.0, 140.0, -33.9, 151.2, 5, -37.8, 145.0, 4, -27.5, 153.0, 2, -31.95, 115.9, 2, -34.9, 138.6, 1),
                M("nz", "rw", 10, "en", 3, "",                "",           "D",             "racing",
                    -40.0, 175.0, -36.85, 174.75, 3, -41.3, 174.8, 1, -43.5, 172.6, 1),
                M("za", "rw", 30, "en", 2, "cape_town",       "CapeTown",   "L P",           "football",
                    -29.0, 25.0, -33.9, 18.45, 4, -26.2, 28.0, 4, -29.85, 31.0, 2, -25.75, 28.2, 1),
                M("ng", "rw", 35, "en", 1, "",                "",           "L P R",         "football",
                    9.0, 8.0, 6.5, 3.4, 5, 9.05, 7.5, 2, 12.0, 8.5, 1, 7.4, 3.9, 1),
                M("eg", "rw", 35, "en", 1, "",                "",           "L R",           "racing",
                    27.0, 30.5, 30.05, 31.25, 6, 31.2, 29.9, 2, 25.7, 32.65, 1),
                M("gf", "rw", 30, "en", 4, "",                "",           "R I",           "racing",
                    24.5, 52.0, 25.2, 55.3, 3, 24.7, 46.7, 3, 25.3, 51.5, 1, 29.4, 48.0, 1, 21.5, 39.2, 1, 24.45, 54.4, 1),
                M("ea", "rw", 25, "en", 1, "",                "",           "L P D",         "shooter",
                    -2.0, 37.0, -1.3, 36.8, 3, -6.8, 39.3, 2, 9.0, 38.75, 2, 0.35, 32.6, 1),
                M("mg", "rw", 20, "fr", 1, "",                "",           "L R",           "racing",
                    32.0, 0.0, 33.6, -7.6, 3, 36.75, 3.05, 3, 36.8, 10.2, 2, 34.0, -5.0, 1),
                M("bd", "rw", 20, "en", 1, "",                "",           "L P",           "shooter",
                    23.8, 90.4, 23.8, 90.4, 5, 22.35, 91.8, 1),
                M("lv", "rw", 18, "en", 2, "",                "",           "R I",           "strategy",
                    33.5, 36.0, 33.9, 35.5, 2, 31.95, 35.9, 2, 33.5, 36.3, 2, 32.1, 34.8, 2),
            };
        }

        /// <summary>
        /// Builds a single market definition and then copies flagship coordinates from
        /// FlagshipCities when the flagship key is non-empty and listed there. Otherwise the
        /// flagship fields keep whatever the definition's constructor gave them.
        /// </summary>
        private static FranchiseWorldMarketDefinition M(
            string key, string region, int quota, string language, int wealth,
            string flagship, string legacyCity, string problems, string genre,
            double lat, double lon, params double[] anchors)
        {
            var market = new FranchiseWorldMarketDefinition(key, region, quota, language, wealth,
                flagship, legacyCity, problems, genre, lat, lon, anchors);
            if (!string.IsNullOrEmpty(flagship) && FlagshipCities.TryGetValue(flagship, out double[] city))
            {
                market.FlagshipLatitude = city[0];
                market.FlagshipLongitude = city[1];
            }
            return market;
        }
    }

    /// <summary>
    /// The constructor copies its arguments straight into get-only properties; a default instance
    /// has every field at zero.
    /// </summary>
    public readonly struct FranchiseWorldCafesOpened
    {
        public int Market { get; }
        public int Added { get; }
        public int Count { get; }

        public FranchiseWorldCafesOpened(int market, int added, int count)
        { Market = market; Added = added; Count = count; }
    }

    /// <summary>
    /// RivalLeft and Source are stored exactly as passed; the struct derives nothing from Count.
    /// </summary>
    public readonly struct FranchiseWorldSeatsFlipped
    {
        public int Market { get; }
        public int Chain { get; }
        public int Count { get; }
        public FranchiseWorldTakeSource Source { get; }
        public bool RivalLeft { get; }

        public FranchiseWorldSeatsFlipped(int market, int chain, int count, FranchiseWorldTakeSource source, bool rivalLeft)
        { Market = market; Chain = chain; Count = count; Source = source; RivalLeft = rivalLeft; }
    }

    public readonly struct FranchiseWorldRivalGrew
    {
        public int Market { get; }
        public int Chain { get; }
        public int RivalCount { get; }

        public FranchiseWorldRivalGrew(int market, int chain, int rivalCount)
        { Market = market; Chain = chain; RivalCount = rivalCount; }
    }

    /// <summary>
    /// Price is a BigDouble, the same numeric type used for the cash amounts in the other payloads
    /// below.
    /// </summary>
    public readonly struct FranchiseWorldPurchased
    {
        public FranchiseWorldActionKind Kind { get; }
        public int Target { get; }
        public BigDouble Price { get; }

        public FranchiseWorldPurchased(FranchiseWorldActionKind kind, int target, BigDouble price)
        { Kind = kind; Target = target; Price = price; }
    }

    public readonly struct FranchiseWorldCdSent
    {
        public int Market { get; }
        public bool Flip { get; }
        public int Count { get; }
        public int StockLeft { get; }

        public FranchiseWorldCdSent(int market, bool flip, int count, int stockLeft)
        { Market = market; Flip = flip; Count = count; StockLeft = stockLeft; }
    }

    public readonly struct FranchiseWorldCallStarted
    {
        public int CallId { get; }
        public int Market { get; }
        public int Seat { get; }

        public FranchiseWorldCallStarted(int callId, int market, int seat)
        { CallId = callId; Market = market; Seat = seat; }
    }

    public readonly struct FranchiseWorldCallAnswered
    {
        public int CallId { get; }
        public int Market { get; }
        public FranchiseWorldCallReward Reward { get; }
        public int Amount { get; }
        public BigDouble Cash { get; }
        public bool AutoAnswered { get; }

        /// <summary>
        /// autoAnswered is optional and defaults to false, so callers that omit it record a manual
        /// answer.
        /// </summary>
        public FranchiseWorldCallAnswered(int callId, int market, FranchiseWorldCallReward reward, int amount, BigDouble cash, bool autoAnswered = false)
        { CallId = callId; Market = market; Reward = reward; Amount = amount; Cash = cash; AutoAnswered = autoAnswered; }
    }

    public readonly struct FranchiseWorldCallMissed
    {
        public int CallId { get; }
        public int Market { get; }

        public FranchiseWorldCallMissed(int callId, int market)
        { CallId = callId; Market = market; }
    }

    /// <summary>
    /// Carries the region, action kind, market, level and price in one value; none of them is
    /// checked against the catalog.
    /// </summary>
    public readonly struct FranchiseWorldDirectorFix
    {
        public int Region { get; }
        public FranchiseWorldActionKind Kind { get; }
        public int Market { get; }
        public int Level { get; }
        public BigDouble Price { get; }

        public FranchiseWorldDirectorFix(int region, FranchiseWorldActionKind kind, int market, int level, BigDouble price)
        { Region = region; Kind = kind; Market = market; Level = level; Price = price; }
    }

    public readonly struct FranchiseWorldManagerJoined
    {
        public int Market { get; }

        public FranchiseWorldManagerJoined(int market)
        { Market = market; }
    }

    public readonly struct FranchiseWorldMarketEntered
    {
        public int Market { get; }
        public FranchiseWorldEntrySource Source { get; }
        public int FromMarket { get; }

        public FranchiseWorldMarketEntered(int market, FranchiseWorldEntrySource source, int fromMarket)
        { Market = market; Source = source; FromMarket = fromMarket; }
    }

    public readonly struct FranchiseWorldFlagshipPlanted
    {
        public int Market { get; }

        public FranchiseWorldFlagshipPlanted(int market)
        { Market = market; }
    }

    public readonly struct FranchiseWorldRegionComplete
    {
        public int Region { get; }

        public FranchiseWorldRegionComplete(int region)
        { Region = region; }
    }

    public readonly struct FranchiseWorldComplete
    {
        public int Total { get; }

        public FranchiseWorldComplete(int total)
        { Total = total; }
    }

    public readonly struct FranchiseWorldMilestone
    {
        public int Cafes { get; }

        public FranchiseWorldMilestone(int cafes)
        { Cafes = cafes; }
    }

    /// <summary>
    /// Unlike the structs above, this is a class whose totals are worked out once in the
    /// constructor rather than passed in.
    /// </summary>
    public sealed class FranchiseWorldAwayResult
    {
        public double Seconds { get; }
        public IReadOnlyList<int> Before { get; }
        public IReadOnlyList<int> After { get; }
        public int TotalBefore { get; }
        public int TotalAfter { get; }
        public BigDouble Earned { get; }
        public BigDouble DirectorSpent { get; }
        public BigDouble Credited { get; }
        public int DirectorFixes { get; }
        public int TrialCdsWaiting { get; }
        public bool WorldCompleted { get; }

        public FranchiseWorldAwayResult(
            double seconds, int[] before, int[] after, BigDouble earned, BigDouble directorSpent, BigDouble credited,
            int directorFixes, int trialCdsWaiting, bool worldCompleted)
        {
            Seconds = seconds;
            // Stores the caller's arrays themselves rather than copies, so later writes to those
            // arrays show through Before and After but not through the totals.
            Before = before;
            After = after;
            int totalBefore = 0;
            int totalAfter = 0;
            // Sums over before.Length and reads after[i] at each step, so after must be at least
            // as long as before, and any extra entries in after are left out. With before {2,3}
            // and after {4,3}, TotalBefore is 5 and TotalAfter is 7.
            for (int i = 0; i < before.Length; i++)
            {
                totalBefore += before[i];
                totalAfter += after[i];
            }
            TotalBefore = totalBefore;
            TotalAfter = totalAfter;
            Earned = earned;
            DirectorSpent = directorSpent;
            Credited = credited;
            DirectorFixes = directorFixes;
            TrialCdsWaiting = trialCdsWaiting;
            WorldCompleted = worldCompleted;
        }
    }
}
