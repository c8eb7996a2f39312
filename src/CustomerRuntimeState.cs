using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Customers of the cafe: those walking to a seat, those seated in a session and those walking
    /// out, with the spawn timer and the running totals. CustomerService owns it; views and saves
    /// read it.
    /// </summary>
    public sealed class CustomerRuntimeState
    {
        private readonly List<CustomerArrivalRuntime> arrivingCustomers = new List<CustomerArrivalRuntime>();
        private readonly List<CustomerSessionRuntime> activeSessions = new List<CustomerSessionRuntime>();
        private readonly List<CustomerDepartureRuntime> departingCustomers = new List<CustomerDepartureRuntime>();

        public IReadOnlyList<CustomerArrivalRuntime> ArrivingCustomers => arrivingCustomers;
        public IReadOnlyList<CustomerSessionRuntime> ActiveSessions => activeSessions;
        public IReadOnlyList<CustomerDepartureRuntime> DepartingCustomers => departingCustomers;
        public int BlockedCustomerAttempts { get; internal set; }
        public BigDouble TotalCustomerIncome { get; internal set; } = BigDouble.Zero;
        public float NextSpawnTimerSeconds { get; internal set; }
        public bool HasScheduledFirstCustomerAfterOpen { get; internal set; }

        internal void AddArrival(CustomerArrivalRuntime arrival)
        {
            arrivingCustomers.Add(arrival);
        }

        internal void AddSession(CustomerSessionRuntime session)
        {
            activeSessions.Add(session);
        }

        internal void AddDeparture(CustomerDepartureRuntime departure)
        {
            departingCustomers.Add(departure);
        }

        internal void RemoveArrivalAt(int index)
        {
            arrivingCustomers.RemoveAt(index);
        }

        internal void RemoveSessionAt(int index)
        {
            activeSessions.RemoveAt(index);
        }

        internal void RemoveDepartureAt(int index)
        {
            departingCustomers.RemoveAt(index);
        }

        /// <summary>
        /// Empties all three lists; the timer and the totals are left as they are.
        /// </summary>
        internal void ClearSessions()
        {
            arrivingCustomers.Clear();
            activeSessions.Clear();
            departingCustomers.Clear();
        }

        /// <summary>
        /// A slot is taken while a customer walks to it, sits at it or walks away from it.
        /// </summary>
        public bool HasCustomerInSlot(int slotIndex)
        {
            return HasArrivalInSlot(slotIndex) || HasSessionInSlot(slotIndex) || TryGetDepartureInSlot(slotIndex, out _);
        }

        public bool HasArrivalInSlot(int slotIndex)
        {
            return TryGetArrivalInSlot(slotIndex, out _);
        }

        public bool HasSessionInSlot(int slotIndex)
        {
            return TryGetSessionInSlot(slotIndex, out _);
        }

        public bool TryGetArrivalInSlot(int slotIndex, out CustomerArrivalRuntime arrival)
        {
            arrival = arrivingCustomers.Find(customer => customer.SlotIndex == slotIndex);
            return arrival != null;
        }

        public bool TryGetSessionInSlot(int slotIndex, out CustomerSessionRuntime session)
        {
            session = activeSessions.Find(customer => customer.SlotIndex == slotIndex);
            return session != null;
        }

        public bool TryGetDepartureInSlot(int slotIndex, out CustomerDepartureRuntime departure)
        {
            departure = departingCustomers.Find(customer => customer.SlotIndex == slotIndex);
            return departure != null;
        }
    }
}
