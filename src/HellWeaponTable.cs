using System;

namespace InternetCafeIdle
{
	/// <summary>Weapon slots, ammo caps, effect IDs and weapon definitions, fixed as constants.
	/// </summary>
	public static class HellWeaponTable
	{
		/// <summary>Fixed weapon slots.</summary>
		public const int Pistol = 0, PumpGun = 1, Riveter = 2, Count = 3;

		/// <summary>Inventory ammo slot indexes. 0=Ammo[0] shells, 1=Ammo[1] rivets.</summary>
		public const int AmmoShells = 0, AmmoRivets = 1;
		/// <summary>
		/// Caps are written to sim.AmmoCap at the AmmoShells and AmmoRivets indexes.
		/// </summary>
		public const int ShellCap = 50, RivetCap = 200;

		/// <summary>Effect IDs per weapon.</summary>
		public const int FxPistol = 1, FxPumpGun = 2, FxRiveter = 3;

		/// <summary>Weapon switch time in fixed-step ticks (about 0.55s).</summary>
		public const int SwitchTicks = 19;

		/// <summary>
		/// Order must match the slot constants Pistol, PumpGun and Riveter.
		/// </summary>
		public static readonly string[] Ids = { "pistol", "pumpgun", "riveter" };

		/// <summary>Installs the weapon table if missing and sets the switch time and ammo caps.</summary>
		public static void Fill(Shooter98Sim sim)
		{
			// An existing table with at least Count entries is kept as it is, but the switch time
			// and caps are always overwritten.
			if (sim.Weapons == null || sim.Weapons.Length < Count)
			{
				sim.Weapons = Create();
			}
			sim.Config.WeaponSwitchTicks = SwitchTicks;
			sim.AmmoCap[AmmoShells] = ShellCap;
			sim.AmmoCap[AmmoRivets] = RivetCap;
		}

		/// <summary>The three weapon definitions.</summary>
		public static Shooter98WeaponDef[] Create()
		{
			// Array index equals the slot constant. HitWall and HitActor events carry these IDs 0
			// to 2 as Arg.
			return new[]
			{
				// pistol: hitscan, no ammo, 40m
				new Shooter98WeaponDef { Projectile = false, AmmoType = -1, AmmoPerShot = 0, CooldownTicks = 15,
					Pellets = 1, Spread = 0.006f, Damage = 9, DamageRandom = 5, Range = 40f, Knockback = 0.02f, Fx = FxPistol },
				// pump gun: 8 pellets in a wide cone, 28m
				new Shooter98WeaponDef { Projectile = false, AmmoType = AmmoShells, AmmoPerShot = 1, CooldownTicks = 36,
					Pellets = 8, Spread = 0.10f, Damage = 5, DamageRandom = 3, Range = 28f, Knockback = 0.02f, Fx = FxPumpGun },
				// riveter: rapid fire, 40m
				new Shooter98WeaponDef { Projectile = false, AmmoType = AmmoRivets, AmmoPerShot = 1, CooldownTicks = 5,
					Pellets = 1, Spread = 0.022f, Damage = 8, DamageRandom = 4, Range = 40f, Knockback = 0.01f, Fx = FxRiveter }
			};
		}

		/// <summary>Hell weapon loadout. StartOwned=pistol, pump gun/riveter are pickups. FireSound are sound keys.</summary>
		public static Shooter98GameWeaponSlot[] Loadout()
		{
			return new[]
			{
				new Shooter98GameWeaponSlot { Weapon = Pistol, Id = Ids[Pistol], StartOwned = true, FireSound = "hell_pistol_fire" },
				new Shooter98GameWeaponSlot { Weapon = PumpGun, Id = Ids[PumpGun], FireSound = "hell_pumpgun_fire", PickupKey = "hell.msg.weapon_pumpgun" },
				new Shooter98GameWeaponSlot { Weapon = Riveter, Id = Ids[Riveter], FireSound = "hell_riveter_fire", PickupKey = "hell.msg.weapon_riveter" }
			};
		}

		/// <summary>HUD ammo kind of a weapon: 0 = none, 1 = shells, 2 = rivets.</summary>
		public static int HudAmmoKind(int weapon)
		{
			// The HUD kind equals the ammo slot plus 1.
			switch (weapon)
			{
			case Riveter: return 2;
			case PumpGun: return 1;
			default: return 0;
			}
		}

		/// <summary>Approximate nominal damage per ammo unit = Pellets * (Damage + DamageRandom/2) / AmmoPerShot of the first weapon using that ammo.
		/// For diagnostics only; does not change gameplay values.</summary>
		public static float NominalDamagePerAmmo(Shooter98WeaponDef[] table, int type)
		{
			for (int w = 0; w < table.Length; w++)
			{
				var d = table[w];
				if (d != null && d.AmmoType == type && d.AmmoPerShot > 0)
				{
					// Pump gun gives 8 × (5 + 1.5) / 1 = 52; riveter gives 1 × (8 + 2) / 1 = 10.
					// The pistol's AmmoPerShot of 0 is filtered out before this division.
					return d.Pellets * (d.Damage + d.DamageRandom * 0.5f) / d.AmmoPerShot;
				}
			}
			return 0f;
		}
	}
}
