/*
 * Persists game saves per slot as a chain of encrypted, generation-stamped files, and handles
 * loading, export, import, language preference and reset. Each write builds the encrypted payload
 * in memory, stamps it with a generation above its parent, checks it, writes it raw to a
 * generation slot file, and then checks the result. SlotWriteState caches the latest generation,
 * epoch, language and up to three written files per slot. Foreground calls lock the shared ES3
 * gate. Background saves use a one-request-per-slot queue whose per-slot epochs let replace and
 * delete calls cancel stale writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class GameSaveService
    {
        /// <summary>
        /// Upper bound on an import source, checked against both the file length and the byte array
        /// length: 16777216 is 16 × 1024 × 1024 bytes, so a 16 MiB file passes and one byte more is
        /// rejected as too large.
        /// </summary>
        public const long MaximumImportFileSizeBytes = 16777216L;
        public const string ExportFileExtension = ".ic98save";
        /// <summary>
        /// Name given to in-memory ES3 files for export and import, so encryption settings are
        /// derived from one fixed name and not from the user's chosen path; exported bytes can
        /// therefore be read back whatever the file was renamed to.
        /// </summary>
        private const string ExportMemoryFileName = "InternetCafe98_Export.ic98save";
        /// <summary>
        /// Number of recently written generation files a SlotWriteState remembers; only once this
        /// many are recorded does a save reuse the oldest one instead of asking RuntimeSaveSecurity
        /// for the next write target.
        /// </summary>
        private const int ValidatedGenerationRingSize = 3;
        /// <summary>
        /// Number of calls to BackupPendingDemoSource that may fail for one slot before the pending
        /// demo backup is dropped; each attempt happens on a separate save or delete, not in a
        /// loop.
        /// </summary>
        private const int DemoBackupMaxAttempts = 3;
        /// <summary>
        /// Suffix of the scratch copy made before a demo backup is moved into place, so a
        /// half-written copy never sits under the final backup name.
        /// </summary>
        private const string DemoBackupScratchSuffix = ".copying";

        /// <summary>
        /// Shared with RuntimeEs3Coordinator, so every ES3 operation that locks this gate is
        /// serialized with this service's saves and loads; slotWriteStates and pendingDemoBackups
        /// are only touched while it is held. When both gates are needed, this one is taken first
        /// and backgroundQueueGate inside it, never the other way round.
        /// </summary>
        private readonly object saveOperationGate = RuntimeEs3Coordinator.OperationGate;
        /// <summary>
        /// Identity under which the background drain is handed to
        /// RuntimeEs3Coordinator.EnqueueLatest; it is a private object so no other caller can share
        /// the key.
        /// </summary>
        private readonly object backgroundCoordinatorKey = new object();
        /// <summary>
        /// Guards pendingBackgroundSaves, backgroundWriteEpochs, backgroundWorkerRunning and
        /// backgroundSaveFailure; it is held only briefly and never while waiting for
        /// saveOperationGate.
        /// </summary>
        private readonly object backgroundQueueGate = new object();
        /// <summary>
        /// Per-slot cache of write state, filled on the first save or after a load; entries are
        /// removed whenever a write fails, a reset is written, or the cache disagrees with disk, so
        /// the next write relists from storage.
        /// </summary>
        private readonly Dictionary<string, SlotWriteState> slotWriteStates =
            new Dictionary<string, SlotWriteState>(StringComparer.Ordinal);
        /// <summary>
        /// Per-slot cancellation counter; a queued request remembers the value current when it was
        /// queued and is dropped or reported failed once the value has moved on.
        /// </summary>
        private readonly Dictionary<string, long> backgroundWriteEpochs =
            new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Pending background work in FIFO order, holding at most one request per slot because both
        /// queueing paths replace an existing entry for the same slot instead of appending.
        /// </summary>
        private readonly List<BackgroundSaveRequest> pendingBackgroundSaves =
            new List<BackgroundSaveRequest>();
        /// <summary>
        /// Demo-era source files that must be copied to a backup before the slot is written again,
        /// keyed by slot; a later load of the same slot overwrites the entry.
        /// </summary>
        private readonly Dictionary<string, DemoBackupSource> pendingDemoBackups =
            new Dictionary<string, DemoBackupSource>(StringComparer.Ordinal);
        /// <summary>
        /// Last exception thrown by the background worker or by starting it; a newer failure
        /// overwrites an older unread one, and TryConsumeBackgroundSaveFailure reads and clears it.
        /// </summary>
        private Exception backgroundSaveFailure;
        /// <summary>
        /// True from the moment a caller decides to start the worker until the worker finds the
        /// queue empty, so only one caller starts it at a time.
        /// </summary>
        private bool backgroundWorkerRunning;
        private bool backgroundSavesInitialized;

        /// <summary>
        /// Captures the context on the caller's thread and saves it synchronously without a
        /// language override, so the language falls back to the cached or stored preference.
        /// </summary>
        public void Save(string saveSlotKey, InternetCafeGameContext context)
        {
            SaveData(saveSlotKey, RuntimeSaveDataConverter.Capture(context));
        }

        public void Save(
            string saveSlotKey,
            InternetCafeGameContext context,
            string languageCode)
        {
            // Capture happens inside the lock here, unlike ReplaceSave, so the snapshot and the
            // write are serialized with other gate holders.
            lock (saveOperationGate)
            {
                SaveDataCore(saveSlotKey, RuntimeSaveDataConverter.Capture(context), languageCode);
            }
        }

        public void SaveData(string saveSlotKey, RuntimeSaveData data)
        {
            lock (saveOperationGate)
            {
                SaveDataCore(saveSlotKey, data, null);
            }
        }

        /// <summary>
        /// Synchronous save that also cancels this slot's queued and in-flight background writes
        /// first, so an older background snapshot cannot land after this one or report success.
        /// </summary>
        public void ReplaceSave(
            string saveSlotKey,
            InternetCafeGameContext context,
            string languageCode)
        {
            RuntimeSaveData data = RuntimeSaveDataConverter.Capture(context);
            // Runs before saveOperationGate is taken so a background request already running under
            // the gate sees the new epoch when it checks afterwards and completes its receipt as
            // failed.
            InvalidateBackgroundWrites(saveSlotKey);
            lock (saveOperationGate)
            {
                SaveDataCore(saveSlotKey, data, languageCode);
            }
        }

        /// <summary>
        /// Only bumps the slot epoch and fails the queued receipts; nothing is written, and a
        /// background write already running still finishes on disk but reports failure.
        /// </summary>
        public void CancelPendingBackgroundWrites(string saveSlotKey)
        {
            InvalidateBackgroundWrites(saveSlotKey);
        }

        internal void SaveLanguagePreference(string saveSlotKey, string languageCode)
        {
            lock (saveOperationGate)
            {
                SaveLanguagePreferenceCore(saveSlotKey, languageCode);
            }
        }

        /// <summary>
        /// Changes only the stored language. When a gameplay save loads, it is rewritten in full
        /// with the new language; otherwise a language-only generation is appended so the
        /// preference survives without gameplay data.
        /// </summary>
        private void SaveLanguagePreferenceCore(string saveSlotKey, string languageCode)
        {
            // The successful load also refreshes the slot cache through
            // SynchronizeCachedStateAfterLoad, so SaveDataCore continues from the loaded
            // generation.
            if (TryLoadDataCore(saveSlotKey, out RuntimeSaveData data))
            {
                SaveDataCore(saveSlotKey, data, languageCode);
                return;
            }

            // No gameplay data was readable, so any cached ring of gameplay files is dropped and
            // the generation chain is rebuilt from every readable file of the slot, not only those
            // holding runtime data.
            slotWriteStates.Remove(saveSlotKey);
            IReadOnlyList<ES3Settings> readableSettings =
                RuntimeSaveSecurity.GetReadableSlotSettings(saveSlotKey, null);
            long parentGeneration = readableSettings.Count > 0
                ? RuntimeSaveSecurity.GetSaveGeneration(readableSettings[0])
                : 0;
            // The language-only file carries forward the highest epoch already on disk, so it does
            // not reopen gameplay state that an earlier reset marker closed.
            long gameplayEpoch = GetLatestGameplayEpoch(readableSettings);
            long saveGeneration = CreateNextSaveGeneration(parentGeneration);
            ES3Settings settings = RuntimeSaveSecurity.GetNextGenerationWriteSettings(
                saveSlotKey,
                readableSettings);
            WriteLanguageGeneration(
                saveSlotKey,
                languageCode,
                settings,
                saveGeneration,
                parentGeneration,
                gameplayEpoch);
        }

        /// <summary>
        /// Idempotent after the first success; if RuntimeEs3Coordinator.InitializeOnMainThread
        /// throws, the flag stays false and the next call tries again. Judging by that call's name,
        /// the first call is expected on the main thread.
        /// </summary>
        public void InitializeBackgroundSaves()
        {
            if (backgroundSavesInitialized)
            {
                return;
            }

            RuntimeEs3Coordinator.InitializeOnMainThread();
            backgroundSavesInitialized = true;
        }

        public void QueueSaveData(string saveSlotKey, RuntimeSaveData data, string languageCode)
        {
            QueueSaveData(saveSlotKey, data, languageCode, null);
        }

        /// <summary>
        /// Queues a gameplay snapshot for the background worker. Every early failure completes the
        /// receipt with false before rethrowing, so a waiting caller is never left without an
        /// answer.
        /// </summary>
        internal void QueueSaveData(
            string saveSlotKey,
            RuntimeSaveData data,
            string languageCode,
            BackgroundGameplaySaveReceipt receipt)
        {
            if (data == null)
            {
                receipt?.Complete(false);
                throw new ArgumentNullException(nameof(data));
            }

            try
            {
                InitializeBackgroundSaves();
            }
            catch (Exception)
            {
                receipt?.Complete(false);
                throw;
            }

            // The worker is started outside the queue lock; the flag, set under the lock, ensures
            // two concurrent callers cannot both start it.
            bool startWorker = false;
            try
            {
                lock (backgroundQueueGate)
                {
                    QueueGameplayRequestNoLock(saveSlotKey, data, languageCode, receipt);
                    if (!backgroundWorkerRunning)
                    {
                        backgroundWorkerRunning = true;
                        startWorker = true;
                    }
                }
            }
            catch (Exception)
            {
                receipt?.Complete(false);
                throw;
            }

            if (startWorker)
            {
                StartBackgroundWorker();
            }
        }

        /// <summary>
        /// Language changes ride on the same queue: if a request for this slot is already pending,
        /// its language is updated in place instead of a second write being queued.
        /// </summary>
        internal void QueueLanguagePreference(string saveSlotKey, string languageCode)
        {
            InitializeBackgroundSaves();
            bool startWorker = false;
            lock (backgroundQueueGate)
            {
                QueueLanguageRequestNoLock(saveSlotKey, languageCode);
                if (!backgroundWorkerRunning)
                {
                    backgroundWorkerRunning = true;
                    startWorker = true;
                }
            }

            if (startWorker)
            {
                StartBackgroundWorker();
            }
        }

        /// <summary>
        /// Also true while the worker is busy with a request already taken off the queue, so
        /// callers can wait for the in-flight write as well as queued ones.
        /// </summary>
        public bool HasPendingBackgroundWrites
        {
            get
            {
                lock (backgroundQueueGate)
                {
                    return backgroundWorkerRunning || pendingBackgroundSaves.Count > 0;
                }
            }
        }

        /// <summary>
        /// Reads and clears in one locked step, so each failure is reported to exactly one caller.
        /// </summary>
        public bool TryConsumeBackgroundSaveFailure(out Exception exception)
        {
            lock (backgroundQueueGate)
            {
                exception = backgroundSaveFailure;
                backgroundSaveFailure = null;
                return exception != null;
            }
        }

        /// <summary>
        /// If the coordinator rejects the work, the worker is marked stopped and every queued
        /// receipt is told it failed; the requests themselves stay in the list and the next queue
        /// call starts a new worker.
        /// </summary>
        private void StartBackgroundWorker()
        {
            try
            {
                RuntimeEs3Coordinator.EnqueueLatest(backgroundCoordinatorKey, ProcessBackgroundQueue);
            }
            catch (Exception exception)
            {
                lock (backgroundQueueGate)
                {
                    backgroundWorkerRunning = false;
                    backgroundSaveFailure = exception;
                    CompletePendingReceiptsNoLock(false);
                }
            }
        }

        /// <summary>
        /// Drains the queue one request at a time. Each request is taken under the queue gate and
        /// then written under the save gate, so queueing threads are never blocked by disk work;
        /// the loop exits and clears the running flag only when it finds the queue empty under the
        /// lock.
        /// </summary>
        private void ProcessBackgroundQueue()
        {
            while (true)
            {
                BackgroundSaveRequest request;
                lock (backgroundQueueGate)
                {
                    if (pendingBackgroundSaves.Count == 0)
                    {
                        backgroundWorkerRunning = false;
                        return;
                    }

                    request = pendingBackgroundSaves[0];
                    pendingBackgroundSaves.RemoveAt(0);
                }

                try
                {
                    lock (saveOperationGate)
                    {
                        // Epoch check before writing: a request queued before ReplaceSave,
                        // DeleteGameplaySave or CancelPendingBackgroundWrites is skipped entirely.
                        if (!IsBackgroundRequestCurrent(request))
                        {
                            request.CompleteReceipt(false);
                            continue;
                        }

                        if (request.GameplayData != null)
                        {
                            SaveDataCore(
                                request.SaveSlotKey,
                                request.GameplayData,
                                request.LanguageCode);
                            // Checked again after the write because an invalidation can arrive
                            // during it; the data is then on disk but the receipt reports failure.
                            request.CompleteReceipt(IsBackgroundRequestCurrent(request));
                        }
                        else
                        {
                            // Language-only requests have no receipt, so success is not reported
                            // and only a thrown exception is recorded.
                            SaveLanguagePreferenceCore(request.SaveSlotKey, request.LanguageCode);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failure of one request is recorded and the loop goes on with the next, so
                    // one bad slot does not stall the others.
                    request.CompleteReceipt(false);
                    lock (backgroundQueueGate)
                    {
                        backgroundSaveFailure = exception;
                    }
                }
            }
        }

        /// <summary>
        /// Stamps the request with the slot's current epoch so a later invalidation can recognise
        /// it as stale.
        /// </summary>
        private void QueueGameplayRequestNoLock(
            string saveSlotKey,
            RuntimeSaveData data,
            string languageCode,
            BackgroundGameplaySaveReceipt receipt)
        {
            long epoch = GetBackgroundWriteEpochNoLock(saveSlotKey);
            var request = BackgroundSaveRequest.ForGameplay(
                saveSlotKey,
                data,
                languageCode,
                epoch,
                receipt);
            ReplaceOrAddPendingRequestNoLock(request);
        }

        /// <summary>
        /// Merging keeps the queue at one request per slot. A pending gameplay request keeps its
        /// data, epoch and receipt and only takes the new language; a pending language request is
        /// rebuilt with the current epoch.
        /// </summary>
        private void QueueLanguageRequestNoLock(string saveSlotKey, string languageCode)
        {
            for (int i = 0; i < pendingBackgroundSaves.Count; i++)
            {
                BackgroundSaveRequest existing = pendingBackgroundSaves[i];
                if (!string.Equals(existing.SaveSlotKey, saveSlotKey, StringComparison.Ordinal))
                {
                    continue;
                }

                pendingBackgroundSaves[i] = existing.GameplayData == null
                    ? BackgroundSaveRequest.ForLanguage(
                        saveSlotKey,
                        languageCode,
                        GetBackgroundWriteEpochNoLock(saveSlotKey))
                    : existing.WithLanguage(languageCode);
                return;
            }

            pendingBackgroundSaves.Add(BackgroundSaveRequest.ForLanguage(
                saveSlotKey,
                languageCode,
                GetBackgroundWriteEpochNoLock(saveSlotKey)));
        }

        /// <summary>
        /// A newer snapshot for the same slot supersedes the queued one: its receipt is completed
        /// with false and the new request takes its queue position, so the slot is not moved to the
        /// back of the queue.
        /// </summary>
        private void ReplaceOrAddPendingRequestNoLock(BackgroundSaveRequest request)
        {
            for (int i = 0; i < pendingBackgroundSaves.Count; i++)
            {
                if (!string.Equals(
                        pendingBackgroundSaves[i].SaveSlotKey,
                        request.SaveSlotKey,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                pendingBackgroundSaves[i].CompleteReceipt(false);
                pendingBackgroundSaves[i] = request;
                return;
            }

            pendingBackgroundSaves.Add(request);
        }

        /// <summary>
        /// Slots never invalidated start at epoch 0, matching the value stamped on their first
        /// queued requests.
        /// </summary>
        private long GetBackgroundWriteEpochNoLock(string saveSlotKey)
        {
            return backgroundWriteEpochs.TryGetValue(saveSlotKey, out long epoch)
                ? epoch
                : 0;
        }

        /// <summary>
        /// Takes the queue gate itself, so it can be called from code already holding
        /// saveOperationGate without breaking the lock order.
        /// </summary>
        private bool IsBackgroundRequestCurrent(BackgroundSaveRequest request)
        {
            lock (backgroundQueueGate)
            {
                return request.WriteEpoch == GetBackgroundWriteEpochNoLock(request.SaveSlotKey);
            }
        }

        /// <summary>
        /// Moves the slot to a new epoch and removes its queued requests, failing their receipts;
        /// the loop runs backwards so RemoveAt does not skip entries.
        /// </summary>
        private void InvalidateBackgroundWrites(string saveSlotKey)
        {
            lock (backgroundQueueGate)
            {
                long current = GetBackgroundWriteEpochNoLock(saveSlotKey);
                // Wraps to 0 instead of overflowing; for example an epoch of 5 becomes 6, and
                // long.MaxValue becomes 0.
                backgroundWriteEpochs[saveSlotKey] = current == long.MaxValue ? 0 : current + 1;
                for (int i = pendingBackgroundSaves.Count - 1; i >= 0; i--)
                {
                    if (!string.Equals(
                            pendingBackgroundSaves[i].SaveSlotKey,
                            saveSlotKey,
                            StringComparison.Ordinal))
                    {
                        continue;
                    }

                    pendingBackgroundSaves[i].CompleteReceipt(false);
                    pendingBackgroundSaves.RemoveAt(i);
                }
            }
        }

        private void CompletePendingReceiptsNoLock(bool succeeded)
        {
            for (int i = 0; i < pendingBackgroundSaves.Count; i++)
            {
                pendingBackgroundSaves[i].CompleteReceipt(succeeded);
            }
        }

        /// <summary>
        /// Writes one gameplay generation. The parent generation and epoch come from the cached
        /// SlotWriteState, built from a relist on first use. The target file is either the oldest
        /// of three remembered generation files or one chosen by RuntimeSaveSecurity. On success
        /// the cache records the new file; on failure the cache is dropped so the next write
        /// relists.
        /// </summary>
        private void SaveDataCore(
            string saveSlotKey,
            RuntimeSaveData data,
            string languageCodeOverride)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Runs before anything is written so a pending demo source file is copied while it
            // still holds the loaded demo content.
            BackupPendingDemoSource(saveSlotKey);

            IReadOnlyList<ES3Settings> readableSettings = null;
            // On a cache miss the write target is chosen among files holding runtime data, while
            // the generation and epoch come from every readable file, so language-only and reset
            // generations are counted too.
            if (!slotWriteStates.TryGetValue(saveSlotKey, out SlotWriteState state))
            {
                readableSettings =
                    RuntimeSaveSecurity.GetReadableSlotSettings(saveSlotKey, "runtime");
                IReadOnlyList<ES3Settings> allReadableSettings =
                    RuntimeSaveSecurity.GetReadableSlotSettings(saveSlotKey, null);
                long latestGeneration = allReadableSettings.Count > 0
                    ? RuntimeSaveSecurity.GetSaveGeneration(allReadableSettings[0])
                    : 0;
                state = new SlotWriteState(
                    latestGeneration,
                    GetLatestGameplayEpoch(allReadableSettings));
                slotWriteStates.Add(saveSlotKey, state);
            }

            long parentGeneration = state.LatestGeneration;
            long gameplayEpoch = state.GameplayEpoch;
            string languageCode = languageCodeOverride;
            // Empty or whitespace overrides mean keep the slot's language: the cached value, or on
            // first use the value read once from the preferred file, which may be null and is then
            // simply not written.
            if (string.IsNullOrWhiteSpace(languageCode))
            {
                languageCode = state.LanguageCode;
                if (!state.HasResolvedLanguage)
                {
                    TryLoadPreferredLanguage(saveSlotKey, out languageCode);
                    state.CacheLanguage(languageCode);
                }
            }

            // Worked example: with a cached latest generation of 1000, the new file gets the
            // current UTC ticks if they exceed 1000, otherwise 1001.
            long saveGeneration = CreateNextSaveGeneration(parentGeneration);
            ES3Settings encryptedSettings;
            // Reuse only happens with three remembered files, so writes then rotate through them:
            // after writes to A, B and C the ring is C, B, A and the next write reuses A.
            if (state.TryGetReusableSettings(out string reusableFilePath, out bool cacheRequiresRefresh))
            {
                encryptedSettings = RuntimeSaveSecurity.CreateEncryptedSettings(reusableFilePath);
            }
            else
            {
                // The oldest remembered file was changed outside this process, so the cache is
                // dropped and the save restarts with a fresh relist. The rebuilt state has an
                // empty ring, so the retry takes the non-reusing branch and does not recurse
                // again.
                if (cacheRequiresRefresh)
                {
                    slotWriteStates.Remove(saveSlotKey);
                    SaveDataCore(saveSlotKey, data, languageCodeOverride);
                    return;
                }

                if (readableSettings == null)
                {
                    readableSettings = RuntimeSaveSecurity.GetReadableSlotSettings(
                        saveSlotKey,
                        "runtime");
                }
                encryptedSettings = RuntimeSaveSecurity.GetNextGenerationWriteSettings(
                    saveSlotKey,
                    readableSettings);
            }

            try
            {
                WriteGenerationSave(
                    saveSlotKey,
                    data,
                    encryptedSettings,
                    saveGeneration,
                    parentGeneration,
                    gameplayEpoch,
                    languageCode);
                // Only reached after WriteGenerationSave has checked the bytes on disk, so the
                // ring holds only files whose write has been checked.
                state.RecordValidatedWrite(
                    encryptedSettings.FullPath,
                    saveGeneration,
                    gameplayEpoch,
                    languageCode);
            }
            catch (Exception)
            {
                // A failed generation may have raced with an external validation or copy.  Never retain a
                // cached immutable name across that failure; force a later strict relist instead.
                slotWriteStates.Remove(saveSlotKey);
                throw;
            }
        }

        /// <summary>
        /// Attempts a full load, so it also refreshes the slot cache and may register a demo backup
        /// source as a side effect.
        /// </summary>
        public bool HasExistingSave(string saveSlotKey)
        {
            return TryLoadData(saveSlotKey, out _);
        }

        public bool TryLoadData(string saveSlotKey, out RuntimeSaveData data)
        {
            lock (saveOperationGate)
            {
                return TryLoadDataCore(saveSlotKey, out data);
            }
        }

        /// <summary>
        /// Walks the runtime-readable files in the order RuntimeSaveSecurity returns and takes the
        /// first one that loads. Files that throw, load null or carry a newer save version are
        /// skipped, so a damaged newest generation falls back to an older one.
        /// </summary>
        private bool TryLoadDataCore(string saveSlotKey, out RuntimeSaveData data)
        {
            data = null;
            IReadOnlyList<ES3Settings> readableSettings =
                RuntimeSaveSecurity.GetReadableSlotSettings(saveSlotKey, "runtime");
            for (int i = 0; i < readableSettings.Count; i++)
            {
                try
                {
                    RuntimeSaveData loadedData = ES3.Load<RuntimeSaveData>(
                        "runtime",
                        readableSettings[i]);
                    // Versions above 25 come from a newer build and are skipped instead of being
                    // read with missing fields.
                    if (loadedData == null ||
                        loadedData.saveVersion > 25)
                    {
                        continue;
                    }

                    data = loadedData;
                    // A save at version 18 or below whose demo carryover has not been applied has
                    // its file queued for backup before the next write replaces the slot's data.
                    if (loadedData.saveVersion <= 18 && !loadedData.demoCarryoverApplied)
                    {
                        RegisterDemoBackupSource(saveSlotKey, readableSettings[i].FullPath);
                    }
                    // Keeps the write cache consistent with the file actually loaded, which may be
                    // older than the cached latest generation after a fallback.
                    SynchronizeCachedStateAfterLoad(saveSlotKey, readableSettings, readableSettings[i]);
                    return true;
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return false;
        }

        public bool TryLoad(string saveSlotKey, out InternetCafeGameContext context)
        {
            lock (saveOperationGate)
            {
                return TryLoadCore(saveSlotKey, out context);
            }
        }

        /// <summary>
        /// Same fallback walk as TryLoadDataCore, but a file only counts once it restores to a
        /// non-null context, so an unrestorable generation also falls back to an older file.
        /// </summary>
        private bool TryLoadCore(string saveSlotKey, out InternetCafeGameContext context)
        {
            context = null;
            IReadOnlyList<ES3Settings> readableSettings =
                RuntimeSaveSecurity.GetReadableSlotSettings(saveSlotKey, "runtime");
            for (int i = 0; i < readableSettings.Count; i++)
            {
                try
                {
                    RuntimeSaveData data = ES3.Load<RuntimeSaveData>(
                        "runtime",
                        readableSettings[i]);
                    if (data == null ||
                        data.saveVersion > 25)
                    {
                        continue;
                    }

                    InternetCafeGameContext restored = RuntimeSaveDataConverter.RestoreContext(data);
                    if (restored == null)
                    {
                        continue;
                    }

                    context = restored;
                    // Here the demo backup is tied to the restore having converted a demo
                    // carryover, and not to the version fields of the raw data.
                    if (restored.State.DemoCarryoverConvertedOnRestore)
                    {
                        RegisterDemoBackupSource(saveSlotKey, readableSettings[i].FullPath);
                    }
                    SynchronizeCachedStateAfterLoad(
                        saveSlotKey,
                        readableSettings,
                        readableSettings[i]);
                    return true;
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// A new game created here is started but not saved; it reaches storage only through a
        /// later save call.
        /// </summary>
        public InternetCafeGameContext LoadOrCreateNewGame(string saveSlotKey, string cafeName)
        {
            if (TryLoad(saveSlotKey, out InternetCafeGameContext context))
            {
                return context;
            }

            InternetCafeGameContext newContext = InternetCafeGameContext.CreateNewGame(cafeName, null);
            newContext.Runtime.StartGame();
            return newContext;
        }

        /// <summary>
        /// Writes the encrypted export to a user path and fails if the file afterwards is missing
        /// or its length differs from the bytes produced. WebGL players are rejected before any
        /// work is done.
        /// </summary>
        public void Export(InternetCafeGameContext context, string destinationFilePath)
        {
            if (RuntimePlatformCapabilities.Current.IsWebPlayer)
            {
                throw new System.PlatformNotSupportedException(
                    "File-path save export is not available in a WebGL player.");
            }

            // A path with no extension gets ".ic98save"; one with any extension is kept unchanged,
            // for example "backup.dat" stays as it is and "backup" becomes "backup.ic98save".
            string resolvedDestinationFilePath = EnsureExportFileExtension(destinationFilePath);
            byte[] saveBytes = ExportToBytes(context);
            File.WriteAllBytes(resolvedDestinationFilePath, saveBytes);

            FileInfo exportedFile = new FileInfo(resolvedDestinationFilePath);
            if (!exportedFile.Exists || exportedFile.Length != saveBytes.Length)
            {
                throw new InvalidDataException("The exported save could not be written completely.");
            }
        }

        public byte[] ExportToBytes(InternetCafeGameContext context)
        {
            if (context == null)
            {
                throw new System.ArgumentNullException(nameof(context));
            }

            lock (saveOperationGate)
            {
                return ExportToBytesCore(context);
            }
        }

        /// <summary>
        /// Builds an export entirely in memory: the storage format version and a fresh runtime
        /// capture are stored, the encrypted bytes are taken out, and they are decoded again before
        /// being returned. Export files carry no generation or epoch keys, so the generation checks
        /// are skipped in validation.
        /// </summary>
        private static byte[] ExportToBytesCore(InternetCafeGameContext context)
        {
            ES3Settings encryptedSettings =
                RuntimeSaveSecurity.CreateEncryptedSettings(ExportMemoryFileName);
            // Set on every in-memory ES3File built in this class before its raw bytes are read out
            // with LoadRawBytes.
            encryptedSettings.postprocessRawCachedData = true;
            ES3File exportFile = new ES3File(encryptedSettings, false);
            exportFile.Save("storage.format.version", 4);
            exportFile.Save("runtime", RuntimeSaveDataConverter.Capture(context));
            byte[] encryptedBytes = exportFile.LoadRawBytes();
            ValidateEncryptedSaveBytes(encryptedBytes, encryptedSettings);
            return encryptedBytes;
        }

        public RuntimeActionResult TryPrepareImport(
            string sourceFilePath,
            out InternetCafeGameContext candidateContext)
        {
            return TryPrepareImport(sourceFilePath, out _, out candidateContext);
        }

        /// <summary>
        /// Checks a file's existence and length before reading it, so empty or oversized files are
        /// rejected without loading them. Nothing here changes the live game or any slot; it only
        /// returns a validated candidate for the caller to activate. Any I/O exception maps to one
        /// generic failure message.
        /// </summary>
        public RuntimeActionResult TryPrepareImport(
            string sourceFilePath,
            out RuntimeSaveData importedData,
            out InternetCafeGameContext candidateContext)
        {
            importedData = null;
            candidateContext = null;

            if (RuntimePlatformCapabilities.Current.IsWebPlayer)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    Loc.Get("settings.save.import.windows_only"));
            }

            if (string.IsNullOrWhiteSpace(sourceFilePath))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.SaveUnavailable,
                    Loc.Get("settings.save.import.select_file"));
            }

            try
            {
                // The path is trimmed once and that trimmed form is used for both the checks and
                // the read, so stray whitespace does not produce a missing-file result.
                string resolvedSourcePath = sourceFilePath.Trim();
                FileInfo sourceFile = new FileInfo(resolvedSourcePath);
                if (!sourceFile.Exists)
                {
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.SaveUnavailable,
                        Loc.Get("settings.save.import.file_missing"));
                }

                if (sourceFile.Length <= 0)
                {
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.SaveUnavailable,
                        Loc.Get("settings.save.import.empty"));
                }

                if (sourceFile.Length > MaximumImportFileSizeBytes)
                {
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.SaveUnavailable,
                        Loc.Get("settings.save.import.too_large"));
                }

                return TryPrepareImport(
                    File.ReadAllBytes(resolvedSourcePath),
                    out importedData,
                    out candidateContext);
            }
            catch (Exception)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.SaveUnavailable,
                    Loc.Get("settings.save.import.browser_failed"));
            }
        }

        public RuntimeActionResult TryPrepareImport(
            byte[] sourceBytes,
            out InternetCafeGameContext candidateContext)
        {
            return TryPrepareImport(sourceBytes, out _, out candidateContext);
        }

        public RuntimeActionResult TryPrepareImport(
            byte[] sourceBytes,
            out RuntimeSaveData importedData,
            out InternetCafeGameContext candidateContext)
        {
            // Taken so the import decoding does not interleave with other ES3 work on the shared
            // gate.
            lock (saveOperationGate)
            {
                return TryPrepareImportCore(sourceBytes, out importedData, out candidateContext);
            }
        }

        /// <summary>
        /// Validates an import in stages, each with its own message: byte count, decoding, save
        /// version, cafe name, money values, and finally a trial restore. Only when all pass are
        /// importedData and candidateContext set; every failure leaves both null.
        /// </summary>
        private static RuntimeActionResult TryPrepareImportCore(
            byte[] sourceBytes,
            out RuntimeSaveData importedData,
            out InternetCafeGameContext candidateContext)
        {
            importedData = null;
            candidateContext = null;

            if (sourceBytes == null || sourceBytes.Length == 0)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.SaveUnavailable,
                    Loc.Get("settings.save.import.empty"));
            }

            if (sourceBytes.Length > MaximumImportFileSizeBytes)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.SaveUnavailable,
                    Loc.Get("settings.save.import.too_large"));
            }

            try
            {
                // Tries the encrypted reading first and the legacy one second; the result is
                // Success only when one of them found a runtime entry.
                ImportReadStatus readStatus = TryReadImportData(sourceBytes, out RuntimeSaveData data);
                if (readStatus == ImportReadStatus.MissingRuntimeData)
                {
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.SaveUnavailable,
                        Loc.Get("settings.save.import.missing_data"));
                }

                if (readStatus == ImportReadStatus.Malformed)
                {
                    return MalformedImportFailure();
                }

                if (data == null)
                {
                    return MalformedImportFailure();
                }

                if (data.saveVersion > 25)
                {
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.UnsupportedAction,
                        Loc.Get("settings.save.import.newer_version"));
                }

                // A missing name is treated as empty so the validator, not a null reference,
                // rejects it.
                string requestedName = (data.cafeName ?? string.Empty).Trim();
                if (!CafeNameValidator.IsValidPersistedName(
                        requestedName,
                        out string nameErrorReason))
                {
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.InvalidCafeName,
                        Loc.Format("settings.save.import.invalid_cafe_name", nameErrorReason));
                }

                // The primary save must always contain usable money state; a missing economy is a malformed
                // transfer file and must not be activated.
                if (!HasValidPrimaryEconomy(data))
                {
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.SaveUnavailable,
                        Loc.Get("settings.save.import.invalid_economy"));
                }

                // Validation deliberately happens before replacing the live context or deleting the old slot,
                // so an invalid file cannot leave the player with no save.
                data.cafeName = requestedName;
                try
                {
                    candidateContext = RuntimeSaveDataConverter.RestoreContext(data);
                }
                catch (Exception)
                {
                    candidateContext = null;
                    return MalformedImportFailure();
                }

                if (candidateContext == null)
                {
                    return MalformedImportFailure();
                }

                importedData = data;
                return RuntimeActionResult.Success();
            }
            catch (Exception)
            {
                // Incompatible, corrupt, or unsupported encrypted storage still reports a safe message without
                // putting implementation details into a player-facing save notification.
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.SaveUnavailable,
                    Loc.Get("settings.save.import.browser_failed"));
            }
        }

        /// <summary>
        /// Outcome of decoding import bytes: MissingRuntimeData means the file decoded but has no
        /// runtime entry, Malformed covers every decode or version failure.
        /// </summary>
        private enum ImportReadStatus
        {
            Success,
            MissingRuntimeData,
            Malformed
        }

        /// <summary>
        /// Process-local cache of one slot's write position. LatestGeneration and GameplayEpoch are
        /// the parent values for the next write. The validated file list is ordered newest first
        /// and holds at most three entries; the last entry is the one reused.
        /// </summary>
        private sealed class SlotWriteState
        {
            private readonly List<ValidatedGenerationFile> validatedGenerationFiles =
                new List<ValidatedGenerationFile>(ValidatedGenerationRingSize);

            public SlotWriteState(long latestGeneration, long gameplayEpoch)
            {
                LatestGeneration = latestGeneration;
                GameplayEpoch = gameplayEpoch;
            }

            public long LatestGeneration { get; private set; }
            public long GameplayEpoch { get; private set; }
            public string LanguageCode { get; private set; }
            public bool HasResolvedLanguage { get; private set; }

            public void CacheLanguage(string languageCode)
            {
                LanguageCode = languageCode;
                HasResolvedLanguage = true;
            }

            /// <summary>
            /// Adopts existing generation files after a load so the ring can be full without three
            /// writes in this process. Only files whose path parses as a generation slot of this
            /// key, whose re-derived path matches exactly, and that show no pending temp companions
            /// are taken, up to three, in the list order given.
            /// </summary>
            public void SeedValidatedGenerationFiles(
                string saveSlotKey,
                IReadOnlyList<ES3Settings> readableGameplaySettings)
            {
                for (int i = 0;
                     i < readableGameplaySettings.Count && validatedGenerationFiles.Count < ValidatedGenerationRingSize;
                     i++)
                {
                    ES3Settings settings = readableGameplaySettings[i];
                    if (!RuntimeSaveKeys.TryGetGenerationSaveFileIndex(
                        saveSlotKey,
                        settings.FullPath,
                        out int generationIndex))
                    {
                        continue;
                    }

                    // Rebuilding the path from the parsed index and comparing it rejects files
                    // that merely parse as a generation name, for example from another folder or
                    // with a different spelling.
                    ES3Settings rederivedSettings =
                        RuntimeSaveSecurity.CreateEncryptedSettings(
                            RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, generationIndex));
                    if (!string.Equals(
                            settings.FullPath,
                            rederivedSettings.FullPath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    ValidatedGenerationFile candidate =
                        ValidatedGenerationFile.Capture(settings.FullPath);
                    if (candidate.IsUnchanged())
                    {
                        // One-time conservative adoption of ordered resilient files.  After a fresh encrypted
                        // write, process-local identity is sufficient until another process changes the file.
                        validatedGenerationFiles.Add(candidate);
                    }
                }
            }

            /// <summary>
            /// Reports three outcomes: reuse the oldest file (true); ring not yet full, so choose
            /// normally (false, no refresh); or the oldest file changed on disk, so the cache must
            /// be rebuilt (false, refresh).
            /// </summary>
            public bool TryGetReusableSettings(out string filePath, out bool cacheRequiresRefresh)
            {
                if (validatedGenerationFiles.Count < ValidatedGenerationRingSize)
                {
                    filePath = null;
                    cacheRequiresRefresh = false;
                    return false;
                }

                // The ring is newest first, so the last entry is the oldest write and the one
                // whose overwrite loses the least history.
                ValidatedGenerationFile oldest =
                    validatedGenerationFiles[validatedGenerationFiles.Count - 1];
                if (!oldest.IsUnchanged())
                {
                    filePath = null;
                    cacheRequiresRefresh = true;
                    return false;
                }

                filePath = oldest.FilePath;
                cacheRequiresRefresh = false;
                return true;
            }

            /// <summary>
            /// Moves the written file to the front of the ring, removing any older entry for the
            /// same path compared case-insensitively, then trims to three. It also records the
            /// written generation, epoch and language for the next write.
            /// </summary>
            public void RecordValidatedWrite(
                string filePath,
                long saveGeneration,
                long gameplayEpoch,
                string languageCode)
            {
                for (int i = validatedGenerationFiles.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(
                        validatedGenerationFiles[i].FilePath,
                        filePath,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        validatedGenerationFiles.RemoveAt(i);
                    }
                }

                // The snapshot is taken after the write so its length and timestamp describe this
                // process's own bytes; any later outside change then fails IsUnchanged.
                validatedGenerationFiles.Insert(
                    0,
                    ValidatedGenerationFile.Capture(filePath));
                if (validatedGenerationFiles.Count > ValidatedGenerationRingSize)
                {
                    validatedGenerationFiles.RemoveAt(validatedGenerationFiles.Count - 1);
                }

                LatestGeneration = saveGeneration;
                GameplayEpoch = gameplayEpoch;
                CacheLanguage(languageCode);
            }
        }

        /// <summary>
        /// Immutable queued job for one slot: gameplay data is null for a language-only request,
        /// which never carries a receipt.
        /// </summary>
        private sealed class BackgroundSaveRequest
        {
            private BackgroundSaveRequest(
                string saveSlotKey,
                RuntimeSaveData gameplayData,
                string languageCode,
                long writeEpoch,
                BackgroundGameplaySaveReceipt receipt)
            {
                SaveSlotKey = saveSlotKey;
                GameplayData = gameplayData;
                LanguageCode = languageCode;
                WriteEpoch = writeEpoch;
                Receipt = receipt;
            }

            public string SaveSlotKey { get; }
            public RuntimeSaveData GameplayData { get; }
            public string LanguageCode { get; }
            public long WriteEpoch { get; }
            public BackgroundGameplaySaveReceipt Receipt { get; }

            public static BackgroundSaveRequest ForGameplay(
                string saveSlotKey,
                RuntimeSaveData gameplayData,
                string languageCode,
                long writeEpoch,
                BackgroundGameplaySaveReceipt receipt)
            {
                return new BackgroundSaveRequest(
                    saveSlotKey,
                    gameplayData,
                    languageCode,
                    writeEpoch,
                    receipt);
            }

            public static BackgroundSaveRequest ForLanguage(
                string saveSlotKey,
                string languageCode,
                long writeEpoch)
            {
                return new BackgroundSaveRequest(
                    saveSlotKey,
                    null,
                    languageCode,
                    writeEpoch,
                    null);
            }

            /// <summary>
            /// Keeps data, epoch and receipt, so merging a language change does not revive a
            /// request that has since been invalidated.
            /// </summary>
            public BackgroundSaveRequest WithLanguage(string languageCode)
            {
                return new BackgroundSaveRequest(
                    SaveSlotKey,
                    GameplayData,
                    languageCode,
                    WriteEpoch,
                    Receipt);
            }

            public void CompleteReceipt(bool succeeded)
            {
                Receipt?.Complete(succeeded);
            }
        }

        /// <summary>
        /// Demo file queued for backup, with the length it had when loaded so a changed file is not
        /// copied; Attempts counts failed or tried backups across calls.
        /// </summary>
        private sealed class DemoBackupSource
        {
            public DemoBackupSource(string path, long length)
            {
                Path = path;
                Length = length;
            }

            public string Path { get; }
            public long Length { get; }
            public int Attempts { get; set; }
        }

        /// <summary>
        /// Snapshot of a written generation file used to detect outside changes. Length and
        /// last-write ticks are compared later; a missing or unreadable file is captured as length
        /// -1 and ticks 0, which never matches an existing file.
        /// </summary>
        private sealed class ValidatedGenerationFile
        {
            private ValidatedGenerationFile(string filePath, long fileLength, long lastWriteUtcTicks)
            {
                FilePath = filePath;
                FileLength = fileLength;
                LastWriteUtcTicks = lastWriteUtcTicks;
            }

            public string FilePath { get; }
            private long FileLength { get; }
            private long LastWriteUtcTicks { get; }

            public static ValidatedGenerationFile Capture(string filePath)
            {
                try
                {
                    FileInfo file = new FileInfo(filePath);
                    return new ValidatedGenerationFile(
                        filePath,
                        file.Exists ? file.Length : -1,
                        file.Exists ? file.LastWriteTimeUtc.Ticks : 0);
                }
                catch (Exception)
                {
                    return new ValidatedGenerationFile(filePath, -1, 0);
                }
            }

            /// <summary>
            /// A file counts as unchanged only if it still exists with the captured length and
            /// timestamp and no ".tmp" or ".tmp.bak" companion exists beside it; any exception
            /// counts as changed.
            /// </summary>
            public bool IsUnchanged()
            {
                try
                {
                    FileInfo file = new FileInfo(FilePath);
                    return file.Exists &&
                           file.Length == FileLength &&
                           file.LastWriteTimeUtc.Ticks == LastWriteUtcTicks &&
                           !File.Exists(FilePath + ".tmp") &&
                           !File.Exists(FilePath + ".tmp.bak");
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Resets a slot by appending reset-marker generations instead of deleting files; pending
        /// background writes for the slot are cancelled first so none can land after the reset.
        /// </summary>
        public void DeleteGameplaySave(string saveSlotKey)
        {
            InvalidateBackgroundWrites(saveSlotKey);
            lock (saveOperationGate)
            {
                DeleteGameplaySaveCore(saveSlotKey);
            }
        }

        private void DeleteGameplaySaveCore(string saveSlotKey)
        {
            // The demo backup is taken before the reset so the demo data remains recoverable
            // through the backup file.
            BackupPendingDemoSource(saveSlotKey);

            slotWriteStates.Remove(saveSlotKey);

            // A no-wipe reset is an authenticated marker in the next generation, not ES3.DeleteFile.  Every retained
            // generation has an immutable key-scoped name, so old backups remain structurally recoverable per key.
            IReadOnlyList<ES3Settings> readableSettings =
                RuntimeSaveSecurity.GetReadableSlotSettings(saveSlotKey, null);
            // Highest epoch on disk before the reset; the reset marker's epoch must exceed it so
            // it supersedes older gameplay generations.
            long gameplayEpoch = GetLatestGameplayEpoch(readableSettings);
            long lastWrittenGeneration = 0;
            int validatedWriteCount = 0;
            Exception lastWriteException = null;
            // Three reset generations are attempted, each relisting and chaining on the newest
            // readable file. Failures are remembered, and the call only fails if none of the three
            // writes passed validation.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    readableSettings = RuntimeSaveSecurity.GetReadableSlotSettings(saveSlotKey, null);
                    long parentGeneration = readableSettings.Count > 0
                        ? RuntimeSaveSecurity.GetSaveGeneration(readableSettings[0])
                        : 0;
                    long saveGeneration = CreateNextSaveGeneration(parentGeneration);
                    // Fixes the marker epoch once: the first attempt's new generation becomes the
                    // epoch, and later attempts reuse it as long as it exceeds the old epoch. For
                    // example with an old epoch of 500 and a first generation of 9000, every
                    // marker in this call carries epoch 9000.
                    if (lastWrittenGeneration <= gameplayEpoch)
                    {
                        lastWrittenGeneration = saveGeneration;
                    }
                    ES3Settings settings = RuntimeSaveSecurity.GetNextGenerationWriteSettings(
                        saveSlotKey,
                        readableSettings);
                    WriteResetGeneration(
                        saveSlotKey,
                        settings,
                        saveGeneration,
                        parentGeneration,
                        lastWrittenGeneration);
                    validatedWriteCount++;
                }
                catch (Exception exception)
                {
                    lastWriteException = exception;
                }
            }

            if (validatedWriteCount == 0)
            {
                throw new InvalidDataException(
                    "The gameplay reset marker could not be persisted.",
                    lastWriteException);
            }

            // Cleared again because the writes above bypass the cache, so its generation would
            // otherwise be out of date.
            slotWriteStates.Remove(saveSlotKey);
        }

        public void DeleteSaveForDebug(string saveSlotKey)
        {
            DeleteGameplaySave(saveSlotKey);
        }

        /// <summary>
        /// Keeps the cached state when the loaded file's generation and epoch equal the cache,
        /// which happens after this process's own writes. Otherwise it rebuilds the state from
        /// every readable file and seeds the reusable ring from the runtime-readable list.
        /// </summary>
        private void SynchronizeCachedStateAfterLoad(
            string saveSlotKey,
            IReadOnlyList<ES3Settings> readableGameplaySettings,
            ES3Settings loadedSettings)
        {
            if (slotWriteStates.TryGetValue(saveSlotKey, out SlotWriteState cachedState))
            {
                try
                {
                    // A load that fell back to an older file, or that sees another process's newer
                    // file, fails this match and triggers the rebuild.
                    if (RuntimeSaveSecurity.GetSaveGeneration(loadedSettings) == cachedState.LatestGeneration &&
                        RuntimeSaveSecurity.GetGameplayEpoch(loadedSettings) == cachedState.GameplayEpoch)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    // Treat any inconsistency conservatively: discard this process-local cache once and relist.
                }

                slotWriteStates.Remove(saveSlotKey);
            }

            IReadOnlyList<ES3Settings> allReadableSettings =
                RuntimeSaveSecurity.GetReadableSlotSettings(saveSlotKey, null);
            // Generation comes from the first file of the full list, epoch from the maximum over
            // it, matching how SaveDataCore builds its state on a cache miss.
            SlotWriteState refreshedState = new SlotWriteState(
                allReadableSettings.Count > 0
                    ? RuntimeSaveSecurity.GetSaveGeneration(allReadableSettings[0])
                    : 0,
                GetLatestGameplayEpoch(allReadableSettings));
            refreshedState.SeedValidatedGenerationFiles(saveSlotKey, readableGameplaySettings);
            slotWriteStates[saveSlotKey] = refreshedState;
        }

        /// <summary>
        /// Records the demo source by full path and current length; a file that is already gone is
        /// not recorded, and errors are only logged because a missing backup must not block
        /// loading.
        /// </summary>
        private void RegisterDemoBackupSource(string saveSlotKey, string sourcePath)
        {
            try
            {
                FileInfo source = new FileInfo(sourcePath);
                if (source.Exists)
                {
                    pendingDemoBackups[saveSlotKey] = new DemoBackupSource(source.FullName, source.Length);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Demo save backup source could not be recorded: {exception.Message}");
            }
        }

        /// <summary>
        /// Copies a pending demo source to its backup once, before a write or reset of the same
        /// slot. A copy to a scratch name, checked by length and then moved, keeps partial copies
        /// off the final name. Failures are logged and retried on later calls until three attempts
        /// are used.
        /// </summary>
        private void BackupPendingDemoSource(string saveSlotKey)
        {
            if (!pendingDemoBackups.TryGetValue(saveSlotKey, out DemoBackupSource source))
            {
                return;
            }

            source.Attempts++;
            bool completed = false;
            try
            {
                FileInfo sourceFile = new FileInfo(source.Path);
                // A length change means the file was rewritten since loading, so copying it would
                // not back up the demo data; this counts as a failed attempt.
                if (!sourceFile.Exists || sourceFile.Length != source.Length)
                {
                    throw new IOException("the loaded demo generation file changed or is gone.");
                }

                // The backup is placed in the same folder as the source file under a slot-specific
                // backup name.
                string backupPath = Path.Combine(
                    sourceFile.DirectoryName,
                    RuntimeSaveKeys.GetDemoBackupFilePath(saveSlotKey));
                // An existing backup is never overwritten, so the first successful demo backup is
                // kept and the request counts as done.
                if (File.Exists(backupPath))
                {
                    Debug.LogWarning("Demo save backup already exists and was left untouched.");
                    completed = true;
                }
                else
                {
                    // The scratch copy may overwrite a scratch file left by an earlier failed
                    // attempt.
                    string scratchPath = backupPath + DemoBackupScratchSuffix;
                    File.Copy(sourceFile.FullName, scratchPath, true);
                    if (new FileInfo(scratchPath).Length != source.Length)
                    {
                        throw new IOException("the copied demo backup has the wrong length.");
                    }

                    File.Move(scratchPath, backupPath);
                    completed = true;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"Demo save backup could not be written (attempt {source.Attempts} of {DemoBackupMaxAttempts}): {exception.Message}");
            }

            // A successful copy, or a third attempt, removes the entry, so each slot tries at most
            // three times per registration.
            if (completed || source.Attempts >= DemoBackupMaxAttempts)
            {
                pendingDemoBackups.Remove(saveSlotKey);
            }
        }

        /// <summary>
        /// The three money fields must all be present and hold finite mantissas; any one missing or
        /// NaN rejects the import.
        /// </summary>
        private static bool HasValidPrimaryEconomy(RuntimeSaveData data)
        {
            return IsValidBigDouble(data.currentMoney) &&
                   IsValidBigDouble(data.totalEarned) &&
                   IsValidBigDouble(data.totalSpent);
        }

        /// <summary>
        /// Only the mantissa is checked; the other fields of the value are not inspected here.
        /// </summary>
        private static bool IsValidBigDouble(InternetCafeIdle.Numbers.BigDoubleSaveData value)
        {
            return value != null &&
                   !double.IsNaN(value.mantissa) &&
                   !double.IsInfinity(value.mantissa);
        }

        private static RuntimeActionResult MalformedImportFailure()
        {
            return RuntimeActionResult.Failure(
                RuntimeFailureReason.SaveUnavailable,
                Loc.Get("settings.save.import.invalid_file"));
        }

        /// <summary>
        /// Returns the highest epoch among the given files; an empty list, or one whose epochs are
        /// all zero or negative, yields 0.
        /// </summary>
        private static long GetLatestGameplayEpoch(IReadOnlyList<ES3Settings> readableSettings)
        {
            long latestEpoch = 0;
            for (int i = 0; i < readableSettings.Count; i++)
            {
                long candidate = RuntimeSaveSecurity.GetGameplayEpoch(readableSettings[i]);
                if (candidate > latestEpoch)
                {
                    latestEpoch = candidate;
                }
            }

            return latestEpoch;
        }

        // A process may have to use its first save write immediately after starting, when the UTC tick clock is
        // still behind a sibling/cloud generation. Continue from the validated parent in that case; never reject
        // a user's save and never invent a later persistent clock than the wall clock.
        private static long CreateNextSaveGeneration(long parentSaveGeneration)
        {
            long wallClock = DateTime.UtcNow.Ticks;
            // Worked cases: parent 1000 with clock 900 gives 1001; parent 1000 with clock 2000
            // gives 2000. With parent long.MaxValue this branch is skipped because adding one
            // would overflow.
            if (parentSaveGeneration < long.MaxValue && wallClock <= parentSaveGeneration)
            {
                return parentSaveGeneration + 1;
            }

            // No clock value can exceed long.MaxValue, so reaching past this check means the
            // parent is at long.MaxValue and the chain cannot advance.
            if (wallClock > parentSaveGeneration)
            {
                return wallClock;
            }

            throw new InvalidDataException("The save generation counter is exhausted.");
        }

        /// <summary>
        /// Builds and checks the encrypted payload before touching disk, then writes those exact
        /// bytes raw to the generation file matching the target's index and reads them back for a
        /// byte-for-byte comparison. A failure at any stage throws, and SaveDataCore then drops the
        /// slot cache.
        /// </summary>
        private static void WriteGenerationSave(
            string saveSlotKey,
            RuntimeSaveData data,
            ES3Settings encryptedSettings,
            long saveGeneration,
            long parentSaveGeneration,
            long gameplayEpoch,
            string languageCode)
        {
            byte[] encryptedBytes = CreateEncryptedSaveBytes(
                data,
                encryptedSettings,
                saveGeneration,
                parentSaveGeneration,
                gameplayEpoch,
                languageCode);

            // Write the immutable generation directly (never ES3 backup-copy or cloud sync) to the same-slot
            // generation file.
            int generationIndex = GetGenerationSlotIndex(saveSlotKey, encryptedSettings);
            // Legacy settings are used here so the already encrypted bytes are stored as they are
            // and not transformed a second time.
            ES3Settings rawSettings = RuntimeSaveSecurity.CreateLegacySettings(
                RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, generationIndex));
            ES3.SaveRaw(encryptedBytes, rawSettings);
            ValidateWrittenBytes(encryptedBytes, rawSettings);
        }

        /// <summary>
        /// Writes a generation holding only metadata and the language, with no runtime entry.
        /// Unlike gameplay writes, it is checked by reading the written file back through the
        /// encrypted settings and comparing the language, generation, epoch and parent.
        /// </summary>
        private static void WriteLanguageGeneration(
            string saveSlotKey,
            string languageCode,
            ES3Settings encryptedSettings,
            long saveGeneration,
            long parentSaveGeneration,
            long gameplayEpoch)
        {
            ES3Settings localSettings = (ES3Settings)encryptedSettings.Clone();
            localSettings.postprocessRawCachedData = true;
            ES3File languageFile = new ES3File(localSettings, false);
            languageFile.Save("storage.format.version", 4);
            languageFile.Save("storage.save.generation", saveGeneration);
            languageFile.Save("storage.save.parent_generation", parentSaveGeneration);
            languageFile.Save("storage.save.created_utc_ticks", DateTime.UtcNow.Ticks);
            languageFile.Save("storage.gameplay.epoch", gameplayEpoch);
            languageFile.Save("localization.language", languageCode);
            byte[] encryptedBytes = languageFile.LoadRawBytes();

            int generationIndex = GetGenerationSlotIndex(saveSlotKey, encryptedSettings);
            ES3Settings rawSettings = RuntimeSaveSecurity.CreateLegacySettings(
                RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, generationIndex));
            ES3.SaveRaw(encryptedBytes, rawSettings);
            // Read-back checks go through the encrypted settings, so they also prove the stored
            // file decrypts with the slot's keys.
            RuntimeSaveSecurity.ValidateStorageVersion(encryptedSettings);
            if (!ES3.KeyExists("localization.language", encryptedSettings) ||
                ES3.Load<string>("localization.language", encryptedSettings) !=
                    languageCode ||
                RuntimeSaveSecurity.GetSaveGeneration(encryptedSettings) != saveGeneration ||
                RuntimeSaveSecurity.GetGameplayEpoch(encryptedSettings) != gameplayEpoch ||
                ES3.Load<long>("storage.save.parent_generation", encryptedSettings) !=
                    parentSaveGeneration)
            {
                throw new InvalidDataException("The encrypted language save could not be validated.");
            }
        }

        /// <summary>
        /// Writes a generation whose only payload is the reset flag together with the generation
        /// metadata. The caller passes the new epoch, so the marker outranks earlier gameplay
        /// generations by epoch as well as by generation.
        /// </summary>
        private static void WriteResetGeneration(
            string saveSlotKey,
            ES3Settings encryptedSettings,
            long saveGeneration,
            long parentSaveGeneration,
            long gameplayEpoch)
        {
            ES3Settings localSettings = (ES3Settings)encryptedSettings.Clone();
            localSettings.postprocessRawCachedData = true;
            ES3File resetFile = new ES3File(localSettings, false);
            resetFile.Save("storage.format.version", 4);
            resetFile.Save("storage.save.generation", saveGeneration);
            resetFile.Save("storage.save.parent_generation", parentSaveGeneration);
            resetFile.Save("storage.save.created_utc_ticks", DateTime.UtcNow.Ticks);
            resetFile.Save("storage.gameplay.epoch", gameplayEpoch);
            // Reset is a target-generation assertion, not a runtime boolean; the marker is validated below
            // by this exact key.
            resetFile.Save("storage.gameplay.reset", true);
            byte[] encryptedBytes = resetFile.LoadRawBytes();

            int generationIndex = GetGenerationSlotIndex(saveSlotKey, encryptedSettings);
            ES3Settings rawSettings = RuntimeSaveSecurity.CreateLegacySettings(
                RuntimeSaveKeys.GetGenerationSaveFilePath(saveSlotKey, generationIndex));
            ES3.SaveRaw(encryptedBytes, rawSettings);
            RuntimeSaveSecurity.ValidateStorageVersion(encryptedSettings);
            if (!ES3.KeyExists("storage.gameplay.reset", encryptedSettings) ||
                !ES3.Load<bool>("storage.gameplay.reset", encryptedSettings) ||
                RuntimeSaveSecurity.GetSaveGeneration(encryptedSettings) != saveGeneration ||
                RuntimeSaveSecurity.GetGameplayEpoch(encryptedSettings) != gameplayEpoch ||
                ES3.Load<long>("storage.save.parent_generation", encryptedSettings) !=
                    parentSaveGeneration)
            {
                throw new InvalidDataException("The encrypted gameplay reset marker could not be validated.");
            }
        }

        /// <summary>
        /// Assembles a full gameplay generation in memory on a clone of the target settings, so the
        /// caller's settings object is not changed. The bytes are decoded again and checked against
        /// the expected generation, parent and epoch before they are returned.
        /// </summary>
        private static byte[] CreateEncryptedSaveBytes(
            RuntimeSaveData data,
            ES3Settings encryptedSettings,
            long saveGeneration,
            long parentSaveGeneration,
            long gameplayEpoch,
            string languageCode)
        {
            ES3Settings localSettings = (ES3Settings)encryptedSettings.Clone();
            localSettings.postprocessRawCachedData = true;
            ES3File saveFile = new ES3File(localSettings, false);
            saveFile.Save("storage.format.version", 4);
            saveFile.Save("storage.save.generation", saveGeneration);
            saveFile.Save("storage.save.parent_generation", parentSaveGeneration);
            saveFile.Save("storage.save.created_utc_ticks", DateTime.UtcNow.Ticks);
            saveFile.Save("storage.gameplay.epoch", gameplayEpoch);
            // A blank language is left out, so the file simply has no language key and later reads
            // fall back to other generations.
            if (!string.IsNullOrWhiteSpace(languageCode))
            {
                saveFile.Save("localization.language", languageCode);
            }

            saveFile.Save("runtime", data);
            byte[] encryptedBytes = saveFile.LoadRawBytes();
            ValidateEncryptedSaveBytes(
                encryptedBytes,
                localSettings,
                saveGeneration,
                parentSaveGeneration,
                gameplayEpoch);
            return encryptedBytes;
        }

        /// <summary>
        /// Turns the target path into its generation index and throws if the path is not a
        /// generation file for this slot, so writes can only land on generation files.
        /// </summary>
        private static int GetGenerationSlotIndex(
            string saveSlotKey,
            ES3Settings generationSettings)
        {
            if (generationSettings == null ||
                !RuntimeSaveKeys.TryGetGenerationSaveFileIndex(
                    saveSlotKey,
                    generationSettings.FullPath,
                    out int generationIndex))
            {
                throw new InvalidDataException(
                    "The selected save destination is not a generation slot.");
            }

            return generationIndex;
        }

        /// <summary>
        /// Reads the language from the file RuntimeSaveSecurity prefers for that key. A missing
        /// file, missing key, blank value or read error all return false, and languageCode may then
        /// be null or blank.
        /// </summary>
        private static bool TryLoadPreferredLanguage(string saveSlotKey, out string languageCode)
        {
            languageCode = null;
            ES3Settings preferredSettings = RuntimeSaveSecurity.GetPreferredSlotReadSettings(
                saveSlotKey,
                "localization.language");
            try
            {
                if (!ES3.FileExists(preferredSettings) ||
                    !ES3.KeyExists("localization.language", preferredSettings))
                {
                    return false;
                }

                languageCode = ES3.Load<string>(
                    "localization.language",
                    preferredSettings);
                return !string.IsNullOrWhiteSpace(languageCode);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes the encrypted bytes and requires storage format 4 and a non-null runtime entry.
        /// When an expected generation above zero is given, it also requires matching generation,
        /// parent and epoch, a parent strictly below the generation and a positive creation time;
        /// with the defaults of zero, as in exports, those checks are skipped.
        /// </summary>
        private static void ValidateEncryptedSaveBytes(
            byte[] encryptedBytes,
            ES3Settings encryptedSettings,
            long expectedSaveGeneration = 0,
            long expectedParentSaveGeneration = 0,
            long expectedGameplayEpoch = 0)
        {
            ES3File validationFile = new ES3File(encryptedBytes, encryptedSettings);
            if (!validationFile.KeyExists("storage.format.version") ||
                validationFile.Load<int>("storage.format.version") != 4 ||
                !validationFile.KeyExists("runtime") ||
                validationFile.Load<RuntimeSaveData>("runtime") == null ||
                (expectedSaveGeneration > 0 &&
                 (!validationFile.KeyExists("storage.save.generation") ||
                  validationFile.Load<long>("storage.save.generation") != expectedSaveGeneration ||
                  !validationFile.KeyExists("storage.save.parent_generation") ||
                  validationFile.Load<long>("storage.save.parent_generation") !=
                      expectedParentSaveGeneration ||
                  expectedParentSaveGeneration >= expectedSaveGeneration ||
                  !validationFile.KeyExists("storage.save.created_utc_ticks") ||
                  validationFile.Load<long>("storage.save.created_utc_ticks") <= 0 ||
                  !validationFile.KeyExists("storage.gameplay.epoch") ||
                  validationFile.Load<long>("storage.gameplay.epoch") != expectedGameplayEpoch)))
            {
                throw new InvalidDataException("The encrypted save payload could not be validated.");
            }
        }

        /// <summary>
        /// Reads the raw file back and compares it with the expected bytes, first by length and
        /// then byte by byte, throwing at the first difference.
        /// </summary>
        private static void ValidateWrittenBytes(byte[] expectedBytes, ES3Settings rawSettings)
        {
            byte[] writtenBytes = ES3.LoadRawBytes(rawSettings);
            if (writtenBytes == null ||
                expectedBytes == null ||
                writtenBytes.Length != expectedBytes.Length)
            {
                throw new InvalidDataException("The encrypted save write could not be validated.");
            }

            for (int i = 0; i < expectedBytes.Length; i++)
            {
                if (writtenBytes[i] != expectedBytes[i])
                {
                    throw new InvalidDataException("The encrypted save write does not match its validated payload.");
                }
            }
        }

        /// <summary>
        /// Tries the encrypted form, then the legacy one. If neither succeeds, MissingRuntimeData
        /// wins over Malformed, so a file that decoded but lacked game data gets the more specific
        /// message.
        /// </summary>
        private static ImportReadStatus TryReadImportData(
            byte[] sourceBytes,
            out RuntimeSaveData data)
        {
            // Current exports are encrypted. The legacy raw candidate is only a conservative second pass for
            // stale browser copies.
            ImportReadStatus encryptedStatus = TryReadImportData(
                sourceBytes,
                RuntimeSaveSecurity.CreateEncryptedSettings(ExportMemoryFileName),
                out data);
            if (encryptedStatus == ImportReadStatus.Success)
            {
                return encryptedStatus;
            }

            ImportReadStatus legacyStatus = TryReadImportData(
                sourceBytes,
                RuntimeSaveSecurity.CreateLegacySettings(ExportMemoryFileName),
                out data);
            if (legacyStatus == ImportReadStatus.Success)
            {
                return legacyStatus;
            }

            data = null;
            return encryptedStatus == ImportReadStatus.MissingRuntimeData ||
                legacyStatus == ImportReadStatus.MissingRuntimeData
                ? ImportReadStatus.MissingRuntimeData
                : ImportReadStatus.Malformed;
        }

        /// <summary>
        /// Any exception, whether from decryption, parsing or the version check, becomes Malformed;
        /// a runtime entry that loads as null still returns Success and is caught by the caller's
        /// null check.
        /// </summary>
        private static ImportReadStatus TryReadImportData(
            byte[] sourceBytes,
            ES3Settings settings,
            out RuntimeSaveData data)
        {
            data = null;

            try
            {
                ES3File importedFile = new ES3File(
                    sourceBytes,
                    settings);
                ValidateStorageVersion(importedFile, settings);

                if (!importedFile.KeyExists("runtime"))
                {
                    return ImportReadStatus.MissingRuntimeData;
                }

                data = importedFile.Load<RuntimeSaveData>("runtime");
                return ImportReadStatus.Success;
            }
            catch (Exception)
            {
                return ImportReadStatus.Malformed;
            }
        }

        /// <summary>
        /// Only applied to AES settings and only when the version key is present; accepted versions
        /// are 1 to 4, so 0, negative values and 5 or above throw.
        /// </summary>
        private static void ValidateStorageVersion(ES3File importedFile, ES3Settings settings)
        {
            if (settings.encryptionType != ES3.EncryptionType.AES ||
                !importedFile.KeyExists("storage.format.version"))
            {
                return;
            }

            int version = importedFile.Load<int>("storage.format.version");
            if (version <= 0 || version > 4)
            {
                throw new InvalidDataException(
                    "The save uses an unsupported storage format version: " + version + ".");
            }
        }

        /// <summary>
        /// Rejects blank paths and trims surrounding whitespace before checking the extension.
        /// </summary>
        private static string EnsureExportFileExtension(string destinationFilePath)
        {
            if (string.IsNullOrWhiteSpace(destinationFilePath))
            {
                throw new ArgumentException(
                    "Select a destination for the exported save.",
                    nameof(destinationFilePath));
            }

            string resolvedPath = destinationFilePath.Trim();

            if (!string.IsNullOrEmpty(Path.GetExtension(resolvedPath)))
            {
                return resolvedPath;
            }

            return resolvedPath + ExportFileExtension;
        }
    }
}
