using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The FLAW weapons' effects: the muzzle flashes of the twinbore and the mortar, the mortar's
    /// flying ember, and the impact bursts (stone chips on walls, blood on actors, fire where an
    /// ember bursts), all built from the palette in code.
    /// </summary>
    public sealed class FlawWeaponFx
    {
        public const int BurstChips = 0, BurstBlood = 1, BurstFire = 2;
        public static readonly float[] BurstSize = { 0.45f, 0.55f, 1.6f };
        public const float EmberSize = 0.4f;

        /// <summary>Indexed [FlashKind - 1][frame].</summary>
        public readonly Shooter98Texture[][] Flash = { new Shooter98Texture[3], new Shooter98Texture[3] };
        /// <summary>Indexed [burst kind][frame].</summary>
        public readonly Shooter98Texture[][] Burst = { new Shooter98Texture[3], new Shooter98Texture[3], new Shooter98Texture[3] };
        /// <summary>The mortar's ember in flight, two flicker frames.</summary>
        public readonly Shooter98Texture[] Ember = new Shooter98Texture[2];

        const int Pool = 32;
        readonly Spot[] bursts = new Spot[Pool];
        int next;

        public FlawWeaponFx(FlawPalette p)
        {
            Clear();
            byte[] fire = { p.FlameCore, p.Torch, p.Flame, p.Ember };
            for (int f = 0; f < 3; f++)
            {
                // Each frame is smaller and keeps less of its core.
                Flash[0][f] = Blob(28 - f * 6, fire, 0.9f - f * 0.2f, f);
                Flash[1][f] = Blob(40 - f * 8, fire, 0.7f - f * 0.2f, f + 3);
                Burst[BurstChips][f] = Blob(8, new[] { p.Bn(1), p.St(2), p.St(4), p.St(5) }, 0.6f - f * 0.2f, f + 6);
                Burst[BurstBlood][f] = Blob(8, new[] { p.Bl(1), p.Bl(2), p.Bl(4), p.Bl(5) }, 0.6f - f * 0.2f, f + 9);
                Burst[BurstFire][f] = Blob(16, fire, 0.8f - f * 0.25f, f + 12);
            }
            Ember[0] = Blob(8, fire, 0.8f, 15);
            Ember[1] = Blob(8, fire, 0.5f, 16);
        }

        /// <summary>
        /// A round dithered blob of size x size: the colours run from the centre outward, fill
        /// (0..1) sets how much of the radius the blob covers, seed shifts the dither.
        /// </summary>
        static Shooter98Texture Blob(int size, byte[] colours, float fill, int seed)
        {
            var t = new Shooter98Texture(size, size);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c, dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / (c + 0.5f);
                    d += (Shooter98Dither.Threshold(x + seed, y) / 16f - 0.5f) * 0.25f;
                    if (d >= fill + 0.3f) continue;
                    int band = Mathf.Clamp((int)(d / (fill + 0.3f) * colours.Length), 0, colours.Length - 1);
                    t.Set(x, y, colours[band]);
                }
            }
            t.RefreshKey();
            return t;
        }

        /// <summary>The muzzle flash at the view model's muzzle point; frames 0..2 draw, FlashKind 0 draws nothing.</summary>
        public void DrawViewFlash(Shooter98Raster raster, PartWayWeaponModel w, in Shooter98Xform objectToView, int frame)
        {
            if (frame < 0 || frame >= 3 || w.FlashKind < 1 || w.FlashKind > Flash.Length)
                return;
            Dunk98Vec3 m = objectToView.Point(w.Muzzle);
            // A muzzle on or behind the view plane would divide by nothing.
            if (m.Z < 0.05f)
                return;
            int cx = (int)(raster.CenterX + raster.Focal * m.X / m.Z);
            int cy = (int)(raster.HorizonY - raster.Focal * m.Y / m.Z);
            Shooter98Texture t = Flash[w.FlashKind - 1][frame];
            raster.Blit(t, cx - t.Width / 2, cy - t.Height / 2, 1, false, -1, false);
        }

        /// <summary>The mortar's embers in flight; returns how many were drawn.</summary>
        public int DrawProjectiles(Shooter98Renderer r, Shooter98Sim sim, int poseTick)
        {
            int n = 0;
            Shooter98Projectile[] p = sim.Projectiles;
            for (int i = 0; i < p.Length; i++)
            {
                if (!p[i].Active || p[i].Weapon != FlawWeaponTable.Mortar)
                    continue;
                r.DrawEffectBillboard(Ember[(poseTick + i) & 1], p[i].X, p[i].Y - EmberSize * 0.5f, p[i].Z,
                    EmberSize, EmberSize, 0, 2, false, true);
                n++;
            }
            return n;
        }

        /// <summary>Kind -1 marks a free slot.</summary>
        public void Clear()
        {
            for (int i = 0; i < Pool; i++)
                bursts[i].Kind = -1;
            next = 0;
        }

        /// <summary>
        /// The player's hits start a burst: chips on a wall, blood on an actor, fire where the
        /// mortar's ember bursts. Past Pool live bursts the oldest is reused.
        /// </summary>
        public void OnEvent(in Shooter98SimEvent e, int tick)
        {
            int kind;
            if (e.Kind == Shooter98EventKind.Explode && e.Arg == FlawWeaponTable.Mortar)
                kind = BurstFire;
            else if ((e.Kind == Shooter98EventKind.HitWall || e.Kind == Shooter98EventKind.HitActor)
                && e.Arg >= 0 && e.Arg < FlawWeaponTable.Count)
                kind = e.Kind == Shooter98EventKind.HitActor ? BurstBlood : BurstChips;
            else
                return;
            bursts[next] = new Spot { Kind = kind, Start = tick, X = e.X, Y = e.Y, Z = e.Z };
            next = (next + 1) % Pool;
        }

        /// <summary>Draws the live bursts (three frames at 15 per second) and frees the finished ones.</summary>
        public int DrawBursts(Shooter98Renderer r, int simTick)
        {
            int n = 0;
            for (int i = 0; i < Pool; i++)
            {
                Spot b = bursts[i];
                if (b.Kind < 0)
                    continue;
                int frame = (simTick - b.Start) * 15 / 35;
                if (frame >= 3)
                    bursts[i].Kind = -1;
                if (frame < 0 || frame >= 3)
                    continue;
                float s = BurstSize[b.Kind];
                r.DrawEffectBillboard(Burst[b.Kind][frame], b.X, b.Y - s * 0.5f, b.Z, s, s, 0, 2, false, false);
                n++;
            }
            return n;
        }

        struct Spot
        {
            public int Kind, Start;
            public float X, Y, Z;
        }
    }
}
