/*
 * Exercises the game through a booted InternetCafeGameRoot: cafe naming, the intro, clicking,
 * customers, saving on quit, reset, export and import, settings and localization. Tests that cross
 * a restart pass the same data folder to GameStart.Boot twice, so the second root loads what the
 * first one wrote. Tests that depend on a save file first call GameStart.WaitForSave, because
 * HasExistingSave only turns true once the background save is on disk.
 */
using System.IO;
using InternetCafeIdle.Numbers;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The core cafe jobs through InternetCafeGameRoot as host/ creates it.
    /// </summary>
    [Collection("Engine")]
    public class CoreGameTests
    {
        [Fact]
        public void AFreshStartWaitsForACafeNameAndAValidNameStartsTheGame()
        {
            InternetCafeGameRoot root = GameStart.Boot(GameStart.NewDataFolder());
            Assert.True(root.IsWaitingForCafeName);
            Assert.False(root.HasContext);

            // Leading and trailing spaces are trimmed, so the stored name is asserted as Byte
            // Barn.
            Assert.True(root.StartNewGameWithCafeName("  Byte Barn ").Succeeded);

            Assert.False(root.IsWaitingForCafeName);
            Assert.Equal("Byte Barn", root.Context.State.CafeName);
            Assert.True(GameStart.WaitForSave(root));
        }

        /// <summary>
        /// The rows cover an empty name, one character, and a name past the twenty-character limit.
        /// A refusal keeps the root waiting and writes no save.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("A")]
        [InlineData("A name far longer than twenty")]
        public void AnInvalidCafeNameIsRefused(string cafeName)
        {
            InternetCafeGameRoot root = GameStart.Boot(GameStart.NewDataFolder());

            Assert.True(root.StartNewGameWithCafeName(cafeName).Failed);

            Assert.True(root.IsWaitingForCafeName);
            Assert.False(root.HasExistingSave());
        }

        [Fact]
        public void TheIntroBuysTheStarterPcAndOpensTheCafe()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();

            Assert.Equal(CafeStatus.Open, context.State.CafeStatus);
            Assert.True(context.Intro.State.CafeOpened);
            Assert.True(context.Intro.State.ResearchUnlocked);
            // Once OpenCafe has opened the cafe, a second open from the intro is refused with
            // CafeAlreadyOpen.
            Assert.Equal(RuntimeFailureReason.CafeAlreadyOpen, context.TryOpenCafeFromIntro().FailureReason);
        }

        [Fact]
        public void ClickingAPcPaysItsIncomePerClick()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            int slot = context.Intro.State.StarterPcSlotIndex;
            double before = context.Wallet.CurrentMoney.ToDouble();
            // The per-click income is read before the click, so the expected balance is the old
            // balance plus exactly that amount.
            double perClick = context.ManualClick.GetIncomePerClick(slot).ToDouble();

            Assert.True(context.ManualClick.ClickPc(slot).Succeeded);

            Assert.True(perClick > 0d);
            Assert.Equal(before + perClick, context.Wallet.CurrentMoney.ToDouble(), 6);
        }

        [Fact]
        public void CustomersArriveSitPayAndLeave()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            double before = context.Wallet.CurrentMoney.ToDouble();

            // After 2000 frames of 0.5, customers are checked only in aggregate: at least one
            // session served, customer income recorded, and the wallet above its opening value.
            StandInPlayer.Frames(2000, 0.5f);

            Assert.True(context.Reports.SessionsServed > 0);
            Assert.True(context.Customers.State.TotalCustomerIncome.ToDouble() > 0d);
            Assert.True(context.Wallet.CurrentMoney.ToDouble() > before);
        }

        [Fact]
        public void TheGameIsSavedOnQuitAndLoadedOnTheNextStart()
        {
            string folder = GameStart.NewDataFolder();
            InternetCafeGameRoot root = GameStart.Boot(folder);
            root.StartNewGameWithCafeName("Saved Cafe");
            // This game skips opening the cafe; it only buys the starter PC and clicks once. The
            // reload therefore checks a purchase flag and an exact balance.
            Assert.True(root.Context.TryPurchaseStarterPc().Succeeded);
            root.Context.ManualClick.ClickPc(root.Context.Intro.State.StarterPcSlotIndex);
            double money = root.Context.Wallet.CurrentMoney.ToDouble();

            // Quit runs frames until the final save lets the player quit. Booting the same folder
            // afterwards must load that save instead of asking for a name.
            Assert.True(GameStart.Quit());
            InternetCafeGameRoot next = GameStart.Boot(folder);

            Assert.True(next.HadExistingSaveAtStartup);
            Assert.False(next.IsWaitingForCafeName);
            Assert.Equal("Saved Cafe", next.Context.State.CafeName);
            Assert.True(next.Context.Pcs.HasPurchasedStarterPc);
            Assert.Equal(money, next.Context.Wallet.CurrentMoney.ToDouble(), 6);
        }

        [Fact]
        public void ResetProgressDeletesTheSaveAndWaitsForANewName()
        {
            GameStart.NewGame();
            InternetCafeGameRoot root = InternetCafeGameRoot.Instance;
            Assert.True(GameStart.WaitForSave(root));

            Assert.True(root.ResetProgress().Succeeded);

            Assert.True(root.IsWaitingForCafeName);
            Assert.False(root.HasExistingSave());
        }

        [Fact]
        public void AnExportedSaveImportsIntoAnotherGame()
        {
            GameStart.NewGame("Exported Cafe");
            InternetCafeGameRoot root = InternetCafeGameRoot.Instance;
            Assert.True(GameStart.WaitForSave(root));
            string file = Path.Combine(Application.persistentDataPath, "export.es3");
            Assert.True(root.ExportSave(file).Succeeded);
            root.ResetProgress();
            root.StartNewGameWithCafeName("Other Cafe");

            // The import targets a second cafe started after the reset, so getting the exported
            // name back shows that the file replaced the running game's state.
            Assert.True(root.ValidateImportSave(file, out _).Succeeded);
            Assert.True(root.ImportSave(file).Succeeded);

            Assert.Equal("Exported Cafe", root.Context.State.CafeName);
        }

        [Fact]
        public void ARejectedImportLeavesTheGameAlone()
        {
            GameStart.NewGame("Kept Cafe");
            InternetCafeGameRoot root = InternetCafeGameRoot.Instance;
            string file = Path.Combine(Application.persistentDataPath, "junk.es3");
            // The file is plain text, not a save, and the failed import must leave the cafe name
            // untouched.
            File.WriteAllText(file, "not a save");

            Assert.True(root.ImportSave(file).Failed);

            Assert.Equal("Kept Cafe", root.Context.State.CafeName);
        }

        [Fact]
        public void SettingsAreSavedAppliedAndLoadedOnTheNextStart()
        {
            string folder = GameStart.NewDataFolder();
            GameStart.Boot(folder);
            GameSettingsService.Instance.SetNumberNotation(NumberNotation.Scientific);
            Assert.Equal(NumberNotation.Scientific, BigDoubleFormatter.CurrentNumberNotation);
            // The formatter's static is set back to Standard by hand, so seeing Scientific after
            // the reboot can only come from the settings file being loaded and applied.
            BigDoubleFormatter.CurrentNumberNotation = NumberNotation.Standard;

            GameStart.Boot(folder);

            Assert.Equal(NumberNotation.Scientific, GameSettingsService.Instance.Current.game.numberNotation);
            Assert.Equal(NumberNotation.Scientific, BigDoubleFormatter.CurrentNumberNotation);
            // Restores Standard so that later tests sharing the static formatter do not start in
            // Scientific.
            GameSettingsService.Instance.SetNumberNotation(NumberNotation.Standard);
        }

        [Fact]
        public void TextComesFromTheCurrentLanguage()
        {
            GameStart.Boot(GameStart.NewDataFolder());

            Assert.Equal("en", InternetCafeGameRoot.Instance.Localization.CurrentLanguage);
            Assert.Equal("The line just got slow.", Loc.Get("cafelog.v2.net.degraded.plain"));
        }
    }
}
