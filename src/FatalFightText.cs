/*
 * Maps game states to translation keys and carries lines of text as plain data. Game code picks a
 * key constant, or calls one of the lookups that turn a CPU level, an arena index or a fighter id
 * into a key. A scene packs that key with its arguments, slot, anchor, offset and style into a
 * FatalFightLabel, and the view resolves it later. An argument is either another key or text
 * formatted here, so numbers come out the same on every machine. Nothing here keeps state, so the
 * lookups and factories can be called in any order and from anywhere.
 */
using System.Globalization;

namespace InternetCafeIdle
{
    // The translation keys behind every visible word the fighting game draws. Game logic names a
    // key; the view chooses the words.
    public static class FatalFightGameText
    {
        /// <summary>
        /// Each key is a dotted string: the game prefix, then the screen it belongs to, then the
        /// item on that screen.
        /// </summary>
        public const string BootPublisher = "fatalfight.boot.publisher";
        public const string BootPresents = "fatalfight.boot.presents";
        public const string BootNotice = "fatalfight.boot.notice";
        public const string TitleCopyright = "fatalfight.title.copyright";
        public const string TitleVersion = "fatalfight.title.version";
        public const string TitleTagline = "fatalfight.title.tagline";
        public const string TitlePressEnter = "fatalfight.title.press_enter";
        public const string TitleShareware = "fatalfight.title.shareware";
        public const string TitleHelp = "fatalfight.title.help";

        /// <summary>
        /// The main menu's four entries, plus the help line shown under them.
        /// </summary>
        public const string MenuArcade = "fatalfight.menu.arcade";
        public const string MenuVersus = "fatalfight.menu.versus";
        public const string MenuControls = "fatalfight.menu.controls";
        public const string MenuQuit = "fatalfight.menu.quit";
        public const string MenuHelp = "fatalfight.menu.help";

        /// <summary>
        /// Key captions and action captions are separate keys, so a row on the controls screen
        /// takes one of each.
        /// </summary>
        public const string ControlsTitle = "fatalfight.controls.title";
        public const string ControlsKeyArrows = "fatalfight.controls.key.arrows";
        public const string ControlsKeyBack = "fatalfight.controls.key.back";
        public const string ControlsKeyA = "fatalfight.controls.key.a";
        public const string ControlsKeyS = "fatalfight.controls.key.s";
        public const string ControlsKeyZ = "fatalfight.controls.key.z";
        public const string ControlsKeyX = "fatalfight.controls.key.x";
        public const string ControlsKeyEsc = "fatalfight.controls.key.esc";
        public const string ControlsActionMove = "fatalfight.controls.action.move";
        public const string ControlsActionBlock = "fatalfight.controls.action.block";
        public const string ControlsActionLightPunch = "fatalfight.controls.action.light_punch";
        public const string ControlsActionHeavyPunch = "fatalfight.controls.action.heavy_punch";
        public const string ControlsActionLightKick = "fatalfight.controls.action.light_kick";
        public const string ControlsActionHeavyKick = "fatalfight.controls.action.heavy_kick";
        public const string ControlsActionPause = "fatalfight.controls.action.pause";
        public const string ControlsPage = "fatalfight.controls.page";
        public const string ControlsHelp = "fatalfight.controls.help";
        public const string ControlsMovesTitle = "fatalfight.controls.moves_title";
        public const string ControlsThrow = "fatalfight.controls.throw";
        public const string ControlsKeyEnter = "fatalfight.controls.key.enter";
        /// <summary>
        /// The motion keys describe the input motions for the throw and the special moves, not
        /// single keys.
        /// </summary>
        public const string MotionThrow = "fatalfight.motion.throw";
        public const string MotionDownForwardPunch = "fatalfight.motion.down_forward_punch";
        public const string MotionChargeKick = "fatalfight.motion.charge_kick";
        public const string MotionDownBackBackKick = "fatalfight.motion.down_back_back_kick";

