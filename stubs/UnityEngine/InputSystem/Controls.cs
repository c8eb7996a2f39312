// Stand-in for the Unity Input System package: controls (not the package itself; see README).
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// Frame bookkeeping shared by every control. A change the host or a test makes while frame N
    /// is the last frame run (Time.frameCount == N, between frames or inside frame N) belongs to
    /// frame N + 1: during that frame wasPressedThisFrame is true, as the package reports input
    /// events queued before a frame in that frame.
    /// </summary>
    internal static class InputFrame
    {
        public static int Next
        {
            get { return Time.frameCount + 1; }
        }

        public static bool IsCurrent(int frame)
        {
            return frame == Time.frameCount;
        }
    }

    public abstract class InputControl
    {
        protected InputControl(string displayName)
        {
            this.displayName = displayName;
        }

        public string displayName { get; }
    }

    public class ButtonControl : InputControl
    {
        private bool pressed;
        private int pressFrame = int.MinValue;

        internal ButtonControl(string displayName)
            : base(displayName)
        {
        }

        public virtual bool isPressed
        {
            get { return pressed; }
        }

        public virtual bool wasPressedThisFrame
        {
            get { return InputFrame.IsCurrent(pressFrame); }
        }

        /// <summary>Stand-in: presses or releases the control (called by the device setters).</summary>
        internal void Set(bool down)
        {
            if (down && !pressed)
            {
                pressFrame = InputFrame.Next;
            }

            pressed = down;
        }

        /// <summary>Stand-in: up, with no press on record (when the host resets between runs).</summary>
        internal void Clear()
        {
            pressed = false;
            pressFrame = int.MinValue;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, string displayName)
            : base(displayName)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    /// <summary>Stand-in: a button that is down while any of its parts is (shift, ctrl, any key).</summary>
    internal sealed class CombinedButtonControl : ButtonControl
    {
        private readonly IReadOnlyList<ButtonControl> parts;

        public CombinedButtonControl(string displayName, IReadOnlyList<ButtonControl> parts)
            : base(displayName)
        {
            this.parts = parts;
        }

        public override bool isPressed
        {
            get
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i].isPressed)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public override bool wasPressedThisFrame
        {
            get
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i].wasPressedThisFrame)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    public class Vector2Control : InputControl
    {
        private Vector2 value;
        private int frame = int.MinValue;
        private readonly bool perFrame;

        /// <param name="perFrame">True for a value that holds for one frame only (a delta).</param>
        internal Vector2Control(string displayName, bool perFrame)
            : base(displayName)
        {
            this.perFrame = perFrame;
        }

        public Vector2 ReadValue()
        {
            if (perFrame && !InputFrame.IsCurrent(frame))
            {
                return Vector2.zero;
            }

            return value;
        }

        /// <summary>
        /// Stand-in: sets the value. A per-frame value set twice before the same frame adds up,
        /// as a delta does.
        /// </summary>
        internal void Set(Vector2 newValue)
        {
            int next = InputFrame.Next;
            value = perFrame && frame == next ? value + newValue : newValue;
            frame = next;
        }

        internal void Clear()
        {
            value = Vector2.zero;
            frame = int.MinValue;
        }
    }
}
