using UnityEngine;

namespace InternetCafeIdle {
    // One weapon's first-person data: its model, idle frame and fire frames.
    public sealed class CoreWeaponView {
        public string Name;
        public int Slot;
        public Shooter98Model Model;
        public CoreWeaponFrame Idle;
        public CoreWeaponFrame[] Fire;
        public Dunk98Vec3 Rest;
        public float RestYawDeg;
        public Dunk98Vec3 Muzzle;
        public bool BigFlash;

        // Out-of-range ticks hold the idle frame.
        public CoreWeaponFrame FireFrame(int tick) {
            return tick < 0 || tick >= Fire.Length ? Idle : Fire[tick];
        }

        // Lowering and raising frames: the phase is clamped to 0..3; the idle pose, no flash.
        public float[] LowerUp = CoreWeapons.LowerUp;

        /// <summary>
        /// A k of 7 becomes 3. LowerUp and CoreWeapons.LowerPitch need at least four entries.
        /// </summary>
        public CoreWeaponFrame LowerFrame(int k) {
            k = System.Math.Max(0, System.Math.Min(3, k));
            return new CoreWeaponFrame {
                Pose = Idle.Pose,
                Up = LowerUp[k],
                Pitch = CoreWeapons.LowerPitch[k],
                Flash = -1,
            };
        }

        // View transform for a weapon frame: its pitch and roll with the rest yaw, placed at the rest
        // position plus lift, bob and recoil (the recoil pulls back along -z). bobTick indexes the bob
        // tables; pass -1 for none.
        public Shooter98Xform ViewXform(in CoreWeaponFrame f, int bobTick) {
            float bx = 0f;
            float by = 0f;
            if (bobTick >= 0) {
                // The bob wraps with the table length. BobY must be at least as long as BobX.
                int k = bobTick % CoreWeapons.BobX.Length;
                bx = CoreWeapons.BobX[k];
                by = CoreWeapons.BobY[k];
            }
            return Shooter98Xform.FromEulerDegrees(f.Pitch, RestYawDeg, f.Roll,
                Rest.X + bx, Rest.Y + f.Up + by, Rest.Z - f.Back);
        }

        // Light level for the view model: at least 4, two levels brighter while flashing, capped at maxLevel.
        public static int ViewLight(int sectorLight, in CoreWeaponFrame f, int maxLevel) {
            // For example, sector light 1 gives 4, or 6 while flashing. Sector light 6 gives 8,
            // which is then cut to maxLevel.
            int shaded = System.Math.Max(4, sectorLight + 2);
            return System.Math.Min(maxLevel, f.Flash < 0 ? shaded : shaded + 2);
        }
    }
}
