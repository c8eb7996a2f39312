namespace InternetCafeIdle
{
    /// <summary>
    /// Where the KINGS screen and its commander send their sounds: menu steps, orders, and each
    /// tick's events.
    /// </summary>
    public interface IKingsSoundHook
    {
        void UiClick();
        void MenuMove();
        void MenuConfirm();
        void MenuBack();
        void SelectionChanged(int count);
        void OrderAcknowledged(SpaceRtsSimCommandKind kind);
        void OrderRejected(KingsCommandResult result);
        /// <summary>Plays the sounds of the tick just run, as heard by <paramref name="player"/>.</summary>
        void AfterTick(KingsSim sim, int player);
        void SetPaused(bool paused);
        void SetWorldPaused(bool paused);
        void StopAll();
    }
}
