namespace InternetCafeIdle
{
    /// <summary>
    /// Walking distances of a customer's paths in the cafe world, so CustomerService can time the
    /// walks. Each call reports zero and false when no path can be built.
    /// </summary>
    public interface ICustomerWalkDistanceSource
    {
        bool TryGetArrivalDistance(int customerId, int slotIndex, out float distance);

        bool TryGetDepartureDistance(int customerId, int slotIndex, out float distance);

        bool TryGetTripDistances(int customerId, int slotIndex, string machineKey, out float outDistance, out float backDistance);
    }
}
