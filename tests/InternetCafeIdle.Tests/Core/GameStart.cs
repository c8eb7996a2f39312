using System.IO;
using UnityEngine;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Starts the game the way host/ does: a fresh data folder, the [RuntimeInitializeOnLoadMethod]
    /// methods, GameSettingsService, InternetCafeGameRoot from the scene's config and the audio, UI
    /// sound and cursor services, sceneLoaded, one frame.
    /// </summary>
    internal static class GameStart
    {
        public static string NewDataFolder()
        {
            return Path.Combine(Path.GetTempPath(), "icafe-game-" + Path.GetRandomFileName());
        }

        public static InternetCafeGameRoot Boot(string dataFolder)
        {
            StandInPlayer.Reset(dataFolder);
            StandInPlayer.RunRuntimeInitializeOnLoadMethods(typeof(InternetCafeGameRoot).Assembly);
            new GameObject("GameSettingsService").AddComponent<GameSettingsService>();
            InternetCafeGameRoot root = Object.Instantiate(Resources.Load<InternetCafeGameRoot>("Scene/InternetCafeGameRoot"));
            Object.Instantiate(Resources.Load<GameStartupLoopAudioPlayer>("Scene/GameStartupLoopAudioPlayer"));
            Object.Instantiate(Resources.Load<UiSfxService>("Scene/UiSfxService"));
            Object.Instantiate(Resources.Load<InternetCafeCursorController>("Scene/InternetCafeCursorController"));
            UnityEngine.SceneManagement.SceneManager.NotifySceneLoaded();
            StandInPlayer.RunAfterSceneLoadMethods(typeof(InternetCafeGameRoot).Assembly);
            StandInPlayer.Frame(0.05f);
            return root;
        }

        /// <summary>A new game under the given cafe name.</summary>
        public static InternetCafeGameContext NewGame(string cafeName = "Test Cafe")
        {
            InternetCafeGameRoot root = Boot(NewDataFolder());
            RuntimeActionResult started = root.StartNewGameWithCafeName(cafeName);
            Xunit.Assert.True(started.Succeeded, started.Message);
            return root.Context;
        }

        /// <summary>
        /// Plays the intro as a player does: buys the starter PC with the starting money, clicks it
        /// for the tutorial part, installs it, clicks up the opening money and opens the doors.
        /// </summary>
        public static InternetCafeGameContext OpenCafe(string cafeName = "Test Cafe")
        {
            InternetCafeGameContext context = NewGame(cafeName);
            Xunit.Assert.Equal(context.BalanceConfig.StartingMoney.ToDouble(), context.Wallet.CurrentMoney.ToDouble());
            Xunit.Assert.Equal(context.BalanceConfig.StarterPcPrice.ToDouble(), context.Pcs.GetStarterPcPrice().ToDouble());
            Xunit.Assert.True(context.TryPurchaseStarterPc().Succeeded);
            int slot = context.Intro.State.StarterPcSlotIndex;
            string partId = null;
            ClickUntil(context, slot, () => context.Intro.TryGetFirstTutorialProcessorTarget(out _, out partId));
            context.ComponentCatalog.TryGetById(partId, out PcComponentDefinitionAsset asset);
            PcComponentDefinition part = asset.ToRuntimeDefinition();
            ClickUntil(context, slot, () => context.GetComponentInstallQuote(slot, part).CanInstall);
            Xunit.Assert.True(context.TryInstallComponent(slot, part).Succeeded);
            ClickUntil(context, slot, context.CanOpenCafeFromIntro);
            Xunit.Assert.True(context.TryOpenCafeFromIntro().Succeeded);
            return context;
        }

        public static void ClickUntil(InternetCafeGameContext context, int slot, System.Func<bool> done)
        {
            for (int i = 0; i < 100000 && !done(); i++)
            {
                context.ManualClick.ClickPc(slot);
            }

            Xunit.Assert.True(done(), "clicking did not get there");
        }

        /// <summary>
        /// Researches everything that decodes, installing each (first option of a choice) with money
        /// earned for it, until the given research is installed.
        /// </summary>
        public static void ResearchThrough(InternetCafeGameContext context, string researchId)
        {
            ResearchService research = context.Research;
            for (int tick = 0; tick < 200000 && !research.IsResearchCompleted(researchId); tick++)
            {
                research.TryLoadManualResearch(true, false);
                research.TickResearch(0.5f);
                foreach (ResearchDefinition definition in research.GetResearchDefinitions())
                {
                    string id = definition.ResearchId;
                    if (research.IsResearchDecoded(id) && !research.IsResearchCompleted(id))
                    {
                        context.Wallet.Earn(new Numbers.BigDouble(1e15), "test");
                        if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
                        {
                            research.TryChooseResearchOption(id, definition.Choices[0].ChoiceId);
                        }
                        else
                        {
                            research.TryPurchaseResearch(id);
                        }
                    }
                }
            }

            Xunit.Assert.True(research.IsResearchCompleted(researchId), researchId + " was not installed");
        }

        /// <summary>Runs frames until the background save is on disk.</summary>
        public static bool WaitForSave(InternetCafeGameRoot root)
        {
            for (int i = 0; i < 2000 && !root.HasExistingSave(); i++)
            {
                System.Threading.Thread.Sleep(5);
                StandInPlayer.Frame(0.05f);
            }

            return root.HasExistingSave();
        }

        /// <summary>The player's quit, as host/ does it: frames run while the final save is written.</summary>
        public static bool Quit()
        {
            if (StandInPlayer.Quit())
            {
                return true;
            }

            for (int i = 0; i < 2000; i++)
            {
                System.Threading.Thread.Sleep(5);
                StandInPlayer.Frame(0.05f);
                if (StandInPlayer.QuitRequested && StandInPlayer.Quit())
                {
                    return true;
                }
            }

            return false;
        }
    }
}
