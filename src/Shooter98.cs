/*
 * Holds the mutable state of a shooter simulation's switches, area triggers, moving map sections,
 * AI tuning and actors as plain field bags, with no logic beyond a few derived properties. Reset
 * takes a slot index and puts every other field of an actor back to the values its field
 * initializers give, so a cleared slot matches a freshly constructed actor. Actor flags form a
 * bitmask built from the power-of-two constants and are read through Has and Alive.
 */
using System;

namespace InternetCafeIdle
{
 public sealed class Shooter98Switch
 {
 public int Index;
 public int Cell;
 public Shooter98Action A;
 public Shooter98Action B;
 public int KeyMask;
 public bool Used;

 public bool Once = true;
 public int RepeatTicks = 35;
 public int Cooldown;
 }

 public sealed class Shooter98Trigger
 {
 public int Index;
 public int X0;
 public int Z0;
 public int X1;
 public int Z1;
 public Shooter98Action A;
 public Shooter98Action B;
 public bool Once = true;
 public bool PlayersOnly = true;
 public bool Fired;
 public int FireCount;
 internal ulong[] Inside;
 }

 public sealed class Shooter98Mover
 {
 public int Index;
 public Shooter98MoverKind Kind;
 public int Tag;
 internal int MinX;
 internal int MinZ;
 internal int MaxX;
 internal int MaxZ;
 public int[] Cells;
 public float Low;
 public float High;
 public float Home;
 /// <summary>
 /// Opposite end of travel from Home: with Low 0, High 3 and Home 0 it gives 3, while any Home
 /// other than Low, even one outside the range, gives Low.
 /// </summary>
 public float Away => Home == Low ? High : Low;
 /// <summary>
 /// Exact float comparison, so a mover stopped with Dir 0 at a Pos slightly off Home does not count
 /// as home.
 /// </summary>
 public bool AtHome => Dir == 0 && Pos == Home;
 public float Speed = 2f;
 public int WaitTicks = 105;
 public bool AutoReturn = true;

 public bool UseActivated = true;
 public int KeyMask;

 public float Pos;
 public int Dir;
 public int Wait;
 public bool Held;
 }

 public sealed class Shooter98AiProfile
 {
 public Shooter98ActorThink Think;

 public int HostileTeams = -1;
 public float SightRange = 40f;
 public float NearSense = 1.5f;
 public float HearRange = 24f;

 public int ReactionTicks = 12;
 public int ReactionRandom = 12;

 public int Weapon = -1;

 public float AttackRange = 30f;
 public float MinAttackRange;
 public int AttackChance = 120;
 public int WindupTicks;
 public int AttackHoldTicks = 1;
 public int AttackRecoverTicks = 8;
 public int AttackPause = 20;
 public int AttackPauseRandom = 30;
 public float FovCos;

 public int StrafeChance;
 public int StrafeTicks = 14;
 public short StrafeSpeed = 1000;

 public int PainChance = 400;
 public int PainTicks = 8;

 public short ChaseForward = 1000;
 public float HoldDistance = 3f;
 public bool Run;
 public bool Stationary;
 }

 public sealed class Shooter98Actor
 {
 /// <summary>Gameplay flags.</summary>
 public const int FlagPlayer = 1;
 /// <summary>
 /// Each flag is a distinct power of two, so several can be OR'd into Flags at once without
 /// overlapping.
 /// </summary>
 public const int FlagBlocking = 2;
 public const int FlagShootable = 4;
 public const int FlagNoDropOff = 8;
 public const int FlagCanUse = 16;
 public const int FlagCanPickup = 32;
 public const int FlagDead = 64;
 public const int FlagTriggers = 128;
 public const int FlagAmbush = 256;

 public int Index;
 public bool Active;
 public int Kind;
 public int Team;
 public int Flags;

 public float Radius = 0.4f;
 public float Height = 1.8f;
 public float EyeHeight = 1.6f;

