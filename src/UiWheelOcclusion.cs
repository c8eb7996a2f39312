using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// True when something other than the given UI covers the mouse pointer.
    /// <para>
    /// Asks the EventSystem itself with a raycast at the pointer position, so the answer follows the same
    /// hit-test a button click uses, raycast filters included.
    /// </para>
    /// </summary>
    public static class UiWheelOcclusion
    {
        /// <summary>
        /// Shared by every call and cleared before each raycast, so its contents hold only the
        /// latest query's hits.
        /// </summary>
        static readonly List<RaycastResult> Hits = new List<RaycastResult>();

        /// <summary>Tests the current mouse position.</summary>
        public static bool IsPointerCoveredByOtherUi(Transform ownRoot)
        {
            return IsCovered(ownRoot, Input.mousePosition);
        }

        /// <summary>True when the first GraphicRaycaster hit at <paramref name="screenPoint"/> lies outside ownRoot.</summary>
        public static bool IsCovered(Transform ownRoot, Vector2 screenPoint)
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null || ownRoot == null)
            {
                // With no event system or no own root, the pointer counts as uncovered and the
                // window keeps taking the scroll.
                return false;
            }

            Hits.Clear();
            eventSystem.RaycastAll(new PointerEventData(eventSystem) { position = screenPoint }, Hits);

            // RaycastAll returns hits nearest first. Only hits found through a GraphicRaycaster count as UI;
            // hits from other raycasters are ignored.
            for (int i = 0; i < Hits.Count; i++)
            {
                RaycastResult result = Hits[i];
                if (result.gameObject != null && result.module is GraphicRaycaster)
                {
                    // IsChildOf is also true for ownRoot itself, so a hit on the root or any
                    // descendant counts as own UI.
                    return !result.gameObject.transform.IsChildOf(ownRoot);
                }
            }

            // No hits, or only hits from non-graphic raycasters, means nothing covers the pointer.
            return false;
        }
    }
}
