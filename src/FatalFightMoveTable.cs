/*
 * Supplies the authored combat numbers for each move of one fighter. Build makes a fresh table:
 * ClassDefault returns new data for each attack move and null for the rest, then
 * FatalFightMoveOverrides.Apply receives the fighter id and changes entries in place through Edit.
 * The Light, Heavy, Air and Special helpers give every move of a class the same pushback, pushback
 * duration, strength and hitstop, so a class-wide change is made in one helper. Readers such as
 * the CPU profile treat a null entry as a move with no attack.
 */
using System.Collections.Generic;

namespace InternetCafeIdle {
    /// <summary>
    /// One move's authored numbers. Class numbers live in <see cref="FatalFightMoveTable.ClassDefault"/>,
    /// and only genuine exceptions are per-fighter overrides.
    /// </summary>
    public sealed class FatalFightMoveData {
        public int Damage;
        /// <summary>
        /// Only Special sets this, to 4; the other classes leave 0.
        /// </summary>
        public int ChipDivisor;
        public FatalFightAttackLevel Level;
        public int HitAdvantage;
        public int BlockAdvantage;
        public int HitPushback;
        public int BlockPushback;
        /// <summary>
        /// Light and air helpers also set 8; heavy and special set 10.
        /// </summary>
        public int PushbackFrames = 8;
        public FatalFightKnockdownKind Knockdown;
        /// <summary>Defender launch velocity on a launcher; 0 elsewhere.</summary>
        public int LaunchVelX;
        public int LaunchVelY;
        public FatalFightHitStrength Strength;
        /// <summary>Shared hitstop: light 5, heavy 9, special 12.</summary>
        public int HitStop;
        public int InvulFrames;

        public FatalFightMoveData Copy() {
            // A member-wise copy, so assigning a field of the copy leaves the source unchanged.
            return (FatalFightMoveData)MemberwiseClone();
        }
    }

    /// <summary>
    /// Damage, guard and launch numbers per move: class defaults first, then per-fighter
    /// overrides (<see cref="FatalFightMoveOverrides"/>).
    /// </summary>
    public sealed class FatalFightMoveTable {
        public const int DefaultThrowDamage = 130;
        public const int LightHitStop = 5;
        public const int HeavyHitStop = 9;
        public const int SpecialHitStop = 12;

        public readonly FatalFightFighterTuning Tuning;
        /// <summary>
        /// Starts from DefaultThrowDamage; Throw has no per-move entry, since ClassDefault returns
        /// null for it.
        /// </summary>
        public int ThrowDamage = DefaultThrowDamage;
        /// <summary>Fighter's wake-up reversal move.</summary>
        public FatalFightMove WakeUpReversal = FatalFightMove.Count;
        public readonly List<string> StaleBalance = new List<string>();
        /// <summary>
        /// Indexed by the move's enum value, one slot per move below Count.
        /// </summary>
        private readonly FatalFightMoveData[] moves = new FatalFightMoveData[(int)FatalFightMove.Count];

        private FatalFightMoveTable(FatalFightFighterTuning tuning) {
            Tuning = tuning;
        }

        public FatalFightMoveData this[FatalFightMove move] {
            get { return moves[(int)move]; }
        }

        /// <summary>Deterministic: class default, then that fighter's overrides.</summary>
        public static FatalFightMoveTable Build(FatalFightFighterTuning tuning) {
            var table = new FatalFightMoveTable(tuning);
            for (int i = 0; i < (int)FatalFightMove.Count; i++) {
                // The helpers build a new object on every call, so changes made to one fighter's
                // table never reach another's.
                var data = ClassDefault((FatalFightMove)i);
                table.moves[i] = data;
            }
            // Runs after every slot is filled, so it may change any attack; Edit on a non-attack
            // move returns null.
            FatalFightMoveOverrides.Apply(tuning.Id, table);
            return table;
        }

        /// <summary>Mutation only for the fighter-override step inside this namespace.</summary>
        internal FatalFightMoveData Edit(FatalFightMove move) {
            // Returns the stored object itself, not a copy, so changes land in the table.
            return moves[(int)move];
        }

