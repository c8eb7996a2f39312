/*
 * Turns one fighter's tuning into a table of readings the CPU uses to choose what to do. Build
 * pairs each attack's move-table numbers with its timing, then walks the clip's active frames to
 * measure how far forward, how near and how high its hit boxes reach, shifted by any scripted
 * travel. It then reads the standing and crouching body fronts, the hurt box swept while rising in
 * a forward jump, the walk speeds and the wake-up reversal. Last, it picks a fastest normal and a
 * longest quick poke from the present normals. All distances are integer micrometres from
 * FatalFightFighterTuning.Um.
 */
using System;

namespace InternetCafeIdle {
    /// <summary>
    /// Per-fighter decision inputs derived once from the tuning's range checks. The distances
    /// come from the fighter's own clips: footsie spacing from its longest quick poke, the
    /// anti-air reading from the vertical extent of its normals' hit boxes.
    /// </summary>
    public sealed class FatalFightCpuProfile {
        /// <summary>
        /// Measured reading of one move; entries with no hit-box reading are kept but marked not
        /// Present, so callers test one flag.
        /// </summary>
        public sealed class Attack {
            public FatalFightMove Move;
            /// <summary>
            /// False when the timing lacks the move, when it has no active window, or when its
            /// active frames draw no hit box.
            /// </summary>
            public bool Present;
            /// <summary>Ticks until the first window can touch the opponent's hurt box.</summary>
            public int Startup;
            /// <summary>Tick after the last window closes, exclusive.</summary>
            public int ActiveEnd;
            /// <summary>
            /// Total length of the move's timing, copied from the timings.
            /// </summary>
            public int Frames;
            /// <summary>Deepest point a window reaches over the opponent's hurt box, facing in.</summary>
            public int Reach;
            /// <summary>Nearest point a window covers, facing in.</summary>
            public int Near;
            /// <summary>Vertical extent of the hit boxes, for the anti-air choice.</summary>
            public int HitBottom;
            /// <summary>
            /// HitBottom starts at int.MaxValue and HitTop at int.MinValue, so with no hit box
            /// HitTop stays below HitBottom and Build clears Present.
            /// </summary>
            public int HitTop;
            /// <summary>The attacker's own strike limb (a hit box carries no level of its own).</summary>
            public FatalFightAttackLevel Level;
            public int Damage;
            /// <summary>Block advantage per the move table.</summary>
            public int BlockAdvantage;
            /// <summary>
            /// Forward-most hurt box edge during active frames, with that box's vertical span; only
            /// edges beyond zero are recorded, so a limb that never passes the origin leaves all
            /// three at 0.
            /// </summary>
            public int LimbReach;
            public int LimbBottom;
            public int LimbTop;
            public FatalFightKnockdownKind Knockdown;
        }

        public readonly FatalFightFighterTuning Tuning;
        /// <summary>
        /// Indexed by the move's enum value; Throw and moves without move-table data stay null.
        /// </summary>
        public readonly Attack[] Attacks = new Attack[38];
        /// <summary>
        /// Front edge and top of the standing and crouching hurt boxes at each clip's first key,
        /// filled by Front.
        /// </summary>
        public int StandFront, CrouchFront, StandTop, CrouchTop;
        /// <summary>
        /// Union of the forward jump's hurt boxes while rising, or a fixed box when none are read.
        /// </summary>
        public int AirHurtX0, AirHurtX1, AirHurtY0, AirHurtY1;
        public int JumpTakeOff, JumpAir, JumpTravel;
        public int WalkForward, WalkBack;
        public FatalFightMove FastestNormal = FatalFightMove.LightPunch;
        public FatalFightMove LongestPoke = FatalFightMove.LightKick;
        /// <summary>
        /// FatalFightMove.Count means no reversal; HasWakeUpReversal also needs a present entry for
        /// that move.
        /// </summary>
        public FatalFightMove WakeUpReversal = FatalFightMove.Count;
        public bool HasWakeUpReversal => WakeUpReversal != FatalFightMove.Count && this[WakeUpReversal] != null && this[WakeUpReversal].Present;

        private FatalFightCpuProfile(FatalFightFighterTuning tuning) {
            Tuning = tuning;
        }

        public Attack this[FatalFightMove move] {
            get { return Attacks[(int)move]; }
        }

