/*
 * Carries research, hiring, unlock, customer and Temp Files notifications as small immutable
 * structs sent through the runtime event dispatcher. Each struct copies its constructor arguments
 * into get-only properties. Null string arguments become empty strings, so subscribers can compare
 * ids without null checks, while numbers are stored exactly as given, with no clamping.
 * ResearchService publishes the research, hiring and unlock events. ResearchNoteService subscribes
 * to several of them, such as choice selections, staff points, junk added, friend groups and
 * completions, and turns them into cafe log notes.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// A researcher has been hired.
    /// </summary>
    public readonly struct ResearcherHired
    {
        /// <summary>
        /// This is the total over every researcher type at publish time. ResearchService passes
        /// State.TotalResearcherCount, not the count of the type just hired.
        /// </summary>
        public int ResearcherCount { get; }
        /// <summary>
        /// The amount actually spent on this hire, after the hire cost reduction.
        /// </summary>
        public Numbers.BigDouble Cost { get; }

        public ResearcherHired(int researcherCount, Numbers.BigDouble cost)
        {
            ResearcherCount = researcherCount;
            Cost = cost;
        }
    }

    /// <summary>
    /// A research project has begun.
    /// </summary>
    public readonly struct ResearchStarted
    {
        public string ResearchId { get; }
        public string DisplayName { get; }

        public ResearchStarted(string researchId, string displayName)
        {
            ResearchId = researchId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
        }
    }

    /// <summary>
    /// Signal scan progress changed.
    /// </summary>
    public readonly struct ResearchSignalScanProgressChanged
    {
        /// <summary>
        /// Points gathered in the current signal scan. ResearchService publishes this value capped
        /// at RequiredPoints, which is the fixed scan requirement, so it never exceeds it.
        /// </summary>
        public float CurrentPoints { get; }
        public float RequiredPoints { get; }

        public ResearchSignalScanProgressChanged(float currentPoints, float requiredPoints)
        {
            CurrentPoints = currentPoints;
            RequiredPoints = requiredPoints;
        }
    }

    /// <summary>
    /// A signal has been found for a research project.
    /// </summary>
    public readonly struct ResearchSignalFound
    {
        public string ResearchId { get; }
        public string DisplayName { get; }

        public ResearchSignalFound(string researchId, string displayName)
        {
            ResearchId = researchId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
        }
    }

    /// <summary>
    /// Research project progress changed.
    /// </summary>
    public readonly struct ResearchProgressChanged
    {
        public string ResearchId { get; }
        public float CurrentPoints { get; }
        public float RequiredPoints { get; }

        public ResearchProgressChanged(string researchId, float currentPoints, float requiredPoints)
        {
            ResearchId = researchId ?? string.Empty;
            CurrentPoints = currentPoints;
            RequiredPoints = requiredPoints;
        }
    }

    /// <summary>
    /// A research project has finished.
    /// </summary>
    public readonly struct ResearchCompleted
    {
        public string ResearchId { get; }
        public string DisplayName { get; }

        public ResearchCompleted(string researchId, string displayName)
        {
            ResearchId = researchId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
        }
    }

    /// <summary>
    /// Published after the money has been spent and before a purchase or choice switch applies its
    /// effects. ChoiceId is empty for single-choice research. IsSwitch and PreviousChoiceId are set
    /// only by a choice switch, and a null PreviousChoiceId is stored as empty.
    /// </summary>
    public readonly struct ResearchPurchaseStarting
    {
        public string ResearchId { get; }
        public string ChoiceId { get; }
        public bool IsSwitch { get; }
        public string PreviousChoiceId { get; }

        public ResearchPurchaseStarting(
            string researchId,
            string choiceId,
            bool isSwitch = false,
            string previousChoiceId = null)
        {
            ResearchId = researchId ?? string.Empty;
            ChoiceId = choiceId ?? string.Empty;
            IsSwitch = isSwitch;
            PreviousChoiceId = previousChoiceId ?? string.Empty;
        }
    }

    /// <summary>
    /// Published last, after a choice's effects are applied, the research is completed or a switch
    /// has rebuilt the modifiers. ResearchNoteService matches ResearchId against the peak-hour
    /// calendar research to restart its peak window.
    /// </summary>
    public readonly struct ResearchChoiceSelected
    {
        public string ResearchId { get; }
        public string ChoiceId { get; }
        public string DisplayName { get; }

        public ResearchChoiceSelected(string researchId, string choiceId, string displayName)
        {
            ResearchId = researchId ?? string.Empty;
            ChoiceId = choiceId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
        }
    }

    /// <summary>
    /// SourceId is one of three things: the research id whose effects were applied, the modifier
    /// rebuild id, or a debug label.
    /// </summary>
    public readonly struct ResearchEffectsChanged
    {
        public string SourceId { get; }

        public ResearchEffectsChanged(string sourceId)
        {
            SourceId = sourceId ?? string.Empty;
        }
    }

    /// <summary>
    /// Published once, when a manual research output tier unlocks for the first time outside a
    /// modifier rebuild. Both output values are full-charge rates per second. The unlock leaves the
    /// charge untouched, so ResearchService passes equal previous and new charge values.
    /// </summary>
    public readonly struct ManualResearchOutputTierChanged
    {
        public ManualResearchOutputTier Tier { get; }
        public float PreviousFullChargeOutputPerSecond { get; }
        public float NewFullChargeOutputPerSecond { get; }
        public float PreviousCharge01 { get; }
        public float NewCharge01 { get; }

        public ManualResearchOutputTierChanged(
            ManualResearchOutputTier tier,
            float previousFullChargeOutputPerSecond,
            float newFullChargeOutputPerSecond,
            float previousCharge01,
            float newCharge01)
        {
            Tier = tier;
            PreviousFullChargeOutputPerSecond = previousFullChargeOutputPerSecond;
            NewFullChargeOutputPerSecond = newFullChargeOutputPerSecond;
            PreviousCharge01 = previousCharge01;
            NewCharge01 = newCharge01;
        }
    }

    /// <summary>
    /// Published when an applied effect unlocked a hardware or component tier, when a rebuild
    /// changed those sets, or on the debug PC Store unlock.
    /// </summary>
    public readonly struct HardwareUnlockChanged
    {
        public string SourceId { get; }

        public HardwareUnlockChanged(string sourceId)
        {
            SourceId = sourceId ?? string.Empty;
        }
    }

    /// <summary>
    /// Published when an effect enables a PC Store tag, when a rebuild changed the enabled tag set,
    /// or on the debug PC Store unlock.
    /// </summary>
    public readonly struct PcStoreTagsChanged
    {
        public string SourceId { get; }

        public PcStoreTagsChanged(string sourceId)
        {
            SourceId = sourceId ?? string.Empty;
        }
    }

    /// <summary>
    /// Published together with ResearchEffectsChanged every time modifier changes are announced,
    /// right after ModifierRevision is bumped.
    /// </summary>
    public readonly struct GameplayModifiersChanged
    {
        public string SourceId { get; }

        public GameplayModifiersChanged(string sourceId)
        {
            SourceId = sourceId ?? string.Empty;
        }
    }

    /// <summary>
    /// A research project has been discovered.
    /// </summary>
    public readonly struct ResearchDiscovered
    {
        public string ResearchId { get; }
        public string DisplayName { get; }

        public ResearchDiscovered(string researchId, string displayName)
        {
            ResearchId = researchId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
        }
    }

    /// <summary>
    /// Raised when the research that ResearchService treats as the end of the demo completes, and
    /// carries that research id.
    /// </summary>
    public readonly struct DemoCompleted
    {
        public string ResearchId { get; }

        public DemoCompleted(string researchId)
        {
            ResearchId = researchId ?? string.Empty;
        }
    }

    /// <summary>
    /// ResearchNoteService ignores groups of one or fewer and keys pending groups by SlotIndex. A
    /// later arrival in the same slot therefore replaces the earlier group.
    /// </summary>
    public readonly struct CustomerFriendGroupArrived
    {
        public int SlotIndex { get; }
        public int GroupSize { get; }

        public CustomerFriendGroupArrived(int slotIndex, int groupSize)
        {
            SlotIndex = slotIndex;
            GroupSize = groupSize;
        }
    }

    /// <summary>
    /// Staff research points were paid over the given seconds.
    /// </summary>
    public readonly struct ResearchStaffPointsPaid
    {
        /// <summary>
        /// Points are already scaled by the pipeline phase multiplier and by the share of banked
        /// seconds that were not bonus seconds. Seconds counts only those non-bonus seconds.
        /// </summary>
        public float Points { get; }
        public float Seconds { get; }

        public ResearchStaffPointsPaid(float points, float seconds)
        {
            Points = points;
            Seconds = seconds;
        }
    }

    /// <summary>
    /// Temp Files junk was added to the given number of disks.
    /// </summary>
    public readonly struct DefragLagJunkAdded
    {
        /// <summary>
        /// ResearchNoteService ignores events whose megabytes or disk count is not positive. Within
        /// one merge window it sums the megabytes and keeps the largest disk count.
        /// </summary>
        public Numbers.BigDouble Megabytes { get; }
        public int DiskCount { get; }

        public DefragLagJunkAdded(Numbers.BigDouble megabytes, int diskCount)
        {
            Megabytes = megabytes;
            DiskCount = diskCount;
        }
    }
}
