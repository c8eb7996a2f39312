/*
 * Builds the muzzle-flash and impact-burst sprites from the palette once, at construction, and
 * then draws them. Flash textures come in two kinds with three frames each, and each one's opaque
 * bounding box is recorded so DrawViewFlash can keep the flash off the crosshair and report where
 * it landed. Hit events reach the burst pool through Observe or OnEvent. The pool is a 32-slot
 * ring that overwrites its oldest entry. DrawBursts ages each burst against the sim tick it is
 * given, draws it as a billboard and frees it once it has expired.
 */
using UnityEngine;

namespace InternetCafeIdle {
public sealed class PartWayWeaponFx
{
	public const int BurstSpark = 0;
	public const int BurstDust = 1;
	public const float SparkSize = 0.45f;
	public const float DustSize = 0.55f;
	public const int CrossHalf = 7;
	public const int CrossGap = 2;

	/// <summary>
	/// Indexed [kind][frame]. Kind 0 is built with jet 0.1 and kind 1 with jet 0.5. DrawViewFlash
	/// reaches them through the weapon's FlashKind minus one.
	/// </summary>
	public readonly Shooter98Texture[][] Flash = new Shooter98Texture[2][] { new Shooter98Texture[3], new Shooter98Texture[3] };
	public readonly Shooter98Texture[][] Burst3 = new Shooter98Texture[2][] { new Shooter98Texture[3], new Shooter98Texture[3] };
	/// <summary>
	/// Screen rectangle of the opaque part of the last flash drawn, after any crosshair push.
	/// </summary>
	public int LastFlashX, LastFlashY, LastFlashW, LastFlashH;

	/// <summary>
	/// Per-texture opaque bounds, inclusive, in texture pixels, found by the constructor's scan.
	/// </summary>
	private readonly int[][] flashTop = new int[2][] { new int[3], new int[3] };
	private readonly int[][] flashLeft = new int[2][] { new int[3], new int[3] };
	private readonly int[][] flashRight = new int[2][] { new int[3], new int[3] };
	private readonly int[][] flashBottom = new int[2][] { new int[3], new int[3] };

	/// <summary>
	/// Burst slots are free when Kind is -1. `next` is the slot the next event overwrites, whether
	/// it is free or not.
	/// </summary>
	private const int Pool = 32;
	private readonly Burst[] bursts = new Burst[Pool];
	private int next;

	public PartWayWeaponFx(PartWayPalette p)
	{
		Clear();

		float[][] shapes = { Spikes(1), Spikes(2), Spikes(3) };
		float[] pSize = { 13f, 10.5f, 8f };
		float[] pSize2 = { 19f, 15.5f, 11f };
		for (int i = 0; i < 3; ++i)
		{
			Flash[0][i] = Star(p, 34, 28, pSize[i], shapes[i], i, 0.1f);
			Flash[1][i] = Star(p, 46, 46, pSize2[i], shapes[i], i, 0.5f);
		}
		for (int k = 0; k < 2; ++k)
			for (int j = 0; j < 3; ++j)
			{
				Shooter98Texture t = Flash[k][j];
				// Start from inverted bounds so the first texel that isn't 255 sets all four. A
				// texture with no such texel keeps top = Height and bottom = -1.
				int top = t.Height; int left = t.Width; int bottom = -1; int right = -1;
				for (int y = 0; y < t.Height; ++y)
					for (int x = 0; x < t.Width; ++x)
						if (t.Texels[y * t.Width + x] != 255)
						{
							if (y < top) top = y;
							if (y > bottom) bottom = y;
							if (x < left) left = x;
							if (x > right) right = x;
						}
				flashTop[k][j] = top; flashBottom[k][j] = bottom; flashLeft[k][j] = left; flashRight[k][j] = right;
			}

		// the impact burst cells: a bright diamond core with a paler ring, then scattering sparks
		string[][] cells = {
			new string[8] { "........", "...cc...", "..cbbc..", ".cbaabc.", ".cbaabc.", "..cbbc..", "...cc...", "........" },
			new string[8] { "c..c..c.", ".c.bb.c.", "..b..b..", "cb.aa.bc", "cb.aa.bc", "..b..b..", ".c.bb.c.", "c..c..c." },
			new string[8] { "c......c", "........", "..c..c..", "...bb...", "...bb...", "..c..c..", "........", "c......c" }
		};
		// keys[0] is for BurstSpark and keys[1] for BurstDust. Cell letters 'a', 'b' and 'c' pick
		// index 0, 1 and 2.
		byte[][] keys = { new[] { p.Be(0), p.Lamp, p.O(0) }, new[] { p.Be(1), p.Be(3), p.Br(3) } };
		for (int k = 0; k < 2; ++k)
			for (int j = 0; j < 3; ++j)
			{
				Shooter98Texture t = new Shooter98Texture(8, 8, 255);
				for (int y = 0; y < 8; ++y)
					for (int x = 0; x < 8; ++x)
					{
						char c = cells[j][y][x];
						if (c != '.') t.Set(x, y, keys[k][c - 'a']);
					}
				t.RefreshKey();
				Burst3[k][j] = t;
			}
	}