        public static FatalFightCpuProfile Build(FatalFightFighterTuning tuning) {
            var profile = new FatalFightCpuProfile(tuning);
            // The move table supplies level, damage, block advantage and knockdown; a null entry
            // means the move has no attack and is skipped.
            var moves = FatalFightMoveTable.Build(tuning);
            // Scratch buffer of six boxes, shared by every hit and hurt box query below.
            var boxes = new FatalFightBox[6];
            for (int i = 0; i < (int)FatalFightMove.Count; i++) {
                var move = (FatalFightMove)i;
                var data = moves[move];
                // A throw has no hit window, so its reach row says nothing about punishing.
                if (data == null || move == FatalFightMove.Throw) continue;
                var timing = tuning.Timings[move];
                var attack = new Attack();
                attack.Move = move;
                attack.Present = timing.Present && timing.WindowCount > 0;
                attack.Startup = System.Math.Max(0, timing.Startup);
                attack.ActiveEnd = timing.LastActiveEnd;
                attack.Frames = timing.Frames;
                attack.Level = data.Level;
                attack.Damage = data.Damage;
                attack.BlockAdvantage = data.BlockAdvantage;
                attack.Knockdown = data.Knockdown;
                // Near starts at int.MaxValue so the first hit box sets it; Reach starts at 0, so
                // it never drops below zero.
                attack.Near = int.MaxValue;
                attack.HitBottom = int.MaxValue;
                attack.HitTop = int.MinValue;
                var clip = tuning.Def.Clip(move);
                for (int frame = 0; frame < timing.Frames; frame++) {
                    if (!timing.IsActiveFrame(frame)) continue;
                    // The clip key advances every four timing frames: frames 0 to 3 read key 0,
                    // frames 4 to 7 read key 1.
                    int key = clip.KeyAt(frame / 4);
                    int count = clip.HitBoxesOfKey(key, boxes);
                    // The offset comes from Travel at the previous index; frame 0 has none and
                    // uses 0. Example: a box edge X1 of 0.6 m with a travel of 150000 gives a
                    // reach of 750000.
                    int travel = timing.Travel != null && frame > 0 ? timing.Travel[frame - 1] : 0;
                    for (int b = 0; b < count; b++) {
                        attack.Reach = System.Math.Max(attack.Reach, travel + FatalFightFighterTuning.Um(boxes[b].X1));
                        attack.Near = System.Math.Min(attack.Near, travel + FatalFightFighterTuning.Um(boxes[b].X0));
                        attack.HitBottom = System.Math.Min(attack.HitBottom, FatalFightFighterTuning.Um(boxes[b].Y0));
                        attack.HitTop = System.Math.Max(attack.HitTop, FatalFightFighterTuning.Um(boxes[b].Y1));
                    }
                    // The same buffer now holds hurt boxes; the hit-box values are already folded
                    // in.
                    count = clip.HurtBoxesOfKey(key, boxes);
                    for (int b = 0; b < count; b++) {
                        int limb = travel + FatalFightFighterTuning.Um(boxes[b].X1);
                        // Strictly greater, so among equal edges the first one found keeps its
                        // vertical span.
                        if (limb > attack.LimbReach) {
                            attack.LimbReach = limb;
                            attack.LimbBottom = FatalFightFighterTuning.Um(boxes[b].Y0);
                            attack.LimbTop = FatalFightFighterTuning.Um(boxes[b].Y1);
                        }
                    }
                }
                // An attack whose active frames never draw a hit box leaves the probe range
                // inverted; an attack with no reading is one the CPU cannot use.
                if (attack.HitTop < attack.HitBottom) attack.Present = false;
                profile.Attacks[i] = attack;
            }
            // Front also fills StandTop and CrouchTop through its out parameter.
            profile.StandFront = Front(tuning, FatalFightMove.Stand, boxes, out profile.StandTop);
            profile.CrouchFront = Front(tuning, FatalFightMove.Crouch, boxes, out profile.CrouchTop);
            var jump = tuning.Timings[FatalFightMove.JumpForward];
            profile.JumpTakeOff = jump.TakeOff >= 0 ? jump.TakeOff : 0;
            // Air time is Land minus take-off; when Land is not after take-off, 40 ticks is used.
            // Example: take-off 10 and land 58 give 48; land -1 gives 40.
            profile.JumpAir = jump.Land > profile.JumpTakeOff ? jump.Land - profile.JumpTakeOff : 40;
            profile.JumpTravel = tuning.JumpForwardTravel;
            profile.AirHurtX0 = int.MaxValue;
            profile.AirHurtY0 = int.MaxValue;
            profile.AirHurtX1 = int.MinValue;
            profile.AirHurtY1 = int.MinValue;
            var jumpClip = tuning.Def.Clip(FatalFightMove.JumpForward);
            {
                // The loop counts clip keys, so timing ticks are divided by four; without a
                // landing tick the whole clip is scanned. Example: take-off 12 and land 52 scan
                // keys 3 through 12.
                int rise = jump.Land >= 0 ? jump.Land / 4 : jumpClip.TickCount;
                for (int frame = profile.JumpTakeOff / 4; frame < rise; frame++) {
                    int count = jumpClip.HurtBoxesOfKey(jumpClip.KeyAt(frame), boxes);
                    for (int b = 0; b < count; b++) {
                        profile.AirHurtX0 = System.Math.Min(profile.AirHurtX0, FatalFightFighterTuning.Um(boxes[b].X0));
                        profile.AirHurtX1 = System.Math.Max(profile.AirHurtX1, FatalFightFighterTuning.Um(boxes[b].X1));
                        profile.AirHurtY0 = System.Math.Min(profile.AirHurtY0, FatalFightFighterTuning.Um(boxes[b].Y0));
                        profile.AirHurtY1 = System.Math.Max(profile.AirHurtY1, FatalFightFighterTuning.Um(boxes[b].Y1));
                    }
                }
            }
            // X1 still below X0 means no hurt box was read while rising.
            if (profile.AirHurtX1 < profile.AirHurtX0) {
                // A rising clip with no recorded hurt box falls back to a default air box.
                profile.AirHurtX0 = -300000;
                profile.AirHurtX1 = 300000;
                profile.AirHurtY0 = 0;
                profile.AirHurtY1 = 1500000;
            }
            profile.WakeUpReversal = moves.WakeUpReversal;
            profile.WalkForward = tuning.Timings[FatalFightMove.WalkForward].SpeedPerFrame;
            profile.WalkBack = System.Math.Abs(tuning.Timings[FatalFightMove.WalkBack].SpeedPerFrame);
            // Reset to the defaults before the search; when a default is not present, the first
            // present normal replaces it.
            profile.FastestNormal = FatalFightMove.LightPunch;
            profile.LongestPoke = FatalFightMove.LightKick;
            // Relies on enum order: every move whose value lies from LightPunch to CrouchHeavyKick
            // is a candidate.
            for (var move = FatalFightMove.LightPunch; move <= FatalFightMove.CrouchHeavyKick; move++) {
                var attack = profile[move];
                if (attack == null || !attack.Present) continue;
                var fastest = profile[profile.FastestNormal];
                // Lower startup wins, and on equal startup the longer reach wins, so a 4-tick move
                // reaching 600000 loses to a 4-tick move reaching 700000.
                if (fastest == null || !fastest.Present || attack.Startup < fastest.Startup || (attack.Startup == fastest.Startup && attack.Reach > fastest.Reach))
                    profile.FastestNormal = move;
                var longest = profile[profile.LongestPoke];
                // Only moves starting within 20 ticks count as pokes; among them the greatest
                // reach wins, and an equal reach keeps the earlier move.
                if (attack.Startup <= 20 && (longest == null || !longest.Present || attack.Reach > longest.Reach))
                    profile.LongestPoke = move;
            }
            return profile;
        }

        /// <summary>
        /// Reads only the clip's first key; front and top start at 0, so boxes lying wholly behind
        /// or below the origin leave 0.
        /// </summary>
        private static int Front(FatalFightFighterTuning tuning, FatalFightMove move, FatalFightBox[] boxes, out int top) {
            var clip = tuning.Def.Clip(move);
            int count = clip.HurtBoxesOfKey(clip.KeyAt(0), boxes);
            int front = 0;
            top = 0;
            for (int i = 0; i < count; i++) {
                front = System.Math.Max(front, FatalFightFighterTuning.Um(boxes[i].X1));
                top = System.Math.Max(top, FatalFightFighterTuning.Um(boxes[i].Y1));
            }
            return front;
        }
    }
}
