/*
 * Reports a screen-space pointer position. It tries the Input System's current pointer first, then
 * the legacy mouse, then the first touch; if none is available it writes Vector2.zero and returns
 * false.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    internal static class SyveTraPointer
    {
        public static bool TryGetScreenPosition(out Vector2 screenPosition)
        {
            var pointer = UnityEngine.InputSystem.Pointer.current;
            if (pointer != null)
            {
                screenPosition = pointer.position.ReadValue();
                return true;
            }

            if (Input.mousePresent)
            {
                screenPosition = Input.mousePosition;
                return true;
            }

            if (Input.touchCount > 0)
            {
                screenPosition = Input.GetTouch(0).position;
                return true;
            }

            // Zero here means no pointer was found, not the screen corner, so callers must check
            // the return value.
            screenPosition = Vector2.zero;
            return false;
        }
    }
}
