using System;

namespace InternetCafeIdle
{
	/// <summary>Weapon visual feedback, owned by the Game layer: muzzle flashes, projectile billboards and impact bursts.
	/// The sim only publishes events; burst lifetimes and sprites are handled here.
	///</summary>
	public sealed class HellWeaponFx
	{
		/// <summary>
		/// BurstWall and BurstCinder must stay 0 and 1, because DrawBursts uses Kind directly as
		/// the row index into Spark.
		/// </summary>
		public const int BurstWall = 0, BurstCinder = 1, BurstSplat = 2, BurstAsh = 3;
		/// <summary>
		/// Bursts live in a ring of this size; once it is full, a new burst overwrites the oldest
		/// slot, even if that burst is still showing.
		/// </summary>
		const int Pool = 32;
		/// <summary>
		/// Row index is the model's FlashKind minus 1.
		/// </summary>
		public readonly Shooter98Texture[][] Flash = { new Shooter98Texture[3], new Shooter98Texture[3], new Shooter98Texture[3] }; // [type][frame]
		public readonly Shooter98Texture[][] Spark = { new Shooter98Texture[3], new Shooter98Texture[3] }; // [ember][frame]
		public readonly Shooter98Texture[] Splat = new Shooter98Texture[5];
		public readonly Shooter98Texture[] Ash = new Shooter98Texture[5];
		/// <summary>
		/// Indexed [fireball level][flicker frame]; the balls are 8, 10 and 12 px.
		/// </summary>
		public readonly Shooter98Texture[][] Ember = { new Shooter98Texture[2], new Shooter98Texture[2], new Shooter98Texture[2] };
		readonly Burst[] bursts = new Burst[Pool];
		int next;

		/// <summary>World size of impact sparks, splats and ash.</summary>
		public const float SparkSize = 0.45f, SplatSize = 1.1f, AshSize = 0.9f;
		public const float PuffMaxPx = 36f, SplatMaxPx = 56f;
		/// <summary>Projectile frame size by fireball level (0.34 / 0.40 / 0.50).</summary>
		public static readonly float[] EmberSize = { 0.34f, 0.40f, 0.50f };

		#region Art

		public HellWeaponFx(HellPalette p)
		{
			// Clear is required here: a default Burst has Kind 0, which is BurstWall, so unset
			// slots would draw wall sparks at the origin.
			Clear();
			// one 16-spike pattern per flash frame
			float[][] spikes = { Spikes(1), Spikes(2), Spikes(3) };
			for (int i = 0; i < 3; i++)
			{
				Flash[0][i] = Star(p, 30, 26, new[] { 11f, 8.5f, 6f }[i], spikes[i], i, 0f);  // pistol — small spark
				Flash[1][i] = Star(p, 58, 48, new[] { 23f, 18f, 12.5f }[i], spikes[i], i, 0.2f); // pump gun — large, jet
				Flash[2][i] = Star(p, 26, 22, new[] { 9.5f, 7f, 5f }[i], spikes[i], i, 0f);   // riveter — small spark
			}
			// Letters a, b and c pick emberCol entries 0, 1 and 2, and '.' stays transparent; any
			// other letter would index past the color row.
			string[][] spark =
			{
				new[] { "........", "...cc...", "..cbbc..", ".cbaabc.", ".cbaabc.", "..cbbc..", "...cc...", "........" },
				new[] { "c..c..c.", ".c.bb.c.", "..b..b..", "cb.aa.bc", "cb.aa.bc", "..b..b..", ".c.bb.c.", "c..c..c." },
				new[] { "c......c", "........", "..c..c..", "...bb...", "...bb...", "..c..c..", "........", "c......c" }
			};
			// Row 0 is the hotter color set.
			byte[][] emberCol = { new[] { p.EmberCore, p.EmberOrange, p.C(2) }, new[] { p.EmberOrange, p.WarningRed, p.R(3) } };
			for (int e = 0; e < 2; e++)
			{
				for (int f = 0; f < 3; f++)
				{
					var t = new Shooter98Texture(8, 8);
					for (int y = 0; y < 8; y++)
					{
						for (int x = 0; x < 8; x++)
						{
							char ch = spark[f][y][x];
							if (ch != '.')
							{
								t.Set(x, y, emberCol[e][ch - 'a']);
							}
						}
					}
					t.RefreshKey();
					Spark[e][f] = t;
				}
			}
			for (int f = 0; f < 5; f++)
			{
				Splat[f] = SplatFrame(p, f);
				Ash[f] = AshFrame(p, f);
			}
			for (int L = 0; L < 3; L++)
			{
				for (int c = 0; c < 2; c++)
				{
					Ember[L][c] = EmberBall(p, 8 + L * 2, c);
				}
			}
		}

