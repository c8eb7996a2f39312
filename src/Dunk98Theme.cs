/*
 * Holds the fonts, mixer routing, volume scales and clips for the basketball minigame as one
 * ScriptableObject asset, exposed through read-only properties. Load fetches it from a Resources
 * folder by ResourcePath, the sound board reads clips and volumes from it, and HasRequiredAssets
 * reports whether both fonts are assigned.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    // All Dunk 98 font and audio references, collected in one asset loaded from Resources.
    [CreateAssetMenu(fileName = FileName, menuName = MenuPath)]
    public sealed class Dunk98Theme : ScriptableObject
    {
        /// <summary>
        /// Load resolves this path relative to a Resources folder, so the asset must sit at
        /// InternetCafeIdle/Dunk98Theme under one; FileName is also the default name
        /// CreateAssetMenu gives new assets.
        /// </summary>
        public const string ResourcePath = "InternetCafeIdle/" + FileName;
        private const string FileName = "Dunk98Theme";
        private const string MenuPath = "Internet Cafe Idle/Dunk 98/Theme";

        [Header("Fonts")]
        [SerializeField]
        [Tooltip("Wide pixel font for headings and menu entries. Must be a localization base font so every language has glyphs.")]
        private TMP_FontAsset titleFont;
        [SerializeField]
        [Tooltip("Pixel font for body text, tables and hints. Must be a localization base font.")]
        private TMP_FontAsset bodyFont;

        [Header("Audio Routing")]
        [SerializeField]
        [Tooltip("SFX group of MIX_Main, so the player's sound volume applies to every game sound.")]
        private AudioMixerGroup sfxGroup;
        /// <summary>
        /// Range limits these three volumes only in the inspector; the sound board multiplies them
        /// straight into playback volumes.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for game one-shots (ball, rim, whistle, buzzer, crowd reactions).")]
        private float effectsVolume = 0.8f;
        /// <summary>
        /// The ceiling the crowd loop fades toward when the board's crowd level is 1.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume of the crowd bed loop during a match.")]
        private float crowdVolume = 0.32f;
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for the menu blips.")]
        private float menuVolume = 0.6f;

        [Header("Ball")]
        [SerializeField]
        private AudioClip[] bounceClips = new AudioClip[0];
        [SerializeField]
        private AudioClip[] rimClips = new AudioClip[0];

        [Header("Court")]
        [SerializeField]
        private AudioClip[] squeakClips = new AudioClip[0];
        /// <summary>
        /// A single clip left unassigned makes its cue silent, since the board drops null clips.
        /// </summary>
        [SerializeField]
        private AudioClip backboardClip;
        [SerializeField]
        private AudioClip swishClip;
        [SerializeField]
        private AudioClip whistleClip;
        [SerializeField]
        private AudioClip buzzerClip;

        [Header("Crowd")]
        [SerializeField]
        private AudioClip crowdLoopClip;
        [SerializeField]
        private AudioClip cheerClip;
        [SerializeField]
        private AudioClip groanClip;

        [Header("Menus")]
        [SerializeField]
        private AudioClip menuMoveClip;
        [SerializeField]
        private AudioClip menuSelectClip;
        [SerializeField]
        private AudioClip menuBackClip;

        // Title/body fall back to each other so one provided face still styles both roles.
        public TMP_FontAsset TitleFont
        {
            get { return titleFont != null ? titleFont : bodyFont; }
        }

        public TMP_FontAsset BodyFont
        {
            get { return bodyFont != null ? bodyFont : titleFont; }
        }

        public AudioMixerGroup SfxGroup
        {
            get { return sfxGroup; }
        }

        public float EffectsVolume
        {
            get { return effectsVolume; }
        }

        public float CrowdVolume
        {
            get { return crowdVolume; }
        }

        public float MenuVolume
        {
            get { return menuVolume; }
        }

        public AudioClip[] BounceClips
        {
            get { return bounceClips; }
        }

        public AudioClip[] RimClips
        {
            get { return rimClips; }
        }

        public AudioClip BackboardClip
        {
            get { return backboardClip; }
        }

        public AudioClip SwishClip
        {
            get { return swishClip; }
        }

        public AudioClip[] SqueakClips
        {
            get { return squeakClips; }
        }

        public AudioClip WhistleClip
        {
            get { return whistleClip; }
        }

        public AudioClip BuzzerClip
        {
            get { return buzzerClip; }
        }

        public AudioClip CrowdLoopClip
        {
            get { return crowdLoopClip; }
        }

        public AudioClip CheerClip
        {
            get { return cheerClip; }
        }

        public AudioClip GroanClip
        {
            get { return groanClip; }
        }

        public AudioClip MenuMoveClip
        {
            get { return menuMoveClip; }
        }

        public AudioClip MenuSelectClip
        {
            get { return menuSelectClip; }
        }

        public AudioClip MenuBackClip
        {
            get { return menuBackClip; }
        }

        /// <summary>
        /// Returns null when no asset exists at ResourcePath, as Resources.Load does for a missing
        /// path.
        /// </summary>
        public static Dunk98Theme Load()
        {
            return Resources.Load<Dunk98Theme>(ResourcePath);
        }

        /// <summary>
        /// Checks the fonts only, titleFont first, and names the first missing field in missing;
        /// clips and the mixer group may be absent. It reads the raw fields, so a theme with one
        /// font fails even though the font properties would fall back to it.
        /// </summary>
        public bool HasRequiredAssets(out string missing)
        {
            missing = titleFont == null ? "titleFont" : bodyFont == null ? "bodyFont" : null;
            return missing == null;
        }
    }
}
