using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    // A skeleton (parent + pivot per part) with a shared mesh per part in that part's local space, posed by a
    // Shooter98Pose saying where each part is right now.
    public sealed class Shooter98Model
    {
        /// <summary>
        /// The part count is capped here, and AddPart throws on the 65th part.
        /// </summary>
        public const int MaxParts = 64;

        private readonly List<string> names = new List<string>();
        private readonly List<int> parents = new List<int>();
        private readonly List<Dunk98Vec3> pivots = new List<Dunk98Vec3>();
        private readonly List<Shooter98Mesh> meshes = new List<Shooter98Mesh>();

        public int PartCount { get { return parents.Count; } }

        public int TriangleCount
        {
            // Parts without a mesh add nothing; a mesh shared by several parts is counted once per
            // part.
            get { int n = 0; for (int i = 0; i < meshes.Count; i++) n += meshes[i] != null ? meshes[i].TriangleCount : 0; return n; }
        }

        // `parent` is an earlier part index, or -1 for a root. `mesh` is authored in the part's local space and
        // is finished here.
        public int AddPart(string name, int parent, float pivotX, float pivotY, float pivotZ, Shooter98Mesh mesh)
        {
            if (parents.Count >= MaxParts)
                throw new InvalidOperationException("Shooter98Model: more than " + MaxParts + " parts");
            // A parent must already exist, so every parent index is lower than its child's.
            // Walking parts in index order therefore reaches each parent before its children.
            if (parent >= parents.Count || parent < -1)
                throw new ArgumentException("Shooter98Model.AddPart: parent " + parent + " must be added before '" + name + "'");
            names.Add(name);
            parents.Add(parent);
            pivots.Add(new Dunk98Vec3(pivotX, pivotY, pivotZ));
            // Finishing here means the mesh takes no more triangles once it is added.
            meshes.Add(mesh != null ? mesh.Finish() : null);
            return parents.Count - 1;
        }

        public int Parent(int part) { return parents[part]; }
        public Dunk98Vec3 Pivot(int part) { return pivots[part]; }
        public Shooter98Mesh Mesh(int part) { return meshes[part]; }

        // Index of a part by name, or -1.
        public int PartIndex(string name) { return names.IndexOf(name); }
        public string PartName(int part) { return names[part]; }

        // A pose sized to this skeleton.
        public Shooter98Pose NewPose() { return new Shooter98Pose(PartCount); }
    }

    // One rotation triple, one offset and a hidden flag per part. The setters ignore parts the pose does not have.
    public sealed class Shooter98Pose
    {
        public readonly float[] Pitch, Yaw, Roll;
        public readonly float[] OffsetX, OffsetY, OffsetZ;
        public readonly bool[] Hidden;

        public Shooter98Pose(int parts)
        {
            Pitch = new float[parts]; Yaw = new float[parts]; Roll = new float[parts];
            OffsetX = new float[parts]; OffsetY = new float[parts]; OffsetZ = new float[parts];
            Hidden = new bool[parts];
        }

        public int PartCount { get { return Pitch.Length; } }

        public Shooter98Pose Set(int part, float pitch, float yaw, float roll)
        {
            // The uint cast turns negatives into huge values, so one test rejects both ends. A -1
            // from PartIndex for an unknown name is simply ignored.
            if ((uint)part >= (uint)Pitch.Length) return this;
            Pitch[part] = pitch; Yaw[part] = yaw; Roll[part] = roll;
            return this;
        }

        public Shooter98Pose Offset(int part, float x, float y, float z)
        {
            if ((uint)part >= (uint)Pitch.Length) return this;
            OffsetX[part] = x; OffsetY[part] = y; OffsetZ[part] = z;
            return this;
        }

        public Shooter98Pose AddRotation(int part, float pitch, float yaw, float roll)
        {
            if ((uint)part >= (uint)Pitch.Length) return this;
            // Adds to the current angles instead of replacing them.
            Pitch[part] += pitch; Yaw[part] += yaw; Roll[part] += roll;
            return this;
        }

        public Shooter98Pose Hide(int part, bool hidden = true)
        {
            if ((uint)part >= (uint)Pitch.Length) return this;
            Hidden[part] = hidden;
            return this;
        }

        public Shooter98Pose Clone()
        {
            var p = new Shooter98Pose(PartCount);
            CopyTo(p);
            return p;
        }

        // Copy in place rather than clone; parts the source does not have are cleared in the target.
        public void CopyTo(Shooter98Pose other)
        {
            if (other == null) return;
            // Only the shared prefix is copied. Example: 5 source parts into an 8-part target
            // copies 5 and clears the other 3. A smaller target drops the source's extra parts.
            int n = Math.Min(PartCount, other.PartCount);
            Array.Copy(Pitch, other.Pitch, n); Array.Copy(Yaw, other.Yaw, n); Array.Copy(Roll, other.Roll, n);
            Array.Copy(OffsetX, other.OffsetX, n); Array.Copy(OffsetY, other.OffsetY, n); Array.Copy(OffsetZ, other.OffsetZ, n);
            Array.Copy(Hidden, other.Hidden, n);
            int rest = other.PartCount - n;
            if (rest > 0)
            {
                Array.Clear(other.Pitch, n, rest); Array.Clear(other.Yaw, n, rest); Array.Clear(other.Roll, n, rest);
                Array.Clear(other.OffsetX, n, rest); Array.Clear(other.OffsetY, n, rest); Array.Clear(other.OffsetZ, n, rest);
                Array.Clear(other.Hidden, n, rest);
            }
        }
    }

    // Animation steps at 15 ticks per second; clips count whole ticks.
    public static class Shooter98PoseClock
    {
        public const int Rate = 15;
        public const float TickSeconds = 1f / 15f;

        /// <summary>
        /// Truncates to the tick in progress: 0.1 s gives 1.5, so tick 1. Zero and negative times
        /// give tick 0.
        /// </summary>
        public static int Tick(float seconds) { return seconds <= 0f ? 0 : (int)(seconds * Rate); }
    }
}
