/*
 * Holds the localisation keys for the racing game's screens as string constants, along with small
 * lookups that turn ids and places into those keys. For ids they do not know, the lookups return
 * null, except PlaceName, which falls back to the fourth-place key. RpmLabelArg and RpmLabel
 * describe a piece of screen text as a key plus arguments. Each argument is either a further key
 * or literal text, and the label's x position is resolved against the screen width by its anchor.
 */
namespace InternetCafeIdle
{
    public static class RpmGameText
    {
        /// <summary>
        /// Each key is a dotted screen.item path under the rpm prefix; code uses the constant
        /// names, and the string values must match the text tables.
        /// </summary>
        public const string BootPublisher = "rpm.boot.publisher";
        public const string BootPresents = "rpm.boot.presents";
        public const string BootNotice = "rpm.boot.notice";
        public const string TitleCopyright = "rpm.title.copyright";
        public const string TitleVersion = "rpm.title.version";
        public const string TitlePressKey = "rpm.title.press_key";
        public const string TitleShareware = "rpm.title.shareware";
        public const string TitleHelp = "rpm.title.help";
        public const string MenuRace = "rpm.menu.race";
        public const string MenuControls = "rpm.menu.controls";
        public const string MenuQuit = "rpm.menu.quit";
        public const string MenuHelp = "rpm.menu.help";
        /// <summary>
        /// Controls-screen keys come in pairs, one naming an input key and one naming its action;
        /// the nitro pair sits after confirm and pause.
        /// </summary>
        public const string ControlsTitle = "rpm.controls.title";
        public const string ControlsKeyAccelerate = "rpm.controls.key.accelerate";
        public const string ControlsKeyBrake = "rpm.controls.key.brake";
        public const string ControlsKeySteer = "rpm.controls.key.steer";
        public const string ControlsKeyConfirm = "rpm.controls.key.confirm";
        public const string ControlsKeyEsc = "rpm.controls.key.esc";
        public const string ControlsActionAccelerate = "rpm.controls.action.accelerate";
        public const string ControlsActionBrake = "rpm.controls.action.brake";
        public const string ControlsActionSteer = "rpm.controls.action.steer";
        public const string ControlsActionConfirm = "rpm.controls.action.confirm";
        public const string ControlsActionPause = "rpm.controls.action.pause";
        public const string ControlsKeyNitro = "rpm.controls.key.nitro";
        public const string ControlsActionNitro = "rpm.controls.action.nitro";
        public const string ControlsTip = "rpm.controls.tip";
        public const string ControlsSlipstream = "rpm.controls.slipstream";
        public const string ControlsNitroTip = "rpm.controls.nitro_tip";
        public const string ControlsHelp = "rpm.controls.help";
        public const string SelectTitle = "rpm.select.title";
        public const string SelectTrack = "rpm.select.track";
        public const string SelectTopSpeed = "rpm.select.top_speed";
        public const string SelectAccel = "rpm.select.accel";
        public const string SelectGrip = "rpm.select.grip";
        public const string SelectLocked = "rpm.select.locked";
        public const string SelectHelp = "rpm.select.help";
        /// <summary>
        /// Each CPU difficulty has a separate name key and description key.
        /// </summary>
        public const string SelectOpponents = "rpm.select.opponents";
        public const string SelectCpuEasy = "rpm.select.cpu.novice";
        public const string SelectCpuNormal = "rpm.select.cpu.pro";
        public const string SelectCpuHard = "rpm.select.cpu.hard";
        public const string SelectCpuEasyDesc = "rpm.select.cpu.easy_desc";
        public const string SelectCpuNormalDesc = "rpm.select.cpu.normal_desc";
        public const string SelectCpuHardDesc = "rpm.select.cpu.hard_desc";
        public const string SelectSpecs = "rpm.select.specs";
        public const string SelectSpecSpeed = "rpm.select.spec.speed";
        public const string SelectSpecWeight = "rpm.select.spec.weight";
        public const string SelectSpecGears = "rpm.select.spec.gears";
        public const string TrackSaltcliff = "rpm.track.saltcliff";
        /// <summary>
        /// Labels for the heads-up display during a race.
        /// </summary>
        public const string HudPos = "rpm.hud.pos";
        public const string HudLap = "rpm.hud.lap";
        public const string HudTime = "rpm.hud.time";
        public const string HudBest = "rpm.hud.best";
        public const string HudRace = "rpm.hud.race";
        public const string HudRpm = "rpm.hud.rpm";
        public const string HudKmh = "rpm.hud.kmh";
        public const string HudGo = "rpm.hud.go";
        public const string HudWrongWay = "rpm.hud.wrong_way";
        public const string HudFinish = "rpm.hud.finish";
        public const string HudTimeUp = "rpm.hud.time_up";
        public const string HudNitro = "rpm.hud.nitro";
        public const string HudSlipstream = "rpm.hud.slipstream";
        public const string HudGoal = "rpm.hud.goal";
        public const string HudGridTip = "rpm.hud.grid_tip";
        public const string PauseTitle = "rpm.pause.title";
        public const string PauseResume = "rpm.pause.resume";
        public const string PauseQuit = "rpm.pause.quit";
        public const string PauseNote = "rpm.pause.note";
        public const string PauseHelp = "rpm.pause.help";
        /// <summary>
        /// Results-table column headers, row contents and the prompt to continue.
        /// </summary>
        public const string ResultsTitle = "rpm.results.title";
        public const string ResultsColPos = "rpm.results.col_pos";
        public const string ResultsColCar = "rpm.results.col_car";
        public const string ResultsColTime = "rpm.results.col_time";
        public const string ResultsColBest = "rpm.results.col_best";
        public const string ResultsPlace = "rpm.results.place";
        public const string ResultsCarRival = "rpm.results.car_rival";
        public const string ResultsCarYou = "rpm.results.car_you";
        public const string ResultsTime = "rpm.results.time";
        public const string ResultsNoTime = "rpm.results.no_time";
        public const string ResultsDnf = "rpm.results.dnf";
        public const string ResultsRacing = "rpm.results.racing";
        public const string ResultsPressEnter = "rpm.results.press_enter";
        /// <summary>
        /// Place names, selected by PlaceName.
        /// </summary>
        public const string PlaceFirst = "rpm.place.first";
        public const string PlaceSecond = "rpm.place.second";
        public const string PlaceThird = "rpm.place.third";
        public const string PlaceFourth = "rpm.place.fourth";
        /// <summary>
        /// Prize-screen keys, with separate title and body keys for a race the player did not
        /// finish.
        /// </summary>
        public const string PrizeTitle = "rpm.prize.title";
        public const string PrizePlace = "rpm.prize.place";
        public const string PrizeTime = "rpm.prize.time";
        public const string PrizeDnfTitle = "rpm.prize.dnf_title";
        public const string PrizeDnf = "rpm.prize.dnf";
        public const string PrizePressEnter = "rpm.prize.press_enter";
        public const string PrizePaid = "rpm.prize.paid";
        public const string PrizeCooldown = "rpm.prize.cooldown";
        public const string PrizePrematch = "rpm.prize.prematch";
        public const string PrizeNoIncome = "rpm.prize.no_income";
        public const string SharewareTitle = "rpm.shareware.title";
        public const string SharewarePitch = "rpm.shareware.pitch";
        public const string SharewareRetail = "rpm.shareware.retail";
        public const string SharewarePressEnter = "rpm.shareware.press_enter";
        /// <summary>
        /// Unlike every other key here, this one does not start with the rpm prefix.
        /// </summary>
        public const string LicenceTitle = "licences.title.rpm";

