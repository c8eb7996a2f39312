using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Configuration asset for the CD Player's one-by-one track list.
    /// Track 01 is the same cafe music the startup audio player already
    /// plays. The list lives in a Resources asset because the CD Player
    /// application boot creates one app instance per PC slot.
    /// </summary>
    public sealed class CdPlayerTrackList : ScriptableObject
    {
        public const string ResourcePath = "InternetCafeIdle/CdPlayerTrackList";

        [SerializeField]
        [Tooltip("Music clips in track order. Track 01 must be the cafe music " +
            "the startup audio player already plays.")]
        private AudioClip[] tracks = new AudioClip[0];

        [SerializeField]
        [Tooltip("Icon of the CD Player entry in the Start menu.")]
        private Sprite startMenuIcon;

        /// <summary>
        /// One asset is shared by every CD Player app instance (one per PC slot), so it is loaded
        /// once and reused.
        /// </summary>
        private static CdPlayerTrackList cached;

        public int TrackCount => tracks == null ? 0 : tracks.Length;
        public Sprite StartMenuIcon => startMenuIcon;

        /// <summary>
        /// Shared track list; null when the asset is not in Resources.
        /// </summary>
        public static CdPlayerTrackList Load()
        {
            // If the asset is missing, cached stays null and Resources.Load runs again on every
            // call.
            if (cached == null)
                cached = Resources.Load<CdPlayerTrackList>(ResourcePath);
            return cached;
        }

        public AudioClip GetTrack(int index)
        {
            // A null array or out-of-range index yields null instead of throwing.
            if (tracks == null || index < 0 || index >= tracks.Length)
                return null;
            return tracks[index];
        }

        /// <summary>
        /// Track a CD Player app instance should start on. A locked padlock
        /// state starts on the default track; only tracks made available via
        /// purchase (<c>unlocked == true</c> AND <c>savedIndex</c> is a real,
        /// valid track index) resume from wherever the player last left off.
        /// A locked-but-previously-played CD always shows its default track
        /// again.
        /// </summary>
        public static int ResolveTrackIndex(bool unlocked, int savedIndex, int trackCount)
        {
            // Index 0 is already the default, so it is grouped with negative values. With
            // trackCount 0 this still returns 0, which GetTrack maps to null. Example: unlocked,
            // saved 5, count 4 gives 0.
            if (!unlocked || savedIndex <= 0 || savedIndex >= trackCount)
                return 0;
            return savedIndex;
        }

        /// <summary>
        /// Always the next index — including when currently playing the
        /// last track, where it wraps to track 01 instead of going
        /// out-of-bounds. A track count of zero (nothing to step through)
        /// returns index 0 unchanged.
        /// </summary>
        public static int GetNextTrackIndex(int index, int trackCount)
        {
            if (trackCount <= 0)
                return 0;
            // A negative index counts as 0. Example: index 3, count 4 gives 0; index -2, count 4
            // gives 1.
            return (Mathf.Max(0, index) + 1) % trackCount;
        }

        /// <summary>
        /// Always the previous index — including when currently playing
        /// track 01, where it wraps to the last track instead of going
        /// out-of-bounds. A track count of zero returns index 0 unchanged.
        /// </summary>
        public static int GetPreviousTrackIndex(int index, int trackCount)
        {
            if (trackCount <= 0)
                return 0;
            // Adding trackCount keeps the left operand of % non-negative, because C# % keeps its
            // sign. Example: index 0, count 4 gives (0 - 1 + 4) % 4 = 3.
            return (Mathf.Max(0, index) - 1 + trackCount) % trackCount;
        }
    }
}
