using InternetCafeIdle;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Starts the program as the host does, buys a licence's next edition with café money and
    /// opens its game through LicenceGameHost the way the licences panel does.
    /// </summary>
    internal sealed class LicenceGameLaunch
    {
        public const float FrameSeconds = 1f / 30f;

        public InternetCafeGameContext Context { get; private set; }
        public LicenceGameHost Host { get; } = new LicenceGameHost();
        public RectTransform Area { get; private set; }

        public static LicenceGameLaunch StartCafe()
        {
            // An open café with its starter PC gives the prizes their basis (five times its best click).
            InternetCafeGameContext context = GameStart.OpenCafe();
            var area = new GameObject("GameArea", typeof(RectTransform)).GetComponent<RectTransform>();
            area.sizeDelta = new Vector2(640f, 480f);
            return new LicenceGameLaunch { Context = context, Area = area };
        }

        /// <summary>Starts a café, buys the title up to the edition (1 is the shareware, 2 the full
        /// game), opens it and leaves its main menu showing.</summary>
        public static LicenceGameLaunch OpenToMainMenu(string titleKey, int edition)
        {
            LicenceGameLaunch launch = StartCafe();
            for (int i = 0; i < edition; i++)
            {
                launch.BuyEdition(titleKey);
            }

            Assert.True(launch.Open(titleKey));
            Tap(Key.Enter);
            Tap(Key.Enter);
            Assert.Equal("MainMenu", launch.ScreenName);
            return launch;
        }

        /// <summary>The open game's screen, as its view names it.</summary>
        public string ScreenName
        {
            get
            {
                switch (Host.DebugGame)
                {
                    case Dunk98GameView dunk: return dunk.DebugScreenName;
                    case FatalFightGameView fight: return fight.DebugScreenName;
                    case Liga98GameView liga: return liga.DebugScreenName;
                    case RpmGameView rpm: return rpm.DebugScreenName;
                    case SpaceRtsGameView glxy: return glxy.DebugScreenName;
                    case KingsGameView kings: return kings.DebugScreenName;
                    default: return null;
                }
            }
        }

        /// <summary>Earns the price of the title's next edition and buys it.</summary>
        public void BuyEdition(string titleKey)
        {
            LicenceService licences = Context.Licences;
            Context.Wallet.Earn(licences.GetNextEditionPrice(titleKey), "test");
            licences.TryBuyNextEdition(titleKey);
        }

        /// <summary>Opens the owned title through the host, as the licences panel's Play does.</summary>
        public bool Open(string titleKey)
        {
            return Host.TryOpen(titleKey, Area, Context.Licences.GetOwnedEdition(titleKey),
                Context.LicenceGamePrizes, Context.Research);
        }

        public T Game<T>() where T : class
        {
            return Host.DebugGame as T;
        }

        public static void Frames(int count)
        {
            StandInPlayer.Frames(count, FrameSeconds);
        }

        /// <summary>Presses a key for one frame and releases it over the next.</summary>
        public static void Tap(Key key)
        {
            Keyboard.current.SetKey(key, true);
            StandInPlayer.Frame(FrameSeconds);
            Keyboard.current.SetKey(key, false);
            StandInPlayer.Frame(FrameSeconds);
        }

        /// <summary>Opens the game's cheat bar with Enter, types the code and enters it.</summary>
        public static void EnterCheat(string code)
        {
            Tap(Key.Enter);
            Keyboard.current.TypeText(code);
            Frames(2);
            Tap(Key.Enter);
        }
    }
}
