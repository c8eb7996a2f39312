using System;

namespace InternetCafeIdle
{
    public enum CafeStatus
    {
        Closed,
        Open,
    }

    /// <summary>
    /// Published when a customer finds no free PC. BlockedCustomerAttempts is the running total
    /// after this attempt.
    /// </summary>
    public readonly struct CustomerBlockedNoPc
    {
        public int BlockedCustomerAttempts { get; }

        public CustomerBlockedNoPc(int blockedCustomerAttempts)
        {
            BlockedCustomerAttempts = blockedCustomerAttempts;
        }
    }

    /// <summary>
    /// Published when a customer has gone: the departure walk ended, or an arrival was dropped
    /// before the customer sat down.
    /// </summary>
    public readonly struct CustomerDeparted
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }

        public CustomerDeparted(int customerId, int slotIndex)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
        }
    }

    /// <summary>
    /// Published after canteen machines or products change, so views refresh their ownership.
    /// </summary>
    public readonly struct CanteenChanged
    {
    }

    public enum BuildPcFailureReason
    {
        None,
        Unknown,
        RuntimeNotInitialized,
        InvalidSlot,
        SlotLockedByNetworkCapacity,
        InvalidMoneyAmount,
        InsufficientFunds,
        MissingParts,
        IncompleteParts,
        MissingRequiredPart,
        InvalidPartCategory,
        DuplicatePartCategory,
        NoApplicableParts,
        ComponentLockedByResearch,
        BuildNotAnUpgrade,
        IdenticalPcAlreadyInstalled,
    }

    /// <summary>
    /// Which game events re-check an achievement. Each of the ten flags is one bit, and
    /// AchievementCatalog keeps one bucket per bit.
    /// </summary>
    [Flags]
    public enum AchievementTrigger
    {
        None = 0,
        Money = 1 << 0,
        Customers = 1 << 1,
        Pcs = 1 << 2,
        Network = 1 << 3,
        Research = 1 << 4,
        Licences = 1 << 5,
        Canteen = 1 << 6,
        Defrag = 1 << 7,
        Counters = 1 << 8,
        Periodic = 1 << 9,
    }

    public enum DemoCompletionMilestone
    {
        None,
        DemoCompleted,
        HundredPercent,
    }

    public enum GameLanguage
    {
        English,
    }

    /// <summary>
    /// The values follow the order of the display-mode dropdown: windowed, borderless, exclusive
    /// fullscreen. Fullscreen names the last of them.
    /// </summary>
    public enum DisplayModeSetting
    {
        Windowed,
        Borderless,
        ExclusiveFullscreen,
        Fullscreen = ExclusiveFullscreen,
    }

    /// <summary>
    /// ClassicWhite is the classic cursor under the name the settings dropdown uses.
    /// </summary>
    public enum CursorAppearance
    {
        Classic,
        ClassicWhite = Classic,
        ClassicBlack,
        HighDefinition,
    }

    public enum BalanceSimulationPlayerProfile
    {
        Normal,
        Passive,
        ActiveClicker,
        OptimizedBuyer,
    }

    /// <summary>
    /// Suspects counted by HitchProbeCounters. Every value cast to int must stay below
    /// HitchProbeCounters.SuspectCount.
    /// </summary>
    public enum HitchProbeSuspect
    {
    }
}
