using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Tracks when the BIOS boot sequence is active, so that only boot audio and ambience play.
    /// </summary>
    public static class StartupAudioGate
    {
        /// <summary>
        /// Owners are stored by instance ID, so a second Begin from the same owner counts once and
        /// a single End releases it.
        /// </summary>
        private static readonly HashSet<int> BootIsolationOwners = new HashSet<int>();

        public static bool AllowsOnlyBootAndAmbience => BootIsolationOwners.Count > 0;

        public static event Action<bool> BootIsolationChanged;

        /// <summary>
        /// Clears static state and subscribers when the runtime starts, so nothing carries over
        /// between play sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            BootIsolationOwners.Clear();
            BootIsolationChanged = null;
        }

        /// <summary>
        /// Starts the boot isolation. Overlapping owners keep the gate active until
        /// each owner has ended.
        /// </summary>
        public static void BeginBootIsolation(UnityEngine.Object owner)
        {
            if (owner == null)
            {
                return;
            }

            bool wasActive = AllowsOnlyBootAndAmbience;
            BootIsolationOwners.Add(owner.GetInstanceID());
            // The event fires only on the inactive-to-active change.
            if (!wasActive)
            {
                BootIsolationChanged?.Invoke(true);
            }
        }

        /// <summary>
        /// Ends the boot isolation only when no overlapping owner is active.
        /// </summary>
        public static void EndBootIsolation(UnityEngine.Object owner)
        {
            // An unknown or null owner is ignored and raises no event.
            if (owner == null || !BootIsolationOwners.Remove(owner.GetInstanceID()))
            {
                return;
            }

            if (!AllowsOnlyBootAndAmbience)
            {
                BootIsolationChanged?.Invoke(false);
            }
        }
    }
}
