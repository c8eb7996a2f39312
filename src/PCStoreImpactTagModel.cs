/*
 * Holds one impact tag for display as an immutable record whose constructor fills in any missing
 * label or tooltip.
 */
namespace InternetCafeIdle
{
    public sealed class PCStoreImpactTagModel
    {
        public PCStoreImpactTag Tag { get; }
        public string DisplayText { get; }
        public int Priority { get; }
        public string Tooltip { get; }

        public PCStoreImpactTagModel(
            PCStoreImpactTag tag,
            string displayText,
            int priority,
            string tooltip)
        {
            Tag = tag;
            // A null, empty or whitespace label falls back to tag.ToString(), the enum member's
            // name.
            DisplayText = string.IsNullOrWhiteSpace(displayText) ? tag.ToString() : displayText;
            Priority = priority;
            Tooltip = tooltip ?? string.Empty;
        }
    }
}
