using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Immutable achievement definition.
    /// </summary>
    public sealed class AchievementDefinition
    {
        /// <summary>
        /// The evaluator and the description arguments are optional and may stay null. Triggers
        /// defaults to None.
        /// </summary>
        public AchievementDefinition(
            string id,
            Func<InternetCafeGameContext, bool>? isMet = null,
            Func<object[]>? descriptionArgs = null,
            AchievementTrigger triggers = AchievementTrigger.None,
            bool isSecret = false)
        {
            // A null id throws. Both localization keys are built from Id, so an Id of "cafe" gives
            // "achievements.cafe.name".
            Id = id ?? throw new ArgumentNullException(nameof(id));
            IsMet = isMet;
            DescriptionArgs = descriptionArgs;
            Triggers = triggers;
            IsSecret = isSecret;
        }

        /// <summary>Stable achievement identifier.</summary>
        public string Id { get; }

        /// <summary>Localization key for the display name. Convention: "achievements.&lt;id&gt;.name".</summary>
        public string NameKey => "achievements." + Id + ".name";

        /// <summary>Localization key for the description. Convention: "achievements.&lt;id&gt;.description".</summary>
        public string DescriptionKey => "achievements." + Id + ".description";

        /// <summary>Optional evaluator for the achievement condition.</summary>
        public Func<InternetCafeGameContext, bool>? IsMet { get; }

        /// <summary>Optional format arguments for the description.</summary>
        public Func<object[]>? DescriptionArgs { get; }

        /// <summary>Trigger mask for the achievement.</summary>
        public AchievementTrigger Triggers { get; }

        /// <summary>Marks the achievement as secret.</summary>
        public bool IsSecret { get; }
    }
}
