/*
 * Hosts at most one licence mini-game at a time inside a caller-supplied RectTransform, picking
 * its opener from a title-key table after checking ownership and any research feature the title
 * needs. TryOpen builds the game through its factory, subscribes to its Closed event and applies
 * the current pause state. Pause, Resume and SetSuspended feed two flags into ApplyPause, which
 * pauses or resumes the game and ducks cafe sound only while the game is actually running. Close,
 * the game's own Closed event, or Unity destroying the game object all empty the single game slot
 * and restore cafe sound. The per-title openers wire prize callbacks into each game's launch
 * options and keep the last award in closure state, so pre-match and final prize lines can be
 * rebuilt at any time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class LicenceGameHost
    {
        /// <summary>
        /// Prize-service key for the Dunk98 view opened under the CALDARA title. Cooldowns and
        /// awards for that game are tracked under this string, not under the title key.
        /// </summary>
        private const string Dunk98PrizeKey = "Caldara";
        private const string GlxyPrizeKey = "Glxy";
        private const string KingsPrizeKey = "Kings";
        /// <summary>
        /// Cafe sound volume factor while a game is running and visible; SetCafeSoundDuck passes 1
        /// to restore full volume.
        /// </summary>
        private const float CafeSoundDuckedFactor = 0.5f;
        /// <summary>
        /// Title key to opener. Lookups are ordinal, so keys must match exactly, including case.
        /// Every opener returns null on failure, which TryOpen treats as a refusal. The NETVOYAGER4
        /// opener ignores edition and prizes and only needs the area.
        /// </summary>
        private static readonly Dictionary<string, GameFactory> Games =
            new Dictionary<string, GameFactory>(StringComparer.Ordinal)
            {
                { "CALDARA", OpenCaldara },
                { "GLXY", OpenGlxy },
                { "FATALFIGHT", OpenFatalFight },
                { "KINGS", OpenKings },
                { "CORE", (area, edition, prizes) => Shooter98GameHostGlue.Open(area, edition, prizes, new CoreGameDefinition()) },
                { "FLAW", (area, edition, prizes) => Shooter98GameHostGlue.Open(area, edition, prizes, new FlawGameDefinition()) },
                { "HELL", (area, edition, prizes) => Shooter98GameHostGlue.Open(area, edition, prizes, new HellGameDefinition()) },
                { "PARTWAY", (area, edition, prizes) => Shooter98GameHostGlue.Open(area, edition, prizes, new PartWayGameDefinition()) },
                { "RPM", (area, edition, prizes) => RpmGameHostGlue.Open(area, edition, prizes) },
                { "LIGA98", (area, edition, prizes) => Liga98GameHostGlue.Open(area, edition, prizes) },
                { "NETVOYAGER4", (area, edition, prizes) => WebHomepageView.CreateAndOpen(area) },
            };
        // A licence whose opener needs research beyond plain ownership lists its required feature id
        // here.
        private static readonly Dictionary<string, string> RequiredFeatures =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "NETVOYAGER4", "WebHomepage" },
            };
        /// <summary>
        /// Titles whose primary window action is not "play". Titles missing here fall back to
        /// PlayLabelKey.
        /// </summary>
        private static readonly Dictionary<string, string> OpenLabelKeys =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "NETVOYAGER4", "licences.window.open" },
            };
        public const string PlayLabelKey = "licences.window.play";
        /// <summary>
        /// The single hosted game. Read it through LiveGame so that a destroyed Unity object is
        /// noticed and cleared first.
        /// </summary>
        private ILicenceGame game;
        /// <summary>
        /// Set by Pause and cleared by Resume. It is independent of suspended, and the game runs
        /// only while both are false.
        /// </summary>
        private bool panelHidden;
        private bool suspended;
        /// <summary>
        /// Frame on which the last game closed. The starting value of -1 never equals
        /// Time.frameCount, so TryHandleEscape cannot match it before any close.
        /// </summary>
        private int closedFrame = -1;

        public event Action Closed;

        public bool IsOpen
        {
            // Goes through LiveGame, so a game object destroyed by Unity reports as closed.
            get { return LiveGame != null; }
        }

        public bool WantsKeyboard
        {
            // The LiveGame check comes first because it can null the field; only after that is
            // game safe to dereference.
            get { return LiveGame != null && game.WantsKeyboard; }
        }

        internal ILicenceGame DebugGame
        {
            get { return LiveGame; }
        }

        /// <summary>
        /// Unity overloads == so that a destroyed object compares equal to null while the reference
        /// itself is still set. Such a game is dropped and cafe sound is restored. This path does
        /// not raise Closed and does not set closedFrame.
        /// </summary>
        private ILicenceGame LiveGame
        {
            get
            {
                UnityEngine.Object unityGame = game as UnityEngine.Object;
                if (!ReferenceEquals(unityGame, null) && unityGame == null)
                {
                    game = null;
                    SetCafeSoundDuck(false);
                }

                return game;
            }
        }

        public static bool HasGame(string titleKey)
        {
            // Null or empty keys are rejected before the lookup, because Dictionary throws on a
            // null key.
            return !string.IsNullOrEmpty(titleKey) && Games.ContainsKey(titleKey);
        }

        /// <summary>The window launch rule: an owned game opener needing no feature (or whose
        /// required feature is unlocked). The host uses the same rule to refuse an open.</summary>
        public static bool CanOpen(string titleKey, int ownedEdition, ResearchService research)
        {
            // An edition of 0 or less means the title is not owned. Any edition of 1 or more
            // passes; the openers treat edition 1 as shareware.
            return ownedEdition > 0 && HasGame(titleKey) && IsFeatureUnlocked(titleKey, research);
        }

        /// <summary>The window's primary action label: games launch by default, and titles whose opener
        /// points somewhere else (NetVoyager 4 browses) override the key.</summary>
        public static string GetOpenLabelKey(string titleKey)
        {
            string key;
            return string.IsNullOrEmpty(titleKey) || !OpenLabelKeys.TryGetValue(titleKey, out key)
                ? PlayLabelKey
                : key;
        }

        /// <summary>
        /// Titles with no RequiredFeatures entry always pass. A title that has an entry fails when
        /// research is null, so callers must pass a ResearchService to open NETVOYAGER4.
        /// </summary>
        private static bool IsFeatureUnlocked(string titleKey, ResearchService research)
        {
            string feature;
            return string.IsNullOrEmpty(titleKey)
                || !RequiredFeatures.TryGetValue(titleKey, out feature)
                || research != null && research.IsGameFeatureUnlocked(feature);
        }

        public bool TryOpen(
            string titleKey,
            RectTransform area,
            int ownedEdition,
            LicenceGamePrizeService prizes,
            ResearchService research = null)
        {
            // Refuses while another game is still live, so opening never replaces or stacks games.
            // These checks repeat CanOpen and add a null area and a busy host as extra refusal
            // cases.
            if (LiveGame != null ||
                area == null ||
                ownedEdition <= 0 ||
                !HasGame(titleKey) ||
                !IsFeatureUnlocked(titleKey, research))
            {
                return false;
            }

            // The factory is looked up by the validated key. Openers catch their own exceptions
            // and return null instead of throwing.
            game = Games[titleKey](area, ownedEdition, prizes);
            if (game == null)
            {
                return false;
            }

            // Closed is wired only after the factory succeeds, so a failed open leaves no handler
            // behind.
            game.Closed += HandleGameClosed;
            // A game opened while the panel is hidden or the host is suspended starts paused
            // straight away, and cafe sound is ducked only when it will actually run.
            ApplyPause();
            return true;
        }

        public void Pause()
        {
            panelHidden = true;
            ApplyPause();
        }

        public void Resume()
        {
            panelHidden = false;
            ApplyPause();
        }

        /// <summary>
        /// Setting false while already false returns early. Setting true always reaches ApplyPause,
        /// even if suspended was already true, so the pause is applied again to whatever game is
        /// current.
        /// </summary>
        public void SetSuspended(bool value)
        {
            if (suspended == value && !value)
            {
                return;
            }

            suspended = value;
            ApplyPause();
        }

        private void ApplyPause()
        {
            // With no game, cafe sound is forced back to full so that a duck is never left behind.
            ILicenceGame current = LiveGame;
            if (current == null)
            {
                SetCafeSoundDuck(false);
                return;
            }

            // Cafe sound is ducked only while the game runs. Any pause reason restores full volume
            // for as long as the game is paused.
            SetCafeSoundDuck(!panelHidden && !suspended);
            if (panelHidden || suspended)
            {
                current.Pause();
            }
            else
            {
                current.Resume();
            }
        }

        public void ReleaseCafeSoundDuck()
        {
            SetCafeSoundDuck(false);
        }

        /// <summary>
        /// Does nothing when no GameSettingsService exists yet. That makes it callable from
        /// property getters and close paths at any time.
        /// </summary>
        private static void SetCafeSoundDuck(bool ducked)
        {
            if (GameSettingsService.HasInstance)
            {
                GameSettingsService.Instance.SetCafeSoundDuckFactor(
                    ducked ? CafeSoundDuckedFactor : 1f);
            }
        }

        /// <summary>While present, Escape is this host's game-close command and must take priority over
        /// every lower-level Cafe Escape action.</summary>
        public bool TryHandleEscape()
        {
            // The frame check keeps reporting Escape as handled for the rest of the frame in which
            // the game closed. This way the press that closed it is not also passed down to
            // lower-level Cafe Escape actions.
            return closedFrame == Time.frameCount ||
                (LiveGame != null && game.TryHandleEscape());
        }

        public void Close()
        {
            ILicenceGame current = LiveGame;
            if (current == null)
            {
                return;
            }

            // current.Close() may raise the game's Closed event, which runs HandleGameClosed and
            // clears game. The reference check below then skips a second cleanup and a second
            // Closed event.
            current.Close();
            if (ReferenceEquals(game, current))
            {
                HandleGameClosed();
            }
        }

        /// <summary>
        /// This is the shared end-of-game path: it empties the slot, restores cafe sound, stamps
        /// the frame for TryHandleEscape and notifies listeners, in that order.
        /// </summary>
        private void HandleGameClosed()
        {
            game = null;
            SetCafeSoundDuck(false);
            closedFrame = Time.frameCount;
            Closed?.Invoke();
        }

        /// <summary>
        /// Opens the Dunk98 view for CALDARA. Edition 1 runs as shareware, and that flag also feeds
        /// the paid-seconds rule.
        /// </summary>
        private static ILicenceGame OpenCaldara(
            RectTransform area,
            int ownedEdition,
            LicenceGamePrizeService prizes)
        {
            Dunk98GameView view = null;
            try
            {
                view = Dunk98GameView.Create(area);
                if (view == null)
                {
                    return null;
                }

                // The closure holds the last award, so FinalPrizeLine can rebuild the same text
                // after AwardPrize has returned.
                LicenceGamePrizeResult? lastPrize = null;
                bool shareware = ownedEdition == 1;
                view.Open(new Dunk98LaunchOptions
                {
                    Shareware = shareware,
                    PreMatchPrizeLine = () => GetPreMatchPrizeLine(
                        prizes,
                        Dunk98PrizeKey,
                        Dunk98PrizeRule.PaidSeconds(view.UpcomingRegulationMinutes * 60, shareware)),
                    AwardPrize = result =>
                    {
                        // Minutes played arrive as a float and are rounded to whole seconds before
                        // the paid-seconds rule is applied. For example, 7.5 minutes becomes 450
                        // seconds.
                        int regulationSeconds = Mathf.RoundToInt(result.RegulationMinutesPlayed * 60f);
                        lastPrize = AwardPrize(
                            prizes,
                            Dunk98PrizeKey,
                            result.HumanWon,
                            Dunk98PrizeRule.PaidSeconds(regulationSeconds, shareware));
                        return GetFinalPrizeLine(prizes, Dunk98PrizeKey, lastPrize);
                    },
                    FinalPrizeLine = () => GetFinalPrizeLine(prizes, Dunk98PrizeKey, lastPrize)
                });
                return view;
            }
            catch (Exception exception)
            {
                // On any exception the view's GameObject is destroyed so no half-built game stays
                // in the area. The null return makes TryOpen refuse.
                Debug.LogException(exception);
                if (view != null) UnityEngine.Object.Destroy(view.gameObject);
                return null;
            }
        }

        private static ILicenceGame OpenGlxy(
            RectTransform area,
            int ownedEdition,
            LicenceGamePrizeService prizes)
        {
            SpaceRtsGameView view = null;
            try
            {
                view = SpaceRtsGameView.Create(area);
                if (view == null)
                {
                    return null;
                }

                // paidResult holds the last result object that was paid. A repeat AwardPrize call
                // with the same object only rebuilds the line, so one match is never paid twice.
                SpaceRtsMatchResult paidResult = null;
                LicenceGamePrizeResult? lastPrize = null;
                bool surrenderedEarly = false;
                view.Open(new SpaceRtsLaunchOptions
                {
                    Shareware = ownedEdition == 1,
                    PreMatchPrizeLine = () =>
                        GetGlxyPreMatchPrizeLine(prizes, ownedEdition == 1),
                    AwardPrize = result =>
                    {
                        if (result != null && !ReferenceEquals(result, paidResult))
                        {
                            paidResult = result;
                            // Cleared before the rule runs, so an early surrender leaves no
                            // earlier award showing in the final line.
                            lastPrize = null;
                            // GlxyPrizeRule.ShouldPay decides from the surrender flag and elapsed
                            // time. When it says no, nothing is awarded and the final line shows
                            // the early-surrender text instead.
                            surrenderedEarly =
                                !GlxyPrizeRule.ShouldPay(result.Surrendered, result.ElapsedSeconds);
                            if (!surrenderedEarly)
                            {
                                lastPrize = AwardPrize(
                                    prizes,
                                    GlxyPrizeKey,
                                    GlxyPrizeRule.PaysAsWin(
                                        result.HumanWon, result.Surrendered, result.Draw),
                                    GlxyPrizeRule.PaidSeconds(
                                        result.ElapsedSeconds, ownedEdition == 1));
                            }
                        }

                        return GetGlxyFinalPrizeLine(prizes, lastPrize, surrenderedEarly);
                    },
                    FinalPrizeLine = () => GetGlxyFinalPrizeLine(prizes, lastPrize, surrenderedEarly)
                });
                return view;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                if (view != null) UnityEngine.Object.Destroy(view.gameObject);
                return null;
            }
        }

        private static ILicenceGame OpenFatalFight(
            RectTransform area,
            int ownedEdition,
            LicenceGamePrizeService prizes)
        {
            FatalFightGameView view = null;
            try
            {
                view = FatalFightGameView.Create(area);
                if (view == null)
                {
                    return null;
                }

                // Unlike the other openers, AwardPrize here returns a bool telling whether
                // anything was paid. The text comes from FinalPrizeLine and LadderBonusLine.
                FatalFightMatchResult paidResult = null;
                LicenceGamePrizeResult? lastPrize = null;
                LicenceGamePrizeResult? lastLadder = null;
                view.Open(new FatalFightLaunchOptions
                {
                    Shareware = ownedEdition == 1,
                    PreMatchPrizeLine = () => GetFatalFightPreMatchPrizeLine(prizes),
                    AwardPrize = result =>
                    {
                        // A null result, a result already paid, or one FatalFightPrizeRule rejects
                        // returns false before any state changes. lastPrize and lastLadder then
                        // keep their previous values.
                        if (result == null ||
                            ReferenceEquals(result, paidResult) ||
                            !FatalFightPrizeRule.ShouldPay(result))
                        {
                            return false;
                        }

                        paidResult = result;
                        lastPrize = AwardPrize(
                            prizes,
                            "FatalFight",
                            FatalFightPrizeRule.PaysAsWin(result),
                            FatalFightPrizeRule.PaidSeconds(result));

                        // The ladder bonus is a second award under its own key and cooldown, with
                        // a fixed 480 seconds and the result's LadderCheated flag passed through.
                        // Without a prize service it stays null.
                        lastLadder = FatalFightPrizeRule.PaysLadderBonus(result) && prizes != null
                            ? prizes.AwardMatch(
                                "FatalFightLadder",
                                true,
                                480,
                                result.LadderCheated)
                            : (LicenceGamePrizeResult?)null;
                        // Returns true when either the match prize or the ladder bonus paid out.
                        return lastPrize.HasValue && lastPrize.Value.Paid ||
                            lastLadder.HasValue && lastLadder.Value.Paid;
                    },
                    FinalPrizeLine = () => GetFatalFightFinalPrizeLine(prizes, lastPrize),
                    LadderBonusLine = () =>
                    {
                        if (!lastLadder.HasValue)
                        {
                            return null;
                        }

                        if (lastLadder.Value.Paid)
                        {
                            return Loc.Format(
                                "fatalfight.prize.ladder_bonus",
                                BigDoubleFormatter.FormatMoney(lastLadder.Value.Amount));
                        }

                        // A ladder bonus that was not paid shows a countdown only if it is on
                        // cooldown with time left. The cooldown text also appears only when
                        // Loc.GetContent returns content for its key; otherwise no ladder line is
                        // shown.
                        double remaining = lastLadder.Value.OnCooldown && prizes != null
                            ? prizes.GetCooldownRemainingSeconds("FatalFightLadder")
                            : 0d;
                        return remaining > 0d &&
                            Loc.GetContent("fatalfight.prize.ladder_cooldown", null) != null
                                ? Loc.Format(
                                    "fatalfight.prize.ladder_cooldown",
                                    FormatCountdown(remaining))
                                : null;
                    }
                });
                return view;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                if (view != null)
                {
                    UnityEngine.Object.Destroy(view.gameObject);
                }

                return null;
            }
        }

        /// <summary>
        /// The cooldown takes precedence. Otherwise the line previews a 120-second win and loss and
        /// is hidden when the win preview is not above zero.
        /// </summary>
        private static string GetFatalFightPreMatchPrizeLine(LicenceGamePrizeService prizes)
        {
            if (prizes == null)
            {
                return null;
            }

            double remaining = prizes.GetCooldownRemainingSeconds("FatalFight");
            if (remaining > 0d)
            {
                return Loc.Format("fatalfight.prize.cooldown", FormatCountdown(remaining));
            }

            BigDouble prize = prizes.PreviewPrize(true, 120);
            return prize > BigDouble.Zero
                ? Loc.Format(
                    "fatalfight.prize.prematch",
                    BigDoubleFormatter.FormatMoney(prize),
                    BigDoubleFormatter.FormatMoney(prizes.PreviewPrize(false, 120)))
                : null;
        }

        /// <summary>
        /// The result is shown as the paid amount, as a cooldown countdown that is read live from
        /// the service, or as nothing when the result was neither paid nor on cooldown.
        /// </summary>
        private static string GetFatalFightFinalPrizeLine(
            LicenceGamePrizeService prizes,
            LicenceGamePrizeResult? prize)
        {
            if (!prize.HasValue)
            {
                return null;
            }

            LicenceGamePrizeResult result = prize.Value;
            if (result.Paid)
            {
                return Loc.Format(
                    "fatalfight.prize.paid",
                    BigDoubleFormatter.FormatMoney(result.Amount));
            }

            if (!result.OnCooldown || prizes == null)
            {
                return null;
            }

            double remaining = prizes.GetCooldownRemainingSeconds("FatalFight");
            return remaining > 0d
                ? Loc.Format("fatalfight.prize.cooldown", FormatCountdown(remaining))
                : null;
        }

        /// <summary>
        /// Mirrors OpenGlxy, using the Kings prize key and KingsPrizeRule: one payout per result
        /// object, and no award after an early surrender.
        /// </summary>
        private static ILicenceGame OpenKings(
            RectTransform area,
            int ownedEdition,
            LicenceGamePrizeService prizes)
        {
            KingsGameView view = null;
            try
            {
                view = KingsGameView.Create(area);
                if (view == null)
                {
                    return null;
                }

                bool shareware = ownedEdition == 1;
                KingsMatchResult paidResult = null;
                LicenceGamePrizeResult? lastPrize = null;
                bool surrenderedEarly = false;
                view.Open(new KingsLaunchOptions
                {
                    Shareware = shareware,
                    PreMatchPrizeLine = () => GetKingsPreMatchPrizeLine(prizes, shareware),
                    AwardPrize = result =>
                    {
                        if (result != null && !ReferenceEquals(result, paidResult))
                        {
                            paidResult = result;
                            lastPrize = null;
                            surrenderedEarly =
                                !KingsPrizeRule.ShouldPay(result.Surrendered, result.ElapsedSeconds);
                            if (!surrenderedEarly)
                            {
                                lastPrize = AwardPrize(
                                    prizes,
                                    KingsPrizeKey,
                                    KingsPrizeRule.PaysAsWin(
                                        result.HumanWon, result.Surrendered, result.Draw),
                                    KingsPrizeRule.PaidSeconds(result.ElapsedSeconds, shareware));
                            }
                        }

                        return GetKingsFinalPrizeLine(prizes, lastPrize, surrenderedEarly);
                    },
                    FinalPrizeLine = () => GetKingsFinalPrizeLine(prizes, lastPrize, surrenderedEarly)
                });
                return view;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                if (view != null) UnityEngine.Object.Destroy(view.gameObject);
                return null;
            }
        }

        /// <summary>
        /// Previews a 60-second win and loss and adds the rule's maximum paid minutes for this
        /// edition, formatted with the invariant culture.
        /// </summary>
        private static string GetKingsPreMatchPrizeLine(LicenceGamePrizeService prizes, bool shareware)
        {
            if (prizes == null)
            {
                return null;
            }

            double remaining = prizes.GetCooldownRemainingSeconds(KingsPrizeKey);
            if (remaining > 0d)
            {
                return Loc.Format("kings.prize.cooldown", FormatCountdown(remaining));
            }

            BigDouble prize = prizes.PreviewPrize(true, 60);
            return prize > BigDouble.Zero
                ? Loc.Format(
                    "kings.prize.prematch",
                    BigDoubleFormatter.FormatMoney(prize),
                    BigDoubleFormatter.FormatMoney(prizes.PreviewPrize(false, 60)),
                    KingsPrizeRule.MaxPaidMinutesFor(shareware)
                        .ToString(CultureInfo.InvariantCulture))
                : null;
        }

        /// <summary>
        /// The early-surrender text takes precedence over any award state. After that, the order is
        /// paid amount, then live cooldown countdown, then null.
        /// </summary>
        private static string GetKingsFinalPrizeLine(
            LicenceGamePrizeService prizes,
            LicenceGamePrizeResult? prize,
            bool surrenderedEarly)
        {
            if (surrenderedEarly)
            {
                return Loc.Format(
                    "kings.prize.surrendered_early",
                    3.ToString(CultureInfo.InvariantCulture));
            }

            if (!prize.HasValue)
            {
                return null;
            }

            LicenceGamePrizeResult result = prize.Value;
            if (result.Paid)
            {
                return Loc.Format("kings.prize.paid", BigDoubleFormatter.FormatMoney(result.Amount));
            }

            if (!result.OnCooldown || prizes == null)
            {
                return null;
            }

            double remaining = prizes.GetCooldownRemainingSeconds(KingsPrizeKey);
            return remaining > 0d
                ? Loc.Format("kings.prize.cooldown", FormatCountdown(remaining))
                : null;
        }

        /// <summary>
        /// Same layout as the Kings pre-match line, with a 60-second preview under the Glxy prize
        /// key and the Glxy maximum paid minutes.
        /// </summary>
        private static string GetGlxyPreMatchPrizeLine(
            LicenceGamePrizeService prizes,
            bool shareware)
        {
            if (prizes == null)
            {
                return null;
            }

            double remaining = prizes.GetCooldownRemainingSeconds(GlxyPrizeKey);
            if (remaining > 0d)
            {
                return Loc.Format("glxy.prize.cooldown", FormatCountdown(remaining));
            }

            int requestedSeconds = 60;
            BigDouble prize = prizes.PreviewPrize(true, requestedSeconds);
            return prize > BigDouble.Zero
                ? Loc.Format(
                    "glxy.prize.prematch",
                    BigDoubleFormatter.FormatMoney(prize),
                    BigDoubleFormatter.FormatMoney(prizes.PreviewPrize(false, requestedSeconds)),
                    GlxyPrizeRule.MaxPaidMinutesFor(shareware)
                        .ToString(CultureInfo.InvariantCulture))
                : null;
        }

        /// <summary>
        /// Same precedence as the Kings final line: early surrender first, then paid amount, then
        /// live cooldown, otherwise null.
        /// </summary>
        private static string GetGlxyFinalPrizeLine(
            LicenceGamePrizeService prizes,
            LicenceGamePrizeResult? prize,
            bool surrenderedEarly)
        {
            if (surrenderedEarly)
            {
                return Loc.Format(
                    "glxy.prize.surrendered_early",
                    3.ToString(CultureInfo.InvariantCulture));
            }

            if (!prize.HasValue)
            {
                return null;
            }

            LicenceGamePrizeResult result = prize.Value;
            if (result.Paid)
            {
                return Loc.Format(
                    "glxy.prize.paid",
                    BigDoubleFormatter.FormatMoney(result.Amount));
            }

            if (!result.OnCooldown || prizes == null)
            {
                return null;
            }

            double remaining = prizes.GetCooldownRemainingSeconds(GlxyPrizeKey);
            return remaining > 0d
                ? Loc.Format("glxy.prize.cooldown", FormatCountdown(remaining))
                : null;
        }

        /// <summary>
        /// Always uses the caldara text keys whatever prizeKey is. Only OpenCaldara calls this and
        /// GetFinalPrizeLine.
        /// </summary>
        private static string GetPreMatchPrizeLine(
            LicenceGamePrizeService prizes,
            string prizeKey,
            int regulationSeconds)
        {
            // The cooldown is looked up under prizeKey. The preview uses the regulation seconds
            // the caller passed, which for Caldara come from the view's upcoming match length.
            if (prizes == null) return null;
            double remaining = prizes.GetCooldownRemainingSeconds(prizeKey);
            if (remaining > 0d) return Loc.Format("caldara.prize.cooldown", FormatCountdown(remaining));
            BigDouble prize = prizes.PreviewPrize(true, regulationSeconds);
            return prize > BigDouble.Zero
                ? Loc.Format(
                    "caldara.prize.prematch",
                    BigDoubleFormatter.FormatMoney(prize),
                    BigDoubleFormatter.FormatMoney(prizes.PreviewPrize(false, regulationSeconds)))
                : null;
        }

        /// <summary>
        /// Returns null when there is no prize service. Every final-line builder reads that as
        /// "nothing to show".
        /// </summary>
        private static LicenceGamePrizeResult? AwardPrize(
            LicenceGamePrizeService prizes,
            string prizeKey,
            bool won,
            int regulationSeconds)
        {
            return prizes == null ? (LicenceGamePrizeResult?)null : prizes.AwardMatch(prizeKey, won, regulationSeconds);
        }

        /// <summary>
        /// The cooldown lookup uses prizeKey, while the text keys are fixed; the result is either
        /// the paid amount or a live countdown.
        /// </summary>
        private static string GetFinalPrizeLine(
            LicenceGamePrizeService prizes,
            string prizeKey,
            LicenceGamePrizeResult? prize)
        {
            if (!prize.HasValue) return null;
            LicenceGamePrizeResult result = prize.Value;
            if (result.Paid) return Loc.Format("caldara.prize.paid", BigDoubleFormatter.FormatMoney(result.Amount));
            if (!result.OnCooldown || prizes == null) return null;
            double remaining = prizes.GetCooldownRemainingSeconds(prizeKey);
            return remaining > 0d ? Loc.Format("caldara.prize.cooldown", FormatCountdown(remaining)) : null;
        }

        /// <summary>
        /// Rounds up to whole seconds, clamps at zero and prints minutes:seconds with two-digit
        /// seconds. For example, 125.2 becomes 126 and then "2:06", a negative value gives "0:00",
        /// and 3600 gives "60:00" because there is no hours field.
        /// </summary>
        internal static string FormatCountdown(double seconds)
        {
            int wholeSeconds = Math.Max(0, (int)Math.Ceiling(seconds));
            return (wholeSeconds / 60).ToString(CultureInfo.InvariantCulture) + ":" +
                (wholeSeconds % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Factory signature shared by every entry in Games. A null return means the game could not
        /// be opened.
        /// </summary>
        private delegate ILicenceGame GameFactory(
            RectTransform area,
            int ownedEdition,
            LicenceGamePrizeService prizes);
    }
}
