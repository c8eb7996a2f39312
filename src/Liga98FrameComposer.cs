/*
 * Draws one frame of the football game for whichever screen the controller is on. Menu screens go
 * straight to the screen art, while pitch screens render the match through the shared renderer
 * before adding cards or the HUD. Each draw derives elapsed animation time from the change in the
 * game's frame counter and prepares the renderer again whenever a new match has started. The pitch
 * pass places the controlled player's name-tag box, and the HUD reads it back, so TagVisible and
 * TagBox describe the latest draw.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Draws the current football screen into a raster.
    /// </summary>
    public sealed class Liga98FrameComposer
    {
        private readonly int width;
        private readonly Liga98ScreenArt art;
        private readonly Liga98MatchRenderer renderer = new Liga98MatchRenderer();
        /// <summary>
        /// The game frame the pitch last animated to. The difference between
        /// two draws gives how much time elapsed.
        /// </summary>
        private int lastFrame = -1;
        /// <summary>
        /// Starts at -1 so the first draw with a match always prepares the renderer.
        /// </summary>
        private int matchesSeen = -1;

        public Liga98FrameComposer(int width)
        {
            // Widths below 64 are raised to 64.
            this.width = Math.Max(64, width);
            // The screen art is built on the same renderer that draws the pitch.
            art = new Liga98ScreenArt(renderer);
        }

        public Liga98MatchRenderer Renderer
        {
            get { return renderer; }
        }

        public int Width
        {
            get { return width; }
        }

        public void Draw(Dunk98Raster raster, Liga98GameController game)
        {
            if (raster == null || game == null) return;

            int frame = game.Frame;
            // The frame gap since the last draw sets how far animation advances: none on the first
            // draw or when the counter went backwards, and at most 6, each counted as 1/60 s.
            // Example: frames 100 then 103 give 3 steps and dt 0.05, while a gap of 20 is capped
            // to 6 and dt 0.1.
            int steps = lastFrame < 0 ? 0 : frame - lastFrame;
            steps = steps < 0 ? 0 : steps > 6 ? 6 : steps;
            float dt = steps / 60f;
            lastFrame = frame;

            // A change in the started-match count means a new fixture, so the renderer is prepared
            // once for it, provided a match exists.
            if (game.MatchesStarted != matchesSeen)
            {
                matchesSeen = game.MatchesStarted;
                if (game.Match != null) renderer.Prepare(game.RenderState);
            }

            int phrase = frame;
            // Cleared on every draw so a tag from an earlier match frame does not stay up on other
            // screens.
            TagVisible = false;

            switch (game.Screen)
            {
                case Liga98Screen.Boot:
                    art.DrawBoot(raster, phrase);
                    return;
                case Liga98Screen.Title:
                    art.DrawTitle(raster, phrase);
                    return;
                case Liga98Screen.MainMenu:
                    art.DrawMainMenu(raster, phrase, game.Cursor,
                        game.Shareware);
                    return;
                case Liga98Screen.Controls:
                    art.DrawControls(raster, phrase);
                    return;
                case Liga98Screen.TeamSelect:
                    // The kit tiles show what the next kick-off will use.
                    art.DrawTeamSelect(raster, phrase, game.PreviewKit(0),
                        game.PreviewKit(1), game.Side, game.Shareware,
                        null, null);
                    return;
                case Liga98Screen.Difficulty:
                    art.DrawDifficulty(raster, phrase, game.Cursor, game.Shareware);
                    return;
                case Liga98Screen.Match:
                    // Without a match nothing is drawn on this screen and the raster keeps its
                    // previous contents.
                    if (!DrawPitch(raster, game, dt)) return;
                    DrawHud(raster, game);
                    break;
                case Liga98Screen.Goal:
                    if (!DrawPitch(raster, game, dt)) return;
                    Liga98Kit home;
                    Liga98Kit away;
                    Kits(game, out home, out away);
                    // The goal card shows the scoring side's kit: team 1 is away, any other value
                    // is home.
                    art.DrawGoalCard(raster, game.ScreenFrames,
                        game.LastGoalTeam == 1 ? away : home);
                    break;
                case Liga98Screen.HalfTime:
                case Liga98Screen.Result:
                    // These overlay screens pass dt 0 so the pitch stays frozen behind the card,
                    // and they show plain sky when there is no match.
                    if (!DrawPitch(raster, game, 0f)) raster.Clear(Liga98Palette.Sky);
                    if (game.Match != null)
                    {
                        Liga98Kit h;
                        Liga98Kit a;
                        Kits(game, out h, out a);
                        art.DrawResultCard(raster, phrase,
                            game.Screen == Liga98Screen.Result, h, a);
                    }
                    else
                    {
                        // Without a match the card falls back to home kits 0 and 1 from the kit
                        // table.
                        art.DrawResultCard(raster, phrase, true,
                            Liga98KitTable.Home(0), Liga98KitTable.Home(1));
                    }
                    break;
                case Liga98Screen.Paused:
                    if (!DrawPitch(raster, game, 0f)) raster.Clear(Liga98Palette.Sky);
                    art.DrawPause(raster, phrase, game.Cursor, game.PauseItemCount);
                    break;
                case Liga98Screen.Cheats:
                    if (!DrawPitch(raster, game, 0f)) raster.Clear(Liga98Palette.Sky);
                    art.DrawCheatsPage(raster, phrase);
                    break;
                case Liga98Screen.Shareware:
                    art.DrawShareware(raster, phrase);
                    break;
                default:
                    raster.Clear(Liga98Palette.Black);
                    break;
            }
        }

        private bool DrawPitch(Dunk98Raster raster, Liga98GameController game,
            float dt)
        {
            renderer.BigHeads = game.CheatBigHeads;
            Liga98Match match = game.Match;
            if (match == null)
            {
                return false;
            }

            Liga98RenderState state = game.RenderState;
            // The camera's near point follows the controlled player when the index is in range;
            // otherwise it uses X 0 and a NaN Z.
            int c = state.Controlled;
            bool tracking = c >= 0 && c < state.PlayerCount;
            renderer.Camera.NearX = tracking ? state.X[c] : 0f;
            renderer.Camera.NearZ = tracking ? state.Z[c] : float.NaN;
            renderer.Render(raster, game.RenderState, dt);
            PlaceTag(raster, game, tracking ? c : -1);
            return true;
        }

        /// <summary>
        /// Whether the controlled player's name tag is up this frame.
        /// </summary>
        public bool TagVisible { get; private set; }

        /// <summary>
        /// Where the tag was placed.
        /// </summary>
        public Liga98UiRect TagBox { get; private set; }

        /// <summary>
        /// Shows the tag only on the Match screen with a star controlled, and a failed projection
        /// leaves it hidden. It goes 4 pixels below the projected feet, but past row 176 it moves
        /// above a point 2.45 units up instead, 8 pixels plus its height above that point. The box
        /// is then kept 2 pixels inside the sides and between rows 22 and 176. Example: feet at row
        /// 180 give 184, so a head point at row 120 puts the tag at 112 minus its height.
        /// </summary>
        private void PlaceTag(Dunk98Raster raster, Liga98GameController game, int c)
        {
            TagVisible = false;
            if (c < 0 || game.Screen != Liga98Screen.Match || !game.StarControlled)
            {
                return;
            }

            Liga98RenderState state = game.RenderState;
            Dunk98Vec3 feet = new Dunk98Vec3(state.X[c], 0f, state.Z[c]);
            float fx;
            float fy;
            if (!raster.Project(feet, out fx, out fy)) return;

            Liga98UiRect box = Liga98ScreenLayout.Tag(raster.Width);
            int y = (int)fy + 4;
            if (y > 176)
            {
                float hx;
                float hy;
                if (!raster.Project(new Dunk98Vec3(state.X[c], 2.45f, state.Z[c]),
                    out hx, out hy))
                {
                    return;
                }
                y = (int)hy - 8 - box.H;
            }

            int x = (int)fx - box.W / 2;
            x = x < 2 ? 2 : x > raster.Width - box.W - 2 ? raster.Width - box.W - 2 : x;
            int low = 22;
            y = y < low ? low : y > 176 ? 176 : y;
            TagBox = new Liga98UiRect(x, y, box.W, box.H);
            TagVisible = true;
        }

        /// <summary>
        /// Resolves the fixture's home and away kits and discards the alternates; every caller
        /// reaches it only once a match is known to exist.
        /// </summary>
        private static void Kits(Liga98GameController game,
            out Liga98Kit home, out Liga98Kit away)
        {
            Liga98Match match = game.Match;
            Liga98Kit homeAlt;
            Liga98Kit awayAlt;
            Liga98RenderBridge.FixtureKits(match.Clubs[0], match.Clubs[1],
                out home, out away, out homeAlt, out awayAlt);
        }

        private void DrawHud(Dunk98Raster raster, Liga98GameController game)
        {
            Liga98HudState hud = game.Hud;
            Liga98Kit home;
            Liga98Kit away;
            Kits(game, out home, out away);
            Liga98RenderState state = game.RenderState;

            Liga98HudArt.DrawScoreStrip(raster, home, away);
            Liga98TvCamera cam = renderer.Camera;
            // Approximates half the visible ground width at the camera focus: the camera's
            // distance from the focus times the tangent of half the field of view, scaled by
            // raster width over 240. It is passed to the radar together with FocusX.
            float half = (float)Math.Sqrt(cam.Back * cam.Back + cam.Height * cam.Height)
                * (float)Math.Tan(cam.FieldOfView * 0.5f * Math.PI / 180d)
                * raster.Width / 240f;
            Liga98HudArt.DrawRadar(raster, state, home.Shirt, away.Shirt,
                cam.FocusX, half);
            // A negative value is passed when a bar is hidden.
            Liga98HudArt.DrawPowerBar(raster, hud.PowerVisible ? hud.Power : -1f);
            Liga98HudArt.DrawStaminaBar(raster,
                hud.StaminaVisible ? hud.Stamina : -1f);
            if (TagVisible)
            {
                Liga98HudArt.DrawTagPlate(raster, TagBox);
            }
            // The full-time sign takes precedence over a restart sign.
            if (game.FullTimeHold)
            {
                Liga98HudArt.DrawFullTimeSign(raster);
            }
            else if (game.RestartSign != null)
            {
                Liga98HudArt.DrawSign(raster);
            }
        }
    }
}
