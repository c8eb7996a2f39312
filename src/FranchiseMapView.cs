/*
 * Places one cloned marker per franchise city inside a map rectangle, draws a ring and a name
 * label at the selected city, and passes marker clicks to a callback supplied by the caller. Each
 * city is projected to a normalised position, with x taken from its own map coordinate and y from
 * its latitude on a Miller projection. Crowded pairs are then pushed apart in pixel space, and the
 * results are cached as anchors keyed by city key; the cache is rebuilt whenever the map size
 * changes. Markers are created lazily on first render. The selection label tries four placements
 * around its marker and prefers one that covers no other city.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class FranchiseMapView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Rect covering exactly the map image. Markers are anchored inside it.")]
        private RectTransform mapArea;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Pixels between the selected marker's centre and the near edge of its name label (above or below).")]
        private float labelGap = 30f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Pixels the name label reaches back past the marker centre, so it lines up with the marker's edge.")]
        private float labelInset = 18f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Smallest distance in pixels between two marker centres. Closer cities are nudged apart.")]
        private float minMarkerSpacing = 44f;

        [SerializeField]
        [Tooltip("Latitude at the top edge of the map image (Miller projection, see franchise_map.py).")]
        private float latitudeTop = 75f;

        [SerializeField]
        [Tooltip("Latitude at the bottom edge of the map image (Miller projection, see franchise_map.py).")]
        private float latitudeBottom = -58.5838f;

        [SerializeField]
        [Tooltip("Disabled marker used as the template for every city. Clones are created under the same parent.")]
        private FranchiseMapMarkerView markerTemplate;

        [SerializeField]
        [Tooltip("Dotted ring drawn around the selected city's marker.")]
        private RectTransform selectionRing;

        [SerializeField]
        [Tooltip("Name label of the selected city, placed beside its marker.")]
        private RectTransform selectionLabel;

        [SerializeField]
        [Tooltip("Text of the selected city's name label.")]
        private TMP_Text selectionLabelText;

        /// <summary>
        /// Rendered markers keyed by city key with ordinal comparison; each key gets one clone,
        /// which is reused on later renders.
        /// </summary>
        private readonly Dictionary<string, FranchiseMapMarkerView> markers = new Dictionary<string, FranchiseMapMarkerView>(StringComparer.Ordinal);
        /// <summary>
        /// Normalised 0..1 positions inside the map rect for every city in FranchiseBalance.Cities,
        /// valid only for the size held in anchorsMapSize.
        /// </summary>
        private readonly Dictionary<string, Vector2> anchors = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch buffer that PlaceLabel refills on each call with the four candidate label
        /// offsets.
        /// </summary>
        private readonly Vector2[] labelCorners = new Vector2[4];
        private Action<string> selectCallback;
        /// <summary>
        /// Map size the cached anchors were computed for; any other size makes EnsureAnchors
        /// rebuild them.
        /// </summary>
        private Vector2 anchorsMapSize;

        /// <summary>
        /// Stores the click callback and hides the template so only its clones appear on the map.
        /// </summary>
        public void Initialize(Action<string> onSelected)
        {
            selectCallback = onSelected;
            if (markerTemplate != null && markerTemplate.gameObject.activeSelf)
            {
                markerTemplate.gameObject.SetActive(false);
            }
        }

        public void RenderMarker(FranchiseCityDefinition city, Sprite sprite, string tooltipTitle, string tooltipBody)
        {
            // May clone a new marker; if there is no template, nothing is rendered.
            FranchiseMapMarkerView marker = GetMarker(city);
            if (marker != null)
            {
                marker.Render(city.Key, sprite, tooltipTitle, tooltipBody);
            }
        }

        public void RenderSelection(FranchiseCityDefinition city, string label)
        {
            // GetMarker here can also create the marker, so selecting a city that was never
            // rendered still gives it a pin.
            bool visible = city != null && GetMarker(city) != null;
            SetActive(selectionRing, visible);
            SetActive(selectionLabel, visible);
            if (!visible)
            {
                return;
            }

            Vector2 anchor = GetAnchor(city);
            if (selectionRing != null)
            {
                selectionRing.anchorMin = anchor;
                selectionRing.anchorMax = anchor;
                selectionRing.anchoredPosition = Vector2.zero;
                // Moving to last sibling draws the ring over the markers that share its parent.
                selectionRing.SetAsLastSibling();
            }

            if (selectionLabel != null)
            {
                if (selectionLabelText != null)
                {
                    selectionLabelText.text = label;
                }

                // Rebuilds the layout so rect.size reflects the new text before PlaceLabel
                // measures it; otherwise the size of the previous label would be used.
                LayoutRebuilder.ForceRebuildLayoutImmediate(selectionLabel);
                selectionLabel.anchorMin = anchor;
                selectionLabel.anchorMax = anchor;
                // With a zero pivot, anchoredPosition is the label's bottom-left corner, matching
                // the Rect origin PlaceLabel tests.
                selectionLabel.pivot = Vector2.zero;
                selectionLabel.anchoredPosition = PlaceLabel(city.Key, anchor, selectionLabel.rect.size);
                selectionLabel.SetAsLastSibling();
            }
        }

        // Valid placements: up or down, the marker's edge meeting the label's edge, with the label kept inside the
        // map. Placements crossing another marker come second; if no placement at all fits, fall back to above.
        private Vector2 PlaceLabel(string cityKey, Vector2 anchor, Vector2 size)
        {
            // Candidates are tested in order: above extending right, above extending left, below
            // extending right, below extending left. With labelGap 30, labelInset 18 and a 100x24
            // label, candidate 0 is (-18, 30), so the label spans x -18..82 and y 30..54 relative
            // to the marker centre.
            Vector2 mapSize = GetMapSize();
            Vector2 origin = Vector2.Scale(anchor, mapSize);
            labelCorners[0] = new Vector2(-labelInset, labelGap);
            labelCorners[1] = new Vector2(labelInset - size.x, labelGap);
            labelCorners[2] = new Vector2(-labelInset, -labelGap - size.y);
            labelCorners[3] = new Vector2(labelInset - size.x, -labelGap - size.y);
            // Holds the first in-bounds candidate, used when every in-bounds one covers a marker;
            // -1 means none fit, which selects index 0.
            int blocked = -1;
            for (int index = 0; index < labelCorners.Length; index++)
            {
                Rect label = new Rect(origin + labelCorners[index], size);
                if (label.xMin < 0f || label.yMin < 0f || label.xMax > mapSize.x || label.yMax > mapSize.y)
                {
                    continue;
                }

                if (blocked < 0)
                {
                    blocked = index;
                }

                if (!CoversOtherMarker(cityKey, label, mapSize))
                {
                    return labelCorners[index];
                }
            }

            return labelCorners[blocked >= 0 ? blocked : 0];
        }

        private bool CoversOtherMarker(string cityKey, Rect labelRect, Vector2 mapSize)
        {
            // Anchors include every city, even those without a rendered marker, so labels also
            // avoid those positions. This relies on anchors having been built by GetAnchor before
            // PlaceLabel runs.
            Vector2 markerSize = GetMarkerSize();
            foreach (KeyValuePair<string, Vector2> entry in anchors)
            {
                if (entry.Key == cityKey)
                {
                    continue;
                }

                // Converts the normalised anchor to pixels and centres a marker-sized rect on it.
                Rect marker = new Rect(Vector2.Scale(entry.Value, mapSize) - markerSize * 0.5f, markerSize);
                if (labelRect.Overlaps(marker))
                {
                    return true;
                }
            }

            return false;
        }

        private Vector2 GetAnchor(FranchiseCityDefinition city)
        {
            EnsureAnchors();
            // A city missing from FranchiseBalance.Cities falls back to its raw projection, which
            // is not spaced apart from other cities.
            return anchors.TryGetValue(city.Key, out Vector2 anchor) ? anchor : Project(city);
        }

        // The city's own map coordinate in x, its latitude on the Miller projection in y.
        private Vector2 Project(FranchiseCityDefinition city)
        {
            // Normalises so that latitudeTop maps to y 1 (the top edge) and latitudeBottom maps to
            // y 0; a zero span puts every city at mid height.
            float top = MillerY(latitudeTop);
            float span = top - MillerY(latitudeBottom);
            float panelY = Mathf.Approximately(span, 0f)
                ? 0.5f
                : 1f - (top - MillerY((float)city.Latitude)) / span;
            return new Vector2(city.MapX, Mathf.Clamp01(panelY));
        }

        private static float MillerY(float latitude)
        {
            float radians = Mathf.Clamp(latitude, -89f, 89f) * Mathf.Deg2Rad;
            // Miller cylindrical y, which is 0 at the equator and grows toward the poles; the
            // 89-degree clamp bounds the input.
            return 1.25f * Mathf.Log(Mathf.Tan(Mathf.PI / 4f + 0.4f * radians));
        }

        // Each city keeps its real position, except pairs closer than minMarkerSpacing are nudged apart just enough
        // to separate, so no two pins overlap while every city stays recognisably in place. Markers -
        // and labels - live inside the same, exactly sized map rect, so the placement holds at any size.
        private void EnsureAnchors()
        {
            Vector2 mapSize = GetMapSize();
            // Reuses the cache unless it is empty or the map has been resized.
            if (anchors.Count > 0 && mapSize == anchorsMapSize)
            {
                return;
            }

            anchors.Clear();
            anchorsMapSize = mapSize;
            IReadOnlyList<FranchiseCityDefinition> cities = FranchiseBalance.Cities;
            Vector2[] positions = new Vector2[cities.Count];
            for (int index = 0; index < cities.Count; index++)
            {
                positions[index] = Vector2.Scale(Project(cities[index]), mapSize);
            }

            // Up to eight passes, each visiting every pair once, because a push can bring a pushed
            // marker closer to a third city. Pairs can still be closer than the spacing after the
            // last pass.
            for (int pass = 0; pass < 8 && minMarkerSpacing > 0f; pass++)
            {
                for (int first = 0; first < positions.Length; first++)
                {
                    for (int second = first + 1; second < positions.Length; second++)
                    {
                        Vector2 offset = positions[second] - positions[first];
                        float distance = offset.magnitude;
                        if (distance >= minMarkerSpacing)
                        {
                            continue;
                        }

                        // Each city in the pair moves half the shortfall. For example, with
                        // spacing 44 and two cities 20 px apart along x, each moves 12 px, leaving
                        // them 44 apart. Coincident cities are split along x.
                        Vector2 push = (distance > 0.001f ? offset / distance : Vector2.right)
                            * ((minMarkerSpacing - distance) * 0.5f);
                        positions[first] -= push;
                        positions[second] += push;
                    }
                }
            }

            for (int index = 0; index < cities.Count; index++)
            {
                // Rounds to whole pixels before normalising; an axis of zero size yields 0.5, and
                // the clamp pulls pushed markers back inside the map.
                Vector2 rounded = new Vector2(
                    mapSize.x > 0f ? Mathf.Round(positions[index].x) / mapSize.x : 0.5f,
                    mapSize.y > 0f ? Mathf.Round(positions[index].y) / mapSize.y : 0.5f);
                anchors[cities[index].Key] = new Vector2(Mathf.Clamp01(rounded.x), Mathf.Clamp01(rounded.y));
            }

            // Moves markers that already exist onto the rebuilt anchors, for example after a
            // resize.
            foreach (KeyValuePair<string, FranchiseMapMarkerView> entry in markers)
            {
                if (anchors.TryGetValue(entry.Key, out Vector2 newAnchor))
                {
                    PlaceMarker(entry.Value, newAnchor);
                }
            }
        }

        private Vector2 GetMapSize()
        {
            // Falls back to this object's own RectTransform when mapArea is unset; with neither,
            // the size is zero.
            RectTransform area = mapArea != null ? mapArea : transform as RectTransform;
            return area != null ? area.rect.size : Vector2.zero;
        }

        private Vector2 GetMarkerSize()
        {
            return markerTemplate != null && markerTemplate.RectTransform != null
                ? markerTemplate.RectTransform.rect.size
                : Vector2.zero;
        }

        private FranchiseMapMarkerView GetMarker(FranchiseCityDefinition city)
        {
            if (markers.TryGetValue(city.Key, out FranchiseMapMarkerView existing))
            {
                return existing;
            }

            if (markerTemplate == null)
            {
                return null;
            }

            // Clones go under mapArea when it is set, otherwise beside the template.
            Transform parent = mapArea != null ? mapArea : markerTemplate.transform.parent;
            FranchiseMapMarkerView marker = Instantiate(markerTemplate, parent);
            marker.name = markerTemplate.name + "_" + city.Key;
            // Clicks go through HandleSelected to the callback stored by Initialize.
            marker.Initialize(HandleSelected);
            // Placed explicitly because the marker is not yet in markers, so an anchor rebuild
            // inside GetAnchor cannot move it.
            PlaceMarker(marker, GetAnchor(city));
            marker.gameObject.SetActive(true);
            markers[city.Key] = marker;
            return marker;
        }

        private static void PlaceMarker(FranchiseMapMarkerView marker, Vector2 anchor)
        {
            RectTransform rect = marker != null ? marker.RectTransform : null;
            if (rect != null)
            {
                rect.anchorMin = anchor;
                rect.anchorMax = anchor;
                rect.anchoredPosition = Vector2.zero;
            }
        }

        private void HandleSelected(string cityKey)
        {
            // Does nothing if Initialize was never called or was given null.
            selectCallback?.Invoke(cityKey);
        }

        private static void SetActive(RectTransform rect, bool active)
        {
            // Calls SetActive only when the state actually changes.
            if (rect != null && rect.gameObject.activeSelf != active)
            {
                rect.gameObject.SetActive(active);
            }
        }
    }
}
