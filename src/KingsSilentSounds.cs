/*
 * Provides an IKingsSoundHook whose every method has an empty body, so any code holding the hook
 * can call it without a check; one shared Instance is used for all callers.
 */
namespace InternetCafeIdle
{
    /// <summary>The sound hook that plays nothing, used until a real one is set.</summary>
    public sealed class KingsSilentSounds : IKingsSoundHook
    {
        public static readonly KingsSilentSounds Instance = new KingsSilentSounds();

        /// <summary>
        /// The private constructor makes Instance the only object of this class.
        /// </summary>
        private KingsSilentSounds() { }

        public void UiClick() { }
        public void MenuMove() { }
        public void MenuConfirm() { }
        public void MenuBack() { }
        public void SelectionChanged(int count) { }
        public void OrderAcknowledged(SpaceRtsSimCommandKind kind) { }
        public void OrderRejected(KingsCommandResult result) { }
        public void AfterTick(KingsSim sim, int player) { }
        public void SetPaused(bool paused) { }
        public void SetWorldPaused(bool paused) { }
        public void StopAll() { }
    }
}
