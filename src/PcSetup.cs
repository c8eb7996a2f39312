/*
 * Turns off nullable reference analysis for the file, which then declares runtime failure reasons
 * and a performance comparison result for PC parts.
 */
#nullable disable

using System;
using Random = System.Random;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace InternetCafeIdle
{
public enum RuntimeFailureReason
{
    None,
    Unknown,
    RuntimeAlreadyStarted,
    RuntimeNotStarted,
    CafeAlreadyClosed,
    CafeAlreadyOpen,
    InvalidCafeName,
    InvalidPhysicalSlotCount,
    InvalidNetworkCapacity,
    BankruptcyLocked,
    InsufficientFunds,
    PhysicalSlotUnavailable,
    NetworkCapacityExceeded,
    SaveUnavailable,
    UnsupportedAction,
    InvalidMoneyAmount,
    StarterPcAlreadyPurchased,
    NoAvailablePcSlot,
    InvalidPcSlot,
    PcSlotLockedByCapacity,
    PcSlotOccupied,
    PcSlotEmpty,
    PcIncomplete,
    /// <summary>
    /// The explicit 24 fixes this member and the two after it (25 and 26) whatever changes above.
    /// PcIncomplete is 22, so no member has 23.
    /// </summary>
    ResearchPanelNotRevealed = 24,
    ResearchAlreadyCompleted,
    ResearchUnavailable,
}

public enum PcPartsPerformanceDelta
{
    Unknown,
    Worse,
    Equal,
    Better,
}
}