	/// 16 factors on the radius per pattern, one per angular sector
	static float[] Spikes(int pattern)
	{
		switch (pattern)
		{
			case 1: return new[] { 1f, 0.62f, 0.85f, 0.58f, 0.95f, 0.6f, 0.8f, 0.55f, 1f, 0.65f, 0.9f, 0.57f, 0.82f, 0.6f, 0.95f, 0.64f };
			case 2: return new[] { 0.7f, 0.95f, 0.6f, 0.85f, 0.58f, 1f, 0.62f, 0.8f, 0.7f, 0.9f, 0.56f, 0.88f, 0.6f, 1f, 0.66f, 0.8f };
			default: return new[] { 0.9f, 0.6f, 1f, 0.55f, 0.8f, 0.7f, 0.95f, 0.58f, 0.85f, 0.62f, 1f, 0.6f, 0.78f, 0.7f, 0.9f, 0.55f };
		}
	}

	/// A flash is a dithered star: a bright core, a lamp-coloured middle and an orange rim,
	/// squashed upward by `jet` and shaped by the spike pattern
	static Shooter98Texture Star(PartWayPalette p, int w, int h, float radius, float[] spikes, int frame, float jet)
	{
		Shooter98Texture t = new Shooter98Texture(w, h, 255);
		float cx = (w - 1) * 0.5f;
		// The jet flash sits lower (0.62 of the height), which leaves room above for the upward
		// stretch.
		float cy = (h - 1) * (jet > 0.3f ? 0.62f : 0.5f);
		for (int y = 0; y < h; ++y)
			for (int x = 0; x < w; ++x)
			{
				float dx = x - cx;
				float dy = y - cy;
				// Offsets above the centre shrink, so the shape reaches farther upward. With jet
				// 0.5 the factor is 1 - 0.5*0.45 = 0.775.
				if (dy < 0f) dy *= 1f - jet * SparkSize;
				double ang = System.Math.Atan2(dy, dx);
				// Maps the angle to one of 16 sectors, with sector 0 centred on +x. For example,
				// ang = 0 gives floor(16.5) % 16 = 0, and ang = ±π gives 8.
				float f = spikes[(int)System.Math.Floor((ang / (System.Math.PI * 2.0) + 1.0) * 16.0 + 0.5) % 16];
				// A normalised distance: below 1 lies inside the spiky outline, and anything else
				// stays transparent.
				float equiv = Mathf.Sqrt(dx * dx + dy * dy) / (radius * f);
				if (equiv >= 1f) continue;

				// The dither threshold shifts the band edges pixel by pixel so the colour rings
				// interleave.
				float nudge = (Shooter98Dither.Threshold(x, y) / 16f - 0.5f) * 0.22f;
				equiv += nudge;

				// The core edge is 0.36 for frame 0, 0.32 for frame 1 and 0.28 for frame 2, so the
				// bright core shrinks over the frames. Lamp runs to 0.55, O(0) to 0.8, and O(2)
				// fills the rim.
				byte key = equiv < 0.28f + (2- frame) * 0.04f ? p.Be(0) : equiv < DustSize ? p.Lamp : equiv < 0.8f ? p.O(0) : p.O(2);
				t.Set(x, y, key);
			}
		t.RefreshKey();
		return t;
	}

