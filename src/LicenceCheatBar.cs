using System;

namespace InternetCafeIdle
{
    // The in-game cheat bar's line: opened, typed letters collect, submitted to the
    // session, closed. Pure text and state; the pixels and the poll belong to the
    // caller.
    public sealed class LicenceCheatBar
    {
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Each read builds a new string from the buffer.
        /// </summary>
        public string Text { get { return new string(text, 0, length); } }

        public void Open()
        {
            IsOpen = true;
            // Opening always starts from an empty word.
            length = 0;
        }

        // Returns whether the bar was open.
        public bool Close()
        {
            bool wasOpen = IsOpen;
            IsOpen = false;
            length = 0;
            return wasOpen;
        }

        // What the keyboard said this frame: letters collect, backspace steps back,
        // everything else is ignored.
        public void Type(string typed)
        {
            if (!IsOpen || string.IsNullOrEmpty(typed)) return;
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                // Backspace reaches Input.inputString as '\b'; on an empty word it does nothing.
                if (c == '\b')
                {
                    if (length > 0) length--;
                    continue;
                }
                char letter = char.ToUpperInvariant(c);
                // Letters past MaxLength are dropped, so a code longer than 12 letters cannot be
                // entered here.
                if (letter >= 'A' && letter <= 'Z' && length < MaxLength) text[length++] = letter;
            }
        }

        // The composed word goes to the session, and the bar shuts whether or not
        // the word hit. None when the bar was not open.
        public LicenceCheat Submit(LicenceCheatSession session)
        {
            if (!IsOpen) return LicenceCheat.None;
            string word = Text;
            // Closed before the session sees the word, so the bar is shut whatever Submit returns.
            Close();
            return session == null ? LicenceCheat.None : session.Submit(word);
        }

        // The text line as printed: the word as it stands plus the caret, which the
        // caller blanks for the dark beat of the blink.
        public string Line(bool caret)
        {
            // The blank beat prints a space rather than nothing, so the line keeps its width while
            // the caret blinks.
            return Loc.Format("licences.cheats.bar", Text + (caret ? "_" : " "));
        }

        public const int MaxLength = 12;
        private readonly char[] text = new char[MaxLength];
        private int length;
    }
}
