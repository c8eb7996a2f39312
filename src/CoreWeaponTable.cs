/*
 * Defines the four-weapon arsenal for the Shooter98 simulation and installs it. Fill stores a
 * fresh array from Create in the sim, sets the weapon switch time and writes the ammo caps into
 * sim.AmmoCap, indexed by the ammo type constants. Other code selects a weapon by its id, which is
 * its position in that array, so the id constants and the array order must match.
 */
using System;

namespace InternetCafeIdle
{
    // The shooter arsenal: weapon definitions, ammo caps and the fire effect
    // ids read on the Unity side. Cooldowns and switch time are in ticks.
    public static class CoreWeaponTable
    {
        /// <summary>
        /// Weapon ids are positions in the array from Create, so Pistol to Launcher must stay 0 to
        /// 3 in the same order, and Count must equal the array length.
        /// </summary>
        public const int Pistol = 0;
        public const int Shotgun = 1;
        public const int Rifle = 2;
        public const int Launcher = 3;
        public const int Count = 4;

        /// <summary>
        /// Ammo type ids index sim.AmmoCap; Fill writes only indices 0 to 2.
        /// </summary>
        public const int AmmoShells = 0;
        public const int AmmoCells = 1;
        public const int AmmoRockets = 2;

        public const int ShellCap = 50;
        public const int CellCap = 200;
        public const int RocketCap = 25;

        public const int ScoutHealth = 60;
        public const int CarrierHealth = 300;

        public const int FxPistol = 1;
        public const int FxShotgun = 2;
        public const int FxRifle = 3;
        public const int FxLauncher = 4;

        public const int SwitchTicks = 19;

        /// <summary>
        /// Fill assumes sim.AmmoCap already exists with at least three slots.
        /// </summary>
        public static void Fill(Shooter98Sim sim)
        {
            // Create builds new definitions on each call, so each sim gets its own array.
            sim.Weapons = Create();
            sim.Config.WeaponSwitchTicks = SwitchTicks;
            sim.AmmoCap[AmmoShells] = ShellCap;
            sim.AmmoCap[AmmoCells] = CellCap;
            sim.AmmoCap[AmmoRockets] = RocketCap;
        }

        public static Shooter98WeaponDef[] Create()
        {
            return new[]
            {
                new Shooter98WeaponDef
                {
                    // The pistol has AmmoType -1 and AmmoPerShot 0, so it is the only weapon tied
                    // to no ammo cap slot.
                    Projectile = false, AmmoType = -1, AmmoPerShot = 0, CooldownTicks = 14,
                    Pellets = 1, Spread = 0.006f, Damage = 10, DamageRandom = 8, Range = 64f,
                    Knockback = 0.02f, Fx = FxPistol
                },
                new Shooter98WeaponDef
                {
                    Projectile = false, AmmoType = AmmoShells, AmmoPerShot = 1, CooldownTicks = 30,
                    Pellets = 7, Spread = 0.1f, Damage = 5, DamageRandom = 5, Range = 48f,
                    Knockback = 0.02f, Fx = FxShotgun
                },
                new Shooter98WeaponDef
                {
                    Projectile = true, AmmoType = AmmoCells, AmmoPerShot = 1, CooldownTicks = 5,
                    Pellets = 1, Spread = 0.015f, Damage = 8, DamageRandom = 8, Range = 64f,
                    ProjectileSpeed = 32f, ProjectileRadius = 0.12f, ProjectileLifeTicks = 70,
                    Knockback = 0.01f, Fx = FxRifle
                },
                new Shooter98WeaponDef
                {
                    Projectile = true, AmmoType = AmmoRockets, AmmoPerShot = 1, CooldownTicks = 25,
                    Pellets = 1, Spread = 0f, Damage = 100, DamageRandom = 30, Range = 64f,
                    ProjectileSpeed = 20f, ProjectileRadius = 0.15f, ProjectileLifeTicks = 175,
                    SplashDamage = 100, SplashRadius = 3.5f, SelfSplash = true,
                    Knockback = 0.04f, Fx = FxLauncher
                },
            };
        }

        // The HUD kind the player sees for a weapon.
        public static int HudAmmoKind(int weapon)
        {
            // Ids outside 0 to Count-1 fall back to Pistol: 5 or -1 gives 0, while 2 stays 2.
            return weapon >= 0 && weapon < Count ? weapon : CoreWeaponTable.Pistol;
        }
    }
}