        /// <summary>
        /// Collects four prize keys and the licence key in one array; static readonly fixes the
        /// array reference, but its elements can still be reassigned.
        /// </summary>
        public static readonly string[] HostKeys =
        {
            PrizePaid,
            PrizeCooldown,
            PrizePrematch,
            PrizeNoIncome,
            LicenceTitle
        };

        /// <summary>
        /// Any place other than 1, 2 or 3, including 0, negative numbers and 5 or more, yields the
        /// fourth-place key.
        /// </summary>
        public static string PlaceName(int place)
        {
            switch (place)
            {
                case 3:
                    return PlaceThird;
                case 2:
                    return PlaceSecond;
                case 1:
                    return PlaceFirst;
                default:
                    return PlaceFourth;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; a null or unknown id falls to default and returns
        /// null, so callers must check before looking the key up.
        /// </summary>
        public static string CarMaker(string id)
        {
            switch (id)
            {
                case "strega":
                    return "rpm.car.strega.maker";
                case "ironside":
                    return "rpm.car.ironside.maker";
                case "lumen":
                    return "rpm.car.lumen.maker";
                default:
                    return null;
            }
        }

        /// <summary>
        /// This accepts the same three ids as CarMaker, so an id known to one lookup is known to
        /// the other.
        /// </summary>
        public static string CarName(string id)
        {
            switch (id)
            {
                case "strega":
                    return "rpm.car.strega.name";
                case "ironside":
                    return "rpm.car.ironside.name";
                case "lumen":
                    return "rpm.car.lumen.name";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rivals are numbered 1 to 3; 0 or any other value returns null.
        /// </summary>
        public static string RivalName(int rival)
        {
            switch (rival)
            {
                case 1:
                    return "rpm.rival.1.name";
                case 2:
                    return "rpm.rival.2.name";
                case 3:
                    return "rpm.rival.3.name";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only saltcliff is mapped, and it returns the shared TrackSaltcliff constant.
        /// </summary>
        public static string TrackName(string trackId)
        {
            switch (trackId)
            {
                case "saltcliff":
                    return TrackSaltcliff;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// A label argument carries either a key to look up or ready text; each factory sets one field
    /// and leaves the other null.
    /// </summary>
    public struct RpmLabelArg
    {
        public string Key;
        public string Text;

        public static RpmLabelArg FromKey(string key)
        {
            RpmLabelArg arg = new RpmLabelArg();
            arg.Key = key;
            return arg;
        }

        public static RpmLabelArg FromNumber(int value)
        {
            RpmLabelArg arg = new RpmLabelArg();
            // Invariant culture fixes the negative sign, so -1500 always becomes "-1500" whatever
            // the player's locale.
            arg.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return arg;
        }

        public static RpmLabelArg FromText(string text)
        {
            RpmLabelArg arg = new RpmLabelArg();
            arg.Text = text;
            return arg;
        }
    }

    /// <summary>
    /// One positioned piece of screen text: a key with optional arguments, plus a slot, an anchor,
    /// an offset and a style.
    /// </summary>
    public struct RpmLabel
    {
        public string Key;
        public RpmLabelArg[] Args;
        public RpmLabelSlot Slot;
        public RpmAnchor Anchor;
        public int X;
        public int Y;
        public RpmLabelStyle Style;

        /// <summary>
        /// X acts as an offset from the anchor. On a 320-wide screen, Centre with X=-10 gives 150
        /// and Right with X=-40 gives 280. Integer division drops the half for odd widths, so
        /// Centre on 321 starts at 160. Any other anchor returns X unchanged.
        /// </summary>
        public int AnchorX(int width)
        {
            switch (Anchor)
            {
                case RpmAnchor.Centre:
                    return width / 2 + X;
                case RpmAnchor.Right:
                    return width + X;
                default:
                    return X;
            }
        }
    }
}
