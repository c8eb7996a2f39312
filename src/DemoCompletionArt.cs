using UnityEngine;

namespace InternetCafeIdle
{
    // Frame art for the two demo completion screens: the Gold Master CD loop on
    // the Game Finished screen and the 100% title loop on the 100% Complete
    // screen. Both loops are plain sprite sequences played at a fixed frame rate.
    //
    // The asset is loaded from Resources through Load.
    [CreateAssetMenu(
        fileName = "DemoCompletionArt",
        menuName = "Internet Cafe Idle/UI/Demo Completion Art")]
    public sealed class DemoCompletionArt : ScriptableObject
    {
        // Resources.Load path of the art asset, without file extension.
        public const string ResourcePath = "InternetCafeIdle/DemoCompletionArt";

        [SerializeField, Tooltip("Gold CD frames shown on the Game Finished screen (Gold Master CD), played in a loop.")]
        private Sprite[] goldCdFrames = System.Array.Empty<Sprite>();
        [SerializeField, Tooltip("100% title frames shown on the 100% Complete screen, played in a loop.")]
        private Sprite[] hundredPercentTitleFrames = System.Array.Empty<Sprite>();
        /// <summary>
        /// At the default 6, each frame stays about 0.167 seconds.
        /// </summary>
        [SerializeField, Min(0.1f), Tooltip("Frames per second of both loops.")]
        private float framesPerSecond = 6f;

        /// <summary>
        /// Returns the serialized array itself, not a copy.
        /// </summary>
        public Sprite[] GoldCdFrames => goldCdFrames;

        public Sprite[] HundredPercentTitleFrames => hundredPercentTitleFrames;

        public float FramesPerSecond => framesPerSecond;

        public static DemoCompletionArt Load()
        {
            // Returns null when no asset of this type exists at ResourcePath.
            return Resources.Load<DemoCompletionArt>(ResourcePath);
        }
    }
}
