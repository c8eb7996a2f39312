/*
 * Holds the one-time outcome of a background gameplay save in a form that other threads can poll.
 */
using System.Threading;
using UnityEngine;

namespace InternetCafeIdle
{
    internal sealed class BackgroundGameplaySaveReceipt
    {
        private int completionState;
        internal bool IsCompleted
        {
            get { return Volatile.Read(ref completionState) != 0; }
        }
        internal bool Succeeded
        {
            get { return Volatile.Read(ref completionState) == 1; }
        }
        internal void Complete(bool succeeded)
        {
            // The first call wins: 0 becomes 1 for success or 2 for failure, and any later call
            // sees a non-zero value and changes nothing.
            Interlocked.CompareExchange(
                ref completionState, succeeded ? 1 : 2, 0);
        }
    }
}
