/*
 * Draws one frame of the Kings world into a blitter, inside a view band that starts at screen row
 * 16 and is 356 rows tall. Render first clears the screen and draws the terrain. It then gathers
 * the crystals and scene objects that are near the camera and uncovered by fog into one list
 * sorted by y, with effects kept in a second list. Several passes walk that list in a fixed order:
 * shadows, flat objects, selection marks, sprites, effects, fog, health bars and the drag box. The
 * console is drawn last. The sort buffers are instance fields reused by every call, so two Render
 * calls on one instance must not overlap.
 */
using System;

namespace InternetCafeIdle
{
    // The Kings world renderer: terrain, shadows, y-sorted doodads and combatants with team remaps,
    // selection markers and health bars.
    public sealed class KingsSceneRenderer
    {
        public readonly KingsConsole Console = new KingsConsole();

        /// <summary>
        /// Shared cap for both sort lists; once a list is full, further crystals, objects or
        /// effects are silently left out of the frame.
        /// </summary>
        private const int MaxItems = 2048;
        /// <summary>
        /// Horizontal slack around the view, so sprites whose anchor is just off screen still get
        /// drawn where they overlap it.
        /// </summary>
        private const int Margin = 96;

        /// <summary>
        /// One remap table per player slot 0..5, indexed directly by o.Player in the draw passes.
        /// </summary>
        private readonly byte[][] remaps = new byte[6][];
        /// <summary>
        /// Entries of 0 or more are indexes into sc.Objects, and negative entries are crystals
        /// stored as -(c+1). keys runs in parallel and holds the y value used for sorting.
        /// </summary>
        private readonly int[] items = new int[MaxItems];
        private readonly int[] keys = new int[MaxItems];
        private readonly int[] effects = new int[MaxItems];
        private readonly int[] effectKeys = new int[MaxItems];

        public KingsSceneRenderer()
        {
            for (int p = 0; p < remaps.Length; p++) remaps[p] = KingsPalette.CreateTeamRemap(p);
        }

