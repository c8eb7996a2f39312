// Stand-in for the Unity Input System package: devices (not the package itself; see README).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A pointing device. The stand-in has one pointer, the mouse: Pointer.current is
    /// Mouse.current.
    /// </summary>
    public class Pointer
    {
        internal Pointer()
        {
            position = new Vector2Control("Position", false);
            delta = new Vector2Control("Delta", true);
        }

        public static Pointer current
        {
            get { return Mouse.current; }
        }

        public Vector2Control position { get; }

        public Vector2Control delta { get; }

        /// <summary>The pointer's main press: the left button on a mouse.</summary>
        public virtual ButtonControl press
        {
            get { return null; }
        }
    }

    /// <summary>
    /// The mouse. Its state is set by the host or a test before a frame through the stand-in's
    /// own methods below (SetPosition, SetButton, SetScroll, ResetState); they are not package API.
    /// </summary>
    public class Mouse : Pointer
    {
        private static readonly Mouse instance = new Mouse();

        private readonly Vector2Control scroll = new Vector2Control("Scroll", true);

        private Mouse()
        {
            leftButton = new ButtonControl("Left Button");
            rightButton = new ButtonControl("Right Button");
            middleButton = new ButtonControl("Middle Button");
        }

        public static new Mouse current
        {
            get { return instance; }
        }

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        internal ButtonControl middleButton { get; }

        public override ButtonControl press
        {
            get { return leftButton; }
        }

        /// <summary>Stand-in API: moves the mouse (screen pixels, origin bottom-left); the move is the next frame's delta.</summary>
        public void SetPosition(Vector2 screenPosition)
        {
            Vector2 previous = position.ReadValue();
            position.Set(screenPosition);
            delta.Set(screenPosition - previous);
        }

        /// <summary>Stand-in API: presses or releases a button (0 left, 1 right, 2 middle).</summary>
        public void SetButton(int button, bool down)
        {
            Button(button).Set(down);
        }

        /// <summary>Stand-in API: wheel movement for the next frame (y: +1 per notch up, as the legacy mouseScrollDelta).</summary>
        public void SetScroll(Vector2 scrollDelta)
        {
            scroll.Set(scrollDelta);
        }

        /// <summary>
        /// Stand-in API: all buttons up, at (0, 0), no movement on record (between tests, as
        /// Time restarts its frame count).
        /// </summary>
        public void ResetState()
        {
            leftButton.Clear();
            rightButton.Clear();
            middleButton.Clear();
            position.Clear();
            delta.Clear();
            scroll.Clear();
        }

        internal Vector2 ScrollThisFrame
        {
            get { return scroll.ReadValue(); }
        }

        internal ButtonControl Button(int button)
        {
            switch (button)
            {
                case 0: return leftButton;
                case 1: return rightButton;
                case 2: return middleButton;
                default: throw new ArgumentOutOfRangeException(nameof(button));
            }
        }
    }

    /// <summary>
    /// The keyboard, with a US layout. Its state is set by the host or a test before a frame
    /// through the stand-in's own methods below (SetKey, TypeText, ResetState); they are not
    /// package API.
    /// </summary>
    public class Keyboard
    {
        private static readonly Keyboard instance = new Keyboard();

        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        private readonly KeyControl[] keyList;
        private string typedText = string.Empty;
        private int typedFrame = int.MinValue;

        private Keyboard()
        {
            Array values = Enum.GetValues(typeof(Key));
            var list = new List<KeyControl>();
            foreach (Key key in values)
            {
                if (key == Key.None)
                {
                    continue;
                }

                var control = new KeyControl(key, DisplayNameOf(key));
                keys[key] = control;
                list.Add(control);
            }

            keyList = list.ToArray();
            shiftKey = new CombinedButtonControl("Shift", new ButtonControl[] { keys[Key.LeftShift], keys[Key.RightShift] });
            ctrlKey = new CombinedButtonControl("Ctrl", new ButtonControl[] { keys[Key.LeftCtrl], keys[Key.RightCtrl] });
            anyKey = new CombinedButtonControl("Any Key", keyList);
        }

        public static Keyboard current
        {
            get { return instance; }
        }

        public KeyControl this[Key key]
        {
            get
            {
                KeyControl control;
                if (!keys.TryGetValue(key, out control))
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }

                return control;
            }
        }

        public ReadOnlyArray<KeyControl> allKeys
        {
            get { return new ReadOnlyArray<KeyControl>(keyList); }
        }

        /// <summary>The layout's name; the stand-in's keyboard is always US.</summary>
        public string keyboardLayout
        {
            get { return "English (US)"; }
        }

        public ButtonControl anyKey { get; }

        public ButtonControl shiftKey { get; }

        public ButtonControl ctrlKey { get; }

        public KeyControl aKey { get { return keys[Key.A]; } }

        public KeyControl dKey { get { return keys[Key.D]; } }

        public KeyControl sKey { get { return keys[Key.S]; } }

        public KeyControl wKey { get { return keys[Key.W]; } }

        public KeyControl spaceKey { get { return keys[Key.Space]; } }

        public KeyControl enterKey { get { return keys[Key.Enter]; } }

        public KeyControl numpadEnterKey { get { return keys[Key.NumpadEnter]; } }

        public KeyControl escapeKey { get { return keys[Key.Escape]; } }

        public KeyControl leftArrowKey { get { return keys[Key.LeftArrow]; } }

        public KeyControl rightArrowKey { get { return keys[Key.RightArrow]; } }

        public KeyControl upArrowKey { get { return keys[Key.UpArrow]; } }

        public KeyControl downArrowKey { get { return keys[Key.DownArrow]; } }

        public KeyControl leftShiftKey { get { return keys[Key.LeftShift]; } }

        public KeyControl rightShiftKey { get { return keys[Key.RightShift]; } }

        public KeyControl f1Key { get { return keys[Key.F1]; } }

        public KeyControl f2Key { get { return keys[Key.F2]; } }

        public KeyControl f3Key { get { return keys[Key.F3]; } }

        public KeyControl f4Key { get { return keys[Key.F4]; } }

        public KeyControl f5Key { get { return keys[Key.F5]; } }

        public KeyControl f6Key { get { return keys[Key.F6]; } }

        public KeyControl f7Key { get { return keys[Key.F7]; } }

        public KeyControl f8Key { get { return keys[Key.F8]; } }

        public KeyControl f9Key { get { return keys[Key.F9]; } }

        /// <summary>Stand-in API: presses or releases a key.</summary>
        public void SetKey(Key key, bool down)
        {
            this[key].Set(down);
        }

        /// <summary>
        /// Stand-in API: every key up with no press on record, no typed text (between tests, as
        /// Time restarts its frame count).
        /// </summary>
        public void ResetState()
        {
            for (int i = 0; i < keyList.Length; i++)
            {
                keyList[i].Clear();
            }

            typedText = string.Empty;
            typedFrame = int.MinValue;
        }

        /// <summary>
        /// Stand-in API: text typed for the next frame, read by the legacy Input.inputString
        /// ('\b' for backspace). It presses no key.
        /// </summary>
        public void TypeText(string text)
        {
            int next = InputFrame.Next;
            typedText = typedFrame == next ? typedText + text : text ?? string.Empty;
            typedFrame = next;
        }

        internal string TextThisFrame
        {
            get { return InputFrame.IsCurrent(typedFrame) ? typedText : string.Empty; }
        }

        private static string DisplayNameOf(Key key)
        {
            if (key >= Key.A && key <= Key.Z)
            {
                return key.ToString();
            }

            if (key >= Key.Digit1 && key <= Key.Digit0)
            {
                return key == Key.Digit0 ? "0" : ((int)(key - Key.Digit1) + 1).ToString();
            }

            return key.ToString();
        }
    }
}