        /// <summary>
        /// Keys for the fighter select screen.
        /// </summary>
        public const string SelectTitle = "fatalfight.select.title";
        public const string SelectOpponent = "fatalfight.select.opponent";
        public const string SelectHelp = "fatalfight.select.help";

        /// <summary>
        /// Keys for the screen shown before a fight.
        /// </summary>
        public const string VersusVs = "fatalfight.versus.vs";
        public const string VersusArena = "fatalfight.versus.arena";
        public const string VersusMatch = "fatalfight.versus.match";
        public const string VersusFinal = "fatalfight.versus.final";
        public const string VersusHelp = "fatalfight.versus.help";
        public const string VersusGoal = "fatalfight.versus.goal";

        /// <summary>
        /// The three level names below are shared with LevelName, and the three lines with
        /// LevelLine.
        /// </summary>
        public const string DifficultyTitle = "fatalfight.difficulty.title";
        public const string LevelEasy = "fatalfight.level.easy";
        public const string LevelNormal = "fatalfight.level.normal";
        public const string LevelHard = "fatalfight.level.hard";
        public const string DifficultyEasyLine = "fatalfight.difficulty.easy_line";
        public const string DifficultyNormalLine = "fatalfight.difficulty.normal_line";
        public const string DifficultyHardLine = "fatalfight.difficulty.hard_line";
        public const string DifficultyArcadeNote = "fatalfight.difficulty.arcade_note";
        public const string DifficultyHelp = "fatalfight.difficulty.help";

        /// <summary>
        /// Keys for the how-to-play screen and its paired headings and details.
        /// </summary>
        public const string HowToTitle = "fatalfight.howto.title";
        public const string HowToRounds = "fatalfight.howto.rounds";
        public const string HowToRoundsDetail = "fatalfight.howto.rounds_detail";
        public const string HowToBlock = "fatalfight.howto.block";
        public const string HowToBlockDetail = "fatalfight.howto.block_detail";
        public const string HowToThrow = "fatalfight.howto.throw";
        public const string HowToThrowDetail = "fatalfight.howto.throw_detail";
        public const string HowToMeters = "fatalfight.howto.meters";
        public const string HowToKeys = "fatalfight.howto.keys";
        public const string HowToPressEnter = "fatalfight.howto.press_enter";

        /// <summary>
        /// The short in-fight legend of inputs.
        /// </summary>
        public const string LegendWalk = "fatalfight.legend.walk";
        public const string LegendJump = "fatalfight.legend.jump";
        public const string LegendCrouch = "fatalfight.legend.crouch";
        public const string LegendBlock = "fatalfight.legend.block";
        public const string LegendThrow = "fatalfight.legend.throw";
        public const string LegendPause = "fatalfight.legend.pause";
        public const string LegendResume = "fatalfight.legend.resume";
        public const string LegendShow = "fatalfight.legend.show";

        /// <summary>
        /// Keys for the pause screen.
        /// </summary>
        public const string PauseTitle = "fatalfight.pause.title";
        public const string PauseResume = "fatalfight.pause.resume";
        public const string PauseQuit = "fatalfight.pause.quit";
        public const string PauseNote = "fatalfight.pause.note";

        /// <summary>
        /// Win, lose and draw are separate keys, so a finished match picks exactly one headline.
        /// </summary>
        public const string ResultWin = "fatalfight.result.win";
        public const string ResultLose = "fatalfight.result.lose";
        public const string ResultDraw = "fatalfight.result.draw";
        public const string ResultRounds = "fatalfight.result.rounds";
        public const string ResultWinner = "fatalfight.result.winner";
        public const string ResultPressEnter = "fatalfight.result.press_enter";

        /// <summary>
        /// Keys for the continue and game over screens.
        /// </summary>
        public const string ContinueTitle = "fatalfight.continue.title";
        public const string ContinueHelp = "fatalfight.continue.help";
        public const string GameOverTitle = "fatalfight.gameover.title";

        /// <summary>
        /// The shared ending line. EndingLineFor falls back to it for unknown ids.
        /// </summary>
        public const string EndingTitle = "fatalfight.ending.title";
        public const string EndingLine = "fatalfight.ending.line";
        public const string EndingPressEnter = "fatalfight.ending.press_enter";

