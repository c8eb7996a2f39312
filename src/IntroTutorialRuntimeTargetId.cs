namespace InternetCafeIdle
{
    /// <summary>
    /// Intro tutorial indicator targets resolved at runtime by an IIntroTutorialRuntimeTargetProvider.
    /// </summary>
    public enum IntroTutorialRuntimeTargetId
    {
        None,
        StarterDashboardPcSlot,
        StarterReadyPcCard,
        StarterReadyPcTargetDesk,
        StarterReadyPcPurchaseButton,
        IntroProcessorSelectedSummary,
        IntroProcessorTargetDesk,
        IntroProcessorCostButton
    }
}
