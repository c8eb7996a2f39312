/*
 * Runs the game without the Unity player from the command line. It parses the options, prepares
 * the data folder, creates the scene objects and optionally starts a new game under the given cafe
 * name. It then advances fixed frames for the requested game time, prints a summary, quits and
 * reports whether a save is on disk. The setup order matters: RuntimeInitializeOnLoad methods run
 * before any scene object exists, sceneLoaded is raised only once all of them are created, and the
 * after-scene-load methods run last.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InternetCafeIdle.Host
{
    /// <summary>
    /// Does what the Unity player does for this game: sets the data folder, runs the
    /// [RuntimeInitializeOnLoadMethod] methods, creates the scene's objects (GameSettingsService,
    /// InternetCafeGameRoot with the configs the scene wires into it, and the audio, UI sound and
    /// cursor services), raises sceneLoaded, runs frames, and quits the way the player quits.
    /// With --cafe-name it types that name into the new-game name box.
    /// </summary>
    public static class Program
    {
        private const string RootResource = "Scene/InternetCafeGameRoot";
        private const string SaveSlotKey = "default";
        /// <summary>
        /// Every frame advances game time by 0.05 seconds, and --seconds is turned into a frame
        /// count from this step.
        /// </summary>
        private const float FrameSeconds = 0.05f;
        /// <summary>
        /// Caps how many frames a held quit is waited on; with the 5 ms sleep per frame that is at
        /// least about ten seconds of wall time.
        /// </summary>
        private const int MaxQuitFrames = 2000;

        public static int Main(string[] args)
        {
            string dataFolder = Path.Combine(Directory.GetCurrentDirectory(), "host-data");
            // The default run is 60 game seconds, which is 1200 frames.
            float seconds = 60f;
            string cafeName = null;
            for (int i = 0; i < args.Length; i++)
            {
                // Each option takes the following argument as its value and skips past it with
                // i++.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--data":
                        dataFolder = Path.GetFullPath(value);
                        i++;
                        break;
                    case "--seconds":
                        seconds = float.Parse(value, CultureInfo.InvariantCulture);
                        i++;
                        break;
                    case "--cafe-name":
                        cafeName = value;
                        i++;
                        break;
                    // Any unknown argument prints the usage and exits with code 2 before anything
                    // is set up.
                    default:
                        Console.Error.WriteLine("usage: host [--data FOLDER] [--seconds N] [--cafe-name NAME]");
                        return 2;
                }
            }

            // The folder is set before any game code runs, so the initializers and the save
            // service all see it.
            StandInPlayer.Reset(dataFolder);
            StandInPlayer.RunRuntimeInitializeOnLoadMethods(typeof(InternetCafeGameRoot).Assembly);
            new GameObject("GameSettingsService").AddComponent<GameSettingsService>();
            InternetCafeGameRoot rootPrefab = Resources.Load<InternetCafeGameRoot>(RootResource);
            // Without the root prefab nothing can run, so the host exits with code 1.
            if (rootPrefab == null)
            {
                Console.Error.WriteLine("host: Resources/" + RootResource + ".json is missing.");
                return 1;
            }

            InternetCafeGameRoot root = UnityEngine.Object.Instantiate(rootPrefab);
            UnityEngine.Object.Instantiate(Resources.Load<GameStartupLoopAudioPlayer>("Scene/GameStartupLoopAudioPlayer"));
            UnityEngine.Object.Instantiate(Resources.Load<UiSfxService>("Scene/UiSfxService"));
            UnityEngine.Object.Instantiate(Resources.Load<InternetCafeCursorController>("Scene/InternetCafeCursorController"));
            // Raised only after the root and the three services exist, as the player raises it
            // after a scene has loaded.
            SceneManager.NotifySceneLoaded();
            StandInPlayer.RunAfterSceneLoadMethods(typeof(InternetCafeGameRoot).Assembly);
            Console.WriteLine("data folder: " + dataFolder);
            Console.WriteLine(root.HadExistingSaveAtStartup ? "save loaded" : "no save found: new game");

            // The root is asked whether it waits for a cafe name only after one frame has run.
            StandInPlayer.Frame(FrameSeconds);
            if (root.IsWaitingForCafeName)
            {
                if (string.IsNullOrEmpty(cafeName))
                {
                    // Without a name the game keeps waiting for the whole run.
                    Console.WriteLine("waiting for a cafe name (give --cafe-name)");
                }
                else
                {
                    RuntimeActionResult started = root.StartNewGameWithCafeName(cafeName);
                    Console.WriteLine(started.Succeeded
                        ? "new game started"
                        : "cafe name refused: " + started.Message);
                }
            }

            // Partial frames round up, so 1.01 seconds gives 20.2, which becomes 21 frames.
            int frames = (int)Math.Ceiling(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++)
            {
                StandInPlayer.Frame(FrameSeconds);
            }

            Report(root);
            Quit();
            // A new GameSaveService checks the "default" slot after quitting, so this line shows
            // whether the final save reached disk.
            Console.WriteLine("quit; save on disk: " + (new GameSaveService().HasExistingSave(SaveSlotKey) ? "yes" : "no"));
            return 0;
        }

        private static void Report(InternetCafeGameRoot root)
        {
            // Without a context only this line is printed and no state is read.
            if (!root.HasContext)
            {
                Console.WriteLine("no game running");
                return;
            }

            InternetCafeGameContext context = root.Context;
            Console.WriteLine("cafe: " + context.State.CafeName + " (" + context.State.CafeStatus + ")");
            Console.WriteLine("game time: " + RegionalFormat.FormatGameTime(context.Clock.CurrentTime));
            Console.WriteLine("money: " + BigDoubleFormatter.FormatMoney(context.Wallet.CurrentMoney));
            Console.WriteLine("customers: " + context.Customers.State.ActiveSessions.Count + " seated, "
                + context.Reports.SessionsServed + " sessions served, income "
                + BigDoubleFormatter.FormatMoney(context.Customers.State.TotalCustomerIncome));
        }

        /// <summary>
        /// The player's quit: a wantsToQuit handler may hold the quit while the final save is
        /// written, and quits again itself once it is done; frames run meanwhile.
        /// </summary>
        private static void Quit()
        {
            // Quit returning true means the quit finished at once, so no frames are needed.
            if (StandInPlayer.Quit())
            {
                return;
            }

            for (int i = 0; i < MaxQuitFrames; i++)
            {
                Thread.Sleep(5);
                StandInPlayer.Frame(FrameSeconds);
                // Quit is retried only once the game asks to quit again, and each retry may be
                // held again.
                if (StandInPlayer.QuitRequested && StandInPlayer.Quit())
                {
                    return;
                }
            }

            // After MaxQuitFrames frames the host stops waiting, and Main still returns 0.
            Console.Error.WriteLine("host: the game did not finish quitting.");
        }
    }
}
