using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// One first-person weapon: its part model, rest placement, muzzle point, idle and fire
    /// frames. The HELL and FLAW weapons are built on the same model.
    /// </summary>
    public sealed class PartWayWeaponModel
    {
        public string Name;
        public int Slot;
        public Shooter98Model Model;
        public Dunk98Vec3 Rest;
        public float RestYawDeg;
        public float RestPitchDeg;
        public Dunk98Vec3 Muzzle;
        /// <summary>Muzzle-flash kind; 0 means none.</summary>
        public int FlashKind;
        public PartWayWeaponFrame Idle;
        /// <summary>Shown for IdleAltLen pose ticks of every IdleCycle; a frame with no pose is never shown.</summary>
        public PartWayWeaponFrame IdleAlt;
        public int IdleCycle = 8;
        public int IdleAltLen = 4;
        public PartWayWeaponFrame[] Fire;
        public float[] LowerUp = PartWayWeapons.LowerUp;

        /// <summary>The idle frame at a pose tick: IdleAlt during the first IdleAltLen ticks of each cycle.</summary>
        public PartWayWeaponFrame IdleFrame(int poseTick)
        {
            if (IdleAlt.Pose == null || IdleCycle <= 0)
                return Idle;
            int k = poseTick % IdleCycle;
            if (k < 0) k += IdleCycle;
            return k < IdleAltLen ? IdleAlt : Idle;
        }

        /// <summary>Lowering and raising frames: the phase is clamped to 0..3; the idle pose, no flash.</summary>
        public PartWayWeaponFrame LowerFrame(int k)
        {
            k = Math.Max(0, Math.Min(PartWayWeapons.LowerTicks - 1, k));
            return new PartWayWeaponFrame
            {
                Pose = Idle.Pose,
                Up = LowerUp[k],
                Pitch = PartWayWeapons.LowerPitch[k],
                Flash = -1,
            };
        }

        /// <summary>
        /// View transform for a frame: its pitch and roll on the rest angles, placed at the rest
        /// position plus side, lift, bob and recoil (the recoil pulls back along -z). bobTick
        /// indexes the bob tables; -1 for none.
        /// </summary>
        public Shooter98Xform ViewXform(in PartWayWeaponFrame f, int bobTick)
        {
            float bx = 0f;
            float by = 0f;
            if (bobTick >= 0)
            {
                int k = bobTick % PartWayWeapons.BobX.Length;
                bx = PartWayWeapons.BobX[k];
                by = PartWayWeapons.BobY[k];
            }
            return Shooter98Xform.FromEulerDegrees(RestPitchDeg + f.Pitch, RestYawDeg, f.Roll,
                Rest.X + f.Side + bx, Rest.Y + f.Up + by, Rest.Z - f.Back);
        }

        /// <summary>Light level for the view model: at least 4, two levels brighter while flashing, capped at maxLevel.</summary>
        public static int ViewLight(int sectorLight, in PartWayWeaponFrame f, int maxLevel)
        {
            int shaded = Math.Max(4, sectorLight + 2);
            return Math.Min(maxLevel, f.Flash < 0 ? shaded : shaded + 2);
        }
    }
}
