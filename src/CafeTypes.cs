/*
 * Enums and string-constant tables used to tag lost items, click sources, manual research outcomes
 * and zones, store impact labels, panels, report values, save-file picking results and screenshot
 * scales. Only ScreenshotResolutionScale sets its values explicitly; the rest count from zero in
 * order.
 */
namespace InternetCafeIdle
{
public enum LostItemKind
{
    Walkman,
    FloppyBox,
    Pager,
}

public enum ManualClickSource
{
    Direct,
    Hold,
    Hover,
}

public enum ManualResearchLoadOutcome
{
    Charged,
    Success,
    Miss,
    Danger,
}

public enum ManualResearchOutputTier
{
    Starting,
    Newbie,
    Advanced,
}

/// <summary>
/// None is first, so an unset field or default(ManualResearchZone) reads as None.
/// </summary>
public enum ManualResearchZone
{
    None,
    Red,
    Yellow,
    Green,
}

public enum NumberNotation
{
    Standard,
    Scientific,
}

public enum PCStoreImpactTag
{
    BestROI,
    BiggestBoost,
    CheapBoost,
    Discount,
    NoGain,
    LockedByResearch,
    Incompatible,
    ManualImpact,
    CustomerImpact,
}

internal enum PCStorePartContributionUnit
{
    MoneyPerSecond,
    MoneyPerClick,
}

public enum PanelId
{
    Dashboard,
    CafeView,
    PCStore,
    Technician,
    Licences,
    Research,
    Prestige,
    Reports,
    Defrag,
    Canteen,
    Franchise,
}

/// <summary>
/// These are const strings, so their text is copied into each use at compile time. Renaming a
/// constant does not change the key it carries, but editing the string does.
/// </summary>
public static class ReportsIncomeSources
{
    public const string CustomerSessions = "customer_sessions";
    public const string CustomerTips = "customer_tips";
    public const string PcTraits = "pc_traits";
    public const string LagInvoices = "lag_invoices";
    public const string ManualClicks = "manual_clicks";
    public const string MiniGames = "mini_games";
    public const string Other = "other";
    public const string CustomerLegacy = "customer_legacy";
    public const string Unsorted = "unsorted";
}

public enum ReportsValueType
{
    String,
    DWord,
    Binary,
}

internal enum SaveFileSelectionStatus
{
    Success,
    Canceled,
    TooLarge,
    Failed,
    Busy,
}

public enum ScreenshotResolutionScale
{
    /// <summary>
    /// Each value equals its multiplier, so (int)X4 yields 4 directly.
    /// </summary>
    X1 = 1,
    X2 = 2,
    X4 = 4,
}
}
