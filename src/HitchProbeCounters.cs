using System.Diagnostics;

namespace InternetCafeIdle
{
    /// <summary>
    /// Runtime counters for the hitch probe diagnostic.
    /// </summary>
    public static class HitchProbeCounters
    {
        /// <summary>
        /// Size of Counts. Every HitchProbeSuspect value cast to int must be below this, or Mark
        /// indexes past the array.
        /// </summary>
        public const int SuspectCount = 6;

        private static readonly int[] Counts = new int[SuspectCount];

        public static bool Armed { get; set; }

        /// <summary>
        /// Clears the static state at startup, so counts and Armed do not carry over between play
        /// sessions when domain reload is off.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            Armed = false;
            System.Array.Clear(Counts, 0, Counts.Length);
        }

        /// <summary>
        /// Marks a hit for the named suspect. Compiled out unless UNITY_EDITOR or
        /// IC98_HITCH_PROBE is defined.
        /// </summary>
        [Conditional("UNITY_EDITOR"), Conditional("IC98_HITCH_PROBE")]
        public static void Mark(HitchProbeSuspect suspect)
        {
            // Hits only count while Armed.
            if (Armed)
            {
                Counts[(int)suspect]++;
            }
        }

        /// <summary>
        /// target must hold at least SuspectCount elements. Copying and then clearing means each
        /// hit is reported once.
        /// </summary>
        public static void TakeAndClear(int[] target)
        {
            System.Array.Copy(Counts, target, SuspectCount);
            System.Array.Clear(Counts, 0, SuspectCount);
        }
    }
}
