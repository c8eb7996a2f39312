/*
 * Enums for PC traits, component category groups, ready-PC archetypes and part comparison results,
 * each numbered from zero in order.
 */
namespace InternetCafeIdle
{
public enum PcTraitType
{
    FrameBurst,
    Stability,
    BootBonus,
    Immersion,
    Controls,
}

public enum PcComponentCategoryGroup
{
    CoreParts,
    Graphics,
    Peripherals,
    Chassis,
}

public enum ReadyPcArchetype
{
    Balanced,
    Office,
    Gaming,
    Storage,
    Budget,
}

public enum ReadyPcPartCompareStatus
{
    None,
    Same,
    New,
    Upgrade,
    Downgrade,
    Changed,
}

}
