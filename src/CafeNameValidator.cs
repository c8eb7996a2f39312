using System;
using System.Text;

namespace InternetCafeIdle
{
    /// <summary>
    /// Single source of truth for the internet-cafe name rules that gate the
    /// Start Game button on the main menu. Both the original 01_MainMenu
    /// controller and the SP_MainMenu slide controller call into here so the
    /// rules cannot drift between the two menus.
    /// </summary>
    public static class CafeNameValidator
    {
        public const int MinLength = 2;
        public const int MaxLength = 20;
        /// <summary>
        /// Reached only through IsValidPersistedName; the minimum length and character rules stay
        /// the same.
        /// </summary>
        private const int LegacyMaxLength = 32;

        public static bool IsValid(string cafeName, out string errorMessage)
        {
            return IsValid(cafeName, MaxLength, out errorMessage);
        }

        /// <summary>
        /// Resume path can accept saves whose name was entered before the
        /// menu length limit was tightened. Those older names are cafe-name
        /// shown safely from persistence.
        /// </summary>
        public static bool IsValidPersistedName(string cafeName, out string errorMessage)
        {
            return IsValid(cafeName, LegacyMaxLength, out errorMessage);
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, so a name that is both too
        /// long and holds a disallowed character reports only the length error. Length counts
        /// UTF-16 units, leading and trailing spaces included.
        /// </summary>
        private static bool IsValid(string cafeName, int maxLength, out string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(cafeName))
            {
                errorMessage = Loc.Get("newgame.validation.enter_name");
                return false;
            }

            if (cafeName.Length < MinLength)
            {
                errorMessage = Loc.Get("newgame.validation.minimum_length");
                return false;
            }

            if (cafeName.Length > maxLength)
            {
                errorMessage = Loc.Format("newgame.validation.maximum_length", maxLength);
                return false;
            }

            for (int i = 0; i < cafeName.Length; i++)
            {
                if (IsAllowedCharacter(cafeName[i]))
                {
                    continue;
                }

                errorMessage = Loc.Get("newgame.validation.allowed_characters");
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Strips disallowed characters but enforces no length, so the result can be empty or
        /// shorter than MinLength; null gives an empty string. When nothing is removed the same
        /// instance is returned, because the builder is only created at the first rejected
        /// character, after copying the prefix before it. "ab#c" gives "abc".
        /// </summary>
        public static string FilterAllowedCharacters(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder filtered = null;
            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                if (IsAllowedCharacter(character))
                {
                    filtered?.Append(character);
                    continue;
                }

                if (filtered == null)
                {
                    filtered = new StringBuilder(value.Length);
                    if (i > 0)
                    {
                        filtered.Append(value, 0, i);
                    }
                }
            }
            return filtered == null ? value : filtered.ToString();
        }

        /// <summary>
        /// char.IsLetter is false for either half of a surrogate pair, so characters outside the
        /// Basic Multilingual Plane fail; char.IsDigit accepts any Unicode decimal digit. Only the
        /// plain space passes among whitespace characters.
        /// </summary>
        public static bool IsAllowedCharacter(char character)
        {
            return char.IsLetter(character)
                || char.IsDigit(character)
                || character == ' '
                || character == '-'
                || character == '_'
                || character == '\''
                || character == '.';
        }
    }
}