	/// The muzzle flash, centred on the weapon's muzzle point projected into the view
	public void DrawViewFlash(Shooter98Raster raster, PartWayWeaponModel w, in Shooter98Xform objectToView, int frame)
	{
		if (frame < 0 || frame >= 3 || w.FlashKind < 1)
		{
			return;
		}
		Dunk98Vec3 mp = objectToView.Point(w.Muzzle);
		// Points nearer than 0.05 in depth are not projected.
		if (mp.Z < 0.05f)
		{
			return;
		}
		int sx = (int)(raster.CenterX + raster.Focal * mp.X / mp.Z);
		// Screen y grows downward, so view Y is subtracted from the horizon row.
		int sy = (int)(raster.HorizonY - raster.Focal * mp.Y / mp.Z);
		int flashKindIndex = w.FlashKind - 1;

		Shooter98Texture tex = Flash[flashKindIndex][frame];
		int dx = sx - tex.Width / 2;
		// Kind 2 is anchored three quarters of the way down its texture, so most of it rises above
		// the muzzle.
		int dy = sy - (w.FlashKind == 2 ? tex.Height * 3 / 4 : tex.Height / 2);
		// keep the flash clear of the crosshair: if it would overlap, push it down below it
		int cx = (int)raster.CenterX, cy = (int)raster.HorizonY;
		// With CrossHalf 7 and CrossGap 2 this is 10. The opaque top may not sit above cy + 10
		// while the box overlaps the crosshair's ±7 square.
		int dead = CrossHalf + CrossGap + 1;
		if (dy + flashTop[flashKindIndex][frame] < cy + dead && dx + flashRight[flashKindIndex][frame] >= cx - CrossHalf && dx + flashLeft[flashKindIndex][frame] <= cx + CrossHalf && dy + flashBottom[flashKindIndex][frame] >= cy - CrossHalf)
		{
			// Moves the opaque top to exactly cy + 10. For example, a top at cy - 5 pushes the
			// flash down by 15.
			dy += (cy + dead) - (dy + flashTop[flashKindIndex][frame]);
		}
		LastFlashX = dx + flashLeft[flashKindIndex][frame];
		LastFlashY = dy + flashTop[flashKindIndex][frame];
		LastFlashW = flashRight[flashKindIndex][frame] - flashLeft[flashKindIndex][frame] + 1;
		LastFlashH = flashBottom[flashKindIndex][frame] - flashTop[flashKindIndex][frame] + 1;
		raster.Blit(tex, dx, dy, 1, false, -1, false);
	}

	public void Clear()
	{
		for (int i = 0; i < Pool; ++i)
		{
			bursts[i].Kind = -1;
		}
		next = 0;
	}

	/// Wall hits start a spark burst, actor hits a dust burst
	public void OnEvent(in Shooter98SimEvent e, int tick)
	{
		// Only wall and actor hits with Arg 0 or 1 become bursts.
		if ((e.Kind != Shooter98EventKind.HitWall && e.Kind != Shooter98EventKind.HitActor) || e.Arg < 0 || e.Arg > 1)
		{
			return;
		}
		ref Burst b = ref bursts[next];
		next = (next + 1) % Pool;
		// Actor hits give kind 1 (BurstDust) and wall hits give kind 0 (BurstSpark), which also
		// index Burst3.
		b.Kind = e.Kind == Shooter98EventKind.HitActor ? 1 : 0;
		b.Start = tick;
		b.X = e.X; b.Y = e.Y; b.Z = e.Z;
	}

	public void Observe(Shooter98Sim sim)
	{
		for (int i = 0; i < sim.Events.Count; ++i)
		{
			// Every event is stamped with the sim's current tick, which DrawBursts later compares
			// with the tick it is passed.
			OnEvent(sim.Events.Items[i], sim.Tick);
		}
	}

	public int DrawBursts(Shooter98Renderer r, int simTick)
	{
		int drawn = 0;
		Shooter98Camera cam = r.Camera;
		for (int i = 0; i < Pool; ++i)
		{
			ref Burst b = ref bursts[i];
			if (b.Kind < 0) continue;
			// Frame 0 covers elapsed ticks 0–2, frame 1 covers 3–4 and frame 2 covers 5–6. At 7
			// ticks, 105/35 = 3, and the slot is freed. A negative elapsed time skips the burst
			// without freeing it.
			int frame = (simTick - b.Start) * 15 / 35;
			if (frame < 0 || frame >= 3)
			{
				if (frame >= 3) b.Kind = -1;
				continue;
			}

			float dx = cam.X - b.X, dz = cam.Z - b.Z;
			float d = Mathf.Sqrt(dx * dx + dz * dz);
			const float nearen = 0.25f;
			float px = b.X, pz = b.Z;
			// Beyond 0.75 units, moves the sprite 0.25 units toward the camera in the XZ plane.
			if (d > nearen + 0.5f) { px += dx / d * nearen; pz += dz / d * nearen; }

			float size = b.Kind == BurstDust ? DustSize : SparkSize;
			// Lowers the billboard by half its size from the hit's Y.
			r.DrawEffectBillboard(Burst3[b.Kind][frame], px, b.Y - size * 0.5f, pz, size, size, 0, 2, false, false);
			++drawn;
		}
		return drawn;
	}

	private struct Burst
	{
		public int Kind;
		public int Start;
		public float X, Y, Z;
	}
}
}