        /// <summary>Class numbers per move; moves without an attack get none.</summary>
        public static FatalFightMoveData ClassDefault(FatalFightMove move) {
            switch (move) {
                case FatalFightMove.LightPunch: return Light(45, FatalFightAttackLevel.Mid, 3, -1);
                case FatalFightMove.LightKick: return Light(50, FatalFightAttackLevel.Mid, 2, -2);
                case FatalFightMove.CrouchLightPunch: return Light(40, FatalFightAttackLevel.Mid, 3, -1);
                case FatalFightMove.CrouchLightKick: return Light(40, FatalFightAttackLevel.Low, 2, -2);
                case FatalFightMove.HeavyPunch: return Heavy(100, FatalFightAttackLevel.Mid, 2, -5);
                case FatalFightMove.HeavyKick: return Heavy(110, FatalFightAttackLevel.Mid, 1, -6);
                case FatalFightMove.CrouchHeavyPunch: return Heavy(95, FatalFightAttackLevel.Mid, 2, -4);
                // Among the normals, the only class default that sets a knockdown.
                case FatalFightMove.CrouchHeavyKick: {
                    var d = Heavy(100, FatalFightAttackLevel.Low, 0, -6);
                    d.Knockdown = FatalFightKnockdownKind.Ground;
                    return d;
                }
                // Air attacks are always High; the hitstop follows the strength argument.
                case FatalFightMove.JumpLightPunch: return Air(50, 4, 2, FatalFightHitStrength.Light);
                case FatalFightMove.JumpLightKick: return Air(55, 4, 2, FatalFightHitStrength.Light);
                case FatalFightMove.JumpHeavyPunch: return Air(100, 6, 3, FatalFightHitStrength.Heavy);
                case FatalFightMove.JumpHeavyKick: return Air(110, 6, 3, FatalFightHitStrength.Heavy);
                // Both specials share one default whose damage equals DefaultThrowDamage, with a
                // launch knockdown and launch velocities.
                case FatalFightMove.Special1:
                case FatalFightMove.Special2:
                    return Special(DefaultThrowDamage, FatalFightAttackLevel.Mid, FatalFightKnockdownKind.Launch, 18000, 50000);
                // Throw, movement and reaction moves fall here and get null.
                default: return null;
            }
        }

        /// <summary>
        /// Each class pushes further on block than on hit; a light hit pushes 180000 and a blocked
        /// light hit 240000.
        /// </summary>
        private static FatalFightMoveData Light(int damage, FatalFightAttackLevel level, int onHit, int onBlock) {
            return new FatalFightMoveData {
                Damage = damage, Level = level, HitAdvantage = onHit, BlockAdvantage = onBlock,
                HitPushback = 180000, BlockPushback = 240000, PushbackFrames = 8,
                Strength = FatalFightHitStrength.Light, HitStop = LightHitStop,
            };
        }

        private static FatalFightMoveData Heavy(int damage, FatalFightAttackLevel level, int onHit, int onBlock) {
            return new FatalFightMoveData {
                Damage = damage, Level = level, HitAdvantage = onHit, BlockAdvantage = onBlock,
                HitPushback = 300000, BlockPushback = 360000, PushbackFrames = 10,
                Strength = FatalFightHitStrength.Heavy, HitStop = HeavyHitStop,
            };
        }

        private static FatalFightMoveData Air(int damage, int onHit, int onBlock, FatalFightHitStrength strength) {
            return new FatalFightMoveData {
                Damage = damage, Level = FatalFightAttackLevel.High, HitAdvantage = onHit, BlockAdvantage = onBlock,
                HitPushback = 100000, BlockPushback = 150000, PushbackFrames = 8,
                Strength = strength, HitStop = strength == FatalFightHitStrength.Heavy ? HeavyHitStop : LightHitStop,
            };
        }

        /// <summary>
        /// Internal, unlike the other helpers, so code elsewhere in the assembly can build special
        /// data with the same fixed pushback, advantage and hitstop.
        /// </summary>
        internal static FatalFightMoveData Special(int damage, FatalFightAttackLevel level, FatalFightKnockdownKind knockdown,
            int launchX, int launchY) {
            return new FatalFightMoveData {
                Damage = damage, ChipDivisor = 4, Level = level, HitAdvantage = 2, BlockAdvantage = -8,
                HitPushback = 350000, BlockPushback = 450000, PushbackFrames = 10,
                Knockdown = knockdown, LaunchVelX = launchX, LaunchVelY = launchY,
                Strength = FatalFightHitStrength.Special, HitStop = SpecialHitStop,
            };
        }
    }
}
