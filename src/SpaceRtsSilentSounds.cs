namespace InternetCafeIdle
{
    /// <summary>The sound hook that plays nothing, used until a real one is set.</summary>
    public sealed class SpaceRtsSilentSounds : ISpaceRtsSoundHook
    {
        /// <summary>
        /// The constructor is private, so Instance is the only object of this type. Every member
        /// returns at once and keeps no state.
        /// </summary>
        public static readonly SpaceRtsSilentSounds Instance = new SpaceRtsSilentSounds();

        private SpaceRtsSilentSounds() { }

        public void UiClick() { }
        public void MenuMove() { }
        public void MenuConfirm() { }
        public void MenuBack() { }
        public void SelectionChanged(int count) { }
        public void OrderAcknowledged(SpaceRtsSimCommandKind kind) { }
        public void OrderRejected(SpaceRtsCommandResult result) { }
        public void AfterTick(SpaceRtsSim sim, int player) { }
        public void SetPaused(bool paused) { }
        public void SetWorldPaused(bool paused) { }
        public void StopAll() { }
    }
}
