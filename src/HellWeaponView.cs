using System;

namespace InternetCafeIdle
{
	/// <summary>Weapon presentation for the Game layer — owns the view models, effects and pickup art for the three weapons.
	/// GameView just calls DrawPickups/DrawEffects/DrawViewWeapon.</summary>
	public sealed class HellWeaponView
	{
		public readonly PartWayWeaponModel[] Models; // [Pistol, PumpGun, Riveter] — HellWeaponTable constant order
		public readonly HellWeaponFx Fx;
		public readonly HellPickupArt Pickups;
		readonly HellPalette pal;

		public HellWeaponView(HellPalette palette)
		{
			pal = palette;
			// one atlas shared by the three models and the pickups
			var atlas = HellWeaponAtlas.Build(palette);
			// Order must match the HellWeaponTable slot constants, because slot numbers index this
			// array directly.
			Models = new[]
			{
				HellWeapons.Pistol(palette, atlas),
				HellWeapons.PumpGun(palette, atlas),
				HellWeapons.Riveter(palette, atlas)
			};
			Fx = new HellWeaponFx(palette);
			// Pickups takes Models, so it must be built after them.
			Pickups = new HellPickupArt(palette, atlas, Models);
		}

		public void DrawPickups(Shooter98GameFrame f)
		{
			Pickups.DrawAll(f.Renderer, f.World.Sim, f.World.Level);
		}

		public void DrawEffects(Shooter98GameFrame f)
		{
			Fx.DrawProjectiles(f.Renderer, f.World.Sim, f.PoseTick);
			Fx.DrawBursts(f.Renderer, f.World.Sim.Tick);
		}

		public void DrawViewWeapon(Shooter98GameFrame f)
		{
			var level = f.World.Level;
			DrawViewWeapon(f.Renderer, f.WeaponSlot, f.PrevWeaponSlot, f.FireTick, f.SwitchTick, f.BobTick, f.PoseTick,
				level.LightAt(f.Camera.X, f.Camera.Z, 2));
		}

		/// <summary>Draws the held weapon from explicit slot and timing values, with any renderer.</summary>
		public void DrawViewWeapon(Shooter98Renderer r, int slot, int prevSlot, int fireTick, int switchTick,
			int bobTick, int poseTick, int sectorLight)
		{
			PartWayWeaponFrame frame;
			// Each half of the switch lasts 4 ticks, so the animation covers switchTick 0 to 7.
			int holster = 4;
			PartWayWeaponModel model;
			if (switchTick >= 0 && switchTick < holster * 2)
			{
				// Switch animation: lower the previous weapon first, then raise the new weapon.
				if (switchTick < holster && prevSlot >= 0 && prevSlot < Models.Length)
				{
					slot = prevSlot;
					frame = Models[slot].LowerFrame(switchTick);
				}
				else
				{
					// Ticks 4 to 7 play LowerFrame(3 down to 0) in reverse to raise the weapon.
					// With an invalid prevSlot, ticks 0 to 3 land here as well, with values 7 down
					// to 4.
					frame = Models[Math.Max(0, Math.Min(Models.Length - 1, slot))].LowerFrame(holster * 2 - 1 - switchTick);
				}
			}
			else
			{
				// fireTick past the Fire frames falls back to the idle pose.
				frame = slot >= 0 && slot < Models.Length
					? (fireTick >= 0 && fireTick < Models[slot].Fire.Length ? Models[slot].Fire[fireTick] : Models[slot].IdleFrame(poseTick))
					: default(PartWayWeaponFrame);
			}
			// Checked after frame selection because slot may have been replaced by prevSlot.
			if (slot < 0 || slot >= Models.Length)
			{
				return; // no weapon held
			}
			model = Models[slot];
			var view = model.ViewXform(frame, bobTick);
			int light = PartWayWeaponModel.ViewLight(sectorLight, frame, pal.Palette.MaxLevel);
			r.DrawViewModel(model.Model, frame.Pose, view, light);
			// DrawViewFlash ignores frame.Flash values outside 0 to 2.
			Fx.DrawViewFlash(r.Raster, model, view, frame.Flash);
		}
	}
}
