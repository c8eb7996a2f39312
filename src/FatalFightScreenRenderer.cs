using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Paints every screen the game presents into its `FatalFightRaster`.
    ///
    /// It composes a picture and owns no state about the screen: the stage, the fighters over it, the HUD
    /// over those, the legend over even that. The boxes where labels are to be written are reported in
    /// `TextAreas`.
    /// </summary>
    public sealed class FatalFightScreenRenderer
    {
        public FatalFightScreenRenderer(FatalFightRoster roster, int width)
        {
            // The roster is used for the ending's fighter lookup and sizes the win-peak cache, so
            // it cannot be null.
            if (roster == null) throw new ArgumentNullException("roster");
            this.roster = roster;
            renderer = new FatalFightRenderer(width);
            renderer.SparkPainter = sparks;
            Raster = renderer.Raster;
            scene = new FatalFightScene(width);
            Portraits = new FatalFightPortraits(roster);
            logoLarge = FatalFightScreenArt.BuildFF(2);
            logoSmall = FatalFightScreenArt.BuildFF(1);
            mark = FatalFightScreenArt.BuildPublisherMark();
            pennantPlayer = FatalFightScreenArt.BuildPennant(FatalFightScreenArt.PlayerMark,
                FatalFightScreenArt.PlayerMarkDim);
            pennantCpu = FatalFightScreenArt.BuildPennant(FatalFightScreenArt.CpuMark,
                FatalFightScreenArt.CpuMarkDim);
            notch = FatalFightScreenArt.BuildNotch();
            seal = FatalFightScreenArt.BuildSeal();
            question = FatalFightScreenArt.BuildQuestion();
            // One cached peak time per roster fighter; -1 marks one not yet measured, and WinPeak
            // treats any negative entry as unmeasured.
            winPeak = new float[roster.Count];
            for (int f = 0; f < winPeak.Length; f++) winPeak[f] = -1f;
        }

        public readonly FatalFightRaster Raster;
        public readonly FatalFightPortraits Portraits;

        public int Width => Raster.Width;

        /// <summary>Whether a label is drawn at all.</summary>
        public static bool LabelVisible(FatalFightGameController game, FatalFightLabel label)
        {
            // On the title the prompt blinks: it is drawn only on the frames BlinkOn allows.
            if (game.Screen == FatalFightScreen.Title && label.Key == "fatalfight.title.press_enter")
            {
                return FatalFightScreenArt.BlinkOn(game.ScreenFrames);
            }
            // Cheat messages show throughout the fight, even when the legend hides everything
            // else.
            if (game.Screen == FatalFightScreen.Fight && FatalFightGameController.IsCheatMessageLabel(label)) return true;
            // In the fight a covered legend hides every other label. Otherwise the corner labels
            // always show and the rest only once the caps do (shade 9 or more). Outside the fight
            // every label shows.
            return !(game.Screen == FatalFightScreen.Fight && (game.LegendCovered
                || (!FatalFightGameController.IsLegendCornerLabel(label)
                    && !LegendCapsShown(game.LegendShade))));
        }

        /// <summary>
        /// Draws the whole picture for the screen the game is on. Clears it, so the picture never holds the
        /// last frame of a screen the player has left.
        /// </summary>
        public void Render(FatalFightGameController game)
        {
            // The boxes belong to this frame only; without the clear they would pile up across
            // frames and screens.
            TextAreas.Clear();
            int width = Width;
            switch (game.Screen)
            {
                case FatalFightScreen.Boot:
                    Raster.Clear(FatalFightPalette.Outline);
                    Raster.Blit(mark, width / 2 - 15, 48, flipX: false);
                    break;

                case FatalFightScreen.Title:
                    DrawTitle();
                    break;

                case FatalFightScreen.MainMenu:
                    Backdrop(0, 10);
                    DrawSmallLogo(12);
                    // The panel grows 18 rows per main menu item plus 8, so four items give 80.
                    MenuPanel(game, 200, 88, 8 + game.MainMenuItems.Count * 18);
                    break;

                case FatalFightScreen.Controls:
                    Backdrop(0, 11);
                    TextAreas.Add(FatalFightScreenArt.Panel(Raster, 10, 16, width - 20, 200));
                    break;

                case FatalFightScreen.FighterSelect:
                    DrawSelect(game);
                    break;

                case FatalFightScreen.VersusCard:
                    DrawVersus(game);
                    break;

                case FatalFightScreen.Fight:
                    DrawMatch(game, hud: true);
                    DrawLegend(game, game.LegendShade);
                    break;

                case FatalFightScreen.Paused:
                    DrawMatch(game, hud: true);
                    // Paused and Cheats dim the frozen match at level 8 before the menu goes over
                    // it.
                    FatalFightScreenArt.Dim(Raster, 0, 0, width, 240, FatalFightPalette.Outline, 8);
                    MenuPanel(game, 360, 8, 156);
                    // Drawn after the dim at full shade 16, so the legend's own band and caps sit
                    // over the dimmed match.
                    DrawLegend(game, 16);
                    break;

                case FatalFightScreen.Cheats:
                    DrawMatch(game, hud: true);
                    FatalFightScreenArt.Dim(Raster, 0, 0, width, 240, FatalFightPalette.Outline, 8);
                    MenuPanel(game, 360, 8, 156);
                    break;

                case FatalFightScreen.Difficulty:
                    Backdrop(0, 11);
                    MenuPanel(game, 340, 46, 150);
                    break;

                case FatalFightScreen.HowToPlay:
                    Backdrop(0, 11);
                    MenuPanel(game, width - 20, 8, 202);
                    break;

                case FatalFightScreen.Result:
                    DrawMatch(game, hud: false);
                    FatalFightScreenArt.Dim(Raster, 0, 0, width, 240, FatalFightPalette.Outline, 6);
                    TextAreas.Add(FatalFightScreenArt.Panel(Raster, width / 2 - 136, 54, 272, 112));
                    break;

                case FatalFightScreen.Continue:
                    DrawMatch(game, hud: false);
                    FatalFightScreenArt.Dim(Raster, 0, 0, width, 240, FatalFightPalette.Outline, 11);
                    DrawContinue(game);
                    break;

                case FatalFightScreen.GameOver:
                    Backdrop(0, 14);
                    TextAreas.Add(FatalFightScreenArt.Panel(Raster, width / 2 - 110, 90, 220, 40));
                    break;

                case FatalFightScreen.Ending:
                    DrawEnding(game);
                    break;

                case FatalFightScreen.Shareware:
                    Backdrop(0, 10);
                    TextAreas.Add(FatalFightScreenArt.Panel(Raster, 6, 20, width - 12, 162));
                    break;

                default:
                    Raster.Clear(FatalFightPalette.Outline);
                    break;
            }
        }

        private FatalFightStage Stage(int arena)
        {
            // Any arena index outside 0..2 falls back to stage 0. Each stage is built on first use
            // and then kept.
            int a = arena < 0 || arena >= stages.Length ? 0 : arena;
            if (stages[a] == null) stages[a] = a == 2 ? (FatalFightStage)new FatalFightStageCourtyard()
                : a == 1 ? new FatalFightStageRooftop() : new FatalFightStageTemple();
            return stages[a];
        }

        /// <summary>
        /// A still of the venue with no fighters on it, used as the backdrop of each screen that is not the
        /// match itself, with `dim` levels of `Dim` over it.
        /// </summary>
        private void Backdrop(int arena, int dim)
        {
            FatalFightStage stage = Stage(arena);
            scene.Stage = stage;
            scene.Camera.SetStage(stage);
            scene.Camera.Snap(-0.5f, 0.5f);
            scene.ShowHud = false;
            // The scene is shared with match frames, so sparks, fighters and time are reset here.
            scene.SparkCount = 0;
            scene.Fighters[0].Visible = false;
            scene.Fighters[1].Visible = false;
            scene.Time = 0f;
            // A backdrop breaks the camera follow, so the next match frame fills the scene afresh.
            followedSim = null;
            renderer.Render(scene);
            if (dim > 0) FatalFightScreenArt.Dim(Raster, 0, 0, Width, 240, FatalFightPalette.Outline, dim);
        }

        /// <summary>
        /// The title page: the licence cover art, scaled and centred on its own border colour.
        /// </summary>
        private void DrawTitle()
        {
            LicenceCoverArt fixedArt = LicenceCover_FatalFight.Art;
            Raster.Clear(fixedArt.BorderColor);
            fixedArt.Blit(Raster.Color, Width, 240,
                (Width - fixedArt.ArtWidth * TitleCoverScale) / 2,
                TitleCoverTop, TitleCoverScale, withFrame: false);
        }

        /// <summary>
        /// A title laid out over the hall: the large logo set under a point of the stage, the wordmark,
        /// and a darkened lower band.
        /// </summary>
        private void DrawTitleRestaged()
        {
            Backdrop(0, 0);
            int w = Width;

            float bx, by;
            int testTop = 56;
            // If the point does not project, the logo keeps its top at row 56; otherwise it sits 3
            // rows below the point.
            if (Raster.Project(new Dunk98Vec3(0f, 2.72f, 10.6f), out bx, out by))
            {
                testTop = (int)System.Math.Floor(by) + 3;
            }

            Raster.Blit(logoLarge, w / 2 - logoLarge.Width / 2, testTop, flipX: false);
            FatalFightScreenArt.DrawWordmark(Raster, w / 2, 5, 3);

            // Rows 144 to 239 are darkened, with a dark line at row 143 above them.
            FatalFightScreenArt.Dim(Raster, 0, 144, w, 96, FatalFightPalette.Outline, 11);
            Raster.HLine(0, 143, w, FatalFightPalette.Outline);
        }

        private void DrawSmallLogo(int y)
        {
            int w = Width;
            Raster.Blit(logoSmall, w / 2 - logoSmall.Width / 2, y, flipX: false);
            FatalFightScreenArt.DrawWordmark(Raster, w / 2, y + logoSmall.Height + 4, 2);
        }

        private void MenuPanel(FatalFightGameController game, int panelWidth, int y, int height)
        {
            // Leaves at least 8 pixels of margin on each side, however wide the panel is asked to
            // be.
            int w = Math.Min(panelWidth, Width - 16);
            FatalFightRect panel = FatalFightScreenArt.Panel(Raster, Width / 2 - w / 2, y, w, height);
            TextAreas.Add(panel);

            // The selected row inside this panel gets a bar behind it, with a notch at each end.
            IReadOnlyList<FatalFightLabel> labels = game.Labels;
            for (int i = 0; i < labels.Count; i++)
            {
                FatalFightLabel l = labels[i];
                if (l.Style != FatalFightLabelStyle.ItemSelected) continue;
                // Only selected rows whose Y falls inside this panel get a bar. X is fixed inside
                // the panel, so only the row is tested.
                if (!panel.Contains(panel.X + 1, l.Y)) continue;
                // The bar starts 2 rows above the label and is 15 tall, lit on its top row and
                // dark on its bottom row (label Y + 12).
                int bar = l.Y - 2;
                Raster.FillRect(panel.X + 2, bar, panel.Width - 4, 15, FatalFightScreenArt.SelectBar);
                Raster.HLine(panel.X + 2, bar, panel.Width - 4, FatalFightPalette.Leaf);
                Raster.HLine(panel.X + 2, bar + 14, panel.Width - 4, FatalFightPalette.ForestDeep);
                Raster.Blit(notch, panel.X + 4, bar + 4, flipX: false);
                Raster.Blit(notch, panel.Right - 4 - notch.Width, bar + 4, flipX: true);
            }
        }

        // ----- the arrangement -----

        /// <summary>
        /// The fighter pick: the roster's portraits, the two sides' niches, the gate and rail around them,
        /// and a blinking cursor in the colour of the side that is picking.
        /// </summary>
        private void DrawSelect(FatalFightGameController game)
        {
            Backdrop(0, 12);
            int w = Width;

            IReadOnlyList<FatalFightPortraitSlot> row = game.Portraits;
            IReadOnlyList<FatalFightPortraitSlot> banners = game.SelectSides;
            IReadOnlyList<FatalFightPortraitSlot> locked = game.SelectLocked;

            // The band every portrait on the screen covers, revealed or not.
            int bandLeft = w;
            // These start past every edge, so the first slot sets each bound.
            int bandTop = 240;
            int bandRight = 0;
            int bandBottom = 0;
            for (int i = 0; i < row.Count + locked.Count; i++)
            {
                FatalFightPortraitSlot s = i < row.Count ? row[i] : locked[i - row.Count];
                bandLeft = Math.Min(bandLeft, s.X);
                bandTop = Math.Min(bandTop, s.Y);
                bandRight = Math.Max(bandRight, s.X + s.Width);
                bandBottom = Math.Max(bandBottom, s.Y + s.Height);
            }
            // With no portraits in the row, the band is a fixed 56 by 64 box centred on screen,
            // whatever the locked slots cover.
            if (row.Count == 0)
            {
                bandLeft = w / 2 - 28;
                bandRight = w / 2 + 28;
                bandTop = 40;
                bandBottom = 104;
            }
            // The gate reaches at least 10 rows below the portraits, and far enough to hold each
            // niche's plate with 4 rows to spare.
            int gateBottom = bandBottom + 10;
            for (int i = 0; i < banners.Count; i++)
            {
                gateBottom = Math.Max(gateBottom, banners[i].Y + banners[i].Height + SidePlateHeight + 4);
            }

            // With niches the poster spans all but 4 pixels at each side. Without them it is the
            // band plus 56, at least 300 but never wider than the screen less 16.
            int posterW = banners.Count > 0 ? w - 8 : Math.Min(w - 16, Math.Max(bandRight - bandLeft + 56, 300));
            int posterX = w / 2 - posterW / 2;

            // With side niches the gate fills the space between their columns; without, it stands on two
            // posts of its own, each carrying its side's pennant.
            int leftColumn, rightColumn;
            if (banners.Count > 0)
            {
                leftColumn = SideColumnX(banners[0]) + SideColumnWidth;
                // With only one niche, the right column mirrors the left about the centre.
                rightColumn = banners.Count > 1 ? SideColumnX(banners[1]) : w - leftColumn;
            }
            else
            {
                leftColumn = bandLeft - 8;
                rightColumn = bandRight + 8;
                FatalFightScreenArt.GatePost(Raster, leftColumn - 10, 39, 10, gateBottom - 39);
                FatalFightScreenArt.GatePost(Raster, rightColumn, 39, 10, gateBottom - 39);
                Raster.Blit(pennantPlayer, leftColumn - 10 + 1, 43, flipX: false);
                Raster.Blit(pennantCpu, rightColumn + 1, 43, flipX: false);
            }
            // The gate's fill goes down before the niches, so their posts and frames cover it.
            Raster.FillRect(leftColumn, 39, rightColumn - leftColumn, gateBottom - 39, FatalFightPalette.ForestDeep);
            for (int i = 0; i < banners.Count; i++)
            {
                DrawSideNiche(banners[i], player: i == 0, top: 39, bottom: gateBottom);
            }
            TextAreas.Add(FatalFightScreenArt.Torii(Raster, posterX, 5, posterW));

            // The rail runs under both the columns (16 beyond each) and the poster, whichever
            // reaches further.
            int railLeft = Math.Min(leftColumn - 16, posterX + 4);
            int railRight = Math.Max(rightColumn + 16, posterX + posterW - 4);
            Raster.FillRect(railLeft, gateBottom, railRight - railLeft, 4, FatalFightPalette.Outline);
            Raster.FillRect(railLeft + 1, gateBottom, railRight - railLeft - 2, 3, FatalFightScreenArt.GateShade);
            Raster.HLine(railLeft + 1, gateBottom, railRight - railLeft - 2, FatalFightScreenArt.GateLit);

            // The cursor colour alternates every 15 frames.
            bool blink = game.ScreenFrames / 15 % 2 == 0;
            // Step 0 is the player's pick, so the cursor takes the player's colours; any later
            // step takes the CPU's.
            Color32 ribColor = game.SelectStep == 0
                ? (blink ? FatalFightScreenArt.PlayerMark : FatalFightScreenArt.PlayerMarkDim)
                : (blink ? FatalFightScreenArt.CpuMark : FatalFightScreenArt.CpuMarkDim);

            for (int i = 0; i < row.Count; i++)
            {
                FatalFightPortraitSlot s = row[i];
                Raster.Blit(Portraits.Get(s.Fighter, s.Palette, large: false), s.X, s.Y, flipX: false);
                Raster.Rect(s.X - 1, s.Y - 1, s.Width + 2, s.Height + 2, FatalFightPalette.Outline);
                if (s.PickedByPlayer)
                {
                    Raster.Rect(s.X, s.Y, s.Width, s.Height, FatalFightScreenArt.PlayerMark);
                    Raster.Blit(seal, s.X + 2, s.Y + 2, flipX: false);
                }
            }
            for (int i = 0; i < locked.Count; i++)
            {
                FatalFightPortraitSlot s = locked[i];
                Raster.FillRect(s.X, s.Y, s.Width, s.Height, FatalFightPalette.ForestDeep);
                // Dimmed both before and after the question mark, so the mark itself comes out
                // dimmed and the fill is darkened twice.
                FatalFightScreenArt.Dim(Raster, s.X, s.Y, s.Width, s.Height, FatalFightPalette.Outline, 8);
                Raster.Blit(question, s.X + (s.Width - question.Width) / 2, s.Y + (s.Height - question.Height) / 2, flipX: false);
                FatalFightScreenArt.Dim(Raster, s.X, s.Y, s.Width, s.Height, FatalFightPalette.Outline, 8);
                Raster.Rect(s.X - 1, s.Y - 1, s.Width + 2, s.Height + 2, FatalFightPalette.Outline);
            }

            // Cursors go last, so their two-pixel ring, 2 and 3 pixels out, lies over the outlines
            // drawn above.
            for (int i = 0; i < row.Count; i++)
            {
                FatalFightPortraitSlot s = row[i];
                if (!s.Cursor) continue;
                Raster.Rect(s.X - 3, s.Y - 3, s.Width + 6, s.Height + 6, ribColor);
                Raster.Rect(s.X - 2, s.Y - 2, s.Width + 4, s.Height + 4, ribColor);
            }
        }

        private static int SideColumnX(FatalFightPortraitSlot s) => s.X - 6;

        /// <summary>
        /// One side's niche: its column, its frame, the portrait - or the question mark for a side not yet
        /// decided - and the plate under it for the side's label.
        /// </summary>
        private void DrawSideNiche(FatalFightPortraitSlot s, bool player, int top, int bottom)
        {
            FatalFightScreenArt.GatePost(Raster, SideColumnX(s), top, SideColumnWidth, bottom - top);
            Color32 frame = player ? FatalFightScreenArt.PlayerMark : FatalFightScreenArt.CpuMark;
            Color32 frameDim = player ? FatalFightScreenArt.PlayerMarkDim : FatalFightScreenArt.CpuMarkDim;
            FatalFightScreenArt.Frame(Raster, s.X - 4, s.Y - 4,
                s.Width + 8, s.Height + 8, frame, frameDim, FatalFightScreenArt.GateJoint);

            // A negative fighter means the side is not decided yet.
            if (s.Fighter >= 0)
            {
                Raster.Blit(Portraits.Get(s.Fighter, s.Palette, large: true), s.X, s.Y, flipX: !player);
            }
            else
            {
                Raster.FillRect(s.X, s.Y, s.Width, s.Height, FatalFightPalette.ForestDeep);
                FatalFightScreenArt.Dim(Raster, s.X, s.Y, s.Width, s.Height, FatalFightPalette.Outline, 8);
                Raster.Blit(question, s.X + (s.Width - question.Width) / 2, s.Y + (s.Height - question.Height) / 2, flipX: false);
            }

            // The plate for the side's label starts 4 rows under the portrait and reaches 4 pixels
            // past it on each side.
            TextAreas.Add(new FatalFightRect(s.X - 4, s.Y + s.Height + 4,
                s.Width + 8, SidePlateHeight));
        }

        /// <summary>
        /// The two-up pairing: a beam on the floor between the two portraits under the names, both
        /// portraits framed (the boss's in its own colours), and a panel below for the details.
        /// </summary>
        private void DrawVersus(FatalFightGameController game)
        {
            Backdrop(game.Arena, 9);
            int w = Width;
            IReadOnlyList<FatalFightPortraitSlot> pair = game.Portraits;

            // Between the two portraits, never under one.
            int playerRight = 0;
            int cpuLeft = w;
            // With fewer than two portraits, the beam and its label box run the full width.
            if (pair.Count >= 2)
            {
                playerRight = pair[0].X + pair[0].Width + 4;
                cpuLeft = pair[1].X - 4;
            }

            // The floor first, so the portraits and names stand over it.
            FatalFightScreenArt.Beam(Raster, playerRight - 2, 76,
                cpuLeft - playerRight + 4, SidePlateHeight);

            // The names' box sits 4 pixels inside each end of the beam and is 26 rows tall from
            // row 78; the beam itself starts at row 76.
            TextAreas.Add(new FatalFightRect(playerRight + 2, 78,
                cpuLeft - playerRight - 4, 26));

            for (int i = 0; i < pair.Count; i++)
            {
                FatalFightPortraitSlot s = pair[i];
                // Only the second portrait, and only in a boss pairing, gets the cloth frame.
                bool cloth = i == 1 && game.Boss;
                int palette = s.Palette;
                if (cloth)
                {
                    FatalFightScreenArt.Frame(Raster, s.X - 4, s.Y - 4,
                        s.Width + 8, s.Height + 8,
                        FatalFightPalette.LetterPale, FatalFightPalette.LetterMid, FatalFightPalette.Leaf);
                }
                else
                {
                    FatalFightScreenArt.Frame(Raster, s.X - 4, s.Y - 4,
                        s.Width + 8, s.Height + 8,
                        FatalFightScreenArt.BevelLight, FatalFightScreenArt.BevelMid, FatalFightScreenArt.BevelDark);
                }
                Raster.Blit(Portraits.Get(s.Fighter, palette, large: true), s.X, s.Y, flipX: i == 1);
            }

            // At most 260 wide, with 12 pixels of margin on a narrower screen.
            int panelW = Math.Min(260, w - 24);
            TextAreas.Add(FatalFightScreenArt.Panel(Raster, w / 2 - panelW / 2, 160, panelW, 46));
        }

        private void DrawMatch(FatalFightGameController game, bool hud)
        {
            FatalFightSim sim = game.Sim;
            // Before a match exists only the arena's still is drawn. Backdrop also drops the
            // follow, so the first match frame refills the scene.
            if (sim == null)
            {
                Backdrop(game.Arena, 0);
                return;
            }

            // Follow the stage the match runs on.
            FatalFightStage stage = Stage(game.Arena);
            // The camera gets the stage only when it changes, so its follow state survives from
            // frame to frame.
            if (!ReferenceEquals(scene.Stage, stage))
            {
                scene.Stage = stage;
                scene.Camera.SetStage(stage);
            }

            // A new match or a new round fills the scene afresh; otherwise the camera catches up on the
            // frames the match advanced since the last one drawn.
            if (!ReferenceEquals(sim, followedSim) || sim.Round != followedRound)
            {
                game.FillScene(scene, snapCamera: true);
                followedSim = sim;
                followedFrame = sim.Frame;
                followedRound = sim.Round;
            }
            else
            {
                // Catch-up is capped at 30 frames. If 5 frames advanced, Follow runs 4 more times
                // at 1/60 s; if the frame did not move forward, it does not run.
                int steps = Math.Min(SidePlateHeight, sim.Frame - followedFrame);
                game.FillScene(scene, snapCamera: false);
                for (int i = 1; i < steps; i++)
                {
                    scene.Camera.Follow(FatalFightFighterTuning.Metres(sim.Fighters[0].X),
                        FatalFightFighterTuning.Metres(sim.Fighters[1].X), 1f / 60f);
                }
                followedFrame = sim.Frame;
            }
            scene.ShowHud = hud;
            if (hud) game.Feedback.FillSparks(scene);
            else scene.SparkCount = 0;

            // Only the live fight shakes. Paused and Cheats pass 0 frames left, so the match draws
            // at rest.
            JoltOffset(game.Screen == FatalFightScreen.Fight ? FatalFightSimView.HitStopFrames(sim) : 0,
                FatalFightSimView.HitStopStrength(sim), out JoltX, out JoltY);
            if ((JoltX | JoltY) == 0)
            {
                renderer.Render(scene);
                ReportLegendCover(game);
                return;
            }

            // The hit shakes the fight, not the HUD: the fight is drawn without it, shifted, and the HUD
            // drawn over it again.
            scene.ShowHud = false;
            renderer.Render(scene);
            ReportLegendCover(game);
            ShiftPicture(Raster, JoltX, JoltY);
            if (hud) FatalFightHud.Draw(Raster, scene.Hud);
            // Restored so the scene's HUD flag again matches what the caller asked for.
            scene.ShowHud = hud;
        }

        /// <summary>
        /// Tells the game when a fighter's drawn pixels, shaken or not, reach the rows the legend lives in.
        /// </summary>
        private void ReportLegendCover(FatalFightGameController game)
        {
            if (game.Screen != FatalFightScreen.Fight) return;
            // Row 218 is where the legend is treated as begun. The full vertical shake is added,
            // so a fighter that only reaches it while shaken still counts.
            if (LowestFighterRow(renderer, scene) + System.Math.Abs(JoltY) >= 218) game.ReportLegendCover();
        }

        /// <summary>
        /// The deepest row any visible fighter covers, in game pixels, or -1 if none does. Every vertex of
        /// each fighter's pieces is projected through its bone, the same way the renderer draws them.
        /// </summary>
        public static int LowestFighterRow(FatalFightRenderer renderer, FatalFightScene scene)
        {
            float deepest = -1f;
            for (int f = 0; f < scene.Fighters.Length; f++)
            {
                FatalFightFighterView view = scene.Fighters[f];
                if (!view.Visible || view.Model == null) continue;
                // Skeleton f is the one the renderer posed for fighter f.
                FatalFightSkeleton skeleton = renderer.Skeletons[f];
                // Each model has 16 pieces and bone p poses piece p; missing pieces are skipped.
                for (int p = 0; p < 16; p++)
                {
                    FatalFightMesh mesh = view.Model.Pieces[p];
                    if (mesh == null) continue;
                    Dunk98Xform bone = skeleton.Bones[p];
                    for (int v = 0; v < mesh.VertCount; v++)
                    {
                        float sx, sy;
                        // Vertices that do not project are ignored.
                        if (renderer.Raster.Project(bone.Apply(mesh.Verts[v]), out sx, out sy) && sy > deepest)
                        {
                            deepest = sy;
                        }
                    }
                }
            }
            return deepest < 0f ? -1 : (int)System.Math.Floor(deepest);
        }

        /// <summary>Whether the legend's caps are drawn at this shade: past half of the full shade.</summary>
        public static bool LegendCapsShown(int shade)
        {
            // True for shade 9 and above; at 8 only the band is dimmed.
            return shade * 2 > 16;
        }

        /// <summary>
        /// The legend strip: the player's buttons as keycaps on a dark band under the fight, the other
        /// side's as blank caps.
        /// </summary>
        private void DrawLegend(FatalFightGameController game, int shade)
        {
            int w = Width;
            int y0 = FatalFightGameController.LegendTop(game.Screen);
            // A covered legend draws nothing, not even the blank cap.
            if (game.LegendCovered) return;

            // At zero shade the legend is one blank wide cap at x 10, shown only until the match
            // is reported.
            if (shade <= 0)
            {
                if (!game.MatchReported)
                {
                    Cap(10, y0 + FatalFightGameController.LegendRow(game.Screen, 0), 30, 0);
                }
                return;
            }

            int h = FatalFightGameController.LegendHeight(game.Screen);
            // The band's darkness scales with shade: 16 gives 9, 8 gives 4.
            FatalFightScreenArt.Dim(Raster, 0, y0, w, h, FatalFightPalette.Outline, 9 * shade / 16);
            if (!LegendCapsShown(shade)) return;

            Raster.HLine(0, y0, w, FatalFightScreenArt.BevelDeep);
            Raster.HLine(0, y0 + h - 1, w, FatalFightScreenArt.BevelDeep);

            // Which way the player faces decides the arrow in the last column.
            int dir0 = game.Sim != null ? game.Sim.Fighters[0].Facing : 1;
            // The last column's arrow points against the player's facing: facing 1 shows left (4),
            // otherwise right (6).
            int dir1 = dir0 > 0 ? -1 : 1;

            int capW = 10;
            int gap = capW + 2;
            for (int column = 0; column < 4; column++)
            {
                int x = FatalFightGameController.LegendColumnX(w, game.Screen, 0, column);
                int y = y0 + FatalFightGameController.LegendRow(game.Screen, 0);
                switch (column)
                {
                    // Column 0 holds two caps, left then right, 12 pixels apart.
                    case 0: Cap(x, y, capW, 4); Cap(x + gap, y, capW, 6); break;
                    case 1: Cap(x, y, capW, 8); break;
                    case 2: Cap(x, y, capW, 2); break;
                    default: Cap(x, y, capW, dir1 < 0 ? 4 : 6); break;
                }
                // The other side shows one blank cap per column in its own row.
                Cap(FatalFightGameController.LegendColumnX(w, game.Screen, 1, column),
                    y0 + FatalFightGameController.LegendRow(game.Screen, 1), capW, 0);
            }
        }

        /// <summary>
        /// One keycap: a face lit on its top and left edges and shaded on the others, with an arrow in it -
        /// 4 left, 6 right, 8 up, any other down, and 0 for none.
        /// </summary>
        private void Cap(int x, int y, int width, int arrow)
        {
            const int h = 10;
            Raster.FillRect(x, y, width, h, CapFace);
            // The lit lines stop one pixel short, so the dark edges own the bottom-left and
            // top-right corners.
            Raster.HLine(x, y, width - 1, CapLight);
            Raster.VLine(x, y, h - 1, CapLight);
            Raster.HLine(x, y + h - 1, width, CapDark);
            Raster.VLine(x + width - 1, y, h, CapDark);

            int cx = x + width / 2;
            int cy = y + h / 2;
            // The arrow is four lines of 1, 3, 5 and 7 pixels around the centre. A left arrow has
            // its tip at cx - 2 and widens to cx + 1.
            for (int i = 0; i < 4 && arrow != 0; i++)
            {
                switch (arrow)
                {
                    case 4: Raster.VLine(cx - 2 + i, cy - i, 2 * i + 1, CapArrow); break;      // left
                    case 6: Raster.VLine(cx + 2 - i, cy - i, 2 * i + 1, CapArrow); break;      // right
                    case 8: Raster.HLine(cx - i, cy - 2 + i, 2 * i + 1, CapArrow); break;      // up
                    default: Raster.HLine(cx - i, cy + 2 - i, 2 * i + 1, CapArrow); break;     // down
                }
            }
        }

        /// <summary>
        /// The frame's shake for the frames left of a hit stop: two pixels across and one up or down early
        /// on, one pixel across toward the end, alternating in sign each frame. Weak hits do not shake.
        /// </summary>
        public static void JoltOffset(int framesLeft, FatalFightHitStrength strength, out int dx, out int dy)
        {
            dx = dy = 0;
            // Strengths below Heavy do not shake.
            if (framesLeft <= 0 || strength < FatalFightHitStrength.Heavy) return;
            int strongest = strength == FatalFightHitStrength.Special ? 12 : 9;
            // The shake is 2 pixels while framesLeft is over half the strongest: ordinary from 5
            // frames left, special from 7. For example, ordinary with 6 left gives dx 2, dy -1;
            // with 3 left it gives dx -1, dy 0.
            int amount = framesLeft * 2 > strongest ? 2 : 1;
            int sign = (framesLeft & 1) == 0 ? 1 : -1;
            dx = sign * amount;
            dy = amount == 2 ? -sign : 0;
        }

        /// <summary>
        /// Moves the whole already-drawn picture by `dx, dy` in place; the uncovered edge keeps what it had.
        /// </summary>
        private static void ShiftPicture(FatalFightRaster raster, int dx, int dy)
        {
            int w = raster.Width;
            int h = 240;
            // Each row copies w - |dx| pixels.
            int count = w - (dx < 0 ? -dx : dx);
            int fromX = dx < 0 ? -dx : 0;
            int toX = dx > 0 ? dx : 0;
            // Rows run against the shift, bottom-up when dy > 0, so no source row is overwritten
            // before it is read. Array.Copy handles the overlap within a row.
            int y0 = dy > 0 ? h - 1 : 0;
            int y1 = dy > 0 ? dy : h - 1 + dy;
            int step = dy > 0 ? -1 : 1;
            for (int y = y0; y != y1 + step; y += step)
            {
                int from = y - dy;
                System.Array.Copy(raster.Color, from * w + fromX, raster.Color, y * w + toX, count);
            }
        }

        private void DrawContinue(FatalFightGameController game)
        {
            int w = Width;
            FatalFightRect box = FatalFightScreenArt.Panel(Raster, w / 2 - 110, 84, 220, 62);
            // The labels get the top 40 rows of the 62-row box; the pips fill rows 128 to 135
            // below them.
            TextAreas.Add(new FatalFightRect(box.X, box.Y, box.Width, 40));

            // Ten pips, lit for each second left to continue.
            int stripWidth = 147;
            // 147 is nine 15-pixel steps plus one 12-pixel pip, so the ten pips centre on the
            // screen.
            int left = w / 2 - stripWidth / 2;
            int secondsLeft = game.ContinueSecondsLeft;
            for (int i = 0; i < 10; i++)
            {
                int x = left + i * 15;
                Raster.Rect(x - 1, 128, 14, 8, FatalFightPalette.Outline);
                // More than ten seconds lights all ten pips; zero or fewer lights none.
                Raster.FillRect(x, 129, 12, 6, i < secondsLeft ? FatalFightPalette.LetterPale : FatalFightPalette.ForestDark);
                if (i < secondsLeft) Raster.HLine(x, 134, 12, FatalFightPalette.LetterMid);
            }
        }

        /// <summary>
        /// The ending: the player's fighter alone on the first stage, playing its win clip from a little
        /// before the pose's peak and holding at the peak.
        /// </summary>
        private void DrawEnding(FatalFightGameController game)
        {
            FatalFightStage stage = Stage(0);
            scene.Stage = stage;
            scene.Camera.SetStage(stage);
            scene.Camera.Snap(-0.5f, 0.5f);
            scene.ShowHud = false;
            scene.SparkCount = 0;
            // Clears the follow so a later match frame refills the scene.
            followedSim = null;

            var def = roster[game.PlayerFighter].Def;
            FatalFightFighterView view = scene.Fighters[0];
            view.Visible = true;
            view.Model = def.Model;
            view.Palette = game.PlayerPalette;
            view.Clip = def.Clip(FatalFightMove.Win);
            view.UsePose = false;
            float t = game.ScreenFrames / 60f;
            float peak = WinPeak(game.PlayerFighter, def);
            // The clip starts 0.6 s before the peak and clamps there. A peak at 1.0 s plays from
            // 0.4 s and holds after 0.6 s; a peak under 0.6 s plays from 0.
            view.ClipTime = Math.Min(peak, Math.Max(0f, peak - EndingRaiseSeconds) + t);
            view.X = 0f;
            view.Y = 0f;
            view.Facing = 1;
            scene.Fighters[1].Visible = false;
            scene.Time = t;

            renderer.Render(scene);
            DimBehindLabels(game, 10);
        }

        /// <summary>
        /// The time in the fighter's win clip at which the higher of its two tracked bones stands highest,
        /// sampled at fifteen steps a second and cached per fighter.
        /// </summary>
        private float WinPeak(int fighter, FatalFightFighterDef def)
        {
            // Any non-negative entry is a cached result.
            if (winPeak[fighter] >= 0f) return winPeak[fighter];
            FatalFightClip win = def.Clip(FatalFightMove.Win);
            float peak = float.MinValue;
            float peakAt = 0f;
            // Samples at i/15 s while below the clip's length; SampleTick is passed the step
            // index.
            for (int i = 0; i * (1f / 15f) < win.Duration; i++)
            {
                poseProbe.Solve(win.SampleTick(i), def.Model.Body, 0f, 0f, 1);
                // Bones 6 and 9 are the two tracked, and the higher Y of the two counts.
                float height = Math.Max(poseProbe.Bones[6].T.Y, poseProbe.Bones[9].T.Y);
                if (height > peak)
                {
                    peak = height;
                    peakAt = i * (1f / 15f);
                }
            }
            // Kept just under Duration, so the held clip time stays inside the clip.
            winPeak[fighter] = Math.Min(peakAt, win.Duration - 0.001f);
            return winPeak[fighter];
        }

        /// <summary>
        /// Darkens a band behind each label so the label reads over the stage.
        /// </summary>
        private void DimBehindLabels(FatalFightGameController game, int level)
        {
            IReadOnlyList<FatalFightLabel> labels = game.Labels;
            for (int i = 0; i < labels.Count; i++)
            {
                int cap = FatalFightScreenArt.LabelSize(labels[i].Style);
                // Prize labels get one extra line of height.
                int extra = labels[i].Slot == FatalFightLabelSlot.PreMatchPrize ? 1 : 0;
                int height = cap + extra * FatalFightScreenArt.LabelLineHeight(labels[i].Style);
                // The band spans the full width, from 3 rows above the label to 3 rows below its
                // height.
                FatalFightScreenArt.Dim(Raster, 0, labels[i].Y - 3,
                    Width, height + 6, FatalFightPalette.Outline, level);
            }
        }

        public readonly List<FatalFightRect> TextAreas = new List<FatalFightRect>();

        private FatalFightSim followedSim;
        private int followedFrame;
        private int followedRound;

        /// <summary>The hit shake applied to the last match frame drawn.</summary>
        public int JoltX, JoltY;

        public const int TitleCoverScale = 3;
        public const int TitleCoverTop = 6;

        private const int SideColumnWidth = 92;
        private const int SidePlateHeight = 30;

        /// <summary>How long before the win pose's peak the ending starts the clip.</summary>
        private const float EndingRaiseSeconds = 0.6f;

        private readonly FatalFightSparks sparks = new FatalFightSparks();
        private readonly FatalFightRenderer renderer;
        private readonly FatalFightRoster roster;
        private readonly FatalFightScene scene;
        private readonly FatalFightStage[] stages = new FatalFightStage[3];
        private readonly FatalFightSkeleton poseProbe = new FatalFightSkeleton();

        private readonly FatalFightTexture logoLarge;
        private readonly FatalFightTexture logoSmall;
        private readonly FatalFightTexture mark;
        private readonly FatalFightTexture pennantPlayer;
        private readonly FatalFightTexture pennantCpu;
        private readonly FatalFightTexture notch;
        private readonly FatalFightTexture seal;
        private readonly FatalFightTexture question;
        private readonly float[] winPeak;

        private static readonly Color32 CapFace = FatalFightPalette.Rgb(36, 38, 34);
        private static readonly Color32 CapLight = FatalFightPalette.Stone;
        private static readonly Color32 CapDark = FatalFightPalette.Outline;
        private static readonly Color32 CapArrow = FatalFightPalette.LetterPale;
    }
}
