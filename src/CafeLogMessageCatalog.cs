/*
 * Assembles the CafeLog V2 message definitions from per-domain arrays into one read-only list and
 * looks definitions up by id or by source id. BuildAll copies the domains in a fixed order and
 * checks each entry through AddDomain. The order it produces decides which definition
 * TryGetBySourceId returns first. BuildIndex turns a definition list into an ordinal-keyed
 * dictionary that rejects duplicate ids. CafeWorldLine builds café-world observation lines that
 * share one fixed set of channel, trigger, tone and rarity values and differ only by id, semantic
 * name and topic.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace InternetCafeIdle
{
    public static partial class CafeLogMessageCatalog
    {
        public const string CafeWorldDogVisitDefinitionId = "clv2.cafeworld.dog.visit";
        public const string CafeWorldLostWalkmanDefinitionId = "clv2.cafeworld.lost.walkman";
        public const string CafeWorldLostFloppyBoxDefinitionId = "clv2.cafeworld.lost.floppybox";
        public const string CafeWorldLostPagerDefinitionId = "clv2.cafeworld.lost.pager";
        public const string CafeWorldCoolerDefinitionId = "clv2.cafeworld.cooler";
        public const string ResearchExtraSessionDefinitionId = "clv2.research.extra_session";
        public const string ResearchFriendGroupDefinitionId = "clv2.research.friend_group";

        /// <summary>
        /// Any of these domain arrays may be null: AddDomain skips a null array, so that domain
        /// adds nothing to All.
        /// </summary>
        private static readonly CafeLogMessageDefinition[] ActivityDefinitions;
        private static readonly CafeLogMessageDefinition[] CafeWorldDefinitions;
        private static readonly CafeLogMessageDefinition[] ComponentDefinitions;
        private static readonly CafeLogMessageDefinition[] ComponentDeepDefinitions;
        private static readonly CafeLogMessageDefinition[] ConversationDefinitions;
        private static readonly CafeLogMessageDefinition[] HallDefinitions;
        private static readonly CafeLogMessageDefinition[] NetworkDefinitions;
        private static readonly CafeLogMessageDefinition[] NetworkDeepDefinitions;
        private static readonly CafeLogMessageDefinition[] PerformanceDefinitions;
        private static readonly CafeLogMessageDefinition[] ResearchDefinitions;
        private static readonly CafeLogMessageDefinition[] SessionDefinitions;
        private static readonly CafeLogMessageDefinition[] SocialDefinitions;
        private static readonly CafeLogMessageDefinition[] SocialSessionDeepDefinitions;
        private static readonly CafeLogMessageDefinition[] SystemDefinitions;
        /// <summary>
        /// BuildAll reads the domain arrays, so they must be assigned before All is first read, or
        /// the cached list will lack those domains.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<CafeLogMessageDefinition>> AllLazy;
        private static readonly Lazy<IReadOnlyDictionary<string, CafeLogMessageDefinition>> ByIdLazy;

        /// <summary>
        /// Each part of the result that depends on the semantic name is derived from it. For
        /// example, semantic "x" gives the third value "observation.x" and the keys
        /// "cafelog.v2.x.plain", "cafelog.v2.x.casual", "cafelog.v2.x.gamer" and
        /// "cafelog.v2.x.techie". The semantic name is passed unchanged as both the second and
        /// third constructor arguments.
        /// </summary>
        private static CafeLogMessageDefinition CafeWorldLine(
            string id,
            string semantic,
            CafeLogTopic topic)
        {
            return new CafeLogMessageDefinition(
                id,
                semantic,
                semantic,
                "observation." + semantic,
                CafeLogChannel.Customer,
                CafeLogEventType.ResearchCompleted,
                CafeLogIntent.Observation,
                topic,
                CustomerCommentPhase.Both,
                CafeLogEvidence.SeatedAtPc,
                CafeLogEvidence.None,
                CafeLogClaim.None,
                CafeLogLoreFact.None,
                CafeLogActivity.None,
                CafeLogKnowledgeLevel.Novice,
                CafeLogTone.Positive,
                CafeLogRarity.Uncommon,
                1,
                0f,
                new CafeLogLocalizedVariant[]
                {
                    CafeLogLocales.Keyed("plain", "cafelog.v2." + semantic + ".plain"),
                    CafeLogLocales.Keyed("casual", "cafelog.v2." + semantic + ".casual"),
                    CafeLogLocales.Keyed("gamer", "cafelog.v2." + semantic + ".gamer"),
                    CafeLogLocales.Keyed("techie", "cafelog.v2." + semantic + ".techie")
                },
                false,
                PcComponentType.Processor,
                null);
        }

        /// <summary>
        /// Scans All in build order and returns the first definition whose channel, trigger and
        /// non-empty RequiredSourceId all match. The comparison is ordinal and case-sensitive.
        /// Definitions with an empty RequiredSourceId can never be returned here, and a null or
        /// empty sourceId returns false without scanning.
        /// </summary>
        public static bool TryGetBySourceId(
            CafeLogChannel channel,
            CafeLogEventType trigger,
            string sourceId,
            out CafeLogMessageDefinition definition)
        {
            if (!string.IsNullOrEmpty(sourceId))
            {
                // This is a linear scan, so its cost grows with the total number of definitions in
                // every domain.
                for (int index = 0; index < All.Count; index++)
                {
                    CafeLogMessageDefinition candidate = All[index];
                    if (candidate.Channel != channel || candidate.Trigger != trigger)
                        continue;
                    if (candidate.RequiredSourceId.Length > 0 &&
                        string.Equals(candidate.RequiredSourceId, sourceId, StringComparison.Ordinal))
                    {
                        definition = candidate;
                        return true;
                    }
                }
            }

            // On every miss the out parameter is null, including when sourceId was null or empty.
            definition = null;
            return false;
        }

        public static IReadOnlyList<CafeLogMessageDefinition> All
        {
            get => AllLazy.Value;
        }

        public static bool TryGetById(string id, out CafeLogMessageDefinition definition)
        {
            // This guard is needed because Dictionary.TryGetValue throws ArgumentNullException for
            // a null key; an empty id is also reported as not found.
            if (string.IsNullOrEmpty(id))
            {
                definition = null;
                return false;
            }

            return ByIdLazy.Value.TryGetValue(id, out definition);
        }

        /// <summary>
        /// The call order sets the order of All. If two definitions match the same channel, trigger
        /// and source id, the one from the earlier domain, such as Performance before CafeWorld,
        /// wins in TryGetBySourceId.
        /// </summary>
        private static IReadOnlyList<CafeLogMessageDefinition> BuildAll()
        {
            List<CafeLogMessageDefinition> definitions = new List<CafeLogMessageDefinition>();
            AddDomain(definitions, PerformanceDefinitions);
            AddDomain(definitions, NetworkDefinitions);
            AddDomain(definitions, ComponentDefinitions);
            AddDomain(definitions, ActivityDefinitions);
            AddDomain(definitions, SocialDefinitions);
            AddDomain(definitions, SessionDefinitions);
            AddDomain(definitions, SystemDefinitions);
            AddDomain(definitions, ConversationDefinitions);
            AddDomain(definitions, ComponentDeepDefinitions);
            AddDomain(definitions, NetworkDeepDefinitions);
            AddDomain(definitions, SocialSessionDeepDefinitions);
            AddDomain(definitions, ResearchDefinitions);
            AddDomain(definitions, HallDefinitions);
            AddDomain(definitions, CafeWorldDefinitions);
            // The list is wrapped as read-only so callers of All cannot add to or reorder the
            // shared list.
            return new ReadOnlyCollection<CafeLogMessageDefinition>(definitions);
        }

        private static void AddDomain(
            List<CafeLogMessageDefinition> destination,
            IReadOnlyList<CafeLogMessageDefinition> source)
        {
            if (source == null)
                return;
            for (int index = 0; index < source.Count; index++)
            {
                CafeLogMessageDefinition definition = source[index];
                // A single bad entry throws and stops the build, so a null definition or one
                // without an id can never reach All or the index.
                if (definition == null || string.IsNullOrEmpty(definition.Id))
                    throw new InvalidOperationException("CafeLog V2 contains an empty definition.");
                destination.Add(definition);
            }
        }

        /// <summary>
        /// Keys are compared ordinally, so ids differing only in case are kept as separate entries.
        /// This method assumes there are no null entries, which AddDomain ensures for lists built
        /// by BuildAll.
        /// </summary>
        private static IReadOnlyDictionary<string, CafeLogMessageDefinition> BuildIndex(
            IReadOnlyList<CafeLogMessageDefinition> definitions)
        {
            Dictionary<string, CafeLogMessageDefinition> index =
                new Dictionary<string, CafeLogMessageDefinition>(StringComparer.Ordinal);
            for (int definitionIndex = 0; definitionIndex < definitions.Count; definitionIndex++)
            {
                CafeLogMessageDefinition definition = definitions[definitionIndex];
                // This check runs before Add so the exception names the repeated id, instead of
                // the generic ArgumentException that Dictionary.Add would throw.
                if (index.ContainsKey(definition.Id))
                    throw new InvalidOperationException(
                        "Duplicate CafeLog V2 definition id: " + definition.Id);
                index.Add(definition.Id, definition);
            }

            return new ReadOnlyDictionary<string, CafeLogMessageDefinition>(index);
        }
    }
}
