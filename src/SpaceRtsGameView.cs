/*
 * Runs a complete real-time strategy skirmish inside one Unity component: the boot, title, main
 * menu, setup and result screens, plus the match with its Pause overlays. The host makes it with
 * Create, shows it with Open, and ends it with Close. Each Update calls Frame, which rebuilds the
 * TextMeshPro labels under screenRoot if asked, polls keys into an input frame, sends Escape to
 * HandleBack and all other input to UpdateScreen, then refreshes the HUD labels and repaints the
 * software picture into the frame texture. In a live match, input passes through the MENU button,
 * the teaching notes and the cheat bar before the commander sees it, and the sim then advances in
 * fixed 0.05 s ticks, with the AI updated before each tick. The screen and overlay fields decide
 * both which labels RebuildScreen lays out and what the blitter paints, while host pauses,
 * disables and language changes mostly set flags such as hostPaused, rebuildPending or the
 * stale-text markers for the next frame to act on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The whole GLXY game as one piece of Canvas UI: the world and every menu are drawn on the CPU into
    /// one software frame, 480 rows tall, that a RawImage shows.
    /// </summary>
    public sealed partial class SpaceRtsGameView : MonoBehaviour, ILicenceGame
    {
        /// <summary>
        /// Name given to the root RectTransform that Create makes under the host's parent; the root
        /// carries this component, its Canvas and every child the view builds.
        /// </summary>
        public const string RootName = "SpaceRtsGameView";
        public const string FrameTextureName = "SpaceRtsFrame";

        #region licences.cheats
        // GLXY's Cheats page has two rows (Reveal map, Instant build), so the Pause menu is
        // Resume / Controls / Cheats / Surrender.
        private const int RowCheats = 2;
        /// <summary>
        /// Read only when StartCheats first constructs the cheat session, which then lives for the
        /// rest of the view, so a value set after that first construction never reaches the
        /// session.
        /// </summary>
        internal Func<bool> CheatsUnlockedOverride;

        // This game's own codes, cheats state, and session.
        private LicenceCheatSession cheats;
        // Whether the Pause menu lists the Cheats row; Surrender's row moves by one with it.
        private bool cheatsListed;

        /// <summary>
        /// The typing line itself, kept for the view's whole life; CloseCheatBar closes it at each
        /// match start, on focus loss, on a host pause, on Pause and on Escape.
        /// </summary>
        private readonly LicenceCheatBar cheatBar = new LicenceCheatBar();
        private TextMeshProUGUI cheatBarLabel;
        /// <summary>
        /// The text last written to cheatBarLabel, so UpdateCheatBar sets the label's text only
        /// when the line really changes; null forces the next shown line to be written.
        /// </summary>
        private string shownCheatBarLine;
        private string cheatMessageText;
        /// <summary>
        /// Unscaled time at which the cheat toast ends; any negative value means no toast is
        /// pending, which CheatMessageOverride checks before its other tests.
        /// </summary>
        private float cheatMessageUntil = -1f;

        /// <summary>The cheat session; null until the first match.</summary>
        internal LicenceCheatSession Cheats => cheats;

        internal LicenceCheatBar CheatBar => cheatBar;

        // Pause's nav rows (Resume / Controls / [Cheats] / Surrender), 0-based.
        private int PauseRows => cheatsListed ? PauseRowCount + 1 : PauseRowCount;
        /// <summary>
        /// Surrender is the last Pause row in both row lists: with Cheats listed the rows are 0
        /// Resume, 1 Controls, 2 Cheats, 3 Surrender, so this gives 3; without Cheats it gives 2.
        /// </summary>
        private int SurrenderRow => cheatsListed ? PauseRowCount : PauseRowCount - 1;

        /// <summary>
        /// Called from StartMatch once the new sim exists: the session is built the first time
        /// only, BeginMatch starts it for this match, any bar or toast left from the previous match
        /// is cleared, and ApplyCheats copies the session's flags into the new sim.
        /// </summary>
        private void StartCheats()
        {
            if (cheats is null)
                cheats = new LicenceCheatSession(LicenceCheatTable.Glxy, CheatsUnlockedOverride);
            cheats.BeginMatch();
            CloseCheatBar();
            cheatMessageUntil = -1f;
            // Runs last so the new sim's cheat fields match the session before the first tick.
            ApplyCheats();
        }

        /// <summary>
        /// Called from Close: closes the bar and hides its label, then ends the session if one was
        /// ever made; the session object itself is not dropped.
        /// </summary>
        private void EndCheats()
        {
            CloseCheatBar();
            cheats?.End();
        }

        /// <summary>
        /// Runs each live-match frame after the MENU button and note clicks, on the same local
        /// input copy that commander.Feed receives next, so whatever RouteCheatBar spends never
        /// becomes a world order.
        /// </summary>
        private void CheatBarInput(ref SpaceRtsInputFrame frame)
        {
            // With no session, no sim, or a finished match, the bar must not stay open: it is
            // closed and the frame passes through untouched.
            if (cheats is null || sim is null || sim.MatchOver) { CloseCheatBar(); return; }

            // The open state before routing is compared with the state after it to find this
            // frame's open and close edges.
            bool wasOpen = cheatBar.IsOpen;
            LicenceCheat did = RouteCheatBar(cheatBar, cheats, keys.WasPressed(SpaceRtsKeys.Enter),
                LicenceCheatTyping.TypedThisFrame(), ref frame);

            // Just opened by Enter: play a click and stop, since nothing has been typed or
            // submitted yet on this frame.
            if (!wasOpen && cheatBar.IsOpen) { sounds.UiClick(); return; }
            // Just closed by a submit: the label is hidden now instead of waiting for
            // UpdateCheatBar, and only when Submit returned a cheat does that cheat get toggled
            // and announced.
            if (wasOpen && !cheatBar.IsOpen)
            {
                HideCheatBar();
                if (did != LicenceCheat.None) CheatToggled(did);
            }
        }

        /// <summary>
        /// Routes Enter and typing to the cheat bar, and spends this frame's letters, digits, scrolling and
        /// modifiers while the bar is up, so they cannot reach the game.
        /// </summary>
        public static LicenceCheat RouteCheatBar(LicenceCheatBar bar, LicenceCheatSession session,
            bool enter, string typed, ref SpaceRtsInputFrame frame)
        {
            // Starts as None; only a submit on a bar that was already open can change it.
            var did = LicenceCheat.None;
            // While closed, only Enter with an unlocked session opens the bar; any other frame
            // returns here with the input frame untouched. On the frame Enter opens the bar, that
            // frame's typing is not passed to it.
            if (!bar.IsOpen)
            {
                if (!enter || session is null || !session.Unlocked) return did;
                bar.Open();
            }
            else if (enter) did = bar.Submit(session);
            else bar.Type(typed);

            // Reached on the opening frame and on every frame the bar is open, the submit frame
            // included: letters, digits, both scroll axes, Shift and Ctrl are zeroed so hotkeys,
            // groups and camera scrolling do nothing while typing. Pointer buttons and position
            // are left as they are.
            frame.Letters = 0;
            frame.Digits = 0;
            frame.ScrollX = 0;
            frame.ScrollY = 0;
            frame.Shift = false;
            frame.Ctrl = false;
            return did;
        }

        /// <summary>
        /// Returns cheatBar.Close's result, which HandleBack treats as a sign that Escape was used
        /// up by closing the bar, so Pause does not open on the same press.
        /// </summary>
        private bool CloseCheatBar()
        {
            bool was = cheatBar.Close();
            HideCheatBar();
            return was;
        }

        /// <summary>
        /// Hides the label without touching the bar's own state, and forgets the shown line so the
        /// next UpdateCheatBar writes the text again.
        /// </summary>
        private void HideCheatBar()
        {
            if (cheatBarLabel != null && cheatBarLabel.enabled) cheatBarLabel.enabled = false;
            shownCheatBarLine = null;
        }

        private void OnApplicationFocus(bool focus)
        {
            // An unfocused build takes no keys, so the bar cannot be left waiting on a key that will never come.
            if (!focus) CloseCheatBar();
        }

        /// <summary>
        /// Called each frame after input: the label shows only while the bar is open on the live
        /// match HUD, and is hidden under any overlay or off the match screen even if the bar
        /// itself is still open.
        /// </summary>
        private void UpdateCheatBar()
        {
            if (cheatBarLabel == null) return;

            if (!cheatBar.IsOpen || screen != Screen.Match || overlay != Overlay.None)
            {
                HideCheatBar();
                return;
            }

            // The flag passed to Line flips every half second of unscaled time: at 1.3 s, 1.3 × 2
            // = 2.6 truncates to 2, which is even, so true; at 1.6 s the value is 3, odd, so
            // false.
            string line = cheatBar.Line((int)(Time.unscaledTime * 2f) % 2 == 0);
            // Ordinal comparison with the last written line means the TextMeshPro text is
            // reassigned only on a real change, not on every frame.
            if (!string.Equals(line, shownCheatBarLine, StringComparison.Ordinal))
            {
                shownCheatBarLine = line;
                cheatBarLabel.text = line;
            }

            if (!cheatBarLabel.enabled) cheatBarLabel.enabled = true;
        }

        /// <summary>
        /// Runs once per successful submit: pushes the new flags into the sim first, then builds
        /// the toast from whether this cheat is now on, naming it through the session's name key,
        /// and shows it for 2.5 s of unscaled time.
        /// </summary>
        private void CheatToggled(LicenceCheat hit)
        {
            ApplyCheats();
            cheatMessageText = Loc.Format(cheats.IsOn(hit) ? "licences.cheats.on" : "licences.cheats.off",
                Loc.Get(cheats.Codes.NameKey(hit)));
            cheatMessageUntil = Time.unscaledTime + 2.5f;
            sounds.UiClick();
        }

        private void ApplyCheats()
        {
            // Without a sim, as on the front-end screens, or without a session, there is nothing
            // to write; StartCheats calls this again once a match exists.
            if (sim is null || cheats is null) return;

            // Reveal map and instant build both apply to the human player only.
            sim.CheatRevealPlayer = cheats.AOn ? HumanPlayer : -1;
            // Each field receives HumanPlayer while its session flag is on and -1 while it is off;
            // the AI player's index is never written here.
            sim.CheatInstantPlayer = cheats.BOn ? HumanPlayer : -1;
        }

        /// <summary>
        /// Shows the timed cheat message in the HUD's message strip. False while there is nothing of its own
        /// to show, so the normal message may.
        /// </summary>
        private bool CheatMessageOverride()
        {
            // The open bar takes the strip outright.
            if (cheatBar.IsOpen && messageLabel != null)
            {
                // The bar's own label sits on the same row at y 318 as the message strip, so while
                // the bar is open the strip is hidden and true is returned even with no toast
                // pending.
                messageLabel.enabled = false;
                return true;
            }

            // No toast pending: false lets UpdateMessage run its normal commander-message path.
            if (cheatMessageUntil < 0f || messageLabel == null) return false;

            // Hidden off the HUD, and cleared once its time is up.
            bool hudUp = screen == Screen.Match && overlay == Overlay.None;
            // Off the HUD the toast is hidden but its timer keeps running; once its time is up it
            // is cleared whether or not the HUD is showing.
            if (!hudUp || Time.unscaledTime >= cheatMessageUntil)
            {
                if (Time.unscaledTime >= cheatMessageUntil)
                {
                    cheatMessageUntil = -1f;
                    // The toast overwrote messageLabel.text, so the serial is reset; otherwise
                    // UpdateMessage would see an unchanged serial and re-enable the label with the
                    // cheat text still in it.
                    shownMessageSerial = -1;
                }
                messageLabel.enabled = false;
                return true;
            }

            // While it lasts on the live HUD, the toast replaces whatever commander message the
            // strip would show.
            messageLabel.text = cheatMessageText;
            messageLabel.enabled = true;
            return true;
        }

        /// <summary>
        /// Called from Build with the stage as parent: the bar label shares the message strip's row
        /// at y 318, is inset 8 px on each side, starts hidden, and gets the same black shadow as
        /// the message label.
        /// </summary>
        private void BuildCheatBar(RectTransform parent)
        {
            cheatBarLabel = SpaceRtsUi.Label("SpaceRtsCheatBar", parent, bodyFont, 16f,
                SpaceRtsUi.Message, TextAlignmentOptions.Left, x: 8f, y: 318f,
                width: SpaceRtsUi.GridWidth - 16f, height: 18f);
            cheatBarLabel.enabled = false;
            LicenceTextShadow.Attach(cheatBarLabel, SpaceRtsUi.Black);
        }

        /// <summary>
        /// The Cheats page itself, on the Pause layout's terms: the heading where 'PAUSED' sits, the two
        /// cheat rows under it, and the fourth row for Back.
        /// </summary>
        private void BuildCheatsPage()
        {
            // Reached only through the Pause menu's Cheats row, which BuildPauseMenu lists only
            // when the session exists and is unlocked, so cheats is not null here.
            PauseTitle(Loc.Get("licences.cheats.title"));

            // L is the Pause panel's left edge plus 12 px and W the text width shared by every
            // label on this page, so the page lines up with the Pause layout.
            float L = SpaceRtsFrontArt.PausePanelX + 12f, W = 216f;
            for (int i = 0; i < RowCheats; i++)
            {
                // Row 0 shows the session's first cheat and row 1 its second; RowCheats fixes the
                // loop at two rows.
                var hit = i == 0 ? LicenceCheat.A : LicenceCheat.B;
                // Rows sit 34 px apart from y 172, so at 172 and 206, each showing the code, its
                // localised name and its on/off state. These labels are never added to the menu,
                // so arrow keys do not land on them.
                SpaceRtsUi.Label("CheatRow" + i, screenRoot, bodyFont, 14f, SpaceRtsUi.Text,
                    TextAlignmentOptions.Top, L, 172 + i * 34, W, 32,
                    Loc.Format("licences.cheats.row", cheats.Codes.Code(hit),
                        Loc.Get(cheats.Codes.NameKey(hit)),
                        Loc.Get(cheats.IsOn(hit) ? "licences.cheats.state_on" : "licences.cheats.state_off")))
                    .textWrappingMode = TextWrappingModes.Normal;
            }

            // The hint starts at y 242, just below the second cheat row's bottom at 238, and wraps
            // within the same width.
            SpaceRtsUi.Label("CheatHint", screenRoot, bodyFont, 12f, SpaceRtsUi.TextDim, TextAlignmentOptions.Top,
                    L, 242, W, 34, Loc.Get("licences.cheats.hint_rts"))
                .textWrappingMode = TextWrappingModes.Normal;

            // Back is the page's only menu row, placed at Pause row 3 (y 280), so menu.Selected is
            // 0 whenever it is chosen.
            PauseRow(3, Loc.Get("licences.cheats.back"));
        }

        /// <summary>
        /// Called while the result screen is built: adds a dim line at y 414 only when the session
        /// reports a halved prize.
        /// </summary>
        private void CheatsUsedLine()
        {
            if (cheats is null || !cheats.ShowsPrizeHalved) return;
            SpaceRtsUi.Label("CheatsUsed", screenRoot, bodyFont, 12f, SpaceRtsUi.TextDim, TextAlignmentOptions.Center,
                0f, 414f, SpaceRtsUi.GridWidth, 14f, Loc.Get("licences.cheats.prize_halved"));
        }
        #endregion

        #region Teaching notes
        /// <summary>
        /// Note widths in frame pixels; each includes 8 px of padding on both sides, so text wraps
        /// 16 px narrower, for example 232 px inside a tooltip.
        /// </summary>
        private const float TooltipW = 248f;
        /// <summary>
        /// The goal note is 456 px wide and is centred horizontally near the top of the frame by
        /// UpdateGoal.
        /// </summary>
        private const float GoalW = 456f;
        private const float HintW = 300f;
        /// <summary>
        /// The opening goal shows only while the sim clock is below 15 seconds.
        /// </summary>
        private const float GoalSeconds = 15f;
        /// <summary>
        /// Rich-text colour tags; TooltipText and UpdateHint close each one with a matching
        /// &lt;/color&gt;.
        /// </summary>
        private const string TitleColour = "<color=#FCDC5C>";
        private const string CostColour = "<color=#8CD4F4>";
        private const string ReasonColour = "<color=#FF6A5E>";
        private const string DimColour = "<color=#808CCC>";

        private TextMeshProUGUI tooltipLabel;
        private TextMeshProUGUI goalLabel;
        private TextMeshProUGUI hintLabel;
        private TextMeshProUGUI descriptionLabel;
        /// <summary>
        /// Set by a click on the goal note; ResetNotes clears it at each match start.
        /// </summary>
        private bool goalDismissed;
        /// <summary>
        /// Each note's last box in frame pixels, with y growing downward; NoteClick hit-tests
        /// against these and DrawNotes paints them.
        /// </summary>
        private RectInt tooltipRect;
        private RectInt goalRect;
        private RectInt hintRect;
        /// <summary>
        /// Whether each note was shown by the last UpdateNotes; DrawNotes and NoteClick read these
        /// rather than the labels.
        /// </summary>
        private bool tooltipShown;
        private bool goalShown;
        private bool hintShown;
        /// <summary>
        /// The hint whose text the hint label currently holds; a different current hint rebuilds
        /// the text.
        /// </summary>
        private SpaceRtsHint shownHint;
        /// <summary>
        /// The info key whose text descriptionLabel holds, compared by reference in
        /// UpdateDescription.
        /// </summary>
        private string shownDescriptionKey;
        /// <summary>
        /// Measured text heights; zero means the next Fit call measures the text again.
        /// </summary>
        private float goalTextH;
        private float hintTextH;
        private float tooltipTextH;

        /// <summary>
        /// Called from Build: makes the three note labels under the stage, and the description
        /// label in the console's info slot; all start hidden.
        /// </summary>
        private void BuildNotes()
        {
            tooltipLabel = NoteLabel("SpaceRtsTooltip", 12f, TooltipW);
            goalLabel = NoteLabel("SpaceRtsGoal", 13f, GoalW);
            goalLabel.alignment = TextAlignmentOptions.Top;
            hintLabel = NoteLabel("SpaceRtsHint", 12f, HintW);

            // The description box is 174 × 28 at y 413, wrapping its text with a 7 pt floor on the
            // font size.
            descriptionLabel = SpaceRtsUi.Label("SpaceRtsSelectionInfo", stage, bodyFont, 10f, SpaceRtsUi.TextDim,
                TextAlignmentOptions.Center, SpaceRtsConsole.InfoSlotX + 3f, 413f, 174f, 28f, string.Empty);
            descriptionLabel.fontSizeMin = 7f;
            descriptionLabel.textWrappingMode = TextWrappingModes.Normal;
            descriptionLabel.enabled = false;
        }

        /// <summary>
        /// Note labels start at (0, 0) with height 20 and are moved and sized by Fit on every shown
        /// frame. Auto-sizing is off so the measured height matches the drawn text, and rich text
        /// is on for the colour tags.
        /// </summary>
        private TextMeshProUGUI NoteLabel(string name, float size, float width)
        {
            var label = SpaceRtsUi.Label(name, stage, bodyFont, size, SpaceRtsUi.Text, TextAlignmentOptions.TopLeft,
                0f, 0f, width - 16f, 20f, string.Empty);
            label.enableAutoSizing = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.richText = true;
            label.enabled = false;
            return label;
        }

        /// <summary>
        /// Forces every note to re-read and re-measure its text on its next update; called from
        /// OnEnable, on a language change, and by ResetNotes.
        /// </summary>
        private void InvalidateNotes()
        {
            tooltipKey = -1;
            goalTextH = hintTextH = tooltipTextH = 0f;
            shownHint = SpaceRtsHint.None;
            goalTextStale = true;
            shownDescriptionKey = null;
        }

        /// <summary>
        /// Called from StartMatch: dismisses any hint from the previous match, lets the goal show
        /// again, and invalidates the cached texts.
        /// </summary>
        private void ResetNotes()
        {
            hints.Dismiss();
            goalDismissed = false;
            InvalidateNotes();
        }

        /// <summary>
        /// Runs each frame after the screen update. UpdateGoal, UpdateHint and UpdateTooltip hide
        /// their labels when not live; UpdateDescription follows the name plate instead, which
        /// UpdateNamePlate sets later in the same frame, so it reads the plate's state from the
        /// previous frame.
        /// </summary>
        private void UpdateNotes(float dt)
        {
            bool live = screen == Screen.Match && overlay == Overlay.None
                && commander is not null && sim is not null && !sim.MatchOver;
            // Hints only teach on Easy.
            if (live && settings.Difficulty == SpaceRtsAiDifficulty.Easy) hints.Update(sim, HumanPlayer, dt);

            UpdateGoal(live);
            UpdateHint(live);
            UpdateTooltip(live);
            UpdateDescription();
        }

        private void UpdateGoal(bool live)
        {
            // The goal shows when live, not clicked away, and within the first 15 sim seconds: at
            // ElapsedSeconds 14 it shows, at 15 it is gone.
            goalShown = live && !goalDismissed && sim.ElapsedSeconds < GoalSeconds;
            // The text is loaded only when marked stale, and its height is reset so Fit measures
            // the new text.
            if (goalShown && goalTextStale)
            {
                goalTextStale = false;
                goalLabel.text = Loc.Get("glxy.goal.line");
                goalTextH = 0f;
            }
            // Centred: left x = (GridWidth - 456) / 2, with its top at y 20.
            if (goalShown)
                goalRect = Fit(goalLabel, GoalW, (SpaceRtsUi.GridWidth - GoalW) * 0.5f, 20f, false, ref goalTextH);
            Show(goalLabel, goalShown);
        }

        private void UpdateHint(bool live)
        {
            // Outside a live match the hint counts as None, so the label hides without dismissing
            // the hint itself.
            var hint = live ? hints.Current : SpaceRtsHint.None;
            hintShown = hint != SpaceRtsHint.None;
            // The text is rebuilt only when the current hint differs from the one shown; its
            // second line is the dim dismiss prompt.
            if (hintShown && hint != shownHint)
            {
                shownHint = hint;
                hintLabel.text = HintText(hint) + "\n" + DimColour + Loc.Get("glxy.hint.dismiss") + "</color>";
                hintTextH = 0f;
            }
            if (hintShown)
            {
                // The hint stacks 4 px under the goal while the goal shows, otherwise it takes the
                // goal's top of 20. A goal with 17 px of text is 33 px tall from y 20, ends at 53,
                // so the hint starts at 57.
                float top = goalShown ? goalRect.yMax + 4f : 20f;
                hintRect = Fit(hintLabel, HintW, 8f, top, false, ref hintTextH);
            }
            Show(hintLabel, hintShown);
        }

        private void UpdateTooltip(bool live)
        {
            // Outside a live match -1 is used, and a negative slot from the commander means
            // nothing is hovered, so both hide the tooltip.
            int slotIndex = live ? commander.TooltipSlot : -1;
            tooltipShown = slotIndex >= 0;
            if (tooltipShown)
            {
                var slot = commander.CardSlot(slotIndex);
                // The block tells why the slot cannot be used right now, and needs names the
                // building it waits for; both go into the text and the cache key.
                var block = commander.SlotBlock(slotIndex, out SpaceRtsBuildingKind needs);
                bool buildMenu = commander.Mode == SpaceRtsCommanderMode.BuildMenu
                    || commander.Mode == SpaceRtsCommanderMode.Place;

                // Packs everything the text depends on into one int: Command from bit 24, Unit
                // from 20, Building from 16, block from 12, needs from 8, 128 for the build menu,
                // and the slot index in the low bits. Slot 3 in the build menu adds 131. Keys stay
                // distinct while the four middle fields are below 16 and the index below 128.
                int key = (int)slot.Command << 24 | (int)slot.Unit << 20 | (int)slot.Building << 16
                    | (int)block << 12 | (int)needs << 8 | (buildMenu ? 128 : 0) | slotIndex;
                // Only a changed key rebuilds the text and resets its height, so a tooltip held
                // over one slot is measured once.
                if (key != tooltipKey)
                {
                    tooltipKey = key;
                    tooltipLabel.text = TooltipText(slot, block, needs, buildMenu);
                    tooltipTextH = 0f;
                }

                // The tooltip hangs upward from y 316, with its right edge 8 px inside the frame's
                // right side.
                float left = SpaceRtsUi.GridWidth - TooltipW - 8f;
                tooltipRect = Fit(tooltipLabel, TooltipW, left, 316f, true, ref tooltipTextH);
            }
            Show(tooltipLabel, tooltipShown);
        }

        /// <summary>
        /// Shows the info line for a single selected object whose info slip the console shows, and
        /// only while the name plate is visible.
        /// </summary>
        private void UpdateDescription()
        {
            string key = null;
            if (nameLabel.enabled && simView is not null
                && simView.Scene.CollectSelection(nameSelection) == 1
                && SpaceRtsConsole.ShowsInfoSlip(nameSelection[0], simView.Scene.Console))
            {
                var single = nameSelection[0];
                key = single.Type == SpaceRtsObjectType.Unit ? UnitInfoKey(single.Unit) : BuildingInfoKey(single.Building);
            }
            // Both buffer slots are cleared after use, so the array does not hold on to scene
            // objects between frames.
            nameSelection[0] = nameSelection[1] = null;

            // Keys come from string literals in the switch methods, which the language interns, so
            // one key is always one reference and ReferenceEquals is enough to spot a change.
            if (key is not null && !ReferenceEquals(key, shownDescriptionKey))
            {
                shownDescriptionKey = key;
                descriptionLabel.text = DescriptionText(key);
            }
            Show(descriptionLabel, key is not null);
        }

        /// <summary>
        /// Sizes and places a note's label inside an 8-pixel margin and returns the note's box in frame
        /// pixels. The text height is measured once per text change.
        /// </summary>
        private static RectInt Fit(TextMeshProUGUI label, float w, float x, float y, bool fromBottom, ref float textH)
        {
            // Text width is the note width less 16 px of padding. When textH is zero the preferred
            // height at that width is measured, rounded up, and kept at least 1.
            float textW = w - 16f;
            if (textH <= 0f)
                textH = Mathf.Max(1f, Mathf.Ceil(label.GetPreferredValues(label.text, textW, 0f).y));

            // Box height adds 8 px of padding above and below; fromBottom puts the box's bottom at
            // y. For example textH 50 gives height 66, and hanging from y 316 a top of 250.
            int height = Mathf.CeilToInt(textH) + 16;
            int top = Mathf.RoundToInt(fromBottom ? y - height : y);
            int left = Mathf.RoundToInt(x);

            var rect = label.rectTransform;
            // The label is inset 8 px into the box; y is negated to turn the frame's downward
            // pixel count into the label's anchored offset.
            var anchored = new Vector2(left + 8, -(top + 8));
            // Position and size are written only when they change.
            if (rect.anchoredPosition != anchored) rect.anchoredPosition = anchored;
            var size = new Vector2(textW, textH);
            if (rect.sizeDelta != size) rect.sizeDelta = size;

            // Width is the full note width and height includes the padding, matching what
            // DrawNotes paints and NoteClick hit-tests.
            return new RectInt(left, top, Mathf.RoundToInt(w), height);
        }

        /// <summary>
        /// Writes enabled only when it differs from the wanted state.
        /// </summary>
        private static void Show(TextMeshProUGUI label, bool show)
        {
            if (label.enabled != show) label.enabled = show;
        }

        /// <summary>
        /// Paints the note backgrounds into the software frame; the TextMeshPro labels placed by
        /// Fit are drawn over the picture by the canvas. UpdatePicture calls this only for the live
        /// world.
        /// </summary>
        private void DrawNotes()
        {
            if (goalShown) SpaceRtsConsole.DrawNote(blitter, goalRect.x, goalRect.y, goalRect.width, goalRect.height);
            if (hintShown) SpaceRtsConsole.DrawNote(blitter, hintRect.x, hintRect.y, hintRect.width, hintRect.height);
            if (tooltipShown)
                SpaceRtsConsole.DrawNote(blitter, tooltipRect.x, tooltipRect.y, tooltipRect.width, tooltipRect.height);
        }

        /// <summary>A click on the hint or the goal dismisses it and is spent.</summary>
        private bool NoteClick(ref SpaceRtsInputFrame frame)
        {
            // Only a fresh left press inside the frame counts; the hint is tested before the goal.
            if (!frame.LeftDown || !frame.Inside) return false;

            var point = new Vector2Int(frame.X, frame.Y);
            // A click on the hint dismisses it through hints; a click on the goal hides the goal
            // until the next match.
            if (hintShown && hintRect.Contains(point)) hints.Dismiss();
            else if (goalShown && goalRect.Contains(point)) goalDismissed = true;
            else return false;

            // Both the press and its release are spent, so the commander sees neither a click nor
            // the end of a drag from it.
            frame.LeftDown = false;
            frame.LeftUp = false;
            sounds.UiClick();
            return true;
        }

        /// <summary>
        /// Builds the rich-text tooltip: a coloured title with the hotkey, a cost line when the
        /// cost is above zero, the purpose line, and a red reason line when the slot is blocked.
        /// </summary>
        private string TooltipText(SpaceRtsCommandSlot s, SpaceRtsSlotBlock block, SpaceRtsBuildingKind needs, bool buildMenu)
        {
            string title, purpose;
            // Cost stays 0 for Cancel, ReturnCargo and the plain commands, which leaves the cost
            // line out for them.
            int cost = 0;
            // Unit names, purposes and costs all depend on the human's faction.
            var faction = sim.Player(HumanPlayer).Faction;

            switch (s.Command)
            {
                case SpaceRtsCommand.Train:
                    title = Loc.Get(UnitNameKey(faction, s.Unit));
                    purpose = Loc.Get(UnitInfoKey(s.Unit));
                    cost = SpaceRtsSimStats.Cost(faction, SpaceRtsSimStats.ProductOf(s.Unit));
                    break;
                case SpaceRtsCommand.Place:
                    title = Loc.Get(BuildingNameKey(s.Building));
                    purpose = PlacePurpose(faction, s.Building);
                    cost = SpaceRtsSimStats.Building(faction, s.Building).Cost;
                    break;
                case SpaceRtsCommand.UpgradeWeapons:
                case SpaceRtsCommand.UpgradeArmour:
                    bool weapons = s.Command == SpaceRtsCommand.UpgradeWeapons;
                    title = Loc.Get(weapons ? "glxy.cmd.weapons" : "glxy.cmd.armour");
                    purpose = Loc.Get(weapons ? "glxy.tip.weapons" : "glxy.tip.armour");
                    cost = SpaceRtsSimStats.Cost(faction, SpaceRtsCommander.ResearchProduct(s.Command));
                    break;
                case SpaceRtsCommand.Cancel:
                    // In the build menu or in placement mode the Cancel slot's title and purpose
                    // use the Back texts instead.
                    title = Loc.Get(buildMenu ? "glxy.cmd.back" : "glxy.cmd.cancel");
                    purpose = buildMenu ? Loc.Get("glxy.tip.back") : CancelPurpose();
                    break;
                case SpaceRtsCommand.ReturnCargo:
                    title = Loc.Get("glxy.cmd.deliver");
                    // The deliver purpose names the HQ building through BuildingNameKey.
                    purpose = Loc.Format("glxy.tip.deliver", Loc.Get(BuildingNameKey(SpaceRtsBuildingKind.HQ)));
                    break;
                default:
                    title = Loc.Get(CommandNameKey(s.Command));
                    purpose = Loc.Get(CommandPurposeKey(s.Command));
                    break;
            }

            // The hotkey is a char, turned into a string for the title format.
            string text = TitleColour + Loc.Format("glxy.tip.title", title, s.Hotkey.ToString()) + "</color>";
            if (cost > 0) text += "\n" + CostColour + Loc.Format("glxy.tip.cost", cost) + "</color>";
            text += "\n" + purpose;

            string reason = ReasonText(block, needs);
            if (reason is not null) text += "\n" + ReasonColour + reason + "</color>";
            return text;
        }

        /// <summary>
        /// Reads the first selected entity: if it resolves to a slot and is not complete, the
        /// glxy.tip.cancel_site text is used, formatted with 75; no selection, an unresolved slot
        /// or a complete entity gives the queue-cancel text.
        /// </summary>
        private string CancelPurpose()
        {
            if (commander.SelectionCount <= 0 || !sim.TryGetSlot(commander.SelectionId(0), out int slot)
                || sim.Entity(slot).Complete)
            {
                return Loc.Get("glxy.tip.cancel_queue");
            }
            return Loc.Format("glxy.tip.cancel_site", 75);
        }

        /// <summary>
        /// Maps the slot's block to a reason line; blocks without a case return null, so
        /// TooltipText adds no reason line.
        /// </summary>
        private static string ReasonText(SpaceRtsSlotBlock block, SpaceRtsBuildingKind needs)
        {
            switch (block)
            {
                case SpaceRtsSlotBlock.NeedsBuilding: return Loc.Format("glxy.tip.needs", Loc.Get(BuildingNameKey(needs)));
                case SpaceRtsSlotBlock.Crystals: return Loc.Get("glxy.msg.not_enough_crystals");
                case SpaceRtsSlotBlock.Done: return Loc.Get("glxy.msg.already_researched");
                case SpaceRtsSlotBlock.UnderWay: return Loc.Get("glxy.tip.under_way");
                case SpaceRtsSlotBlock.NoCargo: return Loc.Get("glxy.tip.no_cargo");
                case SpaceRtsSlotBlock.NothingQueued: return Loc.Get("glxy.tip.nothing_queued");
                default: return null;
            }
        }

        /// <summary>
        /// Commands without a case, Cancel among them, fall back to the cancel name.
        /// </summary>
        private static string CommandNameKey(SpaceRtsCommand c)
        {
            switch (c)
            {
                case SpaceRtsCommand.Gather: return "glxy.cmd.mine";
                case SpaceRtsCommand.Repair: return "glxy.cmd.repair";
                case SpaceRtsCommand.Build: return "glxy.cmd.build";
                case SpaceRtsCommand.Attack: return "glxy.cmd.attack";
                case SpaceRtsCommand.Move: return "glxy.cmd.move";
                case SpaceRtsCommand.Stop: return "glxy.cmd.stop";
                case SpaceRtsCommand.Rally: return "glxy.cmd.rally";
                default: return "glxy.cmd.cancel";
            }
        }

        /// <summary>
        /// Same cases as CommandNameKey; unlisted commands get the queue-cancel purpose.
        /// </summary>
        private static string CommandPurposeKey(SpaceRtsCommand c)
        {
            switch (c)
            {
                case SpaceRtsCommand.Gather: return "glxy.tip.mine";
                case SpaceRtsCommand.Repair: return "glxy.tip.repair";
                case SpaceRtsCommand.Build: return "glxy.tip.build";
                case SpaceRtsCommand.Attack: return "glxy.tip.attack";
                case SpaceRtsCommand.Move: return "glxy.tip.move";
                case SpaceRtsCommand.Stop: return "glxy.tip.stop";
                case SpaceRtsCommand.Rally: return "glxy.tip.rally";
                default: return "glxy.tip.cancel_queue";
            }
        }

        /// <summary>
        /// Any kind without a case, the worker included, gets the worker info text.
        /// </summary>
        private static string UnitInfoKey(SpaceRtsUnitKind kind)
        {
            switch (kind)
            {
                case SpaceRtsUnitKind.Trooper: return "glxy.info.trooper";
                case SpaceRtsUnitKind.Heavy: return "glxy.info.heavy";
                case SpaceRtsUnitKind.Skimmer: return "glxy.info.skimmer";
                case SpaceRtsUnitKind.SiegeWalker: return "glxy.info.siege_walker";
                default: return "glxy.info.worker";
            }
        }

        /// <summary>
        /// Supply's text is formatted with the supply that building provides for this faction;
        /// Turret and any kind without a case get the turret info text.
        /// </summary>
        private string PlacePurpose(SpaceRtsFaction f, SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.HQ:
                    return Loc.Get("glxy.tip.place_hq");
                case SpaceRtsBuildingKind.Supply:
                    return Loc.Format("glxy.info.supply", SpaceRtsSimStats.Building(f, kind).SupplyProvided);
                case SpaceRtsBuildingKind.Barracks:
                    return Produces(f, SpaceRtsUnitKind.Trooper, SpaceRtsUnitKind.Heavy);
                case SpaceRtsBuildingKind.Factory:
                    return Produces(f, SpaceRtsUnitKind.Skimmer, SpaceRtsUnitKind.SiegeWalker);
                case SpaceRtsBuildingKind.TechLab:
                    return Loc.Format("glxy.tip.place_tech_lab",
                        Loc.Get(UnitNameKey(f, SpaceRtsUnitKind.Heavy)),
                        Loc.Get(UnitNameKey(f, SpaceRtsUnitKind.SiegeWalker)));
                default:
                    return Loc.Get("glxy.info.turret");
            }
        }

        /// <summary>What a production building trains; the shareware build only has the basic unit.</summary>
        private string Produces(SpaceRtsFaction f, SpaceRtsUnitKind basic, SpaceRtsUnitKind advanced)
        {
            // The shareware build names only the basic unit; the full build names both.
            if (options.Shareware)
                return Loc.Format("glxy.tip.trains_one", Loc.Get(UnitNameKey(f, basic)));
            return Loc.Format("glxy.tip.trains_two", Loc.Get(UnitNameKey(f, basic)), Loc.Get(UnitNameKey(f, advanced)));
        }

        /// <summary>
        /// Info keys for the description slot; unlisted kinds, HQ among them, get the HQ text.
        /// </summary>
        private static string BuildingInfoKey(SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.Supply: return "glxy.info.supply";
                case SpaceRtsBuildingKind.Barracks: return "glxy.info.barracks";
                case SpaceRtsBuildingKind.Factory: return "glxy.info.factory";
                case SpaceRtsBuildingKind.TechLab: return "glxy.info.tech_lab";
                case SpaceRtsBuildingKind.Turret: return "glxy.info.turret";
                default: return "glxy.info.hq";
            }
        }

        /// <summary>
        /// The supply info text takes one argument, the supply the human faction's supply building
        /// provides; every other info key is used as plain text.
        /// </summary>
        private string DescriptionText(string key)
        {
            if (key != "glxy.info.supply") return Loc.Get(key);
            return Loc.Format(key,
                SpaceRtsSimStats.Building(sim.Player(HumanPlayer).Faction, SpaceRtsBuildingKind.Supply).SupplyProvided);
        }

        /// <summary>
        /// Hints name the building to build and its hotkey from the commander's build table, so the
        /// text follows that table; the idle hint and any hint without a case share the idle line.
        /// </summary>
        private string HintText(SpaceRtsHint hint)
        {
            switch (hint)
            {
                case SpaceRtsHint.CrystalsForDeck:
                    return Loc.Format("glxy.hint.deck", Loc.Get(BuildingNameKey(SpaceRtsBuildingKind.Barracks)),
                        SpaceRtsCommander.BuildHotkey(SpaceRtsBuildingKind.Barracks).ToString());
                case SpaceRtsHint.BerthsFull:
                    return Loc.Format("glxy.hint.berths", Loc.Get(BuildingNameKey(SpaceRtsBuildingKind.Supply)),
                        SpaceRtsCommander.BuildHotkey(SpaceRtsBuildingKind.Supply).ToString());
                case SpaceRtsHint.FoesInSight:
                    // The foes hint formats a fixed 'T' key into its text.
                    return Loc.Format("glxy.hint.foes", 'T'.ToString());
                default:
                    return Loc.Get("glxy.hint.idle");
            }
        }
        #endregion

        /// <summary>
        /// Fires once, when the view closes for good (Quit, or Back off the title).
        /// </summary>
        public event Action Closed;

        /// <summary>Fires once per match, right after the prize is awarded. Never for a match torn down
        /// without finishing.</summary>
        public event Action<SpaceRtsMatchResult> MatchFinished;

        public bool IsOpen => isOpen;
        /// <summary>
        /// True only while the game is open, not held by a host pause, and active and enabled in
        /// the hierarchy; TryHandleEscape also uses it.
        /// </summary>
        public bool WantsKeyboard => isOpen && !hostPaused && isActiveAndEnabled;

        /// <summary>Mid-match rather than a menu.</summary>
        public bool IsInMatch => isOpen && screen == Screen.Match;

        /// <summary>
        /// A frame longer than 0.1 s counts as 0.1 s, so a hitch advances world time by at most
        /// that much.
        /// </summary>
        private const float MaxFrameDelta = 0.1f;
        /// <summary>
        /// One sim tick is 0.05 s, which is 20 ticks per second of play at multiplier 1.
        /// </summary>
        private const float TickSeconds = 0.05f;
        /// <summary>
        /// At most four ticks run in one frame, times the debug multiplier.
        /// </summary>
        private const int MaxTicksPerFrame = 4;
        /// <summary>
        /// The live world repaints at most 30 times a second.
        /// </summary>
        private const float PictureInterval = 1f / 30f;
        /// <summary>
        /// The result screen ignores menu input and Escape for its first 0.4 s.
        /// </summary>
        private const float ResultInputDelay = 0.4f;
        /// <summary>
        /// Player indices in the sim: the human is 0 and the computer 1.
        /// </summary>
        private const int HumanPlayer = 0;
        private const int AiPlayer = 1;
        private const int RowResume = 0;
        private const int RowControls = 1;
        private const int RowSurrender = 2;
        /// <summary>
        /// Pause rows without the Cheats row; PauseRows adds one when it is listed.
        /// </summary>
        private const int PauseRowCount = 3;
        /// <summary>
        /// Surrender confirmation rows: Yes is 0 and No is 1, and BuildFrontScreen selects No by
        /// default.
        /// </summary>
        private const int ConfirmYes = 0;
        private const int ConfirmNo = 1;
        private const int ConfirmRowCount = 2;

        private SpaceRtsTheme theme;
        private TMP_FontAsset titleFont;
        private TMP_FontAsset bodyFont;
        private SpaceRtsSkirmishSettings settings;

        private RectTransform rootRect;
        private RectTransform stage;
        private RectTransform screenRoot;
        private RawImage frameImage;
        /// <summary>
        /// The frame texture, sized by the blitter's width and 480 rows; uploadBuffer carries its
        /// pixels from the blitter to the texture.
        /// </summary>
        private Texture2D frameTexture;
        private Color32[] uploadBuffer;
        private Canvas ownCanvas;
        private SpaceRtsSoundBoard soundBoard;
        private SpaceRtsSoundVoices soundVoices;
        private IDisposable languageChangedSubscription;

        private SpaceRtsSim sim;
        private SpaceRtsAi ai;
        private SpaceRtsSimView simView;
        private SpaceRtsSceneRenderer sceneRenderer;
        private SpaceRtsBlitter blitter;
        private SpaceRtsCommander commander;
        /// <summary>
        /// Unspent frame time in seconds, at most one tick after StepSim; UpdatePicture also turns
        /// it into the interpolation between ticks.
        /// </summary>
        private float accumulator;
        /// <summary>
        /// Set only when the sim accepts a surrender order, and copied into the result.
        /// </summary>
        private bool surrendered;

        private bool isOpen;
        /// <summary>
        /// Set by Close and never cleared, so Open and any later Close do nothing afterwards.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Set while the host has paused the game; Frame then takes no input and passes no world
        /// time.
        /// </summary>
        private bool hostPaused;
        /// <summary>
        /// True only when OnDisable made the pause, so OnEnable resumes that pause and no other.
        /// </summary>
        private bool autoPaused;
        /// <summary>
        /// Asks Frame to rebuild the screen labels at its start; set when the rebuild should wait
        /// until the next frame.
        /// </summary>
        private bool rebuildPending;
        private Screen screen;
        private Overlay overlay;
        /// <summary>
        /// Seconds since the current screen was shown; drives the boot timeout, the title blink and
        /// the result input delay.
        /// </summary>
        private float screenTime;
        /// <summary>
        /// Time since the last live-world repaint; Show sets it to a full interval so the first
        /// match frame repaints at once.
        /// </summary>
        private float pictureTimer;
        /// <summary>
        /// Asks for one repaint of a front screen, or of the world behind an overlay.
        /// </summary>
        private bool pictureDirty;
        /// <summary>
        /// Guards FinishMatch, so each match builds its result, pays out and raises MatchFinished
        /// once.
        /// </summary>
        private bool finalHandled;
        private SpaceRtsMatchResult lastResult;
        /// <summary>
        /// The line the host's prize callback returned, or null if it returned none or threw.
        /// </summary>
        private string lastPrizeLine;
        /// <summary>
        /// The root's size, pixel factor and screen origin at the last layout; UpdateLayout skips
        /// its work while all three are unchanged.
        /// </summary>
        private Vector2 lastLayoutSize;
        private float lastLayoutScale;
        private Vector2 lastLayoutOrigin;
        private PointerEventData uiPointer;
        private TextMeshProUGUI messageLabel;
        private TextMeshProUGUI nameLabel;
        /// <summary>
        /// Key of the name plate's current text; null forces a rewrite after a language change or a
        /// re-enable.
        /// </summary>
        private string shownNameKey;
        private TextMeshProUGUI menuButtonLabel;

        // Teaching notes for a live match: hints, the opening goal and the command card's tooltips. They
        // read the sim's own fields and write nothing of the match's.
        private readonly SpaceRtsHints hints = new SpaceRtsHints();
        /// <summary>
        /// Packed key of the tooltip text last built; -1 until a tooltip is built, and again after
        /// InvalidateNotes.
        /// </summary>
        private int tooltipKey = -1;
        /// <summary>
        /// True when the goal text must be loaded again, as at start or after a language change.
        /// </summary>
        private bool goalTextStale = true;

        /// <summary>The current front-end screen's selectable rows.</summary>
        private readonly SpaceRtsMenu menu = new SpaceRtsMenu();

        /// <summary>Which screen and overlay <see cref="menu"/>'s rows belong to, and the row to land on
        /// when the set changes (-1 lets the rebuild carry the selection).</summary>
        private int menuBuiltFor = -1;
        /// <summary>
        /// Row to select on the next BuildFrontScreen; -1 keeps the current row when the same menu
        /// is rebuilt.
        /// </summary>
        private int nextMenuRow = -1;

        /// <summary>What the host said when it opened the game. Never null.</summary>
        private SpaceRtsLaunchOptions options = new SpaceRtsLaunchOptions();

        private readonly SpaceRtsKeys keys = new SpaceRtsKeys();

        /// <summary>Where this screen's audio goes.</summary>
        private ISpaceRtsSoundHook sounds = SpaceRtsSilentSounds.Instance;

        /// <summary>
        /// Time.frameCount of the last handled Back, so Escape reaching HandleBack from both the
        /// host and Update in one frame acts once.
        /// </summary>
        private int lastBackFrame = -1;
        private readonly Vector3[] rootCorners = new Vector3[4];
        private readonly List<RaycastResult> uiHits = new List<RaycastResult>();
        /// <summary>
        /// Pointer position from the previous frame, starting at int.MinValue so the first frame
        /// counts as a move.
        /// </summary>
        private int lastPointerX = int.MinValue;
        private int lastPointerY = int.MinValue;
        /// <summary>
        /// Commander message serial whose text the strip holds; -1 makes the next message rewrite
        /// the label.
        /// </summary>
        private int shownMessageSerial = -1;
        /// <summary>
        /// Buffer that CollectSelection fills; its return value, not the slots, decides whether
        /// exactly one object is selected.
        /// </summary>
        private readonly SpaceRtsSceneObject[] nameSelection = new SpaceRtsSceneObject[2];
        private bool menuButtonTextStale = true;
        /// <summary>
        /// True from a press on the MENU button until that press is released.
        /// </summary>
        private bool menuButtonHeld;

        // --------------------------------------------------------------------------------------
        // Open/close
        // --------------------------------------------------------------------------------------

        public static SpaceRtsGameView Create(Transform parent)
        {
            // A null parent yields no view.
            if (parent == null) return null;
            // Without the theme asset both fonts fall back to TextMeshPro's default font and
            // BuildSounds keeps the silent hook.
            var theme = SpaceRtsTheme.Load();
            if (theme == null)
                Debug.LogWarning("GLXY theme is missing at Resources/InternetCafeIdle/SpaceRtsTheme. "
                    + "Run Tools/Internet Cafe Idle/GLXY/Build Theme Asset. Using the TextMeshPro default font.");

            // Aspect-led width, read before the rect exists.
            var existing = parent as RectTransform;
            var parentSize = existing != null ? existing.rect.size : Vector2.zero;
            // The blitter's width is chosen from the parent's aspect ratio before anything is
            // built, since Build sizes the frame texture and its buffer from it; a zero-height
            // parent passes an aspect of 0.
            SpaceRtsBlitter.SetWidth(SpaceRtsBlitter.WidthForAspect(parentSize.y > 0f
                ? parentSize.x / parentSize.y : 0f));

            var rect = SpaceRtsUi.CreateRect(RootName, parent);
            SpaceRtsUi.Stretch(rect);
            // Drawn over its siblings, and kept inactive until Open shows it.
            rect.SetAsLastSibling();
            rect.gameObject.SetActive(false);

            var view = rect.gameObject.AddComponent<SpaceRtsGameView>();
            view.theme = theme;
            view.rootRect = rect;
            view.titleFont = theme != null && theme.TitleFont != null ? theme.TitleFont : TMP_Settings.defaultFontAsset;
            view.bodyFont = theme != null && theme.BodyFont != null ? theme.BodyFont : TMP_Settings.defaultFontAsset;
            // Build needs theme, rootRect and both fonts, which are set just above.
            view.Build();
            view.BuildSounds();
            return view;
        }

        /// <summary>
        /// Shows the game over the host and opens the boot screen, which leads on to the title and the main menu.
        /// </summary>
        /// <param name="launchOptions">What the host app said for this play-through; null keeps the
        /// stand-alone defaults.</param>
        public void Open(SpaceRtsLaunchOptions launchOptions)
        {
            // Ignored once Close has begun, or if the view was never built.
            if (closing || rootRect == null) return;

            // Settings are rebuilt from the options on every Open, and the setup choices reset to
            // match the shareware flag.
            options = launchOptions ?? new SpaceRtsLaunchOptions();
            settings = options.Shareware
                ? SpaceRtsSkirmishSettings.Shareware()
                : new SpaceRtsSkirmishSettings();
            ResetSetupChoices();
            // Loads the shared palette and art once per run before the boot screen paints.
            WarmArt();
            isOpen = true;
            hostPaused = false;
            autoPaused = false;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            // Key edges from before the open are dropped.
            keys.Reset();
            // The blitter is kept across matches and opens; it is made here only the first time.
            blitter ??= new SpaceRtsBlitter();
            Show(Screen.Boot);
        }

        public void Close()
        {
            // Runs once; every later call returns at once.
            if (closing) return;
            closing = true;

            // Closed fires only if the view was open, and before the handlers are dropped.
            bool wasOpen = isOpen;
            isOpen = false;
            EndCheats();
            // The match objects are dropped without FinishMatch, so a running match gets no prize
            // and no MatchFinished.
            DropSession();
            sounds.StopAll();
            soundVoices?.Release();
            ReleaseTexture();
            if (wasOpen) Closed?.Invoke();
            Closed = null;
            // Also no MatchFinished: a torn-down match never completed.
            MatchFinished = null;
            // OnDestroy follows, calling StopAll and ReleaseTexture again; ReleaseTexture does
            // nothing the second time since it checks for null.
            Destroy(gameObject);
        }

        public void Pause()
        {
            // Only the first host pause counts; repeated calls change nothing.
            if (!isOpen || hostPaused) return;
            hostPaused = true;
            menuButtonHeld = false;
            // A half-typed cheat code is thrown away.
            CloseCheatBar();

            if (commander is not null)
            {
                // The commander stops taking input and forgets any press or drag in progress.
                commander.InputBlocked = true;
                commander.ResetPointer();
            }

            // A match that ended but was not yet finished goes to its result; a running one gets the Pause overlay.
            if (screen == Screen.Match && sim is { MatchOver: true } && !finalHandled) FinishMatch(rebuildNow: false);
            else if (screen == Screen.Match && overlay == Overlay.None)
            {
                // Opens Pause without rebuilding now: rebuildPending and pictureDirty make the
                // next Frame rebuild the labels and repaint once, even while host-paused.
                overlay = Overlay.Pause;
                nextMenuRow = 0;
                pictureDirty = true;
                rebuildPending = true;
            }
            // World sounds pause because an overlay or result now covers the match; then all sound
            // pauses for the host.
            SyncWorldSound();
            sounds.SetPaused(true);
        }

        /// <summary>
        /// The host brought this window back: sound carries on and stale key edges are dropped. An overlay
        /// the pause opened stays up.
        /// </summary>
        public void Resume()
        {
            // Only undoes a host pause; the overlay Pause opened stays up.
            if (!isOpen || !hostPaused) return;
            hostPaused = false;
            sounds.SetPaused(false);
            // Keys pressed while away would read as fresh edges, so they are cleared.
            keys.Reset();
        }

        /// <summary>
        /// Escape while the game has the keyboard goes to the game's own Back handling. True means the game
        /// took the key and the host must not.
        /// </summary>
        public bool TryHandleEscape()
        {
            if (!WantsKeyboard) return false;
            HandleBack();
            return true;
        }

        private void OnEnable()
        {
            // Rebinds the language event that OnDisable dropped.
            BindLanguageChangedEvent();
            // The language may have changed while disabled.
            shownNameKey = null;
            menuButtonTextStale = true;
            InvalidateNotes();

            // Pause itself leaves hostPaused set, so this is the only path that resumes an
            // OnDisable pause.
            if (autoPaused)
            {
                // Only resume a pause that OnDisable made.
                autoPaused = false;
                Resume();
            }
            // Labels are rebuilt next frame in case the language changed while disabled.
            if (isOpen) rebuildPending = true;
        }

        private void OnDisable()
        {
            ClearLanguageChangedEvent();
            // Disabled while open: pause the session and resume it on the next enable.
            if (isOpen && !hostPaused)
            {
                // Pause sets hostPaused first, so autoPaused is set afterwards to mark this pause
                // as OnDisable's.
                Pause();
                autoPaused = true;
            }
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            sounds.StopAll();
            ReleaseTexture();
        }

        /// <summary>
        /// Clears the raw image before the texture dies, so nothing draws a destroyed texture.
        /// </summary>
        private void ReleaseTexture()
        {
            // The raw image drops its reference before the texture is destroyed.
            if (frameImage != null) frameImage.texture = null;
            if (frameTexture != null)
            {
                Destroy(frameTexture);
                frameTexture = null;
            }
        }

        private void BindLanguageChangedEvent()
        {
            // Binds at most once, and only when the game root exists; OnEnable calls this again,
            // so a view enabled later still binds.
            if (languageChangedSubscription is not null) return;
            if (!InternetCafeGameRoot.HasInstance) return;

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents
                .Subscribe<LanguageChanged>(_ =>
                {
                    // The text is baked into the canvas at build time, so an open menu rebuilds in the new
                    // language on its own.
                    rebuildPending = true;
                    // The strip, name plate, menu button and notes all cache their text, so each
                    // cache is invalidated to pick up the new language.
                    shownMessageSerial = -1;
                    shownNameKey = null;
                    menuButtonTextStale = true;
                    InvalidateNotes();
                });
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        // --------------------------------------------------------------------------------------
        // Art, colours, lookup tables
        // --------------------------------------------------------------------------------------

        private static bool artWarmed;

        /// <summary>
        /// Loads the palette and art once per run, before the first frame needs them.
        /// </summary>
        private static void WarmArt()
        {
            // artWarmed is static, so later views in the same run skip the loading.
            if (artWarmed) return;
            SpaceRtsPalette.Warm();
            SpaceRtsArt.WarmAll();
            SpaceRtsCrystalArt.Get(0, 0);
            artWarmed = true;
        }

        // --------------------------------------------------------------------------------------
        // Builds
        // --------------------------------------------------------------------------------------

        private void BuildSounds()
        {
            // Without clips the silent hook stays in place.
            if (theme == null || theme.SfxClips is null || theme.SfxClips.Length == 0) return;

            // Voices are made under rootRect from the theme; if none of the clips were found the
            // silent hook stays.
            soundVoices = new SpaceRtsSoundVoices(rootRect, theme);
            if (soundVoices.ClipsFound <= 0) return;

            // The board reads unscaled time through the delegate it is given.
            soundBoard = new SpaceRtsSoundBoard(soundVoices, soundVoices.Lengths, () => Time.unscaledTime);
            sounds = soundBoard;
        }

        /// <summary>
        /// World sounds pause while a match sits behind an overlay; UI clicks are not gated by this.
        /// </summary>
        private void SyncWorldSound()
        {
            // True exactly when a match sits behind an overlay; on front screens and the live HUD
            // this unpauses world sound.
            sounds.SetWorldPaused(screen == Screen.Match && overlay != Overlay.None);
        }

        private void Build()
        {
            // Adds a Canvas and GraphicRaycaster to the root; the extra vertex channels are ones
            // TextMeshPro's shaders read.
            ownCanvas = gameObject.AddComponent<Canvas>();
            ownCanvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.Normal
                | AdditionalCanvasShaderChannels.Tangent;
            gameObject.AddComponent<GraphicRaycaster>();

            // Black bars behind the picture, so the panel background cannot show through around it.
            var bars = SpaceRtsUi.CreateRect("SpaceRtsBars", rootRect);
            var bg = bars.gameObject.AddComponent<Image>();
            SpaceRtsUi.Stretch(bars);
            bg.color = SpaceRtsUi.Black;
            // As a raycast target the bars make any click over the game area hit something under
            // rootRect, which DropClicksOverOtherUi treats as the game's own.
            bg.raycastTarget = true;

            stage = SpaceRtsUi.CreateRect("SpaceRtsStage", rootRect);
            stage.anchorMin = new Vector2(0.5f, 0.5f);
            stage.anchorMax = new Vector2(0.5f, 0.5f);
            stage.pivot = new Vector2(0.5f, 0.5f);
            stage.anchoredPosition = Vector2.zero;
            // The stage is GridWidth × 480 units and centred; UpdateLayout later scales it and
            // nudges it onto whole pixels.
            stage.sizeDelta = new Vector2(SpaceRtsUi.GridWidth, 480f);

            frameTexture = new Texture2D(SpaceRtsBlitter.Width, 480, TextureFormat.RGBA32, false)
            {
                name = FrameTextureName,
            };
            // Point filtering and no mipmaps keep the scaled frame's pixels hard-edged.
            frameTexture.filterMode = FilterMode.Point;
            frameTexture.wrapMode = TextureWrapMode.Clamp;
            frameTexture.hideFlags = HideFlags.DontSave;
            // One Color32 per frame pixel; each repaint converts the blitter into this buffer and
            // uploads it whole.
            uploadBuffer = new Color32[SpaceRtsBlitter.Width * 480];

            frameImage = SpaceRtsUi.CreateRect("SpaceRtsPicture", stage).gameObject.AddComponent<RawImage>();
            SpaceRtsUi.Stretch(frameImage.rectTransform);
            frameImage.texture = frameTexture;
            frameImage.color = Color.white;
            // The picture takes no raycasts, so pointer hits land on the bars behind it.
            frameImage.raycastTarget = false;

            // Labels are added to the stage after the picture, so the canvas draws them over it.
            messageLabel = SpaceRtsUi.Label("SpaceRtsMessage", stage, bodyFont, 16f, SpaceRtsUi.Message,
                TextAlignmentOptions.Center, x: 0f, y: 318f, width: SpaceRtsUi.GridWidth, height: 18f);
            messageLabel.enabled = false;
            LicenceTextShadow.Attach(messageLabel, SpaceRtsUi.Black);

            BuildCheatBar(stage);

            // The name plate, the Menu button, and the teaching notes.
            nameLabel = SpaceRtsUi.Label("SpaceRtsSelectionName", stage, bodyFont, 12f, SpaceRtsUi.Text,
                TextAlignmentOptions.Center, SpaceRtsConsole.NameSlotX + 2f, 377f,
                176f, 11f);
            nameLabel.enabled = false;

            var menuCell = SpaceRtsConsole.MenuSlot;
            // Takes its box from the console's menu slot, read as x, y, width, height, trimmed by
            // 1 px at each side; UpdateMenuButton moves it while held.
            menuButtonLabel = SpaceRtsUi.Label("SpaceRtsMenuButton", stage, bodyFont, 10f, SpaceRtsUi.Text,
                TextAlignmentOptions.Center, menuCell[0] + 1f, menuCell[1],
                menuCell[2] - 2f, menuCell[3]);
            menuButtonLabel.enabled = false;

            BuildNotes();

            // screenRoot comes last, so the front-end labels RebuildScreen creates draw over
            // everything else on the stage.
            screenRoot = SpaceRtsUi.CreateRect("SpaceRtsScreen", stage);
            SpaceRtsUi.Stretch(screenRoot);
        }

        /// <summary>
        /// Scales the stage by the blitter's fit factor in screen pixels and snaps its centre to a whole
        /// screen pixel, so the picture stays crisp at any window shape.
        /// </summary>
        private void UpdateLayout()
        {
            if (rootRect == null || stage == null) return;

            var size = rootRect.rect.size;
            // Canvas units per screen pixel. A caller can size the root to the parent however it likes, so this
            // is never assumed to be 1.
            var canvas = ownCanvas != null ? ownCanvas.rootCanvas : null;
            float unitsPerPixel = 1f;
            // The factor turns root units into screen pixels: the root's world scale over the root
            // canvas's, times the canvas scale factor. A root 960 units wide with a factor of 1.5
            // spans 1440 pixels.
            if (canvas != null && canvas.transform.lossyScale.x > 0f)
                unitsPerPixel = rootRect.lossyScale.x / canvas.transform.lossyScale.x * canvas.scaleFactor;

            // The root's low-left corner as a screen point.
            rootRect.GetWorldCorners(rootCorners);
            // Corner 0 is the bottom-left, mapped to screen space through the canvas camera, or
            // with none for an overlay canvas.
            Vector2 rootOrigin = RectTransformUtility.WorldToScreenPoint(UiCamera(), rootCorners[0]);

            // Nothing moved: keep last frame's layout.
            if (size == lastLayoutSize
                && Mathf.Approximately(unitsPerPixel, lastLayoutScale)
                && rootOrigin == lastLayoutOrigin)
            {
                return;
            }
            lastLayoutSize = size;
            lastLayoutScale = unitsPerPixel;
            lastLayoutOrigin = rootOrigin;

            float pixelsX = size.x * unitsPerPixel;
            float pixelsY = size.y * unitsPerPixel;
            float gridW = SpaceRtsUi.GridWidth;
            float gridH = 480f;
            // FitScale gives the grid's scale in screen pixels for the available pixel size.
            float scale = SpaceRtsBlitter.FitScale(pixelsX, pixelsY, gridW, gridH);

            // FitScale computes "integer blocks per grid unit" in screen pixels, but `stage` is scaled by that
            // factor in parent (root) units - so convert it into parent units before applying it.
            float stageScale = scale / Mathf.Max(0.0001f, unitsPerPixel);
            stage.localScale = new Vector3(stageScale, stageScale, 1f);

            // Snap the stage centre to a whole screen pixel.
            float stageW = gridW * scale;
            float stageH = gridH * scale;
            float originX = rootOrigin.x + (pixelsX - stageW) * 0.5f;
            float originY = rootOrigin.y + (pixelsY - stageH) * 0.5f;
            float unitsPerPixelForOffset = Mathf.Max(0.0001f, unitsPerPixel);
            stage.anchoredPosition = new Vector2(
                (Mathf.Round(originX) - originX) / unitsPerPixelForOffset,
                (Mathf.Round(originY) - originY) / unitsPerPixelForOffset);
        }

        /// <summary>
        /// A click that landed on some other piece of UI must not also aim a command at the world. Only
        /// applies when the pointer is a real device cursor.
        /// </summary>
        private void DropClicksOverOtherUi(ref SpaceRtsInputFrame frame)
        {
            // Only frames with a new left or right press, and only with a real device pointer,
            // need the UI raycast.
            if (!(frame.LeftDown || frame.RightDown) || !keys.HasDevicePointer) return;

            var es = EventSystem.current;
            if (es == null) return;

            // One PointerEventData is reused and reset for each check, and the hit list is cleared
            // afterward.
            uiPointer ??= new PointerEventData(es);
            uiPointer.Reset();
            uiPointer.position = keys.DevicePointer;
            uiHits.Clear();
            es.RaycastAll(uiPointer, uiHits);

            // EventSystem sorts raycast results, so the first is the topmost hit; if it lies
            // outside rootRect, both presses are removed from this frame.
            var first = uiHits.Count > 0 ? uiHits[0].gameObject : null;
            uiHits.Clear();
            if (first != null && !first.transform.IsChildOf(rootRect))
            {
                frame.LeftDown = false;
                frame.RightDown = false;
            }
        }

        private bool PointerMoved(in SpaceRtsInputFrame frame)
        {
            // Compared with the position stored at the end of the previous Frame; menu.Step
            // receives the answer.
            return frame.X != lastPointerX || frame.Y != lastPointerY;
        }

        /// <summary>
        /// The camera screen points map through; null for an overlay canvas.
        /// </summary>
        private Camera UiCamera()
        {
            var canvas = ownCanvas != null ? ownCanvas.rootCanvas : null;
            // A missing root canvas or a screen-space overlay canvas maps screen points with no
            // camera.
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return canvas.worldCamera;
        }

        // --------------------------------------------------------------------------------------
        // Frame
        // --------------------------------------------------------------------------------------

        private void Update()
        {
            if (!isOpen) return;

            try
            {
                // Any exception from the frame is logged and the view closes, so a broken state
                // does not throw again on every frame.
                Frame();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex, this);
                Close();
            }
        }

        private void Frame()
        {
            // A pending rebuild happens first, even while host-paused, so a Pause or deferred
            // result screen gets its labels.
            if (rebuildPending) RebuildScreen();
            if (hostPaused)
            {
                // While the host holds the game, only a pending repaint happens: no world time, no input.
                if (pictureDirty)
                {
                    // A dirty picture gets one repaint with no time passing, and the MENU label is
                    // synced with it.
                    UpdatePicture(0f);
                    UpdateMenuButton();
                }
                return;
            }

            // A 0.5 s hitch, for example, is treated as 0.1 s.
            float dt = Mathf.Min(Time.unscaledDeltaTime, MaxFrameDelta);

            // Layout comes before Poll, which maps the pointer through the stage's current
            // transform.
            UpdateLayout();
            var frame = keys.Poll(stage, UiCamera());

            // A click on other UI must not also send an order into the world underneath it.
            DropClicksOverOtherUi(ref frame);

            screenTime += dt;

            // Escape takes the frame: when it is pressed, screen input is not processed.
            if (keys.WasPressed(SpaceRtsKeys.Escape)) HandleBack();
            else UpdateScreen(dt, in frame);
            // HandleBack or the screen may have closed the view; nothing below should run then.
            if (!isOpen) return;

            // Where the pointer stood this frame, for next frame's PointerMoved.
            lastPointerX = frame.X;
            lastPointerY = frame.Y;

            // The strip, cheat bar, notes, picture, name plate and MENU button update after input
            // and ticks, so they show this frame's state.
            UpdateMessage();
            UpdateCheatBar();
            UpdateNotes(dt);
            UpdatePicture(dt);
            UpdateNamePlate();
            UpdateMenuButton();
        }

        private void UpdateScreen(float dt, in SpaceRtsInputFrame frame)
        {
            if (screen == Screen.Match)
            {
                // Any overlay turns the match into a menu: its rows are driven like a front screen
                // and the sim does not step.
                if (overlay != Overlay.None)
                {
                    UpdateFrontScreen(dt, in frame);
                    return;
                }

                // Clears the block that OpenPause or Pause set, now that no overlay is up.
                commander.InputBlocked = false;

                // The MENU button and the teaching notes both read (and may spend) this frame's input
                // before the commander sees it: a click that landed on either is theirs, not a world order.
                var local = frame;
                // When this release opened Pause the frame ends here, with no feed and no sim
                // step.
                if (MenuButtonInput(ref local)) return;
                NoteClick(ref local);
                CheatBarInput(ref local);
                commander.Feed(in local, dt);

                // The sim steps after the commander has turned this frame's input into orders.
                StepSim(dt);
                return;
            }

            UpdateFrontScreen(dt, in frame);
        }

        private void HandleBack()
        {
            // Single entry per frame: Esc may arrive both from the host and from Update.
            if (lastBackFrame == Time.frameCount || !isOpen) return;
            lastBackFrame = Time.frameCount;

            switch (screen)
            {
                // This case must stay above the plain Match case: a match that ended but was not
                // yet finished goes straight to its result.
                case Screen.Match when sim is { MatchOver: true } && !finalHandled:
                    // The match already ended this frame: go to its result.
                    FinishMatch();
                    break;
                case Screen.Match:
                    // Esc closes the cheat bar, steps back out of an overlay, cancels a command mode, or opens Pause.
                    if (overlay == Overlay.None && CloseCheatBar()) { sounds.MenuBack(); break; }
                    // Pause resumes; Controls returns to Pause row 1, the confirm to the Surrender
                    // row, Cheats to row 2; on the bare HUD Escape first cancels any commander
                    // mode, and opens Pause only when there was none.
                    if (overlay == Overlay.Pause) { sounds.MenuBack(); ResumeMatch(); }
                    else if (overlay == Overlay.PauseControls) { sounds.MenuBack(); ShowOverlay(Overlay.Pause, 1); }
                    else if (overlay == Overlay.SurrenderConfirm) { sounds.MenuBack(); ShowOverlay(Overlay.Pause, SurrenderRow); }
                    else if (overlay == Overlay.Cheats) { sounds.MenuBack(); ShowOverlay(Overlay.Pause, 2); }
                    else if (commander is null || !commander.CancelMode()) { sounds.UiClick(); OpenPause(); }
                    break;
                // Before 0.4 s on the result screen this case does not match, and Escape falls to
                // FrontBack, which has no Result case, so it is ignored.
                case Screen.Result when screenTime > ResultInputDelay:
                    // The prize line has been issued: leaving the result goes back to the main menu.
                    sounds.MenuBack();
                    LeaveResult();
                    break;
                default:
                    FrontBack();
                    break;
            }
        }

        private void StartMatch()
        {
            // Without a debug seed, TickCount is masked to non-negative and made odd, so the seed
            // is never 0: -5 masks to 2147483643, which is already odd.
            int seed = DebugSeed != 0 ? DebugSeed : (Environment.TickCount & 0x7fffffff) | 1;
            // Map index clamped to the three maps, 0 to 2.
            var map = SpaceRtsMaps.ByIndex(Mathf.Clamp(settings.MapIndex, 0, 2));

            sim = new SpaceRtsSim(map, seed, settings.HumanFaction, settings.AiFaction);

            // The difficulty's head start for the human player.
            int humanBonus = SpaceRtsAi.HumanStartBonus(settings.Difficulty);
            // A difficulty with no bonus returns 0 and adds nothing.
            if (humanBonus > 0) sim.AddStartCrystals(HumanPlayer, humanBonus);

            ResetNotes();
            // The AI's seed is computed from the match seed, so a fixed DebugSeed also fixes the
            // AI; unchecked lets the product wrap.
            ai = new SpaceRtsAi(sim, AiPlayer, settings.Difficulty, unchecked((ulong)seed * 104729UL + 2UL))
            {
                // The shareware computer opponent builds to the shareware plan, like the human's palette.
                SharewarePlan = options.Shareware,
            };
            simView = new SpaceRtsSimView(sim, map: null) { ViewerPlayer = HumanPlayer };
            sceneRenderer ??= new SpaceRtsSceneRenderer();
            blitter ??= new SpaceRtsBlitter();
            // The commander gets the current sound hook; DebugSetSoundHook hands it any
            // replacement later.
            commander = new SpaceRtsCommander(sim, simView, HumanPlayer, sounds) { Shareware = options.Shareware };

            // The camera starts on the player's own base.
            simView.BaseOf(HumanPlayer, out int homeX, out int homeY);
            simView.CentreOn(homeX, homeY);
            // Synced after centring, so the first paint shows the home base.
            simView.Sync();
            soundBoard?.SetView(settings.HumanFaction, simView.Scene.CameraX, simView.Scene.CameraY);

            // Per-match state is cleared before StartCheats and Show; StartCheats needs the new
            // sim to write its flags into.
            accumulator = 0f;
            surrendered = false;
            finalHandled = false;
            lastResult = null;
            lastPrizeLine = null;
            shownMessageSerial = -1;
            StartCheats();

            Show(Screen.Match);
        }

        private void StepSim(float dt)
        {
            // The debug multiplier scales both time and the tick budget; values below 1 count as
            // 1.
            int multiplier = Mathf.Max(1, DebugStepMultiplier);
            accumulator += dt * multiplier;

            int budget = MaxTicksPerFrame * multiplier;
            // With dt 0.1 at multiplier 1, 0.1 is added, two 0.05 ticks run and 0 remains; the
            // budget of four would allow up to 0.2.
            while (accumulator >= TickSeconds && budget-- > 0)
            {
                accumulator -= TickSeconds;
                TickOnce();

                // A tick that ends the match finishes it at once; the remaining time is not run.
                if (sim.MatchOver)
                {
                    FinishMatch();
                    return;
                }
            }
            // At most one tick of time carries into the next frame.
            if (accumulator > TickSeconds) accumulator = TickSeconds;
        }

        private void TickOnce()
        {
            // The AI updates before sim.Tick, and the view is synced and the commander told after
            // it, in that order on every tick.
            ai.Update();
            sim.Tick();
            simView.Sync();
            commander.AfterTick();

            // The new tick's sounds, ranged from the camera's place. A sound failure never stops the match.
            try
            {
                // Sounds are ranged from the camera position after this tick's view sync.
                soundBoard?.SetView(sim.Player(HumanPlayer).Faction, simView.Scene.CameraX, simView.Scene.CameraY);
                sounds.AfterTick(sim, HumanPlayer);
            }
            catch (Exception ex) { Debug.LogException(ex, this); }
        }

        // --------------------------------------------------------------------------------------
        // The Menu button and its Pause overlay
        // --------------------------------------------------------------------------------------

        /// <summary>
        /// This frame's input to the MENU button. Its press and release are spent here, so the world
        /// commander never sees them; true when the release opened Pause.
        /// </summary>
        private bool MenuButtonInput(ref SpaceRtsInputFrame frame)
        {
            // Over the button only while the pointer is inside the frame and inside the button's
            // console cell.
            bool over = frame.Inside && SpaceRtsConsole.InMenuButton(frame.X, frame.Y);

            // A press over the button starts holding it and is spent, so it never selects or
            // orders in the world.
            if (frame.LeftDown && over && !menuButtonHeld)
            {
                menuButtonHeld = true;
                frame.LeftDown = false;
                sounds.UiClick();
            }
            // With no held button, or no release this frame, the frame passes on with at most the
            // press spent.
            if (!menuButtonHeld || !frame.LeftUp) return false;

            menuButtonHeld = false;
            frame.LeftUp = false;
            // Releasing off the button, or with the match over, cancels: the release is still
            // spent, but Pause stays shut.
            if (!over || sim is null || sim.MatchOver) return false;
            OpenPause();
            return true;
        }

        private void UpdateMenuButton()
        {
            // Shown only on the live HUD; the label text loads lazily, and again after a language
            // change or re-enable.
            bool menuible = screen == Screen.Match && overlay == Overlay.None;
            if (menuible && menuButtonTextStale)
            {
                menuButtonTextStale = false;
                menuButtonLabel.text = Loc.Get("glxy.hud.menu");
            }
            if (menuButtonLabel.enabled != menuible) menuButtonLabel.enabled = menuible;

            // The down state sinks the label one frame-pixel for the frames the button is held.
            var cell = SpaceRtsConsole.MenuSlot;
            // While held, the label moves 1 px right and 1 px down, alongside the pressed button
            // art UpdatePicture draws.
            float shift = menuible && menuButtonHeld ? 1f : 0f;
            var anchored = new Vector2(cell[0] + 1f + shift, -(cell[1] + shift));
            if (menuButtonLabel.rectTransform.anchoredPosition != anchored)
                menuButtonLabel.rectTransform.anchoredPosition = anchored;
        }

        private void OpenPause()
        {
            menuButtonHeld = false;
            // Close a typed but unchecked code, and park world clicks and drags.
            CloseCheatBar();
            // World clicks and drags stop, and any press in progress is forgotten.
            commander.InputBlocked = true;
            commander.ResetPointer();
            // Pause opens on row 0, Resume.
            ShowOverlay(Overlay.Pause, 0);
        }

        private void ShowOverlay(Overlay next, int row)
        {
            // Rebuilds at once, so the new overlay's rows exist before the next input.
            overlay = next;
            nextMenuRow = row;
            pictureDirty = true;
            SyncWorldSound();
            RebuildScreen();
        }

        private void ResumeMatch()
        {
            overlay = Overlay.None;
            // The close keys are one-frame edges: discard them and any drag the pause click abandoned, so
            // nothing carries into the first resumed frame.
            keys.Reset();
            // The commander may be gone if the match was dropped, hence the null check.
            commander?.ResetPointer();
            pictureDirty = true;
            SyncWorldSound();
            RebuildScreen();
        }

        /// <summary>Surrender is a sim command: once accepted, one tick runs its death bookkeeping.</summary>
        private void Surrender()
        {
            var order = SpaceRtsSimCommand.Make(SpaceRtsSimCommandKind.Surrender, HumanPlayer, null, 0);
            // Only an accepted order marks the surrender and runs one tick; if the sim refuses it,
            // the match just resumes.
            if (sim.Issue(in order) == SpaceRtsCommandResult.Ok)
            {
                surrendered = true;
                TickOnce();
            }

            // The extra tick normally ends the match; if it did not, play resumes.
            if (sim.MatchOver) FinishMatch();
            else ResumeMatch();
        }

        // --------------------------------------------------------------------------------------
        // Screens
        // --------------------------------------------------------------------------------------

        /// <summary>
        /// Ends the match once: builds its result, asks the host for the prize line, tells listeners, and
        /// shows the result screen.
        /// </summary>
        private void FinishMatch(bool rebuildNow = true)
        {
            // Runs once per match, and never without a sim.
            if (finalHandled || sim is null) return;
            finalHandled = true;
            // World input stops at once.
            commander.InputBlocked = true;

            var result = BuildResult();
            lastResult = result;
            lastPrizeLine = null;
            try
            {
                // The host's prize callback runs first; a throw is logged and leaves the line
                // null.
                lastPrizeLine = options.AwardPrize?.Invoke(result);
            }
            catch (Exception ex) { Debug.LogException(ex, this); }

            try
            {
                // Listeners run after the prize with the same result object; their throws are
                // logged too.
                MatchFinished?.Invoke(result);
            }
            catch (Exception ex) { Debug.LogException(ex, this); }

            // From a host pause the rebuild is deferred to the next Frame.
            Show(Screen.Result, rebuildNow);
        }

        /// <summary>
        /// The finished match as the host and the result screen read it: the paid time is the
        /// commander's active play, the clock the sim's, and each side's tallies.
        /// </summary>
        private SpaceRtsMatchResult BuildResult()
        {
            // A draw when the sim reports no winner, below 0. ElapsedSeconds is the commander's
            // active play time, ClockSeconds the sim's clock.
            var result = new SpaceRtsMatchResult
            {
                HumanPlayer = HumanPlayer,
                Winner = sim.Winner,
                Draw = sim.Winner < 0,
                HumanWon = sim.Winner == HumanPlayer,
                Surrendered = surrendered,
                ElapsedSeconds = commander.ActiveSeconds,
                ClockSeconds = sim.ElapsedSeconds,
                Shareware = options.Shareware,
                Difficulty = settings.Difficulty,
                MapId = SpaceRtsMaps.IdOf(settings.MapIndex),
            };
            // One entry for each slot in the result's player array, copied from that player's
            // tallies.
            for (int p = 0; p < result.Players.Length; p++)
            {
                ref readonly SpaceRtsPlayerState s = ref sim.Player(p);
                result.Players[p] = new SpaceRtsPlayerResult
                {
                    Faction = s.Faction, UnitsBuilt = s.UnitsBuilt, UnitsLost = s.UnitsLost, UnitsKilled = s.UnitsKilled,
                    BuildingsBuilt = s.BuildingsBuilt, BuildingsLost = s.BuildingsLost, BuildingsKilled = s.BuildingsKilled,
                    CrystalsMined = s.CrystalsMined, CrystalsSpent = s.CrystalsSpent, Surrendered = s.Surrendered, Defeated = s.Defeated,
                };
            }
            return result;
        }

        private void LeaveResult()
        {
            DropSession();
            Show(Screen.MainMenu);
        }

        private void DropSession()
        {
            // The renderer and blitter are kept for the next match.
            sim = null;
            ai = null;
            simView = null;
            commander = null;
        }

        private void Show(Screen next, bool rebuildNow = true)
        {
            // Every screen change clears the overlay and any held MENU button, and restarts the
            // screen's timers.
            screen = next;
            overlay = Overlay.None;
            menuButtonHeld = false;
            SyncWorldSound();
            screenTime = 0f;
            prizeRefreshTimer = 0f;
            pictureDirty = true;
            // A full interval means the first world paint is not delayed.
            pictureTimer = PictureInterval;

            if (rebuildNow) RebuildScreen();
            else rebuildPending = true;
        }

        private void RebuildScreen()
        {
            rebuildPending = false;
            if (screenRoot == null) return;

            // Backwards over the children; each is deactivated first because Destroy takes effect
            // only at the end of the frame, and the old labels must not draw this frame.
            for (int i = screenRoot.childCount - 1; i >= 0; i--)
            {
                var child = screenRoot.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }

            shownMessageSerial = -1;
            // The prize label goes with the children, so its cached text is cleared too and
            // RefreshPrizeLine sees no label.
            prizeLabel = null;
            prizeLabelText = null;

            if (MenuActive)
            {
                BuildFrontScreen();
                return;
            }

            // The live HUD has no rows; menuBuiltFor -1 makes the next menu choose its row afresh.
            menu.Clear();
            menuBuiltFor = -1;
        }

        /// <summary>A host-supplied line, or null when there is none, it is empty, or it failed.</summary>
        private string SafeLine(Func<string> provider)
        {
            // The host may give no provider; a throw or an empty line also returns null.
            if (provider is null) return null;
            try
            {
                string line = provider.Invoke();
                return string.IsNullOrEmpty(line) ? null : line;
            }
            catch (Exception ex) { Debug.LogException(ex, this); return null; }
        }

        private void UpdateMessage()
        {
            // The cheat bar or toast may take the strip; otherwise the commander's last message
            // shows on the live HUD.
            if (CheatMessageOverride()) return;

            // The commander's message strip shows only on the live HUD.
            bool show = screen == Screen.Match && overlay == Overlay.None
                && commander is not null && commander.HasMessage;
            // The text is set once per new message serial.
            if (show && commander.MessageSerial != shownMessageSerial)
            {
                shownMessageSerial = commander.MessageSerial;
                messageLabel.text = Loc.Get(MessageKey(commander.MessageResult));
            }
            if (messageLabel.enabled != show) messageLabel.enabled = show;
        }

        // The message for each refused order.
        private static string MessageKey(SpaceRtsCommandResult result)
        {
            switch (result)
            {
                case SpaceRtsCommandResult.NotEnoughCrystals: return "glxy.msg.not_enough_crystals";
                case SpaceRtsCommandResult.SupplyCapped: return "glxy.msg.supply_capped";
                case SpaceRtsCommandResult.Blocked: return "glxy.msg.blocked";
                case SpaceRtsCommandResult.MissingRequirement: return "glxy.msg.missing_requirement";
                case SpaceRtsCommandResult.QueueFull: return "glxy.msg.queue_full";
                case SpaceRtsCommandResult.AlreadyResearched: return "glxy.msg.already_researched";
                case SpaceRtsCommandResult.InvalidTarget: return "glxy.msg.invalid_target";
                case SpaceRtsCommandResult.NotComplete: return "glxy.msg.not_complete";
                case SpaceRtsCommandResult.NothingToDo: return "glxy.msg.nothing_to_do";
                default: return "glxy.msg.cannot";
            }
        }

        private void UpdateNamePlate()
        {
            string key = null;
            // Only a single selected object gets a name; objects that are neither units nor
            // buildings get none.
            if (screen == Screen.Match && overlay == Overlay.None && simView is not null
                && simView.Scene.CollectSelection(nameSelection) == 1)
            {
                var single = nameSelection[0];
                key = single.Type == SpaceRtsObjectType.Unit ? UnitNameKey(single.Faction, single.Unit)
                    : single.Type == SpaceRtsObjectType.Building ? BuildingNameKey(single.Building) : null;
            }
            nameSelection[0] = nameSelection[1] = null;

            if (key is not null && !ReferenceEquals(key, shownNameKey))
            {
                shownNameKey = key;
                nameLabel.text = Loc.Get(key);
            }
            bool show = key is not null;
            if (nameLabel.enabled != show) nameLabel.enabled = show;
        }

        // Unit names differ by faction.
        private static string UnitNameKey(SpaceRtsFaction faction, SpaceRtsUnitKind kind)
        {
            // Veiled has its own unit names; any other faction gets the Thalassin ones.
            if (faction == SpaceRtsFaction.Veiled)
            {
                switch (kind)
                {
                    case SpaceRtsUnitKind.Trooper: return "glxy.unit.veiled.trooper";
                    case SpaceRtsUnitKind.Heavy: return "glxy.unit.veiled.heavy";
                    case SpaceRtsUnitKind.Skimmer: return "glxy.unit.veiled.skimmer";
                    case SpaceRtsUnitKind.SiegeWalker: return "glxy.unit.veiled.siege_walker";
                    default: return "glxy.unit.veiled.worker";
                }
            }

            switch (kind)
            {
                case SpaceRtsUnitKind.Trooper: return "glxy.unit.thalassin.trooper";
                case SpaceRtsUnitKind.Heavy: return "glxy.unit.thalassin.heavy";
                case SpaceRtsUnitKind.Skimmer: return "glxy.unit.thalassin.skimmer";
                case SpaceRtsUnitKind.SiegeWalker: return "glxy.unit.thalassin.siege_walker";
                default: return "glxy.unit.thalassin.worker";
            }
        }

        /// <summary>Building names, shared by both factions.</summary>
        private static string BuildingNameKey(SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.Supply: return "glxy.building.supply";
                case SpaceRtsBuildingKind.Barracks: return "glxy.building.barracks";
                case SpaceRtsBuildingKind.Factory: return "glxy.building.factory";
                case SpaceRtsBuildingKind.TechLab: return "glxy.building.tech_lab";
                case SpaceRtsBuildingKind.Turret: return "glxy.building.turret";
                default: return "glxy.building.hq";
            }
        }

        // --------------------------------------------------------------------------------------
        // Front end: boot, title, menus, setup, result, and the match's overlays
        // --------------------------------------------------------------------------------------

        private const float BootSeconds = 3f;
        /// <summary>
        /// The title prompt turns on and off every half second.
        /// </summary>
        private const float BlinkSeconds = 0.5f;
        /// <summary>
        /// Setup and Result poll the host's prize line once a second.
        /// </summary>
        private const float PrizeRefreshSeconds = 1f;
        private const int MainRowSkirmish = 0;
        private const int MainRowControls = 1;
        private const int MainRowQuit = 2;
        private const int MainRowCount = 3;

        /// <summary>
        /// Controls lines in display order, 22 px apart from y 144.
        /// </summary>
        private static readonly string[] ControlsLineKeys =
        {
            "glxy.controls.select", "glxy.controls.select_box", "glxy.controls.order", "glxy.controls.order_rally",
            "glxy.controls.card", "glxy.controls.attack", "glxy.controls.groups", "glxy.controls.groups_jump",
            "glxy.controls.scroll", "glxy.controls.minimap", "glxy.controls.pause",
        };

        /// <summary>
        /// Result stat labels; index i must match Stat's case i, so 4 (kills) reads UnitsKilled and
        /// 5 (razed) reads BuildingsKilled.
        /// </summary>
        private static readonly string[] StatKeys =
        {
            "glxy.result.units_built", "glxy.result.units_lost", "glxy.result.buildings_built",
            "glxy.result.buildings_lost", "glxy.result.kills", "glxy.result.buildings_razed",
            "glxy.result.crystals", "glxy.result.crystals_spent",
        };

        /// <summary>
        /// Setup choices as indices: faction 0 to 1, map and difficulty 0 to 2.
        /// </summary>
        private int setupFaction;
        private int setupMap;
        private int setupDifficulty;
        private TextMeshProUGUI promptLabel;
        private TextMeshProUGUI prizeLabel;
        private string prizeLabelText;
        /// <summary>
        /// Time since the last prize poll; Show resets it.
        /// </summary>
        private float prizeRefreshTimer;

        private static bool IsFrontEnd(Screen s) => s >= Screen.Boot;

        private bool MenuActive => screen != Screen.Match || overlay != Overlay.None;

        /// <summary>
        /// Distinct for each screen-and-overlay pair because overlay values stay below 8: Match
        /// with Pause gives 1, Setup gives 48.
        /// </summary>
        private int MenuId => (int)screen * 8 + (int)overlay;

        private void ResetSetupChoices()
        {
            setupFaction = 0;
            setupMap = 0;
            // Shareware starts on difficulty 0, the only one it allows; the full game starts on 1.
            setupDifficulty = options.Shareware ? 0 : 1;
            menuBuiltFor = -1;
            nextMenuRow = -1;
        }

        // The shareware build offers only the first faction, map and difficulty.
        private bool FactionLocked => options.Shareware && setupFaction != 0;
        private bool MapLocked => options.Shareware && setupMap != 0;
        private bool DifficultyLocked => options.Shareware && setupDifficulty != 0;
        /// <summary>
        /// Start is refused while any shareware-locked choice is selected.
        /// </summary>
        private bool SetupAllowed => !FactionLocked && !MapLocked && !DifficultyLocked;

        private static SpaceRtsFaction FactionOf(int index)
        {
            // 1 is Veiled; any other index is Thalassin.
            return index == 1 ? SpaceRtsFaction.Veiled : SpaceRtsFaction.Thalassin;
        }

        private void UpdateFrontScreen(float dt, in SpaceRtsInputFrame frame)
        {
            switch (screen)
            {
                case Screen.Boot:
                    // Boot skips on Enter or any left press, or moves on by itself after 3 s.
                    if (keys.WasPressed(SpaceRtsKeys.Enter) || frame.LeftDown)
                    {
                        sounds.MenuConfirm();
                        Show(Screen.Title);
                        return;
                    }
                    if (screenTime >= BootSeconds) Show(Screen.Title);
                    return;
                case Screen.Title:
                    // The title needs Enter or a left press inside the frame.
                    if (keys.WasPressed(SpaceRtsKeys.Enter) || frame.LeftDown && frame.Inside)
                    {
                        sounds.MenuConfirm();
                        Show(Screen.MainMenu);
                        return;
                    }
                    // The prompt is on for even half-seconds: at 1.2 s, 1.2 / 0.5 = 2.4 truncates
                    // to 2, even, so shown.
                    bool promptOn = ((int)(screenTime / BlinkSeconds) & 1) == 0;
                    if (promptLabel != null && promptLabel.enabled != promptOn) promptLabel.enabled = promptOn;
                    return;
                case Screen.Setup:
                    RefreshPrizeLine(dt);
                    break;
                case Screen.Result:
                    RefreshPrizeLine(dt);
                    // Input waits 0.4 s on the result screen.
                    if (screenTime <= ResultInputDelay) return;
                    break;
            }

            // menu.Step turns this frame's keys and pointer into one outcome, with row and
            // direction for Changed and Activated.
            var step = menu.Step(keys, in frame, PointerMoved(in frame), out int row, out int direction);
            switch (step)
            {
                case SpaceRtsMenuStep.Moved:
                    sounds.MenuMove();
                    pictureDirty = true;
                    return;
                case SpaceRtsMenuStep.Refused:
                    sounds.MenuBack();
                    return;
                case SpaceRtsMenuStep.Changed:
                    ChangeSetupValue(row, direction);
                    return;
                case SpaceRtsMenuStep.Activated:
                    ActivateRow(row);
                    return;
            }
        }

        private void ActivateRow(int row)
        {
            switch (screen)
            {
                case Screen.MainMenu:
                    // Quit closes the whole view; the other two rows open Controls or Setup.
                    if (row == MainRowQuit)
                    {
                        sounds.MenuConfirm();
                        Close();
                        return;
                    }
                    sounds.MenuConfirm();
                    Show(row == MainRowControls ? Screen.Controls : Screen.Setup);
                    return;
                case Screen.Controls:
                    FrontBack();
                    return;
                case Screen.Setup:
                    // Setup rows: 0 to 2 are values, 3 is Start and 4 is Back; activating a value
                    // row does nothing.
                    if (row == 4)
                    {
                        FrontBack();
                        return;
                    }
                    if (row != 3) return;
                    // A locked shareware choice refuses Start with the back sound.
                    if (SetupAllowed)
                    {
                        sounds.MenuConfirm();
                        StartFromSetup();
                        return;
                    }
                    sounds.MenuBack();
                    return;
                case Screen.Result:
                    sounds.MenuConfirm();
                    LeaveResult();
                    return;
                case Screen.Match:
                    ActivateOverlayRow(row);
                    return;
            }
        }

        private void ActivateOverlayRow(int row)
        {
            switch (overlay)
            {
                case Overlay.Pause:
                    sounds.MenuConfirm();
                    if (row == RowControls)
                    {
                        ShowOverlay(Overlay.PauseControls, 0);
                        return;
                    }
                    // Order matters: without Cheats SurrenderRow is 2, so row 2 is caught here
                    // before the Cheats test; with Cheats, Surrender is 3 and row 2 reaches the
                    // next test.
                    if (row == SurrenderRow)
                    {
                        ShowOverlay(Overlay.SurrenderConfirm, ConfirmNo);
                        return;
                    }
                    if (cheatsListed && row == 2)
                    {
                        ShowOverlay(Overlay.Cheats, 0);
                        return;
                    }
                    // Row 0, Resume, and any row not matched above resumes the match.
                    ResumeMatch();
                    return;
                case Overlay.PauseControls:
                    sounds.MenuBack();
                    // Pause reopens on its Controls row.
                    ShowOverlay(Overlay.Pause, RowControls);
                    return;
                case Overlay.SurrenderConfirm:
                    if (row == ConfirmYes)
                    {
                        sounds.MenuConfirm();
                        Surrender();
                        return;
                    }
                    sounds.MenuBack();
                    // No returns to Pause on the Surrender row.
                    ShowOverlay(Overlay.Pause, SurrenderRow);
                    return;
                case Overlay.Cheats:
                    sounds.MenuBack();
                    ShowOverlay(Overlay.Pause, 2);
                    return;
            }
        }

        private void ChangeSetupValue(int row, int direction)
        {
            if (screen != Screen.Setup) return;

            switch (row)
            {
                case 0:
                    // Adding the count before the modulo keeps a step of -1 from going negative:
                    // faction 0 - 1 + 2 = 1, map 0 - 1 + 3 = 2.
                    setupFaction = (setupFaction + direction + 2) % 2;
                    break;
                case 1:
                    setupMap = (setupMap + direction + 3) % 3;
                    break;
                case 2:
                    setupDifficulty = (setupDifficulty + direction + 3) % 3;
                    break;
                // Rows 3 and 4 have no value, so there is no sound and no rebuild.
                default:
                    return;
            }

            sounds.MenuMove();
            pictureDirty = true;
            // An immediate rebuild shows the new value and lock state on the row.
            RebuildScreen();
        }

        private void FrontBack()
        {
            switch (screen)
            {
                case Screen.Boot:
                    sounds.MenuConfirm();
                    Show(Screen.Title);
                    return;
                case Screen.Title:
                    // Back on the title closes the view.
                    sounds.MenuBack();
                    Close();
                    return;
                case Screen.MainMenu:
                    sounds.MenuBack();
                    Show(Screen.Title);
                    return;
                case Screen.Controls:
                case Screen.Setup:
                    sounds.MenuBack();
                    // The main menu opens on the row that led here.
                    nextMenuRow = screen == Screen.Controls ? MainRowControls : MainRowSkirmish;
                    Show(Screen.MainMenu);
                    return;
            }
        }

        private void StartFromSetup()
        {
            var human = FactionOf(setupFaction);
            // Fresh settings, then the choices clamped into range; the AI plays the faction the
            // human did not pick.
            settings = options.Shareware ? SpaceRtsSkirmishSettings.Shareware() : new SpaceRtsSkirmishSettings();
            settings.MapIndex = Mathf.Clamp(setupMap, 0, 2);
            settings.HumanFaction = human;
            settings.AiFaction = human != SpaceRtsFaction.Thalassin ? SpaceRtsFaction.Thalassin : SpaceRtsFaction.Veiled;
            settings.Difficulty = (SpaceRtsAiDifficulty)Mathf.Clamp(setupDifficulty, 0, 2);
            keys.Reset();
            StartMatch();
        }

        private string FinalPrizeText()
        {
            // With no live callback, the line stored at award time stands.
            if (options.FinalPrizeLine is null) return lastPrizeLine;
            return SafeLine(options.FinalPrizeLine);
        }

        private void RefreshPrizeLine(float dt)
        {
            prizeRefreshTimer += dt;
            if (prizeRefreshTimer < PrizeRefreshSeconds) return;
            prizeRefreshTimer = 0f;

            string line = screen == Screen.Setup ? SafeLine(options.PreMatchPrizeLine) : FinalPrizeText();
            // Unchanged, or empty both before and after: nothing to do.
            if (line == prizeLabelText || string.IsNullOrEmpty(line) && string.IsNullOrEmpty(prizeLabelText)) return;

            // A label already exists and the new line is not empty, so only its text changes.
            if (prizeLabel != null && !string.IsNullOrEmpty(line))
            {
                prizeLabel.text = line;
                prizeLabelText = line;
                return;
            }
            // Otherwise the label must appear or disappear, which only a rebuild does; with no
            // label and a new line, the rebuild creates one through PrizeLabel.
            RebuildScreen();
        }

        private void PrizeLabel(string line, float x, float y, float width)
        {
            // An empty line makes no label, and prizeLabel stays null.
            if (string.IsNullOrEmpty(line)) return;
            prizeLabel = SpaceRtsUi.Label("PrizeLine", screenRoot, bodyFont, 16f, SpaceRtsUi.Message,
                TextAlignmentOptions.Center, x, y, width, 20f, line);
            prizeLabelText = line;
        }

        private void BuildFrontScreen()
        {
            // The previous selection survives only when the same screen and overlay are rebuilt
            // and that row still exists.
            int previous = menu.Selected;
            bool sameMenu = menuBuiltFor == MenuId;
            menuBuiltFor = MenuId;
            menu.Clear();
            promptLabel = null;
            // The row used when nothing else picks one: 0, or Start on Setup and No on the
            // confirm.
            int defaultRow = 0;

            switch (screen)
            {
                case Screen.Boot:
                    Centred("BootPublisher", titleFont, 26f, SpaceRtsUi.Text, 262f, 32f, Loc.Get("glxy.boot.publisher"));
                    Centred("BootPresents", bodyFont, 16f, SpaceRtsUi.TextDim, 298f, 20f, Loc.Get("glxy.boot.presents"));
                    Centred("BootEngine", bodyFont, 12f, SpaceRtsUi.TextDim, 446f, 16f, Loc.Get("glxy.boot.engine"));
                    break;
                case Screen.Title:
                    if (options.Shareware)
                        Centred("TitleShareware", bodyFont, 16f, SpaceRtsUi.Message, 390f, 20f, Loc.Get("glxy.title.shareware"));
                    promptLabel = Centred("TitlePrompt", bodyFont, 20f, SpaceRtsUi.Text, 420f, 24f, Loc.Get("glxy.title.press_enter"));
                    Centred("TitleCopyright", bodyFont, 12f, SpaceRtsUi.TextDim, 456f, 16f, Loc.Get("glxy.title.copyright"));
                    SpaceRtsUi.Label("TitleVersion", screenRoot, bodyFont, 12f, SpaceRtsUi.TextDim, TextAlignmentOptions.Right,
                        0f, 456f, SpaceRtsUi.GridWidth - 8f, 16f, Loc.Get("glxy.title.version"));
                    break;
                case Screen.MainMenu:
                    string[] rowKeys = { "glxy.menu.skirmish", "glxy.menu.controls", "glxy.menu.quit" };
                    for (int i = 0; i < MainRowCount; i++)
                    {
                        // Rows at y 216, 252 and 288.
                        int y = 216 + i * 36;
                        menu.Add(SpaceRtsFrontArt.MenuRowX, y, 192, 28, false, true);
                        RowLabel("MenuRow" + i, SpaceRtsFrontArt.MenuRowX, y, 192f, 28f, TextAlignmentOptions.Center,
                            SpaceRtsUi.Text, Loc.Get(rowKeys[i]));
                    }
                    Centred("MenuCopyright", bodyFont, 12f, SpaceRtsUi.TextDim, 456f, 16f, Loc.Get("glxy.title.copyright"));
                    break;
                case Screen.Controls:
                    BuildControls();
                    break;
                case Screen.Setup:
                    BuildSetup();
                    defaultRow = 3;
                    break;
                case Screen.Result:
                    BuildResultScreen();
                    break;
                case Screen.Match:
                    if (overlay == Overlay.PauseControls) BuildControls();
                    else if (overlay == Overlay.SurrenderConfirm)
                    {
                        BuildSurrenderConfirm();
                        defaultRow = ConfirmNo;
                    }
                    else if (overlay == Overlay.Cheats) BuildCheatsPage();
                    else BuildPauseMenu();
                    break;
            }

            // Otherwise Selected is set to 0 first, then nextMenuRow if set, else the default row.
            if (!sameMenu || !menu.Select(previous))
            {
                menu.Selected = 0;
                menu.Select(nextMenuRow >= 0 ? nextMenuRow : defaultRow);
            }
            // A pending row applies to one build only.
            nextMenuRow = -1;
            pictureDirty = true;
        }

        private void BuildControls()
        {
            float left = SpaceRtsFrontArt.ControlsPanelX + 20f;
            SpaceRtsUi.Label("ControlsTitle", screenRoot, titleFont, 22f, SpaceRtsUi.Text, TextAlignmentOptions.Center,
                left, 110f, 488f, 26f, Loc.Get("glxy.controls.title"));
            // Eleven lines reach y 364; Back sits at 412.
            for (int i = 0; i < ControlsLineKeys.Length; i++)
            {
                SpaceRtsUi.Label("ControlsLine" + i, screenRoot, bodyFont, 14f, SpaceRtsUi.Text, TextAlignmentOptions.Left,
                    left, 144 + i * 22, 488f, 20f, Loc.Get(ControlsLineKeys[i]));
            }

            // Back is this page's only menu row, so any activation on it goes back.
            menu.Add(SpaceRtsFrontArt.ControlsBackX, 412, 128, 28, false, true);
            RowLabel("ControlsBack", SpaceRtsFrontArt.ControlsBackX, 412f, 128f, 28f, TextAlignmentOptions.Center,
                SpaceRtsUi.Text, Loc.Get("glxy.menu.back"));
        }

        private void BuildSetup()
        {
            Centred("SetupTitle", titleFont, 24f, SpaceRtsUi.Text, 24f, 28f, Loc.Get("glxy.setup.title"));

            string[] labelKeys = { "glxy.setup.faction", "glxy.setup.map", "glxy.setup.difficulty" };
            // values, labelKeys and locked are indexed by the same row number as the loop.
            string[] values = { FactionName(FactionOf(setupFaction)), MapName(setupMap), DifficultyName(setupDifficulty) };
            bool[] locked = { FactionLocked, MapLocked, DifficultyLocked };
            int x = SpaceRtsFrontArt.SetupRowX;

            for (int i = 0; i < 3; i++)
            {
                int y = SpaceRtsFrontArt.SetupRowTop(i);
                // Value rows at SetupRowTop(0) to SetupRowTop(2), 320 px wide; the first flag is
                // true only for these three rows.
                menu.Add(x, y, 320, 28, true, true);
                RowLabel("SetupLabel" + i, x + 8, y, 112f, 28f, TextAlignmentOptions.Left, SpaceRtsUi.TextDim,
                    Loc.Get(labelKeys[i]));
                // A locked choice uses the locked format and the dim colour.
                string value = locked[i]
                    ? Loc.Format("glxy.setup.locked_value", values[i])
                    : Loc.Format("glxy.menu.value_arrows", values[i]);
                RowLabel("SetupValue" + i, x + 118, y, 180f, 28f, TextAlignmentOptions.Center,
                    locked[i] ? SpaceRtsUi.TextDim : SpaceRtsUi.Text, value);
            }

            // The difficulty note starts 4 px below the difficulty row's bottom, and the faction
            // rule 4 px below the note's 46 px box.
            SpaceRtsUi.Label("SetupDifficultyNote", screenRoot, bodyFont, 12f, SpaceRtsUi.Text, TextAlignmentOptions.Top,
                    x + 8, SpaceRtsFrontArt.SetupRowTop(2) + 28 + 4, 304f, 46f, DifficultyNote(setupDifficulty))
                .textWrappingMode = TextWrappingModes.Normal;
            SpaceRtsUi.Label("SetupFactionRule", screenRoot, bodyFont, 12f, SpaceRtsUi.TextDim, TextAlignmentOptions.Top,
                    x + 8, SpaceRtsFrontArt.SetupRowTop(2) + 28 + 8 + 46, 304f, 34f, FactionRuleLine(FactionOf(setupFaction)))
                .textWrappingMode = TextWrappingModes.Normal;

            int startY = SpaceRtsFrontArt.SetupRowTop(3);
            // Start is added with SetupAllowed as its last flag, and drawn dim while not allowed.
            menu.Add(x, startY, 320, 28, false, SetupAllowed);
            RowLabel("SetupStart", x, startY, 320f, 28f, TextAlignmentOptions.Center,
                SetupAllowed ? SpaceRtsUi.Text : SpaceRtsUi.TextDim, Loc.Get("glxy.setup.start"));

            int backY = SpaceRtsFrontArt.SetupRowTop(4);
            menu.Add(x, backY, 320, 28, false, true);
            RowLabel("SetupBack", x, backY, 320f, 28f, TextAlignmentOptions.Center, SpaceRtsUi.Text, Loc.Get("glxy.menu.back"));

            if (options.Shareware)
            {
                SpaceRtsUi.Label("SetupLockedNote", screenRoot, bodyFont, 12f, SpaceRtsUi.Message, TextAlignmentOptions.Center,
                    x, 390f, 320f, 18f, Loc.Get("glxy.setup.locked_note"));
            }

            float rightX = SpaceRtsFrontArt.SetupRightX + 8f;
            float mapY = 284f;
            SpaceRtsUi.Label("SetupMapName", screenRoot, bodyFont, 16f, SpaceRtsUi.Text, TextAlignmentOptions.Center,
                rightX, mapY, 216f, 20f, MapName(setupMap));
            // The opponent faction follows the same rule as StartFromSetup.
            var opponent = FactionOf(setupFaction) != SpaceRtsFaction.Thalassin
                ? SpaceRtsFaction.Thalassin : SpaceRtsFaction.Veiled;
            SpaceRtsUi.Label("SetupOpponent", screenRoot, bodyFont, 13f, SpaceRtsUi.TextDim, TextAlignmentOptions.Center,
                rightX, mapY + 20f, 216f, 18f, Loc.Format("glxy.setup.opponent", FactionName(opponent)));

            // The host's pre-match prize line sits at y 436; RefreshPrizeLine keeps it current.
            PrizeLabel(SafeLine(options.PreMatchPrizeLine), 0f, 436f, SpaceRtsUi.GridWidth);
        }

        private void BuildPauseMenu()
        {
            PauseTitle(Loc.Get("glxy.pause.title"));
            // Whether Cheats is listed is decided at each rebuild, and PauseRows and SurrenderRow
            // follow it.
            cheatsListed = cheats is not null && cheats.Unlocked;
            string[] rowKeys = cheatsListed
                ? new[] { "glxy.pause.resume", "glxy.menu.controls", "licences.cheats.menu", "glxy.pause.surrender" }
                : new[] { "glxy.pause.resume", "glxy.menu.controls", "glxy.pause.surrender" };
            for (int i = 0; i < PauseRows; i++) PauseRow(i, Loc.Get(rowKeys[i]));

            // The goal text sits 2 px under the last row's slot: y 282 with three rows, 318 with
            // four.
            SpaceRtsUi.Label("PauseGoal", screenRoot, bodyFont, 12f, SpaceRtsUi.TextDim, TextAlignmentOptions.Top,
                    SpaceRtsFrontArt.PausePanelX + 12f, 172 + PauseRows * 36 + 2f, 216f, 48f, Loc.Get("glxy.goal.line"))
                .textWrappingMode = TextWrappingModes.Normal;
        }

        private void BuildSurrenderConfirm()
        {
            PauseTitle(Loc.Get("glxy.pause.confirm"));
            // Yes on row 0 at y 172, No on row 1 at y 208.
            PauseRow(ConfirmYes, Loc.Get("glxy.pause.confirm_yes"));
            PauseRow(ConfirmNo, Loc.Get("glxy.pause.confirm_no"));
            SpaceRtsUi.Label("ConfirmNote", screenRoot, bodyFont, 12f, SpaceRtsUi.TextDim, TextAlignmentOptions.Center,
                SpaceRtsFrontArt.PausePanelX + 8f, 250f, 224f, 18f, Loc.Get("glxy.pause.confirm_note"));
        }

        private void PauseTitle(string text)
        {
            SpaceRtsUi.Label("PauseTitle", screenRoot, titleFont, 20f, SpaceRtsUi.Text, TextAlignmentOptions.Center,
                SpaceRtsFrontArt.PausePanelX + 8f, 140f, 224f, 26f, text);
        }

        private void PauseRow(int index, string text)
        {
            // Rows 36 px apart from y 172: 172, 208, 244 and 280.
            int y = 172 + index * 36;
            menu.Add(SpaceRtsFrontArt.PauseRowX, y, 200, 28, false, true);
            RowLabel("PauseRow" + index, SpaceRtsFrontArt.PauseRowX, y, 200f, 28f, TextAlignmentOptions.Center,
                SpaceRtsUi.Text, text);
        }

        private void BuildResultScreen()
        {
            var result = lastResult;
            // No result reads as a draw; a loss by surrender has its own title.
            string titleKey = result is null || result.Draw ? "glxy.result.draw"
                : result.HumanWon ? "glxy.result.victory"
                : result.Surrendered ? "glxy.result.surrendered"
                : "glxy.result.defeat";
            // Only a real loss, not a draw or missing result, gets the accent colour.
            bool lost = result is not null && !result.Draw && !result.HumanWon;
            Centred("ResultTitle", titleFont, 30f, lost ? SpaceRtsUi.Accent : SpaceRtsUi.Text, 18f, 36f, Loc.Get(titleKey));
            Centred("ResultTime", bodyFont, 16f, SpaceRtsUi.TextDim, 60f, 20f,
                Loc.Format("glxy.result.time", Clock(result is not null ? result.ClockSeconds : 0)));

            // In a mirror match the faction names cannot tell the players apart.
            bool mirror = result is not null && result.Players.Length > 1
                && result.Players[0].Faction == result.Players[1].Faction;
            // The winner is named by faction, or as you or opponent in a mirror match; an
            // out-of-range winner gives the no-winner line.
            string winner = result is not null && result.Winner >= 0 && result.Winner < result.Players.Length
                ? Loc.Format("glxy.result.winner", mirror
                    ? Loc.Get(result.Winner == result.HumanPlayer ? "glxy.result.you" : "glxy.result.opponent")
                    : FactionName(result.Players[result.Winner].Faction))
                : Loc.Get("glxy.result.no_winner");
            SpaceRtsUi.Label("ResultWinner", screenRoot, bodyFont, 14f, SpaceRtsUi.Text, TextAlignmentOptions.Center,
                SpaceRtsFrontArt.ResultLeftX + 8f, 332f, 176f, 20f, winner);

            SpaceRtsUi.Label("ResultYou", screenRoot, bodyFont, 14f, SpaceRtsUi.TextDim, TextAlignmentOptions.Center,
                SpaceRtsFrontArt.ResultYouX, 108f, 76f, 20f, Loc.Get("glxy.result.you"));
            SpaceRtsUi.Label("ResultOpponent", screenRoot, bodyFont, 14f, SpaceRtsUi.TextDim, TextAlignmentOptions.Center,
                SpaceRtsFrontArt.ResultOpponentX, 108f, 76f, 20f, Loc.Get("glxy.result.opponent"));

            if (result is not null)
            {
                // The human's index is clamped into the array; the opponent is the other one of
                // players 0 and 1.
                var you = result.Players[Mathf.Clamp(result.HumanPlayer, 0, result.Players.Length - 1)];
                var them = result.Players[result.HumanPlayer != 0 ? 0 : 1];
                float statX = SpaceRtsFrontArt.ResultRightX + 16f;
                float statW = SpaceRtsFrontArt.ResultYouX - statX - 8f;
                for (int i = 0; i < StatKeys.Length; i++)
                {
                    // Stat rows 30 px apart from y 143.
                    float y = 140 + i * 30 + 3f;
                    SpaceRtsUi.Label("Stat" + i, screenRoot, bodyFont, 16f, SpaceRtsUi.Text, TextAlignmentOptions.Left,
                        statX, y, statW, 20f, Loc.Get(StatKeys[i]));
                    SpaceRtsUi.Label("StatYou" + i, screenRoot, bodyFont, 16f, SpaceRtsUi.Text, TextAlignmentOptions.Center,
                        SpaceRtsFrontArt.ResultYouX, y, 76f, 20f, RegionalFormat.FormatInteger(Stat(in you, i), true, null));
                    SpaceRtsUi.Label("StatOpponent" + i, screenRoot, bodyFont, 16f, SpaceRtsUi.Text, TextAlignmentOptions.Center,
                        SpaceRtsFrontArt.ResultOpponentX, y, 76f, 20f, RegionalFormat.FormatInteger(Stat(in them, i), true, null));
                }
            }

            // Prize line at y 396, cheats line at 414, then Continue at 428, the screen's only
            // menu row.
            PrizeLabel(FinalPrizeText(), 0f, 396f, SpaceRtsUi.GridWidth);
            CheatsUsedLine();
            ContinueRow();
        }

        private static int Stat(in SpaceRtsPlayerResult p, int index)
        {
            switch (index)
            {
                case 0: return p.UnitsBuilt;
                case 1: return p.UnitsLost;
                case 2: return p.BuildingsBuilt;
                case 3: return p.BuildingsLost;
                case 4: return p.UnitsKilled;
                case 5: return p.BuildingsKilled;
                case 6: return p.CrystalsMined;
                default: return p.CrystalsSpent;
            }
        }

        private static string Clock(int seconds)
        {
            seconds = Math.Max(0, seconds);
            // 125 seconds gives 2:05; a negative value clamps to 0:00; the invariant culture keeps
            // the format fixed.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", seconds / 60, seconds % 60);
        }

        private void ContinueRow()
        {
            menu.Add(SpaceRtsFrontArt.ContinueX, 428, 128, 28, false, true);
            RowLabel("Continue", SpaceRtsFrontArt.ContinueX, 428f, 128f, 28f, TextAlignmentOptions.Center,
                SpaceRtsUi.Text, Loc.Get("glxy.result.continue"));
        }

        private TextMeshProUGUI Centred(string name, TMP_FontAsset font, float size, Color32 colour, float y,
            float height, string text)
        {
            return SpaceRtsUi.Label(name, screenRoot, font, size, colour, TextAlignmentOptions.Center,
                0f, y, SpaceRtsUi.GridWidth, height, text);
        }

        private void RowLabel(string name, float x, float y, float width, float height,
            TextAlignmentOptions alignment, Color32 colour, string text)
        {
            // Text is inset 4 px left and right and 3 px top and bottom within the row box.
            SpaceRtsUi.Label(name, screenRoot, bodyFont, 16f, colour, alignment, x + 4f, y + 3f, width - 8f, height - 6f, text);
        }

        private static string FactionName(SpaceRtsFaction faction)
        {
            return Loc.Get(faction == SpaceRtsFaction.Veiled ? "glxy.faction.veiled" : "glxy.faction.thalassin");
        }

        private static string FactionRuleLine(SpaceRtsFaction faction)
        {
            // Each faction's rule text gets two fixed numbers formatted through RegionalFormat.
            if (faction == SpaceRtsFaction.Veiled)
            {
                return Loc.Format("glxy.faction.veiled.rule",
                    RegionalFormat.FormatInteger(8L, true, null), RegionalFormat.FormatInteger(5L, true, null));
            }
            return Loc.Format("glxy.faction.thalassin.rule",
                RegionalFormat.FormatInteger(5L, true, null), RegionalFormat.FormatInteger(2L, true, null));
        }

        private static string MapName(int index)
        {
            // 0 and any out-of-range index give the first map's name.
            switch (index)
            {
                case 1: return Loc.Get("glxy.map.farside");
                case 2: return Loc.Get("glxy.map.splinter");
                default: return Loc.Get("glxy.map.meridian");
            }
        }

        private static string DifficultyNote(int difficulty)
        {
            switch (difficulty)
            {
                // Easy's note includes the human's start bonus from the AI's table.
                case 0: return Loc.Format("glxy.setup.note_easy", SpaceRtsAi.HumanStartBonus(SpaceRtsAiDifficulty.Easy));
                case 2: return Loc.Get("glxy.setup.note_hard");
                default: return Loc.Get("glxy.setup.note_normal");
            }
        }

        private static string DifficultyName(int difficulty)
        {
            switch (difficulty)
            {
                case 0: return Loc.Get("glxy.difficulty.easy");
                case 2: return Loc.Get("glxy.difficulty.hard");
                default: return Loc.Get("glxy.difficulty.normal");
            }
        }

        /// <summary>The faction whose emblem the result screen shows: the winner's, else the human's.</summary>
        private SpaceRtsFaction ResultEmblem()
        {
            var result = lastResult;
            // Before any result: the chosen human faction, or Thalassin with no settings.
            if (result is null) return settings is null ? SpaceRtsFaction.Thalassin : settings.HumanFaction;

            // A winner in range gives its faction; otherwise the clamped human player's.
            int index = result.Winner >= 0 && result.Winner < result.Players.Length
                ? result.Winner
                : Mathf.Clamp(result.HumanPlayer, 0, result.Players.Length - 1);
            return result.Players[index].Faction;
        }

        private void UpdateFrontPicture()
        {
            // Front screens repaint only when dirty, not every frame.
            if (!pictureDirty || frameTexture == null) return;
            pictureDirty = false;
            blitter ??= new SpaceRtsBlitter();

            switch (screen)
            {
                case Screen.Boot:
                    SpaceRtsFrontArt.DrawBoot(blitter);
                    break;
                case Screen.Title:
                    SpaceRtsFrontArt.DrawTitle(blitter);
                    break;
                case Screen.MainMenu:
                    SpaceRtsFrontArt.DrawMainMenu(blitter, MainRowCount, menu.Selected);
                    break;
                case Screen.Controls:
                    SpaceRtsFrontArt.DrawControls(blitter);
                    break;
                case Screen.Setup:
                    SpaceRtsFrontArt.DrawSetup(blitter, menu.Selected, setupMap, FactionOf(setupFaction),
                        FactionLocked, MapLocked, DifficultyLocked, SetupAllowed);
                    break;
                case Screen.Result:
                    SpaceRtsFrontArt.DrawResult(blitter, ResultEmblem(), menu.Selected == 0);
                    break;
            }

            // The title passes its own palette where the other screens pass 0.
            if (screen == Screen.Title) blitter.ToColor32(uploadBuffer, SpaceRtsFrontArt.TitlePalette(), true);
            else blitter.ToColor32(uploadBuffer, 0, true);
            // The whole buffer is uploaded without mipmaps.
            frameTexture.SetPixels32(uploadBuffer);
            frameTexture.Apply(updateMipmaps: false);
        }

        private void DrawOverlayPicture()
        {
            switch (overlay)
            {
                case Overlay.Pause:
                    // The Pause panel art gets the current row count, 3 or 4.
                    SpaceRtsFrontArt.DrawPauseMenu(blitter, PauseRows, menu.Selected);
                    return;
                case Overlay.SurrenderConfirm:
                    SpaceRtsFrontArt.DrawPauseMenu(blitter, ConfirmRowCount, menu.Selected);
                    return;
                case Overlay.PauseControls:
                    SpaceRtsFrontArt.DrawControlsPanel(blitter);
                    return;
                case Overlay.Cheats:
                    // The Cheats page has one row, so Selected 0 is Back.
                    SpaceRtsFrontArt.DrawCheatsPage(blitter, menu.Selected == 0);
                    return;
            }
        }

        private void UpdatePicture(float dt)
        {
            if (screen != Screen.Match)
            {
                UpdateFrontPicture();
                return;
            }

            // No world to paint, or no texture left to paint into.
            if (simView is null || frameTexture == null) return;

            pictureTimer += dt;

            // The live world repaints at a fixed rate; behind an overlay it repaints only when dirty,
            // darkened under the overlay's panel.
            bool liveWorld = screen == Screen.Match && overlay == Overlay.None;
            // Live: wait until 1/30 s has passed. Behind an overlay: paint only when dirty.
            if (liveWorld ? pictureTimer < PictureInterval : !pictureDirty) return;
            // The modulo keeps the leftover phase instead of zeroing it.
            pictureTimer %= PictureInterval;
            pictureDirty = false;

            // Skew is the fraction of the next tick already elapsed, 0 to 256: an accumulator of
            // 0.025 is half a tick, 128. A finished match or an overlay paints the full 256.
            int skew = sim.MatchOver || !liveWorld
                ? 256
                : Mathf.Clamp((int)(accumulator / TickSeconds * 256f), 0, 256);

            simView.Update(skew / 256f);
            commander.ApplyToScene();
            sceneRenderer.Render(simView.Scene, blitter);
            commander.DrawOverlay(blitter, simView.Scene.Tick);
            if (liveWorld && menuButtonHeld) SpaceRtsConsole.DrawMenuButton(blitter, true);
            if (liveWorld) DrawNotes();
            // Behind an overlay the whole frame is darkened, then the panel is drawn on top.
            if (!liveWorld)
            {
                blitter.DarkenRect(0, 0, SpaceRtsBlitter.Width, 480);
                DrawOverlayPicture();
            }

            // The scene tick goes to the colour conversion along with the buffer.
            blitter.ToColor32(uploadBuffer, simView.Scene.Tick, true);
            frameTexture.SetPixels32(uploadBuffer);
            frameTexture.Apply(updateMipmaps: false);
        }

        // --------------------------------------------------------------------------------------
        // Debug seams for the Editor tests
        // --------------------------------------------------------------------------------------

        /// <summary>Fixed map seed for reproducible tests. 0 = random-ish per match.</summary>
        internal int DebugSeed { get; set; }

        /// <summary>Sim ticks per frame multiplier. Each tick is exactly 0.05s, so a larger value simulates faster.</summary>
        internal int DebugStepMultiplier { get; set; } = 1;

        internal SpaceRtsKeys DebugKeys => keys;
        internal SpaceRtsCommander DebugCommander => commander;
        internal SpaceRtsSim DebugSim => sim;
        internal SpaceRtsAi DebugAi => ai;
        internal SpaceRtsMatchResult DebugLastResult => lastResult;

        /// <summary>The prize line the host awarded for the last match, or null.</summary>
        internal string DebugPrizeLine => lastPrizeLine;

        internal int DebugTick => sim is null ? -1 : sim.CurrentTick;
        internal int DebugSelectionCount => commander is null ? 0 : commander.SelectionCount;
        internal int DebugCameraX => simView is null ? 0 : simView.Scene.CameraX;
        internal int DebugCameraY => simView is null ? 0 : simView.Scene.CameraY;
        /// <summary>
        /// Empty with no commander; otherwise the commander's last order kind, its result and its
        /// serial.
        /// </summary>
        internal string DebugLastCommand => commander is null
            ? string.Empty
            : commander.LastCommandKind + "/" + commander.LastCommandResult + "#" + commander.CommandSerial;
        internal bool DebugMessageVisible => messageLabel != null && messageLabel.enabled;
        internal string DebugSelectionName => nameLabel != null && nameLabel.enabled ? nameLabel.text : null;
        internal string DebugMenuButtonText => menuButtonLabel != null && menuButtonLabel.enabled
            ? menuButtonLabel.text : null;
        internal bool DebugMenuButtonHeld => menuButtonHeld;
        internal SpaceRtsSoundBoard DebugSoundBoard => soundBoard;

        /// <summary>Replaces the sound hook, for tests that observe what the match hears.</summary>
        internal void DebugSetSoundHook(ISpaceRtsSoundHook hook)
        {
            // Null restores the silent hook; an existing commander gets the new hook too.
            sounds = hook ?? SpaceRtsSilentSounds.Instance;
            commander?.SetSoundHook(sounds);
        }
        internal string DebugTooltipText => tooltipLabel != null && tooltipLabel.enabled ? tooltipLabel.text : null;
        internal string DebugGoalText => goalLabel != null && goalLabel.enabled ? goalLabel.text : null;
        internal string DebugDescriptionText => descriptionLabel != null && descriptionLabel.enabled
            ? descriptionLabel.text : null;
        internal SpaceRtsHint DebugHint => hints.Current;
        /// <summary>
        /// The overlay's name when one is up in a match, otherwise the screen's.
        /// </summary>
        internal string DebugScreenName => screen == Screen.Match && overlay != Overlay.None
            ? overlay.ToString() : screen.ToString();
        /// <summary>
        /// The live sim's clock, else the last result's, else -1.
        /// </summary>
        internal int DebugElapsedSeconds => sim is not null ? sim.ElapsedSeconds
            : lastResult is not null ? lastResult.ClockSeconds : -1;

        internal int DebugMenuRow => !MenuActive || menu.Count <= 0 ? -1 : menu.Selected;
        internal int DebugMenuRowCount => MenuActive ? menu.Count : 0;

        /// <summary>
        /// Fails off a menu, or for a row the menu refuses; a success marks the picture for a
        /// repaint.
        /// </summary>
        internal bool DebugSelectMenuRow(int row)
        {
            if (!MenuActive || !menu.Select(row)) return false;
            pictureDirty = true;
            return true;
        }

        /// <summary>
        /// Faction, map id, difficulty, then true when Start would be refused.
        /// </summary>
        internal string DebugSetup => FactionOf(setupFaction) + "/" + SpaceRtsMaps.IdOf(setupMap) + "/"
            + (SpaceRtsAiDifficulty)setupDifficulty + "/" + !SetupAllowed;

        internal SpaceRtsSkirmishSettings DebugSettings => settings;

        /// <summary>One simulation tick, finishing the match the way the frame loop would - which is the
        /// path that awards the prize.</summary>
        private bool DebugTickToEnd()
        {
            // The same order as StepSim: one tick, then FinishMatch if it ended the match.
            TickOnce();
            if (!sim.MatchOver) return false;
            FinishMatch();
            return true;
        }

        /// <summary>
        /// Values must stay below 8 for MenuId to stay distinct.
        /// </summary>
        private enum Overlay
        {
            None = 0,
            Pause = 1,
            PauseControls = 2,
            SurrenderConfirm = 3,
            Cheats = 4,
        }

        /// <summary>
        /// Match is 0, and the front-end screens are Boot (2) and later; MenuId multiplies these
        /// values by 8.
        /// </summary>
        private enum Screen
        {
            Match = 0,
            Result = 1,
            Boot = 2,
            Title = 3,
            MainMenu = 4,
            Controls = 5,
            Setup = 6,
        }
    }
}
