/*
 * Builds the waypoint lists that customers walk along when they leave a PC slot. It also holds the
 * shared helpers for stand, approach and aisle positions, and the clamping of money-bill animation
 * settings. BuildCustomerTripDeparturePath chooses one of three strategies: a room route when the
 * actor carries a TripRoute, a path through the configured exit transforms when any are set, or a
 * fallback that walks a per-customer lane through the nearest aisle to the exit point. Every path
 * is assembled through AppendCustomerPathPoint, which drops a point lying within 0.01 units of the
 * previous one, so repeated corners collapse. The helpers reuse list fields such as
 * customerConfiguredPathBuffer, customerRoutePointBuffer and customerTripRetraceBuffer across
 * calls, so their contents hold only until the next helper refills them. Transform positions are
 * converted into this view's local space, and each path point's z is set to the customer's current
 * z.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed partial class CafeWorldView : MonoBehaviour, ICustomerWalkDistanceSource
    {
        /// <summary>
        /// Returns the waypoints for a customer leaving slotIndex, starting at the actor's current
        /// local position. hasStand says whether standPosition is meaningful. The Vector3
        /// parameters are structs passed by value, so the z overrides below affect only this call.
        /// </summary>
        private Vector3[] BuildCustomerTripDeparturePath(
            int customerId,
            int slotIndex,
            CafeWorldCustomerActorView tripActor,
            Vector3 approachPosition,
            bool hasStand,
            Vector3 standPosition)
        {
            Vector3 fromPosition = tripActor.transform.localPosition;
            CafeWorldCustomerRoute route = tripActor.TripRoute;
            // A trip route takes priority. A customer still on the stand-to-approach line takes
            // the short desk exit. Any other customer may first join the canteen exit, go to the
            // stand, or retrace its trip.
            if (route != null)
            {
                bool seatedAtStand = hasStand && IsOnStandApproachStep(
                    fromPosition, standPosition, approachPosition);
                return seatedAtStand
                    ? BuildRoomDeskDeparturePath(route, fromPosition, approachPosition)
                    : BuildRoomTripDeparturePath(
                        route, tripActor, slotIndex, fromPosition, approachPosition);
            }

            // This corner keeps the customer's x and only changes y to the approach row, so the
            // first leg is a straight move along y.
            Vector3 exitApproachPosition = new Vector3(
                fromPosition.x, approachPosition.y, fromPosition.z);
            // Configured exit transforms take precedence over the lane fallback. On success,
            // customerConfiguredPathBuffer holds them in local space at the actor's z and has at
            // least one element.
            if (TryCollectConfiguredCustomerPath(
                    customerExitPathPoints, fromPosition.z))
            {
                // A seated customer with a known stand walks to the stand, then the approach
                // point, then the configured exit points. Both positions get the actor's z so that
                // no leg changes depth.
                bool currentTargetIsExit =
                    tripActor.IsOnTripSeatSegment && hasStand;
                if (currentTargetIsExit)
                {
                    standPosition.z = fromPosition.z;
                    approachPosition.z = fromPosition.z;
                    List<Vector3> deskExitPath =
                        new List<Vector3>(customerConfiguredPathBuffer.Count + 4);
                    // The path starts at the current position, so the first leg runs from the seat
                    // to the stand. If the actor is already at the stand, that point is dropped as
                    // a duplicate.
                    AppendCustomerPathPoint(deskExitPath, fromPosition);
                    Vector3[] configuredDeskExitPath =
                        BuildCustomerTransitionPath(
                            customerConfiguredPathBuffer,
                            approachPosition,
                            standPosition,
                            false);
                    for (int index = 0; index < configuredDeskExitPath.Length; index++)
                    {
                        AppendCustomerPathPoint(deskExitPath,
                            configuredDeskExitPath[index]);
                    }

                    return deskExitPath.ToArray();
                }

                // This value is read only when the actor is not at its trip target, because that
                // case returns below. In practice it is therefore true when the customer's y is at
                // or above the first configured point's y.
                bool currentTargetIsEntry =
                    tripActor.IsAtTripTarget ||
                    fromPosition.y >= customerConfiguredPathBuffer[0].y;
                // At the target and at or above the first configured point's y, the leading points
                // with lower y are removed. keepFromIndex is the first point whose y reaches the
                // customer's. Example: point ys 2, 4 and 6 with a customer at y 5 keep only the y
                // 6 point; a customer above all of them keeps just the last point.
                if (tripActor.IsAtTripTarget &&
                    fromPosition.y >= customerConfiguredPathBuffer[0].y)
                {
                    int keepFromIndex = customerConfiguredPathBuffer.Count - 1;
                    for (int index = 0;
                         index < customerConfiguredPathBuffer.Count;
                         index++)
                    {
                        if (customerConfiguredPathBuffer[index].y >= fromPosition.y)
                        {
                            keepFromIndex = index;
                            break;
                        }
                    }

                    customerConfiguredPathBuffer.RemoveRange(0, keepFromIndex);
                }

                // At the target, the path is the customer's position followed by the (possibly
                // trimmed) configured points as they are, with no approach or stand corners added.
                if (tripActor.IsAtTripTarget)
                {
                    customerConfiguredPathBuffer.Insert(0, fromPosition);
                    return BuildCustomerPath(customerConfiguredPathBuffer.ToArray());
                }

                // Otherwise the path runs from the customer to either its own position (entry
                // side, dropped as a duplicate) or the exitApproachPosition corner. It then joins
                // the configured points through AppendDeskExitPoints.
                return BuildCustomerTransitionPath(
                    customerConfiguredPathBuffer,
                    currentTargetIsEntry ? fromPosition : exitApproachPosition,
                    fromPosition,
                    false);
            }

            // Fallback: take the aisle nearest the approach point and shift it into this
            // customer's lane. The path goes up to the approach row, across to the lane, along the
            // lane to the aisle's y and then the exit's y, and finally to the exit point. Each leg
            // changes only x or only y.
            Vector3 aisleCandidate = GetNearestCustomerAislePoint(
                approachPosition.x, approachPosition.y);
            float pathLaneX = GetCustomerPathLaneX(
                customerId, slotIndex, aisleCandidate.x);
            Vector3 exitPoint = GetCustomerExitLocalPosition(fromPosition.z);
            return BuildCustomerPath(
                fromPosition,
                exitApproachPosition,
                new Vector3(pathLaneX, approachPosition.y, fromPosition.z),
                new Vector3(pathLaneX, aisleCandidate.y, fromPosition.z),
                new Vector3(pathLaneX, exitPoint.y, fromPosition.z),
                exitPoint);
        }

        /// <summary>
        /// Room-route departure. A customer inside a canteen exit join area, and not on the seat
        /// segment, is routed onto the canteen exit polyline at its nearest point. Other customers
        /// go to the stand or retrace their trip to the approach point, then take the route's desk
        /// exit.
        /// </summary>
        private Vector3[] BuildRoomTripDeparturePath(
            CafeWorldCustomerRoute route,
            CafeWorldCustomerActorView tripActor,
            int slotIndex,
            Vector3 fromPosition,
            Vector3 approachPosition)
        {
            // Every point this method adds uses the actor's z.
            float z = fromPosition.z;
            approachPosition.z = z;
            List<Vector3> points = new List<Vector3>();
            AppendCustomerPathPoint(points, fromPosition);

            // The canteen exit points are read from customerRoutePointBuffer below. If the
            // collection yields none, the desk-exit branch is used instead.
            if (!tripActor.IsOnTripSeatSegment &&
                IsInCanteenExitJoinArea(fromPosition) &&
                CollectLocalPoints(canteenExitPoints, z, customerRoutePointBuffer).Count > 0)
            {
                Vector3 joinFrom = fromPosition;
                // A customer standing at its target first steps to the second point of its
                // retraced trip. The join is then measured from that point rather than from the
                // target itself.
                if (tripActor.IsAtTripTarget &&
                    tripActor.CopyTripPathBackToStart(customerTripRetraceBuffer) &&
                    customerTripRetraceBuffer.Count > 1)
                {
                    joinFrom = new Vector3(
                        customerTripRetraceBuffer[1].x,
                        customerTripRetraceBuffer[1].y, z);
                    AppendCustomerPathPoint(points, joinFrom);
                }

                // joinIndex is the index of the end of the exit segment nearest joinFrom, so the
                // loop continues along the exit from that point onward. joinPoint is the nearest
                // point on that segment.
                int joinIndex = FindExitJoinIndex(
                    joinFrom, customerRoutePointBuffer, out Vector3 joinPoint);
                AppendCanteenExitJoin(points, joinFrom, customerRoutePointBuffer,
                    joinIndex, joinPoint);
                for (int index = joinIndex;
                     index < customerRoutePointBuffer.Count;
                     index++)
                {
                    AppendCustomerPathPoint(points, customerRoutePointBuffer[index]);
                }

                return points.ToArray();
            }

            // On the seat segment, the customer first moves to the stand; otherwise the retrace
            // walks back along the trip up to the approach point. If both steps fail, the path
            // goes straight on to the approach point.
            if (tripActor.IsOnTripSeatSegment &&
                TryGetCustomerStandLocalPosition(slotIndex, out Vector3 standPosition))
            {
                AppendCustomerPathPoint(points,
                    new Vector3(standPosition.x, standPosition.y, z));
            }
            else if (tripActor.CopyTripPathBackToStart(customerTripRetraceBuffer))
            {
                AppendRetraceToApproach(points, customerTripRetraceBuffer,
                    approachPosition);
            }

            // This runs after whichever of the stand or retrace steps applied, so the exit part
            // always begins at the approach point.
            AppendRoomDeskExit(points, route, approachPosition);
            return points.ToArray();
        }

        /// <summary>
        /// Short desk exit for a customer already on the stand-to-approach line: current position,
        /// approach point, then the exit points.
        /// </summary>
        private Vector3[] BuildRoomDeskDeparturePath(
            CafeWorldCustomerRoute route,
            Vector3 fromPosition,
            Vector3 approachPosition)
        {
            approachPosition.z = fromPosition.z;
            List<Vector3> points = new List<Vector3>();
            AppendCustomerPathPoint(points, fromPosition);
            AppendRoomDeskExit(points, route, approachPosition);
            return points.ToArray();
        }

        /// <summary>
        /// Appends the approach point, then the exit points chosen by SelectRoutePoints between the
        /// route's ExitPoints and customerExitPathPoints. These are converted at the approach z and
        /// joined onto the approach row by AppendDeskExitPoints.
        /// </summary>
        private void AppendRoomDeskExit(
            List<Vector3> points,
            CafeWorldCustomerRoute route,
            Vector3 approachPosition)
        {
            AppendCustomerPathPoint(points, approachPosition);
            List<Vector3> exitPoints = CollectLocalPoints(
                SelectRoutePoints(route.ExitPoints, customerExitPathPoints),
                approachPosition.z,
                customerRoutePointBuffer);
            AppendDeskExitPoints(points, approachPosition, exitPoints);
        }

        /// <summary>
        /// Returns true when the point lies within 0.01 units, in XY, of the stand-to-approach
        /// segment. It projects the point onto the segment, clamps the parameter to [0, 1], and
        /// measures the distance to that closest point; a segment shorter than 0.001 collapses to
        /// the stand point. Example: stand (0,0), approach (0,2) and point (0.005,1) give t = 0.5
        /// and closest point (0,1), at distance 0.005, so the result is true.
        /// </summary>
        private static bool IsOnStandApproachStep(
            Vector3 point,
            Vector3 standPosition,
            Vector3 approachPosition)
        {
            Vector2 current2D = new Vector2(point.x, point.y);
            Vector2 stand2D = new Vector2(standPosition.x, standPosition.y);
            Vector2 approach2D = new Vector2(
                approachPosition.x, approachPosition.y);
            Vector2 segment = approach2D - stand2D;
            float segmentSqrMagnitude = segment.sqrMagnitude;
            float t = segmentSqrMagnitude > 0.000001f
                ? Mathf.Clamp01(
                    Vector2.Dot(current2D - stand2D, segment) /
                    segmentSqrMagnitude)
                : 0f;
            return Vector2.Distance(
                current2D, stand2D + segment * t) <= 0.01f;
        }

        /// <summary>
        /// Appends the route by which a path reaches the exit polyline at joinPoint. When the
        /// customer arrives horizontally (same y, different x) at the middle of a vertical exit
        /// segment, the path instead bends at the segment end nearer in y. It moves first along y
        /// to that end's height, then along x onto it. Example: segment (2,0)-(2,4), joinFrom (0,1)
        /// and joinPoint (2,1) add (0,0) then (2,0), and the caller continues with (2,4).
        /// </summary>
        private static void AppendCanteenExitJoin(
            List<Vector3> points,
            Vector3 joinFrom,
            IReadOnlyList<Vector3> exitPoints,
            int joinIndex,
            Vector3 joinPoint)
        {
            if (joinIndex >= 1 &&
                joinIndex < exitPoints.Count &&
                Mathf.Abs(joinFrom.y - joinPoint.y) <= 0.001f &&
                Mathf.Abs(joinFrom.x - joinPoint.x) > 0.001f)
            {
                Vector3 segmentStart = exitPoints[joinIndex - 1];
                Vector3 segmentEnd = exitPoints[joinIndex];
                bool verticalSegment =
                    Mathf.Abs(segmentStart.x - segmentEnd.x) <= 0.001f &&
                    Mathf.Abs(segmentStart.y - segmentEnd.y) > 0.001f;
                bool joinIsInteriorCorner =
                    Mathf.Abs(joinPoint.y - segmentStart.y) > 0.001f &&
                    Mathf.Abs(joinPoint.y - segmentEnd.y) > 0.001f;
                if (verticalSegment && joinIsInteriorCorner)
                {
                    Vector3 departureBend =
                        Mathf.Abs(joinFrom.y - segmentStart.y) <=
                        Mathf.Abs(joinFrom.y - segmentEnd.y)
                            ? segmentStart
                            : segmentEnd;
                    AppendCustomerPathPoint(
                        points,
                        new Vector3(
                            joinFrom.x, departureBend.y, joinFrom.z));
                    AppendCustomerPathPoint(
                        points,
                        new Vector3(
                            departureBend.x, departureBend.y, joinFrom.z));
                    return;
                }
            }

            // Every other case joins straight at the projected point.
            AppendCustomerPathPoint(points, joinPoint);
        }

        /// <summary>
        /// Appends the retraced trip points from index 1 up to, but not including, the first point
        /// that matches approachPosition in XY within 0.01 units; index 0 is skipped. If no point
        /// matches, nothing is appended. The points take the approach z, and the approach point
        /// itself is appended afterwards by AppendRoomDeskExit.
        /// </summary>
        private static void AppendRetraceToApproach(
            List<Vector3> points,
            IReadOnlyList<Vector3> retrace,
            Vector3 approachPosition)
        {
            int approachStep = -1;
            for (int index = 1; index < retrace.Count; index++)
            {
                Vector2 offset = new Vector2(
                    retrace[index].x - approachPosition.x,
                    retrace[index].y - approachPosition.y);
                if (offset.sqrMagnitude <= 0.0001f)
                {
                    approachStep = index;
                    break;
                }
            }

            for (int index = 1; index < approachStep; index++)
            {
                AppendCustomerPathPoint(points,
                    new Vector3(retrace[index].x, retrace[index].y,
                        approachPosition.z));
            }
        }

        /// <summary>
        /// Returns true when the position's XY lies inside any of canteenExitJoinAreas; a null list
        /// means there is no area.
        /// </summary>
        private bool IsInCanteenExitJoinArea(Vector3 localPosition)
        {
            for (int index = 0;
                 canteenExitJoinAreas != null &&
                 index < canteenExitJoinAreas.Count;
                 index++)
            {
                if (canteenExitJoinAreas[index].Contains(
                    new Vector2(localPosition.x, localPosition.y)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the point on the exit polyline nearest to from in XY and returns the index of the
        /// end of its segment. With one point, that point is the join; with none, the join is from
        /// itself; both cases return 0. A later segment must be closer by more than 0.0001 in
        /// squared distance to win. Example: points (0,0), (0,4), (4,4) and from (1,3) tie at
        /// distance 1 between (0,3) and (1,4), so index 1 and join (0,3) are kept.
        /// </summary>
        private static int FindExitJoinIndex(
            Vector3 from,
            IReadOnlyList<Vector3> exitPoints,
            out Vector3 joinPoint)
        {
            if (exitPoints.Count <= 1)
            {
                joinPoint = exitPoints.Count == 1 ? exitPoints[0] : from;
                return 0;
            }

            Vector2 from2D = new Vector2(from.x, from.y);
            int bestIndex = 1;
            Vector2 bestPoint = new Vector2(exitPoints[0].x, exitPoints[0].y);
            float bestDistance = float.MaxValue;
            for (int index = 0; index < exitPoints.Count - 1; index++)
            {
                Vector2 start = new Vector2(
                    exitPoints[index].x, exitPoints[index].y);
                Vector2 segment = new Vector2(
                    exitPoints[index + 1].x,
                    exitPoints[index + 1].y) - start;
                float t = segment.sqrMagnitude > 0.000001f
                    ? Mathf.Clamp01(
                        Vector2.Dot(from2D - start, segment) /
                        segment.sqrMagnitude)
                    : 0f;
                Vector2 candidate = start + segment * t;
                float distance = (candidate - from2D).sqrMagnitude;
                if (distance < bestDistance - 0.0001f)
                {
                    bestDistance = distance;
                    bestIndex = index + 1;
                    bestPoint = candidate;
                }
            }

            // The join takes its z from the end point of the chosen segment.
            joinPoint = new Vector3(
                bestPoint.x, bestPoint.y, exitPoints[bestIndex].z);
            return bestIndex;
        }

        /// <summary>
        /// Spreads customers over customerPathLaneCount parallel lanes centred on aisleX. The lane
        /// index is (customerId + slotIndex) modulo the count, made non-negative, then centred
        /// around zero and scaled by the non-negative spacing. Example: with 3 lanes and spacing
        /// 0.5, a sum of 5 gives 5 % 3 = 2 and offset 2 - 1 = 1, so aisleX + 0.5; a sum of 7 gives
        /// offset 0. A lane count below 1 is treated as one lane, which always gives offset 0.
        /// </summary>
        private float GetCustomerPathLaneX(
            int customerId,
            int slotIndex,
            float aisleX)
        {
            int laneCount = Mathf.Max(1, customerPathLaneCount);
            float offset = Mathf.Abs(
                (customerId + slotIndex) % laneCount) -
                (laneCount - 1) * 0.5f;
            return aisleX + offset * Mathf.Max(
                0f, customerPathLaneSpacing);
        }

        /// <summary>
        /// Gathers aisle candidates in local space and returns the one nearest the approach point.
        /// The primary aisle comes from customerAislePoint, or else from customerAisleLocalX at the
        /// configured entry y with z 0. A mirror at -x is added when enabled and the aisle is off
        /// the centre line, and null extra transforms are skipped. The primary is always added, so
        /// the selection below never receives an empty list.
        /// </summary>
        private Vector3 GetNearestCustomerAislePoint(
            float approachX,
            float approachY)
        {
            customerAislePointBuffer.Clear();
            Vector3 primaryAisle = customerAislePoint != null
                ? transform.InverseTransformPoint(customerAislePoint.position)
                : new Vector3(
                    customerAisleLocalX,
                    customerEntryLocalPosition.y,
                    0f);
            customerAislePointBuffer.Add(primaryAisle);
            if (includeMirroredCustomerAisle &&
                Mathf.Abs(primaryAisle.x) > 0.0001f)
            {
                customerAislePointBuffer.Add(new Vector3(
                    -primaryAisle.x, primaryAisle.y, primaryAisle.z));
            }

            if (additionalCustomerAislePoints != null)
            {
                for (int index = 0;
                     index < additionalCustomerAislePoints.Count;
                     index++)
                {
                    Transform extraAisle = additionalCustomerAislePoints[index];
                    if (extraAisle != null)
                    {
                        customerAislePointBuffer.Add(
                            transform.InverseTransformPoint(extraAisle.position));
                    }
                }
            }

            // The entry position is built at z 0 only as the tie-break reference; the selection
            // ignores z.
            Vector3 entryPosition = GetCustomerEntryLocalPosition(0f);
            return SelectNearestCustomerAislePoint(
                approachX,
                approachY,
                entryPosition.x,
                entryPosition.y,
                customerAislePointBuffer);
        }

        /// <summary>
        /// Picks the candidate nearest (approachX, approachY) in XY. Squared distances within
        /// 0.0001 of each other count as a tie, broken first by nearness to the entry point, then
        /// by smaller x, then by smaller y. For example, when an aisle and its mirror are equally
        /// far from the approach, the one nearer the entry wins, or the one with negative x if that
        /// also ties. Requires at least one point.
        /// </summary>
        private static Vector3 SelectNearestCustomerAislePoint(
            float approachX,
            float approachY,
            float entryX,
            float entryY,
            IReadOnlyList<Vector3> aislePoints)
        {
            Vector3 best = aislePoints[0];
            float bestDistance = (new Vector2(approachX, approachY) -
                new Vector2(best.x, best.y)).sqrMagnitude;
            float bestEntryDistance = (new Vector2(entryX, entryY) -
                new Vector2(best.x, best.y)).sqrMagnitude;
            for (int index = 1; index < aislePoints.Count; index++)
            {
                Vector3 candidate = aislePoints[index];
                float distance = (new Vector2(approachX, approachY) -
                    new Vector2(candidate.x, candidate.y)).sqrMagnitude;
                if (distance < bestDistance - 0.0001f)
                {
                    best = candidate;
                    bestDistance = distance;
                    bestEntryDistance = (new Vector2(entryX, entryY) -
                        new Vector2(candidate.x, candidate.y)).sqrMagnitude;
                    continue;
                }

                // Candidates clearly farther than the current best are skipped, so only near ties
                // reach the entry comparison.
                if (Mathf.Abs(distance - bestDistance) > 0.0001f)
                {
                    continue;
                }

                float entryDistance = (new Vector2(entryX, entryY) -
                    new Vector2(candidate.x, candidate.y)).sqrMagnitude;
                if (entryDistance < bestEntryDistance - 0.0001f ||
                    (Mathf.Abs(entryDistance - bestEntryDistance) <= 0.0001f &&
                     (candidate.x < best.x ||
                      (Mathf.Abs(candidate.x - best.x) <= 0.0001f &&
                       candidate.y < best.y))))
                {
                    best = candidate;
                    bestEntryDistance = entryDistance;
                }
            }

            return best;
        }

        /// <summary>
        /// X-only counterpart of GetNearestCustomerAislePoint, building the same candidate list of
        /// x values in customerAisleXBuffer; the primary x is always present.
        /// </summary>
        private float GetNearestCustomerAisleX(float approachX)
        {
            customerAisleXBuffer.Clear();
            float primaryAisleX = customerAislePoint != null
                ? transform.InverseTransformPoint(customerAislePoint.position).x
                : customerAisleLocalX;
            customerAisleXBuffer.Add(primaryAisleX);
            if (includeMirroredCustomerAisle && Mathf.Abs(primaryAisleX) > 0.0001f)
            {
                customerAisleXBuffer.Add(-primaryAisleX);
            }

            if (additionalCustomerAislePoints != null)
            {
                for (int index = 0; index < additionalCustomerAislePoints.Count; index++)
                {
                    Transform extraAisle = additionalCustomerAislePoints[index];
                    if (extraAisle != null)
                    {
                        customerAisleXBuffer.Add(
                            transform.InverseTransformPoint(extraAisle.position).x);
                    }
                }
            }

            float entryX = GetCustomerEntryLocalPosition(0f).x;
            return SelectNearestCustomerAisleX(
                approachX, entryX, customerAisleXBuffer);
        }

        /// <summary>
        /// Applies the same rule on x alone: nearest to approachX, with ties within 0.0001 going to
        /// the value nearer entryX and then to the smaller x. Example: aisles 2 and -2 with
        /// approachX 0 and entryX 1 are both 2 away, and 2 wins because it is 1 from the entry
        /// against 3.
        /// </summary>
        private static float SelectNearestCustomerAisleX(
            float approachX,
            float entryX,
            IReadOnlyList<float> aisleXs)
        {
            float best = aisleXs[0];
            float bestDistance = Mathf.Abs(approachX - best);
            float bestEntryDistance = Mathf.Abs(entryX - best);
            for (int index = 1; index < aisleXs.Count; index++)
            {
                float candidateX = aisleXs[index];
                float distance = Mathf.Abs(approachX - candidateX);
                if (distance < bestDistance - 0.0001f)
                {
                    best = candidateX;
                    bestDistance = distance;
                    bestEntryDistance = Mathf.Abs(entryX - candidateX);
                    continue;
                }

                if (Mathf.Abs(distance - bestDistance) > 0.0001f)
                {
                    continue;
                }

                float entryDistance = Mathf.Abs(entryX - candidateX);
                if (entryDistance < bestEntryDistance - 0.0001f ||
                    (Mathf.Abs(entryDistance - bestEntryDistance) <= 0.0001f &&
                     candidateX < best))
                {
                    best = candidateX;
                    bestEntryDistance = entryDistance;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the entry point in local space from customerEntryPoint, or else from
        /// customerEntryLocalPosition, with z replaced by the given value.
        /// </summary>
        private Vector3 GetCustomerEntryLocalPosition(float z)
        {
            if (customerEntryPoint != null)
            {
                Vector3 point = transform.InverseTransformPoint(customerEntryPoint.position);
                return new Vector3(point.x, point.y, z);
            }

            return new Vector3(customerEntryLocalPosition.x, customerEntryLocalPosition.y, z);
        }

        /// <summary>
        /// Returns the exit point, resolved the same way from customerExitPoint or
        /// customerExitLocalPosition, with the given z.
        /// </summary>
        private Vector3 GetCustomerExitLocalPosition(float z)
        {
            if (customerExitPoint != null)
            {
                Vector3 point = transform.InverseTransformPoint(customerExitPoint.position);
                return new Vector3(point.x, point.y, z);
            }

            return new Vector3(customerExitLocalPosition.x, customerExitLocalPosition.y, z);
        }

        /// <summary>
        /// Converts the configured transforms into customerConfiguredPathBuffer at the given z,
        /// skipping null entries. The buffer is cleared first even when the list is null. The
        /// result is true only if at least one point was added, which lets callers index element 0.
        /// </summary>
        private bool TryCollectConfiguredCustomerPath(
            IReadOnlyList<Transform> configuredPoints,
            float z)
        {
            customerConfiguredPathBuffer.Clear();
            if (configuredPoints == null)
            {
                return false;
            }

            for (int index = 0; index < configuredPoints.Count; index++)
            {
                Transform point = configuredPoints[index];
                if (point == null)
                {
                    continue;
                }

                Vector3 localPos = transform.InverseTransformPoint(point.position);
                customerConfiguredPathBuffer.Add(new Vector3(localPos.x, localPos.y, z));
            }

            return customerConfiguredPathBuffer.Count > 0;
        }

        /// <summary>
        /// The seat position comes only from the slot binding. A missing binding leaves
        /// Vector3.zero and returns false.
        /// </summary>
        private bool TryGetCustomerSeatLocalPosition(int slotIndex, out Vector3 localPosition)
        {
            localPosition = Vector3.zero;
            CafeWorldPcSlotBinding slot = FindSlotBinding(slotIndex);
            return slot != null &&
                slot.TryGetSeatLocalPosition(
                    transform, customerSeatOffset, out localPosition);
        }

        /// <summary>
        /// When the binding gives no stand position, falls back to the seat position plus the XY of
        /// customerStandOffsetFromSeat. It fails only if the seat cannot be found either.
        /// </summary>
        private bool TryGetCustomerStandLocalPosition(int slotIndex, out Vector3 localPosition)
        {
            localPosition = Vector3.zero;
            CafeWorldPcSlotBinding slot = FindSlotBinding(slotIndex);
            if (slot != null && slot.TryGetStandLocalPosition(
                    transform,
                    customerSeatOffset,
                    customerStandOffsetFromSeat,
                    out localPosition))
            {
                return true;
            }

            if (!TryGetCustomerSeatLocalPosition(slotIndex, out Vector3 seatPosition))
            {
                return false;
            }

            localPosition = seatPosition + new Vector3(
                customerStandOffsetFromSeat.x,
                customerStandOffsetFromSeat.y,
                0f);
            return true;
        }

        /// <summary>
        /// Extends the same chain one step: the binding's approach position, or else the stand
        /// position moved along y by customerRowCorridorOffsetFromStand.
        /// </summary>
        private bool TryGetCustomerApproachLocalPosition(
            int slotIndex, out Vector3 localPosition)
        {
            localPosition = Vector3.zero;
            CafeWorldPcSlotBinding slot = FindSlotBinding(slotIndex);
            if (slot != null && slot.TryGetApproachLocalPosition(
                    transform,
                    customerSeatOffset,
                    customerStandOffsetFromSeat,
                    customerRowCorridorOffsetFromStand,
                    out localPosition))
            {
                return true;
            }

            if (!TryGetCustomerStandLocalPosition(
                    slotIndex, out Vector3 standPosition))
            {
                return false;
            }

            localPosition = standPosition + new Vector3(
                0f,
                customerRowCorridorOffsetFromStand,
                0f);
            return true;
        }

        /// <summary>
        /// Copies the points in order, dropping consecutive near-duplicates; a null array gives an
        /// empty path.
        /// </summary>
        private static Vector3[] BuildCustomerPath(params Vector3[] points)
        {
            List<Vector3> path = new List<Vector3>();
            if (points == null)
            {
                return path.ToArray();
            }

            for (int index = 0; index < points.Length; index++)
            {
                AppendCustomerPathPoint(path, points[index]);
            }

            return path.ToArray();
        }

        /// <summary>
        /// When departing (arriving is false), the path is stand, approach, then the configured
        /// points joined through AppendDeskExitPoints, which treats the first configured point as
        /// the desk end. Arriving reverses this: the configured points joined through
        /// AppendDeskEntryPoints, whose last point is the desk end, then approach and stand.
        /// </summary>
        private static Vector3[] BuildCustomerTransitionPath(
            IReadOnlyList<Vector3> configuredPoints,
            Vector3 approachPosition,
            Vector3 standPosition,
            bool arriving)
        {
            List<Vector3> path = new List<Vector3>(
                (configuredPoints?.Count ?? 0) + 3);
            if (!arriving)
            {
                AppendCustomerPathPoint(path, standPosition);
                AppendCustomerPathPoint(path, approachPosition);
                AppendDeskExitPoints(
                    path, approachPosition, configuredPoints);
                return path.ToArray();
            }

            AppendDeskEntryPoints(
                path, configuredPoints, approachPosition);
            AppendCustomerPathPoint(path, approachPosition);
            AppendCustomerPathPoint(path, standPosition);
            return path.ToArray();
        }

        /// <summary>
        /// Appends configured points that end on the desk side, followed by a join corner on the
        /// approach row. By default the join lies straight along y from the last point, at the
        /// approach y. When the last segment itself can reach the approach row, as decided by
        /// TryGetDeskSegmentJoinPoint, the last point is dropped so the path leaves the segment at
        /// the join instead of first running to its end.
        /// </summary>
        private static void AppendDeskEntryPoints(
            List<Vector3> path,
            IReadOnlyList<Vector3> configuredPoints,
            Vector3 approachPosition)
        {
            int count = configuredPoints?.Count ?? 0;
            if (count == 0)
            {
                return;
            }

            Vector3 nearEnd = configuredPoints[count - 1];
            Vector3 joinPoint = new Vector3(
                nearEnd.x, approachPosition.y, nearEnd.z);
            int pointCount = count;
            if (count > 1 && TryGetDeskSegmentJoinPoint(
                    nearEnd, configuredPoints[count - 2],
                    approachPosition, ref joinPoint))
            {
                pointCount = count - 1;
            }

            for (int index = 0; index < pointCount; index++)
            {
                AppendCustomerPathPoint(path, configuredPoints[index]);
            }

            AppendCustomerPathPoint(path, joinPoint);
        }

        /// <summary>
        /// Mirror of AppendDeskEntryPoints for leaving: the join corner on the approach row comes
        /// first, then the configured points starting at the desk end. The first point is skipped
        /// when the first segment supplies the join.
        /// </summary>
        private static void AppendDeskExitPoints(
            List<Vector3> path,
            Vector3 approachPosition,
            IReadOnlyList<Vector3> configuredPoints)
        {
            int count = configuredPoints?.Count ?? 0;
            if (count == 0)
            {
                return;
            }

            Vector3 nearEnd = configuredPoints[0];
            Vector3 joinPoint = new Vector3(
                nearEnd.x, approachPosition.y, nearEnd.z);
            bool includeFirstPoint = count <= 1 ||
                !TryGetDeskSegmentJoinPoint(
                    nearEnd, configuredPoints[1],
                    approachPosition, ref joinPoint);
            AppendCustomerPathPoint(path, joinPoint);
            for (int index = includeFirstPoint ? 0 : 1; index < count; index++)
            {
                AppendCustomerPathPoint(path, configuredPoints[index]);
            }
        }

        /// <summary>
        /// Computes where a path on the approach row meets the near-far segment, only for
        /// axis-aligned segments and only when the approach lies beyond near toward far. For a
        /// vertical segment, the join is on its line at the approach y. For a horizontal segment,
        /// the join is at the approach x on the segment, or at the far end moved to the approach y
        /// when the approach is also beyond far. Example: near (0,5) and far (4,5) join at (2,5)
        /// for approach (2,1), and at (4,1) for approach (6,1). Diagonal or zero-length segments
        /// return false and leave joinPoint unchanged.
        /// </summary>
        private static bool TryGetDeskSegmentJoinPoint(
            Vector3 near,
            Vector3 far,
            Vector3 approachPosition,
            ref Vector3 joinPoint)
        {
            const float epsilon = 0.001f;
            if (Mathf.Abs(near.x - far.x) <= epsilon &&
                Mathf.Abs(near.y - far.y) > epsilon)
            {
                if (!IsPastNearEnd(
                        near.y, far.y, approachPosition.y, epsilon))
                {
                    return false;
                }

                joinPoint = new Vector3(
                    far.x, approachPosition.y, near.z);
                return true;
            }

            if (Mathf.Abs(near.y - far.y) <= epsilon &&
                Mathf.Abs(near.x - far.x) > epsilon)
            {
                if (!IsPastNearEnd(
                        near.x, far.x, approachPosition.x, epsilon))
                {
                    return false;
                }

                joinPoint = IsPastNearEnd(
                    far.x,
                    far.x + (far.x - near.x),
                    approachPosition.x,
                    epsilon)
                        ? new Vector3(far.x, approachPosition.y, near.z)
                        : new Vector3(
                            approachPosition.x, near.y, near.z);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when value lies more than epsilon beyond near on the side of far; when far
        /// equals near, the lower side counts.
        /// </summary>
        private static bool IsPastNearEnd(
            float near,
            float far,
            float value,
            float epsilon)
        {
            return far > near
                ? value > near + epsilon
                : value < near - epsilon;
        }

        /// <summary>
        /// Adds the point unless it is within 0.01 units (squared distance 0.0001) of the last
        /// point, z included; the first point is always added.
        /// </summary>
        private static void AppendCustomerPathPoint(List<Vector3> path, Vector3 point)
        {
            if (path.Count == 0 ||
                (path[path.Count - 1] - point).sqrMagnitude > 0.0001f)
            {
                path.Add(point);
            }
        }

        /// <summary>
        /// Returns the fraction of the duration already elapsed, clamped to [0, 1]; a non-positive
        /// duration counts as finished. Example: duration 2 and remaining 0.5 give 0.75, and a
        /// remaining time above the duration gives 0.
        /// </summary>
        private static float GetElapsedProgress01(
            float durationSeconds, float remainingSeconds)
        {
            if (durationSeconds <= 0f)
            {
                return 1f;
            }

            return Mathf.Clamp01(
                (durationSeconds - remainingSeconds) / durationSeconds);
        }

        /// <summary>
        /// Forces the money-bill settings into usable ranges. Sizes, offsets and times become
        /// non-negative or reach small minimums, percents are clamped to [0, 1], and each Vector2
        /// range ends up ordered with min &lt;= max.
        /// </summary>
        private void ClampMoneyBillSettings()
        {
            // The pool size is clamped first because it caps the burst limit; for example, pool 0
            // and bursts 5 become 1 and 1.
            moneyBillPoolSize = Mathf.Max(1, moneyBillPoolSize);
            maxActiveMoneyBillBursts = Mathf.Clamp(
                maxActiveMoneyBillBursts, 1, moneyBillPoolSize);
            moneyBillWorldUnitsPerUiPixel = Mathf.Max(
                0.0001f, moneyBillWorldUnitsPerUiPixel);
            moneyBillLayoutSpawnHorizontalOffset = Mathf.Max(
                0f, moneyBillLayoutSpawnHorizontalOffset);
            backLayoutMoneyBillSpawnYOffset = Mathf.Max(
                0f, backLayoutMoneyBillSpawnYOffset);
            moneyBillSpawnBoundsVerticalPercent =
                Mathf.Clamp01(moneyBillSpawnBoundsVerticalPercent);
            moneyBillStartJitter.x = Mathf.Max(0f, moneyBillStartJitter.x);
            moneyBillStartJitter.y = Mathf.Max(0f, moneyBillStartJitter.y);
            moneyBillLandingRadius.x = Mathf.Max(0f, moneyBillLandingRadius.x);
            moneyBillLandingRadius.y = Mathf.Max(0f, moneyBillLandingRadius.y);
            SortRange(ref moneyBillArcHeight);
            moneyBillArcHeight.x = Mathf.Max(0f, moneyBillArcHeight.x);
            moneyBillArcHeight.y = Mathf.Max(moneyBillArcHeight.x, moneyBillArcHeight.y);
            // Each range is swapped into order, then its minimum is clamped, then its maximum is
            // raised to at least the minimum. Example: flight seconds (0.5, -1) become (-1, 0.5),
            // then (0.01, 0.5).
            SortRange(ref moneyBillFlightSeconds);
            moneyBillFlightSeconds.x = Mathf.Max(0.01f, moneyBillFlightSeconds.x);
            moneyBillFlightSeconds.y = Mathf.Max(moneyBillFlightSeconds.x, moneyBillFlightSeconds.y);
            moneyBillSettleSeconds = Mathf.Max(0f, moneyBillSettleSeconds);
            SortRange(ref moneyBillHoldSeconds);
            moneyBillHoldSeconds.x = Mathf.Max(0f, moneyBillHoldSeconds.x);
            moneyBillHoldSeconds.y = Mathf.Max(moneyBillHoldSeconds.x, moneyBillHoldSeconds.y);
            moneyBillFanStrength = Mathf.Clamp01(moneyBillFanStrength);
            SortRange(ref moneyBillScaleRange);
            moneyBillScaleRange.x = Mathf.Max(0.01f, moneyBillScaleRange.x);
            moneyBillScaleRange.y = Mathf.Max(moneyBillScaleRange.x, moneyBillScaleRange.y);
            moneyBillSettleBounceHeight = Mathf.Max(0f, moneyBillSettleBounceHeight);
            SortRange(ref moneyBillImpactSlideDistance);
            moneyBillImpactSlideDistance.x = Mathf.Max(0f, moneyBillImpactSlideDistance.x);
            moneyBillImpactSlideDistance.y = Mathf.Max(
                moneyBillImpactSlideDistance.x, moneyBillImpactSlideDistance.y);
            moneyBillImpactSquash = Mathf.Max(0f, moneyBillImpactSquash);
            moneyBillRotationOvershootDegrees = Mathf.Max(0f, moneyBillRotationOvershootDegrees);
            moneyBillWobbleDegrees = Mathf.Max(0f, moneyBillWobbleDegrees);
            moneyBillFadeSeconds = Mathf.Max(0f, moneyBillFadeSeconds);
            moneyBillPopSeconds = Mathf.Max(0f, moneyBillPopSeconds);
            moneyBillMaxStartDelaySeconds = Mathf.Max(0f, moneyBillMaxStartDelaySeconds);
            manualMoneyBillArcMultiplier = Mathf.Max(0.01f, manualMoneyBillArcMultiplier);
            manualMoneyBillFlightMultiplier = Mathf.Max(
                0.01f, manualMoneyBillFlightMultiplier);
            manualMoneyBillScaleMultiplier = Mathf.Max(0.01f, manualMoneyBillScaleMultiplier);
            moneyBillSpawnIntervalSeconds = Mathf.Max(0.01f, moneyBillSpawnIntervalSeconds);
        }

        /// <summary>
        /// Swaps x and y when x is larger, so the vector reads (min, max).
        /// </summary>
        private static void SortRange(ref Vector2 range)
        {
            if (range.x <= range.y)
            {
                return;
            }

            float originalX = range.y;
            range.y = range.x;
            range.x = originalX;
        }
    }
}
