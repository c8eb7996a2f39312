/*
 * Builds and tears down the 640x480 overlay UI for each screen and holds the menu callbacks and
 * prize-line logic. RebuildScreen is the single entry point: it records the menu cursor, destroys
 * every overlay child, clears the per-screen label references, and calls the Build method for the
 * current screen. Builders create a menu through NewMenu, so the menu and its starting cursor
 * become the view's current ones, and they set blinkLabel, prizeLabel and hintRoot for Update to
 * drive. Option rows change shared selection fields such as homeIndex and quarterMinutes. The
 * pre-match and final screens read host prize lines through SafeLine, and RefreshPrizeLine polls
 * them once a second, either patching the label text or rebuilding the screen.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Color32 = UnityEngine.Color32;

namespace InternetCafeIdle
{
    /// <summary>
    /// Everything <see cref="Dunk98GameView"/> does around the match itself: building
    /// each screen, the menu callbacks, and the post-match prize check.
    /// </summary>
    public sealed partial class Dunk98GameView
    {
        #region Fonts and screen construction

        /// <summary>
        /// Replaces the whole overlay for the current screen and match overlay. Callers set screen
        /// or matchOverlay first. It also runs on a language change, when a team is cycled, and
        /// when a prize line appears or vanishes.
        /// </summary>
        private void RebuildScreen()
        {
            // Any rebuild satisfies a deferred request from Show(rebuildNow: false), Pause or
            // OnEnable, so the flag is cleared even when the call comes from elsewhere.
            rebuildPending = false;
            // The overlay only exists after Build has run.
            if (overlay == null)
            {
                return;
            }

            // Carries the cursor across a rebuild of the same screen, for example after a language
            // change or team cycling. Show nulls menu before it rebuilds, so after a screen change
            // this is -1 and NewMenu falls back to the screen's remembered cursor.
            pendingSelection = menu != null ? menu.Selected : -1;

            // Destroy only takes effect at the end of the frame. Deactivating each child first
            // hides the old elements at once, so they never show alongside the ones built below.
            for (int i = overlay.childCount - 1; i >= 0; i--)
            {
                GameObject child = overlay.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }

            // These fields point into the tree just destroyed. Clearing them lets the null checks
            // in Update and RefreshPrizeLine skip screens that do not rebuild them.
            menu = null;
            blinkLabel = null;

            hintRoot = null;
            prizeLabel = null;
            prizeLabelText = null;
            // Restarting the timer means the first re-read of a prize line comes a full second
            // after the screen is built.
            prizeRefreshTimer = 0f;

            // The Match case builds the hint, the cheat line and whichever match overlay is set.
            switch (screen)
            {
                case Screen.Boot:
                    BuildBoot();
                    break;
                case Screen.Title:
                    BuildTitle();
                    break;
                case Screen.MainMenu:
                    BuildMainMenu();
                    break;
                case Screen.Options:
                    BuildOptions();
                    break;
                case Screen.Controls:
                    BuildControls();
                    break;
                case Screen.TeamSelect:
                    BuildTeamSelect();
                    break;
                case Screen.PreMatch:
                    BuildPreMatch();
                    break;
                case Screen.Match:
                    BuildMatch();
                    break;
                case Screen.Final:
                    BuildFinal();
                    break;
                case Screen.Shareware:
                    BuildShareware();
                    break;
            }

            // The carried cursor applies to this one rebuild only.
            pendingSelection = -1;
        }

        /// <summary>
        /// Creates the menu and makes it the view's current one, which UpdateScreen and UpdateMatch
        /// feed keys to. It opens on the carried cursor when a rebuild passed one, otherwise on the
        /// cursor last stored for this screen.
        /// </summary>
        private Dunk98Menu NewMenu()
        {
            menu = new Dunk98Menu(sound)
            {
                Selected = pendingSelection >= 0 ? pendingSelection : lastSelection[(int)screen],
            };
            return menu;
        }

        /// <summary>
        /// Stores the cursor for Back navigation. The Match slot is never written, so the first
        /// Pause menu of a newly entered match opens on its first item.
        /// </summary>
        private void RememberSelection()
        {
            if (menu != null && screen != Screen.Match)
            {
                lastSelection[(int)screen] = menu.Selected;
            }
        }

        /// <summary>
        /// Draws a header band and an upper-case title at height y, spanning 576 units centred in
        /// the layout.
        /// </summary>
        private TextMeshProUGUI Heading(string key, float y)
        {
            Dunk98Ui.Header("Heading", overlay, 32f, y, 576f, 44f);
            TextMeshProUGUI heading = Dunk98Ui.FitLabel("HeadingText", overlay, TitleFont, 32f, 16f,
                Dunk98Ui.Text, TextAlignmentOptions.Center, 40f, y, 560f, 44f, Loc.Get(key));
            heading.fontStyle = FontStyles.UpperCase;
            return heading;
        }

        /// <summary>The footer is full width so the band and its rule hide every pixel
        /// outside the frame on any window shape; the text itself sits inside the
        /// 16-pixel side margins of the 640x480 layout.</summary>
        private void Footer(string key)
        {
            // A negative lead starts the strip at the stage's left edge, and the stage width
            // carries it to the right edge. For example, a 400-pixel frame gives an 800-unit stage
            // and a bleed of 80, so the strip runs from -80 to 720 in layout units.
            float lead = -ScreenBleed;
            Dunk98Ui.Fill("FooterStrip", overlay, Dunk98Ui.PanelDark,
                lead, 448f, stage.sizeDelta.x, 32f);
            Dunk98Ui.Fill("FooterEdge", overlay, Dunk98Ui.PanelLight,
                lead, 448f, stage.sizeDelta.x, 2f);
            Dunk98Ui.FitLabel("Footer", overlay, BodyFont, 16f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Center, 16f, 452f, 608f, 24f, Loc.Get(key));
        }

        /// <summary>
        /// A bevelled shareware edition label centred horizontally (200 + 240 / 2 = 320).
        /// </summary>
        private void EditionTag(float y)
        {
            RectTransform tag = Dunk98Ui.Bevel("EditionBox", overlay, 200f, y, 240f, 30f,
                Dunk98Ui.PanelDark, Dunk98Ui.PanelLight, Dunk98Ui.PanelDark);
            Dunk98Ui.FitLabel("Edition", tag, TitleFont, 16f, 8f, Dunk98Ui.Highlight,
                TextAlignmentOptions.Center, 6f, 2f, 228f, 26f,
                Loc.Get("caldara.title.shareware")).fontStyle = FontStyles.UpperCase;
        }

        /// <summary>The blinking prompt label; Update turns it on and off.</summary>
        private TextMeshProUGUI Blink(Transform parent, string key, float x, float y,
            float width, float size)
        {
            // The label shrinks to half its size to fit, and its box is 1.5 times its size high.
            // Only one blinking label is tracked, so a second call on the same screen replaces the
            // first.
            blinkLabel = Dunk98Ui.FitLabel("Blink", parent, TitleFont, size, size * 0.5f,
                Dunk98Ui.Text, TextAlignmentOptions.Center, x, y, width, size * 1.5f,
                Loc.Get(key));
            blinkLabel.fontStyle = FontStyles.UpperCase;
            return blinkLabel;
        }

        /// <summary>On "press any key" screens a click anywhere passes what Enter
        /// would.</summary>
        private void ClickAnywhere()
        {
            // The hotspot spans the full stage width and all 480 rows, and a click injects Enter
            // into the key reader. The screen's own Enter handling then runs as if the key was
            // pressed. Builders call this before their other elements, so those elements are drawn
            // above it.
            Dunk98Ui.Hotspot("ClickAnywhere", overlay, -ScreenBleed, 0f,
                    stage.sizeDelta.x, 480f)
                .Clicked = () => keys.Inject(Dunk98Key.Enter);
        }

        /// <summary>
        /// The index is used directly against the roster.
        /// </summary>
        private static string TeamName(int index) => Loc.Get(Dunk98Teams.All[index].NameKey);

        private string QuarterValue() => Loc.Format("caldara.options.minutes", quarterMinutes);

        /// <summary>
        /// Any value other than Rookie or AllStar is shown as Pro.
        /// </summary>
        private static string DifficultyName(Dunk98Difficulty value)
        {
            switch (value)
            {
                case Dunk98Difficulty.Rookie: return Loc.Get("caldara.difficulty.rookie");
                case Dunk98Difficulty.AllStar: return Loc.Get("caldara.difficulty.all_star");
                default: return Loc.Get("caldara.difficulty.pro");
            }
        }

        /// <summary>Cycles a team one step around the roster, passing the other team.</summary>
        private void CycleTeam(bool home, int direction)
        {
            // The wrap happens in a do-while, so a step that lands on the other side's team steps
            // again.
            int count = Dunk98Teams.All.Length;
            int current = home ? homeIndex : awayIndex;
            int other = home ? awayIndex : homeIndex;
            do
            {
                // The double modulo keeps a negative step inside the range. With 8 teams, 7 + 1
                // gives 0, and 0 - 1 gives ((-1 % 8) + 8) % 8 = 7.
                current = ((current + direction) % count + count) % count;
            } while (current == other);

            if (home) homeIndex = current; else awayIndex = current;
            // Team cards are drawn from the indexes only when the screen is built, so a new team
            // needs a full rebuild. The carried cursor keeps the same row selected.
            RebuildScreen();
        }

        private void CycleQuarter(int direction)
        {
            // Maps 1..3 minutes to 0..2, steps, wraps and maps back. For example, 3 with +1 gives
            // value 3 and then 1, and 1 with -1 gives value -1, then 2, then 3.
            int value = quarterMinutes - 1 + direction;
            quarterMinutes = (value % 3 + 3) % 3 + 1;
        }

        private void CycleDifficulty(int direction)
        {
            // Cycles the enum's integer value modulo 3, reducing the step first. For example,
            // integer value 2 with +1 gives (2 + 1 + 3) % 3 = 0.
            difficulty = (Dunk98Difficulty)(((int)difficulty + direction % 3 + 3) % 3);
        }
        #endregion

        #region Screens

        /// <summary>
        /// Moves each channel two fifths of the way to 255 in integer arithmetic and forces the
        /// colour opaque. For example, 100 becomes 100 + 155 * 2 / 5 = 162.
        /// </summary>
        private static Color32 Lighter(Color32 c)
        {
            return new Color32(
                (byte)(c.r + (255 - c.r) * 2 / 5),
                (byte)(c.g + (255 - c.g) * 2 / 5),
                (byte)(c.b + (255 - c.b) * 2 / 5),
                255);
        }

        /// <summary>
        /// Keeps three fifths of each channel, so 200 becomes 120, and forces the colour opaque.
        /// </summary>
        private static Color32 Darker(Color32 c)
        {
            return new Color32((byte)(c.r * 3 / 5), (byte)(c.g * 3 / 5), (byte)(c.b * 3 / 5), 255);
        }

        private static Color32 TeamColour(Dunk98TeamDef team, bool trim)
        {
            return Dunk98MatchPresenter.Rgb(trim ? team.Trim : team.Jersey);
        }

        /// <summary>Near-white on dark colours, near-black on light ones; the roster mixes
        /// both.</summary>
        private static Color32 ReadableOn(Color32 face)
        {
            // Integer luma with 299/587/114 weights out of 1000. Pure red gives 76, so it gets
            // white text. Yellow (255, 255, 0) gives 225, which is above 150, so it gets
            // near-black text.
            int luma = (face.r * 299 + face.g * 587 + face.b * 114) / 1000;
            return luma > 150 ? new Color32(16, 16, 20, 255) : new Color32(255, 255, 255, 255);
        }

        /// <summary>
        /// The Boot screen leaves on its own after BootSeconds. The click catcher injects Enter,
        /// which leaves at once.
        /// </summary>
        private void BuildBoot()
        {
            ClickAnywhere();
            Dunk98Ui.FitLabel("League", overlay, TitleFont, 24f, 12f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 32f, 300f, 576f, 36f,
                Loc.Get("caldara.boot.league")).fontStyle = FontStyles.UpperCase;
            Dunk98Ui.Paragraph("Notice", overlay, BodyFont, 16f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Center, 80f, 352f, 480f, 60f,
                Loc.Get("caldara.boot.notice"));
        }

        private void BuildTitle()
        {
            ClickAnywhere();

            // The strip is full-bleed like the footer, so it crosses the whole picture at any
            // width.
            Dunk98Ui.Fill("TaglineStrip", overlay, Dunk98Ui.PanelDark,
                -ScreenBleed, 192f, stage.sizeDelta.x, 44f);
            Dunk98Ui.FitLabel("Tagline", overlay, TitleFont, 24f, 12f, Dunk98Ui.Accent,
                TextAlignmentOptions.Center, 32f, 196f, 576f, 36f,
                Loc.Get("caldara.title.tagline")).fontStyle = FontStyles.UpperCase;

            RectTransform enterBox = Dunk98Ui.Panel("PressEnterBox", overlay, 160f, 292f, 320f, 48f);
            Blink(enterBox, "caldara.title.press_enter", 8f, 6f, 304f, 24f);

            if (options.Shareware)
            {
                EditionTag(364f);
            }

            Dunk98Ui.FitLabel("Copyright", overlay, BodyFont, 12f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Center, 16f, 428f, 608f, 18f,
                Loc.Get("caldara.title.copyright"));
            Footer("caldara.title.help");
            // Built after the footer so it sits above the footer band, at the right of the same
            // row.
            Dunk98Ui.FitLabel("Version", overlay, BodyFont, 12f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Right, 520f, 452f, 100f, 24f,
                Loc.Get("caldara.title.version"));
        }

        private void BuildMainMenu()
        {
            Dunk98Menu list = NewMenu();
            // Each command's callback runs from the menu's key handling, and GoTo stores the
            // cursor before leaving.
            list.Add(Dunk98MenuItem.Command(
                "caldara.menu.exhibition", () => GoTo(Screen.TeamSelect)));
            list.Add(Dunk98MenuItem.Command(
                "caldara.menu.options", () => GoTo(Screen.Options),
                available: !options.Shareware));
            list.Add(Dunk98MenuItem.Command(
                "caldara.menu.controls", () => OpenControls(Screen.MainMenu)));
            list.Add(Dunk98MenuItem.Command("caldara.menu.quit", QuitToWindows));

            // The panel grows with the item count. Four items give 4 * 40 + 20 = 180.
            float boxHeight = list.Items.Count * 40f + 20f;
            float boxY = 150f;
            Dunk98Ui.Panel("MenuBox", overlay, 176f, boxY, 288f, boxHeight);
            list.Build(overlay, TitleFont, 24f, 186f, 160f, 268f, 40f, 1f, true);

            if (options.Shareware)
            {
                // Placed 16 units below the panel, which with four items is 150 + 180 + 16 = 346.
                EditionTag(boxY + boxHeight + 16f);
            }

            Footer("caldara.menu.help");
        }

        private void GoTo(Screen next)
        {
            RememberSelection();
            Show(next);
        }

        /// <summary>
        /// Controls is reached from both the main menu and Options. The return screen is stored so
        /// Enter and Back in UpdateScreen and HandleBack go back to the caller.
        /// </summary>
        private void OpenControls(Screen returnTo)
        {
            controlsReturn = returnTo;
            GoTo(Screen.Controls);
        }

        private void BuildOptions()
        {
            Heading("caldara.options.title", 24f);

            Dunk98Menu list = NewMenu();
            // Both value rows are locked in shareware. Their values come from providers, so
            // cycling needs no rebuild.
            list.Add(Dunk98MenuItem.Option(
                "caldara.options.quarter_length", QuarterValue, CycleQuarter,
                available: !options.Shareware));
            list.Add(Dunk98MenuItem.Option(
                "caldara.options.difficulty", () => DifficultyName(difficulty), CycleDifficulty,
                available: !options.Shareware));
            list.Add(Dunk98MenuItem.Command(
                "caldara.menu.controls", () => OpenControls(Screen.Options)));
            list.Add(Dunk98MenuItem.Command("caldara.menu.back", () => GoTo(Screen.MainMenu)));

            // Panel height follows the item count, as on the main menu.
            Dunk98Ui.Panel("MenuBox", overlay, 80f, 120f, 480f, list.Items.Count * 40f + 20f);
            list.Build(overlay, TitleFont, 24f, 90f, 130f, 460f, 40f, 0.5f);

            Footer("caldara.menu.help");
        }

        /// <summary>
        /// Also builds the PauseControls overlay during a match. There, the click catcher's
        /// injected Enter is handled by UpdateMatch, which returns to the Pause menu.
        /// </summary>
        private void BuildControls()
        {
            ClickAnywhere();
            Heading("caldara.controls.title", 24f);

            var box = Dunk98Ui.Panel("ControlsBox", overlay, 32f, 80f, 576f, 356f);
            // Column x positions and widths match those used in ControlRow.
            HeaderCell(box, "caldara.controls.column.key", 16f, 120f);
            HeaderCell(box, "caldara.controls.column.offence", 144f, 224f);
            HeaderCell(box, "caldara.controls.column.defence", 376f, 188f);
            Dunk98Ui.Fill("Divider", box, Dunk98Ui.PanelLight, 12f, 40f, 552f, 2f);

            ControlRow(box, 0, "caldara.controls.key.arrows",
                "caldara.controls.action.move", "caldara.controls.action.move");
            ControlRow(box, 1, "caldara.controls.key.shift",
                "caldara.controls.action.turbo", "caldara.controls.action.turbo");
            ControlRow(box, 2, "caldara.controls.key.a",
                "caldara.controls.action.pass", "caldara.controls.action.switch");
            ControlRow(box, 3, "caldara.controls.key.s",
                "caldara.controls.action.shoot", "caldara.controls.action.block");
            ControlRow(box, 4, "caldara.controls.key.d",
                "caldara.controls.action.none", "caldara.controls.action.steal");
            ControlRow(box, 5, "caldara.controls.key.esc",
                "caldara.controls.action.pause", "caldara.controls.action.pause");

            Dunk98Ui.Fill("TipDivider", box, Dunk98Ui.PanelLight, 12f, 294f, 552f, 2f);
            Dunk98Ui.Paragraph("Tip", box, BodyFont, 16f, 8f, Dunk98Ui.Highlight,
                TextAlignmentOptions.Center, 12f, 300f, 552f, 50f,
                Loc.Get("caldara.controls.tip"));

            Footer("caldara.controls.back_hint");
        }

        private void HeaderCell(Transform box, string key, float x, float width)
        {
            Dunk98Ui.FitLabel("Column", box, TitleFont, 16f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Left, x, 12f, width, 24f, Loc.Get(key))
                .fontStyle = FontStyles.UpperCase;
        }

        private void ControlRow(Transform box, int row, string keyKey, string offenceKey,
            string defenceKey)
        {
            // Rows are 40 units apart from 52. Row 5 sits at 252 and ends at 280, just above the
            // tip divider at 294.
            float y = 52f + row * 40f;
            // Odd rows get a darker stripe behind them, starting 4 units above the text.
            if ((row & 1) == 1)
            {
                Dunk98Ui.Fill("Stripe", box, new Color32(30, 36, 86, 255), 6f, y - 4f, 564f, 36f);
            }

            Dunk98Ui.FitLabel("Key", box, TitleFont, 16f, 8f, Dunk98Ui.Highlight,
                TextAlignmentOptions.Left, 16f, y, 120f, 28f, Loc.Get(keyKey));
            Dunk98Ui.FitLabel("Offence", box, BodyFont, 16f, 8f, Dunk98Ui.Text,
                TextAlignmentOptions.Left, 144f, y, 224f, 28f, Loc.Get(offenceKey));
            Dunk98Ui.FitLabel("Defence", box, BodyFont, 16f, 8f, Dunk98Ui.Text,
                TextAlignmentOptions.Left, 376f, y, 188f, 28f, Loc.Get(defenceKey));
        }

        /// <summary>
        /// The team, quarter and difficulty rows are locked in shareware, where Open has already
        /// forced a fixed setup. Only Start and Back stay usable.
        /// </summary>
        private void BuildTeamSelect()
        {
            Heading("caldara.team_select.title", 12f);
            TeamCard(homeIndex, 24f, 66f, "caldara.team_select.home");
            TeamCard(awayIndex, 328f, 66f, "caldara.team_select.away");

            bool locked = options.Shareware;
            Dunk98Menu list = NewMenu();
            list.Add(Dunk98MenuItem.Option(
                "caldara.team_select.home_team", () => TeamName(homeIndex),
                dir => CycleTeam(true, dir), available: !locked));
            list.Add(Dunk98MenuItem.Option(
                "caldara.team_select.away_team", () => TeamName(awayIndex),
                dir => CycleTeam(false, dir), available: !locked));
            list.Add(Dunk98MenuItem.Option(
                "caldara.options.quarter_length", QuarterValue, CycleQuarter, available: !locked));
            list.Add(Dunk98MenuItem.Option(
                "caldara.options.difficulty", () => DifficultyName(difficulty), CycleDifficulty,
                available: !locked));
            list.Add(Dunk98MenuItem.Command(
                "caldara.team_select.start", () => GoTo(Screen.PreMatch)));
            list.Add(Dunk98MenuItem.Command("caldara.menu.back", () => GoTo(Screen.MainMenu)));

            // Six rows at 28 units plus 12 give a 180-unit panel from 290 to 470.
            Dunk98Ui.Panel("MenuBox", overlay, 64f, 290f, 512f, list.Items.Count * 28f + 12f);
            list.Build(overlay, TitleFont, 16f, 72f, 296f, 496f, 28f, 0.42f);
        }

        /// <summary>The detail panel: the two main colours as a jersey swatch and a trim
        /// stripe, abbreviation, and averaged player ratings on a 50-99 scale.</summary>
        private void TeamCard(int index, float x, float y, string sideKey)
        {
            // Builds a static panel from the roster at the given index. It is redrawn only by a
            // rebuild.
            Dunk98TeamDef team = Dunk98Teams.All[index];
            var box = Dunk98Ui.Panel("TeamCard", overlay, x, y, 288f, 212f);

            Dunk98Ui.FitLabel("Side", box, BodyFont, 16f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Left, 12f, 6f, 264f, 22f, Loc.Get(sideKey))
                .fontStyle = FontStyles.UpperCase;

            Color32 jersey = TeamColour(team, false);
            Color32 trim = TeamColour(team, true);
            Dunk98Ui.Bevel("Jersey", box, 12f, 32f, 40f, 44f,
                jersey, Lighter(jersey), Darker(jersey));
            Dunk98Ui.Bevel("Trim", box, 54f, 32f, 14f, 44f, trim, Lighter(trim), Darker(trim));

            Dunk98Ui.Label("Abbreviation", box, TitleFont, 32f, Dunk98Ui.Text,
                TextAlignmentOptions.Left, 80f, 28f, 196f, 36f, team.Abbreviation);
            Dunk98Ui.FitLabel("Name", box, BodyFont, 16f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Left, 80f, 60f, 200f, 22f, TeamName(index));

            // Offence per player is the truncated mean of the two- and three-point ratings. For
            // example, 80 and 71 give 75. The totals are then averaged over the roster.
            int offence = 0, defence = 0, speed = 0, inside = 0;
            int count = team.Players.Length;
            for (int i = 0; i < count; i++)
            {
                Dunk98PlayerDef p = team.Players[i];
                offence += (p.Two + p.Three) / 2;
                defence += p.Defence;
                speed += p.Speed;
                inside += p.Dunk;
            }
            // An empty roster averages to 0 instead of dividing by zero.
            count = Mathf.Max(1, count);

            RatingRow(box, 0, "caldara.rating.offence", offence / count);
            RatingRow(box, 1, "caldara.rating.defence", defence / count);
            RatingRow(box, 2, "caldara.rating.speed", speed / count);
            RatingRow(box, 3, "caldara.rating.inside", inside / count);

            // At most the first three players are listed, 90 units apart.
            for (int i = 0; i < team.Players.Length && i < 3; i++)
            {
                Dunk98PlayerDef p = team.Players[i];
                Dunk98Ui.FitLabel("Player", box, BodyFont, 16f, 8f, Dunk98Ui.Text,
                    TextAlignmentOptions.Left, 12f + i * 90f, 182f, 84f, 22f,
                    Loc.Format("caldara.team_select.player", p.Number, Loc.Get(p.NameKey)));
            }
        }

        private void RatingRow(Transform card, int row, string key, int value)
        {
            float y = 86f + row * 22f;
            Dunk98Ui.FitLabel("Rating", card, BodyFont, 16f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Left, 12f, y, 92f, 20f, Loc.Get(key));
            // The bar fraction is (value - 50) / 50. A rating of 50 gives 0, 75 gives 0.5 and 99
            // gives 0.98.
            Dunk98Ui.Bar("Bar", card, 108f, y + 4f, 128f, 12f,
                (value - 50) / 50f, Dunk98Ui.BarFill);
            // Invariant culture formats the digits the same under every language.
            Dunk98Ui.Label("Value", card, BodyFont, 16f, Dunk98Ui.Text,
                TextAlignmentOptions.Right, 240f, y, 36f, 20f,
                value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The click catcher's Enter starts the match through UpdateScreen.
        /// </summary>
        private void BuildPreMatch()
        {
            ClickAnywhere();
            Heading("caldara.prematch.title", 20f);

            Dunk98Ui.Panel("MatchupBox", overlay, 32f, 74f, 576f, 192f);
            TeamBlock(homeIndex, 56f, "caldara.team_select.home");
            TeamBlock(awayIndex, 384f, "caldara.team_select.away");
            Dunk98Ui.FitLabel("Versus", overlay, TitleFont, 32f, 16f, Dunk98Ui.Accent,
                TextAlignmentOptions.Center, 256f, 144f, 128f, 44f,
                Loc.Get("caldara.prematch.versus")).fontStyle = FontStyles.UpperCase;

            // The match format, then the host's prize line when it has one.
            var box = Dunk98Ui.Panel("InfoBox", overlay, 80f, 280f, 480f, 132f);
            // The period count is fixed at 4, which matches StartMatch.
            Dunk98Ui.FitLabel("Format", box, BodyFont, 16f, 8f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 8f, 12f, 464f, 24f,
                Loc.Format("caldara.prematch.format", 4, quarterMinutes,
                    DifficultyName(difficulty)));

            // prizeLabelText records what was built, null or empty included, so RefreshPrizeLine
            // can tell when the line appears, changes or vanishes. The label exists only when
            // there is text.
            string prize = SafeLine(options.PreMatchPrizeLine);
            prizeLabelText = prize;
            if (!string.IsNullOrEmpty(prize))
            {
                prizeLabel = Dunk98Ui.Paragraph("Prize", box, BodyFont, 16f, 8f, Dunk98Ui.Highlight,
                    TextAlignmentOptions.Center, 8f, 42f, 464f, 42f, prize);
            }

            // The prompt sits under the prize line's slot whether or not the line is shown.
            Blink(box, "caldara.prematch.press_enter", 8f, 90f, 464f, 24f);
            Footer("caldara.prematch.help");
        }

        /// <summary>Reads one of the host's lines. A failing callback is logged and
        /// shows no line rather than breaking the screen.</summary>
        private string SafeLine(Func<string> provider)
        {
            // A host that gives no callback shows no line.
            if (provider == null)
            {
                return null;
            }

            try
            {
                return provider();
            }
            catch (Exception e)
            {
                // The exception is logged with the view as context, and null is returned as if
                // there were no line.
                Debug.LogException(e, this);
                return null;
            }
        }

        /// <summary>What the final card should carry now: the host's live line when it
        /// provides one, otherwise the line remembered from the prize award.</summary>
        private string FinalPrizeText()
        {
            // Once the host sets FinalPrizeLine, its result wins even when it is null or fails.
            // The line remembered from AwardPrize is used only when FinalPrizeLine is unset.
            return options.FinalPrizeLine == null
                ? lastPrizeLine
                : SafeLine(options.FinalPrizeLine);
        }

        /// <summary>Reads the prize line again once a second on the pre-match and final
        /// screens and shows it when it changed.</summary>
        private void RefreshPrizeLine(float dt)
        {
            // Runs on PreMatch always, and on Final only when a result exists. Without a result,
            // BuildFinal creates no prize box.
            if (screen != Screen.PreMatch && (screen != Screen.Final || lastResult == null))
            {
                return;
            }

            prizeRefreshTimer += dt;
            if (prizeRefreshTimer < PrizeRefreshSeconds)
            {
                return;
            }

            // Resetting to zero rather than subtracting gives at most one read per frame.
            prizeRefreshTimer = 0f;
            string shown = screen == Screen.PreMatch
                ? SafeLine(options.PreMatchPrizeLine)
                : FinalPrizeText();
            // Null and empty both count as no line, so switching between them does not cause a
            // rebuild.
            if (shown == prizeLabelText || (string.IsNullOrEmpty(shown)
                                            && string.IsNullOrEmpty(prizeLabelText)))
            {
                return;
            }

            // A change of text with a label already built only swaps the text. Any other change
            // rebuilds, and the builder sets prizeLabelText again.
            if (prizeLabel != null && !string.IsNullOrEmpty(shown))
            {
                prizeLabel.text = shown;
                prizeLabelText = shown;
            }
            else
            {
                // The line appeared or vanished; rebuild rather than reposition one label.
                RebuildScreen();
            }
        }

        /// <summary>
        /// Draws one side of the matchup straight on the overlay. The block has a shadow offset 4
        /// units right and down, and the name sits under it in a 240-unit span centred on the
        /// 200-unit block.
        /// </summary>
        private void TeamBlock(int index, float x, string sideKey)
        {
            Dunk98TeamDef team = Dunk98Teams.All[index];
            Color32 jersey = TeamColour(team, false);
            Color32 trim = TeamColour(team, true);

            Dunk98Ui.FitLabel("Side", overlay, BodyFont, 16f, 8f, Dunk98Ui.TextDim,
                TextAlignmentOptions.Center, x, 84f, 200f, 22f, Loc.Get(sideKey))
                .fontStyle = FontStyles.UpperCase;
            Dunk98Ui.Fill("BlockShadow", overlay, Dunk98Ui.PanelDark, x + 4f, 112f, 200f, 116f);
            RectTransform block = Dunk98Ui.Bevel("Block", overlay, x, 108f, 200f, 116f,
                jersey, Lighter(jersey), Darker(jersey));
            Dunk98Ui.Fill("TrimStripe", block, trim, 2f, 92f, 196f, 10f);
            // The abbreviation's colour is chosen from the jersey's brightness, so it reads on
            // light and dark teams.
            Dunk98Ui.Label("Abbreviation", block, TitleFont, 48f, ReadableOn(jersey),
                TextAlignmentOptions.Center, 0f, 18f, 200f, 64f, team.Abbreviation);
            Dunk98Ui.FitLabel("Name", overlay, BodyFont, 16f, 8f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, x - 20f, 232f, 240f, 24f, TeamName(index));
        }

        /// <summary>
        /// The hint's right edge is 176 + 448 + bleed = 624 + bleed, which keeps it 16 units inside
        /// the stage's right edge whatever the frame width. It starts hidden, and Update shows it
        /// during the first seconds of period 1.
        /// </summary>
        private void BuildMatch()
        {
            var hint = Dunk98Ui.Bevel("Hint", overlay,
                176f + ScreenBleed, 420f, 448f, 48f,
                Dunk98Ui.PanelFace, Dunk98Ui.PanelLight, Dunk98Ui.PanelDark);
            Dunk98Ui.FitLabel("HintShoot", hint, BodyFont, 16f, 8f, Dunk98Ui.Highlight,
                TextAlignmentOptions.Center, 8f, 3f, 432f, 21f,
                Loc.Get("caldara.match.hint_shoot"));
            Dunk98Ui.FitLabel("HintKeys", hint, BodyFont, 16f, 8f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 8f, 24f, 432f, 21f,
                Loc.Get("caldara.match.hint_keys"));
            hintRoot = hint.gameObject;
            hintRoot.SetActive(false);
            // The cheat line is rebuilt on every match rebuild and takes its text from
            // cheatLineText. UpdateCheatLine decides whether it shows.
            BuildCheatLine();

            // The overlay is built after the hint and the cheat line, so it draws over them. With
            // None, nothing more is added.
            switch (matchOverlay)
            {
                case MatchOverlay.PeriodCard:
                    BuildPeriodCard();
                    break;
                case MatchOverlay.Pause:
                    BuildPause();
                    break;
                case MatchOverlay.PauseControls:
                    BuildControls();
                    break;
                case MatchOverlay.Cheats:
                    BuildCheatsPage();
                    break;
            }
        }

        private void BuildPeriodCard()
        {
            if (session == null)
            {
                return;
            }

            Dunk98Match match = session.Match;
            if (periodCardHold)
            {
                // The click catcher is added only while the card is held, since Enter is read only
                // then.
                ClickAnywhere();
            }

            // True when the break comes at or after the last regulation period, which is when the
            // card announces overtime next.
            bool ot = match.Period >= match.Settings.Periods;
            // The card grows 28 units for the overtime line and 30 for the prompt. With both, it
            // is 108 + 28 + 30 = 166 high.
            float height = 108f + (ot ? 28f : 0f) + (periodCardHold ? 30f : 0f);
            var box = Dunk98Ui.Panel("PeriodCard", overlay, 128f, 140f, 384f, height);
            Dunk98Ui.Fill("Band", box, Dunk98Ui.HeaderFace, 2f, 2f, 380f, 40f);
            Dunk98Ui.FitLabel("Period", box, TitleFont, 24f, 12f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 8f, 4f, 368f, 36f,
                Loc.Get(PeriodEndKey(match.Period, match.Settings.Periods)))
                .fontStyle = FontStyles.UpperCase;
            Dunk98Ui.FitLabel("Score", box, TitleFont, 32f, 16f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 8f, 52f, 368f, 48f, ScoreLine(match));

            if (ot)
            {
                Dunk98Ui.FitLabel("Overtime", box, BodyFont, 16f, 8f, Dunk98Ui.Highlight,
                    TextAlignmentOptions.Center, 8f, 104f, 368f, 24f,
                    Loc.Get("caldara.period.overtime_next"));
            }

            if (periodCardHold)
            {
                // The prompt is placed 34 units above the card's bottom, whatever its height.
                Blink(box, "caldara.period.press_enter", 8f, height - 34f, 368f, 16f);
            }
        }

        /// <summary>
        /// With four periods, period 1 gives end_1, 2 gives halftime, 3 gives end_3, 4 gives
        /// end_regulation and 5 or later gives end_overtime. With another period count, every
        /// middle period falls through to end_3.
        /// </summary>
        private static string PeriodEndKey(int period, int periods)
        {
            if (period > periods)
            {
                return "caldara.period.end_overtime";
            }
            if (period == periods)
            {
                return "caldara.period.end_regulation";
            }
            if (periods == 4 && period == 2)
            {
                return "caldara.period.halftime";
            }
            if (period == 1)
            {
                return "caldara.period.end_1";
            }

            return "caldara.period.end_3";
        }

        private static string ScoreLine(Dunk98Match match)
        {
            // Team 0, the home side, is always written first.
            return Loc.Format("caldara.period.score", match.Teams[0].Abbreviation,
                match.Score[0], match.Score[1], match.Teams[1].Abbreviation);
        }

        private void BuildPause()
        {
            // Each menu item's callback changes matchOverlay and rebuilds, or resumes or quits the
            // match.
            Dunk98Menu list = NewMenu();
            list.Add(Dunk98MenuItem.Command("caldara.pause.resume", ResumeMatch));
            list.Add(Dunk98MenuItem.Command(
                "caldara.menu.controls",
                () =>
                {
                    matchOverlay = MatchOverlay.PauseControls;
                    RebuildScreen();
                }));
            // Adds a fourth item only once cheats are unlocked, so the box below is 52 + 3 * 40 +
            // 12 = 184 units high, or 224 with the item.
            AddCheatsItem(list);
            list.Add(Dunk98MenuItem.Command("caldara.pause.quit_match", QuitMatch));

            float height = 52f + list.Items.Count * 40f + 12f;
            var box = Dunk98Ui.Panel("PauseBox", overlay, 184f, 136f, 272f, height);
            Dunk98Ui.Fill("Band", box, Dunk98Ui.HeaderFace, 2f, 2f, 268f, 40f);
            Dunk98Ui.FitLabel("Paused", box, TitleFont, 24f, 12f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 8f, 4f, 256f, 36f,
                Loc.Get("caldara.pause.title")).fontStyle = FontStyles.UpperCase;
            list.Build(overlay, TitleFont, 24f, 194f, 188f, 252f, 40f, 1f, true);
        }

        /// <summary>
        /// Without a stored result, only the heading and the click catcher are built. After a host
        /// pause, the deferred rebuild in Update draws this screen while the game is still paused.
        /// </summary>
        private void BuildFinal()
        {
            ClickAnywhere();
            Heading("caldara.final.title", 20f);

            Dunk98MatchResult result = lastResult;
            if (result == null)
            {
                return;
            }

            // Sits at y 63, between the heading and the score box.
            CheatsUsedLine();

            var box = Dunk98Ui.Panel("ScoreBox", overlay, 64f, 76f, 512f, 104f);

            // A lookup that finds no team leaves out that side's colour chip.
            Dunk98TeamDef home = Dunk98Teams.Find(result.HomeAbbreviation);
            Dunk98TeamDef away = Dunk98Teams.Find(result.AwayAbbreviation);
            if (home != null)
            {
                Color32 jersey = TeamColour(home, false);
                Dunk98Ui.Bevel("HomeChip", box, 16f, 16f, 28f, 36f,
                    jersey, Lighter(jersey), Darker(jersey));
            }
            if (away != null)
            {
                Color32 jersey = TeamColour(away, false);
                Dunk98Ui.Bevel("AwayChip", box, 468f, 16f, 28f, 36f,
                    jersey, Lighter(jersey), Darker(jersey));
            }

            Dunk98Ui.FitLabel("Score", box, TitleFont, 40f, 20f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 52f, 8f, 408f, 52f,
                Loc.Format("caldara.period.score", result.HomeAbbreviation,
                    result.HomeScore, result.AwayScore, result.AwayAbbreviation));

            // Winner 0 is home, and any other value is away. A team that cannot be found leaves
            // the name empty.
            Dunk98TeamDef winner = result.Winner == 0 ? home : away;
            string name = winner != null ? Loc.Get(winner.NameKey) : string.Empty;
            string key = result.OvertimePeriods > 0
                ? "caldara.final.winner_overtime" : "caldara.final.winner";
            Dunk98Ui.FitLabel("Winner", box, TitleFont, 24f, 12f, Dunk98Ui.Highlight,
                TextAlignmentOptions.Center, 8f, 64f, 496f, 32f, Loc.Format(key, name));

            // Show keeps the session for the Final screen, so the stats come from the finished
            // match. Without the session, the stats box is left out.
            Dunk98Match match = session?.Match;
            if (match != null)
            {
                var statsBox = Dunk98Ui.Panel("StatsBox", overlay, 64f, 190f, 512f, 226f);
                TextMeshProUGUI homeHeading = Dunk98Ui.FitLabel("HomeColumn", statsBox, TitleFont, 16f, 8f,
                    Dunk98Ui.Highlight, TextAlignmentOptions.Center, 300f, 10f, 96f, 24f,
                    result.HomeAbbreviation);
                homeHeading.fontStyle = FontStyles.UpperCase;
                TextMeshProUGUI awayHeading = Dunk98Ui.FitLabel("AwayColumn", statsBox, TitleFont, 16f, 8f,
                    Dunk98Ui.Highlight, TextAlignmentOptions.Center, 404f, 10f, 96f, 24f,
                    result.AwayAbbreviation);
                awayHeading.fontStyle = FontStyles.UpperCase;
                Dunk98Ui.Fill("Divider", statsBox, Dunk98Ui.PanelLight, 12f, 38f, 488f, 2f);

                Dunk98TeamStats homeStats = match.Stats[0];
                Dunk98TeamStats awayStats = match.Stats[1];
                // Seven rows at 26 units from 44 end at 44 + 6 * 26 + 24 = 224, inside the
                // 226-unit box.
                StatRow(statsBox, 0, "caldara.stats.field_goals",
                    MadeOf(homeStats.FieldGoalsMade, homeStats.FieldGoalsAttempted),
                    MadeOf(awayStats.FieldGoalsMade, awayStats.FieldGoalsAttempted));
                StatRow(statsBox, 1, "caldara.stats.three_pointers",
                    MadeOf(homeStats.ThreesMade, homeStats.ThreesAttempted),
                    MadeOf(awayStats.ThreesMade, awayStats.ThreesAttempted));
                StatRow(statsBox, 2, "caldara.stats.dunks", Count(homeStats.Dunks), Count(awayStats.Dunks));
                StatRow(statsBox, 3, "caldara.stats.rebounds", Count(homeStats.Rebounds), Count(awayStats.Rebounds));
                StatRow(statsBox, 4, "caldara.stats.steals", Count(homeStats.Steals), Count(awayStats.Steals));
                StatRow(statsBox, 5, "caldara.stats.blocks", Count(homeStats.Blocks), Count(awayStats.Blocks));
                StatRow(statsBox, 6, "caldara.stats.turnovers", Count(homeStats.Turnovers), Count(awayStats.Turnovers));
            }

            string prize = FinalPrizeText();
            prizeLabelText = prize;
            // Without a prize line the box shrinks to the prompt alone.
            bool hasPrize = !string.IsNullOrEmpty(prize);
            // The box is 50 units high with a prize line and 30 without, and the prompt moves up
            // to 4 to fit.
            var prizeBox = Dunk98Ui.Panel("PrizeBox", overlay, 64f, 424f, 512f, hasPrize ? 50f : 30f);
            if (hasPrize)
            {
                prizeLabel = Dunk98Ui.FitLabel("Prize", prizeBox, TitleFont, 16f, 8f,
                    Dunk98Ui.Highlight, TextAlignmentOptions.Center, 8f, 3f, 496f, 22f, prize);
            }
            // The prompt is switched to the body font after Blink creates it in the title font.
            Blink(prizeBox, "caldara.final.press_enter", 8f, hasPrize ? 26f : 4f, 496f, 14f)
                .font = BodyFont;
        }

        private static string MadeOf(int made, int attempted)
            => Loc.Format("caldara.stats.made_of", made, attempted);

        private static string Count(int value)
            => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        private void StatRow(Transform box, int row, string key, string home, string away)
        {
            // Same striping as ControlRow, with 26-unit rows from 44.
            float y = 44f + row * 26f;
            if ((row & 1) == 1)
            {
                Dunk98Ui.Fill("Stripe", box, new Color32(30, 36, 86, 255), 6f, y - 1f, 500f, 26f);
            }
            Dunk98Ui.FitLabel("Stat", box, BodyFont, 16f, 8f, Dunk98Ui.Text,
                TextAlignmentOptions.Left, 16f, y, 276f, 24f, Loc.Get(key));
            Dunk98Ui.Label("Home", box, BodyFont, 16f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 300f, y, 96f, 24f, home);
            Dunk98Ui.Label("Away", box, BodyFont, 16f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 404f, y, 96f, 24f, away);
        }

        /// <summary>
        /// Reached from Quit, Quit Match or the final screen in shareware. UpdateScreen and
        /// HandleBack read sharewareClosesGame to decide between closing and returning to the main
        /// menu.
        /// </summary>
        private void BuildShareware()
        {
            ClickAnywhere();

            var box = Dunk98Ui.Panel("SharewareBox", overlay, 40f, 28f, 560f, 424f);
            Dunk98Ui.Fill("Band", box, Dunk98Ui.HeaderFace, 2f, 2f, 556f, 84f);
            Dunk98Ui.Paragraph("Thanks", box, TitleFont, 24f, 12f, Dunk98Ui.Text,
                TextAlignmentOptions.Center, 20f, 8f, 520f, 72f,
                Loc.Get("caldara.shareware.title"));
            Dunk98Ui.FitLabel("FullVersion", box, TitleFont, 16f, 8f, Dunk98Ui.Highlight,
                TextAlignmentOptions.Left, 32f, 104f, 496f, 26f,
                Loc.Get("caldara.shareware.full_version"));

            string[] features =
            {
                "caldara.shareware.feature_teams",
                "caldara.shareware.feature_quarters",
                "caldara.shareware.feature_difficulty",
                "caldara.shareware.feature_options",
            };
            for (int i = 0; i < features.Length; i++)
            {
                // The four feature rows sit at 142, 176, 210 and 244, each with a square bullet
                // level with its text.
                float y = 142f + i * 34f;
                Dunk98Ui.Fill("Bullet", box, Dunk98Ui.Highlight, 40f, y + 8f, 10f, 10f);
                Dunk98Ui.FitLabel("Feature", box, BodyFont, 16f, 8f, Dunk98Ui.Text,
                    TextAlignmentOptions.Left, 60f, y, 468f, 26f, Loc.Get(features[i]));
            }

            Dunk98Ui.Fill("Divider", box, Dunk98Ui.PanelLight, 24f, 290f, 512f, 2f);
            Dunk98Ui.Paragraph("Retail", box, TitleFont, 16f, 8f, Dunk98Ui.Highlight,
                TextAlignmentOptions.Center, 32f, 304f, 496f, 56f,
                Loc.Get("caldara.shareware.retail"));
            // The click catcher's Enter is accepted only after the screen has been up 0.4 seconds.
            Blink(box, "caldara.shareware.press_enter", 24f, 380f, 512f, 16f);
        }

        #endregion
    }
}