 public float X, Y, Z;
 public float Yaw;
 public float VelY;
 public float KnockX;
 public float KnockZ;
 public bool OnGround;
 public float VelX, VelZ;
 public int TurnHeld;
 public float Speed = 7f;
 public float RunSpeed = 10f;
 public float TurnRate = 3.5f;

 public int Health = 100;
 public int MaxHealth = 100;
 public int Armour;
 public int MaxArmour = 100;
 public int ArmourAbsorb = 333;
 public int DeathCounter = -1;
 public float CorpseRadius;
 public float CorpseShift = 1.5f;
 public float CorpseHeight = 0.3f;
 public int Keys;
 public int WeaponsOwned;

 public int Weapon = -1;
 /// <summary>
 /// Readonly arrays keep one instance for the actor's lifetime, which is why Reset clears their
 /// elements in place instead of allocating new ones.
 /// </summary>
 public readonly int[] Ammo = new int[8];
 public int Cooldown;
 public Shooter98SimInput Input = Shooter98SimInput.None;
 public byte PrevButtons;
 public int LastDamageTick = -1;
 public int LastAttacker = -1;

 public int AiState;
 public int AiTicks;
 public int AiTarget = -1;
 public int AiA, AiB;
 public float AiX, AiZ;
 public int AiAttackWait;
 public int AiHurtTick = -1;
 public readonly int[] AiPath = new int[16];
 public int AiPathLen;
 public int AiPathPos;
 public int AiPathGoal = -1;
 public int AiRepath, AiPathFails, AiSearches;
 public int AiPartial = -1;
 public int AiStuck;
 public int AiSide, AiBlocked;
 public float AiAnchorX, AiAnchorZ;
 public int AiStrafe;

 /// <summary>
 /// Each assignment mirrors a field initializer above, except Index, which takes the argument; a
 /// new field given a default without a matching line here would keep its old value when the slot
 /// is reset.
 /// </summary>
 internal void Reset(int index)
 {
 Index = index;
 Active = false;
 Kind = Team = Flags = 0;
 X = Y = Z = Yaw = VelY = KnockX = KnockZ = 0f;
 OnGround = false;
 VelX = VelZ = 0f;
 TurnHeld = 0;
 Radius = 0.4f;
 Height = 1.8f;
 EyeHeight = 1.6f;
 Speed = 7f;
 RunSpeed = 10f;
 TurnRate = 3.5f;
 Health = MaxHealth = 100;
 Armour = 0;
 MaxArmour = 100;
 ArmourAbsorb = 333;
 DeathCounter = -1;
 CorpseRadius = 0f;
 CorpseShift = 1.5f;
 CorpseHeight = 0.3f;
 Keys = 0;
 WeaponsOwned = 0;
 Weapon = -1;
 Cooldown = 0;
 for (int i = 0; i < Ammo.Length; i++) Ammo[i] = 0;
 Input = Shooter98SimInput.None;
 PrevButtons = 0;
 LastDamageTick = -1;
 LastAttacker = -1;
 AiState = AiTicks = AiA = AiB = 0;
 AiTarget = -1;
 AiX = AiZ = 0f;
 AiAttackWait = 0;
 AiHurtTick = -1;
 for (int i = 0; i < AiPath.Length; i++) AiPath[i] = 0;
 AiPathLen = AiPathPos = AiRepath = AiPathFails = AiSearches = 0;
 AiPathGoal = -1;
 AiPartial = -1;
 AiStuck = AiSide = AiBlocked = 0;
 AiAnchorX = AiAnchorZ = 0f;
 AiStrafe = 0;
 }

 /// <summary>
 /// An actor counts as alive only while its slot is active and the dead bit is clear, so an
 /// inactive slot is never alive whatever its flags say.
 /// </summary>
 public bool Alive => Active && (Flags & FlagDead) == 0;
 /// <summary>
 /// True when any bit of the argument is set, so Has(FlagPlayer | FlagDead) is true for a living
 /// player as well as for any dead actor.
 /// </summary>
 public bool Has(int flag) => (Flags & flag) != 0;
 }
}
