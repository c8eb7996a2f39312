/*
 * Draws one frame of the scene into a blitter. The map is drawn first, then crystals and scene
 * objects that pass the view test and the fog check are insertion-sorted by world Y into one list,
 * with effects kept in a second list. That list is then replayed in several passes: shadows,
 * selection marks, sprites, effects, fog, health bars, and finally the drag box and console
 * outside the clip. Because rows lower on screen come later in the list, they are drawn over rows
 * above them. Team colours come from six remap tables built once in the constructor.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Depth-sorts the visible runtime objects and draws the composed scene.
    /// </summary>
    public sealed class SpaceRtsSceneRenderer
    {
        /// <summary>
        /// Capacity of each sorted list. Once a list is full, later crystals or objects are skipped
        /// for this frame.
        /// </summary>
        private const int MaxItems = 512;
        /// <summary>
        /// Horizontal slack for the view test, so a sprite whose anchor is just off screen but
        /// whose art reaches into view is still drawn.
        /// </summary>
        private const int Margin = 96;

        public readonly SpaceRtsConsole Console = new SpaceRtsConsole();
        /// <summary>
        /// One palette remap per ramp, indexed by the object's Player when sprites are drawn.
        /// Crystals and effects are drawn with no remap.
        /// </summary>
        private readonly byte[][] remaps = new byte[6][];
        /// <summary>
        /// Ids in draw order, parallel to keys, which holds each id's world Y. Crystals are stored
        /// as negative ids.
        /// </summary>
        private readonly int[] items = new int[MaxItems];
        private readonly int[] keys = new int[MaxItems];
        /// <summary>
        /// Visible effects, sorted the same way but kept apart so they are always drawn after every
        /// sprite.
        /// </summary>
        private readonly int[] effects = new int[MaxItems];
        private readonly int[] effectKeys = new int[MaxItems];

        public SpaceRtsSceneRenderer()
        {
            for (int ramp = 0; ramp < remaps.Length; ramp++)
            {
                remaps[ramp] = SpaceRtsPalette.CreateTeamRemap(ramp);
            }
        }

        public void Render(SpaceRtsScene sc, SpaceRtsBlitter b)
        {
            int w = SpaceRtsConsole.ViewWidth;
            SpaceRtsMap map = sc.Map;
            SpaceRtsFog fog = sc.Fog;
            int camX = sc.CameraX;
            int camY = sc.CameraY;

            b.ResetClip();
            // The screen is cleared with index 1, and the map fills the view band that starts at y
            // 14 and is 350 rows tall.
            b.Clear(1);
            map.Draw(b, camX, camY, 0, 14, w, 350);

            int n = 0;
            int fxCount = 0;

            // Mineral nodes are terrain props but depth-sorted with objects.
            for (int i = 0; i < map.CrystalCount && n < MaxItems; i++)
            {
                int wx = map.CrystalX[i];
                int wy = map.CrystalY[i];
                // A crystal shows under any non-zero fog state, so once revealed it stays drawn
                // under remembered fog.
                if (!InView(wx, wy, camX, camY) || fog.GetAtPixel(wx, wy) == 0)
                {
                    continue;
                }

                // Crystal i is stored as -(i + 1), so crystal 0 becomes -1 and never collides with
                // object index 0. Later passes decode it with -id - 1.
                Insert(items, keys, ref n, -(i + 1), wy);
            }

            for (int i = 0; i < sc.ObjectCount; i++)
            {
                SpaceRtsSceneObject obj = sc.Objects[i];
                if (!InView(obj.X, obj.Y, camX, camY))
                {
                    continue;
                }

                // Effects need fog state 2 and have their own cap, so this check runs before the
                // shared n limit.
                if (obj.Type == SpaceRtsObjectType.Effect)
                {
                    if (fxCount < MaxItems && fog.GetAtPixel(obj.X, obj.Y) == 2)
                    {
                        Insert(effects, effectKeys, ref fxCount, i, obj.Y);
                    }

                    continue;
                }

                byte state = fog.GetAtPixel(obj.X, obj.Y);
                // Units show only under state 2. Buildings and other objects also show under
                // remembered fog, that is, any non-zero state.
                bool isVisible = obj.Type == SpaceRtsObjectType.Unit ?
                    state == 2 : state != 0;
                if (!isVisible || n >= MaxItems)
                {
                    continue;
                }

                Insert(items, keys, ref n, i, obj.Y);
            }

            b.SetClip(0, 14, w, 350);
            // Offsets that turn world pixels into screen pixels. oy adds 14 because the view band
            // starts 14 rows down.
            int ox = -camX;
            int oy = 14 - camY;

            // Project every sorted shadow over the floor and lower occluders.
            for (int i = 0; i < n; i++)
            {
                int id = items[i];
                SpaceRtsSprite shadow;
                int wx, wy;
                // For a crystal, the shadow art comes from its size and variant.
                if (id < 0)
                {
                    int crystal = -id - 1;
                    shadow = SpaceRtsCrystalArt.GetShadow(
                        map.CrystalSize[crystal], map.CrystalVariant[crystal]);
                    wx = map.CrystalX[crystal];
                    wy = map.CrystalY[crystal];
                }
                else
                {
                    SpaceRtsSceneObject obj = sc.Objects[id];
                    // Ghosts cast no shadow, but they are still drawn stippled in the sprite pass.
                    if (obj.Ghost)
                    {
                        continue;
                    }

                    shadow = ShadowOf(obj);
                    wx = obj.X;
                    wy = obj.Y;
                }

                // A null shadow means the art has none, and nothing is darkened.
                if (shadow != null)
                {
                    b.DarkenMask(shadow, wx + ox, wy + oy);
                }
            }

            // All shadows are finished before this pass, and selection rings and brackets go under
            // the sprites, so a sprite covers its own ring.
            for (int i = 0; i < n; i++)
            {
                if (items[i] >= 0 && sc.Objects[items[i]].Selected)
                {
                    DrawSelectionMark(b, sc.Objects[items[i]], ox, oy);
                }
            }

            // Build the actual world sprites in the same pass order.
            for (int i = 0; i < n; i++)
            {
                int id = items[i];
                if (id < 0)
                {
                    int crystal = -id - 1;
                    b.DrawSprite(
                        SpaceRtsCrystalArt.Get(map.CrystalSize[crystal], map.CrystalVariant[crystal]),
                        map.CrystalX[crystal] + ox, map.CrystalY[crystal] + oy, null);
                    continue;
                }

                SpaceRtsSceneObject obj = sc.Objects[id];
                SpaceRtsSprite sprite = SpriteOf(obj);
                int dx = obj.X + ox;
                int dy = obj.Y + oy;
                // Flash wins over Ghost: a flashing object is filled with index 248. A ghost is
                // stippled, and its phase flips with Tick & 1 every tick.
                if (obj.Flash)
                {
                    b.DrawSpriteSolid(sprite, dx, dy, 248);
                }
                else if (obj.Ghost)
                {
                    b.DrawSpriteStipple(sprite, dx, dy, remaps[obj.Player], sc.Tick & 1);
                }
                else
                {
                    b.DrawSprite(sprite, dx, dy, remaps[obj.Player]);
                }
            }

            for (int i = 0; i < fxCount; i++)
            {
                SpaceRtsSceneObject fx = sc.Objects[effects[i]];
                SpaceRtsSprite sprite = SpaceRtsArt.GetEffectFrame(fx.Effect, fx.Facing, fx.Frame);
                // Effects are lifted by their Height, so a projectile can fly above the ground
                // point it interpolates along.
                b.DrawSprite(sprite, fx.X + ox, fx.Y - fx.Height + oy, null);
            }

            // Fog always sits above objects, corpses and effects.
            fog.Draw(b, camX, camY, 0, 14, w, 350);
            // Health bars are drawn after the fog so they stay visible. They appear only for
            // selected objects that are fully visible (state 2).
            b.SetClip(0, 14, w, 350);
            for (int i = 0; i < n; i++)
            {
                int id = items[i];
                if (id < 0)
                {
                    continue;
                }

                SpaceRtsSceneObject obj = sc.Objects[id];
                if (obj.Selected && fog.GetAtPixel(obj.X, obj.Y) == 2)
                {
                    DrawHealthBar(b, obj, ox, oy);
                }
            }

            if (sc.DragBox)
            {
                // The drag corners may come in any order. For example, X0 50 and X1 20 give left
                // 20 and an inclusive width of 31.
                int left = Math.Min(sc.DragX0, sc.DragX1);
                int top = Math.Min(sc.DragY0, sc.DragY1);
                int width = Math.Abs(sc.DragX1 - sc.DragX0) + 1;
                int height = Math.Abs(sc.DragY1 - sc.DragY0) + 1;
                b.StippleRectOutline(left, top, width, height, 253, 0);
            }

            b.ResetClip();
            // The console is drawn after the clip is reset, so it can use the whole screen outside
            // the view band.
            if (sc.ShowConsole)
            {
                Console.Draw(b, sc);
            }
        }

        /// <summary>
        /// The window is 96 px wide on each side, 48 px above the view, and 192 px below its 350
        /// rows. The extra room below keeps tall sprites anchored at their feet in view while their
        /// tops still reach the screen.
        /// </summary>
        private static bool InView(int x, int y, int camX, int camY)
        {
            return x >= camX - Margin && x < camX + SpaceRtsConsole.ViewWidth + Margin &&
                   y >= camY - 48 && y < camY + 350 + 192;
        }

        /// <summary>
        /// One insertion-sort step: the new id goes after every entry whose key is not greater, so
        /// equal keys keep their arrival order. Callers must check that count is below capacity
        /// first.
        /// </summary>
        private static void Insert(int[] list, int[] keyList, ref int count, int id, int key)
        {
            int j = count++;
            while (j > 0 && keyList[j - 1] > key)
            {
                list[j] = list[j - 1];
                keyList[j] = keyList[j - 1];
                j--;
            }

            list[j] = id;
            keyList[j] = key;
        }

        /// <summary>
        /// Any object that is not a building, including a corpse, is looked up as a unit frame.
        /// </summary>
        private static SpaceRtsSprite SpriteOf(SpaceRtsSceneObject o)
        {
            if (o.Type == SpaceRtsObjectType.Building)
            {
                return SpaceRtsArt.GetBuildingFrame(
                    o.Faction, o.Building, o.BuildingState, o.Facing, o.Frame);
            }

            return SpaceRtsArt.GetUnitFrame(
                o.Faction, o.Unit, o.Anim, o.Facing, o.Frame, o.Carrying);
        }

        private static SpaceRtsSprite ShadowOf(SpaceRtsSceneObject o)
        {
            if (o.Type == SpaceRtsObjectType.Building)
            {
                return SpaceRtsArt.GetBuildingShadow(
                    o.Faction, o.Building, o.BuildingState, o.Facing, o.Frame);
            }

            return SpaceRtsArt.GetUnitShadow(
                o.Faction, o.Unit, o.Anim, o.Facing, o.Frame, o.Carrying);
        }

        /// <summary>
        /// Buildings get four 6-px corner brackets around the footprint. For example, 2 tiles give
        /// half 17, so brackets span cx - 17 to cx + 16, a 34-px square. Units get an ellipse sized
        /// from their idle art.
        /// </summary>
        private static void DrawSelectionMark(SpaceRtsBlitter b, SpaceRtsSceneObject o, int ox, int oy)
        {
            const byte ring = 253;
            int cx = o.X + ox;
            int cy = o.Y + oy;

            if (o.Type == SpaceRtsObjectType.Building)
            {
                // Footprint corner brackets.
                int tiles = SpaceRtsArt.FootprintTiles(o.Building);
                int half = tiles * 16 / 2 + 1;
                int left = cx - half;
                int top = cy - half;
                int right = cx + half - 1;
                int bottom = cy + half - 1;
                b.HLine(left, top, 6, ring);
                b.VLine(left, top, 6, ring);
                b.HLine(right - 5, top, 6, ring);
                b.VLine(right, top, 6, ring);
                b.HLine(left, bottom, 6, ring);
                b.VLine(left, bottom - 5, 6, ring);
                b.HLine(right - 5, bottom, 6, ring);
                b.VLine(right, bottom - 5, 6, ring);
                return;
            }

            int r = UnitRadius(o);
            // The ellipse is flatter than it is wide. For example, r 9 gives ry 9 * 5 / 9 = 5, and
            // ry never drops below 3.
            Ellipse(b, cx, cy, r, Math.Max(3, r * 5 / 9), ring);
        }

        /// <summary>
        /// Half the width of the idle, facing 0, frame 0 sprite, clamped to 6..15, so the ring size
        /// does not change with the current animation.
        /// </summary>
        private static int UnitRadius(SpaceRtsSceneObject o)
        {
            SpaceRtsSprite sample = SpaceRtsArt.GetUnitFrame(
                o.Faction, o.Unit, SpaceRtsAnim.Idle, 0, 0, false);
            return Math.Max(6, Math.Min(15, sample.Width / 2));
        }

        /// <summary>
        /// Outline ellipse drawn column by column. Each column's height dy comes from the ellipse
        /// equation. When dy jumps by more than 1 from the previous column, the missing rows are
        /// filled so the outline has no gaps. For example, with rx 2 and ry 4, column -2 has dy 0
        /// and column -1 has dy 3, so rows 1..3 are drawn in column -1.
        /// </summary>
        public static void Ellipse(SpaceRtsBlitter b, int cx, int cy, int rx, int ry, byte index)
        {
            int last = -1;
            for (int dx = -rx; dx <= rx; dx++)
            {
                double f = 1.0 - (double)(dx * dx) / ((double)rx * rx);
                int dy = (int)Math.Round(ry * Math.Sqrt(f < 0.0 ? 0.0 : f));
                int top = dy;
                int bottom = dy;
                if (last >= 0 && dy > last + 1)
                {
                    top = last + 1;
                }

                if (last >= 0 && last > dy + 1)
                {
                    bottom = last - 1;
                }

                for (int iy = top; iy <= bottom; iy++)
                {
                    b.Put(cx + dx, cy - iy, index);
                    b.Put(cx + dx, cy + iy, index);
                }

                last = dy;
            }
        }

        /// <summary>
        /// The bar is 4 px tall and sits 6 px above the sprite's top, found through AnchorY.
        /// Buildings take their width from the footprint; units take it from the selection radius.
        /// </summary>
        private static void DrawHealthBar(
            SpaceRtsBlitter b, SpaceRtsSceneObject o, int ox, int oy)
        {
            SpaceRtsSprite sprite = SpriteOf(o);
            int width = o.Type == SpaceRtsObjectType.Building ?
                SpaceRtsArt.FootprintTiles(o.Building) * 16 - 8 : UnitRadius(o) * 2 + 2;
            // Trims the width so the interior (width - 2) is a multiple of 3, matching 2-px
            // segments with 1-px gaps. For example, 22 gives interior 20, which is cut by 2 to 20,
            // leaving interior 18 and six segments.
            width -= (width - 2) % 3;
            int left = o.X + ox - width / 2;
            int top = o.Y + oy - sprite.AnchorY - 6;

            b.FillRect(left, top, width, 4, 1);
            // MaxHealth 0 is treated as 1. The colour is picked from the percentage: above 50,
            // above 25, otherwise the last colour.
            int max = Math.Max(1, o.MaxHealth);
            int percent = o.Health * 100 / max;
            byte remaining = percent > 50 ? (byte)253 :
                             percent > 25 ? (byte)254 : (byte)252;

            int inner = width - 2;
            // A segment is lit when its start lies before the filled length. For example, interior
            // 18 at half health gives filled 9, so the segments at 0, 3 and 6 are lit.
            int filled = inner * Math.Max(0, o.Health) / max;
            for (int x = 0; x < inner; x += 3)
            {
                b.FillRect(left + 1 + x, top + 1, Math.Min(2, inner - x), 2,
                    x < filled ? remaining : (byte)251);
            }
        }
    }
}
