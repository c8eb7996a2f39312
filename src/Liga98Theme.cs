using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    /// <summary>
    /// LIGA 98's fonts, audio routing, volumes and sound clips in one asset, loaded from Resources.
    /// </summary>
    [CreateAssetMenu(fileName = "Liga98Theme", menuName = "Internet Cafe Idle/LIGA 98/Theme")]
    public sealed class Liga98Theme : ScriptableObject
    {
        /// <summary>Theme asset path under any Resources folder.</summary>
        public const string ResourcePath = "InternetCafeIdle/Liga98Theme";

        [Header("Fonts")]
        [SerializeField]
        [Tooltip("Display pixel font for titles, headings and the big card words (ari-w9500-display "
            + "SDF). Must be a localization base font so every language has glyphs.")]
        private TMP_FontAsset titleFont;

        [SerializeField]
        [Tooltip("Pixel font for menu items, body text, hints and HUD words (ari-w9500 SDF). Must be "
            + "a localization base font.")]
        private TMP_FontAsset bodyFont;

        [Header("Audio Routing")]
        [SerializeField]
        [Tooltip("SFX group of MIX_Main, so the player's sound volume applies to every game sound.")]
        private AudioMixerGroup sfxGroup;

        /// <summary>The display font, falling back to the body font while the display asset is unset.</summary>
        public TMP_FontAsset TitleFont
        {
            // Null only when both fonts are unset.
            get { return titleFont != null ? titleFont : bodyFont; }
        }

        /// <summary>The body pixel font; falls back to the display font while this asset is unset.</summary>
        public TMP_FontAsset BodyFont
        {
            get { return bodyFont != null ? bodyFont : titleFont; }
        }

        /// <summary>SFX group of MIX_Main for the port's own AudioSources.</summary>
        public AudioMixerGroup SfxGroup
        {
            get { return sfxGroup; }
        }

        /// <summary>
        /// Range only limits the inspector; the sound board clamps the final volume again.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for match one-shots (whistles, kicks, net, post, catch, tackle, crowd "
            + "ooh, goal roar).")]
        private float effectsVolume = 0.8f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for menu blips.")]
        private float menuVolume = 0.6f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume of the crowd bed loop while a match is on screen.")]
        private float crowdVolume = 0.45f;

        /// <summary>Effect one-shots scale.</summary>
        public float EffectsVolume { get { return effectsVolume; } }
        /// <summary>Menu blips scale.</summary>
        public float MenuVolume { get { return menuVolume; } }
        /// <summary>Crowd bed scale during a match.</summary>
        public float CrowdVolume { get { return crowdVolume; } }

        [HeaderAttribute("Sound Clips")]
        [SerializeField]
        [Tooltip("LIGA 98 sound clips from Audio/Liga98 (liga98_*.wav: 14 one-shots and the crowd bed "
            + "loop). Matched by file name when the game opens, so the order does not matter; missing "
            + "clips stay silent. Filled by the theme builder.")]
        private AudioClip[] sfxClips = System.Array.Empty<AudioClip>();

        /// <summary>
        /// The sound clips of the theme, matched to sounds by name.
        /// </summary>
        public AudioClip[] SfxClips
        {
            get { return sfxClips; }
        }

        /// <summary>
        /// The clip names a theme carries (14 Liga98Sound one-shots in enum order, then the crowd bed).
        /// </summary>
        public static string[] ClipNames()
        {
            // 15 names: the 14 one-shots followed by the crowd bed; 14 must stay equal to the
            // sound board's slot count.
            string[] names = new string[15];
            for (int sound = 0; sound < 14; sound++)
            {
                names[sound] = Liga98Feedback.FileName((Liga98Sound)sound);
            }
            // Must equal the literal the sound board matches for its crowd bed.
            names[14] = "liga98_crowd_bed";
            return names;
        }

        /// <summary>Loads the asset from Resources (InternetCafeIdle/Liga98Theme); null while it has
        /// not been built yet.</summary>
        public static Liga98Theme Load()
        {
            // Without a theme, the sound board plays at full volume with no mixer group and finds
            // no clips.
            return Resources.Load<Liga98Theme>(ResourcePath);
        }
    }
}
