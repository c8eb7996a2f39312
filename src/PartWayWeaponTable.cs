/*
 * Defines the two player weapons: sidearm and carbine. Fill installs the weapon definitions, the
 * switch delay and the bolt cap into a sim. Loadout gives the matching slots, whose order and ids
 * follow the Sidearm and Carbine constants. The Fx values select the flash kind that
 * PartWayWeaponFx draws, where kind 2 is the upward-anchored one.
 */
namespace InternetCafeIdle {
public static class PartWayWeaponTable
{
	public const int Sidearm = 0;
	public const int Carbine = 1;
	public const int Count = 2;
	public const int AmmoBolts = 0;
	public const int BoltCap = 150;
	public const int StartBolts = 40;

	/// the weapon's muzzle flash kinds (0 none)
	public const int FxSidearm = 1;
	public const int FxCarbine = 2;

	/// The weapon switch delay
	public const int SwitchTicks = 19;

	public static void Fill(Shooter98Sim sim)
	{
		sim.Weapons = Create();
		sim.Config.WeaponSwitchTicks = SwitchTicks;
		sim.AmmoCap[AmmoBolts] = BoltCap;
	}

	public static Shooter98WeaponDef[] Create()
	{
		return new[]
		{
			new Shooter98WeaponDef { Projectile = false, AmmoType = -1, AmmoPerShot = 0, CooldownTicks = 14, Pellets = 1, Spread = 0.006f, Damage = 11, DamageRandom = 5, Range = 40f, Knockback = 0.02f, Fx = FxSidearm },
			new Shooter98WeaponDef { Projectile = false, AmmoType = AmmoBolts, AmmoPerShot = 1, CooldownTicks = 6, Pellets = 1, Spread = 0.02f, Damage = 9, DamageRandom = 5, Range = 48f, Knockback = 0.015f, Fx = FxCarbine },
		};
	}

	/// The stable ids and the loadout
	public static readonly string[] Ids = { "sidearm", "carbine" };
	public static Shooter98GameWeaponSlot[] Loadout()
	{
		return new[]
		{
			new Shooter98GameWeaponSlot { Weapon = Sidearm, Id = Ids[Sidearm], StartOwned = true, FireSound = "partway_sidearm_fire" },
			new Shooter98GameWeaponSlot { Weapon = Carbine, Id = Ids[Carbine], StartOwned = true, StartAmmo = StartBolts, FireSound = "partway_carbine_fire" },
		};
	}

	public static int HudAmmoKind(int weapon)
	{
		// Any weapon other than the carbine reports HUD ammo kind 0.
		return weapon == Carbine ? 1 : 0;
	}

	/// The average damage per unit of ammo of the first weapon that spends the given ammo type
	public static float NominalDamagePerAmmo(Shooter98WeaponDef[] table, int type)
	{
		for (int i = 0; i < table.Length; ++i)
		{
			Shooter98WeaponDef def = table[i];
			if (def != null && def.AmmoType == type && def.AmmoPerShot > 0)
			{
				// Uses the midpoint of the random damage. For the carbine this is 1 * (9 + 5 *
				// 0.5) / 1 = 11.5. The sidearm never matches because it spends no ammo, and 0 is
				// returned when nothing matches.
				return def.Pellets * (def.Damage + def.DamageRandom * 0.5f) / def.AmmoPerShot;
			}
		}
		return 0f;
	}
}
}