        public void Render(KingsScene sc, KingsBlitter b)
        {
            int vw = KingsConsole.ViewWidth;
            KingsMap map = sc.Map;
            KingsFog fog = sc.Fog;
            int camX = sc.CameraX;
            int camY = sc.CameraY;

            b.ResetClip();
            b.Clear(1);
            map.Draw(b, camX, camY, 0, 16, vw, 356);

            // Collect visible crystals and objects into one y-sorted list; effects go into their own list.
            int n = 0;
            int fn = 0;
            for (int c = 0; c < map.CrystalCount && n < MaxItems; c++)
            {
                int wx = map.CrystalX[c];
                int wy = map.CrystalY[c];
                if (!InView(wx, wy, camX, camY) || fog.GetAtPixel(wx, wy) == 0) continue;
                KingsCrystalArt.NodeOffset(map, c, out int ox, out int oy);
                // Storing -(c+1) keeps crystal 0 (stored as -1) apart from object 0. The sort key
                // includes the node's art offset, so the crystal is ordered by where it is drawn.
                Insert(items, keys, ref n, -(c + 1), wy + oy);
            }
            for (int i = 0; i < sc.ObjectCount; i++)
            {
                KingsSceneObject o = sc.Objects[i];
                if (!InView(o.X, o.Y, camX, camY)) continue;
                if (o.Type == KingsObjectType.Effect)
                {
                    // Effects are only shown under live fog (value 2), not in merely explored
                    // areas.
                    if (fn < MaxItems && fog.GetAtPixel(o.X, o.Y) == 2) Insert(effects, effectKeys, ref fn, i, o.Y);
                    continue;
                }
                // Units show only where the fog is live; everything else shows once explored.
                byte visibility = fog.GetAtPixel(o.X, o.Y);
                // For example, a building on a pixel with fog value 1 is shown, but a unit there
                // is hidden.
                bool revealed = o.Type == KingsObjectType.Unit ? visibility == 2 : visibility != 0;
                if (!revealed || n >= MaxItems) continue;
                Insert(items, keys, ref n, i, o.Y);
            }
            b.SetClip(0, 16, vw, 356);

            // Layers, in order: ground shadows, flat objects, selection markers, then sprites
            // with their special render modes.
            int offsetX = -camX;
            // World-to-screen shift that accounts for the view band starting at row 16. With camY
            // 40, an object at world y 100 lands on screen row 76.
            int offsetY = 16 - camY;
            for (int i = 0; i < n; i++)
            {
                int id = items[i];
                SpaceRtsSprite shadow;
                int cx;
                int cy;
                if (id < 0)
                {
                    int index = -id - 1;
                    shadow = KingsCrystalArt.NodeShadow(map, index);
                    KingsCrystalArt.NodeOffset(map, index, out int csx, out int csy);
                    cx = map.CrystalX[index] + csx;
                    cy = map.CrystalY[index] + csy;
                }
                else
                {
                    KingsSceneObject o = sc.Objects[id];
                    // Ghost, flat and fading objects cast no shadow.
                    if (o.Ghost || o.Flat || o.Fade > 0) continue;
                    shadow = ShadowOf(o);
                    cx = o.X;
                    cy = o.Y;
                }
                if (shadow != null) b.DarkenMask(shadow, cx + offsetX, cy + offsetY);
            }
            // Flat objects are drawn before selection marks and sprites so they lie under both.
            // They go through DrawFaded here, which is why the sprite pass below skips them.
            for (int i = 0; i < n; i++)
            {
                int id = items[i];
                if (id >= 0 && sc.Objects[id].Flat)
                {
                    KingsSceneObject o = sc.Objects[id];
                    DrawFaded(b, SpriteOf(o), o.X + offsetX, o.Y + offsetY, remaps[o.Player], o.Fade);
                }
            }
            // Marks are drawn before the sprite pass, so each ring or bracket appears under its
            // own sprite.
            for (int i = 0; i < n; i++)
                if (items[i] >= 0 && sc.Objects[items[i]].Selected)
                    DrawSelectionMark(b, sc.Objects[items[i]], sc.ViewerPlayer, offsetX, offsetY);
            for (int i = 0; i < n; i++)
            {
                int id = items[i];
                if (id < 0)
                {
                    int index = -id - 1;
                    KingsCrystalArt.NodeOffset(map, index, out int csx, out int csy);
                    b.DrawSprite(KingsCrystalArt.NodeSprite(map, index), map.CrystalX[index] + csx + offsetX, map.CrystalY[index] + csy + offsetY, null);
                    continue;
                }
                KingsSceneObject o = sc.Objects[id];
                if (o.Flat) continue;
                SpaceRtsSprite s = SpriteOf(o);
                int x = o.X + offsetX;
                int y = o.Y + offsetY;
                // Fade takes precedence over flash and ghost. DrawFaded with a fade of 0 or less
                // falls back to a plain draw.
                if (o.Fade > 0) DrawFaded(b, s, x, y, remaps[o.Player], o.Fade);
                // Flash draws a solid silhouette; a ghost is stippled on alternating ticks.
                else if (o.Flash) b.DrawSpriteSolid(s, x, y, 248);
                else if (o.Ghost) b.DrawSpriteStipple(s, x, y, remaps[o.Player], sc.Tick & 1);
                else b.DrawSprite(s, x, y, remaps[o.Player]);
            }
            for (int i = 0; i < fn; i++)
            {
                KingsSceneObject o = sc.Objects[effects[i]];
                // Effects are lifted by their Height, so airborne effects sit above their ground
                // position.
                b.DrawSprite(KingsArt.GetEffectFrame(o.Effect, o.Facing, o.Frame), o.X + offsetX, o.Y - o.Height + offsetY, null);
            }

            // Fog of war over the world, then the view clip again.
            fog.Draw(b, camX, camY, 0, 16, vw, 356);
            b.SetClip(0, 16, vw, 356);

            // Health bars on top of the fogged world; the rubber-band rectangle is the final layer.
            for (int i = 0; i < n; i++)
            {
                int id = items[i];
                if (id < 0) continue;
                KingsSceneObject o = sc.Objects[id];
                // Bars are drawn after the fog, so they only appear for selected objects on live
                // pixels; otherwise the fog would cover them.
                if (o.Selected && fog.GetAtPixel(o.X, o.Y) == 2) DrawHealthBar(b, o, offsetX, offsetY);
            }
            if (sc.DragBox)
            {
                // The corners are normalised, and the size is inclusive of both ends. With DragX0
                // 50 and DragX1 40, the box starts at 40 and is 11 pixels wide. No camera offset
                // is added, so the drag coordinates are used as screen positions.
                int dx0 = Math.Min(sc.DragX0, sc.DragX1);
                int dy0 = Math.Min(sc.DragY0, sc.DragY1);
                b.StippleRectOutline(dx0, dy0, Math.Abs(sc.DragX1 - sc.DragX0) + 1, Math.Abs(sc.DragY1 - sc.DragY0) + 1, MarkParchment, 0);
            }

            // The clip is dropped so the console can draw outside the world view band.
            b.ResetClip();
            if (sc.ShowConsole) Console.Draw(b, sc);
        }

