using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>The world as the game sees it.
    ///
    /// A half-degree land mask, one bit a cell, and a one-degree grid saying which
    /// market owns each land cell. From these come each market's seats, the arcs
    /// drawn between markets, the cloud cover and each market's outline stamp.</summary>
    public sealed class FranchiseGlobeGeometry
    {
        public const double D2R = Math.PI / 180.0;
        public const int MaskWidth = 720, MaskHeight = 360;
        public const int MaskBytes = MaskWidth * MaskHeight / 8;       // 32400
        public const int GridWidth = 360, GridHeight = 180;            // 1 degree a cell
        public const int StampWidth = 36, StampHeight = 34;
        public const int FacetRows = 18, FacetColumns = 36;            // 10 degrees a facet

        /// <summary>The half-degree land mask, one bit a cell, as a Unity Resources path.</summary>
        public const string MaskResourcePath = "InternetCafeIdle/FranchiseWorldLandMask";

        // The three kinds of arc.
        private enum ArcKind { Spill = 1, HeadOffice = 2, TrialCd = 3 }

        /// <summary>Where each starting region sits on the globe.</summary>
        public static readonly double[] RegionCentreLatitude = { 50,   10, 28,  5 };
        public static readonly double[] RegionCentreLongitude = { 15,  -75, 112, 45 };
        public static readonly UnityEngine.Color32[] StampInk =
        {
            new UnityEngine.Color32(28,  60,  154, 255),   // dark blue
            new UnityEngine.Color32(160, 48,   28, 255),   // dark red
            new UnityEngine.Color32(28,  122,  60, 255),   // dark green
            new UnityEngine.Color32(138,  90,  16, 255),   // dark orange-gold
        };
        public static readonly UnityEngine.Color32 StampGrey = new UnityEngine.Color32(184, 180, 168, 255);

        public static FranchiseGlobeGeometry Shared
        {
            get
            {
                // A failed load leaves shared null, so every later access tries again and logs
                // again.
                if (shared == null)
                {
                    var asset = UnityEngine.Resources.Load<UnityEngine.TextAsset>(MaskResourcePath);
                    var bytes = asset != null ? asset.bytes : null;
                    if (bytes == null || bytes.Length != MaskBytes)
                    {
                        UnityEngine.Debug.LogError(
                            "FranchiseGlobeGeometry: land mask missing or wrong size at Resources/" + MaskResourcePath);
                        // Callers get null, not an exception, when the asset is missing or the
                        // wrong size.
                        return null;
                    }
                    shared = new FranchiseGlobeGeometry(bytes);
                }
                return shared;
            }
        }
        private static FranchiseGlobeGeometry shared;

        private readonly byte[] mask;
        private readonly short[] territory;
        private readonly byte[][] stamps;                               // built on first use
        private readonly Dictionary<int, FranchiseGlobeVector[]> arcCache = new Dictionary<int, FranchiseGlobeVector[]>();

        public FranchiseGlobeGeometry(byte[] landMask)
        {
            if (landMask == null || landMask.Length != MaskBytes)
                throw new ArgumentException("The land mask must have " + MaskBytes + " bytes.", nameof(landMask));
            // The mask is copied, so later changes to the caller's array do not reach the globe.
            mask = (byte[])landMask.Clone();
            var defs = FranchiseWorldCatalog.Markets;
            // The territory must exist before BuildMarket runs, because seat placement checks
            // TerritoryAt.
            territory = BuildTerritory(defs);
            Markets = new FranchiseGlobeMarketGeometry[defs.Count];
            int offset = 0, maxQuota = 0;
            for (int m = 0; m < defs.Count; m++)
            {
                Markets[m] = BuildMarket(defs[m], m);
                // Offsets are running sums of quotas. For example, quotas 5, 8 and 3 give offsets
                // 0, 5 and 13, and TotalSeats is 16.
                Markets[m].SeatOffset = offset;
                offset += defs[m].Quota;
                maxQuota = Math.Max(maxQuota, defs[m].Quota);
            }
            TotalSeats = offset;
            MaxQuota = maxQuota;
            Clouds = BuildClouds();
            // 18 latitude bands of 10 degrees, 36 of longitude. South pole first.
            FacetNormals = new FranchiseGlobeVector[FacetRows * FacetColumns];
            // Each normal points at a facet middle. For example, row 0, column 0 is latitude -85,
            // longitude -175.
            for (int row = 0; row < FacetRows; row++)
                for (int col = 0; col < FacetColumns; col++)
                    FacetNormals[row * FacetColumns + col] =
                        FranchiseGlobeVector.FromLatLon(-90 + row * 10 + 5, -180 + col * 10 + 5);
            // The business web
            var pairs = FranchiseWorldCatalog.NeighbourPairs;
            WebPairs = new UnityEngine.Vector2Int[pairs.Count];
            WebArcs = new FranchiseGlobeVector[pairs.Count][];
            for (int i = 0; i < pairs.Count; i++)
            {
                WebPairs[i] = pairs[i];
                // This reads Markets[].Centre, so it must follow the market loop.
                WebArcs[i] = BuildArc(Markets[pairs[i].x].Centre, Markets[pairs[i].y].Centre, 0.03);
            }
            CableArcs = new[]
            {
                BuildArc(FranchiseGlobeVector.FromLatLon(51.5, -0.1), FranchiseGlobeVector.FromLatLon(40.7, -74.0), 0.05),
                BuildArc(FranchiseGlobeVector.FromLatLon(34.05, -118.2), FranchiseGlobeVector.FromLatLon(35.7, 139.7), 0.05),
            };
            // Each entry stays null until GetStampMask first asks for that market.
            stamps = new byte[Markets.Length][];
        }

        public FranchiseGlobeMarketGeometry[] Markets { get; }
        internal byte[] LandMask => mask;
        internal short[] TerritoryGrid => territory;
        public int TotalSeats { get; }
        public int MaxQuota { get; }
        internal byte[] Clouds { get; }
        internal FranchiseGlobeVector[] FacetNormals { get; }
        /// <summary>The picture's business web, as data: the neighbouring market pairs,
        /// one precomputed arc per pair.</summary>
        public UnityEngine.Vector2Int[] WebPairs { get; }
        internal FranchiseGlobeVector[][] WebArcs { get; }
        internal FranchiseGlobeVector[][] CableArcs { get; }

        // === THE MASK ========================================================
        public bool IsLand(double latitude, double longitude)
        {
            int row = (int)((90.0 - latitude) * 2.0);
            if (row < 0) row = 0; else if (row > MaskHeight - 1) row = MaskHeight - 1;
            int col = (int)((longitude + 180.0) * 2.0) % MaskWidth;
            if (col < 0) col += MaskWidth;
            int i = row * MaskWidth + col;
            return (mask[i >> 3] >> (i & 7) & 1) != 0;
        }

        public int TerritoryAt(double latitude, double longitude)
        {
            // The grid is one degree a cell with row 0 at the north. For example, latitude 89.5
            // gives row 0.
            int row = (int)(90.0 - latitude);
            if (row < 0) row = 0; else if (row > GridHeight - 1) row = GridHeight - 1;
            int col = (int)(longitude + 180.0) % GridWidth;
            if (col < 0) col += GridWidth;
            return territory[row * GridWidth + col];
        }

        /// <summary>Who owns which land? A one-degree cell is land if any of four
        /// points a quarter degree from its middle is. Each land cell goes to the
        /// market whose centre or anchor is nearest, if that is within 13 degrees
        /// of arc; all other cells belong to no market (-1).</summary>
        private short[] BuildTerritory(IReadOnlyList<FranchiseWorldMarketDefinition> defs)
        {
            var centres = new List<FranchiseGlobeVector>();
            var owner = new List<short>();
            for (int i = 0; i < defs.Count; i++)
            {
                centres.Add(FranchiseGlobeVector.FromLatLon(defs[i].Latitude, defs[i].Longitude));
                owner.Add((short)i);
                for (int a = 0; a < defs[i].Anchors.Count; a++)
                {
                    centres.Add(FranchiseGlobeVector.FromLatLon(defs[i].Anchors[a].Latitude, defs[i].Anchors[a].Longitude));
                    owner.Add((short)i);
                }
            }
            var grid = new short[GridWidth * GridHeight];
            // cos 13° is about 0.974. A dot product above it means within 13 degrees of arc. The
            // strict test gives ties to the centre listed first, and a cell that no centre beats
            // keeps -1.
            double margin = Math.Cos(13 * D2R);
            for (int row = 0; row < GridHeight; row++)
                for (int col = 0; col < GridWidth; col++)
                {
                    int i = row * GridWidth + col;
                    grid[i] = -1;
                    double lat = 89.5 - row, lon = -179.5 + col;
                    // These four points sit diagonally a quarter degree off the cell middle, so a
                    // cell with only a sliver of land still counts.
                    bool land = IsLand(lat + 0.2500, lon + 0.2500) | IsLand(lat - 0.25, lon - 0.25)
                              | IsLand(lat + 0.25, lon - 0.2500) | IsLand(lat - 0.25, lon + 0.2500);
                    if (!land) continue;
                    var p = FranchiseGlobeVector.FromLatLon(lat, lon);
                    short best = -1;
                    double bestDot = margin;
                    for (int c = 0; c < centres.Count; c++)
                    {
                        double d = centres[c].X * p.X + centres[c].Y * p.Y + centres[c].Z * p.Z;
                        if (d > bestDot) { bestDot = d; best = owner[c]; }
                    }
                    grid[i] = best;
                }
            return grid;
        }

        // === MARKETS =========================================================
        /// <summary>A market's seats.
        ///
        /// They are scattered around the market's anchors, on land and in the
        /// market's own territory where that can be found, and ordered from the
        /// most central out. The market also gets the order in which rivals fill
        /// its seats and each seat's distance from its centre.</summary>
        private FranchiseGlobeMarketGeometry BuildMarket(FranchiseWorldMarketDefinition def, int index)
        {
            // The seed is fixed per market, so seats come out the same every run. For example,
            // market 2 uses seed 15855.
            var rng = new FranchiseGlobeRandom(index * 7919 + 17);
            var anchors = def.Anchors;
            double totalWeight = 0;
            for (int a = 0; a < anchors.Count; a++) totalWeight += anchors[a].Weight;
            int quota = def.Quota;
            // Reach is in degrees. For example, a quota of 81 gives 1.1 + 9 / 4.5 = 3.1.
            double reach = 1.1 + Math.Sqrt(quota) / 4.5;

            // 1: one candidate per seat, each found by choosing an anchor by weight
            // and putting the seat at a random bearing and distance from it.
            var candidate = new FranchiseGlobeVector[quota];
            var candidateDistance = new double[quota];
            var candidateCluster = new byte[quota];
            for (int k = 0; k < quota; k++)
            {
                double lat = 0, lon = 0, distance = 0;
                int cluster = 0;
                bool found = false;
                for (int attempts = 0; attempts < 40 && !found; attempts++)
                {
                    double pick = rng.Next() * totalWeight;
                    cluster = 0;
                    // The last anchor is never subtracted, so whatever pick remains falls to it.
                    // At least one anchor is needed.
                    for (; cluster < anchors.Count - 1; cluster++)
                    {
                        pick -= anchors[cluster].Weight;
                        if (pick <= 0) break;
                    }
                    var a = anchors[cluster];
                    // The offset runs from 0.15 to 1.75 times reach, and the power of 1.7 bunches
                    // it near the anchor. With reach 3.1 that is 0.465 to 5.425 degrees.
                    double offset = reach * (0.15 + Math.Pow(rng.Next(), 1.70) * 1.6);
                    double bearing = rng.Next() * 2 * Math.PI;
                    lat = a.Latitude + offset * Math.Sin(bearing);
                    // Dividing by the cosine keeps the east-west step in degrees of arc. The 0.25
                    // floor stops it exploding near the poles, past about 75.5 degrees.
                    lon = a.Longitude + offset * Math.Cos(bearing) / Math.Max(0.25, Math.Cos(a.Latitude * D2R));
                    distance = offset;
                    // on land, and in this market's own territory for the first 26 tries
                    found = IsLand(lat, lon) && (TerritoryAt(lat, lon) == index || attempts > 25);
                }
                // After 40 misses the seat goes within 0.3 degrees of the first anchor, with no
                // land check.
                if (!found)
                {
                    // Bits are read least significant first. For example, cell 10 is bit 2 of byte
                    // 1.
                    var a = anchors[0];
                    lat = a.Latitude + (rng.Next() - 0.5) * 0.6;
                    lon = a.Longitude + (rng.Next() - 0.5) * 0.6;
                    distance = 0.3;
                    cluster = 0;
                }
                candidate[k] = FranchiseGlobeVector.FromLatLon(lat, lon);
                // This is only a sort key. Each later anchor adds 0.35 reach, so its seats sort
                // after the first anchor's seats, and a random 0.6 to 1.4 factor blurs the rings.
                candidateDistance[k] = (distance + cluster * reach * 0.35) * (0.6 + rng.Next() * 0.8);
                candidateCluster[k] = (byte)cluster;
            }

            // 2: their order, by how central they are then.
            var order = new int[quota];
            for (int k = 0; k < quota; k++) order[k] = k;
            // This is an insertion sort, stable on equal keys, and quadratic in quota.
            for (int i = 1; i < quota; i++)
            {
                int take = order[i]; int j = i - 1;
                while (j >= 0 && candidateDistance[order[j]] > candidateDistance[take]) { order[j + 1] = order[j]; j--; }
                order[j + 1] = take;
            }

            var market = new FranchiseGlobeMarketGeometry
            {
                Index = index,
                Quota = quota,
                RegionIndex = def.RegionIndex,
                ChainIndex = def.ChainIndex,
                Latitude = def.Latitude,
                Longitude = def.Longitude,
                HasFlagship = def.HasFlagship,
                HasPhoneLines = def.HasPhoneLines,
                HasImportDuty = def.HasImportDuty,
                HasPowerCuts = def.HasPowerCuts,
                Seats = new float[quota * 3],
                Cluster = new byte[quota],
                Distance = new float[quota],
            };
            for (int i = 0; i < quota; i++)
            {
                var p = candidate[order[i]];
                market.Seats[i * 3] = (float)p.X;
                market.Seats[i * 3 + 1] = (float)p.Y;
                market.Seats[i * 3 + 2] = (float)p.Z;
                market.Cluster[i] = candidateCluster[order[i]];
            }
            // The rivals take their seats most evenly spread across the seats, so
            // their share is what you see, not just their count of them.
            var rival = new List<int>(quota);
            var used = new bool[quota];
            int take30 = def.RivalSeats;
            if (take30 > 0)
            {
                // Seats are spaced evenly from seat 2 on. For example, a quota of 20 with 5 rival
                // seats takes seats 2, 6, 10, 14 and 18. When rival seats exceed quota, repeats
                // are skipped, so fewer are taken.
                double step = (double)quota / take30;
                for (int k = 0; k < take30; k++)
                {
                    int s = Math.Min(quota - 1, (int)Math.Floor(2 + k * step));
                    if (!used[s]) { used[s] = true; rival.Add(s); }
                }
            }
            // All seats left over follow from the outermost inwards. RivalOrder therefore holds
            // every seat once, and seats 1 and 0 come last.
            for (int i = quota - 1; i >= 0; i--) if (!used[i]) rival.Add(i);
            market.RivalOrder = rival.ToArray();
            market.HasFlagship = def.HasFlagship;

            // The arc's centre: the flagship if there is one, otherwise the
            // market's middle.
            var fc = def.HasFlagship ? FranchiseGlobeVector.FromLatLon(def.FlagshipLatitude, def.FlagshipLongitude)
                                    : FranchiseGlobeVector.FromLatLon(def.Latitude, def.Longitude);
            market.Centre = fc;
            // Without a flagship this is the zero vector. Readers must check HasFlagship first, as
            // TrialCdArc does.
            market.Flagship = def.HasFlagship ? fc : default;
            market.Middle = FranchiseGlobeVector.FromLatLon(def.Latitude, def.Longitude);

            // Each seat's angular distance from the centre, scaled so the farthest is 1.
            double maxDistance = 1e-6;
            for (int k = 0; k < quota; k++)
            {
                double d = market.Seats[k * 3] * fc.X + market.Seats[k * 3 + 1] * fc.Y + market.Seats[k * 3 + 2] * fc.Z;
                // Seats are floats, so the dot product can round just above 1. Acos would then
                // give NaN.
                double ang = Math.Acos(Math.Min(1, d));
                market.Distance[k] = (float)ang;
                maxDistance = Math.Max(maxDistance, ang);
            }
            for (int k = 0; k < quota; k++) market.Distance[k] = (float)(market.Distance[k] / maxDistance);

            double maxAnchorWeight = 0;
            for (int a = 0; a < anchors.Count; a++) maxAnchorWeight = Math.Max(maxAnchorWeight, anchors[a].Weight);
            market.Anchors = new FranchiseGlobeVector[anchors.Count];
            market.AnchorWeights = new double[anchors.Count];
            for (int a = 0; a < anchors.Count; a++)
            {
                market.Anchors[a] = FranchiseGlobeVector.FromLatLon(anchors[a].Latitude, anchors[a].Longitude);
                // Weights are square-rooted relative to the heaviest anchor. For example, weights
                // 4 and 1 become 1 and 0.5.
                market.AnchorWeights[a] = Math.Sqrt(anchors[a].Weight / maxAnchorWeight);
            }
            return market;
        }

        // === ARCS AND CLOUDS =================================================
        internal FranchiseGlobeVector[] SpillArc(int from, int to)
        {
            // The key is kind × 4096 + from × 64 + to, and it is unique only while market indices
            // stay below 64. For example, Spill from 3 to 5 gives 4293.
            return CachedArc((int)ArcKind.Spill * 64 * 64 + from * 64 + to,
                             Markets[from].Centre, Markets[to].Centre, 0.12);
        }
        internal FranchiseGlobeVector[] HeadOfficeArc(int to)
        {
            int HO = FranchiseWorldCatalog.FirstMarketIndex;
            return CachedArc((int)ArcKind.HeadOffice * 64 * 64 + HO * 64 + to,
                             Markets[HO].Centre, Markets[to].Centre, 0.045);
        }
        internal FranchiseGlobeVector[] TrialCdArc(int from, int to)
        {
            var m = Markets[from];
            return CachedArc((int)ArcKind.TrialCd * 64 * 64 + from * 64 + to,
                             m.HasFlagship ? m.Flagship : m.Centre, Markets[to].Centre, 0.16);
        }

        private FranchiseGlobeVector[] CachedArc(int key, FranchiseGlobeVector a, FranchiseGlobeVector b, double lift)
        {
            if (!arcCache.TryGetValue(key, out var arc))
            {
                arc = BuildArc(a, b, lift);
                arcCache[key] = arc;
            }
            return arc;
        }

        /// <summary>A great circle, slerped, lifted off the surface towards its
        /// middle so it is not half buried in it. About two segments per degree of
        /// arc so the steps are not visible, and never fewer than 12.</summary>
        internal static FranchiseGlobeVector[] BuildArc(FranchiseGlobeVector a, FranchiseGlobeVector b, double lift)
        {
            // The dot product is clamped to [-1, 1] so Acos never sees rounding overshoot.
            double angular = Math.Acos(Math.Max(-1, Math.Min(1, a.X * b.X + a.Y * b.Y + a.Z * b.Z)));
            double sinTotal = Math.Sin(angular);
            // Equal or opposite endpoints give a sine of 0. Setting it to 1 avoids dividing by
            // zero.
            if (sinTotal == 0) sinTotal = 1;
            // Angular is in radians, and 110 per radian is about 1.9 segments a degree. For
            // example, a 90-degree arc (1.571 rad) gets 173 segments.
            int segments = Math.Max(12, (int)Math.Floor(angular * 110 + 0.5));
            var arc = new FranchiseGlobeVector[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                double p = (double)i / segments;
                double wa = Math.Sin((1 - p) * angular) / sinTotal;
                double wb = Math.Sin(p * angular) / sinTotal;
                // The lift is 0 at both ends and peaks at the middle. For example, 1 rad with lift
                // 0.12 peaks at radius 1.14.
                double r = 1 + (0.02 + angular * lift) * Math.Sin(Math.PI * p);
                arc[i] = new FranchiseGlobeVector((a.X * wa + b.X * wb) * r, (a.Y * wa + b.Y * wb) * r, (a.Z * wa + b.Z * wb) * r);
            }
            return arc;
        }

        /// <summary>38 soft round clouds at random places between 62 degrees north
        /// and south, as an alpha for each grid cell.</summary>
        private static byte[] BuildClouds()
        {
            var c = new byte[GridWidth * GridHeight];
            // The fixed seed gives the same clouds every run.
            var rng = new FranchiseGlobeRandom(777);
            for (int n = 0; n < 38; n++)
            {
                double lat0 = (rng.Next() * 2 - 1) * 62;
                double lon0 = rng.Next() * 360 - 180;
                // The radius is 2.5 to 9.5 degrees, and the peak alpha is 110 to 255.
                double r = 2.5 + rng.Next() * 7;
                double brightness = 110 + rng.Next() * 145;
                int iLo = Math.Max(0, (int)Math.Floor(90 - lat0 - r));
                int iHi = Math.Min(GridHeight, (int)Math.Ceiling(90 - lat0 + r));
                // Columns span twice the radius on each side, because dLon is squeezed by the
                // cosine and the 0.8 factor. The circle test below trims the excess.
                int getI = (int)Math.Ceiling(r * 2);
                for (int i = iLo; i < iHi; i++)
                    for (int getJ = -getI; getJ <= getI; getJ++)
                    {
                        int j = ((int)Math.Floor(lon0 + 180) + getJ) % GridWidth;
                        if (j < 0) j += GridWidth;
                        double dLat = (89.5 - i) - lat0;
                        double dLon = getJ * Math.Cos(lat0 * D2R) * 0.8;     // on a sphere a unit of longitude shrinks with the latitude
                        double d = Math.Sqrt(dLat * dLat + dLon * dLon) / r;
                        if (d >= 1) continue;
                        double get = brightness * (1 - d * d);
                        int at = i * GridWidth + j;
                        // Overlapping clouds saturate at 255 instead of wrapping the byte.
                        c[at] = (byte)Math.Min(255, c[at] + get);            // lighter where clouds overlap, as an alpha
                    }
            }
            return c;
        }

        // === STAMPS ==========================================================
        /// <summary>A market's territory as a 36x34 mask, 1 where it has land and 0
        /// elsewhere, scaled to fit with north at the top. Built on first use.</summary>
        public byte[] GetStampMask(int market)
        {
            // An out-of-range index returns null, and CreateStampTexture passes that on.
            if (market < 0 || market >= Markets.Length) return null;
            if (stamps[market] == null) stamps[market] = BuildStamp(Markets[market]);
            return stamps[market];
        }

        public UnityEngine.Texture2D CreateStampTexture(int market, UnityEngine.Color32 ink)
        {
            var mask = GetStampMask(market);
            if (mask == null) return null;
            var pixels = new UnityEngine.Color32[StampWidth * StampHeight];
            // Row 0 of our mask is the top (north), texture row 0 is the bottom
            for (int row = 0; row < StampHeight; row++)
                for (int col = 0; col < StampWidth; col++)
                    pixels[(StampHeight - 1 - row) * StampWidth + col] =
                        mask[row * StampWidth + col] != 0 ? ink : new UnityEngine.Color32(0, 0, 0, 0);

            var t = new UnityEngine.Texture2D(StampWidth, StampHeight, UnityEngine.TextureFormat.RGBA32, false)
            {
                filterMode = UnityEngine.FilterMode.Point,
                wrapMode = UnityEngine.TextureWrapMode.Clamp,
                name = "FranchiseStamp_" + market,
            };
            t.SetPixels32(pixels);
            // Uploads the pixels without building mipmaps.
            t.Apply(false);
            return t;
        }

        private byte[] BuildStamp(FranchiseGlobeMarketGeometry m)
        {
            // Every cell of this market's territory, its longitude taken relative to the market.
            var cells = new List<double>();
            var lons = new List<double>();
            double minLat = 90, maxLat = -90, minLon = double.PositiveInfinity, maxLon = double.NegativeInfinity;
            for (int row = 0; row < GridHeight; row++)
                for (int col = 0; col < GridWidth; col++)
                {
                    if (territory[row * GridWidth + col] != m.Index) continue;
                    // Longitudes relative to the market's own. For example, a market at 170 with
                    // cell column 5 gives -344.5, wrapped to 15.5.
                    double lon = -179.5 + col - m.Longitude;
                    lon = ((lon + 540) % 360) - 180;                        // wrapped so it does not split across the date line
                    double lat = 89.5 - row;
                    cells.Add(lat);
                    lons.Add(lon);
                    minLat = Math.Min(minLat, lat); maxLat = Math.Max(maxLat, lat);
                    minLon = Math.Min(minLon, lon); maxLon = Math.Max(maxLon, lon);
                }
            var mask = new byte[StampWidth * StampHeight];
            // A market with no territory gets an all-empty stamp.
            if (cells.Count == 0) return mask;

            double cos = Math.Cos(m.Latitude * D2R);
            // Width is scaled by the market's latitude cosine so east-west matches north-south.
            // The +1 counts each cell's full degree.
            double boxWidth = Math.Max(1, (maxLon - minLon + 1) * cos);
            double boxHeight = Math.Max(1, maxLat - minLat + 1);
            // This leaves a 2-pixel border across and 4 down. For example, a 10 by 8 box gives
            // min(34 / 10, 30 / 8) = 3.4 pixels a degree.
            double cell = Math.Min((StampWidth - 2.0) / boxWidth, (StampHeight - 4.0) / boxHeight);
            double left = (StampWidth - boxWidth * cell) / 2;
            double bottom = (StampHeight - boxHeight * cell) / 2;
            // At 3.4 pixels a degree each square is ceil(3.06) = 4 pixels, which slightly overlaps
            // its neighbours so no gaps show.
            int size = Math.Max(1, (int)Math.Ceiling(cell * 0.9));              // a square per cell, at least one pixel
            for (int k = 0; k < cells.Count; k++)
            {
                int x = (int)Math.Floor(left + (lons[k] - minLon) * cos * cell);
                // Measuring from maxLat puts north in row 0.
                int y = (int)Math.Floor(bottom + (maxLat - cells[k]) * cell);
                for (int yy = Math.Max(0, y); yy < Math.Min(StampHeight, y + size); yy++)
                    for (int xx = Math.Max(0, x); xx < Math.Min(StampWidth, x + size); xx++)
                        mask[yy * StampWidth + xx] = 1;
            }
            return mask;
        }
    }
}
