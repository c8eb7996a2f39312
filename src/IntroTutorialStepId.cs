namespace InternetCafeIdle
{
    /// <summary>
    /// Intro tutorial steps in the order the player meets them. Callers compare steps by this
    /// declaration order: None comes first, and MiniGames follows the intro itself.
    /// </summary>
    public enum IntroTutorialStepId
    {
        None,
        IntroOverview,
        BuyStarterPc,
        ClickStarterPc,
        FirstMoneyGoal,
        UpgradeProcessor,
        CafeViewUnlocked,
        CafeOpeningFunds,
        OpeningReady,
        GrandOpeningComplete,
        MiniGames
    }
}
