namespace InternetCafeIdle
{
	/// <summary>Weapon presentation for the Game layer: the view models, effects and pickup art of the
	/// three FLAW weapons. The game definition calls DrawPickups/DrawEffects/DrawViewWeapon.</summary>
	public sealed class FlawWeaponView
	{
		public readonly PartWayWeaponModel[] Models; // [Handbow, Twinbore, Mortar], FlawWeaponTable slot order
		public readonly FlawWeaponFx Fx;
		public readonly FlawPickupArt Pickups;
		readonly FlawPalette pal;

		public FlawWeaponView(FlawPalette palette)
		{
			pal = palette;
			var atlas = FlawWeaponAtlas.Build(palette);
			Models = new[] { FlawWeapons.Bow(palette, atlas), FlawWeapons.Twinbore(palette, atlas), FlawWeapons.Mortar(palette, atlas) };
			Fx = new FlawWeaponFx(palette);
			// The pickups take the models, so they are built after them.
			Pickups = new FlawPickupArt(palette, atlas, Models);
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

		/// <summary>
		/// The held weapon: a switch lowers the previous weapon over 4 ticks, then raises the new
		/// one; otherwise the fire frame, or the idle frame once fireTick is past them.
		/// </summary>
		public void DrawViewWeapon(Shooter98GameFrame f)
		{
			int slot = f.WeaponSlot;
			PartWayWeaponFrame frame;
			int half = 4;
			if (f.SwitchTick >= 0 && f.SwitchTick < half * 2)
			{
				if (f.SwitchTick < half && f.PrevWeaponSlot >= 0 && f.PrevWeaponSlot < Models.Length)
				{
					slot = f.PrevWeaponSlot;
					frame = Models[slot].LowerFrame(f.SwitchTick);
				}
				else
				{
					frame = Models[System.Math.Max(0, System.Math.Min(Models.Length - 1, slot))].LowerFrame(half * 2 - 1 - f.SwitchTick);
				}
			}
			else
			{
				frame = slot >= 0 && slot < Models.Length
					? (f.FireTick >= 0 && f.FireTick < Models[slot].Fire.Length ? Models[slot].Fire[f.FireTick] : Models[slot].IdleFrame(f.PoseTick))
					: default(PartWayWeaponFrame);
			}
			if (slot < 0 || slot >= Models.Length)
			{
				return; // no weapon held
			}
			PartWayWeaponModel model = Models[slot];
			var view = model.ViewXform(frame, f.BobTick);
			int light = PartWayWeaponModel.ViewLight(f.World.Level.LightAt(f.Camera.X, f.Camera.Z, 2), frame, pal.Palette.MaxLevel);
			f.Renderer.DrawViewModel(model.Model, frame.Pose, view, light);
			Fx.DrawViewFlash(f.Renderer.Raster, model, view, frame.Flash);
		}
	}
}
