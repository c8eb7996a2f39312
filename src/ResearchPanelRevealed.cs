/*
 * Event payload announcing that the research panel was revealed, with a reason that is never null.
 */
namespace InternetCafeIdle
{
    public readonly struct ResearchPanelRevealed
    {
        public string Reason { get; }

        public ResearchPanelRevealed(string reason)
        {
            Reason = reason ?? string.Empty;
        }
    }
}
