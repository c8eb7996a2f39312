// Stand-in for the Unity engine: the legacy Input class (not Unity itself; see README).
using System;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began = 0
    }

    public struct Touch
    {
        public Vector2 position { get; set; }

        public TouchPhase phase { get; set; }
    }

    /// <summary>
    /// The legacy input manager. It reads the same state as the Input System's Keyboard.current
    /// and Mouse.current, which the host or a test sets; the stand-in has no touch screen.
    /// </summary>
    public static class Input
    {
        /// <summary>
        /// Fixed at true in this stub, whereas Unity reports whether a mouse device is actually
        /// present.
        /// </summary>
        public static bool mousePresent
        {
            get { return true; }
        }

        public static Vector3 mousePosition
        {
            get
            {
                Vector2 position = Mouse.current.position.ReadValue();
                return new Vector3(position.x, position.y, 0f);
            }
        }

        public static Vector2 mouseScrollDelta
        {
            get { return Mouse.current.ScrollThisFrame; }
        }

        /// <summary>Characters typed this frame (see Keyboard.TypeText).</summary>
        public static string inputString
        {
            get { return Keyboard.current.TextThisFrame; }
        }

        public static bool anyKeyDown
        {
            get
            {
                Mouse mouse = Mouse.current;
                return Keyboard.current.anyKey.wasPressedThisFrame
                    || mouse.leftButton.wasPressedThisFrame
                    || mouse.rightButton.wasPressedThisFrame
                    || mouse.middleButton.wasPressedThisFrame;
            }
        }

        public static int touchCount
        {
            get { return 0; }
        }

        public static Touch GetTouch(int index)
        {
            throw new ArgumentException("Index out of bounds.", nameof(index));
        }

        public static bool GetKey(KeyCode key)
        {
            Key mapped = ToKey(key);
            return mapped != Key.None && Keyboard.current[mapped].isPressed;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            Key mapped = ToKey(key);
            return mapped != Key.None && Keyboard.current[mapped].wasPressedThisFrame;
        }

        public static bool GetMouseButton(int button)
        {
            return Mouse.current.Button(button).isPressed;
        }

        public static bool GetMouseButtonDown(int button)
        {
            return Mouse.current.Button(button).wasPressedThisFrame;
        }

        /// <summary>
        /// Raw axis value. Only the mouse axes are known: the frame's mouse delta in pixels
        /// times 0.1, the default mouse sensitivity of the input manager.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            Vector2 delta = Mouse.current.delta.ReadValue();
            switch (axisName)
            {
                case "Mouse X": return delta.x * 0.1f;
                case "Mouse Y": return delta.y * 0.1f;
                default: throw new ArgumentException("Input axis " + axisName + " is not set up.", nameof(axisName));
            }
        }

        /// <summary>
        /// A KeyCode outside this table maps to Key.None, so GetKey and GetKeyDown return false for
        /// it (F10 falls outside F1–F9 and is not in the switch), whereas Unity tracks every key.
        /// </summary>
        private static Key ToKey(KeyCode code)
        {
            if (code >= KeyCode.A && code <= KeyCode.Z)
            {
                return Key.A + (code - KeyCode.A);
            }

            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9)
            {
                return Key.Digit1 + (code - KeyCode.Alpha1);
            }

            if (code >= KeyCode.F1 && code <= KeyCode.F9)
            {
                return Key.F1 + (code - KeyCode.F1);
            }

            if (code >= KeyCode.Keypad1 && code <= KeyCode.Keypad5)
            {
                return Key.Numpad1 + (code - KeyCode.Keypad1);
            }

            switch (code)
            {
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Space: return Key.Space;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.F12: return Key.F12;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightAlt: return Key.RightAlt;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                case KeyCode.RightCommand:
                case KeyCode.RightWindows: return Key.RightMeta;
                case KeyCode.LeftCommand:
                case KeyCode.LeftWindows: return Key.LeftMeta;
                case KeyCode.Print:
                case KeyCode.SysReq: return Key.PrintScreen;
                default: return Key.None;
            }
        }
    }
}
