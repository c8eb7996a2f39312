using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The water cooler's machine key.
    /// </summary>
    public static class WaterCoolerTrip
    {
        public const string MachineKey = "WaterCooler";

        public static bool IsCoolerKey(string machineKey)
        {
            // Ordinal and case-sensitive. A null or differently cased key gives false.
            return string.Equals(machineKey, MachineKey, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// A customer's water cooler trip at a slot.
    /// </summary>
    public readonly struct WaterCoolerTripReturned
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }

        public WaterCoolerTripReturned(int customerId, int slotIndex)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
        }
    }
}