        /// <summary>
        /// The vertical margins are uneven: 48 rows above and 192 below. A sprite reaches above its
        /// anchor (see AnchorY in DrawHealthBar), so an object anchored below the view can still
        /// show in it.
        /// </summary>
        private static bool InView(int x, int y, int camX, int camY)
        {
            return x >= camX - Margin && x < camX + KingsConsole.ViewWidth + Margin &&
                   y >= camY - 48 && y < camY + 356 + 192;
        }

        /// <summary>
        /// Insertion sort by key, which the caller must keep below capacity. The comparison is
        /// strict, so equal keys keep insertion order and crystals precede objects at the same y.
        /// For example, with keys [10, 30], inserting 20 shifts 30 to slot 2 and places the new
        /// entry in slot 1.
        /// </summary>
        private static void Insert(int[] list, int[] keyList, ref int count, int id, int key)
        {
            int i = count++;
            while (i > 0 && keyList[i - 1] > key)
            {
                list[i] = list[i - 1];
                keyList[i] = keyList[i - 1];
                i--;
            }
            list[i] = id;
            keyList[i] = key;
        }

        private static SpaceRtsSprite SpriteOf(KingsSceneObject o)
        {
            return o.Type == KingsObjectType.Building
                ? KingsArt.GetBuildingFrame(o.Faction, o.Building, o.BuildingState, o.Facing, o.Frame)
                : KingsArt.GetUnitFrame(o.Faction, o.Unit, o.Anim, o.Facing, o.Frame, o.Cargo, o.Tool);
        }

        private static SpaceRtsSprite ShadowOf(KingsSceneObject o)
        {
            return o.Type == KingsObjectType.Building
                ? KingsArt.GetBuildingShadow(o.Faction, o.Building, o.BuildingState, o.Facing, o.Frame)
                : KingsArt.GetUnitShadow(o.Faction, o.Unit, o.Anim, o.Facing, o.Frame, o.Cargo, o.Tool);
        }

        // Materialize animation: 0 full sprite, 1 stippled, higher only even columns on even rows.
        private static void DrawFaded(KingsBlitter b, SpaceRtsSprite s, int x, int y, byte[] remap, int fade)
        {
            if (fade <= 0) { b.DrawSprite(s, x, y, remap); return; }
            if (fade == 1) { b.DrawSpriteStipple(s, x, y, remap, 0); return; }
            // For fade 2 and higher, the sprite is plotted by hand, keeping only pixels whose
            // screen x and y are both even, which is about a quarter of its pixels. Palette index
            // 0 counts as transparent. Parity is tested on screen coordinates, so the pattern
            // stays fixed on screen as the sprite moves.
            int left = x - s.AnchorX;
            int top = y - s.AnchorY;
            for (int sy = 0; sy < s.Height; sy++)
            {
                if (((top + sy) & 1) != 0) continue;
                for (int sx = 0; sx < s.Width; sx++)
                {
                    byte p = s.Pixels[sy * s.Width + sx];
                    if (p != 0 && ((left + sx) & 1) == 0) b.Put(left + sx, top + sy, remap == null ? p : remap[p]);
                }
            }
        }

