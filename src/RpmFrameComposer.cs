/*
 * Turns the game controller's state into one 256x240 frame. Render picks a drawing routine from
 * game.Screen, and each routine paints back to front, so later fills cover earlier ones. Menu
 * panels are placed from game.Labels, result rows from game.Rows and stat bars from game.Bars. Two
 * scratch rasters persist between frames: one holds the boot and title art, which is copied up by
 * a lift, and one holds the car preview, whose backdrop is keyed out before blitting. The scene's
 * camera is reset whenever the controller's count of started races changes.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Composes every screen: the pictorial art for the title screens, the floor
    /// line and sunken panels for the menus, the car preview on its platform, and
    /// the race view with its effects and HUD. Pure data -> a 256x240 raster.
    /// </summary>
    public sealed class RpmFrameComposer
    {
        /// <summary>
        /// The Floor band covers every row from here to 240.
        /// </summary>
        const int FloorY = 196;  // the status floor line
        /// <summary>
        /// Lowest rows of the title art and the boot mark; LiftFor uses them to decide how far the
        /// art is shifted up.
        /// </summary>
        const int TitleLogoBottom = 213;
        const int BootMarkBottom = 138;
        /// <summary>
        /// Size of the panel behind each menu item; these values also serve as ellipse radii in
        /// DrawCarSelect.
        /// </summary>
        const int ItemRowW = 140, ItemRowH = 14;
        /// <summary>
        /// BodyLineH is the row height used to size the controls panel; SwatchSize is the paint
        /// square in each result row.
        /// </summary>
        const int BodyLineH = 12, SwatchSize = 8;

        /// <summary>
        /// Built once for the given track; its camera is jolted by DrawRace and reset by Render.
        /// </summary>
        readonly RpmSceneRenderer scene;
        /// <summary>
        /// Reused each frame and rebuilt only when the raster width changes.
        /// </summary>
        Dunk98Raster scratch, carScratch;
        /// <summary>
        /// Last RacesStarted value seen, compared on every Render.
        /// </summary>
        int seenRaces;

        public RpmFrameComposer(RpmTrack track)
        {
            // The car drawer and the car art warm-up are set before any frame is drawn.
            scene = RpmSceneRenderer.ForSaltcliff(track);
            scene.CarDrawer = RpmCarArt.Draw;
            RpmCarArt.Warm();
        }

        public RpmSceneRenderer Scene { get { return scene; } }

        public void ResetCamera() { scene.ResetCamera(); }

        public void Render(Dunk98Raster raster, RpmGameController game, float dt)
        {
            // every fresh race starts the camera behind the car, not from the last race
            if (game.RacesStarted != seenRaces) { seenRaces = game.RacesStarted; scene.ResetCamera(); }
            // Screens not listed leave the raster as it was. Paused and Cheats redraw the race
            // with dt 0, which keeps the camera still and skips the jolt check, and then lay the
            // pause veil on top.
            switch (game.Screen)
            {
                case RpmScreen.Boot: RenderLifted(raster, game, true); break;
                case RpmScreen.Title: RenderLifted(raster, game, false); break;
                case RpmScreen.MainMenu: DrawMainMenu(raster, game); break;
                case RpmScreen.Controls: DrawControls(raster, game); break;
                case RpmScreen.CarSelect: DrawCarSelect(raster, game); break;
                case RpmScreen.Race: DrawRace(raster, game, dt); break;
                case RpmScreen.Paused: DrawRace(raster, game, 0f); DrawPause(raster, game); break;
                case RpmScreen.Cheats: DrawRace(raster, game, 0f); DrawPause(raster, game); break;
                case RpmScreen.Results: DrawResults(raster, game); break;
                case RpmScreen.Prize: DrawPrize(raster); break;
                case RpmScreen.Shareware: DrawShareware(raster); break;
            }
        }

        // the boot and title art, lifted so that the first label of the screen
        // sits below the art
        void RenderLifted(Dunk98Raster r, RpmGameController game, bool boot)
        {
            // Both variants first draw into the shared scratch raster, so the art can be copied
            // shifted instead of drawn at an offset.
            Dunk98Raster art = Scratch(r.Width);
            int w = r.Width;
            int frame = game.ScreenFrames;
            int lift;
            if (boot)
            {
                // Example: a Heading label at Y 100 gives a lift of 138 - 98 = 40, which is inside
                // the limit of 60.
                lift = LiftFor(game, RpmLabelStyle.Heading, BootMarkBottom, 60);
                RpmMenuArt.DrawBackdrop(art, 0, frame);
                r.FillRect(0, 0, w, 240, RpmUiColors.Black);
                // Art rows from lift onward are copied to row 0; the last lift rows keep the black
                // fill.
                System.Array.Copy(art.Color, lift * w, r.Color, 0, (240 - lift) * w);
                return;
            }
            lift = LiftFor(game, RpmLabelStyle.Item, TitleLogoBottom, 44);
            RpmTitleArt.Draw(art, frame);
            // With no lift the whole art is copied; otherwise only FloorY rows are copied, and the
            // floor band repaints the rows below.
            if (lift == 0) { System.Array.Copy(art.Color, r.Color, w * 240); return; }
            System.Array.Copy(art.Color, lift * w, r.Color, 0, FloorY * w);
            Floor(r, FloorY);
        }

        /// <summary>
        /// Only the first label with the given style counts, and the art bottom is placed 2 pixels
        /// above its Y; a Title item at Y 190 gives 213 - 188 = 25. With no such label the lift is
        /// 0; results are clamped to 0..maxLift.
        /// </summary>
        static int LiftFor(RpmGameController game, RpmLabelStyle style, int artBottom, int maxLift)
        {
            IReadOnlyList<RpmLabel> labels = game.Labels;
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].Style != style) continue;
                int lift = artBottom - (labels[i].Y - 2);
                return lift < 0 ? 0 : (lift > maxLift ? maxLift : lift);
            }
            return 0;
        }

        Dunk98Raster Scratch(int width)
        {
            if (scratch == null || scratch.Width != width) scratch = new Dunk98Raster(width);
            return scratch;
        }

        void DrawMainMenu(Dunk98Raster r, RpmGameController game)
        {
            int w = r.Width;
            RpmTitleArt.DrawGround(r);
            Floor(r, FloorY);
            const int logoScale = 3;
            // Logo at scale 3, centred horizontally with its top at row 30.
            RpmTitleArt.DrawLogo(r, (w - RpmUiLayout.LogoWidth(logoScale)) / 2, 30, logoScale);
            DrawItemRows(r, game);
        }

        // the panel behind every selectable line
        void DrawItemRows(Dunk98Raster r, RpmGameController game)
        {
            IReadOnlyList<RpmLabel> labels = game.Labels;
            int width = r.Width;
            for (int i = 0; i < labels.Count; i++)
            {
                RpmLabel l = labels[i];
                if (l.Style != RpmLabelStyle.Item && l.Style != RpmLabelStyle.ItemSelected) continue;
                bool selected = l.Style == RpmLabelStyle.ItemSelected;
                int pw = ItemRowW, ph = ItemRowH;
                // The 140 x 14 panel is centred on the label's anchor x and starts one row above
                // its Y; the cursor sits 4 pixels left of it at mid-height and animates with
                // ScreenFrames.
                int px = l.AnchorX(width) - pw / 2, py = l.Y - 1;
                RpmMenuArt.DrawPanel(r, px, py, pw, ph, selected);
                if (selected) RpmMenuArt.DrawCursor(r, px - 4, py + ph / 2, game.ScreenFrames);
            }
        }

        void DrawControls(Dunk98Raster r, RpmGameController game)
        {
            int w = r.Width;
            RpmTitleArt.DrawGround(r);
            Floor(r, FloorY);
            // the panel takes the extent of all left-anchored body lines
            IReadOnlyList<RpmLabel> labels = game.Labels;
            // Only left-anchored Body labels count; right is the largest label X, not a text edge.
            int top = int.MaxValue, bottom = 0, left = int.MaxValue, right = 0;
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].Style != RpmLabelStyle.Body || labels[i].Anchor != RpmAnchor.Left) continue;
                top = Math.Min(top, labels[i].Y);
                bottom = Math.Max(bottom, labels[i].Y + BodyLineH);
                left = Math.Min(left, labels[i].X);
                right = Math.Max(right, labels[i].X);
            }
            // With no such labels only the ground and floor are drawn.
            if (top == int.MaxValue) return;
            // The panel spans from 8 pixels above the first line to 8 below the last 12-pixel row,
            // across the screen with 8-pixel margins.
            int x = 8, y = top - 8, h = bottom - top + 16;
            Sunken(r, x, y, w - 16, h);
            // a divider above every row of the left column but the first
            for (int i = 0; i < labels.Count; i++)
            {
                RpmLabel l = labels[i];
                if (l.Style != RpmLabelStyle.Body || l.Anchor != RpmAnchor.Left) continue;
                if (l.X == left && l.Y > top) r.FillRect(x + 3, l.Y - BodyLineH / 3, w - 22, 1, RpmUiColors.TealDark);
            }
            // A vertical divider appears only when labels start at two or more X positions, 8
            // pixels left of the rightmost.
            if (right > left) r.FillRect(right - 8, y + 4, 1, h - 8, RpmUiColors.TealDark);
        }

        void DrawCarSelect(Dunk98Raster r, RpmGameController game)
        {
            int w = r.Width;
            // sky is the horizontal centre of the preview area; the hatching, platform, dots,
            // arrows and car are all placed from it.
            int sky = game.PreviewX + game.PreviewWidth / 2;
            int centre = 128;
            int platform = centre - 14;
            // Animation time in quarters of screen frames; the dots divide it by 4 again.
            int frame = game.ScreenFrames / 4;
            // the backdrop behind the car
            r.FillRect(0, 0, w, centre, RpmUiColors.Teal);
            // the stripes across the backdrop, and the hatching behind the car
            for (int x = 20; x < w; x += 40)
            {
                r.FillRect(x, 0, 1, centre, RpmUiColors.TealDark);
                r.FillRect(x + 1, 0, 1, centre, RpmUiColors.TealLight);
            }
            for (int y = 0; y < centre; y += 4)
            {
                // Each 4-row band is snapped to a multiple of 4, making a stepped diagonal strip
                // 56 wide with a magenta left edge; at sky 128, y 0 gives 160 and y 40 gives 124.
                int inset = (sky + 60 - y * 9 / 10) / 4 * 4 - 28;
                r.FillRect(inset, y, 56, 4, RpmUiColors.Purple);
                r.FillRect(inset - 4, y, 4, 4, RpmUiColors.Magenta);
            }
            r.FillRect(0, centre - 6, w, 6, RpmUiColors.Navy);
            r.FillRect(0, centre - 7, w, 1, RpmUiColors.IceBlue);
            // the gap between the scene and the floor line is solid
            r.FillRect(0, centre, w, 240 - centre, RpmUiColors.Black);
            // Dither fades the top six rows of the lower half; below it, TealDark lines run every
            // 18 rows from row 142.
            RpmUiDraw.DitherRect(r, 0, centre, w, 6, RpmUiColors.TealDark, 8);
            for (int y = centre + 14; y < 240; y += 18) r.FillRect(0, y, w, 1, RpmUiColors.TealDark);

            // the platform the car stands on
            RpmUiDraw.Ellipse(r, sky, platform + 4, 66, 15, RpmUiColors.Black);
            // With the black ellipse drawn 4 pixels lower before it, these same-size ellipses
            // leave black and grey rims under the ice top; the inner ones use radii 64 by 14 and
            // 52 by 12.
            RpmUiDraw.Ellipse(r, sky, platform + 2, 66, 15, RpmUiColors.GreyDark);
            RpmUiDraw.Ellipse(r, sky, platform, 66, 15, RpmUiColors.IceBlue);
            RpmUiDraw.Ellipse(r, sky, platform, 64, ItemRowH, RpmUiColors.Navy);
            RpmUiDraw.Ellipse(r, sky, platform, 52, BodyLineH, RpmUiColors.TealDark);
            // eight grey dots turning round the platform
            int step = (frame / 4) & 7;
            // step advances every 16 screen frames and cycles 0..7; step*45/8 adds 0, 5, 11 and so
            // on up to 39 degrees, so the dots creep less than one 45-degree gap and then jump
            // back.
            for (int i = 0; i < 8; i++)
            {
                double a = (i * 45 + step * 45 / 8) * Math.PI / 180.0;
                // The dots lie on an ellipse with radii 59 by 13 around the platform centre.
                int dx = sky + (int)Math.Round(Math.Cos(a) * 59), dy = platform + (int)Math.Round(Math.Sin(a) * 13);
                r.FillRect(dx - 1, dy, 3, 1, RpmUiColors.Grey);
            }
            // the arrows either side of the platform
            DrawArrow(r, System.Math.Max(2, sky - 66 - 14), platform - 6, true);
            DrawArrow(r, System.Math.Min(w - 9, sky + 66 + 8), platform - 6, false);
            // The car is centred 16 pixels above the platform centre.
            DrawPreviewCar(r, game.CarCursor, game.PreviewYawDeg, sky, platform - 16);

            // the box that holds the stat panels
            int px = (w - FloorY) / 2 - 10, py = 133, ph = 218 - py, pw = 216;
            r.FillRect(px + 3, py + 3, pw, ph, RpmUiColors.Black);
            r.BevelBox(px, py, pw, ph, RpmUiColors.Teal, RpmUiColors.IceBlue, RpmUiColors.Black);
            RpmUiDraw.Rect(r, px + 2, py + 2, pw - 4, ph - 4, RpmUiColors.TealDark);
            int dividerY = 164;
            // A two-row divider at row 164, a Hero line over a black one, 12 pixels shorter than
            // the box.
            r.FillRect(px + 6, dividerY, pw - BodyLineH, 1, RpmUiColors.Hero);
            r.FillRect(px + 6, dividerY + 1, pw - BodyLineH, 1, RpmUiColors.Black);
            // the two flat panels and the stat bars
            DrawSidePlate(r, game.SidePlateX(true), game.OpponentsPlateWidth, 80);
            DrawSidePlate(r, game.SidePlateX(false), 66, 54);
            r.FillRect(game.SidePlateX(true) + 4, 107, game.OpponentsPlateWidth - 8, 1, RpmUiColors.TealDark);
            IReadOnlyList<RpmStatBar> bars = game.Bars;
            for (int i = 0; i < bars.Count; i++)
            {
                RpmStatBar b = bars[i];
                RpmMenuArt.DrawStatBar(r, b.X, b.Y, b.Width, b.Segments);
            }
        }

        static void DrawSidePlate(Dunk98Raster r, int x, int w, int h)
        {
            // Shadow, bevelled face, inner outline, then a rule 14 rows below the top, in that
            // order so each covers the last.
            int y = 52;
            r.FillRect(x + 3, y + 3, w, h, RpmUiColors.Black);
            r.BevelBox(x, y, w, h, RpmUiColors.Teal, RpmUiColors.IceBlue, RpmUiColors.Black);
            RpmUiDraw.Rect(r, x + 2, y + 2, w - 4, h - 4, RpmUiColors.TealDark);
            r.FillRect(x + 4, y + ItemRowH, w - 8, 1, RpmUiColors.TealDark);
        }

        void DrawPreviewCar(Dunk98Raster r, int model, float yawDeg, int cx, int cy)
        {
            int w = r.Width;
            // The scratch is a full raster cleared to fully transparent on every call.
            if (carScratch == null || carScratch.Width != w) carScratch = new Dunk98Raster(w);
            var none = new UnityEngine.Color32(0, 0, 0, 0);
            carScratch.Clear(none);
            RpmCarArt.DrawPreview(carScratch, model, 0, yawDeg, 13f, 15f, 30f, false);
            // the preview's backdrop colour becomes see-through
            UnityEngine.Color32[] src = carScratch.Color;
            for (int i = 0; i < src.Length; i++)
            {
                // Only an exact RGB match is keyed out; alpha is not compared, and near colours
                // stay opaque.
                if (src[i].r == 14 && src[i].g == 18 && src[i].b == 26) src[i] = none;
            }
            // The scratch centre, column w/2 and row 120, lands on (cx, cy).
            RpmUiDraw.Blit(r, src, w, 240, cx - w / 2, cy - 120);
        }

        static void DrawArrow(Dunk98Raster r, int x, int y, bool mirror)
        {
            for (int row = 0; row < Arrow.Length; row++)
            {
                string line = Arrow[row];
                for (int col = 0; col < line.Length; col++)
                {
                    // Mirroring reads each row right to left; '.' leaves the pixel unchanged.
                    char ch = line[mirror ? line.Length - 1 - col : col];
                    if (ch == 'X') RpmUiDraw.Plot(r, x + col, y + row, RpmUiColors.Ice);
                    else if (ch == 'B') RpmUiDraw.Plot(r, x + col, y + row, RpmUiColors.Black);
                }
            }
        }

        void DrawRace(Dunk98Raster r, RpmGameController game, float dt)
        {
            RpmRace race = game.Race;
            // A jolt starts only on frames that advance time, so a paused redraw cannot start one.
            if (dt > 0f && PlayerHit(game.Feedback)) scene.Camera.Jolt();
            // The scene goes first: the flames read its depth buffer, and streaks, HUD, map and
            // tank are painted over it in that order.
            scene.Render(r, race, race.PlayerIndex, dt);
            RpmCar car = race.Player;
            RpmBoostArt.DrawFlames(r, race, game.Frame);
            RpmBoostArt.DrawStreaks(r, car.Draft, car.NitroOn, game.Frame);
            RpmHudState h = game.Hud;
            RpmHudArt.Draw(r, h.SpeedKmh, h.Rpm, h.RedlineRpm, h.Gear, h.Position, h.Cars,
                           h.Lap, h.Laps, h.CurrentLapMs, h.BestLapMs, h.RaceMs, h.CountdownValue);
            RpmHudMap.Draw(r, race);
            RpmBoostArt.DrawNitroTank(r, h.NitroTank, car.NitroOn, game.Frame);
        }

        /// <summary>
        /// True if this frame's feedback holds any Wall or Bump sound.
        /// </summary>
        static bool PlayerHit(RpmFeedback feedback)
        {
            for (int i = 0; i < feedback.SoundCount; i++)
            {
                RpmSound s = feedback.Sound(i).Sound;
                if (s == RpmSound.Wall || s == RpmSound.Bump) return true;
            }
            return false;
        }

        void DrawPause(Dunk98Raster r, RpmGameController game)
        {
            int w = r.Width;
            // The panel is centred, at most 240 wide, and keeps 10 pixels clear at each side.
            int panelW = Math.Min(240, w - 20), panelX = (w - panelW) / 2;
            for (int y = 0; y < 240; y++)      // the scanline veil over the paused scene
            {
                int row = y * w;
                // Starting at y & 1 blackens alternate pixels in a checkerboard that shifts each
                // row, so half the scene stays visible.
                for (int x = y & 1; x < w; x += 2) r.Color[row + x] = RpmUiColors.Black;
            }
            int panelY = 70, panelH = 108;
            r.FillRect(panelX + 3, panelY + 3, panelW, panelH, RpmUiColors.Black);
            r.BevelBox(panelX, panelY, panelW, panelH, RpmUiColors.Teal, RpmUiColors.IceBlue, RpmUiColors.Black);
            RpmUiDraw.Rect(r, panelX + 2, panelY + 2, panelW - 4, panelH - 4, RpmUiColors.TealDark);
            // Item panels reuse the same label positions as the menus.
            DrawItemRows(r, game);
        }

        void DrawResults(Dunk98Raster r, RpmGameController game)
        {
            int w = r.Width;
            RpmTitleArt.DrawGround(r);
            Floor(r, FloorY);
            Chequer(r, w);
            IReadOnlyList<RpmResultRow> rows = game.Rows;
            // With no rows, only the ground, floor and chequer are drawn.
            if (rows.Count == 0) return;
            RpmResultRow last = rows[rows.Count - 1];
            // The frame runs from row 38 to 4 pixels below the last row's bottom, so it is sized
            // by the last row.
            Sunken(r, 4, 38, w - 8, last.Y + last.Height + 4 - 38);
            for (int i = 0; i < rows.Count; i++)
            {
                RpmResultRow row = rows[i];
                RpmMenuArt.DrawPanel(r, row.X, row.Y + 2, row.Width, row.Height - 3, row.IsPlayer);
                var paint = RpmCarPaints.Swatch(row.SpecIndex, row.Livery);
                // The swatch is centred in the row's panel: a row at Y 50 with height 17 gives a
                // panel at 52, 14 tall, and sy = 55.
                int sy = row.Y + 2 + (row.Height - 3 - SwatchSize) / 2;
                int sx = row.X + 21;
                r.FillRect(sx - 1, sy - 1, SwatchSize + 2, SwatchSize + 2, RpmUiColors.Black);
                // paint[1] fills the swatch, and paint[0] and paint[2] cover its top and bottom
                // two rows, inside a 1-pixel black border.
                r.FillRect(sx, sy, SwatchSize, SwatchSize, paint[1]);
                r.FillRect(sx, sy, SwatchSize, 2, paint[0]);
                r.FillRect(sx, sy + SwatchSize - 2, SwatchSize, 2, paint[2]);
            }
        }

        void DrawPrize(Dunk98Raster r)
        {
            int w = r.Width;
            RpmTitleArt.DrawGround(r);
            Floor(r, FloorY);
            Chequer(r, w);
            Sunken(r, 24, 30, w - 48, 130);
        }

        void DrawShareware(Dunk98Raster r)
        {
            int w = r.Width;
            RpmTitleArt.DrawGround(r);
            Floor(r, FloorY);
            // A smaller logo at scale 2 with its top at row 7, above the sunken frame.
            RpmTitleArt.DrawLogo(r, (w - RpmUiLayout.LogoWidth(2)) / 2, 7, 2);
            Sunken(r, 20, 36, w - 40, 106);
        }

        static void Floor(Dunk98Raster r, int y)
        {
            int w = r.Width;
            // The fill comes first, then the ice edge and black line, then an 8-row dither beneath
            // them.
            r.FillRect(0, y, w, 240 - y, RpmUiColors.TealDark);
            r.FillRect(0, y, w, 1, RpmUiColors.IceBlue);
            r.FillRect(0, y + 1, w, 1, RpmUiColors.Black);
            RpmUiDraw.DitherRect(r, 0, y + 2, w, 8, RpmUiColors.Black, 8);
        }

        static void Sunken(Dunk98Raster r, int x, int y, int w, int h)
        {
            // Black and IceBlue are passed in the opposite order from the raised boxes in this
            // class.
            r.BevelBox(x, y, w, h, RpmUiColors.Face, RpmUiColors.Black, RpmUiColors.IceBlue);
            RpmUiDraw.Rect(r, x + 1, y + 1, w - 2, h - 2, RpmUiColors.TealDark);
        }

        static void Chequer(Dunk98Raster r, int w)
        {
            // Two rows of 4-pixel squares across the top; the second row is shifted by one square,
            // giving a chequer.
            for (int y = 0; y < 8; y += 4)
            {
                for (int x = 0; x < w; x += 4)
                {
                    bool on = ((x / 4 + y / 4) % 2) == 0;   // ice squares over black
                    r.FillRect(x, y, 4, 4, on ? RpmUiColors.Ice : RpmUiColors.Black);
                }
            }
        }

        // the 7x13 arrow: X is the ice fill, B the black border. Rows are top
        // first; DrawArrow mirrors it for the left side.
        static readonly string[] Arrow =
        {
            "B......", "BB.....", "BXB....", "BXXB...", "BXXXB..", "BXXXXB.",
            "BXXXXXB", "BXXXXB.", "BXXXB..", "BXXB...", "BXB....", "BB.....", "B......",
        };
    }
}
