/*
 * Builds the animation clips once, on the first Get, into an array indexed by clip id, and returns
 * the same clip objects on every later call. Build calls one factory per id. Each factory lays out
 * key poses at key times with Dunk98Pose.Make and the shared pose helpers (BallAtChest, Crouch,
 * ArmsUp, Mirrored), and Dribbling or Jump then add events, holds, a bounce point or a jump height
 * to the finished clip. Add files each clip under its own Id, so the order of the calls in Build
 * does not matter. An id with no factory call stays null, and Get returns null for it.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The CALDARA clip library: one clip per Dunk98ClipId, keyed on the 15 Hz grid and built on
    /// first use. Durations, loops and speeds follow Dunk98ActionTimings.CreateDefault; jumping
    /// clips mark their lift-off with Release and their touch-down with GripTouch, dribbling clips
    /// mark the ball leaving the hand (Release), meeting the floor (Bounce) and the palm (Hit).
    /// One-shot clips that carry the body forward key its travel in RootZ.
    /// </summary>
    public static class Dunk98Clips
    {
        private static Dunk98Clip[] clips;

        /// <summary>
        /// The table is built on the first call only. The id is cast straight to an array index, so
        /// a value outside the array's range throws rather than returning null.
        /// </summary>
        public static Dunk98Clip Get(Dunk98ClipId id)
        {
            if (clips == null)
            {
                clips = Build();
            }
            return clips[(int)id];
        }

        private static Dunk98Clip[] Build()
        {
            // Sizing by the number of enum values assumes the ids run 0..n-1 without gaps, since
            // Add indexes by each id's value.
            var all = new Dunk98Clip[Enum.GetValues(typeof(Dunk98ClipId)).Length];
            Add(all, Stand());
            Add(all, StandBall());
            Add(all, StandDribble());
            // Run is a 0.6667 s loop at speed 5, with reach 0.36, swing 34° and lean 10°; Stride
            // puts its keys at 0, 0.1667, 0.3333 and 0.5 s.
            Add(all, Stride(Dunk98ClipId.Run, 0.6667f, 5.0f, 0.36f, 34f, 10f, false));
            // Dribbling is applied to the finished stride: within the 0.6667 s loop the ball
            // leaves the hand at 0.0667 s, meets the floor at 0.2667 s and meets the palm at
            // 0.4667 s.
            Add(all, Dribbling(Stride(Dunk98ClipId.DribbleRun, 0.6667f, 4.2f, 0.32f, 28f, 9f, true), 0.0667f, 0.2667f, 0.4667f));
            Add(all, Stride(Dunk98ClipId.Jog, 0.8f, 3.0f, 0.24f, 22f, 6f, false));
            Add(all, Dribbling(Stride(Dunk98ClipId.JogDribble, 0.8f, 3.0f, 0.22f, 20f, 6f, true), 0.0667f, 0.3333f, 0.6f));
            Add(all, Defense());
            Add(all, Shuffle());
            Add(all, JumpShot());
            Add(all, Layup());
            Add(all, Dunk());
            Add(all, Pass());
            Add(all, Catch());
            Add(all, Steal());
            Add(all, Contest());
            Add(all, Rebound());
            Add(all, Celebrate());
            Add(all, Dejected());
            Add(all, Inbound());
            return all;
        }

        private static void Add(Dunk98Clip[] all, Dunk98Clip clip)
        {
            // A factory that built its clip under the wrong id would overwrite another slot and
            // leave its own slot null.
            all[(int)clip.Id] = clip;
        }

        private static Dunk98Clip Clip(Dunk98ClipId id, float duration, bool loop, float[] times, params Dunk98Pose[] poses)
        {
            return new Dunk98Clip(id, duration, loop, times, poses);
        }

        private static Dunk98Clip Stand()
        {
            // Two keys, half of the 3.2 s loop apart: the neutral pose, then a slight rise with
            // lean, head turn and bent elbows.
            return Clip(Dunk98ClipId.Stand, 3.2f, true, new[] { 0f, 1.6f },
                Dunk98Pose.Make(),
                Dunk98Pose.Make(pelvisY: 1.03f, lean: 4f, headYaw: 8f, rElbow: 18f, lElbow: 18f));
        }

        private static Dunk98Clip StandBall()
        {
            var clip = Clip(Dunk98ClipId.StandBall, 2.4f, true, new[] { 0f, 1.2f },
                BallAtChest(1.02f, 0f),
                BallAtChest(1.01f, 6f));
            // SetHolds takes parallel arrays of start times and hold kinds; here the ball sits in
            // both hands from time 0.
            clip.SetHolds(new[] { 0f }, new[] { Dunk98BallHold.BothHands });
            return clip;
        }

        private static Dunk98Pose BallAtChest(float pelvisY, float headYaw)
        {
            return Dunk98Pose.Make(pelvisY: pelvisY, lean: 6f, headYaw: headYaw,
                rFwd: 38f, rOut: 16f, rElbow: 78f, rWrist: 20f,
                lFwd: 38f, lOut: 16f, lElbow: 78f, lWrist: 20f);
        }

        private static Dunk98Clip StandDribble()
        {
            var up = Dunk98Pose.Make(pelvisY: 0.96f, lean: 10f, rFwd: 26f, rOut: 14f, rElbow: 62f, rWrist: 10f,
                lFwd: 20f, lOut: 24f, lElbow: 50f, rfX: 0.2f, lfX: -0.18f, lfZ: 0.12f);
            // push differs from up only by a straighter right elbow, a 30° wrist and a pelvis 0.01
            // lower: the stroke that sends the ball down.
            var push = up;
            push.RElbow = 22f;
            push.RWrist = 30f;
            push.PelvisY = 0.95f;
            // The keys are up at 0, push at 0.1333 and up again at 0.4 s of a 0.6667 s loop.
            // Dribbling then sets release at 0.0667 s, bounce at 0.2 s and the palm contact at 0.4
            // s, the time of the last key.
            var clip = Clip(Dunk98ClipId.StandDribble, 0.6667f, true, new[] { 0f, 0.1333f, 0.4f },
                up, push, up);
            return Dribbling(clip, 0.0667f, 0.2f, 0.4f);
        }

        /// <summary>Ball events of a dribbling loop; the bounce lands ahead of the right foot.</summary>
        private static Dunk98Clip Dribbling(Dunk98Clip clip, float release, float bounce, float hit)
        {
            clip.SetEvent(Dunk98ClipEvent.Release, release)
                .SetEvent(Dunk98ClipEvent.Bounce, bounce)
                .SetEvent(Dunk98ClipEvent.Hit, hit);
            // The bounce point is the fixed offset (0.3, 0, 0.45), at floor height.
            clip.BouncePoint = new Dunk98Vec3(0.3f, 0f, 0.45f);
            clip.SetHolds(new[] { 0f }, new[] { Dunk98BallHold.RightPalmDown });
            return clip;
        }

        /// <summary>
        /// A running loop in four keys: right foot down in front, passing, left foot down in front,
        /// passing. <paramref name="reach"/> is the foot's reach fore and aft, <paramref name="swing"/>
        /// the arm swing and <paramref name="lean"/> the body's lean, all scaled to the gait.
        /// </summary>
        private static Dunk98Clip Stride(Dunk98ClipId id, float duration, float speed, float reach, float swing, float lean, bool dribbling)
        {
            // The trailing foot lifts by 70% of the reach. For Run (reach 0.36) that is 0.252: the
            // contact key raises the left ankle by half of it (0.126) and the passing key by all
            // of it.
            float lift = reach * 0.7f;
            var contact = Dunk98Pose.Make(pelvisY: 1.0f, lean: lean,
                rFwd: -swing, rElbow: 70f, lFwd: swing, lElbow: 70f,
                rfZ: reach, lfZ: -reach, lfY: Dunk98Pose.AnkleHeight + lift * 0.5f, lfPitch: 30f);
            var passing = Dunk98Pose.Make(pelvisY: 1.03f, lean: lean,
                rFwd: 0f, rElbow: 70f, lFwd: 0f, lElbow: 70f,
                rfZ: 0f, lfZ: 0.02f, lfY: Dunk98Pose.AnkleHeight + lift, lfPitch: -10f);
            // In a dribbling stride the right arm takes fixed angles in both keys instead of
            // ±swing. Only its elbow differs between the keys: 40° at contact, 64° when passing.
            if (dribbling)
            {
                // The right hand stays out front over the ball instead of swinging.
                contact.RFwd = passing.RFwd = 24f;
                contact.ROut = passing.ROut = 14f;
                contact.RElbow = 40f;
                passing.RElbow = 64f;
            }
            // Keys fall on quarters of the loop. For 0.6667 s that is 0, 0.1667, 0.3333 and 0.5 s.
            var half = duration * 0.5f;
            var clip = Clip(id, duration, true, new[] { 0f, half * 0.5f, half, half * 1.5f },
                contact, passing, Mirrored(contact, dribbling), Mirrored(passing, dribbling));
            clip.Speed = speed;
            return clip;
        }

        // The other foot's step; a dribbling hand stays on the right.
        private static Dunk98Pose Mirrored(Dunk98Pose pose, bool keepRightArm)
        {
            var m = Dunk98Pose.Mirror(pose);
            // For a dribbling stride, the four right-arm values are copied back from the source
            // pose after mirroring.
            if (keepRightArm)
            {
                m.RFwd = pose.RFwd;
                m.ROut = pose.ROut;
                m.RElbow = pose.RElbow;
                m.RWrist = pose.RWrist;
                // The left arm becomes the negative of the source's left-arm swing. In the contact
                // key (lFwd = swing) it ends at -swing, so it swings back while the left foot
                // leads.
                m.LFwd = -pose.LFwd;
            }
            return m;
        }

        /// <summary>
        /// The stance is split evenly, +stance on the right foot and -stance on the left. Both feet
        /// are yawed 14° and both arms held wide at 55°.
        /// </summary>
        private static Dunk98Pose Crouch(float pelvisY, float stance)
        {
            return Dunk98Pose.Make(pelvisY: pelvisY, lean: 16f, headPitch: -10f,
                rFwd: 20f, rOut: 55f, rElbow: 40f, lFwd: 20f, lOut: 55f, lElbow: 40f,
                rfX: stance, lfX: -stance, rfYaw: 14f, lfYaw: 14f);
        }

        private static Dunk98Clip Defense()
        {
            return Clip(Dunk98ClipId.Defense, 1.6f, true, new[] { 0f, 0.8f },
                Crouch(0.86f, 0.3f), Crouch(0.84f, 0.3f));
        }

        private static Dunk98Clip Shuffle()
        {
            // The shuffle steps by narrowing the stance from 0.34 to 0.18 while rising slightly,
            // over a 0.4 s loop.
            var clip = Clip(Dunk98ClipId.Shuffle, 0.4f, true, new[] { 0f, 0.2f },
                Crouch(0.86f, 0.34f), Crouch(0.88f, 0.18f));
            clip.Speed = 1.5f;
            return clip;
        }

        /// <summary>The lift-off and touch-down of a jumping clip, and the height of its arc.</summary>
        private static Dunk98Clip Jump(Dunk98Clip clip, float takeOff, float land, float height)
        {
            // Every caller passes lift-off and landing times that coincide with key times of its
            // clip.
            clip.SetEvent(Dunk98ClipEvent.Release, takeOff)
                .SetEvent(Dunk98ClipEvent.GripTouch, land);
            clip.JumpHeight = height;
            return clip;
        }

        /// <summary>
        /// Both arms are raised by fwd with the given elbow bend, and the heels are up.
        /// AnkleOnToes(30) sets the ankle height to match the 30° foot pitch. rootZ defaults to 0,
        /// so only clips that travel pass it.
        /// </summary>
        private static Dunk98Pose ArmsUp(float pelvisY, float fwd, float elbow, float rootZ = 0f)
        {
            return Dunk98Pose.Make(pelvisY: pelvisY, lean: 2f, headPitch: -14f,
                rFwd: fwd, rOut: 10f, rElbow: elbow, rWrist: 30f, lFwd: fwd, lOut: 10f, lElbow: elbow, lWrist: 30f,
                rfY: Dunk98Pose.AnkleOnToes(30f), rfPitch: 30f, lfY: Dunk98Pose.AnkleOnToes(30f), lfPitch: 30f,
                rootZ: rootZ);
        }

        private static Dunk98Clip JumpShot()
        {
            var set = BallAtChest(1.0f, 0f);
            var dip = BallAtChest(0.88f, 0f);
            dip.Lean = 12f;
            var rise = ArmsUp(1.04f, 150f, 80f);
            // The release pose has the right arm near vertical with a 70° wrist flick; the left
            // arm drops to 140°.
            var shoot = ArmsUp(1.04f, 170f, 12f);
            shoot.RWrist = 70f;
            shoot.LFwd = 140f;
            // Keys are set at 0, dip at 0.2, rise at 0.3333 (lift-off), shot at 0.6, dip again at
            // 0.9333 (landing) and neutral at 1.1333 s, within the 1.3333 s clip.
            var clip = Clip(Dunk98ClipId.JumpShot, 1.3333f, false, new[] { 0f, 0.2f, 0.3333f, 0.6f, 0.9333f, 1.1333f },
                set, dip, rise, shoot, dip, Dunk98Pose.Make());
            // The hold switches from both hands to right palm up at 0.3333 s, the moment of
            // lift-off.
            clip.SetHolds(new[] { 0f, 0.3333f }, new[] { Dunk98BallHold.BothHands, Dunk98BallHold.RightPalmUp });
            return Jump(clip, 0.3333f, 0.9333f, 0.5f);
        }

        private static Dunk98Clip Layup()
        {
            var gather = BallAtChest(0.98f, 0f);
            // The RootZ keys carry the body forward through 0.78, 1.15, 1.90 and 2.65, so the
            // layup ends 2.70 ahead of where it began.
            gather.RootZ = 0.78f;
            var plant = BallAtChest(0.9f, 0f);
            plant.RootZ = 1.15f;
            var reach = ArmsUp(1.04f, 165f, 16f, 1.90f);
            reach.LFwd = 60f;
            var fall = ArmsUp(1.0f, 90f, 40f, 2.65f);
            var land = Dunk98Pose.Make(pelvisY: 0.92f, rootZ: 2.70f);
            var clip = Clip(Dunk98ClipId.Layup, 1.3333f, false, new[] { 0f, 0.2f, 0.3333f, 0.6f, 1.0f, 1.3333f },
                BallAtChest(1.0f, 0f), gather, plant, reach, fall, land);
            clip.SetHolds(new[] { 0f, 0.3333f }, new[] { Dunk98BallHold.BothHands, Dunk98BallHold.RightPalmUp });
            // Lift-off at the plant key (0.3333 s, root 1.15) and landing at the fall key (1.0 s,
            // root 2.65) give an arc 0.6 high over 1.5 of travel.
            return Jump(clip, 0.3333f, 1.0f, 0.6f);
        }

        private static Dunk98Clip Dunk()
        {
            var gather = BallAtChest(0.98f, 0f);
            gather.RootZ = 0.80f;
            var load = BallAtChest(0.86f, 0f);
            load.RootZ = 1.10f;
            var cock = ArmsUp(1.04f, 175f, 60f, 1.62f);
            var slam = ArmsUp(1.04f, 120f, 10f, 1.76f);
            slam.LFwd = 40f;
            var land = Dunk98Pose.Make(pelvisY: 0.9f, rootZ: 1.78f);
            var clip = Clip(Dunk98ClipId.Dunk, 1.4667f, false, new[] { 0f, 0.2f, 0.4f, 0.7333f, 1.0f, 1.4667f },
                BallAtChest(1.0f, 0f), gather, load, cock, slam, land);
            // The ball moves from both hands to a right-hand grip at 0.4 s, the lift-off.
            clip.SetHolds(new[] { 0f, 0.4f }, new[] { Dunk98BallHold.BothHands, Dunk98BallHold.RightGrip });
            clip.AirShape = 4;
            // Lift-off at the load key and landing at the slam key, 0.6 s apart, with the highest
            // arc in the library: 0.9.
            return Jump(clip, 0.4f, 1.0f, 0.9f);
        }

        private static Dunk98Clip Pass()
        {
            var push = Dunk98Pose.Make(lean: 10f, rFwd: 82f, rElbow: 8f, rWrist: 40f, lFwd: 82f, lElbow: 8f, lWrist: 40f,
                rfZ: 0.3f, rootZ: 0.14f);
            var after = push;
            after.RFwd = after.LFwd = 40f;
            after.RElbow = after.LElbow = 30f;
            var clip = Clip(Dunk98ClipId.Pass, 0.6f, false, new[] { 0f, 0.2f, 0.6f },
                BallAtChest(1.02f, 0f), push, after);
            clip.SetHolds(new[] { 0f }, new[] { Dunk98BallHold.BothHands });
            // The ball leaves at 0.2 s, the push key, where the arms are fully extended.
            return clip.SetEvent(Dunk98ClipEvent.Release, 0.2f);
        }

        private static Dunk98Clip Catch()
        {
            var reach = Dunk98Pose.Make(lean: 8f, rFwd: 70f, rOut: 12f, rElbow: 20f, lFwd: 70f, lOut: 12f, lElbow: 20f);
            // The reach pose is repeated from 0 to 0.1333 s, so the arms wait still for the ball.
            // Hit marks the catch at the second reach key, and the ball reaches the chest by
            // 0.5333 s.
            var clip = Clip(Dunk98ClipId.Catch, 0.5333f, false, new[] { 0f, 0.1333f, 0.5333f },
                reach, reach, BallAtChest(1.02f, 0f));
            clip.SetHolds(new[] { 0f }, new[] { Dunk98BallHold.BothHands });
            return clip.SetEvent(Dunk98ClipEvent.Hit, 0.1333f);
        }

        private static Dunk98Clip Steal()
        {
            var lunge = Dunk98Pose.Make(pelvisY: 0.86f, lean: 30f, rFwd: 70f, rOut: 6f, rElbow: 10f, rWrist: 20f,
                rfZ: 0.45f, rootZ: 0.25f);
            var clip = Clip(Dunk98ClipId.Steal, 0.6f, false, new[] { 0f, 0.2f, 0.6f },
                Crouch(0.88f, 0.24f), lunge, Dunk98Pose.Make(rootZ: 0.25f));
            // Hit falls on the lunge key. The last key keeps rootZ 0.25, so the steal ends a step
            // ahead.
            return clip.SetEvent(Dunk98ClipEvent.Hit, 0.2f);
        }

        private static Dunk98Clip Contest()
        {
            // No holds are set: this is a jump with the arms up at 0.3667 s, between lift-off at
            // 0.1333 s and landing at 0.6 s.
            var clip = Clip(Dunk98ClipId.Contest, 0.8667f, false, new[] { 0f, 0.1333f, 0.3667f, 0.6f, 0.8667f },
                Crouch(0.86f, 0.24f), Crouch(0.84f, 0.2f), ArmsUp(1.04f, 172f, 8f), Crouch(0.9f, 0.22f), Dunk98Pose.Make());
            return Jump(clip, 0.1333f, 0.6f, 0.55f);
        }

        private static Dunk98Clip Rebound()
        {
            var grab = ArmsUp(1.04f, 165f, 24f);
            // The grab at 0.4333 s falls between lift-off (0.2 s) and landing (0.6667 s), and the
            // ball is at the chest by the landing key.
            var clip = Clip(Dunk98ClipId.Rebound, 1.0f, false, new[] { 0f, 0.2f, 0.4333f, 0.6667f, 1.0f },
                Crouch(0.9f, 0.2f), Crouch(0.84f, 0.18f), grab, BallAtChest(0.9f, 0f), BallAtChest(1.02f, 0f));
            clip.SetHolds(new[] { 0f }, new[] { Dunk98BallHold.BothHands });
            return Jump(clip, 0.2f, 0.6667f, 0.6f);
        }

        private static Dunk98Clip Celebrate()
        {
            var pump = Dunk98Pose.Make(headPitch: -20f, rFwd: 170f, rOut: 14f, rElbow: 30f, lFwd: 10f, lElbow: 60f);
            // The fist pump is keyed at 0.3 and 0.4 s, across the top of a 0.3-high hop that lands
            // at 0.4 s; the closing pose follows at 1.2 s.
            var clip = Clip(Dunk98ClipId.Celebrate, 1.2f, false, new[] { 0f, 0.2f, 0.3f, 0.4f, 1.2f },
                Dunk98Pose.Make(), Crouch(0.9f, 0.16f), pump, pump, Dunk98Pose.Make(rFwd: 60f, rElbow: 90f));
            return Jump(clip, 0.2f, 0.4f, 0.3f);
        }

        private static Dunk98Clip Dejected()
        {
            var slump = Dunk98Pose.Make(pelvisY: 1.02f, lean: 18f, headPitch: 28f, rFwd: 2f, rOut: 4f, rElbow: 6f,
                lFwd: 2f, lOut: 4f, lElbow: 6f);
            return Clip(Dunk98ClipId.Dejected, 1.0f, false, new[] { 0f, 0.5f }, Dunk98Pose.Make(), slump);
        }

        private static Dunk98Clip Inbound()
        {
            var over = Dunk98Pose.Make(lean: -4f, rFwd: 160f, rElbow: 70f, lFwd: 160f, lElbow: 70f);
            var throwPose = Dunk98Pose.Make(lean: 12f, rFwd: 100f, rElbow: 10f, lFwd: 100f, lElbow: 10f,
                rfZ: 0.3f, rootZ: 0.14f);
            var clip = Clip(Dunk98ClipId.Inbound, 0.8f, false, new[] { 0f, 0.1333f, 0.2667f, 0.8f },
                BallAtChest(1.02f, 0f), over, throwPose, Dunk98Pose.Make(rootZ: 0.14f));
            clip.SetHolds(new[] { 0f }, new[] { Dunk98BallHold.BothHands });
            // Release falls on the throw key at 0.2667 s. rootZ 0.14 carries into the final key,
            // so the step is kept.
            return clip.SetEvent(Dunk98ClipEvent.Release, 0.2667f);
        }
    }
}