        private static void DrawSelectionMark(KingsBlitter b, KingsSceneObject o, int viewer, int ox, int oy)
        {
            int x = o.X + ox;
            int y = o.Y + oy;

            // Corner brackets around the building's footprint.
            if (o.Type == KingsObjectType.Building)
            {
                // Half the footprint in pixels (16 per tile) plus one. A 2-tile building gives 17,
                // so the brackets span from x-17 to x+16.
                int inset = KingsArt.FootprintTiles(o.Building) * 16 / 2 + 1;
                int x0 = x - inset;
                int y0 = y - inset;
                int x1 = x + inset - 1;
                int y1 = y + inset - 1;
                // The direction arguments point each bracket's arms inward from its corner.
                Bracket(b, x0, y0, 1, 1);
                Bracket(b, x1, y0, -1, 1);
                Bracket(b, x0, y1, 1, -1);
                Bracket(b, x1, y1, -1, -1);
            }
            else
            {
                // A dashed ellipse under the unit's feet, in the player's ramp for our own units
                // and a neutral ramp for everyone else's.
                int ring = o.Player == viewer ? KingsPalette.PlayerRamp[Math.Max(0, Math.Min(5, o.Player))] : 8;
                // If the viewer's own ramp happens to be the neutral ramp 8, ramp 7 is used
                // instead so own units stay distinct.
                if (o.Player == viewer && ring == 8) ring = 7;
                int rx = UnitRadius(o);
                // The vertical radius is 5/9 of the horizontal one, with a minimum of 3. For
                // example, rx 9 gives ry 5.
                DashedEllipse(b, x, y, rx, Math.Max(3, rx * 5 / 9), KingsPalette.RampIndex(ring, 4), KingsPalette.RampIndex(ring, 1));
            }
        }

        private static void Bracket(KingsBlitter b, int cx, int cy, int dx, int dy)
        {
            // Each arm is a 7-pixel dark line. A face-coloured line runs one pixel inside it,
            // starting after the corner, and a rivet sits at the inner corner.
            for (int i = 0; i < 7; i++)
            {
                b.Put(cx + i * dx, cy, IronDark);
                b.Put(cx, cy + i * dy, IronDark);
                if (i > 0)
                {
                    b.Put(cx + i * dx, cy + dy, IronFace);
                    b.Put(cx + dx, cy + i * dy, IronFace);
                }
            }
            b.Put(cx + dx, cy + dy, IronRivet);
        }

        // A dashed ellipse: the outline is split into 16 angular sectors and every other one is
        // skipped; pixels on the lower half get an extra pixel below them in the under colour.
        public static void DashedEllipse(KingsBlitter b, int cx, int cy, int rx, int ry, byte index, byte under)
        {
            // The outline is scanned column by column. Where the curve is steep, the rows between
            // the previous column's height and this one's are filled so the outline has no holes.
            // For example, heights 0 then 3 also plot rows 1 and 2.
            int prev = -1;
            for (int dx = -rx; dx <= rx; dx++)
            {
                double span = 1 - (double)(dx * dx) / (rx * rx);
                int row = (int)Math.Round(ry * Math.Sqrt(span < 0 ? 0 : span));
                int from = row;
                int to = row;
                if (prev >= 0 && row > prev + 1) from = prev + 1;
                if (prev >= 0 && prev > row + 1) to = prev - 1;
                for (int dy = from; dy <= to; dy++)
                {
                    DashPixel(b, cx, cy, dx, -dy, rx, ry, index, under);
                    DashPixel(b, cx, cy, dx, dy, rx, ry, index, under);
                }
                prev = row;
            }
        }

