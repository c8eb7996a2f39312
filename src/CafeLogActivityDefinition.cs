/*
 * Holds an immutable description of one café log activity: an id, its text in several languages, a
 * topic, a reaction intent, a minimum knowledge level and a weight for selection. Null ids and
 * texts become empty values so readers never see null. The resolve methods pass a language code
 * through to the localized text.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class CafeLogActivityDefinition
    {
        public string StableId { get; }
        /// <summary>
        /// Alias of StableId kept for callers that read Id.
        /// </summary>
        public string Id => StableId;
        public CafeLogActivity Activity { get; }
        public CafeLogLocalizedText DisplayName { get; }
        public CafeLogLocalizedText AdaptationLabel { get; }
        public CafeLogTopic Topic { get; }
        public CafeLogIntent ReactionIntent { get; }
        public CafeLogKnowledgeLevel MinimumKnowledge { get; }
        public int SelectionWeight { get; }

        public CafeLogActivityDefinition(
            string stableId,
            CafeLogActivity activity,
            CafeLogLocalizedText displayName,
            CafeLogLocalizedText adaptationLabel,
            CafeLogTopic topic,
            CafeLogIntent reactionIntent,
            CafeLogKnowledgeLevel minimumKnowledge,
            int selectionWeight)
        {
            StableId = stableId ?? string.Empty;
            Activity = activity;
            DisplayName = displayName
                ?? new CafeLogLocalizedText(new[] { string.Empty });
            AdaptationLabel = adaptationLabel
                ?? new CafeLogLocalizedText(new[] { string.Empty });
            Topic = topic;
            ReactionIntent = reactionIntent;
            MinimumKnowledge = minimumKnowledge;
            // Zero or negative weights become 1, so every definition keeps a nonzero chance in
            // weighted selection.
            SelectionWeight = Math.Max(1, selectionWeight);
        }

        public string ResolveDisplayName(string languageCode)
        {
            return DisplayName.Resolve(languageCode);
        }

        public string ResolveAdaptationLabel(string languageCode)
        {
            return AdaptationLabel.Resolve(languageCode);
        }
    }
}
