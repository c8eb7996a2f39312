/*
 * Small shared simulation types: a seeded random generator, a mixing hash for state checks,
 * per-tick actor input, a fixed-capacity event queue, and the weapon and config tuning values.
 */
using System;

namespace InternetCafeIdle
{
    public struct Shooter98Rng
    {
        public ulong State;

        /// <summary>
        /// The SplitMix64 finalizer spreads any seed over all 64 bits. A zero result is replaced
        /// because the xorshift step would stay at zero forever.
        /// </summary>
        public void Seed(ulong seed)
        {
            ulong z = seed + 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            State = z != 0 ? z : 0x2545F4914F6CDD1DUL;
        }

        /// <summary>
        /// This is an xorshift64* step that returns the top 32 bits of the multiplied state.
        /// </summary>
        public uint NextU32()
        {
            ulong x = State;
            x ^= x >> 12; x ^= x << 25; x ^= x >> 27;
            State = x;
            return (uint)((x * 0x2545F4914F6CDD1DUL) >> 32);
        }

        /// <summary>
        /// The value is mapped into [0, n) by multiply and shift rather than modulo; for example,
        /// NextU32 = 2^31 with n = 1000 gives 500.
        /// </summary>
        public int Next(int n) => (int)(((ulong)NextU32() * (uint)n) >> 32);

        /// <summary>
        /// The top 24 bits become a float in [0, 1) in steps of 2^-24.
        /// </summary>
        public float NextFloat() => (NextU32() >> 8) * (1f / (1 << 24));
        public float NextSigned() => NextFloat() * 2f - 1f;
    }

    public struct Shooter98Hash
    {
        public ulong Value;

        /// <summary>
        /// This starts from the 64-bit FNV offset basis. Add multiplies by the FNV prime, then
        /// mixes further.
        /// </summary>
        public static Shooter98Hash Start() => new Shooter98Hash { Value = 14695981039346656037UL };

        public void Add(int v)
        {
            ulong x = Value ^ (uint)v;
            x *= 1099511628211UL;
            x ^= x >> 29;
            x *= 0x9E3779B97F4A7C15UL;
            Value = x ^ (x >> 32);
        }

        /// <summary>
        /// The low half is added first, then the high half.
        /// </summary>
        public void Add(ulong v) { Add((int)v); Add((int)(v >> 32)); }
        public void Add(bool v) => Add(v ? 1 : 0);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        struct Shooter98FloatBits { [System.Runtime.InteropServices.FieldOffset(0)] public float F; [System.Runtime.InteropServices.FieldOffset(0)] public int I; }

        /// <summary>
        /// The float's exact bit pattern is hashed through the overlapping fields, so 0f and -0f
        /// hash differently.
        /// </summary>
        public void Add(float v) { var b = new Shooter98FloatBits { F = v }; Add(b.I); }
    }

    public struct Shooter98SimInput
    {
        public const byte Fire = 1 << 0;
        public const byte Alt = 1 << 1;
        public const byte Use = 1 << 2;
        public const byte Run = 1 << 3;

        public short Forward;
        public short Strafe;
        public short Turn;
        public bool AbsoluteYaw;
        public float Yaw;
        public byte Buttons;
        public sbyte WeaponSelect;

        /// <summary>
        /// WeaponSelect -1 is the value Run writes when it is not requesting a weapon.
        /// </summary>
        public static Shooter98SimInput None => new Shooter98SimInput { WeaponSelect = -1 };
    }

    public sealed class Shooter98EventQueue
    {
        public readonly Shooter98SimEvent[] Items;
        public int Count;
        public int Dropped;

        public Shooter98EventQueue(int capacity) { Items = new Shooter98SimEvent[capacity]; }

        public void Clear() { Count = 0; Dropped = 0; }

        /// <summary>
        /// When the queue is full, the event is discarded and counted in Dropped until Clear.
        /// </summary>
        public void Push(Shooter98EventKind kind, int actor, int other, int arg, float x, float y, float z)
        {
            if (Count >= Items.Length) { Dropped++; return; }
            ref Shooter98SimEvent e = ref Items[Count++];
            e.Kind = kind; e.Actor = actor; e.Other = other; e.Arg = arg; e.X = x; e.Y = y; e.Z = z;
        }
    }

    public struct Shooter98Action
    {
        public Shooter98ActionKind Kind;
        public int Arg;
        public Shooter98Action(Shooter98ActionKind kind, int arg) { Kind = kind; Arg = arg; }
    }

    public sealed class Shooter98WeaponDef
    {
        /// <summary>
        /// AmmoType below zero means the AI's readiness check needs no ammo.
        /// </summary>
        public int AmmoType = -1;
        public int AmmoPerShot = 1;
        public int CooldownTicks = 10;
        public int Pellets = 1;
        public bool Projectile;
        public int Damage = 10;
        public int DamageRandom;
        public float Range = 64f;
        public float Spread;
        public float ProjectileSpeed = 20f;
        public float ProjectileRadius = 0.1f;
        public int ProjectileLifeTicks = 350;
        public float ProjectileGravity;
        public int SplashDamage;
        public float SplashRadius;
        public bool SelfSplash = true;
        public float Knockback = 0.02f;
        public int AltWeapon = -1;
        public int Fx;
    }

    public sealed class Shooter98SimConfig
    {
        /// <summary>
        /// This is the number of ticks per simulated second, and Dt is the length of one tick.
        /// </summary>
        public const int TickRate = 35;
        public const float Dt = 1f / TickRate;
        public const int AmmoTypes = 8;
        public const int MaxWeapons = 32;
        public const int Counters = 8;

        public int MaxActors = 128;
        public int MaxProjectiles = 256;
        public int MaxPickups = 256;
        public int MaxEvents = 512;

        public int MoveAccelTicks;
        public int MoveStopTicks;
        public int TurnRampTicks;

        public float StepHeight = 0.6f;
        public float Gravity = 16f;
        public float MaxFallSpeed = 30f;
        public float MaxBodySpeed = 40f;
        public float UseRange = 1f;
        public float KnockDecay = 0.82f;
        public float LandEventSpeed = 6f;
        public int WeaponSwitchTicks = 8;
        public bool UpdateLevel = true;
    }
}
