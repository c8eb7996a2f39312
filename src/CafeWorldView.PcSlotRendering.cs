/*
 * Handles the drawing side of a PC slot binding: fitting a screen sprite to a monitor's glass
 * area, finding screen renderers through a recorded path of child indices, choosing which sprite
 * renderer on a PC object takes a sprite, setting sorting orders for PC body, screens and mouse,
 * and measuring the slot's combined 2D bounds. BuildChildIndexPath records a root-to-target path
 * of sibling indices that ResolveScreenRenderer later walks on a given object. The normal and
 * large screen renderers are kept apart from the PC body: ResolvePcSpriteRenderer skips them, and
 * ApplyPcSortingOrder draws them one order above the body. FitScreenToGlass remembers the last
 * fitted sprite size in fittedScreenPixels, so it recomputes the scale only when that size
 * changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed partial class CafeWorldView : MonoBehaviour, ICustomerWalkDistanceSource
    {
        private enum CafeWorldPcScreenState
        {
            Uninitialized,
            WaitingBlack,
            ArrivingBlue,
            SeatedBlue,
            SeatedAnimated
        }

        private sealed partial class CafeWorldPcSlotBinding
        {
            /// <summary>
            /// Scales the current screen renderer so a sprite of any pixel size covers
            /// screenGlassPixels, starting from the authored scale of whichever renderer (large or
            /// normal) is current. A null sprite or renderer, or a sprite whose pixel size equals
            /// fittedScreenPixels, leaves the scale untouched.
            /// </summary>
            private void FitScreenToGlass(UnityEngine.Sprite sprite)
            {
                UnityEngine.Vector2 spritePixels = sprite != null ? sprite.rect.size : UnityEngine.Vector2.zero;
                if (screenRenderer == null || sprite == null || spritePixels == fittedScreenPixels)
                {
                    return;
                }

                // The size is cached before the glass check, so once the authored-scale fallback
                // is taken, later calls with a sprite of the same size also return early.
                fittedScreenPixels = spritePixels;
                UnityEngine.Vector3 authoredScale =
                    screenRenderer == largeScreenRenderer ? authoredLargeScreenLocalScale : authoredNormalScreenLocalScale;
                // A non-positive glass or sprite size would make the ratio meaningless or divide
                // by zero, so the authored scale is restored instead.
                if (screenGlassPixels.x <= 0 ||
                    screenGlassPixels.y <= 0 ||
                    spritePixels.x <= 0f ||
                    spritePixels.y <= 0f)
                {
                    screenRenderer.transform.localScale = authoredScale;
                    return;
                }

                // Parent furniture can be imported at a scale that differs from monitor glass frames.
                // Convert source pixels to the same local scale the screen uses before fitting glass.
                float spriteUnitConversion = UnityEngine.Mathf.Max(1f, sprite.pixelsPerUnit) / screenBodyPixelsPerUnit;
                // Worked example: authored x 1, glass width 40 px, sprite width 80 px, sprite
                // pixelsPerUnit 32, screenBodyPixelsPerUnit 16 gives 1 * 40 / 80 * (32 / 16) =
                // 1.0. Mathf.Max treats a sprite pixelsPerUnit below 1 as 1. Z keeps its authored
                // value.
                screenRenderer.transform.localScale = new UnityEngine.Vector3(
                    authoredScale.x * screenGlassPixels.x / spritePixels.x * spriteUnitConversion,
                    authoredScale.y * screenGlassPixels.y / spritePixels.y * spriteUnitConversion,
                    authoredScale.z);
            }

            /// <summary>
            /// Follows childIndexPath from target with one GetChild per entry and returns the
            /// SpriteRenderer found at the end, or null. Returns null for a null target or path, or
            /// for any index outside the current child count. An empty path returns the target's
            /// own SpriteRenderer.
            /// </summary>
            private static UnityEngine.SpriteRenderer ResolveScreenRenderer(UnityEngine.GameObject target, int[] childIndexPath)
            {
                if (target == null || childIndexPath == null)
                {
                    return null;
                }

                UnityEngine.Transform current = target.transform;
                for (int i = 0; i < childIndexPath.Length; i++)
                {
                    int childIndex = childIndexPath[i];
                    if (childIndex < 0 || childIndex >= current.childCount)
                    {
                        return null;
                    }

                    current = current.GetChild(childIndex);
                }

                return current.GetComponent<UnityEngine.SpriteRenderer>();
            }

            /// <summary>
            /// SetActive is called only when activeSelf differs, so repeated calls with the same
            /// value do nothing.
            /// </summary>
            private static void SetScreenRendererActive(UnityEngine.SpriteRenderer renderer, bool active)
            {
                if (renderer != null && renderer.gameObject.activeSelf != active)
                {
                    renderer.gameObject.SetActive(active);
                }
            }

            /// <summary>
            /// Records the sibling index of each step from root down to target, giving the path
            /// that ResolveScreenRenderer walks. For example, if target is child 2 of root's child
            /// 0, the result is [0, 2]. Returns an empty array when target is root, and null when
            /// target is not under root.
            /// </summary>
            private static int[] BuildChildIndexPath(UnityEngine.Transform root, UnityEngine.Transform target)
            {
                if (root == null || target == null)
                {
                    return null;
                }

                List<int> indices = new List<int>();
                UnityEngine.Transform current = target;
                while (current != null && current != root)
                {
                    indices.Add(current.GetSiblingIndex());
                    current = current.parent;
                }

                // The walk reached the top of the hierarchy without meeting root, so target is not
                // a descendant of it.
                if (current != root)
                {
                    return null;
                }

                // Indices were gathered leaf first; reversing gives the root-first order that
                // ResolveScreenRenderer expects.
                indices.Reverse();
                return indices.ToArray();
            }

            /// <summary>
            /// Sets the sprite on the PC body renderer, hides that renderer when the sprite is
            /// null, and passes both to SpriteStripAnimator.Bind. Screen renderers are never chosen
            /// here because ResolvePcSpriteRenderer skips them.
            /// </summary>
            private void ApplySprite(UnityEngine.GameObject target, UnityEngine.Sprite sprite)
            {
                UnityEngine.SpriteRenderer spriteRenderer = ResolvePcSpriteRenderer(target);
                if (spriteRenderer != null)
                {
                    spriteRenderer.sprite = sprite;
                    spriteRenderer.enabled = sprite != null;
                    SpriteStripAnimator.Bind(spriteRenderer, sprite);
                }
            }

            /// <summary>
            /// Uses the target's own SpriteRenderer unless it is a screen renderer. Otherwise it
            /// returns the first non-screen renderer among the target's children, in
            /// GetComponentsInChildren order, and null if there is none.
            /// </summary>
            private UnityEngine.SpriteRenderer ResolvePcSpriteRenderer(UnityEngine.GameObject target)
            {
                if (target == null)
                {
                    return null;
                }

                UnityEngine.SpriteRenderer rootRenderer = target.GetComponent<UnityEngine.SpriteRenderer>();
                if (IsScreenRenderer(rootRenderer))
                {
                    rootRenderer = null;
                }

                if (rootRenderer != null)
                {
                    return rootRenderer;
                }

                // Passing true includes inactive objects, so a hidden body renderer can still be
                // found.
                UnityEngine.SpriteRenderer[] renderers = target.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null && !IsScreenRenderer(renderers[i]))
                    {
                        return renderers[i];
                    }
                }

                return null;
            }

            private bool IsScreenRenderer(UnityEngine.SpriteRenderer renderer)
            {
                return renderer != null &&
                    (renderer == normalScreenRenderer || renderer == largeScreenRenderer);
            }

            /// <summary>
            /// True only while the large screen renderer is the current screen renderer.
            /// </summary>
            private bool UsesBigScreenFrames
            {
                get { return screenRenderer != null && screenRenderer == largeScreenRenderer; }
            }

            /// <summary>
            /// Every renderer under target first gets pcSortingOrder, and the screens are then
            /// raised one order so they draw over the body. Example: pcSortingOrder 10 gives body
            /// and mouse 10 and both screens 11. If the two steps were swapped, ApplySortingOrder
            /// would put screens under target back to 10.
            /// </summary>
            private void ApplyPcSortingOrder(UnityEngine.GameObject target)
            {
                ApplySortingOrder(target, pcSortingOrder);
                if (normalScreenRenderer != null)
                {
                    normalScreenRenderer.sortingOrder = pcSortingOrder + 1;
                }

                if (largeScreenRenderer != null)
                {
                    largeScreenRenderer.sortingOrder = pcSortingOrder + 1;
                }

                if (mouseRenderer != null)
                {
                    mouseRenderer.sortingOrder = pcSortingOrder;
                }
            }

            /// <summary>
            /// Includes inactive children, so renderers that are turned on later already carry the
            /// order.
            /// </summary>
            private static void ApplySortingOrder(UnityEngine.GameObject target, int sortingOrder)
            {
                if (target == null)
                {
                    return;
                }

                UnityEngine.SpriteRenderer[] renderers = target.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                    {
                        renderers[i].sortingOrder = sortingOrder;
                    }
                }
            }

            /// <summary>
            /// Furniture whose name contains "chair" gets chairSortingOrder, and all other
            /// furniture, including null, gets tableSortingOrder.
            /// </summary>
            private int ResolveFurnitureSortingOrder(UnityEngine.GameObject furnitureObject)
            {
                if (IsChairFurniture(furnitureObject))
                {
                    return chairSortingOrder;
                }

                return tableSortingOrder;
            }

            internal static bool IsChairFurniture(UnityEngine.GameObject furnitureObject)
            {
                return HasNamePart(furnitureObject, "chair");
            }

            /// <summary>
            /// Case-insensitive substring match, so "OfficeChair_01", "CHAIR" and "Armchair" all
            /// match. A null target gives false.
            /// </summary>
            private static bool HasNamePart(UnityEngine.GameObject target, string namePart)
            {
                return target != null &&
                    target.name.IndexOf(namePart, System.StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Joins the bounds of every enabled, active renderer under currentInstance with
            /// mouseRenderer's bounds. Returns false with default bounds when currentInstance is
            /// null or no renderer qualifies.
            /// </summary>
            private bool TryGetRendererBounds(out UnityEngine.Bounds bounds)
            {
                bounds = default(UnityEngine.Bounds);
                if (currentInstance == null)
                {
                    return false;
                }

                UnityEngine.Renderer[] renderers = currentInstance.GetComponentsInChildren<UnityEngine.Renderer>(false);
                bool foundBounds = false;
                for (int i = 0; i < renderers.Length; i++)
                {
                    UnityEngine.Renderer renderer = renderers[i];
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    EncapsulateRendererBounds(renderer, ref bounds, ref foundBounds);
                }

                // The mouse is added on its own so it counts even when it is not under
                // currentInstance. If it is under currentInstance, adding its bounds again changes
                // nothing.
                if (mouseRenderer != null && mouseRenderer.enabled && mouseRenderer.gameObject.activeInHierarchy)
                {
                    EncapsulateRendererBounds(mouseRenderer, ref bounds, ref foundBounds);
                }

                return foundBounds;
            }

            /// <summary>
            /// The first renderer sets the bounds directly. Encapsulating into the default Bounds
            /// would also pull in the world origin.
            /// </summary>
            private static void EncapsulateRendererBounds(
                UnityEngine.Renderer renderer,
                ref UnityEngine.Bounds bounds,
                ref bool hasBounds)
            {
                if (!hasBounds)
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                    return;
                }

                bounds.Encapsulate(renderer.bounds);
            }

            /// <summary>
            /// Checks only x and y, ignores z, and counts points on the edges as inside.
            /// </summary>
            private static bool ContainsWorldPoint2D(
                UnityEngine.Bounds bounds,
                UnityEngine.Vector3 worldPoint)
            {
                return worldPoint.x >= bounds.min.x && worldPoint.x <= bounds.max.x &&
                    worldPoint.y >= bounds.min.y && worldPoint.y <= bounds.max.y;
            }
        }
    }
}