		/// <summary>16 spike multipliers, compact constant table. One pattern per flash frame.</summary>
		static float[] Spikes(int pattern)
		{
			switch (pattern)
			{
			case 1: return new[] { 1f, .62f, .85f, .58f, .95f, .60f, .80f, .55f, 1f, .65f, .9f, .57f, .82f, .60f, .95f, .64f };
			case 2: return new[] { .7f, .95f, .60f, .85f, .58f, 1f, .62f, .80f, .7f, .9f, .56f, .88f, .60f, 1f, .66f, .80f };
			default: return new[] { .9f, .60f, 1f, .55f, .80f, .7f, .95f, .58f, .85f, .62f, 1f, .60f, .78f, .7f, .9f, .55f };
			}
		}

		/// <summary>Core-orange star/spark: radius = spike length (by atan2 direction) × radius, with dither jitter.
		/// jet lowers the center and stretches the upper half.
		/// Thresholds core 0.40..0.32 by frame / orange 0.68 (compared against the normalized radius).</summary>
		static Shooter98Texture Star(HellPalette p, int w, int h, float radius, float[] spikes, int frame, float jet)
		{
			var t = new Shooter98Texture(w, h);
			// Only a jet above 0.15 (the pump gun's 0.2) moves the center down to 58% of the
			// height, which leaves room for the upward stretch.
			float cx = (w - 1) * 0.5f, cy = (h - 1) * (jet > 0.15f ? 0.58f : 0.5f);
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					float dx = x - cx, dy = y - cy;
					// With jet 0.2, dy is scaled by 0.91, so the flash reaches about 10% farther
					// above the center than below it.
					if (dy < 0f) dy *= 1f - jet * 0.45f; // upward lengthen
					double ang = Math.Atan2(dy, dx);
					// Maps the angle to one of 16 sectors; the +1 keeps the value positive before
					// %. For example, ang 0 gives floor(16.5) = 16, so sector 0, and both ±π give
					// sector 8.
					float sp = spikes[(int)Math.Floor((ang / (2 * Math.PI) + 1) * 16 + 0.5) % 16];
					float q = (float)Math.Sqrt(dx * dx + dy * dy) / (radius * sp);
					if (q >= 1f) continue;
					float jit = (Shooter98Dither.Threshold(x, y) / 16f - 0.5f) * 0.22f;
					float v = q + jit;
					// The core threshold is 0.40, 0.36 and 0.32 for frames 0, 1 and 2, so the
					// white core shrinks as the flash fades.
					byte col = v < 0.32f + (2 - frame) * 0.04f ? p.EmberCore : v < 0.68f ? p.EmberOrange : p.WarningRed;
					t.Set(x, y, col);
				}
			}
			t.RefreshKey();
			return t;
		}

		/// <summary>24px irregular blob shaped by a 16-spike pattern, dithered away in later frames. Core threshold per frame, orange 0.28 above it.</summary>
		static Shooter98Texture SplatFrame(HellPalette p, int f)
		{
			float[] r = { 5f, 8.5f, 10.5f, 11f, 9.5f };
			float[] c = { 0.55f, SparkSize, 0.30f, 0.12f, 0f };
			// Dither density per frame; frames 0 and 1 stay solid.
			int[] dn = { 0, 0, 2, 6, 11 };
			// Frames 0 to 4 use spike patterns 1, 2, 3, 1, 2.
			float[] spikes = Spikes(1 + f % 3);
			var t = new Shooter98Texture(24, 24);
			float cx = 11.5f, cy = 11.5f;
			for (int y = 0; y < 24; y++)
			{
				for (int x = 0; x < 24; x++)
				{
					float dx = x - cx, dy = y - cy;
					// reuse the same 16-spike patterns to shape the blob outline
					double ang = Math.Atan2(dy, dx);
					// Spikes only vary the radius between 70% and 100%, giving a rounder outline
					// than the flash star.
					float m = 0.7f + 0.3f * spikes[(int)Math.Floor((ang / (2 * Math.PI) + 1) * 16 + 0.5) % 16];
					float q = (float)Math.Sqrt(dx * dx + dy * dy) / (r[f] * m);
					if (q >= 1f) continue;
					// Only the outer ring (q above 0.45) is dithered away, so the center is the
					// last part to go.
					if (dn[f] > 0 && q > SparkSize && Shooter98Dither.On(x, y, dn[f])) continue;
					float jit = (Shooter98Dither.Threshold(x, y) / 16f - 0.5f) * 0.2f;
					float v = q + jit;
					t.Set(x, y, v < c[f] ? p.EmberCore : v < c[f] + 0.28f ? p.EmberOrange : p.WarningRed);
				}
			}
			t.RefreshKey();
			return t;
		}

		/// <summary>20px ash/cinder — 14 directional dots plus a center residual blob, no radial burst.</summary>
		static Shooter98Texture AshFrame(HellPalette p, int f)
		{
			// Each unit is 1/16 of a turn (22.5°); directions 5 and 10 are left out.
			int[] ang = { 0, 1, 3, 4, 6, 7, 8, 9, 11, 12, 13, 14, 15, 2 };
			// Entry 0 and entry 8 reuse AshSize (0.9) as a length multiplier.
			float[] len = { AshSize, 0.60f, 1.0f, 0.50f, 0.85f, 0.65f, 1.0f, 0.55f, AshSize, 0.70f, 0.50f, 1.0f, 0.75f, 0.80f };
			float[] dist = { 2.5f, 4.5f, 6.5f, 8f, 9f };
			var col = new[] { p.EmberCore, p.EmberOrange, p.WarningRed, p.R(3), p.U(4) };
			var t = new Shooter98Texture(20, 20);
			float cx = 9.5f, cy = 9.5f;
			for (int s = 0; s < ang.Length; s++)
			{
				if (f == 4 && (s & 1) == 0) continue; // last frame keeps only the odd dots
				double a = ang[s] * Math.PI / 8.0;
				float d = dist[f] * len[s];
				// Vertical spread is squashed to 70%.
				int x = (int)Math.Round(cx + Math.Cos(a) * d), y = (int)Math.Round(cy + Math.Sin(a) * d * 0.7f);
				// Every third dot is drawn one color step cooler; the index is clamped at 4.
				t.Set(x, y, col[Math.Min(4, f + (s % 3 == 0 ? 1 : 0))]);
				if (f < 2 && (s & 1) == 0) t.Set(x + 1, y, col[f]); // paired dot
			}
			if (f < 3)
			{
				// center residual 5×3, shrinking over the first frames
				for (int dy = -1 + f; dy <= 1 - f; dy++)
				{
					// The block is 5×3 at f=0 and 3×1 at f=1.
					for (int dx = -2 + f; dx <= 2 - f; dx++)
					{
						t.Set((int)cx + dx, (int)cy + dy, f == 0 ? p.EmberCore : p.EmberOrange);
					}
				}
			}
			t.RefreshKey();
			return t;
		}

		/// <summary>Dithered projectile fireball. f selects one of two fixed corner accents for a two-frame flicker.</summary>
		static Shooter98Texture EmberBall(HellPalette p, int size, int f)
		{
			var t = new Shooter98Texture(size, size);
			// For example, size 8 gives max 3.7 px.
			float cx = (size - 1) * 0.5f, cy = (size - 1) * 0.5f, max = size * 0.5f - 0.3f;
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					float dx = x - cx, dy = y - cy;
					float d = (float)Math.Sqrt(dx * dx + dy * dy);
					if (d > max) continue;
					// Jitter scales with size/5 so that larger balls get a proportionally wide
					// dither band.
					float jit = (Shooter98Dither.Threshold(x, y) / 16f - 0.5f) * 0.5f * size / 5f;
					float v = d + jit;
					t.Set(x, y, v < max * 0.38f ? p.EmberCore : v < max * 0.72f ? p.EmberOrange : p.WarningRed);
				}
			}
			// fixed corner accents, different per frame
			if (f == 0)
			{
				// Corner accents are written after the disc and sit outside it, which gives the
				// two frames a visible difference.
				t.Set(0, 0, p.EmberOrange);
				t.Set(size - 1, 1, p.WarningRed);
			}
			else
			{
				t.Set(0, 2, p.WarningRed);
				t.Set(size - 1, size - 1, p.EmberOrange);
			}
			t.RefreshKey();
			return t;
		}

		#endregion

		#region Rendering (Game layer)

		/// <summary>Firing muzzle flash at the view-model Muzzle local point. frame 0..2 draws, anything else draws nothing.
		/// Called from the drawing thread. No allocation.</summary>
		public void DrawViewFlash(Shooter98Raster raster, PartWayWeaponModel w, in Shooter98Xform objectToView, int frame)
		{
			// FlashKind 0 means no flash; values 1 to 3 select a Flash row.
			if (frame < 0 || frame >= 3 || w.FlashKind < 1)
			{
				return;
			}
			var m = objectToView.Point(w.Muzzle);
			// Points behind or almost on the view plane are skipped so the divide by m.Z stays
			// finite and the flash does not mirror.
			if (m.Z < 0.05f)
			{
				return;
			}
			// Screen Y grows downward, so the view Y is subtracted.
			int cx = (int)(raster.CenterX + raster.Focal * m.X / m.Z);
			int cy = (int)(raster.HorizonY - raster.Focal * m.Y / m.Z);
			var t = Flash[w.FlashKind - 1][frame];
			// pump gun flash is anchored lower — others at center
			raster.Blit(t, cx - t.Width / 2, cy - (w.FlashKind == 2 ? t.Height * 2 / 3 : t.Height / 2));
		}

		/// <summary>Active ember ball billboards. Called from the main drawing thread.</summary>
		public int DrawProjectiles(Shooter98Renderer r, Shooter98Sim sim, int poseTick)
		{
			int n = 0;
			var p = sim.Projectiles;
			for (int i = 0; i < p.Length; i++)
			{
				ref var pr = ref p[i];
				// Only weapons 3 to 5 are fireballs, and they map to levels 0 to 2; all other
				// projectiles are skipped here.
				int lv = pr.Weapon - 3;
				if (!pr.Active || lv < 0 || lv > 2)
				{
					continue;
				}
				float s = EmberSize[lv];
				// Adding i puts neighboring balls out of phase in the two-frame flicker.
				r.DrawEffectBillboard(Ember[lv][((poseTick + i) & 1)], pr.X, pr.Y - s * 0.5f, pr.Z, s, s, 0, 2, (i & 1) != 0,
					true);
				n++;
			}
			return n;
		}

		#endregion

		#region Impact bursts (Game)

		/// <summary>
		/// Kind −1 marks a free slot.
		/// </summary>
		public void Clear()
		{
			for (int i = 0; i < Pool; i++)
			{
				bursts[i].Kind = -1;
			}
			next = 0;
		}

		/// <summary>Turns a sim event into an impact burst.</summary>
		public void OnEvent(in Shooter98SimEvent e, int tick, Shooter98Sim sim = null)
		{
			int kind = -1;
			if (e.Kind == Shooter98EventKind.Explode)
			{
				// fireball explosions (weapons 3–5) burst, except when they hit the player
				bool playerHit = sim != null && e.Other >= 0 && e.Other < sim.Actors.Length && sim.Actors[e.Other] != null && sim.Actors[e.Other].Has(Shooter98Actor.FlagPlayer);
				// Arg is the weapon ID, using the same 3 to 5 range as DrawProjectiles.
				kind = e.Arg >= 3 && e.Arg <= 5 && !playerHit ? BurstSplat : -1;
			}
			else if (e.Kind == Shooter98EventKind.Death && e.Arg == 1)
			{
				kind = BurstAsh;
			}
			else if (e.Kind == Shooter98EventKind.HitWall && e.Arg >= 0 && e.Arg <= 2)
			{
				kind = BurstWall; // Arg = weapon ID 0/1/2
			}
			else if (e.Kind == Shooter98EventKind.HitActor && e.Arg >= 0 && e.Arg <= 2)
			{
				kind = BurstCinder;
			}
			if (kind < 0)
			{
				return;
			}
			// No free-slot search is done; the slot at next is reused unconditionally.
			ref var b = ref bursts[next];
			next = (next + 1) % Pool;
			b.Kind = kind;
			b.Start = tick;
			b.X = e.X;
			// Ash is raised 0.35 above the event point.
			b.Y = kind == BurstAsh ? e.Y + 0.35f : e.Y;
			b.Z = e.Z;
		}

		/// <summary>Consumes the sim's events of the current tick.</summary>
		public void Observe(Shooter98Sim sim)
		{
			// Events are not de-duplicated, so observing the same tick twice adds every burst
			// twice.
			var ev = sim.Events;
			for (int i = 0; i < ev.Count; i++)
			{
				OnEvent(ev.Items[i], sim.Tick, sim);
			}
		}

		/// <summary>Draw the active bursts. Called from the drawing thread.</summary>
		public int DrawBursts(Shooter98Renderer r, int simTick)
		{
			int n = 0;
			var cam = r.Camera;
			for (int i = 0; i < Pool; i++)
			{
				ref var b = ref bursts[i];
				if (b.Kind < 0)
				{
					continue;
				}
				// Converts 35 ticks/s to 15 fps. For example, elapsed 7 ticks gives frame 3, and
				// frame 5 is reached after 12 ticks. If Start is 3 or more ticks ahead, f goes
				// negative and the burst waits unseen.
				int f = (simTick - b.Start) * 15 / 35; // 15fps
				Shooter98Texture tex;
				float size;
				if (b.Kind == BurstSplat)
				{
					tex = f >= 0 && f < Splat.Length ? Splat[f] : null; size = SplatSize;
				}
				else if (b.Kind == BurstAsh)
				{
					tex = f >= 0 && f < Ash.Length ? Ash[f] : null; size = AshSize;
				}
				else
				{
					// Kind 0 or 1 selects the Spark row.
					tex = f >= 0 && f < 3 ? Spark[b.Kind][f] : null; size = SparkSize;
				}
				if (tex == null)
				{
					// Slots are freed only at frame 5, so 3-frame sparks keep their slot for two
					// invisible frames.
					if (f >= 5)
					{
						b.Kind = -1; // lifetime over
					}
					continue;
				}
				// Pull the impact point toward the camera (0.25m, splats 0.45m) so it clears the wall plane
				float dx = cam.X - b.X, dz = cam.Z - b.Z;
				float len = (float)Math.Sqrt(dx * dx + dz * dz);
				float push = b.Kind == BurstSplat ? 0.45f : 0.25f;
				float wx = b.X, wz = b.Z;
				// The push is skipped within push + 0.5 of the camera so the point never gets
				// moved onto or past the viewer.
				if (len > push + 0.50f)
				{
					wx += dx / len * push;
					wz += dz / len * push;
				}
				// cap the on-screen size at 36/56px
				float depth = Math.Max(0.1f, (wx - cam.X) * cam.ForwardX + (wz - cam.Z) * cam.ForwardZ);
				// Projected height is size × Focal / depth, so this keeps it at or below the pixel
				// cap.
				size = Math.Min(size, (b.Kind == BurstSplat ? SplatMaxPx : PuffMaxPx) * depth / r.Raster.Focal);
				r.DrawEffectBillboard(tex, wx, b.Y - size * 0.5f, wz, size, size, 0, 2, false, b.Kind == BurstSplat);
				n++;
			}
			return n;
		}

		#endregion

		/// <summary>
		/// Start is the sim tick the burst began on; Kind −1 means the slot is free.
		/// </summary>
		struct Burst
		{
			public int Kind, Start;
			public float X, Y, Z;
		}
	}
}
