using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// What a customer is doing at the PC. Flags, so a definition can allow several; Any holds
    /// every activity. The order follows the CafeLogActivities table.
    /// </summary>
    [Flags]
    public enum CafeLogActivity
    {
        None = 0,
        LanShooter = 1 << 0,
        Strategy = 1 << 1,
        Racing = 1 << 2,
        ChatRoom = 1 << 3,
        Email = 1 << 4,
        WebBrowsing = 1 << 5,
        Download = 1 << 6,
        FloppyCopy = 1 << 7,
        Homework = 1 << 8,
        Document = 1 << 9,
        StaticWebPage = 1 << 10,
        Any = LanShooter | Strategy | Racing | ChatRoom | Email | WebBrowsing | Download | FloppyCopy
            | Homework | Document | StaticWebPage
    }

    /// <summary>Which field of a CafeLogArgumentValue carries the value, and how it is formatted.</summary>
    public enum CafeLogArgumentKind
    {
        TextLabel = 0,
        Component,
        Activity,
        CustomerCount,
        Seconds,
        Time,
        Money,
        PcLabel,
        SpeakerName,
        LicenceTitle
    }

    public enum CafeLogCasingStyle
    {
        Sentence = 0,
        Mixed,
        Lowercase,
        UppercaseEmphasis
    }

    /// <summary>
    /// Where a line is shown. Customer is the combined, in-character log: every event may appear
    /// there, and its lines are the customer dialogue the guestbook copies. System, Warning and
    /// Technical carry only the events mapped to them.
    /// </summary>
    public enum CafeLogChannel
    {
        Customer = 0,
        Combined = Customer,
        CustomerDialogue = Customer,
        System,
        Warning,
        Technical,
        Ambient,
        Admin,
        Debug
    }

    /// <summary>What a line asserts. Each claim must be backed by the selection context.</summary>
    [Flags]
    public enum CafeLogClaim
    {
        None = 0,
        Reply = 1 << 0,
        SessionOutcome = 1 << 1,
        TechnicalDiagnosis = 1 << 2,
        ExactMetric = 1 << 3,
        SharedSpatialState = 1 << 4,
        ReturnVisit = 1 << 5,
        Conclusion = 1 << 6,
        FullSession = 1 << 7,
        PhysicalLore = 1 << 8,
        PreviousPcUse = 1 << 9
    }

    public enum CafeLogCorpusAuditCategory
    {
        Unreachable = 0,
        DuplicateId,
        DuplicateText,
        InvalidWeight,
        MissingVariant,
        MissingLocale,
        UnresolvedToken,
        NamedToken,
        ProductionMeta,
        SkeletonSpam,
        ClaimEvidenceMismatch,
        ContradictoryEvidence,
        EraAnachronism,
        CoverageGap
    }

    public enum CafeLogCorpusAuditSeverity
    {
        Warning = 0,
        Error
    }

    /// <summary>
    /// The runtime fact a record or a definition is about. None marks an empty record; a
    /// definition triggered by Generic matches every event.
    /// </summary>
    public enum CafeLogEventType
    {
        None = 0,
        Generic,
        GameStarted,
        CafeOpened,
        CafeClosed,
        DaypartChanged,
        CustomerSeated,
        CustomerDeparting,
        CustomerSessionCompleted,
        CustomerBlockedNoPc,
        CustomerIncomeEarned,
        CustomerTipEarned,
        SessionDegraded,
        SessionRecovered,
        OccupancyBecameBusy,
        OccupancyBecameQuiet,
        PcPurchased,
        PcCompleted,
        PcComponentUpgraded,
        PcPerformanceImproved,
        PcRevenueChanged,
        NetworkChanged,
        NetworkDegraded,
        NetworkRecovered,
        PacketStormStarted,
        PacketStormPeak,
        PacketStormRecovered,
        LagSurchargeStarted,
        ResearchSignalFound,
        ResearchDiscovered,
        ResearchCompleted,
        ResearcherHired,
        HardwareUnlocked,
        RuntimeWarning,
        AutosaveCompleted,
        LicencePurchased,
        Ambient
    }

    /// <summary>Facts a line may rest on. Flags: a definition requires or forbids a set.</summary>
    [Flags]
    public enum CafeLogEvidence
    {
        None = 0,
        SeatedCustomer = 1 << 0,
        SeatedAtPc = 1 << 1,
        CompletedObservation = 1 << 2,
        PartialObservation = 1 << 3,
        SessionRecovered = 1 << 4,
        SessionDegraded = 1 << 5,
        BadNetwork = 1 << 6,
        GoodNetwork = 1 << 7,
        NetworkRecovered = 1 << 8,
        PacketStorm = 1 << 9,
        PcImproved = 1 << 10,
        ComponentStrong = 1 << 11,
        ComponentWeak = 1 << 12,
        BusyCafe = 1 << 13,
        QuietCafe = 1 << 14,
        SharedEvent = 1 << 15,
        ReplyTargetExists = 1 << 16,
        SpeakerVisitedBefore = 1 << 17,
        SpeakerUsedPcBefore = 1 << 18,
        VisibleExactMetric = 1 << 19,
        TipKnownToSpeaker = 1 << 20,
        Completed = 1 << 21,
        Aborted = 1 << 22,
        SlowPc = 1 << 23,
        MidPc = 1 << 24,
        FastPc = 1 << 25,
        TimerFrozen = 1 << 26
    }

    public enum CafeLogExperienceBand
    {
        Unknown = 0,
        Slow,
        Neutral,
        Fast
    }

    public enum CafeLogExperienceFactor
    {
        None = 0,
        OverallPerformance,
        Network,
        Component,
        PacketStorm,
        Crowd,
        Session
    }

    public enum CafeLogExperienceTransitionKind
    {
        Performance = 0,
        Network,
        PacketStorm
    }

    public enum CafeLogIntent
    {
        Observation = 0,
        ActivityReaction,
        Ambient,
        Reply,
        Question,
        Advice,
        Praise,
        Complaint,
        Callback,
        Farewell,
        Milestone,
        Operations
    }

    /// <summary>How much a speaker knows. Compared by order: Novice is lowest.</summary>
    public enum CafeLogKnowledgeLevel
    {
        Novice = 0,
        Familiar,
        Informed,
        Technical,
        Expert,
        System
    }

    /// <summary>Period facts a line may mention. Flags, checked against CafeLogLoreFacts.</summary>
    [Flags]
    public enum CafeLogLoreFact
    {
        None = 0,
        LocalLanClient = 1 << 0,
        CrtDisplays = 1 << 1,
        FloppyMedia = 1 << 2,
        DialUpAndIsdn = 1 << 3,
        CoinOrTimedSessions = 1 << 4,
        PhysicalPcComponents = 1 << 5
    }

    public enum CafeLogMessageFrequency
    {
        Rare = 0,
        Occasional,
        Regular,
        Frequent
    }

    public enum CafeLogNetworkBand
    {
        Unknown = 0,
        Bad,
        Normal,
        Good
    }

    /// <summary>
    /// Who can see a fact. What a customer perceives in the session and what every non-customer
    /// channel sees of the shared room are the customer-perceived and shared-event values.
    /// </summary>
    public enum CafeLogObservability
    {
        None = 0,
        Hidden,
        SystemOnly,
        CustomerPerceived,
        CustomerVisibleMetric,
        SharedCafeEvent,
        SessionContext = CustomerPerceived,
        SharedSpatial = SharedCafeEvent,
        CafeState
    }

    public enum CafeLogPunctuationStyle
    {
        Standard = 0,
        Minimal,
        Ellipses,
        Emphatic
    }

    /// <summary>Rarer lines score higher: the value counts in the selection score.</summary>
    public enum CafeLogRarity
    {
        Uncommon = 1
    }

    public enum CafeLogRealizationErrorKind
    {
        MissingDefinition = 0,
        MissingVariant,
        MissingArgument,
        EmptyToken,
        InvalidTokenSyntax,
        MalformedToken,
        UnresolvedToken
    }

    public enum CafeLogSelectionRejectionReason
    {
        NullCandidate = 0,
        MissingId,
        TriggerMismatch,
        ChannelMismatch,
        ObservabilityMismatch,
        PhaseMismatch,
        RequiredEvidenceMissing,
        ForbiddenEvidencePresent,
        ActivityMismatch,
        LoreMismatch,
        KnowledgeTooLow,
        ComponentMismatch,
        ClaimEvidenceMissing,
        ExactCooldown,
        DynamicClaimCooldown
    }

    public enum CafeLogSessionTimelineState
    {
        Seated = 0,
        Active,
        Departing,
        Left,
        Departed
    }

    public enum CafeLogSpeakerArchetype
    {
        CompetitiveLan = 0,
        CasualPlayer,
        HardwareEnthusiast,
        NoviceEmailWeb,
        ChatSocial,
        StudentResearch,
        Downloader,
        NightBrowser,
        PriceSensitive,
        Impatient,
        QuietLurker,
        Regular,
        SharewareScout
    }

    public enum CafeLogTone
    {
        Positive = 0,
        Negative,
        Urgent
    }

    /// <summary>Message subject. The value indexes the scheduler's topic cooldowns.</summary>
    public enum CafeLogTopic
    {
        General = 0,
        Activity,
        Component,
        Crowd,
        Network,
        PacketStorm,
        Performance,
        Research,
        Session,
        Social,
        System
    }

    public enum CafeLogWritingStyle
    {
        Direct = 0,
        Conversational,
        Methodical,
        Curious,
        Playful,
        Observant,
        Concise,
        Familiar
    }

    /// <summary>
    /// When in a session a customer comments. Flags: Active while playing, Final as the customer
    /// leaves (the departing phase); Both and Any allow either.
    /// </summary>
    [Flags]
    public enum CustomerCommentPhase
    {
        None = 0,
        Active = 1 << 0,
        Final = 1 << 1,
        Departing = Final,
        Both = Active | Final,
        Any = Both
    }
}