        /// <summary>
        /// Keys for the shareware screen.
        /// </summary>
        public const string SharewareTitle = "fatalfight.shareware.title";
        public const string SharewareFullVersion = "fatalfight.shareware.full_version";
        public const string SharewareFeatureFighters = "fatalfight.shareware.feature_fighters";
        public const string SharewareFeatureArenas = "fatalfight.shareware.feature_arenas";
        public const string SharewareFeatureArcade = "fatalfight.shareware.feature_arcade";
        public const string SharewareRetail = "fatalfight.shareware.retail";
        public const string SharewarePressEnter = "fatalfight.shareware.press_enter";

        /// <summary>
        /// Keys for what the prize shows before the match, after payment, on cooldown, and for the
        /// ladder bonus.
        /// </summary>
        public const string PrizePrematch = "fatalfight.prize.prematch";
        public const string PrizePaid = "fatalfight.prize.paid";
        public const string PrizeCooldown = "fatalfight.prize.cooldown";
        public const string PrizeLadderBonus = "fatalfight.prize.ladder_bonus";

        /// <summary>
        /// The three arena names. ArenaName picks among them by arena index.
        /// </summary>
        public const string ArenaTemple = "fatalfight.arena.temple";
        public const string ArenaRooftop = "fatalfight.arena.rooftop";
        public const string ArenaCourtyard = "fatalfight.arena.courtyard";

        /// <summary>
        /// A boss name key separate from the per-fighter keys: FighterName("hollin") returns a
        /// different key, so the boss can be named apart from the roster entry with the same id.
        /// </summary>
        public const string BossName = "fatalfight.fighter.boss.name";
        public const string BossStyle = "fatalfight.fighter.boss.style";

        public static string LevelName(FatalFightCpuLevel level)
        {
            // Only Easy and Hard get their own key. Normal, and any value outside the enum, falls
            // to LevelNormal, so this never returns null.
            switch (level)
            {
                case FatalFightCpuLevel.Easy: return LevelEasy;
                case FatalFightCpuLevel.Hard: return LevelHard;
                default: return LevelNormal;
            }
        }

        public static string LevelLine(FatalFightCpuLevel level)
        {
            // Same pattern as LevelName, with Normal's description as the fallback, so any level
            // value yields a line key.
            switch (level)
            {
                case FatalFightCpuLevel.Easy: return DifficultyEasyLine;
                case FatalFightCpuLevel.Hard: return DifficultyHardLine;
                default: return DifficultyNormalLine;
            }
        }

        public static string ArenaName(int arena)
        {
            // 1 is the rooftop, 2 the courtyard, and 0 or any other int, negative or above 2, is
            // the temple. The ladder's arena is Step % 3, with 0 for the boss. For example, step 4
            // gives 4 % 3 = 1, the rooftop, and the boss gets 0, the temple.
            switch (arena)
            {
                case 1: return ArenaRooftop;
                case 2: return ArenaCourtyard;
                default: return ArenaTemple;
            }
        }

        public static string FighterName(string id)
        {
            // A null or unrecognised id matches no case and returns null, so a caller must handle
            // a fighter without a name key.
            switch (id)
            {
                case "hollin": return "fatalfight.fighter.hollin.name";
                case "braka": return "fatalfight.fighter.braka.name";
                case "grist": return "fatalfight.fighter.grist.name";
                case "tarvo": return "fatalfight.fighter.tarvo.name";
                case "cardea": return "fatalfight.fighter.cardea.name";
                case "iska": return "fatalfight.fighter.iska.name";
                default: return null;
            }
        }

        public static string FighterStyle(string id)
        {
            // Mirrors FighterName: the same six ids, and null for anything else.
            switch (id)
            {
                case "hollin": return "fatalfight.fighter.hollin.style";
                case "braka": return "fatalfight.fighter.braka.style";
                case "grist": return "fatalfight.fighter.grist.style";
                case "tarvo": return "fatalfight.fighter.tarvo.style";
                case "cardea": return "fatalfight.fighter.cardea.style";
                case "iska": return "fatalfight.fighter.iska.style";
                default: return null;
            }
        }

