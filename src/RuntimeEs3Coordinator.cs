/*
 * Coordinates every ES3 call behind a single lock and runs ES3.Init at most once, on first use.
 * Execute runs work at once on the caller's thread while holding OperationGate. EnqueueLatest puts
 * work in a keyed queue and starts one background worker when none is running. The worker takes
 * entries in order and runs each one through Execute. A second lock, QueueGate, guards the queue,
 * the worker flag and the last background failure, which callers collect with
 * TryConsumeBackgroundFailure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InternetCafeIdle
{
    internal static class RuntimeEs3Coordinator
    {
        /// <summary>
        /// Internal, so other code can lock on it too. It is held for the whole of each operation,
        /// so one long ES3 call blocks every other Execute and the background worker until it ends.
        /// </summary>
        internal static readonly object OperationGate = new object();

        /// <summary>
        /// Guards PendingOperations, backgroundFailure and backgroundWorkerRunning. The initialized
        /// flag is guarded by OperationGate instead.
        /// </summary>
        private static readonly object QueueGate = new object();
        private static readonly List<BackgroundOperation> PendingOperations = new List<BackgroundOperation>();
        /// <summary>
        /// Holds one exception only, so a later failure overwrites an earlier one that has not been
        /// consumed yet.
        /// </summary>
        private static Exception backgroundFailure;
        /// <summary>
        /// Set to true only by the enqueuer that finds it false, and set back to false only by the
        /// draining loop when it finds the queue empty, both under QueueGate, so at most one loop
        /// drains the queue at a time.
        /// </summary>
        private static bool backgroundWorkerRunning;
        private static bool initialized;

        /// <summary>
        /// Checks the flag as well as the count because the worker removes an entry before running
        /// it, so the list can be empty while an operation is still executing.
        /// </summary>
        public static bool HasPendingBackgroundOperations
        {
            get
            {
                lock (QueueGate)
                {
                    return backgroundWorkerRunning || PendingOperations.Count > 0;
                }
            }
        }

        /// <summary>
        /// Nothing here checks the calling thread. It only takes OperationGate and skips ES3.Init
        /// if initialization has already happened, so repeated calls are harmless.
        /// </summary>
        public static void InitializeOnMainThread()
        {
            lock (OperationGate)
            {
                if (initialized)
                {
                    return;
                }

                ES3.Init();
                initialized = true;
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. An exception from the operation reaches the
        /// caller, and the lock statement still releases the gate. Monitor locks are reentrant, so
        /// an operation can call Execute again on the same thread without deadlocking.
        /// </summary>
        public static void Execute(Action operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            lock (OperationGate)
            {
                EnsureInitializedNoLock();
                operation();
            }
        }

        public static T Execute<T>(Func<T> operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            lock (OperationGate)
            {
                EnsureInitializedNoLock();
                return operation();
            }
        }

        /// <summary>
        /// Coalesces by key, with keys compared by reference. Example: enqueue A under key k, then
        /// B under k before the worker takes A, and only B runs. If the worker has already removed
        /// A, B is added as a new entry and runs after A.
        /// </summary>
        public static void EnqueueLatest(object queueKey, Action operation)
        {
            if (queueKey == null)
            {
                throw new ArgumentNullException(nameof(queueKey));
            }

            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            // ES3.Init runs on the enqueuing thread, so the worker's Execute finds the library
            // already initialized.
            InitializeOnMainThread();

            var startWorker = false;
            lock (QueueGate)
            {
                var queuedOperation = new BackgroundOperation(queueKey, operation);
                var pendingIndex = FindPendingOperationIndexNoLock(queueKey);
                if (pendingIndex >= 0)
                {
                    // The newer operation takes over the older entry's place, so queue order
                    // follows when a key was first queued, not when it was last replaced.
                    PendingOperations[pendingIndex] = queuedOperation;
                }
                else
                {
                    PendingOperations.Add(queuedOperation);
                }

                // The decision is made under QueueGate, but the worker is started after the lock
                // is released, so Task.Run is never called while QueueGate is held.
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

        public static bool TryConsumeBackgroundFailure(out Exception exception)
        {
            lock (QueueGate)
            {
                // Reads and clears the failure in one locked step, so each failure is reported at
                // most once. The method returns false with a null exception when there is none.
                exception = backgroundFailure;
                backgroundFailure = null;
                return exception != null;
            }
        }

        private static void StartBackgroundWorker()
        {
            try
            {
                // The task is discarded. Exceptions from individual operations are caught inside
                // the loop, so the task itself does not carry them.
                _ = Task.Run(ProcessBackgroundQueue);
            }
            catch (Exception exception)
            {
                lock (QueueGate)
                {
                    // If scheduling fails, that exception is recorded and the queue is drained
                    // synchronously on the caller's thread. Queued work still runs and the running
                    // flag still gets reset.
                    backgroundFailure = exception;
                }

                ProcessBackgroundQueue();
            }
        }

        private static void ProcessBackgroundQueue()
        {
            while (true)
            {
                BackgroundOperation operation;
                lock (QueueGate)
                {
                    // The empty check and the flag reset share one lock. An enqueue that comes
                    // later sees the flag false and starts a new worker, and one that came earlier
                    // already added its entry, which this loop picks up, so no operation is left
                    // stranded.
                    if (PendingOperations.Count == 0)
                    {
                        backgroundWorkerRunning = false;
                        return;
                    }

                    // Takes from the front, so operations run first-in first-out.
                    operation = PendingOperations[0];
                    PendingOperations.RemoveAt(0);
                }

                try
                {
                    // Goes through Execute, so background writes take OperationGate and never
                    // overlap synchronous ES3 calls.
                    Execute(operation.Operation);
                }
                catch (Exception exception)
                {
                    lock (QueueGate)
                    {
                        // The failure is stored and the loop moves on to the next entry, so one
                        // failing operation does not stop the rest of the queue.
                        backgroundFailure = exception;
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan using reference equality, called only while QueueGate is held. Returns -1
        /// when no pending entry uses the key.
        /// </summary>
        private static int FindPendingOperationIndexNoLock(object queueKey)
        {
            for (var index = 0; index < PendingOperations.Count; index++)
            {
                if (PendingOperations[index].QueueKey == queueKey)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Same once-only logic as InitializeOnMainThread, but it expects the caller to hold
        /// OperationGate already.
        /// </summary>
        private static void EnsureInitializedNoLock()
        {
            if (initialized)
            {
                return;
            }

            ES3.Init();
            initialized = true;
        }

        /// <summary>
        /// Immutable pairing of a coalescing key with the work to run for it.
        /// </summary>
        private sealed class BackgroundOperation
        {
            public BackgroundOperation(object queueKey, Action operation)
            {
                QueueKey = queueKey;
                Operation = operation;
            }

            public object QueueKey { get; }

            public Action Operation { get; }
        }
    }
}
