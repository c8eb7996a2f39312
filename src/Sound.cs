/*
 * Enums for PC component classes and types, the failure reasons for installing a single component
 * or a ready-made PC, the state of an install target, and research status.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
public enum PcComponentClass
{
    Basic,
    Standard,
    Reliable,
    Performance,
    Professional,
    Premium,
    Elite,
    Turbo,
    Overclocked,
    Quantum,
    DualCpu,
    WaterCooled,
    GoldenSample,
    Cryo,
    Prototype,
}

public enum PcComponentType
{
    Processor,
    SystemBoard,
    DisplayAdapter,
    Memory,
    DiskDrive,
    ComputerCase,
    /// <summary>
    /// Cooling keeps the value 6 so that Monitor through Mouse stay at 7 to 10; removing it would
    /// renumber them. The attribute makes the compiler warn wherever Cooling is used.
    /// </summary>
    [Obsolete("Cooling is retained only to deserialize legacy data. It is not a gameplay component.")]
    Cooling,
    Monitor,
    AudioDevice,
    Keyboard,
    Mouse,
}

public enum PcComponentInstallFailureReason
{
    None,
    RuntimeNotInitialized,
    InvalidSlot,
    SlotLockedByNetworkCapacity,
    MissingComponent,
    InvalidComponentCategory,
    CustomerActiveOnTarget,
    InsufficientFunds,
    InvalidMoneyAmount,
    ComponentLockedByResearch,
    Unknown,
    ComponentAlreadyInstalled,
    ComponentNotAnUpgrade,
}

public enum ReadyPcInstallFailureReason
{
    None,
    RuntimeNotInitialized,
    MissingOffer,
    IncompleteOffer,
    InvalidOfferComponents,
    OfferAlreadySold,
    InvalidSlot,
    SlotLockedByNetworkCapacity,
    CustomerActiveOnTarget,
    InsufficientFunds,
    InvalidMoneyAmount,
    ComponentLockedByResearch,
    Unknown,
    IdenticalPcAlreadyInstalled,
    ReadyPcNotAnUpgrade,
}

public enum PcComponentInstallTargetState
{
    Unknown,
    Empty,
    Incomplete,
    Complete,
}

/// <summary>
/// Unknown is 0, so a default ResearchStatus reads as Unknown rather than Locked.
/// </summary>
public enum ResearchStatus
{
    Unknown,
    Locked,
    Available,
    Active,
    Decoded,
    Completed,
}
}
