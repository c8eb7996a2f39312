/*
 * Builds, once at type initialization, a table of keyframed player poses indexed by the Liga98Pose
 * enum. Each entry holds its keys, a hold count in 15-per-second ticks for each key, a loop flag
 * and an optional event tick. Callers turn a play time in seconds into a key through KeyIndex or
 * Sample: looping poses wrap, and one-shots stay on their last key. Build throws if any enum value
 * has no entry, so a new enum member needs keys here too. The file also holds a kit colour struct
 * that compares channel by channel, and a render state of parallel per-player arrays sized for 22
 * players, plus ball, focus, pitch and camera fields.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Pose sets for the 1998 broadcast player: poses as data, played back at the 15fps clock
    /// with hold counts per key.
    /// </summary>
    public static class Liga98PoseTable
    {
        /// <summary>AnimTiming60 clock: 60 / AnimDownsample(4).</summary>
        public const float TickRate = 15f;

        // Default lateral arm offset.
        const float A = 0.09f;

        /// <summary>
        /// Equals the number of Liga98Pose values, because Build sizes the array from
        /// Enum.GetValues.
        /// </summary>
        public static int PoseCount => Anims.Length;
        public static bool IsLoop(Liga98Pose pose) => Anims[(int)pose].Loop;
        public static int KeyCount(Liga98Pose pose) => Anims[(int)pose].Keys.Length;
        public static int TickCount(Liga98Pose pose) => Anims[(int)pose].Ticks;
        /// <summary>
        /// Length in seconds is the summed holds over the tick rate; for example, Idle holds 9 + 9
        /// = 18 ticks, so it lasts 18 / 15 = 1.2 s.
        /// </summary>
        public static float Duration(Liga98Pose pose) => Anims[(int)pose].Ticks / TickRate;

        /// <summary>Contact moment (tick time), -1 = none.</summary>
        public static float EventTime(Liga98Pose pose)
        {
            // EventTick counts ticks from the start of the pose, not keys; for example, Header's
            // event tick 2 becomes 2 / 15 ≈ 0.133 s.
            int t = Anims[(int)pose].EventTick;
            return t < 0 ? -1f : t / TickRate;
        }

        /// <summary>Key index at a played time: loops wrap, one-shots latch the final key.</summary>
        public static int KeyIndex(Liga98Pose pose, float time)
        {
            ref Anim a = ref Anims[(int)pose];
            // Zero or negative times clamp to tick 0, and the cast truncates positive times down
            // to whole ticks.
            int tick = time <= 0f ? 0 : (int)(time * TickRate);
            // Loops wrap into one cycle. For example, in RunStep (holds 2,2,2,2, 8 ticks) time 1.0
            // s gives tick 15, and 15 % 8 = 7. One-shots at or past their length skip the walk and
            // latch the last key.
            if (a.Loop) tick %= a.Ticks;
            else if (tick >= a.Ticks) return a.Keys.Length - 1;
            // Subtracts each key's hold in turn and returns the first key where the remainder goes
            // negative. For example, tick 7 in RunStep leaves 5, 3, 1, then -1 on the fourth hold,
            // giving key 3. For Header (2,1,2,2), tick 3 leaves 1, then 0, then -2, giving key 2.
            for (int i = 0; i < a.Holds.Length; i++)
            {
                tick -= a.Holds[i];
                if (tick < 0) return i;
            }
            // Only reached if the walk runs out of holds; tick is already below the holds' sum
            // here, so the loop above normally returns first.
            return a.Keys.Length - 1;
        }

        /// <summary>
        /// Combines KeyIndex with the key lookup, so it shows the same step-wise key with no
        /// blending between keys.
        /// </summary>
        public static Dunk98Pose Sample(Liga98Pose pose, float time)
            => Anims[(int)pose].Keys[KeyIndex(pose, time)];
        /// <summary>
        /// Direct key access by index; the index must lie within 0..KeyCount-1 or the array access
        /// throws.
        /// </summary>
        public static Dunk98Pose Key(Liga98Pose pose, int key) => Anims[(int)pose].Keys[key];

        /// <summary>
        /// Checks that holds and keys pair one to one, and stores their sum as Ticks so Duration,
        /// TickCount and KeyIndex don't re-add the holds. A length mismatch throws during Build,
        /// and so on the first use of the table.
        /// </summary>
        static Anim Make(bool loop, int eventTick, int[] holds, Dunk98Pose[] keys)
        {
            if (holds.Length != keys.Length)
                throw new ArgumentException("Liga98PoseTable: holds and keys differ in length");
            int total = 0;
            for (int i = 0; i < holds.Length; i++) total += holds[i];
            return new Anim { Loop = loop, Holds = holds, Keys = keys, Ticks = total, EventTick = eventTick };
        }

        /// <summary>
        /// Returns the pose with only RootY replaced; the keeper dive uses it to raise its second
        /// key to 0.18.
        /// </summary>
        static Dunk98Pose Lift(Dunk98Pose p, float rootY)
        {
            p.RootY = rootY;
            return p;
        }

        // ankle raise for a foot standing on its toes at the given pitch
        static float Toe(float pitch) => Dunk98Pose.AnkleOnToes(pitch);

        static Anim[] Build()
        {
            // One slot per enum value, indexed by the enum's integer value; any slot left null
            // here is caught by the check at the end.
            var anims = new Anim[Enum.GetValues(typeof(Liga98Pose)).Length];

            // IDLE: the low stance with a little weight shift between two keys
            Dunk98Pose idleCentre = Dunk98Pose.Make(1.020f, 0, 0, 0, 6, 0, 0, 0, 0, 6, 12, 0, 20, 6, 6, 12, 0, 20, 6, 0.17f, A, 0.03f, 0, 12, -0.17f, A, -0.03f, 0, 12, 0, 0);
            Dunk98Pose idleShift = Dunk98Pose.Make(1.005f, 0, 0, 0, 8, 0, 0, 0, 10, 6, 12, 0, 26, 6, 6, 13, 0, 22, 6, 0.17f, A, 0.03f, 0, 12, -0.17f, A, -0.03f, 0, 12, 0, 0);
            // Two 9-tick keys make an 18-tick loop, so the weight shift repeats every 1.2 s.
            anims[(int)Liga98Pose.Idle] = Make(true, -1, new[] { 9, 9 }, new[] { idleCentre, idleShift });

            // RUN: two keys and their mirrors
            Dunk98Pose runA = Dunk98Pose.Make(1.000f, 0, 0, 0, 12, 0, 0, -6, 0, -35, 9, 0, 85, 6, 45, 9, 0, 80, 6, 0.11f, 0.1f, 0.42f, -12, 4, -0.11f, 0.3f, -0.42f, 50, 4, 0, 0);
            Dunk98Pose runB = Dunk98Pose.Make(1.060f, 0, 0, 0, 12, 0, 0, -6, 0, -5, 9, 0, 90, 6, 15, 9, 0, 90, 6, 0.11f, A, -0.02f, 0, 4, -0.11f, 0.5f, -0.12f, 60, 4, 0, 0);
            // The second half of the cycle mirrors the first two keys, giving one full stride in 8
            // ticks (about 0.53 s).
            anims[(int)Liga98Pose.RunStep] = Make(true, -1, new[] { 2, 2, 2, 2 },
                new[] { runA, runB, Dunk98Pose.Mirror(runA), Dunk98Pose.Mirror(runB) });

            // DASH: the sprint, trunk pitched further forward
            Dunk98Pose sprintA = Dunk98Pose.Make(0.980f, 0, 0, 0, 20, 0, 0, -12, 0, -55, 9, 0, 95, 6, 70, 9, 0, 85, 6, 0.10f, 0.1f, 0.55f, -10, 2, -0.1f, 0.45f, -0.55f, 65, 2, 0, 0);
            Dunk98Pose sprintB = Dunk98Pose.Make(1.040f, 0, 0, 0, 20, 0, 0, -12, 0, -10, 9, 0, 95, 6, 25, 9, 0, 95, 6, 0.10f, Toe(15), 0.05f, 15, 2, -0.1f, 0.62f, 0.08f, 50, 2, 0, 0);
            // The passing keys hold only 1 tick, so the loop is 6 ticks (0.4 s), a faster cadence
            // than RunStep's 8.
            anims[(int)Liga98Pose.RunDash] = Make(true, -1, new[] { 2, 1, 2, 1 },
                new[] { sprintA, sprintB, Dunk98Pose.Mirror(sprintA), Dunk98Pose.Mirror(sprintB) });

            // HEADER: wind back - hop - contact - land
            anims[(int)Liga98Pose.Header] = Make(false, 2, new[] { 2, 1, 2, 2 }, new[]
            {
                Dunk98Pose.Make(1.000f, 0,0,0, 6,-12,0, 20,0, -10, 35,0, 14,6, 20, 40,0,14,6, 0.18f, 0.20f, -0.30f, 20, 50,-0.14f,A, 0.12f, 0,5,0,0),
                Dunk98Pose.Make(0.990f, 0,0,0, 8, 6,0, 22,0, 6, 35,0, 14,6, 10, 40,0,14,6, 0.06f, 0.12f, 0.20f, 0, 70,-0.14f,A, 0.12f, 0,5,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, 6, 12,0, 12,0, 6, 30,0, 14,6, 6, 30,0,14,6, 0.03f, 0.22f, 0.38f, -5, 60,-0.14f,Toe(10), 0.12f, 10,5,0,0),
                Dunk98Pose.Make(1.020f, 0,0,0, 6, 0,0, 0,0, 6, 9,0, 14,6, 6, 9,0,14,6, 0.16f, A, 0.12f, 0, 8,-0.14f,A, 0.05f, 0,8,0,0),
            });

            // HEADER_JUMP: wind back - power up - the strike at the apex - land
            anims[(int)Liga98Pose.HeaderJump] = Make(false, 3, new[] { 3, 1, 2, 2, 2 }, new[]
            {
                Dunk98Pose.Make(0.980f, 0,0,0, -4,-22,-4, 18,0, -35, 30,0,14,6, 50, 55,0,30,6, 0.14f, 0.55f, -0.42f, 60, 8,-0.16f,A, 0.20f, 0,0,0,0),
                Dunk98Pose.Make(0.980f, 0,0,0, 14,10,0, 22,0, 20, 35,0,14,6, -10, 50,0,14,6, 0.04f, 0.16f, 0.24f, 50, 8,-0.16f,A, 0.20f, 0,0,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, 4,18,0, 5,0, 30, 40,0,14,6, -25, 45,0,14,6, 0,  0.72f, 0.62f, 30, 8,-0.16f,Toe(20), 0.15f, 20,0,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, 10,0,0, 0,0, 6, 25,0,14,6, 6, 25,0,14,6, 0.12f, A, 0.45f, -8, 8,-0.14f, 0.2f, -0.1f, 30, 8,0,0),
                Dunk98Pose.Make(1.020f, 0,0,0, 6, 0,0, 0,0, 6, 9,0, 14,6, 6, 9,0,14,6, 0.15f, A, 0.20f, 0, 8,-0.15f,A, -0.05f, 0,8,0,0),
            });

            // VOLLEY: load - snap low - follow - settle
            anims[(int)Liga98Pose.Volley] = Make(false, 1, new[] { 1, 3, 2, 2 }, new[]
            {
                Dunk98Pose.Make(0.95f, 0,0,0, 18,0,0, 15,0, 6, 30,0,14,6, 6, 30,0,14,6, 0.16f, A, 0.05f, 0, 8,-0.16f,A, -0.05f, 0,8,0,0),
                Dunk98Pose.Make(0.78f, 0,0,0, 22,-10,8, 20,0, 10, 45,0,14,6, 30, 35,0,14,6, 0.32f, 0.11f, 0.62f, -25, 40,-0.18f,A, -0.15f, 0,8,0,0),
                Dunk98Pose.Make(0.92f, 0,0,0, 15,0,0, 0,0, 6, 25,0,14,6, 6, 25,0,14,6, 0.20f, A, 0.25f, 0, 8,-0.16f,A, -0.10f, 0,8,0,0),
                Dunk98Pose.Make(1.010f, 0,0,0, 6, 0,0, 0,0, 6, 9,0,14,6, 6, 9,0,14,6, 0.14f, A, 0.02f, 0, 8,-0.14f,A, 0f, 0,8,0,0),
            });

            // SCISSORS: fall open - scissor the near leg forward - low swing - land
            anims[(int)Liga98Pose.Scissors] = Make(false, 1, new[] { 1, 6, 3, 3, 2 }, new[]
            {
                Dunk98Pose.Make(0.72f, -15,0,0, 5,0,0, 0,0, 6, 40,0,14,6, 6, 40,0,14,6, 0.12f, 0.25f, 0.55f, -10, 8,-0.14f,A, -0.1f, 20,8,0,0),
                Dunk98Pose.Make(0.30f, -55,0,0, 10,0,-10, 30,0, 20, 50,0,14,6, -30, 50,0,10,6, 0.10f, 0.12f, 0.95f, -5, 8,-0.20f,0.12f, 0.25f, 10, 40,0,0),
                Dunk98Pose.Make(0.32f, -35,0,0, 20,0,0, 15,0, 6, 40,0,14,6, -20, 40,0,14,6, 0.10f, 0.12f, 0.75f, 0, 8,-0.18f,0.12f, 0.35f, 0, 8,0,0),
                Dunk98Pose.Make(0.70f, 5,0,0, 30,0,0, 0,0, 30, 9,0,14,6, 30, 9,0,14,6, 0.15f, A, 0.35f, 0, 8,-0.15f,Toe(30), -0.05f, 30,8,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, 8,0,0, 0,0, 6, 9,0,14,6, 6, 9,0,14,6, 0.14f, A, 0.02f, 0, 8,-0.14f,A, 0,0,8,0,0),
            });

            // HEADER_GROUNDED: the trunk twists through the header down to the ground
            Dunk98Pose headerG = Dunk98Pose.Make(0.17f, 86, 0, 0, 0,0,0, 0,60, 160, 25,0, 40,6, 150, 25,0, 40,6, 0.14f, 0.12f, -0.95f, 85, 8,-0.18f, 0.12f, -0.90f, 80, 8,0,0);
            // Ends on headerG, which HeaderGroundedExit starts from, so the two play as one
            // motion. Neither has an event tick.
            anims[(int)Liga98Pose.HeaderGrounded] = Make(false, -1, new[] { 1, 2, 1 }, new[]
            {
                Dunk98Pose.Make(1.000f, 0,0,0, 30,0,0, -10,0, 60, 20,0,14,6, 40, 20,0,14,6, 0.14f, 0.30f, -0.30f, 40, 8,-0.14f,A, 0.10f, 0,8,0,0),
                Dunk98Pose.Make(0.60f, 45,0,0, 10,0,0, 0,0, 110, 9,0,30,6, 100, 9,0,30,6, 0.14f, 0.20f, -0.65f, 60, 8,-0.14f, 0.12f, -0.40f, 50, 8,0,0),
                headerG,
            });

            // HEADER_GROUNDED_EXIT: from the grounded pose back up to the stance
            anims[(int)Liga98Pose.HeaderGroundedExit] = Make(false, -1, new[] { 2, 2, 2, 2 }, new[]
            {
                headerG,
                Dunk98Pose.Make(0.45f, 50,0,0, 25,0,0, -20,0, 70, 9,0,10,6, 70, 9,0,10,6, 0.14f, 0.12f, -0.45f, 80, 8,-0.14f, 0.12f, -0.50f, 80, 8,0,0),
                Dunk98Pose.Make(0.75f, 15,0,0, 30,0,0, 0,0, 30, 9,0,14,6, 30, 9,0,14,6, 0.15f, A, 0.05f, 0, 8,-0.15f, 0.20f, -0.30f, 40, 8,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, 8,0,0, 0,0, 6, 9,0,14,6, 6, 9,0,14,6, 0.14f, A, 0.02f, 0, 8,-0.14f, A, 0,0,8,0,0),
            });

            // KICK_STRIKE_REACT: arms up, lowering back to the stance
            anims[(int)Liga98Pose.KickStrikeReact] = Make(false, 4, new[] { 3, 1, 2, 2, 2 }, new[]
            {
                Dunk98Pose.Make(1.010f, 0,0,0, -14,0,0, -10,0, 165, 12,0,105,20, 165, 12,0,105,20, 0.14f, Toe(30), -0.25f, 30, 8,-0.14f,A, 0.25f, 0,8,0,0),
                Dunk98Pose.Make(1.010f, 0,0,0, -2,0,0, -5,0, 160, 12,0,60,6, 160, 12,0,60,6, 0.14f, Toe(30), -0.25f, 30, 8,-0.14f,A, 0.25f, 0,8,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, 14,0,0, 0,0, 120, 10,0,10,0, 120, 10,0,10,0, 0.14f, Toe(40), -0.25f, 40, 8,-0.14f,A, 0.25f, 0,8,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, 10,0,0, 0,0, 70, 9,0,20,6, 70, 9,0,20,6, 0.14f, Toe(20), -0.20f, 20, 8,-0.14f,A, 0.25f, 0,8,0,0),
                Dunk98Pose.Make(1.020f, 0,0,0, 6,0,0, 0,0, 6, 9,0,14,6, 6, 9,0,14,6, 0.14f, A, 0.02f, 0, 8,-0.14f,A, 0.20f, 0,8,0,0),
            });

            // KICK_STRIKE_FORCED: a low crouch on the toes, breathing between two keys
            Dunk98Pose crouch = Dunk98Pose.Make(0.90f, 0,0,0, 20,0,0, -8,0, 45, 28,0,55,6, 45, 28,0,55,6, 0.26f, Toe(12), 0.02f, 12, 15,-0.26f, Toe(12), 0f, 12, 15,0,0);
            // The breathing key starts from crouch and changes only the pelvis height and the
            // lean; the loop is 4 + 4 = 8 ticks.
            Dunk98Pose crouchLow = crouch;
            crouchLow.PelvisY = 0.93f;
            crouchLow.Lean = 18;
            anims[(int)Liga98Pose.KickStrikeForced] = Make(true, -1, new[] { 4, 4 }, new[] { crouch, crouchLow });

            // KICK_STRIKE_MISHIT: the strike, and its mirror for the other side
            Dunk98Pose[] mishitKeys = new[]
            {
                Dunk98Pose.Make(0.86f, 0,0,0, 16,0,8, 0,0, 50, 30,0,40,6, 50, 40,0,40,6, 0.30f, A, 0.0f, 0, 8,-0.24f,A, 0.02f, 0,8,0,0),
                Dunk98Pose.Make(0.95f, 0,0,40, 3,0,10, 0,0, 20, 120,0,15,6, 20, 150,0,10,6, 0.35f, 0.30f, 0.0f, 20, 8, 0.10f, 0.12f, 0.02f, 30, 8,0,0),
                Dunk98Pose.Make(0.80f, 0,0,82, 3,0,6, -10,0, 10, 165,0,5,6, 10, 172,0,5,6, 0.92f, 0.85f, 0.0f, 30, 8, 0.88f, 0.62f, 0.1f, 30, 8,0,0),
                Dunk98Pose.Make(0.24f, 0,0,86, 3,0,0, -10,0, 10, 168,0,10,6, 10, 172,0,5,6, 0.92f, 0.30f, 0.05f, 20, 8, 0.88f, 0.12f, 0.12f, 20, 8,0,0),
            };
            // Holds 1,2,3,4 give 10 ticks, with the event at tick 1, the start of the second key.
            anims[(int)Liga98Pose.KickStrikeMishit] = Make(false, 1, new[] { 1, 2, 3, 4 }, mishitKeys);
            // The left-side version mirrors each key in turn and keeps the same holds and event
            // tick, so both sides have the same timing.
            Dunk98Pose[] mishitKeysL = new Dunk98Pose[mishitKeys.Length];
            for (int i = 0; i < mishitKeys.Length; i++)
                mishitKeysL[i] = Dunk98Pose.Mirror(mishitKeys[i]);
            anims[(int)Liga98Pose.KickStrikeMishitL] = Make(false, 1, new[] { 1, 2, 3, 4 }, mishitKeysL);

            // HEADER_RUN_BLOCK: arms raised into the block, then held with the pelvis up
            Dunk98Pose blockR = Dunk98Pose.Make(0.95f, 0,0,0, 18,0,0, 15,0, 40, 25,0,115,6, 40, 25,0,115,6, 0.20f, A, 0.02f, 0, 8,-0.20f,A, 0,0,8,0,0);
            // blockUp starts from blockR and then raises the pelvis and changes lean and head
            // pitch; HeaderRunBlock ends on it after 1 + 2 + 2 = 5 ticks.
            Dunk98Pose blockUp = blockR;
            blockUp.PelvisY = 1.0f;
            blockUp.Lean = 8;
            blockUp.HeadPitch = 5;
            anims[(int)Liga98Pose.HeaderRunBlock] = Make(false, 1, new[] { 1, 2, 2 }, new[]
            {
                Dunk98Pose.Make(0.98f, 0,0,0, 10,0,0, 0,0, 95, 12,0,15,6, 95, 12,0,15,6, 0.20f, A, 0.02f, 0, 8,-0.20f,A, 0,0,8,0,0),
                blockR,
                blockUp,
            });

            // CELEBRATE CYCLE: the raised block pose, head turning between two keys
            Dunk98Pose cUp = blockUp; cUp.HeadYaw = 15;
            // Starts from blockUp, the block's final key, and alternates the head yaw every 8
            // ticks in a 16-tick loop.
            anims[(int)Liga98Pose.CelebrateCycle] = Make(true, -1, new[] { 8, 8 }, new[] { blockUp, cUp });

            // KEEPER JUMP: crouch - wind - launch - reach - land
            anims[(int)Liga98Pose.KeeperJump] = Make(false, 4, new[] { 2, 1, 1, 3, 2 }, new[]
            {
                Dunk98Pose.Make(1.000f, 0,0,0, 6,0,0, 0,0, 70, 10,0,20,6, 70, 10,0,20,6, 0.14f, 0.25f, -0.25f, 30, 8,-0.14f,A, 0.15f, 0,8,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, 2,0,0, 0,0, 30, 40,0,14,6, 40, 40,0,14,6, 0.14f, 0.50f, -0.40f, 55, 8,-0.14f,A, 0.15f, 0,8,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, -6,0,0, 15,0, 6, 50,0,14,6, 20, 50,0,14,6, 0.06f, 0.45f, 0.42f, 40, 8,-0.14f,A, 0.15f, 0,8,0,0),
                Dunk98Pose.Make(1.000f, 0,0,0, -14,0,0, 0,0, 6, 55,0,14,6, 40, 55,0,14,6, 0.02f, 1.05f, 0.55f, 30, 8,-0.14f,Toe(25), 0.15f, 25,8,0,0),
                Dunk98Pose.Make(1.020f, 0,0,0, 6,0,0, 0,0, 6, 9,0,14,6, 6, 9,0,14,6, 0.14f, A, 0.30f, 0, 8,-0.14f,A, 0,0,8,0,0),
            });
            // KEEPER DIVE: arms-up stretch alternating with a lifted reach
            Dunk98Pose keeperRiseR = Dunk98Pose.Make(1.030f, 0,0,0, -10,0,0, -25,0, 165, 25,0,15,6, 165, 25,0,15,6, 0.16f, A, 0.02f, 0, 8,-0.16f,A, 0,0,8,0,0);
            Dunk98Pose keeperRiseL = Dunk98Pose.Make(1.000f, 0,0,0, -4,0,0, -20,0, 30, 150,0,10,6, 30, 150,0,10,6, 0.16f, 0.30f, -0.1f, 30, 8,-0.16f,0.30f, -0.1f, 30, 8,0,0);
            // Alternates the stretch and the lifted reach every 3 ticks, a 6-tick loop (0.4 s)
            // with no event.
            anims[(int)Liga98Pose.KeeperDiveR] = Make(true, -1, new[] { 3, 3 }, new[]
            {
                keeperRiseR,
                Lift(keeperRiseL, 0.18f),
            });

            // KEEPER KICK-OUT: the punt out of the hands, and the throw the bridge maps onto it, play
            // the volley's keys.
            anims[(int)Liga98Pose.KeeperKickOut] = anims[(int)Liga98Pose.Volley];

            // Any enum value without an entry stops initialization here; the exception comes out
            // of the first use of the class, wrapped in a TypeInitializationException.
            for (int i = 0; i < anims.Length; i++)
                if (anims[i] == null)
                    throw new InvalidOperationException("Liga98PoseTable: no keys for " + (Liga98Pose)i);
            return anims;
        }

        /// <summary>
        /// Filled by Build in the static initializer; every public member reads from this array.
        /// </summary>
        static readonly Anim[] Anims = Build();

        // holds: ticks per key (sum = play length); one-shots stop on the last key
        sealed class Anim
        {
            /// <summary>
            /// When true, KeyIndex wraps the time; when false, the time latches on the last key.
            /// </summary>
            public bool Loop;
            /// <summary>
            /// Ticks for each key, paired one to one with Keys by Make.
            /// </summary>
            public int[] Holds;
            public Dunk98Pose[] Keys;
            /// <summary>
            /// Sum of Holds, computed once in Make.
            /// </summary>
            public int Ticks;
            /// <summary>
            /// Tick of the contact moment; -1 means none, and EventTime reports it as -1 seconds.
            /// </summary>
            public int EventTick = -1;
        }
    }

    /// <summary>
    /// Five kit colours for one player; SameAs compares all of them.
    /// </summary>
    public struct Liga98Kit
    {
        public Color32 Shirt, Stripes, Shorts, Socks, Number;

        /// <summary>
        /// Leaves Stripes at its default value, so a kit built this way matches only kits whose
        /// Stripes is also default.
        /// </summary>
        public Liga98Kit(Color32 shirt, Color32 shorts, Color32 socks, Color32 number)
        {
            Shirt = shirt; Stripes = default; Shorts = shorts; Socks = socks; Number = number;
        }

        /// <summary>
        /// Compares all five colours channel by channel, alpha included, through Eq.
        /// </summary>
        public bool SameAs(Liga98Kit o) =>
            Eq(Shirt, o.Shirt) && Eq(Stripes, o.Stripes) && Eq(Shorts, o.Shorts)
            && Eq(Socks, o.Socks) && Eq(Number, o.Number);

        /// <summary>
        /// Checks all four bytes for equality, with no tolerance.
        /// </summary>
        public static bool Eq(Color32 a, Color32 b) =>
            a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
    }

    /// <summary>
    /// Per-player data is held in parallel arrays, each allocated once at MaxPlayers entries. The
    /// array fields are readonly, so writers fill entries in place rather than replace the arrays.
    /// </summary>
    public sealed class Liga98RenderState
    {
        /// <summary>Maximum players in one render state.</summary>
        public const int MaxPlayers = 22;
        /// <summary>
        /// Not clamped here; values above MaxPlayers would point past the arrays.
        /// </summary>
        public int PlayerCount;
        public readonly float[] X = new float[MaxPlayers];
        public readonly float[] Z = new float[MaxPlayers];
        public readonly float[] Facing = new float[MaxPlayers];
        public readonly Liga98Pose[] Pose = new Liga98Pose[MaxPlayers];
        /// <summary>
        /// Play time in seconds, meant for Liga98PoseTable.Sample/KeyIndex together with the
        /// matching Pose entry.
        /// </summary>
        public readonly float[] PoseTime = new float[MaxPlayers];
        public readonly byte[] Team = new byte[MaxPlayers];
        public readonly int[] Number = new int[MaxPlayers];
        public readonly bool[] IsKeeper = new bool[MaxPlayers];
        public readonly bool[] HoldsBall = new bool[MaxPlayers];
        public readonly Liga98Kit[] Kit = new Liga98Kit[MaxPlayers];
        public readonly Color32[] Hair = new Color32[MaxPlayers];
        public readonly Color32[] Skin = new Color32[MaxPlayers];
        /// <summary>
        /// Starts at -1, outside the 0..21 slot range.
        /// </summary>
        public int Controlled = -1;
        public float BallX, BallZ;
        /// <summary>
        /// The ball starts at height 0.11 and is visible by default.
        /// </summary>
        public float BallY = 0.11f;
        public bool BallVisible = true;
        public float FocusX, FocusZ;
        /// <summary>
        /// Defaults to a 105 by 68 pitch.
        /// </summary>
        public float PitchLength = 105f, PitchWidth = 68f;
        /// <summary>
        /// Starts true.
        /// </summary>
        public bool CameraCut = true;

        /// <summary>
        /// Gives every slot, used or not, the palette's hair and skin colours rather than the
        /// all-zero default Color32, which is transparent black.
        /// </summary>
        public Liga98RenderState()
        {
            for (int i = 0; i < MaxPlayers; i++)
            {
                Hair[i] = Liga98Palette.HairBrown;
                Skin[i] = Liga98Palette.SkinMid;
            }
        }
    }
}
