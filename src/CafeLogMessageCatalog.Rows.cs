/*
 * Builds every catalog row once, in the static constructor, as domain arrays of message
 * definitions. Two factories do the building: CustomerLine makes lines spoken in the customer
 * voices, and SystemLine makes speakerless lines. Both factories derive the locale keys and the
 * intent label from the semantic string. The combined list and the id index are only wrapped in
 * Lazy here, so neither is built until something first reads All or the index.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// The catalog rows. Each domain holds the lines for the events the director plans or posts;
    /// the text of every variant lives in the locale tables under its key.
    /// </summary>
    public static partial class CafeLogMessageCatalog
    {
        /// <summary>
        /// The domain arrays are all assigned before the two Lazy fields at the end are created.
        /// Because of that, BuildAll and BuildIndex only ever run against fully populated arrays,
        /// once the type has finished initializing.
        /// </summary>
        static CafeLogMessageCatalog()
        {
            // Each CustomerLine row pairs an id ("clv2." prefix) with a semantic. For
            // "perf.income" the factory yields the keys "cafelog.v2.perf.income.plain" through
            // "cafelog.v2.perf.income.techie".
            PerformanceDefinitions = new[]
            {
                CustomerLine("clv2.perf.income", "perf.income", CafeLogEventType.CustomerIncomeEarned,
                    CafeLogIntent.Observation, CafeLogTopic.Performance, CustomerCommentPhase.Active, CafeLogTone.Positive)
            };
            // A matched pair: the degraded row carries a Complaint intent with Negative tone, and
            // the recovered row carries Praise with Positive tone. Both use the Network topic.
            NetworkDefinitions = new[]
            {
                CustomerLine("clv2.net.degraded", "net.degraded", CafeLogEventType.NetworkDegraded,
                    CafeLogIntent.Complaint, CafeLogTopic.Network, CustomerCommentPhase.Active, CafeLogTone.Negative),
                CustomerLine("clv2.net.recovered", "net.recovered", CafeLogEventType.NetworkRecovered,
                    CafeLogIntent.Praise, CafeLogTopic.Network, CustomerCommentPhase.Active, CafeLogTone.Positive)
            };
            ComponentDefinitions = new[]
            {
                CustomerLine("clv2.component.upgraded", "component.upgraded", CafeLogEventType.PcComponentUpgraded,
                    CafeLogIntent.Observation, CafeLogTopic.Component, CustomerCommentPhase.Active, CafeLogTone.Positive)
            };
            ActivityDefinitions = new[]
            {
                CustomerLine("clv2.activity.ambient", "activity.ambient", CafeLogEventType.Ambient,
                    CafeLogIntent.Observation, CafeLogTopic.Activity, CustomerCommentPhase.Active, CafeLogTone.Positive)
            };
            SocialDefinitions = new[]
            {
                CustomerLine("clv2.social.tip", "social.tip", CafeLogEventType.CustomerTipEarned,
                    CafeLogIntent.Praise, CafeLogTopic.General, CustomerCommentPhase.Active, CafeLogTone.Positive)
            };
            // The seated row is limited to the Active phase. The farewell row is limited to Final,
            // so it only fits a customer's closing comment.
            SessionDefinitions = new[]
            {
                CustomerLine("clv2.session.seated", "session.seated", CafeLogEventType.CustomerSeated,
                    CafeLogIntent.Observation, CafeLogTopic.Session, CustomerCommentPhase.Active, CafeLogTone.Positive),
                CustomerLine("clv2.session.farewell", "session.farewell", CafeLogEventType.CustomerDeparting,
                    CafeLogIntent.Farewell, CafeLogTopic.Session, CustomerCommentPhase.Final, CafeLogTone.Positive)
            };
            // These rows go to three channels (System, Warning and Technical). Each has exactly
            // one plain variant and the phase Any, as SystemLine sets.
            SystemDefinitions = new[]
            {
                SystemLine("clv2.sys.research.note", "sys.research.note", CafeLogChannel.System,
                    CafeLogEventType.ResearchCompleted, CafeLogIntent.Milestone, CafeLogTopic.Research),
                SystemLine("clv2.sys.licence.purchased", "sys.licence.purchased", CafeLogChannel.System,
                    CafeLogEventType.LicencePurchased, CafeLogIntent.Operations, CafeLogTopic.System),
                SystemLine("clv2.sys.autosave", "sys.autosave", CafeLogChannel.System,
                    CafeLogEventType.AutosaveCompleted, CafeLogIntent.Operations, CafeLogTopic.System),
                SystemLine("clv2.warn.runtime", "warn.runtime", CafeLogChannel.Warning,
                    CafeLogEventType.RuntimeWarning, CafeLogIntent.Complaint, CafeLogTopic.General),
                SystemLine("clv2.tech.lag.surcharge.started", "tech.lag.surcharge.started", CafeLogChannel.Technical,
                    CafeLogEventType.LagSurchargeStarted, CafeLogIntent.Operations, CafeLogTopic.PacketStorm)
            };
            // A reply answers whatever the thread was about, so it matches every trigger; only a
            // context with a reply target supports its Reply claim.
            ConversationDefinitions = new[]
            {
                CustomerLine("clv2.conversation.reply", "conversation.reply", CafeLogEventType.Generic,
                    CafeLogIntent.Reply, CafeLogTopic.General, CustomerCommentPhase.Active, CafeLogTone.Positive,
                    CafeLogClaim.Reply)
            };
            // A non-null empty array, so this domain contributes zero rows.
            ComponentDeepDefinitions = Array.Empty<CafeLogMessageDefinition>();
            // The storm rows mirror the network pair, adding a Peak step. Started and peak are
            // Negative complaints, while recovered is Positive praise, all under the PacketStorm
            // topic.
            NetworkDeepDefinitions = new[]
            {
                CustomerLine("clv2.storm.started", "storm.started", CafeLogEventType.PacketStormStarted,
                    CafeLogIntent.Complaint, CafeLogTopic.PacketStorm, CustomerCommentPhase.Active, CafeLogTone.Negative),
                CustomerLine("clv2.storm.peak", "storm.peak", CafeLogEventType.PacketStormPeak,
                    CafeLogIntent.Complaint, CafeLogTopic.PacketStorm, CustomerCommentPhase.Active, CafeLogTone.Negative),
                CustomerLine("clv2.storm.recovered", "storm.recovered", CafeLogEventType.PacketStormRecovered,
                    CafeLogIntent.Praise, CafeLogTopic.PacketStorm, CustomerCommentPhase.Active, CafeLogTone.Positive)
            };
            // Crowd rows are neutral observations. The session rows form a degraded/recovered pair
            // with opposite tones.
            SocialSessionDeepDefinitions = new[]
            {
                CustomerLine("clv2.crowd.busy", "crowd.busy", CafeLogEventType.OccupancyBecameBusy,
                    CafeLogIntent.Observation, CafeLogTopic.Crowd, CustomerCommentPhase.Active, CafeLogTone.Positive),
                CustomerLine("clv2.crowd.quiet", "crowd.quiet", CafeLogEventType.OccupancyBecameQuiet,
                    CafeLogIntent.Observation, CafeLogTopic.Crowd, CustomerCommentPhase.Active, CafeLogTone.Positive),
                CustomerLine("clv2.session.degraded", "session.degraded", CafeLogEventType.SessionDegraded,
                    CafeLogIntent.Complaint, CafeLogTopic.Session, CustomerCommentPhase.Active, CafeLogTone.Negative),
                CustomerLine("clv2.session.recovered", "session.recovered", CafeLogEventType.SessionRecovered,
                    CafeLogIntent.Praise, CafeLogTopic.Session, CustomerCommentPhase.Active, CafeLogTone.Positive)
            };
            // Research rows come from CafeWorldLine, taking an id constant plus a semantic, rather
            // than from the two factories below.
            ResearchDefinitions = new[]
            {
                CafeWorldLine(ResearchExtraSessionDefinitionId, "research.extra_session", CafeLogTopic.Research),
                CafeWorldLine(ResearchFriendGroupDefinitionId, "research.friend_group", CafeLogTopic.Research)
            };
            HallDefinitions = Array.Empty<CafeLogMessageDefinition>();
            // Four rows use the Social topic. The cooler row alone uses Session.
            CafeWorldDefinitions = new[]
            {
                CafeWorldLine(CafeWorldDogVisitDefinitionId, "dog.visit", CafeLogTopic.Social),
                CafeWorldLine(CafeWorldLostWalkmanDefinitionId, "lost.walkman", CafeLogTopic.Social),
                CafeWorldLine(CafeWorldLostFloppyBoxDefinitionId, "lost.floppybox", CafeLogTopic.Social),
                CafeWorldLine(CafeWorldLostPagerDefinitionId, "lost.pager", CafeLogTopic.Social),
                CafeWorldLine(CafeWorldCoolerDefinitionId, "cooler", CafeLogTopic.Session)
            };
            // BuildAll is deferred until All is first read.
            AllLazy = new Lazy<IReadOnlyList<CafeLogMessageDefinition>>(BuildAll);
            // The index reads All, so the first index lookup also forces the combined list to be
            // built.
            ByIdLazy = new Lazy<IReadOnlyDictionary<string, CafeLogMessageDefinition>>(() => BuildIndex(All));
        }

        /// <summary>
        /// A customer line planned from an event: one variant per voice, keyed
        /// "cafelog.v2." + semantic + ".plain" through ".techie".
        /// </summary>
        private static CafeLogMessageDefinition CustomerLine(
            string id,
            string semantic,
            CafeLogEventType trigger,
            CafeLogIntent intent,
            CafeLogTopic topic,
            CustomerCommentPhase phases,
            CafeLogTone tone,
            CafeLogClaim claims = CafeLogClaim.None)
        {
            // The fourth argument joins the intent's enum name to the semantic. For example,
            // Complaint with "net.degraded" gives "Complaint.net.degraded". The channel is always
            // Customer, evidence and lore are None, knowledge is Novice, rarity is Uncommon, and
            // the 1 and 0f are fixed. Variants are listed in the order plain, casual, gamer,
            // techie, and all four share the semantic prefix.
            return new CafeLogMessageDefinition(
                id, semantic, semantic, intent + "." + semantic,
                CafeLogChannel.Customer, trigger, intent, topic, phases,
                CafeLogEvidence.None, CafeLogEvidence.None, claims, CafeLogLoreFact.None, CafeLogActivity.Any,
                CafeLogKnowledgeLevel.Novice, tone, CafeLogRarity.Uncommon, 1, 0f,
                new CafeLogLocalizedVariant[]
                {
                    CafeLogLocales.Keyed("plain", "cafelog.v2." + semantic + ".plain"),
                    CafeLogLocales.Keyed("casual", "cafelog.v2." + semantic + ".casual"),
                    CafeLogLocales.Keyed("gamer", "cafelog.v2." + semantic + ".gamer"),
                    CafeLogLocales.Keyed("techie", "cafelog.v2." + semantic + ".techie")
                });
        }

        /// <summary>A line without a speaker, keyed "cafelog.v2." + semantic + ".plain".</summary>
        private static CafeLogMessageDefinition SystemLine(
            string id,
            string semantic,
            CafeLogChannel channel,
            CafeLogEventType trigger,
            CafeLogIntent intent,
            CafeLogTopic topic)
        {
            // Unlike CustomerLine, the caller picks the channel. The phase is fixed to Any, tone
            // is always Positive, claims are None, and only a plain variant exists. For example,
            // "sys.autosave" gives the single key "cafelog.v2.sys.autosave.plain" and the label
            // "Operations.sys.autosave".
            return new CafeLogMessageDefinition(
                id, semantic, semantic, intent + "." + semantic,
                channel, trigger, intent, topic, CustomerCommentPhase.Any,
                CafeLogEvidence.None, CafeLogEvidence.None, CafeLogClaim.None, CafeLogLoreFact.None, CafeLogActivity.Any,
                CafeLogKnowledgeLevel.Novice, CafeLogTone.Positive, CafeLogRarity.Uncommon, 1, 0f,
                new[] { CafeLogLocales.Keyed("plain", "cafelog.v2." + semantic + ".plain") });
        }
    }
}
