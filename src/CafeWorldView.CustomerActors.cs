/*
 * Keeps the on-screen customer figures in step with the customer simulation, and builds the
 * local-space walking paths they follow. RefreshCustomerActorsFromState reads arrivals, active
 * sessions and departures. It updates each PC's screen and mouse and the seat foreground slots,
 * then starts, resumes or seats an actor per customer and retires actors no longer listed.
 * TickCustomerTrips runs separately: it advances actors away on a canteen trip from the canteen
 * service and seats them again once the trip is over. Actors come from a reusable pool and are
 * tracked in customerActorsById. customerActorRemovalBuffer is a shared scratch list that several
 * methods clear and refill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed partial class CafeWorldView : MonoBehaviour, ICustomerWalkDistanceSource
    {
        /// <summary>
        /// Path for a trip that leaves the seat and goes back along the arrival path. It starts at
        /// the seat, then finds the arrival point (index 1 or later) nearest the spot in XY and
        /// replays the arrival path backwards from its last point to that one. It ends with a step
        /// to the spot's x at the current y, then the spot itself. Example: with four arrival
        /// points where index 2 is nearest, the order is seat, 3, 2, then the two spot steps.
        /// </summary>
        internal static Vector3[] BuildCoolerTripPath(Vector3 seatPosition, Vector3[] arrivalPath, Vector3 spotPosition)
        {
            // Every point except the final spot itself is moved onto the spot's z.
            float spotZ = spotPosition.z;
            List<Vector3> points = new List<Vector3>();
            AppendCustomerPathPoint(points, new Vector3(seatPosition.x, seatPosition.y, spotZ));

            int arrivalCount = arrivalPath != null ? arrivalPath.Length : 0;
            int emergeIndex = arrivalCount - 1;
            float emergeDistance = float.MaxValue;
            // The scan runs from the end and uses a strict comparison, so on equal distances the
            // highest index wins. Index 0 is never picked here; with one or no arrival points,
            // emergeIndex stays at count - 1.
            for (int i = arrivalCount - 1; i >= 1; i--)
            {
                Vector3 point = arrivalPath[i];
                float distance = new Vector2(point.x - spotPosition.x, point.y - spotPosition.y).sqrMagnitude;
                if (distance < emergeDistance)
                {
                    emergeDistance = distance;
                    emergeIndex = i;
                }
            }

            // The i >= 0 guard matters when arrivalPath is null or empty: emergeIndex is then -1
            // and no arrival point is added.
            for (int i = arrivalCount - 1; i >= emergeIndex && i >= 0; i--)
            {
                AppendCustomerPathPoint(points, new Vector3(arrivalPath[i].x, arrivalPath[i].y, spotZ));
            }

            Vector3 lastPoint = points[points.Count - 1];
            // This step keeps the last y and moves only along x, so the final approach to the spot
            // is an L-shaped turn rather than a diagonal.
            AppendCustomerPathPoint(points, new Vector3(spotPosition.x, lastPoint.y, spotZ));
            AppendCustomerPathPoint(points, spotPosition);
            return points.ToArray();
        }

        /// <summary>
        /// First reuses a component already on this object. A new one is added only while the
        /// application is playing, so outside play mode the field can stay null.
        /// </summary>
        private void EnsureResearchPropsView()
        {
            if (researchPropsView == null)
            {
                researchPropsView = GetComponent<CafeWorldResearchPropsView>();
            }

            if (researchPropsView == null && Application.isPlaying)
            {
                researchPropsView = gameObject.AddComponent<CafeWorldResearchPropsView>();
            }
        }

        public CafeWorldResearchPropsView ResearchProps
        {
            get { return researchPropsView; }
        }

        /// <summary>
        /// The sorting order is filled in whenever a binding exists, even one without an active PC,
        /// but the result is true only when that PC is active. Without a binding the order is 0.
        /// </summary>
        internal bool TryGetDeskPropSortingOrder(int slotIndex, out int sortingOrder)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            sortingOrder = binding != null ? binding.MoneySortingOrder : 0;
            return binding != null && binding.HasActivePc;
        }

        /// <summary>
        /// Both positions are needed; if either local position cannot be resolved, both outputs
        /// stay Vector3.zero and the result is false. Local points are converted to world space
        /// through this view's transform.
        /// </summary>
        internal bool TryGetCustomerStandWorldPositions(int slotIndex, out Vector3 standWorldPosition, out Vector3 approachWorldPosition)
        {
            standWorldPosition = Vector3.zero;
            approachWorldPosition = Vector3.zero;
            if (!TryGetCustomerStandLocalPosition(slotIndex, out Vector3 standLocal) ||
                !TryGetCustomerApproachLocalPosition(slotIndex, out Vector3 approachLocal))
            {
                return false;
            }

            standWorldPosition = transform.TransformPoint(standLocal);
            approachWorldPosition = transform.TransformPoint(approachLocal);
            return true;
        }

        /// <summary>
        /// A customer counts as shown seated only if its actor exists, is not destroyed, is active
        /// and enabled, and is in the Seated phase.
        /// </summary>
        internal bool IsCustomerShownSeated(int customerId)
        {
            return customerActorsById.TryGetValue(customerId, out CafeWorldCustomerActorView actor) &&
                   actor != null &&
                   actor.isActiveAndEnabled &&
                   actor.Phase == CafeWorldCustomerActorPhase.Seated;
        }

        /// <summary>
        /// A zero or negative amount queues nothing.
        /// </summary>
        internal void PlayDeskMoneyBurst(int slotIndex, BigDouble amount)
        {
            if (amount > BigDouble.Zero)
            {
                QueueMoneyBillBurst(slotIndex, amount, false);
            }
        }

        /// <summary>
        /// A trip actor keeps walking while the canteen service reports its trip with elapsed time
        /// below the total. No canteen service, no trip record, or elapsed time reaching the total
        /// all finish the trip. Finished ids are collected first because FinishCustomerTrip can
        /// remove dictionary entries, which cannot happen during the foreach.
        /// </summary>
        private void TickCustomerTrips()
        {
            if (customerActorsById.Count == 0)
            {
                return;
            }

            CanteenService canteenService = context != null ? context.Canteen : null;
            customerTripFinishBuffer.Clear();
            foreach (KeyValuePair<int, CafeWorldCustomerActorView> entry in customerActorsById)
            {
                CafeWorldCustomerActorView actor = entry.Value;
                if (actor == null || actor.Phase != CafeWorldCustomerActorPhase.Trip)
                {
                    continue;
                }

                if (canteenService != null &&
                    canteenService.TryGetTrip(entry.Key, out CanteenTripInfo trip) &&
                    trip.ElapsedSeconds < trip.TotalSeconds)
                {
                    actor.SetTripElapsed(trip.ElapsedSeconds);
                    continue;
                }

                customerTripFinishBuffer.Add(entry.Key);
            }

            for (int i = 0; i < customerTripFinishBuffer.Count; i++)
            {
                FinishCustomerTrip(customerTripFinishBuffer[i]);
            }

            customerTripFinishBuffer.Clear();
        }

        /// <summary>
        /// Seats the actor back at its own slot. If seating fails (no customer character, no
        /// binding or no seat position), the actor keeps its old phase, and that is the signal to
        /// drop it. After seating, the slot's mouse shows in use only when the slot still holds a
        /// session.
        /// </summary>
        private void FinishCustomerTrip(int customerId)
        {
            if (!customerActorsById.TryGetValue(customerId, out CafeWorldCustomerActorView actor) ||
                actor == null)
            {
                return;
            }

            int slotIndex = actor.SlotIndex;
            SetCustomerSeated(customerId, slotIndex);
            if (actor.Phase != CafeWorldCustomerActorPhase.Seated)
            {
                RemoveCustomerActor(customerId);
                return;
            }

            CustomerRuntimeState customerState = context != null && context.Customers != null
                ? context.Customers.State
                : null;
            bool hasSession = customerState != null && customerState.HasSessionInSlot(slotIndex);
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            binding?.SetMouseInUse(hasSession);
        }

        /// <summary>
        /// The child machine list, inactive ones included, is gathered once and reused until
        /// vendingMachineCacheValid is cleared. Each call filters it down to the machines currently
        /// shown.
        /// </summary>
        private CafeWorldVendingMachineView ResolveVendingMachine(string machineKey)
        {
            if (!vendingMachineCacheValid)
            {
                vendingMachineCache.Clear();
                GetComponentsInChildren(true, vendingMachineCache);
                vendingMachineCacheValid = true;
            }

            vendingMachineBuffer.Clear();
            for (int i = 0; i < vendingMachineCache.Count; i++)
            {
                if (vendingMachineCache[i] != null && vendingMachineCache[i].IsShown)
                {
                    vendingMachineBuffer.Add(vendingMachineCache[i]);
                }
            }

            // Keyed machines become eligible only when more than 15 hall seats are open.
            CafeWorldVendingMachineView result = SelectVendingMachine(vendingMachineBuffer, machineKey, OpenedHallSeats > 15);
            vendingMachineBuffer.Clear();
            return result;
        }

        /// <summary>
        /// Returns the first shown keyed machine whose key matches exactly (ordinal), and only when
        /// keyed machines are open. Otherwise it returns the first shown machine without a key, or
        /// null. Example: [keyless A, keyed "x" B] with key "x" gives B when opened and A when not.
        /// An empty or null key always yields the keyless fallback.
        /// </summary>
        private static CafeWorldVendingMachineView SelectVendingMachine(IReadOnlyList<CafeWorldVendingMachineView> shownMachines, string machineKey, bool keyedMachinesOpened)
        {
            CafeWorldVendingMachineView fallback = null;
            for (int i = 0; shownMachines != null && i < shownMachines.Count; i++)
            {
                CafeWorldVendingMachineView candidate = shownMachines[i];
                if (candidate == null)
                {
                    continue;
                }

                if (!candidate.HasMachineKey)
                {
                    fallback = fallback != null ? fallback : candidate;
                    continue;
                }

                if (keyedMachinesOpened &&
                    !string.IsNullOrEmpty(machineKey) &&
                    string.Equals(candidate.MachineKey, machineKey, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return fallback;
        }

        private CafeWorldCustomerRoute FindCustomerRoute(int slotIndex)
        {
            if (customerRoutes == null || customerRoutes.Count == 0)
            {
                return null;
            }

            // The route index depends on the open hall seat count as well as the slot, so the same
            // slot can use a different route once more seats open.
            int index = FindCustomerRouteIndex(customerRoutes, slotIndex, OpenedHallSeats);
            return index >= 0 ? customerRoutes[index] : null;
        }

        /// <summary>
        /// Scans from the end of the list, so when several routes match, the one configured last
        /// wins. Returns -1 for a null list or when nothing matches.
        /// </summary>
        private static int FindCustomerRouteIndex(IReadOnlyList<CafeWorldCustomerRoute> routes, int slotIndex, int openedHallSeats)
        {
            for (int i = routes != null ? routes.Count - 1 : -1; i >= 0; i--)
            {
                if (routes[i] != null && routes[i].Matches(slotIndex, openedHallSeats))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A route's own list is used if it holds at least one non-null transform. An empty, null
        /// or all-null list falls back to the defaults.
        /// </summary>
        private static IReadOnlyList<Transform> SelectRoutePoints(IReadOnlyList<Transform> routePoints, IReadOnlyList<Transform> defaultPoints)
        {
            for (int i = 0; routePoints != null && i < routePoints.Count; i++)
            {
                if (routePoints[i] != null)
                {
                    return routePoints;
                }
            }

            return defaultPoints;
        }

        private float ResolveRouteCorridorY(CafeWorldCustomerRoute route, float fallbackY)
        {
            // Corridor height is the y of the last entry point in local space. This call
            // overwrites customerConfiguredPathBuffer, so any path held in that buffer is lost.
            List<Vector3> entryPoints = CollectLocalPoints(SelectRoutePoints(route != null ? route.EntryPoints : null, customerEntryPathPoints), 0f, customerConfiguredPathBuffer);
            return entryPoints.Count > 0 ? entryPoints[entryPoints.Count - 1].y : fallbackY;
        }

        /// <summary>
        /// Converts each world position into this view's local space, replaces z with the given
        /// value and skips null transforms. The list passed in is cleared, filled and returned.
        /// </summary>
        private List<Vector3> CollectLocalPoints(IReadOnlyList<Transform> points, float z, List<Vector3> into)
        {
            into.Clear();
            for (int i = 0; points != null && i < points.Count; i++)
            {
                if (points[i] == null)
                {
                    continue;
                }

                Vector3 localPoint = transform.InverseTransformPoint(points[i].position);
                into.Add(new Vector3(localPoint.x, localPoint.y, z));
            }

            return into;
        }

        /// <summary>
        /// Walk from the seat to the canteen spot: seat, stand, approach, then up or down to the
        /// corridor height at the approach x. It then follows each canteen point, goes to the queue
        /// point (or to the spot's x at the last y when there is none), and ends at the spot. All
        /// points after the first three use the stand z; the capacity covers the largest count of
        /// canteen points plus six.
        /// </summary>
        private static Vector3[] BuildRoomCanteenTripPath(
            Vector3 seatPosition,
            Vector3 standPosition,
            Vector3 approachPosition,
            float corridorY,
            IReadOnlyList<Vector3> canteenPoints,
            bool hasQueuePoint,
            Vector3 queuePosition,
            Vector3 spotPosition)
        {
            float standZ = standPosition.z;
            int canteenCount = canteenPoints != null ? canteenPoints.Count : 0;
            List<Vector3> points = new List<Vector3>(canteenCount + 6);

            AppendCustomerPathPoint(points, seatPosition);
            AppendCustomerPathPoint(points, standPosition);
            AppendCustomerPathPoint(points, approachPosition);
            AppendCustomerPathPoint(points, new Vector3(approachPosition.x, corridorY, standZ));

            for (int i = 0; i < canteenCount; i++)
            {
                AppendCustomerPathPoint(points, new Vector3(canteenPoints[i].x, canteenPoints[i].y, standZ));
            }

            // With no canteen points, this is the corridor point appended just above.
            Vector3 lastCanteenPoint = points[points.Count - 1];
            AppendCustomerPathPoint(
                points,
                hasQueuePoint
                    ? new Vector3(queuePosition.x, queuePosition.y, standZ)
                    : new Vector3(spotPosition.x, lastCanteenPoint.y, standZ));
            AppendCustomerPathPoint(points, new Vector3(spotPosition.x, spotPosition.y, standZ));
            return points.ToArray();
        }

        /// <summary>
        /// Only keyless machines and slot indices below 15 take the corner route.
        /// </summary>
        private static bool UsesFirstHallCornerTrip(bool machineHasKey, int slotIndex)
        {
            return !machineHasKey && slotIndex < 15;
        }

        /// <summary>
        /// Takes the first exit point whose y lies within 0.001 of the hall lane; returns null when
        /// none does. The exit points up to that one form the seat-to-lane leg. The path then runs
        /// along the lane to the spot's x and finally to the spot, all at the stand z. Example:
        /// with exit y values [2, 1, 0] and lane 1, exitIndex is 1, so points 0 and 1 are used.
        /// </summary>
        private static Vector3[] BuildRoomCornerTripPath(Vector3 seatPosition, Vector3 standPosition, Vector3 approachPosition, IReadOnlyList<Vector3> exitPoints, float hallLaneY, Vector3 spotPosition)
        {
            int exitIndex = -1;
            for (int i = 0; exitPoints != null && i < exitPoints.Count; i++)
            {
                if (Mathf.Abs(exitPoints[i].y - hallLaneY) > 0.001f)
                {
                    continue;
                }

                exitIndex = i;
                break;
            }

            if (exitIndex < 0)
            {
                return null;
            }

            List<Vector3> inboundExit = new List<Vector3>(exitIndex + 1);
            for (int i = 0; i <= exitIndex; i++)
            {
                inboundExit.Add(exitPoints[i]);
            }

            float standZ = standPosition.z;
            List<Vector3> points = new List<Vector3>(exitIndex + 8);
            AppendCustomerPathPoint(points, new Vector3(seatPosition.x, seatPosition.y, standZ));
            // The false flag matches the departure path further down, so this leg is built in the
            // seat-outward direction.
            Vector3[] transition = BuildCustomerTransitionPath(inboundExit, approachPosition, standPosition, false);
            for (int i = 0; i < transition.Length; i++)
            {
                AppendCustomerPathPoint(points, new Vector3(transition[i].x, transition[i].y, standZ));
            }

            AppendCustomerPathPoint(points, new Vector3(spotPosition.x, hallLaneY, standZ));
            AppendCustomerPathPoint(points, new Vector3(spotPosition.x, spotPosition.y, standZ));
            return points.ToArray();
        }

        /// <summary>
        /// Always returns a new array and leaves the input untouched; a null path gives an empty
        /// array.
        /// </summary>
        private static Vector3[] ReverseCustomerPath(Vector3[] path)
        {
            Vector3[] reversed = new Vector3[path != null ? path.Length : 0];
            for (int i = 0; i < reversed.Length; i++)
            {
                reversed[i] = path[path.Length - 1 - i];
            }

            return reversed;
        }

        /// <summary>
        /// Average speed is path length divided by each leg's duration, and both legs must stay
        /// within maxSpeed. A zero or negative duration puts no limit on that leg. Example: length
        /// 6, out 2s gives 3, back 1s gives 6; with maxSpeed 4 the trip is not walkable.
        /// </summary>
        private static bool IsTripWalkable(float pathLength, float outSeconds, float backSeconds, float maxSpeed)
        {
            return (outSeconds <= 0f || pathLength / outSeconds <= maxSpeed) &&
                   (backSeconds <= 0f || pathLength / backSeconds <= maxSpeed);
        }

        /// <summary>
        /// Order matters here. With no state, every actor is cleared. PC screens are synced before
        /// the character check, so screens update even when no figures can be drawn. Seat
        /// foreground is set for every session slot before the per-customer passes, and those
        /// passes switch it off for customers who are away on a trip.
        /// </summary>
        private void RefreshCustomerActorsFromState()
        {
            if (context == null || context.Customers == null || context.Customers.State == null)
            {
                ClearCustomerActors();
                return;
            }

            CustomerRuntimeState state = context.Customers.State;
            SyncPcScreenStates(state);
            if (customerCharacter == null)
            {
                ClearCustomerActors();
                return;
            }

            // Collects every customer id listed in any of the three lists; actors whose id is
            // missing at the end are retired.
            HashSet<int> active = new HashSet<int>();
            SyncCustomerSeatForegroundSlots(state);
            for (int i = 0; i < state.ArrivingCustomers.Count; i++)
            {
                CustomerArrivalRuntime arrival = state.ArrivingCustomers[i];
                if (arrival == null)
                {
                    continue;
                }

                active.Add(arrival.CustomerId);
                if (!IsCustomerActorCurrent(arrival.CustomerId, arrival.SlotIndex, CafeWorldCustomerActorPhase.Arriving))
                {
                    // The actor is rebuilt with progress taken from the duration and remaining
                    // seconds, so a replayed arrival continues from part way along the path.
                    PlayCustomerArrival(arrival.CustomerId, arrival.SlotIndex, arrival.DurationSeconds, GetElapsedProgress01(arrival.DurationSeconds, arrival.RemainingSeconds));
                }
            }

            for (int i = 0; i < state.ActiveSessions.Count; i++)
            {
                CustomerSessionRuntime session = state.ActiveSessions[i];
                if (session == null)
                {
                    continue;
                }

                active.Add(session.CustomerId);
                // If the actor is already on a trip at this slot, or a trip can be resumed, the
                // else branch runs. Otherwise the customer is seated, unless it is already seated
                // at this slot.
                if (!IsCustomerActorCurrent(session.CustomerId, session.SlotIndex, CafeWorldCustomerActorPhase.Trip) &&
                    !TryResumeCustomerTrip(session.CustomerId, session.SlotIndex))
                {
                    if (!IsCustomerActorCurrent(session.CustomerId, session.SlotIndex, CafeWorldCustomerActorPhase.Seated))
                    {
                        SetCustomerSeated(session.CustomerId, session.SlotIndex);
                    }
                }
                else
                {
                    // The customer is away from the seat, so the mouse is released and the seat
                    // leaves the foreground, overriding the earlier foreground sync for this slot.
                    CafeWorldPcSlotBinding srcBinding = FindSlotBinding(session.SlotIndex);
                    srcBinding?.SetMouseInUse(false);
                    SetCustomerSeatForeground(session.SlotIndex, false);
                }
            }

            for (int i = 0; i < state.DepartingCustomers.Count; i++)
            {
                CustomerDepartureRuntime departure = state.DepartingCustomers[i];
                if (departure == null)
                {
                    continue;
                }

                active.Add(departure.CustomerId);
                if (!IsCustomerActorCurrent(departure.CustomerId, departure.SlotIndex, CafeWorldCustomerActorPhase.Departing))
                {
                    PlayCustomerDeparture(departure.CustomerId, departure.SlotIndex, departure.DurationSeconds, GetElapsedProgress01(departure.DurationSeconds, departure.RemainingSeconds));
                }
            }

            // Destroyed actors are removed as well as ids no longer listed. Ids are buffered
            // because the dictionary cannot change while it is being enumerated.
            customerActorRemovalBuffer.Clear();
            foreach (KeyValuePair<int, CafeWorldCustomerActorView> entry in customerActorsById)
            {
                if (!active.Contains(entry.Key) || entry.Value == null)
                {
                    customerActorRemovalBuffer.Add(entry.Key);
                }
            }

            for (int i = 0; i < customerActorRemovalBuffer.Count; i++)
            {
                RemoveCustomerActor(customerActorRemovalBuffer[i]);
            }

            customerActorRemovalBuffer.Clear();
        }

        /// <summary>
        /// Slots without an active PC are left untouched. A session takes precedence over an
        /// arrival in the same slot, and only a session marks the mouse in use.
        /// </summary>
        private void SyncPcScreenStates(CustomerRuntimeState customerState)
        {
            if (customerState == null)
            {
                return;
            }

            for (int i = 0; i < slotBindings.Count; i++)
            {
                CafeWorldPcSlotBinding slot = slotBindings[i];
                if (slot == null || !slot.HasActivePc)
                {
                    continue;
                }

                if (customerState.HasSessionInSlot(slot.SlotIndex))
                {
                    ShowSeatedScreen(slot);
                    slot.SetMouseInUse(true);
                }
                else if (customerState.HasArrivalInSlot(slot.SlotIndex))
                {
                    slot.ShowArrivingBlueScreen();
                    slot.SetMouseInUse(false);
                }
                else
                {
                    slot.ShowWaitingBlackScreen();
                    slot.SetMouseInUse(false);
                }
            }
        }

        /// <summary>
        /// An actor is current only when its slot and its phase both match. Any difference makes
        /// the caller replay or re-seat it.
        /// </summary>
        private bool IsCustomerActorCurrent(int customerId, int slotIndex, CafeWorldCustomerActorPhase phase)
        {
            return customerActorsById.TryGetValue(customerId, out CafeWorldCustomerActorView actor) &&
                   actor != null &&
                   actor.SlotIndex == slotIndex &&
                   actor.Phase == phase;
        }

        /// <summary>
        /// When no path can be built, nothing changes and any existing actor keeps its current
        /// state.
        /// </summary>
        private void PlayCustomerArrival(int customerId, int slotIndex, float durationSeconds, float normalizedProgress)
        {
            if (customerCharacter == null || !TryBuildCustomerArrivalPath(customerId, slotIndex, out Vector3[] path))
            {
                return;
            }

            CafeWorldCustomerActorView actor = EnsureCustomerActor(customerId, slotIndex);
            actor.PlayPath(
                slotIndex,
                path,
                durationSeconds,
                normalizedProgress,
                CafeWorldCustomerActorPhase.Arriving);
        }

        /// <summary>
        /// Requires a customer character, a slot binding and a seat position. On failure nothing is
        /// changed, which FinishCustomerTrip detects by checking the phase.
        /// </summary>
        private void SetCustomerSeated(int customerId, int slotIndex)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            if (customerCharacter == null ||
                binding == null ||
                !binding.TryGetSeatLocalPosition(transform, customerSeatOffset, out Vector3 seatLocal))
            {
                return;
            }

            CafeWorldCustomerActorView actor = EnsureCustomerActor(customerId, slotIndex);
            actor.SetSeated(slotIndex, seatLocal, binding.SeatedCustomerSortingOrder, binding.UsesBackLayout);
            SetCustomerSeatForeground(slotIndex, true);
        }

        private void PlayCustomerDeparture(int customerId, int slotIndex, float durationSeconds, float normalizedProgress)
        {
            // The seat leaves the foreground before any check, even when the departure ends up
            // dropping the actor.
            SetCustomerSeatForeground(slotIndex, false);
            // The path is built before EnsureCustomerActor so a trip actor's phase can still be
            // read to choose the departure start.
            bool hasPath = TryBuildPlayedDeparturePath(customerId, slotIndex, out Vector3[] path);

            if (customerCharacter == null || !hasPath)
            {
                // Without a path or a character, the customer vanishes at once rather than walking
                // out.
                RemoveCustomerActor(customerId);
                return;
            }

            CafeWorldCustomerActorView actor = EnsureCustomerActor(customerId, slotIndex);
            actor.PlayPath(
                slotIndex,
                path,
                durationSeconds,
                normalizedProgress,
                CafeWorldCustomerActorPhase.Departing);
        }

        /// <summary>
        /// A customer already away on a trip leaves from the trip via its actor; anyone else leaves
        /// from the seat.
        /// </summary>
        private bool TryBuildPlayedDeparturePath(int customerId, int slotIndex, out Vector3[] path)
        {
            if (!customerActorsById.TryGetValue(customerId, out CafeWorldCustomerActorView tripActor) ||
                tripActor == null ||
                tripActor.Phase != CafeWorldCustomerActorPhase.Trip)
            {
                return TryBuildCustomerDeparturePath(customerId, slotIndex, out path);
            }

            return TryBuildCustomerTripDeparturePath(customerId, slotIndex, tripActor, out path);
        }

        /// <summary>
        /// An existing actor is reconfigured on every call, so slot changes and sorting or walk
        /// speed settings take effect. A new actor comes from the pool, is named with the id padded
        /// to two digits (7 gives "Customer 07", 123 stays "Customer 123"), is activated, and gets
        /// a look chosen by customer id.
        /// </summary>
        private CafeWorldCustomerActorView EnsureCustomerActor(int customerId, int slotIndex)
        {
            if (customerActorsById.TryGetValue(customerId, out CafeWorldCustomerActorView existing) && existing != null)
            {
                ConfigureCustomerSeatSideSteps(existing, slotIndex);
                existing.ConfigureSorting(worldSortingBaseOrder, worldSortingUnitsPerY, walkingCustomerSortingOffset);
                existing.SetWalkFrameReferenceSpeed(customerWalkFrameReferenceSpeed);
                return existing;
            }

            CafeWorldCustomerActorView actor = GetAvailableCustomerActor();
            actor.name = "Customer " + customerId.ToString("00", CultureInfo.InvariantCulture);
            actor.gameObject.SetActive(true);
            actor.Initialize(customerId, slotIndex, customerCharacter.GetLook(customerId));
            ConfigureCustomerSeatSideSteps(actor, slotIndex);
            actor.ConfigureSorting(
                worldSortingBaseOrder,
                worldSortingUnitsPerY,
                walkingCustomerSortingOffset);
            actor.SetWalkFrameReferenceSpeed(customerWalkFrameReferenceSpeed);
            customerActorsById[customerId] = actor;
            return actor;
        }

        /// <summary>
        /// Seat side steps are enabled only for a back-layout binding whose seat, stand and
        /// approach positions all resolve. The &amp;&amp; chain stops at the first failure, so
        /// later positions stay zero, and the sorting order passed is then 0.
        /// </summary>
        private void ConfigureCustomerSeatSideSteps(CafeWorldCustomerActorView actor, int slotIndex)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            Vector3 seatLocal = Vector3.zero;
            Vector3 standLocal = Vector3.zero;
            Vector3 approachLocal = Vector3.zero;
            bool hasBackLayout = binding != null &&
                                 binding.UsesBackLayout &&
                                 TryGetCustomerSeatLocalPosition(slotIndex, out seatLocal) &&
                                 TryGetCustomerStandLocalPosition(slotIndex, out standLocal) &&
                                 TryGetCustomerApproachLocalPosition(slotIndex, out approachLocal);
            actor.SetSeatSideSteps(
                hasBackLayout,
                seatLocal,
                standLocal,
                approachLocal,
                hasBackLayout ? binding.SeatedCustomerSortingOrder : 0);
        }

        /// <summary>
        /// Reuses the first pooled actor whose object is inactive. When all are in use, a new actor
        /// is created and the pool grows past its configured size.
        /// </summary>
        private CafeWorldCustomerActorView GetAvailableCustomerActor()
        {
            EnsureCustomerActorPool();
            for (int i = 0; i < customerActorPool.Count; i++)
            {
                CafeWorldCustomerActorView candidate = customerActorPool[i];
                if (candidate != null && !candidate.gameObject.activeSelf)
                {
                    return candidate;
                }
            }

            CafeWorldCustomerActorView created = CreateCustomerActor(customerActorPool.Count);
            customerActorPool.Add(created);
            return created;
        }

        private void EnsureCustomerActorPool()
        {
            // The configured size is clamped to at least 1 and written back to the field.
            customerActorPoolSize = Mathf.Max(1, customerActorPoolSize);
            if (customerCharacter == null)
            {
                return;
            }

            // Destroyed entries compare equal to null under Unity's object rules and are dropped
            // before the pool is refilled.
            for (int i = customerActorPool.Count - 1; i >= 0; i--)
            {
                if (customerActorPool[i] == null)
                {
                    customerActorPool.RemoveAt(i);
                }
            }

            for (int i = customerActorPool.Count; i < customerActorPoolSize; i++)
            {
                CafeWorldCustomerActorView actor = CreateCustomerActor(i);
                actor.DeactivateForPool();
                customerActorPool.Add(actor);
            }
        }

        /// <summary>
        /// The actor object is parented to this view with its local transform kept. It gets a
        /// SpriteRenderer before the actor component is added.
        /// </summary>
        private CafeWorldCustomerActorView CreateCustomerActor(int index)
        {
            GameObject actorGo = new GameObject("CustomerActorPool_" + index.ToString("00", CultureInfo.InvariantCulture));
            actorGo.transform.SetParent(transform, false);
            actorGo.AddComponent<SpriteRenderer>();
            return actorGo.AddComponent<CafeWorldCustomerActorView>();
        }

        /// <summary>
        /// An unknown id does nothing. An entry whose actor was destroyed is still removed from the
        /// map, but its seat foreground is left as it is.
        /// </summary>
        private void RemoveCustomerActor(int customerId)
        {
            if (!customerActorsById.TryGetValue(customerId, out CafeWorldCustomerActorView actor))
            {
                return;
            }

            if (actor != null)
            {
                SetCustomerSeatForeground(actor.SlotIndex, false);
                actor.DeactivateForPool();
            }
            customerActorsById.Remove(customerId);
        }

        /// <summary>
        /// Actors go back to the pool rather than being destroyed. The set of too-fast trip ids and
        /// all seat foreground slots are reset as well.
        /// </summary>
        private void ClearCustomerActors()
        {
            tooFastTripCustomerIds.Clear();
            ClearCustomerSeatForegroundSlots();
            foreach (KeyValuePair<int, CafeWorldCustomerActorView> entry in customerActorsById)
            {
                if (entry.Value != null)
                {
                    entry.Value.DeactivateForPool();
                }
            }

            customerActorsById.Clear();
            customerActorRemovalBuffer.Clear();
        }

        /// <summary>
        /// Makes the foreground slot set equal to the slots with active sessions: stale slots are
        /// cleared first, then every session slot is set again. Each call reapplies that slot's
        /// furniture sorting. customerActorRemovalBuffer holds slot indices here, not customer ids.
        /// </summary>
        private void SyncCustomerSeatForegroundSlots(CustomerRuntimeState customerState)
        {
            HashSet<int> activeSlots = new HashSet<int>();
            if (customerState != null)
            {
                for (int i = 0; i < customerState.ActiveSessions.Count; i++)
                {
                    CustomerSessionRuntime session = customerState.ActiveSessions[i];
                    if (session != null)
                    {
                        activeSlots.Add(session.SlotIndex);
                    }
                }
            }

            customerActorRemovalBuffer.Clear();
            foreach (int slotIndex in customerSeatForegroundSlots)
            {
                if (!activeSlots.Contains(slotIndex))
                {
                    customerActorRemovalBuffer.Add(slotIndex);
                }
            }

            for (int i = 0; i < customerActorRemovalBuffer.Count; i++)
            {
                SetCustomerSeatForeground(customerActorRemovalBuffer[i], false);
            }

            foreach (int slotIndex in activeSlots)
            {
                SetCustomerSeatForeground(slotIndex, true);
            }

            customerActorRemovalBuffer.Clear();
        }

        /// <summary>
        /// A slot binding's own seated order takes precedence; otherwise the order comes from the
        /// world position of the fallback point plus the seated offset.
        /// </summary>
        private int GetSeatedCustomerSortingOrder(int slotIndex, Vector3 fallbackLocalPosition)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            if (binding != null)
            {
                return binding.SeatedCustomerSortingOrder;
            }

            return GetWorldSortingOrder(transform.TransformPoint(fallbackLocalPosition), seatedCustomerSortingOffset);
        }

        /// <summary>
        /// The set makes repeated adds or removes harmless, but furniture sorting is reapplied on
        /// every call, even when the set did not change.
        /// </summary>
        private void SetCustomerSeatForeground(int slotIndex, bool foreground)
        {
            if (foreground)
            {
                customerSeatForegroundSlots.Add(slotIndex);
            }
            else
            {
                customerSeatForegroundSlots.Remove(slotIndex);
            }

            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            if (binding != null)
            {
                binding.ApplyFurnitureSortingOrders();
            }
        }

        private void ClearCustomerSeatForegroundSlots()
        {
            // Slots are copied out first because SetCustomerSeatForeground removes entries from
            // the set being enumerated.
            customerActorRemovalBuffer.Clear();
            foreach (int slotIndex in customerSeatForegroundSlots)
            {
                customerActorRemovalBuffer.Add(slotIndex);
            }

            for (int i = 0; i < customerActorRemovalBuffer.Count; i++)
            {
                SetCustomerSeatForeground(customerActorRemovalBuffer[i], false);
            }

            customerActorRemovalBuffer.Clear();
        }

        /// <summary>
        /// Needs both the stand and approach positions. An empty result path counts as failure.
        /// </summary>
        private bool TryBuildCustomerArrivalPath(int customerId, int slotIndex, out Vector3[] path)
        {
            path = null;
            if (!TryGetCustomerStandLocalPosition(slotIndex, out Vector3 standPosition) ||
                !TryGetCustomerApproachLocalPosition(slotIndex, out Vector3 approachPosition))
            {
                return false;
            }

            path = BuildCustomerArrivalPath(customerId, slotIndex, approachPosition, standPosition);
            return path.Length > 0;
        }

        /// <summary>
        /// Configured entry points give a transition path built from customerConfiguredPathBuffer,
        /// which TryCollectConfiguredCustomerPath fills. Without them, a lane path runs: entrance,
        /// lane x at entrance height, lane x at aisle height, lane x at approach height, approach,
        /// stand.
        /// </summary>
        internal Vector3[] BuildCustomerArrivalPath(int customerId, int slotIndex, Vector3 approachPosition, Vector3 standPosition)
        {
            CafeWorldCustomerRoute route = FindCustomerRoute(slotIndex);
            IReadOnlyList<Transform> activeEntryPoints = SelectRoutePoints(route != null ? route.EntryPoints : null, customerEntryPathPoints);
            if (TryCollectConfiguredCustomerPath(activeEntryPoints, standPosition.z))
            {
                return BuildCustomerTransitionPath(customerConfiguredPathBuffer, approachPosition, standPosition, true);
            }

            Vector3 aislePoint = GetNearestCustomerAislePoint(approachPosition.x, approachPosition.y);
            float laneX = GetCustomerPathLaneX(customerId, slotIndex, aislePoint.x);
            Vector3 entrance = GetCustomerEntryLocalPosition(standPosition.z);
            Vector3 pathEntrance = new Vector3(laneX, entrance.y, standPosition.z);
            Vector3 pathAisle = new Vector3(laneX, aislePoint.y, standPosition.z);
            Vector3 pathSeatLane = new Vector3(laneX, approachPosition.y, standPosition.z);
            return BuildCustomerPath(new[] { entrance, pathEntrance, pathAisle, pathSeatLane, approachPosition, standPosition });
        }

        /// <summary>
        /// Mirrors the arrival path. Configured exit points are used when present; otherwise the
        /// lane path runs stand, approach, lane at seat height, lane at aisle height, lane at exit
        /// height, exit.
        /// </summary>
        private bool TryBuildCustomerDeparturePath(int customerId, int slotIndex, out Vector3[] path)
        {
            path = null;
            if (!TryGetCustomerStandLocalPosition(slotIndex, out Vector3 standPosition) ||
                !TryGetCustomerApproachLocalPosition(slotIndex, out Vector3 approachPosition))
            {
                return false;
            }

            CafeWorldCustomerRoute route = FindCustomerRoute(slotIndex);
            IReadOnlyList<Transform> activeExitPoints = SelectRoutePoints(route != null ? route.ExitPoints : null, customerExitPathPoints);
            if (TryCollectConfiguredCustomerPath(activeExitPoints, standPosition.z))
            {
                path = BuildCustomerTransitionPath(customerConfiguredPathBuffer, approachPosition, standPosition, false);
                return path.Length > 0;
            }

            Vector3 aislePoint = GetNearestCustomerAislePoint(approachPosition.x, approachPosition.y);
            float laneX = GetCustomerPathLaneX(customerId, slotIndex, aislePoint.x);
            Vector3 exit = GetCustomerExitLocalPosition(standPosition.z);
            Vector3 pathSeatLane = new Vector3(laneX, approachPosition.y, standPosition.z);
            Vector3 pathAisle = new Vector3(laneX, aislePoint.y, standPosition.z);
            Vector3 pathExit = new Vector3(laneX, exit.y, standPosition.z);
            path = BuildCustomerPath(new[] { standPosition, approachPosition, pathSeatLane, pathAisle, pathExit, exit });
            return path.Length > 0;
        }

        /// <summary>
        /// Only the approach position is required here. The stand position is optional and is
        /// passed on together with a flag saying whether it was found.
        /// </summary>
        private bool TryBuildCustomerTripDeparturePath(int customerId, int slotIndex, CafeWorldCustomerActorView tripActor, out Vector3[] path)
        {
            path = null;
            if (!TryGetCustomerApproachLocalPosition(slotIndex, out Vector3 approachPosition))
            {
                return false;
            }

            bool hasStandPosition = TryGetCustomerStandLocalPosition(slotIndex, out Vector3 standPosition);
            path = BuildCustomerTripDeparturePath(customerId, slotIndex, tripActor, approachPosition, hasStandPosition, standPosition);
            return path.Length > 0;
        }
    }
}
