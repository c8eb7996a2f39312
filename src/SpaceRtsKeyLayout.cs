using UnityEngine.InputSystem;

namespace InternetCafeIdle
{
    /// <summary>
    /// Maps the letters A to Z onto the keys that print them on the current keyboard layout, so
    /// the games' letter controls follow the printed letter rather than the US position. Shared
    /// by the games' key readers, each of which feeds it the keyboard's key controls.
    /// </summary>
    public sealed class SpaceRtsKeyLayout
    {
        private const int LetterCount = 26;

        private readonly int[] keyOfLetter = new int[LetterCount];
        private Keyboard keyboard;
        private string layoutName;
        private bool built;

        /// <summary>True while the table was built for this keyboard and layout name.</summary>
        public bool IsCurrent(Keyboard current, string currentLayout)
        {
            return built && ReferenceEquals(keyboard, current) && layoutName == currentLayout;
        }

        /// <summary>
        /// Rebuilds the table from the first <paramref name="count"/> candidates. A letter takes
        /// the key whose display name is that letter, the US key first when it qualifies; a layout
        /// that names no letter at all keeps the US positions; a letter no key prints stays 0.
        /// </summary>
        public void Rebuild(Keyboard current, string currentLayout, int count, int[] candidateKeys, string[] candidateNames, int[] usKeyIds)
        {
            keyboard = current;
            layoutName = currentLayout;
            built = true;
            bool anyNamed = false;
            for (int letter = 0; letter < LetterCount; letter++)
            {
                keyOfLetter[letter] = 0;
                for (int i = 0; i < count; i++)
                {
                    if (!Prints(candidateNames[i], letter)) continue;
                    anyNamed = true;
                    if (keyOfLetter[letter] == 0 || candidateKeys[i] == usKeyIds[letter]) keyOfLetter[letter] = candidateKeys[i];
                }
            }
            if (anyNamed) return;
            for (int letter = 0; letter < LetterCount; letter++) keyOfLetter[letter] = usKeyIds[letter];
        }

        /// <summary>The Key value printing letter 0 (A) to 25 (Z); 0 when none does.</summary>
        public int KeyOf(int letter)
        {
            return letter >= 0 && letter < LetterCount ? keyOfLetter[letter] : 0;
        }

        private static bool Prints(string name, int letter)
        {
            return name != null && name.Length == 1 && char.ToUpperInvariant(name[0]) == (char)('A' + letter);
        }
    }
}
