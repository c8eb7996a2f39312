/*
 * Builds the file names used for each save slot and holds the string keys stored inside save
 * files. Every name starts with the same base name. The sanitized slot key follows as an
 * underscore suffix, except for the default slot, which gets no suffix. A variant tag and the
 * extension come last. Generation files add a zero-padded index, which
 * TryGetGenerationSaveFileIndex parses back out of a file name so directory listings can be mapped
 * to generation slots.
 */
namespace InternetCafeIdle
{
    public static class RuntimeSaveKeys
    {
        public const string RuntimeSaveDataKey = "runtime";
        public const string LocalizationLanguageKey = "localization.language";

        public const string StorageFormatVersionKey = "storage.format.version";
        public const string SaveGenerationKey = "storage.save.generation";
        public const string ParentSaveGenerationKey = "storage.save.parent_generation";
        public const string SaveCreatedUtcTicksKey = "storage.save.created_utc_ticks";
        public const string GameplayEpochKey = "storage.gameplay.epoch";
        public const string GameplayResetKey = "storage.gameplay.reset";
        /// <summary>
        /// Highest format version readers accept. ValidateStorageVersion rejects anything above it,
        /// and EnsureCurrentStorageVersion stamps this value into files.
        /// </summary>
        public const int CurrentStorageFormatVersion = 4;

        private const string DefaultSaveSlotKey = "default";
        private const string SaveFileName = "InternetCafe98";
        private const string SaveFileExtension = ".es3";

        /// <summary>
        /// A null, blank or "default" slot gives the bare base name plus ".es3". A slot "alt" gives
        /// the base name, "_alt", then ".es3".
        /// </summary>
        public static string GetSaveFilePath(string saveSlotKey)
        {
            return SaveFileName + GetSlotSuffix(saveSlotKey) + SaveFileExtension;
        }

        public static string GetPreviousEncryptedSaveFilePath(string saveSlotKey)
        {
            // Here the "_v2" tag sits before the slot suffix. In the recovery and backup names
            // below, the tag follows the suffix.
            return SaveFileName + "_v2" + GetSlotSuffix(saveSlotKey) + SaveFileExtension;
        }

        public static string GetRecoverySaveFilePath(string saveSlotKey)
        {
            return SaveFileName + GetSlotSuffix(saveSlotKey) + "_recovery.es3";
        }

        public static string GetLegacyBackupFilePath(string saveSlotKey)
        {
            return SaveFileName + GetSlotSuffix(saveSlotKey) + "_legacy_backup.es3";
        }

        public static string GetDemoBackupFilePath(string saveSlotKey)
        {
            return SaveFileName + GetSlotSuffix(saveSlotKey) + "_demo_backup.es3";
        }

        public static string GetGenerationSaveFilePath(string saveSlotKey, int generationSlotIndex)
        {
            // A negative index would put a minus sign into the name, which
            // TryGetGenerationSaveFileIndex (NumberStyles.None) could never parse back.
            if (generationSlotIndex < 0)
            {
                throw new System.ArgumentOutOfRangeException("generationSlotIndex", generationSlotIndex,
                    "A save generation slot index cannot be negative.");
            }

            // "D3" pads to at least three digits with invariant culture. Index 7 ends in
            // "_generation_007.es3", and index 1234 ends in "_generation_1234.es3".
            return GetGenerationSaveFilePrefix(saveSlotKey) + generationSlotIndex.ToString("D3", System.Globalization.CultureInfo.InvariantCulture)
                + SaveFileExtension;
        }

        /// <summary>
        /// Example: "..._generation_007.es3.tmp" matches the prefix, the text up to the first
        /// ".es3" is "007", and the result is index 7. Temporary copies of a generation file
        /// therefore map to the same index as the file itself.
        /// </summary>
        public static bool TryGetGenerationSaveFileIndex(string saveSlotKey, string filePath, out int generationSlotIndex)
        {
            generationSlotIndex = -1;
            // Only the file name is compared, so full paths and bare names both work.
            string fileName = System.IO.Path.GetFileName(filePath);
            string expectedPrefix = GetGenerationSaveFilePrefix(saveSlotKey);
            // Ordinal comparison keeps matching independent of the current culture. The prefix
            // already includes the slot suffix, so files of other slots do not match.
            if (string.IsNullOrEmpty(fileName) || !fileName.StartsWith(expectedPrefix, System.StringComparison.Ordinal))
            {
                return false;
            }

            int suffixStart = expectedPrefix.Length;
            int suffixEnd = fileName.IndexOf(SaveFileExtension, suffixStart, System.StringComparison.Ordinal);
            // This covers both a missing extension (IndexOf returns -1) and an empty index
            // directly before the extension.
            if (suffixEnd <= suffixStart)
            {
                return false;
            }

            // NumberStyles.None rejects signs, spaces and separators. An index too large for int
            // fails the parse.
            return int.TryParse(fileName.Substring(suffixStart, suffixEnd - suffixStart), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out generationSlotIndex) && generationSlotIndex >= 0;
        }

        public static bool IsGenerationSaveArtifact(string saveSlotKey, string filePath)
        {
            int unusedGeneration;
            return TryGetGenerationSaveFileIndex(saveSlotKey, filePath, out unusedGeneration);
        }

        private static string GetGenerationSaveFilePrefix(string saveSlotKey)
        {
            return SaveFileName + GetSlotSuffix(saveSlotKey) + "_generation_";
        }

        /// <summary>
        /// Slot keys that sanitize to "default" (null, blank, "default", "de fault!") all share the
        /// unsuffixed files.
        /// </summary>
        private static string GetSlotSuffix(string saveSlotKey)
        {
            string sanitizedKey = SanitizeSlotKey(saveSlotKey);
            if (sanitizedKey != DefaultSaveSlotKey)
            {
                return "_" + sanitizedKey;
            }

            return string.Empty;
        }

        /// <summary>
        /// Only ASCII letters, digits, '_' and '-' are kept. "my slot!" becomes "myslot", and a key
        /// like "!!!" that leaves nothing falls back to the default slot.
        /// </summary>
        private static string SanitizeSlotKey(string saveSlotKey)
        {
            if (string.IsNullOrWhiteSpace(saveSlotKey))
            {
                return DefaultSaveSlotKey;
            }

            System.Text.StringBuilder sanitized = new System.Text.StringBuilder(saveSlotKey.Length);
            for (int index = 0; index < saveSlotKey.Length; index++)
            {
                char character = saveSlotKey[index];
                if ((character >= 'a' && character <= 'z') ||
                    (character >= 'A' && character <= 'Z') ||
                    (character >= '0' && character <= '9') ||
                    character == '_' ||
                    character == '-')
                {
                    sanitized.Append(character);
                }
            }

            return sanitized.Length > 0 ? sanitized.ToString() : DefaultSaveSlotKey;
        }
    }
}
