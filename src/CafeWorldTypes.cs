namespace InternetCafeIdle
{
/// <summary>
/// The logical camera states of the Cafe View: the main panel and the Cafe Log mini view. The main
/// view is zero, so an unset profile field reads MainCafeView.
/// </summary>
public enum CafeViewCameraProfileId
{
    MainCafeView,
    CafeLogMiniView,
}

/// <summary>
/// Currency tiers from the smallest denomination up. The sprite catalog indexes its arrays by the
/// value and compares ordinals, so the order is the tier order 0..9.
/// </summary>
public enum CafeWorldCurrencyKind
{
    BronzeCoin,
    SilverCoin,
    DollarBill,
    DollarStack,
    BigDollarStack,
    VeryBigDollarStack,
    GoldBar,
    GoldBar10M,
    GoldBar100M,
    GoldBar1B,
}

public enum CafeWorldCurrencyMotionClass
{
    Coin,
    Bill,
    Stack,
    GoldBar,
}

public enum CafeWorldCustomerActorPhase
{
    Arriving,
    Seated,
    Trip,
    Departing,
}

/// <summary>
/// Screen frame families of a cafe PC. Small is zero, the size a cleared screen resets to.
/// </summary>
public enum CafeWorldPcScreenSize
{
    Small,
    Medium,
    Large,
}

public enum CanteenEffectKind
{
    IncomeBoost,
    ExtendSession,
    LeaveTip,
    NeighbourBoost,
    PlayAgain,
    Thirsty,
    Habit,
    SeatRefill,
    BringFriend,
    InstantCash,
}
}
