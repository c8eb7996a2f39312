/*
 * Draws the game's menu and overlay screens into a 240-row Dunk98Raster, either building a whole
 * frame or working over the frame already there. Screens are assembled from a few shared pieces: a
 * cached stadium backdrop with top band and hint bar, bevelled panels, emboss plates, the blinking
 * ball cursor and kit chips, with rectangles taken from Liga98ScreenLayout. The match renderer
 * draws the empty stadium, the restaged title player and the team-select figures into one scratch
 * raster, and that raster is then copied into the target. Because each of those steps overwrites
 * scratch, the menu backdrop is kept in its own array. Tick values set the blink and animation
 * phases.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // ROLE: paints every flat-165 Basketbrawl screen — the SBINT1 boot mark, the LICENCECOVER_Liga98
    // sheet or its re-stage as the title, and the menu dialogs (emboss plates, ball cursor, star hint
    // plates, kit chips, stat-bar rows, kit previews).
    // DEPENDS: Dunk98Raster, Liga98UiColors, Liga98Palette, Liga98ScreenLayout, LicenceCoverArt, Liga98MatchRenderer.
    // OBSERVABLE: 240-line flat-165 views for boot, title, restaged title, main menu, team select,
    // difficulty, controls, shareware, result card, goal card, pause, cheats page.
    public sealed class Liga98ScreenArt
    {
        /// <summary>
        /// Shared match renderer; MenuBase and DrawTitleRestaged call RenderFrom on it, and
        /// DrawTitleRestaged briefly changes its StarBoost.
        /// </summary>
        private readonly Liga98MatchRenderer renderer;
        /// <summary>
        /// One scratch raster at the width of the latest target, reused by the restaged title, the
        /// menu backdrop and the kit previews; each of them overwrites it, so nothing can keep data
        /// in it between calls.
        /// </summary>
        private Dunk98Raster scratch;
        /// <summary>
        /// The veiled empty-stadium frame that MenuBase copies into every menu screen, rendered
        /// once and kept until the target width changes, which backdropWidth records.
        /// </summary>
        private Color32[] backdrop;
        private int backdropWidth;
        const string IconKeys = "Wo#lPkY";

        /// <summary>
        /// Colours the icon sprites below are built from, passed to FromRows together with
        /// IconKeys.
        /// </summary>
        static readonly Color32[] IconPalette = new[]
        {
            Liga98Palette.White, Liga98UiColors.Outline, Liga98Palette.BallBlack,
            Liga98Palette.BallLight, Liga98Palette.PaleGrey, Liga98UiColors.KeyDark, Liga98Palette.Yellow,
        };
        /// <summary>
        /// Two frames of the ball icon; Cursor alternates between them every eight ticks, and frame
        /// 0 also serves as the pennant ball and the lit difficulty ball.
        /// </summary>
        static readonly Liga98Sprite[] BallIcon =
        {
            Liga98Sprite.FromRows(new[]
            {
                "..ooo..", ".oW#Wo.", "oW###Wo", "olW#WWo", "o#lWW#o", ".o#lWo.", "..ooo.."
            }, IconKeys, IconPalette),
            Liga98Sprite.FromRows(new[]
            {
                "..ooo..", ".o#WWo.", "oWW#W#o", "olWWW#o", "o##WWWo", ".ol#Wo.", "..ooo.."
            }, IconKeys, IconPalette),
        };
        /// <summary>
        /// Greyed ball drawn for the difficulty balls that a rung does not reach.
        /// </summary>
        static readonly Liga98Sprite BallDim = Liga98Sprite.FromRows(new[]
        {
            "..ooo..", ".okkko.", "okkkkko", "okkkkko", "okkkkko", ".okkko.", "..ooo.."
        }, IconKeys, IconPalette);
        /// <summary>
        /// Drawn on locked team columns and on difficulty rungs closed in shareware mode.
        /// </summary>
        static readonly Liga98Sprite Padlock = Liga98Sprite.FromRows(new[]
        {
            "..ooo..", ".oPPPo.", ".oo.oo.", "ooooooo", "oPPPPPo", "oPPoPPo", "oPPoPPo", "okkkkko",
            "ooooooo"
        }, IconKeys, IconPalette);
        /// <summary>
        /// Team-select arrows beside the active preview window; DrawTeamSelect moves each one pixel
        /// outward on alternate eight-tick phases.
        /// </summary>
        static readonly Liga98Sprite ArrowLeft = Liga98Sprite.FromRows(new[]
        {
            "....oo", "...oWo", "..oWWo", ".oWWWo", "oWWWWo", ".oWWWo", "..oWWo", "...oWo", "....oo"
        }, IconKeys, IconPalette);
        static readonly Liga98Sprite ArrowRight = Liga98Sprite.FromRows(new[]
        {
            "oo....", "oWo...", "oWWo..", "oWWWo.", "oWWWWo", "oWWWo.", "oWWo..", "oWo...", "oo...."
        }, IconKeys, IconPalette);
        /// <summary>
        /// The blinking star beside each goal-card chip.
        /// </summary>
        static readonly Liga98Sprite Star = Liga98Sprite.FromRows(new[]
        {
            "....W....", "....W....", "....W....", "...WWW...", "WWWWWWWWW", "...WWW...", "....W....",
            "....W....", "....W...."
        }, IconKeys, IconPalette);

        /// <summary>
        /// Built on first use by DrawTitleRestaged and reused after that; only its pose time
        /// changes per call.
        /// </summary>
        Liga98RenderState titleState;
        /// <summary>
        /// Index of the back row on the cheats page, which DrawCheatsPage draws selected.
        /// </summary>
        public const int CheatsBackRow = 3;
        /// <summary>
        /// Names for the plate kinds that Plate and PlateFace take as plain ints: 0 idle, 1 hot, 2
        /// deep, 3 locked.
        /// </summary>
        const int PlateIdle = 0;
        const int PlateHot = 1;
        const int PlateDeep = 2;
        const int PlateLocked = 3;

        /// <summary>
        /// Field of view for the restaged title camera; the same value also divides ticks into pose
        /// time for the title and preview figures, so tick 90 gives pose time 1.5.
        /// </summary>
        const float TitleFov = 60f;
        /// <summary>
        /// Eye and target are offsets from the title player's position, so the camera follows
        /// wherever that player stands.
        /// </summary>
        static readonly Dunk98Vec3 TitleEye = new Dunk98Vec3(0.1f, 1.4f, -1.25f);
        static readonly Dunk98Vec3 TitleTarget = new Dunk98Vec3(-0.9f, 5.2f, 30f);
        /// <summary>
        /// First row of the rendered scene that is copied into the restaged title.
        /// </summary>
        const int TitleSourceTop = 69;
        /// <summary>
        /// Holds zero players and no visible ball, so rendering it gives the bare stadium used as
        /// the menu backdrop.
        /// </summary>
        readonly Liga98RenderState emptyState = new Liga98RenderState();
        /// <summary>
        /// Per-side preview cache: the player model is rebuilt only when that side's kit changes.
        /// </summary>
        readonly Liga98PlayerModel[] previewModel = new Liga98PlayerModel[2];
        readonly Liga98Kit[] previewKit = new Liga98Kit[2];
        /// <summary>
        /// One skeleton shared by both previews; it is solved afresh before each draw.
        /// </summary>
        readonly Dunk98Skeleton previewSkeleton = new Dunk98Skeleton();

        public Liga98ScreenArt(Liga98MatchRenderer renderer)
        {
            this.renderer = renderer;
            // Strips the empty state down to scenery before any backdrop is rendered from it.
            emptyState.PlayerCount = 0;
            emptyState.BallVisible = false;
        }

        // Boot tick is unused: the mark is still.
        public void DrawBoot(Dunk98Raster raster, int tick)
        {
            int w = raster.Width;
            // Clears the full 240-row frame to black before the mark goes on.
            raster.FillRect(0, 0, w, 240, Liga98Palette.Black);
            Liga98ScreenLayout.BootMark(w, out int cx, out int cy);
            DrawPennant(raster, cx, cy);
        }

        // The SBINT1 mark: a 64px pole and the B/W/R-banded pennant streaming right.
        static void DrawPennant(Dunk98Raster raster, int cx, int cy)
        {
            // The pole stands 40 px left of the mark centre, and the pennant starts just past its
            // 4 px face.
            int poleX = cx - 40;
            int pennantX = poleX + 4;
            // Outline, then grey face, then a one-pixel dark right edge, each drawn over the last.
            raster.FillRect(poleX - 1, cy - 30, 6, 66, Liga98UiColors.Outline);
            raster.FillRect(poleX, cy - 29, 4, 64, Liga98Palette.PaleGrey);
            raster.FillRect(poleX + 3, cy - 29, 1, 64, Liga98UiColors.KeyDark);
            // Pass 0 lays every column's outline before pass 1 fills any colour. Each outline
            // spills a pixel to either side, so this order keeps it from painting over a
            // neighbour's bands.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < 36; i++)
                {
                    // The half-height shrinks linearly from 12 at the pole to 1 at the tip; i = 17
                    // gives 12 - 187/35 = 7. Each column spans four times that: 48 px at the pole
                    // down to 4 px at the tip, across 36 two-pixel columns.
                    int half = 12 - 11 * i / 35;
                    int x = pennantX + i * 2;
                    int top = cy - 4 - half * 2;
                    int bottom = cy - 4 + half * 2;
                    if (pass == 0)
                    {
                        raster.FillRect(x - 1, top - 2, 4, bottom - top + 4, Liga98UiColors.Outline);
                    }
                    else
                    {
                        // Three equal bands by integer division, with any remainder going to the
                        // white middle; a height of 4 gives bands of 1, 2 and 1.
                        int band = (bottom - top) / 3;
                        raster.FillRect(x, top, 2, band, Liga98UiColors.LogoBlue);
                        raster.FillRect(x, top + band, 2, bottom - top - band * 2, Liga98Palette.White);
                        raster.FillRect(x, bottom - band, 2, band, Liga98Palette.Crimson);
                    }
                }
            }
            // A little ball at the top of the pole, drawn over the pennant.
            BlitScaled(raster, BallIcon[0], poleX + 2, cy - 36, 2);
        }

        public void DrawTitle(Dunk98Raster r, int tick)
        {
            int w = r.Width;
            var cover = LicenceCover_Liga98.Art;
            // The whole frame is filled with the cover's border colour first, so any area the
            // cover does not reach reads as border.
            r.FillRect(0, 0, w, 240, cover.BorderColor);
            Liga98UiRect ch = Liga98ScreenLayout.TitleCover(w);
            cover.Blit(r.Color, w, 240, ch.X, ch.Y, 5,
                false);
            // The prompt plate and hint bar are drawn after the cover so they sit on top of it.
            Plate(r, Liga98ScreenLayout.TitlePrompt(w), 0);
            HintBar(r);
        }

        public void DrawTitleRestaged(Dunk98Raster r, int tick)
        {
            int w = r.Width;
            // Scratch must match the target width because the scene is copied across as whole
            // rows.
            EnsureScratch(w);
            if (titleState == null)
            {
                titleState = new Liga98RenderState();
                titleState.PlayerCount = 1;
                titleState.Kit[0] = Liga98KitTable.Home(0);
                titleState.Hair[0] = Liga98Palette.HairBrown;
                titleState.Skin[0] = Liga98Palette.SkinMid;
                titleState.Number[0] = 9;
                titleState.BallVisible = false;
                titleState.Facing[0] = 1.6307963f;
                titleState.Pose[0] = Liga98Pose.Idle;
                titleState.X[0] = -4f;
                titleState.Z[0] = 14f;
            }
            // Only the pose clock advances between calls; negative ticks hold the first pose.
            titleState.PoseTime[0] = (tick < 0 ? 0 : tick) / TitleFov;
            float px = titleState.X[0];
            float pz = titleState.Z[0];
            // StarBoost is set to 2 for this render only and then restored, because the same
            // renderer draws the other scenes.
            int savedBoost = renderer.StarBoost;
            renderer.StarBoost = 2;
            // The camera is placed relative to the player. With the player at (-4, 14), the eye
            // sits at (-3.9, 1.4, 12.75) and looks toward (-4.9, 5.2, 44).
            renderer.RenderFrom(
                scratch,
                titleState,
                new Dunk98Vec3(px + TitleEye.X, TitleEye.Y, pz + TitleEye.Z),
                new Dunk98Vec3(px + TitleTarget.X, TitleTarget.Y, pz + TitleTarget.Z),
                TitleFov);
            renderer.StarBoost = savedBoost;
            const int cornerHeight = 12;
            const int sideWidth = 5;
            const int bottomLine = 154;
            // Source row for a 142-row strip that lands on frame rows 12 to 153. It is clamped so
            // the strip never reads past row 240; here min(69, 98) keeps 69, so scene rows 69 to
            // 210 are shown.
            int srcY = Math.Max(0, Math.Min(TitleSourceTop, 240 - (bottomLine - cornerHeight)));
            // The copy goes first, and the frame pieces below overwrite its edges, so the scene
            // shows only inside the border.
            Array.Copy(scratch.Color, srcY * w, r.Color, cornerHeight * w, (bottomLine - cornerHeight) * w);
            var frame = Liga98UiColors.Frame;
            r.FillRect(0, 0, w, cornerHeight - 1, frame);
            // Half the span between the side frames. For w = 320, brand = 155, which gives a blue
            // run over x 7 to 159 and a crimson run over x 160 to 312.
            int brand = (w - sideWidth * 2) / 2;
            // Thin brand stripe just below the outer edge, blue on the left half and crimson on the right.
            r.FillRect(sideWidth + 2, 4, brand - 2, 3, Liga98UiColors.LogoBlue);
            r.FillRect(sideWidth + brand, 4, w - sideWidth * 2 - brand - 2, 3, Liga98Palette.Crimson);
            r.FillRect(0, cornerHeight - 1, w, 1, Liga98UiColors.Outline);
            // Each 5 px side frame keeps a one-pixel outline on its inner edge.
            r.FillRect(0, cornerHeight, sideWidth, bottomLine - cornerHeight, frame);
            r.FillRect(sideWidth, cornerHeight, 1, bottomLine - cornerHeight, Liga98UiColors.Outline);
            r.FillRect(w - sideWidth, cornerHeight, sideWidth, bottomLine - cornerHeight, frame);
            r.FillRect(w - sideWidth - 1, cornerHeight, 1, bottomLine - cornerHeight, Liga98UiColors.Outline);
            r.FillRect(0, bottomLine, w, 1, Liga98UiColors.Outline);
            r.FillRect(0, bottomLine + 1, w, 240 - bottomLine - 1, frame);
            // The shade strips on the outer top and side edges go last, so they sit over every
            // frame piece.
            r.FillRect(0, 0, w, 2, Liga98UiColors.FrameShade);
            r.FillRect(0, 0, 2, 240, Liga98UiColors.FrameShade);
            r.FillRect(w - 2, 0, 2, 240, Liga98UiColors.FrameShade);
            Liga98UiRect lg = Liga98ScreenLayout.TitleLogo(w);
            Liga98Logo.Draw(r, lg.X, lg.Y, 4);
            Plate(r, Liga98ScreenLayout.TitlePrompt(w), 0);
            // The hint bar overwrites the lower frame from row 223 down.
            HintBar(r);
            }

        public void DrawMainMenu(Dunk98Raster r, int tick, int selected, bool shareware)
        {
            int w = r.Width;
            // MenuBase lays down the backdrop, top band and hint bar; everything after it draws on
            // top.
            MenuBase(r);
            Liga98UiRect logo = Liga98ScreenLayout.MenuLogo(w);
            Liga98Logo.Draw(r, logo.X, logo.Y, 3);
            Panel(r, Liga98ScreenLayout.MenuPanel(w), true);
            // Only the selected row is hot, so an out-of-range selection lights none.
            for (int i = 0; i < 3; i++)
            {
                Liga98UiRect row = Liga98ScreenLayout.MenuRow(w, i);
                Plate(r, row, i == selected ? 1 : 0);
            }
            // The cursor uses the clamped index, so it always sits on one of the three rows, even
            // when no row is highlighted.
            Cursor(r, Liga98ScreenLayout.MenuRow(w, Clamp(selected, 0, 2)), tick);
            if (shareware)
            {
                Plate(r, Liga98ScreenLayout.MenuNote(w), 2);
            }
        }

        public void DrawTeamSelect(Dunk98Raster r, int tick, Liga98Kit homeKit, Liga98Kit awayKit,
            int activeSide, bool locked, int[] homeStats, int[] awayStats)
        {
            int w = r.Width;
            MenuBase(r);
            Plate(r, Liga98ScreenLayout.Header(w), 2);
            for (int side = 0; side < 2; side++)
            {
                Liga98UiRect col = Liga98ScreenLayout.TeamColumn(w, side);
                bool active = side == activeSide;
                // A 2 px frame around the column, white only for the side being chosen while
                // choices are still open.
                r.FillRect(col.X - 2, col.Y - 2, col.W + 4, col.H + 4,
                    active && !locked ? Liga98Palette.White : Liga98UiColors.Outline);
                Panel(r, col, false);
                // Hot for the active side, and for both sides once they are locked.
                Plate(r, Liga98ScreenLayout.TeamSide(w, side), active | locked ? 1 : 2);
                Liga98UiRect port = Liga98ScreenLayout.TeamPreview(w, side);
                // The preview is drawn before the padlock and arrows so those icons overlay the
                // window.
                DrawKitPreview(r, port, side, side == 0 ? homeKit : awayKit, tick);
                if (locked)
                {
                    Padlock.Blit(r, port.Right - 8, port.Y + 8, 0f);
                }
                else if (active)
                {
                    // The pair nudge in and out every eight ticks.
                    int nudge = tick / 8 & 1;
                    // (tick / 8) & 1 is 0 for ticks 0–7 and 1 for ticks 8–15. The left arrow moves
                    // left and the right arrow moves right by that pixel, so the pair spreads
                    // apart together.
                    ArrowLeft.Blit(r, port.X + 6 - nudge, port.CenterY, 0f);
                    ArrowRight.Blit(r, port.Right - 6 + nudge, port.CenterY, 0f);
                }
                Plate(r, Liga98ScreenLayout.TeamName(w, side), 2);
                Plate(r, Liga98ScreenLayout.TeamCode(w, side), 0);
                Plate(r, Liga98ScreenLayout.TeamStyle(w, side), 2);
                Plate(r, Liga98ScreenLayout.TeamStar(w, side), 2);
                // A null stats array draws no bars. At most four bars are drawn, fewer if the
                // array is shorter, and StatBar clamps each value to 0–10.
                int[] stats = side == 0 ? homeStats : awayStats;
                if (stats != null)
                {
                    for (int i = 0; i < 4 && i < stats.Length; i++)
                    {
                        StatBar(r, Liga98ScreenLayout.TeamStatBar(w, side, i), stats[i]);
                    }
                }
            }
            Plate(r, Liga98ScreenLayout.TeamVs(w), 1);
            if (locked)
            {
                Plate(r, Liga98ScreenLayout.TeamNote(w), 2);
            }
        }

        public void DrawDifficulty(Dunk98Raster r, int tick, int selected, bool shareware)
        {
            int w = r.Width;
            MenuBase(r);
            Plate(r, Liga98ScreenLayout.Header(w), 2);
            for (int i = 0; i < 3; i++)
            {
                // In shareware only the first rung can be chosen; the other two are drawn locked.
                bool lockedRung = shareware && i > 0;
                Liga98UiRect t = Liga98ScreenLayout.DifficultyPlate(w, i);
                // Locked outranks selected, so a cursor resting on a locked rung still shows the
                // locked face.
                int kind = lockedRung ? 3 : i == selected ? 1 : 0;
                // Unlike Plate, the face covers t itself with a one-pixel outline, rather than a
                // rect grown by 2 px.
                r.FillRect(t.X - 1, t.Y - 1, t.W + 2, t.H + 2, Liga98UiColors.Outline);
                PlateFace(r, t, kind);
                // Rung i lights i + 1 of its three balls, so rung 0 shows one lit ball and two dim
                // ones; locked rungs draw no balls.
                for (int b = 0; b < 3 && !lockedRung; b++)
                {
                    Liga98ScreenLayout.DifficultyBall(w, i, b, out int bx, out int by);
                    (b <= i ? BallIcon[0] : BallDim).Blit(r, bx, by, 0f);
                }
                if (lockedRung)
                {
                    Liga98ScreenLayout.DifficultyLock(w, i, out int px, out int py);
                    Padlock.Blit(r, px, py, 0f);
                }
            }
            // The cursor is clamped only to 0–2, so it can rest on a locked rung.
            Cursor(r, Liga98ScreenLayout.DifficultyPlate(w, Clamp(selected, 0, 2)), tick);
            // The panel is drawn after the rungs, so wherever the two overlap the panel covers
            // them.
            Panel(r, Liga98ScreenLayout.DifficultyPanel(w), true);
            if (shareware)
            {
                Plate(r, Liga98ScreenLayout.DifficultyNote(w), 2);
            }
        }

        public void DrawControls(Dunk98Raster r, int tick)
        {
            int w = r.Width;
            MenuBase(r);
            Plate(r, Liga98ScreenLayout.Header(w), 2);
            Liga98UiRect panel = Liga98ScreenLayout.ControlsPanel(w);
            Panel(r, panel, true);
            // Six key caps; only the first five get a divider.
            for (int i = 0; i < 6; i++)
            {
                Liga98UiRect key = Liga98ScreenLayout.ControlsKey(w, i);
                KeyCap(r, key);
                if (i < 5)
                {
                    // A stipple divider under each key but the last.
                    int gy = key.Y + 17;
                    // Dots every second pixel, starting 8 px in from each side of the panel.
                    for (int gx = panel.X + 8; gx < panel.Right - 8; gx += 2)
                    {
                        r.FillRect(gx, gy, 1, 1, Liga98UiColors.PanelLight);
                    }
                }
            }
            Panel(r, Liga98ScreenLayout.ControlsTipPanel(w), false);
        }

        public void DrawShareware(Dunk98Raster r, int tick)
        {
            int w = r.Width;
            MenuBase(r);
            Liga98UiRect logo = Liga98ScreenLayout.ShareLogo(w);
            Liga98Logo.Draw(r, logo.X, logo.Y, 3);
            Panel(r, Liga98ScreenLayout.SharePanel(w), true);
            Plate(r, Liga98ScreenLayout.ShareTitle(w), 1);
        }

        // The full-time card: applied over the FROZEN final frame, not the stadium backdrop.
        public void DrawResultCard(Dunk98Raster r, int tick, bool fullTime, Liga98Kit homeKit,
            Liga98Kit awayKit)
        {
            int w = r.Width;
            // The veil stipples half of the existing pixels rather than replacing the frame, so
            // the match stays visible behind the card.
            Veil(r);
            Liga98UiRect card = Liga98ScreenLayout.Card(w, fullTime);
            Panel(r, card, false);
            Plate(r, Liga98ScreenLayout.CardTitle(w), 1);
            Liga98UiRect score = Liga98ScreenLayout.CardScore(w);
            // The score box is the score rect grown by 2, outlined one pixel further out and
            // filled black.
            Liga98UiRect scorePlate = score.Grow(2);
            r.FillRect(scorePlate.X - 1, scorePlate.Y - 1, scorePlate.W + 2, scorePlate.H + 2,
                Liga98UiColors.Outline);
            r.FillRect(scorePlate.X, scorePlate.Y, scorePlate.W, scorePlate.H, Liga98Palette.Black);
            KitChip(r, Liga98ScreenLayout.CardChip(w, 0), homeKit);
            KitChip(r, Liga98ScreenLayout.CardChip(w, 1), awayKit);
            if (fullTime)
            {
                Plate(r, Liga98ScreenLayout.CardOutcome(w), 2);
            }
            // Two rules bracket the first row, 4 px above it and 11 px below it.
            int rowCount = Liga98ScreenLayout.CardRows(fullTime);
            int firstRowY = Liga98ScreenLayout.CardRowY(fullTime, 0);
            r.FillRect(card.X + 8, firstRowY - 4, card.W - 16, 1, Liga98UiColors.PanelLight);
            r.FillRect(card.X + 8, firstRowY + 11, card.W - 16, 1, Liga98UiColors.PanelLight);
            if (fullTime)
            {
                // CardRowY at index rowCount is the position one past the last row, and the rule
                // goes one pixel under it.
                r.FillRect(card.X + 8, Liga98ScreenLayout.CardRowY(true, rowCount) + 1, card.W - 16, 1, Liga98UiColors.PanelLight);
                Plate(r, Liga98ScreenLayout.CardPrize(w), 2);
            }
            HintBar(r);
        }

        // The flash: crimson panel, white keyline inset, a scorer-coloured chip left and right with blinking stars.
        public void DrawGoalCard(Dunk98Raster r, int tick, Liga98Kit scorerKit)
        {
            int w = r.Width;
            // Negative ticks count as 0, so the blink phase starts in its visible half.
            int t = tick < 0 ? 0 : tick;
            Liga98UiRect plate = Liga98ScreenLayout.GoalPlate(w);
            // bigH equals plate.H, and top works out to plate.Y, because CenterY is Y + H/2.
            int bigH = plate.H * 3 / 3;
            int top = plate.CenterY - bigH / 2;
            // Drop shadow 3 px down and right, a 2 px outline, the crimson face, a one-pixel light
            // top edge and a 2 px dark base, each over the previous.
            r.FillRect(plate.X + 3, top + 3, plate.W, bigH, Liga98UiColors.Shadow);
            r.FillRect(plate.X - 2, top - 2, plate.W + 4, bigH + 4, Liga98UiColors.Outline);
            r.FillRect(plate.X, top, plate.W, bigH, Liga98Palette.Crimson);
            r.FillRect(plate.X, top, plate.W, 1, Liga98UiColors.CrimsonLight);
            r.FillRect(plate.X, top + bigH - 2, plate.W, 2, Liga98Palette.CrimsonDark);
            Keyline(r, plate.X + 4, plate.Y + 4, plate.W - 8, plate.H - 8, Liga98Palette.White);
            Liga98UiRect sub = Liga98ScreenLayout.GoalSub(w);
            // The sub plate's rect is filled deep out to 2 px beyond its bounds, with a one-pixel
            // outline ring around that.
            r.FillRect(sub.X - 3, sub.Y - 3, sub.W + 6, sub.H + 6, Liga98UiColors.Outline);
            r.FillRect(sub.X - 2, sub.Y - 2, sub.W + 4, sub.H + 4, Liga98UiColors.PanelDeep);

            // The two scorer chips out at the flash plate edges, each with a star beside it that blinks every eight ticks.
            int ry = plate.CenterY;
            // The chips are 8 by 24 and centred vertically on the plate; the left one ends 6 px
            // before the plate, and the right one starts 7 px past its right edge.
            Liga98UiRect left = new Liga98UiRect(plate.X - 14, ry - 12, 8, 24);
            Liga98UiRect right = new Liga98UiRect(plate.Right + 7, ry - 12, 8, 24);
            // Each shadow is a 2 px strip just below a chip's outline, shifted 2 px to the right.
            r.FillRect(left.X + 2, left.Bottom + 1, left.W, 2, Liga98UiColors.Shadow);
            r.FillRect(right.X + 2, right.Bottom + 1, right.W, 2, Liga98UiColors.Shadow);
            KitChip(r, left, scorerKit);
            KitChip(r, right, scorerKit);
            // The stars show when (t / 8) & 1 is 0, which covers ticks 0–7, 16–23 and so on.
            if ((t / 8 & 1) == 0)
            {
                Star.Blit(r, left.X - 10, ry, 0f);
                Star.Blit(r, right.Right + 9, ry, 0f);
            }
        }

        public void DrawPause(Dunk98Raster r, int tick, int selected, int rows = 3)
        {
            int w = r.Width;
            Veil(r);
            Panel(r, Liga98ScreenLayout.PausePanel(w, rows), false);
            Plate(r, Liga98ScreenLayout.PauseHeader(w), 1);
            for (int i = 0; i < rows; i++)
            {
                Plate(r, Liga98ScreenLayout.PauseRow(w, i), i == selected ? 1 : 0);
            }
            // The cursor is clamped to the last row the caller asked for.
            Cursor(r, Liga98ScreenLayout.PauseRow(w, Clamp(selected, 0, rows - 1)), tick);
            HintBar(r);
        }

        // The cheats page.
        public void DrawCheatsPage(Dunk98Raster r, int tick)
        {
            int w = r.Width;
            Veil(r);
            // The page is the pause frame at its four-row height with the back row sitting selected.
            Panel(r, Liga98ScreenLayout.PausePanel(w, 4), false);
            Plate(r, Liga98ScreenLayout.PauseHeader(w), 1);
            // Row 3 matches CheatsBackRow.
            Plate(r, Liga98ScreenLayout.PauseRow(w, 3), 1);
            Cursor(r, Liga98ScreenLayout.PauseRow(w, 3), tick);
            HintBar(r);
        }

        // ---- Shared chrome ----------------------------------------------------------------

        // The 50% veil, a checkerboard stipple over whatever is already in the frame.
        public static void Veil(Dunk98Raster r)
        {
            int w = r.Width;
            Color32[] frame = r.Color;
            Color32 veil = Liga98UiColors.Veil;
            for (int y = 0; y < 240; y++)
            {
                int row = y * w;
                // Each row starts at y & 1, which shifts alternate rows by a pixel. Even rows
                // cover even columns and odd rows cover odd columns, so half of all 240 × w pixels
                // are replaced outright, with no blending.
                for (int x = y & 1; x < w; x += 2)
                {
                    frame[row + x] = veil;
                }
            }
        }

        void MenuBase(Dunk98Raster r)
        {
            int w = r.Width;
            // The backdrop is rendered only on the first call or after a width change; later calls
            // just copy the cached frame.
            if (backdrop == null || backdropWidth != w)
            {
                EnsureScratch(w);
                renderer.RenderFrom(scratch, emptyState, new Dunk98Vec3(-6f, 7f, -46f),
                    new Dunk98Vec3(4f, 7.5f, 30f), 44f);
                Veil(scratch);
                // Kept in its own array because the kit previews and the restaged title overwrite
                // scratch.
                backdrop = new Color32[w * 240];
                Array.Copy(scratch.Color, backdrop, backdrop.Length);
                backdropWidth = w;
            }
            // Copying the cache resets every pixel, so menu screens need no separate clear.
            Array.Copy(backdrop, r.Color, backdrop.Length);
            TopBand(r);
            HintBar(r);
        }

        public static void TopBand(Dunk98Raster r)
        {
            int w = r.Width;
            // Rows 0–7: two frame rows, two blue, two crimson, one frame row and an outline row.
            r.FillRect(0, 0, w, 2, Liga98UiColors.Frame);
            r.FillRect(0, 2, w, 2, Liga98UiColors.LogoBlue);
            r.FillRect(0, 4, w, 2, Liga98Palette.Crimson);
            r.FillRect(0, 6, w, 1, Liga98UiColors.Frame);
            r.FillRect(0, 7, w, 1, Liga98UiColors.Outline);
        }

        public static void HintBar(Dunk98Raster r)
        {
            int w = r.Width;
            const int top = 224;
            // Rows 223 to 239: one outline row, one crimson row, then 15 rows of panel.
            r.FillRect(0, top - 1, w, 1, Liga98UiColors.Outline);
            r.FillRect(0, top, w, 1, Liga98Palette.Crimson);
            r.FillRect(0, top + 1, w, 240 - top - 1, Liga98UiColors.Panel);
        }

        // A modal frame: a bevelled panel inside an outline, a drop shadow, and an optional
        // crimson band right under the top edge.
        public static void Panel(Dunk98Raster r, Liga98UiRect p, bool crimsonTop)
        {
            // The shadow is offset 3 px and one pixel larger, so it shows past the outline on the
            // right and bottom.
            r.FillRect(p.X + 3, p.Y + 3, p.W + 1, p.H + 1, Liga98UiColors.Shadow);
            r.FillRect(p.X - 1, p.Y - 1, p.W + 2, p.H + 2, Liga98UiColors.Outline);
            r.BevelBox(p.X, p.Y, p.W, p.H, Liga98UiColors.Panel, Liga98UiColors.PanelLight, Liga98UiColors.PanelDeep);
            if (crimsonTop)
            {
                // A 2 px band inset one pixel from the top and from each side.
                r.FillRect(p.X + 1, p.Y + 1, p.W - 2, 2, Liga98Palette.Crimson);
            }
        }

        // An emboss plate: 0 = idle, 1 = hot (crimson), 2 = deep, 3 = locked. The plate sits 2px out from t.
        static void Plate(Dunk98Raster r, Liga98UiRect t, int kind)
        {
            // The total footprint is t grown by 3, made of 2 px of plate and 1 px of outline, so a
            // 40 by 10 rect becomes a 46 by 16 block.
            Liga98UiRect p = t.Grow(2);
            r.FillRect(p.X - 1, p.Y - 1, p.W + 2, p.H + 2, Liga98UiColors.Outline);
            PlateFace(r, p, kind);
        }

        static void PlateFace(Dunk98Raster r, Liga98UiRect p, int kind)
        {
            switch (kind)
            {
                case 1:
                    r.BevelBox(p.X, p.Y, p.W, p.H, Liga98Palette.Crimson, Liga98UiColors.CrimsonLight,
                        Liga98Palette.CrimsonDark);
                    break;
                case 2:
                    r.BevelBox(p.X, p.Y, p.W, p.H, Liga98UiColors.PanelDeep, Liga98UiColors.Panel,
                        Liga98UiColors.Outline);
                    break;
                case 3:
                    r.BevelBox(p.X, p.Y, p.W, p.H, Liga98UiColors.Locked, Liga98UiColors.LockedLight,
                        Liga98UiColors.Outline);
                    break;
                // Any other kind, including 0, gets the idle look.
                default:
                    r.BevelBox(p.X, p.Y, p.W, p.H, Liga98UiColors.PanelDeep, Liga98UiColors.PanelLight,
                        Liga98UiColors.Outline);
                    break;
            }
        }

        static void KeyCap(Dunk98Raster r, Liga98UiRect t)
        {
            Liga98UiRect c = t.Grow(2);
            c.Y += 1; // the key cap rides 1px low.
            // The outline runs two pixels past the bottom instead of one, which gives the cap a
            // thicker base.
            r.FillRect(c.X - 1, c.Y - 1, c.W + 2, c.H + 3, Liga98UiColors.Outline);
            r.FillRect(c.X, c.Y + c.H, c.W, 1, Liga98UiColors.Outline);
            r.BevelBox(c.X, c.Y, c.W, c.H, Liga98UiColors.PanelLight, Liga98UiColors.LogoBlueLight,
                Liga98UiColors.PanelDeep);
        }

        // Hairline rectangle: four straight runs, no stipple.
        static void Keyline(Dunk98Raster r, int x, int y, int w, int h, Color32 c)
        {
            // Top, bottom, left and right runs; the corners are painted twice, which changes
            // nothing for a solid colour.
            r.FillRect(x, y, w, 1, c);
            r.FillRect(x, y + h - 1, w, 1, c);
            r.FillRect(x, y, 1, h, c);
            r.FillRect(x + w - 1, y, 1, h, c);
        }

        static void StatBar(Dunk98Raster r, Liga98UiRect b, int value)
        {
            int clamped = Clamp(value, 0, 10);
            r.FillRect(b.X - 1, b.Y - 1, b.W + 2, b.H + 2, Liga98UiColors.Outline);
            // Ten equal slots, each with a one-pixel gap, so for W = 50 each segment is 4 px.
            // Value 9 lights segments 0–7 blue and 8 crimson and leaves 9 deep. When W is not a
            // multiple of 10, the leftover pixels keep the outline colour.
            int slot = b.W / 10;
            for (int i = 0; i < 10; i++)
            {
                int sx = b.X + i * slot;
                Color32 seg = i >= clamped ? Liga98UiColors.PanelDeep
                    : i >= 8 ? Liga98Palette.Crimson
                    : Liga98UiColors.LogoBlueLight;
                r.FillRect(sx, b.Y, slot - 1, b.H, seg);
            }
        }

        public static void KitChip(Dunk98Raster r, Liga98UiRect c, Liga98Kit kit)
        {
            r.FillRect(c.X - 1, c.Y - 1, c.W + 2, c.H + 2, Liga98UiColors.Outline);
            // No shirt numeral inside the chip; shirt and shorts read as the strip.
            int shirtH = c.H * 3 / 5;
            r.FillRect(c.X, c.Y, c.W, shirtH, kit.Shirt);
            // A zero-alpha stripe colour means a plain shirt; otherwise every second column from X
            // + 1 gets the stripe.
            if (kit.Stripes.a != 0)
            {
                for (int x = c.X + 1; x < c.Right; x += 2)
                {
                    r.FillRect(x, c.Y, 1, shirtH, kit.Stripes);
                }
            }
            r.FillRect(c.X, c.Y + shirtH, c.W, c.H - shirtH, kit.Shorts);
        }

        // The ball cursor, switching between its two frames every eight ticks, placed at the row's cursor spot.
        static void Cursor(Dunk98Raster r, Liga98UiRect row, int tick)
        {
            Liga98ScreenLayout.RowCursor(row, out int x, out int y);
            // Negative ticks clamp to 0, and the index is (tick / 8) & 1, so the frame swaps at
            // ticks 8, 16, 24 and so on.
            BallIcon[(tick < 0 ? 0 : tick) / 8 & 1].Blit(r, x, y, 0f);
        }

        static void BlitScaled(Dunk98Raster r, Liga98Sprite s, int x, int y, int scale)
        {
            // Each opaque sprite pixel becomes a scale-by-scale block, and zero-alpha pixels leave
            // the target untouched.
            for (int row = 0; row < s.Height; row++)
            {
                for (int col = 0; col < s.Width; col++)
                {
                    Color32 px = s.Pixels[row * s.Width + col];
                    if (px.a != 0)
                    {
                        r.FillRect(x + col * scale, y + row * scale, scale, scale, px);
                    }
                }
            }
        }

        void EnsureScratch(int w)
        {
            // A new raster is made only when the width changes; callers redraw its contents each
            // time they use it.
            if (scratch == null || scratch.Width != w)
            {
                scratch = new Dunk98Raster(w);
            }
        }

        static int Clamp(int v, int lo, int hi)
        {
            // When lo exceeds hi, values below lo give lo and all others give hi; DrawPause with
            // rows = 0 therefore gets -1 for a selection of 0.
            return v < lo ? lo : v > hi ? hi : v;
        }

        // One player in the side's kit, turned toward the middle. Drawn into the scratch raster and copied out so
        // the portrait always sits in front of whatever is behind it.
        void DrawKitPreview(Dunk98Raster r, Liga98UiRect win, int side, Liga98Kit kit, int tick)
        {
            // The preview window's outline.
            r.FillRect(win.X - 1, win.Y - 1, win.W + 2, win.H + 2, Liga98UiColors.Outline);
            // A short crowd bed over a dark ground, with a dark line under each row of crowd dots.
            int deckH = win.Y + win.H * 36 / 100;
            // The crowd bed covers the top 36% of the window, which is 36 rows for H = 100.
            r.FillRect(win.X, win.Y, win.W, deckH - win.Y, Liga98Palette.StandDeep);
            Color32[] crowd = Liga98Palette.CrowdDots;
            // Crowd rows come every 3 px and stop 4 px above the deck edge, where the hoardings
            // go; odd rows start one pixel in, so the dots stagger.
            for (int y = win.Y + 2; y < deckH - 4; y += 3)
            {
                int stanza = (y - win.Y) / 3;
                r.FillRect(win.X, y + 2, win.W, 1, Liga98Palette.StandDark);
                for (int x = win.X + (stanza & 1); x < win.Right; x += 3)
                {
                    // The mix of column and row index gives a fixed pattern, identical every
                    // frame, so the crowd does not flicker.
                    int key = ((x - win.X) / 3 * 7 + stanza * 13 + (x - win.X) / 3 * stanza) % 5;
                    if (key < 2) // two faces in five: sparse, never a mass
                    {
                        // The dot colour index uses its own column-and-row mix, wrapped to the
                        // palette length.
                        r.FillRect(x, y, 1, 1, crowd[((x - win.X) / 3 * 3 + stanza * 5) % crowd.Length]);
                    }
                }
            }
            // Red-white-blue hoardings along the bottom edge of the ground.
            int hx = deckH - 4;
            // 6 px blocks cycle crimson, white, blue, white for k % 4 of 0, 1, 2 and 3, and the
            // last block is clipped at the window's right edge.
            for (int x = win.X; x < win.Right; x += 6)
            {
                int k = (x - win.X) / 6;
                Color32 c = k % 4 == 0 ? Liga98Palette.Crimson
                    : k % 4 == 2 ? Liga98UiColors.LogoBlue : Liga98Palette.White;
                r.FillRect(x, hx, System.Math.Min(6, win.Right - x), 4, c);
            }
            // The court underneath in widening alternating bands, with a line just below the deck.
            int courtY = deckH;
            int band = 3;
            bool lit = true;
            // Bands grow 3, 5, 7, 9 px and alternate light then dark; the final band is cut off at
            // the window bottom.
            while (courtY < win.Bottom)
            {
                int bh = System.Math.Min(band, win.Bottom - courtY);
                r.FillRect(win.X, courtY, win.W, bh, lit ? Liga98Palette.GrassLight : Liga98Palette.GrassDark);
                courtY += bh;
                band += 2;
                lit = !lit;
            }
            // The line sits one row below the deck edge, over the first court band.
            r.FillRect(win.X, deckH + 1, win.W, 1, Liga98Palette.Line);

            // Render at the window's own pitch, so the figure arrives already placed and nothing is resampled.
            if (previewModel[side] == null || !previewKit[side].SameAs(kit))
            {
                // The home side gets brown hair and number 9, the away side black hair and number
                // 7. The null test runs first, so SameAs is reached only once a kit has been
                // stored for that side.
                previewModel[side] = new Liga98PlayerModel(kit, Liga98Palette.SkinMid,
                    side == 0 ? Liga98Palette.HairBrown : Liga98Palette.HairBlack, side == 0 ? 9 : 7, false);
                previewKit[side] = kit;
            }
            // One camera handles scale, height and centring together.
            int rw = r.Width;
            // Scratch matches the target width so the offsets below line its centre up with the
            // window.
            EnsureScratch(rw);
            // Cleared each time because scratch may still hold a backdrop, the title scene or the
            // other side's figure.
            scratch.Clear(Liga98Palette.Clear);
            scratch.SetCamera(new Dunk98Vec3(0f, 1.2f, -15f), new Dunk98Vec3(0f, 0.92f, 0f), 20f);
            // Yaw leans 0.62 rad either side of a quarter turn, and heading turns it into degrees
            // measured from 90. Side 0 gets about 90 − 125.5 = −35.5°, and side 1 about +35.5°, as
            // mirror images.
            float yaw = Mathf.PI / 2f + (side == 0 ? 0.62f : -0.62f);
            float heading = 90f - yaw * 57.295776f;
            // The idle pose is sampled at tick / 60, the same clock the title figure uses.
            var pose = Liga98PoseTable.Sample(Liga98Pose.Idle, (tick < 0 ? 0 : tick) / TitleFov);
            previewSkeleton.Solve(pose, new Dunk98Vec3(0f, 0f, 0f), heading, 0.9f);
            // ox and oy move scratch pixel (rw / 2, 120) onto the window centre, 2 px lower, so a
            // figure framed around the scratch centre lands inside the window.
            int ox = win.CenterX - rw / 2;
            int oy = win.CenterY + 2 - 120;
            // When the origin projects, a 10-by-2 shadow ellipse goes into the target first, and
            // the figure is laid over it.
            if (scratch.Project(new Dunk98Vec3(0f, 0f, 0f), out float fx, out float fy))
            {
                // The ground shadow sits under the figure's origin.
                int gx = (int)fx + ox;
                int gy = (int)fy + oy;
                Ellipse(r, win, gx, gy, 10, 2, Liga98Palette.Shadow);
            }
            previewModel[side].Draw(scratch, previewSkeleton, false);
            // The render filled its whole raster — clear included — so add only the figure's own pixels.
            Color32[] src = scratch.Color;
            Color32[] dst = r.Color;
            // Copies only window pixels whose source lies inside the 240-row scratch; zero-alpha
            // pixels keep the scenery painted above.
            for (int y = win.Y; y < win.Bottom; y++)
            {
                int sy = y - oy;
                if (sy < 0 || sy >= 240)
                {
                    continue;
                }
                for (int x = win.X; x < win.Right; x++)
                {
                    int sx = x - ox;
                    if (sx < 0 || sx >= rw)
                    {
                        continue;
                    }
                    Color32 px = src[sy * rw + sx];
                    if (px.a != 0)
                    {
                        dst[y * r.Width + x] = px;
                    }
                }
            }
        }

        static void Ellipse(Dunk98Raster r, Liga98UiRect clip, int cx, int cy, int rx, int ry, Color32 c)
        {
            for (int dy = -ry; dy <= ry; dy++)
            {
                int y = cy + dy;
                if (y < clip.Y || y >= clip.Bottom)
                {
                    continue;
                }
                // The half-width of each row comes from the ellipse equation, with ry + 0.5 as the
                // vertical radius so the end rows keep some width; rx 10 and ry 2 give spans of
                // 13, 19, 21, 19 and 13 px.
                int half = (int)(rx * Math.Sqrt(1.0 - dy * dy / ((ry + 0.5) * (ry + 0.5))));
                // Clipped to the window's columns; rows outside it were already skipped above.
                int x0 = Math.Max(clip.X, cx - half);
                int x1 = Math.Min(clip.Right, cx + half + 1);
                if (x1 > x0)
                {
                    r.FillRect(x0, y, x1 - x0, 1, c);
                }
            }
        }
    }
}
