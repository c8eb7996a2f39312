using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InternetCafeIdle
{
    // What the keyboard said this frame, as characters, for the code listeners.
    // Input.inputString holds every glyph typed since the last frame, in order.
    public static class LicenceCheatTyping
    {
        // Offers each typed character in order; the latest hit wins.
        public static LicenceCheat Feed(System.Func<char, LicenceCheat> type)
        {
            // A null callback, or focus in a text field, gives None without reading the keyboard.
            if (type == null || IsTextInputFocused()) return LicenceCheat.None;
            string typed = Input.inputString;
            LicenceCheat form = LicenceCheat.None;
            // Every character is offered even after a hit, so the session's trailing buffer sees
            // the whole frame's input in order.
            for (int i = 0; i < typed.Length; i++)
            {
                LicenceCheat hit = type(typed[i]);
                if (hit != LicenceCheat.None) form = hit;
            }
            return form;
        }

        public static string TypedThisFrame()
        {
            // Empty while a text field has focus, so the cheat bar does not collect letters meant
            // for that field.
            return IsTextInputFocused() ? string.Empty : Input.inputString;
        }

        // Someone is writing into a real TMP input field, so the cheat listeners
        // hold off.
        private static bool IsTextInputFocused()
        {
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            // GetComponentInParent also catches a selected child of an input field, such as its
            // text area.
            return selected != null && selected.GetComponentInParent<TMP_InputField>() != null;
        }
    }
}
