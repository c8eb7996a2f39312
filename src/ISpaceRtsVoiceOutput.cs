namespace InternetCafeIdle
{
    /// <summary>
    /// The fixed pool of voices GLXY's sounds play on. Voice and clip indices out of range are
    /// ignored.
    /// </summary>
    internal interface ISpaceRtsVoiceOutput
    {
        int VoiceCount { get; }
        void Play(int voice, int clip, float volume, float pitch);
        void Stop(int voice);
        void Pause(int voice);
        void UnPause(int voice);
        void Release();
    }
}
