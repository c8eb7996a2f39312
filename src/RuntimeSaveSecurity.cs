/*
 * Chooses which save files of a slot to read, and which generation file to write next, through
 * Easy Save 3 settings built from RuntimeSaveKeys paths. Encrypted candidates use AES with a
 * password derived from two byte tables. Legacy candidates are unencrypted JSON at some of the
 * same paths. GetReadableSlotSettings opens each candidate, checks its format version and its
 * generation and epoch metadata, and orders the usable ones newest generation first.
 * GetPreferredSlotReadSettings reads from the head of that list. GetNextGenerationWriteSettings
 * shields up to the first two generation files in it and then either reuses the oldest other
 * generation file or picks a fresh index. Invalid metadata throws InvalidDataException, which the
 * scanning loops catch to skip or refuse a file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace InternetCafeIdle
{
    internal static class RuntimeSaveSecurity
    {
        /// <summary>
        /// Combined byte by byte in BuildEncryptionPassword. Both tables must be the same length:
        /// the length of PasswordPartA sizes the result, while PasswordPartB is read from its end.
        /// </summary>
        private static readonly byte[] PasswordPartA =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly byte[] PasswordPartB =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Both suffixes are appended after the full file name, extension included, so "x.es3" is
        /// probed as "x.es3.tmp" and "x.es3.tmp.bak".
        /// </summary>
        private const string TemporarySaveSuffix = ".tmp";
        private const string TemporaryBackupSaveSuffix = ".tmp.bak";

        /// <summary>
        /// The password is rebuilt on every call, so each settings object carries its own copy.
        /// </summary>
        public static ES3Settings CreateEncryptedSettings(string filePath)
        {
            ES3Settings settings = CreateBaseSettings(filePath);
            settings.encryptionType = ES3.EncryptionType.AES;
            settings.encryptionPassword = BuildEncryptionPassword();
            settings.prettyPrint = false;
            return settings;
        }

        /// <summary>
        /// Unencrypted, uncompressed JSON at the given path. CreateCandidateSettings tries some
        /// paths both this way and encrypted.
        /// </summary>
        public static ES3Settings CreateLegacySettings(string filePath)
        {
            return CreateBaseSettings(filePath);
        }

        /// <summary>
        /// Falls back in three steps. First it returns the best readable candidate. Failing that,
        /// it returns the first candidate file that merely exists, even if it is unreadable,
        /// invalid or lacks requiredKey. Failing that, it returns encrypted settings for the main
        /// path, a file that does not exist yet.
        /// </summary>
        public static ES3Settings GetPreferredSlotReadSettings(string saveSlotKey, string requiredKey = null)
        {
            IReadOnlyList<ES3Settings> readableCandidates = GetReadableSlotSettings(saveSlotKey, requiredKey);
            if (readableCandidates.Count > 0)
            {
                return readableCandidates[0];
            }

            List<ES3Settings> candidates = CreateCandidateSettings(saveSlotKey);
            for (int index = 0; index < candidates.Count; index++)
            {
                if (ES3.FileExists(candidates[index]))
                {
                    return candidates[index];
                }
            }

            return CreateEncryptedSettings(RuntimeSaveKeys.GetSaveFilePath(saveSlotKey));
        }

        /// <summary>
        /// Returns readable candidates sorted newest generation first. When requiredKey is the
        /// runtime key, each runtime payload is also loaded, and only files from the newest
        /// gameplay epoch are kept. Missing files, files whose keys cannot be listed and files
        /// whose metadata throws are silently left out.
        /// </summary>
        public static IReadOnlyList<ES3Settings> GetReadableSlotSettings(string saveSlotKey, string requiredKey = null)
        {
            bool requireCurrentRuntimeMarker =
                string.Equals(requiredKey, RuntimeSaveKeys.RuntimeSaveDataKey, StringComparison.Ordinal);
            List<ES3Settings> candidates = CreateCandidateSettings(saveSlotKey);
            List<ReadableSaveCandidate> readableCandidates = new List<ReadableSaveCandidate>();

            for (int discoveryOrder = 0; discoveryOrder < candidates.Count; discoveryOrder++)
            {
                ES3Settings settings = candidates[discoveryOrder];
                if (!ES3.FileExists(settings) || !IsReadable(settings))
                {
                    continue;
                }

                try
                {
                    ValidateStorageVersion(settings);
                    long saveGeneration = GetSaveGeneration(settings);
                    // The epoch is validated against the generation just read, so this call must
                    // follow GetSaveGeneration.
                    long gameplayEpoch = GetGameplayEpoch(settings, saveGeneration);
                    // A null or empty requiredKey counts as present.
                    bool hasRequiredKey = string.IsNullOrEmpty(requiredKey) ||
                        ES3.KeyExists(requiredKey, settings);
                    if (requireCurrentRuntimeMarker && hasRequiredKey)
                    {
                        try
                        {
                            RuntimeSaveData candidateSaveData = ES3.Load<RuntimeSaveData>(
                                RuntimeSaveKeys.RuntimeSaveDataKey,
                                settings);
                            // The payload must deserialize, and its saveVersion must be at most
                            // 25. Otherwise the candidate stays in the list for the epoch step but
                            // is later filtered out.
                            if (candidateSaveData == null || candidateSaveData.saveVersion > 25)
                            {
                                hasRequiredKey = false;
                            }
                        }
                        catch (Exception)
                        {
                            hasRequiredKey = false;
                        }
                    }
                    readableCandidates.Add(new ReadableSaveCandidate(
                        settings, saveGeneration, gameplayEpoch, hasRequiredKey, discoveryOrder));
                }
                catch (Exception)
                {
                }
            }

            // Newest storage generation first; discovery order breaks ties.
            readableCandidates.Sort(CompareReadableCandidates);
            // The maximum runs over every readable candidate, including ones whose HasRequiredKey
            // is false. Files without an epoch key report 0. Example: epochs 0, 3 and 3 select 3
            // and drop the epoch-0 file, while all-zero epochs keep everything.
            long selectedGameplayEpoch = 0L;
            if (requireCurrentRuntimeMarker)
            {
                for (int readableIndex = 0; readableIndex < readableCandidates.Count; readableIndex++)
                {
                    if (readableCandidates[readableIndex].GameplayEpoch > selectedGameplayEpoch)
                    {
                        selectedGameplayEpoch = readableCandidates[readableIndex].GameplayEpoch;
                    }
                }
            }

            // Filtering keeps the sorted order. For any requiredKey other than the runtime key,
            // only the key check applies.
            List<ES3Settings> orderedSettings = new List<ES3Settings>(readableCandidates.Count);
            for (int readableIndex = 0; readableIndex < readableCandidates.Count; readableIndex++)
            {
                ReadableSaveCandidate readableCandidate = readableCandidates[readableIndex];
                if (!readableCandidate.HasRequiredKey)
                {
                    continue;
                }

                if (requireCurrentRuntimeMarker && readableCandidate.GameplayEpoch != selectedGameplayEpoch)
                {
                    continue;
                }

                orderedSettings.Add(readableCandidate.Settings);
            }

            return orderedSettings;
        }

        /// <summary>
        /// Example: generation files 000, 001 and 002 hold generations 10, 12 and 11. The readable
        /// list is 001, 002, 000, so indices 1 and 2 are protected and 000 is returned for
        /// overwriting. Pass readableGameplaySettings to reuse an earlier scan instead of
        /// rescanning.
        /// </summary>
        public static ES3Settings GetNextGenerationWriteSettings(
            string saveSlotKey,
            IReadOnlyList<ES3Settings> readableGameplaySettings = null)
        {
            HashSet<int> protectedGenerationIndices =
                GetProtectedGenerationIndices(saveSlotKey, readableGameplaySettings);
            List<int> generationIndices = GetGenerationIndices(saveSlotKey);
            ES3Settings oldestReusableSettings = null;
            long oldestReusableGeneration = long.MaxValue;

            for (int index = 0; index < generationIndices.Count; index++)
            {
                int generationIndex = generationIndices[index];
                if (protectedGenerationIndices.Contains(generationIndex))
                {
                    continue;
                }

                string generationFilePath = RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, generationIndex);
                long generation;
                // Any unreadable or invalid artifact under this index, including its temporary
                // copies, disqualifies the whole index, so such files are never chosen for
                // overwriting.
                if (!TryGetReusableGeneration(saveSlotKey, generationIndex, out generation))
                {
                    continue;
                }

                // The comparison is strict and indices come in ascending order, so on equal
                // generations the lower index wins.
                if (oldestReusableSettings == null || generation < oldestReusableGeneration)
                {
                    oldestReusableSettings = CreateEncryptedSettings(generationFilePath);
                    oldestReusableGeneration = generation;
                }
            }

            if (oldestReusableSettings != null)
            {
                return oldestReusableSettings;
            }

            // Runs when every existing index is protected or not reusable. The new index is one
            // with no artifact at all.
            int newGenerationIndex = FindFirstUnusedGenerationIndex(saveSlotKey, generationIndices);
            return CreateEncryptedSettings(RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, newGenerationIndex));
        }

        /// <summary>
        /// Non-AES settings, or files without the generation key, count as generation 0. A stored
        /// generation must lie in (0, DateTime.MaxValue.Ticks). The parent and created keys must
        /// both exist, with 0 &lt;= parent &lt; generation and 0 &lt; created &lt;= MaxValue.Ticks.
        /// Example: generation 5 with parent 5 throws. Bad metadata throws rather than returning 0,
        /// so scanners drop the file instead of ranking it as oldest.
        /// </summary>
        public static long GetSaveGeneration(ES3Settings settings)
        {
            if (settings == null || settings.encryptionType != ES3.EncryptionType.AES ||
                !ES3.KeyExists(RuntimeSaveKeys.SaveGenerationKey, settings))
            {
                return 0L;
            }

            long generation = ES3.Load<long>(RuntimeSaveKeys.SaveGenerationKey, settings);
            if (generation <= 0L || generation >= DateTime.MaxValue.Ticks)
            {
                throw new InvalidDataException("The save contains incomplete generation metadata.");
            }

            if (!ES3.KeyExists(RuntimeSaveKeys.ParentSaveGenerationKey, settings) ||
                !ES3.KeyExists(RuntimeSaveKeys.SaveCreatedUtcTicksKey, settings))
            {
                throw new InvalidDataException("The save contains incomplete generation metadata.");
            }

            long parentGeneration = ES3.Load<long>(RuntimeSaveKeys.ParentSaveGenerationKey, settings);
            long createdUtcTicks = ES3.Load<long>(RuntimeSaveKeys.SaveCreatedUtcTicksKey, settings);
            if (parentGeneration < 0L || parentGeneration >= generation ||
                createdUtcTicks <= 0L || createdUtcTicks > DateTime.MaxValue.Ticks)
            {
                throw new InvalidDataException("The save contains invalid generation lineage metadata.");
            }

            return generation;
        }

        /// <summary>
        /// Throws as well when the generation metadata itself is invalid.
        /// </summary>
        public static long GetGameplayEpoch(ES3Settings settings)
        {
            return GetGameplayEpoch(settings, GetSaveGeneration(settings));
        }

        /// <summary>
        /// Readable means the file exists and listing its keys with these settings raises no
        /// exception. The file's contents are not validated here.
        /// </summary>
        public static bool IsReadable(ES3Settings settings)
        {
            if (settings == null || !ES3.FileExists(settings))
            {
                return false;
            }

            try
            {
                ES3.GetKeys(settings);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void ValidateStorageVersion(ES3Settings settings)
        {
            // Unencrypted files and files without a version key pass unchecked. A stored version
            // must lie in 1..CurrentStorageFormatVersion, so 0 or 5 throws.
            if (settings.encryptionType != ES3.EncryptionType.AES ||
                !ES3.KeyExists(RuntimeSaveKeys.StorageFormatVersionKey, settings))
            {
                return;
            }

            int formatVersion = ES3.Load<int>(RuntimeSaveKeys.StorageFormatVersionKey, settings);
            if (formatVersion <= 0 || formatVersion > RuntimeSaveKeys.CurrentStorageFormatVersion)
            {
                throw new InvalidDataException(
                    "The save uses an unsupported storage format version: " + formatVersion + ".");
            }
        }

        /// <summary>
        /// Validation runs first, so a file from a newer format throws before its version could be
        /// overwritten. The current version is written only when it is missing or differs.
        /// </summary>
        public static void EnsureCurrentStorageVersion(ES3Settings settings)
        {
            ValidateStorageVersion(settings);
            if (!ES3.KeyExists(RuntimeSaveKeys.StorageFormatVersionKey, settings) ||
                ES3.Load<int>(RuntimeSaveKeys.StorageFormatVersionKey, settings) != RuntimeSaveKeys.CurrentStorageFormatVersion)
            {
                ES3.Save(RuntimeSaveKeys.StorageFormatVersionKey, RuntimeSaveKeys.CurrentStorageFormatVersion,
                    settings);
            }
        }

        /// <summary>
        /// List order is the discovery order used to break generation ties, and it is also the
        /// order of the existence fallback in GetPreferredSlotReadSettings. Encrypted main,
        /// recovery and temporary files come first. Then come the previous encrypted and legacy
        /// backup files, then unencrypted readings of main and backup paths, and last the
        /// generation files and their temporary copies in ascending index order.
        /// </summary>
        private static List<ES3Settings> CreateCandidateSettings(string saveSlotKey)
        {
            string encryptedPath = RuntimeSaveKeys.GetSaveFilePath(saveSlotKey);
            string diagnosticPath = RuntimeSaveKeys.GetRecoverySaveFilePath(saveSlotKey);
            string previousEncryptedPath = RuntimeSaveKeys.GetPreviousEncryptedSaveFilePath(saveSlotKey);
            string legacyBackupPath = RuntimeSaveKeys.GetLegacyBackupFilePath(saveSlotKey);

            List<ES3Settings> candidates = new List<ES3Settings>
            {
                CreateEncryptedSettings(encryptedPath),
                CreateEncryptedSettings(diagnosticPath),
                CreateEncryptedSettings(encryptedPath + TemporarySaveSuffix),
                CreateEncryptedSettings(encryptedPath + TemporaryBackupSaveSuffix),
                CreateEncryptedSettings(diagnosticPath + TemporarySaveSuffix),
                CreateEncryptedSettings(diagnosticPath + TemporaryBackupSaveSuffix),
                CreateEncryptedSettings(previousEncryptedPath),
                CreateEncryptedSettings(legacyBackupPath),
                CreateLegacySettings(encryptedPath),
                CreateLegacySettings(encryptedPath + TemporarySaveSuffix),
                CreateLegacySettings(encryptedPath + TemporaryBackupSaveSuffix),
                CreateLegacySettings(legacyBackupPath)
            };

            List<int> generationIndices = GetGenerationIndices(saveSlotKey);
            for (int index = 0; index < generationIndices.Count; index++)
            {
                string generationPath = RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, generationIndices[index]);
                candidates.Add(CreateEncryptedSettings(generationPath));
                candidates.Add(CreateEncryptedSettings(generationPath + TemporarySaveSuffix));
                candidates.Add(CreateEncryptedSettings(generationPath + TemporaryBackupSaveSuffix));
            }

            return candidates;
        }

        /// <summary>
        /// Returns the union of two sources, sorted ascending. The first is every listed file that
        /// parses as a generation of this slot. The second is a probe from index 0 that stops at
        /// the first index with no artifact. A failed listing is swallowed, so the probe still
        /// runs. Example: files for indices 0, 1 and 3 give [0, 1, 3], since the probe stops at 2.
        /// </summary>
        private static List<int> GetGenerationIndices(string saveSlotKey)
        {
            HashSet<int> indices = new HashSet<int>();
            try
            {
                string[] files = ES3.GetFiles();
                for (int index = 0; index < files.Length; index++)
                {
                    int generationIndex;
                    if (RuntimeSaveKeys.TryGetGenerationSaveFileIndex(saveSlotKey, files[index], out generationIndex))
                    {
                        indices.Add(generationIndex);
                    }
                }
            }
            catch (Exception)
            {
            }

            for (int index = 0; index < int.MaxValue; index++)
            {
                if (!GenerationArtifactExists(saveSlotKey, index))
                {
                    break;
                }

                indices.Add(index);
            }

            List<int> orderedIndices = new List<int>(indices);
            orderedIndices.Sort();
            return orderedIndices;
        }

        private static HashSet<int> GetProtectedGenerationIndices(
            string saveSlotKey,
            IReadOnlyList<ES3Settings> readableGameplaySettings)
        {
            HashSet<int> protectedIndices = new HashSet<int>();
            if (readableGameplaySettings == null)
            {
                readableGameplaySettings = GetReadableSlotSettings(
                    saveSlotKey, RuntimeSaveKeys.RuntimeSaveDataKey);
            }

            // Entries that are not generation files, such as the main save, are skipped without
            // counting. Temporary copies count under their index, so at most two distinct indices
            // are protected.
            for (int index = 0; index < readableGameplaySettings.Count && protectedIndices.Count < 2; index++)
            {
                int generationIndex;
                if (RuntimeSaveKeys.TryGetGenerationSaveFileIndex(saveSlotKey, readableGameplaySettings[index].FullPath,
                    out generationIndex))
                {
                    protectedIndices.Add(generationIndex);
                }
            }

            return protectedIndices;
        }

        /// <summary>
        /// Checks the file and its two temporary copies. Missing ones are skipped, but any
        /// unreadable or invalid one makes the index non-reusable. The result is the lowest
        /// generation found, and false when no artifact exists. An encrypted file without
        /// generation metadata counts as generation 0, which makes it the first choice for reuse.
        /// </summary>
        private static bool TryGetReusableGeneration(string saveSlotKey, int generationIndex, out long saveGeneration)
        {
            saveGeneration = long.MaxValue;
            string generationPath = RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, generationIndex);
            ES3Settings[] candidates =
            {
                CreateEncryptedSettings(generationPath),
                CreateEncryptedSettings(generationPath + TemporarySaveSuffix),
                CreateEncryptedSettings(generationPath + TemporaryBackupSaveSuffix)
            };

            bool foundArtifact = false;
            for (int index = 0; index < candidates.Length; index++)
            {
                ES3Settings settings = candidates[index];
                if (!ES3.FileExists(settings))
                {
                    continue;
                }

                if (!IsReadable(settings))
                {
                    return false;
                }

                try
                {
                    ValidateStorageVersion(settings);
                    long candidateGeneration = GetSaveGeneration(settings);
                    // Called only to validate. The epoch is discarded, but an exception lands in
                    // the catch below.
                    GetGameplayEpoch(settings, candidateGeneration);
                    if (candidateGeneration < saveGeneration)
                    {
                        saveGeneration = candidateGeneration;
                    }

                    foundArtifact = true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return foundArtifact;
        }

        /// <summary>
        /// Skips indices already known and any index that still has a file or temporary copy. For
        /// example, known [0, 1, 3] yields 2.
        /// </summary>
        private static int FindFirstUnusedGenerationIndex(string saveSlotKey, List<int> generationIndices)
        {
            HashSet<int> occupiedIndices = new HashSet<int>(generationIndices);
            for (int index = 0; index < int.MaxValue; index++)
            {
                if (!occupiedIndices.Contains(index) && !GenerationArtifactExists(saveSlotKey, index))
                {
                    return index;
                }
            }

            throw new InvalidDataException("No save generation slot is available.");
        }

        private static bool GenerationArtifactExists(string saveSlotKey, int generationIndex)
        {
            string generationPath = RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, generationIndex);
            // Existence depends only on the path, so unencrypted settings serve for every
            // artifact.
            return ES3.FileExists(CreateLegacySettings(generationPath)) ||
                ES3.FileExists(CreateLegacySettings(generationPath + TemporarySaveSuffix)) ||
                ES3.FileExists(CreateLegacySettings(generationPath + TemporaryBackupSaveSuffix));
        }

        /// <summary>
        /// Sorts by descending generation, then ascending discovery order. Generation 7 at order 3
        /// precedes generation 5 at order 0, and among two generation-7 files, order 1 precedes
        /// order 3.
        /// </summary>
        private static int CompareReadableCandidates(
            ReadableSaveCandidate left,
            ReadableSaveCandidate right)
        {
            int generationComparison = right.Generation.CompareTo(left.Generation);
            if (generationComparison != 0)
            {
                return generationComparison;
            }

            return left.DiscoveryOrder.CompareTo(right.DiscoveryOrder);
        }

        /// <summary>
        /// Non-AES settings, or files without the epoch key, give 0. A negative epoch throws. A
        /// positive epoch needs a positive generation and must not exceed it: with generation 9,
        /// epoch 9 passes and epoch 10 throws. Epoch 0 is accepted even at generation 0.
        /// </summary>
        private static long GetGameplayEpoch(ES3Settings settings, long saveGeneration)
        {
            if (settings == null || settings.encryptionType != ES3.EncryptionType.AES ||
                !ES3.KeyExists(RuntimeSaveKeys.GameplayEpochKey, settings))
            {
                return 0L;
            }

            long epoch = ES3.Load<long>(RuntimeSaveKeys.GameplayEpochKey, settings);
            if (epoch < 0L || (epoch > 0L && (saveGeneration <= 0L || epoch > saveGeneration)))
            {
                throw new InvalidDataException("The save contains invalid gameplay epoch metadata.");
            }

            return epoch;
        }

        /// <summary>
        /// Immutable result of scanning one candidate. GetReadableSlotSettings sorts and filters
        /// these values.
        /// </summary>
        private sealed class ReadableSaveCandidate
        {
            public ReadableSaveCandidate(
                ES3Settings settings,
                long generation,
                long gameplayEpoch,
                bool hasRequiredKey,
                int discoveryOrder)
            {
                Settings = settings;
                Generation = generation;
                GameplayEpoch = gameplayEpoch;
                HasRequiredKey = hasRequiredKey;
                DiscoveryOrder = discoveryOrder;
            }

            public ES3Settings Settings { get; }
            public long Generation { get; }
            public long GameplayEpoch { get; }
            public bool HasRequiredKey { get; }
            public int DiscoveryOrder { get; }
        }

        /// <summary>
        /// Rejects blank paths before building settings. Results are uncompressed, unencrypted JSON
        /// files under the persistent data directory. The encrypted variant changes only the
        /// encryption fields.
        /// </summary>
        private static ES3Settings CreateBaseSettings(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("A save file path is required.", "filePath");
            }

            return new ES3Settings(filePath, null)
            {
                location = ES3.Location.File,
                directory = ES3.Directory.PersistentDataPath,
                encryptionType = ES3.EncryptionType.None,
                compressionType = ES3.CompressionType.None,
                format = ES3.Format.JSON
            };
        }

        private static string BuildEncryptionPassword()
        {
            byte[] passwordBytes = new byte[PasswordPartA.Length];
            for (int index = 0; index < passwordBytes.Length; index++)
            {
                // Byte i of PasswordPartA is paired with byte i counted from the end of
                // PasswordPartB.
                passwordBytes[index] = (byte)(PasswordPartA[index] ^ PasswordPartB[PasswordPartB.Length - 1 - index]);
            }

            // 32 bytes encode to a 44-character Base64 string. The byte buffer is cleared
            // afterwards, but the returned string keeps the value.
            string password = Convert.ToBase64String(passwordBytes);
            Array.Clear(passwordBytes, 0, passwordBytes.Length);
            return password;
        }
    }
}
