namespace InternetCafeIdle
{
	/// <summary>Weapon slots, ammo caps, effect IDs and weapon definitions of FLAW, fixed as constants.
	/// </summary>
	public static class FlawWeaponTable
	{
		/// <summary>Fixed weapon slots, in the order of FlawWeapons.All and the view's models.</summary>
		public const int Handbow = 0, Twinbore = 1, Mortar = 2, Count = 3;

		/// <summary>Inventory ammo slot indexes: shells for the twinbore, embers for the mortar.</summary>
		public const int AmmoShells = 0, AmmoEmbers = 1;
		public const int ShellCap = 60, EmberCap = 30;

		/// <summary>Effect IDs per weapon.</summary>
		public const int FxHandbow = 1, FxTwinbore = 2, FxMortar = 3;

		/// <summary>Weapon switch time in fixed-step ticks (about 0.55s).</summary>
		public const int SwitchTicks = 19;

		public static readonly string[] Ids = { "handbow", "twinbore", "mortar" };

		/// <summary>Installs the weapon table and sets the switch time and ammo caps. FlawBrains.Setup adds the enemy weapons after it.</summary>
		public static void Fill(Shooter98Sim sim)
		{
			sim.Weapons = Create();
			sim.Config.WeaponSwitchTicks = SwitchTicks;
			sim.AmmoCap[AmmoShells] = ShellCap;
			sim.AmmoCap[AmmoEmbers] = EmberCap;
		}

		/// <summary>The three weapon definitions; index equals the slot constant.</summary>
		public static Shooter98WeaponDef[] Create()
		{
			return new[]
			{
				// handbow: one bolt, no ammo, 40m
				new Shooter98WeaponDef { Projectile = false, AmmoType = -1, AmmoPerShot = 0, CooldownTicks = 24,
					Pellets = 1, Spread = 0.004f, Damage = 14, DamageRandom = 6, Range = 40f, Knockback = 0.03f, Fx = FxHandbow },
				// twinbore: both barrels at once, two shells a shot, 26m
				new Shooter98WeaponDef { Projectile = false, AmmoType = AmmoShells, AmmoPerShot = 2, CooldownTicks = 40,
					Pellets = 14, Spread = 0.11f, Damage = 5, DamageRandom = 3, Range = 26f, Knockback = 0.03f, Fx = FxTwinbore },
				// mortar: a burning ember that bursts on impact
				new Shooter98WeaponDef { Projectile = true, AmmoType = AmmoEmbers, AmmoPerShot = 1, CooldownTicks = 28,
					Pellets = 1, Spread = 0.01f, Damage = 20, DamageRandom = 10, Range = 48f, ProjectileSpeed = 16f,
					ProjectileRadius = 0.25f, ProjectileLifeTicks = 105, SplashDamage = 60, SplashRadius = 2.5f,
					Knockback = 0.05f, Fx = FxMortar }
			};
		}

		/// <summary>FLAW's loadout: the handbow is owned from the start, the twinbore and the mortar are pickups.</summary>
		public static Shooter98GameWeaponSlot[] Loadout()
		{
			return new[]
			{
				new Shooter98GameWeaponSlot { Weapon = Handbow, Id = Ids[Handbow], StartOwned = true, FireSound = "flaw_handbow_fire" },
				new Shooter98GameWeaponSlot { Weapon = Twinbore, Id = Ids[Twinbore], FireSound = "flaw_twinbore_fire", PickupKey = "flaw.msg.weapon_twinbore" },
				new Shooter98GameWeaponSlot { Weapon = Mortar, Id = Ids[Mortar], FireSound = "flaw_mortar_fire", PickupKey = "flaw.msg.weapon_mortar" }
			};
		}
	}
}
