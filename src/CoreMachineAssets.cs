/*
 * Describes one machine through two types: a rectangle whose Sub takes a child rectangle relative
 * to its origin, and a definition bundling a model, part indices, tick markers, sizes and one clip
 * per animation.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public readonly struct CoreMachineRegion
    {
        public readonly int U, V, W, H;
        public CoreMachineRegion(int u, int v, int w, int h) { U = u; V = v; W = w; H = h; }
        /// <summary>
        /// Offsets add to U and V, while w and h are used as given; for example, (10, 20, 8,
        /// 8).Sub(2, 3, 4, 5) gives (12, 23, 4, 5).
        /// </summary>
        public CoreMachineRegion Sub(int x, int y, int w, int h) => new CoreMachineRegion(U + x, V + y, w, h);
    }

    public sealed class CoreMachineDef
    {
        public const int AnimCount = 6;

        public string Id;
        public Shooter98Model Model;
        public int MuzzlePart;
        public int EyePart;
        public int LensPart;
        public int AimPart;
        public int CorePart;
        public int[] SmokeParts;
        public int FireTick;
        public int ExplodeTick;
        public int[] StepTicks;
        public float FootprintRadius;
        public float EyeHeight;
        public float Height;
        public float MoveSpeed;
        public float HoverHeight;

        public readonly Shooter98Clip[] Clips = new Shooter98Clip[AnimCount];

        public Shooter98Clip Clip(CoreMachineAnim anim) => Clips[(int)anim];
        /// <summary>
        /// Reads the Wreck clip at its final tick, TickCount - 1.
        /// </summary>
        public Shooter98Pose WreckPose => Clips[(int)CoreMachineAnim.Wreck].PoseAtTick(Clips[(int)CoreMachineAnim.Wreck].TickCount - 1);
    }
}
