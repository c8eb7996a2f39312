using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    // One PC row's walk from the street to its desk, plus a Canteen detour: the
    // slots from FirstSlotIndex..LastSlotIndex use EntryPoints as their way in
    // and ExitPoints as the way back. An empty EntryPoints/ExitPoints list falls back
    // to the shared street entry/exit points. CanteenPoints is the walk inside the
    // row: from the row's corridor to the machine's Customer Queue, and back the
    // same way. A route is only used once the opened hall seats reach
    // FromHallSeats, so rooms that are not opened yet are never walked into.
    [Serializable]
    public sealed class CafeWorldCustomerRoute
    {
        /// <summary>
        /// Slot bounds are inclusive at both ends. If first is greater than last, the route never
        /// matches.
        /// </summary>
        [SerializeField, Min(0), Tooltip("First PC slot index (inclusive) whose customers walk this route.")]
        private int firstSlotIndex;
        [SerializeField, Min(0), Tooltip("Last PC slot index (inclusive) whose customers walk this route.")]
        private int lastSlotIndex;
        [SerializeField, Min(0), Tooltip("Opened hall seats from which this route is used (30 = LAN room opened, 42 = back room, 51 = corner unit). Rooms that are visible but not opened yet are never walked into.")]
        private int fromHallSeats;
        [SerializeField, Tooltip("Ordered arrival points from the street to this room's row corridor, before the desk's Approach and Stand points. The last point's Y is the route's row corridor. Empty = the Customer Entry Path Points.")]
        private List<Transform> entryPoints = new List<Transform>();
        [SerializeField, Tooltip("Ordered departure points after the desk's Stand and Approach points, ending at the street exit. Empty = the Customer Exit Path Points.")]
        private List<Transform> exitPoints = new List<Transform>();
        [SerializeField, Tooltip("Ordered Canteen trip points after the row corridor and before the machine's Customer Queue. The way back is the same walk reversed. Empty = straight from the row corridor to the machine.")]
        private List<Transform> canteenPoints = new List<Transform>();

        public CafeWorldCustomerRoute()
        {
        }

        public CafeWorldCustomerRoute(int firstSlotIndex, int lastSlotIndex, int fromHallSeats, List<Transform> entryPoints, List<Transform> exitPoints, List<Transform> canteenPoints)
        {
            this.firstSlotIndex = firstSlotIndex;
            this.lastSlotIndex = lastSlotIndex;
            this.fromHallSeats = fromHallSeats;
            // Null lists become empty, so the list properties are never null. Empty lists fall
            // back to the shared street points.
            this.entryPoints = entryPoints ?? new List<Transform>();
            this.exitPoints = exitPoints ?? new List<Transform>();
            this.canteenPoints = canteenPoints ?? new List<Transform>();
        }

        public int FirstSlotIndex => firstSlotIndex;
        public int LastSlotIndex => lastSlotIndex;
        public int FromHallSeats => fromHallSeats;
        public IReadOnlyList<Transform> EntryPoints => entryPoints;
        public IReadOnlyList<Transform> ExitPoints => exitPoints;
        public IReadOnlyList<Transform> CanteenPoints => canteenPoints;

        public bool Matches(int slotIndex, int openedHallSeats)
        {
            // For example, first 0, last 5 and FromHallSeats 30 match slot 3 only once 30 or more
            // hall seats are open.
            return slotIndex >= firstSlotIndex && slotIndex <= lastSlotIndex && fromHallSeats <= openedHallSeats;
        }
    }

    // Remembers which table slots were visible at the previous refresh and
    // reports the slots that a refresh shows for the first time.
    // The first refresh after a Reset is a baseline.
    public sealed class CafeWorldTableShownTracker
    {
        /// <summary>
        /// Holds only the previous refresh's visible slots. A slot hidden once and then shown again
        /// is reported as new again.
        /// </summary>
        private readonly HashSet<int> shownSlotBases = new HashSet<int>();
        private readonly List<int> newlyShownSlotBases = new List<int>();
        private bool hasObservedRefresh;

        public void Reset()
        {
            shownSlotBases.Clear();
            newlyShownSlotBases.Clear();
            hasObservedRefresh = false;
        }

        // Returns the slot bases that this refresh shows for the first time
        // (empty on the first refresh after a Reset). The returned list is
        // reused by the next refresh.
        public IReadOnlyList<int> Observe(IReadOnlyList<int> visibleSlotBases)
        {
            newlyShownSlotBases.Clear();
            // A null list counts as empty. It also clears the remembered set, so everything
            // visible on the next refresh is reported.
            for (int i = 0; visibleSlotBases != null && i < visibleSlotBases.Count; i++)
            {
                // Nothing is reported until a baseline refresh has been seen.
                if (hasObservedRefresh && !shownSlotBases.Contains(visibleSlotBases[i])) newlyShownSlotBases.Add(visibleSlotBases[i]);
            }

            shownSlotBases.Clear();
            for (int i = 0; visibleSlotBases != null && i < visibleSlotBases.Count; i++) shownSlotBases.Add(visibleSlotBases[i]);
            hasObservedRefresh = true;
            // Returned in ascending order whatever the input order.
            newlyShownSlotBases.Sort();
            return newlyShownSlotBases;
        }
    }
}
