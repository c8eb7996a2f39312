/*
 * Builds fixed, display-ready views of research state from a ResearchService: the active research
 * entry, one researcher tier, and the whole researcher panel. Each struct has a static factory
 * that queries the service once and hands raw values to a constructor, which clamps negatives,
 * limits ratios to 0..1 and fills blank text with fallbacks. A null service gives a zeroed
 * snapshot instead of an exception. The text properties (percent, points, output) are formatted
 * through RegionalFormat and Loc on every read rather than stored, while ActionText and
 * DisplayName are fixed when the snapshot is built.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// One research entry as the research panel shows it. The constructor is private, so every
    /// instance comes from FromActiveResearch or Empty.
    /// </summary>
    public readonly struct ResearchUiSnapshot
    {
        public string ResearchId { get; }
        public string DisplayName { get; }
        public float CurrentPoints { get; }
        public float RequiredPoints { get; }
        public float Progress01 { get; }
        public bool IsStarted { get; }
        public bool IsScanningSignal { get; }
        public float SignalScanProgress01 { get; }
        public bool IsDecoding { get; }
        public bool IsDiscovered { get; }
        public bool IsComplete { get; }
        public bool CanPurchase { get; }
        public string ActionText { get; }

        /// <summary>
        /// Raw points are stored as given, but both ratios are clamped here. For example, a
        /// progress of 1.4 becomes 1 and a progress of -0.2 becomes 0. The clamped ratios are the
        /// only ones PercentText and the progress bars can see.
        /// </summary>
        private ResearchUiSnapshot(string researchId, string displayName, float currentPoints, float requiredPoints, float progress01, bool isStarted, bool isScanningSignal, float signalScanProgress01, bool isDecoding, bool isDiscovered, bool isComplete, bool canPurchase, string actionText)
        {
            // A null id becomes empty so the DisplayName fallback on the next line never yields
            // null.
            ResearchId = researchId ?? string.Empty;
            // A blank display name falls back to the id, so an entry without a name still shows
            // some text.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? ResearchId : displayName;
            CurrentPoints = currentPoints;
            RequiredPoints = requiredPoints;
            Progress01 = progress01 < 0f ? 0f : progress01 > 1f ? 1f : progress01;
            IsStarted = isStarted;
            IsScanningSignal = isScanningSignal;
            SignalScanProgress01 = signalScanProgress01 < 0f ? 0f : signalScanProgress01 > 1f ? 1f : signalScanProgress01;
            IsDecoding = isDecoding;
            IsDiscovered = isDiscovered;
            IsComplete = isComplete;
            CanPurchase = canPurchase;
            // A blank action label falls back to the localized buy text. Empty() passes that same
            // key, so every snapshot has a label.
            ActionText = string.IsNullOrWhiteSpace(actionText) ? Loc.Get("research.action.buy") : actionText;
        }

        /// <summary>
        /// Uses the clamped Progress01, so the percent never shows below zero or above the full
        /// ratio, even if the points say otherwise.
        /// </summary>
        public string PercentText => RegionalFormat.FormatRatioAsPercent(Progress01);

        /// <summary>
        /// The "#,0.#" pattern groups thousands and keeps at most one decimal. For example, 1234.56
        /// and 5000 give "1,234.6 / 5,000" where commas group and the point is the decimal mark.
        /// </summary>
        public string PointsText => RegionalFormat.FormatNumber(CurrentPoints, "#,0.#")
            + " / " + RegionalFormat.FormatNumber(RequiredPoints, "#,0.#");

        /// <summary>
        /// Builds a snapshot only when the state names an active research whose definition
        /// resolves. Otherwise it returns Empty(). On the active path, IsStarted is always true and
        /// CanPurchase always false. The single-research points may then be replaced by package
        /// totals.
        /// </summary>
        public static ResearchUiSnapshot FromActiveResearch(ResearchService research)
        {
            if (research == null)
            {
                return Empty();
            }

            string researchId = research.State.ActiveResearchId;
            if (!string.IsNullOrWhiteSpace(researchId)
                && research.TryGetResearchDefinition(researchId, out ResearchDefinition activeDefinition))
            {
                ResearchProgressSnapshot activeProgress = research.GetActiveResearchProgress();
                float requiredPoints = activeProgress.RequiredPoints;
                float currentPoints = activeProgress.CurrentPoints;
                float progress01 = research.GetResearchProgress01(researchId);
                // Runs after the single-research values are read, so a package with a positive
                // total overrides them, and any other package keeps them.
                ResolveActivePackageProgress(research, ref currentPoints, ref requiredPoints, ref progress01);
                bool isComplete = research.IsResearchCompleted(researchId);
                // Each pipeline flag requires both the matching state and a research that is not
                // completed. A completed research therefore reports none of the three, whatever
                // PipelineState holds.
                bool isScanningSignal = research.State.PipelineState == ResearchPipelineState.ScanningSignal
                    && !isComplete;
                bool isDecoding = research.State.PipelineState == ResearchPipelineState.Decoding
                    && !isComplete;
                bool isDiscovered = research.State.PipelineState == ResearchPipelineState.Discovered
                    && !isComplete;
                // 15 is the same figure as
                // RuntimeDefaults.OpenInternetCafeRequiredSignalScanPoints and the 15f in
                // ResearcherUiSnapshot, so the three must change together. For example, 6 scan
                // points gives 0.4, and 20 gives 1.33, which the constructor clamps to 1.
                float signalScanProgress01 = research.State.OpenInternetCafeSignalScanProgress / 15f;
                // While the signal is still being scanned, the definition's name is replaced by
                // the localized unknown-research text, so the real name stays hidden until
                // scanning ends.
                return new ResearchUiSnapshot(researchId, isScanningSignal ? Loc.Get("research.fallback.unknown_research") : activeDefinition.DisplayName, currentPoints, requiredPoints, progress01, true, isScanningSignal, signalScanProgress01, isDecoding, isDiscovered, isComplete, false, Loc.Get("research.action.buy"));
            }
            return Empty();
        }

        /// <summary>
        /// Adds up every package entry with AddPackageResearchProgress and, if the total required
        /// is positive, overwrites all three ref values with package-wide figures. For example,
        /// entries needing 10, 20 and 30 points, where the first is decoded, the second has 5 and
        /// the third 0, give 15 / 60 and a progress of 0.25.
        /// </summary>
        private static void ResolveActivePackageProgress(ResearchService research, ref float currentPoints, ref float requiredPoints, ref float progress01)
        {
            if (research == null || research.State.ActivePackage == null)
            {
                return;
            }

            float packageCurrentPoints = 0f;
            float packageRequiredPoints = 0f;
            for (int i = 0; i < research.State.ActivePackage.Entries.Count; i++)
            {
                AddPackageResearchProgress(research, research.State.ActivePackage.Entries[i].ResearchId, ref packageCurrentPoints, ref packageRequiredPoints);
            }

            // An empty package, or one whose entries all fail to resolve, leaves the total at 0.
            // Returning here avoids dividing by zero and keeps the single-research figures.
            if (packageRequiredPoints <= 0f)
            {
                return;
            }

            currentPoints = packageCurrentPoints;
            requiredPoints = packageRequiredPoints;
            progress01 = Clamp01(packageCurrentPoints / packageRequiredPoints);
        }

        /// <summary>
        /// Adds one entry's current and required points to the running totals. A blank id or one
        /// without a definition adds nothing, so it neither counts as done nor enlarges the total.
        /// </summary>
        private static void AddPackageResearchProgress(ResearchService research, string researchId, ref float currentPoints, ref float requiredPoints)
        {
            if (research == null || string.IsNullOrWhiteSpace(researchId) || !research.TryGetResearchDefinition(researchId, out ResearchDefinition definition))
            {
                return;
            }

            float required = research.GetRequiredResearchPoints(definition.ResearchId);
            // An entry whose requirement is zero or negative is weighted as 1 point, earned only
            // once it is decoded or completed. That way it still counts in the package as done or
            // not done instead of vanishing from the total.
            if (required <= 0f)
            {
                required = 1f;
                currentPoints += research.IsResearchDecoded(definition.ResearchId) || research.IsResearchCompleted(definition.ResearchId) ? 1f : 0f;
                requiredPoints += required;
                return;
            }

            // A decoded or completed entry counts its full requirement whatever progress is
            // stored. Otherwise the raw progress is clamped to [0, required], so 12 points on a
            // requirement of 10 adds 10, and one entry cannot make up for another.
            float entryCurrent = research.IsResearchDecoded(definition.ResearchId) || research.IsResearchCompleted(definition.ResearchId)
                ? required
                : research.GetResearchProgress(definition.ResearchId);
            currentPoints += Clamp(entryCurrent, 0f, required);
            requiredPoints += required;
        }

        /// <summary>
        /// Zeroed snapshot with a blank id and name and all flags false. The constructor turns the
        /// blank name into the blank id, and the action label is the buy text.
        /// </summary>
        private static ResearchUiSnapshot Empty()
        {
            return new ResearchUiSnapshot(string.Empty, string.Empty, 0f, 0f, 0f, false, false, 0f, false, false, false, false, Loc.Get("research.action.buy"));
        }

        private static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        private static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }
    }

    /// <summary>
    /// One researcher tier as shown in the panel. It is built by FromResearch or directly through
    /// the public constructor.
    /// </summary>
    public readonly struct ResearcherTierUiSnapshot
    {
        public ResearcherType Type { get; }
        public int Count { get; }
        public float OutputPerSecond { get; }
        public Numbers.BigDouble HireCost { get; }
        public bool IsUnlocked { get; }
        public bool CanHire { get; }

        /// <summary>
        /// Clamps only count and output to zero from below. Hire cost and both flags pass through
        /// unchanged.
        /// </summary>
        public ResearcherTierUiSnapshot(
            ResearcherType type,
            int count,
            float outputPerSecond,
            Numbers.BigDouble hireCost,
            bool isUnlocked,
            bool canHire)
        {
            Type = type;
            Count = count < 0 ? 0 : count;
            OutputPerSecond = outputPerSecond < 0f ? 0f : outputPerSecond;
            HireCost = hireCost;
            IsUnlocked = isUnlocked;
            CanHire = canHire;
        }

        /// <summary>
        /// Wraps the output in the multiplier template using the same "#,0.#" pattern as the
        /// panel's other figures.
        /// </summary>
        public string OutputText => Loc.Format(
            "research.researcher.output.multiplier",
            RegionalFormat.FormatNumber(OutputPerSecond, "#,0.#"));

        /// <summary>
        /// With a null service the tier reads as zero researchers, zero output, a BigDouble.Zero
        /// cost, locked and not hireable. Otherwise each field is a separate query on the service.
        /// </summary>
        public static ResearcherTierUiSnapshot FromResearch(ResearchService research, ResearcherType type)
        {
            if (research == null)
            {
                return new ResearcherTierUiSnapshot(type, 0, 0f, Numbers.BigDouble.Zero, false, false);
            }

            return new ResearcherTierUiSnapshot(
                type,
                research.GetResearcherCount(type),
                research.GetResearcherOutputPerSecond(type),
                research.GetResearcherCost(type),
                research.IsResearcherTypeUnlocked(type),
                research.CanHireResearcher(type));
        }
    }

    /// <summary>
    /// The whole researcher panel. Interns and script kiddies have their own fields, while the
    /// Phreaker, Hacker and Elite tiers are embedded as ResearcherTierUiSnapshot values.
    /// </summary>
    public readonly struct ResearcherUiSnapshot
    {
        public int ResearcherCount { get; }
        public int ScriptKiddieCount { get; }
        public float OutputPerSecond { get; }
        public float InternOutputPerSecond { get; }
        public float ScriptKiddieOutputPerSecond { get; }
        public ResearchPipelineState PipelineState { get; }
        public float SignalScanProgress { get; }
        public float SignalScanRequired { get; }
        public Numbers.BigDouble HireCost { get; }
        public Numbers.BigDouble ScriptKiddieHireCost { get; }
        public bool CanAffordNextIntern { get; }
        public bool CanHireIntern { get; }
        public bool IsScriptKiddieUnlocked { get; }
        public bool CanHireScriptKiddie { get; }
        public ResearcherTierUiSnapshot Phreaker { get; }
        public ResearcherTierUiSnapshot Hacker { get; }
        public ResearcherTierUiSnapshot Elite { get; }

        private ResearcherUiSnapshot(
            int researcherCount,
            int scriptKiddieCount,
            float outputPerSecond,
            float internOutputPerSecond,
            float scriptKiddieOutputPerSecond,
            ResearchPipelineState pipelineState,
            float signalScanProgress,
            float signalScanRequired,
            Numbers.BigDouble hireCost,
            Numbers.BigDouble scriptKiddieHireCost,
            bool canAffordNextIntern,
            bool canHireIntern,
            bool isScriptKiddieUnlocked,
            bool canHireScriptKiddie,
            ResearcherTierUiSnapshot phreaker,
            ResearcherTierUiSnapshot hacker,
            ResearcherTierUiSnapshot elite)
        {
            ResearcherCount = researcherCount < 0 ? 0 : researcherCount;
            ScriptKiddieCount = scriptKiddieCount < 0 ? 0 : scriptKiddieCount;
            OutputPerSecond = outputPerSecond < 0f ? 0f : outputPerSecond;
            InternOutputPerSecond = internOutputPerSecond < 0f ? 0f : internOutputPerSecond;
            ScriptKiddieOutputPerSecond = scriptKiddieOutputPerSecond < 0f ? 0f : scriptKiddieOutputPerSecond;
            PipelineState = pipelineState;
            SignalScanProgress = signalScanProgress < 0f ? 0f : signalScanProgress;
            // A required value of zero or less falls back to 15, so a divide by SignalScanRequired
            // never meets zero. FromResearch always passes 15.
            SignalScanRequired = signalScanRequired <= 0f ? 15f : signalScanRequired;
            HireCost = hireCost;
            ScriptKiddieHireCost = scriptKiddieHireCost;
            CanAffordNextIntern = canAffordNextIntern;
            CanHireIntern = canHireIntern;
            IsScriptKiddieUnlocked = isScriptKiddieUnlocked;
            CanHireScriptKiddie = canHireScriptKiddie;
            Phreaker = phreaker;
            Hacker = hacker;
            Elite = elite;
        }

        /// <summary>
        /// Wraps a formatted hire price with the pipeline-specific availability note.
        /// </summary>
        public string FormatHirePrice(string formattedPrice)
        {
            string safePrice = formattedPrice ?? string.Empty;
            // The plain price is returned when an intern can be hired or cannot be afforded. Only
            // an affordable but blocked hire gets a note: claim-first while Discovered, none while
            // Idle with no interns, and the locked note otherwise. For example, affordable and
            // blocked during Decoding gives the locked text.
            if (CanHireIntern || !CanAffordNextIntern)
            {
                return safePrice;
            }

            if (PipelineState == ResearchPipelineState.Discovered)
            {
                return Loc.Format("research.researcher.hire.claim_first", safePrice);
            }

            if (PipelineState == ResearchPipelineState.Idle && ResearcherCount <= 0)
            {
                return safePrice;
            }

            return Loc.Format("research.researcher.hire.locked", safePrice);
        }

        /// <summary>
        /// Puts the raw total number into the total template. TotalOutputText below wraps the same
        /// value in the multiplier template instead.
        /// </summary>
        public string OutputText => Loc.Format(
            "research.researcher.output.total",
            FormatOutput(OutputPerSecond));

        public string TotalOutputText => FormatMultiplier(OutputPerSecond);

        public string InternOutputText => FormatMultiplier(InternOutputPerSecond);

        public string ScriptKiddieOutputText => FormatMultiplier(ScriptKiddieOutputPerSecond);

        /// <summary>
        /// Both rate texts put a fixed "1" into the multiplier template and do not read any
        /// snapshot state.
        /// </summary>
        public string SignalScanRateText => Loc.Format(
            "research.researcher.output.multiplier",
            "1");

        public string DecodeRateText => Loc.Format(
            "research.researcher.output.multiplier",
            "1");

        /// <summary>
        /// A null service gives zero counts, so the count-based output fallbacks (1 per intern, 8
        /// per script kiddie) are zero as well. The costs fall back to 25 and 300, matching
        /// FirstResearcherCostUsd and FirstScriptKiddieCostUsd, and every hire flag is false.
        /// </summary>
        public static ResearcherUiSnapshot FromResearch(ResearchService research)
        {
            int researcherCount = research == null ? 0 : research.State.ResearcherCount;
            int scriptKiddieCount = research == null ? 0 : research.State.ScriptKiddieCount;
            float internOutput = research == null
                ? researcherCount
                : research.GetResearcherOutputPerSecond(ResearcherType.Intern);
            float scriptKiddieOutput = research == null
                ? scriptKiddieCount * 8
                : research.GetResearcherOutputPerSecond(ResearcherType.ScriptKiddie);
            ResearcherTierUiSnapshot phreaker = ResearcherTierUiSnapshot.FromResearch(research, ResearcherType.Phreaker);
            ResearcherTierUiSnapshot hacker = ResearcherTierUiSnapshot.FromResearch(research, ResearcherType.Hacker);
            ResearcherTierUiSnapshot elite = ResearcherTierUiSnapshot.FromResearch(research, ResearcherType.Elite);
            // Total output sums all five tiers. For example, 3 interns at 1, 2 script kiddies at 8
            // and one phreaker at 40 give 3 + 16 + 40 = 59.
            return new ResearcherUiSnapshot(
                researcherCount,
                scriptKiddieCount,
                internOutput + scriptKiddieOutput
                    + phreaker.OutputPerSecond
                    + hacker.OutputPerSecond
                    + elite.OutputPerSecond,
                internOutput,
                scriptKiddieOutput,
                research == null ? ResearchPipelineState.Idle : research.State.PipelineState,
                research == null ? 0f : research.State.OpenInternetCafeSignalScanProgress,
                15f,
                research == null ? (Numbers.BigDouble)25 : research.GetResearcherCost(ResearcherType.Intern),
                research == null ? (Numbers.BigDouble)300 : research.GetResearcherCost(ResearcherType.ScriptKiddie),
                research != null && research.CanAffordResearcher(ResearcherType.Intern),
                research != null && research.CanHireResearcher(ResearcherType.Intern),
                research != null && research.IsResearcherTypeUnlocked(ResearcherType.ScriptKiddie),
                research != null && research.CanHireResearcher(ResearcherType.ScriptKiddie),
                phreaker,
                hacker,
                elite);
        }

        private static string FormatOutput(float value)
        {
            return RegionalFormat.FormatNumber(value, "#,0.#");
        }

        private static string FormatMultiplier(float value)
        {
            return Loc.Format(
                "research.researcher.output.multiplier",
                FormatOutput(value));
        }
    }
}
