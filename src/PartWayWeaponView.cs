/*
 * Gathers the weapon art behind one object: view models, muzzle flashes and impact bursts, and
 * pickup sprites, all built from a single palette and a shared weapon atlas. Frame-level draw
 * calls forward to these parts. DrawViewWeapon chooses a pose from switch, fire or idle timing,
 * draws the model, and then draws the flash with the same view transform.
 */
using UnityEngine;

namespace InternetCafeIdle {
public sealed class PartWayWeaponView
{
	public readonly PartWayWeaponModel[] Models;
	public readonly PartWayWeaponFx Fx;
	public readonly PartWayPickupArt Pickups;
	private readonly PartWayPalette pal;

	public PartWayWeaponView(PartWayPalette palette)
	{
		pal = palette;
		Shooter98Texture weaponAtlas = PartWayWeaponAtlas.Build(palette);
		// Model indices line up with the weapon table's Sidearm and Carbine constants, since slots
		// index this array directly.
		Models = new[]
		{
			PartWayWeapons.Sidearm(palette, weaponAtlas),
			PartWayWeapons.Carbine(palette, weaponAtlas)
		};
		Fx = new PartWayWeaponFx(palette);
		Pickups = new PartWayPickupArt(palette, weaponAtlas, Models);
	}

	public void DrawPickups(Shooter98GameFrame f)
	{
		Pickups.DrawAll(f.Renderer, f.World.Sim, f.World.Level);
	}

	public void DrawEffects(Shooter98GameFrame f)
	{
		Fx.DrawBursts(f.Renderer, f.World.Sim.Tick);
	}

	public void DrawViewWeapon(Shooter98GameFrame f)
	{
		Shooter98Level lv = f.World.Level;
		DrawViewWeapon(f.Renderer, f.WeaponSlot, f.PrevWeaponSlot, f.FireTick, f.SwitchTick, f.BobTick, f.PoseTick,
			lv.LightAt(f.Camera.X, f.Camera.Z, 2));
	}

	/// An invalid slot draws nothing. During a switch the first half lowers the outgoing
	/// weapon and the second half raises the new one
	public void DrawViewWeapon(Shooter98Renderer r, int slot, int prevSlot, int fireTick, int switchTick, int bobTick, int poseTick, int sectorLight)
	{
		int interval = 4;
		PartWayWeaponFrame f;
		if (switchTick >= 0 && switchTick < 2 * interval)
		{
			if (switchTick < interval && prevSlot >= 0 && prevSlot < Models.Length)
			{
				slot = prevSlot;
				// The outgoing weapon lowers over ticks 0–3.
				f = Models[slot].LowerFrame(switchTick);
			}
			else
			{
				// Reverses the lowering: switchTick 4 gives LowerFrame(3) and 7 gives
				// LowerFrame(0). With no valid previous slot, early ticks also land here, so tick
				// 2 gives LowerFrame(5).
				f = Models[Mathf.Clamp(slot, 0, Models.Length - 1)].LowerFrame(2 * interval - 1 - switchTick);
			}
		}
		else
		{
			f = slot >= 0 && slot < Models.Length
				? (fireTick >= 0 && fireTick < Models[slot].Fire.Length ? Models[slot].Fire[fireTick] : Models[slot].IdleFrame(poseTick))
				: default;
		}
		// An invalid slot still returns here, even after a frame was picked from the clamped
		// model.
		if (slot < 0 || slot >= Models.Length) return;
		PartWayWeaponModel w = Models[slot];
		Shooter98Xform view = w.ViewXform(in f, bobTick);
		int light = PartWayWeaponModel.ViewLight(sectorLight, in f, pal.Palette.MaxLevel);
		r.DrawViewModel(w.Model, f.Pose, in view, light, 0);
		// DrawViewFlash draws nothing unless f.Flash is 0–2.
		Fx.DrawViewFlash(r.Raster, w, in view, f.Flash);
	}
}
}