        private static void DashPixel(KingsBlitter b, int cx, int cy, int dx, int dy, int rx, int ry, byte index, byte under)
        {
            // dy and dx are scaled by the opposite radii so the ellipse maps onto a circle. Adding
            // PI moves the angle into 0..2PI, which is then split into 16 sectors, and the & 15
            // folds the boundary value 16 back to 0.
            int sector = (int)((Math.Atan2((double)dy * rx, (double)dx * Math.Max(1, ry)) + Math.PI) * 16 / (2 * Math.PI)) & 15;
            if ((sector & 1) != 0) return;
            // Pixels on the lower half (dy of 0 or more) also get an under-colour pixel one row
            // below.
            if (dy >= 0) b.Put(cx + dx, cy + dy + 1, under);
            b.Put(cx + dx, cy + dy, index);
        }

        private static int UnitRadius(KingsSceneObject o)
        {
            // The size comes from the idle frame 0 at facing 0, so the ring does not change with
            // animation. Half the width is clamped to 6..15.
            SpaceRtsSprite s = KingsArt.GetUnitFrame(o.Faction, o.Unit, SpaceRtsAnim.Idle, 0, 0, false);
            return Math.Max(6, Math.Min(15, s.Width / 2));
        }

        /// <summary>
        /// The same column scan as DashedEllipse, but with no dashes and no under pixel.
        /// </summary>
        public static void Ellipse(KingsBlitter b, int cx, int cy, int rx, int ry, byte index)
        {
            int prev = -1;
            for (int dx = -rx; dx <= rx; dx++)
            {
                double span = 1 - (double)(dx * dx) / (rx * rx);
                int row = (int)Math.Round(ry * Math.Sqrt(span < 0 ? 0 : span));
                int from = row;
                int to = row;
                if (prev >= 0 && row > prev + 1) from = prev + 1;
                if (prev >= 0 && prev > row + 1) to = prev - 1;
                for (int dy = from; dy <= to; dy++)
                {
                    b.Put(cx + dx, cy - dy, index);
                    b.Put(cx + dx, cy + dy, index);
                }
                prev = row;
            }
        }

        private static void DrawHealthBar(KingsBlitter b, KingsSceneObject o, int ox, int oy)
        {
            SpaceRtsSprite s = SpriteOf(o);
            const int Width = 27;
            const int Height = 6;
            const int Segments = 8;
            int x = o.X + ox - Width / 2;
            // The bar sits 2 pixels above the top of the current sprite frame.
            int y = o.Y + oy - s.AnchorY - Height - 2;
            // A framed well with eight segments, coloured by the health that is left.
            b.RectOutline(x, y, Width, Height, HpFrame);
            b.FillRect(x + 1, y + 1, Width - 2, Height - 2, HpWell);
            int max = Math.Max(1, o.MaxHealth);
            int hp = Math.Max(0, Math.Min(o.Health, max));
            // For example, 1 of 100 health gives (8+99)/100 = 1 segment, and 50 of 100 gives 4.
            int shown = (hp * Segments + max - 1) / max; // rounded up, so any health left shows a segment
            int pct = hp * 100 / max;
            // Above 50% the bar uses 253, above 25% it uses 254, otherwise 252. For example, 30%
            // gives 254.
            byte fill = pct > 50 ? (byte)253 : pct > 25 ? (byte)254 : (byte)252;
            // Segments are 2 pixels wide on a 3-pixel stride, covering x+2 to x+25 inside the
            // 27-pixel frame.
            for (int i = 0; i < Segments; i++) b.FillRect(x + 2 + i * 3, y + 2, 2, 2, i < shown ? fill : HpOff);
        }

        /// <summary>
        /// Palette indices resolved once and shared by the marks, brackets and health bars.
        /// </summary>
        private static readonly byte MarkParchment = KingsPalette.RampIndex(18, 6);
        private static readonly byte IronDark = KingsPalette.RampIndex(1, 6);
        private static readonly byte IronFace = KingsPalette.RampIndex(1, 13);
        private static readonly byte IronRivet = KingsPalette.RampIndex(1, 27);
        private static readonly byte HpFrame = KingsPalette.RampIndex(18, 4);
        private static readonly byte HpWell = KingsPalette.RampIndex(0, 1);
        private static readonly byte HpOff = KingsPalette.RampIndex(1, 8);
    }
}
