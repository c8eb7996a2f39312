/*
 * Defines the immutable data shapes that carry cafe log content from a runtime event to a
 * displayed line: typed message arguments, captured event records, a snapshot of current cafe
 * conditions, localized text variants, catalog message definitions, concrete message descriptors
 * and lag surcharge reports. Constructors normalize their input instead of rejecting it. Null
 * strings become empty, counts and durations are floored at zero, and ratios and qualities are
 * clamped. Incoming arrays are copied so later changes by the caller do not reach the stored
 * object. Text is resolved on demand through CafeLogLocalizedVariant, either from inline
 * per-locale strings or from locale-table keys.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Tagged value for a message argument: Kind tells which payload field matters, and each
    /// factory fills the other fields with zero, an empty string or BigDouble.Zero.
    /// </summary>
    [Serializable]
    public readonly struct CafeLogArgumentValue
    {
        public CafeLogArgumentKind Kind { get; }
        public string StringValue { get; }
        public int IntValue { get; }
        public double NumberValue { get; }
        public InternetCafeIdle.Numbers.BigDouble MoneyValue { get; }

        /// <summary>
        /// This is the only constructor, so every instance goes through the null-to-empty
        /// normalization of StringValue.
        /// </summary>
        private CafeLogArgumentValue(CafeLogArgumentKind kind, string stringValue, int intValue, double numberValue, InternetCafeIdle.Numbers.BigDouble moneyValue)
        { Kind = kind; StringValue = stringValue ?? string.Empty; IntValue = intValue; NumberValue = numberValue; MoneyValue = moneyValue; }

        /// <summary>
        /// Stores both the enum name and its numeric value, so Processor yields StringValue
        /// "Processor" plus its underlying integer, and a renderer can use either form.
        /// </summary>
        public static CafeLogArgumentValue Component(PcComponentType componentType)
        { return new CafeLogArgumentValue(CafeLogArgumentKind.Component, componentType.ToString(), (int)componentType, 0d, InternetCafeIdle.Numbers.BigDouble.Zero); }
        /// <summary>
        /// Same dual name-and-number encoding as Component, applied to activities.
        /// </summary>
        public static CafeLogArgumentValue Activity(CafeLogActivity activity)
        { return new CafeLogArgumentValue(CafeLogArgumentKind.Activity, activity.ToString(), (int)activity, 0d, InternetCafeIdle.Numbers.BigDouble.Zero); }
        /// <summary>
        /// Copies the integer into NumberValue as well, so Integer(kind, 7) reads as 7 through
        /// IntValue and 7.0 through NumberValue.
        /// </summary>
        public static CafeLogArgumentValue Integer(CafeLogArgumentKind kind, int value)
        { return new CafeLogArgumentValue(kind, string.Empty, value, value, InternetCafeIdle.Numbers.BigDouble.Zero); }
        /// <summary>
        /// IntValue stays 0 rather than holding a rounded copy, so a reader of IntValue sees 0 for
        /// Number(kind, 2.6).
        /// </summary>
        public static CafeLogArgumentValue Number(CafeLogArgumentKind kind, double value)
        { return new CafeLogArgumentValue(kind, string.Empty, 0, value, InternetCafeIdle.Numbers.BigDouble.Zero); }
        /// <summary>
        /// Money is the only numeric factory with a fixed kind, and the amount lives only in
        /// MoneyValue.
        /// </summary>
        public static CafeLogArgumentValue Money(InternetCafeIdle.Numbers.BigDouble value)
        { return new CafeLogArgumentValue(CafeLogArgumentKind.Money, string.Empty, 0, 0d, value); }
        /// <summary>
        /// A null value is stored as an empty string by the constructor.
        /// </summary>
        public static CafeLogArgumentValue Text(CafeLogArgumentKind kind, string value)
        { return new CafeLogArgumentValue(kind, value, 0, 0d, InternetCafeIdle.Numbers.BigDouble.Zero); }
    }

    /// <summary>
    /// Immutable runtime fact captured from the actual event source. The serialized form intentionally
    /// contains no localized prose: future templates and languages can render old facts consistently.
    /// </summary>
    [Serializable]
    public readonly struct CafeLogEventRecord
    {
        public long Sequence { get; }
        public double RuntimeSeconds { get; }
        public CafeLogEventType Type { get; }
        public CafeLogObservability Observability { get; }
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public PcComponentType ComponentType { get; }
        public float BeforeValue { get; }
        public float AfterValue { get; }
        public float Severity { get; }
        public float DurationSeconds { get; }
        public string SourceId { get; }

        /// <summary>
        /// Optional fields default to -1 for customer and slot, Processor for the component, zeros
        /// for the measurements and an empty source id; sequence, type and observability are stored
        /// as given.
        /// </summary>
        public CafeLogEventRecord(long sequence, double runtimeSeconds, CafeLogEventType type, CafeLogObservability observability,
            int customerId = -1, int slotIndex = -1, PcComponentType componentType = PcComponentType.Processor,
            float beforeValue = 0f, float afterValue = 0f, float severity = 0f, float durationSeconds = 0f, string sourceId = null)
        {
            Sequence = sequence;
            // Negative runtime stamps become 0.
            RuntimeSeconds = Math.Max(0d, runtimeSeconds);
            Type = type;
            Observability = observability;
            CustomerId = customerId;
            SlotIndex = slotIndex;
            ComponentType = componentType;
            BeforeValue = beforeValue;
            AfterValue = afterValue;
            // Severity is held in [0, 1], so 1.7 becomes 1 and -0.2 becomes 0; duration only loses
            // negatives.
            Severity = Clamp01(severity);
            DurationSeconds = Math.Max(0f, durationSeconds);
            SourceId = sourceId ?? string.Empty;
        }

        private static float Clamp01(float value)
        { return value < 0f ? 0f : value > 1f ? 1f : value; }
    }

    /// <summary>Current facts used to choose among otherwise matching situations without per-message branches.</summary>
    public readonly struct CafeLogContextSnapshot
    {
        public RuntimeGameTime GameTime { get; }
        public CafeStatus CafeStatus { get; }
        public int ActiveCustomerCount { get; }
        public int ActivePcCount { get; }
        public int AvailablePcCount { get; }
        public int PingMs { get; }
        public int LineQuality { get; }
        public bool PacketStormActive { get; }
        public CafeLogLoreFact LoreFacts { get; }

        /// <summary>
        /// Customers per active PC, capped at 1 and reported as 0 when no PC is active: 3 customers
        /// on 4 PCs gives 0.75, and 6 on 4 gives 1.
        /// </summary>
        public float OccupancyRatio
        {
            get { return ActivePcCount <= 0 ? 0f : Math.Min(1f, ActiveCustomerCount / (float)ActivePcCount); }
        }

        /// <summary>
        /// Counts and ping are floored at zero and LineQuality is clamped to 0..100, so 130 becomes
        /// 100; game time, status and lore flags are stored unchanged.
        /// </summary>
        public CafeLogContextSnapshot(RuntimeGameTime gameTime, CafeStatus cafeStatus, int activeCustomerCount,
            int activePcCount, int availablePcCount, int pingMs, int lineQuality, bool packetStormActive, CafeLogLoreFact loreFacts)
        {
            GameTime = gameTime;
            CafeStatus = cafeStatus;
            ActiveCustomerCount = Math.Max(0, activeCustomerCount);
            ActivePcCount = Math.Max(0, activePcCount);
            AvailablePcCount = Math.Max(0, availablePcCount);
            PingMs = Math.Max(0, pingMs);
            LineQuality = Math.Max(0, Math.Min(100, lineQuality));
            PacketStormActive = packetStormActive;
            LoreFacts = loreFacts;
        }
    }

    /// <summary>
    /// One text choice inside a message definition, holding either inline strings indexed by locale
    /// position or a locale-table key resolved at display time.
    /// </summary>
    public sealed class CafeLogLocalizedVariant
    {
        private readonly string[] textByLocale;

        public string VariantId { get; }
        /// <summary>When non-empty, text resolves through the app locale tables (new catalog rows).</summary>
        public string LocKey { get; }

        public bool IsKeyed { get { return !string.IsNullOrEmpty(LocKey); } }

        /// <summary>
        /// Keyed variants build a new array on each read by resolving every supported locale;
        /// inline variants return the stored array itself.
        /// </summary>
        public IReadOnlyList<string> TextByLocale
        {
            get { return IsKeyed ? ResolveAllLocales() : textByLocale; }
        }

        /// <summary>Inline text for every supported locale when no locale table key is used.</summary>
        public CafeLogLocalizedVariant(string variantId, params string[] textByLocale)
        {
            VariantId = variantId ?? string.Empty;
            LocKey = string.Empty;
            // Array.Clone makes a new array, so later edits to the caller's array do not change
            // this variant; a null argument gives an empty array.
            this.textByLocale = textByLocale != null ? (string[])textByLocale.Clone() : Array.Empty<string>();
        }

        /// <summary>Keyed text that resolves through the locale tables at display time.</summary>
        internal CafeLogLocalizedVariant(string variantId, string locKey, string[] noInlineText)
        {
            VariantId = variantId ?? string.Empty;
            LocKey = locKey ?? string.Empty;
            textByLocale = Array.Empty<string>();
        }

        /// <summary>
        /// Resolves the human-language text for <paramref name="languageCode"/>.
        ///
        /// Keyed variants resolve through the locale tables.
        /// Inline variants use the matching locale string; missing inline locales use the first inline string.
        /// </summary>
        public string Resolve(string languageCode)
        {
            // Keyed variants delegate entirely to CafeLogTextSource and never consult the inline
            // array.
            if (IsKeyed) return CafeLogTextSource.Resolve(languageCode, LocKey);

            // Falls back to the first inline string when the locale index is negative, past the
            // end, or points at blank text: with entries "Hi" and "  ", a language at index 1 gets
            // "Hi". An empty array yields an empty string.
            int locale = CafeLogLocales.GetIndex(languageCode);
            if (locale >= 0 && locale < textByLocale.Length && !string.IsNullOrWhiteSpace(textByLocale[locale]))
                return textByLocale[locale];
            return textByLocale.Length == 0 ? string.Empty : textByLocale[0];
        }

        /// <summary>
        /// For inline variants this compares only the array length with CafeLogLocales.Count, not
        /// whether each entry has text.
        /// </summary>
        public bool HasCompleteCoverage { get { return IsKeyed || textByLocale.Length == CafeLogLocales.Count; } }

        private string[] ResolveAllLocales()
        {
            // Position i of the result holds the text resolved for SupportedCodes[i].
            string[] codes = CafeLogLocales.SupportedCodes;
            var values = new string[codes.Length];
            for (int i = 0; i < codes.Length; i++)
            {
                values[i] = CafeLogTextSource.Resolve(codes[i], LocKey);
            }
            return values;
        }
    }

    /// <summary>
    /// Catalog entry that pairs selection filters with a weight, a cooldown and the variant texts
    /// to render.
    /// </summary>
    public sealed class CafeLogMessageDefinition
    {
        private readonly CafeLogLocalizedVariant[] variants;

        public string Id { get; }
        public string FamilyId { get; }
        public string SituationId { get; }
        public string RhetoricalSkeleton { get; }
        public CafeLogChannel Channel { get; }
        public CafeLogEventType Trigger { get; }
        public CafeLogIntent Intent { get; }
        public CafeLogTopic Topic { get; }
        public CustomerCommentPhase AllowedPhases { get; }
        public CafeLogEvidence RequiredEvidence { get; }
        public CafeLogEvidence ForbiddenEvidence { get; }
        public CafeLogClaim Claims { get; }
        public CafeLogLoreFact RequiredLore { get; }
        public CafeLogActivity AllowedActivities { get; }
        public CafeLogKnowledgeLevel MinimumKnowledge { get; }
        public CafeLogTone Tone { get; }
        public CafeLogRarity Rarity { get; }
        public bool HasComponentConstraint { get; }
        public PcComponentType ComponentType { get; }
        public int SelectionWeight { get; }
        public float CooldownSeconds { get; }
        public string RequiredSourceId { get; }
        public IReadOnlyList<CafeLogLocalizedVariant> Variants { get { return variants; } }

        public CafeLogMessageDefinition(string id, string familyId, string situationId, string rhetoricalSkeleton,
            CafeLogChannel channel, CafeLogEventType trigger, CafeLogIntent intent, CafeLogTopic topic,
            CustomerCommentPhase allowedPhases, CafeLogEvidence requiredEvidence, CafeLogEvidence forbiddenEvidence, CafeLogClaim claims,
            CafeLogLoreFact requiredLore, CafeLogActivity allowedActivities, CafeLogKnowledgeLevel minimumKnowledge,
            CafeLogTone tone, CafeLogRarity rarity, int selectionWeight, float cooldownSeconds, CafeLogLocalizedVariant[] variants,
            bool hasComponentConstraint = false, PcComponentType componentType = PcComponentType.Processor,
            string requiredSourceId = null)
        {
            Id = id ?? string.Empty;
            FamilyId = familyId ?? string.Empty;
            SituationId = situationId ?? string.Empty;
            RhetoricalSkeleton = rhetoricalSkeleton ?? string.Empty;
            Channel = channel;
            Trigger = trigger;
            Intent = intent;
            Topic = topic;
            AllowedPhases = allowedPhases;
            RequiredEvidence = requiredEvidence;
            ForbiddenEvidence = forbiddenEvidence;
            Claims = claims;
            RequiredLore = requiredLore;
            AllowedActivities = allowedActivities;
            MinimumKnowledge = minimumKnowledge;
            Tone = tone;
            Rarity = rarity;
            // A weight of 0 or -3 is stored as 1, and negative cooldowns become 0.
            SelectionWeight = Math.Max(1, selectionWeight);
            CooldownSeconds = Math.Max(0f, cooldownSeconds);
            // The variant array is copied; null becomes an empty array, leaving a definition with
            // no text.
            this.variants = variants != null ? (CafeLogLocalizedVariant[])variants.Clone() : Array.Empty<CafeLogLocalizedVariant>();
            HasComponentConstraint = hasComponentConstraint;
            // ComponentType defaults to Processor and is stored whether or not
            // HasComponentConstraint is set.
            ComponentType = componentType;
            RequiredSourceId = requiredSourceId ?? string.Empty;
        }
    }

    /// <summary>
    /// One concrete message chosen for display, linking a definition and variant to a speaker,
    /// slot, time, thread and its typed arguments.
    /// </summary>
    public sealed class CafeLogMessageDescriptor
    {
        private readonly CafeLogArgumentValue[] arguments;

        public long MessageId { get; }
        public string DefinitionId { get; }
        public string VariantId { get; }
        public string SpeakerId { get; }
        public string SpeakerName { get; }
        public string ProfileId { get; }
        public CafeLogChannel Channel { get; }
        public int SlotIndex { get; }
        public int PcQuality { get; }
        public double RuntimeSeconds { get; }
        public long ThreadId { get; }
        public long ReplyTargetMessageId { get; }
        public int Priority { get; }
        public bool IsHistory { get; }
        public IReadOnlyList<CafeLogArgumentValue> Arguments { get { return arguments; } }

        public CafeLogMessageDescriptor(long messageId, string definitionId, string variantId, string speakerId, string speakerName,
            string profileId, CafeLogChannel channel, int slotIndex, int pcQuality, double runtimeSeconds,
            long threadId, long replyTargetMessageId, int priority, CafeLogArgumentValue[] arguments, bool isHistory = false)
        {
            MessageId = messageId;
            DefinitionId = definitionId ?? string.Empty;
            VariantId = variantId ?? string.Empty;
            SpeakerId = speakerId ?? string.Empty;
            SpeakerName = speakerName ?? string.Empty;
            ProfileId = profileId ?? string.Empty;
            Channel = channel;
            SlotIndex = slotIndex;
            // PcQuality and RuntimeSeconds lose negatives; ids, thread, reply target and priority
            // are kept as given, including negative values.
            PcQuality = Math.Max(0, pcQuality);
            RuntimeSeconds = Math.Max(0d, runtimeSeconds);
            ThreadId = threadId;
            ReplyTargetMessageId = replyTargetMessageId;
            Priority = priority;
            IsHistory = isHistory;
            // Arguments are copied so the caller may reuse its array.
            this.arguments = arguments != null ? (CafeLogArgumentValue[])arguments.Clone() : Array.Empty<CafeLogArgumentValue>();
        }
    }

    /// <summary>Concrete, restrained public explanation for a runtime outage. This is not account-sync copy.</summary>
    public readonly struct CafeLogLagSurchargeReport
    {
        public double StartRuntimeSeconds { get; }
        public bool IsComplete { get; }
        public InternetCafeIdle.Numbers.BigDouble PayoutAmount { get; }
        public InternetCafeIdle.Numbers.BigDouble TotalAmount { get; }
        public int DayKey { get; }
        public int OutagesToday { get; }
        public bool IsTimeCredit { get; }
        public int SessionsCredited { get; }
        public float SecondsAdded { get; }
        public bool DoubleCredit { get; }

        /// <summary>
        /// Short form for a plain payout report: day key 0, one outage today, no time credit, zero
        /// sessions and seconds, and no double credit.
        /// </summary>
        public CafeLogLagSurchargeReport(double startRuntimeSeconds, bool isComplete, InternetCafeIdle.Numbers.BigDouble payoutAmount,
            InternetCafeIdle.Numbers.BigDouble totalAmount)
            : this(startRuntimeSeconds, isComplete, payoutAmount, totalAmount, 0, 1, false, 0, 0f, false) { }

        public CafeLogLagSurchargeReport(double startRuntimeSeconds, bool isComplete, InternetCafeIdle.Numbers.BigDouble payoutAmount,
            InternetCafeIdle.Numbers.BigDouble totalAmount, int dayKey, int outagesToday, bool isTimeCredit,
            int sessionsCredited, float secondsAdded, bool doubleCredit)
        {
            StartRuntimeSeconds = startRuntimeSeconds;
            IsComplete = isComplete;
            PayoutAmount = payoutAmount;
            TotalAmount = totalAmount;
            DayKey = dayKey;
            // OutagesToday is at least 1, so 0 is stored as 1; sessions and seconds only lose
            // negatives.
            OutagesToday = Math.Max(1, outagesToday);
            IsTimeCredit = isTimeCredit;
            SessionsCredited = Math.Max(0, sessionsCredited);
            SecondsAdded = Math.Max(0f, secondsAdded);
            DoubleCredit = doubleCredit;
        }
    }
}
