/*
 * Event payload carrying a change id; a null id becomes the empty string.
 */
namespace InternetCafeIdle
{
    public readonly struct IntroProgressionChanged
    {
        public IntroProgressionChanged(string changeId)
        {
            ChangeId = changeId ?? string.Empty;
        }

        public string ChangeId { get; }
    }
}