        // The line each fighter says at the ending; anyone else gets the shared EndingLine.
        public static string EndingLineFor(string id)
        {
            // Unlike the name and style lookups, an unknown or null id never yields null here. It
            // gets the shared EndingLine key instead.
            switch (id)
            {
                case "hollin": return "fatalfight.ending.line.hollin";
                case "braka": return "fatalfight.ending.line.braka";
                case "grist": return "fatalfight.ending.line.grist";
                case "tarvo": return "fatalfight.ending.line.tarvo";
                case "cardea": return "fatalfight.ending.line.cardea";
                case "iska": return "fatalfight.ending.line.iska";
                default: return EndingLine;
            }
        }

        // The two special moves of each fighter.
        public static string Special1(string id)
        {
            // Null for an id outside the six known fighters, as with FighterName.
            switch (id)
            {
                case "hollin": return "fatalfight.move.hollin.special1";
                case "braka": return "fatalfight.move.braka.special1";
                case "grist": return "fatalfight.move.grist.special1";
                case "tarvo": return "fatalfight.move.tarvo.special1";
                case "cardea": return "fatalfight.move.cardea.special1";
                case "iska": return "fatalfight.move.iska.special1";
                default: return null;
            }
        }

        public static string Special2(string id)
        {
            // Same ids and the same null fallback as Special1, so the two lookups stay in step.
            switch (id)
            {
                case "hollin": return "fatalfight.move.hollin.special2";
                case "braka": return "fatalfight.move.braka.special2";
                case "grist": return "fatalfight.move.grist.special2";
                case "tarvo": return "fatalfight.move.tarvo.special2";
                case "cardea": return "fatalfight.move.cardea.special2";
                case "iska": return "fatalfight.move.iska.special2";
                default: return null;
            }
        }
    }

    // One value a sentence takes: the game knows the number, the translation decides where it goes.
    public struct FatalFightLabelArg
    {
        /// <summary>
        /// The factories set only one of Key or Text, and leave the other null. That is how the
        /// view tells a nested key from literal text.
        /// </summary>
        public string Key;   // another key
        public string Text;  // a preformatted value

        public static FatalFightLabelArg FromKey(string key) { return new FatalFightLabelArg { Key = key }; }

        /// <summary>
        /// Formats with the invariant culture, so the digits and minus sign don't depend on the
        /// machine's locale. For example, -3 becomes "-3" and 1500 becomes "1500", with no group
        /// separator under the default format.
        /// </summary>
        public static FatalFightLabelArg FromNumber(int value)
        {
            return new FatalFightLabelArg { Text = value.ToString(CultureInfo.InvariantCulture) };
        }
    }

    // One line of words as data. A scene declares its lines; the view resolves and draws them.
    public struct FatalFightLabel
    {
        /// <summary>
        /// The translation key for the whole line. Its arguments fill the places the translation
        /// sets out.
        /// </summary>
        public string Key;
        /// <summary>
        /// Stays null unless the scene sets it, since a struct's default array field is null. A
        /// line with no arguments can leave it unset.
        /// </summary>
        public FatalFightLabelArg[] Args;
        public FatalFightLabelSlot Slot;
        public FatalFightAnchor Anchor;
        public int X;
        public int Y;
        public FatalFightLabelStyle Style;

        // The x position the line is placed at, measured from the anchor.
        public int AnchorX(int width)
        {
            // With width 640, an X of -20 gives -20 at Left, 640/2 - 20 = 300 at Centre, and 640 -
            // 20 = 620 otherwise. Integer division rounds an odd width down, so 641 centres at
            // 320.
            switch (Anchor)
            {
                case FatalFightAnchor.Left: return X;
                case FatalFightAnchor.Centre: return width / 2 + X;
                // Any anchor other than Left or Centre is measured from the right edge, so an X
                // meant to stay inside the width is negative here.
                default: return width + X;
            }
        }
    }
}
