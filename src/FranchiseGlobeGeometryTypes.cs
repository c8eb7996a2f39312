/*
 * Holds the globe's geometry types. FranchiseGlobeVector is a point on the unit sphere that
 * converts to and from latitude and longitude in degrees. FranchiseGlobeMarketGeometry holds one
 * market's placement, seat positions and the order in which rival seats are taken.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public readonly struct FranchiseGlobeVector
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public FranchiseGlobeVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Y points to the north pole, longitude 0 lies on +Z and longitude 90 on +X. Example: (0,
        /// 90) gives (1, 0, 0).
        /// </summary>
        public static FranchiseGlobeVector FromLatLon(double latitude, double longitude)
        {
            const double d = Math.PI / 180d;
            double lat = latitude * d;
            double lon = longitude * d;
            return new FranchiseGlobeVector(Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat), Math.Cos(lat) * Math.Cos(lon));
        }

        public double Dot(FranchiseGlobeVector other) => X * other.X + Y * other.Y + Z * other.Z;

        /// <summary>
        /// Y is clamped to [-1, 1] so rounding just past the poles cannot make Asin return NaN.
        /// </summary>
        public double Latitude => Math.Asin(Y < -1d ? -1d : Y > 1d ? 1d : Y) / (Math.PI / 180d);

        /// <summary>
        /// Inverts FromLatLon and returns degrees in -180 to 180: (1, 0, 0) gives atan2(1, 0) = 90.
        /// </summary>
        public double Longitude => Math.Atan2(X, Z) / (Math.PI / 180d);
    }

    public sealed class FranchiseGlobeMarketGeometry
    {
        /// <summary>
        /// Flattened x, y, z triples, one per seat; GetSeat reads seat k from index 3k.
        /// </summary>
        internal float[] Seats;
        internal byte[] Cluster;
        /// <summary>
        /// Seat indices in the order rival seats are filled; Rebuild and Reconcile add rivals from
        /// the front and remove them from the back.
        /// </summary>
        internal int[] RivalOrder;
        internal float[] Distance;
        internal FranchiseGlobeVector[] Anchors;
        internal double[] AnchorWeights;

        public int Index { get; internal set; }
        public int Quota { get; internal set; }
        public int RegionIndex { get; internal set; }
        public int ChainIndex { get; internal set; }
        public double Latitude { get; internal set; }
        public double Longitude { get; internal set; }
        public bool HasFlagship { get; internal set; }
        public bool HasPhoneLines { get; internal set; }
        public bool HasImportDuty { get; internal set; }
        public bool HasPowerCuts { get; internal set; }
        public int SeatOffset { get; internal set; }
        public FranchiseGlobeVector Flagship { get; internal set; }
        public FranchiseGlobeVector Centre { get; internal set; }
        public FranchiseGlobeVector Middle { get; internal set; }

        public FranchiseGlobeVector GetSeat(int seat)
        {
            int o = seat * 3;
            return new FranchiseGlobeVector(Seats[o], Seats[o + 1], Seats[o + 2]);
        }
    }
}
