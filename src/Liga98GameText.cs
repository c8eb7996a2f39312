/*
 * Maps LIGA 98 game values to text keys and holds every key as a constant. Clubs and their star
 * players are looked up by a zero-based club index into parallel eight-entry arrays. Styles are
 * looked up by their position in Liga98Tables.Styles, and attributes, difficulties and restart
 * types by switch. The index lookups and RestartWord give null when there is no key, while the
 * attribute and difficulty lookups fall back to a default key instead. HostKeys gathers the prize
 * keys and the licence title from the constants further down.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The text keys of the LIGA 98 minigame, and the lookups from game
    /// values to those keys.
    /// </summary>
    public static class Liga98GameText
    {
        // The keys the host itself reports for this game.
        public static readonly string[] HostKeys =
        {
            PrizePaid,
            PrizeCooldown,
            PrizePrematch,
            PrizeNoIncome,
            LicenceTitle
        };

        /// <summary>
        /// Eight entries indexed by club number. ClubCodes and StarNames keep the same order, so
        /// index 3 is the slm club in all three arrays, and reordering one without the others
        /// mislabels clubs.
        /// </summary>
        public static readonly string[] ClubNames =
        {
            "liga98.club.rhv.name", "liga98.club.kby.name", "liga98.club.irv.name",
            "liga98.club.slm.name", "liga98.club.dca.name", "liga98.club.crv.name",
            "liga98.club.tby.name", "liga98.club.ldm.name"
        };

        public static readonly string[] ClubCodes =
        {
            "liga98.club.rhv.code", "liga98.club.kby.code", "liga98.club.irv.code",
            "liga98.club.slm.code", "liga98.club.dca.code", "liga98.club.crv.code",
            "liga98.club.tby.code", "liga98.club.ldm.code"
        };

        /// <summary>
        /// Ordered to match Liga98Tables.Styles position by position. StyleName turns a style into
        /// its index there and reads this array at that index, so reordering either array relabels
        /// styles.
        /// </summary>
        public static readonly string[] StyleNames =
        {
            "liga98.style.wing", "liga98.style.short", "liga98.style.long", "liga98.style.press",
            "liga98.style.shots", "liga98.style.pass_move", "liga98.style.counter", "liga98.style.attack"
        };

        /// <summary>
        /// One star per club, in club order, so StarName(club) reads the same index that
        /// ClubName(club) does.
        /// </summary>
        public static readonly string[] StarNames =
        {
            "liga98.player.rhv_9", "liga98.player.kby_10", "liga98.player.irv_1", "liga98.player.slm_7",
            "liga98.player.dca_4", "liga98.player.crv_10", "liga98.player.tby_11", "liga98.player.ldm_9"
        };

        public static string ClubName(int club)
        {
            // An out-of-range index gives null rather than throwing. With eight clubs, 0 to 7
            // resolve, while -1 or 8 give null.
            if (club < 0 || club >= ClubNames.Length) return null;
            return ClubNames[club];
        }

        public static string StarName(int club)
        {
            // Same bounds rule as ClubName, checked against this array's own length.
            if (club < 0 || club >= StarNames.Length) return null;
            return StarNames[club];
        }

        public static string StyleName(Liga98StyleDef style)
        {
            // A null style skips the search and counts as not found, and Array.IndexOf returns -1
            // for a style it cannot find in Liga98Tables.Styles.
            int index = style != null ? Array.IndexOf(Liga98Tables.Styles, style) : -1;
            // Both bounds are checked, so -1 yields null. A style found at index 8 or beyond also
            // yields null, since StyleNames holds eight keys.
            return index >= 0 && index < StyleNames.Length ? StyleNames[index] : null;
        }

        public static string AttributeName(Liga98Attribute attribute)
        {
            switch (attribute)
            {
                case Liga98Attribute.Pace: return AttributePace;
                case Liga98Attribute.Passing: return AttributePassing;
                case Liga98Attribute.Shooting: return AttributeShooting;
                // Every value not matched above falls through to the keeper key, including a
                // number outside the enum's named members, so this lookup never returns null.
                default: return AttributeKeeper;
            }
        }

        public static string ClubCode(int club)
        {
            // Same bounds rule as ClubName. Any club index that has a name also has a code,
            // because both arrays hold eight entries.
            if (club < 0 || club >= ClubCodes.Length) return null;
            return ClubCodes[club];
        }

        public static string DifficultyName(Liga98Difficulty difficulty)
        {
            switch (difficulty)
            {
                case Liga98Difficulty.Normal: return DifficultyNormal;
                case Liga98Difficulty.Easy: return DifficultyEasy;
                // Any value other than Normal and Easy yields the hard key, so an unexpected
                // difficulty is labelled hard rather than left without text.
                default: return DifficultyHard;
            }
        }

        public static string RestartWord(Liga98RestartType type)
        {
            switch (type)
            {
                case Liga98RestartType.KickOff: return HudKickOff;
                case Liga98RestartType.ThrowIn: return HudThrowIn;
                case Liga98RestartType.Corner: return HudCorner;
                case Liga98RestartType.GoalKick: return HudGoalKick;
                case Liga98RestartType.FreeKick: return HudFreeKick;
                // Unlike the attribute and difficulty lookups, an unlisted restart type yields
                // null, so a caller must handle a missing word.
                default: return null;
            }
        }

        // Keys. The point of a key table: a string never lives twice, and a
        // translation only ever replaces this one file.
        public const string BootPublisher = "liga98.boot.publisher";
        /// <summary>
        /// Each key below follows a screen-then-item pattern under the liga98 prefix, grouped by
        /// the screen it appears on.
        /// </summary>
        public const string BootPresents = "liga98.boot.presents";
        public const string BootNotice = "liga98.boot.notice";

        public const string TitlePressKey = "liga98.title.press_key";
        public const string TitleShareware = "liga98.title.shareware";
        public const string TitleCopyright = "liga98.title.copyright";
        public const string TitleVersion = "liga98.title.version";
        public const string TitleHelp = "liga98.title.help";

        public const string MenuExhibition = "liga98.menu.exhibition";
        public const string MenuControls = "liga98.menu.controls";
        public const string MenuQuit = "liga98.menu.quit";
        public const string MenuHelp = "liga98.menu.help";

        public const string ControlsTitle = "liga98.controls.title";
        public const string ControlsKeyArrows = "liga98.controls.key.arrows";
        public const string ControlsKeyLetter = "liga98.controls.key.letter";
        public const string ControlsKeyConfirm = "liga98.controls.key.confirm";
        public const string ControlsKeyEsc = "liga98.controls.key.esc";
        public const string ControlsActionMove = "liga98.controls.action.move";
        public const string ControlsActionPass = "liga98.controls.action.pass";
        public const string ControlsActionShoot = "liga98.controls.action.shoot";
        public const string ControlsActionSprint = "liga98.controls.action.sprint";
        public const string ControlsActionConfirm = "liga98.controls.action.confirm";
        public const string ControlsActionPause = "liga98.controls.action.pause";
        public const string ControlsTipMarker = "liga98.controls.tip_marker";
        public const string ControlsTipSwitch = "liga98.controls.tip_switch";
        public const string ControlsTipAim = "liga98.controls.tip_aim";

        public const string ControlsHelp = "liga98.controls.help";

        public const string TeamsTitle = "liga98.teams.title";
        public const string TeamsHome = "liga98.teams.home";
        public const string TeamsAway = "liga98.teams.away";
        public const string TeamsVs = "liga98.teams.vs";
        public const string TeamsLocked = "liga98.teams.locked";
        public const string TeamsHelp = "liga98.teams.help";
        public const string TeamsHelpLocked = "liga98.teams.help_locked";
        public const string TeamsStyle = "liga98.teams.style";
        public const string TeamsStar = "liga98.teams.star";

        /// <summary>
        /// Returned by AttributeName, one per attribute. The keeper key also serves as that
        /// method's fallback.
        /// </summary>
        public const string AttributePace = "liga98.teams.attr.pace";
        public const string AttributePassing = "liga98.teams.attr.passing";
        public const string AttributeShooting = "liga98.teams.attr.shooting";
        public const string AttributeKeeper = "liga98.teams.attr.keeper";

        public const string DifficultyTitle = "liga98.difficulty.title";
        /// <summary>
        /// Easy, Normal and Hard are the three keys DifficultyName can return, with Hard doubling
        /// as its default.
        /// </summary>
        public const string DifficultyEasy = "liga98.difficulty.easy";
        public const string DifficultyNormal = "liga98.difficulty.normal";
        public const string DifficultyHard = "liga98.difficulty.hard";
        public const string DifficultyLocked = "liga98.difficulty.locked";
        public const string DifficultyLockedNote = "liga98.difficulty.locked_note";
        public const string DifficultyLength = "liga98.difficulty.length";
        public const string DifficultyHelp = "liga98.difficulty.help";

        public const string HudScore = "liga98.hud.score";
        public const string HudMinute = "liga98.hud.minute";
        public const string HudPower = "liga98.hud.power";
        public const string HudStamina = "liga98.hud.stamina";
        /// <summary>
        /// The five restart keys RestartWord returns, one per named restart type. HudFullTime is
        /// not among them.
        /// </summary>
        public const string HudKickOff = "liga98.hud.kick_off";
        public const string HudThrowIn = "liga98.hud.throw_in";
        public const string HudCorner = "liga98.hud.corner";
        public const string HudGoalKick = "liga98.hud.goal_kick";
        public const string HudFreeKick = "liga98.hud.free_kick";
        public const string HudFullTime = "liga98.hud.full_time";

        public const string GoalTitle = "liga98.goal.title";
        public const string HalfTimeTitle = "liga98.halftime.title";
        public const string HalfTimeHelp = "liga98.halftime.help";

        public const string StatsPossession = "liga98.stats.possession";
        public const string StatsShots = "liga98.stats.shots";
        public const string StatsOnTarget = "liga98.stats.on_target";
        public const string StatsCorners = "liga98.stats.corners";
        public const string StatsPercent = "liga98.stats.percent";
        public const string StatsValue = "liga98.stats.value";

        public const string PauseTitle = "liga98.pause.title";
        public const string PauseResume = "liga98.pause.resume";
        public const string PauseControls = "liga98.pause.controls";
        public const string PauseQuit = "liga98.pause.quit";
        public const string PauseNote = "liga98.pause.note";
        public const string PauseHelp = "liga98.pause.help";

        public const string ResultTitle = "liga98.result.title";
        public const string ResultWin = "liga98.result.win";
        public const string ResultDraw = "liga98.result.draw";
        public const string ResultLoss = "liga98.result.loss";
        public const string ResultHelp = "liga98.result.help";

        /// <summary>
        /// These four prize keys and LicenceTitle are the members of HostKeys. Because they are
        /// constants, HostKeys can name them even though they are declared after it.
        /// </summary>
        public const string PrizePaid = "liga98.prize.paid";
        public const string PrizeCooldown = "liga98.prize.cooldown";
        public const string PrizePrematch = "liga98.prize.prematch";
        public const string PrizeNoIncome = "liga98.prize.no_income";

        public const string SharewareTitle = "liga98.shareware.title";
        public const string SharewareFullVersion = "liga98.shareware.full_version";
        public const string SharewareFeatureClubs = "liga98.shareware.feature_clubs";
        public const string SharewareFeatureHalves = "liga98.shareware.feature_halves";
        public const string SharewareFeatureDifficulty = "liga98.shareware.feature_difficulty";
        public const string SharewareRetail = "liga98.shareware.retail";
        public const string SharewarePressEnter = "liga98.shareware.press_enter";

        /// <summary>
        /// This key sits under a licences prefix rather than liga98, unlike every other key in the
        /// class.
        /// </summary>
        public const string LicenceTitle = "licences.title.liga98";
    }
}
